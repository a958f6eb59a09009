/*
 * Holds display-ready text, colors and visibilities for one row of the sales ranking list, filled
 * once through init setters by SalesRankDetailWindow for both item rows and the total row. The
 * defaults describe a plain, unranked row with the cost columns collapsed.
 */
using MongoDB.Driver;
using System.Windows;

namespace BelvoVex.Windows;

public class SalesRankDetailItem
{
    private const string _normal = "#4A5A72";

    public string rankText { get; init; } = "";
    public string rankBackground { get; init; } = "#C7D2E0";
    public string rankForeground { get; init; } = "#5A6B82";
    public string name { get; init; } = "";
    public string unitPriceText { get; init; } = "";
    public Visibility avgVisibility { get; init; } = Visibility.Collapsed;
    public string quantityText { get; init; } = "";
    public string amountText { get; init; } = "";
    public Visibility costVisibility { get; init; } = Visibility.Collapsed;
    public string costText { get; init; } = "";
    public string costForeground { get; init; } = _normal;
    public string marginText { get; init; } = "";
    public string marginForeground { get; init; } = _normal;
    public string profitText { get; init; } = "";
    public string profitForeground { get; init; } = _normal;
    public string background { get; init; } = "#FFFFFF";
    public Thickness rowBorder { get; init; } = new Thickness(0, 0, 0, 1);
    public FontWeight weight { get; init; } = FontWeights.Normal;
    /// <summary>
    /// No initializer, so it defaults to Visible, the enum's zero value; the total row sets it to
    /// Collapsed.
    /// </summary>
    public Visibility badgeVisibility { get; init; }
    public string priceTip { get; init; }
}
