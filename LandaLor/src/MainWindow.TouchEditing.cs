/*
 * Drives three admin editing surfaces by hand-written pointer and touch handling: a before/after
 * split view for skin-beauty presets, draggable welcome-screen items, and draggable sharing
 * buttons and live-view overlay buttons. Each touch surface follows the same cycle: a touch-down
 * claims a single touch id, records start positions, resets a smoothing filter and captures the
 * touch. Moves are ignored until they pass a small dead zone, then filtered and applied. Touch-up
 * applies a stable lift-off point and ends the drag, and changes are saved only when real movement
 * happened. Fields such as the start offsets are shared state between the down, move and up
 * handlers of one surface.
 */
using LandaLor.Models;
using LandaLor.Services;
using Microsoft.Win32;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Printing;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml.Linq;
using System.IO.Compression;
using ObjectModel = System.Collections.ObjectModel;

namespace LandaLor;

public partial class MainWindow
{
    /// <summary>
    /// The split overlay is shown only when compare mode is on, the skin-mask view is off, a
    /// preview is visible and a source image is loaded; failing any one of these collapses it.
    /// </summary>
    public Visibility BeautySplitOverlayVisibility
    {
        get
        {
            if (!_beautySplitCompareEnabled || _beautyShowSkinMask || BeautyHasPreviewVisibility != Visibility.Visible || _beautySourceImage == null)
            {
                return Visibility.Collapsed;
            }
            return Visibility.Visible;
        }
    }

    private void ApplyBeautyPreset_Click(object sender, RoutedEventArgs e)
    {
        // Preset buttons carry their preset name in Tag; a missing event, a non-element sender or
        // a non-string Tag ignores the click.
        if (SelectedEvent == null || sender is not FrameworkElement fe || fe.Tag is not string presetName) return;

        // All four beauty switches are turned on before the switch, so even an unrecognized preset
        // name enables them, keeps the current intensities and status text, and still saves and
        // refreshes the preview.
        SelectedEvent.BeautyFilterEnabled = true;
        SelectedEvent.BeautySmoothEnabled = true;
        SelectedEvent.BeautyBrightenEnabled = true;
        SelectedEvent.BeautyBlemishEnabled = true;

        switch (presetName)
        {
            case "Natural":
                SelectedEvent.BeautySmoothIntensity = 35;
                SelectedEvent.BeautyBrightenIntensity = 20;
                SelectedEvent.BeautyBlemishIntensity = 45;
                StatusText = $"Đã áp dụng Preset: Tự nhiên (Tiệc cưới — giữ nét trang điểm cô dâu).";
                break;
            case "Korean":
                SelectedEvent.BeautySmoothIntensity = 55;
                SelectedEvent.BeautyBrightenIntensity = 45;
                SelectedEvent.BeautyBlemishIntensity = 60;
                StatusText = $"Đã áp dụng Preset: Hàn Quốc (Trắng hồng trong trẻo, đều màu da).";
                break;
            case "StudioPro":
                SelectedEvent.BeautySmoothIntensity = 45;
                SelectedEvent.BeautyBrightenIntensity = 30;
                SelectedEvent.BeautyBlemishIntensity = 75;
                StatusText = $"Đã áp dụng Preset: Studio Pro (Xóa mụn kỹ, giữ chi tiết lỗ chân lông).";
                break;
        }

        // The auto-save request comes before the preview refresh, so the new intensities are
        // queued for saving even if the preview rebuild is slow.
        RequestAutoSaveEvents();
        UpdateBeautyPreview(true);
    }

