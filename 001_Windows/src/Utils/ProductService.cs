using BelvoVex.Models;
using norveRio;

namespace BelvoVex.Utils;

//! Product 검증 — 판매 가능 상품 조회와 잔여 수량 검사 (clamp).
//! 단말이 보낸 수량을 신뢰하지 않음. 수량 기준은 재고 누계(product_stock) - 예약 수량 합계(ProductOrderCache).
public static class ProductService
{
    public class ProductList
    {
        public List<Product>                      products = new List<Product>();
        public List<ProductCategory>              categories = new List<ProductCategory>();
        public List<ProductUnit>                  units = new List<ProductUnit>();
        public List<Product>                      sides = new List<Product>();
        public Dictionary<string, Product>        sideMap = new Dictionary<string, Product>();	// productId → Product, sides[] 해석용

        //! product.sides의 ObjectId 목록을 실제 사이드 Product로 해석 (공백/누락은 무시)
        public List<Product> getSidesOf(Product product) {
            return ProductService.resolveSides(product, this.sideMap, this.sides);
        }
    }

    //! 판매 가능한 상품 목록 (비활성 제외). DB 준비 전이면 null.
    public static async Task<ProductList?> getListAsync() {
        if (!Global.isDbReady) return null;

        var result = new ProductList();
        foreach (var p in await Product.getListSorted()) {
            if (!p.getIsActive()) continue;

            if (p.isSide()) {
                result.sides.Add(p);
                if (!string.IsNullOrEmpty(p._id)) result.sideMap[p._id] = p;
            }
            else result.products.Add(p);
        }

        // Categories and units are loaded only when at least one non-side product exists;
        // otherwise they stay as empty lists.
        if (result.products.Count == 0) return result;

        result.categories = await ProductCategory.getListSorted();
        result.units = await ProductUnit.getListSorted();
        return result;
    }

    //! product.sides(ObjectId 목록)를 실제 사이드 Product로 해석 — 주문 가능한 사이드만 (공백/누락/비활성/잘못된 ID 무시)
    public static List<Product> resolveSides(Product product, Dictionary<string, Product> sideMap, IEnumerable<Product> sortedSides) {
        var sides = new List<Product>();
        if (product.isSide() || product.sides == null || product.sides.Count == 0) return sides;

        // Iterating the sorted sides keeps the sort order and ignores the order in product.sides.
        // Each side appears at most once, even if its id is listed twice.
        foreach (var side in sortedSides) {
            if (string.IsNullOrEmpty(side._id)) continue;
            // sideMap holds only active sides from getListAsync, so any side missing from the map
            // is skipped.
            if (!sideMap.ContainsKey(side._id)) continue;
            if (!product.hasSide(side._id)) continue;

            sides.Add(side);
        }
        return sides;
    }

    //! 주문 가능한 상품 1건 (활성 상품만, DB 최신 조회)
    public static async Task<Product?> getSellableAsync(string _id) {
        if (!Global.isDbReady || string.IsNullOrEmpty(_id)) return null;

        var product = await Product.getById<string>(_id);
        if (product == null || !product.getIsActive()) return null;

        return product;
    }

    //! 잔여 = 재고 누계(product_stock 전체) - 주문 cart 잔류분(ProductOrderCache.getReservedQtyMap). 음수면 초과
    public static async Task<Dictionary<string, long>> getRemainMapAsync() {
        var map = new Dictionary<string, long>();
        foreach (var (_productId, stock) in await ProductStock.getMapAll())
            map[_productId] = stock.getTotalQty();

        //! 주문 cart 잔류분(ProductOrderCache.getReservedQtyMap) 차감
        foreach (var (_productId, reservedQty) in ProductOrderCache.getReservedQtyMap()) {
            // A product that is reserved but has no stock record starts at 0 and goes negative.
            // Example: 3 reserved gives -3.
            long totalQty; map.TryGetValue(_productId, out totalQty);
            map[_productId] = totalQty - reservedQty;
        }
        return map;
    }

    //! productId의 잔여 (없으면 0)
    public static long getRemain(Dictionary<string, long> remainMap, string _productId) {
        long remain;
        // An empty id or an unknown product counts as 0 remaining, which means sold out.
        if (string.IsNullOrEmpty(_productId) || !remainMap.TryGetValue(_productId, out remain)) return 0;
        return remain;
    }

