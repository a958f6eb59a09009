using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

using BelvoVex.Controls;
using BelvoVex.Models;
using BelvoVex.Utils;

using norveRio;

namespace BelvoVex.Windows.StoreLog;

/// <summary>
/// Panel of the range-based sub-tab of the Visit main tab: a PeriodPicker
/// with the VisitSummaryView under it.
/// Visit summaries are a read-only function of Visits.getAsync, so the
/// panel is fully rebuilt on each (re)display.
/// <para>
/// Invariant: main-thread only. Errors are contained by loadAsync itself,
/// so the coalescing queue needs no per-iteration guard.
/// </para>
/// </summary>
public partial class PeriodVisitPanel : UserControl
{
    // One-time auto-apply guard.
    private bool _isInitialized;

    // The coalescing queue that serializes initialize/load.
    private readonly ReloadQueue _reload;

    public PeriodVisitPanel()
    {
        InitializeComponent();

        _reload = new ReloadQueue(reloadAsync);

        //The period picker fetches its oldest fallback from the first session.
        picker.firstDateSource = () => Session.getFirstStartedDate();
        // Picker changes bypass the queue and skip the one-time initialization. The task is
        // discarded since loadAsync contains its own errors.
        picker.changed += () => _ = loadAsync();

        //(Re)load whenever the panel becomes visible.
        IsVisibleChanged += (_, _) => { if (IsVisible) _reload.request(); };
    }

    /// <summary>
    /// Re-requests loading if visible. The actual load runs as the single
    /// active invocation, coalescing bursts of requests.
    /// </summary>
    public void refresh()
    {
        if (IsVisible) _reload.request();
    }

    /// <summary>
    /// Reload body: one-time auto-apply, then load.
    /// </summary>
    private async Task reloadAsync()
    {
        if (!_isInitialized)
        {
            // Flag set before the await, so the picker is initialized at most once, even when
            // initializeAsync throws or a reload arrives during it.
            _isInitialized = true;
            await picker.initializeAsync();
        }

        await loadAsync();
    }

    /// <summary>
    /// Applies the current language to the picker and summary.
    /// </summary>
    public void applyLanguage()
    {
        picker.applyLanguage();
        summary.applyLanguage();
    }

    private async Task loadAsync()
    {
        // Returns before the busy overlay. The summary receives a localization key rather than
        // text.
        if (!Global.isDbReady)
        {
            summary.renderEmpty("Common_DbNotReadyShort");
            return;
        }

        // Range captured up front, so the query and the logged range match even if the picker
        // moves while busy.
        DateTime from = picker.fromDate, to = picker.toDate;
        try
        {
            await Busy.runAsync(Window.GetWindow(this), L.i["Visit_BusyPeriod"], async () =>
            {
                summary.render(await Visits.getAsync(from, to, null));
            });
        }
        catch (Exception ex)
        {
            wLogger.log(ex, $"[Visit] Failed to load the period visit statistics. (from={from:yyyy-MM-dd} to={to:yyyy-MM-dd})");
            summary.renderEmpty("Visit_LoadFailed");
        }
    }
}
