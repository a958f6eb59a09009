using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Lanrenor;
using norveRio;

namespace ObteRex;

/// <summary>
/// 서비스 자신의 업데이트. 카운터 설치 폴더의 Service\ObteRex\ObteRex.exe 가 지금 것과 다르고,
/// 같은 서명자로 서명돼 있으면 _update 로 옮겨 그 사본이 `apply-update` 로 바꿔 끼운다.
/// 새 판이 건강하다고 표시되기 전에 거듭 죽으면 _previous 의 이전 판으로 되돌리고 그 판을 거부한다.
/// </summary>
internal static class UpdateGuard
{
    public enum StartAction
    {
        Normal,
        /// <summary>다른 판이 넘겨받는다. 이 프로세스는 물러난다.</summary>
        HandedOver,
        /// <summary>이전 판을 되돌려 놓았다. 이 프로세스는 끝나야 한다.</summary>
        RolledBack,
    }

    private const string _exeName = "ObteRex.exe";
    private const string _updateFolder = "_update";
    private const string _previousFolder = "_previous";
    private const string _updateFromName = "UpdateFrom";
    private const int _crashStarts = 3;
    private const long _crashWindowMs = 30L * 60 * 1000;

    private static string? _runningHash;

    public static string version { get; } = readVersion();

    /// <summary>실행 중인 exe 가 있는 폴더.</summary>
    public static string installDirectory => wCommon.baseDirectory;

    /// <summary>판 번호와 실행 중인 exe 의 해시 앞부분. 같은 판 번호의 다른 빌드도 구별된다.</summary>
    public static string runningLabel => $"{version} ({shortHash(runningHash)})";

    private static string? runningHash => _runningHash ??= hashFile(Environment.ProcessPath);

    private static string readVersion()
    {
        var informational = typeof(UpdateGuard).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        return string.IsNullOrEmpty(informational)
            ? typeof(UpdateGuard).Assembly.GetName().Version?.ToString() ?? "0.0.0"
            : informational.Split('+')[0];
    }

    /// <summary>
    /// 서비스가 시작할 때. 끝난 업데이트를 이벤트로 남기고, 거듭 죽는 새 판을 되돌리고,
    /// 카운터 폴더에 다른 판이 있으면 넘겨준다.
    /// </summary>
    public static StartAction onStart()
    {
        tryDelete(Path.Combine(installDirectory, _updateFolder));
        tryDelete(Path.Combine(installDirectory, _exeName + ".rejected"));

        var from = Config.getString(_updateFromName);
        if (from != null)
        {
            Config.setString(_updateFromName, null);
            EventStore.add(new CounterServiceEvent
            {
                kind = (int)CounterServiceEventKind.ServiceUpdated, before = from, after = runningLabel,
                result = (int)CounterServiceUpdateResult.Updated,
            });
            wLogger.log($"[Update] Updated. ({from} -> {runningLabel})");
        }

        if (runningHash != null && runningHash != Config.healthyHash)
        {
            var starts = recordStart(runningHash);
            if (starts >= _crashStarts && rollback())
            {
                return StartAction.RolledBack;
            }
        }

        return tryUpdate("start") ? StartAction.HandedOver : StartAction.Normal;
    }

    /// <summary>이 판이 충분히 오래 돌았다. 다시는 되돌리지 않는다.</summary>
    public static void markHealthy()
    {
        Config.healthyHash = runningHash;
        Config.startHistory = null;
    }

