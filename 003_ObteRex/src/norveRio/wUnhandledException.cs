namespace norveRio;

/// <summary>
/// Catches exceptions no one handled, so they get written to the log
/// instead of the process dying quietly.
/// Set it once when the app starts.
/// </summary>
/// <example><code>
/// wUnhandledException.set( );
/// </code></example>
public static class wUnhandledException
{
	/// <summary>
	/// Makes the app log any exception that was thrown but never caught.
	/// Covers unobserved task exceptions too.
	/// </summary>
	/// <example><code>
	/// wUnhandledException.set( );
	/// </code></example>
	public static void set( )
	{
		AppDomain.CurrentDomain.UnhandledException += ( object sender, UnhandledExceptionEventArgs e ) =>
		{
			var exception = e.ExceptionObject;
			if( exception is AggregateException aggregate )
			{
				// Flattening logs each nested inner exception on its own. An aggregate with no
				// inner exceptions is logged as itself.
				var exceptions = aggregate.Flatten( ).InnerExceptions;
				if( exceptions.Count == 0 )
				{
					showException( aggregate );
					return;
				}
				foreach( var exc in exceptions ) { showException( exc ); }
				return;
			}
			// A thrown object that is not an Exception is not logged.
			if( exception is Exception simple ) { showException( simple ); }
		};

		TaskScheduler.UnobservedTaskException += ( object? sender, UnobservedTaskExceptionEventArgs e ) =>
		{
			var exceptions = e.Exception.Flatten( ).InnerExceptions;
			if( exceptions.Count == 0 )
			{
				showException( e.Exception );
			}
			else
			{
				foreach( var exception in exceptions ) { showException( exception ); }
			}
			// Marks the exception as observed so the runtime's unobserved-task policy does not act
			// on it.
			e.SetObserved( );
		};
	}

	static void showException( Exception exception )
	{
		// also log via wLogger when it is loaded in this process
		var loggerType = Type.GetType( "norveRio.wLogger" );
		var logMethod = loggerType?.GetMethod( "log", new Type?[ ] { typeof( Exception ), typeof( string ) } );
		logMethod?.Invoke( null, new object?[ ] { exception, null } );	// do not throw in an exception handler

		loggerType?.GetMethod( "flush", Type.EmptyTypes )?.Invoke( null, null );	// keep the log on disk even if the process goes down now
	}
}
