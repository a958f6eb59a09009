using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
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

        private readonly Dictionary<string, CheckBox> _permissionBoxes = new Dictionary<string, CheckBox>(StringComparer.Ordinal);

        private string _formId = "";
        private string _formName = "";
        private string _formPhone = "";

        private bool _isFilling;

        public WorkerPanel()
        {
            InitializeComponent();

            listWorkers.ItemsSource = _items;
            buildPermissionBoxes();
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
            if (!IsVisible || !IsLoaded || hasDirty || hasPendingEdit)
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
        }

        /// <summary>
        /// One checkbox per permission, grouped as the permission tree is.
        /// </summary>
        private void buildPermissionBoxes()
        {
            foreach (PermissionNode group in Permission.tree)
            {
                TextBlock header = new TextBlock { Margin = new Thickness(0, 6, 0, 2), FontWeight = FontWeights.SemiBold };
                header.SetBinding(TextBlock.TextProperty, new Binding("[" + group.labelKey + "]") { Source = L.i });
                permissionPanel.Children.Add(header);

                WrapPanel boxes = new WrapPanel();
                foreach (PermissionNode leaf in group.children)
                {
                    CheckBox box = new CheckBox { Margin = new Thickness(0, 0, 16, 4), Tag = leaf.key };
                    box.SetBinding(ContentControl.ContentProperty, new Binding("[" + leaf.labelKey + "]") { Source = L.i });
                    box.Checked += onPermissionChanged;
                    box.Unchecked += onPermissionChanged;
                    _permissionBoxes[leaf.key] = box;
                    boxes.Children.Add(box);
                }
                permissionPanel.Children.Add(boxes);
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
            lblFormTitle.Text = WorkerItem.format(account);
        }

        private void fillForm(string id, string name, string phone, IEnumerable<string> permissions, bool isAdmin)
        {
            _formId = id;
            _formName = name;
            _formPhone = phone;

            _isFilling = true;
            try
            {
                txtId.Text = id;
                pwBox.Password = "";
                txtName.Text = name;
                txtPhone.Text = phone;

                HashSet<string> set = new HashSet<string>(permissions, StringComparer.Ordinal);
                foreach (KeyValuePair<string, CheckBox> pair in _permissionBoxes)
                {
                    // The admin has every permission.
                    pair.Value.IsChecked = isAdmin || set.Contains(pair.Key);
                    pair.Value.IsEnabled = !isAdmin;
                }
            }
            finally
            {
                _isFilling = false;
            }
        }

        private List<string> checkedPermissions()
        {
            return Permission.normalize(_permissionBoxes.Where(i => i.Value.IsChecked == true).Select(i => i.Key));
        }

        private void onPermissionChanged(object sender, RoutedEventArgs e)
        {
            if (_isFilling)
            {
                return;
            }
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
        // Mobile login

        /// <summary>
        /// Whether a mobile login was typed and not linked. This panel holds no mobile
        /// login input: binding a staff account to the mobile app goes through the
        /// host's mobile relay, which this tree does not include.
        /// </summary>
        public bool hasPendingMobileInput => false;

        /// <summary>The account a pending mobile login is for (none, see hasPendingMobileInput).</summary>
        public string pendingMobileTarget => "";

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
