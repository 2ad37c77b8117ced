/*
 * Moves camera live-view frames from a byte slot to the screen in two stages: a thread-pool worker
 * decodes pending bytes into frozen bitmaps and publishes the latest, and a Render-priority
 * dispatcher callback shows it. Interlocked flags keep at most one worker and one queued render,
 * and each stage re-checks _capturePresentation.Accepts so frames with a stale ticket are dropped.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace LandaLor;

public partial class MainWindow
{
    /// <summary>
    /// The newest undecoded frame and the newest decoded one, each with its presentation ticket;
    /// the two flags keep at most one decode worker and one queued render.
    /// </summary>
    private PendingLiveFrame? _pendingLiveViewFrameData;
    private DecodedLiveFrame? _latestDecodedLiveFrame;
    private int _liveViewWorkerRunning;
    private int _uiRenderPending;
    /// <summary>
    /// True while PreviewImage holds a still, which live frames must not replace.
    /// </summary>
    private bool _isPreviewImageActive;
    /// <summary>
    /// While set, frames are decoded whatever the screen, and the first one completes it.
    /// </summary>
    private TaskCompletionSource<BitmapImage>? _firstBoothFrame;

    // Drains queued live-view frames on a worker thread, decodes the newest
    // accepted one and hands it to the UI thread for display.
    private void ProcessPendingLiveViewFrames()
    {
        try
        {
            while (true)
            {
                // Taking the slot and nulling it in one atomic step means each stored frame is
                // taken by exactly one pass.
                var pending = Interlocked.Exchange(ref _pendingLiveViewFrameData, null);
                if (pending == null || pending.Bytes.Length == 0)
                    break;

                // Checked before decoding so rejected frames cost no decode work.
                if (!_capturePresentation.Accepts(pending.Ticket) || _isPreviewImageActive)
                    continue;

                BitmapImage bitmap = null;
                try
                {
                    using (var stream = new MemoryStream(pending.Bytes, 0, pending.Bytes.Length, false, true))
                    {
                        bitmap = new BitmapImage();
                        bitmap.BeginInit();
                        // OnLoad reads all pixels during EndInit, so the stream can be disposed
                        // right after; DecodePixelWidth 1280 scales the decode to that width,
                        // keeping height in proportion.
                        bitmap.CacheOption = BitmapCacheOption.OnLoad;
                        bitmap.DecodePixelWidth = 1280;
                        bitmap.StreamSource = stream;
                        bitmap.EndInit();
                        // Freezing lets a bitmap made on this worker thread be used on the UI
                        // thread.
                        bitmap.Freeze();
                    }
                }
                catch
                {
                    bitmap = null;
                }

                if (bitmap == null)
                    continue;

                // The session may have moved on while decoding.
                if (!_capturePresentation.Accepts(pending.Ticket) || _isPreviewImageActive)
                    continue;

                Volatile.Write(ref _latestDecodedLiveFrame, new DecodedLiveFrame(bitmap, pending.Ticket));
                // TrySetResult completes only once, so only the first published frame reaches
                // _firstBoothFrame.
                _firstBoothFrame?.TrySetResult(bitmap);

                // Only the 0-to-1 transition queues a render; while one is pending, newer frames
                // just replace _latestDecodedLiveFrame and that render picks up the newest.
                if (Interlocked.CompareExchange(ref _uiRenderPending, 1, 0) == 0)
                {
                    Dispatcher.BeginInvoke(DispatcherPriority.Render,
                        new Action(() => RenderLatestLiveFrame(allowFollowUp: true)));
                }
            }
        }
        catch
        {
        }
        finally
        {
            Interlocked.Exchange(ref _liveViewWorkerRunning, 0);
            // Clearing the flag before re-checking the slot lets a frame that arrived after the
            // last Exchange still get a worker, and CompareExchange stops two paths from both
            // starting one.
            if (Volatile.Read(ref _pendingLiveViewFrameData) != null &&
                Interlocked.CompareExchange(ref _liveViewWorkerRunning, 1, 0) == 0)
            {
                ThreadPool.QueueUserWorkItem(_ => ProcessPendingLiveViewFrames());
            }
        }
    }

    // Runs on the UI thread. When a newer frame arrived during rendering,
    // one follow-up render is scheduled so it isn't dropped.
    private void RenderLatestLiveFrame(bool allowFollowUp)
    {
        try
        {
            var frame = Volatile.Read(ref _latestDecodedLiveFrame);
            if (frame != null && _capturePresentation.Accepts(frame.Ticket) && PreviewImage == null && _camera.IsConnected)
                LiveViewImage = frame.Bitmap;
        }
        catch
        {
        }
        finally
        {
            // Resetting first lets the worker queue again; e.g. if frame B is published while A is
            // shown, the worker's CompareExchange fails, then the check below sees B differs from
            // _liveViewImage and queues one follow-up.
            Interlocked.Exchange(ref _uiRenderPending, 0);
            if (allowFollowUp)
            {
                var latest = Volatile.Read(ref _latestDecodedLiveFrame);
                if (latest != null &&
                    !ReferenceEquals(latest.Bitmap, _liveViewImage) &&
                    _camera.IsConnected &&
                    _capturePresentation.Accepts(latest.Ticket) &&
                    PreviewImage == null &&
                    Interlocked.CompareExchange(ref _uiRenderPending, 1, 0) == 0)
                {
                    // Passing allowFollowUp false limits the chain to a single extra render.
                    Dispatcher.BeginInvoke(DispatcherPriority.Render,
                        new Action(() => RenderLatestLiveFrame(allowFollowUp: false)));
                }
            }
        }
    }
}
