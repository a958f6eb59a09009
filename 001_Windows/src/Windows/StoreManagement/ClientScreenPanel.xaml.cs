/*
 * Lets the user edit one store's client-screen settings: a wallpaper image, its fit mode, and a
 * notice text with a show flag. The stored document is read when the panel loads. A picked or
 * dropped image is converted off the UI thread into an in-memory JPEG and kept as a pending
 * Replace; a Remove is also kept pending. Nothing reaches disk or the database until saveAsync
 * runs its wallpaper, fit and notice saves one after another. Every edit rebuilds the status text
 * and the preview from _previewImage, the fit combo, txtNotice and checkShowNotice. Each
 * successful save step updates the cached _store, so hasDirty then compares against what was
 * written.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using BelvoVex.Controls;
using BelvoVex.Models;
using BelvoVex.Utils;
using Lanrenor;
using Microsoft.Win32;
using MongoDB.Driver;
using norveRio;

namespace BelvoVex.Windows.StoreManagement
{
    /// <summary>
    /// 클라이언트 관리 창의 [클라이언트 설정] 서브 탭 "화면" 패널.
    ///
    /// 매장의 단일 StoreLocal 문서를 편집한다. 배경 이미지(<see cref="StoreLocal.hasWallpaper"/>)는
    /// 리비전 번호에 대응하는 파일로 저장하고, 문서에는 번호와 유무만 둔다.
    ///
    /// 공지(<see cref="StoreLocal.notice"/>)는 <see cref="StoreLocal.showNotice"/>로 표시 여부를 정하며
    /// 문장이 바뀌면 리비전을 올린다.
    /// </summary>
    public partial class ClientScreenPanel : UserControl, ILocalizable
    {
        /// <summary>
        /// The size cap passed to the encoder, and also the reference used by the too-small and
        /// aspect-ratio warnings; the target ratio 1920/1080 is about 1.778.
        /// </summary>
        const int _wallpaperWidth = 1920;
        const int _wallpaperHeight = 1080;

        /// <summary>원본 이미지 파일 크기 상한. 초과하면 선택을 거부한다.</summary>
        const long _maxSourceBytes = 30L << 20;

        /// <summary>
        /// 저장된 값 대비 편집 상태. <see cref="_edit"/>가 Replace인 동안 <see cref="_editImage"/>는 인코딩된 JPEG다.
        /// </summary>
        enum WallpaperEdit { None, Replace, Remove }

        /// <summary>
        /// Stays null until a load succeeds. loadAsync returns at once while it is non-null, so the
        /// document is read at most once per panel.
        /// </summary>
        StoreLocal _store; // 로드된 문서, null은 로딩 전이거나 DB가 준비되지 않은 상태
        /// <summary>
        /// Becomes None again only after a successful save, or when saveWallpaperAsync finds the
        /// new bytes identical to the stored file.
        /// </summary>
        WallpaperEdit _edit;
        byte[] _editImage; // Replace일 때 인코딩된 JPEG
        /// <summary>현재 이미지 미리보기.</summary>
        System.Windows.Media.Imaging.BitmapImage _previewImage;

        #region private - 로그 요약
        /// <summary>
        /// 공지 문장 요약을 로그에 남기는 길이.
        /// 불필요하게 공지 전문이 텍스트 로그에 찍히는 것을 방지한다.
        /// </summary>
        const int _noticeLogLength = 40;
        #endregion

        public ClientScreenPanel()
        {
            // InitializeComponent must run first, because the next lines use named elements that
            // it creates.
            InitializeComponent();

            renderDropHint();
            // The choices are built once, in this fixed order. selectFit falls back to the first
            // one, Uniform, when a stored value matches none of them.
            comboWallpaperFit.ItemsSource = (new WallpaperFit[] { WallpaperFit.Uniform, WallpaperFit.UniformToFill, WallpaperFit.Fill })
                .Select(i => new FitChoice { fit = i }).ToList();
            // Loading waits for Loaded rather than running in the constructor.
            Loaded += onLoaded;
        }

        #region private - 다국어
        /// <summary>드롭 안내 문구. 드롭이 막힌 상태면 다른 문구를 보인다.</summary>
        void renderDropHint()
        {
            lblNoWallpaper.Text = DropSupport.isBlocked() ? L.i["ClientScreen_DropBlocked"] : L.i["ClientScreen_DropHint"];
        }
        /// <summary>
        /// Called on a language switch. Every visible string here comes from L.i, so each one is
        /// rebuilt.
        /// </summary>
        public void applyLanguage()
        {
            renderDropHint();

            // 표시 방식 이름(FitChoice.name)은 언어에 따라 달라지므로 언어 변경 시 알림을 보낸다.
            if (comboWallpaperFit.ItemsSource is IEnumerable<FitChoice> fitItems)
                foreach (FitChoice i in fitItems)
                    i.notifyAll();

            // The wallpaper status text is built from localized formats and warnings, so it has to
            // be recomposed.
            updateWallpaperState();
        }
        #endregion

        #region private - 표시 방식·변경 여부
        /// <summary>
        /// Falls back to Uniform when nothing is selected, the same default that saveFitAsync uses
        /// when _store is null.
        /// </summary>
        Lanrenor.WallpaperFit getFit() => (comboWallpaperFit.SelectedItem as FitChoice)?.fit ?? Lanrenor.WallpaperFit.Uniform;

        /// <summary>
        /// 저장되지 않은 설정 변경(배경 이미지·표시 방식·공지) 여부.
        /// </summary>
        public bool hasDirty
        {
            get
            {
                // With no document loaded there is no baseline to compare against, so nothing
                // counts as unsaved.
                if (_store == null) return false;
                // Any pending Replace or Remove counts as dirty, even if the save would later find
                // the bytes unchanged.
                if (_edit != WallpaperEdit.None) return true;
                // A null stored notice is treated as empty, so an empty box against a null notice
                // is not dirty.
                if (txtNotice.Text != (_store.notice ?? "")) return true;
                // An indeterminate checkbox counts as unchecked.
                if ((checkShowNotice.IsChecked == true) != _store.showNotice) return true;
                return getFit() != _store.wallpaperFit;
            }
        }

        #endregion

        #region private - 로드

        /// <summary>
        /// Loaded can fire again when the control is re-attached. The _store guard in loadAsync
        /// makes a repeat call do nothing once a load has succeeded.
        /// </summary>
        async void onLoaded(object sender, RoutedEventArgs e)
        {
            await loadAsync();
        }
        #endregion

        #region private - 로드·배경 이미지 선택

        async Task loadAsync()
        {
            // Each early return leaves _store null, so a later Loaded event tries again.
            if (_store != null) return;
            if (!Global.isDbReady) return;

            string storeId = Global.settings.storeId;
            if (string.IsNullOrEmpty(storeId)) return;

            try
            {
                _store = await StoreLocal.getById(storeId);
                // With no stored document, a blank one carrying only the id gives later
                // comparisons and saves a baseline of default values.
                _store ??= new StoreLocal { _id = storeId };

                txtNotice.Text = _store.notice ?? "";
                checkShowNotice.IsChecked = _store.showNotice;
                selectFit(_store.wallpaperFit);

                // Revision 0 means no wallpaper file was ever written, so only positive revisions
                // are read.
                if (_store.hasWallpaper && _store.wallpaperRevision > 0)
                {
                    byte[] jpeg = WallpaperStore.read(_store.wallpaperRevision);
                    // If the file is missing, the preview stays empty while _store.hasWallpaper
                    // stays true.
                    if (jpeg != null)
                        _previewImage = wImage.load(jpeg);
                }
            }
            catch (Exception ex)
            { wLogger.log(ex, "[Client] Failed to load screen settings."); }

            // Runs even after a failed load, so the UI shows whatever was set before the
            // exception.
            updateWallpaperState();
            updatePreview();
        }
        async void onWallpaperSelectClick(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Title = L.i["ClientScreen_FileDialogTitle"];
            dialog.Filter = L.i["ClientScreen_FileFilter"];
            dialog.CheckFileExists = true;

            // Cancelling the dialog leaves the pending state untouched.
            if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;

            await applyImageAsync(dialog.FileName);
        }

        /// <summary>선택된 이미지를 배경용 JPEG로 변환해 편집 상태로 삼는다(파일 저장은 저장 시).</summary>
        async Task applyImageAsync(string fileName)
        {
            Window win = Window.GetWindow(this);
            // encode runs on a thread-pool thread while Busy shows a message. encode returns null
            // for every failure (size limit, unreadable file, failed resize), so one null check
            // here covers them all.
            byte[] jpeg = await Busy.runAsync(win, L.i["ClientScreen_Converting"], () => Task.Run(() => encode(fileName)));
            if (jpeg == null)
            {
                Alert.info(win, L.i["ClientScreen_LoadImageFailed"]);
                return;
            }

            // A new Replace overwrites any earlier pending Replace or Remove.
            _edit = WallpaperEdit.Replace;
            _editImage = jpeg;
            // The preview is decoded from the encoded JPEG, so describe and warn report the output
            // resolution, not the source's.
            _previewImage = wImage.load(jpeg);
            updateWallpaperState();
            updatePreview();
        }

        /// <summary>
        /// 비율을 유지한 채 1920×1080 이내(원본보다 키우지 않음)의 JPEG로 변환한다. 파일이 없거나 비었거나 크기 상한을 넘으면 null.
        /// 회원 화면에서의 실제 배치는 <see cref="Lanrenor.WallpaperFit"/>이 정한다.
        /// </summary>
        static byte[] encode(string fileName)
        {
            try
            {
                FileInfo fi = new FileInfo(fileName);
                // 30L << 20 is 31,457,280 bytes, so a 31 MiB file is rejected without being read.
                if (!fi.Exists || fi.Length == 0 || fi.Length > _maxSourceBytes)
                    return null;

                // 원본 파일 핸들을 붙잡지 않도록 바이트로 읽어 넘긴다.
                if (!wImage.resizeImage(File.ReadAllBytes(fileName), out byte[] im, ImageFormat.Jpeg, _wallpaperWidth, _wallpaperHeight, keepRatio: true, limitToOriginal: true))
                    return null;

                return im;
            }
            catch (Exception ex)
            {
                wLogger.log(ex, "[Wallpaper] Failed to encode the selected image.");
                return null;
            }
        }
        void onWallpaperRemoveClick(object sender, RoutedEventArgs e)
        {
            // Declining the confirmation leaves the current state unchanged.
            if (!Alert.confirm(Window.GetWindow(this), L.i["ClientScreen_ConfirmRemove"])) return;

            // Only marks the removal as pending; the file and the document stay until the save.
            _edit = WallpaperEdit.Remove;
            _editImage = null;
            _previewImage = null;
            updateWallpaperState();
            updatePreview();
        }
        #endregion

        #region private - 배경 상태·드래그앤드롭
        /// <summary>
        /// 배경 이미지 UI 상태를 갱신한다.
        /// </summary>
        void updateWallpaperState()
        {
            // Whether a wallpaper is shown follows the preview image, not _store.hasWallpaper, so
            // a pending Remove already shows as empty.
            bool hasWallpaper = _previewImage != null;
            thumbnail.Source = _previewImage;
            lblNoWallpaper.Visibility = hasWallpaper ? Visibility.Collapsed : Visibility.Visible;
            btnWallpaperRemove.IsEnabled = hasWallpaper;

            // Replace reports the encoded byte size. The current-image case passes 0, so it shows
            // the resolution only.
            lblWallpaperState.Text = _edit switch
            {
                WallpaperEdit.Replace => L.i.f("ClientScreen_StateReplaceFormat", describe(_previewImage, _editImage?.Length ?? 0), warn(_previewImage, getFit())),
                WallpaperEdit.Remove => L.i["ClientScreen_StateRemove"],
                _ => hasWallpaper ? L.i.f("ClientScreen_StateCurrentFormat", describe(_previewImage, 0), warn(_previewImage, getFit())) : L.i["ClientScreen_NoWallpaper"],
            };
        }

        /// <summary>"(1234×1080 · 456 KB)". byteCount가 0이면 해상도만. 이미지가 없으면 빈 문자열 — 호출부가 조건 없이 이어 붙일 수 있도록.</summary>
        static string describe(System.Windows.Media.Imaging.BitmapImage image, int byteCount)
        {
            if (image == null) return "";

            string resolution = $"{image.PixelWidth}×{image.PixelHeight}";
            string size = (byteCount / 1024).ToString("N0", CultureInfo.InvariantCulture);
            // Example: 1920×1080 with 467,000 bytes gives 467000/1024 = 456 by integer division,
            // so the text is "(1920×1080 · 456 KB)". A positive count under 1024 shows "0 KB".
            return byteCount <= 0 ? $"({resolution})" : $"({resolution} · {size} KB)";
        }

        /// <summary>
        /// 해상도 · 종횡비 경고. 상태 문구에 덧붙인다.
        /// </summary>
        static string warn(System.Windows.Media.Imaging.BitmapImage image, Lanrenor.WallpaperFit fit)
        {
            // Also keeps the ratio computation below from dividing by zero.
            if (image == null || image.PixelWidth <= 0 || image.PixelHeight <= 0) return "";

            var warnings = new List<string>();

            // Either side falling short triggers the warning. For example, 1600×1200 warns because
            // 1600 < 1920, even though 1200 ≥ 1080.
            if (image.PixelWidth < _wallpaperWidth || image.PixelHeight < _wallpaperHeight)
                warnings.Add(L.i["ClientScreen_WarnTooSmall"]);

            // 픽셀 종횡비로 판정한다.
            double ratio = (double)image.PixelWidth / image.PixelHeight;
            double target = (double)_wallpaperWidth / _wallpaperHeight;
            // Relative gap above 1%. For 1600×1200, |1.333 − 1.778| / 1.778 ≈ 0.25, so it warns.
            // For 1920×1088, the ratio is about 1.765 and the gap is about 0.0074, so it does not.
            if (Math.Abs(ratio - target) / target > 0.01)
            {
                // The chosen fit decides which consequence is named: crop for UniformToFill,
                // stretch for Fill, letterbox for anything else.
                string how = fit switch
                {
                    Lanrenor.WallpaperFit.UniformToFill => L.i["ClientScreen_WarnCrop"],
                    Lanrenor.WallpaperFit.Fill => L.i["ClientScreen_WarnStretch"],
                    _ => L.i["ClientScreen_WarnLetterbox"],
                };
                warnings.Add(how);
            }

            // The leading newline puts the warnings on their own line under the status text.
            return warnings.Count == 0 ? "" : "\n※ " + string.Join(" · ", warnings) + ".";
        }
        /// <summary>표시 방식 선택기 항목. 이름은 로캘에서 조회한다.</summary>
        private sealed class FitChoice : INotifyPropertyChanged
        {
            public Lanrenor.WallpaperFit fit { get; init; }
            /// <summary>
            /// Computed on every read, so raising PropertyChanged with a null name makes bindings
            /// fetch the newly localized name.
            /// </summary>
            public string name => WallpaperFits.getName(fit);

            /// <summary>언어 변경 시 표시 이름 갱신</summary>
            public void notifyAll() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));

            public event PropertyChangedEventHandler PropertyChanged;
        }

        /// <summary>
        /// 드래그 진입·이동. 파일이 실려 있으면 복사로 표시하고 드롭 안내를 보인다.
        /// 파일이 없으면 안내를 숨기고 실린 형식을 로그에 남긴다.
        /// </summary>
        void onWallpaperDragOver(object sender, DragEventArgs e)
        {
            // When no file is present, e.Effects is left as it is and only the hint is hidden.
            if (!e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                dropHint.Visibility = Visibility.Collapsed;
                // Logging happens only when wCommon.isTimedout returns true for this key with
                // 3000, so repeated DragOver events do not each write a line.
                if (wCommon.isTimedout("WallpaperDrag", 3000))
                    wLogger.log("[Wallpaper] Dragged data has no file. (formats=" + string.Join(",", e.Data.GetFormats()) + ")");
                return;
            }

            e.Effects = DragDropEffects.Copy;
            e.Handled = true; // 하위 요소가 효과를 다시 정하지 않도록 처리 완료로 표시한다.
            dropHint.Visibility = Visibility.Visible;
        }

        /// <summary>드래그 벗어남. 자식 요소 사이를 옮겨 갈 때도 오므로 드롭 영역을 벗어났는지 좌표로 판정한다.</summary>
        void onWallpaperDragLeave(object sender, DragEventArgs e)
        {
            if (sender is FrameworkElement fe)
            {
                var pos = e.GetPosition(fe);
                // Moving from the drop area onto a child raises DragLeave while the position is
                // still inside these inclusive bounds, so the hint stays up.
                if (pos.X >= 0 && pos.Y >= 0 && pos.X <= fe.ActualWidth && pos.Y <= fe.ActualHeight)
                    return;
            }
            dropHint.Visibility = Visibility.Collapsed;
        }

        /// <summary>파일 놓음 — 확장자로 이미지인지 판정해 변환한다.</summary>
        async void onWallpaperDrop(object sender, DragEventArgs e)
        {
            // The hint is hidden first, whatever the outcome below.
            dropHint.Visibility = Visibility.Collapsed;

            if (!e.Data.GetDataPresent(DataFormats.FileDrop))
                return;

            e.Handled = true;

            string fileName = getDroppedImagePath(e);
            if (fileName == null)
            {
                Alert.info(Window.GetWindow(this), L.i["ClientScreen_DropNotImage"]);
                return;
            }

            await applyImageAsync(fileName);
        }

        /// <summary>드롭된 항목이 이미지이면 경로, 아니면 null.</summary>
        static string getDroppedImagePath(DragEventArgs e)
        {
            // Only the first dropped path is considered; any others are ignored.
            if (e.Data.GetData(DataFormats.FileDrop) is not string[] items || items.Length == 0) return null;

            // The comparison ignores case, so "PHOTO.JPG" passes. The file's content is judged
            // later by encode.
            string ext = Path.GetExtension(items[0]).ToLowerInvariant();
            return ext is ".jpg" or ".jpeg" or ".png" or ".bmp" ? items[0] : null;
        }
        #endregion

        #region private - 공지
        void onNoticeChanged(object sender, TextChangedEventArgs e)
        {
            // Guards calls made before the label exists.
            if (lblNoticeCount == null) return;
            // Only displays the length against 1000; nothing here limits the text.
            lblNoticeCount.Text = $"{txtNotice.Text.Length} / 1000";
            updatePreview();
        }

        /// <summary>상단 공지 바 표시 체크 토글.</summary>
        void onShowNoticeClick(object sender, RoutedEventArgs e) => updatePreview();
        #endregion

        #region private - 표시 방식·미리보기
        void selectFit(Lanrenor.WallpaperFit fit)
        {
            if (comboWallpaperFit.ItemsSource is not IEnumerable<FitChoice> fits) return;
            // A stored fit not found among the choices falls back to the first item.
            comboWallpaperFit.SelectedItem = fits.FirstOrDefault(i => i.fit == fit) ?? fits.First();
        }

        void onWallpaperFitChanged(object sender, SelectionChangedEventArgs e)
        {
            updateWallpaperState(); // 종횡비 경고 문구가 선택에 따라 달라진다.
            updatePreview();
        }
        void updatePreview()
        {
            // Guards calls made before the preview element exists.
            if (preview == null) return;

            // Passes unsaved state, so the preview shows pending edits.
            preview.apply(_previewImage, getFit(), txtNotice.Text, checkShowNotice.IsChecked == true);
        }

        /// <summary>미리보기의 표시 언어를 정한다.</summary>
        public void showDefaultLanguage(string code)
        {
            preview.setLanguage(code);
        }
        /// <summary>미리보기를 창으로 확대한다. 현재 편집 상태(선택한 이미지·표시 방식·공지)를
        /// 그대로 전달한다(저장된 설정과 다를 수 있음).</summary>
        void onPreviewClick(object sender, MouseButtonEventArgs e)
        {
            // Modal, owned by the hosting window. It reuses the panel preview's language code so
            // both show the same language.
            var dlg = new PreviewWindow(_previewImage, getFit(), txtNotice.Text, checkShowNotice.IsChecked == true, preview.languageCode)
            { Owner = Window.GetWindow(this) };
            dlg.ShowDialog();
        }
        #endregion

        #region private - 저장

        public async Task<bool> saveAsync()
        {
            // The three saves run in order without stopping at a failure, so a failed wallpaper
            // save does not block the fit or notice save. The result is true only if all three
            // succeed.
            bool isWallpaperOk = await saveWallpaperAsync();
            bool isFitOk       = await saveFitAsync() ;
            bool isNoticeOk    = await saveNoticeAsync();

            return isWallpaperOk && isFitOk && isNoticeOk;
        }

        /// <summary>
        /// 표시 방식 저장. 저장된 값과 같으면 저장하지 않는다.
        /// </summary>
        async Task<bool> saveFitAsync()
        {
            // With no database or no store id there is nothing to write, and this reports success.
            if (!Global.isDbReady) return true;
            string storeId = Global.settings.storeId;
            if (string.IsNullOrEmpty(storeId)) return true;

            Lanrenor.WallpaperFit fit = getFit();
            // Compared against Uniform when no document exists, which matches getFit's fallback.
            if (fit == (_store?.wallpaperFit ?? Lanrenor.WallpaperFit.Uniform)) 
                return true; // 바뀐 게 없음 => 작업하지 않음

            try
            {
                // The upsert creates the document if it is missing, and only wallpaperFit is set.
                await StoreLocal.updateOneById(storeId, isUpsert: true,
                    StoreLocal.U.Set(i => i.wallpaperFit, fit));
            }
            catch (Exception ex)
            {
                wLogger.log(ex, "[Wallpaper] Failed to save the wallpaper fit.");
                return false;
            }

            // Logged before _store is updated, so the old value is still readable.
            SystemLog.writeSettings(SettingsField.WallpaperFit, (byte)(_store?.wallpaperFit ?? Lanrenor.WallpaperFit.Uniform), (byte)fit);
            _store ??= new StoreLocal { _id = storeId };
            _store.wallpaperFit = fit;

            wLogger.log($"[Wallpaper] Saved the wallpaper fit. (fit={fit})");
            // Not awaited, so the save returns without waiting for the refresh.
            Prirafen.refreshClientCacheAsync();
            return true;
        }

        /// <summary>
        /// 배경 이미지 저장. 교체면 새 리비전 번호로 파일을 쓰고, 문서에는 리비전과 유무를 둔다.
        /// </summary>
        async Task<bool> saveWallpaperAsync()
        {
            if (_edit == WallpaperEdit.None) return true;
            // A pending change that cannot be written is reported as a failure, unlike the fit and
            // notice saves.
            if (!Global.isDbReady) return false;

            string storeId = Global.settings.storeId;
            if (string.IsNullOrEmpty(storeId)) return false;

            bool isRemove = _edit == WallpaperEdit.Remove;

            // 교체했지만 저장된 파일과 바이트가 같으면 교체가 아닌 것으로 처리한다.
            if (!isRemove && _editImage != null && _store != null && _store.hasWallpaper && _store.wallpaperRevision > 0)
            {
                byte[] stored = WallpaperStore.read(_store.wallpaperRevision);
                // Example: re-selecting an image whose encoding matches the stored JPEG clears the
                // pending edit, with no new revision and no file written.
                if (stored != null && stored.AsSpan().SequenceEqual(_editImage))
                {
                    _edit = WallpaperEdit.None;
                    _editImage = null;
                    updateWallpaperState();
                    return true;
                }
            }

            // Both Replace and Remove advance the revision. Stored revision 3 becomes 4 either
            // way, with hasWallpaper set false for Remove; with no document it becomes 1.
            long revision = (_store?.wallpaperRevision ?? 0) + 1;

            if (!isRemove)
            {
                if (_editImage == null) return false;
                // The file is written before the document update, so the saved revision refers to
                // a file that was written.
                if (!WallpaperStore.write(revision, _editImage)) return false;
            }

            try
            {
                var update = StoreLocal.U.Set(i => i.wallpaperRevision, revision)
                                          .Set(i => i.hasWallpaper, !isRemove);

                // Revision and the presence flag go in one update.
                await StoreLocal.updateOneById(storeId, isUpsert: true, update);
            }
            catch (Exception ex)
            {
                wLogger.log(ex, "[Wallpaper] Failed to save the wallpaper.");
                return false;
            }

            // 현재 리비전 외의 배경 파일은 지운다(제거면 모두).
            WallpaperStore.deleteOthers(isRemove ? 0 : revision);

            // 이전 값은 배경이 있었을 때의 리비전, 없었으면 0.
            SystemLog.writeSettings(SettingsField.Wallpaper, _store?.hasWallpaper ?? false ? _store.wallpaperRevision : 0, isRemove ? 0 : revision);

            // The cache is updated after the settings log line above has read the old values.
            _store ??= new StoreLocal { _id = storeId };
            _store.wallpaperRevision = revision;
            _store.hasWallpaper = !isRemove;
            // _previewImage is kept, so the preview still shows the now-saved image.
            _edit = WallpaperEdit.None;
            _editImage = null;

            wLogger.log($"[Wallpaper] Saved the wallpaper. (remove={isRemove}, revision={revision})");
            Prirafen.refreshClientCacheAsync();
            // Moves the status text from the pending form to the current form.
            updateWallpaperState();
            return true;
        }

        static string summarize(string text)
        {
            // Line breaks become spaces so the log entry stays on one line. A 50-character notice
            // is logged as its first 40 characters plus "…".
            text = (text ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
            if (text.Length > _noticeLogLength)
                return text.Substring(0, _noticeLogLength) + "…";
            return text;
        }

        /// <summary>
        /// 공지 저장. 문장이 바뀌면 리비전을 올린다.
        /// </summary>
        async Task<bool> saveNoticeAsync()
        {
            if (!Global.isDbReady) return true;
            string storeId = Global.settings.storeId;
            if (string.IsNullOrEmpty(storeId)) 
                return true;

            string text        = txtNotice.Text;
            bool   show        = checkShowNotice.IsChecked == true;
            string oldText     = _store?.notice ?? "";
            // A change to either the text or the show flag requires a save.
            bool   noticeDirty = text != oldText || show != (_store?.showNotice ?? false);
            if (!noticeDirty) return true; // 변경 없음 

            // Only a text change bumps the revision. From 5, toggling show alone keeps 5, while
            // editing the text gives 6.
            long revision = (_store?.noticeRevision ?? 0) + ((text != oldText) ? 1 : 0);

            try
            {
                // All three fields are written even when only one of them changed.
                var update = StoreLocal.U.Set(i => i.notice, text)
                                          .Set(i => i.showNotice, show)
                                          .Set(i => i.noticeRevision, revision);

                await StoreLocal.updateOneById(storeId, isUpsert: true, update);
            }
            catch (Exception ex)
            {
                wLogger.log(ex, "[Client] Failed to save notice.");
                return false;
            }

            // 공지 문장은 길이가 가변이라 요약으로 남긴다.
            SystemLog.writeSettings(SettingsField.Notice, summarize(oldText), summarize(text));
            // This entry and the one above are written even when only the text or only the flag
            // changed.
            SystemLog.writeSettings(SettingsField.NoticeShown, (_store?.showNotice ?? false) ? (long)1 : 0, show ? (long)1 : 0);

            // The cache is updated after both log entries have read the old values.
            _store ??= new StoreLocal { _id = storeId };
            _store.notice = text;
            _store.showNotice = show;
            _store.noticeRevision = revision;

            // Records the length rather than the content.
            wLogger.log($"[Client] Saved notice. (length={text.Length}, showNotice={show}, revision={revision})");
            Prirafen.refreshClientCacheAsync();
            return true;
        }
        #endregion
    }
}
