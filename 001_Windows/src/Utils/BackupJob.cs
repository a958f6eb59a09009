/*
 * Runs scheduled backups on a background polling loop that wakes every 30 seconds or when wake is
 * signalled. On each pass it checks that the database is ready and backups are enabled, then
 * compares the current time with the next slot that BackupSchedule computes from the last
 * successful backup. When a slot is due it calls BackupService.runAsync, and handle updates the
 * shared static state: the success anchor, a retry backoff deadline after failures, and a flag
 * that limits failure toasts. start must run before the loop does anything; reschedule and wake
 * only nudge a loop that is already running.
 */
using BelvoVex.Controls;
using BelvoVex.Models;
using norveRio;

namespace BelvoVex.Utils
{
    public static class BackupJob
    {
        // ============================
        // === Constants            ===
        // ============================

        private const int _tickMs              = 30_000;
        /// <summary>
        /// 600,000 ms is ten minutes. After a failed attempt, the loop skips every tick until this
        /// much timer time has passed.
        /// </summary>
        private const int _retryBackoffMs      = 600_000;
        private const string _failNotifyKey    = "BackupFailNotify";
        /// <summary>
        /// 3,600,000 ms is one hour, the gap between repeated failure notifications while failures
        /// continue.
        /// </summary>
        private const int _failNotifyIntervalMs = 3_600_000;

        /// <summary>
        /// The initial count is 0 and the maximum is 1, so any number of wake calls made before the
        /// loop waits collapse into one pending signal.
        /// </summary>
        private static readonly SemaphoreSlim _wake = new SemaphoreSlim(0, 1);

        // ============================
        // === Fields               ===
        // ============================

        private static CancellationTokenSource _cts;
        /// <summary>
        /// The running loop task. start checks it so that only one loop runs at a time.
        /// </summary>
        private static Task _loop;
        /// <summary>
        /// Local time of the last successful backup, used as the schedule anchor. DateTime.MinValue
        /// means none is known, so the next eligible tick backs up at once.
        /// </summary>
        private static DateTime _lastSuccessLocal;
        /// <summary>
        /// Deadline on the wCommon.getTimerMsLong scale; ticks before it are skipped. Zero means no
        /// backoff is pending.
        /// </summary>
        private static long _nextAttemptTimer;
        /// <summary>
        /// Set after a failed attempt, so a run of consecutive failures raises one toast instead of
        /// one per attempt.
        /// </summary>
        private static bool _lastRunFailed;

        // ============================
        // === Methods              ===
        // ============================

        /// <summary>
        /// Starts the backup loop.
        /// </summary>
        public static void start()
        {
            // A loop that is still running is left alone. One that has ended, including after an
            // unexpected exception, can be started again.
            if (_loop != null && !_loop.IsCompleted) return;

            // The anchor comes from the backups already in the directory, so a restart keeps the
            // schedule instead of backing up immediately.
            _lastSuccessLocal = BackupStore.getLastBackupAt(BackupStore.getDirectory()) ?? DateTime.MinValue;
            _cts              = new CancellationTokenSource();
            // _cts.Token is read here on the calling thread; the loop itself only receives the
            // token.
            _loop             = Task.Run(() => loop(_cts.Token));

            wLogger.log($"[Backup] Started. (lastSuccess={(_lastSuccessLocal == DateTime.MinValue ? "none" : _lastSuccessLocal.ToString("yyyy-MM-dd HH:mm:ss"))})");
        }

        /// <summary>
        /// Stops the backup loop.
        /// </summary>
        public static void stop()
        {
            // Cancellation ends the loop at its next await. stop does not wait for that, and a
            // backup in progress receives the same token, so it ends as Canceled.
            _cts?.Cancel();
            _cts = null;
            _loop = null;
        }

        /// <summary>
        /// Wakes up the backup loop to check the schedule immediately.
        /// </summary>
        public static void wake()
        {
            // When a signal is already pending, the semaphore is at its maximum of one and Release
            // throws. The pending signal already guarantees a prompt check, so the exception is
            // dropped.
            try { _wake.Release(); }
            catch (SemaphoreFullException) { }
        }

        /// <summary>
        /// Re-anchors the schedule after a settings change.
        /// </summary>
        public static void reschedule()
        {
            // Re-reading the store lets a changed directory supply its own last backup as the
            // anchor.
            _lastSuccessLocal = BackupStore.getLastBackupAt(BackupStore.getDirectory()) ?? DateTime.MinValue;
            // Clearing the backoff lets a new schedule take effect without waiting out an earlier
            // failure.
            _nextAttemptTimer = 0;

            // The loop checks right away rather than at its next 30-second tick.
            wake();
        }

        /// <summary>
        /// Gets the next scheduled run time for display.
        /// </summary>
        public static DateTime? getNextRunAt()
        {
            var backup = Global.settings.backup;
            if (backup.isEnabled() == false) return null;

            // Before start has loaded an anchor, the store is read directly, so the displayed time
            // matches what the loop will use.
            var anchor = _lastSuccessLocal == DateTime.MinValue
                ? BackupStore.getLastBackupAt(BackupStore.getDirectory()) ?? DateTime.MinValue
                : _lastSuccessLocal;

            // With no previous backup, the loop runs on its next eligible tick, so the answer is
            // now.
            if (anchor == DateTime.MinValue) return DateTime.Now;

            return BackupSchedule.getNextRunAt(
                backup.getCycle(),
                backup.hour,
                backup.minute,
                backup.dayOfWeek,
                anchor);
        }

