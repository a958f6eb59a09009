using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using norveRio;
using Lanrenor;
using BelvoVex.Controls;
using BelvoVex.Models;
using BelvoVex.Utils;

namespace BelvoVex.Windows.ProductManagement;

/// <summary>
/// All products on one screen — a spreadsheet page. A flat table of active
/// products showing today: the last count + movements = the current count.
/// Adjustments — set the display count, receive a piece or a box, return what
/// changed hands, stocktake — are made by button right beside the row they
/// touch, each opening the single InventoryAdjustWindow for that kind.
/// </summary>
public partial class InventoryGridPanel : UserControl
{
    private const int _pageSize = 30;

    private List<Product> _all = [];
    private List<ProductCategory> _categories = [];
    private Dictionary<string, string> _categoryNames = new();
    private Dictionary<string, ProductStock> _stocks = new();
    private Dictionary<string, long> _todayDeltas = new();
    private List<Product> _filtered = [];

    private Updated _updated = Updated.None;
    private DateTime _updatedAt;

    // Set while the filter combos are being (re)filled so it does not trigger a reload.
    private bool _isFilling;

    private bool _isFiltered;
    private bool _isLoadedOnce;
    private int _page;

    public InventoryGridPanel()
    {
        InitializeComponent();
        // This can raise the checkbox change event. The handler ignores it because _isLoadedOnce
        // is still false.
        chkIncludeInactive.IsChecked = false;

        // Loaded only once the user actually sees the screen.
        IsVisibleChanged += onIsVisibleChanged;
    }

    private async void onIsVisibleChanged(object sender,
        DependencyPropertyChangedEventArgs e)
    {
        // Runs every time the panel becomes visible, so returning to the screen always reloads.
        if (!IsVisible) return;

        // Set before the await so that filter changes made while the load is running are applied.
        _isLoadedOnce = true;
        await loadAsync();
    }

    /// <summary>Requests a refresh from outside after the data has changed.</summary>
    public void reload()
    {
        _ = loadAsync();
    }

    private async Task loadAsync()
    {
        Window? win = Window.GetWindow(this);

        // Without a valid database the page is just empty: no reads, no alert spam.
        if (!Global.isDbReady)
        {
            // The fields are cleared so that data from an earlier, working connection is not shown
            // as current.
            _all = [];
            _categories = [];
            _categoryNames = new Dictionary<string, string>();
            _stocks = new Dictionary<string, ProductStock>();
            _todayDeltas = new Dictionary<string, long>();

            refreshCategoryFilter(_categories);
            applyFilter(resetPage: true);
            lblEmpty.Text = L.i["Common_DbNotReadyShort"];
            _updated = Updated.DbNotReady;
            renderUpdated();

            return;
        }

        try
        {
            // All four reads finish before any field is assigned. A failure part-way through
            // therefore leaves the previous data whole rather than mixing old and new.
            List<Product> products = await Product.getListSorted();
            List<ProductCategory> categories = await ProductCategory.getListSorted();
            Dictionary<string, ProductStock> stocks = await ProductStock.getMapAll();
            Dictionary<string, long> deltas = await InventoryService.getTodayDeltaMapAsync();

            // OrderBy is stable, so side products move to the end while every group keeps the
            // order that getListSorted returned.
            _all = products.OrderBy(i => i.isSide()).ToList();
            _categories = categories;
            _categoryNames = toNameMap(categories.Select(i => (i._id, i.name)));
            _stocks = stocks;
            _todayDeltas = deltas;
        }
        catch (Exception ex)
        {
            wLogger.log(ex, "[Inventory] Failed to load the stock list.");
            // Caused by the operation, not a programming defect — handle it here
            // rather than letting it reach the app-wide handler.
            if (win != null) Alert.info(win, L.i["Inventory_LoadFailed"]);

            // Only the badge changes on failure. The rows and totals from the last successful load
            // stay on screen.
            _updated = Updated.Failed;
            renderUpdated();
            return;
        }

        refreshCategoryFilter(_categories);
        // A refresh keeps the user's page and scroll position. The clamp in renderPage handles a
        // list that got shorter.
        applyFilter(resetPage: false);
        refreshSummary();

        _updated = Updated.At;
        _updatedAt = DateTime.Now;
        renderUpdated();
    }

    private void renderUpdated()
    {
        lblUpdated.Text = _updated switch
        {
            Updated.At => L.i.f("Common_UpdatedFormat",
                _updatedAt.ToString("HH:mm:ss", CultureInfo.InvariantCulture)),
            Updated.DbNotReady => L.i["Common_DbNotReadyBadge"],
            Updated.Failed => L.i["Inventory_UpdateFailed"],
            _ => ""
        };
    }

