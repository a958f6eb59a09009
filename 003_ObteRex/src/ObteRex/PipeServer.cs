/*
 * Runs the service side of a local named pipe and also holds the client call used by the status
 * verb. run keeps creating pipe instances, blocks until a client connects and hands each connected
 * instance to serveAsync. serveAsync reads one request with a timeout, runs handle under a
 * one-slot semaphore, writes one reply and disposes the pipe. handle rejects requests that have no
 * nonce or fail isFresh, dispatches on the op name to the guard classes, then lays the op's
 * outputs over a Guard.snapshot response. The nonce dictionary and the semaphore are the state
 * shared between concurrent connections.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Lanrenor;
using norveRio;

namespace ObteRex;

/// <summary>
/// 서비스의 명명된 파이프. 요청을 한 번에 하나씩 처리하고,
/// 요청 시각과 nonce로 가로챈 요청의 재사용을 막는다.
/// </summary>
internal static class PipeServer
{
    /// <summary>
    /// Passed to every Create call; once this many instances exist, creating another fails and run
    /// retries after one second.
    /// </summary>
    private const int _maxInstances = 4;
    /// <summary>
    /// Bounds each request's read and its reply write separately, and also the final wait for
    /// in-flight requests when run stops.
    /// </summary>
    private const int _ioTimeoutMs = 5000;
    /// <summary>
    /// Delay before retrying when the first instance cannot be created, that is when none of ours
    /// is open and the name is still unavailable.
    /// </summary>
    private const int _squatRetryMs = 30000;
    /// <summary>
    /// Twice the ±30 s freshness window. A request issued at T is accepted no earlier than T-30 s,
    /// and a replay passes the time check no later than T+30 s, so at most 60 s after the nonce was
    /// stored. The entry is therefore never purged while a replay could still pass the time check.
    /// </summary>
    private const int _nonceKeepMs = 60000;
    /// <summary>
    /// Nonce mapped to the service time in ms when it was first accepted; guarded by _nonceLock.
    /// </summary>
    private static readonly Dictionary<string, long> _nonces = new();
    private static readonly object _nonceLock = new();
    /// <summary>
    /// Lets only one handle call run at a time across concurrent connections; reading and writing
    /// the pipe stay outside it.
    /// </summary>
    private static readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// SYSTEM·관리자는 전체 권한, 대화형 사용자는 읽기·쓰기만 갖고 네트워크 연결은 거부한다.
    /// </summary>
    private static PipeSecurity buildSecurity()
    {
        var system = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
        var admins = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
        var interactive = new SecurityIdentifier(WellKnownSidType.InteractiveSid, null);
        var network = new SecurityIdentifier(WellKnownSidType.NetworkSid, null);
        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(system, PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(admins, PipeAccessRights.FullControl, AccessControlType.Allow));
        // Interactive users get no ChangePermissions, TakeOwnership or CreateNewInstance, so they
        // can exchange data but cannot alter the pipe or add instances of it.
        security.AddAccessRule(new PipeAccessRule(interactive,
            PipeAccessRights.ReadData | PipeAccessRights.WriteData | PipeAccessRights.ReadAttributes |
            PipeAccessRights.ReadPermissions | PipeAccessRights.Synchronize, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(network, PipeAccessRights.FullControl, AccessControlType.Deny));

        return security;
    }

    /// <summary>
    /// 파이프 인스턴스를 만든다. 첫 인스턴스는 다른 프로세스가 같은 이름을 먼저 차지하지 않았을 때만 만들어진다.
    /// </summary>
    private static NamedPipeServerStream create(PipeSecurity security, bool first)
    {
        // FirstPipeInstance makes creation fail if any instance with this name already exists,
        // which is how another process holding the name is detected.
        var options = PipeOptions.Asynchronous | (first ? PipeOptions.FirstPipeInstance : PipeOptions.None);
        return NamedPipeServerStreamAcl.Create("ObteRex", PipeDirection.InOut,
            _maxInstances, PipeTransmissionMode.Byte, options, 4096, 4096, security);
    }

    /// <summary>
    /// 연결을 기다려 하나씩 serveAsync에 넘긴다. 응대 중인 인스턴스가 있는 동안 다음 인스턴스를 열어 두므로
    /// 이름이 비는 틈이 없다. 이름을 남이 먼저 차지했으면 잠시 뒤 다시 시도한다.
    /// </summary>
    public static void run(CancellationToken token)
    {
        var security = buildSecurity();
        var serving = new List<Task>();
        while (!token.IsCancellationRequested)
        {
            // Drops finished requests so the count reflects only instances still serving a client.
            serving.RemoveAll(task => task.IsCompleted);
            // The name can be required to be free only when none of ours is open; while some are
            // serving, our own instances hold it and FirstPipeInstance would fail.
            var first = serving.Count == 0;
            NamedPipeServerStream pipe;
            try
            {
                pipe = create(security, first);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // Only the first-instance failure is logged. A later failure, for example with
                // four instances all serving, just retries after one second.
                if (first)
                {
                    wLogger.log($"[Pipe] Another process holds the pipe name. Retrying later. ({exception.GetType().Name})");
                }

                // WaitOne returns true when the token is cancelled, which ends the loop instead of
                // retrying.
                if (token.WaitHandle.WaitOne(first ? _squatRetryMs : 1000))
                {
                    break;
                }

                continue;
            }

            try
            {
                // Blocks this loop until a client connects or the token is cancelled. While
                // earlier instances are serving, this waiting instance keeps the name held.
                pipe.WaitForConnectionAsync(token).GetAwaiter().GetResult();
            }
            catch (OperationCanceledException)
            {
                pipe.Dispose();
                break;
            }
            catch (IOException exception)
            {
                pipe.Dispose();
                wLogger.log($"[Pipe] Failed to accept a connection. ({exception.Message})");
                continue;
            }

            // Not awaited here, so the loop at once opens the next instance while this one is
            // served.
            serving.Add(serveAsync(pipe, token));
        }

        // Gives in-flight requests up to 5 s to finish; run returns after that even if some are
        // still running.
        Task.WaitAll(serving.ToArray(), _ioTimeoutMs);
    }

    private static async Task serveAsync(NamedPipeServerStream pipe, CancellationToken token)
    {
        // Disposing closes this instance after the reply, so a connection carries at most one
        // request.
        using (pipe)
        {
            try
            {
                CounterServiceRequest request;
                using (var readTimeout = CancellationTokenSource.CreateLinkedTokenSource(token))
                {
                    // A client that connects and sends nothing frees the instance after 5 s
                    // instead of holding one of the four slots.
                    readTimeout.CancelAfter(_ioTimeoutMs);
                    request = await CounterServiceProtocol.readAsync<CounterServiceRequest>(pipe, readTimeout.Token);
                }

                // Waits on the service token only, not on the read timeout, so a queued request
                // waits as long as earlier ones take.
                await _gate.WaitAsync(token);
                CounterServiceResponse response;
                try
                {
                    response = handle(request);
                }
                finally
                {
                    _gate.Release();
                }

                using var writeTimeout = CancellationTokenSource.CreateLinkedTokenSource(token);
                writeTimeout.CancelAfter(_ioTimeoutMs);
                // A timed-out write, like a timed-out read or shutdown, ends in the
                // OperationCanceledException catch below and is not logged.
                await CounterServiceProtocol.writeAsync(pipe, response, writeTimeout.Token);
            }
            catch (OperationCanceledException) { }
            catch (System.IO.IOException exception)
            {
                wLogger.log($"[Pipe] The client left before the reply. ({exception.GetType().Name})");
            }
            catch (Exception exception)
            {
                wLogger.log(exception, "[Pipe] Failed to serve a request.");
            }
        }
    }

    private static CounterServiceResponse handle(CounterServiceRequest? request)
    {
        // No nonce is echoed here, so the client-side comparison in query turns this reply into
        // null.
        if (request == null || string.IsNullOrEmpty(request.nonce))
        {
            return new CounterServiceResponse { v = 1, result = (int)CounterServiceResult.BadRequest };
        }

        // Stale or replayed requests run no op and get only the result and the echoed nonce,
        // without the Guard snapshot.
        if (!isFresh(request))
        {
            return new CounterServiceResponse
            {
                v = 1, nonce = request.nonce, result = (int)CounterServiceResult.RejectedStale,
            };
        }

        var result = CounterServiceResult.Ok;
        long createdSeq = 0;
        CounterServiceDbState dbState = CounterServiceDbState.Unknown;
        int dbError = 0;
        RustDeskGuard.Reply? remote = null;
        // Each op fills only its own outputs. The rest keep the defaults above and are still
        // copied into the response.
        switch (request.op)
        {
            case "status":
                if (request.ensure)
                {
                    ZoneGuard.checkAndFix("ensure");
                    RightsGuard.ensure();
                }

                break;
            case "setTimeZone":
                result = ZoneGuard.pin(request.timeZoneId ?? "", "counter", request.nonce, out createdSeq);
                break;
            case "checkUpdate":
                Guard.requestUpdateCheck();
                break;
            case "startDb":
                DbGuard.requestStart(request.force, out dbState, out dbError);
                break;
            case "remoteSupport":
                remote = RustDeskGuard.begin(request);
                break;
            case "remoteSupportStatus":
                remote = RustDeskGuard.query(request);
                break;
            // An unknown op still receives the full snapshot, only with result BadRequest.
            default:
                result = CounterServiceResult.BadRequest;
                break;
        }

        // The op runs before the snapshot is taken, so the snapshot already reflects any change
        // the op made.
        var response = Guard.snapshot(request.sinceSeq);
        response.nonce = request.nonce;
        response.result = (int)result;
        response.createdSeq = createdSeq;
        response.dbServiceState = (int)dbState;
        response.dbStartError = dbError;
        if (remote != null)
        {
            response.remoteSupportResult = (int)remote.Value.result;
            response.remoteSupportJobId = remote.Value.jobId;
            response.remoteSupportState = (byte)remote.Value.state;
            response.remoteSupportError = (ushort)remote.Value.error;
            response.remoteSupportProgress = remote.Value.progress;
            response.remoteSupportSealed = remote.Value.sealedB64;
            response.rustDeskId = remote.Value.rustDeskId;
            response.rustDeskBorrowed = remote.Value.borrowed;
        }

        // An Ok result becomes RejectedUntrusted when the op is not startDb, produced no
        // remote-support reply and the snapshot has no desiredTimeZoneId. For example, a status
        // request with ensure gets this result after checkAndFix and ensure have already run.
        if (result == CounterServiceResult.Ok &&
            request.op != "startDb" && remote == null && string.IsNullOrEmpty(response.desiredTimeZoneId))
        {
            response.result = (int)CounterServiceResult.RejectedUntrusted;
        }

        return response;
    }

    /// <summary>
    /// 요청 시각이 ±30초 이내이고 nonce가 처음일 때만 참이다 — 가로챈 요청의 재사용을 막는다.
    /// </summary>
    private static bool isFresh(CounterServiceRequest request)
    {
        var now = CounterServiceProtocol.nowMs();
        // The window is symmetric, so a client clock up to 30 s ahead or behind is accepted.
        // Checking time first keeps stale requests from adding nonces.
        if (Math.Abs(now - request.issuedAtMs) > 30000)
        {
            return false;
        }

        lock (_nonceLock)
        {
            // Expired entries are purged on every call. ToList copies the keys first because
            // removing entries while enumerating the dictionary would throw.
            foreach (var key in _nonces.Where(p => now - p.Value > _nonceKeepMs).Select(p => p.Key).ToList())
            {
                _nonces.Remove(key);
            }

            if (_nonces.ContainsKey(request.nonce))
            {
                return false;
            }

            // The nonce is stored before the op runs, so even a request whose op later fails
            // cannot be replayed.
            _nonces[request.nonce] = now;
            return true;
        }
    }

    /// <summary>
    /// 서비스에 물어본다(`status` 도구용). 서비스가 없거나 늦으면 null.
    /// </summary>
    public static CounterServiceResponse? query(string op, int timeoutMs, long sinceSeq = 0)
    {
        try
        {
            // Connects on the local machine only. Connect throws when no instance becomes
            // available within timeoutMs, and the catch below turns that into null.
            using var client = new NamedPipeClientStream(".", "ObteRex", PipeDirection.InOut,
                PipeOptions.Asynchronous);
            client.Connect(timeoutMs);
            // The write and the read share this one budget, which starts after Connect, so a full
            // call can take up to about twice timeoutMs.
            using var cancel = new CancellationTokenSource(timeoutMs);
            var request = new CounterServiceRequest
            {
                v = 1, op = op, issuedAtMs = CounterServiceProtocol.nowMs(),
                nonce = CounterServiceProtocol.newNonce(), sinceSeq = sinceSeq,
            };
            CounterServiceProtocol.writeAsync(client, request, cancel.Token).GetAwaiter().GetResult();
            var response = CounterServiceProtocol
                .readAsync<CounterServiceResponse>(client, cancel.Token).GetAwaiter().GetResult();
            // A reply whose nonce differs, including a BadRequest reply with no nonce, is treated
            // like no answer.
            return response?.nonce == request.nonce ? response : null;
        }
        catch (Exception)
        {
            return null;
        }
    }
}
