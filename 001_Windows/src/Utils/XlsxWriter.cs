using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml;

namespace BelvoVex.Utils
{
    /// <summary>
    /// The cell format of a column and the type its values are written as.
    /// </summary>
    public enum XlsxKind
    {
        Text,
        /// <summary>A whole or decimal number, shown with thousands separators.</summary>
        Number,
        /// <summary>A date and time, shown in local time.</summary>
        DateTime,
        /// <summary>A ratio (0.25 shows as 25.0%).</summary>
        Percent,
    }

    /// <summary>
    /// How a row stands out: plain, a subtotal or a grand total.
    /// </summary>
    public enum XlsxRowStyle
    {
        Normal,
        Subtotal,
        Total,
    }

    /// <summary>
    /// Streams one worksheet into an .xlsx package: header rows (with the optional group level), then
    /// <see cref="writeRow"/> for each data row, then <see cref="complete"/>. Strings are written inline,
    /// so nothing but the current row is kept in memory.
    /// </summary>
    public sealed class XlsxWriter : IDisposable
    {
        #region Fields

        private const int _firstDataStyle = 2;
        private const int _stylesPerRowStyle = 4;

        private readonly ZipArchive _zip;
        private readonly Stream _sheetStream;
        private readonly XmlWriter _xml;
        private readonly IReadOnlyList<XlsxColumn> _columns;
        private readonly string _sheetName;
        private readonly bool _hasAutoFilter;
        private readonly int _headerRows;
        private bool _isCompleted;
        private bool _isDisposed;

        #endregion

        #region Properties

        /// <summary>The data rows written so far (header rows not counted).</summary>
        public int rowCount { get; private set; }

        #endregion

        #region Constructor

        public XlsxWriter(Stream stream, string sheetName, IReadOnlyList<XlsxColumn> columns, int frozenColumns, bool hasAutoFilter)
        {
            _columns = columns;
            _sheetName = cleanSheetName(sheetName);
            _hasAutoFilter = hasAutoFilter && columns.Count > 0;
            _headerRows = columns.Any(i => !string.IsNullOrEmpty(i.group)) ? 2 : 1;
            _zip = new ZipArchive(stream, ZipArchiveMode.Create, true, Encoding.UTF8);

            _sheetStream = _zip.CreateEntry("xl/worksheets/sheet1.xml", CompressionLevel.Optimal).Open();
            _xml = XmlWriter.Create(_sheetStream, new XmlWriterSettings { Encoding = new UTF8Encoding(false) });
            _xml.WriteStartDocument(true);
            _xml.WriteStartElement("worksheet", "http://schemas.openxmlformats.org/spreadsheetml/2006/main");
            _xml.WriteAttributeString("xmlns", "r", null, "http://schemas.openxmlformats.org/officeDocument/2006/relationships");

            writeView(Math.Clamp(frozenColumns, 0, columns.Count));
            writeColumns();

            _xml.WriteStartElement("sheetData");
            writeHeaders();
        }

        #endregion

        #region Methods

        public void writeRow(object?[] values, XlsxRowStyle style)
        {
            if (_isCompleted)
                throw new InvalidOperationException("The sheet is already completed.");

            int row = _headerRows + rowCount + 1;
            _xml.WriteStartElement("row");
            _xml.WriteAttributeString("r", row.ToString(CultureInfo.InvariantCulture));

            for (int i = 0; i < _columns.Count; i++)
            {
                object? value = i < values.Length ? values[i] : null;
                int styleId = _firstDataStyle + (int)style * _stylesPerRowStyle + (int)_columns[i].kind;
                writeCell(cellRef(i, row), value, _columns[i].kind, styleId);
            }

            _xml.WriteEndElement();
            rowCount++;
        }

