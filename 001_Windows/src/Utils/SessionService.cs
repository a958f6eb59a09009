using System.Collections.Concurrent;
using Lanrenor;
using BelvoVex.Models;
using MongoDB.Driver;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using norveRio;

namespace BelvoVex.Utils
{
    /// <summary>
    /// Manages how much time a seat, a charge ticket, and a combo ticket take.
    /// Opens, extends, and closes the session, and connects it to the wallet.
    /// one seat(= client = Windows PC account) maintains one session at a time.
    /// Clients and the counter do not calculate session time themselves; this service does.
    /// </summary>
    public static partial class SessionService
    {
        public const int autoEndMinMinutes = 5;
        public const int autoEndMaxMinutes = 1440;
        public const int autoEndDefaultMinutes = 30;
        private const long _chargeWaitProofMs = 5000;
        private const long _chargeWaitProofWindowMs = 15000;
        public const long chargeWaitAbandonMs = 10000;
        private const long _screenLockAutoEndSlackMs = 60000;
        private const long _usedAfterCloseMinMs = 30000;

        /// <summary>A seat taken by a session that opened while it was not connected.</summary>
        public static event Action<Session> startedBySeat;

        /// <summary>A live session moved to another seat by a seat PC. (session, previousNumber)</summary>
        public static event Action<Session, int> movedBySeat;

        // ========================================================================================
        //  notify - A handler that runs outside the UI dispatcher can slip unhandled and end the process,
        //          so a notification handler is always run here in a try/catch.
        // ========================================================================================

        private static void raise(Action action, Session session)
        {
            try { action(); }
            catch (Exception ex) { wLogger.log(ex, $"[Session] Failed to notify a seat event. (seat={session.getSeatLabel()})"); }
        }

        // ====================================================================
        //  Creation/Open
        // ====================================================================

        /// <summary>
        /// The seat entrance. If the same account is already open, returns that session without creating a new one,
        /// and if paused for a seat move, moves back to that seat.
        /// A seat paused by another member is not taken over; any other session at the seat is closed before opening a new one.
        /// </summary>
        public static async Task<(SessionStartResult, Session)> startAsync(string clientId, string accountId, bool bySeat = false, int? staffAutoEndMinutes = null)
        {
            if (!Global.isDbReady)
                return (SessionStartResult.DbError, null);
            if (string.IsNullOrEmpty(accountId))
                return (SessionStartResult.DbError, null);

            ClientLocal client = Prirafen.getClient(clientId);
            if (client == null || string.IsNullOrEmpty(client._id))
                return (SessionStartResult.SeatNotFound, null);

            DateTime now = DateTime.UtcNow;

            Session mine = SessionCache.getByAccountId(accountId);

            if (mine != null)
            {
                if (await endAtAutoEndIfPassedAsync(mine, now))
                    mine = null;
            }

            if (mine != null)
            {
                if (!string.Equals(mine._clientId, client._id, StringComparison.OrdinalIgnoreCase))
                {
                    // Sitting at another seat completes a pending seat move.
                    if (mine.isSeatMovePending() && now <= mine.getPendingDeadline())
                        return await moveSeatAsync(mine, client._id, now, bySeat);

                    // A paused session moves to the new seat only without a combo in use.
                    if (mine.isPaused() && now <= mine.getPendingDeadline())
                    {
                        if (mine.isComboActive())
                        {
                            wLogger.log($"[Session] Rejected a move from a paused seat. A combo is in use. (loginId={mine.loginId}, seat={mine.getSeatLabel()}, combo={mine.comboName})");
                            return (SessionStartResult.PausedWithCombo, null);
                        }

                        return await moveSeatAsync(mine, client._id, now, bySeat);
                    }

                    wLogger.log($"[Session] Rejected. The account is already in use at another seat. (loginId={mine.loginId}, seat={mine.seatNumber})");
                    return (SessionStartResult.AlreadyInUse, null);
                }

                //held at same seat
                if (mine.isPaused())
                {
                    if (await releasePauseAsync(mine, now))
                        return (SessionStartResult.Ok, mine);
                    return (SessionStartResult.DbError, null);
                }

                if (mine.isChargeWaiting())
                {
                    // Sitting down again during the charge wait resumes it if the balance allows.
                    if (await resumeChargeWaitAsync(mine, now))
                        return (SessionStartResult.Ok, mine);

                    // Otherwise the session stays in the charge wait until its deadline, or while a charge is in progress.
                    if (now <= mine.getPendingDeadline() || isChargeWaitHeld(mine, now))
                        return (SessionStartResult.Ok, mine);

                    await expireChargeWaitAsync(mine, ClientLive.get(client._id), isAbandoned: false);
                }
                else if (mine.getState() == SessionState.Active)
                {
                    // The balance may have run out before the monitor closed the session; it closes at the exhaust point.
                    long exhaustMs = mine.getExhaustMs();
                    if (Billing.nowMs() < exhaustMs)
                        return (SessionStartResult.Ok, mine);

                    Session closed = await closeAsync(mine, CloseReason.InsufficientBalance, Billing.fromEpochMs(exhaustMs));
                    if (closed != null)
                        await settleAsync(closed);
                }
                else
                {
                    if (await tryResumeAsync(mine, now))
                        return (SessionStartResult.Ok, mine);

                    // Too late to resume - close was already determined.
                    Session closed = await closeAsync(mine, CloseReason.GraceExpired, mine.getSettleAtForPending());
                    if (closed != null)
                        await settleAsync(closed);
                }
            }

            // A seat paused by another member cannot be taken over.
            if (SessionCache.getByClientId(client._id)?.isPaused() ?? false)
            {
                wLogger.log($"[Session] Rejected. The seat is paused by another member. (seat={client.number})");
                return (SessionStartResult.SeatPaused, null);
            }

            if (!await takeoverSeatAsync(client, now))
                return (SessionStartResult.AlreadyInUse, null);

            return await createAsync(client, accountId, now, bySeat, staffAutoEndMinutes);
        }

        /// <summary>Closes the session already sitting at the seat. A paused seat or a seat held for a move is not taken over.</summary>
        private static async Task<bool> takeoverSeatAsync(ClientLocal client, DateTime now)
        {
            Session holder = SessionCache.getByClientId(client._id);
            if (holder == null)
                return true;

            if (holder.isSeatMovePending())
            {
                wLogger.log($"[Session] Rejected a takeover. The seat is held for a seat move. (seat={client.number}, loginId={holder.loginId})");
                return false; // A live seat move cannot be taken over.
            }
            if (holder.isPaused())
            {
                wLogger.log($"[Session] Rejected a takeover. The seat is paused. (seat={client.number}, loginId={holder.loginId})");
                return false;
            }

            DateTime takenAt = holder.isChargeWaiting()
                ? now // Closing the time of a forced session while waiting for charging.
                : holder.getState() == SessionState.PendingClose
                ? min(now, holder.getSettleAtForPending())
                : now;
            Session taken = await closeAsync(holder, CloseReason.Takeover, takenAt);
            if (taken == null)
                return true;

            await settleAsync(taken);

            string whoTxt = taken.isStaff() ? "staff=" + taken.loginId : "loginId=" + taken.loginId;
            wLogger.log($"[Session] Closed the previous session on a takeover. (seat={client.number}, {whoTxt}, amount={taken.finalAmount})");
            return true;
        }

        /// <summary>Start-permission - checks whether it can sit at that seat and how much time it will take. Does not change the state.</summary>
        public static async Task<SessionStartResult> checkStartAsync(string clientId, string accountId)
        {
            if (!Global.isDbReady || string.IsNullOrEmpty(accountId))
                return SessionStartResult.DbError;

            ClientLocal client = Prirafen.getClient(clientId);
            if (client == null || string.IsNullOrEmpty(client._id))
                return SessionStartResult.SeatNotFound;

            if (SessionCache.getByAccountId(accountId) != null)
                return SessionStartResult.AlreadyInUse;

            Session holder = SessionCache.getByClientId(client._id);
            if (holder != null)
                return SessionStartResult.AlreadyInUse;

            var (result, _) = await prepareAsync(client, accountId, DateTime.UtcNow);
            return result;
        }

        /// <summary>
        /// Reads what is needed to open a session and checks the seat fee and the balance. Does not change the state.
        /// </summary>
        private static async Task<(SessionStartResult, StartPlan)> prepareAsync(ClientLocal cached, string accountId, DateTime now)
        {
            ClientLocal client;
            ClientAccount account;
            SeatGroup seatGroup = null;
            StoreLocal store;

            try
            {
                ClientLocal fresh = await ClientLocal.getById(cached._id);
                client = fresh ?? cached;
                account = await ClientAccount.getById(accountId);
                if (account == null)
                    return (SessionStartResult.DbError, null);

                if (!string.IsNullOrEmpty(client._seatGroupId))
                    seatGroup = await SeatGroup.getById(client._seatGroupId);

                store = string.IsNullOrEmpty(Global.settings.storeId)
                    ? null
                    : await StoreLocal.getById(Global.settings.storeId);
            }
            catch (Exception ex)
            {
                wLogger.log(ex, $"[Session] Failed to load data for starting. (seat={cached.number})");
                return (SessionStartResult.DbError, null);
            }

            long seatRate = seatGroup?.getPrice(account._memberGroupId) ?? 0;
            long minimumCharge = store?.minimumCharge ?? 0;
            int graceMinutes = store?.getGraceMinutes() ?? 5;
            bool endOnDisconnect = !(store?.getClientKeepOnDisconnect() ?? true);
            int seatMoveWaitMinutes = store?.getSeatMoveWaitMinutes() ?? 2;

            if (seatRate <= 0)
            {
                wLogger.log($"[Session] Rejected. The fee is not configured. (seat={client.number}, seatGroup={client._seatGroupId}, memberGroup={account._memberGroupId})");
                return (SessionStartResult.FeeNotConfigured, null);
            }

            ComboResolution combo = await ComboService.resolveAsync(accountId, client._seatGroupId, seatRate, now, null);

            // No minimum charge applies while a combo covers the session.
            if (combo.hasCombo)
                minimumCharge = 0;

            long balance = account.getRemainMoney();

            // With a combo the balance is not checked at entry.
            if (!combo.hasCombo)
            {
                long entryCost = Billing.cost(seatRate, minimumCharge);
                if (balance < entryCost)
                {
                    wLogger.log($"[Session] Rejected. The balance is below the entry cost. (loginId={account.loginId}, balance={balance}, entry={entryCost})");
                    return (SessionStartResult.InsufficientBalance, null);
                }
            }

            StartPlan plan = new StartPlan
            {
                client = client,
                account = account,
                seatRate = seatRate,
                minimumCharge = minimumCharge,
                graceMinutes = graceMinutes,
                endOnDisconnect = endOnDisconnect,
                seatMoveWaitMinutes = seatMoveWaitMinutes,
                combo = combo,
                balance = balance,
            };

            return (SessionStartResult.Ok, plan);
        }

