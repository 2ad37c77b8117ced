/*
 * A quick-start layout the user saved: page size, paper label and photo slots, without a frame
 * image. ToTemplateDefinition makes a new library template from it once a frame has been drawn for
 * it. Kept as JSON by TemplatePresetCatalog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace LandaLor.Models;

public sealed class TemplatePresetDefinition
{
    public string Key { get; set; } = "";
    public string Name { get; set; } = "";
    public string Category { get; set; } = "";
    public string? OutputKind { get; set; }
    public string Description { get; set; } = "";
    public int Width { get; set; }
    public int Height { get; set; }
    public int ExtraShots { get; set; }
    public List<PhotoSlot> PhotoSlots { get; set; } = new();

    [JsonIgnore]
    public string DetailLabel => $"{Width}x{Height} px • {PhotoSlots.Count} ô ảnh";

    /// <summary>
    /// A new template with its own id, the given frame and name, and copies of the preset's slots,
    /// so editing one later leaves the other as it is. The printer is left for the repository to
    /// choose when it is saved.
    /// </summary>
    public TemplateDefinition ToTemplateDefinition(string overlayPath, string name) => new()
    {
        Id = Guid.NewGuid().ToString("N"),
        Name = name,
        OutputKind = OutputKind,
        Width = Width,
        Height = Height,
        OverlayPath = overlayPath,
        OriginalOverlayPath = overlayPath,
        ExtraShots = ExtraShots,
        PhotoSlots = PhotoSlots.Select(s => new PhotoSlot
        {
            PhotoNumber = s.PhotoNumber,
            Left = s.Left,
            Top = s.Top,
            Width = s.Width,
            Height = s.Height,
            Rotation = s.Rotation,
            CropMode = s.CropMode
        }).ToList()
    };
}
