/*
 * Defines a camera contract and a simulated camera that meets it without hardware. Callers
 * connect, start live view to receive encoded preview frames through LiveViewFrameReady, then call
 * CaptureAsync to write a numbered still into a folder and get its path back. Status text changes
 * are stored and also raised as events. The simulated camera drives preview from a dispatcher
 * timer that renders a fresh gradient PNG on every tick. Both preview frames and captures come
 * from the same drawing routine, differing only in size, label and DPI.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using WpfApplication = System.Windows.Application;

namespace LandaLor.Services;

/// <summary>
/// Carries one encoded preview image; the simulated camera fills it with PNG bytes.
/// </summary>
public sealed class LiveViewFrameEventArgs(byte[] imageBytes) : EventArgs
{
    public byte[] ImageBytes { get; } = imageBytes;
}

/// <summary>
/// Prepare and cancel have no-op default bodies, so an adapter that does not override them, like
/// the simulated one, completes them at once and only CaptureAsync does real work.
/// </summary>
public interface ICameraAdapter
{
    string DisplayName { get; }
    bool IsConnected { get; }
    bool SupportsLiveView { get; }
    string ConnectionStatus { get; }
    event EventHandler<string>? ConnectionStatusChanged;
    event EventHandler<LiveViewFrameEventArgs>? LiveViewFrameReady;
    Task ConnectAsync(CancellationToken cancellationToken = default);
    Task DisconnectAsync(CancellationToken cancellationToken = default);
    Task StartLiveViewAsync(CancellationToken cancellationToken = default);
    Task StopLiveViewAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns the full path of the written file.
    /// </summary>
    Task<string> CaptureAsync(string outputDirectory, int shotNumber, CancellationToken cancellationToken = default);

    /// <summary>
    /// Prepares a still capture for the given shot.
    /// </summary>
    Task PrepareCaptureAsync(string outputDirectory, int shotNumber, CancellationToken cancellationToken = default)
        => Task.CompletedTask;

    /// <summary>
    /// Cancels a prepared capture that has not started.
    /// </summary>
    Task CancelPreparedCaptureAsync() => Task.CompletedTask;
}

public sealed class MockCameraAdapter : ICameraAdapter, IDisposable
{
    /// <summary>
    /// Ticks on the dispatcher of the creating thread, so frames are rendered and raised there, at
    /// about three per second.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _liveViewTimer = new()
    {
        Interval = TimeSpan.FromMilliseconds(350)
    };

    /// <summary>
    /// Counts ticks for the preview label and is never reset, so it keeps rising across stop and
    /// start.
    /// </summary>
    private int _mockFrameNumber;

    /// <summary>
    /// Starts as true, so the simulated camera counts as connected before ConnectAsync is ever
    /// called.
    /// </summary>
    public bool IsConnected { get; private set; } = true;

    public string ConnectionStatus { get; private set; } = "Mô phỏng sẵn sàng";

    public MockCameraAdapter()
    {
        _liveViewTimer.Tick += (_, _) => RaiseMockLiveViewFrame();
    }

    public string DisplayName => "Mô phỏng";
    public bool SupportsLiveView => true;

    public event EventHandler<string>? ConnectionStatusChanged;
    public event EventHandler<LiveViewFrameEventArgs>? LiveViewFrameReady;

    public Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        IsConnected = true;
        SetConnectionStatus("Mô phỏng đã sẵn sàng.");
        return Task.CompletedTask;
    }

    public Task DisconnectAsync(CancellationToken cancellationToken = default)
    {
        _liveViewTimer.Stop();
        IsConnected = false;
        SetConnectionStatus("Đã tắt mô phỏng camera.");
        return Task.CompletedTask;
    }

    public Task StartLiveViewAsync(CancellationToken cancellationToken = default)
    {
        // Marks the camera as connected even after DisconnectAsync, so live view can restart
        // without a separate connect.
        IsConnected = true;
        _liveViewTimer.Start();
        SetConnectionStatus("Đang xem live view mô phỏng.");
        return Task.CompletedTask;
    }

    public Task StopLiveViewAsync(CancellationToken cancellationToken = default)
    {
        _liveViewTimer.Stop();
        SetConnectionStatus("Đã dừng live view mô phỏng.");
        return Task.CompletedTask;
    }

    public Task<string> CaptureAsync(string outputDirectory, int shotNumber, CancellationToken cancellationToken = default)
    {
        // Runs before the folder or file is touched, so a licensing failure leaves nothing on
        // disk.
        LicenseService.Current.RequireActive();
        Directory.CreateDirectory(outputDirectory);
        // Shot 3 at 14:05:09 gives mock_shot_03_140509.png; a second capture of the same shot in
        // the same second replaces that file.
        var path = Path.Combine(outputDirectory, $"mock_shot_{shotNumber:00}_{DateTime.Now:HHmmss}.png");
        var bytes = RenderMockPng(1800, 1200, $"TẤM {shotNumber}", 300);
        File.WriteAllBytes(path, bytes);
        return Task.FromResult(path);
    }

    /// <summary>
    /// Only stops the timer; the tick handler and event subscribers stay attached.
    /// </summary>
    public void Dispose() => _liveViewTimer.Stop();

    private void RaiseMockLiveViewFrame()
    {
        _mockFrameNumber++;
        // Frame 7 is labelled LIVE 007; past 999 the label simply grows to more digits.
        var frameBytes = RenderMockPng(1920, 1080, $"LIVE {_mockFrameNumber:000}", 96);
        LiveViewFrameReady?.Invoke(this, new LiveViewFrameEventArgs(frameBytes));
    }

    /// <summary>
    /// Every size and position is a fraction of width or height, so the same layout scales between
    /// the 1800 by 1200 capture and the 1920 by 1080 preview.
    /// </summary>
    private static byte[] RenderMockPng(int width, int height, string label, double dpi)
    {
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            var brush = new LinearGradientBrush(Color.FromRgb(255, 230, 240), Color.FromRgb(140, 230, 220), 35);
            dc.DrawRectangle(brush, null, new Rect(0, 0, width, height));

            var circleBrush = new SolidColorBrush(Color.FromArgb(70, 255, 255, 255));
            dc.DrawEllipse(circleBrush, null, new Point(width * 0.25, height * 0.34), width * 0.14, width * 0.14);
            dc.DrawEllipse(circleBrush, null, new Point(width * 0.73, height * 0.65), width * 0.18, width * 0.18);

            var text = new FormattedText(
                "LANDALOR",
                System.Globalization.CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight,
                new Typeface("Segoe UI Black"),
                width * 0.058,
                System.Windows.Media.Brushes.White,
                VisualTreeHelper.GetDpi(WpfApplication.Current.MainWindow).PixelsPerDip);
            dc.DrawText(text, new Point(width * 0.23, height * 0.36));

            var label2 = new FormattedText(
                label,
                System.Globalization.CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight,
                new Typeface("Segoe UI Semibold"),
                width * 0.036,
                new SolidColorBrush(Color.FromRgb(34, 51, 68)),
                VisualTreeHelper.GetDpi(WpfApplication.Current.MainWindow).PixelsPerDip);
            dc.DrawText(label2, new Point(width * 0.41, height * 0.47));
        }

        // Pbgra32 is the pixel format RenderTargetBitmap accepts; the PNG encoder then packs the
        // single frame into bytes.
        var bitmap = new RenderTargetBitmap(width, height, dpi, dpi, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var mem = new MemoryStream();
        encoder.Save(mem);
        return mem.ToArray();
    }

    private void SetConnectionStatus(string status)
    {
        // The property is set before the event fires, so handlers reading ConnectionStatus see the
        // new text.
        ConnectionStatus = status;
        ConnectionStatusChanged?.Invoke(this, status);
    }
}
