using System.Reflection;
using System.Security.Cryptography;
using BelvoVex.Models;
using BelvoVex.Utils;
using Lanrenor;
using norveRio;

namespace BelvoVex.Tests;

/// <summary>
/// 좌석 PC 요청(Prirafen 처리기): 좌석 PC가 하듯 패킷을 만들어 수신 입구(onReceived)로 넣고, 처리기가 남긴 결과를 DB와 캐시에서 본다.
/// 답장은 네이티브 LanrenorPrirafenLib로 가는데 여기엔 없다: send가 DllNotFoundException을 잡아 기록만 하므로 처리는 끝까지 간다.
/// </summary>
[Collection("CounterDb")]
public sealed class SeatRequestTests
{
    // 좌석 PC의 패킷: [LANRENOR][version 1][id][본문]
    private static readonly MethodInfo onReceived = typeof(Prirafen).GetMethod("onReceived", BindingFlags.NonPublic | BindingFlags.Static)!;

    /// <summary>async void 처리기가 끝날 때까지 센다 (OperationStarted/Completed). 처리기의 예외는 테스트로 돌려준다.</summary>
    private sealed class HandlerContext : SynchronizationContext
    {
        private int pending;
        private readonly TaskCompletionSource done = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public Exception? error;
        public override void OperationStarted() => Interlocked.Increment(ref pending);
        public override void OperationCompleted()
        {
            if (Interlocked.Decrement(ref pending) == 0) done.TrySetResult();
        }
        public override void Post(SendOrPostCallback d, object? state) => ThreadPool.QueueUserWorkItem(_ =>
        {
            SetSynchronizationContext(this);
            try { d(state); }
            catch (Exception e) { error = e; done.TrySetResult(); }
        });
        public Task wait() => Volatile.Read(ref pending) == 0 && error == null ? Task.CompletedTask : done.Task;
    }

    /// <summary>좌석 id1 에서 온 요청 하나를 처리기에 넣고 처리가 끝나길 기다린다.</summary>
    private static async Task request(string id1, PrirafenPacketId id, Action<wPacket2> body)
    {
        using var packet = new wPacket2("LANRENOR"u8.ToArray(), 1, (byte)id);
        body(packet);
        byte[] bytes = packet.getSpan().ToArray();
        var context = new HandlerContext();
        SynchronizationContext? previous = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(context);
        try { onReceived.Invoke(null, ["store", id1, bytes]); }
        finally { SynchronizationContext.SetSynchronizationContext(previous); }
        await context.wait().WaitAsync(TimeSpan.FromSeconds(20));
        if (context.error != null) throw new Xunit.Sdk.XunitException("The handler threw: " + context.error);
    }

