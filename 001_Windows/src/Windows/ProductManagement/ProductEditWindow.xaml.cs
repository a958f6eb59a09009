/*
 * Runs a modal editor that creates or updates one product, or one side item, and writes it to the
 * database together with its image file. On load it reads the category, unit and side lists first,
 * then fills the form from the given product, so stored ids can be matched against what still
 * exists. Input handlers reformat the text boxes as the user types and keep the chip lists and the
 * sale price up to date. Save checks every field in turn, writes a new image revision if the
 * picture changed, and only then inserts or replaces the record. After a successful write it
 * removes the other image revisions and sets isSaved before closing.
 */
namespace BelvoVex.Windows.ProductManagement;


using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;

using Microsoft.Win32;

using norveRio;

using BelvoVex.Controls;
using BelvoVex.Models;
using BelvoVex.Utils;



/// <summary>
/// Create or edit a product item through the database.
/// Save does insert when new, replaceOne when editing.
/// </summary>
public partial class ProductEditWindow: Window {

	/// <summary>
	/// Source files are limited to 30 MiB, which is 31,457,280 bytes. Larger files are rejected in
	/// encode before any bytes are read.
	/// </summary>
	private const long _maxSourceBytes = 30L * 1024L * 1024L;

	/// <summary>
	/// These two lists are refilled in place by the load methods, so later lookups always see the
	/// latest database read.
	/// </summary>
	private readonly List<NamedItem> _allCategories = new();
	private readonly List<NamedItem> _allUnits = new();
	/// <summary>
	/// Bound to the category chip list, so adding or removing an item here updates the chips
	/// directly.
	/// </summary>
	private readonly ObservableCollection<NamedItem> _selectedCategories = new();

	private readonly Product _product;
	private readonly bool _isSide;		// true when editing/creating a side (type = 2)
	private List<Product> _allSides = new();		// sides available to link from (active or not)
	/// <summary>
	/// Holds only ids. Chips and saved references are built by matching these ids against
	/// _allSides, so an id that is missing from that list is never shown or saved.
	/// </summary>
	private readonly HashSet<string> _selectedSideIds = new(StringComparer.Ordinal);
	private readonly ObservableCollection<NamedItem> _sideChips = new();
	/// <summary>
	/// Save skips writing product.sides while this is true, so the sides already stored on an
	/// existing product stay as they are.
	/// </summary>
	private bool _isSidesLoadFailed;			// true when loading the side list failed - do not overwrite sides even if nothing is selected
	/// <summary>
	/// Stays null while the stored image is kept. Save reads it to decide whether the image
	/// requirement is met and whether a new revision must be written.
	/// </summary>
	private byte[] _editImage;				// encoded image to save (only when replaced)
	private BitmapImage _previewImage;
	/// <summary>
	/// Writing box.Text inside a TextChanged handler raises TextChanged again. This flag stops that
	/// second call from formatting the text a second time.
	/// </summary>
	private bool _isFormattingNumber;
	/// <summary>
	/// The refresh methods save and restore this flag rather than clearing it, so calling them
	/// during onLoaded does not end the filling phase early.
	/// </summary>
	private bool _isFilling;					// suppresses change-driven refresh while filling the form
	private bool _isImageAreaPressed;		// prevents opening the dialog when a drag also released on the image area

	/// <summary>
	/// Set only after the database write succeeds, right before Close. A cancelled or failed save
	/// leaves it false.
	/// </summary>
	public bool isSaved { get; private set; }



	public ProductEditWindow(Product product, bool isSide = false) {
		InitializeComponent();

		_product = product;
		// When a product is given, its own type wins and the isSide argument is ignored. The
		// argument only matters when creating a new item.
		_isSide = product?.isSide() ?? isSide;		// a side is always a side, regardless of how the caller asked

		listCategoryChips.ItemsSource = _selectedCategories;
		listSideChips.ItemsSource = _sideChips;

		bool isEdit = _product != null;
		Title = lblTitle.Text = L.i[_isSide
			? (isEdit ? "ProductEdit_TitleSideEdit" : "ProductEdit_TitleSideNew")
			: (isEdit ? "ProductEdit_TitleEdit" : "ProductEdit_TitleNew")];
		lblSubtitle.Text = L.i[_isSide
			? (isEdit ? "ProductEdit_SubtitleSideEdit" : "ProductEdit_SubtitleSideNew")
			: (isEdit ? "ProductEdit_SubtitleEdit" : "ProductEdit_SubtitleNew")];
		lblSectionInfo.Text = L.i[_isSide ? "ProductEdit_SectionSideInfo" : "ProductEdit_SectionInfo"];
		// An existing item gets the edit label on its submit button. A new item gets the save
		// label.
		btnSubmit.Content = L.i[isEdit ? "Common_Edit" : "Common_Save"];		// the edit action keeps its own label

		var sideVisibility = _isSide ? Visibility.Visible : Visibility.Collapsed;
		var nonSideVisibility = _isSide ? Visibility.Collapsed : Visibility.Visible;

		panelCategory.Visibility = nonSideVisibility;			// a side belongs to no category
		cardSides.Visibility = nonSideVisibility;
		cardOrderBlock.Visibility = nonSideVisibility;			// a side is not sold on its own
		cardMaxPerOrder.Visibility = sideVisibility;			// only a side limits this

		Loaded += onLoaded;
	}



