using BelvoVex.Models;
using BelvoVex.Utils;
using Lanrenor;
using MongoDB.Bson;

namespace BelvoVex.Tests;

/// <summary>상품 관리와 재고(MongoDB 대역 위에서): 목록과 사이드 연결, 마스터 이름, 주문 차단 시간대, 재고 조정과 기록.</summary>
[Collection("CounterDb")]
public sealed class ProductJobTests
{
    internal static string newId() => ObjectId.GenerateNewId().ToString();

    // 상품 편집 창이 저장하듯 넣는다
    internal static async Task<Product> addProduct(string name, long price, ProductType type = ProductType.Product, bool? isActive = null,
        params string[] sideIds)
    {
        Product product = new Product
        {
            _id = newId(), name = name + "-" + newId(), type = (int)type, listPrice = price, isActive = isActive,
            sides = sideIds.Length == 0 ? null : sideIds.Select(i => new ProductSideRef { _sideId = i }).ToList(),
            registerDate = DateTime.UtcNow, maxPerOrder = type == ProductType.Side ? 2 : 0,
        };
        await Product.insert(product);
        return product;
    }

    // 지금(현지 시각)을 앞뒤 한 시간 감싸는 차단 시간대
    internal static List<OrderBlockRange> aroundNow()
    {
        int now = OrderBlockTime.toMinuteOfDay(DateTime.Now);
        return [new OrderBlockRange { fromMinute = (now + 1380) % 1440, toMinute = (now + 60) % 1440 }];
    }

    [Fact]
    public async Task productListKeepsActiveProductsApartFromSidesAndResolvesOnlyLinkedSides()
    {
        Product side = await addProduct("side", 5000, ProductType.Side);
        Product offSide = await addProduct("side-off", 5000, ProductType.Side, false);
        Product otherSide = await addProduct("side-other", 5000, ProductType.Side);
        Product main = await addProduct("main", 20000, ProductType.Product, null, side._id, offSide._id);
        Product off = await addProduct("main-off", 20000, ProductType.Product, false);

        ProductService.ProductList list = await ProductService.getListAsync();

        Assert.Contains(list.products, i => i._id == main._id);
        Assert.DoesNotContain(list.products, i => i._id == off._id || i._id == side._id);
        Assert.Contains(list.sides, i => i._id == otherSide._id);
        Assert.DoesNotContain(list.sides, i => i._id == offSide._id);
        // 꺼진 사이드와 연결되지 않은 사이드는 빠진다
        Assert.Equal([side._id], list.getSidesOf(list.products.First(i => i._id == main._id)).Select(i => i._id));

        // 사이드를 지우면 상품의 연결도 빠진다 (상품 그리드의 삭제)
        await Product.removeSide(side._id);
        Assert.False((await Product.getById(main._id)).hasSide(side._id));
        Assert.Equal(0, await Product.countBySide(side._id));
    }

    [Fact]
    public void productImagesKeepOnlyTheSavedRevisionAndTheGridSweepsOrphans()
    {
        string previous = norveRio.wCommon.baseDirectory;
        norveRio.wCommon.baseDirectory = Path.Combine(Path.GetTempPath(), "bv-images-" + newId());
        try
        {
            string id = newId(), deleted = newId();
            Assert.True(ProductImageStore.write(id, 1, [1]));
            Assert.True(ProductImageStore.write(id, 2, [2]));
            Assert.True(ProductImageStore.write(deleted, 1, [3]));
            Assert.False(ProductImageStore.write(id, 0, [4]));

            // 편집 저장: 새 revision만 남긴다
            ProductImageStore.deleteOthers(id, 2);
            Assert.Null(ProductImageStore.read(id, 1));
            Assert.Equal([2], ProductImageStore.read(id, 2));

            // 상품 그리드: 살아 있는 상품의 현재 revision 외에는 지운다
            ProductImageStore.sweep(new Dictionary<string, long> { [id] = 2 });
            Assert.Null(ProductImageStore.read(deleted, 1));
            Assert.Equal([2], ProductImageStore.read(id, 2));
        }
        finally
        {
            Directory.Delete(norveRio.wCommon.baseDirectory, true);
            norveRio.wCommon.baseDirectory = previous;
        }
    }

    [Fact]
    public async Task masterNamesAddRenameCountAndDeleteThroughTheCategorySource()
    {
        var source = ProductMasterSources.category();
        string name = "cat-" + newId();

        await source.insert(newId(), name);
        Assert.True(await source.existsName(name, null));
        string id = (await source.getList()).Single(i => i.name == name).id;
        Assert.False(await source.existsName(name, id));

        await source.updateName(id, name + "-renamed");
        Assert.Contains(await source.getList(), i => i.id == id && i.name == name + "-renamed");

        Product product = new Product
        {
            _id = newId(), name = "in-" + name, registerDate = DateTime.UtcNow,
            categories = [new ProductCategoryRef { _categoryId = id }],
        };
        await Product.insert(product);
        Assert.Equal(1, await source.countRefs(id));
        Assert.Equal(1, (await source.getCountMap())[id]);

        // 지우면 카테고리도, 상품이 가진 참조도 없어진다
        await source.delete(id);
        Assert.DoesNotContain(await source.getList(), i => i.id == id);
        Assert.False((await Product.getById(product._id)).hasCategory(id));
    }

