/*
 * Lists message activity in two views. The thread view is built from MessageCache and filtered in
 * memory; the individual view pages messages from the database through a filter from
 * Message.buildFilter. Cache changes, a 30-second timer, date presets, read-filter buttons, search
 * text and pager buttons all lead into reload or applyFilter, which choose the path for the
 * current mode and finish in renderPage. Display names are fetched in the background into _names,
 * and each finished lookup triggers another reload. Epoch counters let a newer search or page
 * request make older async results be dropped.
 */
using Lanrenor;
using BelvoVex.Controls;
using BelvoVex.Models;
using BelvoVex.Utils;
using MongoDB.Driver;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using norveRio;

namespace BelvoVex.Windows.Message
{
    public partial class MessageListPanel : UserControl, ILocalizable
    {
        // ═══════════════════ 상태 ═══════════════════

        private enum ViewMode { Thread, Individual }

        /// <summary>
        /// Starts in Thread and changes only in onModeClick; applyFilter uses it to pick in-memory
        /// filtering or loadIndividualAsync.
        /// </summary>
        private ViewMode _mode = ViewMode.Thread;

        // 스레드 모드: 캐시에서 읽은 전체 스레드를 보관해 두고 메모리에서 거른다.

        private readonly List<MessageThreadItem> _all = new List<MessageThreadItem>();
        /// <summary>
        /// Thread-mode output of applyFilter, sorted newest first; renderPage slices it into pages
        /// and uses its Count as the total.
        /// </summary>
        private List<MessageThreadItem> _filtered = new List<MessageThreadItem>();

        // 개별 모드에서 화면에 뿌리는 항목 — getPageByFilter의 결과다.
        private List<MessageThreadItem> _pageItems = new List<MessageThreadItem>();
        private int _totalCount;            // 개별 모드의 전체 건수(필터 후) — 페이저용
        private int _loadEpoch;             // 개별 모드 – 뒤처진 페이지 요청은 버린다

        /// <summary>
        /// Filled in the constructor; applyPreset sets Tag "Selected" on the target and null on the
        /// rest.
        /// </summary>
        private Button[] _presetButtons = Array.Empty<Button>();
        /// <summary>
        /// True while applyPreset writes SelectedDate, so onDateChanged ignores those changes
        /// instead of switching to Custom and reloading once per date.
        /// </summary>
        private bool _isApplyingPreset;

        // 읽음 필터 버튼. null = 전체, true = 안 읽은 문서가 있는 스레드만, false = 전부 읽은 스레드만.
        private Button[] _readButtons = Array.Empty<Button>();
        /// <summary>
        /// Thread mode compares it with each item's isUnread; individual mode passes it to
        /// buildFilter.
        /// </summary>
        private bool? _readFilter;

        /// <summary>
        /// Trimmed, lower-cased search text; an empty string means no text filter in either mode.
        /// </summary>
        private string _query = "";
        /// <summary>
        /// Zero-based page index; the prev and next handlers change it without bounds checks and
        /// rely on the clamps in renderPage and loadIndividualAsync.
        /// </summary>
        private int _page;
        private int _pageSize = 25;

        /// <summary>
        /// Keeps one name lookup running at a time; ids skipped while it runs are still missing
        /// from _names, so the reload at its end requests them.
        /// </summary>
        private bool _isLoadingNames;

        /// <summary>
        /// Debounce timer, restarted on every keystroke so the database search runs 300 ms after
        /// typing stops.
        /// </summary>
        private readonly DispatcherTimer _searchTimer;

        // 스레드 모드의 본문 검색 — getAccountIdsByText 결과. 여기에 모은 계정과 이름 검색을 합쳐 화면을 그린다.
        private bool _isSearching;
        /// <summary>
        /// Bumped on each text change and at the start of each body search, so a search still
        /// running when the text changes is dropped when it returns.
        /// </summary>
        private int _searchEpoch;
        /// <summary>
        /// Replaced with an empty set on each text change so hits for an old query never match rows
        /// for a new one.
        /// </summary>
        private HashSet<string> _bodyHitIds = new HashSet<string>(StringComparer.Ordinal);

        // 계정 이름을 1회 조회해 메모리에 보관
        private Dictionary<string, string> _names = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// Started in onLoaded and stopped in onUnloaded; each tick calls reload(false), which
        /// keeps the current page.
        /// </summary>
        private readonly DispatcherTimer _elapsedTimer;
        /// <summary>
        /// Starts at -1 so the first render scrolls to the top; after that only a change of page
        /// index scrolls, and refreshes keep the scroll position.
        /// </summary>
        private int _renderedPage = -1;

