using System.Windows;
using System.Windows.Controls;
using BelvoVex.Utils;

namespace BelvoVex.Windows.ProductManagement
{
    /// <summary>
    /// The inventory management screen. Puts the stock list and the stock history side by side and switches between them as sub tabs.
    /// Forwards applyLanguage to both sub panels when the language changes.
    /// </summary>
    public partial class InventoryPanel : UserControl, ILocalizable
    {
        /// <summary>The sub tab buttons and their panels as a pair list - the single place sub tab switching is defined.</summary>
        private readonly (Button button, UIElement panel)[] _subTabMap;

        public InventoryPanel()
        {
            InitializeComponent();
            _subTabMap = new (Button, UIElement)[]
            {
                (subTabBtnList, subPanelList),
                (subTabBtnLog, subPanelLog),
            };
        }

        private void onSubTabClick(object sender, RoutedEventArgs e)
        {
            if (sender is not Button clicked) return;

            foreach ((Button button, UIElement panel) in _subTabMap)
            {
                bool selected = (button == clicked);

                button.Tag = selected ? "Selected" : null;
                // After a click only the clicked button's panel is visible. A sender missing from
                // the map hides every panel.
                panel.Visibility = selected ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>Hand language switching over to both sub panels.</summary>
        public void applyLanguage()
        {
            // Both panels are updated, including the hidden one, so switching tabs never shows the
            // old language.
            subPanelList.applyLanguage();
            subPanelLog.applyLanguage();
        }

        /// <summary>
        /// Refresh only the sub panel currently showing.
        /// A hidden panel is left alone here.
        /// </summary>
        public void refreshVisible()
        {
            // If both panels are visible the list takes precedence. If neither is, nothing
            // reloads.
            if (subPanelList.Visibility == Visibility.Visible)
            {
                subPanelList.reload();
            }
            else if (subPanelLog.Visibility == Visibility.Visible)
            {
                subPanelLog.reload();
            }
        }
    }
}
