/*
 * Scans the digital_props asset folder once for PNG files and caches them as prop items. Each item
 * gets a numbered name and a category chosen by the file's position in path order.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace LandaLor.Services;

public sealed class DigitalPropItem
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Category { get; init; } = "Sticker";
    public string FilePath { get; init; } = "";
}

public static class DigitalPropCatalog
{
    private static readonly List<DigitalPropItem> _items = new();

    public static IReadOnlyList<DigitalPropItem> LoadAll()
    {
        // The first non-empty scan is kept for the life of the process; a missing or empty folder
        // is scanned again on every call.
        if (_items.Count > 0) return _items;

        string assetDir = AppPaths.ResolveAssetPath("digital_props");
        if (!Directory.Exists(assetDir)) return _items;

        var files = Directory.GetFiles(assetDir, "*.png").OrderBy(f => f).ToList();
        int counter = 1;
        foreach (var file in files)
        {
            string filename = Path.GetFileNameWithoutExtension(file);
            string cat = "Phụ kiện";
            // Files 1–10, 11–20 and 21–30 get the first three categories and every later file the
            // fourth, so adding or renaming files can shift items between categories.
            if (counter <= 10) cat = "Kính & Mắt";
            else if (counter <= 20) cat = "Mũ & Nón";
            else if (counter <= 30) cat = "Râu & Nụ cười";
            else cat = "Biển cầm tay & Vui nhộn";

            _items.Add(new DigitalPropItem
            {
                Id = "prop-" + filename,
                Name = $"Phụ kiện {counter}",
                Category = cat,
                FilePath = file
            });
            counter++;
        }

        return _items;
    }
}
