/*
 * Edits a list of up to ten daily time ranges behind an on/off checkbox. Each row keeps hour and
 * minute as text for the bound inputs and converts to and from a range in minutes of the day. set
 * loads the rows, and validate turns them back into ranges or returns an error text. updateState
 * keeps the range panel and the Add button enabled to match the checkbox and the row count.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace BelvoVex.Controls;

public class OrderBlockRangeRow
{
  public string fromHour { get; set; } = "22";
  public string fromMinute { get; set; } = "00";
  public string toHour { get; set; } = "06";
  public string toMinute { get; set; } = "00";

  public static OrderBlockRangeRow from(Lanrenor.OrderBlockRange range)
  {
    return new OrderBlockRangeRow
    {
      fromHour = Utils.TimeChoice.toHourText(range.fromMinute),
      fromMinute = Utils.TimeChoice.toMinuteText(range.fromMinute),
      toHour = Utils.TimeChoice.toHourText(range.toMinute),
      toMinute = Utils.TimeChoice.toMinuteText(range.toMinute),
    };
  }

  public Lanrenor.OrderBlockRange toRange()
  {
    // Minute of day from the text fields, e.g. hour 22 and minute 30 give 22 * 60 + 30 = 1350.
    var from = Utils.TimeChoice.parse(fromHour) * 60 + Utils.TimeChoice.parse(fromMinute);
    var to = Utils.TimeChoice.parse(toHour) * 60 + Utils.TimeChoice.parse(toMinute);
    return new Lanrenor.OrderBlockRange
    {
      fromMinute = Utils.TimeChoice.normalizeMinuteOfDay(from),
      toMinute = Utils.TimeChoice.normalizeMinuteOfDay(to),
    };
  }
}

public partial class OrderBlockEditor
{
  readonly ObservableCollection<OrderBlockRangeRow> _rows = new();

  public OrderBlockEditor()
  {
    InitializeComponent();
    listRanges.ItemsSource = (System.Collections.IEnumerable)_rows;
    updateState();
  }

  public void set(bool enabled, IEnumerable<Lanrenor.OrderBlockRange> ranges)
  {
    _rows.Clear();
    foreach (var i in Lanrenor.OrderBlockTime.normalize(ranges))
      _rows.Add(OrderBlockRangeRow.from(i));
    chkEnabled.IsChecked = enabled;
    // An enabled editor always shows at least one row, starting at the default 22:00 to 06:00.
    if (enabled && _rows.Count == 0)
      _rows.Add(new OrderBlockRangeRow());
    updateState();
  }

  /// <summary>
  /// Returns null when valid, otherwise a message. A range whose start equals its end is an error
  /// when enabled, reported with its 1-based row number, and is silently dropped when disabled.
  /// </summary>
  public string validate(out bool enabled, out List<Lanrenor.OrderBlockRange> ranges)
  {
    enabled = chkEnabled.IsChecked == true;
    ranges = new List<Lanrenor.OrderBlockRange>();
    for (var i = 0; i < _rows.Count; i++)
    {
      var i2 = _rows[i].toRange();
      if (i2.fromMinute == i2.toMinute)
      {
        if (enabled)
          return L.i.f("Product_OrderBlockSameTimeFormat", i + 1);
        continue;
      }
      ranges.Add(i2);
    }
    // Being enabled with no usable range left is an error.
    if (enabled && ranges.Count == 0)
      return L.i["Product_OrderBlockNeedRange"];
    return null;
  }

  void onEnabledClick(object sender, System.Windows.RoutedEventArgs e)
  {
    if (chkEnabled.IsChecked == true && _rows.Count == 0)
      _rows.Add(new OrderBlockRangeRow());
    updateState();
  }

  void onAddClick(object sender, System.Windows.RoutedEventArgs e)
  {
    // Ten rows is the cap, matching the Add button state set in updateState.
    if (_rows.Count >= 10)
      return;
    _rows.Add(new OrderBlockRangeRow());
    updateState();
  }

  void onRemoveClick(object sender, System.Windows.RoutedEventArgs e)
  {
    // The row to remove comes from the clicked button's Tag.
    if (sender is not System.Windows.Controls.Button { Tag: OrderBlockRangeRow row })
      return;
    _rows.Remove(row);
    updateState();
  }

  void updateState()
  {
    panelRanges.IsEnabled = chkEnabled.IsChecked == true;
    btnAdd.IsEnabled = _rows.Count < 10;
  }
}
