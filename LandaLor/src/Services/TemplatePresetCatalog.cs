/*
 * Reads and writes user-made layout presets kept as one JSON list at AppPaths.UserPresetsPath.
 * LoadAll returns whatever that file holds. SaveUserPreset rewrites the whole file, putting the
 * new preset in place of any older one with the same key or name.
 */
using System.Collections.Generic;
using System.IO;
using LandaLor.Models;

namespace LandaLor.Services;

public static class TemplatePresetCatalog
{
    public static IReadOnlyList<TemplatePresetDefinition> Create()
    {
        return new List<TemplatePresetDefinition>();
    }

    /// <summary>
    /// Returns an empty list when the file is missing, holds JSON null or fails to read, because
    /// any exception from reading is swallowed here.
    /// </summary>
    public static IReadOnlyList<TemplatePresetDefinition> LoadAll()
    {
        var presets = new List<TemplatePresetDefinition>();
        if (File.Exists(AppPaths.UserPresetsPath))
        {
            try
            {
                var items = JsonFile.Read<List<TemplatePresetDefinition>>(AppPaths.UserPresetsPath);
                if (items != null) presets.AddRange(items);
            }
            catch { }
        }
        return presets;
    }

    public static void SaveUserPreset(TemplatePresetDefinition preset)
    {
        var dir = Path.GetDirectoryName(AppPaths.UserPresetsPath);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

        var existing = File.Exists(AppPaths.UserPresetsPath)
            ? JsonFile.Read<List<TemplatePresetDefinition>>(AppPaths.UserPresetsPath) ?? new List<TemplatePresetDefinition>()
            : new List<TemplatePresetDefinition>();

        // A preset replaces every stored preset that matches either its key or its name, ignoring
        // case, so saving name "Party" with key "p2" drops both an entry keyed "P2" and one named
        // "party" before appending.
        existing.RemoveAll(p => p.Key.Equals(preset.Key, System.StringComparison.OrdinalIgnoreCase) ||
                                 p.Name.Equals(preset.Name, System.StringComparison.OrdinalIgnoreCase));
        existing.Add(preset);
        JsonFile.Write(AppPaths.UserPresetsPath, existing);
    }

    private static PhotoSlot Slot(int photoNumber, double left, double top, double width, double height) => new()
    {
        PhotoNumber = photoNumber,
        Left = left,
        Top = top,
        Width = width,
        Height = height,
        Rotation = 0,
        CropMode = "Fill"
    };
}
