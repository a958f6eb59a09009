/*
 * Turns ledger summary rows into revenue totals and defines the shapes a revenue report displays.
 * Revenue.fold is the one reduction: each query method fetches summary rows from Ledger under a
 * date filter and folds them into a RevenueTotals. That object holds pc and product sums,
 * per-payment-method amounts and counts, and given-back sums. getPeriodAsync adds a per-day series
 * padded to every calendar day and a baseline from the previous month or year, both cut off at the
 * moment of the call. The breakdown classes hold a group-by-method grid of amounts per day, per
 * staff account and overall.
 */
using Lanrenor;
using BelvoVex.Models;
using MongoDB.Driver;
using norveRio;

namespace BelvoVex.Utils
{
    public class RevenueTotals
    {
        public long pc { get; set; }
        public long product { get; set; }
        public long givenBack { get; set; }
        public int givenBackCount { get; set; }

        /// <summary>
        /// The total is pc plus product only; givenBack is kept as a separate figure.
        /// </summary>
        public long total => pc + product;
        /// <summary>
        /// A method with no rows reads as 0 rather than throwing, and fold relies on this for the
        /// first addition per method.
        /// </summary>
        public long getAmount(PayMethod method) => amountByMethod.GetValueOrDefault((int) method, 0);
        public int getCount(PayMethod method) => countByMethod.GetValueOrDefault((int) method, 0);

        /// <summary>
        /// Keyed by the integer value of PayMethod, so rows, whose method is an int, index it
        /// directly.
        /// </summary>
        public Dictionary<int, long> amountByMethod { get; } = [];
        public Dictionary<int, int> countByMethod { get; } = [];
        /// <summary>
        /// Gives the percentage of total: a value of 250 with a total of 1000 gives 25.0, and a
        /// zero total gives 0 instead of dividing by zero.
        /// </summary>
        public double getShare(long value) => (total != 0) ? (value * 100.0 / total) : 0;
    }

    public static class Revenue
    {
        public static RevenueTotals fold(IEnumerable<LedgerSummary> rows)
        {
            // Rows whose method is not selectable as a real payment are dropped first, so they
            // count in none of the sums below.
            var realRows = rows.Where(i => isRevenueMethod(i.method)).ToList();
            var folded = new RevenueTotals
            {
                pc = sumOf(realRows, Ledger.pcRevenueTypes),
                product = sumOf(realRows, Ledger.productRevenueTypes),
            };

            foreach (var i in realRows)
            {
                // Each row adds to its method's running amount and count, starting from 0 the
                // first time a method appears; two cash rows of 300 and 200 leave 500.
                folded.amountByMethod[i.method] = folded.getAmount((PayMethod) i.method) + i.getCashFlow();
                folded.countByMethod[i.method] = folded.getCount((PayMethod) i.method) + i.count;

                // Given-back rows still count toward their method above; they are also summed here
                // on their own.
                if (Ledger.givenBackTypes.Contains(i.type))
                {
                    folded.givenBack += i.getCashFlow();
                    folded.givenBackCount += i.count;
                }
            }
            return folded;
        }

        public static bool isRevenueMethod(int method) => PayMethods.isSelectable((PayMethod) method, false);

        // 실 결제 수단의 표출 순서 : 현금 > 카드 > 계좌이체. 알려진 순서 외 항목은 뒤로 밀린다.
        private static readonly int[] _methodOrder = [(int) PayMethod.Cash, (int) PayMethod.Card, (int) PayMethod.Bank];
        /// <summary>
        /// Built once when the type loads. Cash, Card and Bank come first in that order, and any
        /// other real method sorts after them. OrderBy is stable, so those other methods keep their
        /// original relative order.
        /// </summary>
        public static readonly IReadOnlyList<int> methodsInOrder = PayMethods.realMethods.OrderBy(getMethodOrder).ToArray();

        private static int getMethodOrder(int method)
        {
            var idx = Array.IndexOf(_methodOrder, method);
            return (idx >= 0) ? idx : int.MaxValue;
        }

        /// <summary>
        /// Sums the cash flow of rows whose type is in the given list; an empty list gives 0.
        /// </summary>
        private static long sumOf(List<LedgerSummary> rows, int[] types)
        => rows.Where(i => types.Contains(i.type)).Sum(i => i.getCashFlow());

        public static async Task<RevenueTotals> getAsync(DateTime from, DateTime to)
        => fold(await Ledger.getSummary(Ledger.buildFilter(null, from, to, Ledger.cashFlowTypes, null)));

        /// <summary>
        /// Passes the same date as both ends and leaves Ledger.buildFilter to decide how a single
        /// day is covered.
        /// </summary>
        public static Task<RevenueTotals> getAsync(DateTime date) => getAsync(date, date);

