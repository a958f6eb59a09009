using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using BelvoVex.Controls;
using BelvoVex.Models;
using BelvoVex.Utils;

namespace BelvoVex.Windows.ProductManagement;

/// <summary>
/// Shared adjustment window for the inventory types — warehouse receiving (by piece/box),
/// display setting, return, stock-take.
///
/// This window uses the "direct value" approach: the user types the quantity they want directly
/// (final display quantity/receipt quantity/confirmed quantity) → the resulting quantities are
/// previewed → applied via InventoryService after confirmation.
///
/// In deferred mode (a base stock is passed in) nothing is applied here —
/// <see cref="deferredValue"/> only returns the value and <see cref="isSaved"/> becomes true,
/// so the caller can apply it later.
/// </summary>
public partial class InventoryAdjustWindow : Window {

	/// <summary>
	/// Upper bound for a typed quantity, for a receipt's added pieces and for the resulting
	/// warehouse quantity. tryParse rejects anything above it.
	/// </summary>
	private const long Capacity = 9999999;

	private static readonly Brush _normalBrush = new SolidColorBrush(Color.FromRgb(28, 43, 74));
	private static readonly Brush _idleBrush = new SolidColorBrush(Color.FromRgb(157, 174, 196));

	private readonly InventoryLogType _type;
	private readonly Product _product;

	// Quantities loaded on open (snapshot) for the preview.
	private long _warehouseQty;
	/// <summary>
	/// These stay 0 when the stock record is missing or the read fails, and the preview and checks
	/// are then computed from zero.
	/// </summary>
	private long _displayQty;

	/// <summary>
	/// Blocks a second submit while the apply call is awaited. The click handler is async, so
	/// another click can arrive before it finishes.
	/// </summary>
	private bool _isSaving;

	/// <summary>
	/// Deferred mode — the stock the preview is simulated on.
	/// If set, reading and applying are skipped and the preview uses this base as is (see applyTexts/onLoaded).
	/// </summary>
	private readonly ProductStock _deferredBase;

	public bool isSaved { get; private set; }

	/// <summary>Result quantity in deferred mode (applied later by the caller).</summary>
	public long deferredValue { get; private set; }

	/// <summary>Result note in deferred mode. Null when not entered.</summary>
	public string deferredNote { get; private set; }

	/// <summary>
	/// deferredBase switches the window into deferred mode. Null means the result is applied
	/// through InventoryService.
	/// </summary>
	public InventoryAdjustWindow(InventoryLogType type, Product product, ProductStock deferredBase = null) {
		InitializeComponent();
		_type = type;
		_product = product;
		_deferredBase = deferredBase;

		applyTexts();
		Loaded += onLoaded;
	}

	private void applyTexts() {
		Title = InventoryLog.getTypeName((int) _type);
		lblTitle.Text = Title;
		lblProduct.Text = _product.name;
		lblSubtitle.Text = "";

		lblValueLabel.Text = L.i["Inventory_FieldQty"];
		lblValueUnit.Text = L.i["Common_UnitPiece"];
		lblValueHint.Text = "";

		switch (_type) {
			case InventoryLogType.DisplaySet:
				lblSubtitle.Text = L.i["Inventory_SubtitleDisplaySet"];
				lblValueLabel.Text = L.i["Inventory_LabelDisplaySet"];
				lblValueHint.Text = L.i["Inventory_HintDisplaySet"];
				break;
			case InventoryLogType.ReceivePiece:
				lblSubtitle.Text = L.i["Inventory_SubtitleReceivePiece"];
				lblValueLabel.Text = L.i["Inventory_LabelReceivePiece"];
				break;
			case InventoryLogType.ReceiveBox:
				lblSubtitle.Text = L.i["Inventory_SubtitleReceiveBox"];
				lblValueLabel.Text = L.i["Inventory_LabelReceiveBox"];
				lblValueUnit.Text = L.i["Common_UnitBox"];
				lblValueHint.Text = L.i.f("Inventory_HintReceiveBoxFormat", _product.unitsPerBox);
				break;
			case InventoryLogType.Return:
				lblSubtitle.Text = L.i["Inventory_SubtitleReturn"];
				lblValueLabel.Text = L.i["Inventory_LabelReturn"];
				break;
			case InventoryLogType.StockTake:
				lblSubtitle.Text = L.i["Inventory_SubtitleStockTake"];
				lblValueLabel.Text = L.i["Inventory_LabelStockTake"];
				lblValueHint.Text = L.i["Inventory_HintStockTake"];
				break;
		}

		if (_deferredBase != null) {
			lblDeferred.Visibility = Visibility.Visible;
			btnSubmit.Content = L.i["Common_Ok"];
		}
	}

