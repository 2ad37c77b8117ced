/*
 * Sends this kiosk's XMP presets to the account's cloud store and pulls the account's presets back
 * into the local catalog. Upload and metadata sync push one effect and then copy the server's
 * reply onto it through ApplyCloudJsonToEffect before upserting it into the catalog.
 * SyncFromCloudAsync loads the whole catalog, removes records deleted online, and downloads or
 * updates presets one by one. It then forces the server's default choice and saves once at the
 * end, only when something changed. Every cloud call needs an authenticated LicenseService
 * session, and the small Get* helpers read missing or mistyped JSON fields as fallbacks.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;

namespace LandaLor.Services.Xmp;

public static class XmpCloudSyncService
{
    /// <summary>
    /// Single permit shared by all callers; only SyncFromCloudAsync takes it, so two full syncs
    /// never run at once.
    /// </summary>
    private static readonly SemaphoreSlim SyncGate = new(1, 1);

    /// <summary>
    /// The tuple element named cloudId carries the server's storage_mode value, with "cloud_server"
    /// used when the field is absent; every failure returns empty strings plus a message instead of
    /// throwing.
    /// </summary>
    public static async Task<(bool ok, string cloudId, string message)> UploadPresetAsync(PhotoEffectDefinition effect)
    {
        if (effect == null || !effect.IsXmp)
            return (false, "", "Chỉ hỗ trợ đồng bộ bộ lọc định dạng Lightroom .XMP.");

        if (!LicenseService.Current.IsAuthenticated)
            return (false, "", "Vui lòng đăng nhập tài khoản DRANOZA Cloud để đồng bộ preset .XMP.");

        var xmpPath = PhotoEffectCatalog.ResolveXmpPath(effect);
        if (string.IsNullOrEmpty(xmpPath) || !File.Exists(xmpPath))
            return (false, "", $"Không tìm thấy file .XMP gốc cho '{effect.Name}'.");

        try
        {
            var bytes = await File.ReadAllBytesAsync(xmpPath);
            // MaxXmpFileBytes is 2,097,152 bytes, so a file of exactly that size passes and a file
            // one byte larger is refused, as is an empty one.
            if (bytes.Length == 0 || bytes.Length > XmpPresetService.MaxXmpFileBytes)
                return (false, "", "File .XMP không hợp lệ hoặc vượt quá 2 MB.");

            var xmlContent = System.Text.Encoding.UTF8.GetString(bytes);
            // Intensity is clamped before sending, so 150 goes up as 100 and -5 as 0. The feature
            // summary falls back from the effect's own text to the parsed profile's summary and
            // then to a fixed label.
            var payload = new
            {
                name = effect.Name,
                description = effect.Description,
                file_name = Path.GetFileName(xmpPath),
                xmp_content = xmlContent,
                default_intensity = Math.Clamp(effect.DefaultIntensity, 0, 100),
                is_account_default = effect.IsAccountDefault,
                show_on_kiosk = effect.ShowOnKiosk,
                sort_order = effect.SortOrder,
                feature_summary = !string.IsNullOrWhiteSpace(effect.FeatureSummary)
                    ? effect.FeatureSummary
                    : effect.XmpProfile?.BuildFeatureSummary() ?? "Lightroom .XMP"
            };

            var res = await LicenseService.Current.RequestAsync("/account/xmp-presets", HttpMethod.Post, payload);
            // Only a reply object holding a "preset" element counts as success; any other shape
            // returns false without touching the catalog.
            if (res.ValueKind == JsonValueKind.Object && res.TryGetProperty("preset", out var preset))
            {
                ApplyCloudJsonToEffect(effect, preset);
                PhotoEffectCatalog.UpsertFilter(effect);
                var mode = preset.TryGetProperty("storage_mode", out var m) ? m.GetString() ?? "cloud_server" : "cloud_server";
                return (true, mode, $"Đã lưu '{effect.Name}' lên Cloud!");
            }
            return (false, "", "Máy chủ không trả về thông tin preset sau khi tải lên.");
        }
        catch (Exception ex)
        {
            return (false, "", ex.Message);
        }
    }

    /// <summary>
    /// An effect with no CloudPresetId has never been uploaded, so this hands off to
    /// UploadPresetAsync. Otherwise it PATCHes the metadata alone and never resends the file
    /// content.
    /// </summary>
    public static async Task<(bool ok, string message)> SyncPresetMetadataAsync(PhotoEffectDefinition effect)
    {
        if (effect == null || !effect.IsXmp || !LicenseService.Current.IsAuthenticated)
            return (false, "Chưa đăng nhập tài khoản.");

        if (string.IsNullOrWhiteSpace(effect.CloudPresetId))
        {
            var uploadResult = await UploadPresetAsync(effect);
            return (uploadResult.ok, uploadResult.message);
        }

        try
        {
            var payload = new
            {
                name = effect.Name,
                description = effect.Description,
                default_intensity = Math.Clamp(effect.DefaultIntensity, 0, 100),
                is_account_default = effect.IsAccountDefault,
                show_on_kiosk = effect.ShowOnKiosk,
                sort_order = effect.SortOrder,
                feature_summary = effect.FeatureSummary
            };

            var res = await LicenseService.Current.RequestAsync($"/account/xmp-presets/{effect.CloudPresetId}",
                HttpMethod.Patch, payload);

            if (res.ValueKind == JsonValueKind.Object && res.TryGetProperty("preset", out var preset))
            {
                ApplyCloudJsonToEffect(effect, preset);
                PhotoEffectCatalog.UpsertFilter(effect);
                return (true, "Đã cập nhật trạng thái preset lên Cloud.");
            }
            return (false, "Không cập nhật được preset trên Cloud.");
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Any failure is swallowed, so the caller gets no signal whether the server cleared the
    /// default.
    /// </summary>
    public static async Task ClearAccountDefaultOnCloudAsync()
    {
        if (!LicenseService.Current.IsAuthenticated) return;
        try
        {
            await LicenseService.Current.RequestAsync("/account/xmp-presets/clear-default", HttpMethod.Post, new { });
        }
        catch { /* best-effort */ }
    }

    /// <summary>
    /// Returns true whenever the request does not throw. The local catalog record and its file are
    /// left for the caller to remove.
    /// </summary>
    public static async Task<bool> DeleteCloudPresetAsync(string cloudPresetId)
    {
        if (string.IsNullOrWhiteSpace(cloudPresetId) || !LicenseService.Current.IsAuthenticated) return false;
        try
        {
            await LicenseService.Current.RequestAsync($"/account/xmp-presets/{cloudPresetId}", HttpMethod.Delete);
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Runs in a fixed order: deletions from deleted_ids, then downloads or metadata updates for
    /// each entry in presets, then the account default, then one save. The counters in the result
    /// add up across these steps. One preset that fails to download only bumps FailedCount, while
    /// any other exception aborts the whole sync with Success left false.
    /// </summary>
    public static async Task<XmpCloudSyncResult> SyncFromCloudAsync()
    {
        var result = new XmpCloudSyncResult();
        if (!LicenseService.Current.IsAuthenticated)
        {
            result.ErrorMessage = "Chưa đăng nhập tài khoản.";
            return result;
        }

        // A zero timeout makes this a non-blocking try. A second caller gets the busy message
        // straight away instead of queueing, and because it returns before the try block it never
        // releases a permit it does not hold.
        if (!await SyncGate.WaitAsync(0))
        {
            result.ErrorMessage = "Đang đồng bộ...";
            return result;
        }

        try
        {
            var listJson = await LicenseService.Current.RequestAsync("/account/xmp-presets", HttpMethod.Get);
            if (listJson.ValueKind != JsonValueKind.Object)
            {
                result.ErrorMessage = "Phản hồi Cloud không hợp lệ.";
                return result;
            }

            result.DriveConnected = listJson.TryGetProperty("drive_connected", out var dc) && dc.ValueKind == JsonValueKind.True;
            // Case-insensitive, so a server id that differs only in letter case still matches the
            // local CloudPresetId.
            var deletedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (listJson.TryGetProperty("deleted_ids", out var deletedEl) && deletedEl.ValueKind == JsonValueKind.Array)
            {
                foreach (var did in deletedEl.EnumerateArray())
                {
                    var sid = did.GetString();
                    if (!string.IsNullOrWhiteSpace(sid)) deletedIds.Add(sid);
                }
            }

            var locals = PhotoEffectCatalog.LoadAll();
            var localDirty = false;

            // Remove local XMP filters deleted on Cloud
            if (deletedIds.Count > 0)
            {
                // ToList takes a snapshot because locals is modified inside the loop. If deleting
                // the file throws, that error is ignored and the record is still dropped and
                // counted.
                foreach (var doomed in locals.Where(f => f.IsXmp && !string.IsNullOrWhiteSpace(f.CloudPresetId)
                             && deletedIds.Contains(f.CloudPresetId)).ToList())
                {
                    locals.Remove(doomed);
                    if (! string.IsNullOrEmpty(doomed.EffectFilePath) && File.Exists(doomed.EffectFilePath))
                    {
                        try { File.Delete(doomed.EffectFilePath); } catch { }
                    }
                    result.RemovedCount++;
                    localDirty = true;
                }
            }

            string? newLocalAccountDefaultId = null;

            if (listJson.TryGetProperty("presets", out var arr) && arr.ValueKind == JsonValueKind.Array)
            {
                foreach (var p in arr.EnumerateArray())
                {
                    // Counts every array entry, including ones skipped below for lacking an id.
                    result.TotalCloudCount++;
                    var cloudId = GetStr(p, "id");
                    if (string.IsNullOrWhiteSpace(cloudId)) continue;

                    var name = GetStr(p, "name");
                    var description = GetStr(p, "description");
                    var fileName = GetStr(p, "file_name");
                    var sha = GetStr(p, "sha256");
                    var driveId = GetStr(p, "drive_file_id");
                    var featureSummary = GetStr(p, "feature_summary");
                    var intensity = GetInt(p, "default_intensity", 100);
                    var isAccountDefault = GetBool(p, "is_account_default", false);
                    var showOnKiosk = GetBool(p, "show_on_kiosk", true);
                    var updatedAt = GetLong(p, "updated_at", 0);

                    // Matches by cloud id first or by a shared SHA-256, so a preset imported
                    // locally before it had a cloud id gets linked instead of downloaded again. An
                    // empty server hash never matches.
                    var local = locals.FirstOrDefault(f => f.IsXmp && (
                        string.Equals(f.CloudPresetId, cloudId, StringComparison.OrdinalIgnoreCase) ||
                        (!string.IsNullOrWhiteSpace(sha) && string.Equals(f.Sha256, sha, StringComparison.OrdinalIgnoreCase))));

                    // A download happens when there is no local match, or when the match exists
                    // but its XMP file can no longer be resolved.
                    if (local == null || string.IsNullOrEmpty(PhotoEffectCatalog.ResolveXmpPath(local)))
                    {
                        try
                        {
                            var bytes = await LicenseService.Current.DownloadAssetAsync(
                                $"/api/v1/account/xmp-presets/{cloudId}/file", 2 * 1024 * 1024);
                            // Thrown so the catch below treats an empty file like any failed
                            // download.
                            if (bytes == null || bytes.Length == 0)
                                throw new IOException($"File .XMP '{name}' không tồn tại trên Cloud.");

                            // The import result is copied field by field onto the existing record
                            // instead of replacing it, so local.Id stays the same for the default
                            // handling below.
                            if (local != null)
                            {
                                var imported = PhotoEffectCatalog.ImportXmpFromCloudBytes(
                                    cloudId, name, description, fileName, bytes, sha, driveId,
                                    intensity, isAccountDefault, showOnKiosk, featureSummary, updatedAt);
                                local.EffectFilePath = imported.EffectFilePath;
                                local.XmpProfile = imported.XmpProfile;
                                local.CloudPresetId = cloudId;
                                local.Sha256 = imported.Sha256;
                                local.DriveFileId = driveId;
                                local.IsSyncedToCloud = true;
                                local.Name = imported.Name;
                                local.Description = imported.Description;
                                local.DefaultIntensity = intensity;
                                local.IsAccountDefault = isAccountDefault;
                                local.ShowOnKiosk = showOnKiosk;
                                local.FeatureSummary = imported.FeatureSummary;
                                local.UpdatedAtUtc = updatedAt;
                                if (isAccountDefault)
                                    newLocalAccountDefaultId = local.Id;
                            }
                            else
                            {
                                var added = PhotoEffectCatalog.ImportXmpFromCloudBytes(
                                    cloudId, name, description, fileName, bytes, sha, driveId,
                                    intensity, isAccountDefault, showOnKiosk, featureSummary, updatedAt);
                                locals.Add(added);
                                if (isAccountDefault) newLocalAccountDefaultId = added.Id;
                            }
                            result.DownloadedCount++;
                            localDirty = true;
                        }
                        catch (Exception dex)
                        {
                            result.FailedCount++;
                            // Only the first download error is kept as the message; later ones
                            // only raise FailedCount.
                            if (string.IsNullOrWhiteSpace(result.ErrorMessage))
                                result.ErrorMessage = dex.Message;
                        }
                    }
                    else
                    {
                        // Update existing local record metadata
                        if (local.CloudPresetId != cloudId || !local.IsSyncedToCloud ||
                            local.DriveFileId != driveId || local.IsAccountDefault != isAccountDefault ||
                            (updatedAt > local.UpdatedAtUtc &&
                             (local.Name != name || local.Description != description ||
                              local.DefaultIntensity != intensity || local.ShowOnKiosk != showOnKiosk)))
                        {
                            local.CloudPresetId = cloudId;
                            local.IsSyncedToCloud = true;
                            local.DriveFileId = driveId;
                            local.IsAccountDefault = isAccountDefault;
                            // Inside the update, user-facing fields are overwritten only when the
                            // server timestamp is not older. For example, local 500 against server
                            // 400 with a changed drive id updates the drive id but keeps the local
                            // name and intensity.
                            if (updatedAt >= local.UpdatedAtUtc)
                            {
                                // An empty server name never blanks a local name, whereas
                                // description is overwritten even with an empty string.
                                if (!string.IsNullOrWhiteSpace(name)) local.Name = name;
                                local.Description = description;
                                local.DefaultIntensity = Math.Clamp(intensity, 0, 100);
                                local.ShowOnKiosk = showOnKiosk;
                                if (!string.IsNullOrWhiteSpace(featureSummary))
                                    local.FeatureSummary = featureSummary;
                                local.UpdatedAtUtc = updatedAt;
                            }
                            result.UpdatedCount++;
                            localDirty = true;
                        }
                        // Recorded even when nothing else changed, so the server's default is
                        // still enforced below.
                        if (isAccountDefault) newLocalAccountDefaultId = local.Id;
                    }
                }
            }

            // Apply account default server wins
            if (!string.IsNullOrWhiteSpace(newLocalAccountDefaultId))
            {
                foreach (var f in locals)
                {
                    var shouldBeDefault = f.Id == newLocalAccountDefaultId;
                    if (f.IsAccountDefault != shouldBeDefault)
                    {
                        f.IsAccountDefault = shouldBeDefault;
                        localDirty = true;
                    }
                }
                result.AccountDefaultLocalId = newLocalAccountDefaultId;
            }
            else
            {
                // With no default on the server, the first locally flagged record is reported as
                // the default and left alone.
                result.AccountDefaultLocalId = locals.FirstOrDefault(f => f.IsAccountDefault)?.Id;
            }

            if (localDirty)
                PhotoEffectCatalog.SaveAll(locals);

            result.Success = true;
            return result;
        }
        catch (Exception ex)
        {
            result.ErrorMessage = ex.Message;
            return result;
        }
        finally
        {
            SyncGate.Release();
        }
    }

    /// <summary>
    /// Id and hash are overwritten only when the reply has them, but the drive id is always
    /// replaced and becomes empty when absent. Flags and intensity keep their current values when
    /// missing, and a zero or missing updated_at leaves UpdatedAtUtc unchanged.
    /// </summary>
    private static void ApplyCloudJsonToEffect(PhotoEffectDefinition effect, JsonElement p)
    {
        var cloudId = GetStr(p, "id");
        if (!string.IsNullOrWhiteSpace(cloudId)) effect.CloudPresetId = cloudId;
        var sha = GetStr(p, "sha256");
        if (!string.IsNullOrWhiteSpace(sha)) effect.Sha256 = sha;
        effect.DriveFileId = GetStr(p, "drive_file_id");
        effect.IsSyncedToCloud = true;
        effect.IsAccountDefault = GetBool(p, "is_account_default", effect.IsAccountDefault);
        effect.ShowOnKiosk = GetBool(p, "show_on_kiosk", effect.ShowOnKiosk);
        effect.DefaultIntensity = GetInt(p, "default_intensity", effect.DefaultIntensity);
        var updatedAt = GetLong(p, "updated_at", 0);
        if (updatedAt > 0) effect.UpdatedAtUtc = updatedAt;
    }

    /// <summary>
    /// Returns an empty string, never null, for a missing, null or non-string property.
    /// </summary>
    private static string GetStr(JsonElement el, string prop) =>
        el.TryGetProperty(prop, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    /// <summary>
    /// Falls back on non-integers and on values outside Int32, such as 3.5 or 5000000000.
    /// </summary>
    private static int GetInt(JsonElement el, string prop, int fallback) =>
        el.TryGetProperty(prop, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i) ? i : fallback;

    private static long GetLong(JsonElement el, string prop, long fallback) =>
        el.TryGetProperty(prop, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var i) ? i : fallback;

    /// <summary>
    /// Accepts JSON booleans and integers, where 0 is false and any other integer is true; strings
    /// such as "true" get the fallback.
    /// </summary>
    private static bool GetBool(JsonElement el, string prop, bool fallback)
    {
        if (!el.TryGetProperty(prop, out var v)) return fallback;
        if (v.ValueKind == JsonValueKind.True) return true;
        if (v.ValueKind == JsonValueKind.False) return false;
        if (v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i)) return i != 0;
        return fallback;
    }
}
