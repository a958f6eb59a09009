using Lanrenor;
using BelvoVex.Models;
using MongoDB.Bson;
using MongoDB.Driver;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using norveRio;

namespace BelvoVex.Utils
{
    public static partial class SessionService
    {
        // ====================================================================
        //  Creation - writes the new session document and puts it in the cache
        // ====================================================================

        /// <summary>
        /// Opens a member session at a seat the caller has already freed. A seat that is not connected
        /// (opened by staff) waits for its PC, ending after staffAutoEndMinutes when given.
        /// </summary>
        private static async Task<(SessionStartResult, Session)> createAsync(ClientLocal cached, string accountId, DateTime now, bool bySeat, int? staffAutoEndMinutes)
        {
            var (result, plan) = await prepareAsync(cached, accountId, now);
            if (result != SessionStartResult.Ok)
                return (result, null);

            ClientLocal client = plan.client;
            ClientAccount account = plan.account;
            bool isOnline = ClientLive.get(client._id).isBillingOnline(wCommon.getTimerMsLong());
            bool awaitingSeat = !bySeat && !isOnline;
            DateTime? autoEndUtc = awaitingSeat && staffAutoEndMinutes is int minutes && minutes > 0
                ? now.AddMinutes(Math.Clamp(minutes, autoEndMinMinutes, autoEndMaxMinutes))
                : null;

            Session session = newSession(client, now);
            session._accountId = account._id;
            session.segmentRate = plan.combo.rate;
            session.minimumCharge = plan.minimumCharge;
            session.graceMinutes = plan.graceMinutes;
            session.endOnDisconnect = plan.endOnDisconnect;
            session.seatMoveWaitMinutes = plan.seatMoveWaitMinutes;
            session.walletMain = account.walletMain;
            session.walletBonus = account.walletBonus;
            session.awaitingSeat = awaitingSeat;
            session.autoEndUtc = autoEndUtc;
            applyCombo(session, plan.combo);

            session.loginId = account.loginId;
            session.name = account.getName() ?? "";
            session.displayName = account.getDisplayName();
            session.unifiedId = account.unifiedId ?? "";
            session.sessionToken = ClientSession.issue(account._id);

            SessionStartResult inserted = await insertAsync(session, client);
            if (inserted != SessionStartResult.Ok)
                return (inserted, null);

            wLogger.log($"[Session] Started. (seat={session.getSeatLabel()}, loginId={session.loginId}, rate={session.segmentRate}, " +
                $"combo={session.comboName}, balance={plan.balance}, seatNotConnected={awaitingSeat})");

            // The member's reservations on other seats are freed.
            await SeatReserve.releaseOfAccountAsync(account._id, client._id);

            if (bySeat)
                raise(() => startedBySeat?.Invoke(session), session);

            return (SessionStartResult.Ok, session);
        }

        /// <summary>Opens a free staff session at a seat the caller has already freed.</summary>
        private static async Task<(SessionStartResult, Session)> createStaffAsync(ClientLocal cached, Account staff, DateTime now)
        {
            ClientLocal client;
            StoreLocal store;
            try
            {
                client = await ClientLocal.getById(cached._id) ?? cached;
                store = string.IsNullOrEmpty(Global.settings.storeId) ? null : await StoreLocal.getById(Global.settings.storeId);
            }
            catch (Exception ex)
            {
                wLogger.log(ex, $"[Session] Failed to load data for a staff session. (seat={cached.number})");
                return (SessionStartResult.DbError, null);
            }

            Session session = newSession(client, now);
            session._staffId = staff._id;
            session.graceMinutes = store?.getGraceMinutes() ?? 5;
            session.endOnDisconnect = !(store?.getClientKeepOnDisconnect() ?? true);
            session.seatMoveWaitMinutes = store?.getSeatMoveWaitMinutes() ?? 2;

            session.loginId = staff._id;
            session.name = staff.getName() ?? "";
            session.displayName = staff.getDisplayName();
            session.sessionToken = ClientSession.issueStaff(staff._id);

            SessionStartResult inserted = await insertAsync(session, client);
            if (inserted != SessionStartResult.Ok)
                return (inserted, null);

            SystemLog.write(SystemLogAction.SeatStaffOpen, session.getSeatLabel(),
                new Dictionary<string, string> { ["staff"] = staff._id },
                refKind: SystemLogRef.Session, _refId: session._id);
            wLogger.log($"[Session] Started a staff session. (seat={session.getSeatLabel()}, staff={staff._id})");
            return (SessionStartResult.Ok, session);
        }

