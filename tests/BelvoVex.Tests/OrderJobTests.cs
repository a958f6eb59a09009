using BelvoVex.Models;
using BelvoVex.Utils;
using BelvoVex.Utils.Printing;
using Lanrenor;
using static BelvoVex.Tests.ProductJobTests;

namespace BelvoVex.Tests;

/// <summary>상품 주문(MongoDB 대역 위에서): 판매, 사이드 선택, 결제, 편집, 취소 — 주문이 잡고 돌려주는 재고와 지갑 — 그리고 영수증 문구.</summary>
[Collection("CounterDb")]
public sealed class OrderJobTests
{
    internal static async Task<ClientAccount> member(long wallet)
    {
        ClientAccount account = await ClientAccount.insert("m" + newId(), new string('a', 64), "Kim", "", "", "", "");
        if (wallet > 0) Assert.True((await Wallet.chargeAsync(account._id!, PayMethod.Cash, wallet, null)).isOk);
        return account;
    }

    internal static async Task<Product> stocked(long price, long warehouse, ProductType type = ProductType.Product, params string[] sideIds)
    {
        Product product = await addProduct("order", price, type, null, sideIds);
        Assert.True((await InventoryService.applyAsync(InventoryLogType.ReceivePiece, product._id, warehouse, null)).isOk);
        return product;
    }

    internal static ProductOrderLine line(Product product, int quantity, int? sideOf = null)
        => new ProductOrderLine { _productId = product._id, name = product.name, unitPrice = product.getSalePrice(), quantity = quantity, sideOf = sideOf };

    private static async Task<(long warehouse, long display)> stockOf(Product product)
    {
        ProductStock stock = await ProductStock.getById(product._id);
        return (stock.warehouseQty, stock.displayQty);
    }

    private static async Task<long> walletOf(ClientAccount account) => (await ClientAccount.getById(account._id!)).walletMain;

    // 좌석이 보낸 주문 (카운터가 좌석 주문 요청을 처리하는 길)
    private static Task<ProductOrderService.Outcome> seatOrder(ClientAccount account, string orderId, ProductOrderService.SeatOrderLine line)
        => ProductOrderService.handleAsync(ProductOrderMode.Ensure, newId(), ClientSession.issue(account._id!), orderId, PayMethod.Cash, [line]);

    private static async Task<ProductOrder> claimedSeatOrder(ClientAccount account, Product product, int quantity)
    {
        string orderId = newId();
        Assert.Equal(ProductOrderResult.Ok, (await seatOrder(account, orderId, new() { productId = product._id, quantity = quantity })).result);
        ProductOrder claimed = (await ProductOrderService.claimAsync(await ProductOrder.getById(orderId))).order;
        Assert.Equal(ProductOrderState.Claiming, claimed.getState());
        return claimed;
    }

    [Fact]
    public async Task walkInCounterSaleIsPaidOnDeliveryAndTakesTheStockDisplayFirst()
    {
        Product product = await stocked(12000, 4);
        await Product.updateOneById(product._id, false, Product.U.Set(i => i.sellDeductFrom, (int)ProductSellDeduct.Display));
        await InventoryService.applyAsync(InventoryLogType.DisplaySet, product._id, 1, null);

        ProductOrderService.CreateResult created = await ProductOrderService.createByCounterAsync(ProductOrderKind.CounterSale,
            ProductSellTarget.walkIn()._accountId, null, 0, null, [line(product, 2)], PayMethod.Cash, " paid later ");
        Assert.True(created.isMarked && !created.isPaid);
        Assert.Equal(ProductOrderState.Preparing, created.order.getState());
        Assert.Equal(24000, created.order.totalAmount);

        // 결제 수단 없이는 전달하지 않고 준비 상태로 되돌린다
        Assert.Equal(WalletFailReason.InvalidType, (await ProductOrderService.markDeliveredAsync(created.order)).reason);
        Assert.Equal(ProductOrderState.Preparing, (await ProductOrder.getById(created.order._id)).getState());

        ProductOrderService.DeliverResult delivered = await ProductOrderService.markDeliveredAsync(created.order, PayMethod.Card, "card");
        Assert.True(delivered.isOk && delivered.isPaid && delivered.isStockApplied);
        ProductOrder stored = await ProductOrder.getById(created.order._id);
        Assert.Equal(ProductOrderState.Delivered, stored.getState());
        Assert.Equal((int)PayMethod.Card, stored.method);
        Ledger sale = await Ledger.getById(stored._ledgerId);
        Assert.Equal((24000, (int)LedgerType.ProductSale, (int)PayMethod.Card), (sale.amount, sale.type, sale.method));
        // 진열대 1개를 먼저, 나머지 1개는 창고에서
        Assert.Equal((2, 0), await stockOf(product));
        Assert.True(stored.isWalkIn());
        Assert.Null(sale._accountId);
    }

