using BelvoVex.Models;
using BelvoVex.Utils;
using Lanrenor;
using MongoDB.Bson;
using MongoDB.Driver;
using norveRio;

namespace BelvoVex.Tests;

/// <summary>
/// 좌석·회원·요금을 대역 DB에 두는 준비물 (카운터 화면에서 매장 관리가 하는 것과 같은 문서들).
/// </summary>
internal static class Stand
{
    private static int _number = 600;
    private static long _ip = 0x0A000000;

    public static string unique(string prefix) => prefix + ObjectId.GenerateNewId().ToString()[^8..];

    public static Task<MemberGroup> memberGroupAsync() => MemberGroup.insert(null, unique("mg"));

    /// <summary>좌석 그룹과 회원 그룹별 시간당 요금.</summary>
    public static async Task<SeatGroup> seatGroupAsync(params (MemberGroup group, int price)[] prices)
    {
        SeatGroup group = await SeatGroup.insert(null, unique("sg"));
        group.prices = prices.Select(i => new SeatGroupPrice { _memberGroupId = i.group._id, price = i.price }).ToList();
        await SeatGroup.updatePrices(group._id, group.prices);
        return group;
    }

    /// <summary>좌석 한 대를 등록하고 카운터의 좌석 캐시를 다시 읽는다. online이면 좌석 PC가 방금 살아 있다고 알린 것처럼 둔다.</summary>
    public static async Task<ClientLocal> seatAsync(SeatGroup group, bool online = true)
    {
        var seat = new ClientLocal
        {
            _id = ObjectId.GenerateNewId().ToString(), number = Interlocked.Increment(ref _number), name = "T",
            ip = Interlocked.Increment(ref _ip), _seatGroupId = group?._id, registerDate = DateTime.UtcNow,
        };
        await ClientLocal.insert(seat);
        await Prirafen.refreshClientCacheAsync();
        if (online)
        {
            ClientLive live = ClientLive.get(seat._id);
            live.lastLiveTime = wCommon.getTimerMsLong();
            live.lastSessionUtc = DateTime.UtcNow;
        }
        return seat;
    }

    /// <summary>회원 그룹에 든 회원, 지갑에 balance 충전.</summary>
    public static async Task<ClientAccount> memberAsync(MemberGroup group, long balance)
    {
        ClientAccount account = await ClientAccount.insert(unique("m"), new string('a', 64), "Tester", "", "", "", "");
        await ClientAccount.updateMemberGroupByIds([account._id!], group._id);
        if (balance > 0) Assert.True((await Wallet.chargeAsync(account._id!, PayMethod.Cash, balance, null)).isOk);
        return await ClientAccount.getById(account._id!);
    }

    /// <summary>세션이 minutes 분 전에 시작한 것처럼 시계를 돌린다 (캐시와 문서 모두).</summary>
    public static async Task backdateAsync(Session session, double minutes)
    {
        TimeSpan by = TimeSpan.FromMinutes(minutes);
        session.segmentStartUtc -= by;
        session.startedAtUtc -= by;
        session.lastAliveUtc -= by;
        if (session.comboSwitchUtc != default) session.comboSwitchUtc -= by;
        await Session.updateOneById(session._id, false, Session.U
            .Set(i => i.segmentStartUtc, session.segmentStartUtc)
            .Set(i => i.startedAtUtc, session.startedAtUtc)
            .Set(i => i.lastAliveUtc, session.lastAliveUtc)
            .Set(i => i.comboSwitchUtc, session.comboSwitchUtc));
    }

    /// <summary>좌석 그룹들에서 쓰는 시간(Duration) 콤보.</summary>
    public static async Task<Combo> comboAsync(long price, int minutes, params SeatGroup[] groups)
    {
        var combo = new Combo
        {
            _id = ObjectId.GenerateNewId().ToString(), name = unique("c"), price = price, type = (int)ComboType.Duration,
            durationMinutes = minutes, validDays = 1, registerDate = DateTime.UtcNow,
            seatGroups = groups.Select(i => new ComboSeatGroup { _seatGroupId = i._id, name = i.name }).ToList(),
        };
        return await Combo.insert(combo);
    }

    public static Task<List<Ledger>> ledgersAsync(string accountId) =>
        Ledger.getList(Ledger.F.Eq(i => i._accountId, accountId), Ledger.S.Ascending(i => i.recordDate));
}

