namespace BelvoVex.Utils;

using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lanrenor;
using BelvoVex.Models;
using norveRio;

public static class SessionJob
{
    private const int _intervalMs = 10000;
    private const int _warmupMs = 60000;
    private const long _stoppedTogetherMs = 3000;
    private const int _stoppedTogetherMinSeats = 2;
    private const long _justStoppedMs = 30000;
    private const long _maxIsolationMs = 3600000;

    // The whole process stopping at once is a server isolation, not many
    // seats leaving. This is a process fact, so it is not persisted.
    private static bool _isIsolated;
    private static long _isolatedTimer;

    private static CancellationTokenSource? _cts;
    private static Task? _loop;
    private static long _startedTimer;
    private static long _warmupLoggedFrom;
    private static long _rejoinedTimer = -4611686018427387904L;

    public static void start()
    {
        if (_loop is not null && !_loop.IsCompleted)
        {
            return;
        }
        _startedTimer = wCommon.getTimerMsLong();
        _cts = new CancellationTokenSource();
        _loop = Task.Run(() => loop(_cts.Token));
        wLogger.log("[Session] Job started.");
    }

    public static void stop()
    {
        _cts?.Cancel();
        _cts = null;
        _loop = null;
    }

    private static async Task loop(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(_intervalMs, token);
                await tickAsync();
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception e)
            {
                wLogger.log(e, "[Session] The job tick failed.");
            }
        }
    }

    private static async Task tickAsync()
    {
        if (!Global.isDbReady)
        {
            return;
        }
        var timer = wCommon.getTimerMsLong();
        var now = DateTime.UtcNow;
        var nowMs = Billing.toEpochMs(now);

        // The serial ticker owns this session. The warmup uses its mark,
        // or this loop's own start where that mark is older.
        var ownStartedTimer = Prirafen.startedTimer;
        var warmupFrom = Math.Max(_startedTimer, ownStartedTimer);
        var isWarmedUp = ownStartedTimer != 0 && timer - warmupFrom >= _warmupMs;

        if (isWarmedUp && _warmupLoggedFrom != warmupFrom)
        {
            _warmupLoggedFrom = warmupFrom;
            var stranded = SessionCache.all().Count(i => SessionService.isUnconfirmed(i, ClientLive.get(i._clientId)));
            wLogger.log($"[Session] Warmup finished. Disconnect checks start. (unconfirmed={stranded})");
        }

        updateIsolation(timer);

        // Disconnect is judged by a monotonic heartbeat that starts at zero
        // for every process. Warmup and a fresh isolation each restart that
        // judgment instead of guarding it with a different timestamp.
        var canJudgeDisconnect = isWarmedUp && !_isIsolated && timer - _rejoinedTimer >= _warmupMs;

        foreach (var session in SessionCache.all())
        {
            var live = ClientLive.get(session._clientId);
            await SessionService.chargeTickAsync(session, live, nowMs);
            switch (session.getState())
            {
                case SessionState.Active:
                    await checkActiveAsync(session, live, timer, now, canJudgeDisconnect);
                    break;
                case SessionState.PendingClose:
                    await checkPendingAsync(session, now, canJudgeDisconnect);
                    break;
            }
        }

        await SeatReserve.releaseExpiredAllAsync(now);

        await syncIdleSeatsAsync(timer, now, isWarmedUp);
        await retrySettleAsync();
        await SessionService.retryReplacesAsync();
        await sweepChargeRequestsAsync(now);
    }

    // A regular request leaves charge wait when its waiting deadline expires, but that
    // check only runs while its session is still tracked. A deadline that
    // passed during downtime would otherwise sit forever. The sweep is
    // throttled because it reads the whole collection, and a stale row is not
    // time-critical, so it runs off the warmup interval rather than every tick.
    private static async Task sweepChargeRequestsAsync(DateTime now)
    {
        if (!wCommon.isTimedout("ChargeRequestSweep", _warmupMs))
        {
            return;
        }
        await ChargeRequestService.expireStaleAsync(now);
    }

    // Holds disconnect checks while every seat keeps its clock stopped and
    // goes silent within a couple of seconds of each other. A seat that
    // stopped minutes apart reads as people maneuvering, not the process
    // stopping, and must not hold the check off.
    private static void updateIsolation(long timer)
    {
        var clients = Prirafen.getClients().Select(i => ClientLive.get(i._id)).ToList();
        var online = clients.Any(i => i.isBillingOnline(timer));

        if (_isIsolated)
        {
            if (online)
            {
                _isIsolated = false;
                _rejoinedTimer = timer;
                wLogger.log($"[Session] Seats are back. Disconnect checks resume after a warmup. (silentFor={(timer - _isolatedTimer) / 1000}s)");
            }
            else if (timer - _isolatedTimer >= _maxIsolationMs)
            {
                _isIsolated = false;
                wLogger.log($"[Session] Seats stayed silent too long. Resumed disconnect checks. (silentFor={(timer - _isolatedTimer) / 1000}s)");
            }
            return;
        }

        if (online)
        {
            return;
        }
        var stops = clients.Where(i => i.lastLiveTime != 0).Select(i => i.lastLiveTime).ToList();
        if (stops.Count < _stoppedTogetherMinSeats)
        {
            return;
        }
        var latest = stops.Max();
        if (timer - latest >= _justStoppedMs)
        {
            return;
        }
        var together = stops.Count(i => latest - i <= _stoppedTogetherMs);
        if (together < _stoppedTogetherMinSeats)
        {
            return;
        }
        _isIsolated = true;
        _isolatedTimer = timer;
        wLogger.log($"[Session] Seats went silent at once. Holding off disconnect checks. (seats={together})");
    }

    private static async Task checkActiveAsync(Session session, ClientLive live, long timer, DateTime now, bool canJudgeDisconnect)
    {
        if (session.comboSwitchUtc != default && now >= session.comboSwitchUtc)
        {
            await SessionService.switchComboAsync(session, session.comboSwitchUtc);
        }
        if (session.autoEndUtc is { } autoEndUtc && now >= autoEndUtc && Billing.toEpochMs(autoEndUtc) <= session.getExhaustMs())
        {
            await closeAndSettleAsync(session, session.getAutoEndReason(), autoEndUtc);
            return;
        }
        var exhaustMs = session.getExhaustMs();
        // A deliberate absence is handled by the explicit paths, not the drop
        // grace. Without this, the idle grace would close a request replace
        // when balance runs out before its seat is taken.
        var beyondGrace = !session.awaitingSeat && !live.isBillingOnline(timer) && exhaustMs > Billing.toEpochMs(SessionService.getGraceEndUtc(session, live));
        if (Billing.toEpochMs(now) >= exhaustMs && !beyondGrace)
        {
            if (await SessionService.beginChargeWaitAsync(session, live))
            {
                return;
            }
            // Holding the seat for charge wait is only safe while the disconnect
            // judgment can run. With the judgment paused, the session gets no
            // one back, so it would keep a seat whose clock stays stopped.
            if (SessionService.shouldAwaitChargeWait(session, live, timer, canJudgeDisconnect))
            {
                return;
            }
            await closeAndSettleAsync(session, CloseReason.InsufficientBalance, Billing.fromEpochMs(exhaustMs));
            return;
        }
        if (session.awaitingSeat)
        {
            // A member waiting on a replace is away on purpose, not
            // disconnected. Disconnect grace is for crashes and closed
            // updates, so it must not close this session.
            return;
        }
        if (live.isBillingOnline(timer))
        {
            await SessionService.touchAliveAsync(session, live.lastSessionUtc);
            return;
        }
        if (!canJudgeDisconnect)
        {
            return;
        }
        await SessionService.markPendingAsync(session, PendingReason.Disconnected, SessionService.getLastSessionUtc(session, live));
    }

    private static async Task checkPendingAsync(Session session, DateTime now, bool canJudgeDisconnect)
    {
        // Disconnect grace only applies while the clock runs. A hold expires on
        // its own terms, and a charge wait is bounded by its own deadline.
        if (session.getPendingReason() != PendingReason.Disconnected && session.autoEndUtc is { } autoEndUtc && now >= autoEndUtc)
        {
            await closeAndSettleAsync(session, session.getAutoEndReason(), autoEndUtc);
            return;
        }

        switch (session.getPendingReason())
        {
            // A pending request replace closes on the old seat's own terms, not the
            // disconnect grace. The old seat stays connected, usually idle, so
            // its heartbeat keeps refreshing and the grace would never fire.
            // The connected seat confirming the takeover is what closes it.
            case PendingReason.SeatMove:
            case PendingReason.Pause:
                await checkHeldAsync(session, now, canJudgeDisconnect);
                return;

            case PendingReason.ChargeWait:
                await checkChargeWaitAsync(session, now);
                return;
        }

        var settleAtUtc = session.getSettleAtForPending();
        var reason = CloseReason.GraceExpired;
        if (!session.isClockStopped())
        {
            var exhaustMs = session.getExhaustMs();
            if (exhaustMs < Billing.toEpochMs(settleAtUtc))
            {
                settleAtUtc = Billing.fromEpochMs(exhaustMs);
                reason = CloseReason.InsufficientBalance;
            }
        }
        if (session.autoEndUtc is { } autoEndUtc2 && autoEndUtc2 < settleAtUtc)
        {
            settleAtUtc = autoEndUtc2;
            reason = session.getAutoEndReason();
        }
        if (now < settleAtUtc)
        {
            return;
        }
        await closeAndSettleAsync(session, reason, settleAtUtc);
    }

    private static async Task checkHeldAsync(Session session, DateTime now, bool canJudgeDisconnect)
    {
        // The clock keeps running through a hold, so balance exhaustion still
        // closes the session in full, same as an ordinary drop.
        if (!session.isClockStopped())
        {
            var exhaustMs = session.getExhaustMs();
            if (Billing.toEpochMs(now) >= exhaustMs)
            {
                await closeAndSettleAsync(session, CloseReason.InsufficientBalance, Billing.fromEpochMs(exhaustMs));
            }
            return;
        }

        var deadline = session.getPendingDeadline();
        if (now < deadline)
        {
            return;
        }
        var rejoined = ClientLive.get(session._clientId).isBillingOnline(wCommon.getTimerMsLong()) || session.awaitingSeat;
        if (rejoined)
        {
            await SessionService.resumeExpiredHeldAsync(session);
            return;
        }
        if (!canJudgeDisconnect)
        {
            return;
        }
        await closeAndSettleAsync(session, CloseReason.GraceExpired, session.getSettleAtForPending());
    }

    // A charge wait holds the clock while the member reloads or tops up. It
    // resumes as soon as the session can resume, and closes at its deadline.
    private static async Task checkChargeWaitAsync(Session session, DateTime now)
    {
        if (session.canResume() && await SessionService.resumeChargeWaitAsync(session, now))
        {
            return;
        }
        var comboCheckDue = session.comboSwitchUtc != default && now >= session.comboSwitchUtc;
        if (comboCheckDue || wCommon.isTimedout($"ChargeWaitCombo:{session._id}", _warmupMs))
        {
            await SessionService.refreshComboAsync(session._accountId);
        }
        // The combo refresh closed the session when its account no longer
        // owns a selected combo. Nothing remains to expire.
        if (!session.isChargeWaiting())
        {
            return;
        }
        if (now >= session.getPendingDeadline())
        {
            await SessionService.expireChargeWaitAsync(session, ClientLive.get(session._clientId));
        }
    }

    private static async Task closeAndSettleAsync(Session session, CloseReason reason, DateTime settleAtUtc)
    {
        var closed = await SessionService.closeAsync(session, reason, settleAtUtc);
        if (closed == null)
        {
            return;
        }
        await SessionService.settleAsync(closed);
    }

    private static async Task syncIdleSeatsAsync(long timer, DateTime now, bool isWarmedUp)
    {
        foreach (var client in Prirafen.getClients())
        {
            if (SessionCache.getByClientId(client._id) is not null)
            {
                continue;
            }
            var state = SeatStateResolver.resolveEmpty(client, ClientLive.get(client._id).isBillingOnline(timer));
            if (state == ClientState.Offline && !isWarmedUp)
            {
                continue;
            }
            await ClientLog.transitAsync(client, state, now);
        }
    }

    private static async Task retrySettleAsync()
    {
        foreach (var session in SessionService.getUnsettled())
        {
            await SessionService.settleAsync(session);
        }
    }
}