	private async void onLoaded(object sender, RoutedEventArgs e) {
		if (_deferredBase != null) {
			// Preview on top of the deferred base — reading skipped.
			_warehouseQty = _deferredBase.warehouseQty;
			_displayQty = _deferredBase.displayQty;
		}
		else if (Global.isDbReady) {
			try {
				var stock = await ProductStock.getById(_product._id);

				// A product with no stock record is treated as holding zero pieces in both places.
				_warehouseQty = stock?.warehouseQty ?? 0;
				_displayQty = stock?.displayQty ?? 0;
			}
			catch (Exception ex) {
				norveRio.wLogger.log(ex, "[Inventory] Failed to read the stock. (productId=" + _product._id + ")");
				setMessage(L.i["Inventory_CurrentLoadFailed"]);
			}
		}

		lblCurrentWarehouse.Text = format(_warehouseQty);
		lblCurrentDisplay.Text = format(_displayQty);
		lblCurrentTotal.Text = format(_warehouseQty + _displayQty);

		updatePreview();
		txtValue.Focus();
		txtValue.SelectAll();
	}

	private void onValuePreviewTextInput(object sender, TextCompositionEventArgs e) {
		// Accept only numbers — blocks minus and point input at the source.
		e.Handled = !e.Text.All(char.IsDigit);
	}

	private void onValueChanged(object sender, TextChangedEventArgs e) {
		// Ignore calls that happen while the window is being initialized, before the preview controls exist.
		if (previewPanel == null) {
			return;
		}
		updatePreview();
	}

	private void onValueLostFocus(object sender, RoutedEventArgs e) {
		if (string.IsNullOrWhiteSpace(txtValue.Text)) {
			return;
		}
		if (tryParse(txtValue.Text, out var value)) {
			// The reformatted text ("1234" → "1,234") still parses, because tryParse strips the
			// commas.
			txtValue.Text = format(value);
		}
	}

	// Accepts only whole numbers — decimals and negatives are rejected.
	private static bool tryParse(string text, out long value) {
		value = 0;
		if (string.IsNullOrWhiteSpace(text)) {
			return false;
		}

		// Thousands separators are allowed — strip them before parsing (so pasted "1,234,567" works).
		string digits = text.Trim().Replace(",", "");
		if (digits.Length == 0) {
			return false;
		}

		// NumberStyles.None allows digits only, so no sign, decimal point or inner whitespace. A
		// value too large for long also returns false.
		if (!long.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out value)) {
			return false;
		}

