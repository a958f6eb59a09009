using System.Windows;
using System.Windows.Threading;
using Lanrenor;
using static BelvoVex.Utils.CounterServiceLink;

namespace BelvoVex.Utils;

/// <summary>
/// Watches the database and, when it goes down, asks the counter service to start it again.
///
/// <para>How it is watched:
///   1. The database is pinged every <see cref="_okIntervalMs"/> (every <see cref="_downIntervalMs"/> while down), waiting up to <see cref="_pingTimeoutMs"/>.
///   2. After <see cref="_failuresToDown"/> failed pings in a row, or when the service is stopped, it is marked 'down'.
/// <see cref="tickAsync"/> runs only one at a time.
/// </para>
///
/// <para>When it goes down and the database is local, the counter service is asked to start the database service.
/// The 'Repair' button asks right away and waits up to 20 seconds for the database to answer.
/// </para>
/// </summary>
public static class DbHealth {
    /// <summary>The interval between steps when it's ok (ms)</summary>
    const int _okIntervalMs = 10_000;
    /// <summary>The interval between attempts when something goes down (ms)</summary>
    const int _downIntervalMs = 5_000;
    /// <summary>The time taken to wait for the D ping (ms)</summary>
    const int _pingTimeoutMs = 3_000;
    /// <summary>Failed pings in a row before it is marked down.</summary>
    const int _failuresToDown = 2;

    /// <summary>* Attempts to revive automatically</summary>
    const int _autoAttempts = 3;
    /// <summary>The gap between automatic start attempts (ms).</summary>
    const int _attemptGapMs = 20_000;
    /// <summary>After the 'Repair' button is pressed, how long to wait for the database (ms).</summary>
    const int _manualWaitMs = 20_000;

    /// <summary>The database service name.</summary>
    const string dbServiceName = "LanrenorMongoDB";
    /// <summary>Service states.</summary>
    const int ServiceStopped = 1;
    const int ServiceStartPending = 2;
    const int ServiceStopPending = 3;
    const int ServiceRunning = 4;
    /// <summary>Results of the start request that count as failures.</summary>
    const int ResultFailed = 1;
    const int ResultRefused = 3;

    static CancellationTokenSource? _cts;
    static Task? _loop;
    static readonly SemaphoreSlim _tickGate = new(1, 1);
    static int _failures;
    static int _attempts;
    static long _lastAttemptAt = long.MinValue / 2;
    static (bool down, Recovery recovery, bool ready) _lastSignal = (false, Recovery.None, false);

    /// <summary>Can't use database right now.</summary>
    public static bool isDown { get; private set; }
    /// <summary>The time when it went down (UTC). <c>null</c> if it's ok.</summary>
    public static DateTime? downSinceUtc { get; private set; }
    /// <summary>Why it's down / what was done to fix it.</summary>
    public static Recovery recovery { get; private set; } = Recovery.None;
    /// <summary>
    /// The last status of the database service, as reported by the counter service. <c>null</c>= Not known yet.
    /// </summary>
    public static CounterServiceLink.ServiceStatus? serviceStatus { get; private set; }

    /// <summary>
    /// There's been a change in the database state.
    /// </summary>
    public static event Action? changed;

    // ---- Lifetime -------------------------------------------------

    public static void start() {
        if (_loop is { IsCompleted: false }) { return; }
        _cts = new CancellationTokenSource();
        _loop = Task.Run(() => loop(_cts.Token));
        norveRio.wLogger.log("[DB] Started watching the database.");
    }

    public static void stop() {
        _cts?.Cancel();
        _cts = null;
        _loop = null;
    }

    /// <summary>
    /// Checks right away.
    /// Returns <c>true</c> if the database can be used.
    /// </summary>
    public static async Task<bool> checkNowAsync() {
        await tickAsync(CancellationToken.None);
        return Global.isDbReady && !isDown;
    }

    /// <summary>
    /// Called from the 'Repair' button.
    ///
    /// <para>Asks for the service to be started right away (ignoring the attempt limits) and waits for the database to respond.
    /// </para>
    /// </summary>
    public static async Task<bool> recoverNowAsync() {
        await _tickGate.WaitAsync();
        try {
            _attempts = 0;
            ServiceStatus? status = Global.isDbLocal
                ? CounterServiceLink.queryServiceStatus(dbServiceName) : null;
            serviceStatus = status;
            norveRio.wLogger.log("[DB] Recovery requested by the staff.");
            await tryRecoverAsync(status, force: true);
            raiseIfChanged();
        } finally {
            _tickGate.Release();
        }

        long until = Environment.TickCount64 + _manualWaitMs;
        while (Environment.TickCount64 < until) {
            await Task.Delay(1000);
            if (await checkNowAsync()) { return true; }
        }
        return false;
    }

    // ---- Observation ------------------------------------------------

    static async Task loop(CancellationToken token) {
        try {
            while (!token.IsCancellationRequested) {
                await Task.Delay(isDown || !Global.isDbReady ? _downIntervalMs : _okIntervalMs, token);
                await tickAsync(token);
            }
        } catch (OperationCanceledException) {
        } catch (Exception e) {
            norveRio.wLogger.log(e, "[DB] The watch loop stopped by an error.");
        }
    }

