/*
 * Lets the user restore the application's data from a backup archive. The archive is picked from a
 * backup directory list or a file dialog, previewed, and optionally paired with an image directory
 * and a keep-current-admin choice. Loading sweeps restore work, fills the directory and list, and
 * clears the preview. `_preview` gates the Run button through `updateRunEnabled`. A run checks the
 * inputs, asks for confirmation, then calls `RestoreService.runAsync` with progress, cancellation
 * and a store-mismatch callback while the panel and other windows are disabled. Success or
 * completion with errors restarts and shuts the application down; other outcomes only update the
 * status.
 */
using Lanrenor;
using BelvoVex.Controls;
using BelvoVex.Utils;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using norveRio;

namespace BelvoVex.Windows.SystemSettings {

    public partial class RestorePanel: UserControl, ILocalizable
    {
        /// <summary>
        /// Read-only view of `_isBusy`. It becomes true only once `setBusy(true)` runs after
        /// confirmation, so it is still false while the archive is being checked before the confirm
        /// dialog.
        /// </summary>
        public bool isBusy {
            get => _isBusy;
        }

        /// <summary>
        /// Preview being shown, or null when nothing is selected. `updateRunEnabled` requires it to
        /// be readable, and `onRunClick` copies it to a local before its awaits.
        /// </summary>
        private RestorePreview? _preview;
        /// <summary>
        /// Exists only while `RestoreService.runAsync` is running: created just before it and
        /// disposed and nulled in the `finally`, so `onCancelClick` does nothing outside a run.
        /// </summary>
        private CancellationTokenSource? _cts;
        private bool _isBusy = false;
        /// <summary>
        /// Exactly one of `_statusKey` and `_statusText` drives the label. A non-null key is
        /// resolved again on every `renderStatus`, so `applyLanguage` can redraw it;
        /// `setStatusText` clears the key so the raw text wins.
        /// </summary>
        private string? _statusKey;
        private bool _statusIsError;

        /// <summary>
        /// Shown while no status has been set, because `_statusKey` starts as null.
        /// </summary>
        private string _statusText = "";

        public RestorePanel()
        {
            InitializeComponent();

            // Defaults to keeping the admin; `load` then writes the matching hint.
            chkKeepAdmin.IsChecked = true;

            // Work runs on `Loaded` rather than in the constructor, and WPF can raise `Loaded`
            // more than once, so the list is rebuilt each time the panel is loaded again.
            Loaded += onLoaded;
        }

        private void onLoaded(object sender, RoutedEventArgs e) {
            load();
        }

        /// <summary>
        /// Runs `sweepWork` before anything is listed. It resets the directory box to the default,
        /// dropping any folder browsed earlier. `refreshFiles` comes last and also clears the
        /// preview.
        /// </summary>
        public void load() {
            RestoreStore.sweepWork();

            txtDirectory.Text = BackupStore.getDirectory();

            updateKeepAdminHint();
            updateImageCount();

            refreshFiles();
        }

        #region Directory / file list

        /// <summary>
        /// Lists archives in the directory resolved from the typed text and maps each to a
        /// `FileItem` with preformatted date and size strings. It swaps the list for the empty
        /// label when there are no entries.
        /// </summary>
        private void refreshFiles() {
            var items = BackupStore.list(BackupStore.resolveDirectory(txtDirectory.Text));

            listFiles.ItemsSource = items.Select(i => new FileItem {
                path = i.path,
                name = i.fileName,
                at = i.at.ToString("yyyy-MM-dd HH:mm"),
                size = wCommon.byteSizeToString(i.bytes) ?? "",
            }).ToList();

            lblNoFiles.Visibility = items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            listFiles.Visibility = items.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

            // The replaced `ItemsSource` drops any selection, so the preview is cleared too.
            // Otherwise Run could target a file the list no longer shows.
            setPreview(null);
        }

        private void onFileSelectionChanged(object sender, SelectionChangedEventArgs e) {
            // `SelectionChanged` also fires when the selection is cleared, for example by
            // `refreshFiles` or `onBrowseFileClick`. Returning here leaves the current preview
            // alone.
            if (listFiles.SelectedItem is not FileItem item) {
                return;
            }

            selectFile(item.path);
        }

        private void selectFile(string path) {
            // List picks and dialog picks both go through `readPreview`; an unreadable result is
            // still stored so its message can be shown.
            setPreview(RestoreService.readPreview(path));
        }

