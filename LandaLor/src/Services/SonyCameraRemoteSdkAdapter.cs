/*
 * Drives a Sony camera through a native bridge and exposes it to the app as a camera adapter.
 * ConnectAsync opens the native session and starts a 10 s keep-alive ping. StartLiveViewAsync
 * swaps that ping for a 16 ms frame-polling timer that raises LiveViewFrameReady. CaptureAsync
 * pauses polling, takes a still into a folder and then resumes the timer. MarkDisconnected tears
 * down the timers and runs one background task that resets the SDK, resets the USB device and
 * reconnects if a camera is still found. Connect, disconnect and reset are serialised by
 * _connectionOpLock, while the timer fields and counters are shared between pool threads under
 * _syncRoot or through Interlocked flags.
 */
using System.IO;
using System.Runtime.InteropServices;
using LandaLor.Models;

namespace LandaLor.Services;

/// <summary>
/// All native work goes through the static NativeSonyCameraBridge, so two adapters would share one
/// SDK session and the static high-resolution timer flag.
/// </summary>
public sealed class SonyCameraRemoteSdkAdapter : ICameraAdapter, IDisposable
{
    /// <summary>
    /// Status code the bridge returns for a successful call; any other value is treated as an error
    /// code.
    /// </summary>
    private const int Success = 0;
    private System.Threading.Timer? _liveViewTimer;
    private System.Threading.Timer? _keepAliveTimer;
    /// <summary>
    /// Set to 1 while a PollLiveViewFrame tick is inside the SDK and back to 0 in its finally
    /// block; set and read only through Interlocked so capture and reset code can wait on it.
    /// </summary>
    private int _isPollingLiveView;
    /// <summary>
    /// Counts keep-alive pings that failed in a row; five in a row mark the camera as disconnected.
    /// </summary>
    private int _consecutivePingFailures;
    /// <summary>
    /// Set to 1 while a background recovery task from MarkDisconnected is running, so repeated
    /// disconnect reports start only one recovery.
    /// </summary>
    private int _disconnectHandlingActive;
    /// <summary>
    /// Volatile because timer callbacks and background tasks read it outside any lock; true from a
    /// successful ConnectAsync until a ResetConnection.
    /// </summary>
    private volatile bool _hasNativeSession;
    private int _consecutiveLiveViewErrors;
    /// <summary>
    /// Counts polls that returned an error or an empty frame; StartLiveViewAsync only skips a
    /// restart when this is zero.
    /// </summary>
    private int _consecutiveZeroOrErrorFrames;
    /// <summary>
    /// 1 while a capture is in progress; PollLiveViewFrame returns at once while it is set so it
    /// stays out of the SDK.
    /// </summary>
    private int _isCapturingOrPreparing;
    /// <summary>
    /// Incremented for each CaptureAsync, so the delayed clear of _isCapturingOrPreparing from an
    /// earlier capture cannot clear the flag of a newer one.
    /// </summary>
    private long _captureSessionGen;
    private const int MaxZeroOrErrorFrames = 200;

    /// <summary>
    /// Guards the two timer fields and the frame counters against the timer threads.
    /// </summary>
    private readonly object _syncRoot = new();
    /// <summary>
    /// Single permit that serialises opening, resetting and closing the native session.
    /// </summary>
    private readonly SemaphoreSlim _connectionOpLock = new(1, 1);
    /// <summary>
    /// Time of the last good frame; MinValue turns off the 15 s stall test in PollLiveViewFrame.
    /// </summary>
    private DateTime _lastFrameReceivedUtc = DateTime.MinValue;

    // --- Time precision helper for smooth 60fps preview on Windows ---
    [DllImport("winmm.dll", EntryPoint = "timeBeginPeriod", SetLastError = true)]
    private static extern uint TimeBeginPeriod(uint uMilliseconds);

    [DllImport("winmm.dll", EntryPoint = "timeEndPeriod", SetLastError = true)]
    private static extern uint TimeEndPeriod(uint uMilliseconds);

    /// <summary>
    /// Static and process-wide because timeBeginPeriod is process-wide, so each 1 ms request is
    /// matched by at most one timeEndPeriod.
    /// </summary>
    private static bool _timePeriodActive = false;

    /// <summary>
    /// Asks Windows for 1 ms timer resolution so the 16 ms live-view timer ticks close to 60 times
    /// a second instead of at the default coarser system tick; does nothing if the request is
    /// already active.
    /// </summary>
    private static void EnsureHighResTimer()
    {
        if (!_timePeriodActive)
        {
            try
            {
                TimeBeginPeriod(1);
                _timePeriodActive = true;
            }
            catch { /* Ignore if winmm is not available */ }
        }
    }

