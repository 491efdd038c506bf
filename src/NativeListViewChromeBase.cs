/*
 * Holds the theme handle shared by every list view chrome and rebuilds an instance's cached
 * bitmaps on its next render once that handle has been replaced. UpdateThemeHandle closes and
 * reopens the static handle, trying the explorer list view class first, and records which class
 * opened in IsExplorerThemeAvailable. OnRender checks for a new handle before drawing.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace PNGToMultiDPITIFF
{
    /// <summary>
    /// Shared theme handling for the list view chromes.
    /// </summary>
    public abstract class NativeListViewChromeBase : NativeChromeBase
    {
        /// <summary>
        /// Static, so one reopen affects all instances. Zero means no theme is open.
        /// </summary>
        protected static IntPtr hTheme = IntPtr.Zero;

        protected IntPtr hThemeOld;

        public static bool IsExplorerThemeAvailable
        {
            get;
            private set;
        }

        protected NativeListViewChromeBase()
        {
            // Captures the handle current at construction, so no rebuild is triggered until the
            // handle changes.
            hThemeOld = hTheme;
        }

        protected internal static void UpdateThemeHandle()
        {
            if (hTheme != IntPtr.Zero)
            {
                NativeChromeBase.CloseThemeData(hTheme);
                hTheme = IntPtr.Zero;
            }

            // The explorer-styled class is tried first; only when it fails is the plain class
            // opened, and IsExplorerThemeAvailable is then set false.
            hTheme = NativeChromeBase.OpenThemeData(IntPtr.Zero, "EXPLORER::LISTVIEW");
            if (hTheme == IntPtr.Zero)
            {
                hTheme = NativeChromeBase.OpenThemeData(IntPtr.Zero, "LISTVIEW");
                IsExplorerThemeAvailable = false;
                return;
            }

            IsExplorerThemeAvailable = true;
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
            DrawBackground(drawingContext, ref bounds);
        }
    }
}