	#region Filling

	/// <summary>
	/// The lists must be loaded before applyToForm, because applyToForm keeps only the category and
	/// side ids that appear in them. The refresh calls come after _isFilling is cleared so they run
	/// with normal change handling.
	/// </summary>
	private async void onLoaded(object sender, RoutedEventArgs e) {
		// keep the window on screen even on short displays - the form itself scrolls
		double maxHeight = SystemParameters.WorkArea.Height - 40;
		if (Height > maxHeight) Height = maxHeight;

		if (DropSupport.isBlocked()) lblImageHint.Text = L.i["ProductEdit_ImageHintBlocked"];

		_isFilling = true;
		await loadCategoriesAsync();
		await loadUnitsAsync();
		// When editing a side, _allSides stays empty. Any side references on that item are then
		// dropped in applyToForm and cleared at save.
		if (!_isSide) await loadSidesAsync();			// a side cannot have sides itself
		applyToForm();
		_isFilling = false;

		refreshCategoryChoices();
		renderSideChips();
		updateImageState();
		updateSalePrice();
		updateDescriptionCount();

		txtName.Focus();

		// the editor opens scrolled to the middle on some layouts - always start from the top
		Dispatcher.BeginInvoke(() => scroller.ScrollToTop(), System.Windows.Threading.DispatcherPriority.Loaded);
	}



	private async Task loadCategoriesAsync() {
		// The list is cleared first, so when the database is not ready or the read fails the
		// editor shows no categories. A product that needs a category then cannot be saved.
		_allCategories.Clear();

		try {
			if (!Global.isDbReady) return;
			var list = await ProductCategory.getListSorted();
			// A null id is stored as an empty string, so later id comparisons and dictionary
			// lookups never see null.
			foreach (var i in list) _allCategories.Add(new NamedItem { _id = i._id ?? "", name = i.name });
		} catch (Exception e) {
			wLogger.log(e, "[Product] Failed to load product categories for the editor.");
		}
	}



	private async Task loadUnitsAsync() {
		_allUnits.Clear();

		try {
			if (!Global.isDbReady) return;
			var list = await ProductUnit.getListSorted();
			foreach (var i in list) _allUnits.Add(new NamedItem { _id = i._id ?? "", name = i.name });
		} catch (Exception e) {
			wLogger.log(e, "[Product] Failed to load product units for the editor.");
		}
	}



	private async Task loadSidesAsync() {
		try {
			if (!Global.isDbReady) {
				_allSides = new List<Product>();
				_isSidesLoadFailed = true;
				return;
			}

			var list = await Product.getListSorted();
			// Only items that are sides and have an id are kept. These become the only ids that
			// can be linked or saved.
			_allSides = list.Where(i => i.isSide() && !string.IsNullOrEmpty(i._id)).ToList();
			_isSidesLoadFailed = false;
		} catch (Exception e) {
			wLogger.log(e, "[Product] Failed to load sides for the editor.");
			_allSides = new List<Product>();
			_isSidesLoadFailed = true;
		}
	}



