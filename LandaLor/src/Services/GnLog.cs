/*
 * The app's general log: one line per entry in Logs/app.log under the user's data folder, with a
 * round-trip timestamp, the level and the caller's category. Logging never throws.
 */
using System.IO;

namespace LandaLor.Services;

public static class GnLog
{
    private static readonly object _fileLock = new();

    public static void Info(string category, string message)
    {
        try
        {
            var logDir = Path.Combine(AppPaths.UserRoot, "Logs");
            Directory.CreateDirectory(logDir);
            lock (_fileLock)
            {
                File.AppendAllText(Path.Combine(logDir, "app.log"),
                    $"{DateTimeOffset.Now:O} INFO [{category}] {message.Replace("\r", " ").Replace("\n", " ")}{Environment.NewLine}");
            }
        }
        catch { }
    }
}
