/*
 * Draws one piece of a Windows scroll bar as a WPF element: an arrow, thumb, gripper or track
 * section, chosen by ScrollGlyph. It uses the visual-style theme when a theme handle is open and
 * classic GDI drawing otherwise. When the size changes, UpdateBitmaps renders the piece once per
 * state into GDI DIB sections backed by memory sections and wraps them as BitmapSources in images,
 * indexed by GenericStates value. The RenderEnabled, RenderPressed, RenderMouseOver and
 * RenderHover properties decide the state. When Animates is set, their change callbacks record a
 * from-state and a to-state, look up a theme transition duration and start a timer, and
 * DrawBackgroundAnimated cross-fades the two state bitmaps into a shared transition bitmap. The
 * static per-part duration tables are rebuilt each time the theme handle is refreshed, including
 * on visual style changes.
 */
namespace PNGToMultiDPITIFF {
    using System;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using System.Windows.Media.Imaging;
    using System.Windows.Threading;
    using System.Windows.Interop;
    
    
    /// <summary>
    /// The memory DCs mdc and mdcTemp, the handle arrays, the timer, the stopwatch and the
    /// transition bitmap are inherited from the base class. This class creates their contents in
    /// UpdateBitmaps and reads them while drawing.
    /// </summary>
    public class NativeScrollBarChrome : NativeScrollBarChromeBase {
        
        /// <summary>
        /// Selects what is drawn. GetPart maps it to a theme part, UpdateBitmaps maps it to a
        /// classic drawing branch, and GetTransitionDuration maps it to a duration table. None
        /// falls back to the arrow-button part, and no classic branch draws anything for it.
        /// </summary>
        public enum ScrollGlyphs {
            
            None = 0,
            
            LeftArrow = 1,
            
            RightArrow = 2,
            
            UpArrow = 3,
            
            DownArrow = 4,
            
            VerticalThumb = 5,
            
            HorizontalThumb = 6,
            
            VerticalGripper = 7,
            
            HorizontalGripper = 8,
            
            VerticalTrackUpper = 9,
            
            VerticalTrackLower = 10,
            
            HorizontalTrackLeft = 11,
            
            HorizontalTrackRight = 12,
        }
        
        /// <summary>
        /// Theme state IDs for the arrow-button part. Values 1 to 16 come in blocks of four per
        /// direction (normal, hot, pressed, disabled), and 17 to 20 add one hover value per
        /// direction. GetScrollBarState chooses from these by the glyph's direction.
        /// </summary>
        private enum ARROWBTNSTATES {
            
            ABS_UPNORMAL = 1,
            
            ABS_UPHOT = 2,
            
            ABS_UPPRESSED = 3,
            
            ABS_UPDISABLED = 4,
            
            ABS_DOWNNORMAL = 5,
            
            ABS_DOWNHOT = 6,
            
            ABS_DOWNPRESSED = 7,
            
            ABS_DOWNDISABLED = 8,
            
            ABS_LEFTNORMAL = 9,
            
            ABS_LEFTHOT = 10,
            
            ABS_LEFTPRESSED = 11,
            
            ABS_LEFTDISABLED = 12,
            
            ABS_RIGHTNORMAL = 13,
            
            ABS_RIGHTHOT = 14,
            
            ABS_RIGHTPRESSED = 15,
            
            ABS_RIGHTDISABLED = 16,
            
            ABS_UPHOVER = 17,
            
            ABS_DOWNHOVER = 18,
            
            ABS_LEFTHOVER = 19,
            
            ABS_RIGHTHOVER = 20,
        }
        
        /// <summary>
        /// Theme part IDs passed to DrawThemeBackground and GetThemeTransitionDuration. GetPart
        /// never returns SBP_SIZEBOX.
        /// </summary>
        private enum SCROLLBARPARTS {
            
            SBP_ARROWBTN = 1,
            
            SBP_THUMBBTNHORZ = 2,
            
            SBP_THUMBBTNVERT = 3,
            
            SBP_LOWERTRACKHORZ = 4,
            
            SBP_UPPERTRACKHORZ = 5,
            
            SBP_LOWERTRACKVERT = 6,
            
            SBP_UPPERTRACKVERT = 7,
            
            SBP_GRIPPERHORZ = 8,
            
            SBP_GRIPPERVERT = 9,
            
            SBP_SIZEBOX = 10,
        }
        
        /// <summary>
        /// Direction-free state used across the class. Its values run from 1 to 5 with no gaps, and
        /// several arrays depend on that. images is indexed by the value itself, hbitmaps and
        /// memsections by the value minus 1, and the duration tables by the value on both axes. The
        /// values also equal SCROLLBARSTYLESTATES one for one, so a GenericStates can index tables
        /// that were filled using SCROLLBARSTYLESTATES keys.
        /// </summary>
        private enum GenericStates {
            
            Normal = 1,
            
            Hot = 2,
            
            Pressed = 3,
            
            Disabled = 4,
            
            Hover = 5,
        }
        
        /// <summary>
        /// Theme state IDs for every part except the arrows. They are numbered like GenericStates,
        /// so the default branch of GetScrollBarState is a straight one-to-one mapping.
        /// </summary>
        private enum SCROLLBARSTYLESTATES {
            
            SCRBS_NORMAL = 1,
            
            /// <summary>
            /// hot
            /// </summary>
            SCRBS_HOT = 2,
            
            SCRBS_PRESSED = 3,
            
            /// <summary>
            /// inactive
            /// </summary>
            SCRBS_DISABLED = 4,
            
            SCRBS_HOVER = 5,
        }
        
        private static bool IsArrowButton(ScrollGlyphs glyph) {
            return (glyph == ScrollGlyphs.UpArrow || glyph == ScrollGlyphs.DownArrow || glyph == ScrollGlyphs.LeftArrow || glyph == ScrollGlyphs.RightArrow);
        }
        
        /// <summary>
        /// Maps a glyph to its theme part. All four arrows share one part, and their direction is
        /// carried by the state ID instead. None falls into the default and also gets the arrow
        /// part. The left horizontal track section uses the UPPER horizontal part, and the right
        /// section uses the LOWER one.
        /// </summary>
        private static SCROLLBARPARTS GetPart(ScrollGlyphs glyph) {
            switch (glyph) {
                case ScrollGlyphs.LeftArrow:
                case ScrollGlyphs.RightArrow:
                case ScrollGlyphs.UpArrow:
                case ScrollGlyphs.DownArrow:
                    return SCROLLBARPARTS.SBP_ARROWBTN;
                case ScrollGlyphs.HorizontalThumb:
                    return SCROLLBARPARTS.SBP_THUMBBTNHORZ;
                case ScrollGlyphs.VerticalThumb:
                    return SCROLLBARPARTS.SBP_THUMBBTNVERT;
                case ScrollGlyphs.HorizontalGripper:
                    return SCROLLBARPARTS.SBP_GRIPPERHORZ;
                case ScrollGlyphs.VerticalGripper:
                    return SCROLLBARPARTS.SBP_GRIPPERVERT;
                case ScrollGlyphs.HorizontalTrackLeft:
                    return SCROLLBARPARTS.SBP_UPPERTRACKHORZ;
                case ScrollGlyphs.HorizontalTrackRight:
                    return SCROLLBARPARTS.SBP_LOWERTRACKHORZ;
                case ScrollGlyphs.VerticalTrackUpper:
                    return SCROLLBARPARTS.SBP_UPPERTRACKVERT;
                case ScrollGlyphs.VerticalTrackLower:
                    return SCROLLBARPARTS.SBP_LOWERTRACKVERT;
                default:
                    return SCROLLBARPARTS.SBP_ARROWBTN;
            }
        }
        
