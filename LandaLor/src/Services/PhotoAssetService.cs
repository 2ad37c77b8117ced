/*
 * Builds the derived files for one captured photo: an optional copy of the original in a full
 * folder, plus a preview of at most 1600 pixels and a thumbnail of at most 300 pixels on the long
 * side, each saved as JPEG and WebP. GenerateDerivedAssets lays out the folders, decodes the first
 * frame once and calls ResizeAndSave for each size. It then records paths, pixel size and byte
 * sizes in a PhotoAssetBundle. Apart from a missing original, failures are swallowed and show up
 * only as empty or zero fields.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace LandaLor.Services;

/// <summary>
/// Describes one photo's files; fields stay empty or zero when their step did not run or failed.
/// </summary>
public sealed class PhotoAssetBundle
{
    public string OriginalPath { get; set; } = "";
    public string PreviewWebpPath { get; set; } = "";
    public string PreviewJpgPath { get; set; } = "";
    public string ThumbnailWebpPath { get; set; } = "";
    public string ThumbnailJpgPath { get; set; } = "";

    public int Width { get; set; }
    public int Height { get; set; }
    public long OriginalSizeBytes { get; set; }
    public long PreviewSizeBytes { get; set; }
    public long ThumbnailSizeBytes { get; set; }
}

public static class PhotoAssetService
{
    public static PhotoAssetBundle GenerateDerivedAssets(string originalPath, string baseCategoryDirectory, string fileBaseName, bool skipFullCopy = false)
    {
        if (!File.Exists(originalPath))
        {
            throw new FileNotFoundException("Không tìm thấy ảnh gốc để sinh dẫn xuất.", originalPath);
        }

        // Callers passing skipFullCopy, and any directory whose path string ends in Prints in any
        // letter case, get no full copy.
        var isPrintDirectory = skipFullCopy || baseCategoryDirectory.EndsWith("Prints", StringComparison.OrdinalIgnoreCase);
        var fullDir = Path.Combine(baseCategoryDirectory, "full");
        var previewDir = Path.Combine(baseCategoryDirectory, "preview");
        var thumbDir = Path.Combine(baseCategoryDirectory, "thumbnail");

        // Folder creation errors are ignored; a missing folder then makes later writes fail inside
        // their own catch blocks.
        try
        {
            if (!isPrintDirectory)
            {
                Directory.CreateDirectory(fullDir);
            }

            Directory.CreateDirectory(previewDir);
            Directory.CreateDirectory(thumbDir);
        }
        catch { }

        // Copy original to full folder unless skipped. Prints already are original-only.
        var fullOriginal = originalPath;
        if (!isPrintDirectory)
        {
            var originalExtension = Path.GetExtension(originalPath);
            // An original without an extension is copied with .jpg.
            if (string.IsNullOrWhiteSpace(originalExtension)) originalExtension = ".jpg";
            fullOriginal = Path.Combine(fullDir, fileBaseName + originalExtension);
            // The copy is skipped when source and target resolve to the same file (compared
            // case-insensitively), so the original is never copied onto itself.
            if (!string.Equals(Path.GetFullPath(originalPath), Path.GetFullPath(fullOriginal), StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    File.Copy(originalPath, fullOriginal, true);
                }
                catch { }
            }
        }

        var bundle = new PhotoAssetBundle
        {
            OriginalPath = File.Exists(fullOriginal) ? fullOriginal : originalPath
        };

        try
        {
            var origInfo = new FileInfo(originalPath);
            // This is the size of the source file, not of the copy.
            bundle.OriginalSizeBytes = origInfo.Length;

            BitmapSource? sourceBitmap = null;
            // FileShare.ReadWrite allows reading while another handle still has the file open for
            // writing. OnLoad decodes the pixels before the stream closes, so the bitmap stays
            // usable afterwards.
            using (var fileStream = new FileStream(originalPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                var decoder = BitmapDecoder.Create(fileStream, BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.OnLoad);
                if (decoder.Frames.Count > 0)
                {
                    sourceBitmap = decoder.Frames[0];
                    bundle.Width = sourceBitmap.PixelWidth;
                    bundle.Height = sourceBitmap.PixelHeight;
                }
            }

            if (sourceBitmap != null)
            {
                // Generate Preview (Max 1600px)
                var previewWebpPath = Path.Combine(previewDir, fileBaseName + ".webp");
                var previewJpgPath = Path.Combine(previewDir, fileBaseName + ".jpg");
                // Paths are recorded even if writing failed, and the size prefers the WebP file,
                // then the JPEG.
                ResizeAndSave(sourceBitmap, 1600, previewWebpPath, previewJpgPath, 84);
                
                bundle.PreviewWebpPath = previewWebpPath;
                bundle.PreviewJpgPath = previewJpgPath;
                if (File.Exists(previewWebpPath)) bundle.PreviewSizeBytes = new FileInfo(previewWebpPath).Length;
                else if (File.Exists(previewJpgPath)) bundle.PreviewSizeBytes = new FileInfo(previewJpgPath).Length;

                // Generate Thumbnail (Max 300px)
                var thumbWebpPath = Path.Combine(thumbDir, fileBaseName + ".webp");
                var thumbJpgPath = Path.Combine(thumbDir, fileBaseName + ".jpg");
                ResizeAndSave(sourceBitmap, 300, thumbWebpPath, thumbJpgPath, 76);
                
                bundle.ThumbnailWebpPath = thumbWebpPath;
                bundle.ThumbnailJpgPath = thumbJpgPath;
                if (File.Exists(thumbWebpPath)) bundle.ThumbnailSizeBytes = new FileInfo(thumbWebpPath).Length;
                else if (File.Exists(thumbJpgPath)) bundle.ThumbnailSizeBytes = new FileInfo(thumbJpgPath).Length;
            }
        }
        catch (Exception) { }

        return bundle;
    }

    /// <summary>
    /// Passed to BitmapEncoder.Create for the WebP attempt; any failure there leads to the JPEG
    /// fallback.
    /// </summary>
    private static readonly Guid WebpEncoderGuid = new Guid("c8227f2f-488f-4318-9710-53457a4192b0");

    private static void ResizeAndSave(BitmapSource source, int maxDimension, string webpPath, string jpgPath, int quality)
    {
        int width = source.PixelWidth;
        int height = source.PixelHeight;

        if (width <= 0 || height <= 0) return;

        // Scale is capped at 1, so images are never enlarged. At 1600, a 4000 x 3000 image becomes
        // 1600 x 1200, and at 300 it becomes 300 x 225. A 1200 x 800 image stays 1200 x 800 for
        // the preview.
        double scale = Math.Min(1.0, (double)maxDimension / Math.Max(width, height));
        int newWidth = Math.Max(1, (int)Math.Round(width * scale));
        int newHeight = Math.Max(1, (int)Math.Round(height * scale));

        var drawingVisual = new DrawingVisual();
        RenderOptions.SetBitmapScalingMode(drawingVisual, BitmapScalingMode.HighQuality);
        RenderOptions.SetEdgeMode(drawingVisual, EdgeMode.Aliased);
        using (var dc = drawingVisual.RenderOpen())
        {
            dc.DrawImage(source, new Rect(0, 0, newWidth, newHeight));
        }

        // At 96 DPI one device-independent unit is one pixel, so the rect drawn above sets the
        // output size exactly.
        var rtb = new RenderTargetBitmap(newWidth, newHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        rtb.Render(drawingVisual);
        rtb.Freeze();

        // Always save JPG
        try
        {
            // The JPEG is written first because the WebP fallback copies it; quality is clamped to
            // 10–100.
            var enc = new JpegBitmapEncoder { QualityLevel = Math.Clamp(quality, 10, 100) };
            enc.Frames.Add(BitmapFrame.Create(rtb));
            using (var fs = File.Create(jpgPath))
            {
                enc.Save(fs);
            }
        }
        catch { }

        // Attempt to save WebP
        try
        {
            // Try to utilize dynamic BitmapEncoder resolution for WebP
            var webpEncoder = BitmapEncoder.Create(WebpEncoderGuid);
            webpEncoder.Frames.Add(BitmapFrame.Create(rtb));
            using (var fs = File.Create(webpPath))
            {
                webpEncoder.Save(fs);
            }
        }
        catch
        {
            // If WebP is not natively supported on the host OS, copy JPG to WebP path as fallback
            try
            {
                // Any partial or older file at the WebP path is removed first; the copy is made only
                // when a JPEG exists, so the .webp file then holds JPEG data.
                File.Delete(webpPath);
                if (File.Exists(jpgPath))
                {
                    File.Copy(jpgPath, webpPath, true);
                }
            }
            catch { }
        }
    }
}