	private void applyToForm() {
		// Runs for a new item as well, so the unit box picks the first unit and the order-block
		// editor starts switched off.
		refreshUnitChoices(_product?._unitId);

		orderBlockEditor.set(_product?.orderBlockEnabled ?? false, _product?.orderBlockRanges);

		if (_product != null) {
			txtName.Text = _product.name;
			txtDescription.Text = _product.description ?? "";
			txtListPrice.Text = Lanrenor.Money.format(_product.listPrice);
			txtDiscount.Text = Lanrenor.Money.format(_product.discount);
			txtCostPrice.Text = Lanrenor.Money.format(_product.costPrice);
			// The unit count is shown as a plain number. onUnitsPerBoxChanged then normalizes it
			// through parseCount.
			txtUnitsPerBox.Text = _product.unitsPerBox.ToString();
			chkActive.IsChecked = _product.getIsActive();
			if (_isSide) txtMaxPerOrder.Text = _product.getMaxPerOrder().ToString(System.Globalization.CultureInfo.InvariantCulture);

			if (_product.sides != null) {
				var knownIds = _allSides.Select(i => i._id).ToHashSet(StringComparer.Ordinal);
				// keep only references that still point to an existing side - a deleted side is dropped
				foreach (var i in _product.sides) {
					if (!string.IsNullOrEmpty(i._sideId) && knownIds.Contains(i._sideId)) _selectedSideIds.Add(i._sideId);
				}
			}

			var deduct = _product.getSellDeductFrom();
			radioWarehouse.IsChecked = deduct == ProductSellDeduct.Warehouse;
			// An item that is neither Warehouse nor Display leaves both radios unchecked. Save
			// then stores Warehouse.
			radioDisplay.IsChecked = deduct == ProductSellDeduct.Display;

			// Selected chips reuse the instances from _allCategories, so the _id lookups in the
			// other handlers match them.
			var byId = _allCategories.ToDictionary(i => i._id);
			foreach (var i in _product.categories) {
				if (!string.IsNullOrEmpty(i._categoryId) && byId.TryGetValue(i._categoryId, out var found))
					_selectedCategories.Add(found);
			}

			// A revision of 0 means no stored file exists to read, even if hasImage is set.
			if (_product.hasImage && _product.imageRevision > 0)
				_previewImage = ProductImageStore.loadThumbnail(_product._id, _product.imageRevision, 512);
		}
	}



	private void onCategorySelected(object sender, SelectionChangedEventArgs e) {
		if (_isFilling) return;

		var item = cmbCategory.SelectedItem as NamedItem;
		if (item == null) return;

		// Re-selecting an id that is already a chip adds nothing. The refresh below still runs so
		// the choice box is reset.
		if (!_selectedCategories.Any(i => i._id == item._id)) _selectedCategories.Add(item);
		refreshCategoryChoices();
	}



	private void onCategoryRemoveClick(object sender, RoutedEventArgs e) {
		if (sender is not Button button || button.Tag is not NamedItem item) return;

		var found = _selectedCategories.FirstOrDefault(i => i._id == item._id);
		if (found != null) _selectedCategories.Remove(found);
		refreshCategoryChoices();
	}



	private void refreshCategoryChoices() {
		// only unselected and still existing ones
		var selectedIds = _selectedCategories.Select(i => i._id).ToHashSet();

		// Changing ItemsSource and SelectedIndex raises SelectionChanged. Holding _isFilling keeps
		// onCategorySelected from treating that reset as a user choice.
		bool prev = _isFilling;
		_isFilling = true;
		cmbCategory.ItemsSource = _allCategories.Where(i => !selectedIds.Contains(i._id)).ToList();
		cmbCategory.SelectedIndex = -1;
		_isFilling = prev;

		// An empty category master gets its own hint, which tells the user why nothing can be
		// picked.
		lblCategoryHint.Text = L.i[_allCategories.Count == 0 ? "ProductEdit_CategoryHintEmpty" : "ProductEdit_CategoryHint"];
	}



	private void refreshUnitChoices(string keepId) {
		bool prev = _isFilling;
		_isFilling = true;
		cmbUnit.ItemsSource = _allUnits.ToList();
		// With no id to keep, the first unit is chosen. An id that no longer exists leaves the box
		// empty, which onUnitManageClick detects and save rejects.
		cmbUnit.SelectedItem = string.IsNullOrEmpty(keepId)
			? _allUnits.FirstOrDefault()
			: _allUnits.FirstOrDefault(i => i._id == keepId);
		_isFilling = prev;
	}



	private void renderSideChips() {
		_sideChips.Clear();

		// Chips follow the order of _allSides, not the order of selection. Inactive sides are
		// still listed, with an inactive marker after the name.
		foreach (var i in _allSides) {
			if (!_selectedSideIds.Contains(i._id)) continue;
			_sideChips.Add(new NamedItem { _id = i._id, name = i.getIsActive() ? i.name : i.name + " · " + L.i["Product_StateInactive"] });
		}

		lblSidesHint.Text = _allSides.Count == 0
			? L.i["ProductEdit_SidesHintNone"]
			: L.i.f("ProductEdit_SidesHintFormat", _sideChips.Count, 10);
	}



