using System.Diagnostics;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Lanrenor;
using norveRio;
using Microsoft.Win32;

namespace ObteRex;

/// <summary>
/// Installs, starts, stops and configures the RustDesk that Lanrenor manages, and
/// backs up and restores its configuration.
/// </summary>
internal static class RustDeskSetup
{
    public const string serviceName = "RustDesk";

    private const string _signerOrganization = "O=PURSLANE";
    private const string _issuerName = "CN=Sectigo Public Code Signing CA EV R36";

    private const string _rendezvousServer = "rustdesk.support.example:21116";
    private const string _relayServer = "rustdesk.support.example:21117";
    private const string _serverKey = "YOUR_SERVER_PUBLIC_KEY";

    public static string workDirectory => Path.Combine(UpdateGuard.installDirectory, "_rustdesk");
    public static string backupDirectory => Path.Combine(workDirectory, "backup");
    public static string configDirectory
    {
        get
        {
            // The service runs as LocalService, so this is the profile its config is read from.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                @"ServiceProfiles\LocalService\AppData\Roaming\RustDesk\config");
        }
    }

    /// <summary>
    /// Finds an existing install.
    /// Uninstall keys are the preferred source; service ImagePath comes next,
    /// then the two usual Program Files roots.
    /// </summary>
    public static string? findExecutable()
    {
        string[] keys =
        {
            serviceName,
            "{54E86BC2-6C85-41F3-A9EB-1A94AC9B1F93}_is1", // RustDesk EXE uninstall key
        };

        foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            try // The WOW64 view can throw here, and that must not stop the next view.
            {
                using RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
                foreach (string key in keys)
                {
                    using RegistryKey? sub = hklm.OpenSubKey($@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{key}");
                    if (sub?.GetValue("InstallLocation") is not string location || string.IsNullOrWhiteSpace(location)) continue;

                    string candidate = Path.Combine(location.Trim().Trim('"'), "rustdesk.exe");
                    if (File.Exists(candidate)) return candidate;
                }
            }
            catch (Exception ex)
            {
                wLogger.log(ex, "[RustDesk] Failed to read the uninstall keys.");
            }
        }

        // Fall back to the service image path before assuming a standard layout.
        string? image = readImagePath();
        if (image is not null)
        {
            Match match = Regex.Match(
                Environment.ExpandEnvironmentVariables(image),
                @"^\s*""([^""]+\.exe)""|^\s*(.+?\.exe)(?:\s|$)",
                RegexOptions.IgnoreCase);

            string? candidate = match.Success
                ? match.Groups[1].Success ? match.Groups[1].Value : match.Groups[2].Value
                : null;
            if (candidate is not null && File.Exists(candidate)) return candidate;
        }

        foreach (string root in new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
        })
        {
            if (string.IsNullOrEmpty(root)) continue;
            string candidate = Path.Combine(root, serviceName, "rustdesk.exe");
            if (File.Exists(candidate)) return candidate;
        }

