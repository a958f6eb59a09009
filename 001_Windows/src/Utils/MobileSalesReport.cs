#nullable enable

using Lanrenor;

namespace BelvoVex.Utils;

/// <summary>
/// Builder for the mobile app's sales report: resolves a date period with its comparison baseline
/// and fills the report from the ledger, staff and ranking queries.
/// </summary>
public static class MobileSalesReport
{
    /// <summary>The resolved report range. baseStart/baseEnd are null when compare is off.</summary>
    public readonly record struct Range(
        DateTime from, DateTime to,
        DateTime start, DateTime end,
        DateTime? baseStart, DateTime? baseEnd
    );

    /// <summary>
    /// Resolves the range for a period. Each preset period also gets the preceding period of the
    /// same length as its baseline; a custom range gets none and is null when it is invalid or
    /// ends after today.
    /// </summary>
    public static Range? resolve(MobileAppSalesPeriod period, int from, int to, DateTime now)
    {
        // from/to are the inclusive calendar days that the ranking and stats queries use.
        // start/end are the instants for the ledger, with end exclusive.
        var today = now.Date;
        var thisMonth = new DateTime(today.Year, today.Month, 1);
        switch (period)
        {
            // Today compares against yesterday up to the same time of day, so a partial day is set
            // against a partial day.
            case MobileAppSalesPeriod.Today: return new(today, today, today, now, today.AddDays(-1), now.AddDays(-1));
            case MobileAppSalesPeriod.Yesterday:
                {
                    var yesterday = today.AddDays(-1);
                    // A finished day ends at today's midnight, not at now.
                    return new(yesterday, yesterday, yesterday, today, yesterday.AddDays(-1), yesterday);
                }
            case MobileAppSalesPeriod.Last7Days:
                {
                    // Seven calendar days including today; the baseline is the same window one
                    // week earlier.
                    var start = today.AddDays(-6);
                    return new(start, today, start, now, start.AddDays(-7), now.AddDays(-7));
                }
            case MobileAppSalesPeriod.ThisMonth:
                {
                    var lastStart = thisMonth.AddMonths(-1);
                    // The baseline runs for the same elapsed time, counted from the first day of
                    // last month.
                    var partialEnd = lastStart + (now - thisMonth);
                    // A shorter last month would push the baseline into this month. On March 31 at
                    // 10:00, 30 days 10 hours after February 1 lands past March 1, so the baseline
                    // ends at March 1.
                    if (partialEnd > thisMonth) partialEnd = thisMonth;
                    return new(thisMonth, today, thisMonth, now, lastStart, partialEnd);
                }
            case MobileAppSalesPeriod.LastMonth:
                {
                    var from1 = thisMonth.AddMonths(-1);
                    // to is the last day of last month, while end is this month's first midnight,
                    // exclusive.
                    return new(from1, thisMonth.AddDays(-1), from1, thisMonth, from1.AddMonths(-1), from1);
                }
            case MobileAppSalesPeriod.Custom:
                if (!MobileRelay.isValidCustomRange(from, to)) return null;
                // isValidCustomRange has already accepted both values, so the parse results go
                // unchecked.
                MobileRelay.tryParseDateInt(from, out var customFrom);
                MobileRelay.tryParseDateInt(to, out var customTo);
                if (customTo > today) return null;
                var nextDay = customTo.AddDays(1);
                // end is the midnight after the last day, or now when the range ends today. Custom
                // ranges carry no baseline.
                return new(customFrom, customTo, customFrom, nextDay < now ? nextDay : now, null, null);
            default: return null;
        }
    }

    /// <summary>
    /// Runs the source queries in parallel and folds them into the mobile sales report: totals,
    /// baseline totals, per-staff rows, pay-method sums and the top rankings.
    /// </summary>
    public static async Task<MobileAppSales> buildAsync(Range range, DateTime now)
    {
        var rowsTask = BelvoVex.Models.Ledger.getSummaryByDay(Revenue.buildBetweenFilter(range.start.ToUniversalTime(), range.end.ToUniversalTime()), true);
        // Without a baseline, a finished null task takes its place so WhenAll can take all six
        // tasks.
        var baselineTask = range.baseStart.HasValue && range.baseEnd.HasValue ? Revenue.getBetweenAsync(range.baseStart.Value.ToUniversalTime(), range.baseEnd.Value.ToUniversalTime()) : Task.FromResult<RevenueTotals?>(null);
        var staffTask = StaffFilter.loadAsync("Sales");
        // Rankings take the inclusive dates, not the start/end instants.
        var rankQuery = new SalesRankQuery(range.from, range.to, null, null, now.ToUniversalTime());
        var productRankTask = SalesRanking.getProductsAsync(rankQuery, SalesRanking.limit);
        var chargeRankTask = SalesRanking.getChargesAsync(rankQuery, SalesRanking.limit);
        var comboRankTask = SalesRanking.getCombosAsync(rankQuery, SalesRanking.limit);
        // Every .Result below reads a completed task. Any failed query makes WhenAll throw.
        await Task.WhenAll(rowsTask, baselineTask, staffTask, productRankTask, chargeRankTask, comboRankTask);
        var rows = rowsTask.Result;
        var totals = Revenue.fold(rows);
        var baseline = range.baseStart.HasValue ? baselineTask.Result : null;
        var (staffItems, staffNames) = staffTask.Result;
        var report = new MobileAppSales
        {
            total = toDto(totals),
            baseline = baseline == null ? null : toDto(baseline),
            staffs = buildStaffs(rows, staffItems, staffNames),
            methods = toMethods(totals),
            ranks = toRanks(productRankTask.Result, chargeRankTask.Result, comboRankTask.Result),
        };
        return stamp(report, range, now);
    }

