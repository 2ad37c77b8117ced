using System.Diagnostics;
using System.Text.Json;
using Xunit;

namespace LandaLor.Tests;

public class DnpProbeTests
{
    static readonly string ProbeDir = Path.Combine(AppContext.BaseDirectory, "dnp");

    internal static (int ExitCode, JsonElement Json) RunProbe(string probeDir, string? stateFile)
    {
        var psi = new ProcessStartInfo("dotnet", Path.Combine(probeDir, "LandaLorDnpProbe.dll"))
        {
            RedirectStandardOutput = true,
            UseShellExecute = false,
        };
        psi.Environment["DNP_STUB_STATE"] = stateFile ?? "";
        using var process = Process.Start(psi)!;
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, JsonDocument.Parse(output).RootElement.Clone());
    }

    [Fact]
    public void ReportsEachAttachedPrinterWithRemainingMedia()
    {
        string state = Path.GetTempFileName();
        File.WriteAllLines(state, new[]
        {
            "type=4 port=1 status=65537 media=300 initial=400 serial=DS80-A",
            "type=20 port=2 status=65537 media=120 serial=DS620-B",
        });

        var (exitCode, json) = RunProbe(ProbeDir, state);

        Assert.Equal(0, exitCode);
        Assert.True(json.GetProperty("ok").GetBoolean());
        var printers = json.GetProperty("printers").EnumerateArray().ToList();
        Assert.Equal(2, printers.Count);
        Assert.Equal(250, printers[0].GetProperty("mediaRemaining").GetInt32());
        Assert.Equal(120, printers[1].GetProperty("mediaRemaining").GetInt32());
        Assert.Equal(new[] { "DS80-A", "DS620-B" }, printers.Select(p => p.GetProperty("serialNumber").GetString()));
        Assert.Equal(-1, printers[1].GetProperty("initialMediaCount").GetInt32());
    }
}
