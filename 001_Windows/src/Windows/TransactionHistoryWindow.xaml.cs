/*
 * Shows wallet ledger records in pages, with optional binding to one member, quick date presets,
 * type and staff filters, a per-type summary, and refund, pay-method change and Excel export
 * actions. Filter, paging and preset handlers all end in loadAsync. It builds one filter, counts
 * the matches, clamps the page, then fetches that page and the summary and turns the records into
 * view rows through batched lookups in toItemsAsync. renderPage then draws the rows from the
 * shared _items, _totalCount, _page and _pageSize fields. _isApplyingPreset keeps the date
 * pickers' change events from moving the preset highlight, and export reuses the scope saved in
 * _shown by the last successful load.
 */
using BelvoVex.Controls;
using BelvoVex.Models;
using BelvoVex.Utils;
using norveRio;
using MongoDB.Bson;
using MongoDB.Driver;
using Lanrenor;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Threading.Tasks;
using WpfMessageBox=System.Windows.MessageBox;
using WpfButton=System.Windows.Controls.Button;

namespace BelvoVex.Windows
{
    public partial class TransactionHistoryWindow : Window, ILocalizable
    {
        /// <summary>
        /// Newest-first order by recordDate, shared by the page query and the chunked export so
        /// both list rows in the same order.
        /// </summary>
        private static readonly SortDefinition<Ledger> _sort = wCollectionBase2<Ledger>.S.Descending(i => i.recordDate);

        /// <summary>계정 관리에서 열 때 고정되는 회원 id. null 이면 로그인 id 입력으로 거른다</summary>
        private readonly string? _fixedAccountId;
        /// <summary>
        /// Shown in the title and in the locked login box when the window is bound to one member;
        /// queries never use it and go by _fixedAccountId instead.
        /// </summary>
        private readonly string? _fixedLoginId;
        /// <summary>
        /// Zero-based page index. Handlers may set it freely because loadAsync clamps it into the
        /// page range after counting.
        /// </summary>
        private int _page;
        /// <summary>
        /// Rows per page, changed only by onPageSizeClick from the number on a size button.
        /// </summary>
        private int _pageSize = 25;
        /// <summary>
        /// Match count from the last query. It drives the page count, the page label and the
        /// export's expected count; renderEmpty sets it to 0.
        /// </summary>
        private int _totalCount;
        /// <summary>
        /// Rows of the current page. The list is replaced rather than modified on each load, so a
        /// failed load leaves an empty list.
        /// </summary>
        private List<LedgerItem> _items = new List<LedgerItem>();
        /// <summary>
        /// Kept so applyLanguage can rebuild the summary captions without querying again.
        /// </summary>
        private List<LedgerSummary> _summaries = new List<LedgerSummary>();
        /// <summary>
        /// Key of the empty-list text. renderPage switches between plain and filtered wording, and
        /// fail and renderEmpty put the error key here.
        /// </summary>
        private string _emptyKey = "Tx_Empty";
        /// <summary>빠른기간 프리셋 버튼. Tag 가 "Selected" 인 것이 현재 선택</summary>
        private readonly WpfButton[] _presetButtons;
        /// <summary>프리셋이 DatePicker 를 채우는 중인지. true 일 때의 DatePicker 변경은 직접 수정으로 보지 않음</summary>
        private bool _isApplyingPreset;
        /// <summary>최근 조회에서 실제로 보여 준 범위. 엑셀 내보내기는 버튼을 누른 시점이 아니라 이쪽 범위를 쓴다</summary>
        private ExportScope<Ledger> _shown;

        /// <summary>계정 관리의 행 컨텍스트에서 열 때. <paramref name="loginId"/> 는 타이틀 표시용</summary>
        public TransactionHistoryWindow(string accountId, string loginId)
        {
            InitializeComponent();
            // A blank id is treated like null, so the parameterless constructor and empty ids both
            // fall into unbound mode, where the login box filters.
            _fixedAccountId = string.IsNullOrEmpty(accountId) ? null : accountId;
            _fixedLoginId = loginId;
            // selectPreset and refresh look for the highlighted preset only among these buttons,
            // so every preset button must be in this array.
            _presetButtons = new WpfButton[] { btnPresetToday, btnPresetWeek, btnPresetMonth, btnPresetQuarter, btnPresetCustom };
            // Runs before Loaded so the first query in onLoaded already sees the preset dates and
            // the first type item.
            initializeFilters();
            // The first query waits for Loaded because onLoaded also fills the staff combo that
            // loadAsync reads.
            Loaded += onLoaded;
        }

        /// <summary>
        /// 메인 메뉴처럼 인자 없이 띄우는(디자이너·단독 실행) 경우도 동일하게 동작하도록 위임
        /// </summary>
        public TransactionHistoryWindow() : this(null, null)
        {
        }

