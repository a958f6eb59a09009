/*
 * Data objects for choosing products into an order. OrderPickItem is one pickable product with its
 * display texts and the side products it can take. OrderSideChoice is one chosen side with a
 * per-unit count. OrderEditLine is an order line bound in the UI, and it raises PropertyChanged
 * for every derived text whenever quantity, sides or canPickSides change, so bound views refresh
 * without stored texts.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using BelvoVex.Models;

namespace BelvoVex.Controls;

/// <summary>A pickable menu entry plus its compatible addon-side products.</summary>
public class OrderPickItem
{
  public string name { get; init; } = "";
  public string unitName { get; init; }
  public string unitText { get; init; } = "";
  public string priceText { get; init; } = "";
  public string stockText { get; init; } = "";
  public string blockText { get; init; } = "";
  public bool isSoldOut { get; init; }
  public bool isBlockedNow { get; init; }
  public bool isOrderBlocked { get; init; }
  public Product source { get; init; }
  public List<Product> sides { get; init; } = new();

  /// <summary>
  /// Joins only the non-empty parts, e.g. unit "box", no stock text and block text "x" give "box ·
  /// x".
  /// </summary>
  public string detailText =>
    string.Join(" · ", new[] { unitText, stockText, blockText }.Where(i => i.Length > 0));
}

public class OrderSideChoice
{
  public string _sideId { get; init; } = "";
  public string name { get; init; } = "";
  public long unitPrice { get; init; }
  public string unitName { get; init; }
  /// <summary>
  /// How many of this side go with one unit of the main product; it multiplies unitPrice in
  /// OrderEditLine.getSetPrice.
  /// </summary>
  public int perUnit { get; init; }
}

/// <summary>One order item line: product × quantity, with optional addon side picks.</summary>
public class OrderEditLine : INotifyPropertyChanged
{
  public string _productId { get; init; }
  public string name { get; init; } = "";
  public string unitName { get; init; }
  public long unitPrice { get; init; }

  int _quantity = 1;
  public int quantity
  {
    get => _quantity;
    set
    {
      if (_quantity == value)
        return;
      _quantity = value;
      notify(nameof(quantity));
      notify(nameof(quantityText));
      notify(nameof(subtotalText));
    }
  }

  List<OrderSideChoice> _sides = new();
  public List<OrderSideChoice> sides
  {
    get => _sides;
    set
    {
      // A null list becomes empty. Only assigning a list raises these notifications, so changes
      // made inside the current list are not shown until it is reassigned.
      _sides = value ?? new List<OrderSideChoice>();
      notify(nameof(sides));
      notify(nameof(sidesText));
      notify(nameof(sidesVisibility));
      notify(nameof(subtotalText));
      notify(nameof(sideButtonVisibility));
    }
  }

  bool _canPickSides;
  public bool canPickSides
  {
    get => _canPickSides;
    set
    {
      if (_canPickSides == value)
        return;
      _canPickSides = value;
      notify(nameof(canPickSides));
      notify(nameof(sideButtonVisibility));
    }
  }

  /// <summary>Stable key of the currently applied side picks.</summary>
  public string sideKey => buildSideKey(_sides);

  public Visibility sideButtonVisibility =>
    _canPickSides || _sides.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

  /// <summary>
  /// Order-independent key of side picks with zero counts dropped and ids sorted ordinally, e.g.
  /// b×2, a×1 and c×0 give "a:1|b:2".
  /// </summary>
  public static string buildSideKey(IEnumerable<OrderSideChoice> sides) =>
    string.Join("|", sides.Where(i => i.perUnit > 0).OrderBy(i => i._sideId, StringComparer.Ordinal).Select(i => $"{i._sideId}:{i.perUnit}"));

  public string quantityText => _quantity.ToString();

  /// <summary>
  /// Price of one set: for unitPrice 5000 and one side at 1000 × 2, the result is 5000 + 2000 =
  /// 7000, and getSubtotal with quantity 3 gives 21000.
  /// </summary>
  public long getSetPrice()
  {
    var price = unitPrice;
    foreach (var i in _sides)
      price += i.unitPrice * i.perUnit;
    return price;
  }

  public long getSubtotal() => getSetPrice() * _quantity;

  public string subtotalText =>
    L.i.f("ProductLine_SubtotalFormat", Lanrenor.Money.format(getSetPrice()), _quantity, Lanrenor.Money.format(getSubtotal()));

  public string sidesText =>
    string.Join(", ", _sides.Select(i => $"+{i.name} ×{i.perUnit}"));

  public Visibility sidesVisibility => _sides.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

  public event PropertyChangedEventHandler PropertyChanged;
  void notify([CallerMemberName] string propertyName = null) =>
    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
