/*
 * Renders a label, an optional description and an on/off track whose thumb slides between two
 * positions. IsChecked is the single state. Clicking anywhere on the grid flips it and pushes it
 * straight to any binding. Every change, whatever its source, repaints the track and raises
 * CheckedChanged. DescriptionVisibility is derived from Description so an empty description takes
 * no space.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace LandaLor.Components;

/// <summary>
/// Custom toggle switch — sleek WPF replacement for the default CheckBox.
/// </summary>
public partial class ToggleSwitch : UserControl
{
    // ── Dependency Properties ────────────────────────────────────────────────

    public static readonly DependencyProperty IsCheckedProperty =
        DependencyProperty.Register(
            nameof(IsChecked),
            typeof(bool),
            typeof(ToggleSwitch),
            new FrameworkPropertyMetadata(false,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnIsCheckedChanged));

    public static readonly DependencyProperty LabelProperty =
        DependencyProperty.Register(
            nameof(Label),
            typeof(string),
            typeof(ToggleSwitch),
            new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty DescriptionProperty =
        DependencyProperty.Register(
            nameof(Description),
            typeof(string),
            typeof(ToggleSwitch),
            new PropertyMetadata(string.Empty, OnDescriptionChanged));

    /// <summary>
    /// Read-only from outside and set only by OnDescriptionChanged. Its Collapsed default matches
    /// the empty default Description.
    /// </summary>
    public static readonly DependencyProperty DescriptionVisibilityProperty =
        DependencyProperty.Register(
            nameof(DescriptionVisibility),
            typeof(Visibility),
            typeof(ToggleSwitch),
            new PropertyMetadata(Visibility.Collapsed));

    // ── Properties ───────────────────────────────────────────────────────────

    public bool IsChecked
    {
        get => (bool)GetValue(IsCheckedProperty);
        set => SetValue(IsCheckedProperty, value);
    }

    public string Label
    {
        get => (string)GetValue(LabelProperty);
        set => SetValue(LabelProperty, value);
    }

    public string Description
    {
        get => (string)GetValue(DescriptionProperty);
        set => SetValue(DescriptionProperty, value);
    }

    public Visibility DescriptionVisibility
    {
        get => (Visibility)GetValue(DescriptionVisibilityProperty);
        private set => SetValue(DescriptionVisibilityProperty, value);
    }

    // ── Constructor ──────────────────────────────────────────────────────────

    public ToggleSwitch()
    {
        InitializeComponent();
        // Places the thumb without animation for the default false state. Later values, including
        // ones from bindings, go through OnIsCheckedChanged.
        UpdateVisualState(animate: false);
    }

    // ── Colors ───────────────────────────────────────────────────────────────

    // Track colors
    private static readonly SolidColorBrush OffTrackBrush =
        new(Color.FromRgb(0xE2, 0xE8, 0xF0));
    /// <summary>
    /// These brushes are static and shared by every instance; they are only assigned, never
    /// modified.
    /// </summary>
    private static readonly SolidColorBrush OnTrackBrush =
        new(Color.FromRgb(0x8B, 0x7C, 0xF6));

    // Track border colors
    private static readonly SolidColorBrush OffBorderBrush =
        new(Color.FromRgb(0xCB, 0xD5, 0xE1));
    private static readonly SolidColorBrush OnBorderBrush =
        new(Color.FromRgb(0x7C, 0x3A, 0xED));

    // ── Event ────────────────────────────────────────────────────────────────

    public event RoutedEventHandler? CheckedChanged;

    // ── Private Methods ──────────────────────────────────────────────────────

    private static void OnIsCheckedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is ToggleSwitch toggle)
        {
            toggle.UpdateVisualState(animate: true);
            // Raised on every IsChecked change, whether from a click, a binding or code, with the
            // toggle as sender.
            toggle.CheckedChanged?.Invoke(toggle, new RoutedEventArgs());
        }
    }

    private static void OnDescriptionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is ToggleSwitch toggle)
        {
            // A whitespace-only description counts as empty and stays collapsed.
            toggle.DescriptionVisibility = string.IsNullOrWhiteSpace(e.NewValue as string)
                ? Visibility.Collapsed
                : Visibility.Visible;
        }
    }

    /// <summary>Handle click on the toggle track — with explicit source update.</summary>
    private void OnToggleClicked(object sender, MouseButtonEventArgs e)
    {
        // Marked handled so the press does not bubble on to parent elements.
        e.Handled = true;
        // Use SetCurrentValue so WPF's binding system registers this change
        // before UpdateSource executes immediately after.
        SetCurrentValue(IsCheckedProperty, !IsChecked);
        // Pushes the new value to the binding source immediately, whatever the binding's update
        // trigger; this is skipped when IsChecked is not bound.
        GetBindingExpression(IsCheckedProperty)?.UpdateSource();
    }

    private void UpdateVisualState(bool animate)
    {
        if (TrackBorder is null || ThumbBorder is null)
        {
            return;
        }

        // The track is 44 wide with a 1 px border, leaving 42 inside. The 18 px thumb at 2 leaves
        // 2 px on the left, and at 22 it ends at 40, leaving 2 px on the right.
        var thumbLeft = IsChecked ? 22.0 : 2.0;
        var trackColor = IsChecked ? OnTrackBrush : OffTrackBrush;
        var borderColor = IsChecked ? OnBorderBrush : OffBorderBrush;

        if (animate)
        {
            var thumbAnim = new DoubleAnimation(thumbLeft, TimeSpan.FromMilliseconds(180))
            {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            };
            // With only a target value, the animation starts from the thumb's current position, so
            // a click during an animation continues from where the thumb is.
            ThumbBorder.BeginAnimation(Canvas.LeftProperty, thumbAnim);
        }
        else
        {
            Canvas.SetLeft(ThumbBorder, thumbLeft);
        }

        // The colours switch instantly; only the thumb moves.
        TrackBorder.Background = trackColor;
        TrackBorder.BorderBrush = borderColor;
    }
}