    private static string hash(string text) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(text))).ToLowerInvariant();

    /// <summary>좌석 하나(시간당 요금이 있는 좌석 그룹)를 등록하고 Prirafen 좌석 캐시를 새로 읽는다. 좌석 PC의 id1 을 돌려준다.</summary>
    private static async Task<string> addSeat(SeatReservation? reservation = null)
    {
        MemberGroup group = await MemberGroup.ensureDefault(null!);
        SeatGroup seatGroup = await SeatGroup.insert(null!, "sg-" + Guid.NewGuid().ToString("N")[..8]);
        await SeatGroup.updatePrices(seatGroup._id, [new SeatGroupPrice { _memberGroupId = group._id, price = 12000 }]);
        ClientLocal seat = await ClientLocal.insert(new ClientLocal
        {
            ip = Random.Shared.NextInt64(0x0A000000, 0x0AFFFFFF), number = Random.Shared.Next(100, 999), name = "S",
            _seatGroupId = seatGroup._id, registerDate = DateTime.UtcNow,
            seatBlock = reservation == null ? 0 : (int)SeatBlock.Reserved, reservation = reservation,
        });
        await Prirafen.refreshClientCacheAsync();
        return seat._id.ToUpperInvariant();
    }

    /// <summary>잔액이 있는 회원. (loginId, 비밀번호 해시, 계정)</summary>
    private static async Task<(string loginId, string pwHash, ClientAccount account)> addMember(long balance = 50000)
    {
        string loginId = "m" + Guid.NewGuid().ToString("N")[..10];
        string pwHash = hash(loginId);
        ClientAccount account = await ClientAccount.insert(loginId, pwHash, "Member", "", "", "", "");
        if (balance > 0) await Wallet.chargeAsync(account._id!, PayMethod.Cash, balance, "seed");
        return (loginId, pwHash, account);
    }

    /// <summary>좌석 PC의 라이브 보고(버전, OS, 기기 이름, MAC, 부팅 후 초, 순번, 세션 없음).</summary>
    private static Task heartbeat(string seat)
    {
        using var live = new wMemoryStream();
        live.writeString("9.9.9"); live.writeString("Windows"); live.writeString("SEAT-PC"); live.writeString("");
        live.write(100_000L); live.write(0L); live.writeString(""); live.writeString(""); live.write(0L);
        byte[] payload = new ReadOnlySpan<byte>(live.data(), 0, (int)live.size()).ToArray();
        return request(seat, PrirafenPacketId.ClientLiveRequest, p => { p.write(false); p.writeBytes(payload); });
    }

    [Fact]
    public async Task loginStartsASessionThatPausesAndEndsWithSettlement()
    {
        string seat = await addSeat();
        var (loginId, pwHash, account) = await addMember();

        await request(seat, PrirafenPacketId.ClientLoginRequest, p => { p.write(1u); p.writeString(loginId); p.writeString(pwHash); p.writeString(""); });
        Session session = SessionCache.getByClientId(seat)!;
        Assert.NotNull(session);
        Assert.Equal(account._id, session._accountId);
        Assert.Equal(SessionState.Active, (await Session.getById(session._id))!.getState());
        // 좌석에서 연 세션은 PC를 기다리지 않는다(직원이 연 세션만 기다린다)
        Assert.False(session.awaitingSeat);

        string token = ClientSession.issue(account._id!);
        await request(seat, PrirafenPacketId.ClientPauseRequest, p => { p.write(2u); p.writeString(token); p.writeString(session._id); });
        Assert.True((await Session.getById(session._id))!.isPaused());

        // 다른 회원의 토큰으로는 끝낼 수 없다
        var (_, _, other) = await addMember(0);
        await request(seat, PrirafenPacketId.ClientSessionEndRequest, p => { p.write(3u); p.writeString(ClientSession.issue(other._id!)); p.writeString(session._id); });
        Assert.NotNull(SessionCache.getByClientId(seat));

        await request(seat, PrirafenPacketId.ClientSessionEndRequest, p => { p.write(4u); p.writeString(token); p.writeString(session._id); });
        Assert.Null(SessionCache.getByClientId(seat));
        Session closed = (await Session.getById(session._id))!;
        Assert.Equal(SessionState.Closed, closed.getState());
        Assert.True(closed.isSettled);
        Assert.Equal(50000 - closed.finalAmount, (await ClientAccount.getById(account._id!))!.walletMain);
    }

    [Fact]
    public async Task screenLockUnlocksByPasswordAndSeatMoveBeginsAndCancels()
    {
        string seat = await addSeat();
        var (_, pwHash, account) = await addMember();
        await heartbeat(seat); // 잠글 수 있는 건 좌석 PC가 붙어 있는 세션뿐
        (SessionStartResult started, Session session) = await SessionService.startAsync(seat, account._id!);
        Assert.Equal(SessionStartResult.Ok, started);
        string token = ClientSession.issue(account._id!);

        await request(seat, PrirafenPacketId.ClientScreenLockRequest, p => { p.write(1u); p.write((byte)ClientScreenLockMode.Lock); p.writeString(token); p.writeString(session._id); p.write(30); });
        Session locked = (await Session.getById(session._id))!;
        Assert.NotNull(locked.screenLockUtc);
        Assert.NotNull(locked.autoEndUtc);

        // 틀린 비밀번호로는 풀리지 않는다
        await request(seat, PrirafenPacketId.ClientScreenLockRequest, p => { p.write(2u); p.write((byte)ClientScreenLockMode.UnlockPassword); p.writeString(token); p.writeString(session._id); p.write(0L); p.writeString(hash("wrong")); p.writeString(""); });
        Assert.NotNull((await Session.getById(session._id))!.screenLockUtc);
        await Task.Delay(1100); // 잠금 해제 시도는 계정마다 1초에 한 번
        await request(seat, PrirafenPacketId.ClientScreenLockRequest, p => { p.write(3u); p.write((byte)ClientScreenLockMode.UnlockPassword); p.writeString(token); p.writeString(session._id); p.write(0L); p.writeString(pwHash); p.writeString(""); });
        Assert.Null((await Session.getById(session._id))!.screenLockUtc);

        await request(seat, PrirafenPacketId.ClientSeatMoveRequest, p => { p.write(4u); p.write((byte)SeatMoveMode.Begin); p.writeString(token); p.writeString(session._id); });
        Session moving = (await Session.getById(session._id))!;
        Assert.Equal(SessionState.PendingClose, moving.getState());
        Assert.Equal((int)PendingReason.SeatMove, moving.pendingReason);
        await request(seat, PrirafenPacketId.ClientSeatMoveRequest, p => { p.write(5u); p.write((byte)SeatMoveMode.Cancel); p.writeString(token); p.writeString(session._id); });
        Assert.Equal(SessionState.Active, (await Session.getById(session._id))!.getState());
    }

    [Fact]
    public async Task signupCreatesAnAccountThatSetsItsProfileAndAnUnsetPasswordIsSetOnce()
    {
        string seat = await addSeat();
        string loginId = "s" + Guid.NewGuid().ToString("N")[..10];
        await request(seat, PrirafenPacketId.ClientSignupRequest, p => { p.write(1u); p.writeString(loginId); p.writeString(hash("pw")); p.writeString("Seat Signup"); p.writeString(""); p.writeString(""); });
        ClientAccount created = (await ClientAccount.getByLoginId(loginId))!;
        Assert.NotNull(created);
        Assert.Equal(hash("pw"), created.pwHash);
        Assert.Equal("Seat Signup", created.getName());

        // 같은 아이디로 다시 가입하면 두 번째 계정은 생기지 않는다
        await request(seat, PrirafenPacketId.ClientSignupRequest, p => { p.write(2u); p.writeString(loginId); p.writeString(hash("other")); p.writeString("Twin"); p.writeString(""); p.writeString(""); });
        Assert.Equal(hash("pw"), (await ClientAccount.getByLoginId(loginId))!.pwHash);

        // 본인 정보 수정: 현재 비밀번호가 맞을 때만 이름과 새 비밀번호를 저장한다
        string token = ClientSession.issue(created._id!);
        void profile(wPacket2 p, uint requestId, string currentPw, string name)
        {
            p.write(requestId); p.write((byte)ClientProfileMode.Update); p.writeString(token); p.writeString(currentPw); p.writeString("");
            p.writeString(name); p.writeString(""); p.writeString(""); p.writeString(hash("pw2")); p.write(false); p.writeString("");
        }
        await request(seat, PrirafenPacketId.ClientProfileRequest, p => profile(p, 3u, hash("bad"), "Nope"));
        Assert.Equal("Seat Signup", (await ClientAccount.getById(created._id!))!.getName());
        await Task.Delay(1100); // 수정은 계정마다 1초에 한 번
        await request(seat, PrirafenPacketId.ClientProfileRequest, p => profile(p, 4u, hash("pw"), "Renamed"));
        ClientAccount edited = (await ClientAccount.getById(created._id!))!;
        Assert.Equal("Renamed", edited.getName());
        Assert.Equal(hash("pw2"), edited.pwHash);

        // 비밀번호가 없는 계정만 좌석에서 첫 비밀번호를 정한다
        ClientAccount bare = await ClientAccount.insert("p" + Guid.NewGuid().ToString("N")[..10], "", "Bare", "", "", "", "");
        await request(seat, PrirafenPacketId.ClientPasswordSetRequest, p => { p.write(5u); p.writeString(bare.loginId); p.writeString(hash("first")); });
        Assert.Equal(hash("first"), (await ClientAccount.getById(bare._id!))!.pwHash);
        await Task.Delay(3100); // 좌석마다 3초에 한 번
        await request(seat, PrirafenPacketId.ClientPasswordSetRequest, p => { p.write(6u); p.writeString(bare.loginId); p.writeString(hash("second")); });
        Assert.Equal(hash("first"), (await ClientAccount.getById(bare._id!))!.pwHash);
    }

    [Fact]
    public async Task chargeRequestIsStoredOnceUnderTheSeatsIdAndMessagesAreMarkedRead()
    {
        string seat = await addSeat();
        var (_, _, account) = await addMember(0);
        string token = ClientSession.issue(account._id!);
        string chargeId = MongoDB.Bson.ObjectId.GenerateNewId().ToString();
        void charge(wPacket2 p, uint requestId, long amount)
        {
            p.write(requestId); p.write((byte)ChargeRequestMode.Ensure); p.write((byte)ChargeRequestKind.Charge);
            p.writeString(token); p.writeString(chargeId); p.write(amount); p.write((byte)PayMethod.Cash); p.writeString("");
        }
        await request(seat, PrirafenPacketId.ClientChargeRequest, p => charge(p, 1u, 30000));
        ChargeRequest stored = (await ChargeRequest.getById(chargeId))!;
        Assert.Equal(account._id, stored._accountId);
        Assert.Equal(30000, stored.amount);
        Assert.Equal((int)PayMethod.Cash, stored.method);

        // 같은 chargeId로 다시 와도 그대로다
        await request(seat, PrirafenPacketId.ClientChargeRequest, p => charge(p, 2u, 99000));
        Assert.Equal(30000, (await ChargeRequest.getById(chargeId))!.amount);

        // 카운터가 보낸 메시지를 좌석이 읽음으로 표시한다
        Assert.Equal(MessageResult.Ok, await MessageService.sendFromCounterAsync(account._id!, "hello"));
        await request(seat, PrirafenPacketId.ClientMessageRequest, p => { p.write(3u); p.write((byte)MessageMode.Read); p.writeString(token); p.writeString(""); p.writeString(""); p.write(0L); });
        var (messages, _) = await MessageService.getPageAsync(account._id!, null);
        Assert.NotNull(Assert.Single(messages).readAtUtc);
    }

    [Fact]
    public async Task memberMessagesFromTheSeatAreStoredInOrderAndReachTheCounterButAnEmptyOneIsRefused()
    {
        string seat = await addSeat();
        var (_, _, account) = await addMember(0);
        string token = ClientSession.issue(account._id!);
        async Task send(uint requestId, string text) => await request(seat, PrirafenPacketId.ClientMessageRequest, p =>
        {
            p.write(requestId); p.write((byte)MessageMode.Send); p.writeString(token); p.writeString(""); p.writeString(""); p.write(0L); p.writeString(text);
        });
        var arrived = new List<string>();
        Action<Message> onAdded = m => { if (m._accountId == account._id) lock (arrived) arrived.Add(m.text); };
        MessageCache.added += onAdded;
        try
        {
            await send(1u, "first");
            await Task.Delay(5);
            await send(2u, "second");
            await send(3u, "   ");
        }
        finally { MessageCache.added -= onAdded; }

        var (messages, _) = await MessageService.getPageAsync(account._id!, null);
        Assert.Equal(["first", "second"], messages.Select(i => i.text));
        Assert.All(messages, m => Assert.Equal((int)MessageSender.Member, m.sender));
        Assert.Equal(2, MessageCache.getByAccountId(account._id!)!.counterUnread);
        Assert.Equal(["first", "second"], arrived);
    }

    [Fact]
    public async Task seatReportsItsHardwareAndHeartbeatAndOpensAnUnlockSession()
    {
        string seat = await addSeat();
        string json = "{\"schema\":1}";
        await request(seat, PrirafenPacketId.ClientHardwareRequest, p => { p.write(1u); p.write(false); p.writeBytes(System.Text.Encoding.UTF8.GetBytes(json)); });
        Assert.Equal(json, (await ClientHardware.getById(seat.ToLowerInvariant()))!.json);

        await heartbeat(seat);
        ClientLive heard = ClientLive.get(seat);
        Assert.Equal("9.9.9", heard.version);
        Assert.Equal("SEAT-PC", heard.machineName);
        Assert.NotEqual(0, heard.lastLiveTime);

        await request(seat, PrirafenPacketId.ClientUnlockOpenRequest, p => p.write(2u));
        Session unlock = SessionCache.getByClientId(seat)!;
        Assert.True(unlock.isUnlock);
        Assert.True((await Session.getById(unlock._id))!.isUnlock);
    }

    [Fact]
    public async Task productOrderIsStoredAtTheSeatsPriceOnceUnderTheSeatsOrderId()
    {
        string seat = await addSeat();
        var (_, _, account) = await addMember(0);
        Product product = await Product.insert(new Product { name = "order-noodle", listPrice = 25000, discount = 5000, registerDate = DateTime.UtcNow });
        await ProductStock.insert(new ProductStock { _id = product._id, displayQty = 10, updateDate = DateTime.UtcNow });
        string token = ClientSession.issue(account._id!);
        string orderId = MongoDB.Bson.ObjectId.GenerateNewId().ToString();

        // [모드][세션 토큰][주문 id][결제수단][줄 수]{상품 id, 수량}
        await request(seat, PrirafenPacketId.ClientProductOrderRequest, p =>
        {
            p.write(1u); p.write((byte)ProductOrderMode.Ensure); p.writeString(token); p.writeString(orderId);
            p.write((byte)PayMethod.Cash); p.write((byte)1); p.writeString(product._id); p.write((ushort)2);
        });
        ProductOrder order = (await ProductOrder.getById(orderId))!;
        Assert.NotNull(order);
        Assert.Equal(account._id, order._accountId);
        Assert.Equal(seat, order._clientId.ToUpperInvariant());
        Assert.Equal(40000, order.totalAmount);
        Assert.Equal((int)ProductOrderState.Pending, order.state);

        // 재고보다 많이 시키면 주문이 생기지 않는다
        string tooMany = MongoDB.Bson.ObjectId.GenerateNewId().ToString();
        await Task.Delay(3100); // 계정마다 3초에 한 번
        await request(seat, PrirafenPacketId.ClientProductOrderRequest, p =>
        {
            p.write(2u); p.write((byte)ProductOrderMode.Ensure); p.writeString(token); p.writeString(tooMany);
            p.write((byte)PayMethod.Cash); p.write((byte)1); p.writeString(product._id); p.write((ushort)50);
        });
        Assert.Null(await ProductOrder.getById(tooMany));
    }

    [Fact]
    public async Task teamSeatLoginWaitsForTheTeamAndTheSeatCancelsItsArrival()
    {
        string teamId = MongoDB.Bson.ObjectId.GenerateNewId().ToString();
        SeatReservation team() => new SeatReservation { _teamId = teamId, teamName = "T", atUtc = DateTime.UtcNow, untilUtc = DateTime.UtcNow.AddHours(1), minutes = 60 };
        string seat = await addSeat(reservation: team());
        await addSeat(reservation: team());
        var (loginId, pwHash, account) = await addMember();

        // 팀 좌석의 로그인은 도착으로 남고, 팀이 다 모일 때까지 세션은 열리지 않는다
        await request(seat, PrirafenPacketId.ClientLoginRequest, p => { p.write(1u); p.writeString(loginId); p.writeString(pwHash); p.writeString(""); });
        Assert.Equal(account._id, (await ClientLocal.getById(seat.ToLowerInvariant()))!.reservation._arrivedAccountId);
        Assert.Null(SessionCache.getByClientId(seat));

        await request(seat, PrirafenPacketId.ClientTeamCancelRequest, p => p.write(2u));
        ClientLocal stored = (await ClientLocal.getById(seat.ToLowerInvariant()))!;
        Assert.Equal(teamId, stored.reservation._teamId);
        Assert.Null(stored.reservation._arrivedAccountId);
    }

    [Fact]
    public async Task remoteSupportRunsOnlyASignedTicketForThisCounterAndOnlyOnce()
    {
        string directory = Path.Combine(Path.GetTempPath(), "bv-seat-rs-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        string previousBase = wCommon.baseDirectory, previousStore = Global.settings.storeId, previousCounter = Global.settings.counterId;
        try
        {
            using var central = System.Security.Cryptography.ECDsa.Create(System.Security.Cryptography.ECCurve.NamedCurves.nistP256);
            File.WriteAllText(Path.Combine(directory, "central.pub"), Convert.ToBase64String(central.ExportSubjectPublicKeyInfo()));
            wCommon.baseDirectory = directory;
            forgetCentralKey();
            Global.settings.storeId = MongoDB.Bson.ObjectId.GenerateNewId().ToString();
            Global.settings.counterId = MongoDB.Bson.ObjectId.GenerateNewId().ToString();
            string tag = Guid.NewGuid().ToString("N")[..8];

            // 중앙 서버가 서명한 표: [요청 id][표 바이트][서명 64바이트]
            Action<wPacket2> ticket(string managerId, string counterId, string nonce)
            {
                long now = RemoteSupport.nowMs();
                byte[] body = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new
                {
                    kind = "remoteSupport", nonce, issuedAtMs = now - 1000, expiresAtMs = now + 60_000,
                    storeId = Global.settings.storeId, counterId, managerId, managerName = "Manager",
                });
                byte[] signature = central.SignData(body, System.Security.Cryptography.HashAlgorithmName.SHA256,
                    System.Security.Cryptography.DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
                return p => { p.write(1u); p.writeBytes(body); p.writeBytes(signature); };
            }
            async Task<List<int>> logged(string managerId) =>
                (await SystemLog.getList(SystemLog.F.Eq(i => i.target, "Manager (" + managerId + ")"))).Select(i => i.action).ToList();

            await request("COUNTER", PrirafenPacketId.RemoteSupportRequest, ticket("other-" + tag, MongoDB.Bson.ObjectId.GenerateNewId().ToString(), "n1" + tag));
            string nonce = "n2" + tag;
            await request("COUNTER", PrirafenPacketId.RemoteSupportRequest, ticket("mine-" + tag, Global.settings.counterId, nonce));
            await request("COUNTER", PrirafenPacketId.RemoteSupportRequest, ticket("replay-" + tag, Global.settings.counterId, nonce));

            // 받은 요청은 기록되고, 카운터 서비스(ObteRex)가 없으니 연결 실패로 끝난다
            List<int> mine = [];
            for (int i = 0; i < 150 && !mine.Contains((int)SystemLogAction.RemoteSupportFailed); i++)
            {
                await Task.Delay(100);
                mine = await logged("mine-" + tag);
            }
            Assert.Equal([(int)SystemLogAction.RemoteSupportRequested, (int)SystemLogAction.RemoteSupportFailed], mine.Order());
            Assert.Empty(await logged("other-" + tag));
            Assert.Empty(await logged("replay-" + tag));
            await Task.Delay(2500); // 작업 끝의 서비스 상태 조회(파이프 연결 2초)가 다른 테스트의 파이프에 붙지 않도록
        }
        finally
        {
            wCommon.baseDirectory = previousBase;
            Global.settings.storeId = previousStore;
            Global.settings.counterId = previousCounter;
            Directory.Delete(directory, true);
            forgetCentralKey();
        }
    }

    [Fact]
    public async Task productImageIsReadIntoTheCountersImageCacheOnlyForASignedInMember()
    {
        string previous = wCommon.baseDirectory;
        wCommon.baseDirectory = Path.Combine(Path.GetTempPath(), "bv-seat-img-" + Guid.NewGuid().ToString("N"));
        try
        {
            string seat = await addSeat();
            var (_, _, account) = await addMember(0);
            Product product = await Product.insert(new Product { name = "image-cake", listPrice = 9000, hasImage = true, imageRevision = 3, registerDate = DateTime.UtcNow });
            Assert.True(ProductImageStore.write(product._id, 3, [7, 8, 9]));
            var images = (System.Collections.Concurrent.ConcurrentDictionary<string, Task<byte[]>>)typeof(Prirafen)
                .GetField("_productImages", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;

            // [요청 id][세션 토큰][상품 id]: 로그인하지 않은 좌석에는 그림을 읽지 않는다
            await request(seat, PrirafenPacketId.ClientProductImageRequest, p => { p.write(1u); p.writeString(""); p.writeString(product._id); });
            Assert.False(images.ContainsKey(product._id + "_3"));
            await request(seat, PrirafenPacketId.ClientProductImageRequest, p => { p.write(2u); p.writeString(ClientSession.issue(account._id!)); p.writeString(product._id); });
            Assert.Equal([7, 8, 9], await images[product._id + "_3"]);
        }
        finally
        {
            Directory.Delete(wCommon.baseDirectory, true);
            wCommon.baseDirectory = previous;
        }
    }

    [Fact]
    public async Task managersSalesUpdateAndLogRequestsRunOnlyOnTheCentralServersSignature()
    {
        string keyFile = Path.Combine(AppContext.BaseDirectory, "central.pub"), tag = Guid.NewGuid().ToString("N")[..8];
        string logFile = Path.Combine(wCommon.baseDirectory, "_logs", "seat-" + tag + ".log");
        string previousStore = Global.settings.storeId, previousCounter = Global.settings.counterId;
        TextWriter previousOut = Console.Out;
        var lines = new StringWriter();
        TextWriter console = TextWriter.Synchronized(lines);
        try
        {
            using var central = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            using var forger = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            File.WriteAllText(keyFile, Convert.ToBase64String(central.ExportSubjectPublicKeyInfo()));
            forgetCentralKey();
            Global.settings.storeId = MongoDB.Bson.ObjectId.GenerateNewId().ToString();
            Global.settings.counterId = MongoDB.Bson.ObjectId.GenerateNewId().ToString();
            Directory.CreateDirectory(Path.GetDirectoryName(logFile)!);
            File.WriteAllText(logFile, "hello\n");
            // 이 처리기들의 결과는 답장으로만 가고, 흔적은 카운터 로그(wLogger)에 남는다: 콘솔로도 받아 본다
            wLogger.log("[Test] Capturing the counter log. (tag=" + tag + ")");
            Console.SetOut(console);
            wLogger.setPrintConsole(true);

            // 중앙 서버가 서명한 표: [요청 id][표 바이트][서명 64바이트] (판매 요청은 요청 id 없이)
            Action<wPacket2> signed(ECDsa key, string kind, string nonce, string managerId, string action = "", string fileName = "")
            {
                long now = RemoteSupport.nowMs();
                byte[] body = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new
                {
                    kind, nonce, issuedAtMs = now - 1000, expiresAtMs = now + 60_000, storeId = Global.settings.storeId,
                    counterId = Global.settings.counterId, managerId, managerName = "Manager", action, fileName,
                });
                byte[] signature = key.SignData(body, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
                return p => { if (kind != "mobileRelay") p.write(1u); p.writeBytes(body); p.writeBytes(signature); };
            }
            string logged() { lock (console) return lines.ToString(); }

            await request("COUNTER", PrirafenPacketId.CounterUpdateRequest, signed(forger, "counterUpdate", "f" + tag, "forged-" + tag));
            await request("COUNTER", PrirafenPacketId.CounterUpdateRequest, signed(central, "counterUpdate", "u" + tag, "mgr-" + tag));
            await request("COUNTER", PrirafenPacketId.CounterLogRequest, signed(central, "counterLog", "l" + tag, "mgr-" + tag, "content", "seat-" + tag + ".log"));
            await request("COUNTER", PrirafenPacketId.SalesRequest, signed(central, "mobileRelay", "s" + tag, "", "sales"));
            for (int i = 0; i < 300 && (Updater.isBusy || !logged().Contains("[CounterLog] Sent a log file")); i++)
                await Task.Delay(100);

            // 업데이트는 중앙 서버(Global.domainSet)에 닿지 못해 건너뛰고, 로그 파일은 그대로 읽혀 나간다
            string log = logged();
            Assert.Contains("[Update] Remote update requested. (by=mgr-" + tag, log);
            Assert.Contains("[Update] Skipped the remote update. (result=", log);
            Assert.DoesNotContain("forged-" + tag, log);
            Assert.Contains($"(file=seat-{tag}.log, manager=mgr-{tag}, result=Ok, bytes=6, truncated=False)", log);
            // 판매 보고는 답장으로만 간다: 받아들인 표의 nonce 는 다시 쓸 수 없다
            var relayNonces = (RemoteSupportNonceCache)typeof(Prirafen).GetField("_relayNonces", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
            Assert.False(relayNonces.tryAdd("s" + tag, 0, 0));
        }
        finally
        {
            wLogger.setPrintConsole(false);
            Console.SetOut(previousOut);
            Global.settings.storeId = previousStore;
            Global.settings.counterId = previousCounter;
            File.Delete(keyFile);
            File.Delete(logFile);
            forgetCentralKey();
        }
    }

    // 카운터는 central.pub 를 한 번만 읽어 둔다: 이 테스트의 키를 읽게 하고, 끝나면 다음 테스트가 제 키를 읽도록 잊힌다.
    private static void forgetCentralKey()
    {
        Type keys = typeof(RemoteSupport).Assembly.GetType("BelvoVex.Utils.SignedTickets")!;
        keys.GetField("_isLoaded", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, false);
        keys.GetField("_key", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, null);
    }
}