        /// <summary>
        /// InitializeComponent must run first because applyPreset uses the date pickers and buttons
        /// it creates. applyPreset(btnPresetToday) sets today's range with _isApplyingPreset
        /// raised, so nothing loads here; the first load happens in onLoaded.
        /// </summary>
        public MessageListPanel()
        {
            InitializeComponent();

            _searchTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
            _searchTimer.Tick += onSearchTick;

            _elapsedTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
            _elapsedTimer.Tick += (_, _) => reload(false);

            _presetButtons = new[] { btnPresetToday, btnPresetWeek, btnPresetMonth, btnPresetCustom };
            applyPreset(btnPresetToday);

            _readButtons = new[] { btnReadAll, btnReadUnread, btnReadDone };
        }

        /// <summary>
        /// Any button other than unread or done means all. Clicking the active filter does nothing;
        /// a new one marks its button and goes back to the first page.
        /// </summary>
        private void onReadFilterClick(object sender, RoutedEventArgs e)
        {
            if (sender is not Button button) return;

            bool? filter = (button == btnReadUnread) ? true
                         : (button == btnReadDone) ? false
                         : (bool?)null;

            if (filter == _readFilter) return;

            _readFilter = filter;

            foreach (var b in _readButtons)
                b.Tag = ReferenceEquals(b, button) ? "Selected" : null;

            applyFilter(true);
        }

        /// <summary>
        /// Today sets both bounds to today. Week covers seven calendar days including today. Month
        /// starts on the same day last month, and AddMonths clamps the day, so March 31 becomes
        /// February 28 or 29. Custom leaves the dates as they are and only moves the highlight. The
        /// finally block lowers the guard even if setting a date throws.
        /// </summary>
        private void applyPreset(Button target)
        {
            DateTime today = DateTime.Now.Date;

            _isApplyingPreset = true;
            try
            {
                if (target == btnPresetToday)
                {
                    dateFrom.SelectedDate = today;
                    dateTo.SelectedDate = today;
                }
                else if (target == btnPresetWeek)
                {
                    dateFrom.SelectedDate = today.AddDays(-6);
                    dateTo.SelectedDate = today;
                }
                else if (target == btnPresetMonth)
                {
                    dateFrom.SelectedDate = today.AddMonths(-1);
                    dateTo.SelectedDate = today;
                }
            }
            finally
            {
                _isApplyingPreset = false;
            }

            foreach (var b in _presetButtons)
                b.Tag = ReferenceEquals(b, target) ? "Selected" : null;
        }

        private void onDatePresetClick(object sender, RoutedEventArgs e)
        {
            if (sender is not Button button) return;

            applyPreset(button);

            // Custom does not reload because its dates did not change; picking a date afterwards
            // reaches onDateChanged.
            if (button != btnPresetCustom)
                reload(true);
        }

        private void onDateChanged(object? sender, SelectionChangedEventArgs e)
        {
            if (_isApplyingPreset) return;

            if (listItems == null) return; // InitializeComponent 중 발화 — 로딩이 끝난 뒤의 실제 변경만 처리한다

            // A manual date edit moves the highlight to Custom and reloads from the first page.
            applyPreset(btnPresetCustom);
            reload(true);
        }

        private void onModeClick(object sender, RoutedEventArgs e)
        {
            if (sender is not Button button) return;

            // Any sender other than tabIndividual selects Thread.
            var mode = ReferenceEquals(button, tabIndividual) ? ViewMode.Individual : ViewMode.Thread;

            if (mode == _mode) return;

            _mode = mode;
            tabThread.Tag = (_mode == ViewMode.Thread) ? "Selected" : null;
            tabIndividual.Tag = (_mode == ViewMode.Individual) ? "Selected" : null;

            reload(true);
        }

        private void onLoaded(object sender, RoutedEventArgs e)
        {
            // This subscription is removed in onUnloaded, so an unloaded panel stops reloading on
            // cache changes.
            MessageCache.changed += onCacheChanged;

            // 경과는 목록을 읽은 시점 기준이라 30초마다 목록을 다시 읽는다.
            // 이게 없으면 스레드에 새 메시지가 떨어지기 전까지 경과가 굳는다.
            _elapsedTimer.Start();

            reload(false);
        }

