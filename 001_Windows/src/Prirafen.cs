/*
 * Handles requests from seat clients and writes each reply packet back to the same id0/id1 pair
 * through send or sendTracked. Each onReceived handler reads its fields in wire order and returns
 * without replying if the leading request id can't be read. Most handlers compute a result code
 * inside a try block, so an exception becomes a DbError-style code, then send a packet that echoes
 * the request id. Login runs loginClientAccount (local hash, then legacy hash, then the unified
 * account service) before starting a seat session. Product images are cached per id and revision
 * in _productImages against a shared byte budget, and an image reply needs a slot token from
 * takeSlot.
 */
using Lanrenor;
using BelvoVex.Models;
using BelvoVex.Utils;
using System.Buffers;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Mail;
using System.Net.NetworkInformation;
using norveRio;
using static BelvoVex.Global;

namespace BelvoVex;

public static partial class Prirafen
{
    /// <summary>
    /// Builds the live-status reply for a seat: a JSON snapshot of store settings, seat state and
    /// session, then binary fields in a fixed order the client must read identically: JSON, notice
    /// flag, notice text if flagged, hosts text, update flag, power byte, hardware-live flag. The
    /// whole body is gzipped, and a leading bool in the packet says whether the compressed or the
    /// raw bytes follow.
    /// </summary>
    static void sendClientLiveResponse(string id0, string id1, ClientLocal client, ClientLive live, long clientNoticeRevision, Session? session)
    {
        // The null-forgiving operator only silences the compiler; the method assumes the store is
        // loaded before it is called.
        var store = _store!;

        (var wallpaperHash, var wallpaperVer) = getWallpaperHash(store.wallpaperRevision);
        var now = DateTime.UtcNow;
        var reservation = client.getActiveReservation(now);
        // Only a personal reservation with a login id is reported here. Team reservations are
        // reported through teamView, and an empty loginId counts as no reservation, which gives
        // reservedLoginId null and reservedUntilMs 0.
        if (reservation != null && (reservation.isTeam || reservation.loginId.Length == 0))
            reservation = null;
        var teamView = SeatTeam.getView(client, now);
        // Empty team strings become null. pauseMinutes is forced to 0 when self-pause is off, so
        // that one field also carries the on/off setting.
        var json = wJson.serialize(new
        {
            seatId = client._storeId ?? "",
            storeName = store.name,
            storeShowNotice = store.showNotice,
            storeNoticeRevision = store.noticeRevision,
            hasWallpaper = store.hasWallpaper,
            wallpaperRevision = store.wallpaperRevision,
            wallpaperHash,
            wallpaperVer,
            wallpaperFit = (byte)store.wallpaperFit,
            seat = new
            {
                id = client._id ?? "",
                num = client.number,
                name = client.name ?? "",
                block = client.seatBlock,
                reservedLoginId = reservation?.loginId,
                reservedUntilMs = reservation == null ? 0L : Billing.toEpochMs(reservation.untilUtc),
                teamTotal = teamView?.total ?? 0,
                teamArrived = teamView?.arrived ?? 0,
                teamName = string.IsNullOrEmpty(teamView?.name) ? null : teamView!.name,
                teamAssignedLoginId = string.IsNullOrEmpty(teamView?.assignedLoginId) ? null : teamView!.assignedLoginId,
                teamArrivedLoginId = string.IsNullOrEmpty(teamView?.arrivedLoginId) ? null : teamView!.arrivedLoginId,
                teamUntilMs = teamView == null ? 0L : Billing.toEpochMs(teamView.untilUtc)
            },
            chargeWaitMinutes = store.chargeWaitMinutes,
            canEditMemberInfoBySelf = store.canEditMemberInfoBySelf,
            canMoveSeatBySelf = store.canMoveSeatBySelf,
            pauseMinutes = store.canPauseBySelf ? store.pauseMinutes : 0,
            canScreenLockBySelf = store.canScreenLockBySelf,
            clientDefaultLanguage = store.clientDefaultLanguage,
            clientEndWarnMinutes = store.clientEndWarnMinutes,
            clientEndVoiceMinutes = store.clientEndVoiceMinutes,
            clientAutoOffMinutes = store.clientAutoOffMinutes,
            clientUnlockKey = store.clientUnlockKey,
            chargeUnits = store.chargeUnits,
            clientMaxCharge = store.clientMaxCharge,
            clientPayMethods = store.clientPayMethods,
            serverNowMs = Billing.nowMs(),
            serverTimeZoneId = TimeZoneInfo.Local.Id,
            session = toLiveInfo(session)
        });
        // If serialization yields null, nothing is sent for this round.
        if (json == null)
            return;

        var isSendNoticeFlag = clientNoticeRevision != store.noticeRevision;   // Will be true if notice updated.
        using var _stream = new wMemoryStream();
        _stream.writeString(json);
        _stream.write(isSendNoticeFlag);
        // The notice text goes on the wire only when the flag is true, and the client must read it
        // only in that case to stay aligned with the later fields.
        if (isSendNoticeFlag)
            _stream.writeString(store.notice);

        // Hosts text and the update flag are only delivered to a seat with no session. With a
        // session open, an empty string and false are written in their places, so the layout stays
        // the same.
        var sendHosts = session == null;
        _stream.writeString(sendHosts ? updateHosts : "");

        _stream.write(live.takeUpdateRequested() && sendHosts);
        var power = live.takePowerCommand(wCommon.getTimerMsLong());
        // A Shutdown command is turned into None while a session is open, so this reply does not
        // power off a seat in use. Other commands pass through unchanged.
        if (power == SeatPowerCommand.Shutdown && session != null)
            power = SeatPowerCommand.None;
        _stream.write((byte)power);
        // True while the timer is still before hardwareLiveWantedUntil. Both values come from
        // wCommon.getTimerMsLong, so they are compared on the same clock.
        _stream.write(wCommon.getTimerMsLong() < live.hardwareLiveWantedUntil);

        // Slicing to size() keeps unused buffer capacity out of the compressed payload.
        var data = new ReadOnlySpan<byte>(_stream.data(), 0, (int)_stream.size());
        var compressedData = wCommon.compressGZip(data);
        using var packet = new wPacket2(sign, (byte)1, (byte)ClientCommand.RES__UPDATE_THIS);
        // The compressed form is used only when strictly smaller. For example, a 100-byte body
        // that gzips to 120 bytes because of header overhead is sent raw with a false flag.
        if (compressedData.Length < data.Length)
        {
            packet.write(true);
            packet.writeBytes(compressedData);
        }
        else
        {
            packet.write(false);
            packet.writeBytes(data);
        }
        send(id0, id1, packet.getSpan());
    }


