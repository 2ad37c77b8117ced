/*
 * Turns a left-button mouse drag on empty parts of any ScrollViewer into scrolling, and turns on
 * touch panning for viewers that have none. RegisterGlobal hooks class handlers on ScrollViewer
 * once. The press handler records a start point and the scroll offsets in a per-viewer DragState
 * kept in an attached property. The move handler starts a drag only past a threshold, then
 * captures the mouse and scrolls, and the release and capture-loss handlers clear that state.
 * Walks up the visual or logical tree decide when to step aside: for editor surfaces, input
 * controls, drag handles and nested viewers that can scroll on their own.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Point = System.Windows.Point;

namespace LandaLor.Services;

/// <summary>
/// Kéo khu vực trống (chuột trái) để cuộn ngang / dọc cho nhiều ScrollViewer — Home, Design, Live View.
/// <para>PanningMode trên ScrollViewer chỉ bật pan cảm ứng (WM_TOUCH), không dùng chuột trái khi PanningMode=None.</para>
/// </summary>
public static class TouchMouseScrollHelper
{
    /// <summary>
    /// Distance in device-independent pixels that the pointer must travel along an axis the viewer
    /// can scroll before a press becomes a drag; shorter moves stay ordinary clicks.
    /// </summary>
    private const double DragThresholdPx = 14;

    /// <summary>
    /// Per-viewer drag state, created lazily on the first tracked press and reused afterwards, so
    /// each ScrollViewer tracks its own drag.
    /// </summary>
    private static readonly DependencyProperty DragStateProperty = DependencyProperty.RegisterAttached(
        "DragState",
        typeof(DragState),
        typeof(TouchMouseScrollHelper),
        new PropertyMetadata(null));

    /// <summary>
    /// Named elements, compared without case, where dragging must reach the element itself: viewers
    /// inside them get no panning change, and presses that start inside them are ignored.
    /// </summary>
    private static readonly HashSet<string> ExcludedContainerNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "LiveViewPreviewGrid",
        "LiveViewOverlayCanvas",
        "LiveViewThumbnailsBox",
        "LiveViewClosePreviewButton",
        "LiveViewRecBadge",
        "WelcomePreviewStage",
        "WelcomeEditorCanvas",
        "SharingPreviewStage",
        "SharingCanvas",
        "PhotoLayoutCanvas",
        "EditorViewport",
        "DesignCanvas",
        "BeautyCompareGrid",
        "BoothLiveGrid"
    };

    private static bool _registered;

    /// <summary>Đăng ký một lần theo class ScrollViewer (áp dụng tự động cho mọi ScrollViewer).</summary>
    public static void RegisterGlobal()
    {
        // Class handlers add up with each registration, so repeat calls must be no-ops or every
        // event would be handled several times.
        if (_registered)
        {
            return;
        }

        _registered = true;

        EventManager.RegisterClassHandler(
            typeof(ScrollViewer),
            FrameworkElement.LoadedEvent,
            new RoutedEventHandler(OnScrollViewerLoaded));

        // Preview events tunnel from the root down, so an outer viewer sees a press before
        // anything inside it. Down and move skip events already handled; up and lost capture use
        // handledEventsToo so tracking is always cleared.
        EventManager.RegisterClassHandler(
            typeof(ScrollViewer),
            UIElement.PreviewMouseLeftButtonDownEvent,
            new MouseButtonEventHandler(OnPreviewMouseLeftButtonDown),
            false);

        EventManager.RegisterClassHandler(
            typeof(ScrollViewer),
            UIElement.PreviewMouseMoveEvent,
            new MouseEventHandler(OnPreviewMouseMove),
            false);

        EventManager.RegisterClassHandler(
            typeof(ScrollViewer),
            UIElement.PreviewMouseLeftButtonUpEvent,
            new MouseButtonEventHandler(OnPreviewMouseLeftButtonUp),
            true);

        EventManager.RegisterClassHandler(
            typeof(ScrollViewer),
            UIElement.LostMouseCaptureEvent,
            new MouseEventHandler(OnLostMouseCapture),
            true);
    }

    private static void OnScrollViewerLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is not ScrollViewer sv)
        {
            return;
        }

        // Editor surfaces keep whatever PanningMode they declare.
        if (IsInsideExcludedEditor(sv))
        {
            return;
        }

        // Chỉ bật pan (touch/pen).
        if (sv.PanningMode == PanningMode.None)
        {
            // An axis counts unless its scrollbar is Disabled. For example, vertical Auto with
            // horizontal Disabled gives VerticalOnly, and both Disabled leaves None.
            bool needsVertical = sv.VerticalScrollBarVisibility != ScrollBarVisibility.Disabled;
            bool needsHorizontal = sv.HorizontalScrollBarVisibility != ScrollBarVisibility.Disabled;

            if (needsVertical && needsHorizontal)
            {
                sv.PanningMode = PanningMode.Both;
            }
            else if (needsVertical)
            {
                sv.PanningMode = PanningMode.VerticalOnly;
            }
            else if (needsHorizontal)
            {
                sv.PanningMode = PanningMode.HorizontalOnly;
            }

            if (sv.PanningMode != PanningMode.None)
            {
                sv.PanningDeceleration = 0.002;
            }
        }
    }

    private static void OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // A non-null StylusDevice marks a mouse event promoted from touch or pen, which the
        // PanningMode set on load already handles.
        if (e.StylusDevice != null)
        {
            return;
        }

        if (sender is not ScrollViewer sv)
        {
            return;
        }

        // 0.5 is the tolerance for "nothing to scroll", so a sub-pixel layout remainder does not
        // start tracking.
        if (sv.ScrollableHeight <= 0.5 && sv.ScrollableWidth <= 0.5)
        {
            return;
        }

        if (IsExcludedOrigin(e.OriginalSource as DependencyObject, sv))
        {
            return;
        }

        // Lets the event tunnel on to an inner viewer that can scroll, so only the innermost
        // scrollable viewer tracks the press.
        if (HasCloserScrollableScrollViewer(e.OriginalSource as DependencyObject, sv))
        {
            return;
        }

        var state = GetOrCreateState(sv);
        state.IsTracking = true;
        state.IsDragging = false;
        state.StartPoint = e.GetPosition(sv);
        state.StartVerticalOffset = sv.VerticalOffset;
        state.StartHorizontalOffset = sv.HorizontalOffset;
        // KHÔNG CaptureMouse ngay — chỉ capture khi đã vượt ngưỡng kéo (tránh nuốt click/hover).
    }

    private static void OnPreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (e.StylusDevice != null)
        {
            return;
        }

        if (sender is not ScrollViewer sv)
        {
            return;
        }

        if (sv.GetValue(DragStateProperty) is not DragState state || !state.IsTracking)
        {
            return;
        }

        // Covers a release that was never seen, for example one outside the window: movement with
        // the button up ends tracking and releases capture.
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            ResetState(sv, state);
            return;
        }

        Point current = e.GetPosition(sv);
        double deltaX = current.X - state.StartPoint.X;
        double deltaY = current.Y - state.StartPoint.Y;

        bool canVertical = sv.ScrollableHeight > 0.5;
        bool canHorizontal = sv.ScrollableWidth > 0.5;

        if (!state.IsDragging)
        {
            // Only axes that can scroll count. In a horizontal-only list a 30 px vertical move
            // with a 5 px horizontal move gives 5 and does not start a drag.
            double primary = Math.Max(
                canVertical ? Math.Abs(deltaY) : 0,
                canHorizontal ? Math.Abs(deltaX) : 0);

            if (primary < DragThresholdPx)
            {
                return;
            }

            state.IsDragging = true;
            sv.CaptureMouse();
        }

        // Offsets come from the press position, not from the last move, so content follows the
        // pointer exactly. With a start offset of 300 and the pointer moved down 20, the target is
        // 280, clamped to 0..ScrollableHeight. The first scroll includes the distance moved before
        // the threshold was crossed.
        if (canVertical)
        {
            double targetY = Math.Clamp(state.StartVerticalOffset - deltaY, 0, sv.ScrollableHeight);
            sv.ScrollToVerticalOffset(targetY);
        }

        if (canHorizontal)
        {
            double targetX = Math.Clamp(state.StartHorizontalOffset - deltaX, 0, sv.ScrollableWidth);
            sv.ScrollToHorizontalOffset(targetX);
        }

        // Marking moves handled during a drag keeps child elements from reacting to the moving
        // pointer.
        e.Handled = true;
    }

    private static void OnPreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (sender is not ScrollViewer sv)
        {
            return;
        }

        if (sv.GetValue(DragStateProperty) is not DragState state || !state.IsTracking)
        {
            return;
        }

        bool wasDragging = state.IsDragging;
        ResetState(sv, state);

        // Handled only after a real drag, so releasing on a button after scrolling does not click
        // it, while plain clicks pass through.
        if (wasDragging)
        {
            e.Handled = true;
        }
    }

    private static void OnLostMouseCapture(object sender, MouseEventArgs e)
    {
        if (sender is not ScrollViewer sv || !ReferenceEquals(e.OriginalSource, sv))
        {
            return;
        }

        // Capture is already gone here, so only the flags are cleared, without calling ResetState.
        if (sv.GetValue(DragStateProperty) is DragState state)
        {
            state.IsTracking = false;
            state.IsDragging = false;
        }
    }

    private static DragState GetOrCreateState(ScrollViewer sv)
    {
        if (sv.GetValue(DragStateProperty) is DragState existing)
        {
            return existing;
        }

        var created = new DragState();
        sv.SetValue(DragStateProperty, created);
        return created;
    }

    private static void ResetState(ScrollViewer sv, DragState state)
    {
        state.IsTracking = false;
        state.IsDragging = false;

        if (sv.IsMouseCaptured)
        {
            sv.ReleaseMouseCapture();
        }
    }

    /// <summary>
    /// Mutable holder for one viewer's press: whether a press is tracked, whether it became a drag,
    /// and the point and offsets at the press.
    /// </summary>
    private sealed class DragState
    {
        public bool IsTracking;
        public bool IsDragging;
        public Point StartPoint;
        public double StartVerticalOffset;
        public double StartHorizontalOffset;
    }

    /// <summary>Nếu có ScrollViewer con đang cuộn được và nằm giữa nguồn click → ưu tiên viewer đó (nested).</summary>
    private static bool HasCloserScrollableScrollViewer(DependencyObject? source, ScrollViewer target)
    {
        // Walks from the press source up to the target. Only vertical scrollability counts, so an
        // inner viewer that scrolls only horizontally does not take over. If the source is not
        // below the target, the walk climbs to the root.
        var current = source;
        while (current != null && !ReferenceEquals(current, target))
        {
            if (current is ScrollViewer sv && sv.ScrollableHeight > 0.5)
            {
                return true;
            }

            current = GetParentObject(current);
        }

        return false;
    }

    /// <summary>
    /// Walks to the root, so any ancestor matching a type name containing "PhotoLayoutEditor" or an
    /// excluded container name excludes the element.
    /// </summary>
    private static bool IsInsideExcludedEditor(DependencyObject element)
    {
        var current = element;
        while (current != null)
        {
            if (current.GetType().Name.Contains("PhotoLayoutEditor", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (current is FrameworkElement fe &&
                !string.IsNullOrEmpty(fe.Name) &&
                ExcludedContainerNames.Contains(fe.Name))
            {
                return true;
            }

            current = GetParentObject(current);
        }

        return false;
    }

    private static bool IsExcludedOrigin(DependencyObject? source, ScrollViewer target)
    {
        if (source == null)
        {
            // A press with no source element is never tracked.
            return true;
        }

        if (IsInsideExcludedEditor(target))
        {
            return true;
        }

        var current = source;
        while (current != null && !ReferenceEquals(current, target))
        {
            // Input controls keep their own mouse handling: scrollbars, sliders, text input, combo
            // boxes and any button type.
            if (current is ScrollBar or Thumb or Slider or System.Windows.Controls.Primitives.TextBoxBase or PasswordBox or ComboBox or ComboBoxItem or
                System.Windows.Controls.Primitives.ButtonBase)
            {
                return true;
            }

            if (current is FrameworkElement fe)
            {
                if (!string.IsNullOrEmpty(fe.Name))
                {
                    // Name fragments and move or resize cursors mark elements the user drags
                    // directly, such as handles, which must not scroll the list.
                    if (ExcludedContainerNames.Contains(fe.Name) ||
                        fe.Name.Contains("Drag", StringComparison.OrdinalIgnoreCase) ||
                        fe.Name.Contains("Gizmo", StringComparison.OrdinalIgnoreCase) ||
                        fe.Name.Contains("Adorner", StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }

                if (fe.Cursor == Cursors.SizeAll ||
                    fe.Cursor == Cursors.SizeNWSE ||
                    fe.Cursor == Cursors.SizeNESW)
                {
                    return true;
                }
            }

            current = GetParentObject(current);
        }

        return false;
    }

    private static DependencyObject? GetParentObject(DependencyObject child)
    {
        // Content elements such as a Run have no visual parent, so the walk falls back to the
        // logical parent to keep climbing.
        if (child is Visual or System.Windows.Media.Media3D.Visual3D)
        {
            return VisualTreeHelper.GetParent(child);
        }

        return LogicalTreeHelper.GetParent(child);
    }
}
