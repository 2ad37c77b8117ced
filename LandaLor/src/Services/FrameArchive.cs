/*
 * Packs a layout into one .zip file and reads it back. layout.json holds the TemplateDefinition
 * (name, paper label, pixel size, DPI, printer, photo and QR slots) with its two images replaced
 * by the names of the entries that carry them: overlay.<ext> for the frame the photos go under
 * and, when the layout keeps a separate unpunched frame, original.<ext>. Import unpacks the images
 * into a folder of their own under the user's frames folder and gives the layout a new id, so an
 * imported frame is saved as a new layout rather than over the one it was exported from. A zip
 * without layout.json is not a frame package and is refused with an InvalidDataException.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using LandaLor.Models;

namespace LandaLor.Services;

public static class FrameArchive
{
    private const string LayoutEntryName = "layout.json";

    public static void Export(TemplateDefinition template, string zipPath)
    {
        // The package describes a copy, so the layout in use keeps its own image paths.
        var package = JsonSerializer.Deserialize<TemplateDefinition>(JsonSerializer.Serialize(template))!;
        string? overlay = ExistingImage(template.OverlayPath);
        string? original = ExistingImage(template.OriginalOverlayPath);

        if (File.Exists(zipPath)) File.Delete(zipPath);
        using var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create);
        package.OverlayPath = overlay == null ? null : AddImage(zip, "overlay", overlay);
        // An original that is the overlay itself (or missing) points at the overlay entry.
        bool originalIsOverlay = original == null
            || (overlay != null && string.Equals(Path.GetFullPath(original), Path.GetFullPath(overlay), StringComparison.OrdinalIgnoreCase));
        package.OriginalOverlayPath = originalIsOverlay ? package.OverlayPath : AddImage(zip, "original", original!);

        using var layoutStream = zip.CreateEntry(LayoutEntryName).Open();
        JsonSerializer.Serialize(layoutStream, package, new JsonSerializerOptions { WriteIndented = true });
    }

    public static TemplateDefinition Import(string zipPath)
    {
        using var zip = ZipFile.OpenRead(zipPath);
        var layoutEntry = zip.GetEntry(LayoutEntryName)
            ?? throw new InvalidDataException("Tệp .zip không phải gói frame (thiếu layout.json).");
        TemplateDefinition? template;
        using (var layoutStream = layoutEntry.Open())
        {
            template = JsonSerializer.Deserialize<TemplateDefinition>(layoutStream);
        }
        if (template == null) throw new InvalidDataException("Gói frame không chứa layout.");

        string folder = Path.Combine(AppPaths.UserFramesRoot, "imported-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        template.OverlayPath = ExtractImage(zip, template.OverlayPath, folder);
        template.OriginalOverlayPath = ExtractImage(zip, template.OriginalOverlayPath, folder);
        template.Id = Guid.NewGuid().ToString("N");
        return template;
    }

    private static string? ExistingImage(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        var resolved = AppPaths.ResolveAssetPath(path);
        return File.Exists(resolved) ? resolved : null;
    }

    private static string AddImage(ZipArchive zip, string entryStem, string path)
    {
        var entryName = entryStem + Path.GetExtension(path).ToLowerInvariant();
        zip.CreateEntryFromFile(path, entryName);
        return entryName;
    }

    /// <summary>
    /// Only the entry's file name is used, so a crafted entry path cannot write outside the
    /// folder; an image named twice is unpacked once.
    /// </summary>
    private static string? ExtractImage(ZipArchive zip, string? entryName, string folder)
    {
        if (string.IsNullOrWhiteSpace(entryName)) return null;
        var entry = zip.GetEntry(entryName);
        if (entry == null) return null;
        var target = Path.Combine(folder, Path.GetFileName(entry.FullName));
        if (!File.Exists(target)) entry.ExtractToFile(target);
        return target;
    }
}