        /// <summary>Opens a free unlock session (no account) at a seat the caller has already freed.</summary>
        private static async Task<ClientUnlockOpenResult> createUnlockAsync(ClientLocal cached, DateTime now)
        {
            ClientLocal client;
            try
            {
                client = await ClientLocal.getById(cached._id) ?? cached;
            }
            catch (Exception ex)
            {
                wLogger.log(ex, $"[Session] Failed to load data for an unlock session. (seat={cached.number})");
                return ClientUnlockOpenResult.DbError;
            }

            Session session = newSession(client, now);
            session._staffId = Session.unlockSubjectId;
            session.isUnlock = true;
            session.sessionToken = ClientSession.issueStaff(Session.unlockSubjectId);

            SessionStartResult inserted = await insertAsync(session, client);
            if (inserted != SessionStartResult.Ok)
                return inserted == SessionStartResult.AlreadyInUse ? ClientUnlockOpenResult.AlreadyInUse : ClientUnlockOpenResult.DbError;

            SystemLog.write(SystemLogAction.SeatUnlockOpen, session.getSeatLabel(),
                refKind: SystemLogRef.Session, _refId: session._id);
            wLogger.log($"[Session] Opened an unlock session. (seat={session.getSeatLabel()})");
            return ClientUnlockOpenResult.Ok;
        }

        private static Session newSession(ClientLocal client, DateTime now)
        {
            return new Session
            {
                _id = ObjectId.GenerateNewId().ToString(),
                _storeId = string.IsNullOrEmpty(Global.settings.storeId) ? client._storeId : Global.settings.storeId,
                _clientId = client._id,
                seatNumber = client.number,
                seatName = string.IsNullOrEmpty(client.name) ? null : client.name,
                segmentStartUtc = now,
                pauseMinutes = Prirafen.getPauseMinutes(),
                chargeWaitMinutes = Prirafen.getChargeWaitMinutes(),
                state = (int)SessionState.Active,
                pendingReason = (int)PendingReason.None,
                lastAliveUtc = now,
                startedAtUtc = now,
            };
        }

        private static void applyCombo(Session session, ComboResolution combo)
        {
            ComboTicket ticket = combo.ticket;
            session._comboTicketId = ticket?._id;
            session.comboName = ticket?.comboName;
            session.comboType = ticket == null ? 0 : (int)ticket.getType();
            session.comboFromMinute = ticket?.fromMinute ?? 0;
            session.comboToMinute = ticket?.toMinute ?? 0;
            session.comboDurationMinutes = ticket?.durationMinutes ?? 0;
            session.comboSwitchUtc = combo.switchUtc;
            session.switchRate = combo.switchRate;
        }

        /// <summary>Writes a new session. The one-active-session-per-seat index turns a race for the seat into AlreadyInUse.</summary>
        private static async Task<SessionStartResult> insertAsync(Session session, ClientLocal client)
        {
            try
            {
                await Session.insert(session);
            }
            catch (MongoWriteException ex) when (ex.WriteError?.Category == ServerErrorCategory.DuplicateKey)
            {
                wLogger.log($"[Session] Another session took the seat first. (seat={session.getSeatLabel()}, loginId={session.loginId})");
                return SessionStartResult.AlreadyInUse;
            }
            catch (Exception ex)
            {
                wLogger.log(ex, $"[Session] Failed to open a session. (seat={session.getSeatLabel()}, loginId={session.loginId})");
                return SessionStartResult.DbError;
            }

            SessionCache.put(session);
            await ClientLog.transitAsync(client, session.getActiveClientState(), session.startedAtUtc, session);
            return SessionStartResult.Ok;
        }

        // ====================================================================
        //  Segment fold - closes the running segment and continues on the next rate/combo/seat
        // ====================================================================

