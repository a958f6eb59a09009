/*
 * Shows the products of one mode (regular products, or side items when isSideMode is set) in a
 * selectable list. It supports filtering, thumbnails, sold-out and order-block flags, and edit,
 * order-block, delete and reorder actions. loadAsync reads products, categories, units and
 * remaining quantities, then keeps this panel's mode in _all. applyFilter narrows _all, and render
 * rebuilds the bound _items collection from that result. Selection lives in _selectedIds, so it
 * survives each rebuild. Every action that changes stored data ends by calling loadAsync again, so
 * the list always reflects the saved state rather than local edits.
 */
using Lanrenor;
using BelvoVex.Controls;
using BelvoVex.Models;
using BelvoVex.Utils;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using norveRio;

namespace BelvoVex.Windows.ProductManagement
{
    public partial class ProductGridPanel : UserControl
    {
        /// <summary>
        /// Pixel width passed to ProductImageStore.loadThumbnail for every row image; cached
        /// thumbnails are keyed without it, so changing it only affects newly loaded images.
        /// </summary>
        private const int _thumbnailPixelWidth = 72;


        /// <summary>
        /// Bound once to listProducts in the constructor; render clears and refills it in place
        /// rather than replacing the collection.
        /// </summary>
        private readonly ObservableCollection<ProductItem> _items = new ObservableCollection<ProductItem>();
        /// <summary>
        /// Unfiltered products of the current mode from the last successful load; applyFilter
        /// always starts from this list, and the empty text and counts compare against its size.
        /// </summary>
        private List<Product> _all = new List<Product>();
        private List<ProductCategory> _categories = new List<ProductCategory>();
        /// <summary>
        /// Category id to name, used by toItem to turn a product's category refs into display text;
        /// refs whose id is missing here are silently skipped.
        /// </summary>
        private Dictionary<string, string> _categoryNames = new Dictionary<string, string>();
        private Dictionary<string, string> _unitNames = new Dictionary<string, string>();
        /// <summary>
        /// Thumbnails from the previous render, keyed "id_revision"; render swaps in a new
        /// dictionary holding only images still shown, so entries for hidden or re-imaged products
        /// are dropped.
        /// </summary>
        private Dictionary<string, BitmapImage> _thumbnailCache = new Dictionary<string, BitmapImage>();
        private Updated _updated;
        private DateTime _updatedAt;
        /// <summary>
        /// True while refreshCategoryFilter replaces the combo items, so the resulting
        /// SelectionChanged does not trigger a second applyFilter.
        /// </summary>
        private bool _isFilling;
        /// <summary>
        /// True whenever any narrowing applies, including the default of hiding inactive items; it
        /// disables reordering and switches the count to the "x of y" form.
        /// </summary>
        private bool _isFiltered;
        /// <summary>
        /// True only when hiding inactive items is the sole narrowing, so the hint can point the
        /// user at the include-inactive checkbox.
        /// </summary>
        private bool _isOnlyInactiveHidden;


        /// <summary>
        /// Ensures the image sweep runs at most once per panel instance, even though loadAsync runs
        /// on every refresh.
        /// </summary>
        private bool _isSwept;


        /// <summary>
        /// Ids of checked products, kept across renders; render intersects it with the new rows so
        /// ids that are no longer visible are dropped.
        /// </summary>
        private readonly HashSet<string> _selectedIds = new HashSet<string>();
        /// <summary>
        /// Row index of the last plain click, used as the anchor for shift-click range selection;
        /// -1 means no anchor.
        /// </summary>
        private int _lastClickedIndex = -1;
        /// <summary>
        /// Set while many items change isSelected at once, so onItemChanged skips its per-item
        /// renderCount and one call runs afterwards.
        /// </summary>
        private bool _isBulkSelecting;


        /// <summary>
        /// Remaining quantity per product id, read through ProductService.getRemain and
        /// toOrderableQty to decide the sold-out flag.
        /// </summary>
        private Dictionary<string, long> _remainMap = new Dictionary<string, long>();


        /// <summary>
        /// Ticks every 10 seconds at background priority, but onOrderBlockTick only does work when
        /// the local minute of day has changed.
        /// </summary>
        private readonly DispatcherTimer _orderBlockTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(10) };
        /// <summary>
        /// Last minute of day that was evaluated; -1 forces the first tick to refresh every row.
        /// </summary>
        private int _orderBlockMinute = -1;



        /// <summary>
        /// Chooses between the side-item and product views; it is read in onLoaded, loadAsync and
        /// most handlers, so it has to be set before the panel loads for titles and data to match.
        /// </summary>
        public bool isSideMode { get; set; }


