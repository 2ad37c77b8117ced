using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using LandaLor.Models;
using LandaLor.Services;
using Xunit;

namespace LandaLor.Tests;

[Collection("UserData")]
public class EventTemplateAndUpdateTests
{
    static EventDefinition SampleEvent() => new()
    {
        Name = "Tiệc Lan & Minh",
        EventKind = "Sự kiện cưới",
        FirstShotDelaySeconds = 5,
        PhotoCount = 40,
        WelcomeMediaPath = "/media/welcome.mp4",
        TemplateIds = new List<string> { "frame-a", "frame-b" },
    };

    // "Lưu sự kiện thành mẫu" with frames and media, renamed, read back by a new repository, used
    // for a new event (without the source's counters), then deleted.
    [Fact]
    public void EventSavedAsTemplateIsRenamedReloadedUsedAndDeleted()
    {
        using var data = new UserDataFolder();
        var repository = new EventTemplateRepository();

        var saved = repository.SaveCustomTemplate(SampleEvent(), "Mẫu cưới", "Từ tiệc Lan & Minh", includeMedia: true);
        repository.RenameTemplate(saved.Id, "Mẫu cưới sân vườn");

        var loaded = new EventTemplateRepository().Load(new List<TemplateDefinition>()).Single(t => t.Id == saved.Id);
        Assert.Equal("Mẫu cưới sân vườn", loaded.Name);
        Assert.False(loaded.IsBuiltIn);
        Assert.Equal(5, loaded.EventConfig.FirstShotDelaySeconds);
        Assert.Equal(0, loaded.EventConfig.PhotoCount);

        // A new event made from the template keeps the frames the template was saved with.
        var newEvent = EventTemplateRepository.CloneEventForTemplate(loaded.EventConfig, false);
        Assert.Equal(new[] { "frame-a", "frame-b" }, newEvent.TemplateIds);
        Assert.Equal("/media/welcome.mp4", newEvent.WelcomeMediaPath);

        repository.DeleteTemplate(saved.Id);
        Assert.DoesNotContain(new EventTemplateRepository().Load(new List<TemplateDefinition>()), t => t.Id == saved.Id);
    }

    // The save dialog's media box left unticked: the template keeps the settings only.
    [Fact]
    public void TemplateSavedWithoutMediaLeavesFramesAndBackgroundsOut()
    {
        using var data = new UserDataFolder();

        var saved = new EventTemplateRepository().SaveCustomTemplate(SampleEvent(), "Mẫu gọn", "");

        Assert.Empty(saved.EventConfig.TemplateIds);
        Assert.True(string.IsNullOrEmpty(saved.EventConfig.WelcomeMediaPath));
    }

    // Built-in templates are packaged with the app ("không thể xóa"); the delete is refused.
    [Fact]
    public void BuiltInTemplateCannotBeDeleted()
    {
        using var data = new UserDataFolder();
        var repository = new EventTemplateRepository();
        var builtIn = repository.Load(new List<TemplateDefinition>()).First(t => t.IsBuiltIn);

        Assert.Throws<InvalidOperationException>(() => repository.DeleteTemplate(builtIn.Id));
        Assert.Contains(repository.Load(new List<TemplateDefinition>()), t => t.Id == builtIn.Id);
    }

    [Fact]
    public void VersionsCompareNumberByNumber()
    {
        Assert.Equal(1, AppUpdateService.CompareVersions("14.122.0", "14.121.9"));
        Assert.Equal(-1, AppUpdateService.CompareVersions("14.9.0", "14.10.0"));
        Assert.Equal(0, AppUpdateService.CompareVersions("v14.121", "14.121.0"));
        Assert.Equal(-1, AppUpdateService.CompareVersions("", "1.0"));
    }

