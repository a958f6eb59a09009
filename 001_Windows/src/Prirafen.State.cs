/*
 * Holds the shared server-side state of this partial class and serves two client requests from it.
 * Store settings, nonce caches, the client map and a wallpaper snapshot live in static fields. A
 * wallpaper request is answered from one snapshot of _wallpaper, and only a successful image reply
 * takes a send slot; the slot is released here if that send fails. A member's pause request is
 * checked against the cached session and the token subject before the store's self-pause setting
 * is applied and SessionService does the pausing.
 */
using Concentus;
using MongoDB.Bson;
using BelvoVex.Models;
using BelvoVex.Utils;
using BelvoVex.Windows;
using MongoDB.Driver;
using MongoDB.Driver.Linq;
using MongoDB.Driver.Core.Configuration;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.Metrics;
using System.IO.Compression;
using System.IO.Pipes;
using System.Linq;
using System.Linq.Expressions;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Interop;
using norveRio;

namespace BelvoVex
{
    public static partial class Prirafen
    {
        #region Prirafen.libGal.cs

        /// <summary>
        /// Store-wide settings read by the request handlers; until fields are assigned they keep
        /// the defaults below.
        /// </summary>
        private sealed class StoreInfo
        {
            public bool showNotice;
            public long noticeRevision;
            public int chargeWaitMinutes;
            public bool canEditMemberInfoBySelf;
            public bool canMoveSeatBySelf;
            public bool canPauseBySelf;
            public bool canScreenLockBySelf;
            public int clientAutoOffMinutes;
            public long wallpaperRevision;
            public bool hasWallpaper;
            public Lanrenor.WallpaperFit wallpaperFit;
            public string name = "";
            public string notice = "";
            /// <summary>
            /// Pause length in minutes that pauseSessionAsync passes to SessionService.pauseAsync
            /// for member self-pauses.
            /// </summary>
            public int pauseMinutes = 10;
            public string clientDefaultLanguage = "vi-vn";
            public int[] clientEndWarnMinutes = Lanrenor.EndWarn.normalize(null);
            public int[] clientEndVoiceMinutes = Lanrenor.EndWarn.normalize(null);
            public int[] counterVoices = CounterVoice.normalize(null);
            public string clientUnlockKey = "";
            public long[] chargeUnits = Lanrenor.Money.defaultUnits;
            public long clientMaxCharge = 20000000L;
            public int[] clientPayMethods = Lanrenor.PayMethods.clientDefault.Select(i => (int)i).ToArray();

        }

        /// <summary>
        /// Created with an initial and maximum count of 1, so at most one holder can be inside at a
        /// time.
        /// </summary>
        private static readonly SemaphoreSlim _cacheLock = new SemaphoreSlim(1, 1);
        private static string _unlockKeySource = "";
        private static string _unlockKey = "";
        /// <summary>
        /// Each message kind has its own nonce cache instance, so entries recorded for one kind
        /// stay apart from the others.
        /// </summary>
        private static readonly Lanrenor.RemoteSupportNonceCache _remoteSupportNonces = new Lanrenor.RemoteSupportNonceCache();
        private static readonly Lanrenor.RemoteSupportNonceCache _relayNonces = new Lanrenor.RemoteSupportNonceCache();
        private static readonly Lanrenor.RemoteSupportNonceCache _counterUpdateNonces = new Lanrenor.RemoteSupportNonceCache();
        private static readonly Lanrenor.RemoteSupportNonceCache _counterLogNonces = new Lanrenor.RemoteSupportNonceCache();
        private static readonly SemaphoreSlim _counterLogGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Values are tasks rather than bytes, so concurrent requests for the same key can share
        /// one pending load.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Task<byte[]>> _productImages = new ConcurrentDictionary<string, Task<byte[]>>();

        private readonly record struct CounterLogBody
        {
            public CounterLogBody(Lanrenor.CounterLogResult result, byte[] bytes, bool isCompressed, bool isTruncated)
            {
                this.result = result;
                this.bytes = bytes;
                this.isCompressed = isCompressed;
                this.isTruncated = isTruncated;
            }

            public Lanrenor.CounterLogResult result { get; init; }

            public byte[] bytes { get; init; }

            public bool isCompressed { get; init; }

            public bool isTruncated { get; init; }
        }
        private class ClientLoginResult
        {
            /// <summary>
            /// Builds a result carrying only the failure code; the id and name fields stay empty
            /// strings.
            /// </summary>
            public static ClientLoginResult fail(Lanrenor.ClientAccountResult result)
            {
                return new ClientLoginResult() { result = result };
            }
            /// <summary>
            /// Defaults to a failure code, so an instance that is never filled in reports failure
            /// rather than success.
            /// </summary>
            public Lanrenor.ClientAccountResult result = Lanrenor.ClientAccountResult.NotFoundOrBadPassword;
            public string accountId = "";
            public string loginId = "";
            public string name = "";
            public string unifiedId = "";
        }
        private static readonly OnHttpShareLog _onHttpShareLog = (message =>
        {
            wLogger.log("[Update] " + message);
        });
        /// <summary>
        /// Kept in static readonly fields so one delegate instance exists for the life of the
        /// class.
        /// </summary>
        private static readonly OnReceivedData _onReceivedData = new OnReceivedData(onReceivedData);
        private static readonly OnSent _onSent = new OnSent(onSent);
        #endregion
        #region Prirafen.lib.cs
        /// <summary>
        /// ASCII bytes passed to the wPacket2 constructor when the wallpaper reply is built.
        /// </summary>
        private static readonly byte[] sign = Encoding.ASCII.GetBytes("LANRENOR");