		// Reject out-of-range input up front.
		return value <= Capacity;
	}

	// Thousands separator with the invariant culture: "N0" (e.g. 1,234,567).
	private static string format(long value) {
		return value.ToString("N0", CultureInfo.InvariantCulture);
	}

	private void updatePreview() {
		setMessage("");

		// Empty input shows the neutral preview with no error message, but submitting stays
		// disabled.
		if (string.IsNullOrWhiteSpace(txtValue.Text)) {
			showIdlePreview(null);
			return;
		}
		if (!tryParse(txtValue.Text, out long input)) {
			// Input here can only be digits and commas, so a failed parse is almost always a value
			// over capacity.
			showIdlePreview(L.i.f("Inventory_MaxQtyFormat", format(Capacity)));
			return;
		}

		var sim = simulate(input);
		if (sim.error != null) {
			showIdlePreview(sim.error);
			return;
		}

		var (warehouseNext, displayNext) = (sim.warehouseNext, sim.displayNext);
		long totalBefore = _warehouseQty + _displayQty;
		long totalAfter = warehouseNext + displayNext;

		lblPreviewMain.Foreground = _normalBrush;
		if (_type == InventoryLogType.DisplaySet) {
			lblPreviewMain.Text = L.i.f("Inventory_PreviewDisplayMoveFormat",
									 format(_displayQty), format(displayNext), signed(displayNext - _displayQty),
									 format(_warehouseQty), format(warehouseNext), signed(warehouseNext - _warehouseQty));
		}
		else {
			lblPreviewMain.Text = L.i.f("Inventory_PreviewWarehouseFormat", format(_warehouseQty), format(warehouseNext), signed(warehouseNext - _warehouseQty));
		}

		string boxNote = _type == InventoryLogType.ReceiveBox
			? L.i.f("Inventory_PreviewBoxFormat", format(input), _product.unitsPerBox, format(input * _product.unitsPerBox))
			: "";
		lblPreviewTotal.Text = L.i.f("Inventory_PreviewTotalFormat", boxNote, format(totalBefore), format(totalAfter))
							 + (totalAfter == totalBefore ? L.i["Inventory_PreviewNoChange"] : $"  ({signed(totalAfter - totalBefore)})");

		// Submit is enabled only after a successful simulation. Every failure path goes through
		// showIdlePreview, which disables it.
		btnSubmit.IsEnabled = true;
	}

	// Idle/error preview — subdued color; an error preview states the reason and disables submitting.
	private void showIdlePreview(string error) {
		lblPreviewMain.Foreground = _idleBrush;
		lblPreviewMain.Text = error ?? L.i["Inventory_PreviewIdle"];
		lblPreviewTotal.Text = L.i.f("Inventory_PreviewNowFormat", format(_warehouseQty), format(_displayQty))
							 + L.i.f("Inventory_PreviewNowTotalFormat", format(_warehouseQty + _displayQty));
		if (error != null) {
			setMessage(error);
		}
		btnSubmit.IsEnabled = false;
	}

	// Computes the resulting warehouse/display quantities for the preview and the check before saving.
	private (long warehouseNext, long displayNext, string error) simulate(long input) {
		switch (_type) {
			case InventoryLogType.DisplaySet:
				// The input is the target display quantity, and the difference moves to or from
				// the warehouse. With warehouse 100 and display 20, input 50 gives warehouse 70.
				// Input 5 gives warehouse 115, which is why the upper check follows.
				long warehouse = _warehouseQty - (input - _displayQty);
				if (warehouse < 0) {
					return (0, 0, L.i.f("Inventory_ErrorDisplayOverFormat", format(_warehouseQty)));
				}
				if (warehouse > Capacity) {
					return (0, 0, L.i.f("Inventory_ErrorWarehouseOverFormat", format(Capacity)));
				}
				return (warehouse, input, null);

			case InventoryLogType.StockTake:
				// Stock-take sets only the warehouse quantity; the display quantity is kept.
				return (input, _displayQty, null);

			case InventoryLogType.ReceivePiece:
			case InventoryLogType.ReceiveBox:
				if (input == 0) {
					return (0, 0, L.i["Inventory_ErrorReceiveZero"]);
				}
				// ReceiveBox converts boxes to pieces. ReceivePiece counts each unit as one piece.
				int quantityPerUnit = _type == InventoryLogType.ReceiveBox ? _product.unitsPerBox : 1;
				if (quantityPerUnit <= 0) {
					return (0, 0, L.i["Inventory_FailNoUnitsPerBox"]);
				}
				// Input is at most Capacity and unitsPerBox is an int, so this cannot overflow
				// long. Example: 3 boxes × 24 = 72 pieces.
				long delta = input * quantityPerUnit;
				// Reject a receipt whose own delta exceeds capacity, or whose resulting warehouse quantity exceeds capacity.
				if (delta > Capacity || _warehouseQty + delta > Capacity) {
					return (0, 0, L.i.f("Inventory_ErrorWarehouseOverFormat", format(Capacity)));
				}
				return (_warehouseQty + delta, _displayQty, null);

			case InventoryLogType.Return:
				if (input == 0) {
					return (0, 0, L.i["Inventory_ErrorReturnZero"]);
				}
				// A return only takes from the warehouse, never from display, so it is capped by
				// the warehouse quantity.
				if (input > _warehouseQty) {
					return (0, 0, L.i.f("Inventory_ErrorReturnOverFormat", format(_warehouseQty)));
				}
				return (_warehouseQty - input, _displayQty, null);

			default:
				return (0, 0, L.i["Inventory_ErrorUnknownType"]);
		}
	}

	// Sign in the preview — negative numbers keep their minus ("-15"); positives get an explicit "+" ("+15").
	private static string signed(long delta) {
		// Zero shows as "0" with no sign.
		return delta <= 0 ? format(delta) : "+" + format(delta);
	}

	private void setMessage(string message) {
		messageText.Text = message;
	}

	private void onCancelClick(object sender, RoutedEventArgs e) {
		Close();
	}

	private async void onSubmitClick(object sender, RoutedEventArgs e) {
		if (_isSaving) {
			return;
		}
		// Parsed and simulated again because the text may have changed since the last preview.
		if (!tryParse(txtValue.Text, out long input)) {
			setMessage(L.i["Inventory_CheckQty"]);
			return;
		}

		// Recheck the result before saving.
		var sim = simulate(input);
		if (sim.error != null) {
			setMessage(sim.error);
			return;
		}

		// Deferred mode — no apply/confirm; returns only the value (the caller applies it). The note is trimmed.
		if (_deferredBase != null) {
			// This is the raw typed value, as in the other modes. For ReceiveBox it is a box
			// count, not pieces.
			deferredValue = input;
			deferredNote = string.IsNullOrWhiteSpace(txtNote.Text) ? null : txtNote.Text.Trim();

			isSaved = true;
			Close();
			return;
		}

		if (!Global.isDbReady) {
			setMessage(L.i["Common_DbNotReadyShort"]);
			return;
		}

		// The confirmation repeats the preview labels, which updatePreview keeps in step with the
		// current text.
		if (!Alert.confirm(this, L.i.f("Inventory_ConfirmFormat", _product.name, lblPreviewMain.Text, lblPreviewTotal.Text), Title)) {
			return;
		}

		_isSaving = true;
		btnSubmit.IsEnabled = false;

		try {
			// Read on the UI thread before the work runs. Unlike deferred mode, it is passed
			// untrimmed and may be empty.
			string note = txtNote.Text;
			var result = await Busy.runAsync(this, L.i["Inventory_BusyApplying"], () => InventoryService.applyAsync(_type, _product._id, input, note));
			if (!result.isOk) {
				setMessage(result.getMessage());
				return;
			}

			isSaved = true;
			Close();
		}
		finally {
			_isSaving = false;
			// Re-enabled only when the window stays open, either after a failed result or after an
			// exception.
			if (!isSaved) {
				btnSubmit.IsEnabled = true;
			}
		}
	}

}