        return null;
    }

    public static bool isUnderProgramFiles(string path)
    {
        // GetFullPath, not StartsWith on the raw string: Program Files itself has
        // a space in it, and "C:\Program Files\..." is the very path that has to
        // be proven safe.
        string full = Path.GetFullPath(path);
        foreach (string root in new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
        })
        {
            if (string.IsNullOrEmpty(root)) continue;

            string prefix = Path.GetFullPath(root).TrimEnd('\\') + '\\';
            if (full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    public static string? readImagePath()
    {
        try
        {
            using RegistryKey? key = Registry.LocalMachine.OpenSubKey(
                $@"SYSTEM\CurrentControlSet\Services\{serviceName}");
            return key?.GetValue("ImagePath") as string;
        }
        catch (Exception ex)
        {
            wLogger.log(ex, "[RustDesk] Failed to read the service image path.");
            return null;
        }
    }

    public static int? readStartType()
    {
        try
        {
            using RegistryKey? key = Registry.LocalMachine.OpenSubKey(
                $@"SYSTEM\CurrentControlSet\Services\{serviceName}");
            return key?.GetValue("Start") is int start ? start : null;
        }
        catch (Exception ex)
        {
            wLogger.log(ex, "[RustDesk] Failed to read the service start type.");
            return null;
        }
    }

    public static wService.ServiceState state => wService.getState(serviceName);
    public static bool isRunning => state == wService.ServiceState.Running;

    /// <summary>
    /// Asks the SCM to change the service's own start type.
    ///
    /// <c>ChangeServiceConfig</c> with <c>SERVICE_NO_CHANGE</c> for everything
    /// else leaves the binary path, account, dependencies and display name alone.
    /// </summary>
    public static int setStartType(int startType)
    {
        IntPtr manager = Native.OpenSCManagerW(null, null, Native.SC_MANAGER_CONNECT);
        if (manager == IntPtr.Zero) return Marshal.GetLastWin32Error();

        try
        {
            IntPtr service = Native.OpenServiceW(manager, serviceName, Native.SERVICE_CHANGE_CONFIG);
            if (service == IntPtr.Zero) return Marshal.GetLastWin32Error();

            try
            {
                if (!Native.ChangeServiceConfigW(service,
                        Native.SERVICE_NO_CHANGE,
                        startType,
                        Native.SERVICE_NO_CHANGE,
                        null, null, IntPtr.Zero, null, null, null, null))
                {
                    return Marshal.GetLastWin32Error();
                }
            }
            finally { Native.CloseServiceHandle(service); }
        }
        finally { Native.CloseServiceHandle(manager); }

        // Read back what was actually written rather than trusting the API return.
        return readStartType() == startType ? 0 : -1;
    }

    /// <summary>
    /// Starts the native service through SCM and waits for it to reach Running.
    /// </summary>
    public static bool start(int timeoutMs, CancellationToken token)
    {
        if (isRunning) return true;

        int error = wService.start(serviceName);
        switch (error)
        {
            case 0:
            case 1056: // ERROR_SERVICE_ALREADY_RUNNING -- lost a race with itself, not a failure.
                break;
            default:
                wLogger.log($"[RustDesk] Failed to ask SCM to start the service. (error={error})");
                break;
        }

        return waitFor(wService.ServiceState.Running, timeoutMs, token);
    }

    /// <summary>Asks SCM to stop the service and waits for Stopped.</summary>
    public static bool stop(int timeoutMs, CancellationToken token)
    {
        var current = state;
        if (current is wService.ServiceState.Stopped or wService.ServiceState.Unknown) return true;

        int error = wService.stop(serviceName, wait: false);
        if (error != 0) wLogger.log($"[RustDesk] Failed to ask SCM to stop the service. (error={error})");

        return waitFor(wService.ServiceState.Stopped, timeoutMs, token);
    }

    private static bool waitFor(wService.ServiceState wanted, int timeoutMs, CancellationToken token)
    {
        var watch = Stopwatch.StartNew();
        while (watch.ElapsedMilliseconds < timeoutMs)
        {
            if (state == wanted) return true;
            if (token.WaitHandle.WaitOne(500)) return false;
        }
        return state == wanted;
    }

    /// <summary>
    /// Service mode is up.
    ///
    /// Polls until the image path carries --service and SCM reports Running,
    /// and starts a registered service again when it is found stopped while
    /// still inside the deadline.
    /// </summary>
    public static bool waitServiceReady(int timeoutMs, CancellationToken token)
    {
        var watch = Stopwatch.StartNew();
        while (watch.ElapsedMilliseconds < timeoutMs)
        {
            string? image = readImagePath();
            if (image is not null
                && Regex.IsMatch(image, @"(?:^|\s)--service(?:\s|$)"))
            {
                wService.ServiceState current = state;
                if (current == wService.ServiceState.Running) return true;

                // StartPending is left alone.
                if (current == wService.ServiceState.Stopped) wService.start(serviceName);
            }

            if (token.WaitHandle.WaitOne(2000)) return false;
        }
        return false;
    }

    /// <summary>
    /// Fetches the latest release, verifies the installer, and runs it silently.
    /// Then locates the executable and waits for the RustDesk service.
    /// Returns the executable path.
    /// </summary>
    public static async Task<string> installAsync(Action<RemoteSupportState, int> report, CancellationToken token)
    {
        report(RemoteSupportState.Installing, 255);

        RustDeskAsset asset;
        string installer;
        using (HttpClient http = RustDeskRelease.createHttpClient())
        {
            try
            {
                asset = await RustDeskRelease.getLatestAsync(http, token);
                installer = Path.Combine(workDirectory, asset.name);

                Progress<(long Read, long Total)> progress = new(p => report(
                    RemoteSupportState.Installing,
                    p.Total > 0 ? (int)Math.Min(100, p.Read * 100 / p.Total) : 255));

                await RustDeskRelease.downloadAsync(http, asset, installer, progress, token);
            }
            catch (RustDeskReleaseException ex)
            {
                wLogger.log(ex, $"[RustDesk] Failed to download the installer. (failure={ex.failure})");
                throw new RustDeskSetupException(ex.failure == RustDeskReleaseFailure.InvalidDownload
                    ? RemoteSupportError.VerifyFailed
                    : RemoteSupportError.DownloadFailed);
            }
        }

        wLogger.log($"[RustDesk] Installer ready. (version={asset.version}, sha256={asset.sha256[..16]}…)");

        if (!verifyInstallerSigner(installer))
        {
            try { File.Delete(installer); }
            catch (Exception ex) { wLogger.log(ex, "[RustDesk] Failed to delete a rejected installer."); }
            throw new RustDeskSetupException(RemoteSupportError.VerifyFailed);
        }

        report(RemoteSupportState.Verifying, 255);

        // From here on the install belongs to us. Written before running it so a
        // crash mid-install still leaves the marker behind, and marked only once
        // the digest and signer have both checked out.
        Config.rustDeskOwned = true;

        int? code = RustDeskCli.runAndWait(installer, ["--silent-install"], timeoutMs: 180_000, token);
        if (code is null) throw new RustDeskSetupException(RemoteSupportError.InstallFailed);

        string? executable = null;
        for (int i = 0; i < 30 && executable is null; i++)
        {
            executable = findExecutable();
            if (executable is null && token.WaitHandle.WaitOne(2000)) break;
        }
        if (executable is null)
        {
            wLogger.log("[RustDesk] The installer finished but rustdesk.exe was not found.");
            throw new RustDeskSetupException(RemoteSupportError.InstallFailed);
        }

        report(RemoteSupportState.RegisteringService, 255);

        // Do not configure anything until the service is serving.
        if (!waitServiceReady(60_000, token))
        {
            if (readImagePath() is not null)
            {
                // Registered but not serving: the service start failed.
                wLogger.log("[RustDesk] The service was registered but did not become ready.");
                throw new RustDeskSetupException(RemoteSupportError.ServiceFailed);
            }

            // The installer left no service behind; register it directly.
            if (RustDeskCli.runAndWait(executable, ["--install-service"], timeoutMs: 60_000, token) is null
                || !waitServiceReady(60_000, token))
            {
                throw new RustDeskSetupException(RemoteSupportError.ServiceFailed);
            }
        }

        try { File.Delete(installer); }
        catch (Exception ex) { wLogger.log(ex, "[RustDesk] Failed to delete the installer."); }

        return executable;
    }

    /// <summary>
    /// Deletes the two shortcuts RustDesk drops: the tray one in the all-users
    /// startup folder and the main one on the all-users desktop.
    /// </summary>
    public static void removeShortcuts()
    {
        string[] shortcuts =
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup), "RustDesk Tray.lnk"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), "RustDesk.lnk"),
        };

        foreach (string shortcut in shortcuts)
        {
            try
            {
                if (!File.Exists(shortcut)) continue;
                File.Delete(shortcut);

                wLogger.log($"[RustDesk] Removed a shortcut. ({shortcut})");
            }
            catch (Exception ex)
            {
                wLogger.log(ex, $"[RustDesk] Failed to remove a shortcut. ({shortcut})");
            }
        }
    }

    /// <summary>
    /// Sets the permanent password, retrying while the service is still coming up.
    /// </summary>
    public static void setPassword(string exe, string password, int attempts, CancellationToken token)
    {
        for (int attempt = 1; attempt <= attempts; attempt++)
        {
            RustDeskCli.Result result = RustDeskCli.run(exe, ["--password", password], 15_000, [1]);
            if (result.exitCode == 0 && result.output == "Done!") return;

            if (!result.timedOut && !_ipcRetry.IsMatch(result.output))
            {
                wLogger.log($"[RustDesk] Failed to set the password. (exit={result.exitCode}, output={result.output})");
                throw new RustDeskSetupException(RemoteSupportError.PasswordFailed);
            }

            if (token.WaitHandle.WaitOne(2000)) break;
        }

        wLogger.log($"[RustDesk] Failed to set the password after {attempts} attempts.");
        throw new RustDeskSetupException(RemoteSupportError.PasswordFailed);
    }

    /// <summary>
    /// Applies the rendezvous and relay servers and the server key, then reads
    /// each option back until it holds the expected value.
    /// </summary>
    public static void applyServer(string exe, CancellationToken token)
    {
        const string config = $"host={_rendezvousServer},key={_serverKey},relay={_relayServer},api=,";

        RustDeskCli.Result result = RustDeskCli.run(exe, ["--config", config], 15_000, []);
        if (result.exitCode != 0 || result.output.Length != 0)
        {
            wLogger.log($"[RustDesk] Failed to apply the server configuration. (exit={result.exitCode}, output={result.output})");
            throw new RustDeskSetupException(RemoteSupportError.ConfigFailed);
        }

        foreach ((string name, string expected) in new[]
        {
            ("custom-rendezvous-server", _rendezvousServer),
            ("relay-server", _relayServer),
            ("api-server", ""),
            ("key", _serverKey),
        })
        {
            bool verified = false;
            for (int i = 0; i < 10 && !verified; i++)
            {
                RustDeskCli.Result read = RustDeskCli.run(exe, ["--option", name], 15_000, []);
                verified = read.exitCode == 0 && read.output == expected;
                if (!verified && token.WaitHandle.WaitOne(1000)) break;
            }

            if (!verified)
            {
                wLogger.log($"[RustDesk] Failed to verify a server option. ({name})");
                throw new RustDeskSetupException(RemoteSupportError.ConfigFailed);
            }
        }
    }

    public static void disableLanDiscovery(string exe)
    {
        RustDeskCli.run(exe, ["--option", "enable-lan-discovery", "N"], 15_000, []);
        RustDeskCli.Result result = RustDeskCli.run(exe, ["--option", "enable-lan-discovery"], 15_000, []);
        if (result.output != "N") wLogger.log($"[RustDesk] Failed to turn off LAN discovery. (read={result.output})");
    }

    public static string readId(string exe, CancellationToken token)
    {
        for (int attempt = 0; attempt < 30; attempt++)
        {
            RustDeskCli.Result result = RustDeskCli.run(exe, ["--get-id"], 15_000, []);
            if (result.exitCode == 0
                && result.output.Length > 0
                && Regex.IsMatch(result.output, @"^[0-9A-Za-z_-]{6,32}$"))
            {
                return result.output;
            }

            if (token.WaitHandle.WaitOne(2000)) break;
        }

        wLogger.log("[RustDesk] Failed to read the RustDesk ID.");
        throw new RustDeskSetupException(RemoteSupportError.IdUnavailable);
    }

    /// <summary>
    /// IPC errors that only mean the service is still coming up; these are retried.
    /// </summary>
    private static readonly Regex _ipcRetry = new(@"\(os error (2|109|231|232|233)\)|deadline has elapsed|reset by the peer", RegexOptions.CultureInvariant);

    /// <summary>
    /// Verifies the installer's Authenticode signature and its signer.
    ///
    /// The signer's organization is checked first and is the real gate. A chain
    /// that cannot be built on this PC is accepted only when the issuer is the
    /// expected one as well.
    /// </summary>
    private static bool verifyInstallerSigner(string path)
    {
        // CERT_E_CHAINING and CERT_E_UNTRUSTEDROOT: the chain could not be built,
        // which is a property of this machine's root store rather than of the
        // file. The identity is established from the bytes and the signer below.
        const int CERT_E_CHAINING = unchecked((int)0x800B010A);
        const int CERT_E_UNTRUSTEDROOT = unchecked((int)0x800B0109);

        int error = UpdateGuard.verifyTrustResult(path, registryUpdate: false, logPrefix: "[RustDesk]");
        if (error != 0 && error != CERT_E_UNTRUSTEDROOT && error != CERT_E_CHAINING) return false;

        if (!UpdateGuard.readSigner(path, out string? subject, out string? issuer)) return false;

        if (subject is null || !subject.Split(',')
                .Select(i => i.Trim())
                .Contains(_signerOrganization, StringComparer.OrdinalIgnoreCase))
        {
            wLogger.log($"[RustDesk] The installer is signed by someone else. (subject={subject}, issuer={issuer})");
            return false;
        }

        if (error == 0) return true;

        // The chain could not be built on this machine. The organization has
        // already matched; accept it only when the issuer is the expected one.
        if (issuer is not null && issuer.StartsWith(_issuerName, StringComparison.OrdinalIgnoreCase))
        {
            wLogger.log($"[RustDesk] Accepted the installer without a trusted root on this PC. "
                + $"The file matched the GitHub digest and the signer and issuer match. (result=0x{error:X8})");
            return true;
        }

        wLogger.log($"[RustDesk] Rejected the installer. The chain could not be built and the issuer is unexpected. (issuer={issuer})");
        return false;
    }

    /// <summary>
    /// Whether a connection-manager instance (--cm) is running, that is,
    /// whether anything is attached to the RustDesk service.
    /// </summary>
    public static bool hasConnection() => anyProcessWith("--cm");

    /// <summary>
    /// Whether any rustdesk.exe runs with the given argument on its command line.
    /// </summary>
    private static bool anyProcessWith(string argument)
    {
        Process[] processes = Process.GetProcessesByName("rustdesk");
        try
        {
            return processes.Any(process =>
            {
                string? command = Native.readCommandLine(process.Id);
                return command is not null
                    && Regex.IsMatch(command, @"(?:^|\s)" + Regex.Escape(argument) + @"(?:\s|$)");
            });
        }
        finally
        {
            foreach (Process process in processes) process.Dispose();
        }
    }

    /// <summary>
    /// Waits until no --server instance is left, bounded by the timeout.
    /// </summary>
    public static bool waitServerGone(int timeoutMs)
    {
        var watch = Stopwatch.StartNew();
        while (watch.ElapsedMilliseconds < timeoutMs)
        {
            if (!anyProcessWith("--server")) return true;
            Thread.Sleep(500);
        }
        return !anyProcessWith("--server");
    }

    public static void backupConfig()
    {
        // Recreated each time, not appended to.
        if (Directory.Exists(backupDirectory)) Directory.Delete(backupDirectory, recursive: true);
        Directory.CreateDirectory(backupDirectory);

        if (!Directory.Exists(configDirectory)) return;
        foreach (string file in Directory.GetFiles(configDirectory))
        {
            File.Copy(file, Path.Combine(backupDirectory, Path.GetFileName(file)), overwrite: false);
        }
    }

    /// <summary>
    /// Replaces the live config files with the ones in the backup.
    /// Returns false when there is no backup.
    /// </summary>
    public static bool restoreConfig()
    {
        if (!Directory.Exists(backupDirectory)) return false;

        Directory.CreateDirectory(configDirectory);

        // Clear the live copies first so a file the backup did NOT preserve is
        // actually gone, rather than left in place and reported as restored.
        foreach (string file in Directory.GetFiles(configDirectory))
        {
            File.Delete(file);
        }

        foreach (string file in Directory.GetFiles(backupDirectory))
        {
            File.Copy(file, Path.Combine(configDirectory, Path.GetFileName(file)), overwrite: true);
        }

        return true;
    }

    public static void deleteBackup()
    {
        if (Directory.Exists(backupDirectory)) Directory.Delete(backupDirectory, recursive: true);
    }
}

internal sealed class RustDeskSetupException : Exception
{
    public RemoteSupportError error { get; }
    public RustDeskSetupException(RemoteSupportError error) : base(error.ToString()) { this.error = error; }
}
