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
/// Panel of the range-based utilization sub-tab of the Utilization main tab.
/// Aggregates the utilization of each PC over the selected period and
/// renders it with a UtilizationView. The period picker gets its oldest-date
/// fallback from the first session.
/// <para>
/// Invariant: main-thread only. Errors are contained by loadAsync itself,
/// so the coalescing queue needs no per-iteration guard.
/// </para>
/// </summary>
public partial class PeriodUtilizationPanel : UserControl
{
    // One-time auto-apply guard.
    private bool _isInitialized;

    // The coalescing queue that serializes initialize/load.
    private readonly ReloadQueue _reload;

    public PeriodUtilizationPanel()
    {
        InitializeComponent();

        _reload = new ReloadQueue(reloadAsync);

        //The period picker fetches its oldest fallback from the first session.
        picker.firstDateSource = () => Session.getFirstStartedDate();
        // Picker changes call loadAsync directly, outside the queue and without the one-time
        // initialization. The task is discarded because loadAsync logs and renders its own
        // failures.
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
            // Set before the await so initializeAsync runs at most once, even if it throws or
            // another reload arrives meanwhile.
            _isInitialized = true;
            await picker.initializeAsync();
        }

        await loadAsync();
    }

    /// <summary>
    /// Applies the current language to the picker and view.
    /// </summary>
    public void applyLanguage()
    {
        picker.applyLanguage();
        view.applyLanguage();
    }

    private async Task loadAsync()
    {
        // Checked before the busy overlay is shown. The view gets a localization key, not display
        // text.
        if (!Global.isDbReady)
        {
            view.renderEmpty("Common_DbNotReadyShort");
            return;
        }

        // Captured before awaiting so the query and the failure log use the same range even if the
        // picker changes during the load.
        DateTime from = picker.fromDate, to = picker.toDate;
        try
        {
            await Busy.runAsync(Window.GetWindow(this), L.i["Utilization_BusyPeriod"], async () =>
            {
                view.render(await Utilization.getAsync(from, to), true);
            });
        }
        catch (Exception ex)
        {
            wLogger.log(ex, $"[Utilization] Failed to load the period PC utilization. (from={from:yyyy-MM-dd} to={to:yyyy-MM-dd})");
            view.renderEmpty("Utilization_LoadFailed");
        }
    }
}
