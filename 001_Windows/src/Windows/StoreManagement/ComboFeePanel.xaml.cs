using BelvoVex.Models;
using BelvoVex.Controls;
using BelvoVex.Utils;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using norveRio;

namespace BelvoVex.Windows.StoreManagement;

/// <summary>
/// A row shown in the combo list.
/// </summary>
public class ComboItem
{
    public string _id { get; init; } = "";
    public string name { get; init; } = "";
    public string typeText { get; init; } = "";
    public string priceText { get; init; } = "";
    /// <summary>
    /// Tổ hợp điều kiện theo loại combo (hh:mm → hh:mm)
    /// </summary>
    public string conditionText { get; init; } = "";
    /// <summary>
    /// Tổ hợp điều kiện bán (T2-CN (hh:mm → hh:mm))
    /// </summary>
    public string saleText { get; init; } = "";
    /// <summary>
    /// Tổ hợp điều kiện ngày áp dụng (T2-CN)
    /// </summary>
    public string validText { get; init; } = "";
    /// <summary>
    /// Nhóm ghế được phép dùng.
    /// </summary>
    public string seatGroupText { get; init; } = "";
    public string productsText { get; init; } = "";
    /// <summary>
    /// Tooltip shows the full bundle list when the text is cut off.
    /// </summary>
    public string? productsTooltip { get; init; }
    public string stateText { get; init; } = "";
    public bool isActive { get; init; }
    /// <summary>
    /// The combo document behind this row.
    /// </summary>
    public Combo source { get; init; } = new Combo();
}

/// <summary>
/// Panel combos sub-tab (under the settings main tab).
/// Shows combos sorted by sortOrder, CRUD buttons, editor dialog.
/// </summary>
public partial class ComboFeePanel : UserControl, ILocalizable
{
    private readonly ObservableCollection<ComboItem> _items = new ObservableCollection<ComboItem>();
    private List<Combo> _source = new List<Combo>();
    /// <summary>
    /// ProductId → product for the currently loaded combos.
    /// Populated in loadAsync so the grid can name each product on the combo
    /// as a bundle row.
    /// </summary>
    private Dictionary<string, Product> _productMap = new Dictionary<string, Product>();

    /// <summary>
    /// Constructors: UI components and event handlers.
    /// </summary>
    public ComboFeePanel()
    {
        InitializeComponent();
        listCombos.ItemsSource = _items;
        lblCount.Text = L.i.f("ComboFee_CountFormat", 0);
        Loaded += onLoaded;
        IsVisibleChanged += onIsVisibleChanged;
    }

    private async void onLoaded(object sender, RoutedEventArgs e)
    {
        await loadAsync();
    }

    private async void onIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // IsVisibleChanged can fire before Loaded, and onLoaded already covers that first load.
        // After that, the list reloads every time the panel is shown again.
        if (!IsVisible || !IsLoaded)
        {
            return;
        }

