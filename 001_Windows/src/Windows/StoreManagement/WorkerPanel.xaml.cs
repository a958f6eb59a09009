using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using BelvoVex.Controls;
using BelvoVex.Models;
using MongoDB.Driver;
using BelvoVex.Utils;

namespace BelvoVex.Windows.StoreManagement
{
    /// <summary>
    /// Worker panel in the store-management window: the staff accounts on the
    /// left, the picked account (or a new one) and its permissions on the right.
    /// Account details are applied with their own button (a pending edit);
    /// permission changes are kept per account until the window is saved.
    /// The staff mobile logins are kept by the central server and changed there at once.
    /// </summary>
    public partial class WorkerPanel : UserControl, ILocalizable
    {
        private readonly ObservableCollection<WorkerItem> _items = new ObservableCollection<WorkerItem>();

        /// <summary>The account open in the form; null while a new account is being entered.</summary>
        private WorkerItem _editing;

        /// <summary>Permission choices not saved yet, per account id.</summary>
        private readonly Dictionary<string, List<string>> _permissionEdits = new Dictionary<string, List<string>>(StringComparer.Ordinal);

        /// <summary>Permissions ticked for the new account.</summary>
        private List<string> _newPermissions = Permission.defaults.ToList();

        /// <summary>The permission tree: each group row followed by its permission rows.</summary>
        private readonly List<PermissionRow> _permissionRows = new List<PermissionRow>();

        private string _formId = "";
        private string _formName = "";
        private string _formPhone = "";

        public WorkerPanel()
        {
            InitializeComponent();

            listWorkers.ItemsSource = _items;
            buildPermissionRows();
            setNewMode();

            Loaded += onLoaded;
            IsVisibleChanged += onIsVisibleChanged;
        }

        private async void onLoaded(object sender, RoutedEventArgs e)
        {
            await loadAsync();
        }

        private async void onIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Left exactly as it is, until it is saved or cancelled.
            if (!IsVisible || !IsLoaded || hasDirty || hasPendingEdit || hasPendingMobileInput)
            {
                return;
            }
            await loadAsync();
        }

        public void applyLanguage()
        {
            foreach (WorkerItem item in _items)
            {
                item.refreshMobileText();
            }
            foreach (PermissionRow row in _permissionRows)
            {
                row.refreshLabel();
            }
            lblFormTitle.Text = _editing == null ? L.i["Worker_NewTitle"] : WorkerItem.format(_editing.account);
        }

        // ---------------------------------------------------------------------
        // Loading

        private async Task loadAsync(string selectId = null)
        {
            if (!Global.isDbReady)
            {
                return;
            }

            List<Account> accounts;
            try
            {
                accounts = await Account.getList();
            }
            catch (Exception ex)
            {
                norveRio.wLogger.log(ex, "[Worker] Failed to load the staff accounts.");
                return;
            }

            string keepId = selectId ?? _editing?.account._id;
            _items.Clear();
            foreach (Account account in accounts
                .OrderBy(i => i._id == Permission.adminId ? 0 : 1)
                .ThenBy(i => i._id, StringComparer.OrdinalIgnoreCase))
            {
                _items.Add(new WorkerItem { account = account });
            }

            WorkerItem keep = _items.FirstOrDefault(i => i.account._id == keepId);
            if (keep != null)
            {
                listWorkers.SelectedItem = keep;
            }
            else
            {
                setNewMode();
            }

            await loadMobileAsync();
        }

        /// <summary>
        /// Asks the central server for the store's staff mobile logins. A login counts for the
        /// account it was bound to only while the account's registration time still matches.
        /// When central can't be reached, the rows stay unknown and the panel says so.
        /// </summary>
        private async Task loadMobileAsync()
        {
            List<StaffMobile.Binding> bindings = await StaffMobile.getListAsync();
            lblMobileError.Visibility = bindings == null ? Visibility.Visible : Visibility.Collapsed;
            if (bindings == null)
            {
                return;
            }
            foreach (WorkerItem item in _items)
            {
                StaffMobile.Binding bound = bindings.FirstOrDefault(i => i.accountId == item.account._id
                    && i.regMs == MobileAccountGateway.regMs(item.account));
                item.setMobile(true, bound?.loginId);
            }
        }

