/*
 * Provides the interactive logic for the welcome-screen canvas editor: measuring where a text
 * element's visible glyphs sit, snapping a dragged element to the canvas centre and to other
 * elements with drawn guide lines, turning corner-handle drags into a scale factor, and placing
 * the handles and the size readout pill around the selection box. Drag state is shared through
 * fields: BeginWelcomeSnapDrag resets the snap flags before ApplyWelcomeSmartSnap runs on each
 * move, and SetWelcomeCornerDirection must cache the box size, centre and angle before
 * ComputeWelcomeDiagonalScale reads them. PositionWelcomeHandlesHost sets
 * _welcomeHandlesFlippedAbove, which the HUD placement then reads. The file also holds the
 * settings-tab state and the quick-theme apply action, which prefers a locally saved preset over
 * factory defaults.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Shapes;
using LandaLor.Controls;
using LandaLor.Models;
using LandaLor.Services;
using SystemColor = System.Windows.Media.Color;
using DrawingImage = System.Drawing.Image;
using MessageBox = System.Windows.MessageBox;
using WrapPanel = System.Windows.Controls.WrapPanel;
namespace LandaLor
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// The last measured ink box (one entry, keyed by everything that shapes the glyphs), the
        /// pending post-layout refresh, the per-axis "left the start" snap flags, the rotation a
        /// corner drag measures against, the HUD's hide timer and where the handles were placed.
        /// </summary>
        private string? _welcomeGlyphCacheKey;
        private Rect _welcomeGlyphCacheRect;
        private bool _welcomeGizmoRefreshQueued;
        private bool _welcomeLeftStartSnapX;
        private bool _welcomeLeftStartSnapY;
        private int _welcomeResizeAngleDeg;
        private DispatcherTimer? _welcomeHudAutoHideTimer;
        private bool _welcomeHandlesFlippedAbove;

        /// <summary>
        /// Returns the rectangle around the text's inked glyphs, plus padding, in relativeTo's
        /// coordinates, so guides and handles hug the letters rather than the layout box. Any
        /// failure, or a rectangle of 4 px or less on either side, falls back to the element's
        /// layout size centred on its own centre.
        /// </summary>
        private Rect GetWelcomeElementTightBoundsOnCanvas(FrameworkElement target, UIElement relativeTo)
        {
            // The size is taken from explicit Width/Height, then from the measured size, then from
            // 100x40; it is used only by the fallback rectangle at the end.
            double w = target.Width > 0 && !double.IsNaN(target.Width) ? target.Width : (target.ActualWidth > 0 ? target.ActualWidth : 100);
            double h = target.Height > 0 && !double.IsNaN(target.Height) ? target.Height : (target.ActualHeight > 0 ? target.ActualHeight : 40);

            FrameworkElement? textEl = null;
            string? text = null;
            FontFamily? fontFamily = null;
            FontStyle fontStyle = FontStyles.Normal;
            FontWeight fontWeight = FontWeights.Normal;
            FontStretch fontStretch = FontStretches.Normal;
            double fontSize = 32;
            TextWrapping wrapping = TextWrapping.Wrap;
            TextAlignment alignment = TextAlignment.Center;
            Thickness padding = new Thickness();
            bool underline = false;

            // Only a Border whose child is a text block with non-blank text is measured. The
            // SkipInkTextBlock branch also carries IsUnderline, while the plain TextBlock branch
            // carries FontStretch; anything else leaves textEl null and goes straight to the
            // fallback.
            if (target is Border b && b.Child is SkipInkTextBlock skipBlock && !string.IsNullOrWhiteSpace(skipBlock.Text))
            {
                textEl = skipBlock;
                text = skipBlock.Text;
                fontFamily = skipBlock.FontFamily;
                fontStyle = skipBlock.FontStyle;
                fontWeight = skipBlock.FontWeight;
                fontSize = skipBlock.FontSize;
                wrapping = skipBlock.TextWrapping;
                alignment = skipBlock.TextAlignment;
                padding = skipBlock.Padding;
                underline = skipBlock.IsUnderline;
            }
            else if (target is Border b2 && b2.Child is TextBlock innerTb && !string.IsNullOrWhiteSpace(innerTb.Text))
            {
                textEl = innerTb;
                text = innerTb.Text;
                fontFamily = innerTb.FontFamily;
                fontStyle = innerTb.FontStyle;
                fontWeight = innerTb.FontWeight;
                fontStretch = innerTb.FontStretch;
                fontSize = innerTb.FontSize;
                wrapping = innerTb.TextWrapping;
                alignment = innerTb.TextAlignment;
                padding = innerTb.Padding;
            }

            if (textEl != null && !string.IsNullOrWhiteSpace(text))
            {
                try
                {
                    // The content box is the text element's size minus its padding, floored at 1
                    // so the width and height stay positive when padding exceeds the size.
                    double textBoxWidth = Math.Max(1.0, textEl.ActualWidth - padding.Left - padding.Right);
                    double textBoxHeight = Math.Max(1.0, textEl.ActualHeight - padding.Top - padding.Bottom);
                    string fontSource = fontFamily?.Source ?? "Default";
                    bool wrapText = wrapping != TextWrapping.NoWrap;

                    // The key covers every input that changes glyph layout or placement, including
                    // the content box size and padding, which offset aligned lines. The
                    // cache holds a single entry, so measuring a different element replaces it.
                    string cacheKey =
                        $"{text}|{fontSource}|{fontSize:F1}|{fontWeight.ToOpenTypeWeight()}|{fontStyle}|{fontStretch}|{underline}|{(wrapText ? "W" : "NW")}|{textBoxWidth.ToString("F2", CultureInfo.InvariantCulture)}|{textBoxHeight.ToString("F2", CultureInfo.InvariantCulture)}|{padding.Left.ToString("F2", CultureInfo.InvariantCulture)},{padding.Top.ToString("F2", CultureInfo.InvariantCulture)}|{(int)alignment}";

                    Rect inkBoundsLocal;
                    if (string.Equals(_welcomeGlyphCacheKey, cacheKey, StringComparison.Ordinal))
                    {
                        inkBoundsLocal = _welcomeGlyphCacheRect;
                    }
                    else
                    {
                        Typeface typeface = new Typeface(fontFamily ?? new FontFamily("Segoe UI"), fontStyle, fontWeight, fontStretch);
                        double pixelsPerDip = VisualTreeHelper.GetDpi(textEl).PixelsPerDip;
                        FormattedText formatted = new FormattedText(
                            text,
                            CultureInfo.CurrentUICulture,
                            textEl.FlowDirection,
                            typeface,
                            fontSize,
                            Brushes.White,
                            pixelsPerDip);

                        if (wrapText)
                        {
                            // One extra DIP of slack keeps a line that exactly fills the box from
                            // being broken onto a second line here when the TextBlock keeps it on
                            // one.
                            formatted.MaxTextWidth = Math.Max(1.0, textBoxWidth + 1.0);
                            formatted.TextAlignment = alignment;
                        }
                        else
                        {
                            // Single-line: layout left-aligned so width aligns with non-wrapped TextBlock rendering.
                            formatted.TextAlignment = TextAlignment.Left;
                        }

                        // BuildGeometry bounds are the ink extents of the glyph outlines, relative
                        // to the origin (0,0). They exclude side bearings and line gaps, which is
                        // what makes the box tight.
                        Rect glyphBounds = formatted.BuildGeometry(new Point(0, 0)).Bounds;
                        if (!glyphBounds.IsEmpty && !double.IsInfinity(glyphBounds.Width) && glyphBounds.Width > 0.5 && glyphBounds.Height > 0.5)
                        {
                            double textBlockLineLeft = 0.0;
                            if (!wrapText)
                            {
                                double formattedLineWidth = Math.Max(formatted.WidthIncludingTrailingWhitespace, glyphBounds.Right);
                                textBlockLineLeft = alignment switch
                                {
                                    TextAlignment.Right => textBoxWidth - formattedLineWidth,
                                    TextAlignment.Center => (textBoxWidth - formattedLineWidth) / 2.0,
                                    _ => 0.0,
                                };
                            }

                            // The margins scale with font size inside fixed limits. For example,
                            // at 32 pt horizontal is 5.12, clamped to 6, and vertical is 4.48,
                            // clamped to 5; at 80 pt they are 12.8 and 11.2. Underlined text gets
                            // max(4, 0.14 × size) extra height below.
                            double horizontalPad = Math.Clamp(fontSize * 0.16, 6.0, 18.0);
                            double verticalPad = Math.Clamp(fontSize * 0.14, 5.0, 16.0);
                            double underlineAllowance = underline ? Math.Max(4.0, fontSize * 0.14) : 0;
                            double canvasX = padding.Left + textBlockLineLeft + glyphBounds.Left - horizontalPad;
                            double canvasY = padding.Top + glyphBounds.Top - verticalPad;
                            // The box is never smaller than 32x22, so even a single thin glyph
                            // leaves a grabbable target.
                            double boxW = Math.Max(32.0, glyphBounds.Width + horizontalPad * 2.0);
                            double boxH = Math.Max(22.0, glyphBounds.Height + verticalPad * 2.0 + underlineAllowance);

                            // Guard against bogus geometry.
                            if (boxW <= textBoxWidth + 120.0 && boxH <= textBoxHeight + 90.0)
                            {
                                // The ink box is accepted only when it is no more than 120 px
                                // wider and 90 px taller than the content box; beyond that the
                                // whole text element's size is used instead.
                                inkBoundsLocal = new Rect(canvasX, canvasY, boxW, boxH);
                            }
                            else
                            {
                                inkBoundsLocal = new Rect(0, 0, Math.Max(32.0, textEl.ActualWidth), Math.Max(22.0, textEl.ActualHeight));
                            }
                        }
                        else
                        {
                            inkBoundsLocal = new Rect(0, 0, Math.Max(32.0, textEl.ActualWidth), Math.Max(22.0, textEl.ActualHeight));
                        }

                        // The result is stored whether it came from the glyphs or from the
                        // fallback size, so an identical key never measures again.
                        _welcomeGlyphCacheKey = cacheKey;
                        _welcomeGlyphCacheRect = inkBoundsLocal;
                    }

                    // Only two corners are translated; Abs and Min restore a proper rectangle when
                    // a transform swaps their order. Under rotation the result is the axis-aligned
                    // box those two points span.
                    Point topLeft = textEl.TranslatePoint(inkBoundsLocal.TopLeft, relativeTo);
                    Point bottomRight = textEl.TranslatePoint(inkBoundsLocal.BottomRight, relativeTo);

                    double wCanvas = Math.Abs(bottomRight.X - topLeft.X);
                    double hCanvas = Math.Abs(bottomRight.Y - topLeft.Y);
                    // A translated box of 4 px or less on either side is treated as unusable and
                    // drops to the layout fallback below.
                    if (wCanvas > 4.0 && hCanvas > 4.0)
                    {
                        return new Rect(
                            Math.Min(topLeft.X, bottomRight.X),
                            Math.Min(topLeft.Y, bottomRight.Y),
                            wCanvas,
                            hCanvas);
                    }
                }
                catch
                {
                    // fall through to conservative fallback
                }
            }

            // The fallback centres the explicit or measured size on the element's own centre,
            // which still follows any transform applied to it.
            Point centerCanvasPt = target.TranslatePoint(new Point(target.ActualWidth / 2.0, target.ActualHeight / 2.0), relativeTo);
            return new Rect(centerCanvasPt.X - w / 2.0, centerCanvasPt.Y - h / 2.0, w, h);
        }

        /// <summary>
        /// Coalesces refresh requests into at most one pending callback. Loaded priority runs after
        /// layout, so the gizmo reads the new actual sizes. The flag is cleared before updating, so
        /// a request made during the update can queue again.
        /// </summary>
        private void QueueWelcomeGizmoPostLayoutRefresh()
        {
            // Nothing is queued when no element is selected; the selection is checked again when
            // the callback runs, since it may have been cleared in the meantime.
            if (_welcomeGizmoRefreshQueued || string.IsNullOrEmpty(_selectedWelcomeGizmoTag)) return;
            _welcomeGizmoRefreshQueued = true;
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
            {
                _welcomeGizmoRefreshQueued = false;
                if (!string.IsNullOrEmpty(_selectedWelcomeGizmoTag))
                    UpdateWelcomeGizmo();
            }));
        }

        /// <summary>
        /// Call at the start of each drag. The two flags record whether the pointer has yet moved
        /// more than 10 px from the start offset on each axis, and they gate snapping back onto the
        /// start position.
        /// </summary>
        private void BeginWelcomeSnapDrag()
        {
            _welcomeLeftStartSnapX = false;
            _welcomeLeftStartSnapY = false;
            ClearWelcomeSnapLines();
        }

        private void ClearWelcomeSnapLines()
        {
            if (WelcomeSnapOverlayCanvas != null)
                WelcomeSnapOverlayCanvas.Children.Clear();

            if (WelcomeSnapGuideV != null) WelcomeSnapGuideV.Visibility = Visibility.Collapsed;
            if (WelcomeSnapGuideH != null) WelcomeSnapGuideH.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Adjusts rawX/rawY in place to the nearest snap target within 10 px on each axis, chosen
        /// independently for X and Y, and draws one guide line per axis that snapped. The overlay
        /// is cleared on every call, so guides only show for the current move.
        /// </summary>
        private void ApplyWelcomeSmartSnap(string tag, ref int rawX, ref int rawY)
        {
            ClearWelcomeSnapLines();
            if (!_welcomeSnapEnabled || WelcomeGizmoCanvas == null || WelcomeSnapOverlayCanvas == null)
                return;

            // Once either axis moves more than 10 px from the start offset, its flag stays set for
            // the rest of the drag.
            if (!_welcomeLeftStartSnapX && Math.Abs(rawX - _startOffsetX) > 10) _welcomeLeftStartSnapX = true;
            if (!_welcomeLeftStartSnapY && Math.Abs(rawY - _startOffsetY) > 10) _welcomeLeftStartSnapY = true;

            FrameworkElement? dragged = GetWelcomeElementByTag(tag);
            if (dragged == null) return;

            // An unset canvas Width or Height is NaN, which fails > 0, so the size falls back to
            // 1920x1080.
            double cw = WelcomeGizmoCanvas.Width > 0 ? WelcomeGizmoCanvas.Width : 1920;
            double ch = WelcomeGizmoCanvas.Height > 0 ? WelcomeGizmoCanvas.Height : 1080;
            double cx = cw / 2.0;
            double cy = ch / 2.0;

            GetWelcomeItemOffset(tag, out int offsetX, out int offsetY);
            Rect tb = GetWelcomeElementTightBoundsOnCanvas(dragged, WelcomeGizmoCanvas);

            // The tight bounds reflect the element at its committed offset, so they are shifted by
            // the pending delta to predict where it would sit at rawX. For example, offset 100,
            // rawX 130 and tb.X 500 give a predicted left edge of 530.
            double deltaRawX = rawX - offsetX;
            double deltaRawY = rawY - offsetY;

            Rect draggedTextRect = new Rect(tb.X + deltaRawX, tb.Y + deltaRawY, tb.Width, tb.Height);

            double draggedCenterX = draggedTextRect.X + draggedTextRect.Width / 2.0;
            double draggedCenterY = draggedTextRect.Y + draggedTextRect.Height / 2.0;

            int curRawX = rawX;
            int curRawY = rawY;

            // Starting at 11 lets any candidate within 10 win. Because the comparison is >=, a
            // later candidate at an equal distance never replaces an earlier one.
            double bestDistX = 11; // strictly <= 10
            int bestSnapX = curRawX;
            double guideX = double.NaN;
            bool guideXIsCenter = false;

            double bestDistY = 11;
            int bestSnapY = curRawY;
            double guideY = double.NaN;
            bool guideYIsCenter = false;

            void ConsiderSnapX(int candidateRawX, double lineX, bool isCanvasCenter)
            {
                double distPx = Math.Abs(curRawX - candidateRawX);
                if (distPx > 10 || distPx >= bestDistX) return;
                // Until the pointer has left the start area, candidates within 2 px of the start
                // offset are skipped, so a freshly grabbed element is not pulled back to where it
                // began.
                if (!_welcomeLeftStartSnapX && Math.Abs(candidateRawX - _startOffsetX) <= 2) return;
                bestDistX = distPx;
                bestSnapX = candidateRawX;
                guideX = lineX;
                guideXIsCenter = isCanvasCenter;
            }

            void ConsiderSnapY(int candidateRawY, double lineY, bool isCanvasCenter)
            {
                double distPy = Math.Abs(curRawY - candidateRawY);
                if (distPy > 10 || distPy >= bestDistY) return;
                if (!_welcomeLeftStartSnapY && Math.Abs(candidateRawY - _startOffsetY) <= 2) return;
                bestDistY = distPy;
                bestSnapY = candidateRawY;
                guideY = lineY;
                guideYIsCenter = isCanvasCenter;
            }

            // 1. Canvas center lines.
            if (tag == "Album" || tag == "Lock")
            {
                // Center-locked elements: only snap raw offsets to canvas center lines.
                int needRawX = rawX + (int)Math.Round(cx - draggedCenterX);
                int needRawY = rawY + (int)Math.Round(cy - draggedCenterY);
                // Album and Lock snap to the offset that puts their ink centre on the canvas
                // centre. For example, rawX 40 with a predicted centre of 955 on a 1920-wide
                // canvas gives a candidate of 45, 5 px away, so it snaps.
                ConsiderSnapX(needRawX, cx, true);
                ConsiderSnapY(needRawY, cy, true);
            }
            else
            {
                // For every other element, a raw offset of 0 is taken as the centred placement,
                // and the guide is drawn at the canvas centre.
                ConsiderSnapX(0, cx, true);
                ConsiderSnapY(0, cy, true);
            }

            // 2. Against other simultaneously visible element edges and centers.
            string peerTag = tag == "Wedding" ? "Bride" : tag;
            // When Wedding is dragged, the element enumerated as Bride is the one excluded. For
            // any other tag, the dragged element's own tag is excluded, compared without regard to
            // case.
            foreach (var (eTag, eEl) in EnumerateVisibleWelcomeElements())
            {
                if (string.Equals(eTag, peerTag, StringComparison.OrdinalIgnoreCase)) continue;

                // Each peer offers three candidates per axis: centre to centre, and like edge to
                // like edge (left–left, right–right, top–top, bottom–bottom). Opposite edges are
                // never matched.
                Rect oTb = GetWelcomeElementTightBoundsOnCanvas(eEl, WelcomeGizmoCanvas);
                double oCenterX = oTb.X + oTb.Width / 2.0;
                double oCenterY = oTb.Y + oTb.Height / 2.0;

                // X axis candidates (only target x moves the vertical line)
                ConsiderSnapX(rawX + (int)Math.Round(oCenterX - draggedCenterX), oCenterX, false);
                ConsiderSnapX(rawX + (int)Math.Round(oTb.Left - draggedTextRect.Left), oTb.Left, false);
                ConsiderSnapX(rawX + (int)Math.Round(oTb.Right - draggedTextRect.Right), oTb.Right, false);

                // Y axis candidates (only target y moves the horizontal line)
                ConsiderSnapY(rawY + (int)Math.Round(oCenterY - draggedCenterY), oCenterY, false);
                ConsiderSnapY(rawY + (int)Math.Round(oTb.Top - draggedTextRect.Top), oTb.Top, false);
                ConsiderSnapY(rawY + (int)Math.Round(oTb.Bottom - draggedTextRect.Bottom), oTb.Bottom, false);
            }

            // A NaN guide means no candidate qualified on that axis, so rawX keeps the pointer's
            // value. Centre guides are solid and thicker, peer guides dashed. IsHitTestVisible is
            // off so the lines never take the mouse.
            if (!double.IsNaN(guideX))
            {
                rawX = bestSnapX;
                WelcomeSnapOverlayCanvas.Children.Add(new Line
                {
                    X1 = guideX,
                    Y1 = 0,
                    X2 = guideX,
                    Y2 = ch,
                    Stroke = guideXIsCenter ? WelcomeCenterGuideBrush : WelcomeCrossGuideBrush,
                    StrokeThickness = guideXIsCenter ? 2.6 : 2.2,
                    StrokeDashArray = guideXIsCenter ? null : WelcomeGuideDash,
                    IsHitTestVisible = false
                });
            }

            if (!double.IsNaN(guideY))
            {
                rawY = bestSnapY;
                WelcomeSnapOverlayCanvas.Children.Add(new Line
                {
                    X1 = 0,
                    Y1 = guideY,
                    X2 = cw,
                    Y2 = guideY,
                    Stroke = guideYIsCenter ? WelcomeCenterGuideBrush : WelcomeCrossGuideBrush,
                    StrokeThickness = guideYIsCenter ? 2.6 : 2.2,
                    StrokeDashArray = guideYIsCenter ? null : WelcomeGuideDash,
                    IsHitTestVisible = false
                });
            }
        }

        /// <summary>
        /// Records which way the grabbed corner points from the centre: (−1,−1) for top-left
        /// through (1,1) for bottom-right, with any unknown tag treated as bottom-right. It caches
        /// the box size and centre that later scale computations measure against.
        /// </summary>
        private void SetWelcomeCornerDirection(string cornerTag, FrameworkElement? target)
        {
            (_welcomeResizeDirX, _welcomeResizeDirY) = cornerTag switch
            {
                "TopLeft" => (-1, -1),
                "TopRight" => (1, -1),
                "BottomLeft" => (-1, 1),
                _ => (1, 1)
            };

            if (target != null && WelcomeGizmoCanvas != null)
            {
                // The cached size has a floor of 40x24 so tiny boxes still give usable diagonal
                // directions. Without a target, 200x60 is used and _gizmoCenterPoint keeps its
                // previous value.
                var bx = GetWelcomeElementTightBoundsOnCanvas(target, WelcomeGizmoCanvas);
                _welcomeResizeBoxW = Math.Max(40.0, bx.Width);
                _welcomeResizeBoxH = Math.Max(24.0, bx.Height);
                _gizmoCenterPoint = new Point(bx.X + bx.Width / 2.0, bx.Y + bx.Height / 2.0);
            }
            else
            {
                _welcomeResizeBoxW = 200;
                _welcomeResizeBoxH = 60;
            }

            // Only Lock and Album carry a rotation from the selected event; every other element
            // resizes as unrotated.
            _welcomeResizeAngleDeg = _selectedWelcomeGizmoTag switch
            {
                "Lock" => SelectedEvent?.AdminLockRotation ?? 0,
                "Album" => SelectedEvent?.WelcomeRecentAlbumRotation ?? 0,
                _ => 0
            };
        }

        /// <summary>
        /// Returns the scale factor for a corner drag. The mouse delta is projected onto the unit
        /// vector from the box centre to the grabbed corner, and scale = (diag + projection) /
        /// diag. For example, a 200x60 box gives diag ≈ 104.4; dragging the bottom-right corner by
        /// (50, 15) projects to ≈ 52.2, so the scale is 1.5.
        /// </summary>
        private double ComputeWelcomeDiagonalScale(Point curPos)
        {
            // Precision mode quarters the mouse movement, so the same drag changes size four times
            // more slowly.
            double precisionScale = _welcomePrecisionMode ? 0.25 : 1.0;
            double mouseMoveX = (curPos.X - _dragStartMousePos.X) * precisionScale;
            double mouseMoveY = (curPos.Y - _dragStartMousePos.Y) * precisionScale;

            if (Math.Abs(_welcomeResizeAngleDeg) > 0.01)
            {
                // Rotating the delta by the negative element angle expresses it along the
                // element's own axes, so dragging outward along a rotated corner still enlarges
                // the box. Angles within 0.01° are treated as zero.
                double rad = -_welcomeResizeAngleDeg * Math.PI / 180.0;
                double cos = Math.Cos(rad);
                double sin = Math.Sin(rad);
                double newX = mouseMoveX * cos - mouseMoveY * sin;
                double newY = mouseMoveX * sin + mouseMoveY * cos;
                mouseMoveX = newX;
                mouseMoveY = newY;
            }

            double hw = Math.Max(20.0, _welcomeResizeBoxW / 2.0);
            double hh = Math.Max(14.0, _welcomeResizeBoxH / 2.0);
            double diag = Math.Sqrt(hw * hw + hh * hh);

            double outX = _welcomeResizeDirX * hw / diag;
            double outY = _welcomeResizeDirY * hh / diag;
            double projection = mouseMoveX * outX + mouseMoveY * outY;
            // The result is clamped to 0.15–8, so dragging past the centre shrinks to a floor and
            // cannot flip the element.
            return Math.Clamp((diag + projection) / diag, 0.15, 8.0);
        }

        /// <summary>
        /// The move circle's background and its icon's fill swap the two brushes, inverting the
        /// handle's colours while it is active.
        /// </summary>
        private void SetWelcomeMoveHandleActive(bool active)
        {
            if (WelcomeGizmoMoveCircle != null)
                WelcomeGizmoMoveCircle.Background = active ? WelcomeActiveBgBrush : WelcomeActiveFgBrush;
            if (WelcomeGizmoMoveIcon != null)
                WelcomeGizmoMoveIcon.Fill = active ? WelcomeActiveFgBrush : WelcomeActiveBgBrush;
        }

        /// <summary>
        /// Measuring against infinite space gives the pill's natural size before it is placed; the
        /// size is floored at 120x42. Placement reads _welcomeHandlesFlippedAbove, so
        /// PositionWelcomeHandlesHost should run first.
        /// </summary>
        private void ShowWelcomeGizmoHudForBox(string text, bool autoHide = false)
        {
            if (WelcomeGizmoHudPill == null || TxtWelcomeGizmoHud == null || WelcomeGizmoBox == null || WelcomeGizmoCanvas == null) return;

            TxtWelcomeGizmoHud.Text = text;
            WelcomeGizmoHudPill.Visibility = Visibility.Visible;
            WelcomeGizmoHudPill.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));

            double width = Math.Max(120.0, WelcomeGizmoHudPill.DesiredSize.Width);
            double height = Math.Max(42.0, WelcomeGizmoHudPill.DesiredSize.Height);

            double canvasW = WelcomeGizmoCanvas.Width > 0 ? WelcomeGizmoCanvas.Width : 1920;
            double canvasH = WelcomeGizmoCanvas.Height > 0 ? WelcomeGizmoCanvas.Height : 1080;
            double boxLeft = Canvas.GetLeft(WelcomeGizmoBox);
            double boxTop = Canvas.GetTop(WelcomeGizmoBox);
            double boxW = WelcomeGizmoBox.Width;
            double boxH = WelcomeGizmoBox.Height;
            if (double.IsNaN(boxLeft)) boxLeft = 0;
            if (double.IsNaN(boxTop)) boxTop = 0;

            // Prefer above the box or the handle group; fall back below.
            double aboveTop = _welcomeHandlesFlippedAbove
                ? boxTop - 178
                : boxTop - height - 22;
            double desiredTop = aboveTop;
            if (desiredTop < 14)
            {
                double belowTop = _welcomeHandlesFlippedAbove
                    ? boxTop + boxH + 22
                    : boxTop + boxH + 126;
                desiredTop = belowTop;
            }
            // Math.Clamp throws when min exceeds max, so the Max(14, …) keeps the upper bound
            // valid on a canvas too small for the pill.
            desiredTop = Math.Clamp(desiredTop, 14, Math.Max(14, canvasH - height - 14));

            double desiredLeft = boxLeft + (boxW - width) / 2.0;
            desiredLeft = Math.Clamp(desiredLeft, 14, Math.Max(14, canvasW - width - 14));

            Canvas.SetLeft(WelcomeGizmoHudPill, desiredLeft);
            Canvas.SetTop(WelcomeGizmoHudPill, desiredTop);

            if (autoHide)
            {
                // The timer is created once and reused. Stop then Start restarts the 1.1 s
                // countdown on every call, and the tick hides the pill only if no drag is in
                // progress.
                if (_welcomeHudAutoHideTimer == null)
                {
                    _welcomeHudAutoHideTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1100) };
                    _welcomeHudAutoHideTimer.Tick += (_, _) =>
                    {
                        _welcomeHudAutoHideTimer.Stop();
                        if (_gizmoDragMode == GizmoDragMode.None)
                            HideWelcomeGizmoHud();
                    };
                }
                _welcomeHudAutoHideTimer.Stop();
                _welcomeHudAutoHideTimer.Start();
            }
            else
            {
                // A non-auto-hide call cancels any pending hide, so a pill shown during a drag
                // stays up.
                _welcomeHudAutoHideTimer?.Stop();
            }
        }

        private void HideWelcomeGizmoHud()
        {
            _welcomeHudAutoHideTimer?.Stop();
            if (WelcomeGizmoHudPill != null)
                WelcomeGizmoHudPill.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Places the rotate and move handle groups below the box, or above it when they would run
        /// off the bottom, and sizes the four corner handles. Boxes narrower than 120 or shorter
        /// than 84 get the compact sizes.
        /// </summary>
        private void PositionWelcomeHandlesHost(double boxLeft, double boxTop, double boxW, double boxH, double canvasW, double canvasH, bool canRotate)
        {
            if (WelcomeGizmoRotateGroup != null)
            {
                WelcomeGizmoRotateGroup.Visibility = canRotate ? Visibility.Visible : Visibility.Collapsed;
            }

            bool compact = boxW < 120 || boxH < 84;
            double groupW = compact ? 64.0 : 92.0;

            if (WelcomeGizmoHandlesHost != null)
            {
                double circleSize = compact ? 52.0 : 74.0;
                double circleStroke = compact ? 3.2 : 3.8;
                double handleGap = compact ? 10.0 : 16.0;

                // With rotation the two groups sit side by side with a gap between them. The pair
                // is centred on the box and clamped 16 px inside the canvas.
                double pairW = canRotate ? groupW * 2 + handleGap : groupW;
                double groupLeftMagnet = boxLeft + (boxW - pairW) / 2.0;
                double groupLeft = Math.Clamp(groupLeftMagnet, 16, Math.Max(16, canvasW - pairW - 16));
                // Stems are drawn only when the pair is not compact and sits centred: within 8 px
                // of the centred position and no wider than the box. With rotation hidden, the
                // pair always counts as centred.
                bool unclampedX = !canRotate || (boxW >= pairW && Math.Abs(groupLeft - groupLeftMagnet) <= 8);

                bool showStems = !compact && unclampedX;
                double stemH = showStems ? 112.0 : groupW + 14.0;
                // The handles flip above only when they would overflow the bottom and there is
                // room above. For example, on a 1080 canvas a box at top 900 and height 100 with
                // stemH 112 needs 1124, so the handles move above to top 788.
                _welcomeHandlesFlippedAbove = (boxTop + boxH + stemH + 12 > canvasH)
                    && boxTop >= stemH + 12;

                // The rotate group takes the gap as its spacing only when rotation is shown; the
                // move group never gets one.
                LayoutWelcomeHandleGroup(
                    WelcomeGizmoRotateGroup,
                    WelcomeGizmoRotateStem,
                    WelcomeGizmoRotateKnob,
                    WelcomeGizmoRotateCircle,
                    canRotate ? handleGap : 0,
                    circleSize,
                    circleStroke,
                    showStems,
                    groupW,
                    stemH);

                LayoutWelcomeHandleGroup(
                    WelcomeGizmoMoveGroup,
                    WelcomeGizmoMoveStem,
                    WelcomeGizmoMoveKnob,
                    WelcomeGizmoMoveCircle,
                    0,
                    circleSize,
                    circleStroke,
                    showStems,
                    groupW,
                    stemH);

                double hostTop = _welcomeHandlesFlippedAbove
                    ? boxTop - stemH
                    : boxTop + boxH;
                hostTop = Math.Clamp(hostTop, 8, Math.Max(8, canvasH - stemH - 8));

                Canvas.SetLeft(WelcomeGizmoHandlesHost, groupLeft);
                Canvas.SetTop(WelcomeGizmoHandlesHost, hostTop);
                WelcomeGizmoHandlesHost.Visibility = Visibility.Visible;
            }

            // Corner handles are hidden in hand mode. Their hit area is larger than the visible
            // dot and is offset by half its size, so it centres on the box corner.
            var cornerVis = _welcomeHandMode ? Visibility.Collapsed : Visibility.Visible;
            double hitSize = compact ? 34.0 : 84.0;
            double dotSize = compact ? 20.0 : 44.0;
            double dotStroke = compact ? 3.5 : 5.8;
            double outerOffset = -hitSize / 2.0;

            LayoutWelcomeCorner(WelcomeCornerTL, WelcomeCornerDotTL, true, true, cornerVis, hitSize, dotSize, dotStroke, outerOffset);
            LayoutWelcomeCorner(WelcomeCornerTR, WelcomeCornerDotTR, false, true, cornerVis, hitSize, dotSize, dotStroke, outerOffset);
            LayoutWelcomeCorner(WelcomeCornerBL, WelcomeCornerDotBL, true, false, cornerVis, hitSize, dotSize, dotStroke, outerOffset);
            LayoutWelcomeCorner(WelcomeCornerBR, WelcomeCornerDotBR, false, false, cornerVis, hitSize, dotSize, dotStroke, outerOffset);
        }

        // ===== WELCOME CUSTOMIZATION UI STATE =====
        private int _selectedWelcomeSettingsTab = 0;

        /// <summary>
        /// Values are clamped to 0–2. Because the per-tab flags and visibilities are computed from
        /// this field, each one is notified on change; otherwise bound tab buttons and panels would
        /// not update.
        /// </summary>
        public int SelectedWelcomeSettingsTab
        {
            get => _selectedWelcomeSettingsTab;
            set
            {
                int clamped = Math.Clamp(value, 0, 2);
                if (_selectedWelcomeSettingsTab != clamped)
                {
                    _selectedWelcomeSettingsTab = clamped;
                    OnPropertyChanged(nameof(SelectedWelcomeSettingsTab));
                    OnPropertyChanged(nameof(IsWelcomeTab0Selected));
                    OnPropertyChanged(nameof(IsWelcomeTab1Selected));
                    OnPropertyChanged(nameof(IsWelcomeTab2Selected));
                    OnPropertyChanged(nameof(WelcomeTab0Visibility));
                    OnPropertyChanged(nameof(WelcomeTab1Visibility));
                    OnPropertyChanged(nameof(WelcomeTab2Visibility));
                }
            }
        }

        public bool IsWelcomeTab0Selected => _selectedWelcomeSettingsTab == 0;
        public bool IsWelcomeTab1Selected => _selectedWelcomeSettingsTab == 1;
        public bool IsWelcomeTab2Selected => _selectedWelcomeSettingsTab == 2;

        public Visibility WelcomeTab0Visibility => _selectedWelcomeSettingsTab == 0 ? Visibility.Visible : Visibility.Collapsed;
        public Visibility WelcomeTab1Visibility => _selectedWelcomeSettingsTab == 1 ? Visibility.Visible : Visibility.Collapsed;
        public Visibility WelcomeTab2Visibility => _selectedWelcomeSettingsTab == 2 ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// The tab index comes from the sender's Tag string. Non-numeric tags are ignored, and
        /// out-of-range numbers are clamped by the setter.
        /// </summary>
        private void SelectWelcomeSettingsTab_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.Tag is string tagStr && int.TryParse(tagStr, out int tab))
            {
                SelectedWelcomeSettingsTab = tab;
            }
        }

        /// <summary>
        /// Keys compare without regard to case. Modern also counts as selected when no theme key is
        /// set, making it the default highlight.
        /// </summary>
        public bool IsQuickThemeWeddingSelected => string.Equals(SelectedEvent?.WelcomeThemeKey, "gn-wedding-soft", StringComparison.OrdinalIgnoreCase);
        public bool IsQuickThemeBirthdaySelected => string.Equals(SelectedEvent?.WelcomeThemeKey, "gn-birthday-pop", StringComparison.OrdinalIgnoreCase);
        public bool IsQuickThemeCorporateSelected => string.Equals(SelectedEvent?.WelcomeThemeKey, "gn-formal-clean", StringComparison.OrdinalIgnoreCase);
        public bool IsQuickThemeModernSelected => string.IsNullOrWhiteSpace(SelectedEvent?.WelcomeThemeKey) || string.Equals(SelectedEvent?.WelcomeThemeKey, "gn-modern-dark", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// These flags are computed from WelcomeThemeKey and raise no change notice themselves, so
        /// call this after changing the key.
        /// </summary>
        public void NotifyWelcomeQuickThemeStates()
        {
            OnPropertyChanged(nameof(IsQuickThemeWeddingSelected));
            OnPropertyChanged(nameof(IsQuickThemeBirthdaySelected));
            OnPropertyChanged(nameof(IsQuickThemeCorporateSelected));
            OnPropertyChanged(nameof(IsQuickThemeModernSelected));
        }
        /// <summary>
        /// Applies the theme whose key is in the sender's Tag. A locally saved preset for that key
        /// is preferred; otherwise factory defaults for the theme are written into the selected
        /// event. An unknown key or a missing event does nothing.
        /// </summary>
        private void ApplyWelcomeQuickTheme_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedEvent == null || !(sender is FrameworkElement fe) || !(fe.Tag is string themeKey)) return;

            var theme = BoothThemeCatalog.LoadAll().FirstOrDefault(t => string.Equals(t.Key, themeKey, StringComparison.OrdinalIgnoreCase));
            if (theme == null) return;

            // The undo snapshot is taken before any field changes, so a single undo restores the
            // whole pre-theme state.
            PushWelcomeUndoSnapshot("Áp dụng mẫu " + theme.Name);
            // Preset auto-save is suppressed while many fields change at once. The finally block
            // clears the flag even if applying or saving throws.
            _suppressWelcomePresetAutoSave = true;
            bool appliedCloudPreset = false;
            try
            {
            var presetPayload = AccountUiPresetSyncService.TryLoadLocalWelcomePreset(theme.Key);
            if (presetPayload != null)
            {
                    presetPayload.ApplyToEvent(SelectedEvent);
                    appliedCloudPreset = true;
            }
            else
            {
                    ApplyWelcomeFactoryDefaultForTheme(SelectedEvent, theme.Key);
                }

                RefreshAllWelcomeEditorBindings();
                SaveEvents();
                // The gizmo is updated immediately and again after layout, since new fonts and
                // sizes only reach the element's actual bounds once layout has run.
                UpdateWelcomeGizmo();
                QueueWelcomeGizmoPostLayoutRefresh();
            }
            finally
            {
                _suppressWelcomePresetAutoSave = false;
            }

            // The badge and status messages differ depending on whether the saved preset or the
            // factory defaults were applied, and the cloud-state notification refreshes the badge.
            _welcomeCloudSyncBadgeText = appliedCloudPreset
                ? "Đang dùng mẫu \"" + theme.Name + "\" (từ Cloud) · Bấm Lưu Cloud khi cần lưu"
                : "Đang dùng mẫu \"" + theme.Name + "\" (mặc định) · Bấm Lưu Cloud để sao lưu";
            NotifyAccountUiPresetCloudStates();
            StatusText = appliedCloudPreset
                ? $"Đã áp dụng mẫu đã lưu trên Cloud: {theme.Name}."
                : $"Đã áp dụng mẫu nhanh: {theme.Name} ({theme.Category}).";
        }
    }
}
