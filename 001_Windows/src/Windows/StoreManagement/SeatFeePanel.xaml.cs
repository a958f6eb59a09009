using BelvoVex.Controls;
using BelvoVex.Models;
using BelvoVex.Utils;
using MongoDB.Driver;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using norveRio;

namespace BelvoVex.Windows.StoreManagement;

public partial class SeatFeePanel : UserControl, ILocalizable
{
    /// <summary>
    /// The X-axis. Member groups in sortOrder.
    /// </summary>
    private readonly ObservableCollection<FeeColumn> _columns = new();

    /// <summary>
    /// The Y-axis. Seat groups in sortOrder.
    /// </summary>
    private readonly ObservableCollection<FeeRow> _rows = new();

    private readonly ObservableCollection<GroupItem> _seatGroups = new();
    private readonly ObservableCollection<GroupItem> _memberGroups = new();

    /// <summary>
    /// The item open in edit mode in the seat-group list. null = create mode.
    /// </summary>
    private GroupItem? _editingSeatGroup = null;
    /// <summary>
    /// The item open in edit mode in the member-group list. null = create mode.
    /// </summary>
    private GroupItem? _editingMemberGroup = null;

    /// <summary>
    /// Prevents double submission while a group save is in progress.
    /// </summary>
    private bool _isSavingGroup = false;

    /// <summary>
    /// Whether there are unsaved grid edits.
    /// </summary>
    public bool hasDirty => _rows.Any(row => row.cells.Any(cell => cell.isDirty));

    public SeatFeePanel()
    {
        InitializeComponent();

        listFeeColumns.ItemsSource = _columns;
        listFeeRows.ItemsSource = _rows;
        listSeatGroups.ItemsSource = _seatGroups;
        listMemberGroups.ItemsSource = _memberGroups;

        Loaded += onLoaded;
        IsVisibleChanged += onIsVisibleChanged;
    }

    private async void onLoaded(object sender, RoutedEventArgs e) => await loadAsync();