    /// <summary>
    /// 카운터 폴더의 다른 판을 _update 에 옮기고 `apply-update` 를 띄운다. 띄웠으면 true: 서비스는 멈춰야 한다.
    /// </summary>
    public static bool tryUpdate(string trigger)
    {
        var counterDir = Config.counterDir;
        if (string.IsNullOrEmpty(counterDir))
        {
            return false;
        }

        var source = Path.Combine(counterDir, "Service", "ObteRex", _exeName);
        if (!File.Exists(source))
        {
            return false;
        }

        var hash = hashFile(source);
        if (hash == null || hash == runningHash || hash == Config.rejectedHash)
        {
            return false;
        }

        wLogger.log($"[Update] Found another version in the counter folder. (trigger={trigger}, sha256={shortHash(hash)})");
        if (!isSameSigner(source))
        {
            Config.rejectedHash = hash;
            return false;
        }

        try
        {
            var staging = Path.Combine(installDirectory, _updateFolder);
            tryDelete(staging);
            Directory.CreateDirectory(staging);
            var staged = Path.Combine(staging, _exeName);
            File.Copy(source, staged, overwrite: true);

            // 검사한 파일과 옮긴 파일이 같아야 한다.
            if (hashFile(staged) != hash)
            {
                wLogger.log("[Update] The file changed while it was copied. Trying again later.");
                return false;
            }

            Config.setString(_updateFromName, runningLabel);
            var start = new ProcessStartInfo(staged)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = staging,
            };
            start.ArgumentList.Add("apply-update");
            start.ArgumentList.Add("--pid");
            start.ArgumentList.Add(Environment.ProcessId.ToString());
            using var process = Process.Start(start);

            wLogger.log($"[Update] Handing over to the new version. ({runningLabel} -> sha256={shortHash(hash)})");
            return true;
        }
        catch (Exception exception)
        {
            Config.setString(_updateFromName, null);
            wLogger.log(exception, "[Update] Failed to stage the update.");
            return false;
        }
    }

    /// <summary>
    /// `apply-update --pid N`: _update 의 사본이 돈다. 옛 서비스가 끝나길 기다려 exe 를 바꿔 끼우고 서비스를 시작한다.
    /// </summary>
    public static int apply(int pid)
    {
        var target = Path.GetDirectoryName(installDirectory)!;
        var live = Path.Combine(target, _exeName);
        var staged = Environment.ProcessPath!;
        wLogger.log($"[Update] Applying. (from={staged}, to={live}, pid={pid})");

        try
        {
            using var old = Process.GetProcessById(pid);
            if (!old.WaitForExit(60000))
            {
                wLogger.log("[Update] The old service did not exit in time.");
                return Program.exitOther;
            }
        }
        catch (ArgumentException)
        {
            // 이미 끝났다.
        }

        waitForState(wService.ServiceState.Stopped, 30000);

        var isCopied = false;
        for (var attempt = 0; attempt < 10 && !isCopied; attempt++)
        {
            try
            {
                Directory.CreateDirectory(Path.Combine(target, _previousFolder));
                File.Copy(live, Path.Combine(target, _previousFolder, _exeName), overwrite: true);
                File.Copy(staged, live, overwrite: true);
                isCopied = true;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                wLogger.log($"[Update] The file is in use. Retrying. ({exception.Message})");
                Thread.Sleep(1000);
            }
        }

        if (!isCopied)
        {
            Config.setString(_updateFromName, null);
        }
        Config.startHistory = null;

        var error = wService.start(CounterServiceProtocol.serviceName);
        if ((error != 0 && error != Native.ERROR_SERVICE_ALREADY_RUNNING) ||
            !waitForState(wService.ServiceState.Running, 30000))
        {
            wLogger.log($"[Update] Failed to start the service. (error={error}, copied={isCopied})");
            return Program.exitScm;
        }

        wLogger.log(isCopied ? "[Update] Applied and started the service." : "[Update] Failed to replace the file. Started the old version again.");
        return isCopied ? Program.exitOk : Program.exitIo;
    }

    /// <summary>ObteRex 서비스가 state 가 될 때까지 기다린다.</summary>
    public static bool waitForState(wService.ServiceState state, int timeoutMs)
    {
        var watch = Stopwatch.StartNew();
        while (wService.getState(CounterServiceProtocol.serviceName) != state)
        {
            if (watch.ElapsedMilliseconds >= timeoutMs)
            {
                return false;
            }

            Thread.Sleep(250);
        }

        return true;
    }

    /// <summary>
    /// WinVerifyTrust 로 Authenticode 서명을 검사한다. 0 이면 믿을 수 있다.
    /// registryUpdate 이면 통과하지 못한 파일을 rejectedHash 로 남겨 다시 시도하지 않는다.
    /// 폐기 확인은 하지 않는다(인터넷 없이도 같은 답을 내도록).
    /// </summary>
    public static int verifyTrustResult(string path, bool registryUpdate, string logPrefix)
    {
        var pathBuffer = Marshal.StringToHGlobalUni(path);
        var fileBuffer = Marshal.AllocHGlobal(Marshal.SizeOf<Native.WINTRUST_FILE_INFO>());
        try
        {
            var file = new Native.WINTRUST_FILE_INFO
            {
                cbStruct = Marshal.SizeOf<Native.WINTRUST_FILE_INFO>(),
                pcwszFilePath = pathBuffer,
            };
            Marshal.StructureToPtr(file, fileBuffer, false);

            var data = new Native.WINTRUST_DATA
            {
                cbStruct = Marshal.SizeOf<Native.WINTRUST_DATA>(),
                dwUIChoice = Native.WTD_UI_NONE,
                fdwRevocationChecks = Native.WTD_REVOKE_NONE,
                dwUnionChoice = Native.WTD_CHOICE_FILE,
                pFile = fileBuffer,
                dwStateAction = Native.WTD_STATEACTION_VERIFY,
                dwProvFlags = Native.WTD_REVOCATION_CHECK_NONE | Native.WTD_CACHE_ONLY_URL_RETRIEVAL,
            };
            var action = Native.WINTRUST_ACTION_GENERIC_VERIFY_V2;
            var result = Native.WinVerifyTrust(nint.Zero, ref action, ref data);

            data.dwStateAction = Native.WTD_STATEACTION_CLOSE;
            Native.WinVerifyTrust(nint.Zero, ref action, ref data);

            if (result != 0)
            {
                wLogger.log($"{logPrefix} The signature did not verify. (result=0x{result:X8}, file={path})");
                if (registryUpdate)
                {
                    Config.rejectedHash = hashFile(path);
                }
            }

            return result;
        }
        finally
        {
            Marshal.DestroyStructure<Native.WINTRUST_FILE_INFO>(fileBuffer);
            Marshal.FreeHGlobal(fileBuffer);
            Marshal.FreeHGlobal(pathBuffer);
        }
    }

    /// <summary>서명한 인증서의 subject 와 issuer. 서명이 없거나 읽지 못하면 false.</summary>
    public static bool readSigner(string path, out string? subject, out string? issuer)
    {
        subject = null;
        issuer = null;
        try
        {
#pragma warning disable SYSLIB0057
            using var certificate = X509Certificate.CreateFromSignedFile(path);
#pragma warning restore SYSLIB0057
            subject = certificate.Subject;
            issuer = certificate.Issuer;
            return true;
        }
        catch (CryptographicException exception)
        {
            wLogger.log($"[Signer] Failed to read the signer. ({path}: {exception.Message})");
            return false;
        }
    }

    /// <summary>믿을 수 있는 서명이고, 서명자가 실행 중인 exe 와 같아야 한다.</summary>
    private static bool isSameSigner(string path)
    {
        if (verifyTrustResult(path, registryUpdate: true, logPrefix: "[Update]") != 0)
        {
            return false;
        }

        if (!readSigner(Environment.ProcessPath!, out var ours, out _))
        {
            wLogger.log("[Update] The running version is not signed, so no update is trusted.");
            return false;
        }

        if (!readSigner(path, out var theirs, out _) || !string.Equals(ours, theirs, StringComparison.Ordinal))
        {
            wLogger.log($"[Update] The new version is signed by someone else. (signer={theirs})");
            return false;
        }

        return true;
    }

    /// <summary>
    /// 건강하다고 표시되지 않은 판의 시작을 세어 startHistory("해시:시각,시각…")에 남긴다. 창 안의 시작 횟수를 돌려준다.
    /// </summary>
    private static int recordStart(string hash)
    {
        var now = CounterServiceProtocol.nowMs();
        var history = Config.startHistory;
        var starts = new System.Collections.Generic.List<long>();
        if (history != null && history.StartsWith(hash + ":", StringComparison.Ordinal))
        {
            foreach (var part in history[(hash.Length + 1)..].Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                if (long.TryParse(part, out var at) && now - at < _crashWindowMs)
                {
                    starts.Add(at);
                }
            }
        }

        starts.Add(now);
        Config.startHistory = hash + ":" + string.Join(",", starts);
        return starts.Count;
    }

    /// <summary>
    /// _previous 의 이전 판을 되돌려 놓는다. 실행 중인 exe 는 덮어쓸 수 없지만 이름은 바꿀 수 있다.
    /// </summary>
    private static bool rollback()
    {
        var live = Environment.ProcessPath!;
        var previous = Path.Combine(installDirectory, _previousFolder, _exeName);
        var previousHash = hashFile(previous);
        if (previousHash == null || previousHash == runningHash)
        {
            wLogger.log($"[Update] This version keeps failing to start, but there is no previous version to go back to. ({runningLabel})");
            return false;
        }

        var aside = live + ".rejected";
        var isAside = false;
        try
        {
            if (File.Exists(aside))
            {
                File.Delete(aside);
            }

            File.Move(live, aside);
            isAside = true;
            File.Copy(previous, live);
        }
        catch (Exception exception)
        {
            wLogger.log(exception, "[Update] Failed to put the previous version back.");
            if (isAside)
            {
                // 이전 판을 놓지 못했으면 치워 둔 exe 를 제자리로 돌려 서비스가 다시 시작할 수 있게 한다.
                File.Move(aside, live, true);
            }

            return false;
        }

        Config.rejectedHash = runningHash;
        Config.startHistory = null;
        EventStore.add(new CounterServiceEvent
        {
            kind = (int)CounterServiceEventKind.ServiceUpdated, before = runningLabel,
            after = $"{shortHash(previousHash)}", result = (int)CounterServiceUpdateResult.RolledBack,
        });
        wLogger.log($"[Update] This version kept failing to start. Went back to the previous one. ({runningLabel} -> sha256={shortHash(previousHash)})");
        return true;
    }

    private static string? hashFile(string? path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return null;
        }

        try
        {
            using var stream = File.OpenRead(path);
            return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static string shortHash(string? hash)
    {
        return hash == null ? "-" : hash[..Math.Min(8, hash.Length)];
    }

    private static void tryDelete(string path)
    {
        try
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, recursive: true);
            }
            else if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // 아직 쓰이는 중이면 다음 시작 때 지운다.
        }
    }
}
