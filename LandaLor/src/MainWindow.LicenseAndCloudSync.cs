/*
 * Handles three jobs for the main screen: leaving for sign-in when the licence lapses, keeping
 * events in step with the cloud account, and showing printer media levels. CheckLicense tears
 * everything down at once. HandleGracefulLicenseRevocationAsync first waits for a capture to end,
 * then counts down before doing the same teardown. Both check and set _returningToSignIn, so only
 * one of them ever logs out. SyncConfigurationsAsync runs one guarded pass: it refreshes storage
 * use, installs pending cloud edits through InstallCloudEvent, and then pushes at most one local
 * event. The printer properties all read _dnpLatestSnapshot and map its severity to text and
 * brushes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Printing;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LandaLor.Models;
using LandaLor.Services;
using LandaLor.Views;

namespace LandaLor
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Sign-in state: the window is on its way back to sign-in; the graceful countdown is
        /// running. Sync state: a pass or a download holds the configuration; the next pass may
        /// start at _nextSyncAttempt, storage is read again at _nextStorageRefresh, and
        /// _syncFailures counts whole passes that failed in a row.
        /// </summary>
        private bool _returningToSignIn;
        private bool _expiryCountdownRunning;
        private bool _configurationBusy;
        private bool _downloadingEvent;
        private DateTime _nextSyncAttempt;
        private DateTime _nextStorageRefresh;
        private int _syncFailures;

        /// <summary>
        /// The licence holds (signed in, not blocked or expired, offline ticket still valid), also
        /// while the server is out of reach.
        /// </summary>
        private bool LicenseActive => LicenseService.Current.CanOperate;

        /// <summary>
        /// Joins the window to the account. The licence timer looks at the licence every second:
        /// once it lapses, the graceful revocation starts, and only one at a time (its finally
        /// clears _expiryCountdownRunning). Each cloud poll also runs a configuration sync pass
        /// and an event catalog refresh; both hold themselves back by their own guards (licence,
        /// guest, download) and delays.
        /// </summary>
        private void InitializeCloud()
        {
            _licenseTimer.Tick += (_, _) =>
            {
                if (LicenseActive || _expiryCountdownRunning || _returningToSignIn) return;
                _expiryCountdownRunning = true;
                _ = HandleGracefulLicenseRevocationAsync();
            };
            _licenseTimer.Start();
            _cloudPollTimer.Tick += async (_, _) =>
            {
                await SyncConfigurationsAsync();
                await RefreshEventCatalogAsync();
            };
        }

        /// <summary>
        /// After the account window: a logout there, or a licence found lapsed, leaves for sign-in
        /// through CheckLicense.
        /// </summary>
        private void LicenseChanged() => CheckLicense();

        /// <summary>
        /// Returns true while the licence is active. Otherwise it warns on every call, but the
        /// teardown runs only on the first failing call. Callers are expected to abandon their
        /// action when this returns false.
        /// </summary>
        private bool CheckLicense()
        {
            if (LicenseActive) return true;
            ShowNonBlockingWarning("Tài khoản hoặc thiết bị đã bị khóa hoặc hết hạn. Vui lòng đăng nhập lại.", "Booth Manager");
            if (!_returningToSignIn)
            {
                // The flag is raised before any teardown step. A second call, or the graceful
                // countdown, which checks this flag, therefore cannot start a second logout.
                _returningToSignIn = true;
                _captureCancellation?.Cancel();
                // Any exception from stopping or hiding the video is swallowed, so the timer, the
                // QR image and the share server are still cleared.
                try { CloudCountdownVideo?.Stop(); if (CloudCountdownVideo != null) CloudCountdownVideo.Visibility = Visibility.Hidden; } catch { }
                _qrCountdownTimer?.Stop(); QrModalImage = null;
                _photoShareServer?.Stop();
                // Logout runs on a pool thread and the sign-in window is shown back on the
                // dispatcher. The task is discarded, so CheckLicense returns false without waiting
                // for it.
                _ = Task.Run(async () =>
                {
                    await LicenseService.Current.LogoutAsync();
                    await Dispatcher.InvokeAsync(() => ((App)Application.Current).ShowSignIn());
                });
            }
            return false;
        }
        /// <summary>
        /// Lets a guest's session finish before leaving. It polls once a second while a capture is
        /// active, for at most 90 polls, then shows a 10-second countdown in StatusText. It gives
        /// up at any step if the licence becomes active again or another path is already returning.
        /// The finally always clears _expiryCountdownRunning, even on an exception.
        /// </summary>
        private async Task HandleGracefulLicenseRevocationAsync()
        {
            try
            {
                int waitChecks = 0;
                // Post-increment caps the loop body at 90 runs, about 90 seconds. If a capture is
                // still going after that, the countdown starts anyway.
                while ((_captureWorkflowActive || _isCapturing) && waitChecks++ < 90)
                {
                    await Task.Delay(1000);
                    if (LicenseActive || _returningToSignIn) return;
                }

                // Counts sec from 10 down to 1, writing one status message per second. The licence
                // and flag are rechecked before each message.
                for (int sec = 10; sec >= 1; sec--)
                {
                    if (LicenseActive || _returningToSignIn) return;
                    await Dispatcher.InvokeAsync(() => StatusText = $"Giấy phép đã hết hạn hoặc bị khóa. Chuyển về màn hình đăng nhập sau {sec} giây...");
                    await Task.Delay(1000);
                }
                if (LicenseActive || _returningToSignIn) return;

                // The licence and flag are checked again on the dispatcher, so this check and the
                // raising of _returningToSignIn happen together on the UI thread.
                await Dispatcher.InvokeAsync(async () =>
                {
                    if (LicenseActive || _returningToSignIn) return;
                    _returningToSignIn = true;
                    _captureCancellation?.Cancel();
                    try { CloudCountdownVideo?.Stop(); if (CloudCountdownVideo != null) CloudCountdownVideo.Visibility = Visibility.Hidden; } catch { }
                    _qrCountdownTimer?.Stop(); QrModalImage = null;
                    _photoShareServer?.Stop();
                    await LicenseService.Current.LogoutAsync();
                    ((App)Application.Current).ShowSignIn();
                });
            }
            catch { }
            finally { _expiryCountdownRunning = false; }
        }
        /// <summary>
        /// ShowDialog blocks until the account window closes, and only then does LicenseChanged
        /// run.
        /// </summary>
        private void CloudAccount_Click(object sender, RoutedEventArgs e)
        { new AccountWindow { Owner = this }.ShowDialog(); LicenseChanged(); }
        /// <summary>
        /// Plays only when the selected event names a file that exists; otherwise the video is left
        /// as it was. Position is reset so a replay starts from the first frame.
        /// </summary>
        private void StartCloudCountdown()
        {
            string path = SelectedEvent?.CloudCountdownPath;
            if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
            {
                CloudCountdownVideo.Source = new Uri(path);
                CloudCountdownVideo.Position = TimeSpan.Zero;
                CloudCountdownVideo.Visibility = Visibility.Visible;
                CloudCountdownVideo.Play();
            }
        }
        private void StopCloudCountdown()
        { CloudCountdownVideo.Stop(); CloudCountdownVideo.Visibility = Visibility.Hidden; }
        /// <summary>
        /// Set only by SyncConfigurationsAsync, where it is clamped to 0–100. The setter raises no
        /// change, so the caller notifies bindings itself.
        /// </summary>
        public double CloudStoragePercent { get; private set; }
        /// <summary>
        /// Returns copies of the booth's two selected printer profiles, skipping nulls, made by a
        /// JSON round trip so edits never touch the profiles themselves. For example, if only the
        /// second profile is set, its copy becomes index 0 and takes the primary slot.
        /// </summary>
        private List<PrinterProfile> CapturePortablePrinters(EventDefinition ev)
        {
            // Copies of the printers configured in this booth, pinned to the event's cloud printer slots.
            var assignments = new[] { SelectedDnpProfile, SelectedEpsonProfile }.Where(p => p != null)
                .Select(p => JsonSerializer.Deserialize<PrinterProfile>(JsonSerializer.Serialize(p))).ToList();
            // Only as many copies as the event has cloud printer slots receive a slot Id, Name and
            // Role. With two profiles and one slot, the second copy is returned with its own Id
            // and Name.
            for (int i = 0; i < Math.Min(assignments.Count, ev.CloudPrinters?.Count ?? 0); i++)
            {
                assignments[i].Id = ev.CloudPrinters[i].Id;
                assignments[i].Name = ev.CloudPrinters[i].Name;
                assignments[i].Role = i == 0 ? "Primary" : "Secondary";
                // The secondary printer never keeps a missing or 6x4/4x6 paper size.
                if (i == 1)
                {
                    if (string.IsNullOrWhiteSpace(assignments[i].PaperSize)
                        || assignments[i].PaperSize == "6x4" || assignments[i].PaperSize == "4x6")
                        assignments[i].PaperSize = "A4";
                }
                // The booth's own Windows printer name wins. The slot's name fills in only a blank
                // one.
                if (string.IsNullOrWhiteSpace(assignments[i].WindowsPrinterName))
                    assignments[i].WindowsPrinterName = ev.CloudPrinters[i].WindowsPrinterName;
            }
            return assignments;
        }
        /// <summary>
        /// Merges a cloud copy of an event into the local list. Events being deleted are ignored.
        /// When a local copy exists, booth-side settings are carried over, and the local entry is
        /// then replaced by the imported object. Templates, cards, the event list and the selection
        /// are rebuilt, events are saved, and the event is recorded as synced.
        /// </summary>
        private void InstallCloudEvent(EventDefinition imported)
        {
            if (imported == null || _deletingEventIds.Contains(imported.Id)) return;
            var existing = _allEvents.FirstOrDefault(x => x.Id == imported.Id);
            var selectedId = SelectedEvent?.Id;
            if (existing != null)
            {
                // The data directory comes from the local event, passed through
                // AppPaths.ResolveEventDataDirectory, not from the cloud copy.
                imported.DataDirectory = AppPaths.ResolveEventDataDirectory(existing.DataDirectory, imported.Id, imported.Name);
                imported.AdminPin = existing.AdminPin;
                // Every writable property whose name ends in "Count" keeps its local value, except
                // ExtraShotsCount, which comes from the cloud. Any future property with that
                // suffix is kept local automatically.
                foreach (var property in typeof(EventDefinition).GetProperties().Where(p => p.CanWrite && p.Name.EndsWith("Count") && p.Name != nameof(EventDefinition.ExtraShotsCount)))
                    property.SetValue(imported, property.GetValue(existing));
                imported.AutoPrintAfterCapture = existing.AutoPrintAfterCapture;
                imported.ConfirmBeforePrint = existing.ConfirmBeforePrint;
                imported.ProtectFrameColorsOnPrint = existing.ProtectFrameColorsOnPrint;
                imported.PrintToBothPrinters = existing.PrintToBothPrinters;
                imported.EnablePrintLimits = existing.EnablePrintLimits;
                // The booth's print limits win unless only the cloud copy has a value.
                if (existing.EventPrintLimit > 0 || imported.EventPrintLimit <= 0) imported.EventPrintLimit = existing.EventPrintLimit;
                if (existing.Printer1Limit > 0 || imported.Printer1Limit <= 0) imported.Printer1Limit = existing.Printer1Limit;
                if (existing.Printer2Limit > 0 || imported.Printer2Limit <= 0) imported.Printer2Limit = existing.Printer2Limit;
                if (existing.MaxPrintsPerSession > 0 || imported.MaxPrintsPerSession <= 0) imported.MaxPrintsPerSession = existing.MaxPrintsPerSession;
                if (!string.IsNullOrWhiteSpace(existing.Printer1Model)) imported.Printer1Model = existing.Printer1Model;
                if (!string.IsNullOrWhiteSpace(existing.Printer2Model)) imported.Printer2Model = existing.Printer2Model;
                if (!string.IsNullOrWhiteSpace(existing.PrintButtonText)) imported.PrintButtonText = existing.PrintButtonText;
                if (!string.IsNullOrWhiteSpace(existing.PrintingMessage)) imported.PrintingMessage = existing.PrintingMessage;
                // Keep the local cloud printers only when the imported event carries none.
                if (existing.CloudPrinters != null && existing.CloudPrinters.Count > 0
                    && (imported.CloudPrinters == null || imported.CloudPrinters.Count == 0))
                    imported.CloudPrinters = existing.CloudPrinters;
                // Removing before adding keeps one entry per Id. The imported event ends up last
                // in _allEvents.
                _allEvents.Remove(existing);
            }
            _allEvents.Add(imported);
            // Templates are reloaded from TemplateRepository before the cards are rebuilt, so the
            // cards show what the repository now holds.
            Templates.Clear();
            foreach (var item in new TemplateRepository().Load()) Templates.Add(item);
            RebuildTemplateCards();
            RebuildEventList();
            // Selection is restored by the Id captured beforehand. If the replaced event was
            // selected, the new object is selected; otherwise the old Id is looked up again.
            SelectedEvent = selectedId == imported.Id ? imported : _allEvents.FirstOrDefault(x => x.Id == selectedId);
            RebuildActiveTemplateCards();
            SaveEvents();
            NotifyLiveSharingVisibilities();
            EventCloudService.RememberSynced(imported);
        }
        /// <summary>
        /// True while a guest is capturing, choosing photos or filters, or while the booth screen
        /// is showing a preview image.
        /// </summary>
        private bool IsGuestBusyInBooth => _isCapturing || _isPhotoSelecting || _isFilterSelecting || (_activeScreen == BoothScreenKey && PreviewImage != null);
        /// <summary>
        /// One sync pass. It runs only when no other pass is active, the licence is active, no
        /// guest is busy, no event is downloading and the backoff time has passed. If the whole
        /// pass fails, _syncFailures grows and _nextSyncAttempt backs off on the same 20 s to 300 s
        /// schedule used for single events.
        /// </summary>
        private async Task SyncConfigurationsAsync()
        {
            // Configuration is never synced while a guest is being served.
            if (_configurationBusy || !LicenseActive || IsGuestBusyInBooth || _downloadingEvent || DateTime.UtcNow < _nextSyncAttempt) return;
            // Passes start on the dispatcher, as TriggerConfigurationSync shows, so this
            // check-and-set is not contended there.
            _configurationBusy = true;
            try
            {
                // Storage is read at most every five minutes. The next time is set before the
                // request, so a failed read also waits five minutes.
                if (DateTime.UtcNow >= _nextStorageRefresh)
                {
                    _nextStorageRefresh = DateTime.UtcNow.AddMinutes(5);
                    try
                    {
                        var usage = await LicenseService.Current.RequestAsync("/storage", HttpMethod.Get);
                        double used = usage.GetProperty("used_bytes").GetDouble(), quota = usage.GetProperty("quota_bytes").GetDouble();
                        // For example, 1,610,612,736 bytes used shows "1.50 GB". A quota of 0
                        // gives 0 %, and use above the quota gives 100 %.
                        CloudStorageText = $"{used / 1024d / 1024 / 1024:0.00} GB đã dùng / {quota / 1024d / 1024 / 1024:0.##} GB được cấp";
                        CloudStoragePercent = quota > 0 ? Math.Min(100, used / quota * 100) : 0;
                        CloudStorageStatus = "Đã cập nhật " + DateTime.Now.ToString("HH:mm");
                        OnPropertyChanged(nameof(CloudStorageText)); OnPropertyChanged(nameof(CloudStoragePercent)); OnPropertyChanged(nameof(CloudStorageStatus));
                    }
                    catch
                    {
                        // A storage failure changes only this status; the pass goes on to the
                        // event changes.
                        CloudStorageStatus = "Chưa cập nhật được dung lượng";
                        OnPropertyChanged(nameof(CloudStorageStatus));
                    }
                }
                // Apply pending cloud changes to the operator's own events; a change is
                // skipped when the local event was edited while downloading.
                var ids = await LicenseService.Current.RequestAsync("/event-changes", HttpMethod.Get);
                foreach (var idElement in ids.EnumerateArray())
                {
                    // A guest starting a session ends the whole pass, leaving the remaining
                    // changes for a later pass.
                    if (IsGuestBusyInBooth) return;
                    string id = idElement.GetProperty("event_id").GetString();
                    var local = _allEvents.FirstOrDefault(x => x.Id == id && x.CloudOwnerId == LicenseService.Current.UserId);
                    // Events owned by another user are skipped, and so are finished events unless
                    // selected. && binds tighter than ||, so this reads null || (not selected &&
                    // finished).
                    if (local == null || local != SelectedEvent && local.IsFinished) continue;
                    // The fingerprint is taken before the download. If the local event changes
                    // while the payload is pulled, the import is dropped and neither applied nor
                    // downloaded is posted.
                    string before = EventCloudService.Fingerprint(local);
                    var applied = await LicenseService.Current.RequestAsync($"/events/{id}/applied-payload", HttpMethod.Get);
                    // The pull is told the event id, local name and the payload's revision; the
                    // other three arguments are null.
                    var imported = await EventCloudService.PullBundleAsync(new(id, local.Name, applied.GetProperty("revision").GetInt32(), null, null, null), applied);
                    if (IsGuestBusyInBooth || before != EventCloudService.Fingerprint(local)) continue;
                    InstallCloudEvent(imported);
                    // Acknowledgements are sent only after InstallCloudEvent has saved: first the
                    // applied generation, then the installed revision.
                    await LicenseService.Current.RequestAsync($"/events/{id}/applied", HttpMethod.Post, new { generation = applied.GetProperty("generation").GetString() });
                    await LicenseService.Current.RequestAsync($"/events/{id}/downloaded", HttpMethod.Post, new { revision = imported.CloudRevision });
                    ShowConfigurationToast();
                }
                // Templates are loaded once per pass and shared by every NeedsSync and Fingerprint
                // call below.
                var chooseCatalog = new TemplateRepository().Load();
                // Upload local, unfinished events; the selected event goes first.
                var today = DateTime.Today;
                // Candidates are events not being deleted, not cloud-only, with at least one
                // template, and unowned or owned by this user. Beyond that, an event must be
                // selected, or unfinished and running, upcoming or dated today or later. The
                // selected event sorts first, then the most recently updated.
                var upcoming = _allEvents
                    .Where(by => !_deletingEventIds.Contains(by.Id) && !by.IsCloudOnly && by.TemplateIds.Count > 0
                        && (string.IsNullOrEmpty(by.CloudOwnerId) || by.CloudOwnerId == LicenseService.Current.UserId))
                    .Where(by => by == SelectedEvent || !by.IsFinished && (by.IsRunning || by.IsUpcoming || by.EventDate.Date >= today))
                    .OrderByDescending(e => e == SelectedEvent).ThenByDescending(e => e.UpdatedAt).ToList();
                foreach (var imported in upcoming)
                {
                    // A capture starting ends the pass before any further push.
                    if (_isCapturing) return;
                    if (_deletingEventIds.Contains(imported.Id) || !_allEvents.Contains(imported) || imported.IsCloudOnly || imported.TemplateIds.Count == 0) continue;
                    if (!string.IsNullOrEmpty(imported.CloudOwnerId) && imported.CloudOwnerId != LicenseService.Current.UserId) continue;
                    // An event in backoff is skipped until its retry time.
                    if (_eventRetries.TryGetValue(imported.Id, out var retry) && retry.RetryAfterUtc > DateTime.UtcNow) continue;
                    // The selected event's printers are refreshed from the booth profiles before
                    // NeedsSync, so a printer change alone can make it need an upload.
                    if (imported == SelectedEvent) imported.CloudPrinters = CapturePortablePrinters(imported);
                    var syncCatalog = chooseCatalog;
                    if (!EventCloudService.NeedsSync(imported, syncCatalog)) continue;
                    // The push works on a JSON snapshot. The fingerprint recorded as synced is the
                    // one taken before the push, so edits made during it still count as unsynced.
                    var pending = JsonSerializer.Deserialize<EventDefinition>(JsonSerializer.Serialize(imported));
                    var before = EventCloudService.Fingerprint(pending, syncCatalog);
                    try
                    {
                        int cloudRevision = await EventCloudService.PushAsync(pending, null, false);
                        // If the event was deleted or removed while the push ran, the result is
                        // discarded.
                        if (_deletingEventIds.Contains(imported.Id) || !_allEvents.Contains(imported))
                            continue;
                        imported.CloudOwnerId = LicenseService.Current.UserId;
                        imported.CloudRevision = cloudRevision;
                        SaveEvents(); EventCloudService.RememberSynced(pending, before); imported.SyncStatus = "✓ Đã sao lưu cấu hình"; imported.AvailableCloudRevision = cloudRevision; imported.RefreshSyncAvailability(); _eventRetries.Remove(imported.Id);
                        StatusText = "Đã đồng bộ layout và cấu hình: " + imported.Name;
                        // After one successful push the pass ends, so at most one event is
                        // uploaded per pass, with at least 10 seconds before the next.
                        _syncFailures = 0; _nextSyncAttempt = DateTime.UtcNow.AddSeconds(10);
                        return;
                    }
                    catch (Exception ex)
                    {
                        LicenseService.Current.ClearAssetMemo();
                        int retryAttempt = _eventRetries.TryGetValue(imported.Id, out var currentRetry) ? currentRetry.Failures + 1 : 1;
                        // Backoff is 10·2^attempt seconds, with the exponent capped at 5 and the
                        // delay at 300. Attempt 1 waits 20 s, 2 waits 40 s, 4 waits 160 s, and 5
                        // or more wait 300 s.
                        _eventRetries[imported.Id] = (retryAttempt, DateTime.UtcNow.AddSeconds(Math.Min(300, 10 * Math.Pow(2, Math.Min(5, retryAttempt)))));
                        // An error mentioning the QR coordinates ("tọa độ QR") is shown as a
                        // preparing message instead of the raw text.
                        var displayMessage = ex.Message.Contains("tọa độ QR", StringComparison.OrdinalIgnoreCase)
                            ? "Đang chuẩn bị đồng bộ..." : ex.Message;
                        imported.SyncStatus = "Chờ thử lại: " + displayMessage; StatusText = "Đang đồng bộ cấu hình " + imported.Name;
                        return;
                    }
                }
            }
            catch (Exception ex) { _nextSyncAttempt = DateTime.UtcNow.AddSeconds(Math.Min(300, 10 * Math.Pow(2, Math.Min(5, ++_syncFailures)))); StatusText = "Đồng bộ cấu hình: " + ex.Message; CloudStorageStatus = "Chưa cập nhật được dung lượng"; OnPropertyChanged(nameof(CloudStorageStatus)); }
            finally { _configurationBusy = false; }
        }
        /// <summary>
        /// async void, so the sync pass does not wait for the toast. The popup sits near the
        /// window's right edge and closes after 4.5 seconds unless the dispatcher is shutting down.
        /// Exceptions are swallowed.
        /// </summary>
        private async void ShowConfigurationToast()
        {
            try
            {
                // With ActualWidth 1920 the offset is 1530. Windows narrower than 398 px clamp it
                // to 8.
                var popup = new System.Windows.Controls.Primitives.Popup { PlacementTarget = this, Placement = System.Windows.Controls.Primitives.PlacementMode.Relative, HorizontalOffset = Math.Max(8, ActualWidth - 390), VerticalOffset = 24, StaysOpen = true };
                popup.Child = new Border { Background = new SolidColorBrush(Color.FromRgb(220, 248, 236)), CornerRadius = new CornerRadius(12), Padding = new Thickness(20), Child = new TextBlock { Text = "✓ Đã áp dụng chỉnh sửa từ trang chủ", Foreground = Brushes.DarkGreen } };
                popup.IsOpen = true; await Task.Delay(4500); if (!Dispatcher.HasShutdownStarted) popup.IsOpen = false;
            }
            catch { }
        }
        /// <summary>
        /// Clearing _nextSyncAttempt skips the backoff and the 10-second gap; the other guards in
        /// SyncConfigurationsAsync still apply. The pass itself is queued onto the dispatcher.
        /// </summary>
        public void TriggerConfigurationSync()
        {
            _nextSyncAttempt = DateTime.MinValue;
            _ = Task.Run(async () => { try { await Dispatcher.InvokeAsync(async () => await SyncConfigurationsAsync()); } catch { } });
        }

        // ======== Giấy & mực máy in DNP ========
        private DnpPrinterTelemetry PrimaryDnpPrinter => _dnpLatestSnapshot?.PrimaryPrinter;

        /// <summary>
        /// True when either selected profile's Windows printer name passes
        /// PrinterService.IsLikelyDnpPrinterName.
        /// </summary>
        private bool HasConfiguredDnpProfile =>
            PrinterService.IsLikelyDnpPrinterName(SelectedDnpProfile?.WindowsPrinterName) ||
            PrinterService.IsLikelyDnpPrinterName(SelectedEpsonProfile?.WindowsPrinterName);

        public bool IsDnpRefreshing
        {
            get => _isDnpRefreshing;
            // The two dependent properties are notified only when SetProperty reports a change.
            private set { if (SetProperty(ref _isDnpRefreshing, value)) { OnPropertyChanged(nameof(CanRefreshDnp)); OnPropertyChanged(nameof(DnpRefreshButtonText)); } }
        }
        public bool CanRefreshDnp => !_isDnpRefreshing;
        public string DnpRefreshButtonText => _isDnpRefreshing ? "Đang đọc..." : "Làm mới DNP";

        /// <summary>
        /// Show the card only when a DNP printer is connected or a configured
        /// printer profile looks like a DNP printer.
        /// </summary>
        public Visibility DnpMonitorCardVisibility => PrimaryDnpPrinter == null && !HasConfiguredDnpProfile ? Visibility.Collapsed : Visibility.Visible;
        /// <summary>
        /// DnpConnectedVisibility and DnpDisconnectedHintVisibility are exact opposites, so one of
        /// the two panels is always shown.
        /// </summary>
        public Visibility DnpConnectedVisibility => PrimaryDnpPrinter == null ? Visibility.Collapsed : Visibility.Visible;
        public Visibility DnpDisconnectedHintVisibility => PrimaryDnpPrinter == null ? Visibility.Visible : Visibility.Collapsed;
        /// <summary>
        /// PortIndex is shown 1-based: index 0 appears as "USB #1".
        /// </summary>
        public string DnpModelTitle => PrimaryDnpPrinter == null
            ? "Theo dõi giấy & mực máy in DNP (RX1 / RX1HS / DS)"
            : $"{PrimaryDnpPrinter.ModelName} (USB #{PrimaryDnpPrinter.PortIndex + 1})";

        /// <summary>
        /// Photos remaining in the current roll, as the raw remaining-media
        /// counter. A negative counter (not readable) renders as "--".
        /// </summary>
        public string DnpRemainingText
        {
            get
            {
                // The snapshot's printer is read once, so both checks and the format use the same
                // object.
                var printer = PrimaryDnpPrinter;
                if (printer == null || printer.MediaRemaining < 0) return "--";
                // Invariant "N0" groups thousands with commas: 1234 shows as "1,234".
                return printer.MediaRemaining.ToString("N0", System.Globalization.CultureInfo.InvariantCulture);
            }
        }
        public string DnpRemainingSubText
        {
            get
            {
                // With no printer, a deferred scan is reported first, then a missing probe, then
                // the plain not-detected hint.
                var printer = PrimaryDnpPrinter;
                if (printer == null)
                {
                    if (_dnpLatestSnapshot?.IsDeferredWhilePrinting == true)
                        return "Đang tạm hoãn đọc USB để tránh xung đột lệnh in...";
                    if (_dnpLatestSnapshot != null && !_dnpLatestSnapshot.ProbeAvailable)
                        return "Thiếu mô-đun dnp/cspstat.dll";
                    return "Chưa phát hiện máy in DNP qua USB · Bật nguồn & cắm cáp rồi bấm Làm mới";
                }
                if (printer.MediaRemaining < 0)
                    return "Không đọc được bộ đếm cuộn mực (kiểm tra lắp giấy/mực)";
                return $"ảnh còn lại / cuộn ~{printer.EstimatedRollCapacity:N0} ảnh ({printer.MediaRemainingPercent:0}%)";
            }
        }
        /// <summary>
        /// 0 when no printer is known, which leaves the bar empty.
        /// </summary>
        public double DnpRemainingPercent => PrimaryDnpPrinter?.MediaRemainingPercent ?? 0;

        /// <summary>
        /// Bar/accent foreground by the printer's effective severity.
        /// </summary>
        public Brush DnpProgressFg => PrimaryDnpPrinter == null ? DnpNeutralDot :
            PrimaryDnpPrinter.EffectiveSeverity switch
            {
                DnpAlertSeverity.Error => DnpErrDot,
                DnpAlertSeverity.Warning => DnpWarnDot,
                DnpAlertSeverity.Printing => DnpPrintDot,
                _ => DnpOkDot
            };

        /// <summary>
        /// Unlike the foreground, Printing severity falls through to the healthy track colour here.
        /// </summary>
        public Brush DnpProgressBg => PrimaryDnpPrinter == null ? DnpNeutralPillBg :
            PrimaryDnpPrinter.EffectiveSeverity switch
            {
                DnpAlertSeverity.Warning => DnpWarnTrack,
                DnpAlertSeverity.Error => DnpErrTrack,
                _ => DnpOkTrack
            };

        /// <summary>Card gradient background: tinted by severity only when not healthy.</summary>
        public Brush DnpCardBg => PrimaryDnpPrinter == null ? DnpCardNeutralBg :
            PrimaryDnpPrinter.EffectiveSeverity switch
            {
                DnpAlertSeverity.Warning => DnpWarnBg,
                DnpAlertSeverity.Error => DnpErrBg,
                _ => DnpCardNeutralBg
            };

        /// <summary>
        /// Healthy and printing states get the OK border; no printer gets the neutral border.
        /// </summary>
        public Brush DnpCardBorder => PrimaryDnpPrinter == null ? DnpCardNeutralBorder :
            PrimaryDnpPrinter.EffectiveSeverity switch
            {
                DnpAlertSeverity.Warning => DnpWarnBorder,
                DnpAlertSeverity.Error => DnpErrBorder,
                _ => DnpOkBorder
            };

        /// <summary>Short tag shown on the health pill next to the printer name.</summary>
        public string DnpStatusBadgeText
        {
            get
            {
                // Order matters here. A deferred scan wins even when a printer is known, then a
                // hardware error, printing, critical media and low media. For example, healthy
                // hardware with IsLowMedia set shows the low-media tag rather than StatusTextVi.
                if (_dnpLatestSnapshot?.IsDeferredWhilePrinting == true) return "Đang in · Tạm hoãn quét";
                var printer = PrimaryDnpPrinter;
                if (printer == null) return "Chưa kết nối USB";
                if (printer.HardwareSeverity == DnpAlertSeverity.Error) return printer.StatusTextVi;
                if (printer.HardwareSeverity == DnpAlertSeverity.Printing) return "Đang in...";
                if (printer.IsCriticalMedia) return "Rất ít giấy/mực!";
                if (printer.IsLowMedia) return "Sắp hết giấy/mực";
                return printer.StatusTextVi;
            }
        }
    }
}
