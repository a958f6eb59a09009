using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Lanrenor;
using norveRio;

namespace ObteRex;

/// <summary>
/// Runs remote support sessions through RustDeskSetup, one at a time.
///
/// A request carries a ticket signed for the store; once it checks out, RustDesk is made
/// ready (the store's own install is borrowed and its settings backed up, or RustDesk is
/// installed and owned) and its ID and a fresh password are sealed for the requesting
/// device. When nobody connects in time, or the connection has ended, RustDesk is put back
/// the way it was: a borrowed install gets its settings back, an owned one is stopped and
/// disabled. What is left over after a restart is put back on the next start.
/// </summary>
internal static class RustDeskGuard
{
    private const int _pollMs = 5_000;
    private const long _unusedMs = 10 * 60_000;   // Ready, but nobody connected
    private const long _idleMs = 3 * 60_000;      // the connection ended and nobody came back
    private const int _prepareLimitMs = 6 * 60_000;
    private const int _noProgress = 255;
    private static readonly byte[] _sealInfo = Encoding.UTF8.GetBytes("LANRENOR remote support");

    public readonly struct Reply
    {
        public CounterServiceRemoteResult result { get; init; }
        public string? jobId { get; init; }
        public RemoteSupportState state { get; init; }
        public RemoteSupportError error { get; init; }
        public int progress { get; init; }
        public string? sealedB64 { get; init; }
        public string? rustDeskId { get; init; }
        public bool borrowed { get; init; }
    }

    private sealed class Job
    {
        public string id = "";
        public RemoteSupportState state = RemoteSupportState.Accepted;
        public RemoteSupportError error;
        public int progress = _noProgress;
        public string? sealedB64;
        public string? rustDeskId;
        public bool borrowed;
        public readonly CancellationTokenSource cancel = new();
        public bool isDone => state is RemoteSupportState.Ready or RemoteSupportState.Failed;
    }

    private sealed class Ticket
    {
        public string? nonce { get; set; }
        public long expiresAtMs { get; set; }
        public string? managerId { get; set; }
        /// <summary>The device's P-256 public key (SubjectPublicKeyInfo, base64) to seal the answer for.</summary>
        public string? sealKey { get; set; }
    }

    /// <summary>The borrowed install's state before we touched it (Config.rustDeskBackup).</summary>
    private sealed class Backup
    {
        public int startType { get; set; }
        public bool wasRunning { get; set; }
    }

    private static readonly object _lock = new();
    private static readonly object _restoreLock = new();
    private static readonly Dictionary<string, long> _nonces = new();
    private static Job? _job;
    private static bool _isSessionOn;
    private static bool _isRestoring;
    private static bool _isStopping;
    private static bool _hasConnected;
    private static long _readyAt;
    private static long _lastConnectedAt;

    /// <summary>RustDesk is set up for a session and not put back yet.</summary>
    public static bool isActive
    {
        get { lock (_lock) return _isSessionOn; }
    }

    /// <summary>A session is being prepared, is live, or is being put back.</summary>
    public static bool isBusy
    {
        get { lock (_lock) return _isSessionOn || _isRestoring || _job is { isDone: false }; }
    }

    public static void run(CancellationToken token)
    {
        if (Config.rustDeskBackup != null
            || (Config.rustDeskOwned && RustDeskSetup.readStartType() is int start && start != Native.SERVICE_DISABLED))
        {
            wLogger.log("[RustDesk] Found RustDesk still set up from before the restart. Putting it back.");
            restore(3, true, CounterServiceRestoreReason.Reboot);
        }

        while (!token.WaitHandle.WaitOne(_pollMs))
        {
            try
            {
                lock (_lock)
                {
                    if (!_isSessionOn) continue;
                }

                long now = Environment.TickCount64;
                if (RustDeskSetup.hasConnection())
                {
                    lock (_lock)
                    {
                        _hasConnected = true;
                        _lastConnectedAt = now;
                    }
                    continue;
                }

                CounterServiceRestoreReason reason = CounterServiceRestoreReason.None;
                lock (_lock)
                {
                    if (!_hasConnected && now - _readyAt > _unusedMs) reason = CounterServiceRestoreReason.Unused;
                    else if (_hasConnected && now - _lastConnectedAt > _idleMs) reason = CounterServiceRestoreReason.Idle;
                }

                if (reason != CounterServiceRestoreReason.None)
                {
                    wLogger.log($"[RustDesk] The remote support session is over. Putting RustDesk back. (reason={reason})");
                    restore(3, true, reason);
                }
            }
            catch (Exception ex)
            {
                wLogger.log(ex, "[RustDesk] Failed to watch the remote support session.");
            }
        }
    }

