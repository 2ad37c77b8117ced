/*
 * Resolves what the filter stage hands the composer when it saves a finished print: the folder the
 * print goes to, as a full path that exists, and the application's resource map.
 */
using System.Globalization;
using System.IO;

namespace LandaLor.Services;

public static class TextLocalization
{
    /// <summary>
    /// Creates the folder when it is missing and returns its full path, so path comparisons with
    /// the composer's output match. The folder is the same for every app and region.
    /// </summary>
    public static string ResolveOutputRootPathForSave(string outputDirectory, App? app, RegionInfo region) =>
        Directory.CreateDirectory(outputDirectory).FullName;

    /// <summary>
    /// The application's resource dictionary, or null without a running application.
    /// </summary>
    public static object? ResolveMapForSaveReports(App? app) => app?.Resources;
}