    /// <summary>
    /// Undoes EnsureHighResTimer only if it took effect, so calling it twice never issues an
    /// unmatched timeEndPeriod.
    /// </summary>
    private static void ReleaseHighResTimer()
    {
        if (_timePeriodActive)
        {
            try
            {
                TimeEndPeriod(1);
                _timePeriodActive = false;
            }
            catch { /* Ignore */ }
        }
    }

    /// <summary>
    /// Waits until a concurrent <c>PollLiveViewFrame</c> run finishes so the capture path
    /// does not overlap on <see cref="_syncRoot"/> or a second overlapping SDK live-view call.
    /// </summary>
    private void WaitForLiveViewPollToDrain(int maxWaitMs = 350)
    {
        // Checks the flag every 10 ms and gives up after maxWaitMs (350 ms by default), so a poll
        // stuck inside the SDK delays the caller by at most that long and is then ignored.
        var sw = System.Diagnostics.Stopwatch.StartNew();
        while (Interlocked.CompareExchange(ref _isPollingLiveView, 0, 0) == 1 && sw.ElapsedMilliseconds < maxWaitMs)
        {
            Thread.Sleep(10);
        }
    }

    public string DisplayName { get; } = "Sony Camera Remote SDK";

    public string ConnectedCameraName { get; private set; } = "Sony Camera";

    /// <summary>
    /// Chosen once at construction from whether the bridge DLL is present beside the app.
    /// </summary>
    public string ConnectionStatus { get; private set; } = NativeSonyCameraBridge.IsBridgeFileAvailable
        ? "Sony bridge đã có, chưa kết nối máy ảnh."
        : "Thiếu CalreLio.dll. Cần build/copy bridge Sony SDK vào thư mục chạy app.";

    public bool IsConnected { get; private set; }
    public bool SupportsLiveView => true;

    public event EventHandler<string>? ConnectionStatusChanged;
    public event EventHandler<LiveViewFrameEventArgs>? LiveViewFrameReady;

    /// <summary>
    /// Idempotent teardown called by the keep-alive tick, the live-view poll or external code; it
    /// stops both timers, clears the counters and then hands native reset and reconnection to a
    /// background task.
    /// </summary>
    public void MarkDisconnected(string reason = "USB ngắt kết nối")
    {
        bool raiseStatus;

        lock (_syncRoot)
        {
            // Read under the lock so only the call that actually flips IsConnected from true to
            // false raises the status events.
            raiseStatus = IsConnected;
            // Nothing left to tear down: not connected, no live-view timer and no native session,
            // so a second call returns here without starting recovery.
            if (!raiseStatus && _liveViewTimer is null && !_hasNativeSession)
            {
                return;
            }

            IsConnected = false;
            _liveViewTimer?.Dispose();
            _liveViewTimer = null;
            _keepAliveTimer?.Dispose();
            _keepAliveTimer = null;
            _lastFrameReceivedUtc = DateTime.MinValue;
            _consecutiveZeroOrErrorFrames = 0;
            _consecutiveLiveViewErrors = 0;
        }

        // Done outside the lock; the timers are already gone, so 1 ms resolution is no longer
        // needed.
        ReleaseHighResTimer();

        if (raiseStatus)
        {
            SetConnectionStatus($"Máy ảnh Sony đã ngắt ({reason}).");
            // Listeners get two notifications: SetConnectionStatus raises the status text, and
            // this one carries the "Disconnected:" prefix.
            ConnectionStatusChanged?.Invoke(this, $"Disconnected: {reason}");
        }

        // Auto-reset and soft-reconnect in background if camera is still physically plugged in
        if (Interlocked.CompareExchange(ref _disconnectHandlingActive, 1, 0) != 0)
        {
            // A recovery task is already running and will try to reconnect.
            return;
        }

        // Recovery runs in order: let a running poll leave the SDK, abort any capture, wait 350
        // ms, reset the SDK under the connection lock, rescan USB, reset the device, wait 1.5 s
        // and reconnect. Every step swallows its own errors so the flag is always cleared.
        Task.Run(async () =>
        {
            try
            {
                // Setting callback silence via AbortCapture is thread-safe; allow final readers to return.
                // Long waits here caused hangs when a poll was stuck inside a blocking SDK call.
                WaitForLiveViewPollToDrain();
                try
                {
                    NativeSonyCameraBridge.AbortCapture();
                }
                catch { }

                await Task.Delay(350);

                // Acquire lock to avoid overlapping stop/start during reset
                await _connectionOpLock.WaitAsync();
                try
                {
                    // Reset SDK state under lock to avoid racing with Ping/GetLiveViewFrame P/Invokes
                    if (_hasNativeSession || NativeSonyCameraBridge.IsNativeConnected())
                    {
                        try
                        {
                            NativeSonyCameraBridge.ResetConnection(out _);
                        }
                        catch { }
                        // Cleared even if ResetConnection threw, so the next ConnectAsync starts
                        // with a fresh Initialize.
                        _hasNativeSession = false;
                    }
                }
                finally
                {
                    _connectionOpLock.Release();
                }

                var stillConnected = false;
                try
                {
                    // A scan that throws counts as no camera present.
                    stillConnected = new CameraConnectionMonitor().Scan().IsConnected;
                }
                catch { }

                if (!stillConnected)
                {
                    // No camera attached: recovery stops here and reconnecting is left to a later
                    // ConnectAsync.
                    return;
                }

                // Hardware recovery: sync reset (productStatus off then on after USB re-enumeration)
                try { CameraConnectionMonitor.ResetSonyUsbDevice(); } catch { }

                // Gives the device time to come back on the bus after the USB reset before the SDK
                // looks for it.
                await Task.Delay(1500);
                
                // If not connected yet, trigger a soft reconnect attempt
                try
                {
                    // Checked again because another caller may have reconnected during the delays
                    // above.
                    if (!IsConnected)
                    {
                        var check = new CameraConnectionMonitor().Scan();
                        if (check.IsConnected)
                        {
                            // ConnectAsync takes _connectionOpLock itself; it was released above,
                            // so this cannot deadlock.
                            await ConnectAsync();
                        }
                    }
                }
                catch { }
            }
            catch { }
            finally
            {
                // Cleared in finally so a later disconnect can start a new recovery even if this
                // one failed.
                Interlocked.Exchange(ref _disconnectHandlingActive, 0);
            }
        });
    }

