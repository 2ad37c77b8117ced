/*
 * Builds an MP4 slideshow from still images. Each photo, and then the optional composite frame, is
 * first redrawn as a JPEG onto one fixed-size canvas in a private temp folder. Those JPEGs become
 * timed still clips in a Windows MediaComposition, which is then rendered to the output file.
 * DetermineTargetCanvas picks the canvas once, so every frame and the encoder profile share one
 * size. RenderImageToCanvas decodes each image, corrects it with ReadExifOrientation and
 * ApplyExifTransform, and letterboxes it. Bad input, failure and cancellation all end in false
 * rather than an exception, and the finally block removes every intermediate JPEG.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Windows.Media.Editing;
using Windows.Media.MediaProperties;
using Windows.Media.Transcoding;
using Windows.Storage;

namespace LandaLor.Services;

public static class SessionVideoService
{
    /// <summary>
    /// Returns true only when a non-empty MP4 exists at outputMp4Path after rendering; every other
    /// outcome, including cancellation and any thrown error, returns false.
    /// </summary>
    public static async Task<bool> CreateSessionVideoAsync(
        IEnumerable<string> photoPaths,
        string compositeFramePath,
        string outputMp4Path,
        int frameDurationSeconds = 2,
        bool includeCompositeFrame = true,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(outputMp4Path))
        {
            return false;
        }

        // A null sequence counts as empty; blank and missing paths are dropped, and duplicates are
        // removed ignoring case so the same photo is not shown twice.
        var photos = (photoPaths ?? Enumerable.Empty<string>())
            .Where(p => !string.IsNullOrWhiteSpace(p) && File.Exists(p))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // The composite frame takes part only when requested and present on disk; with no usable
        // photos and no frame there is nothing to render.
        bool hasFrame = includeCompositeFrame &&
            !string.IsNullOrWhiteSpace(compositeFramePath) &&
            File.Exists(compositeFramePath);
        if (photos.Count == 0 && !hasFrame)
        {
            return false;
        }

        // A fresh GUID-named folder keeps concurrent calls from overwriting each other's
        // intermediate frames.
        var workDir = Path.Combine(
            Path.GetTempPath(),
            "GN_Video_Frames_" + Guid.NewGuid().ToString("N"));
        // Collects every intermediate JPEG actually written, so the finally block can delete
        // exactly those files.
        var ownedTemp = new List<string>();

        try
        {
            var outputDir = Path.GetDirectoryName(Path.GetFullPath(outputMp4Path));
            if (!string.IsNullOrEmpty(outputDir) && !Directory.Exists(outputDir))
            {
                Directory.CreateDirectory(outputDir);
            }

            Directory.CreateDirectory(workDir);
            // A stale file is removed up front so the existence and length check after rendering
            // cannot succeed on an old video.
            if (File.Exists(outputMp4Path))
            {
                try { File.Delete(outputMp4Path); } catch { }
            }

            // The portrait flag is ignored here; only the canvas width and height are needed, both
            // for rendering frames and for the encoder profile.
            var (canvasW, canvasH, _) = DetermineTargetCanvas(
                photos,
                hasFrame ? compositeFramePath : null);

            var renderQueue = new List<string>();
            int sequence = 1;
            foreach (var photoPath in photos)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    return false;
                }

                // The sequence advances only when a render succeeds, so a photo that fails to
                // decode leaves no gap in the frame numbering.
                var tempFrame = Path.Combine(workDir, $"frame_{sequence:02}.jpg");
                bool ok = await StaRenderWorker.RunAsync(() =>
                    RenderImageToCanvas(photoPath, tempFrame, canvasW, canvasH));
                if (ok && File.Exists(tempFrame))
                {
                    renderQueue.Add(tempFrame);
                    ownedTemp.Add(tempFrame);
                    sequence++;
                }
            }

            string? finalFrame = null;
            if (hasFrame)
            {
                var tempFinal = Path.Combine(workDir, "frame_final.jpg");
                bool ok = await StaRenderWorker.RunAsync(() =>
                    RenderImageToCanvas(compositeFramePath, tempFinal, canvasW, canvasH));
                if (ok && File.Exists(tempFinal))
                {
                    finalFrame = tempFinal;
                    ownedTemp.Add(tempFinal);
                }
            }

            // Every source may fail to decode even though its file exists, so this is checked
            // again after rendering.
            if (renderQueue.Count == 0 && finalFrame == null)
            {
                return false;
            }

            var composition = new MediaComposition();
            // Keeps the per-photo duration between 1 and 5 seconds: 0 becomes 1 and 10 becomes 5.
            int safeDuration = Math.Clamp(frameDurationSeconds, 1, 5);

            foreach (var framePath in renderQueue)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    return false;
                }

                var file = await StorageFile.GetFileFromPathAsync(Path.GetFullPath(framePath));
                var clip = await MediaClip.CreateFromImageFileAsync(
                    file,
                    TimeSpan.FromSeconds(safeDuration));
                composition.Clips.Add(clip);
            }

            if (finalFrame != null)
            {
                var file = await StorageFile.GetFileFromPathAsync(Path.GetFullPath(finalFrame));
                // The closing frame stays at least 3 seconds and always one second longer than a
                // photo: with safeDuration 2 it gets max(3, 3) = 3; with 4 it gets 5.
                var extraSeconds = Math.Max(safeDuration + 1, 3);
                var clip = await MediaClip.CreateFromImageFileAsync(
                    file,
                    TimeSpan.FromSeconds(extraSeconds));
                composition.Clips.Add(clip);
            }

            // Very short videos are padded by repeating frames. Example: one photo at 2 s and no
            // frame gives 2 s, so the photo is added again, giving 4 s. With only the final frame
            // and safeDuration 1, its 3 s clip is followed by a 1 s repeat, giving 4 s.
            if (composition.Duration < TimeSpan.FromSeconds(3.5))
            {
                var sourceFrames = renderQueue.Count > 0
                    ? renderQueue
                    : (finalFrame != null ? new List<string> { finalFrame } : new List<string>());
                // The inner check stops mid-pass as soon as 3.5 s is reached; the outer loop
                // restarts the list when one pass is not enough, and the Count test prevents an
                // endless loop on an empty list.
                while (composition.Duration < TimeSpan.FromSeconds(3.5) && sourceFrames.Count > 0)
                {
                    foreach (var framePath in sourceFrames)
                    {
                        if (composition.Duration >= TimeSpan.FromSeconds(3.5))
                        {
                            break;
                        }

                        var file = await StorageFile.GetFileFromPathAsync(Path.GetFullPath(framePath));
                        var clip = await MediaClip.CreateFromImageFileAsync(
                            file,
                            TimeSpan.FromSeconds(safeDuration));
                        composition.Clips.Add(clip);
                    }
                }
            }

            // The clips are silent stills, so audio is removed, and the video size is forced to
            // the canvas so frames are not rescaled during encoding.
            var profile = MediaEncodingProfile.CreateMp4(VideoEncodingQuality.HD1080p);
            profile.Audio = null;
            if (profile.Video != null)
            {
                profile.Video.Width = (uint)canvasW;
                profile.Video.Height = (uint)canvasH;
                profile.Video.Bitrate = 5_000_000;
            }

            // GetDirectoryName returns null for a root path, which is why the current directory is
            // the fallback.
            var outputFolder = await StorageFolder.GetFolderFromPathAsync(outputDir ?? Environment.CurrentDirectory);
            var outputFile = await outputFolder.CreateFileAsync(
                Path.GetFileName(outputMp4Path),
                CreationCollisionOption.ReplaceExisting);

            // AsTask links the token to the render, so cancelling it surfaces as
            // OperationCanceledException in the handler below.
            await composition
                .RenderToFileAsync(outputFile, MediaTrimmingPreference.Precise, profile)
                .AsTask(cancellationToken);

            bool success = File.Exists(outputMp4Path) && new FileInfo(outputMp4Path).Length > 0;
            if (success)
            {
                try
                {
                    // A failure here is only written to debug output and does not change the
                    // result, because the video was already written successfully.
                    Mp4FastStart.Apply(outputMp4Path);
                }
                catch (Exception mp4Ex)
                {
                    System.Diagnostics.Debug.WriteLine($"[Video] Không tối ưu được MP4 app6: {mp4Ex.Message}");
                }
            }
            return success;
        }
        catch (OperationCanceledException)
        {
            // Cancellation mid-render can leave a partial file, so it is deleted.
            try
            {
                if (File.Exists(outputMp4Path))
                {
                    File.Delete(outputMp4Path);
                }
            }
            catch { }
            return false;
        }
        catch (Exception ex)
        {
            try
            {
                var logDir = Path.Combine(AppPaths.UserRoot, "Logs");
                Directory.CreateDirectory(logDir);
                // Each failure appends one line with a round-trip ("o") timestamp; if logging
                // itself throws, that is swallowed so the method still returns false.
                File.AppendAllText(
                    Path.Combine(logDir, "session-video.log"),
                    $"{DateTimeOffset.Now:o} Lỗi tạo video: {ex.GetType().Name} - {ex.Message}\n");
            }
            catch { }
            return false;
        }
        finally
        {
            // Runs on every exit path, including the early cancellation returns; the recursive
            // directory delete also catches any leftover files that were never tracked.
            foreach (var temp in ownedTemp)
            {
                try { if (File.Exists(temp)) File.Delete(temp); } catch { }
            }
            try { if (Directory.Exists(workDir)) Directory.Delete(workDir, true); } catch { }
        }
    }

    /// <summary>
    /// The composite frame decides the orientation when it is usable; otherwise the first existing
    /// photo does. A square image counts as portrait, and an unreadable or absent source falls back
    /// to 1080x1920 portrait.
    /// </summary>
    private static (int w, int h, bool portrait) DetermineTargetCanvas(
        IEnumerable<string> photoPaths,
        string? compositeFramePath)
    {
        if (!string.IsNullOrWhiteSpace(compositeFramePath) && File.Exists(compositeFramePath))
        {
            var size = GetImagePixelSize(compositeFramePath);
            if (size.w > 0 && size.h > 0)
            {
                return size.h >= size.w ? (1080, 1920, true) : (1920, 1080, false);
            }
        }

        var first = photoPaths.FirstOrDefault(p => !string.IsNullOrWhiteSpace(p) && File.Exists(p));
        if (first != null)
        {
            var size = GetImagePixelSize(first);
            if (size.w > 0 && size.h > 0)
            {
                return size.h >= size.w ? (1080, 1920, true) : (1920, 1080, false);
            }
        }

        return (1080, 1920, true);
    }

    /// <summary>
    /// Reads the EXIF Orientation tag (274), trying the JPEG APP1 path and then the bare IFD path.
    /// A missing tag or any metadata error gives 1, which means no correction.
    /// </summary>
    internal static int ReadExifOrientation(BitmapFrame frame)
    {
        try
        {
            if (frame.Metadata is BitmapMetadata meta)
            {
                object? value = null;
                if (meta.ContainsQuery("/app1/ifd/{ushort=274}"))
                {
                    value = meta.GetQuery("/app1/ifd/{ushort=274}");
                }
                else if (meta.ContainsQuery("/ifd/{ushort=274}"))
                {
                    value = meta.GetQuery("/ifd/{ushort=274}");
                }
                if (value != null)
                {
                    return Convert.ToInt32(value);
                }
            }
        }
        catch { }
        return 1;
    }

    /// <summary>
    /// Values 2 to 8 map to mirrors, rotations or a rotate-then-mirror combination; 1 and any
    /// unknown value return the source unchanged. The result is frozen so it can be drawn on
    /// whichever thread renders.
    /// </summary>
    private static BitmapSource ApplyExifTransform(BitmapSource source, int orientation)
    {
        Transform? transform = orientation switch
        {
            2 => new ScaleTransform(-1, 1),
            3 => new RotateTransform(180),
            4 => new ScaleTransform(1, -1),
            5 => new TransformGroup
            {
                Children = { new RotateTransform(90), new ScaleTransform(-1, 1) }
            },
            6 => new RotateTransform(90),
            7 => new TransformGroup
            {
                Children = { new RotateTransform(270), new ScaleTransform(-1, 1) }
            },
            8 => new RotateTransform(270),
            _ => null
        };

        if (transform == null)
        {
            return source;
        }

        var transformed = new TransformedBitmap(source, transform);
        transformed.Freeze();
        return transformed;
    }

    /// <summary>
    /// Reports the size as it appears after orientation correction: for orientations 5 to 8 the
    /// width and height are swapped. Returns (0, 0) if the image cannot be read.
    /// </summary>
    private static (int w, int h) GetImagePixelSize(string imagePath)
    {
        try
        {
            using var fs = new FileStream(imagePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // DelayCreation with no caching reads the frame size and metadata without decoding and
            // keeping the full bitmap.
            var decoder = BitmapDecoder.Create(
                fs,
                BitmapCreateOptions.DelayCreation,
                BitmapCacheOption.None);
            if (decoder.Frames.Count > 0)
            {
                var frame = decoder.Frames[0];
                int orientation = ReadExifOrientation(frame);
                bool swap = orientation is 5 or 6 or 7 or 8;
                return swap
                    ? (frame.PixelHeight, frame.PixelWidth)
                    : (frame.PixelWidth, frame.PixelHeight);
            }
        }
        catch { }
        return (0, 0);
    }

    private static bool RenderImageToCanvas(
        string imagePath,
        string outputPath,
        int canvasW,
        int canvasH)
    {
        try
        {
            int srcW = 0;
            int srcH = 0;
            int orientation = 1;

            // A first, lightweight pass reads the raw size and orientation, which are needed to
            // choose the decode size for the full load below.
            using (var fs = new FileStream(imagePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                var decoder = BitmapDecoder.Create(
                    fs,
                    BitmapCreateOptions.DelayCreation,
                    BitmapCacheOption.None);
                if (decoder.Frames.Count == 0)
                {
                    return false;
                }

                var frame = decoder.Frames[0];
                srcW = frame.PixelWidth;
                srcH = frame.PixelHeight;
                orientation = ReadExifOrientation(frame);
            }

            if (srcW <= 0 || srcH <= 0)
            {
                return false;
            }

            int maxSide = Math.Max(canvasW, canvasH);
            BitmapSource displayBitmap;
            using (var fs = new FileStream(imagePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                // OnLoad decodes fully during EndInit, so the stream can be closed when the using
                // block ends.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.StreamSource = fs;
                // Only the longer raw side is capped at the canvas's longer side, and WPF keeps
                // the aspect ratio when just one decode dimension is set. Example: 4000x3000 on a
                // 1080x1920 canvas decodes at 1920x1440.
                if (Math.Max(srcW, srcH) > maxSide)
                {
                    if (srcW >= srcH)
                    {
                        bmp.DecodePixelWidth = maxSide;
                    }
                    else
                    {
                        bmp.DecodePixelHeight = maxSide;
                    }
                }
                bmp.EndInit();
                bmp.Freeze();
                displayBitmap = ApplyExifTransform(bmp, orientation);
            }

            double dispW = displayBitmap.PixelWidth;
            double dispH = displayBitmap.PixelHeight;
            if (dispW <= 0 || dispH <= 0)
            {
                return false;
            }

            // Fits the image inside the canvas and centers it. Continuing the example, orientation
            // 6 turns it into 1440x1920; scale = min(0.75, 1) = 0.75 gives 1080x1440 drawn at (0,
            // 240).
            double scale = Math.Min(canvasW / dispW, canvasH / dispH);
            double drawW = Math.Round(dispW * scale);
            double drawH = Math.Round(dispH * scale);
            double drawX = Math.Round((canvasW - drawW) / 2);
            double drawY = Math.Round((canvasH - drawH) / 2);

            var visual = new DrawingVisual();
            RenderOptions.SetBitmapScalingMode(visual, BitmapScalingMode.HighQuality);
            RenderOptions.SetEdgeMode(visual, EdgeMode.Aliased);
            using (var dc = visual.RenderOpen())
            {
                // The whole canvas is filled first so the bars around a letterboxed image are a
                // solid color rather than transparent, which JPEG cannot store.
                dc.DrawRectangle(
                    new SolidColorBrush(Color.FromRgb(11, 15, 23)),
                    null,
                    new System.Windows.Rect(0, 0, canvasW, canvasH));
                dc.DrawImage(displayBitmap, new System.Windows.Rect(drawX, drawY, drawW, drawH));
            }

            // At 96 DPI one drawing unit is one pixel, so the rectangles above map exactly to the
            // canvas pixels.
            var target = new RenderTargetBitmap(
                canvasW,
                canvasH,
                96,
                96,
                PixelFormats.Pbgra32);
            target.Render(visual);
            target.Freeze();

            var encoder = new JpegBitmapEncoder { QualityLevel = 94 };
            encoder.Frames.Add(BitmapFrame.Create(target));
            using (var outFs = File.Create(outputPath))
            {
                encoder.Save(outFs);
            }

            // Success requires a non-empty file on disk, matching the check the caller makes
            // before queuing the frame.
            return File.Exists(outputPath) && new FileInfo(outputPath).Length > 0;
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"[Video] render canvas lỗi: {Path.GetFileName(imagePath)} - {ex.Message}");
            return false;
        }
    }
}