/// <summary>세션과 돈: 좌석 이용 시작·일시정지·자리 이동·충전 대기·자동 종료·종료 정산, 좌석 충전 요청, 콤보 교환.</summary>
[Collection("CounterDb")]
public sealed class SessionJobTests
{
    private static async Task<(ClientLocal seat, ClientAccount member, Session session)> seatedAsync(int rate, long balance)
    {
        MemberGroup group = await Stand.memberGroupAsync();
        ClientLocal seat = await Stand.seatAsync(await Stand.seatGroupAsync((group, rate)));
        ClientAccount member = await Stand.memberAsync(group, balance);
        var (result, session) = await SessionService.startAsync(seat._id, member._id!, bySeat: true);
        Assert.Equal(SessionStartResult.Ok, result);
        return (seat, member, session);
    }

    [Fact]
    public async Task startOpensASessionAtTheSeatGroupRateOfTheMembersGroup()
    {
        MemberGroup normal = await Stand.memberGroupAsync(), vip = await Stand.memberGroupAsync();
        SeatGroup seats = await Stand.seatGroupAsync((normal, 6000), (vip, 12000));
        ClientLocal seat = await Stand.seatAsync(seats), other = await Stand.seatAsync(seats);
        ClientAccount member = await Stand.memberAsync(vip, 5000);

        var (result, session) = await SessionService.startAsync(seat._id, member._id!, bySeat: true);

        Assert.Equal(SessionStartResult.Ok, result);
        Session stored = await Session.getById(session._id);
        Assert.Equal(SessionState.Active, stored.getState());
        Assert.Equal(12000, stored.segmentRate);
        Assert.Equal(5000, stored.walletMain);
        Assert.Same(session, SessionCache.getByClientId(seat._id));
        // 같은 회원은 다른 좌석에서 또 시작할 수 없다
        Assert.Equal(SessionStartResult.AlreadyInUse, (await SessionService.startAsync(other._id, member._id!, false, 0)).Item1);
    }

    [Fact]
    public async Task closeAndSettleTakeTheFeeOfTheFullMinutesFromTheWallet()
    {
        var (seat, member, session) = await seatedAsync(6000, 5000);
        await Stand.backdateAsync(session, 10.5);

        Session closed = await SessionService.closeAsync(session, CloseReason.StaffForced, DateTime.UtcNow);
        Assert.True(await SessionService.settleAsync(closed));

        Session stored = await Session.getById(session._id);
        Assert.Equal(SessionState.Closed, stored.getState());
        Assert.Equal(1000, stored.finalAmount);
        Assert.Equal(10, stored.billedMinutes);
        Assert.True(stored.isSettled);
        Assert.Null(SessionCache.getByClientId(seat._id));
        Assert.Equal(4000, (await ClientAccount.getById(member._id!)).walletMain);
        Ledger use = await Ledger.getById(stored._ledgerId);
        Assert.Equal((int)LedgerType.Use, use.type);
        Assert.Equal(-1000, use.mainDelta);
        Assert.Equal(session._id, use._sessionId);
        Assert.True(Wallet.verifyLedger(use));
    }

    [Fact]
    public async Task feesFollowTheSeatGroupAndTheMinutesAndAStartNeedsAFeeAndOneMinuteOfBalance()
    {
        MemberGroup group = await Stand.memberGroupAsync(), other = await Stand.memberGroupAsync();
        SeatGroup seats = await Stand.seatGroupAsync((group, 7200), (other, 3000));
        ClientLocal seat = await Stand.seatAsync(seats);

        // 요금이 없는 그룹, 1분 요금(120)도 안 되는 잔액
        ClientLocal unpriced = await Stand.seatAsync(await Stand.seatGroupAsync((other, 3000)));
        ClientAccount poor = await Stand.memberAsync(group, 119);
        ClientAccount member = await Stand.memberAsync(group, 10000);
        Assert.Equal(SessionStartResult.FeeNotConfigured, (await SessionService.startAsync(unpriced._id, member._id!, bySeat: true)).Item1);
        Assert.Equal(SessionStartResult.InsufficientBalance, (await SessionService.startAsync(seat._id, poor._id!, bySeat: true)).Item1);

        var (_, session) = await SessionService.startAsync(seat._id, member._id!, bySeat: true);
        await Stand.backdateAsync(session, 25.9);
        long now = Billing.nowMs();
        Assert.Equal(25 * 120, session.getCostAt(now));
        // 잔액 10,000 은 83분(9,960)까지
        Assert.Equal(Billing.toEpochMs(session.segmentStartUtc) + 83 * 60000, session.getExhaustMs());
        // 같은 좌석에 다른 회원은 못 앉는다
        Assert.Equal(SessionStartResult.AlreadyInUse, await SessionService.checkStartAsync(seat._id, poor._id!));
    }

