/*
 * Describes one breakdown table row for display: its kind, amounts, date and staff texts, the
 * cells in column order, and the row's background, border and font weight. Every property can be
 * set only at initialization.
 */
using BelvoVex.Utils;

using System.Collections.Generic;
using System.Windows;

namespace BelvoVex.Windows
{
	// One table row of the breakdown table, a cell per column.
	public class BreakdownRowItem
	{
		public BreakdownRowKind kind { get; init; }
		public BreakdownAmounts amounts { get; init; }

		public string date { get; init; }="";
		public string excelDate { get; init; }="";
		public string staff { get; init; }="";
		public List<BreakdownCellItem> cells { get; init; }=new List<BreakdownCellItem>();

		public string background { get; init; }="#FFFFFF";

		public string rowBorderBrush { get; init; }="#EAEFF6";
		/// <summary>
		/// By default only the bottom edge has a border, which draws a one-unit line under each
		/// row.
		/// </summary>
		public Thickness rowBorder { get; init; }=new Thickness(0, 0, 0, 1);

		public FontWeight weight { get; init; } = FontWeights.Normal;
	}
}
