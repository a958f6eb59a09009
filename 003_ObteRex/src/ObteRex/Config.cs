/*
 * Reads and writes named string, DWord and QWord values under one fixed HKLM key, which groups the
 * service's settings. Each typed property maps to one value name and goes through the generic
 * getters and setters. Every accessor opens the key fresh and disposes it, and it logs failures
 * instead of throwing, so callers get null, false or 0 back. deleteAll removes the key tree and
 * then the parent key if nothing else is left in it.
 */
using Microsoft.Win32;
using norveRio;

namespace ObteRex;

/// <summary>
/// Everything the service persists lives under one registry key:
/// HKEY_LOCAL_MACHINE\SOFTWARE\LANRENOR\CounterService
/// </summary>
static class Config
{
	public const string keyPath = @"SOFTWARE\LANRENOR\CounterService";
	const string _parentPath = @"SOFTWARE\LANRENOR";

	// --- counter settings -----------------------------------------------
	public static string? timeZoneId
	{
		get => getString( "TimeZoneId" );
		set => setString( "TimeZoneId", value );
	}

	public static string? counterDir
	{
		get => getString( "CounterDir" );
		set => setString( "CounterDir", value );
	}

	public static string? instanceId
	{
		get => getString( "InstanceId" );
		set => setString( "InstanceId", value );
	}
	// --- time zone policy ---
	public static int? origTzAutoUpdateStart { get => getInt( "OrigTzAutoUpdateStart" ); set => setInt( "OrigTzAutoUpdateStart", value ); }
	/// <summary>
	/// Boolean flags are stored as DWord 1 when true. Setting false deletes the value, so an absent
	/// value reads back as false.
	/// </summary>
	public static bool removedUsersTzPrivilege { get => getInt( "RemovedUsersTzPrivilege" ) == 1; set => setInt( "RemovedUsersTzPrivilege", value ? 1 : null ); }
	public static bool autoTzDisabledByUs { get => getInt( "AutoTzDisabledByUs" ) == 1; set => setInt( "AutoTzDisabledByUs", value ? 1 : null ); }

	// --- BelvoVex startup safety guard ----------------------------------
	public static string? rejectedHash { get => getString( "RejectedHash" ); set => setString( "RejectedHash", value ); }
	public static string? healthyHash { get => getString( "HealthyHash" ); set => setString( "HealthyHash", value ); }
	public static string? startHistory { get => getString( "StartHistory" ); set => setString( "StartHistory", value ); }
	// --- RustDesk management --------------------------------------------
	public static bool rustDeskOwned { get => getInt( "RustDeskOwned" ) == 1; set => setInt( "RustDeskOwned", value ? 1 : null ); }
	public static string? rustDeskBackup { get => getString( "RustDeskBackup" ); set => setString( "RustDeskBackup", value ); }

	/// <summary>
	/// Returns null when the key is missing, when the value is absent or not a string, or when the
	/// read fails.
	/// </summary>
	public static string? getString( string name )
	{
		try
		{
			using var key = Registry.LocalMachine.OpenSubKey( keyPath );
			return key?.GetValue( name ) as string;
		}
		catch( Exception exception ) { wLogger.log( exception, $"[Config] Failed to read {name}." ); return null; }
	}

	public static void setString( string name, string? value )
	{
		try
		{
			// CreateSubKey creates the key if needed, so a write works even before anything has
			// ever been stored.
			using var key = Registry.LocalMachine.CreateSubKey( keyPath, writable: true );
			if( value is null ) key.DeleteValue( name, throwOnMissingValue: false );
			else key.SetValue( name, value, RegistryValueKind.String );		// a registry *value*, not a subkey
		}
		catch( Exception exception ) { wLogger.log( exception, $"[Config] Failed to write {name}." ); }
	}

	public static int? getInt( string name )
	{
		try
		{
			using var key = Registry.LocalMachine.OpenSubKey( keyPath );
			// Only a DWord, which comes back boxed as int, matches. A value stored with another
			// registry type reads as null.
			return key?.GetValue( name ) is int value ? value : null;
		}
		catch( Exception exception ) { wLogger.log( exception, $"[Config] Failed to read {name}." ); return null; }
	}

	/// <summary>null deletes the value.</summary>
	public static void setInt( string name, int? value )
	{
		try
		{
			using var key = Registry.LocalMachine.CreateSubKey( keyPath, writable: true );
			if( value is null ) key.DeleteValue( name, throwOnMissingValue: false );
			else key.SetValue( name, value.Value, RegistryValueKind.DWord );
		}
		catch( Exception exception ) { wLogger.log( exception, $"[Config] Failed to write {name}." ); }
	}

	public static long getLong( string name )
	{
		try
		{
			using var key = Registry.LocalMachine.OpenSubKey( keyPath );
			// Missing, non-QWord or unreadable values all return 0. Callers therefore cannot tell
			// these apart from a stored zero.
			return key?.GetValue( name ) is long value ? value : 0;
		}
		catch( Exception exception ) { wLogger.log( exception, $"[Config] Failed to read {name}." ); return 0; }
	}

	public static void setLong( string name, long value )
	{
		try
		{
			using var key = Registry.LocalMachine.CreateSubKey( keyPath, writable: true );
			// Unlike setInt there is no null path, so a value is always written.
			key.SetValue( name, value, RegistryValueKind.QWord );
		}
		catch( Exception exception ) { wLogger.log( exception, $"[Config] Failed to write {name}." ); }
	}

	/// <summary>Removes everything the service wrote. Used by the uninstaller.</summary>
	public static void deleteAll( )
	{
		// Removes the service key together with every value and subkey under it. A missing key is
		// not an error.
		try { Registry.LocalMachine.DeleteSubKeyTree( keyPath, throwOnMissingSubKey: false ); }
		catch( Exception exception ) { wLogger.log( exception, "[Config] Failed to delete the service key." ); }

		// ...and the now all-empty HKLM\SOFTWARE\LANRENOR, if we are the last tenant.
		try
		{
			using var parent = Registry.LocalMachine.OpenSubKey( _parentPath );
			// The parent is deleted only when it has no subkeys and no values left.
			if( parent != null && parent.SubKeyCount == 0 && parent.ValueCount == 0 )
			{
				// The handle is released before the parent key is deleted. The later using-dispose
				// on the same key is then a repeat call.
				parent.Dispose( );
				Registry.LocalMachine.DeleteSubKey( _parentPath, throwOnMissingSubKey: false );
			}
		}
		catch( Exception exception ) { wLogger.log( exception, "[Config] Failed to delete the LANRENOR key." ); }
	}
}