        // 로컬/UTC 무관 : 호출자가 넘긴 UTC 구간 그대로 집계한다. 구간만 받는 getAsync는 로컬 날짜 전용이고, UTC 구간은 이 함수를 쓴다.
        public static async Task<RevenueTotals> getBetweenAsync(DateTime fromUtc, DateTime toUtc)
        => fold(await Ledger.getSummary(buildBetweenFilter(fromUtc, toUtc)));

        // 다른 집계가 같은 구간 조건을 재사용할 수 있다.
        public static FilterDefinition<Ledger> buildBetweenFilter(DateTime fromUtc, DateTime toUtc)
        => Ledger.F.Gte(i => i.recordDate, fromUtc) &
           Ledger.F.Lt(i => i.recordDate, toUtc) &
           Ledger.F.In(i => i.type, Ledger.cashFlowTypes);

        // - asOfUtc : 기준 시점. 구간은 '날짜 경계'(from.Date ~ to.Date까지)라서 오늘이 구간 안에 있으면 미완료 날까지 합계에 섞인다. 기준 시점 이전 기록만 집계해 보는 시점이 달라도 과거 구간 수치가 튀지 않게 하고, 화면 안내(as-of)에도 시각을 노출한다.
        public static async Task<RevenuePeriod> getPeriodAsync(DateTime from, DateTime to, PeriodMode mode, IEnumerable<string>? _accountIds = null, string? _counterAccountId = null)
        {
            // This time is taken once and used both in the filter and in the result, so the
            // reported as-of time is exactly the cutoff that was applied.
            var asOfUtc = DateTime.UtcNow;
            // 한 필터 — totals/days가 같은 조건을 공유한다.
            var filter = Ledger.buildFilter(_accountIds, from, to, Ledger.cashFlowTypes, _counterAccountId)
                       & Ledger.F.Lt(i => i.recordDate, asOfUtc);

            // 구간 전체 합계는 일별 집계에서 같이 얻는다.
            var rowsTask = Ledger.getSummaryByDay(filter);
            // Both tasks are started before any await, so the day query and the baseline query run
            // concurrently.
            var baselineTask = getBaselineAsync(from, to, mode, _accountIds, _counterAccountId); // 커스텀은 null

            // If either query fails, WhenAll rethrows and no partial period is returned. Once it
            // completes, reading Result below does not block.
            await Task.WhenAll(rowsTask, baselineTask);
            var rows = rowsTask.Result;
            // Each day's rows fold separately into that day's totals.
            var foldByDay = rows.GroupBy(i => i.date).ToDictionary(g => g.Key, g => fold(g));

            // 빠진 날도 0으로 채워 차트 x축이 비지 않게 한다.
            var days = new List<RevenueDayRow>();
            // Walks every calendar day, including both ends. A three-day range with data only on
            // the middle day still gives three rows, with the outer two empty. If to is before
            // from, the list stays empty.
            for (var d = from.Date; d <= to.Date; d = d.AddDays(1))
            {
                days.Add(new RevenueDayRow
                {
                    date = d,
                    totals = foldByDay.GetValueOrDefault(d) ?? new RevenueTotals(),
                });
            }

            return new RevenuePeriod
            {
                totals = fold(rows),
                baseline = baselineTask.Result,
                days = days,
                asOfUtc = asOfUtc,
            };
        }

        // 전월·전년 동기간 합계 : 기간 길이를 유지해 한 달·1년 전으로 민 구간. Custom은 이전 구간이 없어 null.
        private static async Task<RevenueTotals?> getBaselineAsync(DateTime from, DateTime to, PeriodMode mode, IEnumerable<string>? _accountIds, string? _counterAccountId)
        {
            if (mode == PeriodMode.Custom) return null;

            // Year shifts by one year; every other non-Custom mode shifts by one month. AddMonths
            // clamps to the target month's last day, so a range starting on the 31st can start on
            // the 30th or earlier in a shorter month.
            var (baseFrom, baseTo) = (mode == PeriodMode.Year)
                                     ? (from.AddYears(-1), to.AddYears(-1))
                                     : (from.AddMonths(-1), to.AddMonths(-1));
            var nowUtc = DateTime.UtcNow;
            // The cutoff moves back by the same step, so the baseline counts only records made up
            // to the equivalent point one period earlier. This keeps a partly finished current
            // period comparable.
            var baseAsOfUtc = (mode == PeriodMode.Year) ? nowUtc.AddYears(-1) : nowUtc.AddMonths(-1);
            var rows = await Ledger.getSummary(Ledger.buildFilter(_accountIds, baseFrom, baseTo, Ledger.cashFlowTypes, _counterAccountId)
                                               & Ledger.F.Lt(i => i.recordDate, baseAsOfUtc));
            return fold(rows);
        }

