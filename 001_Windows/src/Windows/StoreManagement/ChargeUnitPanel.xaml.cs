/*
 * Edits a store's client max charge and its list of charge unit amounts. It keeps a snapshot of
 * the last loaded or saved values beside the editable list, and dirty checks and saves compare
 * against that snapshot. Loading runs on Loaded and again each time the panel becomes visible
 * without pending edits, then rebuilds the box and list from the snapshot. Add, move and delete
 * change only the observable list. saveAsync writes only the changed fields, writes settings logs,
 * updates the snapshot, refreshes the client cache and rebuilds the view from the new snapshot.
 */
using BelvoVex.Models;
using MongoDB.Driver;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using norveRio;
using static BelvoVex.Models.SettingsField;

namespace BelvoVex.Windows.StoreManagement
{
    public partial class ChargeUnitPanel : UserControl, Utils.ILocalizable
    {
        /// <summary>
        /// Upper bound for a single unit, enforced in onUnitAddClick with its own error message.
        /// </summary>
        const long _maxUnit = 100_000_000;
        const long _maxClientMaxCharge = 100_000_000;
        const int _maxUnitCount = 24;

        StoreLocal? _store;

        /// <summary>
        /// Snapshot of the last loaded or saved values; hasDirty and saveAsync compare the current
        /// inputs against these two fields.
        /// </summary>
        long _savedClientMaxCharge;
        long[] _savedUnits = [];

        /// <summary>
        /// One collection backs both listUnits and listUnitPreview, so every edit shows in both
        /// lists.
        /// </summary>
        readonly ObservableCollection<UnitItem> _units = new();
        /// <summary>
        /// The key and args are stored instead of the rendered text so applyLanguage can render the
        /// same message again in the current language.
        /// </summary>
        string? _messageKey;
        object[] _messageArgs = [];

        public ChargeUnitPanel()
        {
            InitializeComponent();

            listUnits.ItemsSource = _units;
            listUnitPreview.ItemsSource = _units;

            Loaded += onLoaded;
            IsVisibleChanged += onIsVisibleChanged;
        }

        async void onLoaded(object sender, RoutedEventArgs e)
        {
            await loadAsync();
        }

        async void onIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Skips the reload when hidden, before the first load (onLoaded does that one), or
            // when edits are pending, because fill would overwrite them.
            if (!IsVisible || !IsLoaded || hasDirty) return;

            await loadAsync();
        }

        public bool hasDirty
        {
            get
            {
                // Both sides fall back to 20,000,000, so a missing store record and a box with no
                // positive value compare as equal.
                if (parseClientMaxCharge() != _savedClientMaxCharge) return true;

                // SequenceEqual is order-sensitive, so reordering units with the up and down
                // buttons counts as a change even when the amounts are the same.
                return !_units.Select(i => i.value).SequenceEqual(_savedUnits);
            }
        }

        async Task loadAsync()
        {
            if (!Global.isDbReady) return;

            string storeId = Global.settings.storeId;
            if (string.IsNullOrEmpty(storeId)) return;

            try
            {
                _store = await StoreLocal.getById(storeId);
            }
            catch (System.Exception ex)
            {
                wLogger.log(ex, "[Fee] Failed to load the charge unit settings.");
                return;
            }

            // A null store falls back to 20,000,000 and the default units.
            _savedClientMaxCharge = _store?.getClientMaxCharge() ?? 20_000_000;
            _savedUnits = (_store?.getChargeUnits() ?? Lanrenor.Money.defaultUnits).ToArray();

            fill();
        }

        void fill()
        {
            // Discards any edits and resets the box, list, input and message from the saved
            // snapshot.
            clientMaxChargeBox.Text = Lanrenor.Money.format(_savedClientMaxCharge);

            _units.Clear();
            foreach (long unit in _savedUnits) _units.Add(new UnitItem(unit));

            unitBox.Text = "";
            hideUnitMessage();
            updateUnitEmpty();
        }

        long parseClientMaxCharge()
        {
            long value = Lanrenor.Money.parse(clientMaxChargeBox.Text, _maxClientMaxCharge);
            // A result of zero or less becomes the 20,000,000 default, matching the fallback used
            // in loadAsync.
            return value <= 0 ? 20_000_000 : value;
        }

