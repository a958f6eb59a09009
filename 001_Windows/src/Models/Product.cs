using Lanrenor;
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Driver;
using norveRio;

namespace BelvoVex.Models;

// 상품 종류 (Product.type)
public enum ProductType
{
    Product,
    Side = 2,
}

// 판매 시 재고를 빼는 곳 (Product.sellDeductFrom)
public enum ProductSellDeduct
{
    Warehouse,
    Display,
}

// 상품이 속한 카테고리
public class ProductCategoryRef
{
    [BsonRepresentation(BsonType.ObjectId)]
    public string _categoryId { get; set; }
}

// 상품에 붙는 사이드
public class ProductSideRef
{
    [BsonRepresentation(BsonType.ObjectId)]
    public string _sideId { get; set; }
}

[BsonIgnoreExtraElements]
[wCollectionBase2(collectionName = "Product")]
public class Product : wCollectionBase2<Product>
{
    [BsonId]
    [BsonRepresentation(BsonType.ObjectId)]
    public string _id { get; set; }

    [BsonRepresentation(BsonType.ObjectId)]
    public string _storeId { get; set; }

    // ProductType
    [BsonIgnoreIfDefault]
    public int type { get; set; }

    public string name { get; set; } = "";

    [BsonIgnoreIfNull]
    public string description { get; set; }

    public List<ProductCategoryRef> categories { get; set; } = new List<ProductCategoryRef>();

    [BsonRepresentation(BsonType.ObjectId)]
    public string _unitId { get; set; }

    public long listPrice { get; set; }

    [BsonIgnoreIfDefault]
    public long discount { get; set; }

    [BsonIgnoreIfDefault]
    public long costPrice { get; set; }

    // 한 박스의 낱개 수 (0 = 미설정)
    [BsonIgnoreIfDefault]
    public int unitsPerBox { get; set; }

    [BsonIgnoreIfDefault]
    public bool hasImage { get; set; }

    // 이미지 파일 개정 번호 (ProductImageStore)
    [BsonIgnoreIfDefault]
    public long imageRevision { get; set; }

    [BsonIgnoreIfNull]
    public bool? isActive { get; set; }

    // ProductSellDeduct
    [BsonIgnoreIfDefault]
    public int sellDeductFrom { get; set; }

    [BsonIgnoreIfDefault]
    public bool orderBlockEnabled { get; set; }

    [BsonIgnoreIfNull]
    public List<OrderBlockRange> orderBlockRanges { get; set; }

    // 사이드: 한 주문에 담을 수 있는 수 (1..99)
    [BsonIgnoreIfDefault]
    public int maxPerOrder { get; set; }

    // 상품: 붙는 사이드 (최대 10개)
    [BsonIgnoreIfNull]
    public List<ProductSideRef> sides { get; set; }

    public int sortOrder { get; set; }

    public DateTime registerDate { get; set; }

    public bool isSide() => type == (int)ProductType.Side;
    public bool getIsActive() => isActive ?? true;
    public long getSalePrice() => Math.Max(0L, listPrice - discount);
    public int getMaxPerOrder() => maxPerOrder > 0 ? maxPerOrder : 1;
    public ProductSellDeduct getSellDeductFrom() => (ProductSellDeduct)sellDeductFrom;

    public bool hasCategory(string _categoryId)
    {
        if (string.IsNullOrEmpty(_categoryId)) return false;
        foreach (ProductCategoryRef i in categories) if (i._categoryId == _categoryId) return true;
        return false;
    }

    public bool hasSide(string _sideId)
    {
        if (string.IsNullOrEmpty(_sideId) || sides == null) return false;
        foreach (ProductSideRef i in sides) if (i._sideId == _sideId) return true;
        return false;
    }

    // 차단 시간대 문구. 차단을 쓰지 않으면 빈 문자열
    public string getOrderBlockText() => orderBlockEnabled ? OrderBlockTime.format(orderBlockRanges) : "";

    public bool isOrderBlockedAt(DateTime nowUtc)
    {
        if (!orderBlockEnabled) return false;
        int cur = OrderBlockTime.toMinuteOfDay(DateTime.SpecifyKind(nowUtc, DateTimeKind.Utc).ToLocalTime());
        foreach (OrderBlockRange i in OrderBlockTime.normalize(orderBlockRanges))
        {
            if (i.fromMinute < i.toMinute ? (cur >= i.fromMinute && cur < i.toMinute) : (cur >= i.fromMinute || cur < i.toMinute))        // overnight
                return true;
        }
        return false;
    }

