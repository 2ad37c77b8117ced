/*
 * Keeps a guest session's records and photo folders under one event data root: Prints, Originals,
 * Layouts and Sessions, each with the subfolders that EnsureDirectories creates. Each record is
 * stored as Sessions/session_<id>.json and is also kept in a capped, case-insensitive in-memory
 * cache. GetSession tries the cache, then that JSON file, then a per-session folder file, and
 * finally rebuilds a record from print and original image files. GetAllSessions reads only the
 * JSON files. ClearAllCapturedData empties the captured-data folders and the cache, then recreates
 * the folder layout. Changing EventDataRoot or SessionsRoot moves every derived path at once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace LandaLor.Services
{
    public sealed class SessionStore
    {
        const int MaxSessionCacheEntries = 250;

        /// <summary>
        /// Once the cache reaches 250 entries, the 62 records with the earliest CreatedAt are
        /// evicted before the new one is stored. An id that is already cached is simply
        /// overwritten, but it can still trigger an eviction when the cache is full.
        /// </summary>
        void CacheSession(string sessionId, LandaLor.Models.SessionRecord record)
        {
            if (_sessionCache.Count >= MaxSessionCacheEntries)
            {
                foreach (var key in _sessionCache.OrderBy(kv => kv.Value.CreatedAt).Take(62).Select(kv => kv.Key).ToList())
                    _sessionCache.TryRemove(key, out _);
            }
            _sessionCache[sessionId] = record;
        }

        private string _eventDataRoot = AppPaths.UserRoot;
        /// <summary>
        /// Ids are matched case-insensitively, so the same id in any letter case maps to one cache
        /// entry.
        /// </summary>
        private readonly System.Collections.Concurrent.ConcurrentDictionary<string, LandaLor.Models.SessionRecord> _sessionCache = new(StringComparer.OrdinalIgnoreCase);

        public string EventDataRoot
        {
            get => _eventDataRoot;
            // A blank value falls back to AppPaths.UserRoot, and other values are trimmed. The
            // folder layout is created under the new root right away. The cache is not cleared
            // here, so records cached earlier are still returned by GetSession.
            set
            {
                _eventDataRoot = string.IsNullOrWhiteSpace(value) ? AppPaths.UserRoot : value.Trim();
                EnsureDirectories();
            }
        }

        public string PrintsDirectory => Path.Combine(EventDataRoot, "Prints");
        /// <summary>
        /// Full-size prints share the Prints folder itself, not a subfolder.
        /// </summary>
        public string PrintsFullDirectory => PrintsDirectory;
        public string PrintsPreviewDirectory => Path.Combine(PrintsDirectory, "preview");
        public string PrintsThumbnailDirectory => Path.Combine(PrintsDirectory, "thumbnail");

        public string OriginalsDirectory => Path.Combine(EventDataRoot, "Originals");
        public string OriginalsRawDirectory => Path.Combine(OriginalsDirectory, "raw");
        public string OriginalsFullDirectory => Path.Combine(OriginalsDirectory, "full");
        public string OriginalsPreviewDirectory => Path.Combine(OriginalsDirectory, "preview");
        public string OriginalsThumbnailDirectory => Path.Combine(OriginalsDirectory, "thumbnail");

        public string LayoutsDirectory => Path.Combine(EventDataRoot, "Layouts");
        public string SessionsDirectory => Path.Combine(EventDataRoot, "Sessions");

        public string SessionsRoot
        {
            get => SessionsDirectory;
            // A blank value is ignored. A path ending in "Sessions" (any case, including names
            // like "MySessions") sets the root to its parent folder, so SessionsDirectory reads
            // back as that same path. Any other path becomes the root itself, so the sessions
            // folder then sits at <value>/Sessions.
            set
            {
                if (!string.IsNullOrWhiteSpace(value))
                {
                    string trimmed = value.Trim();
                    if (trimmed.EndsWith("Sessions", StringComparison.OrdinalIgnoreCase))
                        EventDataRoot = Path.GetDirectoryName(trimmed) ?? trimmed;
                    else
                        EventDataRoot = trimmed;
                }
            }
        }

        public SessionStore()
        {
            EnsureDirectories();
        }

        public void EnsureDirectories()
        {
            // Any failure, such as a denied or invalid path, is swallowed, so callers cannot
            // assume the folders exist afterwards. Creating a folder that already exists does
            // nothing.
            try
            {
                Directory.CreateDirectory(EventDataRoot);
                Directory.CreateDirectory(PrintsDirectory);
                Directory.CreateDirectory(PrintsPreviewDirectory);
                Directory.CreateDirectory(PrintsThumbnailDirectory);
                Directory.CreateDirectory(OriginalsDirectory);
                Directory.CreateDirectory(OriginalsRawDirectory);
                Directory.CreateDirectory(OriginalsFullDirectory);
                Directory.CreateDirectory(OriginalsPreviewDirectory);
                Directory.CreateDirectory(OriginalsThumbnailDirectory);
                Directory.CreateDirectory(LayoutsDirectory);
                Directory.CreateDirectory(SessionsDirectory);
            }
            catch { }
        }

        public LandaLor.Models.SessionRecord Create(string eventName, LandaLor.Models.TemplateDefinition template, string eventId = "")
        {
            EnsureDirectories();
            // The id is the local time as yyyyMMdd_HHmmss followed by an underscore and the first
            // four hex characters of a new GUID. This keeps ids sortable by time and unlikely to
            // collide within the same second.
            string sessionId = DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_" + Guid.NewGuid().ToString("N")[..4];
            // A blank eventId becomes "default_event". A null template gives an empty TemplateId,
            // printer index 0 and a null PaperSize.
            var record = new LandaLor.Models.SessionRecord
            {
                SessionId = sessionId,
                EventId = !string.IsNullOrWhiteSpace(eventId) ? eventId : "default_event",
                EventName = eventName,
                TemplateId = template?.Id ?? "",
                PrinterIndex = template?.PrinterIndex ?? 0,
                PaperSize = template?.OutputKind,
                CreatedAt = DateTime.Now,
                QrPayload = "landalor://session/" + sessionId
            };
            Save(record);
            return record;
        }

        /// <summary>
        /// Every session gets the same shared Originals folder; the id is not used.
        /// </summary>
        public string GetSessionDirectory(string sessionId) => OriginalsDirectory;

        public void Save(LandaLor.Models.SessionRecord record)
        {
            if (record == null || string.IsNullOrWhiteSpace(record.SessionId)) return;
            EnsureDirectories();
            // The record is cached before the file is written, and write failures are swallowed.
            // If the write fails, the session is still found by GetSession but missing from
            // GetAllSessions.
            CacheSession(record.SessionId, record);
            var metaPath = Path.Combine(SessionsDirectory, "session_" + record.SessionId + ".json");
            try { JsonFile.Write(metaPath, record); }
            catch { }
        }

        /// <summary>
        /// Returns null for a blank id or when no source matches. The order is cache, then session
        /// JSON, then per-session folder file, then print files. Only the first step that produces
        /// a record is used.
        /// </summary>
        public LandaLor.Models.SessionRecord GetSession(string sessionId)
        {
            if (string.IsNullOrWhiteSpace(sessionId)) return null;

            // 1. From direct in-memory cache
            if (_sessionCache.TryGetValue(sessionId, out var cachedRecord))
                return cachedRecord;

            // 2. From the session file (session_<id>.json in Sessions directory)
            var sessionFile = Path.Combine(SessionsDirectory, "session_" + sessionId + ".json");
            if (File.Exists(sessionFile))
            {
                try
                {
                    var r = JsonFile.Read<LandaLor.Models.SessionRecord>(sessionFile);
                    if (r != null)
                    {
                        CacheSession(sessionId, r);
                        return r;
                    }
                }
                catch { }
            }

            // 3. From folder metadata fallback
            var metaPath = Path.Combine(EventDataRoot, "Sessions", sessionId, "session.json");
            if (File.Exists(metaPath))
            {
                try
                {
                    var r = JsonFile.Read<LandaLor.Models.SessionRecord>(metaPath);
                    if (r != null)
                    {
                        // This step stores the record straight into the dictionary instead of
                        // going through CacheSession, so no eviction happens here.
                        _sessionCache[sessionId] = r;
                        return r;
                    }
                }
                catch { }
            }

            // Last resort: the first print_<id>* file in Prints becomes the composite, and
            // orig_<id>* files in Originals, sorted by path, become the photos. The event name is
            // taken from the root folder's name and the creation time from the print file. The
            // rebuilt record is cached but not written to disk.
            var printFile = Directory.Exists(PrintsDirectory) ? Directory.EnumerateFiles(PrintsDirectory, "print_" + sessionId + "*.*").FirstOrDefault() : null;
            if (printFile != null)
            {
                var rec = new LandaLor.Models.SessionRecord
                {
                    SessionId = sessionId,
                    EventName = Path.GetFileName(EventDataRoot),
                    CompositePath = printFile,
                    CreatedAt = File.GetCreationTime(printFile)
                };
                if (Directory.Exists(OriginalsDirectory))
                {
                    rec.PhotoPaths = Directory.EnumerateFiles(OriginalsDirectory, "orig_" + sessionId + "*.*").OrderBy(f => f).ToList();
                }
                CacheSession(sessionId, rec);
                return rec;
            }

            return null;
        }

        /// <summary>
        /// Reads every session_*.json file fresh, skipping files that fail to parse, and returns
        /// the records newest first. The cache is neither read nor filled. Sessions found only
        /// through the fallback steps in GetSession are not listed.
        /// </summary>
        public IReadOnlyList<LandaLor.Models.SessionRecord> GetAllSessions()
        {
            EnsureDirectories();
            var loaded = new List<LandaLor.Models.SessionRecord>();

            if (Directory.Exists(SessionsDirectory))
            {
                foreach (var file in Directory.EnumerateFiles(SessionsDirectory, "session_*.json"))
                {
                    try
                    {
                        var rec = JsonFile.Read<LandaLor.Models.SessionRecord>(file);
                        if (rec != null) loaded.Add(rec);
                    }
                    catch { }
                }
            }

            return loaded.OrderByDescending(s => s.CreatedAt).ToList();
        }

        // Alias of GetAllSessions
        public IReadOnlyList<LandaLor.Models.SessionRecord> GetSessions() => GetAllSessions();

        /// <summary>
        /// Reads the session.json that a per-session folder keeps (the file GetSession falls back
        /// to). Returns null when the folder has none or it cannot be read.
        /// </summary>
        public PhotoboothSession TryLoadSession(string sessionDirectory)
        {
            var metaPath = Path.Combine(sessionDirectory, "session.json");
            if (!File.Exists(metaPath)) return null;
            try
            {
                var r = JsonFile.Read<LandaLor.Models.SessionRecord>(metaPath);
                return r == null ? null : ToPhotoboothSession(r);
            }
            catch { return null; }
        }

        /// <summary>
        /// The newest saved session of the event (ids matched ignoring case), or null when it has
        /// none.
        /// </summary>
        public PhotoboothSession LoadLatestForEventOnlyNewest(string eventId)
        {
            var latest = GetAllSessions().FirstOrDefault(s => string.Equals(s.EventId, eventId, StringComparison.OrdinalIgnoreCase));
            return latest == null ? null : ToPhotoboothSession(latest);
        }

        static PhotoboothSession ToPhotoboothSession(LandaLor.Models.SessionRecord r) => new()
        {
            Id = r.SessionId,
            EventId = r.EventId,
            CreatedAt = r.CreatedAt,
            Photos = r.PhotoPaths ?? new List<string>()
        };

        public (int deletedFiles, int deletedSessions) ClearAllCapturedData()
        {
            int deletedFiles = 0;
            int deletedSessions = 0;
            // The cache is emptied first, so no deleted record can still be returned afterwards.
            _sessionCache.Clear();

            // Deletes every file under the folder, at any depth, and then its immediate subfolders
            // recursively. Files that fail to delete are skipped and not counted. Session count
            // includes only session_* files, and only when countAsSessions is set.
            void clearDir(string dirPath, bool countAsSessions = false)
            {
                if (!Directory.Exists(dirPath)) return;
                foreach (var file in Directory.EnumerateFiles(dirPath, "*", SearchOption.AllDirectories).ToList())
                {
                    try
                    {
                        File.Delete(file);
                        deletedFiles++;
                        if (countAsSessions && Path.GetFileName(file).StartsWith("session_", StringComparison.OrdinalIgnoreCase))
                            deletedSessions++;
                    }
                    catch { }
                }
                foreach (var sub in Directory.EnumerateDirectories(dirPath, "*", SearchOption.TopDirectoryOnly).ToList())
                {
                    try { Directory.Delete(sub, true); } catch { }
                }
            }

            // Layouts is never cleared, so layout files survive.
            clearDir(PrintsDirectory);
            clearDir(OriginalsDirectory);
            clearDir(SessionsDirectory, true);

            foreach (var sub in new[] { "Videos", "Gifs", "Motion" })
            {
                var subDir = Path.Combine(EventDataRoot, sub);
                if (Directory.Exists(subDir)) clearDir(subDir);
            }

            // In the root folder itself, only files starting with print_, composite or orig_, and
            // .mp4 or .gif files, are deleted; other top-level files are kept.
            if (Directory.Exists(EventDataRoot))
            {
                foreach (var file in Directory.EnumerateFiles(EventDataRoot, "*.*", SearchOption.TopDirectoryOnly).ToList())
                {
                    var name = Path.GetFileName(file);
                    var ext = Path.GetExtension(file);
                    if (name.StartsWith("print_", StringComparison.OrdinalIgnoreCase) ||
                        name.StartsWith("composite", StringComparison.OrdinalIgnoreCase) ||
                        name.StartsWith("orig_", StringComparison.OrdinalIgnoreCase) ||
                        ext.Equals(".mp4", StringComparison.OrdinalIgnoreCase) ||
                        ext.Equals(".gif", StringComparison.OrdinalIgnoreCase))
                    {
                        try { File.Delete(file); deletedFiles++; } catch { }
                    }
                }
            }

            // clearDir also removes subfolders such as preview, thumbnail and raw, so the full
            // layout is recreated here before returning the counts.
            EnsureDirectories();
            return (deletedFiles, deletedSessions);
        }
    }
}