        private void onUnloaded(object sender, RoutedEventArgs e)
        {
            MessageCache.changed -= onCacheChanged;
            _elapsedTimer.Stop();
            _searchTimer.Stop();
        }

        // ═══════════════════ 데이터 로딩 ═══════════════════

        private void onCacheChanged(string accountId) => Dispatcher.BeginInvoke(() => reload(false));

        /// <summary>
        /// Converts every cached thread with one shared UtcNow so all elapsed texts use the same
        /// instant. Ids missing from _names are gathered and looked up only after rendering, so
        /// rows first show loginId and switch to names on the reload that loadNamesAsync triggers.
        /// _all is rebuilt in individual mode as well, because loadIndividualAsync matches names
        /// against it.
        /// </summary>
        private void reload(bool resetPage = false)
        {
            // 캐시에서 읽은 전체 스레드를 그대로 옮긴다(서버 호출 없음). 기간/필터/검색은 applyFilter에서 건다.
            _all.Clear();

            List<MessageThread> all = MessageCache.all();
            DateTime now = DateTime.UtcNow;
            List<string> unresolved = new List<string>();

            foreach (var item in all)
            {
                if (string.IsNullOrEmpty(item._id)) continue;

                if (!_names.ContainsKey(item._id))
                    unresolved.Add(item._id);

                _all.Add(toItem(item, _names, now));
            }

            applyFilter(resetPage);

            if (unresolved.Count > 0)
                _ = loadNamesAsync(unresolved);
        }

        /// <summary>
        /// Unread threads always pass so unanswered messages stay visible whatever the dates.
        /// Otherwise the local calendar date is checked inclusively, and a missing bound is open.
        /// Example: with From and To both today at UTC+9, a thread last active at 23:30 UTC
        /// yesterday is 08:30 today locally and passes.
        /// </summary>
        private bool isInPeriod(DateTime utc, bool isUnread)
        {
            if (isUnread) return true;

            DateTime local = utc.ToLocalTime().Date;

            if (dateFrom.SelectedDate.HasValue && local < dateFrom.SelectedDate.Value.Date) return false;

            if (dateTo.SelectedDate.HasValue && local > dateTo.SelectedDate.Value.Date) return false;

            return true;
        }

        private async Task loadNamesAsync(List<string> ids)
        {
            if (_isLoadingNames || !Global.isDbReady) return;

            _isLoadingNames = true;
            try
            {
                List<ClientAccount> docs = await ClientAccount.getListByIds(ids);

                // A copy is filled and then swapped in, so toItem never reads a half-updated
                // dictionary.
                var resolved = new Dictionary<string, string>(_names, StringComparer.Ordinal);

                foreach (var d in docs)
                {
                    if (!string.IsNullOrEmpty(d._id))
                        resolved[d._id] = d.getDisplayName();
                }

                // 탈퇴해 문서가 없는 계정도 다시 조회하지 않도록 빈 값으로 채운다.
                foreach (var id in ids)
                {
                    if (!resolved.ContainsKey(id)) resolved[id] = "";
                }

                _names = resolved;
            }
            catch (Exception ex)
            {
                wLogger.log(ex, "[Message] Failed to resolve member names for the message list.");
                // No reload on failure; the ids stay missing from _names and are requested again
                // on the next reload.
                return;
            }
            finally
            {
                _isLoadingNames = false;
            }

            // Rebuilds the rows with the new names, keeping the current page.
            reload();
        }

