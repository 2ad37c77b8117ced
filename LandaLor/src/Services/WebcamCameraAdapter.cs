/*
 * Streams frames from the first webcam the FlashCap library finds, keeps the newest frame in
 * memory and saves it as a snapshot file. ConnectAsync picks a device and a video format.
 * StartLiveViewAsync opens and starts the device, connecting first if needed;
 * PixelBufferArrivedHandler then stores each frame and raises LiveViewFrameReady. CaptureAsync
 * writes the stored frame, and StopLiveViewAsync or Dispose shut the device down. A semaphore lets
 * only one start or stop run at a time, while a lock guards the device choice and the latest frame
 * and its timestamp, which the capture callback and the snapshot code share.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FlashCap;

namespace LandaLor.Services;

public sealed class WebcamCameraAdapter : ICameraAdapter, IDisposable
{
    private readonly object _syncLock = new();
    /// <summary>
    /// Serialises start and stop. The semaphore is not re-entrant, so code already holding it must
    /// call StopLiveViewInternalAsync, never StopLiveViewAsync.
    /// </summary>
    private readonly SemaphoreSlim _lifecycleGate = new(1, 1);

    private CaptureDevice? _captureDevice;
    private byte[]? _latestFrameBytes;
    private DateTime _lastFrameUtc = DateTime.MinValue;
    /// <summary>
    /// Volatile because the capture callback reads it on another thread to decide whether to keep
    /// frames.
    /// </summary>
    private volatile bool _isStreaming;

    private VideoCharacteristics? _selectedCharacteristics;
    private CaptureDeviceDescriptor? _selectedDescriptor;

    public string DisplayName => "Webcam (Laptop / USB)";
    public bool IsConnected => _captureDevice != null && _isStreaming;
    public bool SupportsLiveView => true;
    public string ConnectionStatus { get; private set; } = "Chưa kết nối webcam";

    public string SelectedDeviceName => _selectedDescriptor?.Name ?? "Webcam";

    public event EventHandler<string>? ConnectionStatusChanged;
    public event EventHandler<LiveViewFrameEventArgs>? LiveViewFrameReady;

    /// <summary>
    /// Names are de-duplicated, so two identical cameras appear once; any enumeration error gives
    /// an empty list.
    /// </summary>
    public static List<string> GetAvailableWebcamNames()
    {
        try
        {
            var devices = new CaptureDevices();
            return devices.EnumerateDescriptors().Select(d => d.Name).Distinct().ToList();
        }
        catch
        {
            return new List<string>();
        }
    }

    /// <summary>
    /// Runs synchronously under the lock and returns a completed task. Failures do not throw: they
    /// set ConnectionStatus and leave the selection empty, which callers check.
    /// </summary>
    public Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        lock (_syncLock)
        {
            try
            {
                var devicesEnumerator = new CaptureDevices();
                var descriptors = devicesEnumerator.EnumerateDescriptors().ToList();

                if (descriptors.Count == 0)
                {
                    SetStatus("Không tìm thấy Webcam nào trên máy tính.");
                    return Task.CompletedTask;
                }

                _selectedDescriptor = descriptors.FirstOrDefault();
                if (_selectedDescriptor == null)
                {
                    SetStatus("Không thể truy cập Webcam.");
                    return Task.CompletedTask;
                }

                var availableCharacteristics = _selectedDescriptor.Characteristics.ToList();
                // Among formats up to 1920×1080, prefers JPEG or MJPG, then 24 fps or more, then
                // width of 1280 or more, then the largest area. For example, 1280×720 MJPG at 30/1
                // fps beats 1920×1080 YUY2 at 5 fps. Math.Max(1, …) avoids dividing by a zero
                // denominator.
                _selectedCharacteristics = availableCharacteristics
                        .Where(c => c.Width <= 1920 && c.Height <= 1080)
                        .OrderByDescending(c =>
                            c.PixelFormat.ToString().Contains("JPEG", StringComparison.OrdinalIgnoreCase) ||
                            c.PixelFormat.ToString().Contains("MJPG", StringComparison.OrdinalIgnoreCase))
                        .ThenByDescending(c => ((double)c.FramesPerSecond.Numerator / Math.Max(1, c.FramesPerSecond.Denominator)) >= 24.0)
                        .ThenByDescending(c => c.Width >= 1280)
                        .ThenByDescending(c => c.Width * c.Height)
                        .FirstOrDefault();

                if (_selectedCharacteristics == null)
                {
                    // When no format fits 1920×1080, the largest format of any size is used.
                    _selectedCharacteristics = availableCharacteristics
                        .OrderByDescending(c => c.Width * c.Height)
                        .FirstOrDefault();
                }

                SetStatus($"Đã nhận diện: {_selectedDescriptor.Name}");
            }
            catch (Exception ex)
            {
                SetStatus($"Lỗi kết nối webcam: {ex.Message}");
            }
        }

        return Task.CompletedTask;
    }

    public async Task StartLiveViewAsync(CancellationToken cancellationToken = default)
    {
        await _lifecycleGate.WaitAsync(cancellationToken);
        try
        {
            // With no device or format chosen yet, connection runs here, inside the gate.
            if (_selectedDescriptor == null || _selectedCharacteristics == null)
            {
                await ConnectAsync(cancellationToken);
            }

            if (_selectedDescriptor == null || _selectedCharacteristics == null)
            {
                SetStatus("Không có webcam khả dụng.");
                return;
            }

            if (_captureDevice != null && _isStreaming)
            {
                return;
            }

            // A device that exists but is not streaming is closed first, with a short pause before
            // reopening.
            if (_captureDevice != null)
            {
                await StopLiveViewInternalAsync(cancellationToken);
                await Task.Delay(150, cancellationToken);
            }

            lock (_syncLock)
            {
                _latestFrameBytes = null;
                _lastFrameUtc = DateTime.MinValue;
            }

            CaptureDevice? device = null;
            Exception? lastEx = null;
            // The chosen format is tried first, then every other format of the same device. The
            // first one that opens becomes the new selection, and the last error is rethrown if
            // none opens.
            var tryList = new List<VideoCharacteristics> { _selectedCharacteristics };
            tryList.AddRange(_selectedDescriptor.Characteristics.Where(c => !ReferenceEquals(c, _selectedCharacteristics)));

            foreach (var charItem in tryList)
            {
                try
                {
                    device = await _selectedDescriptor.OpenAsync(
                        charItem,
                        PixelBufferArrivedHandler,
                        default);

                    if (device != null)
                    {
                        _selectedCharacteristics = charItem;
                        break;
                    }
                }
                catch (Exception ex)
                {
                    lastEx = ex;
                }
            }

            if (device == null)
            {
                throw lastEx ?? new InvalidOperationException("Không thể mở Webcam với các định dạng video hiện tại.");
            }

            _captureDevice = device;
            // The flag is set before StartAsync so the first frames pass the handler's streaming
            // check.
            _isStreaming = true;
            await _captureDevice.StartAsync(default);
            SetStatus($"Webcam đang phát: {_selectedDescriptor.Name}");
        }
        catch (Exception ex)
        {
            // Errors are recorded in the status and rethrown, so callers such as CaptureAsync fail
            // too.
            _isStreaming = false;
            SetStatus($"Lỗi bật live view webcam: {ex.Message}");
            throw;
        }
        finally
        {
            _lifecycleGate.Release();
        }
    }

    /// <summary>
    /// Runs for each captured frame. Frames that arrive after streaming stops are dropped. The
    /// newest frame and its UTC time are stored under the lock, and the event is raised on the
    /// thread that delivers the frame. Exceptions are swallowed so one bad frame does not stop the
    /// stream.
    /// </summary>
    private Task PixelBufferArrivedHandler(PixelBufferScope bufferScope)
    {
        try
        {
            if (!_isStreaming)
            {
                return Task.CompletedTask;
            }

            byte[] imageBytes = bufferScope.Buffer.ExtractImage();

            lock (_syncLock)
            {
                _latestFrameBytes = imageBytes;
                _lastFrameUtc = DateTime.UtcNow;
            }

            LiveViewFrameReady?.Invoke(this, new LiveViewFrameEventArgs(imageBytes));
        }
        catch
        {
        }

        return Task.CompletedTask;
    }

    public async Task StopLiveViewAsync(CancellationToken cancellationToken = default)
    {
        await _lifecycleGate.WaitAsync(cancellationToken);
        try
        {
            await StopLiveViewInternalAsync(cancellationToken);
        }
        finally
        {
            _lifecycleGate.Release();
        }
    }

    private async Task StopLiveViewInternalAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Cleared first so frames still arriving are dropped, and the stored frame is wiped so
            // a snapshot cannot save an old image.
            _isStreaming = false;

            lock (_syncLock)
            {
                _latestFrameBytes = null;
                _lastFrameUtc = DateTime.MinValue;
            }

            if (_captureDevice != null)
            {
                // The field is cleared before stopping, so IsConnected reads false at once.
                // StopAsync is given 1.5 s and then abandoned, and both stop and dispose errors
                // are ignored.
                var dev = _captureDevice;
                _captureDevice = null;

                try
                {
                    await dev.StopAsync(default)
                        .WaitAsync(TimeSpan.FromMilliseconds(1500), cancellationToken);
                }
                catch
                {
                }

                try
                {
                    dev.Dispose();
                }
                catch
                {
                }
            }

            SetStatus("Đã dừng live view webcam.");
        }
        catch (Exception ex)
        {
            SetStatus($"Lỗi dừng webcam: {ex.Message}");
        }
    }

    /// <summary>
    /// The chosen device and format are kept, so a later start reuses them without enumerating
    /// again.
    /// </summary>
    public async Task DisconnectAsync(CancellationToken cancellationToken = default)
    {
        await StopLiveViewAsync(cancellationToken);
        SetStatus("Đã ngắt kết nối webcam.");
    }

    public async Task<string> CaptureAsync(string outputDirectory, int shotNumber, CancellationToken cancellationToken = default)
    {
        LicenseService.Current.RequireActive();
        Directory.CreateDirectory(outputDirectory);
        // The name combines the two-digit shot number and a local timestamp, for example shot 3
        // gives "webcam_shot_03_…jpg".
        string fileName = $"webcam_shot_{shotNumber:00}_{DateTime.Now:yyyyMMdd_HHmmss}.jpg";
        string outPath = Path.Combine(outputDirectory, fileName);

        if (!_isStreaming || _captureDevice == null)
        {
            await StartLiveViewAsync(cancellationToken);
        }

        // Waits up to 40 × 50 ms, about 2 seconds, for a first frame after starting.
        for (int i = 0; i < 40 && (_latestFrameBytes == null || _latestFrameBytes.Length == 0); i++)
        {
            await Task.Delay(50, cancellationToken);
        }

        byte[]? buf = null;
        DateTime frameUtc = DateTime.MinValue;
        lock (_syncLock)
        {
            if (_latestFrameBytes != null && _latestFrameBytes.Length > 0)
            {
                // The frame and its time are copied together under the lock, so they match and
                // later frames cannot change what gets written.
                buf = (byte[])_latestFrameBytes.Clone();
                frameUtc = _lastFrameUtc;
            }
        }

        // A frame older than 3.5 s counts as a lost signal. Streaming is marked off so IsConnected
        // turns false, and the call throws instead of saving an old image.
        if (buf == null || buf.Length == 0 || (DateTime.UtcNow - frameUtc) > TimeSpan.FromSeconds(3.5))
        {
            _isStreaming = false;
            throw new InvalidOperationException("Webcam đã mất tín hiệu hoặc bị ngắt kết nối USB. Vui lòng kiểm tra lại cáp Webcam.");
        }

        await File.WriteAllBytesAsync(outPath, buf, cancellationToken);
        return outPath;
    }

    private void SetStatus(string status)
    {
        ConnectionStatus = status;
        ConnectionStatusChanged?.Invoke(this, status);
    }

    /// <summary>
    /// Blocking shutdown: waits up to 1.2 s for StopAsync on the thread pool, then disposes the
    /// device, ignoring all errors.
    /// </summary>
    public void Dispose()
    {
        try
        {
            var dev = _captureDevice;
            _captureDevice = null;
            _isStreaming = false;

            if (dev != null)
            {
                try
                {
                    Task.Run(() => dev.StopAsync(default)).Wait(1200);
                }
                catch
                {
                }

                try
                {
                    dev.Dispose();
                }
                catch
                {
                }
            }
        }
        catch
        {
        }
    }
}