    /// <summary>
    /// Maps a session to the wire DTO, turning UTC times into epoch milliseconds. Returns null when
    /// there is no session, which leaves the JSON session field null. It also attaches per-account
    /// order and message counts and stamps taken from the caches.
    /// </summary>
    static Lanrenor.SessionLiveInfo? toLiveInfo(Session? s)
    {
        if (s == null)
            return null;

        var info = new Lanrenor.SessionLiveInfo
        {
            _id = s._id,
            loginId = s.loginId,
            name = s.name,
            unifiedId = s.unifiedId,
            sessionToken = s.sessionToken,
            startedAtMs = Billing.toEpochMs(s.startedAtUtc),
            segmentStartMs = Billing.toEpochMs(s.segmentStartUtc),
            settledMinuteVnd = s.settledMinuteVnd,
            settledMinutes = s.getSettledMinutes(),
            seatNumber = s.seatNumber,
            seatName = s.seatName,
            hourlyRate = s.segmentRate,
            minimumCharge = s.minimumCharge,
            comboName = s.comboName,
            comboType = s.comboType,
            comboFromMinute = s.comboFromMinute,
            comboToMinute = s.comboToMinute,
            comboDurationMinutes = s.comboDurationMinutes,
            comboSwitchMs = s.getSwitchMs(),
            switchRate = s.switchRate,
            walletMain = s.walletMain,
            walletBonus = s.walletBonus,
            chargedVnd = s.chargedVnd,
            graceMinutes = s.graceMinutes,
            endOnDisconnect = s.endOnDisconnect,
            state = s.state,
            pendingReason = s.pendingReason,
        };
        // A default DateTime means the session is not pending, and it is sent as 0 rather than
        // converted.
        info.pendingSinceMs = s.pendingSinceUtc == default ? 0 : Billing.toEpochMs(s.pendingSinceUtc);
        info.seatMoveWaitMinutes = s.seatMoveWaitMinutes;
        info.pauseMinutes = s.pauseMinutes;
        info.screenLockMs = s.screenLockUtc is { } screenLockUtc ? Billing.toEpochMs(screenLockUtc) : 0;
        // autoEndMs is reported only while the screen is locked. An autoEndUtc without a screen
        // lock gives 0.
        info.autoEndMs = s.screenLockUtc is not null && s.autoEndUtc is { } autoEndUtc ? Billing.toEpochMs(autoEndUtc) : 0;
        info.chargeWaitMinutes = s.chargeWaitMinutes;
        info.chargeWaitHeld = SessionService.isChargeWaitHeld(s, DateTime.UtcNow);
        info.isStaff = s.isStaff();
        // Counts and stamps are looked up by account id, so all seats of the same account see the
        // same values.
        info.productOrderCount = ProductOrderCache.countByAccountId(s._accountId);
        info.productOrderStamp = ProductOrderCache.getStamp(s._accountId);
        info.messageUnreadCount = MessageCache.countUnreadByAccountId(s._accountId);
        info.messageStamp = MessageCache.getStamp(s._accountId);
        return info;
    }


