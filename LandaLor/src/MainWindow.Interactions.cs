/*
 * Drives the kiosk's interactive flow from the UI thread: escape presses and taps during a shoot,
 * the admin PIN pad, camera adapter switching and live view, driver installation, event launch,
 * and the move from the welcome screen to template selection. Capture steps wait on
 * _previewTriggerTcs and _manualTriggerTcs, which the tap and escape handlers complete or cancel.
 * The shared flags _hasEscapedCurrentShot, _isRewindPreviousShot and _isEscRetakeRequested tell
 * the capture loop what to redo. Every camera path switches the active adapter through
 * AttachCameraAdapter and falls back to _mockCamera when no real camera can be used. LaunchEvent
 * and the welcome handlers both end in ShowTemplateSelection, which may refuse to open outside
 * booking hours.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace LandaLor;

public partial class MainWindow
{
    /// <summary>
    /// Handles escape in two modes. On the booth screen with no capture running, it closes one open
    /// modal per press or leaves the booth. During a capture, presses alternate between retaking
    /// the current shot and a stronger second action.
    /// </summary>
    private void HandleBoothEscapeKey()
    {
        // The key may arrive from a non-UI thread, so the call is re-run synchronously on the
        // dispatcher before any bound property is touched.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(HandleBoothEscapeKey);
            return;
        }

        // Booth screen is showing while no capture workflow is running
        if (!_captureWorkflowActive && _activeScreen == BoothScreenKey)
        {
            // Modals close one per press in a fixed priority: QR, then print quantity, then raw
            // photos. Only when none is open does escape leave the booth.
            if (_isQrModalOpen)
            {
                _qrCountdownTimer?.Stop();
                _isQrModalOpen = false;
                OnPropertyChanged(nameof(QrModalVisibility));
                return;
            }

            if (PrintQuantityModalVisibility == Visibility.Visible)
            {
                PrintQuantityModalVisibility = Visibility.Collapsed;
                return;
            }

            if (IsSessionRawPhotosModalOpen)
            {
                IsSessionRawPhotosModalOpen = false;
                IsRawPhotoZoomed = false;
                return;
            }

            CancelBoothAndReturnToTemplates();
            return;
        }

        // The flag toggles on each press. For example, during shot 3 the first press restarts shot
        // 3's countdown and the second rewinds to shot 2.
        if (!_hasEscapedCurrentShot)
        {
            // First ESC: cancel the countdown of the current shot and restart it
            _hasEscapedCurrentShot = true;
            _isRewindPreviousShot = false;
            _isEscRetakeRequested = true;
            // Cancelling both trigger tasks wakes whichever wait the capture loop is blocked on,
            // so it can read the retake flags.
            _previewTriggerTcs?.TrySetCanceled();
            _manualTriggerTcs?.TrySetCanceled();
            // Abort and cancel failures are swallowed so a camera error can't stop the countdown
            // from restarting.
            try { LandaLor.Services.NativeSonyCameraBridge.AbortCapture(); } catch { }
            try { _camera?.CancelPreparedCaptureAsync(); } catch { }
            StatusText = $"Đang đếm lại thời gian chụp tấm {_currentShotIndex}...";
        }
        else
        {
            // Second ESC
            _hasEscapedCurrentShot = false;
            // There is no earlier shot to rewind to on the first shot, so a second press cancels
            // the whole session.
            if (_currentShotIndex <= 1)
            {
                // Cancel the entire capture session and return to template selection
                _exitCaptureRequested = false;
                _isEscRetakeRequested = false;
                try { LandaLor.Services.NativeSonyCameraBridge.AbortCapture(); } catch { }
                // The cancellation token ends the running capture loop. The booth is left directly
                // here only when no workflow is active to handle that itself.
                _captureCancellation?.Cancel();
                _previewTriggerTcs?.TrySetCanceled();
                _manualTriggerTcs?.TrySetCanceled();

                if (!_captureWorkflowActive)
                {
                    CancelBoothAndReturnToTemplates();
                }
            }
            else
            {
                // Cancel the current countdown and execute the capture loop for the PREVIOUS shot again
                _isRewindPreviousShot = true;
                _isEscRetakeRequested = true;
                _previewTriggerTcs?.TrySetCanceled();
                _manualTriggerTcs?.TrySetCanceled();
                try { LandaLor.Services.NativeSonyCameraBridge.AbortCapture(); } catch { }
                try { _camera?.CancelPreparedCaptureAsync(); } catch { }
                StatusText = $"Đang hủy và chuẩn bị chụp lại tấm {_currentShotIndex - 1}...";
            }
        }
    }

    /// <summary>
    /// A click or tap on the booth screen, outside any button, acts as the shutter for whichever
    /// trigger the capture loop is waiting on.
    /// </summary>
    private void BoothScreen_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Mouse events promoted from touch or stylus carry a StylusDevice. They are ignored
        // because PreviewTouchDown already handled the touch, which would otherwise fire twice.
        if (e.StylusDevice is not null)
        {
            return;
        }

        if (IsInsideButton(e.OriginalSource))
        {
            return;
        }

        // TrySetResult completes a task only once, so repeated taps while the same wait is pending
        // have no further effect.
        if (_isWaitingForPreviewTrigger)
        {
            _previewTriggerTcs?.TrySetResult(true);
        }
        else if (_isWaitingForManualTrigger)
        {
            _manualTriggerTcs?.TrySetResult(true);
        }
    }

    /// <summary>
    /// Touch version of the shutter tap. It is marked handled only when it actually completes a
    /// trigger, so other touches keep routing normally.
    /// </summary>
    private void BoothScreen_PreviewTouchDown(object sender, TouchEventArgs e)
    {
        if (IsInsideButton(e.OriginalSource))
        {
            return;
        }

        if (_isWaitingForPreviewTrigger)
        {
            e.Handled = true;
            _previewTriggerTcs?.TrySetResult(true);
        }
        else if (_isWaitingForManualTrigger)
        {
            e.Handled = true;
            _manualTriggerTcs?.TrySetResult(true);
        }
    }

    /// <summary>
    /// OriginalSource equals the sender only when the press hit the backdrop itself rather than the
    /// pad on top of it, so clicks inside the pad don't close it.
    /// </summary>
    private void PinPadBackdrop_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.OriginalSource == sender)
        {
            CloseSecurityPinPad();
        }
    }

    private void PinPadNumber_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button button && button.Tag is string digit)
        {
            // The digit's text comes from the button's Tag. The returned task is discarded because
            // the handler must stay synchronous.
            _ = ProcessPinDigitAsync(digit);
        }
    }

    /// <summary>
    /// Appends one digit and, once the entry reaches the PIN's length, compares it ordinally. A
    /// match opens the admin screen in windowed mode. A mismatch shows an error for 500 ms and
    /// clears the entry.
    /// </summary>
    private async Task ProcessPinDigitAsync(string digit)
    {
        // Blocks input while a full entry is being checked or the error delay is running, so
        // digits typed then are dropped.
        if (_isPinProcessing)
        {
            return;
        }

        // Falls back to a built-in default PIN when no event is selected or its AdminPin is empty
        // (the setter stores null as empty), as the four pin dots do.
        var pin = string.IsNullOrEmpty(SelectedEvent?.AdminPin) ? "1234" : SelectedEvent.AdminPin;

        if (_securityPinInput.Length < pin.Length)
        {
            _securityPinInput += digit;
            SecurityPinErrorMessage = "";
            UpdatePinDots();
            OnPropertyChanged(nameof(SecurityPinErrorMessage));
            OnPropertyChanged(nameof(SecurityPinErrorVisibility));

            // With a 4-digit PIN, the fourth digit triggers the check. Digits past the length are
            // never appended because of the guard above.
            if (_securityPinInput.Length >= pin.Length)
            {
                _isPinProcessing = true;
                
                if (string.Equals(_securityPinInput, pin, StringComparison.Ordinal))
                {
                    _isPinProcessing = false;
                    CloseSecurityPinPad();
                    SetWindowMode(false);
                    SetActiveScreen(EventAdminScreenKey);
                    StatusText = "Đã mở menu quản trị.";
                }
                else
                {
                    SecurityPinErrorMessage = "Mã PIN không đúng! Vui lòng thử lại.";
                    OnPropertyChanged(nameof(SecurityPinErrorMessage));
                    OnPropertyChanged(nameof(SecurityPinErrorVisibility));
                    
                    // Keeps the error visible briefly before the dots are cleared, while
                    // _isPinProcessing still rejects new digits.
                    await Task.Delay(500);
                    
                    _securityPinInput = "";
                    UpdatePinDots();
                    SecurityPinErrorMessage = "";
                    OnPropertyChanged(nameof(SecurityPinErrorMessage));
                    OnPropertyChanged(nameof(SecurityPinErrorVisibility));
                    
                    _isPinProcessing = false;
                }
            }
        }
    }

    private void PinPadBackspace_Click(object sender, RoutedEventArgs e)
    {
        if (_isPinProcessing)
        {
            return;
        }

        if (_securityPinInput.Length > 0)
        {
            // Drops the last character. The length check above keeps this from running on an empty
            // entry.
            _securityPinInput = _securityPinInput[..^1];
            SecurityPinErrorMessage = "";
            UpdatePinDots();
            OnPropertyChanged(nameof(SecurityPinErrorMessage));
            OnPropertyChanged(nameof(SecurityPinErrorVisibility));
        }
    }

    private void PinPadClose_Click(object sender, RoutedEventArgs e)
    {
        CloseSecurityPinPad();
    }


    private void CheckCameraConnection_Click(object sender, RoutedEventArgs e)
    {
        StatusText = "Đang kiểm tra máy ảnh Sony...";
        RefreshCameraConnection(true, "Người dùng bấm kiểm tra");
    }

    /// <summary>
    /// Attaches the SDK adapter before connecting so the rest of the app follows it. If the
    /// connection throws, it reverts to the mock camera and may offer a driver install based on the
    /// error text.
    /// </summary>
    private async void ConnectSonyCamera_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            StatusText = "Đang kết nối Sony Camera Remote SDK...";
            AttachCameraAdapter(_sonyCamera);
            await _sonyCamera.ConnectAsync();
            RefreshCameraConnection(true, "Đã kết nối SDK");
            WorkflowStage = "Đã kết nối Sony";
            WorkflowStageDetail = "Có thể bật live view hoặc chụp remote bằng SDK.";
            ShowCameraNotice($"Đã kết nối {_sonyCamera.ConnectedCameraName}.");
        }
        catch (Exception ex)
        {
            AttachCameraAdapter(_mockCamera);
            StatusText = $"Chưa kết nối được Sony SDK. Vui lòng kiểm tra thông báo lỗi.";
            ShowCameraNotice($"Chưa kết nối được Sony SDK.", isWarning: true);
            PromptInstallSonyDriverIfSuggested(ex);
        }
    }

    private async void DisconnectSonyCamera_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The adapter is switched to the mock only after a successful disconnect. If
            // DisconnectAsync throws, the current adapter stays attached.
            await _sonyCamera.DisconnectAsync();
            AttachCameraAdapter(_mockCamera);
            LiveViewImage = null;
            WorkflowStage = "Đã ngắt Sony";
            WorkflowStageDetail = "App quay về camera mô phỏng để test layout.";
            StatusText = "Đã ngắt kết nối Sony SDK.";
            ShowCameraNotice($"Đã ngắt kết nối Sony SDK.", isWarning: true);
        }
        catch (Exception ex)
        {
            ShowError(ex);
        }
    }

    /// <summary>
    /// Stops live view on whatever adapter is currently active, not specifically the SDK camera.
    /// </summary>
    private async void StopLiveView_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await _camera.StopLiveViewAsync();
            LiveViewImage = null;
            StatusText = "Đã dừng live view.";
        }
        catch (Exception ex)
        {
            ShowError(ex);
        }
    }

    /// <summary>
    /// The devices tab's live-view button: stops live view while a frame is shown, otherwise
    /// starts it on the chosen camera the way a session does.
    /// </summary>
    private async void ToggleLiveView_Click(object sender, RoutedEventArgs e)
    {
        if (LiveViewImage != null)
        {
            StopLiveView_Click(sender, e);
            return;
        }

        await EnsureSonyLiveViewForBoothAsync(true);
    }

    private void InstallSonyCameraDriver_Click(object sender, RoutedEventArgs e)
    {
        InstallSonyCameraDriver();
    }

    /// <summary>
    /// Installs the driver package with pnputil under elevation and reports the result in a message
    /// box.
    /// </summary>
    private void InstallSonyCameraDriver()
    {
        try
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            // Candidates are tried in order and the first existing file wins. GetFullPath resolves
            // the ".." segment for the command line.
            string[] possibleInfPaths = new[]
            {
                System.IO.Path.Combine(baseDir, "SonyDriver", "srcameradriver.inf"),
                System.IO.Path.Combine(baseDir, "..", "SonyDriver", "srcameradriver.inf"),
                @"E:\APP PTB\CrSDK_v2.02.00_20260610a_Win64\Driver\srcameradriver.inf"
            };

            string? infPath = null;
            foreach (var path in possibleInfPaths)
            {
                if (System.IO.File.Exists(path))
                {
                    infPath = System.IO.Path.GetFullPath(path);
                    break;
                }
            }

            if (infPath == null)
            {
                MessageBox.Show("Không tìm thấy file driver 'SonyDriver\\srcameradriver.inf'. Vui lòng kiểm tra lại thư mục cài đặt phần mềm.", "CÀI ĐẶT DRIVER SONY", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // The runas verb is honoured only with shell execute, which is why UseShellExecute is
            // true.
            var startInfo = new System.Diagnostics.ProcessStartInfo
            {
                FileName = "pnputil.exe",
                Arguments = $"/add-driver \"{infPath}\" /install",
                UseShellExecute = true,
                Verb = "runas" // Run as Administrator
            };

            var process = System.Diagnostics.Process.Start(startInfo);
            // Blocks the calling thread until the installer exits, so the exit code below is
            // final.
            process?.WaitForExit();

            // Both exit codes count as success. A null process makes ExitCode null, which falls to
            // the warning branch.
            if (process?.ExitCode == 0 || process?.ExitCode == 3010)
            {
                MessageBox.Show("Đã nạp và cài đặt Driver Sony Remote Camera thành công vào hệ thống!\n\nVui lòng:\n1. Rút cáp USB máy ảnh ra và cắm lại vào cổng USB trên laptop.\n2. Kiểm tra máy ảnh đã bật PC Remote (USB).\n3. Bấm Xem live view để kết nối máy ảnh.", "CÀI ĐẶT DRIVER SONY THÀNH CÔNG", MessageBoxButton.OK, MessageBoxImage.Information);
                StatusText = "Đã cài Driver Sony. Hãy cắm lại cáp USB rồi kết nối.";
            }
            else
            {
                MessageBox.Show($"pnputil hoàn tất với mã trả về: {process?.ExitCode}. Vui lòng thử lại với quyền Administrator.", "CÀI ĐẶT DRIVER SONY", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // Process.Start throws Win32Exception when the elevation prompt is declined, which is
            // treated as a user cancel rather than an error.
            StatusText = "Đã hủy yêu cầu cấp quyền Administrator để cài đặt driver.";
        }
        catch (Exception ex)
        {
            ShowError(ex);
        }
    }

    private void PromptInstallSonyDriverIfSuggested(Exception ex)
    {
        // Offers the install only for errors whose message contains one of these substrings. The
        // match is case-sensitive, so other failures just leave the earlier notice.
        if (ex.Message.Contains("Cài đặt Driver Sony") || ex.Message.Contains("libusb") || ex.Message.Contains("No Sony camera"))
        {
            var result = MessageBox.Show(
                $"{ex.Message}\n\nBạn có muốn cài đặt ngay Sony Remote Camera Driver (libusbK) cho máy tính này không?",
                "KẾT NỐI MÁY ẢNH SONY", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (result == MessageBoxResult.Yes)
            {
                InstallSonyCameraDriver();
            }
        }
    }

    private void UseMockCamera_Click(object sender, RoutedEventArgs e)
    {
        AttachCameraAdapter(_mockCamera);
        LiveViewImage = null;
        StatusText = "Đã chuyển về camera mô phỏng.";
    }

    /// <summary>
    /// Brings up live view for the booth and returns whether it succeeded. The order is: the
    /// selected webcam, then a webcam fallback when no SDK camera is seen, then the SDK camera,
    /// which is connected if needed.
    /// </summary>
    private async Task<bool> EnsureSonyLiveViewForBoothAsync(bool showNotice)
    {
        // Re-entrancy guard. A call made while another is starting live view returns false at
        // once, and the finally block always clears the flag.
        if (_isAutoStartingLiveView)
        {
            return false;
        }

        try
        {
            _isAutoStartingLiveView = true;

            // An explicit webcam choice bypasses all SDK checks.
            if (IsWebcamCameraSelected)
            {
                if (!ReferenceEquals(_camera, _webcamCamera))
                {
                    AttachCameraAdapter(_webcamCamera);
                }
                StatusText = "Đang chuẩn bị live view Webcam...";
                await _webcamCamera.StartLiveViewAsync();
                WorkflowStageDetail = $"Live view từ {_webcamCamera.SelectedDeviceName} đã sẵn sàng để căn góc.";
                if (showNotice)
                {
                    ShowCameraNotice($"Live view {_webcamCamera.SelectedDeviceName} đã sẵn sàng.");
                }
                return true;
            }

            // A camera counts as present if either the SDK adapter is connected or the Windows
            // device snapshot sees one. Only when both are false does it look for a webcam,
            // switching SelectedCameraType so later calls take the webcam branch.
            if (!(_sonyCamera.IsConnected || _cameraSnapshot.IsConnected))
            {
                // Fall back to an available webcam when no Sony camera is present
                if (LandaLor.Services.WebcamCameraAdapter.GetAvailableWebcamNames().Count > 0)
                {
                    SelectedCameraType = "Webcam";
                    AttachCameraAdapter(_webcamCamera);
                    StatusText = "Đang chuẩn bị live view Webcam...";
                    await _webcamCamera.StartLiveViewAsync();
                    WorkflowStageDetail = $"Live view từ {_webcamCamera.SelectedDeviceName} đã sẵn sàng.";
                    if (showNotice)
                    {
                        ShowCameraNotice("Live view Webcam đã sẵn sàng.");
                    }
                    return true;
                }

                AttachCameraAdapter(_mockCamera);
                LiveViewImage = null;
                return false;
            }

            // Without the native bridge file the SDK cannot be used, so it returns false and
            // leaves the current adapter attached.
            if (!LandaLor.Services.NativeSonyCameraBridge.IsBridgeFileAvailable)
            {
                return false;
            }

            if (!ReferenceEquals(_camera, _sonyCamera))
            {
                AttachCameraAdapter(_sonyCamera);
            }

            if (!_sonyCamera.IsConnected)
            {
                StatusText = "Đang kết nối máy ảnh Sony...";
                await _sonyCamera.ConnectAsync();
            }

            StatusText = "Đang chuẩn bị live view để căn góc chụp...";
            await _sonyCamera.StartLiveViewAsync();
            // Settings are pushed after live view starts, so the hardware is already connected
            // when they are sent.
            SyncAllCameraSettingsToHardware();
            WorkflowStageDetail = $"Live view từ {_sonyCamera.ConnectedCameraName} đã sẵn sàng để căn góc.";
            if (showNotice)
            {
                ShowCameraNotice($"Live view {_sonyCamera.ConnectedCameraName} đã sẵn sàng.");
            }

            return true;
        }
        catch (Exception ex)
        {
            // On failure it reverts to the mock only if the intended camera isn't connected. A
            // connected camera whose live view failed stays attached.
            StatusText = $"Chưa tự bật được live view: {ex.Message}";
            if (IsWebcamCameraSelected)
            {
                if (!_webcamCamera.IsConnected)
                {
                    AttachCameraAdapter(_mockCamera);
                    LiveViewImage = null;
                }
            }
            else
            {
                if (!_sonyCamera.IsConnected)
                {
                    AttachCameraAdapter(_mockCamera);
                    LiveViewImage = null;
                }
            }
            if (showNotice)
            {
                ShowCameraNotice("Chưa tự bật được live view camera.", isWarning: true);
            }
            return false;
        }
        finally
        {
            _isAutoStartingLiveView = false;
        }
    }

    /// <summary>
    /// Sets the capture status text from the first matching case. A connected SDK camera comes
    /// first, then a connected webcam, then a device Windows sees but the SDK hasn't connected,
    /// then no camera.
    /// </summary>
    private void AnnounceCaptureCameraMode()
    {
        if (ReferenceEquals(_camera, _sonyCamera) && _sonyCamera.IsConnected)
        {
            StatusText = $"Đang chụp thật bằng {_sonyCamera.ConnectedCameraName}.";
        }
        else if (ReferenceEquals(_camera, _webcamCamera) && _webcamCamera.IsConnected)
        {
            StatusText = $"Đang chụp thật bằng Webcam ({_webcamCamera.SelectedDeviceName}).";
        }
        else if (_cameraSnapshot.IsConnected && !IsWebcamCameraSelected)
        {
            StatusText = $"Windows đã thấy {_cameraSnapshot.DisplayName}, nhưng chưa kết nối Sony SDK. Vui lòng kết nối máy ảnh trước khi chụp.";
            ShowCameraNotice("Chưa kết nối máy ảnh Sony.", isWarning: true);
        }
        else
        {
            StatusText = "Chưa phát hiện máy ảnh. Vui lòng kết nối máy ảnh trước khi chụp.";
            ShowCameraNotice("Chưa phát hiện máy ảnh.", isWarning: true);
        }
    }

    /// <summary>
    /// Starts the selected event and opens the guest flow. Guards run in order (download in
    /// progress, license, selection, cloud readiness), and any one of them stops the launch before
    /// state changes.
    /// </summary>
    private void LaunchEvent()
    {
        try
        {
            if (_downloadingEvent)
            {
                StatusText = "Chờ tải xong sự kiện trước khi bắt đầu.";
                return;
            }

            if (!CheckLicense())
            {
                return;
            }


            if (SelectedEvent is null)
            {
                MessageBox.Show("Vui lòng chọn hoặc tạo một sự kiện trước.");
                return;
            }

            if (!CheckCloudEventReady())
            {
                return;
            }

            // Apply full camera configuration to backend before opening booth
            try
            {
                // A settings sync failure is ignored so a missing camera doesn't block launch.
                SyncAllCameraSettingsToHardware();
            }
            catch { }

            // -----------------------------------------------------------------------------
            // AUTO-ENABLE VIDEO COMPILATION IF CUSTOM FRAME DURATION > 0
            // -----------------------------------------------------------------------------
            if (SelectedEvent.SessionVideoFrameDuration > 0)
            {
                // A positive frame duration forces automatic video creation on. A zero duration
                // leaves the existing setting unchanged.
                SelectedEvent.AutoCreateVideo = true;
            }

            SelectedEvent.Status = "Đang chạy";

            // Keeps a single running event. Any other event marked running becomes completed if
            // its date is before today, otherwise upcoming.
            foreach (var other in _allEvents)
            {
                if (other.Id != SelectedEvent.Id && other.Status.Equals("Đang chạy", StringComparison.OrdinalIgnoreCase))
                {
                    other.Status = other.EventDate.Date < DateTime.Today ? "Đã hoàn thành" : "Sắp diễn ra";
                }
            }

            CurrentEventName = SelectedEvent.Name;
            // Each follow-up step is isolated so one failure doesn't prevent entering kiosk mode.
            try { SaveEvents(); } catch { }
            try { RefreshBackupCenterEvents(); } catch { }
            try { RebuildActiveTemplateCards(); } catch { }
            SelectedTemplateCard = null;
            try { LoadWelcomeMedia(); } catch { }
            SetWindowMode(true);

            _isWelcomeFullscreenPreviewMode = false;

            // With the welcome screen disabled it goes straight to template selection, which may
            // still refuse based on booking hours.
            if (SelectedEvent.WelcomeScreenEnabled)
            {
                SetActiveScreen(WelcomeScreenKey);
                WorkflowStage = "Chạm để bắt đầu";
                WorkflowStageDetail = "Màn chờ đã sẵn sàng cho khách.";
            }
            else
            {
                ShowTemplateSelection();
            }

            StatusText = $"Đã bắt đầu sự kiện '{SelectedEvent.Name}'.";
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Không thể bắt đầu sự kiện: {ex.Message}", "LANDALOR", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// An event taken from the cloud catalog runs only once its layouts and settings are on this
    /// machine: one listed on the cloud (a revision available) and never downloaded (no revision
    /// installed) is refused, with a hint to download it first.
    /// </summary>
    private bool CheckCloudEventReady()
    {
        var ev = SelectedEvent;
        if (ev is null || ev.CloudRevision > 0 || ev.AvailableCloudRevision <= 0)
        {
            return true;
        }

        StatusText = $"Sự kiện '{ev.Name}' chưa tải về máy.";
        MessageBox.Show($"Sự kiện '{ev.Name}' chưa có layout và cấu hình trên máy này.\nBấm 'Tải về' trong danh sách sự kiện rồi bắt đầu lại.", "LANDALOR", MessageBoxButton.OK, MessageBoxImage.Information);
        return false;
    }

    /// <summary>
    /// Asks for the PIN through a text prompt. A null result means the prompt was cancelled. Unlike
    /// the pin pad, there is no default PIN here.
    /// </summary>
    private bool RequestAdminPin()
    {
        if (SelectedEvent is null)
        {
            MessageBox.Show("Vui lòng chọn hoặc tạo một sự kiện trước.");
            return false;
        }

        var pin = PromptForText(
            "Mã PIN quản trị",
            "Nhập mã PIN để mở menu quản trị:",
            string.Empty,
            isPassword: true);

        if (pin is null)
        {
            return false;
        }

        if (pin == SelectedEvent.AdminPin)
        {
            return true;
        }

        MessageBox.Show("Mã PIN không đúng.", "LANDALOR", MessageBoxButton.OK, MessageBoxImage.Warning);
        return false;
    }

    /// <summary>
    /// Deletes an event's data folder only if it is not a reparse point and its full path falls
    /// within the event data roots. It escalates through progressively more forceful deletion
    /// attempts and never throws.
    /// </summary>
    private static void DeleteEventDataDirectory(LandaLor.Models.EventDefinition eventDefinition)
    {
        if (string.IsNullOrWhiteSpace(eventDefinition.DataDirectory) || !Directory.Exists(eventDefinition.DataDirectory))
        {
            return;
        }

        // Paths are made absolute and stripped of trailing separators so the equality and prefix
        // checks compare like forms.
        var safeDirectory = Path.GetFullPath(eventDefinition.DataDirectory).TrimEnd(Path.DirectorySeparatorChar);
        var eventsRoot = Path.GetFullPath(LandaLor.Services.AppPaths.GetEventDataRoot(eventDefinition.Id)).TrimEnd(Path.DirectorySeparatorChar);
        var userEventsRoot = Path.GetFullPath(Path.Combine(LandaLor.Services.AppPaths.UserRoot, "Events")).TrimEnd(Path.DirectorySeparatorChar);

        // Do not follow/delete symbolic links or reparse points (prevents deleting linked target content).
        var attrs = System.IO.File.GetAttributes(safeDirectory);
        if ((attrs & System.IO.FileAttributes.ReparsePoint) != 0)
        {
            return;
        }

        // Allow deleting only the event-specific folder (case-insensitive check) or any folder
        // under UserRoot\Events (nested archived import folders under subfolders are allowed).
        var isEventRootMatch = string.Equals(safeDirectory, eventsRoot, StringComparison.OrdinalIgnoreCase);
        // Deletion is allowed if either check holds: an exact match with the event's root, or a
        // path under UserRoot\Events with a separator.
        var isUnderEventsRoot = safeDirectory.StartsWith(userEventsRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

        if (!(isEventRootMatch || isUnderEventsRoot))
        {
            return;
        }

        try
        {
            Directory.Delete(safeDirectory, recursive: true);
        }
        catch
        {
            try
            {
                // Forcing collection and finalizers lets unreachable objects release file handles
                // they still hold before the second attempt.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                Directory.Delete(safeDirectory, recursive: true);
            }
            catch
            {
                try
                {
                    // Last resort: clears attributes such as read-only and deletes files one by
                    // one, skipping any that fail.
                    foreach (var file in Directory.EnumerateFiles(safeDirectory, "*", SearchOption.AllDirectories))
                    {
                        try
                        {
                            File.SetAttributes(file, FileAttributes.Normal);
                            File.Delete(file);
                        }
                        catch { }
                    }
                    // Sorting by path length descending removes nested folders before their
                    // parents. For example, A\B\C goes before A\B, so each non-recursive delete
                    // sees an empty folder.
                    foreach (var dir in Directory.EnumerateDirectories(safeDirectory, "*", SearchOption.AllDirectories)
                        .OrderByDescending(x => x.Length))
                    {
                        try { Directory.Delete(dir, recursive: false); } catch { }
                    }
                    try { Directory.Delete(safeDirectory, recursive: false); } catch { }
                }
                catch { }
            }
        }
    }

    /// <summary>
    /// Reads a booking time written as hours and minutes, "9:05" or "09:05".
    /// </summary>
    private static bool TryParseHHmm(string? text, out TimeSpan time) =>
        TimeSpan.TryParseExact(text?.Trim(), new[] { @"h\:mm", @"hh\:mm" }, System.Globalization.CultureInfo.InvariantCulture, out time);

    /// <summary>
    /// Applies the booking-hour rules and then opens the template carousel. Before the start it
    /// refuses; past the end it either refuses or flags the session as overtime, depending on
    /// OvertimePolicy.
    /// </summary>
    public void ShowTemplateSelection()
    {
        if (SelectedEvent?.IsBookingTimeLimitEnabled == true)
        {
            DateTime now = DateTime.Now;
            if (!SelectedEvent.IsWithinBookingHours(now))
            {
                bool isTooEarly = false;
                // If either time fails to parse, isTooEarly stays false and the case is treated as
                // past the end.
                if (TryParseHHmm(SelectedEvent.BookingStartTime, out TimeSpan start) && 
                    TryParseHHmm(SelectedEvent.BookingEndTime, out TimeSpan end))
                {
                    // For 09:00–22:00, 08:00 is too early and 23:00 counts as past the end.
                    if (start <= end)
                    {
                        // Same-day window (e.g. 09:00 - 22:00)
                        if (now.TimeOfDay < start) isTooEarly = true;
                    }
                    else
                    {
                        // Window crossing midnight (e.g. 18:00 - 01:00)
                        isTooEarly = (now.TimeOfDay > end && now.TimeOfDay < start && (start - now.TimeOfDay) <= (now.TimeOfDay - end));
                    }
                }

                // For 18:00–01:00 at 15:00, the gap to the start is 3 h and the gap since the end
                // is 14 h, so it is too early. At 03:00 the gaps are 15 h and 2 h, so it is
                // overtime.
                if (isTooEarly)
                {
                    StatusText = $"Sự kiện chưa bắt đầu chụp. Khung giờ book: {SelectedEvent.BookingStartTime} - {SelectedEvent.BookingEndTime}.";
                    MessageBox.Show($"Sự kiện chưa đến giờ bắt đầu chụp!\nKhung giờ book: {SelectedEvent.BookingStartTime} - {SelectedEvent.BookingEndTime}", "LANDALOR", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                else
                {
                    // Policy value 1 refuses the session. Any other value allows it and marks the
                    // session as overtime.
                    if (SelectedEvent.OvertimePolicy == 1)
                    {
                        StatusText = $"Sự kiện đã hết thời gian thuê ({SelectedEvent.BookingEndTime}). Ngừng chụp.";
                        MessageBox.Show($"Sự kiện đã kết thúc thời gian thuê ({SelectedEvent.BookingEndTime}).\nCảm ơn quý khách đã sử dụng dịch vụ!", "LANDALOR - Hết Giờ Thuê", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                    else
                    {
                        _isCurrentSessionOvertime = true;
                        StatusText = $"Sự kiện đang chụp trong thời gian phát sinh ngoài giờ ({SelectedEvent.BookingEndTime}).";
                    }
                }
            }
            else
            {
                _isCurrentSessionOvertime = false;
            }
        }
        else
        {
            _isCurrentSessionOvertime = false;
        }

        if (ActiveTemplateCards.Count > 0)
        {
            // Clamps the remembered index into range. For example, index 5 with three cards
            // selects card 2.
            int safeIndex = Math.Clamp(_currentCarouselIndex, 0, ActiveTemplateCards.Count - 1);
            SelectedTemplateCard = ActiveTemplateCards[safeIndex];
            AnimateCarouselToIndex(safeIndex, immediate: false);
        }
        else
        {
            SelectedTemplateCard = null;
        }

        SetActiveScreen(TemplateSelectionScreenKey);

        ClearFocusForKioskScreen();
        WorkflowStage = "Chọn khung ảnh";
        WorkflowStageDetail = "Khách đang chọn layout trước khi vào lượt chụp.";
        StatusText = "Đã chuyển sang màn chọn khung ảnh.";
    }

    /// <summary>
    /// Shows the newest print as a thumbnail. The file search and decode run off the UI thread, and
    /// any failure clears the thumbnail instead of throwing from this async void method.
    /// </summary>
    public async void RefreshRecentAlbumThumbnail()
    {
        try
        {
            ConfigureSessionRoot();
            var latestFile = await Task.Run(() =>
            {
                try
                {
                    // Prefer the newest image in the prints folder
                    if (Directory.Exists(_sessionStore.PrintsDirectory))
                    {
                        var latestPrint = Directory.EnumerateFiles(_sessionStore.PrintsDirectory, "*.*", SearchOption.TopDirectoryOnly)
                            .Where(x => x.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ||
                                        x.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) ||
                                        x.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase))
                            .OrderByDescending(System.IO.File.GetLastWriteTime)
                            .FirstOrDefault();
                        // Files in the prints folder win. The event root is searched only when
                        // that folder is missing or holds no image.
                        if (latestPrint is not null)
                        {
                            return latestPrint;
                        }
                    }

                    // Otherwise search for composite/print files in the event data root
                    if (Directory.Exists(_sessionStore.EventDataRoot))
                    {
                        // The print_ and composite matches are case-sensitive and apply to the
                        // full path. The extension match ignores case.
                        return Directory.EnumerateFiles(_sessionStore.EventDataRoot, "*.*", SearchOption.TopDirectoryOnly)
                            .Where(x => (x.Contains("print_") || x.Contains("composite")) &&
                                        (x.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ||
                                         x.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) ||
                                         x.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase)))
                            .OrderByDescending(System.IO.File.GetLastWriteTime)
                            .FirstOrDefault();
                    }
                }
                catch { }
                return null;
            });
            // Rechecks that the file exists, since it could be removed between the search and the
            // load.
            if (latestFile is not null && System.IO.File.Exists(latestFile))
            {
                var bitmap = await Task.Run(() => LoadBitmap(latestFile, 400));
                RecentCapturedThumbnail = bitmap;
            }
            else
            {
                RecentCapturedThumbnail = null;
            }
        }
        catch
        {
            RecentCapturedThumbnail = null;
        }
    }

    // Welcome page
    private void WelcomeScreen_Click(object sender, MouseButtonEventArgs e)
    {
        // Touch-generated mouse events are skipped because WelcomeScreen_TouchUp handles touch.
        if (e.StylusDevice is not null)
        {
            return;
        }

        if (IsInsideButton(e.OriginalSource)) return;

        if (e.ChangedButton == MouseButton.Left)
        {
            // An active fullscreen preview consumes the first click to exit it instead of starting
            // a session.
            if (HandleWelcomeFullscreenPreviewExit())
            {
                return;
            }

            ShowTemplateSelection();
        }
    }

    private void WelcomeScreen_TouchUp(object sender, TouchEventArgs e)
    {
        if (IsInsideButton(e.OriginalSource)) return;
        // Marked handled so the touch isn't also promoted to a mouse click.
        e.Handled = true;
        if (HandleWelcomeFullscreenPreviewExit())
        {
            return;
        }

        ShowTemplateSelection();
    }

    // Start page
    private void StartPhotoMode_Click(object sender, RoutedEventArgs e)
    {
        // The license is rechecked on every start, not only at event launch.
        if (!CheckLicense()) return;
        SelectedMode = "Chụp ảnh";
        ShowTemplateSelection();
    }

    private void BackToWelcome_Click(object sender, RoutedEventArgs e)
    {
        SetActiveScreen(WelcomeScreenKey);
        WorkflowStage = "Chạm để bắt đầu";
        WorkflowStageDetail = "Màn chờ đã sẵn sàng cho khách tiếp theo.";
        StatusText = "Đã quay lại màn hình chờ.";
    }

    /// <summary>
    /// The layout card pressed and where, until the press becomes a drag or ends.
    /// </summary>
    private LandaLor.Models.TemplateCard? _layoutDragSourceCard;
    private Point _layoutDragStartPoint;

    // Drag layout card to Layout Editor Lab
    private void ActiveLayoutCard_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Selects the pressed card and records where a drag could start. A double click outside
        // buttons opens the layout editor instead.
        if (sender is FrameworkElement element && element.DataContext is LandaLor.Models.TemplateCard card)
        {
            SelectedTemplateCard = card;
            UpdateActiveTemplateCardSelections();
            if (e.ClickCount == 2 && !IsInsideButtonElement(e.OriginalSource as DependencyObject))
            {
                // Clearing the drag source keeps the following mouse moves from starting a drag
                // after the editor opens.
                _layoutDragSourceCard = null;
                OpenLumaLayoutEditor_Click(sender, e);
                e.Handled = true;
                return;
            }

            // Position is taken relative to the window, matching how the move handler measures.
            _layoutDragStartPoint = e.GetPosition(null);
            _layoutDragSourceCard = card;
        }
    }

    /// <summary>
    /// Starts a drag of the recorded card once the pointer moves past the system drag threshold on
    /// either axis while the left button is held.
    /// </summary>
    private void ActiveLayoutCard_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (e.LeftButton == MouseButtonState.Pressed && _layoutDragSourceCard is not null)
        {
            var currentPos = e.GetPosition(null);
            var dragDistance = Math.Abs(currentPos.X - _layoutDragStartPoint.X);
            var dragDistanceY = Math.Abs(currentPos.Y - _layoutDragStartPoint.Y);

            if (dragDistance > SystemParameters.MinimumHorizontalDragDistance || dragDistanceY > SystemParameters.MinimumVerticalDragDistance)
            {
                if (sender is FrameworkElement element)
                {
                    try
                    {
                        // DoDragDrop blocks until the drop finishes. The finally block clears the
                        // source so one press starts at most one drag.
                        DragDrop.DoDragDrop(element, _layoutDragSourceCard, DragDropEffects.Move);
                    }
                    finally
                    {
                        _layoutDragSourceCard = null;
                    }
                }
            }
        }
    }


}
