/*
 * Holds one row of the side-item chooser. It keeps the picked count for each item and exposes
 * derived text and button flags for data binding. perUnit raises change notifications for itself
 * and the values computed from it, while maxPerUnit is set later by the chooser.
 */
using BelvoVex.Models;

using Lanrenor;

using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace BelvoVex.Windows.ProductOrder;

/// <summary>사이드 선택창 1행. 고른 개수(<c>perUnit</c>)를 +/- 단추로 바꾸고,
/// 한 개당 상한(<c>maxPerUnit</c>)을 넘지 않게 한다.</summary>
public class SideSelectOption : INotifyPropertyChanged
{
    /// <summary>
    /// Backing count; the setter returns early when the value is unchanged, so setting the same
    /// value sends no notifications.
    /// </summary>
    private int _perUnit;

    public string _sideId { get; init; } = "";
    public string name { get; init; } = "";
    public string unitName { get; init; }
    public string remainText { get; init; } = "";

    /// <summary>개수당 가격</summary>
    public long unitPrice { get; init; }

    /// <summary>이 옵션의 1회 최대</summary>
    public int maxPerOrder { get; init; }

    /// <summary>한 개당 상한 — 선택창이 채운다.</summary>
    public int maxPerUnit { get; set; }

    public bool isBlocked { get; init; }

    public int perUnit
    {
        get => _perUnit;
        set
        {
            if (_perUnit == value) return;
            _perUnit = value;
            notify();
            notify(nameof(quantityText));
            notify(nameof(canDecrease));
            notify(nameof(canIncrease));
        }
    }

    /// <summary>
    /// Formatted with InvariantCulture so the count looks the same under any UI culture.
    /// </summary>
    public string quantityText => _perUnit.ToString(System.Globalization.CultureInfo.InvariantCulture);

    public bool canDecrease => _perUnit > 0;

    /// <summary>
    /// E.g. maxPerUnit 2: counts 0 and 1 allow increase, 2 does not; a maxPerUnit of 0 never allows
    /// it.
    /// </summary>
    public bool canIncrease => _perUnit < maxPerUnit;

    /// <summary>고를 수 있는 수가 없고 고른 개수도 없을 때</summary>
    public bool isLocked => maxPerUnit <= 0 && _perUnit <= 0;

    public string detailText
    {
        get
        {
            var parts = new List<string> { "+" + Money.format(unitPrice) + " ₫" };
            // Same test as isLocked: blocked or sold-out text replaces the order maximum and the
            // remaining text.
            if (maxPerUnit <= 0 && _perUnit <= 0)
            {
                parts.Add(L.i[isBlocked ? "ProductLine_OrderBlocked" : "ProductLine_SoldOut"]);
            }
            else
            {
                parts.Add(L.i.f("ProductLine_SideMaxFormat", maxPerOrder));
                if (remainText.Length > 0) parts.Add(remainText);
            }
            return string.Join(" · ", parts);
        }
    }

    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// CallerMemberName fills the name of the calling property, so the bare notify() in perUnit
    /// reports "perUnit".
    /// </summary>
    private void notify([CallerMemberName] string propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
