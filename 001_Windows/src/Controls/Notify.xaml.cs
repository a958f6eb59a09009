/*
 * Shows small toast windows stacked down the top-right corner of the screen work area, with at
 * most four open at once. A static list, shared by all instances, holds the open toasts in display
 * order. show adds a toast to that list. Each toast's Closed handler removes it and restacks the
 * rest through layout, whether the toast closed from its eight-second timer, a click or hideAll.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace BelvoVex.Controls;

public partial class Notify
{
  const int _durationMs = 8000;
  const double _margin = 16;
  const double _gap = 8;
  const int _maxCount = 4;

  static readonly List<Notify> _items = new();
  
  readonly System.Windows.Threading.DispatcherTimer _timer;
  readonly Action _onClick;

  Notify(string title, string message, Action onClick, string? hint)
  {
    InitializeComponent();
    titleText.Text = title;
    messageText.Text = message;
    _onClick = onClick;
    var i = hint ?? L.i["Notify_HintOpenList"];
    if (onClick == null || string.IsNullOrEmpty(i))
      hintText.Visibility = Visibility.Collapsed;
    else
      hintText.Text = i;
    _timer = new System.Windows.Threading.DispatcherTimer { Interval = System.TimeSpan.FromMilliseconds(_durationMs) };
    _timer.Tick += (_, _) => Close();
    _timer.Start();
    // Removing here keeps _items in step with the open windows, which the loop in show relies on.
    Closed += (_, _) =>
    {
      _timer.Stop();
      _items.Remove(this);
      layout();
    };
  }

  public static void show(string title, string message, Action? action = null, string? hint = null)
  {
    // Each Close runs the Closed handler, which drops the oldest toast from _items, so this loop
    // ends.
    while (_items.Count >= _maxCount)
      _items[0].Close();
    var i = new Notify(title, message, action, hint);
    _items.Add(i);
    i.Show();
    layout();
  }

  public static void hideAll()
  {
    // The list is copied because each Close removes its toast from _items during the loop.
    foreach (var i in _items.ToList())
      i.Close();
  }

  static void layout()
  {
    // Stacks from the top: with margin 16 and gap 8, the first toast sits 16 below the work area
    // top and the next at 16 + first height + 8.
    var i = SystemParameters.WorkArea;
    var i2 = i.Top + _margin;
    foreach (var j in _items)
    {
      j.Left = i.Right - j.ActualWidth - _margin;
      j.Top = i2;
      i2 += j.ActualHeight + _gap;
    }
  }

  protected override void OnContentRendered(System.EventArgs e)
  {
    base.OnContentRendered(e);
    // Actual sizes are only known once content is rendered, so the stack is laid out again here.
    layout();
  }

  void onClick(object sender, MouseButtonEventArgs e)
  {
    // The action is read before closing so that it runs after the toast is gone.
    var i = _onClick;
    Close();
    i?.Invoke();
  }

  void onCloseClick(object sender, MouseButtonEventArgs e)
  {
    // Marking the event handled stops the click routing on to other handlers on the toast.
    e.Handled = true;
    Close();
  }
}