        /// <summary>
        /// Which status text renderUpdated shows; At uses _updatedAt, and None clears the label.
        /// </summary>
        private enum Updated
        {
            None,       // 없음 (화면 초기화)
            At,         // 시각으로 표시 (_updatedAt)
            DbNotReady, // DB 연결 대기
            Failed,     // 조회 실패
        }

        /// <summary>
        /// The constructor only wires events; no data is read until the panel is both loaded and
        /// visible.
        /// </summary>
        public ProductGridPanel()
        {
            InitializeComponent();
            listProducts.ItemsSource = _items;

            chkIncludeInactive.IsChecked = false;

            _orderBlockTimer.Tick += onOrderBlockTick;

            Loaded += onLoaded;
            Unloaded += onUnloaded;
            IsVisibleChanged += onIsVisibleChanged;
        }

        /// <summary>
        /// The order-block timer starts only in product mode, because side items never show an
        /// order-block flag.
        /// </summary>
        private async void onLoaded(object sender, RoutedEventArgs e)
        {
            applyModeTexts();

            if (!isSideMode)
            {
                _orderBlockTimer.Start();
            }

            // A panel that loads while hidden skips the read; onIsVisibleChanged performs it once
            // the panel becomes visible.
            if (!IsVisible)
            {
                return;
            }

            await loadAsync();
        }

        private void applyModeTexts()
        {
            lblTitle.Text = L.i[isSideMode ? "Product_TabSide" : "Product_TabProduct"];
            btnAdd.Content = L.i[isSideMode ? "Product_BtnAddSide" : "Product_BtnAdd"];
            txtSearch.Tag = L.i[isSideMode ? "Product_SideSearchPlaceholder" : "Product_SearchPlaceholder"];

            lblColCategory.Text = L.i[isSideMode ? "Product_ColMaxPerOrder" : "Common_Category"];
            cmbCategoryFilter.Visibility = isSideMode ? Visibility.Collapsed : Visibility.Visible;
        }


