/*
 * Runs a notification window with four tabs, where a click or a call to selectTab shows one panel
 * and collapses the rest. The hardware-change tab shows a badge with the count from
 * HardwareChangeCache. The constructor builds the button-to-panel map after InitializeComponent,
 * since the named controls exist only after that. It then draws the badge once and subscribes to
 * the cache's changed event, and removes that handler when the window closes.
 */
using System.Windows;
using System.Windows.Controls;
using BelvoVex.Utils;
using BelvoVex.Windows.Notification;

namespace BelvoVex.Windows
{
	public partial class NotificationWindow : Window, ILocalizable
	{
		private readonly (Button btn, UIElement panel)[] _tabMap;

		public NotificationWindow()
		{
			InitializeComponent();
			_tabMap = new (Button, UIElement)[]
			{
				(this.tabBtnChargeRequest, this.panelChargeRequest),
				(this.tabBtnProductOrder, this.panelProductOrder),
				(this.tabBtnLowBalance, this.panelLowBalance),
				(this.tabBtnHardwareChange, this.panelHardwareChange),
			};

			updateHardwareBadge();
			HardwareChangeCache.changed += this.onHardwareChangeCacheChanged;
			this.Closed += (_, _) => HardwareChangeCache.changed -= this.onHardwareChangeCacheChanged;
		}

		private void onHardwareChangeCacheChanged()
		{
			// The badge is redrawn through the window's dispatcher, so the controls are updated on
			// the window's own thread whichever thread raised the event.
			this.Dispatcher.BeginInvoke(new System.Action(updateHardwareBadge));
		}

		private void updateHardwareBadge()
		{
			int n = HardwareChangeCache.count;
			this.hardwareBadge.Visibility = n > 0 ? Visibility.Visible : Visibility.Collapsed;
			// Counts above 99 are capped in the text: 150 shows "99+" and 42 shows "42". At zero
			// the badge is collapsed, though its text is still set to "0".
			this.hardwareBadgeText.Text = n > 99 ? "99+" : n.ToString();
		}

		public void selectTab(NotificationTab tab)
		{
			// Any value other than the three named ones, including ChargeRequest itself, selects
			// the charge request tab.
			Button target = tab switch
			{
				NotificationTab.ProductOrder => this.tabBtnProductOrder,
				NotificationTab.LowBalance => this.tabBtnLowBalance,
				NotificationTab.HardwareChange => this.tabBtnHardwareChange,
				_ => this.tabBtnChargeRequest,
			};
			this.selectTab(target);
		}

		private void selectTab(Button target)
		{
			foreach ((Button btn, UIElement panel) in _tabMap)
			{
				bool selected = btn == target;
				// The button's Tag holds the only mark of the active tab. If target is not in the
				// map, every panel ends up collapsed.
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
			this.panelChargeRequest.applyLanguage();
			this.panelProductOrder.applyLanguage();
			this.panelLowBalance.applyLanguage();
			this.panelHardwareChange.applyLanguage();
		}

		private void onCloseClick(object sender, RoutedEventArgs e)
		{
			this.Close();
		}
	}
}
