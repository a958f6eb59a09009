/*
 * Shows charge requests raised from seats, covering both wallet top-ups and member product (combo)
 * sales, as a filtered, paged list that an operator can approve or reject. The constructor fills
 * the state filter and selects the Today preset. The seat filter, the subscription to
 * ChargeRequestCache.changed and the first query all wait until the Loaded event. Every query goes
 * through loadAsync, which counts and fetches one page with the current filters. The result is
 * then mapped by toItem and drawn by renderPage. The page index, page size, total count and
 * empty-message key are fields shared by the pager handlers, the cache refresh and the approve and
 * reject handlers.
 */
using Lanrenor;
using BelvoVex.Controls;
using BelvoVex.Models;
using BelvoVex.Utils;
using BelvoVex.Windows.MemberManagement;
using MongoDB.Driver;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using norveRio;

namespace BelvoVex.Windows.Notification;

public partial class ChargeRequestPanel : UserControl, ILocalizable
{
    /// <summary>
    /// Starting page size; onPageSizeClick replaces it with the number written on whichever size
    /// button was clicked.
    /// </summary>
    const int _defaultPageSize = 25;

    /// <summary>
    /// applyPreset sets the Tag of each of these buttons, marking the chosen one "Selected" and
    /// clearing the rest.
    /// </summary>
    readonly Button[] _presetButtons;

    /// <summary>
    /// Rows of the current page only, replaced as a whole by loadAsync or fail, and rebuilt in
    /// place by applyLanguage.
    /// </summary>
    List<ChargeRequestItem> _items = new();

    int _pageSize = _defaultPageSize;
    /// <summary>
    /// Zero-based page index; onCacheChanged reloads only when this is 0.
    /// </summary>
    int _page = 0;
    /// <summary>
    /// Total number of matching rows from the last count, used by the label and the pager; fail
    /// resets it to 0.
    /// </summary>
    int _totalCount = 0;
    /// <summary>
    /// Localization key shown when the list is empty; fail stores its error key here so the empty
    /// label explains the failure, and each successful load restores the default.
    /// </summary>
    string _emptyKey = "ChargeReq_Empty";
    /// <summary>
    /// Lets onDateChanged tell date writes made by a preset apart from edits by the user, so a
    /// preset does not immediately re-mark Custom.
    /// </summary>
    bool _isApplyingPreset;
    /// <summary>
    /// Set while an approval or rejection is running; both handlers return early while it is true.
    /// </summary>
    bool _isResolving;

    public ChargeRequestPanel()
    {
        this.InitializeComponent();

        // Built after InitializeComponent because the named XAML buttons are null before it runs.
        _presetButtons = new[] { this.btnPresetToday, this.btnPresetWeek, this.btnPresetMonth, this.btnPresetCustom };

        // Only the state filter is filled here; the seat list is filled on first Loaded, and the
        // Today preset sets dates without querying, so the first load happens in onLoaded.
        fillStateFilter();
        applyPreset(this.btnPresetToday);

        this.Loaded += this.onLoaded;
        this.Unloaded += this.onUnloaded;
    }

    /// <summary>
    /// The first entry has a null value and stands for all seats; the rest carry each client's _id,
    /// ordered by ClientLocal.compareByLabel.
    /// </summary>
    void fillSeatFilter()
    {
        var clients = Prirafen.getClients();
        clients.Sort(ClientLocal.compareByLabel);

        var list = new List<NamedFilterItem>
        {
            new() { name = L.i["Common_AllSeats"], value = null }
        };
        foreach (var client in clients)
        {
            list.Add(new()
            {
                name = Session.buildSeatLabel(client.number, client.name),
                value = client._id,
            });
        }

        this.cmbSeat.ItemsSource = list;
        this.cmbSeat.SelectedIndex = 0;
    }