        /// <summary>Reads the seat rate of an account at a seat. null if the account does not exist, 0 if the seat has no seat group.</summary>
        public static async Task<long?> loadSeatRateAsync(string accountId, string clientId)
        {
            ClientAccount account = await ClientAccount.getById(accountId);
            if (account == null)
                return null;

            ClientLocal client = await ClientLocal.getById(clientId);
            if (client == null || string.IsNullOrEmpty(client._seatGroupId))
                return 0;

            SeatGroup seatGroup = await SeatGroup.getById(client._seatGroupId);
            return seatGroup?.getPrice(account._memberGroupId) ?? 0;
        }

        /// <summary>Opens a staff session at a seat. A staff session already at the seat is reused.</summary>
        public static async Task<(SessionStartResult, Session)> startStaffAsync(string clientId, Account staff)
        {
            if (!Global.isDbReady)
                return (SessionStartResult.DbError, null);
            if (staff == null || string.IsNullOrEmpty(staff._id))
                return (SessionStartResult.DbError, null);

            ClientLocal cached = Prirafen.getClient(clientId);
            if (cached == null || string.IsNullOrEmpty(cached._id))
                return (SessionStartResult.SeatNotFound, null);

            DateTime now = DateTime.UtcNow;

            Session occupant = SessionCache.getByClientId(cached._id);
            if (occupant != null && occupant.isStaff() && string.Equals(occupant._staffId, staff._id, StringComparison.Ordinal))
            {
                if (occupant.getState() == SessionState.PendingClose)
                    await tryResumeAsync(occupant, now);

                return (SessionStartResult.Ok, occupant);
            }

            if (!await takeoverSeatAsync(cached, now))
                return (SessionStartResult.AlreadyInUse, null);

            return await createStaffAsync(cached, staff, now);
        }

        /// <summary>Opens a free unlock session at a seat. An unlock session already at the seat is reused.</summary>
        public static async Task<ClientUnlockOpenResult> startUnlockAsync(string clientId)
        {
            if (!Global.isDbReady)
                return ClientUnlockOpenResult.DbError;

            ClientLocal cached = Prirafen.getClient(clientId);
            if (cached == null || string.IsNullOrEmpty(cached._id))
                return ClientUnlockOpenResult.SeatNotFound;

            DateTime now = DateTime.UtcNow;

            Session existing = SessionCache.getByClientId(cached._id);

            if (existing != null && existing.isUnlock)
            {
                if (existing.getState() == SessionState.PendingClose)
                    await tryResumeAsync(existing, now);

                return ClientUnlockOpenResult.Ok;
            }

            if (!await takeoverSeatAsync(cached, now))
                return ClientUnlockOpenResult.AlreadyInUse;

            return await createUnlockAsync(cached, now);
        }

        // ====================================================================
        //  Resume
        // ====================================================================

        /// <summary>Resumes a PendingClose session within its deadline, or after it when allowAfterDeadline is set.</summary>
        public static async Task<bool> tryResumeAsync(Session session, DateTime atUtc, bool allowAfterDeadline = false)
        {
            if (session.getState() != SessionState.PendingClose)
                return false;

            // A session past its auto-end time is closed instead of resumed.
            if (await endAtAutoEndIfPassedAsync(session, atUtc))
                return false;

            // Past the deadline the close has already been decided, unless the caller allows it.
            if (!allowAfterDeadline && atUtc > session.getPendingDeadline())
                return false;

            // The clock is shifted by the time the session was stopped.
            var (segmentStart, comboSwitch) = session.getResumeClock(atUtc);

            UpdateDefinition<Session> update = Session.U.Set(i => i.state, (int)SessionState.Active)
                .Set(i => i.pendingReason, (int)PendingReason.None)
                .Set(i => i.pendingSinceUtc, default)
                .Set(i => i.segmentStartUtc, segmentStart)
                .Set(i => i.comboSwitchUtc, comboSwitch)
                .Set(i => i.lastAliveUtc, atUtc);

            Session claimed;
            try
            {
                claimed = await Session.updateAndGet(Session.Fid(session._id) & Session.F.Eq(i => i.state, (int)SessionState.PendingClose), false, false, update);
            }
            catch (Exception ex)
            {
                wLogger.log(ex, $"[Session] Failed to resume. (seat={session.seatNumber}, loginId={session.loginId})");
                return false;
            }
            if (claimed == null)
                return false; // It was closed while the resume was being processed.

            session.state = (int)SessionState.Active;
            session.pendingReason = (int)PendingReason.None;
            session.pendingSinceUtc = default;
            session.segmentStartUtc = segmentStart;
            session.comboSwitchUtc = comboSwitch;
            session.lastAliveUtc = atUtc;
            session.seatSinceTimer = wCommon.getTimerMsLong();

            await ClientLog.transitAsync(Prirafen.getClient(session._clientId), session.getActiveClientState(), atUtc, session);
            wLogger.log($"[Session] Resumed. (seat={session.getSeatLabel()}, loginId={session.loginId})");

            if (!session.isStaff())
                await refreshComboAsync(session._accountId);

            return true;
        }

        // ========================================================================================
        //  Seat move - A live session moves to another seat. The timer continues and each seat gets its own segment.
        //               beginSeatMoveAsync - the session stops at the current seat and waits for the new seat.
        //               cancelSeatMoveAsync - resumes at the same seat.
        //  - A session with a combo in use or with 20 segments is not moved.
        // ========================================================================================

        /// <summary>Let the session stop on the current seat and wait for a seat PC to check it has moved.</summary>
        public static async Task<(SeatMoveResult, Session)> beginSeatMoveAsync(Session session, DateTime atUtc)
        {
            if (session.isStaff())
                return (SeatMoveResult.NotMovable, null);

            if (session.getState() != SessionState.Active)
                return (SeatMoveResult.NotMovable, null);

            // A combo in use or the segment limit rejects the move.
            if (session.isComboActive())
            {
                wLogger.log($"[Session] Rejected a seat move. A combo is in use. (seat={session.getSeatLabel()}, loginId={session.loginId}, combo={session.comboName})");
                return (SeatMoveResult.NotMovable, null);
            }
            if (session.segments.Count >= 20)
            {
                wLogger.log($"[Session] Rejected a seat move. Reached the segment limit. (seat={session.getSeatLabel()}, loginId={session.loginId})");
                return (SeatMoveResult.NotMovable, null);
            }

            if (!await markPendingAsync(session, PendingReason.SeatMove, atUtc))
                return (SeatMoveResult.DbError, null);

            return (SeatMoveResult.Ok, session);
        }

        /// <summary>Returns without moving. Keep the existing segment if the occupant is still on that seat.</summary>
        public static Task<bool> cancelSeatMoveAsync(Session session, DateTime atUtc)
            => tryResumeAsync(session, atUtc);

        /// <summary>
        /// Pauses the session at its seat for 1 to 60 minutes. The clock stops while paused.
        /// </summary>
        public static async Task<ClientPauseResult> pauseAsync(Session session, DateTime atUtc, int minutes, bool byStaff = false)
        {
            if (session.isStaff())
                return ClientPauseResult.NotPausable;
            if (session.getState() != SessionState.Active)
                return ClientPauseResult.NotPausable;

            // A session past its auto-end time cannot be paused.
            if (session.autoEndUtc is { } autoEndUtc && atUtc >= autoEndUtc)
                return ClientPauseResult.NotPausable;

            minutes = Math.Clamp(minutes, 1, 60);
            if (!await markPendingAsync(session, PendingReason.Pause, atUtc, minutes))
                return ClientPauseResult.NotFound;

            // Only staff actions are written to the system log.
            if (byStaff)
                SystemLog.write(SystemLogAction.SeatPause, session.getSeatLabel(),
                    new Dictionary<string, string> { ["member"] = session.loginId ?? "" },
                    new Dictionary<string, long> { ["minutes"] = minutes },
                    _accountId: session._accountId, refKind: SystemLogRef.Session, _refId: session._id);

            return ClientPauseResult.Ok;
        }

        /// <summary>
        /// Ends a pause and resumes at the same seat. A release after the deadline resumes at the deadline.
        /// </summary>
        public static async Task<bool> releasePauseAsync(Session session, DateTime atUtc, bool byStaff = false)
        {
            if (!session.isPaused())
                return session.getState() == SessionState.Active;

            DateTime deadline = session.getPendingDeadline();
            if (!await tryResumeAsync(session, atUtc < deadline ? atUtc : deadline))
                return session.getState() == SessionState.Active;

            // Only staff actions are written to the system log.
            if (byStaff)
                SystemLog.write(SystemLogAction.SeatPauseRelease, session.getSeatLabel(),
                    new Dictionary<string, string> { ["member"] = session.loginId ?? "" },
                    _accountId: session._accountId, refKind: SystemLogRef.Session, _refId: session._id);

            return true;
        }

        /// <summary>
        /// Resumes a pause or a seat move that passed its deadline at the same seat.
        /// </summary>
        public static async Task resumeExpiredHeldAsync(Session session)
        {
            if (session.getState() != SessionState.PendingClose || !session.isClockStopped())
                return;

            // The charge wait is handled by its own expiry.
            if (session.isChargeWaiting())
                return;

            DateTime deadline = session.getPendingDeadline();
            if (DateTime.UtcNow < deadline)
                return;

            // Runs once per session at a time.
            if (!_expiringHeld.TryAdd(session._id ?? "", 0))
                return;

            try
            {
                if (session.isPaused())
                {
                    if (await releasePauseAsync(session, deadline))
                        wLogger.log($"[Session] The pause expired. Resumed at the same seat. (seat={session.getSeatLabel()}, loginId={session.loginId})");
                }
                else if (await cancelSeatMoveAsync(session, deadline))
                {
                    wLogger.log($"[Session] The seat move expired. Resumed at the same seat. (seat={session.getSeatLabel()}, loginId={session.loginId})");
                }
            }
            finally { _expiringHeld.TryRemove(session._id ?? "", out _); }
        }

        /// <summary>Raised when a session starts waiting for a charge.</summary>
        public static event Action<Session> chargeWaitStarted;

