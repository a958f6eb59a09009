/*
 * Hosts two member panels behind tab buttons and shows only the selected one. Language changes go
 * to both panels. refreshMembers always refreshes the member-info panel but refreshes the combo
 * panel only while it is visible, and it logs each failure on its own.
 */
using BelvoVex.Utils;
using BelvoVex.Windows.MemberManagement;
using System;
using System.Windows;
using System.Windows.Controls;
using norveRio;

namespace BelvoVex.Windows {
    public partial class MemberManagementWindow : Window, ILocalizable {
        /// <summary>
        /// Pairs each tab button with the panel it reveals; it is built after InitializeComponent
        /// because the named controls are null before then.
        /// </summary>
        readonly (Button btn, UIElement panel)[] _tabMap;

        public MemberManagementWindow () {
            InitializeComponent();
            _tabMap = [
                (tabBtnMemberInfo,  panelMemberInfo),
                (tabBtnMemberCombo, panelMemberCombo),
            ];
        }

        void selectTab (Button target) {
            foreach (var (btn, panel) in _tabMap) {
                bool isTarget = btn == target;
                // The target button gets Tag "Selected" and every other button gets null, so only
                // the target's panel stays visible; a button not in the map collapses them all.
                btn.Tag = isTarget ? "Selected" : null;
                panel.Visibility = isTarget ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        void onTabClick (object sender, RoutedEventArgs e) {
            if (sender is Button btn) selectTab(btn);
        }

        public void applyLanguage () {
            panelMemberInfo.applyLanguage();
            panelMemberCombo.applyLanguage();
        }

        /// <summary>
        /// async void, so each await is wrapped in its own try; a failed member refresh is logged
        /// and the combo refresh still runs.
        /// </summary>
        public async void refreshMembers () {
            try {
                await panelMemberInfo.refreshAsync();
            } catch (Exception ex) {
                wLogger.log(ex, "[Member] Failed to refresh the member list."); //로그:화면 회원 갱신 실패
            }
            try {
                if (panelMemberCombo.IsVisible) await panelMemberCombo.refreshAsync();
            } catch (Exception ex) {
                wLogger.log(ex, "[Combo] Failed to refresh the store combo tickets."); //로그:화면 매점 콤보 선차감 분 갱신 실패
            }
        }

        void onCloseClick (object sender, RoutedEventArgs e) => Close();
    }
}