    /// <summary>
    /// Authenticates the login, then tries to place a session on the requesting seat. The reply
    /// carries the authentication result and, on success, account details, a session token and the
    /// session start result.
    /// </summary>
    static async void onReceivedClientLogin(string id0, string id1, wPacket2 recvPacket)
    {
        if (!recvPacket.read(out uint requestId)) return;
        if (!recvPacket.readString(out string loginId)) return;
        if (!recvPacket.readString(out string pwHash)) return;
        if (!recvPacket.readString(out string legacyHash)) return;

        var login = await loginClientAccount(loginId, pwHash, legacyHash);

        // Stays DbError when authentication fails, but it is written to the packet only for an Ok
        // login.
        var start = Lanrenor.SessionStartResult.DbError;
        if (login.result == Lanrenor.ClientAccountResult.Ok)
        {
            var client = getClient(id1);
            var now = DateTime.UtcNow;
            if (client != null)
                await SeatReserve.releaseIfExpiredAsync(client, now);
            // The isTeam check implies client is not null. When arriveAsync yields null, the login
            // falls through to the normal start path.
            if ((client?.getActiveReservation(now)?.isTeam ?? false) && await SeatTeam.arriveAsync(client!, login.accountId) is { } teamStart)
            {
                start = teamStart;
            }
            else
            {
                var seatBlock = client?.getSeatBlock();
                // A blocked seat rejects the login unless a reservation on it belongs to this
                // account. With no client known, seatBlock is null and the start is attempted.
                if (seatBlock != null && seatBlock != Lanrenor.SeatBlock.None && !SeatReserve.isReservedFor(client!, login.accountId, now))
                {
                    start = Lanrenor.SessionStartResult.SeatBlocked;
                    wLogger.log($"[Session] Rejected a login on a blocked seat. (id={id1}, block={seatBlock}, loginId={login.loginId})");
                }
                else
                {
                    (start, var session) = await SessionService.startAsync(id1, login.accountId, bySeat: true);
                    if (start == Lanrenor.SessionStartResult.Ok && session is not null)// Success to login
                    {
                        // Logging in on a session whose screen is locked unlocks it, with Relogin
                        // as the recorded reason.
                        if (session.isScreenLocked())
                            await SessionService.unlockScreenAsync(session, 0, SessionService.ScreenUnlockBy.Relogin);
                    }
                }
            }
        }

        long seatRateMin = 0;
        // The seat rate is looked up only for InsufficientBalance and sent alongside that result.
        // It is 0 in every other case.
        if (start == Lanrenor.SessionStartResult.InsufficientBalance)
            seatRateMin = await loadLoginSeatRateAsync(id1, login.accountId);

        // Reply layout: request id and account result, then, only on Ok, account id, login id,
        // name, unified id, session token, start result byte and seat rate.
        using var packet = new wPacket2(sign, (byte)1, (byte)ClientCommand.RES__LOGIN);
        packet.write(requestId);
        packet.write((byte)login.result);
        if (login.result == Lanrenor.ClientAccountResult.Ok)
        {
            packet.writeString(login.accountId);
            packet.writeString(login.loginId);
            packet.writeString(login.name);
            packet.writeString(login.unifiedId);
            // A token is issued for every successful authentication, even when the session start
            // itself failed.
            packet.writeString(ClientSession.issue(login.accountId));
            packet.write((byte)start);
            packet.write(seatRateMin);
        }
        send(id0, id1, packet.getSpan());
    }


    static async Task<long> loadLoginSeatRateAsync(string id1, string accountId)
    {
        // A failure or a null rate both become 0. A lookup error is logged and does not fail the
        // login reply.
        try { return (await SessionService.loadSeatRateAsync(accountId, getClient(id1)?._id)) ?? 0; }
        catch (Exception ex) { wLogger.log(ex, "[Client] Failed to load the seat rate for a short-balance login."); return 0; }
    }


