/*
 * An immutable view model for one chat message bubble. Init-only text fields sit beside computed
 * properties that turn the sender flag and date-divider flag into WPF visibility, alignment and
 * brushes. Counter-side messages align right and use the accent fill with white text, and member
 * messages align left on white with a border and dark text. The brushes are built once as static
 * frozen SolidColorBrushes, so every bubble shares the same instances.
 */
using System.Windows;
using System.Windows.Media;

namespace BelvoVex.Windows.Message
{
    /// <summary>
    /// 메시지 하나. 코드에서 만든 Brush는 모두 frozen.
    /// </summary>
    public class MessageBubbleItem
    {
        public string text { get; init; } = "";
        public string nameText { get; init; } = "";
        public string timeText { get; init; } = "";

        public bool hasDateDivider { get; init; }
        public string dateDividerText { get; init; } = "";
        public Visibility dateDividerVisibility => hasDateDivider ? Visibility.Visible : Visibility.Collapsed;

        public bool isFromCounter { get; init; }
        public HorizontalAlignment bubbleAlignment => isFromCounter ? HorizontalAlignment.Right : HorizontalAlignment.Left;

        /// <summary>
        /// Freezing makes the brush immutable, so one instance can be shared by all bubbles and
        /// read from any thread.
        /// </summary>
        private static Brush frozen(byte r, byte g, byte b)
        {
            var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            brush.Freeze();
            return brush;
        }

        private static readonly Brush _counterFill = frozen(46, 107, 208);     // Accent
        private static readonly Brush _memberBorder = frozen(208, 216, 232);    // TextBorder
        private static readonly Brush _memberText = frozen(28, 43, 74);         // TextDark
        private static readonly Brush _memberName = frozen(90, 107, 130);       // TextMedium

        public Brush bubbleBackground => isFromCounter ? _counterFill : Brushes.White;
        public Brush bubbleBorder => isFromCounter ? _counterFill : _memberBorder;
        public Brush bubbleForeground => isFromCounter ? Brushes.White : _memberText;
        public Brush nameForeground => isFromCounter ? _counterFill : _memberName;
        /// <summary>
        /// The selection colour is the inverse of the bubble: white on the accent fill and accent
        /// on white, so selected text contrasts with either background.
        /// </summary>
        public Brush selectionBrush => isFromCounter ? Brushes.White : _counterFill;

        /// <summary>
        /// Unlike the other string properties, translateTag has no default, so it is null unless
        /// set.
        /// </summary>
        public string translateTag { get; init; }
        public bool canTranslate { get; init; }
        public string messageId { get; init; } = "";
        public string originalText { get; init; } = "";
        public string translateText { get; init; } = "";
    }
}
