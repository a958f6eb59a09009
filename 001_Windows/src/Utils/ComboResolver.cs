using Lanrenor;
using BelvoVex.Models;

namespace BelvoVex.Utils;

public class ComboResolution
{
    public bool hasCombo => this.ticket != null;
    public bool hasSwitch => this.switchUtc != default;

    public ComboTicket? ticket;
    public long rate;
    public DateTime switchUtc; // first billed instant after expiry (UTC)
    public long switchRate;
}

// The best combo for the seat group whose window contains atUtc.
public static class ComboResolver
{
    public static ComboResolution resolve(IEnumerable<ComboTicket> tickets, string seatGroupId, long seatRate, DateTime atUtc)
    {
        // Windows are matched in local time.
        var atLocal = DateTime.SpecifyKind(atUtc, DateTimeKind.Utc).ToLocalTime();
        ComboTicket? best = null;
        var bestStartUtc = default(DateTime);
        var todayMinute = default(DateTime);
        foreach (var t in tickets)
        {
            if (!t.isUsableAt(atUtc) || !t.hasSeatGroup(seatGroupId)) continue;
            // Only the first usable matching ticket in enumeration order is taken. Later matches
            // are skipped, so the caller's ordering decides which combo wins.
            if (best == null && tryMatchNow(t, atUtc, atLocal, out var startUtc))
            {
                best = t;
                bestStartUtc = startUtc;
            }
            else if (best == null)
            {
                // While nothing matches, keep the earliest upcoming window start. That is where
                // the seat rate gives way to a combo (switchRate 0).
                var next = getNextStartUtc(t, atLocal);
                if (next.HasValue && (todayMinute == default || next.Value < todayMinute)) todayMinute = next.Value;
            }
        }

        if (best == null)
            return new ComboResolution
            {
                rate = seatRate,
                switchUtc = truncateToMs(todayMinute),
                switchRate = 0,
            };

        // Duration switch happens at expiry; window combo at the end of the current window.
        var switchUtc = best.getType() == ComboType.Duration ? atUtc.AddMinutes(best.remainMinutes) : bestStartUtc;
        return new ComboResolution
        {
            ticket = best,
            rate = 0,
            switchUtc = truncateToMs(switchUtc),
            switchRate = seatRate,
        };
    }

    // Bills use epoch milliseconds; keep switchUtc on that grid so expiry math matches.
    static DateTime truncateToMs(DateTime value) =>
        value == default ? default : Billing.fromEpochMs(Billing.toEpochMs(value));

    readonly record struct Occurrence(DateTime startLocal, DateTime endLocal);

    static bool tryMatchNow(ComboTicket ticket, DateTime atUtc, DateTime atLocal, out DateTime endUtc)
    {
        endUtc = default;
        if (ticket.isAllDay()) return true;
        var occ = getOccurrenceAt(ticket.fromMinute, ticket.toMinute, atLocal);
        if (occ == null) return false;
        // Do not match a window that starts at or after validUntil.
        if (occ.Value.startLocal.ToUniversalTime() >= ticket.validUntilUtc) return false;
        endUtc = occ.Value.endLocal.ToUniversalTime();
        return true;
    }

    // The from..to window (wrapping midnight) whose local span contains atLocal, or null.
    static Occurrence? getOccurrenceAt(int fromMinute, int toMinute, DateTime atLocal)
    {
        var midnight = atLocal.Date;                 // DateTimeKind.Local
        var minute = (int)(atLocal - midnight).TotalMinutes;
        if (fromMinute < toMinute)                   // same-day window
        {
            // The end minute is exclusive.
            if (minute < fromMinute || minute >= toMinute) return null;
            return new Occurrence(midnight.AddMinutes(fromMinute), midnight.AddMinutes(toMinute));
        }
        // For example, 1320..360: at 23:00 the span is today 22:00 to tomorrow 06:00; at 02:00 it
        // is yesterday 22:00 to today 06:00.
        if (minute >= fromMinute)                    // wrap: in today's fromMinute side
            return new Occurrence(midnight.AddMinutes(fromMinute), midnight.AddDays(1).AddMinutes(toMinute));
        if (minute < toMinute)                       // wrap: in yesterday's toMinute side
            return new Occurrence(midnight.AddDays(-1).AddMinutes(fromMinute), midnight.AddMinutes(toMinute));
        return null;
    }

    // Local date at atUtc; for window combos the date the current window started.
    public static DateTime getAnchorLocalDate(int fromMinute, int toMinute, DateTime atUtc)
    {
        var atLocal = DateTime.SpecifyKind(atUtc, DateTimeKind.Utc).ToLocalTime();
        if (fromMinute == toMinute) return atLocal.Date;
        var occ = getOccurrenceAt(fromMinute, toMinute, atLocal);
        return occ?.startLocal.Date ?? atLocal.Date;
    }

    const int windowSearchDays = 368;

    // Windows that end after sinceUtc and start before validUntilUtc.
    public static int countWindows(int fromMinute, int toMinute, DateTime sinceUtc, DateTime validUntilUtc)
    {
        if (fromMinute == toMinute) return 0;
        var since = DateTime.SpecifyKind(sinceUtc, DateTimeKind.Utc).ToLocalTime();
        var count = 0;
        var anchorBase = since.Date;
        // Starting a day early catches a window that began the previous day and wraps past
        // midnight into since.
        var firstAnchor = anchorBase.AddDays(-1);
        // The search is bounded, so windows starting after the last anchor day are not counted.
        var lastAnchor = anchorBase.AddDays(windowSearchDays);
        for (var d = firstAnchor; d <= lastAnchor; d = d.AddDays(1))
        {
            var from = d.AddMinutes(fromMinute);
            // Starts rise day by day, so the first one at or past validUntil ends the search.
            if (from.ToUniversalTime() >= validUntilUtc) break;
            var to = toMinute <= fromMinute ? d.AddDays(1).AddMinutes(toMinute) : d.AddMinutes(toMinute);
            // A window already in progress at since counts in full.
            if (to.ToUniversalTime() > sinceUtc) count++;
        }
        return count;
    }

    // Earliest future window start at atLocal; null if past validUntil or all-day.
    static DateTime? getNextStartUtc(ComboTicket ticket, DateTime atLocal)
    {
        if (ticket.isAllDay()) return null;
        var day = atLocal.Date;
        var minuteOfDay = (int)(atLocal - day).TotalMinutes;
        // At or after fromMinute, today's start has passed, so tomorrow's is used.
        var anchor = minuteOfDay < ticket.fromMinute ? day : day.AddDays(1);
        var startUtc = anchor.AddMinutes(ticket.fromMinute).ToUniversalTime();
        return startUtc < ticket.validUntilUtc ? startUtc : null;
    }
}