    private static Dictionary<string, string> toNameMap(IEnumerable<(string _id, string name)> source)
    {
        Dictionary<string, string> map = new();

        // Empty ids are dropped, so a reference without a category id never resolves to a name.
        foreach ((string _id, string name) in source)
            if (!string.IsNullOrEmpty(_id)) map[_id] = name;

        return map;
    }

    /// <summary>Recomputes the summary up top. Uses the full set, not the
    /// current filter — stock value is a whole-shop figure, so a filtered view
    /// would mislead here.</summary>
    private void refreshSummary()
    {
        long value = 0;
        int noCostCount = 0;

        foreach (Product product in _all)
        {
            long qty = getStock(product._id).getTotalQty();

            // No cost price means nothing to sum. Flag those products instead
            // of silently counting them as free stock.
            if (product.costPrice <= 0)
            {
                // Only products that actually hold stock are flagged. A cost-less product with
                // zero quantity affects nothing.
                if (qty > 0) noCostCount++;
                continue;
            }

            // For example, a cost price of 250 with 4 in stock adds 1000 to the total.
            value += product.costPrice * qty;
        }

        lblTotalValue.Text = Money.format(value);
        lblTotalItems.Text = $"{_all.Count}";

        lblNoCostHint.Text = L.i.f("Inventory_NoCostHintFormat", noCostCount);
        lblNoCostHint.Visibility = noCostCount == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    private void refreshCategoryFilter(List<ProductCategory> categories)
    {
        // Read the selection before ItemsSource is replaced, because swapping the list drops the
        // current selection.
        string? keep = (cmbCategoryFilter.SelectedItem as NamedFilterItem)?.value;

        List<NamedFilterItem> items =
        [
            new NamedFilterItem { name = L.i["Common_AllCategories"], value = null }
        ];

        foreach (ProductCategory category in categories)
        {
            items.Add(new NamedFilterItem { name = category.name, value = category._id });
        }

        _isFilling = true; // Keep the picker from reloading while it is rebuilt.

        cmbCategoryFilter.ItemsSource = items;
        // The previously chosen category stays selected while it still exists. If it is gone, the
        // picker falls back to "all".
        cmbCategoryFilter.SelectedItem = items.FirstOrDefault(i => i.value == keep) ?? items[0];

        _isFilling = false;
    }

    private async void onRefreshClick(object sender, RoutedEventArgs e)
    {
        await loadAsync();
    }

    private void onFilterChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores selection and text events raised while the combos are rebuilt, or before the
        // first load, so they cause no extra render.
        if (_isFilling || !_isLoadedOnce) return;
        applyFilter(resetPage: true);
    }

    private void onSearchChanged(object sender, TextChangedEventArgs e)
    {
        if (_isFilling || !_isLoadedOnce) return;
        applyFilter(resetPage: true);
    }

    private void onIncludeInactiveChanged(object sender, RoutedEventArgs e)
    {
        if (_isFilling || !_isLoadedOnce) return;
        applyFilter(resetPage: true);
    }

    private void applyFilter(bool resetPage)
    {
        string? categoryId = (cmbCategoryFilter.SelectedItem as NamedFilterItem)?.value;
        string keyword = txtSearch.Text.Trim();

        // Default is to show only active products. Ticking the box lifts that
        // and lets discontinued ones through.
        bool includeInactive = chkIncludeInactive.IsChecked == true;

        // Hiding inactive products is the default, yet it still counts as a filter. An untouched
        // screen therefore shows the filtered "x of y" count.
        _isFiltered = !string.IsNullOrEmpty(categoryId)
                      || keyword.Length > 0
                      || !includeInactive;

        _filtered = _all.Where(i =>
        {
            if (!includeInactive && !i.getIsActive()) return false;
            if (!string.IsNullOrEmpty(categoryId) && !i.hasCategory(categoryId)) return false;
            if (keyword.Length > 0 && !matchesKeyword(i, keyword)) return false;
            return true;
        }).ToList();

        if (resetPage) _page = 0;
        renderPage(keepScroll: !resetPage);
    }

    private bool matchesKeyword(Product product, string keyword)
    {
        if (product.name.Contains(keyword, StringComparison.CurrentCultureIgnoreCase)) return true;

        foreach (ProductCategoryRef reference in product.categories)
        {
            if (!string.IsNullOrEmpty(reference._categoryId)
                && _categoryNames.TryGetValue(reference._categoryId, out string? categoryName)
                && categoryName.Contains(keyword, StringComparison.CurrentCultureIgnoreCase)) return true;
        }

        return false;
    }