    private void UpdateBeautySplitVisuals()
    {
        // A null BeautyAfterImage or BeautySplitCanvas ends the method; this guard also covers
        // calls made before those named elements exist.
        if (BeautyAfterImage == null || BeautySplitCanvas == null) return;

        // When the split cannot apply, the clip is removed so the after image shows in full rather
        // than keeping a stale cut.
        if (!_beautySplitCompareEnabled || _beautyShowSkinMask || _beautySourceImage == null)
        {
            BeautyAfterImage.Clip = null;
            return;
        }

        double w = BeautyAfterImage.ActualWidth;
        double h = BeautyAfterImage.ActualHeight;
        double cw = BeautySplitCanvas.ActualWidth;
        double ch = BeautySplitCanvas.ActualHeight;
        // Zero sizes occur before the first layout pass; the method returns without touching the
        // clip, and the SizeChanged handler calls it again once sizes are known.
        if (w <= 0 || h <= 0 || cw <= 0 || ch <= 0) return;

        // The ratio is clamped again here, so a ratio stored by any path keeps the divider 4% away
        // from either edge.
        double r = Math.Clamp(_beautySplitRatio, 0.04, 0.96);
        double cutX = w * r;

        // The clip is in the image's own coordinates and keeps only the part right of the cut. For
        // example, w = 600 and ratio 0.5 give cutX = 300 and a 300-wide visible strip.
        BeautyAfterImage.Clip = new RectangleGeometry(new Rect(cutX, 0, Math.Max(0, w - cutX), h));

        // This assumes the image is centered horizontally in the canvas. With cw = 800 and w =
        // 600, the image starts at 100, so lineX = 100 + 300 = 400.
        double lineX = (cw - w) * 0.5 + cutX;

        if (BeautySplitDividerLine != null)
        {
            // The divider is shifted 1 unit left of lineX, so at lineX = 400 it is placed at 399.
            Canvas.SetLeft(BeautySplitDividerLine, lineX - 1);
            BeautySplitDividerLine.Height = ch;
        }

        if (BeautySplitHandle != null)
        {
            // The handle is moved 25 units left of the line and (ch - 50) / 2 from the top, which
            // centers a 50-unit-high handle vertically.
            Canvas.SetLeft(BeautySplitHandle, lineX - 25);
            Canvas.SetTop(BeautySplitHandle, (ch - 50) * 0.5);
        }
    }

