/*
 * Maintains the per-seat client cache and handles screen lock and unlock requests from seats.
 * lockAsync checks that the seat has a cached session and that the request token belongs to that
 * session's own subject, then branches on the mode. Each mode is throttled by its own key.
 * refreshClientCacheAsync reloads clients and store settings under _cacheLock and swaps in a new
 * _clientMap and _store. It then raises clientCacheRefreshed outside the lock, whether or not the
 * reload succeeded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using Concentus.Enums;
using Concentus.Structs;
using BelvoVex.Models;
using BelvoVex.Utils;
using MongoDB.Driver;
using SevenZip;
using Lanrenor;
using norveRio;

namespace BelvoVex
{
    public static partial class Prirafen
    {
        /// <summary>
        /// Native callback signature that takes the message as a UTF-16 string.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void OnHttpShareLog([MarshalAs(UnmanagedType.LPWStr)] string message);
        /// <summary>
        /// The two ids arrive as ANSI strings, with a raw pointer and byte count for the payload.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void OnReceivedData([MarshalAs(UnmanagedType.LPStr)] string id0, [MarshalAs(UnmanagedType.LPStr)] string id1, nint buffer, int bufferSize);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void OnSent(uint token);

        /// <summary>
        /// Returns the lock result together with the session, but only when the result is Ok, so
        /// callers can act on the session without re-checking. lockMs is forwarded to the unlock
        /// calls, and pwHash and legacyHash are only read in the password mode.
        /// </summary>
        private static async System.Threading.Tasks.Task<(Lanrenor.ClientScreenLockResult, Session?)> lockAsync(string clientId, string sessionId, string sessionToken, Lanrenor.ClientScreenLockMode mode, int autoEndMinutes = -1, string pwHash = "", string legacyHash = "", long lockMs = 0L)
        {
            //Lock a seat, or check a password against its account and then unlock it.
            //The session id, when given, must be the seat's cached one, and the token
            //has to belong to the seat's own login.
            var session = SessionCache.getByClientId(clientId);
            // A seat with no cached session cannot lock or unlock, whatever the mode.
            if (session == null)
                return (Lanrenor.ClientScreenLockResult.NotLoggedIn, null);
            // An empty sessionId skips this check, so only a non-empty, mismatched id is rejected.
            if (!String.IsNullOrEmpty(sessionId) && sessionId != session._id)
                return (Lanrenor.ClientScreenLockResult.NotLoggedIn, null);

            var tokenSubject = ClientSession.getSubject(sessionToken);
            // An empty subject, a staff/non-staff mismatch, or a different subject id all count as
            // another account.
            if (String.IsNullOrEmpty(tokenSubject.subjectId) || tokenSubject.isStaff != session.isStaff() || tokenSubject.subjectId != session.getSubjectId())
            {
                wLogger.log($"[ScreenLock] Rejected a request from another account. (seat={session.seatNumber}, mode={mode})");
                return (Lanrenor.ClientScreenLockResult.WrongUser, null);
            }

            switch (mode)
            {
                case Lanrenor.ClientScreenLockMode.Lock:
                    // When the throttle for this seat's key has not elapsed, the request is
                    // answered Busy before any settings or database work.
                    if (!norveRio.wCommon.isTimedout($"ScreenLock:{clientId}", 1000))
                        return (Lanrenor.ClientScreenLockResult.Busy, null);
                    // The store-wide switch is checked before the per-session permission.
                    if (!_store.canScreenLockBySelf)
                        return (Lanrenor.ClientScreenLockResult.LockDisabled, null);
                    if (!SessionService.canLockScreen(session))
                        return (Lanrenor.ClientScreenLockResult.NotAllowed, null);

                    var lockLoad = await loadScreenLockAccountAsync(session);
                    var lockAccount = lockLoad.account;
                    // A failed load hands back whatever result the loader chose, not a fixed code.
                    if (lockAccount == null)
                        return (lockLoad.result, null);
                    // Locking is refused when the account has no password.
                    if (lockAccount.hasNoPassword())
                        return (Lanrenor.ClientScreenLockResult.NoPassword, null);

                    var lockResult = await SessionService.lockScreenAsync(session, DateTime.UtcNow, autoEndMinutes, false);
                    return (lockResult, lockResult == Lanrenor.ClientScreenLockResult.Ok ? session : null);

                case Lanrenor.ClientScreenLockMode.UnlockPassword:
                    // Keyed by account rather than seat, so password attempts for one account from
                    // several seats share a throttle. A null account id becomes an empty suffix.
                    var tryKey = $"ScreenUnlock:{session._accountId ?? ""}";
                    if (!norveRio.wCommon.isTimedout(tryKey, 1000))
                        return (Lanrenor.ClientScreenLockResult.Busy, null);

                    var userLoad = await loadScreenLockAccountAsync(session);
                    var user = userLoad.account;
                    if (user == null)
                        return (userLoad.result, null);

                    var match = user.matchPassword(pwHash, legacyHash);
                    if (!match.ok)
                    {
                        wLogger.log($"[ScreenLock] Wrong password on the lock screen. (seat={session.getSeatLabel()}, loginId={session.loginId})");
                        return (Lanrenor.ClientScreenLockResult.WrongPassword, null);
                    }
                    // The upgrade runs only for a legacy match and only when the new hash is 64
                    // characters long.
                    if (match.legacy && pwHash.Length == 64)
                        upgradeLegacyPasswordAsync(user._id, user.loginId, legacyHash, pwHash);

                    var unlocked = await SessionService.unlockScreenAsync(session, lockMs, SessionService.ScreenUnlockBy.Password);
                    // A false unlock is reported as NotLocked, and no session is returned.
                    return (unlocked ? Lanrenor.ClientScreenLockResult.Ok : Lanrenor.ClientScreenLockResult.NotLocked, unlocked ? session : null);

                case Lanrenor.ClientScreenLockMode.UnlockStaffKey:
                    // Staff-key unlocks use a separate per-seat key with a longer 3000 window than
                    // the other modes.
                    if (!norveRio.wCommon.isTimedout($"ScreenUnlockKey:{clientId}", 3000))
                        return (Lanrenor.ClientScreenLockResult.Busy, null);

                    var keyed = await SessionService.unlockScreenAsync(session, lockMs, SessionService.ScreenUnlockBy.SeatKey);
                    return (keyed ? Lanrenor.ClientScreenLockResult.Ok : Lanrenor.ClientScreenLockResult.NotLocked, keyed ? session : null);

                default:
                    // Unknown modes are answered as NotLoggedIn.
                    return (Lanrenor.ClientScreenLockResult.NotLoggedIn, null);
            }
        }

        /// <summary>
        /// The send-slot refresh runs before the database check, so it still happens while the
        /// database is not ready.
        /// </summary>
        public static async Task refreshClientCacheAsync()
        {
            //The counter's bound client IPs.
            refreshSendSlots(Global.currentCounter?.bindIpSet?.Select(ipLongToString));

            if (!Global.isDbReady)
                return;

            // Serialises refreshes, so two callers never build and publish maps at the same time.
            // The release is in the finally block, so a failure cannot leave it held.
            await _cacheLock.WaitAsync();
            try
            {
                //One read, already sorted by IP.
                var clients = await ClientLocal.getListSortedByIp();
                var store = Global.settings.storeId;
                var storeLocal = String.IsNullOrEmpty(store) ? null : await wCollectionBase2<StoreLocal>.getById(store);

                var clientMap = new Dictionary<string, ClientLocal>(clients.Count);
                var clientIdMap = new StringBuilder();
                foreach (var client in clients)
                {
                    // Clients without an id are left out of both the map and the id string.
                    if (String.IsNullOrEmpty(client._id))
                        continue;
                    // Keys are upper-cased, so lookups must use upper-case ids.
                    var key = client._id.ToUpperInvariant();
                    clientMap[key] = client;

                    if (clientIdMap.Length > 0)
                        clientIdMap.Append(';');
                    // Builds pairs joined by ';', for example two clients give
                    // "hexA=ID1;hexB=ID2", in the IP order of the sorted read.
                    clientIdMap.Append(ipLongToHex(client.ip)).Append('=').Append(key);
                }

                var unlockKey = await buildClientUnlockKey(storeLocal, store);

                //Pre-hydrates the seat reservations.
                await SeatReserve.hydrateAsync(clients);

                // The new map and StoreInfo replace the old objects whole rather than being edited
                // in place. If anything above throws, the previous cache stays in use.
                _clientMap = clientMap;
                // Each value falls back to a fixed default when no store is configured or found.
                // For example, a missing store gives "vi-vn", a 5-minute charge wait, 10 pause
                // minutes and a 20000000 maximum charge.
                _store = new StoreInfo
                {
                    name = storeLocal?.name ?? "",
                    notice = storeLocal?.notice ?? "",
                    showNotice = storeLocal?.showNotice ?? false,
                    noticeRevision = storeLocal?.noticeRevision ?? 0L,
                    chargeWaitMinutes = storeLocal?.getChargeWaitMinutes() ?? 5,
                    canEditMemberInfoBySelf = storeLocal?.getCanEditMemberInfoBySelf() ?? true,
                    canMoveSeatBySelf = storeLocal?.getCanMoveSeatBySelf() ?? true,
                    canPauseBySelf = storeLocal?.getCanPauseBySelf() ?? true,
                    pauseMinutes = storeLocal?.getPauseMinutes() ?? 10,
                    canScreenLockBySelf = storeLocal?.getCanScreenLockBySelf() ?? true,
                    clientDefaultLanguage = storeLocal?.getClientDefaultLanguage() ?? "vi-vn",
                    clientEndWarnMinutes = storeLocal?.getClientEndWarnMinutes() ?? EndWarn.normalize(null),
                    clientEndVoiceMinutes = storeLocal?.getClientEndVoiceMinutes() ?? EndWarn.normalize(null),
                    counterVoices = storeLocal?.getCounterVoices() ?? CounterVoice.normalize(null),
                    clientAutoOffMinutes = storeLocal?.getClientAutoOffWire() ?? 0,
                    chargeUnits = storeLocal?.getChargeUnits().ToArray() ?? Money.defaultUnits,
                    clientUnlockKey = unlockKey,
                    clientMaxCharge = storeLocal?.getClientMaxCharge() ?? 20000000L,
                    clientPayMethods = (storeLocal?.getClientPayMethods() ?? PayMethods.clientDefault).Select(i => (int)i).ToArray(),
                    wallpaperRevision = storeLocal?.wallpaperRevision ?? 0L,
                    hasWallpaper = storeLocal?.hasWallpaper ?? false,
                    wallpaperFit = storeLocal?.wallpaperFit ?? WallpaperFit.Uniform
                };

                // Reads the revision and flag from the _store just assigned.
                await refreshWallpaperCache(store, _store.wallpaperRevision, _store.hasWallpaper);

                // Drops live entries for clients no longer in the new map.
                ClientLive.removeUnregistered(clientMap.Keys);
                //Pushed to the server only once it has started.
                if (_started)
                    setClientId1Map(clientIdMap.ToString());

                wLogger.log($"[Prirafen] Client id map refreshed. (count={clientMap.Count})");
            }
            catch (Exception ex)
            {
                wLogger.log(ex, "[Prirafen] Failed to refresh client cache.");
            }
            finally
            {
                _cacheLock.Release();
            }

            try
            {
                // Raised after the lock is released and even when the refresh failed. A handler's
                // exception is logged instead of propagating to the caller.
                clientCacheRefreshed?.Invoke();
            }
            catch (Exception ex)
            {
                wLogger.log(ex, "[Prirafen] Failed to notify the client cache refresh.");
            }
        }
    }
}
