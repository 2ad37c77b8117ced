/*
 * Tests the event repository, the custom-template repository and the session store by saving
 * through one instance and reading back through a new one, so each result comes from the files on
 * disk. Every test opens a UserDataFolder first, so those files land in a fresh temporary data
 * folder that is removed afterwards. Strip builds the one template shape the tests need, and only
 * its width and height change from test to test. The empty NoTemplates array is passed wherever a
 * template list is required.
 */
using System.Text.Json;
using LandaLor.Models;
using LandaLor.Services;
using Xunit;

namespace LandaLor.Tests;

/// <summary>
/// The "UserData" collection keeps these tests from running alongside other tests that also repoint
/// the process-wide data folder.
/// </summary>
[Collection("UserData")]
public class StoresTests
{
    /// <summary>
    /// Photo numbers 1, 2, 1 reuse photo 1, and the saved-template test expects RequiredPhotos to
    /// be 2 for this. The page size passed in decides the printer: 1200x1800 is expected to give
    /// PrinterIndex 1, and 2480x3508 to give 2.
    /// </summary>
    static TemplateDefinition Strip(string id, int width, int height) => new()
    {
        Id = id,
        Name = "Strip " + id,
        OutputKind = "2x6",
        Width = width,
        Height = height,
        OverlayPath = "frames/strip.png",
        PhotoSlots =
        {
            new PhotoSlot { PhotoNumber = 1, Left = 30, Top = 40, Width = 540, Height = 400, Rotation = 2, CropMode = "Fill" },
            new PhotoSlot { PhotoNumber = 2, Left = 30, Top = 480, Width = 540, Height = 400 },
            new PhotoSlot { PhotoNumber = 1, Left = 630, Top = 40, Width = 540, Height = 400 },
        },
        QrSlots = { new PhotoSlot { Left = 1000, Top = 1600, Width = 160, Height = 160 } },
    };

    static readonly TemplateDefinition[] NoTemplates = Array.Empty<TemplateDefinition>();

    [Fact]
    public void EventDuplicatedSavedAndLoadedBackKeepsItsSettingsUnderANewId()
    {
        using var data = new UserDataFolder();
        var repository = new EventRepository();
        var source = repository.CreateDefaultEvent(NoTemplates);
        source.Name = "Tiệc cưới An & Bình";
        source.WelcomeTitle = "AN & BÌNH";
        source.FirstShotDelaySeconds = 5;
        source.TemplateIds.Add("custom-1");
        source.SessionVideoFrameDuration = 3;
        source.AutoCreateVideo = false;

        // The test expects Duplicate to assign a new Id and to add " - Copy" to the name, while
        // every other setting set above is carried over.
        var copy = repository.Duplicate(source, includeMedia: true);
        repository.Save(new[] { source, copy });
        // A new repository reads the file that Save just wrote, so nothing cached in the first
        // instance can affect the result.
        var loaded = new EventRepository().Load(NoTemplates);

        Assert.Equal(2, loaded.Count);
        Assert.NotEqual(source.Id, copy.Id);
        var loadedCopy = loaded.Single(e => e.Id == copy.Id);
        Assert.Equal(("Tiệc cưới An & Bình - Copy", "AN & BÌNH", 5), (loadedCopy.Name, loadedCopy.WelcomeTitle, loadedCopy.FirstShotDelaySeconds));
        Assert.Equal(new[] { "custom-1" }, loadedCopy.TemplateIds);
        Assert.Equal((3, false), (loadedCopy.SessionVideoFrameDuration, loadedCopy.AutoCreateVideo));
        // The copy's data folder is expected to be derived from its own id and name, not taken
        // from the source event.
        Assert.Equal(AppPaths.GetEventDataRoot(copy.Id, copy.Name), loadedCopy.DataDirectory);
        Assert.Equal(source.WelcomeTitle, loaded.Single(e => e.Id == source.Id).WelcomeTitle);
    }

    [Fact]
    public void UnreadableEventFileIsReadFromItsBackupElseFailsTheLoad()
    {
        using var data = new UserDataFolder();
        var repository = new EventRepository();
        var first = repository.CreateDefaultEvent(NoTemplates);
        // The second save writes a two-event list. The test expects the ".bak" file it leaves
        // behind to hold the earlier one-event list.
        repository.Save(new[] { first });
        repository.Save(new[] { first, repository.Duplicate(first) });

        // Truncated JSON makes the main file unreadable, so Load has to fall back to the backup,
        // which holds only the first event.
        File.WriteAllText(AppPaths.UserEventsPath, "[ { \"Id\": ");
        Assert.Equal(new[] { first.Id }, repository.Load(NoTemplates).Select(e => e.Id));

        File.WriteAllText(AppPaths.UserEventsPath, "[ { \"Id\": ");
        File.Delete(AppPaths.UserEventsPath + ".bak");
        // With no backup left, the JsonException is expected to come out of Load instead of being
        // swallowed.
        Assert.ThrowsAny<JsonException>(() => repository.Load(NoTemplates));
    }

