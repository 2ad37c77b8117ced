/*
 * Exposes the kiosk window's bindable state for the welcome screen, the template, sharing and
 * brand images, and the current event, template, card and theme. Most welcome properties are
 * computed on every read from SelectedEvent and have no backing field, so bindings only refresh
 * when one of the Notify methods raises their names. Selecting an event is the central path: the
 * SelectedEvent setter promotes a cloud-only event to the local list, settles its data directory,
 * rewires its change subscription and then raises change notifications across the window.
 * SelectedTemplateCard and SelectedTemplate keep each other in step, and both drive the template
 * carousel and overlay previews.
 */
using System;
using System.Linq;
using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using LandaLor.Models;
using LandaLor.Services;

namespace LandaLor {
    public partial class MainWindow {
        // --- WELCOME SCREEN TEXTS & VISIBILITIES ---
        public string WelcomeGroomInputLabel => IsWeddingEvent ? "Tên Chú Rể:" : "Nội dung Tiêu đề 2:";
        /// <summary>
        /// Each label switches wording on IsWeddingEvent, so these names are raised again in
        /// NotifyWelcomeTextProperties whenever the event or its type changes.
        /// </summary>
        public string WelcomeDateInspectorTitle => IsWeddingEvent ? "Ngày Cưới" : "Ngày Tổ Chức";
        public string WelcomeDateInputLabel => IsWeddingEvent ? "Ngày cưới hiển thị:" : "Ngày tổ chức:";
        public string WelcomeSubtitleInspectorTitle => IsWeddingEvent ? "Lời Dẫn / Chúc Phúc" : "Lời Dẫn / Thông Điệp";
        public string WelcomeTitleInspectorTitle => IsWeddingEvent ? "Tiêu Đề Đơn Vị / Thương Hiệu" : "Tiêu Đề Chính / Tên Đơn Vị";

        /// <summary>
        /// Raises change notifications for every computed welcome text, brush, font, visibility and
        /// label property, because none of them notify on their own when a field of SelectedEvent
        /// changes. Call it after editing any welcome field of the event; the two calls at the end
        /// extend the refresh to font style and to the active inspector.
        /// </summary>
        private void NotifyWelcomeTextProperties() {
            OnPropertyChanged(nameof(WelcomeTitleText));
            OnPropertyChanged(nameof(WelcomeSubtitleText));
            OnPropertyChanged(nameof(WelcomeCtaText));
            OnPropertyChanged(nameof(WelcomeBrideDisplayName));
            OnPropertyChanged(nameof(WelcomeAmpDisplayText));
            OnPropertyChanged(nameof(WelcomeGroomDisplayName));
            OnPropertyChanged(nameof(WelcomeDateDisplayText));
            OnPropertyChanged(nameof(WelcomeTitleBrush));
            OnPropertyChanged(nameof(WelcomeSubtitleBrush));
            OnPropertyChanged(nameof(WelcomeCtaBrush));
            OnPropertyChanged(nameof(WelcomeCtaBgBrush));
            OnPropertyChanged(nameof(WelcomeBrideBrush));
            OnPropertyChanged(nameof(WelcomeAmpBrush));
            OnPropertyChanged(nameof(WelcomeGroomBrush));
            OnPropertyChanged(nameof(WelcomeDateBrush));
            OnPropertyChanged(nameof(WelcomeBrideFontFamilyResolved));
            OnPropertyChanged(nameof(WelcomeAmpFontFamilyResolved));
            OnPropertyChanged(nameof(WelcomeGroomFontFamilyResolved));
            OnPropertyChanged(nameof(WelcomeDateFontFamilyResolved));
            OnPropertyChanged(nameof(WelcomeTitleFontFamilyResolved));
            OnPropertyChanged(nameof(WelcomeSubtitleFontFamilyResolved));
            OnPropertyChanged(nameof(WelcomeCtaFontFamilyResolved));
            OnPropertyChanged(nameof(WelcomeBrideFontWeightResolved));
            OnPropertyChanged(nameof(WelcomeAmpFontWeightResolved));
            OnPropertyChanged(nameof(WelcomeGroomFontWeightResolved));
            OnPropertyChanged(nameof(WelcomeDateFontWeightResolved));
            OnPropertyChanged(nameof(WelcomeTitleFontWeightResolved));
            OnPropertyChanged(nameof(WelcomeSubtitleFontWeightResolved));
            OnPropertyChanged(nameof(WelcomeCtaFontWeightResolved));
            OnPropertyChanged(nameof(WelcomeBrideVisibility));
            OnPropertyChanged(nameof(WelcomeAmpVisibility));
            OnPropertyChanged(nameof(WelcomeGroomVisibility));
            OnPropertyChanged(nameof(WelcomeDateVisibility));
            // IsWeddingEvent is raised here too, because every wedding-dependent label above reads
            // it.
            OnPropertyChanged(nameof(IsWeddingEvent));
            OnPropertyChanged(nameof(WelcomeBrideTabLabel));
            OnPropertyChanged(nameof(WelcomeAmpTabLabel));
            OnPropertyChanged(nameof(WelcomeGroomTabLabel));
            OnPropertyChanged(nameof(WelcomeDateTabLabel));
            OnPropertyChanged(nameof(WelcomeSubtitleTabLabel));
            OnPropertyChanged(nameof(WelcomeTitleTabLabel));
            OnPropertyChanged(nameof(WelcomeBrideInspectorTitle));
            OnPropertyChanged(nameof(WelcomeBrideInputLabel));
            OnPropertyChanged(nameof(WelcomeAmpInspectorTitle));
            OnPropertyChanged(nameof(WelcomeAmpInputLabel));
            OnPropertyChanged(nameof(WelcomeGroomInspectorTitle));
            OnPropertyChanged(nameof(WelcomeGroomInputLabel));
            OnPropertyChanged(nameof(WelcomeDateInspectorTitle));
            OnPropertyChanged(nameof(WelcomeDateInputLabel));
            OnPropertyChanged(nameof(WelcomeSubtitleInspectorTitle));
            OnPropertyChanged(nameof(WelcomeTitleInspectorTitle));
            NotifyWelcomeFontStyleProperties();
            NotifyActiveWelcomeInspectorProperties();
        }

