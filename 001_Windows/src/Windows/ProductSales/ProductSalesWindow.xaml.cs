/*
 * Runs a sales window with a sales tab and a cancel tab. Clicking a tab button shows its panel and
 * collapses the other, and language changes are passed to both panels.
 */
using System.Windows;
using System.Windows.Controls;
using BelvoVex.Utils;
using BelvoVex.Windows.ProductSales;

namespace BelvoVex.Windows
{
	public partial class ProductSalesWindow : Window, ILocalizable
	{
		private readonly (Button btn, UIElement panel)[] _tabMap;

		public ProductSalesWindow()
		{
			InitializeComponent();
			_tabMap = new (Button, UIElement)[]
			{
				(this.tabBtnSales, this.panelSales),
				(this.tabBtnCancel, this.panelCancel),
			};
		}

		private void selectTab(Button target)
		{
			foreach ((Button btn, UIElement panel) in _tabMap)
			{
				bool selected = btn == target;
				// The clicked button is marked with the Tag "Selected" and the other is cleared. A
				// sender not in the map collapses both panels.
				btn.Tag = selected ? "Selected" : null;
				panel.Visibility = selected ? Visibility.Visible : Visibility.Collapsed;
			}
		}

		private void onTabClick(object sender, RoutedEventArgs e)
		{
			if (sender is Button btn)
			{
				this.selectTab(btn);
			}
		}

		public void applyLanguage()
		{
			this.panelSales.applyLanguage();
			this.panelCancel.applyLanguage();
		}

		private void onCloseClick(object sender, RoutedEventArgs e)
		{
			this.Close();
		}
	}
}