    /// <summary>
    /// Re-renders the strings fetched in code behind (category filter entries, the
    /// category in each row, totals) for a newly selected language. Texts in
    /// XAML are already re-translated by WPFLocalize.
    /// </summary>
    public void applyLanguage()
    {
        refreshCategoryFilter(_categories);
        renderPage(keepScroll: true);
        refreshSummary();
        renderUpdated();
    }

    private void renderPage(bool keepScroll = false)
    {
        int total = _filtered.Count;
        int pageCount = Pager.getPageCount(total, _pageSize);
        // A reload or filter that shrinks the list can leave _page past the end. Clamping pulls it
        // back to the last page that exists.
        _page = Math.Clamp(_page, 0, pageCount - 1);

        int skip = _page * _pageSize;
        List<InventoryItem> rows = _filtered
            .Skip(skip)
            .Take(_pageSize)
            .Select(toItem)
            .ToList();

        listRows.ItemsSource = rows;

        // A refresh rebinds the list, which throws the scroll position back to
        // the top, so only a fresh search or page change scrolls there.
        if (!keepScroll) scrollRows.ScrollToTop();

        lblCount.Text = _isFiltered
            ? L.i.f("Inventory_CountFilteredFormat", total, _all.Count)
            : L.i.f("Inventory_CountFormat", total);

        lblEmpty.Text = _all.Count == 0 ? L.i["Inventory_Empty"] : L.i["Inventory_EmptyFiltered"];
        lblEmpty.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        // For example, page index 1 with 45 matches shows "31 - 45 / 45". Min keeps the last page
        // from claiming rows it does not have.
        lblPageInfo.Text = total == 0 ? "0 / 0" : $"{skip + 1} - {Math.Min(skip + _pageSize, total)} / {total}";
        btnFirst.IsEnabled = btnPrev.IsEnabled = _page > 0;
        btnNext.IsEnabled = btnLast.IsEnabled = _page < pageCount - 1;

        listPages.ItemsSource = Pager.build(_page, pageCount);
    }

    private ProductStock getStock(string _productId)
    {
        // A product without an id reads as zero stock instead of being looked up.
        if (string.IsNullOrEmpty(_productId)) return new ProductStock();

        return _stocks.GetValueOrDefault(_productId) ?? new ProductStock();
    }

    private InventoryItem toItem(Product product)
    {
        List<string> categoryNames = [];

        // Categories are a multi-select on the product, so a row can carry
        // several — show them all, comma-separated. One that has since been
        // deleted is skipped rather than crashing.
        foreach (ProductCategoryRef reference in product.categories)
        {
            if (!string.IsNullOrEmpty(reference._categoryId)
                && _categoryNames.TryGetValue(reference._categoryId, out string? categoryName))
                categoryNames.Add(categoryName);
        }

        // Side products show the side tag in place of any category names.
        string categoryText = product.isSide()
            ? L.i["Product_SideTag"]
            : categoryNames.Count == 0
                ? "–"
                : string.Join(", ", categoryNames);

        ProductStock stock = getStock(product._id);
        long total = stock.getTotalQty();

        long todayDelta = string.IsNullOrEmpty(product._id) ? 0 : _todayDeltas.GetValueOrDefault(product._id);
        // The count before today's movements. For example, a total of 12 with today's delta of +5
        // gives a previous count of 7. With no logs today, the delta is 0 and previous equals
        // total.
        long previous = total - todayDelta;

        // A units-per-box value of 0 or less turns off receiving by the box for this row.
        bool canReceiveBox = product.unitsPerBox > 0;

        return new InventoryItem
        {
            _id = product._id ?? "",
            name = product.name,
            tooltipText = string.IsNullOrEmpty(product.description)
                ? product.name
                : product.name + "\n" + product.description,
            categoryText = categoryText,
            totalText = format(total),
            previousText = format(previous),
            warehouseText = format(stock.warehouseQty),
            displayText = format(stock.displayQty),
            costPriceText = product.costPrice <= 0 ? "–" : Money.format(product.costPrice),
            valueText = product.costPrice <= 0 ? "–" : Money.format(product.costPrice * total),
            isActive = product.getIsActive(),
            canReceiveBox = canReceiveBox,
            boxToolTip = canReceiveBox ? L.i.f("Inventory_BoxTipFormat", product.unitsPerBox) : L.i["Inventory_BoxTipNone"],
            source = product
        };
    }

    /// <summary>
    /// Invariant grouping, so 12345 always renders as "12,345" whatever the current culture.
    /// </summary>
    private static string format(long value) => value.ToString("N0", CultureInfo.InvariantCulture);

