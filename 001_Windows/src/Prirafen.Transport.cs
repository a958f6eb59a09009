/*
 * Routes signed packets from seat clients, the counter and mobile relay to handlers by packet id,
 * and sends replies by pinning each encoded buffer and passing its address to the native sendData.
 * Remote support and mobile relay requests carry a body plus signature that are verified first.
 * Per-kind nonce caches drop replays, and rejections are counted and logged at most once a minute.
 * The file also handles seat moves, gzip-optional status snapshots, a wallpaper cache keyed by
 * revision, wake-on-LAN MAC parsing, and in-flight send slots sized from link speed. State shared
 * across calls includes _wallpaper, _store, _inFlight, _slotMax, _nextToken and the reject
 * counters.
 */
using Lanrenor;
using BelvoVex.Models;
using BelvoVex.Utils;
using MongoDB.Bson;
using MongoDB.Driver;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using norveRio;

namespace BelvoVex
{
    public static partial class Prirafen
    {
        /// <summary>
        /// Bytes that fail to parse with sign are dropped without any reply. Each recognised id
        /// goes to its handler with the same id0 and id1, and an unknown id falls through the
        /// switch and is ignored. Several handlers are async void, so this method can return before
        /// their work ends.
        /// </summary>
        private static unsafe void onReceived(string id0, string id1, byte[] bytes)
        {
            // The null test also drops the case where createFromBytes reports success but yields
            // no packet.
            if (!wPacket2.createFromBytes(out wPacket2 recvPacket, sign, bytes, 0, bytes.Length)
                || recvPacket == null)
            {
                return;
            }

            switch ((PrirafenPacketId)recvPacket.id)
            {
                case PrirafenPacketId.StatusRequest:
                    sendStatusResponse(id0, id1, recvPacket);
                    break;
                case PrirafenPacketId.StoreIsChanged:
                    // Nothing is read from this packet; its arrival alone wakes StoreSync.
                    StoreSync.wake();
                    break;
                case PrirafenPacketId.ClientLiveRequest:
                    onReceivedClientLiveRequest(id0, id1, recvPacket);
                    break;
                case PrirafenPacketId.ClientCheckIdRequest:
                    onReceivedClientCheckId(id0, id1, recvPacket);
                    break;
                case PrirafenPacketId.ClientSignupRequest:
                    onReceivedClientSignup(id0, id1, recvPacket);
                    break;
                case PrirafenPacketId.ClientLoginRequest:
                    onReceivedClientLogin(id0, id1, recvPacket);
                    break;
                case PrirafenPacketId.ClientSessionEndRequest:
                    onReceivedClientSessionEnd(id0, id1, recvPacket);
                    break;
                case PrirafenPacketId.ClientChargeRequest:
                    onReceivedClientChargeRequest(id0, id1, recvPacket);
                    break;
                case PrirafenPacketId.ClientSeatMoveRequest:
                    onReceivedClientSeatMove(id0, id1, recvPacket);
                    break;
                case PrirafenPacketId.ClientPauseRequest:
                    onReceivedClientPause(id0, id1, recvPacket);
                    break;
                case PrirafenPacketId.ClientComboListRequest:
                    onReceivedClientComboList(id0, id1, recvPacket);
                    break;
                case PrirafenPacketId.ClientWallpaperRequest:
                    onReceivedClientWallpaper(id0, id1, recvPacket);
                    break;
                case PrirafenPacketId.ClientProductListRequest:
                    onReceivedClientProductList(id0, id1, recvPacket);
                    break;
                case PrirafenPacketId.ClientProductImageRequest:
                    onReceivedClientProductImage(id0, id1, recvPacket);
                    break;
                case PrirafenPacketId.ClientProductOrderRequest:
                    onReceivedClientProductOrder(id0, id1, recvPacket);
                    break;
                case PrirafenPacketId.ClientMessageRequest:
                    onReceivedClientMessage(id0, id1, recvPacket);
                    break;
                case PrirafenPacketId.ClientProfileRequest:
                    onReceivedClientProfile(id0, id1, recvPacket);
                    break;
                case PrirafenPacketId.ClientPasswordSetRequest:
                    onReceivedClientPasswordSet(id0, id1, recvPacket);
                    break;
                case PrirafenPacketId.ClientUnlockOpenRequest:
                    onReceivedClientUnlockOpen(id0, id1, recvPacket);
                    break;
                case PrirafenPacketId.ClientHardwareRequest:
                    onReceivedClientHardware(id0, id1, recvPacket);
                    break;
                case PrirafenPacketId.ClientTeamCancelRequest:
                    onReceivedClientTeamCancel(id0, id1, recvPacket);
                    break;
                case PrirafenPacketId.ClientScreenLockRequest:
                    onReceivedClientScreenLock(id0, id1, recvPacket);
                    break;
                case PrirafenPacketId.ClientUnifiedAccountCheckIdRequest:
                    onReceivedClientUnifiedAccountCheckId(id0, id1, recvPacket);
                    break;
                case PrirafenPacketId.ClientUnifiedAccountLinkRequest:
                    onReceivedClientUnifiedAccountLink(id0, id1, recvPacket);
                    break;
                case PrirafenPacketId.RemoteSupportRequest:
                    onReceivedRemoteSupport(id0, id1, recvPacket);
                    break;
                case PrirafenPacketId.SalesRequest:
                    onReceivedSalesRequest(id0, id1, recvPacket);
                    break;
                case PrirafenPacketId.CounterUpdateRequest:
                    onReceivedCounterUpdate(id0, id1, recvPacket);
                    break;
                case PrirafenPacketId.CounterLogRequest:
                    onReceivedCounterLog(id0, id1, recvPacket);
                    break;
            }
        }

