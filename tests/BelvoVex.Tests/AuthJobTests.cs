using BelvoVex.Models;
using BelvoVex.Utils;
using Lanrenor;
using MongoDB.Bson;

namespace BelvoVex.Tests;

/// <summary>
/// 장비 인증, 직원 로그인, 메인 창의 WPF 없는 판단 (MongoDB 대역 위에서): 좌석 상태, 정렬, DB 상태 배너, 오늘 매출, 알림 수.
/// 장비 인증은 중앙 서버 없이 코드가 내리는 거절만 본다 — 라이선스 확인은 그대로 둔다.
/// </summary>
[Collection("CounterDb")]
public sealed class AuthJobTests
{
    [Fact]
    public async Task deviceAuthRefusesWithoutAStoredKeyOrThisMachinesAdapterAddress()
    {
        string counterId = Global.settings.counterId;
        try
        {
            // 저장된 카운터 키가 없으면 임대가 끝난 것 (LoginWindow 는 잠그고, StoreSync 는 멈추지 않는다)
            Global.settings.counterId = "";
            Assert.Equal(DeviceAuth.Result.LeaseExpired, await DeviceAuth.refreshDeviceAuthAsync());
            Assert.Equal(DeviceAuth.Result.LeaseExpired, await StoreSync.syncNowAsync());

            // 이 기계에는 PCI 네트워크 어댑터 주소가 없다: AuthKeyWindow 의 키 입력도, 주기 동기화도 서버에 가기 전에 거절된다
            string id = ObjectId.GenerateNewId().ToString();
            Assert.Equal(DeviceAuth.Result.NoMac, await DeviceAuth.activateAsync(id));
            Global.settings.counterId = id;
            Assert.Equal(DeviceAuth.Result.NoMac, await DeviceAuth.refreshDeviceAuthAsync());

            // 로컬에 저장된 임대도 다른 기계 주소로 발급된 것이면 끝난 것으로 본다
            string token = Global.encDec.encryptStr($"{id}|0011223344AA|{DateTime.UtcNow.AddDays(3):O}");
            await CounterLocal.insert(new CounterLocal { _id = id, authMac = "0011223344AA", leaseToken = token });
            await DeviceAuth.ensureLeaseKnownAsync();
            Assert.True(DeviceAuth.isLeaseExpired);

            Assert.Equal("Login_ReauthMacMismatch", DeviceAuth.hardFailMessageKey(DeviceAuth.Result.MacMismatch));
            Assert.Null(DeviceAuth.hardFailMessageKey(DeviceAuth.Result.CentralUnreachable));
        }
        finally
        {
            Global.settings.counterId = counterId;
        }
    }

    [Fact]
    public async Task staffLoginOpensTheShiftAndAnotherStaffWaitsForTheHandover()
    {
        Shift? previous = await Shift.getOpenAsync();
        if (previous != null)
            await Shift.closeAsync(previous._id!, DateTime.UtcNow, null, null, 0, 0, 0, 0);
        string suffix = Guid.NewGuid().ToString("N")[..6];
        Account first = await Account.insert(new Account { _id = "first" + suffix, pw = Account.hashPassword("pw1"), registrationDate = DateTime.UtcNow });
        Account second = await Account.insert(new Account { _id = "second" + suffix, pw = Account.hashPassword("pw2"), registrationDate = DateTime.UtcNow, permissions = ["seat.move"] });
        Account? signedIn = Global.currentAccount;
        try
        {
            // LoginWindow.tryLogin: 비밀번호 확인, 그다음 근무 규칙
            Account firstIn = await Account.verifyAsync(first._id, "pw1");
            Assert.Null(await ShiftService.admitAsync(firstIn));
            Shift open = await Shift.getOpenAsync();
            Assert.Equal(first._id, open!._counterAccountId);
            Assert.Null(await ShiftService.admitAsync(firstIn));
            Assert.Equal(first._id, await ShiftService.admitAsync(await Account.verifyAsync(second._id, "pw2")));
            Assert.Null(await ShiftService.admitAsync(new Account { _id = Permission.adminId }));
            Assert.Equal(open._id, (await Shift.getOpenAsync())!._id);

            // 로그인한 직원은 받은 권한만, 관리자는 모두
            Global.currentAccount = second;
            Assert.True(Permission.has("seat.move"));
            Assert.False(Permission.has("member.delete"));
            Global.currentAccount = new Account { _id = Permission.adminId };
            Assert.True(Permission.has("member.delete"));
            Global.currentAccount = null;
            Assert.False(Permission.has("seat.move"));

            await Shift.closeAsync(open._id!, DateTime.UtcNow, null, null, 0, 0, 0, 0);
        }
        finally
        {
            Global.currentAccount = signedIn;
        }
    }

