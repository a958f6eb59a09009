namespace BelvoVex.Windows.StoreManagement;

/// <summary>
/// An amount with its formatted text and its label with unit
/// </summary>
public sealed class UnitItem {
    public long value { get; }

    public string text { get; }

    public string label { get; }

    /// <summary>
    /// Both strings are computed once, from value, when the item is built.
    /// </summary>
    public UnitItem(long value) {
        this.value = value;
        text = Lanrenor.Money.format(value);
        label = Lanrenor.Money.formatUnit(value);
    }
}