        /// <summary>
        /// The permission tree: a row per group, and under it a row per permission.
        /// </summary>
        private void buildPermissionRows()
        {
            foreach (PermissionNode group in Permission.tree)
            {
                PermissionRow groupRow = new PermissionRow(group, null);
                _permissionRows.Add(groupRow);
                foreach (PermissionNode leaf in group.children)
                {
                    PermissionRow row = new PermissionRow(leaf, groupRow);
                    groupRow.children.Add(row);
                    _permissionRows.Add(row);
                }
            }
            permissionList.ItemsSource = _permissionRows;
        }

        /// <summary>
        /// Ticks the given permissions and clears the rest; a permission whose required one is not
        /// ticked is cleared, as Permission.normalize does on save. Group states and counts follow.
        /// </summary>
        private void setPermissionRows(IEnumerable<string> keys)
        {
            HashSet<string> set = new HashSet<string>(Permission.normalize(keys), StringComparer.Ordinal);
            foreach (PermissionRow group in _permissionRows.Where(i => i.isGroup))
            {
                int on = 0;
                foreach (PermissionRow row in group.children)
                {
                    row.setChecked(set.Contains(row.node.key));
                    on += row.isChecked == true ? 1 : 0;
                }
                group.setCount(on, group.children.Count);
                group.setChecked(on == 0 ? false : on == group.children.Count ? true : null);
            }
        }

        // ---------------------------------------------------------------------
        // The form

        private void setNewMode()
        {
            _editing = null;
            listWorkers.SelectedItem = null;
            fillForm("", "", "", _newPermissions, isAdmin: false);
            txtId.IsReadOnly = false;
            mobilePanel.DataContext = null;
            mobilePanel.Visibility = Visibility.Collapsed;
            lblFormTitle.Text = L.i["Worker_NewTitle"];
        }

        private void setEditMode(WorkerItem item)
        {
            _editing = item;
            Account account = item.account;
            List<string> permissions = _permissionEdits.TryGetValue(account._id, out List<string> edited)
                ? edited
                : Permission.normalize(account.permissions);
            fillForm(account._id, account.getName() ?? "", account.getPhone() ?? "", permissions, Permission.isAdmin(account));
            txtId.IsReadOnly = true;
            mobilePanel.DataContext = item;
            mobilePanel.Visibility = Visibility.Visible;
            lblFormTitle.Text = WorkerItem.format(account);
        }

        private void fillForm(string id, string name, string phone, IEnumerable<string> permissions, bool isAdmin)
        {
            _formId = id;
            _formName = name;
            _formPhone = phone;

            txtId.Text = id;
            pwBox.Password = "";
            txtName.Text = name;
            txtPhone.Text = phone;
            txtMobileId.Text = "";
            pwMobile.Password = "";

            // The admin has every permission.
            setPermissionRows(isAdmin ? Permission.leaves.Select(i => i.key) : permissions);
            permissionList.IsEnabled = !isAdmin;
        }

        private List<string> checkedPermissions()
        {
            return Permission.normalize(_permissionRows.Where(i => !i.isGroup && i.isChecked == true).Select(i => i.node.key));
        }

        private void onPermissionExpandClick(object sender, RoutedEventArgs e)
        {
            if (sender is Button { Tag: PermissionRow row })
            {
                row.toggleExpanded();
            }
        }