    [Fact]
    public async Task seatOrderTakesStoredPricesAndOnlyTheSidesLinkedToTheProduct()
    {
        Product side = await stocked(3000, 20, ProductType.Side);
        Product loose = await stocked(3000, 20, ProductType.Side);
        Product product = await stocked(20000, 5, ProductType.Product, side._id);

        string orderId = newId();
        ProductOrderService.Outcome outcome = await seatOrder(await member(0), orderId,
            new() { productId = product._id, quantity = 2, sides = [(side._id, 2)] });
        Assert.Equal(ProductOrderResult.Ok, outcome.result);
        Assert.Contains(outcome.list, i => i._id == orderId);

        ProductOrder stored = await ProductOrder.getById(orderId);
        Assert.Equal(ProductOrderState.Pending, stored.getState());
        Assert.Equal([(product._id, 2, (int?)null), (side._id, 4, 0)], stored.lines.Select(i => (i._productId, i.quantity, i.sideOf)));
        Assert.Equal(2 * 20000 + 4 * 3000, stored.totalAmount);
        Assert.Equal($"{product.name} 2 (+{side.name} 4)", stored.getLinesText());

        // 연결되지 않은 사이드, 한 주문 상한(2)을 넘는 사이드는 주문 전체를 거절한다
        string refused = newId();
        Assert.Equal(ProductOrderResult.InvalidProduct, (await seatOrder(await member(0), refused,
            new() { productId = product._id, quantity = 1, sides = [(loose._id, 1)] })).result);
        Assert.Equal(ProductOrderResult.InvalidProduct, (await seatOrder(await member(0), refused,
            new() { productId = product._id, quantity = 1, sides = [(side._id, 3)] })).result);
        Assert.Null(await ProductOrder.getById(refused));
    }

    [Fact]
    public async Task claimedSeatOrderPaidFromTheWalletGetsItsLedgerRowOnce()
    {
        ClientAccount account = await member(30000);
        Product product = await stocked(10000, 5);
        ProductOrder order = await claimedSeatOrder(account, product, 2);
        Assert.Null((await ProductOrderService.claimAsync(order)).order); // 이미 맡은 주문

        ProductOrderService.PrepareResult paid = await ProductOrderService.prepareAsync(order, PayMethod.Wallet, null);
        Assert.True(paid.isPaid && paid.isMarked);
        Assert.Equal(10000, await walletOf(account));
        ProductOrder stored = await ProductOrder.getById(order._id);
        Assert.Equal((ProductOrderState.Preparing, paid.ledgerId), (stored.getState(), stored._ledgerId));
        Assert.Equal(-20000, (await Ledger.getById(paid.ledgerId)).mainDelta);

        // 두 번째 결제는 받지 않는다
        Assert.Equal(WalletFailReason.InvalidType, (await ProductOrderService.prepareAsync(stored, PayMethod.Wallet, null)).reason);
        Assert.Equal(10000, await walletOf(account));
    }

    [Fact]
    public async Task walletShortOfTheOrderLeavesTheWalletAndTheOrderAsTheyWere()
    {
        ClientAccount account = await member(5000);
        Product product = await stocked(10000, 5);
        ProductOrder order = await claimedSeatOrder(account, product, 1);

        Assert.Equal(WalletFailReason.Insufficient, (await ProductOrderService.prepareAsync(order, PayMethod.Wallet, null)).reason);
        Assert.Equal(ProductOrderState.Claiming, (await ProductOrder.getById(order._id)).getState());

        // 카운터 판매는 만든 주문을 지운다
        ProductOrderService.CreateResult sale = await ProductOrderService.createByCounterAsync(ProductOrderKind.CounterSale,
            account._id!, null, 0, null, [line(product, 1)], PayMethod.Wallet, null);
        Assert.True(sale.isRolledBack);
        Assert.Equal(WalletFailReason.Insufficient, sale.reason);
        Assert.Null(await ProductOrder.getById(sale.order!._id));
        Assert.Equal(5000, await walletOf(account));
    }

    [Fact]
    public async Task editingAClaimedOrderStoresTheNewLinesWithinTheStock()
    {
        Product product = await stocked(10000, 4);
        Product other = await stocked(7000, 10);
        ProductOrder order = await claimedSeatOrder(await member(0), product, 1);

        ProductOrderService.EditResult edited = await ProductOrderService.applyLinesAsync(order, [line(product, 3), line(other, 2)]);
        Assert.NotNull(edited.order);
        ProductOrder stored = await ProductOrder.getById(order._id);
        Assert.Equal([3, 2], stored.lines.Select(i => i.quantity));
        Assert.Equal(44000, stored.totalAmount);

        // 재고 4개 중 이 주문이 이미 가진 3개를 빼고 남은 만큼까지만
        ProductOrderService.EditResult over = await ProductOrderService.applyLinesAsync(stored, [line(product, 5)]);
        Assert.Null(over.order);
        Assert.Equal((5, 4), (over.shortage!.requested, over.shortage.remain));
        Assert.Equal(44000, (await ProductOrder.getById(order._id)).totalAmount);
    }