        /// <summary>
        /// Fills the type combo and picks the default period; in bound mode it also locks the login
        /// box and sets the title.
        /// </summary>
        private void initializeFilters()
        {
            // 거래 종류 필터. 묶음 항목은 여러 종류를 한 번에 거른다
            List<LedgerTypeFilterItem> typeItems = new List<LedgerTypeFilterItem>
            {
                new LedgerTypeFilterItem { nameKey = "Common_All", types = null },
                new LedgerTypeFilterItem { nameKey = "Tx_FilterManual", types = Ledger.manualTypes },
                new LedgerTypeFilterItem { ledgerType = (int)LedgerType.Charge, types = new int[] { (int)LedgerType.Charge } },
                new LedgerTypeFilterItem { ledgerType = (int)LedgerType.ComboExchange, types = new int[] { (int)LedgerType.ComboExchange } },
                new LedgerTypeFilterItem { ledgerType = (int)LedgerType.Use, types = new int[] { (int)LedgerType.Use } },
                new LedgerTypeFilterItem { ledgerType = (int)LedgerType.Adjust, types = new int[] { (int)LedgerType.Adjust } },
                new LedgerTypeFilterItem { ledgerType = (int)LedgerType.Refund, types = new int[] { (int)LedgerType.Refund } },
                new LedgerTypeFilterItem { nameKey = "Tx_FilterTransfer", types = Ledger.transferTypes },
                new LedgerTypeFilterItem { ledgerType = (int)LedgerType.TransferOut, types = new int[] { (int)LedgerType.TransferOut } },
                new LedgerTypeFilterItem { ledgerType = (int)LedgerType.TransferIn, types = new int[] { (int)LedgerType.TransferIn } },
                new LedgerTypeFilterItem { ledgerType = (int)LedgerType.TransferCancel, types = new int[] { (int)LedgerType.TransferCancel } },
            };
            // Each item carries the type codes that loadAsync passes to Ledger.buildFilter. The
            // first item passes null, and the grouped manual and transfer items pass several codes
            // at once.
            cmbType.ItemsSource = typeItems;
            cmbType.SelectedIndex = 0;

            if (_fixedAccountId != null)
            {
                // 특정 회원 컨텍스트: 빠른 기간 기본을 상세조회에 맞춰 1개월로, 회원은 고정
                applyPreset(btnPresetMonth);
                // The box shows the bound member but stays disabled. loadAsync ignores its text in
                // this mode, but renderPage still reads it to choose the filtered empty wording.
                txtLoginId.Text = _fixedLoginId ?? "";
                txtLoginId.IsEnabled = false;
                renderTitle();
            }
            else
            {
                // 빠른 기간 기본값은 일주일. 기간은 필수라 비우지 않고, DatePicker 만 직접 바꾸면 그대로 "직접"이 된다
                applyPreset(btnPresetWeek);
            }
        }

        private void renderTitle()
        {
            // Unbound windows keep the title they already have.
            if (_fixedAccountId == null) return;
            Title = L.i.f("Tx_TitleMemberFormat", _fixedLoginId ?? "");
        }

        /// <summary>언어 변경 시 콤보·목록이 옛 언어로 남지 않도록 동일 인스턴스에서 다시 그린다</summary>
        public void applyLanguage()
        {
            // Rebuilds every language-dependent piece in place, so the current page, filters and
            // selection survive the switch.
            renderTitle();

            // 콤보 항목의 표시 문자열은 번역이 바뀌어도 자동으로 갱신되지 않는다
            int selectedType = cmbType.SelectedIndex;
            // Setting ItemsSource to null and back makes the combo rebuild its item text. The
            // index is saved first because the reset clears the selection, and -1 falls back to
            // the first item.
            var typeItems = cmbType.ItemsSource;
            cmbType.ItemsSource = null;
            cmbType.ItemsSource = typeItems;
            cmbType.SelectedIndex = selectedType < 0 ? 0 : selectedType;

            StaffFilter.relabel(cmbStaff);
            // Rows raise change notifications so their bound text is read again; nothing is
            // queried.
            foreach (LedgerItem item in _items) item.notifyAll();
            // Rebuilt from the stored _summaries, so the captions change language without a
            // database call.
            renderSummary(_summaries);
            renderLabels();
        }

        /// <summary>
        /// 빠른 기간 프리셋을 적용. 오늘·일주일·1개월·분기는 기간을 채우고, 직접은 손대지 않는다
        /// </summary>
        private void applyPreset(WpfButton target)
        {
            // Ranges are anchored on the local calendar day and include today. On the 15th, Week
            // gives the 9th to the 15th (AddDays(-6), seven days), Month starts on the 15th of the
            // previous month and Quarter three months back.
            DateTime today = DateTime.Now.Date;
            // Each SelectedDate write raises onDateChanged. The flag makes that handler skip, so
            // the highlight is not moved to Custom, and finally clears the flag even if a setter
            // throws.
            _isApplyingPreset = true;
            try
            {
                if (ReferenceEquals(target, btnPresetToday))
                {
                    dateFrom.SelectedDate = today;
                    dateTo.SelectedDate = today;
                }
                else if (ReferenceEquals(target, btnPresetWeek))
                {
                    dateFrom.SelectedDate = today.AddDays(-6);
                    dateTo.SelectedDate = today;
                }
                else if (ReferenceEquals(target, btnPresetMonth))
                {
                    dateFrom.SelectedDate = today.AddMonths(-1);
                    dateTo.SelectedDate = today;
                }
                else if (ReferenceEquals(target, btnPresetQuarter))
                {
                    dateFrom.SelectedDate = today.AddMonths(-3);
                    dateTo.SelectedDate = today;
                }
            }
            finally
            {
                _isApplyingPreset = false;
            }
            // The Custom button matches none of the branches above, so its dates stay as they are
            // and only the highlight moves.
            selectPreset(target);
        }

