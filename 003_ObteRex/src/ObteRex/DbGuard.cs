/*
 * Queries the database service's state through SCM and its start type through the registry. When
 * the service is stopped, it starts it on a background task, and requestStart returns at once with
 * the state callers should assume. A lock-guarded flag and timestamp allow only one start in
 * flight and at most one start per 10 seconds per process. A forced request first switches a
 * disabled start type back to automatic through SCM.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32;
using norveRio;
using Lanrenor;

namespace ObteRex;

/// <summary>
/// Starts the LanrenorMongoDB database service for the counter when it is stopped.
/// A forced request also re-enables the service when it was disabled.
/// </summary>
static class DbGuard
{
	const int _minIntervalMs = 10_000;	// per-process rate limit, to not hammer SCM with callers
	const string _serviceName = "LanrenorMongoDB";

	static readonly object _lock = new( );
	static bool _isStarting;
	/// <summary>
	/// Set far below any tick count so the first request always passes the rate limit. TickCount64
	/// minus this value stays well within the long range, so it cannot overflow.
	/// </summary>
	static long _lastStartAt = long.MinValue / 4;

	/// <summary>
	/// Starts LanrenorMongoDB when it is stopped.
	/// force=true re-enables a Disabled database first.
	/// </summary>
	public static void requestStart( bool force, out CounterServiceDbState state, out int error )
	{
		error = 0;
		state = query( out var startType );

		// These states return as they are, with error left at 0 and nothing started.
		if( state == CounterServiceDbState.NotInstalled || state == CounterServiceDbState.Unknown ) { return; }
		if( state is CounterServiceDbState.Running or CounterServiceDbState.StartPending ) { return; }

		if( state == CounterServiceDbState.StopPending )
		{
			return;	// let it finish stopping; a later request starts it
		}

		// startType is -1 when the registry Start value could not be read. In that case this
		// branch is skipped and a start is attempted.
		if( startType == Native.SERVICE_DISABLED )
		{
			// A non-forced request reports Disabled rather than Stopped, and it does not touch the
			// configuration.
			if( !force ) { state = CounterServiceDbState.Disabled; return; }
			error = enable( );
			// When re-enabling fails, error carries the Win32 code and the state stays Disabled.
			if( error != 0 ) { state = CounterServiceDbState.Disabled; return; }
			wLogger.log( $"[Db] Set the start type of {_serviceName} back to automatic. (requested by the counter)" );
		}

		lock( _lock )
		{
			var now = Environment.TickCount64;
			// A start already in flight, or a start less than 10 s ago, is reported as
			// StartPending without a new attempt. For example, a start at tick 5000 blocks a
			// request at tick 12000, because the gap is 7000 and that is below 10000.
			if( _isStarting || now - _lastStartAt < _minIntervalMs ) { state = CounterServiceDbState.StartPending; return; }
			_isStarting = true;
			_lastStartAt = now;
		}

		wLogger.log( $"[Db] Starting {_serviceName}. (force={force})" );
		// Not awaited. start() clears _isStarting in finally, so a failed attempt can be retried
		// once the interval has passed.
		_ = Task.Run( start );
		// Reported before SCM answers. Errors from start() are only logged, so error stays 0 here.
		state = CounterServiceDbState.StartPending;
	}

	static void start( )
	{
		try
		{
			var error = startService( );
			// ERROR_SERVICE_ALREADY_RUNNING is treated as success.
			if( error == 0 || error == Native.ERROR_SERVICE_ALREADY_RUNNING ) wLogger.log( $"[Db] Asked SCM to start {_serviceName}." );
			else wLogger.log( $"[Db] Failed to start {_serviceName}. (error={error})" );
		}
		catch( Exception exception ) { wLogger.log( exception, $"[Db] Failed to start {_serviceName}." ); }
		finally { lock( _lock ) { _isStarting = false; } }
	}

	// --- SCM plumbing -------------------------------------------------

	/// <summary>Reads the service state through SCM; the start type comes from the registry.</summary>
	static CounterServiceDbState query( out int startType )
	{
		// startType stays -1 when the key or its Start DWord is absent.
		startType = -1;
		try
		{
			using var key = Registry.LocalMachine.OpenSubKey( @$"SYSTEM\CurrentControlSet\Services\{_serviceName}" );
			// A missing service key short-circuits to NotInstalled without contacting SCM.
			if( key == null ) return CounterServiceDbState.NotInstalled;
			if( key.GetValue( "Start" ) is int value ) startType = value;
		}
		catch( Exception exception ) { wLogger.log( exception, "[Db] Failed to read the DB service start type." ); }

		var scm = Native.OpenSCManagerW( null, null, Native.SC_MANAGER_CONNECT );
		if( scm == nint.Zero ) return CounterServiceDbState.Unknown;
		try
		{
			var service = Native.OpenServiceW( scm, _serviceName, Native.SERVICE_QUERY_STATUS );
			// The last Win32 error separates a service that does not exist from other open
			// failures.
			if( service == nint.Zero ) return Marshal.GetLastWin32Error( ) == Native.ERROR_SERVICE_DOES_NOT_EXIST ? CounterServiceDbState.NotInstalled : CounterServiceDbState.Unknown;
			try
			{
				if( !Native.QueryServiceStatus( service, out var status ) ) return CounterServiceDbState.Unknown;
				// Any state not listed, such as paused, maps to Unknown, and requestStart then
				// returns early.
				return status.dwCurrentState switch
				{
					Native.SERVICE_STOPPED => CounterServiceDbState.Stopped,
					Native.SERVICE_START_PENDING => CounterServiceDbState.StartPending,
					Native.SERVICE_STOP_PENDING => CounterServiceDbState.StopPending,
					Native.SERVICE_RUNNING => CounterServiceDbState.Running,
					_ => CounterServiceDbState.Unknown
				};
			}
			finally { Native.CloseServiceHandle( service ); }
		}
		finally { Native.CloseServiceHandle( scm ); }
	}

	/// <summary>Flips the start type back to SERVICE_AUTO_START.</summary>
	static int enable( )
	{
		var scm = Native.OpenSCManagerW( null, null, Native.SC_MANAGER_CONNECT );
		if( scm == nint.Zero ) return Marshal.GetLastWin32Error( );
		try
		{
			var service = Native.OpenServiceW( scm, _serviceName, Native.SERVICE_CHANGE_CONFIG );
			if( service == nint.Zero ) return Marshal.GetLastWin32Error( );
			try
			{
				// SERVICE_NO_CHANGE keeps the service type and error control. The null and zero
				// arguments leave the binary path, group, dependencies and account unchanged. The
				// method returns 0 on success, or else the Win32 error.
				return Native.ChangeServiceConfigW( service, Native.SERVICE_NO_CHANGE, Native.SERVICE_AUTO_START, Native.SERVICE_NO_CHANGE,
					null, null, nint.Zero, null, null, null, null ) ? 0 : Marshal.GetLastWin32Error( );
			}
			finally { Native.CloseServiceHandle( service ); }
		}
		finally { Native.CloseServiceHandle( scm ); }
	}

	static int startService( )
	{
		var scm = Native.OpenSCManagerW( null, null, Native.SC_MANAGER_CONNECT );
		if( scm == nint.Zero ) return Marshal.GetLastWin32Error( );
		try
		{
			// SERVICE_START is the access right StartServiceW needs. The service is started with
			// no arguments.
			var service = Native.OpenServiceW( scm, _serviceName, Native.SERVICE_QUERY_STATUS | Native.SERVICE_START );
			if( service == nint.Zero ) return Marshal.GetLastWin32Error( );
			try { return Native.StartServiceW( service, 0, nint.Zero ) ? 0 : Marshal.GetLastWin32Error( ); }
			finally { Native.CloseServiceHandle( service ); }
		}
		finally { Native.CloseServiceHandle( scm ); }
	}
}
