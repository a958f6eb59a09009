using System.Runtime.InteropServices;
using Lanrenor;

namespace ObteRex;


static class ClockGuard
{
	public static long lastCheckMs { get; private set; }
	public static long lastOffsetMs { get; private set; }
	public static string? lastProvider { get; private set; }	// which server refereed the last check, for diagnostics

	static long monoMs( ) { return Environment.TickCount64; }

	public static void onTimeChanged( ) { _wake.Set( ); }
	public static void onSuspend( ) { lock( _lock ) { _isSuspended = true; } }
	public static void onResume( ) { lock( _lock ) { _isSuspended = false; _resumedAtMonoMs = monoMs( ); _checkSoon = true; } _wake.Set( ); }

	public static void run( CancellationToken token )
	{
		reanchor( );
		var nextCheckMs = monoMs( ) + _firstCheckDelayMs;
		var retryMs = _retryStartMs;

		var wakeHandles = new WaitHandle[ ] { _wake, token.WaitHandle };

		while( !token.IsCancellationRequested )
		{
			WaitHandle.WaitAny( wakeHandles, _pollMs );
			if( token.IsCancellationRequested ) break;

			try
			{
				// Did the clock just jump?
				if( detectJump( out var jumpMs ) )
				{
					handleJump( jumpMs, token );
					nextCheckMs = monoMs( ) + _intervalMs;
					continue;
				}

				// A just-queued check (after a resume or a clock move around sleep) is due.
				lock( _lock )
				{
					if( _checkSoon ) { _checkSoon = false; nextCheckMs = Math.Min( nextCheckMs, monoMs( ) + _soonCheckDelayMs ); }
				}

				// Routine check
				if( monoMs( ) < nextCheckMs ) continue;
				if( checkOnline( token, isJump: false ) )
				{
					nextCheckMs = monoMs( ) + _intervalMs;
					retryMs = _retryStartMs;
				}
				else
				{
					nextCheckMs = monoMs( ) + retryMs;
					retryMs = Math.Min( retryMs * 2, _intervalMs );
				}
			}
			catch( OperationCanceledException ) when( token.IsCancellationRequested ) { break; }
			catch( Exception exception ) { norveRio.wLogger.log( exception, "[Clock] Failed to check the clock." ); }
		}
	}

	/// <summary>
	/// True when the wall clock moved much more than the monotonic one.
	/// Jumps while suspended, right after resume, or from our own set are not counted:
	/// they re-anchor and queue an online check instead.
	/// </summary>
	static bool detectJump( out long jumpMs )
	{
		lock( _lock )
		{
			var mono = monoMs( );
			var wall = CounterServiceProtocol.nowMs( );
			jumpMs = wall - ( _anchorWallMs + ( mono - _anchorMonoMs ) );
			if( Math.Abs( jumpMs ) < _thresholdMs )
			{
				// Keep the anchor near now, so slow drift does not add up to a false jump.
				if( mono - _anchorMonoMs > 1000L * 60 * 60 ) reanchorLocked( );
				return false;
			}

			var isBackAfterResume = _resumedAtMonoMs >= 0 && mono - _resumedAtMonoMs <= _resumeQuietMs;
			var isSelfSet = mono < _selfSetUntilMonoMs;	// our own set shows up as a TimeChanged
			if( isSelfSet || _isSuspended || isBackAfterResume )
			{
				if( !isSelfSet ) norveRio.wLogger.log( $"[Clock] The clock moved around sleep. Checking online soon. (jump={formatOffset( jumpMs )})" );
				reanchorLocked( );
				_checkSoon = true;
				return false;
			}
			return true;
		}
	}

	/// <summary>
	/// The user (or something else) changed the clock. Check the time servers.
	/// Follow only when the servers prove you meant it, else revert.
	/// </summary>
	static void handleJump( long jumpMs, CancellationToken token )
	{
		norveRio.wLogger.log( $"[Clock] The clock was changed. (jump={formatOffset( jumpMs )})" );

		if( checkOnline( token, isJump: true ) ) return;	// the servers agreed and we follow them

		// Offline. Bring the clock back to where wall+monotonic says it should be.
		if( canCorrect( ) )
		{
			long targetMs;
			lock( _lock ) { targetMs = _anchorWallMs + ( monoMs( ) - _anchorMonoMs ); }
			if( setClock( targetMs ) )
			{
				norveRio.wLogger.log( $"[Clock] Reverted the clock without internet. (offset={formatOffset( -jumpMs )})" );
				recordCorrection( -jumpMs, source: (int)CounterServiceClockSource.Revert, provider: null );
				return;
			}
		}

		// We could not revert it now - record the change and let a later online check correct it.
		norveRio.wLogger.log( "[Clock] Could not revert the clock now. It will be corrected when time servers answer." );
		EventStore.add( new CounterServiceEvent { kind = (int)CounterServiceEventKind.ClockChanged, offsetMs = -jumpMs } );
		reanchor( );					// re-anchor now so the error does not snowball
	}