        /// <summary>
        /// Starts a charge wait when the balance has just run out. The seat must hold this session and must have reported
        /// use past the exhaust point. Returns false if the wait did not start.
        /// </summary>
        public static async Task<bool> beginChargeWaitAsync(Session session, ClientLive live)
        {
            if (session.isStaff() || string.IsNullOrEmpty(session._accountId))
                return false;
            if (session.getState() != SessionState.Active)
                return false;

            int minutes = Prirafen.getChargeWaitMinutes();
            if (minutes <= 0)
                return false;

            // A combo boundary that has already passed is switched first.
            if (session.comboSwitchUtc != default && DateTime.UtcNow >= session.comboSwitchUtc)
            {
                await switchComboAsync(session, session.comboSwitchUtc);
                if (session.comboSwitchUtc != default && DateTime.UtcNow >= session.comboSwitchUtc)
                    return false; // The switch failed.
            }

            long exhaustMs = session.getExhaustMs();
            long endMs = Billing.chargeWaitDeadlineMs(exhaustMs, minutes);
            long nowMs = Billing.nowMs();
            if (endMs <= 0 || nowMs < exhaustMs || nowMs >= endMs)
                return false;

            // The seat must hold this session and have reported after the exhaust point.
            if (!string.Equals(live.heldSessionId, session._id, StringComparison.OrdinalIgnoreCase))
                return false;
            if (Billing.toEpochMs(live.lastSessionUtc) < exhaustMs + _chargeWaitProofMs)
                return false;

            // Guards against a resent request while the DB write is in progress.
            if (!_enteringChargeWait.TryAdd(session._id ?? "", 0))
                return false;
            try
            {
                if (!await markPendingAsync(session, PendingReason.ChargeWait, Billing.fromEpochMs(exhaustMs), minutes))
                    return false;
            }
            finally { _enteringChargeWait.TryRemove(session._id ?? "", out _); }

            wLogger.log($"[Session] The balance ran out. Waiting for a charge. (seat={session.getSeatLabel()}, loginId={session.loginId}, minutes={minutes})");
            Action<Session> handler = chargeWaitStarted;
            if (handler != null)
            {
                raise(() => handler.Invoke(session), session);
            }
            return true;
        }

        /// <summary>
        /// Determines whether a session whose balance ran out should wait for a charge (true) or close at once (false).
        /// </summary>
        public static bool shouldAwaitChargeWait(Session session, ClientLive live, long timer, bool canJudgeDisconnect)
        {
            if (session.isStaff())
                return false;

            long exhaustMs = session.getExhaustMs();
            long endMs = Billing.chargeWaitDeadlineMs(exhaustMs, Prirafen.getChargeWaitMinutes());
            long nowMs = Billing.nowMs();
            if (endMs <= 0 || nowMs >= endMs) // No charge wait configured, or its deadline has passed.
                return false;

            if (!canJudgeDisconnect)
                return true;

            // Otherwise the seat must be online and within the proof window.
            return live.isBillingOnline(timer) && nowMs < exhaustMs + _chargeWaitProofWindowMs;
        }

        /// <summary>Is the charge wait currently protected from an early close - a staff charge transaction, or a charge request being approved, within the grace.</summary>
        public static bool isChargeWaitHeld(Session session, DateTime nowUtc)
        {
            if (!session.isChargeWaiting())
                return false;
            if ((!ChargeRequestCache.isApprovingByAccountId(session._accountId) && !isStaffCharging(session._accountId)) || nowUtc >= session.getPendingDeadline() + chargeWaitApprovingGrace)
                return false;
            return true;
        }

        /// <summary>Before calling the direct management charge, mark the account's staff charge transaction - the expired monitor holds it until it ends.</summary>
        public static void beginStaffCharge(string accountId)
        {
            if (string.IsNullOrEmpty(accountId))
                return;
            _staffCharging.AddOrUpdate(accountId, 1, (_, n) => n + 1);
        }

        /// <summary>Staff charge transaction end (success or failure). beginStaffCharge it must always go as a pair.</summary>
        public static void endStaffCharge(string accountId)
        {
            if (string.IsNullOrEmpty(accountId))
                return;
            if (_staffCharging.AddOrUpdate(accountId, 0, (_, n) => n - 1) <= 0)
                _staffCharging.TryRemove(accountId, out _);
        }

        private static bool isStaffCharging(string accountId)
            => !string.IsNullOrEmpty(accountId) && _staffCharging.TryGetValue(accountId, out int n) && n > 0;

        /// <summary>
        /// Resumes a charge wait once the balance allows it. Past the deadline only while the wait is held.
        /// </summary>
        public static async Task<bool> resumeChargeWaitAsync(Session session, DateTime atUtc)
        {
            if (!session.isChargeWaiting())
                return false;

            if (atUtc > session.getPendingDeadline() && !isChargeWaitHeld(session, atUtc))
                return false;

            if (!session.canResume())
                return false;

            if (!await tryResumeAsync(session, atUtc, allowAfterDeadline: true))
                return false;

            wLogger.log($"[Session] Charged during the charge wait. Resumed. (seat={session.getSeatLabel()}, loginId={session.loginId}, balance={session.getBalance()})");
            return true;
        }

        /// <summary>Charge wait has expired without a charge. For abandoned, the last live signal is the end point, otherwise the deadline.</summary>
        public static async Task expireChargeWaitAsync(Session session, ClientLive live, bool isAbandoned = false)
        {
            if (!session.isChargeWaiting())
                return;

            DateTime now = DateTime.UtcNow;
            DateTime deadline = session.getPendingDeadline();

            // A wait before its deadline or held by a charge in progress is kept.
            if (!isAbandoned && (now < deadline || isChargeWaitHeld(session, now)))
                return;

            string sessionId = session._id ?? "";
            if (!_expiringChargeWait.TryAdd(sessionId, 0))
                return;

            try
            {
                DateTime lastUtc = getLastSessionUtc(session, live);
                if (lastUtc > now)
                    lastUtc = now;
                DateTime settleAt;
                if (isAbandoned)
                    settleAt = lastUtc > session.pendingSinceUtc ? lastUtc : session.pendingSinceUtc;
                else
                    settleAt = lastUtc > deadline + _chargeWaitLateClose ? lastUtc : deadline;

                FilterDefinition<Session> guard =
                    Session.F.Eq(i => i.state, (int)SessionState.PendingClose)
                    & Session.F.Eq(i => i.pendingReason, (int)PendingReason.ChargeWait)
                    & Session.F.Eq(i => i.pendingSinceUtc, session.pendingSinceUtc);

                Session closed = await closeAsync(session, CloseReason.InsufficientBalance, settleAt, guard);
                if (closed == null)
                    return;

                await settleAsync(closed);
                wLogger.log($"[Session] The charge wait ended without a charge. (seat={closed.getSeatLabel()}, loginId={closed.loginId}, abandoned={isAbandoned}, amount={closed.finalAmount})");
            }
            finally { _expiringChargeWait.TryRemove(sessionId, out _); }
        }

        /// <summary>Sessions currently in the charge wait - in first-run order.</summary>
        public static List<Session> getChargeWaiting()
            => SessionCache.all().Where(i => i.isChargeWaiting()).OrderBy(i => i.pendingSinceUtc).ToList();

        public static int countChargeWaiting()
            => SessionCache.all().Count(i => i.isChargeWaiting());

        /// <summary>
        /// Moves a session to another seat. The timer continues and the part at the previous seat becomes a segment.
        /// The balance is checked against the new seat rate, and if it falls short, nothing moves. The previous seat is marked for cleaning.
        /// </summary>
        public static async Task<(SessionStartResult, Session)> moveSeatAsync(Session session, string toClientId, DateTime atUtc, bool bySeat = false, string preferTicketId = null, bool allowTakeover = true)
        {
            if (!Global.isDbReady)
                return (SessionStartResult.DbError, null);

            ClientLocal cached = Prirafen.getClient(toClientId);
            if (cached == null || string.IsNullOrEmpty(cached._id))
                return (SessionStartResult.SeatNotFound, null);

            if (string.Equals(session._clientId, cached._id, StringComparison.OrdinalIgnoreCase))
            {
                // Moving to the same seat cancels a pending move.
                if (session.getState() == SessionState.PendingClose)
                    await cancelSeatMoveAsync(session, atUtc);
                return (SessionStartResult.Ok, session);
            }

            if (session.segments.Count >= 20)
            {
                wLogger.log($"[Session] Rejected a seat move. Reached the segment limit. (seat={session.getSeatLabel()}, loginId={session.loginId})");
                return (SessionStartResult.TooManySeatMoves, null);
            }

            ClientLocal target;
            ClientAccount account = null;
            SeatGroup seatGroup = null;
            try
            {
                ClientLocal fresh = await ClientLocal.getById(cached._id);
                target = fresh ?? cached;
                if (!session.isStaff())
                {
                    account = await ClientAccount.getById(session._accountId);
                    if (account == null)
                        return (SessionStartResult.DbError, null);

                    if (!string.IsNullOrEmpty(target._seatGroupId))
                        seatGroup = await SeatGroup.getById(target._seatGroupId);
                }
            }
            catch (Exception ex)
            {
                wLogger.log(ex, $"[Session] Failed to load data for a seat move. (seat={cached.number})");
                return (SessionStartResult.DbError, null);
            }

            long seatRate = 0;
            if (!session.isStaff())
            {
                seatRate = seatGroup?.getPrice(account._memberGroupId) ?? 0;
                if (seatRate <= 0)
                {
                    wLogger.log($"[Session] Rejected a seat move. The fee is not configured. (seat={target.number}, seatGroup={target._seatGroupId})");
                    return (SessionStartResult.FeeNotConfigured, null);
                }
            }

            // A pending session resumes on the new seat with the same clock as tryResumeAsync.
            bool isResuming = session.getState() == SessionState.PendingClose;
            DateTime segmentStart, comboSwitch;
            if (!isResuming)
            {
                segmentStart = session.segmentStartUtc;
                comboSwitch = session.comboSwitchUtc;
            }
            else
            {
                (segmentStart, comboSwitch) = session.getResumeClock(atUtc);
            }

            ComboResolution combo;
            if (session.isStaff())
            {
                // Staff sessions have no fee.
                combo = new ComboResolution { rate = 0 };
            }
            else
            {
                combo = await ComboService.resolveAsync(session._accountId, target._seatGroupId, seatRate, atUtc, preferTicketId);
            }
            // The same combo keeps its switch point.
            if (combo.hasCombo && combo.ticket._id == session._comboTicketId)
            {
                combo.switchUtc = comboSwitch;
                combo.switchRate = seatRate;
            }

            if (!session.isStaff() && !combo.hasCombo)
            {
                long remain = session.getBalance() - session.getPendingCostAt(session.getBillingNowMs(Billing.toEpochMs(atUtc)));
                long needed = Billing.cost(seatRate, 0);
                if (remain < needed)
                {
                    wLogger.log($"[Session] Rejected a seat move. The balance is short for the new rate. (loginId={session.loginId}, remain={remain}, rate={seatRate})");
                    return (SessionStartResult.InsufficientBalance, null);
                }
            }

            // Without allowTakeover a taken target seat rejects the move.
            if (!allowTakeover && SessionCache.getByClientId(target._id) != null)
            {
                wLogger.log($"[Session] Rejected a seat move. The target seat is taken. (seat={target.number}, loginId={session.loginId})");
                return (SessionStartResult.AlreadyInUse, null);
            }

            if (!await takeoverSeatAsync(target, atUtc))
                return (SessionStartResult.AlreadyInUse, null);

            string previousClientId = session._clientId;
            string previousLabel = session.getSeatLabel();
            int previousNumber = session.seatNumber;
            long previousRate = session.segmentRate;

            FilterDefinition<Session> guard =
                Session.F.Eq(i => i._clientId, previousClientId)
                & Session.F.In(i => i.state, [(int)SessionState.Active, (int)SessionState.PendingClose]);

            SeatMoveFold move = new SeatMoveFold { seat = target, segmentStartUtc = segmentStart, isResuming = isResuming };
            if (!await foldSegmentAsync(session, atUtc, combo, guard, move))
                return (SessionStartResult.AlreadyInUse, null);

            SessionCache.move(session, previousClientId);
            ClientLocal previousClient = Prirafen.getClient(previousClientId);
            bool previousIsOn = ClientLive.get(previousClientId).isBillingOnline(wCommon.getTimerMsLong());
            await ClientLog.transitAsync(previousClient, SeatStateResolver.resolveEmpty(previousClient, previousIsOn), atUtc);

            if (!session.isStaff() && !session.awaitingSeat)
                await SeatFlags.markCleaningAsync(previousClient);

            await ClientLog.transitAsync(target, session.getActiveClientState(), atUtc, session);
            await ProductOrderService.followSeatAsync(session._accountId, session._clientId, session.seatNumber, session.seatName);

            SystemLog.write(SystemLogAction.SeatMove, previousLabel,
                new Dictionary<string, string> { ["toSeat"] = session.getSeatLabel(), ["member"] = session.loginId ?? "" },
                _accountId: session._accountId, refKind: SystemLogRef.Session, _refId: session._id);

            wLogger.log($"[Session] Moved. (loginId={session.loginId}, {previousLabel}({previousRate}) → {session.getSeatLabel()}({session.segmentRate}))");

            if (bySeat)
                raise(() => movedBySeat?.Invoke(session, previousNumber), session);

            return (SessionStartResult.Ok, session);
        }

