using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Lanrenor;
using BelvoVex.Models;
using BelvoVex.Utils;
using BelvoVex.Windows.ProductOrder;
using norveRio;

namespace BelvoVex.Controls
{
    /// <summary>Reusable picker/editor of a product-order line list (the products list with stock indicators, the grouped lines, quantity ±/remove, live total). A host subscribes to <see cref="changed"/>.</summary>
    public partial class ProductLinePicker : UserControl
    {
        #region Fields
        private bool _isStockLimited;
        private bool _isSideEnabled;
        private List<OrderPickItem> _allProducts = new List<OrderPickItem>();
        private readonly ObservableCollection<OrderEditLine> _lines = new ObservableCollection<OrderEditLine>();
        /// <summary>
        /// Filled only by enableStockLimit. Its amounts are added back to each product's remaining
        /// stock, so the edited order does not compete with itself.
        /// </summary>
        private Dictionary<string, long> _ownQty = new Dictionary<string, long>(); // quantity the edited order already has, per product
        private Dictionary<string, long> _remainMap = new Dictionary<string, long>();
        private HashSet<string> _blockedIds = new HashSet<string>();                // items order-blocked right now
        /// <summary>
        /// Filled by loadAsync only while sides are enabled, and holds only products that have at
        /// least one side.
        /// </summary>
        private Dictionary<string, List<Product>> _sidesByProduct = new Dictionary<string, List<Product>>();
        private Dictionary<string, string> _unitNames = new Dictionary<string, string>();
        #endregion

        #region Properties
        /// <summary>A load failure notice for a host (empty when the load succeeded).</summary>
        public string message { get; private set; } = "";
        /// <summary>Fires on every line change (add/remove/quantity ± and the side choice).</summary>
        public event Action changed;
        /// <summary>User-facing warnings (e.g. a stock-limit notice) for the host to display.</summary>
        public event Action<string> warned;
        public string listTitle { get => lblListTitle.Text; set => lblListTitle.Text = value; }
        /// <summary>The label over the summed amount.</summary>
        public string totalCaption { get => lblTotalCaption.Text; set => lblTotalCaption.Text = value; }
        /// <summary>The current list sum — the sum of each line's subtotal.</summary>
        public long total {
            get {
                long sum = 0;
                foreach (OrderEditLine line in _lines) sum += line.getSubtotal();
                return sum;
            }
        }
        /// <summary>Top-level lines in the list (a side line not counted).</summary>
        public int lineCount => _lines.Count;
        #endregion

        public ProductLinePicker()
        {
            InitializeComponent();
            lineItems.ItemsSource = _lines;
            // Sets the initial 0 total and shows the empty-list label before any line exists.
            updateTotal();
        }

        #region Methods

        /// <summary>Turns on the stock limitation — quantities then respect each product's remaining stock plus the quantity <paramref name="ownLines"/> (the lines of the order being edited) already hold. Call it right after construction, before loadAsync.</summary>
        public void enableStockLimit(IEnumerable<ProductOrderLine> ownLines = null)
        {
            _isStockLimited = true;
            _ownQty = ProductService.sumByProduct(ownLines);
        }
        /// <summary>Turns on the side-choice flow — products that have sides then get a side button on their line. Call it right after construction, before loadAsync.</summary>
        public void enableSides() => _isSideEnabled = true;

