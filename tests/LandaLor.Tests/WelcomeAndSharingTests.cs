/*
 * Checks the shared default for the sharing screen, which is stored as a layout file plus a bundle
 * file that also carries background settings and a timestamp. Saving a bundle must seed a new
 * event. The first load creates a default layout, and later loads upgrade older saved layouts and
 * write the upgrade back. An unreadable bundle must leave an event's own background untouched and
 * copy the default layout into the event's existing layout objects.
 */
using System.Text.Json;
using LandaLor.Models;
using LandaLor.Services;
using Xunit;

namespace LandaLor.Tests;

[Collection("UserData")]
public class WelcomeAndSharingTests
{
    static readonly TemplateDefinition[] NoTemplates = Array.Empty<TemplateDefinition>();

    [Fact]
    public void LayoutSavedAsTeamDefaultIsWhatANewEventStartsWith()
    {
        using var data = new UserDataFolder();
        // The preset gives every built-in element its default place, and the test then changes
        // only a few values on top of it.
        var edited = new SharingScreenLayout();
        edited.ApplyPresetDefault();
        edited.QrButton.X = 1200;
        edited.PhotoBox.Width = 1300;
        edited.CustomButtons.Add(new SharingButtonConfig { Id = "custom_1", Label = "Nút 1", X = 620, Y = 960, IsCustom = true, ActionKind = "Print" });

        // As SaveSharingLayoutAsDefault_Click builds and saves it.
        var layoutToSave = new SharingScreenLayout();
        layoutToSave.CopyFrom(edited);
        SharingScreenLayout.SaveDefaultBundle(new SharingDefaultBundle
        {
            SharingLayout = layoutToSave,
            SharingBackgroundPath = "sharing_bg.png",
            SharingBackgroundBlur = 6,
            SharingBackgroundOpacity = 80,
            TemplateSelectionBackgroundPath = "template_bg.png",
            TemplateSelectionBackgroundOpacity = 0,
            UpdatedAtUtc = 1_700_000_000_000,
        });

        // The new event is expected to start from the saved bundle: the edited values come through
        // and the untouched ones keep the preset.
        var created = new EventRepository().CreateDefaultEvent(NoTemplates);

        Assert.Equal((1200, 686), (created.SharingLayout.QrButton.X, created.SharingLayout.QrButton.Y));
        Assert.Equal((56, 1300), (created.SharingLayout.PhotoBox.X, created.SharingLayout.PhotoBox.Width));
        var custom = Assert.Single(created.SharingLayout.CustomButtons);
        Assert.Equal(("custom_1", "Print", 620), (custom.Id, custom.ActionKind, custom.X));
        Assert.Equal(("sharing_bg.png", 6d, 80d), (created.SharingBackgroundPath, created.SharingBackgroundBlur, created.SharingBackgroundOpacity));
        // A saved template-selection opacity of 0 is expected to come back as 100, while the
        // sharing background values are kept as saved.
        Assert.Equal(("template_bg.png", 100d), (created.TemplateSelectionBackgroundPath, created.TemplateSelectionBackgroundOpacity));

        // The layout alone is mirrored for events that only read the default layout, and the
        // bundle keeps the timestamp the cloud sync compares with.
        Assert.Equal(1200, new EventDefinition().SharingLayout.QrButton.X);
        Assert.Equal(1_700_000_000_000, SharingScreenLayout.LoadDefaultBundle()!.UpdatedAtUtc);
    }

    [Fact]
    public void DefaultLayoutIsMadeOnFirstLoadAndOlderSavedLayoutsAreUpgraded()
    {
        using var data = new UserDataFolder();

        // Before anything loads it there is no default layout file, and LoadDefaultLayout is
        // expected to create one.
        Assert.False(SharingScreenLayout.HasDefaultLayout());
        var first = SharingScreenLayout.LoadDefaultLayout();
        Assert.True(SharingScreenLayout.HasDefaultLayout());
        Assert.Equal((408, "btn_done.png"), (first.DoneButton.Width, first.DoneButton.CustomImagePath));

        // A saved layout missing a built-in image gets the bundled one; an uploaded image stays.
        var saved = SharingScreenLayout.LoadDefaultLayout();
        saved.PrintButton.X = 1300;
        saved.QrButton.CustomImagePath = "";
        saved.RetakeButton.CustomImagePath = "retake_user.png";
        SharingScreenLayout.SaveDefaultLayout(saved);
        var filled = SharingScreenLayout.LoadDefaultLayout();
        // The empty QR image is filled with the bundled "btn_qr.png", while the uploaded retake
        // image and the moved print button are kept.
        Assert.Equal(("btn_qr.png", "retake_user.png", 1300), (filled.QrButton.CustomImagePath, filled.RetakeButton.CustomImagePath, filled.PrintButton.X));

        // A layout still pointing at the old round button images is reset to the default
        // arrangement, and the reset is written back.
        filled.DoneButton.CustomImagePath = "DONE_20260907.png";
        SharingScreenLayout.SaveDefaultLayout(filled);
        var reset = SharingScreenLayout.LoadDefaultLayout();
        // The reset replaces every button: the print button returns to X 1478, and even the
        // uploaded retake image gives way to "btn_retake.png".
        Assert.Equal((1478, "btn_done.png", "btn_retake.png"), (reset.PrintButton.X, reset.DoneButton.CustomImagePath, reset.RetakeButton.CustomImagePath));
        // The file is parsed directly to show that the reset was saved, not just returned.
        var written = JsonSerializer.Deserialize<SharingScreenLayout>(File.ReadAllText(SharingScreenLayout.GetDefaultLayoutFilePath()))!;
        Assert.Equal((1478, "btn_done.png"), (written.PrintButton.X, written.DoneButton.CustomImagePath));

        // The bottom-row arrangement is not an old layout: saved as the default, it is kept.
        reset.ApplyPresetBottom();
        SharingScreenLayout.SaveDefaultLayout(reset);
        Assert.Equal(664, SharingScreenLayout.LoadDefaultLayout().FiltersStrip.X);
    }

    [Fact]
    public void UnreadableBundleLeavesTheEventItsBackgroundAndAppliesTheLayoutInPlace()
    {
        using var data = new UserDataFolder();
        var layout = new SharingScreenLayout();
        layout.ApplyPresetDefault();
        // The default layout file carries FlipButton.Y = 400, which the event is expected to
        // receive.
        layout.FlipButton.Y = 400;
        SharingScreenLayout.SaveDefaultLayout(layout);
        // Truncated JSON makes the bundle unreadable, so LoadDefaultBundle returns null and the
        // layout file is used instead.
        File.WriteAllText(SharingScreenLayout.GetDefaultBundleFilePath(), "{ \"SharingLayout\": ");

        var ev = new EventDefinition { SharingBackgroundPath = "own_bg.png", SharingBackgroundOpacity = 45 };
        ev.SharingLayout.FlipButton.Y = 999;
        // The reference is kept to check that the default is copied into the existing button
        // object rather than replacing it.
        var boundFlip = ev.SharingLayout.FlipButton;
        SharingScreenLayout.ApplyDefaultBundleToEvent(ev);

        Assert.Null(SharingScreenLayout.LoadDefaultBundle());
        Assert.Same(boundFlip, ev.SharingLayout.FlipButton);
        Assert.Equal(400, ev.SharingLayout.FlipButton.Y);
        // No bundle could be read, so the event's own background path and opacity stay as they
        // were.
        Assert.Equal(("own_bg.png", 45d), (ev.SharingBackgroundPath, ev.SharingBackgroundOpacity));
    }
}
