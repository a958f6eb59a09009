/*
 * Shows the sessions that are waiting for a charge and a paged history of such sessions, and two
 * sub-tabs switch between them. A one-second DispatcherTimer runs between Loaded and Unloaded. It
 * rebuilds the waiting rows only when the ordered session ids change; otherwise it updates their
 * countdown and request texts in place. The history loads when its tab is opened, using the seat
 * combo, the date pickers, _page and _pageSize, and renderHistory turns the result into the list,
 * counters and pager. Charge and force-end share the _isResolving flag and always end with a
 * forced refresh of the waiting list.
 */
using System;
using System.Collections.Generic;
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
using norveRio;

namespace BelvoVex.Windows.Notification {
    /// <summary>
    /// 居座りパネル (待機中 + 履歴)
    /// </summary>
    public partial class LowBalancePanel: UserControl, ILocalizable {
        /// <summary>
        /// 既定のページサイズ
        /// </summary>
        private const int _defaultPageSize = 25;
        /// <summary>
        /// 経過がこの ms 以下で赤字表示にする閾値
        /// </summary>
        private const long _urgentMs = 30000L;

        /// <summary>
        /// 日付プリセットボタン一覧
        /// </summary>
        private readonly Button[] _presetButtons;
        /// <summary>
        /// 1 秒ティックのタイマー
        /// </summary>
        private DispatcherTimer _timer;
        /// <summary>
        /// 履歴ページ
        /// </summary>
        private int _page;
        /// <summary>
        /// 履歴の総件数
        /// </summary>
        private int _totalCount;
        /// <summary>
        /// プリセット適用中で DatePicker 変更を検知しないようにする印
        /// </summary>
        private bool _isApplyingPreset;
        /// <summary>
        /// 履歴を読み込み済みかどうか
        /// </summary>
        private bool _isHistoryLoaded;
        /// <summary>
        /// 入金・強制終了の実行中かどうか (連打防止)
        /// </summary>
        private bool _isResolving;

        /// <summary>
        /// 入金待ち一覧
        /// </summary>
        private List<LowBalanceWaitItem> _waiting = new List<LowBalanceWaitItem>();
        /// <summary>
        /// 入金待ち一覧の並び・件数キー
        /// </summary>
        private string _waitingKey = "";
        /// <summary>
        /// 表示中の履歴一覧
        /// </summary>
        private List<LowBalanceHistoryItem> _history = new List<LowBalanceHistoryItem>();
        /// <summary>
        /// AccountId => 表示名
        /// </summary>
        private Dictionary<string, string> _names = new Dictionary<string, string>();
        /// <summary>
        /// 表示中のページサイズ
        /// </summary>
        private int _pageSize = _defaultPageSize;
        /// <summary>
        /// 履歴が空のとき表示するメッセージのキー
        /// </summary>
        private string _historyEmptyKey = "LowBalance_HistoryEmpty";

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public LowBalancePanel( ) {
            // InitializeComponent has to run first, because the preset array and applyPreset below
            // read the named controls, which are null before it.
            InitializeComponent();
            _presetButtons = new Button[] {
                btnPresetToday,
                btnPresetWeek,
                btnPresetMonth,
                btnPresetCustom
            };
            // Sets both pickers to today before any history query. The _isApplyingPreset flag
            // inside applyPreset stops onDateChanged from turning this into the Custom preset.
            applyPreset(btnPresetToday);

            // The timer is created on every Loaded and torn down on every Unloaded, so polling
            // only runs while the panel is in a visual tree.
            Loaded += onLoaded;
            Unloaded += onUnloaded;
        }