        /// <summary>Quantity the edited order already owns of an item (0 when none).</summary>
        private long getOwned(string _productId) => !string.IsNullOrEmpty(_productId) && _ownQty.TryGetValue(_productId, out long owned) ? owned : 0;
        /// <summary>Stock capacity of an item ignoring an order block — the remaining budget with the edited order's own quantity added back, never below that own quantity.</summary>
        private long getStockAllowed(string _productId)
        {
            long owned = getOwned(_productId);
            // A negative remain (oversold) cannot push the capacity below what the edited order
            // already holds. For example, owned 3 and remain -2 gives 3 rather than 1, and owned 3
            // and remain 4 gives 7.
            return Math.Max(owned, ProductService.getRemain(_remainMap, _productId) + owned);
        }
        /// <summary>Is the item order-blocked right now (only while the stock limit is on)?</summary>
        private bool isBlocked(string _productId) => _isStockLimited && !string.IsNullOrEmpty(_productId) && _blockedIds.Contains(_productId);
        /// <summary>The quantity this order can reach for an item: while blocked only the already-owned quantity, otherwise the stock capacity.</summary>
        private long getAllowed(string _productId) => isBlocked(_productId) ? getOwned(_productId) : getStockAllowed(_productId);
        /// <summary>Allowed quantity per product line clamped to 0..99 — 99 when no limit applies.</summary>
        private int getCap(string _productId)
        {
            // Without the stock limit, or for a line with no product id, only the fixed 99 ceiling
            // applies.
            if (!_isStockLimited || string.IsNullOrEmpty(_productId))
                return 99;
            // Negative capacities become 0 and the per-line ceiling stays at 99 even when stock
            // allows more.
            return (int)Math.Clamp(getAllowed(_productId), 0, 99);
        }

        /// <summary>The quantity of an item the list needs — the lines selling it directly plus every side use (per unit × line quantity), skipping <paramref name="except"/>.</summary>
        private long getPickedQty(string _productId, OrderEditLine except = null)
        {
            if (string.IsNullOrEmpty(_productId))
                return 0;
            long qty = 0;
            foreach (OrderEditLine line in _lines)
            {
                // This is a reference comparison, so only that exact line instance is skipped.
                if (line == except)
                    continue;
                if (line._productId == _productId)
                    qty += line.quantity;
                foreach (OrderSideChoice side in line.sides)
                    if (side._sideId == _productId)
                        qty += (long)side.perUnit * line.quantity;
            }
            return qty;
        }
        /// <summary>Finds the first item among <paramref name="_productId"/> and the picked <paramref name="sides"/> whose total required quantity would grow beyond its allowed — null when none (or no limit applies).</summary>
        private string findOverCap(OrderEditLine line, string _productId, int quantity, IReadOnlyList<OrderSideChoice> sides)
        {
            if (!_isStockLimited)
                return null;
            // The main product is checked first, then the sides in their list order. The first
            // item over its limit is the one reported.
            if (over(_productId, quantity))
                return _productId;
            foreach (OrderSideChoice side in sides)
                if (over(side._sideId, (long)side.perUnit * quantity))
                    return side._sideId;
            bool over(string id, long add)
            {
                if (string.IsNullOrEmpty(id))
                    return false;
                // This count includes the edited line, so it is the item's current total before
                // the change.
                long others = getPickedQty(id);
                // The proposed total: every other line's need plus add, where add is the line's
                // whole new quantity and not the step. With a null line nothing is skipped, which
                // suits a line not yet in the list.
                long total = getPickedQty(id, line) + add;
                // Only growth is refused: when the new total does not exceed the current one, the
                // change passes even if the item is already over its allowed quantity. For
                // example, with allowed 5 and 7 already picked from a loaded order, keeping 7
                // passes and raising it to 8 is refused.
                return total > others && total > getAllowed(id);
            }
            return null;
        }
        /// <summary>Warns that an item cannot be added any further (the main product itself, or the side that is over) — the order-block text while the item is blocked, the stock-limit text otherwise.</summary>
        private void warnOver(string _productId, string mainProductId)
        {
            if (_productId == mainProductId)
            {
                warnCap(_productId);
                return;
            }
            string sideName = findSideName(_productId) ?? "";
            // A negative allowed quantity is shown as 0.
            warned?.Invoke(isBlocked(_productId) ? L.i["ProductLine_OrderBlockLimit"] : L.i.f("ProductLine_SideStockLimitFormat", sideName, Math.Max(0, getAllowed(_productId)).ToString(CultureInfo.InvariantCulture)));
        }
        /// <summary>The display name of an item among the known side catalog and the picked side lines — null when unknown.</summary>
        private string findSideName(string _sideId)
        {
            foreach (List<Product> list in _sidesByProduct.Values)
            {
                // Catalog names are searched first, so a side still in the catalog shows its
                // current catalog name over the name stored on a picked line.
                Product side = list.FirstOrDefault(i => i._id == _sideId);
                if (side != null)
                    return side.name;
            }
            foreach (OrderEditLine line in _lines)
            {
                OrderSideChoice side = line.sides.FirstOrDefault(i => i._sideId == _sideId);
                if (side != null)
                    return side.name;
            }
            return null;
        }
        /// <summary>Warns that an item cannot be increased — the order-block text while blocked, the max-quantity text when its cap is 99, the stock-limit text otherwise.</summary>
        private void warnCap(string _productId)
        {
            if (isBlocked(_productId))
            {
                warned?.Invoke(L.i["ProductLine_OrderBlockLimit"]);
                return;
            }
            // A cap of 99 means stock is not the limiting factor, so the max-quantity text
            // applies.
            warned?.Invoke(getCap(_productId) >= 99
                ? L.i.f("ProductLine_MaxQuantityFormat", 99)
                : L.i.f("ProductLine_StockLimitFormat", Math.Max(0, getAllowed(_productId)).ToString(CultureInfo.InvariantCulture)));
        }
        /// <summary>The warning text for one short item — the shortage text while it still has stock, the sold-out text at zero, the order-block text while it is blocked.</summary>
        public static string buildShortageText(ProductService.StockShortage shortage)
        {
            // The block check comes first, so a blocked item gets the block text even when it is
            // also sold out.
            if (!shortage.isOrderBlocked)
                return shortage.remain > 0
                    ? L.i.f("ProductLine_ShortageFormat", shortage.name, shortage.remain.ToString(CultureInfo.InvariantCulture))
                    : L.i.f("ProductLine_ShortageSoldOutFormat", shortage.name);
            return L.i.f("ProductLine_ShortageOrderBlockedFormat", shortage.name, shortage.rangesText);
        }