        /// <summary>
        /// The member name falls back from a resolved non-empty name to loginId, then to the
        /// Common_Withdrawn text. searchKey joins loginId, the lower-cased name, the displayed seat
        /// and the thread's stored seat label with newlines, so either the live seat or the stored
        /// seat can match, and a single-line query cannot match across two fields.
        /// </summary>
        private static MessageThreadItem toItem(MessageThread thread, Dictionary<string, string> names, DateTime nowUtc)
        {
            string accountId = thread._id;
            Session? session = SessionCache.getByAccountId(accountId);
            bool isSeated = session != null;

            // 신규 문서는 seats를 넣어 돌려주므로 세션이 없어도 위치(들)가 나온다 — 지금 앉아 있지 않은 계정도
            // 마지막에 앉았던 자리를 알 수 있다. 옛 문서는 비고, 라이브 세션이 있으면 그게 이긴다.
            string seatText = isSeated ? session!.getSeatLabel() : thread.getSeatLabel();

            // The "-" also goes into searchKey, so a query of "-" matches every thread with no
            // seat.
            if (seatText.Length == 0) seatText = "-";

            string memberText = names.TryGetValue(accountId, out string? name) && name.Length > 0
                ? name
                : (string.IsNullOrEmpty(thread.loginId) ? L.i["Common_Withdrawn"] : thread.loginId);

            // sentText uses local time, for example "03-07 14:05".
            DateTime local = thread.lastAtUtc.ToLocalTime();

            return new MessageThreadItem
            {
                isThreadMode = true,
                accountId = accountId,
                memberText = memberText,
                seatText = seatText,
                isSeated = isSeated,
                lastTextFull = thread.lastText,
                lastText = BelvoVex.Models.Message.summarize(thread.lastText, 60),
                senderText = MessageSenders.getName(thread.getLastSender()),
                sentText = local.ToString("MM-dd HH:mm"),
                elapsedText = BelvoVex.Models.ProductOrder.formatElapsed(thread.lastAtUtc, nowUtc),
                unreadCount = thread.counterUnread,
                lastAtUtc = thread.lastAtUtc,

                searchKey = $"{thread.loginId}\n{memberText.ToLowerInvariant()}\n{seatText.ToLowerInvariant()}\n{thread.getSeatLabel().ToLowerInvariant()}",
            };
        }

        // ═══════════════════ 컨트롤 이벤트 ═══════════════════

        private void onSearchChanged(object sender, TextChangedEventArgs e)
        {
            if (listItems == null) return; // InitializeComponent 중 발화한다

            // Lower-casing here matches the lower-cased name and seat parts of searchKey.
            _query = txtSearch.Text.Trim().ToLowerInvariant();

            // The new set and epoch make any body search still running be dropped, so the thread
            // view at once refilters on name and seat keys alone.
            _bodyHitIds = new HashSet<string>(StringComparer.Ordinal);
            ++_searchEpoch;

            // Individual mode waits for the timer because each filter change there is a database
            // query.
            if (_mode == ViewMode.Thread) applyFilter(true);

            _searchTimer.Stop();
            _searchTimer.Start();
        }

        /// <summary>
        /// One-shot: the timer is stopped first so each pause in typing causes at most one search.
        /// </summary>
        private async void onSearchTick(object? sender, EventArgs e)
        {
            _searchTimer.Stop();

            if (!Global.isDbReady) return;

            if (_mode == ViewMode.Individual)
            {
                applyFilter(true);
                return;
            }

            // Empty text needs no body search; onSearchChanged already showed everything.
            if (_query.Length == 0) return;

            if (_isSearching)
            {
                _searchTimer.Start(); // 진행 중인 검색이 끝난 뒤 새 검색어로 다시 시도한다
                return;
            }

            // Captured here; any keystroke during the await changes _searchEpoch and the result is
            // dropped.
            int epoch = ++_searchEpoch;
            _isSearching = true;
            try
            {
                HashSet<string> hits = await BelvoVex.Models.Message.getAccountIdsByText(_query, 500);

                if (epoch != _searchEpoch) return; // 뒤처진 검색 결과 — 버린다

                _bodyHitIds = hits;
                applyFilter(true);
            }
            catch (Exception ex)
            {
                wLogger.log(ex, "[Message] Failed to search message bodies.");
            }
            finally
            {
                _isSearching = false;
            }
        }

        /// <summary>
        /// Thread rows go through period, then read state, then text. The accountId tie-break keeps
        /// rows with equal timestamps in a fixed order, so pages don't reshuffle between reloads.
        /// </summary>
        private void applyFilter(bool resetPage)
        {
            if (resetPage) _page = 0;

            if (_mode == ViewMode.Individual)
            {
                // Page reset has already been applied, and loadIndividualAsync reads _page.
                _ = loadIndividualAsync();
                return;
            }

            var query = _all
                .Where(i => isInPeriod(i.lastAtUtc, i.isUnread));

            if (_readFilter.HasValue)
                query = query.Where(i => i.isUnread == _readFilter.Value);

            if (_query.Length > 0)
                query = query.Where(i => i.searchKey.Contains(_query) || _bodyHitIds.Contains(i.accountId));

            _filtered = query
                .OrderByDescending(i => i.lastAtUtc)
                .ThenBy(i => i.accountId, StringComparer.Ordinal)
                .ToList();

            renderPage();
        }