        private void selectPreset(WpfButton target)
        {
            foreach (WpfButton button in _presetButtons)
            {
                // The "Selected" Tag is the only record of the current preset; refresh reads it
                // back, and every other button's Tag is cleared to null.
                button.Tag = ReferenceEquals(button, target) ? "Selected" : (string?)null;
            }
        }

        private async void onLoaded(object sender, RoutedEventArgs e)
        {
            // Item1 of the returned tuple is what fills the staff combo.
            var staff = await StaffFilter.loadAsync("Wallet");
            StaffFilter.fill(cmbStaff, staff.Item1);
            // resetPage is true and no alert is requested, so a failure on opening shows only the
            // empty-list message.
            await loadAsync(true);
        }

        /// <summary>화면 진입마다 다시 조회(방금 거래가 기록됐을 수 있음)</summary>
        public async void refresh()
        {
            // Before the first Loaded, onLoaded runs the first query, so refresh has nothing to do
            // yet.
            if (!IsLoaded) return;
            // 프리셋은 기간 범위이므로, 오늘·일주일·1개월·분기는 진입마다 오늘을 기준으로 다시 채운다.
            // 직접 지정한 기간은 손대지 않는다
            WpfButton preset = _presetButtons.FirstOrDefault(i => "Selected".Equals(i.Tag));
            if (preset != null && preset != btnPresetCustom) applyPreset(preset);
            // Keeps the page and scroll position; any failure is shown only as the empty message.
            await loadAsync(false, keepScroll: true);
        }

        /// <summary>
        /// 거래내역 조회. resetPage=false 면 현재 페이지 유지(목록 갱신·정정 후 복귀)
        /// </summary>
        private async Task loadAsync(bool resetPage, bool alertOnError = false, bool keepScroll = false)
        {
            // Cleared first so every early return below leaves no rows from the previous query.
            _items = new List<LedgerItem>();
            if (!Global.isDbReady)
            {
                fail("Common_DbNotReadyShort", alertOnError);
                return;
            }

            DateTime? from = dateFrom.SelectedDate;
            DateTime? to = dateTo.SelectedDate;
            // Checked only when both dates are set. Equal dates pass, as the Today preset needs.
            if (from != null && to != null && from > to)
            {
                fail("Period_ErrorFromAfterTo", alertOnError);
                return;
            }
            // Without a reset the current page is kept and clamped below against the new count.
            if (resetPage) _page = 0;

            try
            {
                // Queries run inside Busy.runAsync with the busy text; any exception thrown inside
                // reaches the catch below.
                await Busy.runAsync(this, L.i["Tx_Busy"], async () =>
                {
                    List<string>? accountIds = null;
                    if (_fixedAccountId != null)
                    {
                        // Bound mode always queries the one fixed account and never reads the box.
                        accountIds = new List<string> { _fixedAccountId };
                    }
                    else
                    {
                        string typed = txtLoginId.Text.Trim();
                        if (typed.Length > 0)
                        {
                            // 거래 행은 회원을 _accountId(FK)로 가리킨다. 로그인 id 부분일치로 회원을 먼저 좁힘
                            List<ClientAccount> matched = await ClientAccount.getListByLoginIdContains(typed);
                            accountIds = matched.Select(i => i._id).ToList();
                        }
                    }

                    // Null when nothing is selected or the selected item's types is null.
                    int[] typeFilter = (cmbType.SelectedItem as LedgerTypeFilterItem)?.types;
                    FilterDefinition<Ledger> filter = Ledger.buildFilter(accountIds, from, to, typeFilter,
                        StaffFilter.getSelected(cmbStaff));

                    // Counting comes first so the page can be clamped before the page fetch.
                    _totalCount = (int)await wCollectionBase2<Ledger>.count(filter);
                    int pageCount = Pager.getPageCount(_totalCount, _pageSize);
                    // If the total shrank since the page was chosen, for example on a refresh, an
                    // index past the end is pulled back to the last page, and a negative one to 0.
                    _page = Math.Clamp(_page, 0, pageCount - 1);

                    // Skip is _page * _pageSize. Page 2 at 25 rows skips 50 and takes the next 25.
                    var list = await wCollectionBase2<Ledger>.getList(filter, _sort, null, _page * _pageSize, _pageSize);
                    // The summary covers the whole filter, not only the visible page.
                    var summaries = await Ledger.getSummary(filter);
                    // A new login map per page load; only the export shares one map across chunks.
                    _items = await toItemsAsync(list, new Dictionary<string, string>());
                    renderSummary(summaries);
                    // Saved only after a successful load, so export uses exactly the filter and
                    // count that were shown.
                    _shown = new ExportScope<Ledger>(filter, _totalCount);
                });
            }
            catch (Exception ex)
            {
                wLogger.log(ex, "[Wallet] Failed to load the transaction history.");
                // Clears the view and returns before renderPage, so stale page labels are not
                // drawn.
                fail("Tx_LoadFailed", alertOnError);
                return;
            }
            renderPage(keepScroll: keepScroll);
        }

