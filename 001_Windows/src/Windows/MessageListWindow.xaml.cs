/*
 * Single-tab message window using the same button-to-panel tab switching as the member window,
 * with language changes forwarded to the message-list panel.
 */
using BelvoVex.Utils;
using System.Windows;
using System.Windows.Controls;
using BelvoVex.Windows.Message;

namespace BelvoVex.Windows {
    public partial class MessageListWindow : Window, ILocalizable {
        readonly (Button btn, UIElement panel)[] _tabMap;

        public MessageListWindow () {
            InitializeComponent();
            _tabMap = [
                (tabBtnMessageList,  panelMessageList),
            ];
        }

        void selectTab (Button target) {
            foreach (var (btn, panel) in _tabMap) {
                bool isTarget = btn == target;
                // With one entry in the map, clicking its tab always leaves that panel visible and
                // tagged "Selected".
                btn.Tag = isTarget ? "Selected" : null;
                panel.Visibility = isTarget ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        void onTabClick (object sender, RoutedEventArgs e) {
            if (sender is Button btn) selectTab(btn);
        }

        public void applyLanguage () {
            panelMessageList.applyLanguage();
        }

        void onCloseClick (object sender, RoutedEventArgs e) => Close();
    }
}
