/*
 * The client of the account server: sign-in (with the admin email code when the server asks for
 * one), the remembered session, the licence refresh, the profile, password change, sign-out, and
 * the authenticated API calls and asset transfers of the cloud services. The server is the one
 * AccountSettings keeps (or the one typed in the sign-in window); when it can't be reached the
 * settings' fallback server is tried, and the one that answered becomes EffectiveApiBaseUrl. API
 * paths are relative to <server>/api/v1, the health check is <server>/api/health. A sign-in
 * answer carries the session token, the user and a signed offline ticket, which OfflineLease
 * checks against its pinned keys and keeps; the licence is active only while that ticket runs and
 * the account is neither blocked nor past its end date, so it also holds offline. A refusal
 * throws the server's own message; a network failure throws HttpRequestException as it comes.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace LandaLor.Services;

public sealed class LicenseService
{
    public static LicenseService Current { get; } = new(AccountSettings.Current.ServerUrl);

    private static readonly HttpClient Http = new();
    /// <summary>
    /// The remembered session (server, token, user id), DPAPI-protected for the current user.
    /// </summary>
    private static string SessionPath => Path.Combine(AppPaths.UserRoot, "Config", "session.dat");
    private readonly OfflineLease _lease = new(Path.Combine(AppPaths.UserRoot, "Config", "lease.dat"));
    /// <summary>
    /// SHA-256 of an uploaded file's bytes to the asset id the server gave it, so a push sends each
    /// file once; ClearAssetMemo empties it after a failed push.
    /// </summary>
    private readonly Dictionary<string, string> _assetMemo = new();
    private string? _token;
    /// <summary>True while the session runs on the offline ticket alone (the server unreachable).</summary>
    private bool _offline;

    public LicenseService(string serverUrl) => SetServer(serverUrl);

    public string ServerUrl { get; private set; } = "";
    public string? EffectiveApiBaseUrl { get; private set; }
    public string? PublicShareBaseUrl { get; private set; }
    public string UserId { get; private set; } = "";
    public AccountProfile? Profile { get; private set; }

    public bool IsAuthenticated => UserId.Length > 0;
    /// <summary>
    /// The licence holds: signed in, a valid offline ticket, the account neither blocked nor past
    /// its end date.
    /// </summary>
    public bool CanOperate => IsAuthenticated && Profile?.Blocked != true
        && (Profile?.ExpiresAt is not { } end || end > DateTimeOffset.UtcNow)
        && _lease.RemainingSeconds > 0;
    /// <summary>CanOperate, confirmed by the server in this run rather than by the offline ticket alone.</summary>
    public bool IsActive => CanOperate && !_offline;
    public bool CanUseProCapture => CanOperate && _lease.CapturePro;

    public void RequireActive()
    {
        if (!CanOperate) throw new InvalidOperationException("Chưa đăng nhập hoặc giấy phép LandaLor đã hết hạn. Vui lòng đăng nhập lại.");
    }

    public void SetServer(string url)
    {
        ServerUrl = url.Trim().TrimEnd('/');
        if (!ServerUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !ServerUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            ServerUrl = "https://" + ServerUrl;
        EffectiveApiBaseUrl = ServerUrl;
    }

    public void ClearAssetMemo()
    {
        lock (_assetMemo) _assetMemo.Clear();
    }

    public async Task LoginAsync(string server, string email, string password, bool remember)
    {
        SetServer(server);
        var answer = await SignInAsync("/login", new { email, password, device = Device() }, remember);
        // The session is not started: the server wants the admin code sent to the account's email.
        if (answer.TryGetProperty("otp_required", out var otp) && otp.ValueKind == JsonValueKind.True)
            throw new AdminOtpRequiredException(answer.GetProperty("challenge_id").GetString()!,
                answer.TryGetProperty("email", out var hint) ? hint.GetString() ?? email : email);
    }

    public Task VerifyAdminOtpAsync(string challenge, string code, bool remember)
        => SignInAsync("/login/otp", new { challenge_id = challenge, code, device = Device() }, remember);

    public async Task RestoreAsync()
    {
        if (!File.Exists(SessionPath)) return;
        RememberedSession saved;
        try { saved = ReadRememberedSession(); }
        catch { File.Delete(SessionPath); return; }
        SetServer(saved.Server);
        _token = saved.Token;
        try
        {
            await SignInAsync("/refresh", new { event_id = (string?)null, booth_running = false, device = Device() }, null);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // No server: the session goes on while the stored offline ticket runs.
            if (_lease.Restore(ServerUrl, saved.UserId, HardwareFingerprint.CompositeId, HardwareFingerprint.LegacyId))
            {
                UserId = saved.UserId;
                Profile = _lease.Profile;
                _offline = true;
            }
            else _token = null;
        }
        catch
        {
            // A refusal (401) has already ended the session; any other error leaves it unstarted.
            _token = null;
            throw;
        }
    }

    public async Task RefreshAsync(string? eventId = null, bool boothRunning = false)
    {
        if (_token is null) return;
        try
        {
            await SignInAsync("/refresh", new { event_id = eventId, booth_running = boothRunning, device = Device() }, null);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            _offline = true;
            throw;
        }
    }

    public async Task LoadProfileAsync()
    {
        if (_token is null) return;
        Profile = AccountProfile.Parse(await RequestAsync("/account", HttpMethod.Get));
    }

    public Task ChangePasswordAsync(string currentPassword, string newPassword, string confirmPassword)
        => RequestAsync("/account/password", HttpMethod.Post,
            new { current_password = currentPassword, new_password = newPassword, confirm_password = confirmPassword });

    public async Task LogoutAsync()
    {
        // A failed /logout (the server out of reach) does not stop the sign-out.
        try { if (_token is not null) await RequestAsync("/logout", HttpMethod.Post, new { }); }
        catch { }
        finally { EndSession(); }
    }

    public async Task<(bool success, string message, long latency)> PingServerAsync(string url)
    {
        url = url.Trim().TrimEnd('/');
        if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            url = "https://" + url;
        var clock = Stopwatch.StartNew();
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            using var response = await Http.GetAsync(url + "/api/health", cts.Token);
            var latency = clock.ElapsedMilliseconds;
            return response.IsSuccessStatusCode
                ? (true, $"✓ Kết nối thành công ({latency} ms)", latency)
                : (false, $"Máy chủ trả lỗi HTTP {(int)response.StatusCode}.", latency);
        }
        catch (Exception ex)
        {
            return (false, "Không thể kết nối: " + ex.Message, clock.ElapsedMilliseconds);
        }
    }

    public async Task<JsonElement> RequestAsync(string path, HttpMethod method, object? body = null)
    {
        using var response = await SendAsync(baseUrl => Build(method, baseUrl + "/api/v1" + path, body, true), CancellationToken.None);
        return await ReadAsync(response, CancellationToken.None);
    }

    public async Task<JsonElement> PostAuthenticatedAsync(string url, object body, CancellationToken ct)
    {
        using var response = await Http.SendAsync(Build(HttpMethod.Post, url, body, true), ct);
        return await ReadAsync(response, ct);
    }

    /// <summary>
    /// A path on the account server (/api/v1/…) or an absolute address; the session token goes
    /// only to the account server. maxBytes above 0 refuses a larger file.
    /// </summary>
    public async Task<byte[]> DownloadAssetAsync(string url, int maxBytes = default)
    {
        var absolute = Uri.TryCreate(url, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        using var response = absolute
            ? await Http.SendAsync(Build(HttpMethod.Get, url, null, url.StartsWith(EffectiveApiBaseUrl + "/", StringComparison.OrdinalIgnoreCase)), HttpCompletionOption.ResponseHeadersRead)
            : await SendAsync(baseUrl => Build(HttpMethod.Get, baseUrl + url, null, true), CancellationToken.None, HttpCompletionOption.ResponseHeadersRead);
        if (!response.IsSuccessStatusCode) await ReadAsync(response, CancellationToken.None);
        if (maxBytes > 0 && response.Content.Headers.ContentLength > maxBytes) throw new InvalidDataException("Tệp tải về vượt quá dung lượng cho phép.");
        var bytes = await response.Content.ReadAsByteArrayAsync();
        if (maxBytes > 0 && bytes.Length > maxBytes) throw new InvalidDataException("Tệp tải về vượt quá dung lượng cho phép.");
        return bytes;
    }

    /// <summary>Uploads one file of an event to the account's asset store and returns its asset id.</summary>
    public async Task<string> UploadEventAssetAsync(string path)
    {
        var bytes = await File.ReadAllBytesAsync(path);
        var hash = Convert.ToHexString(SHA256.HashData(bytes));
        lock (_assetMemo) if (_assetMemo.TryGetValue(hash, out var known)) return known;
        using var response = await SendAsync(baseUrl =>
        {
            var request = Build(HttpMethod.Post, baseUrl + "/api/v1/assets", null, true);
            request.Content = new MultipartFormDataContent { { new ByteArrayContent(bytes), "file", Path.GetFileName(path) } };
            return request;
        }, CancellationToken.None);
        var id = (await ReadAsync(response, CancellationToken.None)).GetProperty("id").GetString()!;
        lock (_assetMemo) _assetMemo[hash] = id;
        return id;
    }

    /// <summary>
    /// Sends a sign-in or refresh and starts the session from the answer (unless it asks for the
    /// admin code). remember null leaves the remembered session as it is.
    /// </summary>
    private async Task<JsonElement> SignInAsync(string path, object body, bool? remember)
    {
        var clock = Stopwatch.StartNew();
        var answer = await RequestAsync(path, HttpMethod.Post, body);
        if (answer.TryGetProperty("otp_required", out var otp) && otp.ValueKind == JsonValueKind.True) return answer;
        var user = answer.GetProperty("user");
        var userId = user.GetProperty("id").ToString();
        var profile = AccountProfile.Parse(user);
        // The ticket is checked (pinned keys, this user and machine) before anything is kept.
        if (answer.TryGetProperty("offline_ticket", out var ticket) && ticket.ValueKind == JsonValueKind.Object)
            _lease.Accept(ticket, ServerUrl, userId, HardwareFingerprint.CompositeId, profile, clock.Elapsed.TotalSeconds);
        if (answer.TryGetProperty("token", out var token)) _token = token.GetString();
        if (answer.TryGetProperty("public_share_base_url", out var share) && share.ValueKind == JsonValueKind.String) PublicShareBaseUrl = share.GetString();
        UserId = userId;
        Profile = profile;
        _offline = false;
        if (remember == true) WriteRememberedSession(new RememberedSession { Server = ServerUrl, Token = _token!, UserId = userId });
        else if (remember == false && File.Exists(SessionPath)) File.Delete(SessionPath);
        return answer;
    }

    private static RememberedSession ReadRememberedSession()
        => JsonSerializer.Deserialize<RememberedSession>(ProtectedData.Unprotect(File.ReadAllBytes(SessionPath), null, DataProtectionScope.CurrentUser))!;

    private static void WriteRememberedSession(RememberedSession session)
        => JsonFile.WriteBytesCrashSafe(SessionPath, ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(session), null, DataProtectionScope.CurrentUser));

    private void EndSession()
    {
        _token = null;
        UserId = "";
        Profile = null;
        _offline = false;
        try { if (File.Exists(SessionPath)) File.Delete(SessionPath); } catch { }
        _lease.Invalidate();
    }

    private static object Device() => new
    {
        hardware_id = HardwareFingerprint.CompositeId,
        legacy_hardware_id = HardwareFingerprint.LegacyId,
        factors = HardwareFingerprint.CurrentFactors,
        name = Environment.MachineName
    };

    private HttpRequestMessage Build(HttpMethod method, string url, object? body, bool authenticated)
    {
        var request = new HttpRequestMessage(method, url);
        if (authenticated && _token is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
        if (body is not null) request.Content = new StringContent(JsonSerializer.Serialize(body, body.GetType()), Encoding.UTF8, "application/json");
        return request;
    }

    /// <summary>
    /// Sends to the server in use; when it can't be reached, once to the settings' fallback
    /// server, which then stays in use.
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(Func<string, HttpRequestMessage> build, CancellationToken ct, HttpCompletionOption completion = HttpCompletionOption.ResponseContentRead)
    {
        var baseUrl = EffectiveApiBaseUrl ?? ServerUrl;
        try
        {
            return await Http.SendAsync(build(baseUrl), completion, ct);
        }
        catch (HttpRequestException) when (AccountSettings.Current.FallbackServerUrl?.Trim().TrimEnd('/') is { Length: > 0 } fallback
                                           && !string.Equals(fallback, baseUrl, StringComparison.OrdinalIgnoreCase))
        {
            var response = await Http.SendAsync(build(fallback), completion, ct);
            EffectiveApiBaseUrl = fallback;
            return response;
        }
    }

    /// <summary>
    /// The answer's JSON (default when empty). A refusal throws the server's message; a 401 on a
    /// session means the server ended it, so it ends here too.
    /// </summary>
    private async Task<JsonElement> ReadAsync(HttpResponseMessage response, CancellationToken ct)
    {
        var text = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode)
        {
            if (response.StatusCode == HttpStatusCode.Unauthorized && _token is not null) EndSession();
            string? message = null;
            try
            {
                using var error = JsonDocument.Parse(text);
                if (error.RootElement.ValueKind == JsonValueKind.Object && error.RootElement.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String)
                    message = e.GetString();
            }
            catch (JsonException) { }
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(message) ? $"Máy chủ từ chối yêu cầu (HTTP {(int)response.StatusCode})." : message);
        }
        if (string.IsNullOrWhiteSpace(text)) return default;
        using var doc = JsonDocument.Parse(text);
        return doc.RootElement.Clone();
    }

    private sealed class RememberedSession
    {
        public string Server { get; set; } = "";
        public string Token { get; set; } = "";
        public string UserId { get; set; } = "";
    }
}
