using BelvoVex.Models;
using BelvoVex.Utils;
using Lanrenor;
using MongoDB.Bson;

namespace BelvoVex.Tests;

/// <summary>좌석 동작 (MongoDB 대역 위에서, 좌석 창들이 부르는 서비스): 직원 로그인, 예약, 팀 예약, 화면 잠금, 하드웨어, 전원, 좌석 그룹.</summary>
[Collection("CounterDb")]
public sealed class SeatJobTests
{
    private static int _nextNumber = 900;

    // 요금이 걸린 좌석 그룹의 좌석 하나를 저장하고 좌석 캐시를 다시 읽는다 (카운터가 좌석 목록을 읽듯)
    private static async Task<ClientLocal> seatAsync(string memberGroupId, int price = 6000)
    {
        SeatGroup group = await SeatGroup.insert(null, "g" + ObjectId.GenerateNewId());
        await SeatGroup.updatePrices(group._id, [new SeatGroupPrice { _memberGroupId = memberGroupId, price = price }]);
        int number = Interlocked.Increment(ref _nextNumber);
        ClientLocal client = await ClientLocal.insert(new ClientLocal
        {
            _id = ObjectId.GenerateNewId().ToString(), ip = 0x0A000000 + number, number = number,
            name = "", _seatGroupId = group._id, registerDate = DateTime.UtcNow,
        });
        await Prirafen.refreshClientCacheAsync();
        return client;
    }

    private static async Task<ClientAccount> memberAsync(string memberGroupId, long balance)
    {
        ClientAccount account = await ClientAccount.insert("m" + Guid.NewGuid().ToString("N")[..10], new string('b', 64), "Lee", "", "", "", "");
        await ClientAccount.updateMemberGroupByIds([account._id!], memberGroupId);
        if (balance > 0)
            Assert.True((await Wallet.chargeAsync(account._id!, PayMethod.Cash, balance, "seed")).isOk);
        return account;
    }

    [Fact]
    public async Task staffOpensASeatAsAFreeStaffSession()
    {
        ClientLocal seat = await seatAsync(ObjectId.GenerateNewId().ToString());
        Account staff = new Account { _id = "seatstaff" + Guid.NewGuid().ToString("N")[..6] };

        var (result, session) = await SessionService.startStaffAsync(seat._id, staff);
        Assert.Equal(SessionStartResult.Ok, result);
        Session stored = await Session.getById(session._id);
        Assert.Equal(staff._id, stored._staffId);
        Assert.Null(stored._accountId);
        Assert.True(stored.isStaff());

        // 같은 직원이 다시 열면 그 세션을 그대로 쓴다
        Assert.Same(session, (await SessionService.startStaffAsync(seat._id, staff)).Item2);
        Assert.Equal(SessionStartResult.SeatNotFound, (await SessionService.startStaffAsync("000000000000000000000000", staff)).Item1);
    }

    [Fact]
    public async Task reservingASeatHoldsItForTheMemberAndAMoveReleasesTheOldOne()
    {
        string memberGroup = ObjectId.GenerateNewId().ToString();
        ClientLocal first = await seatAsync(memberGroup), second = await seatAsync(memberGroup);
        ClientAccount member = await memberAsync(memberGroup, 0);

        Assert.Equal(SeatReserve.ReserveResult.Ok, (await SeatReserve.reserveAsync(first._id, member._id!, 1)).result);
        ClientLocal stored = await ClientLocal.getById(first._id);
        Assert.Equal(SeatBlock.Reserved, stored.getSeatBlock());
        Assert.Equal(member._id, stored.reservation._accountId);
        Assert.Equal(SeatReserve.minMinutes, stored.reservation.minutes);
        Assert.True(SeatReserve.isReservedFor(Prirafen.getClient(first._id)!, member._id!, DateTime.UtcNow));

        // 다른 좌석은 옮기라고 할 때만 예약한다
        Assert.Equal(SeatReserve.ReserveResult.ReservedElsewhere, (await SeatReserve.reserveAsync(second._id, member._id!, 30)).result);
        Assert.Equal(SeatReserve.ReserveResult.Ok, (await SeatReserve.reserveAsync(second._id, member._id!, 30, true)).result);
        Assert.Null((await ClientLocal.getById(first._id)).reservation);
        Assert.Equal(member._id, (await ClientLocal.getById(second._id)).reservation._accountId);
    }

