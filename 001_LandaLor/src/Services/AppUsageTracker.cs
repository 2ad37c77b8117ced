/*
 * Keeps a history of the prints the booth sends: one JSON line per job (time, printer, kind,
 * copies and the printed file's path, so a print can be found and sent again later, offline too)
 * appended to print-history.log in the Logs folder of the user data.
 */
using System;
using System.IO;
using System.Text.Json;

namespace LandaLor.Services;

public static class AppUsageTracker
{
    private static readonly object WriteGate = new();

    public static void RecordPrintEvent(string printerName, string kind, int copies, string filePath)
    {
        string line = JsonSerializer.Serialize(new { at = DateTimeOffset.Now, printer = printerName, kind, copies, file = filePath });
        string logDir = Path.Combine(AppPaths.UserRoot, "Logs");
        lock (WriteGate)
        {
            Directory.CreateDirectory(logDir);
            File.AppendAllText(Path.Combine(logDir, "print-history.log"), line + Environment.NewLine);
        }
    }
}
