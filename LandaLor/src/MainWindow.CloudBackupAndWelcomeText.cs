/*
 * Uploads an event's settings and frame templates to the cloud, backs up event photos for one
 * event or for all local events, marks an event completed, and supplies the bindable properties
 * behind the welcome-screen text editor. An upload runs in a fixed order: guard checks, printer
 * capture for the selected event, saving each template layout into the event folder, a JSON deep
 * copy, the push, and then the new revision and sync status written onto the live event together
 * with a remembered fingerprint. Both photo-backup handlers restore the outbox before backing up
 * files on a worker thread, then refresh the upload summary. Every welcome-editor property goes
 * through ActiveWelcomeTextTag, which maps the selected gizmo to one of seven text slots on
 * SelectedEvent. Each setter pushes an undo snapshot before it writes, then updates the gizmo and
 * requests an auto-save.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.IO;
using System.Net.NetworkInformation;
using System.Printing;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Windows.Markup;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Documents.Serialization;
using System.Windows.Xps;
using System.Windows.Xps.Packaging;
using System.Xml.Serialization;
using System.Windows.Threading;
using LandaLor.Models;
using LandaLor.Services;
using LandaLor.Views;

namespace LandaLor;

public partial class MainWindow : Window, System.ComponentModel.INotifyPropertyChanged, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector
{
    /// <summary>
    /// Returns true only when the push finished and the local bookkeeping was saved; every guard
    /// and every exception returns false. Message boxes appear only when showNotification is true,
    /// while StatusText is updated on every path that gets past the guards.
    /// </summary>
    public async Task<bool> ForcePushEventToCloudAsync(EventDefinition ev, bool showNotification = false)
    {
        if (ev == null) return false;

        // Không cho đồng bộ lên đám mây nếu sự kiện đã hoàn thành (ngoại trừ lúc vừa bấm hoàn thành nó mới chạy cái này)
        if (ev != SelectedEvent && ev.IsFinished)
        {
            if (showNotification) MessageBox.Show(this, $"Sự kiện '{ev.Name}' đã kết thúc / hoàn thành nên không đồng bộ lên máy chủ.", "LanviNor", MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }

        // Authentication is checked before any disk or network work, so an unauthenticated call
        // leaves the event and its files untouched.
        if (!LicenseService.Current.IsAuthenticated)
        {
            if (showNotification) MessageBox.Show(this, "Bạn cần đăng nhập tài khoản trước khi tải cấu hình lên máy chủ.", "LanviNor", MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }

        try
        {
            StatusText = $"Đang chuẩn bị và tải cấu hình & frame của '{ev.Name}' lên máy chủ…";
            // Only the currently selected event gets CloudPrinters refreshed from
            // CapturePortablePrinters; any other event is pushed with the printer list it already
            // holds.
            if (ev == SelectedEvent)
            {
                ev.CloudPrinters = CapturePortablePrinters(ev);
            }

            // The full template set is loaded on every call and narrowed by CollectEventTemplates
            // to the templates this event uses; the size of that list is the frame count reported
            // in the status line and the dialog.
            var templateRepo = new TemplateRepository();
            var allTemplates = templateRepo.Load();
            var templates = EventCloudService.CollectEventTemplates(ev, allTemplates);

            // Every layout is written into the event directory before the snapshot is serialized
            // and pushed, so those writes always happen first.
            foreach (var t in templates) SaveLayoutToEventDirectory(ev, t);

            // The serialize-then-deserialize round trip yields a separate EventDefinition, so the
            // push works from the state at this moment even if the live event changes during the
            // await. The null-forgiving operator assumes the round trip never returns null.
            var snapshot = JsonSerializer.Deserialize<EventDefinition>(JsonSerializer.Serialize(ev))!;
            
            // Dispatcher.Invoke puts every StatusText write on the UI thread, whatever thread
            // raises the progress report.
            var progress = new Progress<string>(msg => Dispatcher.Invoke(() => StatusText = msg));
            int revision = await EventCloudService.PushAsync(snapshot, progress, true);

            // These values are assigned to the live event, not to the snapshot, and only after
            // PushAsync returns. CloudRevision and AvailableCloudRevision get the same revision
            // before RefreshSyncAvailability runs.
            ev.CloudOwnerId = LicenseService.Current.UserId;
            ev.CloudRevision = revision;
            ev.SyncStatus = "✓ Đã sao lưu cấu hình";
            ev.AvailableCloudRevision = revision;
            ev.RefreshSyncAvailability();
            // A successful push drops any retry entry kept for this event id, and SaveEvents then
            // persists the new revision and status.
            _eventRetries.Remove(ev.Id);
            SaveEvents();

            // The fingerprint is built from the same snapshot and template list that were pushed,
            // so the remembered state matches what was uploaded rather than any later edit.
            var fingerprint = EventCloudService.Fingerprint(snapshot, templates);
            EventCloudService.RememberSynced(snapshot, fingerprint);

            var msgStatus = $"Đã tải cấu hình & {templates.Count} frame của '{ev.Name}' lên máy chủ (bản {revision})!";
            StatusText = msgStatus;

            if (showNotification)
            {
                // The upload summary is refreshed only on the notifying path, just before the
                // success dialog.
                await RefreshUploadSummaryAsync();
                MessageBox.Show(this, 
                    $"Đã tải toàn bộ cấu hình và {templates.Count} khung ảnh (frame) của sự kiện '{ev.Name}' lên máy chủ thành công!\n\nPhiên bản máy chủ: Bản {revision}\n\nBây giờ bạn có thể đăng nhập trên máy tính khác, bấm 'Tải về' là có thể dùng ngay toàn bộ frame mới.", 
                    "LanviNor - Tải Lên Thành Công", 
                    MessageBoxButton.OK, 
                    MessageBoxImage.Information);
            }
            return true;
        }
        catch (Exception ex)
        {
            // If preparation or the push fails, CloudRevision, SyncStatus and the retry entry stay
            // as they were, because those assignments come after PushAsync.
            StatusText = $"Lỗi tải cấu hình & frame '{ev.Name}': {ex.Message}";
            if (showNotification)
            {
                MessageBox.Show(this, $"Không thể tải cấu hình và frame lên máy chủ:\n\n{ex.Message}", "LanviNor", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            return false;
        }
    }

    /// <summary>
    /// Handles a button whose DataContext is an EventUploadSummary row; clicks from any other
    /// element are ignored. The handler is async void, so every failure after the guards is caught
    /// below and shown in a dialog.
    /// </summary>
    private async void ResumeEventBackup_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.DataContext is not Services.EventUploadSummary item) return;

        if (!LicenseService.Current.IsAuthenticated)
        {
            MessageBox.Show(this, "Vui lòng đăng nhập tài khoản trước khi sao lưu lên đám mây.", "LanviNor", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The lookup tries the event id first and falls back to a case-insensitive name match only
        // when the row's EventId is blank. For example, a row with an empty id and the name
        // "Spring Gala" matches a local event named "spring gala"; if several events share that
        // name, the first one wins.
        var localEv = _allEvents.FirstOrDefault(ev => ev.Id == item.EventId) ?? (string.IsNullOrWhiteSpace(item.EventId) ? _allEvents.FirstOrDefault(x => x.Name.Equals(item.Name, StringComparison.OrdinalIgnoreCase)) : null);

        if (localEv == null)
        {
            MessageBox.Show(this, $"Không tìm thấy dữ liệu của sự kiện '{item.Name}'.", "LanviNor", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // A completed event is recognised by either flag or by its status text. The user must
        // answer Yes to continue, and any other answer returns before anything is changed.
        if (localEv.IsCompleted || localEv.IsFinished || localEv.Status.Equals("Đã hoàn thành", StringComparison.OrdinalIgnoreCase))
        {
            if (MessageBox.Show(this, "Sự kiện đã hoàn thành, tiếp tục upload các ảnh lên hay không?", "Xác nhận sao lưu ảnh", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }
        }

        StatusText = $"Đang kết nối Cloud và tải các ảnh của '{localEv.Name}'...";
        item.Summary = "Đang kết nối Cloud để tải ảnh...";

        try
        {
            var backupItem = new Models.EventBackupItem { EventId = localEv.Id, EventName = localEv.Name, DataDirectory = localEv.DataDirectory };
            // The progress callback captures this variable, so the final messages report the last
            // speed seen, or "0 KB/s" if no progress was ever reported.
            string lastSpeedText = "0 KB/s";
            // The reporter is created on the UI thread before the first await, so its callback
            // runs there even though the backup itself runs inside Task.Run. For example, a report
            // of 12 processed out of 40 at 1.2 MB/s sets the row summary to "Đang tải 12/40 ảnh •
            // Tốc độ: 1.2 MB/s".
            var progress = new Progress<LandaLor.Services.BackupProgressInfo>(p =>
            {
                lastSpeedText = p.SpeedText;
                var fileText = !string.IsNullOrEmpty(p.CurrentFile) ? $": {p.CurrentFile}" : "";
                StatusText = $"[{localEv.Name}] Đang tải {p.Processed}/{p.Total} ảnh ({p.SpeedText}){fileText}...";
                item.Summary = $"Đang tải {p.Processed}/{p.Total} ảnh • Tốc độ: {p.SpeedText}";
            });

            // The outbox is restored for this one event, with the flag set to true, before its
            // files are backed up. A false result from BackupEventFilesAsync becomes an
            // IOException that carries LastSyncError, so it reaches the catch block below.
            await Task.Run(async () =>
            {
                await _cloudSyncService.RestoreOutboxAsync(new[] { localEv }, true);
                
                if (!await _cloudSyncService.BackupEventFilesAsync(backupItem, progress))
                {
                    throw new IOException("Sao lưu chưa hoàn tất. " + _cloudSyncService.LastSyncError);
                }
            });

            await RefreshUploadSummaryAsync();

            // The success dialog appears only when the backup check passes and pending is 0.
            // Otherwise the pending and total counts, which the out parameters always assign, are
            // reported as work still going on in the background.
            if (Services.CloudSyncService.IsEventFullyBackedUp(localEv.DataDirectory, localEv.Id, localEv.Name, out int pending, out int totalFiles) && pending == 0)
            {
                StatusText = $"Đã sao lưu thành công toàn bộ {totalFiles} ảnh cho sự kiện '{localEv.Name}'! (Tốc độ TB: {lastSpeedText})";
                MessageBox.Show(this, $"Đã hoàn tất sao lưu 100% ảnh cho sự kiện '{localEv.Name}'!\n\n- Đã tải an toàn: {totalFiles}/{totalFiles} tệp tin\n- Tốc độ tải: {lastSpeedText}\n\nToàn bộ ảnh và bản in đã được tải lên Cloud an toàn.", "Sao lưu ảnh hoàn tất", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                StatusText = $"Đang tiếp tục tải {pending}/{totalFiles} tệp tin cho '{localEv.Name}' (Tốc độ: {lastSpeedText})...";
                MessageBox.Show(this, $"Đã kích hoạt sao lưu ảnh cho '{localEv.Name}'.\n\nHệ thống đang tiếp tục tải {pending}/{totalFiles} tệp tin còn thiếu lên Cloud trong nền (Tốc độ: {lastSpeedText}).", "Đang tải ảnh", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
        catch (Exception ex)
        {
            StatusText = $"Lỗi khi sao lưu ảnh '{localEv.Name}': {ex.Message}";
            MessageBox.Show(this, $"Không thể hoàn tất sao lưu ảnh:\n\n{ex.Message}", "Lỗi sao lưu", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Backs up every local event in one pass, with no per-file progress; all events are attempted
    /// even when some of them fail.
    /// </summary>
    private async void BackupAllPendingPhotos_Click(object sender, RoutedEventArgs e)
    {
        if (!LicenseService.Current.IsAuthenticated)
        {
            MessageBox.Show(this, "Vui lòng đăng nhập tài khoản trước khi sao lưu lên đám mây.", "LanviNor", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Events marked cloud-only, and events whose data directory is missing on disk, are
        // skipped; if none are left, the method only shows an information message.
        var localEvents = _allEvents.Where(ev => !ev.IsCloudOnly && Directory.Exists(ev.DataDirectory)).ToList();
        if (localEvents.Count == 0)
        {
            MessageBox.Show(this, "Không có sự kiện cục bộ nào cần sao lưu bù.", "LanviNor", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        StatusText = $"Đang tiến hành sao lưu bù cho {localEvents.Count} sự kiện...";
        try
        {
            var failedEvents = 0;
            // The outbox is restored once for the whole list, with the flag set to false, and the
            // events are then backed up one after another. Because the loop awaits each event in
            // turn, the captured failedEvents counter is never incremented by two events at once.
            await Task.Run(async () =>
            {
                await _cloudSyncService.RestoreOutboxAsync(localEvents, false);
                foreach (var ev in localEvents)
                {
                    var backupItem = new Models.EventBackupItem { EventId = ev.Id, EventName = ev.Name, DataDirectory = ev.DataDirectory };
                    if (!await _cloudSyncService.BackupEventFilesAsync(backupItem))
                    {
                        failedEvents++;
                    }
                }
            });

            // The summary is refreshed before the failure check, so it shows partial progress even
            // when the exception is thrown. That exception is caught by this handler's own catch,
            // so any failed event ends in the error dialog, which carries only the most recent
            // LastSyncError.
            await RefreshUploadSummaryAsync();
            if (failedEvents > 0)
            {
                throw new IOException($"Còn {failedEvents} sự kiện sao lưu chưa thành công. Ảnh vẫn còn trên máy. {_cloudSyncService.LastSyncError}");
            }

            StatusText = "Đã hoàn tất tiến trình sao lưu bù toàn bộ sự kiện!";
            MessageBox.Show(this, "Đã hoàn tất tiến trình sao lưu bù toàn bộ ảnh và bản in cho tất cả sự kiện!", "Sao lưu hoàn tất", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            StatusText = $"Lỗi khi sao lưu bù toàn bộ: {ex.Message}";
            MessageBox.Show(this, $"Không thể hoàn tất sao lưu bù:\n\n{ex.Message}", "Lỗi sao lưu", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Rebuilds BackupEvents from the local events and checks each one against its upload
    /// manifest in the background (no server request), which fills its counts and status texts.
    /// </summary>
    private void RefreshBackupCenterEvents()
    {
        BackupEvents.Clear();
        foreach (var ev in _allEvents.Where(ev => !ev.IsCloudOnly))
        {
            var item = new Models.EventBackupItem { EventId = ev.Id, EventName = ev.Name, DataDirectory = ev.DataDirectory };
            BackupEvents.Add(item);
            _ = Task.Run(() => _cloudSyncService.VerifyEventDriveSyncAsync(item));
        }
    }

    /// <summary>
    /// Sets and saves the event's status; with syncToCloud the event is pushed afterwards, which
    /// ForcePushEventToCloudAsync allows for a finished event only while it is the selected one.
    /// </summary>
    private async Task ChangeEventStatusAsync(EventDefinition ev, string status, bool syncToCloud)
    {
        ev.Status = status;
        SaveEvents();
        if (syncToCloud) await ForcePushEventToCloudAsync(ev);
    }

    /// <summary>
    /// Marks the event of the clicked summary row as completed, then refreshes the summary.
    /// </summary>
    private async void CompleteBackupEvent_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.DataContext is not Services.EventUploadSummary item) return;

        // Unlike the resume handler, this lookup matches by id only, with no fallback to the event
        // name.
        var localEv = _allEvents.FirstOrDefault(ev => ev.Id == item.EventId);
        if (localEv == null)
        {
            MessageBox.Show(this, $"Không tìm thấy dữ liệu của sự kiện '{item.Name}'.", "LanviNor", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Making the event the selected one matters to ForcePushEventToCloudAsync, whose
        // finished-event guard applies only to events other than SelectedEvent.
        SelectedEvent = localEv;
        await ChangeEventStatusAsync(localEv, "Đã hoàn thành", true);
        await RefreshUploadSummaryAsync();
    }

    /// <summary>
    /// A frozen brush cannot be changed afterwards and can be shared across threads in WPF, so a
    /// single instance can back many bindings.
    /// </summary>
    private static SolidColorBrush FreezeBrush(Color c)
    {
        var b = new SolidColorBrush(c);
        b.Freeze();
        return b;
    }
    /// <summary>
    /// Freezes the given collection in place and returns that same instance.
    /// </summary>
    private static DoubleCollection FreezeDash(DoubleCollection dc)
    {
        dc.Freeze();
        return dc;
    }

    /// <summary>
    /// Each toolbar pill picks the active or idle brush pair from its mode flag. These are computed
    /// properties with no change notification of their own.
    /// </summary>
    public Brush WelcomeHandBtnBg => _welcomeHandMode ? WelcomeActiveBgBrush : WelcomeIdlePillBgBrush;
    public Brush WelcomeHandBtnFg => _welcomeHandMode ? WelcomeActiveFgBrush : WelcomeIdleFgBrush;
    public Brush WelcomeSnapBtnBg => _welcomeSnapEnabled ? WelcomeActiveBgBrush : WelcomeIdlePillBgBrush;
    public Brush WelcomeSnapBtnFg => _welcomeSnapEnabled ? WelcomeActiveFgBrush : WelcomeIdleFgBrush;
    public Brush WelcomePrecisionBtnBg => _welcomePrecisionMode ? WelcomeActiveBgBrush : WelcomeIdlePillBgBrush;
    public Brush WelcomePrecisionBtnFg => _welcomePrecisionMode ? WelcomeActiveFgBrush : WelcomeIdleFgBrush;
    /// <summary>
    /// The label shows the precision multiplier: "0.25x" when precision mode is on, "1x" otherwise.
    /// </summary>
    public string WelcomePrecisionBtnText => _welcomePrecisionMode ? "0.25x" : "1x";

    /// <summary>
    /// Must be called after any change to the hand, snap or precision flags; otherwise bound
    /// toolbar buttons keep their old colours and label.
    /// </summary>
    private void NotifyWelcomeToolbarProperties()
    {
        OnPropertyChanged(nameof(WelcomeHandBtnBg));
        OnPropertyChanged(nameof(WelcomeHandBtnFg));
        OnPropertyChanged(nameof(WelcomeSnapBtnBg));
        OnPropertyChanged(nameof(WelcomeSnapBtnFg));
        OnPropertyChanged(nameof(WelcomePrecisionBtnBg));
        OnPropertyChanged(nameof(WelcomePrecisionBtnFg));
        OnPropertyChanged(nameof(WelcomePrecisionBtnText));
    }

    /// <summary>
    /// The style is italic only when the selected event's flag is true, so a null SelectedEvent
    /// gives Normal.
    /// </summary>
    public FontStyle WelcomeTitleFontStyleResolved =>
        SelectedEvent?.WelcomeTitleFontItalic == true ? FontStyles.Italic : FontStyles.Normal;

    public FontStyle WelcomeSubtitleFontStyleResolved =>
        SelectedEvent?.WelcomeSubtitleFontItalic == true ? FontStyles.Italic : FontStyles.Normal;

    public FontStyle WelcomeBrideFontStyleResolved =>
        SelectedEvent?.WelcomeBrideFontItalic == true ? FontStyles.Italic : FontStyles.Normal;

    public FontStyle WelcomeAmpFontStyleResolved =>
        SelectedEvent?.WelcomeAmpFontItalic == true ? FontStyles.Italic : FontStyles.Normal;

    public FontStyle WelcomeGroomFontStyleResolved =>
        SelectedEvent?.WelcomeGroomFontItalic == true ? FontStyles.Italic : FontStyles.Normal;

    public FontStyle WelcomeDateFontStyleResolved =>
        SelectedEvent?.WelcomeDateFontItalic == true ? FontStyles.Italic : FontStyles.Normal;

    public FontStyle WelcomeCtaFontStyleResolved =>
        SelectedEvent?.WelcomeCtaFontItalic == true ? FontStyles.Italic : FontStyles.Normal;

    /// <summary>
    /// Raises change notifications for all seven resolved font styles together, so one call
    /// refreshes every welcome text element.
    /// </summary>
    private void NotifyWelcomeFontStyleProperties()
    {
        OnPropertyChanged(nameof(WelcomeTitleFontStyleResolved));
        OnPropertyChanged(nameof(WelcomeSubtitleFontStyleResolved));
        OnPropertyChanged(nameof(WelcomeBrideFontStyleResolved));
        OnPropertyChanged(nameof(WelcomeAmpFontStyleResolved));
        OnPropertyChanged(nameof(WelcomeGroomFontStyleResolved));
        OnPropertyChanged(nameof(WelcomeDateFontStyleResolved));
        OnPropertyChanged(nameof(WelcomeCtaFontStyleResolved));
    }

    /// <summary>
    /// Any tag outside the eight text tags, including Album, Lock or null, falls back to Title, so
    /// the text properties always address a real slot. Wedding is handled the same way as Bride in
    /// every property below.
    /// </summary>
    private string ActiveWelcomeTextTag => SelectedWelcomeGizmoTag switch
    {
        "Title" or "Bride" or "Groom" or "Subtitle" or "Wedding" or "Amp" or "Cta" or "Date" => SelectedWelcomeGizmoTag,
        _ => "Title"
    };

    /// <summary>
    /// True for every tag except Album and Lock, including null or unknown tags, which
    /// ActiveWelcomeTextTag treats as Title.
    /// </summary>
    public bool IsWelcomeTextItemSelected => SelectedWelcomeGizmoTag is not ("Album" or "Lock");

    // ===== Welcome: chọn phông chữ (ComboBox có tìm kiếm) =====
    public ObservableCollection<string> WelcomeFilteredFonts
    {
        get
        {
            // An empty filtered list counts as not yet built, so reading the property rebuilds the
            // list whenever fonts are available and the list is empty.
            if (_welcomeFilteredFonts.Count == 0 && _welcomeAvailableFonts.Count > 0)
                RebuildWelcomeFilteredFonts();
            return _welcomeFilteredFonts;
        }
    }

    public string WelcomeFontSearchQuery
    {
        get => _welcomeFontSearchQuery;
        set
        {
            // A null value is stored as an empty string, and an unchanged query returns early
            // without a rebuild. The hint's visibility depends on the query, so it is notified as
            // well.
            value ??= string.Empty;
            if (string.Equals(_welcomeFontSearchQuery, value, StringComparison.Ordinal))
                return;
            _welcomeFontSearchQuery = value;
            OnPropertyChanged(nameof(WelcomeFontSearchQuery));
            OnPropertyChanged(nameof(WelcomeFontSearchHintVisibility));
            RebuildWelcomeFilteredFonts();
        }
    }

    public Visibility WelcomeFontSearchHintVisibility =>
        string.IsNullOrEmpty(_welcomeFontSearchQuery) ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Refills the same collection instance, so anything bound to it keeps its reference. When the
    /// search box is empty and the current font is not in the list, that font is inserted at the
    /// top; for example, a current font missing from the available fonts appears first with an
    /// empty query, but not when the query is "pop". The comparison ignores case.
    /// </summary>
    public void RebuildWelcomeFilteredFonts()
    {
        var currentFont = ActiveWelcomeTextFontFamily;
        var filtered = AppFontCatalog.FilterFontNames(_welcomeAvailableFonts, _welcomeFontSearchQuery);
        _welcomeFilteredFonts.Clear();
        bool found = false;
        foreach (var f in filtered)
        {
            _welcomeFilteredFonts.Add(f);
            if (string.Equals(f, currentFont, StringComparison.OrdinalIgnoreCase)) found = true;
        }
        if (!string.IsNullOrWhiteSpace(currentFont) && !found && string.IsNullOrWhiteSpace(_welcomeFontSearchQuery))
            _welcomeFilteredFonts.Insert(0, currentFont);

        // The font-family property is raised again so the bound selection is read anew after the
        // list was cleared and refilled.
        OnPropertyChanged(nameof(ActiveWelcomeTextFontFamily));
    }

    /// <summary>
    /// Bride and Wedding share one inspector title, and Cta uses fixed text instead of a per-slot
    /// property.
    /// </summary>
    public string ActiveWelcomeTextTitle => ActiveWelcomeTextTag switch
    {
        "Bride" or "Wedding" => WelcomeBrideInspectorTitle,
        "Amp" => WelcomeAmpInspectorTitle,
        "Groom" => WelcomeGroomInspectorTitle,
        "Date" => WelcomeDateInspectorTitle,
        "Title" => WelcomeTitleInspectorTitle,
        "Subtitle" => WelcomeSubtitleInspectorTitle,
        "Cta" => "Dòng chữ: Chạm để chụp",
        _ => "Văn bản màn hình chờ"
    };

    public string ActiveWelcomeTextInputLabel => ActiveWelcomeTextTag switch
    {
        "Bride" or "Wedding" => WelcomeBrideInputLabel,
        "Amp" => WelcomeAmpInputLabel,
        "Groom" => WelcomeGroomInputLabel,
        "Date" => WelcomeDateInputLabel,
        "Title" => "Nội dung tiêu đề:",
        "Subtitle" => "Nội dung lời dẫn / phụ đề:",
        "Cta" => "Nội dung nhắc chạm:",
        _ => "Nội dung văn bản:"
    };

    public bool ActiveWelcomeTextVisible
    {
        // Returns false when no event is selected; otherwise it reads the show flag of the active
        // slot.
        get => SelectedEvent != null && ActiveWelcomeTextTag switch
        {
            "Title" => SelectedEvent.WelcomeShowTitle,
            "Subtitle" => SelectedEvent.WelcomeShowSubtitle,
            "Bride" or "Wedding" => SelectedEvent.WelcomeShowBride,
            "Amp" => SelectedEvent.WelcomeShowAmp,
            "Groom" => SelectedEvent.WelcomeShowGroom,
            "Date" => SelectedEvent.WelcomeShowDate,
            "Cta" => SelectedEvent.WelcomeShowCta,
            _ => true
        };
        set
        {
            // This setter has no equality check, so it pushes an undo snapshot and requests an
            // auto-save even when the flag keeps its current value.
            if (SelectedEvent == null) return;
            
            // Push undo-snapshot trước khi thay đổi
            PushWelcomeUndoSnapshot("Ẩn/hiện chữ", false);

            switch (ActiveWelcomeTextTag)
            {
                case "Title": SelectedEvent.WelcomeShowTitle = value; break;
                case "Subtitle": SelectedEvent.WelcomeShowSubtitle = value; break;
                case "Bride" or "Wedding": SelectedEvent.WelcomeShowBride = value; break;
                case "Amp": SelectedEvent.WelcomeShowAmp = value; break;
                case "Groom": SelectedEvent.WelcomeShowGroom = value; break;
                case "Date": SelectedEvent.WelcomeShowDate = value; break;
                case "Cta": SelectedEvent.WelcomeShowCta = value; break;
            }
            OnPropertyChanged(nameof(ActiveWelcomeTextVisible));
            UpdateWelcomeGizmo();
            RequestAutoSaveEvents();
        }
    }

    public string ActiveWelcomeTextContent
    {
        get
        {
            if (SelectedEvent == null) return string.Empty;
            return ActiveWelcomeTextTag switch
            {
                "Title" => SelectedEvent.WelcomeTitle,
                "Subtitle" => SelectedEvent.WelcomeSubtitle,
                "Bride" or "Wedding" => SelectedEvent.WelcomeBrideName,
                "Amp" => SelectedEvent.WelcomeAmpText,
                "Groom" => SelectedEvent.WelcomeGroomName,
                "Date" => SelectedEvent.WelcomeDateText,
                "Cta" => SelectedEvent.WelcomeCtaText,
                _ => string.Empty
            };
        }
        set
        {
            if (SelectedEvent == null) return;
            // An unchanged value returns before the undo snapshot, so re-applying the same text
            // adds no undo entry.
            if (string.Equals(ActiveWelcomeTextContent, value, StringComparison.Ordinal))
                return;

            // Push undo-snapshot trước khi thay đổi nội dung chữ
            PushWelcomeUndoSnapshot("Sửa nội dung chữ", true);

            switch (ActiveWelcomeTextTag)
            {
                case "Title": SelectedEvent.WelcomeTitle = value; break;
                case "Subtitle": SelectedEvent.WelcomeSubtitle = value; break;
                case "Bride" or "Wedding": SelectedEvent.WelcomeBrideName = value; break;
                case "Amp": SelectedEvent.WelcomeAmpText = value; break;
                case "Groom": SelectedEvent.WelcomeGroomName = value; break;
                case "Date": SelectedEvent.WelcomeDateText = value; break;
                case "Cta": SelectedEvent.WelcomeCtaText = value; break;
            }
            OnPropertyChanged(nameof(ActiveWelcomeTextContent));
            UpdateWelcomeGizmo();
            // Besides the immediate gizmo update, a refresh is queued for after layout; the
            // visibility setter does not do this.
            QueueWelcomeGizmoPostLayoutRefresh();
            RequestAutoSaveEvents();
        }
    }

    public string ActiveWelcomeTextFontFamily
    {
        get
        {
            // With no event selected, the getter returns "Poppins"; RebuildWelcomeFilteredFonts
            // then puts it at the top of the list if it is missing and the search box is empty.
            if (SelectedEvent == null) return "Poppins";
            return ActiveWelcomeTextTag switch
            {
                "Title" => SelectedEvent.WelcomeTitleFontFamily,
                "Subtitle" => SelectedEvent.WelcomeSubtitleFontFamily,
                "Bride" or "Wedding" => SelectedEvent.WelcomeBrideFontFamily,
                "Amp" => SelectedEvent.WelcomeAmpFontFamily,
                "Groom" => SelectedEvent.WelcomeGroomFontFamily,
                "Date" => SelectedEvent.WelcomeDateFontFamily,
                "Cta" => SelectedEvent.WelcomeCtaFontFamily,
                _ => "Poppins"
            };
        }
        set
        {
            // Blank or whitespace names are ignored, so clearing the combo text never empties a
            // slot's font.
            if (SelectedEvent == null || string.IsNullOrWhiteSpace(value)) return;
            // Comparison here is ordinal, so a change of letter case alone counts as a new font
            // and is written, while the filtered list matches fonts ignoring case.
            if (string.Equals(ActiveWelcomeTextFontFamily, value, StringComparison.Ordinal))
                return;

            // Push undo-snapshot trước khi đổi phông
            PushWelcomeUndoSnapshot("Đổi phông chữ", false);

            switch (ActiveWelcomeTextTag)
            {
                case "Title": SelectedEvent.WelcomeTitleFontFamily = value; break;
                case "Subtitle": SelectedEvent.WelcomeSubtitleFontFamily = value; break;
                case "Bride" or "Wedding": SelectedEvent.WelcomeBrideFontFamily = value; break;
                case "Amp": SelectedEvent.WelcomeAmpFontFamily = value; break;
                case "Groom": SelectedEvent.WelcomeGroomFontFamily = value; break;
                case "Date": SelectedEvent.WelcomeDateFontFamily = value; break;
                case "Cta": SelectedEvent.WelcomeCtaFontFamily = value; break;
            }
            OnPropertyChanged(nameof(ActiveWelcomeTextFontFamily));
            NotifyWelcomeTextProperties();
            UpdateWelcomeGizmo();
            QueueWelcomeGizmoPostLayoutRefresh();
            RequestAutoSaveEvents();
        }
    }
}
