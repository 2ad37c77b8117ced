/*
 * Drives the editor canvas for mouse and drop input and exports the design. Mouse panning scrolls
 * the center viewport, Ctrl+wheel zooms, and Alt+wheel rotates the selection. Selection keeps
 * `_selectedItem`, `_selectedVisual` and `_currentAdorner` in step, and `DeselectCurrent` always
 * runs before a new item is set. Export turns visible items into a `TemplateDefinition`: photo and
 * QR items become slots, and everything else is either reused as one source image or flattened
 * into a new PNG. Dropped PNG, JPG or ZIP files are imported through the same loading paths as the
 * rest of the editor. Programmatic UI writes are wrapped in `_isUpdatingUi` so change handlers can
 * tell them apart from user edits.
 */
using System; using System.Collections.Generic; using System.IO; using System.Linq; using System.Windows; using System.Windows.Controls; using System.Windows.Documents; using System.Windows.Input; using System.Windows.Media; using System.Windows.Media.Imaging; using LandaLor.Models; using LandaLor.Controls; using LandaLor.Services; using WMSize = System.Windows.Size;
namespace LandaLor.Views;
public partial class PhotoLayoutEditorView
{
    /// <summary>
    /// A pan starts on middle click, or on left click while pan mode or Space is held. Stylus
    /// input, touch drags and pinch zooms are skipped so the touch handlers keep ownership of the
    /// gesture. The start point and both scroll offsets are stored so that each move computes
    /// absolute offsets rather than adding up deltas.
    /// </summary>
    private void CenterViewport_PreviewMouseDown(object sender, MouseButtonEventArgs e) 
    {
        if (e.StylusDevice != null || _touchDragId != null || _isPinchZooming) return;
        if ((e.ChangedButton == MouseButton.Middle || (e.ChangedButton == MouseButton.Left && (_isPanMode || _isSpacePanHeld))) && CenterScrollViewer != null)
        {
            // Không chặn nếu đang click vào một nút
            var source = e.OriginalSource as DependencyObject;
            // A press on any `Button` in the ancestor chain passes through, so buttons inside the
            // viewport keep working while pan mode is on.
            if (source != null)
            {
                var fitBtn = FindAncestor<System.Windows.Controls.Button>(source);
                if (fitBtn != null) return;
            }

            _isPanningViewport = true;
            _panStartPoint = e.GetPosition(CenterViewport);
            _panStartHOffset = CenterScrollViewer.HorizontalOffset;
            _panStartVOffset = CenterScrollViewer.VerticalOffset;
            // Capture keeps move and up events arriving after the pointer leaves the viewport;
            // without it the pan flag could stay set.
            CenterViewport.CaptureMouse();
            UpdateViewportCursor(); // Bẻ cursor ngay khi nhấn
            // Marking the tunneling event handled keeps the same press from also reaching the
            // canvas items under the pointer.
            e.Handled = true;
        }
    }

    private void CenterViewport_PreviewMouseMove(object sender, MouseEventArgs e) 
    {
        if (e.StylusDevice != null || _touchDragId != null || _isPinchZooming) return;
        if (_isPanningViewport && CenterScrollViewer != null)
        {
            var currentPos = e.GetPosition(CenterViewport);
            // The new offset is the start offset minus the pointer delta. Dragging 50 px right
            // from offset 200 gives 150, so the content follows the pointer. Only the lower bound
            // of 0 is clamped here.
            var deltaX = currentPos.X - _panStartPoint.X;
            var deltaY = currentPos.Y - _panStartPoint.Y;
            CenterScrollViewer.ScrollToHorizontalOffset(Math.Max(0, _panStartHOffset - deltaX));
            CenterScrollViewer.ScrollToVerticalOffset(Math.Max(0, _panStartVOffset - deltaY));
            e.Handled = true;
        }
    }

