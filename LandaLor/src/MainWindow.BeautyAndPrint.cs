/*
 * Helpers for beauty previews and gallery printing. A sample photo is captured after an on-screen
 * countdown. The beauty preview is rendered on a pool thread and published only while it is still
 * the newest request. Gallery images are printed off the UI thread. The preview renderer shares
 * _beautyPreviewVersion, _beautySourceImage and two interlocked busy/pending flags with
 * UpdateBeautyPreviewAsync, and calls it again when a request arrived while a render was running.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using LandaLor.Models;
using LandaLor.Services;
using File = System.IO.File;

namespace LandaLor;

public partial class MainWindow
{
    // Captures one sample photo for the beauty preview after an on-screen countdown.
    private async Task<BitmapImage?> CaptureBeautySampleAsync(ICameraAdapter realCamera, string sampleDir, int countdownSeconds)
    {
        // Text updates are posted to the UI thread; a count of 0 or less clears the text.
        Action<int> showCountdown = count =>
            Dispatcher.BeginInvoke(new Action(() => BeautyCountdownText = count > 0 ? count.ToString() : ""));

        // The camera is prepared before the countdown. A countdownSeconds of 3 shows 3, 2, 1 one
        // second apart and then clears; a value of 0 or less shows nothing.
        await Task.Run(() => realCamera.PrepareCaptureAsync(sampleDir, 1, default));
        for (int count = countdownSeconds; count > 0; count--)
        {
            showCountdown(count);
            await Task.Delay(1000);
        }
        showCountdown(0);

        string capturedPath = await Task.Run(() => realCamera.CaptureAsync(sampleDir, 1, default));
        // An empty path or a missing file yields null instead of an image.
        if (string.IsNullOrEmpty(capturedPath) || !File.Exists(capturedPath)) return null;
        return await Task.Run(() => LoadBitmap(capturedPath, 1600));
    }

    /// <summary>
    /// The beauty preview's sample and its render state: every request takes a new version, and
    /// a render publishes only if its version is still the newest. While one render runs, a new
    /// request is only marked pending, and the running render asks again once it ends.
    /// </summary>
    private BitmapSource? _beautySourceImage;
    private int _beautyPreviewVersion;
    private string? _beautyPreviewError;
    private bool _isComparingOriginal;
    private int _isProcessingBeautyPreview;
    private int _hasPendingBeautyPreview;

    // Renders the sample with the selected event's beauty settings and the chosen look.
    private void UpdateBeautyPreviewAsync()
    {
        int version = ++_beautyPreviewVersion;
        var source = _beautySourceImage;
        var ev = SelectedEvent;
        if (source == null || ev == null)
        {
            _beautyPreviewError = null;
            BeautyPreviewImage = null;
            OnPropertyChanged("BeautySourceImageDisplay");
            OnPropertyChanged("BeautyHasPreviewVisibility");
            OnPropertyChanged("BeautyEmptyPlaceholderVisibility");
            OnPropertyChanged("BeautyStatusSummaryText");
            OnPropertyChanged("BeautySplitOverlayVisibility");
            return;
        }

        if (Interlocked.Exchange(ref _isProcessingBeautyPreview, 1) == 1)
        {
            Interlocked.Exchange(ref _hasPendingBeautyPreview, 1);
            return;
        }

        RenderBeautyPreviewInBackground(version, source, BeautyShowSkinMask, ev.BeautyFilterEnabled,
            ev.BeautySmoothIntensity, ev.BeautyBrightenIntensity, ev.BeautyBlemishIntensity,
            ev.BeautySmoothEnabled, ev.BeautyBrightenEnabled, ev.BeautyBlemishEnabled,
            SelectedPhotoEffect, SelectedFilterIntensity);
    }

    // Renders the beauty preview off the UI thread and publishes it if it is still the latest request.
    private void RenderBeautyPreviewInBackground(
        int previewVersion,
        BitmapSource src,
        bool showMask,
        bool beautyEnabled,
        int smoothInt,
        int brightInt,
        int blemishInt,
        bool smoothEn,
        bool brightEn,
        bool blemishEn,
        PhotoEffectDefinition? effect,
        int filterInt)
    {
        _ = Task.Run(() =>
        {
            try
            {
                BitmapSource processed = src;
                // Mask mode shows only the skin mask, so both the beauty step and the effect step
                // are skipped.
                if (showMask)
                {
                    processed = GpuPixelBeautyFilter.CreateSkinMaskPreview(src);
                }
                else if (beautyEnabled)
                {
                    processed = BeautyFilterService.ApplyBeautyPreviewFast(processed, smoothInt, brightInt, blemishInt, smoothEn, brightEn, blemishEn);
                }

                // The effect is layered on top of beauty unless its Id is "normal" or filterInt is
                // 0 or less.
                if (!showMask && effect != null && effect.Id != "normal" && filterInt > 0)
                {
                    processed = PhotoEffectCatalog.ApplyFilter(processed, effect, filterInt);
                }

                // The frozen bitmap, made on this pool thread, can then be used by the UI thread.
                if (processed.CanFreeze) processed.Freeze();

                Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() =>
                {
                    // A stale render is dropped when the version has moved on, compare-original
                    // mode is on, or the source image has changed.
                    if (previewVersion != _beautyPreviewVersion || _isComparingOriginal || !ReferenceEquals(src, _beautySourceImage)) return;
                    _beautyPreviewError = null;
                    BeautyPreviewImage = processed;
                    OnPropertyChanged("BeautyPreviewImage");
                    OnPropertyChanged("BeautySourceImageDisplay");
                    OnPropertyChanged("BeautyExecutionProviderText");
                    OnPropertyChanged("BeautyHasPreviewVisibility");
                    OnPropertyChanged("BeautyEmptyPlaceholderVisibility");
                    OnPropertyChanged("BeautyStatusSummaryText");
                    OnPropertyChanged("BeautySplitOverlayVisibility");
                    UpdateBeautySplitVisuals();
                }));
            }
            catch (Exception ex)
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (previewVersion != _beautyPreviewVersion || !ReferenceEquals(src, _beautySourceImage)) return;
                    // On failure the unfiltered source is shown along with the message, but only
                    // for the current request.
                    _beautyPreviewError = "Chưa áp dụng làm đẹp: " + ex.Message;
                    BeautyPreviewImage = src;
                    OnPropertyChanged("BeautyPreviewImage");
                    OnPropertyChanged("BeautyStatusSummaryText");
                }));
            }
            finally
            {
                // The busy flag is cleared first and the pending flag is then taken atomically, so
                // a request that arrived during the render causes exactly one rerun.
                Interlocked.Exchange(ref _isProcessingBeautyPreview, 0);
                if (Interlocked.Exchange(ref _hasPendingBeautyPreview, 0) == 1)
                {
                    Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => UpdateBeautyPreviewAsync()));
                }
            }
        });
    }

    // Prints a gallery image on a background thread with the gallery frame options.
    private Task PrintGalleryImageAsync(
        string filePath,
        PrinterProfile targetProfile,
        string? paperSizeToRequest,
        bool protectFrameGallery,
        string? galleryOverlay,
        List<PhotoSlot>? galleryQr,
        int gW,
        int gH,
        string? galleryQuickPrintQr)
    {
        // The print runs on a pool thread with one copy, and the returned task lets the caller
        // await it and see any exception.
        return Task.Run(() => _printerService.PrintImage(filePath, targetProfile, 1, true, paperSizeToRequest,
            protectFrameGallery, galleryOverlay, galleryQr, gW, gH, 0, galleryQuickPrintQr));
    }
}
