/*
 * Stores product categories as documents and keeps a manual display order in sortOrder. A new
 * category is placed after the current highest sortOrder, and updateSortOrders rewrites the order
 * from an ordered list of ids in one bulk write. Duplicate names are detected by existsName;
 * insert and updateName do not check for them themselves.
 */
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Driver;
using System.Linq.Expressions;
using norveRio;

namespace BelvoVex.Models;

[BsonIgnoreExtraElements]
[wCollectionBase2(collectionName = "ProductCategory")]
public class ProductCategory : wCollectionBase2<ProductCategory>
{
    public const int maxNameLength = 32;

    [BsonId]
    [BsonRepresentation(BsonType.ObjectId)]
    public string? _id { get; set; }

    [BsonRepresentation(BsonType.ObjectId)]
    public string? _storeId { get; set; }

    public string name { get; set; } = "";

    public int sortOrder { get; set; }

    public DateTime registerDate { get; set; }

    public static Task<List<ProductCategory>> getListSorted()
    {
        return getList(
            null,
            S.Ascending(i => i.sortOrder).Ascending(i => i.registerDate),
            null,
            0,
            0
        );
    }

    /// <summary>
    /// When a category is renamed, exceptId leaves that category out, so its current name is not
    /// counted as a duplicate. A null or empty exceptId checks against all categories.
    /// </summary>
    public static Task<bool> existsName(string name, string? exceptId = null)
    {
        FilterDefinition<ProductCategory> f = F.Eq(i => i.name, name);
        if (!string.IsNullOrEmpty(exceptId))
            f &= F.Ne(i => i._id, exceptId);

        return exists(f);
    }

    public static async Task<int> getNextSortOrder()
    {
        ProductCategory? last = await get(null, S.Descending(i => i.sortOrder), null);
        // An empty collection gives 0; if the highest sortOrder is 4, the result is 5.
        return last == null ? 0 : last.sortOrder + 1;
    }

    /// <summary>
    /// registerDate is set in UTC and breaks ties between equal sortOrders in getListSorted.
    /// </summary>
    public static async Task<ProductCategory?> insert(string _storeId, string name)
    {
        ProductCategory r = new ProductCategory
        {
            _storeId = _storeId,
            name = name,
            sortOrder = await getNextSortOrder(),
            registerDate = DateTime.UtcNow
        };

        return await insert(r);
    }

    public static Task<UpdateResult> updateName(string _id, string name)
    {
        return updateOneById(_id, false, U.Set(i => i.name, name));
    }

    public static Task updateSortOrders(IEnumerable<string> orderedIds)
    {
        List<WriteModel<ProductCategory>> models = new();
        int pos = 0;
        // Null or empty ids are skipped without using up a position, so ["a", "", "b"] gives 0 and
        // 1. Categories not in the list keep their old sortOrder.
        foreach (string? id in orderedIds)
        {
            if (string.IsNullOrEmpty(id))
                continue;

            models.Add(
                new UpdateOneModel<ProductCategory>(
                    Fid(id),
                    U.Set(i => i.sortOrder, pos)));
            pos++;
        }

        // Returning early keeps an empty list away from bulkWrite, since the MongoDB driver
        // rejects a bulk write with no requests.
        if (models.Count == 0)
            return Task.CompletedTask;

        return bulkWrite(models, false);
    }
}
