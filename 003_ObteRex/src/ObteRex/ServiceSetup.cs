/*
 * Installs and removes the counter's Windows service, keeping its settings and guards in step with
 * it. Install checks its arguments, stops a running copy, updates Config, pins or checks the time
 * zone, and applies rights. It then creates or reconfigures the service through the service
 * control manager, starts it and waits for Running. Uninstall stops the service, restores what was
 * changed, deletes the service and its settings. Both return 0 on success, and install returns 20
 * when registration, start or the wait fails.
 */
using System.Runtime.InteropServices;
using norveRio;

namespace ObteRex;

// This file installs and removes the service.
internal static class ServiceSetup
{
    private const string _displayName = "ObteRex";
    private const string _description = "LANRENOR Counter background service";
    private const string _serviceName = "ObteRex";
    private const int _serviceFailed = 20;

    public static int install(Args args)
    {
        string zone = args.require("tz");
        string folder = args.require("counter-dir");

        // Nothing has been stopped or written yet, so an unknown zone leaves the machine exactly
        // as it was.
        if (!ZoneGuard.isValidZone(zone)) {
            throw new ArgumentException("Unknown time zone: " + zone);
        }

        string exe = Environment.ProcessPath!;
        wLogger.log($"[Setup] Installing. (exe={exe}, tz={zone}, counterDir={folder})");

        // A service that is running holds its file in exclusive use and would also go on holding it, so it
        // has to be down before those files are rewritten.
        if (wService.getState(_serviceName) == wService.ServiceState.Running) {
            wService.stop(_serviceName, wait: true);
            UpdateGuard.waitForState(wService.ServiceState.Stopped, timeoutMs: 30000);
        }

        // A relative folder is resolved against the installer's current directory, so "data" given
        // from C:\tools is stored as C:\tools\data.
        Config.counterDir = Path.GetFullPath(folder);

        // An existing id survives a reinstall. A new one is made only when none is stored, as 32
        // hex digits without hyphens.
        if (string.IsNullOrEmpty(Config.instanceId)) {
            Config.instanceId = Guid.NewGuid().ToString("N");
        }

        Config.startHistory = null;

        // This runs before RightsGuard.ensure, so what it records comes before the changes install
        // makes. Uninstall calls RightsGuard.restore.
        RightsGuard.rememberOriginal();

        // A valid stored zone wins over the tz argument and is only checked; the argument is
        // pinned only when nothing valid is stored. A failed pin is logged and install goes on.
        if (!ZoneGuard.isValidZone(Config.timeZoneId)) {
            var result = ZoneGuard.pin(zone, "installer", null, out _);

            if (result != Lanrenor.CounterServiceResult.Ok) {
                wLogger.log($"[Setup] Failed to pin the time zone. ({result})");
            }
        } else {
            ZoneGuard.checkAndFix(moment: "install");
        }

        RightsGuard.ensure();

        int error = register(exe);

        if (error != 0) {
            wLogger.log($"[Setup] Failed to register the service. (error={error})");
            return _serviceFailed;
        }

        int startError = wService.start(_serviceName);

        // A service that is already running counts as started.
        switch (startError) {
            case 0:
            case Native.ERROR_SERVICE_ALREADY_RUNNING:
                break;
            default: {
                wLogger.log($"[Setup] Failed to start the service. (error={startError})");
                return _serviceFailed;
            }
        }

        if (!UpdateGuard.waitForState(wService.ServiceState.Running, timeoutMs: 10000)) {
            wLogger.log("[Setup] The service did not reach Running in time.");
            return _serviceFailed;
        }

        wLogger.log("[Setup] Installed. (timeZone=" + Config.timeZoneId + ")");
        return 0; // success.
    }

    public static int uninstall()
    {
        wLogger.log("[Setup] Uninstalling.");

        // A service in any state other than Unknown is stopped first, and the call waits up to 30
        // seconds for Stopped.
        if (wService.getState(_serviceName) != wService.ServiceState.Unknown) {
            wService.stop(_serviceName, wait: true);
            UpdateGuard.waitForState(wService.ServiceState.Stopped, timeoutMs: 30000);
        }

        RightsGuard.restore();

        if (!RustDeskGuard.restore(3, false)) {
            wLogger.log("[Setup] Failed to restore the borrowed RustDesk before uninstalling. The store's RustDesk keeps the remote support settings.");
        }

        int error = wService.uninstall(_serviceName);

        // A failed delete is only logged, so Config is still cleared and uninstall still returns
        // 0.
        switch (error) {
            case 0:
            case Native.ERROR_SERVICE_DOES_NOT_EXIST:
                break;
            default: {
                wLogger.log($"[Setup] Failed to delete the service. (error={error})");
                break;
            }
        }

        Config.deleteAll();

        wLogger.log("[Setup] Uninstalled.");
        return 0;
    }