    [Fact]
    public async Task cancelingADeliveredWalletSaleRefundsTheWalletAndRestoresTheStockOnce()
    {
        ClientAccount account = await member(50000);
        Product product = await stocked(10000, 5);
        ProductOrderService.CreateResult sale = await ProductOrderService.createByCounterAsync(ProductOrderKind.CounterSale,
            account._id!, null, 0, null, [line(product, 3)], PayMethod.Wallet, null);
        Assert.True(sale.isPaid);
        Assert.True((await ProductOrderService.markDeliveredAsync(sale.order!)).isStockApplied);
        Assert.Equal((20000, (2L, 0L)), (await walletOf(account), await stockOf(product)));

        ProductOrderService.CancelResult canceled = await ProductOrderService.cancelByCounterAsync(sale.order, ProductOrderCancelReason.SaleMistake, "wrong");
        Assert.True(canceled.isOk && canceled.isRefunded && canceled.isStockRestored);
        Assert.Equal((50000, (5L, 0L)), (await walletOf(account), await stockOf(product)));
        ProductOrder stored = await ProductOrder.getById(sale.order._id);
        Assert.Equal((ProductOrderState.Canceled, (int)ProductOrderState.Delivered, "wrong"), (stored.getState(), stored.canceledFromState, stored.cancelNote));
        Assert.Equal(30000, (await Ledger.getById(stored._refundLedgerId)).mainDelta);

        // 다시 취소해도 두 번 돌려주지 않는다
        Assert.True((await ProductOrderService.cancelByCounterAsync(stored, ProductOrderCancelReason.Other, null)).isOk);
        Assert.Equal((50000, (5L, 0L)), (await walletOf(account), await stockOf(product)));
        Assert.Single(await InventoryLog.getList(InventoryLog.F.Eq(i => i._orderId, stored._id) & InventoryLog.F.Eq(i => i.type, (int)InventoryLogType.SaleCancel)));
    }

    [Fact]
    public async Task counterGiftIsPreparedWithoutPaymentAndItsCancelGivesTheStockBack()
    {
        ClientAccount account = await member(10000);
        Product product = await stocked(15000, 3);
        ProductOrderService.CreateResult gift = await ProductOrderService.createByCounterAsync(ProductOrderKind.CounterGift,
            account._id!, null, 0, null, [line(product, 2)], PayMethod.Cash, " birthday ");
        Assert.True(gift.isMarked && !gift.isPaid);
        Assert.Equal((ProductOrderState.Preparing, (int)PayMethod.None, "birthday"), (gift.order!.getState(), gift.order.method, gift.order.note));
        Assert.Equal(WalletFailReason.InvalidType, (await ProductOrderService.prepareAsync(gift.order, PayMethod.Wallet, null)).reason);

        ProductOrderService.DeliverResult delivered = await ProductOrderService.markDeliveredAsync(gift.order);
        Assert.True(delivered.isOk && !delivered.isPaid);
        Assert.Equal((1L, 0L), await stockOf(product));
        Assert.Single(await InventoryLog.getList(InventoryLog.F.Eq(i => i._orderId, gift.order._id) & InventoryLog.F.Eq(i => i.type, (int)InventoryLogType.Gift)));

        ProductOrderService.CancelResult canceled = await ProductOrderService.cancelByCounterAsync(gift.order, ProductOrderCancelReason.Other, null);
        Assert.True(canceled.isOk && !canceled.isRefunded && canceled.isStockRestored);
        Assert.Equal((3L, 0L), await stockOf(product));
        Assert.Single(await InventoryLog.getList(InventoryLog.F.Eq(i => i._orderId, gift.order._id) & InventoryLog.F.Eq(i => i.type, (int)InventoryLogType.GiftCancel)));
        Assert.Equal(10000, await walletOf(account));
    }

    [Fact]
    public async Task aSeatMayCancelOnlyItsOwnOrderWhileItWaits()
    {
        ClientAccount owner = await member(0);
        Product product = await stocked(10000, 5);
        string orderId = newId();
        Assert.Equal(ProductOrderResult.Ok, (await seatOrder(owner, orderId, new() { productId = product._id, quantity = 1 })).result);

        Task<ProductOrderService.Outcome> cancel(ClientAccount by) => ProductOrderService.handleAsync(ProductOrderMode.Cancel, newId(),
            ClientSession.issue(by._id!), orderId, PayMethod.None, []);
        Assert.Equal(ProductOrderResult.Forbidden, (await cancel(await member(0))).result);
        Assert.Equal(ProductOrderResult.Ok, (await cancel(owner)).result);
        Assert.Equal(ProductOrderState.Canceled, (await ProductOrder.getById(orderId)).getState());
        Assert.DoesNotContain(ProductOrderCache.all(), i => i._id == orderId);
        Assert.Equal(ProductOrderResult.NotCancelable, (await cancel(owner)).result);
    }

