/*
 * Decides whether an update is needed by fetching a hash manifest from Global.domainSet and
 * checking each listed file's size and SHA-1 against the copy under the app's base directory.
 * launch starts a one-time named-pipe listener and then runs LanrenorUpdater.exe, handing it the
 * domains and manifest path as URL-encoded JSON. When the updater connects to the pipe, the app
 * shuts itself down. If the updater process instead exits on its own, waitFailedAsync scans the
 * "_update" folder for files whose signature digest fails and names them through the manifest.
 * tryEnter and exit guard a shared busy flag that only one caller can hold at a time.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Security.Cryptography;
using System.Web;
using norveRio;

namespace BelvoVex.Utils;

public static class Updater
{
    /// <summary>
    /// The listener waits on this name, so the updater has to open a pipe with the same name to
    /// trigger shutdown.
    /// </summary>
    public const string pipeName = "BelvoVex";

    /// <summary>
    /// The same manifest query is used by checkAsync and by findCorruptDownloadNamesAsync, and it
    /// is passed to the updater as "aa".
    /// </summary>
    private const string _pathAndQuery = "/Counter/GetHashes?key=Counter";
    private const int _requestTimeoutMs = 10000;

    /// <summary>
    /// 0 means free and 1 means held; it is an int so that Interlocked can swap it atomically.
    /// </summary>
    private static int _busy;
    /// <summary>
    /// Once set, this is never cleared, so later launches reuse the listener thread already
    /// waiting.
    /// </summary>
    private static bool _pipeStarted;

    public enum CheckResult { UpToDate, Available, Unreachable, InvalidResponse }

    public sealed class Check
    {
        public CheckResult result;
        public int fileCount;
        public long bytes;
    }

    public static bool isBusy => Volatile.Read(ref _busy) != 0;

    /// <summary>
    /// Only the caller that changes 0 to 1 gets true; every other caller gets false until exit
    /// runs.
    /// </summary>
    public static bool tryEnter()
    {
        return Interlocked.CompareExchange(ref _busy, 1, 0) == 0;
    }

    public static void exit()
    {
        // Clears the flag without checking who holds it, so it belongs after a successful
        // tryEnter.
        Volatile.Write(ref _busy, 0);
    }

    public static async Task<Check> checkAsync()
    {
        wHttpClientContext context = new wHttpClientContext { requestTimeout = _requestTimeoutMs };

        try
        {
            await wHttpClient.request("http", Global.domainSet, _pathAndQuery,
                status => status == HttpStatusCode.OK, context);
        }
        catch (Exception exception)
        {
            // A thrown request counts as Unreachable, the same as a non-OK status below.
            wLogger.log(exception, "[Update] Failed to request the manifest.");
            return new Check { result = CheckResult.Unreachable };
        }

        if (context.responseStatusCode != HttpStatusCode.OK)
        {
            wLogger.log($"[Update] Failed to get the manifest. (status={(int)context.responseStatusCode})");
            return new Check { result = CheckResult.Unreachable };
        }

        // A body that does not parse, or that has no file list, is reported separately as
        // InvalidResponse.
        if (!wJson.deserialize<wHasher.Result>(out var hashes, context.responseContentStringUTF8) || hashes.files == null)
        {
            wLogger.log("[Update] Failed to parse the manifest.");
            return new Check { result = CheckResult.InvalidResponse };
        }

        Check check = new Check { result = CheckResult.UpToDate };
        string root = AppContext.BaseDirectory;

        foreach (wHasher.Result.File remote in hashes.files)
        {
            // Entries without a name or hash are skipped and never counted.
            if (string.IsNullOrEmpty(remote.n) || string.IsNullOrEmpty(remote.h)) continue;

            // Manifest names use '/' separators. For example, "bin/a.dll" becomes "bin\a.dll" on
            // Windows before it is joined to the base directory.
            string path = Path.Combine(root, remote.n.Replace('/', Path.DirectorySeparatorChar));
            // A missing local file fails isSame and so is counted as needing an update.
            if (isSame(path, remote.h, remote.s)) continue;

            check.fileCount++;
            // The manifest size is summed, not the local size. For example, differing files of 100
            // and 250 bytes give fileCount 2 and bytes 350.
            check.bytes += remote.s;
        }

        if (check.fileCount > 0) check.result = CheckResult.Available;
        return check;
    }

    private static bool isSame(string path, string hash, long size)
    {
        try
        {
            FileInfo info = new FileInfo(path);
            // The size check runs first, so a missing file or one with a different length is
            // reported without being read.
            if (!info.Exists || info.Length != size) return false;

            using FileStream stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            using SHA1 sha1 = SHA1.Create();
            // Convert.ToHexString yields uppercase hex, so the comparison ignores case to match a
            // manifest hash in either case.
            return Convert.ToHexString(sha1.ComputeHash(stream)).Equals(hash, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception exception)
        {
            // Any read failure, such as a locked file, counts as different, so that file is
            // reported as needing an update.
            wLogger.log(exception, $"[Update] Failed to hash a local file. (path={path})");
            return false;
        }
    }

    /// <summary>
    /// 받은 갱신 파일 중 서명 다이제스트가 맞지 않는(<c>Authenticode.isBadDigest</c>) 파일의 이름 목록.
    /// 매니페스트를 받을 수 있으면 매니페스트의 경로로, 아니면 파일 이름 그대로 돌려준다.
    /// </summary>
    public static async Task<List<string>> findCorruptDownloadNamesAsync()
    {
        List<string> names = new List<string>();

        try
        {
            string downloaded = Path.Combine(AppContext.BaseDirectory, "_update");
            // When no download folder exists, the result is an empty list and no scan runs.
            if (!Directory.Exists(downloaded)) return names;

            // 받은 파일 이름이 해시이므로 매니페스트에서 해시로 원래 경로를 찾는다
            HashSet<string> badHashes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string file in Directory.EnumerateFiles(downloaded, "*", SearchOption.AllDirectories))
            {
                // Keyed by the bare file name because downloaded files are named by their hash;
                // the set ignores case.
                if (Lanrenor.Authenticode.isBadDigest(file)) badHashes.Add(Path.GetFileName(file));
            }

            // With nothing corrupt, the manifest is never requested.
            if (badHashes.Count == 0) return names;

            Dictionary<string, string>? hashToName = null;
            // Manifest failures are caught here, so bad files are still reported, by hash.
            try
            {
                wHttpClientContext context = new wHttpClientContext { requestTimeout = _requestTimeoutMs };
                await wHttpClient.request("http", Global.domainSet, _pathAndQuery,
                    status => status == HttpStatusCode.OK, context);

                if (context.responseStatusCode == HttpStatusCode.OK
                    && wJson.deserialize<wHasher.Result>(out var hashes, context.responseContentStringUTF8)
                    && hashes.files != null)
                {
                    hashToName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (wHasher.Result.File remote in hashes.files)
                    {
                        if (!string.IsNullOrEmpty(remote.h) && !string.IsNullOrEmpty(remote.n))
                            hashToName[remote.h] = remote.n.Replace('/', '\\');
                    }
                }
            }
            catch (Exception exception)
            {
                wLogger.log(exception, "[Update] Failed to map corrupt hashes to names.");
            }

            foreach (string hash in badHashes)
            {
                // Falls back to the raw hash when the manifest is missing or does not list it.
                names.Add(hashToName != null && hashToName.TryGetValue(hash, out string? name) ? name : hash);
            }
        }
        catch (Exception exception)
        {
            // On a scan failure, whatever names were already added are still returned, usually
            // none.
            wLogger.log(exception, "[Update] Failed to scan the update cache for corruption.");
        }

        return names;
    }

    /// <summary>
    /// 파이프 서버를 연 뒤 LanrenorUpdater.exe를 시작한다. 파이프가 연결되면 앱을 종료한다.
    /// 파이프 서버는 한 번만 연다.
    /// </summary>
    public static Process? launch()
    {
        string path = Path.Combine(AppContext.BaseDirectory, "LanrenorUpdater.exe");
        if (!File.Exists(path))
        {
            wLogger.log($"[Update] LanrenorUpdater.exe is missing. (path={path})");
            return null;
        }

        // The updater receives the domain list as "a" and the manifest query as "aa"; if
        // serialization fails, nothing is launched.
        string? json = wJson.serialize(new { a = Global.domainSet.domains, aa = _pathAndQuery });
        if (json == null) return null;

        try
        {
            // The listener thread is started before the updater process exists, so the updater has
            // something to connect to.
            startPipeServer();

            Process? process = Process.Start(new ProcessStartInfo
            {
                FileName = path,
                Arguments = HttpUtility.UrlEncode(json),
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = AppContext.BaseDirectory,
            });
            wLogger.log("[Update] Started LanrenorUpdater.");
            return process;
        }
        catch (Exception exception)
        {
            wLogger.log(exception, "[Update] Failed to start LanrenorUpdater.");
            return null;
        }
    }

    /// <summary>
    /// 업데이터의 파이프 연결을 기다리는 백그라운드 스레드를 한 번만 시작한다. 연결되면 앱을 종료한다.
    /// </summary>
    private static void startPipeServer()
    {
        if (_pipeStarted) return;
        _pipeStarted = true;

        // A background thread, so a listener still blocked in WaitForConnection does not keep the
        // process alive at exit.
        new Thread(() =>
        {
            try
            {
                using NamedPipeServerStream server = new NamedPipeServerStream(pipeName);
                // Blocks until a client connects; the server is disposed when the using block
                // ends, before shutdown.
                server.WaitForConnection();
            }
            catch (Exception exception)
            {
                wLogger.log(exception, "[Update] Pipe server failed.");
                return;
            }

            wLogger.log("[Update] Updater connected. Shutting down.");

            System.Windows.Application? application = System.Windows.Application.Current;
            // Without a running WPF application there is nothing to shut down, and the thread just
            // ends.
            if (application == null) return;

            application.Dispatcher.Invoke(() =>
            {
                // Set before Shutdown so that close guards such as UnsavedCloseGuard.blocks let
                // every window close.
                Global.isShuttingDown = true;
                System.Windows.Application.Current.Shutdown();
            });
        })
        {
            IsBackground = true,
            Name = "UpdaterPipe",
        }.Start();
    }

    /// <summary>
    /// 업데이터가 앱을 종료시키지 않고 끝나면, 받은 파일 중 손상된 파일 이름 목록을 돌려준다.
    /// 업데이터를 지켜보지 못하면 null.
    /// </summary>
    public static async Task<List<string>?> waitFailedAsync(Process process)
    {
        try
        {
            // Disposes the Process handle once the updater has exited.
            using (process)
            {
                await process.WaitForExitAsync();
            }
        }
        catch (Exception exception)
        {
            wLogger.log(exception, "[Update] Failed to watch the updater.");
            // Null means the updater could not be watched, which is distinct from an empty list
            // meaning nothing corrupt was found.
            return null;
        }

        wLogger.log("[Update] The updater exited without taking us down.");

        // Reaching here means the updater exited while this app was still running.
        return await findCorruptDownloadNamesAsync();
    }
}
