using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using Lanrenor;
using BelvoVex.Controls;
using BelvoVex.Models;
using BelvoVex.Utils;
using norveRio;

namespace BelvoVex.Windows.ProductOrder;

/// <summary>
/// A window that collects the payment method and a note when the counter marks a pending product
/// order as prepared, or marks an order as delivered.
/// </summary>
public partial class ProductOrderPayWindow : Window
{
	private readonly BelvoVex.Models.ProductOrder _order;
	private readonly bool _isDeliver;
	private long _walletMain;
	private bool _isSubmitting = false;

	/// <summary>
	/// Whether the order was prepared and the payment was confirmed.
	/// </summary>
	public bool isPrepared { get; private set; } = false;

	/// <summary>
	/// Whether the delivery was confirmed. Only for a delivery window.
	/// </summary>
	public bool isDelivered { get; private set; } = false;

	public ProductOrderPayWindow( BelvoVex.Models.ProductOrder order, bool isDeliver = false )
	{
		InitializeComponent();
		_order = order;
		_isDeliver = isDeliver;

		if (isDeliver)
		{
			Title = lblTitle.Text = L.i.f( "Order_DeliverTitleFormat", order.getSeatLabel() );
			lblSubtitle.Text = string.IsNullOrEmpty( order.loginId ) ? L.i["Order_DeliverPaySubtitle"] : L.i.f( "Order_DeliverPaySubtitleWithIdFormat", order.loginId );
			btnSubmit.Content = L.i["Order_BtnDeliver"];
			txtNote.Text = order.note ?? "";
		}
		else
		{
			Title = lblTitle.Text = L.i.f( "Order_PayTitleFormat", order.getSeatLabel() );
			lblSubtitle.Text = string.IsNullOrEmpty( order.loginId ) ? L.i["Order_PaySubtitle"] : L.i.f( "Order_PaySubtitleWithIdFormat", order.loginId );
		}

		List<PayLineItem> items = new(order.lines.Count);
		foreach (ProductOrderLine line in order.lines)
		{
			string unit = string.IsNullOrEmpty( line.unitName ) ? "" : " " + line.unitName;
			items.Add( new()
			{
				nameText = $"{(line.isSide() ? "  + " : "")}{line.name} × {line.quantity}{unit}",
				subtotalText = $"{Money.format( line.getSubtotal() )} ₫"
			} );
		}
		lineItems.ItemsSource = items;

		lblTotal.Text = $"{Money.format( order.totalAmount )} ₫";

		// The order's own method is checked by default.
		switch ((PayMethod)order.method)
		{
			case PayMethod.Bank: methodBank.IsChecked = true; break;
			case PayMethod.Card: methodCard.IsChecked = true; break;
			case PayMethod.Wallet: methodWallet.IsChecked = true; break;
			default: methodCash.IsChecked = true; break;
		}

		// The wallet method is hidden for a walk-in orderer and for a delivery.
		if (order.isWalkIn() || isDeliver)
		{
			methodWallet.Visibility = Visibility.Collapsed;
			if (methodWallet.IsChecked == true)
			{
				methodCash.IsChecked = true;
			}
		}

		Loaded += onLoaded;
	}

	/// <summary>
	/// Reads the orderer's wallet balance for the wallet payment hint.
	/// </summary>
	private async void onLoaded( object sender, RoutedEventArgs e )
	{
		if (_isDeliver)
		{
			// A delivery offers no wallet payment.
			updateWalletHint();
			return;
		}

		try
		{
			ClientAccount? account = await ClientAccount.getById( _order._accountId );
			_walletMain = account?.walletMain ?? 0;
		}
		catch (Exception ex)
		{
			norveRio.wLogger.log( ex, "[Order] Failed to read the wallet for a payment. (orderId=" + _order._id + ")" );
		}

		updateWalletHint();
	}

	/// <summary>
	/// A different method changes the button and the wallet hint.
	/// </summary>
	private void onMethodChanged( object sender, RoutedEventArgs e )
	{
		updateWalletHint();
	}

