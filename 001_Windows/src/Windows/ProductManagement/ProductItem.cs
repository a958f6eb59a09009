using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media.Imaging;
using BelvoVex.Models;

namespace BelvoVex.Windows.ProductManagement
{
    /// <summary>
    /// A wrapper model for product grid binding.
    /// Display values are kept as pre-formatted strings.
    /// Inherits INotifyPropertyChanged so when isSelected changes the item's border is recalculated (drawn only for the selected one). The rest are immutable load data set once at creation.
    /// </summary>
    public class ProductItem : INotifyPropertyChanged
    {
        private bool _isSelected;
        private bool _isOrderBlockedNow;
        public bool isSelected
        {
            get { return _isSelected; }
            set
            {
                // An unchanged value raises no notification, so reassigning the selection does not
                // redraw every item.
                if (_isSelected == value) return;
                _isSelected = value;
                notify();
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        private void notify([CallerMemberName] string? propertyName = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        /// <summary>
        /// These values are init-only and fixed at creation. Changing one means building a new
        /// item.
        /// </summary>
        public string _id { get; init; } = "";
        public string name { get; init; } = "";
        public string tooltipText { get; init; } = "";
        public string categoryText { get; init; } = "";
        public string unitName { get; init; } = "";
        public string listPriceText { get; init; } = "";
        public string discountText { get; init; } = "";
        public string salePriceText { get; init; } = "";
        public string costPriceText { get; init; } = "";
        public string unitsPerBoxText { get; init; } = "";

        /// <summary>Product state (Active / Excluded).</summary>
        public bool isActive { get; init; }

        /// <summary>Whether the product is marked as sold out.</summary>
        public bool isSoldOut { get; init; } = false;

        /// <summary>
        /// Display text of the product state, set at load time in the current language.
        /// </summary>
        public string stateText { get; init; } = "";

        /// <summary>Show the sold-out tag only for sold-out products.</summary>
        public Visibility soldOutVisibility => isSoldOut ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// Whether ordering the product is blocked right now.
        /// Changing it also refreshes the badge visibilities that depend on it.
        /// </summary>
        public bool isOrderBlockedNow
        {
            get { return _isOrderBlockedNow; }
            set
            {
                if (_isOrderBlockedNow == value) return;
                _isOrderBlockedNow = value;
                notify();
                // orderBlockVisibility and tagsVisibility are computed without setters, so
                // bindings only update through these notifications.
                notify(nameof(orderBlockVisibility));
                notify(nameof(tagsVisibility));
            }
        }
        public string orderBlockTip { get; init; } = "";
        public Visibility orderBlockVisibility => isOrderBlockedNow ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>The badge row itself only becomes visible when there is a badge to show (empty otherwise).</summary>
        public Visibility tagsVisibility => (isSoldOut || isOrderBlockedNow) ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>Whether the product can be reordered.</summary>
        public bool canReorder { get; init; } = false;

        /// <summary>Product image shown in the grid, or null when there is none.</summary>
        public BitmapImage? thumbnail { get; init; } = null;

        /// <summary>
        /// Defaults to an empty Product, so source is non-null unless an initializer sets null.
        /// </summary>
        public BelvoVex.Models.Product source { get; init; } = new BelvoVex.Models.Product();
    }
}
