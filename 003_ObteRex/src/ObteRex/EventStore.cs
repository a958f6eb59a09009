using Lanrenor;
using norveRio;

namespace ObteRex;

/// <summary>
/// Durable, seq-ordered event log kept inside the service key.
/// Service-wide, one sequence; keeps the last 200 events of the last 7 days.
/// </summary>
static class EventStore
{
	const int _keepDays = 7;
	const int _maxCount = 200;

	static bool _isLoaded;

	static void ensureLoaded( )
	{
		if( _isLoaded ) return;
		// Set before reading so a failed or corrupt load is not retried. The log then starts
		// empty.
		_isLoaded = true;
		// A missing or unreadable NextSeq reads as 0, so sequences start at 1.
		_nextSeq = Math.Max( 1, Config.getLong( "NextSeq" ) );
		if( wJson.deserialize<Snapshot>( out var snapshot, Config.getString( "Events" ) ) && snapshot.events != null ) _events = snapshot.events;
	}

	/// <summary>Appends an event with the next seq and stores the log. Returns the seq.</summary>
	public static long add( CounterServiceEvent item )
	{
		lock( _lock )
		{
			ensureLoaded( );
			item.seq = _nextSeq++;
			// An atMs of 0 means unset, and the event is stamped with the current time.
			if( item.atMs == 0 ) item.atMs = CounterServiceProtocol.nowMs( );
			_events.Add( item );

			// 7 days is 604,800,000 ms. Anything older than that is dropped.
			var floor = CounterServiceProtocol.nowMs( ) - 1000L * 60 * 60 * 24 * _keepDays;
			_events.RemoveAll( e => e.atMs < floor );
			// The list is in append order, so trimming from the front keeps the newest 200.
			if( _events.Count > _maxCount ) _events.RemoveRange( 0, _events.Count - _maxCount );

			// NextSeq is stored separately so seq numbers keep rising even after old events are
			// trimmed.
			Config.setLong( "NextSeq", _nextSeq );
			Config.setString( "Events", wJson.serialize( new Snapshot { events = _events }, false ) );
			wLogger.log( $"[Event] Recorded. (seq={item.seq}, kind={(CounterServiceEventKind)item.kind}, before={item.before}, after={item.after}, offsetMs={item.offsetMs}, item={item.item})" );
			return item.seq;
		}
	}

	/// <summary>Events newer than seq, oldest first.</summary>
	public static List<CounterServiceEvent> since( long seq )
	{
		lock( _lock )
		{
			ensureLoaded( );
			// since(0) returns the whole retained log.
			return _events.Where( e => e.seq > seq ).ToList( );
		}
	}

	static readonly object _lock = new( );
	static List<CounterServiceEvent> _events = new( );
	static long _nextSeq = 1;

	sealed class Snapshot
	{
		public List<CounterServiceEvent>? events { get; set; }
	}
}
