/*
 * Lets staff select and drag layout elements on a canvas and snaps their position or size to the
 * canvas edges, the canvas centre and the edges or centres of other visible elements. A press
 * finds the top element under the pointer, selects it, records where the drag started and captures
 * the mouse. Mouse moves then turn screen pixels into design units, snap the result and write it
 * to both the model and the visual. Positions are kept in design units, and the visual is placed
 * by multiplying them by _canvasDisplayScale. The snap code draws guide lines and labelled pills
 * on SnapGuidesCanvas, which is cleared at each new snap pass and when a drag ends. The cursor
 * reflects the current mode, checked in order: eyedropper, active pan, then pan mode or Space
 * held.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using LandaLor.Models;

namespace LandaLor.Views
{
    public partial class PhotoLayoutEditorView : UserControl
    {
        /// <summary>
        /// Tunnelling handler that picks the element under the pointer before any child visual sees
        /// the click. Clicks promoted from a stylus, clicks made while a touch drag or pinch zoom
        /// is in progress, and clicks in pan mode all pass through unhandled. Any exception is
        /// swallowed.
        /// </summary>
        private void LayoutCanvas_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (e.StylusDevice != null)
                {
                    return;
                }
                if (_touchDragId.HasValue || _isPinchZooming)
                {
                    return;
                }
                if (_isPanMode || _isSpacePanHeld)
                {
                    return;
                }

                // Eyedropper mode takes the click for itself, so no element gets selected or
                // dragged.
                if (_isEyedropperPunchMode)
                {
                    e.Handled = true;
                    HandleEyedropperCanvasClick(e.GetPosition(LayoutCanvas));
                    return;
                }

                var src = e.OriginalSource as DependencyObject;
                if (src != null && IsAdornerOrThumb(src))
                {
                    return; // allow thumbs/adorner to receive the click
                }
                // A zero, negative or NaN scale would make the design coordinates below
                // meaningless, so the click is ignored.
                if (_canvasDisplayScale <= 0 || double.IsNaN(_canvasDisplayScale))
                {
                    return;
                }

                // Screen position divided by the display scale gives design units. For example, a
                // click at 300 px with scale 0.5 lands at design X 600.
                Point canvasMousePos = e.GetPosition(LayoutCanvas);
                double designX = canvasMousePos.X / _canvasDisplayScale;
                double designY = canvasMousePos.Y / _canvasDisplayScale;

                // Find which items are under the click point, Z-ordered from top to bottom.
                var items = _design.Items
                    .Select((item, idx) => new { Item = item, Z = item.Type == TemplateElementType.QrCode ? 2000 : idx, Index = idx })
                    .Where(x => x.Item.IsVisible && !x.Item.IsLocked)
                    .OrderByDescending(x => x.Z)
                    .ThenByDescending(x => x.Index)
                    .Select(x => x.Item)
                    .ToList();

                // In the query above, QR codes get Z 2000, so they sort ahead of the other types
                // unless an element's index exceeds 2000. Ties fall back to list order, last
                // first. Items [PhotoSlot 0, Text 1, QrCode 2] become QrCode, Text, PhotoSlot.
                // Hidden and locked items are never candidates.
                TemplateItemModel hitItem = null;

                // Priority rule: Any transformable element precisely under the cursor takes precedence.
                // This prevents background PhotoSlots from hijacking clicks when a text item or logo is sitting on top of them.
                hitItem = items.Where(i => i.Type != TemplateElementType.PhotoSlot).FirstOrDefault(i => HitTestRotatedRect(i, designX, designY));

                // When no non-slot element is hit, the current selection wins over the other photo
                // slots. This applies even if the selection is a slot lower in the stack, so
                // repeated presses keep dragging it. Its own visibility and lock are checked
                // because it may not be in the list.
                if (hitItem == null && _selectedItem != null && _selectedItem.IsVisible && !_selectedItem.IsLocked && HitTestRotatedRect(_selectedItem, designX, designY))
                {
                    hitItem = _selectedItem;
                }

                // If nothing else is under the click cursor, click-through to find background PhotoSlots
                if (hitItem == null)
                {
                    hitItem = items.Where(i => i.Type == TemplateElementType.PhotoSlot).FirstOrDefault(i => HitTestRotatedRect(i, designX, designY));
                }

                if (hitItem != null)
                {
                    // The visual is found by its Tag holding the model. If none matches, the click
                    // is left unhandled and nothing is selected.
                    var visual = LayoutCanvas.Children.OfType<FrameworkElement>().FirstOrDefault(v => v.Tag == hitItem);
                    if (visual != null)
                    {
                        SelectItem(hitItem, visual);
                        StartElementDrag(hitItem, visual, canvasMousePos);
                        e.Handled = true;
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Records the model position and pointer at drag start. Visual_MouseMove adds the total
        /// pointer offset to these stored values rather than stepping from the last move, so
        /// rounding never accumulates. It also resets the snap-origin state that ApplySmartSnap
        /// depends on. Capturing the mouse keeps move and up events flowing to the visual after the
        /// pointer leaves it.
        /// </summary>
        private void StartElementDrag(TemplateItemModel item, FrameworkElement visual, Point canvasMousePos)
        {
            _isDraggingElement = true;
            _hasMovedDuringDrag = false;
            _dragStartMousePos = canvasMousePos;
            _dragStartItemX = item.X;
            _dragStartItemY = item.Y;
            BeginSmartSnapDrag(item.X, item.Y);

            visual.CaptureMouse();
        }

        /// <summary>
        /// Handler on each element visual. It uses the same input and mode guards as the preview
        /// handler, but skips hit-testing because the sender already identifies the element. A
        /// locked element returns without marking the event handled.
        /// </summary>
        private void Visual_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (e.StylusDevice != null)
                {
                    return;
                }
                if (_touchDragId.HasValue || _isPinchZooming)
                {
                    return;
                }
                if (_isPanMode || _isSpacePanHeld || _isEyedropperPunchMode)
                {
                    return; // Do not select/drag elements while panning or using eyedropper
                }

                if (sender is FrameworkElement visual && visual.Tag is TemplateItemModel item)
                {
                    if (item.IsLocked) return;

                    SelectItem(item, visual);
                    StartElementDrag(item, visual, e.GetPosition(LayoutCanvas));
                    e.Handled = true;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Moves the selected element during a drag. It is also reached through Canvas_MouseMove,
        /// so the drag continues over either the visual or the canvas.
        /// </summary>
        private void Visual_MouseMove(object sender, MouseEventArgs e)
        {
            try
            {
                if (e.StylusDevice != null)
                {
                    return;
                }
                if (_touchDragId.HasValue || _isPinchZooming)
                {
                    return;
                }
                if (!_isDraggingElement || _selectedItem == null || _selectedVisual == null || _selectedItem.IsLocked)
                {
                    return;
                }
                if (_canvasDisplayScale <= 0 || double.IsNaN(_canvasDisplayScale)) return;

                Point pos = e.GetPosition(LayoutCanvas);
                double diffX = pos.X - _dragStartMousePos.X;
                double diffY = pos.Y - _dragStartMousePos.Y;

                // Dead zone of 1.5 screen pixels on each axis before a drag counts as moving. Once
                // movement starts, the check is skipped so small moves back toward the start still
                // apply.
                if (!_hasMovedDuringDrag && Math.Abs(diffX) < 1.5 && Math.Abs(diffY) < 1.5) return;

                // Precision mode moves the element at a quarter of the pointer speed. For example,
                // 40 px at scale 0.5 gives 40 × 0.25 / 0.5 = 20 design units.
                double scale = _isPrecisionDragMode ? 0.25 : 1.0;

                double deltaX = (diffX * scale) / _canvasDisplayScale;
                double deltaY = (diffY * scale) / _canvasDisplayScale;

                if (double.IsNaN(deltaX) || double.IsInfinity(deltaX) || double.IsNaN(deltaY) || double.IsInfinity(deltaY)) return;

                // The undo snapshot is taken once per drag, just before the first real change, so
                // a plain click adds no undo entry.
                if (!_hasMovedDuringDrag)
                {
                    SaveUndoState("Di chuyển phần tử");
                    _hasMovedDuringDrag = true;
                }

                double newX = Math.Round(_dragStartItemX + deltaX);
                double newY = Math.Round(_dragStartItemY + deltaY);

                // Alt = tạm tắt snap khi đang kéo
                bool altHeld = (Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt;
                // Snapping only adjusts newX and newY here. Turning it off also clears any guides
                // left from the previous move.
                if (_snapGuidesEnabled && !altHeld)
                {
                    ApplySmartSnap(_selectedItem, ref newX, ref newY);
                }
                else
                {
                    ClearSnapGuides();
                }

                // --- Apply Position ---
                _selectedItem.X = newX;
                // The model and the visual are updated together. The visual's Left and Top are the
                // design position times the display scale.
                _selectedItem.Y = newY;
                Canvas.SetLeft(_selectedVisual, newX * _canvasDisplayScale);
                Canvas.SetTop(_selectedVisual, newY * _canvasDisplayScale);

                // _isUpdatingUi is raised only while the position text boxes are rewritten and
                // lowered right after.
                _isUpdatingUi = true;
                if (TxtPosX != null) TxtPosX.Text = FormatDimension(newX);
                if (TxtPosY != null) TxtPosY.Text = FormatDimension(newY);
                _isUpdatingUi = false;

                // Update adorner manually as Canvas.SetLeft doesn't trigger automatic adorner relayout in WPF
                UpdateAdorner();
            }
            catch
            {
            }
        }

        // -------------------------------------------------------
        // SNAP DẪN DÒNG
        // Tối ưu hóa điểm neo: mép khung (2 mặt), tâm, mép item, và ghi chú trực tiếp
        // -------------------------------------------------------

        private void CollectSnapTargets(
            TemplateItemModel active,
            out List<SnapTarget> targetXs,
            out List<SnapTarget> targetYs)
        {
            // Builds the X and Y positions an element can snap to, in design units. The three
            // canvas targets always come first in each list, so DrawMatchedGuides keeps them over
            // an element edge at the same rounded position.
            double cw = _design.CanvasWidth;
            double ch = _design.CanvasHeight;

            targetXs = new List<SnapTarget>
            {
                new SnapTarget(0,    isCanvasBorder: true,  isCanvasCenter: false, "Viền trái"),
                new SnapTarget(cw/2, isCanvasBorder: false, isCanvasCenter: true,  "Giữa ngang"),
                new SnapTarget(cw,   isCanvasBorder: true,  isCanvasCenter: false, "Viền phải")
            };
            targetYs = new List<SnapTarget>
            {
                new SnapTarget(0,    isCanvasBorder: true,  isCanvasCenter: false, "Viền trên"),
                new SnapTarget(ch/2, isCanvasBorder: false, isCanvasCenter: true,  "Giữa dọc"),
                new SnapTarget(ch,   isCanvasBorder: true,  isCanvasCenter: false, "Viền dưới")
            };

            // Each visible element other than the active one adds its start, centre and end on
            // both axes, with no label. Locked elements are still included.
            foreach (var item in _design.Items)
            {
                if (item == active || !item.IsVisible) continue;
                
                if (item.Type == TemplateElementType.Image)
                {
                    // An Image that covers the whole canvas is treated as a background and
                    // skipped, because its edges would duplicate the canvas borders. Origin
                    // tolerance is 2 and size tolerance is 4. On a 1200×1800 canvas, an image at
                    // (1,0) sized 1198×1800 is skipped.
                    bool isCanvasBg = Math.Abs(item.X) <= 2 && Math.Abs(item.Y) <= 2 && Math.Abs(item.Width - cw) <= 4 && Math.Abs(item.Height - ch) <= 4;
                    if (isCanvasBg) continue;
                }

                targetXs.Add(new SnapTarget(item.X, false, false, ""));
                targetXs.Add(new SnapTarget(item.X + item.Width / 2.0, false, false, ""));
                targetXs.Add(new SnapTarget(item.X + item.Width, false, false, ""));
                targetYs.Add(new SnapTarget(item.Y, false, false, ""));
                targetYs.Add(new SnapTarget(item.Y + item.Height / 2.0, false, false, ""));
                targetYs.Add(new SnapTarget(item.Y + item.Height, false, false, ""));
            }
        }

        /// <summary>
        /// Stores the rounded start position and clears the left-origin latches. It must run before
        /// the first ApplySmartSnap of each drag, which StartElementDrag ensures.
        /// </summary>
        private void BeginSmartSnapDrag(double startX, double startY)
        {
            _snapDragOriginX = Math.Round(startX);
            _snapDragOriginY = Math.Round(startY);
            _snapLeftOriginX = false;
            _snapLeftOriginY = false;
        }

        /// <summary>
        /// Adjusts x and y by at most one correction per axis, then draws guides for the result. If
        /// SnapGuidesCanvas is missing, the position is left as given.
        /// </summary>
        private void ApplySmartSnap(TemplateItemModel moving, ref double x, ref double y)
        {
            ClearSnapGuides();
            if (SnapGuidesCanvas == null) return;

            // Thresholds are in design units. The 0.02 floor keeps the divisions finite. At scale
            // 0.5, border = max(5, 13) = 13, regular = max(4, 10) = 10 and leave = 19. At scale 2
            // they drop to 5 and 4.
            double sc      = Math.Max(0.02, _canvasDisplayScale);
            double threshBorder = Math.Max(5.0, 6.5 / sc);
            double threshRegular = Math.Max(4.0, 5.0 / sc);
            double leaveX = threshBorder + 6.0;
            double leaveY = threshBorder + 6.0;

            // --- Rời điểm gốc kéo thì mới trả thước (giữ nguyên vị trí nếu không đi đủ xa) ---
            if (_snapDragOriginX != null && Math.Abs(x - _snapDragOriginX.Value) > leaveX)
                _snapLeftOriginX = true;
            // The latch only ever turns on during a drag. Once an axis has moved more than leaveX
            // or leaveY from the origin, holding stops for the rest of the drag.
            if (_snapDragOriginY != null && Math.Abs(y - _snapDragOriginY.Value) > leaveY)
                _snapLeftOriginY = true;

            // While held (not yet latched and displaced at least 1 unit), snaps that would land
            // within 1 unit of the drag origin are skipped. This stops a short drag from being
            // pulled back to where it started.
            bool holdX = _snapDragOriginX != null && !_snapLeftOriginX
                && Math.Abs(x - _snapDragOriginX.Value) >= 1;
            bool holdY = _snapDragOriginY != null && !_snapLeftOriginY
                && Math.Abs(y - _snapDragOriginY.Value) >= 1;

            CollectSnapTargets(moving, out var targetXs, out var targetYs);

            // --- Snap trục X (trái / tâm / phải của item) ---
            double bestDx = double.MaxValue, bestDistX = double.MaxValue;
            // Every anchor of the moving element (left, centre, right) is tested against every
            // target. Only the single best match is applied.
            bool snappedX = false;
            double movW = moving.Width;

            foreach (double anchorOff in new[] { 0, movW / 2, movW })
            {
                double edge = x + anchorOff;
                foreach (var target in targetXs)
                {
                    double delta = target.Pos - edge;
                    double thr = target.IsCanvasBorder ? threshBorder : threshRegular;
                    double absDelta = Math.Abs(delta);
                    if (absDelta > thr) continue;
                    double newX = Math.Round(x + delta);
                    if (holdX && Math.Abs(newX - _snapDragOriginX!.Value) <= 1.0) continue;
                    // Ưu tiên mép khung tuyệt đối
                    double effectiveDist = target.IsCanvasBorder ? absDelta * 0.72 
                                         : target.IsCanvasCenter ? absDelta * 0.85 
                                         : absDelta;
                    // Distances are weighted so the canvas border beats its centre, and the centre
                    // beats element edges. A border 5 away scores 3.6, a centre 4 away scores 3.4,
                    // and an element edge 4 away scores 4.
                    if (effectiveDist < bestDistX)
                    {
                        bestDistX = effectiveDist;
                        bestDx = delta;
                        snappedX = true;
                    }
                }
            }
            // The chosen delta moves x so the matched anchor lands on the target. For example, x
            // 97 with width 200 and a target at 100 gives x 100.
            if (snappedX) x = Math.Round(x + bestDx);

            // --- Snap trục Y ---
            double bestDy = double.MaxValue, bestDistY = double.MaxValue;
            // Same selection as the X axis, using top, middle and bottom anchors against targetYs.
            bool snappedY = false;
            double movH = moving.Height;

            foreach (double anchorOff in new[] { 0, movH / 2, movH })
            {
                double edge = y + anchorOff;
                foreach (var target in targetYs)
                {
                    double delta = target.Pos - edge;
                    double thr = target.IsCanvasBorder ? threshBorder : threshRegular;
                    double absDelta = Math.Abs(delta);
                    if (absDelta > thr) continue;
                    double newY = Math.Round(y + delta);
                    if (holdY && Math.Abs(newY - _snapDragOriginY!.Value) <= 1.0) continue;
                    // Ưu tiên mép khung tuyệt đối
                    double effectiveDist = target.IsCanvasBorder ? absDelta * 0.72 
                                         : target.IsCanvasCenter ? absDelta * 0.85 
                                         : absDelta;
                    if (effectiveDist < bestDistY)
                    {
                        bestDistY = effectiveDist;
                        bestDy = delta;
                        snappedY = true;
                    }
                }
            }
            if (snappedY) y = Math.Round(y + bestDy);

            // Vẽ thước match + kích thước
            DrawMatchedGuides(x, y, movW, movH, targetXs, targetYs);
        }

        /// <summary>
        /// Snaps the moving edges during a resize. A negative dirX or dirY means the left or top
        /// edge moves, a positive one the right or bottom, and 0 means that axis does not move.
        /// Unlike ApplySmartSnap it checks _snapGuidesEnabled itself. A snap that would leave a
        /// side under 40 for QR codes or 20 for other elements is ignored.
        /// </summary>
        private void ApplySmartResizeSnap(
            TemplateItemModel item,
            int dirX, int dirY,
            bool lockRatio,
            double aspectRatio,
            ref double x, ref double y, ref double w, ref double h)
        {
            ClearSnapGuides();
            if (!_snapGuidesEnabled || SnapGuidesCanvas == null) return;

            double sc      = Math.Max(0.02, _canvasDisplayScale);
            double threshBorder = Math.Max(6.0, 6.5 / sc);
            double threshRegular = Math.Max(4.0, 5.0 / sc);
            double minSize = item.Type == TemplateElementType.QrCode ? 40 : 20;

            CollectSnapTargets(item, out var targetXs, out var targetYs);

            double left   = x, top    = y;
            double right  = x + w, bottom = y + h;

            // Free resize snaps each axis on its own, keeping the opposite edge fixed. With right
            // at 300 and a target at 150 found for the left edge, the width becomes 150 and x
            // becomes 150.
            if (!lockRatio)
            {
                // === Resize tự do (Corner tự do hoặc Cạnh tự do) ===
                if (dirX < 0 && TryFindSnap(left, targetXs, out var snapL, out _, out var distL, ref threshBorder, ref threshRegular))
                { double nl = right - snapL.Pos; if (nl >= minSize) { left = snapL.Pos; w = nl; x = left; } }
                else if (dirX > 0 && TryFindSnap(right, targetXs, out var snapR, out _, out var distR, ref threshBorder, ref threshRegular))
                { double nr = snapR.Pos - left; if (nr >= minSize) { right = snapR.Pos; w = nr; } }

                // Vertical counterpart: a top snap moves y and keeps the bottom fixed, while a
                // bottom snap changes only the height.
                if (dirY < 0 && TryFindSnap(top, targetYs, out var snapT, out _, out var distT, ref threshBorder, ref threshRegular))
                { double nt = bottom - snapT.Pos; if (nt >= minSize) { top = snapT.Pos; h = nt; y = top; } }
                else if (dirY > 0 && TryFindSnap(bottom, targetYs, out var snapB, out _, out var distB, ref threshBorder, ref threshRegular))
                { double nb = snapB.Pos - top; if (nb >= minSize) { bottom = snapB.Pos; h = nb; } }
            }
            else
            {
                // === Resize giữ tỉ lệ ===
                double ratio = aspectRatio > 0.001 ? aspectRatio : 1.0;
                
                // With the ratio locked, at most one axis is snapped and the other is derived from
                // it. The ratio is height per width, and values at or below 0.001 are treated as
                // 1.
                bool foundX = false; SnapTarget bestSnapX = default; double distX = double.MaxValue;
                if (dirX < 0)
                {
                    foundX = TryFindSnap(left, targetXs, out bestSnapX, out _, out distX, ref threshBorder, ref threshRegular);
                }
                else if (dirX > 0)
                {
                    foundX = TryFindSnap(right, targetXs, out bestSnapX, out _, out distX, ref threshBorder, ref threshRegular);
                }

                bool foundY = false; SnapTarget bestSnapY = default; double distY = double.MaxValue;
                if (dirY < 0)
                {
                    foundY = TryFindSnap(top, targetYs, out bestSnapY, out _, out distY, ref threshBorder, ref threshRegular);
                }
                else if (dirY > 0)
                {
                    foundY = TryFindSnap(bottom, targetYs, out bestSnapY, out _, out distY, ref threshBorder, ref threshRegular);
                }

                // X wins when only X found a target or its distance is no greater than Y's. Right
                // fixed at 300 with the left snapped to 100 gives width 200, and a ratio of 0.5
                // gives height 100.
                if (foundX && (!foundY || distX <= distY))
                {
                    double calcW = dirX < 0 ? right - bestSnapX.Pos : bestSnapX.Pos - left;
                    if (calcW >= minSize)
                    {
                        double calcH = Math.Max(minSize, calcW * ratio);
                        // The derived height is floored at minSize. With no vertical direction, it
                        // is centred on the old middle rather than anchored to one edge.
                        if (dirX < 0) x = right - calcW;
                        if (dirY < 0) y = bottom - calcH;
                        else if (dirY == 0) y = (top + bottom) / 2.0 - calcH / 2.0;
                        w = calcW;
                        h = calcH;
                    }
                }
                else if (foundY)
                {
                    double calcH = dirY < 0 ? bottom - bestSnapY.Pos : bestSnapY.Pos - top;
                    if (calcH >= minSize)
                    {
                        // Width comes from height divided by the ratio and is floored at minSize.
                        // With no horizontal direction, it is centred on the old horizontal
                        // middle.
                        double calcW = Math.Max(minSize, calcH / ratio);
                        if (dirY < 0) y = bottom - calcH;
                        if (dirX < 0) x = right - calcW;
                        else if (dirX == 0) x = (left + right) / 2.0 - calcW / 2.0;
                        w = calcW;
                        h = calcH;
                    }
                }
            }

            // All four values are rounded even when nothing snapped, so a resize always leaves
            // whole design units.
            x = Math.Round(x); y = Math.Round(y);
            w = Math.Round(w); h = Math.Round(h);

            DrawMatchedGuides(x, y, w, h, targetXs, targetYs);
        }

        /// <summary>
        /// Draws a line for each target that the rectangle's start, centre or end is within 1.2
        /// design units of. Positions are multiplied by the display scale for the screen.
        /// </summary>
        private void DrawMatchedGuides(
            double x, double y, double w, double h,
            List<SnapTarget> targetXs, List<SnapTarget> targetYs)
        {
            if (SnapGuidesCanvas == null || LayoutCanvas == null) return;
            double pX = x, pCX = x + w / 2, pEX = x + w;
            double pY = y, pCY = y + h / 2, pEY = y + h;

            var usedX = new HashSet<int>();
            var usedY = new HashSet<int>();
            var linesX = new List<SnapTarget>();
            var linesY = new List<SnapTarget>();

            foreach (var t in targetXs)
            {
                bool match = Math.Abs(pX  - t.Pos) <= 1.2
                           || Math.Abs(pCX - t.Pos) <= 1.2
                           || Math.Abs(pEX - t.Pos) <= 1.2;
                // Targets are deduplicated by rounded position, so the first in list order wins.
                // Because canvas targets are listed first, a border line with its label beats an
                // element edge at the same spot.
                if (match && usedX.Add((int)Math.Round(t.Pos)))
                    linesX.Add(t);
            }
            foreach (var t in targetYs)
            {
                bool match = Math.Abs(pY  - t.Pos) <= 1.2
                           || Math.Abs(pCY - t.Pos) <= 1.2
                           || Math.Abs(pEY - t.Pos) <= 1.2;
                if (match && usedY.Add((int)Math.Round(t.Pos)))
                    linesY.Add(t);
            }

            // Four or more border lines means the rectangle touches all four canvas edges. In that
            // case, per-line labels are dropped and a single centred pill is shown near the top
            // instead.
            int borderCount = linesX.Count(t => t.IsCanvasBorder) + linesY.Count(t => t.IsCanvasBorder);
            bool isPerfect = borderCount >= 4;

            foreach (var t in linesX)
                DrawSnapLine(isVertical: true, t.Pos * _canvasDisplayScale, t.IsCanvasBorder, t.IsCanvasCenter, isPerfect ? "" : t.Label);
            foreach (var t in linesY)
                DrawSnapLine(isVertical: false, t.Pos * _canvasDisplayScale, t.IsCanvasBorder, t.IsCanvasCenter, isPerfect ? "" : t.Label);

            if (isPerfect)
            {
                DrawSnapPill("✓ Khớp chuẩn toàn viền khung", LayoutCanvas.Width / 2.0, 22.0, CanvasBorderSnapBrush);
            }
        }

        /// <summary>
        /// Draws one full-length guide in screen units. Border lines are solid and thicker, while
        /// centre and element lines are dashed at 1.6 and 1.3.
        /// </summary>
        private void DrawSnapLine(bool isVertical, double posScreen,
            bool isCanvasBorder = false, bool isCanvasCenter = false, string label = "")
        {
            if (SnapGuidesCanvas == null || LayoutCanvas == null) return;

            // Clamping 1.2 inside the canvas keeps lines at 0 or at the full width or height from
            // being drawn on the very edge.
            double p = isVertical
                ? Math.Clamp(posScreen, 1.2, Math.Max(1.2, LayoutCanvas.Width  - 1.2))
                : Math.Clamp(posScreen, 1.2, Math.Max(1.2, LayoutCanvas.Height - 1.2));

            var line = new Line
            {
                Stroke      = isCanvasBorder ? CanvasBorderSnapBrush : SnapGuideBrush,
                StrokeThickness = isCanvasBorder ? 2.4 : (isCanvasCenter ? 1.6 : 1.3),
                StrokeDashArray = isCanvasBorder ? null : SnapGuideDash,
                IsHitTestVisible = false
            };
            if (isVertical)
            {
                line.X1 = p; line.X2 = p;
                line.Y1 = 0; line.Y2 = LayoutCanvas.Height;
            }
            else
            {
                line.X1 = 0; line.X2 = LayoutCanvas.Width;
                line.Y1 = p; line.Y2 = p;
            }
            SnapGuidesCanvas.Children.Add(line);

            // Only canvas border and centre lines get a label pill. Element targets carry an empty
            // label anyway.
            if (!string.IsNullOrEmpty(label) && (isCanvasBorder || isCanvasCenter))
            {
                // Pills for vertical lines sit near the top, kept 46 px from the sides. Pills for
                // horizontal lines sit at x 64, or at half the width on narrower canvases.
                double labelX = isVertical ? Math.Clamp(p, 46, Math.Max(46, LayoutCanvas.Width - 46)) : Math.Min(64, LayoutCanvas.Width / 2.0);
                double labelY = isVertical ? 14 : Math.Clamp(p, 14, Math.Max(14, LayoutCanvas.Height - 14));
                DrawSnapPill(label, labelX, labelY, isCanvasBorder ? CanvasBorderSnapBrush : SnapGuideBrush);
            }
        }

        /// <summary>
        /// Places a rounded label centred on the given screen point. It is not hit-testable, so it
        /// never intercepts clicks.
        /// </summary>
        private void DrawSnapPill(string text, double centerX, double centerY, Brush bgBrush)
        {
            if (SnapGuidesCanvas == null) return;

            var badge = new Border
            {
                Background      = bgBrush,
                CornerRadius    = new CornerRadius(7),
                Padding         = new Thickness(6, 2, 6, 2),
                IsHitTestVisible = false,
                Child = new TextBlock
                {
                    Text       = text,
                    Foreground = SnapBadgeTextBrush,
                    FontSize   = 10,
                    FontWeight = FontWeights.Bold
                }
            };
            // The badge is not yet in the visual tree, so it is measured with unlimited space to
            // get its size before centring it.
            badge.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            double bw = badge.DesiredSize.Width;
            double bh = badge.DesiredSize.Height;
            // The pill is kept at least 4 px inside the canvas on every side. When the canvas is
            // smaller than the pill, the Max keeps the lower bound of 4.
            double lx = Math.Clamp(centerX - bw / 2.0, 4, Math.Max(4, LayoutCanvas.Width  - bw - 4));
            double ly = Math.Clamp(centerY - bh / 2.0, 4, Math.Max(4, LayoutCanvas.Height - bh - 4));
            Canvas.SetLeft(badge, lx);
            Canvas.SetTop(badge, ly);
            SnapGuidesCanvas.Children.Add(badge);
        }

        private void ClearSnapGuides()
        {
            SnapGuidesCanvas?.Children.Clear();
        }

        /// <summary>
        /// Ends an element drag on button release: it clears the drag flags and guides and releases
        /// the capture taken in StartElementDrag.
        /// </summary>
        private void Visual_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (_isDraggingElement)
                {
                    _isDraggingElement = false;
                    _hasMovedDuringDrag = false;
                    ClearSnapGuides();
                    if (sender is FrameworkElement visual)
                    {
                        visual.ReleaseMouseCapture();
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Runs whenever capture is lost, including after the release above. It resets the same
        /// drag state, so a drag never continues without capture.
        /// </summary>
        private void Visual_LostMouseCapture(object sender, MouseEventArgs e)
        {
            _isDraggingElement = false;
            _hasMovedDuringDrag = false;
            ClearSnapGuides();
        }

        /// <summary>
        /// Forwards canvas moves to the element handler, so dragging behaves the same over empty
        /// canvas.
        /// </summary>
        private void Canvas_MouseMove(object sender, MouseEventArgs e)
        {
            Visual_MouseMove(sender, e);
        }

        /// <summary>
        /// Canvas-level release for a drag. Capture is released from the stored selected visual,
        /// because the sender here is the canvas.
        /// </summary>
        private void Canvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (_isDraggingElement)
            {
                _isDraggingElement = false;
                _hasMovedDuringDrag = false;
                ClearSnapGuides();
                _selectedVisual?.ReleaseMouseCapture();
            }
        }

        /// <summary>
        /// Deselects only when the canvas itself was clicked, not any element on it. Pan mode
        /// leaves the selection untouched.
        /// </summary>
        private void Canvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (_isPanMode || _isSpacePanHeld)
            {
                return;
            }
            // Deselect when clicking on background
            if (e.OriginalSource == LayoutCanvas)
            {
                DeselectCurrent();
            }
        }

        /// <summary>
        /// Clicks on the viewport or scroll viewer around the canvas also deselect, except in pan
        /// mode.
        /// </summary>
        private void CanvasBackground_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (_isPanMode || _isSpacePanHeld)
            {
                return;
            }

            if (e.OriginalSource == CenterViewport || e.OriginalSource == CenterScrollViewer)
            {
                DeselectCurrent();
            }
        }

        /// <summary>
        /// Sets the same cursor on the viewport and the canvas so it does not change when the
        /// pointer crosses the canvas edge. Eyedropper takes priority over an active pan, which
        /// takes priority over pan mode or Space being held.
        /// </summary>
        private void UpdateViewportCursor()
        {
            if (CenterViewport == null || LayoutCanvas == null) return;

            if (_isEyedropperPunchMode)
            {
                CenterViewport.Cursor = Cursors.Cross;
                LayoutCanvas.Cursor = Cursors.Cross;
            }
            else if (_isPanningViewport)
            {
                CenterViewport.Cursor = Cursors.ScrollAll;
                LayoutCanvas.Cursor = Cursors.ScrollAll;
            }
            else if (_isPanMode || _isSpacePanHeld)
            {
                CenterViewport.Cursor = Cursors.Hand;
                LayoutCanvas.Cursor = Cursors.Hand;
            }
            else
            {
                CenterViewport.Cursor = Cursors.Arrow;
                LayoutCanvas.Cursor = Cursors.Arrow;
            }
        }
    }
}