        // --- Welcome project label color & font dynamic resolving ---
        public FontFamily WelcomeBrideFontFamilyResolved => ResolveFontFamily(SelectedEvent?.WelcomeBrideFontFamily);
        /// <summary>
        /// The font properties pass null when no event is selected, so the fallback for a missing
        /// event or an empty family name comes from ResolveFontFamily and ResolveFontWeight.
        /// </summary>
        public FontFamily WelcomeAmpFontFamilyResolved => ResolveFontFamily(SelectedEvent?.WelcomeAmpFontFamily);
        public FontFamily WelcomeGroomFontFamilyResolved => ResolveFontFamily(SelectedEvent?.WelcomeGroomFontFamily);
        public FontFamily WelcomeDateFontFamilyResolved => ResolveFontFamily(SelectedEvent?.WelcomeDateFontFamily);
        public System.Windows.FontWeight WelcomeTitleFontWeightResolved => ResolveFontWeight(SelectedEvent?.WelcomeTitleFontWeight);
        public System.Windows.FontWeight WelcomeSubtitleFontWeightResolved => ResolveFontWeight(SelectedEvent?.WelcomeSubtitleFontWeight);
        public System.Windows.FontWeight WelcomeBrideFontWeightResolved => ResolveFontWeight(SelectedEvent?.WelcomeBrideFontWeight);
        public System.Windows.FontWeight WelcomeAmpFontWeightResolved => ResolveFontWeight(SelectedEvent?.WelcomeAmpFontWeight);
        public System.Windows.FontWeight WelcomeGroomFontWeightResolved => ResolveFontWeight(SelectedEvent?.WelcomeGroomFontWeight);
        public System.Windows.FontWeight WelcomeDateFontWeightResolved => ResolveFontWeight(SelectedEvent?.WelcomeDateFontWeight);
        public System.Windows.FontWeight WelcomeCtaFontWeightResolved => ResolveFontWeight(SelectedEvent?.WelcomeCtaFontWeight);
        
