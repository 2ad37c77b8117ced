/*
 * Finishes a booth session after its shots are taken. The composite is built off the UI thread and
 * loaded for display. It is then handed to background work that makes WebP previews and
 * thumbnails, saves the session record, syncs it to the cloud and can build and upload a session
 * video. ApplyComposeBeautySettings feeds ProcessBackgroundCloudSync.
 * SyncSessionToCloudIndependent is a second path that uploads the raw shots itself and registers
 * the session, and both paths end in CreateSessionVideoAndUploadAsync. Every background step
 * changes the same SessionRecord and saves it through the store captured when the work was queued,
 * so later saves carry the fields set by earlier steps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using LandaLor.Models;
using LandaLor.Services;
using File = System.IO.File;

namespace LandaLor;

public partial class MainWindow
{
    /// <summary>
    /// The composite ApplyComposeBeautySettings last loaded for display.
    /// </summary>
    private System.Windows.Media.Imaging.BitmapSource? _lastResultImage;
    public System.Windows.Media.Imaging.BitmapSource? LastResultImage => _lastResultImage;

    // Stops the live-view recording and attaches the finished file to the session.
    private void FlushLiveViewRecordingToEvent(LandaLor.Models.SessionRecord? targetSession)
    {
        // The task is not awaited, so the caller returns at once. The session is updated only if
        // the recorder returned a path to an existing file and a target session was given.
        _ = Task.Run(async () =>
        {
            try
            {
                var created = await LiveViewRecorderService.Current.StopRecordingAsync(false);
                // Overlay properties are refreshed on the UI thread whether or not a file was
                // produced.
                Dispatcher.BeginInvoke(new Action(NotifyLiveViewOverlayProperties));
                if (!string.IsNullOrEmpty(created) && File.Exists(created) && targetSession != null)
                {
                    targetSession.LiveViewRecordingPath = created;
                    // _sessionStore is read at save time, so when it is null the path is set on
                    // the record but not persisted.
                    _sessionStore?.Save(targetSession);
                }
            }
            catch { }
        });
    }

    /// <summary>
    /// Composes the print off the UI thread, then loads and publishes the result image. Previews,
    /// save, sync and video are queued without being awaited, so the returned task completes once
    /// the result image is shown.
    /// </summary>
    private async Task ApplyComposeBeautySettings(
        TemplateDefinition template,
        List<string> selectedPhotos,
        string outputDirectory,
        string outputName,
        bool applyBeauty,
        int smooth,
        int glow,
        int blemish,
        bool smoothEnabled,
        bool glowEnabled,
        bool blemishEnabled,
        PrinterProfile? printProfile,
        string? composeQrUrl,
        PhotoEffectDefinition effectiveComposeEffect,
        int effectiveComposeIntensity,
        bool effectiveApplyToFrame,
        string? beautyFullDir,
        LandaLor.Models.SessionRecord sessionToSync,
        string? eventName,
        bool canSync,
        string originalsDir,
        string printsDir,
        int videoDuration,
        string? eventDataDir,
        bool shouldCreateVideo = true,
        bool includeFrameInVideo = false)
    {
        // Only beautyFullDir is passed through after effectiveApplyToFrame; the arguments before
        // it are fixed values on this path.
        string composite = await Task.Run(() => _composer.Compose(template, selectedPhotos, outputDirectory, outputName,
            applyBeauty, smooth, glow, blemish,
            smoothEnabled, glowEnabled, blemishEnabled,
            printProfile, composeQrUrl, effectiveComposeEffect, effectiveComposeIntensity, effectiveApplyToFrame,
            null, 30, false, 40, false, beautyFullDir));
        // CompositePath is set before the background step so that the later saves record it.
        sessionToSync.CompositePath = composite;

        _lastResultImage = await Task.Run(() => LoadBitmap(composite, 1600));
        // The backing field is assigned directly, so the change notification must be raised by
        // hand for the bound view to update.
        OnPropertyChanged(nameof(LastResultImage));

        // Build small WebPs for previews + thumbnails, then Save + Sync
        ProcessBackgroundCloudSync(sessionToSync, composite, eventName, canSync, originalsDir, printsDir,
            videoDuration, eventDataDir, shouldCreateVideo, includeFrameInVideo);
    }

    // Queues preview generation, cloud sync and video generation in background (Does NOT print)
    private void ProcessBackgroundCloudSync(
        LandaLor.Models.SessionRecord sessionToSync,
        string compositePath,
        string? eventName,
        bool canSync,
        string originalsDir,
        string printsDir,
        int videoDuration,
        string? eventDataDir,
        bool shouldCreateVideo = true,
        bool includeFrameInVideo = false)
    {
        // The store reference is copied once, so every save in this work goes to the same store
        // even if _sessionStore is replaced later.
        var sessionStoreToSync = _sessionStore;
        Task.Run(() =>
        {
            try
            {
                // The composite's preview and thumbnail are named Print_{SessionId} in printsDir,
                // and their paths go onto the record before the save below.
                var bundle = PhotoAssetService.GenerateDerivedAssets(compositePath, printsDir, $"Print_{sessionToSync.SessionId}", true);
                sessionToSync.CompositePreviewPath = bundle.PreviewWebpPath;
                sessionToSync.CompositeThumbnailPath = bundle.ThumbnailWebpPath;
                // Per-shot assets are added before the save, so a single Save persists the
                // composite and shot previews together.
                GenerateSessionPhotoAssets(sessionToSync, originalsDir);
                sessionStoreToSync.Save(sessionToSync);

                // Sync is started only after the record has been saved with its preview paths.
                _cloudSyncService.SyncSessionInBackground(sessionToSync, eventName, canSync, eventDataDir);
                // The refresh is sent to the UI thread because this code runs on a pool thread.
                Dispatcher.InvokeAsync(RefreshRecentAlbumThumbnail);

                if (shouldCreateVideo)
                {
                    // The video is a separate task that is not awaited, so encoding does not hold
                    // up sync or the album refresh.
                    Task.Run(() => CreateSessionVideoAndUploadAsync(sessionStoreToSync, sessionToSync, compositePath,
                        eventName, canSync, printsDir, videoDuration, eventDataDir, includeFrameInVideo));
                }
            }
            catch { }
        });
    }

    // Uploads the raw shots directly to the event drive, registers the session, then builds the video
    private void SyncSessionToCloudIndependent(
        LandaLor.Models.SessionRecord sessionToSync,
        string compositePath,
        string? eventName,
        bool canSync,
        bool hideBrandSnap,
        string originalsDir,
        string printsDir,
        int videoDuration,
        string? eventDataDir,
        bool shouldCreateVideo = true,
        bool includeFrameInVideo = false)
    {
        var sessionStoreToSync = _sessionStore;
        Task.Run(async () =>
        {
            try
            {
                // No composite preview is made on this path; only per-shot assets are generated
                // before the save.
                GenerateSessionPhotoAssets(sessionToSync, originalsDir);
                sessionStoreToSync.Save(sessionToSync);

                // Uploading needs sync allowed, a license that CanOperate and a non-blank EventId.
                // Otherwise only the local save and the video step run.
                if (canSync && LicenseService.Current.CanOperate && !string.IsNullOrWhiteSpace(sessionToSync.EventId))
                {
                    try
                    {
                        await EventCloudService.RegisterLocalAsync(sessionToSync.EventId, eventName ?? sessionToSync.EventName, hideBrandSnap);
                        // When no event data directory is passed, the manifest is read from the
                        // event's data root.
                        string targetDir = eventDataDir ?? AppPaths.GetEventDataRoot(sessionToSync.EventId, null);
                        var manifest = CloudSyncService.LoadManifest(targetDir, sessionToSync.EventId, eventName ?? sessionToSync.EventName);
                        // rawIdx counts only shots that exist. For example, with shots A
                        // (missing), B and C, B is uploaded as raw_shot_1 and C as raw_shot_2.
                        int rawIdx = 1;
                        foreach (var p in sessionToSync.PhotoPaths)
                        {
                            if (!File.Exists(p)) continue;
                            await DirectDriveUploader.UploadAsync(sessionToSync.EventId, sessionToSync.SessionId, $"raw_shot_{rawIdx}", p, null);
                            // Both the full path and the bare file name are recorded, each only
                            // once, so a lookup by either form finds the shot.
                            if (!manifest.UploadedFiles.Contains(p)) manifest.UploadedFiles.Add(p);
                            string fileName = Path.GetFileName(p);
                            if (!manifest.UploadedFiles.Contains(fileName)) manifest.UploadedFiles.Add(fileName);
                            rawIdx++;
                        }
                        // The manifest is saved only after every upload has finished. An upload
                        // that throws jumps to the outer handler, and the manifest is then not
                        // saved.
                        CloudSyncService.SaveManifest(targetDir, manifest);

                        try
                        {
                            // Registration has its own handler, so its failure leaves the manifest
                            // that was just saved as it is.
                            await LicenseService.Current.RequestAsync("/drive/session", HttpMethod.Post, new
                            {
                                event_id = sessionToSync.EventId,
                                session_id = sessionToSync.SessionId,
                                hide_brand_info = hideBrandSnap
                            });
                        }
                        catch { }
                    }
                    catch { }
                }

                // The video step runs whether or not uploads happened. It is awaited, so it always
                // follows the uploads.
                if (shouldCreateVideo)
                {
                    await CreateSessionVideoAndUploadAsync(sessionStoreToSync, sessionToSync, compositePath,
                        eventName, canSync, printsDir, videoDuration, eventDataDir, includeFrameInVideo);
                }
            }
            catch { }
        });
    }

    /// <summary>
    /// Makes per-shot WebP previews and thumbnails in originalsDir, named IMG_{SessionId}_{n}.
    /// </summary>
    private static void GenerateSessionPhotoAssets(LandaLor.Models.SessionRecord sessionToSync, string originalsDir)
    {
        // idx advances only for files that exist, including ones whose generation throws. For
        // example, the second existing shot gets IMG_{SessionId}_2, which matches the rawIdx
        // numbering.
        int idx = 1;
        foreach(var p in sessionToSync.PhotoPaths)
        {
            if(File.Exists(p))
            {
                try {
                    var b = PhotoAssetService.GenerateDerivedAssets(p, originalsDir, $"IMG_{sessionToSync.SessionId}_{idx}", true);
                    // The Contains checks stop repeat calls from adding duplicate preview or
                    // thumbnail paths; both background paths call this method.
                    if(!string.IsNullOrEmpty(b.PreviewWebpPath) && !sessionToSync.PhotoPreviewPaths.Contains(b.PreviewWebpPath)) sessionToSync.PhotoPreviewPaths.Add(b.PreviewWebpPath);
                    if(!string.IsNullOrEmpty(b.ThumbnailWebpPath) && !sessionToSync.PhotoThumbnailPaths.Contains(b.ThumbnailWebpPath)) sessionToSync.PhotoThumbnailPaths.Add(b.ThumbnailWebpPath);
                } catch {}
                idx++;
            }
        }
    }

    // Creates the session video and, when the event is synced, uploads it and records it in the manifest
    private static async Task CreateSessionVideoAndUploadAsync(
        SessionStore sessionStoreToSync,
        LandaLor.Models.SessionRecord sessionToSync,
        string compositePath,
        string? eventName,
        bool canSync,
        string printsDir,
        int videoDuration,
        string? eventDataDir,
        bool includeFrameInVideo)
    {
        try
        {
            // The video is written to printsDir as Video_{SessionId}.mp4.
            string outVideoPath = Path.Combine(printsDir, $"Video_{sessionToSync.SessionId}.mp4");
            bool created = await SessionVideoService.CreateSessionVideoAsync(
                sessionToSync.PhotoPaths, compositePath, outVideoPath, videoDuration, includeFrameInVideo);
            // The service result and the file on disk must both confirm success before the record
            // points at the video.
            if (!created || !File.Exists(outVideoPath)) return;

            sessionToSync.VideoPath = outVideoPath;
            // The video path is saved locally before any upload, so a booth that cannot sync still
            // keeps it.
            sessionStoreToSync.Save(sessionToSync);

            if (!canSync || !LicenseService.Current.CanOperate || string.IsNullOrWhiteSpace(sessionToSync.EventId)) return;

            await DirectDriveUploader.UploadAsync(sessionToSync.EventId, sessionToSync.SessionId, "session_video", outVideoPath, null);
            // hide_brand_info comes from the event's resolved setting here, because this method
            // takes no flag from the caller.
            await LicenseService.Current.RequestAsync("/drive/session", HttpMethod.Post, new
            {
                event_id = sessionToSync.EventId,
                session_id = sessionToSync.SessionId,
                hide_brand_info = CloudSyncService.ResolveEventHideBrandInfo(sessionToSync.EventId)
            });
            string dataDir = eventDataDir ?? AppPaths.GetEventDataRoot(sessionToSync.EventId, null);
            var manifest = CloudSyncService.LoadManifest(dataDir, sessionToSync.EventId, eventName ?? sessionToSync.EventName);
            // Only the full video path is recorded here, whereas raw shots also record the bare
            // file name.
            manifest.UploadedFiles.Add(outVideoPath);
            CloudSyncService.SaveManifest(dataDir, manifest);
        }
        catch { }
    }

    // Hides the event info toast after 3 seconds unless a newer toast replaced it
    private void ScheduleEventInfoToastHide(CancellationTokenSource cts)
    {
        _ = Task.Run(async () =>
        {
            try
            {
                // Cancelling cts ends the wait with TaskCanceledException, which is caught below,
                // so the toast is not hidden.
                await Task.Delay(3000, cts.Token);
                Dispatcher.Invoke(() =>
                {
                    // The identity check skips the hide if _eventInfoToastCts now holds a
                    // different source.
                    if (_eventInfoToastCts == cts)
                    {
                        EventInfoToastVisibility = Visibility.Collapsed;
                    }
                });
            }
            catch (TaskCanceledException)
            {
            }
        });
    }

    /// <summary>
    /// Waits one second, then opens the local template picker only if the same session is still
    /// current. The session's TemplateId must also match a loaded template, compared
    /// case-insensitively.
    /// </summary>
    private async Task RunTemplateDisplayTransitionAsync(LandaLor.Models.SessionRecord expectedSession)
    {
        // The generation is read before the delay, so a new session started during the wait makes
        // the check fail.
        long expectedGen = Volatile.Read(ref _sessionGeneration);
        // All four conditions must hold: not capturing, booth screen active, same generation and
        // the very same session object.
        Func<bool> isStillCurrent = () => !_isCapturing
            && _activeScreen == BoothScreenKey
            && Volatile.Read(ref _sessionGeneration) == expectedGen
            && ReferenceEquals(expectedSession, _currentSession);

        await Task.Delay(1000);
        if (!isStillCurrent()) return;

        var template = Templates.FirstOrDefault(t =>
            string.Equals(t.Id, expectedSession.TemplateId, StringComparison.OrdinalIgnoreCase));
        if (template != null)
        {
            ShowTemplateSelection();
        }
    }
}
