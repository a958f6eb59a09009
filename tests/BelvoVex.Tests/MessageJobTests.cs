using BelvoVex.Models;
using BelvoVex.Utils;
using Lanrenor;
using static BelvoVex.Tests.OrderJobTests;
using static BelvoVex.Tests.ProductJobTests;

namespace BelvoVex.Tests;

/// <summary>카운터와 좌석 사이의 메시지(MongoDB 대역 위에서): 보내기, 좌석의 목록과 읽음, 카운터의 읽음과 목록 검색.</summary>
[Collection("CounterDb")]
public sealed class MessageJobTests
{
    [Fact]
    public async Task counterMessageIsStoredOnItsThreadAndTheSeatListsAndReadsIt()
    {
        ClientAccount account = await member(0);
        string token = ClientSession.issue(account._id!);

        Assert.Equal(MessageResult.Ok, await MessageService.sendFromCounterAsync(account._id!, "  hello seat  "));
        Message sent = (await Message.getLast(account._id!))!;
        Assert.Equal(("hello seat", (int)MessageSender.Counter, account.loginId), (sent.text, sent.sender, sent.loginId));
        MessageThread thread = await MessageThread.getById(account._id!);
        Assert.Equal(("hello seat", 1), (thread.lastText, thread.clientUnread));

        MessageService.SeatResult listed = await MessageService.handleAsync(MessageMode.List, newId(), token, "", account.loginId, 0);
        Assert.Equal((MessageResult.Ok, 1), (listed.result, listed.unreadCount));
        Assert.Equal([sent._id], listed.list.Select(i => i._id));
        Assert.Null(listed.list[0].readAtUtc);

        // 좌석이 읽으면 카운터가 보낸 글에 읽은 시각이 붙고 좌석 쪽 안 읽음이 0이 된다
        MessageService.SeatResult read = await MessageService.handleAsync(MessageMode.Read, newId(), token, "", account.loginId, 0);
        Assert.Equal(0, read.unreadCount);
        Assert.NotNull((await Message.getById(sent._id)).readAtUtc);
        Assert.Equal(0, (await MessageThread.getById(account._id!)).clientUnread);

        // 이후 것만 달라는 요청
        await MessageService.sendFromCounterAsync(account._id!, "second");
        MessageService.SeatResult after = await MessageService.handleAsync(MessageMode.List, newId(), token, "", account.loginId,
            Billing.toEpochMs(sent.sentAtUtc));
        Assert.Equal(["second"], after.list.Select(i => i.text));
    }

    [Fact]
    public async Task counterReadsMemberMessagesAndTheUnreadSearchFollows()
    {
        ClientAccount account = await member(0);
        string text = "need help " + newId();
        Message fromSeat = new Message
        {
            _id = newId(), _accountId = account._id, text = text, sender = (int)MessageSender.Member, sentAtUtc = DateTime.UtcNow, loginId = account.loginId,
        };
        await Message.insert(fromSeat);
        await MessageThread.insert(new MessageThread { _id = account._id, lastText = text, lastAtUtc = fromSeat.sentAtUtc, counterUnread = 1 });

        var unread = Message.buildFilter(DateTime.Today, DateTime.Today, text, null, true, true);
        Assert.Equal(1, await Message.count(unread));
        MessageService.loadOnStartup(); // 메시지 목록이 읽는 스레드 캐시
        Assert.Equal(1, MessageCache.getByAccountId(account._id!).counterUnread);

        await MessageService.markReadByCounterAsync(account._id!);
        Assert.Equal(0, MessageCache.getByAccountId(account._id!).counterUnread);
        Assert.NotNull((await Message.getById(fromSeat._id)).readAtUtc);
        Assert.Equal(0, (await MessageThread.getById(account._id!)).counterUnread);
        Assert.Equal(0, await Message.count(unread));
        Assert.Equal(1, await Message.count(Message.buildFilter(null, null, text, null, true, false)));
        Assert.Equal([fromSeat._id], (await MessageService.getPageAsync(account._id!, null)).list.Select(i => i._id));
    }