    /// <summary>Stamps the period header every mobile report carries (shared by sales and visits).</summary>
    public static T stamp<T>(T report, Range range, DateTime now) where T : MobileAppPeriodReport
    {
        report.from = MobileRelay.toDateInt(range.from);
        report.to = MobileRelay.toDateInt(range.to);
        report.today = MobileRelay.toDateInt(now.Date);
        report.asOfMs = new DateTimeOffset(now).ToUnixTimeMilliseconds();
        // The offset is the local zone's offset at now, so it follows daylight saving.
        report.utcOffsetMin = (int)TimeZoneInfo.Local.GetUtcOffset(now).TotalMinutes;
        return report;
    }

    /// <summary>
    /// Groups the revenue rows by staff: staff in the staff filter's order first, then staff ids
    /// the filter does not list, then the rows without a staff, ties broken by id.
    /// </summary>
    private static List<MobileAppSalesStaff> buildStaffs(List<BelvoVex.Models.LedgerDatedSummary> rows, List<NamedFilterItem> staffItems, Dictionary<string, string> names)
    {
        // Each id gets the position of its first occurrence, compared case-insensitively; later
        // duplicates and null values add no slot.
        var order = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in staffItems)
            if (item.value != null) order.TryAdd(item.value, order.Count);
        // Rows without a counter account share the empty key and sort last. Unlisted ids sort
        // after listed ones and all get 0 from GetValueOrDefault, so only the id orders them.
        var groups = rows
            .Where(r => Revenue.isRevenueMethod(r.method))
            .GroupBy(r => r._counterAccountId ?? "", StringComparer.OrdinalIgnoreCase)
            .OrderBy(g => g.Key.Length == 0 ? 2 : !order.ContainsKey(g.Key) ? 1 : 0)
            .ThenBy(g => order.GetValueOrDefault(g.Key))
            .ThenBy(g => g.Key, StringComparer.OrdinalIgnoreCase);
        var staffs = new List<MobileAppSalesStaff>();
        foreach (var group in groups)
        {
            var staffTotals = Revenue.fold(group);
            // Grouping ignores case, so the id keeps the casing of the group's first row. The
            // empty key becomes a null staffId.
            string? key = group.Key.Length == 0 ? null : group.First()._counterAccountId;
            staffs.Add(new MobileAppSalesStaff
            {
                staffId = key,
                name = key != null && names.TryGetValue(key, out var name) ? name : null,
                pc = staffTotals.pc,
                product = staffTotals.product,
            });
        }
        return staffs;
    }

    private static Lanrenor.MobileAppSalesTotals toDto(RevenueTotals totals)
    {
        return new Lanrenor.MobileAppSalesTotals
        {
            pc = totals.pc,
            product = totals.product,
        };
    }

    /// <summary>Cash, card and bank sums with their counts, plus the given-back amounts.</summary>
    private static Lanrenor.MobileAppSalesMethods toMethods(RevenueTotals totals)
    {
        return new Lanrenor.MobileAppSalesMethods
        {
            cash = totals.getAmount(PayMethod.Cash),
            cashCount = totals.getCount(PayMethod.Cash),
            card = totals.getAmount(PayMethod.Card),
            cardCount = totals.getCount(PayMethod.Card),
            bank = totals.getAmount(PayMethod.Bank),
            bankCount = totals.getCount(PayMethod.Bank),
            givenBack = totals.givenBack,
            givenBackCount = totals.givenBackCount,
        };
    }

    /// <summary>Maps the product, charge and combo rankings onto the shared rank row.</summary>
    private static Lanrenor.MobileAppSalesRanks toRanks(List<BelvoVex.Models.ProductSaleRank> products, List<BelvoVex.Models.ChargeAmountRank> charges, List<BelvoVex.Models.ComboSaleRank> combos)
    {
        // Charge rows have no name and a single unit amount, which fills both min and max price.
        return new Lanrenor.MobileAppSalesRanks
        {
            products = products.Select(r => new Lanrenor.MobileAppSalesRankRow
            {
                name = r.name,
                quantity = r.quantity,
                amount = r.amount,
                minPrice = r.minUnitPrice,
                maxPrice = r.maxUnitPrice,
            }).ToList(),
            charges = charges.Select(r => new Lanrenor.MobileAppSalesRankRow
            {
                quantity = r.count,
                amount = r.total,
                minPrice = r.unitAmount,
                maxPrice = r.unitAmount,
            }).ToList(),
            combos = combos.Select(r => new Lanrenor.MobileAppSalesRankRow
            {
                name = r.comboName,
                quantity = r.count,
                amount = r.amount,
                minPrice = r.minPrice,
                maxPrice = r.maxPrice,
            }).ToList(),
        };
    }
}