    [Fact]
    public async Task orderBlockIsStoredOnEveryChosenProductAndTurningItOffKeepsTheRanges()
    {
        Product a = await addProduct("block-a", 10000);
        Product b = await addProduct("block-b", 10000);

        await Product.updateOrderBlockByIds([a._id, b._id], true, aroundNow());

        Dictionary<string, Product> blocked = await ProductService.getOrderBlockedMapAsync(DateTime.UtcNow);
        Assert.True(blocked.ContainsKey(a._id) && blocked.ContainsKey(b._id));
        Assert.True((await Product.getById(a._id)).hasSameOrderBlock(await Product.getById(b._id)));

        // 사용만 끈다 (시간대 null): 시간대는 남고 차단은 풀린다
        await Product.updateOrderBlockByIds([a._id], false, null);
        Product stored = await Product.getById(a._id);
        Assert.Single(stored.orderBlockRanges);
        Assert.False((await ProductService.getOrderBlockedMapAsync(DateTime.UtcNow)).ContainsKey(a._id));

        // 빈 시간대는 필드를 지운다
        await Product.updateOrderBlockByIds([b._id], true, []);
        Assert.Null((await Product.getById(b._id)).orderBlockRanges);
    }

    [Fact]
    public async Task inventoryAdjustmentsMoveTheStockAndLeaveALogThatAddsUpToIt()
    {
        Product product = await addProduct("stock", 10000);
        await Product.updateOneById(product._id, false, Product.U.Set(i => i.unitsPerBox, 12));

        Assert.True((await InventoryService.applyAsync(InventoryLogType.ReceiveBox, product._id, 3, " box ")).isOk);
        InventoryResult moved = await InventoryService.applyAsync(InventoryLogType.DisplaySet, product._id, 10, null);
        Assert.Equal((26, 10), (moved.warehouseAfter, moved.displayAfter));
        Assert.True((await InventoryService.applyAsync(InventoryLogType.Return, product._id, 6, null)).isOk);
        Assert.True((await InventoryService.applyAsync(InventoryLogType.StockTake, product._id, 18, null)).isOk);

        ProductStock stock = await ProductStock.getById(product._id);
        Assert.Equal((18, 10), (stock.warehouseQty, stock.displayQty));
        Assert.Equal(28, ProductService.getRemain(await ProductService.getRemainMapAsync(), product._id));

        // 재고 기록 화면: 상품 이름과 종류로 거른 기록, 상자 입고는 낱개로 바꾼 수와 메모
        List<InventoryLog> logs = await InventoryLog.getList(InventoryLog.buildFilter(product.name, DateTime.Today, DateTime.Today, InventoryLog.allTypes));
        Assert.Equal(4, logs.Count);
        InventoryLog box = logs.Single(i => i.type == (int)InventoryLogType.ReceiveBox);
        Assert.Equal((36, 12, "box"), (box.warehouseDelta, box.unitsPerBox, box.note));
        Assert.Equal(28, (await InventoryService.getTodayDeltaMapAsync())[product._id]);
        InventoryAudit audit = await InventoryService.reconcileAsync(product._id);
        Assert.Equal((audit.warehouseQty, audit.displayQty), (audit.logWarehouseSum, audit.logDisplaySum));
    }

    [Fact]
    public async Task stockAdjustmentsNeverTakeTheWarehouseOrDisplayBelowZero()
    {
        Product product = await addProduct("stock-floor", 10000);
        Assert.Equal(InventoryFailReason.NoUnitsPerBox, (await InventoryService.applyAsync(InventoryLogType.ReceiveBox, product._id, 1, null)).reason);
        Assert.True((await InventoryService.applyAsync(InventoryLogType.ReceivePiece, product._id, 5, null)).isOk);

        // 가진 것보다 많이 반품하거나 진열할 수 없고, 아무것도 바뀌지 않는다
        Assert.Equal(InventoryFailReason.Insufficient, (await InventoryService.applyAsync(InventoryLogType.Return, product._id, 6, null)).reason);
        Assert.Equal(InventoryFailReason.Insufficient, (await InventoryService.applyAsync(InventoryLogType.DisplaySet, product._id, 6, null)).reason);
        Assert.Equal(InventoryFailReason.InvalidValue, (await InventoryService.applyAsync(InventoryLogType.ReceivePiece, product._id, -1, null)).reason);
        Assert.Equal(InventoryFailReason.Overflow, (await InventoryService.applyAsync(InventoryLogType.ReceivePiece, product._id, ProductStock.maxQty, null)).reason);
        Assert.Equal(InventoryFailReason.ProductNotFound, (await InventoryService.applyAsync(InventoryLogType.ReceivePiece, newId(), 1, null)).reason);

        ProductStock stock = await ProductStock.getById(product._id);
        Assert.Equal((5, 0), (stock.warehouseQty, stock.displayQty));
        Assert.Equal(1, (await InventoryService.reconcileAsync(product._id)).logCount);
    }
}
