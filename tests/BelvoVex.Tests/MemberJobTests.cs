using BelvoVex.Models;
using BelvoVex.Utils;
using Lanrenor;

namespace BelvoVex.Tests;

/// <summary>회원: 목록·검색, 등록·수정, 충전창의 방식들, 양도, 콤보 판매와 취소, 그룹 배정, 회원 고르기.</summary>
[Collection("CounterDb")]
public sealed class MemberJobTests
{
    private static Task<ClientAccount> newMemberAsync(string name, long balance = 0) => newMemberAsync(name, balance, null);

    private static async Task<ClientAccount> newMemberAsync(string name, long balance, string? unifiedLoginId)
    {
        ClientAccount account = await ClientAccount.insert(Stand.unique("m"), new string('a', 64), name, "0901", "",
            unifiedLoginId == null ? "" : MongoDB.Bson.ObjectId.GenerateNewId().ToString(), unifiedLoginId ?? "");
        if (balance > 0) Assert.True((await Wallet.chargeAsync(account._id!, PayMethod.Cash, balance, null)).isOk);
        return await ClientAccount.getById(account._id!);
    }

    [Fact]
    public async Task memberListLeavesOutDeletedMembers()
    {
        ClientAccount kept = await newMemberAsync("Kept"), gone = await newMemberAsync("Gone");

        await ClientAccount.softDelete(gone._id!);

        List<ClientAccount> list = await ClientAccount.getListNotDeleted();
        Assert.Contains(list, i => i._id == kept._id);
        Assert.DoesNotContain(list, i => i._id == gone._id);
        Assert.True((await ClientAccount.getById(gone._id!)).deletedDate > DateTime.MinValue);
        Assert.Null(await ClientAccount.getByLoginId(gone.loginId));
    }

    [Fact]
    public async Task memberEditAddsAMemberAndChangesThePasswordOnlyWhenOneIsTyped()
    {
        string name = "  Lan Anh ", phone = " 0912 ", email = "";
        Assert.True(ClientAccountService.validateProfile(ref name, ref phone, ref email));
        string loginId = ClientAccount.normalizeLoginId(" " + Stand.unique("Edit") + " ");
        Assert.Equal(ClientAccountResult.Ok, await ClientAccountService.checkLoginIdAsync(loginId));
        ClientAccount created = await ClientAccount.insert(loginId, ClientAccountCredential.hash("first"), name, phone, email, "", "");
        Assert.Equal(ClientAccountResult.Duplicate, await ClientAccountService.checkLoginIdAsync(loginId));

        await ClientAccount.updateProfile(created._id!, "Lan", "0913", "lan@example.com", "");
        ClientAccount stored = await ClientAccount.getById(created._id!);
        Assert.Equal(("Lan", "0913", "lan@example.com"), (stored.getName(), stored.getPhone(), stored.getEmail()));
        Assert.Equal(ClientAccountCredential.hash("first"), stored.pwHash);

        await ClientAccount.updateProfile(created._id!, "Lan", "0913", "", ClientAccountCredential.hash("second"));
        stored = await ClientAccount.getById(created._id!);
        Assert.Equal(ClientAccountCredential.hash("second"), stored.pwHash);

        string tooLong = new string('x', 33), none = "", blank = "";
        Assert.False(ClientAccountService.validateProfile(ref tooLong, ref none, ref blank));
    }

    [Fact]
    public async Task chargeWindowModesMoveTheWalletAndRefundsStopAtTheCharge()
    {
        ClientAccount member = await newMemberAsync("Charge");
        WalletResult charge = await Wallet.chargeAsync(member._id!, PayMethod.Card, 10000, null);

        WalletResult refund = await Wallet.refundAsync(member._id!, PayMethod.Card, 4000, "back", charge.ledgerId!, null);
        Assert.True(refund.isOk);
        Assert.Equal(6000, await Ledger.getRefundableById(charge.ledgerId!));
        Assert.Equal(WalletFailReason.RefundExceeded, (await Wallet.refundAsync(member._id!, PayMethod.Card, 6001, null, charge.ledgerId!, null)).reason);
        Assert.True((await Wallet.chargeRevokeAsync(member._id!, PayMethod.Card, 1000, null)).isOk);
        Assert.True((await Wallet.bonusAsync(member._id!, 2000, null)).isOk);
        Assert.Equal(WalletFailReason.Insufficient, (await Wallet.bonusRevokeAsync(member._id!, 2001, null)).reason);
        Assert.Equal(WalletFailReason.InvalidAmount, (await Wallet.chargeAsync(member._id!, PayMethod.Cash, 0, null)).reason);

        ClientAccount stored = await ClientAccount.getById(member._id!);
        Assert.Equal((5000L, 2000L, 5000L, 2000L), (stored.walletMain, stored.walletBonus, stored.chargedNet, stored.bonusPaidNet));
        Assert.True(Wallet.verifyWallet(stored));
        Ledger row = await Ledger.getById(refund.ledgerId!);
        Assert.Equal(((int)LedgerType.Refund, -4000L, charge.ledgerId), (row.type, row.mainDelta, row._refId));

        // DB에서 손댄 지갑과 원장은 서명이 맞지 않는다
        stored.walletMain = 1_000_000;
        Assert.False(Wallet.verifyWallet(stored));
        row.mainDelta = -1;
        Assert.False(Wallet.verifyLedger(row));
    }

