using BelvoVex.Models;
using BelvoVex.Utils;
using Lanrenor;
using static BelvoVex.Tests.OrderJobTests;
using static BelvoVex.Tests.ProductJobTests;

namespace BelvoVex.Tests;

/// <summary>근무 교대와 교대 중 재고 변경(MongoDB 대역 위에서).</summary>
[Collection("CounterDb")]
public sealed class ShiftJobTests
{
    private static async Task<Account> staff()
    {
        Account account = new Account { _id = "staff-" + newId(), name = Global.encDec.encryptStr("Staff"), registrationDate = DateTime.UtcNow };
        await Account.insert(account);
        return account;
    }

    [Fact]
    public async Task handoverClosesTheShiftWithItsTotalsAndOpensTheNextStaffsShift()
    {
        for (Shift left; (left = await Shift.getOpenAsync()) != null;) // 열린 근무는 하나뿐이다
            await Shift.closeAsync(left._id!, DateTime.UtcNow, null, null, 0, 0, 0, 0);
        Account first = await staff(), second = await staff();
        Assert.Null(await ShiftService.admitAsync(first)); // 로그인이 근무를 연다

        Shift open = await Shift.getOpenAsync();
        Assert.Equal("Staff(" + first._id + ")", await ShiftService.getOwnerNameAsync(open));

        ClientAccount member = await OrderJobTests.member(10000);
        Assert.True((await Wallet.recordSaleAsync(member._id!, LedgerType.ProductSale, PayMethod.Bank, 7000, null, null, null)).isOk);
        DateTime now = DateTime.UnixEpoch.AddMilliseconds(Billing.nowMs() + 1000); // 저장되는 밀리초 단위
        RevenueTotals totals = await ShiftService.getTotalsAsync(open, now);
        Assert.Equal((10000, 7000), (totals.getAmount(PayMethod.Cash), totals.getAmount(PayMethod.Bank)));

        await ShiftService.handOverAsync(open, second, now, totals);

        Shift closed = await Shift.getById(open._id);
        Assert.Equal((now, second._id, 10000L, 7000L, totals.total), (closed.endDate, closed._nextAccountId, closed.cash, closed.bank, closed.total));
        Shift next = await Shift.getOpenAsync();
        Assert.NotEqual(open._id, next._id);
        Assert.Equal(second._id, next._counterAccountId);
        Assert.Equal(second._id, await ShiftService.admitAsync(first));
    }

    [Fact]
    public async Task shiftStockEditsFoldLocallyAndApplyInOrderUpToTheFirstFailure()
    {
        DateTime opened = DateTime.UtcNow.AddSeconds(-1);
        Product shelf = await stocked(10000, 5);
        Product scarce = await stocked(10000, 2);
        List<ShiftStockEdit> edits = [];

        // 같은 상품의 같은 종류 변경은 마지막 것으로 덮는다
        ShiftStockEdit.push(edits, new ShiftStockEdit { _productId = shelf._id, type = InventoryLogType.DisplaySet, value = 1 });
        ShiftStockEdit.push(edits, new ShiftStockEdit { _productId = shelf._id, type = InventoryLogType.DisplaySet, value = 3 });
        ShiftStockEdit.push(edits, new ShiftStockEdit { _productId = newId(), type = InventoryLogType.StockTake, value = 8 });
        ShiftStockEdit.push(edits, new ShiftStockEdit { _productId = scarce._id, type = InventoryLogType.DisplaySet, value = 3, productName = "scarce" });
        ShiftStockEdit.push(edits, new ShiftStockEdit { _productId = shelf._id, type = InventoryLogType.StockTake, value = 9 });
        Assert.Equal(4, edits.Count);
        Assert.Equal((9, 3), ShiftStockEdit.simulate(edits, shelf._id, 5, 0));
        // 교대 재고 창의 시작 재고 = 지금 재고 - 근무 시작 뒤 기록
        Assert.Equal((5, 0), (await InventoryLog.getSumsSinceAsync(opened))[shelf._id][(int)InventoryLogType.ReceivePiece]);

        // 지워진 상품의 변경은 버리고, 실패한 변경에서 멈춰 그것과 뒤의 것을 남긴다
        var failed = await ShiftService.applyStockEditsAsync(edits);
        Assert.Equal(("scarce", InventoryFailReason.Insufficient), (failed!.Value.edit.productName, failed.Value.result.reason));
        Assert.Equal([scarce._id, shelf._id], edits.Select(i => i._productId));
        ProductStock stock = await ProductStock.getById(shelf._id);
        Assert.Equal((2, 3), (stock.warehouseQty, stock.displayQty));

        edits.RemoveAt(0);
        Assert.Null(await ShiftService.applyStockEditsAsync(edits));
        Assert.Empty(edits);
        Assert.Equal(9, (await ProductStock.getById(shelf._id)).warehouseQty);
    }
}