    [Fact]
    public async Task teamReserveHoldsEverySeatUnderOneTeamAndRefusesAMemberTwice()
    {
        string memberGroup = ObjectId.GenerateNewId().ToString();
        ClientLocal a = await seatAsync(memberGroup), b = await seatAsync(memberGroup), c = await seatAsync(memberGroup);
        ClientAccount member = await memberAsync(memberGroup, 0);
        SeatTeam.SeatInput input(ClientLocal seat, string? accountId = null) => new SeatTeam.SeatInput { clientId = seat._id, accountId = accountId };

        Assert.Equal(SeatTeam.ReserveResult.TooFewSeats, (await SeatTeam.reserveAsync("", [input(a)], "x", 60)).result);
        Assert.Equal(SeatTeam.ReserveResult.MemberDuplicate,
            (await SeatTeam.reserveAsync("", [input(a, member._id), input(b, member._id)], "x", 60)).result);

        Assert.Equal(SeatTeam.ReserveResult.Ok,
            (await SeatTeam.reserveAsync("", [input(a, member._id), input(b)], "  Team Blue  ", 60)).result);
        ClientLocal storedA = await ClientLocal.getById(a._id), storedB = await ClientLocal.getById(b._id);
        Assert.Equal(storedA.reservation._teamId, storedB.reservation._teamId);
        Assert.Equal("Team Blue", storedB.reservation.teamName);
        Assert.Equal(member._id, storedA.reservation._accountId);
        Assert.Equal((2, 0), SeatTeam.countAll(DateTime.UtcNow)[storedA.reservation._teamId]);

        // 이미 팀 좌석을 받은 회원은 다른 팀에 넣을 수 없다
        Assert.Equal(SeatTeam.ReserveResult.MemberTaken,
            (await SeatTeam.reserveAsync("", [input(c, member._id), input(await seatAsync(memberGroup))], "y", 60)).result);
    }

    [Fact]
    public async Task screenLockIsStoredOnlyForAnArrivedMemberWithinTheBalance()
    {
        string memberGroup = ObjectId.GenerateNewId().ToString();
        ClientLocal seat = await seatAsync(memberGroup), offline = await seatAsync(memberGroup);
        Session session = (await SessionService.startAsync(seat._id, (await memberAsync(memberGroup, 12000))._id!, true)).Item2;
        Session waiting = (await SessionService.startAsync(offline._id, (await memberAsync(memberGroup, 12000))._id!, false, 0)).Item2;

        // 자리에 오지 않은 세션은 잠글 수 없고, 잔액(2시간)을 넘는 자동 종료는 받지 않는다
        Assert.Equal(ClientScreenLockResult.NotLockable, await SessionService.lockScreenAsync(waiting, DateTime.UtcNow, 0, true));
        Assert.Equal(ClientScreenLockResult.BadTime, await SessionService.lockScreenAsync(session, DateTime.UtcNow, 180, true));

        Assert.Equal(ClientScreenLockResult.Ok, await SessionService.lockScreenAsync(session, DateTime.UtcNow, 60, true));
        Session stored = await Session.getById(session._id);
        Assert.NotNull(stored.screenLockUtc);
        Assert.Equal(stored.screenLockUtc!.Value.AddMinutes(60), stored.autoEndUtc);

        // 직원 해제는 잠금과 자동 종료를 함께 지운다
        Assert.True(await SessionService.unlockScreenAsync(session, 0, SessionService.ScreenUnlockBy.Staff));
        stored = await Session.getById(session._id);
        Assert.Null(stored.screenLockUtc);
        Assert.Null(stored.autoEndUtc);
    }

