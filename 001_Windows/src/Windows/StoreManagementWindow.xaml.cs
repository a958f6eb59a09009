/*
 * Shows six store settings panels as tabs, switching between them by making one panel visible at a
 * time through a button-to-panel map. The constructor links several panels together and then gates
 * the tab buttons by permission. Closing goes through an UnsavedCloseGuard, which asks
 * hasUnsavedChanges whether any panel holds unsaved work. Save asks the user to confirm and
 * settles the worker panel's pending input. It then saves the panels in a fixed order and stops at
 * the first one that fails.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MongoDB.Bson;
using MongoDB.Driver;
using BelvoVex.Controls;
using BelvoVex.Utils;
using BelvoVex.Models;
using BelvoVex.Windows.StoreManagement;

namespace BelvoVex.Windows
{
    public partial class StoreManagementWindow : Window, ILocalizable
    {
        private UnsavedCloseGuard _closeGuard;

        public StoreManagementWindow()
        {
            InitializeComponent();
            // Tab order matters: when the operation tab is gated off, the first enabled button in
            // this order becomes the tab that is shown.
            _tabMap = new[]
            {
                (tabBtnOperation, (UIElement)panelOperation),
                (tabBtnFee, (UIElement)panelFee),
                (tabBtnClientTab, (UIElement)panelClientTab),
                (tabBtnWorker, (UIElement)panelWorker),
                (tabBtnVoice, (UIElement)panelVoice),
                (tabBtnPrinter, (UIElement)panelPrinter),
            };
            // A change to the client default language on the operation panel updates what the
            // client tab displays.
            panelOperation.clientDefaultLanguageChanged += panelClientTab.showDefaultLanguage;
            panelVoice.attachPopupWarn(panelOperation.popupWarn, Permission.has("store.operation"));
            // This must run after _tabMap is built, because the fallback tab selection reads it.
            applyPermissions();
        }

        private void applyPermissions()
        {
            Permission.gate(tabBtnOperation, Permission.has("store.operation"));
            Permission.gate(tabBtnFee, Permission.hasAny("store.feeSeat", "store.feeCombo", "store.feePolicy"));
            Permission.gate(tabBtnClientTab, Permission.has("store.client"));
            Permission.gate(tabBtnWorker, Permission.isCurrentAdmin);
            Permission.gate(tabBtnVoice, Permission.has("store.voice"));
            Permission.gate(tabBtnPrinter, Permission.has("store.printer"));
            panelFee.applyPermissions();
            // If every button is disabled, first is null and the current selection stays as it is.
            if (!tabBtnOperation.IsEnabled)
            {
                var first = _tabMap.Select(t => t.Item1).FirstOrDefault(b => b.IsEnabled);
                if (first != null) selectTab(first);
            }
        }

        (Button, UIElement)[] _tabMap;

        private void selectTab(Button target)
        {
            foreach (var (btn, panel) in _tabMap)
            {
                // Only the target's panel stays visible and every other panel is collapsed; a
                // button that is not in the map collapses all of them.
                var isTarget = btn == target;
                btn.Tag = isTarget ? "Selected" : null;
                panel.Visibility = isTarget ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        private void onTabClick(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn) selectTab(btn);
        }

        public void applyLanguage()
        {
            panelOperation.applyLanguage();
            panelFee.applyLanguage();
            panelClientTab.applyLanguage();
            panelWorker.applyLanguage();
            panelVoice.applyLanguage();
            panelPrinter.applyLanguage();
        }

        private bool hasUnsavedChanges()
        {
            // The worker panel reports three separate flags, and any one of them counts as
            // unsaved.
            return panelOperation.hasDirty ||
                panelFee.hasDirty ||
                panelClientTab.hasDirty ||
                panelVoice.hasDirty ||
                panelPrinter.hasDirty ||
                panelWorker.hasPendingEdit ||
                panelWorker.hasPendingMobileInput ||
                panelWorker.hasDirty;
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // The guard is created on the first close attempt and reused after that; when it
            // blocks, base.OnClosing is skipped.
            if ((_closeGuard ?? (_closeGuard = new UnsavedCloseGuard(this, hasUnsavedChanges))).blocks(e))
                return;
            base.OnClosing(e);
        }

        private void onCancelClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private async void onSaveClick(object sender, RoutedEventArgs e)
        {
            if (!Alert.confirm(this, L.i["Store_ConfirmSave"], L.i["Common_Save"])) return;

            // If the user declines here, the pending edit is dropped and the save continues; if
            // applying it fails, the whole save stops.
            if (panelWorker.hasPendingEdit)
            {
                if (Alert.confirm(this, L.i.f("Store_WorkerPendingFormat", panelWorker.pendingEditTarget), L.i["Store_TabWorker"]))
                {
                    if (!await panelWorker.applyPendingEditAsync()) return;
                }
            }
            // Declining the pending mobile input aborts the whole save.
            if (panelWorker.hasPendingMobileInput &&
                !Alert.confirm(this, L.i.f("Store_WorkerMobilePendingFormat", panelWorker.pendingMobileTarget), L.i["Store_TabWorker"]))
                return;

            // The || short-circuits, so the first failure stops the chain and panels saved before
            // it stay saved. For example, if the fee panel fails, the operation and client tabs
            // are already saved, and voice, printer and worker are never attempted.
            if (!await panelOperation.saveAsync() ||
                !await panelClientTab.saveAsync() ||
                !await panelFee.saveAsync() ||
                !await panelVoice.saveAsync() ||
                !await panelPrinter.saveAsync() ||
                !await panelWorker.saveAsync())
            {
                Alert.info(this, L.i["Store_SaveFailed"], L.i["Store_SaveFailedTitle"]);
                return;
            }

            Alert.info(this, L.i["Store_Saved"], L.i["Common_Save"]);
        }
    }
}