	/// <summary>
	/// Shows the orderer's wallet balance and the balance left after the payment in the wallet method,
	/// and blocks the wallet method when the balance is short.
	/// </summary>
	private void updateWalletHint()
	{
		if (lblWalletHint == null || btnSubmit == null)
		{
			// The Checked event can fire while the components are still being connected.
			return;
		}

		bool isWallet = methodWallet.IsChecked == true;
		bool isEnough = _walletMain >= _order.totalAmount;

		lblWalletHint.Text = isWallet
			? (isEnough
				? L.i.f( "Order_PayWalletEnoughFormat", Money.format( _walletMain ), Money.format( _walletMain - _order.totalAmount ) )
				: L.i.f( "Order_PayWalletShortFormat", Money.format( _walletMain ) ))
			: "";

		if (!_isDeliver)
		{
			btnSubmit.Content = L.i[isWallet ? "Order_PayBtnDone" : "Order_PayBtnPrepare"];
		}
		btnSubmit.IsEnabled = !isWallet || isEnough;
	}

	/// <summary>
	/// Returns the selected payment method.
	/// </summary>
	private PayMethod getMethod()
	{
		if (methodBank.IsChecked == true)
		{
			return PayMethod.Bank;
		}
		if (methodCard.IsChecked == true)
		{
			return PayMethod.Card;
		}
		if (methodWallet.IsChecked == true)
		{
			return PayMethod.Wallet;
		}

		return PayMethod.Cash;
	}

	/// <summary>
	/// Confirms the payment.
	/// </summary>
	private async void onSubmitClick( object sender, RoutedEventArgs e )
	{
		if (_isSubmitting)
		{
			return;
		}

		messageText.Text = "";

		PayMethod method = getMethod();
		string note = txtNote.Text.Trim();

		_isSubmitting = true;
		btnSubmit.IsEnabled = false;

		try
		{
			if (_isDeliver)
			{
				await deliverAsync( method, note );
			}
			else
			{
				await prepareAsync( method, note );
			}
		}
		catch (Exception ex)
		{
			norveRio.wLogger.log( ex, $"[Order] Failed to submit an order payment window. (orderId={_order._id}, deliver={_isDeliver})" );
			messageText.Text = L.i[_isDeliver ? "Order_DeliverFailed" : "Order_PayFailed"];
			btnSubmit.IsEnabled = true;
		}
		finally
		{
			_isSubmitting = false;
		}
	}

	/// <summary>
	/// Marks the order as prepared with the selected payment method and the note.
	/// </summary>
	private async Task prepareAsync( PayMethod method, string note )
	{
		bool isWallet = method == PayMethod.Wallet;

		ProductOrderService.PrepareResult result = await Busy.runAsync( this, L.i[isWallet ? "Order_PayBusy" : "Order_BusyPreparing"],
			() => ProductOrderService.prepareAsync( _order, method, note ) );
		if (!result.isDone)
		{
			messageText.Text = result.isDeferred ? L.i["Order_PrepareFailed"] : new WalletResult { reason = result.reason }.getMessage();
			btnSubmit.IsEnabled = true;
			return;
		}

		isPrepared = true;

		if (!result.isMarked)
		{
			Alert.info( this, L.i["Order_PayMarkFailed"] );
		}
		else if (result.wasCanceled)
		{
			Alert.info( this, L.i["Order_PayCanceledMeanwhile"] );
		}

		DialogResult = true;
		Close();
	}

	/// <summary>
	/// Marks the order as delivered with the selected payment method and the note.
	/// </summary>
	private async Task deliverAsync( PayMethod method, string note )
	{
		ProductOrderService.DeliverResult result = await Busy.runAsync( this, L.i["Order_BusyDelivering"],
			() => ProductOrderService.markDeliveredAsync( _order, method, note ) );
		if (!result.isOk)
		{
			if (result.reason == default)
			{
				// The order is no longer ready for delivery.
				Alert.info( this, L.i["Order_DeliverNotReady"] );
				Close();
				return;
			}

			messageText.Text = new WalletResult { reason = result.reason }.getMessage();
			btnSubmit.IsEnabled = true;
			return;
		}

		isDelivered = true;

		if (result.isLinkFailed)
		{
			Alert.info( this, L.i["Order_DeliverLinkFailed"] );
		}
		else if (!result.isStockApplied)
		{
			Alert.info( this, L.i["Order_DeliverStockFailed"] );
		}

		DialogResult = true;
		Close();
	}

	private void onCancelClick( object sender, RoutedEventArgs e )
	{
		Close();
	}
}

/// <summary>
/// An item line of the order to display in the payment window.
/// </summary>
public class PayLineItem
{
	/// <summary>
	/// The display text of the item name and quantity.
	/// </summary>
	public string nameText { get; init; } = "";

	/// <summary>
	/// The display text of the line subtotal.
	/// </summary>
	public string subtotalText { get; init; } = "";
}