        /// <summary>
        /// Gives the theme state ID to draw for a glyph in a given state. For arrows the ID also
        /// encodes the direction: DownArrow with Pressed gives ABS_DOWNPRESSED, 7, while
        /// VerticalThumb with Pressed gives SCRBS_PRESSED, 3. Every glyph, None included, reaches a
        /// switch that covers all five states.
        /// </summary>
        private static int GetScrollBarState(ScrollGlyphs glyph, GenericStates state) {
            switch (glyph) {
                case ScrollGlyphs.UpArrow:
                    switch (state) {
                        case GenericStates.Normal:
                            return ((int)(ARROWBTNSTATES.ABS_UPNORMAL));
                        case GenericStates.Hot:
                            return ((int)(ARROWBTNSTATES.ABS_UPHOT));
                        case GenericStates.Pressed:
                            return ((int)(ARROWBTNSTATES.ABS_UPPRESSED));
                        case GenericStates.Disabled:
                            return ((int)(ARROWBTNSTATES.ABS_UPDISABLED));
                        case GenericStates.Hover:
                            return ((int)(ARROWBTNSTATES.ABS_UPHOVER));
                    }
                    break;
                case ScrollGlyphs.DownArrow:
                    switch (state) {
                        case GenericStates.Normal:
                            return ((int)(ARROWBTNSTATES.ABS_DOWNNORMAL));
                        case GenericStates.Hot:
                            return ((int)(ARROWBTNSTATES.ABS_DOWNHOT));
                        case GenericStates.Pressed:
                            return ((int)(ARROWBTNSTATES.ABS_DOWNPRESSED));
                        case GenericStates.Disabled:
                            return ((int)(ARROWBTNSTATES.ABS_DOWNDISABLED));
                        case GenericStates.Hover:
                            return ((int)(ARROWBTNSTATES.ABS_DOWNHOVER));
                    }
                    break;
                case ScrollGlyphs.LeftArrow:
                    switch (state) {
                        case GenericStates.Normal:
                            return ((int)(ARROWBTNSTATES.ABS_LEFTNORMAL));
                        case GenericStates.Hot:
                            return ((int)(ARROWBTNSTATES.ABS_LEFTHOT));
                        case GenericStates.Pressed:
                            return ((int)(ARROWBTNSTATES.ABS_LEFTPRESSED));
                        case GenericStates.Disabled:
                            return ((int)(ARROWBTNSTATES.ABS_LEFTDISABLED));
                        case GenericStates.Hover:
                            return ((int)(ARROWBTNSTATES.ABS_LEFTHOVER));
                    }
                    break;
                case ScrollGlyphs.RightArrow:
                    switch (state) {
                        case GenericStates.Normal:
                            return ((int)(ARROWBTNSTATES.ABS_RIGHTNORMAL));
                        case GenericStates.Hot:
                            return ((int)(ARROWBTNSTATES.ABS_RIGHTHOT));
                        case GenericStates.Pressed:
                            return ((int)(ARROWBTNSTATES.ABS_RIGHTPRESSED));
                        case GenericStates.Disabled:
                            return ((int)(ARROWBTNSTATES.ABS_RIGHTDISABLED));
                        case GenericStates.Hover:
                            return ((int)(ARROWBTNSTATES.ABS_RIGHTHOVER));
                    }
                    break;
                default:
                    switch (state) {
                        case GenericStates.Normal:
                            return ((int)(SCROLLBARSTYLESTATES.SCRBS_NORMAL));
                        case GenericStates.Hot:
                            return ((int)(SCROLLBARSTYLESTATES.SCRBS_HOT));
                        case GenericStates.Pressed:
                            return ((int)(SCROLLBARSTYLESTATES.SCRBS_PRESSED));
                        case GenericStates.Disabled:
                            return ((int)(SCROLLBARSTYLESTATES.SCRBS_DISABLED));
                        case GenericStates.Hover:
                            return ((int)(SCROLLBARSTYLESTATES.SCRBS_HOVER));
                    }
                    break;
            }
            // Reached only for a state value outside 1 to 5, such as an integer cast to
            // GenericStates.
            return 0;
        }
        
        /// <summary>
        /// Records which of oldState and currentState the last animated frame showed more of;
        /// DrawBackgroundAnimated sets it at the halfway alpha of 128. The change callbacks start
        /// each new fade from it. Example: a change that arrives 40% into a Normal to Hot fade has
        /// alpha 102, so the next fade starts from Normal.
        /// </summary>
        private GenericStates closestState;
        
        /// <summary>
        /// Source state of the current or most recent fade. After a fade ends it stays different
        /// from currentState, so DrawBackgroundAnimated keeps taking its blending branch. There the
        /// elapsed time is at least the duration, the alpha is capped at 255, and only the target
        /// image shows.
        /// </summary>
        private GenericStates oldState;
        
        /// <summary>
        /// Target state of the latest change. In the steady state it equals oldState, and its
        /// prebuilt image is drawn directly.
        /// </summary>
        private GenericStates currentState;
        
        /// <summary>
        /// Static per-part tables of theme transition times in milliseconds, indexed [from, to] by
        /// state value. SetTransitionDurations allocates them 6 by 6 so that values 1 to 5 fit; row
        /// 0, column 0 and the diagonal stay 0.
        /// </summary>
        protected static uint[,] transitionDurationsHorizontalThumb;
        
        protected static uint[,] transitionDurationsVerticalThumb;
        
        protected static uint[,] transitionDurationsHorizontalGripper;
        
        protected static uint[,] transitionDurationsVerticalGripper;

        protected static uint[,] transitionDurationsHorizontalTrackLeft;
        
        protected static uint[,] transitionDurationsHorizontalTrackRight;

        protected static uint[,] transitionDurationsVerticalTrackUpper;
        
        protected static uint[,] transitionDurationsVerticalTrackLower;
        
        /// <summary>
        /// Shared by all four arrow glyphs, and also used for None and any glyph without its own
        /// table.
        /// </summary>
        protected static uint[,] transitionDurationsArrow;
        
        /// <summary>
        /// Shares its name with the base static and calls that one first, to refresh the shared
        /// theme handle. The tables are rebuilt only afterwards, because SetTransitionDurations
        /// reads hTheme and leaves every table zeroed when the handle is IntPtr.Zero.
        /// </summary>
        protected static void UpdateThemeHandle() {
            NativeScrollBarChromeBase.UpdateThemeHandle();
            SetTransitionDurations();
        }
        
        /// <summary>
        /// Registers the dependency properties, builds the theme data once, and hands
        /// UpdateThemeHandle to RunOnVisualStyleChange so the tables follow later theme changes.
        /// Each of the four Render flags has a change callback that drives the state tracking;
        /// Background and IsEnabled only mark rendering as affected. RenderEnabled defaults to
        /// false, so the control counts as disabled until that flag is set.
        /// </summary>
        static NativeScrollBarChrome() {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(NativeScrollBarChrome), new FrameworkPropertyMetadata(typeof(NativeScrollBarChrome)));
            // Reuses Control's Background property with this class as an additional owner; the
            // default is a null brush, and a change triggers a redraw.
            BackgroundProperty = Control.BackgroundProperty.AddOwner(
                typeof(NativeScrollBarChrome),
                new FrameworkPropertyMetadata(((Brush)(null)), FrameworkPropertyMetadataOptions.AffectsRender));
            RenderMouseOverProperty = DependencyProperty.Register("RenderMouseOver", typeof(bool), typeof(NativeScrollBarChrome),
                new FrameworkPropertyMetadata(((bool)(false)), new PropertyChangedCallback(OnRenderMouseOverChanged)));
            RenderHoverProperty = DependencyProperty.Register("RenderHover", typeof(bool), typeof(NativeScrollBarChrome),
                new FrameworkPropertyMetadata(((bool)(false)), new PropertyChangedCallback(OnRenderHoverChanged)));
            RenderPressedProperty = DependencyProperty.Register("RenderPressed", typeof(bool), typeof(NativeScrollBarChrome),
                new FrameworkPropertyMetadata(((bool)(false)), new PropertyChangedCallback(OnRenderPressedChanged)));
            RenderEnabledProperty = DependencyProperty.Register("RenderEnabled", typeof(bool), typeof(NativeScrollBarChrome),
                new FrameworkPropertyMetadata(((bool)(false)), new PropertyChangedCallback(OnRenderEnabledChanged)));
            ScrollGlyphProperty = DependencyProperty.Register("ScrollGlyph", typeof(ScrollGlyphs), typeof(NativeScrollBarChrome),
                new FrameworkPropertyMetadata(ScrollGlyphs.None, new PropertyChangedCallback(OnScrollGlyphChanged)));
            IsEnabledProperty.OverrideMetadata(typeof(NativeScrollBarChrome), new FrameworkPropertyMetadata(((bool)(true)), FrameworkPropertyMetadataOptions.AffectsRender));
            AnimatedProperty = DependencyProperty.Register("Animated", typeof(AnimationSettings), typeof(NativeScrollBarChrome),
                new UIPropertyMetadata(AnimationSettings.Default));
            NativeScrollBarChrome.UpdateThemeHandle();
            RunOnVisualStyleChange(NativeScrollBarChrome.UpdateThemeHandle);
        }
        
