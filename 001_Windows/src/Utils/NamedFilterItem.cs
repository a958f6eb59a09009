namespace BelvoVex.Utils;

/// <summary>
/// A filter-panel dropdown entry: a label and what selecting it filters on.
/// </summary>
public class NamedFilterItem
{
	/// <summary>Display text.</summary>
	public string name { get; init; } = "";

	/// <summary>Value the item filters on; the counter account id for staff rows.</summary>
	public string? value { get; init; }

	/// <summary>States the item filters to, or null.</summary>
	public int[]? states { get; init; }

	/// <summary>Kinds the item filters to, or null.</summary>
	public int[]? kinds { get; init; }

	/// <summary>Unlock flag the item filters to, or null.</summary>
	public bool? unlock { get; init; }
}