        /// <summary>
        /// Empties the view with the key as the empty-list text and shows an alert only if asked.
        /// Search, Enter and preset clicks ask for it; opening, refresh, paging and reloads after
        /// actions do not.
        /// </summary>
        private void fail(string messageKey, bool alert)
        {
            renderEmpty(messageKey);
            if (alert)
            {
                Alert.info(this, L.i[messageKey], L.i["Tx_Title"]);
            }
        }

        /// <summary>
        /// 거래 목록을 화면용으로. 회원 로그인 id 일괄 조회로 N+1 을 피함
        /// </summary>
        private static async Task<List<LedgerItem>> toItemsAsync(List<Ledger> ledgers, Dictionary<string, string> loginIds)
        {
            // 맵에 아직 없는 회원 id 만 추가 조회. 페이지마다 새 맵을 만들면 캐시가 무력해진다
            List<string> memberIds = ledgers.Select(i => i._accountId)
                .Concat(ledgers.Select(i => i._peerAccountId))
                .Where(i => !string.IsNullOrEmpty(i) && !loginIds.ContainsKey(i!)).Distinct()
                .ToList()!;
            // Account and peer ids are collected together, skipping blanks and ids already in the
            // map.
            if (memberIds.Count > 0)
            {
                // Every requested id is first mapped to null. Ids with no stored account stay in
                // the map as misses and are not requested again for later chunks; accounts that
                // are found overwrite the null with their login id.
                foreach (string id in memberIds) loginIds[id] = null;
                foreach (ClientAccount member in await wCollectionBase2<ClientAccount>.getListByIds<string>(memberIds))
                {
                    // An account with a null _id is stored under the empty key.
                    loginIds[member._id ?? ""] = member.loginId;
                }
            }

            // 환불 여부·잔여 환불가능액을 거래별로 따로 세면 N+1 이 되므로 한 번에 모음
            Dictionary<string, LedgerRefundStat> refundedMap = await Ledger.getRefundedMap(ledgers
                .Where(i => i.type == (int)LedgerType.Charge).Select(i => i._id!));

            // 환불 건이 되돌린 원본 거래를 한 번에 모음
            List<string> refIds = ledgers.Where(i => i.type == (int)LedgerType.Refund
                                                      && !string.IsNullOrEmpty(i._refId))
                .Select(i => i._refId).Distinct().ToList()!;
            // Filled only when the page holds Refund rows that point at an original record.
            Dictionary<string, Ledger> originMap = new Dictionary<string, Ledger>();
            if (refIds.Count > 0)
            {
                foreach (Ledger origin in await wCollectionBase2<Ledger>.getListByIds<string>(refIds))
                {
                    originMap[origin._id ?? ""] = origin;
                }
            }

            // 결제수단을 바꿀 수 있는 거래 중 이미 정정된 것을 한 번에 판별
            HashSet<string> reversedIds = await Ledger.getReversedIds(ledgers.Where(i => i.isMethodChangeable()).Select(i => i._id));

            // 거래마다 서명 검증이 끼므로 변환은 백그라운드에서 한다
            return await Task.Run(() => ledgers.Select(i => toItem(i, loginIds, refundedMap, originMap, reversedIds)).ToList());
        }