        /// <summary>
        /// Null or empty segments are ignored. Exceptions are logged and swallowed, so callers
        /// never learn whether a send failed.
        /// </summary>
        private static unsafe void send(string id0, string id1, ArraySegment<byte> bytes)
        {
            if (bytes.Array == null || bytes.Count == 0)
            {
                return;
            }

            // The array is pinned so the GC cannot move it while native sendData reads through the
            // raw address.
            GCHandle handle = GCHandle.Alloc(bytes.Array, GCHandleType.Pinned);

            try
            {
                // The segment offset is added to the pinned base, so only the Count bytes of this
                // slice are handed over, not the whole array.
                nint address = handle.AddrOfPinnedObject() + bytes.Offset;
                sendData(id0, id1, address, bytes.Count, false, false);
            }
            catch (Exception ex)
            {
                wLogger.log(ex, @"[Prirafen] Failed to send.");
            }
            finally
            {
                // Freed in finally so the pin is released even when sendData throws.
                handle.Free();
            }
        }

        /// <summary>
        /// Returns false when the MAC does not normalise to 12 hex digits or the native call
        /// throws. True only means sendWolNative returned without throwing.
        /// </summary>
        public static bool sendWakeOnLan(string mac)
        {
            byte[] macBytes = parseMac(mac);

            if (macBytes == null)
            {
                return false;
            }

            try
            {
                sendWolNative(macBytes);
                return true;
            }
            catch (EntryPointNotFoundException ex)
            {
                wLogger.log(ex, @"[Power] LanrenorPrirafenLib.dll has no sendWol. Rebuild or update the DLL.");
                return false;
            }
            catch (Exception ex)
            {
                wLogger.log(ex, "[Power] Failed to send wake-on-LAN. (mac=" + mac + ")");
                return false;
            }
        }

        /// <summary>
        /// Yields null for any input normalizeMac rejects, otherwise the bytes from
        /// hexStringToBytes of the 12 digits, e.g. "aa-bb-cc-dd-ee-ff" gives "AABBCCDDEEFF" and
        /// then those bytes.
        /// </summary>
        public static byte[] parseMac(string mac)
        {
            string hex = normalizeMac(mac);

            if (hex.Length <= 0)
            {
                return null;
            }

            return wCommon.hexStringToBytes(hex);
        }

        public static string normalizeMac(string mac)
        {
            if (string.IsNullOrEmpty(mac))
            {
                return "";
            }

            // Every non-hex character is dropped, so ':', '-', '.' and spaces are all accepted as
            // separators. Example: "01:23:45:67:89:ab" becomes "0123456789AB"; input with 11 or 13
            // hex digits yields "".
            string digits = new string(mac.Where(Uri.IsHexDigit).ToArray()).ToUpperInvariant();

            if (digits.Length != 12)
            {
                return "";
            }

            return digits;
        }

