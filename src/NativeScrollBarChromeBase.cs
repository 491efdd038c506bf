using System;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace PNGToMultiDPITIFF
{
    public abstract class NativeScrollBarChromeBase : NativeChromeBase
    {
        protected NativeScrollBarChromeBase() : base()
        {
            // Starting from the current shared handle means a fresh instance does not rebuild on
            // its first render: ArrangeOverride builds its bitmaps on the first arrange, and
            // OnRender rebuilds them only after the handle is next replaced.
            this.hThemeOld = NativeScrollBarChromeBase.hTheme;
        }

        protected static IntPtr hTheme = IntPtr.Zero;
        protected IntPtr hThemeOld;

        protected internal static void UpdateThemeHandle()
        {
            if (NativeScrollBarChromeBase.hTheme != IntPtr.Zero)
            {
                // The previous handle is closed before reopening, so only one shared handle stays
                // open.
                CloseThemeData(NativeScrollBarChromeBase.hTheme);
                NativeScrollBarChromeBase.hTheme = IntPtr.Zero;
            }

            NativeScrollBarChromeBase.hTheme = OpenThemeData(IntPtr.Zero, "SCROLLBAR"); 
        }

        protected void UpdateBitmapsIfChanged()
        {
            // Any handle change, including one to zero when the theme cannot be opened, triggers
            // one redraw, and every instance tracks it separately.
            if (hThemeOld != NativeScrollBarChromeBase.hTheme) { this.hThemeOld = NativeScrollBarChromeBase.hTheme; UpdateBitmaps(); }
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            Rect bounds = new Rect(0.0, 0.0, ActualWidth, ActualHeight);

            UpdateBitmapsIfChanged();
            if (!Animates) DrawBackground(drawingContext, ref bounds);
            else DrawBackgroundAnimated(drawingContext, ref bounds);
        }
    }
}
