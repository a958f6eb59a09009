using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using BelvoVex.Controls;
using BelvoVex.Models;
using BelvoVex.Utils;
using MongoDB.Bson;
using MongoDB.Driver;
using norveRio;

namespace BelvoVex.Windows.MemberManagement;

/// <summary>
///  Tab page that shows the whole store's combo tickets.
/// Search tickets by member login, filter to usable tickets only, and cancel one ticket at a time.
/// </summary>
public partial class MemberComboPanel : UserControl, ILocalizable
{
    /// <summary>
    ///  Loads page by page through a server query (skip/limit) with no whole-store cache.
    /// </summary>
    private int _page;

    /// <summary>
    ///  Filter total queried from the server (drives the page count and the header count).
    /// </summary>
    private long _totalCount;

    private bool _isLoaded;

    /// <summary>
    ///  Query reentrancy flag. A trigger that arrives mid-query is ignored.
    /// </summary>
    private bool _isLoading;

    private int _pageCount;

    private int _pageSize = 25;

    /// <summary>
    ///  Latest page data, used to re-render with the new language on a language change.
    /// </summary>
    private List<ComboTicket> _tickets = new();

    private Dictionary<string, ClientAccount> _accounts = new();

    private Dictionary<string, Ledger> _ledgers = new();

    private bool _isRenderedEmpty = true;

    public MemberComboPanel()
    {
        InitializeComponent();

        lblCount.Text = L.i.f("MemberCombo_CountFormat", 0);
        lblPageInfo.Text = L.i.f("MemberCombo_PageInfoFormat", 0, 0);

        IsVisibleChanged += onIsVisibleChanged;
        Loaded += onLoaded;
    }

    private async void onLoaded(object sender, RoutedEventArgs e)
    {
        _isLoaded = true;
        await LoadAsync(true);
    }

    /// <summary>
    ///  Refreshes on every transition to visible.
    /// </summary>
    private async void onIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Loads before Loaded are skipped because onLoaded does the first load with a page reset.
        if (!IsVisible || !_isLoaded) return;