        /// <summary>
        /// Fields are read in order: requestId, then the body (readBytes given 2048u), then the
        /// signature (given 64u). Any read failure drops the request with no reply, since no
        /// request id can be relied on.
        /// </summary>
        private static void onReceivedRemoteSupport(string id0, string id1, wPacket2 recvPacket)
        {
            if (!recvPacket.read(out uint requestId))
            {
                return;
            }

            if (!recvPacket.readBytes(out byte[] body, 2048u))
            {
                return;
            }

            if (!recvPacket.readBytes(out byte[] sigBytes, 64u))
            {
                return;
            }

            try
            {
                long nowMs = RemoteSupport.nowMs();
                RemoteSupportVerify verifyResult = RemoteSupport.tryVerify(body, sigBytes, nowMs, out RemoteSupportTicket ticket);
                // A bad signature gets no reply at all, only a throttled log entry; other failures
                // below do get a Failed reply.
                if (verifyResult == RemoteSupportVerify.BadSignature)
                {
                    logRemoteSupportReject("signature");
                    return;
                }

                RemoteSupportError error = RemoteSupportError.None;

                if (verifyResult != RemoteSupportVerify.Ok || ticket == null)
                {
                    // Expired maps to TicketExpired; every other non-Ok result, or a null ticket,
                    // maps to Rejected.
                    error = verifyResult == RemoteSupportVerify.Expired
                        ? RemoteSupportError.TicketExpired
                        : RemoteSupportError.Rejected;
                }
                else if (!sameId(ticket.counterId, Global.settings.counterId)
                    || !sameId(ticket.storeId, Global.currentCounter?._storeId ?? Global.settings.storeId))
                {
                    // Both the counter id and the store id must match. The store id comes from the
                    // current counter's _storeId, falling back to settings.storeId, and sameId
                    // never matches an empty value.
                    error = RemoteSupportError.WrongCounter;
                }
                else if (!_remoteSupportNonces.tryAdd(ticket.nonce, ticket.expiresAtMs, nowMs))
                {
                    // The nonce is recorded only after the ticket passed all checks, so a replayed
                    // valid ticket is dropped silently with no reply.
                    logRemoteSupportReject("replayed");
                    return;
                }

                if (error != RemoteSupportError.None)
                {
                    logRemoteSupportReject(error.ToString());
                    // Failures always report progress 255.
                    sendRemoteSupportResponse(id0, id1, requestId, RemoteSupportState.Failed, error, 255, null);
                    return;
                }

                // From here RemoteSupportJob owns the request and sends any later responses; it
                // also receives the original body and signature.
                RemoteSupportJob.begin(id0, id1, requestId, body, sigBytes, ticket);
            }
            catch (Exception ex)
            {
                wLogger.log(ex, "[RemoteSupport] Failed to handle a remote support request.");
                // Any exception still answers the sender, with Internal and the already-read
                // requestId.
                sendRemoteSupportResponse(id0, id1, requestId, RemoteSupportState.Failed, RemoteSupportError.Internal, 255, null);
            }
        }

        /// <summary>
        /// Wire layout in order: requestId (uint), state (byte), error (ushort), progress (byte),
        /// then sealedBytes or an empty array. Exceptions are logged, not thrown.
        /// </summary>
        public static void sendRemoteSupportResponse(
            string id0, string id1, uint requestId,
            RemoteSupportState state,
            RemoteSupportError error,
            int progress,
            byte[] sealedBytes = null)
        {
            try
            {
                using wPacket2 packet = new wPacket2(sign, 1, (byte)PrirafenPacketId.RemoteSupportResponse);
                packet.write(requestId);
                packet.write((byte)state);
                packet.write((ushort)error);
                // Clamped before the byte cast so out-of-range values saturate instead of
                // wrapping: 300 becomes 255 and -5 becomes 0.
                packet.write((byte)Math.Clamp(progress, 0, 255));
                packet.writeBytes(sealedBytes ?? Array.Empty<byte>());
                send(id0, id1, packet.getSpan());
            }
            catch (Exception ex)
            {
                wLogger.log(ex, "[RemoteSupport] Failed to send a remote support response.");
            }
        }

