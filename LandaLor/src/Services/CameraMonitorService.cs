/*
 * Immutable records describing the connected cameras, with display text and signature strings that
 * join every field so a whole device list can be compared as one string.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LandaLor.Services;

public sealed record CameraDeviceInfo(
    string DisplayName,
    string Manufacturer,
    string HardwareId,
    string Location)
{
    /// <summary>
    /// Example: name Cam, maker Acme, location USB gives "Cam - Acme, USB"; blank maker and
    /// location leave just the name.
    /// </summary>
    public string Summary
    {
        get
        {
            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(Manufacturer))
            {
                parts.Add(Manufacturer);
            }

            if (!string.IsNullOrWhiteSpace(Location))
            {
                parts.Add(Location);
            }

            return parts.Count == 0 ? DisplayName : DisplayName + " - " + string.Join(", ", parts);
        }
    }

    public string Signature => $"{DisplayName}|{Manufacturer}|{HardwareId}|{Location}";
}

public sealed record CameraConnectionSnapshot(
    IReadOnlyList<CameraDeviceInfo> Devices)
{
    public static CameraConnectionSnapshot Empty { get; } = new(Array.Empty<CameraDeviceInfo>());

    public bool IsConnected => Devices.Count > 0;

    /// <summary>
    /// No devices and one named device get their own text; several devices, or one without a name,
    /// get a fixed label.
    /// </summary>
    public string DisplayName => Devices.Count switch
    {
        0 => "Chưa kết nối",
        1 when !string.IsNullOrWhiteSpace(Devices[0].DisplayName) => Devices[0].DisplayName,
        _ => "Máy ảnh Sony"
    };

    public string Signature => string.Join("||", Devices.Select(device => device.Signature));
}