        await loadAsync();
    }

    /// <summary>
    /// Load combos from DB and render the list.
    /// </summary>
    private async Task loadAsync()
    {
        Window? win = Window.GetWindow(this);
        List<Combo> combos;
        Dictionary<string, Product> map;
        try
        {
            // With no database, the grid is cleared rather than left showing stale rows, and the
            // count reads 0.
            if (!Global.isDbReady)
            {
                render(new List<Combo>());
                return;
            }

            combos = await Combo.getListSorted();
            map = await ComboBundle.loadProductsAsync(combos);
        }
        catch (Exception exc)
        {
            wLogger.log(exc, "[Combo] Failed to load combos.");
            if (win != null)
            {
                Alert.info(win, L.i["ComboFee_LoadFailed"]);
            }
            return;
        }

        // Both lookups must succeed before anything is replaced, so a failed load keeps the
        // previous rows and product map on screen.
        _productMap = map;
        render(combos);
    }

    /// <summary>
    /// Put the given combos into the grid.
    /// </summary>
    private void render(List<Combo> combos)
    {
        // One timestamp is taken for the whole pass, so every row's sale state is judged against
        // the same instant.
        DateTime nowUtc = DateTime.UtcNow;
        // The list is cached so applyLanguage can rebuild the rows without going back to the
        // database.
        _source = combos;
        _items.Clear();
        foreach (Combo c in combos)
        {
            _items.Add(toItem(c, nowUtc, _productMap));
        }
        lblCount.Text = L.i.f("ComboFee_CountFormat", _items.Count);
        lblEmpty.Visibility = _items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Build a grid row from a combo.
    /// </summary>
    private static ComboItem toItem(Combo combo, DateTime nowUtc, IReadOnlyDictionary<string, Product> productMap)
    {
        // A combo with no products shows "-" and leaves the tooltip null. Otherwise the short form
        // goes in the cell and the full list in the tooltip.
        return new ComboItem
        {
            _id = combo._id ?? "",
            name = combo.name,
            typeText = Lanrenor.ComboText.getTypeName(combo.getType()),
            priceText = Lanrenor.Money.format(combo.price),
            conditionText = Lanrenor.ComboText.formatCondition(
                combo.getType(),
                combo.fromMinute,
                combo.toMinute,
                combo.durationMinutes),
            saleText = Lanrenor.ComboText.formatSaleCondition(
                combo.saleWeekdayMask,
                combo.saleFromMinute,
                combo.saleToMinute),
            validText = Lanrenor.ComboText.formatValidDays(combo.validDays),
            seatGroupText = Lanrenor.ComboText.formatSeatGroups(combo.seatGroups),
            productsText = combo.products.Count == 0 ? "-" : ComboBundle.formatShort(combo, productMap),
            productsTooltip = combo.products.Count == 0 ? null : ComboBundle.format(combo, productMap),
            stateText = Lanrenor.ComboText.formatSaleState(combo, nowUtc),
            isActive = combo.getIsActive(),
            source = combo
        };
    }

    /// <summary>
    /// Re-render when the UI language changes at runtime.
    /// The combo rows hold generated strings, so they are rebuilt from the cached source.
    /// </summary>
    public void applyLanguage()
    {
        render(_source);
    }

    /// <summary>
    /// Add: open editor with no original.
    /// </summary>
    private async void onAddClick(object sender, RoutedEventArgs e)
    {
        await openEditAsync(null);
    }

    /// <summary>
    /// Edit: open editor with the original from tag.
    /// </summary>
    private async void onEditClick(object sender, RoutedEventArgs e)
    {
        if (!(sender is Button btn) || !(btn.Tag is ComboItem item))
        {
            return;
        }

        await openEditAsync(item.source);
    }

    /// <summary>
    /// Open the editor (add when src is null, edit otherwise) and reload on save.
    /// </summary>
    private async Task openEditAsync(Combo? src)
    {
        Window? owner = Window.GetWindow(this);
        if (owner == null)
        {
            return;
        }
        if (!Global.isDbReady)
        {
            Alert.info(owner, L.i["Common_DbNotReadyShort"]);
            return;
        }

        ComboEditWindow dlg = new ComboEditWindow(src);
        dlg.Owner = owner;
        // ShowDialog blocks until the editor closes. The list is reloaded only when the editor
        // reports a save.
        dlg.ShowDialog();
        if (dlg.isSaved)
        {
            await loadAsync();
        }
    }

    /// <summary>
    /// Delete.
    /// </summary>
    private async void onDeleteClick(object sender, RoutedEventArgs e)
    {
        Window? win = Window.GetWindow(this);
        if (win == null)
        {
            return;
        }
        if (!(sender is Button btn) || !(btn.Tag is ComboItem item))
        {
            return;
        }
        if (!Global.isDbReady)
        {
            Alert.info(win, L.i["Common_DbNotReadyShort"]);
            return;
        }

        try
        {
            // A combo that already has issued tickets cannot be deleted. This is checked before
            // the confirm prompt, so the user is never asked to approve a delete that would be
            // refused.
            long issued = await ComboTicket.countByComboId(item._id);
            if (issued > 0)
            {
                Alert.info(win, L.i.f("ComboFee_DeleteIssuedFormat", item.name, issued), L.i["ComboFee_DeleteIssuedTitle"]);
                return;
            }

            if (!Alert.confirm(win, L.i.f("ComboFee_ConfirmDeleteFormat", item.name), L.i["ComboFee_ConfirmDeleteTitle"]))
            {
                return;
            }

            await Combo.deleteOneById(item._id);
            SystemLog.write(SystemLogAction.ComboDeleted, item.name);
            wLogger.log($"[Combo] Deleted a combo. (_id={item._id}, name={item.name})");
        }
        catch (Exception exc)
        {
            wLogger.log(exc, $"[Combo] Failed to delete a combo. (_id={item._id})");
            Alert.info(win, L.i["ComboFee_DeleteError"]);
        }

        // Reached after a successful delete or a caught error, so the grid is reread from the
        // database either way. Cancelling or being refused returns earlier without reloading.
        await loadAsync();
    }

    /// <summary>
    /// Move the row one step earlier (have higher priority).
    /// </summary>
    private void onUpClick(object sender, RoutedEventArgs e)
    {
        moveAsync(sender, -1);
    }

    /// <summary>
    /// Move the row one step lower (have lower priority).
    /// </summary>
    private void onDownClick(object sender, RoutedEventArgs e)
    {
        moveAsync(sender, 1);
    }

    /// <summary>
    /// Move the clicked row by one and save the new order into sortOrder.
    /// </summary>
    private async Task moveAsync(object sender, int delta)
    {
        Window? win = Window.GetWindow(this);
        if (!(sender is Button btn) || !(btn.Tag is ComboItem item))
        {
            return;
        }
        if (!Global.isDbReady)
        {
            return;
        }

        int index = -1;
        for (int i = 0; i < _items.Count; i++)
        {
            // Rows are matched by reference because the button Tag holds the very ComboItem
            // instance in _items.
            if (ReferenceEquals(_items[i], item))
            {
                index = i;
                break;
            }
        }

        int target = index + delta;
        // index stays -1 when a reload has replaced the rows since the click. Moving past either
        // end does nothing: with 3 rows, index 2 and delta 1 give target 3, which is rejected.
        if (index < 0 || target < 0 || target >= _items.Count)
        {
            return;
        }

        // The grid is reordered first, and then the whole id sequence is written as the new
        // sortOrder. The reload below shows the stored order, so a failed save is visible
        // afterwards.
        _items.Move(index, target);

        try
        {
            await Combo.updateSortOrders(_items.Select(i => i._id));
        }
        catch (Exception exc)
        {
            wLogger.log(exc, "[Combo] Failed to update combo order.");
            if (win != null)
            {
                Alert.info(win, L.i["ComboFee_ReorderError"]);
            }
        }

        await loadAsync();
    }
}
