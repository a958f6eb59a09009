/*
 * Stores reception shifts in MongoDB, where a shift whose endDate is null is still open. openAsync
 * inserts a shift with a new ObjectId string and no end date. getOpenAsync and getAtAsync look
 * shifts up by that open marker or by a point in time. closeAsync writes the end time and the
 * payment totals just once, because its filter matches only a still-open shift.
 */
using System.Threading.Tasks;
using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Driver;
using norveRio;

namespace BelvoVex.Models;

// Ca làm của lễ tân.

[BsonIgnoreExtraElements]
[wCollectionBase2("Shift")]
public class Shift : wCollectionBase2<Shift>
{
    [BsonId]
    [BsonRepresentation(MongoDB.Bson.BsonType.String)]
    public string? _id { get; set; }

    public System.DateTime startDate { get; set; }
    [BsonIgnoreIfNull] public System.DateTime? endDate { get; set; }
    public string _counterAccountId { get; set; } = "";
    [BsonIgnoreIfNull] public string? _nextAccountId { get; set; }
    [BsonIgnoreIfNull] public string? _closedByAccountId { get; set; }

    [BsonIgnoreIfDefault] public long cash { get; set; }
    [BsonIgnoreIfDefault] public long card { get; set; }
    [BsonIgnoreIfDefault] public long bank { get; set; }
    [BsonIgnoreIfDefault] public long total { get; set; }

    public static Task<Shift?> getOpenAsync()
    {
        // If several shifts are open, the one that started most recently is returned.
        return get(F.Eq(i => i.endDate, null), S.Descending(i => i.startDate));
    }

    public static Task<Shift?> getAtAsync(System.DateTime utc)
    {
        // A shift matches when it started at or before utc and is open or ends after utc. With a
        // 08:00–14:00 shift and an open shift from 14:00, a query at 14:00 matches only the open
        // one, and the latest start wins on overlap.
        return get(F.Lte(i => i.startDate, utc)
                   & (F.Eq(i => i.endDate, null) | F.Gt(i => i.endDate, utc)),
            S.Descending(i => i.startDate));
    }

    public static Task<Shift> openAsync(string? _counterAccountId, System.DateTime startUtc)
    {
        return insert(new Shift { _id = MongoDB.Bson.ObjectId.GenerateNewId().ToString(), _counterAccountId = _counterAccountId!, startDate = startUtc });
    }

    public static async System.Threading.Tasks.Task<bool> closeAsync(string _id, System.DateTime endUtc,
        string? _nextAccountId, string? _closedByAccountId, long cash, long card, long bank, long total)
    {
        // The endDate-null filter leaves an already closed shift untouched, so a repeated close
        // reports false.
        var result = await updateOne(
            Fid(_id) & F.Eq(i => i.endDate, null),
            isUpsert: false,
            update: U.Set(i => i.endDate, endUtc)
                .SetOrUnset(i => i._nextAccountId, _nextAccountId)
                .SetOrUnset(i => i._closedByAccountId, _closedByAccountId)
                .Set(i => i.cash, cash)
                .Set(i => i.card, card)
                .Set(i => i.bank, bank)
                .Set(i => i.total, total)
        );

        return result.ModifiedCount > 0;
    }
}
