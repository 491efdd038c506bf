/*
 * Paints a list view item's background from the explorer list view theme, caching one bitmap per
 * item state so hover, selection and focus changes only pick a different image. UpdateBitmaps
 * renders every LISTITEMSTATES value into its own DIB section and BitmapSource, indexed by the
 * state's numeric value. DrawBackground maps RenderEnabled, RenderSelected, RenderMouseOver and
 * RenderFocused to one state, sets Foreground to a matching text brush, and draws that state's
 * image. When the explorer class did not open, selected states are filled with the highlight
 * colour and the other states draw nothing. Layout follows the same pattern as
 * NativeListViewChrome.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Media.Animation;
using System.Windows.Interop;

namespace PNGToMultiDPITIFF
{
    /// <summary>
    /// Draws a ListView item background using the native list view theme, one cached image per item state.
    /// </summary>
    public class NativeListViewItemChrome : NativeListViewChromeBase
    {
        /// <summary>
        /// Values 1 to 6 are the theme's item state ids. UpdateBitmaps passes them straight to
        /// DrawThemeBackground and uses them as image indexes, so the numbering must stay
        /// contiguous from 1.
        /// </summary>
        enum LISTITEMSTATES
        {
            LISS_NORMAL = 1,
            LISS_HOT,
            LISS_SELECTED,
            LISS_DISABLED,
            LISS_SELECTEDNOTFOCUS,
            LISS_HOTSELECTED
        }

        /// <summary>
        /// Only LVP_LISTITEM is used here, and the layout helpers pass its value 1 as a literal.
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

        static NativeListViewItemChrome()
        {
            // Registers the default style key and opens the shared theme handle. UpdateThemeHandle
            // is also handed to RunOnVisualStyleChange, so a style change reopens the handle.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(NativeListViewItemChrome), new FrameworkPropertyMetadata(typeof(NativeListViewItemChrome)));
            UpdateThemeHandle();
            RunOnVisualStyleChange(UpdateThemeHandle);
        }

        public NativeListViewItemChrome()
        {
            // Six states plus one gives seven slots. Index 0 is never filled, so images[n] lines
            // up with LISTITEMSTATES value n.
            this.images = new BitmapSource[Enum.GetValues(typeof(LISTITEMSTATES)).Length + 1];
        }

        protected static void UpdateThemeHandle()
        {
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
        /// Background is taken over from Control and marks rendering as affected when set.
        /// DrawBackground does not read it.
        /// </summary>
        public static readonly DependencyProperty BackgroundProperty =
            Control.BackgroundProperty.AddOwner(typeof(NativeListViewItemChrome),
                    new FrameworkPropertyMetadata((Brush)null, FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// Each Render* property defaults to false. Its change callback only calls
        /// InvalidateVisual, so OnRender picks a new cached image without the item being measured
        /// again.
        /// </summary>
        public static readonly DependencyProperty RenderSelectedProperty =
            DependencyProperty.Register("RenderSelected",
                    typeof(bool), typeof(NativeListViewItemChrome),
                    new FrameworkPropertyMetadata(false, OnRenderSelectedChanged));

        private static void OnRenderSelectedChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            var lvic = (NativeListViewItemChrome)o;
            //throw away children measure and arrange since their state did not change
            lvic.InvalidateVisual();
        }

        public bool RenderMouseOver
        {
            get { return (bool)GetValue(NativeListViewItemChrome.RenderMouseOverProperty); }
            set { SetValue(NativeListViewItemChrome.RenderMouseOverProperty, value); }
        }

        public bool RenderSelected
        {
            get { return (bool)GetValue(NativeListViewItemChrome.RenderSelectedProperty); }
            set { SetValue(NativeListViewItemChrome.RenderSelectedProperty, value); }
        }

        public static readonly DependencyProperty RenderMouseOverProperty =
            DependencyProperty.Register("RenderMouseOver",
                    typeof(bool), typeof(NativeListViewItemChrome),
                    new FrameworkPropertyMetadata(false, OnRenderMouseOverChanged));

        private static void OnRenderMouseOverChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            var lvic = (NativeListViewItemChrome)o;
            //throw away children measure and arrange since their state did not change
            lvic.InvalidateVisual();
        }

        /// <summary>
        /// Only tells LISS_SELECTED apart from LISS_SELECTEDNOTFOCUS. It has no effect when the
        /// item is unselected or the mouse is over it.
        /// </summary>
        public static readonly DependencyProperty RenderFocusedProperty =
            DependencyProperty.Register("RenderFocused",
                    typeof(bool), typeof(NativeListViewItemChrome),
                    new FrameworkPropertyMetadata(false, OnRenderFocusedChanged));

        private static void OnRenderFocusedChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            var lvic = (NativeListViewItemChrome)o;
            //throw away children measure and arrange since their state did not change
            lvic.InvalidateVisual();
        }

        public bool RenderFocused
        {
            get { return (bool)GetValue(NativeListViewItemChrome.RenderFocusedProperty); }
            set { SetValue(NativeListViewItemChrome.RenderFocusedProperty, value); }
        }

        /// <summary>
        /// Because the default is false, an item renders as LISS_DISABLED until this is set to
        /// true.
        /// </summary>
        public static readonly DependencyProperty RenderEnabledProperty =
            DependencyProperty.Register("RenderEnabled",
                    typeof(bool), typeof(NativeListViewItemChrome),
                    new FrameworkPropertyMetadata(false, OnRenderEnabledChanged));

        private static void OnRenderEnabledChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            var lvic = (NativeListViewItemChrome)o;
            //throw away children measure and arrange since their state did not change
            lvic.InvalidateVisual();
        }

        public bool RenderEnabled
        {
            get { return (bool)GetValue(NativeListViewItemChrome.RenderEnabledProperty); }
            set { SetValue(NativeListViewItemChrome.RenderEnabledProperty, value); }
        }

        /// <summary>
        /// DrawBackground overwrites this with a brush suited to the chosen state. Until then it
        /// holds the transparent default.
        /// </summary>
        public static readonly DependencyProperty ForegroundProperty =
            DependencyProperty.Register("Foreground", typeof(Brush), typeof(NativeListViewItemChrome),
            new FrameworkPropertyMetadata(new SolidColorBrush(Colors.Transparent), new PropertyChangedCallback(OnForegroundChanged)));

        static void OnForegroundChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            var lvic = (NativeListViewItemChrome)o;
            //throw away children measure and arrange since their state did not change
            lvic.InvalidateVisual();
        }

        public Brush Foreground
        {
            get
            {
                return (Brush)GetValue(ForegroundProperty);
            }
            set { SetValue(ForegroundProperty, value); }
        }

        /// <summary>
        /// Same layout as the container chrome: the child goes in the content area, the first size
        /// change builds all state bitmaps at once, and later changes restart updatetimer.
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
        /// The desired size is the child's size grown by the item border. With no child it is at
        /// most 4 by 4, which DrawBackground leaves blank.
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
                return new Size(Math.Min(4, availableSize.Width), Math.Min(4, availableSize.Height));
            }
        }

        protected Rect GetBackgroundRect(Size contentSize)
        {
            return GetBackgroundRect(new Rect(0, 0, contentSize.Width, contentSize.Height));
        }

        protected Rect GetBackgroundRect(Rect contentRect)
        {
            // The theme is used only when the explorer class opened. With the plain list view
            // class, or with no handle, the classic thick-border sizes apply, matching the classic
            // drawing in UpdateBitmaps.
            if (hTheme != IntPtr.Zero && IsExplorerThemeAvailable)
            {
                NativeChromeBase.RECT rcContent = new NativeChromeBase.RECT
                {
                    _Left = (int)Math.Round(contentRect.Left * DPIratio),
                    _Top = (int)Math.Round(contentRect.Top * DPIratio),
                    _Right = (int)Math.Round(contentRect.Right * DPIratio),
                    _Bottom = (int)Math.Round(contentRect.Bottom * DPIratio)
                };
                NativeChromeBase.RECT rcBackground;
                // Part 1 (LVP_LISTITEM) in state 1 (LISS_NORMAL), so every state gets the normal
                // state's margin.
                NativeChromeBase.GetThemeBackgroundExtent(hTheme,
                  hdc,
                  1,
                  1,
                  ref rcContent,
                  out rcBackground);

                return new Rect(new Point(Math.Round(rcBackground._Left / DPIratio), Math.Round(rcBackground._Top / DPIratio)),
                new Point(Math.Round(rcBackground._Right / DPIratio), Math.Round(rcBackground._Bottom / DPIratio)));
            }
            else
            {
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
        /// Scales to device pixels as GetBackgroundRect does, with infinite measure sizes clamped
        /// to int.MaxValue. At a DPIratio of 1.5, a 300-unit-wide item is passed as 450 pixels, and
        /// the returned edges are divided by 1.5 again.
        /// </summary>
        protected Rect GetContentRect(Rect boundingRect)
        {
            if (hTheme != IntPtr.Zero && IsExplorerThemeAvailable)
            {
                int wDPI;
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
                NativeChromeBase.GetThemeBackgroundContentRect(hTheme,
                  IntPtr.Zero,
                  1,
                  1,
                  ref rcBounds,
                  out rcContent);

                return new Rect(new Point(Math.Round(rcContent._Left / DPIratio), Math.Round(rcContent._Top / DPIratio)),
                        new Point(Math.Round(rcContent._Right / DPIratio), Math.Round(rcContent._Bottom / DPIratio)));
            }
            else
            {
                // Removes the classic border from each side: a border of 4 turns 300 by 24 into
                // 292 by 16.
                double width = SystemParameters.ThickVerticalBorderWidth;
                double height = SystemParameters.ThickHorizontalBorderHeight;

                return new Rect(new Point(boundingRect.Left + width, boundingRect.Top + height),
                        new Point(boundingRect.Right - width, boundingRect.Bottom - height));
            }
        }

        /// <summary>
        /// Picks one state from the four flags, tested in order. Disabled wins over everything,
        /// then selected with hover, then selected with or without focus, then hover alone;
        /// anything else is normal. For example, enabled, selected, not hovered and not focused
        /// gives LISS_SELECTEDNOTFOCUS, value 5, so images[5] is drawn.
        /// </summary>
        protected override void DrawBackground(DrawingContext dc, ref Rect bounds)
        {
            if ((bounds.Width > 4) && (bounds.Height > 4))
            {
                LISTITEMSTATES istate = LISTITEMSTATES.LISS_NORMAL;
                if (RenderEnabled == false)
                    istate = LISTITEMSTATES.LISS_DISABLED;
                else if ((RenderSelected == true) && (RenderMouseOver == true))
                    istate = LISTITEMSTATES.LISS_HOTSELECTED;
                else if ((RenderSelected == true) && (RenderMouseOver == false) && (RenderFocused == true))
                    istate = LISTITEMSTATES.LISS_SELECTED;
                else if ((RenderSelected == true) && (RenderMouseOver == false) && (RenderFocused == false))
                    istate = LISTITEMSTATES.LISS_SELECTEDNOTFOCUS;
                else if ((RenderSelected == false) && (RenderMouseOver == true))
                    istate = LISTITEMSTATES.LISS_HOT;

                // Classic drawing fills selected states with the highlight colour, so they get
                // HighlightTextBrush, while normal, disabled and hot keep ControlTextBrush.
                if (hTheme == IntPtr.Zero || IsExplorerThemeAvailable == false)
                {
                    switch (istate)
                    {
                        case LISTITEMSTATES.LISS_NORMAL:
                        case LISTITEMSTATES.LISS_DISABLED:
                        case LISTITEMSTATES.LISS_HOT:
                            this.Foreground = SystemColors.ControlTextBrush;
                            break;
                        default:
                            this.Foreground = SystemColors.HighlightTextBrush;
                            break;
                    }
                }
                else
                {
                    // With the explorer theme, the text brush varies by state only when
                    // IsWindows8HighContrast returns true. Otherwise every state uses
                    // ControlTextBrush.
                    if (NativeChromeBase.IsWindows8HighContrast())
                    {
                        switch (istate)
                        {
                            case LISTITEMSTATES.LISS_NORMAL:
                            case LISTITEMSTATES.LISS_DISABLED:
                            case LISTITEMSTATES.LISS_HOT:
                                this.Foreground = SystemColors.ControlTextBrush;
                                break;
                            default:
                                this.Foreground = SystemColors.HighlightTextBrush;
                                break;
                        }
                    }
                    else
                    {
                        this.Foreground = SystemColors.ControlTextBrush;
                    }
                }
                
                //if theme is not initialised or there is no explorer theme, the unselected states draw nothing
                if (hTheme == IntPtr.Zero || IsExplorerThemeAvailable == false)
                {
                    // UpdateBitmaps leaves these three states unpainted in this mode. Returning
                    // means nothing is drawn, and whatever lies behind the item shows through.
                    switch (istate)
                    {
                        case LISTITEMSTATES.LISS_NORMAL:
                        case LISTITEMSTATES.LISS_DISABLED:
                        case LISTITEMSTATES.LISS_HOT:
                            return;
                    }
                }

                // The cast gives the array index directly, because slot n holds state n.
                dc.DrawImage(images[(int)istate], bounds);
            }
        }

        /// <summary>
        /// Create the bitmap to be drawn in the background.
        /// </summary>
        protected override void UpdateBitmaps()
        {
            // Sizes every state bitmap to the arranged size in device pixels. At a DPIratio of 2,
            // 120 by 22 units give 240 by 44 pixels and a stride of 960 bytes. Each section is
            // then 42240 bytes, with seven sections in all counting the transition one.
            int wDPI = (int)Math.Round(currentbounds.Width * DPIratio);
            int hDPI = (int)Math.Round(currentbounds.Height * DPIratio);

            // Pbgra32 treats the fourth byte as premultiplied alpha for theme drawing. Bgr32
            // ignores that byte, so the classic highlight fill shows opaque.
            PixelFormat pf = hTheme == IntPtr.Zero || IsExplorerThemeAvailable == false ? PixelFormats.Bgr32 : PixelFormats.Pbgra32;
            int bitsPerPixel = pf.BitsPerPixel;
            int bytesPerPixel = bitsPerPixel / 8;
            // At 32 bits per pixel, each row is a multiple of four bytes without padding.
            int stride = wDPI * bytesPerPixel; //4-byte aligned stride

            uint sizeInBytes = (uint)(stride * hDPI);

            // A value of -1 makes CreateFileMapping back the section with the paging file. The
            // negative height below makes the DIB top-down, matching the row order the
            // BitmapSource reads.
            int NullFile = -1;
            NativeChromeBase.BITMAPV5HEADER bi = new NativeChromeBase.BITMAPV5HEADER();
            bi.bV5Size = (uint)Marshal.SizeOf(bi);
            bi.bV5Width = wDPI;
            bi.bV5Height = -hDPI;
            bi.bV5Planes = 1;
            bi.bV5BitCount = 32;
            bi.bV5AlphaMask = 0xFF000000;
            bi.bV5RedMask = 0x00FF0000;
            bi.bV5GreenMask = 0x0000FF00;
            bi.bV5BlueMask = 0x000000FF;
            NativeChromeBase.RECT rc = new NativeChromeBase.RECT { _Bottom = hDPI, _Left = 0, _Right = wDPI, _Top = 0 };
            IntPtr bits;

            //cleanup
            //leak reduction
            if (this.hbitmaps != null)
            {
                // Every handle in the previous arrays is released before the arrays are replaced.
                // Each loop is skipped when its array was never created.
                for (int j = 0; j < this.hbitmaps.Length; j++)
                {
                    NativeChromeBase.DeleteObject(this.hbitmaps[j]);
                }
            }
            //leak reduction
            if (this.memsections != null)
            {
                for (int j = 0; j < this.memsections.Length; j++)
                {
                    NativeChromeBase.CloseHandle(this.memsections[j]);
                }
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

            // There is one handle per state, so index n - 1 belongs to state n. Only images keeps
            // the empty slot 0.
            this.hbitmaps = new IntPtr[this.images.Length - 1];
            this.memsections = new IntPtr[this.images.Length - 1];

            // A transition section and DIB of the same size are also created and exposed through
            // transitionBitmap.
            transitionMemsection = NativeChromeBase.CreateFileMapping(new IntPtr(NullFile),
                                                    IntPtr.Zero,
                                                    NativeChromeBase.FileMapProtection.PageReadWrite,
                                                    0,
                                                    sizeInBytes,
                                                    null);
            transitionHbitmap = NativeChromeBase.CreateDIBSection(hdc, ref bi, 0, out bits, transitionMemsection, 0);
            transitionBitmap = Imaging.CreateBitmapSourceFromMemorySection(transitionMemsection, rc.Width, rc.Height, pf, stride, 0) as InteropBitmap;

            // For each state n from 1 to 6, a new section backs a DIB that is selected into mdc,
            // painted, then deselected. For n = 3 (LISS_SELECTED), the pixels land in
            // memsections[2].
            for (int n = 1; n < this.images.Length; n++)
            {
                var iState = n;
                memsections[n - 1] = NativeChromeBase.CreateFileMapping(new IntPtr(NullFile),
                    IntPtr.Zero,
                    NativeChromeBase.FileMapProtection.PageReadWrite,
                    0,
                    sizeInBytes,
                    null);
                hbitmaps[n - 1] = NativeChromeBase.CreateDIBSection(hdc, ref bi, 0, out bits, memsections[n - 1], 0);
                IntPtr oldBitmap = NativeChromeBase.SelectObject(mdc, hbitmaps[n - 1]);

                if (hTheme != IntPtr.Zero && IsExplorerThemeAvailable)
                {
                    // The explorer theme draws the item part in state n across the whole bitmap,
                    // with rc as both the draw rect and the clip rect.
                    NativeChromeBase.DrawThemeBackground(hTheme, mdc, (int)LISTVIEWPARTS.LVP_LISTITEM, iState, ref rc, ref rc);
                }
                else
                {
                    IntPtr hbr;
                    NativeChromeBase.RECT rcCopy = rc.Clone();
                    // In classic drawing, normal, disabled and hot stay unpainted, and the three
                    // selected states are filled with the system highlight colour.
                    switch (iState)
                    {
                        case (int)LISTITEMSTATES.LISS_NORMAL:
                        case (int)LISTITEMSTATES.LISS_DISABLED:
                        case (int)LISTITEMSTATES.LISS_HOT:
                            //do nothing -> transparent
                            break;
                        case (int)LISTITEMSTATES.LISS_SELECTED:
                        case (int)LISTITEMSTATES.LISS_SELECTEDNOTFOCUS:
                        case (int)LISTITEMSTATES.LISS_HOTSELECTED:
                            hbr = NativeChromeBase.GetSysColorBrush((int)NativeMethods.COLOR.HIGHLIGHT);
                            NativeChromeBase.FillRect(mdc, ref rcCopy, hbr);
                            break;
                    }
                }

                // Restoring the previous object releases this DIB from mdc before the next state
                // selects its own.
                NativeChromeBase.SelectObject(mdc, oldBitmap);
            }

            // BitmapSources are created only after all drawing is done. Each one wraps its state's
            // section and is stored at images[n].
            for (int n = 1; n < this.images.Length; n++)
            {
                var bmpSrc = Imaging.CreateBitmapSourceFromMemorySection(memsections[n - 1], rc.Width, rc.Height, pf, stride, 0);
                images[n] = bmpSrc;
            }
        }
    }
}
