/*
 * Shows a stock check for an open shift: for each product, the stock when the shift opened, the
 * changes logged per type since then, and the current quantities with queued edits applied.
 * Loading fetches products, categories, stock and per-type log sums under one busy indicator and
 * caches them in fields. Render then filters the cached products and turns each one into a
 * ShiftStockItem row. Search and checkbox changes only re-render, with no reload. Stock edits are
 * never written here: the adjust dialog's result is pushed into the edits list passed to the
 * constructor, Undo removes entries from that same list object, and each change re-renders.
 */
using BelvoVex.Controls;
using BelvoVex.Models;
using BelvoVex.Utils;
using norveRio;

using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace BelvoVex.Windows
{
	public partial class ShiftStockWindow:Window
	{
		private readonly Shift _open;
		private readonly string _ownerName;
		/// <summary>
		/// The caller's list itself, not a copy, so edits queued or removed here are seen by
		/// whoever passed it in.
		/// </summary>
		private readonly List<ShiftStockEdit> _edits;

		/// <summary>
		/// Replaced by each successful load and read by every render.
		/// </summary>
		private List<Product> _products=new List<Product>();
		private Dictionary<string, string> _categoryNames=new Dictionary<string, string>();
					// categoryId -> name: for the row's category text and search
		private Dictionary<string, ProductStock> _stocks=new Dictionary<string, ProductStock>();
					// productId -> current stock (_id is the productId)
		private Dictionary<string, Dictionary<int, (long Plus, long Minus)>> _sums=new Dictionary<string, Dictionary<int, (long, long)>>();
					// productId -> (log type -> summed changes) since the shift opened
		private bool _isLoadedOnce;

		/// <summary>
		/// The window is at most 95% of the work area's width. Its height is 85% of the work area
		/// but at least MinHeight, and never taller than the work area: with a work height of 1000
		/// and MinHeight 900, max(900, 850)=900 and min(900, 1000)=900.
		/// </summary>
		public ShiftStockWindow(Shift open, string ownerName, List<ShiftStockEdit> edits)
		{
			InitializeComponent();

			_open=open;
			_ownerName=ownerName;
			_edits=edits;

			chkIncludeInactive.IsChecked=false;

			Rect work=SystemParameters.WorkArea;
			Width=System.Math.Min(Width, work.Width*0.95);
			Height=System.Math.Min(System.Math.Max(MinHeight, work.Height*0.85), work.Height);
			Loaded+=onLoaded;
		}

		/// <summary>
		/// If the database isn't ready or loading fails, the window closes right after showing the
		/// owner and the shift's local start time.
		/// </summary>
		private async void onLoaded(object sender, RoutedEventArgs e)
		{
			lblInfo.Text=L.i.f("Shift_StockInfoFormat", _ownerName, _open.startDate.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));

			if(!Global.isDbReady)
			{
				Alert.info(this, L.i["Common_DbNotReady"], L.i["Shift_StockTitle"]);
				Close();
				return;
			}

			if(!await loadAsync()) { Close(); return; }
			txtSearch.Focus();
		}

		/// <summary>
		/// All four queries run one after another inside the busy call. The fields are assigned
		/// only after every query succeeds, so on failure the earlier data stays in place and the
		/// method returns false after logging and alerting.
		/// </summary>
		private async System.Threading.Tasks.Task<bool> loadAsync()
		{
			List<Product> products;
			List<ProductCategory> categories;
			Dictionary<string, ProductStock> stocks;
			Dictionary<string, Dictionary<int, (long Plus, long Minus)>> sums;

			try
			{
				var data=await Busy.runAsync(this, L.i["Shift_StockBusyLoading"], async () =>
				{
					List<Product> pRes=await Product.getListSorted();
					List<ProductCategory> cRes=await ProductCategory.getListSorted();
					Dictionary<string, ProductStock> sRes=await ProductStock.getMapAll();
					// In toItem the first part of each tuple is treated as the warehouse change
					// and the second as the display change.
					var m=await InventoryLog.getSumsSinceAsync(_open.startDate);
					return (P:pRes, C:cRes, S:sRes, M:m);
				});

				products=data.P;
				categories=data.C;
				stocks=data.S;
				sums=data.M;
			}
			catch(System.Exception ex)
			{
				wLogger.log(ex, "[Shift] Failed to load the stock check.");
				Alert.info(this, L.i["Shift_StockLoadFailed"], L.i["Shift_StockTitle"]);
				return false;
			}

			// OrderBy is stable and false sorts before true, so side products move after all
			// others and each group keeps its sorted order.
			_products=products.OrderBy(i => i.isSide()).ToList();

			_categoryNames=new Dictionary<string, string>();
			foreach(ProductCategory c in categories)
			{
				// Categories with a null or empty id are skipped, and a repeated id keeps the last
				// name.
				if(!string.IsNullOrEmpty(c._id)) _categoryNames[c._id]=c.name;
			}

			_stocks=stocks;
			_sums=sums;

			_isLoadedOnce=true;
			render(keepScroll: true);
			return true;
		}

		/// <summary>
		/// The load result is ignored, so a failed refresh leaves the window open with the earlier
		/// rows still shown.
		/// </summary>
		private async void onRefreshClick(object sender, RoutedEventArgs e)
		{
			if(!Global.isDbReady) { Alert.info(this, L.i["Common_DbNotReadyShort"], L.i["Shift_StockTitle"]); return; }
			await loadAsync();
		}

		private void onSearchChanged(object sender, TextChangedEventArgs e)
		{
			// Changes that arrive before the first load has filled the fields are ignored.
			if(!_isLoadedOnce) return;
			render(false);
		}

		private void onIncludeInactiveChanged(object sender, RoutedEventArgs e)
		{
			if(!_isLoadedOnce) return;
			render(false);
		}

		/// <summary>
		/// Rebuilds every row from the cached fields. With keepScroll false, as for a new search,
		/// the list jumps back to the top.
		/// </summary>
		private void render(bool keepScroll)
		{
			// Filter : the name / category keyword only. The inactive products stay hidden
			//   unless the option is on.
			string keyword=txtSearch.Text.Trim();
			bool includeInactive=chkIncludeInactive.IsChecked ?? false;

			// An empty keyword matches every product, and inactive products drop out unless the
			// checkbox is checked.
			List<ShiftStockItem> rows=_products
				.Where(i => (includeInactive || i.getIsActive())
					&& (keyword.Length==0 || matchesKeyword(i, keyword)))
				.Select(toItem)
				.ToList();

			listRows.ItemsSource=rows;
			if(!keepScroll) scrollRows.ScrollToTop();

			// The plain count is shown only when neither control can hide anything; otherwise it
			// shows shown against total, such as 3 of 40.
			lblCount.Text=keyword.Length==0 && includeInactive
				? L.i.f("Inventory_CountFormat", rows.Count)
				: L.i.f("Inventory_CountFilteredFormat", rows.Count, _products.Count);
			// The empty message tells apart having no products at all from a filter that matched
			// none.
			lblEmpty.Text=_products.Count==0 ? L.i["Inventory_Empty"] : L.i["Inventory_EmptyFiltered"];
			lblEmpty.Visibility=rows.Count==0 ? Visibility.Visible : Visibility.Collapsed;
			lblPending.Text=ShiftHandoverWindow.formatPending(_edits);
		}

		/// <summary>
		/// Case-insensitive substring match in the current culture, first on the name, then on any
		/// linked category's name. Category refs with an empty or unknown id are skipped.
		/// </summary>
		private bool matchesKeyword(Product product, string keyword)
		{
			if(product.name.Contains(keyword, System.StringComparison.CurrentCultureIgnoreCase)) return true;

			foreach(Models.ProductCategoryRef r in product.categories)
			{
				if(!string.IsNullOrEmpty(r._categoryId) && _categoryNames.TryGetValue(r._categoryId, out string name) && name.Contains(keyword, System.StringComparison.CurrentCultureIgnoreCase))
					return true;
			}

			return false;
		}

		private ShiftStockItem toItem(Product product)
		{
			List<string> categoryNames=new List<string>();
			foreach(Models.ProductCategoryRef r in product.categories)
			{
				if(!string.IsNullOrEmpty(r._categoryId) && _categoryNames.TryGetValue(r._categoryId, out string name))
					categoryNames.Add(name);
			}

			// A null id becomes empty and is used both for the stock and sum lookups and for
			// matching queued edits.
			string id=product._id ?? "";
			ProductStock stock=_stocks.GetValueOrDefault(id) ?? new ProductStock();	// never added yet -> 0 / 0

			// What the shift started with : the present stock, minus everything logged since it opened.
			Dictionary<int, (long Plus, long Minus)>? byType=_sums.GetValueOrDefault(id);

			// All log types are added up. With 100 in the warehouse now and logged warehouse
			// changes of +30 and -12, the opening warehouse is 100-(30-12)=82.
			long warehouseChange=0L;
			long displayChange=0L;
			if(byType!=null)
			{
				foreach((long first, long second) in byType.Values)
				{
					warehouseChange+=first;
					displayChange+=second;
				}
			}

			// Only the current quantities replay this product's queued edits; the opening and
			// per-type columns use the stored stock and logs.
			var (warehouse, display)=ShiftStockEdit.simulate(_edits, id, stock.warehouseQty, stock.displayQty);

			bool pending=_edits.Any(i => i._productId==id);
			// Side products show the side tag instead of categories, and "–" stands for none.
			// beforeText shows the stored quantities only while edits are queued.
			return new ShiftStockItem
			{
				_id=id,
				name=product.name,
				categoryText=product.isSide() ? L.i["Product_SideTag"] : categoryNames.Count==0 ? "–" : string.Join(", ", categoryNames),
				isActive=product.getIsActive(),

				openingWarehouseText=format(stock.warehouseQty-warehouseChange),
				openingDisplayText=format(stock.displayQty-displayChange),

				receiveText=signed(sum(byType, InventoryLogType.ReceivePiece, InventoryLogType.ReceiveBox)),
				returnText=signed(sum(byType, InventoryLogType.Return)),
				saleText=signed(sum(byType, InventoryLogType.Sale)),
				saleCancelText=signed(sum(byType, InventoryLogType.SaleCancel)),
				giftText=signed(sum(byType, InventoryLogType.Gift)),
				giftCancelText=signed(sum(byType, InventoryLogType.GiftCancel)),
				comboText=signed(sum(byType, InventoryLogType.ComboGift)),
				comboCancelText=signed(sum(byType, InventoryLogType.ComboGiftCancel)),

				currentWarehouse=warehouse,
				currentDisplay=display,
				currentWarehouseText=format(warehouse),
				currentDisplayText=format(display),

				isPending=pending,
				beforeText=pending ? L.i.f("Shift_StockBeforeFormat", format(stock.warehouseQty), format(stock.displayQty)) : null,

				source=product
			};
		}

		// Sum of both parts across these log types.
		private static long sum(Dictionary<int, (long Plus, long Minus)>? byType, params InventoryLogType[] types)
		{
			// A product with no logs since opening shows zero in every type column.
			if(byType==null) return 0L;

			long total=0L;
			foreach(InventoryLogType type in types)
			{
				// Unlike the opening calculation, both parts are added together, so (5, -2) gives
				// 3. Types with no entry add nothing.
				if(byType.TryGetValue((int)type, out (long plus, long minus) v)) total+=v.plus+v.minus;
			}
			return total;
		}
		/// <summary>
		/// Invariant culture with thousands separators, so 1234567 becomes 1,234,567.
		/// </summary>
		private static string format(long value)
		{
			return value.ToString("N0", CultureInfo.InvariantCulture);
		}
		/// <summary>
		/// Only positive values get a plus; negatives already carry a minus, and zero stays 0.
		/// </summary>
		private static string signed(long value)
		{
			return value>0 ? "+"+format(value) : format(value);
		}

		private void onTextToolTipOpening(object sender, ToolTipEventArgs e)
		{
			Lanrenor.TextTrim.onToolTipOpening(sender, e);
		}

		// ==========================================
		// Edit — queued until the handover is saved.
		// ==========================================
		private void onDisplaySetClick(object sender, RoutedEventArgs e) => openEdit(sender, InventoryLogType.DisplaySet);
		private void onStockTakeClick(object sender, RoutedEventArgs e) => openEdit(sender, InventoryLogType.StockTake);

		/// <summary>
		/// The button's Tag must hold the row's item; otherwise the click does nothing.
		/// </summary>
		private void openEdit(object sender, InventoryLogType type)
		{
			if(!(sender is Button button) || !(button.Tag is ShiftStockItem item)) return;

			// The dialog starts from the current quantities, which already include earlier queued
			// edits, so a second edit builds on the first.
			ProductStock stock=new ProductStock { _id=item._id, warehouseQty=item.currentWarehouse, displayQty=item.currentDisplay };

			ProductManagement.InventoryAdjustWindow dialog=new ProductManagement.InventoryAdjustWindow(type, item.source, stock) { Owner=this };
			dialog.ShowDialog();
			// Cancelling the dialog queues nothing.
			if(!dialog.isSaved) return;

			// The dialog's deferred value and note go into the queue rather than to the database.
			ShiftStockEdit.push(_edits, new ShiftStockEdit { _productId=item._id, productName=item.source.name, type=type, value=dialog.deferredValue, note=dialog.deferredNote });
			wLogger.log($"[Shift] Queued a stock edit for the handover. (productId={item._id}, name={item.source.name}, "+
				$"type={type}, value={dialog.deferredValue})");
			// The scroll position is kept so the edited row stays in view.
			render(true);
		}

		// ==========================================
		// Undo — drop this product's queued edits
		// ==========================================
		private void onUndoClick(object sender, RoutedEventArgs e)
		{
			if(!(sender is Button button) || !(button.Tag is ShiftStockItem item)) return;

			// Every queued edit for this product is removed, not just the latest one.
			int removed=_edits.RemoveAll(i => i._productId==item._id);
			// If nothing was removed there is no log entry and no re-render.
			if(removed==0) return;

			wLogger.log($"[Shift] Dropped queued stock edits. (productId={item._id}, count={removed})");
			render(true);
		}
	}
}
