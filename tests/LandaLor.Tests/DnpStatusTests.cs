using LandaLor.Services;
using Xunit;

namespace LandaLor.Tests;

/// <summary>
/// DnpPrinterStatusService against the real probe in dnp/ and the cspstat.dll stand-in, which
/// reads the printers from the file named by DNP_STUB_STATE. The variable is process-wide, so
/// these tests share the "UserData" collection and never run beside the other tests.
/// </summary>
[Collection("UserData")]
public class DnpStatusTests
{
    static readonly string ProbeDir = Path.Combine(AppContext.BaseDirectory, "dnp");

    static DnpStatusSnapshot Refresh(params string[] printers)
    {
        string state = Path.GetTempFileName();
        File.WriteAllLines(state, printers);
        string? previous = Environment.GetEnvironmentVariable("DNP_STUB_STATE");
        Environment.SetEnvironmentVariable("DNP_STUB_STATE", state);
        try
        {
            using var service = new DnpPrinterStatusService();
            DnpStatusSnapshot? raised = null;
            service.StatusUpdated += s => raised = s;
            var snapshot = service.RefreshAsync(true).GetAwaiter().GetResult();
            Assert.Same(snapshot, raised);
            return snapshot;
        }
        finally
        {
            Environment.SetEnvironmentVariable("DNP_STUB_STATE", previous);
            File.Delete(state);
        }
    }

    [Fact]
    public void TwoPrintersGiveRemainingCountsAndMediaFlags()
    {
        var snapshot = Refresh(
            "type=4 port=1 status=65537 media=80 initial=400 serial=DS80-A",
            "type=20 port=2 status=65537 media=12 serial=DS620-B");

        Assert.True(snapshot.ProbeAvailable);
        Assert.Null(snapshot.ErrorMessage);
        Assert.Equal(2, snapshot.Printers.Count);
        var (first, second) = (snapshot.Printers[0], snapshot.Printers[1]);
        Assert.Equal(("DNP DS80", "DS80-A", 30, 400), (first.ModelName, first.SerialNumber, first.MediaRemaining, first.EstimatedRollCapacity));
        Assert.Equal(("DNP DS620", "DS620-B", 12), (second.ModelName, second.SerialNumber, second.MediaRemaining));
        Assert.Equal((true, false, DnpAlertSeverity.Warning), (first.IsLowMedia, first.IsCriticalMedia, first.EffectiveSeverity));
        Assert.Equal((true, true, DnpAlertSeverity.Error), (second.IsLowMedia, second.IsCriticalMedia, second.EffectiveSeverity));
        Assert.Equal(DnpAlertSeverity.Ok, first.HardwareSeverity);
        Assert.Same(first, snapshot.PrimaryPrinter);
    }

    [Fact]
    public void HardwareErrorOutranksAFullRoll()
    {
        var printer = Assert.Single(Refresh("type=5 port=1 status=131073 media=650").Printers);

        Assert.Equal(600, printer.MediaRemaining);
        Assert.False(printer.IsLowMedia);
        Assert.Equal((DnpAlertSeverity.Error, DnpAlertSeverity.Error), (printer.HardwareSeverity, printer.EffectiveSeverity));
        Assert.Equal("STATUS_SETTING_COVER_OPEN", printer.StatusCodeKey);
        Assert.Equal("Nắp máy đang mở", printer.StatusTextVi);
    }

    [Fact]
    public void MissingStatusLibraryGivesUnavailableProbe()
    {
        string library = Path.Combine(ProbeDir, "cspstat.dll");
        string aside = library + ".aside";
        File.Move(library, aside);
        try
        {
            var snapshot = Refresh("type=4 port=1 status=65537 media=300");

            Assert.False(snapshot.ProbeAvailable);
            Assert.Empty(snapshot.Printers);
            Assert.Equal("Thiếu mô-đun dnp/cspstat.dll", snapshot.ErrorMessage);
        }
        finally
        {
            File.Move(aside, library);
        }
    }
}