        /// <summary>Closes the sheet and writes the rest of the package.</summary>
        public void complete()
        {
            if (_isCompleted)
                return;
            _isCompleted = true;

            _xml.WriteEndElement(); // sheetData

            int lastRow = _headerRows + Math.Max(rowCount, 0);
            if (_hasAutoFilter)
            {
                _xml.WriteStartElement("autoFilter");
                _xml.WriteAttributeString("ref", $"{cellRef(0, _headerRows)}:{cellRef(_columns.Count - 1, lastRow)}");
                _xml.WriteEndElement();
            }
            if (_headerRows == 2)
                writeGroupMerges();

            _xml.WriteEndElement(); // worksheet
            _xml.WriteEndDocument();
            _xml.Flush();
            _xml.Dispose();
            _sheetStream.Dispose();

            writeEntry("[Content_Types].xml",
                "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
                "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">" +
                "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>" +
                "<Default Extension=\"xml\" ContentType=\"application/xml\"/>" +
                "<Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/>" +
                "<Override PartName=\"/xl/worksheets/sheet1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/>" +
                "<Override PartName=\"/xl/styles.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml\"/>" +
                "</Types>");
            writeEntry("_rels/.rels",
                "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
                "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" +
                "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"xl/workbook.xml\"/>" +
                "</Relationships>");
            writeEntry("xl/_rels/workbook.xml.rels",
                "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
                "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" +
                "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet\" Target=\"worksheets/sheet1.xml\"/>" +
                "<Relationship Id=\"rId2\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/styles\" Target=\"styles.xml\"/>" +
                "</Relationships>");

            string filterName = _hasAutoFilter
                ? $"<definedNames><definedName name=\"_xlnm._FilterDatabase\" localSheetId=\"0\" hidden=\"1\">'{escape(_sheetName.Replace("'", "''"))}'!${columnName(0)}${_headerRows}:${columnName(_columns.Count - 1)}${lastRow}</definedName></definedNames>"
                : "";
            writeEntry("xl/workbook.xml",
                "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
                "<workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\">" +
                $"<sheets><sheet name=\"{escape(_sheetName)}\" sheetId=\"1\" r:id=\"rId1\"/></sheets>" +
                filterName +
                "</workbook>");
            writeEntry("xl/styles.xml", buildStyles());
        }

        public void Dispose()
        {
            if (_isDisposed)
                return;
            _isDisposed = true;

            // * An uncompleted sheet is closed so the archive is valid; the caller discards the file anyway.
            if (!_isCompleted)
            {
                try { _xml.Dispose(); } catch (Exception) { }
                try { _sheetStream.Dispose(); } catch (Exception) { }
            }
            _zip.Dispose();
        }

        private void writeView(int frozenColumns)
        {
            _xml.WriteStartElement("sheetViews");
            _xml.WriteStartElement("sheetView");
            _xml.WriteAttributeString("workbookViewId", "0");
            _xml.WriteStartElement("pane");
            if (frozenColumns > 0)
                _xml.WriteAttributeString("xSplit", frozenColumns.ToString(CultureInfo.InvariantCulture));
            _xml.WriteAttributeString("ySplit", _headerRows.ToString(CultureInfo.InvariantCulture));
            _xml.WriteAttributeString("topLeftCell", cellRef(frozenColumns, _headerRows + 1));
            _xml.WriteAttributeString("activePane", frozenColumns > 0 ? "bottomRight" : "bottomLeft");
            _xml.WriteAttributeString("state", "frozen");
            _xml.WriteEndElement();
            _xml.WriteEndElement();
            _xml.WriteEndElement();
        }

        private void writeColumns()
        {
            if (_columns.Count == 0)
                return;
            _xml.WriteStartElement("cols");
            for (int i = 0; i < _columns.Count; i++)
            {
                _xml.WriteStartElement("col");
                string index = (i + 1).ToString(CultureInfo.InvariantCulture);
                _xml.WriteAttributeString("min", index);
                _xml.WriteAttributeString("max", index);
                _xml.WriteAttributeString("width", Math.Max(_columns[i].width, 1).ToString("0.##", CultureInfo.InvariantCulture));
                _xml.WriteAttributeString("customWidth", "1");
                _xml.WriteEndElement();
            }
            _xml.WriteEndElement();
        }