        /// <summary>
        /// Three states. Null shows the pick prompt. An unreadable preview shows its file name and
        /// message in the empty label. A readable one fills the grid. Each state ends with
        /// `updateRunEnabled`, and `applyLanguage` calls this with the same preview to redraw the
        /// texts.
        /// </summary>
        private void setPreview(RestorePreview? preview) {
            _preview = preview;

            if (preview == null) {
                gridPreview.Visibility = Visibility.Collapsed;
                lblPreviewEmpty.Visibility = Visibility.Visible;
                lblPreviewEmpty.Text = L.i["SysRestore_PickPrompt"];

                updateRunEnabled();
                return;
            }

            if (!preview.isReadable) {
                gridPreview.Visibility = Visibility.Collapsed;
                lblPreviewEmpty.Visibility = Visibility.Visible;
                lblPreviewEmpty.Text = preview.fileName + "\n\n" + preview.message;

                updateRunEnabled();
                return;
            }

            lblPreviewFile.Text = preview.fileName;
            // The archive time is optional; when it is null an unknown-time label is shown
            // instead.
            lblPreviewAt.Text = preview.at?.ToString("yyyy-MM-dd HH:mm:ss") ?? L.i["SysRestore_AtUnknown"];
            lblPreviewSize.Text = L.i.f("SysRestore_SizeFormat",
                wCommon.byteSizeToString(preview.packedBytes),
                wCommon.byteSizeToString(preview.unpackedBytes)
            );
            lblPreviewCollections.Text = L.i.f("SysRestore_CollectionsFormat", preview.collectionCount);

            gridPreview.Visibility = Visibility.Visible;
            lblPreviewEmpty.Visibility = Visibility.Collapsed;

            updateRunEnabled();
        }

        private void onBrowseDirectoryClick(object sender, RoutedEventArgs e) {
            // The dialog starts at the resolved current directory. A cancelled dialog returns null
            // and changes nothing.
            var folder = browseDirectory(L.i["SysBackup_PickFolder"], BackupStore.resolveDirectory(txtDirectory.Text));
            if (folder == null) {
                return;
            }

            txtDirectory.Text = folder;
            refreshFiles();
        }

        private void onDefaultDirectoryClick(object sender, RoutedEventArgs e) {
            txtDirectory.Text = BackupStore.getDirectory();
            refreshFiles();
        }

        private void onOpenDirectoryClick(object sender, RoutedEventArgs e) {
            // `openDirectory` creates the folder first if it does not exist.
            openDirectory(BackupStore.resolveDirectory(txtDirectory.Text));
        }

        private void onBrowseFileClick(object sender, RoutedEventArgs e) {
            var dialog = new OpenFileDialog() {
                Title = L.i["SysRestore_PickFileTitle"],
                Filter = L.i["SysRestore_FileFilter"],
                CheckFileExists = true,
            };

            // The initial folder is set only when it exists. Any exception while resolving or
            // checking it is swallowed so the dialog still opens at its own default.
            try {
                var dir = BackupStore.resolveDirectory(txtDirectory.Text);
                if (Directory.Exists(dir)) {
                    dialog.InitialDirectory = dir;
                }
            } catch {}

            // `ShowDialog` returns `bool?`; only an explicit true continues.
            if (dialog.ShowDialog(Window.GetWindow(this)) != true) {
                return;
            }

            // Cleared before `selectFile`. The handler raised by this assignment then returns
            // early and cannot replace the dialog's preview afterwards.
            listFiles.SelectedItem = null;
            selectFile(dialog.FileName);
        }

        #endregion

        #region Image directory

        private void onBrowseImageDirectoryClick(object sender, RoutedEventArgs e) {
            var folder = browseDirectory(L.i["SysRestore_PickImageDir"], txtImageDirectory.Text);
            if (folder == null) {
                return;
            }

            txtImageDirectory.Text = folder;
            updateImageCount();
        }

        private void onClearImageDirectoryClick(object sender, RoutedEventArgs e) {
            // An empty box means no image directory is used, and the run passes null for it.
            txtImageDirectory.Text = "";
            updateImageCount();
        }

