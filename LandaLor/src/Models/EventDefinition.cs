/*
 * Holds every setting and running counter for one booked kiosk event in a single bindable object.
 * Property setters clean their input before storing it: they trim text, replace blanks with
 * fallbacks, floor counters at zero and clamp numbers into fixed ranges. They then announce the
 * computed labels that read the changed value. Several flag pairs are kept in step by their
 * setters, and the status text and completion flag keep each other aligned. Members without
 * JsonIgnore are saved and loaded through these same setters, so data read from a file passes the
 * same checks as edits made in the UI.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json.Serialization;

namespace LandaLor.Models;

/// <summary>
/// Every change goes through SetProperty, whose bool result decides whether dependent labels are
/// re-announced. System.Text.Json assigns properties through these public setters when it reads a
/// file, so the clamps, trims and linked toggles below also act on loaded data. For the linked
/// pairs, whichever key the reader meets later decides both values.
/// </summary>
public sealed class EventDefinition : NotifyBase
{
    /// <summary>
    /// A new event gets a 32-digit hexadecimal GUID with no hyphens (format "N"). The Id setter
    /// creates the same format when handed a blank value, so Id is never left empty.
    /// </summary>
    private string _id = Guid.NewGuid().ToString("N");
    private string _name = "Sự kiện mới";
    /// <summary>
    /// CreatedAt and UpdatedAt both start at the local time the instance is built. Touch moves
    /// UpdatedAt forward later, while CreatedAt only changes when it is set.
    /// </summary>
    private DateTime _createdAt = DateTime.Now;
    private DateTime _updatedAt = DateTime.Now;
    private DateTime _eventDate = DateTime.Today;
    /// <summary>
    /// Kept as text. Only GetEffectiveEventDateTime parses it (with TimeSpan.TryParse). The labels
    /// show it exactly as written, so an unparseable value still appears in the schedule text but
    /// adds no time of day.
    /// </summary>
    private string _eventTime = "14:30";
    private string _eventKind = "Sự kiện cưới";
    private string _location = "";
    private string _customerName = "Nguyễn Văn A";
    private string _customerPhone = "0912345678";
    /// <summary>
    /// Always holds the form produced by the Status setter, which maps synonyms onto one spelling.
    /// The field _isCompleted is kept in step with it.
    /// </summary>
    private string _status = "Đang chạy";
    private bool _isArchived;
    private string _adminPin = "1234";
    private string _dataDirectory = "";
    private string _welcomeMediaPath = "";
    private string _welcomeThemeKey = "gn-modern-dark";
    private string _welcomeTitle = "SNAPBOX STUDIO";
    private string _welcomeSubtitle = "HAPPY WEDDING";
    private string _welcomeCtaText = "CHẠM ĐỂ CHỤP";
    private int _welcomeTitleOffsetX = 0;
    /// <summary>
    /// The title, subtitle and call-to-action start at different vertical shifts (-455, -210 and
    /// 450). Their setters clamp X to ±1920 and Y to ±1080, so a loaded value of -2000 is stored as
    /// -1920.
    /// </summary>
    private int _welcomeTitleOffsetY = -455;
    private int _welcomeTitleFontSize = 32;
    private string _welcomeTitleColor = "#FFFFFF";
    private string _welcomeTitleFontFamily = "Poppins";
    private int _welcomeSubtitleOffsetX = 0;
    private int _welcomeSubtitleOffsetY = -210;
    private int _welcomeSubtitleFontSize = 26;
    private string _welcomeSubtitleColor = "#FFFFFF";
    private string _welcomeSubtitleFontFamily = "Poppins";
    private int _welcomeCtaOffsetX = 0;
    private int _welcomeCtaOffsetY = 450;
    private int _welcomeCtaFontSize = 24;
    private string _welcomeCtaColor = "#FFFFFF";
    private string _welcomeCtaBgColor = "Transparent";
    private string _welcomeCtaFontFamily = "iCiel Panton";
    private int _welcomeCtaWidth = 300;
    private int _welcomeCtaHeight = 64;
    private bool _welcomeShowModeButtons = true;
    private bool _welcomeAnimatedOverlayEnabled = true;
    private bool _welcomeShowLogo = true;
    private bool _welcomeShowTitle = true;
    private bool _welcomeShowSubtitle = true;
    private bool _welcomeShowCta = true;
    private int _welcomeLogoWidth = 200;
    private int _welcomeLogoHeight = 160;
    private int _welcomeLogoOffsetX = 0;
    private int _welcomeLogoOffsetY = 0;
    private int _welcomeLogoRotation = 0;
    private string _welcomeCustomLogoPath = "";
    private string _welcomeLogoCorner = "TopRight";
    private string _welcomeBrandText = "SNAPBOX STUDIO";
    private string _welcomeBrideName = "CÔ DÂU";
    private string _welcomeGroomName = "CHÚ RỂ";
    private string _welcomeDateText = "14.11.2026";

    private string _welcomeBrideFontFamily = "Noto Serif Display";
    private int _welcomeBrideFontSize = 88;
    private string _welcomeBrideFontWeight = "Normal";
    private string _welcomeBrideColor = "#FFFFFF";
    private int _welcomeBrideOffsetX = 0;
    private int _welcomeBrideOffsetY = -70;
    private bool _welcomeShowBride = true;
    private string _welcomeAmpText = "&";
    private string _welcomeAmpFontFamily = "Noto Serif Display";
    private int _welcomeAmpFontSize = 46;
    private string _welcomeAmpFontWeight = "Normal";
    private string _welcomeAmpColor = "#FFFFFF";
    private int _welcomeAmpOffsetX = 0;
    private int _welcomeAmpOffsetY = 38;
    private bool _welcomeShowAmp = true;
    private string _welcomeGroomFontFamily = "Noto Serif Display";
    private int _welcomeGroomFontSize = 88;
    private string _welcomeGroomFontWeight = "Normal";
    private string _welcomeGroomColor = "#FFFFFF";
    private int _welcomeGroomOffsetX = 0;
    private int _welcomeGroomOffsetY = 155;
    private bool _welcomeShowGroom = true;
    private string _welcomeDateFontFamily = "Poppins";
    private int _welcomeDateFontSize = 32;
    private string _welcomeDateFontWeight = "Normal";
    private string _welcomeDateColor = "#FFFFFF";
    private int _welcomeDateOffsetX = 0;
    private int _welcomeDateOffsetY = 280;
    private bool _welcomeShowDate = true;
    private string _welcomeTitleFontWeight = "Bold";
    private string _welcomeSubtitleFontWeight = "Medium";
    private string _welcomeCtaFontWeight = "Bold";
    private bool _welcomeTitleFontItalic = false;
    private bool _welcomeSubtitleFontItalic = false;
    private bool _welcomeBrideFontItalic = false;
    private bool _welcomeAmpFontItalic = false;
    private bool _welcomeGroomFontItalic = false;
    private bool _welcomeDateFontItalic = false;
    private bool _welcomeCtaFontItalic = false;
    private bool _welcomeTitleFontUnderline = false;
    private bool _welcomeSubtitleFontUnderline = false;
    private bool _welcomeBrideFontUnderline = false;
    private bool _welcomeAmpFontUnderline = false;
    private bool _welcomeGroomFontUnderline = false;
    private bool _welcomeDateFontUnderline = false;
    private bool _welcomeCtaFontUnderline = false;
    /// <summary>
    /// Starts at 0 and is clamped to 0..100 by its setter, like the other percentage-style fields
    /// below.
    /// </summary>
    private int _welcomeDimOpacity;
    private double _welcomeBackgroundBlur;
    private string _welcomeMediaStretch = "UniformToFill";
    private int _adminLockSize = 52;
    private int _adminLockOpacity = 40;
    private int _adminLockOffsetX = 0;
    private int _adminLockOffsetY = 0;
    private int _adminLockRotation = 0;
    private string _adminLockCorner = "TopRight";
    private bool _welcomeShowRecentAlbum = true;
    private string _welcomeRecentAlbumCorner = "TopLeft";
    private int _welcomeRecentAlbumWidth = 140;
    private int _welcomeRecentAlbumHeight = 165;
    private int _welcomeRecentAlbumRotation = -3;
    private int _welcomeRecentAlbumOffsetX = 0;
    private int _welcomeRecentAlbumOffsetY = 0;
    private string _cameraIso = "100";
    private string _cameraShutterSpeed = "1/160s";
    private string _cameraAperture = "f/8.0";
    private string _cameraWhiteBalance = "Flash (5500K)";
    private string _cameraFocusMode = "MF (Lấy nét tay)";
    private string _cameraExposureComp = "0.0";
    private string _beautySamplePhotoPath = "";
    private bool _virtualAttendantEnabled;
    private bool _voicePromptEnabled;
    private int _welcomeSlideSeconds = 4;
    private bool _photoModeEnabled = true;
    private bool _gifModeEnabled = true;
    private bool _boomerangModeEnabled = true;
    private bool _videoModeEnabled = true;
    private bool _mode360Enabled = false;
    private bool _beautyFilterEnabled = false;
    private bool _beautySmoothEnabled = false;
    private int _beautySmoothIntensity;
    private bool _beautyBrightenEnabled = false;
    private int _beautyBrightenIntensity;
    private bool _beautyContourEnabled = false;
    private bool _beautySmileEyesEnabled = false;
    private bool _beautyAutoApply = false;

    private bool _applyFilterToFrame = false;
    private bool _backgroundRemovalEnabled = false;
    private bool _surveyEnabled = false;
    private bool _watermarkEnabled = false;

    private double _layoutPreviewOffsetX = 0;
    private double _layoutPreviewOffsetY = 0;
    
    private bool _sharingShowSms = false;
    private bool _hideBrandInfo = false;
    private bool _autoPrintAfterCapture = false;
    private string _captureModeKind = "Exact";
    private int _selectionMinutes = 0;
    private int _selfMinutes = 0;
    private int _extraShotsCount = 1;
    private int _selfExtra = 1;
    private bool _beautyBlemishEnabled = true;
    private int _beautyBlemishIntensity = 80;
    private int _beautyContourIntensity = 30;
    private int _beautySmileEyesIntensity = 40;
    private bool _allowGuestFilters = true;
    private bool _colorEffectEnabled = true;
    private bool _creativeFiltersEnabled = true;
    private bool _stickersEnabled = true;
    /// <summary>
    /// Each new instance asks SharingScreenLayout.LoadDefaultLayout for a starting layout and uses
    /// an empty SharingScreenLayout when that returns null. The SharingLayout setter applies the
    /// same rule, so the layout is never null through this class.
    /// </summary>
    private SharingScreenLayout _sharingLayout = SharingScreenLayout.LoadDefaultLayout() ?? new SharingScreenLayout();
    private bool _digitalPropsEnabled = true;
    private bool _eventLogoEnabled = true;
    private bool _liveViewPreviewEnabled = false;
    private string _liveViewPreviewMode = "FirstPhotoOnly"; // "FirstPhotoOnly" or "AllPhotos"
    private bool _liveViewRecordingEnabled = false;
    private string _liveViewRecordMode = "Auto"; // "Auto" or "Manual"
    /// <summary>
    /// Has no initializer, so it starts as null. The LiveViewRecordDirectory getter turns null or
    /// blank into the "video live view" folder beside the application.
    /// </summary>
    private string _liveViewRecordDirectory;
    private string _liveViewRecordQuality = "1080p"; // "1080p", "720p", "native"
    private bool _liveViewRecordMirror = true;
    /// <summary>
    /// These starting values, and the close-button ones below (892/-412 and 892/-472), match the
    /// fallbacks the getters return when both offsets of a pair are zero.
    /// </summary>
    private int _liveViewRecOffsetX = 892;
    private int _liveViewRecOffsetY = -412;
    private int _liveViewRecSize = 20;
    private int _boothCloseButtonOffsetX = 892;
    private int _boothCloseButtonOffsetY = -472;
    private int _boothCloseButtonSize = 56;
    private bool _showLiveView = true;
    private bool _liveViewMaskEnabled = true;
    private bool _autoMirrorCapturedPhoto = false;
    private bool _showCapturedPhotoFlipButton = true;
    private bool _mirrorLiveView = true;
    private bool _showCancelButton = true;
    private bool _showLayoutPreview = true;
    private string _layoutPreviewPosition = "Bên trái";
    private string _layoutPreviewMode = "Ô thumbnail từng ảnh";
    private string _layoutPreviewSize = "Vừa (180px)";
    private bool _sharingShowEmail = true;
    private bool _sharingShowSocial = true;
    private bool _sharingShowViewPhotos = true;
    private bool _sharingShowRetake = true;
    private bool _sharingShowQr = true;
    private bool _sharingShowPrint = true;
    private bool _sharingShowDone = true;
    private bool _sharingShowFlip = true;
    private bool _printOnlyQrCode = true;
    private string _sharingButtonPosition = "Bên phải";
    private bool _confirmBeforePrint = true;
    private bool _protectFrameColorsOnPrint = true;
    private int _firstShotDelaySeconds = 7;
    private int _nextShotDelaySeconds = 7;
    private string _countdownNumberStyle = "TransparentWhiteOutline";
    private int _photoReviewSeconds = 3;
    private string _templateSelectionBackgroundPath = "";
    private double _templateSelectionBackgroundBlur = 0;
    private double _templateSelectionBackgroundOpacity = 100.0;
    private string _sharingBackgroundPath = "";
    private double _sharingBackgroundBlur = 0;
    private double _sharingBackgroundOpacity = 100.0;
    private bool _autoCreateGif = true;
    private bool _autoCreateVideo = false;
    private int _sessionVideoFrameDuration = 1; // Thời gian giữ mỗi ảnh chụp trong video cuộc vui (từ 1s đến 10s)
    private bool _sessionVideoIncludeFrame = false; // Video cuộc vui có dùng khung viền hay không
    private bool _autoRecordLiveView = false;
    private string _videoFormat = "MP4";
    /// <summary>
    /// Running totals for the event. Each setter floors negative input at zero, so decrementing
    /// past zero leaves 0.
    /// </summary>
    private int _photoCount;
    private int _sessionCount;
    private int _printCount;
    private int _printPhotoCount;
    private int _printA4Count;
    private int _shareCount;
    private bool _isBookingTimeLimitEnabled = false;
    private string _bookingStartTime = "10:00";
    private string _bookingEndTime = "12:00";
    private int _overtimePolicy = 0; // 0 = AllowContinueBilling, 1 = StopShooting
    /// <summary>
    /// Overtime counters count the part of the totals above that happened outside booking hours.
    /// The InBook properties subtract them from the totals.
    /// </summary>
    private int _overtimeSessionCount;
    private int _overtimePhotoCount;
    private int _overtimePrintCount;
    private string _cameraModel = "Sony A7c";
    private string _cameraStatusText = "Đã kết nối";
    private string _printer1Model = "DNP RX1HS";
    private string _printer1StatusText = "Sẵn sàng";
    private string _printer2Model = "Epson L8050 EcoTank";
    private string _printer2StatusText = "Sẵn sàng";
    private string _tabletModel = "iPad Pro";
    private string _tabletStatusText = "Đã kết nối";
    private string _networkName = "Snapbox-Event-5G";
    private string _networkStatusText = "Ổn định";
    /// <summary>
    /// A limit of 0 means no cap. The Remaining properties report such an uncapped printer or event
    /// as 999999.
    /// </summary>
    private bool _enablePrintLimits = false;
    private int _eventPrintLimit = 0;
    private int _printer1Limit = 200;
    private int _printer1PrintCount = 0;
    private int _printer2Limit = 30;
    private int _printer2PrintCount = 0;
    private int _maxPrintsPerSession = 5;
    /// <summary>
    /// The dashboard's caps: sessions (0 means none), photos each session counts for, and the
    /// high-resolution shots allowed; S1Logo and S2Logo are the two session logos it shows.
    /// </summary>
    private int _maxPhotos = 0;
    private int _photosPerSession = 1;
    private int _maxHighRes = 0;
    private string _s1Logo = "";
    private string _s2Logo = "";
    private bool _printToBothPrinters = false;
    private string _printButtonText = "In Ảnh";
    private string _printingMessage = "Đang gửi lệnh in...";
    /// <summary>
    /// Saved with the event. Nothing in this class assigns it, including the counter-reset methods.
    /// </summary>
    private DateTime? _countersResetAtUtc;
    private bool _downloadBusy;
    private string _syncStatus = "";

    // ------ Cloud / sync metadata ------
    public int CloudRevision { get; set; }
    /// <summary>
    /// IsCloudOnly and AvailableCloudRevision are runtime-only auto-properties and raise no change
    /// notification. After changing them, call RefreshSyncAvailability so bindings re-read
    /// DownloadEnabled.
    /// </summary>
    [JsonIgnore] public bool IsCloudOnly { get; set; }
    [JsonIgnore] public int AvailableCloudRevision { get; set; }
    /// <summary>
    /// Saved with the event. It starts as an empty list, but an explicit JSON null would replace it
    /// with null.
    /// </summary>
    public System.Collections.Generic.List<PrinterProfile> CloudPrinters { get; set; } = new();

    public string Id
    {
        get => _id;
        // Blank or whitespace input produces a new GUID instead of an empty Id. Anything else is
        // trimmed, so " abc " is stored as "abc".
        set => SetProperty(ref _id, string.IsNullOrWhiteSpace(value) ? Guid.NewGuid().ToString("N") : value.Trim());
    }

    public string Name
    {
        get => _name;
        set
        {
            // Null becomes an empty string. DisplayName and EventInitials are both derived from
            // the name through CleanName, so they are re-announced whenever it changes.
            if (SetProperty(ref _name, value ?? ""))
            {
                OnPropertyChanged(nameof(DisplayName));
                OnPropertyChanged(nameof(EventInitials));
            }
        }
    }

    public DateTime CreatedAt { get => _createdAt; set => SetProperty(ref _createdAt, value); }
    /// <summary>
    /// UpdatedLabel formats this timestamp, so it is re-announced whenever the timestamp changes.
    /// </summary>
    public DateTime UpdatedAt { get => _updatedAt; set { if (SetProperty(ref _updatedAt, value)) OnPropertyChanged(nameof(UpdatedLabel)); } }
    public DateTime EventDate
    {
        get => _eventDate;
        set
        {
            // The date appears in three labels (EventDateLabel, SidebarDateLocationSummary and
            // EventScheduleLabel), so all three are re-announced.
            if (SetProperty(ref _eventDate, value))
            {
                OnPropertyChanged(nameof(EventDateLabel));
                OnPropertyChanged(nameof(SidebarDateLocationSummary));
                OnPropertyChanged(nameof(EventScheduleLabel));
            }
        }
    }
    public string EventTime
    {
        get => _eventTime;
        set
        {
            if (SetProperty(ref _eventTime, value ?? ""))
            {
                // EventScheduleLabel joins the date label and this text with " - ", so it has to
                // refresh when the time text changes.
                OnPropertyChanged(nameof(EventScheduleLabel));
            }
        }
    }
    public string EventKind { get => _eventKind; set => SetProperty(ref _eventKind, value ?? ""); }
    public bool IsArchived
    {
        get => _isArchived;
        set
        {
            if (SetProperty(ref _isArchived, value))
            {
                // ArchiveStatusLabel picks its text from this flag, so it is re-announced with it.
                OnPropertyChanged(nameof(ArchiveStatusLabel));
            }
        }
    }

    public string AdminPin { get => _adminPin; set => SetProperty(ref _adminPin, value ?? ""); }
    public string DataDirectory { get => _dataDirectory; set => SetProperty(ref _dataDirectory, value ?? ""); }
    public string WelcomeMediaPath
    {
        get => _welcomeMediaPath;
        set
        {
            if (SetProperty(ref _welcomeMediaPath, value ?? ""))
            {
                // WelcomeMediaLabel shows either the file name of this path or a "not chosen"
                // message, so it follows every path change.
                OnPropertyChanged(nameof(WelcomeMediaLabel));
            }
        }
    }

    public string WelcomeThemeKey { get => _welcomeThemeKey; set => SetProperty(ref _welcomeThemeKey, value ?? ""); }
    public string WelcomeTitle { get => _welcomeTitle; set => SetProperty(ref _welcomeTitle, value ?? ""); }
    public string WelcomeSubtitle { get => _welcomeSubtitle; set => SetProperty(ref _welcomeSubtitle, value ?? ""); }
    public string WelcomeCtaText { get => _welcomeCtaText; set => SetProperty(ref _welcomeCtaText, value ?? ""); }
    
    public int WelcomeTitleOffsetX { get => _welcomeTitleOffsetX; set => SetProperty(ref _welcomeTitleOffsetX, Math.Clamp(value, -1920, 1920)); }
    public int WelcomeTitleOffsetY { get => _welcomeTitleOffsetY; set => SetProperty(ref _welcomeTitleOffsetY, Math.Clamp(value, -1080, 1080)); }
    /// <summary>
    /// The setter clamps to 10..320, so 400 becomes 320 and 4 becomes 10. The getter returns 32
    /// whenever the stored size is not positive.
    /// </summary>
    public int WelcomeTitleFontSize { get => _welcomeTitleFontSize > 0 ? _welcomeTitleFontSize : 32; set => SetProperty(ref _welcomeTitleFontSize, Math.Clamp(value, 10, 320)); }
    /// <summary>
    /// Colours are stored as trimmed text with no format check. Blank input and a blank stored
    /// value both resolve to "#FFFFFF".
    /// </summary>
    public string WelcomeTitleColor { get => !string.IsNullOrWhiteSpace(_welcomeTitleColor) ? _welcomeTitleColor : "#FFFFFF"; set => SetProperty(ref _welcomeTitleColor, string.IsNullOrWhiteSpace(value) ? "#FFFFFF" : value.Trim()); }
    /// <summary>
    /// Blank input stores a fixed family name, and a blank stored value reads back as that same
    /// name. Any other text is trimmed and kept.
    /// </summary>
    public string WelcomeTitleFontFamily { get => !string.IsNullOrWhiteSpace(_welcomeTitleFontFamily) ? _welcomeTitleFontFamily : "Playfair Display"; set => SetProperty(ref _welcomeTitleFontFamily, string.IsNullOrWhiteSpace(value) ? "Playfair Display" : value.Trim()); }

    public int WelcomeSubtitleOffsetX { get => _welcomeSubtitleOffsetX; set => SetProperty(ref _welcomeSubtitleOffsetX, Math.Clamp(value, -1920, 1920)); }
    public int WelcomeSubtitleOffsetY { get => _welcomeSubtitleOffsetY; set => SetProperty(ref _welcomeSubtitleOffsetY, Math.Clamp(value, -1080, 1080)); }
    public int WelcomeSubtitleFontSize { get => _welcomeSubtitleFontSize > 0 ? _welcomeSubtitleFontSize : 26; set => SetProperty(ref _welcomeSubtitleFontSize, Math.Clamp(value, 10, 320)); }
    public string WelcomeSubtitleColor { get => !string.IsNullOrWhiteSpace(_welcomeSubtitleColor) ? _welcomeSubtitleColor : "#FFFFFF"; set => SetProperty(ref _welcomeSubtitleColor, string.IsNullOrWhiteSpace(value) ? "#FFFFFF" : value.Trim()); }
    /// <summary>
    /// Blank input is stored as "Medium", while a blank stored value reads back as "Normal". Other
    /// text is trimmed and kept as typed.
    /// </summary>
    public string WelcomeSubtitleFontWeight { get => !string.IsNullOrWhiteSpace(_welcomeSubtitleFontWeight) ? _welcomeSubtitleFontWeight : "Normal"; set => SetProperty(ref _welcomeSubtitleFontWeight, string.IsNullOrWhiteSpace(value) ? "Medium" : value.Trim()); }
    public string WelcomeSubtitleFontFamily { get => !string.IsNullOrWhiteSpace(_welcomeSubtitleFontFamily) ? _welcomeSubtitleFontFamily : "Montserrat"; set => SetProperty(ref _welcomeSubtitleFontFamily, string.IsNullOrWhiteSpace(value) ? "Montserrat" : value.Trim()); }

    public int WelcomeCtaOffsetX { get => _welcomeCtaOffsetX; set => SetProperty(ref _welcomeCtaOffsetX, Math.Clamp(value, -1920, 1920)); }
    public int WelcomeCtaOffsetY { get => _welcomeCtaOffsetY; set => SetProperty(ref _welcomeCtaOffsetY, Math.Clamp(value, -1080, 1080)); }
    public int WelcomeCtaFontSize { get => _welcomeCtaFontSize > 0 ? _welcomeCtaFontSize : 24; set => SetProperty(ref _welcomeCtaFontSize, Math.Clamp(value, 10, 320)); }
    public string WelcomeCtaColor { get => !string.IsNullOrWhiteSpace(_welcomeCtaColor) ? _welcomeCtaColor : "#FFFFFF"; set => SetProperty(ref _welcomeCtaColor, string.IsNullOrWhiteSpace(value) ? "#FFFFFF" : value.Trim()); }
    /// <summary>
    /// Blank input or a blank stored value gives "#7C3AED". Any other text, including the starting
    /// "Transparent", is returned as stored.
    /// </summary>
    public string WelcomeCtaBgColor { get => !string.IsNullOrWhiteSpace(_welcomeCtaBgColor) ? _welcomeCtaBgColor : "#7C3AED"; set => SetProperty(ref _welcomeCtaBgColor, string.IsNullOrWhiteSpace(value) ? "#7C3AED" : value.Trim()); }
    public string WelcomeCtaFontFamily { get => !string.IsNullOrWhiteSpace(_welcomeCtaFontFamily) ? _welcomeCtaFontFamily : "Montserrat"; set => SetProperty(ref _welcomeCtaFontFamily, string.IsNullOrWhiteSpace(value) ? "Montserrat" : value.Trim()); }
    /// <summary>
    /// Width is clamped to 120..700 and height to 36..160. Each getter returns its starting size if
    /// the stored value is not positive.
    /// </summary>
    public int WelcomeCtaWidth { get => _welcomeCtaWidth > 0 ? _welcomeCtaWidth : 300; set => SetProperty(ref _welcomeCtaWidth, Math.Clamp(value, 120, 700)); }
    public int WelcomeCtaHeight { get => _welcomeCtaHeight > 0 ? _welcomeCtaHeight : 64; set => SetProperty(ref _welcomeCtaHeight, Math.Clamp(value, 36, 160)); }
    public bool WelcomeShowModeButtons { get => _welcomeShowModeButtons; set => SetProperty(ref _welcomeShowModeButtons, value); }
    public bool WelcomeAnimatedOverlayEnabled { get => _welcomeAnimatedOverlayEnabled; set => SetProperty(ref _welcomeAnimatedOverlayEnabled, value); }
    public bool WelcomeShowLogo { get => _welcomeShowLogo; set => SetProperty(ref _welcomeShowLogo, value); }
    public bool WelcomeShowTitle { get => _welcomeShowTitle; set => SetProperty(ref _welcomeShowTitle, value); }
    public bool WelcomeShowSubtitle { get => _welcomeShowSubtitle; set => SetProperty(ref _welcomeShowSubtitle, value); }
    public bool WelcomeShowCta { get => _welcomeShowCta; set => SetProperty(ref _welcomeShowCta, value); }
    /// <summary>
    /// Logo width is clamped to 40..1000 and height to 30..800. Offsets stay within ±1000
    /// horizontally and ±600 vertically, and rotation within ±360 degrees.
    /// </summary>
    public int WelcomeLogoWidth { get => _welcomeLogoWidth; set => SetProperty(ref _welcomeLogoWidth, Math.Clamp(value, 40, 1000)); }
    public int WelcomeLogoHeight { get => _welcomeLogoHeight; set => SetProperty(ref _welcomeLogoHeight, Math.Clamp(value, 30, 800)); }
    public int WelcomeLogoOffsetX { get => _welcomeLogoOffsetX; set => SetProperty(ref _welcomeLogoOffsetX, Math.Clamp(value, -1000, 1000)); }
    public int WelcomeLogoOffsetY { get => _welcomeLogoOffsetY; set => SetProperty(ref _welcomeLogoOffsetY, Math.Clamp(value, -600, 600)); }
    public int WelcomeLogoRotation { get => _welcomeLogoRotation; set => SetProperty(ref _welcomeLogoRotation, Math.Clamp(value, -360, 360)); }
    /// <summary>
    /// Null becomes an empty string and anything else is trimmed. An empty path is kept as it is.
    /// </summary>
    public string WelcomeCustomLogoPath { get => _welcomeCustomLogoPath; set => SetProperty(ref _welcomeCustomLogoPath, value?.Trim() ?? ""); }
    /// <summary>
    /// Blank input or a blank stored value becomes "TopRight". The corner name is not checked
    /// against a fixed set.
    /// </summary>
    public string WelcomeLogoCorner { get => !string.IsNullOrWhiteSpace(_welcomeLogoCorner) ? _welcomeLogoCorner : "TopRight"; set => SetProperty(ref _welcomeLogoCorner, string.IsNullOrWhiteSpace(value) ? "TopRight" : value.Trim()); }
    /// <summary>
    /// The setter trims and turns null into an empty string. An emptied brand, bride, groom or date
    /// text therefore stays empty and never shows the getter's null fallback.
    /// </summary>
    public string WelcomeBrandText { get => _welcomeBrandText ?? "SNAPBOX STUDIO"; set => SetProperty(ref _welcomeBrandText, value?.Trim() ?? ""); }
    public string WelcomeBrideName { get => _welcomeBrideName ?? "Cô Dâu"; set => SetProperty(ref _welcomeBrideName, value?.Trim() ?? ""); }
    public string WelcomeGroomName { get => _welcomeGroomName ?? "Chú Rể"; set => SetProperty(ref _welcomeGroomName, value?.Trim() ?? ""); }
    public string WelcomeDateText { get => _welcomeDateText ?? "25.12.2026"; set => SetProperty(ref _welcomeDateText, value?.Trim() ?? ""); }

    /// <summary>
    /// These setters replace only null. Whitespace-only input is trimmed to an empty string and
    /// stored, after which the getter reports the fallback family.
    /// </summary>
    public string WelcomeBrideFontFamily { get => !string.IsNullOrWhiteSpace(_welcomeBrideFontFamily) ? _welcomeBrideFontFamily : "Noto Serif Display"; set => SetProperty(ref _welcomeBrideFontFamily, value?.Trim() ?? "Noto Serif Display"); }
    /// <summary>
    /// Clamped to 10..320. The getter answers 64 for a non-positive stored size, which differs from
    /// the starting 88.
    /// </summary>
    public int WelcomeBrideFontSize { get => _welcomeBrideFontSize > 0 ? _welcomeBrideFontSize : 64; set => SetProperty(ref _welcomeBrideFontSize, Math.Clamp(value, 10, 320)); }
    /// <summary>
    /// Null input is stored as "Bold", but blank stored text reads back as "Normal". The groom,
    /// title and call-to-action weights follow the same pattern.
    /// </summary>
    public string WelcomeBrideFontWeight { get => !string.IsNullOrWhiteSpace(_welcomeBrideFontWeight) ? _welcomeBrideFontWeight : "Normal"; set => SetProperty(ref _welcomeBrideFontWeight, value?.Trim() ?? "Bold"); }
    public string WelcomeBrideColor { get => !string.IsNullOrWhiteSpace(_welcomeBrideColor) ? _welcomeBrideColor : "#FFFFFF"; set => SetProperty(ref _welcomeBrideColor, value?.Trim() ?? "#FFFFFF"); }
    /// <summary>
    /// Bride, ampersand, groom and date offsets are stored without any clamp, unlike the title,
    /// subtitle, call-to-action and logo offsets.
    /// </summary>
    public int WelcomeBrideOffsetX { get => _welcomeBrideOffsetX; set => SetProperty(ref _welcomeBrideOffsetX, value); }
    public int WelcomeBrideOffsetY { get => _welcomeBrideOffsetY; set => SetProperty(ref _welcomeBrideOffsetY, value); }
    public bool WelcomeShowBride { get => _welcomeShowBride; set => SetProperty(ref _welcomeShowBride, value); }

    /// <summary>
    /// Stored without trimming, so spaces around the ampersand survive. Null becomes "&amp;".
    /// </summary>
    public string WelcomeAmpText { get => _welcomeAmpText ?? "&"; set => SetProperty(ref _welcomeAmpText, value ?? "&"); }
    public string WelcomeAmpFontFamily { get => !string.IsNullOrWhiteSpace(_welcomeAmpFontFamily) ? _welcomeAmpFontFamily : "Noto Serif Display"; set => SetProperty(ref _welcomeAmpFontFamily, value?.Trim() ?? "Noto Serif Display"); }
    /// <summary>
    /// Clamped to 10..320. A non-positive stored size reads back as 38.
    /// </summary>
    public int WelcomeAmpFontSize { get => _welcomeAmpFontSize > 0 ? _welcomeAmpFontSize : 38; set => SetProperty(ref _welcomeAmpFontSize, Math.Clamp(value, 10, 320)); }
    public string WelcomeAmpFontWeight { get => !string.IsNullOrWhiteSpace(_welcomeAmpFontWeight) ? _welcomeAmpFontWeight : "Normal"; set => SetProperty(ref _welcomeAmpFontWeight, value?.Trim() ?? "Normal"); }
    public string WelcomeAmpColor { get => !string.IsNullOrWhiteSpace(_welcomeAmpColor) ? _welcomeAmpColor : "#FFFFFF"; set => SetProperty(ref _welcomeAmpColor, value?.Trim() ?? "#FFFFFF"); }
    public int WelcomeAmpOffsetX { get => _welcomeAmpOffsetX; set => SetProperty(ref _welcomeAmpOffsetX, value); }
    public int WelcomeAmpOffsetY { get => _welcomeAmpOffsetY; set => SetProperty(ref _welcomeAmpOffsetY, value); }
    public bool WelcomeShowAmp { get => _welcomeShowAmp; set => SetProperty(ref _welcomeShowAmp, value); }

    public string WelcomeGroomFontFamily { get => !string.IsNullOrWhiteSpace(_welcomeGroomFontFamily) ? _welcomeGroomFontFamily : "Noto Serif Display"; set => SetProperty(ref _welcomeGroomFontFamily, value?.Trim() ?? "Noto Serif Display"); }
    /// <summary>
    /// Clamped to 10..320, with 64 returned for a non-positive stored size.
    /// </summary>
    public int WelcomeGroomFontSize { get => _welcomeGroomFontSize > 0 ? _welcomeGroomFontSize : 64; set => SetProperty(ref _welcomeGroomFontSize, Math.Clamp(value, 10, 320)); }
    public string WelcomeGroomFontWeight { get => !string.IsNullOrWhiteSpace(_welcomeGroomFontWeight) ? _welcomeGroomFontWeight : "Normal"; set => SetProperty(ref _welcomeGroomFontWeight, value?.Trim() ?? "Bold"); }
    public string WelcomeGroomColor { get => !string.IsNullOrWhiteSpace(_welcomeGroomColor) ? _welcomeGroomColor : "#FFFFFF"; set => SetProperty(ref _welcomeGroomColor, value?.Trim() ?? "#FFFFFF"); }
    public int WelcomeGroomOffsetX { get => _welcomeGroomOffsetX; set => SetProperty(ref _welcomeGroomOffsetX, value); }
    public int WelcomeGroomOffsetY { get => _welcomeGroomOffsetY; set => SetProperty(ref _welcomeGroomOffsetY, value); }
    public bool WelcomeShowGroom { get => _welcomeShowGroom; set => SetProperty(ref _welcomeShowGroom, value); }

    // Date Line
    public string WelcomeDateFontFamily { get => !string.IsNullOrWhiteSpace(_welcomeDateFontFamily) ? _welcomeDateFontFamily : "Poppins"; set => SetProperty(ref _welcomeDateFontFamily, value?.Trim() ?? "Poppins"); }
    /// <summary>
    /// Clamped to 10..320. A non-positive stored size reads back as 22.
    /// </summary>
    public int WelcomeDateFontSize { get => _welcomeDateFontSize > 0 ? _welcomeDateFontSize : 22; set => SetProperty(ref _welcomeDateFontSize, Math.Clamp(value, 10, 320)); }
    public string WelcomeDateFontWeight { get => !string.IsNullOrWhiteSpace(_welcomeDateFontWeight) ? _welcomeDateFontWeight : "Normal"; set => SetProperty(ref _welcomeDateFontWeight, value?.Trim() ?? "Normal"); }
    public string WelcomeDateColor { get => !string.IsNullOrWhiteSpace(_welcomeDateColor) ? _welcomeDateColor : "#FFFFFF"; set => SetProperty(ref _welcomeDateColor, value?.Trim() ?? "#FFFFFF"); }
    public int WelcomeDateOffsetX { get => _welcomeDateOffsetX; set => SetProperty(ref _welcomeDateOffsetX, value); }
    public int WelcomeDateOffsetY { get => _welcomeDateOffsetY; set => SetProperty(ref _welcomeDateOffsetY, value); }
    public bool WelcomeShowDate { get => _welcomeShowDate; set => SetProperty(ref _welcomeShowDate, value); }

    // Font Weights for Text Fields
    public string WelcomeTitleFontWeight { get => !string.IsNullOrWhiteSpace(_welcomeTitleFontWeight) ? _welcomeTitleFontWeight : "Normal"; set => SetProperty(ref _welcomeTitleFontWeight, value?.Trim() ?? "Bold"); }
    public string WelcomeCtaFontWeight { get => !string.IsNullOrWhiteSpace(_welcomeCtaFontWeight) ? _welcomeCtaFontWeight : "Normal"; set => SetProperty(ref _welcomeCtaFontWeight, value?.Trim() ?? "Bold"); }

    /// <summary>
    /// Italic and underline switches are plain flags with no linked labels or checks.
    /// </summary>
    public bool WelcomeTitleFontItalic { get => _welcomeTitleFontItalic; set => SetProperty(ref _welcomeTitleFontItalic, value); }
    public bool WelcomeSubtitleFontItalic { get => _welcomeSubtitleFontItalic; set => SetProperty(ref _welcomeSubtitleFontItalic, value); }
    public bool WelcomeBrideFontItalic { get => _welcomeBrideFontItalic; set => SetProperty(ref _welcomeBrideFontItalic, value); }
    public bool WelcomeAmpFontItalic { get => _welcomeAmpFontItalic; set => SetProperty(ref _welcomeAmpFontItalic, value); }
    public bool WelcomeGroomFontItalic { get => _welcomeGroomFontItalic; set => SetProperty(ref _welcomeGroomFontItalic, value); }
    public bool WelcomeDateFontItalic { get => _welcomeDateFontItalic; set => SetProperty(ref _welcomeDateFontItalic, value); }
    public bool WelcomeCtaFontItalic { get => _welcomeCtaFontItalic; set => SetProperty(ref _welcomeCtaFontItalic, value); }

    public bool WelcomeTitleFontUnderline { get => _welcomeTitleFontUnderline; set => SetProperty(ref _welcomeTitleFontUnderline, value); }
    public bool WelcomeSubtitleFontUnderline { get => _welcomeSubtitleFontUnderline; set => SetProperty(ref _welcomeSubtitleFontUnderline, value); }
    public bool WelcomeBrideFontUnderline { get => _welcomeBrideFontUnderline; set => SetProperty(ref _welcomeBrideFontUnderline, value); }
    public bool WelcomeAmpFontUnderline { get => _welcomeAmpFontUnderline; set => SetProperty(ref _welcomeAmpFontUnderline, value); }
    public bool WelcomeGroomFontUnderline { get => _welcomeGroomFontUnderline; set => SetProperty(ref _welcomeGroomFontUnderline, value); }
    public bool WelcomeDateFontUnderline { get => _welcomeDateFontUnderline; set => SetProperty(ref _welcomeDateFontUnderline, value); }
    public bool WelcomeCtaFontUnderline { get => _welcomeCtaFontUnderline; set => SetProperty(ref _welcomeCtaFontUnderline, value); }

    /// <summary>
    /// Dim opacity is clamped to 0..100 and blur to 0.0..50.0. A slider value of 65.5 blur is
    /// stored as 50.0.
    /// </summary>
    public int WelcomeDimOpacity { get => _welcomeDimOpacity; set => SetProperty(ref _welcomeDimOpacity, Math.Clamp(value, 0, 100)); }
    public double WelcomeBackgroundBlur { get => _welcomeBackgroundBlur; set => SetProperty(ref _welcomeBackgroundBlur, Math.Clamp(value, 0.0, 50.0)); }
    /// <summary>
    /// Blank input or blank stored text becomes "UniformToFill". Other text is trimmed and passed
    /// on without checking it against WPF's Stretch names.
    /// </summary>
    public string WelcomeMediaStretch { get => !string.IsNullOrWhiteSpace(_welcomeMediaStretch) ? _welcomeMediaStretch : "UniformToFill"; set => SetProperty(ref _welcomeMediaStretch, string.IsNullOrWhiteSpace(value) ? "UniformToFill" : value.Trim()); }

    /// <summary>
    /// Size is clamped to 30..200, opacity to 0..100, offsets to ±1920 by ±1080 and rotation to
    /// ±360.
    /// </summary>
    public int AdminLockSize { get => _adminLockSize; set => SetProperty(ref _adminLockSize, Math.Clamp(value, 30, 200)); }
    public int AdminLockOpacity { get => _adminLockOpacity; set => SetProperty(ref _adminLockOpacity, Math.Clamp(value, 0, 100)); }
    public int AdminLockOffsetX { get => _adminLockOffsetX; set => SetProperty(ref _adminLockOffsetX, Math.Clamp(value, -1920, 1920)); }
    public int AdminLockOffsetY { get => _adminLockOffsetY; set => SetProperty(ref _adminLockOffsetY, Math.Clamp(value, -1080, 1080)); }
    public int AdminLockRotation { get => _adminLockRotation; set => SetProperty(ref _adminLockRotation, Math.Clamp(value, -360, 360)); }
    public string AdminLockCorner { get => !string.IsNullOrWhiteSpace(_adminLockCorner) ? _adminLockCorner : "TopRight"; set => SetProperty(ref _adminLockCorner, string.IsNullOrWhiteSpace(value) ? "TopRight" : value.Trim()); }

    public bool WelcomeShowRecentAlbum { get => _welcomeShowRecentAlbum; set => SetProperty(ref _welcomeShowRecentAlbum, value); }
    /// <summary>
    /// Blank input or blank stored text becomes "TopLeft".
    /// </summary>
    public string WelcomeRecentAlbumCorner { get => !string.IsNullOrWhiteSpace(_welcomeRecentAlbumCorner) ? _welcomeRecentAlbumCorner : "TopLeft"; set => SetProperty(ref _welcomeRecentAlbumCorner, string.IsNullOrWhiteSpace(value) ? "TopLeft" : value.Trim()); }
    /// <summary>
    /// Width and height are clamped to 60..400. Non-positive stored values read back as 140 and
    /// 165.
    /// </summary>
    public int WelcomeRecentAlbumWidth { get => _welcomeRecentAlbumWidth > 0 ? _welcomeRecentAlbumWidth : 140; set => SetProperty(ref _welcomeRecentAlbumWidth, Math.Clamp(value, 60, 400)); }
    public int WelcomeRecentAlbumHeight { get => _welcomeRecentAlbumHeight > 0 ? _welcomeRecentAlbumHeight : 165; set => SetProperty(ref _welcomeRecentAlbumHeight, Math.Clamp(value, 60, 400)); }
    public int WelcomeRecentAlbumOffsetX { get => _welcomeRecentAlbumOffsetX; set => SetProperty(ref _welcomeRecentAlbumOffsetX, Math.Clamp(value, -1920, 1920)); }
    public int WelcomeRecentAlbumOffsetY { get => _welcomeRecentAlbumOffsetY; set => SetProperty(ref _welcomeRecentAlbumOffsetY, Math.Clamp(value, -1080, 1080)); }
    public int WelcomeRecentAlbumRotation { get => _welcomeRecentAlbumRotation; set => SetProperty(ref _welcomeRecentAlbumRotation, Math.Clamp(value, -360, 360)); }

    /// <summary>
    /// Camera values are kept as display strings, each with its own replacement for blank input.
    /// None of them is parsed or checked here.
    /// </summary>
    public string CameraIso { get => !string.IsNullOrWhiteSpace(_cameraIso) ? _cameraIso : "100"; set => SetProperty(ref _cameraIso, string.IsNullOrWhiteSpace(value) ? "100" : value.Trim()); }
    public string CameraShutterSpeed { get => !string.IsNullOrWhiteSpace(_cameraShutterSpeed) ? _cameraShutterSpeed : "1/160s"; set => SetProperty(ref _cameraShutterSpeed, string.IsNullOrWhiteSpace(value) ? "1/160s" : value.Trim()); }
    public string CameraAperture { get => !string.IsNullOrWhiteSpace(_cameraAperture) ? _cameraAperture : "f/8.0"; set => SetProperty(ref _cameraAperture, string.IsNullOrWhiteSpace(value) ? "f/8.0" : value.Trim()); }
    public string CameraWhiteBalance { get => !string.IsNullOrWhiteSpace(_cameraWhiteBalance) ? _cameraWhiteBalance : "Flash (5500K)"; set => SetProperty(ref _cameraWhiteBalance, string.IsNullOrWhiteSpace(value) ? "Flash (5500K)" : value.Trim()); }
    public string CameraFocusMode { get => !string.IsNullOrWhiteSpace(_cameraFocusMode) ? _cameraFocusMode : "MF (Lấy nét tay)"; set => SetProperty(ref _cameraFocusMode, string.IsNullOrWhiteSpace(value) ? "MF (Lấy nét tay)" : value.Trim()); }
    public string CameraExposureComp { get => !string.IsNullOrWhiteSpace(_cameraExposureComp) ? _cameraExposureComp : "0.0"; set => SetProperty(ref _cameraExposureComp, string.IsNullOrWhiteSpace(value) ? "0.0" : value.Trim()); }
    public string BeautySamplePhotoPath { get => _beautySamplePhotoPath; set => SetProperty(ref _beautySamplePhotoPath, value?.Trim() ?? ""); }
    public bool VirtualAttendantEnabled { get => _virtualAttendantEnabled; set => SetProperty(ref _virtualAttendantEnabled, value); }
    public bool VoicePromptEnabled { get => _voicePromptEnabled; set => SetProperty(ref _voicePromptEnabled, value); }
    /// <summary>
    /// Clamped to 2..30, so 1 becomes 2 and 45 becomes 30.
    /// </summary>
    public int WelcomeSlideSeconds { get => _welcomeSlideSeconds; set => SetProperty(ref _welcomeSlideSeconds, Math.Clamp(value, 2, 30)); }
    public bool PhotoModeEnabled { get => _photoModeEnabled; set => SetProperty(ref _photoModeEnabled, value); }
    public bool GifModeEnabled { get => _gifModeEnabled; set => SetProperty(ref _gifModeEnabled, value); }
    public bool BoomerangModeEnabled { get => _boomerangModeEnabled; set => SetProperty(ref _boomerangModeEnabled, value); }
    public bool VideoModeEnabled { get => _videoModeEnabled; set => SetProperty(ref _videoModeEnabled, value); }
    public bool Mode360Enabled { get => _mode360Enabled; set => SetProperty(ref _mode360Enabled, value); }
    /// <summary>
    /// Switching the filter on or off sets auto-apply to the same value.
    /// </summary>
    public bool BeautyFilterEnabled 
    { 
        get => _beautyFilterEnabled; 
        set
        {
            if (SetProperty(ref _beautyFilterEnabled, value) && _beautyAutoApply != value)
            {
                // Writing the field directly, instead of the BeautyAutoApply property, keeps that
                // setter's own rule from running again.
                _beautyAutoApply = value;
                OnPropertyChanged(nameof(BeautyAutoApply));
            }
        }
    }
    public bool BeautySmoothEnabled { get => _beautySmoothEnabled; set => SetProperty(ref _beautySmoothEnabled, value); }
    public int BeautySmoothIntensity { get => _beautySmoothIntensity; set => SetProperty(ref _beautySmoothIntensity, Math.Clamp(value, 0, 100)); }
    public bool BeautyBrightenEnabled { get => _beautyBrightenEnabled; set => SetProperty(ref _beautyBrightenEnabled, value); }
    public int BeautyBrightenIntensity { get => _beautyBrightenIntensity; set => SetProperty(ref _beautyBrightenIntensity, Math.Clamp(value, 0, 100)); }
    public bool BeautyBlemishEnabled { get => _beautyBlemishEnabled; set => SetProperty(ref _beautyBlemishEnabled, value); }
    public int BeautyBlemishIntensity { get => _beautyBlemishIntensity; set => SetProperty(ref _beautyBlemishIntensity, Math.Clamp(value, 0, 100)); }
    public bool BeautyContourEnabled { get => _beautyContourEnabled; set => SetProperty(ref _beautyContourEnabled, value); }
    public int BeautyContourIntensity { get => _beautyContourIntensity; set => SetProperty(ref _beautyContourIntensity, Math.Clamp(value, 0, 100)); }
    public bool BeautySmileEyesEnabled { get => _beautySmileEyesEnabled; set => SetProperty(ref _beautySmileEyesEnabled, value); }
    public int BeautySmileEyesIntensity { get => _beautySmileEyesIntensity; set => SetProperty(ref _beautySmileEyesIntensity, Math.Clamp(value, 0, 100)); }
    /// <summary>
    /// Turning auto-apply on also turns the filter on, but turning it off leaves the filter alone.
    /// Together with the setter above, switching the filter off always clears auto-apply, while
    /// clearing auto-apply never disables the filter.
    /// </summary>
    public bool BeautyAutoApply
    {
        get => _beautyAutoApply;
        set
        {
            if (SetProperty(ref _beautyAutoApply, value) && value && !_beautyFilterEnabled)
            {
                _beautyFilterEnabled = true;
                OnPropertyChanged(nameof(BeautyFilterEnabled));
            }
        }
    }
    /// <summary>
    /// The link runs one way: this setter copies its value into ColorEffectEnabled, but
    /// ColorEffectEnabled's own setter does not touch AllowGuestFilters.
    /// </summary>
    public bool AllowGuestFilters
    {
        get => _allowGuestFilters;
        set
        {
            if (SetProperty(ref _allowGuestFilters, value) && _colorEffectEnabled != value)
            {
                _colorEffectEnabled = value;
                OnPropertyChanged(nameof(ColorEffectEnabled));
            }
        }
    }
    /// <summary>
    /// FilterOnlyPhotos is the inverse of this flag, so it is re-announced on every change.
    /// </summary>
    public bool ApplyFilterToFrame { get => _applyFilterToFrame; set { if (SetProperty(ref _applyFilterToFrame, value)) OnPropertyChanged(nameof(FilterOnlyPhotos)); } }
    /// <summary>
    /// Backs the second button of a two-option choice. Setting it writes the inverse through
    /// ApplyFilterToFrame, which raises both notifications.
    /// </summary>
    public bool FilterOnlyPhotos { get => !_applyFilterToFrame; set => ApplyFilterToFrame = !value; }
    public bool BackgroundRemovalEnabled { get => _backgroundRemovalEnabled; set => SetProperty(ref _backgroundRemovalEnabled, value); }
    public bool SurveyEnabled { get => _surveyEnabled; set => SetProperty(ref _surveyEnabled, value); }
    /// <summary>
    /// Watermark and event-logo form a two-way pair. Each setter writes the other's field directly
    /// and announces it, so the pair always ends up equal.
    /// </summary>
    public bool WatermarkEnabled
    {
        get => _watermarkEnabled;
        set
        {
            if (SetProperty(ref _watermarkEnabled, value) && _eventLogoEnabled != value)
            {
                _eventLogoEnabled = value;
                OnPropertyChanged(nameof(EventLogoEnabled));
            }
        }
    }
    public double LayoutPreviewOffsetX { get => _layoutPreviewOffsetX; set => SetProperty(ref _layoutPreviewOffsetX, value); }
    public double LayoutPreviewOffsetY { get => _layoutPreviewOffsetY; set => SetProperty(ref _layoutPreviewOffsetY, value); }
    
    public bool SharingShowSms { get => _sharingShowSms; set => SetProperty(ref _sharingShowSms, value); }
    public bool HideBrandInfo { get => _hideBrandInfo; set => SetProperty(ref _hideBrandInfo, value); }
    public bool AutoPrintAfterCapture { get => _autoPrintAfterCapture; set => SetProperty(ref _autoPrintAfterCapture, value); }

    /// <summary>
    /// Stored exactly as given, with no trim or null check, and all four radio flags are
    /// re-announced. The Exact, Extra and Manual flags compare without regard to case, while
    /// IsCaptureModeSelf compares exactly.
    /// </summary>
    public string CaptureModeKind { get => _captureModeKind; set { if (SetProperty(ref _captureModeKind, value)) { OnPropertyChanged(nameof(IsCaptureModeExact)); OnPropertyChanged(nameof(IsCaptureModeExtra)); OnPropertyChanged(nameof(IsCaptureModeManual)); OnPropertyChanged(nameof(IsCaptureModeSelf)); } } }
    /// <summary>
    /// Both minute settings go through ValidMinutes, so only the listed step values are kept.
    /// </summary>
    public int PhotoSelectionMinutes { get => _selectionMinutes; set => SetProperty(ref _selectionMinutes, ValidMinutes(value)); }
    public int SelfSessionMinutes { get => _selfMinutes; set => SetProperty(ref _selfMinutes, ValidMinutes(value)); }
    /// <summary>
    /// Clamped to 1..5. ExtraShotsCount below has only a lower bound of 1.
    /// </summary>
    public int SelfExtraShotsCount { get => _selfExtra; set => SetProperty(ref _selfExtra, Math.Clamp(value, 1, 5)); }

    /// <summary>
    /// Only 5, 10, 15 or 20 pass through. Any other value, such as 12 or -5, becomes 0.
    /// </summary>
    private static int ValidMinutes(int value) => value is 5 or 10 or 15 or 20 ? value : 0;

    /// <summary>
    /// Radio-button helper: setting true switches the mode, and setting false does nothing. When
    /// the button group unchecks this option, the mode chosen by another button is left intact.
    /// </summary>
    [JsonIgnore]
    public bool IsCaptureModeSelf { get => CaptureModeKind == "Self"; set { if (value) CaptureModeKind = "Self"; } }

    /// <summary>
    /// Floored at 1 with no upper bound, so 0 or a negative number becomes 1.
    /// </summary>
    public int ExtraShotsCount { get => _extraShotsCount; set => SetProperty(ref _extraShotsCount, Math.Max(1, value)); }

    [JsonIgnore]
    public bool IsCaptureModeExact { get => string.Equals(_captureModeKind, "Exact", StringComparison.OrdinalIgnoreCase); set { if (value) CaptureModeKind = "Exact"; } }

    [JsonIgnore]
    public bool IsCaptureModeExtra { get => string.Equals(_captureModeKind, "Extra", StringComparison.OrdinalIgnoreCase); set { if (value) CaptureModeKind = "Extra"; } }

    [JsonIgnore]
    public bool IsCaptureModeManual { get => string.Equals(_captureModeKind, "Manual", StringComparison.OrdinalIgnoreCase); set { if (value) CaptureModeKind = "Manual"; } }

    public SharingScreenLayout SharingLayout
    {
        get => _sharingLayout;
        // Null is replaced with an empty SharingScreenLayout, so bindings never receive null.
        set => SetProperty(ref _sharingLayout, value ?? new SharingScreenLayout());
    }
    /// <summary>
    /// Digital props and stickers form a two-way pair. Each setter copies its value into the
    /// other's field and announces it.
    /// </summary>
    public bool DigitalPropsEnabled { get => _digitalPropsEnabled; set { if (SetProperty(ref _digitalPropsEnabled, value) && _stickersEnabled != value) { _stickersEnabled = value; OnPropertyChanged(nameof(StickersEnabled)); } } }
    public bool LiveViewPreviewEnabled { get => _liveViewPreviewEnabled; set => SetProperty(ref _liveViewPreviewEnabled, value); }
    /// <summary>
    /// Blank input becomes "FirstPhotoOnly", and other text is stored untrimmed. Both radio flags
    /// are re-announced.
    /// </summary>
    public string LiveViewPreviewMode { get => !string.IsNullOrWhiteSpace(_liveViewPreviewMode) ? _liveViewPreviewMode : "FirstPhotoOnly"; set { if (SetProperty(ref _liveViewPreviewMode, string.IsNullOrWhiteSpace(value) ? "FirstPhotoOnly" : value)) { OnPropertyChanged(nameof(IsLiveViewPreviewFirstOnly)); OnPropertyChanged(nameof(IsLiveViewPreviewAllPhotos)); } } }
    /// <summary>
    /// True for any mode other than "AllPhotos", so an unknown stored value reads as
    /// first-photo-only.
    /// </summary>
    public bool IsLiveViewPreviewFirstOnly { get => !string.Equals(LiveViewPreviewMode, "AllPhotos", StringComparison.OrdinalIgnoreCase); set { if (value) LiveViewPreviewMode = "FirstPhotoOnly"; } }
    public bool IsLiveViewPreviewAllPhotos { get => string.Equals(LiveViewPreviewMode, "AllPhotos", StringComparison.OrdinalIgnoreCase); set { if (value) LiveViewPreviewMode = "AllPhotos"; } }
    
    /// <summary>
    /// Also copies the value into _autoRecordLiveView and announces AutoRecordLiveView. That
    /// property's getter returns this same flag, so the two names are one setting.
    /// </summary>
    public bool LiveViewRecordingEnabled { get => _liveViewRecordingEnabled; set { if (SetProperty(ref _liveViewRecordingEnabled, value)) { _autoRecordLiveView = value; OnPropertyChanged(nameof(AutoRecordLiveView)); } } }
    /// <summary>
    /// Blank input becomes "Auto". If the stored text is neither "Auto" nor "Manual", both radio
    /// flags read false.
    /// </summary>
    public string LiveViewRecordMode { get => !string.IsNullOrWhiteSpace(_liveViewRecordMode) ? _liveViewRecordMode : "Auto"; set { if (SetProperty(ref _liveViewRecordMode, string.IsNullOrWhiteSpace(value) ? "Auto" : value)) { OnPropertyChanged(nameof(IsLiveViewRecordAuto)); OnPropertyChanged(nameof(IsLiveViewRecordManual)); } } }
    public bool IsLiveViewRecordAuto { get => string.Equals(LiveViewRecordMode, "Auto", StringComparison.OrdinalIgnoreCase); set { if (value) LiveViewRecordMode = "Auto"; } }
    public bool IsLiveViewRecordManual { get => string.Equals(LiveViewRecordMode, "Manual", StringComparison.OrdinalIgnoreCase); set { if (value) LiveViewRecordMode = "Manual"; } }
    public int BoothCloseButtonOffsetX
    {
        // When both stored offsets are zero, the pair reads back as 892, -472, so an exact-centre
        // placement shows at the default corner. One zero alone is kept: X=0 with Y=10 reads back
        // as 0, 10.
        get => (_boothCloseButtonOffsetX == 0 && _boothCloseButtonOffsetY == 0) ? 892 : _boothCloseButtonOffsetX;
        // Clamped to ±960 horizontally and ±540 vertically, half the ranges used for
        // welcome-screen items.
        set => SetProperty(ref _boothCloseButtonOffsetX, Math.Clamp(value, -960, 960));
    }
    public int BoothCloseButtonOffsetY
    {
        get => (_boothCloseButtonOffsetX == 0 && _boothCloseButtonOffsetY == 0) ? -472 : _boothCloseButtonOffsetY;
        set => SetProperty(ref _boothCloseButtonOffsetY, Math.Clamp(value, -540, 540));
    }
    public int LiveViewRecOffsetX
    {
        // Same zero-pair rule as the close button, here giving 892, -412.
        get => (_liveViewRecOffsetX == 0 && _liveViewRecOffsetY == 0) ? 892 : _liveViewRecOffsetX;
        set => SetProperty(ref _liveViewRecOffsetX, Math.Clamp(value, -960, 960));
    }
    public int LiveViewRecOffsetY
    {
        get => (_liveViewRecOffsetX == 0 && _liveViewRecOffsetY == 0) ? -412 : _liveViewRecOffsetY;
        set => SetProperty(ref _liveViewRecOffsetY, Math.Clamp(value, -540, 540));
    }
    /// <summary>
    /// Indicator size is clamped to 10..60 and close-button size to 24..120. Non-positive stored
    /// values read back as 20 and 56.
    /// </summary>
    public int LiveViewRecSize { get => _liveViewRecSize > 0 ? _liveViewRecSize : 20; set => SetProperty(ref _liveViewRecSize, Math.Clamp(value, 10, 60)); }
    public int BoothCloseButtonSize { get => _boothCloseButtonSize > 0 ? _boothCloseButtonSize : 56; set => SetProperty(ref _boothCloseButtonSize, Math.Clamp(value, 24, 120)); }
    /// <summary>
    /// Null, blank, or any stored path containing "Documents\video\landalor" reads back as the
    /// "video live view" folder under AppContext.BaseDirectory. The setter stores any value
    /// unchanged, including null.
    /// </summary>
    public string LiveViewRecordDirectory { get => (string.IsNullOrWhiteSpace(_liveViewRecordDirectory) || _liveViewRecordDirectory.Contains("Documents\\video\\landalor")) ? System.IO.Path.Combine(AppContext.BaseDirectory, "video live view") : _liveViewRecordDirectory; set => SetProperty(ref _liveViewRecordDirectory, value); }
    /// <summary>
    /// Blank input becomes "1080p". The three quality flags compare ignoring case, so a value
    /// outside "1080p", "720p" and "native" leaves all three false.
    /// </summary>
    public string LiveViewRecordQuality { get => !string.IsNullOrWhiteSpace(_liveViewRecordQuality) ? _liveViewRecordQuality : "1080p"; set { if (SetProperty(ref _liveViewRecordQuality, string.IsNullOrWhiteSpace(value) ? "1080p" : value)) { OnPropertyChanged(nameof(IsLiveViewRecord1080p)); OnPropertyChanged(nameof(IsLiveViewRecordNative)); OnPropertyChanged(nameof(IsLiveViewRecord720p)); } } }
    public bool IsLiveViewRecord1080p { get => string.Equals(LiveViewRecordQuality, "1080p", StringComparison.OrdinalIgnoreCase); set { if (value) LiveViewRecordQuality = "1080p"; } }
    public bool IsLiveViewRecord720p { get => string.Equals(LiveViewRecordQuality, "720p", StringComparison.OrdinalIgnoreCase); set { if (value) LiveViewRecordQuality = "720p"; } }
    public bool IsLiveViewRecordNative { get => string.Equals(LiveViewRecordQuality, "native", StringComparison.OrdinalIgnoreCase); set { if (value) LiveViewRecordQuality = "native"; } }
    public bool LiveViewRecordMirror { get => _liveViewRecordMirror; set => SetProperty(ref _liveViewRecordMirror, value); }
    public bool ShowLiveView { get => _showLiveView; set => SetProperty(ref _showLiveView, value); }
    public bool LiveViewMaskEnabled { get => _liveViewMaskEnabled; set => SetProperty(ref _liveViewMaskEnabled, value); }
    public bool AutoMirrorCapturedPhoto { get => _autoMirrorCapturedPhoto; set => SetProperty(ref _autoMirrorCapturedPhoto, value); }
    public bool ShowCapturedPhotoFlipButton { get => _showCapturedPhotoFlipButton; set => SetProperty(ref _showCapturedPhotoFlipButton, value); }
    public bool MirrorLiveView { get => _mirrorLiveView; set => SetProperty(ref _mirrorLiveView, value); }
    
    public bool ShowCancelButton { get => _showCancelButton; set => SetProperty(ref _showCancelButton, value); }
    public bool ShowLayoutPreview { get => _showLayoutPreview; set => SetProperty(ref _showLayoutPreview, value); }
    /// <summary>
    /// The setter trims and replaces only null. The getter has no fallback, so empty text is
    /// returned as stored. SharingButtonPosition follows the same pattern.
    /// </summary>
    public string LayoutPreviewPosition { get => _layoutPreviewPosition; set => SetProperty(ref _layoutPreviewPosition, value?.Trim() ?? "Bên trái"); }
    /// <summary>
    /// Blank input or blank stored text falls back to the starting description. Other text is
    /// trimmed.
    /// </summary>
    public string LayoutPreviewMode { get => !string.IsNullOrWhiteSpace(_layoutPreviewMode) ? _layoutPreviewMode : "Ô thumbnail từng ảnh"; set => SetProperty(ref _layoutPreviewMode, string.IsNullOrWhiteSpace(value) ? "Ô thumbnail từng ảnh" : value.Trim()); }
    public string LayoutPreviewSize { get => !string.IsNullOrWhiteSpace(_layoutPreviewSize) ? _layoutPreviewSize : "Vừa (180px)"; set => SetProperty(ref _layoutPreviewSize, string.IsNullOrWhiteSpace(value) ? "Vừa (180px)" : value.Trim()); }
    
    public bool SharingShowEmail { get => _sharingShowEmail; set => SetProperty(ref _sharingShowEmail, value); }
    public bool SharingShowViewPhotos { get => _sharingShowViewPhotos; set => SetProperty(ref _sharingShowViewPhotos, value); }
    public bool SharingShowRetake { get => _sharingShowRetake; set => SetProperty(ref _sharingShowRetake, value); }
    public bool SharingShowQr { get => _sharingShowQr; set => SetProperty(ref _sharingShowQr, value); }
    public bool SharingShowPrint { get => _sharingShowPrint; set => SetProperty(ref _sharingShowPrint, value); }
    public bool SharingShowDone { get => _sharingShowDone; set => SetProperty(ref _sharingShowDone, value); }
    public bool SharingShowFlip { get => _sharingShowFlip; set => SetProperty(ref _sharingShowFlip, value); }
    public bool PrintOnlyQrCode { get => _printOnlyQrCode; set => SetProperty(ref _printOnlyQrCode, value); }
    public string SharingButtonPosition { get => _sharingButtonPosition; set => SetProperty(ref _sharingButtonPosition, value?.Trim() ?? "Bên phải"); }
    
    public bool ConfirmBeforePrint { get => _confirmBeforePrint; set => SetProperty(ref _confirmBeforePrint, value); }
    public bool ProtectFrameColorsOnPrint { get => _protectFrameColorsOnPrint; set => SetProperty(ref _protectFrameColorsOnPrint, value); }
    
    /// <summary>
    /// Both countdown delays and PhotoReviewSeconds have a floor of 1 second and no ceiling, so 0
    /// becomes 1.
    /// </summary>
    public int FirstShotDelaySeconds { get => _firstShotDelaySeconds; set => SetProperty(ref _firstShotDelaySeconds, Math.Max(1, value)); }
    public int NextShotDelaySeconds { get => _nextShotDelaySeconds; set => SetProperty(ref _nextShotDelaySeconds, Math.Max(1, value)); }
    public string CountdownNumberStyle { get => !string.IsNullOrWhiteSpace(_countdownNumberStyle) ? _countdownNumberStyle : "TransparentWhiteOutline"; set => SetProperty(ref _countdownNumberStyle, string.IsNullOrWhiteSpace(value) ? "TransparentWhiteOutline" : value.Trim()); }
    public int PhotoReviewSeconds { get => _photoReviewSeconds; set => SetProperty(ref _photoReviewSeconds, Math.Max(1, value)); }
    
    /// <summary>
    /// Null becomes an empty string. The path is not trimmed or checked for existence.
    /// </summary>
    public string TemplateSelectionBackgroundPath { get => _templateSelectionBackgroundPath; set => SetProperty(ref _templateSelectionBackgroundPath, value ?? string.Empty); }
    public double TemplateSelectionBackgroundBlur { get => _templateSelectionBackgroundBlur; set => SetProperty(ref _templateSelectionBackgroundBlur, Math.Clamp(value, 0.0, 50.0)); }
    /// <summary>
    /// Clamped to 10..100, so a background can never be made fully transparent. The ratio property
    /// is re-announced with it.
    /// </summary>
    public double TemplateSelectionBackgroundOpacity { get => _templateSelectionBackgroundOpacity; set { if (SetProperty(ref _templateSelectionBackgroundOpacity, Math.Clamp(value, 10.0, 100.0))) OnPropertyChanged(nameof(TemplateSelectionBackgroundOpacityRatio)); } }
    
    [JsonIgnore]
    public double TemplateSelectionBackgroundOpacityRatio => Math.Clamp(_templateSelectionBackgroundOpacity / 100.0, 0.1, 1.0);

    public string SharingBackgroundPath { get => _sharingBackgroundPath; set => SetProperty(ref _sharingBackgroundPath, value ?? string.Empty); }
    public double SharingBackgroundBlur { get => _sharingBackgroundBlur; set => SetProperty(ref _sharingBackgroundBlur, Math.Clamp(value, 0.0, 50.0)); }
    /// <summary>
    /// Same 10..100 clamp and ratio as the template-selection background.
    /// </summary>
    public double SharingBackgroundOpacity { get => _sharingBackgroundOpacity; set { if (SetProperty(ref _sharingBackgroundOpacity, Math.Clamp(value, 10.0, 100.0))) OnPropertyChanged(nameof(SharingBackgroundOpacityRatio)); } }
    
    [JsonIgnore]
    public double SharingBackgroundOpacityRatio => Math.Clamp(_sharingBackgroundOpacity / 100.0, 0.1, 1.0);
    
    public bool AutoCreateGif { get => _autoCreateGif; set => SetProperty(ref _autoCreateGif, value); }

    public bool AutoCreateVideo { get => _autoCreateVideo; set => SetProperty(ref _autoCreateVideo, value); }
    public int SessionVideoFrameDuration
    {
        get => _sessionVideoFrameDuration;
        set
        {
            // The value is clamped to 1..10, so setting 15 stores 10. AutoCreateVideo is left as
            // it was, so a loaded file keeps its own setting.
            SetProperty(ref _sessionVideoFrameDuration, Math.Clamp(value, 1, 10));
        }
    }
    public bool SessionVideoIncludeFrame { get => _sessionVideoIncludeFrame; set => SetProperty(ref _sessionVideoIncludeFrame, value); }
    /// <summary>
    /// The getter returns LiveViewRecordingEnabled, and the setter forwards to it. Because this
    /// property is not JsonIgnore, both names are saved and both setters run on load.
    /// </summary>
    public bool AutoRecordLiveView { get => _liveViewRecordingEnabled; set { _autoRecordLiveView = value; LiveViewRecordingEnabled = value; } }
    /// <summary>
    /// Blank input becomes "MP4". Other text is trimmed but not checked against a fixed set of
    /// formats.
    /// </summary>
    public string VideoFormat { get => _videoFormat; set => SetProperty(ref _videoFormat, string.IsNullOrWhiteSpace(value) ? "MP4" : value.Trim()); }
    
    /// <summary>
    /// Floored at zero. StatsLabel embeds the count, so it is re-announced.
    /// </summary>
    public int PhotoCount { get => _photoCount; set { if (SetProperty(ref _photoCount, Math.Max(0, value))) OnPropertyChanged(nameof(StatsLabel)); } }
    /// <summary>
    /// Every print-usage label reads the event-wide count, so all of them are re-announced here.
    /// </summary>
    public int PrintCount { get => _printCount; set { if (SetProperty(ref _printCount, Math.Max(0, value))) { OnPropertyChanged(nameof(StatsLabel)); OnPropertyChanged(nameof(EventPrintRemaining)); OnPropertyChanged(nameof(EventPrintUsageDisplay)); OnPropertyChanged(nameof(PrintQuotaSummary)); } } }

    /// <summary>
    /// Only PrintQuotaSummary reads this switch. The Remaining properties apply their limits
    /// whether it is on or off.
    /// </summary>
    public bool EnablePrintLimits
    {
        get => _enablePrintLimits;
        set { if (SetProperty(ref _enablePrintLimits, value)) { OnPropertyChanged(nameof(EventPrintRemaining)); OnPropertyChanged(nameof(EventPrintUsageDisplay)); OnPropertyChanged(nameof(Printer1Remaining)); OnPropertyChanged(nameof(Printer2Remaining)); OnPropertyChanged(nameof(PrintQuotaSummary)); } }
    }

    public int EventPrintLimit
    {
        get => _eventPrintLimit;
        set { if (SetProperty(ref _eventPrintLimit, Math.Max(0, value))) { OnPropertyChanged(nameof(EventPrintRemaining)); OnPropertyChanged(nameof(EventPrintUsageDisplay)); OnPropertyChanged(nameof(PrintQuotaSummary)); } }
    }

    [JsonIgnore]
    public int EventPrintRemaining => EventPrintLimit > 0 ? Math.Max(0, EventPrintLimit - PrintCount) : 999999;
    [JsonIgnore]
    public string EventPrintUsageDisplay => EventPrintLimit > 0 ? $"Đã in: {PrintCount}/{EventPrintLimit} (còn {EventPrintRemaining})" : $"Đã in: {PrintCount} bản";

    public int Printer1Limit
    {
        get => _printer1Limit;
        set { if (SetProperty(ref _printer1Limit, Math.Max(0, value))) { OnPropertyChanged(nameof(Printer1Remaining)); OnPropertyChanged(nameof(Printer1UsageDisplay)); OnPropertyChanged(nameof(PrintQuotaSummary)); } }
    }

    public int Printer1PrintCount
    {
        get => _printer1PrintCount;
        set { if (SetProperty(ref _printer1PrintCount, Math.Max(0, value))) { OnPropertyChanged(nameof(Printer1Remaining)); OnPropertyChanged(nameof(Printer1UsageDisplay)); OnPropertyChanged(nameof(PrintQuotaSummary)); OnPropertyChanged(nameof(PrintersBreakdownDisplay)); } }
    }

    [JsonIgnore]
    public int Printer1Remaining => Printer1Limit > 0 ? Math.Max(0, Printer1Limit - Printer1PrintCount) : 999999;
    [JsonIgnore]
    public string Printer1UsageDisplay => Printer1Limit > 0 ? $"Đã in: {Printer1PrintCount}/{Printer1Limit} (còn {Printer1Remaining})" : $"Đã in: {Printer1PrintCount} bản (Không giới hạn)";

    public int Printer2Limit
    {
        get => _printer2Limit;
        set { if (SetProperty(ref _printer2Limit, Math.Max(0, value))) { OnPropertyChanged(nameof(Printer2Remaining)); OnPropertyChanged(nameof(Printer2UsageDisplay)); OnPropertyChanged(nameof(PrintQuotaSummary)); } }
    }

    public int Printer2PrintCount
    {
        get => _printer2PrintCount;
        set { if (SetProperty(ref _printer2PrintCount, Math.Max(0, value))) { OnPropertyChanged(nameof(Printer2Remaining)); OnPropertyChanged(nameof(Printer2UsageDisplay)); OnPropertyChanged(nameof(PrintQuotaSummary)); OnPropertyChanged(nameof(PrintersBreakdownDisplay)); } }
    }

    [JsonIgnore]
    public int Printer2Remaining => Printer2Limit > 0 ? Math.Max(0, Printer2Limit - Printer2PrintCount) : 999999;
    [JsonIgnore]
    public string Printer2UsageDisplay => Printer2Limit > 0 ? $"Đã in: {Printer2PrintCount}/{Printer2Limit} (còn {Printer2Remaining})" : $"Đã in: {Printer2PrintCount} bản (Không giới hạn)";

    [JsonIgnore]
    public string PrintersBreakdownDisplay => $"(Máy 1: {Printer1PrintCount} | Máy 2: {Printer2PrintCount})";

    /// <summary>
    /// Clamped to 1..50.
    /// </summary>
    public int MaxPrintsPerSession { get => _maxPrintsPerSession; set => SetProperty(ref _maxPrintsPerSession, Math.Clamp(value, 1, 50)); }

    public int MaxPhotos { get => _maxPhotos; set => SetProperty(ref _maxPhotos, Math.Max(0, value)); }
    public int PhotosPerSession { get => _photosPerSession; set => SetProperty(ref _photosPerSession, Math.Max(1, value)); }
    public int MaxHighRes { get => _maxHighRes; set => SetProperty(ref _maxHighRes, Math.Max(0, value)); }
    public string S1Logo { get => _s1Logo; set => SetProperty(ref _s1Logo, value?.Trim() ?? ""); }
    public string S2Logo { get => _s2Logo; set => SetProperty(ref _s2Logo, value?.Trim() ?? ""); }

    [JsonIgnore]
    public string PrintQuotaSummary
    {
        // Checks run in order. With limits off, the summary is always the unlimited text. An
        // event-wide limit above 0 then hides the per-printer figures. Example: limits on, event
        // limit 0, printer 1 at 12 of 200 and printer 2 uncapped gives "Máy 1: 12/200 | Máy 2:
        // Không giới hạn".
        get
        {
            if (!EnablePrintLimits) return "Không giới hạn in";
            if (EventPrintLimit > 0) return $"Sự kiện: {PrintCount}/{EventPrintLimit} (còn {EventPrintRemaining})";
            string p1 = Printer1Limit > 0 ? $"Máy 1: {Printer1PrintCount}/{Printer1Limit}" : "Máy 1: Không giới hạn";
            string p2 = Printer2Limit > 0 ? $"Máy 2: {Printer2PrintCount}/{Printer2Limit}" : "Máy 2: Không giới hạn";
            return $"{p1} | {p2}";
        }
    }

    /// <summary>
    /// Resets through the Printer1PrintCount setter, which announces these labels itself when the
    /// count actually changes. The extra announcements here also fire when the count was already
    /// zero.
    /// </summary>
    public void ResetPrinter1Counter()
    {
        Printer1PrintCount = 0;
        OnPropertyChanged(nameof(Printer1Remaining));
        OnPropertyChanged(nameof(Printer1UsageDisplay));
        OnPropertyChanged(nameof(PrintQuotaSummary));
        OnPropertyChanged(nameof(PrintersBreakdownDisplay));
    }

    public void ResetPrinter2Counter()
    {
        Printer2PrintCount = 0;
        OnPropertyChanged(nameof(Printer2Remaining));
        OnPropertyChanged(nameof(Printer2UsageDisplay));
        OnPropertyChanged(nameof(PrintQuotaSummary));
        OnPropertyChanged(nameof(PrintersBreakdownDisplay));
    }

    /// <summary>
    /// Zeroes the event-wide count and both printer counts. Photo, session, share, A4 and overtime
    /// counters are left unchanged.
    /// </summary>
    public void ResetPrinterCounters()
    {
        PrintCount = 0;
        Printer1PrintCount = 0;
        Printer2PrintCount = 0;

        OnPropertyChanged(nameof(EventPrintRemaining));
        OnPropertyChanged(nameof(EventPrintUsageDisplay));
        OnPropertyChanged(nameof(Printer1Remaining));
        OnPropertyChanged(nameof(Printer2Remaining));
        OnPropertyChanged(nameof(Printer1UsageDisplay));
        OnPropertyChanged(nameof(Printer2UsageDisplay));
        OnPropertyChanged(nameof(PrintQuotaSummary));
        OnPropertyChanged(nameof(PrintersBreakdownDisplay));
    }

    public DateTime? CountersResetAtUtc { get => _countersResetAtUtc; set => SetProperty(ref _countersResetAtUtc, value); }

    /// <summary>
    /// Zeroes every shoot and print counter, including the overtime ones. It then announces every
    /// counter and derived label, whether or not the setters already did. ShareCount and
    /// CountersResetAtUtc are not touched.
    /// </summary>
    public void ResetAllShootAndPrintCounters()
    {
        SessionCount = 0;
        PhotoCount = 0;
        PrintCount = 0;
        PrintPhotoCount = 0;
        PrintA4Count = 0;
        Printer1PrintCount = 0;
        Printer2PrintCount = 0;
        OvertimeSessionCount = 0;
        OvertimePhotoCount = 0;
        OvertimePrintCount = 0;

        OnPropertyChanged(nameof(SessionCount));
        OnPropertyChanged(nameof(PhotoCount));
        OnPropertyChanged(nameof(PrintCount));
        OnPropertyChanged(nameof(PrintPhotoCount));
        OnPropertyChanged(nameof(PrintA4Count));
        OnPropertyChanged(nameof(Printer1PrintCount));
        OnPropertyChanged(nameof(Printer2PrintCount));
        OnPropertyChanged(nameof(EventPrintRemaining));
        OnPropertyChanged(nameof(EventPrintUsageDisplay));
        OnPropertyChanged(nameof(Printer1Remaining));
        OnPropertyChanged(nameof(Printer2Remaining));
        OnPropertyChanged(nameof(Printer1UsageDisplay));
        OnPropertyChanged(nameof(Printer2UsageDisplay));
        OnPropertyChanged(nameof(PrintQuotaSummary));
        OnPropertyChanged(nameof(PrintersBreakdownDisplay));
        OnPropertyChanged(nameof(InBookSessionCount));
        OnPropertyChanged(nameof(InBookPhotoCount));
        OnPropertyChanged(nameof(InBookPrintCount));
        OnPropertyChanged(nameof(OvertimeSummaryText));
        OnPropertyChanged(nameof(FormattedMetaSummary));
    }

    [JsonIgnore]
    public string CleanName
    {
        get
        {
            // \p{Cs} matches each half of a UTF-16 surrogate pair, so emoji outside the basic
            // plane are removed along with the symbol categories, whitespace, the zero-width
            // joiner and variation selector 16. Only the leading run goes: "🎉 Gala ✨" becomes
            // "Gala ✨".
            string name = Name ?? "";
            // Remove leading non-text characters (emojis, arrows, symbols)
            name = System.Text.RegularExpressions.Regex.Replace(name, @"^[\p{Cs}\p{So}\p{Sk}\p{Sm}\p{Sc}\s\u200D\uFE0F]+", "").Trim();
            // A name that is empty, or made only of leading symbols, shows as "Sự kiện".
            return string.IsNullOrWhiteSpace(name) ? "Sự kiện" : name;
        }
    }

    /// <summary>
    /// Has no JsonIgnore, so System.Text.Json writes it out. Being get-only, it is skipped when the
    /// file is read back.
    /// </summary>
    public string DisplayName => CleanName;

    /// <summary>
    /// Tries three rules in turn on the cleaned name: a pair joined by a connector, a pair joined
    /// by a dash, then the word count. The first rule that yields two non-empty sides wins.
    /// </summary>
    public string EventInitials
    {
        get
        {
            string name = CleanName ?? "";
            // Remove common wedding prefixes (e.g., "Tiệc cưới", "Đám cưới", "Lễ thành hôn", "Lễ Vu quy")
            name = System.Text.RegularExpressions.Regex.Replace(name, @"^(tiệc\s*cưới|đám\s*cưới|lễ\s*thành\s*hôn|lễ\s*vu\s*quy|lễ\s*tân\s*hôn|wedding)\s*[:\-–]?\s*", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase).Trim();

            // Match connectors: &, &amp;, and (Vietnamese/English), +, /, |
            var match = System.Text.RegularExpressions.Regex.Match(name, @"^(.+?)\s*(?:&|&amp;|\s+v[àa]\s+|\s+and\s+|\+|\/|\|)\s*(.+)$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (match.Success)
            {
                var part1 = match.Groups[1].Value.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                var part2 = match.Groups[2].Value.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (part1.Length > 0 && part2.Length > 0)
                {
                    // Takes the first letter of the last word on each side: "Aa Bb & Cc Dd" gives
                    // "B & D". RemoveEmptyEntries guarantees every word has at least one
                    // character, so [0] is safe.
                    char w1 = char.ToUpperInvariant(part1[^1][0]);
                    char w2 = char.ToUpperInvariant(part2[^1][0]);
                    return $"{w1} & {w2}";
                }
            }

            // Match separators: - (hyphen), – (en dash), — (em dash)
            var dashMatch = System.Text.RegularExpressions.Regex.Match(name, @"^(.+?)\s*[-–—]\s*(.+)$");
            if (dashMatch.Success)
            {
                var part1 = dashMatch.Groups[1].Value.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                var part2 = dashMatch.Groups[2].Value.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (part1.Length > 0 && part2.Length > 0)
                {
                    char w1 = char.ToUpperInvariant(part1[^1][0]);
                    char w2 = char.ToUpperInvariant(part2[^1][0]);
                    return $"{w1} & {w2}";
                }
            }

            // Fallback: use first letter of the first 2-3 words
            var words = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 1)
            {
                // A single word of up to four characters is upper-cased whole. A longer one is cut
                // to four, so "Summer" gives "SUMM".
                return words[0].Length > 4 ? words[0].Substring(0, 4).ToUpperInvariant() : words[0].ToUpperInvariant();
            }
            else if (words.Length == 2)
            {
                // Two words give their initials joined by " & ": "Gala Night" gives "G & N".
                return $"{char.ToUpperInvariant(words[0][0])} & {char.ToUpperInvariant(words[1][0])}";
            }
            else if (words.Length >= 3)
            {
                // Three or more words give the initials of the first three separated by spaces:
                // "Year End Party Night" gives "Y E P".
                return string.Join(" ", words.Take(3).Select(w => char.ToUpperInvariant(w[0])));
            }

            // Reached only when no words remain, for example a name of just "Wedding" once the
            // prefix is stripped. Joining an empty sequence returns an empty string.
            return string.Join(" & ", words.Select(w => char.ToUpperInvariant(w[0])));
        }
    }
    public string ArchiveStatusLabel => IsArchived ? "Đã lưu trữ" : "Hiện tại";
    /// <summary>
    /// The "/" in the custom format is the current culture's date separator, so some cultures show
    /// a different character.
    /// </summary>
    public string EventDateLabel => EventDate.ToString("dd/MM/yyyy");
    public string EventScheduleLabel => EventDateLabel + " - " + EventTime;
    public string UpdatedLabel => UpdatedAt.ToString("dd/MM/yyyy HH:mm");
    /// <summary>
    /// Shows only the file name, so two files with the same name in different folders look alike
    /// here.
    /// </summary>
    public string WelcomeMediaLabel => string.IsNullOrWhiteSpace(WelcomeMediaPath) ? "Chưa chọn media riêng cho sự kiện" : Path.GetFileName(WelcomeMediaPath);
    public string StatsLabel => $"{PhotoCount} ảnh - {PrintCount} lệnh in";

    public string Location
    {
        get => _location;
        // Both the sidebar summary and the meta summary embed the location, so both are
        // re-announced.
        set { if (SetProperty(ref _location, value ?? "")) { OnPropertyChanged(nameof(SidebarDateLocationSummary)); OnPropertyChanged(nameof(FormattedMetaSummary)); } }
    }

    /// <summary>
    /// Combines the event date with the time text when both are usable. An unparseable time such as
    /// "2pm" leaves the date at midnight.
    /// </summary>
    public DateTime GetEffectiveEventDateTime()
    {
        if (EventDate != default)
        {
            var result = EventDate.Date;
            if (!string.IsNullOrWhiteSpace(EventTime) && TimeSpan.TryParse(EventTime, out var time))
            {
                // TimeSpan.TryParse reads "14:30" as 14 hours 30 minutes, so the result is that
                // day at 14:30.
                result = result.Add(time);
            }
            return result;
        }

        // Used only when EventDate still holds default(DateTime). The creation time is preferred,
        // then the start of today.
        return CreatedAt != default ? CreatedAt : DateTime.Today;
    }

    public string CustomerName
    {
        get => _customerName;
        set => SetProperty(ref _customerName, value ?? "");
    }

    public string CustomerPhone
    {
        get => _customerPhone;
        set => SetProperty(ref _customerPhone, value ?? "");
    }

    private bool _isCompleted;
    public bool IsCompleted
    {
        // True when the flag is set or the status text is either completed form. A status loaded
        // as "Đã kết thúc" therefore counts as completed even before the flag is synced.
        get => _isCompleted || Status.Equals("Đã hoàn thành", StringComparison.OrdinalIgnoreCase) || Status.Equals("Đã kết thúc", StringComparison.OrdinalIgnoreCase);
        set
        {
            // Setting true rewrites any status other than the two completed forms to "Đã hoàn
            // thành". Setting false moves a completed status back to "Đang chạy". The Status
            // setter then re-syncs _isCompleted, so some announcements below repeat.
            if (SetProperty(ref _isCompleted, value))
            {
                if (value)
                {
                    if (!Status.Equals("Đã hoàn thành", StringComparison.OrdinalIgnoreCase) && !Status.Equals("Đã kết thúc", StringComparison.OrdinalIgnoreCase))
                    {
                        Status = "Đã hoàn thành";
                    }
                }
                else
                {
                    if (Status.Equals("Đã hoàn thành", StringComparison.OrdinalIgnoreCase) || Status.Equals("Đã kết thúc", StringComparison.OrdinalIgnoreCase))
                    {
                        Status = "Đang chạy";
                    }
                }
                OnPropertyChanged(nameof(StatusBadgeColor));
                OnPropertyChanged(nameof(IsRunning));
                OnPropertyChanged(nameof(IsUpcoming));
                OnPropertyChanged(nameof(IsFinished));
                OnPropertyChanged(nameof(StatusText));
            }
        }
    }

    public string Status
    {
        get => _status;
        set
        {
            // Blank input becomes "Đang chạy". Known synonyms are mapped to one spelling: "Sắp
            // tới" is stored as "Sắp diễn ra" and "Đang diễn ra" as "Đang chạy". Any other text is
            // kept as typed.
            var s = string.IsNullOrWhiteSpace(value) ? "Đang chạy" : value.Trim();
            var normalized = s switch
            {
                var x when x.Equals("Sắp tới", StringComparison.OrdinalIgnoreCase) => "Sắp diễn ra",
                var x when x.Equals("Đã kết thúc", StringComparison.OrdinalIgnoreCase) => "Đã hoàn thành",
                var x when x.Equals("Đang diễn ra", StringComparison.OrdinalIgnoreCase) => "Đang chạy",
                _ => s
            };
            // The flag is written to the field directly so the IsCompleted setter, which assigns
            // Status itself, is not re-entered.
            if (SetProperty(ref _status, normalized))
            {
                if (_status.Equals("Đã hoàn thành", StringComparison.OrdinalIgnoreCase) || _status.Equals("Đã kết thúc", StringComparison.OrdinalIgnoreCase))
                {
                    _isCompleted = true;
                }
                else
                {
                    _isCompleted = false;
                }

                OnPropertyChanged(nameof(IsCompleted));
                OnPropertyChanged(nameof(StatusBadgeColor));
                OnPropertyChanged(nameof(IsRunning));
                OnPropertyChanged(nameof(IsUpcoming));
                OnPropertyChanged(nameof(IsFinished));
                OnPropertyChanged(nameof(StatusText));
            }
        }
    }

    /// <summary>
    /// Running and upcoming both require that the event is not completed. A completed event
    /// therefore never reads as running, whatever text the status holds.
    /// </summary>
    public bool IsRunning => !IsCompleted && (Status.Equals("Đang chạy", StringComparison.OrdinalIgnoreCase) || Status.Equals("Đang diễn ra", StringComparison.OrdinalIgnoreCase));
    public bool IsUpcoming => !IsCompleted && (Status.Equals("Sắp tới", StringComparison.OrdinalIgnoreCase) || Status.Equals("Sắp diễn ra", StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Any text outside the known forms leaves running, upcoming and finished all false.
    /// </summary>
    public bool IsFinished => IsCompleted || Status.Equals("Đã kết thúc", StringComparison.OrdinalIgnoreCase) || Status.Equals("Đã hoàn thành", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Checks completion first, then running, then upcoming. Any other status gets the gray colour.
    /// </summary>
    public string StatusBadgeColor =>
        IsCompleted || Status.Equals("Đã hoàn thành", StringComparison.OrdinalIgnoreCase) || Status.Equals("Đã kết thúc", StringComparison.OrdinalIgnoreCase)
            ? "#10B981" // Emerald / Green
            : IsRunning
                ? "#EC4899" // Pink / Fuchsia
                : IsUpcoming
                    ? "#3B82F6" // Solid Blue
                    : "#6B7280"; // Solid Gray

    /// <summary>
    /// Mirrors Status for bindings. The Status and IsCompleted setters re-announce it.
    /// </summary>
    public string StatusText => Status;

    public bool ColorEffectEnabled
    {
        get => _colorEffectEnabled;
        // Plain setter: changing this flag does not update AllowGuestFilters, although
        // AllowGuestFilters sets this one.
        set => SetProperty(ref _colorEffectEnabled, value);
    }

    public bool CreativeFiltersEnabled
    {
        get => _creativeFiltersEnabled;
        set => SetProperty(ref _creativeFiltersEnabled, value);
    }

    public bool StickersEnabled
    {
        get => _stickersEnabled;
        // The other half of the digital-props pair. It writes _digitalPropsEnabled directly and
        // announces it when the two differ.
        set { if (SetProperty(ref _stickersEnabled, value) && _digitalPropsEnabled != value) { _digitalPropsEnabled = value; OnPropertyChanged(nameof(DigitalPropsEnabled)); } }
    }

    public bool EventLogoEnabled
    {
        get => _eventLogoEnabled;
        // The other half of the watermark pair, with the same direct field write and announcement.
        set { if (SetProperty(ref _eventLogoEnabled, value) && _watermarkEnabled != value) { _watermarkEnabled = value; OnPropertyChanged(nameof(WatermarkEnabled)); } }
    }

    public bool SharingShowSocial
    {
        get => _sharingShowSocial;
        set => SetProperty(ref _sharingShowSocial, value);
    }

    public int SessionCount
    {
        get => _sessionCount;
        // Session, print-photo, A4 and share counters are all floored at zero.
        set => SetProperty(ref _sessionCount, Math.Max(0, value));
    }

    public int PrintPhotoCount
    {
        get => _printPhotoCount;
        set => SetProperty(ref _printPhotoCount, Math.Max(0, value));
    }

    public int PrintA4Count
    {
        get => _printA4Count;
        set => SetProperty(ref _printA4Count, Math.Max(0, value));
    }

    public int ShareCount
    {
        get => _shareCount;
        set => SetProperty(ref _shareCount, Math.Max(0, value));
    }

    public string CameraModel
    {
        get => _cameraModel;
        // Device and network text setters replace only null with their starting text. An empty
        // string is stored as is.
        set => SetProperty(ref _cameraModel, value ?? "Sony A7c");
    }

    public string CameraStatusText
    {
        get => _cameraStatusText;
        set => SetProperty(ref _cameraStatusText, value ?? "Đã kết nối");
    }

    public string Printer1Model
    {
        get => _printer1Model;
        set => SetProperty(ref _printer1Model, value ?? "DNP RX1HS");
    }

    public string Printer1StatusText
    {
        get => _printer1StatusText;
        set => SetProperty(ref _printer1StatusText, value ?? "Sẵn sàng");
    }

    public string Printer2Model
    {
        get => _printer2Model;
        set => SetProperty(ref _printer2Model, value ?? "Epson L8050 EcoTank");
    }

    public string Printer2StatusText
    {
        get => _printer2StatusText;
        set => SetProperty(ref _printer2StatusText, value ?? "Sẵn sàng");
    }

    public string TabletModel
    {
        get => _tabletModel;
        set => SetProperty(ref _tabletModel, value ?? "iPad Pro");
    }

    public string TabletStatusText
    {
        get => _tabletStatusText;
        set => SetProperty(ref _tabletStatusText, value ?? "Đã kết nối");
    }

    public string NetworkName
    {
        get => _networkName;
        set => SetProperty(ref _networkName, value ?? "Snapbox-Event-5G");
    }

    public string NetworkStatusText
    {
        get => _networkStatusText;
        set => SetProperty(ref _networkStatusText, value ?? "Ổn định");
    }

    public bool PrintToBothPrinters
    {
        get => _printToBothPrinters;
        set => SetProperty(ref _printToBothPrinters, value);
    }

    /// <summary>
    /// The getter falls back to its caption for blank stored text, while the setter stores blank
    /// input and turns null into an empty string. Clearing the field therefore shows the fallback
    /// caption. PrintingMessage works the same way.
    /// </summary>
    public string PrintButtonText { get => !string.IsNullOrWhiteSpace(_printButtonText) ? _printButtonText : "In Ảnh"; set => SetProperty(ref _printButtonText, value ?? ""); }
    public string PrintingMessage { get => !string.IsNullOrWhiteSpace(_printingMessage) ? _printingMessage : "Đang gửi lệnh in..."; set => SetProperty(ref _printingMessage, value ?? ""); }

    public bool IsBookingTimeLimitEnabled
    {
        get => _isBookingTimeLimitEnabled;
        set
        {
            // The booking summaries and the overtime state all depend on this switch.
            if (SetProperty(ref _isBookingTimeLimitEnabled, value))
            {
                OnPropertyChanged(nameof(FormattedMetaSummary));
                OnPropertyChanged(nameof(BookingSummaryText));
                OnPropertyChanged(nameof(IsOvertimeActive));
            }
        }
    }

    public string BookingStartTime
    {
        // Stored as typed, with null turned into an empty string. Blank stored text reads back as
        // "10:00", and for the end time as "12:00".
        get => !string.IsNullOrWhiteSpace(_bookingStartTime) ? _bookingStartTime : "10:00";
        set { if (SetProperty(ref _bookingStartTime, value ?? "")) { OnPropertyChanged(nameof(FormattedMetaSummary)); OnPropertyChanged(nameof(BookingSummaryText)); } }
    }

    public string BookingEndTime
    {
        get => !string.IsNullOrWhiteSpace(_bookingEndTime) ? _bookingEndTime : "12:00";
        set { if (SetProperty(ref _bookingEndTime, value ?? "")) { OnPropertyChanged(nameof(FormattedMetaSummary)); OnPropertyChanged(nameof(BookingSummaryText)); } }
    }

    public int OvertimePolicy
    {
        get => _overtimePolicy;
        set
        {
            // The value is stored without a range check. Any value other than 0 leaves both radio
            // flags false unless it is 1, and the label shows the stop text.
            if (SetProperty(ref _overtimePolicy, value))
            {
                OnPropertyChanged(nameof(IsOvertimePolicyAllow));
                OnPropertyChanged(nameof(IsOvertimePolicyStop));
                OnPropertyChanged(nameof(OvertimePolicyLabel));
                OnPropertyChanged(nameof(BookingSummaryText));
            }
        }
    }

    [JsonIgnore]
    public bool IsOvertimePolicyAllow { get => OvertimePolicy == 0; set { if (value) OvertimePolicy = 0; } }

    [JsonIgnore]
    public bool IsOvertimePolicyStop { get => OvertimePolicy == 1; set { if (value) OvertimePolicy = 1; } }

    [JsonIgnore]
    public string OvertimePolicyLabel => OvertimePolicy == 0 ? "Cho chụp tiếp & đếm phát sinh" : "Báo hết thời gian và ngừng chụp";

    public int OvertimeSessionCount
    {
        get => _overtimeSessionCount;
        set
        {
            // Floored at zero. The in-booking count and both overtime summaries derive from it.
            if (SetProperty(ref _overtimeSessionCount, Math.Max(0, value)))
            {
                OnPropertyChanged(nameof(InBookSessionCount));
                OnPropertyChanged(nameof(FormattedMetaSummary));
                OnPropertyChanged(nameof(OvertimeSummaryText));
            }
        }
    }

    public int OvertimePhotoCount
    {
        get => _overtimePhotoCount;
        set
        {
            if (SetProperty(ref _overtimePhotoCount, Math.Max(0, value)))
            {
                OnPropertyChanged(nameof(InBookPhotoCount));
                OnPropertyChanged(nameof(FormattedMetaSummary));
                OnPropertyChanged(nameof(OvertimeSummaryText));
            }
        }
    }

    public int OvertimePrintCount
    {
        get => _overtimePrintCount;
        set
        {
            if (SetProperty(ref _overtimePrintCount, Math.Max(0, value)))
            {
                OnPropertyChanged(nameof(InBookPrintCount));
                OnPropertyChanged(nameof(FormattedMetaSummary));
                OnPropertyChanged(nameof(OvertimeSummaryText));
            }
        }
    }

    /// <summary>
    /// Each is the total minus its overtime part, floored at zero. With 40 sessions and 6 overtime
    /// sessions, 34 count as in-booking.
    /// </summary>
    [JsonIgnore] public int InBookSessionCount => Math.Max(0, SessionCount - OvertimeSessionCount);
    [JsonIgnore] public int InBookPhotoCount => Math.Max(0, PhotoCount - OvertimePhotoCount);
    [JsonIgnore] public int InBookPrintCount => Math.Max(0, PrintCount - OvertimePrintCount);

    /// <summary>
    /// Computed from the clock each time it is read. Nothing announces it as time passes, only when
    /// the enable switch changes.
    /// </summary>
    [JsonIgnore] public bool IsOvertimeActive => IsBookingTimeLimitEnabled && IsOvertime(DateTime.Now);

    [JsonIgnore]
    public string BookingSummaryText
    {
        get
        {
            // With limits on, this shows the booking window and the policy text, such as "Khung
            // giờ book: 10:00 - 12:00" followed by the label in parentheses.
            if (!IsBookingTimeLimitEnabled) return "Không giới hạn giờ book";
            return $"Khung giờ book: {BookingStartTime} - {BookingEndTime} ({OvertimePolicyLabel})";
        }
    }

    [JsonIgnore]
    public string OvertimeSummaryText
    {
        get
        {
            // Only the overtime print and session counts decide whether the breakdown appears.
            // Photos alone keep the "none yet" text.
            if (OvertimePrintCount <= 0 && OvertimeSessionCount <= 0) return "Chưa có phát sinh ngoài giờ";
            return $"Phát sinh: {OvertimeSessionCount} khách • {OvertimePhotoCount} ảnh • {OvertimePrintCount} bản in";
        }
    }

    public bool IsWithinBookingHours(DateTime time)
    {
        // Returns true when limits are off, or when either boundary fails to parse. An unreadable
        // booking window never blocks shooting.
        if (!IsBookingTimeLimitEnabled) return true;
        
        if (!TimeSpan.TryParse(BookingStartTime, out var start) || !TimeSpan.TryParse(BookingEndTime, out var end))
        {
            return true;
        }

        // Only the time of day is compared, so the date of the given moment is ignored.
        var current = time.TimeOfDay;
        if (start <= end)
        {
            // Both ends are inclusive. With 10:00-12:00, both 12:00:00 and 10:00:00 count as
            // inside.
            return current >= start && current <= end;
        }
        else
        {
            // A start later than the end means the window crosses midnight. With 22:00-02:00,
            // 01:00 and 23:00 are inside and 03:00 is outside.
            return current >= start || current <= end;
        }
    }

    public bool IsOvertime(DateTime time)
    {
        // Overtime requires limits to be on and the moment to fall outside the window. Unparseable
        // boundaries therefore never count as overtime.
        if (!IsBookingTimeLimitEnabled) return false;
        return !IsWithinBookingHours(time);
    }
    /// <summary>
    /// The time and location parts are added only when non-blank, joined by " · ". The location is
    /// trimmed.
    /// </summary>
    public string SidebarDateLocationSummary => (string.IsNullOrWhiteSpace(EventTime) ? EventDateLabel : $"{EventDateLabel} · {EventTime}") + (string.IsNullOrWhiteSpace(Location) ? "" : $" · {Location.Trim()}");
    
    public string FormattedMetaSummary
    {
        get
        {
            // The time and location are inserted even when empty, unlike the sidebar summary.
            var summary = $"{EventDateLabel} | {EventTime}   📍 {Location}   👥 {SessionCount} khách   📸 {PhotoCount} ảnh   🖨 {PrintCount} bản in";
            if (IsBookingTimeLimitEnabled)
            {
                summary += $"   ⏰ Book: {BookingStartTime}-{BookingEndTime}";
                // The overtime note appears only when booking limits are on and there are overtime
                // sessions or prints.
                if (OvertimePrintCount > 0 || OvertimeSessionCount > 0)
                {
                    summary += $" (⚡ Phát sinh: {OvertimeSessionCount} khách, {OvertimePrintCount} in)";
                }
            }
            return summary;
        }
    }

    /// <summary>
    /// Goes through the UpdatedAt setter, so UpdatedLabel refreshes too.
    /// </summary>
    public void Touch() => UpdatedAt = DateTime.Now;

    // ------ Cloud/Sync local working state ------
    
    [JsonIgnore]
    public bool DownloadBusy
    {
        get => _downloadBusy;
        set
        {
            // Both dependents are announced on every assignment, even when the value did not
            // change.
            SetProperty(ref _downloadBusy, value);
            OnPropertyChanged(nameof(DownloadEnabled));
            OnPropertyChanged(nameof(DownloadProgressVisibility));
        }
    }

    [JsonIgnore]
    public bool DownloadEnabled =>
        !_downloadBusy &&
        (!string.IsNullOrWhiteSpace(Id) || AvailableCloudRevision > 0 || CloudRevision > 0 || IsCloudOnly);

    [JsonIgnore]
    public System.Windows.Visibility DownloadProgressVisibility =>
        _downloadBusy ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

    [JsonIgnore]
    public string SyncStatus
    {
        // Runtime text only. It is not saved, and the setter accepts null.
        get => _syncStatus;
        set => SetProperty(ref _syncStatus, value);
    }

    /// <summary>
    /// Needed after changing the cloud auto-properties, which raise no notification of their own.
    /// </summary>
    public void RefreshSyncAvailability()
    {
        OnPropertyChanged(nameof(DownloadEnabled));
    }

    // ============================================================
    // Guest Welcome Screen & Idle settings
    // ============================================================

    private bool _welcomeScreenEnabled = true;
    /// <summary>
    /// Hiển thị màn hình chào đón khi khách ngồi chờ chọn chế độ chụp ảnh.
    /// </summary>
    public bool WelcomeScreenEnabled { get => _welcomeScreenEnabled; set => SetProperty(ref _welcomeScreenEnabled, value); }

    private bool _hideAdminBarOnGuestScreen;
    /// <summary>
    /// Ẩn thanh quản trị sự kiện (trong phần trên - header của giao diện chụp ảnh) khi ở màn hình chọn chế độ chụp ảnh (khách ngồi chờ).
    /// </summary>
    public bool HideAdminBarOnGuestScreen { get => _hideAdminBarOnGuestScreen; set => SetProperty(ref _hideAdminBarOnGuestScreen, value); }

    /// <summary>
    /// Clamped to 0..600, so 900 is stored as 600.
    /// </summary>
    private int _idleReturnSeconds = 60;
    /// <summary>
    /// Số giây không thao tác trước khi khách tự trở về màn hình chọn chế độ chụp ảnh. 0 = tắt tính năng.
    /// </summary>
    public int IdleReturnSeconds { get => _idleReturnSeconds; set => SetProperty(ref _idleReturnSeconds, Math.Clamp(value, 0, 600)); }

    private string _preferredScreenAspect = "Auto";
    /// <summary>Tỷ lệ màn hình mong muốn: Auto, 16:9 hoặc 3:2.</summary>
    public string PreferredScreenAspect { get => !string.IsNullOrWhiteSpace(_preferredScreenAspect) ? _preferredScreenAspect : "Auto"; set => SetProperty(ref _preferredScreenAspect, string.IsNullOrWhiteSpace(value) ? "Auto" : value.Trim()); }

    // ------ Template pinned to this event ------
    public System.Collections.Generic.List<string> TemplateIds { get; set; } = new();

    /// <summary>
    /// Cloud fields are plain saved auto-properties with no change notification. They start empty,
    /// but an explicit JSON null sets them to null.
    /// </summary>
    public string CloudOwnerId { get; set; } = "";

    public string CloudCountdownPath { get; set; } = "";

    public string CloudEmailBody { get; set; } = "";
}
