/*
 * Holds a store's stock as warehouse and display counts in boxes, with the total being their sum.
 * getMapAll loads every stock document into a map keyed by _id.
 */
using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Bson;
using System;
using System.Threading.Tasks;
using norveRio;

using FB = MongoDB.Driver.Builders<BelvoVex.Models.ProductStock>;

namespace BelvoVex.Models
{
    /* 商品库存（仓库库存 WH 与前台库存 DI 两种，单位统一为「箱」，范围 [0, maxQty]）
     *   总数量 = warehouseQty + displayQty
     */
    [BsonIgnoreExtraElements]
    [wCollectionBase2(collectionName = "ProductStock")]
    public class ProductStock : wCollectionBase2<ProductStock>
    {
        /// <summary>
        /// Upper bound for each of the two counts, giving the [0, maxQty] range in the class
        /// comment.
        /// </summary>
        public const long maxQty = 9999999L;

        [BsonId]
        [BsonRepresentation(MongoDB.Bson.BsonType.ObjectId)]
        public string _id { set; get; }

        /* 店舗内部編號ID */
        [BsonRepresentation(MongoDB.Bson.BsonType.ObjectId)]
        public string _storeId { set; get; }

        /* WH（仓库库存） */
        public long warehouseQty { set; get; }

        /* DI（前台库存） */
        public long displayQty { set; get; }

        /* 更新时间 */
        public DateTime updateDate { set; get; }

        /* 总数量（WH + DI） */
        public long getTotalQty()
        {
            // Both counts are long, so the sum stays in range when each count is at most maxQty.
            return warehouseQty + displayQty;
        }

        /* 获取全部库存映射（_id → 库存） */
        public static async Task<System.Collections.Generic.Dictionary<string, ProductStock>> getMapAll()
        {
            var map = new System.Collections.Generic.Dictionary<string, ProductStock>();
            System.Collections.Generic.List<ProductStock> list = await getList();
            foreach (ProductStock f in list)
            {
                // Documents with an empty _id are skipped. If two documents share an _id, the
                // later one in the list replaces the earlier.
                if (!string.IsNullOrEmpty(f._id)) map[f._id] = f;
            }
            return map;
        }
    }
}