	/// <summary>Runs the multi-server check once. True when the servers agreed and the clock is (or was set) right.</summary>
	static bool checkOnline( CancellationToken token, bool isJump )
	{
		var result = TimeSources.checkAsync( token ).GetAwaiter( ).GetResult( );
		lastCheckMs = CounterServiceProtocol.nowMs( );
		if( !result.isAgreed )
		{
			state = result.readingCount == 0 ? (int)CounterServiceClockState.Unreachable : (int)CounterServiceClockState.SingleSource;	// no network vs servers fighting
			if( !isJump ) norveRio.wLogger.log( $"[Clock] Time servers did not agree. (answers={result.readingCount})" );
			return false;
		}
		lastOffsetMs = result.offsetMs;
		lastProvider = result.provider;

		if( Math.Abs( result.offsetMs ) < _thresholdMs )
		{
			state = (int)CounterServiceClockState.Ok;	// the time was fine - just proved it
			reanchor( );
			return true;
		}

		if( !canCorrect( ) )
		{
			norveRio.wLogger.log( $"[Clock] Too many corrections in an hour. Waiting. (offset={formatOffset( result.offsetMs )})" );
			reanchor( );
			return true;
		}

		if( !setClock( CounterServiceProtocol.nowMs( ) + result.offsetMs ) ) return true;

		state = (int)CounterServiceClockState.Corrected;
		norveRio.wLogger.log( $"[Clock] Corrected the clock. (offset={formatOffset( result.offsetMs )}, by={result.provider})" );
		recordCorrection( result.offsetMs, source: (int)CounterServiceClockSource.Network, provider: result.provider );
		return true;
	}

	static bool canCorrect( )
	{
		var now = monoMs( );
		while( _corrections.Count > 0 && now - _corrections.Peek( ) > 1000L * 60 * 60 ) _corrections.Dequeue( );
		return _corrections.Count < _maxCorrectionsPerHour;
	}

	/// <summary>
	/// Sets the system clock from a UTC unix-ms target.
	/// No timezone bookkeeping: SetSystemTime is just wall-clock UTC, and the monotonic
	/// clock keeps ticking through it.
	/// Marks the set as self-made so its TimeChanged is ignored.
	/// </summary>
	static bool setClock( long targetUtcMs )
	{
		var utc = DateTimeOffset.FromUnixTimeMilliseconds( targetUtcMs ).UtcDateTime;
		var st = new Native.SYSTEMTIME
		{
			wYear = (ushort)utc.Year, wMonth = (ushort)utc.Month, wDayOfWeek = (ushort)utc.DayOfWeek,
			wDay = (ushort)utc.Day, wHour = (ushort)utc.Hour, wMinute = (ushort)utc.Minute, wSecond = (ushort)utc.Second, wMilliseconds = (ushort)utc.Millisecond,
		};
		lock( _lock ) { _selfSetUntilMonoMs = monoMs( ) + 10_000; }
		if( !Native.SetSystemTime( ref st ) )
		{
			norveRio.wLogger.log( $"[Clock] Failed to set the clock. (error={Marshal.GetLastWin32Error( )})" );
			return false;
		}
		_corrections.Enqueue( monoMs( ) );
		reanchor( );
		return true;
	}

	static void recordCorrection( long offsetMs, int source, string? provider )
	{
		EventStore.add( new CounterServiceEvent { kind = (int)CounterServiceEventKind.ClockCorrected, offsetMs = offsetMs, source = source, provider = provider } );
	}

	static void reanchor( ) { lock( _lock ) { reanchorLocked( ); } }
	static void reanchorLocked( ) { _anchorMonoMs = monoMs( ); _anchorWallMs = CounterServiceProtocol.nowMs( ); }

	public static string formatOffset( long offsetMs )
	{
		var span = TimeSpan.FromMilliseconds( Math.Abs( offsetMs ) );
		return $"{(offsetMs < 0 ? "-" : "+")}{(int)span.TotalHours:D2}:{span.Minutes:D2}:{span.Seconds:D2}";
	}

	const long _thresholdMs = 60_000;	// below this, NTP noise - no correction
	const int _firstCheckDelayMs = 15_000;	// let the network come up after boot
	const int _soonCheckDelayMs = 15_000;	// a just-queued check waits at most this long
	const int _retryStartMs = 30_000;		// first retry when the servers do not agree
	const int _intervalMs = 600_000;		// routine check: 10 minutes
	const int _pollMs = 5_000;
	const long _resumeQuietMs = 60_000;	// jumps for this long after resume are ignored
	const int _maxCorrectionsPerHour = 3;

	static readonly object _lock = new( );
	static readonly System.Threading.AutoResetEvent _wake = new( false );
	static readonly Queue<long> _corrections = new( );
	static long _anchorWallMs;
	static long _anchorMonoMs;
	static long _resumedAtMonoMs = -1;
	static bool _isSuspended;
	static bool _checkSoon;
	static long _selfSetUntilMonoMs;
	public static int state { get; private set; } = (int)CounterServiceClockState.Unknown;
}
