/*
 * Builds the template preview cards and drives the template builder and event admin actions of the
 * main window. CreateTemplateCard reuses a cached thumbnail when the overlay file, size and id are
 * unchanged, and otherwise asks RenderTemplateCardThumbnail to draw a paper card with numbered
 * slot placeholders and small icons, with the PNG frame on top. The builder handlers share
 * CustomFramePath, CustomSlots and the related Custom* properties: a frame is copied into the user
 * folder, slots are detected from transparency or laid out by grid, then edited and saved. Saving
 * persists the template, adds its card, attaches it to the selected event and starts a background
 * cloud push. The event handlers add to _allEvents, save, rebuild the event list and then select
 * the event.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Dynamic;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Encodings.Web;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Xps;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using LandaLor.Models;
using LandaLor.Services;
using Microsoft.Win32;
using WindowsControl = System.Windows.Controls.Control;
using WpfBrush = System.Windows.Media.Brush;
using WpfColor = System.Windows.Media.Color;
using WpfFontFamily = System.Windows.Media.FontFamily;
using WpfHorizontalAlignment = System.Windows.HorizontalAlignment;
using WpfPoint = System.Windows.Point;
using WpfSize = System.Windows.Size;
using WpfVerticalAlignment = System.Windows.VerticalAlignment;

namespace LandaLor;

public partial class MainWindow : System.Windows.Window, System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// Returns a card for the template, drawing its thumbnail only on a cache miss. The overlay's
    /// last write time is part of the cache key, so replacing the PNG on disk gives a new key and a
    /// fresh render instead of a stale image.
    /// </summary>
    public LandaLor.Models.TemplateCard CreateTemplateCard(LandaLor.Models.TemplateDefinition template)
    {
        string resolvedPath = LandaLor.Services.AppPaths.ResolveAssetPath(template.OverlayPath);
        // Stays 0 when the overlay file is missing or its timestamp cannot be read, so every such
        // template shares the "no file" variant of its key.
        long modifiedTicks = 0;
        try
        {
            if (System.IO.File.Exists(resolvedPath))
            {
                modifiedTicks = System.IO.File.GetLastWriteTimeUtc(resolvedPath).Ticks;
            }
        }
        catch
        {
        }

        // Changing the id, overlay path, width, height or file time changes the key. For example,
        // resizing a template from 1200x1800 to 1800x1200 misses the cache and forces a new
        // render.
        string cacheKey = $"v3_1080_{template.Id}_{template.OverlayPath}_{template.Width}_{template.Height}_{modifiedTicks}";
        if (_templateThumbnailCache.TryGetValue(cacheKey, out var cachedThumbnail))
        {
            return new LandaLor.Models.TemplateCard(template, cachedThumbnail);
        }

        // A null result is not cached, so a template whose render failed is retried on the next
        // call rather than staying blank.
        var thumbnail = RenderTemplateCardThumbnail(template);
        if (thumbnail != null)
        {
            _templateThumbnailCache[cacheKey] = thumbnail;
        }
        return new LandaLor.Models.TemplateCard(template, thumbnail);
    }

    /// <summary>
    /// Draws the thumbnail in layers: paper background, numbered slot placeholders, camera icon,
    /// album badge, optional title, and last the frame overlay, so the frame's transparent holes
    /// show the placeholders beneath. Any exception falls back to the overlay image alone, or null
    /// when the file is missing.
    /// </summary>
    private System.Windows.Media.Imaging.BitmapSource? RenderTemplateCardThumbnail(LandaLor.Models.TemplateDefinition template)
    {
        try
        {
            string path = LandaLor.Services.AppPaths.ResolveAssetPath(template.OverlayPath);
            System.Windows.Media.Imaging.BitmapSource? frame = null;

            if (System.IO.File.Exists(path))
            {
                // decode overlay frame at high resolution
                int decodeLimit = (template.Width > 0 && template.Height > 0)
                    ? (int)System.Math.Clamp(1080.0 * template.Width / System.Math.Max(template.Width, template.Height), 120, 1080)
                    : 1080;
                // The limit passed to LoadBitmap scales with the template's width so that the long
                // side lands near 1080. For example, a 1200x1800 template gives 1080*1200/1800 =
                // 720, and a landscape 1800x1200 gives 1080. The result is clamped to 120..1080,
                // and 1080 is used when the template size is unknown.
                frame = LoadBitmap(path, decodeLimit);
            }

            // Template size wins. Otherwise the decoded frame's pixel size is used, and with
            // neither a 1200x1800 portrait canvas is assumed.
            int outW = template.Width > 0 ? template.Width : frame?.PixelWidth ?? 1200;
            int outH = template.Height > 0 ? template.Height : frame?.PixelHeight ?? 1800;
            // Only a frame that reports a zero or negative pixel size leads here; the frame,
            // possibly null, is returned without the card drawing.
            if (outW <= 0 || outH <= 0) return frame;

            // Downscale canvas dimensions for consistent RenderTargetBitmap output resolution
            double maxSide = System.Math.Max(outW, outH);
            // Only shrinks, never enlarges. For 1200x1800 the scale is 1080/1800 = 0.6 and the
            // canvas is 720x1080. For 600x400 the scale is 600/600 = 1, so the canvas stays
            // 600x400. Each side is then floored at 100 pixels.
            double canvasScale = System.Math.Min(1080.0, maxSide) / maxSide;
            int canvasW = System.Math.Max(100, (int)System.Math.Round(outW * canvasScale));
            int canvasH = System.Math.Max(100, (int)System.Math.Round(outH * canvasScale));

            var visual = new System.Windows.Media.DrawingVisual();
            using (var dc = visual.RenderOpen())
            {
                // Draw background paper card
                var shadowBrush = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(255, 253, 249));
                var borderPen = new System.Windows.Media.Pen(
                    new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(160, 235, 218, 206)),
                    System.Math.Max(1.0, 1.8 * canvasScale));
                // Brushes and pens are frozen before drawing so the finished visual holds no
                // mutable resources.
                shadowBrush.Freeze();
                borderPen.Freeze();

                // The corner radius never drops below 16, so small canvases still get visibly
                // rounded corners.
                dc.DrawRoundedRectangle(
                    shadowBrush,
                    borderPen,
                    new System.Windows.Rect(0, 0, canvasW, canvasH),
                    System.Math.Max(12.0 * canvasScale, 16.0),
                    System.Math.Max(12.0 * canvasScale, 16.0));

                // Draw slots skeleton beneath the frame overlay
                var pastelColors = new[]
                {
                    System.Windows.Media.Color.FromRgb(184, 234, 216),
                    System.Windows.Media.Color.FromRgb(255, 196, 178),
                    System.Windows.Media.Color.FromRgb(253, 232, 168),
                    System.Windows.Media.Color.FromRgb(222, 200, 242),
                    System.Windows.Media.Color.FromRgb(187, 221, 245),
                    System.Windows.Media.Color.FromRgb(252, 212, 219)
                };

                // With no slots, only the background, icons, title and overlay are drawn.
                if (template.PhotoSlots != null && template.PhotoSlots.Any())
                {
                    var badgeTypeface = new System.Windows.Media.Typeface(
                        new System.Windows.Media.FontFamily("Segoe UI"),
                        System.Windows.FontStyles.Normal,
                        System.Windows.FontWeights.Bold,
                        System.Windows.FontStretches.Normal);
                    int minDim = System.Math.Min(canvasW, canvasH);
                    // Stroke width is 0.25% of the canvas's short side, kept within 1.2..2.4. For
                    // a 720x1080 canvas that gives 1.8.
                    double strokeThick = System.Math.Clamp(minDim * 0.0025, 1.2, 2.4);
                    var dashSlotPen = new System.Windows.Media.Pen(
                        new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(210, 255, 255, 255)), 
                        strokeThick);
                    dashSlotPen.Freeze();

                    var badgeShadowBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(38, 15, 23, 42));
                    badgeShadowBrush.Freeze();
                    var badgeWhiteBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(245, 255, 255, 255));
                    badgeWhiteBrush.Freeze();
                    var badgeTextBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(30, 41, 59));
                    badgeTextBrush.Freeze();

                    int slotIndex = 0;
                    // Slots are drawn in photo-number order, so the pastel colours follow the
                    // numbering and not the stored list order.
                    foreach (var slot in template.PhotoSlots.OrderBy(s => s.PhotoNumber))
                    {
                        // Slot coordinates are in template pixels and are scaled into canvas space
                        // with the same factor as the canvas.
                        var r = new System.Windows.Rect(
                            slot.Left * canvasScale,
                            slot.Top * canvasScale,
                            slot.Width * canvasScale,
                            slot.Height * canvasScale);

                        // Tiny slots are skipped before any transform is pushed and before
                        // slotIndex advances, so the push/pop pairs stay balanced and skipped
                        // slots use no colour.
                        if (r.Width <= 2 || r.Height <= 2) continue;

                        bool hasRotation = System.Math.Abs(slot.Rotation) > 0.01;
                        if (hasRotation)
                        {
                            // Rotates about the slot's centre. The pushed transform applies to the
                            // slot card, the badge and the number, and it is popped once they are
                            // drawn.
                            var transform = new System.Windows.Media.RotateTransform(slot.Rotation, r.Left + r.Width / 2, r.Top + r.Height / 2);
                            dc.PushTransform(transform);
                        }

                        // The colours cycle after six, so slot 7 reuses slot 1's colour.
                        var color = pastelColors[slotIndex % pastelColors.Length];
                        slotIndex++;
                        var bgBrush = new System.Windows.Media.SolidColorBrush(color);
                        bgBrush.Freeze();

                        double minrDim = System.Math.Min(r.Width, r.Height);
                        // Rounded card inside the slot
                        double cornerRadius = System.Math.Clamp(minrDim * 0.03, 4.0, 12.0);
                        // The corner radius is 3% of the slot's short side, kept within 4..12.
                        dc.DrawRoundedRectangle(bgBrush, dashSlotPen, r, cornerRadius, cornerRadius);

                        // Draw sticker badge overlay at the center
                        double circleRadius = System.Math.Clamp(minrDim * 0.165, System.Math.Max(14.0, minDim * 0.038), System.Math.Max(22.0, minDim * 0.056));
                        // Example with a 300x400 slot on a 720x1080 canvas: 300*0.165 = 49.5 is
                        // clamped to the range 27.36..40.32, giving 40.32, and the 36% cap of 108
                        // leaves it unchanged. The lower bound can never exceed the upper one, so
                        // Clamp cannot throw. The cap can push narrow slots below the 14 floor so
                        // that the badge still fits inside the slot.
                        circleRadius = System.Math.Min(circleRadius, minrDim * 0.36);
                        // The badge centre is the slot centre, taken in the rotated frame when a
                        // rotation is pushed.
                        var center = new System.Windows.Point(r.Left + r.Width / 2.0, r.Top + r.Height / 2.0);

                        // The outline width grows with the badge, at 5.5% of its radius and at
                        // least 1.2.
                        var subtlePen = new System.Windows.Media.Pen(
                            new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(46, 15, 23, 42)),
                            System.Math.Max(1.2, circleRadius * 0.055));
                        subtlePen.Freeze();

                        // Soft badge drop shadow
                        dc.DrawEllipse(
                            badgeShadowBrush,
                            null,
                            new System.Windows.Point(center.X, center.Y + System.Math.Max(1.5, circleRadius * 0.08)),
                            circleRadius + 1.4,
                            circleRadius + 1.4);

                        // Crisp badge face
                        dc.DrawEllipse(badgeWhiteBrush, subtlePen, center, circleRadius, circleRadius);

                        // Draw bold photo number inside badge
                        var numberText = slot.PhotoNumber.ToString();
                        // Scale font size for single & multi-digit numbers
                        double fontSize = System.Math.Max(11.0, circleRadius * (numberText.Length > 1 ? 0.96 : 1.12));
                        // Single digits get a larger size relative to the badge than two-digit
                        // numbers, so both fill it evenly. With a radius of 40.32, "3" is set at
                        // 45.2 and "12" at 38.7, never below 11.
                        var formattedNumber = new System.Windows.Media.FormattedText(
                            numberText,
                            System.Globalization.CultureInfo.InvariantCulture,
                            System.Windows.FlowDirection.LeftToRight,
                            badgeTypeface,
                            fontSize,
                            badgeTextBrush,
                            1.0);

                        // Building the glyph geometry at the origin gives the actual ink bounds.
                        // Shifting by the badge centre minus the bounds centre centres the visible
                        // digit, whose position line-height metrics would leave off centre.
                        var geometry = formattedNumber.BuildGeometry(new System.Windows.Point(0, 0));
                        var bounds = geometry.Bounds;

                        if (!bounds.IsEmpty && bounds.Width > 0 && bounds.Height > 0)
                        {
                            // Center the digit glyph by its geometry bounds rather than by line-height metrics
                            double dx = center.X - (bounds.Left + bounds.Width / 2.0);
                            double dy = center.Y - (bounds.Top + bounds.Height / 2.0);

                            dc.PushTransform(new System.Windows.Media.TranslateTransform(dx, dy));
                            dc.DrawGeometry(badgeTextBrush, null, geometry);
                            dc.Pop();
                        }
                        else
                        {
                            // When the geometry has no extent, the text is centred by its layout
                            // box instead.
                            dc.DrawText(formattedNumber, new System.Windows.Point(center.X - formattedNumber.Width / 2.0, center.Y - formattedNumber.Height / 2.0));
                        }

                        // Pops the rotation only when one was pushed for this slot, matching the
                        // earlier push.
                        if (hasRotation)
                        {
                            dc.Pop();
                        }
                    }
                }

                // Draw a minimal vector camera line icon in the top-left corner
                var iconPen = new System.Windows.Media.Pen(
                    new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(170, 184, 150, 133)),
                    System.Math.Max(1.0, 1.5 * canvasScale));
                // This single pen outlines the lens, both body curves and the album badge, and all
                // of them scale with the canvas.
                iconPen.Freeze();

                // The icon sits in a 32x26 box inset 24 units from the top-left corner, in
                // pre-scale units.
                double iconX = 24 * canvasScale;
                double iconY = 24 * canvasScale;
                double iconW = 32 * canvasScale;
                double iconH = 26 * canvasScale;

                // Camera lens
                var lensCenter = new System.Windows.Point(iconX + iconW / 2, iconY + iconH / 2);
                // The lens is a circle with a fixed 4-unit radius at the centre of the icon box.
                dc.DrawEllipse(
                    new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(200, 235, 185, 185)),
                    iconPen,
                    lensCenter,
                    4.0 * canvasScale,
                    4.0 * canvasScale);

                // Camera body left curve
                var bodyGeometryLeft = new System.Windows.Media.PathGeometry();
                var leftFigure = new System.Windows.Media.PathFigure { StartPoint = lensCenter };
                // Each Bezier starts and ends at the lens centre, with both control points on one
                // side edge of the icon box, which forms a closed leaf shape. The right figure
                // mirrors it to make the body.
                leftFigure.Segments.Add(new System.Windows.Media.BezierSegment(
                    new System.Windows.Point(iconX, iconY),
                    new System.Windows.Point(iconX, iconY + iconH),
                    lensCenter, true));
                bodyGeometryLeft.Figures.Add(leftFigure);
                
                dc.DrawGeometry(
                    new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(120, 245, 210, 210)),
                    iconPen,
                    bodyGeometryLeft);

                // Camera body right curve
                var bodyGeometryRight = new System.Windows.Media.PathGeometry();
                var rightFigure = new System.Windows.Media.PathFigure { StartPoint = lensCenter };
                rightFigure.Segments.Add(new System.Windows.Media.BezierSegment(
                    new System.Windows.Point(iconX + iconW, iconY),
                    new System.Windows.Point(iconX + iconW, iconY + iconH),
                    lensCenter, true));
                bodyGeometryRight.Figures.Add(rightFigure);

                dc.DrawGeometry(
                    new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(120, 245, 210, 210)),
                    iconPen,
                    bodyGeometryRight);

                // The album badge is anchored 65 scaled units in from the bottom-right corner.
                double bx = canvasW - 65 * canvasScale;
                double by = canvasH - 65 * canvasScale;
                // Draw a minimalist photo album badge at bottom-right when there is room
                if (bx > 40 && by > 40)
                {
                    // Album back layer
                    var badgeBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(160, 255, 245, 240));
                    dc.DrawRoundedRectangle(badgeBrush, iconPen, new System.Windows.Rect(bx + 5 * canvasScale, by + 20 * canvasScale, 38 * canvasScale, 16 * canvasScale), 3 * canvasScale, 3 * canvasScale);
                    // Album front layer
                    dc.DrawRoundedRectangle(badgeBrush, iconPen, new System.Windows.Rect(bx + 11 * canvasScale, by + 8 * canvasScale, 26 * canvasScale, 13 * canvasScale), 3 * canvasScale, 3 * canvasScale);
                    // Stand base
                    dc.DrawLine(iconPen, new System.Windows.Point(bx + 2 * canvasScale, by + 38 * canvasScale), new System.Windows.Point(bx + 46 * canvasScale, by + 38 * canvasScale));
                    dc.DrawLine(iconPen, new System.Windows.Point(bx + 24 * canvasScale, by + 38 * canvasScale), new System.Windows.Point(bx + 24 * canvasScale, by + 44 * canvasScale));
                    dc.DrawLine(iconPen, new System.Windows.Point(bx + 16 * canvasScale, by + 44 * canvasScale), new System.Windows.Point(bx + 32 * canvasScale, by + 44 * canvasScale));
                }
                
                // Add serif italic title for tall templates
                if ((double)canvasW / System.Math.Max(1, canvasH) < 0.65)
                {
                    // The title appears only on tall, narrow canvases with an aspect below 0.65. A
                    // 720x1080 card (0.667) gets none, while a 360x1080 strip (0.333) does.
                    var fontTypeface = new System.Windows.Media.Typeface(
                        new System.Windows.Media.FontFamily("Georgia"),
                        System.Windows.FontStyles.Italic,
                        System.Windows.FontWeights.SemiBold,
                        System.Windows.FontStretches.Normal);
                    var titleText = new System.Windows.Media.FormattedText(
                        "PHOTOBOOTH",
                        System.Globalization.CultureInfo.InvariantCulture,
                        FlowDirection.LeftToRight,
                        fontTypeface,
                        System.Math.Max(14.0 * canvasScale, 12),
                        new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(190, 150, 114, 95)),
                        1.0);
                    // Centred horizontally and inset 14 scaled units from the top.
                    dc.DrawText(titleText, new System.Windows.Point((canvasW - titleText.Width) / 2, 14 * canvasScale));
                }

                // Draw frame overlay last
                if (frame != null)
                {
                    // The overlay is stretched to the whole canvas and drawn last, so its opaque
                    // parts cover the placeholders and its transparent areas reveal them.
                    dc.DrawImage(frame, new System.Windows.Rect(0, 0, canvasW, canvasH));
                }
            }

            // At 96 DPI one device-independent unit equals one pixel, so the bitmap is exactly
            // canvasW x canvasH pixels.
            var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(
                canvasW, canvasH, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            bitmap.Render(visual);
            // Freezing makes the bitmap read-only, so the same instance can be kept in the cache
            // and shared across cards.
            bitmap.Freeze();
            return bitmap;
        }
        catch
        {
            // Fallback after any drawing failure: the bare overlay at a 1080 limit, or null when
            // the file is missing, in which case CreateTemplateCard caches nothing.
            string path = LandaLor.Services.AppPaths.ResolveAssetPath(template.OverlayPath);
            return System.IO.File.Exists(path) ? LoadBitmap(path, 1080) : null;
        }
    }

    /// <summary>
    /// Finds the card for _selectedTemplate, matching by reference or by case-insensitive Id. It
    /// searches ActiveTemplateCards first and then TemplateCards, and leaves null when nothing
    /// matches. Returning early when the card is unchanged avoids redundant selection updates,
    /// carousel moves and property notifications.
    /// </summary>
    private void SyncSelectedTemplateCard()
    {
        var card = _selectedTemplate == null
            ? null
            : ActiveTemplateCards.FirstOrDefault(card => card.Template == _selectedTemplate || card.Template.Id.Equals(_selectedTemplate.Id, System.StringComparison.OrdinalIgnoreCase)) ??
              TemplateCards.FirstOrDefault(card => card.Template == _selectedTemplate || card.Template.Id.Equals(_selectedTemplate.Id, System.StringComparison.OrdinalIgnoreCase));
        if (_selectedTemplateCard == card)
        {
            return;
        }

        // The field is assigned before the selection flags, carousel and bindings are refreshed,
        // so each of them reads the new card.
        _selectedTemplateCard = card;
        UpdateActiveTemplateCardSelections();
        SyncCarouselToSelectedCard();
        OnPropertyChanged(nameof(SelectedTemplateCard));
        OnPropertyChanged(nameof(TemplateSelectionHint));
        OnPropertyChanged(nameof(ContinueButtonVisibility));
        OnPropertyChanged(nameof(CanContinueFromTemplateSelection));
    }

    /// <summary>
    /// Fills the builder from an existing template. The overlay path is resolved to a real file
    /// path, the preview is loaded at a 900 limit only if that file exists, and the slot drafts are
    /// replaced in photo-number order.
    /// </summary>
    private void LoadTemplateIntoBuilder(LandaLor.Models.TemplateDefinition template)
    {
        CustomTemplateName = template.Name;
        CustomOutputKind = template.OutputKind;
        CustomTemplateWidth = template.Width;
        CustomTemplateHeight = template.Height;
        // The builder's slot count is kept at least 1, even for a template that requires no
        // photos.
        CustomSlotCount = System.Math.Max(1, template.RequiredPhotos);
        CustomTemplateExtraShots = template.ExtraShots;
        CustomFramePath = LandaLor.Services.AppPaths.ResolveAssetPath(template.OverlayPath);
        TemplateBuilderPreviewImage = System.IO.File.Exists(CustomFramePath) ? LoadBitmap(CustomFramePath, 900) : null;
        CustomSlots.Clear();
        foreach (var slot in template.PhotoSlots.OrderBy(slot => slot.PhotoNumber))
        {
            CustomSlots.Add(LandaLor.Models.TemplateSlotDraft.FromPhotoSlot(slot));
        }
        // Selects the first slot, or null when the template has none.
        SelectedCustomSlot = CustomSlots.FirstOrDefault();
    }

    /// <summary>
    /// Imports a frame picked by the user. Cancelling the dialog leaves the builder untouched. Any
    /// error from copying, reading, loading or detection is reported through ShowError.
    /// </summary>
    private void UploadFrame_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        try
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Chọn file khung PNG",
                Filter = "Khung PNG trong suốt|*.png|Ảnh|*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff"
            };
            if (dialog.ShowDialog(this) != true)
            {
                return;
            }

            // Every later step uses the copy in the user folder, so the builder and any saved
            // template point at that copy rather than the picked file. The template name still
            // comes from the picked file's name.
            string copiedPath = CopyFrameToUserFolder(dialog.FileName);
            var size = ReadImageSize(copiedPath);
            CustomFramePath = copiedPath;
            CustomTemplateName = System.IO.Path.GetFileNameWithoutExtension(dialog.FileName);
            CustomTemplateWidth = size.Width;
            CustomTemplateHeight = size.Height;
            CustomOutputKind = GuessOutputKind(size.Width, size.Height);
            TemplateBuilderPreviewImage = LoadBitmap(copiedPath, 900);

            // Transparent-area detection decides the layout. When no areas are found, a grid
            // layout is generated for hand adjustment.
            var slots = _slotDetector.DetectTransparentSlots(copiedPath);
            if (slots.Count > 0)
            {
                ApplyDetectedSlots(slots);
                StatusText = $"Đã nhập khung và tự nhận diện {slots.Count} ô ảnh.";
            }
            else
            {
                AutoLayoutSlots();
                StatusText = "Đã nhập khung. Không thấy ô trong suốt lớn, app đã tạo slot mẫu để chị chỉnh tay.";
            }
        }
        catch (System.Exception exception)
        {
            ShowError(exception);
        }
    }

    private void AutoDetectSlots_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        try
        {
            // Only an empty path is rejected here; a missing file surfaces as an exception from
            // the detector and goes to ShowError.
            if (string.IsNullOrWhiteSpace(CustomFramePath))
            {
                System.Windows.MessageBox.Show("Vui lòng nhập hoặc chọn một file khung PNG trước.");
                return;
            }
            var slots = _slotDetector.DetectTransparentSlots(CustomFramePath);
            // When nothing is detected, the current slots are left unchanged.
            if (slots.Count == 0)
            {
                System.Windows.MessageBox.Show("Chưa nhận diện được ô ảnh trong suốt. Chị có thể bấm 'Tạo slot theo lưới' rồi chỉnh tọa độ tay.");
                return;
            }

            ApplyDetectedSlots(slots);
            StatusText = $"Đã nhận diện {slots.Count} ô ảnh từ vùng trong suốt của PNG.";
        }
        catch (System.Exception exception)
        {
            ShowError(exception);
        }
    }

    private void AutoLayoutSlots_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        AutoLayoutSlots();
        // The status reports the slot count after the grid layout has replaced the slots.
        StatusText = $"Đã tạo {CustomSlots.Count} slot theo lưới. Có thể sửa tọa độ trong bảng bên phải.";
    }

    private void ApplyLayoutPreset_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        ApplyLayoutPreset();
        StatusText = $"Đã áp dụng layout '{SelectedLayoutPreset}'.";
    }

    private void AddTemplateSlot_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // The new slot is numbered one past the current count, and CustomSlotCount is synced to
        // the list.
        var slot = CreateDefaultSlot(CustomSlots.Count + 1);
        CustomSlots.Add(slot);
        CustomSlotCount = CustomSlots.Count;
        SelectedCustomSlot = slot;
        StatusText = "Đã thêm một ô ảnh mới.";
    }

    private void RemoveTemplateSlot_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Removes the selected slot, or the last one when nothing is selected. An empty list is a
        // no-op.
        var slot = SelectedCustomSlot ?? CustomSlots.LastOrDefault();
        if (slot == null)
        {
            return;
        }
        CustomSlots.Remove(slot);
        // Renumbers the remaining slots after removal, then sets CustomSlotCount, which stays at
        // least 1 even when the list becomes empty.
        ReindexCustomSlots();
        CustomSlotCount = System.Math.Max(1, CustomSlots.Count);
        SelectedCustomSlot = CustomSlots.FirstOrDefault();
        StatusText = "Đã xóa ô ảnh đang chọn.";
    }

    private void SaveCustomTemplate_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        try
        {
            // The frame must exist on disk and at least one slot must be defined before anything
            // is written.
            if (string.IsNullOrWhiteSpace(CustomFramePath) || !System.IO.File.Exists(CustomFramePath))
            {
                System.Windows.MessageBox.Show("Vui lòng nhập file khung PNG trước khi lưu template.");
                return;
            }
            if (CustomSlots.Count == 0)
            {
                System.Windows.MessageBox.Show("Template cần ít nhất một ô ảnh.");
                return;
            }

            string copiedPath = CopyFrameToUserFolder(CustomFramePath);
            CustomFramePath = copiedPath;
            // Slots are stored in photo-number order, whatever their order in the builder list.
            var template = new LandaLor.Models.TemplateDefinition
            {
                Id = CreateCustomTemplateId(),
                Name = string.IsNullOrWhiteSpace(CustomTemplateName) ? "Khung tự tạo" : CustomTemplateName.Trim(),
                OutputKind = CustomOutputKind.Trim(),
                Width = CustomTemplateWidth,
                Height = CustomTemplateHeight,
                OverlayPath = copiedPath,
                ExtraShots = CustomTemplateExtraShots,
                PhotoSlots = CustomSlots.OrderBy(slot => slot.PhotoNumber).Select(slot => slot.ToPhotoSlot()).ToList()
            };
            // The template is persisted before it is added to the in-memory collections, so a save
            // failure leaves Templates and TemplateCards unchanged.
            _templateRepository.SaveCustom(template);
            Templates.Add(template);
            var templateCard = CreateTemplateCard(template);
            TemplateCards.Add(templateCard);
            if (SelectedEvent != null)
            {
                // The Contains check keeps the event's template list free of duplicate ids.
                if (!SelectedEvent.TemplateIds.Contains(template.Id))
                {
                    SelectedEvent.TemplateIds.Add(template.Id);
                }
                // The layout is written to the event directory and the event is touched before the
                // events are saved, so the saved data includes the new template id.
                SaveLayoutToEventDirectory(SelectedEvent, template);
                SelectedEvent.Touch();
                SaveEvents();

                // Push the updated event to the cloud in the background
                _ = System.Threading.Tasks.Task.Run(() => ForcePushEventToCloudAsync(SelectedEvent, false));
            }
            // Active cards are rebuilt before the new card is selected, so the selection applies
            // to the updated list.
            RebuildActiveTemplateCards();
            SelectedTemplateCard = templateCard;

            StatusText = $"Đã lưu template '{template.Name}' và chọn để chụp.";
        }
        catch (System.Exception exception)
        {
            ShowError(exception);
        }
    }

    private void CreateEvent_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // An empty or whitespace name, including a cancelled prompt, creates nothing.
        string eventName = PromptForText("Tạo sự kiện", "Nhập tên sự kiện mới:", "Sự kiện mới");
        if (string.IsNullOrWhiteSpace(eventName))
        {
            return;
        }

        var eventDef = _eventRepository.CreateDefaultEvent(Templates);
        // The repository's default event is built from all templates, but its template list is
        // then emptied, so a new event starts with no templates.
        eventDef.TemplateIds = [];
        eventDef.Name = eventName.Trim();
        // The id is derived from the trimmed name and the event date. The data folder sits under
        // UserRoot/Events, named from the cleaned event name.
        eventDef.Id = LandaLor.Services.SlugHelper.GenerateEventId(eventDef.Name, eventDef.EventDate);
        eventDef.DataDirectory = System.IO.Path.Combine(LandaLor.Services.AppPaths.UserRoot, "Events", CleanDirectoryName(eventDef.Name));

        _allEvents.Add(eventDef);
        SaveEvents();
        // The filter is switched to the in-use view before the list is rebuilt, so the new event
        // shows up and can be selected.
        SelectedEventFilter = "Đang sử dụng";
        RebuildEventList();
        // The template selection is cleared before the event is selected, so no template from the
        // previous event stays selected.
        SelectedTemplate = null;
        SelectedTemplateCard = null;
        SelectedEvent = eventDef;
        SetActiveScreen(EventAdminScreenKey);
        StatusText = $"Đã tạo sự kiện '{eventDef.Name}'.";
    }

    /// <summary>
    /// Copies the selected event under a new name. The settings option from the prompt is passed to
    /// the repository, and the copy always gets a fresh id, data folder and live-view recording
    /// folder.
    /// </summary>
    private void DuplicateEvent_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (SelectedEvent == null)
        {
            System.Windows.MessageBox.Show("Vui lòng chọn sự kiện cần nhân đôi.");
            return;
        }

        string originalName = SelectedEvent.Name;
        if (!PromptForDuplicateEvent(originalName + " - Copy", out string newName, out bool duplicateSettings))
        {
            return;
        }

        var copiedEvent = _eventRepository.Duplicate(SelectedEvent, duplicateSettings);
        copiedEvent.Name = newName.Trim();
        copiedEvent.Id = LandaLor.Services.SlugHelper.GenerateEventId(copiedEvent.Name, copiedEvent.EventDate);
        copiedEvent.DataDirectory = System.IO.Path.Combine(LandaLor.Services.AppPaths.UserRoot, "Events", CleanDirectoryName(copiedEvent.Name));
        // The live-view recording folder is always reset to a folder under the application's base
        // directory, whatever the source event used.
        copiedEvent.LiveViewRecordDirectory = System.IO.Path.Combine(System.AppContext.BaseDirectory, "video live view");

        _allEvents.Add(copiedEvent);
        SaveEvents();
        SelectedEventFilter = "Đang sử dụng";
        RebuildEventList();
        SelectedEvent = copiedEvent;
        StatusText = $"Đã nhân đôi sự kiện từ '{originalName}' sang '{copiedEvent.Name}'.";
    }

    private void ChangeStorageFolder_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (SelectedEvent == null)
        {
            return;
        }

        try
        {
            // The dialog opens at the event's current folder when it exists, and otherwise at My
            // Documents.
            var dialog = new Microsoft.Win32.OpenFolderDialog
            {
                Title = "Chọn thư mục lưu trữ cho sự kiện",
                InitialDirectory = System.IO.Directory.Exists(SelectedEvent.DataDirectory)
                    ? SelectedEvent.DataDirectory
                    : System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments)
            };

            if (dialog.ShowDialog(this) == true)
            {
                string? folder = dialog.FolderName;
                if (!string.IsNullOrWhiteSpace(folder))
                {
                    // The session root is reconfigured before the events are saved and the
                    // thumbnails refreshed, so later session files go to the new folder.
                    SelectedEvent.DataDirectory = folder;
                    ConfigureSessionRoot();
                    SaveEvents();
                    OnPropertyChanged(nameof(SelectedEventDataDirectory));
                    NotifyEventInfoRedesignProperties();
                    RefreshRecentAlbumThumbnail();
                    StatusText = $"Đã đặt thư mục lưu sự kiện: {folder}";
                    ShowEventInfoToast("Đã cập nhật thư mục lưu trữ sự kiện", true);
                }
            }
        }
        catch (System.Exception exception)
        {
            ShowError(exception);
        }
    }

    private void OpenStorageFolder_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        try
        {
            // The session root is reconfigured first, so EventDataRoot reflects the currently
            // selected event's folder.
            ConfigureSessionRoot();
            string storageFolder = _sessionStore.EventDataRoot;
            // A missing folder is created first, so Explorer always opens an existing path.
            if (!System.IO.Directory.Exists(storageFolder))
            {
                System.IO.Directory.CreateDirectory(storageFolder);
            }
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", storageFolder)
            {
                UseShellExecute = true
            });
        }
        catch (System.Exception exception)
        {
            ShowError(exception);
        }
    }

    /// <summary>
    /// Classifies a cloud failure as "not found" by searching the exception message, ignoring case,
    /// for any of four markers. A null exception gives an empty message and returns false. A
    /// message such as "Request failed: 404" returns true, as does any message containing "404"
    /// anywhere.
    /// </summary>
    private static bool IsCloudNotFoundError(Exception ex)
    {
        string msg = ex?.Message ?? "";
        return msg.Contains("Không tìm thấy", StringComparison.OrdinalIgnoreCase)
            || msg.Contains("404", StringComparison.OrdinalIgnoreCase)
            || msg.Contains("Not Found", StringComparison.OrdinalIgnoreCase)
            || msg.Contains("not_found", StringComparison.OrdinalIgnoreCase);
    }
}
