/*
 * Serves as the booth's main window and its own view model: the fields and observable collections
 * here back the XAML, alongside the repositories, services, camera adapters and timers the window
 * drives. The constructor points the camera at the mock adapter before the XAML loads, then sets
 * DataContext to the window itself so every binding resolves against these members. After that it
 * wires each timer's Tick, hooks the share server's page-access event before starting it, opens
 * the events route, and loads assets, profiles and dashboard data. Several timers are one-shot
 * debouncers that stop themselves on Tick, so a burst of Starts ends in a single action. Each
 * default selection string must equal one entry of its option list, character for character.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Linq;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using WMediaBrush = System.Windows.Media.Brush;
using SDColor = System.Drawing.Color;
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using LandaLor.Controls;
using LandaLor.Models;
using LandaLor.Navigation;
using LandaLor.Services;

namespace LandaLor;

public partial class MainWindow : System.Windows.Window, System.ComponentModel.INotifyPropertyChanged
{
    private string _welcomeCloudSyncBadgeText = "";
    private string _sharingCustomCloudSyncBadgeText = "";

    /// <summary>
    /// Public getters with private setters, so the XAML can read the session countdown but only
    /// this class can change it; it starts empty and Collapsed, so no countdown shows until code
    /// sets both.
    /// </summary>
    public string SelfSessionRemainingText { get; private set; } = "";
    public System.Windows.Visibility SelfSessionCountdownVisibility { get; private set; } = System.Windows.Visibility.Collapsed;
    private string _capturePreviewCountdownText = "3";
    private readonly DispatcherTimer _licenseTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };

    /// <summary>
    /// Both start empty, so any non-empty email or banner compared against them counts as different
    /// the first time.
    /// </summary>
    private string _lastNotifiedEmail = string.Empty;
    private string _lastNotifiedBanner = string.Empty;

    /// <summary>
    /// DateTime.MinValue makes the elapsed time since the last refresh as large as possible at
    /// startup, so any minimum-interval check against it passes at once.
    /// </summary>
    private DateTime _lastSummaryRefreshTime = DateTime.MinValue;

    public string CloudStorageText { get; private set; } = "Dung lượng được cấp: 10 GB";
    public string CloudStorageStatus { get; private set; } = "Đang cập nhật dung lượng…";
    /// <summary>
    /// Event ids are compared OrdinalIgnoreCase here, so "abc" and "ABC" count as the same id being
    /// deleted.
    /// </summary>
    private readonly HashSet<string> _deletingEventIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    private readonly List<EventDefinition> _cloudCatalog = new();
    /// <summary>
    /// Per-event failure count and earliest UTC retry time; this dictionary uses the default
    /// comparer, so its keys are matched case-sensitively, unlike _deletingEventIds.
    /// </summary>
    private readonly Dictionary<string, (int Failures, DateTime RetryAfterUtc)> _eventRetries
        = new Dictionary<string, (int Failures, DateTime RetryAfterUtc)>();

    private Visibility _eventInfoToastVisibility = Visibility.Collapsed;
    private string _eventInfoToastText = "";
    /// <summary>
    /// The toast starts hidden with empty text; the dot brush is the only styled part set up front.
    /// </summary>
    private WMediaBrush _eventInfoToastDotBrush = EiEmerald;

    /// <summary>
    /// A SemaphoreSlim with initial and maximum count 1: at most one caller can hold it at a time,
    /// and a second WaitAsync waits until the first Release.
    /// </summary>
    private readonly SemaphoreSlim _compositionGate = new(1, 1);
    /// <summary>
    /// Starts as Task.CompletedTask, so awaiting the pending raw upload before any upload has begun
    /// returns at once instead of throwing on null.
    /// </summary>
    private Task _pendingRawUploadTask = Task.CompletedTask;
    private string _pendingRawUploadSessionId = "";

    // ── Upload summary panel ────────────────────────────────────────────────
    public System.Collections.ObjectModel.ObservableCollection<EventUploadSummary> UploadSummaries { get; }
        = new System.Collections.ObjectModel.ObservableCollection<EventUploadSummary>();
    /// <summary>
    /// A plain List raises no collection-changed events, so this copy can be built or reordered
    /// without touching the bound UploadSummaries.
    /// </summary>
    private readonly List<EventUploadSummary> _rawUploadSummaries = new();
    public string UploadSummaryStatus { get; private set; } = "Ảnh tự động sao lưu khi có mạng.";

    public System.Collections.ObjectModel.ObservableCollection<string> BackupSortOptions { get; }
        = new()
        {
            "Theo ngày tổ chức (Mới nhất)",
            "Theo ngày tổ chức (Cũ nhất)",
            "Từ mới đến cũ (Ngày tạo)",
            "Từ cũ đến mới (Ngày tạo)",
            "Dung lượng lớn nhất",
            "Tên sự kiện (A → Z)",
            "Tiến độ sao lưu",
        };

    /// <summary>
    /// Must equal the first entry of BackupSortOptions exactly, because the selection is matched by
    /// string.
    /// </summary>
    private string _selectedBackupSort = "Theo ngày tổ chức (Mới nhất)";

    // ── [VideoWelcome] welcome-editor fields ───────────────────────────────
    /// <summary>
    /// Resize direction signs, +1 or -1 per axis; both start at +1 with a default box of 200 by 60.
    /// </summary>
    private int _welcomeResizeDirX = +1;
    private int _welcomeResizeDirY = +1;
    private double _welcomeResizeBoxW = 200;
    private double _welcomeResizeBoxH = 60;

    // ── [FontPicker] quản lý bộ chọn font kiểu Ps ────────────────────────
    private readonly ObservableCollection<string> _welcomeAvailableFonts = new();
    /// <summary>
    /// Holds the subset of _welcomeAvailableFonts that matches _welcomeFontSearchQuery; an empty
    /// query starts it off with nothing typed.
    /// </summary>
    private readonly ObservableCollection<string> _welcomeFilteredFonts = new();
    private string _welcomeFontSearchQuery = string.Empty;
    private WelcomeMediaInspectionResult _welcomeMediaInfo = new();
    private string _welcomeVideoOptimizeProgressText = "";
    /// <summary>
    /// Initialised to the construction time, so idle time is measured from window creation until a
    /// guest first interacts.
    /// </summary>
    private DateTime _lastGuestInteractionUtc = DateTime.UtcNow;
    private DateTime _lastMouseMoveResetUtc = DateTime.MinValue;
    /// <summary>
    /// -1 lies below any real count of seconds, so it can mark that no idle warning value has been
    /// recorded yet.
    /// </summary>
    private int _idleRemainingWarningSeconds = -1;
    /// <summary>
    /// Undo and redo are plain Lists of snapshots used as stacks; _lastCoalesceUtc starts at
    /// MinValue, so the first edit is always far outside any coalescing window.
    /// </summary>
    private readonly List<WelcomeEditorSnapshot> _welcomeUndoStack = new();
    private readonly List<WelcomeEditorSnapshot> _welcomeRedoStack = new();
    private DateTime _lastCoalesceUtc = DateTime.MinValue;

    private readonly EventRepository _eventRepository = new();
    private readonly EventTemplateRepository _eventTemplateRepository = new();
    private readonly TemplateRepository _templateRepository = new();
    private readonly TemplateComposer _composer = new();
    private readonly PrinterService _printerService = new();
    private readonly SessionStore _sessionStore = new();
    private readonly CloudSyncService _cloudSyncService = new();
    private readonly TemplateSlotDetector _slotDetector = new();
    private readonly CameraConnectionMonitor _cameraMonitor = new();
    /// <summary>
    /// All three camera adapters are created up front; the mock one is what _camera and
    /// AttachCameraAdapter use in the constructor.
    /// </summary>
    private readonly MockCameraAdapter _mockCamera = new();
    private readonly SonyCameraRemoteSdkAdapter _sonyCamera = new();
    private readonly WebcamCameraAdapter _webcamCamera = new();
    /// <summary>
    /// Slide change every 4 s, camera poll every 3 s, and a cloud/device refresh every 30 s; these
    /// three repeat for as long as they run.
    /// </summary>
    private readonly DispatcherTimer _welcomeSlideTimer = new() { Interval = TimeSpan.FromSeconds(4) };
    private readonly DispatcherTimer _cameraPollTimer = new() { Interval = TimeSpan.FromSeconds(3) };
    /// <summary>
    /// One-shot timers: the rescan (1.2 s) and notice (5 s) handlers stop their timer on Tick, so
    /// each Start produces a single refresh or a single clear.
    /// </summary>
    private readonly DispatcherTimer _cameraRescanTimer = new() { Interval = TimeSpan.FromMilliseconds(1200) };
    private readonly DispatcherTimer _cameraNoticeTimer = new() { Interval = TimeSpan.FromSeconds(5) };
    private readonly DispatcherTimer _cloudPollTimer = new() { Interval = TimeSpan.FromSeconds(30) };
    private readonly List<EventDefinition> _allEvents = new();
    private readonly List<string> _welcomeSlides = new();
    /// <summary>
    /// Debounce intervals: 400 ms for saving events, 45 ms for the beauty preview and 30 ms for
    /// filter intensity; each Tick handler stops its own timer first, so it fires once per Start.
    /// </summary>
    private readonly DispatcherTimer _autoSaveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
    private readonly DispatcherTimer _beautyDebounceTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(45) };
    private readonly DispatcherTimer _filterIntensityDebounceTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(30) };
    
    private string _statusText = "Sẵn sàng.";
    private string _cameraConnectionDetail = "Đang kiểm tra máy ảnh qua USB...";
    private string _cameraNoticeText = "";
    private WMediaBrush _cameraStatusBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 224, 138));
    private WMediaBrush _cameraNoticeBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(38, 50, 56));
    private string _currentEventName = "Demo Wedding";
    private string _eventSearchText = "";
    /// <summary>
    /// Each default must match its option list exactly: sort and filter are the first entries of
    /// EventSortOptions and EventFilterOptions, and capture mode is the first entry of
    /// CaptureModes.
    /// </summary>
    private string _selectedEventSort = "Mới nhất (theo ngày tổ chức)";
    private string _selectedEventFilter = "Đang sử dụng";
    private string _selectedCaptureMode = "Thông minh: chụp dư 1 tấm + thay tấm xấu";
    private string _selectedMode = "Chụp ảnh";
    private string _workflowStage = "Chạm để bắt đầu";
    private string _workflowStageDetail = "Chọn kiểu chụp, chọn khung ảnh, rồi bắt đầu luồng booth.";
    private string _countdownText = "";
    /// <summary>
    /// Empty until a share URL has been produced.
    /// </summary>
    private string _pregeneratedShareUrl = "";

    // ------ Chế độ Kiosk ------ 
    private bool _isKioskMode = true;
    private string _customFramePath = "";
    private string _customTemplateName = "Khung mới";
    /// <summary>
    /// The preset label names 2400 x 3600, the same numbers as _customTemplateWidth and
    /// _customTemplateHeight below, so the size fields start consistent with the chosen preset.
    /// </summary>
    private string _selectedTemplateSizePreset = "DNP 4x6 dọc (2400 x 3600)";
    private string _selectedLayoutPreset = "Theo lưới";
    private string _customOutputKind = "4x6";
    private int _customTemplateWidth = 2400;
    private int _customTemplateHeight = 3600;
    /// <summary>
    /// Defaults for a new custom template: 2 slots, plus 1 extra shot on top of the slot count.
    /// </summary>
    private int _customSlotCount = 2;
    private int _customTemplateExtraShots = 1;
    private string _activeScreen = "EventAdmin";
    /// <summary>
    /// The keys _activeScreen holds, one per screen; each is the screen's name without "ScreenKey".
    /// </summary>
    private const string EventMenuScreenKey = "EventMenu";
    private const string EventAdminScreenKey = "EventAdmin";
    private const string WelcomeScreenKey = "Welcome";
    private const string TemplateSelectionScreenKey = "TemplateSelection";
    private const string BoothScreenKey = "Booth";
    private const string PhotoLayoutEditorScreenKey = "PhotoLayoutEditor";
    private const string LegacyAdminScreenKey = "LegacyAdmin";
    /// <summary>
    /// Starts at CameraConnectionSnapshot.Empty rather than null, so reading the snapshot before
    /// the first camera check needs no null test.
    /// </summary>
    private CameraConnectionSnapshot _cameraSnapshot = CameraConnectionSnapshot.Empty;
    private readonly CapturePresentationGate _capturePresentation = new();
    /// <summary>
    /// Task.CompletedTask means no background live-view stop is in flight; awaiting it before one
    /// starts returns at once.
    /// </summary>
    private Task _backgroundLiveViewStop = Task.CompletedTask;
    /// <summary>
    /// The rescan Tick reads this field at fire time, so the reason used is whichever one was
    /// stored last before the 1.2 s delay ran out.
    /// </summary>
    private string _pendingCameraRefreshReason = "Thiết bị thay đổi";

    public NavigationState Navigation { get; } = new();

    // ── [PrintColorPreset] ──
    private string _activePrintColorPresetKey = "standard";
    private string _printColorPresetCloudStatusText = "";

    private readonly ObservableCollection<LandaLor.Models.TemplateCard> _filteredLibraryTemplateCards = new();

    // ── [FlipCapture] ──
    private string _flipOriginalPath = "";
    /// <summary>
    /// Starts completed, so awaiting a flip review before any has started returns immediately.
    /// </summary>
    private Task _flipReviewTask = Task.CompletedTask;
    private string _sharingPreviewMode = "Sharing";
    private string _activeSharingPresetKey = "Default";
    private readonly ObservableCollection<string> _installedWindowsPrinters = new();

    /// <summary>
    /// 0.5 places the beauty before/after split at the midpoint.
    /// </summary>
    private double _beautySplitRatio = 0.5;

    // ── [TouchUI] Adaptive Touch Smoother (helper class, không XAML-bound) ──
    private readonly AdaptiveTouchSmoother _welcomeTouchSmoother = new();
    /// <summary>
    /// Each surface (welcome editor, sharing, live overlay) gets its own smoother instance, so
    /// touch history on one never feeds into another.
    /// </summary>
    private readonly AdaptiveTouchSmoother _sharingTouchSmoother   = new();
    private readonly AdaptiveTouchSmoother _liveOverlayTouchSmoother = new();

    public ObservableCollection<TemplateDefinition> Templates { get; } = [];
    public ObservableCollection<TemplateCard> TemplateCards { get; } = [];
    public ObservableCollection<TemplateCard> ActiveTemplateCards { get; } = [];
    public ObservableCollection<BoothThemeDefinition> BoothThemes { get; } = [];
    public ObservableCollection<PhotoEffectDefinition> PhotoEffects { get; } = [];
    public ObservableCollection<DigitalPropItem> DigitalProps { get; } = [];
    public ObservableCollection<TemplatePresetDefinition> TemplatePresets { get; } = [];
    public ObservableCollection<EventDefinition> Events { get; } = [];
    public ObservableCollection<EventDefinition> FilteredEvents { get; } = [];
    public ObservableCollection<TimelineActivityItem> RecentActivities { get; } = [];
    public ObservableCollection<ChartBarItem> HourlyCaptureChart { get; } = [];
    public ObservableCollection<string> DetectedCameraDevices { get; } = [];
    public ObservableCollection<PrinterProfile> DnpProfiles { get; } = [];
    public ObservableCollection<PrinterProfile> EpsonProfiles { get; } = [];
    public ObservableCollection<PhotoCapture> Photos { get; } = [];
    public ObservableCollection<PhotoSlotSelectionModel> PhotoSelectionSlots { get; } = [];
    public ObservableCollection<PhotoThumbnailSelectionModel> AvailablePhotoThumbnails { get; } = [];
    public ObservableCollection<TemplateSlotDraft> CustomSlots { get; } = [];
    private string _eventFilterStatus = "Tất cả";
    private string _selectedNavSection = "Events";
    private string _selectedTemplateCategory = "Tất cả mẫu";
    private string _newEventName = "Sự kiện mới";
    private DateTime _newEventDate = DateTime.Today;
    private string _newEventTime = "14:30";
    private string _newEventLocation = "Hà Nội";
    private string _newEventCustomerName = "";
    private string _newEventCustomerPhone = "";
    private string _newEventKind = "Sự kiện cưới";
    private int _currentShotIndex = 1;
    /// <summary>
    /// The cutout is centred on a 1920 x 1080 screen: left 300 plus width 1320 ends at 1620,
    /// leaving 300 px on the right, and top 40 plus height 1000 ends at 1040, leaving 40 px below.
    /// </summary>
    private Rect _liveViewMaskScreenRect = new Rect(0, 0, 1920, 1080);
    private Rect _liveViewMaskCutoutRect = new Rect(300, 40, 1320, 1000);
    /// <summary>
    /// The border margin's left and top (300, 40) repeat the cutout's X and Y, and the four double
    /// fields repeat the cutout rect, so changing one of them means changing the others too.
    /// </summary>
    private Thickness _liveViewMaskBorderMargin = new Thickness(300, 40, 0, 0);
    private double _liveViewMaskCutoutLeft = 300;
    private double _liveViewMaskCutoutTop = 40;
    private double _liveViewMaskCutoutWidth = 1320;
    private double _liveViewMaskCutoutHeight = 1000;
    private string _liveViewMaskBadgeText = "📷 Khung ảnh 1";

    /// <summary>
    /// Every field starts at -1 or empty, a value that no measured size, shot index or real
    /// template id equals, so the first comparison against these cached inputs cannot match.
    /// </summary>
    private double _lastMaskScreenW = -1;
    private double _lastMaskScreenH = -1;
    private double _lastMaskCamW = -1;
    private double _lastMaskCamH = -1;
    private int _lastMaskShotIndex = -1;
    private string _lastMaskTemplateId = "";

    /// <summary>
    /// The first entry is the default held in _selectedCaptureMode.
    /// </summary>
    public ObservableCollection<string> CaptureModes { get; } =
    [
        "Thông minh: chụp dư 1 tấm + thay tấm xấu",
        "Cố định: chụp đúng số ô trong khung",
        "Thủ công: nhập ảnh rồi ghép khung",
    ];

    /// <summary>
    /// Every label except the first carries its pixel size as width x height; the first takes its
    /// size from the PNG file instead.
    /// </summary>
    public ObservableCollection<string> TemplateSizePresets { get; } =
    [
        "Theo file PNG",
        "DNP 4x6 dọc (2400 x 3600)",
        "DNP 4x6 ngang (3600 x 2400)",
        "DNP vuông 4x4 (2400 x 2400)",
        "DNP strip 2x6 (1200 x 3600)",
        "Epson A4 dọc (1414 x 2000)",
        "Epson A4 ngang (2000 x 1414)",
    ];

    /// <summary>
    /// The first entry is the default held in _selectedLayoutPreset.
    /// </summary>
    public ObservableCollection<string> LayoutPresets { get; } =
    [
        "Theo lưới",
        "2 ảnh dọc",
        "4 ảnh dọc",
        "1 ảnh lớn + 3 ảnh nhỏ",
        "4 ảnh double strip",
    ];

    public ObservableCollection<string> EventSortOptions { get; } =
    [
        "Mới nhất (theo ngày tổ chức)",
        "Cũ nhất (theo ngày tổ chức)",
        "Mới cập nhật",
        "Tên A-Z",
        "Tên Z-A",
        "Tạo mới nhất",
    ];

    public ObservableCollection<string> EventFilterOptions { get; } =
    [
        "Đang sử dụng",
        "Tất cả",
        "Đã lưu trữ",
    ];

    /// <summary>
    /// The first entry is the default held in _newEventKind.
    /// </summary>
    public ObservableCollection<string> EventTypeOptions { get; } =
    [
        "Sự kiện cưới",
        "Sinh nhật",
        "Khai trương",
        "Doanh nghiệp",
        "Trường học",
        "Khác",
    ];

    public ObservableCollection<string> LayoutPositionOptions { get; } =
    [
        "Ẩn",
        "Bên trái",
        "Bên phải",
        "Phía trên",
        "Phía dưới",
    ];

    public ObservableCollection<string> LayoutPreviewModeOptions { get; } =
    [
        "Ô thumbnail từng ảnh",
        "Khung layout thu nhỏ",
    ];

    public ObservableCollection<string> LayoutPreviewSizeOptions { get; } =
    [
        "Nhỏ (140px)",
        "Vừa (180px)",
        "Lớn (220px)",
        "Cực lớn (280px)",
    ];

    public ObservableCollection<string> ButtonPositionOptions { get; } =
    [
        "Tự động",
        "Bên trái",
        "Bên phải",
        "Phía trên",
        "Phía dưới",
        "Tuỳ chỉnh",
    ];

    public ObservableCollection<string> VideoFormatOptions { get; } =
    [
        "MP4",
        "MOV",
        "GIF"
    ];

    /// <summary>
    /// Both printer status pills start with the same gray background, border and foreground
    /// brushes, so neither printer looks connected until its status is set.
    /// </summary>
    private string _printer1StatusText = "RX1: Đang kiểm tra...";
    private WMediaBrush _printer1StatusBg = new SolidColorBrush(System.Windows.Media.Color.FromRgb(243, 244, 246));
    private WMediaBrush _printer1StatusBorder = new SolidColorBrush(System.Windows.Media.Color.FromRgb(229, 231, 235));
    private WMediaBrush _printer1StatusFg = new SolidColorBrush(System.Windows.Media.Color.FromRgb(107, 114, 128));

    private string _printer2StatusText = "L8050: Đang kiểm tra...";
    private WMediaBrush _printer2StatusBg = new SolidColorBrush(System.Windows.Media.Color.FromRgb(243, 244, 246));
    private WMediaBrush _printer2StatusBorder = new SolidColorBrush(System.Windows.Media.Color.FromRgb(229, 231, 235));
    private WMediaBrush _printer2StatusFg = new SolidColorBrush(System.Windows.Media.Color.FromRgb(107, 114, 128));

    private string _printerStatus = "Đang kiểm tra máy in...";
    private string _livePrinter1ModelName = "Chưa kết nối";
    private string _livePrinter1BadgeText = "Chưa kết nối";
    /// <summary>
    /// The printer badges start with the error palette, while the network and cloud badges below
    /// start with the neutral palette.
    /// </summary>
    private WMediaBrush _livePrinter1BadgeBg = StatusPalette.ErrorBackground;
    private WMediaBrush _livePrinter1BadgeBorder = StatusPalette.ErrorBorder;
    private WMediaBrush _livePrinter1BadgeFg = StatusPalette.ErrorForeground;

    private string _livePrinter2ModelName = "Chưa kết nối";
    private string _livePrinter2BadgeText = "Chưa kết nối";
    private WMediaBrush _livePrinter2BadgeBg = StatusPalette.ErrorBackground;
    private WMediaBrush _livePrinter2BadgeBorder = StatusPalette.ErrorBorder;
    private WMediaBrush _livePrinter2BadgeFg = StatusPalette.ErrorForeground;

    private string _livePrinter1Title = "Máy in 1 (Chính)";
    private string _livePrinter2Title = "Máy in 2 (Phụ)";
    private string _printer1Tooltip = "Máy in 1: Chưa kết nối";
    private string _printer2Tooltip = "Máy in 2: Chưa kết nối";
    private string _activePrinter1ButtonText = "In Máy in 1";
    private string _activePrinter2ButtonText = "In Máy in 2";

    private string _livePrinterModelName = "Chưa kết nối";
    private string _livePrinterBadgeText = "Chưa kết nối";
    private WMediaBrush _livePrinterBadgeBg = StatusPalette.ErrorBackground;
    private WMediaBrush _livePrinterBadgeBorder = StatusPalette.ErrorBorder;
    private WMediaBrush _livePrinterBadgeFg = StatusPalette.ErrorForeground;

    private string _liveNetworkName = "Đang kiểm tra...";
    private string _liveNetworkBadgeText = "Đang kiểm tra";
    private WMediaBrush _liveNetworkBadgeBg = StatusPalette.NeutralBackground;
    private WMediaBrush _liveNetworkBadgeBorder = StatusPalette.NeutralBorder;
    private WMediaBrush _liveNetworkBadgeFg = StatusPalette.NeutralForeground;

    private string _liveCloudServerName = "cloud-sync.example";
    private string _liveCloudBadgeText = "Đang kiểm tra";
    private WMediaBrush _liveCloudBadgeBg = StatusPalette.NeutralBackground;
    private WMediaBrush _liveCloudBadgeBorder = StatusPalette.NeutralBorder;
    private WMediaBrush _liveCloudBadgeFg = StatusPalette.NeutralForeground;
    private bool _isDashboardViewActive = true;
    private bool _isBackupViewActive;
    private bool _isEventTemplatesViewActive;
    /// <summary>The template whose configuration the detailed editor is showing, or null.</summary>
    private EventTemplateDefinition? _editingTemplate;
    private EventTemplateDefinition? _selectedEventTemplate;

    public ObservableCollection<EventTemplateDefinition> EventTemplates { get; } = [];
    public ObservableCollection<EventTemplateDefinition> CreateEventTemplateOptions { get; } = [];
    /// <summary>
    /// The 1920 x 1080 stage size matches the default mask screen rect and the welcome canvas
    /// preview size.
    /// </summary>
    private double _boothStageWidth = 1920;
    private double _boothStageHeight = 1080;
    /// <summary>
    /// Print quantity starts at 1, and the quantity modal and its warning both start Collapsed.
    /// </summary>
    private int _printQuantity = 1;
    private Visibility _printQuantityModalVisibility = Visibility.Collapsed;
    private string _printModalTargetPrinterText = "Đang kiểm tra máy in đích...";
    private WMediaBrush _printModalTargetPrinterBg = new SolidColorBrush(System.Windows.Media.Color.FromRgb(241, 245, 249));
    private WMediaBrush _printModalTargetPrinterBorder = new SolidColorBrush(System.Windows.Media.Color.FromRgb(203, 213, 225));
    private WMediaBrush _printModalTargetPrinterFg = new SolidColorBrush(System.Windows.Media.Color.FromRgb(51, 65, 85));
    private string _printModalWarningText = "";
    private Visibility _printModalWarningVisibility = Visibility.Collapsed;
    /// <summary>
    /// Concurrent dictionaries, so image caches can be read and filled from more than one thread;
    /// keys are compared OrdinalIgnoreCase, so keys differing only in letter case share a single
    /// entry.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, BitmapImage> _overlayImageCache = new(StringComparer.OrdinalIgnoreCase);
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, System.Windows.Media.ImageSource> _miniOverlayImageCache = new(StringComparer.OrdinalIgnoreCase);

    public ObservableCollection<GallerySessionItem> RecentSessionFrames { get; } = [];
    public ObservableCollection<GallerySessionRow> RecentSessionRows { get; } = [];
    public ObservableCollection<GalleryPhotoItem> CurrentFrameRawShots { get; } = [];
    public ObservableCollection<GalleryPhotoRow> CurrentFrameRawShotRows { get; } = [];
    public ObservableCollection<RawSessionPhotoItem> SessionRawPhotos { get; } = [];
    private string _qrModalShareUrl = "";
    private string _qrModalSessionTitle = "";
    /// <summary>
    /// The QR modal countdown defaults to 45.
    /// </summary>
    private int _qrModalCountdown = 45;
    private string _securityPinInput = "";
    /// <summary>
    /// One bool per PIN dot, exposed as an observable collection so the XAML updates when dots are
    /// added or changed.
    /// </summary>
    public ObservableCollection<bool> SecurityPinDots { get; } = [];
    private string _beautySampleName = "Ảnh mẫu chuẩn";
    /// <summary>
    /// Filter intensity and the editing intensity both start at 100, alongside the base algorithm
    /// "normal".
    /// </summary>
    private int _selectedFilterIntensity = 100;
    private string _filterEditModalTitle = "Chỉnh sửa bộ lọc màu";
    private string _editingFilterName = "";
    private string _editingFilterDescription = "";
    private int _editingFilterIntensity = 100;
    private string _editingFilterBaseAlgo = "normal";
    private readonly ObservableCollection<FilterPreviewItem> _filterPreviewItems = new();
    private Visibility _filterEditModalVisibility = Visibility.Collapsed;
    public ObservableCollection<CaptureSlotProgressItem> CaptureSlotItems { get; } = [];
    public ObservableCollection<CaptureSlotProgressItem> LiveViewEditorThumbnails { get; } = [];
    private double _welcomeCanvasPreviewWidth = 1920;
    private double _welcomeCanvasPreviewHeight = 1080;
    private string _customScreenAspect = "Auto";
    /// <summary>
    /// Lock object for event saving; any code that saves events under it must take this same
    /// instance.
    /// </summary>
    private readonly object _eventsSaveLock = new();
    public ObservableCollection<EventDefinition> CloneSourceEventOptions { get; } = [];
    public ObservableCollection<EventBackupItem> BackupEvents { get; } = [];
    private string _backupSearchQuery = string.Empty;
    private string _backupFilterKind = "All";
    private string _selectedCameraType = "Sony";
    /// <summary>
    /// DateTime.MinValue makes the first header click always look far away from any earlier click.
    /// </summary>
    private DateTime _lastHeaderClickTime = DateTime.MinValue;

    public string[] EventStatusOptions { get; } =
    [
        "Đang chạy",
        "Sắp diễn ra",
        "Đã hoàn thành"
    ];
    private string _selectedWelcomeWeddingSubTag = "Bride";
    /// <summary>
    /// Concurrent map from a uint key to a ulong value, safe to update from the camera side and the
    /// UI side without extra locking.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<uint, ulong> _pendingCameraProperties = new();

    private bool _editingFilterShowOnKiosk = true;

    public MainWindow()
    {
        // Giữ máy tính và màn hình không ngủ khi booth đang chạy
        try { SetThreadExecutionState(0x80000043u); } catch { }
        // Assigned before InitializeComponent, so the field already points at the mock adapter
        // while the XAML loads.
        _camera = _mockCamera;
        InitializeComponent();
        InitializeCloud();

        // Icon cửa sổ: file .ico trong assets/brand.
        try
        {
            // The icon path is resolved under the application base directory; the icon is set only
            // if the file exists, and any exception is swallowed so a bad icon cannot stop
            // startup.
            var iconPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets", "brand", "app.ico");
            if (System.IO.File.Exists(iconPath))
                Icon = System.Windows.Media.Imaging.BitmapFrame.Create(new Uri(iconPath, UriKind.Absolute));
        }
        catch { }

        // Setting DataContext after InitializeComponent and InitializeCloud makes every XAML
        // binding resolve against this window's own properties from here on.
        DataContext = this;
        // Attaches the same mock adapter that _camera was set to above, keeping the two in step
        // until another adapter is attached.
        AttachCameraAdapter(_mockCamera);
        LoadUiCatalogs();
        InitializeAvailableFonts();

        LiveViewRecorderService.Current.RecordingStateChanged += OnLiveViewRecordingStateChanged;
        // The session lookup is a lambda, so each request reads _sessionStore at call time rather
        // than a copy taken at construction.
        _photoShareServer = new LocalPhotoShareServer(
            sessionId => _sessionStore.GetSession(sessionId),
            ShouldHideBrandOnSharePage);
        // Subscribed before Start further down, so the handler is already in place when the server
        // starts.
        _photoShareServer.SharePageAccessed += OnSharePageAccessed;
        // Stops itself before saving, so a failing SaveEvents does not keep repeating; the
        // exception is written to debug output instead of escaping the dispatcher tick.
        _autoSaveTimer.Tick += (_, _) =>
        {
            _autoSaveTimer.Stop();
            try { SaveEvents(); }
            catch (Exception ex) { Debug.WriteLine($"AutoSaveTimer: {ex.Message}"); }
        };
        // Runs the preview update, then saves events; any save exception is swallowed.
        _beautyDebounceTimer.Tick += (_, _) =>
        {
            _beautyDebounceTimer.Stop();
            UpdateBeautyPreviewAsync();
            try { SaveEvents(); } catch { }
        };
        _filterIntensityDebounceTimer.Tick += (_, _) =>
        {
            _filterIntensityDebounceTimer.Stop();
            ApplyCurrentPhotoEffectAsync();
        };
        // Starts the share server on port 8888, after the page-access handler has been attached.
        _photoShareServer.Start(8888);
        _welcomeSlideTimer.Tick += (_, _) => AdvanceWelcomeSlide();
        _cameraPollTimer.Tick += (_, _) => RefreshCameraConnection(showCurrentStatus: false, reason: "Kiểm tra tự động");
        // One-shot: stops first, then refreshes with whichever reason was stored in
        // _pendingCameraRefreshReason.
        _cameraRescanTimer.Tick += (_, _) =>
        {
            _cameraRescanTimer.Stop();
            RefreshCameraConnection(showCurrentStatus: false, reason: _pendingCameraRefreshReason);
        };
        // Clears the camera notice 5 s after the timer is started, then stops so it clears only
        // once.
        _cameraNoticeTimer.Tick += (_, _) =>
        {
            _cameraNoticeTimer.Stop();
            CameraNoticeText = "";
        };
        _cloudPollTimer.Tick += (_, _) => RefreshLiveDevicesAsync();

        // The resolver searches _allEvents at call time with an OrdinalIgnoreCase id match and
        // returns null when no event matches; it is set before Navigate so the first route can
        // already resolve names.
        Navigation.SetEventNameResolver(eventId => _allEvents.FirstOrDefault(eventDefinition => eventDefinition.Id.Equals(eventId, StringComparison.OrdinalIgnoreCase))?.Name);
        Navigation.Navigate(AppRoute.Events());
        LoadAssets();
        LoadProfiles();
        RefreshDashboardRealData(SelectedEvent);
        TriggerCameraDisconnectAutoHide(4);
        // Window lifecycle handlers are attached last, after all timers and services above are set
        // up.
        Loaded += MainWindow_Loaded;
        Closing += MainWindow_Closing;
        Closed += MainWindow_Closed;
    }
}
