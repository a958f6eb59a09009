/*
 * Shows a receipt before it is printed. The paper border is sized to the paper width in
 * millimetres, its content is inset to the standard printable width and built by the caller's
 * callback, and the whole sheet is scaled up for on-screen reading. The print button does not
 * print anything itself: it sets DialogResult to true so the caller's ShowDialog can decide to
 * print. With no printer name that button is disabled. With a positive printed count the window
 * switches to reprint wording and styling and asks for confirmation first.
 */
using System.Windows;
using BelvoVex.Models;
using BelvoVex.Utils.Printing;

namespace BelvoVex.Controls
{
    public partial class ReceiptPreview : Window
    {
        /// <summary>
        /// Applied only as a LayoutTransform, so the content is still laid out at real paper size
        /// and the preview wraps text where the print would.
        /// </summary>
        private const double _zoom = 1.5;
        private readonly int _printedCount;

        public ReceiptPreview(
            Func<double, FrameworkElement> build, int paperMm, string printerName,
            int printedCount = 0, DateTime? printedAtUtc = null, string? notice = null)
        {
            InitializeComponent();

            var contentW = ReceiptPrinter.mmToDip(paperMm);
            var printableW = ReceiptPrinter.getStandardPrintableWidth(paperMm);
            // The unprintable strip is split evenly across both sides; for example, a content
            // width of 300 DIP and a printable width of 270 DIP give 15 DIP of padding left and
            // right.
            var marginX = (contentW - printableW) / 2.0;
            paper.Width = contentW;
            paper.Padding = new Thickness(marginX, ReceiptPrinter.mmToDip(2), marginX, ReceiptPrinter.mmToDip(6));
            // The builder gets the printable width, not the paper width, so the same layout
            // callback can serve the printed output.
            paper.Child = build(printableW);
            paper.LayoutTransform = new System.Windows.Media.ScaleTransform(_zoom, _zoom);

            var hasPrinter = !string.IsNullOrWhiteSpace(printerName);
            lblTarget.Text = hasPrinter
                ? L.i.f("Printer_PreviewTargetFormat", printerName, paperMm)
                : L.i.f("Printer_PreviewPaperFormat", paperMm);
            if (!hasPrinter)
            {
                btnPrint.IsEnabled = false;
                messageText.Text = L.i["Printer_NotConfigured"];
            }

            // 원인 안내 — 사용자가 알아야 할 상황이 있을 때만 보인다 (평소엔 숨김)
            if (!string.IsNullOrEmpty(notice))
            {
                lblNotice.Text = notice;
                noticeBox.Visibility = Visibility.Visible;
            }

            // Negative counts are clamped to 0 and treated as never printed, which keeps the
            // reprint box hidden and skips the confirmation.
            _printedCount = Math.Max(0, printedCount);
            if (_printedCount > 0)
            {
                lblReprint.Text = L.i.f("Printer_ReprintNoticeFormat", _printedCount,
                    ProductOrder.formatPrintedAt(printedAtUtc));
                reprintBox.Visibility = Visibility.Visible;
                btnPrint.Content = L.i["Order_BtnReprint"];
                btnPrint.Style = (Style)FindResource("ReprintButtonStyle");
            }

            // 대화상자 전체가 작업영역에 들어가도록 — footer(인쇄/닫기)가 항상 보이게
            Height = Math.Min(Height, SystemParameters.WorkArea.Height - 40);
        }

        /// <summary>
        /// On a reprint, declining the confirmation returns without setting DialogResult, so the
        /// window stays open; setting it to true closes the modal window.
        /// </summary>
        private void onPrintClick(object sender, RoutedEventArgs e)
        {
            // 재출력 확인 — 실수로 실물이 또 나가지 않도록
            if (_printedCount > 0
                && !Alert.confirm(this, L.i.f("Printer_ReprintConfirmFormat", _printedCount),
                    L.i["Order_BtnReprint"]))
            {
                return;
            }
            DialogResult = true;
        }

        private void onCloseClick(object sender, RoutedEventArgs e) => Close();
    }
}