        // ====================================================================
        //  Combo - switch at the combo boundary and replacement
        // ====================================================================

        /// <summary>Switches right at the combo boundary (comboSwitchUtc).</summary>
        public static async Task<bool> switchComboAsync(Session session, DateTime atUtc)
        {
            if (session.comboSwitchUtc == default || session.comboSwitchUtc != atUtc)
                return false;

            // The attached combo's run is used up to the switch before the next combo is resolved.
            if (session.isComboActive() && !await ComboService.applyUsageAsync(session._comboTicketId, session.getComboType(),
                    Billing.fullMinutes(Billing.toEpochMs(session.segmentStartUtc), Billing.toEpochMs(atUtc)), session._id, atUtc))
                return false;

            FilterDefinition<Session> guard = Session.F.Eq(i => i.comboSwitchUtc, atUtc);
            return await foldAndResolveAsync(session, atUtc, guard, null);
        }

        /// <summary>
        /// Closes the current segment and continues with the combo resolved at atUtc. The update applies only while guard still matches.
        /// </summary>
        private static async Task<bool> foldAndResolveAsync(Session session, DateTime atUtc, FilterDefinition<Session> guard, string preferTicketId)
        {
            long seatRate = session.isComboActive() ? session.switchRate : session.segmentRate;
            string seatGroupId = await loadSeatGroupIdAsync(session);
            ComboResolution next = await ComboService.resolveAsync(session._accountId, seatGroupId, seatRate, atUtc, preferTicketId);

            return await foldSegmentAsync(session, atUtc, next, guard);
        }

        /// <summary>
        /// Replaces an attached combo whose ticket is no longer active. If the session has changed meanwhile, nothing is replaced.
        /// A failed replacement is queued for a retry.
        /// </summary>
        public static async Task<bool> replaceComboAsync(Session session, DateTime atUtc, string replaceTicketId, string preferTicketId)
        {
            if (session.getState() != SessionState.Active || session._comboTicketId != replaceTicketId)
            {
                _pendingReplaces.TryRemove(session._id ?? "", out _);
                return true;
            }

            bool promoted = false;
            try
            {
                FilterDefinition<Session> guard =
                    Session.F.Eq(i => i._comboTicketId, replaceTicketId)
                    & Session.F.Eq(i => i.state, (int)SessionState.Active);
                promoted = await foldAndResolveAsync(session, atUtc, guard, preferTicketId);
            }
            catch (Exception ex)
            {
                wLogger.log(ex, $"[Combo] Failed to replace the attached combo. (seat={session.seatNumber}, loginId={session.loginId}, ticketId={replaceTicketId})");
            }

            if (promoted)
            {
                _pendingReplaces.TryRemove(session._id ?? "", out _);
                wLogger.log($"[Combo] Replaced the attached combo. (seat={session.seatNumber}, loginId={session.loginId}, from={replaceTicketId}, now={session._comboTicketId ?? "rate"})");
                return true;
            }

            // queueing
            if (!string.IsNullOrEmpty(session._id))
                _pendingReplaces[session._id] = (replaceTicketId, preferTicketId);
            wLogger.log($"[Combo] Failed to replace the attached combo. Will retry. (seat={session.seatNumber}, loginId={session.loginId}, ticketId={replaceTicketId})");
            return false;
        }

        /// <summary>Retries the queued replacements. A session that is gone is dropped from the queue.</summary>
        public static async Task retryReplacesAsync()
        {
            if (_pendingReplaces.IsEmpty)
                return;

            DateTime now = DateTime.UtcNow;
            foreach (var (sessionId, entry) in _pendingReplaces.ToArray())
            {
                Session session = SessionCache.all().FirstOrDefault(i => i._id == sessionId);
                if (session == null)
                {
                    _pendingReplaces.TryRemove(sessionId, out _);
                    continue;
                }
                await replaceComboAsync(session, now, entry.replaceTicketId, entry.preferTicketId);
            }
        }

        /// <summary>
        /// Replaces attached combos whose tickets are no longer active. Call it once right after DB connection.
        /// </summary>
        public static void detachDeadCombos()
        {
            try
            {
                Task.Run(detachDeadCombosAsync).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                wLogger.log(ex, "[Combo] Failed to check attached combos on startup.");
            }
        }

        private static async Task detachDeadCombosAsync()
        {
            List<Session> sessions = SessionCache.all().Where(i => i.isComboActive() && i.getState() == SessionState.Active).ToList();
            if (sessions.Count == 0)
                return;

            List<ComboTicket> tickets;
            try
            {
                List<string> ids = sessions.Select(i => i._comboTicketId).Distinct().ToList();
                tickets = await ComboTicket.getList(ComboTicket.F.In(i => i._id, ids), null, null, 0, 0);
            }
            catch (Exception ex)
            {
                wLogger.log(ex, "[Combo] Failed to read attached tickets on startup.");
                return;
            }

            Dictionary<string, ComboTicket> map = tickets.Where(i => i._id != null).ToDictionary(i => i._id, i => i);
            DateTime now = DateTime.UtcNow;

            foreach (Session session in sessions)
            {
                if (!map.TryGetValue(session._comboTicketId, out ComboTicket ticket))
                    continue;
                if (ticket.getState() == ComboTicketState.Active)
                    continue;

                wLogger.log($"[Combo] An attached ticket is no longer active. Replacing. (seat={session.seatNumber}, loginId={session.loginId}, ticketId={ticket._id}, state={ticket.getState()})");
                await replaceComboAsync(session, now, ticket._id, ticket._exchangedToTicketId);
            }
        }

        /// <summary>
        /// Re-resolves the combo of the account's live session and schedules the next combo switch.
        /// A combo that becomes available during a charge wait resumes the session.
        /// </summary>
        public static async Task refreshComboAsync(string accountId, string preferTicketId = null)
        {
            Session session = SessionCache.getByAccountId(accountId);
            if (session == null)
                return;

            bool isChargeWait = session.isChargeWaiting();
            if (session.getState() != SessionState.Active && !isChargeWait)
                return;

            if (session.isComboActive())
                return; // An attached combo changes only at its switch point (switchComboAsync).

            DateTime now = DateTime.UtcNow;
            if (isChargeWait && now > session.getPendingDeadline() && !isChargeWaitHeld(session, now))
                return; // After the charge wait expired, the monitor closes it.

            if (isChargeWait && session.segments.Count >= 20)
            {
                wLogger.log($"[Combo] Reached the segment limit. Not attaching a combo during the charge wait. (seat={session.getSeatLabel()}, loginId={session.loginId})");
                return;
            }

            try
            {
                string seatGroupId = await loadSeatGroupIdAsync(session);
                ComboResolution combo = await ComboService.resolveAsync(accountId, seatGroupId, session.segmentRate, now, preferTicketId);

                if (combo.hasCombo && isChargeWait)
                {
                    // Attaching a combo during the charge wait resumes the session on the combo.
                    DateTime resumeSegmentStart = session.getResumeClock(now).Item1;
                    FilterDefinition<Session> guard =
                        Session.F.Eq(i => i._comboTicketId, null)
                        & Session.F.Eq(i => i.state, (int)SessionState.PendingClose)
                        & Session.F.Eq(i => i.pendingReason, (int)PendingReason.ChargeWait)
                        & Session.F.Eq(i => i.pendingSinceUtc, session.pendingSinceUtc);

                    SeatMoveFold resume = new SeatMoveFold { seat = null, segmentStartUtc = resumeSegmentStart, isResuming = true };
                    if (!await foldSegmentAsync(session, now, combo, guard, resume))
                        return;

                    session.seatSinceTimer = wCommon.getTimerMsLong();
                    await ClientLog.transitAsync(Prirafen.getClient(session._clientId), session.getActiveClientState(), now, session);
                    wLogger.log($"[Session] A combo was attached during the charge wait. Resumed. (seat={session.getSeatLabel()}, loginId={session.loginId}, combo={session.comboName})");
                    return;
                }

                if (combo.hasCombo)
                {
                    await foldSegmentAsync(session, now, combo, Session.F.Eq(i => i._comboTicketId, null));
                    return;
                }

                if (combo.switchUtc == session.comboSwitchUtc)
                    return; // The schedule has not changed.

                await updateSwitchOnlyAsync(session, combo);
            }
            catch (Exception ex)
            {
                wLogger.log(ex, $"[Combo] Failed to refresh the combo of a live session. (seat={session.seatNumber})");
            }
        }

