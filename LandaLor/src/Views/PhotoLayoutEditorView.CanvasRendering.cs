/*
 * Lays out and redraws the print layout on a zoomable WPF canvas. A base scale that fits the
 * canvas into the viewport is multiplied by the user zoom to give `_canvasDisplayScale`. Every
 * item's size, position, stroke, font and badge is derived from that one value.
 * `UpdateCanvasMetrics` either rebuilds all visuals through `RebuildCanvas` and
 * `CreateVisualElement`, or only rescales the existing ones through `UpdateAllVisualPositions`.
 * Each visual carries its `TemplateItemModel` in `Tag`, which is how the rescale pass finds the
 * model again. `RebuildCanvas` and `RefreshLayersList` both use the same rule that QR codes get z
 * 2000, so the QR code is on top both on the canvas and in the layer list.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Microsoft.Win32;
using LandaLor.Models;
using LandaLor.Controls;
using LandaLor.Services;

namespace LandaLor.Views
{
    public partial class PhotoLayoutEditorView : UserControl
    {
        /// <summary>
        /// Finds the design-to-screen factor that fits the whole canvas in the viewport, before
        /// zoom is applied. It reserves 96 px across and 130 px down for margins. For example, a
        /// 1096×830 viewport and a 1200×1800 canvas give w=1000 and h=700, so scaleW≈0.833 and
        /// scaleH≈0.389, and the smaller value, 0.389, is returned.
        /// </summary>
        private double CalculateBaseScale()
        {
            // A viewport that is 150 px or smaller in either direction counts as not yet laid out,
            // so the fallback below is used.
            if (CenterViewport != null && CenterViewport.ActualWidth > 150 && CenterViewport.ActualHeight > 150)
            {
                var padW = 96.0;
                var padH = 130.0;
                var w = Math.Max(100, CenterViewport.ActualWidth - padW);
                var h = Math.Max(100, CenterViewport.ActualHeight - padH);
                // `Math.Max(…, 1)` keeps a zero or negative canvas size from dividing by zero or
                // flipping the sign.
                var scaleW = w / Math.Max(_design.CanvasWidth, 1);
                var scaleH = h / Math.Max(_design.CanvasHeight, 1);
                return Math.Min(scaleW, scaleH);
            }
            // The fallback fits the canvas height to 680 px but never enlarges past 1:1. A height
            // of 1800 gives 0.378, and a height of 500 gives 1.0.
            return Math.Min(1.0, 680.0 / Math.Max(_design.CanvasHeight, 1));
        }

        /// <summary>
        /// The single entry point for a zoom, resize or canvas-size change: it recomputes the
        /// display scale, resizes `LayoutCanvas` and then refreshes the visuals.
        /// </summary>
        private void UpdateCanvasMetrics(bool rebuild = false)
        {
            // Returns early before the view is initialized, while `_isUpdatingUi` is set (for
            // example during `RefreshLayersList`), or while the named controls or `_design` are
            // still null.
            if (!_isViewInitialized || _isUpdatingUi || TxtCanvasW == null || TxtCanvasH == null || LayoutCanvas == null || _design == null) return;

            var w = _design.CanvasWidth;
            var h = _design.CanvasHeight;
            TxtCanvasW.Text = FormatDimension(w);
            TxtCanvasH.Text = FormatDimension(h);

            var baseScale = CalculateBaseScale();
            // The product is floored at 0.01 so an extreme zoom-out can never give a zero or
            // negative canvas size.
            _canvasDisplayScale = Math.Max(0.01, baseScale * _zoomMultiplier);

            LayoutCanvas.Width = w * _canvasDisplayScale;
            LayoutCanvas.Height = h * _canvasDisplayScale;

            if (TxtZoomLevel != null)
            {
                // Shows the zoom only, not the fitted scale, so 1.5 is displayed as "150%".
                TxtZoomLevel.Text = $"{Math.Round(_zoomMultiplier * 100)}%";
            }

            // An empty canvas means nothing has been built yet, so a rebuild is forced even when
            // `rebuild` is false. Otherwise only sizes and positions are updated, which keeps the
            // existing elements and their handlers.
            if (rebuild || LayoutCanvas.Children.Count == 0)
            {
                RebuildCanvas(true);
            }
            else
            {
                UpdateAllVisualPositions();
            }
        }

        /// <summary>
        /// Reapplies the current scale to every visual whose `Tag` holds a model. Children without
        /// such a tag are skipped.
        /// </summary>
        private void UpdateAllVisualPositions()
        {
            if (LayoutCanvas == null) return;
            foreach (var child in LayoutCanvas.Children.OfType<FrameworkElement>())
            {
                if (child.Tag is TemplateItemModel item)
                {
                    UpdateVisualPosition(child, item);
                    UpdateVisualScaledDetails(child, item);
                }
            }
            // The selection adorner gets the new scale and is re-laid out, so it follows the
            // resized visual.
            if (_currentAdorner != null)
            {
                _currentAdorner.CanvasScale = _canvasDisplayScale;
                UpdateAdorner();
            }
        }

        /// <summary>
        /// Draws the text as a glyph outline sized to its ink bounds rather than its line box. With
        /// center alignment, the visible digit is then centered, ignoring ascent and descent space.
        /// The font size is floored at 10.
        /// </summary>
        private static System.Windows.Shapes.Path CreateOpticallyCenteredDigitPath(string text, double fontSize, Brush fillBrush)
        {
            var typeface = new Typeface(new System.Windows.Media.FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);
            var formattedText = new FormattedText(
                text,
                CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight,
                typeface,
                Math.Max(10.0, fontSize),
                fillBrush,
                1.0
            );

            // Get geometry starting at (0,0)
            var geom = formattedText.BuildGeometry(new Point(0, 0));
            // The bounds are those of the actual glyph ink, measured from an origin at (0,0).
            var bounds = geom.Bounds;

            // Empty or whitespace text gives empty or zero-size bounds. In that case an empty,
            // hit-invisible `Path` is returned instead.
            if (!bounds.IsEmpty && bounds.Width > 0 && bounds.Height > 0)
            {
                // Translate so bounds are at 0,0
                var clonedGeom = geom.Clone();
                // Shifts the outline so its ink box starts at (0,0), matching Width and Height,
                // which are set to the ink size. The geometry is cloned before the transform is
                // set, and frozen after.
                clonedGeom.Transform = new TranslateTransform(-bounds.Left, -bounds.Top);
                clonedGeom.Freeze();

                var path = new System.Windows.Shapes.Path
                {
                    Data = clonedGeom,
                    Fill = fillBrush,
                    Width = bounds.Width,
                    Height = bounds.Height,
                    Stretch = Stretch.None,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    SnapsToDevicePixels = false,
                    IsHitTestVisible = false
                };
                return path;
            }

            return new System.Windows.Shapes.Path
            {
                IsHitTestVisible = false
            };
        }

        /// <summary>
        /// Rescales the parts of a visual that depend on the display scale: stroke widths, the slot
        /// badge and label, text size and shape corners. Each case runs only if the visual has the
        /// type that `CreateVisualElement` builds for that item type. A mismatched pair is left
        /// unchanged.
        /// </summary>
        private void UpdateVisualScaledDetails(FrameworkElement visual, TemplateItemModel item)
        {
            switch (item.Type)
            {
                case TemplateElementType.PhotoSlot when visual is Border b:
                {
                    // Slot stroke scales linearly, so a stroke of 4 at scale 0.5 becomes 2 px.
                    b.BorderThickness = new Thickness(item.StrokeWidth * _canvasDisplayScale);
                    if (b.Child is Grid g)
                    {
                        // Uses the same formulas as `CreateVisualElement`, so a rescale matches a
                        // fresh build. For example, a 400×600 slot at scale 0.5 gives a size of
                        // 200, a bubble of clamp(56, 26, 48)=48, a halo pad of clamp(5.28, 3,
                        // 5)=5, and a halo of 58 px.
                        var slotPixelSize = Math.Min(item.Width, item.Height) * _canvasDisplayScale;
                        var bubbleD = Math.Clamp(slotPixelSize * 0.28, 26, 48);
                        var haloPad = Math.Clamp(bubbleD * 0.11, 3, 5);
                        foreach (var child in g.Children)
                        {
                            // The halo is found by its "CenterNumHalo" tag. Every other `Border`
                            // child that holds a `TextBlock` is treated as the label chip.
                            if (child is Border chipBorder && Equals(chipBorder.Tag, "CenterNumHalo"))
                            {
                                var haloSize = bubbleD + haloPad * 2;
                                chipBorder.Width = haloSize;
                                chipBorder.Height = haloSize;
                                chipBorder.CornerRadius = new CornerRadius(haloSize / 2.0);
                                if (chipBorder.Child is Border innerBubble)
                                {
                                    innerBubble.Width = bubbleD;
                                    innerBubble.Height = bubbleD;
                                    innerBubble.CornerRadius = new CornerRadius(bubbleD / 2.0);
                                    var idxText = item.SlotIndex.ToString();
                                    var fontSz = Math.Max(11.0, bubbleD * (idxText.Length > 1 ? 0.44 : 0.50));
                                    // The digit path has a fixed size taken from its font size, so
                                    // it is rebuilt rather than scaled. Two-digit indexes use 0.44
                                    // instead of 0.50 of the bubble size, so "12" in a 48 px
                                    // bubble gets a font size of 21.12.
                                    innerBubble.Child = CreateOpticallyCenteredDigitPath(idxText, fontSz, FreezeBrush(System.Windows.Media.Color.FromRgb(15, 23, 42)));
                                }
                            }
                            else if (child is Border labelChip)
                            {
                                // Label margin is kept between 5 and 10 px and font size between
                                // 9.5 and 11.5, so the label stays readable at any zoom.
                                if (labelChip.Child is TextBlock tb)
                                {
                                    labelChip.Margin = new Thickness(Math.Clamp(slotPixelSize * 0.045, 5, 10));
                                    tb.FontSize = Math.Clamp(slotPixelSize * 0.065, 9.5, 11.5);
                                }
                            }
                        }
                    }
                    break;
                }
                // A stroke of 0 or less gives no border at all. The clip and corner are recomputed
                // for the new pixel size.
                case TemplateElementType.Image when visual is Border ib:
                {
                    ib.BorderThickness = new Thickness(item.StrokeWidth > 0 ? item.StrokeWidth * _canvasDisplayScale : 0);
                    ApplyImageVisualClipAndCorner(ib, item, item.Width * _canvasDisplayScale, item.Height * _canvasDisplayScale);
                    break;
                }
                case TemplateElementType.Text when visual is OutlinedTextVisual otv:
                {
                    // Text is never smaller than 4 px, and the outline width is never negative.
                    otv.FontSize = Math.Max(4, item.FontSize * _canvasDisplayScale);
                    otv.StrokeWidth = Math.Max(0, item.StrokeWidth * _canvasDisplayScale);
                    break;
                }
                case TemplateElementType.Shape when visual is Border sb:
                {
                    // With no stroke set, the shape still gets a visible border of 2 × scale,
                    // floored at 1.5 px.
                    sb.BorderThickness = new Thickness(item.StrokeWidth > 0 ? item.StrokeWidth * _canvasDisplayScale : Math.Max(1.5, 2 * _canvasDisplayScale));
                    sb.CornerRadius = new CornerRadius(Math.Max(2, 8 * _canvasDisplayScale));
                    break;
                }
            }
        }

        /// <summary>
        /// Discards all canvas visuals and recreates them from `_design.Items` in list order. It
        /// then refreshes the layer list and restores the selection if it can.
        /// </summary>
        private void RebuildCanvas(bool preserveSelection = true)
        {
            if (!_isViewInitialized || LayoutCanvas == null || LstLayers == null) return;
            
            // The selection is captured before `DeselectCurrent` runs, so it can be selected again
            // after the rebuild.
            var previousSelection = preserveSelection ? _selectedItem : null;
            DeselectCurrent();
            ClearSnapGuides();
            LayoutCanvas.Children.Clear();

            // A new brush is created from the design's background color on every rebuild.
            LayoutCanvas.Background = new SolidColorBrush(_design.BackgroundColor);

            int z = 0;
            foreach (var item in _design.Items)
            {
                // Hidden items get no visual, and they do not use up a z value.
                if (!item.IsVisible) continue;

                var visual = CreateVisualElement(item);
                // Later visible items draw above earlier ones (z 0, 1, 2…). A QR code always gets
                // 2000, which puts it above them while fewer than 2000 other items are visible.
                var layerZ = item.Type == TemplateElementType.QrCode ? 2000 : z++;
                Panel.SetZIndex(visual, layerZ);
                LayoutCanvas.Children.Add(visual);
                UpdateVisualPosition(visual, item);
            }

            RefreshLayersList();

            // Selects again only if the item is still in the design and still visible, because
            // hidden items have no visual. Otherwise the selection panels are only re-synced.
            if (previousSelection != null && _design.Items.Contains(previousSelection) && previousSelection.IsVisible)
            {
                SelectItem(previousSelection, null);
            }
            else
            {
                SyncSelectionPanelsVisibility();
            }
        }

        /// <summary>
        /// Fills the layer list top-first, with all items, hidden ones included.
        /// </summary>
        private void RefreshLayersList()
        {
            if (LstLayers == null) return;
            // The flag is held while `ItemsSource` and `SelectedItem` are reassigned, and
            // `UpdateCanvasMetrics` returns early while it is set. The `finally` clears it even if
            // an assignment throws.
            _isUpdatingUi = true;
            try
            {
                // Sorts by z descending, then by index descending. For items A(0), QR(1), B(2),
                // the z values are 0, 2000 and 2, so the list reads QR, B, A, matching the paint
                // order with the topmost first.
                LstLayers.ItemsSource = _design.Items
                    .Select((item, index) => new
                    {
                        Item = item,
                        Index = index,
                        Z = item.Type == TemplateElementType.QrCode ? 2000 : index
                    })
                    .OrderByDescending(entry => entry.Z)
                    .ThenByDescending(entry => entry.Index)
                    .Select(entry => entry.Item)
                    .ToList();

                if (_selectedItem != null)
                {
                    LstLayers.SelectedItem = _selectedItem;
                }

                if (TxtLayersTabLabel != null)
                {
                    // The count includes hidden items.
                    TxtLayersTabLabel.Text = $"Lớp ({_design.Items.Count})";
                }
            }
            finally
            {
                _isUpdatingUi = false;
            }
        }

        /// <summary>
        /// Font names are resolved only through `AppFontCatalog`.
        /// </summary>
        private static System.Windows.Media.FontFamily ResolveEditorFontFamily(string? fontName)
        {
            return AppFontCatalog.ResolveFontFamily(fontName);
        }

        /// <summary>
        /// Builds the WPF element for one item and stores the item in `Tag`. The size and position
        /// are set separately by `UpdateVisualPosition`.
        /// </summary>
        private FrameworkElement CreateVisualElement(TemplateItemModel item, double? scaleOverride = null)
        {
            // Every scale-dependent value below uses `ds`. Passing `scaleOverride` builds the
            // visual at another scale.
            double ds = scaleOverride ?? _canvasDisplayScale;
            FrameworkElement visual;
            switch (item.Type)
            {
                case TemplateElementType.PhotoSlot:
                {
                    var rgb = item.SlotColor;
                    // The slot fill goes diagonally from the slot color to that color darkened by
                    // 14 per channel. `Math.Max` before the byte cast keeps low channels at 0
                    // instead of wrapping, so R=10 gives 0 and R=200 gives 186.
                    var linearGrad = new LinearGradientBrush
                    {
                        StartPoint = new Point(0, 0),
                        EndPoint = new Point(1, 1),
                        GradientStops = new GradientStopCollection
                        {
                            new GradientStop(System.Windows.Media.Color.FromArgb(0xE4, rgb.R, rgb.G, rgb.B), 0.0),
                            new GradientStop(System.Windows.Media.Color.FromArgb(0xF8, (byte)Math.Max(0, rgb.R - 14), (byte)Math.Max(0, rgb.G - 14), (byte)Math.Max(0, rgb.B - 14)), 1.0)
                        }
                    };
                    linearGrad.Freeze();

                    // A transparent stroke color is drawn as white, so the slot outline stays
                    // visible.
                    var slotBorder = new Border
                    {
                        Background = linearGrad,
                        BorderBrush = new SolidColorBrush(item.StrokeColor == Colors.Transparent ? Colors.White : item.StrokeColor),
                        BorderThickness = new Thickness(item.StrokeWidth * ds),
                        CornerRadius = new CornerRadius(0),
                        ClipToBounds = true,
                    };

                    // The grid stacks a thin inner frame, the centered index halo and bubble, and
                    // the top-left label. All of them ignore hit testing, so clicks reach the slot
                    // border.
                    var grid = new Grid();
                    grid.Children.Add(new Border
                    {
                        BorderBrush = FreezeBrush(System.Windows.Media.Color.FromArgb(0x48, 0xFF, 0xFF, 0xFF)),
                        BorderThickness = new Thickness(1),
                        IsHitTestVisible = false,
                    });

                    // The bubble and label are sized from the slot's shorter side in pixels. The
                    // same formulas appear in `UpdateVisualScaledDetails`.
                    var slotPixelSize = Math.Min(item.Width, item.Height) * ds;
                    var bubbleD = Math.Clamp(slotPixelSize * 0.28, 26, 48);
                    var haloPad = Math.Clamp(bubbleD * 0.11, 3, 5);
                    var haloSize = bubbleD + haloPad * 2;
                    var idxText = item.SlotIndex.ToString();
                    var bubbleFontSize = Math.Max(11.0, bubbleD * (idxText.Length > 1 ? 0.44 : 0.50));

                    var indexBubble = new Border
                    {
                        Width = bubbleD,
                        Height = bubbleD,
                        CornerRadius = new CornerRadius(bubbleD / 2.0),
                        Background = FreezeBrush(System.Windows.Media.Color.FromArgb(0xFA, 0xFF, 0xFF, 0xFF)),
                        BorderBrush = FreezeBrush(System.Windows.Media.Color.FromArgb(0x22, 0x0F, 0x17, 0x2A)),
                        BorderThickness = new Thickness(1),
                        HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                        VerticalAlignment = System.Windows.VerticalAlignment.Center,
                        Effect = new System.Windows.Media.Effects.DropShadowEffect
                        {
                            Color = System.Windows.Media.Color.FromRgb(15, 23, 42),
                            BlurRadius = 10,
                            ShadowDepth = 1.5,
                            Opacity = 0.15
                        },
                        Child = CreateOpticallyCenteredDigitPath(idxText, bubbleFontSize, FreezeBrush(System.Windows.Media.Color.FromRgb(15, 23, 42))),
                    };

                    // The "CenterNumHalo" tag is how `UpdateVisualScaledDetails` finds this halo
                    // later. Changing the tag or the nesting of the bubble inside it breaks
                    // rescaling.
                    grid.Children.Add(new Border
                    {
                        Tag = "CenterNumHalo",
                        Width = haloSize,
                        Height = haloSize,
                        CornerRadius = new CornerRadius(haloSize / 2.0),
                        Background = FreezeBrush(System.Windows.Media.Color.FromArgb(0x3E, 0xFF, 0xFF, 0xFF)),
                        HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                        VerticalAlignment = System.Windows.VerticalAlignment.Center,
                        IsHitTestVisible = false,
                        Child = indexBubble,
                    });

                    var labelChip = new Border
                    {
                        Background = FreezeBrush(System.Windows.Media.Color.FromArgb(0xA5, 0x0F, 0x17, 0x2A)),
                        BorderBrush = FreezeBrush(System.Windows.Media.Color.FromArgb(0x34, 0xFF, 0xFF, 0xFF)),
                        BorderThickness = new Thickness(1),
                        CornerRadius = new CornerRadius(6),
                        Padding = new Thickness(7, 2.5, 7, 2.5),
                        HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                        VerticalAlignment = System.Windows.VerticalAlignment.Top,
                        Margin = new Thickness(Math.Clamp(slotPixelSize * 0.045, 5, 10)),
                        IsHitTestVisible = false,
                        Child = new TextBlock
                        {
                            Text = $"Ảnh {item.SlotIndex}",
                            Foreground = Brushes.White,
                            FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
                            FontSize = Math.Clamp(slotPixelSize * 0.065, 9.5, 11.5),
                            FontWeight = FontWeights.SemiBold,
                        },
                    };
                    grid.Children.Add(labelChip);

                    slotBorder.Child = grid;
                    visual = slotBorder;
                    break;
                }
                case TemplateElementType.Image:
                {
                    // `Stretch.Fill` makes the image take the item's exact box. The centered
                    // transform origin makes the flips below mirror in place.
                    var imgCtrl = new Image
                    {
                        Stretch = Stretch.Fill,
                        RenderTransformOrigin = new Point(0.5, 0.5),
                    };
                    RenderOptions.SetBitmapScalingMode(imgCtrl, BitmapScalingMode.HighQuality);
                    if (item.FlipHorizontal || item.FlipVertical)
                    {
                        imgCtrl.RenderTransform = new ScaleTransform(item.FlipHorizontal ? -1 : 1, item.FlipVertical ? -1 : 1);
                    }
                    // A missing path or file, or a failed load, leaves the image with no source,
                    // so only the container is shown.
                    if (!string.IsNullOrEmpty(item.ImagePath) && File.Exists(item.ImagePath))
                    {
                        try
                        {
                            var bitmap = new BitmapImage();
                            bitmap.BeginInit();
                            bitmap.UriSource = new Uri(item.ImagePath!, UriKind.Absolute);
                            // `OnLoad` decodes the whole file during `EndInit` and releases the
                            // file. Freezing makes the bitmap immutable.
                            bitmap.CacheOption = BitmapCacheOption.OnLoad;
                            bitmap.EndInit();
                            bitmap.Freeze();
                            imgCtrl.Source = bitmap;
                        }
                        catch { }
                    }

                    // A border is drawn only when the stroke is above 0.1.
                    var imageContainer = new Border
                    {
                        Background = Brushes.Transparent,
                        BorderBrush = item.StrokeWidth > 0.1
                            ? new SolidColorBrush(ResolveEffectiveStrokeColor(item))
                            : Brushes.Transparent,
                        BorderThickness = new Thickness(item.StrokeWidth > 0.1 ? item.StrokeWidth * ds : 0),
                        ClipToBounds = true,
                        Child = imgCtrl
                    };
                    ApplyImageVisualClipAndCorner(imageContainer, item, item.Width * ds, item.Height * ds);
                    // Re-applies the clip whenever the container's real size changes. That size
                    // can differ from Width × scale, for example when `UpdateVisualPosition`
                    // enforces its 12 px minimum.
                    imageContainer.SizeChanged += (s, args) =>
                    {
                        if (s is Border b)
                        {
                            ApplyImageVisualClipAndCorner(b, item, args.NewSize.Width, args.NewSize.Height);
                        }
                    };
                    visual = imageContainer;
                    break;
                }
                case TemplateElementType.Text:
                {
                    var textStrokeColor = ResolveEffectiveStrokeColor(item);
                    visual = new OutlinedTextVisual
                    {
                        Text = item.TextContent,
                        FontFamily = ResolveEditorFontFamily(item.FontFamily),
                        FontSize = Math.Max(4, item.FontSize * ds),
                        FillBrush = new SolidColorBrush(item.TextColor),
                        StrokeBrush = new SolidColorBrush(textStrokeColor),
                        StrokeWidth = Math.Max(0, item.StrokeWidth * ds),
                        FontWeight = item.IsBold ? FontWeights.Bold : FontWeights.Normal,
                        FontStyle = item.IsItalic ? FontStyles.Italic : FontStyles.Normal,
                        IsUnderline = item.IsUnderline,
                        TextAlignment = item.TextAlignment,
                    };
                    break;
                }
                case TemplateElementType.Shape:
                    // Shapes use a fixed fill color. The stroke falls back to white when
                    // transparent, and the scaling rules match `UpdateVisualScaledDetails`.
                    visual = new Border
                    {
                        Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(121, 77, 238)),
                        BorderBrush = new SolidColorBrush(item.StrokeColor == Colors.Transparent ? Colors.White : item.StrokeColor),
                        BorderThickness = new Thickness(item.StrokeWidth > 0 ? item.StrokeWidth * ds : Math.Max(1.5, 2 * ds)),
                        CornerRadius = new CornerRadius(Math.Max(2, 8 * ds)),
                    };
                    break;
                // Every other type, including the QR code, shows the QR preview bitmap. Uniform
                // stretch keeps it square inside the item box.
                default:
                    visual = new Image
                    {
                        Source = QrCodeService.PreviewBitmap(),
                        Stretch = Stretch.Uniform,
                        ToolTip = "QR mẫu; khi chụp sẽ tự gắn link tải ảnh của lượt chụp."
                    };
                    break;
            }

            // The shadow uses fixed floors of blur 4 and depth 2. At scale 0.3, a spread of 10
            // gives a blur of max(4, 3)=4.
            if (item.HasShadow)
            {
                visual.Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = item.ShadowColor,
                    BlurRadius = Math.Max(4, item.ShadowSpread * ds),
                    ShadowDepth = Math.Max(2, item.ShadowDistance * ds),
                    Direction = 315,
                    Opacity = 0.38
                };
            }

            visual.Tag = item;
            visual.Opacity = item.Opacity;
            // Locked items are not hit-testable, so they cannot be clicked or dragged.
            visual.IsHitTestVisible = !item.IsLocked;
            visual.Cursor = item.IsLocked ? Cursors.Arrow : Cursors.SizeAll;

            // Only visuals built at the current display scale get the drag handlers. A visual
            // built with `scaleOverride` gets none.
            if (!scaleOverride.HasValue)
            {
                visual.MouseLeftButtonDown += Visual_MouseLeftButtonDown;
                visual.MouseMove += Visual_MouseMove;
                visual.MouseLeftButtonUp += Visual_MouseLeftButtonUp;
                visual.LostMouseCapture += Visual_LostMouseCapture;
            }

            return visual;
        }

        /// <summary>
        /// Maps design coordinates to canvas pixels. Rotation is applied as a render transform
        /// about the center, so Left and Top stay those of the unrotated box.
        /// </summary>
        private void UpdateVisualPosition(FrameworkElement visual, TemplateItemModel item)
        {
            // Each visual is at least 12 px on each side, so tiny items stay visible and
            // clickable.
            double w = Math.Max(12, item.Width * _canvasDisplayScale);
            double h = Math.Max(12, item.Height * _canvasDisplayScale);
            double x = item.X * _canvasDisplayScale;
            double y = item.Y * _canvasDisplayScale;

            visual.Width = w;
            visual.Height = h;
            Canvas.SetLeft(visual, x);
            Canvas.SetTop(visual, y);

            // Rotations under 0.01° are treated as none, and the transform is removed.
            if (Math.Abs(item.Rotation) > 0.01)
            {
                visual.RenderTransformOrigin = new Point(0.5, 0.5);
                visual.RenderTransform = new RotateTransform(item.Rotation);
            }
            else
            {
                visual.RenderTransform = null;
            }
        }

        /// <summary>
        /// Makes the adorner layer and the current adorner re-measure and redraw after the selected
        /// visual moved or resized.
        /// </summary>
        private void UpdateAdorner()
        {
            if (_selectedVisual == null) return;
            var layer = AdornerLayer.GetAdornerLayer(_selectedVisual);
            layer?.Update(_selectedVisual);
            _currentAdorner?.InvalidateArrange();
            _currentAdorner?.InvalidateVisual();
        }

        /// <summary>
        /// Walks up the visual tree to decide whether a hit came from a resize `Thumb` or an
        /// `Adorner`.
        /// </summary>
        private static bool IsAdornerOrThumb(DependencyObject? dep)
        {
            while (dep != null)
            {
                if (dep is Thumb || dep is Adorner) return true;
                // `GetParent` throws for non-visual elements such as text runs. The loop then
                // stops and the hit is reported as not an adorner.
                try { dep = VisualTreeHelper.GetParent(dep); } catch { break; }
            }
            return false;
        }

        /// <summary>
        /// Tests a point in design units against the item's rectangle rotated about its center. It
        /// moves the point into the item's unrotated frame and compares it with the half-sizes.
        /// </summary>
        private static bool HitTestRotatedRect(TemplateItemModel item, double designX, double designY)
        {
            double cx = item.X + item.Width / 2.0;
            double cy = item.Y + item.Height / 2.0;

            double dx = designX - cx;
            double dy = designY - cy;

            if (Math.Abs(item.Rotation) > 0.01)
            {
                // The negative angle undoes the item's rotation.
                double angleRad = -item.Rotation * Math.PI / 180.0;
                double cosA = Math.Cos(angleRad);
                double sinA = Math.Sin(angleRad);

                // This is a standard 2-D rotation. For a 100×50 item at (0,0) rotated 90°, the
                // point (50,75) gives dx=0 and dy=50, which become rx=50 and ry=0.
                double rx = dx * cosA - dy * sinA;
                double ry = dx * sinA + dy * cosA;
                dx = rx;
                dy = ry;
            }

            // The edges count as inside, so in the example above |50|≤50 and |0|≤25 is a hit.
            return Math.Abs(dx) <= item.Width / 2.0 &&
                   Math.Abs(dy) <= item.Height / 2.0;
        }
    }
}