    [Fact]
    public void hardwareViewListsRealChangesOnlyAndTellsSameModelsApartBySerial()
    {
        ClientHardwareInfo before = new()
        {
            memories = [new() { slot = "A1", manufacturer = "Kingston", partNumber = "K1", sizeBytes = 8L << 30, serial = "1" }],
            disks = [new() { model = "SSD 1TB", sizeBytes = 1_000_000_000_000, serial = "AAAA1111" }],
            gpus = [new() { name = "RTX", deviceId = "PCI\\1" }],
        };
        ClientHardwareInfo after = new()
        {
            memories = [new() { slot = "B2", manufacturer = "Kingston", partNumber = "K1", sizeBytes = 8L << 30, serial = "1" }],
            disks = [new() { model = "SSD 1TB", sizeBytes = 1_000_000_000_000, serial = "BBBB2222" }],
            failed = ["gpus"],
        };

        // 슬롯만 옮긴 메모리, 읽지 못한 그래픽카드는 바뀐 것이 아니다
        HardwareDiffEntry disk = Assert.Single(HardwareDiff.compute(before, after));
        Assert.Equal(HardwarePart.Disk, disk.part);
        Assert.Equal(HardwareChangeKind.Replaced, disk.kind);
        Assert.EndsWith("1111", disk.before);
        Assert.EndsWith("2222", disk.after);

        after.memories.Add(new() { manufacturer = "Kingston", partNumber = "K1", sizeBytes = 8L << 30, serial = "2" });
        HardwareDiffEntry memory = HardwareDiff.compute(before, after).Single(i => i.part == HardwarePart.Memory);
        Assert.Equal(HardwareChangeKind.Added, memory.kind);
        Assert.NotEqual(memory.before, memory.after);
        Assert.Empty(HardwareDiff.compute("not json", "{}"));
    }

    [Fact]
    public void powerCommandsAreTakenOnceWhileFreshAndWakeOnLanNeedsAFullMac()
    {
        ClientLive live = ClientLive.get(ObjectId.GenerateNewId().ToString());
        live.postPowerCommand(SeatPowerCommand.Restart);
        long now = norveRio.wCommon.getTimerMsLong();
        Assert.Equal(SeatPowerCommand.Restart, live.takePowerCommand(now));
        Assert.Equal(SeatPowerCommand.None, live.takePowerCommand(now));

        live.postPowerCommand(SeatPowerCommand.Shutdown);
        Assert.Equal(SeatPowerCommand.None, live.takePowerCommand(now + ClientLive.powerCommandTtlMs + 1000));

        Assert.Equal(new byte[] { 0x00, 0x1A, 0x2B, 0x3C, 0x4D, 0x5E }, Prirafen.parseMac("00-1a-2b-3c-4d-5e"));
        Assert.Null(Prirafen.parseMac("00:1a:2b"));
        Assert.False(Prirafen.sendWakeOnLan(""));
    }

    [Fact]
    public async Task seatGroupAssignMovesTheChosenSeatsAndAnEmptyGroupUnassigns()
    {
        ClientLocal a = await seatAsync(ObjectId.GenerateNewId().ToString()), b = await seatAsync(ObjectId.GenerateNewId().ToString());
        SeatGroup target = await SeatGroup.insert(null, "assign" + ObjectId.GenerateNewId());

        // SeatGroupAssignWindow: 고른 좌석을 한 그룹으로, 빈 그룹은 미소속
        await ClientLocal.updateSeatGroupByIds([a._id, b._id], target._id);
        Assert.Equal(2, (await ClientLocal.getSeatGroupCountMap())[target._id]);
        Assert.Equal(target._id, (await ClientLocal.getById(b._id))._seatGroupId);

        await ClientLocal.updateSeatGroupByIds([a._id], null);
        Assert.Null((await ClientLocal.getById(a._id))._seatGroupId);
        Assert.Equal(1, (await ClientLocal.getSeatGroupCountMap())[target._id]);
    }

