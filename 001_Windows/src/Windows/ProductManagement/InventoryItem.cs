using BelvoVex.Models;

namespace BelvoVex.Windows.ProductManagement;

/// <summary>
/// Center-panel grid row — one view model combining a product and its current stock.
/// Lets the DataGrid display the quantities (total/previous/warehouse/display) together with the product's cost and value.
/// </summary>
public class InventoryItem {

	/// <summary>
	/// Row values are preformatted display strings. source keeps the Product for actions on the
	/// row.
	/// </summary>
	public string _id { get; init; } = "";
	public string name { get; init; } = "";
	public bool isActive { get; init; }
	public string tooltipText { get; init; } = "";
	public string categoryText { get; init; } = "";
	public string totalText { get; init; } = "";
	public string previousText { get; init; } = "";
	public string warehouseText { get; init; } = "";
	public string displayText { get; init; } = "";
	public string costPriceText { get; init; } = "";
	public string valueText { get; init; } = "";
	public string boxToolTip { get; init; } = "";
	/// <summary>
	/// Set by the builder of the row; the view uses it to allow or block receiving by box.
	/// </summary>
	public bool canReceiveBox { get; init; }
	public Product source { get; init; } = new();

}