	private void onSideRemoveClick(object sender, RoutedEventArgs e) {
		if (sender is not Button button || button.Tag is not NamedItem item) return;
		_selectedSideIds.Remove(item._id);
		renderSideChips();
	}



	/// <summary>
	/// The dialog gets the current id set. Form state changes only after it returns a result.
	/// </summary>
	private async void onLinkSidesClick(object sender, RoutedEventArgs e) {
		// edit over a copy - the form stays untouched until save
		var dialog = new ProductSideLinkWindow(_selectedSideIds) { Owner = this };
		dialog.ShowDialog();
		// A null result is treated as no change, so the current links stay as they were.
		if (dialog.result == null) return;

		// the dialog may have added new sides via the product editor - re-read the list
		await loadSidesAsync();

		_selectedSideIds.Clear();
		foreach (var i in dialog.result) _selectedSideIds.Add(i);
		renderSideChips();
	}

	#endregion

	#region Input handling

	private void onMaxPerOrderChanged(object sender, TextChangedEventArgs e) {
		// For example, typing "1a2" rewrites the box to "12". Range checks happen only at save.
		if (sender is not TextBox box || _isFormattingNumber) return;

		// digits only - validation below decides whether it is a usable count
		string cleaned = new string(box.Text.Where(char.IsDigit).ToArray());
		// Returning when nothing was stripped avoids a rewrite that would move the caret while the
		// user types.
		if (cleaned == box.Text) return;

		_isFormattingNumber = true;
		box.Text = cleaned;
		box.CaretIndex = box.Text.Length;
		_isFormattingNumber = false;
	}
	#endregion

	#region Masters (categories / units)

	private async void onCategoryManageClick(object sender, RoutedEventArgs e) {
		var dialog = new ProductMasterWindow(ProductMasterSources.category()) { Owner = this };
		dialog.ShowDialog();
		if (!dialog.isChanged) return;

		// Ids are captured before the reload, because the reload replaces every NamedItem instance
		// the chips hold.
		var before = _selectedCategories.Select(i => i._id).ToList();
		await loadCategoriesAsync();

		// drop what was deleted/renamed away, keep the rest
		var byId = _allCategories.ToDictionary(i => i._id);
		// For example, if three categories were selected and one was deleted, two chips remain and
		// the alert reports 1.
		int dropped = 0;
		_selectedCategories.Clear();
		foreach (var id in before) {
			if (byId.TryGetValue(id, out var found)) _selectedCategories.Add(found);
			else dropped++;
		}
		refreshCategoryChoices();

		if (dropped > 0) Alert.info(this, L.i.f("ProductEdit_CategoryRemovedFormat", dropped));
	}



	private async void onUnitManageClick(object sender, RoutedEventArgs e) {
		var dialog = new ProductMasterWindow(ProductMasterSources.unit()) { Owner = this };
		dialog.ShowDialog();
		if (!dialog.isChanged) return;

		// The unit is captured by id so refreshUnitChoices can reselect it from the reloaded list.
		string before = (cmbUnit.SelectedItem as NamedItem)?._id;
		await loadUnitsAsync();
		refreshUnitChoices(before);

		// The alert appears only when a unit was selected before and could not be found again.
		if (!string.IsNullOrEmpty(before) && cmbUnit.SelectedItem == null)
			Alert.info(this, L.i["ProductEdit_UnitRemoved"]);
	}

	#endregion

	#region Image

	private void onImageAreaDown(object sender, MouseButtonEventArgs e) {
		// The click handler requires this flag. Without it, a drag that started elsewhere and was
		// released on the image area would open the file dialog.
		_isImageAreaPressed = true;
	}



	private void onImageAreaClick(object sender, MouseButtonEventArgs e) {
		if (!_isImageAreaPressed) return;
		// The flag is cleared on every click, so each press opens at most one dialog.
		_isImageAreaPressed = false;
		selectImageAsync();
	}



	private void onImageSelectClick(object sender, RoutedEventArgs e) {
		selectImageAsync();
	}