    [Fact]
    public void seatStateFollowsTheSessionThenTheSeatBlockThenTheConnection()
    {
        long timer = norveRio.wCommon.getTimerMsLong();
        ClientLive online = ClientLive.get(ObjectId.GenerateNewId().ToString());
        online.lastLiveTime = timer;
        ClientLive offline = ClientLive.get(ObjectId.GenerateNewId().ToString());
        Session pending(PendingReason reason) => new Session { state = (int)SessionState.PendingClose, pendingReason = (int)reason };

        // 켜진 빈 좌석: 좌석 타일의 로그인·직원 사용·업데이트는 Booted 로 묻는다
        Assert.Equal(ClientState.Booted, SeatStateResolver.resolve(null, online, new ClientLocal(), timer));
        Assert.Equal(ClientState.Offline, SeatStateResolver.resolve(null, offline, new ClientLocal(), timer));
        Assert.Equal(ClientState.Reserved, SeatStateResolver.resolve(null, online, new ClientLocal { seatBlock = (int)SeatBlock.Reserved }, timer));
        Assert.Equal(ClientState.InUse, SeatStateResolver.resolve(new Session { state = (int)SessionState.Active }, offline, null, timer));
        Assert.Equal(ClientState.ScreenLocked, SeatStateResolver.resolve(new Session { screenLockUtc = DateTime.UtcNow }, online, null, timer));
        Assert.Equal(ClientState.SeatMovePending, SeatStateResolver.resolve(pending(PendingReason.SeatMove), online, null, timer));
        Assert.Equal(ClientState.ChargeWait, SeatStateResolver.resolve(pending(PendingReason.ChargeWait), online, null, timer));
        Assert.Equal(ClientState.Pending, SeatStateResolver.resolve(pending(PendingReason.Disconnected), online, null, timer));
        Session staff = pending(PendingReason.Disconnected);
        staff._staffId = "staff";
        Assert.Equal(ClientState.StaffPending, SeatStateResolver.resolve(staff, online, null, timer));

        // 좌석 정렬: 번호가 같으면 IP 순, 이름순은 이름 없는 좌석이 먼저
        ClientLocal a = new() { number = 2, ip = 30, name = "B" }, b = new() { number = 1, ip = 20, name = "A" }, c = new() { number = 2, ip = 10 };
        Assert.Equal(new[] { b, c, a }, ClientLocal.sortForLayout([a, b, c], SeatSort.NumberAsc));
        Assert.Equal(new[] { c, b, a }, ClientLocal.sortForLayout([a, b, c], SeatSort.NameAsc));
        Assert.Equal(new[] { a, b, c }, ClientLocal.sortForLayout([c, a, b], SeatSort.IpDesc));
    }

    // 다시 닿았을 때의 처리(onReachable)는 WPF Application 을 만지므로 여기서는 돌지 않는다.
    [Fact]
    public async Task dbHealthMarksARemoteDatabaseDownAfterTwoMissedPings()
    {
        List<MongoServerSetting> servers = Global.settings.db.servers;
        using var dead = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        dead.Start();
        int deadPort = ((System.Net.IPEndPoint)dead.LocalEndpoint).Port;
        dead.Stop();
        try
        {
            // 설정은 다른 기계의 DB 를 가리키고, 연결은 닿지 않는다
            Global.settings.db.servers = [new MongoServerSetting { host = "db.example", port = 27017 }];
            norveRio.wDB.initialize([$"127.0.0.1:{deadPort}"], null, null, null, null, null, Global.dbName);

            // 한 번 놓친 핑은 아직 쓸 수 있는 것으로 본다
            Assert.True(await DbHealth.checkNowAsync());
            Assert.False(DbHealth.isDown);
            Assert.False(await DbHealth.checkNowAsync());
            Assert.True(DbHealth.isDown);
            Assert.NotNull(DbHealth.downSinceUtc);
            Assert.Equal(DbHealth.Recovery.NotLocal, DbHealth.recovery);
        }
        finally
        {
            Global.settings.db.servers = servers;
            norveRio.wDB.initialize(servers.Select(i => $"{i.host}:{i.port}"), null, null, null, null, null, Global.dbName);
        }
    }

    [Fact]
    public async Task todaysSalesSummaryAddsRealPayMethodsAndLeavesWalletSpendingOut()
    {
        ClientAccount member = await ClientAccount.insert("sales" + Guid.NewGuid().ToString("N")[..8], new string('c', 64), "Park", "", "", "", "");
        RevenueTotals before = await Revenue.getAsync(DateTime.Today);

        Assert.True((await Wallet.chargeAsync(member._id!, PayMethod.Card, 7000, null)).isOk);
        Assert.True((await Wallet.chargeAsync(member._id!, PayMethod.Cash, 3000, null)).isOk);
        Assert.True((await Wallet.applyAsync(member._id!, LedgerType.ProductSale, PayMethod.Wallet, -2000, 0, null, null, null, null, false, null)).isOk);

        RevenueTotals after = await Revenue.getAsync(DateTime.Today);
        Assert.Equal(7000, after.getAmount(PayMethod.Card) - before.getAmount(PayMethod.Card));
        Assert.Equal(3000, after.getAmount(PayMethod.Cash) - before.getAmount(PayMethod.Cash));
        Assert.Equal(10000, after.total - before.total);
        Assert.Equal(10000, after.pc - before.pc);
    }

    [Fact]
    public async Task notificationBadgeCountsOnlyUnconfirmedHardwareChanges()
    {
        await HardwareChangeCache.loadAsync();
        int before = HardwareChangeCache.count;
        string seat = ObjectId.GenerateNewId().ToString();
        await HardwareChange.insert(new HardwareChange { _clientId = seat, detectedAt = DateTime.UtcNow, beforeJson = "{}", afterJson = "{}" });
        await HardwareChange.insert(new HardwareChange { _clientId = seat, detectedAt = DateTime.UtcNow, beforeJson = "{}", afterJson = "{}", confirmedAt = DateTime.UtcNow, _confirmedBy = "admin" });

        await HardwareChangeCache.loadAsync();
        Assert.Equal(before + 1, HardwareChangeCache.count);
    }
}
