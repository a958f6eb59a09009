/*
 * Shows a paged grid of delivered product orders or, when isCancelView is set, canceled orders,
 * with date presets, kind, staff and keyword filters, summary totals and Excel export. Every
 * filter change, page click or saved dialog ends in loadAsync, which builds one filter, counts
 * matches, clamps the page, reads one page plus a summary, and maps each order to a SalesItem
 * through toItem. The _isApplyingPreset and _isFillingFilter flags mute change handlers while code
 * itself sets controls. Export reuses the filter kept in _shown by the last successful load and
 * streams every matching order as one row per order line.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MongoDB.Driver;
using Lanrenor;
using BelvoVex.Models;
using BelvoVex.Utils;
using BelvoVex.Utils.Printing;
using BelvoVex.Windows.ProductOrder;
using norveRio;

namespace BelvoVex.Windows.ProductSales
{
	using ProductOrder = BelvoVex.Models.ProductOrder;

	public partial class SalesGridPanel : UserControl
	{
		/// <summary>
		/// Rows per page; loadAsync skips _page * _pageSize orders, and onLastClick uses it to find
		/// the last page.
		/// </summary>
		const int _pageSize = 25;

		/// <summary>
		/// Preset buttons whose Tag is "Selected" are the highlighted one; applyPreset and
		/// onDateChanged rewrite every Tag so at most one is marked.
		/// </summary>
		readonly Button[] _presetButtons;
		List<ProductOrder> _orders = new List<ProductOrder>();
		List<SalesItem> _items = new List<SalesItem>();
		/// <summary>
		/// Stays null until a load succeeds, and renderSummary does nothing while it is null.
		/// </summary>
		ProductOrderSummary? _summary;
		/// <summary>
		/// Zero-based page index, kept within range by loadAsync after each count.
		/// </summary>
		int _page;
		int _totalCount;
		/// <summary>
		/// True only while applyPreset writes the date pickers, so onDateChanged does not start a
		/// second load or switch the highlight to Custom.
		/// </summary>
		bool _isApplyingPreset;
		/// <summary>
		/// True while code fills or relabels the combo boxes, so onFilterChanged ignores those
		/// selection changes.
		/// </summary>
		bool _isFillingFilter;
		bool _isLoaded;
		/// <summary>
		/// Filter and line count of the last successful load; export reads this snapshot rather
		/// than the current controls, so it matches what was last shown.
		/// </summary>
		ExportScope<ProductOrder>? _shown;

		/// <summary>판매 취소 내역 화면 여부</summary>
		public bool isCancelView { get; set; }

		/// <summary>
		/// Newest first by cancel time or delivery time; the page query and the export both use it,
		/// so both list rows in the same order.
		/// </summary>
		SortDefinition<ProductOrder> sort
			=> isCancelView ? ProductOrder.S.Descending(i => i.canceledAt) : ProductOrder.S.Descending(i => i.deliveredAt);

		public SalesGridPanel()
		{
			InitializeComponent();
			_presetButtons = new[] { btnPresetToday, btnPresetWeek, btnPresetMonth, btnPresetCustom };
			// Filled in the constructor so cmbKind already has a selection when the first load
			// reads it.
			fillKindFilter();
			Loaded += onLoaded;
			IsVisibleChanged += onIsVisibleChanged;
		}

		/// <summary>
		/// 사이드 탭으로 다시 들어올 때 화면을 다시 불러온다.
		/// 로드가 끝나기 전에는 보이지 않으므로 onLoaded가 담당하는 최초 1회와 중복되지 않는다.
		/// </summary>
		void onIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			if (!IsVisible || !_isLoaded) return;
			// 매출은 그때그때 바뀌는 집계라 재진입 캐시를 기대하지 않는다
			loadAsync(isRefresh: true);
		}

		async void onLoaded(object sender, RoutedEventArgs e)
		{
			// Loaded can fire again when the control is re-attached to a window; this guard keeps
			// setup to a single run.
			if (_isLoaded) return;

			// Set before the awaits so onIsVisibleChanged can reload later, while the two flags
			// below still mute the control changes made during setup.
			_isLoaded = true;
			applyTexts();

			// Today's range is set under _isApplyingPreset, so no load starts until the staff list
			// is in place.
			applyPreset(btnPresetToday);

			var staffData = await StaffFilter.loadAsync("Order");

			_isFillingFilter = true;
			try
			{
				StaffFilter.fill(cmbStaff, staffData.items);
			}
			finally
			{
				_isFillingFilter = false;
			}

			// First load; isRefresh is false, so the page starts at 0.
			await loadAsync();
		}

		void fillKindFilter()
		{
			// Kinds of the current selection, kept so a refill after a language change selects the
			// same entry again; new arrays are built, so they are compared by value.
			var keep = (cmbKind.SelectedItem as NamedFilterItem)?.kinds;

			// The first entry has null kinds, which loadAsync passes to buildFilter as it is.
			var items = new List<NamedFilterItem>
			{
				new NamedFilterItem { name = L.i["Common_All"], kinds = null },
			};

			foreach (var kind in new[]
			{
				ProductOrderKind.SeatOrder,
				ProductOrderKind.CounterSale,
				ProductOrderKind.CounterGift,
				ProductOrderKind.ComboGift,
			})
			{
				items.Add(new NamedFilterItem { name = ProductOrderKinds.getName(kind), kinds = new[] { (int)kind } });
			}

			_isFillingFilter = true;
			try
			{
				cmbKind.ItemsSource = items;
				// On the first fill nothing is selected, keep is null, and isSameKinds(null, null)
				// picks the first entry.
				cmbKind.SelectedItem = items.FirstOrDefault(i => isSameKinds(i.kinds, keep)) ?? items[0];
			}
			finally
			{
				_isFillingFilter = false;
			}
		}

		static bool isSameKinds(int[]? a, int[]? b)
		{
			// Two nulls match; one null with one array does not.
			if (a is null || b is null) return a == b;

			// Element-wise match, e.g. [2] and [2] match, [2] and [3] do not.
			return a.Length == b.Length && !a.Where((v, i) => v != b[i]).Any();
		}

		/// <summary>
		/// Re-renders texts from the cached _orders without reading the database, so rows and
		/// summary switch language but the pager is not rebuilt.
		/// </summary>
		public void applyLanguage()
		{
			applyTexts();
			fillKindFilter();

			_isFillingFilter = true;
			try
			{
				StaffFilter.relabel(cmbStaff);
			}
			finally
			{
				_isFillingFilter = false;
			}

			_items = _orders.Select(toItem).ToList();
			listItems.ItemsSource = _items;
			renderSummary();
		}

		void applyTexts()
		{
			lblLastHeader.Text = L.i[isCancelView ? "Sales_ColCanceledAt" : "Sales_ColLastSales"];
			lblActionHeader.Text = L.i[isCancelView ? "Order_CancelReasonLabel" : "Sales_ColAction"];
			lblActionHeader.HorizontalAlignment = isCancelView ? HorizontalAlignment.Left : HorizontalAlignment.Center;
			lblHandlerHeader.Text = L.i[isCancelView ? "Sales_ColHandlerCancel" : "Sales_ColHandlerSales"];
			lblEmpty.Text = L.i[isCancelView ? "Sales_EmptyCancel" : "Sales_EmptySales"];

			lblCountCaption.Text = L.i[isCancelView ? "Sales_CountCaptionCancel" : "Sales_CountCaptionSales"];
			lblAmountCaption.Text = L.i[isCancelView ? "Sales_AmountCaptionCancel" : "Sales_AmountCaptionSales"];
			lblGiftCaption.Text = L.i[isCancelView ? "Sales_GiftCaptionCancel" : "Sales_GiftCaptionSales"];
			lblComboGiftCaption.Text = L.i[isCancelView ? "Sales_ComboGiftCaptionCancel" : "Sales_ComboGiftCaptionSales"];
		}

		void onTextToolTipOpening(object sender, System.Windows.Controls.ToolTipEventArgs e)
			=> TextTrim.onToolTipOpening(sender, e);

		void onDatePresetClick(object sender, RoutedEventArgs e)
		{
			if (sender is not Button button) return;

			applyPreset(button);
			// Not awaited; the handler returns at once, and database errors are logged inside
			// loadAsync.
			loadAsync();
		}

		void applyPreset(Button target)
		{
			_isApplyingPreset = true;
			try
			{
				foreach (var button in _presetButtons)
				{
					button.Tag = button == target ? "Selected" : null;
				}

				// Local date; Week covers seven days including today, Month starts on the same day
				// one month back.
				var today = DateTime.Today;
				// btnPresetCustom matches no branch here, so it only moves the highlight and keeps
				// the chosen dates.
				if (target == btnPresetToday)
				{
					dateFrom.SelectedDate = today;
					dateTo.SelectedDate = today;
				}
				else if (target == btnPresetWeek)
				{
					dateFrom.SelectedDate = today.AddDays(-6);
					dateTo.SelectedDate = today;
				}
				else if (target == btnPresetMonth)
				{
					dateFrom.SelectedDate = today.AddMonths(-1);
					dateTo.SelectedDate = today;
				}
			}
			finally { _isApplyingPreset = false; }
		}

		void onDateChanged(object sender, SelectionChangedEventArgs e)
		{
			// A date the user picks marks Custom as the active preset and reloads from page 0.
			if (_isApplyingPreset || !_isLoaded) return;

			foreach (var button in _presetButtons)
			{
				button.Tag = button == btnPresetCustom ? "Selected" : null;
			}

			loadAsync();
		}

		void onSearchClick(object sender, RoutedEventArgs e)
		{
			loadAsync();
		}

		void onFilterChanged(object sender, SelectionChangedEventArgs e)
		{
			if (_isFillingFilter || !_isLoaded) return;

			loadAsync();
		}

		void onSearchKeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key != Key.Enter) return;

			loadAsync();
		}

		async Task loadAsync(bool isRefresh = false)
		{
			if (!Global.isDbReady) return;

			// A new search starts at page 0; page buttons and dialog reloads pass isRefresh to
			// keep the current page.
			if (!isRefresh) _page = 0;

			// 판매 취소 내역 화면은 취소건만, 매출은 실판매만 본다
			var reasons = new[] { isCancelView ? (int)ProductOrderState.Canceled : (int)ProductOrderState.Delivered };

			var kinds = (cmbKind.SelectedItem as NamedFilterItem)?.kinds;
			var filter = ProductOrder.buildFilter(null, states: reasons, keyword: txtSearch.Text.Trim(),
				fromDate: dateFrom.SelectedDate, toDate: dateTo.SelectedDate,
				kinds: kinds, _counterAccountId: StaffFilter.getSelected(cmbStaff));

			try
			{
				var total = await ProductOrder.count(filter);
				_totalCount = (int)total;
				var pageCount = Pager.getPageCount(_totalCount, _pageSize);

				// Pulls the index back when rows vanished, e.g. after a cancel emptied the last
				// page; with zero pages the first check gives -1 and the next resets it to 0.
				if (_page >= pageCount) _page = pageCount - 1;
				if (_page < 0) _page = 0;

				// E.g. page 2 skips 50 orders and reads 25.
				var orders = await ProductOrder.getList(filter, sort, null, _page * _pageSize, _pageSize);
				var summary = await ProductOrder.getSummary(filter);

				// State is replaced only after all three queries succeed, so a failure keeps the
				// previous list, summary and export scope.
				_orders = orders;
				_summary = summary;
				_shown = new ExportScope<ProductOrder>(filter, summary.lineCount);
				_items = orders.Select(toItem).ToList();
				listItems.ItemsSource = _items;
				lblEmpty.Visibility = _items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

				renderSummary();
				renderPager(pageCount);
			}
			catch (Exception exception)
			{
				wLogger.log(exception, $"[Order] Failed to load the sales list. (isCancel={isCancelView})");
			}
		}

		void renderSummary()
		{
			var summary = _summary;
			if (summary is null) return;

			lblCountValue.Text = L.i.f("Sales_CountValueFormat", Money.format(summary.count));
			lblAmountValue.Text = Money.format(summary.amount) + " ₫";
			lblGiftValue.Text = Money.format(summary.giftAmount) + " ₫";
			// Rebuilds the caption that applyTexts set, adding the gift count suffix.
			lblGiftCaption.Text = L.i[isCancelView ? "Sales_GiftCaptionCancel" : "Sales_GiftCaptionSales"]
							  + L.i.f("Sales_GiftCountSuffixFormat", Money.format(summary.giftCount));
			lblComboGiftValue.Text = Money.format(summary.comboGiftAmount) + " ₫";
			lblComboGiftCaption.Text = L.i[isCancelView ? "Sales_ComboGiftCaptionCancel" : "Sales_ComboGiftCaptionSales"]
									  + L.i.f("Sales_GiftCountSuffixFormat", Money.format(summary.comboGiftCount));
			lblTotalCount.Text = L.i.f("Common_TotalCountFormat", Money.format(_totalCount));
		}

		/// <summary>
		/// Maps one order to a grid row; every text, color and visibility depends on isCancelView,
		/// so rows must be rebuilt when that view changes.
		/// </summary>
		SalesItem toItem(ProductOrder order)
		{
			var orderedAt = order.requestedAt.ToLocalTime();
			// Cancel time in the cancel view, delivery time otherwise; null shows as "-" in
			// lastText.
			DateTime? lastAt = isCancelView ? order.canceledAt?.ToLocalTime() : order.deliveredAt?.ToLocalTime();

			var reasonText = isCancelView
				? ProductOrderCancelReasons.getName((ProductOrderCancelReason)(byte)order.cancelReason)
				: "";

			// Only counter cancels show the staff id as sub-text; customer cancels get a red badge
			// instead.
			var isCustomerCancel = isCancelView && order.canceledBy == (int)ProductOrderCanceledBy.Customer;
			var staffText = string.IsNullOrEmpty(order._counterAccountId) ? "-" : order._counterAccountId;
			var handlerText = isCancelView
				? L.i[isCustomerCancel ? "Sales_CanceledByCustomer" : "Sales_CanceledByCounter"]
				: staffText;
			var handlerSub = isCancelView && !isCustomerCancel ? staffText : "";

			var kind = order.getKind();
			var kindName = ProductOrderKinds.getName(kind);
			var isGift = order.isGift();
			var isComboGift = kind == ProductOrderKind.ComboGift;

			return new SalesItem
			{
				source = order,
				orderedAt = orderedAt,
				lastAt = lastAt,
				kindName = kindName,
				isGift = isGift,
				isComboGift = isComboGift,
				isCustomerCancel = isCustomerCancel,
				loginId = order.loginId,
				staffId = order._counterAccountId,
				reasonText = reasonText,

				dateText = orderedAt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
				timeText = orderedAt.ToString("HH:mm:ss", CultureInfo.InvariantCulture),
				seatText = order.getSeatLabel(),
				linesText = order.getLinesText(),
				methodText = Ledger.getMethodName(order.method),
				methodVisibility = isGift ? Visibility.Collapsed : Visibility.Visible,
				kindText = kind == ProductOrderKind.SeatOrder ? "" : kindName,
				kindBackground = isComboGift ? "#FDF0DC" : isGift ? "#EDE4F8" : "#E8EEF8",
				kindForeground = isComboGift ? "#8A5A00" : isGift ? "#5B3D8C" : "#3D5478",
				memberText = order.getMemberLabel(),
				printedText = order.getPrintedText(),
				printedTip = order.getPrintedTip(),
				totalText = isGift ? L.i.f("Sales_ListPriceFormat", Money.format(order.totalAmount)) : Money.format(order.totalAmount) + " ₫",
				handlerText = handlerText,
				handlerSubText = handlerSub,
				handlerBackground = isCancelView
					? (isCustomerCancel ? "#FCECEA" : "#E8EEF8")
					: "Transparent",
				handlerForeground = isCancelView
					? (isCustomerCancel ? "#C0392B" : "#3D5478")
					: "#1C2B4A",
				lastText = lastAt?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "-",
				lastSubText = lastAt?.ToString("HH:mm:ss", CultureInfo.InvariantCulture) ?? "",
				noteText = isCancelView ? (order.cancelNote ?? "") : order.getNoteText(),
				cancelVisibility = isCancelView ? Visibility.Collapsed : Visibility.Visible,
				methodChangeVisibility = !isCancelView
									  && !isGift
									  && order.isPaid()
									  && string.IsNullOrEmpty(order._refundLedgerId)
									  && PayMethods.realMethods.Contains(order.method)
					? Visibility.Visible
					: Visibility.Collapsed,
			};
		}

		void onCancelClick(object sender, RoutedEventArgs e)
		{
			// Without the permission the click does nothing, with no message.
			if (!Permission.has("order.cancel")) return;

			if (sender is not Button { Tag: SalesItem item }) return;

			var owner = Window.GetWindow(this);
			if (owner is null) return;

			var wnd = new ProductOrderCancelWindow(item.source) { Owner = owner };
			wnd.ShowDialog();
			// Reloads only when the dialog saved, keeping the current page.
			if (wnd.isSaved) loadAsync(isRefresh: true);
		}

		/// <summary>결제수단만 고친다 — 매출합계가 바뀌므로 화면을 다시 읽는다</summary>
		async void onChangeMethodClick(object sender, RoutedEventArgs e)
		{
			if (!Permission.has("report.payMethodChange")) return;
			if (sender is not Button { Tag: SalesItem item }) return;

			var owner = Window.GetWindow(this);
			if (owner is null) return;

			// Reloads only when the change window returns true.
			if (!await PayMethodChangeWindow.openAsync(owner, item.source._ledgerId, item.source.getMemberLabel())) return;
			loadAsync(isRefresh: true);
		}

		async void onPrintClick(object sender, RoutedEventArgs e)
		{
			if (sender is not Button { Tag: SalesItem item }) return;

			var owner = Window.GetWindow(this);
			if (owner is null) return;

			// A successful print reloads so the printed columns refresh.
			if (await OrderReceipt.printAsync(owner, item.source))
			{
				loadAsync(isRefresh: true);
			}
		}

		async void onExportClick(object sender, RoutedEventArgs e)
		{
			var owner = Window.GetWindow(this);
			if (owner is null) return;

			// Copied once so a load that finishes during the export cannot swap the filter in use.
			var shown = _shown;

			await ExcelExport.runAsync(owner, new ExcelExportJob<SalesExportRow>
			{
				title = L.i["Sales_Title"],
				sheetName = L.i[isCancelView ? "Order_BtnCancelSale" : "Sales_NavSales"],
				fileName = ExcelExport.buildFileName(L.i[isCancelView ? "Sales_FileNameCancel" : "Sales_FileNameSales"], DateTime.Now),
				expectedCount = shown?.count ?? 0,
				columns = buildExportColumns(),
				rows = () => readAllAsync(shown!.filter),
				logName = isCancelView ? "canceled product sales" : "product sales",
			});
		}

		/// <summary>
		/// Twelve shared columns, then view-specific handler, time and reason columns, then the
		/// note. A row's amount lands in exactly one column: Amount for paid orders, Gift for plain
		/// gifts, Combo gift for combo gifts.
		/// </summary>
		List<ExcelColumn<SalesExportRow>> buildExportColumns()
		{
			var columns = new List<ExcelColumn<SalesExportRow>>
			{
				new ExcelColumn<SalesExportRow>(L.i[isCancelView ? "Sales_ColCanceledAt" : "Sales_ColLastSales"], 20, XlsxKind.DateTime, i => i.order.lastAt),
				new ExcelColumn<SalesExportRow>(L.i["Sales_ColOrderNo"], 10, XlsxKind.Text, i => i.order.source.getOrderNo()),
				new ExcelColumn<SalesExportRow>(L.i["Sales_ColSeat"], 12, XlsxKind.Text, i => i.order.seatText),
				new ExcelColumn<SalesExportRow>(L.i["Sales_KindLabel"], 12, XlsxKind.Text, i => i.order.kindName),
				new ExcelColumn<SalesExportRow>(L.i["Common_PayMethodLabel"], 12, XlsxKind.Text, i => i.order.isGift ? null : (object)i.order.methodText),
				new ExcelColumn<SalesExportRow>(L.i["Common_LoginId"], 16, XlsxKind.Text, i => i.order.loginId),
				new ExcelColumn<SalesExportRow>(L.i["Common_ProductName"], 40, XlsxKind.Text, i => i.line is null ? null : (object)(i.line.isSide() ? "+ " + i.line.name : i.line.name)),
				new ExcelColumn<SalesExportRow>(L.i["Sales_ColQuantity"], 10, XlsxKind.Number, i => i.line?.quantity),
				new ExcelColumn<SalesExportRow>(L.i["Sales_ColUnitPrice"], 12, XlsxKind.Number, i => i.line?.unitPrice),
				new ExcelColumn<SalesExportRow>(L.i["Common_Amount"], 14, XlsxKind.Number, i => i.order.isGift ? null : (object)i.amount),
				new ExcelColumn<SalesExportRow>(L.i[isCancelView ? "Sales_GiftCaptionCancel" : "Sales_GiftCaptionSales"], 18, XlsxKind.Number, i => i.order.isGift && !i.order.isComboGift ? i.amount : null),
				new ExcelColumn<SalesExportRow>(L.i[isCancelView ? "Sales_ComboGiftCaptionCancel" : "Sales_ComboGiftCaptionSales"], 18, XlsxKind.Number, i => i.order.isComboGift ? i.amount : null),
			};

			if (!isCancelView)
			{
				columns.Add(new ExcelColumn<SalesExportRow>(L.i["Sales_ColHandlerSales"], 14, XlsxKind.Text, i => i.order.staffId));
				columns.Add(new ExcelColumn<SalesExportRow>(L.i["Sales_ColOrderedAt"], 20, XlsxKind.DateTime, i => i.order.orderedAt));
			}
			else
			{
				columns.Add(new ExcelColumn<SalesExportRow>(L.i["Sales_ColHandlerCancel"], 14, XlsxKind.Text, i => i.order.handlerText));
				columns.Add(new ExcelColumn<SalesExportRow>(L.i["Common_Staff"], 14, XlsxKind.Text, i => i.order.isCustomerCancel ? null : (object)i.order.staffId));
				columns.Add(new ExcelColumn<SalesExportRow>(L.i["Sales_ColOrderedAt"], 20, XlsxKind.DateTime, i => i.order.orderedAt));
				columns.Add(new ExcelColumn<SalesExportRow>(L.i["Order_CancelReasonLabel"], 16, XlsxKind.Text, i => i.order.reasonText));
			}

			columns.Add(new ExcelColumn<SalesExportRow>(L.i["Common_Note"], 40, XlsxKind.Text, i => i.order.noteText));
			return columns;
		}

		/// <summary>
		/// Reads matching orders in chunks of 1000 with the same sort as the grid and yields rows
		/// lazily, so the whole result is never held at once.
		/// </summary>
		async IAsyncEnumerable<SalesExportRow> readAllAsync(FilterDefinition<ProductOrder> filter)
		{
			await foreach (var chunk in DbChunks.readAsync(ProductOrder.C, filter, sort, 1000))
			{
				foreach (var order in chunk)
				{
					foreach (var row in toExportRows(toItem(order)))
					{
						yield return row;
					}
				}
			}
		}

		/// <summary>
		/// 합계를 화면의 청구금액(totalAmount) 기준으로 내보낸다 — 원본 주문 합계에는 포인트/선불금 상계가 적용되지 않아 청구금과 갈린다.
		/// 무료 음료는 메뉴 정가를 담아 합계에 포함되므로 정가가 합계보다 클 수 있다 — 그래서 양수 기준이 아닌 합계가 맞는 행으로 분배한다.
		/// </summary>
		static IEnumerable<SalesExportRow> toExportRows(SalesItem item)
		{
			var lines = item.source.lines;
			// An order with no lines still gives one row carrying the full total and no product.
			if (lines.Count == 0)
			{
				yield return new SalesExportRow(item, null, item.source.totalAmount);
				yield break;
			}

			// The gap between the billed total and the line sum goes onto the first line, e.g.
			// total 9000 with lines of 5000 and 6000 gives rest -2000, rows of 3000 and 6000,
			// which sum back to 9000.
			var rest = item.source.totalAmount - lines.Sum(i => i.getSubtotal());
			for (int i = 0; i < lines.Count; i++)
			{
				yield return new SalesExportRow(item, lines[i], lines[i].getSubtotal() + (i == 0 ? rest : 0));
			}
		}

		void renderPager(int pageCount)
		{
			pageItems.ItemsSource = Pager.build(_page, pageCount, 9);
			// First and Previous are enabled only past page 0; Next and Last only before the last
			// page.
			btnFirst.IsEnabled = btnPrev.IsEnabled = _page > 0;
			btnNext.IsEnabled = btnLast.IsEnabled = _page < pageCount - 1;
		}

		void onPageClick(object sender, RoutedEventArgs e)
		{
			if (sender is not Button { Tag: int npage }) return;
			// Clicking the current page does nothing.
			if (npage == _page) return;

			_page = npage;
			loadAsync(isRefresh: true);
		}

		void onFirstClick(object sender, RoutedEventArgs e)
		{
			if (_page <= 0) return;

			_page = 0;
			loadAsync(isRefresh: true);
		}

		void onPrevClick(object sender, RoutedEventArgs e)
		{
			if (_page <= 0) return;

			_page--;
			loadAsync(isRefresh: true);
		}

		void onNextClick(object sender, RoutedEventArgs e)
		{
			// No upper check; loadAsync pulls an out-of-range page back to the last one.
			_page++;
			loadAsync(isRefresh: true);
		}

		void onLastClick(object sender, RoutedEventArgs e)
		{
			// Computed from the count of the last load, not a fresh query.
			var lastPage = Pager.getPageCount(_totalCount, _pageSize) - 1;
			if (lastPage <= _page) return;

			_page = lastPage;
			loadAsync(isRefresh: true);
		}
	}
}
