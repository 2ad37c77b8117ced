/*
 * Carries printer status as immutable values: one object per connected printer, holding its status
 * code, media counters and identity fields, and a snapshot that groups them with the probe state
 * and query time. Counters use -1 for unknown, and the media percentage and low-media flags are
 * derived from them.
 */
using System;
using System.Collections.Generic;
using System.Printing;
using System.Printing.IndexedProperties;
using System.Security.Cryptography;

namespace LandaLor.Services;

public sealed class DnpPrinterTelemetry
{
    public int PortIndex { get; init; }
    public int PortId { get; init; }
    public int DeviceType { get; init; }
    public uint RawStatusCode { get; init; }
    public DnpAlertSeverity HardwareSeverity { get; init; }

    public string ModelName { get; init; } = "DNP Printer";
    public string StatusCodeKey { get; init; } = "STATUS_UNKNOWN";
    public string StatusTextVi { get; init; } = "Không xác định";
    public int RawMediaCounter { get; init; } = -1;
    public int MediaRemaining { get; init; } = -1;
    public int EstimatedRollCapacity { get; init; } = 700;
    /// <summary>
    /// Measured against the assumed roll capacity: 350 remaining of 700 gives 50. An unknown count
    /// or a non-positive capacity gives 0, which reads the same as an empty roll.
    /// </summary>
    public double MediaRemainingPercent =>
        MediaRemaining < 0 || EstimatedRollCapacity <= 0
            ? 0
            : Math.Clamp(100.0 * MediaRemaining / EstimatedRollCapacity, 0, 100);

    public string MediaCode { get; init; } = "";
    public string MediaSizeDisplay { get; init; } = "Không rõ";
    public DnpAlertSeverity EffectiveSeverity { get; init; }
    public string SerialNumber { get; init; } = "";
    public string Firmware { get; init; } = "";
    public int RibbonOffset { get; init; }
    public int LifeCounter { get; init; } = -1;
    public int CounterA { get; init; } = -1;
    public int CounterB { get; init; } = -1;
    public int PendingQty { get; init; } = -1;

    /// <summary>
    /// Both flags stay false while the count is unknown (-1), and every critical count is also low.
    /// </summary>
    public bool IsLowMedia => MediaRemaining >= 0 && MediaRemaining <= 50;
    public bool IsCriticalMedia => MediaRemaining >= 0 && MediaRemaining <= 15;
    public DateTime QueriedAtUtc { get; init; } = DateTime.UtcNow;
}

public sealed class DnpStatusSnapshot
{
    public IReadOnlyList<DnpPrinterTelemetry> Printers { get; init; } = Array.Empty<DnpPrinterTelemetry>();
    public bool ProbeAvailable { get; init; }
    public bool IsDeferredWhilePrinting { get; init; }
    public DateTime UpdatedAtUtc { get; init; } = DateTime.UtcNow;
    public string? ErrorMessage { get; init; }
    public bool HasConnectedPrinter => Printers.Count > 0;
    /// <summary>
    /// The first printer in the list is treated as primary; the result is null when none is
    /// connected.
    /// </summary>
    public DnpPrinterTelemetry? PrimaryPrinter => Printers.Count > 0 ? Printers[0] : null;
}