    /// <summary>
    /// First tick after 10 s and then every 10 s; any existing keep-alive timer is replaced and the
    /// failure count starts again at zero.
    /// </summary>
    private void StartKeepAliveTimer()
    {
        lock (_syncRoot)
        {
            _keepAliveTimer?.Dispose();
            _consecutivePingFailures = 0;
            _keepAliveTimer = new System.Threading.Timer(OnKeepAliveTick, null, TimeSpan.FromSeconds(10.0), TimeSpan.FromSeconds(10.0));
        }
    }

    private void StopKeepAliveTimer()
    {
        lock (_syncRoot)
        {
            _keepAliveTimer?.Dispose();
            _keepAliveTimer = null;
        }
    }

    /// <summary>
    /// Pings the camera only when connected and live view is off, because live-view polling does
    /// its own loss detection and would compete with a ping for the SDK.
    /// </summary>
    private void OnKeepAliveTick(object? state)
    {
        if (!IsConnected)
        {
            return;
        }

        lock (_syncRoot)
        {
            if (_liveViewTimer is not null)
            {
                // Skip keep-alive ping while live view is running
                return;
            }
        }

        try
        {
            var ping = NativeSonyCameraBridge.Ping(out var msg);
            if (ping == Success)
            {
                _consecutivePingFailures = 0;
            }
            else
            {
                _consecutivePingFailures++;
                // At the 10 s period, five failures in a row means the fifth failed tick comes
                // about 40 s after the first one.
                if (_consecutivePingFailures >= 5)
                {
                    // MarkDisconnected disposes this keep-alive timer from inside its own
                    // callback; this tick still runs to completion.
                    MarkDisconnected($"Máy ảnh không phản hồi: {msg}");
                }
            }
        }
        catch
        {
            _consecutivePingFailures++;
            if (_consecutivePingFailures >= 5)
            {
                MarkDisconnected("Mất kết nối máy ảnh khi ping");
            }
        }
    }