        /// <summary>
        /// The starting state follows the same priority as DrawBackground: disabled, then pressed,
        /// then mouse over; RenderHover is never set at construction, so hover is left out. All
        /// three tracking fields start equal, so no transition runs until a property changes.
        /// </summary>
        public NativeScrollBarChrome() {
            GenericStates state = GenericStates.Normal;
            if (!RenderEnabled) {
                state = GenericStates.Disabled;
            }
            else if (RenderPressed) {
                state = GenericStates.Pressed;
            }
            else if (RenderMouseOver) {
                state = GenericStates.Hot;
            }
            oldState = state;
            currentState = state;
            closestState = state;
            // One slot per state plus an unused slot 0, so images can be indexed directly by
            // GenericStates value. UpdateBitmaps sizes hbitmaps and memsections from this length
            // minus one.
            images = new BitmapSource[System.Enum.GetValues(typeof(GenericStates)).Length + 1];
            transitiontimer = new DispatcherTimer();
            // Each tick requests a redraw, so DrawBackgroundAnimated recomputes alpha from the
            // stopwatch. The tick that finds the full duration elapsed stops both the timer and
            // the stopwatch but still redraws once, and that redraw uses the final alpha of 255.
            transitiontimer.Tick += delegate(object s, EventArgs e) {
                if (transitionstopwatch.ElapsedMilliseconds >= transitiontime) {
                    ((DispatcherTimer)(s)).Stop();
                    transitionstopwatch.Stop();
                }
                this.InvalidateVisual();
            };
            // About 33.3 ms between ticks, which gives roughly 30 redraws per second during a
            // fade.
            transitiontimer.Interval = System.TimeSpan.FromMilliseconds(1000.0 / 30.0);
        }
        
