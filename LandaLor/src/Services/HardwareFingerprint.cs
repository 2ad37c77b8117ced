/*
 * Derives two machine identifiers and the hashed factors behind them from OS and hardware data.
 * One lazy computation reads the MachineGuid (with MAC and environment fallbacks), SMBIOS or
 * registry board data, registry CPU data, and disk and volume data. Each raw string is normalized
 * and cut to a 16-character tagged hash, and the four hashes feed the composite SHA-256. Every
 * reader swallows its own failures and returns an empty or fallback string, and an empty factor
 * hashes to an empty string. Results stay fixed for the life of the process.
 */
using System.IO;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;
using Microsoft.Win32;

namespace LandaLor.Services;

/// <summary>
/// Hashed hardware factors of this machine (machine GUID, motherboard, CPU, disk).
/// </summary>
public sealed class HardwareFactorsPayload
{
    /// <summary>
    /// Each property holds HashFactor output, 16 lowercase hex characters, or an empty string when
    /// that factor yielded no usable raw value.
    /// </summary>
    [JsonPropertyName("mg")]
    public string Mg { get; init; } = "";

    [JsonPropertyName("mb")]
    public string Mb { get; init; } = "";

    [JsonPropertyName("cpu")]
    public string Cpu { get; init; } = "";

    [JsonPropertyName("disk")]
    public string Disk { get; init; } = "";
}

/// <summary>
/// Machine identity: a legacy id from the MachineGuid and a composite id from
/// per-factor hashes of motherboard, disk, CPU and MachineGuid. Computed once and cached.
/// </summary>
public static class HardwareFingerprint
{
    // 'RSMB' firmware table provider (raw SMBIOS).
    private const uint RsmbSignature = 0x52534D42;

    /// <summary>
    /// Lazy's default thread-safe mode runs ComputeAll once, and the three public properties share
    /// its single result, so they always describe the same reading.
    /// </summary>
    private static readonly Lazy<(string Legacy, string Composite, HardwareFactorsPayload Factors)> Cached =
        new(ComputeAll);

    /// <summary>
    /// Called twice: first with a null buffer and zero size to get the required size, then with a
    /// buffer to fill. The return value is the byte count.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "GetSystemFirmwareTable", SetLastError = true)]
    private static extern uint GetSystemFirmwareTable(
        uint firmwareTableProviderSignature,
        uint firmwareTableID,
        byte[]? pFirmwareTableBuffer,
        uint bufferSize);