    /// <summary>
    /// Started as a discarded task from the login path, so it catches every exception itself. A
    /// write that modifies no rows is not logged.
    /// </summary>
    static async Task upgradeLegacyPasswordAsync(string? _id, string loginId, string legacyHash, string pwHash)
    {
        try
        {
            var r = await ClientAccount.upgradeLegacyPassword(_id!, legacyHash, pwHash);
            if (r.ModifiedCount > 0)
                wLogger.log("[Client] Upgraded a migrated password. (loginId=" + loginId + ")");
        }
        catch (Exception ex)
        {
            wLogger.log(ex, "[Client] Failed to upgrade a migrated password. (loginId=" + loginId + ")");
        }
    }


    /// <summary>
    /// Tries credentials in a fixed order: the local current hash, the local legacy hash, then the
    /// unified service. The unified service is tried only when a current-format hash was sent. It
    /// returns the first match or a failure code.
    /// </summary>
    static async Task<ClientLoginResult> loginClientAccount(string loginId, string pwHash, string legacyHash)
    {
        loginId = ClientAccount.normalizeLoginId(loginId);

        if (!Global.isDbReady)
            return ClientLoginResult.fail(Lanrenor.ClientAccountResult.DbError);

        // A pwHash counts only at exactly 64 characters; any other length is treated as absent.
        bool hasPwHash = pwHash.Length == 64;
        bool hasLegacyHash = Lanrenor.ClientAccountCredential.isLegacyHash(legacyHash);
        // With neither form present, the login fails before any database lookup.
        if (!hasPwHash && !hasLegacyHash)
            return ClientLoginResult.fail(Lanrenor.ClientAccountResult.NotFoundOrBadPassword);

        ClientAccount? local;
        try
        {
            local = await ClientAccount.getByLoginId(loginId);
        }
        catch (Exception ex)
        {
            wLogger.log(ex, "[Client] Failed to load a local account.");
            return ClientLoginResult.fail(Lanrenor.ClientAccountResult.DbError);
        }

        if (local != null && !string.IsNullOrEmpty(local._id) && hasPwHash && local.pwHash == pwHash)
        {
            ClientAccount.touchLastLogin(local._id);
            return new ClientLoginResult
            {
                result = Lanrenor.ClientAccountResult.Ok,
                accountId = local._id,
                loginId = local.loginId,
                name = local.getName() ?? "",
                unifiedId = local.unifiedId ?? "",
            };
        }

        // The non-empty check on pwLegacy keeps an account that has no legacy hash from matching
        // here.
        if (local != null && !string.IsNullOrEmpty(local._id) && hasLegacyHash && !string.IsNullOrEmpty(local.pwLegacy) && local.pwLegacy == legacyHash)
        {
            if (hasPwHash)
                _ = upgradeLegacyPasswordAsync(local._id, local.loginId, legacyHash, pwHash);
            ClientAccount.touchLastLogin(local._id);
            return new ClientLoginResult
            {
                result = Lanrenor.ClientAccountResult.Ok,
                accountId = local._id,
                loginId = local.loginId,
                name = local.getName() ?? "",
                unifiedId = local.unifiedId ?? "",
            };
        }

        // Without a current-format hash, the unified service is not tried.
        if (!hasPwHash)
            return failOrPasswordNotSet(local);

        var central = await UnifiedAccount.loginAsync(loginId, pwHash);
        if (!central.isOk || string.IsNullOrEmpty(central.unifiedId))   // Not a unified login or server unreachable — treats as any other wrong password
            return failOrPasswordNotSet(local);

        var unifiedId = central.unifiedId;

        try
        {
            // A local row already linked to this unified id takes priority over the row found by
            // loginId. It is updated with the unified login id, hash and profile.
            var target = await ClientAccount.getByUnifiedId(unifiedId);
            if (target != null && !string.IsNullOrEmpty(target._id))
            {
                await ClientAccount.applyUnifiedAccount(target._id, unifiedId, loginId, pwHash, central.name, central.phone, central.email);
                ClientAccount.touchLastLogin(target._id);
                ClientAccountService.recordUnifiedLink(target._id, unifiedId, target.loginId);
                return new ClientLoginResult
                {
                    result = Lanrenor.ClientAccountResult.Ok,
                    accountId = target._id,
                    loginId = loginId,            // Unified login id may differ from the row's own client id after linking
                    name = !string.IsNullOrEmpty(central.name) ? central.name : target.getName() ?? "",
                    unifiedId = unifiedId,
                };
            }

            var newLocalLoginId = loginId;
            // A local row that holds this login id but did not match its password gets a new row
            // with a generated id. For example, a taken "alice" yields a generated local id, while
            // "alice" is still stored as the unified login id and returned to the client.
            if (local != null)
            {
                newLocalLoginId = await ClientAccount.generateLoginId() ?? "";
                if (newLocalLoginId.Length == 0)
                {
                    wLogger.log("[Client] Failed to generate a local login id. (unifiedLoginId=" + loginId + ")");
                    return ClientLoginResult.fail(Lanrenor.ClientAccountResult.DbError);
                }
                wLogger.log("[Client] Issued a generated local login id on an id collision. (unifiedLoginId=" + loginId + ")");
            }
            var created = await ClientAccount.insert(newLocalLoginId, pwHash, central.name, central.phone, central.email, unifiedId, loginId);
            wLogger.log("[Client] Created a local account from a unified login. (loginId=" + created.loginId + ")");
            ClientAccountService.recordUnifiedLink(created._id, unifiedId, created.loginId);
            return new ClientLoginResult
            {
                result = Lanrenor.ClientAccountResult.Ok,
                accountId = created._id ?? "",
                loginId = loginId,
                name = central.name ?? "",
                unifiedId = unifiedId,
            };
        }
        catch (Exception ex)
        {
            wLogger.log(ex, "[Client] Failed to apply a unified login to the local DB.");
            return ClientLoginResult.fail(Lanrenor.ClientAccountResult.DbError);
        }
    }


