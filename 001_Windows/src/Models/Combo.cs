/*
 * Describes a sellable combo stored in MongoDB: price, duration, validity, a weekday and
 * time-of-day sales window, a usage window, and embedded seat-group and product references. The
 * instance helpers read these fields. The time price falls back to price, and the sale checks turn
 * UTC into local time before testing the weekday bitmask and the minute window. In these checks,
 * equal bounds mean all day and reversed bounds mean overnight. The static helpers list combos in
 * display order, check name uniqueness, renumber orders in bulk, and remove or count embedded
 * references by id.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Driver;
using norveRio;
namespace BelvoVex.Models;

[BsonIgnoreExtraElements]
[wCollectionBase2(collectionName = "Combo")]
public class Combo : wCollectionBase2<Combo> {
    public const int maxNameLength = 32;
    public const long maxPrice = 99999999;
    public const int maxDurationMinutes = 6000;     // 100 hours
    public const int maxValidDays = 366;            // 1 year
    public const int minutesPerDay = 1440;

    [BsonId]
    [BsonRepresentation(BsonType.ObjectId)]
    public string? _id { get; set; }
    [BsonRepresentation(BsonType.ObjectId)]
    public string? _storeId { get; set; }
    public string name { get; set; } = "";
    public long price { get; set; } = 0;
    [BsonIgnoreIfNull]
    public long? timePrice { get; set; }
    public int type { get; set; }
    [BsonIgnoreIfDefault]
    public int durationMinutes { get; set; } = 0;
    /// <summary>
    /// Only 0 is left out on write; a stored document without the field reads back as 1 from the
    /// initializer.
    /// </summary>
    [BsonIgnoreIfDefault]
    public int validDays { get; set; } = 1;
    [BsonIgnoreIfDefault]
    public int saleWeekdayMask { get; set; } = 0;        // 0 = any day, Bit b (DayOfWeek: Sunday=0..Saturday=6) = selling allowed on that weekday
    [BsonIgnoreIfDefault]
    public int saleFromMinute { get; set; } = 0;          // 0..1439 minute of day (local time)
    [BsonIgnoreIfDefault]
    public int saleToMinute { get; set; } = 0;            // 0..1439 minute of day (local time), equal to saleFromMinute = all day
    [BsonIgnoreIfDefault]
    public int fromMinute { get; set; } = 0;              // 0..1439 minute of day (local time), equal to toMinute = all day
    [BsonIgnoreIfDefault]
    public int toMinute { get; set; } = 0;                // 0..1439 minute of day (local time), less than fromMinute = overnight
    public int sortOrder { get; set; } = 0;
    /// <summary>
    /// Null counts as active, both in getIsActive and in the Ne-false filter of isBundledInActive.
    /// </summary>
    [BsonIgnoreIfNull]
    public bool? isActive { get; set; }
    public DateTime registerDate { get; set; }
    public List<ComboSeatGroup> seatGroups { get; set; } = new List<ComboSeatGroup>();
    public List<ComboProduct> products { get; set; } = new List<ComboProduct>();

    public Lanrenor.ComboType getType() => (Lanrenor.ComboType)type;
    public bool getIsActive() => isActive ?? true;
    /// <summary>
    /// Example: price 5000 and timePrice 3000 give 3000 with one bundled product; with no products
    /// they give 5000 and timePrice is ignored.
    /// </summary>
    public long getTimePrice() => (products.Count > 0) ? (timePrice ?? price) : price;                  // without products, time price equals price
    public bool isAllDay() => fromMinute == toMinute;
    public bool isOvernight() => toMinute < fromMinute;
    public bool isSellableAt(DateTime nowUtc) {
        if(!getIsActive()) return false;
        // SpecifyKind forces the value to be treated as UTC, so the conversion happens even if the
        // value arrives marked Local.
        DateTime local = DateTime.SpecifyKind(nowUtc, DateTimeKind.Utc).ToLocalTime();
        return (isSaleWeekdayAllowed(local.DayOfWeek) && isSaleTimeAllowed(local));
    }
    /// <summary>
    /// Example: Monday plus Friday is 2 + 32 = 34; Monday tests 34 &amp; 2, which is non-zero, so
    /// it is allowed, while Sunday tests 34 &amp; 1 = 0.
    /// </summary>
    public bool isSaleWeekdayAllowed(DayOfWeek day) => (saleWeekdayMask == 0) || ((saleWeekdayMask & (1 << (int)day)) != 0);
    public bool isSaleTimeAllowed(DateTime local) {
        if(saleFromMinute == saleToMinute) return true;
        int cur = local.Hour * 60 + local.Minute;
        // The end minute is exclusive; the overnight branch below covers, for example, from 1320
        // (22:00) to 120 (02:00), where 23:30 (1410) and 01:00 (60) pass but 12:00 (720) fails.
        if(saleFromMinute < saleToMinute) return ((cur >= saleFromMinute) && (cur < saleToMinute));
        return ((cur >= saleFromMinute) || (cur < saleToMinute));       // overnight window
    }
    /// <summary>
    /// True when either the weekday limit or the time-of-day limit is in effect.
    /// </summary>
    public bool hasSaleLimit() => ((saleWeekdayMask != 0) || (saleFromMinute != saleToMinute));
    public bool hasSeatGroup(string _seatGroupId) {
        if(string.IsNullOrEmpty(_seatGroupId)) return false;
        foreach(ComboSeatGroup i in seatGroups) if(i._seatGroupId == _seatGroupId) return true;
        return false;
    }

    public static Task<List<Combo>> getListSorted() {
        // registerDate breaks ties between combos with the same sortOrder.
        return getList(null, S.Ascending(i => i.sortOrder).Ascending(i => i.registerDate));
    }
    public static Task<bool> existsName(string name, string? exceptId = null) {
        FilterDefinition<Combo> filter = F.Eq(i => i.name, name);
        // Leaves out the combo being edited, so keeping its own name does not count as a clash.
        if(!string.IsNullOrEmpty(exceptId)) filter &= F.Ne(i => i._id, exceptId);
        return exists(filter);
    }
    public static async Task<int> getNextSortOrder() {        // 0 when empty
        // Takes the combo with the highest sortOrder; for example, a highest value of 4 returns 5.
        Combo? last = await get(null, S.Descending(i => i.sortOrder));
        return (last == null) ? 0 : last.sortOrder + 1;
    }
    public static Task updateSortOrders(IEnumerable<string> orderedIds) {        // sortOrder 0..N-1 in the given order
        List<WriteModel<Combo>> operations = new List<WriteModel<Combo>>();
        int sortOrder = 0;
        foreach(string _id in orderedIds) {
            // Skipped ids use no number, so the sequence stays contiguous: ["a", "", "b"] gives a
            // = 0 and b = 1; combos missing from the list keep their old sortOrder.
            if(string.IsNullOrEmpty(_id)) continue;
            operations.Add(new UpdateOneModel<Combo>(Fid(_id), U.Set(i => i.sortOrder, sortOrder)));
            ++sortOrder;
        }
        // The MongoDB driver rejects an empty bulk write, so nothing is sent when there are no
        // operations.
        return (operations.Count > 0) ? bulkWrite(operations) : Task.CompletedTask;
    }

    public static Task<UpdateResult> removeSeatGroup(string _seatGroupId) {
        // Pulls every embedded entry with this seat group id out of the seatGroups arrays;
        // updateMany is given no filter.
        UpdateDefinition<Combo> update = U.PullFilter(i => i.seatGroups, Builders<ComboSeatGroup>.Filter.Eq(i => i._seatGroupId, _seatGroupId));
        return updateMany(null, false, update);
    }
    public static Task<long> countBySeatGroup(string _seatGroupId) {      // total count, not limited to paging
        // An empty id returns 0 without querying.
        if(string.IsNullOrEmpty(_seatGroupId)) return Task.FromResult(0L);
        return count(F.ElemMatch(i => i.seatGroups, Builders<ComboSeatGroup>.Filter.Eq(i => i._seatGroupId, _seatGroupId)));
    }
    // Products are bundled in the Combo document itself
    public static Task<UpdateResult> removeProduct(string _productId) {
        UpdateDefinition<Combo> update = U.PullFilter(i => i.products, Builders<ComboProduct>.Filter.Eq(i => i._productId, _productId));
        return updateMany(null, false, update);
    }
    public static Task<long> countByProduct(string _productId) {      // total count, not limited to paging
        if(string.IsNullOrEmpty(_productId)) return Task.FromResult(0L);
        return count(F.ElemMatch(i => i.products, Builders<ComboProduct>.Filter.Eq(i => i._productId, _productId)));
    }
    public static async Task<bool> isBundledInActive(string _productId) {      // true when at least one non-inactive combo bundles the product
        if(string.IsNullOrEmpty(_productId)) return false;
        // Ne false matches combos whose isActive is true or absent, in line with getIsActive.
        return await exists(F.ElemMatch(i => i.products, Builders<ComboProduct>.Filter.Eq(i => i._productId, _productId)) & F.Ne(i => i.isActive, false));
    }
}

/// <summary>
/// Element of Combo.seatGroups, matched by _seatGroupId in hasSeatGroup, removeSeatGroup and
/// countBySeatGroup.
/// </summary>
public class ComboSeatGroup {
    [BsonRepresentation(BsonType.ObjectId)]
    public string? _seatGroupId { get; set; }
    public string name { get; set; } = "";       // snapshot saved at the moment of addition
}

/// <summary>
/// Element of Combo.products, matched by _productId in removeProduct, countByProduct and
/// isBundledInActive.
/// </summary>
public class ComboProduct {
    [BsonRepresentation(BsonType.ObjectId)]
    public string? _productId { get; set; }
    public string name { get; set; } = "";       // snapshot saved at the moment of addition
    public int quantity { get; set; } = 0;
}
