/*
 * Bindable camera, printer and idle-countdown state for the kiosk window, plus the undo/redo
 * history of the welcome-screen editor. Camera and printer properties are worked out from the
 * shared camera adapters and backing fields, and setters raise PropertyChanged, sometimes also for
 * dependent properties, so bindings refresh. A periodic tick compares the time since the last
 * guest interaction with the event's idle limit, shows a five-second warning, and then resets the
 * booth and returns to the welcome or layout screen. Welcome edits call PushWelcomeUndoSnapshot
 * before changing the selected event. Undo and redo swap full snapshots between two capped lists
 * tied to one event id, and the keyboard shortcuts route into the same methods.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Drawing;
using System.IO.Compression;
using System.Net.Http;
using System.Printing;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using LandaLor.Models;
using LandaLor.Services;
using Brush = System.Windows.Media.Brush;

namespace LandaLor
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Three-way status: a connected Sony adapter wins, then a camera that is only seen over
        /// USB by the snapshot, else not connected.
        /// </summary>
        public string CameraStatus => _sonyCamera.IsConnected
            ? "Máy ảnh: Đã kết nối (" + _sonyCamera.ConnectedCameraName + ")"
            : _cameraSnapshot.IsConnected
                ? "Máy ảnh: Đã cắm USB"
                : "Máy ảnh: Chưa kết nối";
        /// <summary>
        /// Reports the camera only when the active adapter is the Sony one and it is connected; any
        /// other adapter, mock or webcam included, gives the not-connected text.
        /// </summary>
        public string CameraAdapterStatus => (_camera == _sonyCamera && _sonyCamera.IsConnected)
            ? "Bộ chụp: Máy ảnh (" + _sonyCamera.ConnectedCameraName + ")"
            : "Bộ chụp: Chưa kết nối máy ảnh";
        /// <summary>
        /// The text depends only on whether the native bridge file is present; when it is, the
        /// resolved bridge path is shown instead of the build hint.
        /// </summary>
        public string CameraSdkSetupHint
        {
            get
            {
                if (!NativeSonyCameraBridge.IsBridgeFileAvailable)
                {
                    return "Chưa có GnSonyBridge.dll. App đã sẵn UI live view/remote; cần build bridge Sony bằng scripts\\build-sony-bridge.ps1.";
                }
                return "Đã thấy bridge: " + NativeSonyCameraBridge.GetBridgePath();
            }
        }
        public string CameraConnectionDetail { get => _cameraConnectionDetail; set => SetProperty(ref _cameraConnectionDetail, value); }
        /// <summary>
        /// A change here also raises CameraNoticeVisibility, because that property is computed from
        /// this text and has no setter of its own.
        /// </summary>
        public string CameraNoticeText { get => _cameraNoticeText; set { if (SetProperty(ref _cameraNoticeText, value)) OnPropertyChanged(nameof(CameraNoticeVisibility)); } }
        public Brush CameraStatusBrush { get => _cameraStatusBrush; set => SetProperty(ref _cameraStatusBrush, value); }
        public Brush CameraNoticeBrush { get => _cameraNoticeBrush; set => SetProperty(ref _cameraNoticeBrush, value); }
        /// <summary>
        /// Hidden on the booth screen and whenever the disconnect alert is visible, so at most one
        /// of the notice and the alert shows at a time.
        /// </summary>
        public Visibility CameraNoticeVisibility =>
            (!string.IsNullOrWhiteSpace(CameraNoticeText) && _activeScreen != BoothScreenKey && CameraDisconnectAlertVisibility != Visibility.Visible)
                ? Visibility.Visible
                : Visibility.Collapsed;

        /// <summary>
        /// Checks run in order: the admin screen or a dismissal hides the alert, and so does the
        /// mock camera. Then the webcam or the Sony adapter is judged, depending on the selection.
        /// A null adapter counts as disconnected.
        /// </summary>
        public Visibility CameraDisconnectAlertVisibility
        {
            get
            {
                if (_activeScreen == EventAdminScreenKey || _cameraDisconnectAlertDismissed) return Visibility.Collapsed;
                if (_camera == _mockCamera || _selectedCameraType == "Mock") return Visibility.Collapsed;

                if (IsWebcamCameraSelected)
                {
                    if (_webcamCamera == null || !_webcamCamera.IsConnected)
                        return Visibility.Visible;
                    return Visibility.Collapsed;
                }

                // Sony
                if (_sonyCamera == null || !_sonyCamera.IsConnected)
                    return Visibility.Visible;
                return Visibility.Collapsed;
            }
        }

        /// <summary>
        /// While an automatic Sony reconnect is running, the alert shows the reconnecting text
        /// instead of the disconnected text.
        /// </summary>
        public string CameraDisconnectAlertText => _isAutoConnectingSony ? "Đang kết nối lại máy ảnh..." : "Đã ngắt kết nối đến máy ảnh";
        
        /// <summary>
        /// Shows only on the booth screen, with Sony selected and not connected; every other
        /// combination collapses the overlay.
        /// </summary>
        public Visibility CameraReconnectingOverlayVisibility
        {
            get
            {
                if (_selectedCameraType != "Sony" || _sonyCamera.IsConnected || _activeScreen != BoothScreenKey)
                    return Visibility.Collapsed;
                return Visibility.Visible;
            }
        }
        /// <summary>
        /// The timer is created once and reused. Each call stops it, sets a new interval and
        /// restarts it, so a second call before the tick pushes the hide time back. The tick stops
        /// the timer, making it one-shot, and marks the alert dismissed.
        /// </summary>
        public void TriggerCameraDisconnectAutoHide(double seconds = 4)
        {
            if (_cameraDisconnectAutoHideTimer == null)
            {
                _cameraDisconnectAutoHideTimer = new System.Windows.Threading.DispatcherTimer();
                _cameraDisconnectAutoHideTimer.Tick += (s, e) =>
                {
                    _cameraDisconnectAutoHideTimer.Stop();
                    // Setting the dismissed flag alone does not refresh the UI; both visibility
                    // properties must be raised because CameraNoticeVisibility depends on the
                    // alert's visibility.
                    _cameraDisconnectAlertDismissed = true;
                    OnPropertyChanged(nameof(CameraDisconnectAlertVisibility));
                    OnPropertyChanged(nameof(CameraNoticeVisibility));
                };
            }
            _cameraDisconnectAutoHideTimer.Stop();
            _cameraDisconnectAutoHideTimer.Interval = TimeSpan.FromSeconds(seconds);
            _cameraDisconnectAutoHideTimer.Start();
        }
        private void DismissCameraDisconnectAlert_Click(object sender, MouseButtonEventArgs e)
        {
            // Marks the mouse event handled so it does not bubble on to handlers on enclosing
            // elements.
            e.Handled = true;
            // Stops any pending auto-hide so the timer cannot fire later on an alert that is
            // already dismissed.
            _cameraDisconnectAutoHideTimer?.Stop();
            _cameraDisconnectAlertDismissed = true;
            OnPropertyChanged(nameof(CameraDisconnectAlertVisibility));
            OnPropertyChanged(nameof(CameraNoticeVisibility));
        }
        private void CameraDisconnectAlert_Click(object sender, MouseButtonEventArgs e)
        {
            // Clearing the dismissed flag lets the alert show again while the reconnect runs, and
            // the five-second auto-hide then dismisses it.
            _cameraDisconnectAlertDismissed = false;
            TriggerCameraDisconnectAutoHide(5);
            RefreshCameraConnection(true, "Bấm kết nối lại máy ảnh");
            TriggerSonyAutoConnect("Máy ảnh");
            // The notifications come last so the bindings read the state left by the refresh and
            // the reconnect request.
            OnPropertyChanged(nameof(CameraDisconnectAlertVisibility));
            OnPropertyChanged(nameof(CameraNoticeVisibility));
        }
        /// <summary>
        /// Converts the event's percentage to a 0–1 ratio, for example 40 gives 0.4. With no
        /// selected event the ratio is 0.
        /// </summary>
        public double WelcomeDimOpacityRatio => (SelectedEvent?.WelcomeDimOpacity ?? 0) / 100.0;
        /// <summary>
        /// NotifyPrintingRedesignProperties runs only when the online flag actually changes; the
        /// same pattern holds for printer 2.
        /// </summary>
        public bool IsPrinter1Online { get => _isPrinter1Online; set { if (SetProperty(ref _isPrinter1Online, value)) NotifyPrintingRedesignProperties(false); } }
        public string Printer1StatusText { get => _printer1StatusText; set => SetProperty(ref _printer1StatusText, value); }
        public Brush Printer1StatusBg { get => _printer1StatusBg; set => SetProperty(ref _printer1StatusBg, value); }
        public Brush Printer1StatusBorder { get => _printer1StatusBorder; set => SetProperty(ref _printer1StatusBorder, value); }
        public Brush Printer1StatusFg { get => _printer1StatusFg; set => SetProperty(ref _printer1StatusFg, value); }
        public bool IsPrinter2Online { get => _isPrinter2Online; set { if (SetProperty(ref _isPrinter2Online, value)) NotifyPrintingRedesignProperties(false); } }
        public string Printer2StatusText { get => _printer2StatusText; set => SetProperty(ref _printer2StatusText, value); }
        public Brush Printer2StatusBg { get => _printer2StatusBg; set => SetProperty(ref _printer2StatusBg, value); }
        public Brush Printer2StatusBorder { get => _printer2StatusBorder; set => SetProperty(ref _printer2StatusBorder, value); }
        public Brush Printer2StatusFg { get => _printer2StatusFg; set => SetProperty(ref _printer2StatusFg, value); }
        public string PrinterStatus { get => _printerStatus; set => SetProperty(ref _printerStatus, value); }
        public string LivePrinter1ModelName { get => _livePrinter1ModelName; set => SetProperty(ref _livePrinter1ModelName, value); }
        public string LivePrinter1BadgeText { get => _livePrinter1BadgeText; set => SetProperty(ref _livePrinter1BadgeText, value); }
        public Brush LivePrinter1BadgeBg { get => _livePrinter1BadgeBg; set => SetProperty(ref _livePrinter1BadgeBg, value); }
        public Brush LivePrinter1BadgeBorder { get => _livePrinter1BadgeBorder; set => SetProperty(ref _livePrinter1BadgeBorder, value); }
        /// <summary>
        /// The dot brush is derived from the foreground brush, so a changed foreground also raises
        /// LivePrinter1BadgeDot.
        /// </summary>
        public Brush LivePrinter1BadgeFg { get => _livePrinter1BadgeFg; set { if (SetProperty(ref _livePrinter1BadgeFg, value)) OnPropertyChanged(nameof(LivePrinter1BadgeDot)); } }
        public Brush LivePrinter1BadgeDot => StatusPalette.DotForForeground(_livePrinter1BadgeFg);
        public string LivePrinter2ModelName { get => _livePrinter2ModelName; set => SetProperty(ref _livePrinter2ModelName, value); }
        public string LivePrinter2BadgeText { get => _livePrinter2BadgeText; set => SetProperty(ref _livePrinter2BadgeText, value); }
        public Brush LivePrinter2BadgeBg { get => _livePrinter2BadgeBg; set => SetProperty(ref _livePrinter2BadgeBg, value); }
        public Brush LivePrinter2BadgeBorder { get => _livePrinter2BadgeBorder; set => SetProperty(ref _livePrinter2BadgeBorder, value); }
        public Brush LivePrinter2BadgeFg { get => _livePrinter2BadgeFg; set { if (SetProperty(ref _livePrinter2BadgeFg, value)) OnPropertyChanged(nameof(LivePrinter2BadgeDot)); } }
        public Brush LivePrinter2BadgeDot => StatusPalette.DotForForeground(_livePrinter2BadgeFg);
        public string LivePrinter1Title { get => _livePrinter1Title; set => SetProperty(ref _livePrinter1Title, value); }
        public string LivePrinter2Title { get => _livePrinter2Title; set => SetProperty(ref _livePrinter2Title, value); }
        public string Printer1Tooltip { get => _printer1Tooltip; set => SetProperty(ref _printer1Tooltip, value); }
        public string Printer2Tooltip { get => _printer2Tooltip; set => SetProperty(ref _printer2Tooltip, value); }
        public string ActivePrinter1ButtonText { get => _activePrinter1ButtonText; set => SetProperty(ref _activePrinter1ButtonText, value); }
        public string ActivePrinter2ButtonText { get => _activePrinter2ButtonText; set => SetProperty(ref _activePrinter2ButtonText, value); }
        public bool IsCloudServerAvailable { get; set; }
        /// <summary>
        /// LiveCameraModelName, LiveCameraBadgeText and LiveCameraBadgeBg share one precedence:
        /// connected Sony, then USB-detected camera, then none. A change to one should be mirrored
        /// in the others so name, text and colour agree.
        /// </summary>
        public string LiveCameraModelName
        {
            get
            {
                if (_sonyCamera != null && _sonyCamera.IsConnected)
                {
                    // A connected camera with a blank name falls back to a generic label rather
                    // than an empty badge.
                    return string.IsNullOrWhiteSpace(_sonyCamera.ConnectedCameraName) ? "Máy ảnh" : _sonyCamera.ConnectedCameraName;
                }
                if (_cameraSnapshot != null && _cameraSnapshot.IsConnected)
                {
                    return string.IsNullOrWhiteSpace(_cameraSnapshot.DisplayName) ? "Máy ảnh (USB)" : _cameraSnapshot.DisplayName;
                }
                return "Chưa kết nối";
            }
        }
        public string LiveCameraBadgeText
        {
            get
            {
                if (_sonyCamera != null && _sonyCamera.IsConnected)
                {
                    return "Đã kết nối";
                }
                if (_cameraSnapshot != null && _cameraSnapshot.IsConnected)
                {
                    return "Đã cắm USB";
                }
                return "Chưa kết nối";
            }
        }
        public Brush LiveCameraBadgeBg
        {
            get
            {
                if (_sonyCamera != null && _sonyCamera.IsConnected)
                {
                    return StatusPalette.SuccessBackground;
                }
                if (_cameraSnapshot != null && _cameraSnapshot.IsConnected)
                {
                    return StatusPalette.WarningBackground;
                }
                return StatusPalette.ErrorBackground;
            }
        }
        /// <summary>
        /// Runs on each timer tick and measures idle time from _lastGuestInteractionUtc; with no
        /// selected event there is no limit, so nothing happens.
        /// </summary>
        private void IdleReturnTimer_Tick(object sender, EventArgs e)
        {
            if (SelectedEvent == null)
                return;

            int limit = SelectedEvent.IdleReturnSeconds;
            // Only the layout-selection screen and an idle booth count down; capturing or choosing
            // photos on the booth screen keeps the guest active.
            bool eligibleScreen = _activeScreen == TemplateSelectionScreenKey ||
                (_activeScreen == BoothScreenKey && !_isCapturing && !_isPhotoSelecting);

            // A disabled limit (zero or negative), an ineligible screen or an open modal resets
            // the idle clock, so the countdown restarts from full once the guest is back on an
            // eligible screen.
            if (limit <= 0 || !eligibleScreen || HasAnyModalOpen)
            {
                ResetGuestIdleTimer();
                return;
            }

            // Không đếm khi đang chụp / đang xử lí
            if (_isCapturing)
            {
                ResetGuestIdleTimer();
                return;
            }

            var elapsed = (DateTime.UtcNow - _lastGuestInteractionUtc).TotalSeconds;
            // Ceiling rounds partial seconds up. With a limit of 60 and 55.2 s elapsed, remaining
            // is ceil(4.8) = 5, so the warning shows 5. At 60.0 s elapsed, remaining is 0 and the
            // return fires.
            int remaining = (int)Math.Ceiling(limit - elapsed);

            if (remaining <= 0)
            {
                // -1 marks that no countdown warning is active; it is cleared before leaving so
                // the warning is not left showing on the next screen.
                _idleRemainingWarningSeconds = -1;
                OnPropertyChanged(nameof(IdleCountdownWarningVisibility));
                OnPropertyChanged(nameof(IdleCountdownWarningText));
                // Restarting the idle clock here means the screen reached by the return starts a
                // fresh countdown instead of firing again on the next tick.
                _lastGuestInteractionUtc = DateTime.UtcNow;
                if (_activeScreen == BoothScreenKey)
                    ResetBoothSessionState(clearTemplateCard: false);
                if (SelectedEvent.WelcomeScreenEnabled)
                {
                    SetActiveScreen(WelcomeScreenKey, false);
                    WorkflowStage = "Chạm để bắt đầu";
                    WorkflowStageDetail = "Đã tự động quay về màn hình chờ do không có thao tác.";
                }
                else
                {
                    ShowTemplateSelection();
                }

                return;
            }

            // Inside the last five seconds, notifications fire only when the whole-second value
            // changes, not on every tick.
            if (remaining <= 5)
            {
                if (_idleRemainingWarningSeconds != remaining)
                {
                    _idleRemainingWarningSeconds = remaining;
                    OnPropertyChanged(nameof(IdleCountdownWarningVisibility));
                    OnPropertyChanged(nameof(IdleCountdownWarningText));
                }
            }
            else if (_idleRemainingWarningSeconds != -1)
            {
                _idleRemainingWarningSeconds = -1;
                OnPropertyChanged(nameof(IdleCountdownWarningVisibility));
                OnPropertyChanged(nameof(IdleCountdownWarningText));
            }
        }
        /// <summary>
        /// The event the undo history was built for, whether a snapshot is being applied (pushes
        /// are ignored meanwhile) and the reason of the last coalescing push.
        /// </summary>
        private string? _welcomeHistoryEventId;
        private bool _welcomeRestoringHistory;
        private string? _lastCoalesceReason;

        /// <summary>
        /// Undo and redo are available only when the history belongs to the selected event. After
        /// switching events, and before EnsureWelcomeHistoryMatchesEvent runs, both stay disabled
        /// rather than applying another event's snapshots.
        /// </summary>
        public bool CanWelcomeUndo => SelectedEvent != null
                                     && string.Equals(_welcomeHistoryEventId, SelectedEvent.Id, StringComparison.Ordinal)
                                     && _welcomeUndoStack.Count > 0;

        public bool CanWelcomeRedo => SelectedEvent != null
                                     && string.Equals(_welcomeHistoryEventId, SelectedEvent.Id, StringComparison.Ordinal)
                                     && _welcomeRedoStack.Count > 0;

        /// <summary>
        /// Unavailable undo and redo buttons are dimmed to 0.38 opacity instead of being hidden.
        /// </summary>
        public double WelcomeUndoOpacity => CanWelcomeUndo ? 1.0 : 0.38;
        public double WelcomeRedoOpacity => CanWelcomeRedo ? 1.0 : 0.38;

        private void NotifyWelcomeUndoRedoStates()
        {
            OnPropertyChanged(nameof(CanWelcomeUndo));
            OnPropertyChanged(nameof(CanWelcomeRedo));
            OnPropertyChanged(nameof(WelcomeUndoOpacity));
            OnPropertyChanged(nameof(WelcomeRedoOpacity));
        }

        /// <summary>
        /// Both lists are cleared whenever the selected event id differs from the one the history
        /// was built for. A null event id is stored too, so the history is tied to "no event" until
        /// an event is chosen.
        /// </summary>
        private void EnsureWelcomeHistoryMatchesEvent()
        {
            var id = SelectedEvent?.Id;
            if (!string.Equals(_welcomeHistoryEventId, id, StringComparison.Ordinal))
            {
                _welcomeUndoStack.Clear();
                _welcomeRedoStack.Clear();
                _welcomeHistoryEventId = id;
                // Clearing the coalesce reason stops the first edit on the new event from being
                // merged into a timestamp left over from the old one.
                _lastCoalesceReason = null;
                NotifyWelcomeUndoRedoStates();
            }
        }

        /// <summary>
        /// Copies every welcome-editor and admin-lock setting of the event into one immutable
        /// snapshot tagged with the reason. A new welcome property must be added here, to
        /// ApplyWelcomeSnapshot and to WelcomeEditorSnapshot, or undo will not restore it.
        /// </summary>
        private static WelcomeEditorSnapshot CaptureWelcomeSnapshot(LandaLor.Models.EventDefinition ev, string reason)
        {
            return new WelcomeEditorSnapshot(
                reason, ev.EventKind, ev.WelcomeThemeKey,
                ev.WelcomeTitle, ev.WelcomeSubtitle, ev.WelcomeBrideName, ev.WelcomeAmpText, ev.WelcomeGroomName, ev.WelcomeDateText, ev.WelcomeCtaText,
                ev.WelcomeTitleOffsetX, ev.WelcomeTitleOffsetY, ev.WelcomeSubtitleOffsetX, ev.WelcomeSubtitleOffsetY,
                ev.WelcomeBrideOffsetX, ev.WelcomeBrideOffsetY, ev.WelcomeAmpOffsetX, ev.WelcomeAmpOffsetY,
                ev.WelcomeGroomOffsetX, ev.WelcomeGroomOffsetY, ev.WelcomeDateOffsetX, ev.WelcomeDateOffsetY,
                ev.WelcomeCtaOffsetX, ev.WelcomeCtaOffsetY,
                ev.WelcomeTitleFontSize, ev.WelcomeSubtitleFontSize, ev.WelcomeBrideFontSize, ev.WelcomeAmpFontSize,
                ev.WelcomeGroomFontSize, ev.WelcomeDateFontSize, ev.WelcomeCtaFontSize,
                ev.WelcomeTitleFontFamily, ev.WelcomeSubtitleFontFamily, ev.WelcomeBrideFontFamily, ev.WelcomeAmpFontFamily,
                ev.WelcomeGroomFontFamily, ev.WelcomeDateFontFamily, ev.WelcomeCtaFontFamily,
                ev.WelcomeTitleFontWeight, ev.WelcomeSubtitleFontWeight, ev.WelcomeBrideFontWeight, ev.WelcomeAmpFontWeight,
                ev.WelcomeGroomFontWeight, ev.WelcomeDateFontWeight, ev.WelcomeCtaFontWeight,
                ev.WelcomeTitleFontItalic, ev.WelcomeSubtitleFontItalic, ev.WelcomeBrideFontItalic, ev.WelcomeAmpFontItalic,
                ev.WelcomeGroomFontItalic, ev.WelcomeDateFontItalic, ev.WelcomeCtaFontItalic,
                ev.WelcomeTitleFontUnderline, ev.WelcomeSubtitleFontUnderline, ev.WelcomeBrideFontUnderline, ev.WelcomeAmpFontUnderline,
                ev.WelcomeGroomFontUnderline, ev.WelcomeDateFontUnderline, ev.WelcomeCtaFontUnderline,
                ev.WelcomeTitleColor, ev.WelcomeSubtitleColor, ev.WelcomeBrideColor, ev.WelcomeAmpColor, ev.WelcomeGroomColor,
                ev.WelcomeDateColor, ev.WelcomeCtaColor,
                ev.WelcomeShowTitle, ev.WelcomeShowSubtitle, ev.WelcomeShowBride, ev.WelcomeShowAmp, ev.WelcomeShowGroom,
                ev.WelcomeShowDate, ev.WelcomeShowCta, ev.WelcomeShowRecentAlbum, ev.WelcomeRecentAlbumCorner,
                ev.WelcomeRecentAlbumWidth, ev.WelcomeRecentAlbumHeight, ev.WelcomeRecentAlbumOffsetX, ev.WelcomeRecentAlbumOffsetY,
                ev.WelcomeRecentAlbumRotation,
                ev.AdminLockCorner, ev.AdminLockSize, ev.AdminLockOffsetX, ev.AdminLockOffsetY, ev.AdminLockRotation,
                ev.AdminLockOpacity);
        }

        /// <summary>
        /// Writes each snapshot field back onto the event in place; it raises no notifications
        /// itself, so callers refresh the bindings afterwards.
        /// </summary>
        private static void ApplyWelcomeSnapshot(LandaLor.Models.EventDefinition ev, WelcomeEditorSnapshot s)
        {
            ev.EventKind = s.EventKind;
            ev.WelcomeThemeKey = s.WelcomeThemeKey;
            ev.WelcomeTitle = s.Title;
            ev.WelcomeSubtitle = s.Subtitle;
            ev.WelcomeBrideName = s.Bride;
            ev.WelcomeAmpText = s.Amp;
            ev.WelcomeGroomName = s.Groom;
            ev.WelcomeDateText = s.DateText;
            ev.WelcomeCtaText = s.Cta;
            ev.WelcomeTitleOffsetX = s.TitleX;
            ev.WelcomeTitleOffsetY = s.TitleY;
            ev.WelcomeSubtitleOffsetX = s.SubX;
            ev.WelcomeSubtitleOffsetY = s.SubY;
            ev.WelcomeBrideOffsetX = s.BrideX;
            ev.WelcomeBrideOffsetY = s.BrideY;
            ev.WelcomeAmpOffsetX = s.AmpX;
            ev.WelcomeAmpOffsetY = s.AmpY;
            ev.WelcomeGroomOffsetX = s.GroomX;
            ev.WelcomeGroomOffsetY = s.GroomY;
            ev.WelcomeDateOffsetX = s.DateX;
            ev.WelcomeDateOffsetY = s.DateY;
            ev.WelcomeCtaOffsetX = s.CtaX;
            ev.WelcomeCtaOffsetY = s.CtaY;
            ev.WelcomeTitleFontSize = s.TitleSize;
            ev.WelcomeSubtitleFontSize = s.SubSize;
            ev.WelcomeBrideFontSize = s.BrideSize;
            ev.WelcomeAmpFontSize = s.AmpSize;
            ev.WelcomeGroomFontSize = s.GroomSize;
            ev.WelcomeDateFontSize = s.DateSize;
            ev.WelcomeCtaFontSize = s.CtaSize;
            ev.WelcomeTitleFontFamily = s.TitleFont;
            ev.WelcomeSubtitleFontFamily = s.SubFont;
            ev.WelcomeBrideFontFamily = s.BrideFont;
            ev.WelcomeAmpFontFamily = s.AmpFont;
            ev.WelcomeGroomFontFamily = s.GroomFont;
            ev.WelcomeDateFontFamily = s.DateFont;
            ev.WelcomeCtaFontFamily = s.CtaFont;
            ev.WelcomeTitleFontWeight = s.TitleWeight;
            ev.WelcomeSubtitleFontWeight = s.SubWeight;
            ev.WelcomeBrideFontWeight = s.BrideWeight;
            ev.WelcomeAmpFontWeight = s.AmpWeight;
            ev.WelcomeGroomFontWeight = s.GroomWeight;
            ev.WelcomeDateFontWeight = s.DateWeight;
            ev.WelcomeCtaFontWeight = s.CtaWeight;
            ev.WelcomeTitleFontItalic = s.TitleItalic;
            ev.WelcomeSubtitleFontItalic = s.SubItalic;
            ev.WelcomeBrideFontItalic = s.BrideItalic;
            ev.WelcomeAmpFontItalic = s.AmpItalic;
            ev.WelcomeGroomFontItalic = s.GroomItalic;
            ev.WelcomeDateFontItalic = s.DateItalic;
            ev.WelcomeCtaFontItalic = s.CtaItalic;
            ev.WelcomeTitleFontUnderline = s.TitleUnderline;
            ev.WelcomeSubtitleFontUnderline = s.SubUnderline;
            ev.WelcomeBrideFontUnderline = s.BrideUnderline;
            ev.WelcomeAmpFontUnderline = s.AmpUnderline;
            ev.WelcomeGroomFontUnderline = s.GroomUnderline;
            ev.WelcomeDateFontUnderline = s.DateUnderline;
            ev.WelcomeCtaFontUnderline = s.CtaUnderline;
            ev.WelcomeTitleColor = s.TitleColor;
            ev.WelcomeSubtitleColor = s.SubColor;
            ev.WelcomeBrideColor = s.BrideColor;
            ev.WelcomeAmpColor = s.AmpColor;
            ev.WelcomeGroomColor = s.GroomColor;
            ev.WelcomeDateColor = s.DateColor;
            ev.WelcomeCtaColor = s.CtaColor;
            ev.WelcomeShowTitle = s.ShowTitle;
            ev.WelcomeShowSubtitle = s.ShowSub;
            ev.WelcomeShowBride = s.ShowBride;
            ev.WelcomeShowAmp = s.ShowAmp;
            ev.WelcomeShowGroom = s.ShowGroom;
            ev.WelcomeShowDate = s.ShowDate;
            ev.WelcomeShowCta = s.ShowCta;
            ev.WelcomeShowRecentAlbum = s.ShowAlbum;
            ev.WelcomeRecentAlbumCorner = s.AlbumCorner;
            ev.WelcomeRecentAlbumWidth = s.AlbumW;
            ev.WelcomeRecentAlbumHeight = s.AlbumH;
            ev.WelcomeRecentAlbumOffsetX = s.AlbumX;
            ev.WelcomeRecentAlbumOffsetY = s.AlbumY;
            ev.WelcomeRecentAlbumRotation = s.AlbumRot;
            ev.AdminLockCorner = s.LockCorner;
            ev.AdminLockSize = s.LockSize;
            ev.AdminLockOffsetX = s.LockX;
            ev.AdminLockOffsetY = s.LockY;
            ev.AdminLockRotation = s.LockRot;
            ev.AdminLockOpacity = s.LockOpacity;
        }

        /// <summary>Gọi trước mỗi thao tác thay đổi sự kiện đang sửa trên tab Welcome (undo).</summary>
        /// <param name="coalesce">True: gộp liên tiếp nếu cùng lý do trong 750 ms (vd. gõ từng ký tự).</param>
        public void PushWelcomeUndoSnapshot(string reason, bool coalesce = false)
        {
            // Pushes are ignored while a snapshot is being applied, so changes made during undo or
            // redo never add new history entries.
            if (_welcomeRestoringHistory || SelectedEvent == null)
                return;
            EnsureWelcomeHistoryMatchesEvent();

            var now = DateTime.UtcNow;
            // Coalescing merges a run of edits with the same reason. Each skipped push refreshes
            // the timestamp, so typing at 0, 500 and 1000 ms keeps one snapshot. A push at 2000
            // ms, 1000 ms after the last, records a new one.
            if (coalesce && string.Equals(_lastCoalesceReason, reason, StringComparison.Ordinal))
            {
                if ((now - _lastCoalesceUtc).TotalMilliseconds < 750)
                {
                    _lastCoalesceUtc = now;
                    return;
                }
            }

            // The snapshot holds the state before the edit. Above 50 entries the oldest, at index
            // 0, is dropped.
            _welcomeUndoStack.Add(CaptureWelcomeSnapshot(SelectedEvent, reason));
            if (_welcomeUndoStack.Count > 50)
                _welcomeUndoStack.RemoveAt(0);

            // A new edit starts a new branch, so anything that could have been redone is
            // discarded.
            _welcomeRedoStack.Clear();
            // Only coalescing pushes remember their reason, so a plain push always breaks a
            // running merge.
            _lastCoalesceReason = coalesce ? reason : null;
            _lastCoalesceUtc = now;
            NotifyWelcomeUndoRedoStates();
            // Reasons starting with the two template prefixes skip the cloud save; every other
            // committed edit schedules one.
            if (!reason.StartsWith("Áp dụng mẫu", StringComparison.Ordinal) &&
                !reason.StartsWith("Đưa mẫu", StringComparison.Ordinal))
            {
                // Đồng bộ mẫu lên cloud sau khi commit.
                ScheduleWelcomePresetCloudSave();
            }
        }

        private void WelcomeUndo_Click(object sender, RoutedEventArgs e)
        {
            PerformWelcomeUndo();
        }

        private void WelcomeRedo_Click(object sender, RoutedEventArgs e)
        {
            PerformWelcomeRedo();
        }

        /// <summary>
        /// Pops the newest undo snapshot and pushes the current state onto the redo list with the
        /// same reason, so redo returns exactly here. The return value tells the shortcut handler
        /// whether the key was used.
        /// </summary>
        private bool PerformWelcomeUndo()
        {
            if (!CanWelcomeUndo || SelectedEvent == null)
                return false;

            var snapshot = _welcomeUndoStack[^1];
            _welcomeUndoStack.RemoveAt(_welcomeUndoStack.Count - 1);
            _welcomeRedoStack.Add(CaptureWelcomeSnapshot(SelectedEvent, snapshot.Reason));

            // The flag is set inside try/finally so it is cleared even if a refresh throws;
            // otherwise every later push would be ignored.
            _welcomeRestoringHistory = true;
            try
            {
                // After the snapshot is applied, the theme, text, font-style and inspector
                // bindings are raised, the on-canvas gizmo is updated now and again after layout,
                // and an auto-save is requested.
                ApplyWelcomeSnapshot(SelectedEvent, snapshot);
                NotifyWelcomeQuickThemeStates();
                NotifyWelcomeTextProperties();
                NotifyWelcomeFontStyleProperties();
                NotifyActiveWelcomeInspectorProperties();
                UpdateWelcomeGizmo();
                QueueWelcomeGizmoPostLayoutRefresh();
                RequestAutoSaveEvents();
            }
            finally
            {
                _welcomeRestoringHistory = false;
            }

            // Clearing the coalesce reason makes the first edit after an undo record its own
            // snapshot instead of merging into the earlier run.
            _lastCoalesceReason = null;
            NotifyWelcomeUndoRedoStates();
            ScheduleWelcomePresetCloudSave();
            StatusText = "Đã hoàn tác: " + snapshot.Reason;
            return true;
        }

        /// <summary>
        /// Mirror of PerformWelcomeUndo: pops from the redo list and saves the current state onto
        /// the undo list under the same reason.
        /// </summary>
        private bool PerformWelcomeRedo()
        {
            if (!CanWelcomeRedo || SelectedEvent == null)
                return false;

            var snapshot = _welcomeRedoStack[^1];
            _welcomeRedoStack.RemoveAt(_welcomeRedoStack.Count - 1);
            _welcomeUndoStack.Add(CaptureWelcomeSnapshot(SelectedEvent, snapshot.Reason));

            _welcomeRestoringHistory = true;
            try
            {
                ApplyWelcomeSnapshot(SelectedEvent, snapshot);
                NotifyWelcomeQuickThemeStates();
                NotifyWelcomeTextProperties();
                NotifyWelcomeFontStyleProperties();
                NotifyActiveWelcomeInspectorProperties();
                UpdateWelcomeGizmo();
                QueueWelcomeGizmoPostLayoutRefresh();
                RequestAutoSaveEvents();
            }
            finally
            {
                _welcomeRestoringHistory = false;
            }

            _lastCoalesceReason = null;
            NotifyWelcomeUndoRedoStates();
            ScheduleWelcomePresetCloudSave();
            StatusText = "Đã làm lại: " + snapshot.Reason;
            return true;
        }

        /// <summary>
        /// Handles the shortcuts only on the first tab of the event-admin screen and never while a
        /// TextBox has focus, which leaves Ctrl+Z inside text fields to the box itself.
        /// </summary>
        private bool TryHandleWelcomeEditorShortcut(KeyEventArgs e)
        {
            if (_activeScreen != EventAdminScreenKey || EventAdminTabs?.SelectedIndex != 0)
                return false;

            if (Keyboard.FocusedElement is TextBox)
                return false;

            if ((Keyboard.Modifiers & ModifierKeys.Control) != ModifierKeys.Control)
                return false;

            // Ctrl+Z undoes and Ctrl+Shift+Z redoes. Ctrl+Y redoes whether or not Shift is held.
            // Any other key returns false so the caller can handle it.
            bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;
            if (e.Key == Key.Z)
                return shift ? PerformWelcomeRedo() : PerformWelcomeUndo();
            if (e.Key == Key.Y)
                return PerformWelcomeRedo();
            return false;
        }

    }
}
