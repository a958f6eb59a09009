/*
 * Holds one seat session as a MongoDB document and derives its billing figures from the stored
 * fields. The running segment is described by segmentStartUtc and segmentRate, plus an optional
 * combo switch time and rate. Earlier stretches are summed in settledMinuteVnd and listed in
 * segments. Cost, billed time, exhaustion time and the resume check all pass these values through
 * the Lanrenor.Billing helpers. The state and pendingReason fields decide whether the clock is
 * stopped, which deadline applies and how the clock shifts on resume, and static queries select
 * live, unsettled and low-balance closed sessions.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Driver;
using norveRio;

namespace BelvoVex.Models;

// Một phiên ngồi máy.
[BsonIgnoreExtraElements]
[wCollectionBase2("Session")]
public class Session : wCollectionBase2<Session>
{
    public const int maxSegments = 20;       // tối đa 20 đoạn / phiên
    public const string unlockSubjectId = "__unlock__"; // _accountId của phiên mở khóa máy (không có tài khoản)

    /// <summary>
    /// Marked BsonIgnore, so this value exists only in memory and is never written to or read from
    /// the collection.
    /// </summary>
    [BsonIgnore] public long seatSinceTimer;

    // ── khóa ──
    [BsonId]
    [BsonRepresentation(MongoDB.Bson.BsonType.String)]
    public string? _id { get; set; }

    // ── định danh ──
    [BsonRepresentation(MongoDB.Bson.BsonType.String)] public string? _storeId { get; set; }
    [BsonRepresentation(MongoDB.Bson.BsonType.String)] public string? _accountId { get; set; }
    [BsonIgnoreIfNull] public string? _staffId { get; set; }        // Account._id of a logged-in staff
    /// <summary>
    /// With BsonIgnoreIfDefault, false or zero values like this one are left out of the stored
    /// document and come back as defaults when read.
    /// </summary>
    [BsonIgnoreIfDefault] public bool isUnlock { get; set; }           // phiên mở khóa máy
    public int billingMode { get; set; }                 // 0 = per minute, 1 = per second
    [BsonIgnoreIfNull] [BsonRepresentation(MongoDB.Bson.BsonType.String)] public string? _clientId { get; set; }
    public int seatNumber { get; set; }


    [BsonIgnoreIfNull] public string? seatName { get; set; }

    public System.DateTime segmentStartUtc { get; set; }
    public long segmentRate { get; set; }
    public long settledMinuteVnd { get; set; }

    // ── client settings ──
    public long minimumCharge { get; set; }
    public int graceMinutes { get; set; }
    [BsonIgnoreIfDefault] public bool endOnDisconnect { get; set; }
    [BsonIgnoreIfDefault] public int seatMoveWaitMinutes { get; set; }
    [BsonIgnoreIfDefault] public int pauseMinutes { get; set; }        // phút khách được Pause (0 = mặc định 10)
    [BsonIgnoreIfDefault] public int chargeWaitMinutes { get; set; }   // phút chờ nạp tiền (0 = mặc định 5)
    public long walletMain { get; set; }
    public long walletBonus { get; set; }
    public long chargedVnd { get; set; }               // SỐ DƯ tính tiền = walletMain+walletBonus+chargedVnd.
    [BsonIgnoreIfDefault] public long unloggedMain { get; set; }
    [BsonIgnoreIfDefault] public long unloggedBonus { get; set; }

    // ── combo ──
    [BsonIgnoreIfNull] [BsonRepresentation(MongoDB.Bson.BsonType.String)] public string? _comboTicketId { get; set; }
    [BsonIgnoreIfNull] public string? comboName { get; set; }
    [BsonIgnoreIfDefault] public int comboType { get; set; }
    [BsonIgnoreIfDefault] public int comboFromMinute { get; set; }
    [BsonIgnoreIfDefault] public int comboToMinute { get; set; }
    [BsonIgnoreIfDefault] public int comboDurationMinutes { get; set; }
    /// <summary>
    /// The default DateTime means no switch time is set, and getSwitchMs turns that into 0.
    /// </summary>
    [BsonIgnoreIfDefault] public System.DateTime comboSwitchUtc { get; set; }
    [BsonIgnoreIfDefault] public long switchRate { get; set; }
    [BsonIgnoreIfDefault] public bool comboSettled { get; set; }


    // ── trạng thái ──
    public int state { get; set; }                       // SessionState: Active / PendingClose / Closed
    public int pendingReason { get; set; }               // PendingReason (khi PendingClose)
    [BsonIgnoreIfDefault] public System.DateTime lastAliveUtc { get; set; }
    public System.DateTime pendingSinceUtc { get; set; }
    [BsonIgnoreIfDefault] public bool awaitingSeat { get; set; }
    [BsonIgnoreIfNull] public System.DateTime? autoEndUtc { get; set; }
    [BsonIgnoreIfNull] public System.DateTime? screenLockUtc { get; set; } // đang khóa màn hình; null = không khóa

    public bool isScreenLocked()
    {
        return screenLockUtc != null;
    }

    public CloseReason getAutoEndReason()
    {
        // awaitingSeat takes priority; any other automatic end is attributed to the screen lock.
        return awaitingSeat ? CloseReason.SeatNotConnected : CloseReason.ScreenLockAutoEnd;
    }

    public Lanrenor.ClientState getActiveClientState()
    {
        // The staff check runs first, so a staff session with a locked screen still reports
        // StaffInUse.
        if (isStaff())   return Lanrenor.ClientState.StaffInUse;
        if (isScreenLocked()) return Lanrenor.ClientState.ScreenLocked;
        return Lanrenor.ClientState.InUse;
    }
    // ── chốt VND ──
    public System.DateTime startedAtUtc { get; set; }
    [BsonIgnoreIfDefault] public System.DateTime closedAtUtc { get; set; }
    [BsonIgnoreIfDefault] public int closeReason { get; set; }
    [BsonIgnoreIfDefault] public long finalAmount { get; set; }
    [BsonIgnoreIfDefault] public long unpaidVnd { get; set; }
    [BsonIgnoreIfDefault] public long billedMinutes { get; set; }
    [BsonIgnoreIfDefault] public bool minimumChargeApplied { get; set; }

    // ── Thanh toán ──
    [BsonIgnoreIfNull] [BsonRepresentation(MongoDB.Bson.BsonType.String)] public string? _ledgerId { get; set; }
    public List<SessionSegment> segments { get; set; } = new();
    [BsonIgnoreIfDefault] public bool isSettled { get; set; }


    // ── mirror cho SeatView (không lưu DB) ──
    [BsonIgnore] public string loginId = "";
    [BsonIgnore] public string displayName = "";
    [BsonIgnore] public string name = "";
    [BsonIgnore] public string unifiedId = "";
    [BsonIgnore] public string sessionToken = "";

    public long getBalance()
    {
        return walletMain + walletBonus;
    }
    // Số dư tính tiền: walletMain+walletBonus+chargedVnd.
    public long getBillingBalance()
    {
        return walletMain + walletBonus + chargedVnd;
    }

    public long getPendingCostAt(long nowMs)
    {
        // What was already charged is subtracted and the result is clamped at zero, e.g. a cost of
        // 500 with chargedVnd 700 gives 0, not -200.
        long pending = getCostAt(nowMs) - chargedVnd;
        return pending < 0 ? 0 : pending;
    }

    public Lanrenor.SessionState getState()
    {
        return (Lanrenor.SessionState)state;
    }

    public Lanrenor.PendingReason getPendingReason()
    {
        return (Lanrenor.PendingReason)pendingReason;
    }

    // Đồng hồ dừng: SeatMove (có hạn chờ), Pause, ChargeWait.
    public bool isClockStopped()
    {
        // Only pendingReason is read here, not state. A SeatMove stops the clock only when a
        // positive wait is set, which matches getPendingDeadline, where a zero wait means no
        // deadline.
        return (getPendingReason() == Lanrenor.PendingReason.SeatMove && seatMoveWaitMinutes > 0)
            || getPendingReason() == Lanrenor.PendingReason.Pause
            || getPendingReason() == Lanrenor.PendingReason.ChargeWait;
    }

    public bool isComboActive()
    {
        return !string.IsNullOrEmpty(_comboTicketId);
    }

    public bool isStaff()
    {
        return !string.IsNullOrEmpty(_staffId);
    }

    public string? getSubjectId()
    {
        // The account id is preferred; the staff id is used only when _accountId is null.
        return _accountId ?? _staffId;
    }

    public Lanrenor.ComboType getComboType()
    {
        return (Lanrenor.ComboType)comboType;
    }

    public long getSwitchMs()
    {
        if (comboSwitchUtc != default)
        {
            return Lanrenor.Billing.toEpochMs(comboSwitchUtc);
        }
        
        return 0;
    }

    public long getMinuteVndAt(long nowMs)
    {
        // Feeds the settled total, the running segment's start and rate, and the combo switch time
        // and rate into Billing.minuteVndAt. The result sits on a scale 60 times the balance, as
        // the division by 60 in isMinimumChargeAppliedAt and the balance*60 in canResume show.
        return Lanrenor.Billing.minuteVndAt(
            settledMinuteVnd, Lanrenor.Billing.toEpochMs(segmentStartUtc), segmentRate, getSwitchMs(), switchRate, nowMs);
    }

    public long getCostAt(long nowMs)
    {
        return Lanrenor.Billing.cost(getMinuteVndAt(nowMs), minimumCharge);
    }

    public long getBilledMinutesAt(long nowMs)
    {
        // Whole minutes of the recorded segments plus the full minutes elapsed in the running one.
        return getSettledMinutes() + Lanrenor.Billing.fullMinutes(Lanrenor.Billing.toEpochMs(segmentStartUtc), nowMs);
    }

    public long getBilledSecondsAt(long nowMs)
    {
        // For example, 3 settled minutes and 2,500 ms running gives 180 + 2 = 182 seconds; a nowMs
        // before the segment start adds nothing.
        long runningSecs = nowMs - Lanrenor.Billing.toEpochMs(segmentStartUtc);
        
        return getSettledMinutes() * 60 + (runningSecs <= 0 ? 0 : runningSecs / 1000);
    }

    // Phút của các đoạn có giá.
    public long getPaidMinutes()
    {
        long minutes = 0;
        
        foreach (SessionSegment segment in segments)
        {
            // Segments with a zero rate are skipped, so free time is left out here but still
            // counted by getSettledMinutes.
            if (segment.rate > 0)
            {
                minutes += segment.minutes;
            }
        }
        
        return minutes;
    }

    // Tổng phút đã chốt của các đoạn.
    public long getSettledMinutes()
    {
        long minutes = 0;
        
        foreach (SessionSegment segment in segments)
        {
            minutes += segment.minutes;
        }
        
        return minutes;
    }

    public bool isMinimumChargeAppliedAt(long nowMs)
    {
        // True while the accrued amount, divided by 60, is at or under minimumCharge; with
        // minimumCharge 0 it is always false.
        return minimumCharge > 0 && getMinuteVndAt(nowMs) / 60 <= minimumCharge;
    }

    public long getExhaustMs()
    {
        // Uses the billing balance, so chargedVnd counts toward the money available before the
        // balance runs out.
        return Lanrenor.Billing.exhaustMsWithSwitch(Lanrenor.Billing.toEpochMs(segmentStartUtc), settledMinuteVnd, segmentRate,
            getSwitchMs(), switchRate, getBillingBalance());
    }

    public System.DateTime getSettleAtForPending()
    {
        // A running clock gets graceMinutes beyond pendingSinceUtc, while a stopped clock settles
        // at the moment it stopped.
        return !isClockStopped() ? pendingSinceUtc.AddMinutes(graceMinutes) : pendingSinceUtc;
    }

    public System.DateTime getStaffCloseAt(System.DateTime nowUtc)
    {
        // Only a session pending for Disconnected can get an earlier close time; every other case
        // closes at nowUtc.
        if (getState() != Lanrenor.SessionState.PendingClose || getPendingReason() != Lanrenor.PendingReason.Disconnected)
        {
            return nowUtc;
        }
        
        System.DateTime settleAt = getSettleAtForPending();
        // Takes the earlier of the two times, so a session whose grace has already run out closes
        // at its settle time rather than at nowUtc.
        return settleAt < nowUtc ? settleAt : nowUtc;
    }

    public System.DateTime getPendingDeadline()
    {
        switch (getPendingReason())
        {
            case Lanrenor.PendingReason.SeatMove:
                // A seat move with no wait configured gets DateTime.MaxValue, meaning it never
                // expires on its own.
                return seatMoveWaitMinutes <= 0 ? System.DateTime.MaxValue : pendingSinceUtc.AddMinutes(seatMoveWaitMinutes);
            case Lanrenor.PendingReason.Pause:
                // A zero pauseMinutes falls back to 10 minutes.
                return pendingSinceUtc.AddMinutes(pauseMinutes > 0 ? pauseMinutes : 10);
            case Lanrenor.PendingReason.ChargeWait:
                // A zero chargeWaitMinutes falls back to 5 minutes.
                return pendingSinceUtc.AddMinutes(chargeWaitMinutes > 0 ? chargeWaitMinutes : 5);
            default:
                // Every other reason, including Disconnected, waits graceMinutes.
                return pendingSinceUtc.AddMinutes(graceMinutes);
        }
    }

    public bool isSeatMovePending()
    {
        return getState() == Lanrenor.SessionState.PendingClose && getPendingReason() == Lanrenor.PendingReason.SeatMove;
    }

    public bool isPaused()
    {
        return getState() == Lanrenor.SessionState.PendingClose && getPendingReason() == Lanrenor.PendingReason.Pause;
    }

    public bool isChargeWaiting()
    {
        return getState() == Lanrenor.SessionState.PendingClose && getPendingReason() == Lanrenor.PendingReason.ChargeWait;
    }

    public bool canResume()
    {
        // Requiring a positive rate also keeps the division below from dividing by zero.
        if (!isChargeWaiting() || segmentRate <= 0)
        {
            return false;
        }
        
        long playedMinutes = Lanrenor.Billing.fullMinutes(Lanrenor.Billing.toEpochMs(segmentStartUtc), Lanrenor.Billing.toEpochMs(pendingSinceUtc));
        // Adding 59 lets a partly paid minute count. For example, with balance 1,000,
        // settledMinuteVnd 0 and segmentRate 6,000, floorQuota is 60,059 and freeMinutes is 10, so
        // resume is allowed if fewer than 10 full minutes were played before the wait began.
        long floorQuota = getBillingBalance() * 60 + 59 - settledMinuteVnd;
        long freeMinutes = floorQuota <= 0 ? 0 : floorQuota / segmentRate;
        
        return freeMinutes > playedMinutes;
    }

    public (System.DateTime segmentStart, System.DateTime comboSwitch) getResumeClock(System.DateTime atUtc)
    {
        if (!isClockStopped())
        {
            return (segmentStartUtc, comboSwitchUtc);
        }
        
        // A negative stop, where atUtc is before pendingSinceUtc, is clamped to zero so the clock
        // never moves backwards.
        System.TimeSpan stopped = atUtc - pendingSinceUtc;
        
        if (stopped < System.TimeSpan.Zero)
        {
            stopped = System.TimeSpan.Zero;
        }
        
        // Kept on the epoch-millisecond grid bills use, so the whole minutes before the stop stay whole.
        System.DateTime newSegmentStart = Lanrenor.Billing.fromEpochMs(Lanrenor.Billing.toEpochMs(segmentStartUtc) + (long)stopped.TotalMilliseconds);
        
        System.DateTime switchUtc = comboSwitchUtc;
        
        // For a Duration combo, the switch point moves by the stopped time, so a stop of 7 minutes
        // moves a 10:30 switch to 10:37 and the paused time does not use up the combo.
        if (switchUtc != default && isComboActive() && getComboType() == Lanrenor.ComboType.Duration)
        {
            switchUtc = switchUtc + stopped;
        }
        else if (switchUtc != default && switchUtc >= pendingSinceUtc && switchUtc < atUtc)
        {
            // A switch that fell inside the stop window is moved to the resume time, so the switch
            // rate starts counting only from there.
            switchUtc = atUtc;
        }
        
        if (switchUtc != comboSwitchUtc)
        {
            // A changed switch time goes through the same epoch-millisecond round trip as the
            // segment start; an unchanged one is returned untouched.
            switchUtc = Lanrenor.Billing.fromEpochMs(Lanrenor.Billing.toEpochMs(switchUtc));
        }
        
        return (newSegmentStart, switchUtc);
    }

    public long getBillingNowMs(long nowMs)
    {
        return Lanrenor.Billing.billingNowMs(nowMs, isClockStopped(), Lanrenor.Billing.toEpochMs(pendingSinceUtc));
    }

    // Seat label 3-digit + name: "VIP 007", "301".
    public string getSeatLabel()
    {
        return buildSeatLabel(seatNumber, seatName);
    }

    public static string buildSeatLabel(int number, string? name)
    {
        // D3 pads to at least three digits: 7 with name "VIP" gives "VIP 007", 301 with no name
        // gives "301", and 1234 stays "1234".
        string numStr = number.ToString("D3");
        
        if (!string.IsNullOrEmpty(name)) return name + " " + numStr;
        
        return numStr;
    }

    // ── query ──
    // Ngày sử dụng máy đầu tiên (phiên bắt đầu sớm nhất).
    public static async System.Threading.Tasks.Task<System.DateTime?> getFirstStartedDate()
    {
        // Ascending start order with limit 1 fetches the earliest session, whose time is converted
        // to a local calendar date; null when no session exists.
        var first = await getList(F.Empty, S.Ascending(i => i.startedAtUtc), limit: 1);
        
        return first.Count == 0 ? null : first[0].startedAtUtc.ToLocalTime().Date;
    }

    // Phiên đang chạy (Active | PendingClose)
    public static Task<List<Session>> getLiveList()
    {
        // Both Active and PendingClose count as live, and the results are ordered oldest start
        // first.
        return getList(F.In(i => i.state, new[] { (int)Lanrenor.SessionState.Active, (int)Lanrenor.SessionState.PendingClose }), S.Ascending(i => i.startedAtUtc));
    }

    // Phiên đã đóng nhưng chưa chốt thanh toán (hoặc combo chưa chốt).
    public static Task<List<Session>> getUnsettledList()
    {
        // Ne also matches documents where the field is absent, which is needed because false flags
        // are not stored under BsonIgnoreIfDefault.
        var condition = F.Ne(i => i.isSettled, true);
        // Ne null excludes sessions that have no combo ticket, so only combo sessions with an
        // unsettled combo match this branch.
        var comboCondition = F.Ne(i => i._comboTicketId, null) & F.Ne(i => i.comboSettled, true);
        
        // Only Closed sessions are returned, oldest close first, with at most 100 per call.
        return getList(F.Eq(i => i.state, (int)Lanrenor.SessionState.Closed) & (condition | comboCondition), S.Ascending(i => i.closedAtUtc), limit: 100);
    }

    public static FilterDefinition<Session> buildLowBalanceFilter(string? _clientId, System.DateTime? fromDate, System.DateTime? toDate)
    {
        var conditions = new List<FilterDefinition<Session>>
        {
            F.Eq(i => i.state, (int)Lanrenor.SessionState.Closed),
            F.Eq(i => i.closeReason, (int)CloseReason.InsufficientBalance) | F.Eq(i => i.pendingReason, (int)Lanrenor.PendingReason.ChargeWait)
        };
        
        if (!string.IsNullOrEmpty(_clientId))
        {
            conditions.Add(F.Eq(i => i._clientId, _clientId));
        }
        
        if (fromDate.HasValue)
        {
            // The from day starts at its midnight, converted with ToUniversalTime, and is
            // inclusive.
            conditions.Add(F.Gte(i => i.closedAtUtc, fromDate.Value.Date.ToUniversalTime()));
        }
        
        if (toDate.HasValue)
        {
            // The bound is the next day's midnight and is exclusive, so the whole of toDate is
            // included.
            conditions.Add(F.Lt(i => i.closedAtUtc, toDate.Value.Date.AddDays(1).ToUniversalTime()));
        }
        
        // Every collected condition must hold together.
        return F.And(conditions);
    }
}

/// <summary>
/// One stretch recorded in Session.segments, holding its seat, rate, start time and whole minutes;
/// a zero rate leaves its minutes out of getPaidMinutes.
/// </summary>
public class SessionSegment
{
    [BsonIgnoreIfNull] [BsonRepresentation(MongoDB.Bson.BsonType.String)] public string? _clientId { get; set; }
    public int seatNumber { get; set; }
    [BsonIgnoreIfNull] public string? seatName { get; set; }
    public long rate { get; set; }
    public System.DateTime startUtc { get; set; }
    public long minutes { get; set; }
    [BsonIgnoreIfNull] [BsonRepresentation(MongoDB.Bson.BsonType.String)] public string? _comboTicketId { get; set; }
    [BsonIgnoreIfNull] public string? comboName { get; set; }
}
