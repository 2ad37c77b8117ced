/*
 * Handles the editor's frame and layout commands. These restore an unpunched frame, punch photo
 * holes from a clicked colour, rescale every item when paper size, resolution or orientation
 * changes, choose the frame printer, and align or snap the selected item. All handlers work on the
 * shared `_design` and keep `_originalFramePath` as the unpunched source of the frame image.
 * Size-changing handlers read the old `CanvasWidth`/`CanvasHeight` before changing the design,
 * because those properties are read again afterwards as the new size. They then call
 * `RescaleDesignItems` and refresh the title, canvas metrics and property panel. `_isUpdatingUi`
 * is raised around every programmatic combo change so that the combo handlers return early instead
 * of running again.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Printing;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using LandaLor.Models;
using LandaLor.Services;
using WpfCanvas = System.Windows.Controls.Canvas;
using WpfSize = System.Windows.Size;
using LandaLor;

namespace LandaLor.Views
{
    public partial class PhotoLayoutEditorView : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Saves undo state first, so pointing the frame back at its unpunched image and deleting
        /// every photo slot can be undone as one step.
        /// </summary>
        private void ResetDefaultSlots_Click(object sender, RoutedEventArgs e)
        {
            SaveUndoState("Khôi phục khung gốc");

            // The frame is the first Image item that is not a sticker; if there is none, only the
            // slot removal below runs.
            var frame = _design.Items.FirstOrDefault(i => i.Type == TemplateElementType.Image && !i.IsSticker);
            if (frame != null)
            {
                // The null-forgiving operator only silences the compiler; a null path is caught by
                // the IsNullOrEmpty check on the next line.
                string originalPath = _originalFramePath!;
                if (!string.IsNullOrEmpty(originalPath))
                {
                    // Derived images carry "-punched-" or "-prepared" in their names, and the base
                    // name is the text before that marker. For example, "frame-punched-3" gives
                    // the base "frame".
                    if (originalPath.Contains("-punched-") || originalPath.Contains("-prepared"))
                    {
                        var dir = Path.GetDirectoryName(originalPath);
                        var fileName = Path.GetFileNameWithoutExtension(originalPath);
                        var baseName = fileName.Contains("-punched-") ? fileName.Split("-punched-", StringSplitOptions.None)[0] : fileName.Split("-prepared", StringSplitOptions.None)[0];
                        if (!string.IsNullOrEmpty(dir))
                        {
                            // The pattern base + ".*" matches any extension. The first sibling
                            // without either marker becomes the original; if none is found, the
                            // derived path is kept.
                            var matches = Directory.GetFiles(dir, baseName + ".*");
                            var candidate = matches.FirstOrDefault(f => !f.Contains("-punched-") && !f.Contains("-prepared"));
                            if (!string.IsNullOrEmpty(candidate) && File.Exists(candidate))
                            {
                                originalPath = candidate;
                            }
                        }
                    }
                }
                // The frame image and the stored original change only when the file exists, so a
                // missing original leaves the current image in place.
                if (!string.IsNullOrEmpty(originalPath) && File.Exists(originalPath))
                {
                    frame.ImagePath = originalPath;
                    _originalFramePath = originalPath;
                }
            }

            // ToList takes a snapshot, so removing items from Items does not modify the collection
            // being enumerated.
            foreach (var slot in _design.Items.Where(i => i.Type == TemplateElementType.PhotoSlot).ToList())
            {
                _design.Items.Remove(slot);
            }

            // Deselects before the rebuild so the selection cannot refer to a slot that was just
            // removed.
            DeselectCurrent();
            RebuildCanvas(false);
            ShowToastNotification("Đã khôi phục khung gốc chưa đục", true);
        }

        /// <summary>
        /// Maps the click to design units and reads that pixel of the frame image. An opaque pixel
        /// triggers a colour-hole punch; a nearly transparent pixel triggers detection of the
        /// transparent areas already in the image. All existing photo slots are then replaced by
        /// the detected ones.
        /// </summary>
        private void HandleEyedropperCanvasClick(System.Windows.Point ptCanvas)
        {
            // The canvas is shown at `_canvasDisplayScale`, so dividing converts display points
            // back to design units. For example, a click at 300 with a scale of 0.5 gives 600.
            double ptActualX = ptCanvas.X / _canvasDisplayScale;
            double ptActualY = ptCanvas.Y / _canvasDisplayScale;

            var frame = _design.Items
                .FirstOrDefault(i => i.Type == TemplateElementType.Image && !i.IsSticker && !string.IsNullOrEmpty(i.ImagePath));

            if (frame == null || !File.Exists(frame.ImagePath))
            {
                ShowToastNotification("Vui lòng thêm khung ảnh PNG trước khi dùng bút chọn màu", false);
                SetEyedropperMode(false);
                return;
            }

            try
            {
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                // OnLoad reads the whole image during EndInit instead of keeping a stream open,
                // and Freeze makes the bitmap immutable.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.UriSource = new Uri(Path.GetFullPath(frame.ImagePath));
                bitmap.EndInit();
                bitmap.Freeze();

                // Gives the click's position inside the frame as a fraction; Math.Max(1, …)
                // prevents division by zero. For example, a frame at X=100 with width 1000 and a
                // click at 600 gives relX = 0.5.
                double relX = (ptActualX - frame.X) / Math.Max(1, frame.Width);
                double relY = (ptActualY - frame.Y) / Math.Max(1, frame.Height);

                // The upper bound is exclusive, so a click exactly on the right or bottom edge
                // counts as outside.
                if (relX < 0 || relX >= 1 || relY < 0 || relY >= 1)
                {
                    ShowToastNotification("Điểm nhấp nằm ngoài khung ảnh. Vui lòng nhấp vào bên trong khung.", false);
                    return;
                }

                // Converts the fraction to an image pixel, clamped to the last valid index. For
                // example, relX 0.5 on a 1200-px-wide image gives pixel 600.
                int pixelX = (int)Math.Clamp(relX * bitmap.PixelWidth, 0, bitmap.PixelWidth - 1);
                int pixelY = (int)Math.Clamp(relY * bitmap.PixelHeight, 0, bitmap.PixelHeight - 1);

                // Converting to Bgra32 fixes the byte order to blue, green, red, alpha for any
                // source format, which the four indexes below depend on.
                var convertedBitmap = new FormatConvertedBitmap(bitmap, PixelFormats.Bgra32, null, 0);
                byte[] pixel = new byte[4];
                convertedBitmap.CopyPixels(new System.Windows.Int32Rect(pixelX, pixelY, 1, 1), pixel, 4, 0);

                byte blue = pixel[0];
                byte green = pixel[1];
                byte red = pixel[2];
                byte alpha = pixel[3];

                // Store the original base frame before punching colored holes
                if (string.IsNullOrEmpty(_originalFramePath) || _originalFramePath.Contains("-punched-"))
                {
                    // Records the current image as the original only when it is not itself a
                    // punched file, so repeated punches keep pointing at the unpunched source.
                    if (!frame.ImagePath.Contains("-punched-"))
                    {
                        _originalFramePath = frame.ImagePath;
                    }
                }

                // The current slots are cloned into the backup and the undo snapshot is taken
                // while those slots are still in the design.
                _slotsBackupBeforePunch = _design.Items.Where(i => i.Type == TemplateElementType.PhotoSlot).Select(s => s.Clone()).ToList();
                SaveUndoState("Bút chọn màu đục lỗ");

                var detector = new TemplateSlotDetector();
                string? outFramePath;
                System.Collections.Generic.IReadOnlyList<PhotoSlot>? detected;

                // Alpha 32 or above counts as a visible colour, which is flood-punched from the
                // clicked pixel with tolerance 22 and a 4-px expansion. A lower alpha means the
                // area is already transparent, so existing transparent regions of at least 12
                // pixels are detected and the image path stays the same.
                if (alpha >= 32)
                {
                    var result = detector.PunchColorHole(
                        frame.ImagePath,
                        red: red,
                        green: green,
                        blue: blue,
                        seedPoint: new System.Windows.Point(pixelX, pixelY),
                        tolerance: 22,
                        expansionPixels: 4,
                        overrideSingleSlot: true,
                        userFramesRoot: AppPaths.UserFramesRoot
                    );

                    outFramePath = result.outFramePath;
                    detected = result.slots;
                }
                else
                {
                    outFramePath = frame.ImagePath;
                    detected = detector.DetectTransparentSlots(frame.ImagePath, minPixels: 12);
                }

                // Returns before any slot is touched, so the existing slots and eyedropper mode
                // stay as they were; the undo state above has already been saved.
                if (detected == null || detected.Count == 0)
                {
                    ShowToastNotification($"Không tìm thấy vùng đồng màu tại điểm nhấp (RGB: {red},{green},{blue}).", false);
                    return;
                }

                // Update the frame's path to point to the new punched PNG image
                if (!string.IsNullOrEmpty(outFramePath) && File.Exists(outFramePath))
                {
                    // The comparison ignores case, so a path that differs only in casing is not
                    // reassigned. In the transparent branch the output equals the input, so the
                    // frame image stays the same.
                    if (!string.Equals(outFramePath, frame.ImagePath, StringComparison.OrdinalIgnoreCase))
                    {
                        frame.ImagePath = outFramePath;
                    }
                }

                // Detected slots are in image pixels and are scaled to the whole canvas, not to
                // the frame's bounds. For example, a 1200-px image on a 2400-unit canvas gives a
                // factor of 2, so a slot at left 100 becomes X = 200.
                double scaleX = (double)_design.CanvasWidth / Math.Max(1, bitmap.PixelWidth);
                double scaleY = (double)_design.CanvasHeight / Math.Max(1, bitmap.PixelHeight);

                var oldSlots = _design.Items.Where(i => i.Type == TemplateElementType.PhotoSlot).ToList();
                foreach (var s in oldSlots)
                {
                    _design.Items.Remove(s);
                }

                // Each new slot is inserted at the frame's current index, which pushes the frame
                // forward. In Items the slots therefore end up before the frame, in detection
                // order.
                int idxFp = Math.Max(0, _design.Items.IndexOf(frame));

                // SlotIndex and the "Photo n" names start at 1 and follow the order the detector
                // returned.
                int count = 1;
                foreach (var s in detected)
                {
                    var slotItem = new TemplateItemModel
                    {
                        Name = $"Photo {count}",
                        Type = TemplateElementType.PhotoSlot,
                        SlotIndex = count,
                        X = Math.Round(s.Left * scaleX),
                        Y = Math.Round(s.Top * scaleY),
                        Width = Math.Round(s.Width * scaleX),
                        Height = Math.Round(s.Height * scaleY),
                        Rotation = 0,
                        KeepAspectRatio = false
                    };
                    _design.Items.Insert(idxFp++, slotItem);
                    count++;
                }

                // Turns the eyedropper off and rebuilds the canvas before selecting, so the first
                // new slot gets a visual and is selected for adjustment.
                SetEyedropperMode(false);
                RebuildCanvas(preserveSelection: false);

                var firstSlot = _design.Items.FirstOrDefault(i => i.Type == TemplateElementType.PhotoSlot);
                if (firstSlot != null)
                {
                    SelectItem(firstSlot, null);
                }

                ShowToastNotification($"Đã đục {detected.Count} ô ảnh từ màu đã chọn (+4px viền)", true);
            }
            catch (Exception ex)
            {
                // On any failure, such as an unreadable image or a detector error, the message is
                // shown and eyedropper mode is turned off. Undo state may already have been saved
                // at this point.
                ShowToastNotification("Lỗi khi đục lỗ theo màu: " + ex.Message, false);
                SetEyedropperMode(false);
            }
        }

        private void OrientVertical_Click(object sender, RoutedEventArgs e)
        {
            // Returns early if the design is already vertical. Otherwise the old canvas size is
            // read before Orientation changes, because CanvasWidth/CanvasHeight read afterwards
            // give the new size.
            if (string.Equals(_design.Orientation, "Vertical", StringComparison.OrdinalIgnoreCase)) return;

            int oldW = _design.CanvasWidth;
            int oldH = _design.CanvasHeight;

            _design.Orientation = "Vertical";
            
            // The guard stops Orientation_Changed from handling this programmatic selection a
            // second time.
            _isUpdatingUi = true;
            if (CmbOrientation != null) CmbOrientation.SelectedIndex = 0;
            _isUpdatingUi = false;

            RescaleDesignItems(oldW, oldH, _design.CanvasWidth, _design.CanvasHeight);
            UpdateOrientationPills();
            UpdateTitleDisplay();
            // Items are rescaled before the metrics refresh so that the redraw uses the new
            // coordinates.
            UpdateCanvasMetrics(false);
            SyncSelectedPropertiesToUi();
        }

        private void OrientHorizontal_Click(object sender, RoutedEventArgs e)
        {
            if (string.Equals(_design.Orientation, "Horizontal", StringComparison.OrdinalIgnoreCase)) return;

            int oldW = _design.CanvasWidth;
            int oldH = _design.CanvasHeight;

            // Same order as the vertical case, with combo index 1 for horizontal.
            _design.Orientation = "Horizontal";
            
            _isUpdatingUi = true;
            if (CmbOrientation != null) CmbOrientation.SelectedIndex = 1;
            _isUpdatingUi = false;

            RescaleDesignItems(oldW, oldH, _design.CanvasWidth, _design.CanvasHeight);
            UpdateOrientationPills();
            UpdateTitleDisplay();
            UpdateCanvasMetrics(false);
            SyncSelectedPropertiesToUi();
        }

        private void UpdateOrientationPills()
        {
            // Vertical is styled as active whenever the orientation is not "Horizontal", including
            // a null or unknown value.
            bool isHorizontal = string.Equals(_design.Orientation, "Horizontal", StringComparison.OrdinalIgnoreCase);
            
            if (BtnOrientVertical != null)
            {
                BtnOrientVertical.Background = isHorizontal ? Brushes.Transparent : ActiveTabBg;
                BtnOrientVertical.BorderBrush = isHorizontal ? Brushes.Transparent : ActiveTabBorder;
                BtnOrientVertical.Foreground = isHorizontal ? InactiveTabFg : ActiveTabFg;
            }
            
            if (BtnOrientHorizontal != null)
            {
                BtnOrientHorizontal.Background = isHorizontal ? ActiveTabBg : Brushes.Transparent;
                BtnOrientHorizontal.BorderBrush = isHorizontal ? ActiveTabBorder : Brushes.Transparent;
                BtnOrientHorizontal.Foreground = isHorizontal ? ActiveTabFg : InactiveTabFg;
            }
        }

        /// <summary>
        /// Scales every item from the old canvas size to the new one. Positions scale per axis, and
        /// the smaller factor is used for anything that must not stretch: QR codes, font size and
        /// stroke width.
        /// </summary>
        private void RescaleDesignItems(int oldW, int oldH, int newW, int newH)
        {
            // Returns without change for non-positive sizes, which would divide by zero, and for
            // an unchanged size.
            if (oldW <= 0 || oldH <= 0 || newW <= 0 || newH <= 0) return;
            if (oldW == newW && oldH == newH) return;

            double sx = (double)newW / oldW;
            double sy = (double)newH / oldH;
            // For example, going from 1200×1800 to 1800×1200 gives sx = 1.5, sy ≈ 0.667 and
            // minScale ≈ 0.667.
            double minScale = Math.Min(sx, sy);

            foreach (var item in _design.Items)
            {
                // An image within 4 units of the origin and within 8 of the old canvas size counts
                // as full-canvas. It is set exactly to the new size instead of being scaled and
                // rounded, so it cannot drift by a pixel.
                if (item.Type == TemplateElementType.Image && Math.Abs(item.X) <= 4.0 && Math.Abs(item.Y) <= 4.0 && Math.Abs(item.Width - oldW) <= 8.0 && Math.Abs(item.Height - oldH) <= 8.0)
                {
                    item.X = 0;
                    item.Y = 0;
                    item.Width = newW;
                    item.Height = newH;
                }
                else if (item.Type == TemplateElementType.QrCode)
                {
                    // QR codes stay square at the smaller factor, with a minimum of 40. For
                    // example, width 300 × 0.667 gives 200.
                    double nw = Math.Max(40.0, Math.Round(item.Width * minScale));
                    item.X = Math.Round(item.X * sx);
                    item.Y = Math.Round(item.Y * sy);
                    item.Width = nw;
                    item.Height = nw;
                }
                else
                {
                    item.X = Math.Round(item.X * sx);
                    item.Y = Math.Round(item.Y * sy);
                    // Other items scale each axis on its own, with a minimum of 20, so their
                    // aspect ratio changes when sx ≠ sy.
                    item.Width = Math.Max(20.0, Math.Round(item.Width * sx));
                    item.Height = Math.Max(20.0, Math.Round(item.Height * sy));

                    if (item.Type == TemplateElementType.Text)
                    {
                        // Font size follows the smaller factor and is clamped to 10–600.
                        item.FontSize = Math.Clamp(Math.Round(item.FontSize * minScale), 10, 600);
                    }
                }

                if (item.StrokeWidth > 0)
                {
                    // Stroke scales for every item type. A width that rounds to 0, such as 1 ×
                    // 0.4, stays 0, because later calls skip non-positive widths.
                    item.StrokeWidth = Math.Round(item.StrokeWidth * minScale);
                }
            }
        }

        private void PaperSize_Changed(object sender, SelectionChangedEventArgs e)
        {
            // Programmatic changes are ignored. The old size is read before PaperSize is assigned
            // so the rescale receives both sizes.
            if (_isUpdatingUi) return;
            if (CmbPaperSize.SelectedItem is PaperSizeDefinition size)
            {
                int oldW = _design.CanvasWidth;
                int oldH = _design.CanvasHeight;

                _design.PaperSize = size;
                RescaleDesignItems(oldW, oldH, _design.CanvasWidth, _design.CanvasHeight);
                string shortName = GetPaperSizeShortName(size);
                
                // The short size name is added to the base layout name if there is one. Otherwise
                // a trailing "(...)" suffix is replaced, so "Wedding (4x6)" becomes "Wedding
                // (A4)". A '(' at index 0 does not count as a suffix, so the tag is appended
                // instead.
                if (!string.IsNullOrWhiteSpace(_baseLayoutName))
                {
                    _design.Name = _baseLayoutName + " (" + shortName + ")";
                }
                else if (!string.IsNullOrWhiteSpace(_design.Name))
                {
                    int parenIndex = _design.Name.LastIndexOf('(');
                    if (parenIndex > 0 && _design.Name.EndsWith(")"))
                    {
                        _design.Name = _design.Name.Substring(0, parenIndex).Trim() + " (" + shortName + ")";
                    }
                    else
                    {
                        _design.Name = _design.Name + " (" + shortName + ")";
                    }
                }

                // Updates the matching EventLayouts entry so it shows the new name, size and
                // photo-slot count.
                var matchline = EventLayouts.FirstOrDefault(l => l.Id == _currentTemplateId);
                if (matchline != null)
                {
                    matchline.Name = _design.Name;
                    matchline.OutputKind = size.Name;
                    matchline.DimensionInfo = $"{_design.CanvasWidth}x{_design.CanvasHeight} px • {_design.Items.Count(i => i.Type == TemplateElementType.PhotoSlot)} ô ảnh";
                }

                // Spaces are removed before matching, so "2 x 6" also counts. Two-per-page
                // printing follows the paper and overrides any earlier manual choice.
                bool is2x6 = size.Name.Replace(" ", "").Contains("2x6", StringComparison.OrdinalIgnoreCase);
                _design.Print2PerPage = is2x6;
                if (ChkPrint2PerPage != null) ChkPrint2PerPage.IsChecked = is2x6;

                // The printer is chosen automatically only while none is set (index 0 or below).
                // A4 or names containing "Báo" select index 2, anything else selects 1, and only
                // index 2 sets the secondary-printer flag.
                if (_framePrinterIndex <= 0)
                {
                    bool isA4OrReport = size.Name.Contains("A4", StringComparison.OrdinalIgnoreCase) || size.Name.Contains("Báo", StringComparison.OrdinalIgnoreCase);
                    _framePrinterIndex = isA4OrReport ? 2 : 1;
                    
                    _isUpdatingUi = true;
                    if (CmbFramePrinter != null) CmbFramePrinter.SelectedIndex = _framePrinterIndex;
                    _isUpdatingUi = false;

                    _design.PrintToSecondaryPrinter = (_framePrinterIndex == 2);
                }

                UpdateTitleDisplay();
                UpdateCanvasMetrics(false);
                SyncSelectedPropertiesToUi();
            }
        }

        private void Resolution_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (_isUpdatingUi) return;
            if (CmbResolution.SelectedItem is ComboBoxItem item)
            {
                var content = item.Content?.ToString() ?? "";
                // Any item text containing "300" means 300 dpi; everything else means 600.
                // Choosing the current dpi again returns without change.
                int dpi = content.Contains("300") ? 300 : 600;
                if (_design.ResolutionDpi == dpi) return;

                int oldW = _design.CanvasWidth;
                int oldH = _design.CanvasHeight;

                // For a custom paper size, the code first looks for a standard size matching the
                // current pixel size and selects it under the guard flag.
                if (_design.PaperSize != null && _design.PaperSize.Name.StartsWith("Tùy chỉnh", StringComparison.OrdinalIgnoreCase))
                {
                    var matchingStd = MatchStandardPaperSize(oldW, oldH, null, _design.Print2PerPage, _design.Name, _framePrinterIndex);
                    if (matchingStd != null)
                    {
                        _design.PaperSize = matchingStd;
                        _isUpdatingUi = true;
                        if (CmbPaperSize != null)
                        {
                            CmbPaperSize.ItemsSource = PaperSizeDefinition.AllSizes;
                            CmbPaperSize.SelectedItem = matchingStd;
                        }
                        _isUpdatingUi = false;
                    }
                    else if (dpi == 600)
                    {
                        // With no match, going to 600 dpi doubles the base size. If the longer
                        // side would exceed 4800, a new custom size is made with its longer side
                        // at 2400 and each side at least 100. For example, base 3000×2000 doubles
                        // to 6000, so the shrink factor 0.8 gives 2400×1600.
                        int proposedW = _design.PaperSize.BaseWidth * 2;
                        int proposedH = _design.PaperSize.BaseHeight * 2;
                        int proposedMax = Math.Max(proposedW, proposedH);
                        
                        if (proposedMax > 4800)
                        {
                            double shrink = 2400.0 / Math.Max(_design.PaperSize.BaseWidth, _design.PaperSize.BaseHeight);
                            int cw = Math.Max(100, (int)Math.Round(_design.PaperSize.BaseWidth * shrink));
                            int ch = Math.Max(100, (int)Math.Round(_design.PaperSize.BaseHeight * shrink));
                            
                            var customSz = new PaperSizeDefinition($"Tùy chỉnh {cw} × {ch}", cw, ch);
                            _design.PaperSize = customSz;
                            _isUpdatingUi = true;
                            if (CmbPaperSize != null)
                            {
                                // The custom size is appended to the combo's list so that
                                // SelectedItem can find it.
                                CmbPaperSize.ItemsSource = PaperSizeDefinition.AllSizes.Concat(new[] { customSz }).ToList();
                                CmbPaperSize.SelectedItem = customSz;
                            }
                            _isUpdatingUi = false;
                        }
                    }
                }

                // The dpi is set after the paper-size changes so that the new
                // CanvasWidth/CanvasHeight reflect both.
                _design.ResolutionDpi = dpi;
                RescaleDesignItems(oldW, oldH, _design.CanvasWidth, _design.CanvasHeight);
                
                var matchline = EventLayouts.FirstOrDefault(l => l.Id == _currentTemplateId);
                if (matchline != null)
                {
                    // Keeps the previous OutputKind when PaperSize is null.
                    matchline.OutputKind = _design.PaperSize?.Name ?? matchline.OutputKind;
                    matchline.DimensionInfo = $"{_design.CanvasWidth}x{_design.CanvasHeight} px • {_design.Items.Count(i => i.Type == TemplateElementType.PhotoSlot)} ô ảnh";
                }

                UpdateTitleDisplay();
                UpdateCanvasMetrics(false);
                SyncSelectedPropertiesToUi();
            }
        }

        private void Orientation_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (_isUpdatingUi) return;
            // The old size is read before the orientation changes so that items can be rescaled
            // to the new canvas, as the pill buttons do.
            if (CmbOrientation.SelectedItem is ComboBoxItem item)
            {
                var content = item.Content?.ToString() ?? "";
                int oldW = _design.CanvasWidth;
                int oldH = _design.CanvasHeight;
                // Any item text without "Horizontal" maps to Vertical.
                _design.Orientation = content.Contains("Horizontal") ? "Horizontal" : "Vertical";
                RescaleDesignItems(oldW, oldH, _design.CanvasWidth, _design.CanvasHeight);
                UpdateOrientationPills();
                UpdateTitleDisplay();
                UpdateCanvasMetrics(false);
                SyncSelectedPropertiesToUi();
            }
        }

        private void DimensionUnits_Changed(object sender, SelectionChangedEventArgs e)
        {
            // Only reformats the displayed canvas size in the chosen unit; the design values stay
            // the same.
            if (!_isViewInitialized || _isUpdatingUi) return;
            TxtCanvasW.Text = FormatDimension(_design.CanvasWidth);
            TxtCanvasH.Text = FormatDimension(_design.CanvasHeight);
            SyncSelectedPropertiesToUi();
        }

        private void LayoutOption_Changed(object sender, RoutedEventArgs e)
        {
            if (_isUpdatingUi) return;
            // A null IsChecked counts as off.
            _design.Print2PerPage = ChkPrint2PerPage?.IsChecked ?? false;
        }

        private void CmbFramePrinter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_isViewInitialized || _isUpdatingUi) return;
            
            // Indexes other than 1 and 2, including -1 when nothing is selected, become 0. Only 2
            // sends the frame to the secondary printer.
            _framePrinterIndex = CmbFramePrinter.SelectedIndex switch
            {
                1 => 1,
                2 => 2,
                _ => 0
            };
            
            _design.PrintToSecondaryPrinter = (_framePrinterIndex == 2);
        }

        /// <summary>
        /// Targets are in design units, taken from the canvas and the selected item's size, and a
        /// null axis is left unchanged. For example, a 1200-wide canvas and a 400-wide item give a
        /// centre X of 400.
        /// </summary>
        private void AlignLeft_Click(object sender, RoutedEventArgs e) => AlignSelected(0, null, "Căn trái");
        private void AlignCenterH_Click(object sender, RoutedEventArgs e) => AlignSelected((_design.CanvasWidth - (_selectedItem?.Width ?? 0)) / 2.0, null, "Căn giữa ngang");
        private void AlignRight_Click(object sender, RoutedEventArgs e) => AlignSelected(_design.CanvasWidth - (_selectedItem?.Width ?? 0), null, "Căn phải");
        private void AlignTop_Click(object sender, RoutedEventArgs e) => AlignSelected(null, 0, "Căn trên");
        private void AlignMiddleV_Click(object sender, RoutedEventArgs e) => AlignSelected(null, (_design.CanvasHeight - (_selectedItem?.Height ?? 0)) / 2.0, "Căn giữa dọc");
        private void AlignBottom_Click(object sender, RoutedEventArgs e) => AlignSelected(null, _design.CanvasHeight - (_selectedItem?.Height ?? 0), "Căn dưới");
        /// <summary>
        /// Corner snaps are inset by CornerSnapMargin. Math.Max(0) keeps the position from going
        /// negative when the item plus the margin is wider or taller than the canvas.
        /// </summary>
        private void SnapCornerTopLeft_Click(object sender, RoutedEventArgs e) => AlignSelected(CornerSnapMargin, CornerSnapMargin, "Bám góc trên trái");
        private void SnapCornerTopRight_Click(object sender, RoutedEventArgs e) => AlignSelected(Math.Max(0.0, _design.CanvasWidth - (_selectedItem?.Width ?? 0) - CornerSnapMargin), CornerSnapMargin, "Bám góc trên phải");
        private void SnapCornerBottomLeft_Click(object sender, RoutedEventArgs e) => AlignSelected(CornerSnapMargin, Math.Max(0.0, _design.CanvasHeight - (_selectedItem?.Height ?? 0) - CornerSnapMargin), "Bám góc dưới trái");
        private void SnapCornerBottomRight_Click(object sender, RoutedEventArgs e) => AlignSelected(Math.Max(0.0, _design.CanvasWidth - (_selectedItem?.Width ?? 0) - CornerSnapMargin), Math.Max(0.0, _design.CanvasHeight - (_selectedItem?.Height ?? 0) - CornerSnapMargin), "Bám góc dưới phải");

        private void AlignSelected(double? x, double? y, string undoName)
        {
            // Does nothing, and saves no undo state, when nothing is selected, the selection has
            // no visual, or the item is locked.
            if (_selectedItem == null || _selectedVisual == null || _selectedItem.IsLocked) return;
            SaveUndoState(undoName);
            // Values are rounded to whole units, then the visual, property panel and adorner are
            // refreshed to match.
            if (x.HasValue) _selectedItem.X = Math.Round(x.Value);
            if (y.HasValue) _selectedItem.Y = Math.Round(y.Value);
            UpdateVisualPosition(_selectedVisual, _selectedItem);
            SyncSelectedPropertiesToUi();
            UpdateAdorner();
        }
    }
}
