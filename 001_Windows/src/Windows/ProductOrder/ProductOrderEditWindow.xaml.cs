using System;
using System.Collections.Generic;
using System.Windows;
using BelvoVex.Controls;
using BelvoVex.Models;
using BelvoVex.Utils;

namespace BelvoVex.Windows.ProductOrder;

/// <summary>
/// An edit window for the item lines of a pending product order.
/// </summary>
public partial class ProductOrderEditWindow : Window
{
	private readonly BelvoVex.Models.ProductOrder _order;
	private bool _isSubmitting = false;

	/// <summary>
	/// Whether the edited lines were saved.
	/// </summary>
	public bool isSaved { get; private set; } = false;

	public ProductOrderEditWindow( BelvoVex.Models.ProductOrder order )
	{
		InitializeComponent();
		_order = order;
		Title = lblTitle.Text = L.i.f( "Order_EditTitleFormat", order.getSeatLabel() );
		picker.listTitle = L.i["Order_EditListTitle"];
		picker.totalCaption = L.i["Common_Total"];

		picker.enableSides();
		picker.setLines( order.lines );
		picker.enableStockLimit( order.lines );

		picker.changed += onPickerChanged;
		picker.warned += onPickerWarned;

		Loaded += onLoaded;
	}

	/// <summary>
	/// Loads the data for the picker.
	/// </summary>
	private async void onLoaded( object sender, RoutedEventArgs e )
	{
		await picker.loadAsync();

		if (picker.message.Length > 0)
		{
			messageText.Text = picker.message;
		}
	}

	/// <summary>
	/// A selection change clears the preceding error or warning.
	/// </summary>
	private void onPickerChanged()
	{
		messageText.Text = "";
	}

	/// <summary>
	/// Shows a warning raised by the picker.
	/// </summary>
	private void onPickerWarned( string text )
	{
		messageText.Text = text;
	}

	/// <summary>
	/// Saves the edited lines. A stock shortage reloads the picker and shows what is short.
	/// </summary>
	private async void onSubmitClick( object sender, RoutedEventArgs e )
	{
		if (_isSubmitting)
		{
			return;
		}

		messageText.Text = "";

		if (picker.lineCount == 0)
		{
			messageText.Text = L.i["Order_EditEmptyLines"];
			return;
		}

		List<ProductOrderLine> lines = picker.buildLines();

		_isSubmitting = true;
		btnSubmit.IsEnabled = false;

		try
		{
			ProductOrderService.EditResult result = await ProductOrderService.applyLinesAsync( _order, lines );
			if (result.shortage != null)
			{
				await picker.loadAsync();
				messageText.Text = ProductLinePicker.buildShortageText( result.shortage );
				btnSubmit.IsEnabled = true;
				return;
			}

			if (result.order == null)
			{
				messageText.Text = L.i["Order_EditSaveConflict"];
				btnSubmit.IsEnabled = true;
				return;
			}

			isSaved = true;
			DialogResult = true;
			Close();
		}
		catch (Exception ex)
		{
			norveRio.wLogger.log( ex, "[Order] Failed to save edited lines. (orderId=" + _order._id + ")" );
			messageText.Text = L.i["Order_EditSaveFailed"];
			btnSubmit.IsEnabled = true;
		}
		finally
		{
			_isSubmitting = false;
		}
	}

	private void onCancelClick( object sender, RoutedEventArgs e )
	{
		Close();
	}
}