    /// <summary>Cancels a preparation in progress. What it left is put back on the next start.</summary>
    public static void stop()
    {
        lock (_lock)
        {
            _isStopping = true;
            if (_job is { isDone: false }) _job.cancel.Cancel();
        }
    }

    /// <summary>Checks the ticket and starts preparing. The job id in the reply is what the status is asked with.</summary>
    public static Reply begin(CounterServiceRequest request)
    {
        if (isBusy) return new Reply { result = CounterServiceRemoteResult.Busy };

        RemoteSupportError reason = readTicket(request, Config.counterDir, out Ticket? ticket);
        if (ticket == null) return new Reply { result = CounterServiceRemoteResult.Rejected, error = reason };

        Job job = new() { id = CounterServiceProtocol.newNonce() };
        lock (_lock)
        {
            if (_isSessionOn || _isRestoring || _job is { isDone: false } || _isStopping)
                return new Reply { result = CounterServiceRemoteResult.Busy };
            _job = job;
        }

        wLogger.log($"[RustDesk] Preparing remote support. (job={job.id}, by={ticket.managerId})");
        _ = Task.Run(() => prepare(job, ticket.sealKey!));
        return toReply(job);
    }

    public static Reply query(CounterServiceRequest request)
    {
        lock (_lock)
        {
            if (_job == null || _job.id != request.remoteSupportJobId) return new Reply { result = CounterServiceRemoteResult.Unknown };
            return toReply(_job);
        }
    }

    /// <summary>
    /// Puts RustDesk back: a borrowed install gets its settings, start type and running state
    /// back; an owned one is stopped and disabled. Tries up to <paramref name="tries"/> times.
    /// True when there is nothing of ours left running.
    /// </summary>
    public static bool restore(int tries, bool recordEvent, CounterServiceRestoreReason reason = CounterServiceRestoreReason.None)
    {
        lock (_restoreLock)
        {
            lock (_lock) _isRestoring = true;
            try
            {
                string? backupJson = Config.rustDeskBackup;
                if (backupJson == null && !Config.rustDeskOwned) return true;

                CounterServiceRustDeskMode mode = backupJson != null ? CounterServiceRustDeskMode.Borrowed : CounterServiceRustDeskMode.Owned;
                bool isRestored = false;
                for (int attempt = 1; attempt <= tries && !isRestored; attempt++)
                {
                    try
                    {
                        isRestored = mode == CounterServiceRustDeskMode.Borrowed ? giveBack(backupJson!) : disableOwned();
                    }
                    catch (Exception ex)
                    {
                        wLogger.log(ex, $"[RustDesk] Failed to put RustDesk back. (attempt={attempt})");
                    }

                    if (!isRestored && attempt < tries) Thread.Sleep(2000);
                }

                wLogger.log(isRestored
                    ? $"[RustDesk] Put RustDesk back. (mode={mode}, reason={reason})"
                    : $"[RustDesk] Failed to put RustDesk back. (mode={mode}, reason={reason})");
                if (recordEvent)
                {
                    EventStore.add(new CounterServiceEvent
                    {
                        kind = (int)(isRestored ? CounterServiceEventKind.RustDeskRestored : CounterServiceEventKind.RustDeskRestoreFailed),
                        reason = (int)reason,
                        mode = (int)mode,
                    });
                }

                return isRestored;
            }
            finally
            {
                lock (_lock)
                {
                    _isRestoring = false;
                    _isSessionOn = false;
                }
            }
        }
    }

    private static bool giveBack(string backupJson)
    {
        if (!RustDeskSetup.stop(30_000, CancellationToken.None))
        {
            wLogger.log("[RustDesk] The service did not stop.");
            return false;
        }
        RustDeskSetup.waitServerGone(10_000);

        if (!RustDeskSetup.restoreConfig()) wLogger.log("[RustDesk] There was no backup of the settings to put back.");

        if (wJson.deserialize<Backup>(out var backup, backupJson))
        {
            if (backup.startType > 0 && RustDeskSetup.readStartType() != backup.startType)
            {
                int error = RustDeskSetup.setStartType(backup.startType);
                if (error != 0) wLogger.log($"[RustDesk] Failed to put the start type back. (error={error})");
            }
            if (backup.wasRunning && !RustDeskSetup.start(60_000, CancellationToken.None))
            {
                wLogger.log("[RustDesk] The store's RustDesk did not start again.");
            }
        }

        RustDeskSetup.deleteBackup();
        Config.rustDeskBackup = null;
        return true;
    }

