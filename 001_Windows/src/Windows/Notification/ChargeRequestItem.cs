/*
 * Holds one read-only row of the charge request notification: the source record, an integer state
 * and ready-made display texts. Three optional lines get their visibility from whether their text
 * is empty. Three more members carry approve and reject availability and a tip for a denied
 * approve.
 */
using System.Windows;

using BelvoVex.Models;

namespace BelvoVex.Windows.Notification
{
    /// <summary>
    /// 충전 요청 알림 창의 한 행(읽기 전용 표시용)
    /// </summary>
    public class ChargeRequestItem
    {
        /// <summary>
        /// `null!` only silences the compiler, so whoever builds the row must set `source` in the
        /// initializer or it stays null.
        /// </summary>
        public ChargeRequest source { get; init; } = null!;
        public int state { get; init; }

        public string requestedText { get; init; } = "";
        public string kindText { get; init; } = "";
        public string seatText { get; init; } = "";
        public string memberText { get; init; } = "";
        public string methodText { get; init; } = "";
        public string stateText { get; init; } = "";
        public string resolvedText { get; init; } = "";
        public string counterText { get; init; } = "";
        public string amountText { get; init; } = "";
        public string comboText { get; init; } = "";
        public string requestedAmountText { get; init; } = "";
        public string occupantText { get; init; } = "";
        /// <summary>
        /// Every text defaults to "", so a row built without combo, requested amount or occupant
        /// text collapses all three of those lines.
        /// </summary>
        public Visibility comboVisibility => comboText.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        public Visibility requestedAmountVisibility => requestedAmountText.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        public Visibility occupantVisibility => occupantText.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

        public bool canApprove { get; init; }
        public string? approveDeniedTip { get; init; }
        public bool canReject { get; init; }
    }
}