    private void BeautySplitCanvas_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateBeautySplitVisuals();
    }

    /// <summary>
    /// True while a mouse or finger drags the before/after split line.
    /// </summary>
    private bool _isDraggingBeautySplit;

    private void BeautySplitOverlay_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // Dragging can only begin while compare mode is on; the move and up handlers check only
        // the drag flag.
        if (!_beautySplitCompareEnabled || BeautySplitCanvas == null) return;
        _isDraggingBeautySplit = true;
        // Capturing the mouse on the canvas keeps move and up events coming while the pointer
        // leaves the canvas during a drag.
        BeautySplitCanvas.CaptureMouse();
        UpdateBeautySplitFromPoint(e.GetPosition(BeautySplitCanvas));
    }

    private void BeautySplitOverlay_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_isDraggingBeautySplit || BeautySplitCanvas == null) return;
        UpdateBeautySplitFromPoint(e.GetPosition(BeautySplitCanvas));
    }

    private void BeautySplitOverlay_MouseUp(object sender, MouseButtonEventArgs e)
    {
        if (!_isDraggingBeautySplit || BeautySplitCanvas == null) return;
        _isDraggingBeautySplit = false;
        BeautySplitCanvas.ReleaseMouseCapture();
    }

    private void BeautySplitOverlay_TouchDown(object sender, TouchEventArgs e)
    {
        if (!_beautySplitCompareEnabled || BeautySplitCanvas == null) return;
        _isDraggingBeautySplit = true;
        // Capture failures are swallowed; the drag still starts, but it may miss moves that happen
        // outside the canvas.
        try { e.TouchDevice.Capture(BeautySplitCanvas); } catch { }
        UpdateBeautySplitFromPoint(e.GetTouchPoint(BeautySplitCanvas).Position);
        // Marking touch events handled stops WPF from also promoting them to mouse events, which
        // would run the mouse handlers a second time.
        e.Handled = true;
    }

    private void BeautySplitOverlay_TouchMove(object sender, TouchEventArgs e)
    {
        if (!_isDraggingBeautySplit || BeautySplitCanvas == null) return;
        UpdateBeautySplitFromPoint(e.GetTouchPoint(BeautySplitCanvas).Position);
        e.Handled = true;
    }

    private void BeautySplitOverlay_TouchUp(object sender, TouchEventArgs e)
    {
        if (!_isDraggingBeautySplit || BeautySplitCanvas == null) return;
        _isDraggingBeautySplit = false;
        try { BeautySplitCanvas.ReleaseTouchCapture(e.TouchDevice); } catch { }
        e.Handled = true;
    }

    private void UpdateBeautySplitFromPoint(Point pt)
    {
        if (BeautyAfterImage == null || BeautySplitCanvas == null) return;
        double w = BeautyAfterImage.ActualWidth;
        double cw = BeautySplitCanvas.ActualWidth;
        // A width of 1 or less means the image is not laid out yet; the guard also avoids dividing
        // by zero.
        if (w <= 1) return;
        // This uses the same centering offset as UpdateBeautySplitVisuals. Example: cw = 800, w =
        // 600 give left = 100, and pt.X = 50 gives (50 - 100) / 600 ≈ -0.083, which is clamped to
        // 0.04.
        double left = (cw - w) * 0.5;
        _beautySplitRatio = Math.Clamp((pt.X - left) / w, 0.04, 0.96);
        UpdateBeautySplitVisuals();
    }

    private void Window_ManipulationBoundaryFeedback(object sender, ManipulationBoundaryFeedbackEventArgs e)
    {
        // Handling the boundary feedback stops the window from shifting when a touch manipulation
        // reaches its limit.
        e.Handled = true;
    }

    // ===== Chỉnh sửa Thiết lập Chào đón Trực quan (Visual Welcome Editor) =====

    /// <summary>
    /// The one touch that drives the welcome gizmo (null when none), its down point in grid and
    /// window coordinates, whether it has left the dead zone, the scroll lock held while it lasts
    /// and, for a corner drag, its distance from the element's centre.
    /// </summary>
    private int? _welcomeTouchId;
    private bool _welcomeTouchExceededDeadZone;
    private Point _welcomeTouchDownPos;
    private Point _welcomeTouchDownScreenPos;
    private LandaLor.Controls.TouchScrollLockScope? _welcomeScrollLock;
    private double _startDist;

    private static bool IsWelcomeItemTag(string? tag)
    {
        // Only tags in this set start a move when touched; the walk in
        // WelcomeEditorGrid_PreviewTouchDown compares them ordinally.
        return tag == "Title" || tag == "Bride" || tag == "Groom" || tag == "Album" ||
               tag == "Subtitle" || tag == "Wedding" || tag == "Amp" || tag == "Cta" || tag == "Date" || tag == "Lock";
    }

    private static bool IsWelcomeCornerTag(string? tag)
    {
        // These four tags mark the corner resize handles; they are honored only when hand mode is
        // off.
        return tag == "TopLeft" || tag == "TopRight" || tag == "BottomLeft" || tag == "BottomRight";
    }

    private void WelcomeEditorGrid_PreviewTouchDown(object sender, TouchEventArgs e)
    {
        // Only one welcome touch is tracked at a time; a second finger is ignored until the first
        // drag ends.
        if (WelcomeEditorGrid == null || SelectedEvent == null || _welcomeTouchId.HasValue) return;

        // pt is in grid coordinates and drives the editing, while screenPt is in window
        // coordinates and is used only for the dead-zone distance.
        Point pt = e.GetTouchPoint(WelcomeEditorGrid).Position;
        Point screenPt = e.GetTouchPoint(this).Position;

        DependencyObject? source = e.OriginalSource as DependencyObject;
        string? targetTag = null;
        string? cornerTag = null;
        bool isMoveHandle = false;
        bool isRotateHandle = false;
        bool isResizeHandle = false;

        // The walk starts at the touched element and climbs toward the grid, stopping at the first
        // match. The body drag and move knob match only when an item is already selected;
        // otherwise the walk continues with the tag checks of the same element.
        while (source != null && source != WelcomeEditorGrid)
        {
            if (source is FrameworkElement fe)
            {
                if (fe == WelcomeGizmoBodyDrag || string.Equals(fe.Tag as string, "BodyMove", System.StringComparison.Ordinal))
                {
                    if (!string.IsNullOrEmpty(_selectedWelcomeGizmoTag))
                    {
                        targetTag = _selectedWelcomeGizmoTag;
                        break;
                    }
                }

                if (fe == WelcomeGizmoMoveKnob || string.Equals(fe.Tag as string, "MoveKnob", System.StringComparison.Ordinal))
                {
                    if (!string.IsNullOrEmpty(_selectedWelcomeGizmoTag))
                    {
                        targetTag = _selectedWelcomeGizmoTag;
                        isMoveHandle = true;
                        break;
                    }
                }

                if (fe == WelcomeGizmoRotateKnob || string.Equals(fe.Tag as string, "RotateKnob", System.StringComparison.Ordinal))
                {
                    isRotateHandle = true;
                    break;
                }

                string? tag = fe.Tag as string;
                if (tag != null)
                {
                    if (IsWelcomeCornerTag(tag) && !_welcomeHandMode)
                    {
                        isResizeHandle = true;
                        cornerTag = tag;
                        break;
                    }
                    else if (IsWelcomeItemTag(tag))
                    {
                        targetTag = tag;
                        break;
                    }
                }
            }

            // An exception while reading the parent ends the walk, which is treated as a touch on
            // empty space.
            try { source = VisualTreeHelper.GetParent(source); }
            catch { break; }
        }

        // Rotation needs an existing selection. Only the lock and album items resolve to a target
        // here; for other tags the center and start angle keep their earlier values.
        if (isRotateHandle && !string.IsNullOrEmpty(_selectedWelcomeGizmoTag))
        {
            _gizmoDragMode = GizmoDragMode.Rotate;

            FrameworkElement? target = _selectedWelcomeGizmoTag switch
            {
                "Lock" => WelcomeEditorLockItem,
                "Album" => WelcomeEditorAlbumItem,
                _ => null
            };

            if (target != null)
            {
                // The pivot is the target's center in grid coordinates, and the start angle is
                // measured from it in degrees. For example, a touch straight right of the center
                // gives 0, and one straight below gives 90, because Y grows downward.
                _gizmoCenterPoint = target.TranslatePoint(new Point(target.ActualWidth / 2, target.ActualHeight / 2), WelcomeEditorGrid);
                Vector v = pt - _gizmoCenterPoint;
                _startMouseAngle = Math.Atan2(v.Y, v.X) * 180.0 / Math.PI;

                _startRotation = _selectedWelcomeGizmoTag switch
                {
                    "Logo" => SelectedEvent.WelcomeLogoRotation,
                    "Lock" => SelectedEvent.AdminLockRotation,
                    "Album" => SelectedEvent.WelcomeRecentAlbumRotation,
                    _ => 0
                };
            }

            // Rotate and resize skip the dead zone so the first movement takes effect at once.
            BeginWelcomeTouchCapture(e.TouchDevice, pt, screenPt, skipDeadZone: true);
            e.Handled = true;
            return;
        }

        if (isResizeHandle && !string.IsNullOrEmpty(_selectedWelcomeGizmoTag))
        {
            _gizmoDragMode = GizmoDragMode.Resize;
            _dragStartMousePos = pt;
            CaptureWelcomeResizeStart(pt, cornerTag);
            BeginWelcomeTouchCapture(e.TouchDevice, pt, screenPt, skipDeadZone: true);
            e.Handled = true;
            return;
        }

        if (!string.IsNullOrEmpty(targetTag))
        {
            // Setting the property, not the field, selects the item and switches the settings
            // panel to tab index 1.
            SelectedWelcomeGizmoTag = targetTag;
            SelectedWelcomeSettingsTab = 1;

            _gizmoDragMode = GizmoDragMode.Move;
            _dragStartMousePos = pt;
            CaptureWelcomeMoveStart(targetTag);

            // For a plain touch on an item the dead zone is kept, so a tap only selects it; the
            // move handle skips the dead zone so the drag responds at once.
            BeginWelcomeSnapDrag();

            if (isMoveHandle)
            {
                SetWelcomeMoveHandleActive(true);
            }

            BeginWelcomeTouchCapture(e.TouchDevice, pt, screenPt, skipDeadZone: isMoveHandle);
            e.Handled = true;
            return;
        }

        // Touch vào vùng trống → bỏ chọn, reset trạng thái, KHÔNG ngắt touch stream.
        _selectedWelcomeGizmoTag = null;
        if (WelcomeGizmoCanvas != null)
        {
            WelcomeGizmoCanvas.Visibility = Visibility.Collapsed;
        }
        ClearWelcomeSnapLines();
        HideWelcomeGizmoHud();
        // KHÔNG đặt e.Handled = true; KHÔNG gọi ReleaseTouchCapture – scene/object khác vẫn nhận được touch.
        return;
    }

    private void BeginWelcomeTouchCapture(TouchDevice device, Point pt, Point screenPt, bool skipDeadZone = false)
    {
        // Storing the id makes the move and up handlers ignore every other finger. The undo flag
        // is reset so that this drag pushes exactly one snapshot.
        _welcomeTouchId = device.Id;
        _welcomeTouchExceededDeadZone = skipDeadZone;
        _welcomeDragPushedUndo = false;
        _welcomeTouchDownPos = pt;
        _welcomeTouchDownScreenPos = screenPt;
        _welcomeTouchSmoother.Reset(pt);
        // Any earlier scroll lock is disposed before a new one is made, so only one lock is held
        // per touch.
        _welcomeScrollLock?.Dispose();
        _welcomeScrollLock = new LandaLor.Controls.TouchScrollLockScope(WelcomeEditorGrid);
        try { WelcomeEditorGrid?.CaptureTouch(device); } catch { }
    }

    private void CaptureWelcomeMoveStart(string tag)
    {
        if (SelectedEvent == null) return;
        // The start offsets are the base to which later finger deltas are added.
        GetWelcomeItemOffset(tag, out int ox, out int oy);
        _startOffsetX = ox;
        _startOffsetY = oy;
    }

    private void CaptureWelcomeResizeStart(Point pt, string? cornerTag = null)
    {
        if (SelectedEvent == null || string.IsNullOrEmpty(_selectedWelcomeGizmoTag)) return;
        // Text items resize by font size, so width and height both take that one value; Bride and
        // Wedding share the bride font size. Album has independent width and height. A tag not
        // listed keeps the previous start values.
        switch (_selectedWelcomeGizmoTag)
        {
            case "Title": _startWidth = _startHeight = SelectedEvent.WelcomeTitleFontSize; break;
            case "Subtitle": _startWidth = _startHeight = SelectedEvent.WelcomeSubtitleFontSize; break;
            case "Bride":
            case "Wedding": _startWidth = _startHeight = SelectedEvent.WelcomeBrideFontSize; break;
            case "Amp": _startWidth = _startHeight = SelectedEvent.WelcomeAmpFontSize; break;
            case "Groom": _startWidth = _startHeight = SelectedEvent.WelcomeGroomFontSize; break;
            case "Date": _startWidth = _startHeight = SelectedEvent.WelcomeDateFontSize; break;
            case "Cta": _startWidth = _startHeight = SelectedEvent.WelcomeCtaFontSize; break;
            case "Lock": _startWidth = _startHeight = SelectedEvent.AdminLockSize; break;
            case "Album":
                _startWidth = SelectedEvent.WelcomeRecentAlbumWidth;
                _startHeight = SelectedEvent.WelcomeRecentAlbumHeight;
                break;
        }

        FrameworkElement? target = GetWelcomeElementByTag(_selectedWelcomeGizmoTag);
        SetWelcomeCornerDirection(cornerTag, target);

        if (target != null && WelcomeEditorGrid != null)
        {
            // The distance from _gizmoCenterPoint is floored at 10, so a touch on or near the
            // center never gives a zero or tiny starting distance.
            _startDist = Math.Max(10, (pt - _gizmoCenterPoint).Length);
        }
    }

    private void WelcomeEditorGrid_PreviewTouchMove(object sender, TouchEventArgs e)
    {
        // Moves from any touch other than the captured one are ignored and not marked handled.
        if (_welcomeTouchId != e.TouchDevice.Id || WelcomeEditorGrid == null) return;

        Point pt = e.GetTouchPoint(WelcomeEditorGrid).Position;

        if (!_welcomeTouchExceededDeadZone)
        {
            double screenDist = (e.GetTouchPoint(this).Position - _welcomeTouchDownScreenPos).Length;
            // Moves shorter than 3 units in window coordinates from the touch-down point are
            // swallowed. Once passed, the flag stays set for the rest of the touch.
            if (screenDist < 3.0)
            {
                e.Handled = true;
                return;
            }
            _welcomeTouchExceededDeadZone = true;
        }

        // The undo snapshot is pushed once, on the first real movement and before anything
        // changes, so one undo restores the state before the drag. A tap inside the dead zone
        // pushes nothing.
        if (!_welcomeDragPushedUndo && _gizmoDragMode != GizmoDragMode.None)
        {
            _welcomeDragPushedUndo = true;
            string actionReason = _gizmoDragMode switch
            {
                GizmoDragMode.Resize => "Đổi kích thước",
                GizmoDragMode.Rotate => "Xoay phần tử",
                _ => "Di chuyển phần tử"
            };
            PushWelcomeUndoSnapshot(actionReason);
        }

        // Smoothing runs only after the dead-zone check, so the filter never sees the first small
        // jitter.
        pt = _welcomeTouchSmoother.Filter(pt);
        ApplyWelcomeGizmoPosition(pt);
        e.Handled = true;
    }

    private void WelcomeEditorGrid_PreviewTouchUp(object sender, TouchEventArgs e)
    {
        if (_welcomeTouchId != e.TouchDevice.Id) return;

        if (_welcomeTouchExceededDeadZone && _gizmoDragMode != GizmoDragMode.None)
        {
            // A drag that passed the dead zone is finished at the smoother's stable lift-off point
            // rather than the raw last point, which tends to jump as the finger lifts.
            Point finalPos = _welcomeTouchSmoother.GetStableLiftOffPoint();
            ApplyWelcomeGizmoPosition(finalPos);
        }

        try { WelcomeEditorGrid?.ReleaseTouchCapture(e.TouchDevice); } catch { }
        // EndWelcomeTouchDrag can safely run twice, once from this handler and once from
        // LostTouchCapture. The second call finds the mode already None, so it does not save
        // again.
        EndWelcomeTouchDrag();
        e.Handled = true;
    }

    private void WelcomeEditorGrid_LostTouchCapture(object sender, TouchEventArgs e)
    {
        if (_welcomeTouchId == e.TouchDevice.Id)
        {
            EndWelcomeTouchDrag();
        }
    }

    private void EndWelcomeTouchDrag()
    {
        // wasDragging must be read before the state is reset below. A tap that never left the dead
        // zone, or a touch with no drag mode, causes no save.
        bool wasDragging = _gizmoDragMode != GizmoDragMode.None && _welcomeTouchExceededDeadZone;
        _welcomeTouchId = null;
        _welcomeTouchExceededDeadZone = false;
        _gizmoDragMode = GizmoDragMode.None;

        _welcomeScrollLock?.Dispose();
        _welcomeScrollLock = null;

        ClearWelcomeSnapLines();
        HideWelcomeGizmoHud();
        SetWelcomeMoveHandleActive(false);

        if (wasDragging)
        {
            // Welcome drags save at once through SaveEvents, and any error from it is swallowed so
            // the touch state is still fully reset.
            try { SaveEvents(); } catch { }
        }
    }

    private void SharingEditorCanvas_PreviewTouchDown(object sender, TouchEventArgs e)
    {
        // Only one sharing touch is tracked. If a touch is already active, the new touch is not
        // handled and passes on to other elements.
        if (SharingEditorCanvas == null || _sharingTouchId.HasValue) return;

        DependencyObject? source = e.OriginalSource as DependencyObject;
        FrameworkElement? target = null;
        LandaLor.Models.SharingButtonConfig? cfg = null;
        bool isMoveHandle = false;

        while (source != null && source != SharingEditorCanvas)
        {
            if (source is FrameworkElement fe)
            {
                // The move handle is linked to the currently selected button config, not to its
                // own Tag, so dragging it moves the selected button.
                if (fe == SharingMoveHandle || string.Equals(fe.Tag as string, "SharingMoveHandle", System.StringComparison.Ordinal))
                {
                    isMoveHandle = true;
                    target = fe;
                    cfg = SelectedSharingButton;
                    break;
                }

                if (fe.Tag is LandaLor.Models.SharingButtonConfig config)
                {
                    target = fe;
                    cfg = config;
                    break;
                }
            }

            try { source = VisualTreeHelper.GetParent(source); }
            catch { break; }
        }

        // A touch that hits neither a button nor the handle returns without marking the event
        // handled, so the canvas does not block it.
        if (target == null || cfg == null) return;

        SelectedSharingButton = cfg;
        _draggedSharingElement = target;
        _draggedSharingConfig = cfg;

        // Despite its name, screenPt is in canvas coordinates and is the base for position deltas;
        // windowPt is used only for the dead-zone distance.
        Point screenPt = e.GetTouchPoint(SharingEditorCanvas).Position;
        Point windowPt = e.GetTouchPoint(this).Position;

        _sharingTouchId = e.TouchDevice.Id;
        // The move handle skips the dead zone; a direct touch on a button must move 2.5 window
        // units before anything shifts.
        _sharingTouchExceededDeadZone = isMoveHandle;
        _sharingTouchDownCanvasPos = screenPt;
        _sharingTouchDownScreenPos = windowPt;
        _sharingTouchStartX = cfg.X;
        _sharingTouchStartY = cfg.Y;
        // Both snap-release flags start false for each new touch, so the button is held to its
        // start position until it moves far enough.
        _sharingLeftStartSnapX = false;
        _sharingLeftStartSnapY = false;
        _sharingTouchSmoother.Reset(screenPt);

        _sharingScrollLock?.Dispose();
        _sharingScrollLock = new LandaLor.Controls.TouchScrollLockScope(SharingEditorCanvas);
        try { SharingEditorCanvas.CaptureTouch(e.TouchDevice); } catch { }

        UpdateSharingMoveHandlePosition();
        e.Handled = true;
    }

    private void SharingEditorCanvas_PreviewTouchMove(object sender, TouchEventArgs e)
    {
        if (_sharingTouchId != e.TouchDevice.Id || _draggedSharingConfig == null || SharingEditorCanvas == null) return;

        Point pt = e.GetTouchPoint(SharingEditorCanvas).Position;

        if (!_sharingTouchExceededDeadZone)
        {
            double screenDist = (e.GetTouchPoint(this).Position - _sharingTouchDownScreenPos).Length;
            if (screenDist < 2.5)
            {
                e.Handled = true;
                return;
            }
            _sharingTouchExceededDeadZone = true;
        }

        pt = _sharingTouchSmoother.Filter(pt);
        ApplySharingTouchPosition(pt);
        e.Handled = true;
    }

    private void ApplySharingTouchPosition(Point curPos)
    {
        if (_draggedSharingConfig == null || SharingEditorCanvas == null) return;

        // The new position is the stored start plus the finger's canvas delta, rounded. For
        // example, start X 100 and a 50-unit move give 150.
        int newX = (int)Math.Round(_sharingTouchStartX + (curPos.X - _sharingTouchDownCanvasPos.X));
        int newY = (int)Math.Round(_sharingTouchStartY + (curPos.Y - _sharingTouchDownCanvasPos.Y));

        // The limits use the canvas's set Width and Height, not ActualWidth and ActualHeight. A
        // button larger than the canvas gets a limit of 0, pinning it at 0. Example: width 1080
        // and button width 200 give maxX 880.
        int maxX = Math.Max(0, (int)SharingEditorCanvas.Width - _draggedSharingConfig.Width);
        int maxY = Math.Max(0, (int)SharingEditorCanvas.Height - _draggedSharingConfig.Height);
        newX = Math.Clamp(newX, 0, maxX);
        newY = Math.Clamp(newY, 0, maxY);

        double dragThreshold = 14.0;

        // Once an axis moves more than 14 units from its start, its flag latches for the rest of
        // the drag. Until then the start coordinate is passed as the override for that axis, so
        // small moves stay at the start.
        if (Math.Abs(newX - _sharingTouchStartX) > dragThreshold) _sharingLeftStartSnapX = true;
        if (Math.Abs(newY - _sharingTouchStartY) > dragThreshold) _sharingLeftStartSnapY = true;

        ApplySharingCanvaMagneticSnap(
            _draggedSharingConfig,
            newX,
            newY,
            maxX,
            maxY,
            avoidStartX: _sharingLeftStartSnapX ? null : _sharingTouchStartX,
            avoidStartY: _sharingLeftStartSnapY ? null : _sharingTouchStartY
        );

        UpdateSharingMoveHandlePosition();
    }

    private void SharingEditorCanvas_PreviewTouchUp(object sender, TouchEventArgs e)
    {
        if (_sharingTouchId != e.TouchDevice.Id) return;

        if (_sharingTouchExceededDeadZone && _draggedSharingConfig != null)
        {
            // The lift-off point is applied only after a real drag, so a tap leaves the button
            // where it was.
            Point finalPos = _sharingTouchSmoother.GetStableLiftOffPoint();
            ApplySharingTouchPosition(finalPos);
        }

        try { SharingEditorCanvas?.ReleaseTouchCapture(e.TouchDevice); } catch { }
        EndSharingTouchDrag();
        e.Handled = true;
    }

    private void SharingEditorCanvas_LostTouchCapture(object sender, TouchEventArgs e)
    {
        if (_sharingTouchId == e.TouchDevice.Id)
        {
            EndSharingTouchDrag();
        }
    }

    private void EndSharingTouchDrag()
    {
        // This is read before the reset; only a drag past the dead zone with a config requests an
        // auto-save, and the selection stays on the button.
        bool wasDragging = _sharingTouchExceededDeadZone && _draggedSharingConfig != null;
        _sharingTouchId = null;
        _sharingTouchExceededDeadZone = false;
        _draggedSharingElement = null;
        _draggedSharingConfig = null;

        _sharingScrollLock?.Dispose();
        _sharingScrollLock = null;

        ClearSharingSnapGuides();

        if (wasDragging)
        {
            RequestAutoSaveEvents();
        }
    }

    private void LiveViewCloseButton_PreviewTouchDown(object sender, TouchEventArgs e)
    {
        // The close button shares one overlay touch slot with the other live-view overlays; any
        // active overlay touch blocks a new one.
        if (SelectedEvent == null || _liveOverlayTouchId.HasValue) return;
        if (sender is not UIElement el) return;

        // Positions are measured against the preview grid, or against the window when that grid is
        // null.
        UIElement? rulerRef = LiveViewPreviewGrid ?? (UIElement)this;
        Point pt = e.GetTouchPoint(rulerRef).Position;

        _boothCloseDragStartMouse = pt;
        _boothCloseDragStartOffsetX = SelectedEvent.BoothCloseButtonOffsetX;
        _boothCloseDragStartOffsetY = SelectedEvent.BoothCloseButtonOffsetY;

        BeginLiveOverlayTouch(el, "Close", e.TouchDevice, pt);
        e.Handled = true;
    }

    private void LiveViewCloseButton_PreviewTouchMove(object sender, TouchEventArgs e)
    {
        if (_liveOverlayTouchId != e.TouchDevice.Id || _liveOverlayTouchTarget != "Close" || SelectedEvent == null) return;

        UIElement? rulerRef = LiveViewPreviewGrid ?? (UIElement)this;
        // When AdvanceLiveOverlayTouch returns false, the move is swallowed and the button is not
        // moved; otherwise the smoothed point is used.
        if (!AdvanceLiveOverlayTouch(e.GetTouchPoint(rulerRef).Position, out Point smoothed))
        {
            e.Handled = true;
            return;
        }

        ApplyLiveOverlayClosePosition(smoothed);
        e.Handled = true;
    }

    private void LiveViewCloseButton_PreviewTouchUp(object sender, TouchEventArgs e)
    {
        if (_liveOverlayTouchId != e.TouchDevice.Id || _liveOverlayTouchTarget != "Close") return;

        if (_liveOverlayTouchExceededDeadZone)
        {
            ApplyLiveOverlayClosePosition(_liveOverlayTouchSmoother.GetStableLiftOffPoint());
        }

        if (sender is UIElement el)
        {
            try { el.ReleaseTouchCapture(e.TouchDevice); } catch { }
        }

        // EndLiveOverlayTouch is told whether the touch went past the dead zone, which separates a
        // tap from a drag.
        EndLiveOverlayTouch(_liveOverlayTouchExceededDeadZone);
        e.Handled = true;
    }

    private void ApplyLiveOverlayClosePosition(Point cur)
    {
        if (SelectedEvent == null) return;

        // The preview delta is scaled by 2.4 into offset units. For example, a 20-unit finger move
        // becomes an offset change of 48.
        double dx = (cur.X - _boothCloseDragStartMouse.X) * 2.4;
        double dy = (cur.Y - _boothCloseDragStartMouse.Y) * 2.4;

        // Offsets are clamped so the button's center stays within ±(960 − half) horizontally and
        // ±(540 − half) vertically. A size of 100 gives half 50 and a horizontal range of ±910.
        // The int cast then truncates toward zero.
        double half = SelectedEvent.BoothCloseButtonSize / 2.0;
        SelectedEvent.BoothCloseButtonOffsetX = (int)Math.Clamp(_boothCloseDragStartOffsetX + dx, -(960.0 - half), 960.0 - half);
        SelectedEvent.BoothCloseButtonOffsetY = (int)Math.Clamp(_boothCloseDragStartOffsetY + dy, -(540.0 - half), 540.0 - half);

        // The preview and scaled offsets are derived values, so change notifications for them are
        // raised explicitly to refresh their bindings.
        OnPropertyChanged(nameof(LiveViewClosePreviewOffsetX));
        OnPropertyChanged(nameof(LiveViewClosePreviewOffsetY));
        OnPropertyChanged(nameof(BoothCloseButtonScaledOffsetX));
        OnPropertyChanged(nameof(BoothCloseButtonScaledOffsetY));
    }

    private void LiveViewRecBadge_PreviewTouchDown(object sender, TouchEventArgs e)
    {
        if (SelectedEvent == null || _liveOverlayTouchId.HasValue) return;
        if (sender is not UIElement el) return;

        UIElement? rulerRef = LiveViewPreviewGrid ?? (UIElement)this;
        Point pt = e.GetTouchPoint(rulerRef).Position;

        // This mirrors the close-button handler: it records the start point and offsets for the
        // REC badge, then claims the shared overlay touch under the target "Rec".
        _liveViewRecDragStartMouse = pt;
        _liveViewRecDragStartOffsetX = SelectedEvent.LiveViewRecOffsetX;
        _liveViewRecDragStartOffsetY = SelectedEvent.LiveViewRecOffsetY;

        BeginLiveOverlayTouch(el, "Rec", e.TouchDevice, pt);
        e.Handled = true;
    }
}
