/*
 * Supplies the printer-health card, status badge, alert banner and dashboard chip with computed
 * bindable properties read from the latest status snapshot. It also runs the cloud event catalog,
 * event downloads, the app-update notice and the selected event's status pills. Printer snapshots
 * arrive in two ways: from the status service's StatusUpdated event, which is marshalled onto the
 * UI thread, or from RefreshDnpStatusSafeAsync. Both store _dnpLatestSnapshot and then call
 * NotifyDnpStatusProperties so every computed property is read again. InitializeDnpStatusMonitor
 * must run first, because a null service makes every refresh return early. Catalog refresh and
 * event download share the _loadingCatalog, _downloadingEvent, _configurationBusy and _isCapturing
 * flags so that listing, downloading and capture never overlap.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using LandaLor.Models;
using LandaLor.Services;
using LandaLor.Views;
using QRCoder;

namespace LandaLor
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        // =========================
        // DNP HARDWARE MONITOR
        // =========================

        private DnpPrinterStatusService? _dnpStatusService;
        private DnpStatusSnapshot? _dnpLatestSnapshot;
        private DispatcherTimer? _dnpIdlePollTimer;
        private bool _isDnpRefreshing;

        public Brush DnpStatusBadgeBg
        {
            // A snapshot flagged IsDeferredWhilePrinting takes precedence over the printer's own
            // severity, so the badge shows the printing colors even if the last known severity was
            // an error. Otherwise EffectiveSeverity picks the background, and a missing printer or
            // an unlisted severity falls back to the neutral pill.
            get
            {
                if (_dnpLatestSnapshot != null && _dnpLatestSnapshot.IsDeferredWhilePrinting)
                {
                    return DnpPrintBg;
                }

                var p = PrimaryDnpPrinter;
                if (p == null) return DnpNeutralPillBg;
                return p.EffectiveSeverity switch
                {
                    DnpAlertSeverity.Error => DnpErrBg,
                    DnpAlertSeverity.Warning => DnpWarnBg,
                    DnpAlertSeverity.Printing => DnpPrintBg,
                    DnpAlertSeverity.Ok => DnpOkBg,
                    _ => DnpNeutralPillBg
                };
            }
        }

        public Brush DnpStatusBadgeFg
        {
            // Uses the same precedence as the background: deferred snapshot first, then
            // EffectiveSeverity, and neutral when no primary printer is known.
            get
            {
                if (_dnpLatestSnapshot != null && _dnpLatestSnapshot.IsDeferredWhilePrinting)
                {
                    return DnpPrintFg;
                }

                var p = PrimaryDnpPrinter;
                if (p == null) return DnpNeutralPillFg;
                return p.EffectiveSeverity switch
                {
                    DnpAlertSeverity.Error => DnpErrFg,
                    DnpAlertSeverity.Warning => DnpWarnFg,
                    DnpAlertSeverity.Printing => DnpPrintFg,
                    DnpAlertSeverity.Ok => DnpOkFg,
                    _ => DnpNeutralPillFg
                };
            }
        }

        public Brush DnpStatusBadgeDot
        {
            // The dot follows the same order as the badge background and foreground, so all three
            // stay in one color family.
            get
            {
                if (_dnpLatestSnapshot != null && _dnpLatestSnapshot.IsDeferredWhilePrinting)
                {
                    return DnpPrintDot;
                }

                var p = PrimaryDnpPrinter;
                if (p == null) return DnpNeutralDot;
                return p.EffectiveSeverity switch
                {
                    DnpAlertSeverity.Error => DnpErrDot,
                    DnpAlertSeverity.Warning => DnpWarnDot,
                    DnpAlertSeverity.Printing => DnpPrintDot,
                    DnpAlertSeverity.Ok => DnpOkDot,
                    _ => DnpNeutralDot
                };
            }
        }

        public string DnpMediaSizeText
        {
            get
            {
                // MediaSizeDisplay is shown as it is; "--" appears only when no primary printer is
                // known.
                var p = PrimaryDnpPrinter;
                if (p == null) return "Khổ giấy: --";
                return "Khổ giấy: " + p.MediaSizeDisplay;
            }
        }

        public string DnpLifeCounterText
        {
            get
            {
                var p = PrimaryDnpPrinter;
                // A negative LifeCounter is treated as unread, the same as a missing printer. The
                // N0 format adds the current culture's group separators, so 12345 becomes 12,345
                // under an English culture.
                if (p == null || p.LifeCounter < 0) return "Tổng đã in máy: --";
                return $"Tổng đã in máy: {p.LifeCounter:N0}";
            }
        }

        public string DnpMetaDetailText
        {
            get
            {
                var p = PrimaryDnpPrinter;
                // An UpdatedAtUtc at or below DateTime.MinValue means the snapshot was never
                // filled, so "Chưa quét" is shown instead of a time. Otherwise the UTC stamp is
                // converted to local HH:mm:ss.
                string scan = _dnpLatestSnapshot == null || _dnpLatestSnapshot.UpdatedAtUtc <= DateTime.MinValue
                    ? "Chưa quét"
                    : $"Cập nhật {_dnpLatestSnapshot.UpdatedAtUtc.ToLocalTime():HH:mm:ss}";
                if (p == null) return scan + " · Tự động dừng quét khi máy đang in để bảo vệ cổng USB";
                // The serial and firmware segments are dropped when blank. A printer with serial
                // 123 and no firmware yields "SN: 123 · Cập nhật 14:05:09".
                string sn = string.IsNullOrWhiteSpace(p.SerialNumber) ? "" : "SN: " + p.SerialNumber + " · ";
                string fw = string.IsNullOrWhiteSpace(p.Firmware) ? "" : "FW: " + p.Firmware + " · ";
                return sn + fw + scan;
            }
        }

        public Visibility DnpAlertBannerVisibility
        {
            get
            {
                var p = PrimaryDnpPrinter;
                if (p == null) return Visibility.Collapsed;
                // The banner shows only for an Error or Warning effective severity; Ok, Printing
                // and any other value keep it collapsed.
                if (p.EffectiveSeverity != DnpAlertSeverity.Error && p.EffectiveSeverity != DnpAlertSeverity.Warning)
                {
                    return Visibility.Collapsed;
                }
                return Visibility.Visible;
            }
        }

        public string DnpAlertBannerText
        {
            get
            {
                var p = PrimaryDnpPrinter;
                if (p == null) return "";
                // The message is chosen in priority order: hardware error, then critical media,
                // then low media, then the plain status text. This test reads HardwareSeverity
                // while visibility reads EffectiveSeverity, so a visible banner may show the media
                // or plain status text rather than the hardware-error text.
                if (p.HardwareSeverity == DnpAlertSeverity.Error)
                {
                    return "Cảnh báo máy in DNP: " + p.StatusTextVi + " Vui lòng kiểm tra máy trước khi khách chụp tiếp.";
                }
                if (p.IsCriticalMedia)
                {
                    return $"Sắp hết giấy/mực! Chỉ còn {p.MediaRemaining} ảnh — nên chuẩn bị thay cuộn mới ngay.";
                }
                if (p.IsLowMedia)
                {
                    // The number 50 is written into the text directly; whether this branch runs
                    // depends only on the printer's IsLowMedia flag.
                    return $"Lưu ý: Cuộn giấy/mực DNP còn {p.MediaRemaining} ảnh (dưới {50} ảnh).";
                }
                return "Trạng thái DNP: " + p.StatusTextVi;
            }
        }

        public Brush DnpAlertBannerBg
        {
            get
            {
                var p = PrimaryDnpPrinter;
                // Only an Error effective severity gets the error track. Every other case,
                // including a null printer, gets the warning track, which matches the banner being
                // visible only for Error or Warning.
                return p?.EffectiveSeverity == DnpAlertSeverity.Error ? DnpErrTrack : DnpWarnTrack;
            }
        }

        public Brush DnpAlertBannerFg
        {
            get
            {
                var p = PrimaryDnpPrinter;
                return p?.EffectiveSeverity == DnpAlertSeverity.Error ? DnpErrFg : DnpWarnFg;
            }
        }

        public Visibility DnpDashboardChipVisibility
        {
            get
            {
                // The chip appears whenever a primary printer is known, whatever its severity.
                if (PrimaryDnpPrinter == null) return Visibility.Collapsed;
                return Visibility.Visible;
            }
        }

        public string DnpDashboardChipText
        {
            get
            {
                var p = PrimaryDnpPrinter;
                if (p == null) return "";
                // A hardware error replaces the remaining count. Otherwise a MediaRemaining of
                // zero or more is shown as a count, and a negative value falls back to the status
                // text.
                if (p.HardwareSeverity == DnpAlertSeverity.Error) return "· " + p.StatusTextVi;
                if (p.MediaRemaining >= 0) return $"· Còn {p.MediaRemaining} ảnh";
                return "· " + p.StatusTextVi;
            }
        }

        public Brush DnpDashboardChipBg
        {
            get
            {
                var p = PrimaryDnpPrinter;
                if (p == null) return DnpNeutralPillBg;
                // Unlike the badge, Printing and Ok both map to the ok track here; only Warning
                // and Error get their own colors.
                return p.EffectiveSeverity switch
                {
                    DnpAlertSeverity.Warning => DnpWarnTrack,
                    DnpAlertSeverity.Error => DnpErrTrack,
                    _ => DnpOkTrack
                };
            }
        }

        public Brush DnpDashboardChipFg
        {
            get
            {
                var p = PrimaryDnpPrinter;
                // The foreground mirrors the chip background mapping so the text and fill change
                // together.
                if (p == null) return DnpNeutralPillFg;
                return p.EffectiveSeverity switch
                {
                    DnpAlertSeverity.Warning => DnpWarnFg,
                    DnpAlertSeverity.Error => DnpErrFg,
                    _ => DnpOkFg
                };
            }
        }

        private void InitializeDnpStatusMonitor()
        {
            // This guard makes the call idempotent: a second call keeps the existing service,
            // handler and timer instead of adding another timer and subscription.
            if (_dnpStatusService != null)
            {
                return;
            }

            _dnpStatusService = new DnpPrinterStatusService();
            // StatusUpdated can be raised from the thread-pool task started below, so storing the
            // snapshot and notifying the bindings are posted to the dispatcher at Background
            // priority.
            _dnpStatusService.StatusUpdated += snapshot =>
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    _dnpLatestSnapshot = snapshot;
                    NotifyDnpStatusProperties();
                }), DispatcherPriority.Background);
            };

            // Quét định kỳ mỗi 60 giây
            _dnpIdlePollTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
            // Each tick is skipped in kiosk mode or while any print is in progress. It is also
            // skipped unless the dashboard view or the admin tab at index 5 is showing. Otherwise
            // the tick runs an unforced refresh with no toast.
            _dnpIdlePollTimer.Tick += (_, _) =>
            {
                if (_isKioskMode || PrinterService.IsAnyPrintInProgress) return;
                if (!IsDashboardViewActive && EventAdminTabs?.SelectedIndex != 5) return;
                _ = RefreshDnpStatusSafeAsync(force: false, showToast: false);
            };
            _dnpIdlePollTimer.Start();

            // A one-off forced refresh runs on a thread-pool task 1.6 seconds after setup, with
            // kiosk mode checked again at that point. Any exception is swallowed so startup is
            // unaffected. The returned snapshot is discarded here, so the UI sees it only if the
            // service raises StatusUpdated.
            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(1600).ConfigureAwait(false);
                    if (!_isKioskMode && _dnpStatusService != null)
                    {
                        await _dnpStatusService.RefreshAsync(true).ConfigureAwait(false);
                    }
                }
                catch { }
            });
        }

        private void DisposeDnpStatusMonitor()
        {
            // Each teardown step has its own try, so a failure while stopping the timer still lets
            // the service be disposed. Both fields are set to null so InitializeDnpStatusMonitor
            // can build them again.
            try { _dnpIdlePollTimer?.Stop(); _dnpIdlePollTimer = null; } catch { }
            try { _dnpStatusService?.Dispose(); _dnpStatusService = null; } catch { }
        }

        private async Task RefreshDnpStatusSafeAsync(bool force = false, bool showToast = false)
        {
            // Returns quietly when the monitor was never set up or a refresh is already running,
            // so overlapping ticks and clicks never start a second read. The flag is cleared in
            // finally even when RefreshAsync throws, but the exception itself still reaches the
            // caller.
            if (_dnpStatusService == null || _isDnpRefreshing)
            {
                return;
            }

            IsDnpRefreshing = true;
            try
            {
                // This is awaited without ConfigureAwait, so the continuation returns to the UI
                // thread and the snapshot and notifications are set there directly.
                var snap = await _dnpStatusService.RefreshAsync(force);
                _dnpLatestSnapshot = snap;
                NotifyDnpStatusProperties();

                // Toast order: a read deferred while printing, then a found primary printer with
                // its remaining count, then the service's error message, and finally the not-found
                // message. For a found printer, isSuccess is true unless its effective
                // severity is Error.
                if (showToast)
                {
                    if (snap.IsDeferredWhilePrinting)
                    {
                        ShowPrintingToast("Máy in đang in — hệ thống sẽ tự cập nhật số ảnh DNP ngay khi in xong", isSuccess: true);
                    }
                    else if (snap.PrimaryPrinter != null)
                    {
                        var p = snap.PrimaryPrinter;
                        ShowPrintingToast($"{p.ModelName}: Còn {p.MediaRemaining} ảnh ({p.StatusTextVi})", isSuccess: p.EffectiveSeverity != DnpAlertSeverity.Error);
                    }
                    else if (!string.IsNullOrWhiteSpace(snap.ErrorMessage))
                    {
                        ShowPrintingToast("Không đọc được DNP: " + snap.ErrorMessage, isSuccess: false);
                    }
                    else
                    {
                        ShowPrintingToast("Chưa phát hiện máy in DNP (RX1/DS) đang cắm USB", isSuccess: false);
                    }
                }
            }
            finally
            {
                IsDnpRefreshing = false;
            }
        }

        private async void RefreshDnpStatus_Click(object sender, RoutedEventArgs e)
        {
            // The button always forces a read and reports the result in a toast, unlike the idle
            // timer. A click while a refresh is already running does nothing.
            await RefreshDnpStatusSafeAsync(force: true, showToast: true);
        }

        private void NotifyDnpStatusProperties()
        {
            // None of the computed printer properties raise change notifications on their own, so
            // every one bound in XAML must be listed here. A new property left out of this list
            // will not update after a scan.
            OnPropertyChanged(nameof(DnpMonitorCardVisibility));
            OnPropertyChanged(nameof(DnpConnectedVisibility));
            OnPropertyChanged(nameof(DnpDisconnectedHintVisibility));
            OnPropertyChanged(nameof(DnpModelTitle));
            OnPropertyChanged(nameof(DnpRemainingText));
            OnPropertyChanged(nameof(DnpRemainingSubText));
            OnPropertyChanged(nameof(DnpRemainingPercent));
            OnPropertyChanged(nameof(DnpProgressFg));
            OnPropertyChanged(nameof(DnpProgressBg));
            OnPropertyChanged(nameof(DnpCardBg));
            OnPropertyChanged(nameof(DnpCardBorder));
            OnPropertyChanged(nameof(DnpStatusBadgeText));
            OnPropertyChanged(nameof(DnpStatusBadgeBg));
            OnPropertyChanged(nameof(DnpStatusBadgeFg));
            OnPropertyChanged(nameof(DnpStatusBadgeDot));
            OnPropertyChanged(nameof(DnpMediaSizeText));
            OnPropertyChanged(nameof(DnpLifeCounterText));
            OnPropertyChanged(nameof(DnpMetaDetailText));
            OnPropertyChanged(nameof(DnpAlertBannerVisibility));
            OnPropertyChanged(nameof(DnpAlertBannerText));
            OnPropertyChanged(nameof(DnpAlertBannerBg));
            OnPropertyChanged(nameof(DnpAlertBannerFg));
            OnPropertyChanged(nameof(DnpDashboardChipVisibility));
            OnPropertyChanged(nameof(DnpDashboardChipText));
            OnPropertyChanged(nameof(DnpDashboardChipBg));
            OnPropertyChanged(nameof(DnpDashboardChipFg));
        }

        /// <summary>
        /// Installed events come first, followed by cloud entries whose Id matches no installed
        /// event, so an event that exists in both appears once as its installed copy. For example,
        /// installed {A} and cloud {A, B} yield A (installed) and then B (cloud).
        /// </summary>
        private IEnumerable<EventDefinition> AllCatalogEvents =>
            _allEvents.Concat(_cloudCatalog.Where(c => !_allEvents.Any(e => e.Id == c.Id)));

        /// <summary>
        /// A catalog listing is running; the next unforced one may start at _nextCatalogRefresh.
        /// </summary>
        private bool _loadingCatalog;
        private DateTime _nextCatalogRefresh;
        
        /// <summary>
        /// Lists the cloud catalog, merges it into the installed events and the cloud-only list,
        /// then rebuilds the visible list. The update check starts first and is not awaited, so it
        /// runs even when the guards below skip the listing. Unforced calls are throttled by
        /// _nextCatalogRefresh, which both success and failure push two minutes ahead.
        /// </summary>
        private async Task RefreshEventCatalogAsync(bool force = false)
        {
            // Kiểm tra cập nhật ứng dụng
            _ = CheckApplicationUpdateAsync();

            // Skips when a listing, capture or download is already running, or when the license is
            // not authenticated. Force bypasses only the two-minute throttle, not these guards.
            if (_loadingCatalog || _isCapturing || _downloadingEvent ||
                !LicenseService.Current.IsAuthenticated ||
                (!force && DateTime.UtcNow < _nextCatalogRefresh)) return;
            _loadingCatalog = true;
            try
            {
                var cloud = await EventCloudService.ListAsync();
                // A capture or download may have started during the network call. Returning here
                // leaves the catalog and _nextCatalogRefresh unchanged, so the next call retries,
                // and finally still clears _loadingCatalog.
                if (_downloadingEvent || _isCapturing) return;

                // Merge instead of replacing. A flaky catalog response must not erase
                // names, dates or metadata the operator is currently seeing.
                var previousCatalog = new Dictionary<string, EventDefinition>(StringComparer.OrdinalIgnoreCase);
                // Existing cloud-only objects are indexed by Id, ignoring case, and reused below.
                // This keeps the same instances bound in the list, and fields that the new row
                // leaves blank (location, date, time) keep their earlier values. Blank Ids are not
                // indexed.
                foreach (var previous in _cloudCatalog)
                {
                    if (!string.IsNullOrWhiteSpace(previous.Id)) previousCatalog[previous.Id] = previous;
                }
                _cloudCatalog.Clear();
                foreach (var row in cloud)
                {
                    // An installed event is matched by exact Id and only has its cloud revision
                    // updated. It is never added to _cloudCatalog, which keeps AllCatalogEvents
                    // free of duplicates.
                    var installed = _allEvents.FirstOrDefault(e => e.Id == row.Id);
                    if (installed != null)
                    {
                        installed.AvailableCloudRevision = row.Revision;
                        installed.RefreshSyncAvailability();
                        // While this event is downloading, its SyncStatus is owned by
                        // DownloadEvent_Click, so it is not overwritten here. Otherwise equal
                        // revisions mark the event as present on the machine, and a different
                        // revision offers a download.
                        if (!installed.DownloadBusy)
                        {
                            installed.SyncStatus = installed.CloudRevision == row.Revision
                                ? "✓ Đã có trên máy"
                                : "Có bản trên cloud · ↓ tải về";
                        }
                        continue;
                    }

                    // A new cloud-only entry starts with blank location and customer fields and
                    // the current user as owner. A reused entry keeps whatever earlier refreshes
                    // set.
                    var cloudEvent = previousCatalog.TryGetValue(row.Id, out var existing) ? existing : new EventDefinition
                    {
                        Id = row.Id, CloudOwnerId = LicenseService.Current.UserId, IsCloudOnly = true,
                        Status = "Trên cloud", Location = "", CustomerName = "", CustomerPhone = "",
                        SyncStatus = "Chưa tải về máy"
                    };
                    // Name and revision always take the cloud value. Location, date and time are
                    // overwritten only when the row supplies them, and a date that does not parse
                    // leaves the previous EventDate in place.
                    cloudEvent.Name = row.Name;
                    cloudEvent.AvailableCloudRevision = row.Revision;
                    if (!string.IsNullOrWhiteSpace(row.Location)) cloudEvent.Location = row.Location;
                    if (!string.IsNullOrWhiteSpace(row.Date) &&
                        DateTime.TryParse(row.Date, out var cloudDate)) cloudEvent.EventDate = cloudDate;
                    if (!string.IsNullOrWhiteSpace(row.Time)) cloudEvent.EventTime = row.Time;
                    cloudEvent.RefreshSyncAvailability();
                    _cloudCatalog.Add(cloudEvent);
                }
                if (!_isCapturing) RebuildEventList();
                // The next unforced refresh is allowed two minutes after a success. The failure
                // path sets the same delay, so a failing service is not called again on every
                // attempt.
                _nextCatalogRefresh = DateTime.UtcNow.AddMinutes(2);
            }
            catch (Exception ex)
            {
                _nextCatalogRefresh = DateTime.UtcNow.AddMinutes(2);
                // When ListAsync itself fails, the catalog keeps its previous entries, because
                // Clear runs only after the listing returns.
                StatusText = "Chưa cập nhật được danh sách sự kiện: " + ex.Message;
            }
            finally { _loadingCatalog = false; }
        }
        /// <summary>
        /// Downloads the clicked row's layouts and settings and installs the result as the selected
        /// event. _downloadingEvent and _configurationBusy are held for the whole operation, which
        /// blocks catalog refreshes and other downloads. On every path, finally releases them and
        /// the row's DownloadBusy.
        /// </summary>
        private async void DownloadEvent_Click(object sender, RoutedEventArgs args)
        {
            // Marking the event handled stops the routed click from bubbling on to parent
            // elements.
            args.Handled = true;
            if (((FrameworkElement)sender).DataContext is not EventDefinition row || row.DownloadBusy) return;
            // When a capture, configuration change or other download is running, the row shows a
            // retry message and nothing is queued.
            if (_isCapturing || _configurationBusy || _downloadingEvent)
            { row.SyncStatus = "Chờ hoàn tất tác vụ hiện tại rồi bấm tải lại"; return; }
            _downloadingEvent = _configurationBusy = true;
            row.DownloadBusy = true;
            row.SyncStatus = "Đang tải layout và cài đặt…";
            EventDefinition previous = _allEvents.FirstOrDefault(e => e.Id == row.Id);
            // A fingerprint of the installed copy is taken before the pull and compared after it.
            // A difference means the local configuration was edited during the download, so the
            // import is thrown away instead of overwriting those edits.
            var before = previous == null ? null : EventCloudService.Fingerprint(previous);
            try
            {
                JsonElement pending = default;
                // The pending change for this event is looked up before the pull so it can be
                // acknowledged once the new revision is installed. A failed or non-array response
                // leaves pending at its default, and the download still goes ahead.
                try
                {
                    var changes = await LicenseService.Current.RequestAsync("/event-changes", HttpMethod.Get);
                    if (changes.ValueKind == JsonValueKind.Array)
                        pending = changes.EnumerateArray().FirstOrDefault(change =>
                            change.TryGetProperty("event_id", out var id) && id.GetString() == row.Id);
                }
                catch { }
                // The revision to pull is the announced cloud revision if positive, otherwise the
                // installed revision, otherwise 1. For example, available 0 and installed 4 pulls
                // revision 4; both at 0 pulls revision 1.
                var revision = row.AvailableCloudRevision > 0 ? row.AvailableCloudRevision : row.CloudRevision > 0 ? row.CloudRevision : 1;
                EventDefinition imported = await EventCloudService.PullAsync(new CloudEventItem(
                    row.Id, row.Name, revision));
                // A capture that started while the pull was awaited also drops the import. The
                // thrown message ends up in the row's SyncStatus through the catch below.
                if (_isCapturing || (previous != null && before != EventCloudService.Fingerprint(previous)))
                    throw new InvalidOperationException("Cấu hình trên máy vừa thay đổi. Hãy tải lại khi đã lưu xong.");
                InstallCloudEvent(imported);
                // Setting the available revision to the installed one marks the event as up to
                // date until the next catalog refresh.
                imported.AvailableCloudRevision = imported.CloudRevision;
                imported.SyncStatus = "✓ Đã tải · sẵn sàng chọn sự kiện";
                SelectedEvent = imported;
                RebuildActiveTemplateCards();
                // Reporting is best effort. The downloaded revision is always reported, but the
                // pending change is marked applied only if its revision is not newer than the one
                // installed: pending 5 with installed 5 is applied, pending 6 is not. Errors here
                // are swallowed so a reporting failure never undoes the install.
                try
                {
                    await LicenseService.Current.RequestAsync(
                        $"/events/{imported.Id}/downloaded", HttpMethod.Post, new { revision = imported.CloudRevision });
                    if (pending.ValueKind == JsonValueKind.Object &&
                        pending.TryGetProperty("revision", out var pendingRevision) &&
                        pendingRevision.GetInt32() <= imported.CloudRevision &&
                        pending.TryGetProperty("generation", out var generation))
                        await LicenseService.Current.RequestAsync(
                            $"/events/{imported.Id}/applied", HttpMethod.Post, new { generation = generation.GetString() });
                }
                catch { }
                // The success text gives the number of templates that came with the event.
                StatusText = $"Đã tải {imported.TemplateIds.Count} layout và cấu hình: {imported.Name}";
            }
            catch (Exception ex) { row.SyncStatus = "Tải chưa xong: " + ex.Message; }
            finally { row.DownloadBusy = false; _downloadingEvent = _configurationBusy = false; }
        }
        private async void RefreshEventCatalog_Click(object sender, RoutedEventArgs e)
        {
            _ = CheckApplicationUpdateAsync();
            // Force bypasses only the two-minute throttle, so a click during a capture or download
            // still does nothing.
            await RefreshEventCatalogAsync(true);
        }

        /// <summary>
        /// Shows the notification button when an update exists or a backup version is available;
        /// when both are true, the text and icon follow the update case. Failures are swallowed and
        /// leave the button as it was. Dispatcher.Invoke keeps the element changes on the UI thread
        /// whichever thread the check resumes on.
        /// </summary>
        public async Task CheckApplicationUpdateAsync()
        {
            try
            {
                var update = await AppUpdateService.Instance.CheckForUpdatesAsync();
                Dispatcher.Invoke(() =>
                {
                    bool hasUpdate = update != null && update.HasUpdate;
                    bool hasBackup = LandaLor.Services.AppUpdateService.Instance.HasBackupVersion;
                    var vis = (hasUpdate || hasBackup) ? Visibility.Visible : Visibility.Collapsed;
                    // The null checks skip the named elements if they have not been set yet.
                    if (BtnUpdateNotification != null)
                    {
                        BtnUpdateNotification.Visibility = vis;
                        if (BtnUpdateNotificationText != null)
                        {
                            BtnUpdateNotificationText.Text = hasUpdate ? "Có bản cập nhật mới" : "Khôi phục bản cũ";
                        }
                        if (BtnUpdateNotificationPath != null)
                        {
                            // Two fixed path-geometry strings give one icon for the update case
                            // and another for the restore case.
                            BtnUpdateNotificationPath.Data = System.Windows.Media.Geometry.Parse(hasUpdate
                                ? "M12,22 C13.1,22 14,21.1 14,20 L10,20 C10,21.1 10.9,22 12,22 Z M18,16 L18,11 C18,7.93 16.37,5.36 13.5,4.68 L13.5,4 C13.5,3.17 12.83,2.5 12,2.5 C11.17,2.5 10.5,3.17 10.5,4 L10.5,4.68 C7.64,5.36 6,7.92 6,11 L6,16 L4,18 L4,19 L20,19 L20,18 L18,16 Z"
                                : "M17.65,6.35 C16.2,4.9 14.21,4 12,4 C7.58,4 4.01,7.58 4.01,12 C4.01,16.42 7.58,20 12,20 C15.73,20 18.84,17.45 19.73,14 L17.65,14 C16.83,16.33 14.61,18 12,18 C8.69,18 6,15.31 6,12 C6,8.69 8.69,6 12,6 C13.66,6 15.14,6.69 16.22,7.78 L13,11 L20,11 L20,4 L17.65,6.35 Z");
                        }
                    }
                });
            }
            catch
            {
                // Failed update checks are silently ignored
            }
        }

        private void ShowUpdateDialog_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The dialog receives the service's AvailableUpdate as it is now. Any error while
                // building or showing it is reported in a warning box instead of escaping the
                // click handler.
                var dlg = new AppUpdateWindow(AppUpdateService.Instance.AvailableUpdate)
                {
                    Owner = this
                };
                dlg.ShowDialog();
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(this, "Không thể mở cửa sổ cập nhật: " + ex.Message, "Lỗi", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// The PIN starts masked. The cancellation source belongs to the event info toast now on
        /// screen; a newer toast cancels the older one's pending hide.
        /// </summary>
        private bool _isEventPinVisible;
        private System.Threading.CancellationTokenSource? _eventInfoToastCts;

        /// <summary>Hiện/giấu mã PIN sự kiện.</summary>
        public bool IsEventPinVisible
        {
            get { return _isEventPinVisible; }
            // Notifications fire only when the value actually changes, and SyncEventPinPasswordBox
            // runs only when switching back to the masked view.
            set
            {
                if (SetProperty(ref _isEventPinVisible, value))
                {
                    OnPropertyChanged(nameof(EventPinPlainVisibility));
                    OnPropertyChanged(nameof(EventPinMaskedVisibility));
                    if (!value) SyncEventPinPasswordBox();
                }
            }
        }
        /// <summary>
        /// The two visibilities are always opposite, so exactly one of the plain and masked PIN
        /// controls is shown.
        /// </summary>
        public Visibility EventPinPlainVisibility => IsEventPinVisible ? Visibility.Visible : Visibility.Collapsed;
        public Visibility EventPinMaskedVisibility => IsEventPinVisible ? Visibility.Collapsed : Visibility.Visible;

        /// <summary>Toast thông tin sự kiện.</summary>
        public Visibility EventInfoToastVisibility
        {
            // The setters are private, so only this window changes the toast; SetProperty raises
            // the change notification.
            get => _eventInfoToastVisibility;
            private set => SetProperty(ref _eventInfoToastVisibility, value);
        }
        public string EventInfoToastText
        {
            get => _eventInfoToastText;
            private set => SetProperty(ref _eventInfoToastText, value);
        }
        public Brush EventInfoToastDotBrush
        {
            get => _eventInfoToastDotBrush;
            private set => SetProperty(ref _eventInfoToastDotBrush, value);
        }

        public string EventInfoSubtitleText
        {
            get
            {
                if (SelectedEvent == null) return "Chưa chọn sự kiện";
                // CreatedAt is shown as day/month/year with a 24-hour time.
                return $"{SelectedEvent.Name} · Ngày tạo: {SelectedEvent.CreatedAt:dd/MM/yyyy HH:mm}";
            }
        }

        public string EventTopStatusLabel
        {
            get
            {
                // Finished is checked before upcoming, so an event with both flags reads as
                // finished. Anything else, including neither flag, is labelled running.
                if (SelectedEvent == null) return "Chưa xác định";
                if (SelectedEvent.IsFinished) return "Đã hoàn thành";
                if (SelectedEvent.IsUpcoming) return "Sắp diễn ra";
                return "Đang chạy";
            }
        }

        public Brush EventTopStatusPillBg
        {
            get
            {
                // The pill properties use the same order as the label. With no event selected they
                // fall through to the rose set used for running, while the label reads "Chưa xác
                // định".
                if (SelectedEvent?.IsFinished == true) return EiEmeraldSoft;
                if (SelectedEvent?.IsUpcoming == true) return EiBlueSoft;
                return EiRoseSoft;
            }
        }

        public Brush EventTopStatusPillBorder
        {
            get
            {
                if (SelectedEvent?.IsFinished == true) return EiEmeraldBorder;
                if (SelectedEvent?.IsUpcoming == true) return EiBlueBorder;
                return EiRoseBorder;
            }
        }

        public Brush EventTopStatusPillFg
        {
            get
            {
                if (SelectedEvent?.IsFinished == true) return EiEmeraldDark;
                if (SelectedEvent?.IsUpcoming == true) return EiBlueDark;
                return EiRoseDark;
            }
        }

        public Brush EventTopStatusPillDot
        {
            get
            {
                if (SelectedEvent?.IsFinished == true) return EiEmerald;
                if (SelectedEvent?.IsUpcoming == true) return EiBlue;
                return EiRose;
            }
        }

        /// <summary>
        /// Each of the three status tiles lights up on its own flag (IsUpcoming, IsRunning or
        /// IsFinished) and otherwise uses the idle surface and default border. The running tile
        /// reads IsRunning itself, unlike the label's fall-through.
        /// </summary>
        public Brush EventStatusUpcomingBg => SelectedEvent?.IsUpcoming == true ? EiBlueSoft : EiSurfaceIdle;
        public Brush EventStatusUpcomingBorder => SelectedEvent?.IsUpcoming == true ? EiBlue : EiBorderDefault;

        public Brush EventStatusRunningBg => SelectedEvent?.IsRunning == true ? EiRoseSoft : EiSurfaceIdle;
        public Brush EventStatusRunningBorder => SelectedEvent?.IsRunning == true ? EiRose : EiBorderDefault;

        public Brush EventStatusDoneBg => SelectedEvent?.IsFinished == true ? EiEmeraldSoft : EiSurfaceIdle;
        public Brush EventStatusDoneBorder => SelectedEvent?.IsFinished == true ? EiEmerald : EiBorderDefault;

        /// <summary>
        /// PasswordBox.Password cannot be bound, so the masked PIN box is filled from the selected
        /// event's AdminPin here: when the PIN is masked again and whenever the event info panel is
        /// refreshed while masked.
        /// </summary>
        private void SyncEventPinPasswordBox()
        {
            if (EventInfoPinPasswordBox is null) return;
            string pin = SelectedEvent?.AdminPin ?? "";
            if (EventInfoPinPasswordBox.Password != pin)
            {
                EventInfoPinPasswordBox.Password = pin;
            }
        }

        /// <summary>
        /// The event info panel's texts and status brushes are computed from SelectedEvent, so this
        /// raises every one of them; call it after the selection, its status, time, PIN, folder or
        /// booking window changed.
        /// </summary>
        public void NotifyEventInfoRedesignProperties()
        {
            OnPropertyChanged(nameof(EventInfoSubtitleText));
            OnPropertyChanged(nameof(EventTopStatusLabel));
            OnPropertyChanged(nameof(EventTopStatusPillBg));
            OnPropertyChanged(nameof(EventTopStatusPillBorder));
            OnPropertyChanged(nameof(EventTopStatusPillFg));
            OnPropertyChanged(nameof(EventTopStatusPillDot));
            OnPropertyChanged(nameof(EventStatusUpcomingBg));
            OnPropertyChanged(nameof(EventStatusUpcomingBorder));
            OnPropertyChanged(nameof(EventStatusRunningBg));
            OnPropertyChanged(nameof(EventStatusRunningBorder));
            OnPropertyChanged(nameof(EventStatusDoneBg));
            OnPropertyChanged(nameof(EventStatusDoneBorder));
            if (!IsEventPinVisible) SyncEventPinPasswordBox();
        }

        /// <summary>
        /// Shows the event info toast with a green dot for a success and a red one otherwise; it
        /// hides itself after 3 seconds unless a newer toast has replaced it by then.
        /// </summary>
        private void ShowEventInfoToast(string text, bool isSuccess)
        {
            _eventInfoToastCts?.Cancel();
            var cts = new System.Threading.CancellationTokenSource();
            _eventInfoToastCts = cts;

            EventInfoToastText = text;
            EventInfoToastDotBrush = isSuccess ? EiEmerald : EiDanger;
            EventInfoToastVisibility = Visibility.Visible;
            ScheduleEventInfoToastHide(cts);
        }
    }
}