    [Fact]
    public async Task emptyLongOrUnaddressedMessagesAndForeignSeatRequestsAreRefused()
    {
        ClientAccount account = await member(0);

        Assert.Equal(MessageResult.EmptyText, await MessageService.sendFromCounterAsync(account._id!, "   "));
        Assert.Equal(MessageResult.TooLong, await MessageService.sendFromCounterAsync(account._id!, new string('x', MessageService.maxTextLength + 1)));
        Assert.Equal(MessageResult.InvalidRequest, await MessageService.sendFromCounterAsync(newId(), "hi"));
        Assert.Null(await Message.getLast(account._id!));
        Assert.Null(await MessageThread.getById(account._id!));

        Assert.Equal(MessageResult.InvalidRequest, (await MessageService.handleAsync(MessageMode.List, newId(), "not-a-token", "", "", 0)).result);
        Assert.Equal(MessageResult.InvalidRequest, (await MessageService.handleAsync(MessageMode.List, newId(), ClientSession.issueStaff("staff"), "", "", 0)).result);
        Assert.Equal(MessageResult.InvalidRequest, (await MessageService.handleAsync((MessageMode)9, newId(), ClientSession.issue(account._id!), "", "", 0)).result);
    }
}

/// <summary>알림 창이 읽는 것들: 상품 주문 대기 목록, 충전 요청, 잔액 부족, 하드웨어 변경.</summary>
[Collection("CounterDb")]
public sealed class MessageJobNotificationTests
{
    [Fact]
    public async Task pendingProductOrdersListedForTheCounterAreClaimedReleasedAndLeaveWhenDelivered()
    {
        Product product = await stocked(10000, 5);
        ProductOrder order = new ProductOrder
        {
            _id = newId(), _accountId = (await member(0))._id, seatNumber = 3, lines = [line(product, 1)], totalAmount = 10000,
            method = (int)PayMethod.Cash, state = (int)ProductOrderState.Pending, kind = (int)ProductOrderKind.SeatOrder, requestedAt = DateTime.UtcNow,
        };
        await ProductOrder.insert(order);

        // 카운터를 켜기 전에 들어와 있던 주문: 시작할 때 캐시에 읽힌다
        ProductOrderService.loadOnStartup();
        Assert.Contains(ProductOrderCache.all(), i => i._id == order._id);

        ProductOrder claimed = (await ProductOrderService.claimAsync(order)).order;
        Assert.Equal(ProductOrderState.Claiming, ProductOrderCache.getById(order._id).getState());
        await ProductOrderService.releaseAsync(claimed);
        Assert.Equal(ProductOrderState.Pending, (await ProductOrder.getById(order._id)).getState());
        Assert.Equal(ProductOrderState.Pending, ProductOrderCache.getById(order._id).getState());

        // 대기 주문의 결제 창: 현금은 전달할 때 받는다
        claimed = (await ProductOrderService.claimAsync(order)).order;
        Assert.True((await ProductOrderService.prepareAsync(claimed, PayMethod.Cash, null)).isDeferred);
        Assert.True((await ProductOrderService.markDeliveredAsync(claimed, PayMethod.Cash)).isOk);
        Assert.Null(ProductOrderCache.getById(order._id));
        await ProductOrderService.reloadCacheAsync();
        Assert.DoesNotContain(ProductOrderCache.all(), i => i._id == order._id);
    }

    [Fact]
    public async Task chargeRequestClaimedByTheCounterHoldsTheLowBalanceWaitUntilApprovedOrRejected()
    {
        ClientAccount account = await member(0);
        string clientId = newId();
        async Task<ChargeRequest> requested()
        {
            ChargeRequest request = new ChargeRequest
            {
                _id = newId(), _accountId = account._id, _clientId = clientId, loginId = account.loginId, seatNumber = 7,
                amount = 20000, method = (int)PayMethod.Cash, requestedAt = DateTime.UtcNow,
            };
            await ChargeRequest.insert(request);
            return request;
        }
        ChargeRequest request = await requested();
        int[] open = [(int)ChargeRequestState.Pending, (int)ChargeRequestState.Approving];
        Assert.Equal(1, await ChargeRequest.count(ChargeRequest.buildFilter(clientId, account.loginId, DateTime.Today, DateTime.Today, open)));

        // 잔액 부족으로 충전을 기다리는 좌석: 기한이 지났다
        Session waiting = new Session
        {
            _accountId = account._id, _clientId = clientId, state = (int)SessionState.PendingClose, pendingReason = (int)PendingReason.ChargeWait,
            pendingSinceUtc = DateTime.UtcNow.AddMinutes(-6), chargeWaitMinutes = 5,
        };
        Assert.False(SessionService.isChargeWaitHeld(waiting, DateTime.UtcNow));

        ChargeRequest claimed = (await ChargeRequestService.claimAsync(request)).request;
        Assert.Equal((int)ChargeRequestState.Approving, (await ChargeRequest.getById(request._id)).state);
        Assert.Same(claimed, ChargeRequestCache.getByClientId(clientId.ToUpperInvariant()));
        Assert.True(SessionService.isChargeWaitHeld(waiting, DateTime.UtcNow));

        Assert.True(await ChargeRequestService.rejectAsync(claimed));
        Assert.Equal((int)ChargeRequestState.Rejected, (await ChargeRequest.getById(request._id)).state);
        Assert.Null(ChargeRequestCache.getById(request._id));
        Assert.False(SessionService.isChargeWaitHeld(waiting, DateTime.UtcNow));
        Assert.False(await ChargeRequestService.rejectAsync(claimed));

        // 승인: 충전 창이 만든 원장 행을 요청에 한 번만 묶는다
        ChargeRequest approving = (await ChargeRequestService.claimAsync(await requested())).request;
        WalletResult charged = await Wallet.chargeAsync(account._id!, PayMethod.Cash, 20000, null);
        Assert.True((await ChargeRequestService.markApprovedAsync(approving, charged.ledgerId!, 20000)).isOk);
        ChargeRequest approved = await ChargeRequest.getById(approving._id);
        Assert.Equal(((int)ChargeRequestState.Approved, charged.ledgerId, 20000L), (approved.state, approved._ledgerId, approved.chargedAmount));
        Assert.False((await ChargeRequestService.markApprovedAsync(approving, newId(), 20000)).isOk);
        Assert.Equal(0, await ChargeRequest.count(ChargeRequest.buildFilter(clientId, null, null, null, open)));
    }

