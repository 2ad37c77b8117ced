/*
 * Decodes one camera JPEG per call, orients and scales it with WPF imaging into a reusable BGRA
 * buffer, then converts that buffer to NV12 in BT.709 video range and may sharpen the luma plane.
 * ComputeTargetSpec is called first to choose an even output size, a bitrate, a quality value and
 * whether to sharpen. Its Width, Height and ApplyUpscaleSharpen are then passed to
 * ProcessJpegToNv12 for each frame. ProbeJpegDimensions reads the upright size of a frame without
 * decoding its pixels, so it can feed ComputeTargetSpec.
 */
using System;
using System.Buffers;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace LandaLor.Services;

/// <summary>
/// Live view JPEG → NV12 (<c>bt709 tv 8 bit</c>) converter dedicated to
/// live view video streaming encoding. Conversion buffers are reused between frames.
/// </summary>
internal sealed class LiveViewFrameProcessor
{
    /// <summary>
    /// Each buffer is reallocated only when it is too small, so it keeps the size of the largest
    /// frame seen. Calls on one instance share these buffers and must not overlap.
    /// </summary>
    private byte[] _bgraBuffer = null!;
    private byte[] _nv12Buffer = null!;
    private byte[] _lumaScratch = null!;

    public readonly record struct TargetSpec(int Width, int Height, uint Bitrate, uint QualityPercent, bool ApplyUpscaleSharpen);

    public static TargetSpec ComputeTargetSpec(int srcWidth, int srcHeight, string quality)
    {
        int sw = Math.Max(2, srcWidth);
        int sh = Math.Max(2, srcHeight);
        string q = (quality ?? "1080p").Trim().ToLowerInvariant();
        if (q == "native")
        {
            int w = MakeEven(Math.Clamp(sw, 160, 3840));
            int h = MakeEven(Math.Clamp(sh, 120, 2160));
            // Gives 10 Mbps per megapixel, clamped to 8.5–20 Mbps. For example, 1280x720 is 0.92
            // MP, which gives 9.2 Mbps, while 1920x1080 gives 20.7 Mbps and is clamped to 20 Mbps.
            uint bps = (uint)Math.Clamp(Math.Round((double)w * h / 1_000_000.0 * 10_000_000.0), 8_500_000, 20_000_000);
            return new TargetSpec(w, h, bps, 92u, false);
        }

        // Any value other than "native" or "720p", including null, takes the 1080 path.
        bool is720 = q == "720p";
        int baseDim = is720 ? 720 : 1080;
        int maxDim = is720 ? 1280 : 1920;

        // A square source counts as landscape. The shorter side is pinned to baseDim, and the
        // longer side is capped at maxDim.
        bool portrait = sh > sw;
        double aspect = (double)sw / Math.Max(1, sh);

        int tw;
        int th;
        if (!portrait)
        {
            th = baseDim;
            tw = (int)Math.Round(th * aspect);
            // For very wide sources the long side is capped instead. For example, a 2560x1080
            // source at 1080p becomes 1920 wide and Round(1920/2.37) = 810 high.
            if (tw > maxDim)
            {
                tw = maxDim;
                th = (int)Math.Round(tw / aspect);
            }
        }
        else
        {
            tw = baseDim;
            th = (int)Math.Round(tw / aspect);
            if (th > maxDim)
            {
                th = maxDim;
                tw = (int)Math.Round(th * aspect);
            }
        }

        // The 160x120 minimum can change the aspect ratio slightly. Even sizes are needed because
        // NV12 stores one chroma pair per 2x2 block.
        tw = MakeEven(Math.Max(160, tw));
        th = MakeEven(Math.Max(120, th));

        // For example, a 6000x4000 source at 1080p gives 1620x1080 and a scale of 0.27, so there
        // is no sharpening. A 960x640 source gives a scale of 1.69, so it is sharpened.
        double scale = Math.Max((double)tw / sw, (double)th / sh);
        bool sharpen = scale > 1.12;

        uint tunedBitrate = (uint)(is720 ? 7_500_000 : 18_000_000);
        uint tunedQuality = (uint)(is720 ? 85 : 92);

        return new TargetSpec(tw, th, tunedBitrate, tunedQuality, sharpen);
    }

