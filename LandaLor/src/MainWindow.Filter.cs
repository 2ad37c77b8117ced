/*
 * Handles the colour-filter stage that comes after photos are placed in the frame. The live
 * preview is refiltered in the background from cached bitmaps: the full composite, a photos-only
 * layer and a frame overlay. A result is shown only if the session, generation, screen and
 * cancellation token still match. When the guest finishes, the frame is composed again from the
 * session's photo paths and preview assets are built. The session is then saved, originals are
 * queued for cloud upload, and the booth either prints automatically or shows review. Both paths
 * compare _sessionGeneration and _currentSession to drop stale work.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using LandaLor.Models;
using LandaLor.Services;

namespace LandaLor;

public partial class MainWindow
{
    /// <summary>
    /// Raised each time the booth session is reset, so work started for an older session drops
    /// its result.
    /// </summary>
    private long _sessionGeneration;
    /// <summary>
    /// 1 while FinishFilterSelectionAndShowReviewAsync runs; switched with Interlocked.
    /// </summary>
    private int _isFinishingFilterSelection;
    /// <summary>
    /// Cancels the live filter preview in flight; each new preview replaces it.
    /// </summary>
    private CancellationTokenSource? _filterEffectCts;

    /// <summary>
    /// Applies the selected filter effect to the current preview image.
    ///
    /// The effect is computed off the UI thread and only its result is marshalled back.
    /// Each call cancels the previous pending effect and captures its own CancellationToken
    /// and the current _sessionGeneration, so stale results are dropped.
    /// </summary>
    private void ApplyCurrentPhotoEffect()
    {
        // Returns at once; the method below starts the filtering as a background task.
        ApplyCurrentPhotoEffectAsync();
    }

    /// <summary>
    /// Every input is snapshotted on the UI thread before the work leaves it, so the background
    /// code never reads fields that a later call or a new session may replace.
    /// </summary>
    private void ApplyCurrentPhotoEffectAsync()
    {
        var baseComposite = _originalCompositeBitmap;
        if (baseComposite is null)
        {
            return;
        }

        // Don't run effects while the booth is capturing or the booth screen is not active.
        if (_isCapturing || _activeScreen != BoothScreenKey)
        {
            return;
        }

        var expectedGen = Volatile.Read(ref _sessionGeneration);
        var expectedSession = _currentSession;
        var effect = SelectedPhotoEffect;
        var intensity = SelectedFilterIntensity;
        // With FilterOnlyPhotos off, the filter covers the whole composite, frame included. With
        // it on, only the photos layer is filtered and the frame overlay is laid back on top
        // unchanged.
        var filterOnlyPhotos = SelectedEvent?.FilterOnlyPhotos ?? false;
        var applyToFrame = !filterOnlyPhotos;

        // The "normal" effect or a zero intensity shows the unfiltered composite directly. Any
        // pending filter is cancelled first so that it cannot replace this preview.
        if (effect is null || effect.Id == "normal" || intensity <= 0)
        {
            CancelPendingFilterEffect();
            PreviewImage = baseComposite;
            return;
        }

        // Each call stores its own token source in _filterEffectCts, so the next call's
        // CancelPendingFilterEffect can reach it.
        CancelPendingFilterEffect();
        var cts = new System.Threading.CancellationTokenSource();
        _filterEffectCts = cts;
        var ct = cts.Token;
        var photosOnly = _photosOnlyCompositeBitmap;
        var frameOverlay = _frameOverlayBitmap;

        // Fire-and-forget: exceptions inside are caught below, and passing ct keeps the task from
        // starting if it is cancelled while still queued.
        _ = System.Threading.Tasks.Task.Run(() =>
        {
            if (ct.IsCancellationRequested) return;
            System.Windows.Media.Imaging.BitmapSource? result = null;
            try
            {
                if (applyToFrame)
                {
                    result = PhotoEffectCatalog.ApplyFilter(baseComposite, effect, intensity);
                }
                else if (photosOnly != null && frameOverlay != null)
                {
                    var filteredPhotos = PhotoEffectCatalog.ApplyFilter(photosOnly, effect, intensity);
                    if (ct.IsCancellationRequested) return;
                    result = BlendPhotoWithFrameOverlay(filteredPhotos, frameOverlay);
                }
                else
                {
                    // Filter-only mode without both cached layers falls back to filtering the
                    // whole composite.
                    result = PhotoEffectCatalog.ApplyFilter(baseComposite, effect, intensity);
                }

                if (ct.IsCancellationRequested || result is null) return;
                // The result is posted back at Render priority. The guards are checked again on
                // the UI thread because capture, screen, generation or session can change between
                // the background check and this callback.
                Dispatcher.BeginInvoke(
                    DispatcherPriority.Render,
                    () =>
                    {
                        // Re-check on the UI thread and drop stale results.
                        if (ct.IsCancellationRequested) return;
                        if (_isCapturing || _activeScreen != BoothScreenKey) return;
                        if (Volatile.Read(ref _sessionGeneration) != expectedGen) return;
                        if (!ReferenceEquals(expectedSession, _currentSession)) return;
                        PreviewImage = result;
                    });
            }
            catch
            {
                // Leave the unfiltered preview in place.
            }
        }, ct);
    }

    /// <summary>
    /// Lays the frame overlay over the filtered photos, using the overlay's alpha as the weight for
    /// each colour channel: out = (frame * a + photo * (255 - a)) / 255. Alpha 255 copies the frame
    /// pixel and alpha 0 copies the photo pixel. The output is always fully opaque, sized to the
    /// overlay, at 96 DPI.
    /// </summary>
    private static System.Windows.Media.Imaging.BitmapSource? BlendPhotoWithFrameOverlay(
        System.Windows.Media.Imaging.BitmapSource? filteredPhotos,
        System.Windows.Media.Imaging.BitmapSource? frameOverlay)
    {
        // If either source is missing, fall back to whatever we have. Both sources are
        // converted to Bgra32 before blending.
        if (filteredPhotos is null) return frameOverlay;
        if (frameOverlay is null) return filteredPhotos;

        var width = frameOverlay.PixelWidth;
        var height = frameOverlay.PixelHeight;
        var photoBgra = EnsureBgra32(filteredPhotos);
        var frameBgra = EnsureBgra32(frameOverlay);
        // Uses four bytes per Bgra32 pixel with no row padding. Both buffers share this stride, so
        // byte i refers to the same pixel and channel in each.
        var stride = width * 4;
        var totalBytes = stride * height;
        var photoPixels = new byte[totalBytes];
        var framePixels = new byte[totalBytes];
        photoBgra.CopyPixels(photoPixels, stride, 0);
        frameBgra.CopyPixels(framePixels, stride, 0);

        var output = new byte[totalBytes];
        // Steps one pixel at a time: offsets 0 to 2 are blue, green and red, and offset 3 is
        // alpha.
        for (var i = 0; i < totalBytes; i += 4)
        {
            int alpha = framePixels[i + 3];
            if (alpha == 255)
            {
                output[i] = framePixels[i];
                output[i + 1] = framePixels[i + 1];
                output[i + 2] = framePixels[i + 2];
                output[i + 3] = 255;
            }
            else if (alpha == 0)
            {
                output[i] = photoPixels[i];
                output[i + 1] = photoPixels[i + 1];
                output[i + 2] = photoPixels[i + 2];
                output[i + 3] = 255;
            }
            else
            {
                // Example: a = 128, frame 200 and photo 100 give (25600 + 12700) / 255 = 150. The
                // sum never exceeds 255 * 255, so int arithmetic cannot overflow and the result
                // fits in a byte.
                var inv = 255 - alpha;
                output[i] = (byte)((framePixels[i] * alpha + photoPixels[i] * inv) / 255);
                output[i + 1] = (byte)((framePixels[i + 1] * alpha + photoPixels[i + 1] * inv) / 255);
                output[i + 2] = (byte)((framePixels[i + 2] * alpha + photoPixels[i + 2] * inv) / 255);
                output[i + 3] = 255;
            }
        }

        var result = System.Windows.Media.Imaging.BitmapSource.Create(
            width, height, 96, 96,
            System.Windows.Media.PixelFormats.Bgra32, null,
            output, stride);
        // Freezing lets the bitmap, built on a pool thread, be used by the UI thread.
        result.Freeze();
        return result;
    }

    /// <summary>
    /// Returns the source unchanged when it is already Bgra32. Otherwise it returns a frozen
    /// FormatConvertedBitmap, which can also be used across threads.
    /// </summary>
    private static System.Windows.Media.Imaging.BitmapSource EnsureBgra32(System.Windows.Media.Imaging.BitmapSource source)
    {
        if (source.Format == System.Windows.Media.PixelFormats.Bgra32)
        {
            return source;
        }

        var converted = new System.Windows.Media.Imaging.FormatConvertedBitmap();
        converted.BeginInit();
        converted.Source = source;
        converted.DestinationFormat = System.Windows.Media.PixelFormats.Bgra32;
        converted.EndInit();
        converted.Freeze();
        return converted;
    }

    /// <summary>
    /// Finishes the filter selection stage, applies the filter to the original composite file,
    /// saves the filtered image, regenerates preview, and shows the review screen.
    /// </summary>
    private async Task FinishFilterSelectionAndShowReviewAsync(bool skipRender = false)
    {
        // A second call made while one is running returns at once; the outer finally block resets
        // the flag.
        if (Interlocked.CompareExchange(ref _isFinishingFilterSelection, 1, 0) != 0)
        {
            return;
        }

        // Snapshot the generation + session this finalize is committed to, so the
        // outer finally block can tell whether the guest has already cancelled us.
        var expectedSession = _currentSession;
        var expectedGen = Volatile.Read(ref _sessionGeneration);

        // True while no new session or generation has replaced the snapshot. It is checked before
        // composing, after each await and in the finally block, so a cancelled or restarted
        // session never receives this run's results.
        bool IsWorkflowCurrent() =>
            Volatile.Read(ref _sessionGeneration) == expectedGen && ReferenceEquals(_currentSession, expectedSession);

        // Any pending live filter is cancelled and the intensity debounce timer is stopped before
        // the final render starts.
        CancelPendingFilterEffect();
        _filterIntensityDebounceTimer.Stop();

        try
        {
            // The session's own TemplateId wins. The currently selected template is used when the
            // session has no TemplateId or that id is not found.
            var activeTemplate = expectedSession is null || string.IsNullOrWhiteSpace(expectedSession.TemplateId)
                ? SelectedTemplate
                : Templates.FirstOrDefault(t => t.Id == expectedSession.TemplateId) ?? SelectedTemplate;

            if (activeTemplate is not null && expectedSession is not null && IsWorkflowCurrent())
            {
                var outputDirectory = _sessionStore.PrintsDirectory;
                var outputName = $"Print_{expectedSession.SessionId}.jpg";
                var printProfile = GetTargetPrinterProfile(activeTemplate);
                
                var cloudUrl = _cloudSyncService.GetGuestShareUrl(expectedSession.EventId, expectedSession.SessionId);
                // Parses as (PrintOnlyQrCode ?? true) ? null : cloudUrl, so the share URL goes
                // into the composition only when an event is selected and its PrintOnlyQrCode is
                // false.
                string? composeQrUrl = SelectedEvent?.PrintOnlyQrCode ?? true ? null : cloudUrl;
                
                var effect = SelectedPhotoEffect;
                var intensity = SelectedFilterIntensity;
                var filterOnlyPhotos = SelectedEvent?.FilterOnlyPhotos ?? false;
                var applyToFrame = !filterOnlyPhotos;

                // Apply the selected photos to the template
                var selectedPhotos = new List<string>(expectedSession.PhotoPaths ?? new List<string>());
                
                // Falls back to every captured photo when the session has no paths. Padding then
                // repeats the last path up to RequiredPhotos: two photos for a four-photo template
                // become a, b, b, b. An empty list stays empty, because the loop needs at least
                // one path.
                if (selectedPhotos.Count == 0)
                {
                    selectedPhotos = Photos.Select(p => p.FilePath).ToList();
                }
                
                // If we still don't have enough photos, repeat last ones
                while (selectedPhotos.Count < activeTemplate.RequiredPhotos && selectedPhotos.Count > 0)
                {
                    selectedPhotos.Add(selectedPhotos[^1]);
                }
                
                expectedSession.PhotoPaths = selectedPhotos;

                StatusText = "Đang áp dụng bộ lọc và hoàn thiện bản ghép…";

                // _compositionGate allows only one composition at a time. The session is checked
                // again once the gate is held, and the return inside the try still releases the
                // gate in finally.
                await _compositionGate.WaitAsync();
                string composite;
                try
                {
                    if (!IsWorkflowCurrent())
                    {
                        return;
                    }

                    // When the composer writes its file under another path, the file is copied to
                    // Print_{SessionId}.jpg in the localized output folder. This way the returned
                    // print path always carries the session's name.
                    composite = await StaRenderWorker.RunAsync(() =>
                    {
                        var localizedOutputDir = TextLocalization.ResolveOutputRootPathForSave(outputDirectory, Application.Current as App, RegionInfo.CurrentRegion);
                        var localized = TextLocalization.ResolveMapForSaveReports(Application.Current as App);

                        var render = TemplateComposer.ComposeByRatio(
                            activeTemplate,
                            expectedSession.PhotoPaths ?? new List<string>(),
                            localizedOutputDir,
                            composeQrUrl,
                            localized,
                            RegionInfo.CurrentRegion,
                            effect, intensity, applyToFrame);

                        var actualOutputSubPath = Path.Combine(localizedOutputDir, outputName);
                        if (File.Exists(render.FilePath) &&
                            !string.Equals(Path.GetFullPath(render.FilePath), Path.GetFullPath(actualOutputSubPath), StringComparison.OrdinalIgnoreCase))
                        {
                            File.Copy(render.FilePath, actualOutputSubPath, overwrite: true);
                            render = render with { FilePath = actualOutputSubPath };
                        }

                        // Move photos-only version (no frame) to event _ORGINAL folder.
                        if (!string.IsNullOrWhiteSpace(render.PhotosOnlyFilePath) &&
                            File.Exists(render.PhotosOnlyFilePath))
                        {
                            // The photos-only render is copied, with a Photos_Original_ prefix,
                            // into the _ORGINAL folder. That folder sits under the event data
                            // directory, or under the output folder when no event is selected. Any
                            // failure here is ignored and the frame render still counts.
                            try
                            {
                                var photosOnlyFileName = $"Photos_Original_{Path.GetFileName(render.PhotosOnlyFilePath)}";
                                var eventRoot = SelectedEvent?.DataDirectory ?? localizedOutputDir;
                                var originalDir = Path.Combine(eventRoot, "_ORGINAL");
                                Directory.CreateDirectory(originalDir);
                                var photosOnlyTargetPath = Path.Combine(originalDir, photosOnlyFileName);
                                if (!string.Equals(Path.GetFullPath(render.PhotosOnlyFilePath), Path.GetFullPath(photosOnlyTargetPath), StringComparison.OrdinalIgnoreCase))
                                {
                                    File.Copy(render.PhotosOnlyFilePath, photosOnlyTargetPath, overwrite: true);
                                    render = render with { PhotosOnlyFilePath = photosOnlyTargetPath };
                                }
                            }
                            catch
                            {
                                // Non-fatal
                            }
                        }

                        return render.FilePath;
                    });
                }
                finally
                {
                    _compositionGate.Release();
                }

                if (!IsWorkflowCurrent())
                {
                    return;
                }

                // Recorded on the session before preview preparation, so even a run stopped by the
                // next check has already stored the composite path.
                _lastCompositePath = composite;
                expectedSession.CompositePath = _lastCompositePath;
                var sidSnap = expectedSession.SessionId;
                // Preview and thumbnail assets and a frozen bitmap of the composite are made on a
                // pool thread, and only the results return to the UI thread.
                var prepared =
                    await Task.Run(() =>
                    {
                        var a = PhotoAssetService.GenerateDerivedAssets(_lastCompositePath, outputDirectory, $"Print_{sidSnap}", true);
                        var p = LoadBitmap(_lastCompositePath);
                        return (Assets: a, Preview: p);
                    });

                if (!IsWorkflowCurrent())
                {
                    return;
                }
                
                expectedSession.CompositePreviewPath = prepared.Assets.PreviewWebpPath;
                expectedSession.CompositeThumbnailPath = prepared.Assets.ThumbnailWebpPath;
                // The session is saved with its composite, preview and thumbnail paths before the
                // UI switches to review.
                _sessionStore.Save(expectedSession);

                _isFilterSelecting = false;
                PreviewImage = prepared.Preview;

                OnPropertyChanged(nameof(IsFilterSelecting));
                OnPropertyChanged(nameof(BoothFilterSelectionVisibility));
                OnPropertyChanged(nameof(BoothReviewActionsVisibility));
                NotifyLiveSharingVisibilities();
                
                // Sync to Cloud in the background
                if (!(SelectedEvent?.IsCompleted ?? false))
                {
                    // Cloud upload is skipped for completed events, when the license does not
                    // allow operation, or when the session has no EventId. Values from the
                    // selected event and the session are snapshotted first, so the background task
                    // does not read them from the window later.
                    if (LicenseService.Current.CanOperate && !string.IsNullOrWhiteSpace(expectedSession.EventId))
                    {
                        var sessionSnap = expectedSession;
                        var eventNameSnap = SelectedEvent?.Name ?? expectedSession.EventName;
                        var targetDirSnap = SelectedEvent?.DataDirectory ?? AppPaths.GetEventDataRoot(expectedSession.EventId);
                        // If a raw-photo upload for this same session is still pending, the cloud
                        // task waits for it first; otherwise it awaits an already completed task.
                        var pendingRawTaskSnap = _pendingRawUploadSessionId == sessionSnap.SessionId ? _pendingRawUploadTask : Task.CompletedTask;
                        var originalsDirSnap = _sessionStore.OriginalsDirectory;

                        _ = Task.Run(async () =>
                        {
                            try
                            {
                                await pendingRawTaskSnap;
                                // Queued for the cloud backup as the unfiltered path queues it,
                                // with the session's video (made by the pending task) already set;
                                // errors go only to the debug output.
                                ProcessBackgroundCloudSync(sessionSnap, composite, eventNameSnap, true, originalsDirSnap,
                                    outputDirectory, 1, targetDirSnap, shouldCreateVideo: false);
                            }
                            catch (Exception org) { Debug.WriteLine("Delayed originals sync ignored: " + org.Message); }
                        });
                    }
                }

                // The automatic print uses the printer profile chosen earlier for the session's
                // template.
                if (SelectedEvent?.AutoPrintAfterCapture == true)
                {
                    WorkflowStageDetail = "Đã áp dụng bộ lọc. Đang gửi lệnh in tự động.";
                    PrintWithProfile(printProfile);
                }
                else
                {
                    WorkflowStage = "Xem bản ghép";
                    WorkflowStageDetail = "Khung cuối đã sẵn sàng. In DNP cho khách hoặc quét mã QR.";
                }

                StatusText = $"Đã hoàn thiện bản ghép: {Path.GetFileName(_lastCompositePath)}";
            }
        }
        catch (Exception ex)
        {
            ShowError(ex);
        }
        finally
        {
            // Runs even after an early return or an error. The review UI is restored only if this
            // run still matches the current session and generation, so a newer session is left
            // untouched.
            Interlocked.Exchange(ref _isFinishingFilterSelection, 0);

            // Only restore review-mode UI state if this finalize is still the active workflow.
            if (IsWorkflowCurrent())
            {
                _isFilterSelecting = false;
                // Reload the preview from the composite file if it was cleared.
                if (PreviewImage is null && !string.IsNullOrEmpty(_lastCompositePath) && File.Exists(_lastCompositePath))
                {
                    // The preview is reloaded only when it is empty and the composite file exists;
                    // a failed load is ignored.
                    try { PreviewImage = LoadBitmap(_lastCompositePath, 1600); } catch { }
                }
                OnPropertyChanged(nameof(IsFilterSelecting));
                OnPropertyChanged(nameof(BoothFilterSelectionVisibility));
                OnPropertyChanged(nameof(BoothReviewActionsVisibility));
                NotifyLiveSharingVisibilities();
            }
        }
    }
}
