/*
 * Keeps a record of what the booth printed: one JSON line per print job in Logs/print-usage.log
 * under the user's data folder (time, printer, source, copies and the printed file), so a print
 * can be found and reprinted later, also offline.
 */
using System.IO;
using System.Text.Json;

namespace LandaLor.Services;

public static class AppUsageTracker
{
    private static readonly object _fileLock = new();

    public static void RecordPrintEvent(string printerName, string source, int copies, string filePath)
    {
        var logDir = Path.Combine(AppPaths.UserRoot, "Logs");
        Directory.CreateDirectory(logDir);
        var line = JsonSerializer.Serialize(new { time = DateTimeOffset.Now, printer = printerName, source, copies, file = filePath });
        lock (_fileLock)
        {
            File.AppendAllText(Path.Combine(logDir, "print-usage.log"), line + Environment.NewLine);
        }
    }
}