	private async Task selectImageAsync() {
		var dialog = new OpenFileDialog {
			Title = L.i["ProductEdit_ImageDialogTitle"],
			Filter = L.i["ProductEdit_ImageDialogFilter"],
			CheckFileExists = true
		};

		if (dialog.ShowDialog(this) != true) return;

		await applyImageAsync(dialog.FileName);
	}



	private async Task applyImageAsync(string fileName) {
		// Encoding runs on a worker thread while the busy indicator is shown. A null result covers
		// every failure from encode.
		var encoded = await Busy.runAsync(this, L.i["ProductEdit_BusyConverting"], () => Task.Run(() => encode(fileName)));

		if (encoded == null) {
			Alert.info(this, L.i["ProductEdit_ImageReadFailed"]);
			return;
		}

		// The stored image is replaced only after encoding succeeds, so a failed pick keeps the
		// previous image and preview.
		_editImage = encoded;
		_previewImage = wImage.load(encoded);
		updateImageState();
	}



	/// <summary>Resize to 512x512 center crop (aspect kept) and encode as JPEG. null on any failure.</summary>
	private static byte[] encode(string fileName) {
		try {
			var info = new FileInfo(fileName);
			// Empty or missing files, and files over the 30 MiB limit, return null before their
			// bytes are loaded.
			if (!info.Exists || info.Length == 0L || info.Length > _maxSourceBytes) return null;

			var source = File.ReadAllBytes(fileName);
			// The shown result is always a JPEG of at most 512 by 512 pixels, or null if resizing
			// reports failure.
			if (!wImage.resizeImage(source, out byte[] data, ImageFormat.Jpeg, 512, 512, false, false)) return null;

			return data;
		} catch (Exception e) {
			wLogger.log(e, "[Product] Failed to encode the selected image.");
			return null;
		}
	}



	private void updateImageState() {
		bool hasPreview = _previewImage != null;
		imagePreview.Source = _previewImage;
		imageHint.Visibility = hasPreview ? Visibility.Collapsed : Visibility.Visible;
		// The size is shown in whole KiB using integer division. For example, 150,000 bytes shows
		// as 146.
		lblImageState.Text = _editImage != null
			? L.i.f("ProductEdit_ImageNewFormat", _previewImage?.PixelWidth, _previewImage?.PixelHeight, Lanrenor.Money.format(_editImage.Length / 1024))
			: (hasPreview ? L.i["ProductEdit_ImageCurrent"] : "");
	}



	private void onImageDragOver(object sender, DragEventArgs e) {
		// Anything that is not a file drop hides the hint and leaves the event unhandled.
		bool hasFile = e.Data.GetDataPresent(DataFormats.FileDrop);
		if (!hasFile) {
			dropHint.Visibility = Visibility.Collapsed;
			return;
		}

		e.Effects = DragDropEffects.Copy;
		e.Handled = true;
		dropHint.Visibility = Visibility.Visible;
	}



	private void onImageDragLeave(object sender, DragEventArgs e) {
		// PreviewDragLeave fires when entering a child too - only clear when really outside
		if (sender is FrameworkElement area) {
			var point = e.GetPosition(area);
			// A pointer still inside the area's bounds means the drag only moved onto a child
			// element, so the hint stays visible.
			if (point.X >= 0 && point.Y >= 0 && point.X <= area.ActualWidth && point.Y <= area.ActualHeight) return;
		}
		dropHint.Visibility = Visibility.Collapsed;
	}



	private async void onImageDrop(object sender, DragEventArgs e) {
		dropHint.Visibility = Visibility.Collapsed;
		// The hint is hidden before any check, so it never stays on screen after a drop.
		if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;

		e.Handled = true;

		var path = getDroppedImagePath(e);
		if (path == null) {
			Alert.info(this, L.i["ProductEdit_DropNotImage"]);
			return;
		}

		await applyImageAsync(path);
	}



	/// <summary>First dropped file if it looks like an image (png/jpeg/bmp). null otherwise.</summary>
	private static string getDroppedImagePath(DragEventArgs e) {
		// Only the first path is considered. Any other dropped files are ignored.
		if (e.Data.GetData(DataFormats.FileDrop) is not string[] paths || paths.Length == 0) return null;

		string ext = Path.GetExtension(paths[0]).ToLowerInvariant();
		// The file is accepted by its extension alone. The file's contents are checked later by
		// encode.
		if (ext != ".jpg" && ext != ".jpeg" && ext != ".png" && ext != ".bmp") return null;

		return paths[0];
	}

	#endregion

	#region Price / count / description