        /// <summary>Fetches the product list (and, with the stock limit, the remaining stock and the blocked items) to fill the picker; a failed fetch sets <see cref="message"/> and leaves the picker empty.</summary>
        public async System.Threading.Tasks.Task loadAsync()
        {
            message = "";
            List<OrderPickItem> products = new List<OrderPickItem>();
            try
            {
                ProductService.ProductList list = await ProductService.getListAsync();
                // A null list leaves the picker with no products and the failure notice in
                // message.
                if (list == null)
                {
                    message = L.i["ProductLine_LoadFailed"];
                    _allProducts = products;
                    applyFilter();
                    return;
                }
                if (_isStockLimited)
                {
                    // The remaining-stock map is fetched only with the stock limit on; otherwise
                    // it stays empty and is never read through getCap.
                    _remainMap = await ProductService.getRemainMapAsync();
                    // One timestamp for the whole list, so every item's block state is judged at
                    // the same instant.
                    DateTime nowUtc = DateTime.UtcNow;                        // items order-blocked right now
                    _blockedIds = list.products.Where(i => !string.IsNullOrEmpty(i._id) && i.isOrderBlockedAt(nowUtc)).Select(i => i._id).ToHashSet();
                }
                Dictionary<string, string> unitNames = new Dictionary<string, string>(list.units.Count);
                foreach (ProductUnit unit in list.units)
                    if (!string.IsNullOrEmpty(unit._id))
                        unitNames[unit._id] = unit.name;
                _unitNames = unitNames;
                Dictionary<string, List<Product>> sidesByProduct = new Dictionary<string, List<Product>>();
                if (_isSideEnabled)
                    foreach (Product product in list.products)
                        if (!string.IsNullOrEmpty(product._id))
                        {
                            List<Product> sides = list.getSidesOf(product);
                            if (sides.Count > 0)
                                sidesByProduct[product._id] = sides;
                        }
                _sidesByProduct = sidesByProduct;
                foreach (Product product in list.products)
                {
                    string unitName = !string.IsNullOrEmpty(product._unitId) && unitNames.TryGetValue(product._unitId, out string n) ? n : "";
                    // Sold-out is judged on stock alone, ignoring any order block.
                    bool soldOut = _isStockLimited && !string.IsNullOrEmpty(product._id) && getStockAllowed(product._id) <= 0;
                    // A sold-out item is never also marked blocked, so the sold-out state takes
                    // precedence in the strip.
                    bool blockedNow = !soldOut && isBlocked(product._id);
                    products.Add(new OrderPickItem
                    {
                        source = product,
                        name = product.name,
                        unitName = unitName.Length > 0 ? unitName : null,
                        unitText = unitName.Length > 0 ? L.i.f("ProductLine_UnitFormat", unitName) : "",
                        priceText = Money.format(product.getSalePrice()) + " ₫",
                        isSoldOut = soldOut,
                        isBlockedNow = blockedNow,
                        // a blocked item the edited order does not already hold can no longer be added
                        isOrderBlocked = blockedNow && getCap(product._id) <= 0,
                        stockText = _isStockLimited && !soldOut && !blockedNow ? L.i.f("ProductLine_RemainFormat", getAllowed(product._id).ToString(CultureInfo.InvariantCulture)) : "",
                        blockText = blockedNow ? L.i.f("ProductLine_OrderBlockedFormat", product.getOrderBlockText()) : "",
                        sides = !string.IsNullOrEmpty(product._id) && sidesByProduct.TryGetValue(product._id, out List<Product> sides) ? sides : new List<Product>()
                    });
                }
            }
            catch (Exception error)
            {
                wLogger.log(error, "[Order] Failed to load products for a line picker.");
                message = L.i["ProductLine_LoadFailed"];
                products.Clear();
            }
            // Reached after both success and the caught failure, so the strip always shows the
            // result of this load, or empty after an error.
            _allProducts = products;
            applyFilter();
            // Lines set by setLines before this load got their side buttons from the catalog that
            // was loaded at that time.
            refreshSideButtons();
        }
        /// <summary>Reflects the catalog's side rule onto the existing lines (otherwise lines set before the load would keep a stale button state).</summary>
        private void refreshSideButtons()
        {
            foreach (OrderEditLine line in _lines)
                line.canPickSides = _isSideEnabled && !string.IsNullOrEmpty(line._productId) && _sidesByProduct.ContainsKey(line._productId);
        }

