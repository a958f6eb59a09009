using System.Windows;

namespace BelvoVex.Controls
{
    /// <summary>매출 요약 타일의 표시 내용 — 일일 매출·회원 매출 화면이 함께 써서 형태와 색을 한 곳으로 둔다</summary>
    public class SalesTile
    {
        public string caption { get; init; } = "";
        public string valueText { get; init; } = "";
        /// <summary>아래 줄 안내(합계 기준일 등) — 비우면 숨김</summary>
        public string subText { get; init; } = "";
        /// <summary>
        /// By default the tile is white with a light border. Callers override these colors to
        /// emphasize a tile.
        /// </summary>
        public string background { get; init; } = "#FFFFFF";
        public string borderBrush { get; init; } = "#D0D8E8";
        public string captionForeground { get; init; } = "#6B7A90";
        public string valueForeground { get; init; } = "#1C2B4A";
    }
}