    /// <summary>
    /// The 18 s timeout is linked with the caller's token and covers both waiting for the lock and
    /// the native connect.
    /// </summary>
    public async Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(18));
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutCts.Token);

        await _connectionOpLock.WaitAsync(linkedCts.Token);
        try
        {
            // Both the managed flag and the bridge must report a connection; if either one does
            // not, a full re-initialise follows.
            if (IsConnected && NativeSonyCameraBridge.IsNativeConnected())
            {
                return;
            }

            await Task.Run(() =>
            {
                // Cancellation is checked only at these points; once a native call has started, it
                // runs to completion.
                linkedCts.Token.ThrowIfCancellationRequested();
                // Never rip down an active CaptureCallback thread; wait briefly for live view to finish
                WaitForLiveViewPollToDrain();

                // If SDK is already in a session, deinitialize first to allow a clean fresh init without causing SDK internal conflicts
                if (_hasNativeSession || NativeSonyCameraBridge.IsNativeConnected())
                {
                    try
                    {
                        NativeSonyCameraBridge.AbortCapture(); // Safe way to interrupt without faulting native C++
                        NativeSonyCameraBridge.ResetConnection(out _);
                        _hasNativeSession = false;
                        Thread.Sleep(300); // Give USB enough time to settle down before initializing again
                    }
                    catch { }
                }

                // Initialize must succeed before a camera can be opened; EnsureSuccess throws with
                // the bridge's message otherwise.
                EnsureSuccess(NativeSonyCameraBridge.Initialize(out var initMsg), initMsg);
                var result = NativeSonyCameraBridge.ConnectFirstCamera(out var message);
                // A failed first connect gets one retry after 1.2 s; only the second result
                // decides success.
                if (result != 0)
                {
                    // Allow camera hardware an extra moment (e.g. 1.2s) to initialize/wake after power cycle
                    Thread.Sleep(1200);
                    linkedCts.Token.ThrowIfCancellationRequested();
                    result = NativeSonyCameraBridge.ConnectFirstCamera(out message);
                }

                EnsureSuccess(result, message);
                // The status of this call is ignored; if the name comes back empty, the connect
                // message is used instead and cleaned by ToFriendlyCameraName.
                NativeSonyCameraBridge.GetConnectedCameraName(out var sdkName, out _);
                ConnectedCameraName = ToFriendlyCameraName(string.IsNullOrWhiteSpace(sdkName) ? message : sdkName);
                _hasNativeSession = true;
                IsConnected = true;
                // Starts the stall clock at connect time so the 15 s no-frame check does not fire
                // as soon as live view starts.
                _lastFrameReceivedUtc = DateTime.UtcNow;
                _consecutiveZeroOrErrorFrames = 0;
                _consecutiveLiveViewErrors = 0;
                SetConnectionStatus($"Đã kết nối {ConnectedCameraName}.");
                // Keep-alive runs while connected without live view; StartLiveViewAsync stops it
                // again.
                StartKeepAliveTimer();
            }, linkedCts.Token);
        }
        finally
        {
            _connectionOpLock.Release();
        }
    }

    /// <summary>
    /// Disconnect errors are swallowed, but the 1 s pause and the reconnect honour cancellation and
    /// let their exceptions through.
    /// </summary>
    public async Task ResetAndReconnectAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            await DisconnectAsync(cancellationToken);
        }
        catch
        {
            // Ignore disconnect errors during soft reset
        }

        await Task.Delay(1000, cancellationToken);
        await ConnectAsync(cancellationToken);
    }

    /// <summary>
    /// Polling is stopped before the connection lock is taken; the native reset and the managed
    /// state change then happen under the lock, on a pool thread.
    /// </summary>
    public async Task DisconnectAsync(CancellationToken cancellationToken = default)
    {
        StopKeepAliveTimer();
        await StopLiveViewAsync(cancellationToken);
        await _connectionOpLock.WaitAsync(cancellationToken);
        try
        {
            await Task.Run(() =>
            {
                WaitForLiveViewPollToDrain();
                var previousName = ConnectedCameraName;
                // Stays 0 when there was no session to reset, so the status then reports a normal
                // disconnect.
                var result = 0;
                string? message = "";
                // Full reset after USB flap or poll timing — unblocks "native disconnected" and next ConnectAsync.
                if (_hasNativeSession || NativeSonyCameraBridge.IsNativeConnected())
                {
                    result = NativeSonyCameraBridge.ResetConnection(out message);
                    _hasNativeSession = false;
                }

                // Cleared even when ResetConnection returned an error; the error shows only in the
                // status text.
                IsConnected = false;
                ConnectedCameraName = "Sony Camera";
                SetConnectionStatus(result == 0
                    ? $"Đã ngắt kết nối {previousName}."
                    : string.IsNullOrWhiteSpace(message) ? "Chưa ngắt được Sony SDK." : message);
            }, cancellationToken);
        }
        finally
        {
            _connectionOpLock.Release();
        }
    }

    /// <summary>
    /// If polling already runs with no failed frames, the stall clock is refreshed and nothing else
    /// happens; otherwise live view is started on the camera, connecting first if needed.
    /// </summary>
    public async Task StartLiveViewAsync(CancellationToken cancellationToken = default)
    {
        lock (_syncRoot)
        {
            if (IsConnected && _liveViewTimer is not null && _consecutiveZeroOrErrorFrames == 0)
            {
                _lastFrameReceivedUtc = DateTime.UtcNow;
                return;
            }
        }

        if (!IsConnected)
        {
            await ConnectAsync(cancellationToken);
        }

        // The ping is stopped before StartLiveView so it cannot call into the SDK while live view
        // is starting; frame polling takes over loss detection.
        StopKeepAliveTimer();
        await Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            EnsureSuccess(NativeSonyCameraBridge.StartLiveView(out var message), message);
        }, cancellationToken);

        // Requested only after the native StartLiveView succeeded; on failure the exception leaves
        // before 1 ms resolution is taken.
        EnsureHighResTimer();

        lock (_syncRoot)
        {
            _consecutiveLiveViewErrors = 0;
            _consecutiveZeroOrErrorFrames = 0;
            _lastFrameReceivedUtc = DateTime.UtcNow;
            _liveViewTimer?.Dispose();
            // Due time zero gives a first frame at once, and the 16 ms period aims at about 60
            // fps; ticks that overlap are dropped by the _isPollingLiveView guard.
            _liveViewTimer = new System.Threading.Timer(PollLiveViewFrame, null, TimeSpan.Zero, TimeSpan.FromMilliseconds(16.0));
        }
        SetConnectionStatus($"Đang xem live view từ {ConnectedCameraName}.");
    }

    /// <summary>
    /// Stops the poll timer first so no new tick enters the SDK, then stops live view on the camera
    /// and returns to keep-alive pings.
    /// </summary>
    public async Task StopLiveViewAsync(CancellationToken cancellationToken = default)
    {
        ReleaseHighResTimer();
        lock (_syncRoot)
        {
            _liveViewTimer?.Dispose();
            _liveViewTimer = null;
        }

        if (IsConnected)
        {
            await Task.Run(() =>
            {
                try
                {
                    // Failure to stop live view is ignored so a disconnect can still go ahead.
                    NativeSonyCameraBridge.StopLiveView(out _);
                }
                catch
                {
                    // Ignore shutdown errors for live view
                }
            }, cancellationToken);

            // Checked again because a disconnect may have happened while StopLiveView was running.
            if (IsConnected)
            {
                StartKeepAliveTimer();
            }
        }

        // When disconnected, the current status is set again as it is, which raises
        // ConnectionStatusChanged once more with unchanged text.
        SetConnectionStatus(IsConnected ? $"Đã dừng live view từ {ConnectedCameraName}." : ConnectionStatus);
    }

    /// <summary>
    /// Forwards the folder and shot number to the bridge; the finally block restarts the stall
    /// clock and counters so time spent preparing is not counted against live view.
    /// </summary>
    public async Task PrepareCaptureAsync(string outputDirectory, int shotNumber, CancellationToken cancellationToken = default)
    {
        if (!IsConnected)
        {
            await ConnectAsync(cancellationToken);
        }

        try
        {
            await Task.Run(() =>
            {
                NativeSonyCameraBridge.PrepareCapture(outputDirectory, shotNumber);
            }, cancellationToken);
        }
        finally
        {
            _lastFrameReceivedUtc = DateTime.UtcNow;
            _consecutiveZeroOrErrorFrames = 0;
            _consecutiveLiveViewErrors = 0;
        }
    }

    /// <summary>
    /// Aborts then cancels the prepared capture, and always clears the capture flag so live-view
    /// polling resumes.
    /// </summary>
    public Task CancelPreparedCaptureAsync()
    {
        return Task.Run(() =>
        {
            try
            {
                NativeSonyCameraBridge.AbortCapture();
                NativeSonyCameraBridge.CancelPreparedCapture();
            }
            finally
            {
                _lastFrameReceivedUtc = DateTime.UtcNow;
                _consecutiveZeroOrErrorFrames = 0;
                _consecutiveLiveViewErrors = 0;
                Interlocked.Exchange(ref _isCapturingOrPreparing, 0);
            }
        });
    }

    /// <summary>
    /// Capture runs in this order: confirm the connection, pause polling, take the shot with one
    /// retry, check the file exists, then resume polling in finally.
    /// </summary>
    public async Task<string> CaptureAsync(string outputDirectory, int shotNumber, CancellationToken cancellationToken = default)
    {
        // Called before any camera work, so a failed check leaves camera state unchanged.
        LicenseService.Current.RequireActive();
        if (!IsConnected)
        {
            await ConnectAsync(cancellationToken);
        }

        // Checked again because a disconnect can slip in between ConnectAsync returning and this
        // point.
        if (!IsConnected)
        {
            throw new InvalidOperationException("Máy ảnh Sony chưa được kết nối hoặc đã bị ngắt.");
        }

        Directory.CreateDirectory(outputDirectory);

        // The generation taken here is compared by the delayed clear in finally.
        var sessionGen = Interlocked.Increment(ref _captureSessionGen);
        NativeSonyCameraBridge.BeginExclusiveCaptureSession();
        // Set before the timers are touched, so a tick that is already running sees it at its
        // second check and leaves.
        Interlocked.Exchange(ref _isCapturingOrPreparing, 1);

        // Suspend live view and keep-alive polling smoothly
        lock (_syncRoot)
        {
            // The timer is paused rather than disposed so finally can resume the same timer with
            // Change.
            _liveViewTimer?.Change(Timeout.Infinite, Timeout.Infinite);
            StopKeepAliveTimer();
        }

        // Yank the rug out from under any active blocking SDK GetLiveViewFrame call
        var waitSw = System.Diagnostics.Stopwatch.StartNew();
        // A short busy wait of at most 60 ms, much tighter than WaitForLiveViewPollToDrain, so the
        // capture is not held up by a slow poll.
        while (Interlocked.CompareExchange(ref _isPollingLiveView, 0, 0) == 1 && waitSw.ElapsedMilliseconds < 60)
        {
            Thread.SpinWait(200);
        }

        // Cancelling the token aborts the blocking native capture instead of waiting for it to
        // finish.
        using var abortReg = cancellationToken.Register(() => NativeSonyCameraBridge.AbortCapture());

        try
        {
            var filePath = await Task.Run(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();

                string? filePath = "";
                string? message = "";
                var result = -1;
                // At most two attempts. The loop stops early on a success with an existing file,
                // on status -1015, on cancellation or when the native link is gone; otherwise it
                // waits 400 ms and opens a new exclusive session before retrying.
                for (var attempt = 1; attempt <= 2; attempt++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    result = NativeSonyCameraBridge.CaptureStill(outputDirectory, shotNumber, out filePath, out message);
                    if ((result == Success && !string.IsNullOrWhiteSpace(filePath) && File.Exists(filePath)) ||
                        result == -1015 ||
                        cancellationToken.IsCancellationRequested ||
                        !NativeSonyCameraBridge.IsNativeConnected())
                    {
                        break;
                    }

                    if (attempt < 2)
                    {
                        Thread.Sleep(400);
                        NativeSonyCameraBridge.BeginExclusiveCaptureSession();
                    }
                }

                // Only the status of the last attempt is checked; a success without a file on disk
                // still fails below.
                EnsureSuccess(result, message);

                if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
                {
                    throw new InvalidOperationException("Sony SDK đã chụp nhưng chưa trả về file ảnh hợp lệ.");
                }

                // Wait until file handle can be opened for read with no sharing exclusivity
                for (var i = 0; i < 25; i++)
                {
                    try
                    {
                        // Sleeps 100 ms after a locked file or one of at most 1 KB, so 25
                        // retries add up to about 2.5 s; the path is returned after the loop
                        // whether or not the size test passed.
                        var fi = new FileInfo(filePath);
                        if (fi.Exists && fi.Length > 1024)
                        {
                            using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                            if (fs.Length > 1024)
                            {
                                break;
                            }
                        }
                    }
                    catch (IOException)
                    {
                    }
                    Thread.Sleep(100);
                }

                return filePath;
            }, cancellationToken);

            // Cancellation that arrives after the native capture finished still discards the
            // result.
            cancellationToken.ThrowIfCancellationRequested();
            return filePath;
        }
        finally
        {
            // Immediately unsuspend active high-priority preview timer for maximum frame-rate — do not block on sleeps.
            _lastFrameReceivedUtc = DateTime.UtcNow;
            _consecutiveZeroOrErrorFrames = 0;
            _consecutiveLiveViewErrors = 0;
            // Called before the delayed clear below is scheduled.
            NativeSonyCameraBridge.EndExclusiveCaptureSession(400);

            // Clears the capture flag 400 ms later, but only if no newer capture has started.
            // Example: capture A has generation 5 and capture B starts within 400 ms with 6; A's
            // task reads 6, which is not 5, so B's flag stays set.
            _ = Task.Run(async () =>
            {
                // Hold lockout ~400ms after the last file path returns, but skip SDK protocol-finish
                // teardown — boundary reads can still be in flight off the poll tick.
                await Task.Delay(400);
                if (Volatile.Read(ref _captureSessionGen) == sessionGen)
                {
                    Interlocked.Exchange(ref _isCapturingOrPreparing, 0);
                }
            });

            lock (_syncRoot)
            {
                if (_liveViewTimer is not null && IsConnected)
                {
                    // Polling resumes after a 450 ms due time, which falls after the 400 ms clear
                    // of the capture flag, and then returns to the 16 ms period.
                    _liveViewTimer.Change(TimeSpan.FromMilliseconds(450), TimeSpan.FromMilliseconds(16));
                }
                else if (IsConnected)
                {
                    // Without live view the keep-alive stopped at the start of the capture is
                    // restarted.
                    StartKeepAliveTimer();
                }
            }
        }
    }

    /// <summary>
    /// Returns false without calling the SDK when disconnected; otherwise maps the native status to
    /// true only on Success.
    /// </summary>
    public Task<bool> SetPropertyAsync(uint propertyCode, ulong value, CancellationToken cancellationToken = default)
    {
        if (!IsConnected)
        {
            return Task.FromResult(false);
        }

        return Task.Run(() =>
        {
            var result = NativeSonyCameraBridge.SetDeviceProperty(propertyCode, value, out _);
            return result == Success;
        }, cancellationToken);
    }

    /// <summary>
    /// Sets six properties from the event definition, always in the order shown. Per-property
    /// results are ignored, and an exception from any parse or set skips the remaining properties
    /// without reporting it.
    /// </summary>
    public Task ApplyCameraSettingsAsync(EventDefinition eventDef, CancellationToken cancellationToken = default)
    {
        if (!IsConnected || eventDef is null)
        {
            return Task.CompletedTask;
        }

        return Task.Run(() =>
        {
            try
            {
                // 1. Shutter Speed
                var shutterVal = NativeSonyCameraBridge.ParseShutterSpeedToSony(eventDef.CameraShutterSpeed);
                NativeSonyCameraBridge.SetDeviceProperty(259u, shutterVal, out _);

                // 2. Aperture
                var apertureVal = NativeSonyCameraBridge.ParseApertureToSony(eventDef.CameraAperture);
                NativeSonyCameraBridge.SetDeviceProperty(256u, apertureVal, out _);

                // 3. ISO
                var isoVal = NativeSonyCameraBridge.ParseIsoToSony(eventDef.CameraIso);
                NativeSonyCameraBridge.SetDeviceProperty(260u, isoVal, out _);

                // 4. White Balance
                var wbVal = NativeSonyCameraBridge.ParseWhiteBalanceToSony(eventDef.CameraWhiteBalance);
                NativeSonyCameraBridge.SetDeviceProperty(263u, wbVal, out _);

                // 5. Focus Mode
                var focusVal = NativeSonyCameraBridge.ParseFocusModeToSony(eventDef.CameraFocusMode);
                NativeSonyCameraBridge.SetDeviceProperty(264u, focusVal, out _);

                // 6. Exposure Compensation
                var expCompVal = NativeSonyCameraBridge.ParseExposureCompToSony(eventDef.CameraExposureComp);
                NativeSonyCameraBridge.SetDeviceProperty(257u, expCompVal, out _);
            }
            catch
            {
                // Ignore gracefully
            }
        }, cancellationToken);
    }

    /// <summary>
    /// Stops timers and high-resolution timing, then resets the SDK whether or not a session was
    /// open; the connection lock is not taken.
    /// </summary>
    public void Dispose()
    {
        ReleaseHighResTimer();
        StopKeepAliveTimer();
        lock (_syncRoot)
        {
            IsConnected = false;
            _liveViewTimer?.Dispose();
            _liveViewTimer = null;
        }

        try
        {
            NativeSonyCameraBridge.ResetConnection(out _);
        }
        catch { }
    }

    /// <summary>
    /// Runs on a pool thread every 16 ms. It checks state both before and after taking the
    /// _isPollingLiveView flag because a capture or disconnect can start between the two checks.
    /// </summary>
    private void PollLiveViewFrame(object? state)
    {
        if (!IsConnected || _liveViewTimer is null)
        {
            return;
        }

        // Immediately yield if capture is starting and has no lock entirely to minimize lock contention
        if (_isCapturingOrPreparing == 1 || NativeSonyCameraBridge.IsCaptureSessionBusy())
        {
            // During a capture the stall clock and counters are kept fresh so the pause is never
            // read as a lost camera.
            _lastFrameReceivedUtc = DateTime.UtcNow;
            _consecutiveZeroOrErrorFrames = 0;
            _consecutiveLiveViewErrors = 0;
            return;
        }

        // A previous tick is still in the SDK, so this tick is dropped instead of queuing behind
        // it.
        if (Interlocked.Exchange(ref _isPollingLiveView, 1) == 1)
        {
            return;
        }

        try
        {
            if (!IsConnected || _liveViewTimer is null)
            {
                return;
            }

            if (_isCapturingOrPreparing == 1 || NativeSonyCameraBridge.IsCaptureSessionBusy())
            {
                _lastFrameReceivedUtc = DateTime.UtcNow;
                _consecutiveZeroOrErrorFrames = 0;
                _consecutiveLiveViewErrors = 0;
                return;
            }

            // Only a Success status with a non-empty frame counts as a good frame and is passed to
            // listeners on this timer thread.
            var frameStatus = NativeSonyCameraBridge.GetLiveViewFrame(out var frame, out var message);
            if (frameStatus == Success && frame.Length > 0)
            {
                _lastFrameReceivedUtc = DateTime.UtcNow;
                _consecutiveZeroOrErrorFrames = 0;
                _consecutiveLiveViewErrors = 0; // Reset error counter on successful frame
                LiveViewFrameReady?.Invoke(this, new LiveViewFrameEventArgs(frame));
            }
            else
            {
                // Status 0 with an empty frame resets the error run but still counts as a
                // zero-or-error frame.
                if (frameStatus != 0)
                {
                    _consecutiveLiveViewErrors++;
                }
                else
                {
                    _consecutiveLiveViewErrors = 0;
                }

                _consecutiveZeroOrErrorFrames++;

                var isNativeDisconnected = !NativeSonyCameraBridge.IsNativeConnected();
                // True only when a frame time is set and more than 15 s have passed since it.
                var noFrameStall = _lastFrameReceivedUtc != DateTime.MinValue &&
                                   (DateTime.UtcNow - _lastFrameReceivedUtc) > TimeSpan.FromSeconds(15.0);

                // If camera has gone physically offline and we haven't received any valid frames for 15 seconds, disconnect
                if (IsConnected && isNativeDisconnected && noFrameStall)
                {
                    // Requires both a native link reported down and a 15 s stall, so a short USB
                    // glitch with frames still arriving does not disconnect.
                    MarkDisconnected("Mất kết nối máy ảnh Sony qua USB");
                }
                // Legacy failsafe: if SDK has reported errors for a large number of consecutive frames AND no frames for 15 seconds
                else if (IsConnected && _consecutiveLiveViewErrors >= 400 && noFrameStall)
                {
                    // At 16 ms a tick, 400 errors in a row take at least about 6.4 s, and the 15 s
                    // stall is also needed.
                    MarkDisconnected("Mất kết nối máy ảnh Sony qua USB");
                }
                else if (!string.IsNullOrWhiteSpace(message) && frameStatus != Success && _consecutiveLiveViewErrors % 30 == 1)
                {
                    // Status updates are throttled to the 1st, 31st, 61st and later errors of a
                    // run so a failing camera does not flood listeners.
                    SetConnectionStatus(message);
                }
            }
        }
        catch (Exception ex)
        {
            // Track errors but avoid log spam
            _consecutiveLiveViewErrors++;
            // A thrown poll disconnects only through the count-and-stall rule; the native-link
            // check is not used here.
            var noFrameStall = _lastFrameReceivedUtc != DateTime.MinValue &&
                               (DateTime.UtcNow - _lastFrameReceivedUtc) > TimeSpan.FromSeconds(15.0);

            if (IsConnected && _consecutiveLiveViewErrors >= 400 && noFrameStall)
            {
                MarkDisconnected($"Lỗi live view: {ex.Message}");
            }
        }
        finally
        {
            // Always released, so an exception cannot block every later tick.
            Interlocked.Exchange(ref _isPollingLiveView, 0);
        }
    }

    /// <summary>
    /// Turns a bridge status into an exception, preferring the bridge's message and otherwise
    /// putting the numeric code in the text.
    /// </summary>
    private static void EnsureSuccess(int result, string? message)
    {
        if (result == Success)
        {
            return;
        }

        throw new InvalidOperationException(string.IsNullOrWhiteSpace(message)
            ? $"Sony Camera Remote SDK lỗi mã {result}."
            : message);
    }

    /// <summary>
    /// Removes the "Already connected:" prefix before "Connected:", because doing it the other way
    /// round would leave "Already" behind. Two model codes get fixed names, an empty name becomes
    /// "Sony Camera", and other names get a "Sony" prefix if they lack one; for example "Connected:
    /// XYZ" becomes "Sony XYZ".
    /// </summary>
    private static string ToFriendlyCameraName(string cameraName)
    {
        cameraName = cameraName
            .Replace("Already connected:", "", StringComparison.OrdinalIgnoreCase)
            .Replace("Connected:", "", StringComparison.OrdinalIgnoreCase)
            .Trim();

        if (cameraName.Contains("ILCE-7M4", StringComparison.OrdinalIgnoreCase))
        {
            return "Sony A7IV (ILCE-7M4)";
        }

        if (cameraName.Contains("ILCE-7C", StringComparison.OrdinalIgnoreCase))
        {
            return "Sony A7C (ILCE-7C)";
        }

        if (string.IsNullOrWhiteSpace(cameraName))
        {
            return "Sony Camera";
        }

        return cameraName.Contains("Sony", StringComparison.OrdinalIgnoreCase)
            ? cameraName
            : $"Sony {cameraName}";
    }

    /// <summary>
    /// Raises the event on the calling thread, which is often a timer or pool thread, so UI
    /// listeners must marshal to the dispatcher themselves.
    /// </summary>
    private void SetConnectionStatus(string status)
    {
        ConnectionStatus = status;
        ConnectionStatusChanged?.Invoke(this, status);
    }
}