        // -------------------------------------------------- product strips

        private void onSearchChanged(object sender, TextChangedEventArgs e) => applyFilter();

        private void applyFilter()
        {
            string keyword = txtSearch.Text.Trim();
            // An empty keyword shows the full list itself, not a copy.
            List<OrderPickItem> filtered = keyword.Length == 0
                ? _allProducts
                : _allProducts.Where(i => i.name.Contains(keyword, StringComparison.OrdinalIgnoreCase)).ToList();
            productItems.ItemsSource = filtered;
            lblProductEmpty.Visibility = filtered.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        #endregion

        #region Lines (view model ↔ wire)

        /// <summary>Replaces the line list with an existing order's lines — a main line followed by its side lines (consecutive lines whose sideOf is the preceding main line's index) becomes one editable line with its sides; anything else becomes its own line without a side.</summary>
        public void setLines(IEnumerable<ProductOrderLine> lines)
        {
            _lines.Clear();
            List<ProductOrderLine> source = lines.ToList();
            OrderEditLine current = null;
            int mainIndex = -1;
            List<OrderSideChoice> currentSides = null;
            void flush()
            {
                // Sides are assigned only when at least one was collected, so a line without sides
                // keeps the sides value OrderEditLine starts with.
                if (current != null && currentSides != null && currentSides.Count > 0)
                    current.sides = currentSides;
            }
            for (int i = 0; i < source.Count; i++)
            {
                ProductOrderLine line = source[i];
                // A side line joins the preceding main line only when its sideOf points at that
                // main line's source index and its quantity divides evenly by the main quantity.
                // The positive-quantity checks keep the division below from seeing a zero. For
                // example, main 2 with side 6 gives perUnit 3, while main 2 with side 5 becomes
                // its own line.
                if (line.isSide() && current != null && line.sideOf == mainIndex && current.quantity > 0 && line.quantity > 0 && line.quantity % current.quantity == 0)
                {
                    currentSides.Add(new OrderSideChoice // per-unit quantity = the committed line quantity / the main line quantity
                    {
                        _sideId = line._productId ?? "",
                        name = line.name,
                        unitName = line.unitName,
                        unitPrice = line.unitPrice,
                        perUnit = line.quantity / current.quantity
                    });
                    continue;
                }
                if (line.isSide())
                    wLogger.log($"[Order] Found a side line without its main line. (name={line.name}, sideOf={line.sideOf}, index={i})");
                // The previous main line has to receive its collected sides before current is
                // replaced.
                flush();
                current = new OrderEditLine
                {
                    _productId = line._productId,
                    name = line.name,
                    unitName = line.unitName,
                    unitPrice = line.unitPrice,
                    quantity = line.quantity
                };
                // This is the source index, which matches sideOf because buildLines numbers sideOf
                // by position in the same flat list.
                mainIndex = i;
                currentSides = new List<OrderSideChoice>();
                _lines.Add(current);
            }
            // The last main line has no following main line to flush it, so it is flushed here.
            flush();
            refreshSideButtons();
            updateTotal();
        }

        /// <summary>Builds the wire lines for the current list — a main line then its side lines (quantity = side per-unit × line quantity, sides with a zero per-unit left out).</summary>
        public List<ProductOrderLine> buildLines()
        {
            List<ProductOrderLine> lines = new List<ProductOrderLine>();
            foreach (OrderEditLine line in _lines)
            {
                // This index counts the side lines already emitted, so the second main line after
                // a main line with two sides gets index 3. setLines reads sideOf against this same
                // numbering.
                int mainIndex = lines.Count;
                lines.Add(new ProductOrderLine
                {
                    _productId = line._productId,
                    name = line.name,
                    unitName = line.unitName,
                    unitPrice = line.unitPrice,
                    quantity = line.quantity
                });
                foreach (OrderSideChoice side in line.sides)
                    if (side.perUnit > 0)
                        lines.Add(new ProductOrderLine
                        {
                            _productId = side._sideId,
                            name = side.name,
                            unitName = side.unitName,
                            unitPrice = side.unitPrice,
                            quantity = side.perUnit * line.quantity,
                            sideOf = mainIndex
                        });
            }
            return lines;
        }
        #endregion

        #region Events

        /// <summary>Adds the product as a new line or merges it into an existing one with the same product and side set — with sides enabled it first opens the side selection (cancel adds nothing).</summary>
        private void onAddClick(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button button && button.Tag is OrderPickItem pick))
                return;
            // Checks one more of the product alone before the side dialog opens, so the dialog
            // never appears for an item that cannot be added at all. The sides are checked later
            // in addOrMerge.
            if (findOverCap(null, pick.source._id, 1, Array.Empty<OrderSideChoice>()) != null)
            {
                warnCap(pick.source._id);
                return;
            }
            List<OrderSideChoice> sides = new List<OrderSideChoice>();
            if (_isSideEnabled && pick.sides.Count > 0)
            {
                List<OrderSideChoice> picked = openSideSelect(pick.source._id, pick.source.name, pick.source.getSalePrice(), null, 1, new List<OrderSideChoice>());
                if (picked == null)
                    return; // cancelled — the item is not added at all
                sides = picked;
            }
            addOrMerge(pick, sides);
        }

