using System;
using System.Windows.Media;
using BelvoVex.Utils;

namespace BelvoVex.Windows
{
	// 콤보 전환 창의 목표 좌석 한 줄.
	public class ExchangeSeatItem
	{
		public String _id { get; init; }
		public Int32 number { get; init; }
		public String seatLabel { get; init; } = "";
		public String groupName { get; init; } = "";
		public String seatGroupId { get; init; }
		// 이 좌석에서의 요금. 요금이 없으면 0이다.
		public Int64 rate { get; init; }
		// 이 좌석에서 고를 수 있는 콤보 수.
		public Int32 candidateCount { get; init; }
		public String infoText { get; init; } = "";
		public Brush infoBrush { get; init; }
	}

	// 콤보 전환 창의 새 콤보 한 줄.
	public class ExchangeComboItem
	{
		public ComboExchangeQuote quote { get; init; }
		public String name { get; init; } = "";
		public String conditionText { get; init; } = "";
		public String receiveText { get; init; } = "";
		public String diffText { get; init; } = "";
		public Brush diffBrush { get; init; }
	}
}
