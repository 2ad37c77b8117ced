/*
 * Loads templates and printer profiles at startup, then loads the saved events, corrects their
 * statuses and rebuilds the two event lists the window shows. _allEvents is the master list.
 * Events (catalog order, set by the chosen filter and sort) and FilteredEvents (dashboard order,
 * set by the status filter) are rebuilt from AllCatalogEvents, and SelectedEvent drives the
 * dashboard. Dashboard numbers come from RefreshDashboardRealData, which scans the session folders
 * on a worker thread, builds one snapshot and applies it on the UI thread only if no newer refresh
 * or selection change has happened since. The rest handles navigation, the overtime reset and the
 * create-event modal, whose template/clone tabs are computed properties raised from a few setters.
 * LoadProfiles must run before LoadEvents because the event repository resolves templates from the
 * Templates collection.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Printing;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;
using QRCoder;
using MediaBrush = System.Windows.Media.Brush;
using MediaColor = System.Windows.Media.Color;
using MediaColorConverter = System.Windows.Media.ColorConverter;
using MediaFontFamily = System.Windows.Media.FontFamily;
using MediaPoint = System.Windows.Point;
using MediaPen = System.Windows.Media.Pen;
using MediaRectangle = System.Windows.Shapes.Rectangle;
using MediaWindowState = System.Windows.WindowState;
using DrawingBrush = System.Drawing.Brush;
using DrawingBrushes = System.Drawing.Brushes;
using DrawingColor = System.Drawing.Color;
using DrawingColorTranslator = System.Drawing.ColorTranslator;
using DrawingGraphics = System.Drawing.Graphics;
using DrawingImage = System.Drawing.Image;
using DrawingPen = System.Drawing.Pen;
using DrawingPoint = System.Drawing.Point;
using DrawingSize = System.Drawing.Size;
using DrawingStringAlignment = System.Drawing.StringAlignment;
using DrawingStringFormat = System.Drawing.StringFormat;
using SystemDataFormats = System.Windows.DataFormats;
using SystemDataObject = System.Windows.DataObject;
using SystemDragDrop = System.Windows.DragDrop;
using SystemDragEventArgs = System.Windows.DragEventArgs;
using SystemDragDropEffects = System.Windows.DragDropEffects;
using SystemMouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using SystemMouseEventArgs = System.Windows.Input.MouseEventArgs;
using SystemOpenFileDialog = Microsoft.Win32.OpenFileDialog;

namespace LandaLor
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Startup loader: fills Templates first, because LoadEvents passes Templates to the event
        /// repository. It then sorts printer profiles into the two lists, guarantees one selected
        /// profile in each, and finally loads events.
        /// </summary>
        private void LoadProfiles()
        {
            // Templates is appended to, not cleared, so it holds whatever was already there plus
            // every template the repository returns.
            foreach (LandaLor.Models.TemplateDefinition template in _templateRepository.Load())
            {
                Templates.Add(template);
            }

            // Template cards are rebuilt only after every template has been added, so they reflect
            // the full set.
            RebuildTemplateCards();
            // The split is by Role alone. "Primary", in any letter case, goes to DnpProfiles;
            // every other role value goes to EpsonProfiles.
            foreach (LandaLor.Models.PrinterProfile printer in new LandaLor.Services.PrinterProfileRepository().Load())
            {
                if (printer.Role.Equals("Primary", StringComparison.OrdinalIgnoreCase))
                {
                    DnpProfiles.Add(printer);
                }
                else
                {
                    EpsonProfiles.Add(printer);
                }
            }

            // FirstOrDefault gives null when a list is empty, which is what triggers the built-in
            // defaults below.
            SelectedDnpProfile = DnpProfiles.FirstOrDefault();
            SelectedEpsonProfile = EpsonProfiles.FirstOrDefault();
            // With no primary profile loaded, a default 6x4, 300 dpi profile is created. It is
            // also added to DnpProfiles so the selection is an item of the list the user picks
            // from.
            if (SelectedDnpProfile == null)
            {
                SelectedDnpProfile = new LandaLor.Models.PrinterProfile
                {
                    Id = "primary-photo-printer",
                    Name = "Máy in chính 1 (DNP / Ảnh 4x6)",
                    Role = "Primary",
                    PaperSize = "6x4",
                    Dpi = 300
                };
                DnpProfiles.Add(SelectedDnpProfile);
            }

            // The secondary fallback is an A4, 300 dpi profile, added to EpsonProfiles for the
            // same reason as the primary one.
            if (SelectedEpsonProfile == null)
            {
                SelectedEpsonProfile = new LandaLor.Models.PrinterProfile
                {
                    Id = "secondary-photo-printer",
                    Name = "Máy in phụ 2 (Epson / Báo cáo / Dự phòng)",
                    Role = "Secondary",
                    PaperSize = "A4",
                    Dpi = 300
                };
                EpsonProfiles.Add(SelectedEpsonProfile);
            }

            // After the fallback the secondary selection is never null here, so this only fills a
            // blank paper size on a loaded profile. A loaded primary profile with a blank paper
            // size is left as it is.
            if (SelectedEpsonProfile != null && string.IsNullOrWhiteSpace(SelectedEpsonProfile.PaperSize))
            {
                SelectedEpsonProfile.PaperSize = "A4";
            }

            // These refreshes run after both selections exist. LoadEvents comes next so events see
            // the selected printers, and the property notification comes last.
            RefreshInstalledWindowsPrintersList();
            RefreshPrintColorPreview();
            LoadEvents();
            NotifyPrintingRedesignProperties(false);
        }

        /// <summary>
        /// Reloads every event from the repository, installs the completion check used by
        /// CloudSyncService, and corrects stale "Đang chạy" statuses. It saves only if a status
        /// changed, then rebuilds the lists with nothing selected.
        /// </summary>
        private void LoadEvents()
        {
            // The predicate reads _allEvents each time it runs, so it always sees the current
            // list, including after later reloads. It matches by Id or Name, ignoring case, and
            // the first match wins. With no match it returns false. A match counts as completed
            // when either flag is set or Status is one of the two ended texts.
            LandaLor.Services.CloudSyncService.IsEventCompletedPredicate = (string eventIdOrName) =>
            {
                LandaLor.Models.EventDefinition eventDef = _allEvents.FirstOrDefault(e => e.Id.Equals(eventIdOrName, StringComparison.OrdinalIgnoreCase) || e.Name.Equals(eventIdOrName, StringComparison.OrdinalIgnoreCase));
                return eventDef != null && (eventDef.IsCompleted || eventDef.IsFinished || eventDef.Status.Equals("Đã hoàn thành", StringComparison.OrdinalIgnoreCase) || eventDef.Status.Equals("Đã kết thúc", StringComparison.OrdinalIgnoreCase));
            };
            // The same list instance is cleared and refilled rather than replaced, so the
            // predicate above and any other reader of _allEvents keep seeing live data.
            _allEvents.Clear();
            _allEvents.AddRange(_eventRepository.Load(Templates));
            LoadEventTemplates();
            // Today is taken once so every event in the loop is compared against the same date,
            // even across midnight.
            DateTime today = DateTime.Today;

            bool hasRunning = false;
            bool changed = false;
            foreach (LandaLor.Models.EventDefinition eventDef in _allEvents)
            {
                // Tự động kích hoạt trạng thái Đã kết thúc theo thời gian thực hoặc trạng thái hoàn thành chủ động
                if (eventDef.EventDate.Date < today || eventDef.IsFinished)
                {
                    // Only events still marked "Đang chạy" are moved to "Đã kết thúc". A past or
                    // finished event with any other status keeps it.
                    if (eventDef.Status.Equals("Đang chạy", StringComparison.OrdinalIgnoreCase))
                    {
                        eventDef.Status = "Đã kết thúc";
                        changed = true;
                    }
                }
                else if (eventDef.Status.Equals("Đang chạy", StringComparison.OrdinalIgnoreCase))
                {
                    // Only the first current "Đang chạy" event in load order keeps that status.
                    // For example, if three events dated today all say "Đang chạy", the first
                    // stays running and the other two become "Sắp diễn ra".
                    if (hasRunning)
                    {
                        eventDef.Status = "Sắp diễn ra";
                        changed = true;
                    }
                    else
                    {
                        hasRunning = true;
                    }
                }
            }

            // Writing only on change avoids rewriting the events file on every load when nothing
            // was corrected.
            if (changed)
            {
                _eventRepository.Save(_allEvents);
            }

            RebuildEventList();
            // RebuildEventList may have selected the first event; this clears it so the window
            // starts with no event selected after a load.
            SelectedEvent = null;

            RefreshBackupCenterEvents();
        }

        /// <summary>
        /// Writes all events from any thread. The list is copied on the dispatcher thread, where
        /// _allEvents is changed, and the lock keeps two saves from running at once.
        /// </summary>
        private void SaveEvents()
        {
            // Invoke blocks a worker thread until the UI thread has made the copy, so the copy is
            // never taken while the UI is modifying the list.
            List<LandaLor.Models.EventDefinition> snapshot = base.Dispatcher.CheckAccess()
                ? _allEvents.ToList()
                : base.Dispatcher.Invoke(() => _allEvents.ToList());

            lock (_eventsSaveLock)
            {
                _eventRepository.Save(snapshot);
            }
        }

        /// <summary>
        /// Rebuilds two collections from AllCatalogEvents. Events uses EventSearchText,
        /// SelectedEventFilter and SelectedEventSort. FilteredEvents uses EventSearchText,
        /// EventFilterStatus and a fixed newest-first order. The selection is then restored by Id
        /// where possible.
        /// </summary>
        private void RebuildEventList()
        {
            // The Id is captured before Events is cleared, because clearing a bound list can
            // change SelectedEvent.
            string previouslySelectedId = SelectedEvent?.Id;

            IEnumerable<LandaLor.Models.EventDefinition> source = AllCatalogEvents;
            if (!string.IsNullOrWhiteSpace(EventSearchText))
            {
                // The catalog search is a case-insensitive substring match on name or location
                // only.
                source = source.Where((LandaLor.Models.EventDefinition eventDefinition) => eventDefinition.Name.Contains(EventSearchText, StringComparison.OrdinalIgnoreCase) || eventDefinition.Location.Contains(EventSearchText, StringComparison.OrdinalIgnoreCase));
            }

            // "Tất cả" shows everything and "Đã lưu trữ" shows only archived events. Any other
            // value, including an unknown one, shows only events that are not archived.
            IEnumerable<LandaLor.Models.EventDefinition> filtered = SelectedEventFilter switch
            {
                "Tất cả" => source,
                "Đã lưu trữ" => source.Where((LandaLor.Models.EventDefinition eventDefinition) => eventDefinition.IsArchived),
                _ => source.Where((LandaLor.Models.EventDefinition eventDefinition) => !eventDefinition.IsArchived),
            };

            // Both "Cũ nhất" labels give the same order: oldest effective date first, then
            // earliest creation. Any unlisted value, including the default, gives newest effective
            // date first, then newest creation.
            IOrderedEnumerable<LandaLor.Models.EventDefinition> sorted = (SelectedEventSort switch
            {
                "Tên A-Z" => filtered.OrderBy((LandaLor.Models.EventDefinition eventDefinition) => eventDefinition.Name),
                "Tên Z-A" => filtered.OrderByDescending((LandaLor.Models.EventDefinition eventDefinition) => eventDefinition.Name),
                "Tạo mới nhất" => filtered.OrderByDescending((LandaLor.Models.EventDefinition eventDefinition) => eventDefinition.CreatedAt),
                "Mới cập nhật" => filtered.OrderByDescending((LandaLor.Models.EventDefinition eventDefinition) => eventDefinition.UpdatedAt),
                "Cũ nhất (theo ngày tổ chức)" => filtered.OrderBy((LandaLor.Models.EventDefinition eventDefinition) => eventDefinition.GetEffectiveEventDateTime()).ThenBy((LandaLor.Models.EventDefinition eventDefinition) => eventDefinition.CreatedAt),
                "Cũ nhất" => filtered.OrderBy((LandaLor.Models.EventDefinition eventDefinition) => eventDefinition.GetEffectiveEventDateTime()).ThenBy((LandaLor.Models.EventDefinition eventDefinition) => eventDefinition.CreatedAt),
                _ => filtered.OrderByDescending((LandaLor.Models.EventDefinition eventDefinition) => eventDefinition.GetEffectiveEventDateTime()).ThenByDescending((LandaLor.Models.EventDefinition eventDefinition) => eventDefinition.CreatedAt),
            });

            // Nothing has been enumerated yet. The filter and sort run once, when the loop below
            // walks the sequence.
            filtered = sorted;

            // The bound collection is cleared and refilled in place, so the same instance stays
            // attached to the UI.
            Events.Clear();
            foreach (LandaLor.Models.EventDefinition eventDefinition in filtered)
            {
                Events.Add(eventDefinition);
            }

            FilteredEvents.Clear();
            IEnumerable<LandaLor.Models.EventDefinition> filteredForDashboard = AllCatalogEvents;
            if (!string.IsNullOrWhiteSpace(EventSearchText))
            {
                // Unlike the catalog search, the dashboard search also matches CustomerName.
                filteredForDashboard = filteredForDashboard.Where((LandaLor.Models.EventDefinition e) => e.Name.Contains(EventSearchText, StringComparison.OrdinalIgnoreCase) || e.Location.Contains(EventSearchText, StringComparison.OrdinalIgnoreCase) || e.CustomerName.Contains(EventSearchText, StringComparison.OrdinalIgnoreCase));
            }

            // Each status family accepts two texts that map to the IsRunning, IsUpcoming or
            // IsFinished flags. Any other status text is matched literally against Status,
            // ignoring case.
            if (EventFilterStatus != "Tất cả")
            {
                if (EventFilterStatus.Equals("Đang chạy", StringComparison.OrdinalIgnoreCase))
                {
                    filteredForDashboard = filteredForDashboard.Where((LandaLor.Models.EventDefinition e) => e.IsRunning);
                }
                else if (EventFilterStatus.Equals("Sắp diễn ra", StringComparison.OrdinalIgnoreCase) || EventFilterStatus.Equals("Sắp tới", StringComparison.OrdinalIgnoreCase))
                {
                    filteredForDashboard = filteredForDashboard.Where((LandaLor.Models.EventDefinition e) => e.IsUpcoming);
                }
                else if (EventFilterStatus.Equals("Đã hoàn thành", StringComparison.OrdinalIgnoreCase) || EventFilterStatus.Equals("Đã kết thúc", StringComparison.OrdinalIgnoreCase))
                {
                    filteredForDashboard = filteredForDashboard.Where((LandaLor.Models.EventDefinition e) => e.IsFinished);
                }
                else
                {
                    filteredForDashboard = filteredForDashboard.Where((LandaLor.Models.EventDefinition e) => e.Status.Equals(EventFilterStatus, StringComparison.OrdinalIgnoreCase));
                }
            }

            // The dashboard order never follows SelectedEventSort. It is always newest effective
            // date first, then newest creation.
            IOrderedEnumerable<LandaLor.Models.EventDefinition> sortedForDashboard = filteredForDashboard.OrderByDescending((LandaLor.Models.EventDefinition e) => e.GetEffectiveEventDateTime()).ThenByDescending((LandaLor.Models.EventDefinition e) => e.CreatedAt);
            foreach (LandaLor.Models.EventDefinition eventDefinition in sortedForDashboard)
            {
                FilteredEvents.Add(eventDefinition);
            }

            // Raised here so bindings read the counts again after both lists have been refilled.
            OnPropertyChanged("CountAllEvents");
            OnPropertyChanged("CountRunningEvents");
            OnPropertyChanged("CountUpcomingEvents");
            OnPropertyChanged("CountFinishedEvents");
            // An empty catalog list leaves nothing to select, so the selection is cleared and the
            // restore step is skipped.
            if (Events.Count == 0)
            {
                SelectedEvent = null;
                return;
            }

            // The old selection is found again by Id. If it has been filtered out or deleted, the
            // first visible event is chosen instead. For example, searching a word that excludes
            // the selected event moves the selection to the top row.
            SelectedEvent = Events.FirstOrDefault((LandaLor.Models.EventDefinition eventDefinition) => eventDefinition.Id == previouslySelectedId) ?? Events.FirstOrDefault();
        }
        /// <summary>
        /// Debounce: restarting the timer means a burst of calls produces a single tick, one
        /// interval after the last call.
        /// </summary>
        private void RequestAutoSaveEvents()
        {
            _autoSaveTimer.Stop();
            _autoSaveTimer.Start();
        }

        /// <summary>
        /// May be called from a non-UI thread, so the work is posted to the dispatcher. The share
        /// is credited to whichever event is selected when the post runs. With no event selected
        /// the access is not counted.
        /// </summary>
        private void OnSharePageAccessed(string sessionId)
        {
            base.Dispatcher.InvokeAsync(() =>
            {
                if (SelectedEvent != null)
                {
                    SelectedEvent.ShareCount++;
                    RequestAutoSaveEvents();
                    AddRealActivity("Khách tải ảnh qua QR", "📱", "Phiên #" + sessionId + " đã được tải về", "#10B981");
                }
            });
        }

        /// <summary>
        /// Newest entry goes to the top and the list is trimmed to five, so a sixth insert drops
        /// the oldest. hexColor must be a colour string that MediaColorConverter can parse.
        /// </summary>
        private void AddRealActivity(string title, string icon, string detail, string hexColor)
        {
            base.Dispatcher.InvokeAsync(() =>
            {
                RecentActivities.Insert(0, new LandaLor.Models.TimelineActivityItem
                {
                    Title = title,
                    TimeAgo = "Vừa xong",
                    Icon = icon,
                    Detail = detail,
                    IconBrush = new SolidColorBrush((MediaColor)MediaColorConverter.ConvertFromString(hexColor))
                });
                while (RecentActivities.Count > 5)
                {
                    RecentActivities.RemoveAt(RecentActivities.Count - 1);
                }
            });
        }

        /// <summary>
        /// Coarse relative time. Under one minute, including future times that give a negative
        /// span, it returns "Vừa xong". For example, 90 minutes ago gives "1 giờ trước", and 30
        /// hours ago falls through to a day/month plus time stamp.
        /// </summary>
        private static string FormatTimeAgo(DateTime dt)
        {
            TimeSpan span = DateTime.Now - dt;
            if (span.TotalMinutes < 1)
            {
                return "Vừa xong";
            }
            if (span.TotalMinutes < 60)
            {
                return $"{(int)span.TotalMinutes} phút trước";
            }
            if (span.TotalHours < 24)
            {
                return $"{(int)span.TotalHours} giờ trước";
            }
            return dt.ToString("dd/MM HH:mm");
        }

        /// <summary>
        /// Numbers the dashboard refreshes; only the newest one applies its result.
        /// </summary>
        private int _dashboardRefreshId;
        
        /// <summary>
        /// Recomputes the dashboard for one event. Session folders are scanned on a worker thread
        /// into one snapshot, which is applied on the UI thread only if this is still the latest
        /// refresh and the event is still selected. A null event just clears the activity list and
        /// the chart.
        /// </summary>
        private void RefreshDashboardRealData(LandaLor.Models.EventDefinition eventDef)
        {
            if (eventDef == null)
            {
                RecentActivities.Clear();
                HourlyCaptureChart.Clear();
                return;
            }
            // Each call takes a new generation number. The apply step compares it with the current
            // value so only the newest refresh writes to the UI.
            int currentId = Interlocked.Increment(ref _dashboardRefreshId);
            string eventId = eventDef.Id;
            // The session root is configured before OriginalsDirectory is read, so the scan uses
            // the current location.
            ConfigureSessionRoot();
            string origDir = _sessionStore.OriginalsDirectory;
            // These event fields are copied on the calling thread so the scan uses the values as
            // they were when the refresh started.
            bool isBookingTimeLimit = eventDef.IsBookingTimeLimitEnabled;
            string startTime = eventDef.BookingStartTime;
            string endTime = eventDef.BookingEndTime;
            DateTime? countersResetAtUtc = eventDef.CountersResetAtUtc;

            Task.Run(() =>
            {
                // BuildSnapshot only invokes the lambda. The generic call lets the lambda return
                // an anonymous type that the apply step can read as res. C# infers one type for T,
                // so every return inside must use the same member names, order and types.
                var res = BuildSnapshot(() =>
                {
                    try
                    {
                        // With no originals folder there is nothing to count: the stats are empty
                        // strings, there are no sessions and both camera names read "Không có".
                        if (!Directory.Exists(origDir))
                        {
                            return new { stats = (UploadSessions: string.Empty, UploadPhotos: string.Empty, UploadPrints: string.Empty, OvertimeChipText: string.Empty), uniqueSessions = 0, last = (PhotoboothSession)null, uniqueSessionList = (List<PhotoboothSession>)null, logos = (S1: (BitmapSource)null, S2: (BitmapSource)null), liveChart = (MaxHrVal: 0.0, MaxHrLbl: "0h", MaxHrCount: 0, MaxHrAllowed: 0), rtCamImg = (BitmapSource)null, cams = (X: "Không có", Y: "Không có") };
                        }

                        string[] dirs = Directory.GetDirectories(origDir);
                        var bag = new ConcurrentBag<LandaLor.Models.DashboardSessionRecord>();
                        // Folders are read in parallel, so results go into a ConcurrentBag. Any
                        // error in one folder is swallowed and only that folder is dropped.
                        _ = Parallel.ForEach(dirs, photoboothSessionDir =>
                        {
                            try
                            {
                                string nameOnly = System.IO.Path.GetFileName(photoboothSessionDir);
                                // A cheap first check on the folder name, done before any metadata
                                // is loaded.
                                if (!nameOnly.Contains(eventId, StringComparison.OrdinalIgnoreCase))
                                {
                                    return;
                                }

                                // When metadata loads with an EventId, that Id must equal the
                                // event's Id. Otherwise the folder name must start with the Id
                                // plus "_". For example, for event "E12", a folder "E123_x"
                                // contains "E12" but is rejected without metadata.
                                PhotoboothSession session = _sessionStore.TryLoadSession(photoboothSessionDir);
                                if (session == null || string.IsNullOrWhiteSpace(session.EventId))
                                {
                                    if (!nameOnly.StartsWith(eventId + "_", StringComparison.OrdinalIgnoreCase))
                                    {
                                        return;
                                    }
                                }
                                else if (!session.EventId.Equals(eventId, StringComparison.OrdinalIgnoreCase))
                                {
                                    return;
                                }

                                // Only PNG files count as photos. A folder with none is skipped
                                // entirely, even if it has metadata.
                                string[] files = Directory.GetFiles(photoboothSessionDir, "*.png");
                                int pCount = files.Length;
                                if (pCount == 0)
                                {
                                    return;
                                }

                                // The newest write time among the PNGs is the fallback capture
                                // time when no metadata loaded.
                                DateTime lastMod = DateTime.MinValue;
                                foreach (string f in files)
                                {
                                    DateTime mod = File.GetLastWriteTime(f);
                                    if (mod > lastMod)
                                    {
                                        lastMod = mod;
                                    }
                                }

                                DateTime captureTime = session?.CreatedAt ?? lastMod;
                                int qtyPrints = 0;
                                // The print quantity comes from the "quantity" property of
                                // receipt_data.json. A missing file, property or parse error
                                // leaves it at 0.
                                string jsonPath = System.IO.Path.Combine(photoboothSessionDir, "receipt_data.json");
                                if (File.Exists(jsonPath))
                                {
                                    try
                                    {
                                        using FileStream fs = File.Open(jsonPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                                        JsonDocument doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(jsonPath, System.Text.Encoding.UTF8));
                                        if (doc.RootElement.TryGetProperty("quantity", out System.Text.Json.JsonElement qProp))
                                        {
                                            qtyPrints = qProp.GetInt32();
                                        }
                                    }
                                    catch { }
                                }

                                bool isOvertime = false;
                                // Overtime is judged only when the booking time limit is on and
                                // both the start and end times are set.
                                if (isBookingTimeLimit && !string.IsNullOrWhiteSpace(startTime) && !string.IsNullOrWhiteSpace(endTime))
                                {
                                    // Sessions captured at or before the counter reset time are
                                    // never counted as overtime. Both sides are compared in UTC.
                                    bool ignored = countersResetAtUtc.HasValue && captureTime.ToUniversalTime() <= countersResetAtUtc.Value;
                                    if (!ignored)
                                    {
                                        // The folder name must hold a separator, eight digits, a
                                        // separator and six digits. Only the first four of the six
                                        // digits are used, as hour and minute. For example,
                                        // "…_183045" gives 18:30, which is overtime for a
                                        // 09:00–18:00 window. Exactly 18:00 is not, because both
                                        // bounds are inclusive.
                                        Match match = Regex.Match(nameOnly, "^(.*?)[_-](\\d{8})[_-](\\d{6})", RegexOptions.None, TimeSpan.FromMilliseconds(2000.0));
                                        if (match.Success)
                                        {
                                            string timeStr = match.Groups[3].Value;
                                            if (timeStr.Length == 6 && int.TryParse(timeStr.Substring(0, 2), out int h) && int.TryParse(timeStr.Substring(2, 2), out int min))
                                            {
                                                TimeSpan time = new TimeSpan(h, min, 0);
                                                // An unparsable start or end time throws here and is
                                                // caught by the per-folder catch, so that folder is
                                                // left out of every count.
                                                TimeSpan start = TimeSpan.Parse(startTime);
                                                TimeSpan end = TimeSpan.Parse(endTime);
                                                isOvertime = time < start || time > end;
                                            }
                                        }
                                    }
                                }

                                // The session Id falls back to the folder name when no metadata
                                // loaded.
                                bag.Add(new LandaLor.Models.DashboardSessionRecord(
                                    photoboothSessionDir,
                                    session?.Id ?? nameOnly,
                                    isOvertime,
                                    captureTime,
                                    pCount,
                                    qtyPrints
                                ));
                            }
                            catch { }
                        });

                        var sessionList = bag.ToList();
                        List<PhotoboothSession> uniqueSessList = null;
                        // Only when MaxPhotos is positive are sessions de-duplicated by Id,
                        // ignoring case and keeping the newest. Each is labelled "P2" if its Id
                        // starts with "G" and "P1" otherwise. The label is stored in EventCode.
                        if (eventDef.MaxPhotos > 0)
                        {
                            uniqueSessList = new List<PhotoboothSession>();
                            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                            foreach (var sess in sessionList.OrderByDescending(s => s.CreatedAt))
                            {
                                if (seen.Add(sess.Id))
                                {
                                    string label = "P" + ((sess.Id != null && sess.Id.StartsWith("G", StringComparison.OrdinalIgnoreCase)) ? "2" : "1");
                                    uniqueSessList.Add(new PhotoboothSession { Id = sess.Id, EventCode = label, CreatedAt = sess.CreatedAt });
                                }
                            }
                        }
                        // For example, 3 unique sessions with MaxPhotos 50 give "3/50". With
                        // MaxPhotos 0 the raw folder count is shown over 0.
                        string usStr = (uniqueSessList != null) ? $"{uniqueSessList.Count}/{eventDef.MaxPhotos}" : $"{sessionList.Count}/{eventDef.MaxPhotos}";
                        int totalPC = sessionList.Sum(s => s.PhotoCount);
                        // The photo limit is MaxPhotos times PhotosPerSession. For example, 12
                        // PNGs with 50 and 4 give "12/200". A MaxPhotos of 0 or less shows "∞".
                        string phStr = (eventDef.MaxPhotos > 0) ? $"{totalPC}/{eventDef.MaxPhotos * eventDef.PhotosPerSession}" : $"{totalPC}/∞";
                        int totalPrintsQty = sessionList.Sum(s => s.PrintQuantity);
                        string pStr = (eventDef.EventPrintLimit > 0) ? $"{totalPrintsQty}/{eventDef.EventPrintLimit}" : $"{totalPrintsQty}/∞";
                        // Shown as overtime sessions over all counted sessions, e.g. "2/9".
                        string overStr = $"{sessionList.Count(s => s.IsOvertime)}/{sessionList.Count}";
                        // The latest session is loaded from the store on its own, not taken from
                        // the scanned folders.
                        PhotoboothSession latest = _sessionStore.LoadLatestForEventOnlyNewest(eventId);

                        // Giai ma logo 80x80
                        var decodeLogoBmp = new Func<string, BitmapSource>((logoPath) =>
                        {
                            // A blank logo path gives no logo instead of an error.
                            if (string.IsNullOrWhiteSpace(logoPath))
                            {
                                return null;
                            }

                            try
                            {
                                var bmp = new BitmapImage();
                                bmp.BeginInit();
                                // OnLoad reads the whole image at EndInit, and Freeze lets a
                                // bitmap made on this worker thread be used by the UI thread.
                                bmp.CacheOption = BitmapCacheOption.OnLoad;
                                bmp.UriSource = new Uri(logoPath, logoPath.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? UriKind.Absolute : UriKind.RelativeOrAbsolute);
                                // Both width and height are set, so the decoded logo is always
                                // exactly 80 by 80 pixels.
                                bmp.DecodePixelWidth = 80;
                                bmp.DecodePixelHeight = 80;
                                bmp.EndInit();
                                bmp.Freeze();
                                return (BitmapSource)bmp;
                            }
                            catch
                            {
                                return null;
                            }
                        });

                        BitmapSource s1Logo = decodeLogoBmp(eventDef.S1Logo);
                        BitmapSource s2Logo = decodeLogoBmp(eventDef.S2Logo);

                        // Phan tich gio chay
                        double maxHrVal = 0.0;
                        string maxHrLbl = "0h";
                        int maxHrCount = 0;

                        // Sessions are counted per CreatedAt hour and the busiest hour wins. For
                        // example, sessions at 14:05, 14:40 and 15:10 give "14h" with a count of
                        // 2.
                        var hrCounts = new Dictionary<int, int>();
                        foreach (var sess in sessionList)
                        {
                            var hr = sess.CreatedAt.Hour;
                            hrCounts[hr] = hrCounts.GetValueOrDefault(hr) + 1;
                        }

                        if (hrCounts.Count > 0)
                        {
                            maxHrCount = hrCounts.Values.Max();
                            int bestHr = hrCounts.OrderByDescending(kv => kv.Value).First().Key;
                            maxHrVal = (double)maxHrCount;
                            maxHrLbl = $"{bestHr}h";
                        }

                        BitmapSource rtCamImg = null;
                        try
                        {
                            // An open session on ActiveCameraX supplies the live frame. Otherwise
                            // the capture preview image is used, and a failure leaves the preview
                            // null.
                            if (ActiveCameraX != null && ActiveCameraX.IsSessionOpen)
                            {
                                rtCamImg = ActiveCameraX.GetCurrentFrame();
                            }
                            else
                            {
                                rtCamImg = GetCameraCapturePreviewImage();
                            }
                        }
                        catch { }

                        return new
                        {
                            stats = (
                                        UploadSessions: usStr,
                                        UploadPhotos: phStr,
                                        UploadPrints: pStr,
                                        OvertimeChipText: overStr
                                    ),
                            uniqueSessions = uniqueSessList?.Count ?? sessionList.Count,
                            last = latest,
                            uniqueSessionList = uniqueSessList,
                            logos = (S1: s1Logo, S2: s2Logo),
                            liveChart = (MaxHrVal: maxHrVal, MaxHrLbl: maxHrLbl, MaxHrCount: maxHrCount, MaxHrAllowed: eventDef.MaxHighRes),
                            rtCamImg = rtCamImg,
                            cams = (X: ActiveCameraX?.SelectedCameraName ?? "Không có", Y: ActiveCameraY?.SelectedCameraName ?? "Không có")
                        };
                    }
                    catch
                    {
                        PhotoboothSession latest = _sessionStore.LoadLatestForEventOnlyNewest(eventId);
                        return new { stats = (UploadSessions: string.Empty, UploadPhotos: string.Empty, UploadPrints: string.Empty, OvertimeChipText: string.Empty), uniqueSessions = 0, last = latest, uniqueSessionList = (List<PhotoboothSession>)null, logos = (S1: (BitmapSource)null, S2: (BitmapSource)null), liveChart = (MaxHrVal: 0.0, MaxHrLbl: "0h", MaxHrCount: 0, MaxHrAllowed: 0), rtCamImg = (BitmapSource)null, cams = (X: "Không có", Y: "Không có") };
                    }
                });

                // Applies the snapshot on the UI thread, where the bound properties and
                // collections can be changed.
                base.Dispatcher.InvokeAsync(() =>
                {
                    // A newer refresh has started, so this result is stale. For example, if
                    // refresh 5 finishes after refresh 6 began, refresh 5 is dropped.
                    if (currentId != _dashboardRefreshId)
                    {
                        return;
                    }

                    // The user selected another event while the scan ran, so this result belongs
                    // to an event no longer shown.
                    if ((object)_selectedEvent != eventDef)
                    {
                        return;
                    }

                    try
                    {
                        int uploadSessionsValue, uploadPhotosValue, uploadPrintsValue;
                        string uploadRatioValue;
                        TodaySessions = res.stats.UploadSessions;
                        TodayPhotos = res.stats.UploadPhotos;
                        UploadPrints = res.stats.UploadPrints;
                        OvertimeChipText = res.stats.OvertimeChipText;

                        // The activity list is replaced by the unique sessions, so entries added
                        // by AddRealActivity are cleared here.
                        RecentActivities.Clear();
                        if (res.uniqueSessionList != null)
                        {
                            foreach (PhotoboothSession photoboothSession in res.uniqueSessionList)
                            {
                                string idValue = photoboothSession.Id ?? "---";
                                RecentActivities.Add(new LandaLor.Models.TimelineActivityItem
                                {
                                    Title = photoboothSession.EventCode + " - " + idValue.Substring(0, Math.Min(10, idValue.Length)) + "...",
                                    TimeAgo = FormatTimeAgo(photoboothSession.CreatedAt),
                                    Icon = "⚡",
                                    Detail = "Mã phiên: " + idValue,
                                    IconBrush = new SolidColorBrush((MediaColor)MediaColorConverter.ConvertFromString("#8B5CF6"))
                                });
                            }
                            uploadSessionsValue = res.uniqueSessionList.Count;
                        }
                        else
                        {
                            uploadSessionsValue = res.uniqueSessions;
                        }

                        // The counts are read back from the part of each stat before "/". For
                        // example, "12/200" gives 12; an empty string or non-number gives 0.
                        uploadPhotosValue = int.TryParse(res.stats.UploadPhotos?.Split('/')[0], out int tp) ? tp : 0;
                        uploadPrintsValue = int.TryParse(res.stats.UploadPrints?.Split('/')[0], out int tpc) ? tpc : 0;
                        uploadRatioValue = $"{uploadSessionsValue} / {uploadPhotosValue}";

                        // The latest-photo text shows minutes under an hour and whole hours after
                        // that. For example, 90 minutes ago shows "1h trước".
                        if (res.last != null)
                        {
                            PhotoboothSession latestSession = res.last;
                            DateTime created = latestSession.CreatedAt;
                            TimeSpan span = DateTime.Now - created;
                            int photoCount = latestSession.Photos.Count;
                            if (span.TotalMinutes < 1.0)
                            {
                                LatestPhotoTimeText = $"{photoCount} ảnh · vừa xong";
                            }
                            else if (span.TotalHours < 1.0)
                            {
                                LatestPhotoTimeText = $"{photoCount} ảnh · {(int)span.TotalMinutes}p trước";
                            }
                            else
                            {
                                LatestPhotoTimeText = $"{photoCount} ảnh · {(int)span.TotalHours}h trước";
                            }
                        }
                        else
                        {
                            LatestPhotoTimeText = "0 ảnh · Chưa có";
                        }

                        if (res.logos.S1 != null)
                        {
                            Session1Logo = res.logos.S1;
                        }
                        else
                        {
                            // The discard only wraps an assignment: the property is set to null.
                            _ = (Session1Logo = null);
                        }

                        if (res.logos.S2 != null)
                        {
                            Session2Logo = res.logos.S2;
                        }
                        else
                        {
                            _ = (Session2Logo = null);
                        }

                        // With no sessions the peak card shows a fixed "14h" label with value 1.0
                        // and zero counts.
                        if (res.liveChart.MaxHrVal > 0.0)
                        {
                            PeakHourValue = res.liveChart.MaxHrVal;
                            PeakHourLabel = res.liveChart.MaxHrLbl;
                            PeakHourSessionsCount = res.liveChart.MaxHrCount;
                            PeakHourMaxHighRes = res.liveChart.MaxHrAllowed;
                        }
                        else
                        {
                            PeakHourValue = 1.0;
                            PeakHourLabel = "14h";
                            PeakHourSessionsCount = 0;
                            PeakHourMaxHighRes = 0;
                        }

                        // With no new frame, an existing preview is kept while ActiveCameraX
                        // exists. It is cleared only when there is no camera X at all.
                        if (res.rtCamImg != null)
                        {
                            _ = (RealTimeCameraPreviewImage = res.rtCamImg);
                        }
                        else if (ActiveCameraX == null)
                        {
                            _ = (RealTimeCameraPreviewImage = null);
                        }

                        string camX = res.cams.X;
                        string camY = res.cams.Y;
                        CameraXInfo = $"Camera 1: {camX}\nKhông lỗi";
                        CameraYInfo = $"Camera 2: {camY}\nKhông lỗi";
                        HourlyCaptureChart.Clear();
                        // Unique sessions are grouped by label in first-seen order, so at most
                        // "P1" and "P2" appear. Each bar is scaled against the largest group; at
                        // most 12 bars are drawn, and the colours alternate.
                        List<string> pSeen = new List<string>();
                        List<int> pVals = new List<int>();
                        if (res.uniqueSessionList != null && res.uniqueSessionList.Count > 0)
                        {
                            foreach (PhotoboothSession photoboothSession in res.uniqueSessionList)
                            {
                                string label = photoboothSession.EventCode;
                                if (pSeen.Contains(label))
                                {
                                    pVals[pSeen.IndexOf(label)]++;
                                }
                                else
                                {
                                    pSeen.Add(label);
                                    pVals.Add(1);
                                }
                            }
                        }

                        for (int i = 0; i < Math.Min(pSeen.Count, 12); i++)
                        {
                            int val = pVals[i];
                            // The maximum is the same on every pass. For example, counts 5 and 2
                            // give bars of 5/5 and 2/5.
                            int maxVal = pVals.Count > 0 ? pVals.Max() : 1;
                            string lbl = pSeen[i];
                            LandaLor.Models.ChartBarItem chartBarItem = new LandaLor.Models.ChartBarItem(lbl, val, maxVal);
                            if (i % 2 == 0)
                            {
                                chartBarItem.BarBrush = new SolidColorBrush((MediaColor)MediaColorConverter.ConvertFromString("#8B5CF6"));
                            }
                            else
                            {
                                chartBarItem.BarBrush = new SolidColorBrush((MediaColor)MediaColorConverter.ConvertFromString("#5EE6FF"));
                            }

                            HourlyCaptureChart.Add(chartBarItem);
                        }

                        if (HourlyCaptureChart.Count == 0 && res.uniqueSessionList != null)
                        {
                            foreach (PhotoboothSession photoboothSession2 in res.uniqueSessionList)
                            {
                                DateTime stampTime = photoboothSession2.CreatedAt;
                                string lbl2 = photoboothSession2.EventCode + " " + stampTime.ToString("HH") + ":00";
                                if (pSeen.Contains(lbl2))
                                {
                                    pVals[pSeen.IndexOf(lbl2)]++;
                                }
                                else
                                {
                                    pSeen.Add(lbl2);
                                    pVals.Add(1);
                                }
                            }

                            for (int i = 0; i < Math.Min(pSeen.Count, 12); i++)
                            {
                                int val = pVals[i];
                                int maxVal = pVals.Count > 0 ? pVals.Max() : 1;
                                string lbl = pSeen[i];
                                LandaLor.Models.ChartBarItem chartBarItem = new LandaLor.Models.ChartBarItem(lbl, val, maxVal);
                                if (i % 2 == 0)
                                {
                                    chartBarItem.BarBrush = new SolidColorBrush((MediaColor)MediaColorConverter.ConvertFromString("#8B5CF6"));
                                }
                                else
                                {
                                    chartBarItem.BarBrush = new SolidColorBrush((MediaColor)MediaColorConverter.ConvertFromString("#5EE6FF"));
                                }

                                HourlyCaptureChart.Add(chartBarItem);
                            }
                        }

                        // Raised last so the event info panel reads the values that were just set.
                        NotifyEventInfoRedesignProperties();
                    }
                    catch { }
                });
            });

            // Local helper whose only job is to give the lambda's anonymous return type a name T.
            static T BuildSnapshot<T>(Func<T> build) => build();
        }

        /// <summary>
        /// Only passes the event on to the full dashboard refresh. A null event returns without
        /// clearing anything, unlike calling RefreshDashboardRealData with null.
        /// </summary>
        private void RefreshHourlyChart(LandaLor.Models.EventDefinition eventDef, IReadOnlyList<LandaLor.Models.SessionRecord> sessionList = null)
        {
            if (eventDef == null)
            {
                return;
            }

            RefreshDashboardRealData(eventDef);
        }

        /// <summary>
        /// After a Yes confirmation, zeroes the three stored overtime counters on the selected
        /// event, saves at once, then refreshes the dashboard and shows a toast.
        /// </summary>
        private void ResetOvertimeCounters_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedEvent == null)
            {
                return;
            }
            var result = System.Windows.MessageBox.Show(
                "Bạn có chắc chắn muốn đặt lại các bộ đếm phát sinh ngoài giờ (khách, ảnh, bản in) về 0?",
                "Đặt lại bộ đếm phát sinh",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result == MessageBoxResult.Yes)
            {
                SelectedEvent.OvertimeSessionCount = 0;
                SelectedEvent.OvertimePhotoCount = 0;
                SelectedEvent.OvertimePrintCount = 0;
                SelectedEvent.CountersResetAtUtc = DateTime.UtcNow;

                // SaveEvents writes right away instead of through the debounced timer, so the
                // reset is on disk before the dashboard refresh starts.
                SaveEvents();
                RefreshDashboardRealData(SelectedEvent);
                NotifyEventInfoRedesignProperties();
                StatusText = "Đã đặt lại bộ đếm phát sinh ngoài giờ về 0.";
                ShowEventInfoToast("Đã đặt lại bộ đếm phát sinh ngoài giờ về 0", true);
            }
        }

        private void FilterEventStatus_Click(object sender, RoutedEventArgs e)
        {
            // The clicked element's Tag text becomes the dashboard status filter. Elements without
            // a string Tag are ignored.
            if (sender is FrameworkElement element && element.Tag is string status)
            {
                EventFilterStatus = status;
            }
        }

        private void SelectSidebarEvent_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The event is assigned only when it is a different object, so clicking the
                // selected event does not refresh again. Any exception from the selection change
                // is swallowed.
                if (sender is FrameworkElement element && element.DataContext is LandaLor.Models.EventDefinition eventDefinition && (object)_selectedEvent != eventDefinition)
                {
                    SelectedEvent = eventDefinition;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// SelectedNavSection is set for every tag. Each case then sets the three view flags.
        /// "Gallery" and "Design" clear only the templates view and leave the dashboard and backup
        /// flags as they were. "Devices" and "Backup" open the backup view and start two async
        /// refreshes without waiting for them.
        /// </summary>
        private void NavMenu_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement element && element.Tag is string tag)
            {
                SelectedNavSection = tag;
                switch (tag)
                {
                    case "EventTemplates":
                        IsBackupViewActive = false;
                        IsDashboardViewActive = false;
                        IsEventTemplatesViewActive = true;
                        LoadEventTemplates();
                        break;
                    case "Gallery":
                        IsEventTemplatesViewActive = false;
                        OpenRecentAlbum_Click(sender, e);
                        break;
                    case "Design":
                        IsEventTemplatesViewActive = false;
                        EditTemplateFromDashboard_Click(sender, e);
                        break;
                    case "Settings":
                        IsEventTemplatesViewActive = false;
                        IsBackupViewActive = false;
                        IsDashboardViewActive = false;
                        break;
                    case "Events":
                    case "Overview":
                        IsEventTemplatesViewActive = false;
                        IsBackupViewActive = false;
                        IsDashboardViewActive = true;
                        break;
                    case "Devices":
                    case "Backup":
                        IsEventTemplatesViewActive = false;
                        IsBackupViewActive = true;
                        IsDashboardViewActive = false;
                        RefreshBackupCenterEvents();
                        _ = RefreshUploadSummaryAsync();
                        _ = SyncConfigurationsAsync();
                        break;
                    default:
                        IsEventTemplatesViewActive = false;
                        IsBackupViewActive = false;
                        IsDashboardViewActive = true;
                        break;
                }
            }
        }

        private bool _isCreateEventCloneMode;
        public bool IsCreateEventCloneMode
        {
            get => _isCreateEventCloneMode;
            set
            {
                // SetProperty returns true only on a real change. Every computed tab property is
                // raised then, so the panes, tab colours, button label and hint all switch
                // together.
                if (SetProperty(ref _isCreateEventCloneMode, value))
                {
                    OnPropertyChanged(nameof(CreateEventTemplatePaneVisibility));
                    OnPropertyChanged(nameof(CreateEventClonePaneVisibility));
                    OnPropertyChanged(nameof(CreateEventTemplateTabBg));
                    OnPropertyChanged(nameof(CreateEventTemplateTabFg));
                    OnPropertyChanged(nameof(CreateEventCloneTabBg));
                    OnPropertyChanged(nameof(CreateEventCloneTabFg));
                    OnPropertyChanged(nameof(CreateEventSubmitLabel));
                    OnPropertyChanged(nameof(CreateEventFooterHint));
                }
            }
        }

        private bool _newEventCloneIncludeFrames;
        public bool NewEventCloneIncludeFrames
        {
            get => _newEventCloneIncludeFrames;
            set
            {
                // The footer hint text depends on this flag, so it is raised on change.
                if (SetProperty(ref _newEventCloneIncludeFrames, value))
                {
                    OnPropertyChanged(nameof(CreateEventFooterHint));
                }
            }
        }

        private LandaLor.Models.EventDefinition? _selectedCloneSourceEvent;
        public LandaLor.Models.EventDefinition SelectedCloneSourceEvent
        {
            get => _selectedCloneSourceEvent;
            set
            {
                if (SetProperty(ref _selectedCloneSourceEvent, value))
                {
                    OnPropertyChanged(nameof(SelectedCloneSourceSummary));
                    // In clone mode, choosing a source copies its event kind into the new event. A
                    // blank kind falls back to "Sự kiện cưới".
                    if (_isCreateEventCloneMode && value != null)
                    {
                        NewEventKind = string.IsNullOrWhiteSpace(value.EventKind) ? "Sự kiện cưới" : value.EventKind;
                    }
                }
            }
        }

        /// <summary>
        /// These getters are computed on each read, and the foreground brushes are new objects
        /// every time. They update only through the notifications raised by IsCreateEventCloneMode.
        /// </summary>
        public Visibility CreateEventTemplatePaneVisibility =>
            _isCreateEventCloneMode ? Visibility.Collapsed : Visibility.Visible;

        public Visibility CreateEventClonePaneVisibility =>
            _isCreateEventCloneMode ? Visibility.Visible : Visibility.Collapsed;

        public System.Windows.Media.Brush CreateEventTemplateTabBg =>
            _isCreateEventCloneMode ? System.Windows.Media.Brushes.Transparent : System.Windows.Media.Brushes.White;

        /// <summary>
        /// The template tab uses the active text colour when clone mode is off and the muted colour
        /// when it is on. The clone tab below is the mirror image.
        /// </summary>
        public System.Windows.Media.Brush CreateEventTemplateTabFg =>
            _isCreateEventCloneMode
                ? new SolidColorBrush((MediaColor)MediaColorConverter.ConvertFromString("#64748B"))
                : new SolidColorBrush((MediaColor)MediaColorConverter.ConvertFromString("#6D28D9"));

        public System.Windows.Media.Brush CreateEventCloneTabBg =>
            _isCreateEventCloneMode ? System.Windows.Media.Brushes.White : System.Windows.Media.Brushes.Transparent;

        public System.Windows.Media.Brush CreateEventCloneTabFg =>
            !_isCreateEventCloneMode
                ? new SolidColorBrush((MediaColor)MediaColorConverter.ConvertFromString("#64748B"))
                : new SolidColorBrush((MediaColor)MediaColorConverter.ConvertFromString("#6D28D9"));

        public string CreateEventSubmitLabel =>
            _isCreateEventCloneMode ? "+ Nhân bản & Tạo sự kiện" : "+ Tạo sự kiện mới";

        /// <summary>
        /// Outside clone mode the hint is fixed. In clone mode it says whether frames are copied,
        /// following NewEventCloneIncludeFrames.
        /// </summary>
        public string CreateEventFooterHint
        {
            get
            {
                if (!_isCreateEventCloneMode)
                {
                    return "Khởi tạo sự kiện mới sẵn sàng sử dụng";
                }

                return NewEventCloneIncludeFrames
                    ? "Sao chép cấu hình + kèm khung ảnh (Frame)"
                    : "Sao chép cấu hình • không kèm khung ảnh (Frame)";
            }
        }

        public string SelectedCloneSourceSummary
        {
            get
            {
                LandaLor.Models.EventDefinition source = _selectedCloneSourceEvent;
                if (source == null)
                {
                    return "Chưa có sự kiện cũ nào để nhân bản. Bạn hãy chuyển sang tab Tạo mới.";
                }

                // A null TemplateIds counts as 0 frames. For example, 3 template ids with delays 5
                // and 3 give "…Đếm ngược: 5s/3s • 3 khung ảnh (Frame)".
                int frameCount = source.TemplateIds?.Count ?? 0;
                return $"Nguồn: {source.CleanName} • Loại: {source.EventKind} • Đếm ngược: {source.FirstShotDelaySeconds}s/{source.NextShotDelaySeconds}s • {frameCount} khung ảnh (Frame)";
            }
        }

        private void SelectCreateEventTemplateTab_Click(object sender, RoutedEventArgs e)
        {
            IsCreateEventCloneMode = false;
        }

        /// <summary>
        /// Switching to the clone tab picks the first listed event as the source when none is
        /// chosen yet.
        /// </summary>
        private void SelectCreateEventCloneTab_Click(object sender, RoutedEventArgs e)
        {
            IsCreateEventCloneMode = true;
            if (SelectedCloneSourceEvent == null && CloneSourceEventOptions.Count > 0)
            {
                SelectedCloneSourceEvent = CloneSourceEventOptions[0];
            }
        }

        /// <summary>
        /// Resets the create-event form before showing the modal. Clone sources are listed newest
        /// effective date first, then newest creation. The form returns to the template tab with
        /// frames not copied, and the selected event is the preferred clone source.
        /// </summary>
        private void OpenCreateEventModal_Click(object sender, RoutedEventArgs e)
        {
            LoadEventTemplates();
            CloneSourceEventOptions.Clear();
            foreach (LandaLor.Models.EventDefinition eventDefinition in _allEvents
                .OrderByDescending(x => x.GetEffectiveEventDateTime())
                .ThenByDescending(x => x.CreatedAt))
            {
                CloneSourceEventOptions.Add(eventDefinition);
            }

            IsCreateEventCloneMode = false;
            NewEventCloneIncludeFrames = false;
            // The current selection is used as the clone source only if it is one of the listed
            // options; otherwise the first option is used, or null when there are no events.
            SelectedCloneSourceEvent = SelectedEvent != null && CloneSourceEventOptions.Contains(SelectedEvent)
                ? SelectedEvent
                : CloneSourceEventOptions.FirstOrDefault();

            // A template with Id "blank" counts as no template. The suggested name numbers from
            // the total event count, so 7 existing events give "#8".
            if (SelectedEventTemplate != null && SelectedEventTemplate.Id != "blank")
            {
                NewEventName = $"{SelectedEventTemplate.CleanName} #{_allEvents.Count + 1}";
                NewEventKind = SelectedEventTemplate.EventKind;
            }
            else
            {
                SelectedEventTemplate = CreateEventTemplateOptions.FirstOrDefault();
                NewEventName = $"Sự kiện #{_allEvents.Count + 1}";
                NewEventKind = "Sự kiện cưới";
            }
            // Date and time default to now and the location to a fixed city, while the customer
            // fields start empty.
            NewEventDate = DateTime.Today;
            NewEventTime = DateTime.Now.ToString("HH:mm");
            NewEventLocation = "Hà Nội";
            NewEventCustomerName = "";
            NewEventCustomerPhone = "";
            // Raised explicitly because the clone source setter raises this only on a change, and
            // the summary must be current even when the same source is chosen again.
            OnPropertyChanged(nameof(SelectedCloneSourceSummary));
            // The modal opens only after every field has been set, so it never shows old values.
            IsCreateEventModalOpen = true;
        }

        private void CloseCreateEventModal_Click(object sender, RoutedEventArgs e)
        {
            IsCreateEventModalOpen = false;
        }

        /// <summary>
        /// The dashboard's view of one camera: whether it is streaming, its name, and its newest
        /// live frame, which only the camera the booth shoots with has decoded.
        /// </summary>
        private sealed class ActiveCamera(MainWindow owner, Services.ICameraAdapter adapter)
        {
            public bool IsSessionOpen => adapter.IsConnected;

            public string SelectedCameraName => adapter switch
            {
                Services.SonyCameraRemoteSdkAdapter sony => sony.ConnectedCameraName,
                Services.WebcamCameraAdapter webcam => webcam.SelectedDeviceName,
                _ => adapter.DisplayName
            };

            public BitmapSource? GetCurrentFrame() =>
                ReferenceEquals(adapter, owner._camera) ? Volatile.Read(ref owner._latestDecodedLiveFrame)?.Bitmap : null;
        }

        /// <summary>
        /// Camera 1 is the one the booth shoots with and Camera 2 the other real camera when it is
        /// connected too; the mock camera counts as none.
        /// </summary>
        private ActiveCamera? ActiveCameraX => ReferenceEquals(_camera, _mockCamera) ? null : new ActiveCamera(this, _camera);

        private ActiveCamera? ActiveCameraY
        {
            get
            {
                Services.ICameraAdapter other = ReferenceEquals(_camera, _sonyCamera) ? _webcamCamera : _sonyCamera;
                return ReferenceEquals(_camera, _mockCamera) || !other.IsConnected ? null : new ActiveCamera(this, other);
            }
        }

        /// <summary>
        /// The still the booth shows for its last shot, used when no camera is streaming.
        /// </summary>
        private BitmapSource? GetCameraCapturePreviewImage() => PreviewImage;

        private BitmapSource? _realTimeCameraPreviewImage;
        public BitmapSource? RealTimeCameraPreviewImage
        {
            get => _realTimeCameraPreviewImage;
            set => SetProperty(ref _realTimeCameraPreviewImage, value);
        }

        private string _cameraXInfo = "";
        public string CameraXInfo
        {
            get => _cameraXInfo;
            set => SetProperty(ref _cameraXInfo, value);
        }

        private string _cameraYInfo = "";
        public string CameraYInfo
        {
            get => _cameraYInfo;
            set => SetProperty(ref _cameraYInfo, value);
        }

        /// <summary>
        /// The selected event's dashboard figures, as RefreshDashboardRealData last computed them:
        /// sessions, photos and prints each over their limit ("12/200", "3/∞"), overtime sessions
        /// over all, the newest session's photo count and age, the two sessions' logos and the
        /// busiest hour with its session count and the event's high-resolution allowance.
        /// </summary>
        private string _todaySessions = "";
        public string TodaySessions { get => _todaySessions; set => SetProperty(ref _todaySessions, value); }
        private string _todayPhotos = "";
        public string TodayPhotos { get => _todayPhotos; set => SetProperty(ref _todayPhotos, value); }
        private string _uploadPrints = "";
        public string UploadPrints { get => _uploadPrints; set => SetProperty(ref _uploadPrints, value); }
        private string _overtimeChipText = "";
        public string OvertimeChipText { get => _overtimeChipText; set => SetProperty(ref _overtimeChipText, value); }
        private string _latestPhotoTimeText = "0 ảnh · Chưa có";
        public string LatestPhotoTimeText { get => _latestPhotoTimeText; set => SetProperty(ref _latestPhotoTimeText, value); }
        private BitmapSource? _session1Logo;
        public BitmapSource? Session1Logo { get => _session1Logo; set => SetProperty(ref _session1Logo, value); }
        private BitmapSource? _session2Logo;
        public BitmapSource? Session2Logo { get => _session2Logo; set => SetProperty(ref _session2Logo, value); }
        private double _peakHourValue = 1.0;
        public double PeakHourValue { get => _peakHourValue; set => SetProperty(ref _peakHourValue, value); }
        private string _peakHourLabel = "14h";
        public string PeakHourLabel { get => _peakHourLabel; set => SetProperty(ref _peakHourLabel, value); }
        private int _peakHourSessionsCount;
        public int PeakHourSessionsCount { get => _peakHourSessionsCount; set => SetProperty(ref _peakHourSessionsCount, value); }
        private int _peakHourMaxHighRes;
        public int PeakHourMaxHighRes { get => _peakHourMaxHighRes; set => SetProperty(ref _peakHourMaxHighRes, value); }
    }
}
