/*
 * Wraps one ledger record for WPF binding: the raw fields are set once at construction, and every
 * display property is recomputed from them on each read, so nothing is cached. The on-screen line,
 * the tooltip and the export text all go through joinContent, which combines the reference text,
 * the method-change history and the memo text. The short and full variants differ only in date
 * format and amount of detail. Because the computed properties raise no notifications of their
 * own, notifyAll is the only way to make bindings re-read them.
 */
using Lanrenor;
using BelvoVex.Models;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;

namespace BelvoVex.Windows
{
    /// <summary>
    /// ViewModel for a single ledger-history row. Holds raw data plus computed
    /// display strings for WPF data binding.
    /// </summary>
    public class LedgerItem : INotifyPropertyChanged
    {
        #region Raw Properties (init)
        public string _id { get; init; } = "";
        public string _accountId { get; init; } = "";
        public DateTime recordDate { get; init; }
        public int type { get; init; }
        public string loginId { get; init; }
        public string counterAccountId { get; init; }
        public long amount { get; init; }
        public long mainAfter { get; init; }
        public long bonusAfter { get; init; }
        public int method { get; init; }
        public long mainDelta { get; init; }
        public bool isWalletMoved { get; init; }
        public long refundableAmount { get; init; }
        public string refAmountText { get; init; } = "";
        public string refPeer { get; init; } = "";
        public bool isSigValid { get; init; }
        /// <summary>
        /// Selects which of the ref* fields below are read by refText and refFullText; any kind not
        /// matched there yields no reference text.
        /// </summary>
        public LedgerRefKind refKind { get; init; }
        public int refCount { get; init; }
        public DateTime refDate { get; init; }
        public int refType { get; init; }
        public int refMethod { get; init; }
        public List<AutoNoteItem> autoNotes { get; init; }
        public string note { get; init; }

        public bool canChangeMethod { get; init; }
        public int methodOrigin { get; init; }
        /// <summary>
        /// Null means the method was never changed, and both method-change texts are then empty.
        /// </summary>
        public DateTime? methodChangedAt { get; init; }
        public string methodChangedBy { get; init; }
        #endregion

        #region Display Properties
        /// <summary>Records with no known login id display as "-".</summary>
        public string loginIdText => (string.IsNullOrEmpty(loginId) == false) ? loginId : "-";

        /// <summary>Records with no cashier display as "-".</summary>
        public string counterAccountText => (string.IsNullOrEmpty(counterAccountId) == false) ? counterAccountId : "-";

        /// <summary>Composes reference/method-change/memo into one display line; never empty.</summary>
        public string contentText => joinContent(refText, methodChangeText,
            (noteText == "-") ? "" : noteText, "-");

        /// <summary>Full (non-shortened) composed display line.</summary>
        public string contentToolTip => joinContent(refFullText, methodChangeFullText,
            (noteText == "-") ? "" : noteText, "-");

        /// <summary>Composes reference/method-change/memo joined with " · ", or <paramref name="empty"/> if all blank.</summary>
        private static string joinContent(string reference, string methodChange, string memo, string empty)
        {
            // Empty parts are dropped so no separator dangles, e.g. reference "", method change
            // "A", memo "B" gives "A · B"; each part's Length is read, so every part must be
            // non-null.
            List<string> parts = new[] { reference, methodChange, memo }.Where(i => i.Length > 0).ToList();
            // The fallback differs by caller: "-" for the grid and tooltip, "" for export.
            return (parts.Count == 0) ? empty : string.Join(" · ", parts);
        }

        public string noteText
        {
            get
            {
                var text = AutoNotes.build(autoNotes, note);
                // contentText and contentToolTip turn this "-" back into "", so the placeholder
                // never appears inside a joined line.
                return (text.Length == 0) ? "-" : text;
            }
        }

        public string typeName => Ledger.getTypeName(type);

        public string methodName => Ledger.getMethodName(method);

        /// <summary>Short human-readable summary of a refund or transfer reference.</summary>
        public string refText => refKind switch
        {
            LedgerRefKind.Refunded => L.i.f("Tx_RefRefundedFormat", refAmountText, refCount),
            LedgerRefKind.RefundOriginLost => L.i["Tx_RefOriginUnknown"],
            LedgerRefKind.RefundOrigin => L.i.f("Tx_RefOriginFormat", $"{refDate:MM-dd HH:mm}", Ledger.getTypeName(refType), refAmountText),
            LedgerRefKind.TransferOut or LedgerRefKind.TransferIn or LedgerRefKind.TransferCancel
                => L.i.f("Tx_RefPeerFormat", refPeer),
            _ => "",
        };