        /// <summary>
        /// Both ids must be non-empty, and they are compared after trimming and ignoring case, so "
        /// ABC " matches "abc" but "" never matches "".
        /// </summary>
        private static bool sameId(string a, string b)
        {
            return !string.IsNullOrEmpty(a)
                && !string.IsNullOrEmpty(b)
                && string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Every rejection is counted, but a log line is written only when isTimedout reports that
        /// 60_000 ms have passed for this key. The counter is then reset, so count covers
        /// rejections since the last log line and reason is the most recent one.
        /// </summary>
        private static void logRemoteSupportReject(string reason)
        {
            int count = Interlocked.Increment(ref _remoteSupportRejects);

            if (!wCommon.isTimedout("RemoteSupport:Reject", 60_000))
            {
                return;
            }

            Interlocked.Exchange(ref _remoteSupportRejects, 0);
            wLogger.log($@"[RemoteSupport] Rejected remote support requests. (count={count}, last={reason})");
        }

        /// <summary>
        /// Order of checks: signature, ticket present, nonce replay, verify result and store, known
        /// action, database ready, account binding, date range, log query. After that the report is
        /// built and serialised. Every path that has a ticket replies through the respond label.
        /// </summary>
        private static async void onReceivedSalesRequest(string id0, string id1, wPacket2 recvPacket)
        {
            if (!recvPacket.readBytes(out byte[] body, 2048u))
            {
                return;
            }

            if (!recvPacket.readBytes(out byte[] sigBytes, 64u))
            {
                return;
            }

            MobileRelayTicket ticket = null;
            MobileRelayStatus status = MobileRelayStatus.Failed;
            byte[] json = Array.Empty<byte>();

            try
            {
                long nowMs = MobileRelay.nowMs();
                RemoteSupportVerify verifyResult = MobileRelay.tryVerify(body, sigBytes, nowMs, out ticket);

                // A bad signature gets no reply.
                if (verifyResult == RemoteSupportVerify.BadSignature)
                {
                    logRelayReject(@"signature");
                    return;
                }

                // Without a ticket there is no nonce to address a reply to, so the request is
                // dropped.
                if (ticket == null)
                {
                    logRelayReject(verifyResult.ToString());
                    return;
                }

                // The nonce is recorded before the Ok and store checks, so a repeat of the same
                // nonce is dropped silently even if its first copy was rejected.
                if (!_relayNonces.tryAdd(ticket.nonce, ticket.expiresAtMs, nowMs))
                {
                    logRelayReject(@"replayed");
                    return;
                }

                if (verifyResult != RemoteSupportVerify.Ok
                    || !sameId(ticket.storeId, Global.currentCounter?._storeId ?? Global.settings.storeId))
                {
                    // The logged reason is "store" only when verification itself succeeded;
                    // otherwise it is the verify result, such as an expired ticket.
                    logRelayReject(verifyResult == RemoteSupportVerify.Ok ? @"store" : verifyResult.ToString());
                    status = MobileRelayStatus.Rejected;
                    // Each goto skips the remaining checks and leaves json empty.
                    goto respond;
                }

                if (!isKnownRelayAction(ticket.action))
                {
                    logRelayReject(@"action=" + ticket.action);
                    status = MobileRelayStatus.Unsupported;
                    goto respond;
                }

                if (!Global.isDbReady)
                {
                    // A database that is not ready yields Failed without a log line.
                    status = MobileRelayStatus.Failed;
                    goto respond;
                }

                if (!await isBoundAsync(ticket))
                {
                    logRelayReject(@"unbound");
                    status = MobileRelayStatus.NotBound;
                    goto respond;
                }

                DateTime now = DateTime.Now;
                // Converts the ticket's period and from/to into a date range against one captured
                // now; null means the query cannot be resolved.
                MobileSalesReport.Range? range = MobileSalesReport.resolve((MobileAppSalesPeriod)ticket.period, ticket.from, ticket.to, now);

                if (range == null)
                {
                    status = MobileRelayStatus.BadQuery;
                    goto respond;
                }

                // Only the logs action carries extra query fields, and only they are validated
                // here.
                if (ticket.action == @"logs"
                    && !MobileRelay.isValidLogQuery(ticket.logKind, ticket.logStaffId, ticket.logBeforeMs, ticket.logBeforeId))
                {
                    status = MobileRelayStatus.BadQuery;
                    goto respond;
                }

                object payload = ticket.action switch
                {
                    "visits" => await MobileStatsReport.buildVisitsAsync(range.Value, now),
                    "utilization" => await MobileStatsReport.buildUtilizationAsync(range.Value, now),
                    "logs" => await MobileLogsReport.buildAsync(range.Value, ticket, now),
                    _ => await MobileSalesReport.buildAsync(range.Value, now),
                };
                // A null result from serialisation becomes an exception, so the catch below turns
                // it into a Failed reply.
                string jsonText = wJson.serialize(payload)
                    ?? throw new InvalidOperationException(@"Failed to serialize the " + ticket.action + @" report.");

                json = Encoding.UTF8.GetBytes(jsonText);
                status = MobileRelayStatus.Ok;
            }
            catch (Exception ex)
            {
                wLogger.log(ex, "[MobileRelay] Failed to handle a mobile request. (action=" + ticket?.action + ")");
                status = MobileRelayStatus.Failed;
                // json is reset so a partial result can never be sent.
                json = Array.Empty<byte>();
            }

// Also reached by falling out of the try or catch. ticket is still null if tryVerify threw, and
// then no reply is possible.
respond:
            if (ticket == null)
            {
                return;
            }

            // The JSON body is sent only with Ok; every other status carries an empty array.
            sendRelayResponse(id0, id1, ticket.nonce, status, status == MobileRelayStatus.Ok ? json : Array.Empty<byte>());
        }

        /// <summary>
        /// Exact, case-sensitive matches only, so "Sales" is unsupported.
        /// </summary>
        private static bool isKnownRelayAction(string action)
        {
            return action == @"sales"
                || action == @"visits"
                || action == @"utilization"
                || action == @"logs";
        }

        /// <summary>
        /// An empty counterAccountId counts as bound, and a CounterAdmin role is accepted without a
        /// lookup. Otherwise the account must exist and regMs of it must equal the ticket's
        /// counterAccountRegMs, so an account with the same id but a different regMs fails.
        /// </summary>
        private static async Task<bool> isBoundAsync(MobileRelayTicket ticket)
        {
            if (string.IsNullOrEmpty(ticket.counterAccountId))
            {
                return true;
            }

            if (MobileRoles.of(ticket.counterAccountId) == MobileRole.CounterAdmin)
            {
                return true;
            }

            Account account = await Account.getById(ticket.counterAccountId);

            return account != null && MobileAccountGateway.regMs(account) == ticket.counterAccountRegMs;
        }

        /// <summary>
        /// The reply carries the ticket's nonce with the status and JSON; MobileRelayResponse.write
        /// lays them into the packet. Exceptions are logged, not thrown.
        /// </summary>
        private static void sendRelayResponse(string id0, string id1, string nonce, MobileRelayStatus status, byte[] json)
        {
            try
            {
                using wPacket2 packet = new wPacket2(sign, 1, (byte)PrirafenPacketId.SalesResponse);

                new MobileRelayResponse
                {
                    nonce = nonce,
                    status = status,
                    json = json
                }.write(packet);

                send(id0, id1, packet.getSpan());
            }
            catch (Exception ex)
            {
                wLogger.log(ex, "[MobileRelay] Failed to send a mobile response.");
            }
        }

        /// <summary>
        /// Same once-a-minute throttle as logRemoteSupportReject, with its own timer key and its
        /// own counter.
        /// </summary>
        private static void logRelayReject(string reason)
        {
            int count = Interlocked.Increment(ref _relayRejects);

            if (!wCommon.isTimedout("MobileRelay:Reject", 60_000))
            {
                return;
            }

            Interlocked.Exchange(ref _relayRejects, 0);
            wLogger.log($@"[MobileRelay] Rejected mobile requests. (count={count}, last={reason})");
        }

        /// <summary>
        /// Reads requestId, a mode byte, the session token and an optional session id; any read
        /// failure drops the request with no reply. An exception while handling becomes DbError,
        /// and a reply is still sent.
        /// </summary>
        private static async void onReceivedClientSeatMove(string id0, string id1, wPacket2 recvPacket)
        {
            if (!recvPacket.read(out uint requestId))
            {
                return;
            }

            if (!recvPacket.read(out byte modeByte))
            {
                return;
            }

            if (!recvPacket.readString(out string sessionToken))
            {
                return;
            }

            if (!recvPacket.readString(out string sessionId))
            {
                return;
            }

            SeatMoveResult result;
            Session session;

            try
            {
                (result, session) = await handleSeatMoveAsync((SeatMoveMode)modeByte, id1, sessionToken, sessionId);
            }
            catch (Exception ex)
            {
                wLogger.log(ex, @"[Session] Failed to handle a seat move request.");
                (result, session) = (SeatMoveResult.DbError, null);
            }

            using wPacket2 sendPacket = new wPacket2(sign, 1, (byte)PrirafenPacketId.ClientSeatMoveResponse);
            sendPacket.write(requestId);
            sendPacket.write((byte)result);

            // The extra fields are written only for Ok with a session, so readers must use result
            // to know whether they follow.
            if (result == SeatMoveResult.Ok && session != null)
            {
                DateTime deadline = session.getPendingDeadline();
                // DateTime.MaxValue is sent as 0; any other deadline is sent as epoch
                // milliseconds.
                sendPacket.write(deadline == DateTime.MaxValue ? 0L : Lanrenor.Billing.toEpochMs(deadline));
                sendPacket.write(session.seatMoveWaitMinutes);
            }

            send(id0, id1, sendPacket.getSpan());
        }

        /// <summary>
        /// id1 is used as the client id to find the seat's session. The caller's token must resolve
        /// to the same subject and the same staff flag as the session's owner. Both cancel and
        /// begin are idempotent: cancelling with nothing pending, or beginning while already
        /// pending, returns Ok with the current session.
        /// </summary>
        private static async Task<(SeatMoveResult, Session)> handleSeatMoveAsync(SeatMoveMode mode, string clientId, string sessionToken, string sessionId)
        {
            Session session = SessionCache.getByClientId(clientId);

            if (session == null)
            {
                return (SeatMoveResult.NotFound, null);
            }

            // An empty sessionId skips this check; a non-empty one must equal the cached session's
            // _id.
            if (!string.IsNullOrEmpty(sessionId) && sessionId != session._id)
            {
                return (SeatMoveResult.NotFound, null);
            }

            var (subjectId, isStaff) = ClientSession.getSubject(sessionToken);

            if (string.IsNullOrEmpty(subjectId) || isStaff != session.isStaff() || subjectId != session.getSubjectId())
            {
                wLogger.log($@"[Session] Rejected a seat move request from another account. (seat={session.seatNumber})");
                return (SeatMoveResult.Forbidden, null);
            }

            // Cancel is handled before the canMoveSeatBySelf test, so a pending move can still be
            // cancelled after self-moves are switched off.
            if (mode == SeatMoveMode.Cancel)
            {
                if (!session.isSeatMovePending())
                {
                    return (SeatMoveResult.Ok, session);
                }

                await SessionService.cancelSeatMoveAsync(session, DateTime.UtcNow);
                return (SeatMoveResult.Ok, session);
            }

            if (!_store.canMoveSeatBySelf)
            {
                return (SeatMoveResult.Disabled, null);
            }

            if (session.isSeatMovePending())
            {
                return (SeatMoveResult.Ok, session);
            }

            // Only this path starts a new move; its result and session come straight from
            // SessionService.
            return await SessionService.beginSeatMoveAsync(session, DateTime.UtcNow);
        }

        /// <summary>
        /// The online count is always sent; the per-client JSON list only when the request asks for
        /// it. Payload order: version, online count, JSON (empty when not asked),
        /// RemoteSupportJob.liveState as a byte, then the byte 3.
        /// </summary>
        private static void sendStatusResponse(string id0, string id1, wPacket2 recvPacket)
        {
            if (!recvPacket.read(out bool wantList))
            {
                return;
            }

            // One timer reading is shared by every entry and the online count, so elapsed values
            // and isOnline agree within a single snapshot.
            long timer = wCommon.getTimerMsLong();
            List<ClientLive> clients = ClientLive.all();
            string json = "";

            if (wantList)
            {
                long nowTicks = DateTime.UtcNow.Ticks;
                long nowMs = Lanrenor.Billing.nowMs();

                json = wJson.serialize(clients.Select(i =>
                {
                    Session session = SessionCache.getByClientId(i.clientId);
                    ClientState state = SeatStateResolver.resolve(session, i, getClient(i.clientId), timer);
                    // Clients without a seat-map place get null for all four map fields.
                    bool mapped = SeatMapSnapshot.tryGet(i.clientId, out SeatMapSnapshot.Place place);

                    // lastLiveElapsedMs is -1 when no live packet was ever seen (lastLiveTime 0),
                    // and is clamped to at least 0 otherwise.
                    return new ClientLiveInfo
                    {
                        clientId = i.clientId,
                        version = i.version,
                        osVersion = i.osVersion,
                        machineName = i.machineName,
                        mac = i.mac,
                        elapsedSec = i.elapsedSec,
                        lastLiveElapsedMs = i.lastLiveTime == 0 ? -1L : Math.Max(timer - i.lastLiveTime, 0),
                        state = (int)state,
                        stateElapsedMs = getStateElapsedMs(i, state, nowTicks),
                        sessionUsedSec = session?.getBilledSecondsAt(SessionService.getShownNowMs(session, i, nowMs)),
                        mapX = !mapped ? null : place.x,
                        mapY = !mapped ? null : place.y,
                        mapScale = !mapped ? null : place.scale,
                        mapZ = !mapped ? null : place.z
                    };
                }).ToList()) ?? "";
            }

            using wMemoryStream bytes = new wMemoryStream();
            bytes.writeString(Global.version);
            bytes.write(clients.Count(i => i.isOnline(timer)));
            bytes.writeString(json);
            bytes.write((byte)RemoteSupportJob.liveState);
            bytes.write((byte)3);

            // Only the first size() bytes of data() are used as the payload.
            ReadOnlySpan<byte> uncompressed = new ReadOnlySpan<byte>(bytes.data(), 0, (int)bytes.size());
            byte[] compressed = wCommon.compressGZip(uncompressed);
            using wPacket2 sendPacket = new wPacket2(sign, 1, (byte)PrirafenPacketId.StatusResponse);

            // Gzip is used only when it shrinks the payload, with a leading bool telling the
            // reader which form follows; a tiny payload whose gzip output is larger goes raw with
            // false.
            if (compressed.Length < uncompressed.Length)
            {
                sendPacket.write(true);
                sendPacket.writeBytes(compressed);
            }
            else
            {
                sendPacket.write(false);
                sendPacket.writeBytes(uncompressed);
            }

            send(id0, id1, sendPacket.getSpan());
        }

        /// <summary>
        /// A duration is returned only when the logged state equals the state just resolved, and
        /// null when no start time is set (0). Ticks become ms and negatives clamp to 0, e.g. a
        /// start 10,000,000 ticks ago gives 1000. Volatile and Interlocked reads keep the values
        /// whole while other threads write them.
        /// </summary>
        private static long? getStateElapsedMs(ClientLive live, ClientState state, long nowTicks)
        {
            int logState = Volatile.Read(ref live.logState);

            if (logState != (int)state)
            {
                return null;
            }

            long since = Interlocked.Read(ref live.logStateSinceTicks);

            if (since == 0)
            {
                return null;
            }

            return Math.Max(0, (nowTicks - since) / TimeSpan.TicksPerMillisecond);
        }

        private static (string, long) getWallpaperHash(long revision)
        {
            // _wallpaper is read once into a local, so revision, image and hash all come from the
            // same snapshot.
            WallpaperInfo wallpaper = _wallpaper;

            // A request for any revision other than the cached one, or a cache with no image, gets
            // an empty hash and length 0.
            if (wallpaper.revision != revision || wallpaper.image == null)
            {
                return (string.Empty, 0);
            }

            return (wallpaper.hash, wallpaper.image.Length);
        }

        /// <summary>
        /// Does nothing when the cached revision already equals revision. Once a revision is
        /// cached, even with no image, later calls for it stop here, so a missing or oversized file
        /// is not retried.
        /// </summary>
        private static async Task refreshWallpaperCache(string storeId, long revision, bool hasWallpaper)
        {
            if (_wallpaper.revision == revision)
            {
                return;
            }

            if (!hasWallpaper || revision <= 0 || string.IsNullOrEmpty(storeId))
            {
                _wallpaper = new WallpaperInfo { image = null, revision = revision };
                return;
            }

            byte[] image = WallpaperStore.read(revision);

            if (image == null)
            {
                wLogger.log($@"[Wallpaper] The wallpaper file is missing. Clearing the setting. (revision={revision})");
                await clearMissingWallpaperAsync(storeId, revision);
                return;
            }

            // 2 << 20 is 2,097,152 bytes. A larger file is dropped, but its revision is still
            // cached with an empty hash.
            if (image.Length > (2 << 20))
            {
                wLogger.log($@"[Wallpaper] Ignored an oversized wallpaper. (bytes={image.Length}, revision={revision})");
                image = null;
            }

            // Convert.ToHexString yields uppercase hex of the 20-byte SHA-1, which is 40
            // characters.
            string hash = image != null
                ? Convert.ToHexString(SHA1.HashData(image))
                : string.Empty;
            _wallpaper = new WallpaperInfo { image = image, revision = revision, hash = hash };

            if (image != null)
            {
                wLogger.log($@"[Wallpaper] Cache refreshed. (revision={revision}, bytes={image.Length}, sha1={hash})");
            }
        }

        /// <summary>
        /// Moves the stored revision one past the missing one and sets hasWallpaper to false, e.g.
        /// revision 7 becomes 8.
        /// </summary>
        private static async Task clearMissingWallpaperAsync(string storeId, long revision)
        {
            long next = revision + 1;

            try
            {
                UpdateDefinition<StoreLocal> update = StoreLocal
                    .U.Set(i => i.wallpaperRevision, next)
                    .Set(i => i.hasWallpaper, false);
                await StoreLocal.updateOneById(storeId, true, update);
            }
            catch (Exception ex)
            {
                wLogger.log(ex, @"[Wallpaper] Failed to clear the missing wallpaper setting.");
                // On failure the cache gets revision -1, which differs from any real revision, so
                // the next refresh tries again.
                _wallpaper = new WallpaperInfo { image = null, revision = -1 };
                return;
            }

            // _store and the cache are updated only after the database write succeeds, keeping all
            // three on the same revision.
            _store.wallpaperRevision = next;
            _store.hasWallpaper = false;
            _wallpaper = new WallpaperInfo { image = null, revision = next };
        }

        /// <summary>
        /// Link speed at or above _gigabitBps gives _slotsGigabit; at or above _fastBps gives
        /// _slotsFast. A known slower link gives half of _slotsFast, and 0 or an unknown speed
        /// gives _slotsFast. A log line is written only when the value changes.
        /// </summary>
        public static void refreshSendSlots(IEnumerable<string> bindIps)
        {
            long linkBps = Ip.getLinkSpeedBps(bindIps);

            int max = linkBps >= _gigabitBps ? _slotsGigabit
                : linkBps >= _fastBps ? _slotsFast
                : linkBps > 0 ? _slotsFast / 2
                : _slotsFast;

            if (max == _slotMax)
            {
                return;
            }

            _slotMax = max;
            wLogger.log($@"[Send] Slots resolved. (linkBps={linkBps}, slots={max}, product={getProductSlotMax()})");
        }

        private static int getProductSlotMax()
        {
            // Product images may use three quarters of the slots but never fewer than one: 8 slots
            // give 6, and 1 slot gives 1.
            return Math.Max(1, _slotMax * 3 / 4);
        }

        /// <summary>
        /// Returns 0 when no slot is free, so 0 is never issued as a token. Entries older than
        /// 30000 ms are removed first, so a send that never completes frees its slot after that
        /// time.
        /// </summary>
        private static uint takeSlot(bool isProductImage)
        {
            const long ttlMs = 30000;
            long now = wCommon.getTimerMsLong();
            int productIsFlight = 0;

            foreach (KeyValuePair<uint, (long StartMs, bool Product)> item in _inFlight)
            {
                if (now - item.Value.StartMs >= ttlMs)
                {
                    if (_inFlight.TryRemove(item.Key, out _))
                    {
                        wLogger.log($@"[Send] An in-flight send timed out. (token={item.Key})");
                    }

                    continue;
                }

                if (item.Value.Product)
                {
                    productIsFlight++;
                }
            }

            // Checked after the sweep so expired entries no longer count toward the limit.
            if (_inFlight.Count >= _slotMax)
            {
                return 0;
            }

            if (isProductImage && productIsFlight >= getProductSlotMax())
            {
                return 0;
            }

            uint token;

            // The counter wraps through negative ints, which cast to large uints; 0 is skipped so
            // it keeps meaning "no slot".
            do
            {
                token = (uint)Interlocked.Increment(ref _nextToken);
            }
            while (token == 0);

            // TryAdd fails only if the token is still in flight after a full wrap, and that case
            // also reports no slot.
            if (!_inFlight.TryAdd(token, (now, isProductImage)))
            {
                return 0;
            }

            return token;
        }

        /// <summary>
        /// Removing a token that is not present, such as one already expired by takeSlot, does
        /// nothing.
        /// </summary>
        private static void releaseSlot(uint token)
        {
            _inFlight.TryRemove(token, out _);
        }

        /// <summary>
        /// Releases the slot of a finished send; exceptions are logged so none reach the caller.
        /// </summary>
        private static void onSent(uint token)
        {
            try
            {
                releaseSlot(token);
            }
            catch (Exception ex)
            {
                wLogger.log(ex, @"[Send] Failed to handle a send completion.");
            }
        }
    }
}
