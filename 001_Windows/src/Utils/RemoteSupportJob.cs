using Lanrenor;
using BelvoVex.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using norveRio;

namespace BelvoVex.Utils
{
    /// <summary>
    /// The server's side of a remote support request: forwards the request to the counter service
    /// and relays every stage back to the device with <see cref="Prirafen.sendRemoteSupportResponse"/>.
    /// </summary>
    /// <remarks>
    /// The preparation runs on a pool thread once the handler has returned. Every later update is
    /// a new message to the device, correlated by the request id.
    /// </remarks>
    public static class RemoteSupportJob
    {
        /// <summary>
        /// How often the service's status is asked for while preparing.
        /// </summary>
        private const int _pollMs = 1000;

        /// <summary>
        /// An unchanged stage is repeated at least this often.
        /// </summary>
        private const int _heartbeatMs = 5000;

        /// <summary>
        /// How long the service may stop answering before the request is treated as lost.
        /// </summary>
        private const int _serviceSilenceMs = 20000;

        /// <summary>
        /// An upper bound on one request. Every stage is bounded already, so this only guards
        /// against a loop that stops advancing.
        /// </summary>
        private const int _jobLimitMs = 420000;

        /// <summary>
        /// The progress sent when there is none to report.
        /// </summary>
        private const int _noProgress = 255;

        /// <summary>
        /// One request at a time, server-wide.
        /// </summary>
        private static bool _isRunning;
        private static readonly object _lock = new object();

        /// <summary>
        /// What a manager screen should show about the remote-support switch right now.
        /// </summary>
        public static RemoteSupportLiveState liveState
        {
            get
            {
                lock (_lock)
                {
                    // A running request shows Preparing whatever the service last reported. Only
                    // the flag is read under the lock.
                    if (_isRunning)
                    {
                        return RemoteSupportLiveState.Preparing;
                    }
                }

                return CounterServiceJob.latest?.response?.rustDeskActive == true
                    ? RemoteSupportLiveState.On
                    : RemoteSupportLiveState.Off;
            }
        }

        /// <summary>
        /// Accepts <paramref name="ticket"/> and starts preparing.
        /// <paramref name="ticketBytes"/> and <paramref name="signature"/> are passed to the
        /// service unchanged, so the signature is checked over exactly the bytes the device signed.
        /// </summary>
        public static void begin(string id0, string id1, uint requestId, byte[] ticketBytes, byte[] signature, RemoteSupportTicket ticket)
        {
            lock (_lock)
            {
                // The check and the claim share one lock, so two requests arriving together cannot
                // both start. The refused request gets Busy without touching the running one.
                if (_isRunning)
                {
                    Prirafen.sendRemoteSupportResponse(id0, id1, requestId, RemoteSupportState.Failed,
                        RemoteSupportError.Busy, _noProgress);
                    return;
                }

                _isRunning = true;
            }

            // The job runs on a pool thread and is not awaited. runAsync catches every exception
            // inside its try and releases the slot in finally.
            Task.Run(() => runAsync(id0, id1, requestId, ticketBytes, signature, ticket));
        }

