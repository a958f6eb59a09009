using Lanrenor;
using BelvoVex.Controls;
using BelvoVex.Models;
using BelvoVex.Utils;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using norveRio;

namespace BelvoVex.Windows
{
    /// <summary>
    /// Dialog that changes a charge ledger's recorded payment method.
    /// Opens only after the preconditions are re-checked on freshly loaded facts.
    /// </summary>
    public partial class PayMethodChangeWindow:Window
    {
        #region Properties
        /// <summary>Whether the method was changed and the DB reported a modified document.</summary>
        public bool isSaved { get; private set; }
        /// <summary>Loaded ledger; the dialog only runs against charge ledgers with matching facts.</summary>
        private readonly Ledger _ledger;
        /// <summary>
        /// Current button-lock state. Also gates re-enabling the button on
        /// method-radio changes while a request is in flight.
        /// </summary>
        private bool _isSubmitting;
        #endregion

        #region Constructor
        /// <summary>Builds the dialog. Hidden by default: shown only after facts are verified as editable.</summary>
        /// <param name="ledger">Loaded ledger whose method is shown as current.</param>
        /// <param name="memberText">Member display text; date-only wording when empty.</param>
        /// <param name="isClosedShift">True when the ledger falls inside a closed shift.</param>
        private PayMethodChangeWindow(Ledger ledger, string memberText, bool isClosedShift)
        {
            InitializeComponent();

            _ledger = ledger;

            Title = lblTitle.Text = L.i["Pay_ChangeTitle"];

            // Header: date · member
            string dateText = ledger.recordDate.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
            lblSubtitle.Text = (string.IsNullOrEmpty(memberText) == true) ? dateText : $"{dateText} · {memberText}";

            // Summary: current type and amount
            lblSummary.Text = L.i.f("Pay_ChangeSummaryFormat",
                Ledger.getTypeName(ledger.type), Money.format(ledger.getAmount()));

            lblDetail.Text = buildDetailText(ledger);

            // Shift note: visible only inside a closed shift
            shiftNoteBox.Visibility = (isClosedShift == true) ? Visibility.Visible : Visibility.Collapsed;

            // Method options: all three enabled, current method preselected
            getRadio((PayMethod)ledger.method).IsChecked = true;
        }
        #endregion

        #region Methods
        /// <summary>Opens the dialog and reports whether a change was applied.</summary>
        public static async Task<bool> openAsync(Window owner, string ledgerId, string memberText)
        {
            if (Global.isDbReady == false)
            {
                Alert.info(owner, L.i["Common_DbNotReadyShort"], L.i["Pay_ChangeTitle"]);
                return false;
            }

            // Load fresh state, then check whether a refund backs the ledger.
            Ledger? ledger;
            bool isReversedLedger;
            Shift? shift;
            try
            {
                (ledger, isReversedLedger, shift) = await Busy.runAsync<(Ledger?, bool, Shift?)>(owner, L.i["Tx_BusyRefundCheck"], async () =>
                {
                    Ledger? found = await Ledger.getById(ledgerId);
                    if (found == null) return (found, false, null);

                    return (found, await Ledger.isReversed(ledgerId), await Shift.getAtAsync(found.recordDate));
                });
            }
            catch (Exception err)
            {
                wLogger.log(err, $"[Wallet] Failed to prepare a pay method change. (ledgerId={ledgerId})");
                Alert.info(owner, L.i["Pay_ChangeErrorFailed"], L.i["Pay_ChangeTitle"]);
                return false;
            }

            // Re-check on freshly loaded facts.
            MethodChangeFailReason cannotReason = MethodChangeFailReason.None;
            if (ledger == null) cannotReason = MethodChangeFailReason.LedgerNotFound;
            else if (ledger.isMethodChangeable() == false) cannotReason = MethodChangeFailReason.NotChangeable;
            else if (Wallet.verifyLedger(ledger) == false) cannotReason = MethodChangeFailReason.WalletPunishment;
            else if (isReversedLedger == true) cannotReason = MethodChangeFailReason.HasRefundLedger;

            if (cannotReason != MethodChangeFailReason.None)
            {
                Alert.info(owner, MethodChangeResult.fail(cannotReason, null).getMessage(), L.i["Pay_ChangeTitle"]);
                return true;
            }

            bool isClosedShift = (shift?.endDate != null);

            var w = new PayMethodChangeWindow(ledger!, memberText, isClosedShift) { Owner = owner };
            w.ShowDialog();
            return w.isSaved;
        }

