/*
 * Takes a real sample photo for the selected event's beauty setup. Guard checks stop re-entry; the
 * chosen webcam or USB camera is then attached and connected, and live view starts, with a short
 * wait for frames. CaptureDeadline.RunAsync shows a three-step countdown in BeautyCountdownText
 * and then captures into a fresh folder. The file is decoded off the UI thread and stored as the
 * event's sample. The finally block always cancels any prepared capture, stops live view and
 * restores the earlier preview and flags.
 */
using LandaLor.Services;
using System;
using System.IO;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Point = System.Windows.Point;
using ComboBox = System.Windows.Controls.ComboBox;

namespace LandaLor;

public partial class MainWindow
{
    /// <summary>
    /// "Sony", "Webcam" or "Mock": which camera the booth and the beauty sample use. Changing it
    /// re-raises the camera alerts that depend on it.
    /// </summary>
    public string SelectedCameraType
    {
        get => _selectedCameraType;
        set
        {
            if (SetProperty(ref _selectedCameraType, value))
            {
                OnPropertyChanged(nameof(IsWebcamCameraSelected));
                OnPropertyChanged(nameof(CameraDisconnectAlertVisibility));
                OnPropertyChanged(nameof(CameraReconnectingOverlayVisibility));
            }
        }
    }

    public bool IsWebcamCameraSelected => _selectedCameraType == "Webcam";

    /// <summary>
    /// Runs 0.8 s before the sample's shot: the live view holds, so the frame on screen is the
    /// one the camera takes.
    /// </summary>
    private Task PrepareLiveViewForCaptureTimingAsync()
    {
        _capturePresentation.Hold();
        return Task.CompletedTask;
    }

    /// <summary>
    /// The sample's shot once the countdown is over: the attached camera writes one still into
    /// the sample folder and its path comes back.
    /// </summary>
    private async Task<string?> CaptureAfterCountdownToManualFileAsync(string directory) =>
        await _camera.CaptureAsync(directory, 1);

    private async void AutoCaptureRealLiveViewAsync()
    {
        if (CheckLicense() == false) return;
        // IsBeautyCapturing is set inside the try, so a second click during the countdown returns
        // here.
        if (IsBeautyCapturing) return;
        if (_isCapturing) return;

        // The event is saved up front so that a result finishing after the user switches events is
        // dropped rather than written onto the wrong event.
        var localEvent = SelectedEvent;
        var realCamera = IsWebcamCameraSelected ? (ICameraAdapter)_webcamCamera : _sonyCamera;
        var previousPreview = PreviewImage;
        try
        {
            // Falls back to tab index 2 when EventAdminTabs is null.
            _eventAdminSelectedTabIndex = EventAdminTabs?.SelectedIndex ?? 2;
            IsBeautyCapturing = true;
            PreviewImage = null;
            ClearLiveViewBuffers(false);
            BeautyCountdownText = "";
            AttachCameraAdapter(realCamera);
            StatusText = "Đang kết nối và bật Live View trực tiếp…";
            if (!realCamera.IsConnected) await realCamera.ConnectAsync();
            // ConnectAsync can finish without a connection, so the state is checked again; the
            // exception goes to the catch, which shows its message.
            if (!realCamera.IsConnected) throw new InvalidOperationException(IsWebcamCameraSelected ? "Chưa kết nối được Webcam. Vui lòng kiểm tra thiết bị Webcam." : "Chưa kết nối được máy ảnh qua USB. Vui lòng bật nguồn máy ảnh và chế độ PC Remote.");

            _capturePresentation.ShowLive();
            await realCamera.StartLiveViewAsync();
            if (!IsWebcamCameraSelected)
            {
                // Failures while syncing settings are ignored so live view and capture still go
                // ahead.
                try { SyncAllCameraSettingsToHardware(); } catch { }
            }

            // Đợi tối đa 2.5 giây để hình ảnh Live View thực tế tràn vào giao diện
            var waitedMs = 0;
            // Polls every 30 ms for up to 2500 ms, about 84 checks; if no frame arrives, the
            // countdown starts anyway.
            while (waitedMs < 2500 && LiveViewImage == null)
            {
                await Task.Delay(30);
                waitedMs += 30;
            }

            // The GUID in "N" format (32 hex digits, no hyphens) gives each capture its own
            // folder.
            var sampleDir = Path.Combine(AppPaths.UserRoot, "BeautySamples", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(sampleDir);
            const int countdown = 3;
            const double suppressStart = 0.8;
            var capturedPath = await CaptureDeadline.RunAsync(
                countdown,
                txt => BeautyCountdownText = txt.ToString(),
                () => false,
                () => CaptureAfterCountdownToManualFileAsync(sampleDir),
            default,
            () => PrepareLiveViewForCaptureTimingAsync(),
            suppressStart);

            // Kiểm tra dữ liệu cục bộ khi kết thúc
            if (!ReferenceEquals(localEvent, SelectedEvent)) return;
            if (File.Exists(capturedPath))
            {
                var bmp = await Task.Run(() =>
                {
                    var b = new BitmapImage();
                    b.BeginInit();
                    // OnLoad reads the whole file during EndInit so the file is not held open;
                    // Freeze lets a bitmap built on a pool thread be used on the UI thread.
                    b.CacheOption = BitmapCacheOption.OnLoad;
                    b.UriSource = new Uri(capturedPath);
                    b.EndInit();
                    b.Freeze();
                    return b;
                });
                
                // Checked again because the decode awaited and the selection may have changed
                // meanwhile.
                if (!ReferenceEquals(localEvent, SelectedEvent)) return;
                _beautySourceImage = bmp;
                _beautySampleName = $"Ảnh chụp thật ({DateTime.Now:HH:mm:ss})";
                if (SelectedEvent != null)
                {
                    SelectedEvent.BeautySamplePhotoPath = capturedPath;
                    SaveEvents();
                }
                UpdateBeautyPreview(immediate: true);
                StatusText = "Đã chụp thật thành công và nạp làm ảnh mẫu làm đẹp!";
            }
            else
            {
                // Reached when the returned path is null or names no existing file.
                MessageBox.Show("Máy ảnh đã bấm chụp nhưng không tìm thấy file ảnh trả về. Vui lòng kiểm tra lại kết nối hoặc thẻ nhớ.", "Thông báo", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show("Không thể chụp ảnh thật: " + ex.Message, "Lỗi chụp ảnh", MessageBoxButton.OK, MessageBoxImage.Warning);
            StatusText = "Lỗi chụp ảnh thật: " + ex.Message;
        }
        finally
        {
            try { await realCamera.CancelPreparedCaptureAsync(); } catch { }
            try { await realCamera.StopLiveViewAsync(); } catch { }
            // Puts back the preview cleared at the start, whether capture succeeded or failed.
            PreviewImage = previousPreview;
            IsBeautyCapturing = false;
            BeautyCountdownText = "";
        }
    }
}