    static ClientLoginResult failOrPasswordNotSet(ClientAccount? local)
    {
        // PasswordNotSet tells an existing account with an empty password apart from an unknown
        // account or a wrong password.
        if (local != null && !string.IsNullOrEmpty(local._id) && local.hasNoPassword())
            return ClientLoginResult.fail(Lanrenor.ClientAccountResult.PasswordNotSet);
        return ClientLoginResult.fail(Lanrenor.ClientAccountResult.NotFoundOrBadPassword);
    }


    /// <summary>
    /// Reads a message request, delegates it to MessageService, and replies with the list, paging
    /// flag, unread count and stamp. Sending happens in its own try, so a send failure is logged
    /// apart from a handling failure.
    /// </summary>
    static async void onReceivedClientMessage(string id0, string id1, wPacket2 recvPacket)
    {
        if (!recvPacket.read(out uint requestId)) return;

        var result = Lanrenor.MessageResult.DbError;
        var list = new List<Message>();
        var hasMore = false;
        var unreadCount = 0;
        var stamp = 0L;
        var text = "";
        try
        {
            // The fields are read in order and the reads stop at the first failure. Text is read
            // only in Send mode, and in every other mode it stays "". Any read failure gives
            // InvalidRequest.
            if (recvPacket.read(out byte modeRaw)
                && recvPacket.readString(out string sessionToken)
                && recvPacket.readString(out string sessionId)
                && recvPacket.readString(out string loginId)
                && recvPacket.read(out long after)
                && (modeRaw != (byte)Lanrenor.MessageMode.Send || recvPacket.readString(out text)))
            {
                var res = await MessageService.handleAsync((Lanrenor.MessageMode)modeRaw, id1, sessionToken, sessionId, loginId, after, text);
                result = res.result;
                list = res.list;
                hasMore = res.hasMore;
                unreadCount = res.unreadCount;
                stamp = res.stamp;
            }
            else
            {
                result = Lanrenor.MessageResult.InvalidRequest;
            }
        }
        catch (Exception ex)
        {
            wLogger.log(ex, "[Message] Failed to handle a message request.");
            result = Lanrenor.MessageResult.DbError;
        }

        try { sendMessageResponse(id0, id1, requestId, result, list, hasMore, unreadCount, stamp); }
        catch (Exception ex) { wLogger.log(ex, "[Message] Failed to send the message response."); }
    }


