/*
 * Lets the user pick how many of each side to include and shows a running set price. Each option's
 * change event reprices the set, so the +/- handlers only adjust perUnit and the label follows.
 * Confirming copies only sides with a count above zero into result.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using BelvoVex.Controls;

namespace BelvoVex.Windows.ProductOrder;

/// <summary>
/// Sub-order popup for fixed-set items — pick how many of each side to include.
/// On confirm, <see cref="result"/> carries the side choices to attach to the cart line.
/// </summary>
public partial class ProductSideSelectWindow : Window {

	private readonly long _productPrice;
	private readonly List<SideSelectOption> _options;

	public List<OrderSideChoice> result { get; private set; }

	public ProductSideSelectWindow(string productName, long productPrice, List<SideSelectOption> options) {
		InitializeComponent();

		_productPrice = productPrice;
		_options = options;

		lblProduct.Text = productName;
		listSides.ItemsSource = _options;

		foreach (SideSelectOption option in _options) {
			// Any perUnit change, including from the +/- buttons, recomputes the price through
			// this handler.
			option.PropertyChanged += (_, _) => updateSetPrice();
		}
		updateSetPrice();
	}

	private void updateSetPrice() {
		// Set price is the product price plus unitPrice × perUnit for each side, e.g. 50,000 + 2 ×
		// 10,000 = 70,000.
		long total = _productPrice;
		foreach (SideSelectOption option in _options) {
			total += option.unitPrice * option.perUnit;
		}
		lblSetPrice.Text = Lanrenor.Money.format(total) + " ₫";
	}

	private void onIncreaseClick(object sender, RoutedEventArgs e) {
		if (sender is not Button button || button.Tag is not SideSelectOption option) {
			return;
		}

		// Counts stay within 0 to maxPerUnit; extra clicks at either limit do nothing.
		if (option.perUnit < option.maxPerUnit) {
			option.perUnit++;
		}
	}

	private void onDecreaseClick(object sender, RoutedEventArgs e) {
		if (sender is not Button button || button.Tag is not SideSelectOption option) {
			return;
		}

		if (option.perUnit > 0) {
			option.perUnit--;
		}
	}

	private void onCancelClick(object sender, RoutedEventArgs e) {
		Close();
	}

	private void onConfirmClick(object sender, RoutedEventArgs e) {
		// Cancel never sets result, so it stays null.
		result = _options
			.Where(i => i.perUnit > 0)
			.Select(i => new OrderSideChoice {
				_sideId = i._sideId,
				name = i.name,
				unitName = i.unitName,
				unitPrice = i.unitPrice,
				perUnit = i.perUnit,
			})
			.ToList();

		Close();
	}

}