        /// <summary>
        /// Fills each part's table by asking the theme for the duration between every ordered pair
        /// of distinct states. Without a theme handle, or when the Vista check fails, the tables
        /// are still allocated but stay all zero. With a zero duration, the timer stops on its
        /// first tick. Each table is allocated fresh, so a theme change replaces the old values
        /// instead of merging with them.
        /// </summary>
        private static void SetTransitionDurations() {
            int length = System.Enum.GetValues(typeof(SCROLLBARSTYLESTATES)).Length + 1;
            transitionDurationsHorizontalThumb = new uint[length, length];
            if ((NativeScrollBarChromeBase.hTheme != System.IntPtr.Zero) && NativeChromeBase.IsVistaPlus()) {
                foreach (SCROLLBARSTYLESTATES fromState in System.Enum.GetValues(typeof(SCROLLBARSTYLESTATES))) {
                    foreach (SCROLLBARSTYLESTATES toState in System.Enum.GetValues(typeof(SCROLLBARSTYLESTATES))) {
                        if (fromState != toState) {
                            uint transitionduration;
                            // The keys are SCROLLBARSTYLESTATES values, which line up with
                            // GenericStates, so GetTransitionDuration can index with GenericStates
                            // values.
                            NativeChromeBase.GetThemeTransitionDuration(NativeScrollBarChromeBase.hTheme, ((int)(SCROLLBARPARTS.SBP_THUMBBTNHORZ)), ((int)(fromState)), ((int)(toState)), TMT_TRANSITIONDURATIONS, out transitionduration);
                            transitionDurationsHorizontalThumb[((int)(fromState)), ((int)(toState))] = transitionduration;
                        }
                    }
                }
            }
            transitionDurationsVerticalThumb = new uint[length, length];
            if ((NativeScrollBarChromeBase.hTheme != System.IntPtr.Zero) && NativeChromeBase.IsVistaPlus()) {
                foreach (SCROLLBARSTYLESTATES fromState in System.Enum.GetValues(typeof(SCROLLBARSTYLESTATES))) {
                    foreach (SCROLLBARSTYLESTATES toState in System.Enum.GetValues(typeof(SCROLLBARSTYLESTATES))) {
                        if (fromState != toState) {
                            uint transitionduration;
                            NativeChromeBase.GetThemeTransitionDuration(NativeScrollBarChromeBase.hTheme, ((int)(SCROLLBARPARTS.SBP_THUMBBTNVERT)), ((int)(fromState)), ((int)(toState)), TMT_TRANSITIONDURATIONS, out transitionduration);
                            transitionDurationsVerticalThumb[((int)(fromState)), ((int)(toState))] = transitionduration;
                        }
                    }
                }
            }
            transitionDurationsHorizontalGripper = new uint[length, length];
            if ((NativeScrollBarChromeBase.hTheme != System.IntPtr.Zero) && NativeChromeBase.IsVistaPlus()) {
                foreach (SCROLLBARSTYLESTATES fromState in System.Enum.GetValues(typeof(SCROLLBARSTYLESTATES))) {
                    foreach (SCROLLBARSTYLESTATES toState in System.Enum.GetValues(typeof(SCROLLBARSTYLESTATES))) {
                        if (fromState != toState) {
                            uint transitionduration;
                            NativeChromeBase.GetThemeTransitionDuration(NativeScrollBarChromeBase.hTheme, ((int)(SCROLLBARPARTS.SBP_GRIPPERHORZ)), ((int)(fromState)), ((int)(toState)), TMT_TRANSITIONDURATIONS, out transitionduration);
                            transitionDurationsHorizontalGripper[((int)(fromState)), ((int)(toState))] = transitionduration;
                        }
                    }
                }
            }
            transitionDurationsVerticalGripper = new uint[length, length];
            if ((NativeScrollBarChromeBase.hTheme != System.IntPtr.Zero) && NativeChromeBase.IsVistaPlus()) {
                foreach (SCROLLBARSTYLESTATES fromState in System.Enum.GetValues(typeof(SCROLLBARSTYLESTATES))) {
                    foreach (SCROLLBARSTYLESTATES toState in System.Enum.GetValues(typeof(SCROLLBARSTYLESTATES))) {
                        if (fromState != toState) {
                            uint transitionduration;
                            NativeChromeBase.GetThemeTransitionDuration(NativeScrollBarChromeBase.hTheme, ((int)(SCROLLBARPARTS.SBP_GRIPPERVERT)), ((int)(fromState)), ((int)(toState)), TMT_TRANSITIONDURATIONS, out transitionduration);
                            transitionDurationsVerticalGripper[((int)(fromState)), ((int)(toState))] = transitionduration;
                        }
                    }
                }
            }
            transitionDurationsHorizontalTrackLeft = new uint[length, length];
            if ((NativeScrollBarChromeBase.hTheme != System.IntPtr.Zero) && NativeChromeBase.IsVistaPlus()) {
                foreach (SCROLLBARSTYLESTATES fromState in System.Enum.GetValues(typeof(SCROLLBARSTYLESTATES))) {
                    foreach (SCROLLBARSTYLESTATES toState in System.Enum.GetValues(typeof(SCROLLBARSTYLESTATES))) {
                        if (fromState != toState) {
                            uint transitionduration;
                            NativeChromeBase.GetThemeTransitionDuration(NativeScrollBarChromeBase.hTheme, ((int)(SCROLLBARPARTS.SBP_UPPERTRACKHORZ)), ((int)(fromState)), ((int)(toState)), TMT_TRANSITIONDURATIONS, out transitionduration);
                            transitionDurationsHorizontalTrackLeft[((int)(fromState)), ((int)(toState))] = transitionduration;
                        }
                    }
                }
            }
            transitionDurationsHorizontalTrackRight = new uint[length, length];
            if ((NativeScrollBarChromeBase.hTheme != System.IntPtr.Zero) && NativeChromeBase.IsVistaPlus()) {
                foreach (SCROLLBARSTYLESTATES fromState in System.Enum.GetValues(typeof(SCROLLBARSTYLESTATES))) {
                    foreach (SCROLLBARSTYLESTATES toState in System.Enum.GetValues(typeof(SCROLLBARSTYLESTATES))) {
                        if (fromState != toState) {
                            uint transitionduration;
                            NativeChromeBase.GetThemeTransitionDuration(NativeScrollBarChromeBase.hTheme, ((int)(SCROLLBARPARTS.SBP_LOWERTRACKHORZ)), ((int)(fromState)), ((int)(toState)), TMT_TRANSITIONDURATIONS, out transitionduration);
                            transitionDurationsHorizontalTrackRight[((int)(fromState)), ((int)(toState))] = transitionduration;
                        }
                    }
                }
            }
            transitionDurationsVerticalTrackUpper = new uint[length, length];
            if ((NativeScrollBarChromeBase.hTheme != System.IntPtr.Zero) && NativeChromeBase.IsVistaPlus()) {
                foreach (SCROLLBARSTYLESTATES fromState in System.Enum.GetValues(typeof(SCROLLBARSTYLESTATES))) {
                    foreach (SCROLLBARSTYLESTATES toState in System.Enum.GetValues(typeof(SCROLLBARSTYLESTATES))) {
                        if (fromState != toState) {
                            uint transitionduration;
                            NativeChromeBase.GetThemeTransitionDuration(NativeScrollBarChromeBase.hTheme, ((int)(SCROLLBARPARTS.SBP_UPPERTRACKVERT)), ((int)(fromState)), ((int)(toState)), TMT_TRANSITIONDURATIONS, out transitionduration);
                            transitionDurationsVerticalTrackUpper[((int)(fromState)), ((int)(toState))] = transitionduration;
                        }
                    }
                }
            }
            transitionDurationsVerticalTrackLower = new uint[length, length];
            if ((NativeScrollBarChromeBase.hTheme != System.IntPtr.Zero) && NativeChromeBase.IsVistaPlus()) {
                foreach (SCROLLBARSTYLESTATES fromState in System.Enum.GetValues(typeof(SCROLLBARSTYLESTATES))) {
                    foreach (SCROLLBARSTYLESTATES toState in System.Enum.GetValues(typeof(SCROLLBARSTYLESTATES))) {
                        if (fromState != toState) {
                            uint transitionduration;
                            NativeChromeBase.GetThemeTransitionDuration(NativeScrollBarChromeBase.hTheme, ((int)(SCROLLBARPARTS.SBP_LOWERTRACKVERT)), ((int)(fromState)), ((int)(toState)), TMT_TRANSITIONDURATIONS, out transitionduration);
                            transitionDurationsVerticalTrackLower[((int)(fromState)), ((int)(toState))] = transitionduration;
                        }
                    }
                }
            }
            length = System.Enum.GetValues(typeof(SCROLLBARSTYLESTATES)).Length + 1;
            // The arrow table is also keyed by SCROLLBARSTYLESTATES values rather than
            // ARROWBTNSTATES, so one table serves all four directions.
            transitionDurationsArrow = new uint[length, length];
            if ((NativeScrollBarChromeBase.hTheme != System.IntPtr.Zero) && NativeChromeBase.IsVistaPlus()) {
                foreach (SCROLLBARSTYLESTATES fromState in System.Enum.GetValues(typeof(SCROLLBARSTYLESTATES))) {
                    foreach (SCROLLBARSTYLESTATES toState in System.Enum.GetValues(typeof(SCROLLBARSTYLESTATES))) {
                        if (fromState != toState) {
                            uint transitionduration;
                            NativeChromeBase.GetThemeTransitionDuration(NativeScrollBarChromeBase.hTheme, ((int)(SCROLLBARPARTS.SBP_ARROWBTN)), ((int)(fromState)), ((int)(toState)), TMT_TRANSITIONDURATIONS, out transitionduration);
                            transitionDurationsArrow[((int)(fromState)), ((int)(toState))] = transitionduration;
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Writes the cross-fade of two state bitmaps into the DIB behind transitionBitmap. First
        /// the to-state bitmap is copied in at full constant alpha. Then the from-state bitmap is
        /// blended over it with constant alpha 255 minus alpha, so alpha 0 leaves only the
        /// from-state and alpha 255 leaves only the to-state. At alpha 64, the from-state is laid
        /// on at weight 191 of 255. Width and height repeat UpdateBitmaps' rounding of size times
        /// DPIratio, so bounds must match the size the bitmaps were built for.
        /// </summary>
        private void GetTransitionBitmap(GenericStates fromstate, GenericStates tostate, byte alpha, Rect bounds) {
            int width = ((int)(System.Math.Round(bounds.Width * NativeChromeBase.DPIratio)));
            int height = ((int)(System.Math.Round(bounds.Height * NativeChromeBase.DPIratio)));
            // State values start at 1, so 1 is subtracted to index hbitmaps.
            IntPtr oldBitmap = NativeChromeBase.SelectObject(mdc, hbitmaps[((int)(tostate)) - 1]);
            IntPtr oldTempBitmap = NativeChromeBase.SelectObject(mdcTemp, transitionHbitmap);
            NativeChromeBase.BLENDFUNCTION blend = new NativeChromeBase.BLENDFUNCTION(0, 0, 255, 0);
            bool result = NativeChromeBase.AlphaBlend(mdcTemp, 0, 0, width, height,
                mdc, 0, 0, width, height,
                blend);
            NativeChromeBase.SelectObject(mdc, hbitmaps[((int)(fromstate)) - 1]);
            NativeChromeBase.BLENDFUNCTION blend2 = new NativeChromeBase.BLENDFUNCTION(0, 0, ((byte)((255 - alpha))), 0);
            result = NativeChromeBase.AlphaBlend(mdcTemp, 0, 0, width, height,
                mdc, 0, 0, width, height,
                blend2);
            // Both memory DCs get their earlier bitmaps back, which frees the state bitmaps and
            // the transition bitmap to be selected again on the next frame.
            NativeChromeBase.SelectObject(mdc, oldBitmap);
            NativeChromeBase.SelectObject(mdcTemp, oldTempBitmap);
        }
        
        /// <summary>
        /// Animated drawing. When no fade is pending it draws the current state's image; otherwise
        /// it builds and draws the blended frame. Without a theme, grippers are skipped entirely.
        /// Bounds of 1 or less in either direction draw nothing.
        /// </summary>
        protected override void DrawBackgroundAnimated(System.Windows.Media.DrawingContext dc, ref Rect bounds) {
            if (hTheme == System.IntPtr.Zero) {
                if ((ScrollGlyph == ScrollGlyphs.HorizontalGripper || ScrollGlyph == ScrollGlyphs.VerticalGripper)) {
                    return;
                }
            }
            // With a theme, a gripper is drawn only when its rounded device-pixel length reaches
            // the system thumb size. Example: at a DPIratio of 1.25, a horizontal gripper 16 wide
            // rounds to 20, and 20 is compared with
            // SystemParameters.HorizontalScrollBarThumbWidth.
            if (((ScrollGlyph == ScrollGlyphs.HorizontalGripper && ((int)(System.Math.Round(bounds.Width * NativeChromeBase.DPIratio)) >= System.Windows.SystemParameters.HorizontalScrollBarThumbWidth))
                        || ((ScrollGlyph == ScrollGlyphs.VerticalGripper) && ((int)(System.Math.Round(bounds.Height * NativeChromeBase.DPIratio)) >= System.Windows.SystemParameters.VerticalScrollBarThumbHeight))
                        || ((ScrollGlyph != ScrollGlyphs.HorizontalGripper) && (ScrollGlyph != ScrollGlyphs.VerticalGripper)))) {
                if (((bounds.Width > 1) && (bounds.Height > 1))) {
                    if (oldState == currentState) {
                        dc.DrawImage(images[((int)(currentState))], bounds);
                    }
                    else {
                        // Progress is elapsed milliseconds divided by the theme duration, capped
                        // at 255. Example: 100 ms into a 200 ms transition gives alpha 127. A
                        // duration of 0 divides to infinity and shows the end image at once.
                        byte alpha = ((byte)(System.Math.Min(255d, (255d * ((double)transitionstopwatch.ElapsedMilliseconds / transitiontime)))));
                        // The halfway point decides which state counts as showing: alpha 127 keeps
                        // oldState, and alpha 128 switches to currentState.
                        if (alpha < 128) {
                            closestState = oldState;
                        }
                        else {
                            closestState = currentState;
                        }
                        GetTransitionBitmap(oldState, currentState, alpha, bounds);
                        // Makes WPF re-read the memory section that GetTransitionBitmap just wrote
                        // through GDI. Without it, the frame drawn before would still show.
                        transitionBitmap.Invalidate();
                        dc.DrawImage(transitionBitmap, bounds);
                    }
                }
            }
        }
        
        /// <summary>
        /// While pressed the pressed look wins, so mouse-over changes start no transition then.
        /// Leaving mouse-over goes to Hover while RenderHover is set, and to Normal otherwise.
        /// </summary>
        private static void OnRenderMouseOverChanged(DependencyObject o, DependencyPropertyChangedEventArgs e) {
            NativeScrollBarChrome n = ((NativeScrollBarChrome)(o));
            // While disabled, mouse-over changes are ignored and the disabled image stays; leaving
            // the disabled state is handled in OnRenderEnabledChanged.
            if (n.RenderEnabled) {
                if (n.Animates) {
                    if (!n.RenderPressed) {
                        // Starting from closestState rather than currentState means an interrupted
                        // fade begins again from the image that was mostly on screen.
                        n.oldState = n.closestState;
                        if (((bool)(e.NewValue))) {
                            n.currentState = GenericStates.Hot;
                        }
                        else {
                            if (n.RenderHover) {
                                n.currentState = GenericStates.Hover;
                            }
                            else {
                                n.currentState = GenericStates.Normal;
                            }
                        }
                        // Stop, the new duration, Start and Restart together reset both the tick
                        // schedule and the elapsed time, so alpha starts again near 0. The
                        // duration has to be set before the first tick reads it.
                        n.transitiontimer.Stop();
                        n.transitiontime = (GetTransitionDuration(n.ScrollGlyph, n.oldState, n.currentState));
                        n.transitiontimer.Start();
                        n.transitionstopwatch.Restart();
                    }
                }
                else {
                    // Without animation only a redraw is requested, and the tracking fields are
                    // left as they are.
                    n.InvalidateVisual();
                }
            }
        }
        
        /// <summary>
        /// Hover is the weakest flag: a change is animated only when neither pressed nor mouse over
        /// is set, because either of those already decides the look. The state moves only between
        /// Hover and Normal here. Changes are ignored while disabled.
        /// </summary>
        private static void OnRenderHoverChanged(DependencyObject o, DependencyPropertyChangedEventArgs e) {
            NativeScrollBarChrome n = ((NativeScrollBarChrome)(o));
            if (n.RenderEnabled) {
                if (n.Animates) {
                    if (!n.RenderPressed && !n.RenderMouseOver) {
                        n.oldState = n.closestState;
                        if (((bool)(e.NewValue))) {
                            n.currentState = GenericStates.Hover;
                        }
                        else {
                            n.currentState = GenericStates.Normal;
                        }
                        n.transitiontimer.Stop();
                        n.transitiontime = (GetTransitionDuration(n.ScrollGlyph, n.oldState, n.currentState));
                        n.transitiontimer.Start();
                        n.transitionstopwatch.Restart();
                    }
                }
                else {
                    n.InvalidateVisual();
                }
            }
        }
        
        /// <summary>
        /// Looks up the theme duration, in milliseconds, for the glyph's part and the pair of
        /// states. A pair the tables never filled gives 0, for example when the from-state and
        /// to-state are equal because closestState already matches the new target.
        /// </summary>
        private static uint GetTransitionDuration(ScrollGlyphs glyph, GenericStates fromstate, GenericStates tostate) {
            switch (glyph) {
                case ScrollGlyphs.LeftArrow:
                case ScrollGlyphs.RightArrow:
                case ScrollGlyphs.UpArrow:
                case ScrollGlyphs.DownArrow:
                    return transitionDurationsArrow[((int)(fromstate)), ((int)(tostate))];
                case ScrollGlyphs.HorizontalThumb:
                    return transitionDurationsHorizontalThumb[((int)(fromstate)), ((int)(tostate))];
                case ScrollGlyphs.VerticalThumb:
                    return transitionDurationsVerticalThumb[((int)(fromstate)), ((int)(tostate))];
                case ScrollGlyphs.HorizontalGripper:
                    return transitionDurationsHorizontalGripper[((int)(fromstate)), ((int)(tostate))];
                case ScrollGlyphs.VerticalGripper:
                    return transitionDurationsVerticalGripper[((int)(fromstate)), ((int)(tostate))];
                case ScrollGlyphs.HorizontalTrackLeft:
                    return transitionDurationsHorizontalTrackLeft[((int)(fromstate)), ((int)(tostate))];
                case ScrollGlyphs.HorizontalTrackRight:
                    return transitionDurationsHorizontalTrackRight[((int)(fromstate)), ((int)(tostate))];
                case ScrollGlyphs.VerticalTrackUpper:
                    return transitionDurationsVerticalTrackUpper[((int)(fromstate)), ((int)(tostate))];
                case ScrollGlyphs.VerticalTrackLower:
                    return transitionDurationsVerticalTrackLower[((int)(fromstate)), ((int)(tostate))];
                default:
                    return transitionDurationsArrow[((int)(fromstate)), ((int)(tostate))];
            }
        }
        
        /// <summary>
        /// While enabled, pressing always wins; unlike the hover and mouse-over handlers, there is
        /// no guard on the other flags. On release, the next state follows DrawBackground's
        /// priority: Hot when the mouse is over, then Hover, then Normal.
        /// </summary>
        private static void OnRenderPressedChanged(DependencyObject o, DependencyPropertyChangedEventArgs e) {
            NativeScrollBarChrome n = ((NativeScrollBarChrome)(o));
            if (n.RenderEnabled) {
                if (n.Animates) {
                    n.oldState = n.closestState;
                    if (((bool)(e.NewValue))) {
                        n.currentState = GenericStates.Pressed;
                    }
                    else {
                        if (n.RenderMouseOver) {
                            n.currentState = GenericStates.Hot;
                        }
                        else {
                            if (n.RenderHover) {
                                n.currentState = GenericStates.Hover;
                            }
                            else {
                                n.currentState = GenericStates.Normal;
                            }
                        }
                    }
                    n.transitiontimer.Stop();
                    n.transitiontime = (GetTransitionDuration(n.ScrollGlyph, n.oldState, n.currentState));
                    n.transitiontimer.Start();
                    n.transitionstopwatch.Restart();
                }
                else {
                    n.InvalidateVisual();
                }
            }
        }
        
        /// <summary>
        /// Runs whatever the current enabled value is, since this is the flag that decides it.
        /// Disabling fades to Disabled. Enabling fades to Normal whatever the pressed, mouse-over
        /// and hover flags are; those only take effect at their next change.
        /// </summary>
        private static void OnRenderEnabledChanged(DependencyObject o, DependencyPropertyChangedEventArgs e) {
            NativeScrollBarChrome n = ((NativeScrollBarChrome)(o));
            if (n.Animates) {
                n.oldState = n.closestState;
                if (!((bool)(e.NewValue))) {
                    n.currentState = GenericStates.Disabled;
                }
                else {
                    n.currentState = GenericStates.Normal;
                }
                n.transitiontimer.Stop();
                n.transitiontime = (GetTransitionDuration(n.ScrollGlyph, n.oldState, n.currentState));
                n.transitiontimer.Start();
                n.transitionstopwatch.Restart();
            }
            else {
                n.InvalidateVisual();
            }
        }
        
        private static void OnScrollGlyphChanged(DependencyObject o, DependencyPropertyChangedEventArgs e) {
            NativeScrollBarChrome n = ((NativeScrollBarChrome)(o));
            n.InvalidateVisual();
        }
        
        public static readonly DependencyProperty BackgroundProperty;
        
        /// <summary>
        /// The four Render flags are the inputs to the state tracking, and their change callbacks
        /// choose the target state.
        /// </summary>
        public static readonly DependencyProperty RenderMouseOverProperty;
        
        public static readonly DependencyProperty RenderHoverProperty;

        public static readonly DependencyProperty RenderPressedProperty;
        
        public static readonly DependencyProperty RenderEnabledProperty;
        
        /// <summary>
        /// Defaults to None.
        /// </summary>
        public static readonly DependencyProperty ScrollGlyphProperty;
        
        /// <summary>
        /// These are CLR wrappers only. XAML and bindings set the dependency property directly
        /// without calling these accessors, so any logic must live in the change callbacks.
        /// </summary>
        public bool RenderMouseOver {
            get {
                return ((bool)(GetValue(RenderMouseOverProperty)));
            }
            set {
                SetValue(RenderMouseOverProperty, value);
            }
        }
        
        public bool RenderHover {
            get {
                return ((bool)(GetValue(RenderHoverProperty)));
            }
            set {
                SetValue(RenderHoverProperty, value);
            }
        }
        
        public bool RenderPressed {
            get {
                return ((bool)(GetValue(RenderPressedProperty)));
            }
            set {
                SetValue(RenderPressedProperty, value);
            }
        }
        
        public bool RenderEnabled {
            get {
                return ((bool)(GetValue(RenderEnabledProperty)));
            }
            set {
                SetValue(RenderEnabledProperty, value);
            }
        }

        public ScrollGlyphs ScrollGlyph {
            get {
                return ((ScrollGlyphs)(GetValue(ScrollGlyphProperty)));
            }
            set {
                SetValue(ScrollGlyphProperty, value);
            }
        }
        
        /// <summary>
        /// Gives the child the full final size. It rebuilds the state bitmaps only when the size
        /// differs from the last arranged one, because UpdateBitmaps reads currentbounds and
        /// recreates every GDI handle. A re-arrange at the same size keeps the existing images.
        /// </summary>
        protected override System.Windows.Size ArrangeOverride(System.Windows.Size finalSize) {
            var child = base.Child;
            if ((child != null)) {
                Rect contentRect = GetContentRect(finalSize);
                child.Arrange(contentRect);
            }
            if (!finalSize.Equals(oldSize)) {
                currentbounds = finalSize;
                oldSize = finalSize;
                this.UpdateBitmaps();
            }
            return finalSize;
        }

        /// <summary>
        /// With a child, the desired size is the child's desired size passed through
        /// GetBackgroundRect, which returns it unchanged. Without a child, it asks for at most 4 by
        /// 4: an available 100 by Infinity gives 4 by 4, and an available 2 by 10 gives 2 by 4.
        /// </summary>
        protected override System.Windows.Size MeasureOverride(System.Windows.Size availableSize) {
            var child = base.Child;
            if ((child != null)) {
                Rect contentRect = GetContentRect(availableSize);
                child.Measure(new Size(contentRect.Width, contentRect.Height));
                Size contentSize = child.DesiredSize;
                Rect boundsRect = GetBackgroundRect(contentSize);
                Size boundsSize = new Size(boundsRect.Width, boundsRect.Height);
                contentSize.Width = boundsSize.Width;
                contentSize.Height = boundsSize.Height;
                return contentSize;
            }
            else {
                return new Size(Math.Min(4.0, availableSize.Width), Math.Min(4.0, availableSize.Height));
            }
        }

        /// <summary>
        /// The background and content areas are the same rect: these overloads and the
        /// GetContentRect pair return their input unchanged, and both Measure and Arrange go
        /// through them.
        /// </summary>
        protected System.Windows.Rect GetBackgroundRect(System.Windows.Size contentSize) {
            return GetBackgroundRect(new System.Windows.Rect(0, 0, contentSize.Width, contentSize.Height));
        }
        
        protected System.Windows.Rect GetBackgroundRect(System.Windows.Rect contentRect) {
            return contentRect;
        }

        protected System.Windows.Rect GetContentRect(System.Windows.Size boundingSize) {
            return GetContentRect(new System.Windows.Rect(0, 0, boundingSize.Width, boundingSize.Height));
        }
        
        protected System.Windows.Rect GetContentRect(System.Windows.Rect boundingRect) {
            return boundingRect;
        }
        
        /// <summary>
        /// Non-animated path. It works out the state directly from the flags, checking disabled,
        /// then pressed, then mouse over, then hover.
        /// </summary>
        protected override void DrawBackground(System.Windows.Media.DrawingContext dc, ref Rect bounds) {
            // Uses the same gripper and minimum-size rules as DrawBackgroundAnimated.
            if (hTheme == System.IntPtr.Zero) {
                if ((ScrollGlyph == ScrollGlyphs.HorizontalGripper || ScrollGlyph == ScrollGlyphs.VerticalGripper)) {
                    return;
                }
            }
            if (((ScrollGlyph == ScrollGlyphs.HorizontalGripper && ((int)(System.Math.Round(bounds.Width * NativeChromeBase.DPIratio)) >= System.Windows.SystemParameters.HorizontalScrollBarThumbWidth))
                        || ((ScrollGlyph == ScrollGlyphs.VerticalGripper) && ((int)(System.Math.Round(bounds.Height * NativeChromeBase.DPIratio)) >= System.Windows.SystemParameters.VerticalScrollBarThumbHeight))
                        || ((ScrollGlyph != ScrollGlyphs.HorizontalGripper) && (ScrollGlyph != ScrollGlyphs.VerticalGripper)))) {
                if (((bounds.Width > 1) && (bounds.Height > 1))) {
                    var state = GenericStates.Normal;
                    if (!RenderEnabled) {
                        state = GenericStates.Disabled;
                    }
                    else if (RenderPressed) {
                        state = GenericStates.Pressed;
                    }
                    else if (RenderMouseOver) {
                        state = GenericStates.Hot;
                    }
                    else if (RenderHover) {
                        state = GenericStates.Hover;
                    }
                    dc.DrawImage(images[((int)(state))], bounds);
                }
            }
        }
        
        /// <summary>
        /// Renders the current glyph once for each state from 1 to 5, at currentbounds in device
        /// pixels, and stores each result in images. Each state gets a memory section from
        /// CreateFileMapping with a handle of -1, which the paging file backs. A DIB section on
        /// that section is what GDI draws into through mdc, and a BitmapSource is later made over
        /// the same section. The transition DIB and transitionBitmap are recreated the same way for
        /// GetTransitionBitmap to write into. Width and height are clamped to at least 1, so a
        /// zero-size layout still builds 1 by 1 bitmaps.
        /// </summary>
        protected override void UpdateBitmaps() {
            int width = System.Math.Max(((int)(System.Math.Round(currentbounds.Width * NativeChromeBase.DPIratio))), 1);
            int height = System.Math.Max(((int)(System.Math.Round(currentbounds.Height * NativeChromeBase.DPIratio))), 1);
            // Themed output on Vista or later carries its own alpha and is read as premultiplied
            // Pbgra32. Otherwise the pixels are read as Bgr32, and the pass at the end gives them
            // alpha.
            PixelFormat format = ((NativeScrollBarChromeBase.hTheme == System.IntPtr.Zero) || !NativeChromeBase.IsVistaPlus()) ? PixelFormats.Bgr32 : PixelFormats.Pbgra32;
            int bpp = format.BitsPerPixel;
            // Both formats use four bytes per pixel. Example: a width of 17 gives a stride of 68,
            // and an image of 68 times height bytes.
            int stride = ((width * ((int)((bpp / 8)))));
            uint imagesize = ((uint)((stride * height)));
            int fd = -1;
            NativeChromeBase.BITMAPV5HEADER bi = new NativeChromeBase.BITMAPV5HEADER();
            bi.bV5Size = ((uint)(System.Runtime.InteropServices.Marshal.SizeOf(bi)));
            bi.bV5Width = width;
            // A negative height makes the DIB top-down, so its first row is the top row, which is
            // the row order BitmapSource expects.
            bi.bV5Height = -height;
            bi.bV5Planes = 1;
            bi.bV5BitCount = 32;
            bi.bV5AlphaMask = 0xFF000000;
            bi.bV5RedMask = 0x00FF0000;
            bi.bV5GreenMask = 0x0000FF00;
            bi.bV5BlueMask = 0x000000FF;
            NativeChromeBase.RECT rc = new NativeChromeBase.RECT();
            rc._Bottom = height;
            rc._Left = 0;
            rc._Right = width;
            rc._Top = 0;
            uint type = 0;
            IntPtr bits;
            // Every earlier GDI bitmap and mapping is released before new ones are made at the new
            // size; this method runs on each size change, so skipping it would leak a set of
            // handles every time.
            if (hbitmaps != null) {
                for (int i = 0; i < hbitmaps.Length; i++) {
                    NativeChromeBase.DeleteObject(hbitmaps[i]);
                }
            }
            if (memsections != null) {
                for (int i = 0; i < memsections.Length; i++) {
                    NativeChromeBase.CloseHandle(memsections[i]);
                }
            }
            if (transitionMemsection != System.IntPtr.Zero) {
                NativeChromeBase.CloseHandle(transitionMemsection);
            }
            if (transitionHbitmap != System.IntPtr.Zero) {
                NativeChromeBase.DeleteObject(transitionHbitmap);
            }
            hbitmaps = new System.IntPtr[(images.Length - 1)];
            memsections = new System.IntPtr[(images.Length - 1)];
            // The transition section and its DIB are made once per size change and reused for
            // every animation frame.
            transitionMemsection = NativeChromeBase.CreateFileMapping(new System.IntPtr(fd), System.IntPtr.Zero, NativeChromeBase.FileMapProtection.PageReadWrite, 0, imagesize, null);
            transitionHbitmap = NativeChromeBase.CreateDIBSection(NativeChromeBase.hdc, ref bi, type, out bits, transitionMemsection, 0);
            transitionBitmap = ((InteropBitmap)(Imaging.CreateBitmapSourceFromMemorySection(transitionMemsection, rc.Width, rc.Height, format, stride, 0)));
            // The loop index i is the GenericStates value being drawn; hbitmaps and memsections
            // use i minus 1.
            for (int i = 1; i < images.Length; i++) {
                memsections[i - 1] = NativeChromeBase.CreateFileMapping(new System.IntPtr(fd), System.IntPtr.Zero, NativeChromeBase.FileMapProtection.PageReadWrite, 0, imagesize, null);
                hbitmaps[i - 1] = NativeChromeBase.CreateDIBSection(NativeChromeBase.hdc, ref bi, type, out bits, memsections[i - 1], 0);
                // Selecting the DIB into mdc sends all following GDI and theme drawing into it;
                // the earlier bitmap is put back at the end of each pass.
                IntPtr oldBitmap = NativeChromeBase.SelectObject(mdc, hbitmaps[i - 1]);
                if (NativeScrollBarChromeBase.hTheme != System.IntPtr.Zero) {
                    // Before major version 6, the bitmap is first filled with a solid brush, and
                    // then the theme draws over it.
                    if ((System.Environment.OSVersion.Version.Major < 6)) {
                        IntPtr brush = NativeChromeBase.CreateSolidBrush(((uint)(0x0000000000FF00FF)));
                        NativeChromeBase.FillRect(mdc, ref rc, brush);
                        NativeChromeBase.DeleteObject(brush);
                    }
                    // The part comes from the glyph, and the state ID comes from both the glyph
                    // and state i, so arrows get an ID that includes their direction.
                    NativeChromeBase.DrawThemeBackground(NativeScrollBarChromeBase.hTheme, mdc, ((int)(GetPart(ScrollGlyph))), GetScrollBarState(ScrollGlyph, ((GenericStates)(i))), ref rc, ref rc);
                }
                else { 
                    // Classic drawing without a theme. flags starts at a value that no arrow case
                    // uses, is set only for the four arrow glyphs, and is read only in the arrow
                    // branch.
                    uint flags = 0xFFFFFFFF;
                    switch (ScrollGlyph) {
                        case ScrollGlyphs.UpArrow:
                            flags = 0x0;
                            break;
                        case ScrollGlyphs.DownArrow:
                            flags = 0x1;
                            break;
                        case ScrollGlyphs.LeftArrow:
                            flags = 0x2;
                            break;
                        case ScrollGlyphs.RightArrow:
                            flags = 0x3;
                            break;
                    }
                    // DrawFrameControl takes the rect by ref, so any change lands in this copy and
                    // rc keeps the full bitmap size used by the later fills and the BitmapSource
                    // sizes.
                    NativeChromeBase.RECT rect = rc.Clone();
                    if (ScrollGlyph == ScrollGlyphs.UpArrow || ScrollGlyph == ScrollGlyphs.DownArrow || ScrollGlyph == ScrollGlyphs.LeftArrow || ScrollGlyph == ScrollGlyphs.RightArrow) {
                        // Only the disabled and pressed states add extra flag bits; normal, hot
                        // and hover draw the same arrow.
                        if (i == ((int)(GenericStates.Disabled))) {
                            flags |= 0x0100;
                        }
                        else if (i == ((int)(GenericStates.Pressed))) {
                            flags |= 0x4200;
                        }
                        NativeChromeBase.DrawFrameControl(mdc, ref rect, 0x00000003, flags);
                    }
                    // Thumbs are a filled rectangle with an edge drawn on it, and every state
                    // looks the same in this mode.
                    if (ScrollGlyph == ScrollGlyphs.HorizontalThumb || ScrollGlyph == ScrollGlyphs.VerticalThumb) {
                        IntPtr brush = NativeChromeBase.GetSysColorBrush(0x0000000F);
                        NativeChromeBase.FillRect(mdc, ref rc, brush);
                        NativeChromeBase.DrawEdge(mdc, ref rc, 0x0005, 0x000F);                        
                    }
                    // Tracks are filled with a 2 by 2 checker of the ControlLightLight and
                    // ScrollBar system colours.
                    if (ScrollGlyph == ScrollGlyphs.HorizontalTrackLeft || ScrollGlyph == ScrollGlyphs.HorizontalTrackRight || ScrollGlyph == ScrollGlyphs.VerticalTrackUpper || ScrollGlyph == ScrollGlyphs.VerticalTrackLower) {
                        // PointToScreen throws when the element has no presentation source, so
                        // this path needs the control to be in a shown window when its size
                        // changes.
                        Point screenPoint = PointToScreen(new Point(0, 0));
                        System.Console.WriteLine(screenPoint.Y);
                        Color lightColor = System.Windows.SystemColors.ControlLightLightColor;
                        Color darkColor = System.Windows.SystemColors.ScrollBarColor;
                        byte[] pattern = null;
                        // The checker's phase follows the parity of the control's rounded screen X
                        // for horizontal tracks, or screen Y for vertical ones. An odd coordinate
                        // puts the light colour at the top-left cell; otherwise the dark colour
                        // goes there.
                        if ((((ScrollGlyph == ScrollGlyphs.HorizontalTrackLeft || ScrollGlyph == ScrollGlyphs.HorizontalTrackRight) && (((int)(System.Math.Round(screenPoint.X))) % 2 == 1)) ||
                                ((ScrollGlyph == ScrollGlyphs.VerticalTrackUpper || ScrollGlyph == ScrollGlyphs.VerticalTrackLower) && (((int)(System.Math.Round(screenPoint.Y))) % 2 == 1)))) {
                            if (i == ((int)(GenericStates.Pressed))) {
                                // Four BGRA pixels in row order (top-left, top-right, bottom-left,
                                // bottom-right), with light on one diagonal and dark on the other.
                                // The fourth byte of each pixel stays at 255.
                                pattern = new byte[] {
                                                0x00,0x00,0x00,0xFF,
                                                0x00,0x00,0x00,0xFF,
                                                0x00,0x00,0x00,0xFF,
                                                0x00,0x00,0x00,0xFF};
                                // The pressed state inverts every colour channel: a channel of 200
                                // becomes 55, and one of 255 becomes 0.
                                pattern[0] = ((byte)((255 - lightColor.B)));
                                pattern[1] = ((byte)((255 - lightColor.G)));
                                pattern[2] = ((byte)((255 - lightColor.R)));
                                pattern[4] = ((byte)((255 - darkColor.B)));
                                pattern[5] = ((byte)((255 - darkColor.G)));
                                pattern[6] = ((byte)((255 - darkColor.R)));
                                pattern[8] = ((byte)((255 - darkColor.B)));
                                pattern[9] = ((byte)((255 - darkColor.G)));
                                pattern[10] = ((byte)((255 - darkColor.R)));
                                pattern[12] = ((byte)((255 - lightColor.B)));
                                pattern[13] = ((byte)((255 - lightColor.G)));
                                pattern[14] = ((byte)((255 - lightColor.R)));

                            }
                            else {
                                pattern = new byte[] {
                                                0x00,0x00,0x00,0xFF,
                                                0x00,0x00,0x00,0xFF,
                                                0x00,0x00,0x00,0xFF,
                                                0x00,0x00,0x00,0xFF};
                                pattern[0] = lightColor.B;
                                pattern[1] = lightColor.G;
                                pattern[2] = lightColor.R;
                                pattern[4] = darkColor.B;
                                pattern[5] = darkColor.G;
                                pattern[6] = darkColor.R;
                                pattern[8] = darkColor.B;
                                pattern[9] = darkColor.G;
                                pattern[10] = darkColor.R;
                                pattern[12] = lightColor.B;
                                pattern[13] = lightColor.G;
                                pattern[14] = lightColor.R;
                            }

                        }
                        else {
                            if (i == ((int)(GenericStates.Pressed))) {
                                // Same layout as above, with the light and dark diagonals swapped.
                                pattern = new byte[] {
                                                0x00,0x00,0x00,0xFF,
                                                0x00,0x00,0x00,0xFF,
                                                0x00,0x00,0x00,0xFF,
                                                0x00,0x00,0x00,0xFF};
                                pattern[0] = ((byte)((255 - darkColor.B)));
                                pattern[1] = ((byte)((255 - darkColor.G)));
                                pattern[2] = ((byte)((255 - darkColor.R)));
                                pattern[4] = ((byte)((255 - lightColor.B)));
                                pattern[5] = ((byte)((255 - lightColor.G)));
                                pattern[6] = ((byte)((255 - lightColor.R)));
                                pattern[8] = ((byte)((255 - lightColor.B)));
                                pattern[9] = ((byte)((255 - lightColor.G)));
                                pattern[10] = ((byte)((255 - lightColor.R)));
                                pattern[12] = ((byte)((255 - darkColor.B)));
                                pattern[13] = ((byte)((255 - darkColor.G)));
                                pattern[14] = ((byte)((255 - darkColor.R)));
                            }
                            else {
                                pattern = new byte[] {
                                                0x00,0x00,0x00,0xFF,
                                                0x00,0x00,0x00,0xFF,
                                                0x00,0x00,0x00,0xFF,
                                                0x00,0x00,0x00,0xFF};
                                pattern[0] = darkColor.B;
                                pattern[1] = darkColor.G;
                                pattern[2] = darkColor.R;
                                pattern[4] = lightColor.B;
                                pattern[5] = lightColor.G;
                                pattern[6] = lightColor.R;
                                pattern[8] = lightColor.B;
                                pattern[9] = lightColor.G;
                                pattern[10] = lightColor.R;
                                pattern[12] = darkColor.B;
                                pattern[13] = darkColor.G;
                                pattern[14] = darkColor.R;
                            }
                        }
                        // Pinned so the array cannot move while CreateBitmap reads it through the
                        // raw address; the handle is freed only after the brush and bitmap are
                        // deleted.
                        System.Runtime.InteropServices.GCHandle gcHandle = System.Runtime.InteropServices.GCHandle.Alloc(pattern, System.Runtime.InteropServices.GCHandleType.Pinned);
                        uint patcopy = 0x00F00021;
                        // bpp is 32 here, since this branch runs only without a theme, where the
                        // format is Bgr32; that matches the four bytes per pattern pixel.
                        IntPtr bitmap = NativeChromeBase.CreateBitmap(2, 2, 1, ((uint)(bpp)), gcHandle.AddrOfPinnedObject());
                        IntPtr brush = NativeChromeBase.CreatePatternBrush(bitmap);
                        // The pattern brush is selected into mdc for PatBlt, which fills the whole
                        // bitmap with the selected brush; it is deselected again so it can be
                        // deleted.
                        IntPtr oldBrush = NativeChromeBase.SelectObject(mdc, brush);
                        NativeChromeBase.SetBrushOrgEx(NativeChromeBase.hdc, 0, 0, System.IntPtr.Zero);
                        NativeChromeBase.PatBlt(mdc, 0, 0, rect.Width, rect.Height, patcopy);
                        NativeChromeBase.SelectObject(mdc, oldBrush);
                        NativeChromeBase.DeleteObject(brush);
                        NativeChromeBase.DeleteObject(bitmap);
                        gcHandle.Free();
                    }
                }
                NativeChromeBase.SelectObject(mdc, oldBitmap);
            }
            // Wraps each section as a BitmapSource only after all states have been drawn into it.
            for (int i = 1; i < images.Length; i++) {
                BitmapSource source = Imaging.CreateBitmapSourceFromMemorySection(memsections[i - 1], rc.Width, rc.Height, format, stride, 0);
                // In the case without a theme and the case before major version 6, the pixels are
                // copied out so alpha can be rebuilt in a new Bgra32 bitmap.
                if ((NativeScrollBarChromeBase.hTheme == System.IntPtr.Zero) || (System.Environment.OSVersion.Version.Major < 6)) {
                    byte[] pixels = new byte[(rc.Height * stride)];
                    source.CopyPixels(pixels, stride, 0);
                    for (int j = 0; (j < (pixels.Length / 4)); j++) {
                        // Bytes come in B, G, R, A order. A pixel whose first three bytes are 255,
                        // 0 and 255 keeps the alpha it already has; every other pixel is made
                        // fully opaque.
                        if (!((pixels[(j * 4)] == 255) && (pixels[((j * 4) + 1)] == 0) && (pixels[((j * 4) + 2)] == 255))) {
                            pixels[((j * 4) + 3)] = 255;
                        }
                    }
                    // BitmapSource.Create copies the pixel array, so this image no longer depends
                    // on the memory section. It uses the base class's DPIX and DPIY.
                    source = BitmapSource.Create(rc.Width, rc.Height, NativeChromeBase.DPIX, NativeChromeBase.DPIY, PixelFormats.Bgra32, null, pixels, stride);
                }
                images[i] = source;
            }
        }
        
    }
}