        /// <summary>Puts the product with the given side choice into the list as merge / new line (the <see cref="onAddClick"/> flow).</summary>
        private void addOrMerge(OrderPickItem pick, List<OrderSideChoice> sides)
        {
            string key = OrderEditLine.buildSideKey(sides);
            // Lines merge only when both the product and the side set match, so the same product
            // can appear on several lines with different sides.
            OrderEditLine exist = _lines.FirstOrDefault(i => i._productId == pick.source._id && i.sideKey == key);
            if (exist != null)
            {
                // The 99 ceiling is checked before stock, so a full line shows the max-quantity
                // text and not a stock text.
                if (exist.quantity >= 99)
                {
                    warned?.Invoke(L.i.f("ProductLine_MaxQuantityFormat", 99));
                    return;
                }
                string blocked = findOverCap(exist, exist._productId, exist.quantity + 1, exist.sides);
                if (blocked != null)
                {
                    warnOver(blocked, exist._productId);
                    return;
                }
                exist.quantity++;
                updateTotal();
                return;
            }
            // The 20-line limit applies only to new lines. Merging into an existing line is still
            // possible at 20.
            if (_lines.Count >= 20)
            {
                warned?.Invoke(L.i.f("ProductLine_MaxLinesFormat", 20));
                return;
            }
            // With a null line every existing line's need is counted, including other lines that
            // use the same sides.
            string limited = findOverCap(null, pick.source._id, 1, sides);
            if (limited != null)
            {
                warnOver(limited, pick.source._id);
                return;
            }
            OrderEditLine line = new OrderEditLine
            {
                _productId = pick.source._id,
                name = pick.source.name,
                unitName = pick.unitName,
                unitPrice = pick.source.getSalePrice(),
                quantity = 1
            };
            if (sides.Count > 0)
                line.sides = sides;
            line.canPickSides = _isSideEnabled && pick.sides.Count > 0;
            _lines.Add(line);
            updateTotal();
        }

