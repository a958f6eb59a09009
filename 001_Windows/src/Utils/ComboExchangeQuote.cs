/*
 * Prices a switch from a session's current combo ticket to another combo. computeBasis values the
 * unused part of the current ticket as its time price times remaining over total minutes. build
 * takes that basis and checks through ComboResolver that the target would resolve at the same
 * instant. It then works out the minutes the target credits and their value, and stores the
 * difference rounded to a thousand. A basis from computeBasis must exist before build is called,
 * and a null from either method means no quote.
 */
using Lanrenor;
using BelvoVex.Models;

namespace BelvoVex.Utils;

// Basis + new combo + mode -> diff.
// Pay/Cash reuse this instead of re-running the resolver, so quote == applied result.
public sealed class ComboExchangeQuote
{
    public const long roundUnit = 1000L;
    /// <summary>
    /// A window target that would credit fewer minutes than this before its switch gets no quote.
    /// </summary>
    public const int minWindowMinutes = 5;

    public DateTime atUtc { get; init; }
    public ComboExchangeBasis basis { get; init; } = null!;
    public Combo newCombo { get; init; } = null!;
    public ComboExchangeMode mode { get; init; }
    public long newTimePrice { get; init; }
    public long newTotalMinutes { get; init; }
    public long newRemainMinutes { get; init; }
    public decimal newValueExact { get; init; }
    // Rounded to VND.
    public long newValue { get => roundVnd(this.newValueExact); }
    // Duration targets end at atUtc + credited minutes; window targets use switchUtc here.
    public DateTime newEndUtc { get; init; }
    /// <summary>
    /// New value minus basis value, rounded by roundTo1000; a positive value feeds payAmount and a
    /// negative one feeds refundAmount, so at most one of them is non-zero.
    /// </summary>
    public long diff { get; init; }
    public bool isDurationTarget { get => this.newCombo.getType() == ComboType.Duration; }
    public long payAmount { get => this.diff > 0 ? this.diff : 0L; }
    public long refundAmount { get => this.diff < 0 ? -this.diff : 0L; }

    // Current remaining minutes and their value out of the ticket's total.
    public static ComboExchangeBasis? computeBasis(Session session, ComboTicket ticket, DateTime atUtc)
    {
        // Without a recorded switch time there is no remaining span to value.
        if (session.comboSwitchUtc == default) return null;

        // Rounded up to whole minutes, and zero once the switch has passed.
        var untilSwitchMinutes = Math.Max(0L, ceilMinutes(atUtc, session.comboSwitchUtc));
        long total, remain;
        if (ticket.getType() == ComboType.Duration)
        {
            total = ticket.durationMinutes;
            if (total <= 0) return null;
            remain = untilSwitchMinutes;
        }
        else
        {
            var window = getWindowMinutes(ticket.fromMinute, ticket.toMinute);
            if (window <= 0) return null;
            // Counted over the ticket's whole life, from issue to the earlier of its two end
            // times; Math.Max keeps the divisor at one window or more.
            var totalWindows = Math.Max(
                1,
                ComboResolver.countWindows(ticket.fromMinute, ticket.toMinute, ticket.issuedAtUtc,
                    minUtc(ticket.validUntilUtc, ticket.getUsableUntilUtc())));
            var sinceWindows = ComboResolver.countWindows(ticket.fromMinute, ticket.toMinute,
                session.comboSwitchUtc, minUtc(ticket.validUntilUtc, ticket.getUsableUntilUtc()));
            total = window * totalWindows;
            // Rest of the current window, capped at one window, plus one window for each window
            // counted from the switch onward.
            remain = Math.Min(untilSwitchMinutes, window) + window * sinceWindows;
        }

        // Keeps valueExact between zero and the full time price; for example, price 60000 with 30
        // of 120 minutes left gives 15000.
        remain = Math.Clamp(remain, 0L, total);
        var timePrice = ticket.getTimePrice();
        return new ComboExchangeBasis
        {
            ticket = ticket,
            timePrice = timePrice,
            totalMinutes = total,
            remainMinutes = remain,
            valueExact = (decimal)timePrice * (decimal)remain / (decimal)total,
        };
    }

