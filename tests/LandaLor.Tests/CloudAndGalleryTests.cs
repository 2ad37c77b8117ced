/*
 * Tests the cloud backup and sharing services against events laid out on disk as the booth leaves
 * them. Each test builds an event folder with media files through Event, marks some files as
 * uploaded by writing the event's manifest through Uploaded, and then checks CloudSyncService's
 * counts, its deletion records and its outbox clearing. Manifest entries can be bare file names or
 * full paths, and the assertions count both kinds as uploaded. Further tests check that without an
 * active licence nothing is queued, uploaded or served over the LAN share server, and they also
 * cover byte formatting and the shape of share URLs.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using LandaLor.Models;
using LandaLor.Services;
using Xunit;

namespace LandaLor.Tests;

/// <summary>
/// Tests in the UserData collection don't run in parallel with each other, because they share the
/// app's user data location.
/// </summary>
[Collection("UserData")]
public class CloudAndGalleryTests
{
    /// <summary>
    /// A local event as the booth leaves it: its folder under the app's data, with the given media
    /// files (paths relative to the event folder).
    /// </summary>
    static EventDefinition Event(string id, params string[] media)
    {
        // The folder comes from AppPaths.GetEventDataRoot, so the services under test find the
        // files where the app itself would look.
        var ev = new EventDefinition { Id = id, Name = "Tiệc " + id, DataDirectory = AppPaths.GetEventDataRoot(id, "Tiệc " + id) };
        foreach (var file in media)
        {
            var path = Path.Combine(ev.DataDirectory, file);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllBytes(path, new byte[] { 0xFF, 0xD8, 0xFF, 0xD9 });
        }
        return ev;
    }

    /// <summary>
    /// Simulates finished uploads without any network by loading the event's manifest, appending
    /// the given entries and saving it back.
    /// </summary>
    static void Uploaded(EventDefinition ev, params string[] names)
    {
        var manifest = CloudSyncService.LoadManifest(ev.DataDirectory, ev.Id, ev.Name);
        manifest.UploadedFiles.AddRange(names);
        CloudSyncService.SaveManifest(ev.DataDirectory, manifest);
    }

    [Fact]
    public void BackupCentreReportsEachEventsFilesAgainstItsManifestAndItsWaitingSessions()
    {
        using var data = new UserDataFolder();
        var ev = Event("ev1", "Prints/print_s1.jpg", "Prints/print_s2.jpg", "Originals/full/orig_s1_shot1.jpg");
        new SessionStore { EventDataRoot = ev.DataDirectory }.Save(new SessionRecord
        {
            SessionId = "s2", EventId = ev.Id, EventName = ev.Name, CompositePath = Path.Combine(ev.DataDirectory, "Prints", "print_s2.jpg")
        });
        Uploaded(ev, "print_s1.jpg", Path.Combine(ev.DataDirectory, "Originals", "full", "orig_s1_shot1.jpg"));

        // Traced: there are 3 local files, and the manifest lists print_s1 plus the original's
        // full path, so 2 are uploaded and 1 remains; the saved session s2 counts as one waiting
        // session.
        var summary = Assert.Single(new CloudSyncService().ReadUploadSummaries(new[] { ev }));

        Assert.Equal((ev.Id, 3, 2, 1, 1), (summary.EventId, summary.Total, summary.Uploaded, summary.Remaining, summary.WaitingSessions));
        Assert.Equal("Đang tự động sao lưu", summary.Status);
    }

    [Fact]
    public void EventIsFullyBackedUpOnlyWhenEveryFileIsInItsManifest()
    {
        using var data = new UserDataFolder();
        var ev = Event("ev2", "Prints/print_a.jpg", "Prints/Video_a.mp4", "Originals/full/orig_a_shot1.jpg");
        Uploaded(ev, "print_a.jpg", "Video_a.mp4");

        // There are 3 files, and the original is not yet in the manifest, so the result is (1, 3).
        // Once its full path is added, the result becomes (0, 3).
        Assert.False(CloudSyncService.IsEventFullyBackedUp(ev.DataDirectory, ev.Id, ev.Name, out var missing, out var total));
        Assert.Equal((1, 3), (missing, total));

        Uploaded(ev, Path.Combine(ev.DataDirectory, "Originals", "full", "orig_a_shot1.jpg"));
        Assert.True(CloudSyncService.IsEventFullyBackedUp(ev.DataDirectory, ev.Id, ev.Name, out missing, out total));
        Assert.Equal((0, 3), (missing, total));
    }

    [Fact]
    public async Task ItemRecordedAsDeletedIsNotUploadedAgain()
    {
        using var data = new UserDataFolder();
        var ev = Event("ev3", "Prints/print_s1.jpg", "Prints/print_s2.jpg");
        Uploaded(ev, "print_s1.jpg");
        var sync = new CloudSyncService();

        // print_s2 is missing from the cloud: the backup tries it, and the upload is refused
        // without an active licence.
        var item = new EventBackupItem { EventId = ev.Id, EventName = ev.Name, DataDirectory = ev.DataDirectory };
        // print_s2 is not in the manifest, so the backup tries to upload it, fails, records an
        // error and clears IsSyncing.
        Assert.False(await sync.BackupEventFilesAsync(item));
        Assert.NotEmpty(sync.LastSyncError);
        Assert.False(item.IsSyncing);

        // The gallery's delete records the session id and the print's file name.
        CloudSyncService.RecordDeletedItem(ev.DataDirectory, "s2");
        CloudSyncService.RecordDeletedItem(ev.DataDirectory, "print_s2.jpg");
        Assert.True(CloudSyncService.IsItemDeleted(ev.DataDirectory, "s2"));

        item = new EventBackupItem { EventId = ev.Id, EventName = ev.Name, DataDirectory = ev.DataDirectory };
        // With print_s2 recorded as deleted, only print_s1 is counted, giving 1 total, 1 uploaded
        // and 0 missing, and the deleted file is not added to the manifest.
        Assert.True(await sync.BackupEventFilesAsync(item));
        Assert.Equal((1, 1, 0, true), (item.TotalLocalFiles, item.UploadedFilesCount, item.MissingFilesCount, item.IsDriveVerifiedOk));
        Assert.DoesNotContain("print_s2.jpg", CloudSyncService.LoadManifest(ev.DataDirectory, ev.Id, ev.Name).UploadedFiles);
    }

    [Fact]
    public async Task ClearingAnEventsOutboxStartsItsBackupOver()
    {
        using var data = new UserDataFolder();
        var ev = Event("ev4", "Prints/print_s1.jpg", "Prints/print_s2.jpg");
        Uploaded(ev, "print_s1.jpg");
        CloudSyncService.RecordDeletedItem(ev.DataDirectory, "print_s2.jpg");
        // A deleted record lets the event count as fully backed up even though only one of its two
        // files is uploaded.
        Assert.True(CloudSyncService.IsEventFullyBackedUp(ev.DataDirectory, ev.Id, ev.Name, out _, out _));

        // The test expects that after the outbox is cleared, both files count as missing, (2, 2),
        // so neither the manifest entry nor the deletion record still applies.
        await new CloudSyncService().ClearPendingOutboxForEventAsync(ev.Id, ev.DataDirectory);

        Assert.False(CloudSyncService.IsEventFullyBackedUp(ev.DataDirectory, ev.Id, ev.Name, out var missing, out var total));
        Assert.Equal((2, 2), (missing, total));
    }

    [Fact]
    public async Task FinishedShootIsNeitherQueuedNorUploadedWithoutAnActiveLicence()
    {
        using var data = new UserDataFolder();
        var ev = Event("ev5", "Prints/print_s1.jpg");
        var session = new SessionRecord { SessionId = "s1", EventId = ev.Id, EventName = ev.Name, CompositePath = Path.Combine(ev.DataDirectory, "Prints", "print_s1.jpg") };
        var sync = new CloudSyncService();

        // A background sync without a licence must not even create the CloudOutbox folder under
        // UserRoot.
        sync.SyncSessionInBackground(session, ev.Name, eventDataDir: ev.DataDirectory);
        Assert.False(Directory.Exists(Path.Combine(AppPaths.UserRoot, "CloudOutbox")));

        // A direct upload returns false, marks the session Failed and leaves its gallery URL null.
        Assert.False(await sync.UploadSessionAsync(session, ev.Name, dataDirectory: ev.DataDirectory));
        Assert.Equal("Failed", session.CloudSyncStatus);
        Assert.Null(session.CloudGalleryUrl);
    }

    [Fact]
    public void FormatBytesUsesBinaryUnits()
    {
        // The expected strings are built with interpolation, so the decimal separator follows the
        // current culture. Traced: 512 bytes gives 0.5 KB, 5 × 1024² gives 5.0 MB, and 3 × 512 ×
        // 1024² gives 1.5 GB with two decimals.
        Assert.Equal("0 MB", CloudSyncService.FormatBytes(0));
        Assert.Equal($"{0.5:F1} KB", CloudSyncService.FormatBytes(512));
        Assert.Equal($"{5.0:F1} MB", CloudSyncService.FormatBytes(5 * 1024 * 1024));
        Assert.Equal($"{1.5:F2} GB", CloudSyncService.FormatBytes(3L * 512 * 1024 * 1024));
    }

    [Fact]
    public void GuestShareUrlPointsAtTheSessionOrAtTheEvent()
    {
        var sync = new CloudSyncService();

        // The space in the event id is percent-escaped, and the session id "Gallery" yields the
        // bare event URL.
        var session = sync.GetGuestShareUrl("ev 1", "s1");
        var gallery = sync.GetGuestShareUrl("ev 1", "Gallery");

        Assert.EndsWith("/e/ev%201/s/s1", session);
        Assert.EndsWith("/e/ev%201", gallery);
        Assert.Equal(session[..^"/s/s1".Length], gallery);
        // A blank event id falls back to default_event.
        Assert.EndsWith("/e/default_event/s/s1", sync.GetGuestShareUrl(" ", "s1"));
    }

    [Fact]
    public async Task LanShareServerRefusesEveryRequestWhileNotLicensed()
    {
        using var data = new UserDataFolder();
        var ev = Event("ev6", "Prints/print_s1.jpg");
        var store = new SessionStore { EventDataRoot = ev.DataDirectory };
        var session = new SessionRecord { SessionId = "20261215_101010_ab12", EventId = ev.Id, EventName = ev.Name, CompositePath = Path.Combine(ev.DataDirectory, "Prints", "print_s1.jpg") };
        store.Save(session);

        // Binding to port 0 makes the OS pick a free port; the probe then releases it so the share
        // server can bind it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        using var server = new LocalPhotoShareServer(id => store.GetSession(id));
        server.Start(port);
        Assert.True(server.IsRunning);
        using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{server.Port}/") };

        // Every request, whether for a known session, its download, an unknown id, a malformed id
        // or the root, must get 403.
        foreach (var path in new[] { $"share/{session.SessionId}", $"download/{session.SessionId}/composite", "share/unknown_session", "share/bad%20id!", "" })
        {
            using var response = await http.GetAsync(path);
            Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
        }
        // The share URL is still built with the server's port even while every request is refused.
        Assert.EndsWith($":{server.Port}/share/{session.SessionId}", server.GetShareUrl(session.SessionId));
    }
}
