/*
 * Turns a finished capture session into its printable composite. It resolves the print frame, lets
 * only one composition run at a time, and renders the guest photos into the frame with optional
 * skin retouching and an optional share QR code. It then stores the retouched photo paths and the
 * composite on the current session and saves it. When an event is selected, it also raises the
 * session and overtime counters and refreshes the activity feed and hourly chart. Finally it
 * either enters guest filter selection with only a background video job, or shows the composite as
 * the preview, and starts video creation and cloud sync in the background; printing is left to
 * the callers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using LandaLor.Models;
using LandaLor.Services;

namespace LandaLor;

public partial class MainWindow
{
    /// <summary>
    /// The saved composite of the current session; null until one is composed.
    /// </summary>
    private string? _lastCompositePath;
    /// <summary>
    /// The photo layer, the frame-and-QR layer and the saved composite of the current session,
    /// at the composite's size, from which the live filter preview is drawn.
    /// </summary>
    private System.Windows.Media.Imaging.BitmapSource? _photosOnlyCompositeBitmap;
    private System.Windows.Media.Imaging.BitmapSource? _frameOverlayBitmap;
    private System.Windows.Media.Imaging.BitmapSource? _originalCompositeBitmap;
    /// <summary>
    /// Set when the session was started past the booking hours and counts as overtime.
    /// </summary>
    private bool _isCurrentSessionOvertime;

    /// <summary>
    /// overrideTemplate forces a frame, customSelectedPhotos composes a chosen subset, and
    /// isRegeneration (or forceRebuild, a rebuild of a session already composed) re-renders with
    /// the currently selected filter and intensity instead of the account default. It touches
    /// bindable properties and session fields directly, so callers run it on the UI thread.
    /// </summary>
    private async Task ComposeCurrentSession(IReadOnlyList<string>? customSelectedPhotos = null, TemplateDefinition? overrideTemplate = null, bool isRegeneration = false, bool forceRebuild = false)
    {
        isRegeneration |= forceRebuild;
        EnsureSession();
        // The session is held in a local so later ReferenceEquals checks can tell whether
        // _currentSession was replaced while an await was pending.
        var session = _currentSession;
        var template = overrideTemplate ?? SelectedTemplate;

        // With no explicit or selected frame, the stored TemplateId is matched case-insensitively,
        // first against Templates by Id, then against TemplateCards by Id or by the frame's file
        // path, so an id holding a file path still resolves.
        if (template == null && session != null && !string.IsNullOrWhiteSpace(session.TemplateId))
        {
            template = Templates.FirstOrDefault(t => string.Equals(t.Id, session.TemplateId, StringComparison.OrdinalIgnoreCase))
                       ?? TemplateCards.FirstOrDefault(c => string.Equals(c.Id, session.TemplateId, StringComparison.OrdinalIgnoreCase) ||
                                                            string.Equals(c.Template.OverlayPath, session.TemplateId, StringComparison.OrdinalIgnoreCase))?.Template;
        }

        if (template == null)
            throw new InvalidOperationException("Vui lòng chọn khung ảnh trước.");

        // A non-positive PrinterIndex is filled in on the shared template object itself: 2 when
        // IsA4Template accepts it, otherwise 1. The session then copies this value.
        if (template.PrinterIndex <= 0)
            template.PrinterIndex = IsA4Template(template) ? 2 : 1;

        // Selection is left alone when this object is already selected, or when a different object
        // with the same Id is, so re-applying an equivalent frame does not raise a selection
        // change.
        if (!ReferenceEquals(SelectedTemplate, template))
        {
            // Chỉ cập nhật chọn frame nếu không phải đang chọn đúng frame đó
            if (SelectedTemplate == null || !string.Equals(SelectedTemplate.Id, template.Id, StringComparison.OrdinalIgnoreCase))
            {
                SelectedTemplate = template;
            }
        }

        if (session != null)
        {
            session.TemplateId = template.Id;
            session.PaperSize = template.OutputKind;
            session.PrinterIndex = template.PrinterIndex;
        }

        // The gate serialises compositions, and the finally block releases it even when the run
        // throws or is cancelled.
        await _compositionGate.WaitAsync();
        try
        {
            // A JSON round trip gives the render worker and video jobs a separate frame object, so
            // later edits to the selected template do not reach them; the printer profile snapshot
            // below is made the same way.
            var templateCopy = System.Text.Json.JsonSerializer.Deserialize<TemplateDefinition>(
                System.Text.Json.JsonSerializer.Serialize(template));
            // True only on a session's first composition: regenerations, and sessions that already
            // have a CompositePath, skip the counters and the guest filter flow below.
            var shouldUploadRawPhotos = !isRegeneration && string.IsNullOrEmpty(session?.CompositePath);
            // Photo source priority is the explicit subset, then the session's PhotoPaths, then
            // the Photos collection. Short lists repeat their last path, e.g. [a, b] for a 4-slot
            // frame becomes [a, b, b, b]; an empty list stays empty.
            var selectedPhotos = (customSelectedPhotos != null && customSelectedPhotos.Count > 0) ? customSelectedPhotos.ToList() :
                                 (session?.PhotoPaths != null && session.PhotoPaths.Count > 0) ? session.PhotoPaths.ToList() :
                                 Photos.Select(p => p.FilePath).ToList();
            if (selectedPhotos.Count > 0)
            {
                while (selectedPhotos.Count < template.RequiredPhotos)
                {
                    selectedPhotos.Add(selectedPhotos[selectedPhotos.Count - 1]);
                }
            }
            // Thông số làm đẹp da lấy từ cấu hình sự kiện
            var applyBeauty = SelectedEvent?.BeautyFilterEnabled ?? false;
            // Without a selected event, smoothing and brightening default to 0 and disabled, while
            // blemish removal keeps intensity 80 and stays enabled. In the retouch loop below
            // these are used only when applyBeauty is true.
            var smooth = SelectedEvent?.BeautySmoothIntensity ?? 0;
            var glow = SelectedEvent?.BeautyBrightenIntensity ?? 0;
            var blemish = SelectedEvent?.BeautyBlemishIntensity ?? 80;
            var smoothEnabled = SelectedEvent?.BeautySmoothEnabled ?? false;
            var glowEnabled = SelectedEvent?.BeautyBrightenEnabled ?? false;
            var blemishEnabled = SelectedEvent?.BeautyBlemishEnabled ?? true; // Trí tuệ nhân tạo mặc định bật
            var printProfile = GetTargetPrinterProfile(template);
            var printProfileSnapshot = printProfile == null
                ? null
                : System.Text.Json.JsonSerializer.Deserialize<PrinterProfile>(
                    System.Text.Json.JsonSerializer.Serialize(printProfile));
            // The composite is named print_<SessionId>.jpg in the prints directory, and both video
            // jobs look for that same name when setting CompositePath.
            var outputName = $"print_{_currentSession!.SessionId}.jpg";
            var outputDirectory = _sessionStore.PrintsDirectory;
            var beautyFullDir = _sessionStore.OriginalsFullDirectory;
            // The selected event overrides the stored event. With no event and no stored id, the
            // session gets default_event, which also keys the guest share URL.
            if (SelectedEvent is not null)
            {
                session.EventId = SelectedEvent.Id;
                session.EventName = SelectedEvent.Name;
            }
            var resolvedEventId = string.IsNullOrWhiteSpace(session.EventId) ? SelectedEvent?.Id ?? "default_event" : session.EventId;
            session.EventId = resolvedEventId;
            var guestShareUrl = _cloudSyncService.GetGuestShareUrl(resolvedEventId, session.SessionId);
            // Không vẽ QR vào ảnh nếu sự kiện chỉ in QR hoặc chưa chọn sự kiện
            var composeQrUrl = (SelectedEvent?.PrintOnlyQrCode ?? true) ? null : guestShareUrl;
            StatusText = "Đang hoàn thiện ảnh…";
            // A first composition uses the first account-default effect that is not normal, at its
            // DefaultIntensity or 100. The effect also reaches the frame unless the event
            // restricts filters to photos, and never when no effect is set.
            PhotoEffectDefinition? effectiveComposeEffect = isRegeneration ? SelectedPhotoEffect : PhotoEffects.FirstOrDefault(f => f.IsAccountDefault && f.Id != "normal");
            int effectiveComposeIntensity = isRegeneration ? SelectedFilterIntensity : effectiveComposeEffect?.DefaultIntensity ?? 100;
            bool effectiveApplyToFrame = effectiveComposeEffect != null && SelectedEvent?.FilterOnlyPhotos != true;
            // Rendering is handed to StaRenderWorker and awaited, so another session may become
            // current meanwhile, hence the identity check right after.
            var composite = await StaRenderWorker.RunAsync(() => _composer.Compose(
                templateCopy, selectedPhotos, outputDirectory, outputName,
                applyBeauty, smooth, glow, blemish, smoothEnabled, glowEnabled, blemishEnabled,
                printProfileSnapshot,
                composeQrUrl,
                effectiveComposeEffect,
                effectiveComposeIntensity,
                effectiveApplyToFrame, beautyOutputDir: beautyFullDir));
            // Dừng nếu phiên chụp đã bị thay đổi trong lúc ghép ảnh
            if (!ReferenceEquals(session, _currentSession))
            {
                throw new OperationCanceledException("Lượt chụp đã thay đổi.");
            }
            _lastCompositePath = composite;
            // With beauty on, each path becomes its retouched version. Paths already containing
            // _retouched_ are kept, a cached result from GetProcessedOrOriginal is reused if it
            // exists on disk, otherwise ProcessPhotoAsync makes one. Any failure keeps the
            // original, so PhotoPaths keeps one entry per composed slot, padding included.
            var sessionPhotoPaths = new List<string>(selectedPhotos.Count);
            foreach (var photoPath in selectedPhotos)
            {
                string path = photoPath;
                if (applyBeauty && !string.IsNullOrWhiteSpace(photoPath) && File.Exists(photoPath) && !photoPath.Contains("_retouched_", StringComparison.OrdinalIgnoreCase))
                {
                    var retouched = BeautyFilterService.GetProcessedOrOriginal(photoPath);
                    if (!string.IsNullOrEmpty(retouched) && retouched.Contains("_retouched_", StringComparison.OrdinalIgnoreCase) && File.Exists(retouched))
                    {
                        path = retouched;
                    }
                    else
                    {
                        try
                        {
                            var p = await BeautyFilterService.ProcessPhotoAsync(photoPath, smooth, glow, blemish, smoothEnabled, glowEnabled, blemishEnabled, beautyFullDir);
                            if (!string.IsNullOrEmpty(p) && File.Exists(p)) path = p;
                        }
                        catch { }
                    }
                }
                sessionPhotoPaths.Add(path);
            }
            if (!ReferenceEquals(session, _currentSession))
            {
                throw new OperationCanceledException("Lượt chụp đã thay đổi.");
            }
            _currentSession.PhotoPaths = sessionPhotoPaths;
            _currentSession.CompositePath = _lastCompositePath;
            _currentSession.TemplateId = template.Id;
            _currentSession.PrinterIndex = template.PrinterIndex;
            _currentSession.PaperSize = template.OutputKind;
            // The first session photo, else the first captured photo, becomes a thumbnail capped
            // at 400 pixels. A load failure leaves the previous thumbnail in place.
            if (Photos.Count > 0)
            {
                try
                {
                    var devPath = _currentSession.PhotoPaths?.FirstOrDefault() ?? Photos.FirstOrDefault()?.FilePath;
                    if (!string.IsNullOrEmpty(devPath) && File.Exists(devPath))
                    {
                        SessionFirstRawThumbnail = LoadBitmap(devPath, 400); // Thumbnail nhỏ gọn dưới 400px
                        OnPropertyChanged(nameof(SessionFirstRawThumbnail));
                        OnPropertyChanged(nameof(SessionRawPhotosEmptyVisibility));
                    }
                }
                catch { }
            }
            if (SelectedEvent is not null)
            {
                _currentSession.EventId = SelectedEvent.Id;
                _currentSession.EventName = SelectedEvent.Name;
            }
            // Saved once every session field is set and before the counters and bitmap decoding,
            // so the composite is recorded even if a later step throws.
            _sessionStore.Save(_currentSession);
            if (SelectedEvent is not null)
            {
                // Counters rise only on a first composition. Overtime applies if the session was
                // flagged (_isCurrentSessionOvertime), or the booking limit is on and IsOvertime
                // holds now. It adds the padded photo count, e.g. 2 shots in a 4-slot frame add 4.
                if (shouldUploadRawPhotos)
                {
                    SelectedEvent.SessionCount++;
                }
                if (shouldUploadRawPhotos)
                {
                    bool isOverTimeByClock = SelectedEvent.IsBookingTimeLimitEnabled && SelectedEvent.IsOvertime(DateTime.Now);
                    bool isOvertimeBilledSession = _isCurrentSessionOvertime || isOverTimeByClock;

                    if (isOvertimeBilledSession)
                    {
                        SelectedEvent.OvertimeSessionCount++;
                        SelectedEvent.OvertimePhotoCount += selectedPhotos.Count;
                    }
                }
                // Unlike the counters, the activity entry and hourly chart refresh on every
                // composition, regenerations included.
                RequestAutoSaveEvents();
                AddRealActivity("Khách vừa chụp ảnh", "📸", $"Lượt chụp #{_currentSession.SessionId} hoàn thành", "#EC4899");
                RefreshHourlyChart(SelectedEvent);
            }
            /* V8.7.83: Decode BitmapSources trong Worker đa luồng StaRenderWorker (tách gánh nặng GDI khỏi main UI thread) */
            var renderedBitmaps = await StaRenderWorker.RunAsync(() =>
            {
                var layers = TemplateComposer.CreatePreviewLayers(templateCopy, sessionPhotoPaths, composeQrUrl, templateCopy.Width);
                return (layers.stripOnly, layers.withQr, LoadBitmap(composite));
            });
            // Item1 is the photos-only layer at the composite's size, Item2 the frame overlay and
            // QR layer, Item3 the saved composite, which filter selection uses as its preview
            // base.
            _photosOnlyCompositeBitmap = renderedBitmaps.Item1;
            _frameOverlayBitmap = renderedBitmaps.Item2;
            _originalCompositeBitmap = renderedBitmaps.Item3;
            // Second identity check after decoding, so a replaced session never reaches filter
            // selection, the preview, sync or printing.
            if (!ReferenceEquals(session, _currentSession))
            {
                throw new OperationCanceledException("Lượt chụp đã thay đổi.");
            }

            // Session, event values and paths are captured now so background jobs keep using
            // this session even if the selection changes later.
            var sessionToSync = _currentSession;
            var eventName = SelectedEvent?.Name;
            var canSync = !(SelectedEvent?.IsCompleted ?? false);
            var eventDataDir = SelectedEvent?.DataDirectory;
            var printsDir = _sessionStore.PrintsDirectory;
            var originalsDir = _sessionStore.OriginalsDirectory;
            var compositePath = _lastCompositePath;
            // A video needs AutoCreateVideo and at least two photos in the session or the Photos
            // collection; the frame duration defaults to 1 second.
            var shouldCreateVideo = (SelectedEvent?.AutoCreateVideo == true)
                                    && (sessionToSync.PhotoPaths?.Count >= 2 || Photos.Count >= 2);
            var videoDuration = SelectedEvent?.SessionVideoFrameDuration ?? 1;
            var includeFrameInVideo = SelectedEvent?.SessionVideoIncludeFrame ?? false;

            bool allowGuestFilters = SelectedEvent?.AllowGuestFilters == true;
            // Guest filter mode only runs on a first composition; a regeneration takes the preview
            // path, with its sync.
            if (allowGuestFilters && !isRegeneration)
            {
                // The pending id and task expose this session's background work to the filter
                // flow; this branch starts no cloud sync.
                _pendingRawUploadSessionId = sessionToSync!.SessionId;
                bool hideBrandSnap = SelectedEvent?.HideBrandInfo ?? LandaLor.Services.CloudSyncService.ResolveEventHideBrandInfo(sessionToSync!.EventId);
                // Only video creation runs here, and a failure ends the task without a catch. The
                // finally block always runs and saves the session on the UI thread at background
                // priority, but only when _currentSession is no longer this session.
                _pendingRawUploadTask = Task.Run(async () =>
                {
                    try
                    {
                        if (shouldCreateVideo)
                        {
                            var videoFile = System.IO.Path.Combine(printsDir, $"Video_{sessionToSync!.SessionId}.mp4");
                            var vid = await SessionVideoService.CreateSessionVideoAsync(sessionToSync.PhotoPaths, composite, videoFile, videoDuration, includeFrameInVideo) ? videoFile : null;
                            if (!string.IsNullOrEmpty(vid) && System.IO.File.Exists(vid))
                            {
                                sessionToSync.VideoPath = vid;
                                // CompositePath is set only if the composite exists under the expected
                                // print name.
                                var pFile = System.IO.Path.Combine(_sessionStore.PrintsDirectory, $"print_{sessionToSync.SessionId}.jpg");
                                if (File.Exists(pFile)) sessionToSync.CompositePath = pFile;
                            }
                        }

                        // V8.5.4: Cho khách nghịch phần mềm trước, hoàn toàn không đẩy ảnh lên Cloud ngay.
                        System.Diagnostics.Debug.WriteLine($"PreFilter_Local_Only:{sessionToSync!.SessionId}");
                        await Task.CompletedTask;
                    }
                    finally
                    {
                        Dispatcher.Invoke(() =>
                        {
                            if (_pendingRawUploadTask is not null && !ReferenceEquals(_currentSession, sessionToSync))
                            {
                                _sessionStore?.Save(sessionToSync!);
                            }
                        }, System.Windows.Threading.DispatcherPriority.Background);
                    }
                });

                // _isFilterSelecting is set through the field, so IsFilterSelecting and the
                // visibilities are notified by hand below.
                _isFilterSelecting = true;

                // The first non-normal account default wins. Without one, the current selection is
                // kept, or GetAccountDefaultOrNormalEffect is used when nothing is selected.
                var activeEffect = PhotoEffects.FirstOrDefault(f => f.IsAccountDefault && f.Id != "normal");
                if (activeEffect is not null)
                {
                    SelectedPhotoEffect = activeEffect;
                }
                else if (SelectedPhotoEffect is null)
                {
                    SelectedPhotoEffect = GetAccountDefaultOrNormalEffect();
                }

                // Intensity resets to the chosen effect's DefaultIntensity, or 100 when there is
                // no effect.
                SelectedFilterIntensity = SelectedPhotoEffect?.DefaultIntensity ?? 100;
                OnPropertyChanged(nameof(SelectedFilterIntensity));
                OnPropertyChanged(nameof(SelectedFilterIntensityText));
                OnPropertyChanged(nameof(IsFilterSelecting));
                OnPropertyChanged(nameof(BoothFilterSelectionVisibility));
                OnPropertyChanged(nameof(BoothReviewActionsVisibility));
                // Đảm bảo bảng lọc màu luôn hiển thị
                FilterOverlayPanelVisibility = Visibility.Visible;
                
                // Filter thumbnails are started without awaiting. The full composite becomes the
                // preview before ApplyCurrentPhotoEffect draws the chosen filter on it.
                SyncFilterPreviewItems();
                GenerateFilterThumbnailsAsync();
                
                if (_originalCompositeBitmap is not null)
                {
                    PreviewImage = _originalCompositeBitmap;
                }
                ApplyCurrentPhotoEffect();

                WorkflowStage = "Chọn bộ lọc màu";
                WorkflowStageDetail = "Chọn hiệu ứng màu và chỉnh cường độ mong muốn, sau đó bấm TIẾP TỤC.";
                StatusText = "Chọn bộ lọc màu mong muốn…";
            }
            else
            {
                // Without filter selection, the saved composite file is loaded off the UI thread
                // and shown as the final preview.
                _isFilterSelecting = false;
                OnPropertyChanged(nameof(IsFilterSelecting));
                OnPropertyChanged(nameof(BoothFilterSelectionVisibility));
                OnPropertyChanged(nameof(BoothReviewActionsVisibility));

                var bitmap = await Task.Run(() => LoadBitmap(_lastCompositePath));
                PreviewImage = bitmap;
                WorkflowStage = "Xem bản ghép";
                WorkflowStageDetail = "Khung cuối đã sẵn sàng. In DNP cho khách hoặc Epson cho A4/báo cáo.";
                StatusText = $"Đã ghép bản xem trước: {System.IO.Path.GetFileName(_lastCompositePath)}";
                NotifyLiveSharingVisibilities();

                // Video creation and sync run fire-and-forget, and only while the event is not
                // completed (true when no event). A video failure skips the video but sync still
                // starts; a created video is saved on the UI thread.
                _ = Task.Run(async () =>
                {
                    if (canSync)
                    {
                        if (shouldCreateVideo)
                        {
                            try
                            {
                                var videoFile = System.IO.Path.Combine(printsDir, $"Video_{sessionToSync!.SessionId}.mp4");
                                var vid = await SessionVideoService.CreateSessionVideoAsync(sessionToSync.PhotoPaths, composite, videoFile, videoDuration, includeFrameInVideo) ? videoFile : null;
                                if (!string.IsNullOrEmpty(vid) && System.IO.File.Exists(vid))
                                {
                                    sessionToSync.VideoPath = vid;
                                    var pFile = System.IO.Path.Combine(_sessionStore.PrintsDirectory, $"print_{sessionToSync.SessionId}.jpg");
                                    if (File.Exists(pFile)) sessionToSync.CompositePath = pFile;
                                    Dispatcher.Invoke(() => _sessionStore?.Save(sessionToSync!), System.Windows.Threading.DispatcherPriority.Background);
                                }
                            }
                            catch { }
                        }

                        // ProcessBackgroundCloudSync queues previews, save and sync and returns
                        // at once, so their result and errors are not observed here.
                        ProcessBackgroundCloudSync(
                            sessionToSync!, compositePath, eventName, canSync,
                            originalsDir, printsDir, videoDuration, eventDataDir,
                            shouldCreateVideo: false);
                    }
                });
            }
        }
        finally
        {
            // Runs on every exit, success, exception or OperationCanceledException, so the next
            // composition can proceed.
            _compositionGate.Release();
        }
    }
}