    [Fact]
    public async Task pauseStopsTheClockAndReleaseShiftsTheSegmentByThePausedTime()
    {
        var (_, _, session) = await seatedAsync(6000, 5000);
        await Stand.backdateAsync(session, 10);
        DateTime start = session.segmentStartUtc, pausedAt = DateTime.UtcNow;

        Assert.Equal(ClientPauseResult.Ok, await SessionService.pauseAsync(session, pausedAt, 5));
        Session stored = await Session.getById(session._id);
        Assert.True(stored.isPaused());
        Assert.Equal(5, stored.pauseMinutes);
        Assert.Equal(1000, session.getCostAt(session.getBillingNowMs(Billing.nowMs() + 30 * 60000)));
        Assert.Equal(ClientPauseResult.NotPausable, await SessionService.pauseAsync(session, pausedAt, 5));

        Assert.True(await SessionService.releasePauseAsync(session, pausedAt.AddMinutes(3)));
        stored = await Session.getById(session._id);
        Assert.Equal(SessionState.Active, stored.getState());
        Assert.Equal(Billing.toEpochMs(start.AddMinutes(3)), Billing.toEpochMs(stored.segmentStartUtc));
    }

    [Fact]
    public async Task moveFoldsTheMinutesAtTheOldRateAndRunsOnAtTheNewSeatsRate()
    {
        MemberGroup group = await Stand.memberGroupAsync();
        ClientLocal from = await Stand.seatAsync(await Stand.seatGroupAsync((group, 6000)));
        ClientLocal to = await Stand.seatAsync(await Stand.seatGroupAsync((group, 12000)));
        ClientAccount member = await Stand.memberAsync(group, 5000);
        var (_, session) = await SessionService.startAsync(from._id, member._id!, bySeat: true);
        await Stand.backdateAsync(session, 10);

        var (result, moved) = await SessionService.moveSeatAsync(session, to._id, DateTime.UtcNow);

        Assert.Equal(SessionStartResult.Ok, result);
        Session stored = await Session.getById(session._id);
        Assert.Equal(to._id, stored._clientId);
        Assert.Equal(12000, stored.segmentRate);
        SessionSegment first = Assert.Single(stored.segments);
        Assert.Equal((6000, 10L, from._id), (first.rate, first.minutes, first._clientId));
        Assert.Null(SessionCache.getByClientId(from._id));
        Assert.Same(moved, SessionCache.getByClientId(to._id));
        Assert.Equal(1000, moved.getCostAt(Billing.nowMs()));
    }

    [Fact]
    public async Task moveAndPauseRules()
    {
        MemberGroup group = await Stand.memberGroupAsync();
        ClientLocal a = await Stand.seatAsync(await Stand.seatGroupAsync((group, 6000)));
        ClientLocal dear = await Stand.seatAsync(await Stand.seatGroupAsync((group, 600000)));
        ClientLocal b = await Stand.seatAsync(await Stand.seatGroupAsync((group, 6000)));
        ClientAccount member = await Stand.memberAsync(group, 5000);
        var (_, session) = await SessionService.startAsync(a._id, member._id!, bySeat: true);

        // 새 좌석 1분 요금(10,000)이 안 되면 옮기지 않는다
        Assert.Equal(SessionStartResult.InsufficientBalance, (await SessionService.moveSeatAsync(session, dear._id, DateTime.UtcNow)).Item1);
        Assert.Equal(a._id, (await Session.getById(session._id))._clientId);

        // 일시정지 중 다른 좌석에 앉으면 그 좌석으로 옮겨 이어 간다
        Assert.Equal(ClientPauseResult.Ok, await SessionService.pauseAsync(session, DateTime.UtcNow, 10));
        var (result, resumed) = await SessionService.startAsync(b._id, member._id!, bySeat: true);
        Assert.Equal(SessionStartResult.Ok, result);
        Session stored = await Session.getById(session._id);
        Assert.Equal((SessionState.Active, b._id), (stored.getState(), stored._clientId));

        // 자리 이동 대기는 새 좌석에 앉을 때 끝난다
        Assert.Equal(SeatMoveResult.Ok, (await SessionService.beginSeatMoveAsync(resumed, DateTime.UtcNow)).Item1);
        Assert.True((await Session.getById(session._id)).isSeatMovePending());
        Assert.Equal(SessionStartResult.Ok, (await SessionService.startAsync(a._id, member._id!, bySeat: true)).Item1);
        stored = await Session.getById(session._id);
        Assert.Equal((SessionState.Active, a._id, 2), (stored.getState(), stored._clientId, stored.segments.Count));
    }

