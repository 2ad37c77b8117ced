/*
 * Mirrors an account's brand fonts from the cloud into a per-account fonts folder and points
 * AppFontCatalog at that folder. SyncFromCloudAsync reads the font list, downloads a TrueType or
 * OpenType file only when it is missing or its SHA-256 differs, and then deletes any file in the
 * folder that the list did not name. At most MaxAccountFonts files are counted, and failures are
 * swallowed, so the method returns a count and never throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using LandaLor.Models;

namespace LandaLor.Services;

public static class AccountCustomFontSyncService
{
    /// <summary>
    /// Counts only fonts that exist on disk after processing; entries past this limit are never
    /// added to the expected set, so their local files are deleted in the cleanup pass.
    /// </summary>
    public const int MaxAccountFonts = 20;
    /// <summary>
    /// Byte cap passed to DownloadAssetAsync for each font file, equal to 15 × 1024 × 1024.
    /// </summary>
    private const int MaxFontFileBytes = 15728640;

    /// <summary>
    /// Creates the fonts subfolder on every call if needed, so callers always receive a path that
    /// exists.
    /// </summary>
    public static string GetAccountFontsDirectory(string? accountKeyOverride = null)
    {
        string folder = AccountUiPresetSyncService.GetAccountFolderPath(accountKeyOverride);
        string fontsDir = Path.Combine(folder, "fonts");
        Directory.CreateDirectory(fontsDir);
        return fontsDir;
    }

    /// <summary>
    /// Registers fonts already on disk without going to the network; any error, for example when
    /// the folder cannot be created, is ignored.
    /// </summary>
    public static void ActivateLocalAccountFonts(string? accountKeyOverride = null)
    {
        try
        {
            AppFontCatalog.SetAccountCustomFontsDirectory(GetAccountFontsDirectory(accountKeyOverride));
        }
        catch { }
    }

    public static async Task<int> SyncFromCloudAsync()
    {
        // When signed out, clears the account fonts directory in the catalog so no account's fonts
        // stay registered, and reports zero.
        if (!LicenseService.Current.IsAuthenticated)
        {
            AppFontCatalog.SetAccountCustomFontsDirectory(null);
            return 0;
        }

        string accountFontsDir = GetAccountFontsDirectory();
        // Registers the folder before downloading, so fonts already on disk can be used even if
        // the request below fails.
        AppFontCatalog.SetAccountCustomFontsDirectory(accountFontsDir);
        try
        {
            var result = await LicenseService.Current.RequestAsync("/account/fonts", HttpMethod.Get);
            // On an unexpected reply the method returns before the cleanup pass, so existing local
            // fonts are kept rather than deleted.
            if (result.ValueKind != JsonValueKind.Object || !result.TryGetProperty("fonts", out var fontsProp) || fontsProp.ValueKind != JsonValueKind.Array)
            {
                return 0;
            }

            var expectedFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int syncedCount = 0;
            foreach (var item in fontsProp.EnumerateArray())
            {
                if (syncedCount >= MaxAccountFonts) break;
                try
                {
                    if (item.ValueKind != JsonValueKind.Object) continue;
                    string id = item.TryGetProperty("id", out var idEl) && idEl.ValueKind == JsonValueKind.String ? idEl.GetString() ?? "" : "";
                    string name = item.TryGetProperty("name", out var nameEl) && nameEl.ValueKind == JsonValueKind.String ? nameEl.GetString() ?? "Phông thương hiệu" : "Phông thương hiệu";
                    string ext = item.TryGetProperty("ext", out var extEl) && extEl.ValueKind == JsonValueKind.String ? extEl.GetString() ?? ".ttf" : ".ttf";
                    string sha256 = item.TryGetProperty("sha256", out var shaEl) && shaEl.ValueKind == JsonValueKind.String ? shaEl.GetString() ?? "" : "";
                    string url = item.TryGetProperty("url", out var urlEl) && urlEl.ValueKind == JsonValueKind.String ? urlEl.GetString() ?? "" : "";

                    // Entries without an id are skipped; a missing name falls back to the default
                    // label, a missing ext to ".ttf".
                    if (string.IsNullOrWhiteSpace(id)) continue;
                    ext = ext.Trim().ToLowerInvariant();
                    if (ext == ".woff" || ext == ".woff2") continue;
                    // Only .ttf and .otf files are kept; web font formats and anything else are
                    // skipped.
                    if (ext != ".ttf" && ext != ".otf") continue;

                    // Keeps only letters, digits, '-' and '_', so an id such as "ab/c..1" becomes
                    // the file stem "abc1" and cannot point outside the fonts folder.
                    string safeId = new string(id.Where(c => char.IsLetterOrDigit(c) || c == '-' || c == '_').ToArray());
                    if (string.IsNullOrWhiteSpace(safeId)) continue;

                    string localFile = Path.Combine(accountFontsDir, safeId + ext);
                    // Added before any download, so an existing file survives the cleanup even if
                    // refreshing it fails.
                    expectedFiles.Add(Path.GetFileName(localFile));

                    bool shouldDownload = !File.Exists(localFile);
                    // The local hash is compared only when the server supplies one; without it an
                    // existing file is always treated as current.
                    if (!shouldDownload && !string.IsNullOrWhiteSpace(sha256))
                    {
                        try
                        {
                            using var stream = File.OpenRead(localFile);
                            string localHash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream)).ToLowerInvariant();
                            shouldDownload = !string.Equals(localHash, sha256, StringComparison.OrdinalIgnoreCase);
                        }
                        catch
                        {
                            // An unreadable local file is downloaded again.
                            shouldDownload = true;
                        }
                    }

                    if (shouldDownload)
                    {
                        // Without a url the file is fetched from a path built from the escaped raw
                        // id, not from safeId.
                        string downloadUrl = string.IsNullOrWhiteSpace(url)
                            ? "/api/v1/account/fonts/" + Uri.EscapeDataString(id) + "/file"
                            : url;
                        byte[] data = await LicenseService.Current.DownloadAssetAsync(downloadUrl, MaxFontFileBytes);
                        if (data.Length > 0)
                        {
                            // Writes to a .tmp file first and then moves it over the target, so an
                            // interrupted write never leaves a partial font under the real name;
                            // an empty download leaves the old file in place.
                            string tmp = localFile + ".tmp";
                            await File.WriteAllBytesAsync(tmp, data);
                            File.Move(tmp, localFile, true);
                        }
                    }

                    if (File.Exists(localFile))
                    {
                        syncedCount++;
                    }
                }
                catch (Exception)
                {
                }
            }

            // Cleanup stale files from local directory
            foreach (var file in Directory.GetFiles(accountFontsDir))
            {
                string fileName = Path.GetFileName(file);
                // Anything not named in this sync is removed, including leftover .tmp files and
                // fonts past the limit.
                if (!expectedFiles.Contains(fileName))
                {
                    try { File.Delete(file); } catch { }
                }
            }

            // Registers the folder again after files were added or deleted, so the catalog sees
            // the final contents.
            AppFontCatalog.SetAccountCustomFontsDirectory(accountFontsDir);
            return syncedCount;
        }
        catch (Exception)
        {
            return 0;
        }
    }
}
