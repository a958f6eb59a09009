using System.Windows;
using System.Windows.Input;

namespace BelvoVex.Controls;

/// <summary>
/// Enter 키로 다음 입력 칸으로 넘어가게 하는 첨부 속성.
/// 입력 칸 자체의 KeyDown 처리(조회 등)는 그대로 받는다.
/// </summary>
public static class EnterMove
{
  public static readonly DependencyProperty KeyboardKeyProperty = DependencyProperty.RegisterAttached(
    "KeyboardKey", typeof(bool), typeof(EnterMove), new PropertyMetadata(false, onKeyboardKeyChanged));

  public static bool GetKeyboardKey(DependencyObject element) => (bool)element.GetValue(KeyboardKeyProperty);

  public static void SetKeyboardKey(DependencyObject element, bool value) => element.SetValue(KeyboardKeyProperty, value);

  static void onKeyboardKeyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
  {
    if (d is not UIElement element)
      return;

    element.KeyDown -= onKeyDown;
    if ((bool)e.NewValue)
      element.KeyDown += onKeyDown;
  }

  static void onKeyDown(object sender, KeyEventArgs e)
  {
    if (e.Key != Key.Enter || sender is not UIElement element)
      return;

    element.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
  }
}