    // List/send response: header + at most 255 records, oldest first.
    static void sendMessageResponse(string id0, string id1, uint requestId, Lanrenor.MessageResult result, List<Message> list, bool hasMore, int unreadCount, long stamp)
    {
        using var packet = new wPacket2(sign, (byte)1, (byte)ClientCommand.RES__MESSAGE);
        packet.write(requestId);
        packet.write((byte)result);
        packet.write((byte)Math.Min(unreadCount, 255));   // unread staff count feeds the live HUD badge
        packet.write(stamp);                              // staff-side last-changed mark (cache key)
        packet.write(hasMore);
        // The count byte and Take(255) use the same cap, so the client reads exactly as many
        // records as written. For example, 300 messages give a count of 255 and the first 255
        // records.
        packet.write((byte)Math.Min(list.Count, 255));
        foreach (var m in list.Take(255))
        {
            packet.writeString(m._id ?? "");
            packet.write((byte)m.sender);
            packet.writeString(m.text);
            packet.write(Billing.toEpochMs(m.sentAtUtc));
            // An unread message is sent with 0 for its read time.
            packet.write(m.readAtUtc is { } r ? Billing.toEpochMs(r) : 0L);
        }
        send(id0, id1, packet.getSpan());
    }


    // Initial password setup — only accepted for an account whose pwHash is empty.
    static async void onReceivedClientPasswordSet(string id0, string id1, wPacket2 recvPacket)
    {
        if (!recvPacket.read(out uint requestId)) return;

        var result = Lanrenor.ClientPasswordSetResult.DbError;
        try
        {
            // If either string can't be read, the reply is InvalidInput without touching the
            // database.
            if (recvPacket.readString(out string loginId) && recvPacket.readString(out string pwHash))
                result = await handlePasswordSetAsync(id1, loginId, pwHash);
            else
                result = Lanrenor.ClientPasswordSetResult.InvalidInput;
        }
        catch (Exception ex)
        {
            wLogger.log(ex, "[Client] Failed to handle a password set request.");
            result = Lanrenor.ClientPasswordSetResult.DbError;
        }

        try
        {
            using var packet = new wPacket2(sign, (byte)1, (byte)ClientCommand.RES__PASSWORD_SET);
            packet.write(requestId);
            packet.write((byte)result);
            send(id0, id1, packet.getSpan());
        }
        catch (Exception ex) { wLogger.log(ex, "[Client] Failed to send the password set response."); }
    }


    /// <summary>
    /// Runs the cheap checks first (database ready, hash length, login id), then the throttle, then
    /// the account load and a guarded write. An account that already has a password is refused.
    /// </summary>
    static async Task<Lanrenor.ClientPasswordSetResult> handlePasswordSetAsync(string id1, string loginId, string pwHash)
    {
        if (!Global.isDbReady)
            return Lanrenor.ClientPasswordSetResult.DbError;
        if (pwHash.Length != 64)
            return Lanrenor.ClientPasswordSetResult.InvalidInput;

        loginId = ClientAccount.normalizeLoginId(loginId);
        if (loginId.Length == 0)
            return Lanrenor.ClientPasswordSetResult.InvalidInput;

        // A request is throttled unless both keys report timed out: the seat key with 3000 ms and
        // the login-id key with 1000 ms. Because of short-circuiting, the login key is checked
        // only when the seat key passes.
        if (!wCommon.isTimedout("PasswordSetSeat:" + id1, 3000) || !wCommon.isTimedout("PasswordSet:" + loginId, 1000))
            return Lanrenor.ClientPasswordSetResult.Throttled;

        ClientAccount? account;
        try
        {
            account = await ClientAccount.getByLoginId(loginId);
        }
        catch (Exception ex)
        {
            wLogger.log(ex, "[Client] Failed to load an account for a password set request.");
            return Lanrenor.ClientPasswordSetResult.DbError;
        }

        if (account == null || string.IsNullOrEmpty(account._id))
            return Lanrenor.ClientPasswordSetResult.NotFound;
        if (!account.hasNoPassword())
            return Lanrenor.ClientPasswordSetResult.AlreadySet;

        try
        {
            var result = await ClientAccount.setInitialPassword(account._id!, pwHash);
            if (result.ModifiedCount == 0)
            {
                // Another set (or admin reset) won the race between the load and the write.
                wLogger.log("[Client] Lost a race while setting an initial password. (loginId=" + loginId + ")");
                return Lanrenor.ClientPasswordSetResult.AlreadySet;
            }
        }
        catch (Exception ex)
        {
            wLogger.log(ex, "[Client] Failed to set an initial password.");
            return Lanrenor.ClientPasswordSetResult.DbError;
        }

        // Recorded under the MemberPasswordReset action.
        SystemLog.write(SystemLogAction.MemberPasswordReset, account.loginId, null, null, null, account._id, SystemLogRef.None);

        wLogger.log("[Client] Set an initial password for an account without one. (loginId=" + account.loginId + ")");
        return Lanrenor.ClientPasswordSetResult.Ok;
    }