    private static bool disableOwned()
    {
        if (RustDeskSetup.readStartType() is null) return true; // uninstalled meanwhile

        int error = RustDeskSetup.setStartType(Native.SERVICE_DISABLED);
        if (error != 0)
        {
            wLogger.log($"[RustDesk] Failed to disable the service. (error={error})");
            return false;
        }
        return RustDeskSetup.stop(30_000, CancellationToken.None);
    }

    private static void prepare(Job job, string sealKey)
    {
        using CancellationTokenSource limit = CancellationTokenSource.CreateLinkedTokenSource(job.cancel.Token);
        limit.CancelAfter(_prepareLimitMs);
        CancellationToken token = limit.Token;

        try
        {
            string? exe = RustDeskSetup.findExecutable();
            if (exe != null && !RustDeskSetup.isUnderProgramFiles(exe))
            {
                wLogger.log($"[RustDesk] The installed RustDesk is outside Program Files. ({exe})");
                throw new RustDeskSetupException(RemoteSupportError.UnsafeInstallPath);
            }

            bool borrowed = exe != null && !Config.rustDeskOwned;
            lock (_lock) job.borrowed = borrowed;
            if (borrowed && Config.rustDeskBackup == null)
            {
                // Only once: a backup not given back yet holds the store's own settings.
                Backup backup = new() { startType = RustDeskSetup.readStartType() ?? 0, wasRunning = RustDeskSetup.isRunning };
                RustDeskSetup.backupConfig();
                Config.rustDeskBackup = wJson.serialize(backup, false);
            }

            exe ??= RustDeskSetup.installAsync((state, progress) => report(job, state, progress), token).GetAwaiter().GetResult();

            report(job, RemoteSupportState.Configuring, _noProgress);
            if (RustDeskSetup.readStartType() == Native.SERVICE_DISABLED
                && RustDeskSetup.setStartType(Native.SERVICE_AUTO_START) != 0)
            {
                throw new RustDeskSetupException(RemoteSupportError.ServiceFailed);
            }
            if (!RustDeskSetup.start(60_000, token))
            {
                token.ThrowIfCancellationRequested();
                throw new RustDeskSetupException(RemoteSupportError.ServiceFailed);
            }

            string password = newPassword();
            RustDeskSetup.setPassword(exe, password, 15, token);
            RustDeskSetup.applyServer(exe, token);
            RustDeskSetup.disableLanDiscovery(exe);
            RustDeskSetup.removeShortcuts();
            string id = RustDeskSetup.readId(exe, token);
            token.ThrowIfCancellationRequested();

            string sealedB64 = seal(sealKey, id, password);
            lock (_lock)
            {
                job.rustDeskId = id;
                job.sealedB64 = sealedB64;
                job.progress = 100;
                job.state = RemoteSupportState.Ready;
                _isSessionOn = true;
                _hasConnected = false;
                _readyAt = Environment.TickCount64;
            }
            wLogger.log($"[RustDesk] Remote support is ready. (job={job.id}, id={id}, borrowed={borrowed})");
            return;
        }
        catch (RustDeskSetupException ex)
        {
            fail(job, ex.error);
        }
        catch (OperationCanceledException)
        {
            fail(job, RemoteSupportError.Timeout);
            if (job.cancel.IsCancellationRequested) return; // the service is stopping; the next start puts it back
        }
        catch (Exception ex)
        {
            wLogger.log(ex, "[RustDesk] Failed to prepare remote support.");
            fail(job, RemoteSupportError.Internal);
        }

        restore(3, true, CounterServiceRestoreReason.SetupFailed);
    }

    private static void report(Job job, RemoteSupportState state, int progress)
    {
        lock (_lock)
        {
            job.state = state;
            job.progress = progress;
        }
    }

    private static void fail(Job job, RemoteSupportError error)
    {
        wLogger.log($"[RustDesk] Failed to prepare remote support. (job={job.id}, error={error})");
        lock (_lock)
        {
            job.error = error;
            job.state = RemoteSupportState.Failed;
        }
    }

    private static Reply toReply(Job job)
    {
        lock (_lock)
        {
            return new Reply
            {
                result = CounterServiceRemoteResult.Ok,
                jobId = job.id,
                state = job.state,
                error = job.error,
                progress = job.progress,
                sealedB64 = job.sealedB64,
                rustDeskId = job.rustDeskId,
                borrowed = job.borrowed,
            };
        }
    }

