/*
 * Enumerates the devices Windows currently reports through SetupAPI, filters them by text to those
 * that look like the target camera, and either lists them or asks the class installer to restart
 * them. Scan and ResetSonyUsbDevice follow the same path: open a device information set, walk it
 * by index until enumeration fails, read five registry properties per device through
 * ReadDeviceProperty, and destroy the set in a finally block. Both use the LooksLikeSonyCamera
 * filter, so changing it changes both what is listed and what gets reset. On non-Windows platforms
 * both entry points return early without calling native code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace LandaLor.Services;

public sealed class CameraConnectionMonitor
{
    /// <summary>
    /// Window message and its arrival and removal event codes, public so a window hook can
    /// recognise device changes and pass the code to DescribeDeviceChange.
    /// </summary>
    public const int WmDeviceChange = 0x0219;
    public const int DbtDeviceArrival = 0x8000;
    public const int DbtDeviceRemoveComplete = 0x8004;

    /// <summary>
    /// Flags for SetupDiGetClassDevs that limit the set to present devices across every class,
    /// because no class GUID is passed.
    /// </summary>
    private const int DigcfPresent = 0x00000002;
    private const int DigcfAllClasses = 0x00000004;
    /// <summary>
    /// Property indexes read by ReadDeviceProperty for each device; any of them may come back
    /// empty.
    /// </summary>
    private const int SpdrpDeviceDesc = 0x00000000;
    private const int SpdrpHardwareId = 0x00000001;
    private const int SpdrpMfg = 0x0000000B;
    private const int SpdrpFriendlyName = 0x0000000C;
    private const int SpdrpLocationInformation = 0x0000000D;
    /// <summary>
    /// The only read failure that triggers a second, larger read in ReadDeviceProperty; any other
    /// error yields an empty string.
    /// </summary>
    private const int ErrorInsufficientBuffer = 122;
    /// <summary>
    /// Install function and state-change codes used by ResetSonyUsbDevice to restart, disable or
    /// enable a device.
    /// </summary>
    private const int DifPropertyChange = 0x00000012;
    private const int DicsEnable = 1;
    private const int DicsDisable = 2;
    private const int DicsPropChange = 3;
    private const int DicsFlagGlobal = 0x00000001;
    /// <summary>
    /// Returns the camera-like devices currently present, with duplicates removed by Signature,
    /// sorted so model-hint matches come first and the rest follow by display name. A set that
    /// cannot be created gives CameraConnectionSnapshot.Empty rather than an exception.
    /// </summary>
    public CameraConnectionSnapshot Scan()
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            return CameraConnectionSnapshot.Empty;

        var devices = new List<CameraDeviceInfo>();
        var signatures = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // A zero class GUID and null enumerator combined with the all-classes flag list every
        // present device; a handle of -1 means the set could not be created.
        IntPtr set = SetupDiGetClassDevs(IntPtr.Zero, null, IntPtr.Zero, DigcfPresent | DigcfAllClasses);
        if (set == new IntPtr(-1))
            return CameraConnectionSnapshot.Empty;

        try
        {
            int index = 0;
            while (true)
            {
                // CbSize must hold the struct's marshalled size before every enumeration call or
                // SetupAPI rejects it; a new struct per index carries nothing over from the
                // previous device.
                var info = new SpDevinfoData { CbSize = Marshal.SizeOf<SpDevinfoData>() };
                // The end of the set is found by the first failing index; the post-increment moves
                // the next pass to the next member.
                if (!SetupDiEnumDeviceInfo(set, index++, ref info))
                    break;

                string friendlyName = ReadDeviceProperty(set, ref info, SpdrpFriendlyName);
                string description = ReadDeviceProperty(set, ref info, SpdrpDeviceDesc);
                string manufacturer = ReadDeviceProperty(set, ref info, SpdrpMfg);
                string hardwareId = ReadDeviceProperty(set, ref info, SpdrpHardwareId);
                string location = ReadDeviceProperty(set, ref info, SpdrpLocationInformation);
                // The fallback chain runs friendly name, description, hardware ID, then a fixed
                // label, so the display name is never empty.
                string displayName = FirstNotEmpty(friendlyName, description, hardwareId, "Thiết bị Sony");
                if (!LooksLikeSonyCamera(displayName, manufacturer, hardwareId, location))
                    continue;

                var device = new CameraDeviceInfo(displayName, manufacturer, hardwareId, location);
                // Signatures are compared case-insensitively and only the first device seen with a
                // given one is kept.
                if (signatures.Add(device.Signature))
                    devices.Add(device);
            }
        }
        finally
        {
            SetupDiDestroyDeviceInfoList(set);
        }

        // OrderByDescending on a bool puts true first, so devices whose Signature matches
        // ContainsCameraModelHint lead the list.
        return new CameraConnectionSnapshot(devices
            .OrderByDescending(device => ContainsCameraModelHint(device.Signature))
            .ThenBy(device => device.DisplayName)
            .ToList());
    }

    public static string DescribeDeviceChange(int changeCode) => changeCode switch
    {
        DbtDeviceArrival => "Windows báo có thiết bị mới",
        DbtDeviceRemoveComplete => "Windows báo thiết bị vừa ngắt",
        _ => "Windows báo thay đổi thiết bị"
    };

    /// <summary>
    /// Joins the non-blank values and decides with substring tests on the uppercased text.
    /// Exclusion terms for board makers, chipsets, bus roots and non-camera device kinds are
    /// checked first and override any positive match. The vendor tag VID_054C on its own then
    /// accepts a device; otherwise the brand word must appear together with one of the camera
    /// terms. Example: text containing both VID_054C and PCI\ is rejected, because the exclusion
    /// check runs first.
    /// </summary>
    private static bool LooksLikeSonyCamera(params string[] values)
    {
        string joined = string.Join(" ", values.Where(value => !string.IsNullOrWhiteSpace(value)));
        if (joined.Length == 0)
            return false;

        string upper = joined.ToUpperInvariant();
        // These are plain substring matches anywhere in the joined text, not whole-word matches.
        if (upper.Contains("GIGABYTE") || upper.Contains("B760") || upper.Contains("ASUS") || upper.Contains("MSI") ||
            upper.Contains("CHIPSET") || upper.Contains("MOTHERBOARD") || upper.Contains("ACPI") ||
            upper.Contains("PCI\\") || upper.Contains("ROOT\\") || upper.Contains("AUDIO") ||
            upper.Contains("BLUETOOTH") || upper.Contains("ETHERNET") || upper.Contains("NETWORK"))
            return false;

        if (upper.Contains("VID_054C", StringComparison.Ordinal))
            return true;

        if (upper.Contains("SONY", StringComparison.Ordinal))
        {
            return upper.Contains("CAMERA") || upper.Contains("ILCE") ||
                   upper.Contains("DSC") || upper.Contains("ALPHA") ||
                   upper.Contains("ZV-") || upper.Contains("IMAGING") || upper.Contains("DIGITAL STILL");
        }

        return false;
    }

    /// <summary>
    /// Used only for ordering in Scan; a match moves a device up the list but never decides whether
    /// it is listed.
    /// </summary>
    private static bool ContainsCameraModelHint(string value)
    {
        string upper = value.ToUpperInvariant();
        return upper.Contains("ILCE", StringComparison.Ordinal) ||
               upper.Contains("ALPHA", StringComparison.Ordinal) ||
               upper.Contains("A7IV", StringComparison.Ordinal) ||
               upper.Contains("A7C", StringComparison.Ordinal) ||
               upper.Contains("ZV-", StringComparison.Ordinal);
    }

    /// <summary>
    /// Returns the first value that is not null or whitespace, trimmed, or an empty string when
    /// none qualifies.
    /// </summary>
    private static string FirstNotEmpty(params string[] values) =>
        values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? "";

    /// <summary>
    /// Reads one registry property as text. A 4096-byte buffer is tried first; only when SetupAPI
    /// reports an insufficient buffer and a larger required size is the read repeated with a buffer
    /// of exactly that size. Any other failure returns an empty string.
    /// </summary>
    private static string ReadDeviceProperty(IntPtr deviceInfoSet, ref SpDevinfoData deviceInfoData, int property)
    {
        var buffer = new byte[4096];
        if (!TryReadDeviceProperty(deviceInfoSet, ref deviceInfoData, property, buffer, out int requiredSize))
        {
            // The last Win32 error is available because the import sets SetLastError; it has to be
            // read before any other native call replaces it.
            if (Marshal.GetLastWin32Error() != ErrorInsufficientBuffer || requiredSize <= buffer.Length)
                return "";

            buffer = new byte[requiredSize];
            if (!TryReadDeviceProperty(deviceInfoSet, ref deviceInfoData, property, buffer, out requiredSize))
                return "";
        }

        // requiredSize is the byte count SetupAPI reports; capping it at the buffer length keeps
        // GetString inside the array.
        int byteCount = Math.Min(requiredSize, buffer.Length);
        if (byteCount <= 0)
            return "";

        // SetupDi string properties are REG_SZ/REG_MULTI_SZ UTF-16. Multi-string values
        // are separated with '\0'; keep the readable parts so hardware IDs remain useful.
        string text = Encoding.Unicode.GetString(buffer, 0, byteCount).TrimEnd('\0');
        // Example: a multi-string holding two hardware IDs becomes "ID1; ID2" once it is split on
        // NUL and empty entries are dropped.
        string[] parts = text.Split((char)0, StringSplitOptions.RemoveEmptyEntries);
        return string.Join("; ", parts).Trim();
    }

    /// <summary>
    /// CharSet.Auto binds to the wide-character entry points on Windows, which is why
    /// ReadDeviceProperty decodes the property bytes as UTF-16.
    /// </summary>
    [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
    private static extern IntPtr SetupDiGetClassDevs(
        IntPtr classGuid,
        string enumerator,
        IntPtr hwndParent,
        int flags);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiEnumDeviceInfo(
        IntPtr deviceInfoSet,
        int memberIndex,
        ref SpDevinfoData deviceInfoData);

    [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
    private static extern bool SetupDiGetDeviceRegistryProperty(
        IntPtr deviceInfoSet,
        ref SpDevinfoData deviceInfoData,
        int property,
        out int propertyRegDataType,
        byte[] propertyBuffer,
        int propertyBufferSize,
        out int requiredSize);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiDestroyDeviceInfoList(IntPtr deviceInfoSet);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiSetClassInstallParams(
        IntPtr deviceInfoSet,
        ref SpDevinfoData deviceInfoData,
        ref SpPropChangeParams classInstallParams,
        int classInstallParamsSize);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiCallClassInstaller(
        int installFunction,
        IntPtr deviceInfoSet,
        ref SpDevinfoData deviceInfoData);

    /// <summary>
    /// Restarts every present device that passes LooksLikeSonyCamera and returns true if at least
    /// one restart succeeded. For each match it first tries a property-change restart; if that
    /// fails it falls back to disable, a 200 ms pause, then enable. A device that fails does not
    /// stop the loop, but an exception ends enumeration and the method returns what it had already
    /// achieved.
    /// </summary>
    public static bool ResetSonyUsbDevice()
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return false;
        try
        {
            IntPtr set = SetupDiGetClassDevs(IntPtr.Zero, null, IntPtr.Zero, DigcfPresent | DigcfAllClasses);
            if (set == new IntPtr(-1)) return false;
            bool restarted = false;
            try
            {
                try
                {
                    int index = 0;
                    while (true)
                    {
                        var info = new SpDevinfoData { CbSize = Marshal.SizeOf<SpDevinfoData>() };
                        if (!SetupDiEnumDeviceInfo(set, index++, ref info)) break;
                        string friendlyName = ReadDeviceProperty(set, ref info, SpdrpFriendlyName);
                        string desc = ReadDeviceProperty(set, ref info, SpdrpDeviceDesc);
                        string mfg = ReadDeviceProperty(set, ref info, SpdrpMfg);
                        string hwId = ReadDeviceProperty(set, ref info, SpdrpHardwareId);
                        string location = ReadDeviceProperty(set, ref info, SpdrpLocationInformation);
                        string displayName = FirstNotEmpty(friendlyName, desc, hwId, "Thiết bị Sony");
                        if (LooksLikeSonyCamera(displayName, mfg, hwId, location))
                        {
                            // The header's InstallFunction has to match the function later passed
                            // to SetupDiCallClassInstaller, which applies these parameters.
                            var props = new SpPropChangeParams
                            {
                                ClassInstallHeader = new SpClassInstallHeader
                                {
                                    CbSize = Marshal.SizeOf<SpClassInstallHeader>(),
                                    InstallFunction = DifPropertyChange
                                },
                                StateChange = DicsPropChange,
                                Scope = DicsFlagGlobal,
                                HwProfile = 0
                            };
                            // Both calls must succeed: the parameters are attached to the device
                            // first, then the class installer is invoked to act on them.
                            if (SetupDiSetClassInstallParams(set, ref info, ref props, Marshal.SizeOf<SpPropChangeParams>()) &&
                                SetupDiCallClassInstaller(DifPropertyChange, set, ref info))
                            {
                                restarted = true;
                            }
                            else
                            {
                                // The same struct is reused, so StateChange is the only field that
                                // differs between the disable and enable steps.
                                props.StateChange = DicsDisable;
                                if (SetupDiSetClassInstallParams(set, ref info, ref props, Marshal.SizeOf<SpPropChangeParams>()) &&
                                    SetupDiCallClassInstaller(DifPropertyChange, set, ref info))
                                {
                                    // The enable step runs only after a successful disable.
                                    Thread.Sleep(200);
                                    props.StateChange = DicsEnable;
                                    if (SetupDiSetClassInstallParams(set, ref info, ref props, Marshal.SizeOf<SpPropChangeParams>()) &&
                                        SetupDiCallClassInstaller(DifPropertyChange, set, ref info))
                                    {
                                        restarted = true;
                                    }
                                }
                            }
                        }
                    }
                }
                catch
                {
                }
            }
            finally
            {
                SetupDiDestroyDeviceInfoList(set);
            }
            return restarted;
        }
        catch
        {
            // Exceptions thrown before or outside enumeration, such as when setupapi.dll cannot be
            // loaded, are reported as false.
            return false;
        }
    }

    /// <summary>
    /// Passes the buffer's full length as its size and discards the registry data type; callers
    /// treat the contents as text whatever the type.
    /// </summary>
    private static bool TryReadDeviceProperty(
        IntPtr deviceInfoSet,
        ref SpDevinfoData deviceInfoData,
        int property,
        byte[] buffer,
        out int requiredSize) => SetupDiGetDeviceRegistryProperty(
            deviceInfoSet, ref deviceInfoData, property, out _, buffer, buffer.Length, out requiredSize);

    /// <summary>
    /// Mirrors SP_DEVINFO_DATA; the IntPtr field makes the size differ between 32-bit and 64-bit
    /// processes, which is why CbSize is always computed with Marshal.SizeOf.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct SpDevinfoData
    {
        public int CbSize;
        public Guid ClassGuid;
        public int DevInst;
        public IntPtr Reserved;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct SpClassInstallHeader
    {
        public int CbSize;
        public int InstallFunction;
    }

    /// <summary>
    /// Mirrors SP_PROPCHANGE_PARAMS with the class-install header first, the layout
    /// SetupDiSetClassInstallParams reads.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct SpPropChangeParams
    {
        public SpClassInstallHeader ClassInstallHeader;
        public int StateChange;
        public int Scope;
        public int HwProfile;
    }
}