    [Fact]
    public void EventWhoseSharingLayoutLacksAButtonStillLoads()
    {
        using var data = new UserDataFolder();
        var repository = new EventRepository();
        var ev = repository.CreateDefaultEvent(NoTemplates);
        // The null is written to disk on purpose, so that Load meets an event whose FlipButton is
        // null.
        ev.SharingLayout.FlipButton = null!;
        repository.Save(new[] { ev });

        Assert.Equal(ev.Id, Assert.Single(new EventRepository().Load(NoTemplates)).Id);
    }

    [Fact]
    public void UnusedStarterEventLosesItsFramesOnLoad()
    {
        using var data = new UserDataFolder();
        var repository = new EventRepository();
        var unused = repository.CreateDefaultEvent(NoTemplates);
        unused.Name = "Tiệc Cưới #1";
        unused.TemplateIds.Add("custom-1");
        var used = repository.Duplicate(unused, includeMedia: true);
        used.Name = "Tiệc Cưới #2";
        // A nonzero PhotoCount marks this event as used, so it keeps its frames, while the event
        // with no photos loses its TemplateIds.
        used.PhotoCount = 1;
        repository.Save(new[] { unused, used });

        var loaded = repository.Load(NoTemplates);

        Assert.Empty(loaded.Single(e => e.Id == unused.Id).TemplateIds);
        Assert.Equal(new[] { "custom-1" }, loaded.Single(e => e.Id == used.Id).TemplateIds);
        // A second load by a fresh repository gives the same empty list for the unused event.
        Assert.Empty(new EventRepository().Load(NoTemplates).Single(e => e.Id == unused.Id).TemplateIds);
    }

    [Fact]
    public void CustomTemplateSavedIsReadBackWithItsSlots()
    {
        using var data = new UserDataFolder();

        new TemplateRepository().SaveCustom(Strip("custom-1", 1200, 1800));
        var loaded = Assert.Single(new TemplateRepository().Load());

        Assert.Equal("custom-1", loaded.Id);
        Assert.Equal(new[] { 1, 2, 1 }, loaded.PhotoSlots.Select(s => s.PhotoNumber));
        Assert.Equal((30d, 40d, 540d, 400d, 2d, "Fill"), (loaded.PhotoSlots[0].Left, loaded.PhotoSlots[0].Top, loaded.PhotoSlots[0].Width, loaded.PhotoSlots[0].Height, loaded.PhotoSlots[0].Rotation, loaded.PhotoSlots[0].CropMode));
        Assert.Equal(1000d, Assert.Single(loaded.QrSlots).Left);
        Assert.Equal(2, loaded.RequiredPhotos);
        Assert.Equal(1, loaded.PrinterIndex);
    }

    [Fact]
    public void TemplateRulesPrinterByPageShapeAndDeletionUntilSavedAgain()
    {
        using var data = new UserDataFolder();
        var repository = new TemplateRepository();

        repository.SaveCustom(Strip("page", 2480, 3508));
        repository.SaveCustom(Strip("strip", 1200, 1800));
        Assert.Equal(2, repository.Load().Single(t => t.Id == "page").PrinterIndex);

        // The id is passed in upper case, so the delete is expected to match ids regardless of
        // case.
        repository.DeleteCustom("PAGE");
        Assert.Equal(new[] { "strip" }, repository.Load().Select(t => t.Id));

        repository.SaveCustom(Strip("page", 2480, 3508));
        // Saving the same id again brings the template back after its deletion. The ids are sorted
        // because the test does not rely on the order Load returns.
        Assert.Equal(new[] { "page", "strip" }, repository.Load().Select(t => t.Id).Order());
    }

    [Fact]
    public void SessionCreatedForAnEventIsFoundAgainByThatEvent()
    {
        using var data = new UserDataFolder();
        var store = new SessionStore();

        // The third argument is the event key that LoadLatestForEventOnlyNewest looks sessions up
        // by.
        var session = store.Create("Tiệc cưới", Strip("custom-1", 1200, 1800), "wedding_1");
        session.PhotoPaths = new List<string> { "a.jpg", "b.jpg" };
        store.Save(session);
        // This session belongs to a different event and must not be returned for "wedding_1".
        store.Create("Sinh nhật", Strip("custom-2", 1200, 1800), "birthday_1");

        var reopened = new SessionStore();
        // The key is passed in upper case, so the lookup is expected to ignore case. An event with
        // no sessions gives null.
        var latest = reopened.LoadLatestForEventOnlyNewest("WEDDING_1");
        Assert.Equal(session.SessionId, latest.Id);
        Assert.Equal(2, latest.Photos.Count);
        Assert.Equal("custom-1", reopened.GetSession(session.SessionId).TemplateId);
        Assert.Null(reopened.LoadLatestForEventOnlyNewest("corporate_1"));
    }
}
