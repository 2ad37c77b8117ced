/*
 * The folders the app keeps its data in. The user's data lives under the application-data folder
 * in LandaLor (as SharingScreenLayout keeps its Config there); the assets that ship with the app
 * live in the assets folder beside the executable. Each event keeps its sessions and layouts in a
 * folder of its own under Events.
 */
using System.IO;

namespace LandaLor.Services;

public static class AppPaths
{
    public static string UserRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LandaLor");
    public static string AssetsRoot => Path.Combine(AppContext.BaseDirectory, "assets");
    public static string SessionsRoot => Path.Combine(UserRoot, "Sessions");
    public static string UserEventsPath => Path.Combine(UserRoot, "events.json");
    public static string UserTemplatesPath => Path.Combine(UserRoot, "templates.json");
    public static string UserFramesRoot => Path.Combine(UserRoot, "Frames");
    public static string UserButtonsFolder => Path.Combine(UserRoot, "Buttons");
    public static string UserXmpPresetsFolder => Path.Combine(UserRoot, "XmpPresets");
    public static string UserPresetsPath => Path.Combine(UserRoot, "Config", "template-presets.json");
    public static string UserPrinterProfilesPath => Path.Combine(UserRoot, "Config", "printer-profiles.json");
    public static string UserFiltersPath => Path.Combine(UserRoot, "Config", "filters.json");

    /// <summary>
    /// The event's own folder under Events: named after the event, with invalid file-name
    /// characters replaced, or after its id when it has no name.
    /// </summary>
    public static string GetEventDataRoot(string id, string? name = null)
    {
        string folder = string.IsNullOrWhiteSpace(name) ? id : name;
        var invalid = Path.GetInvalidFileNameChars();
        folder = new string(folder.Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray()).Trim();
        return Path.Combine(UserRoot, "Events", string.IsNullOrWhiteSpace(folder) ? "Event" : folder);
    }

    /// <summary>
    /// Keeps a stored event folder that exists on this machine; one that doesn't (a path from
    /// another machine or a deleted folder) is rebuilt from the event's id and name.
    /// </summary>
    public static string ResolveEventDataDirectory(string? storedDirectory, string id, string? name)
    {
        if (!string.IsNullOrWhiteSpace(storedDirectory) && Directory.Exists(storedDirectory))
            return Path.GetFullPath(storedDirectory);
        return GetEventDataRoot(id, name);
    }

    /// <summary>
    /// A rooted path is returned as it is; a relative one (with either slash) is taken from the
    /// assets folder.
    /// </summary>
    public static string ResolveAssetPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || Path.IsPathRooted(path))
            return path;
        string relative = path.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
        return Path.Combine(AssetsRoot, relative);
    }
}
