/*
 * Bridges the kiosk window to its hardware. A Win32 message hook turns unmodified key presses into
 * shortcuts for each screen and reacts to USB device arrival and removal. Camera scans become
 * status text, brushes and poll intervals. When a USB camera is seen but the adapter is not yet
 * connected, a background connect is started. Scans and connects run on the thread pool, and every
 * bound property is written back through the Dispatcher. Flags changed with Interlocked, plus
 * plain UI-thread flags, keep each async path to one run at a time, while a separate refresh fills
 * the printer, network and cloud badges.
 */
using System;
using System.Linq;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Drawing = System.Drawing;
using WpfColors = System.Windows.Media.Color;
using QRCoder;
using System.Windows.Media.Media3D;

using LandaLor.Models;
using LandaLor.Services;

namespace LandaLor;

public partial class MainWindow : Window, System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// 1 while a device removal or arrival is being checked, or a live-device refresh runs; set
    /// and cleared with Interlocked.
    /// </summary>
    private int _isProcessingDeviceRemoval;
    private int _isProcessingDeviceArrival;
    private int _isRefreshingLiveDevices;

    /// <summary>
    /// Window procedure hook that handles key-down and device-change messages. Setting handled and
    /// returning zero stops WPF from processing a key any further. Every other message falls
    /// through with handled left untouched.
    /// </summary>
    private nint WindowMessageHook(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        // Keys are handled here only if no earlier hook has handled them, and only while the
        // welcome, template or booth screen is active. On every other screen, keys reach the
        // normal WPF input path.
        if (msg == 0x0100 && !handled && (_activeScreen == WelcomeScreenKey || _activeScreen == TemplateSelectionScreenKey || _activeScreen == BoothScreenKey)) // WM_KEYDOWN
        {
            // Shortcuts fire only when no element has keyboard focus, so typing into a focused
            // control is never hijacked. Focusing the window first means later key presses are
            // routed to it.
            if (System.Windows.Input.Keyboard.FocusedElement == null)
            {
                System.Windows.Input.Keyboard.Focus(this);
                // Bit 30 of lParam is the Win32 previous-key-state flag, which is set on
                // auto-repeat. Holding a key therefore triggers its action once, not once per
                // repeat.
                bool isRepeat = (lParam.ToInt64() & 0x40000000) != 0;
                // Any held Ctrl, Alt, Shift or Windows key disables every shortcut below.
                if (!isRepeat && System.Windows.Input.Keyboard.Modifiers == ModifierKeys.None)
                {
                    int vkCode = wParam.ToInt32();
                    
                    // LAYER 1: LandaLor Global Key Shortcuts for Welcome, Setup, and Booth
                    if (_activeScreen == BoothScreenKey && !_isSecurityPinModalOpen && !_isPhotoLightboxOpen)
                    {
                        // On the booth screen, PageDown and Escape act the same way. They are
                        // ignored while the PIN modal or the photo lightbox is open, because the
                        // outer condition excludes those states.
                        if (vkCode == 0x22 || vkCode == 0x1B) // VK_NEXT, VK_ESCAPE
                        {
                            HandleBoothEscapeKey();
                            handled = true;
                            return IntPtr.Zero;
                        }
                        else if (vkCode == 0x21) // VK_PRIOR
                        {
                            // Recording toggles only during an active capture, before the review
                            // actions appear, outside photo selection, and only when the selected
                            // event allows live-view recording.
                            if (_isCapturing && BoothReviewActionsVisibility != Visibility.Visible && !_isPhotoSelecting)
                            {
                                if (SelectedEvent?.LiveViewRecordingEnabled == true)
                                    ToggleLiveViewRecord_Click(this, new RoutedEventArgs());
                            }
                            // The key is marked handled even when the recording conditions fail,
                            // so PageUp never falls through to other controls.
                            handled = true;
                            return IntPtr.Zero;
                        }
                        else if (vkCode == 0x09) // VK_TAB
                        {
                            TriggerBoothTabAction();
                            handled = true;
                            return IntPtr.Zero;
                        }
                    }
                    else if (_activeScreen == TemplateSelectionScreenKey && !HasBlockingGuestModalOpen)
                    {
                        if (vkCode == 0x1B || vkCode == 0x22) // VK_ESCAPE, VK_NEXT
                        {
                            BackToWelcome_Click(this, new RoutedEventArgs());
                            handled = true;
                            return IntPtr.Zero;
                        }
                        else if (vkCode == 0x21) // VK_PRIOR
                        {
                            if (ActiveTemplateCards.Count > 0)
                            {
                                // Advances the carousel and wraps at the end. For example, with 4
                                // cards and index 3, (3 + 1) % 4 gives 0, so the first card comes
                                // back.
                                int nextIdx = (_currentCarouselIndex + 1) % ActiveTemplateCards.Count;
                                AnimateCarouselToIndex(nextIdx, false);
                            }
                            handled = true;
                            return IntPtr.Zero;
                        }
                        else if (vkCode == 0x0D) // VK_RETURN
                        {
                            if (ActiveTemplateCards.Count > 0)
                            {
                                // Clamping keeps a stale index inside the list. With 3 cards and
                                // an index left at 7, the clamp gives 2, the last card.
                                int safeIndex = Math.Clamp(_currentCarouselIndex, 0, ActiveTemplateCards.Count - 1);
                                SelectedTemplateCard = ActiveTemplateCards[safeIndex];
                            }
                            // Continue runs even when there are no cards, in which case
                            // SelectedTemplateCard keeps whatever value it already had.
                            ContinueFromTemplateSelection_Click(this, new RoutedEventArgs());
                            handled = true;
                            return IntPtr.Zero;
                        }
                    }
                    else if (_activeScreen == WelcomeScreenKey && !HasBlockingGuestModalOpen)
                    {
                        if (vkCode == 0x09 || vkCode == 0x0D) // VK_TAB, VK_RETURN
                        {
                            // The first Tab or Enter only closes the fullscreen preview if one is
                            // open. A second press is needed to move on.
                            if (!HandleWelcomeFullscreenPreviewExit())
                            {
                                // The mode is set and template selection opens only after
                                // CheckLicense passes. A failed check still consumes the key.
                                if (CheckLicense())
                                {
                                    SelectedMode = "Chụp ảnh"; // Mặc định chọn Photo Booth
                                    ShowTemplateSelection();
                                }
                            }
                            handled = true;
                            return IntPtr.Zero;
                        }
                    }
                }
            }
        }
        // Device-change messages are processed whether or not the key logic ran, and on any
        // screen.
        if (msg == CameraConnectionMonitor.WmDeviceChange)
        {
            int n = wParam.ToInt32();
            // The description of the change is stored on every device message, before the arrival
            // and removal checks, so the latest event always wins.
            _pendingCameraRefreshReason = CameraConnectionMonitor.DescribeDeviceChange(n);

            if (n == CameraConnectionMonitor.DbtDeviceRemoveComplete)
            {
                // CompareExchange lets only one removal task run at a time. Removal messages that
                // arrive while one is in flight start no task, although the rescan timer below
                // still restarts.
                if (Interlocked.CompareExchange(ref _isProcessingDeviceRemoval, 1, 0) == 0)
                {
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            // The short wait gives Windows time to drop the device from its list,
                            // so Scan reflects the removal.
                            await Task.Delay(250);
                            var snap = _cameraMonitor.Scan();
                            // The adapter is marked disconnected only if the rescan confirms that
                            // the camera is gone. Removing some other USB device leaves the camera
                            // alone.
                            if (!snap.IsConnected)
                            {
                                // Fire immediate simulated disconnect event in SonyCameraService
                                _sonyCamera.MarkDisconnected("Rút dây USB máy ảnh");
                                
                                // RefreshCameraConnection touches bound properties, so it is
                                // marshalled to the UI thread from this thread-pool task.
                                await Dispatcher.InvokeAsync(() =>
                                {
                                    RefreshCameraConnection(showCurrentStatus: false, reason: "Cáp USB máy ảnh vừa rút ra");
                                });
                            }
                        }
                        catch { }
                        finally
                        {
                            // The flag is cleared in finally, so an exception or a connected
                            // result still allows later removals to be processed.
                            Interlocked.Exchange(ref _isProcessingDeviceRemoval, 0);
                        }
                    });
                }
            }
            else if (n == CameraConnectionMonitor.DbtDeviceArrival)
            {
                if (Interlocked.CompareExchange(ref _isProcessingDeviceArrival, 1, 0) == 0)
                {
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            // Arrival waits longer than removal, giving the newly plugged device
                            // time to enumerate before the scan.
                            await Task.Delay(700);
                            var snap = _cameraMonitor.Scan();
                            if (snap.IsConnected)
                            {
                                await Dispatcher.InvokeAsync(() =>
                                {
                                    RefreshCameraConnection(showCurrentStatus: false, reason: "Cắm cáp USB máy ảnh");
                                });
                            }
                        }
                        catch { }
                        finally
                        {
                            Interlocked.Exchange(ref _isProcessingDeviceArrival, 0);
                        }
                    });
                }
            }

            // Stopping and then starting the timer restarts its countdown, so a burst of device
            // messages pushes the rescan back until the burst ends.
            _cameraRescanTimer.Stop();
            _cameraRescanTimer.Start();
        }
        return IntPtr.Zero;
    }
    /// <summary>
    /// Scans the camera devices off the UI thread and applies the result. It is called from the
    /// device hook and presumably from the timers.
    /// </summary>
    private async void RefreshCameraConnection(bool showCurrentStatus = false, string reason = "Kiểm tra tự động")
    {
        // This is a plain bool guard with no Interlocked. It relies on every caller entering on
        // the UI thread, since the flag is only set and cleared there around the await.
        if (_isCheckingCamera) return;
        _isCheckingCamera = true;
        
        try
        {
            // Only the scan runs on the thread pool. After the await, ApplyCameraSnapshot
            // continues on the UI thread.
            var snapshot = await Task.Run(() => _cameraMonitor.Scan());
            ApplyCameraSnapshot(snapshot, showCurrentStatus, reason);
        }
        catch (Exception ex)
        {
            // A failed scan sets a red status and a warning notice but leaves the previous
            // snapshot in place.
            CameraConnectionDetail = $"Không kiểm tra được máy ảnh: {ex.Message}";
            CameraStatusBrush = new SolidColorBrush(WpfColors.FromRgb(217, 54, 114));
            ShowCameraNotice("Không kiểm tra được trạng thái máy ảnh.", isWarning: true);
        }
        finally
        {
            _isCheckingCamera = false;
        }
    }
    /// <summary>
    /// Turns a device scan into UI state. It decides among three cases: adapter and USB both
    /// present, USB present but adapter not connected, or nothing found. It may also start an
    /// auto-connect or fall back to a webcam on the first scan.
    /// </summary>
    private void ApplyCameraSnapshot(CameraConnectionSnapshot snapshot, bool showCurrentStatus, string reason)
    {
        // The old snapshot and the has-snapshot flag are read before they are overwritten, so the
        // disconnect transition below can compare them.
        var previous = _cameraSnapshot;
        var hadPreviousSnapshot = _hasCameraSnapshot;
        _cameraSnapshot = snapshot;
        _hasCameraSnapshot = true;

        DetectedCameraDevices.Clear();
        foreach (var device in snapshot.Devices) DetectedCameraDevices.Add(device.Summary);
        // A placeholder line stands in for an empty device list, so the list is never blank.
        if (DetectedCameraDevices.Count == 0) DetectedCameraDevices.Add("Chưa phát hiện A7IV/A7C trong thiết bị Windows.");

        // Ready only when both the adapter and Windows report the camera. The poll interval then
        // relaxes to 15 seconds, while the two states below poll every 3 seconds to catch changes
        // sooner.
        if (_sonyCamera.IsConnected && snapshot.IsConnected)
        {
            CameraConnectionDetail = $"Máy ảnh ({_sonyCamera.ConnectedCameraName}) đã kết nối thành công và sẵn sàng chụp.";
            CameraStatusBrush = StatusPalette.SuccessDot;
            _cameraPollTimer.Interval = TimeSpan.FromSeconds(15);
        }
        else if (snapshot.IsConnected)
        {
            CameraConnectionDetail = $"Windows đã nhận USB ({snapshot.DisplayName}). Đang tự động kết nối...";
            CameraStatusBrush = StatusPalette.WarningDot;
            _cameraPollTimer.Interval = TimeSpan.FromSeconds(3);
        }
        else
        {
            // If USB no longer shows the camera, the adapter is forced to disconnected so its
            // state cannot outlive the hardware.
            if (_sonyCamera.IsConnected)
            {
                _sonyCamera.MarkDisconnected("Không thấy thiết bị USB máy ảnh");
            }
            CameraConnectionDetail = "Chưa phát hiện máy ảnh. Vui lòng bật nguồn máy ảnh, cắm cáp USB và chọn chế độ PC Remote.";
            CameraStatusBrush = StatusPalette.ErrorDot;
            _cameraPollTimer.Interval = TimeSpan.FromSeconds(3);
        }

        // These computed properties depend on the adapter and the snapshot, so they are re-raised
        // after both have changed.
        OnPropertyChanged(nameof(CameraStatus));
        OnPropertyChanged(nameof(CameraAdapterStatus));
        OnPropertyChanged(nameof(LiveCameraModelName));
        OnPropertyChanged(nameof(LiveCameraBadgeText));
        OnPropertyChanged(nameof(LiveCameraBadgeBg));
        OnPropertyChanged(nameof(LiveCameraBadgeBorder));
        OnPropertyChanged(nameof(LiveCameraBadgeFg));
        OnPropertyChanged(nameof(LiveCameraBadgeDot));
        OnPropertyChanged(nameof(CameraDisconnectAlertVisibility));
        OnPropertyChanged(nameof(CameraDisconnectAlertText));

        if (snapshot.IsConnected)
        {
            // Auto-connect starts only if the native bridge file exists. Without it, the USB
            // camera is listed but nothing tries to connect.
            if (!_sonyCamera.IsConnected && NativeSonyCameraBridge.IsBridgeFileAvailable)
            {
                TriggerSonyAutoConnect(snapshot.DisplayName);
            }
            else if (_sonyCamera.IsConnected && showCurrentStatus)
            {
                StatusText = $"Máy ảnh vẫn đang kết nối: {_sonyCamera.ConnectedCameraName}.";
                ShowCameraNotice(StatusText, isWarning: false);
            }
            // Returning here means the webcam fallback and the disconnect messages below run only
            // when no USB camera is seen.
            return;
        }

        // This branch runs only on the very first snapshot, and it returns before the previous
        // snapshot is ever read, because that snapshot is still the default value.
        if (!hadPreviousSnapshot)
        {
            // PRIORITY 1: Check for a connected webcam first on initial boot
            var availableWebcams = WebcamCameraAdapter.GetAvailableWebcamNames();
            // The switch to webcam happens only if the selected type is still the same string that
            // TriggerSonyAutoConnect sets, so a user who picked another type keeps it. The first
            // webcam found is named in the status.
            if (availableWebcams.Count > 0 && _selectedCameraType == "Sony")
            {
                SelectedCameraType = "Webcam";
                AttachCameraAdapter(_webcamCamera);
                StatusText = $"Đã nhận diện Webcam: {availableWebcams[0]}.";
                return;
            }
            if (showCurrentStatus)
            {
                StatusText = CameraConnectionDetail;
                ShowCameraNotice("Chưa phát hiện máy ảnh.", isWarning: true);
            }
            return;
        }

        // The disconnect message appears only on a transition from connected to not connected.
        // Repeated empty scans leave StatusText unchanged unless showCurrentStatus asks for it.
        if (previous.IsConnected && !snapshot.IsConnected)
        {
            StatusText = $"Máy ảnh đã ngắt kết nối. ({reason})";
        }
        else
        {
            if (showCurrentStatus)
            {
                StatusText = "Chưa phát hiện máy ảnh.";
            }
        }
    }

    /// <summary>
    /// Starts one background connect for the adapter in _sonyCamera and publishes the result on the
    /// UI thread.
    /// </summary>
    private void TriggerSonyAutoConnect(string cameraNameHint = "Máy ảnh")
    {
        // Skipped during an active capture workflow, while a connect is already running, or when
        // the adapter is already connected.
        if (_captureWorkflowActive || _isAutoConnectingSony || _sonyCamera.IsConnected) return;
        _isAutoConnectingSony = true;

        // The alert properties are re-raised after the flag is set, so bindings read them again in
        // the connecting state.
        OnPropertyChanged(nameof(CameraDisconnectAlertVisibility));
        OnPropertyChanged(nameof(CameraDisconnectAlertText));

        CameraConnectionDetail = $"Đã phát hiện {cameraNameHint} qua USB. Đang tự động kết nối...";
        CameraStatusBrush = StatusPalette.WarningDot;
        StatusText = $"Đang kết nối {cameraNameHint}...";

        // The selected type and the active adapter are switched before connecting, so a later live
        // view starts on this adapter.
        if (_selectedCameraType != "Sony")
        {
            SelectedCameraType = "Sony";
        }
        if (_camera != _sonyCamera)
        {
            AttachCameraAdapter(_sonyCamera);
        }

        // The connect runs on the thread pool, and every UI write inside it goes back through the
        // Dispatcher.
        _ = Task.Run(async () =>
        {
            try
            {
                await _sonyCamera.ConnectAsync();
                // The async lambda makes InvokeAsync return an operation whose result is itself a
                // Task. Unwrap makes this await wait for the inner work, including
                // StartLiveViewAsync, before finally clears the flag.
                await Dispatcher.InvokeAsync(async () =>
                {
                    if (_sonyCamera.IsConnected)
                    {
                        CameraConnectionDetail = $"Máy ảnh ({_sonyCamera.ConnectedCameraName}) đã kết nối thành công và sẵn sàng chụp.";
                        CameraStatusBrush = StatusPalette.SuccessDot;
                        StatusText = $"Máy ảnh ({_sonyCamera.ConnectedCameraName}) đã sẵn sàng chụp.";
                        ShowCameraNotice($"Đã kết nối {_sonyCamera.ConnectedCameraName}.", isWarning: false);

                        OnPropertyChanged(nameof(CameraStatus));
                        OnPropertyChanged(nameof(CameraAdapterStatus));
                        OnPropertyChanged(nameof(LiveCameraModelName));
                        OnPropertyChanged(nameof(LiveCameraBadgeText));
                        OnPropertyChanged(nameof(LiveCameraBadgeBg));
                        OnPropertyChanged(nameof(LiveCameraBadgeBorder));
                        OnPropertyChanged(nameof(LiveCameraBadgeFg));
                        OnPropertyChanged(nameof(LiveCameraBadgeDot));
                        OnPropertyChanged(nameof(CameraDisconnectAlertVisibility));
                        OnPropertyChanged(nameof(CameraDisconnectAlertText));
                        OnPropertyChanged(nameof(CameraReconnectingOverlayVisibility));

                        // Live view restarts only when nothing else is on the capture surface: no
                        // photo or filter selection, no preview image and no review actions.
                        if (!_isPhotoSelecting && !_isFilterSelecting && PreviewImage == null && BoothReviewActionsVisibility != Visibility.Visible)
                        {
                            _capturePresentation.ShowLive();
                            // Among those states, it starts only at a live-view workflow stage or
                            // on the booth screen, and the hardware settings are synced only after
                            // live view starts.
                            if (WorkflowStage == "Live view" || 
                                WorkflowStage == "Căn góc chụp" || 
                                _activeScreen == BoothScreenKey)
                            {
                                try
                                {
                                    await _sonyCamera.StartLiveViewAsync();
                                    SyncAllCameraSettingsToHardware();
                                }
                                catch { }
                            }
                        }
                    }
                    else
                    {
                        // ConnectAsync finished without throwing but the adapter still reports
                        // disconnected, which shows as an amber status different from the
                        // exception case.
                        CameraConnectionDetail = "Đã nhận USB Sony nhưng chưa hoàn tất handshake. Vui lòng kiểm tra PC Remote.";
                        CameraStatusBrush = new SolidColorBrush(WpfColors.FromRgb(217, 119, 6));
                    }
                }).Task.Unwrap();
            }
            catch (Exception ex)
            {
                // ex is captured by the lambda, so its message reaches the UI thread.
                await Dispatcher.InvokeAsync(() =>
                {
                    CameraConnectionDetail = $"Lỗi kết nối máy ảnh: {ex.Message}";
                    CameraStatusBrush = new SolidColorBrush(WpfColors.FromRgb(217, 54, 114));
                });
            }
            finally
            {
                // The flag is cleared on the pool thread before the final notification, so the
                // alert properties read the cleared value.
                _isAutoConnectingSony = false;
                await Dispatcher.InvokeAsync(() =>
                {
                    OnPropertyChanged(nameof(CameraDisconnectAlertVisibility));
                    OnPropertyChanged(nameof(CameraDisconnectAlertText));
                });
            }
        });
    }
    /// <summary>
    /// Shows a transient colored camera message and restarts its display timer.
    /// </summary>
    private void ShowCameraNotice(string message, bool isWarning = false)
    {
        // On the booth screen, success notices are suppressed and only warnings can appear.
        if (_activeScreen == BoothScreenKey && !isWarning) return;
        // Warnings containing these disconnect or not-detected phrases are dropped. The match
        // ignores case, so capitalized messages are caught too.
        if (isWarning && (
            message.Contains("ngắt kết nối", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("chưa phát hiện máy ảnh", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("chưa cắm máy ảnh", StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }
        // A new brush is built for each notice, red for warnings and teal otherwise.
        CameraNoticeBrush = isWarning
            ? new SolidColorBrush(WpfColors.FromRgb(217, 54, 114))
            : new SolidColorBrush(WpfColors.FromRgb(36, 119, 110));
        CameraNoticeText = message;
        // The timer restarts, so the countdown begins again from the newest notice.
        _cameraNoticeTimer.Stop();
        _cameraNoticeTimer.Start();
    }
    /// <summary>
    /// Polls both printers, the network and the cloud server, then writes every live status badge.
    /// It returns at once if a refresh is already running.
    /// </summary>
    private async Task RefreshLiveDevicesAsync()
    {
        if (Interlocked.CompareExchange(ref _isRefreshingLiveDevices, 1, 0) != 0) return;
        try
        {
            OnPropertyChanged(nameof(LiveCameraModelName));
            OnPropertyChanged(nameof(LiveCameraBadgeText));
            OnPropertyChanged(nameof(LiveCameraBadgeBg));
            OnPropertyChanged(nameof(LiveCameraBadgeBorder));
            OnPropertyChanged(nameof(LiveCameraBadgeFg));
            // The profiles are read once, so both printer checks use the same pair even if the
            // selection changes during the awaits.
            var p1Prof = SelectedDnpProfile;
            var p2Prof = SelectedEpsonProfile;
            var p1Target = p1Prof?.WindowsPrinterName ?? "";
            var p2Target = p2Prof?.WindowsPrinterName ?? "";
            var p1Configured = !string.IsNullOrWhiteSpace(p1Target);
            var p2Configured = !string.IsNullOrWhiteSpace(p2Target);

            var p1Online = false;
            var p2Online = false;
            var p1Resolved = p1Target;
            var p2Resolved = p2Target;

            if (p1Configured)
            {
                var p1Result = await Task.Run(() =>
                {
                    // Name resolution and the online check run off the UI thread. The other
                    // printer's name is passed to both calls, and the configured name is the
                    // fallback when resolution returns null.
                    var res = PrinterService.ResolveExactPrinterName(p1Target, p2Target) ?? p1Target;
                    return (IsOnline: PrinterService.IsPrinterOnline(res, p2Target), Resolved: res);
                });
                p1Online = p1Result.IsOnline;
                p1Resolved = p1Result.Resolved;

                // Auto-heal alias/truncated metadata to exact Windows display name
                if (p1Online && !string.Equals(p1Resolved, p1Target, StringComparison.OrdinalIgnoreCase))
                {
                    // The stored name is corrected only when the printer is online, the resolved
                    // name differs ignoring case, and both names are the same model. The profile,
                    // the event, the paper info and the saved settings are then all updated
                    // together.
                    if (PrinterService.AreSamePrinterModel(p1Target, p1Resolved) && p1Prof != null)
                    {
                        p1Prof.WindowsPrinterName = p1Resolved;
                        // p1Target is updated before printer 2 is checked, so printer 2's
                        // resolution receives the corrected name.
                        p1Target = p1Resolved;
                        if (SelectedEvent != null) SelectedEvent.Printer1Model = p1Resolved;
                        p1Prof.RefreshDriverPaperInfo();
                        try { SavePrinterSettings(); } catch { }
                        RefreshInstalledWindowsPrintersList();
                    }
                }
            }

            // Printer 2 follows the same steps, after printer 1, using printer 1's possibly
            // corrected name.
            if (p2Configured)
            {
                var p2Result = await Task.Run(() =>
                {
                    var res = PrinterService.ResolveExactPrinterName(p2Target, p1Target) ?? p2Target;
                    return (IsOnline: PrinterService.IsPrinterOnline(res, p1Target), Resolved: res);
                });
                p2Online = p2Result.IsOnline;
                p2Resolved = p2Result.Resolved;

                // Auto-heal alias/truncated metadata to exact Windows display name
                if (p2Online && !string.Equals(p2Resolved, p2Target, StringComparison.OrdinalIgnoreCase))
                {
                    if (PrinterService.AreSamePrinterModel(p2Target, p2Resolved) && p2Prof != null)
                    {
                        p2Prof.WindowsPrinterName = p2Resolved;
                        p2Target = p2Resolved;
                        if (SelectedEvent != null) SelectedEvent.Printer2Model = p2Resolved;
                        p2Prof.RefreshDriverPaperInfo();
                        try { SavePrinterSettings(); } catch { }
                        RefreshInstalledWindowsPrintersList();
                    }
                }
            }

            // The online flags are set only after both checks finish, so the UI never sees one new
            // result next to one stale result.
            IsPrinter1Online = p1Online;
            IsPrinter2Online = p2Online;

            // With no printer configured, p1Resolved is an empty string, and the label comes from
            // GetFriendlyPrinterLabel with its fallback argument.
            var name1 = PrinterService.GetFriendlyPrinterLabel(p1Resolved, "Máy in chính");
            LivePrinter1Title = p1Configured ? $"Máy in 1 ({name1})" : "Máy in 1 (Chính)";
            ActivePrinter1ButtonText = p1Configured ? $"In {name1}" : "In Máy in 1";

            // Each printer shows one of three states: not configured (gray), online (green) or
            // offline (red).
            if (!p1Configured)
            {
                Printer1StatusText = $"{name1}: Chưa cấu hình";
                Printer1StatusBg = new SolidColorBrush(WpfColors.FromRgb(243, 244, 246));
                Printer1StatusBorder = new SolidColorBrush(WpfColors.FromRgb(229, 231, 235));
                Printer1StatusFg = new SolidColorBrush(WpfColors.FromRgb(107, 114, 128));
                LivePrinter1ModelName = "Chưa cấu hình";
                LivePrinter1BadgeText = "Chưa cấu hình";
                LivePrinter1BadgeBg = StatusPalette.NeutralBackground; LivePrinter1BadgeBorder = StatusPalette.NeutralBorder; LivePrinter1BadgeFg = StatusPalette.NeutralForeground;
                Printer1Tooltip = "Máy in 1: Chưa chọn máy in trong Cài đặt";
            }
            else if (p1Online)
            {
                Printer1StatusText = $"{name1}: Đã kết nối";
                Printer1StatusBg = new SolidColorBrush(WpfColors.FromRgb(230, 248, 240));
                Printer1StatusBorder = new SolidColorBrush(WpfColors.FromRgb(154, 230, 180));
                Printer1StatusFg = new SolidColorBrush(WpfColors.FromRgb(35, 123, 89));

                LivePrinter1ModelName = p1Resolved;
                LivePrinter1BadgeText = "Đã kết nối";
                LivePrinter1BadgeBg = StatusPalette.SuccessBackground; LivePrinter1BadgeBorder = StatusPalette.SuccessBorder; LivePrinter1BadgeFg = StatusPalette.SuccessForeground;
                Printer1Tooltip = $"Máy in 1 ({name1}): {p1Resolved} (Đang trực tuyến, sẵn sàng in)";
            }
            else
            {
                Printer1StatusText = $"{name1}: Chưa kết nối";
                Printer1StatusBg = new SolidColorBrush(WpfColors.FromRgb(254, 242, 242));
                Printer1StatusBorder = new SolidColorBrush(WpfColors.FromRgb(254, 178, 178));
                Printer1StatusFg = new SolidColorBrush(WpfColors.FromRgb(197, 48, 48));

                LivePrinter1ModelName = p1Resolved;
                LivePrinter1BadgeText = "Chưa kết nối";
                LivePrinter1BadgeBg = StatusPalette.ErrorBackground; LivePrinter1BadgeBorder = StatusPalette.ErrorBorder; LivePrinter1BadgeFg = StatusPalette.ErrorForeground;
                Printer1Tooltip = $"Máy in 1 ({name1}): {p1Resolved} (Chưa kết nối USB / Tắt nguồn / Offline)";
            }

            var name2 = PrinterService.GetFriendlyPrinterLabel(p2Resolved, "Máy in phụ");
            LivePrinter2Title = p2Configured ? $"Máy in 2 ({name2})" : "Máy in 2 (Phụ)";
            ActivePrinter2ButtonText = p2Configured ? $"In {name2}" : "In Máy in 2";

            if (!p2Configured)
            {
                Printer2StatusText = $"{name2}: Chưa cấu hình";
                Printer2StatusBg = new SolidColorBrush(WpfColors.FromRgb(243, 244, 246));
                Printer2StatusBorder = new SolidColorBrush(WpfColors.FromRgb(229, 231, 235));
                Printer2StatusFg = new SolidColorBrush(WpfColors.FromRgb(107, 114, 128));
                LivePrinter2ModelName = "Chưa cấu hình";
                LivePrinter2BadgeText = "Chưa cấu hình";
                LivePrinter2BadgeBg = StatusPalette.NeutralBackground; LivePrinter2BadgeBorder = StatusPalette.NeutralBorder; LivePrinter2BadgeFg = StatusPalette.NeutralForeground;
                Printer2Tooltip = "Máy in 2: Chưa chọn máy in trong Cài đặt";
            }
            else if (p2Online)
            {
                Printer2StatusText = $"{name2}: Đã kết nối";
                Printer2StatusBg = new SolidColorBrush(WpfColors.FromRgb(230, 248, 240));
                Printer2StatusBorder = new SolidColorBrush(WpfColors.FromRgb(154, 230, 180));
                Printer2StatusFg = new SolidColorBrush(WpfColors.FromRgb(35, 123, 89));

                LivePrinter2ModelName = p2Resolved;
                LivePrinter2BadgeText = "Đã kết nối";
                LivePrinter2BadgeBg = StatusPalette.SuccessBackground; LivePrinter2BadgeBorder = StatusPalette.SuccessBorder; LivePrinter2BadgeFg = StatusPalette.SuccessForeground;
                Printer2Tooltip = $"Máy in 2 ({name2}): {p2Resolved} (Đang trực tuyến, sẵn sàng in)";
            }
            else
            {
                Printer2StatusText = $"{name2}: Chưa kết nối";
                Printer2StatusBg = new SolidColorBrush(WpfColors.FromRgb(254, 242, 242));
                Printer2StatusBorder = new SolidColorBrush(WpfColors.FromRgb(254, 178, 178));
                Printer2StatusFg = new SolidColorBrush(WpfColors.FromRgb(197, 48, 48));

                LivePrinter2ModelName = p2Resolved;
                LivePrinter2BadgeText = "Chưa kết nối";
                LivePrinter2BadgeBg = StatusPalette.ErrorBackground; LivePrinter2BadgeBorder = StatusPalette.ErrorBorder; LivePrinter2BadgeFg = StatusPalette.ErrorForeground;
                Printer2Tooltip = $"Máy in 2 ({name2}): {p2Resolved} (Chưa kết nối USB / Tắt nguồn / Offline)";
            }

            // The combined badge names printer 1 when it is configured, otherwise printer 2, and
            // shows connected if either printer is online.
            LivePrinterModelName = p1Configured ? p1Resolved : p2Configured ? p2Resolved : "Chưa kết nối";
            LivePrinterBadgeText = (p1Online || p2Online) ? "Đã kết nối" : "Chưa kết nối";
            LivePrinterBadgeBg = (p1Online || p2Online) ? StatusPalette.SuccessBackground : StatusPalette.ErrorBackground; LivePrinterBadgeBorder = (p1Online || p2Online) ? StatusPalette.SuccessBorder : StatusPalette.ErrorBorder; LivePrinterBadgeFg = (p1Online || p2Online) ? StatusPalette.SuccessForeground : StatusPalette.ErrorForeground;

            PrinterStatus = $"{Printer1StatusText} | {Printer2StatusText}";
            OnPropertyChanged(nameof(ActiveEditingPrinterStatusText));
            OnPropertyChanged(nameof(ActiveEditingPrinterStatusBg));
            OnPropertyChanged(nameof(ActiveEditingPrinterStatusFg));

            // DetectActiveNetworkStatus runs on the thread pool and returns a description and a
            // connected flag.
            var (netDesc, isNetConnected) = await Task.Run(DetectActiveNetworkStatus);
            LiveNetworkName = netDesc;

            // A healthy cloud server counts as proof of Internet access. If the local check said
            // offline, the network badge still turns green, and an empty or offline name becomes a
            // generic connected label.
            bool isServerConnected = await _cloudSyncService.CheckServerHealthAsync();
            if (isServerConnected && !isNetConnected)
            {
                isNetConnected = true;
                if (string.IsNullOrWhiteSpace(LiveNetworkName) || LiveNetworkName == "Chưa kết nối")
                {
                    LiveNetworkName = "Đã kết nối Internet";
                }
            }

            if (isNetConnected)
            {
                LiveNetworkBadgeText = "Đã kết nối";
                LiveNetworkBadgeBg = StatusPalette.SuccessBackground; LiveNetworkBadgeBorder = StatusPalette.SuccessBorder; LiveNetworkBadgeFg = StatusPalette.SuccessForeground;
            }
            else
            {
                LiveNetworkBadgeText = "Chưa kết nối";
                LiveNetworkBadgeBg = StatusPalette.ErrorBackground; LiveNetworkBadgeBorder = StatusPalette.ErrorBorder; LiveNetworkBadgeFg = StatusPalette.ErrorForeground;
            }

            // The cloud badge follows only the health check, whatever the local network result.
            IsCloudServerAvailable = isServerConnected;
            LiveCloudServerName = _cloudSyncService.DisplayServerHost;
            if (isServerConnected)
            {
                LiveCloudBadgeText = "Đã kết nối";
                LiveCloudBadgeBg = StatusPalette.SuccessBackground; LiveCloudBadgeBorder = StatusPalette.SuccessBorder; LiveCloudBadgeFg = StatusPalette.SuccessForeground;
            }
            else
            {
                LiveCloudBadgeText = "Chưa kết nối";
                LiveCloudBadgeBg = StatusPalette.ErrorBackground; LiveCloudBadgeBorder = StatusPalette.ErrorBorder; LiveCloudBadgeFg = StatusPalette.ErrorForeground;
            }
        }
        catch { }
        finally { Interlocked.Exchange(ref _isRefreshingLiveDevices, 0); }
    }

    /// <summary>
    /// Names the connection the PC is on: the first adapter that is up, is neither loopback nor a
    /// tunnel, and has a default gateway, with true. With none, "Chưa kết nối" and false.
    /// </summary>
    private static (string Name, bool IsConnected) DetectActiveNetworkStatus()
    {
        try
        {
            foreach (var nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up
                    || nic.NetworkInterfaceType is System.Net.NetworkInformation.NetworkInterfaceType.Loopback or System.Net.NetworkInformation.NetworkInterfaceType.Tunnel
                    || !nic.GetIPProperties().GatewayAddresses.Any(g => !g.Address.Equals(System.Net.IPAddress.Any))) continue;
                return (nic.Name, true);
            }
        }
        catch { }
        return ("Chưa kết nối", false);
    }

    /// <summary>
    /// Sets the cloud badge from one health check of the server, the way every live-device
    /// refresh does, so the badge shows the configured server and its state once the window opens.
    /// </summary>
    private async void RefreshCloudStatusBadge()
    {
        LiveCloudServerName = _cloudSyncService.DisplayServerHost;
        bool isServerConnected = await _cloudSyncService.CheckServerHealthAsync();
        IsCloudServerAvailable = isServerConnected;
        LiveCloudBadgeText = isServerConnected ? "Đã kết nối" : "Chưa kết nối";
        LiveCloudBadgeBg = isServerConnected ? StatusPalette.SuccessBackground : StatusPalette.ErrorBackground;
        LiveCloudBadgeBorder = isServerConnected ? StatusPalette.SuccessBorder : StatusPalette.ErrorBorder;
        LiveCloudBadgeFg = isServerConnected ? StatusPalette.SuccessForeground : StatusPalette.ErrorForeground;
    }
}
