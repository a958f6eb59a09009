#nullable enable

using Lanrenor;

namespace BelvoVex.Utils;

/// <summary>
/// Builders for the mobile report endpoints that sit beside the sales report (visits and
/// utilization): they stamp the shared period header onto the totals.
/// </summary>
public static class MobileStatsReport
{
    public static async Task<MobileAppVisits> buildVisitsAsync(MobileSalesReport.Range range, DateTime now)
    {
        // Visits and utilization take the inclusive dates, not the start/end instants.
        var totals = await Visits.getAsync(range.from, range.to);
        // Math.Round rounds midpoints to even by default, so an average of 2.5 becomes 2.
        return MobileSalesReport.stamp(new MobileAppVisits
        {
            visitors = totals.visitors,
            visits = totals.visits,
            revisitors = totals.revisitors,
            avgDailyMinutes = (long)Math.Round(totals.avgDailyMinutes),
            avgDailyAmount = (long)Math.Round(totals.avgDailyAmount),
        }, range, now);
    }

    public static async Task<MobileAppUtilization> buildUtilizationAsync(MobileSalesReport.Range range, DateTime now)
    {
        var totals = await Utilization.getAsync(range.from, range.to);
        return MobileSalesReport.stamp(new MobileAppUtilization
        {
            seats = totals.seats,
            usedPoints = totals.usedPoints.ToList(),
            observedDays = totals.observedDays.ToList(),
        }, range, now);
    }
}
