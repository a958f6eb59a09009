using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Panel = System.Windows.Controls.Panel;
using ProgressBar = System.Windows.Controls.ProgressBar;

namespace BelvoVex.Controls;

/// <summary>
/// Lớp phủ mờ khi chờ một thao tác chạy ngầm.
///
/// Phủ lên TOÀN BỘ cửa sổ thay vì một vùng: người dùng biết ngay mình đang chờ,
/// và các nút bên dưới không thể bị bấm trong lúc chờ.
///
/// Chèn vào Panel gốc của cửa sổ bằng ZIndex chứ KHÔNG thay Content.
/// </summary>
public static class Busy {
        /// <summary>
        /// Chạy thao tác ngầm và phủ lớp chờ trong lúc chạy, trả về kết quả của thao tác.
        /// <para/>
        /// Lớp phủ chỉ được chèn khi Content của cửa sổ là một Panel; phím bị chặn
        /// trong suốt thời gian chờ.
        /// </summary>
        public static async Task<T> runAsync<T>(Window owner, string message,
                                                Func<Task<T>> action) {
            // The overlay's semi-opaque background takes the hit tests, which blocks mouse clicks
            // to controls beneath it.
            var overlay = create(message);
            // If Content is not a Panel, no overlay is shown. Keys are still swallowed, but the
            // mouse is not blocked.
            var panel = owner.Content as Panel;
            if (panel != null) {
                // Trải qua mọi hàng/cột nếu Panel gốc là Grid, và nằm trên cùng.
                Grid.SetRowSpan(overlay, 9999);
                Grid.SetColumnSpan(overlay, 9999);
                Panel.SetZIndex(overlay, 9999);
                panel.Children.Add(overlay);
            }
            // Chặn bàn phím ở Preview để không kích hoạt được nút bên dưới.
            owner.PreviewKeyDown += swallowKey;
            try {
                return await action();
            } finally {
                owner.PreviewKeyDown -= swallowKey;
                panel?.Children.Remove(overlay);
            }
        }

        private static void swallowKey(object sender, System.Windows.Input.KeyEventArgs e) {
            e.Handled = true;   // bỏ mọi phím trong lúc chờ
        }

        /// <summary>Bản không cần giá trị trả về.</summary>
        public static Task runAsync(Window owner, string message,
                                    Func<Task> action) {
            // This wraps the call into the generic version. The null result is discarded.
            return runAsync<object>(owner, message, async () => {
                await action();
                return null;
            });
        }

        private static Border create(string message) {
            var label = new TextBlock {
                Text       = message,
                Foreground = Brushes.White,
                FontSize   = 15,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin     = new Thickness(0, 0, 0, 12)
            };
            var bar = new ProgressBar {
                IsIndeterminate = true,
                Width  = 220,
                Height = 4,
                BorderThickness = new Thickness(0),
                Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0xD7, 0x00)),
                Background = new SolidColorBrush(Color.FromRgb(0x33, 0x33, 0x33))
            };

            var box = new StackPanel {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment   = VerticalAlignment.Center
            };
            box.Children.Add(label);
            box.Children.Add(bar);

            return new Border {
                // FromArgb(0xCC, 0, 0, 0) — nền đen mờ, tự block mọi click xuống dưới.
                Background = new SolidColorBrush(
                    Color.FromArgb(0xCC, 0x00, 0x00, 0x00)),
                Child = box
            };
        }
    }
