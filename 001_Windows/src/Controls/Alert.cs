using System.Windows;
using System.Windows.Input;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using TextBlock = System.Windows.Controls.TextBlock;

namespace BelvoVex.Controls;

/// <summary>
/// Hộp thoại xác nhận / thông báo dùng thay MessageBox trong app. Tiêu đề mặc định
/// là <c>Common_ConfirmTitle</c> (confirm) hoặc <c>Common_InfoTitle</c> (info).
/// <para/>
/// KHÔNG phải cửa sổ hệ thống nên có thể bo góc / đổ bóng / đổi màu theo nền tối,
/// và chữ OK / Yes lấy từ L.i thay vì chữ nút của Windows.
/// </summary>
public partial class Alert : Window {
    /// <summary>Kết quả Yes/No của confirm.</summary>
    private bool _result;

    /// <summary>
    /// The constructor is private, so instances only come from create, which picks owner, placement
    /// and the dark palette.
    /// </summary>
    private Alert(string title, string message, bool isConfirm, bool isDark,
                  string optionText) {
            InitializeComponent();
            if (isDark) {
                // The palette is read from this window's Resources, so this call has to come after
                // InitializeComponent.
                applyDarkPalette();
            }
            txtTitle.Text = title;
            txtMessage.Text = message;
            // Chỉ hiện ô tùy chọn khi caller truyền optionText; null → ẩn.
            if (optionText != null) {
                txtOption.Text = optionText;
                chkOption.Visibility = Visibility.Visible;
            }
            // Confirm có đủ Yes + No; info chỉ có OK.
            btnNo.Visibility  = isConfirm ? Visibility.Visible : Visibility.Collapsed;
            btnYes.Content    = L.i[isConfirm ? "Common_Yes" : "Common_Ok"];
            // Enter = hành động mặc định (OK / Yes); Esc = Không nếu confirm,
            // còn info thì OK cũng là Cancel để đóng nhanh.
            btnYes.IsDefault  = true;
            // For info, btnYes is both default and cancel, so Enter and Esc both go through
            // onYesClick; info ignores the result anyway.
            if (isConfirm) btnNo.IsCancel = true;
            else           btnYes.IsCancel = true;
        }

        /// <summary>Hỏi Có/Không; trả true khi bấm Có.</summary>
        public static bool confirm(Window owner, string message, string title = null) {
            var dlg = create(title ?? L.i["Common_ConfirmTitle"], message, true, owner);
            dlg.ShowDialog();
            return dlg._result; // đóng bằng cách khác = false
        }

        /// <summary>
        /// Confirm kèm một ô tùy chọn; <paramref name="isOptionChecked"/> chỉ true khi
        /// bấm Có và ô được đánh dấu.
        /// </summary>
        public static bool confirm(Window owner, string message, string title,
                                   string optionText, out bool isOptionChecked) {
            // This overload has no fallback title; title is passed through exactly as given.
            var dlg = create(title, message, true, owner, optionText);
            dlg.ShowDialog();
            // The checkbox is read after ShowDialog returns. A ticked box is ignored when the user
            // answers No or closes the dialog.
            isOptionChecked = dlg._result && dlg.chkOption.IsChecked == true;
            return dlg._result;
        }

        /// <summary>Thông báo 1 nút OK — info / warning / error.</summary>
        public static void info(Window owner, string message, string title = null) {
            create(title ?? L.i["Common_InfoTitle"], message, false, owner).ShowDialog();
        }

        /// <summary>
        /// Tạo dialog. owner chỉ được dùng khi đã load, đang hiển thị và không bị
        /// thu nhỏ; nếu không, dialog căn giữa màn hình.
        /// </summary>
        private static Alert create(string title, string message, bool isConfirm,
                                    Window owner, string optionText = null) {
            var dlg = new Alert(title, message, isConfirm, owner is IDarkWindow,
                                optionText);
            // WPF rejects an Owner that has not been shown yet. A minimized owner would put the
            // dialog over a window the user cannot see.
            bool hasOwner = owner != null && owner.IsLoaded && owner.IsVisible
                            && owner.WindowState != WindowState.Minimized;
            if (hasOwner) dlg.Owner = owner;
            else          dlg.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            return dlg;
        }

        // ============================= Nội bộ =============================

    /// <summary>Chép bảng màu tối đè lên các DynamicResource của cửa sổ.</summary>
    private void applyDarkPalette() {
        var palette = (ResourceDictionary)Resources["DarkPalette"];
        foreach (var key in palette.Keys) Resources[key] = palette[key];
    }

    /// <summary>Đóng dialog với kết quả Yes.</summary>
    private void onYesClick(object sender, RoutedEventArgs e) {
        _result = true;
        Close();
    }

    /// <summary>Đóng dialog với kết quả No.</summary>
    private void onNoClick(object sender, RoutedEventArgs e) {
        _result = false;
        Close();
    }

    /// <summary>Kéo thả cửa sổ bằng thanh tiêu đề (cửa sổ không có viền).</summary>
    private void onHeaderDrag(object sender, MouseButtonEventArgs e) {
        // DragMove chỉ hợp lệ khi nút chuột trái đang được giữ.
        if (e.LeftButton == MouseButtonState.Pressed) DragMove();
    }
}