        // ============================
        // === Core                 ===
        // ============================

        /// <summary>
        /// Polling loop. Runs a backup when the schedule is crossed.
        /// </summary>
        private static async Task loop(CancellationToken token)
        {
            try
            {
                while (token.IsCancellationRequested == false)
                {
                    // Waiting comes first, so the first check happens up to 30 seconds after start
                    // unless wake is called.
                    await waitOrWake(_tickMs, token);

                    // continue returns to the wait, so a database that is not ready, or backups
                    // that are disabled, are rechecked on every tick.
                    if (Global.isDbReady == false) continue;

                    var backup = Global.settings.backup;
                    if (backup.isEnabled() == false) continue;

                    // During the backoff after a failure, the schedule is not consulted at all.
                    if (_nextAttemptTimer != 0 && wCommon.getTimerMsLong() < _nextAttemptTimer) continue;

                    var now = DateTime.Now;

                    // The clock moved backwards. Re-anchor.
                    if (_lastSuccessLocal > now)
                    {
                        // An anchor in the future would make getNextRunAt return a slot after it,
                        // delaying backups until the clock caught up. Anchoring to now makes the
                        // next slot follow the current time.
                        wLogger.log("[Backup] The clock moved backwards. Re-anchored the schedule.");
                        _lastSuccessLocal = now;
                        continue;
                    }

                    // No anchor means no backup is known, so the schedule check is skipped and a
                    // backup starts right away.
                    if (_lastSuccessLocal != DateTime.MinValue)
                    {
                        var next = BackupSchedule.getNextRunAt(
                            backup.getCycle(),
                            backup.hour,
                            backup.minute,
                            backup.dayOfWeek,
                            _lastSuccessLocal);

                        // Example: a daily 02:00 schedule with a last success at 02:00:40 gives
                        // 02:00 the following day, so every tick before then continues.
                        if (now < next) continue;
                    }

                    // The token is the loop's own, so stop also cancels a scheduled backup in
                    // progress. handle runs on this loop thread.
                    handle(await BackupService.runAsync(BackupTrigger.Scheduled, null, token));
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // Any other exception ends the loop. The completed task then lets start launch a
                // new one.
                wLogger.log(ex, "[Backup] Loop terminated by error.");
            }
        }

        /// <summary>
        /// Decides what to do with the result of a backup attempt.
        /// </summary>
        private static void handle(BackupOutcome outcome)
        {
            switch (outcome.result)
            {
                case BackupResult.Success:
                    // The anchor is the finish time, not the slot time. For example, an hourly
                    // schedule at minute 0 with a backup ending at 10:03 makes the next slot
                    // 11:00.
                    _lastSuccessLocal = DateTime.Now;
                    _nextAttemptTimer = 0;

                    // Old backups are pruned by keepDays only after a new one has succeeded.
                    BackupStore.sweep(BackupStore.getDirectory(), Global.settings.backup.keepDays);
                    notify(L.i["SysBackup_NotifyDone"], outcome.fileName + " · " + wCommon.byteSizeToString(outcome.bytes));

                    _lastRunFailed = false;
                    break;

                case BackupResult.Failed:
                    // The next attempt comes ten minutes later by the timer, even if a schedule
                    // slot falls earlier.
                    _nextAttemptTimer = wCommon.getTimerMsLong() + _retryBackoffMs;

                    // The first failure in a run always notifies. Because of the ||,
                    // wCommon.isTimedout is consulted, with this key and the one-hour interval,
                    // only for repeated failures.
                    if (_lastRunFailed == false || wCommon.isTimedout(_failNotifyKey, _failNotifyIntervalMs))
                        notify(L.i["SysBackup_NotifyFail"], outcome.message ?? L.i["SysBackup_UnknownError"]);

                    _lastRunFailed = true;
                    break;

                case BackupResult.AlreadyRunning:
                    // No backoff is set, so the next tick, 30 seconds later, tries again.
                    wLogger.log("[Backup] A backup is already running. Skipped this cycle.");
                    break;

                // The schedule is not re-anchored. Try again on the next tick.
                case BackupResult.Canceled:
                    break;
            }
        }

        /// <summary>
        /// Shows a toast popup on the UI thread.
        /// </summary>
        private static void notify(string title, string message)
        {
            // Application.Current is null when no WPF application object exists, and then there is
            // nowhere to show a toast.
            var app = System.Windows.Application.Current;
            if (app == null) return;

            try
            {
                // Invoke is synchronous, so the loop thread waits until the UI thread has run
                // Notify.show. An exception from it is logged here and does not end the loop.
                app.Dispatcher.Invoke(() => Notify.show(title, message));
            }
            catch (Exception ex)
            {
                wLogger.log(ex, "[Backup] Failed to show the notification.");
            }
        }

        /// <summary>
        /// Waits for a wake signal or a timeout, whichever comes first.
        /// </summary>
        private static async Task waitOrWake(int waitMs, CancellationToken token)
        {
            // More requests since the wait started count as a single wake.
            if (await _wake.WaitAsync(waitMs, token) == false) return;

            // A zero timeout never blocks; the drain stops as soon as no signal is pending.
            while (await _wake.WaitAsync(0, token)) { }
        }
    }
}