        private void onOpenImageDirectoryClick(object sender, RoutedEventArgs e) {
            var dir = txtImageDirectory.Text;
            if (string.IsNullOrWhiteSpace(dir)) {
                // With no directory entered, the button opens the store's current image directory
                // instead.
                dir = ProductImageStore.getDirectory();
            }

            openDirectory(dir);
        }

        /// <summary>
        /// Four outcomes: blank text, a missing folder, no image files, or a count of the files
        /// found by `listImageFiles`.
        /// </summary>
        private void updateImageCount() {
            var dir = txtImageDirectory.Text;

            if (string.IsNullOrWhiteSpace(dir)) {
                lblImageCount.Text = L.i["SysRestore_ImageNone"];
                return;
            }

            if (!Directory.Exists(dir)) {
                lblImageCount.Text = L.i["SysRestore_ImageDirMissing"];
                return;
            }

            var files = RestoreService.listImageFiles(dir);
            lblImageCount.Text = files.Count == 0
                ? L.i["SysRestore_ImageEmpty"]
                : L.i.f("SysRestore_ImageCountFormat", files.Count);
        }

        private void onKeepAdminChanged(object sender, RoutedEventArgs e) {
            updateKeepAdminHint();
        }

        private void updateKeepAdminHint() {
            // `IsChecked` is `bool?`; `== true` treats null as unchecked, the same test
            // `onRunClick` uses.
            lblKeepAdminHint.Text = L.i[chkKeepAdmin.IsChecked == true
                ? "SysRestore_KeepAdminOn"
                : "SysRestore_KeepAdminOff"];
        }

        #endregion

        #region Run

        private void onUnderstandChanged(object sender, RoutedEventArgs e) {
            updateRunEnabled();
        }

        private void updateRunEnabled() {
            // Run needs all three: not busy, the acknowledgement box ticked, and a readable
            // preview. Each of these inputs calls this method when it changes.
            btnRun.IsEnabled = !_isBusy
                && chkUnderstand.IsChecked == true
                && _preview?.isReadable == true;
        }

        /// <summary>
        /// Checks run in order: busy, DB readiness, a readable preview, the file still on disk, and
        /// the image folder if one is given. Then the extra collections are gathered, the user
        /// confirms, and the restore runs with the panel busy.
        /// </summary>
        private async void onRunClick(object sender, RoutedEventArgs e) {
            if (_isBusy) {
                return;
            }

            /// Restoring releases the DB connection, therefore the other features must not
            /// be running. Otherwise a "DB is released" engine error would be thrown in their
            /// middle.
            if (!Global.isDbReady) {
                setStatus("Common_DbNotReadyShort", true);
                return;
            }

            // Local copy, so a `refreshFiles` or `applyLanguage` during the awaits below cannot
            // swap the archive being restored.
            var preview = _preview;
            if (preview == null || !preview.isReadable) {
                setStatus("SysRestore_NeedFile", true);
                return;
            }

            var path = preview.path;
            // The file may have been deleted since it was previewed. The list is rebuilt so it no
            // longer shows it.
            if (!File.Exists(path)) {
                setStatus("SysRestore_FileGone", true);
                refreshFiles();
                return;
            }

            // Trimmed, unlike `updateImageCount`, so a box holding only spaces counts as no image
            // directory.
            var imageDir = txtImageDirectory.Text.Trim();
            if (imageDir.Length > 0 && !Directory.Exists(imageDir)) {
                Alert.info(Window.GetWindow(this),
                    L.i.f("SysRestore_ImageDirGoneFormat", imageDir),
                    L.i["SysRestore_Title"]);
                return;
            }

            // Read before any await, so the value confirmed is the one used even though the
            // checkbox is not disabled until `setBusy(true)`.
            var keepAdmin = chkKeepAdmin.IsChecked == true;

            var extras = await Busy.runAsync(Window.GetWindow(this), L.i["SysRestore_CheckingArchive"],
                () => RestoreService.getExtraCollectionsAsync(preview));

            var confirm = buildConfirmMessage(preview, imageDir, extras);
            if (!Alert.confirm(Window.GetWindow(this), confirm, L.i["SysRestore_Title"])) {
                return;
            }

            _cts = new CancellationTokenSource();
            setBusy(true);
            setStatus("SysRestore_Preparing");

            // A `Progress<T>` created on the UI thread posts its callbacks back to it, so the
            // handler can touch controls. Each report replaces the status with raw text, moves the
            // bar and shows or hides Cancel.
            var progress = new Progress<RestoreProgress>(p => {
                setStatusText(p.text);
                barProgress.Value = p.value;
                btnCancel.Visibility = p.canCancel ? Visibility.Visible : Visibility.Collapsed;
            });

            // An empty image box becomes null in the options.
            var options = new RestoreOptions {
                imageDirectory = imageDir.Length == 0 ? null : imageDir,
                keepCurrentAdmin = keepAdmin,
            };

            RestoreOutcome outcome;

            try {
                /// The dispatcher may be blocked on the worker thread while the DB connection is
                /// being released, therefore the callback must block with `Invoke` — `InvokeAsync`
                /// would deadlock. `ShowDialog` runs in its own nested message loop on the UI thread.
                outcome = await RestoreService.runAsync(path, options, confirmStoreMismatch, progress, _cts.Token);
            } finally {
                // Runs even if `runAsync` throws. The token source is disposed and nulled, and
                // `setBusy(false)` re-enables the panel and the other windows.
                _cts?.Dispose();
                _cts = null;
                setBusy(false);
            }

            // Called after busy is cleared, so the failure path's `refreshFiles` and alerts act on
            // enabled controls.
            handle(outcome);
        }