    [Fact]
    public async Task chargeWaitHoldsARunOutSessionAndAChargeResumesIt()
    {
        var (seat, member, session) = await seatedAsync(6000, 1000);
        await Stand.backdateAsync(session, 11);
        ClientLive live = ClientLive.get(seat._id);
        live.heldSessionId = session._id;
        live.lastSessionUtc = DateTime.UtcNow;

        Assert.True(await SessionService.beginChargeWaitAsync(session, live));
        Session stored = await Session.getById(session._id);
        Assert.True(stored.isChargeWaiting());
        Assert.Equal(session.getExhaustMs(), Billing.toEpochMs(stored.pendingSinceUtc));
        Assert.Contains(SessionService.getChargeWaiting(), i => i._id == session._id);

        Assert.True((await Wallet.chargeAsync(member._id!, PayMethod.Cash, 5000, null)).isOk);
        stored = await Session.getById(session._id);
        Assert.Equal(SessionState.Active, stored.getState());
        Assert.Equal(6000, stored.walletMain);
        Assert.DoesNotContain(SessionService.getChargeWaiting(), i => i._id == session._id);
        // 충전을 기다린 동안은 요금에 들지 않는다
        Assert.Equal(1000, session.getCostAt(Billing.nowMs()));
    }

    [Fact]
    public async Task theRunningFeeIsChargedByTicksAndReservedFromOtherSpending()
    {
        var (seat, member, session) = await seatedAsync(6000, 1500);
        await Stand.backdateAsync(session, 10);

        // 아직 가져가지 않은 세션 요금(1,000)은 회수로 침범할 수 없다
        Assert.Equal(WalletFailReason.NoRoom, (await Wallet.chargeRevokeAsync(member._id!, PayMethod.Cash, 600, null)).reason);
        Assert.Equal(WalletFailReason.NoRoom, await Wallet.checkSpendRoomAsync(member._id!, 501));

        ClientLive live = ClientLive.get(seat._id);
        live.lastSessionUtc = DateTime.UtcNow; // 좌석이 방금 이용 중이라고 알렸다
        await SessionService.chargeTickAsync(session, live, Billing.nowMs());
        Assert.Equal(1000, (await Session.getById(session._id)).chargedVnd);
        Assert.Equal(500, (await ClientAccount.getById(member._id!)).walletMain);
        Assert.True((await Wallet.chargeRevokeAsync(member._id!, PayMethod.Cash, 500, null)).isOk);

        Session closed = await SessionService.closeAsync(session, CloseReason.UserLogout, DateTime.UtcNow);
        Assert.True(await SessionService.settleAsync(closed));
        Ledger use = Assert.Single(await Stand.ledgersAsync(member._id!), i => i.type == (int)LedgerType.Use);
        Assert.Equal((-1000L, session._id), (use.mainDelta, use._sessionId));
        Assert.Equal((1000L, 0L), ((await Session.getById(session._id)).finalAmount, (await ClientAccount.getById(member._id!)).walletMain));
    }

    [Fact]
    public async Task lowBalanceClosesAtTheExhaustPointAndIsListedInTheLowBalanceHistory()
    {
        var (seat, member, session) = await seatedAsync(6000, 1500);
        await Stand.backdateAsync(session, 21);
        // 보너스는 본 잔액보다 먼저 쓴다
        Assert.True((await Wallet.bonusAsync(member._id!, 500, null)).isOk);
        ClientLive live = ClientLive.get(seat._id);
        live.heldSessionId = session._id;
        live.lastSessionUtc = DateTime.UtcNow;

        Assert.True(await SessionService.beginChargeWaitAsync(session, live));
        await SessionService.expireChargeWaitAsync(session, live, isAbandoned: true);

        Session stored = await Session.getById(session._id);
        Assert.Equal((SessionState.Closed, (int)CloseReason.InsufficientBalance), (stored.getState(), stored.closeReason));
        Assert.Equal((2000L, 20L, 0L), (stored.finalAmount, stored.billedMinutes, stored.unpaidVnd));
        ClientAccount account = await ClientAccount.getById(member._id!);
        Assert.Equal((0L, 0L), (account.walletMain, account.walletBonus));
        Ledger use = await Ledger.getById(stored._ledgerId);
        Assert.Equal((-1500L, -500L), (use.mainDelta, use.bonusDelta));
        DateTime today = DateTime.Now.Date;
        Assert.Equal(1, await Session.count(Session.buildLowBalanceFilter(seat._id, today, today)));
    }