        /// <summary>
        /// A group ticks or clears all its permissions; a permission is ticked or cleared alone.
        /// </summary>
        private void onPermissionClick(object sender, RoutedEventArgs e)
        {
            if (sender is not CheckBox { Tag: PermissionRow row } box)
            {
                return;
            }
            HashSet<string> set = new HashSet<string>(checkedPermissions(), StringComparer.Ordinal);
            bool isOn = row.isChecked != true;
            foreach (PermissionRow target in row.isGroup ? row.children : new List<PermissionRow> { row })
            {
                if (isOn)
                {
                    set.Add(target.node.key);
                }
                else
                {
                    set.Remove(target.node.key);
                }
            }
            setPermissionRows(set);
            // The box shows the row again, even when the rule left it as it was.
            box.SetCurrentValue(ToggleButton.IsCheckedProperty, row.isChecked);

            if (_editing == null)
            {
                _newPermissions = checkedPermissions();
            }
            else
            {
                _permissionEdits[_editing.account._id] = checkedPermissions();
            }
        }

        private void onWorkerSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (listWorkers.SelectedItem is WorkerItem item && item != _editing)
            {
                setEditMode(item);
            }
        }

        private void onAddClick(object sender, RoutedEventArgs e)
        {
            setNewMode();
            txtId.Focus();
        }

        private void onCancelEditClick(object sender, RoutedEventArgs e)
        {
            if (_editing == null)
            {
                setNewMode();
            }
            else
            {
                setEditMode(_editing);
            }
        }

        private async void onApplyClick(object sender, RoutedEventArgs e)
        {
            await applyPendingEditAsync();
        }

        // ---------------------------------------------------------------------
        // Pending edit (account details)

        /// <summary>
        /// Whether the account details in the form were changed and not applied.
        /// </summary>
        public bool hasPendingEdit
        {
            get
            {
                return txtId.Text.Trim() != _formId
                    || txtName.Text.Trim() != _formName
                    || txtPhone.Text.Trim() != _formPhone
                    || pwBox.Password.Length > 0;
            }
        }

        /// <summary>
        /// The account the pending edit is for.
        /// </summary>
        public string pendingEditTarget => _editing != null ? WorkerItem.format(_editing.account) : txtId.Text.Trim();

        /// <summary>
        /// Applies the account details in the form: creates the new account or updates the picked one.
        /// </summary>
        public async Task<bool> applyPendingEditAsync()
        {
            Window win = Window.GetWindow(this);
            if (!Global.isDbReady)
            {
                Alert.info(win, L.i["Common_DbNotReady"]);
                return false;
            }

            string id = txtId.Text.Trim().ToLowerInvariant();
            string pw = pwBox.Password.Trim();
            string name = txtName.Text.Trim();
            string phone = txtPhone.Text.Trim();

            btnApply.IsEnabled = false;
            try
            {
                if (_editing == null)
                {
                    if (id.Length == 0 || pw.Length == 0)
                    {
                        Alert.info(win, L.i["Login_ErrorIdPwRequired"]);
                        return false;
                    }
                    if (await Account.existsById(id))
                    {
                        Alert.info(win, L.i["Worker_ErrorIdDuplicate"]);
                        return false;
                    }

                    await Account.insert(new Account
                    {
                        _id = id,
                        pw = Account.hashPassword(pw),
                        name = Global.encDec.encryptStr(name),
                        phone = phone.Length == 0 ? null : Global.encDec.encryptStr(phone),
                        registrationDate = DateTime.UtcNow,
                        permissions = _newPermissions.ToList(),
                        permissionsRev = 5,       // Already in the new tree — no zero-default migration runs.
                    });
                    SystemLog.write(SystemLogAction.StaffCreated, id);
                    norveRio.wLogger.log($"[Worker] Added a staff account. (id={id})");
                    _newPermissions = Permission.defaults.ToList();
                }
                else
                {
                    Account account = _editing.account;
                    var update = Account.U.Set(i => i.name, Global.encDec.encryptStr(name))
                        .Set(i => i.phone, phone.Length == 0 ? null : Global.encDec.encryptStr(phone));
                    if (pw.Length > 0)
                    {
                        update = update.Set(i => i.pw, Account.hashPassword(pw)).Unset(i => i.pwLegacy);
                    }
                    await Account.updateOneById(account._id, false, update);
                    SystemLog.write(SystemLogAction.StaffEdited, account._id);
                    norveRio.wLogger.log($"[Worker] Edited a staff account. (id={account._id}, password={pw.Length > 0})");
                    id = account._id;
                }
            }
            catch (Exception ex)
            {
                norveRio.wLogger.log(ex, $"[Worker] Failed to apply a staff account. (id={id})");
                Alert.info(win, L.i["Store_SaveFailed"]);
                return false;
            }
            finally
            {
                btnApply.IsEnabled = true;
            }

            // Read the list again; unsaved permission choices of other accounts stay as they are.
            _editing = null;
            await loadAsync(id);
            return true;
        }

        // ---------------------------------------------------------------------
        // Mobile login (central server)

        /// <summary>
        /// Whether a mobile login id or password was typed for the picked account and not applied.
        /// </summary>
        public bool hasPendingMobileInput => _editing != null && (txtMobileId.Text.Trim().Length > 0 || pwMobile.Password.Length > 0);

        /// <summary>The account a pending mobile login is for.</summary>
        public string pendingMobileTarget => _editing != null ? WorkerItem.format(_editing.account) : "";

        private async void onMobileCreateClick(object sender, RoutedEventArgs e)
        {
            await applyMobileAsync(isCreate: true);
        }

        private async void onMobileLinkClick(object sender, RoutedEventArgs e)
        {
            await applyMobileAsync(isCreate: false);
        }

        /// <summary>
        /// Creates a mobile login for the picked account, or links an existing one, with the typed login id and password.
        /// </summary>
        private async Task applyMobileAsync(bool isCreate)
        {
            WorkerItem item = _editing;
            if (item == null)
            {
                return;
            }
            string loginId = txtMobileId.Text.Trim();
            string pw = pwMobile.Password.Trim();
            if (loginId.Length == 0 || pw.Length == 0)
            {
                Alert.info(Window.GetWindow(this), L.i["Login_ErrorIdPwRequired"]);
                return;
            }

            mobilePanel.IsEnabled = false;
            Lanrenor.ClientAccountResult result = isCreate
                ? await StaffMobile.createAsync(item.account, loginId, Account.hashPassword(pw))
                : await StaffMobile.linkAsync(item.account, loginId, Account.hashPassword(pw));
            mobilePanel.IsEnabled = true;
            if (!showMobileResult(result))
            {
                return;
            }

            item.setMobile(true, loginId);
            SystemLog.write(isCreate ? SystemLogAction.StaffMobileCreated : SystemLogAction.StaffMobileLinked, item.account._id);
            norveRio.wLogger.log($"[Worker] {(isCreate ? "Created" : "Linked")} a staff mobile login. (id={item.account._id}, loginId={loginId})");
            if (item == _editing)
            {
                txtMobileId.Text = "";
                pwMobile.Password = "";
            }
        }

        private async void onMobileUnlinkClick(object sender, RoutedEventArgs e)
        {
            WorkerItem item = _editing;
            if (item == null || !item.isMobileBound
                || !Alert.confirm(Window.GetWindow(this), L.i.f("Mobile_UnlinkConfirmFormat", item.displayName)))
            {
                return;
            }

            mobilePanel.IsEnabled = false;
            Lanrenor.ClientAccountResult result = await StaffMobile.unlinkAsync(item.account);
            mobilePanel.IsEnabled = true;
            if (!showMobileResult(result))
            {
                return;
            }

            item.setMobile(true, null);
            SystemLog.write(SystemLogAction.StaffMobileUnlinked, item.account._id);
            norveRio.wLogger.log($"[Worker] Unlinked a staff mobile login. (id={item.account._id})");
        }

        /// <summary>Says why central refused or could not be reached; true when it was done.</summary>
        private bool showMobileResult(Lanrenor.ClientAccountResult result)
        {
            string key = result switch
            {
                Lanrenor.ClientAccountResult.Ok => null,
                Lanrenor.ClientAccountResult.CentralUnreachable => "Main_WarnCentralOffline",
                Lanrenor.ClientAccountResult.Duplicate => "Worker_ErrorIdDuplicate",
                Lanrenor.ClientAccountResult.NotFoundOrBadPassword => "Login_ErrorInvalid",
                Lanrenor.ClientAccountResult.Conflict => "Mobile_ErrorConflict",
                _ => "Store_SaveFailed",
            };
            if (key != null)
            {
                Alert.info(Window.GetWindow(this), L.i[key]);
            }
            return key == null;
        }

        // ---------------------------------------------------------------------
        // Permissions (saved with the window)

        private IEnumerable<(WorkerItem item, List<string> permissions)> changedPermissions()
        {
            foreach (KeyValuePair<string, List<string>> pair in _permissionEdits)
            {
                WorkerItem item = _items.FirstOrDefault(i => i.account._id == pair.Key);
                if (item != null && !pair.Value.SequenceEqual(Permission.normalize(item.account.permissions)))
                {
                    yield return (item, pair.Value);
                }
            }
        }

        /// <summary>
        /// Whether permission choices still need to be saved.
        /// </summary>
        public bool hasDirty => changedPermissions().Any();

        /// <summary>
        /// Saves the permission choices of every account they were changed for.
        /// </summary>
        public async Task<bool> saveAsync()
        {
            List<(WorkerItem item, List<string> permissions)> changed = changedPermissions().ToList();
            if (changed.Count == 0)
            {
                return true;   // Nothing there to save.
            }
            if (!Global.isDbReady)
            {
                return false;
            }

            foreach ((WorkerItem item, List<string> permissions) in changed)
            {
                try
                {
                    await Account.updateOneById(item.account._id, false, Account.U.Set(i => i.permissions, permissions));
                }
                catch (Exception ex)
                {
                    norveRio.wLogger.log(ex, $"[Worker] Failed to save the permissions. (id={item.account._id})");
                    return false;
                }

                SystemLog.write(SystemLogAction.StaffPermissionChanged, item.account._id);
                item.account.permissions = permissions;
                _permissionEdits.Remove(item.account._id);

                // The signed-in staff gets the new permissions at once.
                if (Global.currentAccount != null && Global.currentAccount._id == item.account._id)
                {
                    Global.currentAccount.permissions = permissions;
                }
            }

            norveRio.wLogger.log($"[Worker] Saved the permissions. (count={changed.Count})");
            return true;
        }

        // ---------------------------------------------------------------------
        // Delete

        private async void onDeleteClick(object sender, RoutedEventArgs e)
        {
            if (sender is not Button { Tag: WorkerItem item } || !item.canDelete)
            {
                return;
            }
            Window win = Window.GetWindow(this);
            if (!Global.isDbReady)
            {
                Alert.info(win, L.i["Common_DbNotReady"]);
                return;
            }
            if (!Alert.confirm(win, L.i.f("Worker_DeleteConfirmFormat", item.displayName)))
            {
                return;
            }

            try
            {
                await Account.deleteOneById(item.account._id);
            }
            catch (Exception ex)
            {
                norveRio.wLogger.log(ex, $"[Worker] Failed to delete a staff account. (id={item.account._id})");
                Alert.info(win, L.i["Store_SaveFailed"]);
                return;
            }

            SystemLog.write(SystemLogAction.StaffDeleted, item.account._id);
            norveRio.wLogger.log($"[Worker] Deleted a staff account. (id={item.account._id})");
            _permissionEdits.Remove(item.account._id);
            if (_editing == item)
            {
                _editing = null;
            }
            await loadAsync();
        }
    }
}
