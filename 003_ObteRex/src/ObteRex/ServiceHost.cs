using System.Runtime.InteropServices;
using Lanrenor;
using norveRio;

namespace ObteRex;

/// <summary>
/// SCM glue: runs the monitor under the service control dispatcher and reports
/// its state to SCM.
/// </summary>
internal static class ServiceHost
{
    public const string mutexName = @"Global\ObteRex";

    // Delegates the SCM calls back on, kept in fields so they outlive the calls
    // that hand them to native code.
    private static Native.ServiceMainProc? _main;
    private static Native.ServiceHandlerEx? _handler;
    private static IntPtr _statusHandle;
    private static int _checkPoint;
    private static readonly ManualResetEvent _stopRequested = new(false);

    public static bool run()
    {
        _main = serviceMain;
        _handler = handler;

        Native.SERVICE_TABLE_ENTRY[] table =
        {
            new() { lpServiceName = "ObteRex", lpServiceProc = Marshal.GetFunctionPointerForDelegate(_main) },
            new() { lpServiceName = null, lpServiceProc = IntPtr.Zero },
        };

        if (Native.StartServiceCtrlDispatcherW(table)) return true;

        int error = Marshal.GetLastWin32Error();
        // 1063 is how a console run reports that there is no dispatcher
        // connected on the other end.
        if (error != 1063) wLogger.log($"[Service] Failed to connect to the service manager. (error={error})");
        return false;
    }

    public static void requestStop() => _stopRequested.Set();

    private static void serviceMain(int argc, IntPtr argv)
    {
        _statusHandle = Native.RegisterServiceCtrlHandlerExW("ObteRex", _handler, IntPtr.Zero);
        if (_statusHandle == IntPtr.Zero)
        {
            // Without a status handle no state can be reported; returning is all
            // SCM will ever see of this process.
            wLogger.log($"[Service] Failed to register the control handler. (error={Marshal.GetLastWin32Error()})");
            return;
        }

        // Tell SCM the start is pending before the mutex wait, which can take up to 5s.
        report(Native.SERVICE_START_PENDING, waitHint: 10000);

        using Mutex mutex = new(false, mutexName, out _);
        bool owned;
        try { owned = mutex.WaitOne(5000); }
        catch (AbandonedMutexException) { owned = true; }  // still usable; it is ours now

        if (!owned)
        {
            // Parking here instead would leave this instance reporting Running
            // while doing nothing.
            wLogger.log("[Service] Another instance is running. Stopping.");
            report(Native.SERVICE_STOPPED, exitCode: Native.ERROR_SERVICE_SPECIFIC_ERROR);
            return;
        }

        int exitCode = Native.NO_ERROR;
        try
        {
            report(Native.SERVICE_RUNNING);
            switch (UpdateGuard.onStart())
            {
                case UpdateGuard.StartAction.HandedOver:
                    // The update has taken over; step aside.
                    report(Native.SERVICE_STOP_PENDING, waitHint: 5000);
                    mutex.ReleaseMutex();
                    report(Native.SERVICE_STOPPED);
                    return;
                case UpdateGuard.StartAction.RolledBack:
                    // Do not run the replaced binaries, and do not report Running
                    // with nothing working. SCM reads the process exit as a crash
                    // and applies the service recovery actions.
                    wLogger.deinitialize();
                    Environment.Exit(1);
                    return;
            }

            Guard.start(isService: true, requestStop: requestStop);

            _stopRequested.WaitOne();

            report(Native.SERVICE_STOP_PENDING, waitHint: 10000);
            Guard.stop();
        }
        catch (Exception ex)
        {
            wLogger.log(ex, "[Service] Stopped by an error.");
            exitCode = Native.ERROR_SERVICE_SPECIFIC_ERROR;
        }

        try { mutex.ReleaseMutex(); }
        catch (ApplicationException) { }

        report(Native.SERVICE_STOPPED, exitCode: exitCode);
    }

    private static int handler(int control, int eventType, IntPtr eventData, IntPtr context)
    {
        switch (control)
        {
            case Native.SERVICE_CONTROL_STOP:
            case Native.SERVICE_CONTROL_SHUTDOWN:
                report(Native.SERVICE_STOP_PENDING, waitHint: 10000);
                _stopRequested.Set();
                return Native.NO_ERROR;

            case Native.SERVICE_CONTROL_INTERROGATE:
                return Native.NO_ERROR;

            case Native.SERVICE_CONTROL_TIMECHANGE:
                ClockGuard.onTimeChanged();
                return Native.NO_ERROR;

            case Native.SERVICE_CONTROL_POWEREVENT:
                // The event type is in eventType, not in eventData.
                const int PBT_APMSUSPEND              = 0x0004;
                const int PBT_APMRESUMESUSPEND        = 0x0007;
                const int PBT_APMRESUMEAUTOMATIC      = 0x0012;

                if (eventType == PBT_APMSUSPEND) ClockGuard.onSuspend();
                else if (eventType is PBT_APMRESUMESUSPEND or PBT_APMRESUMEAUTOMATIC) ClockGuard.onResume();
                return Native.NO_ERROR;

            default:
                return Native.ERROR_CALL_NOT_IMPLEMENTED;   // 120
        }
    }

    // RegisterServiceCtrlHandlerExW's status handle is not thread-safe.
    // Two updates that finish close together once handed the same state but
    // different checkpoints, and the later one could land first.
    private static readonly object _statusLock = new();

    private static void report(int state, int exitCode = Native.NO_ERROR, int waitHint = 0)
    {
        lock (_statusLock)
        {
            Native.SERVICE_STATUS status = new()
            {
                dwServiceType = Native.SERVICE_WIN32_OWN_PROCESS,
                dwCurrentState = state,
                dwControlsAccepted = state == Native.SERVICE_START_PENDING
                    ? 0
                    : Native.SERVICE_ACCEPT_STOP | Native.SERVICE_ACCEPT_SHUTDOWN
                        | Native.SERVICE_ACCEPT_POWEREVENT | Native.SERVICE_ACCEPT_TIMECHANGE,
                dwWin32ExitCode = exitCode,
                dwWaitHint = waitHint,
                // Progress counter for SCM hang detection: raised on every
                // pending report, 0 once the state has settled.
                dwCheckPoint = state is Native.SERVICE_RUNNING or Native.SERVICE_STOPPED ? 0 : ++_checkPoint,
            };

            if (!Native.SetServiceStatus(_statusHandle, ref status)) {
                wLogger.log($"[Service] Failed to report the status. (state={state}, error={Marshal.GetLastWin32Error()})");
            }
        }
    }
}