    [Fact]
    public async Task maintenanceBlocksOnlyAnEmptySeatAndClearsItsReservation()
    {
        string memberGroup = ObjectId.GenerateNewId().ToString();
        ClientLocal empty = await seatAsync(memberGroup), used = await seatAsync(memberGroup);
        ClientAccount member = await memberAsync(memberGroup, 20000);
        await SeatReserve.reserveAsync(empty._id, member._id!, 30);
        await SessionService.startAsync(used._id, (await memberAsync(memberGroup, 20000))._id!, true);

        // 메인 창의 좌석 메뉴: 점검 중, 해제
        Assert.Equal(SeatFlags.BlockResult.InUse, await SeatFlags.setBlockAsync(used._id, SeatBlock.Maintenance));
        Assert.Equal(SeatFlags.BlockResult.NotFound, await SeatFlags.setBlockAsync("000000000000000000000000", SeatBlock.Maintenance));
        Assert.Equal(SeatFlags.BlockResult.Ok, await SeatFlags.setBlockAsync(empty._id, SeatBlock.Maintenance));
        ClientLocal stored = await ClientLocal.getById(empty._id);
        Assert.Equal(SeatBlock.Maintenance, stored.getSeatBlock());
        Assert.Null(stored.reservation);
        Assert.Equal(ClientState.Maintenance, SeatStateResolver.resolveEmpty(Prirafen.getClient(empty._id), true));

        Assert.Equal(SeatFlags.BlockResult.Ok, await SeatFlags.setBlockAsync(empty._id, SeatBlock.None));
        Assert.Equal(SeatBlock.None, (await ClientLocal.getById(empty._id)).getSeatBlock());
    }

    [Fact]
    public async Task aTeamStartsTogetherOnlyOnceEverySeatIsSignedInAndOnline()
    {
        string memberGroup = ObjectId.GenerateNewId().ToString();
        ClientLocal a = await seatAsync(memberGroup), b = await seatAsync(memberGroup);
        ClientAccount first = await memberAsync(memberGroup, 20000), second = await memberAsync(memberGroup, 20000);
        await SeatTeam.reserveAsync("", [new SeatTeam.SeatInput { clientId = a._id, accountId = first._id }, new SeatTeam.SeatInput { clientId = b._id }], "Duo", 60);
        ClientLocal seatA = Prirafen.getClient(a._id)!, seatB = Prirafen.getClient(b._id)!;

        Assert.Equal(SessionStartResult.NotYourSeat, await SeatTeam.arriveAsync(seatA, second._id!));
        Assert.Equal(SessionStartResult.TeamWaiting, await SeatTeam.arriveAsync(seatA, first._id!));

        // 먼저 들어온 자리가 꺼져 있으면 그 자리 로그인을 지우고 기다린다
        Assert.Equal(SessionStartResult.TeamWaiting, await SeatTeam.arriveAsync(seatB, second._id!));
        Assert.Null((await ClientLocal.getById(a._id)).reservation._arrivedAccountId);

        ClientLive.get(b._id).lastLiveTime = norveRio.wCommon.getTimerMsLong();
        Assert.Equal(SessionStartResult.Ok, await SeatTeam.arriveAsync(seatA, first._id!));
        Assert.Equal(first._id, SessionCache.getByClientId(a._id)?._accountId);
        Assert.Equal(second._id, SessionCache.getByClientId(b._id)?._accountId);
        Assert.Null((await ClientLocal.getById(b._id)).reservation);
    }

    [Fact]
    public async Task powerOffSettlesTheSeatsInUseBeforeAskingThemToShutDown()
    {
        string memberGroup = ObjectId.GenerateNewId().ToString();
        ClientLocal used = await seatAsync(memberGroup), idle = await seatAsync(memberGroup);
        Session session = (await SessionService.startAsync(used._id, (await memberAsync(memberGroup, 20000))._id!, true)).Item2;

        // MainWindow 전원 끄기: 진행 중인 자리는 강제 종료·정산한 뒤에만 끈다
        var (closed, failed, isSettleFailed) = await StaffSeatActions.closeSessionsAsync([used._id, idle._id]);
        Assert.Equal(new[] { used._id, idle._id }, closed);
        Assert.Empty(failed);
        Assert.False(isSettleFailed);
        Session stored = await Session.getById(session._id);
        Assert.Equal((int)SessionState.Closed, stored.state);
        Assert.True(stored.isSettled);
        Assert.Null(SessionCache.getByClientId(used._id));
    }
}