        /// <summary>
        /// Schedules the next combo switch without creating a segment.
        /// </summary>
        private static async Task updateSwitchOnlyAsync(Session session, ComboResolution next)
        {
            UpdateDefinition<Session> update = Session.U
                .Set(i => i.comboSwitchUtc, next.switchUtc)
                .Set(i => i.switchRate, next.switchRate);

            try
            {
                await Session.updateOneById(session._id, false, update);
                session.comboSwitchUtc = next.switchUtc;
                session.switchRate = next.switchRate;
                wLogger.log($"[Combo] Scheduled the next combo. (seat={session.seatNumber}, loginId={session.loginId}, at={next.switchUtc.ToLocalTime():yyyy-MM-dd HH:mm})");
            }
            catch (Exception ex)
            {
                wLogger.log(ex, $"[Combo] Failed to schedule the next combo. (seat={session.seatNumber})");
            }
        }

        private static async Task<string> loadSeatGroupIdAsync(Session session)
        {
            try
            {
                ClientLocal client = await ClientLocal.getById(session._clientId);
                return client?._seatGroupId;
            }
            catch (Exception ex)
            {
                wLogger.log(ex, $"[Combo] Failed to load the seat group. (seat={session.seatNumber})");
                return null;
            }
        }

        // ====================================================================
        //  Charge (Transaction)
        // ====================================================================

        /// <summary>
        /// Charges the session fee up to now, but not past the last alive time or the exhaust point. Called by the monitor.
        /// </summary>
        public static Task chargeTickAsync(Session session, ClientLive live, long nowMs)
        {
            if (session.isStaff() || string.IsNullOrEmpty(session._accountId))
                return Task.CompletedTask;

            long targetMs = Math.Min(session.getBillingNowMs(nowMs), Billing.toEpochMs(getLastSessionUtc(session, live)));

            targetMs = Math.Min(targetMs, session.getExhaustMs());
            return chargeUpToAsync(session, session.getCostAt(targetMs));
        }

        /// <summary>
        /// Claims chargedVnd up to the target amount on the session, then takes it from the wallet, limited to the balance.
        /// If the wallet fails, the claim is rolled back. Returns false if nothing could be charged.
        /// </summary>
        private static async Task<bool> chargeUpToAsync(Session session, long targetVnd)
        {
            long delta = targetVnd - session.chargedVnd;
            if (delta <= 0)
                return true; // Already charged.

            long balance = session.getBalance();
            if (delta > balance)
                delta = balance;
            if (delta <= 0)
                return true;

            // Bonus is used first.
            long bonusUse = Math.Min(session.walletBonus, delta);
            long mainUse = delta - bonusUse;

            UpdateDefinition<Session> claim = Session.U
                .Inc(i => i.chargedVnd, delta)
                .Inc(i => i.unloggedMain, mainUse)
                .Inc(i => i.unloggedBonus, bonusUse)
                .Inc(i => i.walletMain, -mainUse)
                .Inc(i => i.walletBonus, -bonusUse);

            try
            {
                Session claimed = await Session.updateAndGet(Session.Fid(session._id) & Session.F.Eq(i => i.chargedVnd, session.chargedVnd), false, false, claim);
                if (claimed == null)
                {
                    await refreshChargedAsync(session);
                    return false; // If the cache is stale, you will be charged in the next tick.
                }
            }
            catch (Exception ex)
            {
                if (wCommon.isTimedout("ChargeClaim:" + session._id, 60000))
                    wLogger.log(ex, $"[Session] Failed to claim the session fee. (seat={session.seatNumber}, loginId={session.loginId})");
                return false;
            }

            session.chargedVnd += delta;
            session.unloggedMain += mainUse;
            session.unloggedBonus += bonusUse;
            session.walletMain -= mainUse;
            session.walletBonus -= bonusUse;

            WalletResult consumed = await Wallet.consumeTickAsync(session._accountId, mainUse, bonusUse);
            if (consumed.isOk)
                return true;

            await unclaimAsync(session, delta, mainUse, bonusUse, consumed.reason);
            return false;
        }

        /// <summary>Rolls back the charge claim. The wallet has not actually been consumed, so the usage count is also rolled back.</summary>
        private static async Task unclaimAsync(Session session, long delta, long mainUse, long bonusUse, WalletFailReason reason)
        {
            try
            {
                UpdateDefinition<Session> revert = Session.U
                    .Inc(i => i.chargedVnd, -delta)
                    .Inc(i => i.unloggedMain, -mainUse)
                    .Inc(i => i.unloggedBonus, -bonusUse)
                    .Inc(i => i.walletMain, mainUse)
                    .Inc(i => i.walletBonus, bonusUse);
                await Session.updateOneById(session._id, false, revert);

                session.chargedVnd -= delta;
                session.unloggedMain -= mainUse;
                session.unloggedBonus -= bonusUse;
                session.walletMain += mainUse;
                session.walletBonus += bonusUse;

                if (wCommon.isTimedout("Unclaim:" + session._id, 60000))
                    wLogger.log($"[Session] Could not charge the session fee. Rolled back the claim. (seat={session.seatNumber}, loginId={session.loginId}, amount={delta}, reason={reason})");
            }
            catch (Exception ex)
            {
                wLogger.log(ex, $"[Session] Failed to roll back a session fee claim. (sessionId={session._id}, amount={delta})");
            }
        }

        /// <summary>If the chargedVnd claim loses a race, the most recent value from the DB is reflected in the cache.</summary>
        private static async Task refreshChargedAsync(Session session)
        {
            try
            {
                Session fresh = await Session.getById(session._id);
                if (fresh == null)
                    return;
                session.chargedVnd = fresh.chargedVnd;
                session.unloggedMain = fresh.unloggedMain;
                session.unloggedBonus = fresh.unloggedBonus;
                session.walletMain = fresh.walletMain;
                session.walletBonus = fresh.walletBonus;
            }
            catch (Exception ex)
            {
                wLogger.log(ex, $"[Session] Failed to refresh the charged amount. (sessionId=" + session._id + ")");
            }
        }

        /// <summary>
        /// Writes the unlogged usage of the account's live session to the wallet ledger.
        /// </summary>
        public static async Task flushUseAsync(string accountId)
        {
            Session session = SessionCache.getByAccountId(accountId);

            if (session != null)
                await flushUseAsync(session);
        }

        /// <summary>
        /// Write the ledger first, then subtract it from the session's pending count.
        /// </summary>
        private static async Task<bool> flushUseAsync(Session session)
        {
            long mainUsed = session.unloggedMain;
            long bonusUsed = session.unloggedBonus;

            if (mainUsed <= 0 && bonusUsed <= 0)
                return true;

            List<AutoNoteItem> notes = buildUseNotes(session);
            string ledgerId = await Wallet.writeUseLedgerAsync(session._accountId, mainUsed, bonusUsed, null, session._id, notes);

            if (string.IsNullOrEmpty(ledgerId))
                return false;

            try
            {
                UpdateDefinition<Session> clear = Session.U
                    .Inc(i => i.unloggedMain, -mainUsed)
                    .Inc(i => i.unloggedBonus, -bonusUsed)
                    // The session keeps the latest ledger id.
                    .Set(i => i._ledgerId, ledgerId);

                await Session.updateOneById(session._id, false, clear);
            }
            catch (Exception ex)
            {
                wLogger.log(ex, $"[Session] Recorded the session fee but failed to clear it on the session. (sessionId={session._id}, ledgerId={ledgerId})");
                return false;
            }

            session.unloggedMain -= mainUsed;
            session.unloggedBonus -= bonusUsed;
            session._ledgerId = ledgerId;
            return true;
        }

        private static List<AutoNoteItem> buildUseNotes(Session session)
        {
            List<AutoNoteItem> notes = AutoNotes.of(AutoNote.SessionSeat, session.getSeatLabel());

            if (session.getState() != SessionState.Closed)
            {
                long minutes = session.getBilledMinutesAt(session.getBillingNowMs(Billing.nowMs()));
                return AutoNotes.append(notes, AutoNote.SessionMinutes, minutes.ToString());
            }

            long paid = session.getPaidMinutes();
            if (paid == session.billedMinutes)
                return AutoNotes.append(notes, AutoNote.SessionMinutes, session.billedMinutes.ToString());

            // Paid minutes differ from used minutes, so both are noted.
            AutoNotes.append(notes, AutoNote.SessionUsedMinutes, session.billedMinutes.ToString());
            return AutoNotes.append(notes, AutoNote.SessionPaidMinutes, paid.ToString());
        }

        /// <summary>
        /// Updates the wallet balance held by the account's live session. A charge wait resumes if the balance allows.
        /// </summary>
        public static async Task syncWalletAsync(string accountId, long main, long bonus)
        {
            Session session = SessionCache.getByAccountId(accountId);
            if (session == null)
                return;

            if (session.walletMain == main && session.walletBonus == bonus)
                return;

            try
            {
                UpdateDefinition<Session> update = Session.U
                    .Set(i => i.walletMain, main)
                    .Set(i => i.walletBonus, bonus);
                await Session.updateOneById(session._id, false, update);

                session.walletMain = main;
                session.walletBonus = bonus;
                wLogger.log($"[Session] Wallet synced. (seat={session.seatNumber}, loginId={session.loginId}, balance={session.getBalance()})");
            }
            catch (Exception ex)
            {
                wLogger.log(ex, $"[Session] Failed to sync the wallet. (seat={session.seatNumber}, loginId={session.loginId})");
            }

            if (session.isChargeWaiting())
                await resumeChargeWaitAsync(session, DateTime.UtcNow);
        }

        // ====================================================================
        //  Alive
        // ====================================================================

        /// <summary>The last time the session was known to be in use, capped at its auto-end time.</summary>
        public static DateTime getLastSessionUtc(Session session, ClientLive live)
        {
            DateTime lastUtc;
            if (session.awaitingSeat)
            {
                // A session not yet connected to its seat counts as alive now.
                lastUtc = DateTime.UtcNow;
            }
            else
            {
                lastUtc = session.startedAtUtc;
                if (session.lastAliveUtc > lastUtc)
                    lastUtc = session.lastAliveUtc;
                if (live.lastSessionUtc > lastUtc)
                    lastUtc = live.lastSessionUtc;
            }

            // Nothing after the auto-end time counts.
            if (session.autoEndUtc is DateTime autoEndUtc && autoEndUtc < lastUtc)
                lastUtc = autoEndUtc;
            return lastUtc;
        }

