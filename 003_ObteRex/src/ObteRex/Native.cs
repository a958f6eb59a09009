/*
 * Declares the Win32 and NT functions, constants, structures and callback delegates that the
 * service uses. They cover service control, time zone and registry change notification, token
 * privileges, LSA account rights, WinVerifyTrust signature checks and reading another process's
 * command line. Two helpers at the end wrap the privilege and command-line calls. They own every
 * handle and buffer they open and free them in finally blocks.
 */
using System;
using System.Runtime.InteropServices;

using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace ObteRex;

// ------------------------------------------------------------
// P/Invoke surface. Every call is wrapped with safe managed helpers at the call sites.
// ------------------------------------------------------------
internal static class Native
{
    // ---- Service control ----
    public
        const int SERVICE_WIN32_OWN_PROCESS = 0x00000010;

    /// <summary>
    /// Values for SERVICE_STATUS.dwCurrentState.
    /// </summary>
    public
        const int SERVICE_STOPPED = 0x00000001;
    public
        const int SERVICE_START_PENDING = 0x00000002;
    public
        const int SERVICE_STOP_PENDING = 0x00000003;
    public
        const int SERVICE_RUNNING = 0x00000004;

    /// <summary>
    /// Bit flags that are OR-ed into dwControlsAccepted to choose which controls the handler
    /// receives.
    /// </summary>
    public
        const int SERVICE_ACCEPT_STOP = 0x00000001;
    public
        const int SERVICE_ACCEPT_SHUTDOWN = 0x00000004;
    public
        const int SERVICE_ACCEPT_POWEREVENT = 0x00000040;
    public
        const int SERVICE_ACCEPT_TIMECHANGE = 0x00000200;

    /// <summary>
    /// Control codes that arrive as the `control` argument of ServiceHandlerEx.
    /// </summary>
    public
        const int SERVICE_CONTROL_STOP = 0x00000001;
    public
        const int SERVICE_CONTROL_INTERROGATE = 0x00000004;
    public
        const int SERVICE_CONTROL_SHUTDOWN = 0x00000005;
    public
        const int SERVICE_CONTROL_POWEREVENT = 0x0000000D;
    public
        const int SERVICE_CONTROL_TIMECHANGE = 0x00000010;

    /// <summary>
    /// Power event types that arrive as `eventType` together with SERVICE_CONTROL_POWEREVENT.
    /// </summary>
    public
        const int PBT_APMSUSPEND = 0x0004;
    public
        const int PBT_APMRESUMESUSPEND = 0x0007;
    public
        const int PBT_APMRESUMEAUTOMATIC = 0x0012;

    /// <summary>
    /// Values returned from the handler or placed in the exit code fields of SERVICE_STATUS.
    /// </summary>
    public
        const int NO_ERROR = 0;
    public
        const int ERROR_CALL_NOT_IMPLEMENTED = 120;
    public
        const int ERROR_SERVICE_SPECIFIC_ERROR = 1066;
    /// <summary>
    /// StartServiceCtrlDispatcherW fails with this error when the process was not started by the
    /// service control manager.
    /// </summary>
    public
        const int ERROR_FAILED_SERVICE_CONTROLLER_CONNECT = 1063;

    /// <summary>
    /// Start types for ChangeServiceConfigW. SERVICE_NO_CHANGE (-1, all bits set) leaves a numeric
    /// field as it is.
    /// </summary>
    public
        const int SERVICE_AUTO_START = 0x00000002;
    public
        const int SERVICE_DEMAND_START = 0x00000003;
    public
        const int SERVICE_DISABLED = 0x00000004;
    public
        const int SERVICE_NO_CHANGE = -1;
    public
        const int SERVICE_ERROR_NORMAL = 0x00000001;
    public
        const int ERROR_SERVICE_ALREADY_RUNNING = 1056;
    public
        const int ERROR_SERVICE_DOES_NOT_EXIST = 1060;

    /// <summary>
    /// Info levels for ChangeServiceConfig2W, one for each of its three overloads below.
    /// </summary>
    public
        const int SERVICE_CONFIG_DESCRIPTION = 1;
    public
        const int SERVICE_CONFIG_FAILURE_ACTIONS = 2;
    public
        const int SERVICE_CONFIG_FAILURE_ACTIONS_FLAG = 4;
    public
        const int SC_ACTION_RESTART = 1;