        private void onIncreaseClick(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button button && button.Tag is OrderEditLine line))
                return;
            if (line.quantity >= 99)
            {
                warned?.Invoke(L.i.f("ProductLine_MaxQuantityFormat", 99));
                return;
            }
            string blocked = findOverCap(line, line._productId, line.quantity + 1, line.sides);
            if (blocked != null)
            {
                warnOver(blocked, line._productId);
                return;
            }
            line.quantity++;
            updateTotal();
        }

        /// <summary>Opens the side selection for the line; an unchanged set does nothing, and a new set equal to another line of the same product merges into it (removing <paramref name="line"/>) when the combined quantity stays within 99. No line's quantity changes otherwise.</summary>
        private void onSidesClick(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button button && button.Tag is OrderEditLine line))
                return;
            List<OrderSideChoice> picked = openSideSelect(line._productId, line.name, line.unitPrice, line, line.quantity, line.sides);
            if (picked == null)
                return;
            string key = OrderEditLine.buildSideKey(picked);
            if (key == line.sideKey)
                return;
            OrderEditLine other = _lines.FirstOrDefault(i => i != line && i._productId == line._productId && i.sideKey == key);
            // Merging happens only when the combined quantity stays within 99. Otherwise the line
            // keeps its quantity and takes the new sides, so two lines can end up with the same
            // product and side set.
            if (other != null && other.quantity + line.quantity <= 99)
            {
                other.quantity += line.quantity;
                _lines.Remove(line);
            }
            else
            {
                line.sides = picked;
            }
            updateTotal();
        }

        /// <summary>Opens the side selection for one product — the catalog sides plus the already-picked ones no longer in the catalog, each row's quantity limited with regard to <paramref name="line"/> being edited. Returns the dialog's result (null when cancelled).</summary>
        private List<OrderSideChoice> openSideSelect(string _productId, string productName, long productPrice, OrderEditLine line, int quantity, IReadOnlyList<OrderSideChoice> current)
        {
            List<Product> catalogSides = !string.IsNullOrEmpty(_productId) && _sidesByProduct.TryGetValue(_productId, out List<Product> list) ? list : new List<Product>();
            // ToDictionary throws on a repeated key, so current must not hold the same side id
            // twice.
            Dictionary<string, OrderSideChoice> byId = current.ToDictionary(i => i._sideId, StringComparer.Ordinal);
            List<SideSelectOption> options = new List<SideSelectOption>();
            foreach (Product side in catalogSides)
            {
                byId.TryGetValue(side._id, out OrderSideChoice picked);
                options.Add(buildOption(side._id, side.name, getUnitName(side), side.getSalePrice(), side.getMaxPerOrder(), picked?.perUnit ?? 0, line, quantity));
            }
            foreach (OrderSideChoice picked in current)
                if (!catalogSides.Any(i => i._id == picked._sideId)) // no longer in the catalog — kept with its picked quantity as the max
                {
                    SideSelectOption option = buildOption(picked._sideId, picked.name, picked.unitName, picked.unitPrice, picked.perUnit, picked.perUnit, line, quantity);
                    option.maxPerUnit = picked.perUnit;
                    options.Add(option);
                }
            Window owner = Window.GetWindow(this);
            ProductSideSelectWindow window = new ProductSideSelectWindow(productName, productPrice, options){ Owner = owner };
            window.ShowDialog();
            return window.result;
        }

        /// <summary>One side selection row — with the stock limit the per-unit max is the remaining quantity (after the other lines' needs) divided by the line quantity, capped by the side's own max per order; the already-picked per-unit is always allowed.</summary>
        private SideSelectOption buildOption(string _sideId, string name, string unitName, long unitPrice, int maxPerOrder, int picked, OrderEditLine line, int quantity)
        {
            int perUnit = maxPerOrder;
            string remainText = "";
            if (_isStockLimited)
            {
                // what is left for the edited line after every other line's need of the item
                long remain = getAllowed(_sideId) - getPickedQty(_sideId, line);
                // A non-positive line quantity yields 0 instead of dividing by zero. A negative
                // remain clamps to 0. For example, remain 7 with quantity 2 allows 3 per unit.
                int limited = quantity <= 0 ? 0 : (int)Math.Clamp(remain / quantity, 0, 99);
                perUnit = Math.Min(maxPerOrder, limited);
                remainText = L.i.f("ProductLine_RemainFormat", Math.Max(0, remain).ToString(CultureInfo.InvariantCulture));
            }
            // The per-unit quantity already picked stays selectable even when stock or the side's
            // own max is now lower.
            perUnit = Math.Max(perUnit, picked);
            return new SideSelectOption
            {
                _sideId = _sideId,
                name = name,
                unitName = unitName,
                unitPrice = unitPrice,
                maxPerOrder = maxPerOrder,
                maxPerUnit = perUnit,
                remainText = remainText,
                isBlocked = isBlocked(_sideId),
                perUnit = picked
            };
        }

        /// <summary>The unit display name of a catalog product — null when the unit is unknown.</summary>
        private string getUnitName(Product product) => !string.IsNullOrEmpty(product._unitId) && _unitNames.TryGetValue(product._unitId, out string name) ? name : null;

        private void onDecreaseClick(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button button && button.Tag is OrderEditLine line))
                return;
            // Decreasing from 1 removes the line rather than leaving a zero-quantity line.
            if (line.quantity <= 1)
                _lines.Remove(line);
            else
                line.quantity--;
            updateTotal();
        }

        private void onRemoveClick(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button button && button.Tag is OrderEditLine line))
                return;
            _lines.Remove(line);
            updateTotal();
        }
        #endregion

        #region Helper Methods

        private void updateTotal()
        {
            lblTotal.Text = Money.format(total) + " ₫";
            lblLineEmpty.Visibility = _lines.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // Fires after every line change and also from the constructor, where nothing is
            // subscribed yet.
            changed?.Invoke();
        }
        #endregion
    }
}
