/*
 * Decides whether a TextBlock's text is cut off by measuring it with the block's own font, and
 * uses that to show a tooltip only when text is trimmed.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using norveRio;


namespace Lanrenor
{
    // 말줄임 감지 도구
    public static class TextTrim
    {
        public static void onToolTipOpening(object sender, ToolTipEventArgs e)
        {
            // Setting Handled cancels the tooltip, so it opens only for a TextBlock whose text is
            // really cut off.
            if (!(sender is TextBlock text) || !isTrimmed(text)) e.Handled = true;
        }

        // 말줄임 여부 판정 (측정 실패 시 false)
        public static bool isTrimmed(TextBlock text)
        {
            // Empty text or an unlaid-out block with zero width counts as not trimmed.
            if (text.Text.Length == 0 || text.ActualWidth <= 0) return false;
            try
            {
                var formatted = new FormattedText(text.Text, CultureInfo.CurrentCulture,
                    text.FlowDirection,
                    new Typeface(text.FontFamily, text.FontStyle, text.FontWeight, text.FontStretch),
                    text.FontSize, Brushes.Black, VisualTreeHelper.GetDpi(text).PixelsPerDip);
                // Single-line text is compared by width. Wrapped text is rewrapped at the actual
                // width and compared by height. The 0.5 allowance absorbs layout rounding.
                if (text.TextWrapping == TextWrapping.NoWrap)
                    return formatted.Width > text.ActualWidth + 0.5;
                formatted.MaxTextWidth = text.ActualWidth;
                return formatted.Height > text.ActualHeight + 0.5;
            }
            catch (Exception e)
            {
                wLogger.log(e, "[UI] Failed to measure a text block.");
                return false;
            }
        }
    }
}
