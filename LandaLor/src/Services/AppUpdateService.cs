/*
 * Runs the application's self-update and rollback through one shared instance.
 * CheckForUpdatesAsync asks the configured server for a newer version, stores a hit in
 * AvailableUpdate and raises UpdateStatusChanged. DownloadUpdateAsync streams the package to a
 * temp folder with throttled progress reports, then checks its SHA-256 and, when one is supplied,
 * its signature. PrepareUpdate unpacks the zip into a separate staging folder, requires the main
 * exe and dll, demands a strictly newer file version, snapshots the install into
 * backup_previous_version and writes a PowerShell script. LaunchPreparedUpdateAndExit starts that
 * script hidden and kills this process so the script can overwrite the binaries and relaunch;
 * RollbackToPreviousVersion reuses the same script generator with the backup folder as source. The
 * protected folder names appear both in ProtectedTopLevelDirs and inside the script text, so the
 * two lists must be edited together.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;

namespace LandaLor.Services
{
    /// <summary>
    /// Dịch vụ quản trị vòng đời cập nhật tự động (Auto-Update)
    /// - Kiểm tra phiên bản mới qua REST API và JSON fallback
    /// - Tải gói cập nhật kèm thanh tiến trình (Progress + Speed)
    /// - Kiểm chứng toàn vẹn gói tin qua SHA-256 Checksum và RSA-2048 Signature
    /// - Sao lưu bản hiện tại trước khi ghi đè
    /// - Chạy Atomic Local PowerShell Updater script:
    ///   • Giải nén phần mềm ra thư mục tạm an toàn
    ///   • Kết thúc tiến trình hiện tại an toàn
    ///   • Ghi đè trực tiếp lên thư mục hiện tại
    ///   • Bảo vệ thư mục dữ liệu Data, Config, Logs, video live view tuyệt đối
    ///   • Khởi chạy lại App chính
    /// </summary>
    public sealed class AppUpdateService
    {
        /// <summary>
        /// Created eagerly when the class is first used; AvailableUpdate and UpdateStatusChanged
        /// live on this object, so callers only see the state set by CheckForUpdatesAsync if they
        /// use this same instance.
        /// </summary>
        public static AppUpdateService Instance { get; } = new AppUpdateService();

        /// <summary>
        /// One client serves both the update checks and the package download; the ten-minute
        /// timeout is shared, so a stalled REST check can hold up the fallback URLs for that long
        /// before its exception is swallowed.
        /// </summary>
        private readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };

        // Protected directories that must never be overwritten or deleted during update
        private static readonly HashSet<string> ProtectedTopLevelDirs = new(StringComparer.OrdinalIgnoreCase)
        {
            "Data", "Config", "Logs", "temp_updates", "temp_staging_update", "backup_previous_version", "video live view",
            "Sessions", "Events", "BeautySamples"
        };

        /// <summary>
        /// Set only by CheckForUpdatesAsync: the result when a strictly newer version with a
        /// download URL was found, otherwise null; if the check fails in its outer catch, the
        /// previous value is left unchanged.
        /// </summary>
        public UpdateCheckResult AvailableUpdate { get; private set; }
        /// <summary>
        /// The null-conditional makes a missing result read as false rather than throwing.
        /// </summary>
        public bool HasUpdateAvailable => AvailableUpdate?.HasUpdate == true;

        /// <summary>
        /// The folder the running app was loaded from; it may end with a directory separator, which
        /// is why the update and rollback paths trim trailing slashes before embedding it in the
        /// script.
        /// </summary>
        public string BaseAppDir => AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// The backup lives inside the install folder; its name is in ProtectedTopLevelDirs and in
        /// the script's own list, so extraction, backup and file copying all skip it.
        /// </summary>
        public string BackupDir => Path.Combine(BaseAppDir, "backup_previous_version");
        /// <summary>
        /// This file doubles as the marker of a finished backup: HasBackupVersion requires it, and
        /// BackupCurrentVersion writes it only after all copying is done.
        /// </summary>
        public string BackupInfoPath => Path.Combine(BackupDir, "backup_info.json");

        /// <summary>
        /// Raised once per check that reaches the decision step, with the result when an update is
        /// available or null otherwise; it is not raised when the check falls into its outer catch.
        /// </summary>
        public event Action<UpdateCheckResult> UpdateStatusChanged;

        #region 1. Quản lý Backup Bản Sao Lưu

        public bool HasBackupVersion
        {
            get
            {
                try
                {
                    // Both the folder and the metadata file must exist; a backup folder without
                    // backup_info.json counts as no backup, and any IO exception while probing
                    // also yields false.
                    return Directory.Exists(BackupDir) && File.Exists(BackupInfoPath);
                }
                catch
                {
                    return false;
                }
            }
        }

        public BackupMetadata GetBackupMetadata()
        {
            // Returns null both when there is no backup and when the JSON cannot be read or
            // parsed, so callers cannot tell those cases apart.
            if (!HasBackupVersion) return null;
            try
            {
                var json = File.ReadAllText(BackupInfoPath);
                // The file is produced by JsonSerializer.Serialize of this same type, so default
                // case-sensitive property matching lines up with what was written.
                return JsonSerializer.Deserialize<BackupMetadata>(json);
            }
            catch
            {
                return null;
            }
        }

        #endregion

        #region 2. Version Comparison (Semantic Versioning)

        /// <summary>
        /// So sánh hai chuỗi phiên bản (vd: "14.121.0" vs "14.122.0").
        /// Trả về:
        ///  -1 nếu v1 nhỏ hơn v2 (v1 < v2)
        ///   0 nếu v1 bằng v2 (v1 == v2)
        ///   1 nếu v1 lớn hơn v2 (v1 > v2)
        /// </summary>
        public static int CompareVersions(string v1, string v2)
        {
            // Blank handling: two blanks are equal and a blank alone sorts lower, so an empty
            // server version can never count as newer.
            if (string.IsNullOrWhiteSpace(v1) && string.IsNullOrWhiteSpace(v2)) return 0;
            if (string.IsNullOrWhiteSpace(v1)) return -1;
            if (string.IsNullOrWhiteSpace(v2)) return 1;

            // Clean potential "v" prefix or space
            v1 = v1.Trim().TrimStart('v', 'V');
            v2 = v2.Trim().TrimStart('v', 'V');

            // Empty segments from doubled dots are dropped, so "1..2" compares the same as "1.2".
            var p1 = v1.Split('.', StringSplitOptions.RemoveEmptyEntries);
            var p2 = v2.Split('.', StringSplitOptions.RemoveEmptyEntries);

            int maxLen = Math.Max(p1.Length, p2.Length);
            for (int i = 0; i < maxLen; i++)
            {
                // A segment that does not parse as an int, such as "3-rc" or a value past int
                // range, also counts as 0, so "1.2.3-rc" compares equal to "1.2.0".
                int val1 = i < p1.Length && int.TryParse(p1[i], out var n1) ? n1 : 0;
                int val2 = i < p2.Length && int.TryParse(p2[i], out var n2) ? n2 : 0;

                // The first differing segment decides: "14.122.0" vs "14.121.5" stops at index 1
                // with 122 > 121 and returns 1, never looking at the last segment.
                if (val1 > val2) return 1;
                if (val1 < val2) return -1;
            }
            return 0;
        }

        #endregion

        #region 3. Update Discovery

        /// <summary>
        /// Resolves the current version and server, tries the REST endpoint, then two static JSON
        /// files, then decides whether the result is newer. When nothing newer is found it still
        /// returns whatever was fetched (or null) but clears AvailableUpdate, so HasUpdateAvailable
        /// is the reliable flag. Any exception reaching the outer catch returns null without
        /// raising the event.
        /// </summary>
        public async Task<UpdateCheckResult> CheckForUpdatesAsync(string currentVersion = null)
        {
            try
            {
                // Resolve current program version if not provided
                if (string.IsNullOrWhiteSpace(currentVersion))
                {
                    var asmVersion = typeof(AppUpdateService).Assembly.GetName().Version;
                    currentVersion = asmVersion != null
                        ? $"{asmVersion.Major}.{asmVersion.Minor}.{asmVersion.Build}"
                        : "14.121.0";
                }

                // Resolve active update server:
                // 1. License endpoint (primary runtime source)
                // 2. Account endpoint (fallback)
                var serverUrl = LicenseService.Current?.ServerUrl;
                // Server priority is the license server URL, then the account settings URL, then a
                // fixed localhost default.
                if (string.IsNullOrWhiteSpace(serverUrl))
                    serverUrl = AccountSettings.Current?.ServerUrl;
                if (string.IsNullOrWhiteSpace(serverUrl))
                    serverUrl = "http://localhost:25162";

                serverUrl = serverUrl.Trim().TrimEnd('/');
                if (!serverUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                    !serverUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    serverUrl = "https://" + serverUrl;
                }

                // Null means nothing usable found yet; both the REST step and the fallback loop
                // write here.
                UpdateCheckResult result = null;

                // 3. Attempt RESTful check-update endpoint first
                long cacheBust = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                try
                {
                    // The _t value is the current Unix time in seconds, making each check a
                    // distinct URL so caches do not answer with an old version; the current
                    // version is escaped because it may come from the caller.
                    string url1 = $"{serverUrl}/api/system/check-update?current_version={Uri.EscapeDataString(currentVersion)}&_t={cacheBust}";
                    // GetFromJsonAsync uses web defaults (case-insensitive property names); a
                    // non-success status or malformed JSON throws, is swallowed below and leaves
                    // result null.
                    result = await _http.GetFromJsonAsync<UpdateCheckResult>(url1);
                    if (result != null)
                    {
                        // Normalized to an empty list so later consumers can enumerate the
                        // changelog without null checks.
                        result.Changelog ??= new List<string>();
                    }
                }
                catch (Exception)
                {
                    // Silently fallback to legacy simple JSON endpoint
                }

                // 4. Attempt JSON fallback endpoints
                if (result == null || string.IsNullOrWhiteSpace(result.DownloadUrl))
                {
                    // The fallback also runs when REST returned an object without DownloadUrl, in
                    // which case that object is replaced; the two locations are tried in order and
                    // the first with both version and downloadUrl wins.
                    var fallbackUrls = new[]
                    {
                        $"{serverUrl}/updates/latest-version.json?_t={cacheBust}",
                        $"{serverUrl}/latest-version.json?_t={cacheBust}"
                    };

                    foreach (var url2 in fallbackUrls)
                    {
                        try
                        {
                            var jsonString = await _http.GetStringAsync(url2);
                            if (!string.IsNullOrWhiteSpace(jsonString))
                            {
                                using var doc = JsonDocument.Parse(jsonString);
                                var root = doc.RootElement;

                                // Properties are looked up by exact, case-sensitive name; a JSON
                                // null gives "", while a non-string value makes GetString throw,
                                // which the catch turns into a move to the next URL.
                                var version = root.TryGetProperty("version", out var vEl) ? vEl.GetString() ?? "" : "";
                                var downloadUrl = root.TryGetProperty("downloadUrl", out var dlEl) ? dlEl.GetString() ?? "" : "";
                                var fileName = root.TryGetProperty("fileName", out var fnEl) ? fnEl.GetString() ?? "" : "";
                                // "sha256" wins whenever it is present, even if empty; "checksum"
                                // is read only when "sha256" is absent altogether.
                                var checksum = root.TryGetProperty("sha256", out var shaEl) ? shaEl.GetString() ?? "" : 
                                               root.TryGetProperty("checksum", out var chkEl) ? chkEl.GetString() ?? "" : "";
                                var releaseDate = root.TryGetProperty("releaseDate", out var rdEl) ? rdEl.GetString() ?? "" : "";
                                // releaseNotes is a single string, wrapped as one changelog entry;
                                // blank notes give an empty list.
                                var changelog = root.TryGetProperty("releaseNotes", out var rnEl) ? rnEl.GetString() ?? "" : "";

                                if (!string.IsNullOrWhiteSpace(version) && !string.IsNullOrWhiteSpace(downloadUrl))
                                {
                                    result = new UpdateCheckResult
                                    {
                                        CurrentVersion = currentVersion,
                                        LatestVersion = version,
                                        DownloadUrl = downloadUrl,
                                        FileName = fileName,
                                        Checksum = checksum,
                                        ReleaseDate = releaseDate,
                                        Changelog = new List<string>(
                                            string.IsNullOrWhiteSpace(changelog) ? Array.Empty<string>() : new[] { changelog }
                                        )
                                    };
                                    // Stops at the first usable fallback, so the second URL is
                                    // fetched only if the first failed or lacked version or
                                    // downloadUrl.
                                    break;
                                }
                            }
                        }
                        catch
                        {
                            // Try next fallback URL
                        }
                    }
                }

                // 5. Determine if an update is truly available (Semantic Version Check)
                if (result != null && !string.IsNullOrWhiteSpace(result.LatestVersion))
                {
                    // Only a strictly newer LatestVersion with a download URL counts; an equal or
                    // older server version falls through and clears the stored state.
                    int cmp = CompareVersions(result.LatestVersion, currentVersion);
                    if (cmp > 0 && !string.IsNullOrWhiteSpace(result.DownloadUrl))
                    {
                        result.HasUpdate = true;
                        if (string.IsNullOrWhiteSpace(result.FileName))
                        {
                            // The name is taken from the URL path with the query cut off, e.g.
                            // "/files/app.zip?t=1" gives "app.zip".
                            result.FileName = Path.GetFileName(result.DownloadUrl.Split('?')[0]);
                        }

                        // Ensure relative URLs are converted to absolute URLs
                        if (result.DownloadUrl.StartsWith("/"))
                        {
                            // Only root-relative URLs such as "/files/app.zip" are prefixed with
                            // the server; other relative forms are left unchanged.
                            result.DownloadUrl = serverUrl + result.DownloadUrl;
                        }

                        // State is stored before listeners are notified, so a handler reading
                        // HasUpdateAvailable already sees true.
                        AvailableUpdate = result;
                        UpdateStatusChanged?.Invoke(result);
                        return result;
                    }
                }

                // Clear available update state if no update
                AvailableUpdate = null;
                // A null notification tells listeners that no update is pending.
                UpdateStatusChanged?.Invoke(null);
                return result;
            }
            catch (Exception)
            {
                // Return null silently
                return null;
            }
        }

        /// <summary>
        /// Downloads into a fixed temp folder, overwriting any same-named file, reports progress,
        /// verifies the result and returns its path. It throws on HTTP error, cancellation,
        /// checksum or signature mismatch; on a mismatch the file is deleted, while a cancelled or
        /// failed transfer leaves the partial file until a later download of the same name
        /// overwrites it.
        /// </summary>
        public async Task<string> DownloadUpdateAsync(
            UpdateCheckResult update,
            IProgress<(int percent, long bytesRead, long totalBytes, double speedMBs)> progress,
            System.Threading.CancellationToken ct = default)
        {
            var tempRoot = Path.Combine(Path.GetTempPath(), "LandaLor_Updates");
            // CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(tempRoot);

            var incomingName = string.IsNullOrWhiteSpace(update.FileName)
                ? "update-v" + update.LatestVersion + ".zip"
                : update.FileName;
            // GetFileName drops any directory part of the server-supplied name, so "..\x.zip" is
            // saved as "x.zip" inside tempRoot; if nothing remains, a version-based name is used.
            var safeFileName = Path.GetFileName(incomingName);
            if (string.IsNullOrWhiteSpace(safeFileName)) safeFileName = "update-v" + update.LatestVersion + ".zip";

            var destinationPath = Path.Combine(tempRoot, safeFileName);

            var downloadUrl = update.DownloadUrl;
            // The cache-busting parameter is joined with "&" when the URL already has a query,
            // otherwise with "?".
            var separator = downloadUrl.Contains('?') ? "&" : "?";
            downloadUrl = $"{downloadUrl}{separator}_t={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}";

            // ResponseHeadersRead returns once headers arrive, so the body is streamed chunk by
            // chunk instead of buffered whole in memory.
            using (var response = await _http.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead, ct))
            {
                response.EnsureSuccessStatusCode();
                // Falls back to the size reported by the check when Content-Length is missing; if
                // both are 0 the percent stays 0 throughout.
                var totalBytes = response.Content.Headers.ContentLength ?? update.FileSize;

                using (var stream = await response.Content.ReadAsStreamAsync(ct))
                {
                    // Use 1MB buffer for optimal disk IO throughput
                    using (var fileStream = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite, 1048576, useAsync: true))
                    {
                        // The read buffer matches the 1 MiB (1024 × 1024) file buffer, so each
                        // chunk is written in one call.
                        var buffer = new byte[1048576];
                        long totalRead = 0;
                        var sw = Stopwatch.StartNew();

                        // lastRead and lastTime mark the previous report, so each speed sample
                        // covers only the bytes since then.
                        long lastRead = 0;
                        long lastTime = sw.ElapsedMilliseconds;
                        double smoothedSpeedMBs = 0;

                        int bytesRead;
                        while ((bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length, ct)) > 0)
                        {
                            await fileStream.WriteAsync(buffer, 0, bytesRead, ct);
                            totalRead += bytesRead;

                            // Rate limit progress reporting to every 200ms for UI smoothness
                            var now = sw.ElapsedMilliseconds;
                            // Reports at most every 200 ms, plus once when totalRead reaches
                            // totalBytes so the final 100% shows; when the total is unknown or
                            // differs from the real size, the last chunk may go unreported.
                            if (now - lastTime >= 200 || totalRead == totalBytes)
                            {
                                var deltaTime = (now - lastTime) / 1000.0;
                                var deltaBytes = totalRead - lastRead;
                                // Speed is in MiB per second: bytes / seconds / 1048576, e.g.
                                // 5,242,880 bytes over 0.25 s gives 20.
                                var instSpeed = deltaTime > 0 ? (double)deltaBytes / deltaTime / 1048576.0 : 0;
                                // The first nonzero sample is taken as is, later ones blend 65%
                                // old with 35% new; old 20 and new 10 give 13 + 3.5 = 16.5.
                                smoothedSpeedMBs = smoothedSpeedMBs <= 0 ? instSpeed : smoothedSpeedMBs * 0.65 + instSpeed * 0.35;

                                // Multiplying in long avoids overflow on large files, e.g.
                                // 52,428,800 of 104,857,600 bytes gives 50; the clamp keeps a
                                // too-small Content-Length from reporting past 100.
                                var percent = totalBytes > 0 ? (int)((totalRead * 100L) / totalBytes) : 0;
                                progress?.Report((Math.Clamp(percent, 0, 100), totalRead, totalBytes, smoothedSpeedMBs));

                                lastTime = now;
                                lastRead = totalRead;
                            }
                        }

                        // Flushes before the file is closed and then reopened for hashing, so the
                        // hash covers every written byte.
                        await fileStream.FlushAsync(ct);
                    }
                }
            }

            // SECURITY: Verify SHA-256 Checksum immediately after successful download
            if (!string.IsNullOrWhiteSpace(update.Checksum))
            {
                // The hash is lowercase hex and compared case-insensitively, so the server may
                // send either case; when Checksum is blank, neither the hash nor the signature
                // block below runs.
                var calculatedHash = await ComputeSha256Async(destinationPath);
                if (!string.Equals(calculatedHash, update.Checksum, StringComparison.OrdinalIgnoreCase))
                {
                    // Huy giao dịch và xóa file hỏng nếu checksum sai lệch
                    try { File.Delete(destinationPath); } catch { }
                    throw new InvalidOperationException(
                        $"Mã xác thực Checksum không trùng khớp!\n" +
                        $"Kỳ vọng: {update.Checksum}\n" +
                        $"Thực tế: {calculatedHash}");
                }

                // Xác thực chữ ký số RSA-2048 (signing payload "GN-UPD-V1|<version>|<file>|<size>|<sha256>")
                // bằng public key cứng trong binary. Chưa ký (server còn cấu hình cũ) -> bỏ qua để
                // không chặn update, nhưng đã ký mà sai thì từ chối cài đặt.
                if (!string.IsNullOrWhiteSpace(update.UpdateSignature))
                {
                    var sigOk = false;
                    try
                    {
                        // Converts base64url to standard base64 and pads to a multiple of four: a
                        // 342-character value gets (4 − 2) % 4 = 2 "=" signs, a 344-character one
                        // gets none.
                        var base64 = update.UpdateSignature.Replace('-', '+').Replace('_', '/');
                        base64 += new string('=', (4 - base64.Length % 4) % 4);
                        var sig = Convert.FromBase64String(base64);
                        // The payload uses the local sanitized file name, the size reported by the
                        // check rather than the downloaded length, and the lowercase hash, so any
                        // difference in these fields or the format makes verification fail.
                        var payload = $"GN-UPD-V1|{update.LatestVersion}|{safeFileName}|{update.FileSize}|{calculatedHash.ToLowerInvariant()}";
                        // Any exception while decoding or verifying is treated the same as a bad
                        // signature.
                        sigOk = OfflineLease.VerifyPinnedSignature(Encoding.UTF8.GetBytes(payload), sig);
                    }
                    catch { sigOk = false; }

                    if (!sigOk)
                    {
                        // The rejected package is removed before throwing so a later call cannot
                        // pick it up from the temp folder.
                        try { File.Delete(destinationPath); } catch { }
                        throw new InvalidOperationException("Chữ ký số RSA-2048 của gói cập nhật không hợp lệ — đã hủy cài đặt để bảo vệ hệ thống.");
                    }
                }
            }

            // This path is what PrepareUpdate or ApplyUpdate expects as zipPath.
            return destinationPath;
        }

        #endregion

        #region 4. Backup Operations

        /// <summary>
        /// Copies the install folder into a uniquely named staging folder inside BaseAppDir, writes
        /// backup_info.json, then puts the staging folder in place of backup_previous_version. Only
        /// top-level files except .log and .old_upd, and top-level folders outside the protected
        /// set, are copied. The default version is used only when the caller passes none.
        /// </summary>
        public void BackupCurrentVersion(string currentVersion = "14.156.0")
        {
            // Create staging folder
            var stagingDir = Path.Combine(BaseAppDir, "backup_previous_version_tmp_" + Guid.NewGuid().ToString("N"));
            try
            {
                // The staging folder already exists when GetDirectories runs below, so it must be
                // excluded there by its prefix or it would be copied into itself.
                Directory.CreateDirectory(stagingDir);

                var baseDirInfo = new DirectoryInfo(BaseAppDir);

                // Copy root level files (excluding logs and .old_upd files)
                foreach (var file in baseDirInfo.GetFiles())
                {
                    // .log files are skipped, and .old_upd files are the leftovers of the script's
                    // rename-aside step.
                    if (file.Extension.Equals(".log", StringComparison.OrdinalIgnoreCase) ||
                        file.Name.EndsWith(".old_upd", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    file.CopyTo(Path.Combine(stagingDir, file.Name), true);
                }

                // Copy root level directories (excluding protected dirs and backup/tmp dirs)
                foreach (var dir in baseDirInfo.GetDirectories())
                {
                    // Skips protected data folders, the backup itself and any staging folder from
                    // this or an earlier interrupted run, all of which share the tmp prefix.
                    if (ProtectedTopLevelDirs.Contains(dir.Name) ||
                        dir.Name.StartsWith("backup_previous_version_tmp_", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    try
                    {
                        // A failure inside one subfolder is swallowed, so a backup can be
                        // incomplete without an error, whereas a failed top-level file copy aborts
                        // the whole backup.
                        CopyDirectoryRecursive(dir.FullName, Path.Combine(stagingDir, dir.Name));
                    }
                    catch
                    {
                        // Skip if access denied
                    }
                }

                // Write backup metadata
                var metadata = new BackupMetadata
                {
                    Version = currentVersion,
                    BackupDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                };
                // Metadata is written last, so only a staging folder whose copying finished ever
                // carries the marker that HasBackupVersion checks.
                File.WriteAllText(Path.Combine(stagingDir, "backup_info.json"), JsonSerializer.Serialize(metadata, new JsonSerializerOptions { WriteIndented = true }));

                // Atomically swap: delete old backup, rename staging folder to backup_previous_version
                if (Directory.Exists(BackupDir))
                {
                    // Between this delete and the move there is briefly no backup folder; if the
                    // move then throws, the catch also removes the staging folder.
                    Directory.Delete(BackupDir, true);
                }
                // Staging and backup share the same parent folder, so the move is a rename on one
                // volume rather than a copy.
                Directory.Move(stagingDir, BackupDir);
            }
            catch (Exception ex)
            {
                // Clean up staging directory on failure
                try { if (Directory.Exists(stagingDir)) Directory.Delete(stagingDir, true); } catch { }
                // The original exception is kept as the inner exception; PrepareUpdate lets this
                // propagate and deletes its own extraction folder.
                throw new InvalidOperationException("Không thể tạo bản sao lưu an toàn trước khi cập nhật: " + ex.Message, ex);
            }
        }

        #endregion

        #region 5. Apply & Atomic Updater Job

        /// <summary>
        /// Chuẩn bị gói cập nhật (giải nén, kiểm tra, backup, sinh script) nhưng chưa khởi chạy tiến trình cập nhật.
        /// Cho phép bước kiểm tra sẵn sàng ở chế độ Chuyên gia trước khi thực sự tắt ứng dụng.
        /// </summary>
        public PreparedUpdateStage PrepareUpdate(string zipPath, string currentVersion = "14.156.0")
        {
            if (!File.Exists(zipPath))
                throw new FileNotFoundException("Không tìm thấy gói cập nhật đã tải về.", zipPath);

            // Trailing separators are trimmed because the value is embedded in the script, which
            // appends its own '\' when building prefixes.
            var targetDir = BaseAppDir.TrimEnd('\\', '/');
            
            // Giải nén đệm tại thư mục tạm an toàn ngoài targetDir
            var extractDir = Path.Combine(Path.GetTempPath(), "LandaLor_Stage_" + Guid.NewGuid().ToString("N"));
            // Extraction goes to a GUID-named folder in the system temp folder, outside the
            // install, so a half-extracted package never mixes with live files.
            Directory.CreateDirectory(extractDir);

            try
            {
                using (var archive = System.IO.Compression.ZipFile.OpenRead(zipPath))
                {
                    // Entries with an empty Name are directory entries; they are skipped, and
                    // folders are created from the file paths instead.
                    var allEntries = archive.Entries.Where(e => !string.IsNullOrEmpty(e.Name)).ToList();

                    // Determine if there's a top-level wrapper directory in the ZIP archive
                    string zipPrefix = "";
                    // If the main exe or dll is nested, its folder becomes the prefix to strip,
                    // e.g. "pkg/bin/" for an entry "pkg/bin/<main dll>"; only the first matching
                    // entry sets it.
                    var mainExeEntry = allEntries.FirstOrDefault(e => 
                        e.Name.Equals("LandaLor.exe", StringComparison.OrdinalIgnoreCase) || 
                        e.Name.Equals("LandaLor.dll", StringComparison.OrdinalIgnoreCase));

                    if (mainExeEntry != null)
                    {
                        var entryExePath = mainExeEntry.FullName.Replace('\\', '/');
                        int lastSlash = entryExePath.LastIndexOf('/');
                        if (lastSlash >= 0)
                        {
                            zipPrefix = entryExePath.Substring(0, lastSlash + 1);
                        }
                    }
                    else if (allEntries.Count > 0)
                    {
                        // Check for common top-level folder wrapping all entries
                        var firstPath = allEntries[0].FullName.Replace('\\', '/');
                        int firstSlash = firstPath.IndexOf('/');
                        // Without the main binaries, the first entry's top folder becomes the
                        // prefix only if every entry shares it; firstSlash > 0 rules out a path
                        // that starts with a slash.
                        if (firstSlash > 0)
                        {
                            string prefixCandidate = firstPath.Substring(0, firstSlash + 1);
                            if (allEntries.All(e => e.FullName.Replace('\\', '/').StartsWith(prefixCandidate, StringComparison.OrdinalIgnoreCase)))
                            {
                                zipPrefix = prefixCandidate;
                            }
                        }
                    }

                    // A trailing separator is added so the containment check cannot match a
                    // sibling, e.g. "C:\t\a" would otherwise accept "C:\t\ab\x".
                    var extractDirFull = Path.GetFullPath(extractDir);
                    if (!extractDirFull.EndsWith(Path.DirectorySeparatorChar))
                    {
                        extractDirFull += Path.DirectorySeparatorChar;
                    }

                    foreach (var entry in allEntries)
                    {
                        var entryPath = entry.FullName.Replace('\\', '/');
                        // Entries outside the detected prefix keep their full path; only entries
                        // starting with it are shortened.
                        string cleanRelPath = !string.IsNullOrEmpty(zipPrefix) && entryPath.StartsWith(zipPrefix, StringComparison.OrdinalIgnoreCase)
                            ? entryPath.Substring(zipPrefix.Length)
                            : entryPath;

                        // Switches to Windows separators and strips leading ones so Path.Combine
                        // does not treat the entry as a rooted path.
                        cleanRelPath = cleanRelPath.Replace('/', '\\').TrimStart('\\');
                        if (string.IsNullOrWhiteSpace(cleanRelPath)) continue;

                        // GetFullPath resolves ".." segments so the containment check sees the
                        // real target location.
                        var destPath = Path.GetFullPath(Path.Combine(extractDir, cleanRelPath));

                        // Path traversal defense
                        if (!destPath.StartsWith(extractDirFull, StringComparison.OrdinalIgnoreCase))
                            throw new InvalidOperationException("Phát hiện đường dẫn không an toàn trong gói cập nhật: " + entry.FullName);

                        // Takes the first folder under the staging root; entries such as
                        // "Config\a.json" fall under a protected name and are not extracted, so
                        // the package cannot replace user data.
                        var firstSegment = destPath.Substring(extractDirFull.Length)
                            .Split(Path.DirectorySeparatorChar)[0];

                        if (ProtectedTopLevelDirs.Contains(firstSegment)) continue;

                        var dir = Path.GetDirectoryName(destPath);
                        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

                        // Overwrite is allowed, so when two entries map to the same path after
                        // prefix stripping, the later one wins.
                        entry.ExtractToFile(destPath, true);
                    }
                }

                // Xác thực gói cập nhật đã nằm đầy đủ trong thư mục đệm
                var dllPath = Path.Combine(extractDir, "LandaLor.dll");
                var exePath = Path.Combine(extractDir, "LandaLor.exe");

                // Both main binaries must sit at the staging root after stripping; otherwise the
                // throw is caught below and the staging folder is deleted.
                if (!File.Exists(dllPath) || !File.Exists(exePath))
                {
                    throw new InvalidOperationException("Gói cập nhật tải về không hợp lệ (thiếu LandaLor.exe hoặc LandaLor.dll).");
                }

                // Kiểm tra phiên bản gói cập nhật mới hơn phiên bản hiện tại
                var newVersion = FileVersionInfo.GetVersionInfo(dllPath).FileVersion ?? "";
                if (!string.IsNullOrWhiteSpace(newVersion))
                {
                    if (CompareVersions(newVersion, currentVersion) <= 0)
                    {
                        throw new InvalidOperationException(
                            $"Gói cập nhật trên máy chủ đang chứa phiên bản {newVersion} (không mới hơn bản hiện tại {currentVersion}).\n" +
                            $"Vui lòng kiểm tra lại file gói cập nhật trên server.");
                    }
                }

                // Backup current version before update for rollback
                BackupCurrentVersion(currentVersion);

                // Cleanup temporary zip downloaded file
                try { File.Delete(zipPath); } catch { }

                // Sinh và ghi script cập nhật nguyên tử
                var exeName = !string.IsNullOrEmpty(Environment.ProcessPath)
                    ? Path.GetFileName(Environment.ProcessPath)
                    : "LandaLor.exe";

                // The script waits for this process id to exit, then force-stops it if it is still
                // running.
                var parentPid = Environment.ProcessId;
                // A GUID in the name keeps parallel or repeated runs from sharing a script file.
                var scriptPath = Path.Combine(Path.GetTempPath(), "gn_update_" + Guid.NewGuid().ToString("N") + ".ps1");
                // The log is written into the install folder, so it survives the script deleting
                // itself.
                var logFile = Path.Combine(targetDir, "update_last.log");

                // cleanupSourceDir is true because the staging folder is disposable once its files
                // are copied.
                var ps = BuildAtomicUpdaterScript(
                    targetDir,
                    extractDir,
                    exeName,
                    parentPid,
                    logFile,
                    newVersion,
                    cleanupSourceDir: true,
                    modeLabel: "UPDATE");

                // Written with a byte order mark so Windows PowerShell reads non-ASCII paths in
                // the script as UTF-8 instead of the ANSI code page.
                File.WriteAllText(scriptPath, ps, new UTF8Encoding(true));

                // By now the zip is deleted and the backup replaced; the script and staging folder
                // stay on disk until launched, and remain if they never are.
                return new PreparedUpdateStage
                {
                    ScriptPath = scriptPath,
                    StagingDir = extractDir,
                    ExpectedVersion = newVersion
                };
            }
            catch
            {
                // On failure only the staging folder is removed; the downloaded zip survives when
                // the failure happens before the backup step, and a backup made before a later
                // failure stays.
                try
                {
                    if (Directory.Exists(extractDir)) Directory.Delete(extractDir, true);
                }
                catch { }
                // A bare throw keeps the original exception and stack trace for the caller.
                throw;
            }
        }

        /// <summary>
        /// Khởi chạy kịch bản cập nhật nguyên tử đã chuẩn bị và tắt ứng dụng hiện tại.
        /// </summary>
        public void LaunchPreparedUpdateAndExit(PreparedUpdateStage stage)
        {
            // Only the script file is checked here; a missing staging folder is detected by the
            // script, which logs it and exits with code 1.
            if (stage == null || string.IsNullOrWhiteSpace(stage.ScriptPath) || !File.Exists(stage.ScriptPath))
                throw new InvalidOperationException("Không tìm thấy kịch bản cập nhật đã chuẩn bị.");

            // Does not return normally on success, because the current process is ended.
            StartHiddenPowerShellAndTerminateSelf(stage.ScriptPath);
        }

        /// <summary>
        /// Chuẩn bị và khởi chạy ngay (luồng mặc định auto-update không qua bước kiểm tra chuyên gia).
        /// </summary>
        public void ApplyUpdate(string zipPath, string currentVersion = "14.156.0")
        {
            // Combines both steps without a pause; if preparation throws, nothing is launched and
            // the app keeps running.
            var stage = PrepareUpdate(zipPath, currentVersion);
            LaunchPreparedUpdateAndExit(stage);
        }

        /// <summary>
        /// Starts detached powershell script invisibly and forcefully kills host app to avoid any DLL lock.
        /// </summary>
        private static void StartHiddenPowerShellAndTerminateSelf(string psScriptPath)
        {
            // ExecutionPolicy Bypass lets the generated script run under a restrictive policy, the
            // quoted -File path handles spaces, and CreateNoWindow with UseShellExecute false
            // keeps the console hidden.
            var psi = new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = $"-NoProfile -NonInteractive -ExecutionPolicy Bypass -WindowStyle Hidden -File \"{psScriptPath}\"",
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };

            var proc = Process.Start(psi);
            // Turns a null result into a clear exception; an exception thrown by Process.Start
            // itself propagates and the app keeps running.
            if (proc == null)
            {
                throw new InvalidOperationException("Không thể khởi chạy tiến trình cập nhật (powershell.exe).");
            }

            // Wait briefly to ensure OS has scheduled/parsed powershell script
            System.Threading.Thread.Sleep(200);

            // Immediate hard termination of host application to release all file locks
            try
            {
                // Kill without entireProcessTree ends only this process, so the script keeps
                // running; shutdown handlers and finally blocks in this app do not run, and
                // Environment.Exit is used only if Kill throws.
                Process.GetCurrentProcess().Kill();
            }
            catch
            {
                Environment.Exit(0);
            }
        }

        #endregion

        #region 6. Rollback

        /// <summary>
        /// Builds the same copy script with the backup folder as source and cleanup off, so the
        /// backup stays in place for a repeated rollback; like the update, it ends the current
        /// process.
        /// </summary>
        public void RollbackToPreviousVersion()
        {
            if (!HasBackupVersion)
            {
                throw new InvalidOperationException("Không tìm thấy bản sao lưu trước đó để khôi phục.");
            }

            var targetDir = BaseAppDir.TrimEnd('\\', '/');
            // Trimmed for the same reason as targetDir, so the script's prefix length arithmetic
            // sees no trailing separator.
            var backupDir = BackupDir.TrimEnd('\\', '/');
            var exeName = !string.IsNullOrEmpty(Environment.ProcessPath)
                ? Path.GetFileName(Environment.ProcessPath)
                : "LandaLor.exe";
            var parentPid = Environment.ProcessId;

            var backupDllPath = Path.Combine(backupDir, "LandaLor.dll");
            // The expected version comes from the backup's dll; when that file or its version is
            // missing, the empty value makes the script skip its version comparison.
            var backupVersion = File.Exists(backupDllPath) ? FileVersionInfo.GetVersionInfo(backupDllPath).FileVersion ?? "" : "";

            var scriptPath = Path.Combine(Path.GetTempPath(), "gn_rollback_" + Guid.NewGuid().ToString("N") + ".ps1");
            var logFile = Path.Combine(targetDir, "rollback_last.log");

            var ps = BuildAtomicUpdaterScript(
                targetDir,
                backupDir,
                exeName,
                parentPid,
                logFile,
                backupVersion,
                cleanupSourceDir: false,
                modeLabel: "ROLLBACK");

            File.WriteAllText(scriptPath, ps, new UTF8Encoding(true));
            // No prepared stage is involved here; the script is written and launched in one step.
            StartHiddenPowerShellAndTerminateSelf(scriptPath);
        }

        /// <summary>
        /// Produces the updater script text with every parameter embedded as a literal. Inside it,
        /// Install-FileSafe tries a plain copy twice 100 ms apart, then renames the existing target
        /// to "&lt;name&gt;.&lt;timestamp&gt;.old_upd" and copies again, since Windows allows
        /// renaming a loaded exe or dll; if that fails and the target is gone, it moves the old
        /// file back. The .old_upd files are left behind, which is why backup skips them.
        /// </summary>
        internal static string BuildAtomicUpdaterScript(
            string targetDir,
            string sourceDir,
            string exeName,
            int parentPid,
            string logFile,
            string expectedVersion,
            bool cleanupSourceDir,
            string modeLabel)
        {
            // Doubles single quotes, the only escape inside PowerShell single-quoted strings, so a
            // folder named "it's" is written as 'it''s' and nothing in the value is expanded.
            static string Esc(string value)
                => (value ?? "").Replace("'", "''");

            // Emitted as the PowerShell literal $true or $false rather than a quoted string, so
            // the script's if test works.
            var cleanupBool = cleanupSourceDir ? "$true" : "$false";

            // The script waits up to about 2 s (20 × 100 ms) for the parent to exit, then
            // force-stops it and any process whose executable lies under the install folder. It
            // polls up to 15 × 100 ms for exclusive access to the exe and dll, copies the five
            // priority files, then every other source file except protected folders,
            // backup_info.json and same-size same-version DLLs not named after the app. Any core
            // failure or version mismatch shows a message box; then it removes staging if asked,
            // relaunches unless GN_UPDATER_NO_LAUNCH is 1, and deletes itself.
            var lines = new List<string>
            {
                $"# LandaLor Atomic {modeLabel} Runner (UTF-8 BOM Safe)",
                "$ErrorActionPreference = 'Continue'",
                $"$targetDir = '{Esc(targetDir)}'",
                $"$sourceDir = '{Esc(sourceDir)}'",
                $"$exeName = '{Esc(exeName)}'",
                $"$parentPid = {parentPid}",
                $"$logFile = '{Esc(logFile)}'",
                $"$expectedVersion = '{Esc(expectedVersion)}'",
                $"$cleanupSourceDir = {cleanupBool}",
                $"$modeLabel = '{Esc(modeLabel)}'",
                "",
                "function Write-Log([string]$msg) {",
                "    $line = \"[$((Get-Date).ToString('yyyy-MM-dd HH:mm:ss'))] $msg\"",
                "    Write-Output $line",
                "    try {",
                "        Add-Content -Path $logFile -Value $line -Encoding UTF8 -ErrorAction SilentlyContinue",
                "    } catch {}",
                "}",
                "",
                "function Install-FileSafe([string]$src, [string]$dst) {",
                "    $dstDir = [System.IO.Path]::GetDirectoryName($dst)",
                "    if ($dstDir -and -not (Test-Path -LiteralPath $dstDir)) {",
                "        [System.IO.Directory]::CreateDirectory($dstDir) | Out-Null",
                "    }",
                "",
                "    for ($attempt = 1; $attempt -le 2; $attempt++) {",
                "        try {",
                "            [System.IO.File]::Copy($src, $dst, $true)",
                "            return $true",
                "        } catch {",
                "            Start-Sleep -Milliseconds 100",
                "        }",
                "    }",
                "",
                "    # NTFS atomic rename-aside trick: allows replacing a mapped/locked EXE or DLL immediately on Windows",
                "    if (Test-Path -LiteralPath $dst) {",
                "        $stamp = (Get-Date).ToString('yyyyMMddHHmmssfff')",
                "        $oldPath = \"$dst.$stamp.old_upd\"",
                "        try {",
                "            [System.IO.File]::Move($dst, $oldPath)",
                "            [System.IO.File]::Copy($src, $dst, $true)",
                "            Write-Log \"Rename-aside succeeded for: $dst\"",
                "            return $true",
                "        } catch {",
                "            if (-not (Test-Path -LiteralPath $dst) -and (Test-Path -LiteralPath $oldPath)) {",
                "                try { [System.IO.File]::Move($oldPath, $dst) } catch {}",
                "            }",
                "            Write-Log \"FAILED copy and rename-aside for $dst : $($_.Exception.Message)\"",
                "            return $false",
                "        }",
                "    }",
                "",
                "    try {",
                "        [System.IO.File]::Copy($src, $dst, $true)",
                "        return $true",
                "    } catch {",
                "        Write-Log \"FAILED final copy for $dst : $($_.Exception.Message)\"",
                "        return $false",
                "    }",
                "}",
                "",
                "function Should-SkipUnchangedRuntimeFile([string]$src, [string]$dst) {",
                "    if (-not (Test-Path -LiteralPath $dst)) { return $false }",
                "    $ext = [System.IO.Path]::GetExtension($src)",
                "    if (-not $ext.Equals('.dll', [System.StringComparison]::OrdinalIgnoreCase)) { return $false }",
                "    $fileName = [System.IO.Path]::GetFileName($src)",
                "    if ($fileName.StartsWith('LandaLor', [System.StringComparison]::OrdinalIgnoreCase)) { return $false }",
                "    try {",
                "        $srcInfo = New-Object System.IO.FileInfo($src)",
                "        $dstInfo = New-Object System.IO.FileInfo($dst)",
                "        if ($srcInfo.Length -ne $dstInfo.Length) { return $false }",
                "        $srcVer = [System.Diagnostics.FileVersionInfo]::GetVersionInfo($src).FileVersion",
                "        $dstVer = [System.Diagnostics.FileVersionInfo]::GetVersionInfo($dst).FileVersion",
                "        if ($srcVer -and $dstVer -and ($srcVer -eq $dstVer)) { return $true }",
                "    } catch {}",
                "    return $false",
                "}",
                "",
                "Write-Log \"=== START ATOMIC $modeLabel ===\"",
                "Write-Log \"Target dir: $targetDir\"",
                "Write-Log \"Source dir: $sourceDir\"",
                "Write-Log \"Parent PID: $parentPid | Expected version: $expectedVersion\"",
                "",
                "if (-not (Test-Path -LiteralPath $sourceDir)) {",
                "    Write-Log \"FATAL: Source directory not found: $sourceDir\"",
                "    exit 1",
                "}",
                "",
                "# 1. Wait briefly for parent process to exit (Process.Kill exits in <50ms), then force-stop if needed",
                "$waitCount = 0",
                "while ($parentPid -gt 0 -and (Get-Process -Id $parentPid -ErrorAction SilentlyContinue) -and ($waitCount -lt 20)) {",
                "    Start-Sleep -Milliseconds 100",
                "    $waitCount++",
                "}",
                "",
                "if ($parentPid -gt 0) {",
                "    Stop-Process -Id $parentPid -Force -ErrorAction SilentlyContinue",
                "}",
                "",
                "# Stop any remaining process executing inside targetDir (LandaLor, ffmpeg, etc.)",
                "$normTargetPrefix = $targetDir.TrimEnd('\\').TrimEnd('/').ToLowerInvariant() + '\\'",
                "Get-Process -Name 'LandaLor' -ErrorAction SilentlyContinue | ForEach-Object {",
                "    try {",
                "        $pPath = $_.MainModule.FileName",
                "        if (-not $pPath -or $pPath.ToLowerInvariant().StartsWith($normTargetPrefix)) {",
                "            Stop-Process -Id $_.Id -Force -ErrorAction SilentlyContinue",
                "        }",
                "    } catch {",
                "        Stop-Process -Id $_.Id -Force -ErrorAction SilentlyContinue",
                "    }",
                "}",
                "",
                "try {",
                "    Get-CimInstance Win32_Process -ErrorAction SilentlyContinue | Where-Object {",
                "        $_.ExecutablePath -and $_.ExecutablePath.ToLowerInvariant().StartsWith($normTargetPrefix) -and $_.ProcessId -ne $PID",
                "    } | ForEach-Object {",
                "        Write-Log \"Stopping lingering process in targetDir: $($_.Name) (PID $($_.ProcessId))\"",
                "        Stop-Process -Id $_.ProcessId -Force -ErrorAction SilentlyContinue",
                "    }",
                "} catch {}",
                "",
                "Start-Sleep -Milliseconds 150",
                "",
                "# 2. Wait briefly for core binaries (EXE + DLL) to unlock (fast 100ms polling, max 1.5s; rename-aside handles any lingering lock)",
                "$targetExe = Join-Path $targetDir $exeName",
                "$targetDll = Join-Path $targetDir 'LandaLor.dll'",
                "for ($i = 1; $i -le 15; $i++) {",
                "    $locked = $false",
                "    foreach ($probe in @($targetExe, $targetDll)) {",
                "        if (Test-Path -LiteralPath $probe) {",
                "            try {",
                "                $fs = [System.IO.File]::Open($probe, [System.IO.FileMode]::Open, [System.IO.FileAccess]::ReadWrite, [System.IO.FileShare]::None)",
                "                $fs.Close()",
                "            } catch {",
                "                $locked = $true",
                "                break",
                "            }",
                "        }",
                "    }",
                "    if (-not $locked) { break }",
                "    if ($i -eq 1 -or ($i % 5 -eq 0)) {",
                "        Write-Log \"Waiting for core binary lock release ($i/15)...\"",
                "    }",
                "    Start-Sleep -Milliseconds 100",
                "}",
                "",
                "# 3. Copy core binaries FIRST so app version is guaranteed to upgrade",
                "$priorityFiles = @('LandaLor.dll', 'LandaLor.exe', 'LandaLor.deps.json', 'LandaLor.runtimeconfig.json', 'LandaLor.pdb')",
                "$prioritySet = New-Object 'System.Collections.Generic.HashSet[string]' ([System.StringComparer]::OrdinalIgnoreCase)",
                "$coreFailed = $false",
                "$copiedCount = 0",
                "$skippedCount = 0",
                "$failedCount = 0",
                "",
                "foreach ($pf in $priorityFiles) {",
                "    $prioritySet.Add($pf) | Out-Null",
                "    $srcPf = Join-Path $sourceDir $pf",
                "    if (Test-Path -LiteralPath $srcPf) {",
                "        $dstPf = Join-Path $targetDir $pf",
                "        if (Install-FileSafe $srcPf $dstPf) {",
                "            $copiedCount++",
                "        } else {",
                "            $failedCount++",
                "            $coreFailed = $true",
                "        }",
                "    }",
                "}",
                "",
                "# 4. Copy all remaining changed files from sourceDir to targetDir (strictly skipping user data folders & unchanged runtime DLLs)",
                "$protectedDirs = @('Data', 'Config', 'Logs', 'video live view', 'backup_previous_version', 'temp_updates', 'temp_staging_update', 'Sessions', 'Events', 'BeautySamples')",
                "$allSourceFiles = [System.IO.Directory]::GetFiles($sourceDir, '*', [System.IO.SearchOption]::AllDirectories)",
                "$sourcePrefixLen = $sourceDir.TrimEnd('\\').TrimEnd('/').Length",
                "",
                "foreach ($srcFile in $allSourceFiles) {",
                "    $relPath = $srcFile.Substring($sourcePrefixLen).TrimStart('\\').TrimStart('/')",
                "    if ([string]::IsNullOrWhiteSpace($relPath)) { continue }",
                "    if ($prioritySet.Contains($relPath)) { continue }",
                "    if ($relPath.Equals('backup_info.json', [System.StringComparison]::OrdinalIgnoreCase)) { continue }",
                "",
                "    $firstSeg = ($relPath -split '[\\\\/]')[0]",
                "    if ($protectedDirs -contains $firstSeg) { continue }",
                "",
                "    $dstFile = Join-Path $targetDir $relPath",
                "    if (Should-SkipUnchangedRuntimeFile $srcFile $dstFile) {",
                "        $skippedCount++",
                "        continue",
                "    }",
                "    if (Install-FileSafe $srcFile $dstFile) {",
                "        $copiedCount++",
                "    } else {",
                "        $failedCount++",
                "    }",
                "}",
                "",
                "Write-Log \"File copy summary: $copiedCount copied, $skippedCount unchanged skipped, $failedCount failed.\"",
                "",
                "# 5. Verify installed LandaLor.dll FileVersion",
                "$actualVersion = ''",
                "if (Test-Path -LiteralPath $targetDll) {",
                "    try {",
                "        $actualVersion = [System.Diagnostics.FileVersionInfo]::GetVersionInfo($targetDll).FileVersion",
                "    } catch {}",
                "}",
                "Write-Log \"Verified target LandaLor.dll version: $actualVersion (expected: $expectedVersion)\"",
                "",
                "$versionMismatch = $false",
                "if ($expectedVersion -and $actualVersion -and ($actualVersion -ne $expectedVersion)) {",
                "    $versionMismatch = $true",
                "}",
                "",
                "if ($coreFailed -or $versionMismatch) {",
                "    Write-Log \"ERROR: Update verification failed! coreFailed=$coreFailed actual=$actualVersion expected=$expectedVersion\"",
                "    try {",
                "        Add-Type -AssemblyName System.Windows.Forms -ErrorAction SilentlyContinue",
                "        [System.Windows.Forms.MessageBox]::Show(",
                "            \"Cap nhat tu dong khong the ghi de tep loi LandaLor.dll (hien tai: $actualVersion, ky vong: $expectedVersion).\" + [Environment]::NewLine + \"Vui long dong phan mem va kiem tra quyen ghi hoac file update_last.log.\",",
                "            \"LandaLor Updater\",",
                "            [System.Windows.Forms.MessageBoxButtons]::OK,",
                "            [System.Windows.Forms.MessageBoxIcon]::Warning",
                "        ) | Out-Null",
                "    } catch {}",
                "}",
                "",
                "# 6. Cleanup temporary staging directory",
                "if ($cleanupSourceDir) {",
                "    try {",
                "        Remove-Item -LiteralPath $sourceDir -Recurse -Force -ErrorAction SilentlyContinue",
                "        Write-Log \"Cleaned up staging directory.\"",
                "    } catch {}",
                "}",
                "",
                "# 7. Relaunch updated application (unless caller explicitly requested no launch for automated tests)",
                "if ($env:GN_UPDATER_NO_LAUNCH -eq '1') {",
                "    Write-Log \"Skipping app launch (GN_UPDATER_NO_LAUNCH=1).\"",
                "} elseif (Test-Path -LiteralPath $targetExe) {",
                "    Write-Log \"Launching updated application: $targetExe\"",
                "    Start-Process -FilePath $targetExe -WorkingDirectory $targetDir -WindowStyle Normal",
                "    Write-Log \"=== ATOMIC $modeLabel COMPLETED ===\"",
                "} else {",
                "    Write-Log \"ERROR: Target executable not found: $targetExe\"",
                "}",
                "",
                "Start-Sleep -Milliseconds 200",
                "try { Remove-Item -LiteralPath $PSCommandPath -Force -ErrorAction SilentlyContinue } catch {}"
            };
            // Joined with CRLF plus a trailing one; the script only copies over files and never
            // deletes any, so files present in the install but absent from the source remain after
            // an update or rollback.
            return string.Join("\r\n", lines) + "\r\n";
        }

        /// <summary>
        /// Starts a new instance through the shell before asking WPF to shut down, so both
        /// instances run briefly at the same time.
        /// </summary>
        public void RestartApplication()
        {
            var path = Environment.ProcessPath;
            // When ProcessPath is unavailable nothing is started, but the app still shuts down.
            if (!string.IsNullOrEmpty(path))
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = path,
                    UseShellExecute = true,
                    WorkingDirectory = BaseAppDir
                });
            }
            // Relies on Application.Current being set, so this must be called inside the running
            // WPF application on its UI thread.
            Application.Current.Shutdown();
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Copies files with overwrite and recurses into every subfolder without any protected-name
        /// filtering below the top level; any exception propagates, and BackupCurrentVersion
        /// swallows it per top-level folder.
        /// </summary>
        private static void CopyDirectoryRecursive(string sourceDir, string targetDir)
        {
            Directory.CreateDirectory(targetDir);
            foreach (var file in Directory.GetFiles(sourceDir))
            {
                File.Copy(file, Path.Combine(targetDir, Path.GetFileName(file)), true);
            }
            foreach (var dir in Directory.GetDirectories(sourceDir))
            {
                CopyDirectoryRecursive(dir, Path.Combine(targetDir, Path.GetFileName(dir)));
            }
        }

        private static async Task<string> ComputeSha256Async(string filePath)
        {
            using var sha256 = SHA256.Create();
            // FileShare.ReadWrite lets hashing proceed even if another handle still has the file
            // open for writing.
            await using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            var hash = await sha256.ComputeHashAsync(stream);
            // ToHexString yields uppercase, so it is lowered to match the lowercase hash used in
            // the signature payload, giving 64 hex characters.
            return Convert.ToHexString(hash).ToLowerInvariant();
        }

        #endregion
    }
}