    private static int register(string exe)
    {
        // The quotes keep a path with spaces in one piece, e.g. "C:\Program
        // Files\ObteRex\ObteRex.exe" run.
        string binaryPath = "\"" + exe + "\" run";

        IntPtr scm = Native.OpenSCManagerW(null, null, 0xF003F); // SC_MANAGER_ALL_ACCESS

        if (scm == IntPtr.Zero) {
            return Marshal.GetLastWin32Error();
        }

        try {
            IntPtr service = Native.OpenServiceW(scm, _serviceName, Native.SERVICE_ALL_ACCESS);

            // No existing service: it is created, then opened again so configure gets a handle.
            if (service == IntPtr.Zero) {
                int openError = wService.install(_serviceName, _displayName, binaryPath);

                if (openError != 0) {
                    return openError;
                }

                service = Native.OpenServiceW(scm, _serviceName, Native.SERVICE_ALL_ACCESS);

                if (service == IntPtr.Zero) {
                    return Marshal.GetLastWin32Error();
                }
            } else {
                // An existing service is rewritten to run in its own process under LocalSystem,
                // start automatically, and point at the current binary. Null load order group,
                // dependencies and password leave those settings unchanged.
                if (!Native.ChangeServiceConfigW(
                        service,
                        0x10, // SERVICE_WIN32_OWN_PROCESS
                        Native.SERVICE_AUTO_START,
                        Native.SERVICE_ERROR_NORMAL,
                        binaryPath,
                        null,
                        IntPtr.Zero,
                        null,
                        "LocalSystem",
                        null,
                        _displayName)) {
                    int changeError = Marshal.GetLastWin32Error();
                    // The finally below covers only configure, so this handle must be closed here.
                    Native.CloseServiceHandle(service);
                    return changeError;
                }
            }

            try {
                configure(service);
            } finally {
                Native.CloseServiceHandle(service);
            }

            return 0; // success.
        } finally {
            Native.CloseServiceHandle(scm);
        }
    }

    /// <summary>
    /// Each setting here is only logged on failure, so register still reports success.
    /// </summary>
    private static void configure(IntPtr service)
    {
        var description = new Native.SERVICE_DESCRIPTION {
            lpDescription = _description,
        };

        if (!Native.ChangeServiceConfig2W(service, Native.SERVICE_CONFIG_DESCRIPTION, ref description)) {
            wLogger.log($"[Setup] Failed to set the description. (error={Marshal.GetLastWin32Error()})");
        }

        // The service restarts after 5, 10 and 30 seconds, and the last action repeats for any
        // later failure.
        Native.SC_ACTION[] actions = [
            new() { Type = Native.SC_ACTION_RESTART, Delay = 5000 },
            new() { Type = Native.SC_ACTION_RESTART, Delay = 10000 },
            new() { Type = Native.SC_ACTION_RESTART, Delay = 30000 },
        ];

        int actionSize = Marshal.SizeOf<Native.SC_ACTION>();
        // SERVICE_FAILURE_ACTIONS takes a pointer to a native array. It is freed only after the
        // call that uses it.
        IntPtr buffer = Marshal.AllocHGlobal(actionSize * actions.Length);

        try {
            for (int index = 0; index < actions.Length; index++) {
                Marshal.StructureToPtr(actions[index], buffer + index * actionSize, false);
            }

            // After 86400 seconds (one day) without a failure, the failure count resets to the
            // first action.
            var failure = new Native.SERVICE_FAILURE_ACTIONS {
                dwResetPeriod = 86400,
                cActions = actions.Length,
                lpsaActions = buffer,
            };

            if (!Native.ChangeServiceConfig2W(service, Native.SERVICE_CONFIG_FAILURE_ACTIONS, ref failure)) {
                wLogger.log($"[Setup] Failed to set the failure actions. (error={Marshal.GetLastWin32Error()})");
            }
        } finally {
            Marshal.FreeHGlobal(buffer);
        }

        // An exit with an error code, not only a crash, also triggers the restarts.
        var flag = new Native.SERVICE_FAILURE_ACTIONS_FLAG { fFailureActionsOnNonCrashFailures = 1 };

        if (!Native.ChangeServiceConfig2W(service, Native.SERVICE_CONFIG_FAILURE_ACTIONS_FLAG, ref flag)) {
            wLogger.log($"[Setup] Failed to set the failure flag. (error={Marshal.GetLastWin32Error()})");
        }
    }
}
