/*
 * Base for WPF decorators that paint Windows-style chrome with GDI and uxtheme calls rather than
 * WPF drawing. A static constructor opens one screen DC and two memory DCs that every instance
 * shares, and reads the system DPI from the screen DC. Each instance holds per-state images, GDI
 * bitmap handles and section handles, plus one extra transition bitmap. Subclasses fill these in
 * UpdateBitmaps and paint them through DrawBackground or DrawBackgroundAnimated. A debounce timer
 * calls UpdateBitmaps and then InvalidateVisual, while Animates and the OS checks let a subclass
 * choose between faded, static and high-contrast drawing.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;

namespace PNGToMultiDPITIFF
{
    /// <summary>
    /// Shared drawing state and native calls for every chrome: the screen and memory DCs, the
    /// system DPI, the cached per-state images and the timers that drive fades and rebuilds.
    /// </summary>
    public abstract class NativeChromeBase : Decorator
    {
        /// <summary>
        /// Theme property ID passed as iPropId to GetThemeTransitionDuration.
        /// </summary>
        protected const int TMT_TRANSITIONDURATIONS = 6000;
        /// <summary>
        /// BlendOp value for BLENDFUNCTION; source-over is the only operation AlphaBlend defines.
        /// </summary>
        protected const byte AC_SRC_OVER = 0;

        /// <summary>
        /// GetDeviceCaps indices for logical pixels per inch, horizontally and vertically.
        /// </summary>
        private const int LOGPIXELSX = 88;
        private const int LOGPIXELSY = 90;

        /// <summary>
        /// The screen DC, and two memory DCs compatible with it: the chromes select their bitmaps
        /// into these to draw and to blend one image onto another.
        /// </summary>
        protected static IntPtr hdc;
        protected static IntPtr mdc;
        protected static IntPtr mdcTemp;

        /// <summary>
        /// Set only in the static constructor shown here; 96 means 100% scaling.
        /// </summary>
        protected static double DPIX;
        protected static double DPIY;

        /// <summary>
        /// Device pixels per layout unit; for example 1.25 at 120 DPI.
        /// </summary>
        protected static double DPIratio;

        /// <summary>
        /// Registered by each chrome that fades; not readonly, so its static constructor can
        /// assign it.
        /// </summary>
        public static DependencyProperty AnimatedProperty;

        /// <summary>
        /// Per-state arrays of WPF images, GDI bitmap handles and section handles; nothing in the
        /// base class allocates or frees them, so a subclass owns their lifetime.
        /// </summary>
        protected BitmapSource[] images;
        protected IntPtr[] hbitmaps;
        protected IntPtr[] memsections;
        /// <summary>
        /// One section, bitmap handle and InteropBitmap kept apart from the per-state arrays; like
        /// those arrays, nothing here creates or releases them.
        /// </summary>
        protected IntPtr transitionMemsection;
        protected IntPtr transitionHbitmap;
        protected InteropBitmap transitionBitmap;
        protected Size currentbounds;
        protected Size oldSize;
        protected bool firstrender = true;
        protected DispatcherTimer transitiontimer;
        protected Stopwatch transitionstopwatch = new Stopwatch();
        /// <summary>
        /// A uint so it can receive GetThemeTransitionDuration's out value directly.
        /// </summary>
        protected uint transitiontime;
        protected DispatcherTimer updatetimer;

        /// <summary>
        /// Runs once, before the type is first used, so every chrome shares these DCs; nothing here
        /// releases them.
        /// </summary>
        static NativeChromeBase()
        {
            // A zero window handle gives the DC for the whole screen.
            hdc = GetDC(IntPtr.Zero);
            // A new compatible DC has a 1x1 monochrome bitmap selected, so a chrome must select
            // its own bitmap into it before drawing.
            mdc = CreateCompatibleDC(hdc);
            mdcTemp = CreateCompatibleDC(hdc);
            DPIX = GetDeviceCaps(hdc, LOGPIXELSX);
            DPIY = GetDeviceCaps(hdc, LOGPIXELSY);
            // Only the horizontal DPI feeds the ratio; for example, 144 DPI gives 1.5.
            DPIratio = DPIX / 96;
        }

        protected NativeChromeBase()
        {
            // A burst of resizes restarts this timer each time, so the images are rebuilt once,
            // a short while after the last size arrived.
            this.updatetimer = new DispatcherTimer();
            this.updatetimer.Interval = TimeSpan.FromMilliseconds(100);
            this.updatetimer.Tick += delegate(object s, EventArgs e)
            {
                // Stopping first makes each tick one-shot: the timer fires again only if something
                // restarts it.
                this.updatetimer.Stop();
                // Images are rebuilt before InvalidateVisual, so the render that follows draws at
                // the new size.
                this.UpdateBitmaps();
                this.InvalidateVisual();
            };
        }

        /// <summary>
        /// bounds is passed by ref, so an override can change the caller's rectangle.
        /// </summary>
        protected abstract void DrawBackground(DrawingContext dc, ref Rect bounds);

        /// <summary>
        /// Same signature and ref contract as DrawBackground.
        /// </summary>
        protected abstract void DrawBackgroundAnimated(DrawingContext dc, ref Rect bounds);

        /// <summary>
        /// In the base class this is called only from updatetimer's tick, which runs on the
        /// dispatcher thread.
        /// </summary>
        protected abstract void UpdateBitmaps();

        /// <summary>
        /// Whether state changes fade. Default follows Windows' own setting for animating
        /// controls.
        /// </summary>
        protected bool Animates
        {
            get
            {
                // A subclass must have registered AnimatedProperty before this is read, and the
                // cast requires its value to be an AnimationSettings.
                switch ((AnimationSettings)GetValue(AnimatedProperty))
                {
                    case AnimationSettings.Enabled:
                        return true;
                    case AnimationSettings.Disabled:
                        return false;
                    default:
                        // Any value other than Enabled or Disabled defers to
                        // SystemParameters.ClientAreaAnimation.
                        return SystemParameters.ClientAreaAnimation;
                }
            }
        }

        protected static bool IsVistaPlus()
        {
            // Compares only the major version, so any 6.x release or later passes.
            return Environment.OSVersion.Version.Major >= 6;
        }

        protected static bool IsWindows8HighContrast()
        {
            // Both parts must hold; for example, version 6.1 with high contrast on returns false.
            return Environment.OSVersion.Version >= new Version(6, 2) && SystemParameters.HighContrast;
        }

        /// <summary>
        /// Runs update each time Windows reports that the visual style changed.
        /// </summary>
        protected static void RunOnVisualStyleChange(Action update)
        {
            // Each call adds a subscription that lasts for the process, so calling this twice runs
            // update twice per change.
            SystemEvents.UserPreferenceChanged += delegate(object s, UserPreferenceChangedEventArgs e)
            {
                // Other preference categories, such as color or desktop changes, are ignored.
                if (e.Category == UserPreferenceCategory.VisualStyle)
                {
                    update();
                }
            };
        }

        /// <summary>
        /// Field order matches the Win32 RECT, whose right and bottom edges are exclusive; for
        /// example, left 10 and right 30 give a Width of 20.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            public int _Left;
            public int _Top;
            public int _Right;
            public int _Bottom;

            public int Width
            {
                get { return _Right - _Left; }
            }

            public int Height
            {
                get { return _Bottom - _Top; }
            }

            public RECT Clone()
            {
                // RECT is a struct, so returning this yields an independent copy.
                return this;
            }

            /// <summary>
            /// Grows each side by dx or dy; negative values shrink it.
            /// </summary>
            public void Inflate(int dx, int dy)
            {
                // Example: {0,0,10,10} inflated by (2,1) becomes {-2,-1,12,11}, giving a width of
                // 14 and a height of 12.
                _Left -= dx;
                _Top -= dy;
                _Right += dx;
                _Bottom += dy;
            }
        }

        /// <summary>
        /// Matches the Win32 layout that CreateDIBSection reads; bV5Size must hold the struct's
        /// size before the call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct BITMAPV5HEADER
        {
            public uint bV5Size;
            public int bV5Width;
            /// <summary>
            /// A negative height asks GDI for a top-down DIB, with the first row at the top.
            /// </summary>
            public int bV5Height;
            public ushort bV5Planes;
            public ushort bV5BitCount;
            public uint bV5Compression;
            public uint bV5SizeImage;
            public int bV5XPelsPerMeter;
            public int bV5YPelsPerMeter;
            public uint bV5ClrUsed;
            public uint bV5ClrImportant;
            public uint bV5RedMask;
            public uint bV5GreenMask;
            public uint bV5BlueMask;
            public uint bV5AlphaMask;
            public uint bV5CSType;
            // bV5Endpoints, a CIEXYZTRIPLE: the x, y and z of red, green and blue.
            public int bV5EndpointRedX;
            public int bV5EndpointRedY;
            public int bV5EndpointRedZ;
            public int bV5EndpointGreenX;
            public int bV5EndpointGreenY;
            public int bV5EndpointGreenZ;
            public int bV5EndpointBlueX;
            public int bV5EndpointBlueY;
            public int bV5EndpointBlueZ;
            public uint bV5GammaRed;
            public uint bV5GammaGreen;
            public uint bV5GammaBlue;
            public uint bV5Intent;
            public uint bV5ProfileData;
            public uint bV5ProfileSize;
            public uint bV5Reserved;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct BLENDFUNCTION
        {
            public byte BlendOp;
            public byte BlendFlags;
            /// <summary>
            /// Scales the opacity of the whole source: 255 leaves it unchanged and 128 makes it
            /// about half as opaque.
            /// </summary>
            public byte SourceConstantAlpha;
            /// <summary>
            /// AC_SRC_ALPHA here makes AlphaBlend use per-pixel alpha, which requires colors
            /// premultiplied by alpha.
            /// </summary>
            public byte AlphaFormat;

            public BLENDFUNCTION(byte op, byte flags, byte alpha, byte format)
            {
                BlendOp = op;
                BlendFlags = flags;
                SourceConstantAlpha = alpha;
                AlphaFormat = format;
            }
        }

        public enum FileMapProtection : uint
        {
            /// <summary>
            /// Read-write protection lets the mapped memory be both drawn into and read back.
            /// </summary>
            PageReadWrite = 0x04
        }

        [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
        protected static extern IntPtr OpenThemeData(IntPtr hwnd, string pszClassList);

        [DllImport("uxtheme.dll")]
        protected static extern int CloseThemeData(IntPtr hTheme);

        [DllImport("uxtheme.dll")]
        protected static extern int GetThemeBackgroundExtent(IntPtr hTheme, IntPtr hdc, int iPartId, int iStateId, ref RECT pContentRect, out RECT pExtentRect);

        [DllImport("uxtheme.dll")]
        protected static extern int GetThemeBackgroundContentRect(IntPtr hTheme, IntPtr hdc, int iPartId, int iStateId, ref RECT pBoundingRect, out RECT pContentRect);

        [DllImport("uxtheme.dll")]
        protected static extern int DrawThemeBackground(IntPtr hTheme, IntPtr hdc, int iPartId, int iStateId, ref RECT pRect, ref RECT pClipRect);

        [DllImport("uxtheme.dll")]
        protected static extern int GetThemeTransitionDuration(IntPtr hTheme, int iPartId, int iStateIdFrom, int iStateIdTo, int iPropId, out uint pdwDuration);

        [DllImport("gdi32.dll")]
        protected static extern bool DeleteObject(IntPtr hObject);

        [DllImport("gdi32.dll")]
        protected static extern IntPtr SelectObject(IntPtr hdc, IntPtr h);

        [DllImport("gdi32.dll")]
        protected static extern IntPtr CreateDIBSection(IntPtr hdc, ref BITMAPV5HEADER pbmi, uint usage, out IntPtr ppvBits, IntPtr hSection, uint offset);

        [DllImport("gdi32.dll")]
        protected static extern IntPtr CreateSolidBrush(uint color);

        [DllImport("gdi32.dll")]
        protected static extern IntPtr CreateBitmap(int nWidth, int nHeight, uint nPlanes, uint nBitCount, IntPtr lpBits);

        [DllImport("gdi32.dll")]
        protected static extern IntPtr CreatePatternBrush(IntPtr hbm);

        [DllImport("gdi32.dll")]
        protected static extern bool SetBrushOrgEx(IntPtr hdc, int x, int y, IntPtr lppt);

        [DllImport("gdi32.dll")]
        protected static extern bool PatBlt(IntPtr hdc, int x, int y, int w, int h, uint rop);

        [DllImport("gdi32.dll")]
        private static extern IntPtr CreateCompatibleDC(IntPtr hdc);

        [DllImport("gdi32.dll")]
        private static extern int GetDeviceCaps(IntPtr hdc, int index);

        [DllImport("user32.dll")]
        protected static extern IntPtr GetSysColorBrush(int nIndex);

        [DllImport("user32.dll")]
        protected static extern bool DrawEdge(IntPtr hdc, ref RECT qrc, uint edge, uint grfFlags);

        [DllImport("user32.dll")]
        protected static extern int FillRect(IntPtr hDC, ref RECT lprc, IntPtr hbr);

        [DllImport("user32.dll")]
        protected static extern int FrameRect(IntPtr hDC, ref RECT lprc, IntPtr hbr);

        [DllImport("user32.dll")]
        protected static extern bool DrawFrameControl(IntPtr hdc, ref RECT lprc, uint uType, uint uState);

        [DllImport("user32.dll")]
        private static extern IntPtr GetDC(IntPtr hWnd);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        protected static extern IntPtr CreateFileMapping(IntPtr hFile, IntPtr lpFileMappingAttributes, FileMapProtection flProtect, uint dwMaximumSizeHigh, uint dwMaximumSizeLow, string lpName);

        [DllImport("kernel32.dll")]
        protected static extern bool CloseHandle(IntPtr hObject);

        [DllImport("msimg32.dll")]
        protected static extern bool AlphaBlend(IntPtr hdcDest, int xoriginDest, int yoriginDest, int wDest, int hDest, IntPtr hdcSrc, int xoriginSrc, int yoriginSrc, int wSrc, int hSrc, BLENDFUNCTION ftn);
    }
}
