/*
 * A row model for one product order in the order panel. Nearly every property is an init-only,
 * preformatted string or flag that the panel fills once when it builds the row. Visibilities are
 * derived from those strings. Only elapsedText is mutable and raises PropertyChanged, so the
 * panel's timer can refresh it in place without rebuilding the list.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using Lanrenor;
using BelvoVex.Models;
using norveRio;

namespace BelvoVex.Windows.Notification
{
    /// <summary>
    /// ProductOrder panel이 표시하는 항목 하나.
    /// </summary>
    public class ProductOrderItem : INotifyPropertyChanged
    {
        /// <summary>
        /// The underlying order; the panel reads requestedAt from it on each tick and passes it to
        /// the claim, pay, deliver, print and cancel calls.
        /// </summary>
        public BelvoVex.Models.ProductOrder source { get; init; }

        public string seatText { get; init; } = "";
        public string linesText { get; init; } = "";

        public string methodText { get; init; } = "";
        public Visibility methodVisibility { get; init; }

        public string memberText { get; init; } = "";
        public string totalText { get; init; } = "";
        public string quantityText { get; init; } = "";
        public string printedText { get; init; } = "";
        public string printedTip { get; init; } = "";

        public string kindText { get; init; } = "";
        /// <summary>
        /// These defaults are the same hex colours the panel uses for orders that are neither a
        /// combo gift nor a gift.
        /// </summary>
        public string kindBackground { get; init; } = "#E8EEF8";
        public string kindForeground { get; init; } = "#3D5478";

        /// <summary>
        /// An item counts as a reprint whenever printedText is non-empty; an empty string collapses
        /// the printed badge.
        /// </summary>
        public bool isReprint => printedText.Length > 0;
        public Visibility printedVisibility => isReprint ? Visibility.Visible : Visibility.Collapsed;
        public Visibility kindVisibility => kindText.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

        public int state { get; init; }
        public string stateText { get; init; } = "";

        private string _elapsedText = "";
        public event PropertyChangedEventHandler PropertyChanged;
        private void notify([CallerMemberName] string propertyName = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        /// <summary>
        /// The equality guard skips notification when a tick yields the same text, so unchanged
        /// rows cause no binding update.
        /// </summary>
        public string elapsedText { get => _elapsedText; set { if (_elapsedText == value) return; _elapsedText = value; notify(); } }

        public Brush rowBackground { get; init; } = Brushes.Transparent;
        public bool canEdit { get; init; }
        public bool canPay { get; init; }
        public bool canDeliver { get; init; }
    }
}