        /// <summary>
        /// Builds one view row from a record and the batched lookups; it reads no database itself.
        /// </summary>
        private static LedgerItem toItem(Ledger ledger, Dictionary<string, string> loginIdMap, Dictionary<string, LedgerRefundStat> refundedMap, Dictionary<string, Ledger> originMap, HashSet<string> reversedIds)
        {
            // The login id is null when the row has no account id, the id is not in the map, or it
            // is mapped to null as a miss.
            string? loginId = ledger._accountId != null && loginIdMap.TryGetValue(ledger._accountId, out string? found) ? found : null;

            // Null for rows without an id and for rows absent from the map, which covers every
            // non-Charge row.
            LedgerRefundStat refunded = string.IsNullOrEmpty(ledger._id) ? null : refundedMap.GetValueOrDefault(ledger._id);
            var (refKind, refAmountText, refCount, refDate, refType, refMethod, refPeer) = buildRef(ledger, loginIdMap, refunded, originMap);

            // Verified once and used for both the integrity flag and canChangeMethod.
            bool isSigValid = Wallet.verifyLedger(ledger);

            return new LedgerItem
            {
                _id = ledger._id ?? "",
                recordDate = ledger.recordDate,
                loginId = loginId,
                amount = ledger.getAmount(),
                mainAfter = ledger.mainAfter,
                bonusAfter = ledger.bonusAfter,
                // 지갑 잔액을 움직이지 않은 거래는 잔액 칸을 비운다
                isWalletMoved=ledger.isWalletMoved(),
                counterAccountId = ledger._counterAccountId,
                autoNotes = ledger.autoNotes,
                note = ledger.note,
                isSigValid = isSigValid,
                // 서명이 맞지 않는 거래와 이미 정정된 거래는 결제수단을 바꿀 수 없다
                canChangeMethod = ledger.isMethodChangeable() && isSigValid && !reversedIds.Contains(ledger._id ?? ""),
                methodOrigin = ledger.methodOrigin,
                methodChangedAt = ledger.methodChangedAt,
                methodChangedBy = ledger._methodChangedBy,
                type = ledger.type,
                method = ledger.method,
                _accountId = ledger._accountId ?? "",
                mainDelta = ledger.mainDelta,
                refundableAmount = Ledger.getRefundable(ledger, refunded),
                refKind = refKind,
                refAmountText = refAmountText,
                refCount = refCount,
                refDate = refDate,
                refType = refType,
                refMethod = refMethod,
                refPeer = refPeer
            };
        }

        /// <summary>
        /// 거래 종류에 따른 참조 정보를 만든다. 환불은 되돌린 원본 거래가, 충전은 환불 현황이,
        /// 이체는 상대 회원 로그인 id 가 참조 대상. 그 밖의 거래는 참조가 없다
        /// </summary>
        private static (LedgerRefKind kind, string amountText, int count, DateTime date, int type, int method, string peer) buildRef(
            Ledger ledger, Dictionary<string, string> loginIdMap, LedgerRefundStat? refunded, Dictionary<string, Ledger> originMap)
        {
            // Codes with no matching case fall to the default branch and get no reference.
            switch ((LedgerType)ledger.type)
            {
                case LedgerType.Charge:
                    // 환불이 한 건이라도 있으면 환불 건수와 금액을 보여준다
                    if (refunded != null && refunded.count != 0)
                    {
                        // A Charge with a stat of count 2 shows count 2 with the formatted
                        // refunded total. A stat with count 0 is treated like having none.
                        return (LedgerRefKind.Refunds, Money.format(refunded.getAmount()), refunded.count, default, 0, 0, "");
                    }
                    return (LedgerRefKind.None, "", 0, default, 0, 0, "");

                case LedgerType.Refund:
                    // 환불은 되돌린 원본 거래를 보여준다
                    Ledger? origin = string.IsNullOrEmpty(ledger._refId) ? null : originMap.GetValueOrDefault(ledger._refId);
                    // An empty _refId or an original not found by id gives OriginNotFound, which
                    // is not the same as None.
                    if (origin == null) return (LedgerRefKind.OriginNotFound, "", 0, default, 0, 0, "");
                    // The original's date is converted with ToLocalTime before display.
                    return (LedgerRefKind.Origin, Money.format(origin.getAmount()), 0, origin.recordDate.ToLocalTime(), origin.type, origin.method, "");

                case LedgerType.TransferOut:
                    // The three transfer kinds differ only in the kind; each carries just the
                    // peer's login text.
                    return (LedgerRefKind.TransferTo, "", 0, default, 0, 0, getPeerLoginId(ledger, loginIdMap));
                case LedgerType.TransferIn:
                    return (LedgerRefKind.TransferFrom, "", 0, default, 0, 0, getPeerLoginId(ledger, loginIdMap));
                case LedgerType.TransferCancel:
                    return (LedgerRefKind.TransferCanceled, "", 0, default, 0, 0, getPeerLoginId(ledger, loginIdMap));

                default:
                    return (LedgerRefKind.None, "", 0, default, 0, 0, "");
            }
        }

        /// <summary>
        /// 상대 회원의 로그인 id. 상대가 삭제된 회원이면 표시가 없으니 "알 수 없음"으로 대체
        /// </summary>
        private static string getPeerLoginId(Ledger ledger, Dictionary<string, string> loginIdMap)
        {
            // Falls back when the peer id is blank, is not in the map, or maps to null or empty,
            // as misses stored by toItemsAsync do.
            if (!string.IsNullOrEmpty(ledger._peerAccountId)
                && loginIdMap.TryGetValue(ledger._peerAccountId, out string? loginId)
                && !string.IsNullOrEmpty(loginId)) return loginId;
            return L.i["Common_Unknown"];
        }