        private void onCancelClick(object sender, RoutedEventArgs e) {
            // Only requests cancellation. The status reads as canceling until a progress report or
            // the outcome replaces it.
            _cts?.Cancel();
            setStatus("SysBackup_Canceling");
        }

        private bool confirmStoreMismatch(RestoreStoreMismatch mismatch) {
            // `Invoke` blocks the worker until the user answers. With no hosting window it returns
            // false without asking.
            return Application.Current.Dispatcher.Invoke(() => {
                var window = Window.GetWindow(this);
                if (window == null) {
                    return false;
                }

                var message = buildMismatchMessage(mismatch);

                return Alert.confirm(window, message, L.i["SysRestore_MismatchTitle"]);
            });
        }

        private void handle(RestoreOutcome outcome) {
            // Success and CompletedWithErrors show a summary, try to restart, report a failed
            // restart, and shut down either way. Canceled and AlreadyRunning prefer the outcome's
            // own message. Every other result shows a failure status in the label and an alert,
            // then rebuilds the list.
            switch (outcome.result) {
                case RestoreResult.Success:
                case RestoreResult.CompletedWithErrors:
                    Alert.info(Window.GetWindow(this), buildSuccessMessage(outcome), L.i["SysRestore_Title"]);

                    if (!App.restart()) {
                        Alert.info(Window.GetWindow(this), L.i["SysRestore_RestartFailed"], L.i["SysRestore_Title"]);
                    }

                    // Set before `Shutdown` is called.
                    Global.isShuttingDown = true;
                    Application.Current.Shutdown();
                    break;

                case RestoreResult.Canceled:
                    if (outcome.message != null) {
                        setStatusText(outcome.message);
                    } else {
                        setStatus("SysRestore_Canceled");
                    }
                    break;

                case RestoreResult.AlreadyRunning:
                    if (outcome.message != null) {
                        setStatusText(outcome.message, true);
                    } else {
                        setStatus("SysRestore_AlreadyRunning", true);
                    }
                    break;

                default:
                    var status = buildFailureStatus(outcome);
                    setStatusText(status, true);
                    Alert.info(Window.GetWindow(this), status, L.i["SysRestore_Title"]);

                    refreshFiles();
                    break;
            }
        }

        #endregion

        #region Messages

        /// <summary>
        /// Builds paragraphs separated by blank lines. The extras paragraph appears only when the
        /// list is non-empty; extras `a` and `b` give a count of 2 and the text `a, b`.
        /// </summary>
        private static string buildConfirmMessage(RestorePreview preview, string imageDirectory, List<string> extras) {
            var sb = new StringBuilder();

            var at = preview.at?.ToString("yyyy-MM-dd HH:mm") ?? L.i["SysRestore_ConfirmAtUnknown"];

            sb.Append(L.i.f("SysRestore_ConfirmHeadFormat", preview.fileName, at)).Append("\n\n");

            sb.Append(L.i["SysRestore_ConfirmLoss"]).Append('\n');

            sb.Append('\n').Append(imageDirectory.Length == 0
                ? L.i["SysRestore_ConfirmImageKeep"]
                : L.i.f("SysRestore_ConfirmImageFormat", imageDirectory)
            ).Append('\n');

            if (extras.Count > 0) {
                sb.Append('\n').Append(L.i.f("SysRestore_ConfirmExtraFormat", extras.Count, string.Join(", ", extras))).Append('\n');
            }

            sb.Append('\n').Append(L.i["SysRestore_ConfirmIrreversible"]).Append('\n');
            sb.Append(L.i["SysRestore_ConfirmRestart"]);

            return sb.ToString();
        }

