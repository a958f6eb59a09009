/*
 * Computes seat utilization for each hour of the day over an inclusive range of local dates.
 * Closed sessions are counted inside MongoDB by expanding each one into local hour indexes and
 * grouping them. Live sessions are added in memory using the same index rule. Each index's count
 * is then capped at the current seat count and folded into 24 hour-of-day buckets. Observed days
 * count how many of those hours have already started, beginning from the later of the range start
 * and the first session's day. The four queries run concurrently.
 */
using BelvoVex.Models;
using norveRio;
using MongoDB.Bson;
using MongoDB.Driver;

namespace BelvoVex.Utils;

/// <summary>
/// 시간대별 좌석 이용률을 계산한다.
///
/// 1포인트는 한 세션이 한 시간 구간에 걸친 것이다. 닫힌 세션은 DB 집계로, 진행 중인 세션은
/// 현재 시각까지 더한다. 계정이 있는 세션만 센다. 시간대별 포인트는 현재 좌석 수를 넘지 않게 자르고,
/// 첫 세션 날짜 이후 지나간 시간대만 관측일로 센다.
/// </summary>
public static class Utilization
{
    /// <summary>
    /// Local midnight on the epoch day; index n stands for the local hour boundary n hours after
    /// this.
    /// </summary>
    private static readonly DateTime _localEpoch = new DateTime(1970, 1, 1);

    public static async Task<UtilizationTotals> getAsync(DateTime from, DateTime to)
    {
        // The range runs from the local midnight of from up to the midnight after to, so from
        // equal to to covers one full day.
        DateTime fromUtc = from.Date.ToUniversalTime();
        DateTime toUtc = to.Date.AddDays(1).ToUniversalTime();
        DateTime nowUtc = DateTime.UtcNow;
        // Added to UTC milliseconds so that indexes count local hours rather than UTC hours.
        long offsetMs = Ledger.localOffsetMs();

        Task<Dictionary<long, int>> closedTask = getClosedPointsAsync(fromUtc, toUtc, nowUtc, offsetMs);
        Task<List<Session>> liveTask = Session.getLiveList();
        Task<long> seatsTask = ClientLocal.count();
        Task<DateTime?> firstDayTask = Session.getFirstStartedDate();

        await Task.WhenAll(closedTask, liveTask, seatsTask, firstDayTask);

        Dictionary<long, int> points = closedTask.Result;
        foreach (Session live in liveTask.Result)
        {
            if (string.IsNullOrEmpty(live._accountId)) continue;
            // Clipped the same way as the database query: no earlier than the range start and no
            // later than the earlier of the range end and now. Sessions without an account are
            // skipped, as the database filter skips them too.
            addPoints(points, max(live.startedAtUtc, fromUtc), min(toUtc, nowUtc), offsetMs);
        }

        int seats = (int)seatsTask.Result;
        DateTime now = DateTime.Now;
        // When there are no sessions at all, counting starts today.
        DateTime firstDay = firstDayTask.Result ?? DateTime.Today;
        DateTime countFrom = from.Date > firstDay ? from.Date : firstDay;

        int[] observed = new int[UtilizationTotals.hours];
        for (DateTime day = countFrom; day <= to.Date; day = day.AddDays(1))
        {
            for (int hour = 0; hour < UtilizationTotals.hours; hour++)
            {
                // An hour counts once its start has passed. At 14:30 today, hours 0 through 14 of
                // today are counted and 15 through 23 are not.
                if (day.AddHours(hour) <= now) observed[hour]++;
            }
        }

        long[] used = new long[UtilizationTotals.hours];
        // Because the epoch is a local midnight, idx % 24 is the local hour of day of boundary
        // idx.
        foreach ((long idx, int count) in points)
        {
            DateTime start = _localEpoch.AddHours(idx);
            // Drops boundaries before the first counted day, and any that fall after now.
            if (start.Date < countFrom || start > now) continue;

            // Each boundary adds at most the seat count; for example, 12 sessions with 10 seats
            // add 10.
            used[idx % UtilizationTotals.hours] += Math.Min(count, seats);
        }

        return new UtilizationTotals { seats = seats, usedPoints = used, observedDays = observed };
    }

