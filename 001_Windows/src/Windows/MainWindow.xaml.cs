/*
 * Main seat-management window. The constructor fills the sort, filter and language pickers,
 * applies permission gating, subscribes to several static cache and session events, and builds a
 * tray icon with version, account and exit entries. A shared _isFilling flag stops the selection
 * handlers from reacting while combo boxes are changed in code. On load, the stored layout
 * settings are read from the database before seats are filled; later layout or sort changes
 * re-fill the seats and write all layout fields back. Seat menu actions split targets into ready
 * and skipped groups, confirm with the user, run under Busy, then call updateSeats.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using Lanrenor;
using BelvoVex.Controls;
using BelvoVex.Models;
using BelvoVex.Utils;
using MongoDB.Driver;
using MongoDB.Bson;
using norveRio;

namespace BelvoVex.Windows;

public partial class MainWindow : Window, ILocalizable, IDarkWindow
{
    /// <summary>
    /// Bound through DataContext = this. applySeatFilter walks every entry, marking hidden ones and
    /// unpicking them.
    /// </summary>
    public ObservableCollection<Seat> seats { get; } = [];
    /// <summary>
    /// Case-insensitive, so two ids that differ only in letter case count as one picked seat.
    /// </summary>
    private readonly HashSet<string> _pickedIds = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Stays at 100 until loadSeatLayoutAsync reads a stored scale, and is written back by
    /// saveSeatLayoutAsync.
    /// </summary>
    private int _autoScale = 100;
    /// <summary>
    /// Stays at 4 until loadSeatLayoutAsync reads a stored snap gap, and is saved alongside the
    /// other layout fields.
    /// </summary>
    private int _snapGap = 4;


    public MainWindow()
    {
        // Must come first, because every fill and update call below touches named XAML controls.
        InitializeComponent();
        DataContext = this;
        Title = $"BelvoVex {Global.version}";
        // Both fills run under _isFilling, so selecting index 0 here neither reloads seats nor
        // saves the layout.
        fillSeatSortChoices();
        fillSeatFilterChoices();
        fillLanguages();
        updateSeatSelectAllLabel();
        updateSeatPickUi();
        applyPermissions();
        updateAdminSwitchButton();
        startClock();

        // These are static events, so they hold a reference to this window until onClosing
        // detaches the same handlers.
        Prirafen.clientCacheRefreshed += onClientCacheRefreshed;
        ChargeRequestCache.added += onChargeRequestAdded;
        ProductOrderCache.added += onProductOrderAdded;
        MessageCache.added += onMessageAdded;
        SessionService.startedBySeat += onSessionStartedBySeat;
        SessionService.movedBySeat += onSessionMovedBySeat;
        SessionService.chargeWaitStarted += onChargeWaitStarted;
        SessionService.seatSwitched += onSeatSwitched;
        HardwareChangeCache.added += onHardwareChangeAdded;

        StateChanged += (_, _) => updateMaximizeIcon();
        Loaded += (_, _) => updateMaximizeIcon();
        Closing += onClosing;
        Loaded += onLoaded;

        // If the resource stream is missing, icon stays null and the tray header entry gets no
        // bitmap.
        var uri = new Uri("pack://application:,,,/BelvoVex;component/Resources/icon.ico");
        var stream = Application.GetResourceStream(uri)?.Stream;
        var icon = stream != null ? new Icon(stream) : null;

        // Kept in a field so applyLanguage can retitle it later.
        _trayLogoutMenu = new wNotifyIcon.Menu
        {
            title = getTrayAccountTitle(),
            eventHandler = (_, _) => Dispatcher.BeginInvoke(new Action(() =>
            {
                // A non-admin is brought back from the tray before the account switch. Both steps
                // are queued through the window's dispatcher.
                if (!Permission.isCurrentAdmin)
                    TrayHide.restore(this);
                switchAccount();
            }))
        };
        _trayExitMenu = new wNotifyIcon.Menu
        {
            title = L.i["Tray_Exit"],
            eventHandler = (_, _) => Dispatcher.BeginInvoke(new Action(shutdown))
        };

        // Menu order is version header (which restores the window), separator, account entry,
        // separator, exit.
        _notifyIcon = new wNotifyIcon(this, icon, null, "BelvoVex", new[]
        {
            new wNotifyIcon.Menu
            {
                title = $"BelvoVex {Global.version}",
                icon = icon?.ToBitmap(),
                eventHandler = (_, _) => TrayHide.restore(this)
            },
            new wNotifyIcon.Menu { isSeparator = true },
            _trayLogoutMenu,
            new wNotifyIcon.Menu { isSeparator = true },
            _trayExitMenu,
        });
    }

    private void applyPermissions()
    {
        // 되돌린 뒤 막기 — 권한 변경을 곧바로 들인다.
        foreach (var element in new UIElement[]
        {
            btnSystemSettings, btnStoreManagement, btnDailySales,
            btnTransactionHistory, btnProductSales, btnStoreLog,
            btnProductSell, seatSortPanel, btnSeatEdit, chkSeatLayoutGuides,
            radioLayoutAuto, radioLayoutManual
        }) Permission.restore(element);

        // System settings open for the admin or any one of three system permissions. Store
        // management works the same way over its own permission list.
        Permission.gate(btnSystemSettings, Permission.isCurrentAdmin
            || Permission.hasAny("system.backup", "system.retention", "system.update"));
        Permission.gate(btnStoreManagement, Permission.isCurrentAdmin
            || Permission.hasAny("store.operation", "store.feeSeat", "store.feeCombo",
                "store.feePolicy", "store.client", "store.voice", "store.printer"));
        // The string overload gates on a single permission name.
        Permission.gate(btnDailySales, "report.daily");
        Permission.gate(btnTransactionHistory, "report.transactions");
        Permission.gate(btnProductSales, "report.productSales");
        Permission.gate(btnStoreLog, Permission.hasAny(
            "report.revenue", "report.visit", "report.utilization",
            "log.client", "log.system"));
        Permission.gate(btnProductSell, "order.sell");

        // 필터만 남겨, 정렬·낱개·격자선으로는 배치를 바꾸지 못한다 — 라디오가 자리 모드의
        // 진입점이므로 함께 막는다.
        var canLayout = Permission.has("seat.layout");
        Permission.gate(seatSortPanel, canLayout);
        Permission.gate(btnSeatEdit, canLayout);
        Permission.gate(chkSeatLayoutGuides, canLayout);
        // The two radios are only dimmed, not gated, when layout rights are missing. The restore
        // loop above undoes a dim from an earlier call.
        if (!canLayout)
        {
            Permission.dim(radioLayoutAuto);
            Permission.dim(radioLayoutManual);
        }
    }

    /// <summary>
    /// Order matters: groups are seeded, then the stored layout fields are applied, and only then
    /// are seats filled.
    /// </summary>
    private async void onLoaded(object sender, RoutedEventArgs e)
    {
        await Global.seedGroups();
        await loadSeatLayoutAsync();
        // 배치 설정을 읽고 나서 채운다. 먼저 채우면 필드 시작값(100·4)의 배치를
        // 보였다가 설정값으로 튀는 한 번의 재배치가 낀다.
        reloadSeats();
    }

    private void fillSeatSortChoices()
    {
        // One choice per SeatSort value, in enum order. applyLanguage restores the selection by
        // index, so it relies on this order.
        var items = Enum.GetValues<SeatSort>()
            .Select(i => new SeatSortChoice { name = SeatSorts.getName(i), sort = i })
            .ToList();

        _isFilling = true;
        try
        {
            cmbSeatSort.ItemsSource = items;
            cmbSeatSort.SelectedIndex = 0;
        }
        finally
        {
            _isFilling = false;
        }
    }

    private void fillSeatFilterChoices()
    {
        static NamedFilterItem named(ClientState state) => new()
        {
            name = Lanrenor.ClientStates.getName(state),
            states = [(int)state]
        };

        // The first entry, with null states, means no filtering. Every other entry matches exactly
        // one client state.
        var items = new List<NamedFilterItem>
        {
            new() { name = L.i["Common_All"], states = null },
            named(ClientState.InUse),
            named(ClientState.StaffInUse),
            named(ClientState.Idle),
            named(ClientState.Offline),
            named(ClientState.Pending),
            named(ClientState.SeatMovePending),
            named(ClientState.Paused),
            named(ClientState.ChargeWait),
            named(ClientState.ScreenLocked),
            named(ClientState.Reserved),
            named(ClientState.Maintenance),
        };

        _isFilling = true;
        try
        {
            cmbSeatFilter.ItemsSource = items;
            cmbSeatFilter.SelectedIndex = 0;
        }
        finally
        {
            _isFilling = false;
        }
    }

    private void fillLanguages()
    {
        var items = L.getList();
        // With no languages the picker is hidden and its selection handler never fires.
        if (items.Count == 0)
        {
            languageComboBox.Visibility = Visibility.Collapsed;
            return;
        }

        // _isLoadingLanguages stops the SelectedValue assignment from switching the language again
        // through onLanguageSelectionChanged.
        _isLoadingLanguages = true;
        try
        {
            languageComboBox.ItemsSource = items;
            languageComboBox.SelectedValue = L.i.code;
        }
        finally
        {
            _isLoadingLanguages = false;
        }
    }

    private void onLanguageSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isLoadingLanguages) return;
        // Only a string code is passed on; any other selected value is ignored.
        if (languageComboBox.SelectedValue is not string code) return;

        LanguageSwitch.apply(code);
    }

    public void applyLanguage()
    {
        // 표를 다 갈아 끼우면 고른 자리들도 빈다. 고른 자리는 기억해 두었다가
        // 다시 채운 표에 되돌리고, 채우는 동안의 선택 변경을 멈춰 둔다.
        var sortIndex = cmbSeatSort.SelectedIndex;
        // Refilling resets both boxes to index 0, so the old indices are put back. Example: filter
        // at index 3 (Idle) comes back as the retranslated Idle entry.
        var filterIndex = cmbSeatFilter.SelectedIndex;
        fillSeatSortChoices();
        fillSeatFilterChoices();
        _isFilling = true;
        try
        {
            if (sortIndex >= 0) cmbSeatSort.SelectedIndex = sortIndex;
            if (filterIndex >= 0) cmbSeatFilter.SelectedIndex = filterIndex;
            // The filter handler is muted while _isFilling is set, so _filterStates is recomputed
            // here from the restored item.
            _filterStates = (cmbSeatFilter.SelectedItem as NamedFilterItem)?.states;
        }
        finally
        {
            _isFilling = false;
        }

        // Each seat re-raises its property changes so bound, translated texts refresh.
        foreach (var seat in seats) seat.notifyAll();

        updateSeats();
        updateSeatSelectAllLabel();
        updateSeatSelectionUi();

        if (_trayLogoutMenu != null) _trayLogoutMenu.title = getTrayAccountTitle();
        if (_trayExitMenu != null) _trayExitMenu.title = L.i["Tray_Exit"];
        updateAdminSwitchButton();
        updateHealthBanners();
    }

    // 저장된 좌석 배치를 읽어 화면에 채운다.
    private async Task loadSeatLayoutAsync()
    {
        // Without a database or a store id, the fields keep their current values and the UI is not
        // touched.
        if (!Global.isDbReady) return;
        var storeId = Global.settings.storeId;
        if (string.IsNullOrEmpty(storeId)) return;

        StoreLocal? store;
        try
        {
            // A null store, with no exception, falls back to auto layout, IpAsc sort, scale 100,
            // gap 4 and guides off.
            store = await wCollectionBase2<StoreLocal>.getById(storeId);
        }
        catch (Exception ex)
        {
            // On failure the method returns before applySeatLayoutToUi, so the radios and sort box
            // keep their current state.
            wLogger.log(ex, $"[Layout] Failed to load the seat layout settings.");
            return;
        }
        _isManualLayout = store?.seatLayoutManual ?? false;
        _sort = store?.seatSort ?? SeatSort.IpAsc;
        _autoScale = store?.getSeatScale() ?? 100;
        _snapGap = store?.getSeatSnapGap() ?? 4;
        _showLayoutGuides = store?.seatLayoutGuides ?? false;
        applySeatLayoutToUi();
    }

    // 불러온 값을 라디오·정렬 칸·격자 칸에 반영한다 (채우기 플래그로 선택 변경 이벤트
    // 처리를 멈춘다). 불러온 정렬 값이 목록에 없으면 칸 첫 항목을 고른다.
    private void applySeatLayoutToUi()
    {
        // Toolbar and panel-mode updates also run inside the flag, so any selection changes they
        // cause are ignored too.
        _isFilling = true;
        try
        {
            radioLayoutAuto.IsChecked = !_isManualLayout;
            radioLayoutManual.IsChecked = _isManualLayout;

            var choices = cmbSeatSort.ItemsSource as List<SeatSortChoice>;
            // If ItemsSource is not a List<SeatSortChoice>, choices is null and the selection
            // becomes null.
            cmbSeatSort.SelectedItem = choices?.FirstOrDefault(i => i.sort == _sort) ?? choices?[0];
            chkSeatLayoutGuides.IsChecked = _showLayoutGuides;

            updateSeatToolbarUi();
            applySeatPanelMode();
        }
        finally
        {
            _isFilling = false;
        }
    }

    // 좌석 자리 모드 라디오 변경 — 화면을 바꾸고 저장한다.
    private void onSeatLayoutModeChanged(object sender, RoutedEventArgs e)
    {
        if (_isFilling) return;
        // A null IsChecked counts as auto layout.
        _isManualLayout = radioLayoutManual.IsChecked ?? false;
        reloadSeats();
        // Not awaited. The save catches and logs its own failures, so the handler returns at once.
        saveSeatLayoutAsync();
    }

    // 좌석 정렬 표 선택 변경 — 화면을 바꾸고 저장한다.
    private void onSeatSortChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isFilling) return;
        if (cmbSeatSort.SelectedItem is not SeatSortChoice choice) return;

        _sort = choice.sort;
        reloadSeats();
        saveSeatLayoutAsync();
    }

    private async Task saveSeatLayoutAsync()
    {
        if (!Global.isDbReady) return;
        // Without seat.layout, a changed mode or sort only lives in memory and is lost on the next
        // load.
        if (!Permission.has("seat.layout")) return;
        var storeId = Global.settings.storeId;
        if (string.IsNullOrEmpty(storeId)) return;

        try
        {
            // All five layout fields are written together, so each save stores the full current
            // state, not only the field that changed.
            var update = wCollectionBase2<StoreLocal>.U
                .Set(i => i.seatLayoutManual, _isManualLayout)
                .Set(i => i.seatSort, _sort)
                .Set(i => i.seatScale, _autoScale)
                .Set(i => i.seatSnapGap, _snapGap)
                .Set(i => i.seatLayoutGuides, _showLayoutGuides);
            await wCollectionBase2<StoreLocal>.updateOneById(storeId, true, update);
            wLogger.log($"[Layout] Saved the seat layout. (manual={_isManualLayout}, sort={_sort}, scale={_autoScale}, snapGap={_snapGap}, guides={_showLayoutGuides})");
        }
        catch (Exception ex)
        {
            wLogger.log(ex, "[Layout] Failed to save the seat layout.");
        }
    }

    private void onSeatFilterChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isFilling) return;
        // Reads the states of the chosen entry; the All entry gives null.
        _filterStates = (cmbSeatFilter.SelectedItem as NamedFilterItem)?.states;
        applySeatFilter();
        seatScroll.ScrollToTop();
    }

    // 고른 상태의 좌석만 보이고, 가려진 좌석은 선택에서 뺀다.
    private void applySeatFilter()
    {
        var states = _filterStates;
        var shown = 0;
        foreach (var seat in seats)
        {
            // Example: with the Idle filter, states holds one value. A seat in InUse is hidden,
            // and if it was picked it is unpicked.
            var visible = states == null || states.Contains(seat.state);
            seat.isFiltered = !visible;
            if (visible)
                shown++;
            else if (seat.isPicked)
                setPicked(seat, false);
        }

        // Empty for All. Otherwise it is formatted with the shown count and the total, e.g. 3 and
        // 20.
        seatFilterCountText.Text = states == null ? "" : L.i.f("Main_SeatShownFormat", shown, seats.Count);
        updateSeatEmptyText(shown);
        updateSeatPickUi();
    }

    private void updateSeatEmptyText(int shown)
    {
        // Messages are checked in priority order: database not ready, no seats at all, everything
        // filtered out. Otherwise the empty panel is hidden.
        string message, hint;
        if (!Global.isDbReady)
        {
            message = L.i["Common_DbNotReadyShort"];
            hint = L.i["Main_EmptyDbHint"];
        }
        else if (seats.Count == 0)
        {
            message = L.i["Main_EmptyNoClientMessage"];
            hint = L.i["Main_EmptyNoClientHint"];
        }
        else if (shown == 0)
        {
            message = L.i["Main_EmptyFilteredMessage"];
            hint = "";
        }
        else
        {
            seatEmptyPanel.Visibility = Visibility.Collapsed;
            return;
        }

        seatEmptyText.Text = message;
        seatEmptyHintText.Text = hint;
        // An empty hint, as in the filtered case, collapses the hint line.
        seatEmptyHintText.Visibility = hint.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        seatEmptyPanel.Visibility = Visibility.Visible;
    }

    private void onClientCacheRefreshed()
    {
        // Runs reloadSeats on the window's dispatcher, not inside the cache's event call.
        Dispatcher.BeginInvoke(new Action(reloadSeats));
    }

    private void onClosing(object? sender, CancelEventArgs e)
    {
        // 종료·로그아웃·재인증 이동이 아니면 닫지 않고 트레이로 숨긴다.
        if (!Global.isShuttingDown && !_isLoggingOut && !Global.isReauthNavigating)
        {
            // Cancelling the close keeps the window and all its subscriptions alive. It is only
            // hidden to the tray.
            e.Cancel = true;
            TrayHide.request(this);
            return;
        }

        // Teardown mirrors the constructor: the timer is stopped and every static handler it
        // attached is removed before the tray icon is disposed.
        _isClosed = true;
        _clockTimer?.Stop();
        Prirafen.clientCacheRefreshed -= onClientCacheRefreshed;
        ChargeRequestCache.added -= onChargeRequestAdded;
        ProductOrderCache.added -= onProductOrderAdded;
        MessageCache.added -= onMessageAdded;
        SessionService.startedBySeat -= onSessionStartedBySeat;
        SessionService.movedBySeat -= onSessionMovedBySeat;
        SessionService.chargeWaitStarted -= onChargeWaitStarted;
        SessionService.seatSwitched -= onSeatSwitched;
        HardwareChangeCache.added -= onHardwareChangeAdded;
        Notify.hideAll();
        _notifyIcon?.Dispose();
    }

    private void onMemberLoginClick(object sender, RoutedEventArgs e)
    {
        // Needs seat.memberLogin, and the clicked element's DataContext must be a Seat.
        if (!Permission.has("seat.memberLogin")) return;
        if (sender is not FrameworkElement { DataContext: Seat seat }) return;

        var window = new SeatLoginWindow(seat._clientId, seat.seatLabel) { Owner = this };
        window.ShowDialog();
        // The seat list is refreshed only when the dialog reports a save.
        if (window.isSaved) updateSeats();
    }

    private async void onStaffLoginClick(object sender, RoutedEventArgs e)
    {
        if (!Permission.has("seat.staffOpen")) return;
        var targets = getMenuTargets(sender);
        if (targets.Count == 0) return;

        var title = L.i["Seat_MenuStaffLogin"];
        var staff = Global.currentAccount;
        // Without a signed-in account with an id, no seat is started.
        if (staff == null || string.IsNullOrEmpty(staff._id))
        {
            Alert.info(this, L.i["Seat_StaffNoAccount"], title);
            return;
        }

        var ready = targets.Where(i => i.canStaffOpen).ToList();
        var inUse = targets.Where(i => !i.canStaffOpen && i.isOccupied).ToList();
        // Whatever is neither ready nor in use is reported as offline. Example: 5 targets, 3 able
        // to open, 1 occupied, 1 neither, gives ready 3, inUse 1, offline 1.
        var offline = targets.Except(ready).Except(inUse).ToList();

        var skipped = new List<string>();
        if (inUse.Count > 0)
            skipped.Add(L.i.f("Seat_UpdateSkipInUseFormat", inUse.Count, describeSeats(inUse)));
        if (offline.Count > 0)
            skipped.Add(L.i.f("Seat_PowerSkipOfflineFormat", offline.Count, describeSeats(offline)));

        if (ready.Count == 0)
        {
            Alert.info(this, withSkipped(L.i["Seat_PowerNothing"], skipped), title);
            return;
        }

        var staffName = staff.getDisplayName();
        // The single-seat wording applies only with exactly one target. Because ready is non-empty
        // at this point, ready[0] is that seat.
        var message = targets.Count == 1
            ? L.i.f("Seat_StaffLoginConfirmFormat", ready[0].seatLabel, staffName)
            : L.i.f("Seat_StaffLoginConfirmManyFormat", ready.Count, staffName, describeSeats(ready));
        if (!Alert.confirm(this, withSkipped(message, skipped), title)) return;

        // startStaffManyAsync returns the seats that failed. Seats are refreshed whether or not
        // any failed.
        var failed = await Busy.runAsync(this, L.i["Seat_BusyStarting"], () => startStaffManyAsync(ready, staff));
        updateSeats();
        if (failed.Count > 0)
            Alert.info(this, L.i.f("Seat_StaffFailedFormat", failed.Count, describeSeats(failed)), title);
    }

    // 고른 좌석에 차단 상태를 걸거나 푼다. 해제가 아니면 이용 중인 좌석은 건너뛴다.
    private async Task applySeatBlockAsync(object sender, SeatBlock block, string title)
    {
        var targets = getMenuTargets(sender);
        if (targets.Count == 0) return;

        // Unblocking never skips in-use seats; blocking skips them.
        var inUse = block == SeatBlock.None ? new List<Seat>() : targets.Where(isSeatInUse).ToList();
        // Seats already in the requested block are dropped. Example: reserving 3 seats, one in use
        // and one already Reserved, leaves 1 ready.
        var ready = targets.Except(inUse).Where(i => getSeatBlock(i) != block).ToList();

        var skipped = new List<string>();
        if (inUse.Count > 0)
            skipped.Add(L.i.f("Seat_UpdateSkipInUseFormat", inUse.Count, describeSeats(inUse)));

        if (ready.Count == 0)
        {
            Alert.info(this, withSkipped(L.i["Seat_PowerNothing"], skipped), title);
            return;
        }

        // Each entry pairs a team with its other seats (Item2), and both parts are used below.
        var partialTeams = findPartialTeams(ready);
        var isWholeTeam = false;
        // A single target that touches no team is changed without any confirmation.
        if (targets.Count > 1 || partialTeams.Count > 0)
        {
            // With one target the base message is empty, so only the team text is shown.
            var message = targets.Count <= 1
                ? ""
                : block == SeatBlock.None
                    ? L.i.f("Seat_UnblockConfirmManyFormat", ready.Count, describeSeats(ready))
                    : L.i.f("Seat_BlockConfirmManyFormat", ready.Count, describeSeats(ready),
                        Lanrenor.ClientStates.getName(block == SeatBlock.Reserved ? ClientState.Reserved : ClientState.Maintenance));

            if (partialTeams.Count == 0)
            {
                if (!Alert.confirm(this, withSkipped(message, skipped), title)) return;
            }
            else
            {
                // Lists the ready seats whose client has a team reservation active at the current
                // UTC time.
                var teamSeats = ready.Where(i =>
                    Prirafen.getClient(i._clientId)?.getActiveReservation(DateTime.UtcNow)?.isTeam ?? false);
                var teamMessage = L.i.f("Seat_TeamReleaseConfirmFormat", describeSeats(teamSeats));
                var text = message.Length == 0 ? teamMessage : message + "\n\n" + teamMessage;
                // Counts the other seats of those teams, shown as the option to release the whole
                // team.
                var restCount = partialTeams.Sum(i => i.Item2.Count);
                // The confirm dialog also returns whether the whole-team option was chosen.
                if (!Alert.confirm(this, withSkipped(text, skipped), title,
                        L.i.f("Seat_TeamReleaseWholeFormat", restCount), out isWholeTeam)) return;
            }
        }

        var failed = await Busy.runAsync(this, L.i["Seat_BusyChangingState"], async () =>
        {
            var result = await setSeatBlockManyAsync(ready, block);
            // With the whole-team option, the teams' other seats are unblocked as well and their
            // failures are added to the result. Otherwise those teams are handed to
            // SeatTeam.tryStartAsync.
            if (isWholeTeam)
            {
                result.AddRange(await setSeatBlockManyAsync(
                    partialTeams.SelectMany(i => i.Item2).ToList(), SeatBlock.None));
            }
            else if (partialTeams.Count > 0)
            {
                await SeatTeam.tryStartAsync(partialTeams.Select(i => i.Item1));
            }
            return result;
        });

        updateSeats();
        if (failed.Count > 0)
            Alert.info(this, L.i.f("Seat_BlockFailedFormat", failed.Count, describeSeats(failed)), title);
    }

    /// <summary>
    /// Seats are handled one at a time, in list order. A seat counts as failed when setBlockAsync
    /// returns anything other than default.
    /// </summary>
    private static async Task<List<Seat>> setSeatBlockManyAsync(List<Seat> seats, SeatBlock block)
    {
        var failed = new List<Seat>();
        foreach (var seat in seats)
        {
            if (await SeatFlags.setBlockAsync(seat._clientId, block) != default)
                failed.Add(seat);
        }
        return failed;
    }

    private static SeatBlock getSeatBlock(Seat seat)
    {
        // An unknown client reads as SeatBlock.None.
        return Prirafen.getClient(seat._clientId)?.getSeatBlock() ?? SeatBlock.None;
    }

    private static Seat? findCleaningBadgeSeat(object source)
    {
        // Returns a seat only for an element tagged "seatCleaning" whose DataContext is a Seat;
        // otherwise null.
        if (source is not FrameworkElement element) return null;
        if (element.Tag as string != "seatCleaning") return null;
        return element.DataContext as Seat;
    }

    private async void confirmSeatCleaned(Seat seat)
    {
        var title = L.i["Seat_CleanTitle"];
        if (!Alert.confirm(this, L.i.f("Seat_CleanConfirmFormat", seat.seatLabel), title)) return;

        // On failure the user is told and the seats are not refreshed. They are refreshed only
        // after a successful clear.
        if (!await SeatFlags.clearCleaningAsync(seat._clientId))
        {
            Alert.info(this, L.i["Seat_CleanFailed"], title);
            return;
        }
        updateSeats();
    }
}