    private void CenterViewport_PreviewMouseUp(object sender, MouseButtonEventArgs e) 
    {
        // A release of any button ends an active pan, not just the button that started it.
        if (_isPanningViewport)
        {
            _isPanningViewport = false;
            CenterViewport?.ReleaseMouseCapture();
            UpdateViewportCursor();
            e.Handled = true;
        }
    }

    /// <summary>
    /// The search checks `current` itself before climbing. `VisualTreeHelper.GetParent` throws for
    /// objects that are not visuals, such as text content elements, and the catch then stops the
    /// walk and returns null.
    /// </summary>
    private static T? FindAncestor<T>(DependencyObject? current) where T : DependencyObject
    {
        while (current != null)
        {
            if (current is T typed) return typed;
            try
            {
                current = VisualTreeHelper.GetParent(current);
            }
            catch
            {
                break;
            }
        }
        return null;
    }

    private void Canvas_PreviewMouseWheel(object sender, MouseWheelEventArgs e) 
    {
        var isCtrlDown = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;
        var isAltDown = (Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt;

        if (isCtrlDown)
        {
            // Each wheel event changes zoom by a fixed 0.12 whatever the size of `Delta`. The
            // result is rounded to two decimals and clamped to 0.25–4.0. For example, 1.0 becomes
            // 1.12, and 3.95 becomes 4.07, which clamps to 4.0.
            double step = e.Delta > 0 ? 0.12 : -0.12;
            _zoomMultiplier = Math.Clamp(Math.Round((_zoomMultiplier + step) * 100) / 100, 0.25, 4.0);
            UpdateCanvasMetrics(false);
            e.Handled = true;
            return;
        }

        // Rotation needs an unlocked selection with a live visual. An undo state is saved for
        // every wheel notch.
        if (isAltDown && _selectedItem != null && _selectedVisual != null && !_selectedItem.IsLocked)
        {
            SaveUndoState("Xoay tinh phần tử");
            double step = e.Delta > 0 ? 1.0 : -1.0;
            // C# `%` keeps the sign, hence the fix-up below. Stepping down from 0 gives -1, which
            // becomes 359; stepping up from 359 gives 360 % 360 = 0. Rounding also snaps a
            // fractional angle to a whole degree.
            double newRotation = Math.Round((_selectedItem.Rotation + step) % 360.0);
            if (newRotation < 0)
            {
                newRotation += 360;
            }

            _selectedItem.Rotation = newRotation;
            _selectedVisual.RenderTransformOrigin = new Point(0.5, 0.5);
            // The rotation is about the element's center, and the transform is dropped entirely at
            // zero.
            _selectedVisual.RenderTransform = Math.Abs(newRotation) > 0.01 ? new RotateTransform(newRotation) : null;

            // The flag is set around the text write so handlers that check it treat the change as
            // coming from code.
            _isUpdatingUi = true;
            if (TxtRotate != null) TxtRotate.Text = ((int)newRotation).ToString();
            _isUpdatingUi = false;
            UpdateAdorner();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Reselecting the same item while its visual exists only refreshes panel visibility and keeps
    /// the current adorner. Otherwise the old selection is torn down first, because
    /// `DeselectCurrent` also clears `_selectedItem`. Any exception is swallowed, so a failure can
    /// leave a selection with no adorner.
    /// </summary>
    public void SelectItem(TemplateItemModel? item, FrameworkElement? visual = null)
    {
        try
        {
            if (ReferenceEquals(_selectedItem, item) && _selectedVisual != null)
            {
                SyncSelectionPanelsVisibility();
                return;
            }
            DeselectCurrent();
            _selectedItem = item;
            // Comparison is by reference. The `_isUpdatingUi` guard lets the layers list's
            // selection handler ignore this programmatic change.
            if (LstLayers != null && LstLayers.SelectedItem != item) { _isUpdatingUi = true; LstLayers.SelectedItem = item; _isUpdatingUi = false; }
            if (visual == null)
            {
                // With no visual supplied, the first canvas child whose `Tag` is this exact item
                // object is used.
                visual = LayoutCanvas?.Children.OfType<FrameworkElement>().FirstOrDefault(fe => ReferenceEquals(fe.Tag, item));
            }
            _selectedVisual = visual;
            if (_selectedVisual != null)
            {
                // Handles are attached only when an adorner layer exists; otherwise the item stays
                // selected without them.
                AdornerLayer? layer = AdornerLayer.GetAdornerLayer(_selectedVisual);
                if (layer != null)
                {
                    // Scale, precision factor (0.25 while precision dragging), aspect lock and
                    // snapping are passed as lambdas, so the adorner reads current values at each
                    // use instead of values captured now. Undo, snapping, HUD and UI sync are
                    // routed back to this view through callbacks.
                    _currentAdorner = new LumaResizingAdorner(_selectedVisual, _selectedItem!)
                    {
                        CanvasScale = _canvasDisplayScale,
                        ScaleProvider = () => _canvasDisplayScale,
                        PrecisionScaleProvider = () => _isPrecisionDragMode ? 0.25 : 1.0,
                        ForceLockAspectProvider = () => _touchForceLockAspect,
                        SnapEnabledProvider = () => _snapGuidesEnabled,
                        LiveHudCallback = UpdateTouchDragHud,
                        SaveUndoCallback = action => SaveUndoState(action),
                        MoveStartedCallback = BeginSmartSnapDrag,
                        ResizeSnapCallback = ApplySmartResizeSnap,
                        MoveSnapCallback = ApplySmartSnap,
                        TextWrappedHeightProvider = (it, targetW) =>
                        {
                            var fam = ResolveEditorFontFamily(it.FontFamily);
                            // The wrap width is the target width minus max(14, 0.24 × font size),
                            // floored at `CornerSnapMargin`. For a target of 300 with font 80,
                            // this gives 300 − 19.2 = 280.8; with font 40, 0.24 × 40 = 9.6 is
                            // below 14, so it gives 286.
                            double explicitCtorW = Math.Max(CornerSnapMargin, (double)targetW -
                                          Math.Max(14.0, (double)it.FontSize * 0.24));
                            return MeasureTightTextBoxSize(it.TextContent, fam, it.FontSize, it.IsBold, it.IsItalic, it.StrokeWidth, explicitCtorW, false).Height;
                        },
                            UpdatedCallback = () =>
                            {
                                // After every adorner update the property panel is re-synced, and
                                // text visuals also refresh their scale-dependent details.
                                SyncSelectedPropertiesToUi();
                                if (_selectedItem?.Type == TemplateElementType.Text && _selectedVisual != null)
                                {
                                    UpdateVisualScaledDetails(_selectedVisual, _selectedItem);
                                }
                            },
                        DragCompletedCallback = () => ClearSnapGuides()
                    };
                    layer.Add(_currentAdorner);
                }
            }
            SyncSelectedPropertiesToUi();
            SyncSelectionPanelsVisibility();
        }
        catch { }
    }

    private void DeselectCurrent()
    {
        try
        {
            // The adorner is removed from the layer of the visual it was attached to, which is why
            // this runs before `_selectedVisual` is cleared.
            if (_selectedVisual != null && _currentAdorner != null)
            {

                AdornerLayer.GetAdornerLayer(_selectedVisual)?.Remove(_currentAdorner);
                _currentAdorner = null;
            }
            _selectedVisual = null;
            _selectedItem = null;
            if (LstLayers != null) { _isUpdatingUi = true; LstLayers.SelectedItem = null; _isUpdatingUi = false; }
            SyncSelectionPanelsVisibility();
        }
        catch { }
    }

    private void SyncSelectionPanelsVisibility()
    {
        bool hasSel = _selectedItem != null;
        if (PanelSelectedProps != null)
            PanelSelectedProps.Visibility = hasSel ? Visibility.Visible : Visibility.Collapsed;
        if (PanelNoSelectionHint != null)
            PanelNoSelectionHint.Visibility = hasSel ? Visibility.Collapsed : Visibility.Visible;
        if (TouchNudgePad != null)
            TouchNudgePad.Visibility = hasSel && _selectedItem != null && !_selectedItem.IsLocked ? Visibility.Visible : Visibility.Collapsed;
    }

    public TemplateDefinition ToTemplateDefinition()
    {
        // A missing id is generated once and stored, so repeated exports of the same design keep
        // one `Id`.
        if (string.IsNullOrWhiteSpace(_currentTemplateId))
        {
            _currentTemplateId = Guid.NewGuid().ToString("N");
        }

        // Decorations are every visible item except photo and QR slots, which are exported as slot
        // rectangles instead of being drawn.
        var decorations = _design.Items
            .Where(i => i.IsVisible && i.Type != TemplateElementType.PhotoSlot && i.Type != TemplateElementType.QrCode)
            .ToList();

        // A visible photo slot with a stroke or shadow forces the flattened render path.
        bool hasPhotoSlotDecoration = _design.Items.Any(i =>
            i.IsVisible && i.Type == TemplateElementType.PhotoSlot &&
            (i.StrokeWidth > 0.1 || i.HasShadow));

        bool isWhiteCanvasBg = _design.BackgroundColor == System.Windows.Media.Colors.White;
        var singleFullImage = decorations.Count == 1 &&
            decorations[0].Type == TemplateElementType.Image ? decorations[0] : null;

        // Nếu chỉ có 1 ảnh che full canvas và không có màu nền ngoài — giữ nguyên có alpha
        string overlayPath;
        // The source file is reused only when the sole decoration is an untouched full-canvas
        // image. That means position within 1 px of the origin, size within 2 px of the canvas,
        // and no rotation, flip, rounded corners, stroke, shadow or sticker flag. It also needs
        // opacity of at least 0.995, a white background and an existing file. Any other case is
        // flattened.
        if (singleFullImage != null
            && !singleFullImage.IsSticker
            && !singleFullImage.FlipHorizontal
            && !singleFullImage.FlipVertical
            && singleFullImage.CornerRadiusPercent <= 0.1
            && !hasPhotoSlotDecoration
            && isWhiteCanvasBg
            && !string.IsNullOrWhiteSpace(singleFullImage.ImagePath)
            && File.Exists(singleFullImage.ImagePath)
            && Math.Abs(singleFullImage.X) <= 1
            && Math.Abs(singleFullImage.Y) <= 1
            && Math.Abs(singleFullImage.Width - _design.CanvasWidth) <= 2
            && Math.Abs(singleFullImage.Height - _design.CanvasHeight) <= 2
            && Math.Abs(singleFullImage.Rotation) <= 0.01
            && singleFullImage.Opacity >= 0.995
            && !singleFullImage.HasShadow
            && singleFullImage.StrokeWidth <= 0.1
            && singleFullImage is not null)
        {
            overlayPath = singleFullImage.ImagePath!; // Bắt buộc dùng file gốc để bảo toàn Alpha Channel
        }
        else
        {
            // Flattening writes a new PNG on every export.
            overlayPath = RenderFlattenedOverlayPng(decorations, hasPhotoSlotDecoration);
        }

        // Xác định cấu hình giấy và máy in
        int printerIndex = _framePrinterIndex;
        // A positive `_framePrinterIndex` is used as is; otherwise the index is inferred from the
        // paper size.
        if (printerIndex <= 0)
        {
            // The A4 check is a case-insensitive substring match on the paper size name, then on
            // the design name.
            bool isA4 = _design.PaperSize?.Name?.Contains("A4", StringComparison.OrdinalIgnoreCase) == true
                     || _design.PaperSize?.Name?.Contains("báo", StringComparison.OrdinalIgnoreCase) == true
                     || _design.PaperSize?.Name?.Contains("newspaper", StringComparison.OrdinalIgnoreCase) == true
                     || (!string.IsNullOrEmpty(_design.Name)
                         && (_design.Name.Contains("A4", StringComparison.OrdinalIgnoreCase)
                             || _design.Name.Contains("báo", StringComparison.OrdinalIgnoreCase)
                             || _design.Name.Contains("newspaper", StringComparison.OrdinalIgnoreCase)));

            // Tự động nhận dạng A4/Newspaper dựa trên tỉ lệ dài/rộng (√2 ≈ 1.414)
            if (!isA4 && _design.CanvasWidth > 0 && _design.CanvasHeight > 0)
            {
                // The ratio is long side over short side. For example, 2480×3508 gives about 1.414
                // and counts as A4, while 1200×1800 gives 1.5 and does not.
                double ratio = (double)Math.Max(_design.CanvasWidth, _design.CanvasHeight) / Math.Min(_design.CanvasWidth, _design.CanvasHeight);
                if (ratio >= 1.38 && ratio <= 1.45) isA4 = true;
            }

            // A4-like designs get 2, and all others get 1.
            printerIndex = isA4 ? 2 : 1;
        }

        var t = new TemplateDefinition
        {
            Id = string.IsNullOrEmpty(_currentTemplateId) ? Guid.NewGuid().ToString("N") : _currentTemplateId,
            Name = string.IsNullOrWhiteSpace(_design.Name) ? "Layout mới" : _design.Name,
            // Nhãn giấy (ví dụ 4x6, A4-Newspaper) để dàn PrintLayout biết cần giấy
            OutputKind = _design.PaperSize?.Name ?? "4x6",
            Dpi = _design.ResolutionDpi,
            PrinterIndex = printerIndex,
            Width = _design.CanvasWidth,
            Height = _design.CanvasHeight,
            OverlayPath = overlayPath,
            // Giữ lại ảnh gốc nếu có, nếu không thì dùng tạm overlayPath
            OriginalOverlayPath = !string.IsNullOrWhiteSpace(_originalFramePath) && File.Exists(_originalFramePath)
                                  ? _originalFramePath : overlayPath,
            ExtraShots = 1,
            Print2PerPage = _design.Print2PerPage
        };

        // Slots follow the item list order, and each item's `SlotIndex` becomes its `PhotoNumber`;
        // hidden slots are dropped.
        foreach (var slot in _design.Items.Where(i => i.Type == TemplateElementType.PhotoSlot && i.IsVisible))
        {
            t.PhotoSlots.Add(new PhotoSlot
            {
                PhotoNumber = slot.SlotIndex,
                Left = slot.X,
                Top = slot.Y,
                Width = slot.Width,
                Height = slot.Height,
                Rotation = slot.Rotation
            });
        }

        // QR slots reuse the `PhotoSlot` shape with only geometry and rotation set.
        foreach (var qr in _design.Items.Where(i => i.Type == TemplateElementType.QrCode && i.IsVisible))
        {
            t.QrSlots.Add(new PhotoSlot
            {
                Left = qr.X,
                Top = qr.Y,
                Width = qr.Width,
                Height = qr.Height,
                Rotation = qr.Rotation
            });
        }
        return t;
    }

    /// <summary>
    /// Builds an offscreen `Canvas` the size of the design and renders it at 96 DPI, so one layout
    /// unit equals one pixel. Layers go bottom to top: the background with slot holes, then slot
    /// outlines, then decorations in list order.
    /// </summary>
    private string RenderFlattenedOverlayPng(List<TemplateItemModel> visibleDecorations, bool hasPhotoSlotDecoration)
    {
        // The floor of 1 keeps `RenderTargetBitmap` from getting a zero size, which it rejects.
        int w = Math.Max(1, _design.CanvasWidth);
        int h = Math.Max(1, _design.CanvasHeight);

        var canvas = new Canvas
        {
            Width = w,
            Height = h,
            Background = Brushes.Transparent,
            ClipToBounds = true
        };

        // Bỏ qua hoàn toàn nền mặc định nếu toàn bộ trang đã bị che bởi ảnh Frame full-size
        bool hasFullCanvasImage = visibleDecorations.Any(i =>
            i.Type == TemplateElementType.Image &&
            Math.Abs(i.X) <= 2 && Math.Abs(i.Y) <= 2 && Math.Abs(i.Width - w) <= 4 && Math.Abs(i.Height - h) <= 4);

        // Chỉ vẽ nền ngoài canvas khi KHÔNG có ảnh full-canvas che phủ, 
        // VÀ khi màu nền không phải trắng (vì nền trắng với background 255 có thể che mất hình ảnh shadow/transform).
        bool isWhiteCanvasBg = _design.BackgroundColor == System.Windows.Media.Colors.White;
        if (!hasFullCanvasImage && !isWhiteCanvasBg)
        {
            // Each visible slot rectangle, rotated about its own center, is cut out of the
            // background. This leaves transparent holes where photos will appear.
            Geometry canvasGeom = new RectangleGeometry(new Rect(0, 0, w, h));
            foreach (var slot in _design.Items.Where(i => i.IsVisible && i.Type == TemplateElementType.PhotoSlot))
            {
                var cut = new RectangleGeometry(new Rect(slot.X, slot.Y, slot.Width, slot.Height));
                if (Math.Abs(slot.Rotation) > 0.01)
                {
                    cut.Transform = new RotateTransform(slot.Rotation, slot.X + slot.Width / 2.0, slot.Y + slot.Height / 2.0);
                }
                canvasGeom = new CombinedGeometry(GeometryCombineMode.Exclude, canvasGeom, cut);
            }
            canvas.Children.Add(new System.Windows.Shapes.Path
            {
                Data = canvasGeom,
                Fill = new SolidColorBrush(_design.BackgroundColor)
            });
        }

        if (hasPhotoSlotDecoration)
        {
            // Each stroked slot gets a `Border` outline, and a transparent stroke color is drawn
            // as white.
            foreach (var slot in _design.Items.Where(i => i.IsVisible && i.Type == TemplateElementType.PhotoSlot && i.StrokeWidth > 0.1))
            {
                var outline = new Border
                {
                    Width = slot.Width,
                    Height = slot.Height,
                    Background = Brushes.Transparent,
                    BorderBrush = new SolidColorBrush(slot.StrokeColor == System.Windows.Media.Colors.Transparent ? System.Windows.Media.Colors.White : slot.StrokeColor),
                    BorderThickness = new Thickness(slot.StrokeWidth)
                };
                Canvas.SetLeft(outline, slot.X);
                Canvas.SetTop(outline, slot.Y);
                if (Math.Abs(slot.Rotation) > 0.01)
                {
                    outline.RenderTransformOrigin = new Point(0.5, 0.5);
                    outline.RenderTransform = new RotateTransform(slot.Rotation);
                }
                canvas.Children.Add(outline);
            }
        }

        // Z-order starts at 10 and rises by one per decoration, so later items in the list draw on
        // top.
        int z = 10;
        foreach (var item in visibleDecorations)
        {
            // A missing image file aborts the whole render with an `IOException`. Nothing here
            // catches it, so it reaches the caller of `ToTemplateDefinition`.
            if (item.Type == TemplateElementType.Image && !System.IO.File.Exists(item.ImagePath))
            {
                throw new System.IO.IOException($"Thiếu ảnh trong layout: {item.Name}");
            }

            // The element is built at scale 1.0, and then its size and position are set explicitly
            // in layout units.
            var view = CreateVisualElement(item, 1.0);
            view.Width = item.Width;
            view.Height = item.Height;
            Canvas.SetLeft(view, item.X);
            Canvas.SetTop(view, item.Y);
            if (Math.Abs(item.Rotation) > 0.01)
            {
                view.RenderTransformOrigin = new Point(0.5, 0.5);
                view.RenderTransform = new RotateTransform(item.Rotation);
            }
            Panel.SetZIndex(view, z++);
            canvas.Children.Add(view);
        }

        // The canvas is not in a window, so layout must be run by hand; otherwise the children
        // would render with no size.
        canvas.Measure(new WMSize(w, h));
        canvas.Arrange(new Rect(0, 0, w, h));
        canvas.UpdateLayout();

        // `Pbgra32` keeps the alpha channel, so the slot holes and uncovered areas stay
        // transparent in the saved PNG.
        var rtb = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
        rtb.Render(canvas);

        var png = new PngBitmapEncoder();
        png.Frames.Add(BitmapFrame.Create(rtb));
        Directory.CreateDirectory(AppPaths.UserFramesRoot);
        // A GUID file name gives each export a distinct file and never overwrites an earlier
        // overlay.
        var outPath = System.IO.Path.Combine(AppPaths.UserFramesRoot, $"layout-{Guid.NewGuid():N}.png");
        using (var fs = File.Create(outPath)) { png.Save(fs); }
        return outPath;
    }

    private static string? ExtractSupportedDroppedFile(DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return null;
        var files = e.Data.GetData(DataFormats.FileDrop) as string[];
        if (files == null || files.Length == 0) return null;
        // The extension check is case-insensitive. When several files are dropped, only the first
        // supported one is returned and the rest are ignored.
        return files.FirstOrDefault(f =>
        {
            var ext = System.IO.Path.GetExtension(f)?.ToLowerInvariant();
            return ext == ".png" || ext == ".jpg" || ext == ".jpeg" || ext == ".zip";
        });
    }

    private void Editor_DragEnter(object sender, DragEventArgs e)
    {
        // The drop overlay is shown only for supported files; `Handled` keeps the chosen effect
        // from being overridden.
        if (ExtractSupportedDroppedFile(e) != null)
        {
            e.Effects = DragDropEffects.Copy;
            if (DropOverlayBorder != null) DropOverlayBorder.Visibility = Visibility.Visible;
        }
        else
        {
            e.Effects = DragDropEffects.None;
        }
        e.Handled = true;
    }

    private void Editor_DragOver(object sender, DragEventArgs e)
    {
        // The check is repeated on every drag-over so the cursor effect stays correct for the
        // whole drag.
        e.Effects = ExtractSupportedDroppedFile(e) != null ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void Editor_DragLeave(object sender, DragEventArgs e)
    {
        if (DropOverlayBorder != null) DropOverlayBorder.Visibility = Visibility.Collapsed;
    }

    private void Editor_Drop(object sender, DragEventArgs e)
    {
        // The overlay is hidden before any check, so it never stays visible after a drop.
        if (DropOverlayBorder != null) DropOverlayBorder.Visibility = Visibility.Collapsed;

        var file = ExtractSupportedDroppedFile(e);
        if (file == null) return;
        e.Handled = true;

        try
        {
            // For a ZIP, undo is saved only after `FrameArchive.Import` succeeds, so a failed
            // import leaves the undo history unchanged. Other files go to `LoadFrameOrImage`, and
            // any exception becomes an error toast.
            if (System.IO.Path.GetExtension(file).Equals(".zip", StringComparison.OrdinalIgnoreCase))
            {
                var loadedTemplate = FrameArchive.Import(file);
                SaveUndoState("Nhập Frame");
                LoadFromTemplate(loadedTemplate);
                ShowToastNotification("Đã nhập gói frame (.zip). Bấm 'Lưu vào Sự kiện' để áp dụng.", true);
            }
            else
            {
                LoadFrameOrImage(file);
            }
        }
        catch (Exception ex)
        {
            ShowToastNotification("Không thể nhập file thả vào: " + ex.Message, false);
        }
    }
}