    [Fact]
    public async Task autoEndClosesASessionOpenedForAnOfflineSeatAtItsEndTime()
    {
        MemberGroup group = await Stand.memberGroupAsync();
        ClientLocal seat = await Stand.seatAsync(await Stand.seatGroupAsync((group, 6000)), online: false);
        ClientAccount member = await Stand.memberAsync(group, 5000);

        var (result, session) = await SessionService.startAsync(seat._id, member._id!, bySeat: false, staffAutoEndMinutes: 30);
        Assert.Equal(SessionStartResult.Ok, result);
        Assert.True(session.awaitingSeat);
        DateTime autoEnd = session.autoEndUtc!.Value;
        Assert.False(await SessionService.endAtAutoEndIfPassedAsync(session, autoEnd.AddSeconds(-1)));

        Assert.True(await SessionService.endAtAutoEndIfPassedAsync(session, autoEnd.AddMinutes(1)));

        Session stored = await Session.getById(session._id);
        Assert.Equal((int)CloseReason.SeatNotConnected, stored.closeReason);
        Assert.Equal(Billing.toEpochMs(autoEnd), Billing.toEpochMs(stored.closedAtUtc));
        Assert.Equal((3000L, true), (stored.finalAmount, stored.isSettled));
        Assert.Equal(2000, (await ClientAccount.getById(member._id!)).walletMain);
    }

    [Fact]
    public async Task autoEndIsClampedAndAPassedAutoEndBlocksPauseAndEndsOnTheNextStart()
    {
        MemberGroup group = await Stand.memberGroupAsync();
        ClientLocal seat = await Stand.seatAsync(await Stand.seatGroupAsync((group, 6000)), online: false);
        ClientAccount member = await Stand.memberAsync(group, 5000);
        var (_, session) = await SessionService.startAsync(seat._id, member._id!, bySeat: false, staffAutoEndMinutes: 1);
        Assert.Equal(SessionService.autoEndMinMinutes, (int)Math.Round((session.autoEndUtc!.Value - session.startedAtUtc).TotalMinutes));

        Assert.Equal(ClientPauseResult.NotPausable, await SessionService.pauseAsync(session, session.autoEndUtc.Value, 5));

        // 자동 종료 시각이 지난 세션은 다시 앉을 때 그 시각에 닫히고 새 세션이 열린다
        await Stand.backdateAsync(session, 10);
        session.autoEndUtc = session.autoEndUtc.Value.AddMinutes(-10);
        await Session.updateOneById(session._id, false, Session.U.Set(i => i.autoEndUtc, session.autoEndUtc));
        var (result, next) = await SessionService.startAsync(seat._id, member._id!, bySeat: true);
        Assert.Equal(SessionStartResult.Ok, result);
        Assert.NotEqual(session._id, next._id);
        Session ended = await Session.getById(session._id);
        Assert.Equal(((int)CloseReason.SeatNotConnected, 500L), (ended.closeReason, ended.finalAmount));
    }

