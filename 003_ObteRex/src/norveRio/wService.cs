/*
 * Calls the Windows Service Control Manager through advapi32 P/Invoke to query, install, start,
 * stop and uninstall services on the local machine. Each public helper opens the manager with full
 * access and opens the named service with only the rights its operation uses. It then performs one
 * call, closes the service handle and then the manager handle, and returns 0 or the Win32 error
 * from Marshal.GetLastWin32Error. start and stop then poll the status for up to about three
 * seconds until the target state appears.
 */
using System;
using System.Runtime.InteropServices;

namespace norveRio
{
public class wService
{
	/// <summary>
	/// Service type passed to CreateServiceW: the service runs in a process of its own.
	/// </summary>
	public const int SERVICE_WIN32_OWN_PROCESS = 0x00000010;

	//public

	public enum ScmAccessRights
	{
		Connect = 0x0001,
		CreateService = 0x0002,
		EnumerateService = 0x0004,
		Lock = 0x0008,
		QueryLockStatus = 0x00010, // 락 상태 조회
		ModifyBootConfig = 0x00020, // 부팅구성 수정
		StandardRightsRequired = 0xF0000, // 표준 사용자 권한 요구
		/// <summary>
		/// Combined flag values; these enum values are passed unchanged to the native calls as
		/// desired-access masks.
		/// </summary>
		AllAccess = (StandardRightsRequired | Connect | CreateService | EnumerateService | Lock | QueryLockStatus | ModifyBootConfig)
	}

	public enum ServiceAccessRights
	{
		QueryConfig = 0x0001,
		ChangeConfig = 0x0002,
		QueryStatus = 0x0004,
		EnumerateDependants = 0x0008,
		Start = 0x0010,
		Stop = 0x0020,
		PauseContinue = 0x0040,
		Interrogate = 0x0080,
		UserDefinedControl = 0x0100,
		Delete = 0x00010000,
		StandardRightsRequired = 0xF0000,
		AllAccess = (StandardRightsRequired | QueryConfig | Delete | ChangeConfig | QueryStatus | EnumerateDependants | Start | Stop | PauseContinue | Interrogate | UserDefinedControl)
	}

	public enum ServiceControl
	{
		Stop = 0x00000001,
		Pause = 0x00000002,
		Continue = 0x00000003,
		Interrogate = 0x00000004,
		Shutdown = 0x00000005,
		ParamChange = 0x00000006,
		NetBindAdd = 0x00000007, // 넷바인드 Add
		NetBindRemove = 0x00000008, // 넷바인드 Remove
		NetBindEnable = 0x00000009, // 넷바인드 Enable
		NetBindDisable = 0x0000000A // 넷바인드 Disable
	}

	public enum ServiceError
	{
		Ignore = 0x00000000, // 무시
		Normal = 0x00000001, // 보통
		Severe = 0x00000002, // 심함
		Critical = 0x00000003 // 치명적
	}

	public enum ServiceStartType
	{
		Start = 0x00000000, // 시작
		SystemStart = 0x00000001, // 시스템 시작
		AutoStart = 0x00000002, // 자동 시작
		DemandStart = 0x00000003, // 수요 시작
		Disabled = 0x00000004 // 사용 금지
	}

	public enum ServiceState
	{
		Unknown = 0x00000000, // 알수 없음
		Stopped = 0x00000001, // 정지됨
		StartPending = 0x00000002, // 보류 중 시작
		StopPending = 0x00000003, // 보류 중 정지
		Running = 0x00000004, // 실행 중
		ContinuePending = 0x00000005, // 보류 중 계속
		PausePending = 0x00000006, // 보류 중 일시중지
		Paused = 0x00000007 // 일시중지
	}

	[StructLayout(LayoutKind.Sequential)]
	public class SERVICE_STATUS
	{
		public int dwServiceType;
		public ServiceState dwCurrentState;
		public int dwControlsAccepted;
		public int dwWin32ExitCode;
		public int dwServiceSpecificExitCode;
		public int dwCheckPoint;
		public int dwWaitHint;
	}

