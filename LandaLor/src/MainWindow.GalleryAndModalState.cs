/*
 * Bindable state and handlers for the booth window's gallery, session raw-photo modal, QR modal,
 * PIN pad, sharing buttons, beauty screen and filter carousel. Most settable properties go through
 * SetProperty and, only when the value really changes, raise OnPropertyChanged for every computed
 * Visibility, text or brush that reads the same backing field, so the XAML bindings refresh
 * together. The gallery preview shows a cached high-resolution image or the thumbnail at once,
 * then swaps in a larger copy loaded on a worker thread. The filter carousel is rebuilt by
 * SyncFilterPreviewItems before GenerateFilterThumbnailsAsync fills each item's thumbnail in the
 * background.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.IO;
using System.IO.Compression;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Windows.Ink;
using LandaLor.Models;
using LandaLor.Services;

namespace LandaLor;

public partial class MainWindow : Window, INotifyPropertyChanged
{
    /// <summary>
    /// Regroups CurrentFrameRawShots into three-column rows for the gallery grid, and must be
    /// called again whenever that list changes. For example, seven shots become rows (0,1,2),
    /// (3,4,5) and (6,null,null): only the last row can have empty cells. An empty list leaves no
    /// rows.
    /// </summary>
    public void RebuildCurrentFrameRawShotRows()
    {
        // Clearing first keeps rows from piling up when the method runs more than once for the
        // same frame.
        CurrentFrameRawShotRows.Clear();
        for (int i = 0; i < CurrentFrameRawShots.Count; i += 3)
        {
            GalleryPhotoItem c1 = CurrentFrameRawShots[i];
            GalleryPhotoItem? c2 = (i + 1 < CurrentFrameRawShots.Count) ? CurrentFrameRawShots[i + 1] : null;
            GalleryPhotoItem? c3 = (i + 2 < CurrentFrameRawShots.Count) ? CurrentFrameRawShots[i + 2] : null;
            CurrentFrameRawShotRows.Add(new GalleryPhotoRow(c1, c2, c3));
        }
    }
    /// <summary>
    /// Switches the gallery between finished frames and the selected frame's raw shots. Only on a
    /// real change does it flip both panels, retitle the header and reload the preview from the
    /// selection that belongs to the new mode.
    /// </summary>
    public bool IsGalleryViewingRawShots
    {
        get => _isGalleryViewingRawShots;
        set
        {
            if (SetProperty(ref _isGalleryViewingRawShots, value))
            {
                OnPropertyChanged(nameof(GalleryFramesViewVisibility));
                OnPropertyChanged(nameof(GalleryRawShotsViewVisibility));
                OnPropertyChanged(nameof(GalleryHeaderTitle));
                UpdateActiveGalleryPreview();
            }
        }
    }

    public Visibility GalleryFramesViewVisibility => _isGalleryViewingRawShots ? Visibility.Collapsed : Visibility.Visible;
    public Visibility GalleryRawShotsViewVisibility => _isGalleryViewingRawShots ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// In raw-shot mode the title carries the current shot count, so it is re-announced from
    /// UpdateActiveGalleryPreview as well as on mode changes.
    /// </summary>
    public string GalleryHeaderTitle => _isGalleryViewingRawShots 
        ? $"DANH SÁCH ẢNH GỐC ({CurrentFrameRawShots.Count} ẢNH)" 
        : "ALBUM ẢNH ĐÃ CHỤP";

    // Giữ lập RecentSessionPhotos để tương thích code cũ nếu có tham chiếu
    public ObservableCollection<GalleryPhotoItem> RecentSessionPhotos => CurrentFrameRawShots;

    /// <summary>
    /// Alias of the raw-shot selection. The setter goes through the SelectedGalleryRawShot property
    /// rather than the field, so that property's own notifications still run.
    /// </summary>
    public GalleryPhotoItem? SelectedGalleryPhoto
    {
        get => _selectedGalleryRawShot;
        set => SelectedGalleryRawShot = value;
    }

    private int _galleryPhotoDisplayAngle = 0;
    public int GalleryPhotoDisplayAngle
    {
        get => _galleryPhotoDisplayAngle;
        set => SetProperty(ref _galleryPhotoDisplayAngle, value);
    }

    private int _galleryPhotoPrintQuantity = 1;
    /// <summary>
    /// Clamped to 1..99, so 0 is stored as 1 and 150 as 99. SetProperty reports no change when the
    /// clamped value equals the current one.
    /// </summary>
    public int GalleryPhotoPrintQuantity
    {
        get => _galleryPhotoPrintQuantity;
        set => SetProperty(ref _galleryPhotoPrintQuantity, Math.Clamp(value, 1, 99));
    }

    /// <summary>
    /// Empty when nothing is selected in the active mode. Raw-shot mode shows the shot title and
    /// orientation label, and frame mode shows the frame's raw-shot count text.
    /// </summary>
    public string ActiveGalleryBadgeText
    {
        get
        {
            if (_isGalleryViewingRawShots)
            {
                return _selectedGalleryRawShot != null ? $"📸 {_selectedGalleryRawShot.Title} ({_selectedGalleryRawShot.OrientationLabel})" : "";
            }
            return _selectedGalleryFrame != null ? $"📸 {_selectedGalleryFrame.RawShotsCountText}" : "";
        }
    }

    public string SelectedGalleryPhotoBadgeText => ActiveGalleryBadgeText;

    /// <summary>
    /// Written only by UpdateActiveGalleryPreview and its background continuation, which raise the
    /// change notifications by hand because the property has no setter.
    /// </summary>
    private ImageSource? _activeGalleryPreviewImage;
    public ImageSource? ActiveGalleryPreviewImage => _activeGalleryPreviewImage;

    public ImageSource? SelectedGalleryPhotoFullImage => _activeGalleryPreviewImage;

    /// <summary>
    /// Chooses the file path and thumbnail from the raw-shot or frame selection, depending on the
    /// mode. A cache hit shows the high-resolution image immediately. Otherwise the thumbnail is
    /// shown first, and a larger copy is decoded off the UI thread and then applied only if the
    /// same item is still selected. The notifications at the end always fire, even when nothing is
    /// selected.
    /// </summary>
    private void UpdateActiveGalleryPreview()
    {
        string? path = null;
        ImageSource? thumb = null;
        if (_isGalleryViewingRawShots)
        {
            path = _selectedGalleryRawShot?.FilePath;
            thumb = _selectedGalleryRawShot?.Thumbnail;
        }
        else
        {
            path = _selectedGalleryFrame?.FramePath;
            thumb = _selectedGalleryFrame?.Thumbnail;
        }

        // The cache is keyed by file path, so a frame or shot that has already been loaded once
        // skips both the disk read and the thumbnail step.
        if (!string.IsNullOrWhiteSpace(path) && _galleryPreviewCache.TryGetValue(path, out var cachedImg))
        {
            _activeGalleryPreviewImage = cachedImg;
        }
        else
        {
            _activeGalleryPreviewImage = thumb;
            if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
            {
                // Captures the path this load was started for, so the UI continuation can tell
                // whether the user has since picked another item.
                string expectedPath = path;
                _ = Task.Run(() =>
                {
                    try
                    {
                        // Decodes with 1400 as the size argument. Freezing the result is required
                        // so that an image built on a worker thread can be handed to the UI thread
                        // and stored in the shared cache.
                        var hiRes = LoadExifOrientedBitmap(expectedPath, 1400);
                        if (hiRes != null)
                        {
                            hiRes.Freeze();
                            lock (_galleryPreviewCache)
                            {
                                // The cache is emptied all at once rather than trimmed: once it
                                // holds 101 entries, the next insert clears it and leaves only the
                                // new image.
                                if (_galleryPreviewCache.Count > 100) _galleryPreviewCache.Clear();
                                _galleryPreviewCache[expectedPath] = hiRes;
                            }
                            Dispatcher.InvokeAsync(() =>
                            {
                                // Rebuilds the current path from the live selection and mode,
                                // using empty strings for no selection. A comparison that ignores
                                // case then drops results for items the user has already left, so
                                // a slow load cannot overwrite a newer preview.
                                string currentPath = _isGalleryViewingRawShots ? (_selectedGalleryRawShot?.FilePath ?? "") : (_selectedGalleryFrame?.FramePath ?? "");
                                if (string.Equals(currentPath, expectedPath, StringComparison.OrdinalIgnoreCase))
                                {
                                    _activeGalleryPreviewImage = hiRes;
                                    OnPropertyChanged(nameof(ActiveGalleryPreviewImage));
                                    OnPropertyChanged(nameof(SelectedGalleryPhotoFullImage));
                                }
                            }, DispatcherPriority.Background);
                        }
                    }
                    catch { }
                });
            }
        }

        OnPropertyChanged(nameof(ActiveGalleryPreviewImage));
        OnPropertyChanged(nameof(ActiveGalleryBadgeText));
        OnPropertyChanged(nameof(SelectedGalleryPhotoFullImage));
        OnPropertyChanged(nameof(SelectedGalleryPhotoBadgeText));
        OnPropertyChanged(nameof(RecentAlbumNoPhotoVisibility));
        OnPropertyChanged(nameof(RecentAlbumHasPhotoVisibility));
        OnPropertyChanged(nameof(GalleryHeaderTitle));
    }

    private RawSessionPhotoItem? _selectedSessionRawPhoto;
    /// <summary>
    /// The zoom and grid visibilities both depend on the selection, so they are re-announced along
    /// with the full image.
    /// </summary>
    public RawSessionPhotoItem? SelectedSessionRawPhoto
    {
        get => _selectedSessionRawPhoto;
        set
        {
            if (SetProperty(ref _selectedSessionRawPhoto, value))
            {
                OnPropertyChanged(nameof(SelectedRawPhotoFullImage));
                OnPropertyChanged(nameof(RawPhotoZoomVisibility));
                OnPropertyChanged(nameof(RawPhotoGridVisibility));
            }
        }
    }

    private ImageSource? _selectedRawPhotoFullImage;
    public ImageSource? SelectedRawPhotoFullImage
    {
        get => _selectedRawPhotoFullImage;
        // The setter is private, so the full image can only be replaced from inside the window.
        private set => SetProperty(ref _selectedRawPhotoFullImage, value);
    }

    private ImageSource? _sessionFirstRawThumbnail;
    public ImageSource? SessionFirstRawThumbnail
    {
        // Falls back to RecentCapturedThumbnail, so the empty-state text below only appears when
        // both images are null.
        get => _sessionFirstRawThumbnail ?? RecentCapturedThumbnail;
        set { if (SetProperty(ref _sessionFirstRawThumbnail, value)) OnPropertyChanged(nameof(SessionRawPhotosEmptyVisibility)); }
    }

    public Visibility SessionRawPhotosEmptyVisibility => SessionFirstRawThumbnail != null ? Visibility.Collapsed : Visibility.Visible;

    private bool _isSessionRawPhotosModalOpen;
    /// <summary>
    /// Opening or closing the modal re-evaluates the grid and zoom panels, because both require the
    /// modal to be open.
    /// </summary>
    public bool IsSessionRawPhotosModalOpen
    {
        get => _isSessionRawPhotosModalOpen;
        set
        {
            if (SetProperty(ref _isSessionRawPhotosModalOpen, value))
            {
                OnPropertyChanged(nameof(SessionRawPhotosModalVisibility));
                OnPropertyChanged(nameof(RawPhotoGridVisibility));
                OnPropertyChanged(nameof(RawPhotoZoomVisibility));
            }
        }
    }
    public Visibility SessionRawPhotosModalVisibility => _isSessionRawPhotosModalOpen ? Visibility.Visible : Visibility.Collapsed;

    private bool _isRawPhotoZoomed;
    public bool IsRawPhotoZoomed
    {
        get => _isRawPhotoZoomed;
        set
        {
            if (SetProperty(ref _isRawPhotoZoomed, value))
            {
                OnPropertyChanged(nameof(RawPhotoZoomVisibility));
                OnPropertyChanged(nameof(RawPhotoGridVisibility));
            }
        }
    }

    /// <summary>
    /// The zoom view needs three things together: an open modal, the zoom flag and a selected
    /// photo. Grid and zoom are never visible at the same time.
    /// </summary>
    public Visibility RawPhotoZoomVisibility => (_isSessionRawPhotosModalOpen && _isRawPhotoZoomed && _selectedSessionRawPhoto != null) ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// The grid shows whenever the modal is open unless the zoom view has taken over, so a zoom
    /// flag with no selected photo still falls back to the grid.
    /// </summary>
    public Visibility RawPhotoGridVisibility => (_isSessionRawPhotosModalOpen && !(_isRawPhotoZoomed && _selectedSessionRawPhoto != null)) ? Visibility.Visible : Visibility.Collapsed;

    private int _rawPhotoPrintQuantity = 1;
    public int RawPhotoPrintQuantity
    {
        get => _rawPhotoPrintQuantity;
        set => SetProperty(ref _rawPhotoPrintQuantity, Math.Clamp(value, 1, 99));
    }

    // Dynamically compute column count (1..3) from the number of photos
    public int RawPhotosGridColumns
    {
        get
        {
            int count = SessionRawPhotos.Count;
            if (count <= 1) return 1;
            if (count == 2) return 2;
            if (count == 3) return 3;
            if (count == 4) return 2;
            return 3;
        }
    }

    private int _rawPhotoDisplayAngle = 0;
    public int RawPhotoDisplayAngle
    {
        get => _rawPhotoDisplayAngle;
        set => SetProperty(ref _rawPhotoDisplayAngle, value);
    }

    private bool _isQrModalOpen;
    private DispatcherTimer? _qrCountdownTimer;
    public Visibility QrModalVisibility => _isQrModalOpen ? Visibility.Visible : Visibility.Collapsed;

    private System.Windows.Media.Imaging.BitmapSource? _qrModalImage;
    public System.Windows.Media.Imaging.BitmapSource? QrModalImage
    {
        get => _qrModalImage;
        set => SetProperty(ref _qrModalImage, value);
    }

    public string QrModalShareUrl
    {
        get => _qrModalShareUrl;
        set => SetProperty(ref _qrModalShareUrl, value);
    }

    public string QrModalSessionTitle
    {
        get => _qrModalSessionTitle;
        set => SetProperty(ref _qrModalSessionTitle, value);
    }

    /// <summary>
    /// A change to the countdown also refreshes the sentence that shows the remaining seconds.
    /// </summary>
    public int QrModalCountdown
    {
        get => _qrModalCountdown;
        set
        {
            if (SetProperty(ref _qrModalCountdown, value))
            {
                OnPropertyChanged(nameof(QrModalCountdownText));
            }
        }
    }

    public string QrModalCountdownText => $"Tự động đóng sau {_qrModalCountdown} giây";
    /// <summary>
    /// The emergency back button is shown only on the booth screen while no capture is running and
    /// no preview image is up.
    /// </summary>
    public Visibility BoothEmergencyBackVisibility =>
        (_isCapturing || PreviewImage != null || _activeScreen != BoothScreenKey) ? Visibility.Collapsed : Visibility.Visible;

    // === TRẠNG THÁI MÀN HÌNH LÀM ĐẸP (BEAUTY & FILTER SCREEN) ===
    public Visibility BeautyHasPreviewVisibility => (_isBeautyCapturing || BeautyPreviewImage == null) ? Visibility.Collapsed : Visibility.Visible;
    /// <summary>
    /// The inverse of BeautyHasPreviewVisibility for the idle state. While a beauty capture runs,
    /// both the preview and the placeholder are hidden.
    /// </summary>
    public Visibility BeautyEmptyPlaceholderVisibility => (_isBeautyCapturing || BeautyPreviewImage != null) ? Visibility.Collapsed : Visibility.Visible;
    // === PIN SECURITY MODAL VISIBILITY HELPERS ===
    public Visibility SecurityPinModalVisibility => _isSecurityPinModalOpen ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Sizes the observable dot list to the admin PIN length, with a minimum of four, then fills
    /// one dot per entered character. A six-character PIN gives six dots, while a missing or
    /// two-character PIN still gives four. Adding and removing dots in place, instead of rebuilding
    /// the list, keeps the bound items in place.
    /// </summary>
    public void UpdatePinDots()
    {
        int pinLength = Math.Max(4, string.IsNullOrEmpty(SelectedEvent?.AdminPin) ? 4 : SelectedEvent.AdminPin.Length);
        while (SecurityPinDots.Count < pinLength) SecurityPinDots.Add(false);
        while (SecurityPinDots.Count > pinLength) SecurityPinDots.RemoveAt(SecurityPinDots.Count - 1);

        for (int i = 0; i < pinLength; i++)
        {
            SecurityPinDots[i] = i < _securityPinInput.Length;
        }
        OnPropertyChanged(nameof(SecurityPinInputMasked));
    }

    public string SecurityPinInputMasked
    {
        get
        {
            // Uses the same length rule as UpdatePinDots, so the masked text and the dots always
            // agree.
            int pinLength = Math.Max(4, string.IsNullOrEmpty(SelectedEvent?.AdminPin) ? 4 : SelectedEvent.AdminPin.Length);
            var parts = new System.Collections.Generic.List<string>();
            for (int i = 0; i < pinLength; i++)
            {
                parts.Add(i < _securityPinInput.Length ? "●" : "○");
            }
            // With two characters typed against a four-character PIN, this gives two filled
            // circles followed by two hollow ones, separated by three spaces.
            return string.Join("   ", parts);
        }
    }

    private string _securityPinErrorMessage = string.Empty;
    public string SecurityPinErrorMessage
    {
        get => _securityPinErrorMessage;
        // The error text doubles as the visibility switch, so setting it to empty or whitespace
        // hides the error row.
        set { if (SetProperty(ref _securityPinErrorMessage, value)) OnPropertyChanged(nameof(SecurityPinErrorVisibility)); }
    }
    public Visibility SecurityPinErrorVisibility => string.IsNullOrWhiteSpace(_securityPinErrorMessage) ? Visibility.Collapsed : Visibility.Visible;

    // === LIVE VIEW HARDWARE OVERLAY VISIBILITY HELPERS ===
    public Visibility LiveSharingRetakeVisibility => BoothReviewActionsVisibility == Visibility.Visible && (SelectedEvent?.SharingLayout?.RetakeButton?.IsVisible ?? true) && (SelectedEvent?.SharingShowRetake ?? true) ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// The quantity stepper is gated by the same SharingShowPrint flag as the print button, so
    /// turning printing off hides both.
    /// </summary>
    public Visibility LiveSharingQuantityVisibility => BoothReviewActionsVisibility == Visibility.Visible && (SelectedEvent?.SharingLayout?.QuantityStepper?.IsVisible ?? true) && (SelectedEvent?.SharingShowPrint ?? true) ? Visibility.Visible : Visibility.Collapsed;
    public Visibility LiveSharingPrintVisibility => BoothReviewActionsVisibility == Visibility.Visible && (SelectedEvent?.SharingLayout?.PrintButton?.IsVisible ?? true) && (SelectedEvent?.SharingShowPrint ?? true) ? Visibility.Visible : Visibility.Collapsed;
    public Visibility LiveSharingQrVisibility => BoothReviewActionsVisibility == Visibility.Visible && (SelectedEvent?.SharingLayout?.QrButton?.IsVisible ?? true) && (SelectedEvent?.SharingShowQr ?? true) ? Visibility.Visible : Visibility.Collapsed;
    public Visibility LiveSharingDoneVisibility => BoothReviewActionsVisibility == Visibility.Visible && (SelectedEvent?.SharingLayout?.DoneButton?.IsVisible ?? true) && (SelectedEvent?.SharingShowDone ?? true) ? Visibility.Visible : Visibility.Collapsed;
    public Visibility LiveSharingFlipVisibility => BoothReviewActionsVisibility == Visibility.Visible && (SelectedEvent?.SharingLayout?.FlipButton?.IsVisible ?? true) && (SelectedEvent?.SharingShowFlip ?? true) ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// The filters button on the live sharing overlay is always hidden.
    /// </summary>
    public Visibility LiveSharingFiltersVisibility => Visibility.Collapsed;

    private SharingButtonConfig? _selectedSharingButton;
    /// <summary>
    /// The getter falls back to the layout's PrintButton while nothing has been chosen, so the
    /// editor always has a selection when a layout exists.
    /// </summary>
    public SharingButtonConfig? SelectedSharingButton
    {
        get => _selectedSharingButton ?? SelectedEvent?.SharingLayout?.PrintButton;
        set
        {
            // The old selection is computed with the same fallback, so the default PrintButton
            // also loses its IsSelected marker when another button is picked.
            var oldSelection = _selectedSharingButton ?? SelectedEvent?.SharingLayout?.PrintButton;
            if (SetProperty(ref _selectedSharingButton, value))
            {
                // CRITICAL: Synchronize property flags so the 'o' corner selection marker updates standalone
                if (oldSelection != null && oldSelection != value) oldSelection.IsSelected = false;
                if (value != null) value.IsSelected = true;
                
                OnPropertyChanged(nameof(SelectedSharingButtonLabel));
                NotifySharingRedesignStates();
            }
            else if (value != null && !value.IsSelected)
            {
                // Even if reference didn't change, ensure boolean matches
                value.IsSelected = true;
            }
        }
    }
    public string SelectedSharingButtonLabel => SelectedSharingButton != null ? "Đang chọn: " + SelectedSharingButton.Label : "Chưa chọn nút nào";

    private ImageSource? _beautyPreviewImage;
    public ImageSource? BeautyPreviewImage
    {
        get => _beautyPreviewImage;
        set => SetProperty(ref _beautyPreviewImage, value);
    }

    private string _beautyCountdownText = "";
    public string BeautyCountdownText
    {
        get => _beautyCountdownText;
        // The raw countdown text feeds two separate displays, the big number and the status line,
        // so all four derived properties are re-announced together.
        set
        {
            if (SetProperty(ref _beautyCountdownText, value))
            {
                OnPropertyChanged(nameof(BeautyCountdownNumber));
                OnPropertyChanged(nameof(BeautyCountdownNumberVisibility));
                OnPropertyChanged(nameof(BeautyCaptureStatusText));
                OnPropertyChanged(nameof(BeautyCaptureStatusVisibility));
            }
        }
    }

    /// <summary>
    /// Treats trimmed text of one or two characters that parses as an integer as a countdown tick.
    /// So "3" and "10" count as ticks, while "100" and any word are treated as status text. Null or
    /// blank text is neither.
    /// </summary>
    private static bool IsShortCountdownDigit(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        string t = text.Trim();
        return t.Length <= 2 && int.TryParse(t, out _);
    }

    public string BeautyCountdownNumber => IsShortCountdownDigit(_beautyCountdownText) ? _beautyCountdownText.Trim() : "";
    /// <summary>
    /// The number and the status line are only shown during a beauty capture, and only one of them
    /// can be non-empty for any given text.
    /// </summary>
    public Visibility BeautyCountdownNumberVisibility => (_isBeautyCapturing && !string.IsNullOrEmpty(BeautyCountdownNumber)) ? Visibility.Visible : Visibility.Collapsed;

    public string BeautyCaptureStatusText => (!string.IsNullOrWhiteSpace(_beautyCountdownText) && !IsShortCountdownDigit(_beautyCountdownText)) ? _beautyCountdownText.Trim() : "";
    public Visibility BeautyCaptureStatusVisibility => (_isBeautyCapturing && !string.IsNullOrEmpty(BeautyCaptureStatusText)) ? Visibility.Visible : Visibility.Collapsed;

    private bool _isBeautyCapturing;
    /// <summary>
    /// Written as a plain comparison instead of SetProperty, and raises every visibility, the
    /// capture-enabled flag and the split overlay that read _isBeautyCapturing.
    /// </summary>
    public bool IsBeautyCapturing
    {
        get => _isBeautyCapturing;
        set
        {
            if (_isBeautyCapturing != value)
            {
                _isBeautyCapturing = value;
                OnPropertyChanged(nameof(IsBeautyCapturing));
                OnPropertyChanged(nameof(BeautyCountdownVisibility));
                OnPropertyChanged(nameof(BeautyCountdownNumberVisibility));
                OnPropertyChanged(nameof(BeautyCaptureStatusVisibility));
                OnPropertyChanged(nameof(BeautyCanCapture));
                OnPropertyChanged(nameof(BeautyHasPreviewVisibility));
                OnPropertyChanged(nameof(BeautyEmptyPlaceholderVisibility));
                OnPropertyChanged(nameof(BeautySplitOverlayVisibility));
            }
        }
    }

    public Visibility BeautyCountdownVisibility => _isBeautyCapturing ? Visibility.Visible : Visibility.Collapsed;
    public bool BeautyCanCapture => !_isBeautyCapturing;

    // === SIDEBAR SUB-TAB HELPERS (BEAUTY & FILTER) ===
    private string _beautySubTab = "Beauty";
    public string BeautySubTab
    {
        get => _beautySubTab;
        set
        {
            if (SetProperty(ref _beautySubTab, value))
            {
                OnPropertyChanged(nameof(BeautySettingsPanelVisibility));
                OnPropertyChanged(nameof(FilterSettingsPanelVisibility));
                OnPropertyChanged(nameof(BeautyTabButtonBackground));
                OnPropertyChanged(nameof(BeautyTabButtonForeground));
                OnPropertyChanged(nameof(FilterTabButtonBackground));
                OnPropertyChanged(nameof(FilterTabButtonForeground));
                OnPropertyChanged(nameof(IsBeautySubTabActive));
                OnPropertyChanged(nameof(IsFilterSubTabActive));
                OnPropertyChanged(nameof(BeautyStatusSummaryText));
            }
        }
    }

    public Visibility BeautySettingsPanelVisibility => _beautySubTab == "Beauty" ? Visibility.Visible : Visibility.Collapsed;
    public Visibility FilterSettingsPanelVisibility => _beautySubTab == "Filter" ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// The active tab gets the accent fill with white text, and the inactive tab is transparent
    /// with muted text. A new brush is created on every read.
    /// </summary>
    public System.Windows.Media.Brush BeautyTabButtonBackground => _beautySubTab == "Beauty" ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(217, 54, 114)) : System.Windows.Media.Brushes.Transparent;
    public System.Windows.Media.Brush BeautyTabButtonForeground => _beautySubTab == "Beauty" ? System.Windows.Media.Brushes.White : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(104, 119, 155));

    public System.Windows.Media.Brush FilterTabButtonBackground => _beautySubTab == "Filter" ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(217, 54, 114)) : System.Windows.Media.Brushes.Transparent;
    public System.Windows.Media.Brush FilterTabButtonForeground => _beautySubTab == "Filter" ? System.Windows.Media.Brushes.White : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(104, 119, 155));

    // === FILTER OVERLAY SLIDER GALLERY HELPERS ===
    private Visibility _filterOverlayPanelVisibility = Visibility.Collapsed;
    public Visibility FilterOverlayPanelVisibility
    {
        get => _filterOverlayPanelVisibility;
        set => SetProperty(ref _filterOverlayPanelVisibility, value);
    }

    public ObservableCollection<FilterPreviewItem> FilterPreviewItems => _filterPreviewItems;

    /// <summary>
    /// Stop followed by Start restarts the interval, so a burst of slider moves results in a single
    /// tick after the user pauses.
    /// </summary>
    private void TriggerReviewFilterDebounce()
    {
        _filterIntensityDebounceTimer.Stop();
        _filterIntensityDebounceTimer.Start();
    }

    public string SelectedFilterIntensityText => SelectedFilterIntensity + "%";

    private void ToggleFilterPanel_Click(object sender, RoutedEventArgs e)
    {
        FilterOverlayPanelVisibility = FilterOverlayPanelVisibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Scrolls the carousel left by 320 units, stopping at zero.
    /// </summary>
    private void FilterScrollLeft_Click(object sender, RoutedEventArgs e)
    {
        if (FilterCarouselScrollViewer != null)
        {
            FilterCarouselScrollViewer.ScrollToHorizontalOffset(Math.Max(0, FilterCarouselScrollViewer.HorizontalOffset - 320));
        }
    }

    /// <summary>
    /// Scrolls right by the same 320-unit step as the left button.
    /// </summary>
    private void FilterScrollRight_Click(object sender, RoutedEventArgs e)
    {
        if (FilterCarouselScrollViewer != null)
        {
            FilterCarouselScrollViewer.ScrollToHorizontalOffset(FilterCarouselScrollViewer.HorizontalOffset + 320);
        }
    }

    private void SelectFilterItem_Click(object sender, RoutedEventArgs e)
    {
        // The clicked element's Tag carries the FilterPreviewItem. Marking exactly one item as
        // selected keeps the carousel highlight in line with the effect that is applied next.
        if (sender is FrameworkElement el && el.Tag is FilterPreviewItem item)
        {
            foreach (var fi in FilterPreviewItems)
                fi.IsSelected = (fi == item);
            
            // Set the active effect directly
            SelectedPhotoEffect = item.Effect;
        }
    }

    private void FilterOnlyPhotos_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedEvent != null)
        {
            // Sets the event's ApplyFilterToFrame to the opposite of its FilterOnlyPhotos value,
            // then starts re-rendering the current effect without awaiting it.
            SelectedEvent.ApplyFilterToFrame = !SelectedEvent.FilterOnlyPhotos;
        }
        ApplyCurrentPhotoEffectAsync();
    }

    private async void ConfirmFilterSelection_Click(object sender, RoutedEventArgs e)
    {
        await FinishFilterSelectionAndShowReviewAsync();
    }

    /// <summary>
    /// Rebuilds the carousel from PhotoEffects. It always keeps the "normal" entry plus any effect
    /// flagged ShowOnKiosk, and pre-selects the item whose Id matches the current effect. New items
    /// have no thumbnail until GenerateFilterThumbnailsAsync runs.
    /// </summary>
    private void SyncFilterPreviewItems()
    {
        FilterPreviewItems.Clear();
        foreach (var fx in PhotoEffects)
        {
            if (fx.Id == "normal" || fx.ShowOnKiosk)
            {
                var newItem = new FilterPreviewItem(fx)
                {
                    IsSelected = (SelectedPhotoEffect != null && SelectedPhotoEffect.Id == fx.Id),
                };
                FilterPreviewItems.Add(newItem);
            }
        }
    }

    /// <summary>
    /// Builds one small sample image and renders every carousel item from it off the UI thread. The
    /// source is the first photo on disk, or else the photos-only composite. If neither is
    /// available it returns without changing any thumbnail.
    /// </summary>
    private async Task GenerateFilterThumbnailsAsync()
    {
        try
        {
            BitmapSource? sample = null;
            if (Photos.Count > 0 && File.Exists(Photos[0].FilePath))
            {
                // Decodes the first photo with 140 as the size argument, keeping each thumbnail
                // filter pass cheap.
                var loaded = await Task.Run(() => LoadBitmap(Photos[0].FilePath, 140));
                sample = loaded;
            }
            else if (_photosOnlyCompositeBitmap != null)
            {
                var resized = await Task.Run(() =>
                {
                    // Scales the composite to 140 pixels wide. For example, a 1400-pixel-wide
                    // composite gives k = 0.1. Math.Max keeps the division away from zero width.
                    double k = 140.0 / Math.Max(1, _photosOnlyCompositeBitmap.PixelWidth);
                    var t = new TransformedBitmap(_photosOnlyCompositeBitmap, new ScaleTransform(k, k));
                    t.Freeze();
                    return t;
                });
                sample = resized;
            }

            if (sample == null) return;
            // The sample must be frozen before the worker task reads it, because unfrozen bitmaps
            // are tied to the thread that created them.
            if (!sample.IsFrozen) sample.Freeze();

            // Snapshots the items so a carousel rebuild during rendering cannot change the list
            // being walked.
            var items = FilterPreviewItems.ToList();
            await Task.Run(() =>
            {
                foreach (var item in items)
                {
                    try
                    {
                        BitmapSource thumb;
                        if (item.Id == "normal")
                        {
                            thumb = sample;
                        }
                        else
                        {
                            // The "normal" item reuses the sample as is. Every other item gets its
                            // filter applied at a fixed intensity of 80 for the preview, whatever
                            // the user's slider setting.
                            thumb = PhotoEffectCatalog.ApplyFilter(sample, item.Effect, 80);
                        }
                        if (!thumb.IsFrozen) thumb.Freeze();

                        // Thumbnails are assigned on the UI thread, one item at a time as each
                        // finishes. A failure on one item skips only that item.
                        Dispatcher.BeginInvoke(() =>
                        {
                            item.Thumbnail = thumb;
                        });
                    }
                    catch { }
                }
            });
        }
        catch { }
    }

    /// <summary>
    /// Clamped to 0..100, so 120 is stored as 100. The live view updates immediately, while the
    /// review image waits for the debounce timer.
    /// </summary>
    public int SelectedFilterIntensity
    {
        get => _selectedFilterIntensity;
        set
        {
            if (SetProperty(ref _selectedFilterIntensity, Math.Clamp(value, 0, 100)))
            {
                OnPropertyChanged(nameof(SelectedFilterIntensityText));
                UpdateLiveViewLutEffect();
                TriggerReviewFilterDebounce();
            }
        }
    }

    private bool _beautyShowSkinMask;
    /// <summary>
    /// Toggling the skin mask forces an immediate beauty preview instead of a debounced one, then
    /// refreshes the summary text, the split overlay visibility and the split visuals.
    /// </summary>
    public bool BeautyShowSkinMask
    {
        get => _beautyShowSkinMask;
        set
        {
            if (SetProperty(ref _beautyShowSkinMask, value))
            {
                UpdateBeautyPreview(immediate: true);
                OnPropertyChanged(nameof(BeautyStatusSummaryText));
                OnPropertyChanged(nameof(BeautySplitOverlayVisibility));
                UpdateBeautySplitVisuals();
            }
        }
    }
}