    [Fact]
    public async Task seatChargeRequestIsStoredThenApprovedIntoTheWalletOrRejected()
    {
        MemberGroup group = await Stand.memberGroupAsync();
        SeatGroup seats = await Stand.seatGroupAsync((group, 6000));
        ClientLocal seat = await Stand.seatAsync(seats), other = await Stand.seatAsync(seats);
        ClientAccount member = await Stand.memberAsync(group, 0);
        string token = ClientSession.issue(member._id!);
        string chargeId = ObjectId.GenerateNewId().ToString();

        var asked = await ChargeRequestService.handleAsync(ChargeRequestMode.Ensure, ChargeRequestKind.Charge, seat._id, token, chargeId, 20000, PayMethod.Cash, null);
        Assert.Equal(ChargeRequestResult.Ok, asked.result);
        ChargeRequest request = Assert.Single(asked.list, i => i._id == chargeId);
        Assert.Equal(ChargeRequestState.Pending, (ChargeRequestState)(await ChargeRequest.getById(chargeId)).state);

        // 카운터가 잡고, 충전하고, 승인으로 원장 행을 잇는다
        ChargeRequestService.ClaimResult claim = await ChargeRequestService.claimAsync(request);
        Assert.Equal(ChargeRequestState.Approving, (ChargeRequestState)claim.request!.state);
        WalletResult charged = await Wallet.chargeAsync(member._id!, PayMethod.Cash, 20000, null);
        Assert.True((await ChargeRequestService.markApprovedAsync(claim.request, charged.ledgerId!, 20000)).isOk);
        ChargeRequest approved = await ChargeRequest.getById(chargeId);
        Assert.Equal((ChargeRequestState.Approved, charged.ledgerId, 20000L), ((ChargeRequestState)approved.state, approved._ledgerId, approved.chargedAmount));
        Assert.False((await ChargeRequestService.markApprovedAsync(claim.request, charged.ledgerId!, 20000)).isOk);

        // 다른 좌석의 요청은 거절된다 (한 번만)
        string rejectId = ObjectId.GenerateNewId().ToString();
        await ChargeRequestService.handleAsync(ChargeRequestMode.Ensure, ChargeRequestKind.Charge, other._id, token, rejectId, 10000, PayMethod.Card, null);
        ChargeRequest toReject = await ChargeRequest.getById(rejectId);
        Assert.True(await ChargeRequestService.rejectAsync(toReject));
        Assert.False(await ChargeRequestService.rejectAsync(toReject));
        Assert.Equal(ChargeRequestState.Rejected, (ChargeRequestState)(await ChargeRequest.getById(rejectId)).state);
        Assert.Equal(20000, (await ClientAccount.getById(member._id!)).walletMain);
    }

    [Fact]
    public async Task seatChargeRequestsRefuseWalletPayThrottleAndOtherMembersCancels()
    {
        MemberGroup group = await Stand.memberGroupAsync();
        ClientLocal seat = await Stand.seatAsync(await Stand.seatGroupAsync((group, 6000)));
        ClientAccount member = await Stand.memberAsync(group, 0), stranger = await Stand.memberAsync(group, 0);
        string token = ClientSession.issue(member._id!);
        Task<ChargeRequestService.Outcome> ask(string id, long amount, PayMethod method) =>
            ChargeRequestService.handleAsync(ChargeRequestMode.Ensure, ChargeRequestKind.Charge, seat._id, token, id, amount, method, null);

        Assert.Equal(ChargeRequestResult.InvalidRequest, (await ask(ObjectId.GenerateNewId().ToString(), 10000, PayMethod.Wallet)).result);
        Assert.Equal(ChargeRequestResult.InvalidRequest, (await ask(ObjectId.GenerateNewId().ToString(), 20000001, PayMethod.Cash)).result);
        string id = ObjectId.GenerateNewId().ToString();
        Assert.Equal(ChargeRequestResult.Ok, (await ask(id, 10000, PayMethod.Cash)).result);
        Assert.Equal(ChargeRequestResult.Ok, (await ask(id, 10000, PayMethod.Cash)).result); // 같은 요청을 다시 보내도 하나
        Assert.Equal(ChargeRequestResult.Throttled, (await ask(ObjectId.GenerateNewId().ToString(), 10000, PayMethod.Cash)).result);
        Assert.Equal(ChargeRequestResult.Forbidden,
            (await ChargeRequestService.handleAsync(ChargeRequestMode.Ensure, ChargeRequestKind.Charge, seat._id, "forged", id, 1, PayMethod.Cash, null)).result);

        var cancel = (string who) => ChargeRequestService.handleAsync(ChargeRequestMode.Cancel, ChargeRequestKind.Charge, seat._id, who, id, 0, PayMethod.None, null);
        Assert.Equal(ChargeRequestResult.Forbidden, (await cancel(ClientSession.issue(stranger._id!))).result);
        Assert.Equal(ChargeRequestResult.Ok, (await cancel(token)).result);
        Assert.Equal(ChargeRequestState.Canceled, (ChargeRequestState)(await ChargeRequest.getById(id)).state);
    }

