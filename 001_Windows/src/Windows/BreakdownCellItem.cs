/*
 * Holds the display settings of one breakdown table cell: its text, text colour, border thickness
 * and border brush, all set only at initialization.
 */
using System.Windows;

namespace BelvoVex.Windows
{
	// One table cell of the breakdown table.
	public class BreakdownCellItem
	{
		public const string cellLine="#E3E9F2";
		public const string groupLine="#C9D4E5";

		public string text { get; init; }="";
		public string foreground { get; init; }="#4A5A72";

		public Thickness border { get; init; }
		public string borderBrush { get; init; }=cellLine;
	}
}
