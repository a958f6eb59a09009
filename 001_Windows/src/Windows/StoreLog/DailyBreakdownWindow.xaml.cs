/*
 * Shows a revenue breakdown as a grid with one column per payment method inside each group, then a
 * total column and per-method sums, and exports the same rows to Excel. The constructor builds the
 * header from _result, turns each day into staff rows plus an optional day subtotal, appends
 * per-staff period totals, and puts the grand row in a separate footer. buildHeader, buildCells
 * and buildExportColumns all walk groups, then total, then method sums in the same order, so
 * changing one order means changing all three. The body scroll handler drags the header and footer
 * horizontally so their columns stay aligned with the body.
 */
using BelvoVex.Utils;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BelvoVex.Windows;

public partial class DailyBreakdownWindow : Window
{
    // ===== 초기화 =====

    private readonly RevenueBreakdownResult _result;
    /// <summary>
    /// Maps an account id to a display name; getStaffName shows the raw id for ids missing from it.
    /// </summary>
    private readonly IReadOnlyDictionary<string, string> _staffNames;
    /// <summary>
    /// Account id from the query, used as the staff label on every row when the result is
    /// single-staff.
    /// </summary>
    private readonly string _staffId;
    /// <summary>
    /// Body rows in display order, kept so export reuses them without rebuilding.
    /// </summary>
    private readonly List<BreakdownRowItem> _rows;
    /// <summary>
    /// Period total row, shown in the footer outside the list and appended last on export.
    /// </summary>
    private readonly BreakdownRowItem _grandRow;

    public DailyBreakdownWindow(RevenueBreakdownQuery query, RevenueBreakdownResult result,
        IReadOnlyDictionary<string, string> staffNames)
    {
        InitializeComponent();
        _result = result;
        _staffNames = staffNames;
        _staffId = query._counterAccountId;

        // Clamps the designed size to the work area so the window opens no larger than the usable
        // desktop.
        Width = System.Math.Min(Width, SystemParameters.WorkArea.Width);
        Height = System.Math.Min(Height, SystemParameters.WorkArea.Height);

        // In single-staff mode the header names that staff; otherwise it shows the all-staff
        // label.
        string staffText = result.isSingleStaff ? getStaffName(_staffId) : L.i["Common_All"];
        // count formats the day count with invariant thousands separators, so 31 days gives "31"
        // and 1234 gives "1,234".
        lblPeriod.Text = L.i.f("Breakdown_PeriodFormat", $"{query.from:yyyy-MM-dd}", $"{query.to:yyyy-MM-dd}", count(result.days.Count))
            + "  ·  " + L.i.f("Breakdown_StaffFormat", staffText);

        buildHeader();

        // Each row already carries its formatted cells, built in the same column order as the
        // header.
        _rows = buildRows();
        listRows.ItemsSource = _rows;

        // The grand row takes result.grand both for export amounts and for its displayed cells,
        // and has no border since it sits alone in the footer.
        _grandRow = new BreakdownRowItem
        {
            kind = BreakdownRowKind.Grand,
            date = L.i["Breakdown_PeriodSum"],
            excelDate = L.i["Breakdown_PeriodSum"],
            staff = staffText,
            amounts = result.grand,
            cells = buildCells(result.grand),
            background = "#EEF3FA",
            rowBorder = new Thickness(0),
            weight = FontWeights.Bold
        };
        // footerRow is scrolled together with the body by onBodyScrollChanged.
        footerRow.Content = _grandRow;
    }

    // ===== 헤더 =====