        private void renderSummary(List<LedgerSummary> summaries)
        {
            // Stored first so applyLanguage can call this again with the same data.
            _summaries = summaries;

            // 종류별로 접은 뒤 건수가 있는 것만 종류 순으로 보여준다
            var items = Ledger.foldByType(summaries).Where(i => i.count > 0).OrderBy(i => i.type)
                .Select(i => new LedgerSummaryItem
                {
                    caption = L.i.f("Tx_SummaryCountFormat", Ledger.getTypeName(i.type), i.count),
                    value = Money.format(i.getAmount()),
                    isNegative = i.getAmount() < 0
                })
                .ToList();
            if (items.Count == 0)
            {
                // A single zero "total" row keeps the panel from being blank when nothing matched.
                items.Add(new LedgerSummaryItem { caption = L.i["Common_Total"], value = "0" });
            }
            listSummary.ItemsSource = items;
        }

        private void renderPage(bool keepScroll = false)
        {
            listLedgers.ItemsSource = _items;
            // 새로 갱신된 페이지는 목록을 맨 위부터 보여준다. 환불·정정처럼 제자리 갱신일 때만 보던 위치를 유지
            if (!keepScroll) scrollLedgers.ScrollToTop();

            int pageCount = Pager.getPageCount(_totalCount, _pageSize);
            // Zero-based index of the first row on the page, used for the range label.
            int start = _page * _pageSize;

            // 회원·직원 조건이 걸린 조회면 빈 목록 안내를 조건용 문구로
            _emptyKey = txtLoginId.Text.Trim().Length > 0 || StaffFilter.getSelected(cmbStaff) != null
                ? "Tx_EmptyFiltered" : "Tx_Empty";
            renderLabels();
            lblEmpty.Visibility = _items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // With 60 rows, page 2 and 25 per page, start is 50 and the label reads "51 - 60 /
            // 60"; with no rows it reads "0 / 0".
            lblPageInfo.Text = _totalCount == 0
                ? "0 / 0"
                : $"{start + 1} - {Math.Min(start + _pageSize, _totalCount)} / {_totalCount}";
            btnFirst.IsEnabled = btnPrev.IsEnabled = _page > 0;
            // Both edge buttons on each side share one condition, so a single page disables all
            // four.
            btnNext.IsEnabled = btnLast.IsEnabled = _page < pageCount - 1;
            // 숫자 버튼은 전부 만들지 않고 현재 페이지 주변 몇 개만
            listPages.ItemsSource = Pager.build(_page, pageCount, 9);
        }

        private void renderLabels()
        {
            // Formatted with N0 and the invariant culture, so 12345 shows as "12,345" whatever the
            // UI culture is.
            lblCount.Text = L.i.f("Common_TotalCountFormat", _totalCount.ToString("N0", CultureInfo.InvariantCulture));
            lblEmpty.Text = L.i[_emptyKey];
        }

        /// <summary>
        /// Resets every shown piece of state, including _shown, so the page, summary, labels and
        /// export count all agree with an empty result.
        /// </summary>
        private void renderEmpty(string messageKey)
        {
            _totalCount = 0;
            _items = new List<LedgerItem>();
            _summaries = new List<LedgerSummary>();
            _shown = null;
            listLedgers.ItemsSource = null;
            listSummary.ItemsSource = null;
            _emptyKey = messageKey;
            renderLabels();
            lblEmpty.Visibility = Visibility.Visible;
            lblPageInfo.Text = "0 / 0";
            btnFirst.IsEnabled = btnPrev.IsEnabled = false;
            btnNext.IsEnabled = btnLast.IsEnabled = false;
            listPages.ItemsSource = null;
        }

        // ---------------- 이벤트: 필터 ----------------

        /// <summary>
        /// 빠른 기간 프리셋 버튼 클릭. 오늘·일주일·1개월·분기는 기간을 채우고 바로 조회
        /// (1개월은 상세조회 기본값), 직접은 DatePicker 를 쓰도록 기간만 연다
        /// </summary>
        private async void onDatePresetClick(object sender, RoutedEventArgs e)
        {
            if (!(sender is WpfButton button)) return;
            applyPreset(button);
            // Custom only moves the highlight; the user then edits the dates and presses search.
            if (ReferenceEquals(button, btnPresetCustom)) return;
            // A preset starts a new search from page 0 and alerts on failure.
            await loadAsync(true, alertOnError: true);
        }

        /// <summary>
        /// DatePicker 로 기간을 직접 바꾸면 프리셋 강조를 "직접"으로 옮긴다(조회는 조회 버튼으로)
        /// </summary>
        private void onDateChanged(object sender, SelectionChangedEventArgs e)
        {
            // Skips changes made by applyPreset, so only edits by the user move the highlight.
            if (_isApplyingPreset) return;
            selectPreset(btnPresetCustom);
        }

        private async void onSearchClick(object sender, RoutedEventArgs e)
        {
            await loadAsync(true, alertOnError: true);
        }