    // The check-update answer binds to UpdateCheckResult, its relative download link is completed
    // with the server's address; without it the latest-version.json file is read, and a version
    // that is not newer is no update.
    [Fact]
    public async Task UpdateCheckReadsTheServersAnswerElseItsLatestVersionFile()
    {
        using var data = new UserDataFolder();
        using var server = new UpdateServer();
        server.Routes["/api/system/check-update"] = (200, """
            {"latestVersion":"1.2.0","downloadUrl":"/files/LandaLor-1.2.0.zip?k=1","fileSize":52428800,
             "checksum":"ab12","releaseDate":"2025-03-01","changelog":["Sửa lỗi in","Bộ lọc mới"]}
            """);

        var result = await AppUpdateService.Instance.CheckForUpdatesAsync("1.1.9");

        Assert.True(result.HasUpdate);
        Assert.Equal(server.Url + "/files/LandaLor-1.2.0.zip?k=1", result.DownloadUrl);
        Assert.Equal("LandaLor-1.2.0.zip", result.FileName);
        Assert.Equal(52428800, result.FileSize);
        Assert.Equal(new[] { "Sửa lỗi in", "Bộ lọc mới" }, result.Changelog);
        Assert.Same(result, AppUpdateService.Instance.AvailableUpdate);

        server.Routes.Remove("/api/system/check-update");
        server.Routes["/updates/latest-version.json"] = (200, """
            {"version":"1.2.0","downloadUrl":"https://cdn.invalid/u.zip","sha256":"cd34","releaseNotes":"Ổn định hơn"}
            """);

        result = await AppUpdateService.Instance.CheckForUpdatesAsync("1.2.0");

        Assert.False(result.HasUpdate);
        Assert.Equal("cd34", result.Checksum);
        Assert.Equal(new[] { "Ổn định hơn" }, result.Changelog);
        Assert.Null(AppUpdateService.Instance.AvailableUpdate);
    }

    // A package whose SHA-256 differs, or whose signature is not the maker's, is deleted and
    // refused before anything is unpacked. An unsigned package with the right SHA-256 passes: the
    // service skips the signature while the server does not sign.
    [Fact]
    public async Task PackageIsRejectedWhenItsChecksumOrSignatureIsWrong()
    {
        using var data = new UserDataFolder();
        using var server = new UpdateServer();
        byte[] package = Encoding.UTF8.GetBytes("PK package bytes");
        string sha = Convert.ToHexString(SHA256.HashData(package)).ToLowerInvariant();
        server.Files["/files/LandaLor-2.0.0.zip"] = package;

        async Task<string> Download(string checksum, string? signature)
        {
            string sig = signature == null ? "null" : "\"" + signature + "\"";
            server.Routes["/api/system/check-update"] = (200, $$"""
                {"latestVersion":"2.0.0","downloadUrl":"/files/LandaLor-2.0.0.zip","checksum":"{{checksum}}","updateSignature":{{sig}}}
                """);
            var update = await AppUpdateService.Instance.CheckForUpdatesAsync("1.0.0");
            return await AppUpdateService.Instance.DownloadUpdateAsync(update, null!);
        }

        var target = Path.Combine(Path.GetTempPath(), "LandaLor_Updates", "LandaLor-2.0.0.zip");
        await Assert.ThrowsAsync<InvalidOperationException>(() => Download(new string('0', 64), null));
        Assert.False(File.Exists(target));
        var forged = Convert.ToBase64String(RandomNumberGenerator.GetBytes(256));
        await Assert.ThrowsAsync<InvalidOperationException>(() => Download(sha, forged));
        Assert.False(File.Exists(target));

        var downloaded = await Download(sha, null);
        Assert.Equal(package, File.ReadAllBytes(downloaded));
        File.Delete(downloaded);
    }

    /// <summary>
    /// The update server on a free loopback port (JSON routes and package files by path), saved as
    /// the app's server the way the sign-in window saves one; Dispose puts the old address back.
    /// </summary>
    sealed class UpdateServer : IDisposable
    {
        readonly HttpListener _listener = new();
        readonly string _previous = AccountSettings.Current.ServerUrl;
        public string Url { get; }
        public Dictionary<string, (int Status, string Json)> Routes { get; } = new();
        public Dictionary<string, byte[]> Files { get; } = new();

        public UpdateServer()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = $"http://127.0.0.1:{port}";
            _listener.Prefixes.Add(Url + "/");
            _listener.Start();
            _ = Task.Run(ServeAsync);
            AccountSettings.Current.UpdateServerUrl(Url);
        }

        async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); } catch { return; }
                string path = context.Request.Url!.AbsolutePath;
                byte[] body = Array.Empty<byte>();
                context.Response.StatusCode = 404;
                if (Routes.TryGetValue(path, out var route))
                {
                    context.Response.StatusCode = route.Status;
                    context.Response.ContentType = "application/json";
                    body = Encoding.UTF8.GetBytes(route.Json);
                }
                else if (Files.TryGetValue(path, out var file))
                {
                    context.Response.StatusCode = 200;
                    body = file;
                }
                context.Response.ContentLength64 = body.Length;
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            AccountSettings.Current.ServerUrl = _previous;
            LicenseService.Current.SetServer(_previous);
            File.Delete(Path.Combine(AppContext.BaseDirectory, "config", "account-settings.json"));
            _listener.Close();
        }
    }
}