    [Fact]
    public async Task aDurationComboCoversItsMinutesThenTheSeatRateBillsAndItsUseIsApplied()
    {
        MemberGroup group = await Stand.memberGroupAsync();
        SeatGroup seats = await Stand.seatGroupAsync((group, 6000));
        ClientLocal seat = await Stand.seatAsync(seats);
        ClientAccount member = await Stand.memberAsync(group, 2000);
        Combo combo = await Stand.comboAsync(10000, 60, seats);
        ComboResult sold = await ComboService.sellAsync(member._id!, combo, PayMethod.Cash, null);
        Assert.True(sold.isOk);

        var (_, session) = await SessionService.startAsync(seat._id, member._id!, bySeat: true);
        Assert.Equal((sold.ticket!._id, 0L, 6000L), (session._comboTicketId, session.segmentRate, session.switchRate));
        // 좌석에서 쓰는 중인 콤보는 취소되지 않는다
        Assert.Equal(ComboFailReason.InUse, (await ComboService.cancelAsync(sold.ticket)).reason);
        // 콤보 60분이 끝나고 10분 더 앉았다
        await Stand.backdateAsync(session, 70);

        Session closed = await SessionService.closeAsync(session, CloseReason.StaffForced, DateTime.UtcNow);
        Assert.True(await SessionService.settleAsync(closed));

        Session stored = await Session.getById(session._id);
        Assert.Equal(1000, stored.finalAmount);
        Assert.Equal(1000, (await ClientAccount.getById(member._id!)).walletMain);
        ComboTicket ticket = await ComboTicket.getById(sold.ticket._id);
        Assert.Equal((0L, 60L), (ticket.remainMinutes, ticket.usedMinutes));
    }

    [Fact]
    public async Task aComboBoughtDuringTheChargeWaitResumesTheSessionOnTheCombo()
    {
        MemberGroup group = await Stand.memberGroupAsync();
        SeatGroup seats = await Stand.seatGroupAsync((group, 6000));
        ClientLocal seat = await Stand.seatAsync(seats);
        ClientAccount member = await Stand.memberAsync(group, 1000);
        var (_, session) = await SessionService.startAsync(seat._id, member._id!, bySeat: true);
        await Stand.backdateAsync(session, 11);
        // 캐시의 시작 시각은 DateTime.UtcNow 처럼 밀리초 아래 틱을 가진다
        session.segmentStartUtc = session.segmentStartUtc.AddTicks(9999 - session.segmentStartUtc.Ticks % 10000);
        ClientLive live = ClientLive.get(seat._id);
        live.heldSessionId = session._id;
        live.lastSessionUtc = DateTime.UtcNow;
        Assert.True(await SessionService.beginChargeWaitAsync(session, live));

        ComboResult sold = await ComboService.sellAsync(member._id!, await Stand.comboAsync(10000, 60, seats), PayMethod.Cash, null);

        Session stored = await Session.getById(session._id);
        Assert.Equal((SessionState.Active, sold.ticket!._id, 0L), (stored.getState(), stored._comboTicketId, stored.segmentRate));
        SessionSegment before = Assert.Single(stored.segments);
        Assert.Equal((6000L, 10L), (before.rate, before.minutes));
        Assert.Equal(1000, session.getCostAt(Billing.nowMs() + 30 * 60000));
    }

    [Fact]
    public async Task aSeatComboRequestPaidFromTheWalletIsSoldAtOnceAndOnlyOnce()
    {
        MemberGroup group = await Stand.memberGroupAsync();
        SeatGroup seats = await Stand.seatGroupAsync((group, 6000));
        ClientLocal seat = await Stand.seatAsync(seats), other = await Stand.seatAsync(seats);
        ClientAccount member = await Stand.memberAsync(group, 12000);
        Combo combo = await Stand.comboAsync(10000, 60, seats);
        string token = ClientSession.issue(member._id!), ticketId = ObjectId.GenerateNewId().ToString();

        var bought = await ChargeRequestService.handleAsync(ChargeRequestMode.Ensure, ChargeRequestKind.Combo, seat._id, token, ticketId, 0, PayMethod.Wallet, combo._id);

        Assert.Equal(ChargeRequestResult.Ok, bought.result);
        ComboTicket ticket = await ComboTicket.getById(ticketId);
        Assert.True(ticket.isUsableAt(DateTime.UtcNow));
        Assert.Null(await ChargeRequest.getById(ticketId));
        Assert.Equal(2000, (await ClientAccount.getById(member._id!)).walletMain);
        Assert.Equal(ChargeRequestResult.AlreadyDone, (await ChargeRequestService.handleAsync(ChargeRequestMode.Ensure, ChargeRequestKind.Combo,
            other._id, token, ObjectId.GenerateNewId().ToString(), 0, PayMethod.Wallet, combo._id)).result);
    }