    // null은 모든 상태, '진행 중'은 대기(1)와 승인중(2)을 묶는다.
    void fillStateFilter()
    {
        this.cmbState.ItemsSource = new List<NamedFilterItem>
        {
            new() { name = L.i["Common_All"], states = null },
            new() { name = L.i["ChargeReq_FilterOpen"], states = new[] { 1, 2 } },
            presetOf(ChargeRequestState.Pending),
            presetOf(ChargeRequestState.Approving),
            presetOf(ChargeRequestState.Approved),
            presetOf(ChargeRequestState.Rejected),
            presetOf(ChargeRequestState.Expired),
            presetOf(ChargeRequestState.Canceled),
        };
        this.cmbState.SelectedIndex = 0;
    }

    /// <summary>
    /// The Custom button leaves both dates untouched and only becomes the selected preset. Week
    /// covers seven days inclusive, e.g. on the 10th it gives the 4th to the 10th. Month uses
    /// AddMonths(-1), which clamps the day, so on March 31 the range starts at the last day of
    /// February.
    /// </summary>
    void applyPreset(Button target)
    {
        var today = System.DateTime.Now.Date;

        // SelectedDate assignments raise onDateChanged, which checks this flag and returns; the
        // finally clears it even if an assignment throws.
        _isApplyingPreset = true;
        try
        {
            if (target == this.btnPresetToday)
            {
                this.dateFrom.SelectedDate = today;
                this.dateTo.SelectedDate = today;
            }
            else if (target == this.btnPresetWeek)
            {
                this.dateFrom.SelectedDate = today.AddDays(-6);
                this.dateTo.SelectedDate = today;
            }
            else if (target == this.btnPresetMonth)
            {
                this.dateFrom.SelectedDate = today.AddMonths(-1);
                this.dateTo.SelectedDate = today;
            }
        }
        finally
        {
            _isApplyingPreset = false;
        }

        foreach (var button in _presetButtons)
            button.Tag = button == target ? "Selected" : null;
    }

