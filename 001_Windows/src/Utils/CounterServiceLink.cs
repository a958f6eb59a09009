using System.ComponentModel;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using Lanrenor;
using Microsoft.Win32;
using norveRio;

namespace BelvoVex.Utils;

/// <summary>
/// The counter's end of the ObteRex pipe (\\.\pipe\ObteRex): one request and one answer per connection,
/// framed by <see cref="CounterServiceProtocol"/>. Also reads the service manager for the state of a service.
/// </summary>
public static class CounterServiceLink {
    /// <summary>Waiting for the pipe to open (ms).</summary>
    const int _connectTimeoutMs = 2_000;
    /// <summary>Waiting for the whole answer (ms).</summary>
    const int _replyTimeoutMs = 5_000;

    const int ERROR_SERVICE_DOES_NOT_EXIST = 1060;
    const uint SC_MANAGER_CONNECT = 0x0001;
    const uint SERVICE_QUERY_CONFIG = 0x0001;
    const uint SERVICE_QUERY_STATUS = 0x0004;
    const int SC_STATUS_PROCESS_INFO = 0;
    const uint SERVICE_DISABLED = 4;

    /// <summary>Whether the service could be asked.</summary>
    public enum Availability {
        Ok,
        /// <summary>The service is not installed.</summary>
        NotInstalled,
        /// <summary>The service is installed but not running.</summary>
        Stopped,
        /// <summary>The pipe is held by another process, or the service has no pinned time zone yet.</summary>
        Untrusted,
        /// <summary>The service runs but did not answer in time.</summary>
        NoResponse,
    }

    /// <summary>The answer to one request. <see cref="response"/> is null unless the service answered.</summary>
    public sealed class Reply {
        public Availability availability { get; init; }
        public CounterServiceResponse? response { get; init; }
    }

    /// <summary>A service's state from the service manager (the SERVICE_STATUS_PROCESS values).</summary>
    public readonly struct ServiceStatus {
        /// <summary>The service manager could not be asked.</summary>
        public bool isUnknown { get; init; }
        public bool exists { get; init; }
        public int state { get; init; }
        public int win32ExitCode { get; init; }
        public int serviceSpecificExitCode { get; init; }
        public int processId { get; init; }
    }

    // ---- Requests ---------------------------------------------------

    public static Task<Reply> statusAsync(long sinceSeq, bool ensure) {
        return sendAsync(new CounterServiceRequest { op = "status", sinceSeq = sinceSeq, ensure = ensure });
    }

    public static Task<Reply> setTimeZoneAsync(string timeZoneId) {
        return sendAsync(new CounterServiceRequest { op = "setTimeZone", timeZoneId = timeZoneId });
    }

    public static Task<Reply> checkUpdateAsync() {
        return sendAsync(new CounterServiceRequest { op = "checkUpdate" });
    }

    public static Task<Reply> startDbAsync(bool force) {
        return sendAsync(new CounterServiceRequest { op = "startDb", force = force });
    }

    public static Task<Reply> remoteSupportBeginAsync(byte[] ticketBytes, byte[] signature) {
        return sendAsync(new CounterServiceRequest {
            op = "remoteSupport",
            remoteSupportTicket = Convert.ToBase64String(ticketBytes),
            remoteSupportSignature = Convert.ToBase64String(signature),
        });
    }

    public static Task<Reply> remoteSupportStatusAsync(string jobId) {
        return sendAsync(new CounterServiceRequest { op = "remoteSupportStatus", remoteSupportJobId = jobId });
    }

    /// <summary>The time zone the installer or the counter pinned, as the service keeps it. Null when none or unreadable.</summary>
    public static string? readPinnedFromRegistry() {
        try {
            using RegistryKey? key = Registry.LocalMachine.OpenSubKey(CounterServiceProtocol.keyPath);
            string? value = key?.GetValue("TimeZoneId") as string;
            return string.IsNullOrEmpty(value) ? null : value;
        } catch (Exception e) {
            wLogger.log(e, "[CounterService] Failed to read the pinned time zone.");
            return null;
        }
    }