        /// <summary>
        /// Name and seat matches come from the thread rows in _all and are passed to buildFilter
        /// with the raw query. The count runs before the page fetch, so the page is clamped against
        /// the current total and an index past a shrunken result falls back to the last page.
        /// </summary>
        private async Task loadIndividualAsync()
        {
            if (!Global.isDbReady)
            {
                _pageItems = new List<MessageThreadItem>();
                _totalCount = 0;
                renderPage();
                return;
            }

            List<string>? nameHits = _query.Length == 0
                ? null
                : _all.Where(i => i.searchKey.Contains(_query)).Select(i => i.accountId).ToList();

            FilterDefinition<BelvoVex.Models.Message> filter = BelvoVex.Models.Message.buildFilter(dateFrom.SelectedDate, dateTo.SelectedDate, _query.Length == 0 ? null : _query, nameHits, true, _readFilter);

            // Taken after the filter is built; a newer call raises it and this one's result is
            // discarded.
            int epoch = ++_loadEpoch;

            try
            {
                long total = await BelvoVex.Models.Message.count(filter);
                int pageCount = Pager.getPageCount((int)total, _pageSize);
                int page = Math.Clamp(_page, 0, pageCount - 1);
                List<BelvoVex.Models.Message> docs = await BelvoVex.Models.Message.getPageByFilter(filter, page * _pageSize, _pageSize);

                if (epoch != _loadEpoch) return; // 뒤처진 요청 — 그새 필터가 바뀌었으니 버린다

                DateTime nowUtc = DateTime.UtcNow;
                _page = page;
                _totalCount = (int)total;
                // Uses the names known now; rows get names looked up later only when a later
                // reload runs this again.
                _pageItems = docs.Select(i => toItem(i, _names, nowUtc)).ToList();
            }
            catch (Exception ex)
            {
                wLogger.log(ex, "[Message] Failed to load the message page.");

                // A stale request's error is logged but does not clear the newer request's page.
                if (epoch != _loadEpoch) return;

                _pageItems = new List<MessageThreadItem>();
                _totalCount = 0;
            }

            renderPage();
        }

        /// <summary>
        /// Rows come from single messages: counter-sent messages count as 0 unread and member
        /// messages count 1 until read. No live session is checked, so isSeated is false and the
        /// seat comes from the message itself. searchKey is left unset because text matching in
        /// this mode goes through the database filter.
        /// </summary>
        private static MessageThreadItem toItem(BelvoVex.Models.Message message, Dictionary<string, string> names, DateTime nowUtc)
        {
            string accountId = message._accountId ?? "";
            bool isFromCounter = !message.isFromMember();

            // 신규 문서는 seats를 넣어 돌려주므로 위치(들)가 나온다. 옛 문서는 비어 있다.
            string seatText = message.getSeatLabel();

            if (seatText.Length == 0) seatText = "-";

            string memberText = names.TryGetValue(accountId, out string? name) && name.Length > 0
                ? name
                : (string.IsNullOrEmpty(message.loginId) ? L.i["Common_Withdrawn"] : message.loginId);

            DateTime local = message.sentAtUtc.ToLocalTime();

            return new MessageThreadItem
            {
                isThreadMode = false,
                isFromCounter = isFromCounter,
                accountId = accountId,
                memberText = memberText,
                seatText = seatText,
                isSeated = false,
                lastTextFull = message.text,
                lastText = BelvoVex.Models.Message.summarize(message.text, 60),
                senderText = MessageSenders.getName(message.getSender()),
                sentText = local.ToString("MM-dd HH:mm"),
                elapsedText = BelvoVex.Models.ProductOrder.formatElapsed(message.sentAtUtc, nowUtc),
                unreadCount = (isFromCounter || message.isRead()) ? 0 : 1,
                lastAtUtc = message.sentAtUtc,
            };
        }

        // ═══════════════════ 페이징 ═══════════════════