        /// <summary>
        /// 読み込み時の処理
        /// </summary>
        private void onLoaded( object sender, RoutedEventArgs e ) {
            // Only the first load builds the seat filter, so a later reload keeps the user's seat
            // choice; applyLanguage rebuilds the filter separately.
            if ( cmbSeat.ItemsSource == null ) {
                fillSeatFilter();
            }
            _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.0)};
            _timer.Tick += onTimerTick;
            _timer.Start();
            // Fills the list at once instead of leaving it empty until the first tick.
            refreshWaiting();
        }

        /// <summary>
        /// 後始末
        /// </summary>
        private void onUnloaded( object sender, RoutedEventArgs e ) {
            // Stopping the timer and removing the handler ends the polling while the panel is
            // hidden. Clearing the field makes a repeated Unloaded do nothing.
            if ( _timer != null ) {
                _timer.Stop();
                _timer.Tick -= onTimerTick;
                _timer = null;
            }
        }

        /// <summary>
        /// 1 秒ごとの待機中一覧の更新
        /// </summary>
        private void onTimerTick( object sender, EventArgs e ) {
            refreshWaiting();
        }

        /// <summary>
        /// サブタブ切り替えの処理
        /// </summary>
        private async void onSubTabClick( object sender, RoutedEventArgs e ) {
            Button button = sender as Button;
            if ( button == null ) {
                return;
            }
            // Any sender other than tabHistory is treated as the waiting tab.
            bool isHistory = button == tabHistory;
            tabWaiting.Tag = isHistory ? null : "Selected";
            tabHistory.Tag = isHistory ? "Selected" : null;
            waitingView.Visibility = isHistory ? Visibility.Collapsed : Visibility.Visible;
            historyView.Visibility = isHistory ? Visibility.Visible : Visibility.Collapsed;
            if ( isHistory ) {
                // The first open resets to page 0. Later opens keep the current page but still
                // query again, so the history is fetched on every switch to this tab.
                await loadHistoryAsync(!_isHistoryLoaded, false);
            }
        }

        /// <summary>
        /// 入金待ち一覧の更新
        /// </summary>
        /// <param name="isForced">並びが不変でも作り直すかどうか</param>
        private void refreshWaiting( bool isForced = false ) {
            // The key joins the ids in order. For example, sessions A and B give "A|B"; if B is
            // replaced by C the key becomes "A|C" and the rows are rebuilt, and a change of order
            // alone ("B|A") also counts as a change.
            List<Session> sessions = SessionService.getChargeWaiting();
            string key = string.Join("|",
                                     sessions.Select(delegate( Session i ) {
                                                         return i._id;
                                                     }));
            if ( isForced || key != _waitingKey ) {
                // An empty key also comes from an empty session list. A move from no waiting
                // sessions to some is therefore treated as first and does not reload the history.
                bool isFirst = _waitingKey.Length == 0;
                _waitingKey = key;
                _waiting = sessions.Select(new Func<Session, LowBalanceWaitItem>(toWaitItem)).ToList();
                listWaiting.ItemsSource = _waiting;
                // Reloads the history only when it is loaded, visible and on page 0. The reload is
                // silent and keeps the scroll so a tick does not flash the busy overlay or jump
                // the list. It is started without await.
                if ( !isFirst && _isHistoryLoaded && _page == 0 && historyView.Visibility == Visibility.Visible ) {
                    loadHistoryAsync(false, false, true, true);
                }
            }
            // In-place update: each row is looked up again by client id. Rows whose session was
            // replaced or no longer waits are skipped and keep their last texts until the next
            // rebuild.
            DateTime now = DateTime.UtcNow;
            foreach ( LowBalanceWaitItem item in _waiting ) {
                Session session = SessionCache.getByClientId(item.clientId);
                if ( session == null || session._id != item.sessionId || !session.isChargeWaiting() ) {
                    continue;
                }
                updateWaitItem(item, session, now);
            }
            // The tab counter uses the sessions fetched on this tick, not the rows, which can be
            // older after a skipped rebuild.
            tabWaitingCount.Text = sessions.Count.ToString();
            lblWaitingEmpty.Visibility = _waiting.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// セッションからの一覧項目の作成
        /// </summary>
        /// <param name="session">セッション</param>
        private static LowBalanceWaitItem toWaitItem( Session session ) {
            // The member text falls back to the login id when the display name is empty. The
            // exhausted time is pendingSinceUtc shown in local HH:mm:ss.
            LowBalanceWaitItem item = new LowBalanceWaitItem {
                sessionId = session._id ?? "",
                clientId = session._clientId,
                accountId = session._accountId,
                seatText = session.getSeatLabel(),
                memberText = string.IsNullOrEmpty(session.displayName) ? session.loginId : session.displayName,
                exhaustedText = session.pendingSinceUtc.ToLocalTime().ToString("HH:mm:ss")
            };
            // Fills the remaining time and request text right away, so a new row never shows
            // blanks.
            updateWaitItem(item, session, DateTime.UtcNow);
            return item;
        }

        /// <summary>
        /// 残り時間と申請の更新
        /// </summary>
        /// <param name="item">一覧項目</param>
        /// <param name="session">セッション</param>
        /// <param name="now">現在時刻 UTC</param>
        private static void updateWaitItem( LowBalanceWaitItem item, Session session, DateTime now ) {
            // The remaining ms are the deadline minus now, both in epoch ms. For example, a
            // deadline of 12:00:45 and a time of 12:00:20 give 25000, which is at or below
            // _urgentMs (30000), so the row is urgent; 60000 would not be.
            long remainMs = Billing.toEpochMs(session.getPendingDeadline()) - Billing.toEpochMs(now);
            // Past the deadline with the wait still held, the row shows the Approving state name
            // and stays urgent. Past the deadline without a hold, formatRemain gets a value of
            // zero or less and the row is urgent too.
            if ( remainMs <= 0 && SessionService.isChargeWaitHeld(session, now) ) {
                item.remainText = ChargeRequestStates.getName(ChargeRequestState.Approving);
                item.isUrgent = true;
            } else {
                item.remainText = MainWindow.formatRemain(remainMs);
                item.isUrgent = remainMs <= _urgentMs;
            }
            ChargeRequest request = ChargeRequestCache.getByClientId(session._clientId);
            // Clearing the text when no request exists removes a request line left from an earlier
            // tick. A combo request shows its name, and any other request shows its formatted
            // amount.
            if ( request == null ) {
                item.requestText = "";
            } else if ( request.isCombo() ) {
                item.requestText = L.i.f("Seat_TileComboRequestFormat", request.comboName);
            } else {
                item.requestText = L.i.f("Seat_TileChargeRequestFormat", Money.format(request.amount));
            }
        }

        /// <summary>
        /// 入金ボタンの処理
        /// </summary>
        private async void onChargeClick( object sender, RoutedEventArgs e ) {
            Button button = sender as Button;
            // Each row's button carries its LowBalanceWaitItem in Tag.
            LowBalanceWaitItem item = button == null ? null : button.Tag as LowBalanceWaitItem;
            if ( item == null ) {
                return;
            }
            // Ignores clicks while a charge or force-end is running, so a double click cannot open
            // two flows.
            if ( _isResolving ) {
                return;
            }
            Window owner = Window.GetWindow(this);
            // Both the dialogs and the charge flow need an owner window, so nothing happens while
            // the panel is detached.
            if ( owner == null ) {
                return;
            }
            _isResolving = true;
            try {
                await StaffSeatActions.openChargeAsync(owner, item.clientId, item.accountId, ChargeMode.Charge);
            } finally {
                // Runs even when the flow throws or is cancelled. It re-enables the actions and
                // forces a rebuild so a resolved row goes away now rather than on a later tick.
                _isResolving = false;
                refreshWaiting(true);
            }
        }

        /// <summary>
        /// 強制終了ボタンの処理
        /// </summary>
        private async void onEndClick( object sender, RoutedEventArgs e ) {
            Button button = sender as Button;
            LowBalanceWaitItem item = button == null ? null : button.Tag as LowBalanceWaitItem;
            if ( item == null ) {
                return;
            }
            // Users without the force-end permission get a silent no-op.
            if ( !Permission.has("seat.forceEnd") ) {
                return;
            }
            if ( _isResolving ) {
                return;
            }
            Window owner = Window.GetWindow(this);
            if ( owner == null ) {
                return;
            }
            string title = L.i["Seat_MenuForceEnd"];
            // The session is checked before the confirm and again after it, because it can stop
            // waiting while the dialog is open. This keeps the code from ending a session that is
            // no longer waiting.
            Session current = findWaiting(item);
            if ( current == null ) {
                Alert.info(owner, L.i["LowBalance_NoLongerWaiting"], title);
                refreshWaiting(true);
                return;
            }
            // The confirm text is built from the session as it is now, not from the row's cached
            // texts.
            if ( !Alert.confirm(owner, StaffSeatActions.buildEndConfirm(current), title) ) {
                return;
            }
            if ( findWaiting(item) == null ) {
                Alert.info(owner, L.i["LowBalance_NoLongerWaiting"], title);
                refreshWaiting(true);
                return;
            }
            _isResolving = true;
            try {
                (List<string>, List<string>, bool) closed = await Busy.runAsync(
                    owner,
                    L.i["Seat_PowerBusySettling"],
                    delegate {
                        // Closes only this row's client. The first list in the returned tuple is
                        // not used here.
                        return StaffSeatActions.closeSessionsAsync(new[] { item.clientId }, true);
                    }
                );
                List<string> failedSeats = closed.Item2;
                bool hasSettleFailed = closed.Item3;
                // When the seat fails, the message tells apart a session that stopped waiting in
                // the meantime from a real end failure; the format gets a count of 1 and the seat
                // text.
                if ( failedSeats.Count > 0 ) {
                    string message = findWaiting(item) == null
                        ? L.i["LowBalance_NoLongerWaiting"]
                        : L.i.f("Seat_EndFailedFormat", 1, item.seatText);
                    Alert.info(owner, message, title);
                } else if ( hasSettleFailed ) {
                    Alert.info(owner, L.i["Seat_SettleFailed"], L.i["Seat_SettleFailedTitle"]);
                }
            } finally {
                _isResolving = false;
                refreshWaiting(true);
            }
        }

        /// <summary>
        /// 対象行が今も入金待ちならそのセッションを返す
        /// </summary>
        /// <param name="item">一覧項目</param>
        private static Session findWaiting( LowBalanceWaitItem item ) {
            Session session = SessionCache.getByClientId(item.clientId);
            // Matching the session id keeps a newer session on the same client from being acted on
            // through an old row.
            if ( session == null || session._id != item.sessionId || !session.isChargeWaiting() ) {
                return null;
            }
            return session;
        }

        /// <summary>
        /// 省略されているテキストのツールチップ
        /// </summary>
        private void onTextToolTipOpening( object sender, ToolTipEventArgs e ) {
            TextTrim.onToolTipOpening(sender, e);
        }

        /// <summary>
        /// 座席フィルタの作成
        /// </summary>
        private void fillSeatFilter() {
            List<ClientLocal> clients = Prirafen.getClients();
            // Seats are sorted by label behind a leading "all seats" entry. That entry's null
            // value reaches the history filter as a null client id.
            clients.Sort(ClientLocal.compareByLabel);
            List<NamedFilterItem> items = new List <NamedFilterItem>();
            items.Add(new NamedFilterItem { name = L.i["Common_AllSeats"], value = null });
            foreach ( ClientLocal client in clients ) {
                items.Add(new NamedFilterItem {
                              name = Session.buildSeatLabel(client.number, client.name),
                              value = client._id
                          });
            }
            cmbSeat.ItemsSource = items;
            cmbSeat.SelectedIndex = 0;
        }

        /// <summary>
        /// 日付プリセットの適用
        /// </summary>
        /// <param name="target">押されたプリセットボタン</param>
        private void applyPreset( Button target ) {
            // Uses the local date. Week covers today and the six days before, seven days in all.
            // Month uses AddMonths(-1), which moves the day down when needed, so 31 Mar gives the
            // end of February. Custom leaves the pickers unchanged.
            DateTime today = DateTime.Now.Date;
            // Setting SelectedDate raises onDateChanged, and without the flag that would switch
            // the highlight to Custom. The finally block makes sure the flag is cleared even if a
            // setter throws.
            _isApplyingPreset = true;
            try {
                if ( target == btnPresetToday ) {
                    dateFrom.SelectedDate = today;
                    dateTo.SelectedDate = today;
                } else if ( target == btnPresetWeek ) {
                    dateFrom.SelectedDate = today.AddDays(-6);
                    dateTo.SelectedDate = today;
                } else if ( target == btnPresetMonth ) {
                    dateFrom.SelectedDate = today.AddMonths(-1);
                    dateTo.SelectedDate = today;
                }
            } finally {
                _isApplyingPreset = false;
            }
            // Exactly one preset button gets the "Selected" Tag.
            foreach ( Button button in _presetButtons ) {
                button.Tag = button == target ? "Selected" : null;
            }
        }

        /// <summary>
        /// 日付プリセットボタンの処理
        /// </summary>
        private async void onDatePresetClick( object sender, RoutedEventArgs e ) {
            Button button = sender as Button;
            if ( button == null ) {
                return;
            }
            applyPreset(button);
            // Custom only moves the highlight; the user then picks dates and presses search.
            if ( button != btnPresetCustom ) {
                await loadHistoryAsync(true);
            }
        }

        /// <summary>
        /// 手動の日付変更の処理
        /// </summary>
        private void onDateChanged( object sender, SelectionChangedEventArgs e ) {
            if ( _isApplyingPreset ) {
                return;
            }
            // A manual date edit only highlights Custom and does not query; the search button runs
            // the load.
            applyPreset(btnPresetCustom);
        }

        /// <summary>
        /// 検索ボタンの処理
        /// </summary>
        private async void onSearchClick( object sender, RoutedEventArgs e ) {
            // Search goes back to page 1 and, unlike the other triggers, shows a dialog on error.
            await loadHistoryAsync(true, true);
        }

        /// <summary>
        /// 履歴一覧の読み込み
        /// </summary>
        /// <param name="resetPage">ページ送りを 1 ページ目へ戻すかどうか</param>
        /// <param name="alertOnError">エラー時に警告ダイアログを出すかどうか</param>
        /// <param name="silent">処理中表示を出さずに読むかどうか</param>
        /// <param name="keepScroll">先頭へのスクロールを戻さないかどうか</param>
        private async Task loadHistoryAsync( bool resetPage, bool alertOnError = false, bool silent = false, bool keepScroll = false ) {
            // This is set before the early returns, so a failed load still counts as loaded for
            // the tab switch and the timer's silent reload.
            _isHistoryLoaded = true;
            if ( !Global.isDbReady ) {
                failHistory("Common_DbNotReadyShort", alertOnError);
                return;
            }
            DateTime? dateFrom = this.dateFrom.SelectedDate;
            DateTime? dateTo = this.dateTo.SelectedDate;
            // This check applies only when both dates are set.
            if ( dateFrom != null && dateTo != null && dateFrom.Value > dateTo.Value ) {
                failHistory("Period_ErrorFromAfterTo", alertOnError);
                return;
            }
            if ( resetPage ) {
                _page = 0;
            }
            NamedFilterItem seat = cmbSeat.SelectedItem as NamedFilterItem;
            string clientId = seat == null ? null : seat.value;
            var filter = Session.buildLowBalanceFilter(clientId, dateFrom, dateTo);
            List<Session> list = new List<Session>();
            Dictionary<string, string> names = new Dictionary<string, string>();
            // Counts first, then reads one page, newest closedAtUtc first. For example, page 2
            // with size 25 skips 50 and takes 25. The results go into locals and reach the fields
            // only after success.
            Func<Task> load = async delegate {
                long total = await Session.count(filter);
                // The long total is narrowed to int for the pager.
                _totalCount = (int)total;
                list = await Session.getList(filter,
                                             Session.S.Descending(i => i.closedAtUtc),
                                             null,
                                             _page * _pageSize,
                                             _pageSize);
                // Collects distinct, non-empty account ids. When there are none, the name query is
                // skipped and names stays empty.
                List<string> accountIds = list.Select(i => i._accountId).Where(i => !string.IsNullOrEmpty(i)).Distinct().ToList();
                if ( accountIds.Count == 0 ) {
                    return;
                }
                foreach ( ClientAccount account in await ClientAccount.getListByIds(accountIds) ) {
                    if ( !string.IsNullOrEmpty(account._id) ) {
                        names[account._id] = account.getDisplayName();
                    }
                }
            };
            try {
                // Silent loads, such as those from the timer, skip the busy overlay.
                if ( silent ) {
                    await load();
                } else {
                    await Busy.runAsync(Window.GetWindow(this), L.i["LowBalance_BusyLoading"], load);
                }
            }
            catch ( Exception ex ) {
                // Any failure from the count, the page or the names is logged and shown as one
                // load-failed message.
                wLogger.log(ex, "[Session] Failed to load the low-balance history.");
                failHistory("LowBalance_LoadFailed", alertOnError);
                return;
            }
            // _names must be set before toHistoryItem runs, because it reads member names from it.
            _names = names;
            _history = list.Select(new Func<Session, LowBalanceHistoryItem>(toHistoryItem)).ToList();
            _historyEmptyKey = "LowBalance_HistoryEmpty";
            renderHistory(keepScroll);
        }

        /// <summary>
        /// 履歴一覧の読み込み失敗時の後始末
        /// </summary>
        /// <param name="messageKey">一覧に出すメッセージのキー</param>
        /// <param name="alert">警告ダイアログを出すかどうか</param>
        private void failHistory( string messageKey, bool alert ) {
            // Clears the rows and the total so the pager shows "0 / 0" and the empty label shows
            // the error key instead of the normal empty text.
            _history = new List<LowBalanceHistoryItem>();
            _totalCount = 0;
            _historyEmptyKey = messageKey;
            renderHistory();
            if ( alert ) {
                Alert.info(Window.GetWindow(this), L.i[messageKey], L.i["LowBalance_Title"]);
            }
        }

        /// <summary>
        /// セッションからの一覧項目の作成
        /// </summary>
        /// <param name="session">セッション</param>
        private LowBalanceHistoryItem toHistoryItem( Session session ) {
            // For a charge-wait session, the exhausted column shows when the wait began; for any
            // other session it shows the close time.
            bool isWaited = session.getPendingReason() == PendingReason.ChargeWait;
            DateTime when = isWaited ? session.pendingSinceUtc : session.closedAtUtc;
            string memberText;
            // The member is shown as unknown when the session has no account or no name was loaded
            // for it.
            if ( string.IsNullOrEmpty(session._accountId) || !_names.TryGetValue(session._accountId, out memberText) ) {
                memberText = L.i["Common_Unknown"];
            }
            return new LowBalanceHistoryItem {
                source = session,
                closedText = session.closedAtUtc.ToLocalTime().ToString("MM-dd HH:mm:ss"),
                seatText = session.getSeatLabel(),
                memberText = memberText,
                exhaustedText = when.ToLocalTime().ToString("MM-dd HH:mm:ss"),
                resultText = getResultText(session, isWaited),
                amountText = Money.format(session.finalAmount)
            };
        }

        /// <summary>
        /// 結果の表示名 (終了履歴と同じ終了理由名を使う)
        /// </summary>
        /// <param name="session">セッション</param>
        /// <param name="isWaited">居座りの発生履歴かどうか</param>
        private static string getResultText( Session session, bool isWaited ) {
            // A history row that never waited gets a fixed label whatever its close reason is.
            if ( !isWaited ) {
                return L.i["LowBalance_ResultNoWait"];
            }
            // Close reason 3 gets its own timeout label; every other reason uses the same name as
            // the close history.
            if ( session.closeReason == 3 ) {
                return L.i["LowBalance_ResultTimeout"];
            }
            return SystemLogText.getCloseReasonName(session.closeReason);
        }

        /// <summary>
        /// 一覧・ページ送り・件数・空行の反映
        /// </summary>
        /// <param name="keepScroll">先頭へのスクロールを戻さないかどうか</param>
        private void renderHistory( bool keepScroll = false ) {
            listHistory.ItemsSource = _history;
            if ( !keepScroll ) {
                scrollHistory.ScrollToTop();
            }
            // firstIndex is zero-based, and _page is also zero-based.
            int pageCount = Pager.getPageCount(_totalCount, _pageSize);
            int firstIndex = _page * _pageSize;
            lblHistoryCount.Text = L.i.f("Common_TotalCountFormat", _totalCount);
            lblHistoryEmpty.Text = L.i[_historyEmptyKey];
            lblHistoryEmpty.Visibility = _history.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // For example, a total of 60, a size of 25 and page 2 give firstIndex 50, which shows
            // "51 - 60 / 60". Math.Min keeps the last page from going past the total.
            lblPageInfo.Text = _totalCount == 0
                ? "0 / 0"
                : string.Format("{0} - {1} / {2}", firstIndex + 1, Math.Min(firstIndex + _pageSize, _totalCount), _totalCount);
            // Back buttons work only after page 0, and forward buttons only before the last page.
            btnFirst.IsEnabled = btnPrev.IsEnabled = _page > 0;
            btnNext.IsEnabled = btnLast.IsEnabled = _page < pageCount - 1;
            listPages.ItemsSource = Pager.build(_page, pageCount, 9);
        }

        /// <summary>
        /// 1ページの件数変更の処理
        /// </summary>
        private async void onPageSizeClick( object sender, RoutedEventArgs e ) {
            Button button = sender as Button;
            object content = button == null ? null : button.Content;
            int size;
            // The page size is read from the button's text, and a button whose content is not a
            // number is ignored.
            if ( content == null || !Int32.TryParse(content.ToString(), out size) ) {
                return;
            }
            _pageSize = size;
            btnSize25.Tag = button == btnSize25 ? "Selected" : null;
            btnSize50.Tag = button == btnSize50 ? "Selected" : null;
            btnSize100.Tag = button == btnSize100 ? "Selected" : null;
            // The page is reset because the old index could be past the last page at the new size.
            await loadHistoryAsync(true);
        }

        /// <summary>
        /// ページ送りナンバーの処理
        /// </summary>
        private async void onPageClick( object sender, RoutedEventArgs e ) {
            Button button = sender as Button;
            object tag = button == null ? null : button.Tag;
            // Page number buttons carry a zero-based page index as an int Tag, and any other Tag
            // is ignored.
            if ( !( tag is int ) ) {
                return;
            }
            _page = (int)tag;
            await loadHistoryAsync(false);
        }

        /// <summary>
        /// 先頭ページへの移動の処理
        /// </summary>
        private async void onFirstPageClick( object sender, RoutedEventArgs e ) {
            if ( _page <= 0 ) {
                return;
            }
            _page = 0;
            await loadHistoryAsync(false);
        }

        /// <summary>
        /// 前のページへの移動の処理
        /// </summary>
        private async void onPrevPageClick( object sender, RoutedEventArgs e ) {
            if ( _page <= 0 ) {
                return;
            }
            _page--;
            await loadHistoryAsync(false);
        }

        /// <summary>
        /// 次のページへの移動の処理
        /// </summary>
        private async void onNextPageClick( object sender, RoutedEventArgs e ) {
            // The total from the last load decides whether a next page exists.
            if ( _page >= Pager.getPageCount(_totalCount, _pageSize) - 1 ) {
                return;
            }
            _page++;
            await loadHistoryAsync(false);
        }

        /// <summary>
        /// 末尾ページへの移動の処理
        /// </summary>
        private async void onLastPageClick( object sender, RoutedEventArgs e ) {
            // When the last index is not above the current page, including an empty total, nothing
            // is loaded.
            int last = Pager.getPageCount(_totalCount, _pageSize) - 1;
            if ( last <= _page ) {
                return;
            }
            _page = last;
            await loadHistoryAsync(false);
        }

        /// <summary>
        /// 言語切り替え時の反映
        /// </summary>
        public void applyLanguage( ) {
            // Rebuilding the filter changes the translated "all seats" label. The old index is
            // restored afterward, which assumes the seat list order is unchanged.
            int index = cmbSeat.SelectedIndex;
            fillSeatFilter();
            if ( index >= 0 ) {
                cmbSeat.SelectedIndex = index;
            }
            // Forces a rebuild so every waiting row's texts are made again in the new language.
            refreshWaiting(true);
            // Rebuilds the history rows from their stored sessions and the current _names without
            // querying again, and keeps the scroll position.
            _history = _history.Select(delegate( LowBalanceHistoryItem i ) {
                                           return toHistoryItem(i.source);
                                       }).ToList();
            renderHistory(true);
        }
    }
}