    /// <summary>
    /// Only the volume serial is used, so both name buffers are passed as null with zero length.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "GetVolumeInformation", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetVolumeInformation(
        string rootPathName,
        StringBuilder? volumeNameBuffer,
        int volumeNameSize,
        out uint volumeSerialNumber,
        out uint maximumComponentLength,
        out uint fileSystemFlags,
        StringBuilder? fileSystemNameBuffer,
        int fileSystemNameSize);

    public static string LegacyId => Cached.Value.Legacy;

    public static string CompositeId => Cached.Value.Composite;

    public static HardwareFactorsPayload CurrentFactors => Cached.Value.Factors;

    /// <summary>
    /// The legacy id depends only on the machine GUID. The composite joins factor hashes in the
    /// fixed order Mb|Disk|Cpu|Mg, so reordering them or changing any prefix changes every id.
    /// Empty factors keep their separators, giving for example "…:a1|||b2".
    /// </summary>
    private static (string Legacy, string Composite, HardwareFactorsPayload Factors) ComputeAll()
    {
        var machineGuid = ReadMachineGuidFallback();
        var legacy = Sha256Hex("GN-STUDIO-V7:" + machineGuid);
        var motherboard = ReadMotherboardIdentity();
        var cpu = ReadCpuIdentity();
        var disk = ReadDiskIdentity();
        var factors = new HardwareFactorsPayload
        {
            Mg = HashFactor("mg", machineGuid),
            Mb = HashFactor("mb", motherboard),
            Cpu = HashFactor("cpu", cpu),
            Disk = HashFactor("disk", disk)
        };
        var composite = Sha256Hex($"GN-STUDIO-V8:{factors.Mb}|{factors.Disk}|{factors.Cpu}|{factors.Mg}");
        return (legacy, composite, factors);
    }

    /// <summary>
    /// Trimming and upper-casing make case and whitespace differences irrelevant: " abc " and "ABC"
    /// both hash "GN-HW-F1:mb:ABC". The tag keeps the same raw value from producing the same hash
    /// in different factors. Only the first 16 hex characters (64 bits) are kept.
    /// </summary>
    private static string HashFactor(string tag, string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return "";
        return Sha256Hex("GN-HW-F1:" + tag + ":" + raw.Trim().ToUpperInvariant()).Substring(0, 16);
    }

    /// <summary>
    /// Produces 64 lowercase hex characters.
    /// </summary>
    private static string Sha256Hex(string input) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(input))).ToLowerInvariant();

    /// <summary>
    /// Tries sources in order: the 64-bit registry view, the 32-bit view, then the first up,
    /// non-loopback NIC address prefixed "MAC:", and finally "ENV:" plus machine and user name. The
    /// last step always yields text, so the result is never empty.
    /// </summary>
    private static string ReadMachineGuidFallback()
    {
        string? guid = null;
        try
        {
            using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                .OpenSubKey("SOFTWARE\\Microsoft\\Cryptography");
            guid = key?.GetValue("MachineGuid")?.ToString();
        }
        catch
        {
            /* ignore */
        }

        if (string.IsNullOrWhiteSpace(guid))
        {
            try
            {
                using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32)
                    .OpenSubKey("SOFTWARE\\Microsoft\\Cryptography");
                guid = key?.GetValue("MachineGuid")?.ToString();
            }
            catch
            {
                /* ignore */
            }
        }

        if (string.IsNullOrWhiteSpace(guid))
        {
            try
            {
                // The interface order returned by the OS decides which address wins. Adapters
                // reporting an empty address are skipped.
                var mac = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(nic => nic.OperationalStatus == OperationalStatus.Up
                                  && nic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    .Select(nic => nic.GetPhysicalAddress().ToString())
                    .FirstOrDefault(addr => !string.IsNullOrEmpty(addr));
                if (!string.IsNullOrWhiteSpace(mac)) guid = "MAC:" + mac;
            }
            catch
            {
                /* ignore */
            }
        }

        if (string.IsNullOrWhiteSpace(guid))
            guid = "ENV:" + Environment.MachineName + "_" + Environment.UserName;

        return guid.Trim();
    }

    /// <summary>
    /// Registry BIOS values are consulted only when SMBIOS yields nothing. They are kept as
    /// "name=value" pairs joined by "|" with placeholders dropped. If both sources fail, the result
    /// is empty.
    /// </summary>
    private static string ReadMotherboardIdentity()
    {
        var parts = new List<string>();
        try
        {
            var smbios = ReadSmbiosSystemAndBoard();
            if (!string.IsNullOrWhiteSpace(smbios)) parts.Add(smbios);
        }
        catch
        {
            /* ignore */
        }

        if (parts.Count == 0)
        {
            try
            {
                using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                    .OpenSubKey("HARDWARE\\DESCRIPTION\\System\\BIOS");
                if (key is not null)
                {
                    foreach (var name in new[]
                             {
                                 "BaseBoardManufacturer", "BaseBoardProduct", "SystemManufacturer",
                                 "SystemProductName", "BIOSReleaseDate"
                             })
                    {
                        var value = CleanPlaceholder(key.GetValue(name)?.ToString());
                        if (!string.IsNullOrEmpty(value)) parts.Add(name + "=" + value);
                    }
                }
            }
            catch
            {
                /* ignore */
            }
        }

        return string.Join("|", parts);
    }

    /// <summary>
    /// Size bounds of 16 bytes to 1 MiB reject empty or implausible tables before allocating.
    /// </summary>
    private static string ReadSmbiosSystemAndBoard()
    {
        var size = GetSystemFirmwareTable(RsmbSignature, 0, null, 0);
        if (size < 16 || size > 1024 * 1024) return "";

        var buf = new byte[(int)size];
        var read = GetSystemFirmwareTable(RsmbSignature, 0, buf, size);
        if (read < 16) return "";

        // Skip the RawSMBIOSData header.
        var offset = 8;
        // Parsing is limited to the bytes actually written by the second call.
        var end = (int)Math.Min(read, (uint)buf.Length);
        var systemUuid = "";
        var systemSerial = "";
        var boardManufacturer = "";
        var boardProduct = "";
        var boardSerial = "";

        // Each structure is a formatted area of `length` bytes (type, length, …) followed by
        // NUL-terminated ASCII strings and an extra NUL. Walking stops on a length below 4 or one
        // running past the data.
        while (offset + 4 <= end)
        {
            var type = buf[offset];
            var length = buf[offset + 1];
            if (length < 4 || offset + length > end) break;

            var strings = new List<string>();

            // String fields hold a 1-based index into this structure's strings, with 0 meaning
            // none. For example, a field byte of 2 returns strings[1]. GetStr reads the list
            // through the closure, so it is only called after the strings below are collected.
            string GetStr(int fieldOffset)
            {
                if (fieldOffset >= length) return "";
                var index = buf[offset + fieldOffset];
                if (index == 0 || index > strings.Count) return "";
                return CleanPlaceholder(strings[index - 1]);
            }

            var pos = offset + length;
            while (pos < end)
            {
                // A structure without strings is followed by two NULs. At the first one, both are
                // skipped.
                if (buf[pos] == 0)
                {
                    if (pos == offset + length) pos++;
                    pos++;
                    break;
                }

                var start = pos;
                while (pos < end && buf[pos] != 0) pos++;
                strings.Add(Encoding.ASCII.GetString(buf, start, pos - start).Trim());
                pos++;
                // A second NUL right after a string's terminator ends the string set.
                if (pos < end && buf[pos] == 0)
                {
                    pos++;
                    break;
                }
            }

            // Type 1 has a 16-byte UUID at offset 8, which needs length ≥ 24, and the serial at
            // field 7. UUIDs that are all 0x00 or all 0xFF are ignored. Type 2 supplies
            // manufacturer, product and serial at fields 4, 5 and 7. Type 127 ends the table.
            if (type == 1)
            {
                if (length >= 24)
                {
                    var uuid = new byte[16];
                    Buffer.BlockCopy(buf, offset + 8, uuid, 0, 16);
                    var allZero = uuid.All(b => b == 0);
                    var allOnes = uuid.All(b => b == 0xFF);
                    if (!allZero && !allOnes) systemUuid = Convert.ToHexString(uuid);
                }

                systemSerial = GetStr(7);
            }
            else if (type == 2)
            {
                boardManufacturer = GetStr(4);
                boardProduct = GetStr(5);
                boardSerial = GetStr(7);
            }
            else if (type == 127)
            {
                break;
            }

            // pos already sits past the terminating NULs, so the next structure starts there.
            offset = pos;
        }

        // A later structure of the same type overwrites earlier values, so the last one wins.
        // Labels are emitted in a fixed order, for example "UUID:…|BM:…|BP:…".
        var parts = new List<string>();
        if (!string.IsNullOrEmpty(systemUuid)) parts.Add("UUID:" + systemUuid);
        if (!string.IsNullOrEmpty(systemSerial)) parts.Add("SS:" + systemSerial);
        if (!string.IsNullOrEmpty(boardManufacturer)) parts.Add("BM:" + boardManufacturer);
        if (!string.IsNullOrEmpty(boardProduct)) parts.Add("BP:" + boardProduct);
        if (!string.IsNullOrEmpty(boardSerial)) parts.Add("BS:" + boardSerial);
        return string.Join("|", parts);
    }

    /// <summary>
    /// Builds "vendor|identifier|name|C8" for 8 logical processors from processor 0's registry
    /// entry. The key is used only when name or identifier is non-blank. Otherwise, or on error,
    /// the result is "CORES:8", so a change in logical processor count changes this factor.
    /// </summary>
    private static string ReadCpuIdentity()
    {
        try
        {
            using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                .OpenSubKey("HARDWARE\\DESCRIPTION\\System\\CentralProcessor\\0");
            if (key is not null)
            {
                var vendor = (key.GetValue("VendorIdentifier")?.ToString() ?? "").Trim();
                var identifier = (key.GetValue("Identifier")?.ToString() ?? "").Trim();
                var name = (key.GetValue("ProcessorNameString")?.ToString() ?? "").Trim();
                var identity = $"{vendor}|{identifier}|{name}|C{Environment.ProcessorCount}";
                if (!string.IsNullOrWhiteSpace(name) || !string.IsNullOrWhiteSpace(identifier))
                    return identity;
            }
        }
        catch
        {
            /* ignore */
        }

        return "CORES:" + Environment.ProcessorCount;
    }

    /// <summary>
    /// Combines the first disk enumeration entry with the system volume serial, both optional. A
    /// serial of 0x1A2B3C4D becomes "VOL:1A2B3C4D", and a zero serial is skipped.
    /// </summary>
    private static string ReadDiskIdentity()
    {
        var parts = new List<string>();
        try
        {
            using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                .OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\disk\\Enum");
            var disk0 = CleanPlaceholder(key?.GetValue("0")?.ToString());
            if (!string.IsNullOrEmpty(disk0)) parts.Add("D0:" + disk0);
        }
        catch
        {
            /* ignore */
        }

        try
        {
            // Takes the root of the system directory, for example "C:\", since the volume call
            // expects a root path.
            var root = Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\";
            if (GetVolumeInformation(root, null, 0, out var serial, out _, out _, null, 0) && serial != 0)
                parts.Add($"VOL:{serial:X8}");
        }
        catch
        {
            /* ignore */
        }

        return string.Join("|", parts);
    }

    /// <summary>
    /// Compares case-insensitively after trimming. Known filler values and null or blank input
    /// become "", and anything else returns trimmed in its original case.
    /// </summary>
    private static string CleanPlaceholder(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return "";
        var trimmed = raw.Trim();
        var isPlaceholder = trimmed.ToLowerInvariant() switch
        {
            "to be filled by o.e.m." or "default string" or "system serial number" or "none" or "n/a"
                or "not specified" or "unknown" or "0" or "00000000" or "ffffffff" => true,
            _ => false
        };
        return isPlaceholder ? "" : trimmed;
    }
}
