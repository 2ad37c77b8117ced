/*
 * Drives a bound Slider from two RepeatButtons and shows its value in a pill between them.
 * Changing TargetSlider, Loaded and Unloaded all move the ValueChanged and IsEnabledChanged
 * subscriptions between sliders. Every change then funnels into SyncFromSlider, which rewrites the
 * text and enables each button only while the value can still move that way. A press on either
 * button records a hold start time, ComputeEffectiveStep reads it on each repeated Click, and
 * releasing clears it. A mouse double-click and a timed touch double-tap both lead to
 * ResetToDefault.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using LandaLor.Controls;

namespace LandaLor.Components;

/// <summary>
/// Replacement for slider tick marks. Shows the current value in a tappable
/// pill with <c>-</c> / <c>+</c> buttons around it that nudge the bound
/// <see cref="TargetSlider"/> by a configurable step.
/// </summary>
/// <remarks>
/// Behaviour details that matter for kiosk use:
/// <list type="bullet">
///   <item>Hold-to-auto-repeat with ramping step size (1 -> 2 -> 5) so long
///         press crosses a wide range quickly but still allows precision.</item>
///   <item>Double tap on the pill resets to <see cref="DefaultValue"/>
///         (or the slider's <c>DefaultValue</c> if attached).</item>
/// </list>
/// </remarks>
public partial class SliderFineStepper : UserControl
{
    /// <summary>
    /// Timestamp of the current press on either button, or 0 when nothing is held, in which case
    /// ComputeEffectiveStep uses the base step. Both buttons share this one field.
    /// </summary>
    private long _holdStartMs;

    // Tracks the timestamp of the last touch-down on the value pill so the
    // practical double-tap reset also works with fingers (where the native
    // dbl-click heuristic is too fragile).
    private long _lastPillTapMs;

    public static readonly DependencyProperty TargetSliderProperty =
        DependencyProperty.Register(
            nameof(TargetSlider),
            typeof(Slider),
            typeof(SliderFineStepper),
            new PropertyMetadata(null, OnTargetSliderChanged));

    /// <summary>
    /// Base amount per click. Zero or negative falls back to 1 in ComputeEffectiveStep. A value
    /// strictly between 0 and 1 also switches the display to two decimals when no ValueFormat is
    /// set.
    /// </summary>
    public static readonly DependencyProperty StepProperty =
        DependencyProperty.Register(
            nameof(Step),
            typeof(double),
            typeof(SliderFineStepper),
            new PropertyMetadata(1.0));

    /// <summary>
    /// NaN means unset, so ResetToDefault falls back to the slider-side default.
    /// </summary>
    public static readonly DependencyProperty DefaultValueProperty =
        DependencyProperty.Register(
            nameof(DefaultValue),
            typeof(double),
            typeof(SliderFineStepper),
            new PropertyMetadata(double.NaN));

    /// <summary>
    /// A numeric format string applied with the invariant culture; when non-empty it overrides
    /// every built-in format. Changing it or Suffix refreshes the text at once.
    /// </summary>
    public static readonly DependencyProperty ValueFormatProperty =
        DependencyProperty.Register(
            nameof(ValueFormat),
            typeof(string),
            typeof(SliderFineStepper),
            new PropertyMetadata(string.Empty, OnDisplayFormatChanged));

    public static readonly DependencyProperty SuffixProperty =
        DependencyProperty.Register(
            nameof(Suffix),
            typeof(string),
            typeof(SliderFineStepper),
            new PropertyMetadata(string.Empty, OnDisplayFormatChanged));

    public Slider? TargetSlider
    {
        get => (Slider?)GetValue(TargetSliderProperty);
        set => SetValue(TargetSliderProperty, value);
    }

    public double Step
    {
        get => (double)GetValue(StepProperty);
        set => SetValue(StepProperty, value);
    }

    public double DefaultValue
    {
        get => (double)GetValue(DefaultValueProperty);
        set => SetValue(DefaultValueProperty, value);
    }

    public string ValueFormat
    {
        get => (string)GetValue(ValueFormatProperty);
        set => SetValue(ValueFormatProperty, value);
    }

    public string Suffix
    {
        get => (string)GetValue(SuffixProperty);
        set => SetValue(SuffixProperty, value);
    }

    public SliderFineStepper()
    {
        InitializeComponent();

        // Loaded can fire more than once for the same control, and attaching again stays harmless
        // because AttachSlider unsubscribes first. Unloaded detaches so the slider's events no
        // longer reach a control that is off screen.
        Loaded += (_, _) =>
        {
            AttachSlider(TargetSlider);
            SyncFromSlider();
        };

        Unloaded += (_, _) =>
        {
            DetachSlider(TargetSlider);
        };
    }

    private static void OnTargetSliderChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not SliderFineStepper control)
        {
            return;
        }

        // The old slider is detached before the new one is attached, so a swapped-out slider stops
        // driving this pill. Either value may be null.
        control.DetachSlider(e.OldValue as Slider);
        control.AttachSlider(e.NewValue as Slider);
        control.SyncFromSlider();
    }

    private static void OnDisplayFormatChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) =>
        (d as SliderFineStepper)?.SyncFromSlider();

    private void AttachSlider(Slider? slider)
    {
        if (slider is null)
        {
            return;
        }

        // Removing first keeps exactly one subscription, even when this is called repeatedly for
        // the same slider.
        slider.ValueChanged -= OnTargetSliderValueChanged;
        slider.ValueChanged += OnTargetSliderValueChanged;

        slider.IsEnabledChanged -= OnTargetSliderEnabledChanged;
        slider.IsEnabledChanged += OnTargetSliderEnabledChanged;
    }

    private void DetachSlider(Slider? slider)
    {
        if (slider is null)
        {
            return;
        }

        slider.ValueChanged -= OnTargetSliderValueChanged;
        slider.IsEnabledChanged -= OnTargetSliderEnabledChanged;
    }

    private void OnTargetSliderValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) => SyncFromSlider();

    private void OnTargetSliderEnabledChanged(object sender, DependencyPropertyChangedEventArgs e) => SyncFromSlider();

    private void SyncFromSlider()
    {
        var slider = TargetSlider;
        // Returns early when no slider is bound or the named elements are not yet assigned.
        if (slider is null || TxtValue is null)
        {
            return;
        }

        var value = slider.Value;
        string formatted;
        // Format priority is an explicit ValueFormat, then two decimals for fractional steps, then
        // signed integers for ranges crossing zero, then plain integers. For a -10..10 slider at
        // 3.4 with Step 1 the text is "+3"; with Step 0.25 it is "3.40".
        if (!string.IsNullOrEmpty(ValueFormat))
        {
            formatted = value.ToString(ValueFormat, System.Globalization.CultureInfo.InvariantCulture);
        }
        else if (Step > 0 && Step < 1)
        {
            formatted = value.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
        }
        else if (slider.Minimum < 0 && slider.Maximum > 0)
        {
            // Render positive values with a "+" prefix when the range crosses zero
            // so they are clearly distinguished from negative ones.
            var rounded = (int)Math.Round(value);
            // Zero and negative values get no prefix, since the minus sign comes from the integer
            // itself.
            formatted = rounded > 0 ? $"+{rounded}" : rounded.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
        else
        {
            formatted = ((int)Math.Round(value)).ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        TxtValue.Text = string.IsNullOrEmpty(Suffix) ? formatted : formatted + Suffix;

        var enabled = slider.IsEnabled;
        if (BtnMinus is not null)
        {
            // The 1e-6 tolerance treats a value within floating-point noise of a limit as being at
            // it. With Minimum 0, a value of 0.0000005 already disables minus. A disabled slider
            // disables both buttons.
            BtnMinus.IsEnabled = enabled && value > slider.Minimum + 1e-6;
        }

        if (BtnPlus is not null)
        {
            BtnPlus.IsEnabled = enabled && value < slider.Maximum - 1e-6;
        }
    }

    private void OnRepeatStart(object sender, MouseButtonEventArgs e) =>
        _holdStartMs = AdaptiveTouchSmoother.GetTimestampMs();

    private void OnRepeatEnd(object sender, MouseButtonEventArgs e) => _holdStartMs = 0;

    private void OnRepeatTouchStart(object sender, TouchEventArgs e) =>
        _holdStartMs = AdaptiveTouchSmoother.GetTimestampMs();

    private void OnRepeatTouchEnd(object sender, TouchEventArgs e) => _holdStartMs = 0;

    private double ComputeEffectiveStep()
    {
        // Example with Step 0.5: held 500 ms gives 0.5, held 1200 ms gives 1.0, held 2000 ms gives
        // 2.5.
        var baseStep = Step > 0 ? Step : 1;
        if (_holdStartMs <= 0)
        {
            return baseStep;
        }

        // Elapsed time is in the units of GetTimestampMs, the same clock that set the start value.
        var heldMs = AdaptiveTouchSmoother.GetTimestampMs() - _holdStartMs;
        // Ramp the step size the longer the button is held so a long press
        // crosses a wide range in a couple of seconds without losing precision
        // for short taps.
        if (heldMs > 1800)
        {
            return baseStep * 5;
        }

        if (heldMs > 950)
        {
            return baseStep * 2;
        }

        return baseStep;
    }

    private void OnMinusClick(object sender, RoutedEventArgs e) =>
        Adjust(-ComputeEffectiveStep());

    private void OnPlusClick(object sender, RoutedEventArgs e) =>
        Adjust(ComputeEffectiveStep());

    private void Adjust(double delta)
    {
        var slider = TargetSlider;
        if (slider is null || !slider.IsEnabled)
        {
            return;
        }

        // The value is clamped to the slider range and rounded to four decimals so repeated
        // fractional steps don't accumulate binary error: 0.1 + 0.2 becomes 0.3. A value of 9.5
        // plus 2 on a 0..10 slider lands on 10.
        var newValue = Math.Round(
            Math.Clamp(slider.Value + delta, slider.Minimum, slider.Maximum),
            4);

        slider.Value = newValue;
        // The explicit refresh matters when the clamped value equals the current one, because then
        // no ValueChanged fires.
        SyncFromSlider();
    }

    private void OnValuePillMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Only the second click is handled, so single clicks still pass through.
        if (e.ClickCount == 2)
        {
            ResetToDefault();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Touch screens don't reliably fire
    /// <see cref="MouseButtonEventArgs.ClickCount"/> >= 2 for two quick taps,
    /// so we additionally detect double-tap on touch-down with a 350 ms window.
    /// </summary>
    private void OnValuePillTouchDown(object sender, TouchEventArgs e)
    {
        var now = AdaptiveTouchSmoother.GetTimestampMs();
        // A second touch within 350 ms of the first resets. Clearing the timestamp makes a third
        // quick tap start a new pair. Taps at 0 and 300 ms reset; at 0 and 400 ms the second tap
        // just becomes the new first tap.
        if (_lastPillTapMs > 0 && now - _lastPillTapMs <= 350)
        {
            _lastPillTapMs = 0;
            ResetToDefault();
            e.Handled = true;
            return;
        }

        _lastPillTapMs = now;
    }

    private void ResetToDefault()
    {
        var slider = TargetSlider;
        if (slider is null || !slider.IsEnabled)
        {
            return;
        }

        // The control's DefaultValue wins over the slider-side lookup. NaN from either source
        // means there is nothing to reset to.
        var target = !double.IsNaN(DefaultValue)
            ? DefaultValue
            : TouchPrecisionSliderBehavior.ResolveDefaultValue(slider);
        if (double.IsNaN(target))
        {
            return;
        }

        // Clamped so that a default outside the current range lands on the nearest end.
        slider.Value = Math.Clamp(target, slider.Minimum, slider.Maximum);
        SyncFromSlider();
    }
}
