/*
 * Inspects a user-chosen welcome image or video and, on request, re-encodes a video into an MP4 no
 * larger than 1080p. InspectAsync fills a WelcomeMediaInspectionResult from the file system and
 * Windows Runtime file properties. It uses IsVideoExtension both to choose between video and image
 * metadata and to decide whether a video should be optimised. OptimizeVideoTo1080pAsync is a
 * separate step, given the same path, that writes a time-stamped copy into a folder and returns
 * its path. InspectAsync never throws; OptimizeVideoTo1080pAsync can.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Windows.Media.MediaProperties;
using Windows.Media.Transcoding;
using Windows.Storage;
using Windows.Storage.FileProperties;

namespace LandaLor.Services;

/// <summary>
/// Kiểm tra ảnh/video tùy chỉnh welcome (Settings).
/// Video 4K/2K → nén 1080p MP4.
/// </summary>
public static class WelcomeMediaOptimizerService
{
    /// <summary>
    /// Extensions treated as video. Comparison ignores case, so ".MOV" matches; any other extension
    /// is handled as an image by InspectAsync.
    /// </summary>
    private static readonly string[] VideoExtensions =
        [".mp4", ".mov", ".webm", ".wmv", ".avi", ".mkv", ".m4v"];

    public static bool IsVideoExtension(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return false;

        // Path.GetExtension keeps the leading dot, which matches the form of the entries above.
        var ext = Path.GetExtension(path);
        foreach (var known in VideoExtensions)
        {
            if (string.Equals(ext, known, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    public static async Task<WelcomeMediaInspectionResult> InspectAsync(string? path)
    {
        var result = new WelcomeMediaInspectionResult();
        // The literal "none" is handled like an empty setting: both return the fresh result with
        // no field set.
        if (string.IsNullOrWhiteSpace(path) || path.Equals("none", StringComparison.OrdinalIgnoreCase))
            return result;

        if (!File.Exists(path))
            return result;

        try
        {
            var info = new FileInfo(path);
            // These fields are set as soon as the file exists, even if the metadata reads below
            // fail; in that case Width and Height keep their initial values.
            result.Exists = true;
            result.FilePath = path;
            result.FileName = info.Name;
            result.FileSizeBytes = info.Length;
            result.IsVideo = IsVideoExtension(path);

            // StorageFile needs an absolute path, hence GetFullPath. A failure here skips all
            // metadata and the optimisation check.
            var file = await StorageFile.GetFileFromPathAsync(Path.GetFullPath(path));
            if (result.IsVideo)
            {
                try
                {
                    // If this read fails the dimensions stay unset, so the 4K test below cannot
                    // fire, but the format and size tests still can.
                    var video = await file.Properties.GetVideoPropertiesAsync();
                    result.Width = (int)video.Width;
                    result.Height = (int)video.Height;
                    result.DurationSeconds = video.Duration.TotalSeconds;
                }
                catch { }

                var ext = Path.GetExtension(path);
                var needsFormat = !ext.Equals(".mp4", StringComparison.OrdinalIgnoreCase);
                // Tests run in priority order (4K, then non-MP4, then size), and only the first
                // match sets the reason. Example: a 2560x1440 MP4 has a longer side of 2560 >
                // 1920, so it is flagged as 4K; a 1920x1080 MOV is flagged for format; a 1080p MP4
                // over 20 MiB is flagged as large.
                var needs4k = Math.Max(result.Width, result.Height) > 1920 || Math.Min(result.Width, result.Height) > 1080;
                var largeFile = result.FileSizeBytes > 20L * 1024 * 1024;

                if (needs4k)
                {
                    result.NeedsOptimization = true;
                    result.OptimizationReason = "Video 4K/2K nặng · Nên tối ưu 1080p";
                }
                else if (needsFormat)
                {
                    result.NeedsOptimization = true;
                    result.OptimizationReason = $"Định dạng {ext.ToUpperInvariant()} · Nên đổi sang MP4 H.264";
                }
                else if (largeFile)
                {
                    result.NeedsOptimization = true;
                    result.OptimizationReason = "Dung lượng lớn · Nên nén mượt";
                }
            }
            else
            {
                // Only dimensions are read for images; images are never marked as needing
                // optimisation.
                try
                {
                    var image = await file.Properties.GetImagePropertiesAsync();
                    result.Width = (int)image.Width;
                    result.Height = (int)image.Height;
                }
                catch { }
            }
        }
        catch { }

        return result;
    }

    /// <param name="progress">0–100</param>
    public static async Task<string?> OptimizeVideoTo1080pAsync(
        string inputPath,
        string outputFolder,
        IProgress<double>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // A missing input returns null, but errors from the storage calls and the transcoder
        // further down propagate.
        if (string.IsNullOrWhiteSpace(inputPath) || !File.Exists(inputPath))
            return null;

        Directory.CreateDirectory(outputFolder);

        // The stamp is local time to the second. Combined with ReplaceExisting below, two runs on
        // the same input within one second write to the same file.
        var stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
        var baseName = Path.GetFileNameWithoutExtension(inputPath);
        // Strips an earlier suffix, so re-optimising "clip_opt1080p.mp4" yields
        // "<stamp>_clip_opt1080p.mp4" rather than a doubled suffix.
        if (baseName.EndsWith("_opt1080p", StringComparison.OrdinalIgnoreCase))
            baseName = baseName[..^"_opt1080p".Length];

        var outputFileName = $"{stamp}_{baseName}_opt1080p.mp4";
        var outputPath = Path.Combine(outputFolder, outputFileName);

        var inputFile = await StorageFile.GetFileFromPathAsync(Path.GetFullPath(inputPath));
        var outputDir = await StorageFolder.GetFolderFromPathAsync(Path.GetFullPath(outputFolder));
        var outputFile = await outputDir.CreateFileAsync(outputFileName, CreationCollisionOption.ReplaceExisting);

        // Giữ tỷ lệ khung hình gốc, thu nhỏ vừa khung 1080p theo chiều dọc/ngang.
        uint targetW = 1920;
        // 1920x1080 is used whenever the properties cannot be read or report a zero side.
        uint targetH = 1080;
        try
        {
            var videoProps = await inputFile.Properties.GetVideoPropertiesAsync();
            if (videoProps.Width > 0 && videoProps.Height > 0)
            {
                var srcW = (double)videoProps.Width;
                var srcH = (double)videoProps.Height;
                const double maxW = 1920d;
                const double maxH = 1080d;
                var portrait = srcH > srcW;
                // Portrait sources are fitted to a 1080x1920 box instead of 1920x1080, and the
                // scale is capped at 1 so smaller videos are never upscaled. Example: 2160x3840
                // gives scaleW 1080/2160 = 0.5 and scaleH 1920/3840 = 0.5, so the output is
                // 1080x1920.
                var scaleW = (portrait ? maxH : maxW) / srcW;
                var scaleH = (portrait ? maxW : maxH) / srcH;
                var scale = Math.Min(1.0, Math.Min(scaleW, scaleH));
                // Each side is rounded, then truncated to an even number with a minimum of 2.
                // Example: 1280x721 at scale 1 becomes 1280x720.
                targetW = (uint)Math.Max(2, (int)Math.Round(srcW * scale) / 2 * 2);
                targetH = (uint)Math.Max(2, (int)Math.Round(srcH * scale) / 2 * 2);
            }
        }
        catch { }

        // The HD1080p preset supplies the codec settings. Its size, bitrate and frame rate are
        // then overridden with the computed size, 5.5 Mbit/s and a fixed 30 fps, and the audio
        // track is dropped.
        var profile = MediaEncodingProfile.CreateMp4(VideoEncodingQuality.HD1080p);
        profile.Video.Width = targetW;
        profile.Video.Height = targetH;
        profile.Video.Bitrate = 5_500_000;
        profile.Video.FrameRate.Numerator = 30;
        profile.Video.FrameRate.Denominator = 1;
        profile.Audio = null;

        // Zero trim times keep the whole clip.
        var transcoder = new MediaTranscoder
        {
            HardwareAccelerationEnabled = true,
            TrimStartTime = TimeSpan.Zero,
            TrimStopTime = TimeSpan.Zero
        };

        var prepare = await transcoder.PrepareFileTranscodeAsync(inputFile, outputFile, profile);
        // CreateFileAsync has already created the output file, so it is deleted before throwing
        // with the transcoder's failure reason.
        if (!prepare.CanTranscode)
        {
            try
            {
                if (File.Exists(outputPath))
                    File.Delete(outputPath);
            }
            catch { }

            throw new InvalidOperationException($"Không thể chuyển đổi định dạng video này ({prepare.FailureReason}).");
        }

        var transcodeOp = prepare.TranscodeAsync();
        // Forwards percentages, clamped to 0–100, to the optional progress sink.
        transcodeOp.Progress = (_, pct) => progress?.Report(Math.Clamp(pct, 0, 100));

        // Cancelling the token cancels the running operation; the registration is disposed when
        // the method returns.
        using var registration = cancellationToken.Register(() =>
        {
            try
            {
                transcodeOp.Cancel();
            }
            catch { }
        });

        await transcodeOp;

        // An output that is missing or smaller than 1 KiB counts as failure and returns null.
        if (!File.Exists(outputPath) || new FileInfo(outputPath).Length < 1024)
            return null;

        return outputPath;
    }
}