        private async void onFilterKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter) return;
            await loadAsync(true, alertOnError: true);
        }

        // ---------------- 이벤트: 페이지·정렬 ----------------

        private async void onPageClick(object sender, RoutedEventArgs e)
        {
            // Number buttons carry their target index in Tag; a Tag that is not an int is ignored,
            // and loadAsync clamps the index.
            if (!(sender is WpfButton button) || !(button.Tag is int target)) return;
            _page = target;
            await loadAsync(false);
        }

        // 첫·마지막 페이지. 이미 그 페이지에 있으면 아무 일도 하지 않는다(버튼도 꺼져 있다)
        private async void onFirstPageClick(object sender, RoutedEventArgs e)
        {
            // Guard against a reload when already on the first page.
            if (_page <= 0) return;
            _page = 0;
            await loadAsync(false);
        }

        private async void onPrevPageClick(object sender, RoutedEventArgs e)
        {
            // These buttons are disabled at the edges; an index that still goes out of range is
            // clamped back by loadAsync.
            _page--;
            await loadAsync(false);
        }

        private async void onNextPageClick(object sender, RoutedEventArgs e)
        {
            _page++;
            await loadAsync(false);
        }

        private async void onLastPageClick(object sender, RoutedEventArgs e)
        {
            // The last index comes from the last count, so with 60 rows at 25 per page it is 2.
            int last = Pager.getPageCount(_totalCount, _pageSize) - 1;
            if (last <= _page) return;
            _page = last;
            await loadAsync(false);
        }

        private async void onPageSizeClick(object sender, RoutedEventArgs e)
        {
            if (!(sender is WpfButton button)) return;
            // The size is parsed from the button's text; content that is not a number leaves
            // everything unchanged.
            if (!int.TryParse(button.Content as string, out int size)) return;
            _pageSize = size;
            foreach (WpfButton pageSizeButton in new[] { btnSize25, btnSize50, btnSize100 })
            {
                // Same Tag marker scheme as the preset buttons, across the three size buttons.
                pageSizeButton.Tag = ReferenceEquals(pageSizeButton, button) ? "Selected" : (string?)null;
            }
            _page = 0;
            // The page restarts at 0 because the old index means other rows at the new size.
            await loadAsync(true);
        }

        // ---------------- 이벤트: 환불 ----------------

        private async void onRefundClick(object sender, RoutedEventArgs e)
        {
            // 권한은 버튼 노출이 아니라 진입점에서 막는다
            if (!Permission.has("wallet.refund")) return;

            // The row's view item arrives in the button's Tag.
            if (!(sender is WpfButton button) || !(button.Tag is LedgerItem item)) return;
            if (!Global.isDbReady)
            {
                Alert.info(this, L.i["Common_DbNotReadyShort"], L.i["Charge_TitleRefund"]);
                return;
            }

            ClientAccount account;
            long refundable;
            RefundSource sourceInfo;
            try
            {
                (ClientAccount Account, long refundable) checkResult = await Busy.runAsync(this, L.i["Tx_BusyRefundCheck"], async () =>
                {
                    ClientAccount foundAccount = await wCollectionBase2<ClientAccount>.getById<string>(item._accountId);
                    long foundRefundable = await Ledger.getRefundableById(item._id!);
                    return (foundAccount, foundRefundable);
                });
                account = checkResult.Account;
                refundable = checkResult.refundable;
            }
            catch (Exception ex)
            {
                wLogger.log(ex, "[Wallet] Failed to prepare a refund. (ledgerId=" + item._id + ")");
                Alert.info(this, L.i["Tx_RefundLoadFailed"], L.i["Charge_TitleRefund"]);
                return;
            }
            // The account may be gone even though the row still names it.
            if (account == null)
            {
                Alert.info(this, L.i["Tx_RefundNoMember"], L.i["Charge_TitleRefund"]);
                return;
            }
            if (refundable <= 0)
            {
                Alert.info(this, L.i["Tx_RefundAlreadyFull"], L.i["Charge_TitleRefund"]);
                // Reloads in place so the row shows its current refund state.
                await loadAsync(false, keepScroll: true);
                return;
            }

            // 원본 충전 거래의 정보를 환불 창에 넘긴다
            sourceInfo = new RefundSource
            {
                _refLedgerId = item._id,
                refundableAmount = refundable,
                originalMethod = (PayMethod)item.method,
                recordDate = item.recordDate,
                amount = item.amount
            };

            // Opened modally in refund mode with the account and the original charge details; it
            // owns the refund from here.
            ChargeWindow refundWindow = new ChargeWindow(ChargeTarget.from(account, ""), ChargeMode.Refund, sourceInfo, null)
            {
                Owner = this
            };
            refundWindow.ShowDialog();
            // Cancelling the dialog leaves the list as it is.
            if (!refundWindow.isSaved) return;

            // 환불 거래가 기록됐으니 보던 위치 그대로 현재 페이지를 다시 조회
            await loadAsync(false, keepScroll: true);
        }

        /// <summary>
        /// 거래 원장의 결제수단을 정정한다
        /// </summary>
        private async void onChangeMethodClick(object sender, RoutedEventArgs e)
        {
            // 환불과 같이 권한은 진입점에서 막는다
            if (!Permission.has("report.payMethodChange")) return;

            if (!(sender is WpfButton button) || !(button.Tag is LedgerItem item)) return;

            // Reloads only when openAsync returns true; otherwise the page stays as it is.
            if (!await PayMethodChangeWindow.openAsync(this, item._id, item.loginId)) return;

            // 정정이 기록됐으니 보던 위치 그대로 현재 페이지를 다시 조회
            await loadAsync(false, keepScroll: true);
        }

        // ---------------- 이벤트: 엑셀 ----------------

        /// <summary>
        /// 거래내역 엑셀 내보내기. 최근 조회 범위 전체를 DB 에서 덩어리로 읽어 파일로 쓴다
        /// </summary>
        private async void onExportClick(object sender, RoutedEventArgs e)
        {
            // 버튼을 누른 시점의 필터가 아니라 마지막으로 보여 준 조회 범위를 쓴다
            ExportScope<Ledger> shown = _shown;
            // The expected count falls back to 0 without a saved scope. The rows lambda runs
            // later, when the export reads its data.
            await ExcelExport.runAsync(this, new ExcelExportJob<LedgerItem>
            {
                title = L.i["Tx_Title"],
                sheetName = Title,
                fileName = ExcelExport.buildFileName(L.i["Main_NavTransaction"], DateTime.Now),
                expectedCount = shown?.count ?? 0,
                columns = buildExportColumns(),
                rows = () => readAllAsync(shown.filter),
                logName = "transactions"
            });
        }

        /// <summary>
        /// 거래 행을 엑셀 컬럼으로 옮긴다
        /// </summary>
        private static List<ExcelColumn<LedgerItem>> buildExportColumns()
        {
            // Each column takes a header, a width, a cell kind and a selector from the view row.
            return new List<ExcelColumn<LedgerItem>>
            {
                new ExcelColumn<LedgerItem>(L.i["Tx_ColDate"], 20, XlsxKind.DateTime, i => i.recordDate),
                new ExcelColumn<LedgerItem>(L.i["Common_LoginId"], 16, XlsxKind.Text, i => i.loginId),
                new ExcelColumn<LedgerItem>(L.i["Tx_Kind"], 16, XlsxKind.Text, i => i.typeName),
                new ExcelColumn<LedgerItem>(L.i["Common_PayMethodLabel"], 12, XlsxKind.Text, i => i.method != 0 ? i.methodName : null),
                new ExcelColumn<LedgerItem>(L.i["Common_Amount"], 14, XlsxKind.Number, i => i.amount),
                new ExcelColumn<LedgerItem>(L.i["Tx_ColAfter"], 14, XlsxKind.Number, i => walletValue(i, i.mainAfter + i.bonusAfter)),
                new ExcelColumn<LedgerItem>(L.i["Common_CashBalance"], 14, XlsxKind.Number, i => walletValue(i, i.mainAfter)),
                new ExcelColumn<LedgerItem>(L.i["Common_BonusBalance"], 14, XlsxKind.Number, i => walletValue(i, i.bonusAfter)),
                new ExcelColumn<LedgerItem>(L.i["Common_Staff"], 14, XlsxKind.Text, i => i.counterAccountId),
                new ExcelColumn<LedgerItem>(L.i["Tx_ColContent"], 60, XlsxKind.Text, i => i.exportContentText),
                new ExcelColumn<LedgerItem>(L.i["Tx_ColIntegrity"], 12, XlsxKind.Text, i => i.isSigValid ? null : L.i["Tx_IntegrityFailed"])
            };
        }

        /// <summary>
        /// 지갑 잔액을 움직이지 않은 거래는 잔액 칸을 비운다
        /// </summary>
        private static object? walletValue(LedgerItem item, long value)
        {
            // The value is boxed so a number and an empty cell share one return type; null leaves
            // the cell blank.
            return item.isWalletMoved ? (object)value : null;
        }

        /// <summary>
        /// 거래를 1000건씩 읽어 표시용으로 옮겨 흘린다. 회원 로그인 id 맵은 덩어리 사이에 함께 쓴다
        /// </summary>
        private static async System.Collections.Generic.IAsyncEnumerable<LedgerItem> readAllAsync(FilterDefinition<Ledger> filter)
        {
            // One login map is shared by all chunks, so an account seen in an earlier chunk is not
            // queried again; the map grows with the number of distinct accounts.
            var login = new Dictionary<string, string>();
            // Reads 1000 records per chunk with the same newest-first sort as the screen.
            await foreach (List<Ledger> chunk in DbChunks.readAsync(wCollectionBase2<Ledger>.C, filter, _sort, 1000))
            {
                // Each chunk is fully converted, signatures included, before its rows are yielded
                // one by one.
                foreach (LedgerItem item in await toItemsAsync(chunk, login)) yield return item;
            }
        }

        private void onCloseClick(object sender, RoutedEventArgs e)
        {
            // Only closes the window.
            Close();
        }
    }
}
