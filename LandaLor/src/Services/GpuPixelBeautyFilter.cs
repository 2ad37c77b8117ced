/*
 * Turns a BitmapSource or raw BGRA32 buffer into a retouched copy. The work runs in a fixed order.
 * First a per-pixel skin weight (0–255) and an 8-bit luminance plane are built from a semantic
 * mask plus chroma statistics of the photo itself. Next, dark or red spots on that skin are healed
 * in place. Finally, one pass applies guided-filter smoothing, chroma smoothing and brightening.
 * Apply rebuilds everything on each call, while the preview and mask-overlay methods share a
 * per-bitmap cache of the converted pixels, verified skin weight and luminance. All large scratch
 * planes come from the shared array pools and go back in finally blocks.
 */
using System;
using System.Buffers;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace LandaLor.Services
{
    /// <summary>
    /// Real-time cosmetic beauty filter, GPUPixel style:
    ///
    ///   * skin is verified by a per-photo YCbCr chroma gate on top of a
    ///     semantic skin mask; shiny objects, neutral highlights and
    ///     low-support islands are faded out;
    ///   * blemishes / pimples = dark or red residues against multi-scale
    ///     masked local means, healed with a texture-preserving blend;
    ///   * edge-preserving guided-filter skin smoothing;
    ///   * highlight-safe luminance "WHITEN", skin geometry only.
    ///
    /// Pure CPU, no extra dependencies.
    /// </summary>
    public static class GpuPixelBeautyFilter
    {
        /// <summary>
        /// Shared by every Parallel.For in the class and one less than the core count, with a
        /// minimum of 1. The box-mean helpers also read MaxDegreeOfParallelism to decide how many
        /// row bands their column pass splits into.
        /// </summary>
        private static readonly ParallelOptions Workers = new()
        {
            MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount - 1)
        };

        /// <summary>
        /// Keyed by the BitmapSource instance, not by its pixels, so a second bitmap with identical
        /// content builds its own entry. An entry stays alive only as long as its key bitmap is
        /// reachable. It holds the converted pixels, verified skin weight and luminance, so
        /// repeated preview calls skip conversion, segmentation and verification.
        /// </summary>
        private static readonly ConditionalWeakTable<BitmapSource, CachedPreviewContext> PreviewCache = new();

        /// <summary>
        /// Full path: converts the bitmap, gets a semantic mask, builds the verified skin and
        /// luminance planes and runs the heal and smooth/whiten stages, with nothing reused between
        /// calls. Only the first six parameters affect the result.
        /// </summary>
        public static BitmapSource Apply(BitmapSource source,
                                         float smoothLevel = 0.30f,
                                         float whitenLevel = 0.20f,
                                         float blemishLevel = 0.50f,
                                         bool smoothEnabled = true,
                                         bool whitenEnabled = true,
                                         bool blemishEnabled = true,
                                         float sharpenLevel = -1f,
                                         float contourLevel = 0f,
                                         bool contourEnabled = false,
                                         float smileEyesLevel = 0f,
                                         bool smileEyesEnabled = false)
        {
            ArgumentNullException.ThrowIfNull(source);

            // A disabled effect is forced to 0 regardless of its level, and enabled levels are
            // clamped into [0,1]; for example smoothLevel 1.7 becomes 1 and −0.2 becomes 0.
            smoothLevel = smoothEnabled ? Math.Clamp(smoothLevel, 0f, 1f) : 0f;
            whitenLevel = whitenEnabled ? Math.Clamp(whitenLevel, 0f, 1f) : 0f;
            blemishLevel = blemishEnabled ? Math.Clamp(blemishLevel, 0f, 1f) : 0f;

            // With every effect at zero the same instance is returned, not a copy, so callers
            // cannot rely on getting a new bitmap.
            if (smoothLevel + whitenLevel + blemishLevel <= 0f)
                return source;

            // ---------------------------------------------------------------
            // 1) Convert to straight (non-premultiplied) B,G,R,A byte buffer
            // ---------------------------------------------------------------
            var converted = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
            // Freezing the converter before CopyPixels keeps it usable from whatever thread calls
            // this method.
            converted.Freeze();

            int w = source.PixelWidth;
            int h = source.PixelHeight;
            // checked arithmetic makes an oversized bitmap throw OverflowException instead of
            // wrapping into a small or negative buffer size.
            int stride = checked(w * 4);
            int totalBytes = checked(stride * h);

            int pixelCount = checked(w * h);
            // Pooled arrays may be longer than requested; every stage indexes only the first
            // totalBytes or pixelCount entries.
            byte[] src = ArrayPool<byte>.Shared.Rent(totalBytes);
            byte[] dst = ArrayPool<byte>.Shared.Rent(totalBytes);
            byte[] skin = ArrayPool<byte>.Shared.Rent(pixelCount);
            try
            {
                converted.CopyPixels(src, stride, 0);

                // 2) Semantic mask from the skin segmentation.
                SkinSegmentation.ExpandInto(SkinSegmentation.GetMask(source), src, w, h, stride, skin);

                // Passes the fresh semantic mask with no precomputed planes, so ApplyBgraInternal
                // builds the verified skin and luminance planes itself.
                ApplyBgraInternal(src, dst, w, h, stride, smoothLevel, whitenLevel, blemishLevel, skin, null, null);

                // 3) Wrap back into a BitmapSource
                var result = BitmapSource.Create(w, h, source.DpiX, source.DpiY,
                                                 PixelFormats.Bgra32, null, dst, stride);
                // A frozen result can be handed to the UI thread from a worker thread.
                result.Freeze();
                return result;
            }
            finally
            {
                // The finally block returns all three buffers even when segmentation or filtering
                // throws.
                ArrayPool<byte>.Shared.Return(src);
                ArrayPool<byte>.Shared.Return(dst);
                ArrayPool<byte>.Shared.Return(skin);
            }
        }

        /// <summary>
        /// Cached preview path: only the first call for a given bitmap instance pays for
        /// conversion, segmentation and verification. Later calls with different levels only copy
        /// the cached pixels into a pooled buffer and rerun healing and smoothing/whitening. The
        /// cached SrcBgra is never written, because ApplyBgraInternal copies it into dst first and
        /// edits only dst.
        /// </summary>
        public static BitmapSource ApplyPreviewFast(BitmapSource source,
                                         float smoothLevel = 0.30f,
                                         float whitenLevel = 0.20f,
                                         float blemishLevel = 0.50f,
                                         bool smoothEnabled = true,
                                         bool whitenEnabled = true,
                                         bool blemishEnabled = true)
        {
            ArgumentNullException.ThrowIfNull(source);

            smoothLevel = smoothEnabled ? Math.Clamp(smoothLevel, 0f, 1f) : 0f;
            whitenLevel = whitenEnabled ? Math.Clamp(whitenLevel, 0f, 1f) : 0f;
            blemishLevel = blemishEnabled ? Math.Clamp(blemishLevel, 0f, 1f) : 0f;

            if (smoothLevel + whitenLevel + blemishLevel <= 0f)
                return source;

            // ---------------------------------------------------------------
            // 1) Fetch or Build Cached Geometry
            // ---------------------------------------------------------------
            var ctx = GetOrBuildPreviewContext(source);
            int stride = ctx.Stride;
            int w = ctx.Width;
            int h = ctx.Height;
            // No checked here: the same product was computed with checked arithmetic when the
            // context was built.
            int totalBytes = stride * h;

            byte[] dst = ArrayPool<byte>.Shared.Rent(totalBytes);
            try
            {
                // Null semantic mask plus both cached planes makes ApplyBgraInternal skip
                // BuildVerifiedSkinMask entirely.
                ApplyBgraInternal(
                    ctx.SrcBgra, dst, w, h, stride,
                    smoothLevel, whitenLevel, blemishLevel,
                    null, ctx.VerifiedSkin, ctx.Lum);

                var resultStill = BitmapSource.Create(w, h, ctx.DpiX, ctx.DpiY,
                                                 PixelFormats.Bgra32, null, dst, stride);
                resultStill.Freeze();
                return resultStill;
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(dst);
            }
        }

        /// <summary>
        /// GetValue runs the factory only when the bitmap has no entry yet. It returns the stored
        /// context otherwise, so the preview, mask copy and mask overlay all see the same planes
        /// for one bitmap.
        /// </summary>
        private static CachedPreviewContext GetOrBuildPreviewContext(BitmapSource source)
        {
            return PreviewCache.GetValue(source, srcBmp =>
            {
                var converted = new FormatConvertedBitmap(srcBmp, PixelFormats.Bgra32, null, 0);
                converted.Freeze();

                int w = srcBmp.PixelWidth;
                int h = srcBmp.PixelHeight;
                int stride = checked(w * 4);
                int totalBytes = checked(stride * h);
                int pixelCount = checked(w * h);

                // A plain array rather than a pooled one, because it is stored in the cache and
                // outlives this call.
                var srcArr = new byte[totalBytes];
                converted.CopyPixels(srcArr, stride, 0);

                // The semantic mask is needed only to build the verified mask, so it is pooled and
                // returned before the context is used.
                byte[] maskBuf = ArrayPool<byte>.Shared.Rent(pixelCount);
                try
                {
                    SkinSegmentation.ExpandInto(SkinSegmentation.GetMask(srcBmp), srcArr, w, h, stride, maskBuf);

                    var verifiedSkin = new byte[pixelCount];
                    var luminance = new byte[pixelCount];

                    // Must match the radius formula in ApplyBgraInternal, or the cached mask would
                    // differ from the one the full path builds. Examples: a 1200-pixel short side
                    // gives 6, 400 gives 2 and is raised to 3, 4000 gives 20 and is capped at 14.
                    int radius = Math.Clamp(Math.Min(w, h) / 200, 3, 14);
                    BuildVerifiedSkinMask(srcArr, maskBuf, verifiedSkin, luminance, w, h, stride, radius);

                    return new CachedPreviewContext
                    {
                        SrcBgra = srcArr,
                        VerifiedSkin = verifiedSkin,
                        Lum = luminance,
                        Width = w,
                        Height = h,
                        Stride = stride,
                        DpiX = srcBmp.DpiX,
                        DpiY = srcBmp.DpiY
                    };
                }
                finally
                {
                    ArrayPool<byte>.Shared.Return(maskBuf);
                }
            });
        }

        /// <summary>
        /// Buffer-level entry (BGRA32, processing R,G,B and copying A).
        /// <paramref name="dst"/> may be the same array as <paramref name="src"/>.
        /// </summary>
        public static void ApplyBgra(byte[] src, byte[] dst, int width, int height, int stride,
                                     float smoothLevel, float whitenLevel, float blemishLevel,
                                     float sharpenLevel = 0f, byte[]? semanticMask = null,
                                     float contourLevel = 0f, float smileEyesLevel = 0f)
        {
            // dst may alias src. Both buffers must hold stride*height bytes, and stride must cover
            // four bytes per pixel; rows may be padded beyond width*4.
            if (width < 1 || height < 1 ||
                stride < width * 4 ||
                src.Length < stride * height ||
                dst.Length < stride * height)
            {
                throw new ArgumentException("Invalid pixel buffer dimensions.");
            }

            // dst==src aliasing would corrupt the filters, which read the
            // source while writing results. Defensive copy.
            if (ReferenceEquals(src, dst))
                src = (byte[])src.Clone();

            // Unlike Apply there are no enable flags here; a level of 0 turns its effect off.
            smoothLevel = Math.Clamp(smoothLevel, 0f, 1f);
            whitenLevel = Math.Clamp(whitenLevel, 0f, 1f);
            blemishLevel = Math.Clamp(blemishLevel, 0f, 1f);

            // Images under 16 pixels in either direction, or all-zero levels, produce an exact
            // copy; ApplyBgraInternal repeats the same test for the other entry points.
            if (width < 16 || height < 16 ||
                smoothLevel + whitenLevel + blemishLevel <= 0f)
            {
                Buffer.BlockCopy(src, 0, dst, 0, stride * height);
                return;
            }

            byte[]? maskBuf = null;
            try
            {
                // Without a caller mask, src is wrapped in a temporary 96-DPI bitmap only so the
                // segmentation can run on it.
                if (semanticMask is null)
                {
                    // No structural mask — derive one from the pixel data.
                    var tmp = BitmapSource.Create(width, height, 96, 96,
                                                  PixelFormats.Bgra32, null, src, stride);
                    tmp.Freeze();
                    // Only this pooled buffer is returned in finally; a caller-supplied
                    // semanticMask is never handed to the pool.
                    maskBuf = ArrayPool<byte>.Shared.Rent(width * height);
                    SkinSegmentation.ExpandInto(SkinSegmentation.GetMask(tmp), src, width, height, stride, maskBuf);
                    semanticMask = maskBuf;
                }
                else if (semanticMask.Length < width * height)
                {
                    // A caller mask is row-major with width (not stride) bytes per row and one
                    // byte per pixel, so it needs at least width*height entries.
                    throw new ArgumentException("Invalid skin mask dimensions.");
                }

                ApplyBgraInternal(src, dst, width, height, stride,
                                  smoothLevel, whitenLevel, blemishLevel,
                                  semanticMask, null, null);
            }
            finally
            {
                if (maskBuf is not null)
                    ArrayPool<byte>.Shared.Return(maskBuf);
            }
        }

        /// <summary>
        /// Core pipeline. It copies src into dst first, so both later stages edit dst in place
        /// while src keeps the untouched image for the skin statistics. Healing runs before
        /// smoothing/whitening.
        /// </summary>
        private static void ApplyBgraInternal(byte[] src, byte[] dst, int width, int height, int stride,
                                             float smoothLevel, float whitenLevel, float blemishLevel,
                                             byte[]? semanticMask,
                                             byte[]? precomputedSkin,
                                             byte[]? precomputedLum)
        {
            // The copy also carries alpha and any row padding through, since the stages below only
            // rewrite B, G and R of skin pixels.
            Buffer.BlockCopy(src, 0, dst, 0, stride * height);

            if (width < 16 || height < 16 ||
                smoothLevel + whitenLevel + blemishLevel <= 0f)
            {
                return;
            }

            int pixelCount = checked(width * height);
            // Scales the filter windows with the short side (one step per 200 pixels), within
            // 3..14. Every window size in the heal and smoothing stages is derived from this
            // value.
            int radius = Math.Clamp(Math.Min(width, height) / 200, 3, 14);
            byte[]? lumBuf = null;
            byte[]? skinBuf = null;

            try
            {
                byte[] lum;
                byte[] skin;

                // Both planes must be supplied together; if either is missing, fresh ones are
                // built from src and the semantic mask.
                if (precomputedSkin is not null && precomputedLum is not null)
                {
                    skin = precomputedSkin;
                    lum = precomputedLum;
                }
                else
                {
                    lumBuf = ArrayPool<byte>.Shared.Rent(pixelCount);
                    skinBuf = ArrayPool<byte>.Shared.Rent(pixelCount);
                    lum = lumBuf;
                    skin = skinBuf;

                    BuildVerifiedSkinMask(src, semanticMask, skin, lum, width, height, stride, radius);
                }

                if (blemishLevel > 0f)
                {
                    // Heal *before* any smoothing, so the residues are
                    // measured against the original local luminance.
                    HealMultiScaleNormalized(dst, lum, skin, width, height, stride, radius, blemishLevel);
                }

                // Smoothing and whitening share one pass, so it runs when either is on. Because it
                // reads dst, healed spots are smoothed along with the rest.
                if (smoothLevel > 0f || whitenLevel > 0f)
                {
                    ApplyGuidedRetouchAndWhitening(dst, skin, width, height, stride, radius, smoothLevel, whitenLevel);
                }
            }
            finally
            {
                // Only buffers rented here are returned; precomputed planes belong to the preview
                // cache.
                if (lumBuf is not null) ArrayPool<byte>.Shared.Return(lumBuf);
                if (skinBuf is not null) ArrayPool<byte>.Shared.Return(skinBuf);
            }
        }

        // =====================================================================
        // YCbCr / BT.601 skin verification
        // =====================================================================
        private static unsafe void BuildVerifiedSkinMask(byte[] src, byte[]? semanticMask, byte[] skin,
                                                         byte[] lum, int width, int height, int stride, int radius)
        {
            // B,G,R bytes (BGRA layout).
            // Y  = 0.299*R + 0.587*G + 0.114*B
            // Cb = 128 - 0.168736*R - 0.331264*G + 0.5*B
            // Cr = 128 + 0.5*R - 0.418688*G - 0.081312*B
            //
            // 1) robust statistical CbCr gate inside the semantic skin region.
            long sumCb = 0, sumCr = 0, sumCb2 = 0, sumCr2 = 0, count = 0;
            // Three passes. The first fills lum for every pixel and gathers Cb/Cr statistics from
            // confident skin. The second scores each pixel against an ellipse around those
            // statistics. The third multiplies in penalties for red or shiny objects, dark islands
            // and neutral highlights.
            var statLock = new object();

            // Each worker sums its own rows into a thread-local tuple, and the tuples are merged
            // once per worker under statLock. This keeps locking out of the per-pixel loop.
            Parallel.For(0, height, Workers,
                () => (cb: 0L, cr: 0L, cb2: 0L, cr2: 0L, count: 0L),
                (int y, ParallelLoopState _, (long cb, long cr, long cb2, long cr2, long count) local) =>
                {
                    fixed (byte* premulP = src)
                    fixed (byte* semP = semanticMask)
                    fixed (byte* lumP = lum)
                    {
                        byte* srcRow = premulP + y * stride;
                        byte* semRow = semP + y * width;
                        byte* lumRow = lumP + y * width;

                        for (int x = 0; x < width; x++)
                        {
                            byte* p = srcRow + x * 4;
                            int b = p[0], g = p[1], r = p[2];
                            // Fixed-point luma whose weights sum to 256, so 255 grey stays 255.
                            // Example: r=200, g=150, b=120 gives (15400+22500+3480)>>8 = 161. It
                            // is written before any skip test, so lum is complete for non-skin
                            // pixels too, and later box means depend on that.
                            byte l8 = (byte)((77 * r + 150 * g + 29 * b) >> 8);
                            lumRow[x] = l8;

                            // Only near-opaque pixels (alpha at least 250), strong semantic skin
                            // (at least 180) and mid-range luminance feed the statistics, so
                            // shadows, clipped highlights and mask edges do not bias the skin
                            // color estimate.
                            if (p[3] < 250 || semRow[x] < 180 || l8 <= 45 || l8 >= 235)
                                continue;

                            // Integer chroma; >> on a negative sum rounds toward negative
                            // infinity. For r=200, g=150, b=120: cb = 128 + (−5260>>8) = 107 and
                            // cr = 128 + (6140>>8) = 151.
                            int cb = 128 + ((-38 * r - 74 * g + 112 * b) >> 8);
                            int cr = 128 + ((112 * r - 94 * g - 18 * b) >> 8);

                            // A coarse chroma pre-gate, so clearly non-skin colors inside the
                            // semantic mask do not widen the measured spread.
                            if (cb < 65 || cb > 145 || cr < 122 || cr > 185)
                                continue;

                            local.cb += cb; local.cr += cr;
                            local.cb2 += (long)cb * cb; local.cr2 += (long)cr * cr;
                            local.count++;
                        }
                    }
                    return local;
                },
                (local) =>
                {
                    // Workers that found no samples skip the lock.
                    if (local.count == 0) return;
                    lock (statLock)
                    {
                        sumCb += local.cb; sumCr += local.cr;
                        sumCb2 += local.cb2; sumCr2 += local.cr2;
                        count += local.count;
                    }
                });

            // These defaults stand when fewer than 200 pixels pass the gates, for example on a
            // photo with little confident skin.
            float meanCb = 112f, meanCr = 148f;
            float tolCb = 22f, tolCr = 20f;
            if (count >= 200)
            {
                float icb = (float)sumCb / count;
                float icr = (float)sumCr / count;
                // Variance as mean of squares minus squared mean, floored at 0 because float
                // rounding can make it slightly negative.
                float vcb = MathF.Max(0f, (float)sumCb2 / count - icb * icb);
                float vcr = MathF.Max(0f, (float)sumCr2 / count - icr * icr);

                meanCb = Math.Clamp(icb, 88f, 130f);
                meanCr = Math.Clamp(icr, 132f, 168f);
                // Tolerance is 2.6 standard deviations plus 8, clamped. A spread of 5 gives 21; a
                // spread of 12 gives 39.2, capped at 34 for Cb and 32 for Cr. The mean is clamped
                // too, so an odd photo cannot move the ellipse far.
                tolCb = Math.Clamp(MathF.Sqrt(vcb) * 2.6f + 8f, 16f, 34f);
                tolCr = Math.Clamp(MathF.Sqrt(vcr) * 2.6f + 8f, 16f, 32f);
            }

            float invTolCb = 1f / tolCb;
            float invTolCr = 1f / tolCr;

            // 2) Verify the gated pixels against the estimated per-photo skin
            //    chroma cloud. Strong pixels stay strong; edge/noisy pixels fade.
            Parallel.For(0, height, Workers, y =>
            {
                fixed (byte* premulP = src)
                fixed (byte* semP = semanticMask)
                fixed (byte* skinP = skin)
                {
                    byte* srcRow = premulP + y * stride;
                    byte* semRow = semP + y * width;
                    byte* skinRow = skinP + y * width;

                    for (int x = 0; x < width; x++)
                    {
                        byte* p = srcRow + x * 4;
                        // Semi-transparent pixels are treated as non-skin, matching the alpha rule
                        // of the statistics pass.
                        byte sem = p[3] < 250 ? (byte)0 : semRow[x];
                        if (sem == 0)
                        {
                            skinRow[x] = 0;
                            continue;
                        }

                        int b = p[0], g = p[1], r = p[2];
                        int cbMinus = (-38 * r - 74 * g + 112 * b) >> 8;
                        int crMinus = (112 * r - 94 * g - 18 * b) >> 8;
                        int cb = 128 + cbMinus;
                        int cr = 128 + crMinus;
                        // A wider hard gate than the statistics gate; it also drops pixels with
                        // red below 30 outright.
                        if (cb < 58 || cb > 148 || cr < 118 || cr > 192 || r < 30)
                        {
                            skinRow[x] = 0;
                            continue;
                        }

                        // Distance in units of the per-axis tolerance, which makes an ellipse.
                        // With the defaults (112, 148, 22, 20), cb=107 and cr=151 give about
                        // (−0.23, 0.15), distance 0.27, so the pixel keeps its full semantic
                        // value.
                        float ncb = (cb - meanCb) * invTolCb;
                        float ncr = (cr - meanCr) * invTolCr;
                        float dist = MathF.Sqrt(ncb * ncb + ncr * ncr);
                        if (dist <= 1f)
                        {
                            skinRow[x] = sem;
                            continue;
                        }

                        // Outside the ellipse the weight falls linearly and reaches 0 at a
                        // distance of about 1.87. For example, distance 1.4 keeps 54% of the
                        // semantic value.
                        float falloff = Math.Clamp(1f - (dist - 1f) * 1.15f, 0f, 1f);
                        skinRow[x] = (byte)(sem * falloff);
                    }
                }
            });

            // 3) Fade chroma outliers (shiny colored objects), dark or
            //    low-support islands and neutral highlights.
            var localLum = ArrayPool<byte>.Shared.Rent(width * height);
            try
            {
                // The neighborhood mean uses twice the radius; contrast below is pixel luminance
                // divided by this mean.
                BoxByteRowMajor(lum, localLum, width, height, radius * 2);

                Parallel.For(0, height, Workers, y =>
                {
                    fixed (byte* premulP = src)
                    fixed (byte* skinP = skin)
                    fixed (byte* lumP = lum)
                    fixed (byte* smallP = localLum)
                    {
                        byte* srcRow = premulP + y * stride;
                        byte* skinRow = skinP + y * width;
                        byte* lumRow = lumP + y * width;
                        byte* smallRow = smallP + y * width;

                        for (int x = 0; x < width; x++)
                        {
                            byte s = skinRow[x];
                            if (s == 0) continue;

                            byte* p = srcRow + x * 4;
                            int b = p[0], g = p[1], r = p[2];
                            int luminance = lumRow[x];
                            // Floored at 1 so a black neighborhood cannot divide by zero.
                            float localMean = Math.Max(1, (int)smallRow[x]);
                            float contrast = (float)luminance / localMean;
                            int cb = 128 + ((-38 * r - 74 * g + 112 * b) >> 8);
                            int cr = 128 + ((112 * r - 94 * g - 18 * b) >> 8);
                            // Relative red excess. At or below 0.24 redScore is 1, at 0.36 or
                            // above it is 0. Example: r=200, g=150 gives 0.25 and a score of about
                            // 0.92, so strongly red pixels fade.
                            float rg = (float)(r - g) / Math.Max(1, r);
                            float redScore = Math.Clamp((0.36f - rg) / 0.12f, 0f, 1f);
                            // Only pixels with Cr more than 11 above the photo mean that are also
                            // darker than their surroundings are penalised, falling to 0 at 25
                            // above the mean.
                            float metalScore = cr - meanCr > 11f && contrast < 0.96f
                                ? Math.Clamp(1f - ((cr - meanCr - 11f) / 14f), 0f, 1f)
                                : 1f;
                            float objectScore = MathF.Min(redScore, metalScore);

                            float islandScore = 1f;
                            int rgDiff = r - g;
                            // Pixels below luminance 45 drop out. Darker-than-surroundings pixels
                            // that are dim or not very red ramp from 0 at contrast 0.48 to 1 at
                            // 0.74; contrast 0.6 keeps about 46%.
                            if (luminance < 45)
                            {
                                islandScore = 0f;
                            }
                            else if (contrast < 0.74f)
                            {
                                // A pixel much darker than its surroundings with
                                // little red or low luminance has low local
                                // support and must not become a mask.
                                if (rgDiff < 24 || luminance < 92)
                                    islandScore = Math.Clamp((contrast - 0.48f) / 0.26f, 0f, 1f);
                            }

                            float neutralHighlightScore = 1f;
                            // Bright, nearly grey pixels lose up to 88% of their weight. Example:
                            // luminance 190 with chroma distance 6 from neutral gets full neutral
                            // and luma weights, leaving 0.12.
                            if (luminance > 155)
                            {
                                float neutralDist = MathF.Sqrt((cb - 128) * (cb - 128) +
                                                               (cr - 128) * (cr - 128));
                                if (neutralDist < 13f)
                                {
                                    float neutralWeight = Math.Clamp((13f - neutralDist) / 7f, 0f, 1f);
                                    float lumaWeight = Math.Clamp((luminance - 155f) / 35f, 0f, 1f);
                                    neutralHighlightScore = 1f - 0.88f * neutralWeight * lumaWeight;
                                }
                            }

                            // The three penalties multiply, so any one of them can zero a pixel;
                            // the cast truncates the result.
                            skinRow[x] = (byte)(s * islandScore * objectScore * neutralHighlightScore);
                        }
                    }
                });
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(localLum);
            }
        }

        // =====================================================================
        // 1) BLEMISH: multi-scale local residue + texture-preserving clone
        // =====================================================================
        private static unsafe void HealMultiScaleNormalized(byte[] dst, byte[] lum, byte[] skin,
                                                            int w, int h, int stride,
                                                            int r, float strength)
        {
            // Finds spots by comparing each skin pixel's neighborhood with skin-only weighted
            // means at two scales and with the local red-green balance. It then blends the pixel
            // toward the small-scale mean color. All neighbor reads come from planes built before
            // the last loop, so pixels healed in that loop never affect decisions for other
            // pixels.
            int pixelCount = w * h;
            // Small and medium window radii of the masked local means.
            int small = Math.Clamp(r + 1, 4, 7);
            // Examples: radius 6 gives small 7 and medium 13; radius 3 gives 4 and 9; radius 14
            // gives 7 and 15.
            int med = Math.Clamp(r * 2 + 1, 9, 15);

            // Fifteen pooled planes, all returned in finally even if a stage throws.
            var smooth3Lum = ArrayPool<byte>.Shared.Rent(pixelCount);
            var microLum = ArrayPool<byte>.Shared.Rent(pixelCount);
            var localSkin = ArrayPool<byte>.Shared.Rent(pixelCount);
            var wMask = ArrayPool<float>.Shared.Rent(pixelCount);
            var wMaskSmall = ArrayPool<float>.Shared.Rent(pixelCount);
            var wMaskMed = ArrayPool<float>.Shared.Rent(pixelCount);
            var wr = ArrayPool<float>.Shared.Rent(pixelCount);
            var wg = ArrayPool<float>.Shared.Rent(pixelCount);
            var wb = ArrayPool<float>.Shared.Rent(pixelCount);
            var wy = ArrayPool<float>.Shared.Rent(pixelCount);
            var sR = ArrayPool<float>.Shared.Rent(pixelCount);
            var sG = ArrayPool<float>.Shared.Rent(pixelCount);
            var sB = ArrayPool<float>.Shared.Rent(pixelCount);
            var sY = ArrayPool<float>.Shared.Rent(pixelCount);
            var mY = ArrayPool<float>.Shared.Rent(pixelCount);
            try
            {
                // Radius-1 mean for the edge gradient, radius-2 mean for the
                // micro dip, and the local skin support.
                BoxByteRowMajor(lum, smooth3Lum, w, h, 1);
                // Together with the radius-1 mean above, this radius-2 mean gives the "micro"
                // luminance used for the dip and texture terms.
                BoxByteRowMajor(lum, microLum, w, h, 2);
                // Mean skin weight in the small window, used as a 0–255 support measure for
                // maskSoft.
                BoxByteRowMajor(skin, localSkin, w, h, small);

                // Skin-weighted channel planes for normalised local means.
                Parallel.For(0, h, Workers, y =>
                {
                    fixed (byte* dstP = dst)
                    fixed (byte* skinP = skin)
                    fixed (byte* lumP = lum)
                    {
                        byte* dstRow = dstP + y * stride;
                        int off = y * w;
                        fixed (float* maskP = wMask, wrP = wr, wgP = wg, wbP = wb, wyP = wy)
                        {
                            for (int x = 0; x < w; x++)
                            {
                                int i = off + x;
                                float m = skinP[i] * (1f / 255f);
                                // Weights below 0.25 (skin byte under about 64) count as 0, so
                                // faint mask fringes add nothing to the local means.
                                m = m < 0.25f ? 0f : m;
                                maskP[i] = m;
                                byte* p = dstRow + x * 4;
                                wbP[i] = p[0] * m;
                                wgP[i] = p[1] * m;
                                wrP[i] = p[2] * m;
                                wyP[i] = lumP[i] * m;
                            }
                        }
                    }
                });

                // Box means over masked data
                BoxFloatRowMajor(wMask, wMaskSmall, w, h, small);
                // Channel planes were multiplied by the weight, so boxed channel divided by boxed
                // weight is the skin-weighted mean. The 1/(2r+1)² factors of both boxes cancel in
                // that ratio.
                BoxFloatRowMajor(wMask, wMaskMed, w, h, med);
                BoxFloatRowMajor(wr, sR, w, h, small);
                BoxFloatRowMajor(wg, sG, w, h, small);
                BoxFloatRowMajor(wb, sB, w, h, small);
                BoxFloatRowMajor(wy, sY, w, h, small);
                BoxFloatRowMajor(wy, mY, w, h, med);

                // Strength-dependent residue thresholds: higher strength
                // accepts weaker dark and red residues.
                float darkThreshSmall = 4.2f - 2.3f * strength;
                // At strength 0.5 the thresholds are 3.05, 4.2 and 3.6 and the gain is 0.67; at
                // strength 1 they are 1.9, 2.9 and 2.4 with gain 0.94.
                float darkThreshMed = 5.5f - 2.6f * strength;
                float redThresh = 4.8f - 2.4f * strength;
                float strengthGain = 0.40f + 0.54f * strength;

                // The one-pixel border is skipped because the gradient reads the neighbors at ±1
                // and ±w.
                Parallel.For(1, h - 1, Workers, y =>
                {
                    fixed (byte* dstP = dst)
                    fixed (byte* skinP = skin)
                    fixed (byte* lumP = lum)
                    fixed (byte* smooth3P = smooth3Lum)
                    fixed (byte* microP = microLum)
                    fixed (byte* maskSmallP = localSkin)
                    fixed (float* wmSmallP = wMaskSmall, wmMedP = wMaskMed)
                    fixed (float* sRp = sR, sGp = sG, sBp = sB, sYp = sY, mYp = mY)
                    {
                        byte* dstRow = dstP + y * stride;
                        int rowIdx = y * w;
                        for (int x = 1; x < w - 1; x++)
                        {
                            int idx = rowIdx + x;

                            byte skinAt = skinP[idx];
                            if (skinAt < 64) continue;
                            float localWeightAtPt = wmSmallP[idx];
                            // wMaskSmall is a fraction of full weight; below 0.30 there is too
                            // little skin nearby for a stable mean.
                            if (localWeightAtPt < 0.30f) continue;
                            byte* px = dstRow + x * 4;
                            int bOrig = px[0];
                            int gOrig = px[1];
                            int rOrig = px[2];
                            int lumAtPt = lumP[idx];
                            float invWeight = 1f / localWeightAtPt;

                            // Exact local means as planar float masked sums.
                            float smallCountMeanR = sRp[idx] * invWeight;
                            float smallCountMeanG = sGp[idx] * invWeight;
                            float smallCountMeanB = sBp[idx] * invWeight;
                            float smallCountMeanLum = sYp[idx] * invWeight;
                            // The medium mean falls back to the small mean when its window holds
                            // little skin, which makes medDip 0.
                            float medCountMeanLum = wmMedP[idx] > 0.25f
                                ? mYp[idx] / wmMedP[idx]
                                : smallCountMeanLum;

                            // Do not clone over very dark or strongly darker,
                            // non-red regions (eyes, brows, hair).
                            if (lumAtPt < 38)
                                continue;
                            // Pixels more than 24% darker than the local mean without at least 24
                            // levels of red excess are skipped.
                            if (lumAtPt < smallCountMeanLum * 0.76f && rOrig - gOrig < 24)
                                continue;

                            // A deep dip without extra redness is an eye/lip line,
                            // not a spot.
                            float satDiffForClip = smallCountMeanLum - lumAtPt;
                            // The pixel's red-minus-green relative to the local mean's. Example:
                            // pixel r=190, g=130 against a mean of 195 and 150 gives 60 − 45 = 15.
                            float redDomForClip = rOrig - gOrig - (smallCountMeanR - smallCountMeanG);
                            if (satDiffForClip > 48f && redDomForClip < 2.5f)
                                continue;

                            // Gradient at the point only — fixed offsets,
                            // never a separable pass.
                            int sobelR = Math.Abs(smooth3P[idx + 1] - smooth3P[idx - 1]);
                            int sobelD = Math.Abs(smooth3P[idx + w] - smooth3P[idx - w]);
                            int sobel = Math.Max(sobelR, sobelD);
                            // Full weight up to a gradient of 14, none from 26; a gradient of 20
                            // gives 0.5. This keeps healing off real edges.
                            float edgeSoft = Math.Clamp(1f - (sobel - 14) / 12f, 0f, 1f);
                            if (edgeSoft <= 0f) continue;

                            // Local skin support: spots next to non-skin are left alone.
                            float maskSoft = Math.Clamp((maskSmallP[idx] - 125) / 85f, 0f, 1f);
                            // Zero at local support 125 or less, full at 210 or more.
                            if (maskSoft <= 0f) continue;

                            // Residues: micro dip against the small mean, medium
                            // dip of the small mean, and local red dominance.
                            float microDip = smallCountMeanLum - microP[idx];
                            float medDip = medCountMeanLum - smallCountMeanLum;
                            // Example at strength 0.5: microDip 6 gives (6 − 3.05)/4.5 ≈ 0.66.
                            float darkSmall = microDip > darkThreshSmall
                                ? Math.Clamp((microDip - darkThreshSmall) / 4.5f, 0f, 1f)
                                : 0f;
                            // Capped at 0.85, and it needs the pixel itself to be more than 3
                            // levels below the small mean.
                            float darkMed = medDip > darkThreshMed && satDiffForClip > 3f
                                ? Math.Clamp((medDip - darkThreshMed) / 6f, 0f, 0.85f)
                                : 0f;
                            float redSpot = redDomForClip > redThresh
                                ? Math.Clamp((redDomForClip - redThresh) / 4f, 0f, 1f)
                                : 0f;
                            // The strongest of the three residues decides the defect.
                            float localDefect = MathF.Max(darkSmall, MathF.Max(darkMed, redSpot));
                            if (localDefect <= 0f) continue;

                            // Example: defect 0.66, gain 0.67, full edge, mask and skin weights
                            // give about 0.44.
                            float pimplePow = localDefect * strengthGain * edgeSoft * maskSoft *
                                              (skinAt * (1f / 255f));
                            // Capped at 0.94 so some of the original pixel always remains; tiny
                            // amounts are skipped as invisible.
                            pimplePow = Math.Clamp(pimplePow, 0f, 0.94f);
                            if (pimplePow <= 0.01f) continue;

                            // Keep a little fine texture: the micro residue is
                            // clipped to +-3.5 and added back to the local mean.
                            float texFbDefect = Math.Clamp((float)(lumAtPt - microP[idx]), -3.5f, 3.5f) * 0.22f;
                            // The same texture offset goes to all three channels, so the
                            // replacement hue comes from the local mean.
                            float texB = Math.Clamp(smallCountMeanB + texFbDefect, 0f, 255f);
                            float texG = Math.Clamp(smallCountMeanG + texFbDefect, 0f, 255f);
                            float texR = Math.Clamp(smallCountMeanR + texFbDefect, 0f, 255f);

                            // Linear blend. Example: original blue 100, mean 130, power 0.44 gives
                            // 56 + 57.2 ≈ 113.
                            float keep = 1f - pimplePow;
                            px[0] = Byte(bOrig * keep + texB * pimplePow);
                            px[1] = Byte(gOrig * keep + texG * pimplePow);
                            px[2] = Byte(rOrig * keep + texR * pimplePow);
                        }
                    }
                });
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(smooth3Lum);
                ArrayPool<byte>.Shared.Return(microLum);
                ArrayPool<byte>.Shared.Return(localSkin);
                ArrayPool<float>.Shared.Return(wMask);
                ArrayPool<float>.Shared.Return(wMaskSmall);
                ArrayPool<float>.Shared.Return(wMaskMed);
                ArrayPool<float>.Shared.Return(wr);
                ArrayPool<float>.Shared.Return(wg);
                ArrayPool<float>.Shared.Return(wb);
                ArrayPool<float>.Shared.Return(wy);
                ArrayPool<float>.Shared.Return(sR);
                ArrayPool<float>.Shared.Return(sG);
                ArrayPool<float>.Shared.Return(sB);
                ArrayPool<float>.Shared.Return(sY);
                ArrayPool<float>.Shared.Return(mY);
            }
        }

        // =====================================================================
        // 2) Guided-filter skin smoothing + 3) highlight-safe whitening
        // =====================================================================
        private static unsafe void ApplyGuidedRetouchAndWhitening(byte[] dst, byte[] skin,
                                                                  int w, int h, int stride, int radius,
                                                                  float smoothLevel, float whitenLevel)
        {
            // Converts dst once into a full-resolution luma plane and half-resolution
            // skin-weighted chroma. When smoothing is on it filters both, then writes each skin
            // pixel back through the inverse BT.601 conversion, with brightening applied last.
            // Pixels with skin weight under 14 are never touched.
            int pixelCount = w * h;

            var fullY = ArrayPool<float>.Shared.Rent(pixelCount);
            var baseY = ArrayPool<float>.Shared.Rent(pixelCount);
            var fineY = ArrayPool<float>.Shared.Rent(pixelCount);

            // Half-resolution skin-weighted Cb/Cr, smoothed and then looked up
            // at master resolution. Only the luma path works at full
            // resolution; chroma is low-frequency skin color.
            int hw = Math.Max(1, w / 2);
            int hh = Math.Max(1, h / 2);
            int halfPixelCount = hw * hh;
            var halfW = ArrayPool<float>.Shared.Rent(halfPixelCount);
            var halfCb = ArrayPool<float>.Shared.Rent(halfPixelCount);
            var halfCr = ArrayPool<float>.Shared.Rent(halfPixelCount);
            var smoothW = ArrayPool<float>.Shared.Rent(halfPixelCount);
            var smoothCb = ArrayPool<float>.Shared.Rent(halfPixelCount);
            var smoothCr = ArrayPool<float>.Shared.Rent(halfPixelCount);

            try
            {
                // 1) Decode BGRA once into luminance and half-res chroma.
                Parallel.For(0, h, Workers, y =>
                {
                    fixed (byte* dstPK = dst)
                    fixed (byte* skinK = skin)
                    fixed (float* fullYK = fullY)
                    fixed (float* halfWK = halfW, halfCbK = halfCb, halfCrK = halfCr)
                    {
                        byte* dstRow = dstPK + y * stride;
                        int rowIdx = y * w;
                        // Only the top-left pixel of each 2×2 block is sampled (point
                        // subsampling), and only on even rows.
                        bool halfRow = (y & 1) == 0 && (y >> 1) < hh;
                        int halfRowIdx = (y >> 1) * hw;

                        for (int x = 0; x < w; x++)
                        {
                            byte* p = dstRow + x * 4;
                            float b = p[0], g = p[1], r = p[2];

                            // BT.601 luminance
                            float ly = 0.299f * r + 0.587f * g + 0.114f * b;

                            fullYK[rowIdx + x] = ly;
                            if (!halfRow || (x & 1) != 0)
                                continue;

                            int hx = x >> 1;
                            if (hx >= hw)
                                continue;

                            // Chroma is stored centered on 0 rather than 128 and multiplied by the
                            // skin weight, so a later box ratio gives the skin-weighted mean
                            // chroma.
                            float wMask = skinK[rowIdx + x] * (1f / 255f);
                            int halfIdx = halfRowIdx + hx;
                            halfWK[halfIdx] = wMask;
                            float icb = -0.168736f * r - 0.331264f * g + 0.5f * b;
                            float icr = 0.5f * r - 0.418688f * g - 0.081312f * b;
                            halfCbK[halfIdx] = icb * wMask;
                            halfCrK[halfIdx] = icr * wMask;
                        }
                    }
                });

                // 2) Two guided filters on the luminance (a wide base and a
                // fine one) and box-smoothed skin-weighted chroma.
                if (smoothLevel > 0f)
                {
                    // Radius 6 gives base 14 and fine 3; radius 3 gives 8 and 2.
                    int baseRadius = Math.Clamp(radius * 2 + 2, 6, 20);
                    int fineRadius = Math.Clamp(radius / 2, 2, 5);

                    // The larger eps flattens more, so baseY is the smoother plane. baseY, fineY
                    // and the smoothed chroma planes are filled only here and read only under the
                    // same smoothLevel test.
                    FastGuidedFilter(fullY, baseY, w, h, baseRadius, 210f);
                    FastGuidedFilter(fullY, fineY, w, h, fineRadius, 72f);

                    // This radius applies on the half-resolution grid, so it covers about twice as
                    // many full-resolution pixels.
                    int chromaRadius = Math.Clamp(radius + 2, 4, 14);
                    BoxFloatRowMajor(halfW, smoothW, hw, hh, chromaRadius);
                    BoxFloatRowMajor(halfCb, smoothCb, hw, hh, chromaRadius);
                    BoxFloatRowMajor(halfCr, smoothCr, hw, hh, chromaRadius);
                }

                // 3) Final output: luma + chroma correction, then optional
                // highlight-safe whitening. One decode, one modify, one pack.
                float chromaSmoothStrength = smoothLevel * 0.65f;
                // Luma gets a stronger share of the level than chroma.
                float lumaSmoothStrength = smoothLevel * 0.92f;

                Parallel.For(0, h, Workers, y =>
                {
                    fixed (byte* dstPK = dst)
                    fixed (byte* skinK = skin)
                    fixed (float* fullYK = fullY, baseYK = baseY, fineYK = fineY)
                    fixed (float* smoothWK = smoothW, smoothCbK = smoothCb, smoothCrK = smoothCr)
                    {
                        byte* dstRow = dstPK + y * stride;
                        int rowIdx = y * w;
                        // Clamped so an odd last row maps onto the last half-resolution row.
                        int halfYRowIdx = Math.Min(hh - 1, y >> 1) * hw;

                        for (int x = 0; x < w; x++)
                        {
                            int idx = rowIdx + x;
                            byte semantic = skinK[idx];
                            // Weights under 14 are left exactly as they are.
                            if (semantic < 14)
                                continue;

                            float alpha = semantic * (1f / 255f);
                            byte* p = dstRow + x * 4;
                            float origB = p[0], origG = p[1], origR = p[2];
                            float Y = fullYK[idx];
                            float iCb = -0.168736f * origR - 0.331264f * origG + 0.5f * origB;
                            float iCr = 0.5f * origR - 0.418688f * origG - 0.081312f * origB;

                            float outY = Y;
                            float outCb = iCb;
                            float outCr = iCr;

                            if (smoothLevel > 0f)
                            {
                                // The wide-minus-fine difference removes the mid-scale detail band
                                // while fine detail stays. Example: Y=150, fine 148, base 140,
                                // level 0.3, full skin gives 150 + (−8)(0.276) ≈ 147.8.
                                float yLow = Math.Clamp(baseYK[idx] - fineYK[idx], -26f, 26f);
                                outY = Math.Clamp(Y + yLow * lumaSmoothStrength * alpha, 0f, 255f);

                                int halfYIdx = halfYRowIdx + Math.Min(hw - 1, x >> 1);

                                float deW = smoothWK[halfYIdx];

                                // Half-resolution cells with little skin keep the original chroma,
                                // so the ratio never divides by a small weight.
                                if (deW > 0.25f)
                                {
                                    float iw = 1f / deW;
                                    // Dividing by the boxed weight turns the boxed weighted sums
                                    // into a mean over skin samples.
                                    float smoothHalfCb = smoothCbK[halfYIdx] * iw;
                                    float smoothHalfCr = smoothCrK[halfYIdx] * iw;
                                    float chromaBlend = chromaSmoothStrength * alpha;
                                    // Pull toward the local mean skin chroma.
                                    outCb = iCb + Math.Clamp(smoothHalfCb - iCb, -14f, 14f) * chromaBlend;
                                    outCr = iCr + Math.Clamp(smoothHalfCr - iCr, -14f, 14f) * chromaBlend;
                                }
                            }

                            // inverse BT.601
                            float r = Math.Clamp(outY + 1.402f * outCr, 0f, 255f);
                            float g = Math.Clamp(outY - 0.344136f * outCb - 0.714136f * outCr, 0f, 255f);
                            float b = Math.Clamp(outY + 1.772f * outCb, 0f, 255f);

                            // Without smoothing, outY, outCb and outCr equal the inputs, so this
                            // round trip reproduces the pixel apart from rounding.
                            if (whitenLevel > 0f)
                            {
                                float nY = Math.Clamp(outY * (1f / 255f), 0f, 1f);
                                // The bell peaks at 1 for mid-grey and is 0 at black and white.
                                float bellCurve = 4f * nY * (1f - nY);
                                if (nY > 0.65f)
                                {
                                    // Above 0.65 the bell fades to 0 at 0.92. Example: outY 200
                                    // gives bell 0.677 and fade 0.50, so 0.34; at whiten 0.2 the
                                    // lift is about 1.3 levels.
                                    float satFade = Math.Clamp((0.92f - nY) * (1f / 0.27f), 0f, 1f);
                                    bellCurve *= satFade;
                                }
                                float lift = 19f * whitenLevel * bellCurve * alpha;
                                float newY = MathF.Min(254f, outY + lift);
                                // Scaling all channels by one gain raises brightness and keeps
                                // their ratios; near-black pixels are left at gain 1.
                                float gain = outY > 1f ? newY / outY : 1f;
                                // Red and blue get a small extra factor (at most 1.4% and 0.8%)
                                // proportional to the level and skin weight.
                                r *= gain * (1f + 0.014f * whitenLevel * alpha);
                                g *= gain;
                                b *= gain * (1f + 0.008f * whitenLevel * alpha);
                            }

                            // Byte rounds and clamps, so values pushed past 255 by the gain are
                            // saturated.
                            p[0] = Byte(b);
                            p[1] = Byte(g);
                            p[2] = Byte(r);
                        }
                    }
                });
            }
            finally
            {
                ArrayPool<float>.Shared.Return(fullY);
                ArrayPool<float>.Shared.Return(baseY);
                ArrayPool<float>.Shared.Return(fineY);
                ArrayPool<float>.Shared.Return(halfW);
                ArrayPool<float>.Shared.Return(halfCb);
                ArrayPool<float>.Shared.Return(halfCr);
                ArrayPool<float>.Shared.Return(smoothW);
                ArrayPool<float>.Shared.Return(smoothCb);
                ArrayPool<float>.Shared.Return(smoothCr);
            }
        }

        /// <summary>
        /// Self-guided filter of a float plane using box means.
        /// </summary>
        /// <remarks>
        /// For images of at least 640x480 the coefficients are computed on a
        /// 2x subsampled grid and bilinearly upsampled; every pixel of
        /// <paramref name="dst"/> is written.
        /// </remarks>
        private static unsafe void FastGuidedFilter(float[] src, float[] dst, int w, int h,
                                                   int radius, float eps)
        {
            // Planes of at least 640×480 run at half resolution. Example: 1920×1080 gives a
            // 960×540 grid and a radius of 14 becomes 7. The shown callers pass planes of at least
            // 16 pixels each way, so with subsample 1 the grid equals the plane and indices line
            // up.
            int subsample = (w >= 640 && h >= 480) ? 2 : 1;
            int subW = Math.Max(4, w / subsample);
            int subH = Math.Max(4, h / subsample);
            int subRadius = Math.Max(1, radius / subsample);
            int subPixelCount = subW * subH;

            float[] subI = ArrayPool<float>.Shared.Rent(subPixelCount);
            float[] subII = ArrayPool<float>.Shared.Rent(subPixelCount);
            float[] meanI = ArrayPool<float>.Shared.Rent(subPixelCount);
            float[] meanII = ArrayPool<float>.Shared.Rent(subPixelCount);
            float[] A = ArrayPool<float>.Shared.Rent(subPixelCount);
            float[] B = ArrayPool<float>.Shared.Rent(subPixelCount);
            float[] meanA = ArrayPool<float>.Shared.Rent(subPixelCount);
            float[] meanB = ArrayPool<float>.Shared.Rent(subPixelCount);
            try
            {
                Parallel.For(0, subH, Workers, y =>
                {
                    // Picks every second row and column, with no averaging.
                    int sourceY = Math.Min(h - 1, y * subsample);

                    fixed (float* srcP = src)
                    fixed (float* subIP = subI)
                    fixed (float* subIIP = subII)
                    {
                        float* sourceRow = srcP + sourceY * w;
                        float* subRow = subIP + y * subW;
                        float* subIIRow = subIIP + y * subW;
                        for (int x = 0; x < subW; x++)
                        {
                            float value = sourceRow[Math.Min(w - 1, x * subsample)];
                            subRow[x] = value;
                            subIIRow[x] = value * value;
                        }
                    }
                });

                BoxFloatRowMajor(subI, meanI, subW, subH, subRadius);
                BoxFloatRowMajor(subII, meanII, subW, subH, subRadius);

                Parallel.For(0, subH, Workers, y =>
                {
                    int idx = y * subW;
                    fixed (float* meanIP = meanI)
                    fixed (float* meanIIP = meanII)
                    fixed (float* AP = A)
                    fixed (float* BP = B)
                    {
                        for (int x = 0; x < subW; x++)
                        {
                            int i = idx + x;
                            float mi = meanIP[i];
                            // Local variance, floored at 0, sets the coefficient a =
                            // var/(var+eps). Flat areas (var far below eps) get a near 0 and
                            // output near the local mean; edges (var far above eps) keep a near 1.
                            // For example, var 210 with eps 210 gives 0.5.
                            float vi = meanIIP[i] - mi * mi;
                            if (vi < 0f) vi = 0f;
                            float a = vi / (vi + eps);
                            AP[i] = a;
                            BP[i] = mi - a * mi;
                        }
                    }
                });

                // The coefficients are box-averaged a second time, as the guided filter requires,
                // before output = meanA·I + meanB.
                BoxFloatRowMajor(A, meanA, subW, subH, subRadius);
                BoxFloatRowMajor(B, meanB, subW, subH, subRadius);

                if (subsample == 1)
                {
                    Parallel.For(0, h, Workers, y =>
                    {
                        int idx = y * w;
                        fixed (float* srcP = src)
                        fixed (float* dstP = dst)
                        fixed (float* meanAP = meanA)
                        fixed (float* meanBP = meanB)
                        {
                            for (int x = 0; x < w; x++)
                            {
                                int i = idx + x;
                                dstP[i] = meanAP[i] * srcP[i] + meanBP[i];
                            }
                        }
                    });
                    return;
                }

                // Bilinear upsample of half-resolution guided transform.
                // Compute the 4 weights once per x (and the 2 y weights once per
                // y), instead of recomputing all four products per pixel.
                float scaleX = (float)(subW - 1) / Math.Max(1, w - 1);
                float scaleY = (float)(subH - 1) / Math.Max(1, h - 1);
                Parallel.For(0, h, Workers, y =>
                {
                    float vy = y * scaleY;
                    int y0 = Math.Min(subH - 2, (int)vy);
                    float ty = vy - y0;
                    float oty = 1f - ty;
                    int row0 = y0 * subW;
                    int row1 = row0 + subW;
                    int idx0 = y * w;

                    fixed (float* srcP = src)
                    fixed (float* dstP = dst)
                    fixed (float* meanAP = meanA)
                    fixed (float* meanBP = meanB)
                    {
                        for (int x = 0; x < w; x++)
                        {
                            float vx = x * scaleX;
                            int x0 = Math.Min(subW - 2, (int)vx);
                            float tx = vx - x0;
                            float otx = 1f - tx;

                            int i00 = row0 + x0;
                            int i10 = i00 + 1;
                            int i01 = row1 + x0;
                            int i11 = i01 + 1;

                            // The four bilinear weights always sum to 1.
                            float w00 = otx * oty, w10 = tx * oty;
                            float w01 = otx * ty, w11 = tx * ty;

                            float Ai = w00 * meanAP[i00] + w10 * meanAP[i10] +
                                       w01 * meanAP[i01] + w11 * meanAP[i11];
                            float Bi = w00 * meanBP[i00] + w10 * meanBP[i10] +
                                       w01 * meanBP[i01] + w11 * meanBP[i11];

                            int idx = idx0 + x;
                            dstP[idx] = Ai * srcP[idx] + Bi;
                        }
                    }
                });
            }
            finally
            {
                ArrayPool<float>.Shared.Return(subI);
                ArrayPool<float>.Shared.Return(subII);
                ArrayPool<float>.Shared.Return(meanI);
                ArrayPool<float>.Shared.Return(meanII);
                ArrayPool<float>.Shared.Return(A);
                ArrayPool<float>.Shared.Return(B);
                ArrayPool<float>.Shared.Return(meanA);
                ArrayPool<float>.Shared.Return(meanB);
            }
        }

        // =====================================================================
        // Debug / review
        // =====================================================================
        /// <summary>Returns a copy of the cached verified skin mask.</summary>
        public static byte[] GetSkinMask(BitmapSource source)
        {
            // Builds the cache entry if needed. It returns a row-major width×height copy so
            // callers cannot alter the planes the preview reuses.
            var ctx = GetOrBuildPreviewContext(source);
            var copy = new byte[ctx.VerifiedSkin.Length];
            Buffer.BlockCopy(ctx.VerifiedSkin, 0, copy, 0, copy.Length);
            return copy;
        }

        /// <summary>
        /// Diagnostic overlay: tints detected skin magenta.
        /// </summary>
        public static BitmapSource CreateSkinMaskPreview(BitmapSource source)
        {
            // Blends the cached pixels toward a fixed magenta, with opacity up to 50% scaled by
            // skin weight. Example: weight 255 and blue 100 give 50 + 75 = 125; weight 0 leaves
            // the pixel alone.
            var ctx = GetOrBuildPreviewContext(source);
            int w = ctx.Width, h = ctx.Height, stride = ctx.Stride;
            int total = stride * h;

            // The cached pixels are copied into a pooled buffer, so the overlay never alters
            // SrcBgra.
            var arr = ArrayPool<byte>.Shared.Rent(total);
            try
            {
                Buffer.BlockCopy(ctx.SrcBgra, 0, arr, 0, total);
                var mask = ctx.VerifiedSkin;

                Parallel.For(0, h, Workers, y =>
                {
                    int row = y * stride;
                    int mrow = y * w;
                    for (int x = 0; x < w; x++)
                    {
                        byte m = mask[mrow + x];
                        if (m == 0) continue;
                        float a = 0.5f * (m * (1f / 255f));
                        float ia = 1f - a;
                        int o = row + x * 4;
                        // magenta overlay
                        arr[o] = Byte(arr[o] * ia + 150f * a);
                        arr[o + 1] = Byte(arr[o + 1] * ia + 70f * a);
                        arr[o + 2] = Byte(arr[o + 2] * ia + 240f * a);
                    }
                });

                var res = BitmapSource.Create(w, h, ctx.DpiX, ctx.DpiY,
                                              PixelFormats.Bgra32, null, arr, stride);
                res.Freeze();
                return res;
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(arr);
            }
        }

        // =====================================================================
        // Box-mean primitives: 1 add + 1 sub per sample, no multiply in the
        // row recurrence; hoisted 1/n scale. Column pass is an exact two-pointer
        // running sum.
        //
        // The column pass uses a worker-local accumulator separate of `tmp`,
        // so it never rewrites the row-pass tape — no defensive duplicate buffers.
        // =====================================================================
        private static unsafe void BoxByteRowMajor(byte[] source, byte[] dst, int w, int h, int radius)
        {
            // Separable box mean with edge replication. Each pass divides by the one-dimensional
            // window 2r+1 and rounds to a byte. The row pass writes into tmp, and the column pass
            // reads tmp and writes dst, so source and dst are never written during their own pass.
            int pixelCount = w * h;
            byte[] tmp = ArrayPool<byte>.Shared.Rent(pixelCount);
            int windowSize = radius * 2 + 1;
            // Fixed-point 1/n, truncated. For radius 1, n=3 and invScale=21845; a full window of
            // 255s gives (765·21845 + 32768)>>16 = 255.
            int invScale = 65536 / windowSize;
            int wMinus1 = w - 1;
            int hMinus1 = h - 1;

            try
            {
                // Row pass: 1 add + 1 sub per sample.
                Parallel.For(0, h, Workers, y =>
                {
                    fixed (byte* srcP = source, tmpP = tmp)
                    {
                        byte* srcRow = srcP + y * w;
                        byte* dstRow = tmpP + y * w;

                        // The first window repeats the edge pixel for positions before 0. At
                        // radius 2 and x=0, srcRow[0] counts three times.
                        int sum = 0;
                        for (int i = -radius; i <= radius; i++)
                            sum += srcRow[i < 0 ? 0 : (i > wMinus1 ? wMinus1 : i)];

                        for (int x = 0; x < w; x++)
                        {
                            // The value is written before the window slides, so dstRow[x] uses the
                            // window centered on x.
                            dstRow[x] = (byte)((sum * invScale + 32768) >> 16);
                            int addX = x + radius + 1;
                            int remX = x - radius;
                            sum += srcRow[addX > wMinus1 ? wMinus1 : addX] -
                                   srcRow[remX < 0 ? 0 : remX];
                        }
                    }
                });

                // Column pass: locality kept, no read/write aliasing on `tmp`.
                int workerCount = Math.Min(h, Math.Max(1, Workers.MaxDegreeOfParallelism));
                int bandHeight = (h + workerCount - 1) / workerCount;

                Parallel.For(0, workerCount, Workers, band =>
                {
                    int firstY = band * bandHeight;
                    int lastY = Math.Min(h, firstY + bandHeight);
                    if (firstY >= lastY)
                        return;

                    // Pooled arrays can hold old values and be longer than w, so only the first w
                    // entries are cleared and used.
                    int[] sums = ArrayPool<int>.Shared.Rent(w);
                    try
                    {
                        Array.Clear(sums, 0, w);

                        fixed (byte* tmpP = tmp, dstP = dst)
                        fixed (int* sumsP = sums)
                        {
                            // Primes the column sums with the window centered on the band's first
                            // row, clamping rows above 0 or below the last row.
                            for (int k = -radius; k <= radius; k++)
                            {
                                int sy = firstY + k;
                                if (sy < 0) sy = 0;
                                else if (sy > hMinus1) sy = hMinus1;

                                byte* row = tmpP + sy * w;
                                for (int x = 0; x < w; x++)
                                    sumsP[x] += row[x];
                            }

                            for (int y = firstY; y < lastY; y++)
                            {
                                byte* dstRow = dstP + y * w;
                                int addY = y + radius + 1;
                                if (addY > hMinus1) addY = hMinus1;
                                int remY = y - radius;
                                if (remY < 0) remY = 0;

                                byte* addRow = tmpP + addY * w;
                                byte* remRow = tmpP + remY * w;
                                for (int x = 0; x < w; x++)
                                {
                                    int vSum = sumsP[x];
                                    dstRow[x] = (byte)((vSum * invScale + 32768) >> 16);
                                    sumsP[x] = vSum + addRow[x] - remRow[x];
                                }
                            }
                        }
                    }
                    finally
                    {
                        ArrayPool<int>.Shared.Return(sums);
                    }
                });
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(tmp);
            }
        }

        private static unsafe void BoxFloatRowMajor(float[] source, float[] dst, int w, int h, int radius)
        {
            int pixelCount = w * h;
            float[] tmp = ArrayPool<float>.Shared.Rent(pixelCount);
            // Same scheme as the byte version, but kept in float, so there is no rounding between
            // the row and column passes.
            float invCount = 1f / (radius * 2 + 1);
            int wMinus1 = w - 1;
            int hMinus1 = h - 1;

            try
            {
                Parallel.For(0, h, Workers, y =>
                {
                    fixed (float* srcP = source, tmpP = tmp)
                    {
                        float* srcRow = srcP + y * w;
                        float* dstRow = tmpP + y * w;

                        float sum = 0f;
                        for (int i = -radius; i <= radius; i++)
                            sum += srcRow[i < 0 ? 0 : (i > wMinus1 ? wMinus1 : i)];

                        for (int x = 0; x < w; x++)
                        {
                            dstRow[x] = sum * invCount;
                            int addX = x + radius + 1;
                            int remX = x - radius;
                            sum += srcRow[addX > wMinus1 ? wMinus1 : addX] -
                                   srcRow[remX < 0 ? 0 : remX];
                        }
                    }
                });

                // Bands mirror the byte version: each band's column sums are independent of the
                // others.
                int workerCount = Math.Min(h, Math.Max(1, Workers.MaxDegreeOfParallelism));
                int bandHeight = (h + workerCount - 1) / workerCount;

                Parallel.For(0, workerCount, Workers, band =>
                {
                    int firstY = band * bandHeight;
                    int lastY = Math.Min(h, firstY + bandHeight);
                    if (firstY >= lastY)
                        return;

                    // Cleared for the same reason as in the byte version: pooled contents are
                    // stale.
                    float[] sums = ArrayPool<float>.Shared.Rent(w);
                    try
                    {
                        Array.Clear(sums, 0, w);

                        fixed (float* tmpP = tmp, dstP = dst)
                        fixed (float* sumsP = sums)
                        {
                            for (int k = -radius; k <= radius; k++)
                            {
                                int sy = firstY + k;
                                if (sy < 0) sy = 0;
                                else if (sy > hMinus1) sy = hMinus1;

                                float* row = tmpP + sy * w;
                                for (int x = 0; x < w; x++)
                                    sumsP[x] += row[x];
                            }

                            for (int y = firstY; y < lastY; y++)
                            {
                                float* dstRow = dstP + y * w;
                                int addY = y + radius + 1;
                                if (addY > hMinus1) addY = hMinus1;
                                int remY = y - radius;
                                if (remY < 0) remY = 0;

                                float* addRow = tmpP + addY * w;
                                float* remRow = tmpP + remY * w;
                                for (int x = 0; x < w; x++)
                                {
                                    float vSum = sumsP[x];
                                    dstRow[x] = vSum * invCount;
                                    sumsP[x] = vSum + addRow[x] - remRow[x];
                                }
                            }
                        }
                    }
                    finally
                    {
                        ArrayPool<float>.Shared.Return(sums);
                    }
                });
            }
            finally
            {
                ArrayPool<float>.Shared.Return(tmp);
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static byte Byte(float value)
        {
            // Adds 0.5 then truncates, then clamps to 0..255. For example 254.6 becomes 255, 300
            // becomes 255, and −3 becomes 0.
            int i = (int)(value + 0.5f);
            return (byte)(i < 0 ? 0 : (i > 255 ? 255 : i));
        }

        /// <summary>
        /// Built once per bitmap in GetOrBuildPreviewContext and only read afterwards. SrcBgra
        /// holds Stride·Height bytes; VerifiedSkin and Lum hold Width·Height bytes, row-major with
        /// Width per row.
        /// </summary>
        private sealed class CachedPreviewContext
        {
            public required byte[] SrcBgra { get; init; }
            public required byte[] VerifiedSkin { get; init; }
            public required byte[] Lum { get; init; }
            public required int Width { get; init; }
            public required int Height { get; init; }
            public required int Stride { get; init; }
            public required double DpiX { get; init; }
            public required double DpiY { get; init; }
        }
    }
}