        private static string _updateHosts = "";

        private static Dictionary<string, BelvoVex.Models.ClientLocal> _clientMap = new Dictionary<string, ClientLocal>();
         
        private static StoreInfo _store = new StoreInfo();
        #endregion
        #region Prirafen.content.cs
        /// <summary>
        /// A negative revision is answered as DbError and a null image with a valid revision as
        /// None; the initial -1 therefore yields DbError until a snapshot is assigned.
        /// </summary>
        private sealed class WallpaperInfo
        {
            public long revision = -1L;
            public byte[]? image;
            public string hash = "";
        }

        /// <summary>
        /// The handler copies this reference to a local first, so revision and image come from the
        /// same instance even if the field is reassigned meanwhile.
        /// </summary>
        private static WallpaperInfo _wallpaper = new WallpaperInfo();
        /// <summary>
        /// Keyed by a uint token; each entry holds a time value and a forCopy flag.
        /// </summary>
        private static readonly ConcurrentDictionary<uint, (long at, bool forCopy)> _inFlight = new();
        /// <summary>
        /// Reported in the log line when no slot can be taken.
        /// </summary>
        private static int _slotMax = 16;
        private static void onReceivedClientWallpaper(
            string id0,
            string id1,
            wPacket2 recvPacket)
        {
            // Without a readable request id there is nothing to answer, so the request is dropped
            // silently.
            if (!recvPacket.read(out uint requestId))
                return;
            try
            {
                WallpaperInfo info = _wallpaper;
                long revision = info.revision;
                byte[]? image = info.image;

                // Checks run in order: unknown client, then missing snapshot, then no image, then
                // slot availability; the first match decides the reply.
                if (getClient(id1) == null)
                {
                    sendWallpaperResponse(
                        id0,
                        id1,
                        requestId,
                        Lanrenor.ClientWallpaperResult.NotFound,
                        0L,
                        null,
                        0);
                    return;
                }
                // Example: with the initial revision of -1 a known client receives DbError with
                // revision 0.
                if (revision < 0L)
                {
                    sendWallpaperResponse(
                        id0,
                        id1,
                        requestId,
                        Lanrenor.ClientWallpaperResult.DbError,
                        0L,
                        null,
                        0);
                    return;
                }
                // The real revision is sent with None so the client still learns the current
                // revision even though there is no image.
                if (image == null)
                {
                    sendWallpaperResponse(
                        id0,
                        id1,
                        requestId,
                        Lanrenor.ClientWallpaperResult.None,
                        revision,
                        null,
                        0);
                    return;
                }
                // Zero means no slot was available; only the image-carrying reply needs a slot.
                uint token = takeSlot(false);
                if (token == 0u)
                {
                    // Logging is gated by wCommon.isTimedout under the key WallpaperBusy with the
                    // _hardwareSeatCooldownMs interval, while every busy request still gets a Busy
                    // reply.
                    if (wCommon.isTimedout("WallpaperBusy", _hardwareSeatCooldownMs))
                        wLogger.log($"[Wallpaper] Slots are full. (slots={_slotMax})");
                    sendWallpaperResponse(
                        id0,
                        id1,
                        requestId,
                        Lanrenor.ClientWallpaperResult.Busy,
                        0L,
                        null,
                        0);
                    return;
                }
                // The only path that passes both the image and a non-zero token.
                sendWallpaperResponse(
                    id0,
                    id1,
                    requestId,
                    Lanrenor.ClientWallpaperResult.Ok,
                    revision,
                    image,
                    token);
            }
            catch (Exception ex)
            {
                // sendWallpaperResponse handles its own exceptions, so this catches failures in
                // the checks before it; no reply is sent then.
                wLogger.log(ex, "[Wallpaper] Failed to handle a wallpaper request.");
            }
        }
        private static void sendWallpaperResponse(
            string id0,
            string id1,
            uint requestId,
            Lanrenor.ClientWallpaperResult result,
            long revision,
            byte[]? image,
            uint token)
        {
            try
            {
                using wPacket2 reply = new wPacket2(sign, 1, (byte)Lanrenor.ServerSender.onClientWallpaper);
                // Room for the image plus the fixed header fields, to avoid growing the buffer
                // while writing.
                if (image != null)
                    reply.reserve(image.Length + 64);
                reply.write(requestId);
                reply.write((byte)result);
                reply.write(revision);
                // Only an Ok reply carries the image; every other result ends after request id,
                // result byte and revision.
                if (result == Lanrenor.ClientWallpaperResult.Ok && image != null)
                {
                    reply.write(false);
                    reply.writeBytes(image);
                }
                // A zero token means the reply is untracked, which covers every non-Ok result.
                if (token == 0u)
                {
                    send(
                        id0,
                        id1,
                        reply.getSpan());
                    return;
                }
                // A failed tracked send releases the slot here; on success the slot stays taken.
                if (!sendTracked(
                        id0,
                        id1,
                        reply.getSpan(),
                        token))
                    releaseSlot(token);
            }
            catch (Exception ex)
            {
                // An exception after a slot was taken would otherwise leave it taken, so it is
                // released before logging.
                if (token != 0u)
                    releaseSlot(token);
                wLogger.log(ex, "[Wallpaper] Failed to send the wallpaper response.");
            }
        }
        /// <summary>
        /// Returns false for a null or empty segment, on an exception, or when sendDataWithToken
        /// itself reports failure.
        /// </summary>
        private static bool sendTracked(
            string id0,
            string id1,
            ArraySegment<byte> bytes,
            uint token)
        {
            if (bytes.Array == null || bytes.Count == 0)
                return false;
            // Pinned so the garbage collector cannot move the array while the raw pointer is in
            // use; finally always frees the handle, even on failure.
            GCHandle pin = GCHandle.Alloc(
                bytes.Array,
                GCHandleType.Pinned);
            try
            {
                // The segment may start inside the array, so Offset is added to the pinned base
                // address.
                IntPtr ptr = pin.AddrOfPinnedObject() + bytes.Offset;
                return sendDataWithToken(
                    id0,
                    id1,
                    ptr,
                    bytes.Count,
                    false,
                    false,
                    token);
            }
            catch (Exception ex)
            {
                wLogger.log(ex, "[Send] Failed to send.");
                return false;
            }
            finally
            {
                pin.Free();
            }
        }
        #endregion
        #region Prirafen.session.cs

