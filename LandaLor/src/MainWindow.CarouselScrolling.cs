/*
 * Keeps the template carousel's scroll position centred on cards. GetCardTargetOffset gives the
 * offset for a card, using realized container geometry when it is available and a width-sum
 * formula otherwise. SmoothScrollToOffset then animates the ScrollViewer to that offset frame by
 * frame, through a CompositionTarget.Rendering handler kept in shared fields.
 * UpdateCarouselPadding supplies the side padding that lets the first and last cards reach the
 * centre, and every method shares the cached ScrollViewer lookup.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LandaLor.Models;

namespace LandaLor;

/// <summary>
/// Carousel behavior for the template picker layer pages.
///
/// - <c>SmoothScrollToOffset</c> drives a cubic-ease scroll animation via
///   <see cref="CompositionTarget.Rendering"/> (the WPF equivalent of requestAnimationFrame).
/// - <c>UpdateCarouselPadding</c> keeps the first/last card center-aligned by
///   computing dynamic horizontal padding from the viewport width and the card size.
/// </summary>
public partial class MainWindow
{
    public int CurrentCarouselIndex
    {
        get => _currentCarouselIndex;
        // Setting the index does not store it directly; the value goes through
        // AnimateCarouselToIndex, while the getter reads the backing field.
        set => AnimateCarouselToIndex(value, false);
    }

    public int MaxCarouselIndex => Math.Max(0, ActiveTemplateCards.Count - 1);
    /// <summary>
    /// Shows a one-based position, so index 0 of 5 cards reads as 1 / 5.
    /// </summary>
    public string CarouselPositionText => ActiveTemplateCards.Count > 0
        ? $"Khung {_currentCarouselIndex + 1} / {ActiveTemplateCards.Count}"
        : "Chưa có khung ảnh";

    /// <summary>
    /// The carousel's ScrollViewer once found, and the scroll animation: how long it takes, its
    /// per-frame handler (null when none runs), start and target offsets and start time.
    /// </summary>
    private const double ScrollAnimDurationMs = 300;
    private ScrollViewer? _carouselScrollViewer;
    private EventHandler? _renderingHandler;
    private double _scrollAnimStart;
    private double _scrollAnimTarget;
    private DateTime _scrollAnimStartTime;

    private ScrollViewer? GetCarouselScrollViewer()
    {
        if (CarouselLayoutList == null) return null;
        // The cached viewer is reused only while it is loaded. Otherwise it is looked up again,
        // first as the named template part and then by a visual-tree search.
        if (_carouselScrollViewer != null && _carouselScrollViewer.IsLoaded) return _carouselScrollViewer;

        _carouselScrollViewer = (CarouselLayoutList.Template?.FindName("CarouselScrollViewer", CarouselLayoutList) as ScrollViewer)
            ?? FindVisualChild<ScrollViewer>(CarouselLayoutList);
        return _carouselScrollViewer;
    }

    private void StopScrollAnimation()
    {
        // Calling this when no animation is running does nothing.
        if (_renderingHandler != null)
        {
            CompositionTarget.Rendering -= _renderingHandler;
            _renderingHandler = null;
        }
    }

    private void SmoothScrollToOffset(double targetOffset)
    {
        var sv = GetCarouselScrollViewer();
        if (sv == null) return;

        // Stopping first means a new target replaces any running animation instead of adding a
        // second handler.
        StopScrollAnimation();

        _scrollAnimStart = sv.HorizontalOffset;
        _scrollAnimTarget = Math.Clamp(targetOffset, 0, Math.Max(0, sv.ScrollableWidth));
        _scrollAnimStartTime = DateTime.UtcNow;

        // A move of less than 1px jumps straight to the target without subscribing to rendering.
        if (Math.Abs(_scrollAnimStart - _scrollAnimTarget) < 1.0)
        {
            sv.ScrollToHorizontalOffset(_scrollAnimTarget);
            return;
        }

        _renderingHandler = (s, e) =>
        {
            var sv2 = GetCarouselScrollViewer();
            // A drag in progress, or a lost viewer, cancels the animation on the next frame.
            if (sv2 == null || _isCarouselDragging)
            {
                StopScrollAnimation();
                return;
            }

            double elapsed = (DateTime.UtcNow - _scrollAnimStartTime).TotalMilliseconds;
            double t = Math.Clamp(elapsed / ScrollAnimDurationMs, 0, 1);
            // This is a cubic ease-out: at t = 0.5 the offset has covered 1 - 0.125 = 87.5% of the
            // distance.
            double eased = 1 - Math.Pow(1 - t, 3);
            double current = _scrollAnimStart + (_scrollAnimTarget - _scrollAnimStart) * eased;
            sv2.ScrollToHorizontalOffset(current);

            // The last frame writes the exact target and unsubscribes.
            if (t >= 1.0)
            {
                sv2.ScrollToHorizontalOffset(_scrollAnimTarget);
                StopScrollAnimation();
            }
        };

        CompositionTarget.Rendering += _renderingHandler;
    }

    private void EnsureCarouselTransform()
    {
        // No translation is used — natural horizontal scrolling via ScrollViewer.
        GetCarouselScrollViewer();
    }

    /// <summary>
    /// A depth-first search that returns the first match in pre-order, or null when there is none.
    /// </summary>
    private static T? FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
    {
        int childCount = VisualTreeHelper.GetChildrenCount(parent);
        for (int i = 0; i < childCount; i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T result) return result;
            var nested = FindVisualChild<T>(child);
            if (nested != null) return nested;
        }
        return null;
    }

    private double GetViewportWidth()
    {
        var sv = GetCarouselScrollViewer();
        // The width falls back from the scroll viewer's viewport to the list width, then to the
        // stage grid width (at least 200), then to a fixed 1000.
        if (sv is { ViewportWidth: > 0 }) return sv.ViewportWidth;
        if (CarouselLayoutList != null && CarouselLayoutList.ActualWidth > 0) return CarouselLayoutList.ActualWidth;
        if (CarouselStageGrid != null && CarouselStageGrid.ActualWidth > 0) return Math.Max(200, CarouselStageGrid.ActualWidth);
        return 1000;
    }

    /// <summary>
    /// Sets horizontal padding so that the first and last card can both settle
    /// exactly at the viewport center (CSS scroll-snap align:center equivalent).
    /// Padding(left, top, right, bottom).
    /// </summary>
    private void UpdateCarouselPadding()
    {
        if (CarouselLayoutList == null || ActiveTemplateCards.Count == 0) return;
        double viewport = GetViewportWidth();
        if (viewport <= 0) return;

        double half = viewport / 2.0;
        // Example: a 1000px viewport and a first card with DisplayWidth 268 give firstHalf 150 and
        // a left padding of 350, so that card's centre sits at 500 when scrolled to 0.
        double firstHalf = (ActiveTemplateCards[0].DisplayWidth + 32.0) / 2.0;
        double lastHalf = (ActiveTemplateCards[^1].DisplayWidth + 32.0) / 2.0;

        double left = Math.Max(0, half - firstHalf);
        double right = Math.Max(0, half - lastHalf);
        var newPad = new Thickness(left, 0, right, 0);
        // Padding is assigned only when it has changed.
        if (CarouselLayoutList.Padding != newPad)
        {
            CarouselLayoutList.Padding = newPad;
        }
    }

    /// <summary>
    /// Computes the real horizontal offset needed to center a card at absolute <paramref name="index"/>.
    /// Prefers realized container geometry, but falls back to a stable scroll-snap equation
    /// when elements are not yet realized/measured (for example hidden templates-layer panes).
    /// </summary>
    private double GetCardTargetOffset(int index)
    {
        if (CarouselLayoutList == null || index < 0 || index >= ActiveTemplateCards.Count) return 0;

        var scrollViewer = GetCarouselScrollViewer();
        if (scrollViewer is { ViewportWidth: > 0 })
        {
            var element = CarouselLayoutList.ItemContainerGenerator.ContainerFromIndex(index) as FrameworkElement;
            if (element is { ActualWidth: > 0 })
            {
                try
                {
                    // The position relative to the viewer plus the current offset gives the card's
                    // position in the content. Adding half the card width and subtracting half the
                    // viewport width gives the centring offset.
                    var relativePosition = element.TranslatePoint(new Point(0, 0), scrollViewer);
                    return Math.Clamp(
                        relativePosition.X + scrollViewer.HorizontalOffset + element.ActualWidth / 2.0 - scrollViewer.ViewportWidth / 2.0,
                        0,
                        Math.Max(0, scrollViewer.ScrollableWidth));
                }
                catch
                {
                    // Geometry may be temporarily invalid during StackPanel virtualization/measure.
                }
            }
        }

        // Deterministic fallback. Each card takes its DisplayWidth plus 32px; the centered
        // offset is the sum of all earlier card widths + half of the target card width,
        // minus half of the first card (covered by the left padding).
        double offset = 0;
        // Example: cards with DisplayWidth 268, 368 and 168 take 300, 400 and 200px. For index 2
        // the offset is 700, plus 100, minus 150, which gives 650.
        for (int i = 0; i < index; i++)
        {
            offset += ActiveTemplateCards[i].DisplayWidth + 32.0;
        }
        double half = (ActiveTemplateCards[index].DisplayWidth + 32.0) / 2.0;
        double firstHalf = (ActiveTemplateCards[0].DisplayWidth + 32.0) / 2.0;
        double center = offset + half - firstHalf;
        // The result is clamped to the scrollable width when one is known; otherwise it is only
        // floored at 0.
        if (scrollViewer != null && scrollViewer.ScrollableWidth > 0)
        {
            center = Math.Clamp(center, 0, scrollViewer.ScrollableWidth);
        }
        else
        {
            center = Math.Max(0, center);
        }
        return center;
    }
}