        /// <summary>Builds the detail lines: handler, current method, original method if changed, and the effect note.</summary>
        private static string buildDetailText(Ledger ledger)
        {
            List<string> lines =
            [
                L.i.f("Pay_ChangeHandlerFormat", string.IsNullOrEmpty(ledger._counterAccountId) ? "-" : ledger._counterAccountId),
                L.i.f("Pay_ChangeCurrentFormat", Ledger.getMethodName(ledger.method)),
            ];

            if (ledger.methodChangedAt is DateTime changedAt)
            {
                lines.Add(L.i.f("Pay_ChangeOriginFormat",
                    Ledger.getMethodName(ledger.methodOrigin),
                    changedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
                    string.IsNullOrEmpty(ledger._methodChangedBy) ? "-" : ledger._methodChangedBy));
            }

            lines.Add(L.i["Pay_ChangeEffect"]);
            return string.Join("\n", lines);
        }

        #region Event Handlers
        /// <summary>Returns the radio button matching the given pay method.</summary>
        private RadioButton getRadio(PayMethod method)
        {
            return method switch
            {
                PayMethod.Bank => methodBank,
                PayMethod.Card => methodCard,
                _ => methodCash,
            };
        }

        /// <summary>Returns the currently selected payment method radio, or Cash if none is checked.</summary>
        private PayMethod getMethod()
        {
            if (methodBank.IsChecked == true) return PayMethod.Bank;
            if (methodCard.IsChecked == true) return PayMethod.Card;
            return PayMethod.Cash;
        }

        /// <summary>
        /// Method radio changed: enable Submit only when the selected method
        /// differs from the current one (and no request is in flight). Clears
        /// any stale message.
        /// </summary>
        private void onMethodChanged(object sender, RoutedEventArgs e)
        {
            // InitializeComponent may raise Checked before fields are wired; skip early.
            if (btnSubmit == null) return;

            btnSubmit.IsEnabled = (_isSubmitting == false) && ((int)getMethod() != _ledger?.method);

            if (messageText != null) messageText.Text = "";   // user restarted selection; clear stale message
        }

        /// <summary>Submits method change: calls service, handles success/fail.</summary>
        private async void onSubmitClick(object sender, RoutedEventArgs e)
        {
            if (_isSubmitting == true) return;

            messageText.Text = "";
            PayMethod to = getMethod();

            _isSubmitting = true;
            btnSubmit.IsEnabled = false;

            try
            {
                var result = await Busy.runAsync(this, L.i["Pay_ChangeBusy"],
                    () => PayMethodChange.applyAsync(_ledger._id, to));

                if (result.isLedgerChanged == true) isSaved = true;

                if (result.isOk == false)
                {
                    messageText.Text = result.getMessage();
                    btnSubmit.IsEnabled = true;
                    return;
                }

                isSaved = true;
                DialogResult = true;
                Close();
            }
            catch (Exception err)
            {
                wLogger.log(err, $"[Wallet] Failed to submit a pay method change. (ledgerId={_ledger._id}, to={to})");
                messageText.Text = L.i["Pay_ChangeErrorFailed"];
                btnSubmit.IsEnabled = true;
            }
            finally
            {
                _isSubmitting = false;
            }
        }

        /// <summary>Closes the window without changing anything.</summary>
        private void onCloseClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
        #endregion
        #endregion
    }
}
