/*
 * Creates a new combo or edits the one passed to the constructor, where null means a new combo.
 * onLoaded fills the time drop-downs, loads seat groups and copies the combo's values into the
 * controls while _isFilling is set, then loads the product map and draws the products and preview.
 * The change handlers reformat the price boxes and keep the bundle price box following the sale
 * price until the user types their own. onSubmitClick validates the form, checks the name for
 * duplicates, writes every field onto a Combo, then inserts or replaces it, logs the save, sets
 * isSaved and closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using BelvoVex.Controls;
using BelvoVex.Models;
using BelvoVex.Utils;
using Lanrenor;

namespace BelvoVex.Windows.StoreManagement;

public partial class ComboEditWindow : Window
{
	/// <summary>
	/// Set to true only after the insert or replace succeeds, so it stays false when the window is
	/// cancelled or the save fails.
	/// </summary>
	public bool isSaved { get; private set; } = false;

	/// <summary>
	/// Null for a new combo. On save, fields are written onto this same instance before it is
	/// replaced in the database.
	/// </summary>
	readonly Combo _combo;
	readonly List<SeatGroupCheckItem> _seatGroups = [];
	/// <summary>
	/// Working copy of the bundled product lines. It is replaced wholesale by the picker result and
	/// copied into the combo only on save.
	/// </summary>
	List<ComboProduct> _products = [];
	/// <summary>
	/// Maps a product id to its Product and supplies names, sale prices and the list value of the
	/// bundle.
	/// </summary>
	Dictionary<string, Product> _productMap = [];
	/// <summary>
	/// Re-entrancy guard, because assigning txtPrice.Text inside onPriceChanged raises TextChanged
	/// again.
	/// </summary>
	bool _isFormattingPrice = false;
	/// <summary>
	/// True while onLoaded fills the controls. It suppresses updatePreview and stops
	/// onTimePriceChanged from treating filled text as a user edit.
	/// </summary>
	bool _isFilling = false;
	// 묶음 판매 가격을 사용자가 직접 수정했는지
	bool _isTimePriceEdited = false;
	bool _isFormattingTimePrice = false;
	// 묶음 판매 가격란을 코드에서 채우는 중인지
	bool _isSyncingTimePrice = false;
	/// <summary>
	/// Blocks a second submit while the previous save is still awaiting the database.
	/// </summary>
	bool _isSaving = false;

	public ComboEditWindow(Combo combo)
	{
		InitializeComponent();

		_combo = combo;
		if (combo != null)
		{
			Title = lblTitle.Text = L.i["ComboEdit_TitleEdit"];
			btnSubmit.Content = L.i["Common_Edit"];
		}

		Loaded += onLoaded;
	}

	async void onLoaded(object sender, RoutedEventArgs e)
	{
		// Keeps the window 80 pixels shorter than the screen work area.
		MaxHeight = SystemParameters.WorkArea.Height - 80;

		_isFilling = true;

		fillTimeChoices();

		// Seat groups must exist before applyToForm runs, because applyToForm sets isChecked on
		// these items.
		await loadSeatGroupsAsync();
		applyToForm();

		// Runs after applyToForm, which fills _products with the ids whose products must be
		// loaded.
		await loadProductMapAsync();

		_isFilling = false;

		// Runs after _isFilling is cleared; setTimePriceText still keeps its own sync flag, so the
		// edited state is not changed here.
		renderProducts();

		updateTypeVisual();
		updatePreview();

		txtName.Focus();
	}

	// 시간 선택 목록
	void fillTimeChoices()
	{
		foreach (var combo in new[] { cmbFromHour, cmbToHour, cmbSaleFromHour, cmbSaleToHour })
		{
			combo.ItemsSource = TimeChoice.hours;
		}
		foreach(var combo in new[] { cmbFromMinute, cmbToMinute, cmbSaleFromMinute, cmbSaleToMinute })
		{
			combo.ItemsSource = TimeChoice.minutes;
		}
		// Duration hours use their own list built from 0 and 100, so they can exceed a day, unlike
		// the clock-hour lists.
		cmbDurationHour.ItemsSource	   = TimeChoice.buildNumberTexts(0, 100);
		cmbDurationMinute.ItemsSource  = TimeChoice.minutes;
	}

	async Task loadSeatGroupsAsync()
	{
		// Cleared first so a reload never duplicates entries.
		_seatGroups.Clear();

		try
		{
			// When the database is not ready the list stays empty and lblNoSeatGroup is shown.
			if (Global.isDbReady)
			{
				var list = await SeatGroup.getListSorted();
				foreach (var group in list)
				{
					_seatGroups.Add(new SeatGroupCheckItem()
					{
						_id = group._id ?? "",
						name = group.name,
						// 새 콤보는 기본으로 모든 좌석 그룹에 설정
						isChecked = _combo == null,
					});
				}
			}
		}
		catch (Exception ex)
		{
			// A failure leaves whatever was added so far and keeps the window usable.
			norveRio.wLogger.log(ex, "[Combo] Failed to load seat groups for the combo editor.");
		}

		listSeatGroups.ItemsSource = _seatGroups;

		lblNoSeatGroup.Visibility = (_seatGroups.Count == 0) ? Visibility.Visible : Visibility.Collapsed;
	}

	void applyToForm()
	{
		// Defaults for a new combo: a window from 08:00 to 15:00, no duration, every weekday (mask
		// 0), and a sale time of 00:00 to 00:00, which updatePreview shows as always on sale.
		if (_combo == null)
		{
			// 새 콤보 기본값
			setTime(cmbFromHour, cmbFromMinute, 8 * 60);
			setTime(cmbToHour,   cmbToMinute,  15 * 60);
			setTime(cmbDurationHour, cmbDurationMinute, 0);
			applyWeekdayMask(0);
			setTime(cmbSaleFromHour, cmbSaleFromMinute, 0);
			setTime(cmbSaleToHour,   cmbSaleToMinute,   0);
			return;
		}

		txtName.Text = _combo.name;
		// A price of 0 is shown as an empty box.
		txtPrice.Text = (_combo.price == 0) ? "" : Lanrenor.Money.format(_combo.price);
		// Any type other than Duration selects the window radio button.
		radioDuration.IsChecked = (_combo.getType() == Lanrenor.ComboType.Duration);
		radioWindow.IsChecked = (_combo.getType() != Lanrenor.ComboType.Duration);
		setTime(cmbDurationHour, cmbDurationMinute, _combo.durationMinutes);
		setTime(cmbFromHour, cmbFromMinute, _combo.fromMinute);
		setTime(cmbToHour, cmbToMinute, _combo.toMinute);
		txtValidDays.Text = _combo.validDays.ToString();
		chkActive.IsChecked = _combo.getIsActive();
		applyWeekdayMask(_combo.saleWeekdayMask);
		setTime(cmbSaleFromHour, cmbSaleFromMinute, _combo.saleFromMinute);
		setTime(cmbSaleToHour, cmbSaleToMinute, _combo.saleToMinute);

		foreach (var item in _seatGroups)
		{
			// Groups are matched by id. Stored groups missing from the loaded list are dropped and
			// get saved without them.
			item.isChecked = _combo.seatGroups.Any(g => g._seatGroupId == item._id);
		}
		listSeatGroups.Items.Refresh();

		// Copied so that picker edits do not touch _combo.products before save.
		_products = _combo.products.Select(i => new ComboProduct()
		{
			_productId = i._productId,
			name = i.name,
			quantity = i.quantity,
		}).ToList();
		// Save stores timePrice only when products exist and it differs from price, so a stored
		// value marks a custom bundle price. Otherwise the box mirrors the sale price.
		_isTimePriceEdited = _combo.timePrice.HasValue && _combo.products.Count > 0;
		setTimePriceText(_isTimePriceEdited ? _combo.timePrice.Value : _combo.price);
	}

	void setTimePriceText(long value)
	{
		// Setting Text raises TextChanged right away. The flag tells onTimePriceChanged that this
		// change came from code, so _isTimePriceEdited stays as it is.
		_isSyncingTimePrice = true;
		txtTimePrice.Text = (value <= 0) ? "" : Lanrenor.Money.format(value);
		_isSyncingTimePrice = false;
	}

	// 등록 상품 정보 불러오기
	async Task loadProductMapAsync()
	{
		try
		{
			if (Global.isDbReady)
			{
				// Wraps _products in a temporary Combo to reuse ComboBundle.loadProductsAsync. On
				// failure, or when the database is not ready, the previous map is kept.
				_productMap = await ComboBundle.loadProductsAsync([ new Combo() { products = _products } ]);
			}
		}
		catch (Exception ex)
		{
			norveRio.wLogger.log(ex, "[Combo] Failed to load bundled products for the combo editor.");
		}
	}

	// 등록된 상품을 화면에 표시
	void renderProducts()
	{
		var hasProducts = (_products.Count > 0);

		// The bundle price only matters when products are attached, so its row is hidden
		// otherwise.
		rowTimePrice.Visibility   = hasProducts ? Visibility.Visible : Visibility.Collapsed;
		// 직접 입력하기 전까지는 판매 가격으로 채움
		if (hasProducts && !_isTimePriceEdited)
		{
			setTimePriceText(Lanrenor.Money.parse(txtPrice.Text));
		}

		lblNoProducts.Visibility  = hasProducts ? Visibility.Collapsed : Visibility.Visible;
		lblProducts.Visibility    = hasProducts ? Visibility.Visible  : Visibility.Collapsed;
		lblProductsValue.Visibility = hasProducts ? Visibility.Visible : Visibility.Collapsed;

		if (!hasProducts)
		{
			return;
		}

		lblProducts.Text = ComboBundle.format(new Combo() { products = _products }, _productMap);
		// The list value comes from ComboBundle.getListValue over the current lines and the
		// product map.
		lblProductsValue.Text = L.i.f("ComboEdit_ProductsValueFormat", Lanrenor.Money.format(ComboBundle.getListValue(_products, _productMap)));
	}

	async void onPickProductsClick(object sender, RoutedEventArgs e)
	{
		// Rebuilds picker lines from the current products. The unit price is 0 when the id is
		// empty or missing from the map.
		var lines = _products.Select(i => new ProductOrderLine()
		{
			_productId = i._productId,
			name = ComboBundle.getName(i, _productMap),
			unitPrice = (!string.IsNullOrEmpty(i._productId) && _productMap.TryGetValue(i._productId, out var product)) ? product.getSalePrice() : 0,
			quantity = i.quantity,
		}).ToList();

		var win = new ComboProductPickWindow(txtName.Text, lines) { Owner = this };
		win.ShowDialog();
		// A null result means the picker was cancelled and nothing changes.
		if (win.result == null)
		{
			return;
		}

		_products = win.result;
		// The map is reloaded so that newly picked ids have names and prices before rendering.
		await loadProductMapAsync();
		renderProducts();
		updatePreview();
	}

	void onFormChanged(object sender, RoutedEventArgs e)
	{
		updatePreview();
	}

	void onTypeChanged(object sender, RoutedEventArgs e)
	{
		// Checked events can fire while XAML initialises, before the controls this handler touches
		// are ready.
		if (!IsLoaded)
		{
			return;
		}
		updateTypeVisual();
		updatePreview();
	}

	void updateTypeVisual()
	{
		bool isDuration = radioDuration.IsChecked == true;
		rowDuration.Visibility = isDuration ? Visibility.Visible : Visibility.Collapsed;
		lblTypeHint.Text = isDuration ? L.i["ComboEdit_HintDuration"] : L.i["ComboEdit_HintWindow"];
	}

	void onPriceChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
	{
		if (_isFormattingPrice)
		{
			return;
		}

		_isFormattingPrice = true;

		// Example: typing 12000 parses to 12000 and is rewritten in Money format. The caret is
		// moved to the end because replacing Text resets it.
		long n = Lanrenor.Money.parse(txtPrice.Text);
		txtPrice.Text = (n == 0) ? "" : Lanrenor.Money.format(n);
		txtPrice.CaretIndex = txtPrice.Text.Length;

		_isFormattingPrice = false;

		// 묶음 판매 가격을 직접 고치지 않았다면 판매 가격을 따라감
		if (!_isTimePriceEdited)
		{
			// Goes through setTimePriceText, so this copy does not mark the bundle price as
			// edited.
			setTimePriceText(n);
		}

		updatePreview();
	}

	void onTimePriceChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
	{
		if (_isFormattingTimePrice)
		{
			return;
		}

		_isFormattingTimePrice = true;

		long n = Lanrenor.Money.parse(txtTimePrice.Text);
		txtTimePrice.Text = (n == 0) ? "" : Lanrenor.Money.format(n);
		txtTimePrice.CaretIndex = txtTimePrice.Text.Length;

		_isFormattingTimePrice = false;

		// 사용자가 직접 편집한 경우에만 판매 가격으로 되돌아가지 않도록 보관
		if (!_isSyncingTimePrice && !_isFilling)
		{
			_isTimePriceEdited = (n > 0);
		}
	}

	void updatePreview()
	{
		// Skipped until load and filling finish, because controls may still be half filled.
		if (!IsLoaded || _isFilling)
		{
			return;
		}

		Lanrenor.ComboType type = (radioDuration.IsChecked == true) ? Lanrenor.ComboType.Duration : Lanrenor.ComboType.Window;
		int fromMinute = getTime(cmbFromHour, cmbFromMinute);
		int toMinute = getTime(cmbToHour, cmbToMinute);
		int durationMinutes = getTime(cmbDurationHour, cmbDurationMinute);
		long price = Lanrenor.Money.parse(txtPrice.Text);
		// Invalid or empty valid-days text previews as 0.
		int validDays = int.TryParse(txtValidDays.Text.Trim(), out var v) ? v : 0;
		string name = txtName.Text.Trim();

		var groupNames = _seatGroups.Where(i => i.isChecked).Select(i => i.name).ToList();
		string groupText = (groupNames.Count == 0) ? L.i["ComboEdit_NoSeatGroupSelected"] : string.Join(", ", groupNames);

		lblPreview.Text = L.i.f("ComboEdit_PreviewFormat", name.Length == 0 ? L.i["ComboEdit_NoName"] : name,
			Lanrenor.Money.format(price), $"{Lanrenor.ComboText.formatCondition(type, fromMinute, toMinute, durationMinutes)} · {Lanrenor.ComboText.formatValidDays(validDays)} · {groupText}",
			(chkActive.IsChecked == true) ? Lanrenor.ComboText.formatSaleCondition(buildWeekdayMask(), getTime(cmbSaleFromHour, cmbSaleFromMinute), getTime(cmbSaleToHour, cmbSaleToMinute)) : L.i["ComboEdit_SaleStopped"]);
		if (_products.Count > 0)
		{
			lblPreview.Text += "\n" + L.i.f("ComboEdit_PreviewProductsFormat", ComboBundle.format(new Combo() { products = _products }, _productMap));
		}

		// Equal from and to means no time limit, and to before from means the window crosses
		// midnight. Example: 22:00 to 06:00 gives from 1320 and to 360, so an overnight hint is
		// shown.
		lblWindowHint.Text = (fromMinute == toMinute) ? L.i["ComboEdit_HintNoTimeLimit"]
			: (type == Lanrenor.ComboType.Duration) ? L.i[(toMinute < fromMinute) ? "ComboEdit_HintOvernightDuration" : "ComboEdit_HintDurationWindow"]
			: L.i[(toMinute < fromMinute) ? "ComboEdit_HintOvernightWindow" : "ComboEdit_HintWindowOnly"];
		// Equal sale start and end times mean the combo can be sold at any time.
		lblSaleTimeHint.Text = (getTime(cmbSaleFromHour, cmbSaleFromMinute) == getTime(cmbSaleToHour, cmbSaleToMinute))
			? L.i["ComboEdit_HintSaleAlways"]
			: L.i["ComboEdit_HintSaleWindow"];
	}

	void onCancelClick(object sender, RoutedEventArgs e)
	{
		Close();
	}

	async void onSubmitClick(object sender, RoutedEventArgs e)
	{
		if (_isSaving)
		{
			return;
		}

		if (!Global.isDbReady)
		{
			Alert.info(this, L.i["Common_DbNotReadyShort"]);
			return;
		}

		// 입력 검증
		string name = txtName.Text.Trim();
		if (name.Length == 0)
		{
			Alert.info(this, L.i["ComboEdit_ErrorName"]);
			txtName.Focus();
			return;
		}

		long price = Lanrenor.Money.parse(txtPrice.Text);
		if (price <= 0)
		{
			Alert.info(this, L.i["ComboEdit_ErrorPrice"]);
			txtPrice.Focus();
			return;
		}

		// An empty or zero bundle price falls back to the sale price. With products, it may not
		// exceed the price: price 10000 with bundle price 12000 is rejected.
		long timePrice = Lanrenor.Money.parse(txtTimePrice.Text);
		if (timePrice <= 0)
		{
			// 입력하지 않은 경우 판매 가격으로 보정
			timePrice = price;
		}
		if (_products.Count > 0 && timePrice > price)
		{
			Alert.info(this, L.i["ComboEdit_ErrorTimePrice"]);
			txtTimePrice.Focus();
			return;
		}

		bool isDuration = (radioDuration.IsChecked == true);
		int durationMinutes = getTime(cmbDurationHour, cmbDurationMinute);
		if (isDuration && durationMinutes <= 0)
		{
			Alert.info(this, L.i["ComboEdit_ErrorDuration"]);
			cmbDurationHour.Focus();
			return;
		}

		// Both ends pass through TimeChoice.normalizeMinuteOfDay before the equality check, so the
		// check and the stored values use the same form.
		int fromMinute = normalizeMinuteOfDay(getTime(cmbFromHour, cmbFromMinute));
		int toMinute   = normalizeMinuteOfDay(getTime(cmbToHour, cmbToMinute));
		// The window type needs distinct ends. The duration type accepts equal ends, which the
		// hint shows as no time limit.
		if (!isDuration && fromMinute == toMinute)
		{
			Alert.info(this, L.i["ComboEdit_ErrorWindow"]);
			cmbToHour.Focus();
			return;
		}

		// Valid days must be a whole number from 1 to 366 inclusive.
		if (!int.TryParse(txtValidDays.Text.Trim(), out int validDays) || validDays < 1 || validDays > 366)
		{
			Alert.info(this, L.i.f("ComboEdit_ErrorValidDaysFormat", 366));
			txtValidDays.Focus();
			return;
		}

		var checkedGroups = _seatGroups.Where(i => i.isChecked).ToList();
		if (checkedGroups.Count == 0)
		{
			Alert.info(this, L.i["ComboEdit_ErrorNoSeatGroup"]);
			return;
		}

		// The finally block re-enables the button on every path, including the duplicate-name
		// return.
		_isSaving = true;
		btnSubmit.IsEnabled = false;

		try
		{
			// 이름 중복 확인
			if (await Combo.existsName(name, _combo?._id))
			{
				Alert.info(this, L.i.f("ComboEdit_ErrorDuplicateNameFormat", name));
				txtName.Focus();
				return;
			}

			// A new combo gets the store id (null when the setting is empty), the next sort order
			// and a UTC registration date.
			var combo = _combo ?? new Combo()
			{
				_storeId = (string.IsNullOrEmpty(Global.settings.storeId) ? null : Global.settings.storeId),
				sortOrder = (await Combo.getNextSortOrder()),
				registerDate = DateTime.UtcNow,
			};
			combo.name = name;
			combo.price = price;
			// Example: with products, price 10000 and bundle price 8000 stores 8000, while equal
			// prices store null. Without products it is always null.
			combo.timePrice = (_products.Count > 0 && timePrice != price) ? timePrice : null;
			combo.type = (isDuration ? (int)Lanrenor.ComboType.Duration : (int)Lanrenor.ComboType.Window);
			// A window-type combo stores a duration of 0.
			combo.durationMinutes = isDuration ? durationMinutes : 0;
			combo.fromMinute = fromMinute;
			combo.toMinute = toMinute;
			combo.validDays = validDays;
			combo.isActive = (chkActive.IsChecked == true);
			combo.saleWeekdayMask = buildWeekdayMask();
			combo.saleFromMinute = normalizeMinuteOfDay(getTime(cmbSaleFromHour, cmbSaleFromMinute));
			combo.saleToMinute = normalizeMinuteOfDay(getTime(cmbSaleToHour, cmbSaleToMinute));
			combo.seatGroups = checkedGroups.Select(i => new ComboSeatGroup()
			{
				_seatGroupId = i._id,
				name = i.name,
			}).ToList();
			// Names are refreshed from the product map through ComboBundle.getName.
			combo.products = _products.Select(i => new ComboProduct()
			{
				_productId = i._productId,
				name = ComboBundle.getName(i, _productMap),
				quantity = i.quantity,
			}).ToList();

			bool isNew = (_combo == null);
			if (isNew)
			{
				await Combo.insert(combo);
			}
			else
			{
				await Combo.replaceOne(Combo.Fid(combo._id), false, combo);
			}

			SystemLog.write((isNew ? BelvoVex.Models.SystemLogAction.ComboCreated : BelvoVex.Models.SystemLogAction.ComboEdited), combo.name);

			norveRio.wLogger.log($"[Combo] Saved a combo. (_id={combo._id}, name={combo.name}, type={combo.getType()}, price={combo.price}, timePrice={combo.getTimePrice()}, products={combo.products.Count})");
		}
		catch(Exception ex)
		{
			norveRio.wLogger.log(ex, "[Combo] Failed to save a combo. (name=" + name + ")");
			Alert.info(this, L.i["ComboEdit_SaveError"]);
			return;
		}
		finally
		{
			btnSubmit.IsEnabled = true;
			_isSaving = false;
		}

		// Reached only on success, because the catch block returns.
		isSaved = true;
		Close();
	}

	static void setTime(System.Windows.Controls.ComboBox hour, System.Windows.Controls.ComboBox minute, int totalMinutes)
	{
		if (totalMinutes < 0)
		{
			totalMinutes = 0;
		}
		// Example: 510 minutes selects "08" and "30". A value whose text is not in a list leaves
		// it unselected, so that box falls back to its first item.
		hour.SelectedItem = (totalMinutes / 60).ToString("D2");
		minute.SelectedItem = (totalMinutes % 60).ToString("D2");
		if (hour.SelectedItem == null)
		{
			hour.SelectedIndex = 0;
		}
		if (minute.SelectedItem == null)
		{
			minute.SelectedIndex = 0;
		}
	}

	static int getTime(System.Windows.Controls.ComboBox hour, System.Windows.Controls.ComboBox minute)
	{
		// Example: "08" and "30" give 8 × 60 + 30 = 510.
		return TimeChoice.parse(hour.SelectedItem) * 60 + TimeChoice.parse(minute.SelectedItem);
	}

	static int normalizeMinuteOfDay(int totalMinutes)
	{
		return TimeChoice.normalizeMinuteOfDay(totalMinutes);
	}

	int buildWeekdayMask()
	{
		int mask = 0;
		// Bits run from Sunday = 1 to Saturday = 64. All seven checked (127) is stored as 0.
		if (chkSun.IsChecked == true) mask |= 1;
		if (chkMon.IsChecked == true) mask |= 2;
		if (chkTue.IsChecked == true) mask |= 4;
		if (chkWed.IsChecked == true) mask |= 8;
		if (chkThu.IsChecked == true) mask |= 16;
		if (chkFri.IsChecked == true) mask |= 32;
		if (chkSat.IsChecked == true) mask |= 64;
		return (mask == 127) ? 0 : mask;
	}

	void applyWeekdayMask(int mask)
	{
		// Mask 0 is shown as every weekday checked, the reverse of buildWeekdayMask mapping 127 to
		// 0.
		if (mask == 0)
		{
			mask = 127;
		}

		chkSun.IsChecked = ((mask & 1) != 0);
		chkMon.IsChecked = ((mask & 2) != 0);
		chkTue.IsChecked = ((mask & 4) != 0);
		chkWed.IsChecked = ((mask & 8) != 0);
		chkThu.IsChecked = ((mask & 16) != 0);
		chkFri.IsChecked = ((mask & 32) != 0);
		chkSat.IsChecked = ((mask & 64) != 0);
	}
}