	private void onPriceChanged(object sender, TextChangedEventArgs e) {
		// The price box is reformatted first, so the sale price is computed from the normalized
		// text.
		formatMoneyBox(sender as TextBox, 99_999_999L);
		updateSalePrice();
	}



	/// <summary>Format a money textbox - tolerates empty text.</summary>
	private void formatMoneyBox(TextBox box, long max) {
		if (box == null || _isFormattingNumber) return;
		_isFormattingNumber = true;
		// Writing the parsed value back normalizes the box, with 99,999,999 passed as the parse
		// limit. The caret is moved to the end because replacing Text resets it.
		box.Text = Lanrenor.Money.format(Lanrenor.Money.parse(box.Text, max));
		box.CaretIndex = box.Text.Length;
		_isFormattingNumber = false;
	}



	private void onCostPriceChanged(object sender, TextChangedEventArgs e) {
		formatMoneyBox(sender as TextBox, 99_999_999L);
	}



	private void onUnitsPerBoxChanged(object sender, TextChangedEventArgs e) {
		if (sender is not TextBox box || _isFormattingNumber) return;
		_isFormattingNumber = true;
		// For example, "1,200" becomes 1200, and "12345" becomes 9999.
		int value = parseCount(box.Text);
		box.Text = value.ToString();
		box.CaretIndex = box.Text.Length;
		_isFormattingNumber = false;
	}



	/// <summary>Digits only, up to 4 (0 = not packed in boxes). 0 when the text is not a number.</summary>
	private static int parseCount(string text) {
		if (string.IsNullOrWhiteSpace(text)) return 0;
		// Every non-digit is removed rather than rejected, so separators or stray letters do not
		// zero the count.
		string digits = new string(text.Where(char.IsDigit).ToArray());
		if (digits.Length == 0) return 0;
		// A digit string too long for an int fails TryParse and also becomes 9999, not 0.
		if (!int.TryParse(digits, out int value) || value > 9999) return 9999;		// cap at 4 digits, keep it a number
		return value;
	}



	/// <summary>Sale price = list price - discount. Never negative (validated on save too).</summary>
	private void updateSalePrice() {
		// text changes can fire while the controls are still being created - guard both controls
		if (txtSalePrice == null || lblPriceHint == null) return;

		var list = Lanrenor.Money.parse(txtListPrice.Text, 99_999_999L);
		var discount = Lanrenor.Money.parse(txtDiscount.Text, 99_999_999L);
		// For example, a list price of 1000 with a discount of 1200 shows 0, and the hint switches
		// to the over-discount text.
		txtSalePrice.Text = Lanrenor.Money.format(Math.Max(0L, list - discount));

		lblPriceHint.Text = L.i[discount > list ? "ProductEdit_PriceHintOver" : "ProductEdit_PriceHint"];
	}



	private void onDescriptionChanged(object sender, TextChangedEventArgs e) {
		updateDescriptionCount();
	}



	private void onDescriptionKeyDown(object sender, KeyEventArgs e) {
		// one line only - swallow Enter before the TextBox inserts a newline
		if (e.Key == Key.Enter) e.Handled = true;
	}



	private void updateDescriptionCount() {
		if (lblDescriptionCount == null) return;
		// The count uses the untrimmed text, while save checks the 50-character limit after
		// trimming.
		lblDescriptionCount.Text = $"{txtDescription.Text.Length}/50";
	}

	#endregion

	#region Save / cancel

	private void onCancelClick(object sender, RoutedEventArgs e) {
		Close();
	}



	private async void onSubmitClick(object sender, RoutedEventArgs e) {
		// The button is disabled for the whole save, so a second click cannot start a second save.
		btnSubmit.IsEnabled = false;
		try {
			await saveAsync();
		} finally {
			// After a successful save the window is already closing, so the button stays disabled.
			if (!isSaved) btnSubmit.IsEnabled = true;
		}
	}