        /// <summary>The end of the grace period after the last alive time.</summary>
        public static DateTime getGraceEndUtc(Session session, ClientLive live)
            => getLastSessionUtc(session, live).AddMinutes(session.graceMinutes);

        /// <summary>
        /// Whether the session can no longer be resumed.
        /// </summary>
        public static bool isPastResume(Session session, ClientLive live, DateTime nowUtc)
        {
            if (session.awaitingSeat)
                return false;
            return session.getState() switch
            {
                SessionState.Active => nowUtc > getGraceEndUtc(session, live),
                SessionState.PendingClose => session.getPendingReason() == PendingReason.Disconnected && nowUtc > session.getPendingDeadline(),
                _ => false,
            };
        }

        /// <summary>
        /// Whether an active session has not been seen by its seat since the sessions were loaded.
        /// </summary>
        public static bool isUnconfirmed(Session session, ClientLive live)
            => session.getState() == SessionState.Active
            && !session.awaitingSeat
            && live.lastSessionUtc == default
            && session.lastAliveUtc < SessionCache.loadedUtc;

        /// <summary>
        /// The billing point shown to the seat. An unconfirmed session stops at its last alive time.
        /// </summary>
        public static long getShownNowMs(Session session, ClientLive live, long nowMs)
        {
            long shownMs = session.getBillingNowMs(nowMs);
            if (isUnconfirmed(session, live))
                shownMs = Math.Min(shownMs, Billing.toEpochMs(getLastSessionUtc(session, live)));
            return shownMs;
        }

        /// <summary>Records the alive time on the session. Written to the DB at most once a minute.</summary>
        public static async Task touchAliveAsync(Session session, DateTime aliveUtc)
        {
            if (aliveUtc == default)
                return;

            if ((aliveUtc - session.lastAliveUtc).TotalSeconds < 60)
                return;

            try
            {
                UpdateDefinition<Session> update = Session.U.Set(i => i.lastAliveUtc, aliveUtc);
                await Session.updateOneById(session._id, false, update);
                session.lastAliveUtc = aliveUtc;
            }
            catch (Exception ex)
            {
                if (wCommon.isTimedout("TouchAlive:" + session._id, 60000))
                    wLogger.log(ex, $"[Session] Failed to record the last alive time. (seat={session.seatNumber})");
            }
        }

        // ====================================================================
        //  Pending
        // ====================================================================

        /// <summary>
        /// Marks pending only if it is still active (double marking is rejected by the DB filter). The reason decides the seat state.
        /// </summary>
        public static async Task<bool> markPendingAsync(Session session, PendingReason reason, DateTime atUtc, int minutes = 0)
        {
            if (session.getState() != SessionState.Active)
                return false;

            UpdateDefinition<Session> update = Session.U
                .Set(i => i.state, (int)SessionState.PendingClose)
                .Set(i => i.pendingReason, (int)reason)
                .Set(i => i.pendingSinceUtc, atUtc);

            // The hold length is stored with a pause and a charge wait.
            if (reason == PendingReason.Pause)
                update = update.Set(i => i.pauseMinutes, minutes);
            if (reason == PendingReason.ChargeWait)
                update = update.Set(i => i.chargeWaitMinutes, minutes);

            Session marked;
            try
            {
                // Only an active session is marked.
                marked = await Session.updateAndGet(Session.Fid(session._id) & Session.F.Eq(i => i.state, (int)SessionState.Active), false, false, update);
            }
            catch (Exception ex)
            {
                wLogger.log(ex, $"[Session] Failed to mark pending. (seat={session.seatNumber}, loginId={session.loginId})");
                return false;
            }
            if (marked == null)
                return false;

            session.state = (int)SessionState.PendingClose;
            session.pendingReason = (int)reason;
            session.pendingSinceUtc = atUtc;
            if (reason == PendingReason.Pause)
                session.pauseMinutes = minutes;
            if (reason == PendingReason.ChargeWait)
                session.chargeWaitMinutes = minutes;

            ClientState state = reason == PendingReason.SeatMove ? ClientState.SeatMovePending
                : reason == PendingReason.Pause ? ClientState.Paused
                : reason == PendingReason.ChargeWait ? ClientState.ChargeWait
                : session.isStaff() ? ClientState.StaffPending : ClientState.Pending;
            await ClientLog.transitAsync(Prirafen.getClient(session._clientId), state, atUtc, session);

            wLogger.log($"[Session] Pending. (seat={session.getSeatLabel()}, loginId={session.loginId}, reason={reason})");
            return true;
        }

        // ====================================================================
        //  Screen Lock
        // ====================================================================

        /// <summary>
        /// Whether the seat screen can be locked - only an active member session at its seat.
        /// </summary>
        public static bool canLockScreen(Session session)
            => !session.isStaff() && !session.awaitingSeat && session.getState() == SessionState.Active;

        /// <summary>
        /// Locks the seat screen. autoEndMinutes 0 = no auto-end; otherwise the auto-end may not be later than the balance allows.
        /// </summary>
        public static async Task<ClientScreenLockResult> lockScreenAsync(Session session, DateTime now, int autoEndMinutes, bool byStaff)
        {
            if (!Global.isDbReady)
                return ClientScreenLockResult.DbError;
            if (!canLockScreen(session))
                return ClientScreenLockResult.NotLockable;
            if (autoEndMinutes < 0)
                return ClientScreenLockResult.BadTime;

            // The lock time is kept in whole milliseconds, the same as the stored value.
            DateTime lockAt = Billing.fromEpochMs(Billing.toEpochMs(now));

            DateTime? autoEnd = null;
            if (autoEndMinutes > 0)
            {
                autoEnd = lockAt.AddMinutes(autoEndMinutes);
                // The auto-end may not be later than the exhaust point.
                if (Billing.toEpochMs(autoEnd.Value) > session.getExhaustMs() + _screenLockAutoEndSlackMs)
                    return ClientScreenLockResult.BadTime;
            }

            UpdateDefinition<Session> update = Session.U.Set(i => i.screenLockUtc, lockAt);
            update = autoEnd.HasValue
                ? update.Set(i => i.autoEndUtc, autoEnd.Value)
                : update.Unset(i => i.autoEndUtc);

            Session claimed;
            try
            {
                // Only an active session that has arrived at its seat is locked.
                claimed = await Session.updateAndGet(
                    Session.Fid(session._id)
                    & Session.F.Eq(i => i.state, (int)SessionState.Active)
                    & Session.F.Ne(i => i.awaitingSeat, true),
                    false, false, update);
            }
            catch (Exception ex)
            {
                wLogger.log(ex, $"[ScreenLock] Failed to lock a seat. (seat={session.getSeatLabel()}, loginId={session.loginId})");
                return ClientScreenLockResult.DbError;
            }

            if (claimed == null)
                return ClientScreenLockResult.NotLockable;

            session.screenLockUtc = lockAt;
            session.autoEndUtc = autoEnd;

            await ClientLog.transitAsync(Prirafen.getClient(session._clientId), ClientState.ScreenLocked, lockAt, session);

            wLogger.log($"[ScreenLock] Locked. (seat={session.getSeatLabel()}, loginId={session.loginId}, autoEndMinutes={autoEndMinutes}, byStaff={byStaff})");

            // Only staff actions are written to the system log.
            if (byStaff)
                SystemLog.write(SystemLogAction.SeatScreenLock, session.getSeatLabel(),
                    new Dictionary<string, string> { ["member"] = session.loginId ?? "" },
                    new Dictionary<string, long> { ["minutes"] = autoEndMinutes },
                    _accountId: session._accountId, refKind: SystemLogRef.Session, _refId: session._id);

            return ClientScreenLockResult.Ok;
        }

        /// <summary>
        /// Unlocks the seat screen. lockMs 0 unlocks any lock, otherwise only the lock taken at that time.
        /// Returns true if the lock is gone or was never the expected one, false if the DB write failed and a retry is needed.
        /// </summary>
        public static async Task<bool> unlockScreenAsync(Session session, long lockMs, ScreenUnlockBy by)
        {
            if (session.screenLockUtc is not DateTime current)
                return true; // the lock has already been removed

            if (lockMs != 0 && Billing.toEpochMs(current) != lockMs)
                return true; // A newer lock is in place.

            if (!Global.isDbReady)
                return false;

            UpdateDefinition<Session> unlockUpdate = Session.U
                .Unset(i => i.screenLockUtc)
                .Unset(i => i.autoEndUtc);

            Session unlocked;
            try
            {
                unlocked = await Session.updateAndGet(
                    Session.Fid(session._id) & Session.F.Eq(i => i.screenLockUtc, current),
                    false, false, unlockUpdate);
            }
            catch (Exception ex)
            {
                wLogger.log(ex, $"[ScreenLock] Failed to unlock a seat. (seat={session.getSeatLabel()}, loginId={session.loginId}, by={by})");
                return false;
            }

            if (unlocked == null)
                return session.screenLockUtc != current; // Still the same lock in the cache - not unlocked.

            session.screenLockUtc = null;
            session.autoEndUtc = null;

            if (session.getState() == SessionState.Active)
                await ClientLog.transitAsync(Prirafen.getClient(session._clientId), session.getActiveClientState(), DateTime.UtcNow, session);

            wLogger.log($"[ScreenLock] Unlocked. (seat={session.getSeatLabel()}, loginId={session.loginId}, by={by})");

            // Only a staff unlock and a seat key unlock are written to the system log.
            switch (by)
            {
                case ScreenUnlockBy.Staff:
                case ScreenUnlockBy.SeatKey:
                    SystemLog.write(by == ScreenUnlockBy.Staff ? SystemLogAction.SeatScreenUnlock : SystemLogAction.SeatScreenUnlockByKey,
                        session.getSeatLabel(),
                        new Dictionary<string, string> { ["member"] = session.loginId ?? "" },
                        _accountId: session._accountId, refKind: SystemLogRef.Session, _refId: session._id,
                        isSelfService: by == ScreenUnlockBy.SeatKey);
                    break;
            }
            return true;
        }

        // ====================================================================
        //  Close
        // ====================================================================

