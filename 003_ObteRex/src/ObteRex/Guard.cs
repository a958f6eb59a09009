/*
 * Runs the service as a set of background worker threads that share one cancellation token, plus a
 * housekeeping loop on its own thread. `start` seeds the instance id, tries to enable the system
 * time privilege and applies the time zone rights once before any worker starts. `stop` then
 * cancels the shared token and joins each thread. Housekeeping wakes every 30 seconds, or sooner
 * when `requestUpdateCheck` signals it. Each pass marks the version healthy, re-checks rights,
 * runs the update check and purges old logs. `snapshot` gathers the current state of the other
 * guards into one response object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

using WLogger = norveRio.wLogger;

namespace ObteRex;

// ------------------------------------------------------------
// Orchestrates the whole service. Every worker runs on its own background thread:
//   TimeZone, Pipe, Clock, RustDesk
//   Housekeeping -- health marking, rights re-check, update check and daily log purge
// ------------------------------------------------------------
internal static class Guard
{
    /// <summary>
    /// Also the wait timeout of the housekeeping loop, so the longer intervals below are only
    /// tested on a wake. A due task can run up to about 30 seconds late.
    /// </summary>
    private const int _housekeepingMs = 30 * 1000;  // policy self-heal + log purge
    private const int _rightsIntervalMs = 5 * 60 * 1000;
    private const int _updateIntervalMs = 10 * 60 * 1000;
    private const int _logKeepDays = 30;

    /// <summary>
    /// Filled by `startThread` and emptied by `stop`, which joins every entry before clearing it.
    /// </summary>
    private static readonly
        List<Thread> _threads = [];
    // Wakes the housekeeping thread up for an immediate update check. Safe to signal at any
    // time since the consumer handles it on its own thread.
    private static readonly
        AutoResetEvent _updateWake = new(false);
    /// <summary>
    /// Created anew by each `start`; its token is shared by all five workers and cancelled in
    /// `stop`.
    /// </summary>
    private static CancellationTokenSource? _cts;
    /// <summary>
    /// Invoked once by housekeeping after `UpdateGuard.tryUpdate` reports success, so the host can
    /// shut the service down.
    /// </summary>
    private static Action? _requestStop;
    /// <summary>
    /// Health marking and update checks only run when this is true; console mode skips both.
    /// </summary>
    private static bool _isService;

    public static void start(bool isService, Action requestStop)
    {
        _isService = isService;
        _requestStop = requestStop;
        _cts = new CancellationTokenSource();
        var token = _cts.Token;

        // Format "N" gives 32 hex digits without hyphens. An id that is already set is kept.
        if (string.IsNullOrEmpty(Config.instanceId))
        {
            Config.instanceId = Guid.NewGuid().ToString("N");
        }
        // A failure here is only logged, and startup goes on without the privilege.
        if (!Native.enablePrivilege("SeSystemtimePrivilege", out var error))
        {
            WLogger.log($"[Service] Failed to enable the system time privilege. (error={error})");
        }
        if (string.IsNullOrEmpty(Config.timeZoneId))
        {
            WLogger.log("[Service] No time zone is pinned yet. Only reporting until one is set.");
        }

        // Enforce the time zone rights before any worker starts.
        RightsGuard.ensure();

        // Each worker gets the same token, so one `Cancel` in `stop` reaches all of them.
        startThread("TimeZone", () => ZoneGuard.run(token));
        startThread("Pipe", () => PipeServer.run(token));
        startThread("Clock", () => ClockGuard.run(token));
        startThread("RustDesk", () => RustDeskGuard.run(token));
        startThread("Housekeeping", () => housekeeping(token));

        WLogger.log($"[Service] Started. (version={UpdateGuard.runningLabel}, timeZone={Config.timeZoneId ?? "-"}, mode={(isService ? "service" : "console")})");
    }

    /// <summary>
    /// `RustDeskGuard.stop` is called before the token is cancelled. Each thread then gets up to 5
    /// seconds to exit, so with five workers the wait is at most 25 seconds.
    /// </summary>
    public static void stop()
    {
        RustDeskGuard.stop();
        _cts?.Cancel();

        foreach (var thread in _threads)
        {
            if (!thread.Join(5_000))
            {
                WLogger.log($"[Service] A worker did not stop in time. ({thread.Name})");
            }
        }
        _threads.Clear();
        WLogger.log("[Service] Stopped.");
    }

    public static void requestUpdateCheck()
    {
        _updateWake.Set();
    }

    /// <summary>
    /// The catch keeps an exception in one worker from ending the process; the failed worker is
    /// logged and not restarted. Background threads also do not keep the process alive.
    /// </summary>
    private static void startThread(string name, Action body)
    {
        var thread = new Thread(() =>
        {
            try
            {
                body();
            }
            catch (Exception error)
            {
                WLogger.log(error, $"[Service] A worker stopped by an error. ({name})");
            }
        })
        { IsBackground = true, Name = name };
        _threads.Add(thread);
        thread.Start();
    }

    private static void housekeeping(CancellationToken token)
    {
        // TickCount64 is used because it does not move when the system clock or time zone changes.
        var startup = Environment.TickCount64;
        var healthy = false;
        // The first rights enforcement already runs right after start (before any worker spins
        // up), so the first re-check waits one interval on top of that.
        var rightsCheckAt = startup + _rightsIntervalMs;
        var updateCheckAt = startup + _updateIntervalMs;
        // MinValue never equals a real date, so the first pass always purges.
        var purgedFor = DateTime.MinValue;
        var updateRequested = false;
        // WaitAny returns 0 for an update request, 1 for cancellation, or WaitTimeout after 30
        // seconds with neither.
        var wakeHandles = new WaitHandle[] { _updateWake, token.WaitHandle };

        while (!token.IsCancellationRequested)
        {
            var wake = WaitHandle.WaitAny(wakeHandles, _housekeepingMs);
            if (token.IsCancellationRequested)
            {
                break;
            }
            try
            {
                var now = Environment.TickCount64;

                // With the 30 second waits, the first pass at or after 300000 ms of uptime marks
                // the version healthy, exactly once per run.
                if (_isService && !healthy && now - startup >= 5 * 60 * 1000)
                {
                    healthy = true;
                    UpdateGuard.markHealthy();
                    WLogger.log($"[Update] Marked this version as healthy. ({UpdateGuard.runningLabel})");
                }

                if (now >= rightsCheckAt)
                {
                    rightsCheckAt = now + _rightsIntervalMs;
                    RightsGuard.ensure();
                }

                // The flag outlives a busy session, so a request made during a live session still
                // runs once the session ends.
                if (wake == 0)
                {
                    updateRequested = true;
                }
                if (_isService)
                {
                    // Defer the update while a remote support session is live so shutting the
                    // service down (update swap) never kicks a connected viewer mid-session.
                    if (updateRequested || now >= updateCheckAt)
                    {
                        // While busy, neither the flag nor `updateCheckAt` changes, so the check
                        // is retried on every wake.
                        if (RustDeskGuard.isBusy == false)
                        {
                            var trigger = updateRequested ? "request" : "interval";

                            updateRequested = false;
                            // The next interval is scheduled even when `tryUpdate` returns false,
                            // so a failed check waits a full 10 minutes.
                            updateCheckAt = now + _updateIntervalMs;
                            if (UpdateGuard.tryUpdate(trigger))
                            {
                                _requestStop?.Invoke();
                                // The loop ends here without purging logs, because the service is
                                // being stopped.
                                break;
                            }
                        }
                    }
                }

                // Compares local dates, so the purge runs once per calendar day and also after a
                // time zone change moves the date.
                if (DateTime.Today != purgedFor)
                {
                    purgedFor = DateTime.Today;
                    purgeLogs();
                }
            }
            catch (Exception error)
            {
                WLogger.log(error, "[Service] Failed on housekeeping.");
            }
        }
    }

    /// <summary>
    /// Deletes only top-level `*.log` files in `_logs` whose last write time is more than 30 days
    /// older than now. Any error stops the rest of the purge and is only logged.
    /// </summary>
    private static void purgeLogs()
    {
        try
        {
            var logDirectory = Path.Combine(UpdateGuard.installDirectory, "_logs");

            if (Directory.Exists(logDirectory) == false)
            {
                return;
            }
            var threshold = DateTime.Now.AddDays(-_logKeepDays);

            foreach (var file in Directory.GetFiles(logDirectory, "*.log"))
            {
                if (File.GetLastWriteTime(file) < threshold)
                {
                    File.Delete(file);
                }
            }
        }
        catch (Exception error)
        {
            WLogger.log(error, "[Service] Failed to purge old logs.");
        }
    }

    /// <summary>
    /// Each field is read from its guard at call time, with no common lock, so the values may come
    /// from slightly different moments. `sinceSeq` is handed to `EventStore.since`.
    /// </summary>
    public static Lanrenor.CounterServiceResponse snapshot(long sinceSeq)
    {
        var desiredZoneId = Config.timeZoneId;
        var state = ZoneGuard.read(desiredZoneId);

        return new Lanrenor.CounterServiceResponse
        {
            v = 1,
            guardId = Config.instanceId,
            serviceVersion = UpdateGuard.runningLabel,
            desiredTimeZoneId = desiredZoneId,
            currentTimeZoneId = state.currentId,
            dstDisabled = state.dstDisabled,
            isZoneOk = state.isOk,
            usersCanChangeZone = RightsGuard.usersCanChangeZone,
            autoTimeZoneOn = RightsGuard.autoTimeZoneOn,
            clockState = ClockGuard.state,
            lastClockCheckMs = ClockGuard.lastCheckMs,
            lastClockOffsetMs = ClockGuard.lastOffsetMs,
            lastClockProvider = ClockGuard.lastProvider,
            events = EventStore.since(sinceSeq),
            rustDeskActive = RustDeskGuard.isActive,
        };
    }
}