    private void buildHeader()
    {
        // One display name per entry in _result.methods, reused for every group header and for the
        // method-sum header.
        List<string> methodNames = _result.methods.Select(Lanrenor.PayMethods.getName).ToList();

        // The transform's X follows headerScroll's horizontal offset, shifting the date/staff
        // panel right by exactly what scrolling moves it left, so the panel stays pinned while
        // group headers slide beneath it.
        var translate = new System.Windows.Media.TranslateTransform();
        System.Windows.Data.BindingOperations.SetBinding(translate, System.Windows.Media.TranslateTransform.XProperty,
            new System.Windows.Data.Binding("HorizontalOffset") { Source = headerScroll });

        // NaN width lets this border size to the DateColumnWidth grid column instead of a fixed
        // cell width.
        Border fixedHeader = headerCell(double.NaN, "#E3E9F2", new Thickness(0, 0, 1, 0), headerText(L.i["Breakdown_ColDate"], new Thickness(6, 0, 6, 0)));
        TextBlock staffText = headerText(L.i["Common_Staff"], new Thickness(6, 0, 6, 0));
        // The staff caption goes in the second grid column, sized by the StaffColumnWidth
        // resource.
        Grid.SetColumn(staffText, 1);
        Border datePanel = new Border
        {
            Background = brush("#F5F8FC"),
            BorderBrush = brush("#D0D8E8"),
            BorderThickness = new Thickness(0, 0, 1, 0),
            RenderTransform = translate,
            Child = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = (System.Windows.GridLength)FindResource("DateColumnWidth") },
                    new ColumnDefinition { Width = (System.Windows.GridLength)FindResource("StaffColumnWidth") }
                },
                Children = { fixedHeader, staffText }
            }
        };
        // ZIndex 1 draws the pinned panel over the group headers that pass under it when scrolled.
        Panel.SetZIndex(datePanel, 1);
        // Clearing first means a repeated buildHeader call cannot stack duplicate headers.
        headerHost.Children.Clear();
        headerHost.Children.Add(datePanel);

        // Only the first group drops its left border, since the pinned panel already draws a right
        // edge.
        for (int i = 0; i < _result.groups.Count; i++)
        {
            headerHost.Children.Add(groupHeader(_result.groups[i].getLabel(), methodNames, i == 0));
        }
        // Total and method-sum headers follow the groups, matching the order of cells in
        // buildCells.
        headerHost.Children.Add(singleHeader(L.i["Revenue_Total"]));
        headerHost.Children.Add(groupHeader(L.i["Breakdown_GroupMethodSum"], methodNames, false));
    }

    /// <summary>
    /// Builds one group header: a label spanning all method columns, stacked above a row of method
    /// captions.
    /// </summary>
    private StackPanel groupHeader(string label, List<string> methodNames, bool isFirst)
    {
        // Every method column is CellWidth wide, so the label spans cellWidth times the method
        // count; with 3 methods at 90 that is 270.
        double cellWidth = (double)FindResource("CellWidth");
        Thickness outer = isFirst ? new Thickness(0) : new Thickness(1, 0, 0, 0);

        StackPanel methodRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        for (int i = 0; i < methodNames.Count; i++)
        {
            // The first method cell of a group gets the darker line and the group's outer left
            // border, matching the group-start brush that cell uses in the body.
            methodRow.Children.Add(headerCell(cellWidth,
                i == 0 ? "#C9D4E5" : "#E3E9F2",
                i == 0 ? outer : new Thickness(1, 0, 0, 0),
                headerText(methodNames[i], new Thickness(4, 6, 4, 8))));
        }
        // The label border keeps only a bottom line plus the group's left line.
        Border group = headerCell(cellWidth * methodNames.Count, "#C9D4E5",
            new Thickness(outer.Left, 0, 0, 1), headerText(label, new Thickness(6, 8, 6, 6)));

        StackPanel stack = new StackPanel();
        stack.Children.Add(group);
        stack.Children.Add(methodRow);
        return stack;
    }

    /// <summary>
    /// Single caption for the total column, one CellWidth wide, with a left line.
    /// </summary>
    private Border singleHeader(string label)
    {
        return headerCell((double)FindResource("CellWidth"), "#C9D4E5", new Thickness(1, 0, 0, 0),
            headerText(label, new Thickness(4, 0, 4, 0)));
    }

    private Border headerCell(double width, string line, Thickness thickness, TextBlock text)
    {
        return new Border { Width = width, BorderBrush = brush(line), BorderThickness = thickness, Child = text };
    }

    private TextBlock headerText(string text, Thickness margin)
    {
        var tb = new TextBlock
        {
            Text = text,
            TextAlignment = System.Windows.TextAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = margin,
            Style = (System.Windows.Style)FindResource("ListHeaderTextStyle"),
            ToolTip = text
        };
        // The tooltip carries the full caption so trimmed text stays readable; it appears at once
        // and stays up to 20000 ms.
        ToolTipService.SetInitialShowDelay(tb, 0);
        ToolTipService.SetShowDuration(tb, 20000);
        tb.ToolTipOpening += onTextToolTipOpening;
        return tb;
    }

    // ===== 본문 =====

    private List<BreakdownRowItem> buildRows()
    {
        List<BreakdownRowItem> rows = new List<BreakdownRowItem>();
        foreach (BreakdownDay day in _result.days)
        {
            // The date label joins the date with the weekday name looked up by DayOfWeek's number,
            // where Sunday is 0.
            string dateText = L.i.f("Breakdown_DateFormat", $"{day.date:yyyy-MM-dd}",
                Lanrenor.ComboText.getWeekdayName((int)day.date.DayOfWeek));
            // Sundays get a faint tinted background on all of that day's rows.
            string bg = day.date.DayOfWeek == System.DayOfWeek.Sunday ? "#FAFCFF" : "#FFFFFF";

            // A day with no staff rows still gets one Empty row of zero cells, so every date in
            // the range appears.
            if (day.staffRows.Count == 0)
            {
                rows.Add(new BreakdownRowItem
                {
                    kind = BreakdownRowKind.Empty, date = dateText, excelDate = dateText,
                    staff = _result.isSingleStaff ? getStaffName(_staffId) : "",
                    cells = buildCells(null), background = bg
                });
                continue;
            }

            for (int i = 0; i < day.staffRows.Count; i++)
            {
                BreakdownStaffRow row = day.staffRows[i];
                // Only a day's first staff row shows the date on screen, while excelDate keeps it
                // on every row; for staff A and B, A shows the date, B shows blank, and both
                // export it.
                rows.Add(new BreakdownRowItem
                {
                    kind = BreakdownRowKind.Staff, date = i == 0 ? dateText : "", excelDate = dateText,
                    staff = getStaffName(row._counterAccountId),
                    amounts = row.amounts, cells = buildCells(row.amounts), background = bg
                });
            }

            // 단일관리자는 서브합계 생략
            if (!_result.isSingleStaff)
            {
                // DaySum rows have no on-screen date, only the total label in the staff column,
                // and a semibold weight.
                rows.Add(new BreakdownRowItem
                {
                    kind = BreakdownRowKind.DaySum, excelDate = dateText,
                    staff = L.i["Common_Total"], amounts = day.sum, cells = buildCells(day.sum),
                    background = "#F5F8FC", rowBorderBrush = "#D0D8E8", weight = FontWeights.SemiBold
                });
            }
        }

        // Single-staff results skip the per-staff period totals as well, leaving the footer grand
        // row as the only period total.
        if (_result.isSingleStaff)
        {
            return rows;
        }

        for (int i = 0; i < _result.staffTotals.Count; i++)
        {
            BreakdownStaffRow row = _result.staffTotals[i];
            // The first period-staff row carries the period label and a 2-unit top border that
            // separates the daily section from the period totals.
            rows.Add(new BreakdownRowItem
            {
                kind = BreakdownRowKind.PeriodStaff,
                date = i == 0 ? L.i["Breakdown_PeriodSum"] : "",
                excelDate = L.i["Breakdown_PeriodSum"],
                staff = getStaffName(row._counterAccountId),
                amounts = row.amounts, cells = buildCells(row.amounts),
                background = "#EEF3FA", rowBorderBrush = "#B9C6DA",
                rowBorder = i == 0 ? new Thickness(0, 2, 0, 1) : new Thickness(0, 0, 0, 1),
                weight = FontWeights.SemiBold
            });
        }
        return rows;
    }

    /// <summary>amounts에서 표시 컬럼 순서(그룹 + 매출계 + 수단합계)로 셀을 만든다</summary>
    private List<BreakdownCellItem> buildCells(BreakdownAmounts amounts)
    {
        // Cells come out as groups times methods, then one total, then one sum per method; with 2
        // groups and 3 methods that is 6 + 1 + 3 = 10, equal to the capacity (2 + 1) * 3 + 1.
        int methodCount = _result.methods.Count;
        List<BreakdownCellItem> cells = new List<BreakdownCellItem>((_result.groups.Count + 1) * methodCount + 1);
        for (int g = 0; g < _result.groups.Count; g++)
        {
            for (int m = 0; m < methodCount; m++)
            {
                // Null amounts, as on Empty rows, give 0 in every cell; only the very first cell
                // drops its left border, and method index 0 marks a group start.
                cells.Add(cell(amounts?.@get(g, m) ?? 0, cells.Count == 0, m == 0, false));
            }
        }
        // The total cell counts as a group start and takes the total text color.
        cells.Add(cell(amounts?.getTotal() ?? 0, false, true, true));
        for (int m = 0; m < methodCount; m++)
        {
            cells.Add(cell(amounts?.getMethodSum(m) ?? 0, false, m == 0, false));
        }
        return cells;
    }

    /// <summary>
    /// Color checks run in order: negative is red, then zero is muted, then total versus normal, so
    /// a negative total still shows red.
    /// </summary>
    private static BreakdownCellItem cell(long value, bool isFirst, bool isGroupStart, bool isTotal)
    {
        return new BreakdownCellItem
        {
            text = Lanrenor.Money.format(value),
            foreground = value < 0 ? "#C0392B" : (value == 0 ? "#9DAEC4" : (isTotal ? "#1C2B4A" : "#4A5A72")),
            border = isFirst ? new Thickness(0) : new Thickness(1, 0, 0, 0),
            borderBrush = isGroupStart ? "#C9D4E5" : "#E3E9F2"
        };
    }

    /// <summary>
    /// Returns the Unknown label for null or empty ids and falls back to the raw id when
    /// _staffNames has no entry.
    /// </summary>
    private string getStaffName(string _counterAccountId)
    {
        if (string.IsNullOrEmpty(_counterAccountId))
        {
            return L.i["Common_Unknown"];
        }
        return _staffNames.GetValueOrDefault(_counterAccountId, _counterAccountId);
    }

    // ===== 엑셀 =====

    private async void onExportClick(object sender, RoutedEventArgs e)
    {
        // The grand row goes last so the sheet ends with the period total, as the screen does.
        List<BreakdownRowItem> rows = _rows.Append(_grandRow).ToList();
        // rowStyle marks day sums and period-staff rows as subtotals and the grand row as total;
        // Staff and Empty rows stay Normal.
        await ExcelExport.runAsync(this, new ExcelExportJob<BreakdownRowItem>
        {
            title = Title, sheetName = Title, fileName = ExcelExport.buildFileName(L.i["Breakdown_FileName"], System.DateTime.Now),
            expectedCount = rows.Count, columns = buildExportColumns(),
            rows = () => ExcelExport.ofList(rows), logName = "daily breakdown",
            rowStyle = i => i.kind switch
            {
                BreakdownRowKind.DaySum or BreakdownRowKind.PeriodStaff => XlsxRowStyle.Subtotal,
                BreakdownRowKind.Grand => XlsxRowStyle.Total,
                _ => XlsxRowStyle.Normal
            },
            // 날짜 + 관리자 2열 고정
            frozenColumns = 2, hasAutoFilter = false
        });
    }

    private List<ExcelColumn<BreakdownRowItem>> buildExportColumns()
    {
        List<string> methodNames = _result.methods.Select(Lanrenor.PayMethods.getName).ToList();
        List<ExcelColumn<BreakdownRowItem>> columns = new List<ExcelColumn<BreakdownRowItem>>
        {
            new ExcelColumn<BreakdownRowItem>(L.i["Breakdown_ColDate"], 18, XlsxKind.Text, i => i.excelDate),
            new ExcelColumn<BreakdownRowItem>(L.i["Common_Staff"], 16, XlsxKind.Text, i => i.staff),
        };

        for (int g = 0; g < _result.groups.Count; g++)
        {
            string label = _result.groups[g].getLabel();
            for (int m = 0; m < methodNames.Count; m++)
            {
                // Per-iteration copies: a for loop variable is shared by every lambda that
                // captures it, so without these each column would read the final g and m.
                int gi = g, mi = m;
                // Each method column also receives its group's label.
                columns.Add(new ExcelColumn<BreakdownRowItem>(methodNames[m], 14, XlsxKind.Number,
                    i => amount(i.amounts?.@get(gi, mi)), label));
            }
        }
        columns.Add(new ExcelColumn<BreakdownRowItem>(L.i["Revenue_Total"], 15, XlsxKind.Number, i => amount(i.amounts?.getTotal())));
        
        string methodGroupLabel = L.i["Breakdown_GroupMethodSum"];
        for (int m = 0; m < methodNames.Count; m++)
        {
            int mi = m;
            columns.Add(new ExcelColumn<BreakdownRowItem>(methodNames[m], 14, XlsxKind.Number,
                i => amount(i.amounts?.getMethodSum(mi)), methodGroupLabel));
        }
        return columns;
    }

    /// <summary>
    /// Turns a missing amount, from rows with null amounts, into a boxed 0L so numeric columns get
    /// a number.
    /// </summary>
    private static object amount(long? value)
    {
        return value ?? 0L;
    }

    // ===== 스크롤 동기화 =====

    private void onBodyScrollChanged(object sender, ScrollChangedEventArgs e)
    {

        // 변화 없는 이벤트는 루프 방지로 건너뛴다
        if (e.HorizontalChange == 0 && e.ExtentWidthChange == 0 && e.ViewportWidthChange == 0)
        {
            // Vertical-only scrolls land here too, since they change none of the horizontal
            // values.
            return;
        }
        // 헤더와 합계를 같은 오프셋으로 끌고 가 열 정렬을 유지한다
        headerScroll.ScrollToHorizontalOffset(e.HorizontalOffset);
        footerScroll.ScrollToHorizontalOffset(e.HorizontalOffset);
    }

    // ===== 툴팁/문구 =====

    private void onTextToolTipOpening(object sender, ToolTipEventArgs e)
    {
        Lanrenor.TextTrim.onToolTipOpening(sender, e);
    }

    private static string count(long value)
    {
        return value.ToString("N0", System.Globalization.CultureInfo.InvariantCulture);
    }

    private static SolidColorBrush brush(string hex)
    {
        // Parses a "#RRGGBB" string into a new brush on every call.
        return new SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));
    }

    private void onCloseClick(object sender, RoutedEventArgs e) { Close(); }
}
