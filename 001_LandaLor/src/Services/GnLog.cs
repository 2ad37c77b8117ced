/*
 * The app's running log: one line per entry (time, source, message) appended to app.log in the
 * Logs folder of the user data, which the app trims at startup with its other logs. Logging never
 * fails the caller: a line that can't be written is dropped.
 */
using System;
using System.IO;

namespace LandaLor.Services;

public static class GnLog
{
    private static readonly object WriteGate = new();

    public static void Info(string source, string message)
    {
        try
        {
            string logDir = Path.Combine(AppPaths.UserRoot, "Logs");
            lock (WriteGate)
            {
                Directory.CreateDirectory(logDir);
                File.AppendAllText(Path.Combine(logDir, "app.log"), $"{DateTimeOffset.Now:O} [{source}] {message}{Environment.NewLine}");
            }
        }
        catch (Exception)
        {
        }
    }
}
