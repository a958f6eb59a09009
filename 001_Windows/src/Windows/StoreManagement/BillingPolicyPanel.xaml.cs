using BelvoVex.Models;
using MongoDB.Driver;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using norveRio;

namespace BelvoVex.Windows.StoreManagement;

/// <summary>
/// Edits the store's billing policy: the minimum charge, the grace period and the payment methods
/// clients may use. All of them live on the StoreLocal document.
///
/// This panel owns its own load / save and dirty state
/// </summary>
public partial class BillingPolicyPanel : UserControl {
    /// <summary>
    /// Upper bound used when parsing the minimum charge box
    /// </summary>
    private const long _maxMinimumCharge = 10_000_000;

    /// <summary>
    /// Upper bound used when parsing the grace period box
    /// </summary>
    private const long _maxGraceMinutes = 120;

    /// <summary>
    /// The last store document loaded (null if not yet loaded)
    /// </summary>
    private StoreLocal? _store;

    /// <summary>
    /// The last saved minimum charge — the basis for hasDirty, and the oldValue for the log
    /// </summary>
    private long _savedMinimumCharge;

    /// <summary>
    /// The last saved grace period — the basis for hasDirty, and the oldValue for the log
    /// </summary>
    private int _savedGraceMinutes;

    /// <summary>
    /// The last saved client payment methods — the basis for hasDirty, and the oldValue for the log
    /// </summary>
    private Lanrenor.PayMethod[] _savedPayMethods = Lanrenor.PayMethods.clientDefault;

    /// <summary>
    /// Whether the payment-method checkboxes are being filled from the loaded value — while it is true, the Checked/Unchecked events are ignored
    /// </summary>
    private bool _filling;

    public BillingPolicyPanel() {
        InitializeComponent();
        fillPayMethods();

        Loaded += onLoaded;
        IsVisibleChanged += onIsVisibleChanged;
    }

    private async void onLoaded(object? sender, RoutedEventArgs e) {
        await loadAsync();
    }

    // Reload whenever the panel becomes visible again.
    // Skip it while there are unsaved edits so the numbers in the text boxes don't disappear.
    private async void onIsVisibleChanged(object? sender, DependencyPropertyChangedEventArgs e) {
        if (!IsVisible || !IsLoaded || hasDirty) {
            return;
        }

        await loadAsync();
    }

    /// <summary>
    /// Whether there are unsaved changes
    /// </summary>
    public bool hasDirty {
        get {
            return parseMinimumCharge() != _savedMinimumCharge
                || parseGraceMinutes() != _savedGraceMinutes
                || !readPayMethods().SequenceEqual(_savedPayMethods);
        }
    }

    private async Task loadAsync() {
        if (!Global.isDbReady) {
            return;
        }

        string? storeId = Global.settings.storeId;
        if (string.IsNullOrEmpty(storeId)) {
            return;
        }

        try {
            _store = await StoreLocal.getById(storeId);
        }
        catch (Exception ex) {
            wLogger.log(ex, "[Fee] Failed to load the billing policy.");
            return;
        }

        _savedMinimumCharge = _store?.minimumCharge ?? 0;
        _savedGraceMinutes = _store?.getGraceMinutes() ?? 5;
        _savedPayMethods = _store?.getClientPayMethods() ?? Lanrenor.PayMethods.clientDefault;
        fill();
    }

    /// <summary>
    /// Applies the saved values to the text boxes and the payment-method checkboxes (used both after loading and after a save)
    /// </summary>
    private void fill() {
        minimumChargeBox.Text = Lanrenor.Money.format(_savedMinimumCharge);
        graceMinutesBox.Text = _savedGraceMinutes.ToString();
        fillPayMethods();
    }

    /// <summary>
    /// Applies the saved payment methods to the checkboxes. The IsChecked assignments raise
    /// Checked/Unchecked, which is why onPayMethodChanged has to return early while _filling is set
    /// </summary>
    private void fillPayMethods() {
        _filling = true;
        try {
            checkPayCash.IsChecked = _savedPayMethods.Contains(Lanrenor.PayMethod.Cash);
            checkPayBank.IsChecked = _savedPayMethods.Contains(Lanrenor.PayMethod.Bank);
            checkPayCard.IsChecked = _savedPayMethods.Contains(Lanrenor.PayMethod.Card);
            checkPayWallet.IsChecked = _savedPayMethods.Contains(Lanrenor.PayMethod.Wallet);
        }
        finally {
            _filling = false;
        }
    }