	/// <summary>
	/// The W entry points take UTF-16 strings, hence CharSet.Unicode. SetLastError lets callers
	/// read the failure code with Marshal.GetLastWin32Error right after a zero or false return.
	/// </summary>
	[DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
	public static extern bool ChangeServiceConfigW(
		nint hService,
		int dwServiceType,
		ServiceStartType dwStartType,
		ServiceError dwErrorControl,
		string lpBinaryPathName,
		string lpLoadOrderGroup,
		nint lpdwTagId,
		string lpDependencies,
		string lpServiceStartName,
		string lpPassword,
		string lpDisplayName);

	[DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
	public static extern bool CloseServiceHandle(nint hSCObject);

	[DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
	public static extern bool ControlService(nint hService, ServiceControl dwControl, SERVICE_STATUS lpServiceStatus);

	[DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
	public static extern nint CreateServiceW(
		nint hSCManager,
		string lpServiceName,
		string lpDisplayName,
		ServiceAccessRights dwDesiredAccess,
		int dwServiceType,
		ServiceStartType dwStartType,
		ServiceError dwErrorControl,
		string lpBinaryPathName,
		string lpLoadOrderGroup,
		nint lpdwTagId,
		string lpDependencies,
		string lp,
		string lpPassword);

	[DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
	public static extern bool DeleteService(nint hService);

	[DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
	public static extern nint OpenSCManagerW(string machineName, string databaseName, ScmAccessRights dwDesiredAccess);

	[DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
	public static extern nint OpenServiceW(nint hSCManager, string lpServiceName, ServiceAccessRights dwDesiredAccess);

	[DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
	public static extern bool QueryServiceStatus(nint hService, SERVICE_STATUS lpServiceStatus);

	[DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
	public static extern bool StartServiceW(nint hService, int dwNumServiceArgs, nint lpServiceArgVectors);

	public static ServiceState getState(string serviceName)
	{
		// Unknown, value 0, is also the result when the manager or service cannot be opened or the
		// status query fails, so callers cannot tell a failure apart from an unknown state.
		var result = ServiceState.Unknown;

		var hSCManager = OpenSCManagerW(null, null, ScmAccessRights.AllAccess);

		if (hSCManager == IntPtr.Zero)
			return result;

		// Only QueryStatus access is requested for this read.
		var hService = OpenServiceW(hSCManager, serviceName, ServiceAccessRights.QueryStatus);

		if (hService != IntPtr.Zero)
		{
			var ss = new SERVICE_STATUS();

			if (QueryServiceStatus(hService, ss))
				result = ss.dwCurrentState;

			CloseServiceHandle(hService);
		}

		CloseServiceHandle(hSCManager);

		return result;
	}

	public static int install(string serviceName, string displayName, string fileName)
	{
		var hSCManager = OpenSCManagerW(null, null, ScmAccessRights.AllAccess);

		if (hSCManager == IntPtr.Zero)
			return Marshal.GetLastWin32Error();

		var ret = 0;

		// Registers an auto-start, own-process service with normal error control whose binary is
		// fileName. Null is passed for the load-order group, dependencies, account and password.
		var hService = CreateServiceW(
			hSCManager,
			serviceName,
			displayName,
			ServiceAccessRights.AllAccess,
			SERVICE_WIN32_OWN_PROCESS,
			ServiceStartType.AutoStart,
			ServiceError.Normal,
			fileName,
			null,
			IntPtr.Zero,
			null,
			null,
			null);

		if (hService == IntPtr.Zero)
		{
			ret = Marshal.GetLastWin32Error();
		}
		else
		{
			// On success the handle is only closed, so the service is registered but not started.
			CloseServiceHandle(hService);
		}

		CloseServiceHandle(hSCManager);

		return ret;
	}

	public static int start(string serviceName)
	{
		var hSCManager = OpenSCManagerW(null, null, ScmAccessRights.AllAccess);

		if (hSCManager == IntPtr.Zero)
			return Marshal.GetLastWin32Error();

		var ret = 0;

		var hService = OpenServiceW(hSCManager, serviceName, ServiceAccessRights.Start | ServiceAccessRights.QueryStatus);

		if (hService == IntPtr.Zero)
		{
			ret = Marshal.GetLastWin32Error();
		}
		else
		{
			// No arguments are passed to the service's entry point.
			if (!StartServiceW(hService, 0, IntPtr.Zero))
			{
				ret = Marshal.GetLastWin32Error();
			}
			else
			{
				// waitState returns after about three seconds even if Running never appears, and
				// the result stays 0 either way.
				waitState(hService, ServiceState.Running);
			}

			CloseServiceHandle(hService);
		}

		CloseServiceHandle(hSCManager);

		return ret;
	}

	public static int stop(string serviceName, bool wait = true)
	{
		var hSCManager = OpenSCManagerW(null, null, ScmAccessRights.AllAccess);

		if (hSCManager == IntPtr.Zero)
			return Marshal.GetLastWin32Error();

		var ret = 0;

		var hService = OpenServiceW(hSCManager, serviceName, ServiceAccessRights.Stop | ServiceAccessRights.QueryStatus);

		if (hService == IntPtr.Zero)
		{
			ret = Marshal.GetLastWin32Error();
		}
		else
		{
			var ss = new SERVICE_STATUS();

			// ss receives the status from the control call; if the stop request is refused, the
			// call fails and its error code is returned.
			if (!ControlService(hService, ServiceControl.Stop, ss))
			{
				ret = Marshal.GetLastWin32Error();
			}
			else
			{
				waitState(hService, ServiceState.Stopped);
			}

			CloseServiceHandle(hService);
		}

		CloseServiceHandle(hSCManager);

		return ret;
	}

	public static int uninstall(string serviceName)
	{
		var hSCManager = OpenSCManagerW(null, null, ScmAccessRights.AllAccess);

		if (hSCManager == IntPtr.Zero)
			return Marshal.GetLastWin32Error();

		var ret = 0;
		var hService = OpenServiceW(hSCManager, serviceName, ServiceAccessRights.Delete);

		if (hService == IntPtr.Zero)
		{
			ret = Marshal.GetLastWin32Error();
		}
		else
		{
			// Any error from DeleteService is returned, and the handle is closed in both cases.
			if (!DeleteService(hService))
				ret = Marshal.GetLastWin32Error();

			CloseServiceHandle(hService);
		}

		CloseServiceHandle(hSCManager);

		return ret;
	}

	/// <summary>
	/// Polls about every millisecond until the status equals serviceState or 3000 ms of
	/// Environment.TickCount pass. A failed query counts as not there yet, and a timeout is not
	/// reported to the caller.
	/// </summary>
	private static void waitState(nint service, ServiceState serviceState)
	{
		var tc = Environment.TickCount;

		while (Environment.TickCount - tc < 3000)
		{
			var ss = new SERVICE_STATUS();

			if (QueryServiceStatus(service, ss) && ss.dwCurrentState == serviceState)
				break;

			System.Threading.Thread.Sleep(1);
		}
	}
}
}
