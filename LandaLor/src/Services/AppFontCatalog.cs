/*
 * The fonts the app offers in its font pickers and the FontFamily each name is drawn with. Studio
 * fonts are the .ttf and .otf files under the app's assets/fonts folder (the font manager adds its
 * uploads to assets/fonts/custom) and in the signed-in account's fonts folder; Windows fonts are
 * the families GDI lists as installed. Both name lists and the families resolved for names that
 * are not studio fonts are cached until InvalidateCache drops them; the studio list is dropped on
 * every call, the Windows list and the resolved fallbacks only when asked.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Windows.Media;

namespace LandaLor.Services;

public static class AppFontCatalog
{
    private const string DefaultFontName = "Segoe UI";

    private static readonly object Sync = new();
    private static Dictionary<string, FontFamily>? _studioFamilies;
    private static List<string>? _windowsFontNames;
    private static readonly Dictionary<string, FontFamily> FallbackFamilies = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The signed-in account's fonts folder, or null when no account's fonts are registered.
    /// </summary>
    public static string? AccountCustomFontsDirectory { get; private set; }

    public static void SetAccountCustomFontsDirectory(string? directory)
    {
        lock (Sync)
        {
            AccountCustomFontsDirectory = string.IsNullOrWhiteSpace(directory) ? null : directory;
            _studioFamilies = null;
        }
    }

    /// <summary>
    /// Drops the studio font list so the next read scans the folders again. updateGdiCollection
    /// also re-reads the installed Windows fonts, and alsoTextMeasurementFallback drops the
    /// families already resolved for non-studio names, so text is measured with fonts resolved
    /// afresh.
    /// </summary>
    public static void InvalidateCache(bool updateGdiCollection = true, bool alsoTextMeasurementFallback = false)
    {
        lock (Sync)
        {
            _studioFamilies = null;
            if (updateGdiCollection) _windowsFontNames = null;
            if (alsoTextMeasurementFallback) FallbackFamilies.Clear();
        }
    }

    /// <summary>
    /// Studio fonts first, then (when includeWindowsFonts) the Windows fonts, each sorted by name
    /// and a name listed only once whatever its case. forceRefresh rescans both sources first.
    /// </summary>
    public static IReadOnlyList<string> GetAllFontNames(bool includeWindowsFonts, bool forceRefresh)
    {
        if (forceRefresh) InvalidateCache(true);
        lock (Sync)
        {
            var names = StudioFamilies().Keys.OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
            if (includeWindowsFonts) names.AddRange(WindowsFontNames());
            return names.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }
    }

    /// <summary>
    /// Keeps the names that contain the query, ignoring case and surrounding spaces; a blank
    /// query keeps them all. The order of the source is kept.
    /// </summary>
    public static List<string> FilterFontNames(IEnumerable<string> fonts, string? query)
    {
        var q = query?.Trim() ?? "";
        return fonts.Where(f => q.Length == 0 || f.Contains(q, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    /// <summary>
    /// A studio font is drawn from its file; any other name is looked up among the installed
    /// fonts, and a blank name gets Segoe UI.
    /// </summary>
    public static FontFamily ResolveFontFamily(string? fontName)
    {
        var name = string.IsNullOrWhiteSpace(fontName) ? DefaultFontName : fontName.Trim();
        lock (Sync)
        {
            if (StudioFamilies().TryGetValue(name, out var studio)) return studio;
            if (!FallbackFamilies.TryGetValue(name, out var family))
            {
                family = new FontFamily(name);
                FallbackFamilies[name] = family;
            }
            return family;
        }
    }

    private static Dictionary<string, FontFamily> StudioFamilies()
    {
        if (_studioFamilies != null) return _studioFamilies;
        var families = new Dictionary<string, FontFamily>(StringComparer.OrdinalIgnoreCase);
        var folders = new List<string>();
        var assetFonts = Path.Combine(AppPaths.AssetsRoot, "fonts");
        if (Directory.Exists(assetFonts))
        {
            folders.Add(assetFonts);
            folders.AddRange(Directory.GetDirectories(assetFonts, "*", SearchOption.AllDirectories));
        }
        if (AccountCustomFontsDirectory != null && Directory.Exists(AccountCustomFontsDirectory))
        {
            folders.Add(AccountCustomFontsDirectory);
        }

        foreach (var folder in folders)
        {
            bool hasFontFiles = Directory.EnumerateFiles(folder).Any(f =>
                f.EndsWith(".ttf", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".otf", StringComparison.OrdinalIgnoreCase));
            if (!hasFontFiles) continue;
            try
            {
                // A font that fails to load is left out; the others in its folder still count.
                foreach (var family in Fonts.GetFontFamilies(new Uri(Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar)))
                {
                    var name = family.FamilyNames.Values.FirstOrDefault() ?? family.Source.Split('#').Last();
                    if (!string.IsNullOrWhiteSpace(name)) families.TryAdd(name, family);
                }
            }
            catch { }
        }
        return _studioFamilies = families;
    }

    private static List<string> WindowsFontNames()
    {
        if (_windowsFontNames != null) return _windowsFontNames;
        using var installed = new InstalledFontCollection();
        return _windowsFontNames = installed.Families
            .Select(f => f.Name)
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}
