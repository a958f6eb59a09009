/*
 * Turns a command line into a case-insensitive key/value map. Each token starting with "--" opens
 * a key, and the next token that is not a flag becomes its value. The lookup methods below read
 * only that map.
 */
namespace ObteRex;

/// <summary>Tiny `--key value` parser. Unknown flags are ignored.</summary>
sealed class Args
{
	readonly Dictionary<string, string?> _values = new( StringComparer.OrdinalIgnoreCase );

	public Args( IEnumerable<string> arguments )
	{
		string? pending = null;
		foreach( var arg in arguments )
		{
			if( arg.StartsWith( "--", StringComparison.Ordinal ) )
			{
				// A flag followed directly by another flag is stored with an empty value. has()
				// then returns true, but require() still throws for it.
				if( pending != null ) { _values[ pending ] = ""; }	// flag without a value
				pending = arg[ 2.. ];
				continue;
			}
			// A bare token with no pending flag is dropped. A repeated flag overwrites the value
			// it had before.
			if( pending != null ) { _values[ pending ] = arg; pending = null; }
		}
		if( pending != null ) { _values[ pending ] = ""; }
	}

	public bool has( string key ) { return _values.ContainsKey( key ); }
	public string? get( string key ) { return _values.TryGetValue( key, out var v ) ? v : null; }
	public string require( string key ) { return string.IsNullOrWhiteSpace( get( key ) ) ? throw new ArgumentException( $"--{key} is required." ) : get( key )!; }
	/// <summary>
	/// A missing or non-numeric value yields the fallback. For example, "--port abc" returns
	/// fallback.
	/// </summary>
	public int getIntOr( string key, int fallback ) { return int.TryParse( get( key ), out var v ) ? v : fallback; }
}
