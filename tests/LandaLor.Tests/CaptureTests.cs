using System.Diagnostics;
using LandaLor.Services;
using Xunit;

namespace LandaLor.Tests;

public class CaptureTests
{
    // One booth shot as RunSmartCaptureWorkflowAsync runs it: the countdown shows each second down to 0,
    // the camera is prepared shortly before the end, and the capture's file comes back.
    [Fact]
    public async Task CountdownTicksDownPreparesThenCaptures()
    {
        var ticks = new List<int>();
        var steps = new List<string>();
        var clock = Stopwatch.StartNew();

        string? path = await CaptureDeadline.RunAsync(
            2,
            ticks.Add,
            () => false,
            () => { steps.Add("capture"); return Task.FromResult<string?>("shot_1.jpg"); },
            default,
            async () => { await Task.Delay(100); lock (steps) steps.Add("prepare"); },
            0.8,
            () => false);

        Assert.Equal("shot_1.jpg", path);
        Assert.Equal([2, 1, 0], ticks);
        Assert.Equal(["prepare", "capture"], steps);
        Assert.True(clock.Elapsed >= TimeSpan.FromSeconds(1.9));
    }

    [Fact]
    public async Task AbortReturnsNullWithoutCapturingAndBeatsCaptureNow()
    {
        int captures = 0;
        Func<Task<string?>> capture = () => { captures++; return Task.FromResult<string?>("x.jpg"); };

        // An Esc during the countdown: aborted turns true after the first tick.
        bool escaped = false;
        var ticks = new List<int>();
        string? midway = await CaptureDeadline.RunAsync(
            5, s => { ticks.Add(s); escaped = true; }, () => escaped, capture);

        // Aborted and capture-now at once: the abort wins.
        string? both = await CaptureDeadline.RunAsync(
            5, _ => { }, () => true, capture, captureNow: () => true);

        Assert.Null(midway);
        Assert.Equal([5], ticks);
        Assert.Null(both);
        Assert.Equal(0, captures);
    }

    [Fact]
    public async Task CaptureNowEndsTheCountdownEarlyButStillWaitsForPrepare()
    {
        var ticks = new List<int>();
        bool prepared = false;
        bool preparedBeforeCapture = false;
        var clock = Stopwatch.StartNew();

        // The whole countdown is no longer than the lead time, so prepare starts at once.
        string? path = await CaptureDeadline.RunAsync(
            0,
            ticks.Add,
            () => false,
            () => { preparedBeforeCapture = prepared; return Task.FromResult<string?>("now.jpg"); },
            preCapture: async () => { await Task.Delay(150); prepared = true; });
        Assert.Equal("now.jpg", path);
        Assert.True(preparedBeforeCapture);

        // A tap during a 30 s countdown shoots at once, still announcing 0.
        string? instant = await CaptureDeadline.RunAsync(
            30, ticks.Add, () => false, () => Task.FromResult<string?>("tap.jpg"), captureNow: () => true);

        Assert.Equal("tap.jpg", instant);
        Assert.Equal([0, 0], ticks);
        Assert.True(clock.Elapsed < TimeSpan.FromSeconds(5));
    }

    [Fact]
    public async Task CancellingTheSessionThrowsInsteadOfCapturing()
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(200));
        bool captured = false;

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => CaptureDeadline.RunAsync(
            10, _ => { }, () => false,
            () => { captured = true; return Task.FromResult<string?>("late.jpg"); },
            cts.Token));

        Assert.False(captured);
    }

    [Fact]
    public void PresentationTicketsRejectHeldAndStaleUpdates()
    {
        var gate = new CapturePresentationGate();
        long live = gate.Ticket;
        Assert.True(gate.Accepts(live));

        // A shot holds the preview: neither the old live ticket nor the held one is accepted.
        gate.Hold();
        long held = gate.Ticket;
        Assert.False(gate.Accepts(live));
        Assert.False(gate.Accepts(held));

        // Back to live: only the newest ticket counts, even across two ShowLive calls in a row,
        // so a delayed frame from the aborted shot cannot reach the next one.
        gate.ShowLive();
        long firstLive = gate.Ticket;
        Assert.True(gate.Accepts(firstLive));
        gate.ShowLive();
        Assert.False(gate.Accepts(firstLive));
        Assert.True(gate.Accepts(gate.Ticket));
        Assert.NotEqual(live, gate.Ticket);
    }

    [Fact]
    public void EveryConcurrentChangeGetsItsOwnTicket()
    {
        var gate = new CapturePresentationGate();
        const int threads = 4, changes = 2000;

        Parallel.For(0, threads, t =>
        {
            for (int i = 0; i < changes; i++)
            {
                if ((i + t) % 2 == 0) gate.Hold(); else gate.ShowLive();
            }
        });

        // The upper bits count the changes: none was lost to a race.
        Assert.Equal(threads * changes, gate.Ticket >> 1);
    }
}

[Collection("UserData")]
public class WebcamTests
{
    // The booth asks for webcams before a guest starts; with none on this machine the adapter says
    // so, stays disconnected, and a capture is refused by the licence before any file is written.
    [Fact]
    public async Task WithoutAWebcamNothingConnectsAndCaptureIsRefused()
    {
        using var data = new UserDataFolder();
        using var webcam = new WebcamCameraAdapter();
        var statuses = new List<string>();
        webcam.ConnectionStatusChanged += (_, status) => statuses.Add(status);

        Assert.Empty(WebcamCameraAdapter.GetAvailableWebcamNames());
        await webcam.ConnectAsync();
        await webcam.StartLiveViewAsync();

        Assert.False(webcam.IsConnected);
        Assert.Equal(
            ["Không tìm thấy Webcam nào trên máy tính.", "Không tìm thấy Webcam nào trên máy tính.", "Không có webcam khả dụng."],
            statuses);

        string shots = Path.Combine(data.Root, "shots");
        await Assert.ThrowsAsync<InvalidOperationException>(() => webcam.CaptureAsync(shots, 1));
        Assert.False(Directory.Exists(shots));
    }
}
