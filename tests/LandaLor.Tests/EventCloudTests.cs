using System.Text.Json;
using LandaLor.Models;
using LandaLor.Services;
using Xunit;

namespace LandaLor.Tests;

[Collection("UserData")]
public class EventCloudTests
{
    /// <summary>
    /// The cloud poll pushes an event when its fingerprint differs from the one last synced: the
    /// shipped settings contract (assets/event-settings.json) names writable EventDefinition
    /// properties, a listed setting changes the fingerprint, and the booth's running counters and
    /// save time, which are not listed, do not.
    /// </summary>
    [Fact]
    public void FingerprintFollowsTheShippedSettingsContract()
    {
        using var data = new UserDataFolder();
        using var contract = JsonDocument.Parse(File.ReadAllText(AppPaths.ResolveAssetPath("event-settings.json")));
        var keys = contract.RootElement.EnumerateArray().Select(x => x.GetProperty("key").GetString()!).ToList();
        Assert.All(keys, key => Assert.True(typeof(EventDefinition).GetProperty(key)?.CanWrite, key));
        Assert.Contains(nameof(EventDefinition.WelcomeTitle), keys);
        Assert.DoesNotContain(nameof(EventDefinition.PhotoCount), keys);

        var ev = new EventDefinition { Id = "ev1", Name = "Tiệc ev1" };
        var catalog = new List<TemplateDefinition>();
        var synced = EventCloudService.Fingerprint(ev, catalog);

        ev.PhotoCount += 4;
        ev.Touch();
        Assert.Equal(synced, EventCloudService.Fingerprint(ev, catalog));

        ev.WelcomeTitle = "HAPPY BIRTHDAY";
        Assert.NotEqual(synced, EventCloudService.Fingerprint(ev, catalog));
    }
}
