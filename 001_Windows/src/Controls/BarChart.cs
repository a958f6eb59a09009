using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using Rectangle = System.Windows.Shapes.Rectangle;
using Size = System.Windows.Size;
using UserControl = System.Windows.Controls.UserControl;

namespace BelvoVex.Controls;

/// <summary>Một cột của biểu đồ. <see cref="isBlank"/> là khoảng trống giữ chỗ một mốc, không có cột.</summary>
public class BarChartPoint {
    public string label { get; init; } = "";
    public long value   { get; init; }
    public bool isBlank { get; init; }
    public string tooltip { get; init; } = "";
}

/// <summary>
/// Biểu đồ cột dọc tự vẽ trên Canvas.
/// <para/>
/// • <b>axisCanvas</b>: nhãn của trục giá trị, nằm ngoài vùng cuộn.
/// • <b>scroller</b>: chứa plotCanvas (lưới, cột, nhãn), cuộn ngang khi số cột vượt <see cref="visibleSlots"/>.
/// • <b>overlayCanvas</b>: đường trung bình, đứng yên khi cuộn.
/// • <b>lblEmpty</b>: hiện khi không có dữ liệu.
/// </summary>
public partial class BarChart : UserControl {
        /// <summary>
        /// This is the target number of columns across the viewport before scrolling starts. Slot
        /// width is viewport / visibleSlots, clamped to 34..80. Example: a viewport of 600 gives
        /// 20, which becomes 34, so about 17 columns are visible.
        /// </summary>
        public int visibleSlots { get; set; } = 30;
        /// <summary>
        /// When set, this replaces the data-derived axis top. It is rounded down to a multiple of
        /// 4, so 10 gives a step of 2 and an axis of 8.
        /// </summary>
        public long? fixedMax { get; set; }
        /// <summary>
        /// When null, values are scaled by the unit divisor and a unit caption is drawn. When set,
        /// it formats raw values and no caption is drawn.
        /// </summary>
        public Func<long, string> formatValue { get; set; }

        private IReadOnlyList<BarChartPoint> _points = Array.Empty<BarChartPoint>();
        private bool _isDrawing;
        private const double _minSlot = 34;
        private const double _maxSlot = 80;
        private const double _labelBand = 22;
        private const double _valueBand = 18;
        private const double _axisLabelWidth = 96;

        public BarChart() {
            InitializeComponent();
            // Đổi kích thước hay vùng nhìn thì vẽ lại.
            SizeChanged += (_, _) => redraw();
            // Scrolling alone only changes the offset and needs no redraw. Only a change in
            // viewport size does.
            scroller.ScrollChanged += (_, e) => {
                if (e.ViewportHeightChange != 0 || e.ViewportWidthChange != 0) redraw();
            };
        }

        public void applyLanguage() => redraw();

        public void setData(IReadOnlyList<BarChartPoint> points) {
            _points = points ?? Array.Empty<BarChartPoint>();
            redraw();
        }

        private void redraw() {
            if (_isDrawing) return;          // chặn vẽ lồng khi chính việc vẽ làm đổi vùng nhìn
            _isDrawing = true;
            try { draw(); } finally { _isDrawing = false; }
        }

        private void draw() {
            axisCanvas.Children.Clear();
            plotCanvas.Children.Clear();
            overlayCanvas.Children.Clear();
            lblEmpty.Visibility = _points.Count == 0
                ? Visibility.Visible : Visibility.Collapsed;
            if (_points.Count == 0) return;

            double viewport = scroller.ViewportWidth > 0
                ? scroller.ViewportWidth : scroller.ActualWidth;
            double viewportHeight = scroller.ViewportHeight > 0
                ? scroller.ViewportHeight : scroller.ActualHeight;
            if (viewport <= 1 || viewportHeight <= 50) return;   // chưa được đo xong

            // Bands from the bottom up: 22 for column labels, then the plot, then 18 above it for
            // value labels. Example: a height of 300 gives bottom 278 and plotHeight 260.
            double bottom = viewportHeight - _labelBand;
            double plotHeight = bottom - _valueBand;
            double slot = Math.Clamp(viewport / visibleSlots, _minSlot, _maxSlot);
            // The canvas is never narrower than the viewport, so grid lines span the visible area
            // even with few points. Example: 50 points × 34 = 1700 wide.
            double canvasWidth = Math.Max(viewport, slot * _points.Count);
            plotCanvas.Width = canvasWidth;
            plotCanvas.Height = viewportHeight;

            // Blank points take part in the max with their value.
            long max = _points.Max(i => i.value);
            long axisMax;
            if (fixedMax != null) {
                axisMax = fixedMax.Value;
            } else {
                // Example: max 1,100,000 gives ceil 275,000, which rounds up to 300,000, so the
                // axis is 1,200,000. With no positive value the axis is 4.
                long step0 = max <= 0 ? 1 : niceCeiling((long)Math.Ceiling(max / 4.0));
                axisMax = step0 * 4;
            }
            // This recomputes step so axisMax is an exact multiple of 4. It only changes anything
            // for fixedMax.
            long step = axisMax / 4;
            axisMax = step * 4;
            var unit = getUnit(axisMax);
            long divisor = unit.Item1;
            var unitName = unit.Item2;
            Func<long, string> text = formatValue ?? (value => scaled(value, divisor));
            // With no positive value and no fixedMax, only the base line and its "0" label are
            // drawn.
            drawGrid(canvasWidth, bottom, plotHeight, step, axisMax, text, max > 0 || fixedMax != null);
            drawBars(slot, bottom, plotHeight, axisMax, text);
            drawReferenceLines(bottom, plotHeight, axisMax, text);
            if (formatValue == null) drawUnitCaption(bottom, unitName, max > 0);
        }

