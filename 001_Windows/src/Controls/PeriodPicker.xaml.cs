/*
 * Lets the user pick a date range by This Month, by a month or year from combo lists, or by two
 * date pickers, and raises changed when a range is applied. applyPeriod alone sets fromDate,
 * toDate and mode and mirrors them into the pickers. setIndicator marks the active preset or list.
 * _isApplying is raised around every programmatic selection change so the selection handlers react
 * only to the user. initializeAsync fills the lists.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using BelvoVex.Models;
using BelvoVex.Utils;

namespace BelvoVex.Controls;

public partial class PeriodPicker
{
  /// <summary>
  /// A combo entry: a heading row when labelKey is set, whose null value makes the handlers skip
  /// it, otherwise a month or a year. notifyName lets the display text be re-read after a language
  /// change.
  /// </summary>
  private sealed class PeriodChoice : INotifyPropertyChanged
  {
    public int year { get; init; }
    public int month { get; init; }
    public string value { get; init; }
    public string labelKey { get; init; }
    public string name =>
      labelKey != null ? L.i[labelKey] :
      month > 0 ? L.i.f("Period_YearMonthFormat", year, month) :
      L.i.f("Period_YearFormat", year);
    public event PropertyChangedEventHandler PropertyChanged;
    public void notifyName() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(name)));
  }

  const int _maxYears = 3;

  List<PeriodChoice> _months = new();
  List<PeriodChoice> _years = new();
  bool _isApplying;
  string _thisMonthKey = "Period_ThisMonth";

  public DateTime fromDate { get; private set; } = DateTime.Today;
  public DateTime toDate { get; private set; } = DateTime.Today;
  public PeriodMode mode { get; private set; } = PeriodMode.Month;
  public string monthlyLabelKey { get; set; } = "Period_MonthlyLabel";
  public string yearlyLabelKey { get; set; } = "Period_YearlyLabel";

  /// <summary>Resource key for the "This Month" button.</summary>
  public string thisMonthKey
  {
    get => _thisMonthKey;
    set
    {
      _thisMonthKey = value;
      btnThisMonth.SetBinding(ContentProperty, new Binding($"[{value}]") { Source = L.i });
    }
  }

  /// <summary>Optional override for the earliest-month scan.</summary>
  public Func<Task<DateTime?>> firstDateSource { get; set; }

  public event Action changed;

  public PeriodPicker()
  {
    InitializeComponent();
    dateFrom.DisplayDateEnd = DateTime.Today;
    dateTo.DisplayDateEnd = DateTime.Today;
  }

  /// <summary>Populate the month and year lists, then apply "This Month".</summary>
  public async Task initializeAsync()
  {
    await fillChoicesAsync();
    applyThisMonth();
  }

  public void applyLanguage()
  {
    foreach (var i in _months)
      i.notifyName();
    foreach (var i in _years)
      i.notifyName();
  }

  async Task fillChoicesAsync()
  {
    var today = DateTime.Today;
    var first = today;
    // The first record date is only read when the database is ready. A failed read is logged and
    // falls back to today, which leaves only the current month and year in the lists.
    if (Global.isDbReady)
    {
      try
      {
        var getFirst = firstDateSource ?? Ledger.getFirstRecordDate;
        var i = await getFirst();
        first = i ?? today;
      }
      catch (Exception e)
      {
        norveRio.wLogger.log(e, "[Period] Failed to read the first record date.");
      }
    }
    if (first > today)
      first = today;
    var months = new List<PeriodChoice> { new() { labelKey = monthlyLabelKey } };
    // Walks back one month at a time from the current month to the first record's month, so a
    // first record two months ago gives the heading plus three month entries.
    for (var i = new DateTime(today.Year, today.Month, 1); i >= new DateTime(first.Year, first.Month, 1); i = i.AddMonths(-1))
      months.Add(new PeriodChoice { year = i.Year, month = i.Month, value = $"{i:yyyy-MM}" });
    var years = new List<PeriodChoice> { new() { labelKey = yearlyLabelKey } };
    for (var i = today.Year; i >= first.Year; i--)
      years.Add(new PeriodChoice { year = i, value = i.ToString() });
    // Guarded so that setting ItemsSource and index 0 does not trigger the month and year
    // handlers.
    _isApplying = true;
    try
    {
      cmbMonth.ItemsSource = _months = months;
      cmbMonth.SelectedIndex = 0;
      cmbYear.ItemsSource = _years = years;
      cmbYear.SelectedIndex = 0;
    }
    finally
    {
      _isApplying = false;
    }
  }

  void applyPeriod(DateTime from, DateTime to, PeriodMode newMode)
  {
    // The order is normalized first, then the end is capped at today, and the start is pulled down
    // to the end if the cap passed it.
    if (from > to)
      (from, to) = (to, from);
    if (to > DateTime.Today)
      to = DateTime.Today;
    if (from > to)
      from = to;
    fromDate = from.Date;
    toDate = to.Date;
    mode = newMode;
    _isApplying = true;
    try
    {
      dateFrom.SelectedDate = fromDate;
      dateTo.SelectedDate = toDate;
    }
    finally
    {
      _isApplying = false;
    }
  }

  void setIndicator(Button preset, ComboBox keepCombo)
  {
    _isApplying = true;
    try
    {
      // Tag "Selected" marks the This Month button only when it is the active preset, and any list
      // not being kept resets to its heading row.
      btnThisMonth.Tag = ReferenceEquals(preset, btnThisMonth) ? "Selected" : null;
      if (!ReferenceEquals(keepCombo, cmbMonth) && cmbMonth.Items.Count > 0)
        cmbMonth.SelectedIndex = 0;
      if (!ReferenceEquals(keepCombo, cmbYear) && cmbYear.Items.Count > 0)
        cmbYear.SelectedIndex = 0;
    }
    finally
    {
      _isApplying = false;
    }
  }

  void applyThisMonth()
  {
    var i = DateTime.Today;
    applyPeriod(new DateTime(i.Year, i.Month, 1), i, PeriodMode.Month);
    setIndicator(btnThisMonth, null);
  }

  void onThisMonthClick(object sender, RoutedEventArgs e)
  {
    applyThisMonth();
    changed?.Invoke();
  }

  void onMonthChanged(object sender, SelectionChangedEventArgs e)
  {
    if (_isApplying)
      return;
    if (cmbMonth.SelectedItem is not PeriodChoice { value: { } } i)
      return;
    if (!DateTime.TryParse(i.value + "-01", System.Globalization.CultureInfo.InvariantCulture,
          System.Globalization.DateTimeStyles.None, out var result))
      return;
    // The first of the next month minus one day is the month's last day, and applyPeriod caps it
    // at today for the current month.
    applyPeriod(result, result.AddMonths(1).AddDays(-1), PeriodMode.Month);
    setIndicator(null, cmbMonth);
    changed?.Invoke();
  }

  void onYearChanged(object sender, SelectionChangedEventArgs e)
  {
    if (_isApplying)
      return;
    if (cmbYear.SelectedItem is not PeriodChoice { value: { } } i)
      return;
    if (!int.TryParse(i.value, out var result))
      return;
    applyPeriod(new DateTime(result, 1, 1), new DateTime(result, 12, 31), PeriodMode.Year);
    setIndicator(null, cmbYear);
    changed?.Invoke();
  }

  void onDateChanged(object sender, SelectionChangedEventArgs e)
  {
    if (_isApplying)
      return;
    // Editing a date only switches to custom mode; the range is applied and changed is raised only
    // when Search is clicked.
    mode = PeriodMode.Custom;
    setIndicator(null, null);
  }

  void onSearchClick(object sender, RoutedEventArgs e)
  {
    var i = (dateFrom.SelectedDate ?? DateTime.Today).Date;
    var i2 = (dateTo.SelectedDate ?? DateTime.Today).Date;
    if (i > i2)
      (i, i2) = (i2, i);
    // The range is limited to three years back from the end date, so an earlier start is raised to
    // that bound and the user is told.
    var dateTime = i2.AddYears(-3);
    if (i < dateTime)
    {
      i = dateTime;
      Alert.info(Window.GetWindow(this), L.i.f("Period_MaxYearsFormat", 3, $"{i:yyyy-MM-dd}"));
    }
    // Keeps the current mode, which is custom after any date edit.
    applyPeriod(i, i2, mode);
    changed?.Invoke();
  }
}