    /// <summary>
    /// The ticket is UTF-8 JSON signed with ECDSA P-256 / SHA-256 (64-byte r||s), checked against the
    /// central server's public key (SubjectPublicKeyInfo, base64) in central.pub in the counter folder,
    /// the one BelvoVex reads. Null ticket with the reason when it is refused.
    /// </summary>
    private static RemoteSupportError readTicket(CounterServiceRequest request, string? counterDir, out Ticket? ticket)
    {
        ticket = null;
        byte[] bytes;
        byte[] signature;
        try
        {
            bytes = Convert.FromBase64String(request.remoteSupportTicket ?? "");
            signature = Convert.FromBase64String(request.remoteSupportSignature ?? "");
        }
        catch (FormatException)
        {
            return RemoteSupportError.Rejected;
        }

        string path = Path.Combine(counterDir ?? "", "central.pub");
        if (string.IsNullOrEmpty(counterDir) || !File.Exists(path))
        {
            wLogger.log($"[RustDesk] The central public key is missing. Tickets are refused. (file={path})");
            return RemoteSupportError.Rejected;
        }

        try
        {
            using ECDsa key = ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(File.ReadAllText(path).Trim()), out _);
            if (!key.VerifyData(bytes, signature, HashAlgorithmName.SHA256))
            {
                wLogger.log("[RustDesk] Refused a ticket with a bad signature.");
                return RemoteSupportError.Rejected;
            }
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException or IOException or UnauthorizedAccessException)
        {
            wLogger.log($"[RustDesk] Could not check the ticket's signature. ({ex.Message})");
            return RemoteSupportError.Rejected;
        }

        Ticket? parsed;
        try { parsed = JsonSerializer.Deserialize<Ticket>(bytes); }
        catch (JsonException) { return RemoteSupportError.Rejected; }
        if (parsed == null || string.IsNullOrEmpty(parsed.nonce) || string.IsNullOrEmpty(parsed.sealKey)) return RemoteSupportError.Rejected;

        long now = CounterServiceProtocol.nowMs();
        if (parsed.expiresAtMs < now) return RemoteSupportError.TicketExpired;

        try
        {
            using ECDiffieHellman device = ECDiffieHellman.Create();
            device.ImportSubjectPublicKeyInfo(Convert.FromBase64String(parsed.sealKey), out _);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException)
        {
            return RemoteSupportError.Rejected;
        }

        lock (_lock)
        {
            foreach (string old in _nonces.Where(pair => pair.Value < now).Select(pair => pair.Key).ToList()) _nonces.Remove(old);
            if (!_nonces.TryAdd(parsed.nonce, parsed.expiresAtMs))
            {
                wLogger.log("[RustDesk] Refused a ticket used before.");
                return RemoteSupportError.Rejected;
            }
        }

        ticket = parsed;
        return RemoteSupportError.None;
    }

    /// <summary>
    /// Seals {"id","password"} for the device: ECDH P-256 with a one-time key, HKDF-SHA256,
    /// AES-256-GCM. Layout: one-time public point (65 bytes, uncompressed) | nonce (12) |
    /// ciphertext | tag (16); the point is also the associated data.
    /// </summary>
    private static string seal(string sealKey, string id, string password)
    {
        using ECDiffieHellman device = ECDiffieHellman.Create();
        device.ImportSubjectPublicKeyInfo(Convert.FromBase64String(sealKey), out _);
        using ECDiffieHellman oneTime = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        byte[] secret = oneTime.DeriveRawSecretAgreement(device.PublicKey);
        byte[] aesKey = HKDF.DeriveKey(HashAlgorithmName.SHA256, secret, 32, salt: null, info: _sealInfo);

        ECParameters parameters = oneTime.ExportParameters(false);
        byte[] point = [0x04, .. parameters.Q.X!, .. parameters.Q.Y!];
        byte[] nonce = RandomNumberGenerator.GetBytes(12);
        byte[] plain = JsonSerializer.SerializeToUtf8Bytes(new { id, password });
        byte[] cipher = new byte[plain.Length];
        byte[] tag = new byte[16];
        using (AesGcm aes = new(aesKey, 16))
        {
            aes.Encrypt(nonce, plain, cipher, tag, point);
        }

        return Convert.ToBase64String([.. point, .. nonce, .. cipher, .. tag]);
    }

    private static string newPassword()
    {
        // No easily confused characters.
        return new string(RandomNumberGenerator.GetItems<char>("abcdefghjkmnpqrstuvwxyzACDEFGHJKLMNPQRSTUVWXYZ23456789", 12));
    }
}