    //! 일반 상품 항목용 최대 주문 수량 (0~99)
    public static int toOrderableQty(long remain) {
        // A negative remain (oversold) gives 0. Example: -3 gives 0, and 150 gives 99.
        return (int)Math.Clamp(remain, 0, 99);
    }

    //! 사이드 항목용 최대 주문 수량 (0~9801)
    public static int toSideOrderableQty(long remain) {
        // A negative remain gives 0 here too.
        return (int)Math.Clamp(remain, 0, 9801);
    }

    //! 재고 부족 검사 — 잔여 = 재고 누계(product_stock 전체) - 예약 수량(ProductOrderCache 합산).
    //! ownLines = 이 판매 대상이 갖고 있는 cart 잔류분 line — 본인 것은 잔여에 되돌려 계산해 스스로 차단되지 않게 한다.
    public static async Task<StockShortage?> findShortageAsync(IEnumerable<ProductOrderLine> lines, IEnumerable<ProductOrderLine>? ownLines = null) {
        //! 동일 상품 라인 합산
        var requested = new Dictionary<string, (string name, long qty)>();
        foreach (var line in lines) {
            if (string.IsNullOrEmpty(line._productId) || line.quantity <= 0) continue;
            requested.TryGetValue(line._productId, out var prev);
            // Quantities add up, and the first non-null name is kept. Example: lines of 2 and 3
            // for one product give 5.
            requested[line._productId] = (prev.name ?? line.name, prev.qty + line.quantity);
        }
        if (requested.Count == 0) return null;

        var own = sumByProduct(ownLines);

        //! 주문 차단 시간대 우선: 차단 중인 상품은 본인 잔류분까지만 허용하고 시간 안내를 반환
        var blockedMap = await getOrderBlockedMapAsync(DateTime.UtcNow);
        foreach (var (_productId, (name, qty)) in requested)
            if (blockedMap.TryGetValue(_productId, out var blockedProduct)) {
                long ownQty; own.TryGetValue(_productId, out ownQty);
                if (qty > ownQty)
                    return new StockShortage {
                        productId = _productId, name = name, requested = qty, remain = ownQty,
                        isOrderBlocked = true, rangesText = blockedProduct.getOrderBlockText(),
                    };
            }

        var remainMap = await getRemainMapAsync();
        foreach (var (_productId, (name, qty)) in requested) {
            //! 본인 cart 잔류분(own) 포함 — 전역 잔여가 음수여도 본인 잔류분까지는 허용
            long myQty; own.TryGetValue(_productId, out myQty);
            // Own lines are already counted in the reserved total, so they are added back.
            // Example: global remain -2 and own 3 gives max(3, 1) = 3. Global 5 and own 2 gives 7.
            var remain = Math.Max(myQty, getRemain(remainMap, _productId) + myQty);
            // Only the first short product is returned, in dictionary order.
            if (qty > remain)
                return new StockShortage { productId = _productId, name = name, requested = qty, remain = remain };
        }
        return null;
    }

    //! 지금 주문이 차단된 (orderBlockEnabled && isOrderBlockedAt(now)) 상품 map
    public static async Task<Dictionary<string, Product>> getOrderBlockedMapAsync(DateTime nowUtc) {
        // The enabled flag is filtered in the DB, and the time window is checked in memory against
        // nowUtc.
        var products = await Product.getList(Product.F.Eq(p => p.orderBlockEnabled, true));
        var map = new Dictionary<string, Product>();
        foreach (var product in products) {
            if (string.IsNullOrEmpty(product._id)) continue;
            if (!product.isOrderBlockedAt(nowUtc)) continue;
            map[product._id] = product;
        }
        return map;
    }

    //! productId→합산수량
    public static Dictionary<string, long> sumByProduct(IEnumerable<ProductOrderLine>? lines) {
        var map = new Dictionary<string, long>();
        if (lines == null) return map;
        foreach (var line in lines) {
            if (string.IsNullOrEmpty(line._productId) || line.quantity <= 0) continue;
            long prev; map.TryGetValue(line._productId, out prev);
            map[line._productId] = prev + line.quantity;
        }
        return map;
    }

    public class StockShortage {
        public string productId = "";
        public string name = "";
        public long requested;
        public long remain;
        public bool isOrderBlocked = false;	//! true = 재고 부족이 아닌 주문 차단 시간대, rangesText에 차단 시간 안내
        public string rangesText = "";	//! 주문 차단 시간 안내 문구
    }
}
