namespace BelvoVex.Utils.Fnet;

/// <summary>
/// A failure reading the FNET folder. The message is the L (resource) key's sentence with its arguments,
/// so it can be shown to the user as it is.
/// </summary>
public sealed class FnetException : Exception
{
	public string key { get; }

	public FnetException(string key, params object[] args)
		: base(args.Length == 0 ? L.i[key] : L.i.f(key, args))
	{
		this.key = key;
	}
}

/// <summary>What a converter reads a column as; checked against the column's MySQL type when a table opens.</summary>
public enum FnetValueKind
{
	Integer,
	Number,
	Text,
	Date,
	Time,
	DateTime,
}
