/*
 * Shows the currently open shift (owner, start time, revenue per payment method, unpaid preparing
 * sales, pending stock edits) and hands it over to another staff account verified by id and
 * password. On load it checks the database, runs loadAsync behind a busy indicator, and render
 * then fills the labels from the cached _open, _ownerName and _totals. Stock edits collect in
 * _stockEdits, which ShiftStockWindow receives by reference, and are written only during
 * submission. On submit, handOverAsync re-reads the open shift and its totals and refuses with a
 * localized message if they differ from what was shown. On success it sets handedTo and
 * DialogResult.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using BelvoVex.Controls;
using BelvoVex.Models;
using BelvoVex.Utils;
using Lanrenor;
using norveRio;

namespace BelvoVex.Windows
{
    public partial class ShiftHandoverWindow : Window
    {
        /// <summary>
        /// Null when no shift is open; handOverAsync compares its _id with a fresh read to detect a
        /// shift that changed while the window was open.
        /// </summary>
        private Shift _open;
        private string _ownerName = "";
        /// <summary>
        /// Totals as last displayed; each mismatch found in handOverAsync replaces them, so the
        /// render after a refusal shows the new amounts.
        /// </summary>
        private RevenueTotals _totals = new RevenueTotals();
        /// <summary>
        /// The list is passed by reference to ShiftStockWindow, which fills it; nothing in this
        /// window clears it.
        /// </summary>
        private readonly List<ShiftStockEdit> _stockEdits = new();
        /// <summary>
        /// Created on the first close attempt; its predicate reads the edit count at each close,
        /// not at creation.
        /// </summary>
        private UnsavedCloseGuard? _closeGuard;

        public Account? handedTo { get; private set; }

        public ShiftHandoverWindow()
        {
            InitializeComponent();
            Loaded += onLoaded;
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            _closeGuard ??= new UnsavedCloseGuard(this, () => _stockEdits.Count > 0);
            // When the guard cancels the close, base closing is skipped.
            if (_closeGuard.blocks(e)) return;
            base.OnClosing(e);
        }

        private async void onLoaded(object sender, RoutedEventArgs e)
        {
            if (!Global.isDbReady)
            {
                Alert.info(this, L.i["Common_DbNotReady"], L.i["Shift_Title"]);
                Close();
                return;
            }
            try
            {
                // A load failure is logged, and the window closes without ever rendering.
                await Busy.runAsync(this, L.i["Shift_BusyLoading"], () => loadAsync());
            }
            catch (Exception ex)
            {
                wLogger.log(ex, "[Shift] Failed to load the open shift.");
                Alert.info(this, L.i["Shift_LoadFailed"], L.i["Shift_Title"]);
                Close();
                return;
            }
            // Render and focus run only after a successful load.
            render();
            txtId.Focus();
        }

        private async Task loadAsync()
        {
            _open = await Shift.getOpenAsync();
            // Owner and totals are reset so that no values from an earlier shift survive when none
            // is open.
            if (_open == null)
            {
                _ownerName = "";
                _totals = new RevenueTotals();
                return;
            }
            _ownerName = await ShiftService.getOwnerNameAsync(_open);
            _totals = await ShiftService.getTotalsAsync(_open, DateTime.UtcNow);
        }

        private void render()
        {
            bool open = _open != null;
            openPanel.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
            noOpenText.Visibility = open ? Visibility.Collapsed : Visibility.Visible;
            // The open-shift labels stay hidden and unfilled when there is no shift.
            if (_open == null) return;

            lblOwner.Text = _ownerName;
            lblOwner.ToolTip = _ownerName;
            // The start is stored in UTC and shown in local time with a fixed year-month-day
            // hour:minute pattern, independent of culture.
            lblStart.Text = _open.startDate.ToLocalTime().ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture);
            lblCash.Text = Money.format(_totals.getAmount(PayMethod.Cash));
            lblCard.Text = Money.format(_totals.getAmount(PayMethod.Card));
            lblBank.Text = Money.format(_totals.getAmount(PayMethod.Bank));
            // Only the grand total gets the currency suffix.
            lblTotal.Text = Money.format(_totals.total) + "₫";
            renderUndelivered();
            renderStockPending();
        }

        private void renderUndelivered()
        {
            // Unpaid sale items still in the Preparing state.
            var unpaid = ProductOrderCache.all()
                .Where(i => i.getState() == ProductOrderState.Preparing && i.isUnpaidSale())
                .ToList();
            undeliveredBox.Visibility = unpaid.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            if (unpaid.Count == 0) return;

            // For example, 3 matching items of 50,000 each produce a count of "3" and the
            // formatted sum of 150,000.
            lblUndelivered.Text = L.i.f("Shift_UndeliveredFormat", unpaid.Count.ToString(System.Globalization.CultureInfo.InvariantCulture), Money.format(unpaid.Sum(i => i.totalAmount)));
        }

        private void onStockCheckClick(object sender, RoutedEventArgs e)
        {
            if (_open == null) return;
            // The dialog is modal, so the pending label is refreshed only after it closes and any
            // new edits are in the list.
            new ShiftStockWindow(_open, _ownerName, _stockEdits) { Owner = this }.ShowDialog();
            renderStockPending();
        }

        private void renderStockPending()
        {
            lblStockPending.Text = formatPending(_stockEdits);
            lblStockPending.Visibility = _stockEdits.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        public static string formatPending(IEnumerable<ShiftStockEdit> edits)
        {
            // Counts distinct products, so two edits to one product count as 1; an empty list
            // yields an empty string.
            int count = edits.Select(i => i._productId).Distinct().Count();
            return count == 0 ? "" : L.i.f("Shift_StockPendingFormat", count.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        private void onIdKeyDown(object sender, KeyEventArgs e)
        {
            // Enter jumps to the password box only while it is empty; otherwise the key is left
            // unhandled.
            if (e.Key != Key.Enter || pwBox.Password.Length > 0) return;
            e.Handled = true;
            pwBox.Focus();
        }

        private void onInputChanged(object sender, RoutedEventArgs e)
        {
            hideError();
        }

        private async void onSubmitClick(object sender, RoutedEventArgs e)
        {
            // The trimmed, lower-cased id and the trimmed password are written back so the fields
            // show exactly what gets verified.
            string id = txtId.Text.ToLower().Trim();
            string pw = pwBox.Password.Trim();
            txtId.Text = id;
            pwBox.Password = pw;

            if (id.Length == 0 || pw.Length == 0)
            {
                showError(L.i["Login_ErrorIdPwRequired"]);
                return;
            }
            if (!Global.isDbReady)
            {
                showError(L.i["Login_ErrorDbRequired"]);
                return;
            }

            string? error;
            try
            {
                error = await Busy.runAsync(this, L.i["Shift_BusyHandingOver"], () => handOverAsync(id, pw));
            }
            catch (Exception ex)
            {
                wLogger.log(ex, "[Shift] Failed to hand over the shift.");
                showError(L.i["Login_ErrorDbFailed"]);
                return;
            }
            if (error != null)
            {
                // A refusal may have refreshed _open or _totals, so the view is redrawn before the
                // error is shown.
                render();
                showError(error);
                return;
            }
            DialogResult = true;
        }

        // Returns an error message (already localized) when the handover was refused.
        private async Task<string?> handOverAsync(string id, string pw)
        {
            var next = await Account.verifyAsync(id, pw);
            if (next == null) return L.i["Login_ErrorInvalid"];
            if (Permission.isAdmin(next)) return L.i["Shift_ErrorAdminTarget"];

            var open = await Shift.getOpenAsync();
            // A different id, or a shift that opened or closed since loading, triggers a full
            // reload and a refusal.
            if (open?._id != _open?._id)
            {
                await loadAsync();
                return L.i["Shift_ErrorAmountChanged"];
            }
            if (open != null && open._counterAccountId == next._id)
                return L.i["Shift_ErrorSameStaff"];

            // Stock edits are applied before the handover; if they fail, the shift stays open.
            if (open != null && _stockEdits.Count > 0)
            {
                // The totals are checked again before the edits are written, so edits are never
                // applied against amounts that differ from those shown.
                var latest = await ShiftService.getTotalsAsync(open, DateTime.UtcNow);
                if (!isSame(latest, _totals))
                {
                    _totals = latest;
                    return L.i["Shift_ErrorAmountChanged"];
                }
                var applyError = await ShiftService.applyStockEditsAsync(_stockEdits);
                if (applyError != null)
                    return L.i.f("Shift_ErrorStockApplyFormat", applyError.Value.edit.productName, applyError.Value.result.getMessage());
            }

            // One timestamp serves for both the final totals and the handover, so both describe
            // the same moment.
            var now = DateTime.UtcNow;
            // With no open shift, the handover receives a null shift and empty totals, and the
            // comparison is skipped.
            var totals = open != null ? await ShiftService.getTotalsAsync(open, now) : new RevenueTotals();
            // A second check catches revenue that changed while the stock edits were being
            // applied.
            if (open != null && !isSame(totals, _totals))
            {
                _totals = totals;
                return L.i["Shift_ErrorAmountChanged"];
            }
            await ShiftService.handOverAsync(open, next, now, totals);
            handedTo = next;
            return null;
        }

        // Compares each payment method's amount and the total.
        private static bool isSame(RevenueTotals a, RevenueTotals b)
        {
            // Exact equality; any difference in one method or in the total counts as a change.
            return a.getAmount(PayMethod.Cash) == b.getAmount(PayMethod.Cash)
                && a.getAmount(PayMethod.Card) == b.getAmount(PayMethod.Card)
                && a.getAmount(PayMethod.Bank) == b.getAmount(PayMethod.Bank)
                && a.total == b.total;
        }

        private void showError(string message)
        {
            errorText.Text = message;
            errorText.Visibility = Visibility.Visible;
        }

        private void hideError()
        {
            // The null check lets this run before errorText has been assigned.
            if (errorText != null) errorText.Visibility = Visibility.Collapsed;
        }
    }
}
