using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Lanrenor;
using BelvoVex.Controls;
using BelvoVex.Models;
using BelvoVex.Utils;
using MongoDB.Driver;
using norveRio;

namespace BelvoVex.Windows.StoreLog
{
    /// <summary>
    /// ClientLogPanel.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class ClientLogPanel: UserControl
    {
        private const int _defaultPageSize = 25;

        // 기간 프리셋 버튼(상호 배타 선택). Button.Tag에 선택 상태를 기록한다.
        // 기본: 오늘, 지난 7일, 지난달, 지정
        private readonly Button[] _presetButtons;
        private List<ClientLogItem> _items = new List<ClientLogItem>();
        /// <summary>
        /// Zero-based page index.
        /// </summary>
        private int _page = 0;
        private int _pageSize = _defaultPageSize;
        private int _totalCount = 0;
        private bool _isApplyingPreset = false;

        // 빈 상태 안내문 리소스 키
        private string _emptyKey = "ClientLog_Empty";

        // 좌석 필터가 아직 채워지지 않았을 때 selectSeat로 받은 좌석 의도.
        // 다음 reload에서 좌석 필터를 채운 뒤 적용한다.
        private string _pendingSeatId = null;

        // 다음 reload에서 페이지를 첫 페이지로 되돌려야 함을 나타낸다.
        // 다른 화면에서 selectSeat로 진입한 뒤에는 이전 페이지가 남으므로 초기화해야 한다.
        private bool _isResetPending = false;

        // 늦게 끝난 조회가 최신 조회를 덮어쓰지 않도록 요청마다 증가하는 세대값
        private int _loadVersion = 0;

        // 요청 합치기(갱신 큐)는 공용 ReloadQueue(BelvoVex.Controls)에 위임한다.
        private readonly ReloadQueue _reload;

        public ClientLogPanel()
        {
            InitializeComponent();

            _presetButtons = new[] { btnPresetToday, btnPresetWeek, btnPresetMonth, btnPresetCustom };

            fillStateFilter();

            // 기본 프리셋: '오늘'을 선택한다
            applyPreset(btnPresetToday);

            // The queue is created before the IsVisibleChanged subscription, so the handler never
            // sees it null.
            _reload = new ReloadQueue(reloadAsync);

            // 화면에 보이게 될 때 갱신을 요청한다(숨김 중에는 조회하지 않는다).
            this.IsVisibleChanged += (_, _) =>
            {
                if (this.IsVisible) _reload.request();
            };
        }

        // 화면에 보일 때만 갱신을 요청한다(보이지 않으면 조회 비용을 들이지 않는다).
        // 기간·좌석·상태 필터는 그대로 유지된다.
        public void refresh()
        {
            if (this.IsVisible) _reload.request();
        }

        private void fillSeatFilter()
        {
            List<ClientLocal> clients = Prirafen.getClients();
            clients.Sort(ClientLocal.compareByLabel);

            List<NamedFilterItem> seats = new List<NamedFilterItem>()
            {
                new NamedFilterItem() { name = L.i["Common_AllSeats"], value = null }
            };

            foreach(ClientLocal client in clients)
            {
                seats.Add(new NamedFilterItem()
                {
                    name = Models.Session.buildSeatLabel(client.number, client.name),
                    value = client._id
                });
            }

            cmbSeat.ItemsSource = seats;
            cmbSeat.SelectedIndex = 0;
        }

        public void selectSeat(string _clientId)
        {
            // 좌석 필터가 아직 채워지지 않았으면 좌석 의도만 남겨 두고 다음 reload에서 적용한다.
            // 채워져 있으면 바로 선택하고 첫 페이지부터 다시 조회하도록 요청한다.
            if(!(cmbSeat.ItemsSource is List<NamedFilterItem>))
            {
                // This is held until reloadAsync fills the seat filter. A later call overwrites an
                // earlier one.
                _pendingSeatId = _clientId;
                return;
            }

            // The reset flag stays set if the panel is hidden. The reload requested on becoming
            // visible then consumes it.
            applySeatSelection(_clientId);
            _isResetPending = true;
            refresh();
        }

        // 좌석 의도(clientId)를 좌석 필터 항목에 반영한다(후보에 없으면 '전체 좌석').
        // reload에서 좌석 필터를 새로 채운 뒤 의도를 적용할 때도 쓴다.
        private void applySeatSelection(string _clientId)
        {
            if(!(cmbSeat.ItemsSource is List<NamedFilterItem> seats)) return;

            // An empty id means all seats. Ids compare case-insensitively, and an unknown id falls
            // back to index 0.
            int index = string.IsNullOrEmpty(_clientId) ? 0 :
                seats.FindIndex(i => string.Equals(i.value, _clientId, StringComparison.OrdinalIgnoreCase));

            cmbSeat.SelectedIndex = index < 0 ? 0 : index;
        }

        private void fillStateFilter()
        {
            // 상태 콤보를 현재 언어로 다시 채우고 이전 선택 위치를 유지한다.
            int previousIndex = cmbState.SelectedIndex;

            // 직원 사용(StaffInUse)은 일반 전환과 언락 전환으로 나눠 필터한다(ClientLog.buildFilter 참고).
            List<NamedFilterItem> states = new List<NamedFilterItem>()
            {
                new NamedFilterItem() { name = L.i["Common_All"], states = null },
                createStateItem(ClientState.InUse),
                new NamedFilterItem() { name = ClientStates.getName(ClientState.StaffInUse), states = new[] { 5 }, unlock = false },
                new NamedFilterItem() { name = L.i["ClientLog_StateUnlockInUse"], states = new[] { 5 }, unlock = true }
            };

            states.Add(createStateItem(ClientState.Idle));
            states.Add(createStateItem(ClientState.Offline));
            states.Add(createStateItem(ClientState.Pending));
            states.Add(createStateItem(ClientState.SeatMovePending));
            states.Add(createStateItem(ClientState.Paused));
            states.Add(createStateItem(ClientState.ChargeWait));
            states.Add(createStateItem(ClientState.ScreenLocked));
            states.Add(createStateItem(ClientState.Reserved));
            states.Add(createStateItem(ClientState.Maintenance));

            cmbState.ItemsSource = states;

            // 이전 선택 위치를 다시 적용하고, 선택이 없었으면 '전체'로 둔다.
            cmbState.SelectedIndex = previousIndex < 0 ? 0 : previousIndex;
        }

        // 상태 하나를 걸러내는 필터 항목을 만든다.
        internal static NamedFilterItem createStateItem(ClientState state) =>
            new NamedFilterItem() { name = ClientStates.getName(state), states = new[] { (int)state } };

        public void applyLanguage()
        {
            // 좌석 목록 첫 항목(전체 좌석)은 언어에 따라 표시 문구를 갱신한다
            int seatIndex = cmbSeat.SelectedIndex;

            if(cmbSeat.ItemsSource is List<NamedFilterItem> seats && seats.Count > 0)
            {
                // List<T> sends no change notice. Clearing and reassigning ItemsSource makes the
                // combo re-read the replaced first item.
                seats[0] = new NamedFilterItem() { name = L.i["Common_AllSeats"], value = null };

                cmbSeat.ItemsSource = null;
                cmbSeat.ItemsSource = seats;
                // The selection is lost on the reassignment and is restored by index.
                cmbSeat.SelectedIndex = seatIndex < 0 ? 0 : seatIndex;
            }

            // 상태 필터 항목을 현재 언어로 새로 만든다(선택 위치는 유지)
            fillStateFilter();

            // 로드된 행은 표시 문구를 현재 언어로 다시 알린다
            foreach(ClientLogItem item in _items) item.notifyAll();

            renderLabels();
        }

        private void applyPreset(Button target)
        {
            // 기간은 로컬 날짜 기준으로 계산한다
            DateTime today = DateTime.Now.Date;

            // 프리셋 날짜 계산을 SelectedDateChanged가 다시 Custom으로 되돌리지 않도록 가드
            _isApplyingPreset = true;
            try
            {
                if(target == btnPresetToday)
                {
                    dateFrom.SelectedDate = today;
                    dateTo.SelectedDate = today;
                }
                else if(target == btnPresetWeek)
                {
                    // Today minus 6 days covers 7 days including today.
                    dateFrom.SelectedDate = today.AddDays(-6);
                    dateTo.SelectedDate = today;
                }
                else if(target == btnPresetMonth)
                {
                    // AddMonths clamps the day. For example, March 31 gives the last day of
                    // February.
                    dateFrom.SelectedDate = today.AddMonths(-1);
                    dateTo.SelectedDate = today;
                }
            }
            finally
            {
                _isApplyingPreset = false;
            }

            foreach(Button preset in _presetButtons)
            {
                // Only the target keeps the "Selected" tag, so exactly one preset is marked.
                preset.Tag = preset == target ? "Selected" : null;
            }
        }

        private async void onDatePresetClick(object sender, RoutedEventArgs e)
        {
            if(sender is not Button target) return;

            applyPreset(target);

            // 지정은 즉시 조회하지 않고 조회 실행 시 적용한다.
            if(target != btnPresetCustom) await loadAsync(true);
        }

        private void onDateChanged(object sender, SelectionChangedEventArgs e)
        {
            // 프리셋 버튼이 채우는 날짜는 프리셋으로 인식시키고, 사용자가 직접 바꾼 날짜만 지정 처리
            if(_isApplyingPreset) return;

            // A date edit by the user marks Custom but does not load. Loading waits for the search
            // button.
            applyPreset(btnPresetCustom);
        }

        private async void onSearchClick(object sender, RoutedEventArgs e)
        {
            await loadAsync(true, true);
        }

        // 갱신 큐(ReloadQueue)가 호출하는 본체: 호출 시점의 UI 상태로 데이터를 새로 불러온다.
        private async Task reloadAsync()
        {
            // 좌석 필터가 아직 채워지지 않았으면 이번이 첫 조회다
            bool isFirstLoad = cmbSeat.ItemsSource == null;

            // The seat list is filled only on the first reload. Later reloads keep the same
            // candidates.
            if(isFirstLoad) fillSeatFilter();

            // 좌석 필터를 채운 뒤에 남겨 둔 좌석 의도를 적용한다(selectSeat 참조)
            if(_pendingSeatId != null)
            {
                applySeatSelection(_pendingSeatId);
                _pendingSeatId = null;
            }

            // 첫 조회이거나 다른 화면에서 좌석을 지정해 들어온 뒤에는 첫 페이지부터 조회한다
            bool resetPage = isFirstLoad || _isResetPending;
            // The flag is cleared before the await. A request queued during this load therefore
            // keeps the current page.
            _isResetPending = false;

            await loadAsync(resetPage);
        }

        private async Task loadAsync(bool resetPage, bool alertOnError=false)
        {
            // The version is bumped before any early return. Earlier in-flight loads are then
            // dropped even when this call fails validation.
            int loadVersion = ++_loadVersion;
            // The old rows are dropped at once, so a failure path renders an empty list instead of
            // stale rows.
            _items = new List<ClientLogItem>();

            if(!Global.isDbReady)
            {
                fail("Common_DbNotReadyShort", alertOnError);
                return;
            }

            DateTime? from = dateFrom.SelectedDate;
            DateTime? to = dateTo.SelectedDate;

            // 잘못된 순서(FROM > TO)는 빈 결과가 아니라 입력 오류로 알려준다
            if(from.HasValue && to.HasValue && from.Value > to.Value)
            {
                fail("Period_ErrorFromAfterTo", alertOnError);
                return;
            }

            // The page is reset only after validation passes. A rejected period leaves the current
            // page index unchanged.
            if(resetPage) _page = 0;

            // 조회에 쓸 필터는 await 전에 현재 선택으로 만들어 둔다.
            NamedFilterItem seat = cmbSeat.SelectedItem as NamedFilterItem;
            NamedFilterItem selectedState = cmbState.SelectedItem as NamedFilterItem;
            FilterDefinition<ClientLog> filter = ClientLog.buildFilter(
                seat?.value, from, to, selectedState?.states, selectedState?.unlock);

            // 현재 페이지의 행만 가져오고, 행에 연결된 세션을 한 번에 읽어 금액·이동 정보를 보강한다.
            // 늦게 끝난 조회는 loadVersion으로 걸러 적용하지 않는다.
            int totalCount = 0;
            List<ClientLogItem> items = new List<ClientLogItem>();

            try
            {
                await Busy.runAsync(Window.GetWindow(this), L.i["ClientLog_Busy"],
                    async () =>
                    {
                        // 정렬은 진입 시각 기준으로만 한다
                        totalCount = (int)await ClientLog.count(filter);

                        // Skip is page × size. Page index 2 with size 25 skips 50 rows.
                        List<ClientLog> logs = await ClientLog.getList(filter,
                            ClientLog.S.Descending(i => i.enterDate), null, _page * _pageSize, _pageSize);

                        // Several rows can share a session, so ids are de-duplicated before the
                        // single lookup.
                        List<string> sessionIds = logs.Select(i => i._sessionId)
                            .Where(i => !string.IsNullOrEmpty(i)).Distinct().ToList();

                        Dictionary<string, Session> sessionMap = new Dictionary<string, Session>();

                        // No query is sent when none of the rows on this page has a session.
                        if(sessionIds.Count > 0)
                        {
                            // 이 페이지의 행에 연결된 세션만 읽어온다
                            List<Session> sessions = await Session.getListByIds(sessionIds);

                            foreach(Session session in sessions)
                            {
                                // Sessions without an id cannot be matched to rows and are left
                                // out.
                                if(!string.IsNullOrEmpty(session._id)) sessionMap[session._id] = session;
                            }
                        }

                        // 같은 세션의 여러 행이 다시 계산하지 않도록, 세션별 좌석 구분(금액·추가 결제·이동 경로)을
                        // 세션마다 한 번만 만들어 둔다.
                        Dictionary<string, SessionSeatBreakdown> breakdownMap = new Dictionary<string, SessionSeatBreakdown>();

                        foreach(KeyValuePair<string, Session> entry in sessionMap)
                        {
                            breakdownMap[entry.Key] = buildBreakdown(entry.Value);
                        }

                        items = logs.Select(i => toItem(i, sessionMap, breakdownMap)).ToList();
                    });
            }
            catch(Exception ex)
            {
                wLogger.log(ex, "[ClientLog] Failed to load the state history.");

                // A stale failure is only logged. It must not replace the result or message of a
                // newer load.
                if(loadVersion != _loadVersion) return;

                fail("ClientLog_LoadFailed", alertOnError);
                return;
            }

            // Only the latest load may write the count and rows.
            if(loadVersion != _loadVersion) return;

            _totalCount = totalCount;
            _items = items;

            _emptyKey = "ClientLog_Empty";
            renderPage();
        }

        // 조회를 계속할 수 없는 상태를 안내 문구로 보여 주고 빈 화면으로 둔다.
        // alert이면 알림 창으로도 알린다.
        private void fail(string messageKey, bool alert)
        {
            // Zeroing the count makes the page info show "0 / 0" and disables paging.
            _totalCount = 0;
            _emptyKey = messageKey;

            renderPage();
            lblEmpty.Visibility = Visibility.Visible;

            if(alert) Alert.info(Window.GetWindow(this), L.i[messageKey], L.i["Log_NavClientLog"]);
        }

        private static ClientLogItem toItem(ClientLog log, Dictionary<string, Session> sessionMap, Dictionary<string, SessionSeatBreakdown> breakdownMap)
        {
            // 행에 연결된 세션과 좌석 구분을 찾는다
            Session session = string.IsNullOrEmpty(log._sessionId) ? null :
                sessionMap.GetValueOrDefault(log._sessionId);

            // Amount and combos are attached only to rows whose state is Idle, Reserved or
            // Offline.
            bool isTerminal = log.state == (int)ClientState.Idle || log.state == (int)ClientState.Reserved ||
                              log.state == (int)ClientState.Offline;

            SessionSeatBreakdown breakdown = session == null || string.IsNullOrEmpty(log._sessionId) ? null :
                breakdownMap.GetValueOrDefault(log._sessionId);

            // 금액과 추가 결제는 닫힌 세션의 종료 전환 행에만, 이 행의 좌석 기준으로 표시한다
            string amountText = "";
            // Null stays null when the row is not a closed-session end row. The item then gets an
            // empty combo list.
            List<(string name, long minutes)> combos = null;

            // A non-null breakdown implies a non-null session (see the line above), so getState()
            // is reached only with a session.
            if(isTerminal && breakdown != null && session.getState() == SessionState.Closed && !string.IsNullOrEmpty(log._clientId))
            {
                if(breakdown.amountBySeat.TryGetValue(log._clientId, out long amount))
                {
                    // InvariantCulture keeps the comma grouping independent of the UI language.
                    // Example: 18000 becomes "18,000 ₫".
                    amountText = amount.ToString("N0", CultureInfo.InvariantCulture) + " ₫";
                }

                breakdown.comboBySeat.TryGetValue(log._clientId, out combos);
            }

            // 세션 중 좌석 이동이 있었으면 이 좌석의 이동 경로를 보여 준다
            string moveText = "";

            if(breakdown != null && !string.IsNullOrEmpty(log._clientId))
            {
                breakdown.moveBySeat.TryGetValue(log._clientId, out moveText);
            }

            // TryGetValue leaves null in moveText on a miss, so it is reset to empty text.
            moveText ??= "";

            return new ClientLogItem()
            {
                enterText = log.enterDate.ToLocalTime().ToString("MM-dd HH:mm:ss"),
                endText = log.endDate.HasValue ? log.endDate.Value.ToLocalTime().ToString("MM-dd HH:mm:ss") : "",
                seatText = Session.buildSeatLabel(log.seatNumber, log.seatName),
                state = log.state,
                isUnlock = log.isUnlock,
                durationSeconds = buildDurationSeconds(log),
                loginId = string.IsNullOrEmpty(log.loginId) ? "" : log.loginId,
                combos = (IReadOnlyList<(string name, long minutes)>)combos ?? Array.Empty<(string name, long minutes)>(),
                amountText = amountText,
                moveText = moveText
            };
        }

        // 세션 구간을 좌석 타임라인으로 보고 좌석별 사용 금액·추가 결제·이동 경로를 만든다.
        // 마지막 좌석 이외의 좌석은 구간 요금으로 계산하고, 마지막 좌석은 최종 금액에서 나머지를 뺀 값을 갖는다.
        private static SessionSeatBreakdown buildBreakdown(Session session)
        {
            SessionSeatBreakdown breakdown = new SessionSeatBreakdown();

            Dictionary<string, long> amounts = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, Dictionary<string, long>> combos = new Dictionary<string, Dictionary<string, long>>(StringComparer.OrdinalIgnoreCase);

            List<string> clientIds = new List<string>();
            List<string> timeline = new List<string>(); // 구간 타임라인(연속 중복 제거)
            Dictionary<string, string> labels = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            foreach(SessionSegment segment in session.segments)
            {
                if(string.IsNullOrEmpty(segment._clientId)) continue;

                string clientId = segment._clientId;

                // Only consecutive repeats are merged, so A→A→B→A gives [A, B, A]. A seat visited
                // twice ends up with the move text of its later position, because moveBySeat is
                // keyed by seat.
                if(timeline.Count == 0 || !string.Equals(timeline[timeline.Count - 1], clientId, StringComparison.OrdinalIgnoreCase))
                {
                    timeline.Add(clientId);
                }

                // The latest segment of a seat decides its label.
                labels[clientId] = Models.Session.buildSeatLabel(segment.seatNumber, segment.seatName);

                if(!amounts.ContainsKey(clientId))
                {
                    amounts[clientId] = 0;
                    clientIds.Add(clientId);
                }

                amounts[clientId] += segment.minutes * segment.rate;

                // 추가 결제(콤보)는 좌석별로 이름마다 분을 누적한다
                if(!string.IsNullOrEmpty(segment.comboName))
                {
                    if(!combos.TryGetValue(clientId, out Dictionary<string, long> comboMinutes))
                    {
                        combos[clientId] = comboMinutes = new Dictionary<string, long>();
                    }

                    comboMinutes[segment.comboName] = comboMinutes.GetValueOrDefault(segment.comboName) + segment.minutes;
                }
            }

            // 현재 좌석이 마지막 구간의 좌석과 다르면 타임라인 끝에 붙인다
            if(!string.IsNullOrEmpty(session._clientId))
            {
                if(timeline.Count == 0 || !string.Equals(timeline[timeline.Count - 1], session._clientId, StringComparison.OrdinalIgnoreCase))
                {
                    timeline.Add(session._clientId);
                    // A label is set only when the current seat is appended. If it matches the
                    // last segment, that segment's label stays.
                    labels[session._clientId] = session.getSeatLabel();
                }
            }

            // 이동 정보: 좌석마다 이전 좌석(←)과 다음 좌석(→)을 적는다
            if(timeline.Count > 1)
            {
                for(int i = 0; i < timeline.Count; i++)
                {
                    string arrivalLabel = i > 0 ? labels.GetValueOrDefault(timeline[i - 1]) : null;
                    string departureLabel = i + 1 < timeline.Count ? labels.GetValueOrDefault(timeline[i + 1]) : null;
                    List<string> parts = new List<string>(2);

                    if(!string.IsNullOrEmpty(arrivalLabel)) parts.Add("← " + arrivalLabel);
                    if(!string.IsNullOrEmpty(departureLabel)) parts.Add("→ " + departureLabel);

                    // Two labels are joined with two spaces, e.g. "← 3  → 5". The first and last
                    // seats get only one arrow.
                    if(parts.Count > 0) breakdown.moveBySeat[timeline[i]] = string.Join("  ", parts);
                }
            }

            // 세션의 현재 좌석(없으면 마지막 구간의 좌석)을 최종 금액 기준(conclusion)으로 정한다
            string conclusion = string.IsNullOrEmpty(session._clientId) ? (clientIds.Count > 0 ? clientIds[clientIds.Count - 1] : null) : session._clientId;

            long segmentedSum = 0;

            foreach(string clientId in clientIds)
            {
                if(string.Equals(clientId, conclusion, StringComparison.OrdinalIgnoreCase)) continue;

                // Segment charge is minutes × rate, divided by 60 here, so the rate counts per 60
                // minutes. Integer division truncates: 90 min at 12000 gives 1,080,000 / 60 =
                // 18000.
                long amount = amounts[clientId] / 60;

                breakdown.amountBySeat[clientId] = amount;
                segmentedSum += amount;
            }

            if(!string.IsNullOrEmpty(conclusion))
            {
                // The concluding seat takes what remains of finalAmount. Example: finalAmount
                // 30000 with other seats at 18000 gives 12000. If the other seats already exceed
                // finalAmount, it shows 0.
                long conclusionAmount = session.finalAmount - segmentedSum;
                breakdown.amountBySeat[conclusion] = conclusionAmount > 0 ? conclusionAmount : 0;
            }

            foreach(KeyValuePair<string, Dictionary<string, long>> entry in combos)
            {
                breakdown.comboBySeat[entry.Key] = entry.Value
                    .Select(i => (name: i.Key, minutes: i.Value)).ToList();
            }

            return breakdown;
        }


        private static long? buildDurationSeconds(ClientLog log)
        {
            // Seconds are truncated. A row with no end date has no duration.
            return log.endDate.HasValue ? (long)(log.endDate.Value - log.enterDate).TotalSeconds : (long?)null;
        }

        private void renderPage()
        {
            listLogs.ItemsSource = _items;
            scrollLogs.ScrollToTop();

            int pageCount = Pager.getPageCount(_totalCount, _pageSize);
            int startIndex = _page * _pageSize;

            renderLabels();

            lblEmpty.Visibility = _items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            // Example: page index 1, size 25, total 60 gives "26 - 50 / 60". On the last page,
            // Math.Min caps the end at 60.
            lblPageInfo.Text = _totalCount == 0 ? "0 / 0" :
                $"{startIndex + 1} - {Math.Min(startIndex + _pageSize, _totalCount)} / {_totalCount}";

            bool hasPrev = _page > 0;

            btnFirst.IsEnabled = btnPrev.IsEnabled = hasPrev;
            // With pageCount 0 the check is _page < -1, so Next and Last stay disabled.
            btnNext.IsEnabled = btnLast.IsEnabled = _page < pageCount - 1;

            listPages.ItemsSource = Pager.build(_page, pageCount);
        }

        // 건수·빈 상태 안내문을 현재 언어로 다시 그린다(페이징 갱신·언어 전환 공용).
        private void renderLabels()
        {
            lblCount.Text = L.i.f("Common_TotalCountFormat", _totalCount.ToString("N0", CultureInfo.InvariantCulture));
            lblEmpty.Text = L.i[_emptyKey];
        }

        private async void onPageSizeClick(object sender, RoutedEventArgs e)
        {
            if(sender is not Button current || !int.TryParse(current.Content?.ToString(), out int size)) return;

            // Page size comes from the button's text. Loading restarts at page 0, since the old
            // index may lie past the new page count.
            _pageSize = size;

            btnSize25.Tag = current == btnSize25 ? "Selected" : null;
            btnSize50.Tag = current == btnSize50 ? "Selected" : null;
            btnSize100.Tag = current == btnSize100 ? "Selected" : null;

            await loadAsync(true);
        }

        private async void onPageClick(object sender, RoutedEventArgs e)
        {
            // Page buttons carry their zero-based index in Tag.
            if(sender is Button button && button.Tag is int index)
            {
                _page = index;
                await loadAsync(false);
            }
        }

        private async void onFirstPageClick(object sender, RoutedEventArgs e)
        {
            if(_page <= 0) return;

            _page = 0;
            await loadAsync(false);
        }

        private async void onPrevPageClick(object sender, RoutedEventArgs e)
        {
            if(_page <= 0) return;

            _page--;
            await loadAsync(false);
        }

        private async void onNextPageClick(object sender, RoutedEventArgs e)
        {
            // Same bound as the Next button, in case a click arrives while the button state is
            // outdated.
            if(_page >= Pager.getPageCount(_totalCount, _pageSize) - 1) return;

            _page++;
            await loadAsync(false);
        }

        private async void onLastPageClick(object sender, RoutedEventArgs e)
        {
            int pageCount = Pager.getPageCount(_totalCount, _pageSize);
            // With no pages, or already on the last page, nothing is loaded.
            if(pageCount == 0 || pageCount - 1 <= _page) return;

            _page = pageCount - 1;
            await loadAsync(false);
        }
    }
}
