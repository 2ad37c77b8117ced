/*
 * Crops one image file inside a modal dialog. The chosen frame is kept as a rectangle of fractions
 * of the image's pixel size (_cropX, _cropY, _cropW, _cropH), and every path reads and writes it.
 * LoadImage decodes the source once the window is loaded, UpdateStageLayout fits the canvas to the
 * host, and RenderCropVisuals redraws the border, mask, knobs and size label from the rectangle.
 * Mouse and touch handlers share BeginDrag and UpdateDrag, with _activeHandle and _activeTouchId
 * letting only one pointer drag at a time. Apply_Click converts the rectangle to source pixels,
 * and CropImageToPngFile writes the PNG whose path and size the public properties expose.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace LandaLor.Views
{
    public partial class ImageCropDialog : Window
    {
        /// <summary>
        /// Must be an absolute path, because both LoadImage and CropImageToPngFile build a
        /// UriKind.Absolute Uri from it.
        /// </summary>
        private readonly string _sourcePath;
        /// <summary>
        /// Created on demand by CropImageToPngFile, so it need not exist beforehand.
        /// </summary>
        private readonly string _outputDir;
        /// <summary>
        /// Stays null until LoadImage succeeds; layout, rendering, dragging, presets and Apply all
        /// return early while it is null.
        /// </summary>
        private BitmapSource? _sourceBitmap;

        /// <summary>
        /// Size of the fitted image on the canvas, used to convert between normalized crop values
        /// and canvas points; while it stays 0 before the first layout, RenderCropVisuals and
        /// UpdateDrag skip.
        /// </summary>
        private double _displayW;
        private double _displayH;

        // Rect normalized 0–1
        private double _cropX;
        private double _cropY;
        /// <summary>
        /// Starts as the whole image; resizing keeps each side at least 0.06 and the rectangle
        /// inside 0..1.
        /// </summary>
        private double _cropW = 1;
        private double _cropH = 1;

        /// <summary>
        /// Width/height ratio measured in source pixels (e.g. 4/3), or null for free cropping; the
        /// circle preset locks 1.0, so the ellipse is a true circle in pixels.
        /// </summary>
        private double? _lockedAspectRatio;
        /// <summary>
        /// When set, both the mask cutout and the saved PNG are elliptical instead of rectangular.
        /// </summary>
        private bool _circularMask;

        /// <summary>
        /// None means no drag is in progress, and mouse moves then only update the cursor.
        /// </summary>
        private DragHandle _activeHandle = DragHandle.None;
        /// <summary>
        /// Id of the finger that owns the drag; while it is set, mouse input is ignored and other
        /// fingers cannot start a drag.
        /// </summary>
        private int? _activeTouchId;

        /// <summary>
        /// Snapshot taken at drag start; UpdateDrag recomputes every move from these values plus
        /// the total pointer offset rather than adding to the previous result.
        /// </summary>
        private Point _dragStartPt;
        private double _startX, _startY, _startW, _startH;

        /// <summary>
        /// Set only by a successful Apply; they stay null or 0 when the dialog is cancelled or
        /// closed any other way.
        /// </summary>
        public string? CroppedImagePath { get; private set; }
        public int CroppedPixelWidth { get; private set; }
        public int CroppedPixelHeight { get; private set; }

        /// <summary>
        /// Corner values move two edges, side values move one edge, and Move translates the whole
        /// frame without resizing it.
        /// </summary>
        private enum DragHandle
        {
            None, Move, TL, TR, BL, BR, Left, Right, Top, Bottom
        }

        public ImageCropDialog(string sourcePath, string outputDir)
        {
            InitializeComponent();
            _sourcePath = sourcePath;
            _outputDir = outputDir;
            // Loading waits for Loaded so StageHost usually has a size by the time
            // UpdateStageLayout first runs; if it does not, the later SizeChanged does the layout.
            Loaded += (_, _) => LoadImage();
        }

        private void LoadImage()
        {
            try
            {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.UriSource = new Uri(_sourcePath, UriKind.Absolute);
                // OnLoad reads the whole file during EndInit, so decode errors surface inside this
                // try; Freeze makes the bitmap immutable.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.EndInit();
                bmp.Freeze();
                _sourceBitmap = bmp;
                ImgSource.Source = bmp;
                UpdateStageLayout();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, $"Không thể mở ảnh để cắt: {ex.Message}", "Lỗi ảnh", MessageBoxButton.OK, MessageBoxImage.Error);
                // A load failure closes with a false result, which callers see exactly as they see
                // a cancel.
                DialogResult = false;
                Close();
            }
        }

        private void StageHost_SizeChanged(object sender, SizeChangedEventArgs e) => UpdateStageLayout();

        private void UpdateStageLayout()
        {
            // Skips until an image exists and the host exceeds 20 units in both directions, which
            // avoids a degenerate scale during early layout.
            if (_sourceBitmap == null || StageHost.ActualWidth <= 20 || StageHost.ActualHeight <= 20) return;

            double natW = _sourceBitmap.PixelWidth;
            double natH = _sourceBitmap.PixelHeight;
            // Uniform fit: a 4000×3000 image in a 900×600 host gives scale min(0.225, 0.2) = 0.2,
            // so the canvas becomes 800×600.
            double scale = Math.Min(StageHost.ActualWidth / natW, StageHost.ActualHeight / natH);

            // Floored to whole units and never below 40; because the crop is normalized, a window
            // resize rescales the frame without changing which pixels it covers.
            _displayW = Math.Max(40, Math.Floor(natW * scale));
            _displayH = Math.Max(40, Math.Floor(natH * scale));

            CropCanvas.Width = _displayW;
            CropCanvas.Height = _displayH;
            ImgSource.Width = _displayW;
            ImgSource.Height = _displayH;

            RenderCropVisuals();
        }

        private void RenderCropVisuals()
        {
            if (_sourceBitmap == null || _displayW <= 1 || _displayH <= 1) return;

            double cx = _cropX * _displayW;
            double cy = _cropY * _displayH;
            double cw = _cropW * _displayW;
            double ch = _cropH * _displayH;

            Canvas.SetLeft(CropRectBorder, cx);
            Canvas.SetTop(CropRectBorder, cy);
            // The border and guide are at least 8 units and the cutout at least 2, so they stay
            // visible and valid when the scaled frame is tiny.
            CropRectBorder.Width = Math.Max(8, cw);
            CropRectBorder.Height = Math.Max(8, ch);

            CircleGuide.Visibility = _circularMask ? Visibility.Visible : Visibility.Collapsed;
            if (_circularMask)
            {
                Canvas.SetLeft(CircleGuide, cx);
                Canvas.SetTop(CircleGuide, cy);
                CircleGuide.Width = Math.Max(8, cw);
                CircleGuide.Height = Math.Max(8, ch);
            }

            var fullRect = new RectangleGeometry(new Rect(0, 0, _displayW, _displayH));
            Geometry cutout = _circularMask
                ? new EllipseGeometry(new Rect(cx, cy, Math.Max(2, cw), Math.Max(2, ch)))
                : new RectangleGeometry(new Rect(cx, cy, Math.Max(2, cw), Math.Max(2, ch)));
            // The dark mask is the whole canvas minus the frame (an ellipse in circle mode), which
            // leaves the chosen area uncovered.
            MaskPath.Data = new CombinedGeometry(GeometryCombineMode.Exclude, fullRect, cutout);

            // PlaceKnob subtracts half the knob's size, so each knob is centred on its corner.
            PlaceKnob(KnobTL, cx, cy);
            PlaceKnob(KnobTR, cx + cw, cy);
            PlaceKnob(KnobBL, cx, cy + ch);
            PlaceKnob(KnobBR, cx + cw, cy + ch);

            // The label reports the output size in source pixels; e.g. _cropW 0.5 on a
            // 3000-pixel-wide image shows 1500.
            int outW = Math.Max(1, (int)Math.Round(_cropW * _sourceBitmap.PixelWidth));
            int outH = Math.Max(1, (int)Math.Round(_cropH * _sourceBitmap.PixelHeight));
            TxtCropSize.Text = _circularMask ? $"{outW} × {outH} px (Hình tròn PNG)" : $"{outW} × {outH} px";
        }

        private static void PlaceKnob(System.Windows.FrameworkElement knob, double cx, double cy)
        {
            Canvas.SetLeft(knob, cx - knob.Width / 2);
            Canvas.SetTop(knob, cy - knob.Height / 2);
        }

        /// <summary>
        /// Tests in priority order: corners within 24 units, then sides within 16 units, then the
        /// interior for Move. Corners are tested first, so they win where a corner zone and an edge
        /// zone overlap. Corner zones also reach outside the frame, so a press just beyond a corner
        /// still grabs it.
        /// </summary>
        private DragHandle HitTestHandle(Point pt)
        {
            double cx = _cropX * _displayW;
            double cy = _cropY * _displayH;
            double cw = _cropW * _displayW;
            double ch = _cropH * _displayH;

            double hs = 24;
            var rTL = new Point(cx, cy);
            var rTR = new Point(cx + cw, cy);
            var rBL = new Point(cx, cy + ch);
            var rBR = new Point(cx + cw, cy + ch);

            if ((pt - rTL).Length <= hs) return DragHandle.TL;
            if ((pt - rTR).Length <= hs) return DragHandle.TR;
            if ((pt - rBL).Length <= hs) return DragHandle.BL;
            if ((pt - rBR).Length <= hs) return DragHandle.BR;

            double edgeSlop = 16;
            double left = cx, right = cx + cw, top = cy, bottom = cy + ch;

            // A side hit also needs the point inside the frame's vertical span, so a point level
            // with the side but above or below the frame is not an edge hit.
            if (pt.Y >= top && pt.Y <= bottom)
            {
                if (Math.Abs(pt.X - left) <= edgeSlop) return DragHandle.Left;
                if (Math.Abs(pt.X - right) <= edgeSlop) return DragHandle.Right;
            }
            if (pt.X >= left && pt.X <= right)
            {
                if (Math.Abs(pt.Y - top) <= edgeSlop) return DragHandle.Top;
                if (Math.Abs(pt.Y - bottom) <= edgeSlop) return DragHandle.Bottom;
            }

            if (pt.X >= left && pt.X <= right && pt.Y >= top && pt.Y <= bottom) return DragHandle.Move;
            return DragHandle.None;
        }

        /// <summary>
        /// Stores the start snapshot only when something was hit; a None result makes the callers
        /// neither capture the pointer nor mark the event handled.
        /// </summary>
        private void BeginDrag(Point pt)
        {
            _activeHandle = HitTestHandle(pt);
            if (_activeHandle == DragHandle.None) return;

            _dragStartPt = pt;
            _startX = _cropX;
            _startY = _cropY;
            _startW = _cropW;
            _startH = _cropH;
        }

        private void UpdateDrag(Point pt)
        {
            if (_activeHandle == DragHandle.None || _sourceBitmap == null || _displayW <= 1 || _displayH <= 1) return;

            // Total offset since drag start in normalized units; e.g. 80 units to the right on an
            // 800-wide canvas gives dNx 0.1.
            double dNx = (pt.X - _dragStartPt.X) / _displayW;
            double dNy = (pt.Y - _dragStartPt.Y) / _displayH;

            if (_activeHandle == DragHandle.Move)
            {
                // Clamping uses the start size, so the frame slides up to the image border without
                // shrinking.
                _cropX = Math.Clamp(_startX + dNx, 0, 1 - _startW);
                _cropY = Math.Clamp(_startY + dNy, 0, 1 - _startH);
                RenderCropVisuals();
                return;
            }

            double nx1 = _startX;
            double ny1 = _startY;
            double nx2 = _startX + _startW;
            double ny2 = _startY + _startH;

            bool moveL = _activeHandle is DragHandle.TL or DragHandle.BL or DragHandle.Left;
            bool moveR = _activeHandle is DragHandle.TR or DragHandle.BR or DragHandle.Right;
            bool moveT = _activeHandle is DragHandle.TL or DragHandle.TR or DragHandle.Top;
            bool moveB = _activeHandle is DragHandle.BL or DragHandle.BR or DragHandle.Bottom;

            // No handle sets both moveL and moveR, or both moveT and moveB, so each clamp measures
            // against the opposite edge left where it was, at least 0.06 away.
            if (moveL) nx1 = Math.Clamp(nx1 + dNx, 0, nx2 - 0.06);
            if (moveR) nx2 = Math.Clamp(nx2 + dNx, nx1 + 0.06, 1);
            if (moveT) ny1 = Math.Clamp(ny1 + dNy, 0, ny2 - 0.06);
            if (moveB) ny2 = Math.Clamp(ny2 + dNy, ny1 + 0.06, 1);

            if (_lockedAspectRatio.HasValue)
            {
                double natureW = _sourceBitmap.PixelWidth;
                double natureH = _sourceBitmap.PixelHeight;
                // Turns the pixel ratio into normalized units, where normalized width / height
                // must equal ratio × natH / natW. For 16:9 on a 4000×3000 image this is 1.778 ×
                // 0.75 = 1.333, so a normalized width of 0.6 needs a height of 0.45.
                double normRatioFactor = _lockedAspectRatio.Value * (natureH / natureW);

                double nw = nx2 - nx1;
                double nh = ny2 - ny1;

                // When a horizontal edge moves, height follows width. It grows upward for top
                // corners and downward otherwise, including plain Left/Right drags.
                if (moveL || moveR)
                {
                    nh = nw / normRatioFactor;
                    if (moveT) ny1 = ny2 - nh;
                    else ny2 = ny1 + nh;

                    // If the derived height crosses 0 or 1, it is pinned at that bound and the
                    // width is recomputed from it, which pulls back the dragged horizontal edge.
                    if (ny1 < 0) { ny1 = 0; nh = ny2 - ny1; nw = nh * normRatioFactor; if (moveL) nx1 = nx2 - nw; else nx2 = nx1 + nw; }
                    if (ny2 > 1) { ny2 = 1; nh = ny2 - ny1; nw = nh * normRatioFactor; if (moveL) nx1 = nx2 - nw; else nx2 = nx1 + nw; }
                }
                else
                {
                    // For Top/Bottom drags, width follows height and is re-centred on the old
                    // midpoint. If that spills past a side, it is pushed inward, and the height is
                    // recomputed from the width that fits.
                    nw = nh * normRatioFactor;
                    double mid = (nx1 + nx2) / 2;
                    nx1 = mid - nw / 2;
                    nx2 = mid + nw / 2;
                    if (nx1 < 0) { nx1 = 0; nx2 = Math.Min(1, nw); }
                    if (nx2 > 1) { nx2 = 1; nx1 = Math.Max(0, 1 - nw); }
                    nh = (nx2 - nx1) / normRatioFactor;
                    if (moveT) ny1 = ny2 - nh; else ny2 = ny1 + nh;
                }
            }

            // Final clamps apply to every resize, locked or free, and keep the rectangle inside
            // the image with each side at least 0.06.
            _cropX = Math.Clamp(nx1, 0, 0.94);
            _cropY = Math.Clamp(ny1, 0, 0.94);
            _cropW = Math.Clamp(nx2 - _cropX, 0.06, 1 - _cropX);
            _cropH = Math.Clamp(ny2 - _cropY, 0.06, 1 - _cropY);

            RenderCropVisuals();
        }

        // Mouse support
        private void CropCanvas_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Mouse events promoted from stylus or touch, and any mouse input during a touch drag,
            // are ignored, so touch is handled only by the touch handlers.
            if (e.StylusDevice != null || _activeTouchId != null) return;
            BeginDrag(e.GetPosition(CropCanvas));
            if (_activeHandle != DragHandle.None)
            {
                // Capture keeps moves coming to the canvas when the pointer leaves it mid-drag.
                CropCanvas.CaptureMouse();
                e.Handled = true;
            }
        }

        private void CropCanvas_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.StylusDevice != null || _activeTouchId != null) return;

            Point pt = e.GetPosition(CropCanvas);
            // With no drag in progress, a move only picks a cursor that matches what a press at
            // this point would grab.
            if (_activeHandle == DragHandle.None)
            {
                var h = HitTestHandle(pt);
                CropCanvas.Cursor = h switch
                {
                    DragHandle.TL or DragHandle.BR => System.Windows.Input.Cursors.SizeNWSE,
                    DragHandle.TR or DragHandle.BL => System.Windows.Input.Cursors.SizeNESW,
                    DragHandle.Left or DragHandle.Right => System.Windows.Input.Cursors.SizeWE,
                    DragHandle.Top or DragHandle.Bottom => System.Windows.Input.Cursors.SizeNS,
                    DragHandle.Move => System.Windows.Input.Cursors.SizeAll,
                    _ => System.Windows.Input.Cursors.Arrow,
                };
                return;
            }

            // Ends the drag if the button was released without a MouseUp reaching the canvas.
            if (e.LeftButton != MouseButtonState.Pressed) { _activeHandle = DragHandle.None; CropCanvas.ReleaseMouseCapture(); return; }
            UpdateDrag(pt);
            e.Handled = true;
        }

        private void CropCanvas_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (_activeHandle != DragHandle.None) { _activeHandle = DragHandle.None; CropCanvas.ReleaseMouseCapture(); e.Handled = true; }
        }

        /// <summary>
        /// Any loss of capture ends the drag, so later moves do not keep resizing.
        /// </summary>
        private void CropCanvas_LostMouseCapture(object sender, MouseEventArgs e) => _activeHandle = DragHandle.None;

        // Touch support
        private void CropCanvas_PreviewTouchDown(object sender, TouchEventArgs e)
        {
            // Only the first finger may drag; further fingers are ignored until it lifts.
            if (_activeTouchId != null) return;
            Point pt = e.GetTouchPoint(CropCanvas).Position;
            BeginDrag(pt);
            if (_activeHandle != DragHandle.None)
            {
                _activeTouchId = e.TouchDevice.Id;
                // A capture failure is ignored, and the drag still follows this finger by its id.
                try { CropCanvas.CaptureTouch(e.TouchDevice); } catch { }
                e.Handled = true;
            }
        }

        private void CropCanvas_PreviewTouchMove(object sender, TouchEventArgs e)
        {
            // Moves from fingers other than the owner are ignored.
            if (_activeTouchId != e.TouchDevice.Id) return;
            UpdateDrag(e.GetTouchPoint(CropCanvas).Position);
            e.Handled = true;
        }

        private void CropCanvas_PreviewTouchUp(object sender, TouchEventArgs e)
        {
            if (_activeTouchId != e.TouchDevice.Id) return;
            _activeTouchId = null;
            _activeHandle = DragHandle.None;
            try { CropCanvas.ReleaseTouchCapture(e.TouchDevice); } catch { }
            e.Handled = true;
        }

        private void CropCanvas_LostTouchCapture(object sender, TouchEventArgs e)
        {
            // Only the owning finger's capture loss ends the drag.
            if (_activeTouchId == e.TouchDevice.Id) { _activeTouchId = null; _activeHandle = DragHandle.None; }
        }

        // Presets
        private void RatioPreset_Click(object sender, RoutedEventArgs e)
        {
            // Presets do nothing until the image has loaded.
            if (sender is not Button btn || _sourceBitmap == null) return;

            var buttons = new[] { BtnRatioFree, BtnRatio11, BtnRatio43, BtnRatio32, BtnRatio169, BtnRatioCircle };
            // Tag "Active" triggers the highlighted style from the XAML, and exactly one button
            // carries it.
            foreach (var b in buttons) b.Tag = b == btn ? "Active" : null;

            _circularMask = btn == BtnRatioCircle;

            _lockedAspectRatio = btn == BtnRatioFree ? (double?)null :
                (btn == BtnRatio11 || btn == BtnRatioCircle) ? 1.0 :
                (btn == BtnRatio43 ? 4.0 / 3.0 :
                (btn == BtnRatio32 ? 3.0 / 2.0 : 16.0 / 9.0));

            // The free preset keeps the current rectangle and only unlocks the ratio; every other
            // preset replaces the rectangle.
            if (_lockedAspectRatio.HasValue)
            {
                double natW = _sourceBitmap.PixelWidth;
                double natH = _sourceBitmap.PixelHeight;
                double r = _lockedAspectRatio.Value;
                double pw, ph;
                // Picks the largest centred frame of the ratio: full height if the image is at
                // least as wide as the ratio, otherwise full width. E.g. 3:2 on 4000×3000: 1.333 <
                // 1.5, so 4000×2666.7 pixels, normalized 1 × 0.889, centred at y 0.056.
                if (natW / natH >= r) { ph = natH; pw = natH * r; }
                else { pw = natW; ph = natW / r; }

                _cropW = Math.Clamp(pw / natW, 0.06, 1);
                _cropH = Math.Clamp(ph / natH, 0.06, 1);
                _cropX = (1 - _cropW) / 2;
                _cropY = (1 - _cropH) / 2;
            }

            RenderCropVisuals();
        }

        private void ResetCrop_Click(object sender, RoutedEventArgs e)
        {
            // Restores the whole image, free ratio and rectangular mode.
            _cropX = 0; _cropY = 0; _cropW = 1; _cropH = 1;
            _lockedAspectRatio = null;
            _circularMask = false;
            var buttons = new[] { BtnRatioFree, BtnRatio11, BtnRatio43, BtnRatio32, BtnRatio169, BtnRatioCircle };
            foreach (var b in buttons) b.Tag = b == BtnRatioFree ? "Active" : null;
            RenderCropVisuals();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }

        private void Apply_Click(object sender, RoutedEventArgs e)
        {
            if (_sourceBitmap == null) return;
            try
            {
                // Converts to source pixels, then clamps so the origin lies inside the image and
                // the size is at least 1 and fits the remaining pixels.
                int px = (int)Math.Round(_cropX * _sourceBitmap.PixelWidth);
                int py = (int)Math.Round(_cropY * _sourceBitmap.PixelHeight);
                int pw = (int)Math.Round(_cropW * _sourceBitmap.PixelWidth);
                int ph = (int)Math.Round(_cropH * _sourceBitmap.PixelHeight);

                px = Math.Clamp(px, 0, _sourceBitmap.PixelWidth - 1);
                py = Math.Clamp(py, 0, _sourceBitmap.PixelHeight - 1);
                pw = Math.Clamp(pw, 1, _sourceBitmap.PixelWidth - px);
                ph = Math.Clamp(ph, 1, _sourceBitmap.PixelHeight - py);

                // Re-reads the file from _sourcePath; the result properties are set only after the
                // PNG has been written.
                string outPath = CropImageToPngFile(_sourcePath, new Int32Rect(px, py, pw, ph), _circularMask, _outputDir);
                CroppedImagePath = outPath;
                CroppedPixelWidth = pw;
                CroppedPixelHeight = ph;
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                // On error the dialog stays open, so the user can retry or cancel.
                MessageBox.Show(this, $"Lỗi khi cắt ảnh: {ex.Message}", "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Works without a dialog instance. It decodes the file, clamps cropRect again against the
        /// actual pixel size, optionally clips to the inscribed ellipse, writes a uniquely named
        /// PNG into outputDir and returns its path.
        /// </summary>
        public static string CropImageToPngFile(string sourcePath, Int32Rect cropRect, bool circularMask, string outputDir)
        {
            Directory.CreateDirectory(outputDir);
            var bmp = new BitmapImage();
            bmp.BeginInit();
            bmp.UriSource = new Uri(sourcePath, UriKind.Absolute);
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            bmp.EndInit();
            bmp.Freeze();

            int sx = Math.Clamp(cropRect.X, 0, Math.Max(0, bmp.PixelWidth - 1));
            int sy = Math.Clamp(cropRect.Y, 0, Math.Max(0, bmp.PixelHeight - 1));
            int sw = Math.Clamp(cropRect.Width, 1, bmp.PixelWidth - sx);
            int sh = Math.Clamp(cropRect.Height, 1, bmp.PixelHeight - sy);

            var cropped = new CroppedBitmap(bmp, new Int32Rect(sx, sy, sw, sh));
            BitmapSource final = cropped;

            // Circle mode draws the crop through an elliptical clip into a Pbgra32 bitmap, so
            // pixels outside the ellipse stay transparent. At 96 DPI one unit equals one pixel, so
            // the drawn image fills sw×sh exactly.
            if (circularMask)
            {
                var visual = new DrawingVisual();
                using (DrawingContext dc = visual.RenderOpen())
                {
                    dc.PushClip(new EllipseGeometry(new Rect(0, 0, sw, sh)));
                    dc.DrawImage(cropped, new Rect(0, 0, sw, sh));
                    dc.Pop();
                }
                var rtb = new RenderTargetBitmap(sw, sh, 96, 96, PixelFormats.Pbgra32);
                rtb.Render(visual);
                final = rtb;
            }

            // A fresh Guid in N format gives each crop its own file name, so earlier output is
            // never overwritten.
            string path = Path.Combine(outputDir, $"sticker-crop-{Guid.NewGuid():N}.png");
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(final));
            using FileStream fs = File.Create(path);
            // The using declaration closes the stream when the method returns, after the save.
            enc.Save(fs);
            return path;
        }
    }
}
