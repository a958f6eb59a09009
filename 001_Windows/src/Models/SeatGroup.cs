/*
 * Stores seat groups, each with a name, a display order and an embedded list of prices per member
 * group. New groups take the highest sortOrder plus one, and reordering rewrites the order as a
 * 0-based run. Prices are either replaced as a whole list or pulled by member group. ensureSeeded
 * creates the Standard group once per store, using a flag on the store record to avoid repeats.
 */
using MongoDB.Bson;
using MongoDB.Driver;
using MongoDB.Bson.Serialization.Attributes;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using norveRio;

using FB = MongoDB.Driver.Builders<BelvoVex.Models.SeatGroup>;

namespace BelvoVex.Models
{
    /* 席位组：名称 + 各会员组的价格
     * 初始化：ensureSeeded 在店里尚未初始化时加 1 个 seedName 组 */
    [BsonIgnoreExtraElements]
    [wCollectionBase2(collectionName = "SeatGroup")]
    public class SeatGroup : wCollectionBase2<SeatGroup>
    {
        /* 初始化时加入的组名 */
        public const string seedName = "Standard";
        public const int maxNameLength = 32;
        /// <summary>
        /// Eight digits fit well within int, which is the type of each price.
        /// </summary>
        public const int maxPrice = 99999999;// 价格上限（8 位）

        [BsonId]
        [BsonRepresentation(MongoDB.Bson.BsonType.ObjectId)]
        public string _id { set; get; }

        [BsonRepresentation(MongoDB.Bson.BsonType.ObjectId)]
        public string _storeId { set; get; }

        /* 席位组名 */
        public string name { set; get; } = "";

        /* 显示顺序（0 起步连番）*/
        public int sortOrder { set; get; }

        /* 各会员组价格设定 */
        public List<SeatGroupPrice> prices { set; get; } = new List<SeatGroupPrice>();

        /* 登记时间 */
        public DateTime registerDate { set; get; }

        /* 取按显示顺（sortOrder、registerDate 升序）排列的席位组表 */
        public static Task<List<SeatGroup>> getListSorted()
        {
            // registerDate breaks ties between equal sortOrder values.
            return getList(null, S.Ascending(i => i.sortOrder).Ascending(i => i.registerDate), null, 0, 0);
        }

        /* 席位组名重复检查（增改共用） */
        public static Task<bool> existsName(string name, string exceptId = null)
        {
            MongoDB.Driver.FilterDefinition<SeatGroup> f = F.Eq(i => i.name, name);
            // exceptId lets a rename ignore the group being renamed, so it does not clash with its
            // own name.
            if (!string.IsNullOrEmpty(exceptId)) f &= F.Ne(i => i._id, exceptId);
            return exists(f);
        }

        /* 最大顺序 + 1（无记录时返回 0）*/
        public static async Task<int> getNextSortOrder()
        {
            SeatGroup maxGroup = await get(null, S.Descending(i => i.sortOrder));
            // A highest existing order of 2 gives 3, and no groups gives 0.
            return maxGroup == null ? 0 : maxGroup.sortOrder + 1;
        }

        /* 新登记（sortOrder 取当前最大 + 1）*/
        public static async Task<SeatGroup> insert(string _storeId, string name)
        {
            SeatGroup doc = new SeatGroup
            {
                _storeId = _storeId,
                name = name,
                sortOrder = await getNextSortOrder(),
                registerDate = DateTime.UtcNow
            };
            // Resolves to the inherited single-document insert, not to this method.
            return await insert(doc);
        }

        /* 修改名 */
        public static Task<MongoDB.Driver.UpdateResult> updateName(string _id, string name)
        {
            return updateOneById(_id, false, U.Set(i => i.name, name));
        }

        /* 按 orderedIds（当前显示顺）顺序重写 sortOrder（0 起步连番）*/
        public static Task updateSortOrders(IEnumerable<string> orderedIds)
        {
            var models = new List<MongoDB.Driver.WriteModel<SeatGroup>>();
            int order = 0;
            foreach (string id in orderedIds)
            {
                // Empty ids are skipped without consuming an order number, so the stored orders
                // stay consecutive.
                if (string.IsNullOrEmpty(id)) continue;
                models.Add(new MongoDB.Driver.UpdateOneModel<SeatGroup>(Fid(id), U.Set(i => i.sortOrder, order)));
                order++;
            }
            if (models.Count == 0) return Task.CompletedTask;
            return bulkWrite(models);
        }

        /* 覆盖保存整组的会员组价格 */
        public static Task<MongoDB.Driver.UpdateResult> updatePrices(string _id, List<SeatGroupPrice> prices)
        {
            // The whole list is overwritten, so a member group missing from prices becomes unset,
            // and getPrice reads it as 0.
            return updateOneById(_id, false, U.Set(i => i.prices, prices));
        }

        /* 会员组被删除时：清所有席位组里指向该会员组的价格行 */
        public static Task<MongoDB.Driver.UpdateResult> removeMemberGroup(string _memberGroupId)
        {
            // Pulls every prices entry whose _memberGroupId matches. Because it goes through
            // updateMany, one call can cover several seat groups.
            MongoDB.Driver.UpdateDefinition<SeatGroup> u = U.PullFilter(
                i => i.prices,
                MongoDB.Driver.Builders<SeatGroupPrice>.Filter.Eq(i => i._memberGroupId, _memberGroupId));
            return updateMany(null, false, u);
        }

        /* 店里尚未初始化时加 1 个 seedName 组，并记下已初始化，不重复 */
        public static async Task ensureSeeded(string _storeId)
        {
            if (string.IsNullOrEmpty(_storeId)) return;
            StoreLocal sv = await StoreLocal.getById(_storeId);
            // Nothing happens for an unknown store or for one already marked as seeded.
            if (sv == null || sv.seatGroupSeeded) return;
            // The group is inserted before the flag is set. If the insert throws, the flag stays
            // false and a later call tries again. If the flag update fails after the insert, the
            // next call adds another Standard group.
            await insert(_storeId, seedName);
            await StoreLocal.updateOneById(_storeId, true, StoreLocal.U.Set(i => i.seatGroupSeeded, true));
        }

        /* 对照表（会员组 _id → 价格） */
        public Dictionary<string, int> getPriceMap()
        {
            var map = new Dictionary<string, int>();
            foreach (SeatGroupPrice sp in prices)
            {
                // Rows without a member group id are left out, and a repeated id keeps the last
                // row's price.
                if (string.IsNullOrEmpty(sp._memberGroupId)) continue;
                map[sp._memberGroupId] = sp.price;
            }
            return map;
        }

        /* 某会员组的价格（未设 0） */
        public int getPrice(string _memberGroupId)
        {
            if (string.IsNullOrEmpty(_memberGroupId)) return 0;
            foreach (SeatGroupPrice sp in prices)
            {
                // The first matching row wins, whereas getPriceMap keeps the last row when an id
                // repeats.
                if (sp._memberGroupId == _memberGroupId) return sp.price;
            }
            // No matching row means no price has been set, which reads as 0.
            return 0;
        }
    }

    /* 席位组里某会员组的价格（内嵌行）
     * 无行 = 未设 = 0 元；会员组被删时由 removeMemberGroup 清掉 */
    public class SeatGroupPrice
    {
        [BsonRepresentation(MongoDB.Bson.BsonType.ObjectId)]
        public string _memberGroupId { set; get; }
        public int price { set; get; }
    }
}