    async void onDatePresetClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button) return;

        this.applyPreset(button);
        // Custom only marks itself selected; the user picks dates and then presses Search to
        // query.
        if (button != this.btnPresetCustom)
            await this.loadAsync(resetPage: true, keepScroll: false);
    }

    void onDateChanged(object sender, SelectionChangedEventArgs e)
    {
        // A manual date edit only switches the highlight to Custom; nothing reloads until Search
        // or Enter.
        if (_isApplyingPreset) return;
        this.applyPreset(this.btnPresetCustom);
    }

    async void onSearchClick(object sender, RoutedEventArgs e)
    {
        await this.loadAsync(resetPage: true, alertOnError: true);
    }

    async void onLoginIdKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != System.Windows.Input.Key.Enter) return;
        await this.loadAsync(resetPage: true, alertOnError: true);
    }

    async void onLoaded(object sender, RoutedEventArgs e)
    {
        // Loaded can fire again when the control is re-shown, and the non-null ItemsSource keeps
        // the seat list from being rebuilt and losing its selection.
        if (this.cmbSeat.ItemsSource == null)
            this.fillSeatFilter();

        // Subscribed on every Loaded and removed on every Unloaded, so exactly one handler stays
        // attached while the control is shown.
        ChargeRequestCache.changed += onCacheChanged;
        await this.loadAsync(resetPage: true);
    }

    void onUnloaded(object sender, RoutedEventArgs e)
    {
        ChargeRequestCache.changed -= onCacheChanged;
    }

    // 첫 페이지가 보이는 동안에만 캐시를 따라간다.
    void onCacheChanged()
    {
        if (_page != 0) return;
        // BeginInvoke queues the reload on this control's dispatcher; silent skips the busy
        // overlay and keepScroll keeps the user's scroll position.
        this.Dispatcher.BeginInvoke(() => this.loadAsync(resetPage: false, silent: true, keepScroll: true));
    }

    /// <summary>
    /// resetPage jumps to page 0 for new criteria, alertOnError adds a dialog to the empty-list
    /// message, silent skips the Busy overlay, and keepScroll leaves the scroll position alone.
    /// </summary>
    async Task loadAsync(bool resetPage, bool alertOnError = false, bool silent = false, bool keepScroll = false)
    {
        if (!Global.isDbReady)
        {
            this.fail("Common_DbNotReadyShort", alertOnError);
            return;
        }

        var dateFrom = this.dateFrom.SelectedDate;
        var dateTo = this.dateTo.SelectedDate;
        // The order check runs only when both dates are set; a missing date passes through to
        // buildFilter as null.
        if (dateFrom.HasValue && dateTo.HasValue && dateFrom.Value > dateTo.Value)
        {
            this.fail("Period_ErrorFromAfterTo", alertOnError);
            return;
        }

        if (resetPage)
            _page = 0;

        // The all-seats and all-states entries supply null here.
        var clientId = (this.cmbSeat.SelectedItem as NamedFilterItem)?.value;
        var states = (this.cmbState.SelectedItem as NamedFilterItem)?.states;
        var filter = ChargeRequest.buildFilter(
            clientId,
            this.txtLoginId.Text.Trim(),
            dateFrom, dateTo,
            states);

        var loaded = new List<ChargeRequestItem>();
        try
        {
            // Shared by the silent and overlay paths. The count and the page query use the same
            // filter, and rows come newest requestedAt first; e.g. page 2 at size 25 skips 50 rows
            // and takes 25.
            async Task fetchAsync()
            {
                _totalCount = (int)await ChargeRequest.count(filter);
                var rows = await ChargeRequest.getList(
                    filter,
                    ChargeRequest.S.Descending(x => x.requestedAt),
                    skip: _page * _pageSize,
                    limit: _pageSize);

                // loaded is assigned only after both queries succeed; on an exception the catch
                // clears the list through fail instead.
                loaded = rows.Select(toItem).ToList();
            }

            if (silent)
                await fetchAsync();
            else
                await Busy.runAsync(Window.GetWindow(this), L.i["ChargeReq_BusyLoading"], fetchAsync);
        }
        catch (System.Exception e)
        {
            wLogger.log(e, "[Charge] Failed to load charge requests.");
            this.fail("ChargeReq_LoadFailed", alertOnError);
            return;
        }

        _items = loaded;
        _emptyKey = "ChargeReq_Empty";
        this.renderPage(keepScroll);
    }

    // 목록을 비우고 방금 실패한 사유를 보여준다.
    void fail(string messageKey, bool alert)
    {
        // The empty list makes renderPage show lblEmpty with this message key and a "0 / 0" pager.
        _items = new();
        _totalCount = 0;
        _emptyKey = messageKey;
        this.renderPage();

        if (alert)
            Alert.info(Window.GetWindow(this), L.i[messageKey], L.i["ChargeReq_Title"]);
    }

    /// <summary>
    /// Reads SessionCache, so the occupant text reflects the seat as it is now, not at request
    /// time. The seat counts as occupied when its current session belongs to a different account
    /// than the requester.
    /// </summary>
    static ChargeRequestItem toItem(ChargeRequest i)
    {
        var session = SessionCache.getByClientId(i._clientId);
        var occupied = session != null && session._accountId != i._accountId;

        // 회신금액이 있으면 실제 충전된 금액으로 보여준다.
        var amount = i.state == (int)ChargeRequestState.Approved && i.chargedAmount > 0
            ? i.chargedAmount
            : i.amount;

        return new()
        {
            source = i,

            requestedText = i.requestedAt.ToLocalTime().ToString("MM-dd HH:mm:ss"),
            kindText = ChargeRequest.getKindName(i.getKind()),
            comboText = i.isCombo() ? i.comboName ?? L.i["Common_Unknown"] : "",
            seatText = i.getSeatLabel(),
            memberText = string.IsNullOrEmpty(i.loginId) ? L.i["Common_Unknown"] : i.loginId,
            amountText = Money.format(amount),
            requestedAmountText = amount != i.amount ? L.i.f("ChargeReq_RequestedAmountFormat", Money.format(i.amount)) : "",
            methodText = Ledger.getMethodName(i.method),
            state = i.state,
            stateText = ChargeRequest.getStateName(i.state),
            resolvedText = i.resolvedAt?.ToLocalTime().ToString("MM-dd HH:mm:ss") ?? "",
            counterText = i._counterAccountId ?? "",
            occupantText = occupied ? L.i.f("ChargeReq_OccupantFormat", session!.loginId) : "",

            canApprove = i.state == (int)ChargeRequestState.Pending && canApproveKind(i),
            approveDeniedTip = canApproveKind(i) ? null : L.i["Perm_Denied"],
            canReject = i.isOpen(),
        };
    }

    // 충전 승인은 wallet.charge, 회원 상품 판매는 combo.sell로 갈린다.
    static bool canApproveKind(ChargeRequest request)
    {
        return Permission.has(request.isCombo() ? "combo.sell" : "wallet.charge");
    }

    void renderPage(bool keepScroll = false)
    {
        // E.g. with 60 rows at size 25 on page 2, skip is 50 and the info reads "51 - 60 / 60";
        // Next and Last are enabled only while the page is below pageCount - 1, so they stay
        // disabled when there is one page or none.
        this.listItems.ItemsSource = _items;

        // 캐시 갱신 때는 보던 위치를 그대로 둔다.
        if (!keepScroll)
            this.scrollList.ScrollToTop();

        var pageCount = Pager.getPageCount(_totalCount, _pageSize);
        var skip = _page * _pageSize;
        // The pending count comes from ChargeRequestCache, not from the current query, so it does
        // not depend on the filters.
        var pending = ChargeRequestCache.count;

        this.lblCount.Text = pending > 0
            ? L.i.f("ChargeReq_CountWithPendingFormat", _totalCount, pending)
            : L.i.f("Common_TotalCountFormat", _totalCount);
        this.lblEmpty.Text = L.i[_emptyKey];
        this.lblEmpty.Visibility = _items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        this.lblPageInfo.Text = _totalCount == 0
            ? "0 / 0"
            : $"{skip + 1} - {System.Math.Min(skip + _pageSize, _totalCount)} / {_totalCount}";

        this.btnFirst.IsEnabled = this.btnPrev.IsEnabled = _page > 0;
        this.btnNext.IsEnabled = this.btnLast.IsEnabled = _page < pageCount - 1;
        this.listPages.ItemsSource = Pager.build(_page, pageCount);
    }

    async void onPageSizeClick(object sender, RoutedEventArgs e)
    {
        // The size is parsed from the button's caption, so a caption that is not a number is
        // ignored.
        if (sender is not Button btn || !int.TryParse(btn.Content?.ToString(), out var newSize)) return;

        _pageSize = newSize;
        btnSize25.Tag = btn == btnSize25 ? "Selected" : null;
        btnSize50.Tag = btn == btnSize50 ? "Selected" : null;
        btnSize100.Tag = btn == btnSize100 ? "Selected" : null;

        // Returns to page 0 because the old page index may lie beyond the page count for the new
        // size.
        await this.loadAsync(resetPage: true);
    }

    async void onPageClick(object sender, RoutedEventArgs e)
    {
        // Page buttons built from Pager.build carry their page index as an int Tag; any other Tag
        // is ignored.
        if (sender is Button { Tag: int p })
        {
            _page = p;
            await this.loadAsync(resetPage: false);
        }
    }

    async void onFirstPageClick(object sender, RoutedEventArgs e)
    {
        if (_page <= 0) return;

        _page = 0;
        await this.loadAsync(resetPage: false);
    }

    async void onPrevPageClick(object sender, RoutedEventArgs e)
    {
        if (_page <= 0) return;

        _page--;
        await this.loadAsync(resetPage: false);
    }

    async void onNextPageClick(object sender, RoutedEventArgs e)
    {
        var pageCount = Pager.getPageCount(_totalCount, _pageSize);
        // With a total of 0 the page count is at most 0, so this returns and the page never
        // increments.
        if (_page >= pageCount - 1) return;
        _page++;

        await this.loadAsync(resetPage: false);
    }

    async void onLastPageClick(object sender, RoutedEventArgs e)
    {
        var lastPage = Pager.getPageCount(_totalCount, _pageSize) - 1;
        if (lastPage <= _page) return;

        _page = lastPage;
        await this.loadAsync(resetPage: false);
    }

    public void applyLanguage()
    {
        // 좌석/상태 필터 항목은 표시 시점에 언어를 읽으므로 다시 채운다.
        var seatIndex = this.cmbSeat.SelectedIndex;
        var stateIndex = this.cmbState.SelectedIndex;
        this.fillSeatFilter();
        this.fillStateFilter();
        if (seatIndex >= 0) this.cmbSeat.SelectedIndex = seatIndex;
        if (stateIndex >= 0) this.cmbState.SelectedIndex = stateIndex;

        // Re-running toItem on the stored sources refreshes translated texts, and also occupancy
        // and permission fields, without querying again.
        _items = _items.Select(i => toItem(i.source)).ToList();
        this.renderPage(keepScroll: true);
    }

    async void onApproveClick(object sender, RoutedEventArgs e)
    {
        // The item comes from the button's Tag. The permission is checked again here,
        // independently of canApprove in the item.
        if (sender is not Button button || button.Tag is not ChargeRequestItem item) return;
        if (!canApproveKind(item.source)) return;
        if (_isResolving) return; // 창이 떠 있는 동안 다른 요청을 처리하지 않는다.

        var owner = Window.GetWindow(this);
        if (!Global.isDbReady)
        {
            Alert.info(owner, L.i["Common_DbNotReady"], L.i["ChargeReq_Title"]);
            return;
        }

        _isResolving = true;

        try
        {
            // A null request means the claim did not succeed, and isError separates a failed call
            // from a request that was already resolved.
            var claim = await ChargeRequestService.claimAsync(item.source);
            if (claim.request == null)
            {
                Alert.info(owner,
                    claim.isError ? L.i["ChargeReq_ClaimFailed"] : L.i["ChargeReq_AlreadyResolved"],
                    L.i["ChargeReq_Title"]);
                return;
            }

            var request = claim.request;

            ClientAccount? account;
            try
            {
                // A load exception is logged and handled the same way as an account that was not
                // found.
                account = await ClientAccount.getById(request._accountId);
            }
            catch (System.Exception ex)
            {
                wLogger.log(ex, "[Charge] Failed to load the account for approval. (accountId=" + request._accountId + ")");
                account = null;
            }

            if (account == null)
            {
                // Each exit after a successful claim either releases it or reaches
                // markApprovedAsync.
                await ChargeRequestService.releaseAsync(request);
                Alert.info(owner, L.i["Seat_MemberLoadFailed"], L.i["ChargeReq_Title"]);
                return;
            }

            // 좌석에서 올라온 요청이므로 자동메모 보기로 연다.
            var presetAutoNotes = AutoNotes.of(AutoNote.SeatRequest, request.getSeatLabel());

            string ledgerId;
            long resultAmount;

            // 회원 상품 판매 - 충전창으로는 안 보내는 별개의 흐름
            if (request.isCombo())
            {
                var target = ProductSellTarget.from(request._accountId);
                // When the account has no seat in its sell target but the request names a client,
                // the target is built from the request's seat fields instead.
                if (string.IsNullOrEmpty(target._clientId) && !string.IsNullOrEmpty(request._clientId))
                {
                    target = new ProductSellTarget
                    {
                        _accountId = request._accountId ?? "",
                        _clientId = request._clientId,
                        seatNumber = request.seatNumber,
                        seatName = request.seatName,
                    };
                }

                var window = new ComboSellWindow(
                    request._accountId,
                    new ComboSellPreset
                    {
                        _comboId = request._comboId,
                        method = (PayMethod)request.method, // 요청에 적힌 결제수단을 기본값으로
                        autoNotes = presetAutoNotes,
                        target = target
                    },
                    null);
                window.Owner = owner;

                // ShowDialog blocks until the dialog closes; isSaved stays false when the operator
                // cancels, and the claim is then released.
                window.ShowDialog();
                if (!window.isSaved)
                {
                    await ChargeRequestService.releaseAsync(request);
                    return;
                }

                ledgerId = window.savedLedgerId!;
                // The sale's saved price, not the request amount, is what markApprovedAsync
                // receives.
                resultAmount = window.savedPrice;
            }
            else
            {
                // The dialog starts at the requested amount, but the operator may change it, and
                // savedAmount is what is passed on.
                var chargeWindow = new ChargeWindow(
                    ChargeTarget.from(account),
                    ChargeMode.Charge,
                    refund: null,
                    preset: new ChargePreset
                    {
                        amount = request.amount,
                        method = (PayMethod)request.method, // 요청에 적힌 결제수단을 기본값으로
                        autoNotes = presetAutoNotes
                    });
                chargeWindow.Owner = owner;

                chargeWindow.ShowDialog();
                if (!chargeWindow.isSaved)
                {
                    await ChargeRequestService.releaseAsync(request);
                    return;
                }

                ledgerId = chargeWindow.savedLedgerId!;
                resultAmount = chargeWindow.savedAmount;
            }

            // By this point the ledger entry is already saved. A failed mark only shows an alert,
            // and wasCanceled reports that the request was canceled while the dialog was open.
            var done = await ChargeRequestService.markApprovedAsync(request, ledgerId, resultAmount);

            if (!done.isOk)
            {
                Alert.info(owner, L.i["ChargeReq_MarkFailed"], L.i["ChargeReq_Title"]);
                return;
            }

            if (done.wasCanceled)
                Alert.info(owner, L.i["ChargeReq_CanceledWhileResolving"], L.i["ChargeReq_Title"]);
        }
        finally
        {
            // The flag is cleared before the reload, and the finally also runs on every early
            // return, so the list always refreshes silently afterwards.
            _isResolving = false;
            await this.loadAsync(resetPage: false, silent: true, keepScroll: true);
        }
    }

    /// <summary>
    /// Builds a filter entry for one state, with the enum value cast through byte into the int
    /// array that loadAsync passes to buildFilter.
    /// </summary>
    internal static NamedFilterItem presetOf(ChargeRequestState state)
    {
        return new()
        {
            name = ChargeRequestStates.getName(state),
            states = new int[] { (byte)state },
        };
    }

    async void onRejectClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.Tag is not ChargeRequestItem item) return;
        if (_isResolving) return;

        var owner = Window.GetWindow(this);
        // Combo requests are described by product name, others by the amount text.
        var desc = item.comboText.Length > 0 ? item.comboText : item.amountText;
        if (!Alert.confirm(owner, L.i.f("ChargeReq_RejectConfirmFormat", item.seatText, desc, item.kindText), L.i["ChargeReq_Title"]))
            return;

        _isResolving = true;
        try
        {
            // The reject call runs under the Busy overlay; the finally below reloads the list
            // whatever it returns.
            var rejected = await Busy.runAsync(owner,
                L.i["ChargeReq_BusyResolving"],
                () => ChargeRequestService.rejectAsync(item.source));

            // 다른 곳에서 먼저 처리됐으면 알린다(상태를 덮어쓰지 않는다).
            if (!rejected)
            {
                Alert.info(owner, L.i["ChargeReq_AlreadyResolved"], L.i["ChargeReq_Title"]);
            }
        }
        finally
        {
            _isResolving = false;
            await this.loadAsync(resetPage: false, silent: true, keepScroll: true);
        }
    }
}