    [Fact]
    public async Task ordersAreRefusedInTheBlockTimeAndBeyondWhatOpenOrdersLeave()
    {
        Product product = await stocked(10000, 5);

        // 열린 좌석 주문 3개가 재고 5개 중 3개를 잡는다
        ProductOrder open = await claimedSeatOrder(await member(0), product, 3);
        ProductOrderService.CreateResult over = await ProductOrderService.createByCounterAsync(ProductOrderKind.CounterSale,
            (await member(0))._id!, null, 0, null, [line(product, 3)], PayMethod.Cash, null);
        Assert.Equal((3, 2, false), (over.shortage!.requested, over.shortage.remain, over.shortage.isOrderBlocked));
        Assert.Null(over.order);

        await Product.updateOrderBlockByIds([product._id], true, aroundNow());
        ProductOrderService.CreateResult blocked = await ProductOrderService.createByCounterAsync(ProductOrderKind.CounterGift,
            (await member(0))._id!, null, 0, null, [line(product, 1)], PayMethod.None, null);
        Assert.True(blocked.shortage!.isOrderBlocked);
        Assert.Equal((await Product.getById(product._id)).getOrderBlockText(), blocked.shortage.rangesText);

        // 차단 중에도 편집하는 주문은 이미 가진 수량까지는 둘 수 있다
        Assert.NotNull((await ProductOrderService.applyLinesAsync(open, [line(product, 2)])).order);
        Assert.True((await ProductOrderService.applyLinesAsync(open, [line(product, 4)])).shortage!.isOrderBlocked);
    }

    [Fact]
    public async Task linesOutOfShapeAreRefusedBeforeAnythingIsStored()
    {
        Product side = await stocked(3000, 20, ProductType.Side);
        Product product = await stocked(20000, 5, ProductType.Product, side._id);
        ClientAccount account = await member(0);

        // 사이드 수량은 본 상품 수량의 배수여야 한다
        ProductOrderService.CreateResult odd = await ProductOrderService.createByCounterAsync(ProductOrderKind.CounterSale,
            account._id!, null, 0, null, [line(product, 2), line(side, 3, 0)], PayMethod.Cash, null);
        Assert.Equal(WalletFailReason.InvalidAmount, odd.reason);
        Assert.False(odd.isCreated);

        // 본 상품 없이 앞에 선 사이드는 편집으로도 들어가지 않는다
        ProductOrder order = await claimedSeatOrder(account, product, 1);
        Assert.Null((await ProductOrderService.applyLinesAsync(order, [line(side, 1, 0), line(product, 1)])).order);
        Assert.Equal([product._id], (await ProductOrder.getById(order._id)).lines.Select(i => i._productId));
    }

    [Fact]
    public async Task printedReceiptIsCountedOnTheOrderAndTheOpenList()
    {
        Product product = await stocked(10000, 5);
        ProductOrder order = await claimedSeatOrder(await member(0), product, 1);

        await ProductOrderService.markPrintedAsync(order);
        ProductOrder printed = await ProductOrderService.markPrintedAsync(order);
        Assert.Equal(2, printed.printCount);
        Assert.NotNull((await ProductOrder.getById(order._id)).printedAt);
        Assert.Equal(2, ProductOrderCache.getById(order._id).printCount);
    }

    [Fact]
    public void receiptTextFallsBackToTheDefaultLanguageAndFormatsInItsCulture()
    {
        string previous = norveRio.wCommon.baseDirectory;
        try
        {
            for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
                if (File.Exists(Path.Combine(dir.FullName, "Lanrenor.sln")))
                    norveRio.wCommon.baseDirectory = Path.Combine(dir.FullName, "001_Windows");

            ReceiptText rt = ReceiptText.load("xx-none");
            Assert.Equal("vi-vn", rt.code);
            Assert.NotEqual("Receipt_TitlePaid", rt["Receipt_TitlePaid"]);
            Assert.Equal("Receipt_NoSuchKey", rt["Receipt_NoSuchKey"]);
            Assert.Equal("25/03/2026 14:05", rt.formatDateTime(new DateTime(2026, 3, 25, 14, 5, 0, DateTimeKind.Local)));
        }
        finally
        {
            norveRio.wCommon.baseDirectory = previous;
        }
    }
}
