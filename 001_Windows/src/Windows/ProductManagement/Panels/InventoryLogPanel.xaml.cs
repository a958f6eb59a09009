/*
 * Shows a read-only, paged and filtered list of stock history records. The constructor fills the
 * movement-type filter and applies the Today date range; the first query runs only when the panel
 * becomes visible. loadAsync builds a filter from the product text, the date range and the
 * selected types. It counts the matches, clamps the page and fetches one page newest first,
 * converting each record into a row item. renderPage then binds those rows and updates the count,
 * page range, navigation buttons and page numbers. The paging handlers, loadAsync and renderPage
 * all share _page, _pageSize and _totalCount.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using BelvoVex.Controls;
using BelvoVex.Models;
using BelvoVex.Utils;
using MongoDB.Driver;
using norveRio;
using static norveRio.wCollectionBase2<BelvoVex.Models.InventoryLog>;

namespace BelvoVex.Windows.ProductManagement
{
    /// <summary>
    /// A tab listing the cumulative stock history (input, adjustment, etc.) the user chose.
    /// It does not touch stock - only the read path is separated out.
    /// </summary>
    public partial class InventoryLogPanel : UserControl
    {
        /// <summary>
        /// Raw records of the current page are kept so applyLanguage can rebuild the rows without
        /// querying again; _items holds the row objects bound to the list.
        /// </summary>
        private List<InventoryLog> _logs = new List<InventoryLog>();
        private List<InventoryLogItem> _items = new List<InventoryLogItem>();

        private const int _defaultPageSize = 25;
        private readonly Button[] _presetButtons;

        /// <summary>
        /// _page is zero-based. _totalCount comes from the last successful count and is what the
        /// next/last handlers use to find the last page.
        /// </summary>
        private int _pageSize = _defaultPageSize;
        private int _page = 0;
        private int _totalCount = 0;
        /// <summary>
        /// True only while applyPreset writes the date pickers, so onDateChanged can ignore those
        /// programmatic changes and not switch to Custom.
        /// </summary>
        private bool _isApplyingPreset = false;
        private bool _isLoadedOnce = false;

        public InventoryLogPanel()
        {
            InitializeComponent();

            // applyPreset walks this array to move the "Selected" tag marker, so every preset
            // button must be listed here.
            _presetButtons = new Button[] { btnPresetToday, btnPresetWeek, btnPresetMonth, btnPresetCustom };

            fillTypeFilter();
            // Sets the Today range without querying; the first load happens in onIsVisibleChanged.
            applyPreset(btnPresetToday);

            IsVisibleChanged += onIsVisibleChanged;
        }

        /// <summary>
        /// Query on first display; on later returns only refresh the page that is showing (to show input received and so on that happened meanwhile).
        /// </summary>
        private async void onIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (IsVisible == false) return;
            // First showing gives resetPage true and scroll to top; later showings keep both the
            // page and the scroll position.
            bool firstTime = _isLoadedOnce == false;
            _isLoadedOnce = true;
            await loadAsync(resetPage: firstTime, keepScroll: firstTime == false);
        }

        /// <summary>Refresh only the log list (external call keeps its scroll position).</summary>
        public void reload()
        {
            // The task is discarded; failures of the query itself are caught and shown inside
            // loadAsync.
            _ = loadAsync(resetPage: false, keepScroll: true);
        }

        private void fillTypeFilter()
        {
            // Remembers the current selection so that a rebuild after a language change reselects
            // the same filter; matching is by array content, since new item objects are created.
            int[]? keep = (cmbType.SelectedItem as NamedFilterItem)?.states;

            List<NamedFilterItem> items = new List<NamedFilterItem>
            {
                new NamedFilterItem { name = L.i["Common_All"], states = InventoryLog.allTypes },
            };

            foreach (int type in InventoryLog.allTypes)
            {
                items.Add(new NamedFilterItem
                {
                    name = InventoryLog.getTypeName(type),
                    states = new int[] { type },
                });
            }

            cmbType.ItemsSource = items;
            // Falls back to "All" on the first fill, when keep is null, or when nothing matches.
            cmbType.SelectedItem = items.FirstOrDefault(i => isSameTypes(i.states, keep)) ?? items[0];
        }

        private static bool isSameTypes(int[] a, int[] b)
        {
            // Two nulls count as equal; one null never matches.
            if (a == null || b == null) return a == b;
            // Order-sensitive element-wise comparison, so {1,2} and {2,1} are different.
            return a.Length == b.Length && a.Where((v, i) => v != b[i]).Any() == false;
        }

        /// <summary>
        /// The movement names are converted (data returned by the server is the dictionary key as is), so re-fill the filter and rebuild the current page on change.
        /// </summary>
        public void applyLanguage()
        {
            fillTypeFilter();
            // Rebuilds the rows from the cached records so the type names and input texts use the
            // new language without a new query.
            _items = _logs.Select(toItem).ToList();
            renderPage(keepScroll: true);
        }

        /// <summary>Set the date range of the chosen preset and mark that preset button as selected.</summary>
        private void applyPreset(Button? target)
        {
            DateTime today = DateTime.Now.Date;

            // The finally block resets the flag even if setting a date throws, so later manual
            // edits are still detected.
            _isApplyingPreset = true;
            try
            {
                // Custom or null matches no branch, so the dates stay as they are and only the
                // marker changes.
                if (target == btnPresetToday)
                {
                    dateFrom.SelectedDate = today;
                    dateTo.SelectedDate = today;
                }
                else if (target == btnPresetWeek)
                {
                    dateFrom.SelectedDate = today.AddDays(-6); // 7 days including today
                    dateTo.SelectedDate = today;
                }
                else if (target == btnPresetMonth)
                {
                    // AddMonths clamps to the month end, so 31 March goes back to the last day of
                    // February.
                    dateFrom.SelectedDate = today.AddMonths(-1);
                    dateTo.SelectedDate = today;
                }
            }
            finally
            {
                _isApplyingPreset = false;
            }

            foreach (Button button in _presetButtons)
            {
                button.Tag = (button == target) ? "Selected" : null;
            }
        }

        /// <summary>Preset button: switch the date range (and the marker) first, then fetch.</summary>
        private async void onDatePresetClick(object sender, RoutedEventArgs e)
        {
            if (sender is not Button button) return;
            applyPreset(button);
            // Custom waits for the user to edit the dates and press search.
            if (button != btnPresetCustom)
            {
                await loadAsync(resetPage: true);
            }
        }

        /// <summary>When the user changes a date manually switch to "Custom" (skip applyPreset's own changes).</summary>
        private void onDateChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isApplyingPreset) return;
            applyPreset(btnPresetCustom);
        }

        private async void onProductKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key != System.Windows.Input.Key.Enter) return;
            // Only the explicit searches (Enter and the search button) pop up an alert; automatic
            // loads show the message in the empty label only.
            await loadAsync(resetPage: true, alertOnError: true);
        }

        private async void onSearchClick(object sender, RoutedEventArgs e)
        {
            await loadAsync(resetPage: true, alertOnError: true);
        }

        /// <summary>
        /// Query by filter and range, then fill in the list. The whole query phase (count, page query) shares one busy indicator.
        /// </summary>
        /// <param name="keepScroll">Keep the scroll position as is without scrolling to the top (used on returning to the tab, external refresh and language change).</param>
        private async Task loadAsync(bool resetPage, bool alertOnError = false, bool keepScroll = false)
        {
            // Clearing first means any early failure renders an empty list instead of stale rows.
            _logs = new List<InventoryLog>();
            _items = new List<InventoryLogItem>();

            if (Global.isDbReady == false) { fail(L.i["Common_DbNotReadyShort"], alertOnError); return; }

            DateTime? from = dateFrom.SelectedDate;
            DateTime? to = dateTo.SelectedDate;

            // Checked only when both bounds are set; a single open bound is passed through to
            // buildFilter as null.
            if (from != null && to != null && from > to) { fail(L.i["Period_ErrorFromAfterTo"], alertOnError); return; }

            if (resetPage) _page = 0;

            string productName = txtProduct.Text.Trim();
            int[] types = (cmbType.SelectedItem as NamedFilterItem)?.states ?? InventoryLog.allTypes;

            FilterDefinition<InventoryLog> filter = InventoryLog.buildFilter(productName, from, to, types);

            try
            {
                await Busy.runAsync(Window.GetWindow(this), L.i["Inventory_LogBusy"], async () =>
                {
                    long totalCount = await InventoryLog.count(filter);
                    _totalCount = (int)totalCount;

                    int pageCount = Pager.getPageCount(_totalCount, _pageSize);
                    // Pulls a stored page that now lies past the end back to the last page, for
                    // example after records disappear or the page size grows.
                    _page = Math.Clamp(_page, 0, pageCount - 1);

                    // newest first
                    List<InventoryLog> list = await InventoryLog.getList(filter,
                        S.Descending(i => i.recordDate),
                        null,
                        _page * _pageSize,
                        _pageSize);

                    // Fields are replaced only after both calls succeed; the skip is _page *
                    // _pageSize, so page 2 at size 25 skips 50 records.
                    _logs = list;
                    _items = list.Select(toItem).ToList();
                    return true;
                });
            }
            catch (Exception ex)
            {
                // Returns without renderPage because fail has already rendered the empty state.
                wLogger.log(ex, "[Inventory] Failed to load the stock history.");
                fail(L.i["Inventory_LogLoadFailed"], alertOnError);
                return;
            }

            renderPage(keepScroll);
        }

        private void fail(string message, bool alert)
        {
            // Order matters: renderPage sets the generic empty text, and the failure message is
            // written over it afterwards.
            _totalCount = 0;
            renderPage();
            lblEmpty.Text = message;
            lblEmpty.Visibility = Visibility.Visible;
            if (alert) Alert.info(Window.GetWindow(this), message, L.i["Inventory_TabLog"]);
        }

        /// <summary>
        /// Create the row DTO. The cumulative numbers are pre-formatted (keeps int/long mixing out of the template).
        /// </summary>
        private static InventoryLogItem toItem(InventoryLog log)
        {
            // ReceiveBox uses the box-count format; every other type uses the per-piece format.
            InventoryLogType type = (InventoryLogType)log.type;

            string inputText = L.i.f(
                type == InventoryLogType.ReceiveBox ? "Inventory_LogInputBoxFormat" : "Inventory_LogInputPieceFormat",
                format(log.inputValue));

            // A default recordDate (MinValue) is shown as "-". The format has no year, so entries
            // from different years look the same.
            return new InventoryLogItem
            {
                dateText = log.recordDate > DateTime.MinValue ? log.recordDate.ToLocalTime().ToString("MM-dd HH:mm:ss") : "-",
                productName = log.productName,
                typeName = InventoryLog.getTypeName(log.type),
                inputText = inputText,
                warehouseDeltaText = signed(log.warehouseDelta),
                displayDeltaText = signed(log.displayDelta),
                warehouseAfterText = format(log.warehouseAfter),
                displayAfterText = format(log.displayAfter),
                totalAfterText = format(log.getTotalAfter()),
                counterAccountText = string.IsNullOrEmpty(log._counterAccountId) ? "-" : log._counterAccountId,
                noteText = string.IsNullOrEmpty(log.note) ? "-" : log.note,
                isWarehouseNegative = log.warehouseDelta < 0,
                isDisplayNegative = log.displayDelta < 0,
            };
        }

        private static string format(long value)
        {
            // Invariant N0 always groups with commas and has no decimals: 1234567 becomes
            // "1,234,567" and -5 becomes "-5".
            return value.ToString("N0", CultureInfo.InvariantCulture);
        }

        /// <summary>Put a difference down as +100 / -5. 0 is a dash.</summary>
        private static string signed(long delta)
        {
            // Zero shows as a dash. Negative values already carry their minus from format, so only
            // positive values get a "+" prefix: 100 gives "+100".
            if (delta == 0) return "–";
            if (delta > 0) return "+" + format(delta);
            return format(delta);
        }

        private void renderPage(bool keepScroll = false)
        {
            listLogs.ItemsSource = _items;
            if (keepScroll == false) scrollLogs.ScrollToTop();

            int pageCount = Pager.getPageCount(_totalCount, _pageSize);
            // Example with 60 records at size 25: page 1 gives startIndex 25 and "26 - 50 / 60",
            // while page 2 gives "51 - 60 / 60", because Math.Min caps the end.
            int startIndex = _page * _pageSize;

            lblCount.Text = L.i.f("Common_TotalCountFormat", _totalCount);

            lblEmpty.Text = L.i["Inventory_LogEmpty"];
            lblEmpty.Visibility = _items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            lblPageInfo.Text = _totalCount == 0
                ? "0 / 0"
                : $"{startIndex + 1} - {Math.Min(startIndex + _pageSize, _totalCount)} / {_totalCount}";

            // The buttons are disabled at each end so the handlers below rarely hit their own
            // guards.
            btnFirst.IsEnabled = btnPrev.IsEnabled = _page > 0;
            btnNext.IsEnabled = btnLast.IsEnabled = _page < pageCount - 1;

            listPages.ItemsSource = Pager.build(_page, pageCount, 9);
        }

        // ---- paging: rebuilds the page number buttons after query to reflect the current page ----

        private async void onPageSizeClick(object sender, RoutedEventArgs e)
        {
            // The page size is parsed from the button's text; a button whose content is not a
            // number is ignored.
            if (sender is not Button button || int.TryParse(button.Content?.ToString(), out int size) == false) return;

            _pageSize = size;

            btnSize25.Tag = (button == btnSize25) ? "Selected" : null;
            btnSize50.Tag = (button == btnSize50) ? "Selected" : null;
            btnSize100.Tag = (button == btnSize100) ? "Selected" : null;

            // The page is reset because the record offsets of the old page number no longer apply
            // at the new size.
            await loadAsync(resetPage: true);
        }

        private async void onPageClick(object sender, RoutedEventArgs e)
        {
            // The page buttons carry their zero-based page index as an int Tag; any other tag is
            // ignored.
            if (sender is Button { Tag: int index })
            {
                _page = index;
                await loadAsync(resetPage: false);
            }
        }

        private async void onFirstPageClick(object sender, RoutedEventArgs e)
        {
            if (_page <= 0) return;
            _page = 0;
            await loadAsync(resetPage: false);
        }

        private async void onPrevPageClick(object sender, RoutedEventArgs e)
        {
            if (_page <= 0) return;
            _page--;
            await loadAsync(resetPage: false);
        }

        private async void onNextPageClick(object sender, RoutedEventArgs e)
        {
            // Uses _totalCount from the last load, so the bound reflects the count shown, not the
            // current database.
            if (_page >= Pager.getPageCount(_totalCount, _pageSize) - 1) return;
            _page++;
            await loadAsync(resetPage: false);
        }

        private async void onLastPageClick(object sender, RoutedEventArgs e)
        {
            int lastPage = Pager.getPageCount(_totalCount, _pageSize) - 1;
            // Also returns when the last page is -1, that is when the page count is zero.
            if (lastPage <= _page) return;
            _page = lastPage;
            await loadAsync(resetPage: false);
        }
    }
}