        private void drawUnitCaption(double bottom, string caption, bool hasValue) {
            if (!hasValue) return;
            // Tên đơn vị đặt dưới trục giá trị, ngang hàng với nhãn của các cột.
            var label = new TextBlock {
                Text       = caption,
                FontSize   = 10,
                Foreground = brush("#9DAEC4"),
                TextAlignment = TextAlignment.Right,
                Width = _axisLabelWidth
            };
            Canvas.SetLeft(label, 0);
            Canvas.SetTop(label, bottom + 5);
            axisCanvas.Children.Add(label);
        }

        // =================================== Nội dung ===================================

        /// <summary>
        /// Đường lưới ngang trên plotCanvas và nhãn giá trị tương ứng trên axisCanvas.
        /// Không có giá trị thì chỉ vẽ đường đáy.
        /// </summary>
        private void drawGrid(double canvasWidth, double bottom, double plotHeight, long step,
                              long axisMax, Func<long, string> text, bool hasValue) {
            for (int i = 0; i <= (hasValue ? 4 : 0); ++i) {
                long value = step * i;
                // Value 0 maps to bottom and axisMax maps to bottom - plotHeight.
                double hInc = bottom - plotHeight * value / axisMax;
                var line = new Line {
                    X1 = 0, X2 = canvasWidth,
                    Y1 = hInc, Y2 = hInc,
                    Stroke = brush(i == 0 ? "#D0D8E8" : "#EAEFF6"),
                    StrokeThickness = 1
                };
                line.SnapsToDevicePixels = true;
                plotCanvas.Children.Add(line);

                var axisLabel = new TextBlock {
                    Text = text(value),
                    FontSize = 10,
                    Foreground = brush("#9DAEC4"),
                    TextAlignment = TextAlignment.Right,
                    Width = _axisLabelWidth
                };
                Canvas.SetLeft(axisLabel, 0);
                Canvas.SetTop(axisLabel, hInc - 7);   // căn giữa nhãn theo đường lưới
                axisCanvas.Children.Add(axisLabel);
            }
        }

        /// <summary>
        /// Mỗi điểm một ô rộng <paramref name="slot"/>: cột ở giữa ô kèm giá trị phía trên,
        /// nhãn dưới đáy. Khoảng trống và giá trị ≤ 0 chỉ có nhãn.
        /// </summary>
        private void drawBars(double slot, double bottom, double plotHeight, long axisMax,
                              Func<long, string> text) {
            // Bars are 62% of the slot, and never below 6. A slot of 34 gives about 21.
            double barWidth = Math.Max(6, slot * 0.62);
            for (int i = 0; i < _points.Count; ++i) {
                var point = _points[i];
                double barArea = slot * i;
                double left = barArea + (slot - barWidth) / 2;
                double height = point.isBlank || point.value <= 0
                    ? 0
                    : plotHeight * point.value / axisMax;

                if (height > 0) {
                    var rect = new Rectangle { Width = barWidth, Height = height, Fill = brush("#BFD8F0"), RadiusX = 2, RadiusY = 2 };
                    // The default tooltip shows the unscaled amount, whatever unit the axis uses.
                    rect.ToolTip = string.IsNullOrEmpty(point.tooltip)
                        ? point.label + " · " + Lanrenor.Money.format(point.value) + " ₫"
                        : point.tooltip;
                    Canvas.SetLeft(rect, left);
                    Canvas.SetTop(rect, bottom - height);
                    plotCanvas.Children.Add(rect);

                    var valueLabel = new TextBlock {
                        Text = text(point.value),
                        FontSize = 9,
                        Foreground = brush("#6B7A90"),
                        TextAlignment = TextAlignment.Center,
                        Width = slot
                    };
                    Canvas.SetLeft(valueLabel, slot * i);
                    // The label sits 14 above the bar top, inside the 18 value band when a bar
                    // reaches the axis top.
                    Canvas.SetTop(valueLabel, bottom - height - 14);
                    plotCanvas.Children.Add(valueLabel);
                }

                var label = new TextBlock {
                    Text = point.label,
                    FontSize = 10,
                    Foreground = brush("#9DAEC4"),
                    TextAlignment = TextAlignment.Center,
                    Width = slot
                };
                Canvas.SetLeft(label, slot * i);
                Canvas.SetTop(label, bottom + 5);
                plotCanvas.Children.Add(label);
            }
        }

