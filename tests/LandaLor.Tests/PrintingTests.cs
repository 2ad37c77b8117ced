using LandaLor.Models;
using LandaLor.Services;
using Xunit;

namespace LandaLor.Tests;

[Collection("UserData")]
public class PrintingTests
{
    [Fact]
    public void EventQuotasLeaveWhatTheLimitsAllowAndALimitOfZeroIsUncapped()
    {
        var ev = new EventDefinition
        {
            EnablePrintLimits = true,
            EventPrintLimit = 100,
            PrintCount = 97,
            Printer1Limit = 40,
            Printer1PrintCount = 40,
            Printer2Limit = 0,
            Printer2PrintCount = 57,
        };

        // The print dialog refuses a quantity above what is left: 4 copies here, where 3 remain.
        Assert.Equal((3, 0), (ev.EventPrintRemaining, ev.Printer1Remaining));
        Assert.True(ev.Printer2Remaining >= 99, "an uncapped printer never refuses a request");
        Assert.Equal("Sự kiện: 97/100 (còn 3)", ev.PrintQuotaSummary);

        ev.EventPrintLimit = 0;
        Assert.Equal("Máy 1: 40/40 | Máy 2: Không giới hạn", ev.PrintQuotaSummary);

        ev.PrintCount = 130;
        ev.EventPrintLimit = 100;
        Assert.Equal(0, ev.EventPrintRemaining);

        ev.EnablePrintLimits = false;
        Assert.Equal("Không giới hạn in", ev.PrintQuotaSummary);
    }

    [Fact]
    public void WithoutSavedProfilesPrinterOneIsThePhotoPrinterAndPrinterTwoTheA4One()
    {
        using var data = new UserDataFolder();

        var profiles = new PrinterProfileRepository().Load();

        Assert.Equal(new[] { ("primary-photo-printer", "Primary", "6x4", true), ("secondary-photo-printer", "Secondary", "A4", false) },
            profiles.Select(p => (p.Id, p.Role, p.PaperSize, p.Borderless)));
        Assert.All(profiles, p => Assert.False(p.IsConfigured));
    }

    [Fact]
    public void SavedProfilesWithoutRoleOrPaperGetTheSlotTheirPlaceOrIdGives()
    {
        using var data = new UserDataFolder();
        Directory.CreateDirectory(Path.GetDirectoryName(AppPaths.UserPrinterProfilesPath)!);
        File.WriteAllText(AppPaths.UserPrinterProfilesPath,
            """[ { "Id": "booth-a" }, { "Id": "backup-primary", "PaperSize": "" }, { "Id": "report", "PaperSize": "" } ]""");

        var profiles = new PrinterProfileRepository().Load();

        Assert.Equal(new[] { ("booth-a", "Primary", "6x4"), ("backup-primary", "Primary", "6x4"), ("report", "Secondary", "A4") },
            profiles.Select(p => (p.Id, p.Role, p.PaperSize)));

        File.WriteAllText(AppPaths.UserPrinterProfilesPath, "[]");
        Assert.Equal(new[] { "Primary", "Secondary" }, new PrinterProfileRepository().Load().Select(p => p.Role));
    }

    [Fact]
    public void BothPrintersSettingsComeBackAfterSavingAndAnUnknownQueueFallsBackToItsRolesPaper()
    {
        using var data = new UserDataFolder();
        var dnp = new PrinterProfile { Id = "primary-photo-printer", Role = "Primary", WindowsPrinterName = "DNP DS-RX1", AlignmentOffsetX = 12, AlignmentScale = 180, ColorGamma = 1.2 };
        var epson = new PrinterProfile { Id = "secondary-photo-printer", Role = "Secondary", WindowsPrinterName = "EPSON L8050 Series", Dpi = 300 };

        new PrinterProfileRepository().Save(new[] { dnp, epson });
        var loaded = new PrinterProfileRepository().Load();

        Assert.Equal(new[] { ("DNP DS-RX1", "Primary"), ("EPSON L8050 Series", "Secondary") }, loaded.Select(p => (p.WindowsPrinterName, p.Role)));
        Assert.Equal((12d, 150d, 1.2), (loaded[0].AlignmentOffsetX, loaded[0].AlignmentScale, loaded[0].ColorGamma));
        Assert.Equal(300, loaded[1].Dpi);
        // Neither queue is installed here, so each slot's paper comes from its role.
        Assert.Equal(("Giấy 4x6 ngang", "6x4"), (loaded[0].DetectedPaperShortName, loaded[0].PaperSize));
        Assert.Equal(("Giấy A4 dọc", "A4"), (loaded[1].DetectedPaperShortName, loaded[1].PaperSize));
    }

    [Fact]
    public void SecondaryPrinterReloadedShowsA4WhateverItsId()
    {
        using var data = new UserDataFolder();
        new PrinterProfileRepository().Save(new[] { new PrinterProfile { Id = "backup", Role = "Secondary", WindowsPrinterName = "EPSON L8050 Series" } });

        Assert.Equal("Giấy A4 dọc", Assert.Single(new PrinterProfileRepository().Load()).DetectedPaperShortName);
    }
}
