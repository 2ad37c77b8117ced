/*
 * Drives the image, text, QR and frame-loading actions of the layout editor, working on the shared
 * `_design` model and the selected item (`_selectedItem` and its `_selectedVisual`). Every editing
 * action saves an undo snapshot before it changes the model, then either rebuilds the canvas and
 * reselects the item, or patches the live visual directly for cheap tweaks such as flips and
 * corner radius. Frame loading runs slot detection on a worker thread. It then resizes paper,
 * orientation and resolution from the image's pixel size while `_isUpdatingUi` is raised, so the
 * combo-box handlers ignore the programmatic changes. Finally it replaces the old background and
 * photo slots with scaled slot items plus a locked frame image. The eyedropper punch mode is a
 * flag kept mutually exclusive with pan mode.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using LandaLor.Models;
using LandaLor.Services;

namespace LandaLor.Views
{
    public partial class PhotoLayoutEditorView : UserControl
    {
        private void ReplaceSelectedImage_Click(object sender, RoutedEventArgs e)
        {
            // Only image elements can be replaced; text, QR and photo-slot selections make this a
            // no-op.
            if (_selectedItem == null || _selectedItem.Type != TemplateElementType.Image) return;

            OpenFileDialog dialog = new OpenFileDialog
            {
                Title = "Chọn ảnh mới thay thế",
                Filter = "Tệp ảnh (*.png;*.jpg;*.jpeg;*.webp;*.bmp)|*.png;*.jpg;*.jpeg;*.webp;*.bmp|Tất cả (*.*)|*.*"
            };
            if (dialog.ShowDialog() == true && File.Exists(dialog.FileName))
            {
                try
                {
                    // The snapshot is taken before `ImagePath` changes, so undo restores the
                    // previous image path and name.
                    SaveUndoState("Đổi ảnh");
                    // The picked file is passed through `CopyStickerAssetToPersistentStore`, and
                    // the path it returns is what the model keeps. Any exception from the copy
                    // ends in the error toast below, after the undo snapshot was already saved.
                    _selectedItem.ImagePath = CopyStickerAssetToPersistentStore(dialog.FileName);
                    _selectedItem.Name = Path.GetFileNameWithoutExtension(dialog.FileName);
                    // Holds the same model instance so it can be reselected once `RebuildCanvas`
                    // has recreated the visuals.
                    var renamedItem = _selectedItem;
                    RebuildCanvas();
                    SelectItem(renamedItem);
                    ShowToastNotification("Đã đổi ảnh sang '" + renamedItem.Name + "'!", true);
                }
                catch (Exception ex)
                {
                    ShowToastNotification("Không thể đổi ảnh: " + ex.Message, false);
                }
            }
        }

        /// <summary>
        /// Updates the live visual element for the currently selected image without rebuilding
        /// the whole canvas — called from flip and corner-radius controls.
        /// </summary>
        private void ApplyLiveImageTransformUpdate()
        {
            if (_selectedItem == null || _selectedItem.Type != TemplateElementType.Image) return;
            // The live update needs the `Border` wrapper of the selected element; if the visual is
            // anything else, the model change only shows up on the next rebuild.
            if (_selectedVisual is not Border border) return;

            if (border.Child is Image img)
            {
                bool anyFlip = _selectedItem.FlipHorizontal || _selectedItem.FlipVertical;
                // Centring the origin makes a -1 scale mirror the image in place instead of
                // flipping it around its top-left corner.
                img.RenderTransformOrigin = new Point(0.5, 0.5);
                // Both flags map to one `ScaleTransform`. For example, horizontal only gives (-1,
                // 1), and both give (-1, -1), a 180° turn. With neither flag the transform is
                // cleared.
                img.RenderTransform = anyFlip
                    ? new ScaleTransform(_selectedItem.FlipHorizontal ? -1 : 1, _selectedItem.FlipVertical ? -1 : 1)
                    : null;
            }

            // An unsized WPF `Border` reports `Width` as NaN, and `NaN > 0` is false. In that case
            // the size falls back to the model size times `_canvasDisplayScale`, e.g. 600 px × 0.5
            // = 300.
            double w = border.Width > 0 ? border.Width : _selectedItem.Width * _canvasDisplayScale;
            double h = border.Height > 0 ? border.Height : _selectedItem.Height * _canvasDisplayScale;
            ApplyImageVisualClipAndCorner(border, _selectedItem, w, h);
        }

        private void ImageFlipH_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedItem == null || _selectedItem.Type != TemplateElementType.Image) return;
            SaveUndoState("Lật ngang ảnh");
            // The undo snapshot above holds the flag before the toggle, and `StyleToggleBtn` then
            // mirrors the new state on the button.
            _selectedItem.FlipHorizontal = !_selectedItem.FlipHorizontal;
            StyleToggleBtn(BtnImageFlipH, _selectedItem.FlipHorizontal);
            ApplyLiveImageTransformUpdate();
        }

        private void ImageFlipV_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedItem == null || _selectedItem.Type != TemplateElementType.Image) return;
            SaveUndoState("Lật dọc ảnh");
            _selectedItem.FlipVertical = !_selectedItem.FlipVertical;
            StyleToggleBtn(BtnImageFlipV, _selectedItem.FlipVertical);
            ApplyLiveImageTransformUpdate();
        }

        private void ImageCornerRadius_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Slider changes raised while `_isUpdatingUi` is set are ignored, so programmatic
            // slider updates elsewhere in this file never write back into the model.
            if (_isUpdatingUi || _selectedItem == null || _selectedItem.Type != TemplateElementType.Image) return;
            _selectedItem.CornerRadiusPercent = e.NewValue;
            ApplyLiveImageTransformUpdate();
        }

        private void AddImage_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dlg = new OpenFileDialog
            {
                Filter = "Ảnh & Khung viền (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg",
                Title = "Chọn ảnh hoặc khung viền PNG"
            };
            if (dlg.ShowDialog() == true)
            {
                // All loading, slot detection and canvas calibration happens in
                // `LoadFrameOrImage`; this handler only picks the path.
                LoadFrameOrImage(dlg.FileName);
            }
        }
        private void AddText_Click(object sender, RoutedEventArgs e)
        {
            SaveUndoState("Thêm văn bản");
            // The default size is 4.5% of the canvas width, clamped to 36–120 and rounded. A 1200
            // px wide canvas gives 54; a 3000 px one gives 135, clamped to 120.
            double defaultFontSize = Math.Round(Math.Clamp(_design.CanvasWidth * 0.045, 36, 120));
            TemplateItemModel newItem = new TemplateItemModel
            {
                Name = "TIÊU ĐỀ SỰ KIỆN",
                Type = TemplateElementType.Text,
                TextContent = "TIÊU ĐỀ SỰ KIỆN",
                FontFamily = "Playfair Display",
                FontSize = defaultFontSize,
                TextColor = Color.FromRgb(30, 41, 59),
                IsBold = true,
                TextAlignment = TextAlignment.Center
            };
            // Width must be fitted before X is computed, because the centring below uses
            // `newItem.Width`.
            FitTextBoxToContent(newItem, preserveAnchor: false);
            newItem.X = Math.Round(Math.Max(0, (_design.CanvasWidth - newItem.Width) / 2));
            // The box is placed at 84% of the canvas height, but never lower than the point where
            // its bottom edge meets the canvas bottom, and never above 0.
            newItem.Y = Math.Round(Math.Clamp(_design.CanvasHeight * 0.84, 0, Math.Max(0, _design.CanvasHeight - newItem.Height)));
            _design.Items.Add(newItem);
            RebuildCanvas();
            SelectItem(newItem);
            SetRightTab(false);
        }

        private double GetEffectiveCanvasLongInches()
        {
            // Spaces are stripped and the name lower-cased, so "4 x 6" and "4X6" both match "4x6".
            // The checks run top to bottom and the first hit wins.
            string sizeName = (_design.PaperSize?.Name ?? "").Replace(" ", "").ToLowerInvariant();

            // The two-per-page flag forces 6 inches whatever the paper name says.
            if (sizeName.Contains("2x6") || _design.Print2PerPage)
            {
                return 6.0;
            }
            if (sizeName.Contains("4x6"))
            {
                return 6.0;
            }
            if (sizeName.Contains("4x8"))
            {
                return 8.0;
            }
            if (sizeName.Contains("5x7"))
            {
                return 7.0;
            }
            if (sizeName.Contains("6x8"))
            {
                return 8.0;
            }
            if (sizeName.Contains("6x9"))
            {
                return 9.0;
            }
            if (sizeName.Contains("8x10"))
            {
                return 10.0;
            }
            if (sizeName.Contains("8.5x11"))
            {
                return 11.0;
            }
            if (sizeName.Contains("a4") || sizeName.Contains("báo") || sizeName.Contains("newspaper"))
            {
                return 11.69;
            }
            if (sizeName.Contains("a5"))
            {
                return 8.27;
            }
            if (sizeName.Contains("a6"))
            {
                return 5.83;
            }
            if (sizeName.Contains("a7"))
            {
                return 4.13;
            }

            // With no recognised name, the inch length is guessed from the canvas aspect ratio.
            // The short side is floored at 1 so a zero dimension cannot divide by zero.
            double longPx = Math.Max(_design.CanvasWidth, _design.CanvasHeight);
            double shortPx = Math.Max(1.0, Math.Min(_design.CanvasWidth, _design.CanvasHeight));
            double ratio = longPx / shortPx;

            // Fallback heuristic by aspect ratio:
            // - Long strip canvas => 2x6
            // - 1.5 ratio => 4x6
            // - 1.4 ratio => 5x7 (or A4)
            // - otherwise => 4x6
            if (ratio >= 2.2)
            {
                return 6.0;
            }
            if (ratio >= 1.44 && ratio <= 1.56)
            {
                return 6.0;
            }
            // A ratio of 1.38 up to (not including) 1.44 is ambiguous. It resolves to 11.69 when
            // `_framePrinterIndex` is 2 or the design name contains "A4", otherwise to 7.0. For
            // example, 2480×3508 gives a ratio of about 1.414.
            if (ratio >= 1.38 && ratio < 1.44)
            {
                if (_framePrinterIndex == 2 ||
                    (_design.Name?.Contains("A4", StringComparison.OrdinalIgnoreCase) ?? false))
                    return 11.69;
                return 7.0;
            }
            return 6.0;
        }

        private void AddQrCode_Click(object sender, RoutedEventArgs e)
        {
            // Canvases under 100 px on either side are rejected before an undo state is saved, so
            // nothing is recorded.
            if (_design.CanvasWidth < 100 || _design.CanvasHeight < 100)
            {
                ShowToastNotification("Kích thước frame quá nhỏ để đặt mã QR.", false);
                return;
            }

            SaveUndoState("Thêm mã QR");

            double canvasLong = Math.Max(_design.CanvasWidth, _design.CanvasHeight);
            double longInches = GetEffectiveCanvasLongInches();
            // The pixels-per-inch figure is the long side divided by the inferred inch length,
            // with a floor of 150. For example, a 1200×1800 canvas at 6 inches gives 300.
            double dpi = Math.Max(150.0, canvasLong / Math.Max(1.0, longInches));

            // Target a 7.6mm QR (0.3 inches). 
            // Ensure it does not exceed 35% of the smaller side or a minimum of 40px.
            double qrSizeTarget = Math.Round(0.3 * dpi);
            // At 300 dpi the target is 90 px with a 15 px margin. The size is capped at 35% of
            // each side and floored at 40 px: for 1200×1800, min(90, 420, 630) = 90.
            double marginPx = Math.Round(0.05 * dpi);
            double maxPossibleSize = Math.Max(40.0, Math.Round(Math.Min(qrSizeTarget, Math.Min(_design.CanvasWidth * 0.35, _design.CanvasHeight * 0.35))));

            // The code is anchored to the bottom-right corner one margin in from each edge. For
            // the 1200×1800 example that is X = 1095, Y = 1695; the `Math.Max` with the margin
            // keeps it from going into negative coordinates.
            TemplateItemModel newItem = new TemplateItemModel
            {
                Name = "Mã QR",
                Type = TemplateElementType.QrCode,
                X = Math.Max(marginPx, _design.CanvasWidth - maxPossibleSize - marginPx),
                Y = Math.Max(marginPx, _design.CanvasHeight - maxPossibleSize - marginPx),
                Width = maxPossibleSize,
                Height = maxPossibleSize,
                KeepAspectRatio = true
            };

            _design.Items.Add(newItem);
            RebuildCanvas();
            SelectItem(newItem);
            SetRightTab(false);
            ShowToastNotification($"Đã thêm mã QR ({maxPossibleSize}×{maxPossibleSize} px · ~7.6 mm khi in)!", true);
        }

        /// <summary>
        /// Loads a PNG overlay/frame or background image and detects its photo slots.
        /// </summary>
        private async void LoadFrameOrImage(string filePath)
        {
            // A missing file returns before any undo state is saved.
            if (!File.Exists(filePath)) return;

            SaveUndoState("Tải khung viền / ảnh");
            List<PhotoSlot>? detectedSlots = null;
            string effectiveFramePath = filePath;

            // 1. Detect transparent slots. If none, 2. auto-punch slots into the image.
            try
            {
                TemplateSlotDetector slotDetector = new TemplateSlotDetector();
                // Detection runs on a worker thread, and each await resumes on the UI thread, so
                // the model and controls below are only touched from the UI thread. At most 12
                // slots are taken.
                IReadOnlyList<PhotoSlot> detected = await Task.Run(() => slotDetector.DetectTransparentSlots(filePath, maxSlots: 12));
                if (detected.Count == 0)
                {
                    (string? overlayPngPath, IReadOnlyList<PhotoSlot> afterAuto) =
                        await Task.Run(() =>
                            slotDetector.DetectAndPunchSlotsAuto(
                                filePath,
                                outputRootFallback: null,
                                maxSlots: 12));
                    if (afterAuto.Count > 0)
                    {
                        detected = afterAuto;
                        // The punched overlay replaces the loaded file as the frame only if its
                        // path is non-empty and the file exists; otherwise the original PNG is
                        // still used.
                        if (!string.IsNullOrEmpty(overlayPngPath) && File.Exists(overlayPngPath))
                            effectiveFramePath = overlayPngPath;
                    }
                }

                if (detected.Count > 0)
                {
                    // Any detection exception is swallowed below and leaves `detectedSlots` null,
                    // so a failed detection takes the plain full-bleed image path.
                    detectedSlots = detected.ToList();
                }
            }
            catch
            {
                // ignore detection errors
            }

            // Override the canvas size to match the uploaded image
            if (detectedSlots != null && detectedSlots.Count > 0)
            {
                // The current canvas size is the fallback if the header cannot be read. The
                // dimensions come from the original file, not the punched overlay.
                int imgW = _design.CanvasWidth;
                int imgH = _design.CanvasHeight;
                try
                {
                    using (var fs = File.OpenRead(filePath))
                    {
                        // `DelayCreation` defers decoding, so only the frame header is needed to
                        // read the pixel size.
                        var decoder = BitmapDecoder.Create(fs, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None);
                        if (decoder.Frames.Count > 0)
                        {
                            imgW = decoder.Frames[0].PixelWidth;
                            imgH = decoder.Frames[0].PixelHeight;
                        }
                    }
                }
                catch
                {
                    // ignore decoding errors
                }

                // While this flag is set, change handlers that check `_isUpdatingUi` ignore the
                // combo-box and checkbox updates below. The `finally` block clears it even if one
                // of them throws.
                _isUpdatingUi = true;
                try
                {
                    _design.ResolutionDpi = 600;
                    if (CmbResolution != null) CmbResolution.SelectedIndex = 1;

                    // A square image counts as vertical.
                    if (imgW > imgH)
                    {
                        _design.Orientation = "Horizontal";
                        if (CmbOrientation != null) CmbOrientation.SelectedIndex = 1;
                    }
                    else
                    {
                        _design.Orientation = "Vertical";
                        if (CmbOrientation != null) CmbOrientation.SelectedIndex = 0;
                    }
                    UpdateOrientationPills();

                    PaperSizeDefinition? matchedStandard = MatchStandardPaperSize(
                        imgW,
                        imgH,
                        outputKind: null,
                        print2PerPage: false,
                        templateName: _design.Name,
                        printerIndex: _framePrinterIndex);
                    if (matchedStandard != null)
                    {
                        _design.PaperSize = matchedStandard;
                        if (CmbPaperSize != null)
                        {
                            // Reassigning `ItemsSource` to the standard list drops any custom size
                            // added to the combo on an earlier load.
                            CmbPaperSize.ItemsSource = PaperSizeDefinition.AllSizes;
                            CmbPaperSize.SelectedItem = matchedStandard;
                        }
                        // Two-per-page printing is switched on only when the matched standard name
                        // contains "2x6" (spaces ignored).
                        bool isTwoInOne = matchedStandard.Name.Replace(" ", "").Contains("2x6", StringComparison.OrdinalIgnoreCase);
                        _design.Print2PerPage = isTwoInOne;
                        if (ChkPrint2PerPage != null) ChkPrint2PerPage.IsChecked = isTwoInOne;
                    }
                    else
                    {
                        // Both sides are floored at 100 px. For example, 6000×4000 becomes long
                        // 6000 and short 4000; since 6000 > 4800, the scale is 0.8, giving short
                        // 3200 and long 4800.
                        int shortPixels = Math.Max(100, Math.Min(imgW, imgH));
                        int longPixels = Math.Max(100, Math.Max(imgW, imgH));

                        // Cap long side at max 4800 pixels.
                        if (longPixels > 4800)
                        {
                            double scale = 4800.0 / longPixels;
                            shortPixels = Math.Max(100, (int)Math.Round(shortPixels * scale));
                            longPixels = 4800;
                        }

                        // The paper's base size at 300 DPI is the 600-DPI pixel size halved and
                        // floored at 100, so the example above yields a custom size of 1600 × 2400.
                        int baseWidth = Math.Max(100, (int)Math.Round(shortPixels / 2.0));
                        int baseHeight = Math.Max(100, (int)Math.Round(longPixels / 2.0));
                        string customName = $"Tùy chỉnh {baseWidth} × {baseHeight}";
                        var customSize = new PaperSizeDefinition(customName, baseWidth, baseHeight);

                        _design.PaperSize = customSize;
                        _design.ResolutionDpi = 600;
                        if (CmbResolution != null) CmbResolution.SelectedIndex = 1;
                        if (CmbPaperSize != null)
                        {
                            // The custom size is appended to a new list, so
                            // `PaperSizeDefinition.AllSizes` itself is not changed.
                            CmbPaperSize.ItemsSource = PaperSizeDefinition.AllSizes.Concat(new[] { customSize }).ToList();
                            CmbPaperSize.SelectedItem = customSize;
                        }
                    }
                }
                finally
                {
                    _isUpdatingUi = false;
                }

                // The scale factors are read after paper size and resolution are assigned, so they
                // map image pixels onto the canvas size `_design` reports now. For example, a 2400
                // px wide image on a 1200 px canvas gives 0.5, so a slot with Left 300 lands at X
                // 150.
                double scaleX = (double)_design.CanvasWidth / Math.Max(1, imgW);
                double scaleY = (double)_design.CanvasHeight / Math.Max(1, imgH);

                // Remove old large background image if present
                TemplateItemModel? oldBg = _design.Items.FirstOrDefault(i => i.Type == TemplateElementType.Image && !i.IsSticker);
                if (oldBg != null) _design.Items.Remove(oldBg);

                // Remove old photo slots
                foreach (var s in _design.Items.Where(i => i.Type == TemplateElementType.PhotoSlot).ToList())
                {
                    _design.Items.Remove(s);
                }

                // Add detected slots with scaled coordinates
                int idx = 1;
                // Slots are numbered from 1 in the order the detector returned them. Both `Name`
                // and `SlotIndex` use that number.
                foreach (var s in detectedSlots)
                {
                    _design.Items.Add(new TemplateItemModel
                    {
                        Name = $"Photo {idx}",
                        Type = TemplateElementType.PhotoSlot,
                        SlotIndex = idx,
                        X = Math.Round(s.Left * scaleX),
                        Y = Math.Round(s.Top * scaleY),
                        Width = Math.Round(s.Width * scaleX),
                        Height = Math.Round(s.Height * scaleY),
                        Rotation = 0,
                        KeepAspectRatio = false
                    });
                    idx++;
                }

                // Add background/overlay frame image — prefers the auto-punched
                // overlay when present, otherwise uses the raw loaded PNG.
                _originalFramePath = filePath;
                // The frame is added after the slots, so it follows them in `Items`. It is locked
                // and stretched over the whole canvas.
                _design.Items.Add(new TemplateItemModel
                {
                    Name = "Khung viền (" + Path.GetFileNameWithoutExtension(filePath) + ")",
                    Type = TemplateElementType.Image,
                    ImagePath = effectiveFramePath,
                    X = 0,
                    Y = 0,
                    Width = _design.CanvasWidth,
                    Height = _design.CanvasHeight,
                    KeepAspectRatio = false,
                    IsLocked = true
                });

                // Update title to show the frame name
                UpdateTitleDisplay();

                // Rebuild canvas
                UpdateCanvasMetrics(rebuild: true);

                // Select the first slot
                var firstSlot = _design.Items.FirstOrDefault(i => i.Type == TemplateElementType.PhotoSlot);
                if (firstSlot != null) SelectItem(firstSlot);

                ShowToastNotification($"Đã nhập khung · Tự động nhận diện {detectedSlots.Count} ô ảnh!", true);
            }
            else
            {
                // No slots detected — load as a single full-bleed image.
                // Before loading, if canvas is empty, calibrate canvas to the loaded image
                if (_design.Items.Count == 0)
                {
                    try
                    {
                        using (var fs = File.OpenRead(filePath))
                        {
                            var decoder = BitmapDecoder.Create(fs, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None);
                            if (decoder.Frames.Count > 0)
                            {
                                int imgW = decoder.Frames[0].PixelWidth;
                                int imgH = decoder.Frames[0].PixelHeight;

                                // Guess the standard paper size
                                var matchedStandard = MatchStandardPaperSize(
                                    imgW,
                                    imgH,
                                    outputKind: null,
                                    print2PerPage: false,
                                    templateName: _design.Name,
                                    printerIndex: _framePrinterIndex);

                                _isUpdatingUi = true;
                                try
                                {
                                    _design.Orientation = imgW > imgH ? "Horizontal" : "Vertical";
                                    if (CmbOrientation != null)
                                        CmbOrientation.SelectedIndex = imgW > imgH ? 1 : 0;
                                    UpdateOrientationPills();

                                    // Set 600 DPI as default (index 1)
                                    _design.ResolutionDpi = 600;
                                    if (CmbResolution != null) CmbResolution.SelectedIndex = 1;

                                    // Unlike the slot branch, no custom size is created here. When
                                    // nothing matches, only orientation and resolution change and
                                    // the previous paper size stays.
                                    if (matchedStandard != null)
                                    {
                                        _design.PaperSize = matchedStandard;
                                        if (CmbPaperSize != null)
                                        {
                                            CmbPaperSize.ItemsSource = PaperSizeDefinition.AllSizes;
                                            CmbPaperSize.SelectedItem = matchedStandard;
                                        }
                                        bool isTwoInOne = matchedStandard.Name.Replace(" ", "").Contains("2x6", StringComparison.OrdinalIgnoreCase);
                                        _design.Print2PerPage = isTwoInOne;
                                        if (ChkPrint2PerPage != null) ChkPrint2PerPage.IsChecked = isTwoInOne;
                                    }
                                }
                                finally
                                {
                                    _isUpdatingUi = false;
                                }

                                UpdateTitleDisplay();
                                // The metrics are refreshed without a rebuild here, because
                                // `RebuildCanvas` runs after the image item is added below.
                                UpdateCanvasMetrics(rebuild: false);
                            }
                        }
                    }
                    catch
                    {
                        // ignore
                    }
                }

                _originalFramePath = filePath;
                // The image fills the current canvas but is not locked, unlike the frame item in
                // the slot branch. Aspect ratio is not kept.
                var item = new TemplateItemModel
                {
                    Name = Path.GetFileNameWithoutExtension(filePath),
                    Type = TemplateElementType.Image,
                    ImagePath = filePath,
                    X = 0,
                    Y = 0,
                    Width = _design.CanvasWidth,
                    Height = _design.CanvasHeight,
                    KeepAspectRatio = false
                };
                _design.Items.Add(item);
                RebuildCanvas();
                SelectItem(item);
                ShowToastNotification("Đã nhập ảnh · Không thấy vùng trong suốt (hãy bấm 'Bút chọn màu' để đục ô ảnh)", false);
            }
        }

        private async void AutoDetectSlots_Click(object sender, RoutedEventArgs e)
        {
            // Find any background overlay image to analyze
            TemplateItemModel? overlayItem = _design.Items.FirstOrDefault(i => i.Type == TemplateElementType.Image && !i.IsSticker && !string.IsNullOrEmpty(i.ImagePath));
            if (overlayItem == null || !File.Exists(overlayItem.ImagePath))
            {
                // No background image found, open file dialog to load an overlay PNG
                AddImage_Click(sender, e);
                return;
            }

            if (string.IsNullOrEmpty(_originalFramePath))
            {
                _originalFramePath = overlayItem.ImagePath;
            }

            // Backup current slots (clone them so we can undo properly)
            _slotsBackupBeforePunch = _design.Items.Where(i => i.Type == TemplateElementType.PhotoSlot)
                .Select(s => s.Clone()).ToList();

            SaveUndoState("Đục lỗ AI");

            try
            {
                TemplateSlotDetector slotDetector = new TemplateSlotDetector();

                (string? newPath, IReadOnlyList<PhotoSlot>? slots) =
                    await Task.Run(() =>
                        slotDetector.DetectAndPunchSlotsAuto(
                            overlayItem.ImagePath,
                            outputRootFallback: AppPaths.UserFramesRoot,
                            maxSlots: 12));

                if (slots != null && slots.Count > 0)
                {
                    // Update overlay item path if a new punched version was generated
                    if (!string.IsNullOrEmpty(newPath) && File.Exists(newPath) && !string.Equals(newPath, overlayItem.ImagePath, StringComparison.OrdinalIgnoreCase))
                    {
                        overlayItem.ImagePath = newPath;
                    }

                    int imgW = _design.CanvasWidth;
                    int imgH = _design.CanvasHeight;
                    try
                    {
                        // Dimensions are read from the overlay's current path, which may be the
                        // newly punched file, and fall back to the canvas size if reading fails.
                        using (var fs = File.OpenRead(overlayItem.ImagePath))
                        {
                            var decoder = BitmapDecoder.Create(fs, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None);
                            if (decoder.Frames.Count > 0)
                            {
                                imgW = decoder.Frames[0].PixelWidth;
                                imgH = decoder.Frames[0].PixelHeight;
                            }
                        }
                    }
                    catch
                    {
                        // ignore decoding errors
                    }

                    double scaleX = (double)_design.CanvasWidth / Math.Max(1, imgW);
                    double scaleY = (double)_design.CanvasHeight / Math.Max(1, imgH);

                    // Remove old slots
                    foreach (var s in _design.Items.Where(i => i.Type == TemplateElementType.PhotoSlot).ToList())
                    {
                        _design.Items.Remove(s);
                    }

                    // Add new slots with scaled coordinates
                    int index = 1;
                    // The index is taken after the old slots are removed, and each new slot is
                    // inserted at it. The slots therefore end up in order directly before the
                    // overlay, matching the slot-then-frame order used when loading a frame.
                    int insertIndex = Math.Max(0, _design.Items.IndexOf(overlayItem));
                    foreach (var s in slots)
                    {
                        // Coordinates are scaled the same way as in `LoadFrameOrImage`, so a frame
                        // re-punched at a different pixel size still maps onto the canvas.
                        _design.Items.Insert(insertIndex++, new TemplateItemModel
                        {
                            Name = $"Photo {index}",
                            Type = TemplateElementType.PhotoSlot,
                            SlotIndex = index,
                            X = Math.Round(s.Left * scaleX),
                            Y = Math.Round(s.Top * scaleY),
                            Width = Math.Round(s.Width * scaleX),
                            Height = Math.Round(s.Height * scaleY),
                            Rotation = 0,
                            KeepAspectRatio = false
                        });
                        index++;
                    }
                    RebuildCanvas();

                    var firstSlot = _design.Items.FirstOrDefault(i => i.Type == TemplateElementType.PhotoSlot);
                    if (firstSlot != null) SelectItem(firstSlot);

                    ShowToastNotification($"Đã tự động đục {slots.Count} ô ảnh (+4px chống hở viền)", true);
                }
                else
                {
                    // An empty result leaves the existing slots and overlay path untouched,
                    // although the undo state and slot backup were already saved.
                    ShowToastNotification("Không tìm thấy ô ảnh tự động. Hãy dùng 'Bút chọn màu' nhấp vào ô cần đục!", false);
                }
            }
            catch (Exception ex)
            {
                ShowToastNotification("Lỗi khi tự động đục lỗ: " + ex.Message, false);
            }
        }
        private void SetEyedropperMode(bool enabled)
        {
            _isEyedropperPunchMode = enabled;
            // Turning the eyedropper on switches pan mode off. Turning it off leaves pan mode as
            // it is.
            if (enabled && _isPanMode)
            {
                // Keep the two modes mutually exclusive.
                _isPanMode = false;
                UpdatePanToggleVisual();
            }
            UpdateViewportCursor();
            // Named controls are null-checked, so this can run before the XAML elements exist.
            if (EyedropperHintPill != null) EyedropperHintPill.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
            if (BtnColorPunchTool != null)
            {
                BtnColorPunchTool.Background = enabled
                    ? FreezeBrush(Color.FromRgb(167, 243, 208))
                    : FreezeBrush(Color.FromRgb(230, 250, 241));
            }
        }

        private void ColorPunchTool_Click(object sender, RoutedEventArgs e)
        {
            // The mode is toggled, and the hint toast appears only when it turns on.
            SetEyedropperMode(!_isEyedropperPunchMode);
            if (_isEyedropperPunchMode)
            {
                ShowToastNotification("Bút chọn màu: Nhấp vào vùng màu trên khung ảnh để tự động đục ô ảnh", true);
            }
        }

        private void CancelEyedropper_Click(object sender, RoutedEventArgs e)
        {
            // This always turns the mode off, whatever its current state.
            SetEyedropperMode(false);
        }
    }
}
