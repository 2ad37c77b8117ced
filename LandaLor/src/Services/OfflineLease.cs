/*
 * Keeps a signed, time-limited licence ticket usable offline. It checks the ticket's RS256
 * signature against built-in public keys and its identity claims. It stores the ticket and its
 * time bookkeeping as a file encrypted with DPAPI for the current user. A matching DPAPI-protected
 * registry record blocks rollback. Accept or Restore sets the in-memory state and the anchor
 * snapshot. RemainingSeconds then advances trusted time and saves about once a minute. Invalidate
 * revokes the ticket in the registry and deletes the files. The public members that touch state
 * are Synchronized on the instance, so calls never interleave.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace LandaLor.Services;

public sealed class OfflineLease
{
    /// <summary>
    /// Per-user registry key that holds one protected anchor value per server-scope, user and
    /// hardware combination.
    /// </summary>
    private const string RegistryAnchorSubKey = @"Software\LandaLor\LeaseAnchors";
    private readonly string _path;
    private readonly Func<long> _uptime;
    private readonly Func<long> _utc;
    /// <summary>
    /// Decrypted lease currently in use. It is null before Accept or Restore succeeds and after
    /// Invalidate.
    /// </summary>
    private State? _state;
    /// <summary>
    /// The ticket's exp claim in Unix seconds, compared against TrustedSeconds rather than the wall
    /// clock.
    /// </summary>
    private long _expiry;
    /// <summary>
    /// Uptime in milliseconds at the last Save, used to limit periodic saves to one per 60,000 ms.
    /// </summary>
    private long _lastSave;
    /// <summary>
    /// Identity that was last accepted or restored. Save uses it for the entropy and the anchor
    /// name, and Invalidate uses it even when _state is null.
    /// </summary>
    private string _activeHardware = "";
    private string _activeServer = "";
    private string _activeUser = "";
    /// <summary>
    /// Baseline snapshot taken by Anchor(). RemainingSeconds measures elapsed time from these three
    /// values.
    /// </summary>
    private double _anchorTrusted;
    private long _anchorUptime;
    private long _anchorWall;

    public AccountProfile? Profile => _state?.Profile;
    public bool CapturePro
    {
        get
        {
            if (RemainingSeconds <= 0 || _state is null) return false;
            // Takes the payload segment of the token and turns base64url into standard base64. The
            // signature was already checked when the ticket was accepted or restored.
            var part = _state.Token.Split('.')[1].Replace('-', '+').Replace('_', '/');
            // Pads the text to a multiple of 4, for example length 22 gets two '=' and length 24
            // gets none.
            part += new string('=', (4 - part.Length % 4) % 4);
            using var doc = JsonDocument.Parse(Convert.FromBase64String(part));
            // Only a JSON true counts. A missing claim, a false value or a string "true" all give
            // false.
            return doc.RootElement.TryGetProperty("capture_pro", out var element) && element.ValueKind == JsonValueKind.True;
        }
    }
    public bool Available => _state is not null;

    public OfflineLease(string path, Func<long>? uptime = null, Func<long>? utc = null)
    {
        _path = path;
        // The clocks can be injected. Uptime is in milliseconds and wall time is in Unix seconds,
        // and later arithmetic depends on these units.
        _uptime = uptime ?? (() => Environment.TickCount64);
        _utc = utc ?? (() => DateTimeOffset.UtcNow.ToUnixTimeSeconds());
    }

    private void Anchor()
    {
        // Call this only after _state is set. It freezes the point from which wall and uptime
        // elapsed time are measured.
        _anchorTrusted = _state!.TrustedSeconds;
        _anchorUptime = _state.Uptime;
        _anchorWall = _state.WallUtc;
    }

    private static byte[] BuildEntropy(string server, string user, string hardware)
        => SHA256.HashData(Encoding.UTF8.GetBytes($"LandaLor-Lease-v2|{NormalizeAnchorScope(server)}|{user}|{hardware}"));

    private static byte[] BuildLegacyEntropy(string server, string user, string hardware)
        => SHA256.HashData(Encoding.UTF8.GetBytes($"LandaLor-Lease-v2|{server}|{user}|{hardware}"));

    private static string NormalizeAnchorScope(string server)
    {
        // An empty server maps to a fixed default scope, so it still produces a stable entropy and
        // anchor name.
        if (string.IsNullOrWhiteSpace(server)) return "gn-cloud";
        try
        {
            var host = new Uri(server).Host.ToLowerInvariant();
            // The listed hosts collapse into one shared scope, so a lease taken through one of
            // them restores through the others.
            if (host == "landalor.cloud" || host.EndsWith(".landalor.cloud") || host == "lease-mirror.example")
                return "gn-cloud-primary";
            return host;
        }
        catch
        {
            // Strings that Uri cannot parse fall back to a trimmed, lowercased copy.
            return server.Trim().ToLowerInvariant();
        }
    }

    private static string BuildAnchorName(string server, string user, string hardware)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"anchor-v1|{NormalizeAnchorScope(server)}|{user}|{hardware}")))[..16];

    private byte[] ProtectState(byte[] bytes, string server, string user, string hardware)
        => ProtectedData.Protect(bytes, BuildEntropy(server, user, hardware), DataProtectionScope.CurrentUser);

    private byte[] UnprotectState(byte[] bytes, string server, string user, string hardware)
    {
        // Decryption tries the current entropy first, then the raw-server entropy, then no
        // entropy. Only the last failure reaches the caller.
        try
        {
            return ProtectedData.Unprotect(bytes, BuildEntropy(server, user, hardware), DataProtectionScope.CurrentUser);
        }
        catch
        {
            try
            {
                return ProtectedData.Unprotect(bytes, BuildLegacyEntropy(server, user, hardware), DataProtectionScope.CurrentUser);
            }
            catch
            {
                return ProtectedData.Unprotect(bytes, null, DataProtectionScope.CurrentUser);
            }
        }
    }

    private AnchorRecord? ReadRegistryAnchor(string server, string user, string hardware)
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RegistryAnchorSubKey, false);
            // A missing key, a missing value, a non-binary value or an empty value all mean there
            // is no anchor.
            if (key?.GetValue(BuildAnchorName(server, user, hardware)) is not byte[] protectedBytes || protectedBytes.Length == 0)
                return null;
            var json = ProtectedData.Unprotect(protectedBytes, BuildEntropy(server, user, hardware), DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<AnchorRecord>(json);
        }
        catch { return null; }
    }

    private void WriteRegistryAnchor(string server, string user, string hardware, AnchorRecord record)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RegistryAnchorSubKey);
            if (key is null) return;
            var protectedBytes = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(record), BuildEntropy(server, user, hardware), DataProtectionScope.CurrentUser);
            key.SetValue(BuildAnchorName(server, user, hardware), protectedBytes, RegistryValueKind.Binary);
        }
        catch { }
    }

    /// <summary>Verifies signatures and lease identity without persisting or exposing a live session.</summary>
    public static long Validate(string token, string? pem, string user, string hardware)
        => ValidateWithMeta(token, pem, user, hardware).Expiry;

    /// <summary>Offline signature verification with the pinned public keys.</summary>
    public static bool VerifyPinnedSignature(byte[] signingInput, byte[] signature)
    {
        // Rejects empty input and any signature shorter than 128 bytes before doing RSA work.
        if (signingInput is null || signingInput.Length == 0 || signature is null || signature.Length < 128) return false;
        return VerifyAgainstPinnedKeys(signingInput, signature);
    }

    private static bool VerifyAgainstPinnedKeys(byte[] signingInput, byte[] signature)
    {
        // Any pinned key may match. A key that fails to import throws, is skipped, and the next
        // key is tried.
        foreach (var pem in PinnedPublicKeys)
        {
            try
            {
                using var rsa = RSA.Create();
                rsa.ImportFromPem(pem);
                // Keys under 2048 bits are never accepted, even if the signature verifies.
                if (rsa.KeySize >= 2048 && rsa.VerifyData(signingInput, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                    return true;
            }
            catch { }
        }
        // Reached when no pinned key verified the signature, including when the list is empty.
        return false;
    }

    /// <summary>Trusted (exp, iat, jti) for the given signed ticket after checking its identity claims.</summary>
    private static (long Expiry, long Iat, string Jti) ValidateWithMeta(string token, string? pem, string user, string hardware)
    {
        // Local base64url decoder using the same padding rule as CapturePro.
        static byte[] Decode(string value)
            => Convert.FromBase64String(value.Replace('-', '+').Replace('_', '/') + new string('=', (4 - value.Length % 4) % 4));
        // Size limits run before any parsing. The pem argument is only length-checked, and the
        // signature is always checked against the pinned keys.
        if (token.Length > 16_000 || (pem != null && pem.Length > 8_000)) throw new InvalidDataException("Vé ngoại tuyến không hợp lệ");
        var parts = token.Split('.');
        if (parts.Length != 3) throw new InvalidDataException("Vé ngoại tuyến không hợp lệ");
        using var header = JsonDocument.Parse(Decode(parts[0]));
        // Only RS256 is allowed, so a header naming any other algorithm is rejected before the
        // signature check.
        if (header.RootElement.GetProperty("alg").GetString() != "RS256") throw new InvalidDataException("Chữ ký không hợp lệ");
        // The signed bytes are the original header and payload segments joined by a dot, not
        // re-encoded JSON.
        var signingInput = Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]);
        var signature = Decode(parts[2]);
        if (!VerifyAgainstPinnedKeys(signingInput, signature))
            throw new InvalidDataException("Chữ ký máy chủ không khớp khóa tin cậy của LandaLor");
        using var payload = JsonDocument.Parse(Decode(parts[1]));
        var data = payload.RootElement;
        var iat = data.GetProperty("iat").GetInt64();
        var exp = data.GetProperty("exp").GetInt64();
        // jti is optional. If it is absent or not a string, it becomes "".
        var jti = data.TryGetProperty("jti", out var jtiElement) && jtiElement.ValueKind == JsonValueKind.String ? jtiElement.GetString() ?? "" : "";
        // A missing iss, aud, sub or hardware claim throws KeyNotFoundException from GetProperty
        // instead of InvalidDataException.
        if (data.GetProperty("iss").GetString() != "LandaLor" ||
            data.GetProperty("aud").GetString() != "LandaLor-desktop" ||
            data.GetProperty("sub").GetString() != user ||
            data.GetProperty("hardware").GetString() != hardware ||
            exp <= iat || exp - iat > 259_200)
            throw new InvalidDataException("Vé không thuộc tài khoản hoặc máy này");
        return (exp, iat, jti);
    }

    private static readonly string[] PinnedPublicKeys = new[]
    {
        // Khóa đang ký vé.
        "-----BEGIN PUBLIC KEY-----\nMIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEApav4MSZvlYKvWlOUFLry\nPbBHO3/umIzbT8PUoaR2VJfXg62GDlQtCeB2e8dJtaSx28y7agMK3wjLMnRYJJov\nKOXmWvYJu2fsdStk7PIomtx/H6MDSqLFsBQ1QSs94WpkyEyCKkPxiDj0sxd9cDQs\nieGWphjYnpPw4Ek+x30DoueV+gRs1bRqP1lRqeIKGMH6xsFCRP0Tg/0tViwcduCO\ns/pF4w6AdLqHQWESoJGhVbgUu0bzPloiFES1rNWCYDzVgPe4guAuvq1FtQbg/UcI\nZps1gfSG3vyvIiLXCaq8uOS2OxRxu/UIx735Pkw+38dkOQ0TzXSlMu8gqn+OhdRZ\nBQIDAQAB\n-----END PUBLIC KEY-----"
    };

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
    public void Accept(JsonElement ticket, string server, string user, string hardware, AccountProfile profile, double requestSeconds)
    {
        // A missing token property throws, so Accept stores nothing.
        var token = ticket.GetProperty("token").GetString()!;
        var publicKey = ticket.TryGetProperty("public_key", out var keyElement) && keyElement.ValueKind == JsonValueKind.String ? keyElement.GetString() : null;
        // Không dùng khóa trả trong JSON làm bằng chứng ủy quyền; vé bắt buộc phải
        // có chữ ký theo khóa ghim.
        var validation = ValidateWithMeta(token, publicKey, user, hardware);
        var existing = ReadRegistryAnchor(server, user, hardware);
        // Continues the sequence from the registry anchor, so counters keep rising across replaced
        // tickets. Save then increments it once more before writing.
        var seq = existing is null ? 1L : Math.Max(1L, existing.Seq + 1L);
        _activeHardware = hardware; _activeServer = server; _activeUser = user;
        _state = new State
        {
            Token = token,
            PublicKey = PinnedPublicKeys[0],
            Server = server,
            User = user,
            Jti = validation.Jti,
            Seq = seq,
            Profile = profile,
            TrustedSeconds = validation.Iat + Math.Max(0, requestSeconds),
            Uptime = _uptime(),
            WallUtc = _utc()
        };
        _expiry = validation.Expiry;
        // The anchor must be taken before Save, so the first RemainingSeconds call measures from
        // this moment.
        Anchor();
        Save();
    }

    /// <summary>Restores a stored lease, falling back to the legacy hardware identity.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
    public bool Restore(string server, string user, string hardware, string? legacyHardware = null)
    {
        // The current hardware identity is tried first. The legacy one is used only when it
        // differs, ignoring case.
        if (TryRestoreForHardware(server, user, hardware))
            return true;

        if (!string.IsNullOrWhiteSpace(legacyHardware)
            && !string.Equals(legacyHardware, hardware, StringComparison.OrdinalIgnoreCase)
            && TryRestoreForHardware(server, user, legacyHardware))
            return true;

        // On failure no earlier state stays usable.
        _state = null;
        return false;
    }

    private bool TryRestoreForHardware(string server, string user, string hardware)
    {
        try
        {
            // Falls back to the ".bak" copy only when the main file is missing. If neither exists,
            // ReadAllBytes throws and the catch returns false.
            var persisted = File.Exists(_path) ? File.ReadAllBytes(_path) : File.ReadAllBytes(_path + ".bak");
            var bytes = UnprotectState(persisted, server, user, hardware);
            var state = JsonSerializer.Deserialize<State>(bytes)!;
            // Servers compare by normalized scope, so hosts in the same scope match. The user must
            // match exactly.
            if (NormalizeAnchorScope(state.Server) != NormalizeAnchorScope(server) || state.User != user)
                return false;
            // The stored token is checked again against the pinned keys and the claims, so a
            // tampered file fails here.
            var parsed = ValidateWithMeta(state.Token, state.PublicKey, user, hardware);
            // Files saved without a jti take it from the token, so the anchor comparison below can
            // work.
            if (string.IsNullOrEmpty(state.Jti)) state.Jti = parsed.Jti;

            _activeHardware = hardware;
            _activeServer = server;
            _activeUser = user;
            // Anti-rollback states: registry anchor is protected by Windows DPAPI user scope
            // and tracks "latest jti" per (server,user,hardware). A wholesale file replacement cannot
            // undo the anchor; a per-jti revocation is preserved the same way.
            var anchor = ReadRegistryAnchor(server, user, hardware);
            if (anchor is not null)
            {
                // A revoked anchor for this same jti makes the stored file permanently unusable.
                if (anchor.Revoked && !string.IsNullOrEmpty(anchor.Jti) && anchor.Jti == state.Jti)
                { Invalidate(true); return false; }
                if (!string.IsNullOrEmpty(anchor.Jti) && anchor.Jti == state.Jti)
                {
                    // Same ticket but the file is behind the anchor. It fails if it is more than 2
                    // saves behind, more than 180 trusted seconds behind, or more than 300 wall
                    // seconds behind. That means it is an older copy.
                    if ((state.Seq > 0 && state.Seq + 2 < anchor.Seq)
                        || state.TrustedSeconds + 180 < anchor.TrustedSeconds
                        || state.WallUtc + 300 < anchor.WallUtc)
                    { Invalidate(true); return false; }
                    // Within tolerance, the state moves forward to the anchor's values and never
                    // backward.
                    state.TrustedSeconds = Math.Max(state.TrustedSeconds, anchor.TrustedSeconds);
                    state.WallUtc = Math.Max(state.WallUtc, anchor.WallUtc);
                    state.Seq = Math.Max(state.Seq, anchor.Seq);
                }
                else if (anchor.WallUtc > state.WallUtc + 300)
                {
                    // Different latest jti with newer wall clock: server may have issued a fresh
                    // ticket. Drop our cached one so we re-fetch instead of serving a revoked seat.
                    Invalidate(false); return false;
                }
            }
            // Restored state must be set before Invalidate or RemainingSeconds below, because both
            // read _state.
            _expiry = parsed.Expiry;
            _state = state;
            // Clock-jump guard across restart.
            var wallDelta = _utc() - state.WallUtc;
            // Stored uptime comes from the previous session. After a reboot TickCount64 restarts,
            // so this value is usually negative.
            var uptimeDelta = (_uptime() - state.Uptime) / 1000d;
            // A wall clock more than 300 seconds earlier than the last saved time is treated as a
            // rollback, and the lease is revoked.
            if (wallDelta < -300)
            { Invalidate(true); return false; }
            if (uptimeDelta < 0 || Math.Abs(wallDelta - uptimeDelta) > 120)
            {
                // Advance trusted time by the measured wall-clock jump.
                var forward = wallDelta < -60 ? Math.Abs(wallDelta) : Math.Max(0, wallDelta);
                state.TrustedSeconds += forward;
                state.Uptime = _uptime();
                // Re-bases the stored clocks so RemainingSeconds does not count the same jump
                // twice.
                state.WallUtc = Math.Max(_utc(), state.WallUtc);
            }
            // RemainingSeconds may itself invalidate an expired lease. Save failures are ignored,
            // and the restored lease stays usable in memory.
            Anchor(); if (RemainingSeconds <= 0) return false; try { Save(); } catch { }
        }
        catch
        {
            _state = null;
            return false;
        }

        return true;
    }

    public double RemainingSeconds
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        get
        {
            if (_state is null) return 0;
            var uptime = _uptime();
            var utc = _utc();
            // A clock set more than 1800 seconds behind the last recorded wall time revokes the
            // lease.
            if (utc < _state.WallUtc - 1800) { Invalidate(true); return 0; }
            var wallElapsed = Math.Max(0L, utc - _anchorWall);
            // A reboot makes uptime drop below the anchor. That counts as zero uptime elapsed
            // instead of negative.
            var uptimeElapsed = uptime >= _anchorUptime ? (uptime - _anchorUptime) / 1000.0 : 0d;
            // Trusted time advances by the larger of wall-clock and uptime elapsed since the anchor.
            _state.TrustedSeconds = Math.Max(_state.TrustedSeconds, _anchorTrusted + Math.Max(wallElapsed, uptimeElapsed));
            _state.Uptime = uptime;
            _state.WallUtc = Math.Max(utc, _state.WallUtc);
            // With _expiry 5000 and trusted time 1070, remaining is 3930 seconds. At 0 the lease
            // is revoked.
            var remaining = Math.Max(0, _expiry - _state.TrustedSeconds);
            if (remaining == 0) { Invalidate(true); return 0; }
            // Saves at most once per 60 seconds of uptime, ignoring failures, so the anchor keeps
            // up with trusted time.
            if (uptime - _lastSave >= 60_000) { try { Save(); } catch { } }
            return remaining;
        }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
    public void Save()
    {
        if (_state is null) return;
        // The sequence rises on every save. Restore compares it with the anchor to detect an older
        // file copy.
        _state.Seq++;
        var bytes = ProtectState(JsonSerializer.SerializeToUtf8Bytes(_state), _state.Server, _state.User, _activeHardware);
        // The file is written before the anchor. If the file write throws, the anchor is not
        // updated.
        JsonFile.WriteBytesCrashSafe(_path, bytes);
        WriteRegistryAnchor(_state.Server, _state.User, _activeHardware, new AnchorRecord
        {
            Jti = _state.Jti,
            Seq = _state.Seq,
            TrustedSeconds = _state.TrustedSeconds,
            WallUtc = _state.WallUtc,
            Revoked = false
        });
        _lastSave = _uptime();
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
    public void Invalidate(bool markRevokedInRegistry = true)
    {
        // With live state, the revoked anchor pushes trusted time to at least the expiry. A
        // replayed file with this jti then fails both the revoked check and the time check.
        if (markRevokedInRegistry && _state is not null && !string.IsNullOrEmpty(_activeHardware))
        {
            WriteRegistryAnchor(_state.Server, _state.User, _activeHardware, new AnchorRecord
            {
                Jti = _state.Jti,
                Seq = _state.Seq + 1,
                TrustedSeconds = Math.Max(_state.TrustedSeconds, _expiry),
                WallUtc = Math.Max(_state.WallUtc, _utc()),
                Revoked = true
            });
        }
        else if (markRevokedInRegistry && !string.IsNullOrEmpty(_activeServer) && !string.IsNullOrEmpty(_activeUser) && !string.IsNullOrEmpty(_activeHardware))
        {
            var anchor = ReadRegistryAnchor(_activeServer, _activeUser, _activeHardware);
            if (anchor is not null) { anchor.Revoked = true; anchor.Seq++; anchor.WallUtc = Math.Max(anchor.WallUtc, _utc()); WriteRegistryAnchor(_activeServer, _activeUser, _activeHardware, anchor); }
        }
        // Memory is cleared and both files are deleted whether or not the registry write happened.
        // File delete failures are ignored.
        _state = null; _expiry = 0;
        try { if (File.Exists(_path)) File.Delete(_path); } catch { }
        try { if (File.Exists(_path + ".bak")) File.Delete(_path + ".bak"); } catch { }
    }

    /// <summary>
    /// Serialized form of the lease file. TrustedSeconds and WallUtc are Unix seconds, and Uptime
    /// is TickCount64 milliseconds from the session that saved it.
    /// </summary>
    public sealed class State
    {
        public string Token { get; set; } = "";
        public string PublicKey { get; set; } = "";
        public string Server { get; set; } = "";
        public string User { get; set; } = "";
        public string Jti { get; set; } = "";
        public long Seq { get; set; }
        public AccountProfile? Profile { get; set; }
        public double TrustedSeconds { get; set; }
        public long Uptime { get; set; }
        public long WallUtc { get; set; }
    }

    /// <summary>
    /// Registry record for one identity. It remembers the latest jti, sequence and times, and
    /// whether that jti was revoked.
    /// </summary>
    private sealed class AnchorRecord
    {
        public string Jti { get; set; } = "";
        public long Seq { get; set; }
        public double TrustedSeconds { get; set; }
        public long WallUtc { get; set; }
        public bool Revoked { get; set; }
    }
}