    /// <summary>
    /// Reads the session token and id and asks pauseSessionAsync to pause. An Ok reply also carries
    /// the pending deadline in epoch milliseconds and the pause minutes.
    /// </summary>
    static async void onReceivedClientPause(string id0, string id1, wPacket2 recvPacket)
    {
        if (!recvPacket.read(out uint requestId)) return;
        if (!recvPacket.readString(out string sessionToken)) return;
        if (!recvPacket.readString(out string sessionId)) return;

        var result = Lanrenor.ClientPauseResult.DbError;
        Session? session = null;
        try
        {
            (result, session) = await pauseSessionAsync(id1, sessionId, sessionToken);
        }
        catch (Exception ex)
        {
            wLogger.log(ex, "[Session] Failed to handle a pause request.");
            result = Lanrenor.ClientPauseResult.DbError;
        }

        try
        {
            using var packet = new wPacket2(sign, (byte)1, (byte)ClientCommand.RES__PAUSE);
            packet.write(requestId);
            packet.write((byte)result);
            // Both the Ok result and a returned session are needed before the deadline fields are
            // written. Otherwise the reply holds only the request id and result.
            if (result == Lanrenor.ClientPauseResult.Ok && session != null)
            {
                packet.write(Billing.toEpochMs(session.getPendingDeadline()));
                packet.write(session.pauseMinutes);
            }
            send(id0, id1, packet.getSpan());
        }
        catch (Exception ex) { wLogger.log(ex, "[Session] Failed to send the pause response."); }
    }


