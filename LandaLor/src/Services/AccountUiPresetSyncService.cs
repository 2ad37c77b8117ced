/*
 * Stores three kinds of per-account presets as JSON envelope files (slot key, Unix-millisecond
 * timestamp, payload) in a folder derived from the signed-in email, and mirrors saves and deletes
 * to account endpoints through LicenseService when authenticated. Every entry point normalizes the
 * incoming slot key first, so file names and endpoint paths only use the canonical keys from the
 * three key arrays. The async save methods write the local file before any network call and send
 * the same timestamp they stored, so SyncAllFromCloudAsync can compare timestamps and overwrite a
 * local file only when the cloud copy is newer. Sharing layouts also pass through a recursive JSON
 * walk that swaps CustomImagePath values between local paths and remote references using
 * caller-supplied callbacks.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using LandaLor.Models;

namespace LandaLor.Services
{
    /// <summary>
    /// Stateless apart from the files on disk; every method recomputes the account folder, so
    /// switching the signed-in profile changes which files are read and written.
    /// </summary>
    public static class AccountUiPresetSyncService
    {
        /// <summary>
        /// Shared by file writes, file reads and cloud payload building; case-insensitive matching
        /// lets cloud payloads bind whatever casing their property names use.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOpts = new()
        {
            WriteIndented = true,
            PropertyNameCaseInsensitive = true
        };

        /// <summary>
        /// Canonical welcome theme keys; NormalizeWelcomeThemeKey returns one of these exactly as
        /// spelled here, falling back to the last entry.
        /// </summary>
        public static readonly string[] WelcomeThemeKeys = new[]
        {
            "gn-wedding-soft",
            "gn-birthday-pop",
            "gn-formal-clean",
            "gn-modern-dark"
        };

        /// <summary>
        /// The only two sharing slots; any other input normalizes to Custom1.
        /// </summary>
        public static readonly string[] SharingCustomKeys = new[]
        {
            "Custom1",
            "Custom2"
        };

        /// <summary>
        /// Canonical print colour slots; unknown or blank input normalizes to "standard".
        /// </summary>
        public static readonly string[] PrintColorPresetKeys = new[]
        {
            "standard",
            "dnp-skin",
            "wedding-warm",
            "custom-1",
            "custom-2",
            "custom-3"
        };

        /// <summary>
        /// Returns the canonical spelling, so " DNP-SKIN " becomes "dnp-skin", while "other" or
        /// null becomes "standard".
        /// </summary>
        public static string NormalizePrintColorPresetKey(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return "standard";
            foreach (var k in PrintColorPresetKeys)
            {
                if (string.Equals(k, raw.Trim(), StringComparison.OrdinalIgnoreCase))
                    return k;
            }
            return "standard";
        }

        /// <summary>
        /// Unlike the normalizer, this rejects unknown keys instead of mapping them to a default,
        /// which lets the cloud sync skip slots this code does not know.
        /// </summary>
        public static bool IsPrintColorPresetKey(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return false;
            return PrintColorPresetKeys.Any(k => string.Equals(k, raw.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Blank or unrecognised input falls back to "gn-modern-dark"; a match returns the array's
        /// own casing.
        /// </summary>
        public static string NormalizeWelcomeThemeKey(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return "gn-modern-dark";
            foreach (var k in WelcomeThemeKeys)
            {
                if (string.Equals(k, raw.Trim(), StringComparison.OrdinalIgnoreCase))
                    return k;
            }
            return "gn-modern-dark";
        }

        /// <summary>
        /// Null, blank and unknown values all give Custom1; only a trimmed, case-insensitive
        /// "Custom2" gives Custom2.
        /// </summary>
        public static string NormalizeSharingCustomKey(string raw)
        {
            return string.Equals(raw?.Trim(), "Custom2", StringComparison.OrdinalIgnoreCase)
                ? "Custom2"
                : "Custom1";
        }

        /// <summary>
        /// Used by the cloud sync to drop unknown slot names before NormalizeSharingCustomKey would
        /// turn them into Custom1.
        /// </summary>
        public static bool IsSharingCustomKey(string raw)
        {
            return string.Equals(raw?.Trim(), "Custom1", StringComparison.OrdinalIgnoreCase)
                || string.Equals(raw?.Trim(), "Custom2", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Builds a per-account folder name from the override, the profile email or "local", keeps
        /// letters, digits, '-' and '_' and turns every other character into '_'; for example
        /// "Team.Lead" becomes "team_lead".
        /// </summary>
        public static string GetAccountFolderPath(string? accountKeyOverride = null)
        {
            // Trimming happens after the null checks, so an override of "   " reaches the next
            // line as empty and becomes "local".
            var key = (accountKeyOverride ?? LicenseService.Current.Profile?.Email ?? "local").Trim().ToLowerInvariant();
            if (string.IsNullOrWhiteSpace(key)) key = "local";
            var safe = new string(key.Select(c => char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_').ToArray());
            // Names longer than 48 characters are cut to 34 characters plus '_' plus 12 hex digits
            // of a SHA-256 of the unsanitized key, giving 47 characters.
            if (safe.Length > 48)
            {
                using var sha = System.Security.Cryptography.SHA256.Create();
                var hash = Convert.ToHexString(sha.ComputeHash(Encoding.UTF8.GetBytes(key))).Substring(0, 12).ToLowerInvariant();
                safe = safe.Substring(0, 34) + "_" + hash;
            }
            // The folder is created on every call, so callers can write into the returned path
            // without checking it exists.
            var folder = Path.Combine(AppPaths.UserRoot, "AccountPresets", safe);
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// The theme key is normalized here as well, so any input maps to one of the four welcome
        /// files.
        /// </summary>
        private static string GetWelcomePresetFilePath(string themeKey, string? accountKeyOverride = null)
        {
            var key = NormalizeWelcomeThemeKey(themeKey);
            return Path.Combine(GetAccountFolderPath(accountKeyOverride), $"welcome_{key}.json");
        }

        private static string GetSharingPresetFilePath(string slotKey, string? accountKeyOverride = null)
        {
            var key = NormalizeSharingCustomKey(slotKey);
            return Path.Combine(GetAccountFolderPath(accountKeyOverride), $"sharing_{key}.json");
        }

        /// <summary>
        /// Only checks that the file exists; a file that fails to parse still counts as present.
        /// </summary>
        public static bool HasLocalWelcomePreset(string themeKey, string? accountKeyOverride = null)
            => File.Exists(GetWelcomePresetFilePath(themeKey, accountKeyOverride));

        public static bool HasLocalSharingPreset(string slotKey, string? accountKeyOverride = null)
            => File.Exists(GetSharingPresetFilePath(slotKey, accountKeyOverride));

        /// <summary>
        /// A missing file, an IO error and invalid JSON all return null, so callers cannot tell
        /// them apart.
        /// </summary>
        public static AccountUiPresetEnvelope<WelcomePresetPayload>? TryLoadLocalWelcomeEnvelope(string themeKey, string? accountKeyOverride = null)
        {
            try
            {
                var path = GetWelcomePresetFilePath(themeKey, accountKeyOverride);
                if (!File.Exists(path)) return null;
                return JsonSerializer.Deserialize<AccountUiPresetEnvelope<WelcomePresetPayload>>(File.ReadAllText(path), JsonOpts);
            }
            catch { return null; }
        }

        public static WelcomePresetPayload? TryLoadLocalWelcomePreset(string themeKey, string? accountKeyOverride = null)
            => TryLoadLocalWelcomeEnvelope(themeKey, accountKeyOverride)?.Payload;

        public static AccountUiPresetEnvelope<SharingScreenLayout>? TryLoadLocalSharingEnvelope(string slotKey, string? accountKeyOverride = null)
        {
            try
            {
                var path = GetSharingPresetFilePath(slotKey, accountKeyOverride);
                if (!File.Exists(path)) return null;
                return JsonSerializer.Deserialize<AccountUiPresetEnvelope<SharingScreenLayout>>(File.ReadAllText(path), JsonOpts);
            }
            catch { return null; }
        }

        public static SharingScreenLayout? TryLoadLocalSharingPreset(string slotKey, string? accountKeyOverride = null)
            => TryLoadLocalSharingEnvelope(slotKey, accountKeyOverride)?.Payload;

        /// <summary>
        /// Writes the caller's payload object after setting its ThemeKey, so the caller sees the
        /// normalized key afterwards; write errors are not caught and reach the caller.
        /// </summary>
        public static void SaveLocalWelcomePreset(string themeKey, WelcomePresetPayload payload, long? updatedAtUtc = null, string? accountKeyOverride = null)
        {
            var key = NormalizeWelcomeThemeKey(themeKey);
            payload.ThemeKey = key;
            var envelope = new AccountUiPresetEnvelope<WelcomePresetPayload>
            {
                SlotKey = key,
                UpdatedAtUtc = updatedAtUtc ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                Payload = payload
            };
            var json = JsonSerializer.Serialize(envelope, JsonOpts);
            // The UTF-8 encoding is written without a byte order mark.
            File.WriteAllText(GetWelcomePresetFilePath(key, accountKeyOverride), json, new UTF8Encoding(false));
        }

        /// <summary>
        /// Failures are swallowed, so deleting a missing or locked file ends quietly.
        /// </summary>
        public static void DeleteLocalWelcomePreset(string themeKey, string? accountKeyOverride = null)
        {
            try
            {
                var path = GetWelcomePresetFilePath(themeKey, accountKeyOverride);
                if (File.Exists(path)) File.Delete(path);
            }
            catch { }
        }

        /// <summary>
        /// The slot is stamped on a fresh SharingScreenLayout filled by CopyFrom instead of on the
        /// caller's layout, and that copy is what gets serialized.
        /// </summary>
        public static void SaveLocalSharingPreset(string slotKey, SharingScreenLayout layout, long? updatedAtUtc = null, string? accountKeyOverride = null)
        {
            var key = NormalizeSharingCustomKey(slotKey);
            var copy = new SharingScreenLayout();
            copy.CopyFrom(layout);
            copy.ActivePresetSlot = key;
            var envelope = new AccountUiPresetEnvelope<SharingScreenLayout>
            {
                SlotKey = key,
                UpdatedAtUtc = updatedAtUtc ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                Payload = copy
            };
            var json = JsonSerializer.Serialize(envelope, JsonOpts);
            File.WriteAllText(GetSharingPresetFilePath(key, accountKeyOverride), json, new UTF8Encoding(false));
        }

        public static void DeleteLocalSharingPreset(string slotKey, string? accountKeyOverride = null)
        {
            try
            {
                var path = GetSharingPresetFilePath(slotKey, accountKeyOverride);
                if (File.Exists(path)) File.Delete(path);
            }
            catch { }
        }

        /// <summary>Lưu file cục bộ trước, sau đó gửi API nếu đã đăng nhập Cloud.</summary>
        public static async Task<(bool Success, string Message)> SaveWelcomePresetAsync(string themeKey, WelcomePresetPayload payload)
        {
            // Normalizing before both the local write and the URL keeps the file name and the
            // endpoint on the same key.
            var key = NormalizeWelcomeThemeKey(themeKey);
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // The local write happens outside the try block, so a disk error escapes this method
            // instead of becoming a (false, message) result.
            SaveLocalWelcomePreset(key, payload, now);
            if (!LicenseService.Current.IsAuthenticated)
                return (true, "Đã lưu mẫu màn hình chờ cục bộ (chưa đăng nhập Cloud).");

            try
            {
                var body = new JsonObject
                {
                    ["updatedAt"] = now,
                    ["payload"] = JsonSerializer.SerializeToNode(payload, JsonOpts)
                };
                await LicenseService.Current.RequestAsync(
                    "/account/ui-presets/welcome/" + Uri.EscapeDataString(key),
                    HttpMethod.Put,
                    body);
                return (true, "Đã lưu bố cục mẫu màn hình chờ lên Cloud tài khoản!");
            }
            catch (Exception ex)
            {
                // Success is false even though the file was saved; the message carries the
                // exception text.
                return (false, "Đã lưu trên máy (chờ đồng bộ Cloud: " + ex.Message + ")");
            }
        }

        /// <summary>
        /// Local deletion runs first and the cloud delete is best effort; any request failure is
        /// ignored and nothing is reported.
        /// </summary>
        public static async Task DeleteWelcomePresetAsync(string themeKey)
        {
            var key = NormalizeWelcomeThemeKey(themeKey);
            DeleteLocalWelcomePreset(key);
            if (!LicenseService.Current.IsAuthenticated) return;
            try
            {
                await LicenseService.Current.RequestAsync(
                    "/account/ui-presets/welcome/" + Uri.EscapeDataString(key),
                    HttpMethod.Delete);
            }
            catch { }
        }

        /// <summary>Lưu file cục bộ trước, sau đó gửi API nếu đã đăng nhập Cloud.</summary>
        public static async Task<(bool Success, string Message)> SaveSharingPresetAsync(string slotKey, SharingScreenLayout layout, Func<string, Task<string>>? uploadAssetAsync = null)
        {
            // The flow mirrors the welcome save, with an extra image upload pass on the cloud copy
            // only.
            var norm = NormalizeSharingCustomKey(slotKey);
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            SaveLocalSharingPreset(norm, layout, now);
            if (!LicenseService.Current.IsAuthenticated)
                return (true, $"Đã lưu bố cục {norm} trên máy.");

            try
            {
                // A separate copy is serialized for the cloud so that the image rewrites below
                // change only the JSON node, and the local file keeps its local image paths.
                var copy = new SharingScreenLayout();
                copy.CopyFrom(layout);
                copy.ActivePresetSlot = norm;
                // The cast gives null when the layout does not serialize to a JSON object; in that
                // case, or with no upload callback, paths are sent unchanged.
                var layoutNode = JsonSerializer.SerializeToNode(copy, JsonOpts) as JsonObject;
                if (layoutNode != null && uploadAssetAsync != null)
                {
                    // An exception from the upload callback aborts the PUT and is reported through
                    // the catch below as a local-only save.
                    await ProcessImageUploadsAsync(layoutNode, uploadAssetAsync);
                }

                var body = new JsonObject
                {
                    ["updatedAt"] = now,
                    ["payload"] = layoutNode
                };
                await LicenseService.Current.RequestAsync(
                    "/account/ui-presets/sharing/" + Uri.EscapeDataString(norm),
                    HttpMethod.Put,
                    body);
                // Only the two canonical slots can reach here, so the message picks its label from
                // a simple Custom1 test.
                return (true, $"Đã lưu bố cục {(norm == "Custom1" ? "Tùy chỉnh 1" : "Tùy chỉnh 2")} lên Cloud tài khoản!");
            }
            catch (Exception ex)
            {
                return (false, "Đã lưu trên máy (chờ đồng bộ Cloud: " + ex.Message + ")");
            }
        }

        /// <summary>
        /// Same best-effort pattern as the welcome delete: local file removed first, cloud errors
        /// ignored.
        /// </summary>
        public static async Task DeleteSharingPresetAsync(string slotKey)
        {
            var key = NormalizeSharingCustomKey(slotKey);
            DeleteLocalSharingPreset(key);
            if (!LicenseService.Current.IsAuthenticated) return;
            try
            {
                await LicenseService.Current.RequestAsync(
                    "/account/ui-presets/sharing/" + Uri.EscapeDataString(key),
                    HttpMethod.Delete);
            }
            catch { }
        }

        // ==========================================
        // MÀU IN PRINT COLOR PRESETS (DNP TIỆM ẢNH)
        // ==========================================

        private static string GetPrintColorPresetFilePath(string slotKey, string? accountKeyOverride = null)
        {
            // Unknown slot names map to "standard", so they read and write the standard file.
            var key = NormalizePrintColorPresetKey(slotKey);
            return Path.Combine(GetAccountFolderPath(accountKeyOverride), $"printcolor_{key}.json");
        }

        public static bool HasLocalPrintColorPreset(string slotKey, string? accountKeyOverride = null)
            => File.Exists(GetPrintColorPresetFilePath(slotKey, accountKeyOverride));

        public static AccountUiPresetEnvelope<PrintColorPresetPayload>? TryLoadLocalPrintColorEnvelope(string slotKey, string? accountKeyOverride = null)
        {
            try
            {
                var path = GetPrintColorPresetFilePath(slotKey, accountKeyOverride);
                if (!File.Exists(path)) return null;
                return JsonSerializer.Deserialize<AccountUiPresetEnvelope<PrintColorPresetPayload>>(File.ReadAllText(path), JsonOpts);
            }
            catch { return null; }
        }

        public static PrintColorPresetPayload? TryLoadLocalPrintColorPreset(string slotKey, string? accountKeyOverride = null)
            => TryLoadLocalPrintColorEnvelope(slotKey, accountKeyOverride)?.Payload;

        /// <summary>
        /// Like the welcome save, this sets SlotKey on the caller's payload object and lets file
        /// write errors propagate.
        /// </summary>
        public static void SaveLocalPrintColorPreset(string slotKey, PrintColorPresetPayload payload, long? updatedAtUtc = null, string? accountKeyOverride = null)
        {
            var key = NormalizePrintColorPresetKey(slotKey);
            payload.SlotKey = key;
            var envelope = new AccountUiPresetEnvelope<PrintColorPresetPayload>
            {
                SlotKey = key,
                UpdatedAtUtc = updatedAtUtc ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                Payload = payload
            };
            var json = JsonSerializer.Serialize(envelope, JsonOpts);
            File.WriteAllText(GetPrintColorPresetFilePath(key, accountKeyOverride), json, new UTF8Encoding(false));
        }

        public static void DeleteLocalPrintColorPreset(string slotKey, string? accountKeyOverride = null)
        {
            try
            {
                var path = GetPrintColorPresetFilePath(slotKey, accountKeyOverride);
                if (File.Exists(path)) File.Delete(path);
            }
            catch { }
        }

        /// <summary>
        /// Local write first with the same millisecond timestamp that is sent as updatedAt; without
        /// authentication it reports success for the local save only.
        /// </summary>
        public static async Task<(bool Success, string Message)> SavePrintColorPresetAsync(string slotKey, PrintColorPresetPayload payload)
        {
            var key = NormalizePrintColorPresetKey(slotKey);
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            SaveLocalPrintColorPreset(key, payload, now);
            if (!LicenseService.Current.IsAuthenticated)
                return (true, "Đã lưu preset màu in cục bộ (chưa đăng nhập Cloud).");

            try
            {
                var body = new JsonObject
                {
                    ["updatedAt"] = now,
                    ["payload"] = JsonSerializer.SerializeToNode(payload, JsonOpts)
                };
                await LicenseService.Current.RequestAsync(
                    "/account/ui-presets/print_color/" + Uri.EscapeDataString(key),
                    HttpMethod.Put,
                    body);
                return (true, "Đã tự động lưu preset màu in lên Cloud tài khoản!");
            }
            catch (Exception ex)
            {
                return (false, "Đã lưu trên máy (chờ đồng bộ Cloud: " + ex.Message + ")");
            }
        }

        /// <summary>
        /// Removes the local file, then sends a DELETE when authenticated and ignores any failure.
        /// </summary>
        public static async Task DeletePrintColorPresetAsync(string slotKey)
        {
            var key = NormalizePrintColorPresetKey(slotKey);
            DeleteLocalPrintColorPreset(key);
            if (!LicenseService.Current.IsAuthenticated) return;
            try
            {
                await LicenseService.Current.RequestAsync(
                    "/account/ui-presets/print_color/" + Uri.EscapeDataString(key),
                    HttpMethod.Delete);
            }
            catch { }
        }

        /// <summary>GET /account/ui-presets — ghi đè cục bộ nếu updatedAt trên Cloud mới hơn (so khớp theo khóa preset).</summary>
        public static async Task<(int WelcomeSynced, int SharingSynced, int PrintColorSynced)> SyncAllFromCloudAsync(Func<string, string, Task<string>>? downloadAssetAsync = null)
        {
            // Returns zero counts without any request when not signed in.
            if (!LicenseService.Current.IsAuthenticated) return (0, 0, 0);
            int welcomeSynced = 0;
            int sharingSynced = 0;
            int printColorSynced = 0;
            try
            {
                var res = await LicenseService.Current.RequestAsync("/account/ui-presets", HttpMethod.Get);
                // A response that is not a JSON object syncs nothing.
                if (res.ValueKind != JsonValueKind.Object) return (0, 0, 0);

                if (res.TryGetProperty("welcome_presets", out var welcomeArr) && welcomeArr.ValueKind == JsonValueKind.Object)
                {
                    foreach (var prop in welcomeArr.EnumerateObject())
                    {
                        if (!WelcomeThemeKeys.Any(k => string.Equals(k, prop.Name.Trim(), StringComparison.OrdinalIgnoreCase))) continue;
                        var key = NormalizeWelcomeThemeKey(prop.Name);
                        var item = prop.Value;
                        if (item.ValueKind != JsonValueKind.Object) continue;
                        if (!item.TryGetProperty("payload", out var payloadEl) || payloadEl.ValueKind != JsonValueKind.Object) continue;
                        // When updated_at is missing or not a number, the current time is used,
                        // which is newer than any earlier local timestamp, so the cloud copy
                        // overwrites and is saved with that time.
                        var cloudUpdated = item.TryGetProperty("updated_at", out var ua) && ua.ValueKind == JsonValueKind.Number
                            ? ua.GetInt64()
                            : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                        var local = TryLoadLocalWelcomeEnvelope(key);
                        // A local copy is kept only when it is at least as new and the cloud time
                        // is positive; with local 1000, cloud 900 is skipped while cloud 1200
                        // overwrites and is saved as 1200, and a cloud time of 0 always
                        // overwrites.
                        if (local != null && local.UpdatedAtUtc >= cloudUpdated && cloudUpdated > 0) continue;

                        var payload = JsonSerializer.Deserialize<WelcomePresetPayload>(payloadEl.GetRawText(), JsonOpts);
                        if (payload == null) continue;
                        // Passing the cloud timestamp keeps the two sides equal, so the next sync
                        // skips this preset.
                        SaveLocalWelcomePreset(key, payload, cloudUpdated);
                        welcomeSynced++;
                    }
                }

                if (res.TryGetProperty("sharing_presets", out var sharingArr) && sharingArr.ValueKind == JsonValueKind.Object)
                {
                    // Downloaded layout images go into this shared cache folder, which is created
                    // before the loop so the download callback can write into it.
                    var cacheFolder = Path.Combine(AppPaths.UserRoot, "CloudAssets", "AccountPresets");
                    Directory.CreateDirectory(cacheFolder);

                    foreach (var prop in sharingArr.EnumerateObject())
                    {
                        if (!IsSharingCustomKey(prop.Name)) continue;
                        var key = NormalizeSharingCustomKey(prop.Name);
                        var item = prop.Value;
                        if (item.ValueKind != JsonValueKind.Object) continue;
                        if (!item.TryGetProperty("payload", out var payloadEl) || payloadEl.ValueKind != JsonValueKind.Object) continue;
                        var cloudUpdated = item.TryGetProperty("updated_at", out var ua) && ua.ValueKind == JsonValueKind.Number
                            ? ua.GetInt64()
                            : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                        var local = TryLoadLocalSharingEnvelope(key);
                        if (local != null && local.UpdatedAtUtc >= cloudUpdated && cloudUpdated > 0) continue;

                        // Images are fetched only for presets that passed the timestamp check, so
                        // skipped slots cause no downloads.
                        var layoutNode = JsonNode.Parse(payloadEl.GetRawText());
                        if (layoutNode != null && downloadAssetAsync != null)
                        {
                            await ProcessImageDownloadsAsync(layoutNode, downloadAssetAsync, cacheFolder);
                        }

                        var layout = layoutNode == null
                            ? null
                            : JsonSerializer.Deserialize<SharingScreenLayout>(layoutNode, JsonOpts);
                        if (layout == null) continue;
                        // SaveLocalSharingPreset stamps the slot key again, so the
                        // ActivePresetSlot stored in the cloud payload does not decide which slot
                        // is written.
                        SaveLocalSharingPreset(key, layout, cloudUpdated);
                        sharingSynced++;
                    }
                }

                if (res.TryGetProperty("print_color_presets", out var pcArr) && pcArr.ValueKind == JsonValueKind.Object)
                {
                    foreach (var prop in pcArr.EnumerateObject())
                    {
                        if (!IsPrintColorPresetKey(prop.Name)) continue;
                        var key = NormalizePrintColorPresetKey(prop.Name);
                        var item = prop.Value;
                        if (item.ValueKind != JsonValueKind.Object) continue;
                        if (!item.TryGetProperty("payload", out var payloadEl) || payloadEl.ValueKind != JsonValueKind.Object) continue;
                        var cloudUpdated = item.TryGetProperty("updated_at", out var ua) && ua.ValueKind == JsonValueKind.Number
                            ? ua.GetInt64()
                            : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                        var local = TryLoadLocalPrintColorEnvelope(key);
                        if (local != null && local.UpdatedAtUtc >= cloudUpdated && cloudUpdated > 0) continue;

                        var payload = JsonSerializer.Deserialize<PrintColorPresetPayload>(payloadEl.GetRawText(), JsonOpts);
                        if (payload == null) continue;
                        SaveLocalPrintColorPreset(key, payload, cloudUpdated);
                        printColorSynced++;
                    }
                }
            }
            catch { }
            return (welcomeSynced, sharingSynced, printColorSynced);
        }

        /// <summary>
        /// Walks the whole JSON tree depth-first and replaces every object property named exactly
        /// CustomImagePath that holds a non-blank string with the value returned by the upload
        /// callback.
        /// </summary>
        private static async Task ProcessImageUploadsAsync(JsonNode? node, Func<string, Task<string>> uploadAssetAsync)
        {
            if (node is JsonObject obj)
            {
                // Check CustomImagePath
                if (obj.TryGetPropertyValue("CustomImagePath", out var imgNode) && imgNode is JsonValue val)
                {
                    // Numbers, booleans and JSON null fail this string check and are left as they
                    // are.
                    if (val.TryGetValue<string>(out var localPath) && !string.IsNullOrWhiteSpace(localPath))
                    {
                        // Uploads run one after another, in the order the walk reaches them.
                        var remoteUrl = await uploadAssetAsync(localPath);
                        obj["CustomImagePath"] = remoteUrl;
                    }
                }

                // A snapshot of the properties is enumerated; the replaced image value is a plain
                // string, so visiting it again does nothing.
                foreach (var child in obj.ToList())
                {
                    await ProcessImageUploadsAsync(child.Value, uploadAssetAsync);
                }
            }
            else if (node is JsonArray arr)
            {
                // Array elements are changed in place inside their own objects, so the array
                // itself is never modified during this loop.
                foreach (var child in arr)
                {
                    await ProcessImageUploadsAsync(child, uploadAssetAsync);
                }
            }
        }

        /// <summary>
        /// Mirror of the upload walk: each non-blank string CustomImagePath is passed with the
        /// cache folder to the download callback and replaced by the path it returns.
        /// </summary>
        private static async Task ProcessImageDownloadsAsync(JsonNode? node, Func<string, string, Task<string>> downloadAssetAsync, string cacheFolder)
        {
            if (node is JsonObject obj)
            {
                // Check CustomImagePath
                if (obj.TryGetPropertyValue("CustomImagePath", out var imgNode) && imgNode is JsonValue val)
                {
                    if (val.TryGetValue<string>(out var remoteUrl) && !string.IsNullOrWhiteSpace(remoteUrl))
                    {
                        var localPath = await downloadAssetAsync(remoteUrl, cacheFolder);
                        obj["CustomImagePath"] = localPath;
                    }
                }

                foreach (var child in obj.ToList())
                {
                    await ProcessImageDownloadsAsync(child.Value, downloadAssetAsync, cacheFolder);
                }
            }
            else if (node is JsonArray arr)
            {
                foreach (var child in arr)
                {
                    await ProcessImageDownloadsAsync(child, downloadAssetAsync, cacheFolder);
                }
            }
        }
    }

    /// <summary>
    /// Carries a challenge string and an email hint as read-only properties alongside a fixed
    /// message; nothing in this service throws or catches it.
    /// </summary>
    public sealed class AdminOtpRequiredException : Exception
    {
        public string Challenge { get; }
        public string EmailHint { get; }

        public AdminOtpRequiredException(string challenge, string email) : base("Cần xác minh email quản trị")
        {
            Challenge = challenge;
            EmailHint = email;
        }
    }
}