        private static string buildMismatchMessage(RestoreStoreMismatch mismatch) {
            var sb = new StringBuilder();

            // Falls back to the archive's store id when it has no usable name.
            var name = string.IsNullOrWhiteSpace(mismatch.archiveStoreName)
                ? mismatch.archiveStoreId
                : mismatch.archiveStoreName;

            sb.Append(L.i["SysRestore_MismatchHead"]).Append("\n\n");

            sb.Append(L.i.f("SysRestore_MismatchArchiveFormat", name)).Append('\n');
            sb.Append(L.i.f("SysRestore_MismatchCurrentFormat", mismatch.currentStoreId)).Append("\n\n");

            sb.Append(L.i["SysRestore_MismatchMigrate"]).Append('\n');
            sb.Append(L.i["SysRestore_MismatchMigrate1"]).Append('\n');
            sb.Append(L.i["SysRestore_MismatchMigrate2"]).Append("\n\n");

            sb.Append(L.i["SysRestore_MismatchTail"]);

            return sb.ToString();
        }

        /// <summary>
        /// The header depends on whether errors occurred. The image count is appended to the count
        /// line only when it is above zero. Failed documents, index failures and migration each add
        /// a paragraph only when present.
        /// </summary>
        private static string buildSuccessMessage(RestoreOutcome outcome) {
            var sb = new StringBuilder();

            sb.Append(L.i[outcome.result == RestoreResult.CompletedWithErrors
                ? "SysRestore_DoneWithErrors"
                : "SysRestore_Done"]).Append("\n\n");

            sb.Append(outcome.fileName).Append('\n');
            sb.Append(L.i.f("SysRestore_DoneCountFormat", outcome.collections, Money.format(outcome.documents)));

            if (outcome.images > 0) {
                sb.Append(L.i.f("SysRestore_DoneImageFormat", outcome.images));
            }

            sb.Append('\n');

            if (outcome.failedDocuments > 0) {
                sb.Append('\n').Append(L.i.f("SysRestore_DoneFailedFormat", Money.format(outcome.failedDocuments))).Append('\n');
            }

            if (outcome.indexFailures > 0) {
                sb.Append('\n').Append(L.i.f("SysRestore_DoneIndexFormat", outcome.indexFailures)).Append('\n');
            }

            if (outcome.isMigrated) {
                sb.Append('\n').Append(L.i["SysRestore_DoneMigrated"]).Append('\n');
            }

            sb.Append('\n').Append(L.i["SysRestore_DoneSync"]).Append('\n');
            sb.Append('\n').Append(L.i["SysRestore_DoneRestart"]);

            return sb.ToString();
        }

        private static string buildFailureStatus(RestoreOutcome outcome) {
            // Three cases: not committed, committed and rolled back, or committed without
            // rollback. In the last case the safety file name is appended when there is one; a
            // null message and no safety file concatenate to an empty string.
            if (!outcome.isCommitted) {
                return L.i.f("SysRestore_FailSafeFormat", outcome.message ?? "");
            }

            if (outcome.isRolledBack) {
                return outcome.message ?? L.i["SysRestore_FailRolledBack"];
            }

            var safety = string.IsNullOrEmpty(outcome.safetyFileName)
                ? ""
                : L.i.f("SysRestore_FailSafetyFormat", outcome.safetyFileName);

            return outcome.message + safety;
        }

        #endregion

        #region Busy / status