    /// <summary>
    /// Access masks for OpenSCManagerW and OpenServiceW.
    /// </summary>
    public
        const int SC_MANAGER_CONNECT = 0x00000001;
    public
        const int SC_MANAGER_ALL_ACCESS = 0x000F003F;
    public
        const int SERVICE_QUERY_STATUS = 0x00000004;
    public
        const int SERVICE_CHANGE_CONFIG = 0x00000002;
    public
        const int SERVICE_START = 0x00000010;
    public
        const int SERVICE_STOP = 0x00000020;
    public
        const int SERVICE_ALL_ACCESS = 0x000F01FF;

    // ---- Time zone / registry ----
    public
        const uint TIME_ZONE_ID_INVALID = 0xFFFFFFFF;
    /// <summary>
    /// Filters for RegNotifyChangeKeyValue. THREAD_AGNOSTIC keeps the registration from being tied
    /// to the calling thread's lifetime.
    /// </summary>
    public
        const int REG_NOTIFY_CHANGE_LAST_SET = 0x00000004;
    public
        const int REG_NOTIFY_THREAD_AGNOSTIC = 0x10000000;

    // ---- Privileges / LSA ----
    public
        const int TOKEN_ADJUST_PRIVILEGES = 0x00000020;
    public
        const int TOKEN_QUERY = 0x00000008;
    /// <summary>
    /// Attribute for the one entry in TOKEN_PRIVILEGES.
    /// </summary>
    public
        const int SE_PRIVILEGE_ENABLED = 0x00000002;
    /// <summary>
    /// AdjustTokenPrivileges can return true and still set this as the last error, which is why
    /// `enablePrivilege` checks it.
    /// </summary>
    public
        const int ERROR_NOT_ALL_ASSIGNED = 1300;
    /// <summary>
    /// Access rights requested from LsaOpenPolicy.
    /// </summary>
    public
        const int POLICY_CREATE_ACCOUNT = 0x00000010;
    public
        const int POLICY_LOOKUP_NAMES = 0x00000800;
    /// <summary>
    /// An NTSTATUS value, compared before conversion with LsaNtStatusToWinError.
    /// </summary>
    public
        const uint STATUS_OBJECT_NAME_NOT_FOUND = 0xC0000034;

    // ---- WinVerifyTrust (signature check) ----
    public
        const int WTD_UI_NONE = 2;
    /// <summary>
    /// Field values for WINTRUST_DATA.
    /// </summary>
    public
        const int WTD_REVOKE_NONE = 0;
    public
        const int WTD_CHOICE_FILE = 1;
    public
        const int WTD_STATEACTION_VERIFY = 1;
    public
        const int WTD_STATEACTION_CLOSE = 2;
    public
        const int WTD_REVOCATION_CHECK_NONE = 0x00000010;
    public
        const int WTD_CACHE_ONLY_URL_RETRIEVAL = 0x00001000;

    // ---- Process / command line verification ----
    public
        const int PROCESS_QUERY_LIMITED_INFORMATION = 0x00001000;
    /// <summary>
    /// Info class for NtQueryInformationProcess that returns a UNICODE_STRING header followed by
    /// its characters.
    /// </summary>
    public
        const int ProcessCommandLineInformation = 60;
    public
        const uint STATUS_INFO_LENGTH_MISMATCH = 0xC0000004;       // NTSTATUS for "buffer too small, retry with larger"

    // ---- Delegates ----
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    public
        delegate int ServiceHandlerEx(int control, int eventType, nint eventData, nint context);

    /// <summary>
    /// The service control manager calls this with an argument count and a pointer to an array of
    /// string pointers.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    public
        delegate void ServiceMainProc(int argc, nint argv);

    // ---- Structures ----
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public
        struct SERVICE_TABLE_ENTRY
    {
        /// <summary>
        /// StartServiceCtrlDispatcherW expects the table to end with an entry whose fields are both
        /// null.
        /// </summary>
        public
            string? lpServiceName;
        public
            nint lpServiceProc;
    }

