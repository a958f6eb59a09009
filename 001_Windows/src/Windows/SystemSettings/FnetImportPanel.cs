/*
 * Lets the user pick a source folder and shows a preview of its tables. It then either imports
 * everything into the DB and restarts the program, or refills pictures for products that already
 * exist. Reading a folder stores the result in `_preview`, and both action buttons stay disabled
 * until that preview is readable. Each action hands `FnetImportService` a confirmation callback
 * that shows a summary of the plan on the UI thread, plus a progress reporter that drives a bar
 * and a status line. While either action runs, `setBusy` locks this panel's inputs and every other
 * window, then unlocks them in a `finally`. Two status lines remember key-based messages, so
 * `applyLanguage` can redraw them in the new language.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Lanrenor;
using BelvoVex.Controls;
using BelvoVex.Utils;
using BelvoVex.Utils.Fnet;
using Microsoft.Win32;

namespace BelvoVex.Windows.SystemSettings
{
    // Fnet 자료 가져오기. 원본 폴더를 읽어 미리보기를 보여 주고, 확인을 받은 뒤 자료를 DB 로 가져와서 프로그램을 다시 시작한다.
    // 이미 있는 상품의 사진만 다시 가져올 수도 있다.
    public partial class FnetImportPanel : UserControl, ILocalizable
    {
        /// <summary>
        /// Last preview read, null until a folder is picked. Both actions take the source folder
        /// from `preview.directory`, not from the text box.
        /// </summary>
        FnetImportPreview _preview;
        /// <summary>
        /// Exists only during a full import. It is created in `onRunClick` and disposed and cleared
        /// in its `finally`. The image-only run passes `CancellationToken.None` and never sets it.
        /// </summary>
        CancellationTokenSource _cts;
        /// <summary>
        /// Written only by `setBusy`. `updateRunEnabled` reads it so neither action button is
        /// enabled while work is running.
        /// </summary>
        bool _isBusy;

        public bool isBusy { get { return _isBusy; } }

        /// <summary>
        /// `_status` belongs to the full import and `_imageStatus` to the image-only card, so their
        /// messages never overwrite each other.
        /// </summary>
        readonly StatusLine _status;
        readonly StatusLine _imageStatus;

        public FnetImportPanel()
        {
            InitializeComponent();
            _status = new StatusLine(lblStatus);
            _imageStatus = new StatusLine(lblImageOnlyStatus);
            // Each time the control is loaded, the image count and button states are refreshed.
            // The preview is not re-read here.
            Loaded += onLoaded;
        }

        void onLoaded(object sender, RoutedEventArgs e)
        {
            load();
        }

        /// <summary>
        /// Does not read the preview. A preview is read only after a folder is chosen through the
        /// browse button.
        /// </summary>
        public void load()
        {
            updateImageCount();
            updateRunEnabled();
        }

        async void onBrowseDirectoryClick(object sender, RoutedEventArgs e)
        {
            // `browseDirectory` returns null when the dialog is dismissed, and then nothing
            // changes.
            string path = browseDirectory(L.i["Fnet_PickFolder"], txtDirectory.Text);
            if (path == null) return;

            txtDirectory.Text = path;
            // Picking a folder reads its preview at once. Editing `txtDirectory` by hand does not
            // trigger a read in this code.
            await readPreviewAsync();
        }

        void onBrowseImageDirectoryClick(object sender, RoutedEventArgs e)
        {
            string path = browseDirectory(L.i["Fnet_PickImageDir"], txtImageDirectory.Text);
            if (path == null) return;
            txtImageDirectory.Text = path;
            updateImageCount();
            updateRunEnabled();
        }

        void onClearImageDirectoryClick(object sender, RoutedEventArgs e)
        {
            // With the folder cleared, a full import passes a null image folder, and the
            // image-only button turns off.
            txtImageDirectory.Text = "";
            updateImageCount();
            updateRunEnabled();
        }

        void onUnderstandChanged(object sender, RoutedEventArgs e)
        {
            updateRunEnabled();
        }

        async Task readPreviewAsync()
        {
            string directory = txtDirectory.Text.Trim();

            // `readPreview` runs on the thread pool while `Busy.runAsync` shows the reading
            // message. Whatever it returns replaces `_preview`, and `applyPreview` treats a null
            // result as unreadable.
            _preview = await Busy.runAsync(
                Window.GetWindow(this),
                L.i["Fnet_Reading"],
                () => Task.Run(() => FnetImportService.readPreview(directory))
            );

            applyPreview();
        }

        void applyPreview()
        {
            FnetImportPreview preview = _preview;
            // With no readable source, the preview panel is hidden and the source message is shown
            // only if it is non-empty. `updateRunEnabled` then leaves both actions disabled.
            if (preview == null || !preview.isReadable) {
                panelPreview.Visibility = Visibility.Collapsed;
                lblSourceMessage.Text = preview?.message ?? "";
                lblSourceMessage.Visibility = string.IsNullOrEmpty(lblSourceMessage.Text)
                    ? Visibility.Collapsed : Visibility.Visible;
                updateRunEnabled();
                return;
            }

            lblSourceMessage.Visibility = Visibility.Collapsed;
            panelPreview.Visibility = Visibility.Visible;
            lblVid.Text = preview.vid;

            // The summary counts every table, the non-empty ones, and the sum of rows with
            // negatives clamped to zero. For example, rows 10, 0, -1 and 5 give a count of 4, 2
            // non-empty, and a total of 15.
            var nonEmpty = preview.tables.Where(i => i.rows > 0).ToList();
            lblTableSummary.Text = L.i.f("Fnet_TableSummaryFormat",
                preview.tables.Count, nonEmpty.Count, Money.format(preview.tables.Sum(i => Math.Max(0L, i.rows))));

            // Only tables with rows are listed, largest first, each with a formatted row count.
            listTables.ItemsSource = nonEmpty
                .OrderByDescending(i => i.rows)
                .Select(i => new { table = i.table, rowsText = i.rows < 0 ? L.i["Fnet_TableUnreadable"] : L.i.f("Fnet_TableRowsFormat", Money.format(i.rows)) })
                .ToList();

            updateRunEnabled();
        }

        void updateImageCount()
        {
            string path = txtImageDirectory.Text.Trim();
            if (path.Length == 0) {
                lblImageCount.Text = "";
                return;
            }

            // 이미지 확장자를 가진 파일은 이름과 상관없이 모두 사진으로 센다.
            try {
                // `EnumerateFiles` without a search option looks only at the folder's top level,
                // so pictures in subfolders are not counted. A missing folder yields -1 and the
                // "missing" message.
                int files = Directory.Exists(path)
                    ? Directory.EnumerateFiles(path).Count(i => isImage(i))
                    : -1;
                lblImageCount.Text = files < 0 ? L.i["SysRestore_ImageDirMissing"] : L.i.f("Fnet_ImageCountFormat", Money.format(files));
            }
            catch (Exception e) {
                // Errors such as denied access are logged and shown as an unreadable-folder
                // message instead of propagating.
                norveRio.wLogger.log(e, $"[Fnet] Failed to count images. (path={path})");
                lblImageCount.Text = L.i["Fnet_ImageDirUnreadable"];
            }
        }

        static bool isImage(string path)
        {
            // Lower-casing makes the check case-insensitive, so "A.JPG" counts. A file with no
            // extension yields "" and is not counted.
            string ext = Path.GetExtension(path).ToLowerInvariant();
            return ext == ".png" || ext == ".jpg" || ext == ".jpeg" || ext == ".webp" || ext == ".bmp" || ext == ".gif";
        }

        void updateRunEnabled()
        {
            bool hasSource = _preview != null && _preview.isReadable;
            // 가져오기는 원본을 읽은 뒤에만, 사진만 가져오기는 사진 폴더까지 골라진 뒤에만 할 수 있다.
            btnRun.IsEnabled = !_isBusy && chkUnderstand.IsChecked == true && hasSource;
            // The image-only action needs no acknowledgement checkbox. It only checks that some
            // folder text is present; whether the folder exists is checked on click.
            btnImageOnly.IsEnabled = !_isBusy && hasSource && txtImageDirectory.Text.Trim().Length > 0;
        }

        async void onRunClick(object sender, RoutedEventArgs e)
        {
            FnetImportPreview preview = _preview;
            // Guards are rechecked on click: a readable preview, a ready DB, and an image folder
            // that still exists if one was given.
            if (preview == null || !preview.isReadable) {
                setStatus("Fnet_NeedFolder", isError: true);
                return;
            }

            if (!Global.isDbReady) {
                setStatus("Fnet_NeedDb", isError: true);
                return;
            }

            string imageDirectory = txtImageDirectory.Text.Trim();
            if (imageDirectory.Length > 0 && !Directory.Exists(imageDirectory)) {
                setStatus("Fnet_ImageDirGone", isError: true);
                return;
            }

            // An empty image folder becomes null in the options, so the service runs with no
            // pictures.
            var options = new FnetImportOptions
            {
                sourceDirectory = preview.directory,
                imageDirectory = imageDirectory.Length == 0 ? null : imageDirectory
            };

            // The token source is created before busy mode starts. `setBusy` hides the cancel
            // button, and progress reports reveal it only while `p.canCancel` is true.
            _cts = new CancellationTokenSource();
            setBusy(true, barProgress);

            // `Progress<T>` created on the UI thread posts its callbacks to that thread, so the
            // handler can touch controls directly.
            var progress = new Progress<FnetImportProgress>(p =>
            {
                setStatusText(p.text);
                barProgress.Value = p.value;
                btnCancel.Visibility = p.canCancel ? Visibility.Visible : Visibility.Collapsed;
            });

            FnetImportOutcome outcome;

            try {
                outcome = await FnetImportService.runAsync(options, confirmPlan, progress, _cts.Token);
            }
            finally {
                _cts?.Dispose();
                _cts = null;
                setBusy(false, barProgress);
            }

            handle(outcome);
        }

        void onCancelClick(object sender, RoutedEventArgs e)
        {
            // This only requests cancellation. The service decides when to stop, and the outcome
            // replaces this "canceling" status.
            _cts?.Cancel();
            setStatus("SysBackup_Canceling");
        }

        // 다른 스레드에서 불릴 수 있으므로 UI 스레드에서 확인 창을 띄운다.
        bool confirmPlan(FnetImportPlan plan)
        {
            // `Dispatcher.Invoke` blocks the calling thread until the user answers. If the panel
            // is not inside a window, the plan is refused without asking.
            return Application.Current.Dispatcher.Invoke(() =>
            {
                Window win = Window.GetWindow(this);
                if (win == null) return false;

                return Alert.confirm(win, buildConfirmMessage(plan), L.i["Fnet_Title"]);
            });
        }

        static string buildConfirmMessage(FnetImportPlan plan)
        {
            // After the fixed counts, some lines appear only when they apply. Examples are the
            // no-pictures warning when products exist but no images were found, the combo line
            // when either combo count is non-zero, the printer line when a printer is known, and
            // the in-use and orphan lines when their counts are positive.
            FnetImportStats s = plan.stats;
            var sb = new StringBuilder();
            sb.AppendLine(L.i["Fnet_ConfirmHead"]);
            sb.AppendLine();
            sb.AppendLine(L.i.f("Fnet_StatMembersFormat", Money.format(s.members), Money.format(s.deletedMembers)));
            sb.AppendLine(L.i.f("Fnet_StatStaffFormat", Money.format(s.staff), Money.format(s.seats), Money.format(s.seatGroups)));
            sb.AppendLine(L.i.f("Fnet_StatCatalogFormat", Money.format(s.products), Money.format(s.combos), Money.format(s.comboTickets)));

            if (s.products > 0 && plan.images.Count == 0)
                sb.AppendLine(L.i["Fnet_StatNoImages"]);

            if (s.comboProducts > 0 || s.skippedComboProducts > 0)
                sb.AppendLine(L.i.f("Fnet_StatComboProductsFormat", Money.format(s.comboProducts), Money.format(s.skippedComboProducts)));

            sb.AppendLine(L.i.f("Fnet_StatLedgerFormat", Money.format(s.ledgers), Money.format(s.productOrders)));
            sb.AppendLine(L.i.f("Fnet_StatClientLogFormat", Money.format(s.clientLogs)));

            if (s.receiptPrinter != null)
                sb.AppendLine(L.i.f("Fnet_StatPrinterFormat", s.receiptPrinter, s.receiptPaperMm));

            sb.AppendLine();

            sb.AppendLine(L.i.f("Fnet_StatSkippedFormat", Money.format(s.skippedComboCards), Money.format(s.skippedWalkIn), Money.format(s.skippedDeletedStaff)));

            if (s.inUseSeats > 0) {
                sb.AppendLine();
                sb.AppendLine(L.i.f("Fnet_StatInUseFormat", Money.format(s.inUseSeats)));
            }

            if (s.orphanValidCombos > 0)
                sb.AppendLine(L.i.f("Fnet_StatOrphanFormat", Money.format(s.orphanValidCombos)));

            sb.AppendLine();
            sb.AppendLine(L.i["Fnet_ConfirmLoss"]);
            sb.AppendLine(L.i["Fnet_ConfirmTail"]);

            return sb.ToString();
        }

        void handle(FnetImportOutcome outcome)
        {
            // Only Success leaves the program. Canceled and AlreadyRunning just update the status
            // line. Every other result shows the failure status and an alert.
            switch (outcome.result)
            {
                case FnetImportResult.Success:
                    Window win = Window.GetWindow(this);
                    Alert.info(win, buildSuccessMessage(outcome), L.i["Fnet_Title"]);

                    // A failed restart only adds a notice; the program still shuts down
                    // afterwards.
                    if (!App.restart()) {
                        Alert.info(win, L.i["SysRestore_RestartFailed"], L.i["Fnet_Title"]);
                    }

                    // The flag is set before `Shutdown`, so it is already true while windows
                    // close.
                    Global.isShuttingDown = true;
                    Application.Current.Shutdown();
                    break;

                case FnetImportResult.Canceled:
                    // A message from the service takes priority; otherwise a generic "canceled"
                    // text is shown.
                    if (outcome.message.Length > 0) {
                        setStatusText(outcome.message);
                    }
                    else {
                        setStatus("SysRestore_Canceled");
                    }
                    break;

                case FnetImportResult.AlreadyRunning:
                    setStatusText(outcome.message, isError: true);
                    break;

                default:
                    setStatus("Fnet_Failed", isError: true);
                    Alert.info(Window.GetWindow(this), buildFailureMessage(outcome), L.i["Fnet_Title"]);
                    break;
            }
        }

        static string buildSuccessMessage(FnetImportOutcome outcome)
        {
            var sb = new StringBuilder();
            // Elapsed time is truncated to whole seconds, so 12.9 s shows as 12.
            sb.AppendLine(L.i.f("Fnet_DoneFormat", (int)outcome.elapsed.TotalSeconds));
            sb.AppendLine();
            sb.AppendLine(outcome.message);

            // The safety-file lines appear only when the outcome names a file.
            if (!string.IsNullOrEmpty(outcome.safetyFileName)) {
                sb.AppendLine();
                sb.AppendLine(L.i.f("Fnet_DoneSafetyFormat", outcome.safetyFileName));
                sb.AppendLine(L.i["Fnet_DoneSafetyHint"]);
            }

            sb.AppendLine();
            sb.AppendLine(L.i["Fnet_DoneRestart"]);

            return sb.ToString();
        }

        static string buildFailureMessage(FnetImportOutcome outcome)
        {
            // After a rollback, the message is shown alone. Otherwise the safety-file text, empty
            // when there is none, is appended directly after it.
            if (outcome.isRolledBack) return outcome.message;

            string safety = string.IsNullOrEmpty(outcome.safetyFileName) ? "" : L.i.f("Fnet_FailSafetyFormat", outcome.safetyFileName);

            return outcome.message + safety;
        }

        // 사진만 다시 가져온다: 이미 있는 상품의 이미지를 사진 폴더에서 다시 채운다.
        async void onImageOnlyClick(object sender, RoutedEventArgs e)
        {
            FnetImportPreview preview = _preview;
            if (preview == null || !preview.isReadable) {
                _imageStatus.set("Fnet_NeedFolder", isError: true);
                return;
            }

            if (!Global.isDbReady) {
                _imageStatus.set("Fnet_NeedDb", isError: true);
                return;
            }

            // Unlike the full import, the image-only action requires an image folder, and it must
            // still exist.
            string imageDirectory = txtImageDirectory.Text.Trim();
            if (imageDirectory.Length == 0) {
                _imageStatus.set("Fnet_ImageOnlyNeedImageDir", isError: true);
                return;
            }

            if (!Directory.Exists(imageDirectory)) {
                _imageStatus.set("Fnet_ImageDirGone", isError: true);
                return;
            }

            // No token source is made here, and `setBusy` hides the cancel button, so this run
            // cannot be cancelled from the panel.
            setBusy(true, barImageOnly);

            // This reporter updates only the image card's status and bar, never the cancel button.
            var progress = new Progress<FnetImportProgress>(p =>
            {
                _imageStatus.setText(p.text);
                barImageOnly.Value = p.value;
            });

            FnetImageImportOutcome outcome;

            try {
                outcome = await FnetImportService.runImagesAsync(preview.directory, imageDirectory, confirmImages, progress, CancellationToken.None);
            }
            finally {
                setBusy(false, barImageOnly);
            }

            handleImages(outcome);
        }

        // 다른 스레드에서 불릴 수 있으므로 UI 스레드에서 확인 창을 띄운다.
        bool confirmImages(FnetImageImportPlan plan)
        {
            // Same blocking UI-thread confirmation as `confirmPlan`, but titled with the
            // image-only card text.
            return Application.Current.Dispatcher.Invoke(() =>
            {
                Window win = Window.GetWindow(this);
                if (win == null) return false;

                return Alert.confirm(win, buildImageConfirmMessage(plan), L.i["Fnet_ImageOnlyCard"]);
            });
        }

        static string buildImageConfirmMessage(FnetImageImportPlan plan)
        {
            var sb = new StringBuilder();
            sb.AppendLine(L.i["Fnet_ImageOnlyConfirmHead"]);
            sb.AppendLine();
            sb.AppendLine(L.i.f("Fnet_ImageOnlyStatTargetsFormat", Money.format(plan.targets.Count)));
            appendImageStats(sb, plan);
            sb.AppendLine();
            sb.AppendLine(L.i["Fnet_ImageOnlyConfirmTail"]);
            return sb.ToString();
        }

        static void appendImageStats(StringBuilder text, FnetImageImportPlan plan)
        {
            // Shared by the confirmation and the done message, so both show the same breakdown.
            text.AppendLine(L.i.f("Fnet_ImageOnlyStatHadFormat", Money.format(plan.alreadyHadImage)));
            text.AppendLine(L.i.f("Fnet_ImageOnlyStatNoFileFormat", Money.format(plan.noFile)));
            text.AppendLine(L.i.f("Fnet_ImageOnlyStatNoProductFormat", Money.format(plan.noProduct.Count)));

            if (plan.noProduct.Count > 0) {
                // At most five product names are listed, indented four spaces. With 8 names, five
                // are shown and the "more" text carries 3.
                string names = string.Join(", ", plan.noProduct.Take(5));
                if (plan.noProduct.Count > 5)
                    names += L.i.f("Fnet_ImageOnlyMoreFormat", Money.format(plan.noProduct.Count - 5));
                text.Append("    ").AppendLine(names);
            }
        }

        void handleImages(FnetImageImportOutcome outcome)
        {
            // No restart here. Success only sets the status and shows the summary alert.
            switch (outcome.result)
            {
                case FnetImportResult.Success:
                    _imageStatus.set("Fnet_ImageOnlyDone");
                    Alert.info(Window.GetWindow(this), buildImageDoneMessage(outcome), L.i["Fnet_ImageOnlyCard"]);
                    break;

                case FnetImportResult.Canceled:
                    _imageStatus.set("Fnet_ImageOnlyCanceled");
                    break;

                case FnetImportResult.AlreadyRunning:
                    _imageStatus.setText(outcome.message, isError: true);
                    break;

                default:
                    _imageStatus.set("Fnet_ImageOnlyFailed", isError: true);
                    Alert.info(Window.GetWindow(this), outcome.message, L.i["Fnet_ImageOnlyCard"]);
                    break;
            }
        }

        static string buildImageDoneMessage(FnetImageImportOutcome outcome)
        {
            var sb = new StringBuilder();

            // With no targets, a "nothing to do" line replaces the written count. The failed-count
            // line appears only when `failed` is above zero, and the hint only when something was
            // written.
            if (outcome.plan.targets.Count == 0) {
                sb.AppendLine(L.i["Fnet_ImageOnlyNothing"]);
            }
            else {
                sb.AppendLine(L.i.f("Fnet_ImageOnlyDoneFormat", Money.format(outcome.written), (int)outcome.elapsed.TotalSeconds));
                if (outcome.failed > 0)
                    sb.AppendLine(L.i.f("Fnet_ImageOnlyNotWrittenFormat", Money.format(outcome.failed)));
            }

            sb.AppendLine();
            appendImageStats(sb, outcome.plan);

            if (outcome.written > 0) {
                sb.AppendLine();
                sb.AppendLine(L.i["Fnet_ImageOnlyDoneHint"]);
            }

            return sb.ToString();
        }

        void setBusy(bool isBusy, ProgressBar bar)
        {
            // `_isBusy` is set first so the `updateRunEnabled` call at the end sees the new value.
            // The bar resets to 0 when work ends.
            _isBusy = isBusy;
            bar.Visibility = isBusy ? Visibility.Visible : Visibility.Collapsed;
            if (!isBusy) bar.Value = 0;
            // The cancel button is hidden both when work starts and when it ends. Only progress
            // reports show it again.
            btnCancel.Visibility = Visibility.Collapsed;

            // 작업 중에는 이 화면의 다른 입력도 막는다.
            txtDirectory.IsEnabled = !isBusy;
            btnBrowseDirectory.IsEnabled = !isBusy;
            txtImageDirectory.IsEnabled = !isBusy;
            btnBrowseImageDirectory.IsEnabled = !isBusy;
            btnClearImageDirectory.IsEnabled = !isBusy;
            listTables.IsEnabled = !isBusy;
            chkUnderstand.IsEnabled = !isBusy;

            // Other windows are locked as well, so nothing else in the program can be used during
            // the run.
            setOtherWindowsEnabled(!isBusy);
            updateRunEnabled();
        }

        // 이 패널이 든 창 말고 다른 창은 작업 중에 쓰지 못하게 막는다.
        void setOtherWindowsEnabled(bool isEnabled)
        {
            Window self = Window.GetWindow(this);
            Application app = Application.Current;
            if (app == null) return;

            // `ToArray` takes a snapshot of the window list before toggling. Each window has its
            // own `try`, so a failure is logged and the rest are still toggled. If the panel has
            // no window, `self` is null and every window is toggled.
            foreach (Window win in app.Windows.Cast<Window>().ToArray()) {
                if (win == self) continue;

                try {
                    win.IsEnabled = isEnabled;
                }
                catch (Exception e) {
                    norveRio.wLogger.log(e, $"[Fnet] Failed to toggle a window.");
                }
            }
        }

        void setStatus(string key, bool isError = false)
        {
            _status.set(key, isError);
        }

        void setStatusText(string text, bool isError = false)
        {
            _status.setText(text, isError);
        }

        public void applyLanguage()
        {
            // Re-renders the preview texts, the image count and both status lines. Key-based
            // statuses are looked up again in the new language; free text stays as given.
            applyPreview();
            updateImageCount();
            _status.render();
            _imageStatus.render();
        }

        // 상태 줄: 키로 정한 문구는 언어가 바뀌면 다시 그린다.
        sealed class StatusLine
        {
            /// <summary>
            /// When `_key` is null the stored `_text` is shown as is; otherwise the key is looked
            /// up at render time.
            /// </summary>
            readonly TextBlock _label;

            public StatusLine(TextBlock label)
            {
                _label = label;
            }

            string _key;
            bool _isError;
            string _text = "";

            /// <summary>
            /// `_text` is kept but ignored while a key is set.
            /// </summary>
            public void set(string key, bool isError = false)
            {
                _key = key;
                _isError = isError;
                render();
            }

            public void setText(string text, bool isError = false)
            {
                _key = null;
                _text = text;
                _isError = isError;
                render();
            }

            public void render()
            {
                // A new brush is created on each render, an error colour when `_isError` is true
                // and a normal colour otherwise.
                _label.Text = _key == null ? _text : L.i[_key];
                _label.Foreground = _isError
                    ? new SolidColorBrush(Color.FromRgb(239, 68, 68))
                    : new SolidColorBrush(Color.FromRgb(74, 90, 114));
            }
        }

        string browseDirectory(string title, string current)
        {
            var dialog = new OpenFolderDialog
            {
                Title = title,
                Multiselect = false
            };

            // Opens in the current folder only if it exists. Any error while setting it is
            // ignored, and the dialog opens at its default location.
            try {
                if (Directory.Exists(current)) dialog.InitialDirectory = current;
            }
            catch {
            }

            bool? result = dialog.ShowDialog(Window.GetWindow(this));
            // Both false and null mean the dialog was dismissed, and null is returned.
            if (result != true) return null;

            return dialog.FolderName;
        }
    }
}
