/*
 * Cancels one product order at the counter after asking for a reason and a note. The constructor
 * fills the labels from the order and builds an effect text, while fillReasons offers four
 * reasons, each carried as a single byte in a filter item. On submit the user confirms a message
 * that repeats the effect text, then the cancellation runs under a busy indicator. Success sets
 * isSaved and closes with a true dialog result. Failure keeps the window open with a message and
 * the button enabled again.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using BelvoVex.Controls;
using BelvoVex.Models;
using BelvoVex.Utils;
using Lanrenor;
using norveRio;

namespace BelvoVex.Windows.ProductOrder;

/// <summary>
/// A cancellation window for a product order. Asks for a reason and cancels the order.
/// </summary>
public partial class ProductOrderCancelWindow : Window
{
	private readonly BelvoVex.Models.ProductOrder _order;
	/// <summary>
	/// Blocks a second submit while a cancellation is running. The finally block clears it on every
	/// path, including the early return on failure.
	/// </summary>
	private bool _isSubmitting = false;

	/// <summary>
	/// Whether the cancellation was saved.
	/// </summary>
	public bool isSaved { get; private set; } = false;

	public ProductOrderCancelWindow( BelvoVex.Models.ProductOrder order )
	{
		InitializeComponent();
		_order = order;
		Title = lblTitle.Text = L.i.f( order.isGift() ? "Order_CancelTitleGiftFormat" : "Order_CancelTitleSaleFormat", order.getSeatLabel() );
		lblSubtitle.Text = string.IsNullOrEmpty( order.loginId )
			? L.i.f( "Order_CancelStateFormat", BelvoVex.Models.ProductOrder.getStateName( order.state ) )
			: L.i.f( "Order_CancelStateWithIdFormat", order.loginId, BelvoVex.Models.ProductOrder.getStateName( order.state ) );
		lblSummary.Text = L.i.f( order.isGift() ? "Order_CancelSummaryGiftFormat" : "Order_CancelSummaryFormat", order.getSummaryText(), Money.format( order.totalAmount ) );
		lblEffect.Text = buildEffectText( order );
		fillReasons();
	}

	/// <summary>
	/// Builds the text that explains what the cancellation does to the payment and the stock.
	/// </summary>
	private static string buildEffectText( BelvoVex.Models.ProductOrder order )
	{
		List<string> lines = [];

		// Gift orders take the first branch even if paid, so they never get a wallet or cash
		// refund line.
		if (order.isGift())
		{
			lines.Add( L.i["Order_CancelEffectGift"] );
		}
		else if (order.isPaid())
		{
			lines.Add( L.i.f( order.method == (int)PayMethod.Wallet ? "Order_CancelEffectWalletFormat" : "Order_CancelEffectCashFormat", Money.format( order.totalAmount ) ) );
		}
		else
		{
			lines.Add( L.i["Order_CancelEffectUnpaid"] );
		}

		// The stock line is added for every order, so the text always has exactly two lines.
		lines.Add( L.i[order.hasStockApplied() ? "Order_CancelEffectStock" : "Order_CancelEffectNoStock"] );

		return string.Join( "\n", lines );
	}

	/// <summary>
	/// Fills the cancellation reason combo.
	/// </summary>
	private void fillReasons()
	{
		List<NamedFilterItem> items = [];

		ProductOrderCancelReason[] reasons = [
			ProductOrderCancelReason.OrderMistake,
			ProductOrderCancelReason.LateCancel,
			ProductOrderCancelReason.SaleMistake,
			ProductOrderCancelReason.Other
		];

		foreach (ProductOrderCancelReason reason in reasons)
		{
			items.Add( new NamedFilterItem { name = ProductOrderCancelReasons.getName( reason ), states = [ (byte)reason ] } );
		}

		cmbReason.ItemsSource = items;
		// Selecting the first item means getReason returns OrderMistake unless the user picks
		// another reason.
		cmbReason.SelectedIndex = 0;
	}

	/// <summary>
	/// Returns the selected cancellation reason.
	/// </summary>
	private ProductOrderCancelReason getReason()
	{
		// With no selection or an empty states array, the reason falls back to Other.
		if (cmbReason.SelectedItem is not NamedFilterItem item || item.states == null || item.states.Length == 0)
		{
			return ProductOrderCancelReason.Other;
		}

		return (ProductOrderCancelReason)(byte)item.states[0];
	}

	private async void onSubmitClick( object sender, RoutedEventArgs e )
	{
		if (_isSubmitting)
		{
			return;
		}

		messageText.Text = "";

		// Confirmation comes before the submit flag is set, so declining leaves the button and the
		// state untouched.
		bool willConfirm = Alert.confirm( this, L.i.f( _order.isGift() ? "Order_CancelConfirmGiftFormat" : "Order_CancelConfirmSaleFormat", _order.getSeatLabel(), lblEffect.Text ) );
		if (!willConfirm)
		{
			return;
		}

		ProductOrderCancelReason reason = getReason();
		string note = txtNote.Text.Trim();

		_isSubmitting = true;
		btnSubmit.IsEnabled = false;

		try
		{
			ProductOrderService.CancelResult result = await Busy.runAsync( this, L.i["Order_CancelBusy"],
				() => ProductOrderService.cancelByCounterAsync( _order, reason, note ) );
			if (!result.isOk)
			{
				// The wallet reason of a failed result is turned into text through WalletResult's
				// message.
				messageText.Text = new WalletResult { reason = result.walletReason }.getMessage();
				btnSubmit.IsEnabled = true;
				return;
			}

			// Set before the stock warning, so a cancellation whose stock restore failed still
			// counts as saved.
			isSaved = true;

			if (result.isStockFailed)
			{
				Alert.info( this, L.i["Order_CancelStockRestoreFailed"] );
			}

			DialogResult = true;
			Close();
		}
		catch (Exception ex)
		{
			norveRio.wLogger.log( ex, "[Order] Failed to submit a cancellation. (orderId=" + _order._id + ")" );
			messageText.Text = L.i["Order_CancelFailed"];
			// The button is enabled again so the user can retry after an exception.
			btnSubmit.IsEnabled = true;
		}
		finally
		{
			_isSubmitting = false;
		}
	}

	private void onCloseClick( object sender, RoutedEventArgs e )
	{
		Close();
	}
}