        private static readonly TimeSpan _pauseHeldGrace = TimeSpan.FromSeconds(10.0);

        /// <summary>
        /// Returns the session only when the result is Ok; every other result comes with null.
        /// </summary>
        private static async Task<(Lanrenor.ClientPauseResult result, BelvoVex.Models.Session? session)> pauseSessionAsync(
            string clientId,
            string sessionId,
            string sessionToken)
        {
            Session byClientId = SessionCache.getByClientId(clientId);
            if (byClientId == null)
                return (Lanrenor.ClientPauseResult.NotFound, null);
            // An empty sessionId skips this check; a non-empty one must equal the cached session's
            // id.
            if (!string.IsNullOrEmpty(sessionId) && !(sessionId == byClientId._id))
                return (Lanrenor.ClientPauseResult.NotFound, null);
            (string, bool) subject = ClientSession.getSubject(sessionToken);
            // The token subject must be non-empty, match the session's staff flag and equal its
            // subject id; any mismatch is logged and refused.
            if (string.IsNullOrEmpty(subject.Item1) || subject.Item2 != byClientId.isStaff() || !(subject.Item1 == byClientId.getSubjectId()))
            {
                wLogger.log($"[Session] Rejected a pause request from another account. (seat={byClientId.seatNumber})");
                return (Lanrenor.ClientPauseResult.SessionMismatch, null);
            }
            // An already paused session returns Ok before the store permission check, so repeating
            // a pause request succeeds even if self-pause was turned off afterwards.
            if (byClientId.isPaused())
                return (Lanrenor.ClientPauseResult.Ok, byClientId);
            if (!_store.canPauseBySelf)
                return (Lanrenor.ClientPauseResult.Denied, null);
            // With the default settings this pauses for 10 minutes, marked as not done by staff.
            Lanrenor.ClientPauseResult clientPauseResult = await SessionService.pauseAsync(byClientId, DateTime.UtcNow, _store.pauseMinutes, byStaff: false);
            if (clientPauseResult == Lanrenor.ClientPauseResult.Ok)
                wLogger.log($"[Session] Paused by the member. (seat={byClientId.getSeatLabel()}, loginId={byClientId.loginId}, minutes={byClientId.pauseMinutes})");
            return (clientPauseResult, clientPauseResult == Lanrenor.ClientPauseResult.Ok ? byClientId : null);
        }
        #endregion
    }
}
