using System;
using System.Windows;
using System.Windows.Media;

namespace PNGToMultiDPITIFF
{
    /// <summary>
    /// Shared theme handling for the button chrome.
    /// </summary>
    public abstract class NativeButtonChromeBase : NativeChromeBase
    {
        /// <summary>
        /// One theme handle is shared by every button chrome instance; it is zero when the theme
        /// class could not be opened.
        /// </summary>
        protected static IntPtr hTheme = IntPtr.Zero;

        protected IntPtr hThemeOld;

        protected NativeButtonChromeBase()
        {
            // Recording the handle seen at construction lets each instance notice later that the
            // shared handle was replaced and rebuild its bitmaps.
            hThemeOld = hTheme;
        }

        protected internal static void UpdateThemeHandle()
        {
            // The previous handle is closed before reopening, so only one shared handle stays
            // open.
            if (hTheme != IntPtr.Zero)
            {
                NativeChromeBase.CloseThemeData(hTheme);
                hTheme = IntPtr.Zero;
            }

            hTheme = NativeChromeBase.OpenThemeData(IntPtr.Zero, "BUTTON");
        }

        protected void UpdateBitmapsIfChanged()
        {
            if (hThemeOld == hTheme)
            {
                return;
            }

            hThemeOld = hTheme;
            UpdateBitmaps();
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            Rect bounds = new Rect(0, 0, this.ActualWidth, this.ActualHeight);
            UpdateBitmapsIfChanged();

            if (Animates)
            {
                DrawBackgroundAnimated(drawingContext, ref bounds);
            }
            else
            {
                DrawBackground(drawingContext, ref bounds);
            }
        }
    }
}
