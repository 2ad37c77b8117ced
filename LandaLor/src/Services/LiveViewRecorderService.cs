/*
 * Records live-view JPEG frames into an MP4 through one shared recorder. StartRecording resets the
 * timing state, creates a bounded queue and starts a background encode loop. AddFrame, called from
 * the live-view thread, thins frames to 25 ms spacing and queues them without waiting, and
 * StopRecordingAsync closes the queue and awaits the loop's resulting path. The loop builds the
 * writer from the first decodable frame and writes each frame only when the next one arrives, so
 * its duration equals the real gap; it holds the last frame at the end. Output goes to a temporary
 * file, which is moved to its final name only after at least three samples were written and the
 * writer completed. The lock guards the session fields, while the tick counters are accessed with
 * Interlocked and Volatile outside it.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace LandaLor.Services
{
    /// <summary>
    /// Service global: rekam video live view dari frame JPG kamera (realtime).
    /// 
    /// STRATEGI ANTI PATAH-PATAH (tanpa banjir frame):
    /// 1. Writer dibuat LAZY — tunggu frame pertama untuk probe resolusi,
    ///    lalu dipakai sekali selama sesi rekam. Tidak ada restart/rotate writer
    ///    per frame (penyebab utama patah-patah).
    /// 2. Producer scan layar hanya TryAdd tanpa blokir: jika queue penuh,
    ///    frame baru dibuang — lebih baik drop di ekspor daripada
    ///    mengusik scan. Timestamp asli tetap disimpan; encoder isi gap
    ///    dengan menahan frame terakhir agar durasi tetap nyata.
    /// 3. Satu buffer NV12 di-reuse antar frame (hindari GC pressure).
    /// 4. Resolusi & bitrate otomatis sesuai kualitas (lihat LiveViewFrameProcessor.ComputeTargetSpec).
    /// </summary>
    public sealed class LiveViewRecorderService
    {
        /// <summary>
        /// Lazy&lt;T&gt; in its default mode creates the single instance once, even when Current is
        /// first read from several threads.
        /// </summary>
        private static readonly Lazy<LiveViewRecorderService> _instance =
            new(() => new LiveViewRecorderService());

        public static LiveViewRecorderService Current => _instance.Value;

        private const int TargetFps = 30;
        /// <summary>
        /// 10_000_000 / 30 truncates to 333_333 hundred-nanosecond units, about 33.3 ms, which is
        /// the nominal hold for one frame.
        /// </summary>
        private const long DefaultFrameDuration100ns = 10_000_000 / TargetFps;
        /// <summary>
        /// Frames closer than 25 ms to the last accepted one are dropped, so at most about 40
        /// frames per second reach the queue.
        /// </summary>
        private const long MinIntervalMs = 25;
        private const long MaxRecordingSeconds = 180;
        /// <summary>
        /// A long gap is written as repeated samples of this size; for example, a 2.5 s gap becomes
        /// 25 writes of 100 ms each.
        /// </summary>
        private const long GapStep100ns = 1_000_000; // ~100 ms
        private const long MaxSingleGapFill100ns = 40_000_000; // 4 detik — cukup panjang utk freeze; sisanya di-skip

        private readonly object _lock = new();
        private bool _isRecording;
        private string? _targetDirectory;
        private string? _sessionId;
        private string _quality = "1080p";
        private bool _mirrorHorizontal;

        /// <summary>
        /// Stopwatch timestamp of the last frame that passed the spacing check; zero means none
        /// yet, so the first frame is never thinned.
        /// </summary>
        private long _lastAcceptedTicks;
        /// <summary>
        /// Stopwatch timestamp taken at StartRecording, which AddFrame uses for the 180-second cap.
        /// </summary>
        private long _recordStartTicks;
        private int _writtenFrameCount;

        /// <summary>
        /// These three objects belong to one session; StopRecordingAsync detaches them under the
        /// lock and disposes the queue and token source only once the encoder task has finished.
        /// </summary>
        private CancellationTokenSource? _workerCts;
        private BlockingCollection<TimestampedFrame>? _frameQueue;
        private Task<string?>? _encoderTask;

        public bool IsRecording
        {
            get { lock (_lock) return _isRecording; }
        }

        /// <summary>
        /// The encoder refreshes this after each write, so it counts filled and held samples rather
        /// than the frames passed to AddFrame.
        /// </summary>
        public int WrittenFrameCount => Volatile.Read(ref _writtenFrameCount);

        /// <summary>
        /// Raised with true after a start and false after a stop, outside the lock; exceptions
        /// thrown by handlers are swallowed.
        /// </summary>
        public event EventHandler<bool>? RecordingStateChanged;

        public void StartRecording(
            string outputDirectory,
            string? sessionId = null,
            string quality = "1080p",
            bool mirrorHorizontal = false)
        {
            // Local copies taken under the lock let the encoder run on values that
            // StopRecordingAsync may later clear from the fields.
            BlockingCollection<TimestampedFrame> queue;
            string targetDir;
            string sid;
            string qual;
            bool mirror;
            CancellationToken token;

            lock (_lock)
            {
                // A second start while already recording is ignored, so the running session and
                // its file continue.
                if (_isRecording) return;

                _isRecording = true;
                _sessionId = string.IsNullOrWhiteSpace(sessionId) ? "session" : sessionId!;
                _quality = string.IsNullOrWhiteSpace(quality) ? "1080p" : quality.Trim();
                _mirrorHorizontal = mirrorHorizontal;

                // A blank directory, or one containing the Documents\video path checked here, is
                // replaced by a "video live view" folder under the application base directory; the
                // encode loop applies the same rule again.
                _targetDirectory = string.IsNullOrWhiteSpace(outputDirectory) ||
                                   outputDirectory.Contains("Documents\\video\\landalor", StringComparison.OrdinalIgnoreCase)
                    ? Path.Combine(AppContext.BaseDirectory, "video live view")
                    : outputDirectory;

                _lastAcceptedTicks = 0;
                _recordStartTicks = Stopwatch.GetTimestamp();
                Volatile.Write(ref _writtenFrameCount, 0);

                // Capacity 120 holds about three seconds of frames at the 40-per-second ceiling;
                // beyond that, TryAdd in AddFrame drops frames.
                _frameQueue = new BlockingCollection<TimestampedFrame>(
                    new ConcurrentQueue<TimestampedFrame>(), boundedCapacity: 120);
                _workerCts = new CancellationTokenSource();
                token = _workerCts.Token;

                queue = _frameQueue;
                targetDir = _targetDirectory;
                sid = _sessionId;
                qual = _quality;
                mirror = _mirrorHorizontal;

                _encoderTask = Task.Run(
                    () => RunRealtimeEncodeLoop(queue!, targetDir, sid, qual, mirror, token),
                    token);
            }

            try { RecordingStateChanged?.Invoke(this, true); }
            catch { }
        }

        /// <summary>
        /// Called from the live-view scan thread: every check returns early instead of waiting, and
        /// only a frame that passes all of them is timestamped and queued.
        /// </summary>
        public void AddFrame(byte[] jpegBytes)
        {
            // Null arrays and arrays shorter than four bytes are ignored.
            if (jpegBytes == null || jpegBytes.Length < 4)
                return;

            BlockingCollection<TimestampedFrame> queue;
            lock (_lock)
            {
                if (!_isRecording || _frameQueue == null || _frameQueue.IsAddingCompleted)
                    return;
                queue = _frameQueue;
            }

            long now = Stopwatch.GetTimestamp();
            long rs = Interlocked.Read(ref _recordStartTicks);
            // Integer division floors the elapsed seconds, so frames are refused once 180 full
            // seconds have passed since StartRecording; the session itself stays open until
            // StopRecordingAsync.
            if (rs > 0 && (now - rs) / Stopwatch.Frequency >= MaxRecordingSeconds)
                return;

            long last = Interlocked.Read(ref _lastAcceptedTicks);
            if (last != 0)
            {
                // For example, with a 10 MHz Stopwatch, 200_000 ticks since the last frame gives
                // 20 ms, which is under the 25 ms minimum, so the frame is dropped.
                double ms = (now - last) * 1000.0 / Stopwatch.Frequency;
                if (ms < MinIntervalMs)
                    return;
            }

            // The time is stored before TryAdd, so a frame dropped because the queue is full still
            // sets the spacing for the next one.
            Interlocked.Exchange(ref _lastAcceptedTicks, now);

            // Non-blocking: kalau queue penuh (penyimpanan lambat / banjir frame),
            // buang frame ini — JANGAN blokir thread scan layar live view.
            try { queue.TryAdd(new TimestampedFrame(jpegBytes, now)); } catch { }
        }

        /// <summary>
        /// Returns the saved MP4 path, or null when not recording, when discarding, or when the
        /// encoder produced no file.
        /// </summary>
        public async Task<string?> StopRecordingAsync(bool discard = false)
        {
            Task<string?>? task;
            BlockingCollection<TimestampedFrame>? q;
            CancellationTokenSource? cts;
            string? pending;

            lock (_lock)
            {
                // Only the first caller proceeds; later calls return null.
                if (!_isRecording) return null;
                _isRecording = false;

                task = _encoderTask;
                q = _frameQueue;
                cts = _workerCts;
                _targetDirectory = null;
                _sessionId = null;
                _encoderTask = null;
                _frameQueue = null;
                _workerCts = null;
            }

            try { RecordingStateChanged?.Invoke(this, false); } catch { }

            // Cancelling first makes the encode loop return null without finalizing, so a
            // discarded session spends no time writing the file.
            if (discard)
            {
                try { cts?.Cancel(); } catch { }
            }

            if (q != null)
            {
                // CompleteAdding ends GetConsumingEnumerable once the queued frames are drained,
                // which lets a kept recording write its remaining frames and finish.
                try { q.CompleteAdding(); } catch { }
            }

            pending = null;
            if (task != null)
            {
                try
                {
                    // Beri waktu encoder menyelesaikan finalize file (max ~10s, atau 1,5s jika discard)
                    var first = await Task.WhenAny(task, Task.Delay(discard ? 1500 : 10_000));
                    // If the encoder has not finished in time, it is cancelled and given another
                    // 1.5 s; its result is used only if it then completed successfully.
                    if (first != task)
                    {
                        try { cts?.Cancel(); } catch { }
                        await Task.WhenAny(task, Task.Delay(1500));
                    }
                    if (task.IsCompletedSuccessfully)
                        pending = task.Result;
                }
                catch { }
            }

            // The queue and token source are disposed only when the encoder is done; a task that
            // is still running keeps using them.
            if (task == null || task.IsCompleted)
            {
                try { q?.Dispose(); } catch { }
                try { cts?.Dispose(); } catch { }
            }

            // A file finalized before the cancel took effect is deleted, so a discarded session
            // leaves no MP4 behind.
            if (discard && !string.IsNullOrEmpty(pending) && File.Exists(pending))
            {
                try { File.Delete(pending); } catch { }
                return null;
            }

            return discard ? null : pending;
        }

        /// <summary>
        /// Runs on a pool thread and returns the final MP4 path, or null on cancel, error, too few
        /// samples or a failed finalize; on every exit, the finally block disposes the writer and
        /// removes the temporary file.
        /// </summary>
        private string? RunRealtimeEncodeLoop(
            BlockingCollection<TimestampedFrame> queue,
            string targetDirectory,
            string sessionId,
            string quality,
            bool mirrorHorizontal,
            CancellationToken token)
        {
            string folder = string.IsNullOrWhiteSpace(targetDirectory) ||
                            targetDirectory.Contains("Documents\\video\\landalor", StringComparison.OrdinalIgnoreCase)
                ? Path.Combine(AppContext.BaseDirectory, "video live view")
                : targetDirectory;

            string sanitized = SanitizeFileName(string.IsNullOrWhiteSpace(sessionId) ? "session" : sessionId);
            string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            string baseFileName = $"GN_LiveView_{sanitized}_{stamp}";
            string finalPath = Path.Combine(folder, $"{baseFileName}.mp4");
            // The temporary name is unique per run and sits in the same folder as the final path,
            // so the closing File.Move stays within one directory.
            string tempPath = Path.Combine(folder, $".tmp_GN_LiveView_{sanitized}_{Guid.NewGuid():N}.mp4");

            MediaFoundationMp4Writer? writer = null;
            var processor = new LiveViewFrameProcessor();
            LiveViewFrameProcessor.TargetSpec target = default;

            long prevTimestamp = 0;
            long lastSampleTime = 0;
            byte[]? lastNv12 = null;
            int lastNv12Len = 0;
            bool haveLast = false;

            try
            {
                Directory.CreateDirectory(folder);

                // Konsumsi frame realtime: produser (attach/scan) selalu bisa TryAdd dulu,
                // encoder memproses di background. Tidak ada blokir di jalur scan.
                foreach (var f in queue.GetConsumingEnumerable(token))
                {
                    if (token.IsCancellationRequested) break;

                    // The writer is created from the first frame whose probed size is at least 16
                    // by 16; smaller or unreadable frames are skipped until one qualifies.
                    if (writer == null)
                    {
                        var (pw, ph) = LiveViewFrameProcessor.ProbeJpegDimensions(f.JpegBytes);
                        if (pw < 16 || ph < 16)
                            continue;
                        target = LiveViewFrameProcessor.ComputeTargetSpec(pw, ph, quality);
                        writer = new MediaFoundationMp4Writer(
                            tempPath, target.Width, target.Height, TargetFps, target.Bitrate, target.QualityPercent);
                        // Using the first frame as time zero gives it presentation time 0 and
                        // makes every later time relative to it.
                        prevTimestamp = f.TimestampTicks;
                    }

                    // Presentation times are in 100 ns units; for example, a frame 2 s after the
                    // first has presentTs 20_000_000.
                    long presentTs = TicksTo100ns(f.TimestampTicks - prevTimestamp);
                    // Batasi durasi (safety) — sejalan dengan batas 180 detik rekam
                    if (presentTs > MaxRecordingSeconds * 10_000_000L)
                        break; // diharapkan tidak tercapai; maks 180 detik

                    // Isi gap waktu antar frame: pegang/tahan frame terakhir (pemanjangan),
                    // sehingga tidak ada jeda berlubang dan durasi file sesuai wall-clock.
                    if (haveLast && lastNv12 != null)
                    {
                        // The previous frame is written only now, with a duration reaching up to
                        // this frame's time, so each frame is shown until the next one replaces
                        // it.
                        long gap = presentTs - lastSampleTime;
                        // A gap under 16 ms, including zero, is written as one nominal
                        // 333_333-unit frame.
                        if (gap < 160_000) gap = DefaultFrameDuration100ns;
                        long fillDur = Math.Min(gap, MaxSingleGapFill100ns);
                        // A fill of up to 150 ms is sent as one sample; longer fills use the
                        // stepped loop below.
                        if (fillDur <= 1_500_000)
                        {
                            writer.WriteNv12Frame(lastNv12, lastNv12Len, lastSampleTime, fillDur);
                        }
                        else
                        {
                            // Kirim bertahap per ~100ms untuk hindari MF reject durasi besar
                            long t = lastSampleTime;
                            long endT = lastSampleTime + fillDur;
                            while (t < endT)
                            {
                                long span = Math.Min(GapStep100ns, endT - t);
                                writer.WriteNv12Frame(lastNv12, lastNv12Len, t, span);
                                t += span;
                            }
                        }
                        Volatile.Write(ref _writtenFrameCount, writer.WrittenFrames);
                        // Jika gap sangat besar (freeze panjang), skip kelebihannya
                        // dengan menggeser referensi waktu — durasi file tetap sebanding
                        // rekaman nyata tanpa membuat write bermenit-menit.
                        if (gap > MaxSingleGapFill100ns)
                        {
                            // Example: a 10 s freeze writes 4 s of the held frame, then over is
                            // 60_000_000 and prevTimestamp moves 6 s forward in Stopwatch ticks,
                            // so the next frame lands right after the 4 s fill.
                            long over = gap - MaxSingleGapFill100ns;
                            // geser baseline agar sampel berikut langsung "now"
                            prevTimestamp += (long)(over * (Stopwatch.Frequency / 10_000_000.0));
                            presentTs = lastSampleTime + MaxSingleGapFill100ns;
                        }
                        lastSampleTime = presentTs;
                    }

                    // When decoding or conversion fails, the held frame stays, and the next gap
                    // runs on from where its fill ended.
                    if (processor.ProcessJpegToNv12(
                            f.JpegBytes,
                            target.Width,
                            target.Height,
                            mirrorHorizontal,
                            target.ApplyUpscaleSharpen,
                            out byte[] nv12,
                            out int len))
                    {
                        // Reuse buffer tersembunyi: salin ke lastNv12 yang dikelola encoder
                        if (lastNv12 == null || lastNv12.Length < len)
                            lastNv12 = new byte[len];
                        // The buffer only grows, so lastNv12Len, not the array length, marks the
                        // valid bytes.
                        Buffer.BlockCopy(nv12, 0, lastNv12, 0, len);
                        lastNv12Len = len;
                        lastSampleTime = presentTs;
                        haveLast = true;
                    }
                }

                // A cancelled run, or one that never received a usable frame, returns null, and
                // the finally block removes any temporary file.
                if (token.IsCancellationRequested || writer == null)
                    return null;

                // Frame terakhir: ditahan ~satu interval agar durasi akhir sesuai
                if (haveLast && lastNv12 != null)
                {
                    writer.WriteNv12Frame(lastNv12, lastNv12Len, lastSampleTime, DefaultFrameDuration100ns);
                    Volatile.Write(ref _writtenFrameCount, writer.WrittenFrames);
                }

                // Fewer than three written samples counts as no recording; the temporary file is
                // deleted in finally.
                if (writer.WrittenFrames < 3)
                    return null;

                // Complete must succeed and the temporary file must exist with a nonzero length
                // before it is moved into place.
                bool complete = writer.Complete();
                writer.Dispose();
                writer = null;

                if (!complete || !File.Exists(tempPath) || new FileInfo(tempPath).Length == 0)
                    return null;

                // A failure in Mp4FastStart.Apply is ignored, and the file is still moved.
                try { Mp4FastStart.Apply(tempPath); } catch { }

                // File.Move without an overwrite flag throws when the target exists, so an
                // existing file with the same name is deleted first.
                if (File.Exists(finalPath))
                {
                    try { File.Delete(finalPath); } catch { }
                }
                File.Move(tempPath, finalPath);
                // Clearing tempPath tells the finally block that no temporary file is left to
                // delete.
                tempPath = string.Empty;
                return finalPath;
            }
            catch (OperationCanceledException) { return null; }
            catch (Exception) { return null; }
            finally
            {
                // Runs on every exit path; after a successful finish, the writer is already null.
                try { writer?.Dispose(); } catch { }
                if (!string.IsNullOrEmpty(tempPath) && File.Exists(tempPath))
                {
                    try { File.Delete(tempPath); } catch { }
                }
            }
        }

        /// <summary>Konversi delta Stopwatch ticks ke unit 100-nanosecond MF (10.000.000 = 1 detik).</summary>
        private static long TicksTo100ns(long deltaTicks)
        {
            // Zero or negative deltas map to 0, so a frame stamped at or before the baseline gets
            // time 0.
            if (deltaTicks <= 0) return 0;
            // Scales by 10_000_000 / Frequency; a delta equal to Stopwatch.Frequency, which is one
            // second, gives 10_000_000.
            double s = deltaTicks * (10_000_000.0 / Stopwatch.Frequency);
            return (long)s;
        }

        private static string SanitizeFileName(string raw)
        {
            // Each character that is invalid in a file name becomes an underscore; for example,
            // "booth:1" becomes "booth_1".
            foreach (var c in Path.GetInvalidFileNameChars())
                raw = raw.Replace(c, '_');
            return raw.Trim();
        }

        /// <summary>
        /// Pairs the JPEG bytes with the Stopwatch timestamp taken in AddFrame, which the encoder
        /// converts to presentation time.
        /// </summary>
        private readonly record struct TimestampedFrame(byte[] JpegBytes, long TimestampTicks);

    }
}
