/*
 * Stores product categories with a name and a display order, and provides the ordered list, name
 * checks, creation, renaming and reordering. A new category goes to the end because insert reads
 * the highest sortOrder before writing. updateSortOrders rewrites the order as a 0-based run in
 * one bulk write.
 */
using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Bson;
using MongoDB.Driver;
using System.Threading.Tasks;
using norveRio;

using FB = MongoDB.Driver.Builders<BelvoVex.Models.ProductUnit>;

namespace BelvoVex.Models
{
    /* 品类（店内维护的商品分类，供商品按品类统计）。
     * 按 _storeId 区分门店；sortOrder 为显示顺序。 */
    [BsonIgnoreExtraElements]
    [wCollectionBase2(collectionName = "ProductUnit")]
    public class ProductUnit : wCollectionBase2<ProductUnit>
    {
        public const int maxNameLength = 32;

        [BsonId]
        [BsonRepresentation(MongoDB.Bson.BsonType.ObjectId)]
        public string _id { set; get; }

        [BsonRepresentation(MongoDB.Bson.BsonType.ObjectId)]
        public string _storeId { set; get; }

        /* 品类名 */
        public string name { set; get; } = "";

        /* 显示顺序（0 起步连番） */
        public int sortOrder { set; get; }

        /* 登记时间 */
        public System.DateTime registerDate { set; get; }

        /* 按显示顺序取品类表（sortOrder、registerDate 升序） */
        public static Task<System.Collections.Generic.List<ProductUnit>> getListSorted()
        {
            // registerDate breaks ties when two categories share a sortOrder.
            return getList(null, S.Ascending(i => i.sortOrder).Ascending(i => i.registerDate), null, 0, 0);
        }

        /* 品类名重复检查（增改共用） */
        public static Task<bool> existsName(string name, string exceptId = null)
        {
            MongoDB.Driver.FilterDefinition<ProductUnit> f = F.Eq(i => i.name, name);
            // On rename, passing the category's own id excludes it, so keeping the current name is
            // not counted as a duplicate.
            if (!string.IsNullOrEmpty(exceptId)) f &= F.Ne(i => i._id, exceptId);
            return exists(f);
        }

        /* 最大顺序 + 1（无记录时返回 0） */
        public static async Task<int> getNextSortOrder()
        {
            ProductUnit maxUnit = await get(null, S.Descending(i => i.sortOrder));
            // With a highest existing sortOrder of 4 the next value is 5, and an empty collection
            // starts at 0.
            return maxUnit == null ? 0 : maxUnit.sortOrder + 1;
        }

        /* 新登记（sortOrder 取当前最大 + 1） */
        public static async Task<ProductUnit> insert(string _storeId, string name)
        {
            ProductUnit doc = new ProductUnit
            {
                _storeId = _storeId,
                name = name,
                sortOrder = await getNextSortOrder(),
                registerDate = System.DateTime.UtcNow
            };
            // This resolves to the inherited single-document insert, not back to this two-argument
            // method.
            return await insert(doc);
        }

        /* 修改名 */
        public static Task<MongoDB.Driver.UpdateResult> updateName(string _id, string name)
        {
            return updateOneById(_id, false, U.Set(i => i.name, name));
        }

        /* 按 orderedIds（当前显示顺）顺序重写 sortOrder（0 起步连番） */
        public static Task updateSortOrders(System.Collections.Generic.IEnumerable<string> orderedIds)
        {
            var models = new System.Collections.Generic.List<MongoDB.Driver.WriteModel<ProductUnit>>();
            int order = 0;
            foreach (string id in orderedIds)
            {
                // Empty ids are skipped without taking a number, so [a, "", b] gives a 0 and b 1.
                // Ids left out of the list keep their old order.
                if (string.IsNullOrEmpty(id)) continue;
                models.Add(new MongoDB.Driver.UpdateOneModel<ProductUnit>(Fid(id), U.Set(i => i.sortOrder, order)));
                order++;
            }
            // Nothing is sent to the database when no id remains.
            if (models.Count == 0) return Task.CompletedTask;
            return bulkWrite(models);
        }
    }
}
