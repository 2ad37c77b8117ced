/*
 * Queues finished shoots for upload and reports how much of each event has reached the server.
 * SyncSessionInBackground writes one JSON outbox entry per shoot, named by a SHA-256 hash of event
 * id and session id, and starts RetryPendingAsync, which drains the entries through
 * UploadSessionAsync and saves progress after each file. Each event's data directory holds a
 * manifest of uploaded full paths and file names plus a list of deleted items, and the scan,
 * verify, backup and summary methods compare the media found on disk against that manifest. One
 * single-slot semaphore keeps draining, bulk backup, clearing, removal and restore from running at
 * once. In-memory counters feed the progress texts and the SyncProgressChanged event.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using LandaLor.Models;

namespace LandaLor.Services;

/// <summary>
/// Upload counters live only in this instance, while the HttpClient is static and shared by every
/// instance.
/// </summary>
public sealed class CloudSyncService
{
    /// <summary>
    /// The default is read from account settings when the object is built; it is only a fallback
    /// for the health check and the source of DisplayServerHost.
    /// </summary>
    public string ServerUrl { get; set; } = AccountSettings.Current.ServerUrl;
    /// <summary>
    /// ReportSyncError sets this to the latest exception message, and only a fully successful
    /// UploadSessionAsync clears it; BackupEventFilesAsync shows it as the detail text when files
    /// fail.
    /// </summary>
    public string LastSyncError { get; private set; } = "";

    public string SecretToken { get; set; } = "";

    /// <summary>
    /// Gates background queueing and outbox draining only; BackupEventFilesAsync,
    /// UploadSessionAsync and UploadSingleFileAsync do not check it.
    /// </summary>
    public bool AutoSyncEnabled { get; set; } = true;

    /// <summary>
    /// RetryPendingAsync tries this without waiting, ClearPendingOutboxForEventAsync,
    /// BackupEventFilesAsync and RemoveEventLocallyAsync wait 5, 10 and 3 seconds, and
    /// RestoreOutboxAsync waits with no limit.
    /// </summary>
    private readonly SemaphoreSlim _outboxGate = new(1, 1);

    /// <summary>
    /// One client shared for the process with a 60 second timeout; CheckServerHealthAsync cuts its
    /// own request to 8 seconds with a token.
    /// </summary>
    private static readonly HttpClient _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };

    /// <summary>
    /// One outbox entry. CompletedFiles holds FileStamp strings of files already sent, so a retried
    /// shoot skips them, and OwnerId limits the entry to the licensed user who queued it.
    /// </summary>
    public sealed class PendingUpload
    {
        public SessionRecord Session { get; set; } = new();
        public string EventName { get; set; } = "";
        public string DataDirectory { get; set; } = "";
        public string OwnerId { get; set; } = "";
        public List<string> CompletedFiles { get; set; } = new();
    }

    private string OutboxRoot => Path.Combine(AppPaths.UserRoot, "CloudOutbox");

    /// <summary>
    /// Drops outbox entries for an event and, when a data directory is given, its manifests and
    /// deleted-items list, so the event's backup state starts over. An entry matches by event id
    /// ignoring case, or by data directory ignoring case and trailing separators, so an entry saved
    /// with a trailing slash matches the same directory given without it. The gate is released only
    /// if the 5 second wait succeeded.
    /// </summary>
    public async Task ClearPendingOutboxForEventAsync(string eventId, string? dataDirectory = null)
    {
        if (string.IsNullOrWhiteSpace(eventId)) return;

        bool gotGate = await _outboxGate.WaitAsync(TimeSpan.FromSeconds(5));
        try
        {
            if (Directory.Exists(OutboxRoot))
            {
                foreach (var file in Directory.GetFiles(OutboxRoot, "*.json"))
                {
                    try
                    {
                        // An entry that cannot be read or deleted is left in place; the empty
                        // catch moves on to the next file.
                        var item = JsonFile.Read<PendingUpload>(file);
                        bool matched = string.Equals(item?.Session?.EventId ?? "", eventId, StringComparison.OrdinalIgnoreCase);
                        if (!matched && !string.IsNullOrWhiteSpace(dataDirectory))
                        {
                            matched = !string.IsNullOrWhiteSpace(item?.DataDirectory) && string.Equals(item.DataDirectory.TrimEnd('\\', '/'), dataDirectory.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
                        }

                        if (matched)
                        {
                            File.Delete(file);
                        }
                    }
                    catch { }
                }
                // The pending-session count becomes the number of entry files left, including
                // entries that belong to other users.
                _pendingSessions = Directory.GetFiles(OutboxRoot, "*.json").Length;
            }

            if (!string.IsNullOrWhiteSpace(dataDirectory) && Directory.Exists(dataDirectory))
            {
                // Without these files the next scan counts every local file as missing and files
                // marked deleted show up again, so a later backup uploads the whole event.
                var manifests = new[] { "cloud_drive_manifest.json", "cloud_sync_manifest.json", "cloud_deleted_items.json" };
                foreach (var mFile in manifests)
                {
                    var path = Path.Combine(dataDirectory, mFile);
                    if (File.Exists(path))
                    {
                        try { File.Delete(path); } catch { }
                    }
                }
            }
        }
        catch { }
        finally
        {
            if (gotGate) _outboxGate.Release();
            // Raised in finally so listeners refresh even when clearing failed part way.
            NotifyProgress();
        }
    }

    /// <summary>
    /// Returns quietly when auto sync is off, the license cannot operate, the session is null or
    /// the caller says no. A blank event id becomes default_event, and the event is checked for
    /// completion both by id and by name.
    /// </summary>
    public void SyncSessionInBackground(SessionRecord session, string? eventName = null, bool canSync = true, string? eventDataDir = null)
    {
        if (!AutoSyncEnabled || !LicenseService.Current.CanOperate || session == null || !canSync) return;
        var eventId = string.IsNullOrWhiteSpace(session.EventId) ? "default_event" : session.EventId;
        if (IsEventCompleted(eventId) || IsEventCompleted(eventName ?? session.EventName))
        {
            return;
        }

        // Key is the upper-case hex SHA-256 of "eventId:sessionId", so queueing the same shoot
        // again overwrites its entry, resetting CompletedFiles to empty, and DeleteOutboxEntry can
        // rebuild the same file name.
        var key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(eventId + ":" + session.SessionId)));
        try
        {
            JsonFile.Write(Path.Combine(OutboxRoot, key + ".json"), new PendingUpload
            {
                Session = session,
                EventName = eventName ?? session.EventName,
                DataDirectory = eventDataDir ?? AppPaths.GetEventDataRoot(eventId, null),
                OwnerId = LicenseService.Current.UserId
            });
            // Fire and forget; if a drain is already running, the zero wait in RetryPendingAsync
            // fails and sets the rerun flag, so the running pass starts another one that picks up
            // this entry.
            _ = Task.Run(RetryPendingAsync);
        }
        catch (Exception ex)
        {
            // Only a failure to write the entry marks the session Failed here; upload failures are
            // recorded later by UploadSessionAsync.
            session.CloudSyncStatus = "Failed";
            ReportSyncError(ex);
        }
    }

    /// <summary>
    /// Uses the same default_event rule and hash as SyncSessionInBackground, so it finds the entry
    /// that method wrote; a missing file or any error does nothing.
    /// </summary>
    public void DeleteOutboxEntry(string? eventId, string? sessionId)
    {
        if (string.IsNullOrWhiteSpace(sessionId)) return;
        try
        {
            var eventIdVal = string.IsNullOrWhiteSpace(eventId) ? "default_event" : eventId;
            var key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(eventIdVal + ":" + sessionId)));
            var file = Path.Combine(OutboxRoot, key + ".json");
            if (File.Exists(file)) File.Delete(file);
        }
        catch { }
    }

    /// <summary>
    /// Drains the outbox in one pass, one entry at a time, and re-runs itself if another caller
    /// asked while it held the gate.
    /// </summary>
    public async Task RetryPendingAsync()
    {
        if (!AutoSyncEnabled || !LicenseService.Current.CanOperate || !Directory.Exists(OutboxRoot)) return;
        // A zero wait never blocks: if a pass is running, the flag tells that pass to run again
        // when it finishes.
        if (!await _outboxGate.WaitAsync(0))
        {
            Interlocked.Exchange(ref _outboxPendingRerun, 1);
            return;
        }

        bool rerun = false;
        try
        {
            // The file list is a snapshot; entries written during the pass are handled by the
            // rerun.
            var pending = Directory.GetFiles(OutboxRoot, "*.json");
            _pendingPhotos = 0;
            int actionableRemaining = 0;
            int consecutiveFailures = 0;
            bool stoppedEarly = false;
            for (int idx = 0; idx < pending.Length; idx++)
            {
                var file = pending[idx];
                // Stops when the license lapses or no network interface is up; stoppedEarly keeps
                // the pending count above zero.
                if (!LicenseService.Current.CanOperate || !System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable())
                {
                    stoppedEarly = true;
                    break;
                }
                PendingUpload item;
                // An entry that cannot be read is deleted so it cannot block every later pass.
                try { item = JsonFile.Read<PendingUpload>(file); }
                catch { try { File.Delete(file); } catch { } continue; }
                // Other users' entries stay on disk but are not counted as remaining.
                if (item.OwnerId != LicenseService.Current.UserId) continue;
                var session = item.Session;
                // A shoot listed in the event's deleted items loses its entry for good.
                if (IsItemDeleted(item.DataDirectory, session.SessionId))
                {
                    try { File.Delete(file); } catch { }
                    continue;
                }
                // Entries of completed events are kept but skipped and not counted, so they upload
                // again only if the event is no longer completed.
                if (IsEventCompleted(string.IsNullOrWhiteSpace(session.EventId) ? "default_event" : session.EventId) || IsEventCompleted(item.EventName)) continue;
                // Counts the print plus the raw shots, so a shoot with 4 photos shows 5 pending;
                // the video is not counted.
                _pendingPhotos = 1 + session.PhotoPaths.Count;
                NotifyProgress();
                // The checkpoint rewrites this entry file after every uploaded file, so
                // CompletedFiles is saved on disk and a crash mid-shoot resumes after the last
                // finished file.
                if (await UploadSessionAsync(session, item.EventName, item.CompletedFiles,
                    () => { JsonFile.Write(file, item); NotifyProgress(); },
                    dataDirectory: item.DataDirectory))
                {
                    consecutiveFailures = 0;

                    // Both the full path and the bare file name are recorded because the scan and
                    // verify methods accept a match on either.
                    var manifest = LoadManifest(item.DataDirectory, session.EventId, item.EventName);
                    foreach (var file2 in SessionFiles(session))
                    {
                        if (!manifest.UploadedFiles.Contains(file2, StringComparer.OrdinalIgnoreCase)) manifest.UploadedFiles.Add(file2);
                        var name = Path.GetFileName(file2);
                        if (!string.IsNullOrEmpty(name) && !manifest.UploadedFiles.Contains(name, StringComparer.OrdinalIgnoreCase)) manifest.UploadedFiles.Add(name);
                    }
                    SaveManifest(item.DataDirectory, manifest);

                    // The session file is rewritten with the Synced status and gallery URL before
                    // the entry is deleted; if either step throws, the outer catch ends the pass
                    // and the entry stays for the next one.
                    JsonFile.Write(Path.Combine(item.DataDirectory, "Sessions", "session_" + session.SessionId + ".json"), session);
                    File.Delete(file);
                    _totalUploadedPhotos += _pendingPhotos;
                    _totalUploadedSessions++;
                }
                else
                {
                    // Example: fail, success, fail keeps going because the success resets the
                    // streak; fail, fail stops the pass.
                    actionableRemaining++;
                    consecutiveFailures++;

                    // Sự cố mạng toàn cục: thôi phí thời gian, cho phiên sau retry lại.
                    if (consecutiveFailures >= 2)
                    {
                        stoppedEarly = true;
                        break;
                    }
                }
                _pendingPhotos = 0;
            }
            // Example: stopping at the first file with nothing counted yet still gives 1, so
            // IsSyncing stays true and the UI shows unfinished work.
            _pendingSessions = stoppedEarly
                ? Math.Max(1, actionableRemaining)
                : actionableRemaining;
        }
        catch { }
        finally
        {
            _pendingPhotos = 0;
            // Reads and clears the flag before releasing, so the next pass is scheduled once after
            // this pass lets go of the gate.
            rerun = Interlocked.Exchange(ref _outboxPendingRerun, 0) != 0;
            _outboxGate.Release();
            NotifyProgress();
        }
        if (rerun && AutoSyncEnabled && LicenseService.Current.CanOperate)
        {
            _ = Task.Run(RetryPendingAsync);
        }
    }

    /// <summary>
    /// Handler exceptions are swallowed so a failing UI subscriber cannot break a background upload
    /// loop.
    /// </summary>
    private void NotifyProgress() { try { SyncProgressChanged?.Invoke(this, EventArgs.Empty); } catch { } }

    /// <summary>
    /// Uploads one shoot and returns true only when the print and the final session registration
    /// both succeed; any exception is logged, marks the session Failed and returns false. Order:
    /// license check, deleted check, find the print, register the event, print, early session
    /// registration, raw shots, optional video, final registration. The session record is changed
    /// in place (paths, status, URL) but not saved here.
    /// </summary>
    public async Task<bool> UploadSessionAsync(SessionRecord session, string? eventName = null, List<string>? completedFiles = null, Action? checkpoint = null, Action<long>? onBytesUploaded = null, string? dataDirectory = null)
    {
        try
        {
            LicenseService.Current.RequireActive();
            if (session == null) throw new IOException("Phiên chụp không tồn tại.");

            var resolvedEventName = eventName ?? session.EventName;
            // A given data directory is used only if it exists; otherwise it is derived from the
            // event id and name.
            var evDataDir = !string.IsNullOrWhiteSpace(dataDirectory) && Directory.Exists(dataDirectory) ? dataDirectory : AppPaths.GetEventDataRoot(session.EventId, resolvedEventName);
            if (IsItemDeleted(evDataDir, session.SessionId))
            {
                session.CloudSyncStatus = "Deleted";
                return false;
            }

            // When the recorded print is gone, Prints is searched first for print_<id>.* and then
            // for any *_<id>.* ending in .jpg or .png; for session abc, Prints/print_abc.png is
            // taken.
            if (string.IsNullOrWhiteSpace(session.CompositePath) || !File.Exists(session.CompositePath))
            {
                var printsDir = Path.Combine(evDataDir, "Prints");
                if (Directory.Exists(printsDir))
                {
                    var match = Directory.GetFiles(printsDir, "print_" + session.SessionId + ".*").FirstOrDefault()
                                 ?? Directory.GetFiles(printsDir, "*_" + session.SessionId + ".*").FirstOrDefault(f => f.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".png", StringComparison.OrdinalIgnoreCase));
                    if (match != null && File.Exists(match))
                    {
                        session.CompositePath = match;
                    }
                }
            }

            // A shoot without a print cannot be backed up; the throw turns into Failed and false.
            if (string.IsNullOrWhiteSpace(session.CompositePath) || !File.Exists(session.CompositePath))
                throw new IOException("Không tìm thấy ảnh ghép để sao lưu.");

            var hideBrandInfo = ResolveEventHideBrandInfo(session.EventId);
            await EventCloudService.RegisterLocalAsync(session.EventId, resolvedEventName, hideBrandInfo);

            // Each file goes through the local Up function, which skips files already done and
            // records progress.
            await Up("layout_full", session.CompositePath!);

            try
            {
                // Early registration lets the session exist while the remaining files are still
                // uploading; its errors are ignored, unlike the final call below.
                await LicenseService.Current.RequestAsync("/drive/session", HttpMethod.Post,
                    new { event_id = session.EventId, session_id = session.SessionId, hide_brand_info = hideBrandInfo });
            }
            catch { }

            // The number only advances for files that exist, so photos [a, missing, c] upload as
            // raw_shot_1 and raw_shot_2 with no gap.
            int shot = 1;
            foreach (var p in session.PhotoPaths ?? new List<string>())
            {
                if (File.Exists(p))
                    await Up("raw_shot_" + (shot++), p);
            }
            // A live-view recording is removed from the record so the fallback search below can
            // look for the real video.
            if (!string.IsNullOrWhiteSpace(session.VideoPath))
            {
                var isLiveView = session.VideoPath.Contains("LiveView", StringComparison.OrdinalIgnoreCase) ||
                                 session.VideoPath.Contains("video live view", StringComparison.OrdinalIgnoreCase);
                if (isLiveView)
                {
                    session.VideoPath = null;
                }
            }

            // Fallback order: Prints/Video_<id>.mp4, Prints/video_<id>.mp4, then the same two
            // names in the data directory root; the first that exists wins.
            if (string.IsNullOrWhiteSpace(session.VideoPath) || !File.Exists(session.VideoPath))
            {
                var printsDir = Path.Combine(evDataDir, "Prints");
                var v1 = Path.Combine(printsDir, "Video_" + session.SessionId + ".mp4");
                var v2 = Path.Combine(printsDir, "video_" + session.SessionId + ".mp4");
                var v3 = Path.Combine(evDataDir, "Video_" + session.SessionId + ".mp4");
                var v4 = Path.Combine(evDataDir, "video_" + session.SessionId + ".mp4");
                if (File.Exists(v1)) session.VideoPath = v1;
                else if (File.Exists(v2)) session.VideoPath = v2;
                else if (File.Exists(v3)) session.VideoPath = v3;
                else if (File.Exists(v4)) session.VideoPath = v4;
            }

            // A failed video upload is ignored; the shoot still counts as synced without it.
            if (!string.IsNullOrWhiteSpace(session.VideoPath) && File.Exists(session.VideoPath) &&
                !session.VideoPath.Contains("LiveView", StringComparison.OrdinalIgnoreCase) &&
                !session.VideoPath.Contains("video live view", StringComparison.OrdinalIgnoreCase))
            {
                try { await Up("session_video", session.VideoPath!); } catch { }
            }

            // Unlike the early call, a failure here fails the whole shoot and the next retry
            // repeats it.
            await LicenseService.Current.RequestAsync("/drive/session", HttpMethod.Post,
                new { event_id = session.EventId, session_id = session.SessionId, hide_brand_info = hideBrandInfo });

            LastSyncError = "";
            session.CloudSyncStatus = "Synced";
            session.CloudGalleryUrl = GetGuestShareUrl(session.EventId, session.SessionId);
            return true;

            // Skips a file whose stamp is already in completedFiles; the stamp holds path, size
            // and write time, so a file changed since its upload is sent again. After a successful
            // send it adds the stamp, stores the path in the event manifest, then calls the
            // checkpoint.
            async Task Up(string tag, string path)
            {
                var fileStamp = FileStamp(path);
                if (completedFiles != null && completedFiles.Contains(fileStamp)) return;
                await DirectDriveUploader.UploadAsync(session.EventId, session.SessionId, tag, path, onBytesUploaded);
                if (completedFiles != null && !completedFiles.Contains(fileStamp)) completedFiles.Add(fileStamp);

                // Lưu file đã upload vào manifest JSON ngay lập tức.
                try {
                    // The manifest is loaded and saved per file, so a crash after this point still
                    // shows the file as uploaded.
                    var manifest = LoadManifest(evDataDir, session.EventId, resolvedEventName);
                    if (!manifest.UploadedFiles.Contains(path)) manifest.UploadedFiles.Add(path);
                    SaveManifest(evDataDir, manifest);
                } catch { }

                checkpoint?.Invoke();
                NotifyProgress();
            }
        }
        catch (Exception ex)
        {
            ReportSyncError(ex);
            if (session != null) session.CloudSyncStatus = "Failed";
            return false;
        }
    }

    /// <summary>
    /// Carries no data; subscribers read the counter and text properties. It can be raised on
    /// thread-pool threads, so WPF handlers must marshal to the dispatcher before touching UI.
    /// </summary>
    public event EventHandler? SyncProgressChanged;

    /// <summary>
    /// Stores the message and appends one line to Logs/cloud-sync.log: round-trip timestamp,
    /// exception type name and the message with line breaks turned into spaces, so each error stays
    /// on one line. Logging failures are ignored.
    /// </summary>
    public void ReportSyncError(Exception ex)
    {
        LastSyncError = ex.Message;
        // Nhật ký chẩn đoán lỗi đồng bộ.
        try
        {
            var logDir = Path.Combine(AppPaths.UserRoot, "Logs");
            Directory.CreateDirectory(logDir);
            File.AppendAllText(Path.Combine(logDir, "cloud-sync.log"),
                DateTimeOffset.Now.ToString("o") + " " + ex.GetType().Name + ": "
                + ex.Message.Replace("\r", " ").Replace("\n", " ") + Environment.NewLine);
        }
        catch { }
        NotifyProgress();
    }

    /// <summary>
    /// Plain fields written by background passes and read by the UI properties without locking.
    /// </summary>
    private int _pendingPhotos = 0;
    private int _totalUploadedPhotos = 0;
    /// <summary>
    /// Seconds per photo used by EstimatedTimeRemainingText.
    /// </summary>
    private double _avgUploadSecondsPerPhoto = 2.0;
    private int _pendingSessions = 0;
    private int _totalUploadedSessions = 0;

    public int TotalUploadedPhotos => _totalUploadedPhotos;
    public int PendingPhotos => _pendingPhotos;
    public int TotalUploadedSessions => _totalUploadedSessions;
    public int PendingSessions => _pendingSessions;
    /// <summary>
    /// True while a shoot is in progress or entries were left over by the last pass.
    /// </summary>
    public bool IsSyncing => _pendingPhotos > 0 || _pendingSessions > 0;
    /// <summary>
    /// 0 or 1, set and cleared only through Interlocked.Exchange.
    /// </summary>
    private int _outboxPendingRerun;
    /// <summary>
    /// Optional hook asked first; its exceptions are ignored, and a false answer falls through to
    /// the events file check.
    /// </summary>
    public static Func<string, bool>? IsEventCompletedPredicate { get; set; }

    /// <summary>
    /// Matches the events file by id or name, ignoring case; the event counts as completed if
    /// either flag is set or its status equals one of two fixed texts. Blank input, a missing file
    /// or a read error gives false.
    /// </summary>
    public static bool IsEventCompleted(string? eventIdOrName)
    {
        if (string.IsNullOrWhiteSpace(eventIdOrName)) return false;
        if (IsEventCompletedPredicate is not null)
        {
            try { if (IsEventCompletedPredicate(eventIdOrName)) return true; } catch { }
        }

        try
        {
            if (System.IO.File.Exists(AppPaths.UserEventsPath))
            {
                var events = JsonFile.Read<List<EventDefinition>>(AppPaths.UserEventsPath);
                var ev = events?.FirstOrDefault(e => e.Id.Equals(eventIdOrName, StringComparison.OrdinalIgnoreCase) ||
                                                     e.Name.Equals(eventIdOrName, StringComparison.OrdinalIgnoreCase));
                return ev != null && (ev.IsCompleted || ev.IsFinished || ev.Status.Equals("Đã hoàn thành", StringComparison.OrdinalIgnoreCase) || ev.Status.Equals("Đã kết thúc", StringComparison.OrdinalIgnoreCase));
            }
        }
        catch { }
        return false;
    }

    /// <summary>
    /// Example: 5 pending photos at 2.0 s gives 10 s and "~10s"; 40 photos gives 80 s, shown as 1m
    /// 20s with seconds padded to two digits. The estimate never goes below 1 second.
    /// </summary>
    public string EstimatedTimeRemainingText
    {
        get
        {
            if (_pendingPhotos <= 0) return "Đã đồng bộ hoàn tất ✓";
            var seconds = Math.Max(1.0, _pendingPhotos * _avgUploadSecondsPerPhoto);
            if (seconds < 60.0) return $"Dự kiến: ~{(int)seconds}s";
            int m = (int)(seconds / 60.0);
            int s = (int)(seconds % 60.0);
            return $"Dự kiến: ~{m}m {s:D2}s";
        }
    }

    /// <summary>
    /// Three states: a shoot in progress with counts and estimate, a running total once anything
    /// has uploaded, otherwise a ready text.
    /// </summary>
    public string CloudSyncStatusSummary
    {
        get
        {
            if (_pendingPhotos > 0)
            {
                return $"☁️ Đã tải: {_totalUploadedPhotos} ảnh (còn {_pendingPhotos} ảnh) • {EstimatedTimeRemainingText}";
            }
            if (_totalUploadedPhotos > 0)
            {
                return $"☁️ Máy chủ: Đã đồng bộ {_totalUploadedPhotos} ảnh ({_totalUploadedSessions} lượt chụp) ✓";
            }
            return "☁️ Máy chủ sẵn sàng";
        }
    }

    public string DisplayServerHost
    {
        get
        {
            try
            {
                var u = new Uri(ServerUrl);
                return u.Host + (u.IsDefaultPort ? "" : $":{u.Port}");
            }
            catch { return "landalor.cloud"; }
        }
    }

    /// <summary>
    /// Prefers the license service's API base URL over ServerUrl; a timeout, any exception or a
    /// non-2xx status gives false.
    /// </summary>
    public async Task<bool> CheckServerHealthAsync()
    {
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(8));
            var baseUrl = !string.IsNullOrWhiteSpace(LicenseService.Current.EffectiveApiBaseUrl)
                ? LicenseService.Current.EffectiveApiBaseUrl
                : ServerUrl;

            var url = baseUrl.TrimEnd('/') + "/api/health";
            using var resp = await _httpClient.GetAsync(url, cts.Token);
            return resp.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// A blank event id becomes default_event and a blank session id is escaped as gallery.
    /// Example: event "ev 1", session s1 gives &lt;base&gt;/e/ev%201/s/s1, while a session id equal
    /// to gallery in any case gives the event page &lt;base&gt;/e/ev%201.
    /// </summary>
    public string GetGuestShareUrl(string eventId, string sessionId)
    {
        var cleanEventId = string.IsNullOrWhiteSpace(eventId) ? "default_event" : eventId.Trim();
        var escapedEventId = Uri.EscapeDataString(cleanEventId);
        var escapedSessionId = Uri.EscapeDataString(string.IsNullOrWhiteSpace(sessionId) ? "gallery" : sessionId.Trim());

        var baseUrl = !string.IsNullOrWhiteSpace(LicenseService.Current.PublicShareBaseUrl)
            ? LicenseService.Current.PublicShareBaseUrl.TrimEnd('/')
            : "https://landalor.cloud";

        if (!string.Equals(sessionId, "gallery", StringComparison.OrdinalIgnoreCase))
        {
            return $"{baseUrl}/e/{escapedEventId}/s/{escapedSessionId}";
        }
        return $"{baseUrl}/e/{escapedEventId}";
    }

    /// <summary>
    /// Looks the event up by id only, not by name; a blank id, missing file, unknown event or read
    /// error all give false.
    /// </summary>
    public static bool ResolveEventHideBrandInfo(string? eventId)
    {
        if (string.IsNullOrWhiteSpace(eventId)) return false;
        try
        {
            if (File.Exists(AppPaths.UserEventsPath))
            {
                var events = JsonFile.Read<List<EventDefinition>>(AppPaths.UserEventsPath);
                var ev = events?.FirstOrDefault(e => string.Equals(e.Id, eventId, StringComparison.OrdinalIgnoreCase));
                if (ev != null)
                {
                    return ev.HideBrandInfo;
                }
            }
        }
        catch { }
        return false;
    }

    /// <summary>
    /// Lists top-level media in Prints, Originals/full and the data directory root, five
    /// extensions, skipping cache and live-view paths and anything in the deleted list; errors in
    /// one folder or pattern skip only that pattern.
    /// </summary>
    public static List<FileInfo> ScanEventMediaFiles(string? dataDirectory)
    {
        var list = new List<FileInfo>();
        if (string.IsNullOrWhiteSpace(dataDirectory) || !Directory.Exists(dataDirectory)) return list;

        try
        {
            // Windows matches a three-letter pattern like *.jpg against longer extensions such as
            // .jpeg, so a file can be returned twice; the seen set drops the repeat.
            var extensions = new[] { "*.jpg", "*.jpeg", "*.png", "*.mp4", "*.gif" };
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var subDirs = new[]
            {
                Path.Combine(dataDirectory, "Prints"),
                Path.Combine(dataDirectory, "Originals", "full"),
                dataDirectory
            };

            // Loaded once for the whole scan rather than per file.
            var deleted = LoadDeletedItems(dataDirectory);

            foreach (var dir in subDirs)
            {
                if (!Directory.Exists(dir)) continue;
                foreach (var ext in extensions)
                {
                    try
                    {
                        foreach (var path in Directory.GetFiles(dir, ext, SearchOption.TopDirectoryOnly))
                        {
                            if (path.Contains("cache", StringComparison.OrdinalIgnoreCase) ||
                                path.Contains("LiveView", StringComparison.OrdinalIgnoreCase) ||
                                path.Contains("video live view", StringComparison.OrdinalIgnoreCase) ||
                                path.Contains("\\Originals\\raw\\", StringComparison.OrdinalIgnoreCase) ||
                                path.Contains("/Originals/raw/", StringComparison.OrdinalIgnoreCase))
                            {
                                continue;
                            }

                            var fileName = Path.GetFileName(path);
                            var fileNameNoExt = Path.GetFileNameWithoutExtension(path);

                            // Deleted entries may omit the extension: an entry print_abc hides
                            // both print_abc.jpg and print_abc.png.
                            if (deleted.Contains(fileName) || deleted.Contains(fileNameNoExt)) continue;

                            if (seen.Add(path)) list.Add(new FileInfo(path));
                        }
                    }
                    catch { }
                }
            }
        }
        catch { }

        return list;
    }

    /// <summary>
    /// A missing directory or an event with no media counts as fully backed up with both counts at
    /// 0. A file is uploaded if the manifest holds its name or full path; an exception gives false
    /// with whatever counts were set.
    /// </summary>
    public static bool IsEventFullyBackedUp(string? dataDirectory, string? eventId, string? eventName, out int missingCount, out int totalCount)
    {
        missingCount = 0;
        totalCount = 0;
        if (string.IsNullOrWhiteSpace(dataDirectory) || !Directory.Exists(dataDirectory)) return true;

        try
        {
            var localFiles = ScanEventMediaFiles(dataDirectory);
            totalCount = localFiles.Count;
            if (totalCount == 0) return true;

            var manifest = LoadManifest(dataDirectory, eventId, eventName);
            var uploadedSet = new HashSet<string>(manifest.UploadedFiles, StringComparer.OrdinalIgnoreCase);

            int missing = 0;
            foreach (var f in localFiles)
            {
                if (!uploadedSet.Contains(f.Name) && !uploadedSet.Contains(f.FullName)) missing++;
            }
            missingCount = missing;
            return missing == 0;
        }
        catch { return false; }
    }

    /// <summary>
    /// Entries are trimmed, compared ignoring case, and blanks are dropped; a missing or unreadable
    /// file gives an empty set.
    /// </summary>
    public static HashSet<string> LoadDeletedItems(string? dataDirectory)
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(dataDirectory)) return set;
        try
        {
            var path = Path.Combine(dataDirectory, "cloud_deleted_items.json");
            if (File.Exists(path))
            {
                var items = JsonFile.Read<List<string>>(path);
                if (items != null)
                {
                    foreach (var item in items)
                    {
                        if (!string.IsNullOrWhiteSpace(item)) set.Add(item.Trim());
                    }
                }
            }
        }
        catch { }
        return set;
    }

    /// <summary>
    /// Read, add, write back the whole list; duplicates collapse and the list order is not kept.
    /// </summary>
    public static void RecordDeletedItem(string? dataDirectory, string? item)
    {
        if (string.IsNullOrWhiteSpace(dataDirectory) || string.IsNullOrWhiteSpace(item)) return;
        try
        {
            var path = Path.Combine(dataDirectory, "cloud_deleted_items.json");
            var set = LoadDeletedItems(dataDirectory);
            set.Add(item.Trim());
            JsonFile.Write(path, set.ToList());
        }
        catch { }
    }

    /// <summary>
    /// Matches the item as given, its file name, or its name without extension, so an entry
    /// print_abc matches the path Prints/print_abc.jpg and the bare id abc matches a session id
    /// abc.
    /// </summary>
    public static bool IsItemDeleted(string? dataDirectory, string? item)
    {
        if (string.IsNullOrWhiteSpace(dataDirectory) || string.IsNullOrWhiteSpace(item)) return false;
        var set = LoadDeletedItems(dataDirectory);
        return set.Contains(item.Trim()) || set.Contains(Path.GetFileName(item.Trim())) || set.Contains(Path.GetFileNameWithoutExtension(item.Trim()));
    }

    /// <summary>
    /// Returns the stored manifest unchanged when it can be read; the event id and name are used
    /// only for a fresh, unsaved manifest when the directory is blank or the file is missing or
    /// unreadable.
    /// </summary>
    public static EventDriveManifest LoadManifest(string? dataDirectory, string? eventId, string? eventName)
    {
        if (string.IsNullOrWhiteSpace(dataDirectory))
        {
            return new EventDriveManifest { EventId = eventId, EventName = eventName };
        }
        var path = Path.Combine(dataDirectory, "cloud_drive_manifest.json");
        if (System.IO.File.Exists(path))
        {
            try
            {
                var manifest = JsonFile.Read<EventDriveManifest>(path);
                if (manifest != null) return manifest;
            }
            catch { }
        }
        return new EventDriveManifest { EventId = eventId, EventName = eventName };
    }

    /// <summary>
    /// No-op for a blank directory; write failures are ignored, so callers cannot tell a save
    /// failed.
    /// </summary>
    public static void SaveManifest(string? dataDirectory, EventDriveManifest manifest)
    {
        if (string.IsNullOrWhiteSpace(dataDirectory)) return;
        try
        {
            var path = Path.Combine(dataDirectory, "cloud_drive_manifest.json");
            JsonFile.Write(path, manifest);
        }
        catch { }
    }

    /// <summary>
    /// Compares local media with the manifest only; no server request is made. IsVerifying stays
    /// true for the whole run, and the status text is chosen from item.MissingFilesCount after
    /// UpdateMetrics runs.
    /// </summary>
    public async Task VerifyEventDriveSyncAsync(EventBackupItem item)
    {
        if (item == null) return;
        item.IsVerifying = true;
        try
        {
            await Task.Delay(200);
            var localFiles = ScanEventMediaFiles(item.DataDirectory);
            long totalLocalBytes = localFiles.Sum(f => f.Length);
            item.TotalLocalFiles = localFiles.Count;
            item.TotalSizeBytes = totalLocalBytes;

            var manifest = LoadManifest(item.DataDirectory, item.EventId, item.EventName);
            var uploadedSet = new HashSet<string>(manifest.UploadedFiles, StringComparer.OrdinalIgnoreCase);

            int uploadedCount = 0;
            foreach (var f in localFiles)
            {
                if (uploadedSet.Contains(f.Name) || uploadedSet.Contains(f.FullName))
                {
                    uploadedCount++;
                }
            }
            item.UploadedFilesCount = uploadedCount;
            item.UpdateMetrics();

            // Time shown as hours, minutes, seconds, then day and month.
            item.DriveVerificationTimeText = DateTime.Now.ToString("HH:mm:ss dd/MM");
            if (localFiles.Count == 0)
            {
                item.DriveVerificationStatus = "Sự kiện chưa có ảnh hoặc bản in nào.";
                item.DriveVerificationDetail = "Chưa phát sinh dữ liệu cần sao lưu.";
                item.IsDriveVerifiedOk = true;
            }
            else if (item.MissingFilesCount == 0)
            {
                item.DriveVerificationStatus = $"✓ Cloud đầy đủ 100% ({localFiles.Count}/{localFiles.Count} file)";
                item.DriveVerificationDetail = "Toàn bộ ảnh gốc và bản in đã được sao lưu an toàn lên Cloud.";
                item.IsDriveVerifiedOk = true;
            }
            else
            {
                item.DriveVerificationStatus = $"⚠ Thiếu {item.MissingFilesCount}/{localFiles.Count} file trên Cloud!";
                item.DriveVerificationDetail = $"Phát hiện {item.MissingFilesCount} tệp tin chưa được đồng bộ. Bấm 'Sao lưu bù' để tải lên ngay.";
                item.IsDriveVerifiedOk = false;
            }
        }
        finally
        {
            item.IsVerifying = false;
        }
    }

    /// <summary>
    /// Adapts a plain (processed, total) reporter to the detailed overload; Progress&lt;T&gt; posts
    /// reports to the context captured when it is created.
    /// </summary>
    public async Task<bool> BackupEventFilesAsync(EventBackupItem item, IProgress<(int Processed, int Total)>? progress)
    {
        IProgress<BackupProgressInfo>? infoProgress = progress == null ? null : new Progress<BackupProgressInfo>(p => progress.Report((p.Processed, p.Total)));
        return await BackupEventFilesAsync(item, infoProgress);
    }

    /// <summary>
    /// Backfills an event in three phases under the gate: re-upload unsynced sessions and mark
    /// their files, upload every remaining missing file under an id parsed from its name, then mark
    /// sessions whose files are all uploaded. Returns false if the gate is not free within 10
    /// seconds, on setup errors, or when any file failed.
    /// </summary>
    public async Task<bool> BackupEventFilesAsync(EventBackupItem item, IProgress<BackupProgressInfo>? progressInfo = null)
    {
        if (item == null || string.IsNullOrWhiteSpace(item.DataDirectory)) return false;

        bool gateAcquired = await _outboxGate.WaitAsync(TimeSpan.FromSeconds(10));
        if (!gateAcquired) return false;

        item.IsSyncing = true;

        try
        {
            var files = ScanEventMediaFiles(item.DataDirectory);
            item.TotalLocalFiles = files.Count;

            var manifest = LoadManifest(item.DataDirectory, item.EventId, item.EventName);
            var uploadedSet = new HashSet<string>(manifest.UploadedFiles, StringComparer.OrdinalIgnoreCase);

            var sw = System.Diagnostics.Stopwatch.StartNew();
            long totalBytesUploaded = 0;

            // Speed is cumulative bytes over elapsed time and stays 0 for the first 50 ms.
            // Example: 3 MiB after 2 s shows 1.5 MB/s; 0.5 MiB after 1 s is below 1 and shows 512
            // KB/s.
            Action<long, string, int, int> reportSpeed = (long bytesChunk, string currentFileName, int procCount, int totalCount) =>
            {
                totalBytesUploaded += bytesChunk;
                double elapsedSec = sw.Elapsed.TotalSeconds;
                double speedMbps = elapsedSec > 0.05 ? ((totalBytesUploaded / (1024.0 * 1024.0)) / elapsedSec) : 0;
                string speedStr = speedMbps >= 1.0 ? $"{speedMbps:F1} MB/s" : $"{(speedMbps * 1024.0):F0} KB/s";
                progressInfo?.Report(new BackupProgressInfo
                {
                    Processed = procCount,
                    Total = totalCount,
                    CurrentFile = currentFileName,
                    SpeedMBps = speedMbps,
                    SpeedText = speedStr,
                    BytesTransferred = totalBytesUploaded
                });
            };

            // Phase one goes through saved session records so a shoot's files go up under its real
            // session id before the generic pass.
            var sessionsDir = Path.Combine(item.DataDirectory, "Sessions");
            if (Directory.Exists(sessionsDir))
            {
                var sessionFiles = Directory.GetFiles(sessionsDir, "session_*.json");
                foreach (var sFile in sessionFiles)
                {
                    try
                    {
                        var sRec = JsonFile.Read<SessionRecord>(sFile);
                        if (sRec != null)
                        {
                            if (sRec.CloudSyncStatus != "Synced")
                            {
                                // The manifest list itself is passed as completedFiles, so the
                                // stamps that Up adds are kept in the manifest when it is saved
                                // later in this method.
                                bool uploaded = await UploadSessionAsync(sRec, item.EventName, manifest.UploadedFiles, onBytesUploaded: (bytes) => reportSpeed(bytes, "Phiên chụp", 0, files.Count), dataDirectory: item.DataDirectory);
                                if (uploaded)
                                {
                                    sRec.CloudSyncStatus = "Synced";
                                    sRec.CloudGalleryUrl = GetGuestShareUrl(sRec.EventId, sRec.SessionId);
                                    JsonFile.Write(sFile, sRec);
                                    // The matching outbox entry is removed so the background pass
                                    // does not upload the shoot again.
                                    var outboxFile = OutboxKey(sRec);
                                    if (File.Exists(outboxFile)) { try { File.Delete(outboxFile); } catch { } }
                                }
                            }

                            // Every file of a synced session is marked uploaded by path and name,
                            // including ones uploaded by earlier runs.
                            if (string.Equals(sRec.CloudSyncStatus, "Synced", StringComparison.OrdinalIgnoreCase))
                            {
                                var sessionPaths = SessionFiles(sRec);
                                foreach (var file2 in sessionPaths)
                                {
                                    var name = Path.GetFileName(file2);
                                    uploadedSet.Add(name);
                                    uploadedSet.Add(file2);
                                    if (!manifest.UploadedFiles.Contains(file2, StringComparer.OrdinalIgnoreCase)) manifest.UploadedFiles.Add(file2);
                                    if (!manifest.UploadedFiles.Contains(name, StringComparer.OrdinalIgnoreCase)) manifest.UploadedFiles.Add(name);
                                }
                            }
                        }
                    }
                    catch { }
                }
            }

            item.UploadedFilesCount = files.Count(f => uploadedSet.Contains(f.Name) || uploadedSet.Contains(f.FullName));
            item.UpdateMetrics();

            // A file is missing only if neither its name nor its full path was recorded.
            var missing = files.Where(f => !uploadedSet.Contains(f.Name) && !uploadedSet.Contains(f.FullName)).ToList();

            if (missing.Count == 0)
            {
                item.UploadedFilesCount = files.Count;
                item.UpdateMetrics();
                item.DriveVerificationStatus = $"✓ Cloud đầy đủ 100% ({files.Count}/{files.Count} file)";
                item.DriveVerificationDetail = "Tất cả file đã được sao lưu an toàn.";
                item.IsDriveVerifiedOk = true;
                return true;
            }

            int processed = 0;
            int failed = 0;
            int totalToUpload = missing.Count;

            // Phase two: one upload per missing file, with failures counted and the loop
            // continued.
            foreach (var f in missing)
            {
                try
                {
                    var fName = f.Name;
                    if (fName.Contains("LiveView", StringComparison.OrdinalIgnoreCase) ||
                        fName.Contains("video live view", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    string sid = "", tag = "";
                    var nameNoExt = Path.GetFileNameWithoutExtension(fName);

                    // The session id and tag are taken from the file name: print_<sid> is the
                    // print.
                    if (fName.StartsWith("print_", StringComparison.OrdinalIgnoreCase))
                    {
                        sid = nameNoExt.Substring("print_".Length);
                        tag = "layout_full";
                    }
                    else if (fName.StartsWith("orig_", StringComparison.OrdinalIgnoreCase))
                    {
                        // Two name forms: orig_<sid>_shot<n> or orig_<sid>_shot_<n>, and orig_
                        // followed by 8 digits, 6 digits, a letters-and-digits part and _<n>, each
                        // with an optional trailing suffix. Example: orig_abc_shot_2 gives sid abc
                        // and raw_shot_2; orig_12345678_123456_x1_3_edit gives sid
                        // 12345678_123456_x1 and raw_shot_3. A shot number of 0 becomes 1.
                        var m = Regex.Match(nameNoExt, @"^orig_(?:(?<sid1>.+?)_shot_?(?<shot1>\d+)|(?<sid2>\d{8}_\d{6}_[a-zA-Z0-9]+)_(?<shot2>\d+))(?:_.*)?$", RegexOptions.IgnoreCase);
                        if (m.Success)
                        {
                            sid = !string.IsNullOrEmpty(m.Groups["sid1"].Value) ? m.Groups["sid1"].Value : m.Groups["sid2"].Value;
                            var shotStr = !string.IsNullOrEmpty(m.Groups["shot1"].Value) ? m.Groups["shot1"].Value : m.Groups["shot2"].Value;
                            tag = "raw_shot_" + (int.TryParse(shotStr, out var shotVal) && shotVal > 0 ? shotVal : 1);
                        }
                        else
                        {
                            // Without a shot number, the id is the dated form if present,
                            // otherwise everything after orig_, and the file is tagged as the
                            // first shot.
                            var m2 = Regex.Match(nameNoExt, @"^orig_(?<sid>\d{8}_\d{6}_[a-zA-Z0-9]+)", RegexOptions.IgnoreCase);
                            if (m2.Success)
                            {
                                sid = m2.Groups["sid"].Value;
                            }
                            else
                            {
                                sid = nameNoExt.Substring("orig_".Length);
                            }
                            tag = "raw_shot_1";
                        }
                    }
                    else if (fName.StartsWith("Video_", StringComparison.OrdinalIgnoreCase))
                    {
                        // The prefix check ignores case, so video_<sid> names map here too.
                        sid = nameNoExt.Substring("Video_".Length);
                        tag = "session_video";
                    }

                    // Any other file gets a synthetic id: backup_ plus the lower-case hex SHA-256
                    // of its full path, the same scheme as UploadSingleFileAsync, so the same file
                    // always gets the same id.
                    if (string.IsNullOrEmpty(sid) || string.IsNullOrEmpty(tag))
                    {
                        var fullPath = Path.GetFullPath(f.FullName);
                        var synthSessionId = "backup_" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(fullPath))).ToLowerInvariant();
                        sid = synthSessionId;
                        tag = "backup";
                    }

                    await EventCloudService.RegisterLocalAsync(item.EventId, item.EventName);
                    await DirectDriveUploader.UploadAsync(item.EventId, sid, tag, f.FullName, onBytesUploaded: (bytes) => reportSpeed(bytes, fName, processed, totalToUpload));

                    uploadedSet.Add(f.Name);
                    uploadedSet.Add(f.FullName);
                    // The manifest is saved after every file, so an interrupted backup keeps what
                    // it finished.
                    if (!manifest.UploadedFiles.Contains(f.FullName)) manifest.UploadedFiles.Add(f.FullName);
                    if (!manifest.UploadedFiles.Contains(f.Name)) manifest.UploadedFiles.Add(f.Name);
                    SaveManifest(item.DataDirectory, manifest);

                    // Capped at the scanned total so the count never goes past 100%.
                    item.UploadedFilesCount = Math.Min(files.Count, item.UploadedFilesCount + 1);
                    NotifyProgress();

                    // Only real session ids are registered; synthetic backup ids are not, and
                    // registration errors are ignored.
                    if (!sid.StartsWith("backup_", StringComparison.OrdinalIgnoreCase))
                    {
                        try { await LicenseService.Current.RequestAsync("/drive/session", HttpMethod.Post, new { event_id = item.EventId, session_id = sid }); } catch { }
                    }
                }
                catch (Exception ex)
                {
                    failed++;
                    ReportSyncError(ex);
                }

                // The progress report after each file uses zero bytes, so the speed stays
                // cumulative while the count moves on.
                processed++;
                item.UpdateMetrics();
                reportSpeed(0, f.Name, processed, totalToUpload);
                await Task.Delay(40);
            }

            // Phase three: a session not yet Synced whose every file is now recorded is marked
            // Synced; a session with no file paths is left unchanged.
            if (Directory.Exists(sessionsDir))
            {
                var sessionFiles = Directory.GetFiles(sessionsDir, "session_*.json");
                foreach (var sFile in sessionFiles)
                {
                    try
                    {
                        var sRec = JsonFile.Read<SessionRecord>(sFile);
                        if (sRec != null && sRec.CloudSyncStatus != "Synced")
                        {
                            var sessionPaths = SessionFiles(sRec).ToList();
                            if (sessionPaths.Count > 0 && sessionPaths.All(p => uploadedSet.Contains(Path.GetFileName(p)) || uploadedSet.Contains(p)))
                            {
                                sRec.CloudSyncStatus = "Synced";
                                sRec.CloudGalleryUrl = GetGuestShareUrl(sRec.EventId, sRec.SessionId);
                                JsonFile.Write(sFile, sRec);
                                var outboxFile = OutboxKey(sRec);
                                if (File.Exists(outboxFile)) { try { File.Delete(outboxFile); } catch { } }
                            }
                        }
                    }
                    catch { }
                }
            }

            // LastVerifiedAt is saved only on this path.
            manifest.LastVerifiedAt = DateTime.Now;
            SaveManifest(item.DataDirectory, manifest);

            item.DriveVerificationTimeText = DateTime.Now.ToString("HH:mm:ss dd/MM");
            if (item.MissingFilesCount == 0)
            {
                item.DriveVerificationStatus = $"✓ Cloud đầy đủ 100% ({files.Count}/{files.Count} file)";
                item.DriveVerificationDetail = "Đã hoàn tất sao lưu bù toàn bộ tệp tin lên Cloud.";
                item.IsDriveVerifiedOk = true;
            }
            // A failure overrides the success text above, even when the missing count reads zero.
            if (failed > 0)
            {
                item.IsDriveVerifiedOk = false;
                item.DriveVerificationStatus = $"Sao lưu thất bại {failed} tệp — ảnh vẫn trên máy";
                item.DriveVerificationDetail = LastSyncError;
            }

            return failed == 0;
        }
        catch (Exception ex)
        {
            ReportSyncError(ex);
            return false;
        }
        finally
        {
            if (gateAcquired) _outboxGate.Release();
            item.IsSyncing = false;
        }
    }

    /// <summary>
    /// Sends one file under the synthetic backup_ id of its full path and tag backup; it does not
    /// update any manifest. Errors are logged and give false.
    /// </summary>
    public async Task<bool> UploadSingleFileAsync(string eventId, string eventName, string filePath)
    {
        try
        {
            LicenseService.Current.RequireActive();
            await EventCloudService.RegisterLocalAsync(eventId, eventName);
            var fullPath = Path.GetFullPath(filePath);
            var synthSessionId = "backup_" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(fullPath))).ToLowerInvariant();
            await DirectDriveUploader.UploadAsync(eventId, synthSessionId, "backup", filePath);
            return true;
        }
        catch (Exception ex)
        {
            ReportSyncError(ex);
            return false;
        }
    }

    /// <summary>
    /// Binary units: 0 or less gives "0 MB", 512 gives "0.5 KB", 5,242,880 gives "5.0 MB", 1.5 GiB
    /// gives "1.50 GB".
    /// </summary>
    public static string FormatBytes(long bytes)
    {
        if (bytes <= 0) return "0 MB";
        double kb = bytes / 1024.0;
        double mb = kb / 1024.0;
        if (mb < 1.0) return $"{kb:F1} KB";
        if (mb < 1024.0) return $"{mb:F1} MB";
        double gb = mb / 1024.0;
        return $"{gb:F2} GB";
    }

    /// <summary>
    /// Runs the caller's removal under the gate so no pass uploads files mid-removal, then deletes
    /// this user's outbox entries for the event; unreadable entries are skipped. Returns false if
    /// the gate is busy for 3 seconds; an exception from removeData still releases the gate and
    /// reaches the caller.
    /// </summary>
    public async Task<bool> RemoveEventLocallyAsync(string eventId, Action removeData)
    {
        if (!await _outboxGate.WaitAsync(TimeSpan.FromSeconds(3))) return false;
        try
        {
            removeData();
            if (Directory.Exists(OutboxRoot))
            {
                foreach (var file in Directory.EnumerateFiles(OutboxRoot, "*.json"))
                {
                    PendingUpload item;
                    try { item = JsonFile.Read<PendingUpload>(file); } catch { continue; }
                    if (item.Session.EventId == eventId && item.OwnerId == LicenseService.Current.UserId) File.Delete(file);
                }
            }
            return true;
        }
        finally
        {
            _outboxGate.Release();
        }
    }

    /// <summary>
    /// Print, video, then raw shots, with blanks dropped and duplicate paths removed ignoring case;
    /// only existing paths are produced, not checked on disk.
    /// </summary>
    public static IEnumerable<string> SessionFiles(SessionRecord session) =>
        new[] { session.CompositePath, session.VideoPath }
            .Concat(session.PhotoPaths)
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Select(p => p!)
            .Distinct(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Example: C:\E\a.jpg of 2048 bytes gives "C:\E\a.jpg|2048|&lt;write ticks&gt;"; a missing
    /// file gives "|-1|0" after its full path.
    /// </summary>
    public static string FileStamp(string path)
    {
        var info = new FileInfo(path);
        return info.FullName + "|" + (info.Exists ? info.Length : -1) + "|" + (info.Exists ? info.LastWriteTimeUtc.Ticks : 0);
    }

    /// <summary>
    /// The same hash as SyncSessionInBackground, but from the stored EventId as it is.
    /// </summary>
    private string OutboxKey(SessionRecord session) => Path.Combine(OutboxRoot, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(session.EventId + ":" + session.SessionId))) + ".json");

    /// <summary>
    /// Rebuilds entries from session files on disk for this user's local events, skipping completed
    /// events unless asked, and sessions that are Synced, belong to another event id or have no
    /// print path. Existing entries are not overwritten, so their CompletedFiles survive.
    /// </summary>
    public async Task RestoreOutboxAsync(IEnumerable<EventDefinition> events, bool includeCompleted = false)
    {
        if (!LicenseService.Current.CanOperate) return;
        await _outboxGate.WaitAsync();
        try
        {
            foreach (var o in events.Where(e => !e.IsCloudOnly && (string.IsNullOrEmpty(e.CloudOwnerId) || e.CloudOwnerId == LicenseService.Current.UserId)))
            {
                if (!includeCompleted && (o.IsCompleted || o.IsFinished || o.Status.Equals("Đã hoàn thành", StringComparison.OrdinalIgnoreCase) || o.Status.Equals("Đã kết thúc", StringComparison.OrdinalIgnoreCase))) continue;

                var sessionsDir = Path.Combine(o.DataDirectory, "Sessions");
                if (!Directory.Exists(sessionsDir)) continue;
                foreach (var sFile in Directory.EnumerateFiles(sessionsDir, "session_*.json"))
                {
                    try
                    {
                        var session = JsonFile.Read<SessionRecord>(sFile);
                        if (session.EventId != o.Id || session.CloudSyncStatus == "Synced" || string.IsNullOrEmpty(session.CompositePath)) continue;

                        var key = OutboxKey(session);
                        if (!File.Exists(key))
                        {
                            JsonFile.Write(key, new PendingUpload { Session = session, EventName = o.Name, DataDirectory = o.DataDirectory, OwnerId = LicenseService.Current.UserId });
                        }
                    }
                    catch { }
                }
            }
        }
        catch (Exception ex) { ReportSyncError(ex); }
        finally { _outboxGate.Release(); }
        // Called after the gate is released; while this method held it, the zero wait in
        // RetryPendingAsync would fail and only set the rerun flag.
        await RetryPendingAsync();
    }

    /// <summary>
    /// Builds a per-event summary without taking the gate, from scanned media, saved session
    /// records and this user's outbox entries keyed by "eventId:sessionId".
    /// </summary>
    public List<EventUploadSummary> ReadUploadSummaries(IEnumerable<EventDefinition> events)
    {
        var outbox = new Dictionary<string, PendingUpload>();
        if (Directory.Exists(OutboxRoot))
        {
            foreach (var file in Directory.EnumerateFiles(OutboxRoot, "*.json"))
            {
                try
                {
                    var pending = JsonFile.Read<PendingUpload>(file);
                    if (pending.OwnerId == LicenseService.Current.UserId) outbox[pending.Session.EventId + ":" + pending.Session.SessionId] = pending;
                }
                catch { }
            }
        }

        var result = new List<EventUploadSummary>();
        foreach (var ev in events.Where(e => !e.IsCloudOnly && (string.IsNullOrEmpty(e.CloudOwnerId) || e.CloudOwnerId == LicenseService.Current.UserId)))
        {
            var manifestFiles = (LoadManifest(ev.DataDirectory, ev.Id, ev.Name)?.UploadedFiles ?? new List<string>());
            var manifestSet = new HashSet<string>(manifestFiles, StringComparer.OrdinalIgnoreCase);

            var sessions = new Dictionary<string, SessionRecord>();
            var sessionsDir = Path.Combine(ev.DataDirectory, "Sessions");
            if (Directory.Exists(sessionsDir))
            {
                foreach (var sFile in Directory.EnumerateFiles(sessionsDir, "session_*.json"))
                {
                    try { var s = JsonFile.Read<SessionRecord>(sFile); if (s.EventId == ev.Id) sessions[s.SessionId] = s; }
                    catch { }
                }
            }
            // Queued sessions replace saved records with the same id, so the queued state decides
            // the counts.
            foreach (var pending in outbox.Values.Where(p => p.Session.EventId == ev.Id)) sessions[pending.Session.SessionId] = pending.Session;

            var allPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var uploadedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int failed = 0;
            long actualTotalBytes = 0;

            var localFiles = ScanEventMediaFiles(ev.DataDirectory);
            foreach (var f in localFiles)
            {
                allPaths.Add(f.FullName);
                if (manifestSet.Contains(f.Name) || manifestSet.Contains(f.FullName)) uploadedPaths.Add(f.FullName);
                actualTotalBytes += f.Length;
            }

            foreach (var rec in sessions.Values)
            {
                outbox.TryGetValue(ev.Id + ":" + rec.SessionId, out var pending);
                // A session counts as failed if it still has an outbox entry or is not Synced.
                if (pending != null || rec.CloudSyncStatus != "Synced") failed++;

                foreach (var path in SessionFiles(rec))
                {
                    allPaths.Add(path);
                    // A path counts as uploaded if its session is Synced, its stamp is in the
                    // entry's CompletedFiles, or the manifest holds its path or name.
                    if (rec.CloudSyncStatus == "Synced" || pending?.CompletedFiles.Contains(FileStamp(path)) == true || manifestSet.Contains(path) || manifestSet.Contains(Path.GetFileName(path))) uploadedPaths.Add(path);
                    try
                    {
                        // Session files outside the scan add their size here; scanned files were
                        // already counted above.
                        if (File.Exists(path) && !localFiles.Any(m => string.Equals(m.FullName, path, StringComparison.OrdinalIgnoreCase)))
                        {
                            actualTotalBytes += new FileInfo(path).Length;
                        }
                    }
                    catch { }
                }
            }

            // Example: two sessions still queued but all 6 paths counted as uploaded gives 0
            // failed.
            if (failed > 0 && uploadedPaths.Count >= allPaths.Count && allPaths.Count > 0) failed = 0;

            // With no media size found, falls back to the size of every file under the data
            // directory, manifests and session files included.
            if (actualTotalBytes == 0 && Directory.Exists(ev.DataDirectory))
            {
                try
                {
                    var dirInfo = new DirectoryInfo(ev.DataDirectory);
                    var files = dirInfo.EnumerateFiles("*", SearchOption.AllDirectories);
                    foreach (var fi in files)
                    {
                        actualTotalBytes += fi.Length;
                    }
                }
                catch { }
            }

            // An event appears only if it has known paths or its data directory exists.
            if (allPaths.Count > 0 || Directory.Exists(ev.DataDirectory)) result.Add(new EventUploadSummary(ev.Name, allPaths.Count, uploadedPaths.Count, failed, ev.Id, actualTotalBytes, FormatBytes(actualTotalBytes), ev.CreatedAt, ev.EventDate, ev.EventTime));
        }
        return result;
    }
}
