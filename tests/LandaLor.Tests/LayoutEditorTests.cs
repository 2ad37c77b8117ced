using System.IO.Compression;
using LandaLor.Models;
using LandaLor.Services;
using Xunit;

namespace LandaLor.Tests;

/// <summary>
/// The layout editor's frame packages (.zip): what Export writes, Import gives back as a layout
/// of its own, and a zip that holds no layout is refused.
/// </summary>
[Collection("UserData")]
public class LayoutEditorTests
{
    [Fact]
    public void ExportThenImportGivesBackTheLayoutWithItsSlotsAndImages()
    {
        using var data = new UserDataFolder();
        var work = Directory.CreateDirectory(Path.Combine(data.Root, "work")).FullName;
        var overlay = Path.Combine(work, "khung-punched-1.png");
        var original = Path.Combine(work, "khung.png");
        File.WriteAllBytes(overlay, [1, 2, 3, 4]);
        File.WriteAllBytes(original, [9, 8, 7]);
        var layout = new TemplateDefinition
        {
            Id = "layout-1", Name = "Đám cưới Lan & Minh (4x6)", OutputKind = "4 x 6", Dpi = 600, PrinterIndex = 2,
            Width = 2400, Height = 3600, OverlayPath = overlay, OriginalOverlayPath = original, ExtraShots = 1, Print2PerPage = true
        };
        layout.PhotoSlots.Add(new PhotoSlot { PhotoNumber = 1, Left = 120, Top = 140, Width = 2160, Height = 1440, Rotation = 0 });
        layout.PhotoSlots.Add(new PhotoSlot { PhotoNumber = 2, Left = 120, Top = 1700, Width = 2160, Height = 1440, Rotation = 5 });
        layout.QrSlots.Add(new PhotoSlot { Left = 2100, Top = 3300, Width = 180, Height = 180 });
        var zip = Path.Combine(work, "frame.zip");

        FrameArchive.Export(layout, zip);
        var imported = FrameArchive.Import(zip);

        Assert.Equal(layout.Name, imported.Name);
        Assert.Equal((layout.OutputKind, layout.Dpi, layout.PrinterIndex, layout.Width, layout.Height, layout.Print2PerPage),
            (imported.OutputKind, imported.Dpi, imported.PrinterIndex, imported.Width, imported.Height, imported.Print2PerPage));
        Assert.Equal(layout.PhotoSlots.Select(s => (s.PhotoNumber, s.Left, s.Top, s.Width, s.Height, s.Rotation)),
            imported.PhotoSlots.Select(s => (s.PhotoNumber, s.Left, s.Top, s.Width, s.Height, s.Rotation)));
        Assert.Equal((2100d, 3300d, 180d, 180d), (imported.QrSlots.Single().Left, imported.QrSlots.Single().Top, imported.QrSlots.Single().Width, imported.QrSlots.Single().Height));
        // The images come back as copies in the user's frames folder, and the layout is a new one.
        Assert.Equal(File.ReadAllBytes(overlay), File.ReadAllBytes(imported.OverlayPath!));
        Assert.Equal(File.ReadAllBytes(original), File.ReadAllBytes(imported.OriginalOverlayPath!));
        Assert.StartsWith(AppPaths.UserFramesRoot, imported.OverlayPath);
        Assert.NotEqual(layout.Id, imported.Id);
        Assert.Equal(overlay, layout.OverlayPath);
    }

    [Fact]
    public void AZipWithoutALayoutIsRefused()
    {
        using var data = new UserDataFolder();
        var zip = Path.Combine(data.Root, "photos.zip");
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
        {
            using var writer = new StreamWriter(archive.CreateEntry("readme.txt").Open());
            writer.Write("không phải frame");
        }

        Assert.Throws<InvalidDataException>(() => FrameArchive.Import(zip));
        Assert.False(Directory.Exists(AppPaths.UserFramesRoot));
    }
}