    /// <summary>
    /// Rebuild the grid every time the fee panel switches to visible.
    /// Changes on other tabs (members, store settings) are reflected without a restart.
    /// Does not discard unsaved edits (skipped when hasDirty).
    /// </summary>
    private async void onIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (!IsVisible || !IsLoaded) return;
        if (hasDirty) return;
        await loadAsync();
    }

    /// <summary>
    /// (Re)build the grid from saved data. Unsaved edits are discarded.
    /// </summary>
    private async Task loadAsync()
    {
        var seatGroups = new List<SeatGroup>();
        var memberGroups = new List<MemberGroup>();
        var seatCounts = new Dictionary<string, int>();
        var memberCounts = new Dictionary<string, int>();

        if (Global.isDbReady)
        {
            try
            {
                //----+----+----+----+----+----+----+----+

                // ① Seed the default groups
                await Global.seedGroups();

                // ② Fetch the groups and the per-group counts
                seatGroups = await SeatGroup.getListSorted();
                memberGroups = await MemberGroup.getListSorted();
                seatCounts = await ClientLocal.getSeatGroupCountMap();
                memberCounts = await ClientAccount.getMemberGroupCountMap();

                //----+----+----+----+----+----+----+----+
            }
            catch (Exception ex)
            {
                wLogger.log(ex, "[Fee] Failed to load fee settings.");
                seatGroups = new();
                memberGroups = new();
            }
        }

        //----+----+----+----+----+----+----+----+

        // ③ Rebuild the collections
        _columns.Clear();
        _rows.Clear();
        _seatGroups.Clear();
        _memberGroups.Clear();

        // Columns (= member groups)
        foreach (var mg in memberGroups)
        {
            _columns.Add(new FeeColumn
            {
                _id = mg._id ?? "",
                name = mg.name,
            });

            _memberGroups.Add(new GroupItem
            {
                _id = mg._id ?? "",
                name = mg.name,
                isDefault = mg.isDefault,
                countFormatKey = "SeatFee_CountMemberFormat",
                count = memberCounts.TryGetValue(mg._id ?? "", out int mc) ? mc : 0,
            });
        }

        // Rows (= seat groups)
        foreach (var sg in seatGroups)
        {
            int seatCount = seatCounts.TryGetValue(sg._id ?? "", out int sc) ? sc : 0;

            _seatGroups.Add(new GroupItem
            {
                _id = sg._id ?? "",
                name = sg.name,
                countFormatKey = "SeatFee_CountSeatFormat",
                count = seatCount,
            });

            //----+----+----+----+

            var priceMap = sg.getPriceMap();

            var row = new FeeRow
            {
                _id = sg._id ?? "",
                name = sg.name,
                seatCount = seatCount,
            };

            // Cells (per column; memberGroupId is carried too)
            foreach (var column in _columns)
            {
                int price = priceMap.TryGetValue(column._id, out int p) ? p : 0;
                row.cells.Add(new FeeCell(column._id, price));
            }

            _rows.Add(row);
        }

        // ④ Empty-state notices
        updateListState();
    }

    /// <summary>
    /// Re-apply the language (refresh the bound lists in the current language).
    /// </summary>
    public void applyLanguage()
    {
        foreach (var row in _rows)
            row.notifyAll();

        foreach (var item in _seatGroups)
            item.notifyAll();

        foreach (var item in _memberGroups)
            item.notifyAll();

        // Button text (translated directly via code)
        btnSeatGroupSave.Content = _editingSeatGroup == null
            ? L.i["SeatFee_BtnAdd"]
            : L.i["Common_Edit"];

        btnMemberGroupSave.Content = _editingMemberGroup == null
            ? L.i["SeatFee_BtnAdd"]
            : L.i["Common_Edit"];
    }

    /// <summary>
    /// Toggle the visibility of the empty-state notices and the two lists.
    /// </summary>
    private void updateListState()
    {
        // The grid is shown only when there is at least one seat group and one member group
        bool isTableEmpty = _rows.Count == 0 || _columns.Count == 0;
        lblTableEmpty.Visibility = isTableEmpty ? Visibility.Visible : Visibility.Collapsed;
        scrollTable.Visibility = isTableEmpty ? Visibility.Collapsed : Visibility.Visible;

        lblSeatGroupEmpty.Visibility = _seatGroups.Count == 0
            ? Visibility.Visible : Visibility.Collapsed;
        lblMemberGroupEmpty.Visibility = _memberGroups.Count == 0
            ? Visibility.Visible : Visibility.Collapsed;
    }

    //----+----+----+----+----+----+----+----+----+----+

    /// <summary>
    /// Convert a fee text to an integer.
    /// </summary>
    private static int parseFee(string text)
    {
        return (int)Lanrenor.Money.parse(text, 99999999L);
    }

    /// <summary>
    /// Accept digits only.
    /// </summary>
    private void onFeeCellPreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        e.Handled = !e.Text.All(char.IsDigit);
    }

    /// <summary>
    /// When a cell loses focus, normalize the display (e.g. "3,600").
    /// </summary>
    private void onFeeCellLostFocus(object sender, RoutedEventArgs e)
    {
        if (sender is not TextBox tb) return;
        if (tb.DataContext is not FeeCell cell) return;

        cell.text = Lanrenor.Money.format(parseFee(cell.text));
    }

    /// <summary>
    /// Fill every member group in the same row with the same price as the leftmost cell.
    /// </summary>
    private void onRowFillClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn) return;
        if (btn.Tag is not FeeRow row) return;
        if (row.cells.Count == 0) return;

        string text = Lanrenor.Money.format(parseFee(row.cells[0].text));

        foreach (var cell in row.cells)
            cell.text = text;
    }

    /// <summary>
    /// Fill every seat group in the same member-group (column) with the same price as the top cell.
    /// </summary>
    private void onColumnFillClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn) return;
        if (btn.Tag is not FeeColumn column) return;
        if (_rows.Count == 0) return;

        int colIndex = _columns.IndexOf(column);
        if (colIndex < 0) return;

        // Source: the top row's cell for this column in the current collection
        var sourceCell = _rows[0].cells.ElementAtOrDefault(colIndex);
        if (sourceCell == null) return;

        string text = Lanrenor.Money.format(parseFee(sourceCell.text));

        foreach (var row in _rows)
        {
            var targetCell = row.cells.ElementAtOrDefault(colIndex);
            if (targetCell != null)
                targetCell.text = text;
        }
    }

    //----+----+----+----+----+----+----+----+----+----+

    /// <summary>
    /// If there are unsaved changes, show a confirmation; if confirmed, save them. true = may continue.
    /// </summary>
    private async Task<bool> confirmDirtyAsync(Window win)
    {
        if (!hasDirty) return true;

        if (!Alert.confirm(win, L.i["SeatFee_ConfirmDirty"])) return false;

        if (await saveAsync()) return true;

        Alert.info(win, L.i["SeatFee_SaveFailed"]);
        return false;
    }

    /// <summary>
    /// Check that the DB is ready and the store _id is available. Outputs the store _id; false on failure.
    /// </summary>
    private bool checkReady(Window win, out string storeId)
    {
        storeId = Global.settings.storeId ?? "";

        if (!Global.isDbReady)
        {
            Alert.info(win, L.i["Common_DbNotReady"]);
            return false;
        }

        if (storeId.Length == 0)
        {
            Alert.info(win, L.i["SeatFee_StoreNotReady"]);
            return false;
        }

        return true;
    }

    //----+----+----+----+----+----+----+----+----+----+

    /// <summary>
    /// Save the edited rows of the grid.
    /// </summary>
    public async Task<bool> saveAsync()
    {
        if (!Global.isDbReady)
            return !hasDirty;

        var dirtyRows = _rows.Where(row => row.cells.Any(cell => cell.isDirty)).ToList();
        if (dirtyRows.Count == 0) return true;

        try
        {
            foreach (var row in dirtyRows)
            {
                var prices = row.cells
                    .Select(cell => new SeatGroupPrice
                    {
                        _memberGroupId = cell.memberGroupId,
                        price = parseFee(cell.text),
                    })
                    .ToList();

                await SeatGroup.updatePrices(row._id, prices);
            }

            wLogger.log($"[Fee] Saved seat fees. (rows={dirtyRows.Count})");
        }
        catch (Exception ex)
        {
            wLogger.log(ex, "[Fee] Failed to save seat fees.");
            return false;
        }

        // Changelog (for each changed cell: "seat group × member group")
        foreach (var row in dirtyRows)
        {
            for (int i = 0; i < row.cells.Count; i++)
            {
                var cell = row.cells[i];
                if (!cell.isDirty) continue;
                var columnName = _columns.ElementAtOrDefault(i)?.name ?? "";
                SystemLog.writeSettings(
                    SettingsField.SeatFee,
                    cell.savedPrice,
                    parseFee(cell.text),
                    row.name + " × " + columnName);
            }
        }

        // Fix the pristine state (reflect the saved price into the cell)
        foreach (var row in dirtyRows)
        {
            foreach (var cell in row.cells)
            {
                cell.savedPrice = parseFee(cell.text);
                cell.isDirty = false;
            }
        }

        return true;
    }

    //----+----+----+----+----+----+----+----+----+----+

    /// <summary>
    /// Validate the group name length. Returns the error message; null means OK.
    /// </summary>
    private static string? validateGroupName(string name)
    {
        if (name.Length == 0) return L.i["SeatFee_ErrorNameEmpty"];
        if (name.Length > 32)
            return L.i.f("SeatFee_ErrorNameLongFormat", 32);
        return null;
    }

    /// <summary>
    /// Move the item by delta in the list (for reordering). Returns true if actually moved.
    /// </summary>
    private static bool moveItem(ObservableCollection<GroupItem> list, GroupItem item, int delta)
    {
        int idx = list.IndexOf(item);
        int target = idx + delta;

        if (idx < 0 || target < 0 || target >= list.Count)
            return false;

        list.Move(idx, target);
        return true;
    }

    /// <summary>
    /// Duplicate key (name) violation from MongoDB.
    /// </summary>
    private static bool isDuplicateKey(MongoWriteException ex)
    {
        return ex.WriteError?.Category == ServerErrorCategory.DuplicateKey;
    }

    //----+----+----+----+----+----+----+----+----+----+

    /// <summary>
    /// Put the seat-group edit area into create mode.
    /// </summary>
    private void setSeatGroupNewMode()
    {
        _editingSeatGroup = null;
        txtSeatGroupName.Text = "";
        btnSeatGroupSave.Content = L.i["SeatFee_BtnAdd"];
        btnSeatGroupCancel.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Start renaming a seat group (filling the edit box puts it into edit mode).
    /// </summary>
    private void onSeatGroupEditClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn) return;
        if (btn.Tag is not GroupItem item) return;

        _editingSeatGroup = item;
        txtSeatGroupName.Text = item.name;
        btnSeatGroupSave.Content = L.i["Common_Edit"];
        btnSeatGroupCancel.Visibility = Visibility.Visible;

        txtSeatGroupName.Focus();
        txtSeatGroupName.SelectAll();
    }

    private void onSeatGroupCancelClick(object sender, RoutedEventArgs e)
    {
        setSeatGroupNewMode();
    }

    private void onSeatGroupNameKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            if (_editingSeatGroup != null)
            {
                e.Handled = true;
                setSeatGroupNewMode();
            }
        }
        else if (e.Key == Key.Enter)
        {
            e.Handled = true;
            onSeatGroupSaveClick(btnSeatGroupSave, new RoutedEventArgs());
        }
    }

    private async void onSeatGroupSaveClick(object sender, RoutedEventArgs e)
    {
        if (_isSavingGroup) return;

        var win = Window.GetWindow(this);

        if (!checkReady(win, out string storeId)) return;

        string name = txtSeatGroupName.Text.Trim();
        string? error = validateGroupName(name);
        if (error != null)
        {
            Alert.info(win, error);
            return;
        }

        var editing = _editingSeatGroup;

        _isSavingGroup = true;
        btnSeatGroupSave.IsEnabled = false;
        try
        {
            // If there are unsaved grid edits, confirm saving them first (on add, loadAsync() rebuilds the grid)
            if (!await confirmDirtyAsync(win)) return;

            // Duplicate check in the store (skip the item being renamed itself)
            if (await SeatGroup.existsName(name, editing?._id))
            {
                Alert.info(win, L.i["SeatFee_ErrorSeatGroupDuplicate"]);
                return;
            }

            if (editing == null)
            {
                // Add a new seat group
                await SeatGroup.insert(storeId, name);
                SystemLog.write(SystemLogAction.SeatGroupCreated, name);
                wLogger.log($"[SeatGroup] Added a seat group. (name={name})");
            }
            else
            {
                // Update the name
                await SeatGroup.updateName(editing._id, name);
                SystemLog.write(SystemLogAction.SeatGroupEdited, name,
                    new Dictionary<string, string> { ["before"] = editing.name });
                wLogger.log($"[SeatGroup] Renamed a seat group. (_id={editing._id})");
            }
        }
        catch (MongoWriteException ex) when (isDuplicateKey(ex))
        {
            Alert.info(win, L.i["SeatFee_ErrorSeatGroupDuplicate"]);
            return;
        }
        catch (Exception ex)
        {
            wLogger.log(ex, "[SeatGroup] Failed to save a seat group.");
            Alert.info(win, L.i["SeatFee_SaveError"]);
            return;
        }
        finally
        {
            btnSeatGroupSave.IsEnabled = true;
            _isSavingGroup = false;
        }

        setSeatGroupNewMode();

        // On add, re-fetch and rebuild; on rename, only rewrite the cached string from memory
        // (rebuilding would discard grid edits, so don't re-fetch)
        if (editing == null)
        {
            await loadAsync();
        }
        else
        {
            editing.name = name;

            foreach (var c in _rows)
            {
                if (c._id == editing._id) c.name = name;
            }
        }
    }

    private async void onSeatGroupDeleteClick(object sender, RoutedEventArgs e)
    {
        var win = Window.GetWindow(this);

        if (sender is not Button btn) return;
        if (btn.Tag is not GroupItem item) return;

        if (!checkReady(win, out string _)) return;

        // If there are unsaved grid edits, confirm saving them first (loadAsync() rebuilds the grid and discards unsaved edits)
        if (!await confirmDirtyAsync(win)) return;

        try
        {
            // Fetch the store-wide per-group counts and check whether anyone is using it
            var seatCounts = await ClientLocal.getSeatGroupCountMap();
            if (seatCounts.TryGetValue(item._id, out int useCount) && useCount > 0)
            {
                // Prevent deleting a seat group in use
                Alert.info(win, L.i.f("SeatFee_SeatGroupInUseFormat", item.name, useCount));
                await loadAsync();
                return;
            }

            // Count the related combos
            long comboCount = await Combo.countBySeatGroup(item._id);

            // Confirm the deletion (if there are related combos, mention them in the message)
            string confirmMsg = comboCount > 0
                ? L.i.f("SeatFee_ConfirmDeleteSeatGroupComboFormat", item.name, comboCount)
                : L.i.f("SeatFee_ConfirmDeleteSeatGroupFormat", item.name);
            if (!Alert.confirm(win, confirmMsg)) return;

            await SeatGroup.deleteOneById(item._id);
            await ClientLocal.clearSeatGroup(item._id);

            // Detach the deleted seat group from combos
            await Combo.removeSeatGroup(item._id);

            SystemLog.write(SystemLogAction.SeatGroupDeleted, item.name);
            wLogger.log($"[SeatGroup] Deleted a seat group. (_id={item._id})");
        }
        catch (Exception ex)
        {
            wLogger.log(ex, "[SeatGroup] Failed to delete a seat group.");
            Alert.info(win, L.i["SeatFee_DeleteError"]);
        }

        if (_editingSeatGroup == item)
            setSeatGroupNewMode();

        await loadAsync();
    }

    private void onSeatGroupUpClick(object sender, RoutedEventArgs e) => moveSeatGroup(sender, -1);

    private void onSeatGroupDownClick(object sender, RoutedEventArgs e) => moveSeatGroup(sender, 1);

    private async Task moveSeatGroup(object sender, int delta)
    {
        var win = Window.GetWindow(this);

        if (sender is not Button btn) return;
        if (btn.Tag is not GroupItem item) return;

        if (!checkReady(win, out string _)) return;

        // If there are unsaved grid edits, ask whether to save them before reordering
        if (!await confirmDirtyAsync(win)) return;
        if (!moveItem(_seatGroups, item, delta)) return;

        try
        {
            await SeatGroup.updateSortOrders(_seatGroups.Select(i => i._id));
        }
        catch (Exception ex)
        {
            wLogger.log(ex, "[SeatGroup] Failed to reorder seat groups.");
            Alert.info(win, L.i["SeatFee_ReorderError"]);
        }

        await loadAsync();
    }

    /// <summary>
    /// Open the seat assignment dialog (which seats belong to this group).
    /// </summary>
    private async void onSeatGroupAssignClick(object sender, RoutedEventArgs e)
    {
        var win = Window.GetWindow(this);

        if (sender is not Button btn) return;
        if (btn.Tag is not GroupItem item) return;

        if (!checkReady(win, out _)) return;

        // Confirm saving unsaved grid edits first (prices are re-fetched after the dialog closes)
        if (!await confirmDirtyAsync(win)) return;

        var win2 = new SeatGroupAssignWindow(item._id) { Owner = win };
        win2.ShowDialog();

        if (win2.isChanged)
        {
            await loadAsync();
        }
    }

    //----+----+----+----+----+----+----+----+----+----+

    /// <summary>
    /// Put the member-group edit area into create mode.
    /// </summary>
    private void setMemberGroupNewMode()
    {
        _editingMemberGroup = null;
        txtMemberGroupName.Text = "";
        btnMemberGroupSave.Content = L.i["SeatFee_BtnAdd"];
        btnMemberGroupCancel.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Start renaming a member group (filling the edit box puts it into edit mode).
    /// </summary>
    private void onMemberGroupEditClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn) return;
        if (btn.Tag is not GroupItem item) return;

        _editingMemberGroup = item;
        txtMemberGroupName.Text = item.name;
        btnMemberGroupSave.Content = L.i["Common_Edit"];
        btnMemberGroupCancel.Visibility = Visibility.Visible;

        txtMemberGroupName.Focus();
        txtMemberGroupName.SelectAll();
    }

    private void onMemberGroupCancelClick(object sender, RoutedEventArgs e)
    {
        setMemberGroupNewMode();
    }

    private void onMemberGroupNameKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            if (_editingMemberGroup != null)
            {
                e.Handled = true;
                setMemberGroupNewMode();
            }
        }
        else if (e.Key == Key.Enter)
        {
            e.Handled = true;
            onMemberGroupSaveClick(btnMemberGroupSave, new RoutedEventArgs());
        }
    }

    private async void onMemberGroupSaveClick(object sender, RoutedEventArgs e)
    {
        if (_isSavingGroup) return;

        var win = Window.GetWindow(this);

        if (!checkReady(win, out string storeId)) return;

        string name = txtMemberGroupName.Text.Trim();
        string? error = validateGroupName(name);
        if (error != null)
        {
            Alert.info(win, error);
            return;
        }

        var editing = _editingMemberGroup;

        _isSavingGroup = true;
        btnMemberGroupSave.IsEnabled = false;
        try
        {
            // If there are unsaved grid edits, confirm saving them first (on add, loadAsync() rebuilds the grid)
            if (!await confirmDirtyAsync(win)) return;

            // Duplicate check in the store (skip the item being renamed itself)
            if (await MemberGroup.existsName(name, editing?._id))
            {
                Alert.info(win, L.i["SeatFee_ErrorMemberGroupDuplicate"]);
                return;
            }

            if (editing == null)
            {
                // Add a new member group
                await MemberGroup.insert(storeId, name);
                SystemLog.write(SystemLogAction.MemberGroupCreated, name);
                wLogger.log($"[MemberGroup] Added a member group. (name={name})");
            }
            else
            {
                // Update the name
                await MemberGroup.updateName(editing._id, name);
                SystemLog.write(SystemLogAction.MemberGroupEdited, name,
                    new Dictionary<string, string> { ["before"] = editing.name });
                wLogger.log($"[MemberGroup] Renamed a member group. (_id={editing._id})");
            }
        }
        catch (MongoWriteException ex) when (isDuplicateKey(ex))
        {
            Alert.info(win, L.i["SeatFee_ErrorMemberGroupDuplicate"]);
            return;
        }
        catch (Exception ex)
        {
            wLogger.log(ex, "[MemberGroup] Failed to save a member group.");
            Alert.info(win, L.i["SeatFee_SaveError"]);
            return;
        }
        finally
        {
            btnMemberGroupSave.IsEnabled = true;
            _isSavingGroup = false;
        }

        setMemberGroupNewMode();

        // On add, re-fetch and rebuild; on rename, only rewrite the cached string from memory
        // (rebuilding would discard grid edits, so don't re-fetch)
        if (editing == null)
        {
            await loadAsync();
        }
        else
        {
            editing.name = name;

            foreach (var c in _columns)
            {
                if (c._id == editing._id) c.name = name;
            }
        }
    }

    private async void onMemberGroupDeleteClick(object sender, RoutedEventArgs e)
    {
        var win = Window.GetWindow(this);

        if (sender is not Button btn) return;
        if (btn.Tag is not GroupItem item) return;

        if (!checkReady(win, out string _)) return;

        // Cannot delete the built-in default
        if (item.isDefault)
        {
            Alert.info(win, L.i["SeatFee_MemberGroupDefaultUndeletable"]);
            return;
        }

        // If there are unsaved grid edits, confirm saving them first (loadAsync() rebuilds the grid and discards unsaved edits)
        if (!await confirmDirtyAsync(win)) return;

        try
        {
            // Fetch the store-wide per-group member counts and check whether anyone belongs
            var memberCounts = await ClientAccount.getMemberGroupCountMap();
            if (memberCounts.TryGetValue(item._id, out int memberCount) && memberCount > 0)
            {
                // Prevent deleting a member group that's in use
                Alert.info(win, L.i.f("SeatFee_MemberGroupInUseFormat", item.name, memberCount));
                await loadAsync();
                return;
            }

            // Confirm the deletion
            if (!Alert.confirm(win, L.i.f("SeatFee_ConfirmDeleteMemberGroupFormat", item.name))) return;

            await MemberGroup.deleteOneById(item._id);

            // Remove the deleted group from every seatGroup's memberPrice
            await SeatGroup.removeMemberGroup(item._id);

            SystemLog.write(SystemLogAction.MemberGroupDeleted, item.name);
            wLogger.log($"[MemberGroup] Deleted a member group. (_id={item._id})");
        }
        catch (Exception ex)
        {
            wLogger.log(ex, "[MemberGroup] Failed to delete a member group.");
            Alert.info(win, L.i["SeatFee_DeleteError"]);
        }

        if (_editingMemberGroup == item)
            setMemberGroupNewMode();

        await loadAsync();
    }

    private void onMemberGroupUpClick(object sender, RoutedEventArgs e) => moveMemberGroup(sender, -1);

    private void onMemberGroupDownClick(object sender, RoutedEventArgs e) => moveMemberGroup(sender, 1);

    private async Task moveMemberGroup(object sender, int delta)
    {
        var win = Window.GetWindow(this);

        if (sender is not Button btn) return;
        if (btn.Tag is not GroupItem item) return;

        if (!checkReady(win, out string _)) return;

        // If there are unsaved grid edits, ask whether to save them before reordering
        if (!await confirmDirtyAsync(win)) return;
        if (!moveItem(_memberGroups, item, delta)) return;

        try
        {
            await MemberGroup.updateSortOrders(_memberGroups.Select(i => i._id));
        }
        catch (Exception ex)
        {
            wLogger.log(ex, "[MemberGroup] Failed to reorder member groups.");
            Alert.info(win, L.i["SeatFee_ReorderError"]);
        }

        await loadAsync();
    }

    /// <summary>
    /// Open the member assignment dialog (which members belong to this group).
    /// </summary>
    private async void onMemberGroupAssignClick(object sender, RoutedEventArgs e)
    {
        var win = Window.GetWindow(this);

        if (sender is not Button btn) return;
        if (btn.Tag is not GroupItem item) return;

        if (!checkReady(win, out _)) return;

        // Confirm saving unsaved grid edits first (prices are re-fetched after the dialog closes)
        if (!await confirmDirtyAsync(win)) return;

        var win2 = new MemberGroupAssignWindow(item._id) { Owner = win };
        win2.ShowDialog();

        if (win2.isChanged)
        {
            await loadAsync();
        }
    }
}