        private static async Task runAsync(string id0, string id1, uint requestId,
                                           byte[] ticketBytes, byte[] signature, RemoteSupportTicket ticket)
        {
            string target = ticket.managerName + " (" + ticket.managerId + ")";

            try
            {
                wLogger.log("[RemoteSupport] Requested. (by=" + ticket.managerId + ", request=" + requestId + ")");
                SystemLog.write(
                    SystemLogAction.RemoteSupportRequested,
                    target
                );

                Prirafen.sendRemoteSupportResponse(id0, id1, requestId, RemoteSupportState.Accepted,
                    RemoteSupportError.None, _noProgress);

                (RemoteSupportState state, RemoteSupportError error, int progress, string sealedB64, string id, bool borrowed) = await driveAsync(id0, id1, requestId, ticketBytes, signature);

                if (state == RemoteSupportState.Ready && sealedB64 != null)
                {
                    // A malformed payload throws here. The catch below then reports Internal
                    // instead of Ready.
                    byte[] sealedBytes = Convert.FromBase64String(sealedB64);

                    Prirafen.sendRemoteSupportResponse(id0, id1, requestId, RemoteSupportState.Ready,
                        RemoteSupportError.None, 100, sealedBytes);

                    //Sent twice more, in case the first one is lost on the way.
                    _ = Task.Run(async () =>
                    {
                        // The delays add up, so the copies go out about 1.5 s and 4.5 s after the
                        // first. This task outlives the slot release in finally, so a later
                        // request may already be running while these copies still carry this
                        // requestId.
                        foreach (int ms in new[] { 1500, 3000 })
                        {
                            await Task.Delay(ms);
                            Prirafen.sendRemoteSupportResponse(id0, id1, requestId, RemoteSupportState.Ready,
                                RemoteSupportError.None, 100, sealedBytes);
                        }
                    });

                    SystemLog.write(
                        SystemLogAction.RemoteSupportReady,
                        target,
                        new Dictionary<string, string>
                        {
                            ["rustdeskId"] = id ?? string.Empty
                        },
                        null,
                        new Dictionary<string, int>
                        {
                            ["rustDeskMode"] = borrowed ? 2 : 1
                        }
                    );
                    wLogger.log("[RemoteSupport] Ready. (by=" + ticket.managerId + ", id=" + id + ", borrowed=" + borrowed + ")");
                    return;
                }

                Prirafen.sendRemoteSupportResponse(id0, id1, requestId, RemoteSupportState.Failed, error, progress);
                SystemLog.write(
                    SystemLogAction.RemoteSupportFailed,
                    target,
                    null,
                    null,
                    new Dictionary<string, int>
                    {
                        ["remoteSupportError"] = (int)error
                    }
                );
                wLogger.log("[RemoteSupport] Failed to prepare. (by=" + ticket.managerId + ", error=" + error + ")");
            }
            catch (Exception ex)
            {
                wLogger.log(ex, "[RemoteSupport] Failed to run a remote support request.");
                Prirafen.sendRemoteSupportResponse(id0, id1, requestId, RemoteSupportState.Failed, RemoteSupportError.Internal, _noProgress);
            }
            finally
            {
                lock (_lock)
                {
                    _isRunning = false;
                }

                //Refreshes the service state so the switch screen no longer shows the request.
                CounterServiceJob.pollNowAsync();
            }
        }