        /// <summary>
        /// Returns a localization key, not text; Custom and any other mode without a baseline give
        /// null.
        /// </summary>
        public static string? getBaselineLabel(PeriodMode mode) => mode switch
        {
            PeriodMode.Month => "Revenue_BaselineMonth",
            PeriodMode.Year => "Revenue_BaselineYear",
            _ => null
        };
    }

    public class RevenueDayRow
    {
        public DateTime date { get; init; }
        public RevenueTotals totals { get; init; } = new();
    }

    public class RevenuePeriod
    {
        public RevenueTotals totals { get; init; } = new();
        public List<RevenueDayRow> days { get; init; } = [];
        public RevenueTotals? baseline { get; init; }

        // 집계 기준 시점(UTC) : 구간 끝이 오늘이어도 오늘 미완료 기록은 제외하고 집계하므로, 수치가 어느 시점 기준인지 안내하는 데 쓴다.
        public DateTime asOfUtc { get; init; }
    }

    /// <summary>
    /// Carries the range, the optional account and counter-account filters and the as-of cutoff
    /// together as one value.
    /// </summary>
    public sealed record RevenueBreakdownQuery(DateTime from, DateTime to, IReadOnlyList<string>? _accountIds, string? _counterAccountId, DateTime asOfUtc);

    // 분류별 그룹 : PC요금·카테고리·기타상품.
    public sealed class BreakdownGroup
    {
        public BreakdownGroupKind kind { get; init; }
        public string categoryName { get; init; } = "";
        public string? _categoryId { get; init; } // kind = Category일 때만
        /// <summary>
        /// Pc and Side use fixed localized labels, Category shows its own name, and any other kind
        /// falls back to the uncategorized label.
        /// </summary>
        public string getLabel() => kind switch
        {
            BreakdownGroupKind.Pc => L.i["Revenue_Pc"],
            BreakdownGroupKind.Category => categoryName,
            BreakdownGroupKind.Side => L.i["Breakdown_Side"],
            _ => L.i["Breakdown_Uncategorized"],
        };
    }

    // 그룹(행) × 수단(열) 격자 — 평면 2차원 배열로 받는다.
    // 0은 초기화 값이라 별도 비우기(clear) 함수는 없다.
    public sealed class BreakdownAmounts
    {
        private readonly long[,] _cells;

        /// <summary>
        /// Rows are groups and columns are payment methods; every cell starts at 0.
        /// </summary>
        public BreakdownAmounts(int groupCount, int methodCount) => _cells = new long[groupCount, methodCount];

        public int groupCount => _cells.GetLength(0);
        public int methodCount => _cells.GetLength(1);

        public long get(int group, int method) => _cells[group, method];
        /// <summary>
        /// Accumulates rather than sets, so repeated calls for the same cell add up.
        /// </summary>
        public void add(int group, int method, long amount) => _cells[group, method] += amount;

        /// <summary>
        /// Loops over this grid's own dimensions, so other must have at least as many groups and
        /// methods.
        /// </summary>
        public void addAll(BreakdownAmounts other)
        {
        for (int ri = 0; ri < groupCount; ri++)
            for (int mi = 0; mi < methodCount; mi++)
                _cells[ri, mi] += other._cells[ri, mi];
        }

        /// <summary>
        /// Sums one column across all groups: groups holding 100 and 50 for a method give 150.
        /// </summary>
        public long getMethodSum(int method)
        {
            long sum = 0;
            for (int ri = 0; ri < groupCount; ri++) sum += _cells[ri, method];
            return sum;
        }

        /// <summary>
        /// Sums every cell, whatever its group or method.
        /// </summary>
        public long getTotal()
        {
            long sum = 0;
            foreach (var v in _cells) sum += v;
            return sum;
        }
    }

    // 일별 표의 직원 하위행.
    public sealed class BreakdownStaffRow
    {
        public string? _counterAccountId { get; init; } // null = 직원 기록(계좌) 없음
        /// <summary>
        /// Declared with default!, so whoever creates the row must set amounts.
        /// </summary>
        public BreakdownAmounts amounts { get; init; } = default!;
    }

    // 일별 표 블록.
    public sealed class BreakdownDay
    {
        public DateTime date { get; init; }
        /// <summary>
        /// Declared with default!, so whoever creates the day must set sum.
        /// </summary>
        public BreakdownAmounts sum { get; init; } = default!;
        public List<BreakdownStaffRow> staffRows { get; init; } = [];
    }

    public sealed class RevenueBreakdownResult
    {
        public bool isSingleStaff { get; init; }
        public List<int> methods { get; init; } = []; // 실 결제 수단
        public List<BreakdownGroup> groups { get; init; } = [];
        public BreakdownAmounts grand { get; init; } = default!; // 그룹(행)×수단(열) 격자
        public List<BreakdownDay> days { get; init; } = [];
        public List<BreakdownStaffRow> staffTotals { get; init; } = [];
    }
}