        await LoadAsync(false);
    }

    public Task refreshAsync()
    {
        return LoadAsync(false);
    }

    /// <summary>
    ///  Queries the page on the server with Mongo filter + skip/limit and counts once per condition.
    /// </summary>
    private async Task LoadAsync(bool resetPage)
    {
        // This is read before the reentrancy check so the catch block can show the alert. A
        // detached panel gets null here, and a load failure then only logs.
        var win = Window.GetWindow(this);

        // The flag is checked and set before the first await, so the check and the set cannot
        // interleave with another UI-thread trigger. A dropped trigger is not queued, but a _page
        // change its caller already made stays and is clamped on the next load.
        if (_isLoading) return;
        _isLoading = true;

        try
        {
            // No DB -> the header reflects counts that make no sense on a server-less screen, and the table shouldn't linger with stale items.
            if (!Global.isDbReady)
            {
                RenderEmpty();
                return;
            }

            if (resetPage) _page = 0;

            // One instant is used for both the usable-only filter and the item texts, so the two
            // agree.
            var nowUtc = DateTime.UtcNow;

            // Convert the login ID keyword to the account _id set on the server.
            var keyword = txtSearch.Text.Trim();
            List<string>? accountIds = null;
            // With an empty keyword accountIds stays null, which is kept distinct from an empty
            // list meaning the keyword matched no login.
            if (keyword.Length > 0)
            {
                accountIds = (await ClientAccount.getListByLoginIdContains(keyword))
                    .Select(i => i._id)
                    .ToList();
            }

            var filter = ComboTicket.buildFilter(accountIds, keyword, chkUsableOnly.IsChecked == true, nowUtc);

            _totalCount = await ComboTicket.countBy(filter);
            // The count is capped before the int cast so a huge total cannot wrap negative.
            var pageCount = Pager.getPageCount((int)Math.Min(_totalCount, int.MaxValue), _pageSize);
            // Order matters. With zero pages this sets _page to -1, and the next line brings it
            // back to 0. This also pulls back a page beyond the end after the filter shrinks or
            // Next is clicked on the last page.
            if (_page >= pageCount) _page = pageCount - 1;
            if (_page < 0) _page = 0;

            // The skip is _page * _pageSize. For example, page 2 at size 25 skips 50 rows.
            var tickets = await ComboTicket.getListPaged(filter, _page * _pageSize, _pageSize);

            // Collect the member account and payment ledger only for the display page.
            var accountIdList = tickets.Select(i => i._accountId)
                .Where(i => !string.IsNullOrEmpty(i)).Distinct().ToList();
            var accounts = new Dictionary<string, ClientAccount>();
            foreach (var acc in await ClientAccount.getListByIds(accountIdList))
            {
                // An account without an _id is left out and never used as a dictionary key.
                if (string.IsNullOrEmpty(acc._id)) continue;

                accounts[acc._id] = acc;
            }

            var ledgers = await ComboTicketItem.loadLedgerMapAsync(tickets);
            Render(tickets, accounts, ledgers, nowUtc, pageCount);
        }
        catch (Exception ex)
        {
            wLogger.log(ex,
                $"[Combo] Failed to load the store combo tickets.");
            if (win != null) Alert.info(win, L.i["MemberCombo_LoadFailedPanel"]);
        }
        finally
        {
            _isLoading = false;
        }
    }

    /// <summary>
    ///  Renders only the current page data and control state.
    /// </summary>
    private void Render(List<ComboTicket> tickets, Dictionary<string, ClientAccount> accounts,
        Dictionary<string, Ledger> ledgers, DateTime nowUtc, int pageCount)
    {
        _tickets = tickets;
        _accounts = accounts;
        _ledgers = ledgers;
        _pageCount = pageCount;
        _isRenderedEmpty = false;

        var list = new List<ComboTicketItem>(tickets.Count);
        foreach (var ticket in tickets)
        {
            var name = ticket._accountId != null && accounts.TryGetValue(ticket._accountId, out var a)
                ? a.getDisplayName()
                : null;

            // A ticket with no account ID, or whose account was not found, is labelled as a
            // withdrawn member.
            name ??= L.i["MemberCombo_WithdrawnMember"];

            list.Add(ComboTicketItem.from(ticket, nowUtc, name, ComboTicketItem.getMethodText(ticket, ledgers)));
        }

        // Required because WPF internal ItemCollection cannot call Refresh().
        listTickets.ItemsSource = null;
        listTickets.ItemsSource = list;

        lblCount.Text = L.i.f("MemberCombo_CountFormat", _totalCount);
        lblEmpty.Visibility = list.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        listPages.ItemsSource = Pager.build(_page, pageCount, 9);
        lblPageInfo.Text = L.i.f("MemberCombo_PageInfoFormat", _page + 1, pageCount);
        btnFirst.IsEnabled = btnPrev.IsEnabled = _page > 0;
        // With zero pages, 0 < -1 is false, so Next and Last stay disabled.
        btnNext.IsEnabled = btnLast.IsEnabled = _page < pageCount - 1;
    }

    /// <summary>
    ///  Empty page for the no DB (not ready) screen.
    /// </summary>
    private void RenderEmpty()
    {
        _tickets = new List<ComboTicket>();
        _accounts = new Dictionary<string, ClientAccount>();
        _ledgers = new Dictionary<string, Ledger>();
        _pageCount = 0;
        _isRenderedEmpty = true;
        listTickets.ItemsSource = null;
        listPages.ItemsSource = null;
        lblCount.Text = L.i.f("MemberCombo_CountFormat", 0);
        lblPageInfo.Text = L.i.f("MemberCombo_PageInfoFormat", 0, 0);
        lblEmpty.Visibility = Visibility.Visible;
        btnFirst.IsEnabled = btnPrev.IsEnabled = false;
        btnNext.IsEnabled = btnLast.IsEnabled = false;
    }

    private async void onSearchClick(object sender, RoutedEventArgs e)
    {
        await LoadAsync(true);
    }

    private async void onSearchKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) await LoadAsync(true);
    }

    private async void onFilterChanged(object sender, RoutedEventArgs e)
    {
        // Changes before the first Loaded are ignored for the same reason.
        if (!_isLoaded) return;

        await LoadAsync(true);
    }

    private async void onPageSizeClick(object sender, RoutedEventArgs e)
    {
        // The page size is parsed from the button text. A button whose text is not a number is
        // ignored.
        if (sender is not Button { Content: string s } || !int.TryParse(s, out var size)) return;

        _pageSize = size;
        // Only the clicked button keeps the "Selected" tag, and the other two are cleared.
        foreach (Button b in new[] { btnSize25, btnSize50, btnSize100 }) b.Tag = ReferenceEquals(b, sender) ? "Selected" : null;

        await LoadAsync(true);
    }

    private async void onPageClick(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: int p })
        {
            _page = p;

            await LoadAsync(false);
        }
    }

    private async void onFirstPageClick(object sender, RoutedEventArgs e)
    {
        if (_page <= 0) return;

        _page = 0;

        await LoadAsync(false);
    }

    private async void onPrevPageClick(object sender, RoutedEventArgs e)
    {
        if (_page <= 0) return;

        _page--;

        await LoadAsync(false);
    }

    private async void onNextPageClick(object sender, RoutedEventArgs e)
    {
        // No upper bound is checked here. LoadAsync clamps _page to the last page.
        _page++;

        await LoadAsync(false);
    }

    private async void onLastPageClick(object sender, RoutedEventArgs e)
    {
        var lastPage = Pager.getPageCount((int)Math.Min(_totalCount, int.MaxValue), _pageSize) - 1;
        if (lastPage <= _page) return;

        _page = lastPage;
        
        await LoadAsync(false);
    }

    private void onTextToolTipOpening(object sender, ToolTipEventArgs e) => Lanrenor.TextTrim.onToolTipOpening(sender, e);

    private async void onCancelTicketClick(object sender, RoutedEventArgs e)
    {
        if (!Permission.has("combo.cancel")) return;

        var win = Window.GetWindow(this);
        if (win == null) return;

        if (sender is not Button { Tag: ComboTicketItem item }) return;

        var ticket = item.source;
        var msg = $"{item.memberName}\n{item.comboName} · {item.priceText}₫ ({item.methodText})";
        // The cancel runs only if the user confirms, after the permission and sender checks.
        if (!Alert.confirm(win, await ComboBundle.buildCancelConfirmAsync(ticket, msg), L.i["MemberCombo_CancelTitle"])) return;

        ComboResult result;
        try
        {
            result = await Busy.runAsync(win, L.i["MemberCombo_BusyCanceling"],
                async () => await ComboService.cancelAsync(ticket));
        }
        catch (Exception ex)
        {
            wLogger.log(ex, $"[Combo] Failed to cancel a ticket. (_id={ticket._id})");
            Alert.info(win, L.i["MemberCombo_CancelFailed"]);
            // The list is reloaded on the failure path as well as after a completed call.
            await LoadAsync(false);

            return;
        }

        // A result that is not ok still goes on to the bundle warning and the reload.
        if (!result.isOk) Alert.info(win, result.getMessage(), L.i["MemberCombo_CheckTitle"]);

        ComboBundle.warnIfBundleNotCanceled(win, result);

        await LoadAsync(false);
    }

    /// <summary>
    ///  Re-renders the header, counts and list in the new language from the data already loaded, without querying again.
    /// </summary>
    public void applyLanguage()
    {
        if (_isRenderedEmpty)
        {
            RenderEmpty();

            return;
        }

        // The current time is used, so time-based texts are recomputed while the ticket set stays
        // as queried.
        Render(_tickets, _accounts, _ledgers, DateTime.UtcNow, _pageCount);
    }
}
