/*
 * Runs a product window with a list tab and an inventory tab. A click on a tab button shows its
 * panel and collapses the other. Language changes go to both panels, but a refresh reaches only
 * the panel on screen.
 */
using System.Windows;
using System.Windows.Controls;
using BelvoVex.Utils;
using BelvoVex.Windows.ProductManagement;

namespace BelvoVex.Windows
{
	public partial class ProductManagementWindow : Window, ILocalizable
	{
		private readonly (Button btn, UIElement panel)[] _tabMap;

		public ProductManagementWindow()
		{
			InitializeComponent();
			_tabMap = new (Button, UIElement)[]
			{
				(this.tabBtnProductList, this.panelProductList),
				(this.tabBtnInventory, this.panelInventory),
			};
		}

		private void selectTab(Button target)
		{
			foreach ((Button btn, UIElement panel) in _tabMap)
			{
				bool selected = btn == target;
				// A matching button gets the Tag "Selected" and its panel is shown. Every other
				// button gets null and its panel is collapsed.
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
			this.panelProductList.applyLanguage();
			this.panelInventory.applyLanguage();
		}

		public void refresh()
		{
			// The product list is checked first, so only one panel refreshes. If neither panel is
			// visible, nothing is refreshed.
			if (this.panelProductList.Visibility == Visibility.Visible)
			{
				this.panelProductList.refreshVisible();
			}
			else if (this.panelInventory.Visibility == Visibility.Visible)
			{
				this.panelInventory.refreshVisible();
			}
		}

		private void onCloseClick(object sender, RoutedEventArgs e)
		{
			this.Close();
		}
	}
}