    // null = the target cannot produce a valid combo at atUtc.
    public static ComboExchangeQuote? build(ComboExchangeBasis basis, Combo next, string targetSeatGroupId, long targetRate,
        ComboExchangeMode mode, DateTime atUtc)
    {
        // Only duration targets can be prorated; window targets are priced in Full.
        if (next.getType() != ComboType.Duration) mode = ComboExchangeMode.Full;
        var probe = ComboService.buildProbeTicket(basis.ticket._accountId ?? "", next, atUtc);
        // The probe is resolved on its own, so a quote exists only if the target itself would be
        // active for this seat group and rate at atUtc.
        var resolution = ComboResolver.resolve([probe], targetSeatGroupId, targetRate, atUtc);
        if (!resolution.hasCombo) return null;

        var timePrice = next.getTimePrice();
        long total;
        long creditedMinutes;
        decimal newValue;
        DateTime endUtc;
        if (next.getType() == ComboType.Duration)
        {
            total = next.durationMinutes;
            if (total <= 0) return null;
            if (mode == ComboExchangeMode.Prorated)
            {
                // Carry the unused minutes into the timer; keep at least one minute.
                creditedMinutes = Math.Max(1L, (total * basis.remainMinutes + basis.totalMinutes - 1L) / basis.totalMinutes);
                // Same share of the new price, so diff becomes the price difference times the
                // unused share.
                newValue = (decimal)timePrice * (decimal)basis.remainMinutes / (decimal)basis.totalMinutes;
            }
            else
            {
                creditedMinutes = total;
                newValue = timePrice;
            }
            endUtc = atUtc.AddMinutes(creditedMinutes);
        }
        else
        {
            var window = getWindowMinutes(next.fromMinute, next.toMinute);
            if (window <= 0 || !resolution.hasSwitch) return null;
            endUtc = resolution.switchUtc;
            // Minutes until the resolver's switch, capped at one window; for example, 22:00 to
            // 06:00 is (360-1320+1440)%1440 = 480 minutes.
            creditedMinutes = Math.Min(Math.Max(0L, ceilMinutes(atUtc, endUtc)), window);
            if (creditedMinutes < minWindowMinutes) return null;
            var totalWindows = Math.Max(1, ComboResolver.countWindows(next.fromMinute, next.toMinute,
                atUtc, ComboService.getValidUntilUtc(atUtc, next.validDays, next)));
            total = window * totalWindows;
            // The credited minutes' share of the price, spread over every window in the target's
            // validity.
            newValue = (decimal)(timePrice * creditedMinutes) / (decimal)total;
        }

        return new ComboExchangeQuote
        {
            atUtc = atUtc,
            basis = basis,
            newCombo = next,
            mode = mode,
            newTimePrice = timePrice,
            newTotalMinutes = total,
            newRemainMinutes = creditedMinutes,
            newValueExact = newValue,
            newEndUtc = endUtc,
            diff = roundTo1000(newValue - basis.valueExact),
        };
    }

    /// <summary>
    /// Halves go away from zero: 12500 becomes 13000 and -12500 becomes -13000.
    /// </summary>
    public static long roundTo1000(decimal value) =>
        (long)Math.Round(value / 1000m, MidpointRounding.AwayFromZero) * roundUnit;
    public static long roundVnd(decimal value) => (long)Math.Round(value, MidpointRounding.AwayFromZero);
    public static int getWindowMinutes(int fromMinute, int toMinute) =>
        fromMinute == toMinute ? 0 : ((toMinute - fromMinute + 1440) % 1440);

    static long ceilMinutes(DateTime fromUtc, DateTime toUtc)
    {
        var ms = Billing.toEpochMs(toUtc) - Billing.toEpochMs(fromUtc);
        // Partial minutes count as whole ones: 61000 ms gives (61000+59999)/60000 = 2.
        return ms <= 0 ? 0L : (ms + 59999) / 60000;
    }
    static DateTime minUtc(DateTime a, DateTime b) => a <= b ? a : b;
}