        /// <summary>
        /// Closes a session that its seat ended while the counter was not reachable, at the reported end time.
        /// The end is capped by the exhaust point, which then closes it for an insufficient balance.
        /// </summary>
        public static async Task closeOfflineEndAsync(Session session, ClientLive live, long endedAtMs)
        {
            string sessionId = session._id ?? "";
            if (!_offlineEnding.TryAdd(sessionId, 0))
                return;

            try
            {
                CloseReason reason = CloseReason.UserLogout;
                DateTime now = DateTime.UtcNow;
                DateTime lastUtc = getLastSessionUtc(session, live);
                DateTime settleAt = Billing.fromEpochMs(endedAtMs);

                if (settleAt < lastUtc)
                    settleAt = lastUtc;
                if (settleAt > now)
                    settleAt = now;

                if (session.isClockStopped())
                {
                    // A stopped clock bills up to the point it stopped.
                    settleAt = session.getSettleAtForPending();
                }
                else
                {
                    long exhaustMs = session.getExhaustMs();
                    if (exhaustMs < Billing.toEpochMs(settleAt))
                    {
                        settleAt = Billing.fromEpochMs(exhaustMs);
                        reason = CloseReason.InsufficientBalance;
                    }
                }
                Session closed = await closeAsync(session, reason, settleAt);
                if (closed == null)
                    return;

                await settleAsync(closed);
                wLogger.log($"[Session] Closed a session that was ended while offline. (seat={closed.getSeatLabel()}, loginId={closed.loginId}, endedAt={Billing.fromEpochMs(endedAtMs).ToLocalTime():yyyy-MM-dd HH:mm:ss}, settleAt={settleAt.ToLocalTime():yyyy-MM-dd HH:mm:ss}, reason={reason})");
            }
            finally { _offlineEnding.TryRemove(sessionId, out _); }
        }

        /// <summary>
        /// Logs a seat that kept using a session after it was closed for an expired grace period. Each session is checked once.
        /// </summary>
        public static async Task reportUsedAfterCloseAsync(ClientLocal client, string sessionId, DateTime usedUntilUtc)
        {
            if (!Global.isDbReady || string.IsNullOrEmpty(sessionId))
                return;

            if (!_checkedAfterClose.TryAdd(sessionId, 0))
                return;

            Session session;
            try
            {
                session = await Session.getById(sessionId);
            }
            catch (Exception ex)
            {
                _checkedAfterClose.TryRemove(sessionId, out _);
                if (wCommon.isTimedout("UsedAfterClose:" + client._id, 60000))
                    wLogger.log(ex, $"[Session] Failed to load a session held by a seat. (seat={client.number}, sessionId={sessionId})");
                return;
            }
            if (session == null)
                return;

            if (session.getState() != SessionState.Closed)
                return;
            if (session.closeReason != (int)CloseReason.GraceExpired)
                return;
            if (!string.Equals(session._clientId, client._id, StringComparison.OrdinalIgnoreCase))
                return;

            TimeSpan overshoot = usedUntilUtc - session.closedAtUtc;
            if (overshoot.TotalMilliseconds < _usedAfterCloseMinMs)
                return;

            long minutes = (long)Math.Ceiling(overshoot.TotalMinutes);

            await SessionCache.fillDisplayAsync([session]); // Resolves the loginId before writing to the log

            SystemLog.write(SystemLogAction.SeatUsedAfterClose, session.getSeatLabel(),
                new Dictionary<string, string> { ["member"] = session.loginId ?? "" },
                new Dictionary<string, long> { ["minutes"] = minutes },
                _accountId: session._accountId, refKind: SystemLogRef.Session, _refId: session._id);

            wLogger.log($"[Session] A seat kept using a session after it was closed. (seat={session.getSeatLabel()}, loginId={session.loginId}, minutes={minutes})");
        }

        /// <summary>
        /// Marks a session opened while its seat was not connected as arrived at the seat.
        /// Clears its auto-end and restarts its alive time.
        /// </summary>
        public static async Task markSeatArrivedAsync(Session session)
        {
            if (!session.awaitingSeat || !Global.isDbReady)
                return;

            // Runs once per session at a time.
            string sessionId = session._id ?? "";
            if (!_arriving.TryAdd(sessionId, 0))
                return;

            try
            {
                DateTime now = DateTime.UtcNow;
                UpdateDefinition<Session> update = Session.U.Unset(i => i.awaitingSeat).Unset(i => i.autoEndUtc).Set(i => i.lastAliveUtc, now);

                Session claimed;
                try
                {
                    claimed = await Session.updateAndGet(
                    Session.Fid(session._id) & Session.F.Eq(i => i.awaitingSeat, true),
                    false, false, update);
                }
                catch (Exception ex)
                {
                    if (wCommon.isTimedout("SeatArrived:" + sessionId, 60000))
                        wLogger.log(ex, $"[Session] Failed to mark a seat as connected. (seat={session.getSeatLabel()}, loginId={session.loginId})");
                    return;
                }

                session.awaitingSeat = false;
                // The auto-end applies only while waiting for the seat.
                session.autoEndUtc = null;

                if (claimed == null)
                    return; // Already marked.

                session.lastAliveUtc = now;
                wLogger.log($"[Session] The seat picked up a session opened while it was not connected. (seat={session.getSeatLabel()}, loginId={session.loginId}, waitedSec={(long)(now - session.startedAtUtc).TotalSeconds})");
            }
            finally { _arriving.TryRemove(sessionId, out _); }
        }

        /// <summary>
        /// If the auto-end time has passed, closes the session at that time and returns true. false if there is no auto-end time or it has not arrived yet.
        /// </summary>
        public static async Task<bool> endAtAutoEndIfPassedAsync(Session session, DateTime atUtc)
        {
            if (session.autoEndUtc is not DateTime dt || atUtc < dt)
                return false;

            CloseReason reason = session.getAutoEndReason();
            Session ended = await closeAsync(session, reason, dt);
            if (ended != null)
            {
                await settleAsync(ended);
                wLogger.log($"[Session] Ended a session at its auto-end time. (seat={ended.getSeatLabel()}, loginId={ended.loginId}, reason={reason}, amount={ended.finalAmount})");
            }
            return session.getState() == SessionState.Closed;
        }

        /// <summary>
        /// Raised when a reconnected seat was holding another session and continues with the session opened while it was not connected. (session, previousLoginId)
        /// </summary>
        public static event Action<Session, string> seatSwitched;

        public static async Task reportSeatSwitchedAsync(ClientLocal client, Session session, string heldSessionId)
        {
            if (!Global.isDbReady || string.IsNullOrEmpty(heldSessionId))
                return;

            // Only the first report per session.
            if (!_reportedSwitch.TryAdd(session._id ?? "", 0))
                return;

            string previousLoginId = "";
            try
            {
                Session held = await Session.getById(heldSessionId);
                if (held != null)
                {
                    await SessionCache.fillDisplayAsync([held]);
                    previousLoginId = held.loginId ?? "";
                }
            }
            catch (Exception ex)
            {
                wLogger.log(ex, $"[Session] Failed to load the session a seat was holding. (seat={client.number}, sessionId={heldSessionId})");
            }

            SystemLog.write(SystemLogAction.SeatSessionSwitched, session.getSeatLabel(),
                new Dictionary<string, string> { ["previous"] = previousLoginId.Length > 0 ? previousLoginId : "-", ["member"] = session.loginId ?? "" },
                _accountId: session._accountId, refKind: SystemLogRef.Session, _refId: session._id, isSelfService: true);

            wLogger.log($"[Session] A reconnected seat was holding another session. Continuing with the session opened while it was not connected. (seat={session.getSeatLabel()}, previous={previousLoginId}, loginId={session.loginId})");

            Action<Session, string> handler = seatSwitched;
            if (handler != null)
                raise(() => handler.Invoke(session, previousLoginId), session);
        }

        /// <summary>
        /// Closes the session, records its final amount and frees the seat. The unpaid amount is determined in settleAsync.
        /// Returns null if the session was already closed or guard no longer matches.
        /// </summary>
        public static async Task<Session> closeAsync(Session session, CloseReason reason, DateTime settleAtUtc, FilterDefinition<Session> guard = null)
        {
            // A stopped clock bills up to the point it stopped.
            DateTime billAtUtc = session.isClockStopped() && session.pendingSinceUtc < settleAtUtc
                ? session.pendingSinceUtc
                : settleAtUtc;

            // Billing does not go past the exhaust point.
            if (!session.isStaff())
            {
                long exhaustMs = session.getExhaustMs();
                if (exhaustMs != long.MaxValue && Billing.toEpochMs(billAtUtc) > exhaustMs)
                    billAtUtc = Billing.fromEpochMs(exhaustMs);
            }

            // A combo boundary before the bill point is switched first.
            if (session.comboSwitchUtc != default && billAtUtc > session.comboSwitchUtc)
            {
                await switchComboAsync(session, session.comboSwitchUtc);
            }

            long billAt = Billing.toEpochMs(billAtUtc);
            long finalAmount = session.getCostAt(billAt);
            long billedMinutes = session.getBilledMinutesAt(billAt);
            bool minimumApplied = session.isMinimumChargeAppliedAt(billAt);

            var lastSegment = new SessionSegment
            {
                _clientId = session._clientId,
                seatNumber = session.seatNumber,
                seatName = session.seatName,
                rate = session.segmentRate,
                startUtc = session.segmentStartUtc,
                minutes = Billing.fullMinutes(Billing.toEpochMs(session.segmentStartUtc), billAt),
                _comboTicketId = session._comboTicketId,
                comboName = session.comboName,
            };

            UpdateDefinition<Session> update = Session.U
                .Push(i => i.segments, lastSegment)
                .Set(i => i.state, (int)SessionState.Closed)
                .Set(i => i.closeReason, (int)reason)
                .Set(i => i.closedAtUtc, settleAtUtc)
                .Set(i => i.finalAmount, finalAmount)
                .Set(i => i.billedMinutes, billedMinutes)
                .Set(i => i.minimumChargeApplied, minimumApplied)
                .Set(i => i.comboSwitchUtc, default(DateTime))
                .Set(i => i.switchRate, 0);

            Session closed;
            try
            {
                FilterDefinition<Session> closeFilter = Session.Fid(session._id) & Session.F.In(i => i.state, new[] { (int)SessionState.Active, (int)SessionState.PendingClose });
                if (guard != null)
                    closeFilter &= guard;
                closed = await Session.updateAndGet(closeFilter, false, false, update);
            }
            catch (Exception ex)
            {
                wLogger.log(ex, $"[Session] Failed to close. (seat={session.seatNumber}, loginId={session.loginId})");
                return null;
            }
            if (closed == null)
                return null;

            session.state = (int)SessionState.Closed;
            session.closeReason = (int)reason;
            session.closedAtUtc = settleAtUtc;
            session.finalAmount = finalAmount;
            session.billedMinutes = billedMinutes;
            session.minimumChargeApplied = minimumApplied;
            session.segments.Add(lastSegment);
            session.comboSwitchUtc = default;
            session.switchRate = 0;
            SessionCache.remove(session);

            // The seat becomes empty and is marked for cleaning.
            ClientLocal client = Prirafen.getClient(session._clientId);
            bool wasOn = ClientLive.get(session._clientId).isBillingOnline(wCommon.getTimerMsLong());
            await ClientLog.transitAsync(client, SeatStateResolver.resolveEmpty(client, wasOn), settleAtUtc);
            if (!session.isStaff() && !session.awaitingSeat)
                await SeatFlags.markCleaningAsync(client);

            if (reason == CloseReason.StaffForced)
                SystemLog.write(SystemLogAction.SeatForceClose, session.getSeatLabel(),
                    new Dictionary<string, string> { ["member"] = session.loginId ?? "" },
                    new Dictionary<string, long> { ["amount"] = finalAmount },
                    _accountId: session._accountId, refKind: SystemLogRef.Session, _refId: session._id);

            wLogger.log($"[Session] Closed. (seat={session.getSeatLabel()}, loginId={session.loginId}, reason={reason}, minutes={billedMinutes}, amount={finalAmount})");
            return session;
        }