    [StructLayout(LayoutKind.Sequential)]
    public
        struct SERVICE_STATUS
    {
        public
            int dwServiceType;
        public
            int dwCurrentState;
        public
            int dwControlsAccepted;
        public
            int dwWin32ExitCode;
        public
            int dwServiceSpecificExitCode;
        /// <summary>
        /// Check point and wait hint are used during the pending states to report progress.
        /// </summary>
        public
            int dwCheckPoint;
        public
            int dwWaitHint;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public
        struct SERVICE_DESCRIPTION
    {
        public
            string? lpDescription;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public
        struct DYNAMIC_TIME_ZONE_INFORMATION
    {
        /// <summary>
        /// Bias values are in minutes, and UTC equals local time plus Bias.
        /// </summary>
        public
            int Bias;
        /// <summary>
        /// ByValTStr with SizeConst embeds a fixed array of 32 UTF-16 characters, so the layout
        /// matches the native struct.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public
            string StandardName;
        public
            SYSTEMTIME StandardDate;
        public
            int StandardBias;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public
            string DaylightName;
        public
            SYSTEMTIME DaylightDate;
        public
            int DaylightBias;
        /// <summary>
        /// Holds the time zone key name, up to 128 characters inline.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public
            string TimeZoneKeyName;
        /// <summary>
        /// The native field is a one-byte BOOLEAN. The default four-byte bool marshalling would
        /// make the struct size wrong.
        /// </summary>
        [MarshalAs(UnmanagedType.U1)]
        public
            bool DynamicDaylightTimeDisabled;
    }

    [StructLayout(LayoutKind.Sequential)]
    public
        struct SYSTEMTIME
    {
        /// <summary>
        /// SetSystemTime reads this struct as UTC.
        /// </summary>
        public
            ushort wYear;
        public
            ushort wMonth;
        public
            ushort wDayOfWeek;
        public
            ushort wDay;
        public
            ushort wHour;
        public
            ushort wMinute;
        public
            ushort wSecond;
        public
            ushort wMilliseconds;
    }

    [StructLayout(LayoutKind.Sequential)]
    public
        struct LUID
    {
        public
            uint LowPart;
        public
            int HighPart;
    }

    [StructLayout(LayoutKind.Sequential)]
    public
        struct TOKEN_PRIVILEGES
    {
        /// <summary>
        /// Only one privilege fits inline, so PrivilegeCount must stay 1.
        /// </summary>
        public
            int PrivilegeCount;
        public
            LUID Luid;
        public
            int Attributes;
    }

    [StructLayout(LayoutKind.Sequential)]
    public
        struct LSA_OBJECT_ATTRIBUTES
    {
        /// <summary>
        /// Length must hold the struct size; the other fields can stay zero for LsaOpenPolicy.
        /// </summary>
        public
            int Length;
        public
            nint RootDirectory;
        public
            nint ObjectName;
        public
            int Attributes;
        public
            nint SecurityDescriptor;
        public
            nint SecurityQualityOfService;
    }

    [StructLayout(LayoutKind.Sequential)]
    public
        struct LSA_UNICODE_STRING
    {
        /// <summary>
        /// Both lengths count bytes, not characters, and exclude any terminator.
        /// </summary>
        public
            ushort Length;
        public
            ushort MaximumLength;
        public
            nint Buffer;
    }

    [StructLayout(LayoutKind.Sequential)]
    public
        struct SC_ACTION
    {
        public
            int Type;
        public
            int Delay;
    }

    [StructLayout(LayoutKind.Sequential)]
    public
        struct SERVICE_FAILURE_ACTIONS
    {
        /// <summary>
        /// dwResetPeriod is in seconds. lpsaActions points to unmanaged memory holding cActions
        /// SC_ACTION entries.
        /// </summary>
        public
            int dwResetPeriod;
        public
            nint lpRebootMsg;
        public
            nint lpCommand;
        public
            int cActions;
        public
            nint lpsaActions;
    }

    [StructLayout(LayoutKind.Sequential)]
    public
        struct SERVICE_FAILURE_ACTIONS_FLAG
    {
        public
            int fFailureActionsOnNonCrashFailures;
    }

    // ---- Functions ----
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern bool StartServiceCtrlDispatcherW(SERVICE_TABLE_ENTRY[] serviceTable);

    /// <summary>
    /// Native code keeps a pointer to `handler`, so the caller must hold a managed reference to the
    /// delegate for as long as the service runs.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern nint RegisterServiceCtrlHandlerExW(string serviceName, ServiceHandlerEx handler, nint context);

    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern bool SetServiceStatus(nint handle, ref SERVICE_STATUS status);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern nint OpenSCManagerW(string? machineName, string? databaseName, int access);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern nint OpenServiceW(nint scm, string serviceName, int access);

    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern bool CloseServiceHandle(nint handle);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern bool ChangeServiceConfigW(nint service, int serviceType, int startType, int errorControl,
        string? binaryPathName, string? loadOrderGroup, nint tagId, string? dependencies,
        string? serviceStartName, string? password, string? displayName);

