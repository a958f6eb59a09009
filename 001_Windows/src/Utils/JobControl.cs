/*
 * Stops and restarts the application's background components as a group, and waits for running
 * backup and purge work to finish. stop shuts down six components and start brings the same six
 * back in a different order. Each call is wrapped on its own, so one failing component is logged
 * and never keeps the others from stopping or starting. waitForIdleAsync only reads the running
 * flags of BackupService and PurgeService and changes no job state itself.
 */
using System.Threading;
using System.Threading.Tasks;
using norveRio;

namespace BelvoVex.Utils;

/// <summary>
/// Stops and restarts the background jobs.
/// </summary>
public static class JobControl
{
    /// <summary>
    /// With 30000 ms and polls every 250 ms, the wait gives up after at most 120 polls.
    /// </summary>
    private const int _idleTimeoutMs = 30000;
    private const int _idlePollMs = 250;

    /// <summary>
    /// Stops the background jobs.
    /// </summary>
    public static void stop()
    {
        // Each call has its own try/catch, so a failure is logged and the remaining jobs still
        // stop.
        try { SessionJob.stop(); } catch (Exception ex) { wLogger.log(ex, "[Job] Failed to stop the session job."); }
        try { StoreSync.stop(); } catch (Exception ex) { wLogger.log(ex, "[Job] Failed to stop the store sync."); }
        try { BackupJob.stop(); } catch (Exception ex) { wLogger.log(ex, "[Job] Failed to stop the backup job."); }
        try { PurgeJob.stop(); } catch (Exception ex) { wLogger.log(ex, "[Job] Failed to stop the purge job."); }
        try { CounterServiceJob.stop(); } catch (Exception ex) { wLogger.log(ex, "[Job] Failed to stop the counter service watch."); }
        try { Prirafen.deinitialize(); } catch (Exception ex) { wLogger.log(ex, "[Job] Failed to stop the client link."); }

        wLogger.log("[Job] Stopped the background jobs.");
    }

    /// <summary>
    /// Restarts the background jobs.
    /// </summary>
    public static void start()
    {
        // Restart order is counter service watch, client link, store sync, session, backup, then
        // purge.
        try { CounterServiceJob.start(); } catch (Exception ex) { wLogger.log(ex, "[Job] Failed to restart the counter service watch."); }
        try { Prirafen.initialize(); } catch (Exception ex) { wLogger.log(ex, "[Job] Failed to restart the client link."); }
        try { StoreSync.start(); } catch (Exception ex) { wLogger.log(ex, "[Job] Failed to restart the store sync."); }
        try { SessionJob.start(); } catch (Exception ex) { wLogger.log(ex, "[Job] Failed to restart the session job."); }
        try { BackupJob.start(); } catch (Exception ex) { wLogger.log(ex, "[Job] Failed to restart the backup job."); }
        try { PurgeJob.start(); } catch (Exception ex) { wLogger.log(ex, "[Job] Failed to restart the purge job."); }

        wLogger.log("[Job] Restarted the background jobs.");
    }

    /// <summary>
    /// Waits until the backup or purge jobs finish.
    /// </summary>
    /// <param name="report">Progress report</param>
    /// <param name="token">Cancellation token</param>
    /// <returns>Task</returns>
    public static async Task waitForIdleAsync(Action? report, CancellationToken token)
    {
        var waited = 0;

        while (BackupService.isRunning || PurgeService.isRunning)
        {
            token.ThrowIfCancellationRequested();

            // waited counts only the delay time, not time spent in report or the checks, so real
            // elapsed time can exceed 30 s; after giving up the task completes normally, and only
            // the log shows the timeout.
            if (waited >= _idleTimeoutMs)
            {
                wLogger.log("[Job] Gave up waiting for the background jobs.");
                break;
            }

            report?.Invoke();

            // Cancellation surfaces as an OperationCanceledException, either from the check above
            // or from this delay.
            await Task.Delay(_idlePollMs, token);
            waited += _idlePollMs;
        }
    }
}
