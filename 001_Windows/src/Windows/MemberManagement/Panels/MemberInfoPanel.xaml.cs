/*
 * Shows the non-deleted member accounts as a searchable, sortable and paged list, and opens the
 * edit, delete, wallet, sale and message actions for a chosen member. loadMembers fills _all from
 * the database, and applyFilter narrows it by the search text into _filtered and sorts it.
 * renderPage then slices _filtered into the visible page and updates the counts and pager buttons.
 * Every dialog that reports a saved change reloads the list through loadMembers, which keeps the
 * current page unless a new member was added. Only one load runs at a time, guarded by _isLoading.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using BelvoVex.Controls;
using Lanrenor;
using BelvoVex.Models;
using BelvoVex.Utils;
using BelvoVex.Windows.Message;
using BelvoVex.Windows.ProductOrder;
using MongoDB.Driver;
using norveRio;

namespace BelvoVex.Windows.MemberManagement;

public partial class MemberInfoPanel : UserControl, ILocalizable
{
    /// <summary>
    /// Static, so the chosen sort is shared by every instance of the panel and survives when the
    /// panel is created again.
    /// </summary>
    private static MemberSort _sort = MemberSort.RegisterDesc;
    /// <summary>
    /// Login ids are compared ordinally and ignore case; this is the tie-breaker in every sort
    /// mode.
    /// </summary>
    private static readonly StringComparer _idComparer = StringComparer.OrdinalIgnoreCase;
    private static readonly StringComparer _nameComparer = StringComparer.CurrentCultureIgnoreCase;
    
    /// <summary>
    /// The full loaded set. It is cleared at the start of each load and stays empty if the database
    /// is not ready or the load fails.
    /// </summary>
    private readonly List<MemberItem> _all = new();
    /// <summary>
    /// The search-matched and sorted subset of _all; paging and the empty-state label work from
    /// this list.
    /// </summary>
    private List<MemberItem> _filtered = new();
    private int _page;
    private string _query = "";
    private int _pageSize = 25;
    
    /// <summary>
    /// Counted once per load from _all, not from _filtered, so the warning in the count label does
    /// not change while searching.
    /// </summary>
    private int _invalidSigCount;

    /// <summary>
    /// Set while the sort combo is filled in code, so the SelectionChanged raised by setting
    /// SelectedItem does not re-sort.
    /// </summary>
    private bool _isFilling;
    /// <summary>
    /// A call to loadMembers made while another load is running returns at once without loading
    /// again.
    /// </summary>
    private bool _isLoading;

    public MemberInfoPanel()
    {
        InitializeComponent();
        fillSortChoices();
        Loaded += onLoaded;
    }

    #region 정렬

    /// <summary>
    /// Called from the constructor and again from applyLanguage, so the labels follow the current
    /// language and the previous _sort stays selected.
    /// </summary>
    private void fillSortChoices()
    {
        List<MemberSortChoice> choices = new()
        {
            new() { name = L.i["Member_SortRegisterDesc"], sort = MemberSort.RegisterDesc },
            new() { name = L.i["Member_SortRegisterAsc"], sort = MemberSort.RegisterAsc },
            new() { name = L.i["Member_SortLastLoginDesc"], sort = MemberSort.LastLoginDesc },
            new() { name = L.i["Member_SortLastLoginAsc"], sort = MemberSort.LastLoginAsc },
            new() { name = L.i["Member_SortLoginIdAsc"], sort = MemberSort.LoginIdAsc },
            new() { name = L.i["Member_SortLoginIdDesc"], sort = MemberSort.LoginIdDesc },
            new() { name = L.i["Member_SortNameAsc"], sort = MemberSort.NameAsc },
            new() { name = L.i["Member_SortNameDesc"], sort = MemberSort.NameDesc }
        };

        _isFilling = true;
        cmbSort.ItemsSource = choices;
        // Falls back to the first choice, RegisterDesc, if _sort matches none of the choices.
        cmbSort.SelectedItem = choices.FirstOrDefault(i => i.sort == _sort) ?? choices[0];
        _isFilling = false;
    }

    private async void onLoaded(object sender, RoutedEventArgs e)
    {
        await loadMembers(true);
    }

    /// <summary>
    /// The finally block clears the guard even when loadMembersCore throws.
    /// </summary>
    private async Task loadMembers(bool resetPage)
    {
        if (_isLoading) return;
        _isLoading = true;
        try
        {
            await loadMembersCore(resetPage);
        }
        finally
        {
            _isLoading = false;
        }
    }
    
    private async Task loadMembersCore(bool resetPage)
    {
        // May be null when the panel is not hosted in a window; it is only passed on as the owner
        // for the busy indicator and alerts.
        Window? win = Window.GetWindow(this);

        _all.Clear();
        if (Global.isDbReady)
        {
            try
            {
                var list = await Busy.runAsync(win, L.i["Member_BusyLoading"], async () =>
                {
                    List<MemberGroup> groups = await MemberGroup.getListSorted();
                    // Groups with a null _id are keyed by the empty string. Duplicate keys make
                    // ToDictionary throw, and the catch below reports that as a failed load.
                    var groupNames = groups.ToDictionary(i => i._id ?? "", i => i.name);
                    List<ClientAccount> docs = await ClientAccount.getListNotDeleted();
                    // Converting each account, wallet verification included, runs on a thread-pool
                    // thread. The List is returned to the caller and then added to _all.
                    return await Task.Run(() => docs.Select(i => toItem(i, groupNames)).ToList());
                });
                _all.AddRange(list);
            }
            catch (Exception ex)
            {
                wLogger.log(ex, "[Member] Failed to load members.");
                Alert.info(win, L.i["Member_LoadFailed"]);
            }
        }

        // Filtering and rendering still run after a failed or skipped load, so the panel shows an
        // empty list with the matching empty-state text.
        _invalidSigCount = _all.Count(i => !i.isSigValid);
        applyFilter(resetPage);
    }

    /// <summary>
    /// Flattens an account into a row item, replacing null strings with empty strings. A group id
    /// missing from groupNames gets the name "-".
    /// </summary>
    private static MemberItem toItem(ClientAccount account, Dictionary<string, string> groupNames)
    {
        string name = account.getName() ?? "";
        string unifiedLoginId = account.unifiedLoginId ?? "";
        return new()
        {
            _id = account._id ?? "",
            loginId = account.loginId,
            unifiedLoginId = unifiedLoginId,
            unifiedId = account.unifiedId ?? "",
            name = name,
            phone = account.getPhone() ?? "",
            email = account.getEmail() ?? "",
            groupId = account._memberGroupId ?? "",
            groupName = groupNames.TryGetValue(account._memberGroupId ?? "", out string? gn) ? gn : "-",
            registerDate = account.registerDate,
            lastLoginDate = account.lastLoginDate,
            walletMain = account.walletMain,
            walletBonus = account.walletBonus,
            bonusPaidNet = account.bonusPaidNet,
            isSigValid = Wallet.verifyWallet(account),
            searchKey = $"{account.loginId}\n{unifiedLoginId}\n{name.ToLowerInvariant()}"
        };
    }
    #endregion
    
    #region 검색 & 페이징

    /// <summary>
    /// TextChanged can fire during InitializeComponent before named elements exist, which the null
    /// check on listMembers covers.
    /// </summary>
    private void onSearchChanged(object sender, TextChangedEventArgs e)
    {
        if (listMembers == null) return;
        _query = txtSearch.Text.Trim().ToLowerInvariant();
        applyFilter(resetPage: true);
    }

    private void onSortChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isFilling || listMembers == null) return;
        if (cmbSort.SelectedItem is not MemberSortChoice choice) return;
        _sort = choice.sort;
        applyFilter(resetPage: true);
    }

    private void applyFilter(bool resetPage)
    {
        // An empty query skips the Where and takes all of _all, so clearing the search box shows
        // every member again.
        IEnumerable<MemberItem> filtered = _query.Length == 0
            ? _all
            : _all.Where(i => i.searchKey.Contains(_query));

        _filtered = sortItems(filtered, _sort);

        if (resetPage) _page = 0;
        renderPage(keepScroll: !resetPage);
    }
    
    /// <summary>
    /// Each mode ends with a login-id tie-breaker, so rows with equal dates or names keep a fixed
    /// order. Unknown values fall to the last branch, newest registration first, which also serves
    /// RegisterDesc.
    /// </summary>
    private static List<MemberItem> sortItems(IEnumerable<MemberItem> items, MemberSort sort)
    {
        return sort switch
        {
            MemberSort.RegisterAsc =>
                items.OrderBy(i => i.registerDate).ThenBy(i => i.loginId, _idComparer).ToList(),
            MemberSort.LastLoginDesc =>
                items.OrderByDescending(i => i.lastLoginDate).ThenBy(i => i.loginId, _idComparer).ToList(),
            MemberSort.LastLoginAsc =>
                items.OrderBy(i => i.lastLoginDate == DateTime.MinValue).ThenBy(i => i.lastLoginDate)
                    .ThenBy(i => i.loginId, _idComparer).ToList(),
            MemberSort.LoginIdAsc =>
                items.OrderBy(i => i.loginId, _idComparer).ToList(),
            MemberSort.LoginIdDesc =>
                items.OrderByDescending(i => i.loginId, _idComparer).ToList(),
            MemberSort.NameAsc =>
                items.OrderBy(i => i.name.Length == 0).ThenBy(i => i.name, _nameComparer)
                    .ThenBy(i => i.loginId, _idComparer).ToList(),
            MemberSort.NameDesc =>
                items.OrderBy(i => i.name.Length == 0).ThenByDescending(i => i.name, _nameComparer)
                    .ThenBy(i => i.loginId, _idComparer).ToList(),
            _ => items.OrderByDescending(i => i.registerDate).ThenBy(i => i.loginId, _idComparer).ToList()
        };
    }

    /// <summary>
    /// Clamps _page into range, so the previous/next handlers can simply step _page and leave the
    /// bounds to this method.
    /// </summary>
    private void renderPage(bool keepScroll = false)
    {
        int pageCount = Pager.getPageCount(_filtered.Count, _pageSize);
        _page = Math.Clamp(_page, 0, pageCount - 1);
        // Worked example: 60 filtered items, page size 25 and _page 2 give skip 50. Take returns
        // items 50 to 59, and the page label reads "51 - 60 / 60" because Math.Min(75, 60) is 60.
        int skip = _page * _pageSize;

        listMembers.ItemsSource = _filtered.Skip(skip).Take(_pageSize).ToList();

        // Scrolling stays in place only for refreshes that keep the page; searches, sort changes
        // and page moves jump to the top.
        if (!keepScroll)
            scrollMembers.ScrollToTop();

        string countBase = _query.Length == 0
            ? L.i.f("Member_CountFormat", _all.Count)
            : L.i.f("Member_CountSearchFormat", _all.Count, _filtered.Count);
        lblCount.Text = _invalidSigCount > 0
            ? L.i.f("Member_CountSigWarnFormat", countBase, _invalidSigCount)
            : countBase;

        // The text is chosen in order: database not ready, then no members at all, then no search
        // match. It is shown only when _filtered is empty.
        lblEmpty.Text = !Global.isDbReady ? L.i["Common_DbNotReadyShort"]
            : _all.Count == 0 ? L.i["Member_Empty"] : L.i["Common_NoSearchResult"];
        lblEmpty.Visibility = _filtered.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        lblPageInfo.Text = _filtered.Count == 0
            ? "0 / 0"
            : $"{skip + 1} - {Math.Min(skip + _pageSize, _filtered.Count)} / {_filtered.Count}";

        // At the first page First and Prev are disabled; at the last page Next and Last are
        // disabled.
        btnFirst.IsEnabled = btnPrev.IsEnabled = _page > 0;
        btnNext.IsEnabled = btnLast.IsEnabled = _page < pageCount - 1;
        listPages.ItemsSource = Pager.build(_page, pageCount, 9);
    }

    private void onPageClick(object sender, RoutedEventArgs e)
    {
        // Page buttons carry their zero-based target page in Tag; a button whose Tag is not an int
        // is ignored.
        if (sender is Button { Tag: int target })
        {
            _page = target;
            renderPage();
        }
    }

    private void onFirstPageClick(object sender, RoutedEventArgs e)
    {
        _page = 0;
        renderPage();
    }

    private void onPrevPageClick(object sender, RoutedEventArgs e)
    {
        _page--;
        renderPage();
    }

    private void onNextPageClick(object sender, RoutedEventArgs e)
    {
        _page++;
        renderPage();
    }

    private void onLastPageClick(object sender, RoutedEventArgs e)
    {
        // Recomputed from the current filtered count, because that count changes with every
        // search.
        _page = Pager.getPageCount(_filtered.Count, _pageSize) - 1;
        renderPage();
    }

    private void onPageSizeClick(object sender, RoutedEventArgs e)
    {
        // The size comes from the button's text, so a caption that is not a number leaves the page
        // size unchanged.
        if (sender is not Button btn || !int.TryParse(btn.Content as string, out int size)) return;
        _pageSize = size;
        // Marks only the pressed size button with the "Selected" tag and clears the tag on the
        // other two.
        foreach (Button sizeBtn in new[] { btnSize25, btnSize50, btnSize100 })
            sizeBtn.Tag = ReferenceEquals(sizeBtn, btn) ? "Selected" : null;
        _page = 0;
        renderPage();
    }
    #endregion

    #region 명령 -------------------------------------------
    private async void onRefreshClick(object sender, RoutedEventArgs e)
    {
        await loadMembers(resetPage: false);
    }
    
    /// <summary>
    /// Public entry for outside callers; it keeps the current page and scroll position.
    /// </summary>
    public Task refreshAsync() => loadMembers(resetPage: false);
    
    public void applyLanguage()
    {
        // Rebuilding the choices under _isFilling keeps the current sort without re-sorting;
        // renderPage then refreshes the localized count and empty texts.
        fillSortChoices();
        renderPage(keepScroll: true);
    }

    /// <summary>
    /// Without the permission it returns silently, and the list reloads only when the dialog
    /// reports a change.
    /// </summary>
    private async void onGroupClick(object sender, RoutedEventArgs e)
    {
        if (!Permission.has("member.group")) return;
        Window? win = Window.GetWindow(this);
        if (!Global.isDbReady)
        {
            Alert.info(win, L.i["Common_DbNotReady"]);
            return;
        }

        var dlg = new MemberGroupAssignWindow { Owner = win };
        dlg.ShowDialog();
        if (dlg.isChanged)
        {
            await loadMembers(resetPage: false);
        }
    }
    
    #endregion

    #region 회원 메뉴 송금 ----------------------------------
    private async void onAddClick(object sender, RoutedEventArgs e)
    {
        if (!Permission.has("member.add")) return;
        Window? win = Window.GetWindow(this);
        if (!Global.isDbReady)
        {
            Alert.info(win, L.i["Common_DbNotReady"]);
            return;
        }

        var dlg = new MemberEditWindow { Owner = win };
        dlg.ShowDialog();
        if (!dlg.isSaved) return;
        // After adding a member the list goes back to the first page; edits and the other actions
        // keep the current page.
        await loadMembers(resetPage: true);
    }

    private async void onEditClick(object sender, RoutedEventArgs e)
    {
        if (!Permission.has("member.edit")) return;
        // The row's edit button carries its MemberItem in Tag.
        if (sender is not Button { Tag: MemberItem item }) return;
        Window? win = Window.GetWindow(this);
        if (!Global.isDbReady)
        {
            Alert.info(win, L.i["Common_DbNotReady"]);
            return;
        }

        var dlg = new MemberEditWindow(item) { Owner = win };
        dlg.ShowDialog();
        if (!dlg.isSaved) return;
        await loadMembers(resetPage: false);
    }

    private async void onDeleteClick(object sender, RoutedEventArgs e)
    {
        if (!Permission.has("member.delete")) return;
        if (sender is not Button { Tag: MemberItem item }) return;
        Window? win = Window.GetWindow(this);
        if (!Global.isDbReady)
        {
            Alert.info(win, L.i["Common_DbNotReady"]);
            return;
        }

        // Members with a unified id get a different confirmation text.
        string confirmMessage = item.unifiedId.Length > 0
            ? L.i.f("Member_DeleteConfirmUnifiedFormat", item.displayName)
            : L.i.f("Member_DeleteConfirmFormat", item.displayName);
        if (!Alert.confirm(win, confirmMessage, L.i["Member_DeleteTitle"]))
            return;

        try
        {
            // If the soft delete or either log write throws, an alert is shown and the method
            // returns before the reload, so the list still shows the member.
            await ClientAccount.softDelete(item._id);
            SystemLog.write(SystemLogAction.MemberDelete, item.loginId, null, null, null, item._id, SystemLogRef.None);
            wLogger.log("[Member] Deleted a member. (loginId=" + item.loginId + ")");
        }
        catch (Exception ex)
        {
            wLogger.log(ex, "[Member] Failed to delete a member. (loginId=" + item.loginId + ")");
            Alert.info(win, L.i["Member_DeleteFailed"]);
            return;
        }

        await loadMembers(resetPage: false);
    }
    
    /// <summary>
    /// Works for controls inside a row, whose DataContext is the MemberItem, and for context-menu
    /// items. For a menu item it takes the item from the element the menu was opened on.
    /// </summary>
    private static MemberItem? getMenuTarget(object sender)
    {
        if (sender is not FrameworkElement fe) return null;
        if (fe.DataContext is MemberItem item) return item;
        if (fe is MenuItem mi
            && mi.Parent is ContextMenu menu
            && menu.PlacementTarget is FrameworkElement target)
        {
            return target.DataContext as MemberItem;
        }
        return null;
    }
    
    private void onMoreClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn) return;
        // Uses the ContextMenu of the nearest ancestor, not the button's own. Setting
        // PlacementTarget to the button is what later lets getMenuTarget find the row item.
        ContextMenu? menu = findAncestorWithContextMenu(btn)?.ContextMenu;
        if (menu == null) return;
        menu.PlacementTarget = btn;
        menu.Placement = PlacementMode.Bottom;
        menu.IsOpen = true;
    }

    /// <summary>
    /// The search starts at the parent of start, so a ContextMenu on start itself is never
    /// returned; null means no ancestor in the visual tree has one.
    /// </summary>
    private static FrameworkElement? findAncestorWithContextMenu(DependencyObject start)
    {
        DependencyObject? cur = VisualTreeHelper.GetParent(start);
        while (cur != null)
        {
            if (cur is FrameworkElement { ContextMenu: not null } fe) return fe;
            cur = VisualTreeHelper.GetParent(cur);
        }
        return null;
    }
    
    private async void onChargeClick(object sender, RoutedEventArgs e) =>
        await openChargeAsync(getMenuTarget(sender), ChargeMode.Charge);

    private async void onChargeRevokeClick(object sender, RoutedEventArgs e) =>
        await openChargeAsync(getMenuTarget(sender), ChargeMode.ChargeRevoke);

    private async void onBonusClick(object sender, RoutedEventArgs e) =>
        await openChargeAsync(getMenuTarget(sender), ChargeMode.Bonus);

    private async void onBonusRevokeClick(object sender, RoutedEventArgs e) =>
        await openChargeAsync(getMenuTarget(sender), ChargeMode.BonusRevoke);

    private async Task openChargeAsync(MemberItem? item, ChargeMode mode)
    {
        // The permission needed depends on the mode and is checked before the null item test.
        if (!Permission.has(ChargeWindow.getPermission(mode))) return;
        if (item == null) return;
        Window? win = Window.GetWindow(this);
        if (!Global.isDbReady)
        {
            Alert.info(win, L.i["Common_DbNotReady"]);
            return;
        }

        var dlg = new ChargeWindow(ChargeTarget.from(item), mode) { Owner = win };
        dlg.ShowDialog();
        if (!dlg.isSaved) return;
        await loadMembers(resetPage: false);
    }

    private async void onTransferClick(object sender, RoutedEventArgs e)
    {
        if (!Permission.has("wallet.transfer")) return;
        MemberItem? item = getMenuTarget(sender);
        if (item == null) return;
        Window? win = Window.GetWindow(this);
        if (!Global.isDbReady)
        {
            Alert.info(win, L.i["Common_DbNotReady"]);
            return;
        }

        var dlg = new TransferWindow(ChargeTarget.from(item)) { Owner = win };
        dlg.ShowDialog();
        if (!dlg.isSaved) return;
        await loadMembers(resetPage: false);
    }

    private async void onComboSellClick(object sender, RoutedEventArgs e)
    {
        if (!Permission.has("combo.sell")) return;
        MemberItem? item = getMenuTarget(sender);
        if (item == null) return;
        Window? win = Window.GetWindow(this);
        if (!Global.isDbReady)
        {
            Alert.info(win, L.i["Common_DbNotReady"]);
            return;
        }

        // The combo sale dialog gets only the member id and triggers a reload only when it reports
        // a save.
        var dlg = new Windows.MemberManagement.ComboSellWindow(item._id) { Owner = win };
        dlg.ShowDialog();
        if (dlg.isSaved) await loadMembers(resetPage: false);
    }

    private async void onProductSellClick(object sender, RoutedEventArgs e) =>
        await openProductSellAsync(getMenuTarget(sender), ProductOrderKind.CounterSale);

    private async void onProductGiftClick(object sender, RoutedEventArgs e) =>
        await openProductSellAsync(getMenuTarget(sender), ProductOrderKind.CounterGift);

    private async Task openProductSellAsync(MemberItem? item, ProductOrderKind kind)
    {
        // Gifts need "order.gift" and all other kinds need "order.sell".
        if (!Permission.has(kind == ProductOrderKind.CounterGift
                ? "order.gift" : "order.sell")) return;
        if (item == null) return;
        Window? win = Window.GetWindow(this);
        if (!Global.isDbReady)
        {
            Alert.info(win, L.i["Common_DbNotReady"]);
            return;
        }

        var dlg = new ProductOrderSellWindow(ProductSellTarget.from(item._id), kind) { Owner = win };
        dlg.ShowDialog();
        if (dlg.isSaved) await loadMembers(resetPage: false);
    }

    private async void onComboListClick(object sender, RoutedEventArgs e)
    {
        MemberItem? item = getMenuTarget(sender);
        if (item == null) return;
        Window? win = Window.GetWindow(this);
        if (!Global.isDbReady)
        {
            Alert.info(win, L.i["Common_DbNotReady"]);
            return;
        }

        // Reloads after the dialog closes whatever happened in it, since this dialog returns no
        // saved flag here.
        new Windows.MemberManagement.MemberComboWindow(item._id) { Owner = win }.ShowDialog();
        await loadMembers(resetPage: false);
    }

    private void onMessageClick(object sender, RoutedEventArgs e)
    {
        MemberItem? item = getMenuTarget(sender);
        if (item == null) return;
        Window? win = Window.GetWindow(this);
        if (!Global.isDbReady)
        {
            Alert.info(win, L.i["Common_DbNotReady"]);
            return;
        }
        // Opens the chat through the registry with the member id; the list is not reloaded.
        MessageChatRegistry.open(item._id);
    }

    private void onHistoryClick(object sender, RoutedEventArgs e)
    {
        if (!Permission.has("report.transactions")) return;
        MemberItem? item = getMenuTarget(sender);
        if (item == null) return;
        Window? win = Window.GetWindow(this);
        if (!Global.isDbReady)
        {
            Alert.info(win, L.i["Common_DbNotReady"]);
            return;
        }

        // Opened modeless with Show, so this method returns at once and does not reload the list.
        new TransactionHistoryWindow(item._id, item.loginId) { Owner = win }.Show();
    }
    #endregion
}