    /// <summary>
    /// The minimum charge currently in the text box, parsed with _maxMinimumCharge as the upper bound
    /// </summary>
    private long parseMinimumCharge() {
        return Lanrenor.Money.parse(minimumChargeBox.Text, _maxMinimumCharge);
    }

    /// <summary>
    /// The grace period currently in the text box, parsed with _maxGraceMinutes as the upper bound
    /// </summary>
    private int parseGraceMinutes() {
        return (int)Lanrenor.Money.parse(graceMinutesBox.Text, _maxGraceMinutes);
    }

    /// <summary>
    /// Reads the checked payment methods in their fixed numeric order, so the saved array is
    /// deterministic whatever order the checkboxes were ticked in
    /// </summary>
    private Lanrenor.PayMethod[] readPayMethods() {
        List<int> selection = new();

        if (checkPayCash.IsChecked == true) {
            selection.Add((int)Lanrenor.PayMethod.Cash);
        }
        if (checkPayBank.IsChecked == true) {
            selection.Add((int)Lanrenor.PayMethod.Bank);
        }
        if (checkPayCard.IsChecked == true) {
            selection.Add((int)Lanrenor.PayMethod.Card);
        }
        if (checkPayWallet.IsChecked == true) {
            selection.Add((int)Lanrenor.PayMethod.Wallet);
        }

        return Lanrenor.PayMethods.normalizeClient(selection, Lanrenor.PayMethods.clientDefault);
    }

    // When none of cash, bank or card is left ticked, the box that was just unticked is ticked again
    private void onPayMethodChanged(object? sender, RoutedEventArgs e) {
        if (_filling) {
            return;
        }

        if (checkPayCash.IsChecked == true || checkPayBank.IsChecked == true || checkPayCard.IsChecked == true) {
            return;
        }

        ((CheckBox)sender!).IsChecked = true;
    }

    /// <summary>
    /// Saves the billing policy and writes the change log; returns false when the store is unknown or the update failed
    /// </summary>
    public async Task<bool> saveAsync() {
        if (!Global.isDbReady) {
            return !hasDirty;
        }
        if (!hasDirty) {
            return true;
        }

        string? storeId = Global.settings.storeId;
        if (string.IsNullOrEmpty(storeId)) {
            return false;
        }

        long minimumCharge = parseMinimumCharge();
        int graceMinutes = parseGraceMinutes();
        Lanrenor.PayMethod[] payMethods = readPayMethods();
        bool isPayMethodsChanged = !payMethods.SequenceEqual(_savedPayMethods);
        try {
            List<MongoDB.Driver.UpdateDefinition<StoreLocal>> updates = [
                StoreLocal.U.Set((StoreLocal i) => i.minimumCharge, minimumCharge),
                StoreLocal.U.Set((StoreLocal i) => i.graceMinutes, graceMinutes)
            ];
            if (isPayMethodsChanged) {
                updates.Add(StoreLocal.U.Set((StoreLocal i) => i.clientPayMethods, payMethods.Select(m => (int)m).ToList()));
            }
            await StoreLocal.updateOneById(storeId, true, StoreLocal.U.Combine(updates));
        }
        catch (Exception ex) {
            wLogger.log(ex, "[Fee] Failed to save the billing policy.");
            return false;
        }

        SystemLog.writeSettings(SettingsField.MinimumCharge, _savedMinimumCharge, minimumCharge);
        SystemLog.writeSettings(SettingsField.GraceMinutes, _savedGraceMinutes, graceMinutes);
        SystemLog.writeSettings(SettingsField.ClientPayMethods, Lanrenor.PayMethods.toMask(_savedPayMethods), Lanrenor.PayMethods.toMask(payMethods));

        _savedMinimumCharge = minimumCharge;
        _savedGraceMinutes = graceMinutes;
        _savedPayMethods = payMethods;
        wLogger.log($"[Fee] Saved the billing policy. (minimumCharge={minimumCharge}, graceMinutes={graceMinutes}, clientPayMethods=[{string.Join(",", payMethods.Select(m => (int)m))}])");

        fill();

        if (isPayMethodsChanged) {
            await Prirafen.refreshClientCacheAsync();
        }

        return true;
    }
}