    [Fact]
    public async Task comboExchangeSwapsTheTicketTakesTheDifferenceAndMovesTheSession()
    {
        MemberGroup group = await Stand.memberGroupAsync();
        SeatGroup seats = await Stand.seatGroupAsync((group, 6000));
        ClientLocal from = await Stand.seatAsync(seats), to = await Stand.seatAsync(seats);
        ClientAccount member = await Stand.memberAsync(group, 20000);
        Combo hour = await Stand.comboAsync(10000, 60, seats), twoHours = await Stand.comboAsync(18000, 120, seats);
        ComboTicket old = (await ComboService.sellAsync(member._id!, hour, PayMethod.Wallet, null)).ticket!;
        var (_, session) = await SessionService.startAsync(from._id, member._id!, bySeat: true);

        DateTime now = DateTime.UtcNow;
        ComboExchangeBasis basis = ComboExchangeQuote.computeBasis(session, old, now)!;
        ComboExchangeQuote quote = ComboExchangeQuote.build(basis, twoHours, seats._id, 6000, ComboExchangeMode.Full, now)!;
        Assert.Equal(8000, quote.diff);

        ComboExchangeResult result = await ComboService.exchangeAsync(session, quote, to._id, PayMethod.Wallet, null);

        Assert.True(result.isOk);
        Assert.True(result.isMoved && result.isComboAttached);
        Assert.Equal(ComboTicketState.Exchanged, (await ComboTicket.getById(old._id)).getState());
        ComboTicket fresh = await ComboTicket.getById(result.ticket!._id);
        Assert.Equal((old._id, 120L, result.ledgerId), (fresh._exchangedFromTicketId, fresh.remainMinutes, fresh._ledgerId));
        Assert.Equal(2000, (await ClientAccount.getById(member._id!)).walletMain);
        Assert.Equal(-8000, (await Ledger.getById(result.ledgerId)).mainDelta);
        Session stored = await Session.getById(session._id);
        Assert.Equal((to._id, fresh._id), (stored._clientId, stored._comboTicketId));
    }

    [Fact]
    public async Task comboExchangeRefusesADriftedQuoteAndATargetSeatThatIsNotIdle()
    {
        MemberGroup group = await Stand.memberGroupAsync();
        SeatGroup seats = await Stand.seatGroupAsync((group, 6000));
        ClientLocal from = await Stand.seatAsync(seats), to = await Stand.seatAsync(seats), offline = await Stand.seatAsync(seats, online: false);
        ClientAccount member = await Stand.memberAsync(group, 20000);
        Combo hour = await Stand.comboAsync(10000, 60, seats), twoHours = await Stand.comboAsync(18000, 120, seats);
        ComboTicket old = (await ComboService.sellAsync(member._id!, hour, PayMethod.Wallet, null)).ticket!;
        var (_, session) = await SessionService.startAsync(from._id, member._id!, bySeat: true);
        DateTime now = DateTime.UtcNow;
        ComboExchangeQuote quote = ComboExchangeQuote.build(ComboExchangeQuote.computeBasis(session, old, now)!, twoHours, seats._id, 6000, ComboExchangeMode.Full, now)!;

        Assert.Equal(ComboExchangeFail.TargetNotIdle, (await ComboService.exchangeAsync(session, quote, offline._id, PayMethod.Wallet, null)).reason);
        Assert.Equal(ComboExchangeFail.TargetNotIdle, (await ComboService.exchangeAsync(session, quote, from._id, PayMethod.Wallet, null)).reason);
        // 보여 준 뒤 값이 바뀌었으면 다시 확인을 받는다
        await Combo.updateOneById(twoHours._id, false, Combo.U.Set(i => i.price, 25000));
        ComboExchangeResult drifted = await ComboService.exchangeAsync(session, quote, to._id, PayMethod.Wallet, null);
        Assert.Equal(ComboExchangeFail.AmountChanged, drifted.reason);
        Assert.Equal(15000, drifted.quote!.diff);

        Assert.Equal(ComboTicketState.Active, (await ComboTicket.getById(old._id)).getState());
        Assert.Single(await ComboTicket.getListByAccountId(member._id!));
        Assert.Equal(10000, (await ClientAccount.getById(member._id!)).walletMain);
    }
}
