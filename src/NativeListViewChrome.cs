/*
 * Paints the background of a list view container from the visual-style theme. When no theme handle
 * is open, it draws a classic sunken border instead. Layout and painting share one cached bitmap.
 * ArrangeOverride records each new size, and UpdateBitmaps renders the theme part into a DIB
 * section backed by an anonymous file mapping, then wraps that memory as a BitmapSource.
 * DrawBackground stretches the cached image over the render bounds. GetContentRect and
 * GetBackgroundRect convert between the outer box and the area left for the child, so
 * MeasureOverride and ArrangeOverride keep the child inside the border.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using System.Runtime.InteropServices;

namespace PNGToMultiDPITIFF
{
    /// <summary>
    /// Draws a ListView background using the native list view theme.
    /// </summary>
    public class NativeListViewChrome : NativeListViewChromeBase
    {
        /// <summary>
        /// Theme part ids passed to the uxtheme calls. Only LVP_LISTGROUP is used here, and the
        /// layout helpers pass its value 2 as a literal.
        /// </summary>
        enum LISTVIEWPARTS
        {
            LVP_LISTITEM = 1,
            LVP_LISTGROUP = 2,
            LVP_LISTDETAIL = 3,
            LVP_LISTSORTEDDETAIL = 4,
            LVP_EMPTYTEXT = 5,
            LVP_GROUPHEADER = 6,
            LVP_GROUPHEADERLINE = 7,
            LVP_EXPANDBUTTON = 8,
            LVP_COLLAPSEBUTTON = 9,
            LVP_COLUMNDETAIL = 10
        }

        /// <summary>
        /// Registers the default style key and opens the shared theme handle once for this type.
        /// UpdateThemeHandle is also handed to RunOnVisualStyleChange, so a style change reopens
        /// the handle.
        /// </summary>
        static NativeListViewChrome()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(NativeListViewChrome), new FrameworkPropertyMetadata(typeof(NativeListViewChrome)));
            UpdateThemeHandle();
            RunOnVisualStyleChange(UpdateThemeHandle);
        }

        public NativeListViewChrome()
        {
            // The container has a single look, so the image cache holds one slot, index 0.
            this.images = new BitmapSource[1];
        }

        protected static void UpdateThemeHandle()
        {
            // Forwards to the shared implementation, which closes and reopens the static handle
            // used by every list view chrome.
            NativeListViewChromeBase.UpdateThemeHandle();
        }

        /// <summary>
        /// Use <see cref="DrawBackground"/> to draw a static image.
        /// </summary>
        protected override void DrawBackgroundAnimated(DrawingContext dc, ref Rect bounds)
        {
            DrawBackground(dc, ref bounds);
        }

        /// <summary>
        /// Places the child in the content area, then rebuilds the cached bitmap only when the
        /// arranged size differs from the last one. The first size change builds it at once so the
        /// first render has an image. Later changes only restart updatetimer instead of redrawing
        /// on every layout pass.
        /// </summary>
        protected override Size ArrangeOverride(Size finalSize)
        {
            var child = this.Child;
            if (child != null)
            {
                Rect contentRect = GetContentRect(finalSize);
                child.Arrange(contentRect);
            }

            if (!finalSize.Equals(oldSize))
            {
                currentbounds = finalSize;
                oldSize = finalSize;
                //invalidate cached bitmaps
                if (firstrender)
                {
                    UpdateBitmaps();
                    firstrender = false;
                }
                else
                {
                    updatetimer.Stop();
                    updatetimer.Start(); 
                }
            }

            return finalSize;
        }

        /// <summary>
        /// Measures the child inside the content area, then reports the child's desired size grown
        /// by the border from GetBackgroundRect. For example, with a fallback border of 4, 100 by
        /// 50 available leaves 92 by 42 for the child, and a child wanting 80 by 20 makes this
        /// return 88 by 28.
        /// </summary>
        protected override Size MeasureOverride(Size availableSize)
        {
            var child = Child;
            if (child != null)
            {
                Rect contentRect = GetContentRect(availableSize);
                child.Measure(new Size(contentRect.Width, contentRect.Height));

                Size childSize = child.DesiredSize;
                Rect bgRect = GetBackgroundRect(childSize);
                Size backgroundSize = new Size(bgRect.Width, bgRect.Height);

                childSize.Width = backgroundSize.Width;
                childSize.Height = backgroundSize.Height;
                return childSize;
            }
            else
            {
                // Without a child the desired size is capped at 4 by 4, a size at which
                // DrawBackground paints nothing.
                return new Size(Math.Min(4, availableSize.Width), Math.Min(4, availableSize.Height));
            }
        }

        protected Rect GetBackgroundRect(Size contentSize)
        {
            return GetBackgroundRect(new Rect(0, 0, contentSize.Width, contentSize.Height));
        }

        /// <summary>
        /// Inverse of GetContentRect: asks the theme how large the background must be to hold the
        /// content. Coordinates are multiplied by DPIratio and rounded to device pixels before the
        /// call, then divided back afterwards. At a DPIratio of 1.5, a content rect of 100 by 20
        /// goes to the theme as 150 by 30.
        /// </summary>
        protected Rect GetBackgroundRect(Rect contentRect)
        {
            if (hTheme != IntPtr.Zero)
            {
                NativeChromeBase.RECT rcContent = new NativeChromeBase.RECT
                {
                    _Left = (int)Math.Round(contentRect.Left * DPIratio),
                    _Top = (int)Math.Round(contentRect.Top * DPIratio),
                    _Right = (int)Math.Round(contentRect.Right * DPIratio),
                    _Bottom = (int)Math.Round(contentRect.Bottom * DPIratio)
                };

                NativeChromeBase.RECT rcBackground;
                // Part 2 (LVP_LISTGROUP) in state 0, the same part UpdateBitmaps paints.
                NativeChromeBase.GetThemeBackgroundExtent(hTheme,
                  hdc,
                  2,
                  0,
                  ref rcContent,
                  out rcBackground);

                return new Rect(new Point(Math.Round(rcBackground._Left / DPIratio), Math.Round(rcBackground._Top / DPIratio)),
                new Point(Math.Round(rcBackground._Right / DPIratio), Math.Round(rcBackground._Bottom / DPIratio)));
            }
            else
            {
                // Without a theme handle, the system's thick window border is added on every side.
                double width = SystemParameters.ThickVerticalBorderWidth;
                double height = SystemParameters.ThickHorizontalBorderHeight;

                return new Rect(new Point(contentRect.Left - width, contentRect.Top - height),
                        new Point(contentRect.Right + width, contentRect.Bottom + height));
            }
        }

        protected Rect GetContentRect(Size boundingSize)
        {
            return GetContentRect(new Rect(0, 0, boundingSize.Width, boundingSize.Height));
        }

        /// <summary>
        /// Shrinks the outer box to the area the theme leaves for content. A finite width of 100.4
        /// rounds to 100 and, at a DPIratio of 1.25, becomes a right edge of 125 pixels. The
        /// returned edges are divided by DPIratio and rounded back to device-independent units.
        /// </summary>
        protected Rect GetContentRect(Rect boundingRect)
        {
            if (hTheme != IntPtr.Zero)
            {
                int wDPI;
                // An infinite measure size cannot be rounded to an int, so it is clamped to
                // int.MaxValue before scaling, and again after it.
                if (double.IsInfinity(boundingRect.Width))
                    wDPI = int.MaxValue;
                else
                    wDPI = (int)Math.Round(boundingRect.Width);

                int hDPI;
                if (double.IsInfinity(boundingRect.Height))
                    hDPI = int.MaxValue;
                else
                    hDPI = (int)Math.Round(boundingRect.Height);

                NativeChromeBase.RECT rcBounds = new NativeChromeBase.RECT
                {
                    _Left = 0,
                    _Top = 0,
                    _Right = (int)Math.Min(Math.Ceiling(wDPI * DPIratio), int.MaxValue),
                    _Bottom = (int)Math.Min(Math.Ceiling(hDPI * DPIratio), int.MaxValue)
                };

                NativeChromeBase.RECT rcContent;
                // Part 2, state 0, matching GetBackgroundRect so measure and arrange agree on the
                // border size.
                NativeChromeBase.GetThemeBackgroundContentRect(hTheme,
                  IntPtr.Zero,
                  2,
                  0,
                  ref rcBounds,
                  out rcContent);

                return new Rect(new Point(Math.Round(rcContent._Left / DPIratio), Math.Round(rcContent._Top / DPIratio)),
                        new Point(Math.Round(rcContent._Right / DPIratio), Math.Round(rcContent._Bottom / DPIratio)));
            }
            else
            {
                // The fallback mirrors GetBackgroundRect: the thick border is removed from each
                // side.
                double width = SystemParameters.ThickVerticalBorderWidth;
                double height = SystemParameters.ThickHorizontalBorderHeight;

                return new Rect(new Point(boundingRect.Left + width, boundingRect.Top + height),
                        new Point(boundingRect.Right - width, boundingRect.Bottom - height));
            }
        }

        /// <summary>
        /// Stretches the single cached image across the bounds. A box of 4 pixels or less in either
        /// direction is left unpainted.
        /// </summary>
        protected override void DrawBackground(DrawingContext dc, ref Rect bounds)
        {
            if ((bounds.Width > 4) && (bounds.Height > 4))
            {
                dc.DrawImage(images[0], bounds);
            }
        }

        protected override void UpdateBitmaps()
        {
            // Works in device pixels. For 200 by 30 units at a DPIratio of 1.25, the bitmap is 250
            // by 38 pixels (37.5 rounds to the even 38), so the stride is 1000 bytes and each
            // section holds 38000 bytes.
            int wDPI = (int)Math.Round(currentbounds.Width * DPIratio);
            int hDPI = (int)Math.Round(currentbounds.Height * DPIratio);

            //case if still not initialised
            if ((wDPI <= 0) || (hDPI <= 0))
            {
                return;
            }

            PixelFormat pf = hTheme == IntPtr.Zero ? PixelFormats.Bgr32 : PixelFormats.Bgr32;
            int bitsPerPixel = pf.BitsPerPixel;
            int bytesPerPixel = bitsPerPixel / 8;
            // With four bytes per pixel, every row is already a multiple of four bytes, so rows
            // need no padding.
            int stride = wDPI * bytesPerPixel; //4-byte aligned stride

            uint sizeInBytes = (uint)(stride * hDPI);

            // A handle value of -1 makes CreateFileMapping back the section with the paging file
            // rather than a disk file.
            int NullFile = -1;
            NativeChromeBase.BITMAPV5HEADER bi = new NativeChromeBase.BITMAPV5HEADER();
            bi.bV5Size = (uint)Marshal.SizeOf(bi);
            bi.bV5Width = wDPI;
            // A negative height makes the DIB top-down, so the first row in memory is the top of
            // the image, the row order the BitmapSource reads.
            bi.bV5Height = -hDPI;
            bi.bV5Planes = 1;
            bi.bV5BitCount = 32;
            bi.bV5AlphaMask = 0xFF000000;
            bi.bV5RedMask = 0x00FF0000;
            bi.bV5GreenMask = 0x0000FF00;
            bi.bV5BlueMask = 0x000000FF;
            NativeChromeBase.RECT rc = new NativeChromeBase.RECT { _Bottom = hDPI, _Left = 0, _Right = wDPI, _Top = 0 };

            //cleanup
            //leak reduction
            if (this.hbitmaps != null)
            {
                // Handles from the previous build are released before the arrays are replaced.
                // Each release is skipped when its array or handle was never created.
                NativeChromeBase.DeleteObject(this.hbitmaps[0]);
            }
            //leak reduction
            if (this.memsections != null)
            {
                NativeChromeBase.CloseHandle(this.memsections[0]);
            }
            //memleak reduction
            if (transitionMemsection != IntPtr.Zero)
            {
                NativeChromeBase.CloseHandle(transitionMemsection);
            }
            //memleak reduction
            if (transitionHbitmap != IntPtr.Zero)
            {
                NativeChromeBase.DeleteObject(transitionHbitmap);
            }

            // Both arrays are sized from images, so here they hold one handle each.
            this.hbitmaps = new IntPtr[this.images.Length];
            this.memsections = new IntPtr[this.images.Length];

            // A transition section and DIB of the same size are also created and exposed through
            // transitionBitmap.
            transitionMemsection = NativeChromeBase.CreateFileMapping(new IntPtr(NullFile),
                                                    IntPtr.Zero,
                                                    NativeChromeBase.FileMapProtection.PageReadWrite,
                                                    0,
                                                    sizeInBytes,
                                                    null);
            IntPtr transitionBits;
            transitionHbitmap = NativeChromeBase.CreateDIBSection(hdc, ref bi, 0, out transitionBits, transitionMemsection, 0);
            transitionBitmap = Imaging.CreateBitmapSourceFromMemorySection(transitionMemsection, rc.Width, rc.Height, pf, stride, 0) as InteropBitmap;

            // The DIB created on this section shares its memory, so drawing into the DIB fills the
            // pixels the BitmapSource later reads.
            memsections[0] = NativeChromeBase.CreateFileMapping(new IntPtr(NullFile),
                IntPtr.Zero,
                NativeChromeBase.FileMapProtection.PageReadWrite,
                0,
                sizeInBytes,
                null);
            hbitmaps[0] = NativeChromeBase.CreateDIBSection(hdc, ref bi, 0, out transitionBits, memsections[0], 0);
            // Selecting the DIB into the memory DC mdc routes the following drawing into it. The
            // previous object is kept so it can be put back.
            IntPtr oldBitmap = NativeChromeBase.SelectObject(mdc, hbitmaps[0]);

            if (hTheme != IntPtr.Zero)
            {
                // The theme path paints the list group part across the full bitmap, with rc as
                // both the draw rect and the clip rect.
                NativeChromeBase.DrawThemeBackground(hTheme, mdc, (int)LISTVIEWPARTS.LVP_LISTGROUP, 0, ref rc, ref rc);
            }
            else
            {
                // In the classic path, DrawEdge paints a sunken two-line edge and, because of
                // BF_ADJUST, shrinks rcCopy to the interior. The window-colour fill that follows
                // therefore leaves the edge intact, while rc keeps the full bitmap size.
                IntPtr hbr = NativeChromeBase.GetSysColorBrush((int)NativeMethods.COLOR.WINDOW);
                NativeChromeBase.RECT rcCopy = rc.Clone();
                NativeChromeBase.DrawEdge(mdc, ref rcCopy, (uint)NativeMethods.EDGEBITS.BDR_SUNKENOUTER | (uint)NativeMethods.EDGEBITS.BDR_SUNKENINNER, (uint)NativeMethods.EDGEBITS.BF_RECT | (uint)NativeMethods.EDGEBITS.BF_ADJUST);                
                NativeChromeBase.FillRect(mdc, ref rcCopy, hbr);
            }

            // The earlier bitmap goes back into mdc, so this one is free to be deleted on the next
            // rebuild.
            NativeChromeBase.SelectObject(mdc, oldBitmap);

            // The image is wrapped only after mdc has let go of the DIB. It replaces index 0 for
            // the next DrawBackground.
            var bmpSrc = Imaging.CreateBitmapSourceFromMemorySection(memsections[0], rc.Width, rc.Height, pf, stride, 0);
            images[0] = bmpSrc;
        }
    }
}
