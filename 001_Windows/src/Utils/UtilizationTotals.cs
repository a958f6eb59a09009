/*
 * Holds 24 hour-of-day buckets of used points and observed days, plus a seat count, and turns them
 * into percentage rates and averages, returning 0 for hours never observed.
 */
using System.Linq;

namespace BelvoVex.Utils;

/// <summary>
/// 시간대(0~23시)별 이용 포인트와 관측일 수. 이용률은 좌석 수 × 관측일 수 대비 이용 포인트다.
/// </summary>
public class UtilizationTotals
{
    public const int hours = 24;

    public int seats { get; init; }
    public long[] usedPoints { get; init; } = new long[hours];
    public int[] observedDays { get; init; } = new int[hours];

    public bool hasRecord => observedDays.Any(i => i > 0);

    public bool isObserved(int hour)
    {
        return observedDays[hour] > 0;
    }

    public double getRate(int hour)
    {
        if (!isObserved(hour) || seats == 0) return 0;
        // For example, 30 points with 10 seats over 5 days gives 30 × 100 / 50 = 60%.
        return usedPoints[hour] * 100.0 / ((double)seats * observedDays[hour]);
    }

    public double getAverageUsed(int hour)
    {
        if (!isObserved(hour)) return 0;
        return (double)usedPoints[hour] / observedDays[hour];
    }

    public double averageRate
    {
        get
        {
            List<int> observed = Enumerable.Range(0, hours).Where(isObserved).ToList();
            // Averages only observed hours, so unobserved hours do not pull the rate down.
            return observed.Count == 0 ? 0 : observed.Average(getRate);
        }
    }
}