    /// <summary>
    /// Checks run in order: a session token that resolves to an account, a valid product id, a
    /// known seat, then a product that is sellable or bundled in an active combo. Only an image
    /// within the size cap is sent, and only with a free slot.
    /// </summary>
    static async void onReceivedClientProductImage(string id0, string id1, wPacket2 recvPacket)
    {
        if (!recvPacket.read(out uint requestId)) return;
        var hasSessionToken = recvPacket.readString(out string sessionToken);
        var hasProductId = recvPacket.readString(out string productId);

        var result = Lanrenor.ClientProductImageResult.DbError;
        long revision = 0;
        byte[]? image = null;
        try
        {
            // A token that can't be read is treated as null, which yields Forbidden.
            if (string.IsNullOrEmpty(hasSessionToken ? ClientSession.getAccountId(sessionToken) : null))
                result = Lanrenor.ClientProductImageResult.Forbidden;
            else if (!hasProductId || !Lanrenor.ObjectIdText.isValid(productId))
                result = Lanrenor.ClientProductImageResult.NotFound;
            else if (getClient(id1) == null)
                result = Lanrenor.ClientProductImageResult.SeatNotFound;
            else
            {
                var product = await ProductService.getSellableAsync(productId);
                if (product == null)
                    product = await Combo.isBundledInActive(productId) ? await Product.getById(productId) : null;
                if (product == null)
                    result = Lanrenor.ClientProductImageResult.NotFound;
                else
                {
                    revision = product.imageRevision;
                    // No image, or a revision of 0 or less, gives None while still returning the
                    // revision.
                    if (!product.hasImage || revision <= 0)
                        result = Lanrenor.ClientProductImageResult.None;
                    else
                    {
                        image = await getProductImageAsync(productId, revision);
                        if (image == null)
                            result = Lanrenor.ClientProductImageResult.None;
                        else if (image.Length > 2 * 1024 * 1024)
                        {
                            if (wCommon.isTimedout("ProductImageOversize:" + productId, 60_000))
                                wLogger.log($"[Product] Ignored an oversized product image. (_id={productId}, bytes={image.Length})");
                            image = null;
                            result = Lanrenor.ClientProductImageResult.None;
                        }
                        else
                            result = Lanrenor.ClientProductImageResult.Ok;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            wLogger.log(ex, "[Product] Failed to handle a product image request. (_id=" + productId + ")");
            result = Lanrenor.ClientProductImageResult.DbError;
            image = null;
        }

        try
        {
            if (result != Lanrenor.ClientProductImageResult.Ok || image == null)
            {
                sendProductImageResponse(id0, id1, requestId, result, revision, null, 0);
                return;
            }

            var token = takeSlot(true);
            // A token of 0 means no slot was free, so the reply is Busy with revision 0 and no
            // image.
            if (token == 0)
            {
                if (wCommon.isTimedout("ProductImageBusy", _hardwareSeatCooldownMs))
                    wLogger.log($"[Product] Slots are full. (slots={_slotMax})");
                sendProductImageResponse(id0, id1, requestId, Lanrenor.ClientProductImageResult.Busy, 0, null, 0);
                return;
            }
            sendProductImageResponse(id0, id1, requestId, Lanrenor.ClientProductImageResult.Ok, revision, image, token);
        }
        catch (Exception ex) { wLogger.log(ex, "[Product] Failed to send the product image response."); }
    }


    /// <summary>
    /// Caches the read task under "id_revision", so a new revision misses the old entry. Once the
    /// task is stored, later requests for that key await it instead of reading again. The byte
    /// total grows after each read, and the budget is checked before the lookup: once over it, the
    /// whole cache and the counter are reset on the next call.
    /// </summary>
    static Task<byte[]?> getProductImageAsync(string _id, long revision)
    {
        if (Interlocked.Read(ref _productImageBytes) > _productImageBudget)
        {
            _productImages.Clear();
            Interlocked.Exchange(ref _productImageBytes, 0L);
            wLogger.log("[Product] Cleared the product image cache. (over budget)");
        }
        return _productImages.GetOrAdd(
            $"{_id}_{revision}",
            _ => Task.Run(() =>
            {
                var data = ProductImageStore.read(_id, revision);
                if (data != null)
                    Interlocked.Add(ref _productImageBytes, data.Length);
                return data;
            }));
    }


    /// <summary>
    /// Writes request id, result and revision, then, only for Ok with image data, a split flag of
    /// false and the image bytes. Without a token it does a plain send. With a token, the slot is
    /// released here when sendTracked reports failure or an exception is thrown.
    /// </summary>
    static void sendProductImageResponse(string id0, string id1, uint requestId, Lanrenor.ClientProductImageResult result, long revision, byte[]? image, uint token)
    {
        try
        {
            using var packet = new wPacket2(sign, (byte)1, (byte)ClientCommand.RES__PRODUCT_IMAGE);
            if (image != null)
                packet.reserve(image.Length + 64);
            packet.write(requestId);
            packet.write((byte)result);
            packet.write(revision);
            if (result == Lanrenor.ClientProductImageResult.Ok && image != null)
            {
                packet.write(false);   // split
                packet.writeBytes(image);
            }
            if (token == 0)
                send(id0, id1, packet.getSpan());
            else if (!sendTracked(id0, id1, packet.getSpan(), token))
                releaseSlot(token);
        }
        catch (Exception ex)
        {
            if (token != 0)
                releaseSlot(token);
            wLogger.log(ex, "[Product] Failed to send the product image response.");
        }
    }


    /// <summary>
    /// Needs a session token that resolves to an account and a known seat with an id. It then loads
    /// the product list and, only when the list loaded, the remaining-stock map.
    /// </summary>
    static async void onReceivedClientProductList(string id0, string id1, wPacket2 recvPacket)
    {
        if (!recvPacket.read(out uint requestId)) return;
        var hasSessionToken = recvPacket.readString(out string sessionToken);

        var result = Lanrenor.ClientProductListResult.DbError;
        ProductService.ProductList? list = null;
        Dictionary<string, long>? remainMap = null;
        try
        {
            if (string.IsNullOrEmpty(hasSessionToken ? ClientSession.getAccountId(sessionToken) : null))
                result = Lanrenor.ClientProductListResult.Forbidden;
            else
            {
                var client = getClient(id1);
                if (client == null || string.IsNullOrEmpty(client._id))
                    result = Lanrenor.ClientProductListResult.SeatNotFound;
                else
                {
                    list = await ProductService.getListAsync();
                    if (list != null)
                        remainMap = await ProductService.getRemainMapAsync();
                    // A null list is reported as DbError even when no exception was thrown.
                    result = list == null ? Lanrenor.ClientProductListResult.DbError : Lanrenor.ClientProductListResult.Ok;
                }
            }
        }
        catch (Exception ex)
        {
            wLogger.log(ex, "[Product] Failed to handle a product list request.");
            result = Lanrenor.ClientProductListResult.DbError;
            list = null;
            remainMap = null;
        }

        try { sendProductListResponse(id0, id1, requestId, result, list, remainMap); }
        catch (Exception ex) { wLogger.log(ex, "[Product] Failed to send the product list response."); }
    }


}