    [Fact]
    public async Task transferMovesMainBalanceWithLinkedRowsAndRefusesWhatItCannotMove()
    {
        ClientAccount from = await newMemberAsync("From", 10000), to = await newMemberAsync("To");

        TransferResult moved = await Wallet.transferAsync(from._id!, to._id!, 3000, "gift");

        Assert.True(moved.isOk);
        ClientAccount a = await ClientAccount.getById(from._id!), b = await ClientAccount.getById(to._id!);
        Assert.Equal((7000L, 3000L, 3000L), (a.walletMain, a.transferredOut, b.walletMain));
        Ledger outRow = await Ledger.getById(moved.from!.ledgerId!), inRow = await Ledger.getById(moved.to!.ledgerId!);
        Assert.Equal(((int)LedgerType.TransferOut, to._id), (outRow.type, outRow._peerAccountId));
        Assert.Equal(((int)LedgerType.TransferIn, outRow._id, 3000L), (inRow.type, inRow._refId, inRow.mainDelta));

        Assert.Equal(WalletFailReason.SameAccount, (await Wallet.transferAsync(from._id!, from._id!, 1, null)).reason);
        Assert.Equal(WalletFailReason.Insufficient, (await Wallet.transferAsync(from._id!, to._id!, 7001, null)).reason);
        Assert.Equal(WalletFailReason.NotFound, (await Wallet.transferAsync(from._id!, "0123456789abcdef01234567", 1000, null)).reason);
        Assert.Equal(7000, (await ClientAccount.getById(from._id!)).walletMain);
    }

    [Fact]
    public async Task comboSellWritesAPaidTicketAndTakesThePrice()
    {
        SeatGroup seats = await Stand.seatGroupAsync();
        Combo combo = await Stand.comboAsync(15000, 180, seats);
        ClientAccount member = await newMemberAsync("Combo", 20000);

        ComboResult sold = await ComboService.sellAsync(member._id!, combo, PayMethod.Wallet, "sold");

        Assert.True(sold.isOk);
        ComboTicket ticket = await ComboTicket.getById(sold.ticket!._id);
        Assert.Equal((ComboTicketState.Active, sold.ledgerId, 180L), (ticket.getState(), ticket._ledgerId, ticket.remainMinutes));
        Assert.True(ticket.isUsableAt(DateTime.UtcNow) && ticket.hasSeatGroup(seats._id));
        Assert.Equal(5000, (await ClientAccount.getById(member._id!)).walletMain);
        Ledger sale = await Ledger.getById(sold.ledgerId!);
        Assert.Equal(((int)LedgerType.ComboSale, -15000L, ticket._id), (sale.type, sale.mainDelta, sale._refId));

        // 좌석의 콤보 목록(좌석 PC의 콤보 목록 요청): 그 좌석 그룹에서 파는 콤보, 쓸 수 있는 이용권, 지갑
        Combo elsewhere = await Stand.comboAsync(1000, 60, await Stand.seatGroupAsync());
        ComboService.SeatComboList list = (await ComboService.getSeatListAsync((await Stand.seatAsync(seats))._id, member._id!))!;
        Assert.Contains(list.combos, i => i._id == combo._id);
        Assert.DoesNotContain(list.combos, i => i._id == elsewhere._id);
        Assert.Equal((ticket._id, 5000L), (Assert.Single(list.tickets)._id, list.walletMain));
    }

    [Fact]
    public async Task comboSaleRefusesAShortWalletAndRecordsCounterPaymentsWithoutTouchingIt()
    {
        SeatGroup seats = await Stand.seatGroupAsync();
        Combo combo = await Stand.comboAsync(15000, 180, seats);
        ClientAccount member = await newMemberAsync("Short", 10000);

        Assert.Equal(ComboFailReason.Insufficient, (await ComboService.sellAsync(member._id!, combo, PayMethod.Wallet, null)).reason);
        Assert.Empty(await ComboTicket.getListByAccountId(member._id!));

        ComboResult cash = await ComboService.sellAsync(member._id!, combo, PayMethod.Cash, null);
        Assert.True(cash.isOk);
        Assert.Equal((15000L, 0L), ((await Ledger.getById(cash.ledgerId!)).amount, (await Ledger.getById(cash.ledgerId!)).mainDelta));
        Assert.Equal(10000, (await ClientAccount.getById(member._id!)).walletMain);

        combo.isActive = false;
        Assert.Equal(ComboFailReason.NotSellable, (await ComboService.sellAsync(member._id!, combo, PayMethod.Cash, null)).reason);
    }