        /// <summary>
        /// Closes the running segment at atUtc into segments/settledMinuteVnd and continues with next.
        /// A move also changes the seat (move.seat) and, when resuming, counts the closing segment from
        /// move.segmentStartUtc (the stopped time taken out) and makes the session Active again.
        /// The update applies only while guard still matches. The partial minute carries into the next segment.
        /// </summary>
        private static async Task<bool> foldSegmentAsync(Session session, DateTime atUtc, ComboResolution next, FilterDefinition<Session> guard, SeatMoveFold move = null)
        {
            DateTime countFrom = move?.segmentStartUtc ?? session.segmentStartUtc;
            long fromMs = Billing.toEpochMs(countFrom);
            long atMs = Billing.toEpochMs(atUtc);
            long minutes = Billing.fullMinutes(fromMs, atMs);
            long settled = Billing.minuteVndAt(session.settledMinuteVnd, fromMs, session.segmentRate, session.getSwitchMs(), session.switchRate, atMs);
            DateTime nextStart = minutes > 0 ? Billing.fromEpochMs(fromMs + minutes * 60000) : (fromMs < atMs ? countFrom : atUtc);

            var closing = new SessionSegment
            {
                _clientId = session._clientId,
                seatNumber = session.seatNumber,
                seatName = session.seatName,
                rate = session.segmentRate,
                startUtc = session.segmentStartUtc,
                minutes = minutes,
                _comboTicketId = session._comboTicketId,
                comboName = session.comboName,
            };

            Session folded = new Session();
            applyCombo(folded, next);

            UpdateDefinition<Session> update = Session.U
                .Push(i => i.segments, closing)
                .Set(i => i.settledMinuteVnd, settled)
                .Set(i => i.segmentStartUtc, nextStart)
                .Set(i => i.segmentRate, next.rate)
                .Set(i => i._comboTicketId, folded._comboTicketId)
                .Set(i => i.comboName, folded.comboName)
                .Set(i => i.comboType, folded.comboType)
                .Set(i => i.comboFromMinute, folded.comboFromMinute)
                .Set(i => i.comboToMinute, folded.comboToMinute)
                .Set(i => i.comboDurationMinutes, folded.comboDurationMinutes)
                .Set(i => i.comboSwitchUtc, folded.comboSwitchUtc)
                .Set(i => i.switchRate, folded.switchRate);

            if (move?.seat != null)
            {
                update = update
                    .Set(i => i._clientId, move.seat._id)
                    .Set(i => i.seatNumber, move.seat.number)
                    .Set(i => i.seatName, string.IsNullOrEmpty(move.seat.name) ? null : move.seat.name);
            }
            if (move?.isResuming == true)
            {
                update = update
                    .Set(i => i.state, (int)SessionState.Active)
                    .Set(i => i.pendingReason, (int)PendingReason.None)
                    .Set(i => i.pendingSinceUtc, default(DateTime))
                    .Set(i => i.lastAliveUtc, atUtc);
            }

            FilterDefinition<Session> filter = Session.Fid(session._id)
                & Session.F.In(i => i.state, new[] { (int)SessionState.Active, (int)SessionState.PendingClose });
            if (guard != null)
                filter &= guard;

            Session claimed;
            try
            {
                claimed = await Session.updateAndGet(filter, false, false, update);
            }
            catch (Exception ex)
            {
                wLogger.log(ex, $"[Session] Failed to close a segment. (seat={session.getSeatLabel()}, loginId={session.loginId})");
                return false;
            }
            if (claimed == null)
                return false; // The session changed meanwhile.

            session.segments.Add(closing);
            session.settledMinuteVnd = settled;
            session.segmentStartUtc = nextStart;
            session.segmentRate = next.rate;
            applyCombo(session, next);

            if (move?.seat != null)
            {
                session._clientId = move.seat._id;
                session.seatNumber = move.seat.number;
                session.seatName = string.IsNullOrEmpty(move.seat.name) ? null : move.seat.name;
            }
            if (move?.isResuming == true)
            {
                session.state = (int)SessionState.Active;
                session.pendingReason = (int)PendingReason.None;
                session.pendingSinceUtc = default;
                session.lastAliveUtc = atUtc;
            }

            if (closing._comboTicketId != session._comboTicketId)
                wLogger.log($"[Combo] Changed the combo of a session. (seat={session.getSeatLabel()}, loginId={session.loginId}, " +
                    $"from={closing.comboName}, to={session.comboName}, rate={session.segmentRate})");
            return true;
        }
    }
}
