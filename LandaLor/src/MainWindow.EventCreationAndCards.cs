/*
 * Handles creating a new event from the setup dialog and keeps the main window's frame cards and
 * bound screen properties in step with the selected event. A new event starts in one of three
 * ways: as a copy of an existing event, as a copy of a built-in template's configuration, or
 * blank. It then gets a name, date, status and data folder, and is added to the shared event list,
 * saved, and selected. Frame cards are built in two steps. The full library is deduplicated into
 * TemplateCards, then filtered and ordered by the selected event's TemplateIds into
 * ActiveTemplateCards. Every writable property change on the selected event goes through one
 * handler, which stamps and auto-saves the event and then raises the dependent view properties for
 * the welcome, capture, sharing and printing screens.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using LandaLor.Models;
using LandaLor.Services;
using Path = System.IO.Path;
using Directory = System.IO.Directory;
using File = System.IO.File;
using SearchOption = System.IO.SearchOption;
using StringComparison = System.StringComparison;

namespace LandaLor;

public partial class MainWindow
{
    /// <summary>
    /// Builds, names, files and selects a new event from the dialog fields. The source of the new
    /// event is chosen first, because the cloned, template and blank paths each leave different
    /// fields set that the common steps below then overwrite or keep. A blank name stops here with
    /// a warning and nothing is created.
    /// </summary>
    private void SaveNewEventModal_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(NewEventName))
        {
            System.Windows.MessageBox.Show("Vui lòng nhập tên sự kiện.", "LandaLor", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        EventDefinition newEvent;
        bool isClone = false;
        // Clone mode needs a chosen source event; without one the dialog stays open and no event
        // is created.
        if (IsCreateEventCloneMode)
        {
            if (SelectedCloneSourceEvent == null)
            {
                System.Windows.MessageBox.Show("Vui lòng chọn một sự kiện cũ để nhân bản (hoặc chuyển sang tab Tạo mới).", "LandaLor", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Deep clone from source event (keeps all design & layout values without polluting the source event)
            newEvent = _eventRepository.Duplicate(SelectedCloneSourceEvent, NewEventCloneIncludeFrames);
            
            // Cloned events reset shooting & print counters to zero in the new event copy
            newEvent.ResetAllShootAndPrintCounters();
            // The clear date is also dropped, so the copy does not report a counter reset that
            // happened on the source.
            newEvent.CountersResetAtUtc = null;
            newEvent.LiveViewRecordDirectory = Path.Combine(AppContext.BaseDirectory, "video live view");

            // When frames are not included, the frame list is emptied so the copy starts with no
            // active frames, even though the duplicate kept every other design value.
            if (!NewEventCloneIncludeFrames)
            {
                newEvent.TemplateIds = new List<string>();
            }
            isClone = true;
        }
        else
        {
            // A template whose Id is "blank", or one with no EventConfig, falls through to the
            // plain default event, so choosing the blank card never copies a configuration.
            if (SelectedEventTemplate?.EventConfig != null && SelectedEventTemplate.Id != "blank")
            {
                // Deep clone from built-in template configuration
                newEvent = LandaLor.Services.EventTemplateRepository.CloneEventForTemplate(SelectedEventTemplate.EventConfig, false);
                // Defaults are filled after the template copy so that any setting the template
                // leaves unset gets a usable value before the event is shown.
                LandaLor.Services.EventRepository.EnsureEventDefaults(newEvent, Templates);
                // A template may carry frame ids; they are kept, and only a null list is replaced
                // by an empty one.
                newEvent.TemplateIds = newEvent.TemplateIds ?? new List<string>();
                newEvent.LiveViewRecordDirectory = Path.Combine(AppContext.BaseDirectory, "video live view");
            }
            else
            {
                // Create brand new blank event
                newEvent = _eventRepository.CreateDefaultEvent(Templates);
                newEvent.TemplateIds = new List<string>();
            }
        }

        // The trimmed original is kept as a fallback in case stripping leading symbols leaves
        // nothing.
        string cleanName = NewEventName.Trim();
        // Loại bỏ mọi ký tự Emoji / Icon / Symbols ở đầu chuỗi tên sự kiện (VD: "🎂 Tiệc sinh nhật" -> "Tiệc sinh nhật")
        newEvent.Name = System.Text.RegularExpressions.Regex.Replace(cleanName, @"^[\p{Cs}\p{So}\p{Sk}\p{Sm}\p{Sc}\s\u200D\uFE0F]+", "").Trim();
        // A name made only of symbols, such as a single emoji, strips to empty, so the trimmed
        // input is used as is rather than saving a nameless event.
        if (string.IsNullOrWhiteSpace(newEvent.Name))
        {
            newEvent.Name = cleanName;
        }
        newEvent.EventDate = NewEventDate;
        // The Id is derived only after the name has been cleaned and the date set, so both steps
        // must stay above this line. A cloned event therefore gets its own Id instead of the
        // source's.
        newEvent.Id = SlugHelper.GenerateEventId(newEvent.Name, newEvent.EventDate);
        // Blank time and location fall back to fixed default values; customer fields fall back to
        // empty strings.
        newEvent.EventTime = string.IsNullOrWhiteSpace(NewEventTime) ? "14:30" : NewEventTime.Trim();
        newEvent.Location = string.IsNullOrWhiteSpace(NewEventLocation) ? "Hà Nội" : NewEventLocation.Trim();
        newEvent.CustomerName = NewEventCustomerName?.Trim() ?? "";
        newEvent.CustomerPhone = NewEventCustomerPhone?.Trim() ?? "";
        // The kind entered in the dialog wins. Otherwise the selected template's kind is used, and
        // with no template a fixed wedding kind.
        newEvent.EventKind = !string.IsNullOrWhiteSpace(NewEventKind) ? NewEventKind : (SelectedEventTemplate?.EventKind ?? "Sự kiện cưới");
        
        bool isToday = newEvent.EventDate.Date == DateTime.Today;
        // Status follows the date alone. An event dated today gets "Đang chạy", an earlier date
        // "Đã hoàn thành", and a later date "Sắp diễn ra". For example, with today as the 10th,
        // the 9th maps to completed and the 11th to upcoming.
        newEvent.Status = isToday ? "Đang chạy" : (newEvent.EventDate.Date < DateTime.Today ? "Đã hoàn thành" : "Sắp diễn ra");

        // Only a new event dated today demotes others, so at most the new event holds "Đang chạy"
        // after creation. Events created for other days leave running events as they are.
        if (isToday)
        {
            // The loop runs before the new event is added, so it never demotes the new one. A
            // demoted event dated today becomes "Sắp diễn ra", because its date is not earlier
            // than today.
            foreach (var otherEvent in _allEvents)
            {
                if (otherEvent.Status.Equals("Đang chạy", StringComparison.OrdinalIgnoreCase))
                {
                    otherEvent.Status = otherEvent.EventDate.Date < DateTime.Today ? "Đã hoàn thành" : "Sắp diễn ra";
                }
            }
        }

        // The data folder is built from the cleaned display name, not the Id, under the user's
        // Events root.
        newEvent.DataDirectory = Path.Combine(AppPaths.UserRoot, "Events", CleanDirectoryName(newEvent.Name));

        // Chỉ copy thư mục Layouts vật lý (bản sao bytes file hình ảnh) khi người dùng bật tùy chọn kèm frame
        if (isClone && NewEventCloneIncludeFrames && SelectedCloneSourceEvent != null)
        {
            try
            {
                // A source with no stored folder falls back to the folder derived from its Id and
                // name.
                string sourceDataDir = !string.IsNullOrWhiteSpace(SelectedCloneSourceEvent.DataDirectory)
                    ? SelectedCloneSourceEvent.DataDirectory
                    : AppPaths.GetEventDataRoot(SelectedCloneSourceEvent.Id, SelectedCloneSourceEvent.Name);
                string sourceLayoutsDir = Path.Combine(sourceDataDir, "Layouts");
                string targetLayoutsDir = Path.Combine(newEvent.DataDirectory, "Layouts");

                // The copy is skipped when the source has no Layouts folder or when both paths are
                // the same. That happens when the source and the new event clean to the same
                // folder name, and copying a folder onto itself is avoided.
                if (Directory.Exists(sourceLayoutsDir) && !string.Equals(sourceLayoutsDir, targetLayoutsDir, StringComparison.OrdinalIgnoreCase))
                {
                    Directory.CreateDirectory(targetLayoutsDir);
                    // All subfolders are walked, and each file's path relative to the source root
                    // is replayed under the target. Nested layout folders keep their structure,
                    // and existing files are overwritten.
                    foreach (var file in Directory.EnumerateFiles(sourceLayoutsDir, "*", SearchOption.AllDirectories))
                    {
                        string relPath = Path.GetRelativePath(sourceLayoutsDir, file);
                        string destPath = Path.Combine(targetLayoutsDir, relPath);
                        string? destDir = Path.GetDirectoryName(destPath);
                        if (!string.IsNullOrEmpty(destDir))
                        {
                            Directory.CreateDirectory(destDir);
                        }
                        File.Copy(file, destPath, true);
                    }
                }
            }
            catch
            {
            }
        }

        // Thiết lập mặc định cho Welcome Screen của sự kiện mới (không áp dụng cho sự kiện nhân bản)
        if (!isClone)
        {
            // An empty kind, or one containing "cưới" or "wedding" in any case, counts as a
            // wedding. That path only fills blank fields, so text coming from a template is kept.
            if (string.IsNullOrWhiteSpace(newEvent.EventKind) || newEvent.EventKind.IndexOf("cưới", StringComparison.OrdinalIgnoreCase) >= 0 || newEvent.EventKind.IndexOf("wedding", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                if (string.IsNullOrWhiteSpace(newEvent.WelcomeBrideName)) newEvent.WelcomeBrideName = "Cô Dâu";
                if (string.IsNullOrWhiteSpace(newEvent.WelcomeGroomName)) newEvent.WelcomeGroomName = "Chú Rể";
                if (string.IsNullOrWhiteSpace(newEvent.WelcomeDateText)) newEvent.WelcomeDateText = "25.12.2026";
                if (string.IsNullOrWhiteSpace(newEvent.WelcomeAmpText)) newEvent.WelcomeAmpText = "&";
                if (string.IsNullOrWhiteSpace(newEvent.WelcomeSubtitle)) newEvent.WelcomeSubtitle = "HAPPY WEDDING";
            }
            else
            {
                newEvent.WelcomeBrideName = "TIÊU ĐỀ 1";
                newEvent.WelcomeGroomName = "TIÊU ĐỀ 2";
                newEvent.WelcomeAmpText = "-";
                newEvent.WelcomeDateText = "25.12.2026";
                newEvent.WelcomeSubtitle = "CHÀO MỪNG QUÝ KHÁCH";
            }
            // Font families, weights, sizes and white colors are set unconditionally on every
            // non-clone event, so these override the template's welcome styling.
            newEvent.WelcomeBrideFontFamily = "Noto Serif Display";
            newEvent.WelcomeBrideFontWeight = "Normal";
            newEvent.WelcomeBrideFontSize = 64;
            newEvent.WelcomeBrideColor = "#FFFFFF";

            newEvent.WelcomeGroomFontFamily = "Noto Serif Display";
            newEvent.WelcomeGroomFontWeight = "Normal";
            newEvent.WelcomeGroomFontSize = 64;
            newEvent.WelcomeGroomColor = "#FFFFFF";

            newEvent.WelcomeAmpFontFamily = "Noto Serif Display";
            newEvent.WelcomeAmpFontWeight = "Normal";
            newEvent.WelcomeAmpFontSize = 38;
            newEvent.WelcomeAmpColor = "#FFFFFF";

            newEvent.WelcomeDateFontFamily = "Poppins";
            newEvent.WelcomeDateFontWeight = "Normal";
            newEvent.WelcomeDateFontSize = 22;
            newEvent.WelcomeDateColor = "#FFFFFF";

            newEvent.WelcomeTitleFontSize = 32;
            newEvent.WelcomeTitleFontWeight = "Normal";
            newEvent.WelcomeTitleColor = "#FFFFFF";
            newEvent.WelcomeSubtitleFontSize = 26;
            newEvent.WelcomeSubtitleFontWeight = "Normal";
            newEvent.WelcomeSubtitleColor = "#FFFFFF";
            newEvent.WelcomeCtaFontSize = 24;
            newEvent.WelcomeCtaFontWeight = "Normal";
            newEvent.WelcomeCtaColor = "#FFFFFF";
        }

        // Editor selection from the previously open event is cleared so its frame, custom frame
        // path or preview image cannot carry over into the new event.
        SelectedTemplate = null;
        SelectedTemplateCard = null;
        CustomFramePath = "";
        _templateBuilderPreviewImage = null;

        // The event is saved as soon as it joins the shared list, before the list view is rebuilt
        // and the new event is selected.
        _allEvents.Add(newEvent);
        SaveEvents();

        // The filter is reset before the rebuild so that an earlier status filter cannot hide the
        // event just created.
        EventFilterStatus = "Tất cả";
        RebuildEventList();
        SelectedEvent = newEvent;
        RefreshBackupCenterEvents();
        IsCreateEventModalOpen = false;
        // The clone message names the source and says whether frames were included; the source is
        // read again here, after the dialog state has been used above.
        StatusText = !isClone
            ? $"Đã tạo sự kiện: '{newEvent.Name}'."
            : $"Đã nhân bản sự kiện '{SelectedCloneSourceEvent?.CleanName}' sang '{newEvent.Name}'{(NewEventCloneIncludeFrames ? " (kèm frame ảnh)" : " (không kèm frame ảnh)")}.";
    }

    /// <summary>
    /// Starts the booth for the current event straight from the dashboard.
    /// </summary>
    private void StartBoothFromDashboard_Click(object sender, RoutedEventArgs e)
    {
        LaunchEvent();
    }

    /// <summary>
    /// Shows the welcome screen without launching the event, as a preview.
    /// </summary>
    private void PreviewBoothFromDashboard_Click(object sender, RoutedEventArgs e)
    {
        SetActiveScreen(WelcomeScreenKey, false);
    }

    /// <summary>
    /// Opens the layout editor on the highlighted frame if it still belongs to the event, otherwise
    /// on the event's first frame, otherwise with no frame. A highlighted card that came from
    /// another event is therefore never edited by mistake.
    /// </summary>
    private void EditTemplateFromDashboard_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedTemplateCard != null && ActiveTemplateCards.Contains(SelectedTemplateCard))
        {
            SelectedTemplate = SelectedTemplateCard.Template;
        }
        else if (ActiveTemplateCards.Count > 0)
        {
            SelectedTemplate = ActiveTemplateCards[0].Template;
        }
        else
        {
            SelectedTemplate = null;
        }
        OpenLumaLayoutEditor_Click(sender, e);
    }

    private void OpenTemplateLibrary_Click(object sender, RoutedEventArgs e)
    {
        SetActiveScreen(TemplateSelectionScreenKey, false);
    }

    /// <summary>
    /// The category comes from the clicked element's Tag. A sender without a string Tag changes
    /// nothing.
    /// </summary>
    private void SelectTemplateCategory_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.Tag is string category)
        {
            SelectedTemplateCategory = category;
        }
    }

    private void WindowMinimize_Click(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    /// <summary>
    /// Maximizing leaves kiosk mode: the window stops being topmost and becomes resizable before
    /// its state is toggled between maximized and normal.
    /// </summary>
    private void WindowMaximize_Click(object sender, RoutedEventArgs e)
    {
        _isKioskMode = false;
        Topmost = false;
        ResizeMode = ResizeMode.CanResize;
        WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    }

    private void WindowClose_Click(object sender, RoutedEventArgs e)
    {
        _allowKioskClose = true;
        Close();
    }

    /// <summary>
    /// Rebuilds the library cards from Templates, skipping null entries and blank Ids and keeping
    /// only the first template per Id regardless of case. For example, templates with Ids "Rose"
    /// and "rose" give one card, built from "Rose".
    /// </summary>
    private void RebuildTemplateCards()
    {
        TemplateCards.Clear();
        var seenIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var template in Templates)
        {
            if (template == null || string.IsNullOrWhiteSpace(template.Id) || !seenIds.Add(template.Id))
            {
                continue;
            }

            TemplateCards.Add(CreateTemplateCard(template));
        }
    }

    /// <summary>
    /// Rebuilds the frame cards for the selected event in the order of its TemplateIds, then resets
    /// the frame selection and refreshes the carousel and overview. It relies on TemplateCards
    /// already being built from Templates.
    /// </summary>
    private void RebuildActiveTemplateCards()
    {
        ActiveTemplateCards.Clear();

        if (SelectedEvent != null)
        {
            // The event may reference frames missing from the library. Those are merged into
            // Templates by Id, ignoring case, and library cards are rebuilt only when something
            // was added, so the lookup below can find them.
            var eventTemplates = EventCloudService.CollectEventTemplates(SelectedEvent, Templates);
            bool addedTemplates = false;
            foreach (var t in eventTemplates)
            {
                if (!Templates.Any(existing => string.Equals(existing.Id, t.Id, StringComparison.OrdinalIgnoreCase)))
                {
                    Templates.Add(t);
                    addedTemplates = true;
                }
            }
            if (addedTemplates)
            {
                RebuildTemplateCards();
            }
        }

        // With no selected event the list is empty, and the code below clears the frame selection.
        var templateIds = SelectedEvent?.TemplateIds ?? new List<string>();

        if (templateIds.Count > 0)
        {
            // Because TemplateCards is already deduplicated, each Id maps to one card; the lookup
            // ignores case to match the deduplication.
            var cardsById = new Dictionary<string, TemplateCard>(StringComparer.OrdinalIgnoreCase);
            foreach (var card in TemplateCards)
            {
                if (!string.IsNullOrWhiteSpace(card?.Template?.Id))
                {
                    cardsById[card.Template.Id] = card;
                }
            }

            // Output order follows the event's TemplateIds. Ids with no matching card are skipped
            // without error, and an Id listed twice adds its card twice.
            foreach (var id in templateIds)
            {
                if (cardsById.TryGetValue(id, out var card))
                {
                    ActiveTemplateCards.Add(card);
                    // Overlay images for active frames are warmed ahead of use so the booth does
                    // not load them on first display.
                    PrecacheOverlayImageAsync(card?.Template?.OverlayPath);
                }
            }
        }

        // With no active frames, the custom frame path is also cleared so no frame from a previous
        // event stays applied.
        if (ActiveTemplateCards.Count == 0)
        {
            SelectedTemplateCard = null;
            SelectedTemplate = null;
            CustomFramePath = "";
        }
        else
        {
            // Tự động chọn khung hình đầu tiên khi danh sách khung thay đổi (ví dụ lúc nhân bản sự kiện mới)
            SelectedTemplateCard = ActiveTemplateCards.FirstOrDefault();
        }

        // Selection flags are updated after SelectedTemplateCard is set, so the highlighted card
        // matches the new first frame.
        UpdateActiveTemplateCardSelections();

        // Force sync carousel state and re-render images
        InitCarouselState();
        NotifyLayoutRedesignStates();
        // Thông báo Overview Schema để card Khung hình trong trang Tổng quan sự kiện tự động cập nhật số lượng
        OnPropertyChanged("SelectedEventOverview");
    }

    /// <summary>
    /// Matches the event's welcome theme key against the booth themes, ignoring case. With no
    /// event, no key or no match, the first theme is chosen, and with no themes the selection
    /// becomes null.
    /// </summary>
    private void SyncSelectedBoothTheme()
    {
        var currentKey = SelectedEvent?.WelcomeThemeKey;
        var matched = BoothThemes.FirstOrDefault(item => item.Key.Equals(currentKey, StringComparison.OrdinalIgnoreCase))
                      ?? BoothThemes.FirstOrDefault();
        SelectedBoothTheme = matched;
    }

    /// <summary>
    /// Runs for each property change on the selected event. It filters out noise, stamps and
    /// auto-saves real edits, raises the view properties that depend on the changed setting, and
    /// for most changes ends with a broad refresh of shared screen properties.
    /// </summary>
    private void SelectedEvent_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Sync, download-state and timestamp changes are ignored so they neither mark the event
        // edited nor trigger saves or screen refreshes.
        if (e.PropertyName == "SyncStatus" || e.PropertyName == "DownloadBusy" || e.PropertyName == "DownloadEnabled" || e.PropertyName == "DownloadProgressVisibility" || e.PropertyName == "UpdatedAt")
        {
            return;
        }

        // Only names of writable EventDefinition properties pass, looked up by reflection. A null
        // name (an all-properties change) or a computed, read-only property ends the handler here.
        if (e.PropertyName == null || typeof(EventDefinition).GetProperty(e.PropertyName)?.CanWrite != true)
        {
            return;
        }

        if (SelectedEvent == null)
        {
            return;
        }

        // An UpdatedLabel change does not stamp the event or request a save; every other accepted
        // change does both before any screen refresh.
        if (e.PropertyName != "UpdatedAt" && e.PropertyName != "UpdatedLabel")
        {
            SelectedEvent.Touch();
            RequestAutoSaveEvents();
        }

        if (e.PropertyName == "Status" || e.PropertyName == "IsCompleted")
        {
            OnPropertyChanged(nameof(SelectedEventStatusSelection));
            OnPropertyChanged(nameof(EventStatusActionButtonText));
            NotifyEventInfoRedesignProperties();
        }

        if (e.PropertyName == "EventTime" || e.PropertyName == "AdminPin" || e.PropertyName == "DataDirectory")
        {
            NotifyEventInfoRedesignProperties();
        }

        if (e.PropertyName == "EnablePrintLimits" || e.PropertyName == "Printer1Limit" || e.PropertyName == "Printer1PrintCount" ||
            e.PropertyName == "Printer2Limit" || e.PropertyName == "Printer2PrintCount")
        {
            NotifyPrintingRedesignProperties(false);
        }

        if (e.PropertyName == "AllowGuestFilters" || e.PropertyName == "ColorEffectEnabled" || e.PropertyName == "CreativeFiltersEnabled" ||
            e.PropertyName == "SharingShowQr" || e.PropertyName == "SharingShowRetake" || e.PropertyName == "SharingShowPrint" || e.PropertyName == "SharingShowFlip")
        {
            OnPropertyChanged(nameof(LiveSharingFiltersVisibility));
            NotifyLiveSharingVisibilities();
        }

        // Partner mode is saved at once instead of waiting for auto-save, and the cloud update
        // runs on a background task. The event is captured in a local so the task updates this
        // event even if the selection changes meanwhile. Save and cloud errors are both swallowed.
        if (e.PropertyName == "HideBrandInfo")
        {
            var partnerEvent = SelectedEvent;
            // Partner mode: persist immediately so the public QR/WebServer sees the flag without waiting for auto-save timer
            try { SaveEvents(); } catch { }
            StatusText = partnerEvent.HideBrandInfo
                ? "Đã bật chế độ sự kiện đối tác — tự động ẩn thông tin đơn vị trên Web QR & Album chia sẻ."
                : "Đã tắt chế độ sự kiện đối tác — hiển thị lại thông tin đơn vị.";
            _ = Task.Run(async () =>
            {
                try { await EventCloudService.UpdatePartnerModeAsync(partnerEvent); } catch { }
            });
            TriggerConfigurationSync();
        }

        // Toggling QR-only printing requests a save, starts a configuration sync and reports the
        // new mode in the status bar.
        if (e.PropertyName == "PrintOnlyQrCode")
        {
            RequestAutoSaveEvents();
            TriggerConfigurationSync();
            StatusText = SelectedEvent.PrintOnlyQrCode
                ? "Đã bật Bảo mật QR — chỉ in mã QR lên ảnh giấy, ảnh xem lại & ảnh Web/tải về sạch không có QR."
                : "Đã tắt Bảo mật QR — mã QR sẽ hiển thị trên cả ảnh in lẫn ảnh Web/tải về.";
        }

        if (e.PropertyName == "TemplateSelectionBackgroundPath")
        {
            OnPropertyChanged(nameof(TemplateSelectionBackgroundImage));
            OnPropertyChanged(nameof(TemplateSelectionCustomBackgroundVisibility));
            OnPropertyChanged(nameof(TemplateSelectionDefaultBackgroundVisibility));
        }

        if (e.PropertyName == "SharingBackgroundPath")
        {
            OnPropertyChanged(nameof(SharingBackgroundImage));
            OnPropertyChanged(nameof(SharingCustomBackgroundVisibility));
            OnPropertyChanged(nameof(SharingLiveBackgroundVisibility));
        }

        // Booking window changes refresh the dashboard figures computed from the event, then the
        // event info panel.
        if (e.PropertyName == "IsBookingTimeLimitEnabled" || e.PropertyName == "BookingStartTime" || e.PropertyName == "BookingEndTime" || e.PropertyName == "OvertimePolicy")
        {
            RefreshDashboardRealData(SelectedEvent);
            NotifyEventInfoRedesignProperties();
        }

        // A rename updates the shown event name and navigation and then returns early, so the
        // broad refresh below never runs for Name. For example, renaming updates the overview and
        // data directory labels here but not the welcome or print properties.
        if (e.PropertyName == "Name")
        {
            CurrentEventName = SelectedEvent.Name;
            Navigation.Refresh();
            OnPropertyChanged(nameof(SelectedEventOverview));
            OnPropertyChanged(nameof(EventInfoSubtitleText));
            OnPropertyChanged(nameof(EventEffectiveDataDirectory));
            return;
        }

        // The kind decides whether the welcome editor uses wedding labels, so every tab, inspector
        // and input label is raised again.
        if (e.PropertyName == "EventKind")
        {
            OnPropertyChanged(nameof(IsWeddingEvent));
            OnPropertyChanged(nameof(WelcomeBrideTabLabel));
            OnPropertyChanged(nameof(WelcomeAmpTabLabel));
            OnPropertyChanged(nameof(WelcomeGroomTabLabel));
            OnPropertyChanged(nameof(WelcomeDateTabLabel));
            OnPropertyChanged(nameof(WelcomeSubtitleTabLabel));
            OnPropertyChanged(nameof(WelcomeTitleTabLabel));
            OnPropertyChanged(nameof(WelcomeBrideInspectorTitle));
            OnPropertyChanged(nameof(WelcomeBrideInputLabel));
            OnPropertyChanged(nameof(WelcomeAmpInspectorTitle));
            OnPropertyChanged(nameof(WelcomeAmpInputLabel));
            OnPropertyChanged(nameof(WelcomeGroomInspectorTitle));
            OnPropertyChanged(nameof(WelcomeGroomInputLabel));
            OnPropertyChanged(nameof(WelcomeDateInspectorTitle));
            OnPropertyChanged(nameof(WelcomeDateInputLabel));
            OnPropertyChanged(nameof(WelcomeSubtitleInspectorTitle));
            OnPropertyChanged(nameof(WelcomeTitleInspectorTitle));
        }

        // A theme key change reselects the matching booth theme and refreshes the quick-theme
        // states.
        if (e.PropertyName == nameof(EventDefinition.WelcomeThemeKey))
        {
            SyncSelectedBoothTheme();
            NotifyWelcomeQuickThemeStates();
        }

        if (e.PropertyName == nameof(EventDefinition.WelcomeMediaStretch))
        {
            OnPropertyChanged(nameof(IsWelcomeStretchFill));
            OnPropertyChanged(nameof(IsWelcomeStretchFit));
        }

        if (e.PropertyName == nameof(EventDefinition.IdleReturnSeconds))
        {
            NotifyIdleTimeoutProperties();
        }

        if (e.PropertyName == nameof(EventDefinition.HideAdminBarOnGuestScreen) || e.PropertyName == nameof(EventDefinition.AdminLockOpacity))
        {
            OnPropertyChanged(nameof(RuntimeAdminLockOpacityRatio));
            OnPropertyChanged(nameof(EditorAdminLockOpacityRatio));
        }

        if (e.PropertyName == nameof(EventDefinition.CountdownNumberStyle) || e.PropertyName == nameof(EventDefinition.LiveViewMaskEnabled) || e.PropertyName == nameof(EventDefinition.LayoutPreviewPosition))
        {
            NotifyCaptureRedesignStates();
        }

        // Any mode toggle, or the setting that shows mode buttons at all, changes which mode
        // buttons appear on the welcome screen.
        if (e.PropertyName == nameof(EventDefinition.WelcomeShowModeButtons) || e.PropertyName == nameof(EventDefinition.PhotoModeEnabled) || e.PropertyName == nameof(EventDefinition.GifModeEnabled) ||
            e.PropertyName == nameof(EventDefinition.BoomerangModeEnabled) || e.PropertyName == nameof(EventDefinition.VideoModeEnabled) || e.PropertyName == nameof(EventDefinition.Mode360Enabled))
        {
            NotifyWelcomeModeVisibilities();
        }

        if (e.PropertyName == nameof(EventDefinition.WelcomeTitleColor))
        {
            OnPropertyChanged(nameof(WelcomeTitleBrush));
        }

        if (e.PropertyName == nameof(EventDefinition.WelcomeSubtitleColor))
        {
            OnPropertyChanged(nameof(WelcomeSubtitleBrush));
        }

        if (e.PropertyName == nameof(EventDefinition.WelcomeCtaColor))
        {
            OnPropertyChanged(nameof(WelcomeCtaBrush));
        }

        if (e.PropertyName == nameof(EventDefinition.WelcomeCtaBgColor))
        {
            OnPropertyChanged(nameof(WelcomeCtaBgBrush));
        }

        if (e.PropertyName == nameof(EventDefinition.WelcomeTitleFontFamily))
        {
            OnPropertyChanged(nameof(WelcomeTitleFontFamilyResolved));
        }

        if (e.PropertyName == nameof(EventDefinition.WelcomeSubtitleFontFamily))
        {
            OnPropertyChanged(nameof(WelcomeSubtitleFontFamilyResolved));
        }

        if (e.PropertyName == nameof(EventDefinition.WelcomeCtaFontFamily))
        {
            OnPropertyChanged(nameof(WelcomeCtaFontFamilyResolved));
        }

        // Welcome text, visibility, font, size, offset and admin-lock geometry all move elements
        // on the welcome canvas. The inspector and selection gizmo are refreshed now and again
        // after layout, once element positions have settled.
        if (e.PropertyName == nameof(EventDefinition.WelcomeTitle) ||
            e.PropertyName == nameof(EventDefinition.WelcomeTitleOffsetX) ||
            e.PropertyName == nameof(EventDefinition.WelcomeTitleOffsetY) ||
            e.PropertyName == nameof(EventDefinition.WelcomeShowSubtitle) ||
            e.PropertyName == nameof(EventDefinition.WelcomeBrideOffsetX) ||
            e.PropertyName == nameof(EventDefinition.WelcomeBrideOffsetY) ||
            e.PropertyName == nameof(EventDefinition.WelcomeGroomOffsetX) ||
            e.PropertyName == nameof(EventDefinition.WelcomeGroomOffsetY) ||
            e.PropertyName == nameof(EventDefinition.WelcomeDateFontSize) ||
            e.PropertyName == nameof(EventDefinition.WelcomeTitleFontSize) ||
            e.PropertyName == nameof(EventDefinition.WelcomeBrideFontSize) ||
            e.PropertyName == nameof(EventDefinition.WelcomeAmpFontFamily) ||
            e.PropertyName == nameof(EventDefinition.WelcomeAmpFontWeight) ||
            e.PropertyName == nameof(EventDefinition.WelcomeAmpFontItalic) ||
            e.PropertyName == nameof(EventDefinition.WelcomeGroomFontSize) ||
            e.PropertyName == nameof(EventDefinition.WelcomeCtaFontFamily) ||
            e.PropertyName == nameof(EventDefinition.WelcomeCtaFontWeight) ||
            e.PropertyName == nameof(EventDefinition.WelcomeCtaFontItalic) ||
            e.PropertyName == nameof(EventDefinition.WelcomeTitleFontFamily) ||
            e.PropertyName == nameof(EventDefinition.WelcomeBrideFontFamily) ||
            e.PropertyName == nameof(EventDefinition.WelcomeGroomFontFamily) ||
            e.PropertyName == nameof(EventDefinition.WelcomeTitleFontWeight) ||
            e.PropertyName == nameof(EventDefinition.WelcomeBrideFontWeight) ||
            e.PropertyName == nameof(EventDefinition.WelcomeGroomFontWeight) ||
            e.PropertyName == nameof(EventDefinition.WelcomeTitleFontItalic) ||
            e.PropertyName == nameof(EventDefinition.WelcomeBrideFontItalic) ||
            e.PropertyName == nameof(EventDefinition.WelcomeGroomFontItalic) ||
            e.PropertyName == nameof(EventDefinition.WelcomeSubtitleOffsetX) ||
            e.PropertyName == nameof(EventDefinition.WelcomeSubtitleOffsetY) ||
            e.PropertyName == nameof(EventDefinition.WelcomeTitleFontUnderline) ||
            e.PropertyName == nameof(EventDefinition.WelcomeBrideFontUnderline) ||
            e.PropertyName == nameof(EventDefinition.WelcomeGroomFontUnderline) ||
            e.PropertyName == nameof(EventDefinition.WelcomeSubtitleFontFamily) ||
            e.PropertyName == nameof(EventDefinition.WelcomeSubtitleFontWeight) ||
            e.PropertyName == nameof(EventDefinition.WelcomeSubtitleFontItalic) ||
            e.PropertyName == nameof(EventDefinition.WelcomeRecentAlbumOffsetX) ||
            e.PropertyName == nameof(EventDefinition.WelcomeRecentAlbumOffsetY) ||
            e.PropertyName == nameof(EventDefinition.WelcomeShowTitle) ||
            e.PropertyName == nameof(EventDefinition.WelcomeBrideName) ||
            e.PropertyName == nameof(EventDefinition.WelcomeCtaHeight) ||
            e.PropertyName == nameof(EventDefinition.WelcomeShowBride) ||
            e.PropertyName == nameof(EventDefinition.WelcomeGroomName) ||
            e.PropertyName == nameof(EventDefinition.WelcomeShowGroom) ||
            e.PropertyName == nameof(EventDefinition.AdminLockOffsetX) ||
            e.PropertyName == nameof(EventDefinition.AdminLockOffsetY) ||
            e.PropertyName == nameof(EventDefinition.WelcomeSubtitle) ||
            e.PropertyName == nameof(EventDefinition.WelcomeDateText) ||
            e.PropertyName == nameof(EventDefinition.WelcomeShowDate) ||
            e.PropertyName == nameof(EventDefinition.WelcomeCtaWidth) ||
            e.PropertyName == nameof(EventDefinition.WelcomeSubtitleFontSize) ||
            e.PropertyName == nameof(EventDefinition.WelcomeAmpFontUnderline) ||
            e.PropertyName == nameof(EventDefinition.WelcomeCtaFontUnderline) ||
            e.PropertyName == nameof(EventDefinition.WelcomeRecentAlbumWidth) ||
            e.PropertyName == nameof(EventDefinition.WelcomeSubtitleFontUnderline) ||
            e.PropertyName == nameof(EventDefinition.WelcomeAmpText) ||
            e.PropertyName == nameof(EventDefinition.WelcomeShowAmp) ||
            e.PropertyName == nameof(EventDefinition.WelcomeShowCta) ||
            e.PropertyName == nameof(EventDefinition.WelcomeCtaText) ||
            e.PropertyName == nameof(EventDefinition.WelcomeAmpOffsetX) ||
            e.PropertyName == nameof(EventDefinition.WelcomeAmpOffsetY) ||
            e.PropertyName == nameof(EventDefinition.WelcomeCtaOffsetX) ||
            e.PropertyName == nameof(EventDefinition.WelcomeCtaOffsetY) ||
            e.PropertyName == nameof(EventDefinition.AdminLockRotation) ||
            e.PropertyName == nameof(EventDefinition.WelcomeAmpFontSize) ||
            e.PropertyName == nameof(EventDefinition.WelcomeDateOffsetX) ||
            e.PropertyName == nameof(EventDefinition.WelcomeDateOffsetY) ||
            e.PropertyName == nameof(EventDefinition.WelcomeCtaFontSize) ||
            e.PropertyName == nameof(EventDefinition.EventDate) ||
            e.PropertyName == nameof(EventDefinition.WelcomeDateFontFamily) ||
            e.PropertyName == nameof(EventDefinition.WelcomeDateFontWeight) ||
            e.PropertyName == nameof(EventDefinition.WelcomeDateFontItalic) ||
            e.PropertyName == nameof(EventDefinition.WelcomeDateFontUnderline) ||
            e.PropertyName == nameof(EventDefinition.WelcomeRecentAlbumHeight) ||
            e.PropertyName == nameof(EventDefinition.WelcomeRecentAlbumRotation) ||
            e.PropertyName == nameof(EventDefinition.AdminLockSize))
        {
            NotifyWelcomeFontStyleProperties();
            NotifyActiveWelcomeInspectorProperties();
            UpdateWelcomeGizmo();
            QueueWelcomeGizmoPostLayoutRefresh();
        }

        // A new logo path reloads the welcome logo image.
        if (e.PropertyName == nameof(EventDefinition.WelcomeCustomLogoPath))
        {
            LoadWelcomeLogo();
        }

        if (e.PropertyName == nameof(EventDefinition.WelcomeDimOpacity))
        {
            OnPropertyChanged(nameof(WelcomeDimOpacityRatio));
        }

        // Recording, cancel and close-button settings change the overlays drawn over the live
        // view.
        if (e.PropertyName == nameof(EventDefinition.LiveViewRecordingEnabled) ||
            e.PropertyName == nameof(EventDefinition.LiveViewRecordMode) ||
            e.PropertyName == nameof(EventDefinition.LiveViewRecOffsetX) ||
            e.PropertyName == nameof(EventDefinition.LiveViewRecOffsetY) ||
            e.PropertyName == nameof(EventDefinition.LiveViewRecSize) ||
            e.PropertyName == nameof(EventDefinition.ShowCancelButton) ||
            e.PropertyName == nameof(EventDefinition.BoothCloseButtonSize) ||
            e.PropertyName == nameof(EventDefinition.BoothCloseButtonOffsetX) ||
            e.PropertyName == nameof(EventDefinition.BoothCloseButtonOffsetY))
        {
            NotifyLiveViewOverlayProperties();
        }

        // Mirroring is shown through the live view's horizontal scale.
        if (e.PropertyName == nameof(EventDefinition.MirrorLiveView))
        {
            OnPropertyChanged(nameof(LiveViewScaleX));
        }

        if (e.PropertyName == nameof(EventDefinition.ShowCapturedPhotoFlipButton))
        {
            OnPropertyChanged(nameof(CapturedPhotoFlipVisibility));
        }

        // Broad refresh, reached by every accepted change except Name. It re-raises welcome
        // display values, booth button visibilities, admin-lock and logo placement, and
        // print-modal quota text, so a setting missed by the specific branches above still reaches
        // the screens.
        OnPropertyChanged(nameof(SelectedEventOverview));
        OnPropertyChanged(nameof(SelectedEventDataDirectory));
        OnPropertyChanged(nameof(SelectedEventWelcomeMediaLabel));
        OnPropertyChanged(nameof(WelcomeTitleText));
        OnPropertyChanged(nameof(WelcomeSubtitleText));
        OnPropertyChanged(nameof(WelcomeBrideDisplayName));
        OnPropertyChanged(nameof(WelcomeAmpDisplayText));
        OnPropertyChanged(nameof(WelcomeGroomDisplayName));
        OnPropertyChanged(nameof(WelcomeDateDisplayText));
        OnPropertyChanged(nameof(WelcomeBrideBrush));
        OnPropertyChanged(nameof(WelcomeAmpBrush));
        OnPropertyChanged(nameof(WelcomeGroomBrush));
        OnPropertyChanged(nameof(WelcomeDateBrush));
        OnPropertyChanged(nameof(WelcomeBrideFontFamilyResolved));
        OnPropertyChanged(nameof(WelcomeAmpFontFamilyResolved));
        OnPropertyChanged(nameof(WelcomeGroomFontFamilyResolved));
        OnPropertyChanged(nameof(WelcomeDateFontFamilyResolved));
        OnPropertyChanged(nameof(WelcomeBrideFontWeightResolved));
        OnPropertyChanged(nameof(WelcomeAmpFontWeightResolved));
        OnPropertyChanged(nameof(WelcomeGroomFontWeightResolved));
        OnPropertyChanged(nameof(WelcomeDateFontWeightResolved));
        OnPropertyChanged(nameof(WelcomeBrideVisibility));
        OnPropertyChanged(nameof(WelcomeAmpVisibility));
        OnPropertyChanged(nameof(WelcomeGroomVisibility));
        OnPropertyChanged(nameof(WelcomeDateVisibility));
        OnPropertyChanged(nameof(WelcomeCtaText));
        OnPropertyChanged(nameof(WelcomeThemeSummary));
        OnPropertyChanged(nameof(ArchiveButtonText));
        OnPropertyChanged(nameof(BoothRetakeButtonVisibility));
        OnPropertyChanged(nameof(BoothPrintButtonVisibility));
        OnPropertyChanged(nameof(BoothQrButtonVisibility));
        OnPropertyChanged(nameof(BoothDoneButtonVisibility));
        OnPropertyChanged(nameof(BoothCancelButtonVisibility));
        OnPropertyChanged(nameof(WelcomeMediaStretchMode));
        OnPropertyChanged(nameof(AdminLockOpacityRatio));
        OnPropertyChanged(nameof(AdminLockIconSize));
        OnPropertyChanged(nameof(AdminLockHorizontalAlignment));
        OnPropertyChanged(nameof(AdminLockVerticalAlignment));
        OnPropertyChanged(nameof(WelcomeRecentAlbumVisibility));
        OnPropertyChanged(nameof(WelcomeLogoHorizontalAlignment));
        OnPropertyChanged(nameof(WelcomeLogoVerticalAlignment));
        OnPropertyChanged(nameof(WelcomeRecentAlbumHorizontalAlignment));
        OnPropertyChanged(nameof(WelcomeRecentAlbumVerticalAlignment));
        OnPropertyChanged(nameof(BoothEmergencyBackVisibility));
        NotifyLiveSharingVisibilities();
        NotifyWelcomeModeVisibilities();
        OnPropertyChanged(nameof(PrintModalSessionLimitText));
        OnPropertyChanged(nameof(PrintModalQuotaRemainingText));
        OnPropertyChanged(nameof(PrintModalConfirmButtonText));
        OnPropertyChanged(nameof(CanConfirmPrintModal));

        // Layout preview and countdown style changes redraw the live-view editor thumbnails.
        // Position and countdown style also raised the capture states above, so both refreshes run
        // for them.
        if (e.PropertyName == nameof(EventDefinition.ShowLayoutPreview) ||
            e.PropertyName == nameof(EventDefinition.LayoutPreviewMode) ||
            e.PropertyName == nameof(EventDefinition.LayoutPreviewSize) ||
            e.PropertyName == nameof(EventDefinition.LayoutPreviewPosition) ||
            e.PropertyName == nameof(EventDefinition.LayoutPreviewOffsetX) ||
            e.PropertyName == nameof(EventDefinition.LayoutPreviewOffsetY) ||
            e.PropertyName == nameof(EventDefinition.CountdownNumberStyle))
        {
            RefreshLiveViewEditorThumbnails();
        }

        // Any beauty filter switch or intensity change re-renders the beauty preview and its
        // summary text.
        if (e.PropertyName == nameof(EventDefinition.BeautyFilterEnabled) ||
            e.PropertyName == nameof(EventDefinition.BeautySmoothEnabled) ||
            e.PropertyName == nameof(EventDefinition.BeautySmoothIntensity) ||
            e.PropertyName == nameof(EventDefinition.BeautyBrightenEnabled) ||
            e.PropertyName == nameof(EventDefinition.BeautyBrightenIntensity) ||
            e.PropertyName == nameof(EventDefinition.BeautyBlemishEnabled) ||
            e.PropertyName == nameof(EventDefinition.BeautyBlemishIntensity) ||
            e.PropertyName == nameof(EventDefinition.BeautyAutoApply))
        {
            UpdateBeautyPreview(true);
            OnPropertyChanged(nameof(BeautyStatusSummaryText));
        }
    }
}
