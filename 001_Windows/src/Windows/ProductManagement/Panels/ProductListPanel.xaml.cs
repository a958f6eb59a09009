/*
 * Hosts four sub-panels behind tab buttons and shows one at a time. The constructor binds the
 * category and unit panels to their master sources and pairs each button with its panel. Clicks
 * switch the visible panel, and the host can pass on language changes or reload whichever panel is
 * showing.
 */
using BelvoVex.Controls;
using BelvoVex.Utils;
using System.Windows;
using System.Windows.Controls;


namespace BelvoVex.Windows.ProductManagement
{
    public partial class ProductListPanel : UserControl, ILocalizable
    {
        /// <summary>
        /// Each button is paired with the panel it reveals; the click handler walks these pairs to
        /// show one panel and hide the rest.
        /// </summary>
        private readonly (Button, UIElement)[] _subTabMap;

        public ProductListPanel()
        {
            this.InitializeComponent();

            this.subPanelCategory.bind(ProductMasterSources.category());
            this.subPanelUnit.bind(ProductMasterSources.unit());

            // Built after InitializeComponent, since the named elements it captures are created
            // there.
            this._subTabMap =
            [
                (subTabBtnProduct, subPanelProduct),
                (subTabBtnCategory, subPanelCategory),
                (subTabBtnSide, subPanelSide),
                (subTabBtnUnit, subPanelUnit)
            ];
        }

        private void onSubTabClick(object sender, RoutedEventArgs e)
        {
            // Events raised by anything other than a Button are ignored.
            if (sender is not Button selected) return;

            foreach (var (btn, panel) in this._subTabMap)
            {
                var isActive = (btn == selected);
                // Only the clicked button gets the "Selected" tag; all the others are cleared to
                // null.
                btn.Tag = isActive ? "Selected" : null;
                // Collapsed panels take no layout space, so only the active one shows.
                panel.Visibility = isActive ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        public void applyLanguage()
        {
            this.subPanelProduct.applyLanguage();
            this.subPanelCategory.applyLanguage();
            this.subPanelSide.applyLanguage();
            this.subPanelUnit.applyLanguage();
        }

        public void refreshVisible()
        {
            // Checked in a fixed order, and only the first visible panel reloads; if none is
            // visible, nothing reloads. The async reloads are not awaited.
            if (this.subPanelProduct.Visibility == Visibility.Visible)
                this.subPanelProduct.reload();
            else if (this.subPanelCategory.Visibility == Visibility.Visible)
                this.subPanelCategory.reloadAsync();
            else if (this.subPanelSide.Visibility == Visibility.Visible)
                this.subPanelSide.reload();
            else if (this.subPanelUnit.Visibility == Visibility.Visible)
                this.subPanelUnit.reloadAsync();
        }
    }

    public class NamedItem
    {
        /// <summary>
        /// Both values default to an empty string and are set only at initialization.
        /// </summary>
        public string _id { get; init; } = "";
        public string name { get; init; } = "";
    }
}
