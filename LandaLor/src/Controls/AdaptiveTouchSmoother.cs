/*
 * Smooths touch-drawn strokes with an exponential moving average whose weight grows with finger
 * speed, and chooses a lift-off point that can roll back a small final drift. Reset starts a
 * stroke, Filter is called per move and returns the smoothed point, and GetStableLiftOffPoint is
 * called on release. All three share the last raw point, the stroke start time and a rolling
 * history of raw samples. Timestamps default to GetTimestampMs, so times passed in explicitly must
 * use the same Stopwatch timebase. Calling Filter before any Reset starts a stroke implicitly.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;

namespace LandaLor.Controls;

/// <summary>
/// Адаптивное сглаживание тач-ввода: EMA с динамическим α, который
/// снижает jitter при медленном касании, но не задерживает точку при
/// быстром drag'е.
///
/// Параметры:
///   - MinAlpha = 0,78  → α при скорости ≤ SlowSpeedPxPerSec
///   - MaxAlpha = 0,99  → α при скорости ≥ FastSpeedPxPerSec
///   - SlowSpeedPxPerSec = 30 px/s
///   - FastSpeedPxPerSec = 240 px/s
///
/// Одно умножение и сложение per move.
/// </summary>
public sealed class AdaptiveTouchSmoother
{
    /// <summary>
    /// Alpha is the weight given to the new raw point: 0.78 keeps 22% of the previous filtered
    /// point at slow speed, while 0.99 nearly follows the raw input at fast speed.
    /// </summary>
    public double MinAlpha { get; set; } = 0.78;
    public double MaxAlpha { get; set; } = 0.99;
    public double SlowSpeedPxPerSec { get; set; } = 30.0;
    public double FastSpeedPxPerSec { get; set; } = 240.0;

    private Point _filtered;
    private Point _lastRaw;
    private long _lastTimeMs;
    private long _startTimeMs;
    private bool _initialized;

    // Short rolling history of raw points (up to 24), used to pick a
    // stable lift-off point.
    private readonly List<TimedPoint> _history = new List<TimedPoint>(16);

    private readonly struct TimedPoint
    {
        public readonly long TimeMs;
        public readonly Point Pos;
        public TimedPoint(long timeMs, Point pos) { TimeMs = timeMs; Pos = pos; }
    }

    /// <summary>
    /// A negative nowMs means the clock is read at the time of the call.
    /// </summary>
    public void Reset(Point initialPoint, long nowMs = -1)
    {
        if (nowMs < 0) nowMs = GetTimestampMs();
        _filtered = initialPoint;
        _lastRaw = initialPoint;
        _startTimeMs = nowMs;
        _lastTimeMs = nowMs;
        _initialized = true;

        _history.Clear();
        _history.Add(new TimedPoint(nowMs, initialPoint));
    }

    public Point Filter(Point rawPoint, long nowMs = -1)
    {
        if (nowMs < 0) nowMs = GetTimestampMs();
        if (!_initialized)
        {
            Reset(rawPoint, nowMs);
            return rawPoint;
        }

        // dt has a 4 ms floor, so repeated or backward timestamps give neither a division by zero
        // nor a negative speed.
        double dt = Math.Max(0.004, (nowMs - _lastTimeMs) / 1000.0);
        double dx = rawPoint.X - _lastRaw.X;
        double dy = rawPoint.Y - _lastRaw.Y;
        double dist = Math.Sqrt(dx * dx + dy * dy);
        double speed = dist / dt; // px/s

        // Speed maps linearly onto [0,1] between the slow and fast thresholds; 135 px/s with the
        // defaults gives t = 105/210 = 0.5 and alpha = 0.78 + 0.21 × 0.5 = 0.885. The divisor
        // floor of 1 avoids dividing by zero when the thresholds are equal or reversed.
        double t = (speed - SlowSpeedPxPerSec)
                 / Math.Max(1.0, FastSpeedPxPerSec - SlowSpeedPxPerSec);
        t = Math.Clamp(t, 0.0, 1.0);
        double alpha = MinAlpha + (MaxAlpha - MinAlpha) * t;

        _filtered = new Point(
            _filtered.X + alpha * (rawPoint.X - _filtered.X),
            _filtered.Y + alpha * (rawPoint.Y - _filtered.Y));

        _lastRaw = rawPoint;
        _lastTimeMs = nowMs;

        // The history stores raw, not filtered, points, and the oldest is dropped once there are
        // more than 24.
        _history.Add(new TimedPoint(nowMs, rawPoint));
        if (_history.Count > 24)
            _history.RemoveAt(0);

        return _filtered;
    }

    /// <summary>
    /// Lift-off coordinate that accounts for touch-controller reporting
    /// latency on the tail of the stroke.
    ///
    /// When the trailing samples before the stable sample stay within
    /// 1.2 px of it, and the last sample drifted only slightly away,
    /// roll back to the stable sample instead of the last raw point.
    /// </summary>
    /// <param name="releaseMs">Timestamp of the release event. Derived from
    /// the stopwatch, not from any event property, so it matches the
    /// timebase used by Filter().</param>
    /// <param name="rollbackWindowMs">How far back to look for a stable
    /// sample, clamped to 15–35 ms.</param>
    /// <param name="maxJitterPx">Max spatial delta between the stable
    /// sample and the trailing sample for the rollback to kick in.</param>
    public Point GetStableLiftOffPoint(long releaseMs = -1,
                                       long rollbackWindowMs = 25,
                                       double maxJitterPx = 6.0)
    {
        if (!_initialized || _history.Count == 0) return _lastRaw;
        if (releaseMs < 0) releaseMs = GetTimestampMs();

        const long MIN_HOLD_MS = 160;
        const double MAX_SQUIGGLE_PX = 1.2;
        // Strokes held under 160 ms, or with fewer than 5 samples, return the last raw point
        // unchanged.
        if (releaseMs - _startTimeMs < MIN_HOLD_MS) return _lastRaw;
        if (_history.Count < 5) return _lastRaw;

        var lastEntry = _history[^1];
        // With the window clamped to 15–35 ms, a release at 1000 with the default 25 gives target
        // 975 and tailFrom 930.
        long target = releaseMs - Math.Clamp(rollbackWindowMs, 15, 35);
        long tailFrom = target - 45;

        // The stable sample is the newest one taken at or before target.
        int stableIdx = -1;
        for (int i = _history.Count - 1; i >= 0; i--)
        {
            if (_history[i].TimeMs <= target)
            {
                stableIdx = i;
                break;
            }
        }

        // Index 0 leaves no earlier samples to confirm the finger had settled, so no rollback
        // happens; -1 means every sample is newer than target.
        if (stableIdx <= 0) return _lastRaw;

        var stable = _history[stableIdx];
        double dx = lastEntry.Pos.X - stable.Pos.X;
        double dy = lastEntry.Pos.Y - stable.Pos.Y;
        double jitter = Math.Sqrt(dx * dx + dy * dy);
        // Rollback needs the last sample to lie more than 0.5 px and at most maxJitterPx from the
        // stable one; outside that range the last raw point is returned.
        if (jitter <= 0.5 || jitter > maxJitterPx) return _lastRaw;

        double maxTailDelta = 0;
        bool sawTail = false;
        // Tail samples from tailFrom up to the stable one must all lie within 1.2 px of it, and at
        // least one must exist, before the stable point is used.
        for (int i = stableIdx - 1; i >= 0; i--)
        {
            if (_history[i].TimeMs < tailFrom) break;
            sawTail = true;
            double tx = stable.Pos.X - _history[i].Pos.X;
            double ty = stable.Pos.Y - _history[i].Pos.Y;
            double delta = Math.Sqrt(tx * tx + ty * ty);
            if (delta > maxTailDelta) maxTailDelta = delta;
        }

        if (sawTail && maxTailDelta <= MAX_SQUIGGLE_PX)
            return stable.Pos;
        return _lastRaw;
    }

    public static long GetTimestampMs()
    {
        // Multiplying before dividing keeps millisecond precision instead of truncating to whole
        // seconds.
        return Stopwatch.GetTimestamp() * 1000L / Stopwatch.Frequency;
    }
}