        /// <summary>Fully detailed reference description.</summary>
        public string refFullText => refKind switch
        {
            LedgerRefKind.Refunded => refText,
            LedgerRefKind.RefundOriginLost => L.i["Tx_RefOriginUnknownFull"],
            LedgerRefKind.RefundOrigin => L.i.f("Tx_RefOriginFullFormat", $"{refDate:yyyy-MM-dd HH:mm}", Ledger.getTypeName(refType), refAmountText, Ledger.getMethodName(refMethod)),
            LedgerRefKind.TransferOut => L.i.f("Tx_RefTransferOutFormat", refPeer),
            LedgerRefKind.TransferIn => L.i.f("Tx_RefTransferInFormat", refPeer),
            LedgerRefKind.TransferCancel => L.i.f("Tx_RefTransferCancelFormat", refPeer),
            _ => "",
        };

        public string dateText
        {
            get
            {
                // An unset recordDate stays at DateTime.MinValue and shows as "-" rather than a
                // year-0001 date.
                if (this.recordDate <= DateTime.MinValue) return "-";
                // ToLocalTime treats an Unspecified kind as UTC, so the stored value is converted,
                // not shown as is.
                return this.recordDate.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
            }
        }

        public string amountText => Money.format(this.amount);

        /// <summary>
        /// Zero counts as not negative.
        /// </summary>
        public bool isNegative => this.amount < 0;

        public string afterText
        {
            get
            {
                // Show balance only for wallet-moving records; other records display "-".
                if (isWalletMoved == false) return "-";
                // The total is the sum of the two balances, e.g. main 700 and bonus 300 give 1000,
                // 700 and 300 as the three format arguments.
                return L.i.f("Tx_AfterFormat", Money.format(mainAfter + bonusAfter), Money.format(mainAfter), Money.format(bonusAfter));
            }
        }

        /// <summary>
        /// The warning shows whenever the signature check failed.
        /// </summary>
        public Visibility sigWarnVisibility => isSigValid ? Visibility.Collapsed : Visibility.Visible;

        /// <summary>
        /// Both rules must hold: type must be 1 and the refundable amount must be above zero.
        /// </summary>
        public bool canRefund => type == 1 && refundableAmount > 0;

        public Visibility refundVisibility => canRefund ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// Built whatever the value of canRefund; visibility is controlled separately by
        /// refundVisibility.
        /// </summary>
        public string refundToolTip => L.i.f("Tx_RefundToolTipFormat", Money.format(refundableAmount));

        public Visibility methodChangeVisibility => canChangeMethod ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>Short method-change history; empty if the method was never changed.</summary>
        public string methodChangeText => buildMethodChangeText("MM-dd HH:mm");

        /// <summary>Detailed method-change history for the full non-shortened display.</summary>
        public string methodChangeFullText => buildMethodChangeText("yyyy-MM-dd HH:mm");

        private string buildMethodChangeText(string dateFormat)
        {
            // The pattern match both tests for null and unwraps the value in one step.
            if (methodChangedAt is not DateTime changedAt) return "";

            // Formats the change as origin method, current method, the person who made the change
            // ("-" when unknown) and a local time in invariant culture, so the digits do not
            // depend on the UI culture.
            return L.i.f("Tx_MethodChangedFormat",
                Ledger.getMethodName(methodOrigin),
                Ledger.getMethodName(method),
                (string.IsNullOrEmpty(methodChangedBy) == true) ? "-" : methodChangedBy,
                changedAt.ToLocalTime().ToString(dateFormat, CultureInfo.InvariantCulture));
        }

        /// <summary>Composes reference/method-change/memo into one line for export; empty if all blank.</summary>
        public string exportContentText => joinContent(refFullText, methodChangeFullText,
            AutoNotes.build(autoNotes, note), "");
        #endregion

        #region Events
        public event PropertyChangedEventHandler PropertyChanged;

        public void notifyAll()
        {
            // A null property name tells WPF that all properties changed, so every binding on this
            // row re-reads its computed value.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
        }
        #endregion
    }
}
