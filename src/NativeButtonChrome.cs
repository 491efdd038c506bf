/*
 * Draws a push-button background from pre-rendered images, one per push-button state, using the
 * visual-styles theme when a theme handle is present and classic frame drawing otherwise. It also
 * cross-fades between states. UpdateBitmaps renders the images into shared memory sections on the
 * first arrange. DrawBackground then picks one image for static drawing, while
 * DrawBackgroundAnimated blends the oldState and currentState images according to elapsed time.
 * The change handlers for RenderDefaulted, RenderMouseOver, RenderPressed and RenderEnabled set
 * those two states, look up a duration in a static table, and restart a 30 Hz timer and a
 * stopwatch that drive the redraws. When a fade toward a default button's look ends, the timer
 * tick calls DoDefaultedAnimation, which keeps the button pulsing.
 */
namespace PNGToMultiDPITIFF
{
    using System;
    using System.Windows;
    using System.Windows.Media;
    using System.Windows.Media.Imaging;
    using System.Windows.Threading;
    using System.Windows.Controls;
    using System.Windows.Media.Animation;
    using System.Windows.Interop;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Per-instance fade state lives in fields, while the theme durations live in a static table
    /// shared by every instance and rebuilt when the visual style changes.
    /// </summary>
    public class NativeButtonChrome : NativeButtonChromeBase
    {
        /// <summary>
        /// Whichever of oldState or currentState dominated the last blended frame (alpha below 128
        /// means oldState). Every change handler starts its new fade from here, so an interrupted
        /// fade continues from what is on screen rather than from its target.
        /// </summary>
        private PUSHBUTTONSTATES closestState;
        /// <summary>
        /// Start image of the current fade. When it equals currentState, DrawBackgroundAnimated
        /// draws a cached image directly instead of blending.
        /// </summary>
        private PUSHBUTTONSTATES oldState;
        /// <summary>
        /// Target image of the current fade. It also chooses the foreground brush while a fade
        /// runs.
        /// </summary>
        private PUSHBUTTONSTATES currentState;
        /// <summary>
        /// Tells the timer tick to call DoDefaultedAnimation once the running fade ends. Handlers
        /// that fade a default button toward its defaulted or hot look set it; the other handlers
        /// clear it.
        /// </summary>
        private bool dodefaultedanimation;

        /// <summary>
        /// Fade times in milliseconds, indexed [from, to] by PUSHBUTTONSTATES values, so the table
        /// is 7 by 7 and row and column 0 stay empty. Every entry is 0 when there is no theme
        /// handle or IsVistaPlus is false, and the diagonal is always 0.
        /// </summary>
        protected static uint[,] transitionDurations;
        /// <summary>
        /// Theme part id for the push button, passed to every theme call in this class.
        /// </summary>
        protected const int BP_PUSHBUTTON = 1;