        /// <summary>
        /// Parses the stored colour on every read and never caches it. An empty or whitespace value
        /// returns White. A value that BrushConverter cannot parse, or that does not convert to a
        /// SolidColorBrush, throws inside the try and also yields White, so bad input never reaches
        /// the binding as an exception.
        /// </summary>
        public Brush WelcomeBrideBrush {
            get {
                try {
                    string? hex = SelectedEvent?.WelcomeBrideColor;
                    if (!string.IsNullOrWhiteSpace(hex)) return (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;
                } catch { }
                return Brushes.White;
            }
        }
        
        public Brush WelcomeAmpBrush {
            get {
                try {
                    string? hex = SelectedEvent?.WelcomeAmpColor;
                    if (!string.IsNullOrWhiteSpace(hex)) return (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;
                } catch { }
                return Brushes.White;
            }
        }
        
        public Brush WelcomeGroomBrush {
            get {
                try {
                    string? hex = SelectedEvent?.WelcomeGroomColor;
                    if (!string.IsNullOrWhiteSpace(hex)) return (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;
                } catch { }
                return Brushes.White;
            }
        }
        
        public Brush WelcomeDateBrush {
            get {
                try {
                    string? hex = SelectedEvent?.WelcomeDateColor;
                    if (!string.IsNullOrWhiteSpace(hex)) return (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;
                } catch { }
                return Brushes.White;
            }
        }

        /// <summary>
        /// Only an explicit false hides an element: a null event or a null flag makes the
        /// comparison false, so the element stays Visible by default.
        /// </summary>
        public Visibility WelcomeBrideVisibility => SelectedEvent?.WelcomeShowBride == false ? Visibility.Collapsed : Visibility.Visible;
        public Visibility WelcomeAmpVisibility => SelectedEvent?.WelcomeShowAmp == false ? Visibility.Collapsed : Visibility.Visible;
        public Visibility WelcomeGroomVisibility => SelectedEvent?.WelcomeShowGroom == false ? Visibility.Collapsed : Visibility.Visible;
        public Visibility WelcomeDateVisibility => SelectedEvent?.WelcomeShowDate == false ? Visibility.Collapsed : Visibility.Visible;

        public FontFamily WelcomeTitleFontFamilyResolved => ResolveFontFamily(SelectedEvent?.WelcomeTitleFontFamily);
        public FontFamily WelcomeSubtitleFontFamilyResolved => ResolveFontFamily(SelectedEvent?.WelcomeSubtitleFontFamily);
        public FontFamily WelcomeCtaFontFamilyResolved => ResolveFontFamily(SelectedEvent?.WelcomeCtaFontFamily);

        public Brush WelcomeTitleBrush {
            get {
                try {
                    string? hex = SelectedEvent?.WelcomeTitleColor;
                    if (!string.IsNullOrWhiteSpace(hex)) return (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;
                } catch { }
                return Brushes.White;
            }
        }

        public Brush WelcomeSubtitleBrush {
            get {
                try {
                    string? hex = SelectedEvent?.WelcomeSubtitleColor;
                    // A subtitle colour equal to #E2E8F0, compared without regard to case, is
                    // treated like an unset value and renders as White, the same as an empty
                    // colour.
                    if (!string.IsNullOrWhiteSpace(hex) && !string.Equals(hex, "#E2E8F0", StringComparison.OrdinalIgnoreCase)) return (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;
                } catch { }
                return Brushes.White;
            }
        }

        public Brush WelcomeCtaBrush {
            get {
                try {
                    string? hex = SelectedEvent?.WelcomeCtaColor;
                    if (!string.IsNullOrWhiteSpace(hex)) return (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;
                } catch { }
                return Brushes.White;
            }
        }

        /// <summary>
        /// Unlike the other welcome brushes, the CTA background falls back to the fixed #7C3AED
        /// colour and not to White, both when the value is empty and when it cannot be parsed.
        /// </summary>
        public Brush WelcomeCtaBgBrush {
            get {
                try {
                    string? hex = SelectedEvent?.WelcomeCtaBgColor;
                    if (!string.IsNullOrWhiteSpace(hex)) return (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;
                } catch { }
                return (SolidColorBrush)new BrushConverter().ConvertFromString("#7C3AED")!;
            }
        }

        /// <summary>
        /// With no preset selected it returns the hint text. Otherwise it joins three fields as
        /// "Name: DetailLabel. Description"; for example, Name "Grid" with DetailLabel "4 shots"
        /// and Description "Two rows." gives "Grid: 4 shots. Two rows.".
        /// </summary>
        public string SelectedTemplatePresetSummary {
            get {
                if (SelectedTemplatePreset == null) return "Chọn một preset để tạo nhanh layout mới cho event.";
                return $"{SelectedTemplatePreset.Name}: {SelectedTemplatePreset.DetailLabel}. {SelectedTemplatePreset.Description}";
            }
        }

        /// <summary>
        /// Photo mode uses "== false", so it shows when the flag is null. GIF, boomerang, video and
        /// 360 use "!= true", so they stay hidden unless their flag is explicitly true.
        /// WelcomeShowModeButtons == false hides all five.
        /// </summary>
        public Visibility WelcomePhotoModeVisibility => SelectedEvent?.WelcomeShowModeButtons == false || SelectedEvent?.PhotoModeEnabled == false ? Visibility.Collapsed : Visibility.Visible;
        public Visibility WelcomeGifModeVisibility => SelectedEvent?.WelcomeShowModeButtons == false || SelectedEvent?.GifModeEnabled != true ? Visibility.Collapsed : Visibility.Visible;
        public Visibility WelcomeBoomerangModeVisibility => SelectedEvent?.WelcomeShowModeButtons == false || SelectedEvent?.BoomerangModeEnabled != true ? Visibility.Collapsed : Visibility.Visible;
        public Visibility WelcomeVideoModeVisibility => SelectedEvent?.WelcomeShowModeButtons == false || SelectedEvent?.VideoModeEnabled != true ? Visibility.Collapsed : Visibility.Visible;
        public Visibility WelcomeMode360Visibility => SelectedEvent?.WelcomeShowModeButtons == false || SelectedEvent?.Mode360Enabled != true ? Visibility.Collapsed : Visibility.Visible;
        public Visibility WelcomeLogoVisibility => SelectedEvent?.WelcomeShowLogo == false ? Visibility.Collapsed : Visibility.Visible;
        public Visibility WelcomeTitleVisibility => SelectedEvent?.WelcomeShowTitle == false ? Visibility.Collapsed : Visibility.Visible;
        public Visibility WelcomeSubtitleVisibility => SelectedEvent?.WelcomeShowSubtitle == false ? Visibility.Collapsed : Visibility.Visible;
        public Visibility WelcomeCtaVisibility => SelectedEvent?.WelcomeShowCta == false ? Visibility.Collapsed : Visibility.Visible;
        public Visibility WelcomeModeButtonsContainerVisibility => Visibility.Collapsed;

        /// <summary>
        /// Raises only the mode and visibility names. The SelectedEvent setter calls it, and other
        /// code should call it after changing mode flags or Show* switches on the event.
        /// </summary>
        public void NotifyWelcomeModeVisibilities() {
            OnPropertyChanged(nameof(WelcomePhotoModeVisibility));
            OnPropertyChanged(nameof(WelcomeGifModeVisibility));
            OnPropertyChanged(nameof(WelcomeBoomerangModeVisibility));
            OnPropertyChanged(nameof(WelcomeVideoModeVisibility));
            OnPropertyChanged(nameof(WelcomeMode360Visibility));
            OnPropertyChanged(nameof(WelcomeModeButtonsContainerVisibility));
            OnPropertyChanged(nameof(WelcomeLogoVisibility));
            OnPropertyChanged(nameof(WelcomeTitleVisibility));
            OnPropertyChanged(nameof(WelcomeSubtitleVisibility));
            OnPropertyChanged(nameof(WelcomeCtaVisibility));
        }

        private BitmapSource? _welcomeBackgroundImage;
        public BitmapSource? WelcomeBackgroundImage {
            get => _welcomeBackgroundImage;
            set => SetProperty(ref _welcomeBackgroundImage, value, nameof(WelcomeBackgroundImage));
        }

        /// <summary>
        /// Loads the bitmap on every read, and only when the path is set and the file exists. A
        /// load failure returns null, so a broken file looks the same as no custom background.
        /// </summary>
        public BitmapImage? TemplateSelectionBackgroundImage {
            get {
                string? path = SelectedEvent?.TemplateSelectionBackgroundPath;
                if (!string.IsNullOrWhiteSpace(path) && File.Exists(path)) {
                    try {
                        return LoadBitmap(path, 1920);
                    } catch { }
                }
                return null;
            }
        }

        /// <summary>
        /// Both visibilities evaluate TemplateSelectionBackgroundImage, which keeps exactly one of
        /// the custom and default backgrounds visible at a time.
        /// </summary>
        public Visibility TemplateSelectionCustomBackgroundVisibility => TemplateSelectionBackgroundImage != null ? Visibility.Visible : Visibility.Collapsed;
        public Visibility TemplateSelectionDefaultBackgroundVisibility => TemplateSelectionBackgroundImage == null ? Visibility.Visible : Visibility.Collapsed;

        public BitmapImage? SharingBackgroundImage {
            get {
                // The raw path is used as it is when the file exists. Otherwise it goes through
                // AppPaths.ResolveAssetPath, and the result must also exist on disk. An empty raw
                // path skips both steps and returns null.
                string? rawPath = SelectedEvent?.SharingBackgroundPath;
                string? resolvedPath = !string.IsNullOrWhiteSpace(rawPath)
                    ? (File.Exists(rawPath) ? rawPath : AppPaths.ResolveAssetPath(rawPath))
                    : null;

                if (!string.IsNullOrWhiteSpace(resolvedPath) && File.Exists(resolvedPath)) {
                    try {
                        return LoadBitmap(resolvedPath!, 1920);
                    } catch { }
                }
                return null;
            }
        }

        /// <summary>
        /// Exactly one of these is Visible: the live sharing background shows only when no custom
        /// image could be loaded.
        /// </summary>
        public Visibility SharingCustomBackgroundVisibility => SharingBackgroundImage != null ? Visibility.Visible : Visibility.Collapsed;
        public Visibility SharingLiveBackgroundVisibility => SharingBackgroundImage == null ? Visibility.Visible : Visibility.Collapsed;

        public Visibility BrandLogoVisibility => BrandLogoImage != null ? Visibility.Visible : Visibility.Collapsed;
        public Visibility BrandLockIconVisibility => BrandLogoImage == null ? Visibility.Visible : Visibility.Collapsed;

        private BitmapImage? _brandLogoImage;
        /// <summary>
        /// The two logo visibilities are raised only when SetProperty reports an actual change, so
        /// assigning the same image again raises nothing.
        /// </summary>
        public BitmapImage? BrandLogoImage {
            get => _brandLogoImage;
            set {
                if (SetProperty(ref _brandLogoImage, value, nameof(BrandLogoImage))) {
                    OnPropertyChanged(nameof(BrandLogoVisibility));
                    OnPropertyChanged(nameof(BrandLockIconVisibility));
                }
            }
        }

        private EventDefinition? _selectedEvent;
        /// <summary>
        /// Selecting an event triggers the full refresh of event-dependent state, so the order here
        /// matters: persist, rewire the subscription, settle folders, configure, then notify.
        /// </summary>
        public EventDefinition? SelectedEvent {
            get => _selectedEvent;
            set {
                // Reference equality is the guard, so reassigning the same instance is a no-op. A
                // different instance with the same Id still runs the whole refresh.
                if (ReferenceEquals(_selectedEvent, value)) {
                    return;
                }

                // A cloud-only event becomes local on first selection. It is added to _allEvents
                // only if no entry has the same Id, so selecting it twice does not duplicate it.
                // Defaults are then filled against Templates, and a ToList snapshot is saved on a
                // background task. The setter does not wait for that save.
                if (value is not null && value.IsCloudOnly) {
                    value.IsCloudOnly = false;
                    if (!_allEvents.Any(e => e.Id == value.Id)) {
                        _allEvents.Add(value);
                    }
                    EventRepository.EnsureEventDefaults(value, Templates);
                    var evList = _allEvents.ToList();
                    _ = Task.Run(() => _eventRepository.Save(evList));
                }

                // The old event is unsubscribed before the swap so that its later edits no longer
                // reach SelectedEvent_PropertyChanged. Without this, each reselection would stack
                // another handler on it.
                if (_selectedEvent is not null) {
                    _selectedEvent.PropertyChanged -= SelectedEvent_PropertyChanged;
                }

                _selectedEvent = value;
                OnPropertyChanged(nameof(SelectedEvent));

                if (_selectedEvent is not null) {
                    _selectedEvent.PropertyChanged += SelectedEvent_PropertyChanged;
                    CurrentEventName = _selectedEvent.Name;
                    // Printer profile failures are swallowed so they cannot abort event selection
                    // halfway through.
                    try {
                        ApplyCloudPrinterProfiles(_selectedEvent);
                    } catch (Exception) {
                    }

                    // Tự động phục hồi thư mục lưu trữ ảnh khi mở sự kiện
                    try {
                        // An empty or missing data directory is rebuilt from the event's Id and
                        // Name. CreateDirectory does nothing when the folder already exists.
                        if (string.IsNullOrWhiteSpace(_selectedEvent.DataDirectory) || !Directory.Exists(_selectedEvent.DataDirectory)) {
                            _selectedEvent.DataDirectory = AppPaths.GetEventDataRoot(_selectedEvent.Id, _selectedEvent.Name);
                        }
                        Directory.CreateDirectory(_selectedEvent.DataDirectory);
                    } catch (Exception) {
                        // If the stored directory could not be created, it is replaced with the
                        // default root and created once more. A second failure is ignored, so
                        // selection always continues.
                        _selectedEvent.DataDirectory = AppPaths.GetEventDataRoot(_selectedEvent.Id, _selectedEvent.Name);
                        try { Directory.CreateDirectory(_selectedEvent.DataDirectory); } catch { }
                    }

                    // This runs only after DataDirectory has been settled above.
                    ConfigureSessionRoot();
                    RefreshDashboardRealData(_selectedEvent);
                    // An empty preferred aspect becomes "Auto" before
                    // UpdateWelcomeCanvasAspectRatio reads _customScreenAspect.
                    _customScreenAspect = string.IsNullOrWhiteSpace(_selectedEvent.PreferredScreenAspect) ? "Auto" : _selectedEvent.PreferredScreenAspect;
                    UpdateWelcomeCanvasAspectRatio();
                    NotifyWelcomeQuickThemeStates();
                    NotifyIdleTimeoutProperties();
                    NotifyWelcomeModeVisibilities();
                    OnPropertyChanged(nameof(RuntimeAdminLockOpacityRatio));
                    OnPropertyChanged(nameof(EditorAdminLockOpacityRatio));
                    NotifyCaptureRedesignStates();
                    NotifyBeautyRedesignStates();
                    // The sharing preview is reset to "Sharing" before the active sharing preset
                    // is synced from the new event.
                    SharingPreviewMode = "Sharing";
                    SyncActiveSharingPresetFromSelectedEvent();
                    NotifySharingRedesignStates();
                    NotifyAccountUiPresetCloudStates();
                    NotifyEventInfoRedesignProperties();
                    OnPropertyChanged(nameof(IsWelcomeStretchFill));
                    OnPropertyChanged(nameof(IsWelcomeStretchFit));
                    RefreshWelcomeMediaInspectionAsync();
                } else {
                    // With no event, the dashboard is refreshed with null so it shows no stale
                    // data; the rest of the setter still runs.
                    RefreshDashboardRealData(null);
                }

                // Each rebuild is wrapped separately, so a failure in one, such as a bad welcome
                // media file, does not skip the others or the notifications below.
                try { RebuildActiveTemplateCards(); } catch { }
                try { SyncSelectedBoothTheme(); } catch { }
                try { LoadWelcomeMedia(); } catch { }
                try { LoadWelcomeLogo(); } catch { }

                // Everything from here runs for both a selected event and null, so bindings
                // re-read their defaults when the selection is cleared.
                Navigation.Refresh();
                OnPropertyChanged(nameof(SelectedEventStatusSelection));
                OnPropertyChanged(nameof(EventStatusActionButtonText));
                OnPropertyChanged(nameof(SelectedEventOverview));
                OnPropertyChanged(nameof(SelectedEventDataDirectory));
                OnPropertyChanged(nameof(SelectedEventWelcomeMediaLabel));
                OnPropertyChanged(nameof(WelcomeTitleText));
                OnPropertyChanged(nameof(WelcomeSubtitleText));
                OnPropertyChanged(nameof(WelcomeCtaText));
                OnPropertyChanged(nameof(WelcomeThemeSummary));
                OnPropertyChanged(nameof(WelcomeDimOpacityRatio));
                OnPropertyChanged(nameof(ArchiveButtonText));
                OnPropertyChanged(nameof(BoothRetakeButtonVisibility));
                OnPropertyChanged(nameof(BoothPrintButtonVisibility));
                OnPropertyChanged(nameof(BoothQrButtonVisibility));
                OnPropertyChanged(nameof(BoothDoneButtonVisibility));
                OnPropertyChanged(nameof(BoothCancelButtonVisibility));
                OnPropertyChanged(nameof(WelcomeMediaStretchMode));
                OnPropertyChanged(nameof(AdminLockOpacityRatio));
                OnPropertyChanged(nameof(AdminLockIconSize));
                OnPropertyChanged(nameof(AdminLockHorizontalAlignment));
                OnPropertyChanged(nameof(AdminLockVerticalAlignment));
                OnPropertyChanged(nameof(WelcomeRecentAlbumVisibility));
                OnPropertyChanged(nameof(WelcomeLogoHorizontalAlignment));
                OnPropertyChanged(nameof(WelcomeLogoVerticalAlignment));
                OnPropertyChanged(nameof(WelcomeRecentAlbumHorizontalAlignment));
                OnPropertyChanged(nameof(WelcomeRecentAlbumVerticalAlignment));
                OnPropertyChanged(nameof(BoothEmergencyBackVisibility));
                NotifyLiveSharingVisibilities();
                NotifyWelcomeModeVisibilities();
                NotifyWelcomeTextProperties();
                UpdateBeautyPreview(false);
                OnPropertyChanged(nameof(PrintModalSessionLimitText));
                OnPropertyChanged(nameof(PrintModalQuotaRemainingText));
                OnPropertyChanged(nameof(PrintModalConfirmButtonText));
                OnPropertyChanged(nameof(CanConfirmPrintModal));
                // The template and sharing images are computed from disk on each read, so raising
                // these names is what makes the views load the new event's backgrounds.
                OnPropertyChanged(nameof(TemplateSelectionBackgroundImage));
                OnPropertyChanged(nameof(TemplateSelectionCustomBackgroundVisibility));
                OnPropertyChanged(nameof(TemplateSelectionDefaultBackgroundVisibility));
                OnPropertyChanged(nameof(SharingBackgroundImage));
                OnPropertyChanged(nameof(SharingCustomBackgroundVisibility));
                OnPropertyChanged(nameof(SharingLiveBackgroundVisibility));
                OnPropertyChanged(nameof(LiveViewScaleX));
                RefreshLiveViewEditorThumbnails();
                NotifyLiveViewOverlayProperties();
                NotifyFittedReviewPhotoBoxChanged();
            }
        }

        /// <summary>
        /// The event list is rebuilt only when the search text actually changes; the sort and
        /// filter setters below follow the same rule.
        /// </summary>
        public string EventSearchText {
            get => _eventSearchText;
            set { if (SetProperty(ref _eventSearchText, value, nameof(EventSearchText))) RebuildEventList(); }
        }

        public string SelectedEventSort {
            get => _selectedEventSort;
            set { if (SetProperty(ref _selectedEventSort, value, nameof(SelectedEventSort))) RebuildEventList(); }
        }

        public string SelectedEventFilter {
            get => _selectedEventFilter;
            set { if (SetProperty(ref _selectedEventFilter, value, nameof(SelectedEventFilter))) RebuildEventList(); }
        }

        /// <summary>
        /// Only an archived event shows the restore text; a null event or a null flag shows the
        /// archive text.
        /// </summary>
        public string ArchiveButtonText => SelectedEvent?.IsArchived == true ? "Khôi phục" : "Lưu trữ";

        public string CurrentEventName {
            get => _currentEventName;
            set => SetProperty(ref _currentEventName, value, nameof(CurrentEventName));
        }

        public string SelectedCaptureMode {
            get => _selectedCaptureMode;
            set => SetProperty(ref _selectedCaptureMode, value, nameof(SelectedCaptureMode));
        }

        public string SelectedMode {
            get => _selectedMode;
            set => SetProperty(ref _selectedMode, value, nameof(SelectedMode));
        }

        public string WorkflowStage {
            get => _workflowStage;
            set => SetProperty(ref _workflowStage, value, nameof(WorkflowStage));
        }

        public string WorkflowStageDetail {
            get => _workflowStageDetail;
            set => SetProperty(ref _workflowStageDetail, value, nameof(WorkflowStageDetail));
        }

        public string CountdownText {
            get => _countdownText;
            set => SetProperty(ref _countdownText, value, nameof(CountdownText));
        }

        private TemplateCard? _selectedTemplateCard;
        /// <summary>
        /// This setter and SelectedTemplate keep each other in step. The ReferenceEquals check
        /// keeps a card selection from re-setting the template it already holds.
        /// </summary>
        public TemplateCard? SelectedTemplateCard {
            get => _selectedTemplateCard;
            set {
                if (SetProperty(ref _selectedTemplateCard, value, nameof(SelectedTemplateCard))) {
                    if (value != null) {
                        if (!ReferenceEquals(_selectedTemplate, value.Template)) {
                            SelectedTemplate = value.Template;
                        }
                    }
                    else {
                        SelectedTemplate = null;
                        CustomFramePath = "";
                    }

                    UpdateActiveTemplateCardSelections();
                    // An animation to the card's index starts only when a non-null card is set
                    // while _isUpdatingCarouselSelection is off and the card is in
                    // ActiveTemplateCards. In every other case, null included,
                    // SyncCarouselToSelectedCard runs instead.
                    if (!_isUpdatingCarouselSelection && value is not null) {
                        var idx = ActiveTemplateCards.IndexOf(value);
                        if (idx >= 0) AnimateCarouselToIndex(idx, false);
                        else SyncCarouselToSelectedCard();
                    }
                    else {
                        SyncCarouselToSelectedCard();
                    }

                    OnPropertyChanged(nameof(TemplateSelectionHint));
                    OnPropertyChanged(nameof(ContinueButtonVisibility));
                    OnPropertyChanged(nameof(CanContinueFromTemplateSelection));
                }
            }
        }

        private TemplateDefinition? _selectedTemplate;
        /// <summary>
        /// On a real change this refreshes the overlay-dependent properties, pushes the selection
        /// back to the cards and redraws the live-view mask for _currentShotIndex. A null template
        /// still reaches PrecacheOverlayImageAsync, with a null path.
        /// </summary>
        public TemplateDefinition? SelectedTemplate {
            get => _selectedTemplate;
            set {
                if (SetProperty(ref _selectedTemplate, value, nameof(SelectedTemplate))) {
                    OnPropertyChanged(nameof(SelectedTemplateSummary));
                    OnPropertyChanged(nameof(PreviewPlaceholder));
                    OnPropertyChanged(nameof(CaptureProgress));
                    OnPropertyChanged(nameof(TemplateOverlayImage));
                    OnPropertyChanged(nameof(MiniOverlayImage));
                    SyncSelectedTemplateCard();
                    UpdateLiveViewMask(_currentShotIndex, true);
                    // The template is loaded into the builder only when the event admin screen is
                    // active, so selecting templates elsewhere does not touch the builder.
                    if (value is not null && _activeScreen == EventAdminScreenKey) {
                        LoadTemplateIntoBuilder(value);
                    }
                    PrecacheOverlayImageAsync(value?.OverlayPath);
                }
            }
        }

        private BoothThemeDefinition? _selectedBoothTheme;
        public BoothThemeDefinition SelectedBoothTheme {
            get => _selectedBoothTheme;
            set {
                if (SetProperty(ref _selectedBoothTheme, value, nameof(SelectedBoothTheme))) {
                    OnPropertyChanged(nameof(WelcomeThemeSummary));
                    OnPropertyChanged(nameof(WelcomeThemeAccentBrush));
                    OnPropertyChanged(nameof(WelcomeThemeSecondaryBrush));
                    // The welcome background is replaced only when the theme's image file exists
                    // and loads. A theme without one, or a failed load, leaves the previous
                    // WelcomeBackgroundImage in place.
                    if (value?.BackgroundImagePath != null && File.Exists(value.BackgroundImagePath)) {
                        try { WelcomeBackgroundImage = LoadBitmap(value.BackgroundImagePath, 1920); } catch { }
                    }
                }
            }
        }

        private TemplatePresetDefinition? _selectedTemplatePreset;
        /// <summary>
        /// A preset change refreshes only the summary text; it does not build a layout by itself.
        /// </summary>
        public TemplatePresetDefinition? SelectedTemplatePreset {
            get => _selectedTemplatePreset;
            set {
                if (SetProperty(ref _selectedTemplatePreset, value, nameof(SelectedTemplatePreset))) {
                    OnPropertyChanged(nameof(SelectedTemplatePresetSummary));
                }
            }
        }

        /// <summary>
        /// The live view is mirrored (-1) unless MirrorLiveView is explicitly false, so it is also
        /// mirrored when no event is selected.
        /// </summary>
        public double LiveViewScaleX => SelectedEvent?.MirrorLiveView == false ? 1 : -1;
        /// <summary>
        /// Scales against a 1920×1080 stage, with a floor of 0.25 on each axis. For example, a
        /// 960×1080 stage gives X 0.5 and Y 1.0, so BoothUniformScale is 0.5. A width of 200 gives
        /// about 0.104, which is clamped to 0.25.
        /// </summary>
        public double BoothScaleX => Math.Max(0.25, _boothStageWidth / 1920.0);
        public double BoothScaleY => Math.Max(0.25, _boothStageHeight / 1080.0);
        /// <summary>
        /// Taking the smaller axis keeps the booth layout inside the stage on both axes without
        /// distorting it.
        /// </summary>
        public double BoothUniformScale => Math.Min(BoothScaleX, BoothScaleY);


    }
}
