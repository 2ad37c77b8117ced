/*
 * Runs one whole booth capture session as an async workflow. Guard checks come first: licence, pro
 * capture rights, a busy flag and a selected frame. The method then resets the per-session flags,
 * starts a new session with a fresh cancellation source and loops over shots. For each shot it
 * waits for a tap, or for an optional preview tap followed by a countdown. It captures with one
 * retry, moves the file into the raw originals folder, optionally mirrors it and shows it in a
 * review window while an optional beauty pass finishes. An Esc retake discards the shot and
 * rewinds. Flags such as _isEscRetakeRequested, _exitCaptureRequested and _shotAttemptGeneration
 * are read again after each await, so a change made during a wait decides the next step. The
 * finally block always runs cleanup, even after an early return. The session's fields and the
 * small helpers it calls sit above it: manual and Pro mode, the self-service time limit and its
 * countdown, the mirrored copy and the preview decode.
 */
#nullable disable
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using LandaLor.Models;
using LandaLor.Services;

namespace LandaLor
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// The camera the booth shoots with; the constructor starts it on the mock camera and
        /// AttachCameraAdapter swaps it.
        /// </summary>
        private ICameraAdapter _camera;
        private bool _isCapturing;
        private bool _captureWorkflowActive;
        private bool _isPreparingBooth;
        private CancellationTokenSource _captureCancellation;
        /// <summary>
        /// Esc, exit, rewind and tap-to-shoot requests that the handlers raise and the workflow
        /// reads after each await.
        /// </summary>
        private bool _exitCaptureRequested;
        private bool _isEscRetakeRequested;
        private bool _hasEscapedCurrentShot;
        private bool _isRewindPreviousShot;
        private bool _instantCaptureRequested;
        private bool _isWaitingForManualTrigger;
        private bool _isWaitingForPreviewTrigger;
        private TaskCompletionSource<bool> _manualTriggerTcs;
        private TaskCompletionSource<bool> _previewTriggerTcs;
        /// <summary>
        /// Bumped for every shot attempt and every reset, so late callbacks of an old attempt can
        /// tell they are stale; _sessionGeneration does the same for a whole guest.
        /// </summary>
        private int _shotAttemptGeneration;
        /// <summary>
        /// Mirroring: whether the shot under review is shown mirrored, the review window and its
        /// shot, and a flip of all the session's photos in progress.
        /// </summary>
        private bool _reviewIsMirrored;
        private bool _flipReviewOpen;
        private int _flipReviewShot;
        private bool _isFlippingSessionPhotos;
        /// <summary>
        /// Stopwatch timestamp of the session start, which the self-service time limit counts
        /// from.
        /// </summary>
        private long _selfStarted;
        private DispatcherTimer _selfSessionHudTimer;

        /// <summary>
        /// Self-service and manual events wait for a tap before every shot instead of counting
        /// down.
        /// </summary>
        private bool IsManualMode => SelectedEvent?.IsCaptureModeManual == true || SelectedEvent?.IsCaptureModeSelf == true;

        /// <summary>
        /// The smart capture mode (the first of CaptureModes: shoot extra and replace bad shots)
        /// is the Pro mode: the guest always picks the shots, and the licence must allow it.
        /// </summary>
        private bool IsProMode => SelectedCaptureMode == CaptureModes[0];

        /// <summary>
        /// Time left of a self-service session with a time limit, counted from _selfStarted;
        /// Timeout.InfiniteTimeSpan when the event sets no limit.
        /// </summary>
        private TimeSpan SelfRemaining =>
            SelectedEvent?.CaptureModeKind == "Self" && SelectedEvent.SelfSessionMinutes > 0
                ? TimeSpan.FromMinutes(SelectedEvent.SelfSessionMinutes) - Stopwatch.GetElapsedTime(_selfStarted)
                : Timeout.InfiniteTimeSpan;

        private void ShowCaptureUpgrade() =>
            ShowNonBlockingWarning("Chế độ chụp Pro cần gói Pro. Vui lòng nâng cấp tài khoản hoặc chọn quy trình chụp cố định.", "LANDALOR");

        /// <summary>
        /// Shows the self-service countdown once a second while a self session with a time limit
        /// runs; other sessions show none.
        /// </summary>
        private void StartSelfSessionHudTimer()
        {
            StopSelfSessionHudTimer();
            if (SelfRemaining == Timeout.InfiniteTimeSpan)
            {
                return;
            }

            _selfSessionHudTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _selfSessionHudTimer.Tick += (_, _) => UpdateSelfSessionCountdownUi();
            UpdateSelfSessionCountdownUi();
            _selfSessionHudTimer.Start();
        }

        private void StopSelfSessionHudTimer()
        {
            _selfSessionHudTimer?.Stop();
            _selfSessionHudTimer = null;
            SelfSessionCountdownVisibility = Visibility.Collapsed;
            OnPropertyChanged(nameof(SelfSessionCountdownVisibility));
        }

        private static string CreateMirroredCopy(string path) => CapturedPhotoMirror.Create(path);

        private static BitmapImage LoadPreviewBitmap(string path) => LoadBitmap(path, 1600);

        /// <summary>
        /// liveViewPrepared set to true skips the EnsureSonyLiveViewForBoothAsync call, for a
        /// caller that has already started live view. Every guard that fails returns before any
        /// capture state changes, so no cleanup is needed for those exits.
        /// </summary>
        private async Task RunSmartCaptureWorkflowAsync(bool liveViewPrepared)
        {
            // The licence check comes first, so a refused licence stops the run before any
            // session, folder or timer exists.
            if (!CheckLicense())
            {
                return;
            }

            // Pro mode also needs the pro capture right. Without it the upgrade prompt is shown
            // and nothing else happens.
            if (IsProMode && !LicenseService.Current.CanUseProCapture)
            {
                ShowCaptureUpgrade();
                return;
            }

            // Re-entry guard. While a workflow, a capture or a beauty capture is running, a second
            // call only updates the status text and returns. This keeps one workflow owning
            // _captureCancellation and the shot fields at a time.
            if (_captureWorkflowActive || _isCapturing || IsBeautyCapturing)
            {
                StatusText = "Đang xử lý lượt chụp hiện tại.";
                return;
            }

            // Any selection timeout is stopped, and the session start time is stamped as a
            // Stopwatch timestamp before the HUD timer starts.
            StopSelectionTimeout();
            _selfStarted = Stopwatch.GetTimestamp();
            StartSelfSessionHudTimer();
            // The Esc, exit and rewind flags are cleared here so that a request left over from an
            // earlier run cannot abort or rewind this one.
            _exitCaptureRequested = false;
            _isEscRetakeRequested = false;
            _hasEscapedCurrentShot = false;
            _isRewindPreviousShot = false;
            // A missing frame is checked before the try block. This early return therefore skips
            // the finally cleanup, which is fine because no capture state has been set yet.
            if (SelectedTemplate is null)
            {
                MessageBox.Show("Vui lòng chọn khung ảnh trước.");
                return;
            }

            // Slots and live view buffers are cleared before SetCapturing(true).
            // _captureWorkflowActive is set just before the try, so the finally block always
            // clears it again.
            CaptureSlotItems.Clear();
            ClearLiveViewBuffers(true);
            SetCapturing(true);
            _captureWorkflowActive = true;
            try
            {
                try
                {
                    // The previous token source is disposed and a new one created for this run.
                    // The token is copied into a local so the delegates and waits below keep using
                    // it, even though the field is disposed and nulled in finally.
                    _captureCancellation?.Dispose();
                    _captureCancellation = new CancellationTokenSource();
                    CancellationToken cancellationToken = _captureCancellation.Token;
                    StartNewSession();
                    InitializeCaptureSlotProgress();
                    // Automatic live view recording starts only when recording is enabled, set to
                    // auto, and not already running. The recording is mirrored only when both the
                    // record-mirror and the live-view-mirror options are on.
                    if (SelectedEvent?.LiveViewRecordingEnabled == true && SelectedEvent.IsLiveViewRecordAuto && !LiveViewRecorderService.Current.IsRecording)
                    {
                        string recordDirectory = SelectedEvent.LiveViewRecordDirectory;
                        bool mirrorRecording = SelectedEvent.LiveViewRecordMirror && SelectedEvent.MirrorLiveView;
                        LiveViewRecorderService.Current.StartRecording(recordDirectory, _currentSession?.SessionId, SelectedEvent.LiveViewRecordQuality, mirrorRecording);
                    }

                    _capturePresentation.ShowLive();
                    // The segmentation warm-up call is not awaited, so it runs alongside the rest
                    // of the setup when the beauty filter is on.
                    if (SelectedEvent?.BeautyFilterEnabled == true)
                    {
                        SkinSegmentation.WarmUpAsync();
                    }

                    // Any pending background live view stop is awaited first, so that stop
                    // completes before booth live view is ensured.
                    await _backgroundLiveViewStop;
                    if (!liveViewPrepared)
                    {
                        await EnsureSonyLiveViewForBoothAsync(false);
                    }

                    // The run stops here if cancellation came during setup. If _camera is still
                    // the mock instance, no real camera is connected, and the
                    // InvalidOperationException goes to the general catch, which logs it and
                    // returns to the templates screen.
                    cancellationToken.ThrowIfCancellationRequested();
                    if (ReferenceEquals(_camera, _mockCamera))
                    {
                        throw new InvalidOperationException("Chưa kết nối máy ảnh. Hãy bật Xem live view trước khi chụp.");
                    }

                    AnnounceCaptureCameraMode();
                    // The shot count starts from the frame's required photos. Example: a frame
                    // needing 4 in Self mode with 2 extra shots gives 6. In Extra mode with
                    // ExtraShotsCount 0 it gives 4 + max(1, 0) = 5. "Self" is matched exactly and
                    // "Extra" ignoring case. The checked addition turns an overflow into an
                    // exception for the general catch.
                    int totalShots = SelectedTemplate.RequiredPhotos;
                    if (SelectedEvent?.CaptureModeKind == "Self")
                    {
                        totalShots += SelectedEvent.SelfExtraShotsCount;
                    }

                    if (string.Equals(SelectedEvent?.CaptureModeKind, "Extra", StringComparison.OrdinalIgnoreCase))
                    {
                        totalShots = checked(totalShots + Math.Max(1, SelectedEvent?.ExtraShotsCount ?? 1));
                    }

                    // shotNumber is 1-based. It advances only after a kept shot. A rewind sets it
                    // to the value returned by HandleEscRewind, and a retake in place uses
                    // continue without changing it.
                    int shotNumber = 1;
                    while (shotNumber <= totalShots)
                    {
                        // At the start of each attempt the Esc flag is cleared and the display is
                        // put back to live view with no preview, so the previous shot's review
                        // image does not linger.
                        _isEscRetakeRequested = false;
                        _currentShotIndex = shotNumber;
                        SetCapturing(true);
                        _capturePresentation.ShowLive();
                        PreviewImage = null;
                        OnPropertyChanged("PreviewImage");
                        OnPropertyChanged("LiveViewDisplayVisibility");
                        OnPropertyChanged("IntermediateCapturePreviewVisibility");
                        OnPropertyChanged("LiveViewMaskVisibility");
                        UpdateLiveViewMask(shotNumber, true);
                        UpdateCaptureSlotActive(shotNumber);
                        RefreshCaptureSlotProperties();
                        NotifyLiveSharingVisibilities();
                        // The review time defaults to 1 second when no event is selected.
                        TimeSpan reviewDuration = TimeSpan.FromSeconds(SelectedEvent?.PhotoReviewSeconds ?? 1);
                        bool manualMode = IsManualMode;
                        // When there is no session or store, the code falls back to a new Guid and
                        // a folder under SessionsRoot. Each attempt gets its own folder, for
                        // example shot_2_ followed by 32 hex digits. Two attempts at the same shot
                        // number therefore never share files.
                        string sessionId = _currentSession?.SessionId ?? Guid.NewGuid().ToString();
                        string sessionDirectory = _sessionStore?.GetSessionDirectory(sessionId) ?? Path.Combine(AppPaths.SessionsRoot, sessionId);
                        string shotDirectory = Path.Combine(sessionDirectory, $"shot_{shotNumber}_{Guid.NewGuid():N}");
                        Directory.CreateDirectory(shotDirectory);
                        string countdownCapturePath = null;
                        // An Esc request raised while the UI was being reset throws away the new
                        // folder and rewinds. A rewind target of zero or less ends the run, and
                        // the finally block still cleans up.
                        if (_isEscRetakeRequested)
                        {
                            DeleteShotDirectory(shotDirectory);
                            int rewindShot = HandleEscRewind(shotNumber, totalShots);
                            if (rewindShot <= 0)
                            {
                                return;
                            }

                            shotNumber = rewindShot;
                            continue;
                        }

                        // Manual mode waits for a tap through _manualTriggerTcs. The token
                        // registration cancels that wait when the run is cancelled. The using
                        // block removes the registration once the wait ends, so a later
                        // cancellation cannot touch this completed source.
                        if (manualMode)
                        {
                            WorkflowStage = "Chạm để chụp";
                            WorkflowStageDetail = $"Tấm {shotNumber}/{totalShots}. Chạm vào màn hình để chụp!";
                            StatusText = $"Tấm {shotNumber}/{totalShots}: Chạm bất kỳ đâu để chụp ngay.";
                            CountdownText = "";
                            _isWaitingForManualTrigger = true;
                            OnPropertyChanged("BoothManualCapturePromptVisibility");
                            _manualTriggerTcs = new TaskCompletionSource<bool>();
                            using (cancellationToken.Register(() => _manualTriggerTcs.TrySetCanceled()))
                            {
                                try
                                {
                                    // In Self mode with a time limit, the wait lasts at most the
                                    // remaining session time. If no time is left, or the wait
                                    // times out, break leaves the whole shot loop, and the photo
                                    // count check after the loop decides what happens next.
                                    if (SelectedEvent?.CaptureModeKind == "Self" && SelectedEvent.SelfSessionMinutes > 0)
                                    {
                                        TimeSpan remaining = SelfRemaining;
                                        if (remaining <= TimeSpan.Zero)
                                        {
                                            break;
                                        }

                                        try
                                        {
                                            await _manualTriggerTcs.Task.WaitAsync(remaining, cancellationToken);
                                        }
                                        catch (TimeoutException)
                                        {
                                            break;
                                        }
                                    }
                                    else
                                    {
                                        await _manualTriggerTcs.Task;
                                    }
                                }
                                catch (OperationCanceledException)
                                {
                                    _isWaitingForManualTrigger = false;
                                    OnPropertyChanged("BoothManualCapturePromptVisibility");
                                    DeleteShotDirectory(shotDirectory);
                                    if (!_isEscRetakeRequested)
                                    {
                                        throw;
                                    }

                                    await _camera.CancelPreparedCaptureAsync();
                                    int rewindShot = HandleEscRewind(shotNumber, totalShots);
                                    if (rewindShot <= 0)
                                    {
                                        return;
                                    }

                                    shotNumber = rewindShot;
                                    continue;
                                }
                            }

                            // The Esc flag is checked again after the tap, because it can be set
                            // while the wait is in progress. In that case the tap does not lead to
                            // a capture.
                            _isWaitingForManualTrigger = false;
                            OnPropertyChanged("BoothManualCapturePromptVisibility");
                            if (_isEscRetakeRequested)
                            {
                                DeleteShotDirectory(shotDirectory);
                                await _camera.CancelPreparedCaptureAsync();
                                int rewindShot = HandleEscRewind(shotNumber, totalShots);
                                if (rewindShot <= 0)
                                {
                                    return;
                                }

                                shotNumber = rewindShot;
                                continue;
                            }

                            // A failed prepare call is ignored on purpose. The CaptureAsync call
                            // below still runs and has its own single retry.
                            try
                            {
                                await _camera.PrepareCaptureAsync(shotDirectory, shotNumber, cancellationToken);
                            }
                            catch
                            {
                            }
                        }
                        else
                        {
                            // The preview prompt appears when preview is enabled. It shows on
                            // every shot, or only on shot 1 when the first-only option is on.
                            // Cancellation and Esc are handled here the same way as in the manual
                            // wait above.
                            if (SelectedEvent?.LiveViewPreviewEnabled == true && (shotNumber == 1 || !SelectedEvent.IsLiveViewPreviewFirstOnly))
                            {
                                WorkflowStage = "Căn góc & Tạo dáng";
                                WorkflowStageDetail = $"Tấm {shotNumber}/{totalShots}. Chạm màn hình hoặc bấm nút để bắt đầu chụp!";
                                StatusText = $"Tấm {shotNumber}/{totalShots}: Chạm màn hình hoặc bấm Tab để bắt đầu đếm ngược.";
                                CountdownText = "";
                                _isWaitingForPreviewTrigger = true;
                                OnPropertyChanged("BoothLiveViewPreviewPromptVisibility");
                                _previewTriggerTcs = new TaskCompletionSource<bool>();
                                using (cancellationToken.Register(() => _previewTriggerTcs.TrySetCanceled()))
                                {
                                    try
                                    {
                                        await _previewTriggerTcs.Task;
                                    }
                                    catch (OperationCanceledException)
                                    {
                                        _isWaitingForPreviewTrigger = false;
                                        OnPropertyChanged("BoothLiveViewPreviewPromptVisibility");
                                        DeleteShotDirectory(shotDirectory);
                                        if (!_isEscRetakeRequested)
                                        {
                                            throw;
                                        }

                                        await _camera.CancelPreparedCaptureAsync();
                                        int rewindShot = HandleEscRewind(shotNumber, totalShots);
                                        if (rewindShot <= 0)
                                        {
                                            return;
                                        }

                                        shotNumber = rewindShot;
                                        continue;
                                    }
                                }

                                _isWaitingForPreviewTrigger = false;
                                OnPropertyChanged("BoothLiveViewPreviewPromptVisibility");
                                // Keyboard focus goes back to the window after the tap, so key
                                // presses for Esc or instant capture reach the window.
                                Keyboard.Focus(this);
                                if (_isEscRetakeRequested)
                                {
                                    DeleteShotDirectory(shotDirectory);
                                    await _camera.CancelPreparedCaptureAsync();
                                    int rewindShot = HandleEscRewind(shotNumber, totalShots);
                                    if (rewindShot <= 0)
                                    {
                                        return;
                                    }

                                    shotNumber = rewindShot;
                                    continue;
                                }
                            }

                            // The first shot uses FirstShotDelaySeconds and later shots use
                            // NextShotDelaySeconds. Both default to 3 seconds when no event is
                            // selected.
                            int delaySeconds = shotNumber != 1
                                ? SelectedEvent?.NextShotDelaySeconds ?? 3
                                : SelectedEvent?.FirstShotDelaySeconds ?? 3;
                            WorkflowStage = "";
                            WorkflowStageDetail = "";
                            StatusText = $"Đang đếm ngược tấm {shotNumber}/{totalShots}.";
                            StartCloudCountdown();
                            Keyboard.Focus(this);
                            // The instant-capture flag is cleared before and after the countdown,
                            // so a request affects only this countdown.
                            _instantCaptureRequested = false;
                            // The camera is copied into a local, so prepare and capture go to the
                            // same camera even if _camera changes during the countdown. The
                            // generation number is taken at the start: the capture delegate fires
                            // only if _shotAttemptGeneration still matches and returns null
                            // otherwise. The Esc path further down increments the counter so a
                            // late callback from this countdown cannot capture into a retake.
                            var shotCamera = _camera;
                            int shotAttemptGeneration = Interlocked.Increment(ref _shotAttemptGeneration);
                            // The countdown receives the delay in seconds, a tick callback that
                            // writes CountdownText, an abort check on the Esc and exit flags, the
                            // guarded capture delegate, the token, a prepare delegate, the value
                            // 0.8 and the instant-capture check. It returns the captured path or
                            // null.
                            countdownCapturePath = await CaptureDeadline.RunAsync(
                                delaySeconds,
                                seconds => CountdownText = seconds.ToString(CultureInfo.InvariantCulture),
                                () => _isEscRetakeRequested || _exitCaptureRequested,
                                async () => shotAttemptGeneration == _shotAttemptGeneration
                                    ? await shotCamera.CaptureAsync(shotDirectory, shotNumber, cancellationToken)
                                    : null,
                                cancellationToken,
                                () => shotCamera.PrepareCaptureAsync(shotDirectory, shotNumber, cancellationToken),
                                0.8,
                                () => _instantCaptureRequested);
                            _instantCaptureRequested = false;
                            StopCloudCountdown();
                            // No path, or an Esc or exit request, means the attempt is dropped:
                            // the folder is deleted and any prepared capture cancelled. An exit
                            // request returns to the welcome screen, and an Esc request rewinds.
                            if (countdownCapturePath is null || _isEscRetakeRequested || _exitCaptureRequested)
                            {
                                DeleteShotDirectory(shotDirectory);
                                await _camera.CancelPreparedCaptureAsync();
                                if (_exitCaptureRequested)
                                {
                                    CancelBoothAndReturnToWelcome();
                                    return;
                                }

                                int rewindShot = HandleEscRewind(shotNumber, totalShots);
                                if (rewindShot <= 0)
                                {
                                    return;
                                }

                                shotNumber = rewindShot;
                                continue;
                            }
                        }

                        // In manual mode a freeze frame is shown only if no preview image is set
                        // yet, followed by the shutter flash. Both modes hold the presentation so
                        // the live feed stops changing while the capture finishes.
                        CountdownText = "";
                        if (manualMode)
                        {
                            BitmapSource freezeFrame = CreateFreshFreezeFrameForPreview();
                            if (freezeFrame is not null && PreviewImage is null)
                            {
                                PreviewImage = freezeFrame;
                            }

                            _capturePresentation.Hold();
                            TriggerShutterFlash();
                        }
                        else
                        {
                            _capturePresentation.Hold();
                        }

                        // A path already captured during the countdown is used directly; otherwise
                        // the camera captures now. After a first failure the code shows a notice,
                        // waits 600 ms and retries a fresh capture. Example: attempt 1 throws, so
                        // captureAttempts becomes 1 and the loop retries. Attempt 2 throws, 2 > 1,
                        // and the folder is deleted before the exception is rethrown. Cancellation
                        // or Esc rethrows on the first failure.
                        string path = "";
                        int captureAttempts = 0;
                        while (true)
                        {
                            try
                            {
                                path = countdownCapturePath ?? await _camera.CaptureAsync(shotDirectory, shotNumber, cancellationToken);
                                break;
                            }
                            catch (Exception exception)
                            {
                                captureAttempts++;
                                if (captureAttempts > 1 || cancellationToken.IsCancellationRequested || _isEscRetakeRequested)
                                {
                                    DeleteShotDirectory(shotDirectory);
                                    throw;
                                }

                                StatusText = $"Đang tự động chụp lại tấm {shotNumber}...";
                                ShowCameraNotice($"Đang chụp lại tấm {shotNumber} ({exception.Message})...", true);
                                await Task.Delay(600, cancellationToken);
                                countdownCapturePath = null;
                            }
                        }

                        // Esc after a successful capture deletes the file and its folder, ignoring
                        // deletion errors, and then rewinds.
                        cancellationToken.ThrowIfCancellationRequested();
                        if (_isEscRetakeRequested)
                        {
                            try
                            {
                                if (File.Exists(path))
                                {
                                    File.Delete(path);
                                }
                            }
                            catch
                            {
                            }

                            DeleteShotDirectory(shotDirectory);
                            int rewindShot = HandleEscRewind(shotNumber, totalShots);
                            if (rewindShot <= 0)
                            {
                                return;
                            }

                            shotNumber = rewindShot;
                            continue;
                        }

                        // A camera path with no extension is stored as .jpg.
                        string extension = Path.GetExtension(path);
                        if (string.IsNullOrEmpty(extension))
                        {
                            extension = ".jpg";
                        }

                        // The raw original is named orig_<session>_shot<n> plus the extension. Any
                        // file from an earlier attempt at the same shot is deleted first, so the
                        // newest capture wins.
                        Directory.CreateDirectory(_sessionStore.OriginalsRawDirectory);
                        string rawPath = Path.Combine(_sessionStore.OriginalsRawDirectory, $"orig_{_currentSession.SessionId}_shot{shotNumber}{extension}");
                        bool moved = false;
                        // The move is tried up to 10 times, with a 120 ms pause after each
                        // IOException, which means up to about 1.2 seconds of waiting while the
                        // file may still be held open. Any other exception stops the retries at
                        // once.
                        for (int attempt = 0; attempt < 10; attempt++)
                        {
                            try
                            {
                                if (File.Exists(rawPath))
                                {
                                    File.Delete(rawPath);
                                }

                                File.Move(path, rawPath);
                                path = rawPath;
                                moved = true;
                                break;
                            }
                            catch (IOException)
                            {
                            }
                            catch
                            {
                                break;
                            }

                            await Task.Delay(120, cancellationToken);
                        }

                        // If the move never succeeded, a copy is tried. If that also fails, path
                        // keeps pointing into the shot folder, so that folder is kept.
                        if (!moved && File.Exists(path))
                        {
                            try
                            {
                                File.Copy(path, rawPath, true);
                                path = rawPath;
                            }
                            catch
                            {
                            }
                        }

                        // The shot folder is removed only when the photo no longer lives inside
                        // it. This prevents deleting the only copy after a failed move or copy.
                        try
                        {
                            if (Directory.Exists(shotDirectory) && !string.Equals(Path.GetDirectoryName(path), shotDirectory, StringComparison.OrdinalIgnoreCase))
                            {
                                Directory.Delete(shotDirectory, true);
                            }
                        }
                        catch
                        {
                        }

                        // _flipOriginalPath keeps the unmirrored raw file. With auto-mirror on,
                        // path is replaced by a mirrored copy made on a worker thread, and that
                        // copy is used for the preview and all later steps.
                        _flipOriginalPath = path;
                        _reviewIsMirrored = SelectedEvent?.AutoMirrorCapturedPhoto ?? false;
                        if (_reviewIsMirrored)
                        {
                            path = await Task.Run(() => CreateMirroredCopy(path), cancellationToken);
                        }

                        // The preview bitmap is decoded off the UI thread. It is shown only if no
                        // Esc request arrived during the decode.
                        BitmapImage capturedPreview = await Task.Run(() => LoadPreviewBitmap(path), cancellationToken);
                        cancellationToken.ThrowIfCancellationRequested();
                        if (!_isEscRetakeRequested)
                        {
                            _capturePresentation.Hold();
                            PreviewImage = capturedPreview;
                        }

                        // The beauty pass is started but not awaited, so review begins at once
                        // with the unretouched file. Without beauty, the file is copied into the
                        // full originals folder, falling back to the raw path if the copy fails.
                        string photoPath = path;
                        Task<string> beautyTask = null;
                        bool beautyApplied = false;
                        if (SelectedEvent?.BeautyFilterEnabled == true)
                        {
                            StatusText = $"Đang làm đẹp tấm {shotNumber}…";
                            beautyTask = BeautyFilterService.ProcessPhotoAsync(path, SelectedEvent.BeautySmoothIntensity, SelectedEvent.BeautyBrightenIntensity, SelectedEvent.BeautyBlemishIntensity, SelectedEvent.BeautySmoothEnabled, SelectedEvent.BeautyBrightenEnabled, SelectedEvent.BeautyBlemishEnabled, _sessionStore?.OriginalsFullDirectory);
                        }
                        else
                        {
                            Directory.CreateDirectory(_sessionStore.OriginalsFullDirectory);
                            string fullPath = Path.Combine(_sessionStore.OriginalsFullDirectory, $"orig_{_currentSession.SessionId}_shot{shotNumber}{extension}");
                            try
                            {
                                File.Copy(path, fullPath, true);
                                photoPath = fullPath;
                            }
                            catch
                            {
                                photoPath = path;
                            }
                        }

                        // The photo is recorded and its slot filled before review starts. The
                        // status line is set here only when no beauty pass is pending, because the
                        // beauty branch has already set its own status.
                        AddPhoto(photoPath);
                        await UpdateCaptureSlotCompletedAsync(shotNumber, photoPath);
                        WorkflowStage = "";
                        WorkflowStageDetail = "";
                        if (beautyTask is null)
                        {
                            StatusText = $"Đã chụp tấm {shotNumber}.";
                        }

                        NotifyLiveSharingVisibilities();
                        // The flip review is opened for this shot number.
                        _flipReviewOpen = true;
                        _flipReviewShot = shotNumber;
                        OnPropertyChanged("CapturedPhotoFlipVisibility");
                        // Review polls every 50 ms and ends only when both the review time has
                        // passed and _flipReviewTask has completed. Example: 3 seconds gives at
                        // least 60 polls, and more if the flip task is still running. Only the
                        // delays are counted as elapsed time, not the time spent swapping in
                        // beauty results.
                        int reviewMilliseconds = (int)reviewDuration.TotalMilliseconds;
                        const int pollMilliseconds = 50;
                        int elapsed = 0;
                        while (elapsed < reviewMilliseconds || !_flipReviewTask.IsCompleted)
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            if (_isEscRetakeRequested)
                            {
                                break;
                            }

                            // When the beauty pass finishes during review, the last photo switches
                            // to the retouched file, but only if it still points at this shot's
                            // path. The preview and slot are updated only while review is open and
                            // no Esc request is pending. Errors are traced and the unretouched
                            // photo is kept.
                            if (beautyTask is not null && !beautyApplied && beautyTask.IsCompleted)
                            {
                                beautyApplied = true;
                                try
                                {
                                    string retouchedPath = await beautyTask;
                                    if (!string.IsNullOrEmpty(retouchedPath) && File.Exists(retouchedPath))
                                    {
                                        if (Photos.Count > 0 && string.Equals(Photos[Photos.Count - 1].FilePath, path, StringComparison.OrdinalIgnoreCase))
                                        {
                                            Photos[Photos.Count - 1].FilePath = retouchedPath;
                                        }

                                        BitmapImage retouchedPreview = await Task.Run(() => LoadPreviewBitmap(retouchedPath), cancellationToken);
                                        if (!_isEscRetakeRequested && _flipReviewOpen)
                                        {
                                            PreviewImage = retouchedPreview;
                                            await UpdateCaptureSlotCompletedAsync(shotNumber, retouchedPath);
                                            StatusText = $"Đã hoàn thiện làm đẹp tấm {shotNumber}.";
                                        }
                                    }
                                }
                                catch (Exception exception)
                                {
                                    Trace.WriteLine("Background beauty preview error: " + exception.Message);
                                }
                            }

                            await Task.Delay(pollMilliseconds, cancellationToken);
                            if (_isEscRetakeRequested)
                            {
                                break;
                            }

                            elapsed += pollMilliseconds;
                        }

                        // A beauty pass still running after review is awaited, except after Esc.
                        // Cancellation propagates. Other errors are only traced, so the shot keeps
                        // its unretouched file.
                        if (beautyTask is not null && !beautyApplied && !_isEscRetakeRequested)
                        {
                            try
                            {
                                string finishedPath = await beautyTask.WaitAsync(cancellationToken);
                                if (!string.IsNullOrEmpty(finishedPath) && File.Exists(finishedPath))
                                {
                                    if (Photos.Count > 0 && string.Equals(Photos[Photos.Count - 1].FilePath, path, StringComparison.OrdinalIgnoreCase))
                                    {
                                        Photos[Photos.Count - 1].FilePath = finishedPath;
                                    }

                                    await UpdateCaptureSlotCompletedAsync(shotNumber, finishedPath);
                                    StatusText = $"Đã hoàn thiện tấm {shotNumber}.";
                                }
                            }
                            catch (OperationCanceledException)
                            {
                                throw;
                            }
                            catch (Exception exception)
                            {
                                Trace.WriteLine("Finalizing beauty error: " + exception.Message);
                            }
                        }

                        // Review is closed and the flip task awaited before any retake cleanup, so
                        // that no review work overlaps the discard.
                        _flipReviewOpen = false;
                        OnPropertyChanged("CapturedPhotoFlipVisibility");
                        await _flipReviewTask;
                        // On a retake, the last photo and its files are discarded: the stored
                        // path, any processed variant and any mirrored raw siblings, all ignoring
                        // deletion errors. The event's photo count goes down but never below zero,
                        // and the events are saved.
                        if (_isEscRetakeRequested)
                        {
                            if (Photos.Count > 0)
                            {
                                PhotoCapture discarded = Photos[Photos.Count - 1];
                                Photos.RemoveAt(Photos.Count - 1);
                                try
                                {
                                    if (File.Exists(discarded.FilePath))
                                    {
                                        File.Delete(discarded.FilePath);
                                    }

                                    string processedPath = BeautyFilterService.GetProcessedOrOriginal(discarded.FilePath);
                                    if (!string.Equals(processedPath, discarded.FilePath, StringComparison.OrdinalIgnoreCase) && File.Exists(processedPath))
                                    {
                                        File.Delete(processedPath);
                                    }

                                    DeleteMirroredRawSiblings(discarded.FilePath, shotNumber);
                                }
                                catch
                                {
                                }

                                if (SelectedEvent is not null && SelectedEvent.PhotoCount > 0)
                                {
                                    SelectedEvent.PhotoCount--;
                                    SaveEvents();
                                }

                                OnPropertyChanged("CaptureProgress");
                            }

                            // The generation is bumped so any late countdown capture callback
                            // returns null. The UI and the slot are then reset, and continue
                            // repeats the same shot number with _hasEscapedCurrentShot marking it
                            // as a retake.
                            Interlocked.Increment(ref _shotAttemptGeneration);
                            ClearLiveViewBuffers(true);
                            _capturePresentation.ShowLive();
                            PreviewImage = null;
                            OnPropertyChanged("PreviewImage");
                            OnPropertyChanged("LiveViewDisplayVisibility");
                            OnPropertyChanged("IntermediateCapturePreviewVisibility");
                            SetCapturing(true);
                            ResetCaptureSlot(shotNumber);
                            UpdateLiveViewMask(shotNumber, true);
                            NotifyLiveSharingVisibilities();
                            StatusText = $"Đã hủy tấm {shotNumber}. Đang chuẩn bị chụp lại tấm {shotNumber}...";
                            WorkflowStage = "Chụp lại";
                            WorkflowStageDetail = $"Đã hủy tấm {shotNumber}. Chuẩn bị chụp lại tấm {shotNumber}/{totalShots}.";
                            _hasEscapedCurrentShot = true;
                            _isEscRetakeRequested = false;
                            continue;
                        }

                        // A kept shot closes review, clears the retake marker and moves to the
                        // next shot.
                        _flipReviewOpen = false;
                        OnPropertyChanged("CapturedPhotoFlipVisibility");
                        await _flipReviewTask;
                        _hasEscapedCurrentShot = false;
                        shotNumber++;
                    }

                    // After the loop, any prepared capture is cancelled and recording is stopped.
                    // The stop call is not awaited.
                    _isWaitingForManualTrigger = false;
                    await _camera.CancelPreparedCaptureAsync();
                    StopLiveViewRecordingAndSaveAsync();
                    // Fewer photos than the frame needs happens only when the Self time limit
                    // ended the loop early. The session is then dropped and the welcome screen
                    // shown.
                    if (Photos.Count < SelectedTemplate.RequiredPhotos)
                    {
                        CancelBoothAndReturnToWelcome();
                        ShowCameraNotice("Đã hết giờ nhưng chưa đủ ảnh cho khung. Vui lòng bắt đầu phiên mới.", true);
                        return;
                    }

                    // Pro mode, or more photos than the frame holds, leads to shot selection.
                    // Otherwise the frame is composed right away. Auto-print runs only when it is
                    // enabled and no filter choice is pending, and the stage text then reflects
                    // which of the two screens comes next.
                    if (IsProMode || Photos.Count > SelectedTemplate.RequiredPhotos)
                    {
                        await InitPhotoSelectionModeAsync(cancellationToken);
                    }
                    else
                    {
                        StopSelfSessionHudTimer();
                        await ComposeCurrentSession(null, null, false);
                        if (SelectedEvent?.AutoPrintAfterCapture == true && !_isFilterSelecting)
                        {
                            WorkflowStageDetail = "Đã ghép khung. Đang gửi lệnh in tự động.";
                            PrintWithProfile(GetTargetPrinterProfile(SelectedTemplate, _lastCompositePath));
                        }

                        SetCapturing(false);
                        WorkflowStage = _isFilterSelecting ? "Chọn bộ lọc màu" : "Xem lại";
                        WorkflowStageDetail = _isFilterSelecting ? "Hãy chọn bộ lọc màu yêu thích cho ảnh của bạn." : "Đã tự ghép khung. Chọn In ảnh, QR / Chia sẻ, Chụp lại hoặc Xong.";
                        StatusText = SelectedEvent?.AutoPrintAfterCapture == true && !_isFilterSelecting
                            ? "Đã chụp xong, tự ghép khung và gửi lệnh in tự động."
                            : "Đã chụp xong và tự ghép khung.";
                    }
                }
                catch (OperationCanceledException)
                {
                    // A cancellation returns to the welcome screen when an exit was requested and
                    // to the templates screen otherwise. The exit flag is then cleared so it
                    // cannot affect the next run.
                    CountdownText = "";
                    SetCapturing(false);
                    if (_exitCaptureRequested)
                    {
                        CancelBoothAndReturnToWelcome();
                    }
                    else
                    {
                        CancelBoothAndReturnToTemplates();
                    }

                    _exitCaptureRequested = false;
                }
                catch (Exception exception)
                {
                    // Any other failure returns to the templates screen and appends a timestamped
                    // entry with camera, stage, shot and exception to capture-errors.log under the
                    // user's Logs folder. A failure to write the log is ignored so that the notice
                    // is still shown.
                    CountdownText = "";
                    SetCapturing(false);
                    CancelBoothAndReturnToTemplates();
                    StatusText = "Lỗi máy ảnh hoặc mất kết nối: " + exception.Message;
                    try
                    {
                        string logDirectory = Path.Combine(AppPaths.UserRoot, "Logs");
                        Directory.CreateDirectory(logDirectory);
                        File.AppendAllText(Path.Combine(logDirectory, "capture-errors.log"), $"{DateTimeOffset.Now:O} Camera={_camera.DisplayName} Stage={WorkflowStage} Shot={_currentShotIndex}\n{exception}\n\n");
                    }
                    catch
                    {
                    }

                    ShowCameraNotice("Không hoàn tất lượt chụp: " + exception.Message, true);
                }
            }
            finally
            {
                // This cleanup runs after every exit from the try, including the early returns
                // from a rewind. It closes review, waits for the flip task and cancels any
                // prepared capture, ignoring errors from both. It stops recording, disposes the
                // token source and clears _captureWorkflowActive so the next run passes the busy
                // check.
                _flipReviewOpen = false;
                OnPropertyChanged("CapturedPhotoFlipVisibility");
                try
                {
                    await _flipReviewTask;
                }
                catch
                {
                }

                try
                {
                    await _camera.CancelPreparedCaptureAsync();
                }
                catch
                {
                }

                StopLiveViewRecordingAndSaveAsync();
                _isWaitingForManualTrigger = false;
                _captureCancellation?.Dispose();
                _captureCancellation = null;
                _captureWorkflowActive = false;
                OnPropertyChanged("BoothManualCapturePromptVisibility");
                OnPropertyChanged("BoothLiveOverlayVisibility");
                NotifyLiveSharingVisibilities();
            }

            // Deletes a shot folder and all of its contents. A folder that is missing, or cannot
            // be deleted, is silently left as it is.
            static void DeleteShotDirectory(string directory)
            {
                try
                {
                    if (Directory.Exists(directory))
                    {
                        Directory.Delete(directory, true);
                    }
                }
                catch
                {
                }
            }
        }
    }
}