    [Fact]
    public async Task lowBalanceHistoryListsSessionsClosedForBalanceOrAfterAChargeWait()
    {
        string clientId = newId();
        Session closed(CloseReason reason, PendingReason pending) => new Session
        {
            _id = newId(), _clientId = clientId, state = (int)SessionState.Closed, closeReason = (int)reason, pendingReason = (int)pending,
            startedAtUtc = DateTime.UtcNow.AddHours(-1), closedAtUtc = DateTime.UtcNow,
        };
        await Session.insert(closed(CloseReason.InsufficientBalance, PendingReason.None));
        await Session.insert(closed(CloseReason.GraceExpired, PendingReason.ChargeWait));
        await Session.insert(closed(CloseReason.UserLogout, PendingReason.None));

        Assert.Equal(2, await Session.count(Session.buildLowBalanceFilter(clientId, DateTime.Today, DateTime.Today)));
        Assert.Equal(0, await Session.count(Session.buildLowBalanceFilter(clientId, DateTime.Today.AddDays(1), null)));
    }

    [Fact]
    public async Task hardwareChangeIsRecordedOnceAndLeavesTheListWhenConfirmed()
    {
        ClientLocal client = new ClientLocal { _id = newId(), number = 12, name = "PC12" };
        string report(string cpu) => "{\"schema\":1,\"cpus\":[{\"name\":\"" + cpu + "\",\"cores\":6,\"threads\":12}]}";

        HardwareChange announced = null;
        Action<HardwareChange> onAdded = i => { if (i._clientId == client._id) announced = i; };
        HardwareChangeCache.added += onAdded;
        try
        {
            Assert.True(await HardwareChangeService.recordAsync(client, report("i5")));
            Assert.Equal(0, await HardwareChange.count(HardwareChange.buildFilter(client._id, HardwareChangeFilter.All)));

            Assert.True(await HardwareChangeService.recordAsync(client, report("i7")));
            HardwareChange change = (await HardwareChange.getList(HardwareChange.buildFilter(client._id, HardwareChangeFilter.Open))).Single();
            Assert.Equal((12, "PC12", change._id), (change.seatNumber, change.seatName, announced?._id));
            Assert.Equal(HardwarePart.Cpu, change.getEntries().Single().part);

            // 같은 보고가 다시 와도 새 기록은 없다
            Assert.False(await HardwareChangeService.recordAsync(client, report("i7")));
            Assert.Equal(1, await HardwareChange.count(HardwareChange.buildFilter(client._id, HardwareChangeFilter.All)));

            Assert.True(await HardwareChange.confirmAsync(change._id, "staff", DateTime.UtcNow));
            Assert.False(await HardwareChange.confirmAsync(change._id, "staff", DateTime.UtcNow));
            await HardwareChangeCache.reloadAsync();
            Assert.Equal(await HardwareChange.count(HardwareChange.openFilter), HardwareChangeCache.count);
        }
        finally
        {
            HardwareChangeCache.added -= onAdded;
        }
        Assert.Equal(1, await HardwareChange.count(HardwareChange.buildFilter(client._id, HardwareChangeFilter.Confirmed)));
    }
}