    static async Task tickAsync(CancellationToken token) {
        await _tickGate.WaitAsync(token);
        try {
            if (!Global.isDbConfigured) {
                _failures = 0;
                return;
            }

            if (await Task.Run(() => Global.pingLocalDb(_pingTimeoutMs), token)) {
                onReachable();
                return;
            }

            _failures++;
            bool local = Global.isDbLocal;
            ServiceStatus? status = local ? CounterServiceLink.queryServiceStatus(dbServiceName) : null;
            serviceStatus = status;
            // * A stopped service marks it down right away.
            bool stopped = status is { isUnknown: false, exists: true, state: ServiceStopped };

            if (!isDown && (_failures >= _failuresToDown || stopped)) {
                isDown = true;
                downSinceUtc = DateTime.UtcNow;
                recovery = local ? Recovery.None : Recovery.NotLocal;
                _attempts = 0;
                _lastAttemptAt = long.MinValue / 2;
                norveRio.wLogger.log(
                    $"[DB] Lost the connection to the database. (local={local}, {describe(status)})");
            }

            if (isDown && local) { await tryRecoverAsync(status, force: false); }
        } catch (OperationCanceledException) {
            throw;
        } catch (Exception e) {
            norveRio.wLogger.log(e, "[DB] Failed to check the database.");
        } finally {
            raiseIfChanged();
            _tickGate.Release();
        }
    }

    /// <summary>Called when the database answers.</summary>
    static void onReachable() {
        _failures = 0;
        bool wasDown = isDown;
        bool usable = Global.isDbReady;

        // * If the app started while the database could not be reached, the init is finished
        //    on the UI thread first.
        if (!usable) {
            Application? app = Application.Current;
            if (app is null) { return; }
            if (!app.Dispatcher.Invoke(Global.tryCompleteDbInit)) { return; }
            // * Let the store sync run now.
            StoreSync.wake();
        }

        if (!wasDown && usable) { return; }

        isDown = false;
        downSinceUtc = null;
        recovery = Recovery.None;
        _attempts = 0;
        norveRio.wLogger.log(usable
            ? "[DB] Reconnected to the database."
            : "[DB] The database became available after startup.");
        BelvoVex.Models.SystemLog.write(BelvoVex.Models.SystemLogAction.DbRecovered);
    }

    /// <summary>Asks the counter service to start the database service, up to <see cref="_autoAttempts"/> times unless forced.</summary>
    static async Task tryRecoverAsync(ServiceStatus? status, bool force) {
        if (!Global.isDbLocal) {
            recovery = Recovery.NotLocal;
            return;
        }
        if (status is not { isUnknown: false }) { return; }
        if (!status.Value.exists) {
            recovery = Recovery.NotInstalled;
            return;
        }
        if (status.Value.state is ServiceStopPending) { return; }
        if (status.Value.state is ServiceStartPending or ServiceRunning) {
            if (recovery != Recovery.Starting) { recovery = Recovery.None; }
            return;
        }

        // * A disabled service is not started automatically.
        if (!force) {
            if (CounterServiceLink.isServiceDisabled(dbServiceName)) {
                recovery = Recovery.Disabled;
                return;
            }
            if (_attempts >= _autoAttempts) {
                if (recovery is Recovery.Starting or Recovery.None) {
                    recovery = Recovery.Failed;
                    norveRio.wLogger.log("[DB] Gave up starting the database service automatically. (" +
                                         describe(status) + ")");
                }
                return;
            }
            if (Environment.TickCount64 - _lastAttemptAt < _attemptGapMs) { return; }
        }

        _attempts++;
        _lastAttemptAt = Environment.TickCount64;
        Reply reply = await CounterServiceLink.startDbAsync(force: force);
        if (reply.availability != CounterServiceLink.Availability.Ok
            || reply.response == null
            || (reply.response.result is ResultFailed or ResultRefused)) {
            if (recovery != Recovery.NoHelper) {
                norveRio.wLogger.log(
                    $"[DB] Failed to ask the counter service to start the database service. ({reply.availability}, result={reply.response?.result})");
            }
            recovery = Recovery.NoHelper;
            return;
        }

        CounterServiceDbState state = (CounterServiceDbState)reply.response.dbServiceState;
        norveRio.wLogger.log(
            $"[DB] Asked the counter service to start {dbServiceName}. (attempt={_attempts}, force={force}, state={state}, error={reply.response.dbStartError})");
        recovery = state switch {
            CounterServiceDbState.Disabled => Recovery.Disabled,
            CounterServiceDbState.NotInstalled => Recovery.NotInstalled,
            CounterServiceDbState.StartPending or CounterServiceDbState.Running => Recovery.Starting,
            _ => recovery,
        };
    }

    static string describe(ServiceStatus? status) {
        if (status is null) { return "service=-"; }
        ServiceStatus s = status.Value;
        if (s.isUnknown) { return "service=unknown"; }
        if (!s.exists) { return "service=missing"; }
        return $"service={s.state}, exit={s.win32ExitCode}/{s.serviceSpecificExitCode}";
    }

    /// <summary>Raises <see cref="changed"/> when the database state changes.</summary>
    static void raiseIfChanged() {
        (bool down, Recovery recovery, bool ready) signal = (isDown, recovery, Global.isDbReady);
        if (signal == _lastSignal) { return; }
        _lastSignal = signal;
        try { changed?.Invoke(); } catch (Exception e) { norveRio.wLogger.log(e, "[DB] A watcher failed to handle the change."); }
    }

    // -------------------------------------------------------------

    /// <summary>What was done about the outage.</summary>
    public enum Recovery {
        None,
        /// <summary>The service was asked to start and the database is awaited.</summary>
        Starting,
        /// <summary>The automatic attempts ran out and it still can't be reached.</summary>
        Failed,
        /// <summary>I have no way to ask the counter service.</summary>
        NoHelper,
        /// <summary>The service is disabled.</summary>
        Disabled,
        /// <summary>The service is not installed on this PC.</summary>
        NotInstalled,
        /// <summary>The database is not on this PC.</summary>
        NotLocal,
    }
}
