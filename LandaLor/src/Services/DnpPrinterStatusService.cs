/*
 * Reads the attached DNP printers by running the probe (LandaLor.DnpProbe) from the dnp folder
 * beside the app and turning its one line of JSON into a DnpStatusSnapshot: one DnpPrinterTelemetry
 * per printer, with the status code mapped to a severity and a Vietnamese text, and the media
 * count raising the effective severity when the roll runs low. Only one probe runs at a time. While
 * any print job is in progress no probe touches the USB port: the refresh returns the last known
 * printers marked IsDeferredWhilePrinting and reads again as soon as printing is done. An unforced
 * refresh within MinProbeInterval of the last read returns that read. A missing probe, a missing
 * cspstat.dll (exit code 2), a probe that hangs or unreadable output gives a snapshot with
 * ProbeAvailable false and an error message; RefreshAsync never throws. Every refresh raises
 * StatusUpdated.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace LandaLor.Services;

public sealed class DnpPrinterStatusService : IDisposable
{
    private static readonly TimeSpan MinProbeInterval = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan PrintEndPollInterval = TimeSpan.FromSeconds(2);

    private readonly SemaphoreSlim _probeGate = new(1, 1);
    private readonly CancellationTokenSource _disposeCts = new();
    private DnpStatusSnapshot? _lastRead;
    private int _waitingForPrintEnd;

    public event Action<DnpStatusSnapshot>? StatusUpdated;

    private static string ProbeFolder => Path.Combine(AppContext.BaseDirectory, "dnp");

    public async Task<DnpStatusSnapshot> RefreshAsync(bool force)
    {
        DnpStatusSnapshot snapshot;
        try
        {
            await _probeGate.WaitAsync(_disposeCts.Token).ConfigureAwait(false);
            try
            {
                snapshot = await ReadAsync(force).ConfigureAwait(false);
            }
            finally
            {
                _probeGate.Release();
            }
        }
        catch (Exception ex)
        {
            snapshot = new DnpStatusSnapshot { ErrorMessage = ex.Message };
        }

        StatusUpdated?.Invoke(snapshot);
        return snapshot;
    }

    public void Dispose()
    {
        // Stops a running probe and the wait for printing to end; later refreshes return an
        // error snapshot.
        _disposeCts.Cancel();
    }

    private async Task<DnpStatusSnapshot> ReadAsync(bool force)
    {
        if (PrinterService.IsAnyPrintInProgress)
        {
            RefreshWhenPrintingEnds();
            return new DnpStatusSnapshot
            {
                Printers = _lastRead?.Printers ?? Array.Empty<DnpPrinterTelemetry>(),
                ProbeAvailable = _lastRead?.ProbeAvailable ?? false,
                ErrorMessage = _lastRead?.ErrorMessage,
                UpdatedAtUtc = _lastRead?.UpdatedAtUtc ?? DateTime.MinValue,
                IsDeferredWhilePrinting = true
            };
        }

        if (!force && _lastRead != null && DateTime.UtcNow - _lastRead.UpdatedAtUtc < MinProbeInterval)
        {
            return _lastRead;
        }

        _lastRead = await RunProbeAsync().ConfigureAwait(false);
        return _lastRead;
    }

    /// <summary>
    /// One waiter at a time polls until no print is in progress, then runs a forced refresh, so
    /// the card shows the new media count right after the job.
    /// </summary>
    private void RefreshWhenPrintingEnds()
    {
        if (Interlocked.Exchange(ref _waitingForPrintEnd, 1) == 1)
        {
            return;
        }

        _ = Task.Run(async () =>
        {
            try
            {
                while (PrinterService.IsAnyPrintInProgress)
                {
                    await Task.Delay(PrintEndPollInterval, _disposeCts.Token).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
                return;
            }
            finally
            {
                Volatile.Write(ref _waitingForPrintEnd, 0);
            }

            await RefreshAsync(true).ConfigureAwait(false);
        });
    }

    private async Task<DnpStatusSnapshot> RunProbeAsync()
    {
        // On Windows the build leaves LandaLorDnpProbe.exe beside the dll; elsewhere the dll runs
        // through the dotnet host.
        string exe = Path.Combine(ProbeFolder, "LandaLorDnpProbe.exe");
        string dll = Path.Combine(ProbeFolder, "LandaLorDnpProbe.dll");
        ProcessStartInfo psi;
        if (File.Exists(exe))
        {
            psi = new ProcessStartInfo(exe);
        }
        else if (File.Exists(dll))
        {
            psi = new ProcessStartInfo("dotnet");
            psi.ArgumentList.Add(dll);
        }
        else
        {
            return Failed("Không tìm thấy chương trình đọc DNP (dnp/LandaLorDnpProbe)");
        }

        psi.UseShellExecute = false;
        psi.CreateNoWindow = true;
        psi.RedirectStandardOutput = true;
        psi.StandardOutputEncoding = new UTF8Encoding(false);

        string output;
        int exitCode;
        try
        {
            using var process = Process.Start(psi)!;
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_disposeCts.Token);
            timeout.CancelAfter(ProbeTimeout);
            try
            {
                output = await process.StandardOutput.ReadToEndAsync(timeout.Token).ConfigureAwait(false);
                await process.WaitForExitAsync(timeout.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                try { process.Kill(true); } catch { }
                return Failed($"Máy in DNP không phản hồi sau {ProbeTimeout.TotalSeconds:0} giây");
            }
            exitCode = process.ExitCode;
        }
        catch (Exception ex)
        {
            return Failed(ex.Message);
        }

        if (exitCode == 2)
        {
            return Failed("Thiếu mô-đun dnp/cspstat.dll");
        }

        try
        {
            using var doc = JsonDocument.Parse(output);
            var root = doc.RootElement;
            if (!root.GetProperty("ok").GetBoolean())
            {
                return Failed(root.TryGetProperty("error", out var error) ? error.GetString() : "Lỗi không rõ (mã " + exitCode + ")");
            }

            var printers = new List<DnpPrinterTelemetry>();
            foreach (var printer in root.GetProperty("printers").EnumerateArray())
            {
                printers.Add(ToTelemetry(printer));
            }
            return new DnpStatusSnapshot { Printers = printers, ProbeAvailable = true };
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException or FormatException)
        {
            return Failed("Kết quả đọc DNP không hợp lệ");
        }
    }

    private static DnpStatusSnapshot Failed(string? message) => new() { ErrorMessage = message };

    private static DnpPrinterTelemetry ToTelemetry(JsonElement p)
    {
        int Int(string name) => p.GetProperty(name).GetInt32();
        string Text(string name) => p.GetProperty(name).GetString() ?? "";

        uint status = p.GetProperty("statusCode").GetUInt32();
        var (key, hardware, text) = DescribeStatus(status);

        // The low and critical thresholds are the telemetry's own: a critical roll counts as an
        // error and a low one as a warning, unless the hardware already reports worse or is
        // unreachable.
        var media = new DnpPrinterTelemetry { MediaRemaining = Int("mediaRemaining") };
        var mediaSeverity = media.IsCriticalMedia ? DnpAlertSeverity.Error
            : media.IsLowMedia ? DnpAlertSeverity.Warning
            : DnpAlertSeverity.Ok;
        var effective = hardware == DnpAlertSeverity.Offline || hardware >= mediaSeverity ? hardware : mediaSeverity;

        int initialCount = Int("initialMediaCount");
        string mediaCode = Text("mediaCode");
        return new DnpPrinterTelemetry
        {
            PortIndex = Int("portIndex"),
            PortId = Int("portId"),
            DeviceType = Int("deviceType"),
            ModelName = Text("modelName"),
            RawStatusCode = status,
            StatusCodeKey = key,
            StatusTextVi = text,
            HardwareSeverity = hardware,
            EffectiveSeverity = effective,
            RawMediaCounter = Int("rawMediaCounter"),
            RibbonOffset = Int("ribbonOffset"),
            MediaRemaining = media.MediaRemaining,
            // The library's initial count of the loaded roll, when it reports one.
            EstimatedRollCapacity = initialCount > 0 ? initialCount : media.EstimatedRollCapacity,
            MediaCode = mediaCode,
            MediaSizeDisplay = DescribeMedia(mediaCode) ?? media.MediaSizeDisplay,
            SerialNumber = Text("serialNumber"),
            Firmware = Text("firmware"),
            LifeCounter = Int("lifeCounter"),
            CounterA = Int("counterA"),
            CounterB = Int("counterB"),
            PendingQty = Int("pqty")
        };
    }

    /// <summary>
    /// cspstat.dll status codes: a group bit (0x10000 usual states, 0x20000 setting errors,
    /// 0x40000 hardware, 0x80000 system, 0x100000 firmware update) and a state bit. 0x80000000 is
    /// what the probe reports when the status could not be read.
    /// </summary>
    private static (string Key, DnpAlertSeverity Severity, string TextVi) DescribeStatus(uint code) => code switch
    {
        0x00010001 => ("STATUS_USUALLY_IDLE", DnpAlertSeverity.Ok, "Sẵn sàng"),
        0x00010002 => ("STATUS_USUALLY_PRINTING", DnpAlertSeverity.Printing, "Đang in"),
        0x00010004 => ("STATUS_USUALLY_STANDSTILL", DnpAlertSeverity.Warning, "Đang tạm dừng"),
        0x00010008 => ("STATUS_USUALLY_PAPER_END", DnpAlertSeverity.Error, "Hết giấy"),
        0x00010010 => ("STATUS_USUALLY_RIBBON_END", DnpAlertSeverity.Error, "Hết mực (ribbon)"),
        0x00010020 => ("STATUS_USUALLY_COOLING", DnpAlertSeverity.Warning, "Đang làm mát đầu in"),
        0x00010040 => ("STATUS_USUALLY_MOTCOOLING", DnpAlertSeverity.Warning, "Đang làm mát mô-tơ"),
        0x00020001 => ("STATUS_SETTING_COVER_OPEN", DnpAlertSeverity.Error, "Nắp máy đang mở"),
        0x00020002 => ("STATUS_SETTING_PAPER_JAM", DnpAlertSeverity.Error, "Kẹt giấy"),
        0x00020004 => ("STATUS_SETTING_RIBBON_ERR", DnpAlertSeverity.Error, "Lỗi cuộn mực (ribbon)"),
        0x00020008 => ("STATUS_SETTING_PAPER_ERR", DnpAlertSeverity.Error, "Lỗi cuộn giấy"),
        0x00020010 => ("STATUS_SETTING_DATA_ERR", DnpAlertSeverity.Error, "Lỗi dữ liệu in"),
        0x00020020 => ("STATUS_SETTING_SCRAPBOX_ERR", DnpAlertSeverity.Error, "Lỗi hộp đựng giấy vụn"),
        0x80000000 => ("STATUS_ERROR", DnpAlertSeverity.Offline, "Mất kết nối"),
        _ when (code & 0x00040000) != 0 => ("STATUS_HARDWARE_ERR", DnpAlertSeverity.Error, $"Lỗi phần cứng (mã {code:X8})"),
        _ when (code & 0x00080000) != 0 => ("STATUS_SYSTEM_ERR", DnpAlertSeverity.Error, $"Lỗi hệ thống (mã {code:X8})"),
        _ when (code & 0x00100000) != 0 => ("STATUS_FLSHPROG", DnpAlertSeverity.Warning, "Đang cập nhật firmware"),
        _ => ("STATUS_UNKNOWN", DnpAlertSeverity.Warning, "Không xác định")
    };

    /// <summary>
    /// DNP names some print sizes by their paper name (PC is 4x6); other codes are shown as they
    /// come, and no code leaves the telemetry's "Không rõ".
    /// </summary>
    private static string? DescribeMedia(string code) => code.ToUpperInvariant() switch
    {
        "" => null,
        "L" => "3.5x5 (L)",
        "PC" => "4x6 (PC)",
        "2L" => "5x7 (2L)",
        "A5" => "6x8 (A5)",
        "A4" => "8x12 (A4)",
        _ => code
    };
}