        /// <summary>
        /// Registers the render flags with change callbacks that start fades, makes Background
        /// redraw on change, and gives Foreground a transparent default. UpdateThemeHandle runs
        /// once here so the duration table exists before any instance handles a change, and it is
        /// registered to run again on each visual-style change.
        /// </summary>
        static NativeButtonChrome()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(NativeButtonChrome), new FrameworkPropertyMetadata(typeof(NativeButtonChrome)));
            BackgroundProperty = Control.BackgroundProperty.AddOwner(typeof(NativeButtonChrome), new FrameworkPropertyMetadata((Brush)null, FrameworkPropertyMetadataOptions.AffectsRender));
            RenderDefaultedProperty = DependencyProperty.Register("RenderDefaulted", typeof(bool), typeof(NativeButtonChrome), new FrameworkPropertyMetadata(false, OnRenderDefaultedChanged));
            RenderMouseOverProperty = DependencyProperty.Register("RenderMouseOver", typeof(bool), typeof(NativeButtonChrome), new FrameworkPropertyMetadata(false, OnRenderMouseOverChanged));
            RenderPressedProperty = DependencyProperty.Register("RenderPressed", typeof(bool), typeof(NativeButtonChrome), new FrameworkPropertyMetadata(false, OnRenderPressedChanged));
            RenderEnabledProperty = DependencyProperty.Register("RenderEnabled", typeof(bool), typeof(NativeButtonChrome), new FrameworkPropertyMetadata(false, OnRenderEnabledChanged));
            // IsEnabled is overridden to redraw on change. DrawBackground reads IsEnabled, while
            // the fade handlers follow RenderEnabled instead.
            IsEnabledProperty.OverrideMetadata(typeof(NativeButtonChrome), new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.AffectsRender));
            ForegroundProperty = DependencyProperty.Register("Foreground", typeof(Brush), typeof(NativeButtonChrome), new FrameworkPropertyMetadata(new SolidColorBrush(Colors.Transparent), OnForegroundChanged));
            AnimatedProperty = DependencyProperty.Register("Animated", typeof(AnimationSettings), typeof(NativeButtonChrome), new UIPropertyMetadata(AnimationSettings.Default));
            UpdateThemeHandle();
            RunOnVisualStyleChange(UpdateThemeHandle);
        }

        private static void OnTransitionStateChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            NativeButtonChrome raw = o as NativeButtonChrome;

            if (raw != null)
            {
                raw.InvalidateVisual();
            }
        }

        /// <summary>
        /// Picks the starting image from the render flags, with disabled taking priority over hot,
        /// and hot over defaulted; pressed is not considered. All three state fields start equal,
        /// so the first draw uses a cached image with no fade.
        /// </summary>
        public NativeButtonChrome()
        {
            PUSHBUTTONSTATES state = PUSHBUTTONSTATES.PBS_NORMAL;

            if (!this.RenderEnabled)
            {
                state = PUSHBUTTONSTATES.PBS_DISABLED;
            }
            else if (this.RenderMouseOver)
            {
                state = PUSHBUTTONSTATES.PBS_HOT;
            }
            else if (this.RenderDefaulted)
            {
                state = PUSHBUTTONSTATES.PBS_DEFAULTED;
            }

            this.oldState = state;
            this.currentState = state;
            this.closestState = state;
            // One slot per enum value plus slot 0, which is never filled, so images can be indexed
            // directly by state value (1 to 6).
            this.images = new BitmapSource[Enum.GetValues(typeof(PUSHBUTTONSTATES)).Length + 1];

            this.transitiontimer = new DispatcherTimer();

            // Each tick redraws. Once the stopwatch reaches transitiontime, the timer and
            // stopwatch stop, so the next frame is drawn at full alpha, and a pending pulse is
            // started.
            this.transitiontimer.Tick += delegate(object s, EventArgs e)
            {
                if (this.transitionstopwatch.ElapsedMilliseconds >= this.transitiontime)
                {
                    DispatcherTimer owner = s as DispatcherTimer;
                    owner.Stop();
                    this.transitionstopwatch.Stop();

                    if (this.dodefaultedanimation)
                    {
                        // Starts the next leg of the pulse, which may restart the timer stopped
                        // just above.
                        this.DoDefaultedAnimation();
                    }
                }

                this.InvalidateVisual();
            };

            // About 33.3 ms, roughly 30 frames per second.
            this.transitiontimer.Interval = TimeSpan.FromMilliseconds(1000 / 30.0);
        }

        /// <summary>
        /// Fills transitionDurations for each ordered pair of distinct states. As a start state,
        /// DEFAULTED_ANIMATING is queried as DEFAULTED. As a target, it is queried as itself only
        /// from DEFAULTED; from any other state it is queried as DEFAULTED, so entering the pulse
        /// costs the same as reaching the defaulted look. Example: NORMAL to DEFAULTED_ANIMATING
        /// stores the theme's NORMAL to DEFAULTED time.
        /// </summary>
        private static void SetTransitionDurations()
        {
            int maxtransitions = Enum.GetValues(typeof(PUSHBUTTONSTATES)).Length + 1;
            transitionDurations = new uint[maxtransitions, maxtransitions];

            if (hTheme != IntPtr.Zero && IsVistaPlus())
            {
                PUSHBUTTONSTATES start_state;
                PUSHBUTTONSTATES end_state;
                PUSHBUTTONSTATES real_end_state;
                PUSHBUTTONSTATES real_start_state;
                uint duration;

                foreach (PUSHBUTTONSTATES item in Enum.GetValues(typeof(PUSHBUTTONSTATES)))
                {
                    start_state = item;

                    foreach (PUSHBUTTONSTATES item1 in Enum.GetValues(typeof(PUSHBUTTONSTATES)))
                    {
                        if (start_state != item1)
                        {
                            end_state = item1;

                            if (item1 == PUSHBUTTONSTATES.PBS_DEFAULTED_ANIMATING && start_state != PUSHBUTTONSTATES.PBS_DEFAULTED)
                            {
                                end_state = PUSHBUTTONSTATES.PBS_DEFAULTED;
                            }

                            real_start_state = start_state;

                            if (start_state == PUSHBUTTONSTATES.PBS_DEFAULTED_ANIMATING)
                            {
                                real_start_state = PUSHBUTTONSTATES.PBS_DEFAULTED;
                            }

                            GetThemeTransitionDuration(hTheme, BP_PUSHBUTTON, (int)real_start_state, (int)end_state, TMT_TRANSITIONDURATIONS, out duration);
                            transitionDurations[(int)start_state, (int)item1] = duration;
                        }
                    }
                }

                // DEFAULTED_ANIMATING to DEFAULTED was queried above as DEFAULTED to DEFAULTED.
                // Overwriting it with the forward pulse time makes both legs of the pulse last the
                // same.
                transitionDurations[(int)PUSHBUTTONSTATES.PBS_DEFAULTED_ANIMATING, (int)PUSHBUTTONSTATES.PBS_DEFAULTED] = transitionDurations[(int)PUSHBUTTONSTATES.PBS_DEFAULTED, (int)PUSHBUTTONSTATES.PBS_DEFAULTED_ANIMATING];
            }
        }

        public static readonly DependencyProperty BackgroundProperty;

        /// <summary>
        /// Values start at 1 to match the theme's push-button state ids. They are passed straight
        /// to theme calls, used directly as indexes into images and transitionDurations, and used
        /// minus one as indexes into hbitmaps.
        /// </summary>
        private enum PUSHBUTTONSTATES : int
        {
            PBS_NORMAL = 1,
            PBS_HOT,
            PBS_PRESSED,
            PBS_DISABLED,
            PBS_DEFAULTED,
            PBS_DEFAULTED_ANIMATING,
        }

        public static readonly DependencyProperty RenderDefaultedProperty;

        public static readonly DependencyProperty RenderMouseOverProperty;

        public static readonly DependencyProperty RenderPressedProperty;

        public static readonly DependencyProperty RenderEnabledProperty;

        /// <summary>
        /// Setting any of these render flags runs its static change callback, which may start a
        /// fade.
        /// </summary>
        public bool RenderDefaulted
        {
            get
            {
                return (bool)this.GetValue(RenderDefaultedProperty);
            }

            set
            {
                this.SetValue(RenderDefaultedProperty, value);
            }
        }

        public bool RenderMouseOver
        {
            get
            {
                return (bool)this.GetValue(RenderMouseOverProperty);
            }

            set
            {
                this.SetValue(RenderMouseOverProperty, value);
            }
        }

        public bool RenderPressed
        {
            get
            {
                return (bool)this.GetValue(RenderPressedProperty);
            }

            set
            {
                this.SetValue(RenderPressedProperty, value);
            }
        }

        public bool RenderEnabled
        {
            get
            {
                return (bool)this.GetValue(RenderEnabledProperty);
            }

            set
            {
                this.SetValue(RenderEnabledProperty, value);
            }
        }

        /// <summary>
        /// Acts only while RenderEnabled is true and the button is not pressed, so a press in
        /// progress keeps its image; without Animates the change only requests a redraw. Turning
        /// the flag on fades from closestState to DEFAULTED and arms the pulse. Turning it off
        /// fades to HOT if the mouse is over the button, otherwise to NORMAL.
        /// </summary>
        private static void OnRenderDefaultedChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            NativeButtonChrome raw = (NativeButtonChrome)o;

            if (raw.RenderEnabled)
            {
                if (raw.Animates)
                {
                    if (!raw.RenderPressed)
                    {
                        if (raw.currentState == PUSHBUTTONSTATES.PBS_DEFAULTED_ANIMATING)
                        {
                            raw.currentState = PUSHBUTTONSTATES.PBS_DEFAULTED;
                        }

                        if ((bool)e.NewValue)
                        {
                            raw.oldState = raw.closestState;
                            raw.currentState = PUSHBUTTONSTATES.PBS_DEFAULTED;
                            TimeSpan ts = TimeSpan.FromMilliseconds(transitionDurations[(int)raw.oldState, (int)raw.currentState]);
                            Duration d = new Duration(ts);
                            ByteAnimation ba = new ByteAnimation(0, 255, d);
                            Timeline.SetDesiredFrameRate(ba, 30);

                            ba.Completed += delegate(object a, EventArgs b)
                            {
                                raw.DoDefaultedAnimation();
                            };

                            // Arms the pulse so the timer tick calls DoDefaultedAnimation once
                            // this fade reaches DEFAULTED.
                            raw.dodefaultedanimation = true;
                            // Stop, new duration, start and stopwatch restart form the sequence
                            // each handler uses to begin a fade. The tick compares the stopwatch
                            // with transitiontime, so both must be reset together.
                            raw.transitiontimer.Stop();
                            raw.transitiontime = (uint)transitionDurations[(int)raw.oldState, (int)raw.currentState];
                            raw.transitiontimer.Start();
                            raw.transitionstopwatch.Restart();
                        }
                        else
                        {
                            raw.oldState = raw.closestState;

                            if (!raw.RenderEnabled)
                            {
                                raw.currentState = PUSHBUTTONSTATES.PBS_DISABLED;
                            }
                            else if (raw.RenderMouseOver)
                            {
                                raw.currentState = PUSHBUTTONSTATES.PBS_HOT;
                            }
                            else
                            {
                                raw.currentState = PUSHBUTTONSTATES.PBS_NORMAL;
                            }

                            raw.dodefaultedanimation = false;
                            raw.transitiontimer.Stop();
                            raw.transitiontime = transitionDurations[(int)raw.oldState, (int)raw.currentState];
                            raw.transitiontimer.Start();
                            raw.transitionstopwatch.Restart();
                        }
                    }
                }
                else
                {
                    raw.InvalidateVisual();
                }
            }
        }

        /// <summary>
        /// Composes one fade frame into transitionHbitmap in device pixels. The target image is
        /// copied first, then the start image is blended over it with constant alpha 255 minus
        /// alpha, so alpha 0 shows only fromstate and alpha 255 only tostate. For example, at alpha
        /// 64 the start image covers with weight 191 out of 255. Both images are indexed state
        /// minus one because hbitmaps has no slot 0.
        /// </summary>
        private void GetTransitionBitmap(PUSHBUTTONSTATES fromstate, PUSHBUTTONSTATES tostate, byte alpha, Rect bounds)
        {
            int width = (int)Math.Round(bounds.Width * DPIratio);
            int height = (int)Math.Round(bounds.Height * DPIratio);

            // draw the new bitmap to the DC

            IntPtr oldBitmap = SelectObject(mdc, this.hbitmaps[(int)tostate - 1]);

            // copy the new bitmap to the transition DC

            IntPtr oldTempBitmap = SelectObject(mdcTemp, this.transitionHbitmap);

            // With constant alpha 255 and AlphaFormat 0 the per-pixel alpha is ignored, so this
            // blend is a plain copy of the target image.
            BLENDFUNCTION blend = new BLENDFUNCTION()
            {
                BlendOp = AC_SRC_OVER,
                BlendFlags = 0,
                SourceConstantAlpha = 255,
                AlphaFormat = 0
            };

            AlphaBlend(mdcTemp, 0, 0, width, height, mdc, 0, 0, width, height, blend);

            // blend the old bitmap on top

            SelectObject(mdc, this.hbitmaps[(int)fromstate - 1]);

            blend = new BLENDFUNCTION()
            {
                BlendOp = AC_SRC_OVER,
                BlendFlags = 0,
                SourceConstantAlpha = (byte)(255 - alpha),
                AlphaFormat = 0
            };

            AlphaBlend(mdcTemp, 0, 0, width, height, mdc, 0, 0, width, height, blend);

            // Selecting the earlier bitmaps back lets UpdateBitmaps delete these ones later.
            SelectObject(mdc, oldBitmap);
            SelectObject(mdcTemp, oldTempBitmap);
        }

        /// <summary>
        /// Hides the base method of the same name. It refreshes the theme handle first because
        /// SetTransitionDurations reads hTheme to decide whether to query durations at all.
        /// </summary>
        protected static void UpdateThemeHandle()
        {
            NativeButtonChromeBase.UpdateThemeHandle();
            NativeButtonChrome.SetTransitionDurations();
        }

        /// <summary>
        /// Nothing is drawn unless both sides exceed 4 layout units. With no fade running, the
        /// cached image for currentState is drawn. During a fade, alpha grows linearly with the
        /// stopwatch and closestState is updated for the change handlers. Example: with
        /// transitiontime 200 ms and 50 ms elapsed, 255 * 0.25 = 63.75 casts to 63, so closestState
        /// stays oldState. After the timer stops the stopwatch at or past transitiontime, alpha
        /// clamps to 255 and the target shows fully, still through the blend path.
        /// </summary>
        protected override void DrawBackgroundAnimated(DrawingContext dc, ref Rect bounds)
        {
            if (bounds.Width > 4 && bounds.Height > 4)
            {
                if (this.oldState == this.currentState)
                {
                    // In Windows 8 high contrast, the hot and defaulted images get the highlight
                    // text color. Otherwise only disabled gets gray text, and PRESSED and
                    // DEFAULTED_ANIMATING fall to the control text color.
                    if (IsWindows8HighContrast())
                    {
                        if (this.currentState == PUSHBUTTONSTATES.PBS_DEFAULTED || this.currentState == PUSHBUTTONSTATES.PBS_HOT)
                        {
                            this.Foreground = SystemColors.HighlightTextBrush;
                        }
                        else
                        {
                            this.Foreground = this.currentState == PUSHBUTTONSTATES.PBS_DISABLED ? SystemColors.GrayTextBrush : SystemColors.ControlTextBrush;
                        }
                    }
                    else
                    {
                        this.Foreground = this.currentState == PUSHBUTTONSTATES.PBS_DISABLED ? SystemColors.GrayTextBrush : SystemColors.ControlTextBrush;
                    }

                    // draw cached bitmap straight to the screen

                    dc.DrawImage(this.images[(int)this.currentState], bounds);
                }
                else
                {
                    byte alpha = (byte)Math.Min(255, 255 * ((double)this.transitionstopwatch.ElapsedMilliseconds / this.transitiontime));

                    // Below the halfway alpha of 128 the start image still dominates the frame.
                    if (alpha < 128)
                    {
                        this.closestState = this.oldState;
                    }
                    else
                    {
                        this.closestState = this.currentState;
                    }

                    // Foreground follows the target state, not the blend, so the text color
                    // switches at the start of a fade.
                    if (IsWindows8HighContrast())
                    {
                        if (this.currentState == PUSHBUTTONSTATES.PBS_DEFAULTED || this.currentState == PUSHBUTTONSTATES.PBS_HOT)
                        {
                            this.Foreground = SystemColors.HighlightTextBrush;
                        }
                        else
                        {
                            this.Foreground = this.currentState == PUSHBUTTONSTATES.PBS_DISABLED ? SystemColors.GrayTextBrush : SystemColors.ControlTextBrush;
                        }
                    }
                    else
                    {
                        this.Foreground = this.currentState == PUSHBUTTONSTATES.PBS_DISABLED ? SystemColors.GrayTextBrush : SystemColors.ControlTextBrush;
                    }

                    // generate the new transition bitmap

                    this.GetTransitionBitmap(this.oldState, this.currentState, alpha, bounds);
                    // GDI has just written into the memory section behind transitionBitmap.
                    // Invalidate makes WPF read that memory again; without it the previous frame
                    // would still be shown.
                    this.transitionBitmap.Invalidate();
                    dc.DrawImage(this.transitionBitmap, bounds);
                }
            }
        }

        /// <summary>
        /// Alternates a default button between DEFAULTED and DEFAULTED_ANIMATING. It does nothing
        /// when the pulse duration is 0, as when there is no theme, or when the mouse is over the
        /// button, it is pressed, or IsEnabled is false; the timer has already stopped in that
        /// case, so the pulse just ends. If the last leg went from DEFAULTED to DEFAULTED_ANIMATING
        /// it reverses; otherwise it starts that forward leg. dodefaultedanimation stays set, so
        /// each finished leg triggers the next one from the timer tick.
        /// </summary>
        protected void DoDefaultedAnimation()
        {
            if (transitionDurations[(int)PUSHBUTTONSTATES.PBS_DEFAULTED, (int)PUSHBUTTONSTATES.PBS_DEFAULTED_ANIMATING] == 0)
            {
                return;
            }

            if (this.RenderDefaulted && !this.RenderMouseOver && !this.RenderPressed && this.IsEnabled)
            {
                if (this.oldState == PUSHBUTTONSTATES.PBS_DEFAULTED && this.currentState == PUSHBUTTONSTATES.PBS_DEFAULTED_ANIMATING)
                {
                    this.oldState = PUSHBUTTONSTATES.PBS_DEFAULTED_ANIMATING;
                    this.currentState = PUSHBUTTONSTATES.PBS_DEFAULTED;
                }
                else
                {
                    this.oldState = PUSHBUTTONSTATES.PBS_DEFAULTED;
                    this.currentState = PUSHBUTTONSTATES.PBS_DEFAULTED_ANIMATING;
                }

                TimeSpan ts = TimeSpan.FromMilliseconds(transitionDurations[(int)this.oldState, (int)this.currentState]);
                Duration d = new Duration(ts);
                ByteAnimation ba = new ByteAnimation(0, 255, d);
                ba.RepeatBehavior = RepeatBehavior.Forever;
                ba.AutoReverse = true;
                Timeline.SetDesiredFrameRate(ba, 30);

                this.transitiontimer.Stop();
                this.transitiontime = (uint)transitionDurations[(int)this.oldState, (int)this.currentState];
                this.transitiontimer.Start();
                this.transitionstopwatch.Restart();
            }
        }

        /// <summary>
        /// Ignored while disabled or pressed. Entering fades to HOT and cancels any pulse. Leaving
        /// fades to DEFAULTED with the pulse armed if RenderDefaulted is set, otherwise to NORMAL.
        /// Without Animates it only requests a redraw.
        /// </summary>
        private static void OnRenderMouseOverChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            NativeButtonChrome raw = (NativeButtonChrome)o;

            if (raw.RenderEnabled)
            {
                if (raw.Animates)
                {
                    if (!raw.RenderPressed)
                    {
                        if (raw.currentState == PUSHBUTTONSTATES.PBS_DEFAULTED_ANIMATING)
                        {
                            raw.currentState = PUSHBUTTONSTATES.PBS_DEFAULTED;
                        }

                        if ((bool)e.NewValue)
                        {
                            raw.oldState = raw.closestState;
                            raw.currentState = PUSHBUTTONSTATES.PBS_HOT;
                            raw.dodefaultedanimation = false;
                            raw.transitiontimer.Stop();
                            raw.transitiontime = transitionDurations[(int)raw.oldState, (int)raw.currentState];
                            raw.transitiontimer.Start();
                            raw.transitionstopwatch.Restart();
                        }
                        else
                        {
                            if (raw.RenderDefaulted)
                            {
                                raw.oldState = raw.closestState;
                                raw.currentState = PUSHBUTTONSTATES.PBS_DEFAULTED;
                                raw.dodefaultedanimation = true;
                                raw.transitiontimer.Stop();
                                raw.transitiontime = transitionDurations[(int)raw.oldState, (int)raw.currentState];
                                raw.transitiontimer.Start();
                                raw.transitionstopwatch.Restart();
                            }
                            else
                            {
                                raw.oldState = raw.closestState;
                                raw.currentState = PUSHBUTTONSTATES.PBS_NORMAL;
                                raw.dodefaultedanimation = false;
                                raw.transitiontimer.Stop();
                                raw.transitiontime = transitionDurations[(int)raw.oldState, (int)raw.currentState];
                                raw.transitiontimer.Start();
                                raw.transitionstopwatch.Restart();
                            }
                        }
                    }
                }
                else
                {
                    raw.InvalidateVisual();
                }
            }
        }

        /// <summary>
        /// Not gated on RenderMouseOver: pressing fades to PRESSED and cancels any pulse. Releasing
        /// a default button fades to HOT with the pulse armed, so DoDefaultedAnimation runs when
        /// that fade ends and starts pulsing only if the mouse has left. Releasing any other button
        /// fades to NORMAL, even if the mouse is still over it.
        /// </summary>
        private static void OnRenderPressedChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            NativeButtonChrome raw = (NativeButtonChrome)o;

            if (raw.RenderEnabled)
            {
                if (raw.Animates)
                {
                    if (raw.currentState == PUSHBUTTONSTATES.PBS_DEFAULTED_ANIMATING)
                    {
                        raw.currentState = PUSHBUTTONSTATES.PBS_DEFAULTED;
                    }

                    if ((bool)e.NewValue)
                    {
                        raw.oldState = raw.closestState;
                        raw.currentState = PUSHBUTTONSTATES.PBS_PRESSED;
                        raw.dodefaultedanimation = false;
                        raw.transitiontimer.Stop();
                        raw.transitiontime = transitionDurations[(int)raw.oldState, (int)raw.currentState];
                        raw.transitiontimer.Start();
                        raw.transitionstopwatch.Restart();
                    }
                    else
                    {
                        if (raw.RenderDefaulted)
                        {
                            raw.oldState = raw.closestState;
                            raw.currentState = PUSHBUTTONSTATES.PBS_HOT;

                            TimeSpan ts = TimeSpan.FromMilliseconds(transitionDurations[(int)raw.oldState, (int)raw.currentState]);
                            Duration d = new Duration(ts);
                            ByteAnimation ba = new ByteAnimation(0, 255, d);
                            Timeline.SetDesiredFrameRate(ba, 30);

                            ba.Completed += delegate(object a, EventArgs b)
                            {
                                raw.DoDefaultedAnimation();
                            };

                            raw.dodefaultedanimation = true;
                            raw.transitiontimer.Stop();
                            raw.transitiontime = transitionDurations[(int)raw.oldState, (int)raw.currentState];
                            raw.transitiontimer.Start();
                            raw.transitionstopwatch.Restart();
                        }
                        else
                        {
                            raw.oldState = raw.closestState;
                            raw.currentState = PUSHBUTTONSTATES.PBS_NORMAL;
                            raw.dodefaultedanimation = false;
                            raw.transitiontimer.Stop();
                            raw.transitiontime = transitionDurations[(int)raw.oldState, (int)raw.currentState];
                            raw.transitiontimer.Start();
                            raw.transitionstopwatch.Restart();
                        }
                    }
                }
                else
                {
                    raw.InvalidateVisual();
                }
            }
        }

        /// <summary>
        /// Unlike the other handlers this one is not gated on RenderEnabled, since that is the flag
        /// changing. Disabling fades to DISABLED, and enabling fades to NORMAL regardless of hover
        /// or defaulted; both cancel any pulse.
        /// </summary>
        private static void OnRenderEnabledChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            NativeButtonChrome raw = (NativeButtonChrome)o;

            if (raw.Animates)
            {
                if (raw.currentState == PUSHBUTTONSTATES.PBS_DEFAULTED_ANIMATING)
                {
                    raw.currentState = PUSHBUTTONSTATES.PBS_DEFAULTED;
                }

                if (!(bool)e.NewValue)
                {
                    raw.oldState = raw.closestState;
                    raw.currentState = PUSHBUTTONSTATES.PBS_DISABLED;
                    raw.dodefaultedanimation = false;
                    raw.transitiontimer.Stop();
                    raw.transitiontime = transitionDurations[(int)raw.oldState, (int)raw.currentState];
                    raw.transitiontimer.Start();
                    raw.transitionstopwatch.Restart();
                }
                else
                {
                    raw.oldState = raw.closestState;
                    raw.currentState = PUSHBUTTONSTATES.PBS_NORMAL;
                    raw.dodefaultedanimation = false;
                    raw.transitiontimer.Stop();
                    raw.transitiontime = transitionDurations[(int)raw.oldState, (int)raw.currentState];
                    raw.transitiontimer.Start();
                    raw.transitionstopwatch.Restart();
                }
            }
            else
            {
                raw.InvalidateVisual();
            }
        }

        public static readonly DependencyProperty ForegroundProperty;

        /// <summary>
        /// Requests a redraw whenever the Foreground value changes.
        /// </summary>
        private static void OnForegroundChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            NativeButtonChrome raw = (NativeButtonChrome)o;
            raw.InvalidateVisual();
        }

        public Brush Foreground
        {
            get
            {
                return (Brush)this.GetValue(ForegroundProperty);
            }

            set
            {
                this.SetValue(ForegroundProperty, value);
            }
        }

        /// <summary>
        /// Arranges the child inside the theme's content area, then tracks size changes in layout
        /// units. The first size triggers UpdateBitmaps at once so the first draw has images. Later
        /// sizes are stored in currentbounds and only stop and start updatetimer; bitmaps are not
        /// rebuilt here.
        /// </summary>
        protected override Size ArrangeOverride(Size finalSize)
        {
            UIElement child = this.Child;

            if (child != null)
            {
                Rect contentrect = this.GetContentRect(finalSize);
                child.Arrange(contentrect);
            }

            if (!finalSize.Equals(this.oldSize))
            {
                this.currentbounds = finalSize;
                this.oldSize = finalSize;

                if (this.firstrender)
                {
                    this.UpdateBitmaps();
                    this.firstrender = false;
                }
                else
                {
                    this.updatetimer.Stop();
                    this.updatetimer.Start();
                }
            }

            return finalSize;
        }

        /// <summary>
        /// Measures the child inside the content area of the available size, then reports the
        /// background extent around the child's desired size, so the chrome asks for the child plus
        /// the button border. With no child it asks for at most 4 by 4, which is too small for
        /// either draw method to draw anything.
        /// </summary>
        protected override Size MeasureOverride(Size availableSize)
        {
            UIElement child = this.Child;

            if (child != null)
            {
                Rect contentrect = this.GetContentRect(availableSize);
                child.Measure(new Size(contentrect.Width, contentrect.Height));
                Size desired = child.DesiredSize;
                Rect backgroundrect = this.GetBackgroundRect(desired);
                Size backgroundsize = new Size(backgroundrect.Width, backgroundrect.Height);
                desired.Width = backgroundsize.Width;
                desired.Height = backgroundsize.Height;

                return desired;
            }
            else
            {
                return new Size(Math.Min(4, availableSize.Width), Math.Min(4, availableSize.Height));
            }
        }

        protected Rect GetBackgroundRect(Size contentSize)
        {
            return this.GetBackgroundRect(new Rect(0, 0, contentSize.Width, contentSize.Height));
        }

        /// <summary>
        /// Grows a content rectangle to the full button rectangle. With a theme, the rectangle is
        /// scaled to device pixels, passed to GetThemeBackgroundExtent for the normal state, and
        /// scaled back with rounding; with DPIratio 1.5, a right edge of 50 becomes 75 device
        /// pixels and returns as 75 / 1.5 = 50. Without a theme, it adds the thick border width and
        /// height on each side.
        /// </summary>
        protected Rect GetBackgroundRect(Rect contentRect)
        {
            Rect backgroundRect;

            if (hTheme != IntPtr.Zero)
            {
                RECT content = new RECT()
                               {
                                   _Left = (int)Math.Round(contentRect.Left * DPIratio),
                                   _Top = (int)Math.Round(contentRect.Top * DPIratio),
                                   _Right = (int)Math.Round(contentRect.Right * DPIratio),
                                   _Bottom = (int)Math.Round(contentRect.Bottom * DPIratio)
                               };

                RECT backgroundrect;
                GetThemeBackgroundExtent(hTheme, hdc, BP_PUSHBUTTON, 1, ref content, out backgroundrect);
                backgroundRect = new Rect(new Point(Math.Round(backgroundrect._Left / DPIratio), Math.Round(backgroundrect._Top / DPIratio)),
                                          new Point(Math.Round(backgroundrect._Right / DPIratio), Math.Round(backgroundrect._Bottom / DPIratio)));
            }
            else
            {
                double cx = SystemParameters.ThickVerticalBorderWidth;
                double cy = SystemParameters.ThickHorizontalBorderHeight;

                backgroundRect = new Rect(
                    new Point(contentRect.Left - cx, contentRect.Top - cy),
                    new Point(contentRect.Right + cx, contentRect.Bottom + cy));
            }

            return backgroundRect;
        }

        protected Rect GetContentRect(Size boundingSize)
        {
            return this.GetContentRect(new Rect(0, 0, boundingSize.Width, boundingSize.Height));
        }

        /// <summary>
        /// Shrinks a bounding rectangle to the area the child may use, the inverse of
        /// GetBackgroundRect. The theme path starts the device rectangle at 0, 0, so the Left and
        /// Top of boundingRect are not used there. Without a theme, the content is inset by the
        /// border sizes and, when not pressed, shifted one unit up and left, so pressing moves the
        /// content one unit down and right.
        /// </summary>
        protected Rect GetContentRect(Rect boundingRect)
        {
            Rect contentRect;

            if (hTheme != IntPtr.Zero)
            {
                int cx;
                int cy;

                // An infinite measure size cannot be rounded to an int, so it is clamped to
                // int.MaxValue first, and again after scaling, since with DPIratio above 1 the
                // product is out of int range.
                if (double.IsInfinity(boundingRect.Width))
                {
                    cx = int.MaxValue;
                }
                else
                {
                    cx = (int)Math.Round(boundingRect.Width);
                }

                if (double.IsInfinity(boundingRect.Height))
                {
                    cy = int.MaxValue;
                }
                else
                {
                    cy = (int)Math.Round(boundingRect.Height);
                }

                RECT bounds = new RECT()
                              {
                                  _Left = 0,
                                  _Top = 0,
                                  _Right = (int)Math.Min(Math.Ceiling(cx * DPIratio), int.MaxValue),
                                  _Bottom = (int)Math.Min(Math.Ceiling(cy * DPIratio), int.MaxValue)
                              };

                RECT content;
                // Passes IntPtr.Zero as the device context and state 1, so the content area is the
                // same for every state.
                GetThemeBackgroundContentRect(hTheme, IntPtr.Zero, BP_PUSHBUTTON, 1, ref bounds, out content);
                contentRect = new Rect(new Point(Math.Round(content._Left / DPIratio), Math.Round(content._Top / DPIratio)),
                                       new Point(Math.Round(content._Right / DPIratio), Math.Round(content._Bottom / DPIratio)));
            }
            else
            {
                // The border size is already in layout units, as in GetBackgroundRect.
                double cx = SystemParameters.ThickVerticalBorderWidth;
                double cy = SystemParameters.ThickHorizontalBorderHeight;

                contentRect = new Rect(
                    new Point(boundingRect.Left + cx, boundingRect.Top + cy),
                    new Point(boundingRect.Right - cx, boundingRect.Bottom - cy));

                if (!RenderPressed)
                {
                    contentRect.X -= 1;
                    contentRect.Y -= 1;
                }
            }

            return contentRect;
        }

        /// <summary>
        /// Static drawing path: picks one cached image from the current flags, with IsEnabled false
        /// over pressed, pressed over hot, hot over defaulted, and defaulted over normal. Hot needs
        /// a theme handle because the classic hot image is drawn the same as normal. The foreground
        /// rules match DrawBackgroundAnimated.
        /// </summary>
        protected override void DrawBackground(DrawingContext dc, ref Rect bounds)
        {
            if (bounds.Width > 4 && bounds.Height > 4)
            {
                PUSHBUTTONSTATES state = PUSHBUTTONSTATES.PBS_NORMAL;

                if (!this.IsEnabled)
                {
                    state = PUSHBUTTONSTATES.PBS_DISABLED;
                }
                else if (this.RenderPressed)
                {
                    state = PUSHBUTTONSTATES.PBS_PRESSED;
                }
                else if (this.RenderMouseOver && hTheme != IntPtr.Zero)
                {
                    state = PUSHBUTTONSTATES.PBS_HOT;
                }
                else if (this.RenderDefaulted)
                {
                    state = PUSHBUTTONSTATES.PBS_DEFAULTED;
                }

                if (IsWindows8HighContrast())
                {
                    if (state == PUSHBUTTONSTATES.PBS_DEFAULTED || state == PUSHBUTTONSTATES.PBS_HOT)
                    {
                        this.Foreground = SystemColors.HighlightTextBrush;
                    }
                    else
                    {
                        this.Foreground = state == PUSHBUTTONSTATES.PBS_DISABLED ? SystemColors.GrayTextBrush : SystemColors.ControlTextBrush;
                    }
                }
                else
                {
                    this.Foreground = state == PUSHBUTTONSTATES.PBS_DISABLED ? SystemColors.GrayTextBrush : SystemColors.ControlTextBrush;
                }

                // draw cached bitmap straight to the screen

                dc.DrawImage(this.images[(int)state], bounds);
            }
        }

        /// <summary>
        /// Rebuilds every cached image for currentbounds in device pixels. Each image lives in a
        /// pagefile-backed memory section that GDI draws into through a DIB section and WPF reads
        /// through a bitmap created from that same section. Old bitmaps and section handles are
        /// released first. The pixel format is Bgr32 without a theme and premultiplied Pbgra32 with
        /// one.
        /// </summary>
        protected override void UpdateBitmaps()
        {
            int width = (int)Math.Round(this.currentbounds.Width * DPIratio);
            int height = (int)Math.Round(this.currentbounds.Height * DPIratio);

            PixelFormat format = hTheme == IntPtr.Zero ? PixelFormats.Bgr32 : PixelFormats.Pbgra32;

            // we use a memory section to create a bitmap object that contains the image data in the _main_ memory
            // this allows us to generate an image in memory and then send it to the video memory in one piece using WPF

            int stride = width * (format.BitsPerPixel / 8);
            // Both formats use 4 bytes per pixel. For example, 75 by 30 device pixels gives a
            // stride of 300 and 9000 bytes per section.
            uint byteCount = (uint)(stride * height);
            int fileMapping = -1; // INVALID_HANDLE_VALUE

            // (32 bit BGRA)
            BITMAPV5HEADER bmi = new BITMAPV5HEADER()
            {
                bV5Size = (uint)Marshal.SizeOf(typeof(BITMAPV5HEADER)),
                bV5Width = width,
                bV5Height = -height,
                bV5Planes = 1,
                bV5BitCount = 32,
                bV5AlphaMask = 0xFF000000,
                bV5RedMask = 0x00FF0000,
                bV5GreenMask = 0x0000FF00,
                bV5BlueMask = 0x000000FF,
            };

            uint button = 4; // DFC_BUTTON
            uint push = 16; // DFCS_BUTTONPUSH
            uint inactive = 256; // DFCS_INACTIVE
            // rc covers the whole image in device pixels. The negative bV5Height above makes the
            // DIB rows run top-down, matching the row order WPF reads from the same memory.
            RECT rc = new RECT() { _Bottom = height, _Left = 0, _Right = width, _Top = 0 };
            uint dwFlags = 0;

            if (this.hbitmaps != null)
            {
                for (int i = 0; i < this.hbitmaps.Length; i++)
                {
                    DeleteObject(this.hbitmaps[i]);
                }
            }

            if (this.memsections != null)
            {
                for (int i = 0; i < this.memsections.Length; i++)
                {
                    CloseHandle(this.memsections[i]);
                }
            }

            if (this.transitionMemsection != IntPtr.Zero)
            {
                CloseHandle(this.transitionMemsection);
            }

            if (this.transitionHbitmap != IntPtr.Zero)
            {
                DeleteObject(this.transitionHbitmap);
            }

            // One GDI bitmap and one section per state, with slot i minus one holding state i. The
            // transition section has the same size and format, so any state image can be blended
            // into it.
            this.hbitmaps = new IntPtr[this.images.Length - 1];
            this.memsections = new IntPtr[this.images.Length - 1];
            this.transitionMemsection = CreateFileMapping((IntPtr)fileMapping, IntPtr.Zero, FileMapProtection.PageReadWrite, 0, byteCount, null);
            this.transitionHbitmap = CreateDIBSection(hdc, ref bmi, 0/* DIB_RGB_COLORS */, out _, this.transitionMemsection, 0);
            // transitionBitmap reads the same memory that transitionHbitmap is drawn into, which
            // is why DrawBackgroundAnimated only has to invalidate it.
            this.transitionBitmap = (InteropBitmap)Imaging.CreateBitmapSourceFromMemorySection(this.transitionMemsection, rc.Width, rc.Height, format, stride, 0);

            // i runs over state values 1 to 6, so the theme is asked to draw each push-button
            // state directly.
            for (int i = 1; i < this.images.Length; i++)
            {
                this.memsections[i - 1] = CreateFileMapping((IntPtr)fileMapping, IntPtr.Zero, FileMapProtection.PageReadWrite, 0, byteCount, null);
                this.hbitmaps[i - 1] = CreateDIBSection(hdc, ref bmi, 0/* DIB_RGB_COLORS */, out _, this.memsections[i - 1], 0);

                // Selecting the bitmap makes GDI drawing on mdc land in this state's memory
                // section. Selecting the previous bitmap back afterwards frees this one for later
                // deletion.
                IntPtr oldBitmap = SelectObject(mdc, this.hbitmaps[i - 1]);

                if (hTheme != IntPtr.Zero)
                {
                    DrawThemeBackground(hTheme, mdc, BP_PUSHBUTTON, i, ref rc, ref rc);
                }
                else
                {
                    // Classic drawing by state value: 4 (disabled) adds the inactive flag, and 3
                    // (pressed) and 5 (defaulted) get a one-pixel window-frame border and are
                    // drawn one pixel smaller. Pressed is filled flat inside a shadow frame
                    // instead of drawn as a raised control. Values 1, 2 and 6 draw the same plain
                    // push button.
                    dwFlags = push;

                    if (i == 4)
                    {
                        dwFlags |= inactive;
                    }

                    RECT buttonradius = rc.Clone();

                    if (i == 5 || i == 3)
                    {
                        const int COLOR_WINDOWFRAME = 6;
                        IntPtr brush = GetSysColorBrush(COLOR_WINDOWFRAME);
                        FrameRect(mdc, ref buttonradius, brush);
                        buttonradius.Inflate(-1, -1);
                    }

                    if (i != 3)
                    {
                        DrawFrameControl(mdc, ref buttonradius, button, dwFlags);
                    }
                    else
                    {
                        const int COLOR_BTNSHADOW = 16;
                        IntPtr brush = GetSysColorBrush(COLOR_BTNSHADOW);
                        FrameRect(mdc, ref buttonradius, brush);
                        buttonradius.Inflate(-1, -1);
                        const int COLOR_3DFACE = 15;
                        brush = GetSysColorBrush(COLOR_3DFACE);
                        FillRect(mdc, ref buttonradius, brush);
                    }
                }

                SelectObject(mdc, oldBitmap);
            }

            // WPF bitmaps are created only after all drawing, one per state at images[i]; slot 0
            // stays empty.
            for (int i = 1; i < this.images.Length; i++)
            {
                BitmapSource result = Imaging.CreateBitmapSourceFromMemorySection(this.memsections[i - 1], rc.Width, rc.Height, format, stride, 0);
                this.images[i] = result;
            }
        }
    }
}