    public bool hasSameOrderBlock(Product other)
    {
        if (orderBlockEnabled != other.orderBlockEnabled) return false;
        List<OrderBlockRange> a = OrderBlockTime.normalize(orderBlockRanges);
        List<OrderBlockRange> b = OrderBlockTime.normalize(other.orderBlockRanges);
        return a.Count == b.Count && a.Zip(b).All(i => i.First.fromMinute == i.Second.fromMinute && i.First.toMinute == i.Second.toMinute);
    }

    public static Task<List<Product>> getListSorted()
    {
        return getList(null, S.Ascending(i => i.sortOrder).Ascending(i => i.registerDate));
    }

    public static Task<bool> existsName(string name, string exceptId = null)
    {
        FilterDefinition<Product> filter = F.Eq(i => i.name, name);
        if (!string.IsNullOrEmpty(exceptId)) filter &= F.Ne(i => i._id, exceptId);
        return exists(filter);
    }

    public static async Task<int> getNextSortOrder()
    {
        Product last = await get(null, S.Descending(i => i.sortOrder));
        return last == null ? 0 : last.sortOrder + 1;
    }

    public static Task updateSortOrders(IEnumerable<string> orderedIds)
    {
        List<WriteModel<Product>> operations = new List<WriteModel<Product>>();
        int sortOrder = 0;
        foreach (string _id in orderedIds)
        {
            if (string.IsNullOrEmpty(_id)) continue;
            operations.Add(new UpdateOneModel<Product>(Fid(_id), U.Set(i => i.sortOrder, sortOrder)));
            ++sortOrder;
        }
        return operations.Count > 0 ? bulkWrite(operations, false) : Task.CompletedTask;
    }

    // ranges가 null이면 각 상품의 기존 시간대를 둔 채 사용 여부만 바꾼다.
    public static Task<UpdateResult> updateOrderBlockByIds(IEnumerable<string> _ids, bool enabled, List<OrderBlockRange> ranges)
    {
        UpdateDefinition<Product> update = U.Set(i => i.orderBlockEnabled, enabled);
        if (ranges != null)
            update = ranges.Count == 0 ? update.Unset(i => i.orderBlockRanges) : update.Set(i => i.orderBlockRanges, ranges);
        return updateManyByIds(_ids, false, update);
    }

    private static FilterDefinition<Product> categoryFilter(string _categoryId) => F.ElemMatch(i => i.categories, Builders<ProductCategoryRef>.Filter.Eq(i => i._categoryId, _categoryId));
    private static FilterDefinition<Product> sideFilter(string _sideId) => F.ElemMatch(i => i.sides, Builders<ProductSideRef>.Filter.Eq(i => i._sideId, _sideId));

    public static Task<long> countByCategory(string _categoryId) => count(categoryFilter(_categoryId));
    public static Task<long> countBySide(string _sideId) => count(sideFilter(_sideId));
    public static Task<long> countByUnit(string _unitId) => count(F.Eq(i => i._unitId, _unitId));

    public static Task<UpdateResult> removeCategory(string _categoryId)
    {
        return updateMany(categoryFilter(_categoryId), false, U.PullFilter(i => i.categories, Builders<ProductCategoryRef>.Filter.Eq(i => i._categoryId, _categoryId)));
    }

    public static Task<UpdateResult> removeSide(string _sideId)
    {
        return updateMany(sideFilter(_sideId), false, U.PullFilter(i => i.sides, Builders<ProductSideRef>.Filter.Eq(i => i._sideId, _sideId)));
    }

    // 카테고리별 상품 수
    public static async Task<Dictionary<string, int>> getCategoryCountMap()
    {
        Dictionary<string, int> countMap = new Dictionary<string, int>();
        List<BsonDocument> groups = await C.Aggregate()
            .Unwind(i => i.categories)
            .Group(new BsonDocument
            {
                { "_id", "$categories._categoryId" },
                { "count", new BsonDocument("$sum", 1) }
            })
            .ToListAsync();
        foreach (BsonDocument item in groups)
        {
            BsonValue key = item["_id"];
            if (key.IsObjectId) countMap[key.AsObjectId.ToString()] = item["count"].AsInt32;
        }
        return countMap;
    }

    // 단위별 상품 수
    public static Task<Dictionary<string, int>> getUnitCountMap() => Global.countByObjectIdField<Product>(C, F.Empty, nameof(_unitId));
}