        private void writeHeaders()
        {
            if (_headerRows == 2)
            {
                _xml.WriteStartElement("row");
                _xml.WriteAttributeString("r", "1");
                for (int i = 0; i < _columns.Count; i++)
                {
                    // * A column without a group spans both header rows, so its header is the upper cell's text.
                    string text = string.IsNullOrEmpty(_columns[i].group) ? _columns[i].header : _columns[i].group;
                    writeCell(cellRef(i, 1), text, XlsxKind.Text, 1);
                }
                _xml.WriteEndElement();
            }

            _xml.WriteStartElement("row");
            _xml.WriteAttributeString("r", _headerRows.ToString(CultureInfo.InvariantCulture));
            for (int i = 0; i < _columns.Count; i++)
                writeCell(cellRef(i, _headerRows), _columns[i].header, XlsxKind.Text, 1);
            _xml.WriteEndElement();
        }

        /// <summary>Adjacent columns of one group share a merged cell; ungrouped columns merge their two header cells.</summary>
        private void writeGroupMerges()
        {
            var merges = new List<string>();
            int i = 0;
            while (i < _columns.Count)
            {
                string? group = _columns[i].group;
                int end = i;
                if (string.IsNullOrEmpty(group))
                {
                    merges.Add($"{cellRef(i, 1)}:{cellRef(i, 2)}");
                }
                else
                {
                    while (end + 1 < _columns.Count && _columns[end + 1].group == group)
                        end++;
                    if (end > i)
                        merges.Add($"{cellRef(i, 1)}:{cellRef(end, 1)}");
                }
                i = end + 1;
            }

            if (merges.Count == 0)
                return;
            _xml.WriteStartElement("mergeCells");
            _xml.WriteAttributeString("count", merges.Count.ToString(CultureInfo.InvariantCulture));
            foreach (string merge in merges)
            {
                _xml.WriteStartElement("mergeCell");
                _xml.WriteAttributeString("ref", merge);
                _xml.WriteEndElement();
            }
            _xml.WriteEndElement();
        }

        private void writeCell(string reference, object? value, XlsxKind kind, int styleId)
        {
            _xml.WriteStartElement("c");
            _xml.WriteAttributeString("r", reference);
            _xml.WriteAttributeString("s", styleId.ToString(CultureInfo.InvariantCulture));

            double? number = kind == XlsxKind.Text ? null : toNumber(value, kind);
            if (value == null)
            {
            }
            else if (number.HasValue && !double.IsNaN(number.Value) && !double.IsInfinity(number.Value))
            {
                _xml.WriteElementString("v", number.Value.ToString("R", CultureInfo.InvariantCulture));
            }
            else
            {
                string text = toText(value);
                if (text.Length > 0)
                {
                    _xml.WriteAttributeString("t", "inlineStr");
                    _xml.WriteStartElement("is");
                    _xml.WriteStartElement("t");
                    _xml.WriteAttributeString("xml", "space", null, "preserve");
                    _xml.WriteString(cleanText(text));
                    _xml.WriteEndElement();
                    _xml.WriteEndElement();
                }
            }

            _xml.WriteEndElement();
        }

        private static double? toNumber(object? value, XlsxKind kind)
        {
            switch (value)
            {
                case null: return null;
                case DateTime date:
                    DateTime local = date.Kind == DateTimeKind.Utc ? date.ToLocalTime() : date;
                    return local == DateTime.MinValue ? null : local.ToOADate();
                case DateTimeOffset offset: return offset.LocalDateTime.ToOADate();
                case byte or sbyte or short or ushort or int or uint or long or ulong or float or double or decimal:
                    return Convert.ToDouble(value, CultureInfo.InvariantCulture);
                case string text when kind == XlsxKind.Number && double.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out double parsed):
                    return parsed;
                default: return null;
            }
        }

        private static string toText(object value)
        {
            return value switch
            {
                DateTime date => (date.Kind == DateTimeKind.Utc ? date.ToLocalTime() : date).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
                _ => value.ToString() ?? "",
            };
        }

        /// <summary>Drops the control characters XML can't hold.</summary>
        private static string cleanText(string text)
        {
            if (text.All(XmlConvert.IsXmlChar))
                return text.Length > 32767 ? text[..32767] : text;
            var builder = new StringBuilder(text.Length);
            foreach (char c in text)
            {
                if (XmlConvert.IsXmlChar(c) || char.IsSurrogate(c))
                    builder.Append(c);
            }
            return builder.Length > 32767 ? builder.ToString(0, 32767) : builder.ToString();
        }