    [Fact]
    public async Task memberCombosListTheTicketsAndCancelRefundsAnUnusedOneOnce()
    {
        SeatGroup seats = await Stand.seatGroupAsync();
        Combo combo = await Stand.comboAsync(8000, 60, seats);
        ClientAccount member = await newMemberAsync("Cancel", 10000);
        ComboTicket ticket = (await ComboService.sellAsync(member._id!, combo, PayMethod.Wallet, null)).ticket!;
        Assert.Single(await ComboTicket.getListByAccountId(member._id!));

        ComboResult canceled = await ComboService.cancelAsync(ticket);

        Assert.True(canceled.isOk);
        ComboTicket stored = await ComboTicket.getById(ticket._id);
        Assert.Equal((ComboTicketState.Canceled, canceled.ledgerId), (stored.getState(), stored._cancelLedgerId));
        Assert.Equal(10000, (await ClientAccount.getById(member._id!)).walletMain);
        Assert.Equal(((int)LedgerType.ComboSaleCancel, 8000L), ((await Ledger.getById(canceled.ledgerId!)).type, (await Ledger.getById(canceled.ledgerId!)).mainDelta));
        Assert.Equal(ComboFailReason.NotCancelable, (await ComboService.cancelAsync(ticket)).reason);
    }

    [Fact]
    public async Task storeComboSearchMatchesTheComboNameOrTheMembersLoginIdAndUsableOnlyDropsCanceled()
    {
        SeatGroup seats = await Stand.seatGroupAsync();
        Combo combo = await Stand.comboAsync(5000, 60, seats);
        ClientAccount member = await newMemberAsync("Search", 20000);
        ComboTicket kept = (await ComboService.sellAsync(member._id!, combo, PayMethod.Wallet, null)).ticket!;
        ComboTicket dropped = (await ComboService.sellAsync(member._id!, combo, PayMethod.Cash, null)).ticket!;
        Assert.True((await ComboService.cancelAsync(dropped)).isOk);

        List<string> ids = (await ClientAccount.getListByLoginIdContains(member.loginId.ToUpperInvariant())).Select(i => i._id!).ToList();
        Assert.Equal(new[] { member._id }, ids);
        Assert.Equal(2, await ComboTicket.countBy(ComboTicket.buildFilter(ids, member.loginId, false, DateTime.UtcNow)));
        var usable = ComboTicket.buildFilter(null, combo.name, true, DateTime.UtcNow);
        ComboTicket found = Assert.Single(await ComboTicket.getListPaged(usable, 0, 10));
        Assert.Equal(kept._id, found._id);
        Assert.Equal(-5000, (await BelvoVex.Windows.MemberManagement.ComboTicketItem.loadLedgerMapAsync([found]))[kept._ledgerId!].mainDelta);
    }

    [Fact]
    public async Task groupAssignMovesTheChosenMembersButNotDeletedOnes()
    {
        MemberGroup target = await Stand.memberGroupAsync();
        ClientAccount a = await newMemberAsync("A"), b = await newMemberAsync("B"), deleted = await newMemberAsync("D");
        await ClientAccount.softDelete(deleted._id!);

        await ClientAccount.updateMemberGroupByIds([a._id!, deleted._id!], target._id);

        Assert.Equal(target._id, (await ClientAccount.getById(a._id!))._memberGroupId);
        Assert.NotEqual(target._id, (await ClientAccount.getById(b._id!))._memberGroupId);
        Assert.NotEqual(target._id, (await ClientAccount.getById(deleted._id!))._memberGroupId);
        Assert.Equal(1, (await ClientAccount.getMemberGroupCountMap())[target._id]);
    }

    [Fact]
    public async Task selectMemberFindsByLoginIdUnifiedIdOrNameAndLeavesOutTheExcluded()
    {
        MemberGroup group = await Stand.memberGroupAsync();
        string tag = Stand.unique("q");
        ClientAccount named = await newMemberAsync("Nguyen " + tag.ToUpperInvariant()), unified = await newMemberAsync("Other", 0, tag + "u");
        await ClientAccount.updateMemberGroupByIds([named._id!], group._id);

        List<MemberLookupItem> all = await MemberLookup.loadAsync(unified._id);

        Assert.DoesNotContain(all, i => i._id == unified._id);
        MemberLookupItem found = Assert.Single(MemberLookup.filter(all, " " + tag.ToUpperInvariant() + " "));
        Assert.Equal((named._id, group.name), (found._id, found.groupName));
        Assert.Contains(MemberLookup.filter(await MemberLookup.loadAsync(), tag + "u"), i => i._id == unified._id);
        Assert.Empty(MemberLookup.filter(all, "  "));
    }
}
