namespace BelvoVex.Utils
{
    /// <summary>
    /// One column in an exported workbook.
    /// </summary>
    /// <param name="header">The text shown in the header row.</param>
    /// <param name="width">The column width in character units. A character unit is roughly the width
    /// of one character of the default font, so 12 makes about twelve average characters visible.</param>
    /// <param name="kind">The cell format and read back type.</param>
    /// <param name="group">This column's header in the 2nd level grouping, or null when there's none.
    /// Adjacent columns with the same group label share one merged cell and one border around their
    /// 3rd level headers. The level only appears in a workbook that has a group on any column, so
    /// columns without groups stay one level at such a workbook.</param>
    public sealed record XlsxColumn(string header, double width, XlsxKind kind, string group = null)
    {
    }
}
