/*
 * Builds a print image from a template and captured photos in separate render passes: photos are
 * centre-cropped into their slots over white, a colour effect is applied either to that photo
 * layer alone or to the whole print, the overlay and QR codes are drawn on top, and unlicensed
 * runs get a tiled watermark. The result is re-stamped at 300 or 600 DPI and written through a
 * temporary file, so the final path is replaced in one move where possible. LoadBitmap and
 * ApplyExifOrientation feed every decoded image, and CropToSlot is shared by the full-size and
 * preview paths. CreatePreviewLayers repeats the layout at a scaled width without retouching,
 * effects or watermark, and returns the photo layer, the overlay-and-QR layer and their stack.
 * ComposeByRatio runs Compose under a time-stamped name in a render folder and also keeps the photo
 * layer, returning both paths as a ComposedPrint.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using LandaLor.Models;

namespace LandaLor.Services;

/// <summary>
/// Holds no state; every call works only on its arguments and locals.
/// </summary>
public sealed class TemplateComposer
{
    /// <summary>
    /// Returns the full path of the saved print. The call is synchronous end to end: retouching is
    /// waited on with GetAwaiter().GetResult(), and the file is fully written before the method
    /// returns.
    /// </summary>
    public string Compose(TemplateDefinition template, IReadOnlyList<string> photoPaths, string outputDirectory, string? outputFileName = null, bool applyBeauty = false, int smoothLevel = 30, int brightenLevel = 20, int blemishLevel = 50, bool smoothEnabled = true, bool brightenEnabled = true, bool blemishEnabled = true, PrinterProfile? printerProfile = null, string? qrPayload = null, PhotoEffectDefinition? photoEffect = null, int photoEffectIntensity = 50, bool applyFilterToFrame = false, string? photosOnlyOutputPath = null, int contourLevel = 30, bool contourEnabled = false, int smileEyesLevel = 40, bool smileEyesEnabled = false, string? beautyOutputDir = null)
    {
        // Blank or whitespace paths are dropped and a null list is treated as empty, so the check
        // below throws InvalidOperationException whenever no usable path remains.
        var validPhotos = new List<string>(photoPaths?.Where(p => !string.IsNullOrWhiteSpace(p)) ?? Enumerable.Empty<string>());
        if (validPhotos.Count == 0)
        {
            throw new InvalidOperationException("Chưa có ảnh nào để ghép khung.");
        }

        // Short lists are padded by repeating the last photo, e.g. photos [a, b] for a template
        // needing 4 become [a, b, b, b].
        while (validPhotos.Count < template.RequiredPhotos)
        {
            validPhotos.Add(validPhotos[^1]);
        }

        Directory.CreateDirectory(outputDirectory);
        // The default name has one-second resolution, so two unnamed composes in the same second
        // into the same directory resolve to the same path, and the later one replaces the
        // earlier.
        var resolvedFileName = string.IsNullOrWhiteSpace(outputFileName)
            ? $"print_{DateTime.Now:yyyyMMdd_HHmmss}.jpg"
            : outputFileName;
        var outputPath = Path.Combine(outputDirectory, resolvedFileName);
        var overlaySourceInternal = AppPaths.ResolveAssetPath(template.OverlayPath);
        // The overlay is decoded at full size before any photo work, so a missing overlay file
        // throws FileNotFoundException before retouching starts.
        var overlaySource = LoadBitmap(overlaySourceInternal, 0);

        // Passed as LoadBitmap's maximum width; zero means photos are decoded at their full
        // resolution.
        var sampleStride = 0;
        // Keyed by the original path, case-insensitively, so a photo that fills several slots is
        // retouched and decoded once.
        var loadedPhotoCache = new Dictionary<string, BitmapSource>(StringComparer.OrdinalIgnoreCase);

        //// --- PASS 1: RENDER PHOTOS ONLY (NO OVERLAY / NO EFFECTS / NO QR) ---
        var pass1Visual = new DrawingVisual();
        // HighQuality scaling is used when photos are resized into slots; Aliased edge mode keeps
        // slot edges on hard pixel boundaries rather than blended.
        RenderOptions.SetBitmapScalingMode(pass1Visual, BitmapScalingMode.HighQuality);
        RenderOptions.SetEdgeMode(pass1Visual, EdgeMode.Aliased);
        using (var dc1 = pass1Visual.RenderOpen())
        {
            // The white base means any area not covered by a slot, and any transparency in the
            // photos, ends up white in the photo layer.
            dc1.DrawRectangle(Brushes.White, null, new Rect(0, 0, template.Width, template.Height));

            foreach (var slot in template.PhotoSlots.OrderBy(s => s.PhotoNumber))
            {
                // PhotoNumber is 1-based and clamped into the list: PhotoNumber 0 uses the first
                // photo, and PhotoNumber 5 with three photos uses the third.
                var slotIndex = Math.Min(Math.Max(0, slot.PhotoNumber - 1), validPhotos.Count - 1);
                var photoPath = validPhotos[slotIndex];
                if (!loadedPhotoCache.TryGetValue(photoPath, out var sourceBitmap))
                {
                    string processedPath;
                    // Paths containing "_retouched_" are treated as already retouched and are not
                    // passed through the beauty filter again.
                    if (applyBeauty && !photoPath.Contains("_retouched_", StringComparison.OrdinalIgnoreCase))
                    {
                        // Blocks the calling thread until BeautyFilterService returns the
                        // retouched file path, which is then decoded instead of the original.
                        processedPath = BeautyFilterService.ProcessPhotoAsync(photoPath, smoothLevel, brightenLevel, blemishLevel, smoothEnabled, brightenEnabled, blemishEnabled, beautyOutputDir).GetAwaiter().GetResult();
                    }
                    else
                    {
                        processedPath = photoPath;
                    }
                    // The target printer's colour calibration goes onto each photo, as the print
                    // colour tab's preview shows it.
                    sourceBitmap = ApplyPhotoColorCalibration(LoadBitmap(processedPath, sampleStride), printerProfile);
                    loadedPhotoCache[photoPath] = sourceBitmap;
                }

                // CropToSlot trims the photo to the slot's aspect ratio, so DrawImage then scales
                // it without stretching.
                var croppedSource = CropToSlot(sourceBitmap, slot);
                var slotRect = new Rect(slot.Left, slot.Top, slot.Width, slot.Height);

                // Rotation is about the slot's centre; values within 0.01 degrees of zero skip the
                // transform.
                if (Math.Abs(slot.Rotation) > 0.01)
                {
                    dc1.PushTransform(new RotateTransform(slot.Rotation, slot.Left + slot.Width / 2.0, slot.Top + slot.Height / 2.0));
                    dc1.DrawImage(croppedSource, slotRect);
                    dc1.Pop();
                }
                else
                {
                    dc1.DrawImage(croppedSource, slotRect);
                }
            }
        }

        // At 96 DPI one WPF unit maps to one pixel, so the template's Width, Height and slot
        // coordinates are used directly as pixel positions.
        var pass1Bitmap = new RenderTargetBitmap(template.Width, template.Height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        pass1Bitmap.Render(pass1Visual);
        pass1Bitmap.Freeze();
        // The rendered bitmap no longer needs the decoded photos, so the cache drops its
        // references to the full-resolution images.
        loadedPhotoCache.Clear();

        //// --- PASS 2: APPLY FILTERS TO PHOTOS ONLY ---
        BitmapSource currentPhotos = pass1Bitmap;
        // An effect counts only when one is given, its Id is not "normal" and the intensity is
        // above zero.
        bool anyEffectActive = photoEffect != null && photoEffect.Id != "normal" && photoEffectIntensity > 0;
        // When the effect is limited to photos it is applied here, before the overlay is drawn, so
        // the frame keeps its original colours.
        if (anyEffectActive && !applyFilterToFrame)
        {
            currentPhotos = PhotoEffectCatalog.ApplyFilter(pass1Bitmap, photoEffect!, photoEffectIntensity);
        }

        // The photo layer as it goes under the frame is saved on its own when a path is given.
        if (!string.IsNullOrWhiteSpace(photosOnlyOutputPath))
        {
            SaveBitmapToFile(currentPhotos, photosOnlyOutputPath);
        }

        //// --- PASS 3: COMPOSITE OVERLAY & QR CODE (AFTER FILTER IS APPLIED TO PHOTOS) ---
        bool willRenderQrSeparately = anyEffectActive && applyFilterToFrame && template.QrSlots.Count > 0 && !string.IsNullOrWhiteSpace(qrPayload);
        // When the whole print is filtered and there is a QR to draw, QR codes are left out of
        // this pass and drawn after the filter, so the filter never alters them.
        var pass3Visual = new DrawingVisual();
        RenderOptions.SetBitmapScalingMode(pass3Visual, BitmapScalingMode.HighQuality);
        RenderOptions.SetEdgeMode(pass3Visual, EdgeMode.Aliased);
        using (var dc3 = pass3Visual.RenderOpen())
        {
            dc3.DrawImage(currentPhotos, new Rect(0, 0, template.Width, template.Height));
            // The overlay is stretched to the full template size and drawn over the photos, so its
            // transparent areas show the photo slots underneath.
            dc3.DrawImage(overlaySource, new Rect(0, 0, template.Width, template.Height));

            if (!willRenderQrSeparately && template.QrSlots.Count > 0 && !string.IsNullOrWhiteSpace(qrPayload))
            {
                foreach (var slot in template.QrSlots)
                {
                    // Unlike photo slots, the rotation is pushed even at zero degrees, where it
                    // has no effect.
                    dc3.PushTransform(new RotateTransform(slot.Rotation, slot.Left + slot.Width / 2.0, slot.Top + slot.Height / 2.0));
                    QrCodeService.DrawPrintQr(dc3, qrPayload, slot.Left, slot.Top, slot.Width, slot.Height);
                    dc3.Pop();
                }
            }
        }

        var composedBitmap = new RenderTargetBitmap(template.Width, template.Height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        composedBitmap.Render(pass3Visual);
        composedBitmap.Freeze();

        BitmapSource outputBitmap = composedBitmap;
        // Frame filtering works on the composed image, covering photos, overlay and, unless they
        // are drawn separately, QR codes.
        if (anyEffectActive && applyFilterToFrame)
        {
            var fullyFilteredBitmap = PhotoEffectCatalog.ApplyFilter(composedBitmap, photoEffect!, photoEffectIntensity);
            if (willRenderQrSeparately)
            {
                // This pass redraws the filtered print at full size and adds the QR codes on top,
                // unfiltered.
                var pass4Visual = new DrawingVisual();
                RenderOptions.SetBitmapScalingMode(pass4Visual, BitmapScalingMode.HighQuality);
                RenderOptions.SetEdgeMode(pass4Visual, EdgeMode.Aliased);
                using (var dc4 = pass4Visual.RenderOpen())
                {
                    dc4.DrawImage(fullyFilteredBitmap, new Rect(0, 0, template.Width, template.Height));
                    foreach (var slot in template.QrSlots)
                    {
                        dc4.PushTransform(new RotateTransform(slot.Rotation, slot.Left + slot.Width / 2.0, slot.Top + slot.Height / 2.0));
                        QrCodeService.DrawPrintQr(dc4, qrPayload!, slot.Left, slot.Top, slot.Width, slot.Height);
                        dc4.Pop();
                    }
                }
                var transformedBitmap = new RenderTargetBitmap(template.Width, template.Height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                transformedBitmap.Render(pass4Visual);
                transformedBitmap.Freeze();
                outputBitmap = transformedBitmap;
            }
            else
            {
                outputBitmap = fullyFilteredBitmap;
            }
        }

        // The watermark is added after every effect, so it is never colour-filtered. It applies
        // when CanOperate is false or the integrity guard reports tampering.
        if (!LicenseService.Current.CanOperate || LandaLor.Services.AppIntegrityGuard.IsTampered)
        {
            outputBitmap = ApplyUnlicensedWatermark(outputBitmap, template.Width, template.Height);
        }

        // ===================== TÁI CẤU TRÚC BITMAP ĐỘ PHÂN GIẢI TIÊU CHUẨN =====================
        int stride = template.Width * 4;
        // Pbgra32 uses four bytes per pixel, so a 1200 by 1800 template gives a 4800-byte stride
        // and an 8,640,000-byte buffer.
        int bufferSize = stride * template.Height;
        // The pooled array can be longer than requested; only the first bufferSize bytes are
        // filled and read.
        byte[] pixelBuffer = System.Buffers.ArrayPool<byte>.Shared.Rent(bufferSize);
        // Any Dpi other than exactly 600 is stamped as 300, e.g. 450 becomes 300. Only the DPI
        // metadata changes; the pixel dimensions stay the template's.
        int dpi = template.Dpi == 600 ? 600 : 300;
        BitmapSource finalOutputBitmap;
        try
        {
            outputBitmap.CopyPixels(pixelBuffer, stride, 0);
            finalOutputBitmap = BitmapSource.Create(
                template.Width, 
                template.Height, 
                dpi, 
                dpi, 
                System.Windows.Media.PixelFormats.Pbgra32, 
                null, 
                pixelBuffer, 
                stride);
            finalOutputBitmap.Freeze();
        }
        finally
        {
            // The pooled buffer is returned in finally, whether or not the copy or Create throws.
            System.Buffers.ArrayPool<byte>.Shared.Return(pixelBuffer);
        }

        // Only .jpg and .jpeg names produce JPEG at quality 100; any other extension is written as
        // PNG.
        BitmapEncoder encoder = outputPath.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) || outputPath.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase)
            ? new JpegBitmapEncoder { QualityLevel = 100 }
            : new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(finalOutputBitmap));
        // The temporary file sits next to the target with a unique suffix, so the encoder writes
        // elsewhere and outputPath is only touched once the encoded bytes are complete.
        var tempPath = outputPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var outputStream = new FileStream(tempPath, System.IO.FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
                encoder.Save(outputStream);

            bool saved = false;
            Exception? lastFileEx = null;
            // Up to ten attempts are made. Each tries a rename with overwrite, and an IOException
            // there falls back to copying the temp file's bytes into outputPath.
            for (int saveAttempt = 0; saveAttempt < 10; saveAttempt++)
            {
                try
                {
                    File.Move(tempPath, outputPath, overwrite: true);
                    saved = true;
                    break;
                }
                catch (IOException ioEx)
                {
                    lastFileEx = ioEx;
                    try
                    {
                        // Writes the bytes into outputPath in place, truncating any existing file,
                        // instead of replacing it by rename. On success the temp file is deleted
                        // best-effort.
                        using (var srcStream = File.OpenRead(tempPath))
                        using (var dstStream = new FileStream(outputPath, System.IO.FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
                        {
                            srcStream.CopyTo(dstStream);
                        }
                        try { File.Delete(tempPath); } catch { }
                        saved = true;
                        break;
                    }
                    catch (Exception copyEx)
                    {
                        lastFileEx = copyEx;
                        // Only a failed copy waits 50 ms before the next attempt; the loop ends at
                        // once on a successful rename or copy.
                        Thread.Sleep(50);
                    }
                }
                catch (Exception ex)
                {
                    // Any non-IO exception from the rename stops retrying immediately and goes on
                    // to the final copy below.
                    lastFileEx = ex;
                    break;
                }
            }

            // One last File.Copy with overwrite is tried if every attempt failed and the temp file
            // is still there.
            if (!saved && File.Exists(tempPath))
            {
                try
                {
                    File.Copy(tempPath, outputPath, overwrite: true);
                    saved = true;
                }
                catch (Exception finalCopyEx)
                {
                    lastFileEx = finalCopyEx;
                }
            }

            if (!saved)
            {
                // Carries the last exception seen as the inner exception.
                throw new IOException($"Không thể lưu ảnh ghép tới '{outputPath}': {lastFileEx?.Message}", lastFileEx);
            }
        }
        finally
        {
            try
            {
                // Removes the temp file in every outcome. A failed delete is ignored, so it cannot
                // replace the returned path or the exception already in flight.
                if (File.Exists(tempPath))
                    File.Delete(tempPath);
            }
            catch { }
        }
        return outputPath;
    }

    /// <summary>
    /// Composes the print without retouching into the render folder inside outputDirectory, named
    /// print_yyyyMMdd_HHmmss.jpg, and saves its photo layer under the same name in render/photos.
    /// The caller copies both where they belong. localizedMap and region are taken as the caller
    /// hands them over; the render itself uses neither.
    /// </summary>
    public static ComposedPrint ComposeByRatio(TemplateDefinition template, List<string> photos, string outputDirectory, string? qrUrl, object? localizedMap, RegionInfo region, PhotoEffectDefinition? photoEffect = null, int photoEffectIntensity = 50, bool applyFilterToFrame = false)
    {
        var renderDirectory = Path.Combine(outputDirectory, "render");
        var fileName = $"print_{DateTime.Now:yyyyMMdd_HHmmss}.jpg";
        var photosOnlyPath = Path.Combine(renderDirectory, "photos", fileName);
        var filePath = new TemplateComposer().Compose(template, photos, renderDirectory, fileName, qrPayload: qrUrl,
            photoEffect: photoEffect, photoEffectIntensity: photoEffectIntensity, applyFilterToFrame: applyFilterToFrame,
            photosOnlyOutputPath: photosOnlyPath);
        return new ComposedPrint(filePath, photosOnlyPath);
    }

    /// <summary>
    /// Throws FileNotFoundException for a missing path. A positive maxPixelWidth decodes at that
    /// width, with the height scaled to keep the aspect ratio; zero or less decodes at full size.
    /// The result is frozen and already turned upright per EXIF.
    /// </summary>
    private static BitmapSource LoadBitmap(string path, int maxPixelWidth = 0)
    {
        if (!File.Exists(path))
        {
            throw new FileNotFoundException("Không tìm thấy file ảnh.", path);
        }

        using var fileStream = new FileStream(path, System.IO.FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        
        // Read EXIF Orientation
        ushort orientation = 1;
        // Orientation is read with a separate decoder on the same stream. Any failure is swallowed
        // and orientation stays 1, which means no transform.
        try
        {
            var decoder = BitmapDecoder.Create(fileStream, BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.None);
            if (decoder.Frames.Count > 0)
            {
                if (decoder.Frames[0].Metadata is BitmapMetadata metadata && metadata.ContainsQuery("System.Photo.Orientation"))
                {
                    object val = metadata.GetQuery("System.Photo.Orientation");
                    if (val != null)
                    {
                        orientation = Convert.ToUInt16(val);
                    }
                }
            }
        }
        catch { }
        
        // The metadata read moved the stream, so it is rewound before the full decode.
        fileStream.Position = 0;

        var bitmapImage = new BitmapImage();
        bitmapImage.BeginInit();
        // OnLoad decodes everything during EndInit, which lets the using stream close when the
        // method returns.
        bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
        bitmapImage.CreateOptions = BitmapCreateOptions.IgnoreColorProfile | BitmapCreateOptions.PreservePixelFormat;
        // The width limit applies to the stored image before orientation is corrected, so for a
        // sideways-stored photo (orientation 6 or 8) it limits what becomes the height.
        if (maxPixelWidth > 0)
        {
            bitmapImage.DecodePixelWidth = maxPixelWidth;
        }
        bitmapImage.StreamSource = fileStream;
        bitmapImage.EndInit();
        bitmapImage.Freeze();

        return ApplyExifOrientation(bitmapImage, orientation);
    }

    /// <summary>
    /// Maps the EXIF orientation values 2 to 8 to flips and rotations; 1 and any other value return
    /// the source unchanged. For example, 6 rotates 90 degrees clockwise and 3 rotates 180.
    /// </summary>
    private static BitmapSource ApplyExifOrientation(BitmapSource source, ushort orientation)
    {
        Transform? transform;
        switch (orientation)
        {
            case 2:
                transform = new ScaleTransform(-1, 1);
                break;
            case 3:
                transform = new RotateTransform(180);
                break;
            case 4:
                transform = new ScaleTransform(1, -1);
                break;
            case 5:
                var transposeGroup = new TransformGroup();
                transposeGroup.Children.Add(new RotateTransform(90));
                transposeGroup.Children.Add(new ScaleTransform(-1, 1));
                transform = transposeGroup;
                break;
            case 6:
                transform = new RotateTransform(90);
                break;
            case 7:
                var transverseGroup = new TransformGroup();
                transverseGroup.Children.Add(new RotateTransform(270));
                transverseGroup.Children.Add(new ScaleTransform(-1, 1));
                transform = transverseGroup;
                break;
            case 8:
                transform = new RotateTransform(270);
                break;
            default:
                transform = null;
                break;
        }

        if (transform == null)
        {
            return source;
        }

        // TransformedBitmap applies the transform to the pixels, swapping width and height for the
        // 90 and 270 degree cases.
        var oriented = new TransformedBitmap(source, transform);
        oriented.Freeze();
        return oriented;
    }
    
    /// <summary>
    /// Returns the largest centred region of the source that matches the slot's aspect ratio. For a
    /// 4000 by 1000 source and an 800 by 400 slot (ratio 2), the width is cut to 2000 with cropX
    /// 1000. For a 4000 by 3000 source in the same slot, the height is cut to 2000 with cropY 500.
    /// </summary>
    public static BitmapSource CropToSlot(BitmapSource source, PhotoSlot slot)
    {
        var sourceRatio = (double)source.PixelWidth / source.PixelHeight;
        var slotRatio = slot.Width / slot.Height;

        var cropX = 0;
        var cropY = 0;
        var cropWidth = source.PixelWidth;
        var cropHeight = source.PixelHeight;

        if (sourceRatio > slotRatio)
        {
            // Math.Max(1, ...) keeps the crop at least one pixel wide even for a very narrow slot
            // ratio.
            cropWidth = Math.Max(1, (int)Math.Round(source.PixelHeight * slotRatio));
            cropX = Math.Max(0, (source.PixelWidth - cropWidth) / 2);
        }
        else
        {
            cropHeight = Math.Max(1, (int)Math.Round(source.PixelWidth / slotRatio));
            cropY = Math.Max(0, (source.PixelHeight - cropHeight) / 2);
        }

        var cropped = new CroppedBitmap(source, new Int32Rect(cropX, cropY, cropWidth, cropHeight));
        cropped.Freeze();
        return cropped;
    }

    /// <summary>
    /// Returns the photo unchanged, including null, in three cases: either argument is null, every
    /// profile value is within 0.01 of neutral (gamma 1.0, the others 0), or any step throws.
    /// Otherwise it round-trips the image through BMP into a System.Drawing.Bitmap for
    /// PrinterService.ApplyColorAdjustments, then back into a frozen WPF bitmap.
    /// </summary>
    public static BitmapSource ApplyPhotoColorCalibration(BitmapSource? photo, PrinterProfile? profile)
    {
        if (photo == null || profile == null) return photo!;

        bool hasCorrection = Math.Abs(profile.ColorBrightness) > 0.01 ||
                             Math.Abs(profile.ColorContrast) > 0.01 ||
                             Math.Abs(profile.ColorSaturation) > 0.01 ||
                             Math.Abs(profile.ColorGamma - 1.0) > 0.01 ||
                             Math.Abs(profile.ColorTemperature) > 0.01 ||
                             Math.Abs(profile.ColorTint) > 0.01;

        if (!hasCorrection) return photo;

        try
        {
            using var memStream = new MemoryStream();
            var encoder = new System.Windows.Media.Imaging.BmpBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(photo));
            encoder.Save(memStream);
            memStream.Position = 0;

            // Using declarations dispose in reverse order, so memStream stays open for the whole
            // life of this GDI+ bitmap, which GDI+ requires.
            using var bitmap = new System.Drawing.Bitmap(memStream);
            using var calibratedBmp = PrinterService.ApplyColorAdjustments(bitmap, profile);

            using var calibratedStream = new MemoryStream();
            calibratedBmp.Save(calibratedStream, System.Drawing.Imaging.ImageFormat.Bmp);
            calibratedStream.Position = 0;

            var bi = new System.Windows.Media.Imaging.BitmapImage();
            bi.BeginInit();
            // OnLoad decodes during EndInit, so the returned image stays valid after
            // calibratedStream is disposed.
            bi.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            bi.StreamSource = calibratedStream;
            bi.EndInit();
            bi.Freeze();

            return bi;
        }
        catch { return photo; }
    }

    /// <summary>
    /// Creates the target directory, then writes PNG for a .png name and JPEG at the given quality
    /// for any other name, replacing an existing file.
    /// </summary>
    public static void SaveBitmapToFile(BitmapSource source, string outputPath, int quality = 100)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(outputPath)!);

        var encoder = outputPath.EndsWith(".png", StringComparison.OrdinalIgnoreCase)
            ? (BitmapEncoder)new PngBitmapEncoder()
            : new JpegBitmapEncoder { QualityLevel = quality };

        encoder.Frames.Add(BitmapFrame.Create(source));

        using var stream = new FileStream(outputPath, System.IO.FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
        encoder.Save(stream);
    }

    /// <summary>
    /// Renders at previewWidth, with the height taken from the template's aspect ratio; e.g. a 1200
    /// by 1800 template at width 1000 gives scale 0.833 and height 1500. Returns the white photo
    /// layer, a transparent layer holding only overlay and QR codes, and the two stacked. No
    /// retouching, effect or watermark is applied.
    /// </summary>
    public static (BitmapSource stripOnly, BitmapSource withQr, BitmapSource composed) CreatePreviewLayers(
        TemplateDefinition template, IReadOnlyList<string> photoPaths, string qrUrl, int previewWidth = 1000)
    {
        var validPhotos = new List<string>(photoPaths?.Where(p => !string.IsNullOrWhiteSpace(p)) ?? Enumerable.Empty<string>());
        if (validPhotos.Count == 0)
        {
            throw new InvalidOperationException("Chưa có ảnh nào để tạo bản xem trước.");
        }

        while (validPhotos.Count < template.RequiredPhotos)
        {
            validPhotos.Add(validPhotos[^1]);
        }

        var scale = (double)previewWidth / Math.Max(1, template.Width);
        var previewHeight = Math.Max(1, (int)Math.Round(template.Height * scale));

        var pass1Visual = new DrawingVisual();
        RenderOptions.SetBitmapScalingMode(pass1Visual, BitmapScalingMode.HighQuality);
        RenderOptions.SetEdgeMode(pass1Visual, EdgeMode.Aliased);
        using (var dc1 = pass1Visual.RenderOpen())
        {
            dc1.DrawRectangle(Brushes.White, null, new Rect(0, 0, previewWidth, previewHeight));

            foreach (var slot in template.PhotoSlots.OrderBy(s => s.PhotoNumber))
            {
                var slotIndex = Math.Min(Math.Max(0, slot.PhotoNumber - 1), validPhotos.Count - 1);
                var photoPath = validPhotos[slotIndex];
                // Unlike Compose, a missing photo file is skipped and its slot stays white rather
                // than throwing.
                if (!File.Exists(photoPath)) continue;

                // Decodes at 1.5 times the slot's preview width, at least 100 pixels; e.g. a
                // 600-pixel slot at scale 0.833 decodes at 750 pixels wide.
                var sourceBitmap = LoadBitmap(photoPath, Math.Max(100, (int)Math.Round(slot.Width * scale * 1.5)));
                var croppedSource = CropToSlot(sourceBitmap, slot);
                // Every slot coordinate and the rotation centre are multiplied by scale, so the
                // layout matches the full-size print.
                var slotRect = new Rect(slot.Left * scale, slot.Top * scale, slot.Width * scale, slot.Height * scale);

                if (Math.Abs(slot.Rotation) > 0.01)
                {
                    dc1.PushTransform(new RotateTransform(slot.Rotation, (slot.Left + slot.Width / 2.0) * scale, (slot.Top + slot.Height / 2.0) * scale));
                    dc1.DrawImage(croppedSource, slotRect);
                    dc1.Pop();
                }
                else
                {
                    dc1.DrawImage(croppedSource, slotRect);
                }
            }
        }

        var pass1Bitmap = new RenderTargetBitmap(previewWidth, previewHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        pass1Bitmap.Render(pass1Visual);
        pass1Bitmap.Freeze();

        // Pass 2: Composite overlay & QR
        var pass2Visual = new DrawingVisual();
        RenderOptions.SetBitmapScalingMode(pass2Visual, BitmapScalingMode.HighQuality);
        RenderOptions.SetEdgeMode(pass2Visual, EdgeMode.Aliased);
        using (var dc2 = pass2Visual.RenderOpen())
        {
            var overlaySource = AppPaths.ResolveAssetPath(template.OverlayPath);
            // A missing overlay is skipped, leaving this layer with QR codes only.
            if (File.Exists(overlaySource))
            {
                var overlayBitmap = LoadBitmap(overlaySource, previewWidth);
                dc2.DrawImage(overlayBitmap, new Rect(0, 0, previewWidth, previewHeight));
            }

            if (template.QrSlots.Count > 0 && !string.IsNullOrWhiteSpace(qrUrl))
            {
                foreach (var slot in template.QrSlots)
                {
                    dc2.PushTransform(new RotateTransform(slot.Rotation, (slot.Left + slot.Width / 2.0) * scale, (slot.Top + slot.Height / 2.0) * scale));
                    QrCodeService.DrawPrintQr(dc2, qrUrl, slot.Left * scale, slot.Top * scale, slot.Width * scale, slot.Height * scale);
                    dc2.Pop();
                }
            }
        }

        var pass2Bitmap = new RenderTargetBitmap(previewWidth, previewHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        pass2Bitmap.Render(pass2Visual);
        pass2Bitmap.Freeze();

        // Pass 3: Create composed preview
        var pass3Visual = new DrawingVisual();
        RenderOptions.SetBitmapScalingMode(pass3Visual, BitmapScalingMode.HighQuality);
        using (var dc3 = pass3Visual.RenderOpen())
        {
            // The overlay-and-QR layer is drawn over the photo layer, matching the stacking order
            // of the full print.
            dc3.DrawImage(pass1Bitmap, new Rect(0, 0, previewWidth, previewHeight));
            dc3.DrawImage(pass2Bitmap, new Rect(0, 0, previewWidth, previewHeight));
        }

        var pass3Bitmap = new RenderTargetBitmap(previewWidth, previewHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        pass3Bitmap.Render(pass3Visual);
        pass3Bitmap.Freeze();

        return (pass1Bitmap, pass2Bitmap, pass3Bitmap);
    }

    /// <summary>
    /// Draws the source, then tiles a semi-transparent line of text across a plane rotated -28
    /// degrees about the centre. On any exception the source is returned without a watermark.
    /// </summary>
    private static BitmapSource ApplyUnlicensedWatermark(BitmapSource source, int width, int height)
    {
        try
        {
            var v = new DrawingVisual();
            RenderOptions.SetBitmapScalingMode(v, BitmapScalingMode.HighQuality);
            using (var dc = v.RenderOpen())
            {
                dc.DrawImage(source, new Rect(0, 0, width, height));

                // Font size is 4.5% of the shorter side, clamped to 22 through 68; a 1200 by 1800
                // print gives 54.
                double fontSize = Math.Clamp(Math.Min(width, height) * 0.045, 22.0, 68.0);
                var typeface = new Typeface(new System.Windows.Media.FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);
                var textBrush = new SolidColorBrush(Color.FromArgb(140, 255, 255, 255));
                // This dark copy is drawn 2 pixels down and right, beneath the main text, giving
                // the light text a shadow edge on any background.
                var strokeBrush = new SolidColorBrush(Color.FromArgb(140, 15, 23, 42));

                string text = "SNAPBOX · BẢN QUYỀN CHƯA KÍCH HOẠT";
                var formattedText = new FormattedText(
                    text,
                    CultureInfo.InvariantCulture,
                    System.Windows.FlowDirection.LeftToRight,
                    typeface,
                    fontSize,
                    textBrush,
                    1.0);

                var formattedStroke = new FormattedText(
                    text,
                    CultureInfo.InvariantCulture,
                    System.Windows.FlowDirection.LeftToRight,
                    typeface,
                    fontSize,
                    strokeBrush,
                    1.0);

                dc.PushTransform(new RotateTransform(-28.0, width / 2.0, height / 2.0));

                // Tiles step by the text width plus 2.5 font sizes across and by 4.2 font sizes
                // down; at size 54 that is the text width plus 135 across and 226.8 down.
                double textWidth = formattedText.Width + fontSize * 2.5;
                double textHeight = fontSize * 4.2;

                // The tiling starts before and ends past the image edges, from -0.4 to 1.4 of the
                // height and -0.5 to 1.5 of the width, so the rotated rows still cover the
                // corners.
                double startY = -height * 0.4;
                while (startY < height * 1.4)
                {
                    double startX = -width * 0.5;
                    while (startX < width * 1.5)
                    {
                        dc.DrawText(formattedStroke, new Point(startX + 2.0, startY + 2.0));
                        dc.DrawText(formattedText, new Point(startX, startY));
                        startX += textWidth;
                    }
                    startY += textHeight;
                }

                dc.Pop();
            }

            // Rendered at the given width and height, so the watermarked image replaces
            // outputBitmap at the template's pixel size.
            var merged = new RenderTargetBitmap(width, height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            merged.Render(v);
            merged.Freeze();
            return merged;
        }
        catch
        {
            return source;
        }
    }
}

/// <summary>
/// A print saved by ComposeByRatio and the photos-only render of the same layout.
/// </summary>
public sealed record ComposedPrint(string FilePath, string? PhotosOnlyFilePath);
