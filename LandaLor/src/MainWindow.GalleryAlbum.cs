/*
 * Opens the kiosk's gallery modal and fills it with printed frames, then lets staff open a frame's
 * original shots and pick cards by tap or click. OpenRecentAlbum_Click resets the gallery state
 * and snapshots the live session's shots and the template lists on the UI thread. It then builds
 * the frame list on a worker thread: the live session's composite first, then the newest images in
 * the prints folder, and composites from the event data folder only when nothing else was found.
 * Each frame's video, printer index, template and paper size come from file naming conventions,
 * the stored session record and template definitions, tried in a fixed order. Original shots are
 * loaded lazily per frame by EnsureSessionRawShotsLoaded when EnterGalleryRawShots_Click switches
 * the view. The touch and mouse handlers share recorded press positions, so a press that travels
 * more than 10 units becomes a scroll drag rather than a selection.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace LandaLor
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Reentrancy flag for OpenRecentAlbum_Click: 0 means idle and 1 means a load is running.
        /// It is only changed through Interlocked, so a second click during a load returns at once,
        /// and the finally block always puts it back to 0.
        /// </summary>
        private int _isLoadingRecentAlbum = 0;
        /// <summary>
        /// Where the current touch press started, in window coordinates. It is set on touch down
        /// and cleared once the finger moves more than 10 units on either axis, or on touch up, so
        /// a null value at touch up means the gesture was a drag or was already handled.
        /// </summary>
        private Point? _galleryCardTouchDownPos;
        /// <summary>
        /// Mouse counterpart of the touch start point; GalleryFrameCard_Click reads and clears it
        /// on every release.
        /// </summary>
        private Point? _galleryCardMouseDownPos;

        /// <summary>
        /// Session currently being shot; when it is set and its composite exists on disk, it
        /// supplies the first gallery entry and the fallback list of shot paths.
        /// </summary>
        private LandaLor.Models.SessionRecord? _currentSession;
        /// <summary>
        /// Backs GalleryModalVisibility and is set to true when the album opens.
        /// </summary>
        private bool _isGalleryModalOpen;
        /// <summary>
        /// Backing field of IsGalleryViewingRawShots; OpenRecentAlbum_Click writes it directly and
        /// raises the dependent notifications itself.
        /// </summary>
        private bool _isGalleryViewingRawShots;

        private async void OpenRecentAlbum_Click(object sender, RoutedEventArgs e)
        {
            // Atomically changes the flag from 0 to 1; any returned value other than 0 means
            // another load already holds it.
            if (Interlocked.CompareExchange(ref _isLoadingRecentAlbum, 1, 0) != 0)
                return;

            try
            {
                // Đảm bảo khi vào lại thư viện ảnh LUÔN ở trạng thái 'XEM KHUNG HÌNH' (MỚI NHẤT LÊN ĐẦU)
                RecentSessionFrames.Clear();
                RecentSessionRows.Clear();
                CurrentFrameRawShots.Clear();
                CurrentFrameRawShotRows.Clear();
                // Writing the field rather than the property means the notifications below fire
                // even when the flag was already false.
                _isGalleryViewingRawShots = false;
                _isGalleryModalOpen = true;
                GalleryPhotoDisplayAngle = 0;
                GalleryPhotoPrintQuantity = 1;
                OnPropertyChanged(nameof(GalleryModalVisibility));
                OnPropertyChanged(nameof(GalleryFramesViewVisibility));
                OnPropertyChanged(nameof(GalleryRawShotsViewVisibility));
                OnPropertyChanged(nameof(RecentAlbumNoPhotoVisibility));
                OnPropertyChanged(nameof(RecentAlbumHasPhotoVisibility));
                OnPropertyChanged(nameof(GalleryHeaderTitle));

                ConfigureSessionRoot();

                // 1. Capture current session photos (strict session isolation)
                var currentSessionShots = new List<string>();
                // Live photos take priority: only paths that are non-blank and still on disk are
                // kept, in Photos order.
                if (Photos != null && Photos.Count > 0)
                {
                    foreach (var p in Photos)
                    {
                        if (!string.IsNullOrWhiteSpace(p.FilePath) && File.Exists(p.FilePath))
                        {
                            currentSessionShots.Add(p.FilePath);
                        }
                    }
                }

                // The session record's photo paths are used only when Photos yielded no existing
                // file at all, and the two sources are never mixed.
                if (currentSessionShots.Count == 0 && _currentSession?.PhotoPaths != null)
                {
                    foreach (var p in _currentSession.PhotoPaths)
                    {
                        if (!string.IsNullOrWhiteSpace(p) && File.Exists(p))
                        {
                            currentSessionShots.Add(p);
                        }
                    }
                }

                // Capture metadata snapshots on main UI thread
                var activeTemplatesSnapshot = ActiveTemplateCards.Select(c => c.Template).Where(t => t != null).ToArray();
                var allTemplatesSnapshot = Templates.ToArray();
                var selectedTemplateSnapshot = SelectedTemplate;

                // Everything inside the lambda runs on a thread-pool thread and reads only the
                // snapshots and the session fields; the awaited list is added to the bound
                // collections after control returns.
                var results = await Task.Run(() =>
                {
                    var items = new List<GallerySessionItem>();
                    // Shared across all three sources, so a frame path already added, compared
                    // case-insensitively, is never listed twice; for example, if the live
                    // composite sits in the prints folder, it is skipped there.
                    var seenPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                    // 2. Add current live shots as the very first item (Latest Shot)
                    if (_currentSession != null && !string.IsNullOrWhiteSpace(_currentSession.CompositePath) && File.Exists(_currentSession.CompositePath))
                    {
                        string framePath = _currentSession.CompositePath;
                        if (seenPaths.Add(framePath))
                        {
                            var rawShotsOfCurrent = new List<GalleryPhotoItem>();
                            // Counts only the shots that survive the duplicate check, so titles
                            // and ShotIndex run from 1 to n without gaps: paths a, a_retouched and
                            // b give shots 1 and 2.
                            int currentShotIdx = 1;
                            var seenKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                            foreach (string photoPath in currentSessionShots)
                            {
                                // Key for spotting variants of one shot: the lower-cased name
                                // without extension, with the _retouched, _smooth and _preview
                                // markers removed. For example, "Shot1_retouched.jpg" and
                                // "shot1.png" both give "shot1", and only the first of them in
                                // list order is kept.
                                string photoFileNameKey = Path.GetFileNameWithoutExtension(photoPath).ToLowerInvariant()
                                    .Replace("_retouched", "")
                                    .Replace("_smooth", "")
                                    .Replace("_preview", "");
                                if (seenKeys.Add(photoFileNameKey))
                                {
                                    string resolvedOrig = photoPath;
                                    // Whatever path this returns replaces the shot only when it is
                                    // non-empty and exists; otherwise the captured path stays.
                                    string retouchedCached = LandaLor.Services.BeautyFilterService.GetProcessedOrOriginal(photoPath);
                                    if (!string.IsNullOrEmpty(retouchedCached) && File.Exists(retouchedCached))
                                    {
                                        resolvedOrig = retouchedCached;
                                    }

                                    // IsPortrait is fixed to false here without decoding the
                                    // image, unlike the per-frame loader below.
                                    rawShotsOfCurrent.Add(new GalleryPhotoItem
                                    {
                                        FilePath = resolvedOrig,
                                        OriginalPhotoPath = resolvedOrig,
                                        CompositePath = framePath,
                                        DisplayTime = File.GetLastWriteTime(resolvedOrig).ToString("HH:mm:ss - dd/MM/yyyy"),
                                        Title = $"Ảnh #{currentShotIdx}",
                                        IsOriginalPhoto = true,
                                        IsPortrait = false,
                                        SessionId = _currentSession.SessionId,
                                        ShotIndex = currentShotIdx++
                                    });
                                }
                            }

                            // Video lookup order: the session's own VideoPath if it exists, then
                            // Video_ and video_ files named after the session id in the prints
                            // folder, then the same two names in the event data root. The first
                            // that exists wins; if none does, the original value is kept.
                            string? currentVidPath = _currentSession.VideoPath;
                            if (string.IsNullOrWhiteSpace(currentVidPath) || !File.Exists(currentVidPath))
                            {
                                string backupVid1 = Path.Combine(_sessionStore.PrintsDirectory, $"Video_{_currentSession.SessionId}.mp4");
                                string backupVid1Low = Path.Combine(_sessionStore.PrintsDirectory, $"video_{_currentSession.SessionId}.mp4");
                                string backupVid2 = Path.Combine(_sessionStore.EventDataRoot, $"Video_{_currentSession.SessionId}.mp4");
                                string backupVid2Low = Path.Combine(_sessionStore.EventDataRoot, $"video_{_currentSession.SessionId}.mp4");
                                if (File.Exists(backupVid1)) currentVidPath = backupVid1;
                                else if (File.Exists(backupVid1Low)) currentVidPath = backupVid1Low;
                                else if (File.Exists(backupVid2)) currentVidPath = backupVid2;
                                else if (File.Exists(backupVid2Low)) currentVidPath = backupVid2Low;
                            }

                            // Printer index resolution: a positive value stored on the session
                            // wins. Otherwise the selected template's positive PrinterIndex is
                            // used, or 2 when IsA4Template is true and 1 when it is false. Only
                            // when no template is selected does the frame image decide through
                            // IsA4ImageFile. Example: session 0, and a template with PrinterIndex
                            // 0 that is not A4, gives 1.
                            int currentPrinterIndex = _currentSession.PrinterIndex;
                            if (currentPrinterIndex <= 0)
                            {
                                if (selectedTemplateSnapshot != null)
                                {
                                    currentPrinterIndex = selectedTemplateSnapshot.PrinterIndex > 0
                                        ? selectedTemplateSnapshot.PrinterIndex
                                        : (IsA4Template(selectedTemplateSnapshot) ? 2 : 1);
                                }
                            }
                            if (currentPrinterIndex <= 0)
                            {
                                currentPrinterIndex = IsA4ImageFile(framePath) ? 2 : 1;
                            }

                            // TemplateId and PaperSize are copied from the live session as they
                            // are, null included.
                            items.Add(new GallerySessionItem
                            {
                                SessionId = _currentSession.SessionId,
                                FramePath = framePath,
                                DisplayTime = File.GetLastWriteTime(framePath).ToString("HH:mm:ss - dd/MM/yyyy"),
                                IsPortrait = false,
                                RawShots = rawShotsOfCurrent,
                                VideoPath = currentVidPath,
                                PrinterIndex = currentPrinterIndex,
                                TemplateId = _currentSession.TemplateId,
                                PaperSize = _currentSession.PaperSize
                            });
                        }
                    }

                    // Maps each session id to the number of distinct shot indices found under the
                    // originals folder; this feeds InitialRawCount for prints-folder frames
                    // without loading any raw shot.
                    var rawCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                    if (Directory.Exists(_sessionStore.OriginalsDirectory))
                    {
                        // A failure while enumerating leaves rawCounts empty, so every frame then
                        // reports 0 originals, and the gallery still opens.
                        try
                        {
                            // Searches all subfolders, so copies of one shot kept in different
                            // subfolders collapse into a single index in the per-session set.
                            var rawFilesEnum = Directory.EnumerateFiles(_sessionStore.OriginalsDirectory, "orig_*.*", SearchOption.AllDirectories);
                            var shotsPerSessionMap = new Dictionary<string, HashSet<int>>(StringComparer.OrdinalIgnoreCase);
                            foreach (var rf in rawFilesEnum)
                            {
                                string rfName = Path.GetFileNameWithoutExtension(rf);
                                // Preview, smoothed and temporary files are not counted as shots.
                                if (rfName.Contains("_preview", StringComparison.OrdinalIgnoreCase) || rfName.Contains("_smooth", StringComparison.OrdinalIgnoreCase) || rfName.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase))
                                    continue;

                                int idxOfShot = rfName.IndexOf("_shot", StringComparison.OrdinalIgnoreCase);
                                // Takes the text between the five-character prefix and "_shot" as
                                // the session id, so "orig_abc_shot2" gives "abc"; when there is
                                // no "_shot" after the prefix, the whole rest is used, so
                                // "orig_abc" also gives "abc".
                                string sId = idxOfShot > 5 ? rfName.Substring(5, idxOfShot - 5) : (rfName.Length > 5 ? rfName.Substring(5) : "");
                                if (!string.IsNullOrEmpty(sId))
                                {
                                    // A file with no parsable _shotN counts as shot 1, so several
                                    // such files from one session add up to a single shot.
                                    int shotIdx = 1;
                                    var shotMatch = System.Text.RegularExpressions.Regex.Match(rfName, @"_shot(\d+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                                    if (shotMatch.Success && int.TryParse(shotMatch.Groups[1].Value, out var parsedIdx))
                                    {
                                        shotIdx = parsedIdx;
                                    }
                                    if (!shotsPerSessionMap.TryGetValue(sId, out var shotSet))
                                    {
                                        shotSet = new HashSet<int>();
                                        shotsPerSessionMap[sId] = shotSet;
                                    }
                                    shotSet.Add(shotIdx);
                                }
                            }
                            foreach (var kv in shotsPerSessionMap)
                            {
                                rawCounts[kv.Key] = kv.Value.Count;
                            }
                        }
                        catch { }
                    }

                    // Index prints folder
                    if (Directory.Exists(_sessionStore.PrintsDirectory))
                    {
                        // Errors in this block are swallowed; frames added before the failure stay
                        // in the list.
                        try
                        {
                            var dirInfo = new DirectoryInfo(_sessionStore.PrintsDirectory);
                            // Only top-level .png, .jpg and .jpeg files count, newest by write
                            // time first and capped at 1000; this descending order becomes the
                            // display order after the live frame.
                            foreach (var file in dirInfo.EnumerateFiles("*.*", SearchOption.TopDirectoryOnly)
                                                        .Where(f => f.Extension.Equals(".png", StringComparison.OrdinalIgnoreCase) ||
                                                                    f.Extension.Equals(".jpg", StringComparison.OrdinalIgnoreCase) ||
                                                                    f.Extension.Equals(".jpeg", StringComparison.OrdinalIgnoreCase))
                                                        .OrderByDescending(f => f.LastWriteTimeUtc)
                                                        .Take(1000))
                            {
                                string path = file.FullName;
                                if (seenPaths.Add(path))
                                {
                                    string fileName = Path.GetFileNameWithoutExtension(path);
                                    // The session id is the file name minus a case-insensitive
                                    // "print_" prefix: "print_abc.png" gives "abc", while
                                    // "abc.png" is taken whole.
                                    string sessionId = fileName.StartsWith("print_", StringComparison.OrdinalIgnoreCase) ? fileName.Substring("print_".Length) : fileName;
                                    // Sessions without counted originals get 0.
                                    int rawCount = rawCounts.GetValueOrDefault(sessionId, 0);

                                    // Look for video file alongside
                                    string? vidPath = null;
                                    // Unlike the live frame, the file-name candidates are tried
                                    // before the session record's VideoPath, which is the last
                                    // resort and must exist on disk.
                                    string backupVid1 = Path.Combine(_sessionStore.PrintsDirectory, $"Video_{sessionId}.mp4");
                                    string backupVid1Low = Path.Combine(_sessionStore.PrintsDirectory, $"video_{sessionId}.mp4");
                                    string backupVid2 = Path.Combine(_sessionStore.EventDataRoot, $"Video_{sessionId}.mp4");
                                    string backupVid2Low = Path.Combine(_sessionStore.EventDataRoot, $"video_{sessionId}.mp4");
                                    if (File.Exists(backupVid1)) vidPath = backupVid1;
                                    else if (File.Exists(backupVid1Low)) vidPath = backupVid1Low;
                                    else if (File.Exists(backupVid2)) vidPath = backupVid2;
                                    else if (File.Exists(backupVid2Low)) vidPath = backupVid2Low;

                                    // The record may be absent; every read below goes through ?.,
                                    // so a missing record leaves printer index 0 and template and
                                    // paper size null.
                                    var session = _sessionStore.GetSession(sessionId);
                                    if (string.IsNullOrEmpty(vidPath))
                                    {
                                        // Try session record
                                        if (!string.IsNullOrEmpty(session?.VideoPath) && File.Exists(session.VideoPath))
                                        {
                                            vidPath = session.VideoPath;
                                        }
                                    }

                                    int printerIdx = session?.PrinterIndex ?? 0;
                                    string? tId = session?.TemplateId;
                                    string? pSize = session?.PaperSize;

                                    // The template lookup by id is case-insensitive and prefers
                                    // the active template cards over the full template list; a
                                    // positive PrinterIndex on the template wins, else 2 or 1 from
                                    // IsA4Template.
                                    if (printerIdx <= 0 && !string.IsNullOrEmpty(tId))
                                    {
                                        var tDef = activeTemplatesSnapshot.FirstOrDefault(t => string.Equals(t.Id, tId, StringComparison.OrdinalIgnoreCase)) 
                                                   ?? allTemplatesSnapshot.FirstOrDefault(t => string.Equals(t.Id, tId, StringComparison.OrdinalIgnoreCase));
                                        if (tDef != null)
                                        {
                                            printerIdx = tDef.PrinterIndex > 0 ? tDef.PrinterIndex : (IsA4Template(tDef) ? 2 : 1);
                                        }
                                    }

                                    // Last fallback: the image itself decides through
                                    // IsA4ImageFile, so every frame ends up with a positive
                                    // printer index.
                                    if (printerIdx <= 0)
                                    {
                                        printerIdx = IsA4ImageFile(path) ? 2 : 1;
                                    }

                                    // InitialRawCount carries the count from the originals scan,
                                    // while RawShots is left for EnsureSessionRawShotsLoaded to
                                    // fill on demand.
                                    items.Add(new GallerySessionItem
                                    {
                                        SessionId = sessionId,
                                        FramePath = path,
                                        DisplayTime = file.LastWriteTime.ToString("HH:mm:ss - dd/MM/yyyy"),
                                        IsPortrait = false,
                                        InitialRawCount = rawCount,
                                        VideoPath = vidPath,
                                        PrinterIndex = printerIdx,
                                        TemplateId = tId,
                                        PaperSize = pSize
                                    });
                                }
                            }
                        }
                        catch { }
                    }

                    // Index legacy composites
                    if (items.Count == 0 && Directory.Exists(_sessionStore.EventDataRoot))
                    {
                        // Runs only when neither the live session nor the prints folder produced a
                        // frame. The name filter here is case-sensitive, so "print_" or
                        // "composite" must match exactly, and at most the 500 newest matches are
                        // taken.
                        try
                        {
                            var dirInfo = new DirectoryInfo(_sessionStore.EventDataRoot);
                            foreach (var file in dirInfo.EnumerateFiles("*.*", SearchOption.TopDirectoryOnly)
                                                        .Where(x => (x.Name.StartsWith("print_") || x.Name.Contains("composite")) &&
                                                                    (x.Extension.Equals(".png", StringComparison.OrdinalIgnoreCase) ||
                                                                     x.Extension.Equals(".jpg", StringComparison.OrdinalIgnoreCase) ||
                                                                     x.Extension.Equals(".jpeg", StringComparison.OrdinalIgnoreCase)))
                                                        .OrderByDescending(x => x.LastWriteTimeUtc)
                                                        .Take(500))
                            {
                                string path = file.FullName;
                                if (seenPaths.Add(path))
                                {
                                    string fileName = Path.GetFileNameWithoutExtension(path);
                                    // Uses the same id rule as the prints folder, so a name such
                                    // as "x_composite" is used whole as the session id.
                                    string sessionId = fileName.StartsWith("print_", StringComparison.OrdinalIgnoreCase) ? fileName.Substring("print_".Length) : fileName;

                                    string? vidPath = null;
                                    string backupVid1 = Path.Combine(_sessionStore.PrintsDirectory, $"Video_{sessionId}.mp4");
                                    string backupVid1Low = Path.Combine(_sessionStore.PrintsDirectory, $"video_{sessionId}.mp4");
                                    string backupVid2 = Path.Combine(_sessionStore.EventDataRoot, $"Video_{sessionId}.mp4");
                                    string backupVid2Low = Path.Combine(_sessionStore.EventDataRoot, $"video_{sessionId}.mp4");
                                    if (File.Exists(backupVid1)) vidPath = backupVid1;
                                    else if (File.Exists(backupVid1Low)) vidPath = backupVid1Low;
                                    else if (File.Exists(backupVid2)) vidPath = backupVid2;
                                    else if (File.Exists(backupVid2Low)) vidPath = backupVid2Low;

                                    var session = _sessionStore.GetSession(sessionId);
                                    if (string.IsNullOrEmpty(vidPath))
                                    {
                                        if (!string.IsNullOrEmpty(session?.VideoPath) && File.Exists(session.VideoPath))
                                        {
                                            vidPath = session.VideoPath;
                                        }
                                    }

                                    int printerIdx = session?.PrinterIndex ?? 0;
                                    string? tId = session?.TemplateId;
                                    string? pSize = session?.PaperSize;

                                    if (printerIdx <= 0 && !string.IsNullOrEmpty(tId))
                                    {
                                        var tDef = activeTemplatesSnapshot.FirstOrDefault(t => string.Equals(t.Id, tId, StringComparison.OrdinalIgnoreCase)) 
                                                   ?? allTemplatesSnapshot.FirstOrDefault(t => string.Equals(t.Id, tId, StringComparison.OrdinalIgnoreCase));
                                        if (tDef != null)
                                        {
                                            printerIdx = tDef.PrinterIndex > 0 ? tDef.PrinterIndex : (IsA4Template(tDef) ? 2 : 1);
                                        }
                                    }

                                    if (printerIdx <= 0)
                                    {
                                        printerIdx = IsA4ImageFile(path) ? 2 : 1;
                                    }

                                    // No InitialRawCount is set for these frames, and their video
                                    // and printer index follow the same fallbacks as the prints
                                    // folder.
                                    items.Add(new GallerySessionItem
                                    {
                                        SessionId = sessionId,
                                        FramePath = path,
                                        DisplayTime = file.LastWriteTime.ToString("HH:mm:ss - dd/MM/yyyy"),
                                        IsPortrait = false,
                                        VideoPath = vidPath,
                                        PrinterIndex = printerIdx,
                                        TemplateId = tId,
                                        PaperSize = pSize
                                    });
                                }
                            }
                        }
                        catch { }
                    }

                    // Order of the result: the live frame, then prints newest first, or composites
                    // from the event data folder newest first only when the list was still empty.
                    return items;
                });


                // Runs after the await in the click handler's context, so the bound collections
                // are changed on the UI thread.
                foreach (var item in results)
                {
                    RecentSessionFrames.Add(item);
                }
                RebuildRecentSessionRows();

                // Prewarm first 15 composite images
                GalleryThumbnailManager.Prewarm(results.Take(15).Select(f => f.FramePath), 240);

                // Null when the list is empty; otherwise this is the live frame whenever one was
                // found.
                SelectedGalleryFrame = RecentSessionFrames.FirstOrDefault();
                UpdateActiveGalleryPreview();
            }
            catch (Exception ex)
            {
                // Reached for failures outside the guarded folder scans, for example in the
                // live-frame step or while filling the collections; the modal was already marked
                // open before this point.
                ShowNonBlockingWarning($"Không thể mở album ảnh: {ex.Message}", "Lỗi");
            }
            finally
            {
                // Runs on every exit path, so a failed load never blocks the next click.
                Interlocked.Exchange(ref _isLoadingRecentAlbum, 0);
            }
        }

        /// <summary>
        /// Fills frame.RawShots from the originals folder on first use and caches the list on the
        /// frame. A frame that already has shots, such as the live frame, is returned untouched,
        /// and a missing originals folder leaves it as it was. It runs on the calling thread and
        /// reads the disk.
        /// </summary>
        private void EnsureSessionRawShotsLoaded(GallerySessionItem frame)
        {
            if (frame.RawShots != null && frame.RawShots.Count > 0)
                return;

            if (!Directory.Exists(_sessionStore.OriginalsDirectory))
                return;

            string sessionId = frame.SessionId;
            // Matches every file in any subfolder whose name starts with orig_ plus the session
            // id and then a non-alphanumeric character, then keeps only jpg, jpeg and png files.
            var rawFiles = Directory.EnumerateFiles(_sessionStore.OriginalsDirectory, $"orig_{sessionId}*.*", SearchOption.AllDirectories)
                                    .Where(f => f.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) ||
                                                  f.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase) ||
                                                  f.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
                                    .Where(f => !char.IsLetterOrDigit(Path.GetFileName(f)[$"orig_{sessionId}".Length]))
                                    .ToList();

            var shotsDict = new Dictionary<int, List<string>>();
            // Files without a _shotN number get 1, 2, 3 and so on, in enumeration order, from one
            // shared counter.
            int fallbackIdx = 1;
            foreach (var f in rawFiles)
            {
                string fName = Path.GetFileNameWithoutExtension(f);
                if (fName.Contains("_preview", StringComparison.OrdinalIgnoreCase) || fName.Contains("_smooth", StringComparison.OrdinalIgnoreCase) || fName.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase))
                    continue;

                var shotMatch = System.Text.RegularExpressions.Regex.Match(fName, @"_shot(\d+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                int shotIdx;
                if (shotMatch.Success && int.TryParse(shotMatch.Groups[1].Value, out var idx))
                {
                    shotIdx = idx;
                }
                else
                {
                    shotIdx = fallbackIdx++;
                }

                // Groups every variant of one shot index, so retouched, full-size and other copies
                // compete below for that shot's single entry.
                if (!shotsDict.TryGetValue(shotIdx, out var list))
                {
                    list = new List<string>();
                    shotsDict[shotIdx] = list;
                }
                list.Add(f);
            }

            var result = new List<GalleryPhotoItem>();
            foreach (var grp in shotsDict.OrderBy(x => x.Key))
            {
                int shotIdx = grp.Key;
                var allFilesInShot = grp.Value;

                // Choice per shot: a file with _retouched in its path, else one inside a "full"
                // folder, else the first found. For example, a group holding
                // small/orig_s_shot1.jpg and full/orig_s_shot1.jpg picks the full/ copy.
                string? printFile = allFilesInShot.FirstOrDefault(f => f.Contains("_retouched", StringComparison.OrdinalIgnoreCase))
                                    ?? allFilesInShot.FirstOrDefault(f => f.Replace('\\', '/').Contains("/full/"))
                                    ?? allFilesInShot.FirstOrDefault();

                if (printFile != null)
                {
                    // A non-retouched pick is swapped for the beauty-filter result only when that
                    // result exists and its path carries _retouched.
                    if (!printFile.Contains("_retouched", StringComparison.OrdinalIgnoreCase))
                    {
                        string rCachePath = LandaLor.Services.BeautyFilterService.GetProcessedOrOriginal(printFile);
                        if (!string.IsNullOrEmpty(rCachePath) && File.Exists(rCachePath) && rCachePath.Contains("_retouched", StringComparison.OrdinalIgnoreCase))
                        {
                            printFile = rCachePath;
                        }
                    }

                    // Reads only the first frame's pixel size; files that fail to open or decode
                    // are treated as landscape. FileShare.ReadWrite lets the open succeed while
                    // another handle has the file open for writing.
                    bool isPort = false;
                    try
                    {
                        using var fs = new FileStream(printFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                        var dec = BitmapDecoder.Create(fs, BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.OnLoad);
                        if (dec.Frames.Count > 0)
                        {
                            var bf = dec.Frames[0];
                            isPort = bf.PixelHeight > bf.PixelWidth;
                        }
                    }
                    catch { }

                    result.Add(new GalleryPhotoItem
                    {
                        FilePath = printFile,
                        OriginalPhotoPath = printFile,
                        CompositePath = frame.FramePath,
                        DisplayTime = File.GetLastWriteTime(printFile).ToString("HH:mm:ss - dd/MM/yyyy"),
                        Title = $"Ảnh #{shotIdx}",
                        IsOriginalPhoto = true,
                        IsPortrait = isPort,
                        SessionId = sessionId,
                        ShotIndex = shotIdx
                    });
                }
            }

            // The list is sorted by shot number and stored on the frame, so later calls return at
            // the first check. An empty list is stored too, and it is reloaded next time because
            // that check needs Count > 0.
            frame.RawShots = result.OrderBy(s => s.ShotIndex).ToList();
        }

        /// <summary>
        /// Switches to the raw-shot view for the selected frame; it does nothing without a
        /// selection, and shows an information box instead when no originals are found.
        /// </summary>
        public void EnterGalleryRawShots_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedGalleryFrame == null) return;

            EnsureSessionRawShotsLoaded(SelectedGalleryFrame);

            if (SelectedGalleryFrame.RawShots == null || SelectedGalleryFrame.RawShots.Count == 0)
            {
                MessageBox.Show("Khung ảnh này không tìm thấy ảnh gốc trong thư mục lưu trữ.", "Thông báo", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The bound list is cleared first, so shots from an earlier frame never remain.
            CurrentFrameRawShots.Clear();
            foreach (var s in SelectedGalleryFrame.RawShots)
                CurrentFrameRawShots.Add(s);
            RebuildCurrentFrameRawShotRows();

            // Prewarm clicked frame's raw shots
            GalleryThumbnailManager.Prewarm(CurrentFrameRawShots.Select(s => s.EffectivePrintPath), 260);

            // Flipping the flag last raises the view and header notifications after the shot list,
            // selection and angle are already in place.
            SelectedGalleryRawShot = CurrentFrameRawShots.FirstOrDefault();
            GalleryPhotoDisplayAngle = 0;
            IsGalleryViewingRawShots = true;
        }

        /// <summary>
        /// Any failure is swallowed, and the previous start point stays in place.
        /// </summary>
        private void GalleryCard_PreviewTouchDown(object? sender, TouchEventArgs e)
        {
            try
            {
                // Measured against the window, so a card scrolling under the finger still counts
                // as movement.
                _galleryCardTouchDownPos = e.GetTouchPoint(this).Position;
            }
            catch { }
        }

        private void GalleryCard_TouchMove(object? sender, TouchEventArgs e)
        {
            try
            {
                if (_galleryCardTouchDownPos.HasValue)
                {
                    var curr = e.GetTouchPoint(this).Position;
                    // Example: down at (100, 200) and now at (105, 215); Y moved 15, which is more
                    // than 10, so the start point is dropped and the later touch up selects
                    // nothing.
                    if (Math.Abs(curr.X - _galleryCardTouchDownPos.Value.X) > 10 || Math.Abs(curr.Y - _galleryCardTouchDownPos.Value.Y) > 10)
                    {
                        _galleryCardTouchDownPos = null;
                    }
                }
            }
            catch { }
        }

        private void GalleryCard_PreviewMouseDown(object? sender, MouseButtonEventArgs e)
        {
            try
            {
                // Recorded for every mouse button press on the card.
                _galleryCardMouseDownPos = e.GetPosition(this);
            }
            catch { }
        }

        /// <summary>
        /// Selects the card's frame on mouse release; when no press position was recorded, the
        /// distance check is skipped and the frame is selected anyway.
        /// </summary>
        public void GalleryFrameCard_Click(object? sender, MouseButtonEventArgs e)
        {
            // Scroll-aware tap check: if mouse moved during press (scroll drag), discard this 'click'
            if (_galleryCardMouseDownPos.HasValue)
            {
                var currPos = e.GetPosition(this);
                // Same threshold as the touch path: a press at (50, 50) and a release at (58, 61)
                // move 11 on Y, so the release is discarded as a drag.
                if (Math.Abs(currPos.X - _galleryCardMouseDownPos.Value.X) > 10 || Math.Abs(currPos.Y - _galleryCardMouseDownPos.Value.Y) > 10)
                {
                    _galleryCardMouseDownPos = null; // Consumed/Cleared as a scroll drag
                    return;
                }
                _galleryCardMouseDownPos = null; // Consumed as a tap
            }

            // This handles PC Mouse clicks since touch clicks are processed in TouchUp
            if (sender is FrameworkElement fe && fe.DataContext is GallerySessionItem item)
            {
                SelectedGalleryFrame = item;
            }
        }

        /// <summary>
        /// Touch selection happens only here, and only when the start point survived TouchMove; the
        /// point is cleared first, so the same press cannot select twice.
        /// </summary>
        public void GalleryFrameCard_TouchUp(object? sender, TouchEventArgs e)
        {
            if (!_galleryCardTouchDownPos.HasValue) return;
            _galleryCardTouchDownPos = null;

            // If TouchDown had a valid start point, treat it as a valid tap and select the frame
            if (sender is FrameworkElement fe && fe.DataContext is GallerySessionItem item)
            {
                SelectedGalleryFrame = item;
            }
        }
    }
}
