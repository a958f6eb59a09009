/*
 * Stores combo tickets held by accounts as MongoDB documents. It decides whether a ticket is paid,
 * usable or expired at a given moment, and which state label to show. A ticket's end time is
 * usableUntilUtc when stored; otherwise it is derived from the daily minute window and
 * validUntilUtc, and the query filters fall back to validUntilUtc alone. State changes go through
 * single-document conditional updates whose filters require the allowed prior state: recording
 * usage, marking paid, cancelling, exchanging and reverting an exchange. getSaleRanking groups
 * paid original tickets by combo name into ComboSaleRank rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Lanrenor;
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Driver;
using norveRio;

namespace BelvoVex.Models;

[BsonIgnoreExtraElements]
[wCollectionBase2(collectionName = "ComboTicket")]
public class ComboTicket : wCollectionBase2<ComboTicket>
{
    public const int maxNoteLength = 200;

    /// <summary>
    /// The id is held as a string in code but written as an ObjectId.
    /// </summary>
    [BsonId, BsonRepresentation(BsonType.ObjectId)]
    public string _id { get; set; } = null!;

    [BsonRepresentation(BsonType.ObjectId)] public string _storeId { get; set; } = null!;

    [BsonRepresentation(BsonType.ObjectId)] public string _accountId { get; set; } = null!;

    /// <summary>
    /// An empty _comboId is not written to the document.
    /// </summary>
    [BsonIgnoreIfDefault, BsonRepresentation(BsonType.ObjectId)]
    public string _comboId { get; set; } = "";

    public string comboName { get; set; } = "";
    public long price { get; set; }

    /// <summary>
    /// A null timePrice is not written; getTimePrice then uses price.
    /// </summary>
    [BsonIgnoreIfNull] public long? timePrice { get; set; }
    public int type { get; set; }

    /// <summary>
    /// These are minutes of the local day. Equal from and to values mean all day, and a to value
    /// below from means overnight: 1320 to 360 is 22:00 to 06:00.
    /// </summary>
    [BsonIgnoreIfDefault] public int durationMinutes { get; set; }
    [BsonIgnoreIfDefault] public int fromMinute { get; set; }
    [BsonIgnoreIfDefault] public int toMinute { get; set; }

    public DateTime issuedAtUtc { get; set; }
    public DateTime validUntilUtc { get; set; }

    /// <summary>
    /// This field has no ignore-if-default attribute, so an unset value may be stored as DateTime's
    /// default. That is why the queries test both a missing field and the default value.
    /// </summary>
    public DateTime usableUntilUtc { get; set; }

    /// <summary>
    /// Zero values are not written. Filters must treat a missing field as zero, as cancel does with
    /// Not(Gt) on usedCount.
    /// </summary>
    [BsonIgnoreIfDefault] public long remainMinutes { get; set; }
    [BsonIgnoreIfDefault] public long usedMinutes { get; set; }
    [BsonIgnoreIfDefault] public int usedCount { get; set; }
    [BsonIgnoreIfDefault] public DateTime lastUsedAtUtc { get; set; }

    /// <summary>
    /// Holds only the key of the most recent applyUsage call.
    /// </summary>
    [BsonIgnoreIfNull] public string? lastAppliedKey { get; set; }

    public int state { get; set; }

    [BsonIgnoreIfDefault] public DateTime canceledAtUtc { get; set; }

    /// <summary>
    /// A non-empty value means paid. The query test Ne null also rejects documents where the field
    /// is absent, because null is never written.
    /// </summary>
    [BsonIgnoreIfNull, BsonRepresentation(BsonType.ObjectId)]
    public string? _ledgerId { get; set; }

    [BsonIgnoreIfNull, BsonRepresentation(BsonType.ObjectId)]
    public string? _cancelLedgerId { get; set; }

    public List<ComboSeatGroup> seatGroups { get; set; } = new();

    [BsonIgnoreIfDefault] public string _issuedByAccountId { get; set; } = "";

    [BsonIgnoreIfDefault] public string note { get; set; } = "";

    /// <summary>
    /// Set on a ticket created by exchange. getSaleRanking leaves out tickets that have it.
    /// </summary>
    [BsonIgnoreIfNull, BsonRepresentation(BsonType.ObjectId)]
    public string? _exchangedFromTicketId { get; set; }

    [BsonIgnoreIfNull, BsonRepresentation(BsonType.ObjectId)]
    public string? _exchangedToTicketId { get; set; }

    [BsonIgnoreIfDefault] public DateTime exchangedAtUtc { get; set; }

    public List<ProductOrderLine> products { get; set; } = new();

    public ComboType getType() => (ComboType)type;
    public ComboTicketState getState() => (ComboTicketState)state;
    /// <summary>
    /// With timePrice 3000 and price 5000 the result is 3000; with timePrice null it is 5000.
    /// </summary>
    public long getTimePrice() => timePrice ?? price;
    public bool isExchangedIn() => !string.IsNullOrEmpty(_exchangedFromTicketId);
    public bool isAllDay() => fromMinute == toMinute;
    public bool isOvernight() => toMinute < fromMinute;

    public bool isPaid() => !string.IsNullOrEmpty(_ledgerId);

    /// <summary>
    /// Prefers the stored end and computes one only when the field was never set.
    /// </summary>
    public DateTime getUsableUntilUtc()
        => usableUntilUtc != default
            ? usableUntilUtc
            : computeUsableUntilUtc(fromMinute, toMinute, validUntilUtc);

    /// <summary>
    /// Finds the latest window that starts before validity ends and returns that window's end.
    /// Example: the window is 22:00–06:00 and validity ends at 03:00 local on day D. D 22:00 is not
    /// before 03:00, but D-1 22:00 is, so the result is D 06:00, three hours after validUntilUtc.
    /// </summary>
    public static DateTime computeUsableUntilUtc(int fromMinute, int toMinute, DateTime validUntilUtc)
    {
        if (fromMinute == toMinute) return validUntilUtc;

        // Forces the input to be read as UTC whatever kind it carries, so the local calendar date
        // is right.
        var validLocal = DateTime.SpecifyKind(validUntilUtc, DateTimeKind.Utc).ToLocalTime();
        var day = validLocal.Date;
        // Checks the day validity ends on and at most two days before it.
        while (day >= validLocal.Date.AddDays(-2))
        {
            // Window starts are built as local times and converted to UTC before comparing with
            // validUntilUtc.
            if (day.AddMinutes(fromMinute).ToUniversalTime() < validUntilUtc)
            {
                // An overnight window ends on the day after it starts.
                var end = toMinute > fromMinute
                    ? day.AddMinutes(toMinute)
                    : day.AddDays(1).AddMinutes(toMinute);
                return end.ToUniversalTime();
            }

            day = day.AddDays(-1);
        }

        // No window started within those three days, so validity end is used.
        return validUntilUtc;
    }

    /// <summary>
    /// Window tickets need no minutes left; other types need remainMinutes above zero.
    /// </summary>
    public bool isUsableAt(DateTime nowUtc)
        => state == (int)ComboTicketState.Active && isPaid()
                                                 && nowUtc < getUsableUntilUtc()
                                                 && (getType() == ComboType.Window || remainMinutes > 0);

    public bool isUnused() => usedCount == 0;

    /// <summary>
    /// The checks run in priority order, so an earlier match wins. Canceled or exchanged hides
    /// every time-based label, and unpaid comes before any expiry.
    /// </summary>
    public string getDisplayState(DateTime nowUtc)
    {
        if (getState() == ComboTicketState.Canceled) return L.i["State_TicketCanceled"];
        if (getState() == ComboTicketState.Exchanged) return L.i["State_TicketExchanged"];
        if (!isPaid()) return L.i["State_TicketUnpaid"];
        // A Window ticket that was used and whose window has passed shows used-up rather than
        // expired.
        if (getType() == ComboType.Window && !isUnused() && nowUtc >= getUsableUntilUtc()) return L.i["State_TicketUsedUp"];
        // Expired needs both times passed, because an overnight window can run past validUntilUtc.
        if (nowUtc >= validUntilUtc && nowUtc >= getUsableUntilUtc()) return L.i["State_TicketExpired"];
        if (getType() == ComboType.Duration && remainMinutes <= 0) return L.i["State_TicketDepleted"];
        if (nowUtc >= getUsableUntilUtc()) return L.i["State_TicketWindowPassed"];
        return L.i["State_TicketUsable"];
    }

    /// <summary>
    /// An empty id never matches; otherwise this is a linear scan of seatGroups.
    /// </summary>
    public bool hasSeatGroup(string _seatGroupId)
    {
        if (string.IsNullOrEmpty(_seatGroupId)) return false;
        foreach (var i in seatGroups)
            if (i._seatGroupId == _seatGroupId)
                return true;
        return false;
    }

    public string getSeatGroupText()
        => seatGroups.Count > 0 ? string.Join(", ", seatGroups.Select(i => i.name)) : "-";

    /// <summary>
    /// Returns paid, Active tickets whose end is still ahead, earliest validity end first, then
    /// oldest issue. Unlike isUsableAt it does not check remainMinutes. An empty account id returns
    /// an empty list without querying.
    /// </summary>
    public static Task<List<ComboTicket>> getUsableList(string _accountId, DateTime nowUtc)
    {
        if (string.IsNullOrEmpty(_accountId)) return Task.FromResult(new List<ComboTicket>());
        return getList(F.Eq(i => i._accountId, _accountId) & F.Eq(i => i.state, (int)ComboTicketState.Active)
                       & usableUntilAfter(nowUtc) & F.Ne(i => i._ledgerId, null),
            S.Ascending(i => i.validUntilUtc).Ascending(i => i.issuedAtUtc));
    }

    /// <summary>
    /// &amp; binds tighter than |. The filter reads: stored end after now, or (no stored end and
    /// validUntilUtc after now).
    /// </summary>
    private static FilterDefinition<ComboTicket> usableUntilAfter(DateTime nowUtc)
        => F.Gt(i => i.usableUntilUtc, nowUtc)
           | (F.Exists(i => i.usableUntilUtc, false) | F.Eq(i => i.usableUntilUtc, default(DateTime)))
             & F.Gt(i => i.validUntilUtc, nowUtc);

    public static Task<List<ComboTicket>> getListByAccountId(string _accountId)
    {
        if (string.IsNullOrEmpty(_accountId)) return Task.FromResult(new List<ComboTicket>());
        return getList(F.Eq(i => i._accountId, _accountId), S.Descending(i => i.issuedAtUtc));
    }

    public static Task<List<ComboTicket>> getListPaged(FilterDefinition<ComboTicket> filter, int skip, int limit)
        => getList(filter, S.Descending(i => i.issuedAtUtc), null, skip, limit);

    public static Task<long> countBy(FilterDefinition<ComboTicket> filter)
        => count(filter, 0, 0);

    /// <summary>
    /// The keyword is trimmed and escaped, so it matches as a literal, case-insensitive substring
    /// of comboName.
    /// </summary>
    public static FilterDefinition<ComboTicket> buildFilter(IEnumerable<string>? _accountIds, string? keyword, bool usableOnly, DateTime nowUtc)
    {
        var ands = new List<FilterDefinition<ComboTicket>>();

        keyword = (keyword ?? "").Trim();
        if (keyword.Length > 0)
        {
            var regex = new BsonRegularExpression(Regex.Escape(keyword), "i");
            var ors = new List<FilterDefinition<ComboTicket>>
            {
                F.Regex(i => i.comboName, regex)
            };
            // A ticket also matches the keyword when its account is in _accountIds. Without a
            // keyword, _accountIds adds no condition.
            if (_accountIds != null)
                ors.Add(F.In(i => i._accountId, _accountIds));

            ands.Add(F.Or(ors));
        }

        // Same conditions as isUsableAt, with the end time taken from usableUntilAfter.
        if (usableOnly)
        {
            ands.Add(F.Eq(i => i.state, (int)ComboTicketState.Active)
                     & F.Ne(i => i._ledgerId, null)
                     & usableUntilAfter(nowUtc)
                     & (F.Eq(i => i.type, (int)ComboType.Window) | F.Gt(i => i.remainMinutes, 0)));
        }

        // With no keyword and usableOnly false, no condition is added.
        return ands.Count > 0 ? F.And(ands) : F.Empty;
    }

    /// <summary>
    /// Counts only paid tickets that are Active or Exchanged and were not created by an exchange.
    /// An exchanged pair therefore counts once, under its original ticket.
    /// </summary>
    public static async Task<List<ComboSaleRank>> getSaleRanking(DateTime? fromDate, DateTime? toDate, int limit,
        string? _issuedByAccountId = null, string? _accountId = null, DateTime? asOfUtc = null)
    {
        var filters = new List<FilterDefinition<ComboTicket>>
        {
            F.Ne(i => i._ledgerId, null),
            F.In(i => i.state, new[] { (int)ComboTicketState.Active, (int)ComboTicketState.Exchanged }),
            F.Exists(i => i._exchangedFromTicketId, false)
        };

        // Dates are cut to midnight and converted to UTC, and toDate is exclusive at the next
        // midnight. fromDate and toDate on the same day D give [D 00:00, D+1 00:00) local.
        if (fromDate.HasValue)
            filters.Add(F.Gte(i => i.issuedAtUtc, fromDate.Value.Date.ToUniversalTime()));
        if (toDate.HasValue)
            filters.Add(F.Lt(i => i.issuedAtUtc, toDate.Value.Date.AddDays(1).ToUniversalTime()));
        // asOfUtc adds a further exclusive upper bound on issue time.
        if (asOfUtc.HasValue)
            filters.Add(F.Lt(i => i.issuedAtUtc, asOfUtc.Value));

        if (!string.IsNullOrEmpty(_issuedByAccountId)) filters.Add(F.Eq(i => i._issuedByAccountId, _issuedByAccountId));
        if (!string.IsNullOrEmpty(_accountId)) filters.Add(F.Eq(i => i._accountId, _accountId));

        // One output row per comboName, with the ticket count and the sum, min and max of price.
        var project = new BsonDocument
        {
            { "_id", "$comboName" },
            { "count", new BsonDocument("$sum", 1) },
            { "amount", new BsonDocument("$sum", "$price") },
            { "minPrice", new BsonDocument("$min", "$price") },
            { "maxPrice", new BsonDocument("$max", "$price") }
        };
        // Sorts by count, highest first; equal counts are ordered by higher amount.
        var sort = new BsonDocument { { "count", -1 }, { "amount", -1 } };

        var pipeline = C.Aggregate()
            .Match(F.And(filters))
            .Group(project)
            .Sort(sort);
        if (limit > 0) pipeline = pipeline.Limit(limit);

        var docs = await pipeline.ToListAsync();
        var list = new List<ComboSaleRank>(docs.Count);
        // A group whose key is not a string is labeled "-". A min or max that is not numeric
        // becomes 0.
        foreach (var d in docs)
            list.Add(new ComboSaleRank
            {
                comboName = d["_id"].IsString ? d["_id"].AsString : "-",
                count = d["count"].ToInt32(),
                amount = d["amount"].ToInt64(),
                minPrice = d.GetValue("minPrice", 0).IsNumeric ? d["minPrice"].ToInt64() : 0,
                maxPrice = d.GetValue("maxPrice", 0).IsNumeric ? d["maxPrice"].ToInt64() : 0
            });

        return list;
    }

    /// <summary>
    /// An empty id returns 0 without querying.
    /// </summary>
    public static Task<long> countByComboId(string _comboId)
    {
        if (string.IsNullOrEmpty(_comboId)) return Task.FromResult(0L);
        return count(F.Eq(i => i._comboId, _comboId));
    }

    /// <summary>
    /// The filter requires lastAppliedKey to differ from key, so an immediate repeat with the same
    /// key matches nothing and changes nothing. Only the last key is compared, so an older key can
    /// be applied again. Duration tickets also lose the used minutes from remainMinutes.
    /// </summary>
    public static async Task<ComboTicket?> applyUsage(string _id, long minutes, bool isDuration, string key, DateTime atUtc)
    {
        var update = U.Inc(i => i.usedMinutes, minutes)
            .Inc(i => i.usedCount, 1)
            .Set(i => i.lastAppliedKey, key)
            .Set(i => i.lastUsedAtUtc, atUtc);
        if (isDuration) update = update.Inc(i => i.remainMinutes, -minutes);

        return await updateAndGet(Fid(_id) & F.Ne(i => i.lastAppliedKey, key), false, false, update);
    }

    /// <summary>
    /// Selects Active tickets with no usable end stored, using the same missing-or-default test as
    /// usableUntilAfter. setUsableUntil writes that value for one id.
    /// </summary>
    public static Task<List<ComboTicket>> getWithoutUsableUntil()
        => getList(F.Eq(i => i.state, (int)ComboTicketState.Active)
                   & (F.Exists(i => i.usableUntilUtc, false) | F.Eq(i => i.usableUntilUtc, default(DateTime))));

    public static Task<UpdateResult> setUsableUntil(string _id, DateTime usableUntilUtc)
        => updateOneById(_id, false, U.Set(i => i.usableUntilUtc, usableUntilUtc));

    /// <summary>
    /// Paid Active or Exchanged tickets issued at or after sinceUtc that carry at least one product
    /// line.
    /// </summary>
    public static Task<List<ComboTicket>> getPaidWithProductsSince(DateTime sinceUtc)
        => getList(F.In(i => i.state, new[] { (int)ComboTicketState.Active, (int)ComboTicketState.Exchanged })
                   & F.Ne(i => i._ledgerId, null) & F.Gte(i => i.issuedAtUtc, sinceUtc)
                   & F.SizeGt(i => i.products, 0));

    /// <summary>
    /// Sets the ledger id with no condition on state.
    /// </summary>
    public static Task<UpdateResult> markPaid(string _id, string _ledgerId)
        => updateOneById(_id, false, U.Set(i => i._ledgerId, _ledgerId));

    /// <summary>
    /// Only an Active ticket that has never been used can be cancelled. Not(Gt(usedCount, 0)) also
    /// matches documents where the zero count was not written.
    /// </summary>
    public static async Task<ComboTicket?> cancel(string _id, string _cancelLedgerId, DateTime atUtc)
    {
        var update = U.Set(i => i.state, (int)ComboTicketState.Canceled)
            .Set(i => i.canceledAtUtc, atUtc)
            .SetOrUnset(i => i._cancelLedgerId, _cancelLedgerId);

        return await updateAndGet(Fid(_id) & F.Eq(i => i.state, (int)ComboTicketState.Active)
                                  & F.Not(F.Gt(i => i.usedCount, 0)), false, false, update);
    }

    /// <summary>
    /// Only an Active ticket can move to Exchanged.
    /// </summary>
    public static async Task<ComboTicket?> markExchanged(string _id, string _toTicketId, DateTime atUtc)
    {
        var update = U.Set(i => i.state, (int)ComboTicketState.Exchanged)
            .Set(i => i._exchangedToTicketId, _toTicketId)
            .Set(i => i.exchangedAtUtc, atUtc);
        return await updateAndGet(Fid(_id) & F.Eq(i => i.state, (int)ComboTicketState.Active), false, false,
            update);
    }

    /// <summary>
    /// Restores Active only when the ticket is Exchanged and points at the given target ticket, so
    /// a mismatched target changes nothing.
    /// </summary>
    public static async Task<ComboTicket?> revertExchanged(string _id, string _toTicketId)
    {
        var update = U.Set(i => i.state, (int)ComboTicketState.Active)
            .Unset(i => i._exchangedToTicketId).Unset(i => i.exchangedAtUtc);
        return await updateAndGet(Fid(_id) & F.Eq(i => i.state, (int)ComboTicketState.Exchanged)
                                  & F.Eq(i => i._exchangedToTicketId, _toTicketId), false, false, update);
    }
}

/// <summary>
/// One row of getSaleRanking: a combo name and its sale totals.
/// </summary>
public class ComboSaleRank
{
    /// <summary>
    /// The group key; "-" when the name was not a string.
    /// </summary>
    public string comboName { get; set; } = "";

    /// <summary>
    /// 판매 건수
    /// </summary>
    public int count { get; set; }
    
    /// <summary>
    /// 판매 금액
    /// </summary>
    public long amount { get; set; }
    
    /// <summary>
    /// 최소 판매 금액
    /// </summary>
    public long minPrice { get; set; }

    /// <summary>
    /// 최대 판매 금액
    /// </summary>
    public long maxPrice { get; set; }
}