    private static async Task<Dictionary<long, int>> getClosedPointsAsync(DateTime fromUtc, DateTime toUtc,
        DateTime nowUtc, long offsetMs)
    {
        // Closed sessions that have an account and overlap the range, closing after its start and
        // starting before its end.
        FilterDefinition<Session> closedFilter = wCollectionBase2<Session>.F.Eq(i => i.state, (int)Lanrenor.SessionState.Closed)
            & wCollectionBase2<Session>.F.Ne(i => i._accountId, null)
            & wCollectionBase2<Session>.F.Gt(i => i.closedAtUtc, fromUtc)
            & wCollectionBase2<Session>.F.Lt(i => i.startedAtUtc, toUtc);

        BsonDocument startExpr = new BsonDocument("$max", new BsonArray { "$startedAtUtc", fromUtc });
        BsonDocument endExpr = new BsonDocument("$min", new BsonArray { "$closedAtUtc", toUtc, nowUtc });

        // $range over [ceil(start), ceil(end)) lists the boundaries the session spans; Unwind
        // gives one row per boundary and Group counts sessions per boundary.
        BsonDocument hourExpr = new BsonDocument("h", new BsonDocument("$range", new BsonArray
        {
            buildHourCeiling(startExpr, offsetMs),
            buildHourCeiling(endExpr, offsetMs),
        }));

        List<BsonDocument> rows = await wCollectionBase2<Session>.C.Aggregate()
            .Match(closedFilter)
            .Project<BsonDocument>(hourExpr)
            .Unwind("h")
            .Group(new BsonDocument { { "_id", "$h" }, { "n", new BsonDocument("$sum", 1) } })
            .ToListAsync();

        Dictionary<long, int> result = new Dictionary<long, int>(rows.Count);
        foreach (BsonDocument row in rows) result[row["_id"].ToInt64()] = row["n"].ToInt32();

        return result;
    }

    /// <summary>
    /// Server-side twin of hourCeiling: it adds the offset to the epoch milliseconds, divides by an
    /// hour, and takes the ceiling as an int.
    /// </summary>
    private static BsonDocument buildHourCeiling(BsonValue utc, long offsetMs)
    {
        BsonArray ms = new BsonArray
        {
            new BsonDocument("$add", new BsonArray { new BsonDocument("$toLong", utc), offsetMs }),
        };
        ms.Add(_hourMs);

        return new BsonDocument("$toInt", new BsonDocument("$ceil", new BsonDocument("$divide", ms)));
    }

    private static void addPoints(Dictionary<long, int> points, DateTime startUtc, DateTime endUtc, long offsetMs)
    {
        long begin = hourCeiling(startUtc, offsetMs);
        long end = hourCeiling(endUtc, offsetMs);
        // A session from 13:20 to 15:10 local gives begin 14 and end 16, so boundaries 14:00 and
        // 15:00 count; one from 13:20 to 13:50 crosses no boundary and adds nothing.
        for (long hour = begin; hour < end; hour++)
        {
            points[hour] = points.GetValueOrDefault(hour) + 1;
        }
    }

    /// <summary>
    /// 3,600,000 ms.
    /// </summary>
    private const long _hourMs = (long)TimeSpan.TicksPerHour / TimeSpan.TicksPerMillisecond;

    private static long hourCeiling(DateTime utc, long offsetMs)
    {
        long ms = (utc - DateTime.UnixEpoch).Ticks / TimeSpan.TicksPerMillisecond + offsetMs;
        // Integer ceiling: exactly 3,600,000 ms gives 1, while 3,600,001 gives 2.
        return (ms + _hourMs - 1) / _hourMs;
    }

    private static DateTime max(DateTime a, DateTime b) => a > b ? a : b;
    private static DateTime min(DateTime a, DateTime b) => a < b ? a : b;
}
