/*
 * Starts and stops this counter's relay connection and HTTP share, keeps an in-memory map of the
 * counter's clients, and answers request packets from clients and managers. Each receive handler
 * reads its fields in a fixed order, drops the packet with no reply if any read fails, awaits a
 * service call, and writes a reply packet that echoes the request id under its own reply code.
 * Signed log and update requests follow the same chain: check the signature, check the ticket
 * state, match counter and store ids, record the nonce, and then either send a rejection or hand
 * the work off. Handlers only see traffic after initialize has called start and registered the
 * receive and sent callbacks, and restart does nothing until a start has succeeded.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text;
using Lanrenor;
using BelvoVex.Models;
using BelvoVex.Utils;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using norveRio;

namespace BelvoVex;

public static partial class Prirafen
{
    /// <summary>
    /// Set by initialize from buildUpdateHosts and reset to an empty string by deinitialize, so it
    /// is empty whenever the share is not running.
    /// </summary>
    public static string updateHosts { get { return _updateHosts; } }

    /// <summary>
    /// Raised after refreshClientCache has swapped in the new map, on whatever thread ran the
    /// refresh, so handlers should not assume the UI thread.
    /// </summary>
    public static event Action? clientCacheRefreshed;

    /// <summary>
    /// Returns null for a null or empty id and for an unknown one. The lookup is case-insensitive
    /// because both this lookup and refreshClientCache upper-case ids with the invariant culture.
    /// </summary>
    public static ClientLocal? getClient(string clientId)
    {
        if (string.IsNullOrEmpty(clientId))
            return null;
        ClientLocal? value;
        if (_clientMap.TryGetValue(clientId.ToUpperInvariant(), out value) == false)
            return null;
        return value;
    }

    /// <summary>
    /// Returns a new list on each call. refreshClientCache replaces the map instead of changing it,
    /// so a list taken earlier keeps the old clients.
    /// </summary>
    public static List<ClientLocal> getClients()
    {
        return _clientMap.Values.ToList();
    }

    public static IReadOnlyList<long> getChargeUnits()
    {
        return _store.chargeUnits;
    }

    public static long getClientMaxCharge()
    {
        return _store.clientMaxCharge;
    }

    public static IReadOnlyList<int> getCounterVoices()
    {
        return _store.counterVoices;
    }

    public static IReadOnlyList<PayMethod> getClientPayMethods()
    {
        // Each stored number is cast to PayMethod, and a new list is built on every call. C# enum
        // casts do not validate, so a number with no named member comes through as that raw value.
        return _store.clientPayMethods.Select(i => (PayMethod)i).ToList();
    }

    public static int getPauseMinutes()
    {
        return _store.pauseMinutes;
    }

    public static int getChargeWaitMinutes()
    {
        return _store.chargeWaitMinutes;
    }

    /// <summary>
    /// Looks up the open session by client id and returns NotFound if there is none or if a given
    /// sessionId does not match. It returns Forbidden if the token's subject or staff flag differs.
    /// Otherwise it closes the session as a user logout and settles it. Ok always comes with a
    /// session, so the caller can go on to power off the client.
    /// </summary>
    private static async Task<(SessionEndResult result, Session? session)> endSessionAsync(string clientId, string sessionToken, string sessionId)
    {
        Session? session = SessionCache.getByClientId(clientId);
        if (session == null)
            return (SessionEndResult.NotFound, null);
        // Verify that the request is ending the session it saw. A departure by seat number alone is not
        // verified, so a late departure for a session that already ended would close the next occupant's
        // session (through a stale cache in another thread or through a race between two requests).
        if (string.IsNullOrEmpty(sessionId) == false && sessionId != session._id)
            return (SessionEndResult.NotFound, null);
        // Verify the token's subject before closing, so one account cannot end another account's session.
        (string sessionSubjectId, bool sessionIsStaff) = ClientSession.getSubject(sessionToken);
        if (string.IsNullOrEmpty(sessionSubjectId) || sessionIsStaff != session.isStaff() || sessionSubjectId != session.getSubjectId())
        {
            wLogger.log($"[Session] Rejected an end request from another account. (seat={session.seatNumber})");
            return (SessionEndResult.Forbidden, null);
        }
        Session? closed = await SessionService.closeAsync(session, CloseReason.UserLogout, DateTime.UtcNow);
        if (closed == null)
            return (SessionEndResult.Ok, session);  // Closed by another path in the meantime. Finish powering off the client.
        // Settlement runs only on the session that this call's close returned, not on the cached
        // instance.
        await SessionService.settleAsync(closed);
        return (SessionEndResult.Ok, closed);
    }

    /// <summary>
    /// A missing account and a failed read both give (0, 0), so callers cannot tell a zero balance
    /// from an error. Failures are logged rather than thrown.
    /// </summary>
    private static async Task<(long balance, long balanceBonus)> getBalanceAsync(string accountId)
    {
        try
        {
            ClientAccount? account = await ClientAccount.getById(accountId);
            return (account?.walletMain ?? 0, account?.walletBonus ?? 0);
        }
        catch (Exception e)
        {
            wLogger.log(e, $"[Session] Failed to read the balance after settling. (accountId={accountId})");
            return (0, 0);
        }
    }

    /// <summary>
    /// Reads request id, login id, password hash, name, phone and claim in that order. The signup
    /// is written to the system log only when the result is Ok, but a reply with reply code 9 is
    /// sent for every result.
    /// </summary>
    private static async void onReceivedClientSignup(string id0, string id1, wPacket2 recvPacket)
    {
        uint requestId;
        if (recvPacket.read(out requestId) == false)
            return;
        string loginId;
        if (recvPacket.readString(out loginId) == false)
            return;
        string pwHash;
        if (recvPacket.readString(out pwHash) == false)
            return;
        string name;
        if (recvPacket.readString(out name) == false)
            return;
        string phone;
        if (recvPacket.readString(out phone) == false)
            return;
        string claim;
        if (recvPacket.readString(out claim) == false)
            return;

        ClientAccountService.SignupResult result = await ClientAccountService.signupAsync(
            loginId,
            pwHash,
            name,
            phone,
            claim);
        if (result.result == ClientAccountResult.Ok)
            SystemLog.write(SystemLogAction.MemberSignup, loginId, null, null, null, result.account?._id);

        using wPacket2 sendPacket = new wPacket2(sign, 1, 9);
        sendPacket.write(requestId);
        sendPacket.write((byte)result.result);
        // The unified-issued flag is written even when signup failed, so the client must read it
        // according to the result byte.
        sendPacket.write(result.unifiedIssued);
        send(id0, id1, sendPacket.getSpan());
    }

    /// <summary>
    /// The result starts as DbError, so a thrown cancel still gets a reply carrying DbError.
    /// getClient may return null here, and that null is passed straight to the cancel call.
    /// </summary>
    private static async void onReceivedClientTeamCancel(string id0, string id1, wPacket2 recvPacket)
    {
        uint requestId;
        if (recvPacket.read(out requestId) == false)
            return;
        ClientTeamCancelResult cancelResult = ClientTeamCancelResult.DbError;
        try
        {
            cancelResult = await SeatTeam.cancelArrivalAsync(getClient(id1));
        }
        catch (Exception e)
        {
            wLogger.log(e, "[SeatTeam] Failed to handle a team login cancel.");
        }
        // The send is in its own try, so a send failure is only logged and cannot be mistaken for
        // a failure of the cancel itself.
        try
        {
            using wPacket2 sendPacket = new wPacket2(sign, 1, 51);
            sendPacket.write(requestId);
            sendPacket.write((byte)cancelResult);
            send(id0, id1, sendPacket.getSpan());
        }
        catch (Exception e)
        {
            wLogger.log(e, "[SeatTeam] Failed to send the team login cancel response.");
        }
    }

    private static async void onReceivedClientUnifiedAccountCheckId(string id0, string id1, wPacket2 recvPacket)
    {
        uint requestId;
        if (recvPacket.read(out requestId) == false)
            return;
        string loginId;
        if (recvPacket.readString(out loginId) == false)
            return;
        // The login id is trimmed before the lookup, so surrounding spaces typed by the user do
        // not change the result. Only the result byte is returned, with reply code 13.
        UnifiedAccount.Result lookupResult = await UnifiedAccount.checkIdAsync(loginId.Trim());

        using wPacket2 sendPacket = new wPacket2(sign, 1, 13);
        sendPacket.write(requestId);
        sendPacket.write((byte)lookupResult.result);
        send(id0, id1, sendPacket.getSpan());
    }

    /// <summary>
    /// Reads request id, mode byte, session token, login id and password hash in that order, and
    /// replies with reply code 15 carrying the result and a detail string.
    /// </summary>
    private static async void onReceivedClientUnifiedAccountLink(string id0, string id1, wPacket2 recvPacket)
    {
        uint requestId;
        if (recvPacket.read(out requestId) == false)
            return;
        byte rawMode;
        if (recvPacket.read(out rawMode) == false)
            return;
        string sessionToken;
        if (recvPacket.readString(out sessionToken) == false)
            return;
        string loginId;
        if (recvPacket.readString(out loginId) == false)
            return;
        string pwHash;
        if (recvPacket.readString(out pwHash) == false)
            return;

        (ClientAccountResult actionResult, string detail) = await linkUnifiedAccount((ClientUnifiedAccountLinkMode)rawMode, sessionToken, loginId, pwHash);
        using wPacket2 sendPacket = new wPacket2(sign, 1, 15);
        sendPacket.write(requestId);
        sendPacket.write((byte)actionResult);
        sendPacket.writeString(detail);
        send(id0, id1, sendPacket.getSpan());
    }

    /// <summary>
    /// Checks run in a fixed order: the token must resolve to an account id, the database must be
    /// ready, and the account must load and exist. Only then does the service link it. Every early
    /// exit returns an empty detail string.
    /// </summary>
    private static async Task<(ClientAccountResult result, string detail)> linkUnifiedAccount(ClientUnifiedAccountLinkMode mode, string sessionToken, string loginId, string pwHash)
    {
        string accountId = ClientSession.getAccountId(sessionToken);
        if (string.IsNullOrEmpty(accountId))
            return (ClientAccountResult.NoSuchAccount, "");
        if (Global.isDbReady == false)
            return (ClientAccountResult.DbError, "");
        ClientAccount? account;
        try
        {
            account = await ClientAccount.getById(accountId);
        }
        catch (Exception e)
        {
            wLogger.log(e, "[Client] Failed to load an account for a unified link.");
            return (ClientAccountResult.DbError, "");
        }
        if (account == null)
            return (ClientAccountResult.NoSuchAccount, "");
        return await ClientAccountService.linkUnifiedAsync(account, mode, loginId, pwHash);
    }

    /// <summary>
    /// Builds the unlock key from a password hash and the store id. The hash is the admin account's
    /// when the store says to use admin, or when there is no store at all; otherwise it is the
    /// store's own unlock hash. The last input and key are cached, so for store "S1" with hash
    /// "abc" the source is "S1|abc", and a later call with the same pair returns the cached key
    /// without rebuilding it.
    /// </summary>
    private static async Task<string> buildClientUnlockKey(StoreLocal? store, string storeId)
    {
        string? pwHash;
        try
        {
            bool useAdmin = store?.getClientUnlockUseAdmin() ?? true;
            pwHash = useAdmin
                ? (await Account.getById("admin"))?.pw
                : store?.clientUnlockPwHash;
            string source = $"{storeId}|{pwHash}";
            if (source == _unlockKeySource)
                return _unlockKey;
            // The cache fields are updated only after create returns. If create throws, the
            // previous source and key stay in place and the catch returns the old key.
            string key = await Task.Run(() => UnlockCredential.create(pwHash, storeId));
            _unlockKeySource = source;
            _unlockKey = key;
            wLogger.log($"[Prirafen] Client unlock key rebuilt. (useAdmin={useAdmin}, hasKey={key.Length > 0})");
            return key;
        }
        catch (Exception e)
        {
            wLogger.log(e, "[Prirafen] Failed to build the client unlock key.");
            return _unlockKey;
        }
    }

    // Client unlock open. Throttled per client to one request every 3 seconds.
    private static async void onReceivedClientUnlockOpen(string id0, string id1, wPacket2 recvPacket)
    {
        uint requestId;
        if (recvPacket.read(out requestId) == false)
            return;
        ClientUnlockOpenResult result = ClientUnlockOpenResult.DbError;
        try
        {
            // The throttle key includes the client id, so one client's requests never throttle
            // another client's.
            if (wCommon.isTimedout("UnlockOpen:" + id1, 3000) == false)
            {
                result = ClientUnlockOpenResult.Throttled;
            }
            else
            {
                result = await SessionService.startUnlockAsync(id1);
            }
        }
        catch (Exception e)
        {
            wLogger.log(e, "[Client] Failed to handle an unlock-open request.");
            result = ClientUnlockOpenResult.DbError;
        }
        // The reply with reply code 39 is sent even when the request was throttled or failed, so
        // the client always learns the outcome.
        try
        {
            using wPacket2 sendPacket = new wPacket2(sign, 1, 39);
            sendPacket.write(requestId);
            sendPacket.write((byte)result);
            send(id0, id1, sendPacket.getSpan());
        }
        catch (Exception e)
        {
            wLogger.log(e, "[Client] Failed to send the unlock-open response.");
        }
    }

    /// <summary>
    /// Handles a signed manager request to list or read this counter's log files. Signature
    /// failures and replays get no reply. Expired, otherwise invalid and wrong-counter tickets get
    /// a rejection with reply code 55. Only a request that passes every check is read, on a
    /// background task.
    /// </summary>
    private static void onReceivedCounterLog(string id0, string id1, wPacket2 recvPacket)
    {
        if (recvPacket.read(out uint requestId) == false)
            return;
        if (recvPacket.readBytes(out byte[] packetBytes, 2048) == false)
            return;
        if (recvPacket.readBytes(out byte[] signature, 64) == false)
            return;
        try
        {
            long nowMs = CounterLog.nowMs();
            RemoteSupportVerify verify = CounterLog.tryVerify(packetBytes, signature, nowMs, out CounterLogTicket? ticket);
            // Verification failure means a packet header bit error or deliberate abuse, so do not respond.
            if (verify == RemoteSupportVerify.BadSignature)
            {
                logCounterLogReject("signature");
                return;
            }
            // None means no check has failed yet. The nonce is recorded only after the counter and
            // store ids match, so a ticket meant for another counter does not use up its nonce
            // here.
            CounterLogResult result = CounterLogResult.None;
            if (verify != RemoteSupportVerify.Ok || ticket == null)
                result = verify == RemoteSupportVerify.Expired ? CounterLogResult.TicketExpired : CounterLogResult.Rejected;
            else if (sameId(ticket.counterId, Global.settings.counterId) == false
                  || sameId(ticket.storeId, Global.currentCounter?._storeId ?? Global.settings.storeId) == false)
                result = CounterLogResult.WrongCounter;
            else if (_counterLogNonces.tryAdd(ticket.nonce, ticket.expiresAtMs, nowMs) == false)
            {
                // Replay is not answered, same as an invalid signature (the attacker already holds a valid request for that nonce anyway).
                logCounterLogReject("replayed");
                return;
            }
            if (result != CounterLogResult.None)
            {
                logCounterLogReject(result.ToString());
                sendCounterLogResponse(id0, id1, requestId, new CounterLogBody(result, [], false, false));
                return;
            }
            // The ticket cannot be null here, because the first branch turns a null ticket into a
            // result. It is copied into a local for the closure, and Task.Run keeps the file
            // reading out of the receive callback.
            CounterLogTicket readTicket = ticket!;
            _ = Task.Run(() => handleCounterLogAsync(id0, id1, requestId, readTicket));
        }
        catch (Exception e)
        {
            wLogger.log(e, "[CounterLog] Failed to handle a log request.");
            sendCounterLogResponse(id0, id1, requestId, new CounterLogBody(CounterLogResult.Internal, [], false, false));
        }
    }

    /// <summary>
    /// A semaphore limits concurrent log reads, and a request that waits 5 seconds without entering
    /// gets Busy. Only the action "list" returns the list; any other action reads the named file.
    /// Only "content" reads are written to the log, and Release runs only when the wait succeeded.
    /// </summary>
    private static async Task handleCounterLogAsync(string id0, string id1, uint requestId, CounterLogTicket ticket)
    {
        bool entered = false;
        try
        {
            entered = await _counterLogGate.WaitAsync(5_000);
            if (entered == false)
            {
                sendCounterLogResponse(id0, id1, requestId, new CounterLogBody(CounterLogResult.Busy, [], false, false));
                return;
            }
            CounterLogBody body = ticket.action == "list"
                ? readCounterLogList()
                : readCounterLogContent(ticket.fileName);
            sendCounterLogResponse(id0, id1, requestId, body);
            if (ticket.action == "content")
                wLogger.log($"[CounterLog] Sent a log file to a manager. (file={ticket.fileName}, manager={ticket.managerId}, result={body.result}, bytes={body.bytes.Length}, truncated={body.isTruncated})");
        }
        catch (Exception e)
        {
            wLogger.log(e, $"[CounterLog] Failed to read a log. (action={ticket.action}, file={ticket.fileName})");
            sendCounterLogResponse(id0, id1, requestId, new CounterLogBody(CounterLogResult.Internal, [], false, false));
        }
        finally
        {
            if (entered)
                _counterLogGate.Release();
        }
    }

    private static DirectoryInfo getCounterLogDirectory()
    {
        return new DirectoryInfo(Path.Combine(wCommon.baseDirectory, "_logs"));
    }

    /// <summary>
    /// Lists at most the 1000 most recently written *.log files, newest first, as name and size. If
    /// the directory is missing, the empty list is serialized. The JSON is sent compressed or raw,
    /// whichever is smaller.
    /// </summary>
    private static CounterLogBody readCounterLogList()
    {
        DirectoryInfo directory = getCounterLogDirectory();
        List<CounterLogFile> counterLogFiles = new List<CounterLogFile>();
        if (directory.Exists)
        {
            counterLogFiles.AddRange(directory
                .EnumerateFiles("*.log")
                .OrderByDescending(i => i.LastWriteTimeUtc)
                .Take(1000)
                .Select(i => new CounterLogFile { name = i.Name, size = i.Length }));
        }
        byte[] raw = Encoding.UTF8.GetBytes(wJson.serialize(counterLogFiles) ?? throw new InvalidOperationException("Failed to serialize the log list."));
        return packCounterLogBody(raw, wCommon.compressGZip(raw), false);
    }

    /// <summary>
    /// Picks the file by comparing the requested name, ignoring case, with names actually
    /// enumerated in the log directory, so only a listed *.log file can be opened. FileShare
    /// ReadWrite and Delete let the logger keep writing while the file is read.
    /// </summary>
    private static CounterLogBody readCounterLogContent(string fileName)
    {
        DirectoryInfo directory = getCounterLogDirectory();
        FileInfo? fileInfo = directory.Exists
            ? directory.EnumerateFiles("*.log").FirstOrDefault(i => string.Equals(i.Name, fileName, StringComparison.OrdinalIgnoreCase))
            : null;
        if (fileInfo == null)
            return new CounterLogBody(CounterLogResult.NotFound, [], false, false);
        byte[] buffer;
        int count;
        bool isTruncated;
        try
        {
            using FileStream fileStream = new FileStream(fileInfo.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // Reads at most the last 4 MB. A 10 MB file seeks to 6 MB and is marked truncated,
            // while a 1 MB file is read whole from offset 0.
            int defaultCount = (int)Math.Min(fileStream.Length, 4 * 1024 * 1024);
            isTruncated = fileStream.Length > defaultCount;
            fileStream.Seek(fileStream.Length - defaultCount, SeekOrigin.Begin);
            buffer = new byte[defaultCount];
            // With throwOnEndOfStream false, count can come out smaller than defaultCount if the
            // file shrank after its length was read, and every later span uses count rather than
            // the buffer length.
            count = fileStream.ReadAtLeast(buffer, defaultCount, false);
        }
        catch (FileNotFoundException)
        {
            // The file may have been deleted between listing and opening it.
            return new CounterLogBody(CounterLogResult.NotFound, [], false, false);
        }
        int position;
        if (isTruncated)
        {
            // After a seek the first byte may sit in the middle of a line or a multibyte
            // character, so the text starts at the next whole line.
            position = findCounterLogTextStart(buffer, 0, count);
        }
        else
        {
            // The whole file was read, so skip a leading UTF-8 BOM.
            position = count >= 3 && buffer[0] == 0xEF && buffer[1] == 0xBB && buffer[2] == 0xBF ? 3 : 0;
        }
        byte[] compressed = wCommon.compressGZip(buffer.AsSpan(position, count - position));
        // Keep halving the text until the compressed body fits in 1 MB.
        while (compressed.Length > 1024 * 1024)
        {
            position = findCounterLogTextStart(buffer, position + (count - position) / 2, count);
            isTruncated = true;
            compressed = wCommon.compressGZip(buffer.AsSpan(position, count - position));
        }
        // The uncompressed span is copied out so packCounterLogBody can compare it with the
        // compressed size.
        return packCounterLogBody(buffer.AsSpan(position, count - position).ToArray(), compressed, isTruncated);
    }

    /// <summary>
    /// Returns the index just past the first newline in [from, end) when that index is still before
    /// end. For "ab\ncd" with from 0 and end 5 this gives 3. Otherwise it steps past UTF-8
    /// continuation bytes and can return end.
    /// </summary>
    private static int findCounterLogTextStart(byte[] buffer, int from, int end)
    {
        // Start after the next line break so the text begins on a whole line.
        int separator = Array.IndexOf(buffer, (byte)'\n', from, end - from);
        if (separator >= 0 && separator + 1 < end)
            return separator + 1;
        // If the rest is a single long line, cut on a UTF-8 character boundary (10xxxxxx is a continuation byte).
        while (from < end && (buffer[from] & 0b1100_0000) == 0b1000_0000)
            from ++;
        return from;
    }

    /// <summary>
    /// The raw bytes are sent when compression does not shrink them, ties included, and the
    /// isCompressed flag tells the receiver which form arrived.
    /// </summary>
    private static CounterLogBody packCounterLogBody(byte[] raw, byte[] compressed, bool isTruncated)
    {
        if (compressed.Length >= raw.Length)
            return new CounterLogBody(CounterLogResult.Ok, raw, false, isTruncated);
        return new CounterLogBody(CounterLogResult.Ok, compressed, true, isTruncated);
    }

    /// <summary>
    /// Reply code 55 carries, in order, the request id, the result byte, the truncated flag, the
    /// compressed flag and the body bytes. Send failures are logged and not rethrown, because this
    /// also runs inside catch blocks.
    /// </summary>
    private static void sendCounterLogResponse(string id0, string id1, uint requestId, CounterLogBody body)
    {
        try
        {
            using wPacket2 sendPacket = new wPacket2(sign, 1, 55);
            sendPacket.write(requestId);
            sendPacket.write((byte)body.result);
            sendPacket.write(body.isTruncated);
            sendPacket.write(body.isCompressed);
            sendPacket.writeBytes(body.bytes);
            send(id0, id1, sendPacket.getSpan());
        }
        catch (Exception e)
        {
            wLogger.log(e, "[CounterLog] Failed to send a log response.");
        }
    }

    /// <summary>
    /// Logs rejected requests at most once per minute, with the count since the last log.
    /// </summary>
    private static void logCounterLogReject(string reason)
    {
        // The count includes this rejection. Calls inside the one-minute window only add to it,
        // and the log call that follows reports the total and resets it.
        int count = Interlocked.Increment(ref _counterLogRejects);
        if (wCommon.isTimedout("CounterLog:Reject", 60_000) == false)
            return;
        Interlocked.Exchange(ref _counterLogRejects, 0);
        wLogger.log($"[CounterLog] Rejected log requests. (count={count}, last={reason})");
    }

    /// <summary>
    /// Uses the same verification chain as the log handler, with its own nonce store and reject
    /// counter. On success this method sends no reply itself; RemoteUpdateJob.begin receives the
    /// ids and request id that a later reply needs.
    /// </summary>
    private static void onReceivedCounterUpdate(string id0, string id1, wPacket2 recvPacket)
    {
        if (recvPacket.read(out uint requestId) == false)
            return;
        if (recvPacket.readBytes(out byte[] packetBytes, 2048) == false)
            return;
        if (recvPacket.readBytes(out byte[] signature, 64) == false)
            return;

        try
        {
            long nowMs = CounterUpdate.nowMs();
            RemoteSupportVerify verify = CounterUpdate.tryVerify(packetBytes, signature, nowMs, out CounterUpdateTicket? ticket);
            // Verification failure means a packet header bit error or deliberate abuse, so do not respond.
            if (verify == RemoteSupportVerify.BadSignature)
            {
                logCounterUpdateReject("signature");
                return;
            }
            CounterUpdateResult result = CounterUpdateResult.None;
            if (verify != RemoteSupportVerify.Ok || ticket == null)
                result = verify == RemoteSupportVerify.Expired ? CounterUpdateResult.TicketExpired : CounterUpdateResult.Rejected;
            else if (sameId(ticket.counterId, Global.settings.counterId) == false
                  || sameId(ticket.storeId, Global.currentCounter?._storeId ?? Global.settings.storeId) == false)
                result = CounterUpdateResult.WrongCounter;
            else if (_counterUpdateNonces.tryAdd(ticket.nonce, ticket.expiresAtMs, nowMs) == false)
            {
                logCounterUpdateReject("replayed");
                return;
            }
            if (result != CounterUpdateResult.None)
            {
                logCounterUpdateReject(result.ToString());
                sendCounterUpdateResponse(id0, id1, requestId, result, 0, 0, "");
                return;
            }
            RemoteUpdateJob.begin(id0, id1, requestId, ticket!);
        }
        catch (Exception e)
        {
            wLogger.log(e, "[Update] Failed to handle a remote update request.");
            sendCounterUpdateResponse(id0, id1, requestId, CounterUpdateResult.Internal, 0, 0, "");
        }
    }

    /// <summary>
    /// Public so the update job can report progress and results. Reply code 47 carries the request
    /// id, result byte, file count, byte count and detail string.
    /// </summary>
    public static void sendCounterUpdateResponse(string id0, string id1, uint requestId, CounterUpdateResult result, int fileCount = 0, long bytes = 0, string detail = "")
    {
        try
        {
            using wPacket2 sendPacket = new wPacket2(sign, 1, 47);
            sendPacket.write(requestId);
            sendPacket.write((byte)result);
            sendPacket.write(fileCount);
            sendPacket.write(bytes);
            sendPacket.writeString(detail);
            send(id0, id1, sendPacket.getSpan());
        }
        catch (Exception e)
        {
            wLogger.log(e, "[Update] Failed to send a remote update response.");
        }
    }

    private static void logCounterUpdateReject(string reason)
    {
        // Works like logCounterLogReject, but with its own counter and throttle key, so rejections
        // of one kind do not hide the other kind.
        int count = Interlocked.Increment(ref _counterUpdateRejects);
        if (wCommon.isTimedout("CounterUpdate:Reject", 60_000) == false)
            return;
        Interlocked.Exchange(ref _counterUpdateRejects, 0);
        wLogger.log($"[Update] Rejected remote update requests. (count={count}, last={reason})");
    }

    /// <summary>
    /// Holds the millisecond timer value taken when initialize succeeded, and 0 while stopped.
    /// </summary>
    public static long startedTimer { get; private set; } = 0;

    /// <summary>
    /// Does nothing when already started. It also returns early, leaving the service stopped, when
    /// there is no counter cache, counter id or store id, so a later call can try again. On success
    /// it starts the relay on port 2154, registers the callbacks, serves the client folder over
    /// HTTP on port 2155 and calls refreshClientCacheAsync last.
    /// </summary>
    public static void initialize()
    {
        if (_started)
            return;

        CounterLocal? counter = Global.currentCounter;
        string counterId = Global.settings.counterId;
        if (counter == null || string.IsNullOrEmpty(counterId))
        {
            wLogger.log("[Prirafen] Skipped initialize. (no counter cache or counterId)");
            return;
        }

        // Prefer the storeId of the counter document and fall back to the stored settings.
        string storeId = string.IsNullOrEmpty(counter._storeId)
            ? Global.settings.storeId
            : counter._storeId;
        if (string.IsNullOrEmpty(storeId))
        {
            wLogger.log("[Prirafen] Skipped initialize. (no storeId)");
            return;
        }

        // Bind only to the configured addresses; an empty string binds to all of them.
        string bindIps;
        List<long>? bindIpSet = counter.bindIpSet;
        if (bindIpSet != null && bindIpSet.Count > 0)
            bindIps = string.Join(";", bindIpSet.Select(ipLongToString));
        else
            bindIps = "";

        start(
            storeId,
            counterId,
            "relay.example;2.relay.example;3.relay.example;4.relay.example;5.relay.example",
            2154,
            true,
            true,
            bindIps);
        setOnReceivedData(_onReceivedData);
        setOnSent(_onSent);
        // The flag is set only after start and the callback registration, so an early return above
        // never leaves the service marked as running.
        _started = true;
        startedTimer = wCommon.getTimerMsLong();
        wLogger.log($"[Prirafen] Started. (storeId={storeId}, counterId={counterId}, relay=relay.example;2.relay.example;3.relay.example;4.relay.example;5.relay.example:2154, bindIps={bindIps})");
        setOnHttpShareLog(_onHttpShareLog);
        startHttpShare(2155, Path.Combine(AppContext.BaseDirectory, "LanrenorClient"), "LanrenorClient", "LanrenorClient.exe", "LanrenorClient.exe", false);
        _updateHosts = buildUpdateHosts(counter);
        wLogger.log($"[Update] Share started. (port=2155, hosts={_updateHosts})");

        refreshClientCacheAsync();
    }

    /// <summary>
    /// The flag and timer are cleared before the relay and share are stopped. The hosts string is
    /// emptied too, so updateHosts does not advertise a share that is down.
    /// </summary>
    public static void deinitialize()
    {
        if (_started == false)
            return;

        _started = false;
        startedTimer = 0;
        stop();
        stopHttpShare();
        _updateHosts = "";
        wLogger.log("[Prirafen] Stopped.");
    }

    /// <summary>
    /// Does nothing when stopped. If initialize skips on the way back up, for example because the
    /// counter cache is gone, the service stays stopped after the restart.
    /// </summary>
    public static void restart()
    {
        if (_started == false)
            return;

        wLogger.log("[Prirafen] Restarting.");
        deinitialize();
        initialize();
    }

    // Share hosts of this counter as a ";" separated list of host:port. Uses the counter's bindIpSet if configured,
    // otherwise the local IPv4 address.
    private static string buildUpdateHosts(CounterLocal counter)
    {
        List<string> hosts;
        List<long>? bindIpSet = counter.bindIpSet;
        if (bindIpSet != null && bindIpSet.Count > 0)
        {
            hosts = bindIpSet.Select(ipLongToString).ToList();
        }
        else
        {
            hosts = new List<string>();
            IPAddress? addr = Ip.getLocalIpv4();
            if (addr != null)
                hosts.Add(addr.ToString());
        }
        return string.Join(";", hosts.Select(i => $"{i}:2155"));
    }

    /// <summary>
    /// Converts a 32-bit address in network byte order (most significant byte first) to dotted decimal.
    /// </summary>
    private static string ipLongToString(long v)
    {
        long v1 = (v >> 24) & 0xff;
        long v2 = (v >> 16) & 0xff;
        long v3 = (v >> 8) & 0xff;
        long v4 = v & 0xff;
        return $"{v1}.{v2}.{v3}.{v4}";
    }

    private static string ipLongToHex(long v)
    {
        // Casting to uint keeps the low 32 bits, and X8 pads to eight upper-case hex digits, so
        // 0xC0A80101 gives "C0A80101" and 1 gives "00000001".
        return ((uint)v).ToString("X8");
    }

    /// <summary>
    /// Loads this counter's clients, keys them by upper-cased id, and replaces _clientMap with the
    /// new dictionary in a single assignment, so readers see either the whole old map or the whole
    /// new one. If two ids differ only in case, the later one wins. If the load throws, the old map
    /// stays and the event is not raised.
    /// </summary>
    public static async Task refreshClientCache()
    {
        Stopwatch sw = Stopwatch.StartNew();
        List<ClientLocal> list = await ClientLocal.getByCounterId(Global.settings.counterId);
        Dictionary<string, ClientLocal> dic = [];
        for (int i = 0; i < list.Count; i ++)
        {
            ClientLocal client = list[i];
            string key = client._id.ToUpperInvariant();
            dic[key] = client;
        }
        _clientMap = dic;
        wLogger.log($"[ClientCache] Refreshed clients. (count={dic.Count}, elapsed={sw.ElapsedMilliseconds} ms, counterId={Global.settings.counterId})");
        clientCacheRefreshed?.Invoke();
    }

    /// <summary>
    /// Copies bufferSize bytes from the native pointer into a new managed array before dispatching,
    /// so onReceived works only on managed memory. Any exception is logged here and does not
    /// propagate back into the caller of this callback.
    /// </summary>
    private static void onReceivedData(string id0, string id1, nint buffer, int bufferSize)
    {
        try
        {
            byte[] array = new byte[bufferSize];
            Marshal.Copy(buffer, array, 0, bufferSize);
            onReceived(id0, id1, array);
        }
        catch (Exception e)
        {
            wLogger.log(e, "[Prirafen] Failed to handle received data.");
        }
    }
}
