/*
 * Runs a capture countdown against a Stopwatch deadline, reports each whole second through tick,
 * and then calls capture unless an abort or cancellation stops it first. The loop polls every 1 to
 * 20 ms, so aborted, captureNow and the token are checked far more often than once a second. An
 * optional preCapture starts on the thread pool once the remaining time drops to
 * preCaptureLeadSeconds, and capture waits for it to finish.
 */
using System.Diagnostics;

namespace LandaLor.Services;

public static class CaptureDeadline
{
    /// <summary>
    /// Returns capture's result, or null whenever aborted is seen; cancellation throws instead.
    /// captureNow ends the countdown early but still goes through the same abort and preCapture
    /// checks.
    /// </summary>
    public static async Task<string?> RunAsync(
        int seconds,
        Action<int> tick,
        Func<bool> aborted,
        Func<Task<string?>> capture,
        CancellationToken token = default,
        Func<Task>? preCapture = null,
        double preCaptureLeadSeconds = 0.8,
        Func<bool>? captureNow = null)
    {
        // Negative seconds count as zero; the deadline is measured in Stopwatch ticks, so changes
        // to the wall clock do not move it.
        long deadline = Stopwatch.GetTimestamp() +
                        (long)Math.Max(0, seconds) * Stopwatch.Frequency;
        int last = -1;
        Task? preCaptureTask = null;
        bool preCaptureTriggered = false;
        // When the whole countdown is no longer than the lead time, preCapture starts at once; its
        // exceptions are swallowed.
        if (seconds <= preCaptureLeadSeconds &&
            preCapture is not null && !preCaptureTriggered)
        {
            preCaptureTriggered = true;
            preCaptureTask = Task.Run(async () =>
            {
                try { await preCapture().ConfigureAwait(false); } catch { }
            }, token);
        }

        while (true)
        {
            token.ThrowIfCancellationRequested();
            if (aborted())
            {
                // After an abort, a running preCapture gets at most 250 ms to finish, and a
                // timeout or failure is ignored.
                if (preCaptureTask is not null)
                    try { await preCaptureTask.WaitAsync(TimeSpan.FromMilliseconds(250)); }
                    catch { }
                return null;
            }
            if (captureNow?.Invoke() == true) break;
            double remaining = (deadline - Stopwatch.GetTimestamp()) /
                               (double)Stopwatch.Frequency;
            if (remaining <= 0) break;
            if (preCapture is not null && !preCaptureTriggered &&
                remaining <= preCaptureLeadSeconds)
            {
                preCaptureTriggered = true;
                preCaptureTask = Task.Run(async () =>
                {
                    try { await preCapture().ConfigureAwait(false); } catch { }
                }, token);
            }
            // Ceiling makes 2.01 s left show as 3, and tick fires only when the shown number
            // changes.
            int secondLeft = (int)Math.Ceiling(remaining);
            if (secondLeft != last)
            {
                last = secondLeft;
                tick(secondLeft);
            }
            // Sleeps between 1 and 20 ms, less as the deadline nears, so the deadline is overshot
            // by at most a small slice.
            await Task.Delay(TimeSpan.FromMilliseconds(
                Math.Clamp(remaining * 1000, 1, 20)), token);
        }

        token.ThrowIfCancellationRequested();
        if (aborted())
        {
            if (preCaptureTask is not null)
                try { await preCaptureTask.WaitAsync(TimeSpan.FromMilliseconds(250)); }
                catch { }
            return null;
        }
        // Unlike the abort path, the capture path waits for preCapture with no time limit.
        if (preCaptureTask is not null)
            try { await preCaptureTask; } catch { }
        token.ThrowIfCancellationRequested();
        // Abort is checked again because waiting for preCapture may have taken time.
        if (aborted())
            return null;
        // tick(0) is always sent just before capture, including when captureNow cut the countdown
        // short.
        tick(0);
        return await capture();
    }
}
