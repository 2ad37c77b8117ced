/*
 * Attaches touch handlers to a Slider when IsEnabled is set, and then drives the slider's value
 * itself from single-finger gestures instead of letting the Slider follow the finger. A touch-down
 * records the starting state and captures the finger. Early movement is then classified either as
 * a horizontal drag or as a vertical swipe. A drag adds to an accumulated value, scaled by how far
 * the finger is from the track and then quantized to a step. A swipe scrolls the nearest ancestor
 * ScrollViewer. Per-slider state lives in a private attached property, while the floating readout
 * is one static popup shared by every slider. On lift, a drag is pinned to a value from recent
 * history, a tap may complete a double-tap reset, and cleanup releases the scroll lock and hides
 * the readout.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace LandaLor.Controls;

/// <summary>
/// Attached behavior for Slider controls to support touch-friendly precision sliding.
/// Features:
/// - No snap/jump on touch release (pinning release value).
/// - Dynamic vertical precision scaling (moving the finger away from the track slows the slide for fine tuning).
/// - Double-tap on the slider to snap to default value.
/// - Floating modern dark HUD displaying live value and active speed multiplier.
/// - Scroll lock (TouchScrollLockScope) to prevent panning/touch-bounce during horizontal slide.
/// </summary>
public static class TouchPrecisionSliderBehavior
{
    /// <summary>
    /// Defaults to false, so no handlers are attached until a slider opts in; the change callback
    /// does all the wiring.
    /// </summary>
    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached(
            "IsEnabled",
            typeof(bool),
            typeof(TouchPrecisionSliderBehavior),
            new PropertyMetadata(false, OnIsEnabledChanged));

    /// <summary>
    /// NaN means unset; ResolveDefaultValue then infers a default from the slider's range.
    /// </summary>
    public static readonly DependencyProperty DefaultValueProperty =
        DependencyProperty.RegisterAttached(
            "DefaultValue",
            typeof(double),
            typeof(TouchPrecisionSliderBehavior),
            new PropertyMetadata(double.NaN));

    /// <summary>
    /// An empty or null format makes FormatSliderValue fall back to its range-based rules; a
    /// non-empty format is applied with the invariant culture.
    /// </summary>
    public static readonly DependencyProperty ValueFormatProperty =
        DependencyProperty.RegisterAttached(
            "ValueFormat",
            typeof(string),
            typeof(TouchPrecisionSliderBehavior),
            new PropertyMetadata(""));

    /// <summary>
    /// Appended verbatim after the formatted number, with no separator added.
    /// </summary>
    public static readonly DependencyProperty UnitSuffixProperty =
        DependencyProperty.RegisterAttached(
            "UnitSuffix",
            typeof(string),
            typeof(TouchPrecisionSliderBehavior),
            new PropertyMetadata(""));

    /// <summary>
    /// NaN or any value of zero or below makes QuantizeValue derive a step from the slider's own
    /// settings.
    /// </summary>
    public static readonly DependencyProperty StepSizeProperty =
        DependencyProperty.RegisterAttached(
            "StepSize",
            typeof(double),
            typeof(TouchPrecisionSliderBehavior),
            new PropertyMetadata(double.NaN));

    public static bool GetIsEnabled(DependencyObject obj) => (bool)obj.GetValue(IsEnabledProperty);
    public static void SetIsEnabled(DependencyObject obj, bool value) => obj.SetValue(IsEnabledProperty, value);

    public static double GetDefaultValue(DependencyObject obj) => (double)obj.GetValue(DefaultValueProperty);
    public static void SetDefaultValue(DependencyObject obj, double value) => obj.SetValue(DefaultValueProperty, value);

    public static string GetValueFormat(DependencyObject obj) => (string)obj.GetValue(ValueFormatProperty);
    public static void SetValueFormat(DependencyObject obj, string value) => obj.SetValue(ValueFormatProperty, value);

    public static string GetUnitSuffix(DependencyObject obj) => (string)obj.GetValue(UnitSuffixProperty);
    public static void SetUnitSuffix(DependencyObject obj, string value) => obj.SetValue(UnitSuffixProperty, value);

    public static double GetStepSize(DependencyObject obj) => (double)obj.GetValue(StepSizeProperty);
    public static void SetStepSize(DependencyObject obj, double value) => obj.SetValue(StepSizeProperty, value);

    /// <summary>
    /// Objects that are not Slider are ignored without error.
    /// </summary>
    private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not Slider slider)
            return;

        // Removing first means that setting true twice still leaves exactly one subscription per
        // event, because removing a handler that is not attached does nothing.
        slider.PreviewTouchDown -= OnPreviewTouchDown;
        slider.PreviewTouchMove -= OnPreviewTouchMove;
        slider.PreviewTouchUp -= OnPreviewTouchUp;
        slider.LostTouchCapture -= OnLostTouchCapture;
        slider.Unloaded -= OnSliderUnloaded;

        if ((bool)e.NewValue)
        {
            slider.PreviewTouchDown += OnPreviewTouchDown;
            slider.PreviewTouchMove += OnPreviewTouchMove;
            slider.PreviewTouchUp += OnPreviewTouchUp;
            slider.LostTouchCapture += OnLostTouchCapture;
            slider.Unloaded += OnSliderUnloaded;
        }
    }

    /// <summary>
    /// Per-slider touch state is stored on the slider itself, so this static class can serve many
    /// sliders at once; it is created lazily by GetOrCreateState.
    /// </summary>
    private static readonly DependencyProperty StateProperty =
        DependencyProperty.RegisterAttached("TouchState", typeof(SliderTouchState), typeof(TouchPrecisionSliderBehavior), new PropertyMetadata(null));

    /// <summary>
    /// Mutable gesture state for one slider. The gesture fields are reset on every touch-down and
    /// cleanup, while the tap fields survive between touches so that a second tap can be matched to
    /// the first.
    /// </summary>
    private sealed class SliderTouchState
    {
        /// <summary>
        /// Null when no finger is being tracked; while it is set, every other touch id is ignored.
        /// </summary>
        public int? ActiveTouchId;
        public Point DownPos;
        public Point LastPos;
        /// <summary>
        /// Unquantized running value, kept apart from slider.Value so that moves smaller than a
        /// step still add up. With step 1, starting at 10 and two moves of +0.3, the accumulator
        /// goes 10.3 and then 10.6, while the slider shows 10 and then 11. Rounding each move
        /// separately would stay at 10.
        /// </summary>
        public double AccumulatedValue;
        public double StartValue;
        public bool IsHorizontalLocked;
        public bool IsVerticalScrolling;
        public ScrollViewer? ParentScrollViewer;
        public double ParentScrollStartOffset;
        public Point ParentScrollStartPoint;
        public TouchScrollLockScope? ScrollLock;
        /// <summary>
        /// Zero means there is no pending first tap.
        /// </summary>
        public long LastTapTimeMs;
        public Point LastTapPos;
        /// <summary>
        /// Timestamped values of the drag, capped at 16 entries with the oldest dropped, and read
        /// on release by GetStableLiftOffValue.
        /// </summary>
        public readonly List<(long Ms, double Value)> ValueHistory = new(16);
    }

    private static SliderTouchState GetOrCreateState(Slider slider)
    {
        var state = slider.GetValue(StateProperty) as SliderTouchState;
        if (state != null)
            return state;
        state = new SliderTouchState();
        slider.SetValue(StateProperty, state);
        return state;
    }

    /// <summary>
    /// Ends any gesture still in progress if the slider leaves the tree, so the scroll lock is
    /// disposed and the shared readout is hidden.
    /// </summary>
    private static void OnSliderUnloaded(object sender, RoutedEventArgs e)
    {
        if (sender is Slider slider)
        {
            var state = slider.GetValue(StateProperty) as SliderTouchState;
            if (state != null)
                CleanupTouch(slider, state);
        }
    }

    private static void OnPreviewTouchDown(object sender, TouchEventArgs e)
    {
        if (sender is not Slider slider || !slider.IsEnabled)
            return;

        var state = GetOrCreateState(slider);
        // A second finger is not marked handled, so it continues through normal routing.
        if (state.ActiveTouchId != null)
            return; // Support only single finger

        var touchPoint = e.GetTouchPoint(slider);
        state.ActiveTouchId = e.TouchDevice.Id;
        state.DownPos = touchPoint.Position;
        state.LastPos = touchPoint.Position;
        state.StartValue = slider.Value;
        state.AccumulatedValue = slider.Value;
        state.IsHorizontalLocked = false;
        state.IsVerticalScrolling = false;
        state.ValueHistory.Clear();
        // Seeds the history with the starting value, so a short drag still has an older entry to
        // compare against on release.
        state.ValueHistory.Add((AdaptiveTouchSmoother.GetTimestampMs(), slider.Value));

        // Look up parent scroll viewer to coordinate parent panel scrolling
        state.ParentScrollViewer = FindAncestorScrollViewer(slider);
        // The start offset and point are taken in the scroll viewer's coordinates, because the
        // slider itself moves while the parent scrolls and slider-relative positions would drift.
        if (state.ParentScrollViewer != null)
        {
            state.ParentScrollStartOffset = state.ParentScrollViewer.VerticalOffset;
            state.ParentScrollStartPoint = e.GetTouchPoint(state.ParentScrollViewer).Position;
        }

        // Lock scroll via touch activity guard to prevent window drift during horizontal slide
        state.ScrollLock?.Dispose();
        // Any earlier scope is disposed first, so a slider never holds more than one lock.
        state.ScrollLock = new TouchScrollLockScope(slider);

        // Capture touch so we lock with slider
        try { slider.CaptureTouch(e.TouchDevice); } catch { }
        // Marking the preview event handled keeps the Slider's own touch handling from moving the
        // thumb to the finger.
        e.Handled = true;
    }

    private static void OnPreviewTouchMove(object sender, TouchEventArgs e)
    {
        if (sender is not Slider slider)
            return;

        var state = GetOrCreateState(slider);
        // Moves from other fingers, and moves after cleanup has cleared ActiveTouchId, never match
        // and are ignored.
        if (state.ActiveTouchId != e.TouchDevice.Id)
            return;

        var currentPos = e.GetTouchPoint(slider).Position;
        // Measured from the down position, so classification uses total travel since the touch
        // started rather than the change per event.
        var dx = currentPos.X - state.DownPos.X;
        var dy = currentPos.Y - state.DownPos.Y;

        if (!state.IsHorizontalLocked && !state.IsVerticalScrolling)
        {
            var absX = Math.Abs(dx);
            var absY = Math.Abs(dy);

            // Dead zone: travel under 5 px on both axes commits to nothing and is swallowed.
            if (absX < 5 && absY < 5)
            {
                e.Handled = true;
                return;
            }

            // A vertical swipe needs dy greater than 1.45 times dx, at least 10 px of dy, and a
            // parent with more than 2 px to scroll. For example, dx 6 and dy 12 scrolls the
            // parent, while dx 6 and dy 8 locks horizontal. With dx 3 and dy 8, neither branch
            // matches, the event is left unhandled, and the next move is classified again.
            if (absY > absX * 1.45 && absY >= 10 && state.ParentScrollViewer != null && state.ParentScrollViewer.ScrollableHeight > 2)
            {
                // Gesture dominant is vertical scrolling; unlock slider and drive the parent scroll viewer
                state.IsVerticalScrolling = true;
            }
            else if (absX >= 5)
            {
                // The locking move only sets LastPos and changes no value, so the pixels used to
                // detect direction do not cause a jump; the readout opens at the base 0.65 speed.
                state.IsHorizontalLocked = true;
                state.LastPos = currentPos;
                ShowOrUpdateHud(slider, currentPos, slider.Value, 0.65);
                e.Handled = true;
                return;
            }
        }

        // Scrolling uses total displacement rather than increments. Starting at offset 200, a
        // finger moved 30 px down gives 170, clamped to the range from 0 to ScrollableHeight.
        if (state.IsVerticalScrolling && state.ParentScrollViewer != null)
        {
            var currentParentPos = e.GetTouchPoint(state.ParentScrollViewer).Position;
            var parentDy = currentParentPos.Y - state.ParentScrollStartPoint.Y;
            state.ParentScrollViewer.ScrollToVerticalOffset(Math.Clamp(state.ParentScrollStartOffset - parentDy, 0, state.ParentScrollViewer.ScrollableHeight));
            e.Handled = true;
            return;
        }

        if (state.IsHorizontalLocked)
        {
            // Measured from the previous move, so a change of multiplier only affects movement
            // made after it.
            var deltaX = currentPos.X - state.LastPos.X;
            state.LastPos = currentPos;

            // Vertical distance from the track's center line influences speed:
            // - Standard slide (0.65x speed): baseline horizontal scaling.
            // - Distance >= 38 px (0.25x speed): fine-tune precision.
            // - Distance >= 90 px (0.1x speed): extreme fine-tuning.
            // Both up and down scales apply (sensitivity decreases as distance increases).
            var absVerticalDistance = Math.Abs(currentPos.Y - slider.ActualHeight * 0.5);
            var multiplier = GetPrecisionMultiplier(absVerticalDistance);

            // Map horizontal grip movement to speed on track
            var activeWidth = Math.Max(110, slider.ActualWidth - 44);
            // Pixels map to value over the slider width minus 44, with a floor of 110. A width of
            // 344 gives 300, so 30 px on a 0–100 range moves 6.5 at 0.65 speed and 1 at 0.1 speed.
            var rangeSpan = slider.Maximum - slider.Minimum;
            // A range of zero or below leaves the value and history untouched, but the move is
            // still handled.
            if (rangeSpan > 0)
            {
                var valueDelta = (deltaX / activeWidth) * rangeSpan * multiplier;
                // Clamping the accumulator stops it from winding up past either end, so reversing
                // direction at a limit responds at once.
                state.AccumulatedValue = Math.Clamp(state.AccumulatedValue + valueDelta, slider.Minimum, slider.Maximum);

                // Quantize value to keep smooth discrete steps
                var quantized = QuantizeValue(slider, state.AccumulatedValue);
                // The tolerance skips setting Value when quantizing gives the same result, so
                // ValueChanged is not raised for nothing.
                if (Math.Abs(slider.Value - quantized) > 0.000001)
                {
                    slider.Value = quantized;
                }

                // Record value history
                var now = AdaptiveTouchSmoother.GetTimestampMs();
                // Records the quantized value shown on the slider, not the accumulator, because
                // release pinning restores one of these values.
                state.ValueHistory.Add((now, slider.Value));
                if (state.ValueHistory.Count > 16)
                    state.ValueHistory.RemoveAt(0);

                ShowOrUpdateHud(slider, currentPos, slider.Value, multiplier);
            }
            e.Handled = true;
        }
    }

    private static void OnPreviewTouchUp(object sender, TouchEventArgs e)
    {
        if (sender is not Slider slider)
            return;

        var state = GetOrCreateState(slider);
        if (state.ActiveTouchId != e.TouchDevice.Id)
            return;

        var now = AdaptiveTouchSmoother.GetTimestampMs();

        // Only drags are pinned; vertical swipes fall through to cleanup without changing the
        // value, and anything else is treated as a tap.
        if (state.IsHorizontalLocked)
        {
            // Resolve stable lift-off value inside 50ms window to pin slider and prevent snapping/jumps
            var releaseValue = GetStableLiftOffValue(slider, state, now);
            if (Math.Abs(slider.Value - releaseValue) > 0.000001)
            {
                slider.Value = releaseValue;
            }
        }
        else if (!state.IsVerticalScrolling)
        {
            // Handled as tap: check for double-tap on the slider
            var tapPos = e.GetTouchPoint(slider).Position;
            var distToLast = (tapPos - state.LastTapPos).Length;
            // A double tap needs a pending first tap no more than 340 ms earlier (in
            // GetTimestampMs units) and within 26 px of it.
            if (state.LastTapTimeMs > 0 && (now - state.LastTapTimeMs) <= 340 && distToLast <= 26)
            {
                // Double-tap! Snap back to default value
                state.LastTapTimeMs = 0;
                // LastTapTimeMs was cleared just above, so a third quick tap starts a new pair
                // instead of resetting again.
                var defaultVal = ResolveDefaultValue(slider);
                // A NaN default makes a double tap do nothing, and no readout is shown.
                if (!double.IsNaN(defaultVal))
                {
                    // Clamped because an explicit DefaultValue or an inferred one may lie outside
                    // the slider's range.
                    slider.Value = Math.Clamp(defaultVal, slider.Minimum, slider.Maximum);
                    ShowBriefResetHud(slider, tapPos, slider.Value);
                }
            }
            else
            {
                // A tap that does not complete a pair becomes the first tap of a new one.
                state.LastTapTimeMs = now;
                state.LastTapPos = tapPos;
            }
        }

        // Capture is released before cleanup; CleanupTouch only resets fields, disposes a lock it
        // then nulls, and hides the readout only when it is open, so running it again from
        // LostTouchCapture does no harm.
        try { slider.ReleaseTouchCapture(e.TouchDevice); } catch { }
        CleanupTouch(slider, state);
        e.Handled = true;
    }

    /// <summary>
    /// Ends the gesture when capture is lost without a normal touch-up; no release pinning or tap
    /// detection runs on this path.
    /// </summary>
    private static void OnLostTouchCapture(object sender, TouchEventArgs e)
    {
        if (sender is Slider slider)
        {
            var state = slider.GetValue(StateProperty) as SliderTouchState;
            if (state != null && state.ActiveTouchId == e.TouchDevice.Id)
            {
                CleanupTouch(slider, state);
            }
        }
    }

    /// <summary>
    /// Clears the gesture fields but keeps the tap fields and value history, and hides the shared
    /// readout whichever slider opened it.
    /// </summary>
    private static void CleanupTouch(Slider slider, SliderTouchState state)
    {
        state.ActiveTouchId = null;
        state.IsHorizontalLocked = false;
        state.IsVerticalScrolling = false;
        state.ParentScrollViewer = null;
        state.ScrollLock?.Dispose();
        state.ScrollLock = null;
        HideHud();
    }

    // -- Bubble Grip Math ----------------------------------------
    private static double GetPrecisionMultiplier(double absVerticalDistancePx)
    {
        // Boundaries are inclusive: 38 px already gives 0.25, and 37.9 px still gives 0.65.
        if (absVerticalDistancePx >= 90) return 0.1;   // Extreme fine-tuning
        if (absVerticalDistancePx >= 38) return 0.25;  // Fine-tuning
        return 0.65;                                   // Smooth base scaling
    }

    /// <summary>
    /// Step priority: an explicit StepSize, then TickFrequency when snapping is on, then a
    /// fractional SmallChange, then 1 for ranges of 10 or more, else 0.05.
    /// </summary>
    private static double QuantizeValue(Slider slider, double rawValue)
    {
        var step = GetStepSize(slider);
        if (double.IsNaN(step) || step <= 0)
        {
            if (slider.IsSnapToTickEnabled && slider.TickFrequency > 0)
            {
                step = slider.TickFrequency;
            }
            else if (slider.SmallChange > 0 && slider.SmallChange < 1)
            {
                step = slider.SmallChange;
            }
            else if ((slider.Maximum - slider.Minimum) >= 10)
            {
                step = 1.0;
            }
            else
            {
                step = 0.05; // default fine grain sub-step for ranges like 0.5 - 2.0
            }
        }

        // Steps are counted from Minimum, so the grid lines up with the low end. With min 0.5,
        // step 0.05 and raw 1.2337: (0.7337 / 0.05) = 14.674, which rounds to 15, giving 0.75 +
        // 0.5 = 1.25. Exact half-steps round to an even step count, as Math.Round does by default.
        var snapped = Math.Round((rawValue - slider.Minimum) / step) * step + slider.Minimum;
        // Trims binary noise such as 1.2500000000000002 so that equality checks and displayed
        // values stay exact.
        snapped = Math.Round(snapped, 4); // prevent floating point jitter
        return Math.Clamp(snapped, slider.Minimum, slider.Maximum);
    }

    /// <summary>
    /// Takes the newest history entry at least 50 ms older than the release and returns it if it
    /// lies within 3.5% of the range of the last value; otherwise it returns the last value. On
    /// 0–100, with 40 at t=900, 42 at t=960 and release at 1000, the target is 950, so 40 is chosen
    /// because the gap of 2 is within 3.5. If every entry is newer than the target, the last value
    /// is kept.
    /// </summary>
    private static double GetStableLiftOffValue(Slider slider, SliderTouchState state, long releaseMs)
    {
        if (state.ValueHistory.Count < 2)
            return slider.Value;

        var last = state.ValueHistory[state.ValueHistory.Count - 1].Value;
        var window = 50; // ms
        var targetTime = releaseMs - window;
        double stable = last;

        for (var i = state.ValueHistory.Count - 1; i >= 0; i--)
        {
            if (state.ValueHistory[i].Ms <= targetTime)
            {
                stable = state.ValueHistory[i].Value;
                break;
            }
        }

        // Spans under 1 are treated as 1, so the tolerance never drops below 0.035; a 0.5–2.0
        // range gives 0.0525.
        var totalRange = Math.Max(1.0, slider.Maximum - slider.Minimum);
        if (Math.Abs(last - stable) <= totalRange * 0.035)
        {
            return stable;
        }
        return last;
    }

    /// <summary>
    /// An explicit DefaultValue always wins. Otherwise the checks run in order, so any range that
    /// crosses zero yields 0 before the other patterns are tried.
    /// </summary>
    public static double ResolveDefaultValue(Slider slider)
    {
        var defaultVal = GetDefaultValue(slider);
        if (!double.IsNaN(defaultVal))
            return defaultVal;

        // 1. Detect exposure compensation: min < 0 and max > 0 -> 0
        if (slider.Minimum < 0 && slider.Maximum > 0)
            return 0.0;

        // 2. Detect zoom: 0.5 to 2.0 -> 1.0
        if (Math.Abs(slider.Minimum - 0.5) < 0.01 && Math.Abs(slider.Maximum - 2.0) < 0.01)
            return 1.0;

        // 3. Brightness/contrast/saturation: 50 to 150 -> 100
        if (Math.Abs(slider.Minimum - 50.0) < 0.01 && Math.Abs(slider.Maximum - 150.0) < 0.01)
            return 100.0;

        // NaN tells callers that no default applies.
        return double.NaN;
    }

    // -- HUD Popup -------------------------------------------
    private static Popup? _hudPopup;
    /// <summary>
    /// The popup and its parts are static, so one readout is moved between sliders through
    /// PlacementTarget; EnsureHud builds them only once.
    /// </summary>
    private static TextBlock? _hudValueText;
    private static TextBlock? _hudSpeedBadge;
    private static Border? _hudSpeedBorder;

    /// <summary>
    /// Builds the readout tree the first time it is needed; later calls return at once because
    /// _hudPopup is already set.
    /// </summary>
    private static void EnsureHud()
    {
        if (_hudPopup != null)
            return;

        _hudValueText = new TextBlock
        {
            Foreground = Brushes.White,
            FontSize = 14,
            FontWeight = FontWeights.Bold,
            VerticalAlignment = VerticalAlignment.Center
        };

        _hudSpeedBadge = new TextBlock
        {
            Foreground = Brushes.White,
            FontSize = 10.5,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };

        _hudSpeedBorder = new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(7, 2, 7, 2),
            Margin = new Thickness(8, 0, 0, 0),
            Background = new SolidColorBrush(Color.FromRgb(124, 58, 237)), // purple baseline
            Child = _hudSpeedBadge
        };

        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                _hudValueText,
                _hudSpeedBorder
            }
        };

        // Not hit-testable, so the readout never intercepts the touches it floats over.
        var wrapper = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(236, 23, 36, 81)), // Dark glass navy
            BorderBrush = new SolidColorBrush(Color.FromArgb(90, 255, 255, 255)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(12, 6, 10, 6),
            IsHitTestVisible = false,
            Child = panel,
            Effect = new DropShadowEffect
            {
                BlurRadius = 16,
                ShadowDepth = 3,
                Opacity = 0.28,
                Color = Colors.Black
            }
        };

        // AllowsTransparency lets the rounded corners and shadow show over the window. StaysOpen
        // keeps the popup from closing on outside input, so only HideHud closes it. Relative
        // placement measures offsets from the slider's top-left corner.
        _hudPopup = new Popup
        {
            AllowsTransparency = true,
            Placement = PlacementMode.Relative,
            IsHitTestVisible = false,
            StaysOpen = true,
            Child = wrapper
        };
    }

    private static void ShowOrUpdateHud(Slider slider, Point touchPosInSlider, double value, double speedMultiplier)
    {
        EnsureHud();
        if (_hudPopup == null || _hudValueText == null || _hudSpeedBadge == null || _hudSpeedBorder == null)
            return;

        // The badge is chosen by band: 0.12 or less and 0.3 or less catch the 0.1 and 0.25
        // multipliers, and anything else gets the base style.
        _hudValueText.Text = FormatSliderValue(slider, value);

        // Dynamic color & speed badges
        if (speedMultiplier <= 0.12)
        {
            _hudSpeedBadge.Text = "Vi chỉnh 0.1x";
            _hudSpeedBorder.Background = new SolidColorBrush(Color.FromRgb(16, 185, 129)); // green
        }
        else if (speedMultiplier <= 0.3)
        {
            _hudSpeedBadge.Text = "Siêu chậm 0.25x";
            _hudSpeedBorder.Background = new SolidColorBrush(Color.FromRgb(124, 58, 237)); // purple
        }
        else
        {
            _hudSpeedBadge.Text = "Kéo êm · Kéo lên/xuống để chậm";
            _hudSpeedBorder.Background = new SolidColorBrush(Color.FromArgb(80, 255, 255, 255)); // muted glass
        }

        _hudPopup.PlacementTarget = slider;
        // The left edge sits 65 px left of the finger, clamped between −20 and width minus 90,
        // with an upper limit of at least 0. On a 300 px slider, a finger at x=20 gives −20 and a
        // finger at x=280 gives 210; the −56 vertical offset places the readout above the slider.
        _hudPopup.HorizontalOffset = Math.Clamp(touchPosInSlider.X - 65, -20, Math.Max(0, slider.ActualWidth - 90));
        _hudPopup.VerticalOffset = -56;
        // Opening only when closed means that frequent updates during a drag just reposition the
        // popup and change its text.
        if (!_hudPopup.IsOpen)
        {
            _hudPopup.IsOpen = true;
        }
    }

    /// <summary>
    /// Shows the reset readout and closes it after 850 ms through its own timer.
    /// </summary>
    private static void ShowBriefResetHud(Slider slider, Point pos, double value)
    {
        EnsureHud();
        if (_hudPopup == null || _hudValueText == null || _hudSpeedBadge == null || _hudSpeedBorder == null)
            return;

        _hudValueText.Text = FormatSliderValue(slider, value);
        _hudSpeedBadge.Text = "Đã đặt mặc định";
        _hudSpeedBorder.Background = new SolidColorBrush(Color.FromRgb(16, 185, 129)); // success green

        _hudPopup.PlacementTarget = slider;
        _hudPopup.HorizontalOffset = Math.Clamp(pos.X - 65, -20, Math.Max(0, slider.ActualWidth - 90));
        _hudPopup.VerticalOffset = -56;
        _hudPopup.IsOpen = true;

        // Delayed hide
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(850) };
        // Each call makes its own timer, which stops on its first tick, so it hides the readout
        // only once.
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            HideHud();
        };
        timer.Start();
    }

    /// <summary>
    /// Does nothing if the readout was never built or is already closed.
    /// </summary>
    private static void HideHud()
    {
        if (_hudPopup != null && _hudPopup.IsOpen)
        {
            _hudPopup.IsOpen = false;
        }
    }

    /// <summary>
    /// Priority: a custom format, then two decimals for a fractional SmallChange, then a signed
    /// whole number for ranges that cross zero, else a plain whole number; all use the invariant
    /// culture. For −3..3, 1.6 shows "+2", and −0.4 rounds to 0 and shows "0" with no sign.
    /// </summary>
    public static string FormatSliderValue(Slider slider, double value)
    {
        var customFormat = GetValueFormat(slider);
        var suffix = GetUnitSuffix(slider);

        string text;
        if (!string.IsNullOrEmpty(customFormat))
        {
            text = value.ToString(customFormat, CultureInfo.InvariantCulture);
        }
        else if (slider.SmallChange > 0 && slider.SmallChange < 1)
        {
            text = value.ToString("F2", CultureInfo.InvariantCulture);
        }
        else if (slider.Minimum < 0 && slider.Maximum > 0)
        {
            var iv = (int)Math.Round(value);
            text = iv > 0 ? $"+{iv}" : iv.ToString(CultureInfo.InvariantCulture);
        }
        else
        {
            text = ((int)Math.Round(value)).ToString(CultureInfo.InvariantCulture);
        }

        return string.IsNullOrEmpty(suffix) ? text : text + suffix;
    }

    /// <summary>
    /// The walk starts at the element itself, tries the visual parent first and the logical parent
    /// as a fallback, and returns null if the top is reached or a lookup throws.
    /// </summary>
    private static ScrollViewer? FindAncestorScrollViewer(DependencyObject current)
    {
        var parent = current;
        while (parent != null)
        {
            if (parent is ScrollViewer sv)
                return sv;
            try
            {
                parent = System.Windows.Media.VisualTreeHelper.GetParent(parent) ?? LogicalTreeHelper.GetParent(parent);
            }
            catch
            {
                break;
            }
        }
        return null;
    }
}
