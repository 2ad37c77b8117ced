/*
 * Supplies the bindable state behind the booth's print dialog, review and photo-selection
 * overlays, welcome-screen layout and gallery selection. In the print dialog, the chosen template
 * or pending gallery file picks a target printer profile. That profile drives both the
 * asynchronous spooler check shown as a banner and the per-session, per-event and per-printer
 * quantity checks in CanConfirmPrintModal and UpdatePrintModalState. Most members are computed
 * getters over SelectedEvent, PreviewImage and capture flags such as _isCapturing and
 * _isPhotoSelecting, so bindings re-read them only when some setter raises PropertyChanged for
 * them; the PreviewImage, LiveViewImage and IsFilterSelecting setters fan out those notifications.
 * Layout getters fall back to fixed defaults whenever the event or one of its settings is missing.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using LandaLor.Models;
using LandaLor.Services;
using WpfButton = System.Windows.Controls.Button;
using WpfTextBox = System.Windows.Controls.TextBox;
using WpfImage = System.Windows.Controls.Image;
using WpfVisibility = System.Windows.Visibility;
using WpfCheckBox = System.Windows.Controls.CheckBox;
using WpfColor = System.Windows.Media.Color;
using WpfRectangle = System.Windows.Shapes.Rectangle;
using WpfColorConverter = System.Windows.Media.ColorConverter;
using DrawingImage = System.Windows.Media.Imaging.BitmapImage;
using QrCodeGenerator = QRCoder.QRCodeGenerator;
using QrCodeData = QRCoder.QRCodeData;
using QrCode = QRCoder.QRCode;
using System.Printing;
using PrintQueueStatus = System.Printing.PrintQueueStatus;
using WPFWindow = System.Windows.Window;
using DrawingColor = System.Drawing.Color;
using DrawingPoint = System.Drawing.Point;
using DrawingBitmap = System.Drawing.Bitmap;
using DrawingGraphics = System.Drawing.Graphics;
using DrawingSize = System.Drawing.Size;
using DrawingSmoothingMode = System.Drawing.Drawing2D.SmoothingMode;
using DrawingInterpolationMode = System.Drawing.Drawing2D.InterpolationMode;
using DrawingPixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode;

namespace LandaLor;

public partial class MainWindow : WPFWindow, INotifyPropertyChanged
{
    /// <summary>
    /// Sets the dialog's target-printer banner in two steps: a neutral checking state right away,
    /// then a ready or warning state once the spooler inspection returns. Any exception ends the
    /// method silently, leaving whichever banner was set last.
    /// </summary>
    private async System.Threading.Tasks.Task RefreshPrintModalTargetPrinterAsync()
    {
        try
        {
            // With a pending gallery file no template is passed, so the profile lookup depends on
            // the file path alone; otherwise the selected template, or the template of the
            // selected card, is used.
            var currentTpl = !string.IsNullOrWhiteSpace(_pendingGalleryPrintFilePath) ? null : (SelectedTemplate ?? SelectedTemplateCard?.Template);
            // Raw-photo prints always target SelectedDnpProfile, whatever template is selected.
            var targetProfile = _isPendingPrintRawPhoto ? SelectedDnpProfile : GetTargetPrinterProfile(currentTpl, _pendingGalleryPrintFilePath);

            // A profile counts as the second slot when it is the SelectedEpsonProfile instance or
            // its Role is Secondary in any letter case; a null profile falls to slot 1.
            bool isSecondary = targetProfile == SelectedEpsonProfile ||
                               string.Equals(targetProfile?.Role, "Secondary", StringComparison.OrdinalIgnoreCase);
            
            string slotLabel = isSecondary ? "Máy in 2" : "Máy in 1";
            // An empty paper size falls back per slot: A4 for the second slot, 4x6 for the first.
            string paperLabel = isSecondary ? (string.IsNullOrWhiteSpace(targetProfile?.PaperSize) ? "A4" : targetProfile.PaperSize) : (string.IsNullOrWhiteSpace(targetProfile?.PaperSize) ? "4x6" : targetProfile.PaperSize);

            // A missing or unconfigured profile gets the red warning banner, and no spooler check
            // is made.
            if (targetProfile == null || !targetProfile.IsConfigured)
            {
                PrintModalTargetPrinterText = $"⚠️ Đích: {slotLabel} ({paperLabel}) — Chưa cấu hình máy in";
                PrintModalTargetPrinterBg = new SolidColorBrush(System.Windows.Media.Color.FromRgb(254, 242, 242));
                PrintModalTargetPrinterBorder = new SolidColorBrush(System.Windows.Media.Color.FromRgb(252, 165, 165));
                PrintModalTargetPrinterFg = new SolidColorBrush(System.Windows.Media.Color.FromRgb(185, 28, 28));
                return;
            }

            var printerName = targetProfile.WindowsPrinterName;
            // The short label goes into every later banner text, so the user sees which device is
            // targeted.
            var shortLabel = PrinterService.GetFriendlyPrinterLabel(printerName, slotLabel);

            // The grey checking banner is set before the await, so the dialog does not keep
            // showing an earlier result while the spooler is queried.
            PrintModalTargetPrinterText = $"🖨 Đích: {slotLabel} · {shortLabel} ({paperLabel}) — Đang kiểm tra...";
            PrintModalTargetPrinterBg = new SolidColorBrush(System.Windows.Media.Color.FromRgb(248, 250, 252));
            PrintModalTargetPrinterBorder = new SolidColorBrush(System.Windows.Media.Color.FromRgb(203, 213, 225));
            PrintModalTargetPrinterFg = new SolidColorBrush(System.Windows.Media.Color.FromRgb(71, 85, 105));

            // The spooler query runs on the thread pool to keep the dialog responsive; the code
            // after the await sets bound properties, so it relies on resuming on the context that
            // started the call.
            var statusDiag = await System.Threading.Tasks.Task.Run(() => PrinterService.InspectPrinterSpoolerStatus(printerName));
            
            // Only update if modal is still open
            if (PrintQuantityModalVisibility != WpfVisibility.Visible) return;

            // A ready printer turns the banner green; otherwise the diagnosis reason replaces the
            // checking suffix on a red banner.
            if (statusDiag.IsReady)
            {
                PrintModalTargetPrinterText = $"🖨 Đích: {slotLabel} · {shortLabel} ({paperLabel}) — Sẵn sàng in";
                PrintModalTargetPrinterBg = new SolidColorBrush(System.Windows.Media.Color.FromRgb(236, 253, 245));
                PrintModalTargetPrinterBorder = new SolidColorBrush(System.Windows.Media.Color.FromRgb(110, 231, 183));
                PrintModalTargetPrinterFg = new SolidColorBrush(System.Windows.Media.Color.FromRgb(6, 95, 70));
            }
            else
            {
                PrintModalTargetPrinterText = $"⚠️ {slotLabel} · {shortLabel} ({paperLabel}): {statusDiag.UserFriendlyReason}";
                PrintModalTargetPrinterBg = new SolidColorBrush(System.Windows.Media.Color.FromRgb(254, 242, 242));
                PrintModalTargetPrinterBorder = new SolidColorBrush(System.Windows.Media.Color.FromRgb(248, 113, 113));
                PrintModalTargetPrinterFg = new SolidColorBrush(System.Windows.Media.Color.FromRgb(185, 28, 28));
            }
        }
        catch { }
    }
    /// <summary>
    /// UpdatePrintModalState always sets the warning text and its visibility together, and an empty
    /// text is paired with Collapsed there.
    /// </summary>
    public string PrintModalWarningText
    {
        get => _printModalWarningText;
        set => SetProperty(ref _printModalWarningText, value);
    }

    public WpfVisibility PrintModalWarningVisibility
    {
        get => _printModalWarningVisibility;
        set => SetProperty(ref _printModalWarningVisibility, value);
    }

    /// <summary>
    /// Returns 1 or 2 for the printer whose quota the dialog checks. Raw photos always count
    /// against printer 1. Otherwise a profile that is the SelectedEpsonProfile instance, or has
    /// paper size A4 in any case, counts as printer 2; a null profile counts as printer 1.
    /// </summary>
    private int GetModalTargetPrinterIndex()
    {
        if (_isPendingPrintRawPhoto) return 1;

        var currentTpl = !string.IsNullOrWhiteSpace(_pendingGalleryPrintFilePath) ? null : (SelectedTemplate ?? SelectedTemplateCard?.Template);
        var targetProfile = GetTargetPrinterProfile(currentTpl, _pendingGalleryPrintFilePath);

        bool isSecondary = targetProfile == SelectedEpsonProfile ||
                           string.Equals(targetProfile?.PaperSize, "A4", StringComparison.OrdinalIgnoreCase);
        return isSecondary ? 2 : 1;
    }

    /// <summary>
    /// Gates confirmation by at least one copy, then the session maximum, then the event and
    /// printer quotas when limits are enabled. Example: with MaxPrintsPerSession 5, EventPrintLimit
    /// 100 and EventPrintRemaining 3, a quantity of 4 passes the session check but fails the event
    /// quota.
    /// </summary>
    public bool CanConfirmPrintModal
    {
        get
        {
            if (PrintQuantity < 1) return false;

            // With no event selected the session cap is 5 and every quota check is skipped.
            int maxSession = SelectedEvent?.MaxPrintsPerSession ?? 5;
            if (PrintQuantity > maxSession) return false;

            if (SelectedEvent?.EnablePrintLimits == true)
            {
                // A limit of 0 or less means that quota is not enforced, so only positive limits
                // are compared with the remaining count.
                if (SelectedEvent.EventPrintLimit > 0)
                {
                    if (PrintQuantity > SelectedEvent.EventPrintRemaining) return false;
                }

                // The per-printer quota that applies follows the current target printer, which is
                // resolved again on every read.
                int targetIdx = GetModalTargetPrinterIndex();
                if (targetIdx == 2)
                {
                    if (SelectedEvent.Printer2Limit > 0 && PrintQuantity > SelectedEvent.Printer2Remaining) return false;
                }
                else
                {
                    if (SelectedEvent.Printer1Limit > 0 && PrintQuantity > SelectedEvent.Printer1Remaining) return false;
                }
            }

            return true;
        }
    }

    /// <summary>
    /// Shows at most one warning, by precedence: session maximum first, then event quota, then the
    /// target printer's quota; the first failing rule wins and later ones are not reported. A
    /// quantity below 1 blocks confirmation but produces no warning here.
    /// </summary>
    private void UpdatePrintModalState()
    {
        int maxSession = SelectedEvent?.MaxPrintsPerSession ?? 5;
        if (PrintQuantity > maxSession)
        {
            PrintModalWarningText = $"⚠️ Vượt quá số lượng in tối đa trong 1 phiên ({maxSession} bản)!";
            PrintModalWarningVisibility = WpfVisibility.Visible;
        }
        else if (SelectedEvent?.EnablePrintLimits == true && SelectedEvent.EventPrintLimit > 0 && PrintQuantity > SelectedEvent.EventPrintRemaining)
        {
            PrintModalWarningText = $"⚠️ Không đủ hạn mức! Sự kiện chỉ còn {SelectedEvent.EventPrintRemaining} bản in.";
            PrintModalWarningVisibility = WpfVisibility.Visible;
        }
        else if (SelectedEvent?.EnablePrintLimits == true)
        {
            int targetIdx = GetModalTargetPrinterIndex();
            if (targetIdx == 2 && SelectedEvent.Printer2Limit > 0 && PrintQuantity > SelectedEvent.Printer2Remaining)
            {
                PrintModalWarningText = $"⚠️ Không đủ hạn mức! Máy in 2 chỉ còn {SelectedEvent.Printer2Remaining} bản in.";
                PrintModalWarningVisibility = WpfVisibility.Visible;
            }
            else if (targetIdx == 1 && SelectedEvent.Printer1Limit > 0 && PrintQuantity > SelectedEvent.Printer1Remaining)
            {
                PrintModalWarningText = $"⚠️ Không đủ hạn mức! Máy in 1 chỉ còn {SelectedEvent.Printer1Remaining} bản in.";
                PrintModalWarningVisibility = WpfVisibility.Visible;
            }
            else
            {
                PrintModalWarningText = "";
                PrintModalWarningVisibility = WpfVisibility.Collapsed;
            }
        }
        else
        {
            PrintModalWarningText = "";
            PrintModalWarningVisibility = WpfVisibility.Collapsed;
        }

        // These getters are computed, so bindings re-read the session, quota, button-text and
        // confirm-state values only when they are raised here, after the warning has been chosen.
        OnPropertyChanged(nameof(PrintModalSessionLimitText));
        OnPropertyChanged(nameof(PrintModalQuotaRemainingText));
        OnPropertyChanged(nameof(PrintModalConfirmButtonText));
        OnPropertyChanged(nameof(CanConfirmPrintModal));
    }

    /// <summary>
    /// Prefers the pending gallery file: it is decoded through LoadExifOrientedBitmap with 600 as
    /// its size argument, then turned by the manual rotation. A missing file or a load exception
    /// drops through to PreviewImage. The bitmap is rebuilt on every read.
    /// </summary>
    public ImageSource? PrintModalPreviewImage
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(_pendingGalleryPrintFilePath) && File.Exists(_pendingGalleryPrintFilePath))
            {
                try
                {
                    // Load gallery file EXIF oriented bitmap
                    var loadedBmp = LoadExifOrientedBitmap(_pendingGalleryPrintFilePath, 600);
                    // The angle is normalised into 0..359 because the C# remainder keeps the sign:
                    // -90 % 360 is -90, which becomes 270, and 450 becomes 90.
                    int angle = _pendingGalleryPrintManualRotation % 360;
                    if (angle < 0) angle += 360;

                    if (angle != 0)
                    {
                        var rotated = new TransformedBitmap(loadedBmp, new RotateTransform(angle));
                        // Freezing makes the transformed bitmap read-only and usable from any
                        // thread.
                        rotated.Freeze();
                        return rotated;
                    }
                    return loadedBmp;
                }
                catch { }
            }
            return PreviewImage; // Fallback to the current preview image
        }
    }

    private BitmapSource? _previewImage;
    /// <summary>
    /// Setting the preview switches the booth between live view and review, so a change re-raises
    /// every visibility that tests PreviewImage, plus the print-dialog preview and the fitted
    /// review box.
    /// </summary>
    public BitmapSource? PreviewImage
    {
        get => _previewImage;
        set
        {
            // The active flag is written before the equality check, so it is refreshed even when
            // the same image is assigned again.
            _isPreviewImageActive = value != null;
            if (SetProperty(ref _previewImage, value))
            {
                OnPropertyChanged(nameof(PreviewPlaceholder));
                OnPropertyChanged(nameof(PreviewImageVisibility));
                OnPropertyChanged(nameof(IntermediateCapturePreviewVisibility));
                OnPropertyChanged(nameof(LiveViewDisplayVisibility));
                OnPropertyChanged(nameof(LiveViewMaskVisibility));
                OnPropertyChanged(nameof(LiveViewGradientOverlayVisibility));
                OnPropertyChanged(nameof(StageOverlayVisibility));
                OnPropertyChanged(nameof(BoothLiveOverlayVisibility));
                OnPropertyChanged(nameof(PrintModalPreviewImage));
                NotifyLiveSharingVisibilities();
                NotifyFittedReviewPhotoBoxChanged();
            }
        }
    }

    /// <summary>
    /// Each of the four box properties recomputes the whole fit and keeps one coordinate.
    /// </summary>
    public double FittedReviewPhotoBoxX
    {
        get
        {
            CalculateFittedReviewPhotoBox(out double x, out double y, out double w, out double h);
            return x;
        }
    }

    public double FittedReviewPhotoBoxY
    {
        get
        {
            CalculateFittedReviewPhotoBox(out double x, out double y, out double w, out double h);
            return y;
        }
    }

    public double FittedReviewPhotoBoxWidth
    {
        get
        {
            CalculateFittedReviewPhotoBox(out double x, out double y, out double w, out double h);
            return w;
        }
    }

    public double FittedReviewPhotoBoxHeight
    {
        get
        {
            CalculateFittedReviewPhotoBox(out double x, out double y, out double w, out double h);
            return h;
        }
    }

    /// <summary>
    /// Raises all four coordinates together so a bound element moves and resizes in one pass.
    /// </summary>
    public void NotifyFittedReviewPhotoBoxChanged()
    {
        OnPropertyChanged(nameof(FittedReviewPhotoBoxX));
        OnPropertyChanged(nameof(FittedReviewPhotoBoxY));
        OnPropertyChanged(nameof(FittedReviewPhotoBoxWidth));
        OnPropertyChanged(nameof(FittedReviewPhotoBoxHeight));
    }

    /// <summary>
    /// Fits the preview image inside the layout's photo box, keeping its aspect ratio and centring
    /// it. Example with the default box 260,25 at 1400×830 and a 3000×2000 image: scale is
    /// min(0.467, 0.415) = 0.415, giving 1245×830, so X = 260 + 155/2 = 337.5, rounded to 338, and
    /// Y stays 25.
    /// </summary>
    private void CalculateFittedReviewPhotoBox(out double outX, out double outY, out double outW, out double outH)
    {
        var photoBox = SelectedEvent?.SharingLayout?.PhotoBox;
        // A missing layout or any value of 0 or less falls back to its default, including an X or
        // Y of exactly 0.
        double boxX = photoBox != null && photoBox.X > 0 ? photoBox.X : 260;
        double boxY = photoBox != null && photoBox.Y > 0 ? photoBox.Y : 25;
        double boxW = photoBox != null && photoBox.Width > 0 ? photoBox.Width : 1400;
        double boxH = photoBox != null && photoBox.Height > 0 ? photoBox.Height : 830;

        // Without an image of positive size the full box is returned unchanged.
        if (PreviewImage == null || PreviewImage.PixelWidth <= 0 || PreviewImage.PixelHeight <= 0)
        {
            outX = boxX;
            outY = boxY;
            outW = boxW;
            outH = boxH;
            return;
        }

        double imgW = PreviewImage.PixelWidth;
        double imgH = PreviewImage.PixelHeight;

        double scale = Math.Min(boxW / imgW, boxH / imgH);

        // Each side is floored at 100 after rounding, so a very thin image still gets a visible
        // strip.
        double calculatedW = Math.Max(100.0, Math.Round(imgW * scale));
        double calculatedH = Math.Max(100.0, Math.Round(imgH * scale));

        // Math.Round uses banker's rounding by default, so an exact half such as 337.5 goes to the
        // even neighbour 338.
        outX = Math.Round(boxX + (boxW - calculatedW) / 2.0);
        outY = Math.Round(boxY + (boxH - calculatedH) / 2.0);
        outW = calculatedW;
        outH = calculatedH;
    }

    private BitmapImage? _liveViewImage;
    /// <summary>
    /// Dependents are notified only when the value switches between null and non-null, so replacing
    /// one frame with another raises only LiveViewImage itself.
    /// </summary>
    public BitmapImage? LiveViewImage
    {
        get => _liveViewImage;
        set
        {
            bool hadImage = _liveViewImage != null;
            if (SetProperty(ref _liveViewImage, value))
            {
                var hasImage = value != null;
                if (hadImage != hasImage)
                {
                    OnPropertyChanged(nameof(PreviewPlaceholder));
                    OnPropertyChanged(nameof(LiveViewToggleButtonLabel));
                    OnPropertyChanged(nameof(CameraLiveNoSignalVisibility));
                }
            }
        }
    }
    /// <summary>
    /// Empty while any image is shown; otherwise prompts with the selected template's required
    /// photo count, or asks for a template when none is selected.
    /// </summary>
    public string PreviewPlaceholder
    {
        get
        {
            if (PreviewImage != null) return "";
            if (LiveViewImage != null) return "";
            if (SelectedTemplate != null)
            {
                return $"Sẵn sàng chụp {SelectedTemplate.RequiredPhotos} tấm. Có thể chụp tự động, nhập ảnh thử hoặc chụp test.";
            }
            return "Chọn khung để bắt đầu";
        }
    }
    
    public Visibility PreviewImageVisibility => PreviewImage != null ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Visible only while a capture run is in progress and a preview image is already set.
    /// </summary>
    public Visibility IntermediateCapturePreviewVisibility =>
        _isCapturing && PreviewImage != null
            ? Visibility.Visible
            : Visibility.Collapsed;

    public Visibility LiveViewDisplayVisibility =>
        PreviewImage == null ? Visibility.Visible : Visibility.Collapsed;

    public Visibility StageOverlayVisibility =>
        PreviewImage == null ? Visibility.Visible : Visibility.Collapsed;

    private bool _isFilterSelecting;
    /// <summary>
    /// Entering or leaving filter selection swaps the review actions for the filter panel and hides
    /// or restores the live overlay, so those three visibilities are re-raised.
    /// </summary>
    public bool IsFilterSelecting
    {
        get => _isFilterSelecting;
        set
        {
            if (SetProperty(ref _isFilterSelecting, value))
            {
                OnPropertyChanged(nameof(BoothFilterSelectionVisibility));
                OnPropertyChanged(nameof(BoothReviewActionsVisibility));
                OnPropertyChanged(nameof(BoothLiveOverlayVisibility));
            }
        }
    }

    public Visibility BoothFilterSelectionVisibility =>
        _activeScreen == BoothScreenKey && IsFilterSelecting ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Hides the live overlay when a preview is under review or either selection overlay is open;
    /// during capture it stays visible even with a preview set.
    /// </summary>
    public Visibility BoothLiveOverlayVisibility =>
        ((PreviewImage != null && !_isCapturing) || _isPhotoSelecting || _isFilterSelecting) ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// Review buttons need the booth screen, a preview, and no capture or selection in progress, so
    /// they never show together with either selection overlay.
    /// </summary>
    public Visibility BoothReviewActionsVisibility =>
        _activeScreen == BoothScreenKey && PreviewImage != null && !_isCapturing && !_isPhotoSelecting && !_isFilterSelecting
            ? Visibility.Visible
            : Visibility.Collapsed;

    public Visibility BoothPhotoSelectionVisibility => 
        _activeScreen == BoothScreenKey && _isPhotoSelecting ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// The mask shows only during capture on the booth screen while no intermediate preview or
    /// photo selection covers it; with no event selected the mask setting counts as on.
    /// </summary>
    public Visibility LiveViewMaskVisibility =>
        _activeScreen == BoothScreenKey && _isCapturing &&
        (SelectedEvent?.LiveViewMaskEnabled ?? true) &&
        IntermediateCapturePreviewVisibility != Visibility.Visible &&
        !_isPhotoSelecting
            ? Visibility.Visible
            : Visibility.Collapsed;

    /// <summary>
    /// The gradient needs the live overlay up and neither the mask nor an intermediate preview
    /// showing, so the gradient and the mask are never visible together.
    /// </summary>
    public Visibility LiveViewGradientOverlayVisibility =>
        BoothLiveOverlayVisibility == Visibility.Visible &&
        LiveViewMaskVisibility != Visibility.Visible &&
        IntermediateCapturePreviewVisibility != Visibility.Visible
            ? Visibility.Visible
            : Visibility.Collapsed;

    /// <summary>
    /// Read-only views of the mask geometry fields; nothing in these getters recomputes them.
    /// </summary>
    public Rect LiveViewMaskScreenRect => _liveViewMaskScreenRect;

    public Rect LiveViewMaskCutoutRect => _liveViewMaskCutoutRect;

    public Thickness LiveViewMaskBorderMargin => _liveViewMaskBorderMargin;

    public double LiveViewMaskCutoutLeft => _liveViewMaskCutoutLeft;

    public double LiveViewMaskCutoutTop => _liveViewMaskCutoutTop;

    public double LiveViewMaskCutoutWidth => _liveViewMaskCutoutWidth;

    public double LiveViewMaskCutoutHeight => _liveViewMaskCutoutHeight;

    public string LiveViewMaskBadgeText => _liveViewMaskBadgeText;

    /// <summary>
    /// At least one slot is required, so an empty slot list can never be confirmed. Example: with 4
    /// slots and 2 filled, progress reads 2/4 and the hint asks for 2 more.
    /// </summary>
    public bool CanConfirmPhotoSelection =>
        PhotoSelectionSlots.Count > 0 && PhotoSelectionSlots.All(s => s.IsFilled);

    public string PhotoSelectionProgressText =>
        $"{PhotoSelectionSlots.Count(s => s.IsFilled)}/{PhotoSelectionSlots.Count} ảnh";

    /// <summary>
    /// The hint follows the slot state: some slots still empty, no slots at all, or every slot
    /// filled.
    /// </summary>
    public string PhotoSelectionBottomHint
    {
        get
        {
            if (!CanConfirmPhotoSelection)
            {
                if (PhotoSelectionSlots.Count > 0)
                {
                    int remaining = PhotoSelectionSlots.Count - PhotoSelectionSlots.Count(s => s.IsFilled);
                    return $"Vui lòng chọn thêm {remaining} ảnh để hoàn tất ghép khung.";
                }
                return "Chạm vào ảnh bên trái rồi chạm vào ô khung bên phải để đặt ảnh.";
            }
            return "Đã chọn đủ ảnh! Bấm Hoàn tất để xuất file và chuyển sang in/chia sẻ.";
        }
    }

    /// <summary>
    /// A new brush is created on every read; translucent grey marks the unconfirmable state and
    /// green the ready state.
    /// </summary>
    public System.Windows.Media.Brush ConfirmButtonBackground
    {
        get
        {
            if (!CanConfirmPhotoSelection)
                return new SolidColorBrush(System.Windows.Media.Color.FromArgb(80, 60, 65, 75));
            return new SolidColorBrush(System.Windows.Media.Color.FromRgb(46, 160, 67));
        }
    }

    /// <summary>
    /// Resolves the selected template's overlay path and serves the image from _overlayImageCache,
    /// keyed by absolute path. On a cache miss it starts PrecacheOverlayImageAsync without awaiting
    /// and returns null, so the overlay appears only on a later read that finds it cached.
    /// </summary>
    public BitmapImage? TemplateOverlayImage
    {
        get
        {
            var overlay = SelectedTemplate?.OverlayPath;
            if (string.IsNullOrWhiteSpace(overlay)) return null;
            
            var absPath = AppPaths.ResolveAssetPath(overlay);
            if (!File.Exists(absPath)) return null;

            if (_overlayImageCache.TryGetValue(absPath, out var cached))
                return cached;

            // Fallback: Kick off background rendering/decoding for this template overlay
            PrecacheOverlayImageAsync(overlay);
            return null;
        }
    }

    /// <summary>
    /// Cancel shows while capturing unless the event hides it; with no event it is shown.
    /// </summary>
    public Visibility BoothCancelButtonVisibility =>
        _isCapturing && (SelectedEvent?.ShowCancelButton ?? true)
            ? Visibility.Visible
            : Visibility.Collapsed;

    /// <summary>
    /// The manual record button needs the booth screen, an active capture outside review and photo
    /// selection, and recording enabled for the event. It also needs manual recording mode or a
    /// recording already running, so a running recording keeps its button even in automatic mode.
    /// </summary>
    public Visibility BoothManualRecordButtonVisibility =>
        _activeScreen == BoothScreenKey && _isCapturing && BoothReviewActionsVisibility != Visibility.Visible && !_isPhotoSelecting &&
        (SelectedEvent?.LiveViewRecordingEnabled ?? false) &&
        ((SelectedEvent?.IsLiveViewRecordManual ?? false) || LiveViewRecorderService.Current.IsRecording)
            ? Visibility.Visible
            : Visibility.Collapsed;

    /// <summary>
    /// Idle and active states split on IsRecording; the idle look also requires manual mode, so in
    /// automatic mode neither shows until recording starts.
    /// </summary>
    public Visibility BoothRecordIdleVisibility =>
        !LiveViewRecorderService.Current.IsRecording && (SelectedEvent?.IsLiveViewRecordManual ?? false)
            ? Visibility.Visible
            : Visibility.Collapsed;

    public Visibility BoothRecordActiveVisibility =>
        LiveViewRecorderService.Current.IsRecording
            ? Visibility.Visible
            : Visibility.Collapsed;

    /// <summary>
    /// Each sharing button is shown by default and hidden only when the event sets its flag to
    /// false.
    /// </summary>
    public Visibility BoothRetakeButtonVisibility =>
        (SelectedEvent?.SharingShowRetake ?? true)
            ? Visibility.Visible
            : Visibility.Collapsed;

    public Visibility BoothPrintButtonVisibility =>
        (SelectedEvent?.SharingShowPrint ?? true)
            ? Visibility.Visible
            : Visibility.Collapsed;

    public Visibility BoothQrButtonVisibility =>
        (SelectedEvent?.SharingShowQr ?? true)
            ? Visibility.Visible
            : Visibility.Collapsed;

    public Visibility BoothDoneButtonVisibility =>
        (SelectedEvent?.SharingShowDone ?? true)
            ? Visibility.Visible
            : Visibility.Collapsed;

    /// <summary>
    /// The manual-trigger and preview-trigger prompts each need an active capture on the booth
    /// screen plus their own waiting flag.
    /// </summary>
    public Visibility BoothManualCapturePromptVisibility =>
        _isCapturing && _isWaitingForManualTrigger && _activeScreen == BoothScreenKey
            ? Visibility.Visible
            : Visibility.Collapsed;

    public Visibility BoothLiveViewPreviewPromptVisibility =>
        _isCapturing && _isWaitingForPreviewTrigger && _activeScreen == BoothScreenKey
            ? Visibility.Visible
            : Visibility.Collapsed;

    public Visibility CameraLiveNoSignalVisibility =>
        LiveViewImage == null
            ? Visibility.Visible
            : Visibility.Collapsed;

    /// <summary>
    /// Only IsConnected being true counts as ready; a null camera reads as not connected.
    /// </summary>
    public string SonyCameraStatusBadge =>
        _camera?.IsConnected == true
            ? "● SONY SẴN SÀNG"
            : "○ MÁY ẢNH CHƯA KẾT NỐI";

    /// <summary>
    /// Only the value Uniform, in any letter case, selects Uniform; anything else, including no
    /// event, fills and crops.
    /// </summary>
    public System.Windows.Media.Stretch WelcomeMediaStretchMode =>
        string.Equals(SelectedEvent?.WelcomeMediaStretch, "Uniform", StringComparison.OrdinalIgnoreCase)
            ? System.Windows.Media.Stretch.Uniform
            : System.Windows.Media.Stretch.UniformToFill;

    /// <summary>
    /// Converts a percentage into opacity. Example: 40 gives 0.4, 0 or less gives 0.01, and 150
    /// clamps to 1.0, so the lock's opacity is never zero.
    /// </summary>
    public double AdminLockOpacityRatio
    {
        get
        {
            double pct = SelectedEvent?.AdminLockOpacity ?? 40;
            return pct <= 0 ? 0.01 : Math.Clamp(pct / 100.0, 0.01, 1.0);
        }
    }
    /// <summary>
    /// The icon is 40% of the lock size with a floor of 12: the default 52 gives 20.8, and a size
    /// of 20 gives 12.
    /// </summary>
    public double AdminLockIconSize => Math.Max(12, (SelectedEvent?.AdminLockSize ?? 52) * 0.4);

    /// <summary>
    /// Left for the two left corners, otherwise right; with the vertical getter, a null or unknown
    /// corner puts the lock top right.
    /// </summary>
    public System.Windows.HorizontalAlignment AdminLockHorizontalAlignment
    {
        get
        {
            var corner = SelectedEvent?.AdminLockCorner;
            return (corner == "TopLeft" || corner == "BottomLeft") 
                ? System.Windows.HorizontalAlignment.Left 
                : System.Windows.HorizontalAlignment.Right;
        }
    }

    public System.Windows.VerticalAlignment AdminLockVerticalAlignment
    {
        get
        {
            var corner = SelectedEvent?.AdminLockCorner;
            return (corner == "BottomLeft" || corner == "BottomRight") 
                ? System.Windows.VerticalAlignment.Bottom 
                : System.Windows.VerticalAlignment.Top;
        }
    }

    public System.Windows.Visibility WelcomeRecentAlbumVisibility =>
        (SelectedEvent?.WelcomeShowRecentAlbum ?? true)
            ? System.Windows.Visibility.Visible
            : System.Windows.Visibility.Collapsed;

    /// <summary>
    /// A missing or unknown logo corner puts the logo top left, and Center centres it on both axes.
    /// </summary>
    public System.Windows.HorizontalAlignment WelcomeLogoHorizontalAlignment
    {
        get
        {
            var corner = SelectedEvent?.WelcomeLogoCorner;
            if (corner == "TopRight" || corner == "BottomRight") return System.Windows.HorizontalAlignment.Right;
            if (corner == "Center") return System.Windows.HorizontalAlignment.Center;
            return System.Windows.HorizontalAlignment.Left;
        }
    }

    public System.Windows.VerticalAlignment WelcomeLogoVerticalAlignment
    {
        get
        {
            var corner = SelectedEvent?.WelcomeLogoCorner;
            if (corner == "BottomLeft" || corner == "BottomRight") return System.Windows.VerticalAlignment.Bottom;
            if (corner == "Center") return System.Windows.VerticalAlignment.Center;
            return System.Windows.VerticalAlignment.Top;
        }
    }

    /// <summary>
    /// The recent-album corner is read like the lock's, but a missing or unknown value lands top
    /// left.
    /// </summary>
    public System.Windows.HorizontalAlignment WelcomeRecentAlbumHorizontalAlignment
    {
        get
        {
            var corner = SelectedEvent?.WelcomeRecentAlbumCorner;
            return (corner == "TopRight" || corner == "BottomRight") 
                ? System.Windows.HorizontalAlignment.Right 
                : System.Windows.HorizontalAlignment.Left;
        }
    }

    public System.Windows.VerticalAlignment WelcomeRecentAlbumVerticalAlignment
    {
        get
        {
            var corner = SelectedEvent?.WelcomeRecentAlbumCorner;
            return (corner == "BottomLeft" || corner == "BottomRight") 
                ? System.Windows.VerticalAlignment.Bottom 
                : System.Windows.VerticalAlignment.Top;
        }
    }

    private System.Windows.Media.ImageSource? _recentCapturedThumbnail;
    /// <summary>
    /// Thumbnail presence drives the two mutually exclusive album placeholders, so both are
    /// re-raised when it changes, as is the session's first raw thumbnail that falls back to it.
    /// </summary>
    public System.Windows.Media.ImageSource? RecentCapturedThumbnail
    {
        get => _recentCapturedThumbnail;
        set
        {
            if (SetProperty(ref _recentCapturedThumbnail, value))
            {
                OnPropertyChanged(nameof(RecentAlbumHasPhotoVisibility));
                OnPropertyChanged(nameof(RecentAlbumNoPhotoVisibility));
                OnPropertyChanged(nameof(SessionFirstRawThumbnail));
                OnPropertyChanged(nameof(SessionRawPhotosEmptyVisibility));
            }
        }
    }

    public System.Windows.Visibility RecentAlbumHasPhotoVisibility =>
        _recentCapturedThumbnail != null ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

    public System.Windows.Visibility RecentAlbumNoPhotoVisibility =>
        _recentCapturedThumbnail == null ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

    public System.Windows.Visibility GalleryModalVisibility =>
        _isGalleryModalOpen ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

    private GallerySessionItem? _selectedGalleryFrame;
    private GalleryPhotoItem? _selectedGalleryRawShot;

    /// <summary>
    /// Moves the IsSelected flag from the old frame to the new one, resets the display rotation and
    /// refreshes the gallery preview; assigning the same item does nothing.
    /// </summary>
    public GallerySessionItem? SelectedGalleryFrame
    {
        get => _selectedGalleryFrame;
        set
        {
            var old = _selectedGalleryFrame;
            if (SetProperty(ref _selectedGalleryFrame, value))
            {
                if (old != null) old.IsSelected = false;
                if (_selectedGalleryFrame != null) _selectedGalleryFrame.IsSelected = true;
                GalleryPhotoDisplayAngle = 0;
                UpdateActiveGalleryPreview();
            }
        }
    }

    /// <summary>
    /// Same hand-over as SelectedGalleryFrame, for raw shots; the two selections are kept
    /// separately and neither clears the other.
    /// </summary>
    public GalleryPhotoItem? SelectedGalleryRawShot
    {
        get => _selectedGalleryRawShot;
        set
        {
            var old = _selectedGalleryRawShot;
            if (SetProperty(ref _selectedGalleryRawShot, value))
            {
                if (old != null) old.IsSelected = false;
                if (_selectedGalleryRawShot != null) _selectedGalleryRawShot.IsSelected = true;
                GalleryPhotoDisplayAngle = 0;
                UpdateActiveGalleryPreview();
            }
        }
    }

    /// <summary>
    /// Regroups RecentSessionFrames into rows of three, padding the last row with nulls. Example: 7
    /// frames give rows 0-2, 3-5 and a row holding frame 6 with two empty cells; no frames give no
    /// rows. The rows are rebuilt from scratch, so any change to the frame list needs a full
    /// rebuild.
    /// </summary>
    public void RebuildRecentSessionRows()
    {
        RecentSessionRows.Clear();
        for (int i = 0; i < RecentSessionFrames.Count; i += 3)
        {
            var col0 = RecentSessionFrames[i];
            var col1 = i + 1 < RecentSessionFrames.Count ? RecentSessionFrames[i + 1] : null;
            var col2 = i + 2 < RecentSessionFrames.Count ? RecentSessionFrames[i + 2] : null;
            RecentSessionRows.Add(new GallerySessionRow(col0, col1, col2));
        }
    }
}
