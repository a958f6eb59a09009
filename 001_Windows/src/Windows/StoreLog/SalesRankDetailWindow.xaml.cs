/*
 * Shows a ranked list of item sales for one period, with cost, margin rate and profit columns only
 * for product rankings, and exports the same data to Excel. The constructor sizes the window for
 * the chosen columns, builds the scope line, maps each SalesRankDetailRow to a display item
 * through toItem, and puts the totals from SalesRankDetailTotals.of into the footer. Export wraps
 * each row and the single totals record in ExportRow, and every column getter checks which of the
 * two is set.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using BelvoVex.Models;
using BelvoVex.Utils;

// 매출 랭킹 상세 — 쿼리별 아이템 매출 기간합 (상품 / 시간 사용권 / 통합)
// ═════════════════════════════════════════════════════════════════
namespace BelvoVex.Windows
{
    public partial class SalesRankDetailWindow : Window
    {
        // 원가·마진율·마진이 음수일 때만 표시하는 경고색
        private const string _negative = "#C0392B";
        // 원가·마진율·마진 미계산 표시 옅은 글씨색
        private const string _muted = "#9DAEC4";

        // 제목과 내보낼 파일명을 고르는 랭킹 분류
        private readonly SalesRankKind _kind;
        // 상품 랭킹만 원가·마진율·마진을 표시 — 쿼리별 가격 체계가 달라 상품만 안전하게 계산할 수 있다
        private readonly bool _hasCost;
        // 내보내기는 목록을 다시 읽지 않고 이 집계를 그대로 쓴다
        private readonly System.Collections.Generic.IReadOnlyList<SalesRankDetailRow> _rows;
        // 합계 행 집계
        private readonly SalesRankDetailTotals _totals;

        public SalesRankDetailWindow(
            SalesRankKind kind,
            SalesRankQuery query,
            System.Collections.Generic.IReadOnlyList<SalesRankDetailRow> rows,
            string staffLabel,
            string memberLabel)
        {
            InitializeComponent();
            _kind = kind;
            // 상품 랭킹만 원가·마진율·마진을 표시 — 쿼리별 매출 산식이 달라 상품만 안전하게 계산할 수 있다
            _hasCost = kind == SalesRankKind.Product;
            _rows = rows;
            // Totals are computed once here and shared by the footer and the export.
            _totals = SalesRankDetailTotals.of(rows, _hasCost);

            Title = L.i[getTitleKey(kind)];
            // 원가 구간은 폭이 별도이므로 창 자체를 넓혀 기존 폭을 유지한다
            Width = Math.Min(_hasCost ? 1200 : 820, SystemParameters.WorkArea.Width);
            Height = Math.Min(Height, SystemParameters.WorkArea.Height);
            // MinWidth never exceeds Width: on an 1100-wide work area a product ranking gets Width
            // 1100 and MinWidth 1000; on a 900-wide one both become 900.
            MinWidth = Math.Min(_hasCost ? 1000d : MinWidth, Width);

            headerCostPart.Visibility = _hasCost ? Visibility.Visible : Visibility.Collapsed;

            // A single-day query shows one date; otherwise it shows from ~ to.
            string scope = (query.from.Date == query.to.Date)
                ? $"{query.from:yyyy-MM-dd}"
                : $"{query.from:yyyy-MM-dd} ~ {query.to:yyyy-MM-dd}";
            scope += "  ·  " + L.i.f("RankDetail_StaffFormat", staffLabel);
            // The member part is added only when a member label is given.
            if (!string.IsNullOrEmpty(memberLabel))
            {
                scope += "  ·  " + L.i.f("RankDetail_MemberFormat", memberLabel);
            }
            lblScope.Text = scope;

            // Each row becomes one display item through toItem, in the given order.
            listRows.ItemsSource = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(rows, toItem));
            footerRow.Content = toTotalItem(_totals);

            if (_hasCost)
            {
                string note = L.i["RankDetail_CostBasis"];
                // 원가 미등록 건은 마진 계산에서 빠져 —(미계산)으로 표시된다
                if (_totals.noCostCount > 0)
                {
                    note += " " + L.i.f("RankDetail_NoCostFormat", count(_totals.noCostCount));
                }
                lblNote.Text = note;
                lblNote.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Product and Charge have their own keys; any other kind falls to the combined title.
        /// </summary>
        private static string getTitleKey(SalesRankKind kind) =>
            kind == SalesRankKind.Product ? "RankDetail_TitleProduct"
            : kind == SalesRankKind.Charge ? "RankDetail_TitleCharge"
            : "RankDetail_TitleCombo";

        private static string getFileNameKey(SalesRankKind kind) =>
            kind == SalesRankKind.Product ? "RankDetail_FileProduct"
            : kind == SalesRankKind.Charge ? "RankDetail_FileCharge"
            : "RankDetail_FileCombo";

        private SalesRankDetailItem toItem(SalesRankDetailRow row)
        {
            // Ranks 1 to 3 get a dark badge with white text.
            bool highlight = row.rank <= 3;
            // 가격을 섞어 쓴 쿼리(상품 랭킹의 가격 미지정 행)만 최저~최고를 덧붙인다
            bool varied = row.isPriceVaried();

            // Cost fields are filled even for non-product rankings, where costVisibility hides
            // them; a missing cost or profit shows "-" in the muted color.
            return new SalesRankDetailItem
            {
                rankText = row.rank.ToString(System.Globalization.CultureInfo.InvariantCulture),
                rankBackground = highlight ? "#1C2B4A" : "#C7D2E0",
                rankForeground = highlight ? "#FFFFFF" : "#5A6B82",
                name = string.IsNullOrEmpty(row.name) ? "-" : row.name,
                unitPriceText = Lanrenor.Money.format(row.unitPrice),
                avgVisibility = varied ? Visibility.Visible : Visibility.Collapsed,
                priceTip = varied
                    ? L.i.f("RankDetail_PriceRangeFormat", Lanrenor.Money.format(row.minPrice), Lanrenor.Money.format(row.maxPrice))
                    : null,
                quantityText = count(row.quantity),
                amountText = Lanrenor.Money.format(row.amount),

                // 원가·마진율·마진은 상품 랭킹만 표시 — 쿼리별 가격 체계가 달라 상품만 안전하게 계산할 수 있다
                costVisibility = _hasCost ? Visibility.Visible : Visibility.Collapsed,
                costText = row.costPrice.HasValue ? Lanrenor.Money.format(row.costPrice.Value) : "-",
                costForeground = row.costPrice.HasValue ? "#4A5A72" : _muted,
                marginText = formatRate(row.marginRate),
                marginForeground = foregroundOf(row.marginRate),
                profitText = row.profit.HasValue ? Lanrenor.Money.format(row.profit.Value) : "-",
                profitForeground = foregroundOf(row.profit)
            };
        }

        /// <summary>
        /// The total row leaves rank, unit price and cost text at their empty defaults and shows
        /// quantity, amount, margin and profit; its name joins the total label with the item count.
        /// </summary>
        private SalesRankDetailItem toTotalItem(SalesRankDetailTotals totals) =>
            new SalesRankDetailItem
            {
                badgeVisibility = Visibility.Collapsed,
                name = L.i["Common_Total"] + "  ·  " + L.i.f("RankDetail_ItemCountFormat", count(totals.itemCount)),
                quantityText = count(totals.quantity),
                amountText = Lanrenor.Money.format(totals.amount),

                costVisibility = _hasCost ? Visibility.Visible : Visibility.Collapsed,
                marginText = formatRate(totals.marginRate),
                marginForeground = foregroundOf(totals.marginRate),
                profitText = totals.profit.HasValue ? Lanrenor.Money.format(totals.profit.Value) : "-",
                profitForeground = foregroundOf(totals.profit),

                background = "#EEF3FA",
                rowBorder = new Thickness(0),
                weight = FontWeights.Bold
            };

        private static string formatRate(double? rate)
        {
            // Scales the ratio by 100 with one decimal and an invariant '.' separator: 0.253 gives
            // "25.3%", and null gives "-".
            return rate.HasValue
                ? (rate.Value * 100.0).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "%"
                : "-";
        }

        // 계산 불가(null)는 옅은 글씨 — 손해 경고색은 실제 적자(음수)에만
        private static string foregroundOf(double? value)
        {
            return value == null ? _muted : (value < 0 ? _negative : "#4A5A72");
        }

        /// <summary>
        /// Same coloring rule for long? values such as profit.
        /// </summary>
        private static string foregroundOf(long? value)
        {
            return value == null ? _muted : (value < 0 ? _negative : "#4A5A72");
        }

        private static string count(long value) =>
            value.ToString("N0", System.Globalization.CultureInfo.InvariantCulture);

        // 내보내기 행 — 항목 행이면 row, 합계 행이면 totals만 채운다
        private sealed record ExportRow(SalesRankDetailRow row, SalesRankDetailTotals totals);

        private async void onExportClick(object sender, RoutedEventArgs e)
        {
            // The totals record goes last with row set to null, which rowStyle and every column
            // getter use to tell it apart.
            var rows = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Append(
                System.Linq.Enumerable.Select(_rows, i => new ExportRow(i, null)),
                new ExportRow(null, _totals)));

            // logName uses the kind's name in lower case, so Product gives "product sales
            // ranking".
            await ExcelExport.runAsync(this, new ExcelExportJob<ExportRow>
            {
                title = Title,
                sheetName = Title,
                fileName = ExcelExport.buildFileName(L.i[getFileNameKey(_kind)], DateTime.Now),
                expectedCount = rows.Count,
                columns = buildExportColumns(),
                rows = () => ExcelExport.ofList(rows),
                logName = _kind.ToString().ToLowerInvariant() + " sales ranking",

                rowStyle = i => i.row == null ? XlsxRowStyle.Total : XlsxRowStyle.Normal,

                hasAutoFilter = false
            });
        }

        private System.Collections.Generic.List<ExcelColumn<ExportRow>> buildExportColumns()
        {
            // For the totals record the rank column holds the total label text and the name column
            // the item count text, unit price comes out null, and quantity and amount fall back to
            // the totals through ??.
            var columns = new System.Collections.Generic.List<ExcelColumn<ExportRow>>
            {
                new ExcelColumn<ExportRow>(L.i["RankDetail_ColRank"], 13, XlsxKind.Number,
                    i => i.row == null ? (object)L.i["Common_Total"] : i.row.rank),

                new ExcelColumn<ExportRow>(L.i["RankDetail_ColName"], 50, XlsxKind.Text,
                    i => i.row != null ? i.row.name : L.i.f("RankDetail_ItemCountFormat", count(i.totals.itemCount))),
                new ExcelColumn<ExportRow>(L.i["RankDetail_ColUnitPrice"], 18, XlsxKind.Number, i => i.row?.unitPrice),
                new ExcelColumn<ExportRow>(L.i["RankDetail_ColQuantity"], 16, XlsxKind.Number,
                    i => i.row?.quantity ?? i.totals.quantity),
                new ExcelColumn<ExportRow>(L.i["RankDetail_ColAmount"], 22, XlsxKind.Number,
                    i => i.row?.amount ?? i.totals.amount)
            };

            // 원가·마진율·마진은 상품 랭킹에만 있으므로 그 경우에만 덧붙인다
            if (!_hasCost)
            {
                // Non-product rankings stop at these five columns.
                return columns;
            }

            // 마진율은 Percent 칼럼이므로 비율(0.25)을 값으로 둔다
            columns.Add(new ExcelColumn<ExportRow>(L.i["RankDetail_ColCost"], 16, XlsxKind.Number, i => i.row?.costPrice));
            // The totals record has no cost value but does supply margin rate and profit.
            columns.Add(new ExcelColumn<ExportRow>(L.i["RankDetail_ColMargin"], 18, XlsxKind.Percent,
                i => i.row != null ? i.row.marginRate : i.totals.marginRate));
            columns.Add(new ExcelColumn<ExportRow>(L.i["RankDetail_ColProfit"], 20, XlsxKind.Number,
                i => i.row != null ? i.row.profit : i.totals.profit));
            return columns;
        }

        private void onTextToolTipOpening(object sender, ToolTipEventArgs e)
        {
            Lanrenor.TextTrim.onToolTipOpening(sender, e);
        }

        private void onCloseClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
