/*
 * Probes attached photo printers through a native status library and writes one JSON object, on
 * one line, to standard output. Main first turns off Windows error dialogs and checks that the
 * library sits beside the executable. It then reads a port table and, for each filled row, calls
 * the per-port getters. Each failed getter becomes -1, 0x80000000 or an empty string, so one bad
 * reading never drops a printer from the list. GetRibbonOffset, GetModelName and ReadAnsiString
 * shape the values, and EscapeJson guards every string field. The exit code is 0 on success, 2
 * when the library is missing and 1 for any other exception.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace LandaLor.DnpProbe;

internal static class Program
{
    const uint SEM_FAILCRITICALERRORS = 1;
    const uint SEM_NOGPFAULTERRORBOX = 2;
    const uint SEM_NOOPENFILEERRORBOX = 0x8000;

    [DllImport("kernel32.dll", SetLastError = false)]
    static extern uint SetErrorMode(uint uMode);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool SetDllDirectory(string? lpPathName);

    /// <summary>
    /// Every getter below takes the zero-based row index of the port table as portno, not the port
    /// id stored in that row.
    /// </summary>
    [DllImport("cspstat.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
    static extern int GetPrinterPortNum([Out] byte[,] pArray, int arraysize);

    [DllImport("cspstat.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
    static extern uint GetStatus(int portno);

    [DllImport("cspstat.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
    static extern int GetMediaCounter(int portno);

    [DllImport("cspstat.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
    static extern int GetInitialMediaCount(int portno);

    [DllImport("cspstat.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
    static extern int GetMediaCountOffset(int portno);

    [DllImport("cspstat.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
    static extern int GetMedia(int portno, IntPtr media);

    [DllImport("cspstat.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
    static extern int GetCounterL(int portno);

    [DllImport("cspstat.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
    static extern int GetCounterA(int portno);

    [DllImport("cspstat.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
    static extern int GetCounterB(int portno);

    [DllImport("cspstat.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
    static extern int GetSerialNo(int portno, IntPtr ret);

    [DllImport("cspstat.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
    static extern int GetFirmwVersion(int portno, IntPtr ret);

    [DllImport("cspstat.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
    static extern int GetPQTY(int portno);

    static int Main(string[] args)
    {
        // UTF-8 without a byte order mark, so the first byte a reader sees is the opening brace of
        // the JSON.
        Console.OutputEncoding = new UTF8Encoding(false);
        try
        {
            // Suppresses the critical-error, fault and file-open dialogs, so a missing or crashing
            // driver cannot leave a modal box blocking an unattended run.
            SetErrorMode(SEM_FAILCRITICALERRORS | SEM_NOGPFAULTERRORBOX | SEM_NOOPENFILEERRORBOX);
            string? baseDir = AppDomain.CurrentDomain.BaseDirectory;
            if (!string.IsNullOrEmpty(baseDir))
            {
                // Adds the executable's folder to the native DLL search path; a failure here is
                // ignored because the existence check that follows reports the missing case.
                try { SetDllDirectory(baseDir); } catch { }
                string dllPath = System.IO.Path.Combine(baseDir, "cspstat.dll");
                // When baseDir is empty this check is skipped, and a load failure instead surfaces
                // as an exception with exit code 1.
                if (!System.IO.File.Exists(dllPath))
                {
                    WriteError("cspstat.dll not found");
                    return 2;
                }
            }

            // Eight rows of two bytes, so 16 is the total byte size passed to the library; column
            // 0 is read as device type and column 1 as port id.
            byte[,] portArray = new byte[8, 2];
            int n = GetPrinterPortNum(portArray, 16);
            // Clamping to 0..8 turns a negative result into an empty printer list, and keeps a
            // larger count from indexing past the eight rows.
            if (n < 0)
                n = 0;
            if (n > 8)
                n = 8;

            var sb = new StringBuilder(512);
            sb.Append("{\"ok\":true,\"printers\":[");
            for (int i = 0; i < n; i++)
            {
                if (i > 0)
                    sb.Append(',');
                int dType = portArray[i, 0];
                int portId = portArray[i, 1];
                int ribbonOffset = GetRibbonOffset(dType);

                uint status = 0;
                // A throwing call sets statusCode to 0x80000000 instead of aborting the whole run.
                try { status = GetStatus(i); } catch { status = 0x80000000u; }

                int rawCnt = -1;
                try { rawCnt = GetMediaCounter(i); } catch { rawCnt = -1; }
                // Example: type 4 with a raw count of 300 gives 250; a raw count of 30 gives 0
                // through Math.Max; a failed read stays -1.
                int remaining = rawCnt >= 0 ? Math.Max(0, rawCnt - ribbonOffset) : -1;

                int initialCount = -1;
                try { initialCount = GetInitialMediaCount(i); } catch { initialCount = -1; }

                int offsetDll = -1;
                try { offsetDll = GetMediaCountOffset(i); } catch { offsetDll = -1; }

                // ReadAnsiString runs each lambda immediately, so capturing the loop variable i
                // reads the current port.
                string mediaCode = ReadAnsiString(p => GetMedia(i, p));
                string serial = ReadAnsiString(p => GetSerialNo(i, p));
                string firmware = ReadAnsiString(p => GetFirmwVersion(i, p));

                int lifeCounter = -1;
                try { lifeCounter = GetCounterL(i); } catch { lifeCounter = -1; }
                int counterA = -1;
                try { counterA = GetCounterA(i); } catch { counterA = -1; }
                int counterB = -1;
                try { counterB = GetCounterB(i); } catch { counterB = -1; }

                int pqty = -1;
                try { pqty = GetPQTY(i); } catch { pqty = -1; }

                sb.Append('{');
                sb.Append("\"portIndex\":").Append(i);
                sb.Append(",\"portId\":").Append(portId);
                sb.Append(",\"deviceType\":").Append(dType);
                sb.Append(",\"modelName\":\"").Append(EscapeJson(GetModelName(dType))).Append('"');
                // statusCode is unsigned and is formatted with the invariant culture so the digits
                // stay plain.
                sb.Append(",\"statusCode\":").Append(status.ToString(System.Globalization.CultureInfo.InvariantCulture));
                sb.Append(",\"rawMediaCounter\":").Append(rawCnt);
                sb.Append(",\"ribbonOffset\":").Append(ribbonOffset);
                sb.Append(",\"dllMediaOffset\":").Append(offsetDll);
                sb.Append(",\"mediaRemaining\":").Append(remaining);
                sb.Append(",\"initialMediaCount\":").Append(initialCount);
                sb.Append(",\"mediaCode\":\"").Append(EscapeJson(mediaCode)).Append('"');
                sb.Append(",\"serialNumber\":\"").Append(EscapeJson(serial)).Append('"');
                sb.Append(",\"firmware\":\"").Append(EscapeJson(firmware)).Append('"');
                sb.Append(",\"lifeCounter\":").Append(lifeCounter);
                sb.Append(",\"counterA\":").Append(counterA);
                sb.Append(",\"counterB\":").Append(counterB);
                sb.Append(",\"pqty\":").Append(pqty);
                sb.Append('}');
            }
            sb.Append("]}");
            Console.WriteLine(sb.ToString());
            return 0;
        }
        catch (Exception ex)
        {
            WriteError(ex.GetType().Name + ": " + ex.Message);
            return 1;
        }
    }

    /// <summary>
    /// Device types 20 and 30 subtract nothing from the raw media counter; every other type
    /// subtracts 50.
    /// </summary>
    static int GetRibbonOffset(int deviceType) =>
        deviceType is 20 or 30 ? 0 : 50;

    /// <summary>
    /// Unlisted types still get a name that embeds the numeric type, so the JSON never lacks
    /// modelName.
    /// </summary>
    static string GetModelName(int deviceType) => deviceType switch
    {
        1 => "DNP CV",
        2 => "DNP CW",
        3 => "DNP DS40",
        4 => "DNP DS80",
        5 => "DNP DS-RX1 / RX1HS",
        6 => "DNP CW02",
        8 => "DNP DS80DX",
        10 => "DNP Tower",
        20 => "DNP DS620",
        30 => "DNP DS820",
        _ => "DNP Printer (#" + deviceType + ")"
    };

    static string ReadAnsiString(Func<IntPtr, int> getter)
    {
        // A fixed 256-byte buffer, zeroed first so the ANSI read always finds a terminator even if
        // the getter writes less.
        IntPtr p = Marshal.AllocHGlobal(256);
        try
        {
            for (int i = 0; i < 256; i++)
                Marshal.WriteByte(p, i, 0);
            int rc = getter(p);
            // A return of zero or below counts as failure, whatever the buffer holds.
            if (rc <= 0)
                return "";
            string? s = Marshal.PtrToStringAnsi(p);
            return string.IsNullOrEmpty(s) ? "" : s!.Trim();
        }
        catch
        {
            // Any exception in the native call or the conversion yields an empty string; the
            // finally block still frees the buffer.
            return "";
        }
        finally
        {
            Marshal.FreeHGlobal(p);
        }
    }

    static void WriteError(string msg)
    {
        // Same shape as the success output, so a consumer can always read the printers array.
        Console.WriteLine("{\"ok\":false,\"error\":\"" + EscapeJson(msg) + "\",\"printers\":[]}");
    }

    static string EscapeJson(string s)
    {
        if (string.IsNullOrEmpty(s))
            return "";
        var sb = new StringBuilder(s.Length);
        foreach (char c in s)
        {
            switch (c)
            {
                case '"':
                    sb.Append("\\\"");
                    break;
                case '\\':
                    sb.Append("\\\\");
                    break;
                case '\n':
                    sb.Append("\\n");
                    break;
                case '\r':
                    sb.Append("\\r");
                    break;
                case '\t':
                    sb.Append("\\t");
                    break;
                default:
                    if (c < 0x20)
                        break;
                    sb.Append(c);
                    break;
            }
        }
        return sb.ToString();
    }
}
