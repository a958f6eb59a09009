/*
 * Shows seven system settings panels as tabs. In dbOnly mode every tab except the DB tab is hidden
 * and permission gating is skipped. Closing is refused while a restore, Fnet or update task is
 * busy, unless the app is shutting down; after that an UnsavedCloseGuard checks for unsaved
 * changes. Save writes the backup, retention and time zone panels, then persists the DB connection
 * settings and reconnects, but only if they differ from Global.settings.db. refuseWhileBusy lets
 * exit or sign-out callers apply the same busy check.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using norveRio;
using BelvoVex.Controls;
using BelvoVex.Models;
using BelvoVex.Utils;
using BelvoVex.Windows.SystemSettings;

namespace BelvoVex.Windows
{
    public partial class SystemSettingsWindow : Window, ILocalizable
    {
        private UnsavedCloseGuard _closeGuard;

        public SystemSettingsWindow(bool dbOnly = false)
        {
            InitializeComponent();
            _tabMap = new[]
            {
                (tabBtnDb, (UIElement)panelDb),
                (tabBtnBackup, (UIElement)panelBackup),
                (tabBtnRestore, (UIElement)panelRestore),
                (tabBtnFnet, (UIElement)panelFnet),
                (tabBtnRetention, (UIElement)panelRetention),
                (tabBtnUpdate, (UIElement)panelUpdate),
                (tabBtnTimeZone, (UIElement)panelTimeZone),
            };
            // The DB panel is filled from the current settings, so hasUnsavedChanges and
            // onSaveClick can compare its output against Global.settings.db.
            panelDb.loadFrom(Global.settings.db);

            // The window shrinks to fit the work area with a 40 px margin but never goes below its
            // minimum. Example: with a work area 1040 high and a Height of 1100, fit is 1000 and
            // Height becomes Math.Max(MinHeight, 1000).
            var area = SystemParameters.WorkArea;
            var fit = area.Height - 40.0;
            if (Height > fit) Height = Math.Max(MinHeight, fit);
            area = SystemParameters.WorkArea;
            var fitW = area.Width - 40.0;
            if (Width > fitW) Width = Math.Max(MinWidth, fitW);

            // In dbOnly mode the other tab buttons are hidden rather than gated, and Save becomes
            // the default button so Enter triggers it.
            if (dbOnly)
            {
                tabBtnBackup.Visibility = Visibility.Collapsed;
                tabBtnRestore.Visibility = Visibility.Collapsed;
                tabBtnFnet.Visibility = Visibility.Collapsed;
                tabBtnRetention.Visibility = Visibility.Collapsed;
                tabBtnUpdate.Visibility = Visibility.Collapsed;
                tabBtnTimeZone.Visibility = Visibility.Collapsed;
                btnSave.IsDefault = true;
                return;
            }
            // The DB, restore, Fnet and time zone tabs require an admin; the other three are gated
            // by permission keys.
            var admin = Permission.isCurrentAdmin;
            Permission.gate(tabBtnDb, admin);
            Permission.gate(tabBtnRestore, admin);
            Permission.gate(tabBtnFnet, admin);
            Permission.gate(tabBtnTimeZone, admin);
            Permission.gate(tabBtnBackup, "system.backup");
            Permission.gate(tabBtnRetention, "system.retention");
            Permission.gate(tabBtnUpdate, "system.update");
            // Falls back to the first enabled tab in _tabMap order; if none is enabled, the
            // selection is left unchanged.
            if (!tabBtnDb.IsEnabled)
            {
                var first = _tabMap.Select(t => t.Item1).FirstOrDefault(b => b.IsEnabled);
                if (first != null) selectTab(first);
            }
        }

        (Button, UIElement)[] _tabMap;

        private bool hasUnsavedChanges()
        {
            // DB changes are detected by comparing fields, not by a dirty flag; the restore, Fnet
            // and update panels are not checked.
            return panelBackup.hasDirty || panelRetention.hasDirty || panelTimeZone.hasDirty || !isSameDb(panelDb.toSettings(), Global.settings.db);
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // The busy alert is posted through BeginInvoke so it appears after the closing event
            // returns. It re-checks visibility and busyKey because either may have changed by the
            // time it runs.
            if (!Global.isShuttingDown && busyKey() != null)
            {
                e.Cancel = true;
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (!IsVisible) return;
                    var key = busyKey();
                    if (key == null) return;
                    Alert.info(this, L.i.f("Sys_BusyCloseFormat", L.i[key]), L.i[key]);
                }));
                return;
            }

            if ((_closeGuard ?? (_closeGuard = new UnsavedCloseGuard(this, hasUnsavedChanges))).blocks(e))
                return;
            base.OnClosing(e);
        }

        private string busyKey()
        {
            // The check order sets priority: when several tasks are busy, restore is reported
            // first.
            if (panelRestore.isBusy) return "SysRestore_Title";
            if (panelFnet.isBusy) return "Fnet_Title";
            if (panelUpdate.isBusy) return "SysUpdate_Title";
            return null;
        }

        public bool refuseWhileBusy()
        {
            // Returns true when the caller must abort; the window is restored and activated first
            // so the alert is visible.
            if (!IsLoaded) return false;
            var key = busyKey();
            if (key == null) return false;

            norveRio.wLogger.log("[Settings] Refused to exit or sign out while a task is running. (" + key + ")");
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            Activate();
            Alert.info(this, L.i.f("Sys_BusyExitFormat", L.i[key]), L.i[key]);
            return true;
        }

        public void applyLanguage()
        {
            panelBackup.applyLanguage();
            panelRestore.applyLanguage();
            panelFnet.applyLanguage();
            panelRetention.applyLanguage();
            panelUpdate.applyLanguage();
            panelTimeZone.applyLanguage();
        }

        private void onTabClick(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn) selectTab(btn);
        }

        private void selectTab(Button clicked)
        {
            foreach (var (btn, panel) in _tabMap)
            {
                var isTarget = btn == clicked;
                btn.Tag = isTarget ? "Selected" : null;
                panel.Visibility = isTarget ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        private void onCancelClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private async void onSaveClick(object sender, RoutedEventArgs e)
        {
            // A busy task blocks saving entirely, before any confirmation is shown.
            var key = busyKey();
            if (key != null)
            {
                Alert.info(this, L.i.f("Sys_BusySaveFormat", L.i[key]), L.i["Sys_BtnSave"]);
                return;
            }
            if (!Alert.confirm(this, L.i["Sys_ConfirmSave"], L.i["Sys_BtnSave"])) return;

            // The DB snapshot and comparison are taken before the other panels save.
            var db = panelDb.toSettings();
            var isDbChanged = !isSameDb(db, Global.settings.db);

            // Any failure stops here, so a DB change is not applied when an earlier panel fails.
            if (!await panelBackup.saveAsync()) return;
            if (!await panelRetention.saveAsync()) return;
            if (!await panelTimeZone.saveAsync()) return;

            if (isDbChanged)
            {
                norveRio.wLogger.log("[Settings] Saving DB settings and reconnecting.");
                // The settings are assigned, then persisted, then the connection is rebuilt; the
                // result comes from isDbReady or lastDbError. Returning early skips the generic
                // saved message.
                Global.settings.db = db;
                Global.saveSettings();
                Global.initializeDb();
                Alert.info(this, Global.isDbReady ? L.i["Sys_SavedDbOk"] : L.i.f("Sys_SavedDbFailFormat", Global.lastDbError ?? ""), L.i["Sys_SavedTitle"]);
                return;
            }
            Alert.info(this, L.i["Sys_Saved"], L.i["Sys_SavedTitle"]);
        }

        private static bool isSameDb(DbSettings a, DbSettings b)
        {
            // Servers are compared pairwise in order, so the same servers listed in a different
            // order count as a change. The count check is needed because Zip stops at the shorter
            // list.
            return a.authDb == b.authDb
                && a.authId == b.authId
                && a.authPassword == b.authPassword
                && a.replicaSet == b.replicaSet
                && a.servers.Count == b.servers.Count
                && a.servers.Zip(b.servers).All(p => p.First.host == p.Second.host && p.First.port == p.Second.port);
        }
    }
}