        void onUnitKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter) return;

            onUnitAddClick(sender, e);
            e.Handled = true;
        }

        void onUnitAddClick(object sender, RoutedEventArgs e)
        {
            // The cap passed here is long.MaxValue, and _maxUnit is checked separately below so
            // that case can show its own message.
            long amount = Lanrenor.Money.parse(unitBox.Text, long.MaxValue);
            if (amount <= 0)
            {
                showUnitMessage("ChargeUnit_ErrorEmpty");
                return;
            }

            if (amount > _maxUnit)
            {
                showUnitMessage("ChargeUnit_ErrorMaxFormat", Lanrenor.Money.format(_maxUnit));
                return;
            }

            // The checks run in a fixed order (non-positive, too large, duplicate, list full), and
            // only the first one that fails shows a message.
            if (_units.Any(i => i.value == amount))
            {
                showUnitMessage("ChargeUnit_ErrorDuplicate");
                return;
            }

            if (_units.Count >= _maxUnitCount)
            {
                showUnitMessage("ChargeUnit_ErrorCountFormat", _maxUnitCount);
                return;
            }

            // Inserts before the first unit that is not smaller: with [100, 500, 1000] and 700,
            // index stops at 2, giving [100, 500, 700, 1000]; after manual moves the list may be
            // unsorted, and the same rule still applies.
            int index = 0;
            while (index < _units.Count && _units[index].value < amount) index++;

            _units.Insert(index, new UnitItem(amount));

            unitBox.Text = "";
            unitBox.Focus();
            hideUnitMessage();
            updateUnitEmpty();
        }

        void onUnitUpClick(object sender, RoutedEventArgs e) => moveUnit(sender, -1);
        void onUnitDownClick(object sender, RoutedEventArgs e) => moveUnit(sender, 1);

        void moveUnit(object sender, int delta)
        {
            // The button's Tag carries the UnitItem of its row.
            if ((sender as FrameworkElement)?.Tag is not UnitItem item) return;

            int index = _units.IndexOf(item);
            int target = index + delta;

            // An index of -1 means the item is no longer in the list; moves past either end, such
            // as Up on the first row (target -1), are ignored.
            if (index < 0 || target < 0 || target >= _units.Count) return;

            _units.Move(index, target);
        }

        void onUnitDeleteClick(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.Tag is not UnitItem item) return;

            _units.Remove(item);

            hideUnitMessage();
            updateUnitEmpty();
        }

        void updateUnitEmpty()
        {
            lblUnitEmpty.Visibility = _units.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        void showUnitMessage(string key, params object[] args)
        {
            _messageKey = key;
            _messageArgs = args;

            renderUnitMessage();
        }

        void hideUnitMessage()
        {
            _messageKey = null;
            renderUnitMessage();
        }

        void renderUnitMessage()
        {
            if (_messageKey == null)
            {
                lblUnitMessage.Visibility = Visibility.Collapsed;
                return;
            }

            lblUnitMessage.Text = L.i.f(_messageKey, _messageArgs);
            lblUnitMessage.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Only the unit message depends on language here, so re-rendering it is the whole update.
        /// </summary>
        public void applyLanguage() => renderUnitMessage();

        public async Task<bool> saveAsync()
        {
            // With no database, this reports success only when there is nothing to save.
            if (!Global.isDbReady) return !hasDirty;
            if (!hasDirty) return true;

            string storeId = Global.settings.storeId;
            // Returns false and keeps the edits, so hasDirty stays true.
            if (string.IsNullOrEmpty(storeId)) return false;

            long clientMaxCharge = parseClientMaxCharge();
            List<long> units = _units.Select(i => i.value).ToList();
            // Each change is computed separately so the update sets only the fields that changed.
            bool unitsChanged = !units.SequenceEqual(_savedUnits);
            bool clientMaxChargeChanged = clientMaxCharge != _savedClientMaxCharge;

            try
            {
                var updates = new List<UpdateDefinition<StoreLocal>>();
                if (unitsChanged) updates.Add(StoreLocal.U.Set(i => i.chargeUnits, units));
                if (clientMaxChargeChanged) updates.Add(StoreLocal.U.Set(i => i.clientMaxCharge, clientMaxCharge));

                await StoreLocal.updateOneById(storeId, true, StoreLocal.U.Combine(updates));
            }
            catch (System.Exception ex)
            {
                wLogger.log(ex, "[Fee] Failed to save the charge unit settings.");
                return false;
            }

            // Both settings logs are written on every successful save, whichever field changed.
            SystemLog.writeSettings(ChargeUnits,
                string.Join(" / ", _savedUnits.Select(Lanrenor.Money.format)),
                string.Join(" / ", units.Select(Lanrenor.Money.format)));

            SystemLog.writeSettings(ClientMaxCharge, _savedClientMaxCharge, clientMaxCharge);

            // Advancing the snapshot makes hasDirty false until the next edit.
            _savedClientMaxCharge = clientMaxCharge;
            _savedUnits = units.ToArray();

            wLogger.log($"[Fee] Saved the charge unit settings. (clientMaxCharge={clientMaxCharge}, chargeUnits=[{string.Join(",", units)}])");

            await Prirafen.refreshClientCacheAsync();
            fill();
            return true;
        }
    }
}
