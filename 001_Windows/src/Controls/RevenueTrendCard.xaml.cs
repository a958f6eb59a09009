/*
 * Draws a revenue bar chart from per-day rows for a period. Periods up to two months show one bar
 * per day; longer periods are bucketed by calendar month. The last period, rows and breakdown
 * query are cached so a language change can redraw without querying again. The breakdown button
 * loads the sales staff and the breakdown table behind a busy indicator, then opens a modal detail
 * window. clear() drops the cache so later redraws and breakdown clicks behave as if nothing was
 * loaded.
 */
using System.Windows;
using System.Windows.Controls;
using Lanrenor;
using BelvoVex.Utils;
using BelvoVex.Windows;
using norveRio;

namespace BelvoVex.Controls
{
    /// <summary>매출 추이 차트 카드 — 기간이 길면 월 단위로 묶고, 일별 상세 창을 연다</summary>
    public partial class RevenueTrendCard : UserControl
    {
        /// <summary>이 기간을 넘으면 월 단위</summary>
        private const int _dailyUnitMonths = 2;

        /// <summary>
        /// These fields hold the arguments of the last render call; _hasRendered tells
        /// applyLanguage whether they are worth replaying.
        /// </summary>
        private DateTime _from = DateTime.Today;
        private DateTime _to = DateTime.Today;
        private IReadOnlyList<RevenueDayRow> _days = Array.Empty<RevenueDayRow>();
        private RevenueBreakdownQuery? _breakdown;
        private bool _hasRendered;

        public RevenueTrendCard()
            => InitializeComponent();

        /// <summary>언어를 바꾸면 단위 라벨과 툴팁의 날짜 표기를 새 로캘로 다시 건다.</summary>
        public void applyLanguage()
        {
            chart.applyLanguage();
            if (_hasRendered)
            {
                // This replays the cached inputs only, so new locale strings appear in the labels
                // and tooltips while the data stays the same.
                render(_from, _to, _days, _breakdown!);
            }
        }

        /// <summary>
        /// 받은 목록·기간으로 다시 그린다(데이터를 다시 조회하지 않는다).
        /// </summary>
        public void render(
            DateTime from, DateTime to,
            IReadOnlyList<RevenueDayRow> days,
            RevenueBreakdownQuery? breakdown)
        {
            _from = from;
            _to = to;
            _days = days;
            _breakdown = breakdown;
            _hasRendered = true;

            // 두 달 이내는 일, 그보다 길면 월로 묶는다
            var spansMonths = to > from.AddMonths(_dailyUnitMonths);
            lblUnit.Text = L.i[spansMonths ? "Revenue_TrendMonthly" : "Revenue_TrendDaily"];
            // The cutoff is strict. From Jan 1, a period ending Mar 1 equals from.AddMonths(2) and
            // stays daily, while one ending Mar 2 becomes monthly. Each month group is keyed to
            // its first day and sorted, and its bar value is the sum of that month's totals. The
            // daily branch keeps the input order.
            var points = spansMonths ?
                days.GroupBy(i => new DateTime(i.date.Year, i.date.Month, 1))
                    .OrderBy(g => g.Key)
                    .Select(g => new BarChartPoint
                    {
                        label = g.Key.ToString("yyyy.MM"),
                        tooltip = L.i.f("Revenue_TrendMonthTipFormat",
                            g.Key.Year, g.Key.Month, Money.format(g.Sum(i => i.totals.total))),
                        value = g.Sum(i => i.totals.total)
                    })
                    .ToList() :
                days.Select(i => new BarChartPoint
                {
                    label = i.date.ToString("MM.dd"),
                    tooltip = $"{i.date:yyyy-MM-dd} · {Money.format(i.totals.total)} ₫",
                    value = i.totals.total
                })
                .ToList();
            chart.setData(points);
        }

        /// <summary>새로고침 실패 등으로 데이터를 모른다 — 다음 render까지 빈 상태로 둔다.</summary>
        public void clear()
        {
            // With this flag reset, applyLanguage no longer redraws stale rows until the next
            // render.
            _hasRendered = false;
            _days = Array.Empty<RevenueDayRow>();
            _breakdown = null;
            chart.setData(null);
            lblUnit.Text = "";
        }

        private async void onBreakdownClick(object sender, RoutedEventArgs e)
        {
            // 경고창은 카드가 들어 있는 창을 부모로
            var owner = Window.GetWindow(this);
            // The query is copied before the await, so a render that replaces _breakdown while
            // loading does not change the query that is fetched or logged.
            var query = _breakdown;
            // Either an empty period or a missing query shows the empty-chart notice instead of
            // opening a window with no data.
            if (_days.Count == 0 || query == null)
            {
                Alert.info(owner, L.i["Chart_Empty"]);
                return;
            }
            RevenueBreakdownResult table;
            Dictionary<string, string> staffNames;
            try
            {
                // 판매 인원 목록·데이터 조회는 비동기로 (UI에서 DB 금지)
                (table, staffNames) = await Busy.runAsync(owner, L.i["Breakdown_Busy"], async () =>
                {
                    var (staff, names) = await StaffFilter.loadAsync("Sales");
                    // Only string values from the staff filter become account ids; OfType drops
                    // any null or non-string entries.
                    var accountIds = staff.Select(i => i.value).OfType<string>().ToList();
                    var rows = await RevenueBreakdown.getAsync(query, accountIds);
                    return (rows, names);
                });
            }
            catch (Exception ex)
            {
                // The log records the query filters, writing "all" where a filter is null, so a
                // failure can be matched to the screen's selection.
                wLogger.log(ex,
                    "[Sales] Failed to load the daily breakdown. " +
                    $"(from={query.from:yyyy-MM-dd} to={query.to:yyyy-MM-dd} " +
                    $"staff={query._counterAccountId ?? "all"} " +
                    $"members={query._accountIds?.Count.ToString() ?? "all"})");
                Alert.info(owner, L.i["Revenue_LoadFailed"]);
                return;
            }
            // The window is only built after a successful load, and it is owned by the card's
            // window so it stays modal over it.
            var window = new DailyBreakdownWindow(query, table, staffNames)
            {
                Owner = owner
            };
            window.ShowDialog();
        }
    }
}