        private void renderPage()
        {
            bool isThread = _mode == ViewMode.Thread;

            // 스레드 모드는 전체 건수, 개별 모드는 서버의 totalCount를 쓴다 — 현재 페이지가 비어도 맞는 건수를 유지한다.
            int total = isThread ? _filtered.Count : _totalCount;
            int pageCount = Pager.getPageCount(total, _pageSize);

            _page = Math.Clamp(_page, 0, pageCount - 1);

            int skip = _page * _pageSize;

            // Individual mode shows _pageItems unsliced because it was fetched for this page
            // already.
            List<MessageThreadItem> page = isThread
                ? _filtered.Skip(skip).Take(_pageSize).ToList()
                : _pageItems;

            listItems.ItemsSource = page;

            if (_renderedPage != _page)
            {
                _renderedPage = _page;
                scrollItems.ScrollToTop();
            }

            lblCount.Text = L.i.f(isThread ? "Message_ThreadCountFormat" : "Message_CountFormat", total);
            // Read from the cache, not from the filtered rows, so filters, dates and mode don't
            // change it.
            int unread = MessageCache.unreadMessageCount;
            lblUnread.Text = unread > 0 ? L.i.f("Message_UnreadCountFormat", unread) : L.i["Message_NoUnread"];
            dotUnread.Visibility = unread > 0 ? Visibility.Visible : Visibility.Collapsed;

            // Empty-state priority: database not ready, then search, then read filter, then the
            // period.
            lblEmpty.Text = !Global.isDbReady
                ? L.i["Common_DbNotReadyShort"]
                : _query.Length > 0
                    ? L.i["Common_NoSearchResult"]
                    : _readFilter == false ? L.i["Message_EmptyRead"]
                    : _readFilter == true ? L.i["Message_EmptyUnread"]
                        : L.i["Message_EmptyPeriod"];
            lblEmpty.Visibility = page.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            // Example: page index 1, size 25, total 30 gives skip 25 and "26 - 30 / 30".
            lblPageInfo.Text = total == 0 ? "0 / 0" : $"{skip + 1} - {Math.Min(skip + _pageSize, total)} / {total}";
            btnFirst.IsEnabled = btnPrev.IsEnabled = _page > 0;
            btnNext.IsEnabled = btnLast.IsEnabled = _page < pageCount - 1;
            listPages.ItemsSource = Pager.build(_page, pageCount, 9);
        }

        public void applyLanguage()
        {
            // Rebuilding every row regenerates localized text such as the withdrawn fallback; the
            // page is kept.
            reload();
        }

        private void onConfirmClick(object sender, RoutedEventArgs e)
        {
            // The Tag holds the row's item, so the button opens the same chat as its row.
            if ((sender as Button)?.Tag is not MessageThreadItem item) return;
            openChat(item);
        }

        // 행을 누르면 대화창이 열린다 — 확인 버튼과 같은 일을 한다.
        private void onRowClick(object sender, MouseButtonEventArgs e)
        {
            if ((sender as FrameworkElement)?.Tag is not MessageThreadItem item) return;
            openChat(item);
        }

        private void openChat(MessageThreadItem item)
        {
            // Checked before opening so the user sees an alert instead of a chat window that
            // cannot load.
            if (!Global.isDbReady)
            {
                Alert.info(Window.GetWindow(this), L.i["Common_DbNotReadyShort"], L.i["Message_Title"]);
                return;
            }

            MessageChatRegistry.open(item.accountId);
        }

        private void onRefreshClick(object sender, RoutedEventArgs e) => reload();

        private void onPageClick(object sender, RoutedEventArgs e)
        {
            if (sender is not Button button) return;
            // Page buttons carry their zero-based index in Tag; a Tag that isn't an int is
            // ignored.
            if (button.Tag is not int page) return;

            _page = page;
            applyFilter(false);
        }

        /// <summary>
        /// Recomputes without resetting the page; the clamps in renderPage and loadIndividualAsync
        /// keep prev and next within range.
        /// </summary>
        private void onFirstPageClick(object sender, RoutedEventArgs e) { _page = 0; applyFilter(false); }
        private void onPrevPageClick(object sender, RoutedEventArgs e) { _page--; applyFilter(false); }
        private void onNextPageClick(object sender, RoutedEventArgs e) { _page++; applyFilter(false); }

        private void onLastPageClick(object sender, RoutedEventArgs e)
        {
            // Individual mode uses the last server total, so the last page may move if the data
            // changed since then.
            int total = _mode == ViewMode.Thread ? _filtered.Count : _totalCount;
            _page = Pager.getPageCount(total, _pageSize) - 1;
            applyFilter(false);
        }

        private void onPageSizeClick(object sender, RoutedEventArgs e)
        {
            if (sender is not Button button) return;
            // The size comes from the button text, for example "50"; content that isn't a number
            // is ignored.
            if (!int.TryParse(button.Content as string, out int size)) return;

            _pageSize = size;

            foreach (var b in new[] { btnSize25, btnSize50, btnSize100 })
                b.Tag = ReferenceEquals(b, button) ? "Selected" : null;

            // Back to the first page because the old index would point at different rows under the
            // new size.
            _page = 0;
            applyFilter(false);
        }
    }
}
