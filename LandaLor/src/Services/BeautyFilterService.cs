/*
 * Retouches photos in the background and caches each result as a JPEG beside the original or in a
 * chosen folder. ProcessPhotoAsync builds a content key from the full path, a size-and-write-time
 * stamp, the settings and the output folder. It then reuses a finished file or a running job for
 * that key, or else queues a job that loads and orients the image with LoadBitmap, filters it
 * through ApplyBeauty and writes the result. A one-slot semaphore runs jobs one at a time, Latest
 * lets GetProcessedOrOriginal swap in the newest result, and ResetSessionCache bumps a generation
 * counter so queued jobs from an earlier session give back the original untouched.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using LandaLor;

namespace LandaLor.Services
{
    public static class BeautyFilterService
    {
        /// <summary>
        /// Session counter captured by each request and checked again inside its job;
        /// ResetSessionCache increments it so stale jobs return the original path instead of
        /// writing a file.
        /// </summary>
        private static int _generation;

        /// <summary>
        /// Converts the 0 to 100 slider values to fractions before calling the filter, e.g. 30
        /// becomes 0.3f and 50 becomes 0.5f.
        /// </summary>
        public static BitmapSource ApplyBeauty(
            BitmapSource source,
            int smoothIntensity = 30,
            int brightenIntensity = 20,
            int blemishIntensity = 50,
            bool smoothEnabled = true,
            bool brightenEnabled = true,
            bool blemishEnabled = true,
            int contourIntensity = 0,
            bool contourEnabled = false,
            int smileEyesIntensity = 0,
            bool smileEyesEnabled = false)
        {
            return GpuPixelBeautyFilter.Apply(source,
                smoothIntensity / 100.0f,
                brightenIntensity / 100.0f,
                blemishIntensity / 100.0f,
                smoothEnabled,
                brightenEnabled,
                blemishEnabled,
                -1f,
                0f,
                false,
                0f,
                false);
        }
        /// <summary>
        /// Same percent-to-fraction conversion as ApplyBeauty, routed to the filter's preview entry
        /// point, and only the three core effects are taken.
        /// </summary>
        public static BitmapSource ApplyBeautyPreviewFast(
            BitmapSource source,
            int smoothIntensity = 30,
            int brightenIntensity = 20,
            int blemishIntensity = 50,
            bool smoothEnabled = true,
            bool brightenEnabled = true,
            bool blemishEnabled = true)
        {
            return GpuPixelBeautyFilter.ApplyPreviewFast(source, smoothIntensity / 100f, brightenIntensity / 100f, blemishIntensity / 100f, smoothEnabled, brightenEnabled, blemishEnabled);
        }

        /// <summary>
        /// One-slot gate: jobs for different keys still run strictly one after another, so only one
        /// photo is decoded and filtered at a time.
        /// </summary>
        private static readonly SemaphoreSlim Worker = new(1, 1);
        /// <summary>
        /// Jobs by content key. The Lazy wrapper means that when two callers race in GetOrAdd, only
        /// the stored instance's Value is read, so only one Task.Run starts.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Lazy<Task<string>>> Jobs = new();
        /// <summary>
        /// Newest stamp and job for each full original path, compared ignoring case;
        /// GetProcessedOrOriginal reads it.
        /// </summary>
        private static readonly ConcurrentDictionary<string, (string Stamp, Task<string> Job)> Latest = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// File size and last-write ticks joined by a colon, e.g. a 2048-byte file gives "2048:"
        /// followed by its ticks. Editing the file changes the stamp, and with it the key and cache
        /// validity. FileInfo.Length throws if the file has vanished.
        /// </summary>
        private static string Stamp(string path)
        {
            var info = new FileInfo(path);
            return info.Length + ":" + info.LastWriteTimeUtc.Ticks;
        }

        /// <summary>
        /// Resolves to the retouched file path. It resolves to originalPath when there is nothing
        /// to do, when the source changed or when the session was reset before the job ran.
        /// Failures inside the job surface as InvalidOperationException.
        /// </summary>
        public static Task<string> ProcessPhotoAsync(
            string originalPath, int smoothIntensity, int brightenIntensity, int blemishIntensity,
            bool smoothEnabled, bool brightenEnabled, bool blemishEnabled,
            string customOutputDir = null)
        {
            // A missing file, or every effect disabled or at zero or below, returns the original
            // at once without touching any cache.
            if (!File.Exists(originalPath) ||
                ((!smoothEnabled || smoothIntensity <= 0) &&
                 (!brightenEnabled || brightenIntensity <= 0) &&
                 (!blemishEnabled || blemishIntensity <= 0)))
                return Task.FromResult(originalPath);
            // Files that already carry the retouched marker are never filtered a second time.
            if (originalPath.Contains("_retouched_", StringComparison.OrdinalIgnoreCase))
                return Task.FromResult(originalPath);

            // Normalizing both paths first keeps the key and the Latest entry identical however
            // the caller spelled the path.
            originalPath = Path.GetFullPath(originalPath);
            customOutputDir = Path.GetFullPath(customOutputDir ?? Path.GetDirectoryName(originalPath)!);
            var stamp = Stamp(originalPath);
            // Recipe of version tag, upper-cased path, stamp, all six settings and output folder,
            // so any change yields another file name. The first 20 hex characters of its SHA-256
            // become the key, e.g. photo.jpg becomes photo_retouched_ plus 20 hex characters plus
            // .jpg.
            var recipe = $"v9-guided-pro|{originalPath.ToUpperInvariant()}|{stamp}|{smoothIntensity},{brightenIntensity},{blemishIntensity},{smoothEnabled},{brightenEnabled},{blemishEnabled}|{customOutputDir}";
            var key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(recipe))).Substring(0, 20);
            var expected = Path.Combine(customOutputDir, Path.GetFileNameWithoutExtension(originalPath) + "_retouched_" + key + ".jpg");
            try
            {
                // A non-empty file under the expected name is a finished earlier result and is
                // returned with no new work; an I/O error while checking falls through to a new
                // job.
                if (File.Exists(expected) &&
                    new FileInfo(expected).Length > 0)
                {
                    var ready = Task.FromResult(expected);
                    Latest[originalPath] = (stamp, ready);
                    return ready;
                }
            }
            catch { }

            // Captured now so the job can tell whether ResetSessionCache ran while it waited on
            // Worker.
            var generation = _generation;
            // GetOrAdd on the key joins an identical request already queued or running instead of
            // starting a second one.
            var lazy = Jobs.GetOrAdd(key, unusedKey => new Lazy<Task<string>>(() => Task.Run(async () =>
            {
                await Worker.WaitAsync().ConfigureAwait(false);
                string temporary = null;
                try
                {
                    // Checked before loading and again after filtering, because the wait and the
                    // filter can take long. A reset, deletion or edit of the source ends the job
                    // with the original path and no output.
                    if (generation != _generation || !File.Exists(originalPath) || Stamp(originalPath) != stamp)
                        return originalPath;
                    var source = LoadBitmap(originalPath);
                    var filtered = ApplyBeauty(source, smoothIntensity, brightenIntensity, blemishIntensity, smoothEnabled, brightenEnabled, blemishEnabled, 0, false, 0, false);
                    if (generation != _generation || !File.Exists(originalPath) || Stamp(originalPath) != stamp)
                        return originalPath;
                    // Write to a per-request temporary path and then promote it, so
                    // overlapping requests never expose a half-written result file.
                    var dir = customOutputDir ?? Path.GetDirectoryName(originalPath)!;
                    // Makes sure the output folder exists, since customOutputDir may name a folder
                    // that was never created.
                    Directory.CreateDirectory(dir);
                    var final = Path.Combine(dir, Path.GetFileNameWithoutExtension(originalPath) + "_retouched_" + key + ".jpg");
                    temporary = final + "." + Guid.NewGuid().ToString("N") + ".tmp";
                    var encoder = new JpegBitmapEncoder { QualityLevel = 96 };
                    encoder.Frames.Add(BitmapFrame.Create(filtered));
                    using (var output = File.Create(temporary)) encoder.Save(output);
                    // Overwrite is allowed so a file left under the same key by an earlier or
                    // concurrent job is replaced.
                    File.Move(temporary, final, true);
                    return final;
                }
                catch (Exception ex)
                {
                    // A failed job is dropped from the cache so a later request can retry.
                    Jobs.TryRemove(key, out _);
                    // The wrapper appends the inner message and keeps the inner exception for
                    // callers.
                    throw new InvalidOperationException("Không thể hoàn tất làm đẹp; ảnh gốc vẫn được giữ nguyên. " + ex.Message, ex);
                }
                finally
                {
                    // The temporary file is deleted only if it still exists, i.e. when the job
                    // failed before the move. Releasing here pairs with WaitAsync, so a failing
                    // job never blocks later ones.
                    if (temporary != null && File.Exists(temporary)) { try { File.Delete(temporary); } catch { } }
                    Worker.Release();
                }
            })));
            // The first read of Value starts the job; later callers with the same key get the same
            // task.
            var job = lazy.Value;
            Latest[originalPath] = (stamp, job);
            // Trimming only starts past 64 entries and drops finished jobs other than the current
            // one. Running jobs are kept, so the count can stay above 64.
            if (Jobs.Count > 64)
                foreach (var old in Jobs.ToArray())
                    if (old.Key != key && old.Value.IsValueCreated && old.Value.Value.IsCompleted)
                        Jobs.TryRemove(old.Key, out _);
            // Same trimming for Latest: completed entries for other originals go, and the current
            // original is kept.
            if (Latest.Count > 64)
                foreach (var old in Latest.ToArray())
                    if (!string.Equals(old.Key, originalPath, StringComparison.OrdinalIgnoreCase) && old.Value.Job.IsCompleted)
                        Latest.TryRemove(old.Key, out _);
            return job;
        }

        /// <summary>
        /// Forwards to the main overload with the same core settings and output folder.
        /// </summary>
        public static Task<string> ProcessPhotoAsync(string originalPath, int smoothIntensity, int brightenIntensity, int blemishIntensity, bool smoothEnabled, bool brightenEnabled, bool blemishEnabled, int contourIntensity, bool contourEnabled, int smileEyesIntensity, bool smileEyesEnabled, string customOutputDir = null)
        {
            return ProcessPhotoAsync(originalPath, smoothIntensity, brightenIntensity, blemishIntensity, smoothEnabled, brightenEnabled, blemishEnabled, customOutputDir);
        }

        /// <summary>
        /// Fire-and-forget warm-up: starts or joins the same cached job as ProcessPhotoAsync, so a
        /// later call with identical settings finds it done. Errors are only traced.
        /// </summary>
        public static void PreprocessPhotoAsync(
            string originalPath, int smoothIntensity, int brightenIntensity, int blemishIntensity,
            bool smoothEnabled, bool brightenEnabled, bool blemishEnabled,
            string customOutputDir = null)
        {
            _ = ObservePreprocessingAsync(ProcessPhotoAsync(originalPath, smoothIntensity,
                brightenIntensity, blemishIntensity, smoothEnabled, brightenEnabled,
                blemishEnabled, customOutputDir));
        }

        public static void PreprocessPhotoAsync(string originalPath, int smoothIntensity, int brightenIntensity, int blemishIntensity, bool smoothEnabled, bool brightenEnabled, bool blemishEnabled, int contourIntensity, bool contourEnabled, int smileEyesIntensity, bool smileEyesEnabled, string customOutputDir = null)
        {
            PreprocessPhotoAsync(originalPath, smoothIntensity, brightenIntensity, blemishIntensity, smoothEnabled, brightenEnabled, blemishEnabled, customOutputDir);
        }

        /// <summary>
        /// Awaiting here observes the task's exception, so it is traced instead of going
        /// unobserved.
        /// </summary>
        private static async Task ObservePreprocessingAsync(Task<string> job)
        {
            try { await job.ConfigureAwait(false); }
            catch (Exception ex) { Trace.WriteLine(ex.Message); }
        }

        /// <summary>
        /// Returns the newest cached result only when the source still has the same stamp, the job
        /// completed successfully and its output file exists, else the given path. The result can
        /// equal the original when the job returned it.
        /// </summary>
        public static string GetProcessedOrOriginal(string path)
        {
            if (File.Exists(path) && Latest.TryGetValue(Path.GetFullPath(path), out var current) &&
                current.Stamp == Stamp(path) && current.Job.IsCompletedSuccessfully && File.Exists(current.Job.Result))
                return current.Job.Result;
            return path;
        }
        /// <summary>
        /// The generation is bumped first so queued jobs bail out. Files already written stay on
        /// disk, and ProcessPhotoAsync's file check will reuse them.
        /// </summary>
        public static void ResetSessionCache()
        {
            Interlocked.Increment(ref _generation);
            Jobs.Clear();
            Latest.Clear();
        }

        /// <summary>
        /// Decodes once to read size and EXIF orientation, then again scaled so the long edge is at
        /// most maxLongEdge. It returns a frozen bitmap turned or mirrored upright.
        /// </summary>
        private static BitmapSource LoadBitmap(string path, int maxLongEdge = 2400)
        {
            int exifOrientation = 1, sourceWidth = 0, sourceHeight = 0;
            // Metadata probe only; if it fails, orientation stays 1 and size 0, and the main
            // decode still runs.
            try
            {
                using FileStream input = new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                var decoder = BitmapDecoder.Create(input,
                    BitmapCreateOptions.DelayCreation | BitmapCreateOptions.IgnoreColorProfile,
                    BitmapCacheOption.None);
                if (decoder.Frames.Count > 0)
                {
                    var source = decoder.Frames[0];
                    sourceWidth = source.PixelWidth;
                    sourceHeight = source.PixelHeight;
                    if (source.Metadata is BitmapMetadata metadata && metadata.ContainsQuery("System.Photo.Orientation") &&
                        metadata.GetQuery("System.Photo.Orientation") is ushort value) exifOrientation = value;
                }
            }
            catch { }

            using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.CreateOptions = BitmapCreateOptions.IgnoreColorProfile | BitmapCreateOptions.PreservePixelFormat;
            // Only one decode dimension is set so the aspect ratio is kept. For 3000x4000 the
            // height becomes 2400, about 1800 wide; for 4000x3000 the width becomes 2400; for an
            // unknown size the width is set to 2400.
            if (maxLongEdge > 0)
            {
                if (sourceHeight > sourceWidth && sourceHeight > maxLongEdge)
                    bitmap.DecodePixelHeight = maxLongEdge;
                else if (sourceWidth == 0 || sourceWidth > maxLongEdge)
                    bitmap.DecodePixelWidth = maxLongEdge;
            }
            // OnLoad reads the whole stream during EndInit, so the using can close it afterwards,
            // and Freeze lets the bitmap leave the worker thread.
            bitmap.StreamSource = stream; bitmap.EndInit(); bitmap.Freeze();
            // Maps EXIF orientation values 2 to 8 to the flip or rotation that displays the image
            // upright; 1 or any other value leaves it as decoded.
            Transform transform = exifOrientation switch
            {
                2 => new ScaleTransform(-1, 1), 3 => new RotateTransform(180), 4 => new ScaleTransform(1, -1),
                5 => CreateFlipRotate(-1, 1, 270), 6 => new RotateTransform(90), 7 => CreateFlipRotate(-1, 1, 90),
                8 => new RotateTransform(270), _ => null
            };
            if (transform == null) return bitmap;
            var oriented = new TransformedBitmap(bitmap, transform);
            oriented.Freeze();
            return oriented;
        }

        /// <summary>
        /// Scale first, then rotate, because the group applies its children in order.
        /// </summary>
        private static TransformGroup CreateFlipRotate(double sx, double sy, double angle)
        {
            var group = new TransformGroup();
            group.Children.Add(new ScaleTransform(sx, sy));
            group.Children.Add(new RotateTransform(angle));
            group.Freeze(); return group;
        }

    }
}