    /// <summary>
    /// Three overloads share one export, and each pairs an info level with its struct.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern bool ChangeServiceConfig2W(nint service, int infoLevel, ref SERVICE_DESCRIPTION info);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern bool ChangeServiceConfig2W(nint service, int infoLevel, ref SERVICE_FAILURE_ACTIONS info);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern bool ChangeServiceConfig2W(nint service, int infoLevel, ref SERVICE_FAILURE_ACTIONS_FLAG info);

    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern bool QueryServiceStatus(nint service, out SERVICE_STATUS status);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern bool StartServiceW(nint service, int argc, nint argv);

    /// <summary>
    /// Returns TIME_ZONE_ID_INVALID on failure.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern uint GetDynamicTimeZoneInformation(out DYNAMIC_TIME_ZONE_INFORMATION info);

    /// <summary>
    /// Returns a Win32 error code directly, with 0 meaning success.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern int RegNotifyChangeKeyValue(SafeRegistryHandle key, bool watchSubtree, int notifyFilter,
        SafeWaitHandle? eventHandle, bool asynchronous);

    /// <summary>
    /// Needs SeSystemtimePrivilege enabled on the token, which `Guard.start` requests through
    /// `enablePrivilege`.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool SetSystemTime(ref SYSTEMTIME time);

    /// <summary>
    /// Returns a pseudo-handle that does not need closing.
    /// </summary>
    [DllImport("kernel32.dll")]
    public static extern nint GetCurrentProcess();

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool CloseHandle(nint handle);

    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern bool OpenProcessToken(nint process, int access, out nint token);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern bool LookupPrivilegeValueW(string? systemName, string name, out LUID luid);

    /// <summary>
    /// The true result only means the call ran. Whether each privilege was assigned has to be read
    /// from the last error.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern bool AdjustTokenPrivileges(nint token, bool disableAll, ref TOKEN_PRIVILEGES newState,
        int bufferLength, nint previousState, nint returnLength);

    /// <summary>
    /// The LSA functions return NTSTATUS and do not set the last error, so they have no
    /// SetLastError.
    /// </summary>
    [DllImport("advapi32.dll")]
    public static extern uint LsaOpenPolicy(nint systemName, ref LSA_OBJECT_ATTRIBUTES objectAttributes,
        int desiredAccess, out nint policyHandle);

    /// <summary>
    /// `userRights` is allocated by LSA and must be released with LsaFreeMemory.
    /// </summary>
    [DllImport("advapi32.dll")]
    public static extern uint LsaEnumerateAccountRights(nint policyHandle, byte[] accountSid, out nint userRights,
        out uint countOfRights);

    /// <summary>
    /// `allRights` is a one-byte BOOLEAN, hence U1.
    /// </summary>
    [DllImport("advapi32.dll")]
    public static extern uint LsaRemoveAccountRights(nint policyHandle, byte[] accountSid,
        [MarshalAs(UnmanagedType.U1)] bool allRights, LSA_UNICODE_STRING[]? userRights, uint countOfRights);

    [DllImport("advapi32.dll")]
    public static extern uint LsaAddAccountRights(nint policyHandle, byte[] accountSid,
        LSA_UNICODE_STRING[] userRights, uint countOfRights);

    [DllImport("advapi32.dll")]
    public static extern uint LsaFreeMemory(nint buffer);

    [DllImport("advapi32.dll")]
    public static extern uint LsaClose(nint policyHandle);

