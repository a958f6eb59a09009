using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace BelvoVex.Windows.StoreManagement;

/// <summary>
/// One column of the fee grid: a member group.
/// </summary>
public class FeeColumn : INotifyPropertyChanged
{
    public string _id { get; init; } = "";

    private string _name = "";

    public string name
    {
        get => _name;
        set
        {
            if (_name == value) return;
            _name = value;
            notify();
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void notify([CallerMemberName] string? propertyName = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    public void notifyAll() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
}

/// <summary>
/// One row of the fee grid: a seat group and its price per member group.
/// </summary>
public class FeeRow : FeeColumn
{
    public int seatCount { get; init; }

    /// <summary>Cells in column order.</summary>
    public ObservableCollection<FeeCell> cells { get; } = new();
}

/// <summary>
/// One editable price of the fee grid. Dirty while its text differs from the saved price.
/// </summary>
public class FeeCell : INotifyPropertyChanged
{
    public FeeCell(string memberGroupId, int price)
    {
        this.memberGroupId = memberGroupId;
        savedPrice = price;
        _text = Lanrenor.Money.format(price);
    }

    public string memberGroupId { get; }

    /// <summary>The price as saved in the DB.</summary>
    public int savedPrice { get; set; }

    private string _text;

    public string text
    {
        get => _text;
        set
        {
            if (_text == value) return;
            _text = value;
            notify();
            isDirty = (int)Lanrenor.Money.parse(value, 99999999L) != savedPrice;
        }
    }

    private bool _isDirty;

    public bool isDirty
    {
        get => _isDirty;
        set
        {
            if (_isDirty == value) return;
            _isDirty = value;
            notify();
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void notify([CallerMemberName] string? propertyName = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}

/// <summary>
/// One seat group or member group in the group lists under the fee grid.
/// </summary>
public class GroupItem : FeeColumn
{
    /// <summary>The built-in default group, which cannot be deleted.</summary>
    public bool isDefault { get; init; }

    /// <summary>Language key of the count text ("{0} seats", "{0} members").</summary>
    public string countFormatKey { get; init; } = "";

    public int count { get; init; }

    public string countText => L.i.f(countFormatKey, count);
}