        /// <summary>Closed sessions whose settlement has not completed yet.</summary>
        private static readonly ConcurrentDictionary<string, Session> _unsettled = new ConcurrentDictionary<string, Session>();

        /// <summary>Held sessions whose expiry is in progress - each runs only once at a time.</summary>
        private static readonly ConcurrentDictionary<string, byte> _expiringHeld = new ConcurrentDictionary<string, byte>();

        /// <summary>How long a charge wait is held past its deadline while a charge is in progress.</summary>
        public static readonly TimeSpan chargeWaitApprovingGrace = TimeSpan.FromMinutes(10);
        /// <summary>A charge wait entry is in progress - guards against a resent request.</summary>
        private static readonly ConcurrentDictionary<string, byte> _enteringChargeWait = new ConcurrentDictionary<string, byte>();
        /// <summary>The charge wait expiry is in progress - the session is closed only once.</summary>
        private static readonly ConcurrentDictionary<string, byte> _expiringChargeWait = new ConcurrentDictionary<string, byte>();
        /// <summary>The number of staff charge transactions in progress for each account.</summary>
        private static readonly ConcurrentDictionary<string, int> _staffCharging = new ConcurrentDictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// A charge wait closes at the last alive time only if that is more than this after the deadline; otherwise at the deadline.
        /// </summary>
        private static readonly TimeSpan _chargeWaitLateClose = TimeSpan.FromSeconds(30);
        /// <summary>Attached combo replacements that failed and wait for a retry.</summary>
        private static readonly ConcurrentDictionary<string, (string replaceTicketId, string preferTicketId)> _pendingReplaces = new ConcurrentDictionary<string, (string replaceTicketId, string preferTicketId)>();
        /// <summary>Sessions being closed after ending while offline - each is closed only once.</summary>
        private static readonly ConcurrentDictionary<string, byte> _offlineEnding = new ConcurrentDictionary<string, byte>();
        /// <summary>Closed sessions already checked for use after the close.</summary>
        private static readonly ConcurrentDictionary<string, byte> _checkedAfterClose = new ConcurrentDictionary<string, byte>();
        /// <summary>Sessions being marked as arrived at their seat.</summary>
        private static readonly ConcurrentDictionary<string, byte> _arriving = new ConcurrentDictionary<string, byte>();
        /// <summary>Sessions whose seat switch has already been reported.</summary>
        private static readonly ConcurrentDictionary<string, byte> _reportedSwitch = new ConcurrentDictionary<string, byte>();

        /// <summary>Marks old closed sessions as settled and sets the charged amount of live sessions that lack it. Runs once at startup.</summary>
        public static void migrateBillingFields()
        {
            try
            {
                Task.Run(migrateBillingFieldsAsync).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                wLogger.log(ex, "[Session] Failed to migrate the billing fields.");
            }
        }

        private static async Task migrateBillingFieldsAsync()
        {
            // Closed sessions without the settled field count as settled if they have a ledger or no amount.
            var unsettledFilter = Session.F.Ne(i => i._ledgerId, null) | Session.F.Not(Session.F.Gt(i => i.finalAmount, 0));
            FilterDefinition<Session> closedFilter = Session.F.Eq(i => i.state, (int)SessionState.Closed) & Session.F.Exists(i => i.isSettled, false) & unsettledFilter;
            UpdateResult closedResult = await Session.C.UpdateManyAsync(closedFilter, Session.U.Set(i => i.isSettled, true));

            // Live sessions without chargedVnd start at 0.
            int[] liveStates = { (int)SessionState.Active, (int)SessionState.PendingClose };
            FilterDefinition<Session> liveFilter = Session.F.In(i => i.state, liveStates) & Session.F.Exists(i => i.chargedVnd, false);
            UpdateResult liveResult = await Session.C.UpdateManyAsync(liveFilter, Session.U.Set(i => i.chargedVnd, 0));

            if (closedResult.ModifiedCount > 0 || liveResult.ModifiedCount > 0)
                wLogger.log($"[Session] Migrated the billing fields. (settled={closedResult.ModifiedCount}, live={liveResult.ModifiedCount})");
        }

        /// <summary>Loads unsettled sessions from the DB at startup.</summary>
        public static void loadUnsettled()
        {
            try
            {
                Task.Run(loadUnsettledAsync).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                wLogger.log(ex, "[Session] Failed to load unsettled sessions.");
            }
        }

        private static async Task loadUnsettledAsync()
        {
            List<Session> list = await Session.getUnsettledList();
            await SessionCache.fillDisplayAsync(list);

            foreach (Session session in list)
            {
                if (!string.IsNullOrEmpty(session._id))
                    _unsettled[session._id] = session;
            }
            if (list.Count > 0)
                wLogger.log($"[Session] Found unsettled sessions. (count={list.Count})");
        }

        /// <summary>Displays a list of unsettled sessions on the counter, etc.</summary>
        public static List<Session> getUnsettled()
            => _unsettled.Values.ToList();

        /// <summary>
        /// Settles a closed session: applies combo usage, charges the rest of the final amount, writes the usage ledger
        /// and records the unpaid amount. A failed settlement is kept in memory for a retry.
        /// </summary>
        public static async Task<bool> settleAsync(Session session)
        {
            bool ok = await settleCoreAsync(session);

            if (ok)
                _unsettled.TryRemove(session._id ?? "", out _);
            else if (!string.IsNullOrEmpty(session._id))
                _unsettled[session._id] = session;

            return ok;
        }

        private static async Task<bool> settleCoreAsync(Session session)
        {
            if (session.isStaff())
                return session.isSettled || await markSettledAsync(session, session._ledgerId, charged: 0, unpaid: 0);

            if (!await settleComboAsync(session))
                return false;

            if (session.isSettled)
                return true; // judged as already settled

            // Charges what is left of the final amount.
            if (session.finalAmount > session.chargedVnd && !await chargeUpToAsync(session, session.finalAmount))
                return false;

            long charged = session.chargedVnd;
            long unpaid = session.finalAmount - charged;
            if (unpaid < 0)
            {
                wLogger.log($"[Session] Charged more than the final amount. (sessionId={session._id}, loginId={session.loginId}, charged={charged}, final={session.finalAmount})");
                unpaid = 0;
            }

            if (!await flushUseAsync(session))
                return false;

            bool closedSettled = await markSettledAsync(session, session._ledgerId, charged, unpaid);
            if (closedSettled && unpaid > 0)
            {
                wLogger.log($"[Session] The balance fell short of the charge. (loginId={session.loginId}, charged={charged}, unpaid={unpaid})");
                writeUnpaidLog(session, charged, unpaid, pendingLedgerId: session._ledgerId);
            }

            return closedSettled;
        }

        private static void writeUnpaidLog(Session session, long charged, long unpaid, string pendingLedgerId)
            => SystemLog.write(SystemLogAction.SessionUnpaid, session.getSeatLabel(),
                new Dictionary<string, string> { ["member"] = session.loginId ?? "" },
                new Dictionary<string, long> { ["amount"] = charged, ["unpaid"] = unpaid },
                _accountId: session._accountId,
                refKind: string.IsNullOrEmpty(pendingLedgerId) ? SystemLogRef.Session : SystemLogRef.Ledger,
                _refId: string.IsNullOrEmpty(pendingLedgerId) ? session._id : pendingLedgerId);

        /// <summary>Applies combo usage - the minutes of the last segment if it used the attached combo.</summary>
        private static async Task<bool> settleComboAsync(Session session)
        {
            if (session.comboSettled)
                return true;

            if (!session.isComboActive())
                return true;

            long usedMinutes = 0;
            if (session.segments.Count > 0)
            {
                SessionSegment last = session.segments[^1];
                if (last._comboTicketId == session._comboTicketId)
                    usedMinutes = last.minutes;
            }

            if (!await ComboService.applyUsageAsync(session._comboTicketId, session.getComboType(), usedMinutes, session._id, session.closedAtUtc))
                return false;

            try
            {
                await Session.updateOneById(session._id, false, Session.U.Set(i => i.comboSettled, true));
                session.comboSettled = true;
            }
            catch (Exception ex)
            {
                wLogger.log(ex, $"[Combo] Applied usage but failed to mark the session. (sessionId={session._id})");
                return false;
            }
            return true;
        }

        /// <summary>Records the settlement on the session. ledgerId is the wallet usage record of the session.</summary>
        private static async Task<bool> markSettledAsync(Session session, string ledgerId, long charged, long unpaid)
        {
            try
            {
                UpdateDefinition<Session> update = Session.U
                    .Set(i => i._ledgerId, ledgerId)
                    .Set(i => i.isSettled, true)
                    .Set(i => i.finalAmount, charged)
                    .Set(i => i.unpaidVnd, unpaid);

                await Session.updateOneById(session._id, false, update);
            }
            catch (Exception ex)
            {
                wLogger.log(ex, $"[Session] Settled the wallet but failed to record it on the session. (sessionId={session._id}, ledgerId={ledgerId})");
                return false;
            }

            session._ledgerId = ledgerId;
            session.isSettled = true;
            session.finalAmount = charged;
            session.unpaidVnd = unpaid;
            return true;
        }
        private static DateTime min(DateTime a, DateTime b) => a < b ? a : b;

        private sealed class StartPlan
        {
            public required ClientLocal client;
            public required ClientAccount account;
            public long seatRate;
            public long minimumCharge;
            public int graceMinutes;
            public bool endOnDisconnect;
            public int seatMoveWaitMinutes;
            public required ComboResolution combo;
            public long balance;
        }

        private sealed class SeatMoveFold
        {
            public ClientLocal seat;
            public DateTime segmentStartUtc;
            public bool isResuming;
        }

        public enum ScreenUnlockBy
        {
            Password = 0,
            SeatKey = 1,
            Staff = 2,
            Relogin = 3,
        }
    }
}
