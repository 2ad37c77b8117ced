/*
 * Implements the editor side of a photo-layout designer: it turns a saved template into an
 * editable design model and keeps the property panel in step with the selected element.
 * LoadFromTemplate picks a paper size and DPI, rescales the photo, overlay and QR slots onto the
 * new canvas, and then refreshes the combos, text boxes and event-layout list. Sizes are stored in
 * canvas pixels and shown in the unit chosen in CmbDimensionUnits through FormatDimension and
 * ParseDimension. Text edits go through ApplyLiveTextVisualUpdate, which can refit the box with
 * MeasureTightTextBoxSize. All programmatic UI writes set _isUpdatingUi so the change handlers at
 * the end ignore them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LandaLor.Controls;
using LandaLor.Models;
using LandaLor.Services;
using Microsoft.Win32;

namespace LandaLor.Views
{
    /// <summary>
    /// Photo Layout Editor — a professional WYSIWYG design studio for building
    /// photo booth frame overlays and capture slot coordinates.
    /// </summary>
    public partial class PhotoLayoutEditorView : System.Windows.Controls.UserControl
    {
        // ---- Edit existing template ----

        public void LoadFromTemplate(TemplateDefinition template)
        {
            // Id and printer index are taken first; the printer index is worked out again further
            // down once the paper size is known.
            _currentTemplateId = template.Id;
            _framePrinterIndex = template.PrinterIndex;

            // History from a previously open layout would not apply to the new design, so both
            // stacks are emptied before the model is replaced.
            _undoStack.Clear();
            _redoStack.Clear();
            UpdateUndoRedoButtons();

            _design = new TemplateDesignModel
            {
                Name = template.Name
            };

            // Strips a trailing parenthesised suffix to get the base name, e.g. "Wedding (2)"
            // gives "Wedding". A name starting with "(" has suffixIndex 0 and is kept whole, as is
            // any name not ending in ")".
            string rawTemplateName = template.Name ?? "Layout mới";
            int suffixIndex = rawTemplateName.LastIndexOf('(');
            _baseLayoutName = (suffixIndex > 0 && rawTemplateName.EndsWith(")"))
                ? rawTemplateName.Substring(0, suffixIndex).Trim()
                : rawTemplateName;

            // A square template counts as vertical because only a strictly wider template is
            // horizontal.
            bool isHorizontalLayout = template.Width > template.Height;
            _design.Orientation = isHorizontalLayout ? "Horizontal" : "Vertical";

            // Normalised key used for substring checks below, e.g. "2 x 6" becomes "2x6"; a null
            // OutputKind gives an empty key.
            string paperKey = (template.OutputKind ?? "").Replace(" ", "").Trim().ToLowerInvariant();
            PaperSizeDefinition matchedPaperSize = MatchStandardPaperSize(template.Width, template.Height, template.OutputKind, template.Print2PerPage, template.Name, template.PrinterIndex);

            PaperSizeDefinition paperSize;
            if (matchedPaperSize != null)
            {
                paperSize = matchedPaperSize;
                _design.PaperSize = paperSize;
                // Picks 600 DPI when the template says at least 450 DPI, or when its pixels are
                // much larger than the paper's base size. Example: base 1200×1800 gives spoolMax
                // 1800 and threshold round(2610) = 2610; a 2400×3600 template has actualMax 3600,
                // so 600 DPI is chosen.
                int spoolMax = Math.Max(paperSize.BaseWidth, paperSize.BaseHeight);
                int actualMax = Math.Max(template.Width, template.Height);
                _design.ResolutionDpi = (template.Dpi >= 450 || actualMax >= Math.Round(spoolMax * 1.45)) ? 600 : 300;
            }
            else
            {
                // No standard size matched, so a custom portrait size is built from the template:
                // shorter side becomes width, longer side height, each at least 100 px.
                int resolutionDpi = template.Dpi >= 450 ? 600 : 300;
                int printWidth = Math.Max(100, Math.Min(template.Width, template.Height));
                int printHeight = Math.Max(100, Math.Max(template.Width, template.Height));
                // Caps the long side at 4800 and scales the short side by the same factor.
                // Example: 3000×6000 gives scale 0.8, so 2400×4800.
                if (printHeight > 4800)
                {
                    double scale = 4800.0 / printHeight;
                    printWidth = Math.Max(100, (int)Math.Round(printWidth * scale));
                    printHeight = 4800;
                }

                // At 600 DPI the stored base size is half the pixel size, so the same 2400×4800
                // becomes a 1200×2400 paper definition; at 300 DPI it is kept as is.
                int spoolWidth = resolutionDpi == 600 ? Math.Max(100, (int)Math.Round(printWidth / 2.0)) : printWidth;
                int spoolHeight = resolutionDpi == 600 ? Math.Max(100, (int)Math.Round(printHeight / 2.0)) : printHeight;

                paperSize = new PaperSizeDefinition($"Tùy chỉnh {spoolWidth} × {spoolHeight}", spoolWidth, spoolHeight);
                _design.PaperSize = paperSize;
                _design.ResolutionDpi = resolutionDpi;
            }

            // A 2x6 key or paper name always turns on two-per-page printing, even if the template
            // had it off.
            bool is2x6Layout = paperKey.Contains("2x6") || (paperSize?.Name?.Contains("2x6", StringComparison.OrdinalIgnoreCase) ?? false);
            _design.Print2PerPage = template.Print2PerPage || is2x6Layout;

            _framePrinterIndex = template.PrinterIndex;
            // Only an unset index (zero or less) is guessed: 2 when the paper, output kind or name
            // mentions A4 or the name contains the listed word, otherwise 1.
            if (_framePrinterIndex <= 0)
            {
                bool is4x6OrSurePrint = (paperSize?.Name?.Contains("A4", StringComparison.OrdinalIgnoreCase) ?? false) ||
                                        paperKey.Contains("a4") ||
                                        (template.Name?.Contains("A4", StringComparison.OrdinalIgnoreCase) ?? false) ||
                                        (template.Name?.Contains("báo", StringComparison.OrdinalIgnoreCase) ?? false);

                _framePrinterIndex = is4x6OrSurePrint ? 2 : 1;
            }
            _design.PrintToSecondaryPrinter = (_framePrinterIndex == 2);

            // Suppresses the selection and text-changed handlers while the controls are filled in,
            // so loading does not count as a user edit; finally clears the flag even if a control
            // throws.
            _isUpdatingUi = true;
            try
            {
                if (CmbPaperSize != null && paperSize != null)
                {
                    // A custom paper size is not in AllSizes, so it is appended to a copy of the
                    // list; without this SelectedItem could not find it.
                    CmbPaperSize.ItemsSource = PaperSizeDefinition.AllSizes.Contains(paperSize)
                        ? PaperSizeDefinition.AllSizes
                        : PaperSizeDefinition.AllSizes.Concat(new[] { paperSize }).ToList();
                    CmbPaperSize.SelectedItem = paperSize;
                }
                if (CmbOrientation != null) CmbOrientation.SelectedIndex = isHorizontalLayout ? 1 : 0;
                UpdateOrientationPills();
                if (CmbResolution != null) CmbResolution.SelectedIndex = (_design.ResolutionDpi == 600 ? 1 : 0);

                // Canvas size text goes through FormatDimension, so it appears in the unit
                // currently chosen.
                if (TxtCanvasW != null) TxtCanvasW.Text = FormatDimension(_design.CanvasWidth);
                if (TxtCanvasH != null) TxtCanvasH.Text = FormatDimension(_design.CanvasHeight);
                if (ChkPrint2PerPage != null) ChkPrint2PerPage.IsChecked = _design.Print2PerPage;
                // Index 2 for the secondary printer, 1 for everything else.
                if (CmbFramePrinter != null) CmbFramePrinter.SelectedIndex = _framePrinterIndex == 2 ? 2 : 1;
            }
            finally { _isUpdatingUi = false; }

            UpdateTitleDisplay();

            // Saved slots are in the template's pixel space; they are rescaled to the canvas the
            // chosen paper and DPI produce. Example: template width 1200 and canvas width 2400
            // give scaleX 2, so a slot at Left 100 goes to X 200. A zero size on either side
            // leaves a factor of 1.
            int newCanvasWidth = _design.CanvasWidth;
            int newCanvasHeight = _design.CanvasHeight;
            double scaleX = (template.Width > 0 && newCanvasWidth > 0) ? ((double)newCanvasWidth / template.Width) : 1.0;
            double scaleY = (template.Height > 0 && newCanvasHeight > 0) ? ((double)newCanvasHeight / template.Height) : 1.0;

            // SlotIndex keeps the template's photo number, which the slot combo later shows as a
            // 1-based index.
            foreach (var slot in template.PhotoSlots)
            {
                _design.Items.Add(new TemplateItemModel
                {
                    Name = $"Photo {slot.PhotoNumber}",
                    Type = TemplateElementType.PhotoSlot,
                    SlotIndex = slot.PhotoNumber,
                    X = Math.Round(slot.Left * scaleX), Y = Math.Round(slot.Top * scaleY),
                    Width = Math.Round(slot.Width * scaleX), Height = Math.Round(slot.Height * scaleY),
                    Rotation = slot.Rotation,
                    KeepAspectRatio = false
                });
            }

            // The overlay is added only when its resolved file exists. It becomes a locked image
            // covering the whole canvas, added after the photo slots and before the QR codes.
            if (!string.IsNullOrEmpty(template.OverlayPath) && System.IO.File.Exists(AppPaths.ResolveAssetPath(template.OverlayPath)))
            {
                string resolvedMainPath = AppPaths.ResolveAssetPath(template.OverlayPath);
                string resolvedBgPath = !string.IsNullOrWhiteSpace(template.OriginalOverlayPath) ? AppPaths.ResolveAssetPath(template.OriginalOverlayPath) : "";
                // The original-frame path prefers the separate original overlay file when it
                // exists, otherwise it falls back to the main overlay; with no overlay it is
                // cleared.
                _originalFramePath = !string.IsNullOrWhiteSpace(resolvedBgPath) && System.IO.File.Exists(resolvedBgPath) ? resolvedBgPath : resolvedMainPath;

                _design.Items.Add(new TemplateItemModel
                {
                    Name = "Khung viền Overlay",
                    Type = TemplateElementType.Image,
                    ImagePath = resolvedMainPath,
                    X = 0, Y = 0,
                    Width = newCanvasWidth, Height = newCanvasHeight,
                    KeepAspectRatio = false, IsLocked = true
                });
            }
            else
            {
                _originalFramePath = null;
            }

            // QR slots use the same scale factors as photo slots but keep their aspect ratio.
            foreach (var qr in template.QrSlots)
            {
                _design.Items.Add(new TemplateItemModel
                {
                    Type = TemplateElementType.QrCode, Name = "Mã QR",
                    X = Math.Round(qr.Left * scaleX), Y = Math.Round(qr.Top * scaleY),
                    Width = Math.Round(qr.Width * scaleX), Height = Math.Round(qr.Height * scaleY),
                    Rotation = qr.Rotation, KeepAspectRatio = true
                });
            }

            if (LstEventLayouts != null)
            {
                _isUpdatingUi = true;
                try
                {
                    // The template is matched to the event list by a case-insensitive Id; if it is
                    // not there it is added, so the list always shows the layout being edited as
                    // selected.
                    var existingLayout = EventLayouts.FirstOrDefault(l => l.Id.Equals(template.Id, StringComparison.OrdinalIgnoreCase));
                    if (existingLayout == null)
                    {
                        existingLayout = new EventLayoutItem
                        {
                            Id = template.Id ?? "", Name = template.Name ?? "Layout mới",
                            Template = template, OutputKind = template.OutputKind ?? "4x6",
                            DimensionInfo = $"{template.Width}x{template.Height} px • {template.PhotoSlots.Count} ô ảnh"
                        };
                        EventLayouts.Add(existingLayout);
                    }
                    LstEventLayouts.SelectedItem = existingLayout;
                    LstEventLayouts.ScrollIntoView(existingLayout);
                }
                finally { _isUpdatingUi = false; }
            }

            // Zoom is reset and the canvas re-fitted to the view after all items exist.
            _zoomMultiplier = 1.0;
            UpdateCanvasMetrics(rebuild: true);
            UpdatePasteOverlayButtonVisual();
        }

        private void LoadDefaultA4Layout()
        {
            // Clearing the template id means the design is treated as a new layout rather than an
            // edit of a stored one.
            _currentTemplateId = null;
            _design.Name = "Layout mới";
            _design.Items.Clear();
            RebuildCanvas();
        }

        // ---- Unit conversions & UI synchronizations ----

        private string FormatDimension(double pixels)
        {
            // NaN or infinite input shows "0" instead of an unreadable number.
            if (double.IsNaN(pixels) || double.IsInfinity(pixels)) return "0";

            int unitIndex = CmbDimensionUnits?.SelectedIndex ?? 0;
            // DPI falls back to 300 when there is no design or its DPI is not positive, so the
            // division below never uses zero.
            double dpi = _design?.ResolutionDpi > 0 ? _design.ResolutionDpi : 300.0;

            string formattedString;
            // Index 0 is pixels, 1 inches, 2 centimetres, 3 millimetres; output always uses
            // invariant culture. Example at 300 DPI, 600 px: 2.00", 5.1 cm, 51 mm or 600.
            switch (unitIndex)
            {
                case 1: // Inches
                    double inches = pixels / dpi;
                    formattedString = inches.ToString("F2", CultureInfo.InvariantCulture) + "\"";
                    break;
                case 2: // Centimeters
                    double cm = pixels / dpi * 2.54;
                    formattedString = cm.ToString("F1", CultureInfo.InvariantCulture) + " cm";
                    break;
                case 3: // Millimeters
                    double mm = Math.Round(pixels / dpi * 25.4);
                    formattedString = mm.ToString("F0", CultureInfo.InvariantCulture) + " mm";
                    break;
                default: // Pixels
                    formattedString = ((int)Math.Round(pixels)).ToString(CultureInfo.InvariantCulture);
                    break;
            }
            return formattedString;
        }

        /// <summary>
        /// Reverses FormatDimension: removes unit marks, parses the number and converts it to
        /// pixels with the same DPI rule. Anything that cannot be read, and any exception, returns
        /// fallback.
        /// </summary>
        private double ParseDimension(string text, double fallback)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(text)) return fallback;
                string cleaned = text.Replace("\"", "").Replace("cm", "").Replace("mm", "").Replace("px", "").Trim();

                double parsedValue;
                // Invariant culture is tried first, then the current culture, so input such as
                // "2,5" can still be read under a locale that uses a comma decimal.
                if (!double.TryParse(cleaned, NumberStyles.Float, CultureInfo.InvariantCulture, out parsedValue))
                {
                    if (!double.TryParse(cleaned, out parsedValue)) return fallback;
                }

                if (double.IsNaN(parsedValue) || double.IsInfinity(parsedValue)) return fallback;

                int unitIndex = CmbDimensionUnits?.SelectedIndex ?? 0;
                double dpi = _design?.ResolutionDpi > 0 ? _design.ResolutionDpi : 300.0;

                // The entered number is taken in the selected unit, whatever mark was typed.
                // Example at 300 DPI: "2\"" gives 600 px and "50 mm" gives about 590.55 px; the
                // result is not rounded.
                switch (unitIndex)
                {
                    case 1: // Inches
                        return parsedValue * dpi;
                    case 2: // Centimeters
                        return parsedValue / 2.54 * dpi;
                    case 3: // Millimeters
                        return parsedValue / 25.4 * dpi;
                    default:
                        return parsedValue;
                }
            }
            catch { return fallback; }
        }

        /// <summary>
        /// Copies every property of the selected element into the panel controls and shows only the
        /// sections that apply to its type. Does nothing when nothing is selected.
        /// </summary>
        private void SyncSelectedPropertiesToUi()
        {
            if (_selectedItem == null) return;

            _isUpdatingUi = true;
            try
            {
                if (BorderSelectedBadge != null)
                    BorderSelectedBadge.Background = _selectedItem.BadgeBackground;
                if (TxtSelectedBadge != null)
                    TxtSelectedBadge.Text = _selectedItem.DisplayBadge;
                if (TxtSelectedName != null)
                    TxtSelectedName.Text = _selectedItem.Name;
                if (TxtSelectedType != null)
                    TxtSelectedType.Text = _selectedItem.IsLocked ? $"{_selectedItem.TypeShortLabel} · Đã khóa" : _selectedItem.TypeShortLabel;

                if (QuickLockIconPath != null)
                    QuickLockIconPath.Stroke = _selectedItem.LockBrush;

                if (TxtPosX != null) TxtPosX.Text = FormatDimension(_selectedItem.X);
                if (TxtPosY != null) TxtPosY.Text = FormatDimension(_selectedItem.Y);
                if (TxtSizeW != null) TxtSizeW.Text = FormatDimension(_selectedItem.Width);
                if (TxtSizeH != null) TxtSizeH.Text = FormatDimension(_selectedItem.Height);
                // Rotation is shown as a whole number of degrees.
                if (TxtRotate != null) TxtRotate.Text = ((int)Math.Round(_selectedItem.Rotation)).ToString();
                if (TglKeepAspect != null) TglKeepAspect.IsChecked = _selectedItem.KeepAspectRatio;

                // Opacity is stored as 0–1 and shown as a percentage, e.g. 0.85 becomes 85.
                if (SldOpacity != null) SldOpacity.Value = Math.Round(_selectedItem.Opacity * 100.0);
                if (TxtOpacityVal != null) TxtOpacityVal.Text = $"{Math.Round(_selectedItem.Opacity * 100.0)}%";
                if (SldStrokeWidth != null) SldStrokeWidth.Value = _selectedItem.StrokeWidth;
                if (TxtStrokeVal != null) TxtStrokeVal.Text = $"{(int)Math.Round(_selectedItem.StrokeWidth)} px";
                if (TglDropShadow != null) TglDropShadow.IsChecked = _selectedItem.HasShadow;

                if (PanelPhotoProps != null)
                {
                    if (_selectedItem.Type == TemplateElementType.PhotoSlot)
                    {
                        PanelPhotoProps.Visibility = Visibility.Visible;
                        if (CmbSlotNumber != null)
                        {
                            // SlotIndex is 1-based while the combo index is 0-based, clamped to
                            // the items present, e.g. SlotIndex 5 with 4 entries selects index 3.
                            int maxIndex = Math.Max(0, CmbSlotNumber.Items.Count - 1);
                            CmbSlotNumber.SelectedIndex = Math.Clamp(_selectedItem.SlotIndex - 1, 0, maxIndex);
                        }
                    }
                    else
                    {
                        PanelPhotoProps.Visibility = Visibility.Collapsed;
                    }
                }

                bool isImageProps = _selectedItem.Type == TemplateElementType.Image;
                if (PanelImageProps != null)
                {
                    PanelImageProps.Visibility = isImageProps ? Visibility.Visible : Visibility.Collapsed;
                    if (isImageProps)
                    {
                        StyleToggleBtn(BtnImageFlipH, _selectedItem.FlipHorizontal);
                        StyleToggleBtn(BtnImageFlipV, _selectedItem.FlipVertical);
                        if (SldImageCornerRadius != null)
                            SldImageCornerRadius.Value = Math.Clamp(_selectedItem.CornerRadiusPercent, 0, 50);
                    }
                }

                if (PanelStrokeColorRow != null)
                {
                    // The stroke colour row appears only for a stroke wider than 0.1 px, but its
                    // text and preview are always updated.
                    PanelStrokeColorRow.Visibility = _selectedItem.StrokeWidth > 0.1 ? Visibility.Visible : Visibility.Collapsed;
                    Color effectiveStroke = ResolveEffectiveStrokeColor(_selectedItem);
                    // The hex text drops the alpha channel, showing only red, green and blue.
                    string hexStr = $"#{effectiveStroke.R:X2}{effectiveStroke.G:X2}{effectiveStroke.B:X2}";
                    if (TxtStrokeColorHex != null) TxtStrokeColorHex.Text = hexStr;
                    if (BorderStrokeColorPreview != null) BorderStrokeColorPreview.Background = new SolidColorBrush(effectiveStroke);
                }

                // --- Photo Slot Aspect Ratio Tools ---
                if (PanelPhotoRatioTools != null)
                    PanelPhotoRatioTools.Visibility = (_selectedItem.Type == TemplateElementType.Text) ? Visibility.Collapsed : Visibility.Visible;

                // --- Text Studio ---
                bool isText = _selectedItem.Type == TemplateElementType.Text;
                if (PanelTextProps != null)
                {
                    PanelTextProps.Visibility = isText ? Visibility.Visible : Visibility.Collapsed;
                    if (isText)
                    {
                        // Text is written only when it differs, which avoids resetting the box's
                        // caret while typing.
                        if (TxtTextContent != null && TxtTextContent.Text != _selectedItem.TextContent)
                            TxtTextContent.Text = _selectedItem.TextContent;

                        if (CmbTextFont != null)
                        {
                            var currentFonts = CmbTextFont.ItemsSource as IEnumerable<string>;
                            var match = currentFonts?.FirstOrDefault(f => string.Equals(f, _selectedItem.FontFamily, StringComparison.OrdinalIgnoreCase));

                            // If the element's font is not in the list, possibly because a font
                            // search has filtered it, a non-empty search is cleared and the full
                            // font list restored before looking again.
                            if (match == null)
                            {
                                if (!string.IsNullOrWhiteSpace(TxtTextFontSearch?.Text))
                                {
                                    TxtTextFontSearch.Text = "";
                                    if (TxtTextFontSearchHint != null)
                                        TxtTextFontSearchHint.Visibility = Visibility.Visible;
                                    CmbTextFont.ItemsSource = _allAvailableTextFonts;
                                    match = _allAvailableTextFonts.FirstOrDefault(f => string.Equals(f, _selectedItem.FontFamily, StringComparison.OrdinalIgnoreCase));
                                }
                            }

                            // If the font is still unknown, the first listed font is selected so
                            // the combo never shows an empty selection.
                            CmbTextFont.SelectedItem = match ?? (CmbTextFont.ItemsSource as IEnumerable<string>)?.FirstOrDefault();
                        }

                        // Displayed size is clamped to 8–600 and rounded; the slider is clamped
                        // again to its own limits.
                        int displayFontSize = (int)Math.Round(Math.Clamp(_selectedItem.FontSize, 8.0, 600.0));
                        if (TxtTextFontSize != null) TxtTextFontSize.Text = displayFontSize.ToString(CultureInfo.InvariantCulture);
                        if (SldTextFontSize != null) SldTextFontSize.Value = Math.Clamp((double)displayFontSize, SldTextFontSize.Minimum, SldTextFontSize.Maximum);

                        UpdateTextStyleButtonHighlights();

                        string hex = $"#{_selectedItem.TextColor.R:X2}{_selectedItem.TextColor.G:X2}{_selectedItem.TextColor.B:X2}";
                        if (TxtTextColorHex != null) TxtTextColorHex.Text = hex;
                        if (BorderTextColorPreview != null) BorderTextColorPreview.Background = new SolidColorBrush(_selectedItem.TextColor);
                    }
                }
            }
            finally { _isUpdatingUi = false; }
        }

        /// <summary>
        /// Marks the bold, italic, underline and alignment buttons so only the active alignment is
        /// highlighted.
        /// </summary>
        private void UpdateTextStyleButtonHighlights()
        {
            if (_selectedItem == null) return;
            StyleToggleBtn(BtnTextBold, _selectedItem.IsBold);
            StyleToggleBtn(BtnTextItalic, _selectedItem.IsItalic);
            StyleToggleBtn(BtnTextUnderline, _selectedItem.IsUnderline);
            StyleToggleBtn(BtnTextAlignLeft, _selectedItem.TextAlignment == TextAlignment.Left);
            StyleToggleBtn(BtnTextAlignCenter, _selectedItem.TextAlignment == TextAlignment.Center);
            StyleToggleBtn(BtnTextAlignRight, _selectedItem.TextAlignment == TextAlignment.Right);
        }

        private static void StyleToggleBtn(Button btn, bool active)
        {
            if (btn == null) return;
            // Clears any locally set colours so the button's style applies again, and records the
            // state in Tag as "Active" or null.
            btn.ClearValue(Button.BackgroundProperty);
            btn.ClearValue(Button.ForegroundProperty);
            btn.ClearValue(Button.BorderBrushProperty);
            btn.Tag = active ? "Active" : null;
        }

        /// <summary>
        /// Measures a text box big enough to hold the text with padding for italic lean, underline
        /// and stroke. Empty text is measured as "Ag" so the box keeps a line's height.
        /// </summary>
        public static Size MeasureTightTextBoxSize(string text, System.Windows.Media.FontFamily fontFamily, double fontSize, bool isBold, bool isItalic, double strokeWidth = 0, double? maxTextWidth = null, bool isUnderline = false)
        {
            string safeText = string.IsNullOrEmpty(text) ? "Ag" : text;
            double safeFontSize = Math.Clamp(fontSize, 8.0, 600.0);

            var typeface = new Typeface(
                fontFamily ?? new System.Windows.Media.FontFamily("Segoe UI"),
                isItalic ? System.Windows.FontStyles.Italic : System.Windows.FontStyles.Normal,
                isBold ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal,
                System.Windows.FontStretches.Normal);

            var ft = new FormattedText(
                safeText,
                CultureInfo.CurrentUICulture,
                System.Windows.FlowDirection.LeftToRight,
                typeface,
                safeFontSize,
                System.Windows.Media.Brushes.Black,
                1.0);

            // Wrapping is applied only for a limit wider than CornerSnapMargin; otherwise the text
            // is measured on one line.
            if (maxTextWidth.HasValue && maxTextWidth.Value > CornerSnapMargin)
            {
                ft.MaxTextWidth = maxTextWidth.Value;
            }

            // Padding grows with font size. Example at size 100, no italic, no underline, no
            // stroke: side padding max(14, 24) = 24 and vertical padding max(8, 14) = 14.
            double italicOverhangW = isItalic ? Math.Ceiling(safeFontSize * 0.14) : 0;
            double underlineExtraHeight = isUnderline ? Math.Ceiling(Math.Max(4.0, safeFontSize * 0.16)) : 0;

            double sidePaddingPerSide = Math.Ceiling(Math.Max(14.0, safeFontSize * 0.24) + italicOverhangW + (strokeWidth * 2.0));
            double typographicPaddingY = Math.Ceiling(Math.Max(8.0, safeFontSize * 0.14) + underlineExtraHeight + (strokeWidth * 2.0));

            // Width includes trailing spaces, takes 4% extra and adds the side padding once, with
            // a 40 px minimum; height adds the vertical padding, minimum 24. Example: ink width
            // 300 at size 100 gives ceil(312 + 24) = 336.
            double rawInkWidth = Math.Max(ft.WidthIncludingTrailingWhitespace, ft.Width);
            double safeWidth = Math.Max(40.0, Math.Ceiling((rawInkWidth * 1.04) + sidePaddingPerSide));
            double safeHeight = Math.Max(24.0, Math.Ceiling(ft.Height + typographicPaddingY));

            return new Size(safeWidth, safeHeight);
        }

        /// <summary>
        /// Resizes a text item to its measured content, wrapping at 92% of the canvas width but
        /// never below 120 px. Non-text items are left unchanged.
        /// </summary>
        private void FitTextBoxToContent(TemplateItemModel item, bool preserveAnchor)
        {
            if (item.Type != TemplateElementType.Text) return;

            double maxRenderWidth = Math.Max(120.0, _design.CanvasWidth * 0.92);

            System.Windows.Media.FontFamily previewFam = ResolveEditorFontFamily(item.FontFamily);
            Size fitted = MeasureTightTextBoxSize(item.TextContent, previewFam, item.FontSize, item.IsBold, item.IsItalic, item.StrokeWidth, maxRenderWidth, item.IsUnderline);

            double oldX = item.X;
            double oldY = item.Y;
            double oldWidth = item.Width;
            double oldHeight = item.Height;

            item.Width = Math.Round(fitted.Width);
            item.Height = Math.Round(fitted.Height);

            // With preserveAnchor, the box is moved so the edge matching its alignment stays put
            // and the vertical centre stays the same. Example: X 100, width 300 shrinking to 200:
            // left keeps 100, right gives 200, centre gives 150.
            if (preserveAnchor && oldWidth > 0 && oldHeight > 0)
            {
                double anchorAlignedX;
                switch (item.TextAlignment)
                {
                    case TextAlignment.Left:
                        anchorAlignedX = oldX;
                        break;
                    case TextAlignment.Right:
                        anchorAlignedX = oldX + oldWidth - item.Width;
                        break;
                    default:
                        anchorAlignedX = oldX + (oldWidth - item.Width) / 2.0;
                        break;
                }
                double anchorAlignedY = oldY + (oldHeight - item.Height) / 2.0;

                // The moved box is clamped inside the canvas; if it is larger than the canvas it
                // is pinned at 0.
                item.X = Math.Round(Math.Clamp(anchorAlignedX, 0, Math.Max(0, _design.CanvasWidth - item.Width)));
                item.Y = Math.Round(Math.Clamp(anchorAlignedY, 0, Math.Max(0, _design.CanvasHeight - item.Height)));
            }
        }

        /// <summary>
        /// Uses the item's stroke colour when it is set and not fully transparent; otherwise text
        /// gets a contrasting outline and other types get white.
        /// </summary>
        private static Color ResolveEffectiveStrokeColor(TemplateItemModel item)
        {
            bool hasCustomStroke = item.StrokeColor != Colors.Transparent && item.StrokeColor.A > 0;
            if (hasCustomStroke) return item.StrokeColor;

            if (item.Type == TemplateElementType.Text)
            {
                // Perceived brightness from the standard 0.299/0.587/0.114 luma weights; white
                // text gives 1.0, above 0.65, so a dark outline is used, while black text gives 0
                // and a white outline.
                double calcLum = (0.299 * item.TextColor.R + 0.587 * item.TextColor.G + 0.114 * item.TextColor.B) / 255.0;
                return calcLum > 0.65 ? Color.FromRgb(0x0F, 0x17, 0x2A) : Colors.White;
            }
            return Colors.White;
        }

        /// <summary>
        /// Pushes the selected text item's properties onto its on-canvas visual. Only works when
        /// the selected visual is an OutlinedTextVisual.
        /// </summary>
        private void ApplyLiveTextVisualUpdate(bool autoFitBox = false)
        {
            if (_selectedItem == null || !(_selectedVisual is OutlinedTextVisual visual)) return;

            visual.Text = _selectedItem.TextContent;
            visual.FontFamily = ResolveEditorFontFamily(_selectedItem.FontFamily);
            // The model stores canvas pixels, but the visual is drawn at display scale, so font
            // size and stroke are multiplied by _canvasDisplayScale, with a 4 px floor on font
            // size.
            visual.FontSize = Math.Max(4.0, _selectedItem.FontSize * _canvasDisplayScale);
            visual.FillBrush = new SolidColorBrush(_selectedItem.TextColor);
            visual.StrokeBrush = new SolidColorBrush(ResolveEffectiveStrokeColor(_selectedItem));
            visual.StrokeWidth = Math.Max(0.0, _selectedItem.StrokeWidth * _canvasDisplayScale);
            visual.FontWeight = _selectedItem.IsBold ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal;
            visual.FontStyle = _selectedItem.IsItalic ? System.Windows.FontStyles.Italic : System.Windows.FontStyles.Normal;
            visual.IsUnderline = _selectedItem.IsUnderline;
            visual.TextAlignment = _selectedItem.TextAlignment;

            // After refitting, the visual, the selection adorner and the four geometry boxes are
            // updated to the new bounds; the boxes are written under _isUpdatingUi so their
            // handlers do not react.
            if (autoFitBox)
            {
                FitTextBoxToContent(_selectedItem, true);
                UpdateVisualPosition(_selectedVisual, _selectedItem);
                UpdateAdorner();

                _isUpdatingUi = true;
                try
                {
                    if (TxtPosX != null) TxtPosX.Text = FormatDimension(_selectedItem.X);
                    if (TxtPosY != null) TxtPosY.Text = FormatDimension(_selectedItem.Y);
                    if (TxtSizeW != null) TxtSizeW.Text = FormatDimension(_selectedItem.Width);
                    if (TxtSizeH != null) TxtSizeH.Text = FormatDimension(_selectedItem.Height);
                }
                finally { _isUpdatingUi = false; }
            }

            // The layer name follows the text: line breaks become spaces and anything over 26
            // characters is cut, e.g. a 30-character text becomes its first 26 characters plus
            // "…"; blank text gives "Văn bản".
            _selectedItem.Name = !string.IsNullOrWhiteSpace(_selectedItem.TextContent)
                                  ? (_selectedItem.TextContent.Replace("\r", " ").Replace("\n", " ").Trim() is var te && te.Length > 26 ? te.Substring(0, 26) + "…" : te)
                                  : "Văn bản";

            if (TxtSelectedName != null)
                TxtSelectedName.Text = _selectedItem.Name;
        }

        /// <summary>
        /// Shared path for font size changes from the slider and the text box; each caller can skip
        /// the control that raised the change.
        /// </summary>
        private void SetSelectedTextFontSize(double newSize, bool saveUndo, bool updateTextBox = true, bool updateSlider = true)
        {
            if (_selectedItem == null || _selectedItem.Type != TemplateElementType.Text) return;

            // Size is clamped to 8–600 and rounded, e.g. 12.4 becomes 12. An unchanged result
            // returns before an undo state is saved or anything is redrawn.
            double sanitized = Math.Round(Math.Clamp(newSize, 8.0, 600.0));
            if (Math.Abs(sanitized - _selectedItem.FontSize) < 0.01) return;

            if (saveUndo) SaveUndoState("Đổi cỡ chữ");

            _selectedItem.FontSize = sanitized;
            ApplyLiveTextVisualUpdate(autoFitBox: true);

            _isUpdatingUi = true;
            try
            {
                if (updateTextBox && TxtTextFontSize != null)
                    TxtTextFontSize.Text = ((int)sanitized).ToString(CultureInfo.InvariantCulture);
                if (updateSlider && SldTextFontSize != null)
                    SldTextFontSize.Value = Math.Clamp(sanitized, SldTextFontSize.Minimum, SldTextFontSize.Maximum);
            }
            finally { _isUpdatingUi = false; }
        }

        /// <summary>
        /// Each keystroke updates the model and refits the box without saving an undo state.
        /// </summary>
        private void TextContent_Changed(object sender, TextChangedEventArgs e)
        {
            if (_isUpdatingUi || _selectedItem == null || _selectedItem.Type != TemplateElementType.Text || TxtTextContent == null) return;
            _selectedItem.TextContent = TxtTextContent.Text;
            ApplyLiveTextVisualUpdate(autoFitBox: true);
        }

        /// <summary>
        /// An undo state is saved before the new font is applied; an empty or non-string selection
        /// is ignored.
        /// </summary>
        private void TextFont_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (_isUpdatingUi || _selectedItem == null || _selectedItem.Type != TemplateElementType.Text) return;
            if (CmbTextFont?.SelectedItem is string fam && !string.IsNullOrWhiteSpace(fam))
            {
                SaveUndoState("Đổi phông chữ");
                _selectedItem.FontFamily = fam;
                ApplyLiveTextVisualUpdate(autoFitBox: true);
            }
        }

        private void TextFontSize_Changed(object sender, TextChangedEventArgs e)
        {
            if (_isUpdatingUi || _selectedItem == null || _selectedItem.Type != TemplateElementType.Text || TxtTextFontSize == null) return;
            // Only a complete value within 8–600 is applied; partial or out-of-range input is left
            // in the box without changing the model. The undo state is not saved here and the text
            // box is not rewritten, so typing is not disturbed.
            if (double.TryParse(TxtTextFontSize.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double size) && size >= 8.0 && size <= 600.0)
            {
                SetSelectedTextFontSize(size, false, updateTextBox: false, updateSlider: true);
            }
        }
    }
}