        /// <summary>
        /// Drives the service until its request reaches Ready or Failed. Returns Ready with the
        /// sealed payload the device will open, or Failed with the reason.
        /// </summary>
        private static async Task<(RemoteSupportState State, RemoteSupportError Error, int Progress,
                                   string SealedB64, string Id, bool Borrowed)> driveAsync(string id0, string id1, uint requestId,
            byte[] ticketBytes, byte[] signature)
        {
            //One retry after a short pause when the service did not answer the first call.
            CounterServiceLink.Reply begin = await CounterServiceLink.remoteSupportBeginAsync(ticketBytes, signature);

            // Only NoResponse is retried, after 2 s. Every other availability fails at once.
            if (begin.availability == CounterServiceLink.Availability.NoResponse)
            {
                await Task.Delay(2000);
                begin = await CounterServiceLink.remoteSupportBeginAsync(ticketBytes, signature);
            }

            // An Ok reply without a body counts as unreachable as well.
            if (begin.availability != CounterServiceLink.Availability.Ok || begin.response == null)
            {
                wLogger.log("[RemoteSupport] Failed to reach the counter service. (" + begin.availability + ")");
                return (RemoteSupportState.Failed, RemoteSupportError.ServiceUnreachable, _noProgress, null, null, false);
            }

            CounterServiceResponse r0 = begin.response;

            // Denied is checked before the remote-support result. The update check is not awaited,
            // and the request fails either way.
            if (r0.result == (int)CounterServiceResult.Denied)
            {
                CounterServiceLink.checkUpdateAsync();
                return (RemoteSupportState.Failed, RemoteSupportError.WatchdogDenied, _noProgress, null, null, false);
            }

            switch ((CounterServiceRemoteResult)r0.remoteSupportResult)
            {
                // Ok without a job id falls through to default and is reported as Internal.
                case CounterServiceRemoteResult.Ok when !string.IsNullOrEmpty(r0.remoteSupportJobId):
                    break;

                case CounterServiceRemoteResult.Busy:
                    return (RemoteSupportState.Failed, RemoteSupportError.Busy, _noProgress, null, null, false);

                case CounterServiceRemoteResult.Rejected:
                    RemoteSupportError reason = (RemoteSupportError)r0.remoteSupportError;
                    // A rejection without a reason is reported as Rejected, so the device never
                    // gets Failed with None from here.
                    return (RemoteSupportState.Failed, reason == RemoteSupportError.None ? RemoteSupportError.Rejected : reason, _noProgress, null, null, false);

                default:
                    return (RemoteSupportState.Failed, RemoteSupportError.Internal, _noProgress, null, null, false);
            }

            string jobId = r0.remoteSupportJobId;
            // TickCount64 does not follow wall-clock changes and does not wrap the way the 32-bit
            // TickCount does.
            long started = Environment.TickCount64;
            // Silence is measured from the begin reply, so a service that never answers a status
            // poll fails about 20 s after that reply.
            long lastAnswer = started;
            long lastSent = started;
            // These match the Accepted message already sent by runAsync, so an unchanged Accepted
            // stage is first repeated only after the heartbeat.
            RemoteSupportState lastState = RemoteSupportState.Accepted;
            int lastProgress = _noProgress;

            while (true)
            {
                await Task.Delay(_pollMs);
                long now = Environment.TickCount64;

                // 420000 ms is 7 minutes, counted from after the begin reply, so the begin call
                // and its retry are not included.
                if (now - started > _jobLimitMs)
                {
                    return (RemoteSupportState.Failed, RemoteSupportError.PrepareSlow, _noProgress, null, null, false);
                }

                CounterServiceLink.Reply status = await CounterServiceLink.remoteSupportStatusAsync(jobId);

                if (status.availability != CounterServiceLink.Availability.Ok || status.response == null)
                {
                    // With a poll every second, this allows roughly twenty failed polls in a row,
                    // fewer if each call itself takes long.
                    if (now - lastAnswer > _serviceSilenceMs)
                    {
                        return (RemoteSupportState.Failed, RemoteSupportError.ServiceUnreachable, _noProgress, null, null, false);
                    }

                    continue;
                }

                lastAnswer = now;
                CounterServiceResponse r = status.response;

                // Unknown is checked before the stage, so a forgotten job never reaches the state
                // comparison below.
                if (r.remoteSupportResult == (int)CounterServiceRemoteResult.Unknown)
                {
                    //The service no longer knows this job; there is nothing left that could
                    //become ready.
                    return (RemoteSupportState.Failed, RemoteSupportError.ServiceUnreachable, _noProgress, null, null, false);
                }

                RemoteSupportState state = (RemoteSupportState)r.remoteSupportState;

                if (state == RemoteSupportState.Ready)
                {
                    // Progress is reported as 100 on Ready, whatever the service sent.
                    return (RemoteSupportState.Ready, RemoteSupportError.None, 100, r.remoteSupportSealed, r.rustDeskId, r.rustDeskBorrowed);
                }

                if (state == RemoteSupportState.Failed)
                {
                    // The service's own error and progress are passed through unchanged.
                    return (RemoteSupportState.Failed, (RemoteSupportError)r.remoteSupportError, r.remoteSupportProgress, null, null, false);
                }

                // Any change of stage or progress is sent at once. An unchanged one is repeated
                // only after 5 s, at the next poll, since polls come every second.
                if (state == lastState && r.remoteSupportProgress == lastProgress && now - lastSent < _heartbeatMs)
                {
                    continue;
                }

                Prirafen.sendRemoteSupportResponse(id0, id1, requestId, state, RemoteSupportError.None, r.remoteSupportProgress);
                lastState = state;
                lastProgress = r.remoteSupportProgress;
                lastSent = now;
            }
        }
    }
}
