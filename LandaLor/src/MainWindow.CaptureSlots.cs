/*
 * Works out where and how the capture-slot progress indicator is drawn over the booth's live view,
 * and keeps its slot items in step as shots are taken, retaken or finished. Layout properties are
 * computed from the selected event's preview position, size and offset strings and from the
 * selected template's size and photo slots. RefreshCaptureSlotProperties raises change
 * notifications for all of them together, so every mutator ends by calling it. The same event
 * settings drive a scaled live-view editor, where dragging or the position buttons write the
 * offsets back and persist them with SaveEvents. Overlay bitmaps are decoded on a worker thread
 * into two caches keyed by resolved path, and the bindings are notified when decoding finishes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using LandaLor.Models;
using LandaLor.Services;
using Orientation = System.Windows.Controls.Orientation;
using Point = System.Windows.Point;
using Color = System.Windows.Media.Color;

namespace LandaLor;

public partial class MainWindow
{
    /// <summary>
    /// Checks states in a fixed priority: original comparison, then a preview error, then the
    /// skin-mask check, and only then a summary for the current sub-tab, so an error or the mask
    /// message hides the settings summary.
    /// </summary>
    public string BeautyStatusSummaryText
    {
        get
        {
            if (_isComparingOriginal)
            {
                return $"Đang hiển thị: Ảnh gốc ({_beautySampleName})";
            }
            if (!string.IsNullOrWhiteSpace(_beautyPreviewError))
            {
                return _beautyPreviewError;
            }
            if (BeautyShowSkinMask)
            {
                return "Vùng da AI nhận diện được phủ hồng • Chế độ kiểm tra, không ghi lên ảnh";
            }

            if (_beautySubTab == "Beauty")
            {
                // A null event, or one with the beauty filter off, falls through to the "off"
                // text. Each adjustment shows its intensity as a percentage only when its own
                // switch is on.
                if (SelectedEvent?.BeautyFilterEnabled == true)
                {
                    string smooth = SelectedEvent.BeautySmoothEnabled ? $"{SelectedEvent.BeautySmoothIntensity}%" : "Tắt";
                    string brighten = SelectedEvent.BeautyBrightenEnabled ? $"{SelectedEvent.BeautyBrightenIntensity}%" : "Tắt";
                    string blemish = SelectedEvent.BeautyBlemishEnabled ? $"{SelectedEvent.BeautyBlemishIntensity}%" : "Tắt";
                    // The first selected preset flag wins. With no preset selected the prefix is
                    // empty and the line begins directly with the smooth value.
                    string presetPrefix = IsBeautyPresetKoreanSelected ? "Hàn Quốc · " : IsBeautyPresetNaturalSelected ? "Tự nhiên · " : IsBeautyPresetStudioProSelected ? "Studio Pro · " : "";
                    return $"{presetPrefix}Mịn {smooth} · Sáng {brighten} · Xóa mụn {blemish}";
                }
                else
                {
                    return "Đang tắt làm đẹp da (Nguyên bản)";
                }
            }
            else
            {
                // A null effect is shown under the fallback name. The intensity comes from the
                // shared selected-filter field, not from the editing fields below.
                string filterName = SelectedPhotoEffect?.Name ?? "Ảnh gốc";
                return $"Bộ lọc: {filterName} ({_selectedFilterIntensity}%)";
            }
        }
    }

    public System.Windows.Visibility FilterEditModalVisibility
    {
        get => _filterEditModalVisibility;
        set => SetProperty(ref _filterEditModalVisibility, value);
    }

    public string FilterEditModalTitle
    {
        get => _filterEditModalTitle;
        set => SetProperty(ref _filterEditModalTitle, value);
    }

    public string EditingFilterName
    {
        get => _editingFilterName;
        set => SetProperty(ref _editingFilterName, value);
    }

    public string EditingFilterDescription
    {
        get => _editingFilterDescription;
        set => SetProperty(ref _editingFilterDescription, value);
    }

    /// <summary>
    /// Values are clamped before storing, so a slider or binding sending 150 stores 100 and -5
    /// stores 0.
    /// </summary>
    public int EditingFilterIntensity
    {
        get => _editingFilterIntensity;
        set => SetProperty(ref _editingFilterIntensity, Math.Clamp(value, 0, 100));
    }

    public string EditingFilterBaseAlgo
    {
        get => _editingFilterBaseAlgo;
        set => SetProperty(ref _editingFilterBaseAlgo, value);
    }

    private double _editingFilterBrightness;
    private double _editingFilterContrast;
    private double _editingFilterTemperature;
    /// <summary>
    /// Brightness, contrast and temperature all share the -100 to 100 range. For example 120
    /// becomes 100.
    /// </summary>
    public double EditingFilterBrightness
    {
        get => _editingFilterBrightness;
        set => SetProperty(ref _editingFilterBrightness, Math.Clamp(value, -100.0, 100.0));
    }

    public double EditingFilterContrast
    {
        get => _editingFilterContrast;
        set => SetProperty(ref _editingFilterContrast, Math.Clamp(value, -100.0, 100.0));
    }

    public double EditingFilterTemperature
    {
        get => _editingFilterTemperature;
        set => SetProperty(ref _editingFilterTemperature, Math.Clamp(value, -100.0, 100.0));
    }

    /// <summary>
    /// Visible only when every gate passes. The booth screen must be active and capturing, with no
    /// photo or filter selection and no intermediate preview shown. The event must enable the
    /// layout preview, the template must need at least two photos, and there must be at least two
    /// slot items.
    /// </summary>
    public System.Windows.Visibility CaptureSlotIndicatorVisibility
    {
        get
        {
            if (_activeScreen != BoothScreenKey || !_isCapturing || _isPhotoSelecting || _isFilterSelecting || IntermediateCapturePreviewVisibility == System.Windows.Visibility.Visible)
            {
                return System.Windows.Visibility.Collapsed;
            }

            if (SelectedEvent?.ShowLayoutPreview != true)
            {
                return System.Windows.Visibility.Collapsed;
            }

            if (SelectedTemplate == null || SelectedTemplate.RequiredPhotos < 2)
            {
                return System.Windows.Visibility.Collapsed;
            }

            if (CaptureSlotItems.Count < 2)
            {
                return System.Windows.Visibility.Collapsed;
            }

            return System.Windows.Visibility.Visible;
        }
    }

    /// <summary>
    /// The list and the mini layout are mutually exclusive views of the same indicator. The mini
    /// layout is chosen only when the mode string equals "Khung layout thu nhỏ" (case-insensitive).
    /// Any other value, including null, selects the list.
    /// </summary>
    public System.Windows.Visibility CaptureSlotListVisibility =>
        CaptureSlotIndicatorVisibility == System.Windows.Visibility.Visible &&
        !string.Equals(SelectedEvent?.LayoutPreviewMode, "Khung layout thu nhỏ", StringComparison.OrdinalIgnoreCase)
            ? System.Windows.Visibility.Visible
            : System.Windows.Visibility.Collapsed;

    public System.Windows.Visibility CaptureMiniLayoutVisibility =>
        CaptureSlotIndicatorVisibility == System.Windows.Visibility.Visible &&
        string.Equals(SelectedEvent?.LayoutPreviewMode, "Khung layout thu nhỏ", StringComparison.OrdinalIgnoreCase)
            ? System.Windows.Visibility.Visible
            : System.Windows.Visibility.Collapsed;

    /// <summary>
    /// Matches position strings by substring in either language, and a right-hand match wins over a
    /// bottom one. A bottom position centres the indicator horizontally, and anything unrecognised
    /// or empty falls back to the left.
    /// </summary>
    public HorizontalAlignment CaptureSlotHorizontalAlignment
    {
        get
        {
            string position = SelectedEvent?.LayoutPreviewPosition ?? "";
            if (position.Contains("phải", StringComparison.OrdinalIgnoreCase) || position.Contains("Right", StringComparison.OrdinalIgnoreCase))
            {
                return HorizontalAlignment.Right;
            }
            if (position.Contains("dưới", StringComparison.OrdinalIgnoreCase) || position.Contains("Bottom", StringComparison.OrdinalIgnoreCase))
            {
                return HorizontalAlignment.Center;
            }
            return HorizontalAlignment.Left;
        }
    }

    /// <summary>
    /// Only a bottom position changes the vertical placement. Left and right positions are
    /// vertically centred.
    /// </summary>
    public VerticalAlignment CaptureSlotVerticalAlignment
    {
        get
        {
            string position = SelectedEvent?.LayoutPreviewPosition ?? "";
            if (position.Contains("dưới", StringComparison.OrdinalIgnoreCase) || position.Contains("Bottom", StringComparison.OrdinalIgnoreCase))
            {
                return VerticalAlignment.Bottom;
            }
            return VerticalAlignment.Center;
        }
    }

    /// <summary>
    /// A bottom indicator lays its slots out in a row. Side indicators stack them in a column.
    /// </summary>
    public Orientation CaptureSlotStackOrientation
    {
        get
        {
            string position = SelectedEvent?.LayoutPreviewPosition ?? "";
            if (position.Contains("dưới", StringComparison.OrdinalIgnoreCase) || position.Contains("Bottom", StringComparison.OrdinalIgnoreCase))
            {
                return Orientation.Horizontal;
            }
            return Orientation.Vertical;
        }
    }

    /// <summary>
    /// Puts the gap on the edge the indicator is anchored to, scaled with the booth. Bottom is
    /// checked first, so a position matching both right and bottom gets a bottom margin. At a
    /// uniform scale of 1.5 the gap is 51.
    /// </summary>
    public Thickness CaptureSlotMargin
    {
        get
        {
            double marginSize = Math.Round(34 * BoothUniformScale);
            if (CaptureSlotVerticalAlignment == VerticalAlignment.Bottom)
            {
                return new Thickness(0, 0, 0, marginSize);
            }
            else if (CaptureSlotHorizontalAlignment == HorizontalAlignment.Right)
            {
                return new Thickness(0, 0, marginSize, 0);
            }
            else
            {
                return new Thickness(marginSize, 0, 0, 0);
            }
        }
    }

    /// <summary>
    /// Sets the scale-transform origin on the anchored edge, so any scaling shrinks the indicator
    /// toward that edge instead of away from it.
    /// </summary>
    public Point CaptureSlotTransformOrigin
    {
        get
        {
            if (CaptureSlotVerticalAlignment == VerticalAlignment.Bottom)
            {
                return new Point(0.5, 1.0);
            }
            else if (CaptureSlotHorizontalAlignment == HorizontalAlignment.Right)
            {
                return new Point(1.0, 0.5);
            }
            else
            {
                return new Point(0.0, 0.5);
            }
        }
    }

    /// <summary>
    /// The stored offsets are clamped before scaling, so a saved X offset of 2000 is treated as
    /// 1800. The editor's drag handler does not clamp, so this is the only bound on how far the
    /// capture indicator moves.
    /// </summary>
    public double CaptureSlotScaledOffsetX => Math.Round(Math.Clamp(SelectedEvent?.LayoutPreviewOffsetX ?? 0, -1800, 1800) * BoothScaleX);
    public double CaptureSlotScaledOffsetY => Math.Round(Math.Clamp(SelectedEvent?.LayoutPreviewOffsetY ?? 0, -1000, 1000) * BoothScaleY);

    /// <summary>
    /// Picks a width from either the digits or the leading word of the size string. The first
    /// matching test wins and anything unrecognised gives 180.
    /// </summary>
    public double CaptureSlotItemWidth
    {
        get
        {
            string size = SelectedEvent?.LayoutPreviewSize ?? "";
            if (size.Contains("140") || size.StartsWith("Nhỏ", StringComparison.OrdinalIgnoreCase))
                return 140;
            if (size.Contains("280") || size.StartsWith("Cực lớn", StringComparison.OrdinalIgnoreCase))
                return 280;
            if (size.Contains("220") || size.StartsWith("Lớn", StringComparison.OrdinalIgnoreCase))
                return 220;
            return 180;
        }
    }

    /// <summary>
    /// Keeps the first template slot's aspect ratio. For example, width 180 with a 600×400 slot
    /// gives 180 × 0.667 = 120. Results are held between 70 and 260, and without usable slot sizes
    /// a 4:3 fallback gives 135.
    /// </summary>
    public double CaptureSlotItemHeight
    {
        get
        {
            double width = CaptureSlotItemWidth;
            if (SelectedTemplate?.PhotoSlots != null && SelectedTemplate.PhotoSlots.Count > 0 &&
                SelectedTemplate.PhotoSlots[0].Width > 0 && SelectedTemplate.PhotoSlots[0].Height > 0)
            {
                double ratio = (double)SelectedTemplate.PhotoSlots[0].Height / SelectedTemplate.PhotoSlots[0].Width;
                return Math.Clamp(Math.Round(width * ratio), 70, 260);
            }
            return Math.Round(width * 0.75);
        }
    }

    public double MiniLayoutWidth => CaptureSlotItemWidth;

    /// <summary>
    /// Scales the template's height by the same factor as its width, falling back to a 2400×3600
    /// reference. Width 180 with a 1200×1800 template gives 270.
    /// </summary>
    public double MiniLayoutHeight
    {
        get
        {
            double w = MiniLayoutWidth;
            double refW = SelectedTemplate != null && SelectedTemplate.Width > 0 ? SelectedTemplate.Width : 2400;
            double refH = SelectedTemplate != null && SelectedTemplate.Height > 0 ? SelectedTemplate.Height : 3600;
            return Math.Round(refH * (w / refW));
        }
    }

    /// <summary>
    /// Never blocks on decoding. A cache miss returns null and starts a background load, and the
    /// binding is updated later through a change notification. A blank path or a missing file also
    /// returns null.
    /// </summary>
    public ImageSource MiniOverlayImage
    {
        get
        {
            string path = SelectedTemplate?.OverlayPath;
            if (string.IsNullOrWhiteSpace(path))
            {
                return null;
            }

            string resolved = AppPaths.ResolveAssetPath(path);
            if (!File.Exists(resolved))
            {
                return null;
            }

            if (_miniOverlayImageCache.TryGetValue(resolved, out var cached))
            {
                return cached;
            }

            PrecacheOverlayImageAsync(path);
            return null;
        }
    }

    /// <summary>
    /// Fills both caches on a worker thread, a large copy (1400) and a mini copy at twice the
    /// current mini-layout width. Bitmaps are frozen so the UI thread can use objects created on
    /// another thread. Any exception just ends the load, leaving whatever was already cached.
    /// </summary>
    private void PrecacheOverlayImageAsync(string overlayPath)
    {
        if (string.IsNullOrWhiteSpace(overlayPath))
        {
            return;
        }

        string resolved = AppPaths.ResolveAssetPath(overlayPath);
        if (!File.Exists(resolved))
        {
            return;
        }

        // Returns early only when both caches already hold this path, so a half-filled pair still
        // gets its missing entry loaded.
        if (_overlayImageCache.ContainsKey(resolved) && _miniOverlayImageCache.ContainsKey(resolved))
        {
            return;
        }

        System.Threading.Tasks.Task.Run(() =>
        {
            try
            {
                if (!_overlayImageCache.ContainsKey(resolved))
                {
                    var bmp = LoadBitmap(resolved, 1400);
                    bmp.Freeze();
                    _overlayImageCache[resolved] = bmp;
                }

                if (!_miniOverlayImageCache.ContainsKey(resolved))
                {
                    int miniWidth = (int)(MiniLayoutWidth * 2.0);
                    var bmp = LoadBitmap(resolved, miniWidth);
                    bmp.Freeze();
                    _miniOverlayImageCache[resolved] = bmp;
                }

                // By the time decoding ends, the operator may have chosen another template. The
                // notification is raised only if the template's overlay still resolves to the same
                // path, compared case-insensitively.
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
                {
                    string currentOverlay = SelectedTemplate?.OverlayPath;
                    string currentResolved = string.IsNullOrWhiteSpace(currentOverlay) ? null : AppPaths.ResolveAssetPath(currentOverlay);
                    if (!string.IsNullOrWhiteSpace(currentResolved) && string.Equals(currentResolved, resolved, StringComparison.OrdinalIgnoreCase))
                    {
                        OnPropertyChanged(nameof(TemplateOverlayImage));
                        OnPropertyChanged(nameof(MiniOverlayImage));
                    }
                }));
            }
            catch 
            {
            }
        });
    }

    /// <summary>
    /// A blank argument clears every cached overlay. Otherwise only the entries for that path's
    /// resolved form are removed, so the next read reloads it from disk.
    /// </summary>
    public void InvalidateOverlayCache(string overlayPath = null)
    {
        if (string.IsNullOrWhiteSpace(overlayPath))
        {
            _overlayImageCache.Clear();
            _miniOverlayImageCache.Clear();
        }
        else
        {
            string resolved = AppPaths.ResolveAssetPath(overlayPath);
            _overlayImageCache.TryRemove(resolved, out _);
            _miniOverlayImageCache.TryRemove(resolved, out _);
        }
    }

    /// <summary>
    /// Creates a new brush on every read, a dark fill with alpha 220 out of 255.
    /// </summary>
    public Brush MiniLayoutBackground => new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(220, 20, 24, 32));

    /// <summary>
    /// Unlike the capture indicator, the editor overlay depends only on the event's preview switch,
    /// so operators can position it outside a capture.
    /// </summary>
    public System.Windows.Visibility LiveViewThumbnailOverlayVisibility =>
        (SelectedEvent?.ShowLayoutPreview ?? false)
            ? System.Windows.Visibility.Visible
            : System.Windows.Visibility.Collapsed;

    public System.Windows.Visibility LiveViewThumbnailsListVisibility =>
        string.Equals(SelectedEvent?.LayoutPreviewMode, "Khung layout thu nhỏ", StringComparison.OrdinalIgnoreCase)
            ? System.Windows.Visibility.Collapsed
            : System.Windows.Visibility.Visible;

    public System.Windows.Visibility LiveViewMiniLayoutVisibility =>
        string.Equals(SelectedEvent?.LayoutPreviewMode, "Khung layout thu nhỏ", StringComparison.OrdinalIgnoreCase)
            ? System.Windows.Visibility.Visible
            : System.Windows.Visibility.Collapsed;

    public System.Windows.Controls.Orientation LiveViewThumbnailsOrientation => CaptureSlotStackOrientation;

    /// <summary>
    /// Uses the same 400/960 factor as the editor's drag mapping, and keeps each slot 48 to 110
    /// wide. For width 180, slotW is 75. A row of 3 then needs (75+6)×3+16 = 259, while a column
    /// needs 75+18 = 93. It reads the editor thumbnail count, so that list must be rebuilt first.
    /// </summary>
    public double LiveViewThumbnailBoxWidth
    {
        get
        {
            double liveViewScale = 400.0 / 960.0;
            double slotW = Math.Clamp(Math.Round(CaptureSlotItemWidth * liveViewScale), 48, 110);
            int count = Math.Max(1, LiveViewEditorThumbnails.Count);

            if (LiveViewThumbnailsOrientation == System.Windows.Controls.Orientation.Horizontal)
            {
                return (slotW + 6) * count + 16;
            }
            return slotW + 18;
        }
    }

    /// <summary>
    /// In a column, each slot's height is capped by dividing a 346-unit span among the items. For 3
    /// items the cap is floor(346/3)−6 = 109. A height of 135 scales to 56, giving a box of
    /// (56+6)×3+42 = 228.
    /// </summary>
    public double LiveViewThumbnailBoxHeight
    {
        get
        {
            double liveViewScale = 400.0 / 960.0;
            int count = Math.Max(1, LiveViewEditorThumbnails.Count);
            double viewH = LiveViewThumbnailsOrientation == System.Windows.Controls.Orientation.Horizontal ? 110.0 : Math.Floor(346.0 / count) - 6.0;
            double slotH = Math.Clamp(Math.Round(CaptureSlotItemHeight * liveViewScale), 36, Math.Max(36, viewH));

            if (LiveViewThumbnailsOrientation == System.Windows.Controls.Orientation.Horizontal)
            {
                return slotH + 42;
            }
            return (slotH + 6) * count + 42;
        }
    }

    /// <summary>
    /// Anchors the box on an 800-wide editor canvas (left inset 14, right flush minus 14, or
    /// centred for bottom), then adds the scaled offset. The clamp keeps it inside the canvas. For
    /// example, right with w = 93 gives 693, and an offset of 120 adds 50, giving 743, which is
    /// clamped to 707.
    /// </summary>
    public double LiveViewThumbnailCanvasLeft
    {
        get
        {
            double liveViewScale = 400.0 / 960.0;
            double w = LiveViewThumbnailBoxWidth;
            double left = 14;
            string position = SelectedEvent?.LayoutPreviewPosition ?? "Bên trái";

            if (position.Contains("phải", StringComparison.OrdinalIgnoreCase) || position.Contains("Right", StringComparison.OrdinalIgnoreCase))
            {
                left = 800 - w - 14;
            }
            else if (position.Contains("dưới", StringComparison.OrdinalIgnoreCase) || position.Contains("Bottom", StringComparison.OrdinalIgnoreCase))
            {
                left = (800 - w) / 2.0;
            }

            double offset = (SelectedEvent?.LayoutPreviewOffsetX ?? 0) * liveViewScale;
            return Math.Clamp(left + offset, 0, Math.Max(0, 800 - w));
        }
    }

    /// <summary>
    /// The box starts vertically centred on a 450-high canvas, or sits 14 above the bottom for
    /// bottom positions. The scaled offset is then added and the result clamped inside the canvas.
    /// </summary>
    public double LiveViewThumbnailCanvasTop
    {
        get
        {
            double liveViewScale = 400.0 / 960.0;
            double h = LiveViewThumbnailBoxHeight;
            double top = (450 - h) / 2.0;
            string position = SelectedEvent?.LayoutPreviewPosition ?? "Bên trái";

            if (position.Contains("dưới", StringComparison.OrdinalIgnoreCase) || position.Contains("Bottom", StringComparison.OrdinalIgnoreCase))
            {
                top = 450 - h - 14;
            }

            double offset = (SelectedEvent?.LayoutPreviewOffsetY ?? 0) * liveViewScale;
            return Math.Clamp(top + offset, 0, Math.Max(0, 450 - h));
        }
    }

    /// <summary>
    /// 0.41666… equals the 400/960 editor factor, with minimums of 60 and 80 so small templates
    /// stay visible.
    /// </summary>
    public double LiveViewMiniFrameWidth => Math.Max(60, Math.Round(MiniLayoutWidth * 0.4166666666666667));
    public double LiveViewMiniFrameHeight => Math.Max(80, Math.Round(MiniLayoutHeight * 0.4166666666666667));

    /// <summary>
    /// Rebuilds sample thumbnails before raising notifications, because box sizes and positions
    /// read the list's count. Slot 1 is shown active and slot 2 completed, so both states can be
    /// seen while editing. Without a template of two or more photos, three samples are used.
    /// </summary>
    public void RefreshLiveViewEditorThumbnails()
    {
        LiveViewEditorThumbnails.Clear();
        int count = SelectedTemplate?.RequiredPhotos ?? 3;
        if (count < 2) count = 3;

        double liveViewScale = 400.0 / 960.0;
        int actualCount = Math.Max(1, count);
        double viewH = LiveViewThumbnailsOrientation == System.Windows.Controls.Orientation.Horizontal ? 110.0 : Math.Floor(346.0 / actualCount) - 6.0;
        double slotH = Math.Clamp(Math.Round(CaptureSlotItemHeight * liveViewScale), 36, Math.Max(36, viewH));
        double slotW = Math.Clamp(Math.Round(CaptureSlotItemWidth * liveViewScale), 48, 110);

        for (int i = 0; i < count; i++)
        {
            LiveViewEditorThumbnails.Add(new CaptureSlotProgressItem
            {
                SlotIndex = i + 1,
                IsActive = (i == 0),
                IsCompleted = (i == 1),
                Width = slotW,
                Height = slotH
            });
        }

        OnPropertyChanged(nameof(LiveViewThumbnailOverlayVisibility));
        OnPropertyChanged(nameof(LiveViewThumbnailsListVisibility));
        OnPropertyChanged(nameof(LiveViewMiniLayoutVisibility));
        OnPropertyChanged(nameof(LiveViewThumbnailsOrientation));
        OnPropertyChanged(nameof(LiveViewThumbnailBoxWidth));
        OnPropertyChanged(nameof(LiveViewThumbnailBoxHeight));
        OnPropertyChanged(nameof(LiveViewThumbnailCanvasLeft));
        OnPropertyChanged(nameof(LiveViewThumbnailCanvasTop));
        OnPropertyChanged(nameof(LiveViewMiniFrameWidth));
        OnPropertyChanged(nameof(LiveViewMiniFrameHeight));
        RefreshCaptureSlotProperties();
    }

    /// <summary>
    /// Thumbnail drag state: the flag, and where a drag (mouse or touch) began with the event's
    /// layout preview offsets then.
    /// </summary>
    private bool _isDraggingLiveViewThumbnail;
    private Point _liveViewDragStartPoint;
    private double _liveViewStartOffsetX;
    private double _liveViewStartOffsetY;

    /// <summary>
    /// Records the pointer position and the event's current offsets at the start of the drag.
    /// Capturing the mouse keeps move and up events arriving even when the pointer leaves the box.
    /// </summary>
    private void LiveViewThumbnailBox_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left && SelectedEvent != null)
        {
            _isDraggingLiveViewThumbnail = true;
            // The pointer is measured against the overlay canvas when it exists, else the preview
            // grid, else the window. The move handler uses the same chain so both points share one
            // coordinate space.
            UIElement containerElement = (System.Windows.UIElement)LiveViewOverlayCanvas ?? (System.Windows.UIElement)LiveViewPreviewGrid ?? this;
            _liveViewDragStartPoint = e.GetPosition(containerElement);
            _liveViewStartOffsetX = SelectedEvent.LayoutPreviewOffsetX;
            _liveViewStartOffsetY = SelectedEvent.LayoutPreviewOffsetY;

            if (sender is FrameworkElement element)
            {
                element.CaptureMouse();
            }
            e.Handled = true;
        }
    }

    /// <summary>
    /// Each move recomputes the offset from the drag's starting values, not from the previous move,
    /// so rounding never builds up. Ten units of pointer travel become 24 offset units.
    /// </summary>
    private void LiveViewThumbnailBox_MouseMove(object sender, MouseEventArgs e)
    {
        if (_isDraggingLiveViewThumbnail && SelectedEvent != null)
        {
            UIElement containerElement = (System.Windows.UIElement)LiveViewOverlayCanvas ?? (System.Windows.UIElement)LiveViewPreviewGrid ?? this;
            var currentPoint = e.GetPosition(containerElement);
            double deltaX = (currentPoint.X - _liveViewDragStartPoint.X) * 2.4; // scale: 960/400 = 2.4
            double deltaY = (currentPoint.Y - _liveViewDragStartPoint.Y) * 2.4;

            double newOffsetX = _liveViewStartOffsetX + deltaX;
            double newOffsetY = _liveViewStartOffsetY + deltaY;

            SelectedEvent.LayoutPreviewOffsetX = Math.Round(newOffsetX);
            SelectedEvent.LayoutPreviewOffsetY = Math.Round(newOffsetY);

            RefreshLiveViewEditorThumbnails();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Saving only here writes events once per drag instead of on every mouse move.
    /// </summary>
    private void LiveViewThumbnailBox_MouseUp(object sender, MouseButtonEventArgs e)
    {
        if (_isDraggingLiveViewThumbnail)
        {
            _isDraggingLiveViewThumbnail = false;
            if (sender is FrameworkElement element)
            {
                element.ReleaseMouseCapture();
            }
            SaveEvents();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Choosing a preset anchor clears the offsets, so the box lands exactly on that anchor before
    /// the change is saved.
    /// </summary>
    private void LiveViewPositionLeft_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedEvent == null) return;
        SelectedEvent.LayoutPreviewPosition = "Bên trái";
        SelectedEvent.LayoutPreviewOffsetX = 0;
        SelectedEvent.LayoutPreviewOffsetY = 0;
        RefreshLiveViewEditorThumbnails();
        SaveEvents();
    }

    private void LiveViewPositionRight_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedEvent == null) return;
        SelectedEvent.LayoutPreviewPosition = "Bên phải";
        SelectedEvent.LayoutPreviewOffsetX = 0;
        SelectedEvent.LayoutPreviewOffsetY = 0;
        RefreshLiveViewEditorThumbnails();
        SaveEvents();
    }

    private void LiveViewPositionBottom_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedEvent == null) return;
        SelectedEvent.LayoutPreviewPosition = "Phía dưới";
        SelectedEvent.LayoutPreviewOffsetX = 0;
        SelectedEvent.LayoutPreviewOffsetY = 0;
        RefreshLiveViewEditorThumbnails();
        SaveEvents();
    }

    /// <summary>
    /// Keeps the current anchor and removes only the dragged offset.
    /// </summary>
    private void ResetLiveViewThumbnailPosition_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedEvent == null) return;
        SelectedEvent.LayoutPreviewOffsetX = 0;
        SelectedEvent.LayoutPreviewOffsetY = 0;
        RefreshLiveViewEditorThumbnails();
        SaveEvents();
    }

    /// <summary>
    /// Raises the capture settings' computed states: the live-view mask, which follows
    /// LiveViewMaskEnabled, and the slot indicator's placement, which follows the layout preview
    /// position. Call it after the selection or one of those settings changed.
    /// </summary>
    public void NotifyCaptureRedesignStates()
    {
        OnPropertyChanged(nameof(LiveViewMaskVisibility));
        RefreshCaptureSlotProperties();
    }

    /// <summary>
    /// Can be called from capture threads. Dispatcher.Invoke runs it on the UI thread and waits for
    /// it to finish before returning.
    /// </summary>
    public void RefreshCaptureSlotProperties()
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(RefreshCaptureSlotProperties);
            return;
        }

        OnPropertyChanged(nameof(CaptureSlotIndicatorVisibility));
        OnPropertyChanged(nameof(CaptureSlotListVisibility));
        OnPropertyChanged(nameof(CaptureMiniLayoutVisibility));
        OnPropertyChanged(nameof(CaptureSlotHorizontalAlignment));
        OnPropertyChanged(nameof(CaptureSlotVerticalAlignment));
        OnPropertyChanged(nameof(CaptureSlotStackOrientation));
        OnPropertyChanged(nameof(CaptureSlotMargin));
        OnPropertyChanged(nameof(CaptureSlotTransformOrigin));
        OnPropertyChanged(nameof(CaptureSlotScaledOffsetX));
        OnPropertyChanged(nameof(CaptureSlotScaledOffsetY));
        OnPropertyChanged(nameof(BoothUniformScale));
        OnPropertyChanged(nameof(CaptureSlotItemWidth));
        OnPropertyChanged(nameof(CaptureSlotItemHeight));
        OnPropertyChanged(nameof(MiniLayoutWidth));
        OnPropertyChanged(nameof(MiniLayoutHeight));
        OnPropertyChanged(nameof(MiniOverlayImage));
        OnPropertyChanged(nameof(MiniLayoutBackground));
    }

    /// <summary>
    /// Always clears the old items first. When the preview does not apply, it still raises
    /// notifications so the indicator collapses instead of showing stale slots.
    /// </summary>
    private void InitializeCaptureSlotProgress()
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(InitializeCaptureSlotProgress);
            return;
        }

        CaptureSlotItems.Clear();
        if (SelectedTemplate == null || SelectedTemplate.RequiredPhotos < 2 || SelectedEvent?.ShowLayoutPreview != true)
        {
            RefreshCaptureSlotProperties();
            return;
        }

        int total = SelectedTemplate.RequiredPhotos;
        // The Self mode test is case-sensitive, while Extra is compared case-insensitively and
        // adds at least one shot.
        if (SelectedEvent?.CaptureModeKind == "Self")
        {
            total += SelectedEvent.SelfExtraShotsCount;
        }
        if (string.Equals(SelectedEvent?.CaptureModeKind, "Extra", StringComparison.OrdinalIgnoreCase))
        {
            total += Math.Max(1, SelectedEvent?.ExtraShotsCount ?? 1);
        }

        double miniWidth = MiniLayoutWidth;
        double templateWidth = SelectedTemplate.Width > 0 ? SelectedTemplate.Width : 2400;
        double scale = miniWidth / templateWidth;

        var slots = SelectedTemplate.PhotoSlots ?? new List<PhotoSlot>();
        // The loop is capped at the template's photo count, so extra shots get no item here.
        // UpdateCaptureSlotActive appends them when they are reached.
        for (int i = 0; i < Math.Min(total, SelectedTemplate.RequiredPhotos); i++)
        {
            var item = new CaptureSlotProgressItem
            {
                SlotIndex = i + 1,
                IsActive = (i == 0),
                IsCompleted = false,
                Thumbnail = null,
                Width = CaptureSlotItemWidth,
                Height = CaptureSlotItemHeight
            };

            // Template slots are scaled into mini-layout coordinates. With a mini width of 180 and
            // a template 1800 wide, the scale is 0.1, so a slot at Left 300 is placed at 30. Sizes
            // are never smaller than 15.
            if (i < slots.Count)
            {
                var slot = slots[i];
                item.CanvasLeft = Math.Round(slot.Left * scale);
                item.CanvasTop = Math.Round(slot.Top * scale);
                item.Width = Math.Max(15.0, Math.Round(slot.Width * scale));
                item.Height = Math.Max(15.0, Math.Round(slot.Height * scale));
            }
            else
            {
                item.CanvasLeft = 4.0;
                item.CanvasTop = 4.0 + (i * 35.0);
                item.Width = Math.Max(15.0, miniWidth - 8.0);
                item.Height = 30.0;
            }

            CaptureSlotItems.Add(item);
        }

        RefreshCaptureSlotProperties();
    }

    /// <summary>
    /// Builds the items on demand if none exist yet. A shot number with no item, such as an extra
    /// shot beyond the layout, gets a new item without canvas coordinates. After the loop, exactly
    /// the matching item is active.
    /// </summary>
    private void UpdateCaptureSlotActive(int currentShotNumber)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(() => UpdateCaptureSlotActive(currentShotNumber));
            return;
        }

        if (CaptureSlotItems.Count == 0 && SelectedTemplate != null && SelectedTemplate.RequiredPhotos > 0)
        {
            InitializeCaptureSlotProgress();
        }

        if (CaptureSlotItems.Count > 0 && CaptureSlotItems.All(s => s.SlotIndex != currentShotNumber))
        {
            CaptureSlotItems.Add(new CaptureSlotProgressItem
            {
                SlotIndex = currentShotNumber,
                Width = CaptureSlotItemWidth,
                Height = CaptureSlotItemHeight
            });
        }

        foreach (var item in CaptureSlotItems)
        {
            item.IsActive = (item.SlotIndex == currentShotNumber);
        }
        RefreshCaptureSlotProperties();
    }

    /// <summary>
    /// The thumbnail is decoded off the UI thread at width 400. If loading fails the thumbnail
    /// stays null but the slot is still marked completed.
    /// </summary>
    private async System.Threading.Tasks.Task UpdateCaptureSlotCompletedAsync(int shotNumber, string photoPath)
    {
        var item = CaptureSlotItems.FirstOrDefault(s => s.SlotIndex == shotNumber);
        if (item == null)
        {
            return;
        }

        System.Windows.Media.Imaging.BitmapSource thumbnail = null;
        try
        {
            thumbnail = await System.Threading.Tasks.Task.Run(() => LoadBitmap(photoPath, 400));
        }
        catch
        {
        }

        // The items may have been rebuilt while the decode was awaited. An item no longer in the
        // collection is left alone so it cannot change the new progress.
        if (!CaptureSlotItems.Contains(item))
        {
            return;
        }

        item.IsActive = false;
        item.Thumbnail = thumbnail;
        item.IsCompleted = true;
        RefreshCaptureSlotProperties();
    }

    /// <summary>
    /// Does the same work as the async version, but decodes on the calling thread. It raises
    /// notifications even when no item matches.
    /// </summary>
    private void UpdateCaptureSlotCompleted(int shotNumber, string photoPath)
    {
        var item = CaptureSlotItems.FirstOrDefault(s => s.SlotIndex == shotNumber);
        if (item != null)
        {
            item.IsActive = false;
            try
            {
                item.Thumbnail = LoadBitmap(photoPath, 400);
            }
            catch
            {
            }
            item.IsCompleted = true;
        }
        RefreshCaptureSlotProperties();
    }

    /// <summary>
    /// Used when a shot is taken again. It clears the slot's thumbnail and completed flag and marks
    /// it active. Other items' flags are not touched.
    /// </summary>
    private void ResetCaptureSlot(int shotNumber)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(() => ResetCaptureSlot(shotNumber));
            return;
        }

        if (CaptureSlotItems.Count == 0 && SelectedTemplate != null && SelectedTemplate.RequiredPhotos > 0)
        {
            InitializeCaptureSlotProgress();
        }

        var item = CaptureSlotItems.FirstOrDefault(s => s.SlotIndex == shotNumber);
        if (item != null)
        {
            item.IsCompleted = false;
            item.Thumbnail = null;
            item.IsActive = true;
        }
        RefreshCaptureSlotProperties();
    }
}