        private void writeEntry(string name, string content)
        {
            using Stream stream = _zip.CreateEntry(name, CompressionLevel.Optimal).Open();
            byte[] bytes = new UTF8Encoding(false).GetBytes(content);
            stream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// cellXfs: 0 default, 1 header, then for each row style (normal, subtotal, total) the four kinds
        /// (text, number, date-time, percent).
        /// </summary>
        private static string buildStyles()
        {
            var xfs = new StringBuilder();
            xfs.Append("<xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\" xfId=\"0\"/>");
            xfs.Append("<xf numFmtId=\"0\" fontId=\"1\" fillId=\"2\" borderId=\"1\" xfId=\"0\" applyFont=\"1\" applyFill=\"1\" applyBorder=\"1\" applyAlignment=\"1\"><alignment horizontal=\"center\" vertical=\"center\" wrapText=\"1\"/></xf>");
            int[] formats = { 49, 3, 164, 165 };
            (int font, int fill)[] rowStyles = { (0, 0), (1, 3), (1, 4) };
            foreach ((int font, int fill) in rowStyles)
            {
                foreach (int format in formats)
                    xfs.Append($"<xf numFmtId=\"{format}\" fontId=\"{font}\" fillId=\"{fill}\" borderId=\"1\" xfId=\"0\" applyNumberFormat=\"1\" applyFont=\"1\" applyFill=\"1\" applyBorder=\"1\"/>");
            }

            return "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" +
                "<styleSheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\">" +
                "<numFmts count=\"2\"><numFmt numFmtId=\"164\" formatCode=\"yyyy-mm-dd hh:mm:ss\"/><numFmt numFmtId=\"165\" formatCode=\"0.0%\"/></numFmts>" +
                "<fonts count=\"2\"><font><sz val=\"11\"/><name val=\"Calibri\"/></font><font><b/><sz val=\"11\"/><name val=\"Calibri\"/></font></fonts>" +
                "<fills count=\"5\"><fill><patternFill patternType=\"none\"/></fill><fill><patternFill patternType=\"gray125\"/></fill>" +
                "<fill><patternFill patternType=\"solid\"><fgColor rgb=\"FFD9E1F2\"/><bgColor indexed=\"64\"/></patternFill></fill>" +
                "<fill><patternFill patternType=\"solid\"><fgColor rgb=\"FFF2F2F2\"/><bgColor indexed=\"64\"/></patternFill></fill>" +
                "<fill><patternFill patternType=\"solid\"><fgColor rgb=\"FFFFF2CC\"/><bgColor indexed=\"64\"/></patternFill></fill></fills>" +
                "<borders count=\"2\"><border><left/><right/><top/><bottom/><diagonal/></border>" +
                "<border><left style=\"thin\"><color rgb=\"FFBFBFBF\"/></left><right style=\"thin\"><color rgb=\"FFBFBFBF\"/></right>" +
                "<top style=\"thin\"><color rgb=\"FFBFBFBF\"/></top><bottom style=\"thin\"><color rgb=\"FFBFBFBF\"/></bottom><diagonal/></border></borders>" +
                "<cellStyleXfs count=\"1\"><xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\"/></cellStyleXfs>" +
                $"<cellXfs count=\"{2 + rowStyles.Length * formats.Length}\">{xfs}</cellXfs>" +
                "<cellStyles count=\"1\"><cellStyle name=\"Normal\" xfId=\"0\" builtinId=\"0\"/></cellStyles>" +
                "</styleSheet>";
        }

        private static string cellRef(int column, int row) => columnName(column) + row.ToString(CultureInfo.InvariantCulture);

        private static string columnName(int column)
        {
            string name = "";
            for (int n = column + 1; n > 0; n = (n - 1) / 26)
                name = (char)('A' + (n - 1) % 26) + name;
            return name;
        }

        /// <summary>A sheet name is at most 31 characters without []:*?/\.</summary>
        private static string cleanSheetName(string name)
        {
            string clean = new string((name ?? "").Select(c => "[]:*?/\\".Contains(c) ? '_' : c).ToArray()).Trim('\'').Trim();
            if (clean.Length == 0)
                clean = "Sheet1";
            return clean.Length > 31 ? clean[..31] : clean;
        }

        private static string escape(string text) => System.Security.SecurityElement.Escape(text) ?? "";

        #endregion
    }
}