    public static (int Width, int Height) ProbeJpegDimensions(byte[] jpegBytes)
    {
        if (jpegBytes is null || jpegBytes.Length < 4) return (0, 0);
        try
        {
            using var stream = new MemoryStream(jpegBytes, 0, jpegBytes.Length, writable: false);
            // DelayCreation reads only the header. Any decode failure yields (0, 0).
            var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None);
            if (decoder.Frames.Count == 0) return (0, 0);
            BitmapFrame frame = decoder.Frames[0];
            int orientation = SessionVideoService.ReadExifOrientation(frame);
            // Orientations 5 to 8 include a 90 or 270 degree turn, so the stored width and height
            // are swapped to give the upright size.
            return orientation is >= 5 and <= 8
                ? (frame.PixelHeight, frame.PixelWidth)
                : (frame.PixelWidth, frame.PixelHeight);
        }
        catch { return (0, 0); }
    }

    /// <summary>
    /// On failure it returns false with an empty buffer and a length of 0. On success nv12Buffer is
    /// the instance's own buffer, which the next call overwrites. It may also be longer than
    /// nv12Length.
    /// </summary>
    public bool ProcessJpegToNv12(byte[] jpegBytes, int targetWidth, int targetHeight, bool mirrorHorizontal, bool applyUpscaleSharpen, out byte[] nv12Buffer, out int nv12Length)
    {
        nv12Buffer = Array.Empty<byte>();
        nv12Length = 0;
        if (jpegBytes is null || jpegBytes.Length < 4) return false;

        try
        {
            using var stream = new MemoryStream(jpegBytes, 0, jpegBytes.Length, writable: false);
            var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            if (decoder.Frames.Count == 0) return false;

            BitmapSource frame = decoder.Frames[0];

            // Apply rotation / flip from EXIF to ensure sensor frame coordinates match display presentation
            int orientation = SessionVideoService.ReadExifOrientation(decoder.Frames[0]);
            Transform? exifTransform = orientation switch
            {
                2 => new ScaleTransform(-1, 1),
                3 => new RotateTransform(180),
                4 => new ScaleTransform(1, -1),
                5 => new TransformGroup { Children = { new RotateTransform(90), new ScaleTransform(-1, 1) } },
                6 => new RotateTransform(90),
                7 => new TransformGroup { Children = { new RotateTransform(270), new ScaleTransform(-1, 1) } },
                8 => new RotateTransform(270),
                _ => null
            };

            if (exifTransform is not null)
            {
                frame = new TransformedBitmap(frame, exifTransform);
            }

            // These ratios are taken after orientation, so they map upright pixels onto the
            // target.
            double scaleX = (double)targetWidth / Math.Max(1, frame.PixelWidth);
            double scaleY = (double)targetHeight / Math.Max(1, frame.PixelHeight);

            // Apply scaling transform (upscaling/downscaling & optional mirroring) using TransformedBitmap
            if (mirrorHorizontal || frame.PixelWidth != targetWidth || frame.PixelHeight != targetHeight)
            {
                // A negative X scale mirrors the image and resizes it in the same pass.
                var scaleTransform = new ScaleTransform(mirrorHorizontal ? -scaleX : scaleX, scaleY);
                frame = new TransformedBitmap(frame, scaleTransform);
            }

            // The converter reads bytes as B, G, R, A at 4 bytes per pixel, so any other format is
            // converted first.
            if (frame.Format != PixelFormats.Bgra32)
            {
                frame = new FormatConvertedBitmap(frame, PixelFormats.Bgra32, null, 0);
            }

            // Clamp the copy to the pixels that actually exist: the transformed bitmap may not
            // match the target size exactly.
            int bw = frame.PixelWidth;
            int bh = frame.PixelHeight;
            // Rounding inside TransformedBitmap can differ from the target by a pixel. Copying
            // only the overlap crops any excess from the right and bottom.
            int copyW = Math.Min(bw, targetWidth);
            int copyH = Math.Min(bh, targetHeight);

            int bgraStride = targetWidth * 4;
            int bgraBufferLen = bgraStride * targetHeight;

            if (_bgraBuffer == null || _bgraBuffer.Length < bgraBufferLen)
            {
                _bgraBuffer = new byte[bgraBufferLen];
            }

            if (bw == targetWidth && bh == targetHeight)
            {
                frame.CopyPixels(_bgraBuffer, bgraStride, 0);
            }
            else
            {
                // The buffer is cleared so that unfilled edges are zero rather than left over from
                // the previous frame. Zero converts to Y 16, which is black.
                Array.Clear(_bgraBuffer, 0, bgraBufferLen);
                frame.CopyPixels(new Int32Rect(0, 0, copyW, copyH), _bgraBuffer, bgraStride, 0);
            }

            // This is a Y plane of width*height plus interleaved UV at half that size. For
            // example, 1920x1080 gives 3,110,400 bytes.
            int nv12LenRequired = targetWidth * targetHeight * 3 / 2;
            if (_nv12Buffer == null || _nv12Buffer.Length < nv12LenRequired)
            {
                _nv12Buffer = new byte[nv12LenRequired];
            }

            ConvertBgra32ToNv12Bt709(_bgraBuffer, _nv12Buffer, targetWidth, targetHeight);

            if (applyUpscaleSharpen)
            {
                int lumaLen = targetWidth * targetHeight;
                if (_lumaScratch == null || _lumaScratch.Length < lumaLen)
                {
                    _lumaScratch = new byte[lumaLen];
                }
                ApplyGentleLumaUnsharpMask(_nv12Buffer, _lumaScratch, targetWidth, targetHeight, 0.36f, 4);
            }

            nv12Buffer = _nv12Buffer;
            nv12Length = nv12LenRequired;
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Clears the low bit and raises anything below 2 to 2. For example, 1081 becomes 1080, and 1
    /// or negative values become 2.
    /// </summary>
    private static int MakeEven(int v) => (v & ~1) < 2 ? 2 : (v & ~1);

    /// <summary>
    /// BT.709 <b>video</b> (tv) range: Y 16..235, Cb/Cr 16..240, NV12. 2x2 chroma average; integer fixed-point (16.16).
    /// </summary>
    private static unsafe void ConvertBgra32ToNv12Bt709(byte[] bgra, byte[] nv12, int width, int height)
    {
        int strideBgra = width * 4;
        int lumaSize = width * height;
        fixed (byte* pBgra = bgra)
        fixed (byte* pNv12 = nv12)
        {
            byte* dstY = pNv12;
            byte* dstUV = pNv12 + lumaSize;

            for (int y = 0; y < height; y++)
            {
                byte* pLine = pBgra + (y * strideBgra);
                byte* yLine = dstY + (y * width);
                for (int x = 0; x < width; x++)
                {
                    int b = pLine[0];
                    int g = pLine[1];
                    int r = pLine[2];
                    pLine += 4;

                    // These are the BT.709 luma weights scaled by 219/255 in 16.16 fixed point,
                    // and adding 32768 rounds the result. For white, the weights sum to 56284, and
                    // 56284*255 shifted down gives 219, so Y is 16 + 219 = 235.
                    int yv = 16 + ((11966 * r + 40254 * g + 4064 * b + 32768) >> 16);
                    yLine[x] = (byte)(yv < 16 ? 16 : (yv > 235 ? 235 : yv));
                }
            }

            // Each pass reads two rows and two columns, which relies on the even width and height
            // that ComputeTargetSpec provides.
            for (int y = 0; y < height; y += 2)
            {
                byte* row0 = pBgra + (y * strideBgra);
                byte* row1 = row0 + strideBgra;
                // Each UV row holds width/2 Cb/Cr pairs, which is width bytes.
                byte* uvLine = dstUV + ((y >> 1) * width);
                for (int x = 0; x < width; x += 2)
                {
                    int c0 = x * 4;
                    int c1 = c0 + 4;
                    int b = (row0[c0 + 0] + row0[c1 + 0] + row1[c0 + 0] + row1[c1 + 0] + 2) >> 2;
                    int g = (row0[c0 + 1] + row0[c1 + 1] + row1[c0 + 1] + row1[c1 + 1] + 2) >> 2;
                    int r = (row0[c0 + 2] + row0[c1 + 2] + row1[c0 + 2] + row1[c1 + 2] + 2) >> 2;

                    // The weights are scaled by 224/255. For grey input (r = g = b), both sums
                    // come to zero after the shift, so Cb and Cr are 128.
                    int fu = 128 + ((-6596 * r - 22189 * g + 28784 * b + 32768) >> 16);
                    int fv = 128 + ((28784 * r - 26145 * g - 2639 * b + 32768) >> 16);
                    uvLine[x + 0] = (byte)(fu < 16 ? 16 : (fu > 240 ? 240 : fu));
                    uvLine[x + 1] = (byte)(fv < 16 ? 16 : (fv > 240 ? 240 : fv));
                }
            }
        }
    }

    /// <summary>
    /// Blurs a copy of luma with a 3x3 1-2-1 kernel whose weights total 16. A pixel is pushed away
    /// from the blur only when it differs by more than the threshold, and border pixels and chroma
    /// are left untouched. For example, with orig 120 and blur 110 the delta is 10, and strength
    /// 0.36 becomes 92/256, so the pixel becomes 120 + (10*92 &gt;&gt; 8) = 123.
    /// </summary>
    private static unsafe void ApplyGentleLumaUnsharpMask(byte[] nv12, byte[] scratch, int width, int height, float strength, int threshold)
    {
        if (width < 4 || height < 4) return;
        int lumaSize = width * height;
        // Reading from scratch keeps the blur using unmodified neighbours while dstRow is written.
        Buffer.BlockCopy(nv12, 0, scratch, 0, lumaSize);
        int strengthFixed = (int)(strength * 256f);
        fixed (byte* pScratch = scratch)
        fixed (byte* pOut = nv12)
        {
            for (int y = 1; y < height - 1; y++)
            {
                int p = y * width;
                byte* rowUp = pScratch + (p - width);
                byte* rowCur = pScratch + p;
                byte* rowDn = pScratch + (p + width);
                byte* dstRow = pOut + p;
                for (int x = 1; x < width - 1; x++)
                {
                    // Addition binds tighter than >>, so the sum plus 8 is shifted, which rounds
                    // the division by 16.
                    int blur = (rowUp[x - 1] + (rowUp[x] << 1) + rowUp[x + 1]
                             + (rowCur[x - 1] << 1) + (rowCur[x] << 2) + (rowCur[x + 1] << 1)
                             + rowDn[x - 1] + (rowDn[x] << 1) + rowDn[x + 1]) + 8 >> 4;
                    int orig = rowCur[x];
                    int delta = orig - blur;
                    if (delta > threshold || delta < -threshold)
                    {
                        int adj = orig + ((delta * strengthFixed) >> 8);
                        // The result is clamped to the 16–235 video luma range.
                        dstRow[x] = (byte)(adj < 16 ? 16 : (adj > 235 ? 235 : adj));
                    }
                }
            }
        }
    }
}