    [DllImport("advapi32.dll")]
    public static extern int LsaNtStatusToWinError(uint status);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct WINTRUST_FILE_INFO
    {
        /// <summary>
        /// cbStruct must hold the struct size.
        /// </summary>
        public int cbStruct;
        public nint pcwszFilePath;
        public nint hFile;
        public nint pgKnownSubject;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct WINTRUST_DATA
    {
        public int cbStruct;
        public nint pPolicyCallbackData;
        public nint pSIPClientData;
        public int dwUIChoice;
        public int fdwRevocationChecks;
        public int dwUnionChoice;
        // Union: pFile when dwUnionChoice == WTD_CHOICE_FILE.
        public nint pFile;
        /// <summary>
        /// A VERIFY call must be followed by a CLOSE call with the same data, to release
        /// hWVTStateData.
        /// </summary>
        public int dwStateAction;
        public nint hWVTStateData;
        public nint pwszURLReference;
        public int dwProvFlags;
        public int dwUIContext;
        public nint pSignatureSettings;
    }

    public static readonly
        Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    /// <summary>
    /// Returns 0 when the file's signature verifies; any other value is an error code.
    /// </summary>
    [DllImport("wintrust.dll", SetLastError = true)]
    public static extern int WinVerifyTrust(nint hwnd, ref Guid actionId, ref WINTRUST_DATA data);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern nint OpenProcess(int access, bool inheritHandle, int processId);

    /// <summary>
    /// Returns an NTSTATUS; 0 is success.
    /// </summary>
    [DllImport("ntdll.dll")]
    public static extern uint NtQueryInformationProcess(nint process, int infoClass, nint buffer, int length, out int returnLength);

    // ---- Helpers ----
    // Enables a named privilege on our own token. Returns false when the privilege could not be
    // enabled, including when GetLastError reports ERROR_NOT_ALL_ASSIGNED (1300).
    public
        static bool enablePrivilege(string name, out int error)
    {
        // Set on every path so the caller always gets a defined value.
        error = 0;
        if (OpenProcessToken(GetCurrentProcess(), TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, out var token) == false)
        {
            error = Marshal.GetLastWin32Error();
            return false;
        }
        try
        {
            if (LookupPrivilegeValueW(null, name, out var luid) == false)
            {
                error = Marshal.GetLastWin32Error();
                return false;
            }
            var tokenPrivileges = new TOKEN_PRIVILEGES
            {
                PrivilegeCount = 1,
                Luid = luid,
                Attributes = SE_PRIVILEGE_ENABLED,
            };
            // Zero length and null pointers mean the previous state is not returned.
            var isSuccess = AdjustTokenPrivileges(token, false, ref tokenPrivileges, 0, nint.Zero, nint.Zero);

            // Read even after success, because a true return can come with ERROR_NOT_ALL_ASSIGNED.
            error = Marshal.GetLastWin32Error();

            return isSuccess && error != ERROR_NOT_ALL_ASSIGNED;
        }
        finally
        {
            // The token handle is closed on every path, including both early returns.
            CloseHandle(token);
        }
    }

    // Reads the full command line of a process, or null when it cannot be opened (already gone
    // or access denied). ProcessCommandLineInformation needs PROCESS_QUERY_LIMITED_INFORMATION
    // and is supported on Windows 8.1 and later.
    public
        static string? readCommandLine(int processId)
    {
        // Returns zero when the process is gone or access is denied; this method then returns
        // null.
        var process = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, processId);
        if (process == nint.Zero)
        {
            return null;
        }
        try
        {
            // First attempt uses 4096 bytes. Suppose 6000 bytes are needed: the first call reports
            // mismatch with needed 6000, and the second call allocates 6000.
            var bufferSize = 4096;

            // Only two attempts. A mismatch on the second, or a mismatch whose `needed` is not
            // larger, ends in null.
            for (var attempt = 0; attempt < 2; attempt++)
            {
                // Freed in the finally on every iteration, including the one that ends with
                // `continue`.
                var buffer = Marshal.AllocHGlobal(bufferSize);
                try
                {
                    var status = NtQueryInformationProcess(process, ProcessCommandLineInformation, buffer,
                        bufferSize, out var needed);
                    if (status == STATUS_INFO_LENGTH_MISMATCH && needed > bufferSize)
                    {
                        bufferSize = needed;
                        continue;
                    }
                    if (status != 0)
                    {
                        return null;
                    }
                    // The returned UNICODE_STRING has its Buffer pointing into the same block.
                    var length = (ushort)Marshal.ReadInt16(buffer);
                    // Buffer sits at offset nint.Size, because the two ushort lengths are padded
                    // to pointer alignment.
                    var bufferPointer = Marshal.ReadIntPtr(buffer, nint.Size);

                    // Length counts bytes, so 52 bytes become 26 characters. PtrToStringUni copies
                    // them before the finally frees the block.
                    return bufferPointer == nint.Zero
                        ? ""
                        : Marshal.PtrToStringUni(bufferPointer, length / 2);
                }
                finally
                {
                    Marshal.FreeHGlobal(buffer);
                }
            }
            // Reached only when both attempts asked for a larger buffer.
            return null;
        }
        finally
        {
            CloseHandle(process);
        }
    }
}