        /// <summary>
        /// Sets the flag, shows the bar and zeroes it when the run ends, and toggles the listed
        /// inputs. It then toggles the other windows and refreshes Run, which is disabled while
        /// busy.
        /// </summary>
        private void setBusy(bool isBusy) {
            _isBusy = isBusy;

            barProgress.Visibility = isBusy ? Visibility.Visible : Visibility.Collapsed;
            if (!isBusy) {
                barProgress.Value = 0;
            }

            // Hidden on both transitions; only a progress report with `canCancel` shows it. Cancel
            // is not in the list below, so it stays enabled during a run.
            btnCancel.Visibility = Visibility.Collapsed;

            foreach (var el in new UIElement[] {
                txtDirectory, btnBrowseDirectory, btnDefaultDirectory, btnOpenDirectory, btnBrowseFile, listFiles,
                txtImageDirectory, btnBrowseImageDirectory, btnClearImageDirectory, btnOpenImageDirectory,
                chkKeepAdmin, chkUnderstand
            }) {
                el.IsEnabled = !isBusy;
            }

            setOtherWindowsEnabled(!isBusy);
            updateRunEnabled();
        }

        /// <summary>
        /// Keeps other pane windows from being used while restoring. Restoring releases the DB
        /// connection, therefore the other windows, which still hold an open connection, must
        /// not be used.
        /// </summary>
        private void setOtherWindowsEnabled(bool isEnabled) {
            var window = Window.GetWindow(this);

            /// If the pane itself is a separate window, keep it on so it can still be cancelled.
            var app = Application.Current;
            if (app == null) {
                return;
            }

            // The windows are snapshotted with `ToArray` before toggling. Each window is toggled
            // inside its own try, so one failure is logged and the rest are still toggled.
            foreach (var w in app.Windows.Cast<Window>().ToArray()) {
                if (ReferenceEquals(w, window)) {
                    continue;
                }

                try {
                    w.IsEnabled = isEnabled;
                } catch (Exception ex) {
                    wLogger.log(ex, "[Restore] Failed to toggle a window.");
                }
            }
        }

        private void setStatus(string key, bool isError = false) {
            _statusKey = key;
            _statusIsError = isError;
            renderStatus();
        }

        private void setStatusText(string text, bool isError = false) {
            _statusKey = null;
            _statusText = text;
            _statusIsError = isError;
            renderStatus();
        }

        private void renderStatus() {
            // Keys are resolved at render time, while text set through `setStatusText` is shown
            // unchanged.
            lblStatus.Text = _statusKey == null ? _statusText : L.i[_statusKey];

            // A new brush is created on each render, one colour for errors and another for normal
            // status.
            lblStatus.Foreground = _statusIsError
                ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xef, 0x44, 0x44))
                : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x4a, 0x5a, 0x72));
        }

        #endregion

        /// <summary>
        /// Redraws every text that comes from keys: the preview, the admin hint, the image count
        /// and a key-based status. Raw status text from progress reports or outcomes stays as it
        /// was.
        /// </summary>
        public void applyLanguage() {
            setPreview(_preview);

            updateKeepAdminHint();
            updateImageCount();
            renderStatus();
        }

        #region Helpers

        /// <summary>
        /// Returns the chosen folder, or null if the dialog is cancelled. `Directory.Exists`
        /// returns false for a null path, so a null `current` simply leaves the start folder unset.
        /// </summary>
        private string? browseDirectory(string title, string? current) {
            var dialog = new OpenFolderDialog {
                Title = title,
                Multiselect = false,
            };

            try {
                if (Directory.Exists(current)) {
                    dialog.InitialDirectory = current;
                }
            } catch {}

            if (dialog.ShowDialog(Window.GetWindow(this)) != true) {
                return null;
            }

            return dialog.FolderName;
        }

        private void openDirectory(string path) {
            try {
                // Creates the folder and any missing parents, doing nothing if it exists, then
                // opens it through the shell. Any failure is logged and shown to the user.
                Directory.CreateDirectory(path);
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            } catch (Exception ex) {
                wLogger.log(ex, "[Restore] Failed to open a directory. (path=" + path + ")");
                Alert.info(Window.GetWindow(this),
                    L.i.f("SysBackup_OpenFailFormat", path),
                    L.i["SysBackup_BtnOpenDir"]);
            }
        }

        #endregion

        #region Models

        /// <summary>
        /// Display row for the archive list. The strings are preformatted for display, and `path`
        /// is what `onFileSelectionChanged` passes to `selectFile`.
        /// </summary>
        class FileItem {
            public string path { get; init; } = "";
            public string name { get; init; } = "";
            public string at { get; init; } = "";
            public string size { get; init; } = "";
        }

        #endregion
    }

}