    private void onPageClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: int page }) return;

        _page = page;
        renderPage();
    }

    private void onFirstPageClick(object sender, RoutedEventArgs e)
    {
        if (_page <= 0) return;

        _page = 0;
        renderPage();
    }

    private void onPrevPageClick(object sender, RoutedEventArgs e)
    {
        if (_page <= 0) return;

        _page--;
        renderPage();
    }

    private void onNextPageClick(object sender, RoutedEventArgs e)
    {
        // Stops at the last page. The page count is recomputed from the current filtered list.
        if (_page >= Pager.getPageCount(_filtered.Count, _pageSize) - 1) return;

        _page++;
        renderPage();
    }

    private void onLastPageClick(object sender, RoutedEventArgs e)
    {
        int pageCount = Pager.getPageCount(_filtered.Count, _pageSize);
        if (pageCount - 1 <= _page) return;

        _page = pageCount - 1;
        renderPage();
    }

    /// <summary>Set the display count by a button beside the row.</summary>
    private void onDisplaySetClick(object sender, RoutedEventArgs e)
    {
        openAdjust(sender, InventoryLogType.DisplaySet);
    }

    /// <summary>Receive a single product, a piece at a time.</summary>
    private void onReceivePieceClick(object sender, RoutedEventArgs e)
    {
        openAdjust(sender, InventoryLogType.ReceivePiece);
    }

    /// <summary>Stock in by the case, carrying units-per-box.</summary>
    private void onReceiveBoxClick(object sender, RoutedEventArgs e)
    {
        openAdjust(sender, InventoryLogType.ReceiveBox);
    }

    /// <summary>Return goods to the supplier.</summary>
    private void onReturnClick(object sender, RoutedEventArgs e)
    {
        openAdjust(sender, InventoryLogType.Return);
    }

    /// <summary>Re-count the warehouse by button beside the row.</summary>
    private void onStockTakeClick(object sender, RoutedEventArgs e)
    {
        openAdjust(sender, InventoryLogType.StockTake);
    }

    /// <summary>
    /// Each row carries its own InventoryItem, so the one it touches is in hand
    /// when the user adjusts it. Reloads after a save, since every change is
    /// carried by today's logs.
    /// </summary>
    private async void openAdjust(object sender, InventoryLogType type)
    {
        // Returns need the adjust permission and the other movements the
        // stock-in permission; only stock-taking, which overwrites a count the
        // transaction log is built to explain, stays admin-only.
        if (type == InventoryLogType.StockTake)
        {
            // Non-admins get no alert here. The click simply does nothing.
            if (!Permission.isCurrentAdmin) return;
        }
        else if (!Permission.has(type == InventoryLogType.Return ? "stock.adjust" : "stock.in"))
            return;

        Window? owner = Window.GetWindow(this);
        // The adjust dialog needs an owner window, so nothing opens without one.
        if (owner == null) return;

        if (sender is not Button { Tag: InventoryItem item }) return;

        if (!Global.isDbReady)
        {
            Alert.info(owner, L.i["Common_DbNotReadyShort"]);
            return;
        }

        InventoryAdjustWindow win = new(type, item.source) { Owner = owner };
        win.ShowDialog();

        // A cancelled dialog changes nothing, so the list is reloaded only after a save.
        if (win.isSaved) await loadAsync();
    }

    /// <summary>State of the last refresh, shown beside the count.</summary>
    private enum Updated
    {
        None,
        At,
        DbNotReady,
        Failed
    }
}

/// <summary>
/// One row of the stock movement log. Dates and numbers are finished strings
/// in the view's format; cell styling lives as flags.
/// </summary>
public class InventoryLogItem
{
    public string dateText { get; init; } = "";
    public string productName { get; init; } = "";
    public string typeName { get; init; } = "";

    /// <summary>The count as typed (box×case or plain count). Left blank when the
    /// typed unit duplicated a movement cell, so it never repeats the same number.</summary>
    public string inputText { get; init; } = "";

    public string warehouseDeltaText { get; init; } = "";
    public string displayDeltaText { get; init; } = "";

    /// <summary>The warehouse/display count on the log's own row of ledger snapshot.</summary>
    public string warehouseAfterText { get; init; } = "";
    public string displayAfterText { get; init; } = "";
    public string totalAfterText { get; init; } = "";

    public bool isWarehouseNegative { get; init; }
    public bool isDisplayNegative { get; init; }

    public string counterAccountText { get; init; } = "-";
    public string noteText { get; init; } = "-";
}
