using System;
using System.Windows;
using System.Windows.Forms;
using norveRio;

namespace BelvoVex.Utils
{
    /// <summary>
    /// Positions a child window over another one. The monitor of the reference window is resolved
    /// through Windows Forms.
    /// </summary>
    public static class WindowPlacement
    {
        /// <summary>
        /// Centers window over reference. With no reference, or when its monitor can't be resolved,
        /// the window is centered on the screen instead.
        /// </summary>
        public static void centerOn(Window window, Window reference)
        {
            try
            {
                Rect area = getWorkingArea(reference);
                if (area.IsEmpty)
                {
                    window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                    return;
                }

                // Width is NaN when it isn't set explicitly. The minimum size is used as the
                // estimate then.
                double width = double.IsNaN(window.Width) ? window.MinWidth : window.Width;
                double height = double.IsNaN(window.Height) ? window.MinHeight : window.Height;
                // Clamping keeps an oversized window on the monitor. For an area 1000 wide and a
                // window 1200 wide, Left becomes area.Left instead of 100 units to its left.
                width = Math.Min(width, area.Width);
                height = Math.Min(height, area.Height);

                // Left and Top are only honoured with a manual startup location.
                window.WindowStartupLocation = WindowStartupLocation.Manual;
                window.Left = area.Left + ((area.Width - width) / 2);
                window.Top = area.Top + ((area.Height - height) / 2);
            }
            catch (Exception e)
            {
                // On failure the window keeps whatever startup location it already had.
                wLogger.log(e, "[Window] Failed to place a window.");
            }
        }

        private static Rect getWorkingArea(Window reference)
        {
            if (reference == null)
            {
                return Rect.Empty;
            }

            System.Windows.Interop.HwndSource source = PresentationSource.FromVisual(reference) as System.Windows.Interop.HwndSource;
            // There is no source before the reference window has a handle.
            if (source == null)
            {
                return Rect.Empty;
            }

            // WorkingArea excludes the taskbar and is reported in physical pixels, while a window's
            // Left/Top are expressed in WPF device-independent units. Convert the corner and the size back.
            Screen screen = Screen.FromHandle(source.Handle);
            System.Drawing.Rectangle working = screen.WorkingArea;

            System.Windows.Media.Matrix transform = source.CompositionTarget.TransformFromDevice;
            System.Windows.Point topLeft = transform.Transform(new System.Windows.Point(working.Left, working.Top));
            // The size is converted as a point, which holds while the transform only scales. At
            // 150% scaling, 1920 pixels become 1280 units.
            System.Windows.Point size = transform.Transform(new System.Windows.Point(working.Width, working.Height));

            return new Rect(topLeft.X, topLeft.Y, size.X, size.Y);
        }
    }
}