	/// <summary>
	/// Checks run in a fixed order and stop at the first failure. Each failure shows one message
	/// and usually focuses the field at fault. Nothing is written before the user confirms.
	/// </summary>
	private async Task saveAsync() {
		if (!Global.isDbReady) {
			Alert.info(this, L.i["Common_DbNotReadyShort"]);
			return;
		}

		// An existing product with a stored image passes without a new pick. A new product needs a
		// picked image.
		if (_editImage == null && (_product == null || !_product.hasImage) && !_isSide) {		// a side needs no image
			Alert.info(this, L.i["ProductEdit_NeedImage"]);
			return;
		}

		if (_selectedCategories.Count == 0 && !_isSide) {		// a side has no category - it is only something to add on next to a product
			Alert.info(this, L.i["ProductEdit_NeedCategory"]);
			cmbCategory.Focus();
			return;
		}

		// The selected unit is required for sides as well as products.
		if (cmbUnit.SelectedItem is not NamedItem unit) {
			Alert.info(this, L.i["ProductEdit_NeedUnit"]);
			cmbUnit.Focus();
			return;
		}

		string name = txtName.Text.Trim();
		if (name.Length == 0) {
			Alert.info(this, L.i["ProductEdit_NeedName"]);
			txtName.Focus();
			return;
		}
		// The name is checked after trimming, so surrounding spaces do not count toward the 50
		// characters.
		if (name.Length > 50) {
			Alert.info(this, L.i.f("ProductEdit_NameTooLongFormat", 50));
			txtName.Focus();
			return;
		}

		string description = txtDescription.Text.Trim();
		if (description.Length > 50) {
			Alert.info(this, L.i.f("ProductEdit_DescriptionTooLongFormat", 50));
			txtDescription.Focus();
			return;
		}

		long listPrice = Lanrenor.Money.parse(txtListPrice.Text, 99_999_999L);
		// For a side, a list price of 0 is accepted. The discount must then also be 0 to pass the
		// next check.
		if (listPrice <= 0L && !_isSide) {		// a side may be free - only a product needs a price
			Alert.info(this, L.i["ProductEdit_NeedListPrice"]);
			txtListPrice.Focus();
			return;
		}

		long discount = Lanrenor.Money.parse(txtDiscount.Text, 99_999_999L);
		if (discount > listPrice) {
			Alert.info(this, L.i["ProductEdit_DiscountOver"]);
			txtDiscount.Focus();
			return;
		}

		long costPrice = Lanrenor.Money.parse(txtCostPrice.Text, 99_999_999L);
		int unitsPerBox = parseCount(txtUnitsPerBox.Text);
		int maxPerOrder = 0;
		if (_isSide) {
			// 1 to 99 - how many of this side one order may take
			if (!int.TryParse(txtMaxPerOrder.Text.Trim(), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out maxPerOrder)
				|| maxPerOrder < 1 || maxPerOrder > 99) {
				Alert.info(this, L.i.f("ProductEdit_MaxPerOrderRangeFormat", 99));
				txtMaxPerOrder.Focus();
				return;
			}
		}

		bool orderBlockEnabled = false;
		var orderBlockRanges = new List<Lanrenor.OrderBlockRange>();
		if (!_isSide) {		// a side is not sold outside a product, so it never cuts the order
			// Returns an error message or null. On success it also fills the enabled flag and the
			// ranges that are saved below.
			string orderBlockError = orderBlockEditor.validate(out orderBlockEnabled, out orderBlockRanges);
			if (orderBlockError != null) {
				Alert.info(this, orderBlockError);
				orderBlockEditor.BringIntoView();
				return;
			}
		}

		// a duplicate name is rejected
		try {
			// The current id is passed in so the item's own name does not count as a duplicate.
			if (await Product.existsName(name, _product?._id)) {
				Alert.info(this, L.i.f("ProductEdit_NameDuplicateFormat", name));
				txtName.Focus();
				return;
			}
		} catch (Exception e) {
			wLogger.log(e, "[Product] Failed to check the product name. (name=" + name + ")");
			Alert.info(this, L.i["ProductEdit_SaveFailed"]);
			return;
		}

		bool isNew = _product == null;
		string confirmKey = _isSide ? (isNew ? "ProductEdit_ConfirmSideNewFormat" : "ProductEdit_ConfirmSideEditFormat") : (isNew ? "ProductEdit_ConfirmNewFormat" : "ProductEdit_ConfirmEditFormat");
		if (!Alert.confirm(this, L.i.f(confirmKey, name), Title)) return;

		Product product;
		try {
			// A new product gets its id and sort order now. Any failure up to here leaves nothing
			// written.
			product = _product ?? new Product {
				_id = MongoDB.Bson.ObjectId.GenerateNewId().ToString(),
				_storeId = string.IsNullOrEmpty(Global.settings.storeId) ? null : Global.settings.storeId,
				sortOrder = await Product.getNextSortOrder(),
				registerDate = DateTime.UtcNow
			};
		} catch (Exception e) {
			wLogger.log(e, "[Product] Failed to prepare saving a product. (name=" + name + ")");
			Alert.info(this, L.i["ProductEdit_SaveFailed"]);
			return;
		}

		// write the new image first so a DB failure leaves no dangling revision
		long newRevision = product.imageRevision;
		bool imageWritten = false;

		if (_editImage != null) {
			// The stored file is read back so that picking the same picture again does not create
			// a new revision.
			byte[] current = product.hasImage && product.imageRevision > 0
				? ProductImageStore.read(product._id, product.imageRevision) : null;

			if (current == null || !current.AsSpan().SequenceEqual(_editImage)) {
				// For example, revision 3 is written as revision 4. The record keeps pointing at 3
				// until the database write succeeds.
				newRevision = product.imageRevision + 1;
				if (!ProductImageStore.write(product._id, newRevision, _editImage)) {
					Alert.info(this, L.i["ProductEdit_ImageWriteFailed"]);
					return;
				}
				imageWritten = true;
			}
		}

		// At this point product.imageRevision still holds the old value. The new revision is
		// assigned to product only below.
		long oldRevision = product.imageRevision;

		product.type = _isSide ? (int)ProductType.Side : (int)ProductType.Product;
		product.name = name;
		product.description = description.Length == 0 ? null : description;
		product.categories = _isSide ? new List<ProductCategoryRef>() : _selectedCategories.Select(i => new ProductCategoryRef { _categoryId = i._id }).ToList();
		product._unitId = unit._id;
		product.listPrice = listPrice;
		product.discount = discount;
		product.costPrice = costPrice;
		product.unitsPerBox = unitsPerBox;
		// Once an item has an image, hasImage is never turned off here.
		product.hasImage = _editImage != null || product.hasImage;
		product.imageRevision = newRevision;
		product.isActive = chkActive.IsChecked == true;
		product.sellDeductFrom = radioDisplay.IsChecked == true ? (int)ProductSellDeduct.Display : (int)ProductSellDeduct.Warehouse;
		product.orderBlockEnabled = orderBlockEnabled;
		// An empty range list is stored as null.
		product.orderBlockRanges = orderBlockRanges.Count == 0 ? null : orderBlockRanges;
		product.maxPerOrder = _isSide ? maxPerOrder : 0;

		// only a product links sides - a side is bought on its own and never nests another
		if (_isSide) {
			product.sides = null;
		} else if (!_isSidesLoadFailed) {		// do not overwrite sides when loading failed - would delete all
			// selection order is not meaningful - save in list order, within the cap
			var sides = _allSides.Where(i => _selectedSideIds.Contains(i._id)).Take(10)
				.Select(i => new ProductSideRef { _sideId = i._id }).ToList();
			product.sides = sides.Count == 0 ? null : sides;
		}

		try {
			// Insert is used for a new item and replaceOne by id for an existing one. The log
			// entry is written only after either call returns.
			if (isNew) await norveRio.wCollectionBase2<Product>.insert(product);
			else await norveRio.wCollectionBase2<Product>.replaceOne(norveRio.wCollectionBase2<Product>.Fid(product._id), false, product);
			SystemLog.write(_isSide
				? (isNew ? SystemLogAction.ProductSideCreated : SystemLogAction.ProductSideEdited)
				: (isNew ? SystemLogAction.ProductCreated : SystemLogAction.ProductEdited),
				product.name);
		} catch (Exception e) {
			// image changes leave the old image untouched - only the new one can be dangling
			if (imageWritten) ProductImageStore.deleteOthers(product._id, oldRevision);
			wLogger.log(e, "[Product] Failed to save a product. (name=" + name + ")");
			Alert.info(this, L.i["ProductEdit_SaveFailed"]);
			return;
		}

		// After success, every revision except the new one is removed, including the file the
		// previous revision used.
		if (imageWritten) ProductImageStore.deleteOthers(product._id, newRevision);

		wLogger.log($"[Product] Saved a product. (_id={product._id}, name={product.name}, price={product.getSalePrice()}, revision={newRevision}, " +
			$"orderBlock={(product.orderBlockEnabled ? Lanrenor.OrderBlockTime.format(product.orderBlockRanges) : "off")}, " +
			$"isSide={_isSide}, maxPerOrder={product.maxPerOrder}, sides={product.sides?.Count ?? 0})");

		isSaved = true;
		Close();
	}

	#endregion
}