    static async Task<Reply> sendAsync(CounterServiceRequest request) {
        request.v = CounterServiceProtocol.version;
        request.issuedAtMs = CounterServiceProtocol.nowMs();
        request.nonce = CounterServiceProtocol.newNonce();

        ServiceStatus? service = queryServiceStatus(CounterServiceProtocol.serviceName);
        if (service is { isUnknown: false, exists: false }) { return new Reply { availability = Availability.NotInstalled }; }
        if (service is { isUnknown: false, state: not (2 or 4) }) { return new Reply { availability = Availability.Stopped }; }

        try {
            using var pipe = new NamedPipeClientStream(".", CounterServiceProtocol.pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            using var cancel = new CancellationTokenSource(_replyTimeoutMs);
            await pipe.ConnectAsync(_connectTimeoutMs, cancel.Token);

            // * Only the service's own process may answer; a squatter on the pipe name gets nothing.
            if (service is { isUnknown: false, processId: > 0 } && GetNamedPipeServerProcessId(pipe.SafePipeHandle.DangerousGetHandle(), out uint serverPid)
                && serverPid != (uint)service.Value.processId) {
                wLogger.log($"[CounterService] The pipe is held by another process. (pid={serverPid}, service={service.Value.processId})");
                return new Reply { availability = Availability.Untrusted };
            }

            await CounterServiceProtocol.writeAsync(pipe, request, cancel.Token);
            CounterServiceResponse? response = await CounterServiceProtocol.readAsync<CounterServiceResponse>(pipe, cancel.Token);
            if (response == null || response.nonce != request.nonce) { return new Reply { availability = Availability.NoResponse }; }
            if (response.result == (int)CounterServiceResult.RejectedUntrusted) {
                return new Reply { availability = Availability.Untrusted, response = response };
            }
            return new Reply { availability = Availability.Ok, response = response };
        } catch (Exception e) when (e is OperationCanceledException or TimeoutException or IOException or EndOfStreamException or InvalidDataException
                                        or UnauthorizedAccessException or PlatformNotSupportedException or DllNotFoundException) {
            if (wCommon.isTimedout("CounterService:NoResponse", 60_000)) {
                wLogger.log($"[CounterService] The service did not answer. (op={request.op}, {e.GetType().Name})");
            }
            return new Reply { availability = Availability.NoResponse };
        }
    }

    // ---- Service manager --------------------------------------------

    /// <summary>The state of a Windows service. <c>isUnknown</c> when the service manager could not be asked.</summary>
    public static ServiceStatus? queryServiceStatus(string serviceName) {
        try {
            IntPtr manager = OpenSCManager(null, null, SC_MANAGER_CONNECT);
            if (manager == IntPtr.Zero) { return new ServiceStatus { isUnknown = true }; }
            try {
                IntPtr service = OpenService(manager, serviceName, SERVICE_QUERY_STATUS);
                if (service == IntPtr.Zero) {
                    int error = Marshal.GetLastWin32Error();
                    return error == ERROR_SERVICE_DOES_NOT_EXIST
                        ? new ServiceStatus { exists = false }
                        : new ServiceStatus { isUnknown = true };
                }
                try {
                    int size = Marshal.SizeOf<SERVICE_STATUS_PROCESS>();
                    if (!QueryServiceStatusEx(service, SC_STATUS_PROCESS_INFO, out SERVICE_STATUS_PROCESS status, size, out _)) {
                        return new ServiceStatus { isUnknown = true, exists = true };
                    }
                    return new ServiceStatus {
                        exists = true,
                        state = (int)status.dwCurrentState,
                        win32ExitCode = (int)status.dwWin32ExitCode,
                        serviceSpecificExitCode = (int)status.dwServiceSpecificExitCode,
                        processId = (int)status.dwProcessId,
                    };
                } finally {
                    CloseServiceHandle(service);
                }
            } finally {
                CloseServiceHandle(manager);
            }
        } catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException or Win32Exception) {
            return new ServiceStatus { isUnknown = true };
        }
    }

    /// <summary>Whether the service's start type is Disabled. False when it can't be read.</summary>
    public static bool isServiceDisabled(string serviceName) {
        try {
            IntPtr manager = OpenSCManager(null, null, SC_MANAGER_CONNECT);
            if (manager == IntPtr.Zero) { return false; }
            try {
                IntPtr service = OpenService(manager, serviceName, SERVICE_QUERY_CONFIG);
                if (service == IntPtr.Zero) { return false; }
                try {
                    QueryServiceConfig(service, IntPtr.Zero, 0, out int needed);
                    if (needed <= 0) { return false; }
                    IntPtr buffer = Marshal.AllocHGlobal(needed);
                    try {
                        if (!QueryServiceConfig(service, buffer, needed, out _)) { return false; }
                        // * QUERY_SERVICE_CONFIG starts with dwServiceType, dwStartType.
                        return (uint)Marshal.ReadInt32(buffer, 4) == SERVICE_DISABLED;
                    } finally {
                        Marshal.FreeHGlobal(buffer);
                    }
                } finally {
                    CloseServiceHandle(service);
                }
            } finally {
                CloseServiceHandle(manager);
            }
        } catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) {
            return false;
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    struct SERVICE_STATUS_PROCESS {
        public uint dwServiceType;
        public uint dwCurrentState;
        public uint dwControlsAccepted;
        public uint dwWin32ExitCode;
        public uint dwServiceSpecificExitCode;
        public uint dwCheckPoint;
        public uint dwWaitHint;
        public uint dwProcessId;
        public uint dwServiceFlags;
    }

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "OpenSCManagerW")]
    static extern IntPtr OpenSCManager(string? machineName, string? databaseName, uint desiredAccess);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "OpenServiceW")]
    static extern IntPtr OpenService(IntPtr manager, string serviceName, uint desiredAccess);

    [DllImport("advapi32.dll", SetLastError = true)]
    static extern bool QueryServiceStatusEx(IntPtr service, int infoLevel, out SERVICE_STATUS_PROCESS buffer, int bufferSize, out int bytesNeeded);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "QueryServiceConfigW")]
    static extern bool QueryServiceConfig(IntPtr service, IntPtr buffer, int bufferSize, out int bytesNeeded);

    [DllImport("advapi32.dll", SetLastError = true)]
    static extern bool CloseServiceHandle(IntPtr handle);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool GetNamedPipeServerProcessId(IntPtr pipe, out uint serverProcessId);
}