        /// <summary>
        /// Suppresses the row context menu in side mode, since its order-block action is rejected
        /// there anyway.
        /// </summary>
        private void onRowContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            if (isSideMode)
            {
                e.Handled = true;
            }
        }

        private void onUnloaded(object sender, RoutedEventArgs e)
        {
            _orderBlockTimer.Stop();
        }

        /// <summary>
        /// The minute of day is taken from local time, while the per-product check receives UTC.
        /// Within one minute, ticks after the first return early, so rows are re-evaluated roughly
        /// once a minute. Inactive items are never flagged as blocked.
        /// </summary>
        private void onOrderBlockTick(object sender, EventArgs e)
        {
            DateTime now = DateTime.UtcNow;
            int minute = OrderBlockTime.toMinuteOfDay(now.ToLocalTime());
            if (minute == _orderBlockMinute)
            {
                return;
            }
            _orderBlockMinute = minute;

            foreach (ProductItem item in _items)
            {
                item.isOrderBlockedNow = item.isActive && item.source.isOrderBlockedAt(now);
            }
        }

        /// <summary>
        /// Reloads each time a loaded panel becomes visible again, so switching back to this panel
        /// shows fresh data.
        /// </summary>
        private async void onIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (!IsVisible || !IsLoaded)
            {
                return;
            }

            await loadAsync();
        }

        public void reload()
        {
            loadAsync();
        }

        /// <summary>
        /// Reads four sources in sequence and only then replaces the panel state, so a failure at
        /// any read leaves the previous list, maps and filter untouched and only changes the status
        /// label. When the database is not ready, the list and all lookup maps are emptied instead
        /// and the status shows the waiting badge.
        /// </summary>
        private async Task loadAsync()
        {
            Window win = Window.GetWindow(this);

            List<Product> products;
            List<ProductCategory> categories;
            List<ProductUnit> units;
            Dictionary<string, long> remainMap;
            try
            {
                // The state is cleared rather than kept, so the panel never shows stale rows while
                // the database is unavailable.
                if (!Global.isDbReady)
                {
                    _all = new List<Product>();
                    _remainMap = new Dictionary<string, long>();
                    _categories = new List<ProductCategory>();
                    _categoryNames = new Dictionary<string, string>();
                    _unitNames = new Dictionary<string, string>();
                    refreshCategoryFilter(_categories);
                    applyFilter();

                    _updated = Updated.DbNotReady;
                    renderUpdated();
                    return;
                }

                products = await Product.getListSorted();
                categories = await ProductCategory.getListSorted();
                units = await ProductUnit.getListSorted();
                remainMap = await ProductService.getRemainMapAsync();
            }
            catch (Exception ex)
            {
                wLogger.log(ex, "[Product] Failed to load products.");
                if (win != null)
                {
                    Alert.info(win, L.i["Product_LoadFailed"]);
                }
                _updated = Updated.Failed;
                renderUpdated();
                return;
            }

            // Only this mode's items are kept for display, but the full product list is still
            // passed to sweepOnce below.
            _all = products.Where(i => i.isSide() == isSideMode).ToList();
            _remainMap = remainMap;
            _categories = categories;
            // Both maps are rebuilt from the fresh lists so that categoryText and unitName reflect
            // renames on the next render.
            _categoryNames = toNameMap(categories.Select(i => (i._id, i.name)));
            _unitNames = toNameMap(units.Select(i => (i._id, i.name)));

            // The category combo is refreshed before applyFilter, because applyFilter reads its
            // selected value.
            refreshCategoryFilter(categories);
            applyFilter();

            _updated = Updated.At;
            _updatedAt = DateTime.Now;
            renderUpdated();

            // The sweep runs only from the product-mode panel, and receives products of both modes
            // so side-item images are also treated as alive.
            if (!isSideMode)
            {
                sweepOnce(products);
            }
        }

        /// <summary>
        /// Picks the status label text from _updated; the time is formatted as HH:mm:ss with
        /// invariant culture.
        /// </summary>
        private void renderUpdated()
        {
            lblUpdated.Text = _updated switch
            {
                Updated.At => L.i.f("Common_UpdatedFormat", _updatedAt.ToString("HH:mm:ss", CultureInfo.InvariantCulture)),
                Updated.DbNotReady => L.i["Common_DbNotReadyBadge"],
                Updated.Failed => L.i["Product_UpdateFailed"],
                _ => "",
            };
        }

        /// <summary>
        /// Builds an id to name map, skipping null or empty ids; when an id repeats, the later
        /// entry overwrites the earlier one.
        /// </summary>
        private static Dictionary<string, string> toNameMap(IEnumerable<(string id, string name)> source)
        {
            Dictionary<string, string> map = new Dictionary<string, string>();
            foreach ((string id, string name) in source)
            {
                if (!string.IsNullOrEmpty(id))
                {
                    map[id] = name;
                }
            }
            return map;
        }

        /// <summary>
        /// Collects id to image revision for every product that has an image, and hands the map to
        /// ProductImageStore.sweep on a thread-pool task without awaiting it. _isSwept is set
        /// before the task starts, so an exception inside the sweep is not retried on later loads.
        /// </summary>
        private void sweepOnce(List<Product> products)
        {
            if (_isSwept || !Global.isDbReady)
            {
                return;
            }
            _isSwept = true;

            Dictionary<string, long> alive = new Dictionary<string, long>();
            foreach (Product product in products)
            {
                if (product.hasImage && !string.IsNullOrEmpty(product._id))
                {
                    alive[product._id] = product.imageRevision;
                }
            }

            Task.Run(() => ProductImageStore.sweep(alive));
        }

        /// <summary>
        /// Rebuilds the category combo with an "all categories" entry first (value null), then one
        /// entry per category in the given order.
        /// </summary>
        private void refreshCategoryFilter(List<ProductCategory> categories)
        {
            // The previously selected category id is captured before ItemsSource is replaced,
            // because replacing ItemsSource drops the selection.
            string keep = (cmbCategoryFilter.SelectedItem as NamedFilterItem)?.value;

            List<NamedFilterItem> items = new List<NamedFilterItem>
            {
                new NamedFilterItem { name = L.i["Common_AllCategories"], value = null }
            };
            foreach (ProductCategory category in categories)
            {
                items.Add(new NamedFilterItem { name = category.name, value = category._id });
            }

            _isFilling = true;
            cmbCategoryFilter.ItemsSource = items;
            // If the remembered id no longer exists, for example after its category was deleted,
            // the selection falls back to the "all" entry at index 0.
            cmbCategoryFilter.SelectedItem = items.FirstOrDefault(i => i.value == keep) ?? items[0];
            _isFilling = false;
        }

        private async void onRefreshClick(object sender, RoutedEventArgs e)
        {
            await loadAsync();
        }

        private void onFilterChanged(object sender, SelectionChangedEventArgs e)
        {
            // These three handlers ignore changes raised while the combo is being refilled or
            // before the panel has loaded, when the controls may be set up without data.
            if (_isFilling || !IsLoaded)
            {
                return;
            }
            applyFilter();
        }

        private void onIncludeInactiveChanged(object sender, RoutedEventArgs e)
        {
            if (_isFilling || !IsLoaded)
            {
                return;
            }
            applyFilter();
        }

        private void onSearchChanged(object sender, TextChangedEventArgs e)
        {
            if (_isFilling || !IsLoaded)
            {
                return;
            }
            applyFilter();
        }

        /// <summary>
        /// Re-applies every piece of mode-dependent text and rebuilds the category combo so the
        /// "all categories" entry picks up the current text, while keeping the selected category.
        /// </summary>
        public void applyLanguage()
        {
            applyModeTexts();
            refreshCategoryFilter(_categories);
            applyFilter();
            renderUpdated();
        }

        /// <summary>
        /// Computes the current criteria and renders the matching subset of _all. The category is
        /// ignored in side mode, where the combo is hidden. The keyword is trimmed and compared as
        /// a substring, case-insensitively in the current culture. For example, "cola " becomes
        /// "cola" and matches "Diet Cola".
        /// </summary>
        private void applyFilter()
        {
            string categoryId = isSideMode ? null : (cmbCategoryFilter.SelectedItem as NamedFilterItem)?.value;
            string keyword = txtSearch.Text.Trim();
            bool includeInactive = chkIncludeInactive.IsChecked == true;
            // With the checkbox unchecked, which is the initial state, the list counts as filtered
            // even with no category and no keyword, so reordering stays off until inactive items
            // are included.
            _isFiltered = !string.IsNullOrEmpty(categoryId) || keyword.Length > 0 || !includeInactive;



            _isOnlyInactiveHidden = string.IsNullOrEmpty(categoryId) && keyword.Length == 0 && !includeInactive;

            // A product must pass all three tests: active, or inactive items are included; in the
            // chosen category, when one is set; and its name contains the keyword, when one is
            // given.
            List<Product> filtered = _all.Where(i =>
                (includeInactive || i.getIsActive()) &&
                (string.IsNullOrEmpty(categoryId) || i.hasCategory(categoryId)) &&
                (keyword.Length == 0 || i.name.Contains(keyword, StringComparison.CurrentCultureIgnoreCase))).ToList();

            render(filtered);
        }

        /// <summary>
        /// Rebuilds the rows for the given products and then refreshes the count, the empty message
        /// and the hint text.
        /// </summary>
        private void render(List<Product> products)
        {
            // Filled by getThumbnail during this render and then swapped into _thumbnailCache, so
            // the cache holds only the images in use.
            Dictionary<string, BitmapImage> nextThumbnailCache = new Dictionary<string, BitmapImage>();


            // Drops selected ids that are not among the new rows; a null id is matched as "", the
            // same value toItem stores.
            _selectedIds.IntersectWith(products.Select(i => i._id ?? ""));

            // Old rows are unsubscribed before clearing, so stale items do not keep updating
            // _selectedIds.
            foreach (ProductItem old in _items)
            {
                old.PropertyChanged -= onItemChanged;
            }

            _items.Clear();
            foreach (Product product in products)
            {
                ProductItem item = toItem(product, nextThumbnailCache);
                item.PropertyChanged += onItemChanged;
                _items.Add(item);
            }
            _thumbnailCache = nextThumbnailCache;
            // Indexes change on every rebuild, so the shift-click anchor is reset.
            _lastClickedIndex = -1;

            renderCount();
            // The empty text depends on whether the mode has no items at all, or whether items
            // exist but the filter hides them all.
            lblEmpty.Text = isSideMode
                ? L.i[_all.Count == 0 ? "Product_SideEmpty" : "Product_SideEmptyFiltered"]
                : L.i[_all.Count == 0 ? "Product_Empty" : "Product_EmptyFiltered"];
            lblEmpty.Visibility = _items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // The filtered hint is shown only to users with product.edit permission.
            lblHint.Text = _isFiltered && Permission.has("product.edit")
                ? (_isOnlyInactiveHidden ? L.i["Product_HintInactiveHidden"] : L.i[isSideMode ? "Product_SideHintFiltered" : "Product_HintFiltered"])
                : L.i[isSideMode ? "Product_SideHint" : "Product_Hint"];
        }

        /// <summary>
        /// Shows the row count, or "visible of total" when filtered, for example 3 of 12. The
        /// selected count is appended only when something is selected, and the header checkbox is
        /// ticked only when there is at least one row and every row is checked.
        /// </summary>
        private void renderCount()
        {
            lblCount.Text = _isFiltered
                ? L.i.f("Product_CountFilteredFormat", _items.Count, _all.Count)
                : L.i.f("Product_CountFormat", _items.Count);

            if (_selectedIds.Count > 0)
            {
                lblCount.Text += " · " + L.i.f("Product_SelectedCountFormat", _selectedIds.Count);
            }

            checkAll.IsChecked = _items.Count > 0 && _items.All(i => i.isSelected);
        }

        /// <summary>
        /// Keeps _selectedIds in step with each row's isSelected, so bulk actions and later renders
        /// see the same selection.
        /// </summary>
        private void onItemChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != "isSelected" || !(sender is ProductItem item))
            {
                return;
            }

            if (item.isSelected)
            {
                _selectedIds.Add(item._id);
            }
            else
            {
                _selectedIds.Remove(item._id);
            }

            if (!_isBulkSelecting)
            {
                renderCount();
            }
        }

        /// <summary>
        /// Applies the header checkbox state to every visible row, then refreshes the count once.
        /// </summary>
        private void onAllSelectClick(object sender, RoutedEventArgs e)
        {
            bool value = checkAll.IsChecked == true;

            _isBulkSelecting = true;
            foreach (ProductItem item in _items)
            {
                item.isSelected = value;
            }
            _isBulkSelecting = false;

            _lastClickedIndex = -1;
            renderCount();
        }

        /// <summary>
        /// The checkbox has already toggled isSelected through its binding, so only the range logic
        /// is applied here.
        /// </summary>
        private void onItemCheckBoxClick(object sender, RoutedEventArgs e)
        {
            if (!(sender is CheckBox checkBox) || !(checkBox.DataContext is ProductItem item))
            {
                return;
            }

            applyClick(item);
        }

        /// <summary>
        /// A row click toggles the selection itself, then applies the same range logic as a
        /// checkbox click; marking the event handled keeps the click from reaching elements further
        /// along the route.
        /// </summary>
        private void onRowMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (!(sender is FrameworkElement row) || !(row.DataContext is ProductItem item))
            {
                return;
            }

            item.isSelected = !item.isSelected;
            applyClick(item);

            e.Handled = true;
        }


        /// <summary>
        /// With Shift held and a valid anchor, every row between the anchor and the clicked row,
        /// inclusive, takes the clicked row's new state. For example, anchor 2 and a shift-click on
        /// row 5 that selects it sets rows 2 to 5 selected. A shift-click does not move the anchor;
        /// a plain click does.
        /// </summary>
        private void applyClick(ProductItem item)
        {
            int index = _items.IndexOf(item);
            if (index < 0)
            {
                return;
            }

            if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0 && _lastClickedIndex >= 0 && _lastClickedIndex < _items.Count)
            {
                int from = Math.Min(_lastClickedIndex, index);
                int to = Math.Max(_lastClickedIndex, index);

                _isBulkSelecting = true;
                for (int i = from; i <= to; i++)
                {
                    _items[i].isSelected = item.isSelected;
                }
                _isBulkSelecting = false;
            }
            else
            {
                _lastClickedIndex = index;
            }

            renderCount();
        }

        /// <summary>
        /// Converts a product into a display row. Zero discount, cost and units-per-box values show
        /// as a dash. In side mode the category column shows the max-per-order value instead of
        /// categories. The selected state is restored from _selectedIds.
        /// </summary>
        private ProductItem toItem(Product product, Dictionary<string, BitmapImage> cache)
        {
            List<string> categoryNames = new List<string>();
            foreach (ProductCategoryRef category in product.categories)
            {
                if (!string.IsNullOrEmpty(category._categoryId) && _categoryNames.TryGetValue(category._categoryId, out string name))
                {
                    categoryNames.Add(name);
                }
            }

            string categoryText = isSideMode
                ? product.getMaxPerOrder().ToString(CultureInfo.InvariantCulture)
                : (categoryNames.Count == 0 ? "–" : string.Join(", ", categoryNames));

            // A unit id with no matching unit shows a dash instead of failing.
            string unitName = !string.IsNullOrEmpty(product._unitId) && _unitNames.TryGetValue(product._unitId, out string u) ? u : "–";

            bool isActive = product.getIsActive();
            string orderBlockText = product.getOrderBlockText();


            // A row is sold out only when it is active and its orderable quantity is zero or less;
            // a row can be order-blocked only in product mode and only when active. Reordering is
            // allowed only on an unfiltered list.
            return new ProductItem
            {
                _id = product._id ?? "",
                name = product.name,
                tooltipText = string.IsNullOrEmpty(product.description) ? product.name : product.name + "\n" + product.description,
                categoryText = categoryText,
                unitName = unitName,
                listPriceText = Money.format(product.listPrice),
                discountText = product.discount == 0 ? "–" : Money.format(product.discount),
                salePriceText = Money.format(product.getSalePrice()),
                costPriceText = product.costPrice == 0 ? "–" : Money.format(product.costPrice),
                unitsPerBoxText = product.unitsPerBox == 0 ? "–" : product.unitsPerBox.ToString(),
                stateText = L.i[isActive ? "Product_StateActive" : "Product_StateInactive"],
                isActive = isActive,
                isSelected = !string.IsNullOrEmpty(product._id) && _selectedIds.Contains(product._id),
                isSoldOut = isActive && ProductService.toOrderableQty(ProductService.getRemain(_remainMap, product._id)) <= 0,
                isOrderBlockedNow = !isSideMode && isActive && product.isOrderBlockedAt(DateTime.UtcNow),
                orderBlockTip = orderBlockText.Length == 0 ? "" : L.i.f("ProductLine_OrderBlockedFormat", orderBlockText),
                canReorder = !_isFiltered,
                thumbnail = getThumbnail(product, cache),
                source = product,
            };
        }

        /// <summary>
        /// Returns null for products without an image, with a revision of zero or less, or without
        /// an id. Otherwise the lookup checks this render's cache, then the previous render's
        /// cache, and only then loads from the image store. The key joins id and revision, for
        /// example "p1_3", so a new revision misses the cache and loads a fresh image.
        /// </summary>
        private BitmapImage getThumbnail(Product product, Dictionary<string, BitmapImage> nextCache)
        {
            if (!product.hasImage || product.imageRevision <= 0 || string.IsNullOrEmpty(product._id))
            {
                return null;
            }

            string key = $"{product._id}_{product.imageRevision}";

            if (nextCache.TryGetValue(key, out BitmapImage reused))
            {
                return reused;
            }
            if (!_thumbnailCache.TryGetValue(key, out BitmapImage cached))
            {
                cached = ProductImageStore.loadThumbnail(product._id, product.imageRevision, _thumbnailPixelWidth);
            }

            nextCache[key] = cached;
            return cached;
        }

        /// <summary>
        /// Passing null to openEditAsync opens the editor for a new item.
        /// </summary>
        private async void onAddClick(object sender, RoutedEventArgs e)
        {
            await openEditAsync(null);
        }

        private async void onEditClick(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button button) || !(button.Tag is ProductItem item))
            {
                return;
            }

            await openEditAsync(item.source);
        }

        /// <summary>
        /// Does nothing without edit permission or a host window. After the modal dialog closes,
        /// the list reloads only when the editor reports a save.
        /// </summary>
        private async Task openEditAsync(Product product)
        {
            if (!Permission.has("product.edit"))
            {
                return;
            }

            Window owner = Window.GetWindow(this);
            if (owner == null)
            {
                return;
            }

            if (!Global.isDbReady)
            {
                Alert.info(owner, L.i["Common_DbNotReadyShort"]);
                return;
            }

            ProductEditWindow window = new ProductEditWindow(product, isSideMode) { Owner = owner };
            window.ShowDialog();

            if (window.isSaved)
            {
                await loadAsync();
            }
        }


        /// <summary>
        /// Opens the order-block dialog for the row under the context menu, reloading afterwards
        /// only if the dialog reports a change.
        /// </summary>
        private async void onOrderBlockMenuClick(object sender, RoutedEventArgs e)
        {
            if (isSideMode || !Permission.has("product.edit"))
            {
                return;
            }

            Window owner = Window.GetWindow(this);
            if (owner == null)
            {
                return;
            }

            ProductItem item = getMenuTarget(sender);
            if (item == null)
            {
                return;
            }

            if (!Global.isDbReady)
            {
                Alert.info(owner, L.i["Common_DbNotReadyShort"]);
                return;
            }



            // If the clicked row is part of the selection, the dialog gets every visible selected
            // product; otherwise it gets just that row, and the selection is left as it is.
            List<Product> targets = item.isSelected
                ? _items.Where(i => i.isSelected).Select(i => i.source).ToList()
                : new List<Product> { item.source };

            ProductOrderBlockWindow window = new ProductOrderBlockWindow(targets) { Owner = owner };
            window.ShowDialog();

            if (window.isChanged)
            {
                await loadAsync();
            }
        }


        /// <summary>
        /// Finds the row item for a menu click, either from the element's own DataContext or, for a
        /// context menu item, from the element the menu was opened on; returns null when neither
        /// holds a ProductItem.
        /// </summary>
        private static ProductItem getMenuTarget(object sender)
        {
            if (!(sender is FrameworkElement element))
            {
                return null;
            }

            if (element.DataContext is ProductItem direct)
            {

                return direct;
            }

            if (element is MenuItem menuItem && menuItem.Parent is ContextMenu menu && menu.PlacementTarget is FrameworkElement target)
            {
                return target.DataContext as ProductItem;
            }

            return null;
        }

        /// <summary>
        /// Selection takes priority over the clicked button. With two or more checked rows, all of
        /// them are deleted together. With exactly one checked row, that row is deleted even if the
        /// button belongs to another row. With none checked, the button's row is deleted.
        /// </summary>
        private async void onDeleteClick(object sender, RoutedEventArgs e)
        {
            if (!Permission.has("product.delete"))
            {
                return;
            }

            Window win = Window.GetWindow(this);
            if (win == null)
            {
                return;
            }

            if (!(sender is Button button) || !(button.Tag is ProductItem item))
            {
                return;
            }

            if (!Global.isDbReady)
            {
                Alert.info(win, L.i["Common_DbNotReadyShort"]);
                return;
            }

            List<ProductItem> checkedTargets = _items.Where(i => i.isSelected).ToList();
            if (checkedTargets.Count > 1)
            {
                await deleteManyAsync(win, checkedTargets);
                return;
            }

            ProductItem target = checkedTargets.Count == 1 ? checkedTargets[0] : item;
            await deleteOneAsync(win, target);
        }

        /// <summary>
        /// Checks stock first and refuses to delete while any stock quantity is nonzero. It then
        /// counts linked references to choose the confirmation text, deletes the product after
        /// confirmation, and reloads.
        /// </summary>
        private async Task deleteOneAsync(Window win, ProductItem item)
        {
            ProductStock stock;
            try
            {
                stock = await ProductStock.getById(item._id);
            }
            catch (Exception ex)
            {
                wLogger.log(ex, $"[Product] Failed to read the stock before deleting. (_id={item._id})");
                Alert.info(win, L.i["Product_StockCheckFailed"]);
                return;
            }


            string title = L.i[isSideMode ? "Product_SideDeleteTitle" : "Product_DeleteTitle"];
            // A missing stock record counts as zero quantity, so deletion is allowed.
            long qty = stock?.getTotalQty() ?? 0;
            if (qty != 0)
            {
                Alert.info(win, L.i.f(isSideMode ? "Product_SideDeleteBlockedFormat" : "Product_DeleteBlockedFormat", item.name, qty), title);
                return;
            }


            // A failed reference count is logged and treated as zero, so the plain confirmation
            // text is shown.
            long refCount;
            try
            {
                refCount = isSideMode ? await Product.countBySide(item._id) : await Combo.countByProduct(item._id);
            }
            catch (Exception cex)
            {
                wLogger.log(cex, $"[Product] Failed to count references before deleting. (_id={item._id}, isSide={isSideMode})");
                refCount = 0;
            }

            string text = isSideMode
                ? (refCount > 0 ? L.i.f("Product_SideDeleteConfirmLinkedFormat", item.name, refCount) : L.i.f("Product_SideDeleteConfirmFormat", item.name))
                : (refCount > 0 ? L.i.f("Product_DeleteConfirmComboFormat", item.name, refCount) : L.i.f("Product_DeleteConfirmFormat", item.name));
            if (!Alert.confirm(win, text, title))
            {
                return;
            }

            // Stock is removed only when a stock record was found earlier.
            bool ok = await deleteCoreAsync(item, stock != null, refCount);
            if (!ok)
            {
                Alert.info(win, L.i["Product_DeleteFailed"]);
            }
            // The id is removed from the selection whether or not the delete succeeded, and the
            // reload shows what remains.
            _selectedIds.Remove(item._id);
            await loadAsync();
        }


        /// <summary>
        /// Reads all stock in one call and aborts the whole batch if any target still has stock,
        /// listing every blocked item with its quantity. Otherwise it gathers reference counts,
        /// asks once for confirmation, and deletes the targets one by one.
        /// </summary>
        private async Task deleteManyAsync(Window win, List<ProductItem> targets)
        {
            string title = L.i[isSideMode ? "Product_SideDeleteTitle" : "Product_DeleteTitle"];
            Dictionary<string, ProductStock> stocks;
            try
            {

                stocks = await ProductStock.getMapAll();
            }
            catch (Exception ex)
            {
                wLogger.log(ex, $"[Product] Failed to read the stock before deleting. (count={targets.Count})");
                Alert.info(win, L.i["Product_StockCheckFailed"]);
                return;
            }


            List<ProductItem> blocked = targets.Where(i => (stocks.GetValueOrDefault(i._id)?.getTotalQty() ?? 0) != 0).ToList();
            if (blocked.Count > 0)
            {
                string lines = string.Join("\n", blocked.Select(i => L.i.f("Product_DeleteBlockedLineFormat", i.name, stocks.GetValueOrDefault(i._id)?.getTotalQty() ?? 0)));
                Alert.info(win, L.i.f("Product_DeleteBlockedManyFormat", lines), title);
                return;
            }


            // A target whose count fails gets no entry here, so it is treated as zero both for the
            // linked note and when passed to deleteCoreAsync.
            Dictionary<string, long> refCounts = new Dictionary<string, long>();
            foreach (ProductItem target in targets)
            {
                try
                {
                    refCounts[target._id] = isSideMode ? await Product.countBySide(target._id) : await Combo.countByProduct(target._id);
                }
                catch (Exception cex)
                {
                    wLogger.log(cex, $"[Product] Failed to count references before deleting. (_id={target._id}, isSide={isSideMode})");
                }
            }


            // At most 10 names are listed; for 13 targets, 10 names appear followed by a line for
            // the remaining 3.
            List<string> lines2 = targets.Take(10).Select(i => "· " + i.name).ToList();
            if (targets.Count > 10)
            {
                lines2.Add(L.i.f("Product_DeleteManyMoreFormat", targets.Count - 10));
            }

            string text = L.i.f(isSideMode ? "Product_SideDeleteConfirmManyFormat" : "Product_DeleteConfirmManyFormat", targets.Count, string.Join("\n", lines2));
            if (refCounts.Values.Any(i => i > 0))
            {
                text += "\n\n" + L.i[isSideMode ? "Product_SideDeleteManyLinkedNote" : "Product_DeleteManyComboNote"];
            }

            if (!Alert.confirm(win, text, title))
            {
                return;
            }


            // A failed target does not stop the loop; failures are counted and reported together
            // once all targets have been tried.
            int failed = 0;
            foreach (ProductItem target in targets)
            {
                bool ok = await deleteCoreAsync(target, stocks.ContainsKey(target._id), refCounts.GetValueOrDefault(target._id));
                if (!ok)
                {
                    failed++;
                }
            }

            wLogger.log($"[Product] Deleted products in bulk. (count={targets.Count}, failed={failed}, isSide={isSideMode})");

            if (failed > 0)
            {
                Alert.info(win, L.i.f("Product_DeleteManyFailedFormat", failed), title);
            }

            // The selection is cleared after a bulk delete, including for targets that failed.
            _selectedIds.Clear();
            await loadAsync();
        }


        /// <summary>
        /// Deletes the product, removes it from side links or combos depending on the mode, removes
        /// its images and any stock record, then writes the logs. An exception at any step skips
        /// the remaining steps and returns false.
        /// </summary>
        private async Task<bool> deleteCoreAsync(ProductItem item, bool hasStockDoc, long refCount)
        {
            try
            {
                await Product.deleteOneById(item._id);

                if (isSideMode)
                {
                    await Product.removeSide(item._id);
                }
                else
                {
                    await Combo.removeProduct(item._id);
                }

                ProductImageStore.deleteAll(item._id);

                if (hasStockDoc)
                {
                    await ProductStock.deleteOneById(item._id);
                }

                SystemLog.write(
                    isSideMode ? SystemLogAction.ProductSideDeleted : SystemLogAction.ProductDeleted,
                    item.name);
                wLogger.log($"[Product] Deleted a product. (_id={item._id}, name={item.name}, isSide={isSideMode}, refs={refCount})");
                return true;
            }
            catch (Exception ex)
            {
                wLogger.log(ex, "[Product] Failed to delete a product. (_id=" + item._id + ")");
                return false;
            }
        }



        /// <summary>
        /// Moves the clicked row one place up; the task is not awaited, and moveAsync reports its
        /// own errors.
        /// </summary>
        private void onUpClick(object sender, RoutedEventArgs e)
        {
            moveAsync(sender, -1);
        }

        private void onDownClick(object sender, RoutedEventArgs e)
        {
            moveAsync(sender, 1);
        }

        /// <summary>
        /// Moves a row one position and saves the order of every visible row. Reordering is refused
        /// while any filter is active, because the saved order must cover every item of the mode
        /// and _items matches _all only when unfiltered.
        /// </summary>
        private async Task moveAsync(object sender, int delta)
        {
            if (!Permission.has("product.edit"))
            {
                return;
            }

            Window win = Window.GetWindow(this);

            if (!(sender is Button button) || !(button.Tag is ProductItem item))
            {
                return;
            }

            if (!Global.isDbReady)
            {
                return;
            }

            if (_isFiltered)
            {
                return;
            }

            // The row is found by reference, since rows are rebuilt on every render and the
            // button's Tag holds the current instance.
            int index = -1;
            for (int i = 0; i < _items.Count; i++)
            {
                if (ReferenceEquals(_items[i], item))
                {
                    index = i;
                    break;
                }
            }

            // Moves past either end of the list are ignored; for example, Up on row 0 gives next =
            // -1 and returns.
            int next = index + delta;
            if (index < 0 || next < 0 || next >= _items.Count)
            {
                return;
            }

            // The row is moved locally before saving so the change shows at once; the reload
            // afterwards restores the stored order if the save failed.
            _items.Move(index, next);

            try
            {
                await Product.updateSortOrders(_items.Select(i => i._id));
            }
            catch (Exception ex)
            {
                wLogger.log(ex, "[Product] Failed to update product order.");
                if (win != null)
                {
                    Alert.info(win, L.i["Product_OrderSaveFailed"]);
                }
            }

            await loadAsync();
        }
    }
}