        /// <summary>Đường trung bình của các điểm không phải khoảng trống; không vẽ khi không có điểm nào hoặc trung bình ≤ 0.</summary>
        private void drawReferenceLines(double bottom, double plotHeight, long axisMax,
                                        Func<long, string> text) {
            // Blank points are left out of the average, but points with value 0 still count.
            var realPoints = _points.Where(i => !i.isBlank).ToList();
            if (realPoints.Count == 0) return;

            long average = (long)Math.Round(realPoints.Average(i => i.value));
            if (average <= 0) return;
            addReferenceLine(bottom, plotHeight, axisMax, average,
                L.i.f("Chart_AverageFormat", text(average)));
        }

        private void addReferenceLine(double bottom, double plotHeight, long axisMax,
                                      long value, string text) {
            if (value <= 0 || value > axisMax) return;
            // The overlay spans only the visible width. Before the overlay has been measured, the
            // scroller width is used.
            double width = overlayCanvas.ActualWidth > 0
                ? overlayCanvas.ActualWidth : scroller.ActualWidth;

            double y = bottom - plotHeight * value / axisMax;
            // Vẽ trên overlayCanvas để đường và nhãn không trôi theo khi cuộn.
            var line = new Line {
                X1 = 0, X2 = width,
                Y1 = y, Y2 = y,
                Stroke = brush("#2563EB"),
                StrokeThickness = 1,
                StrokeDashArray = new DoubleCollection { 4, 3 }
            };
            line.SnapsToDevicePixels = true;
            overlayCanvas.Children.Add(line);

            var badge = new Border {
                Background = brush("#2563EB"),
                CornerRadius = new CornerRadius(3),
                Child = new TextBlock {
                    Text = text,
                    FontSize = 10,
                    Foreground = brush("#FFFFFF"),
                    Margin = new Thickness(6, 2, 6, 2)
                }
            };
            // The badge is not in the tree yet, so it has to be measured here for DesiredSize to
            // be known when placing it.
            badge.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));

            // Nhãn nằm sát mép phải, ngay trên đường.
            Canvas.SetLeft(badge, Math.Max(0, width - badge.DesiredSize.Width - 8));
            Canvas.SetTop(badge, Math.Max(0, y - badge.DesiredSize.Height - 2));
            overlayCanvas.Children.Add(badge);
        }

        /// <summary>Chọn đơn vị hiển thị của trục (đồng / nghìn / triệu) theo độ lớn của trục.</summary>
        private static (long divisor, string label) getUnit(long axisMax) {
            // Example: an axis of 120,000,000 is shown in millions, and an axis of 1,200,000 in
            // thousands.
            if (axisMax >= 100_000_000) return (1_000_000, L.i["Chart_UnitMillion"]);
            if (axisMax >= 100_000) return (1_000, L.i["Chart_UnitThousand"]);
            return (1, L.i["Chart_UnitDong"]);
        }

        private static string scaled(long value, long divisor) {
            // Scaled values round to the nearest unit, so 1,400 in thousands shows as 1.
            return Lanrenor.Money.format(divisor == 1
                ? value : (long)Math.Round((double)value / divisor));
        }

        /// <summary>Làm tròn lên một số "đẹp" (1; 1,2; 1,5; 2; … × 10ⁿ) không nhỏ hơn <paramref name="value"/>.</summary>
        private static long niceCeiling(long value) {
            // Example: 275,000 gives power 100,000 and factor 3, so 300,000. An input of 7 gives
            // 8.
            if (value <= 1) return 1;
            double power = Math.Pow(10, Math.Floor(Math.Log10(value)));
            foreach (double factor in new[] { 1, 1.2, 1.5, 2, 2.5, 3, 4, 5, 6, 8, 10 }) {
                long candidate = (long)Math.Round(factor * power);
                if (candidate >= value) return candidate;
            }
            return (long)(10 * power);
        }

        private static SolidColorBrush brush(string hex) {
            return new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        }
    }
