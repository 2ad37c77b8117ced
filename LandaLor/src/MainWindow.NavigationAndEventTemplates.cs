/*
 * Exposes the kiosk console's status badges, filter and navigation flags, and view-switching state
 * as change-notifying properties, and handles the event-template screens. Most setters call
 * SetProperty and then raise change notices for the computed properties that depend on them, so
 * bound visibilities, widths and dot colours refresh together. Three flags (dashboard, backup,
 * templates) decide which main panel shows, and the detailed tabs appear only when all three are
 * false. Template editing is a mode marked by _editingTemplate, which the edit, save and back
 * handlers share. Template lists are reloaded from the repository after every change, then
 * refreshed again if a background cloud sync reports updates.
 */
using System;
using System.ComponentModel;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Printing;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Microsoft.Win32;
using System.Windows.Media.Imaging;
using LandaLor.Models;
using LandaLor.Services;

namespace LandaLor;

public partial class MainWindow : Window, INotifyPropertyChanged
{
    /// <summary>
    /// The three camera badge getters use the same order: a connected _sonyCamera gives the success
    /// colours, otherwise a connected _cameraSnapshot gives warning colours, and anything else
    /// gives error colours.
    /// </summary>
    public Brush LiveCameraBadgeBorder
    {
        get
        {
            if (_sonyCamera != null && _sonyCamera.IsConnected)
                return StatusPalette.SuccessBorder;

            if (_cameraSnapshot is not null && _cameraSnapshot.IsConnected)
                return StatusPalette.WarningBorder;

            // Truly disconnected.
            return StatusPalette.ErrorBorder;
        }
    }

    public Brush LiveCameraBadgeFg
    {
        get
        {
            if (_sonyCamera != null && _sonyCamera.IsConnected)
                return StatusPalette.SuccessForeground;

            if (_cameraSnapshot is not null && _cameraSnapshot.IsConnected)
                return StatusPalette.WarningForeground;

            return StatusPalette.ErrorForeground;
        }
    }

    public Brush LiveCameraBadgeDot
    {
        get
        {
            if (_sonyCamera != null && _sonyCamera.IsConnected)
                return StatusPalette.SuccessDot;

            if (_cameraSnapshot is not null && _cameraSnapshot.IsConnected)
                return StatusPalette.WarningDot;

            return StatusPalette.ErrorDot;
        }
    }

    public string LivePrinterModelName
    {
        get => _livePrinterModelName;
        set => SetProperty(ref _livePrinterModelName, value);
    }

    public string LivePrinterBadgeText
    {
        get => _livePrinterBadgeText;
        set => SetProperty(ref _livePrinterBadgeText, value);
    }

    public Brush LivePrinterBadgeBg
    {
        get => _livePrinterBadgeBg;
        set => SetProperty(ref _livePrinterBadgeBg, value);
    }

    public Brush LivePrinterBadgeBorder
    {
        get => _livePrinterBadgeBorder;
        set => SetProperty(ref _livePrinterBadgeBorder, value);
    }

    public Brush LivePrinterBadgeFg
    {
        get => _livePrinterBadgeFg;
        set => SetProperty(ref _livePrinterBadgeFg, value);
    }

    public string LiveNetworkName
    {
        get => _liveNetworkName;
        set => SetProperty(ref _liveNetworkName, value);
    }

    public string LiveNetworkBadgeText
    {
        get => _liveNetworkBadgeText;
        set => SetProperty(ref _liveNetworkBadgeText, value);
    }

    public Brush LiveNetworkBadgeBg
    {
        get => _liveNetworkBadgeBg;
        set => SetProperty(ref _liveNetworkBadgeBg, value);
    }

    public Brush LiveNetworkBadgeBorder
    {
        get => _liveNetworkBadgeBorder;
        set => SetProperty(ref _liveNetworkBadgeBorder, value);
    }

    public Brush LiveNetworkBadgeFg
    {
        get => _liveNetworkBadgeFg;
        // The dot brush is computed from this foreground, so a real change must also raise the
        // change notice for LiveNetworkBadgeDot, or the dot keeps its old colour.
        set
        {
            if (SetProperty(ref _liveNetworkBadgeFg, value))
            {
                OnPropertyChanged(nameof(LiveNetworkBadgeDot));
            }
        }
    }

    public Brush LiveNetworkBadgeDot => StatusPalette.DotForForeground(_liveNetworkBadgeFg);

    public string LiveCloudServerName
    {
        get => _liveCloudServerName;
        set => SetProperty(ref _liveCloudServerName, value);
    }

    public string LiveCloudBadgeText
    {
        get => _liveCloudBadgeText;
        set => SetProperty(ref _liveCloudBadgeText, value);
    }

    public Brush LiveCloudBadgeBg
    {
        get => _liveCloudBadgeBg;
        set => SetProperty(ref _liveCloudBadgeBg, value);
    }

    public Brush LiveCloudBadgeBorder
    {
        get => _liveCloudBadgeBorder;
        set => SetProperty(ref _liveCloudBadgeBorder, value);
    }

    public Brush LiveCloudBadgeFg
    {
        get => _liveCloudBadgeFg;
        // Same pairing as the network badge: LiveCloudBadgeDot is derived from this foreground and
        // is only re-read when this setter reports a change.
        set
        {
            if (SetProperty(ref _liveCloudBadgeFg, value))
            {
                OnPropertyChanged(nameof(LiveCloudBadgeDot));
            }
        }
    }

    public Brush LiveCloudBadgeDot => StatusPalette.DotForForeground(_liveCloudBadgeFg);

    private bool _qrModalHasConnectionError;
    public bool QrModalHasConnectionError
    {
        get => _qrModalHasConnectionError;
        // The QR code and the error message are mutually exclusive, so both visibilities are
        // re-announced whenever this flag flips.
        set
        {
            if (SetProperty(ref _qrModalHasConnectionError, value))
            {
                OnPropertyChanged(nameof(QrCodeContentVisibility));
                OnPropertyChanged(nameof(QrErrorContentVisibility));
            }
        }
    }

    public Visibility QrCodeContentVisibility
        => QrModalHasConnectionError ? Visibility.Collapsed : Visibility.Visible;

    public Visibility QrErrorContentVisibility
        => QrModalHasConnectionError ? Visibility.Visible : Visibility.Collapsed;

    public string FooterText => "LANDALOR · Quản lý sự kiện và thiết kế khung ảnh";
    /// <summary>
    /// Computed from _isKioskMode, so it only updates in the UI when a change notice for
    /// KioskButtonText is raised.
    /// </summary>
    public string KioskButtonText => _isKioskMode ? "Thoát toàn màn hình" : "Toàn màn hình";
    
    public string EventFilterStatus
    {
        get => _eventFilterStatus;
        // Changing the filter rebuilds the event list first, then re-announces the four IsFilter
        // flags so the selected filter button matches the new list.
        set
        {
            if (SetProperty(ref _eventFilterStatus, value))
            {
                RebuildEventList();
                OnPropertyChanged(nameof(IsFilterAll));
                OnPropertyChanged(nameof(IsFilterRunning));
                OnPropertyChanged(nameof(IsFilterUpcoming));
                OnPropertyChanged(nameof(IsFilterFinished));
            }
        }
    }

    private ImageSource? _appBrandLogoSource;
    public ImageSource AppBrandLogoSource
    {
        // The logo is loaded lazily and cached. While no bitmap has loaded, every get tries again,
        // and a missing file or a load error returns null.
        get
        {
            if (_appBrandLogoSource != null) return _appBrandLogoSource;
            try
            {
                string path = AppPaths.ResolveAssetPath("brand/logo.png");
                if (System.IO.File.Exists(path))
                {
                    var bitmap = new System.Windows.Media.Imaging.BitmapImage();
                    bitmap.BeginInit();
                    // OnLoad reads the whole image during EndInit instead of keeping the file open
                    // for later reads.
                    bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    // Decoding at 128 pixels wide keeps memory small, and the height follows the
                    // image's aspect ratio.
                    bitmap.DecodePixelWidth = 128;
                    bitmap.UriSource = new System.Uri(path, System.UriKind.Absolute);
                    bitmap.EndInit();
                    // Freezing makes the bitmap immutable, so it can be shared across threads and
                    // needs no change tracking.
                    bitmap.Freeze();
                    _appBrandLogoSource = bitmap;
                }
            }
            catch { }
            return _appBrandLogoSource ?? null!;
        }
    }

    /// <summary>
    /// These flags compare against the exact filter label strings, so a label has to match the
    /// string assigned to EventFilterStatus character for character.
    /// </summary>
    public bool IsFilterAll => EventFilterStatus == "Tất cả";
    public bool IsFilterRunning => EventFilterStatus == "Đang chạy";
    public bool IsFilterUpcoming => EventFilterStatus == "Sắp diễn ra";
    public bool IsFilterFinished => EventFilterStatus == "Đã hoàn thành";

    /// <summary>
    /// The counts scan _allEvents on every read and raise no change notice of their own.
    /// </summary>
    public int CountAllEvents => _allEvents.Count;
    public int CountRunningEvents => _allEvents.Count(e => e.IsRunning);
    public int CountUpcomingEvents => _allEvents.Count(e => e.IsUpcoming);
    public int CountFinishedEvents => _allEvents.Count(e => e.IsFinished);

    public string SelectedNavSection
    {
        get => _selectedNavSection;
        set
        {
            if (SetProperty(ref _selectedNavSection, value))
            {
                OnPropertyChanged(nameof(IsNavEvents));
                OnPropertyChanged(nameof(IsNavEventTemplates));
                OnPropertyChanged(nameof(IsNavGallery));
                OnPropertyChanged(nameof(IsNavDesign));
                OnPropertyChanged(nameof(IsNavBackup));
                OnPropertyChanged(nameof(IsNavDevices));
                OnPropertyChanged(nameof(IsNavSettings));
            }
        }
    }

    public bool IsNavEvents => SelectedNavSection == "Events";
    public bool IsNavEventTemplates => SelectedNavSection == "EventTemplates";
    public bool IsNavGallery => SelectedNavSection == "Gallery";
    public bool IsNavDesign => SelectedNavSection == "Design";
    public bool IsNavBackup => SelectedNavSection == "Backup";
    /// <summary>
    /// Devices is also highlighted while the Backup section is selected, so backup is shown under
    /// the devices nav item.
    /// </summary>
    public bool IsNavDevices => SelectedNavSection == "Devices" || SelectedNavSection == "Backup";
    public bool IsNavSettings => SelectedNavSection == "Settings";

    public bool IsDashboardViewActive
    {
        get => _isDashboardViewActive;
        set
        {
            if (SetProperty(ref _isDashboardViewActive, value))
            {
                OnPropertyChanged(nameof(DashboardViewVisibility));
                OnPropertyChanged(nameof(DetailedTabsVisibility));
                OnPropertyChanged(nameof(MainSidebarWidth));
                OnPropertyChanged(nameof(BackupViewVisibility));
            }
        }
    }

    public bool IsBackupViewActive
    {
        get => _isBackupViewActive;
        set
        {
            if (SetProperty(ref _isBackupViewActive, value))
            {
                // Turning the backup view on starts an upload summary refresh without awaiting it,
                // and turning it off does nothing extra.
                if (value) RefreshUploadSummaryAsync();
                OnPropertyChanged(nameof(DashboardViewVisibility));
                OnPropertyChanged(nameof(DetailedTabsVisibility));
                OnPropertyChanged(nameof(MainSidebarWidth));
                OnPropertyChanged(nameof(BackupViewVisibility));
            }
        }
    }

    /// <summary>
    /// The sidebar is 220 wide while the detailed tabs are visible and 330 for the dashboard,
    /// backup and templates views.
    /// </summary>
    public GridLength MainSidebarWidth => new GridLength(DetailedTabsVisibility == Visibility.Visible ? 220 : 330);

    /// <summary>
    /// With no template the width is 560 and a landscape template gets 960. A portrait template
    /// gets 390 when it is a tall strip (Width*3 &lt;= Height*1.2) and 570 otherwise. For example
    /// 600x1800 gives 1800 &lt;= 2160, so 390, while 1200x1800 gives 3600 &gt; 2160, so 570.
    /// </summary>
    public GridLength SelectionFrameColumnWidth => new GridLength(SelectedTemplate == null ? 560 : (SelectedTemplate.Width > SelectedTemplate.Height ? 960 : (SelectedTemplate.Width * 3 <= SelectedTemplate.Height * 1.2 ? 390 : 570)));
    public double SelectionPhotoHeight => 500;

    public bool IsEventTemplatesViewActive
    {
        get => _isEventTemplatesViewActive;
        set
        {
            if (SetProperty(ref _isEventTemplatesViewActive, value))
            {
                // Entering the templates view reloads templates from the repository and starts a
                // cloud sync each time.
                if (value) LoadEventTemplates();
                OnPropertyChanged(nameof(DashboardViewVisibility));
                OnPropertyChanged(nameof(DetailedTabsVisibility));
                OnPropertyChanged(nameof(MainSidebarWidth));
                OnPropertyChanged(nameof(BackupViewVisibility));
                OnPropertyChanged(nameof(EventTemplatesViewVisibility));
            }
        }
    }

    /// <summary>
    /// Dashboard shows only when its flag is set and neither other view is active. The detailed
    /// tabs show only when all three flags are false, which is how the editor screen is reached.
    /// </summary>
    public Visibility DashboardViewVisibility => (IsDashboardViewActive && !IsBackupViewActive && !IsEventTemplatesViewActive) ? Visibility.Visible : Visibility.Collapsed;
    public Visibility DetailedTabsVisibility => (IsDashboardViewActive || IsBackupViewActive || IsEventTemplatesViewActive) ? Visibility.Collapsed : Visibility.Visible;
    public Visibility BackupViewVisibility => IsBackupViewActive ? Visibility.Visible : Visibility.Collapsed;
    public Visibility EventTemplatesViewVisibility => IsEventTemplatesViewActive ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Opens the detailed editor on a template's configuration and enters template-edit mode
    /// through _editingTemplate, which the save and back handlers rely on.
    /// </summary>
    private void EditTemplateConfig_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.DataContext is not EventTemplateDefinition template) return;

        _editingTemplate = template;
        // The template's own EventConfig object is edited in place when it exists, so its Name and
        // EventKind are overwritten here to match the template. A template without one gets a
        // fresh definition.
        var conf = template.EventConfig ?? new EventDefinition { Name = template.CleanName, EventKind = template.EventKind };
        conf.Name = template.CleanName;
        conf.EventKind = template.EventKind;
        SelectedEvent = conf;

        // All three view flags are cleared so that DetailedTabsVisibility becomes Visible.
        IsEventTemplatesViewActive = false;
        IsBackupViewActive = false;
        IsDashboardViewActive = false;

        // In edit mode the save-to-template button replaces the save-as-new button, and
        // BackToDashboard_Click swaps them back.
        if (SaveTemplateChangesBtn != null) SaveTemplateChangesBtn.Visibility = Visibility.Visible;
        if (SaveAsNewTemplateBtn != null) SaveAsNewTemplateBtn.Visibility = Visibility.Collapsed;
        if (DetailedTabsTitleText != null) DetailedTabsTitleText.Text = $"Cấu hình Mẫu sự kiện: {template.CleanName}";

        StatusText = $"Đang chỉnh sửa cấu hình mẫu '{template.CleanName}'. Nhấn 'Lưu cập nhật Mẫu sự kiện' để hoàn tất.";
    }

    /// <summary>
    /// Writes the edited configuration back into the template. The template's name and kind are
    /// taken from the event, so a rename in the editor renames the template.
    /// </summary>
    private void SaveTemplateChanges_Click(object sender, RoutedEventArgs e)
    {
        if (_editingTemplate == null || SelectedEvent == null) return;
        try
        {
            _editingTemplate.EventConfig = SelectedEvent;
            _editingTemplate.Name = SelectedEvent.Name;
            _editingTemplate.EventKind = SelectedEvent.EventKind;

            _eventTemplateRepository.UpdateTemplate(_editingTemplate);
            // The list is reloaded so the edited template's summary refreshes. On failure
            // _editingTemplate is kept, so the user can retry while still in edit mode.
            LoadEventTemplates();

            MessageBox.Show($"Đã lưu toàn bộ cấu hình sự kiện mẫu '{_editingTemplate.CleanName}' thành công!", "LandaLor", MessageBoxButton.OK, MessageBoxImage.Information);
            StatusText = $"Đã cập nhật sự kiện mẫu '{_editingTemplate.CleanName}'.";
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Lỗi khi lưu cấu hình mẫu: {ex.Message}", "LandaLor", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void BackToDashboard_Click(object sender, RoutedEventArgs e)
    {
        // The auto-save timer is stopped before leaving the editor, so it cannot fire after the
        // view has changed.
        _autoSaveTimer.Stop();
        if (_editingTemplate != null)
        {
            // Leaving template-edit mode returns to the templates list, and setting that flag true
            // also reloads the templates. The title text set by the edit handler is left as it is.
            _editingTemplate = null;
            if (SaveTemplateChangesBtn != null) SaveTemplateChangesBtn.Visibility = Visibility.Collapsed;
            if (SaveAsNewTemplateBtn != null) SaveAsNewTemplateBtn.Visibility = Visibility.Visible;

            IsBackupViewActive = false;
            IsDashboardViewActive = false;
            IsEventTemplatesViewActive = true;
            SelectedNavSection = "EventTemplates";
        }
        else
        {
            try
            {
                // On the normal path events and printer settings are saved before returning to the
                // dashboard. Any save error is swallowed, so navigation always happens.
                SaveEvents();
                SavePrinterSettings();
            }
            catch { /* ignore errors */ }

            IsEventTemplatesViewActive = false;
            IsBackupViewActive = false;
            IsDashboardViewActive = true;
            SelectedNavSection = "Events";
        }
    }

    public Visibility NoTemplatesVisibility => EventTemplates.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Rebuilds the create-event choices with a new blank entry first, whose Id "blank" the
    /// description and selection handlers check for, followed by every loaded template.
    /// </summary>
    private void PopulateCreateEventTemplateOptions()
    {
        CreateEventTemplateOptions.Clear();
        var blank = new EventTemplateDefinition
        {
            Id = "blank",
            Name = "✨ Cấu hình mới từ đầu (Trống)",
            Description = "Khởi tạo sự kiện mới hoàn toàn trống để bạn tự cấu hình mọi thông số và layout từ đầu.",
            Icon = "✨",
            EventKind = "Sự kiện",
            IsBuiltIn = false,
            EventConfig = null
        };
        CreateEventTemplateOptions.Add(blank);

        foreach (var t in EventTemplates)
        {
            CreateEventTemplateOptions.Add(t);
        }
    }

    public EventTemplateDefinition? SelectedEventTemplate
    {
        get => _selectedEventTemplate;
        set
        {
            if (SetProperty(ref _selectedEventTemplate, value))
            {
                OnPropertyChanged(nameof(SelectedEventTemplateDescription));
            }
        }
    }

    public string SelectedEventTemplateDescription
    {
        get
        {
            // With no selection, or the blank entry selected, a fixed hint is shown instead of a
            // template summary.
            if (SelectedEventTemplate == null || SelectedEventTemplate.Id == "blank")
            {
                return "✨ Khởi tạo sự kiện mới hoàn toàn trống để bạn tự do cấu hình thông số và thêm layout từ đầu.";
            }
            return SelectedEventTemplate.SummaryText;
        }
    }

    /// <summary>
    /// Reloads templates from the repository (seeded with Templates), rebuilds the create options
    /// and keeps a valid selection, then syncs with the cloud in the background. All errors are
    /// swallowed, and a failed load leaves the lists as they were.
    /// </summary>
    public void LoadEventTemplates()
    {
        try
        {
            // Read before the options are cleared, which makes the bound combo box write null back.
            var selectedId = _selectedEventTemplate?.Id;
            var loaded = _eventTemplateRepository.Load(Templates);
            EventTemplates.Clear();
            foreach (var t in loaded)
            {
                EventTemplates.Add(t);
            }

            OnPropertyChanged(nameof(NoTemplatesVisibility));
            PopulateCreateEventTemplateOptions();

            // The load builds new instances, so the old selection is taken again by its Id among
            // the rebuilt options; without one it falls back to the first option, the blank
            // entry. The backing field is set directly, so both notices are raised by hand.
            _selectedEventTemplate = CreateEventTemplateOptions.FirstOrDefault(t => t.Id == selectedId) ?? CreateEventTemplateOptions.FirstOrDefault();
            OnPropertyChanged(nameof(SelectedEventTemplate));
            OnPropertyChanged(nameof(SelectedEventTemplateDescription));

            // The cloud sync runs on the thread pool without being awaited, so the UI is not
            // blocked. If it reports changes, the bound collections are rebuilt back on the
            // dispatcher thread.
            _ = Task.Run(async () =>
            {
                try
                {
                    bool updated = await _eventTemplateRepository.SyncWithCloudAsync();
                    if (updated)
                    {
                        await Dispatcher.InvokeAsync(() =>
                        {
                            // This reload does not re-check SelectedEventTemplate the way the
                            // first pass does.
                            var reloaded = _eventTemplateRepository.Load(Templates);
                            EventTemplates.Clear();
                            foreach (var t in reloaded)
                            {
                                EventTemplates.Add(t);
                            }
                            OnPropertyChanged(nameof(NoTemplatesVisibility));
                            PopulateCreateEventTemplateOptions();
                        });
                    }
                }
                catch { }
            });
        }
        catch (Exception)
        {
        }
    }

    private void EventTemplatesComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (SelectedEventTemplate == null) return;

        if (SelectedEventTemplate.Id != "blank")
        {
            NewEventKind = SelectedEventTemplate.EventKind;
            if (string.IsNullOrWhiteSpace(NewEventName) || NewEventName.StartsWith("Sự kiện #") || CreateEventTemplateOptions.Any(t => NewEventName.StartsWith(t.Name) || NewEventName.StartsWith(t.CleanName)))
            {
                NewEventName = $"{SelectedEventTemplate.CleanName} #{_allEvents.Count + 1}";
            }
        }
        else
        {
            // The blank choice resets the kind to a fixed default. Its name falls back to "Sự kiện
            // #N" unless the user typed something that is not template-derived.
            NewEventKind = "Sự kiện cưới";
            if (string.IsNullOrWhiteSpace(NewEventName) || CreateEventTemplateOptions.Any(t => NewEventName.StartsWith(t.Name) || NewEventName.StartsWith(t.CleanName)))
            {
                NewEventName = $"Sự kiện #{_allEvents.Count + 1}";
            }
        }
        
        OnPropertyChanged(nameof(SelectedEventTemplateDescription));
    }

    /// <summary>
    /// Creates a template from the current configuration: the selected event, else the first event,
    /// else a new default definition.
    /// </summary>
    private void AddNewTemplate_Click(object sender, RoutedEventArgs e)
    {
        string newName = PromptForText("Thêm sự kiện mẫu mới", "Nhập tên cho sự kiện mẫu:", $"Sự kiện mẫu #{EventTemplates.Count + 1}");
        if (string.IsNullOrWhiteSpace(newName)) return;

        var conf = SelectedEvent ?? _allEvents.FirstOrDefault() ?? new EventDefinition();
        // A cancelled or empty description prompt is stored as an empty string.
        string? newDesc = PromptForText("Mô tả sự kiện mẫu", "Nhập mô tả tóm tắt (hoặc để trống):", "Mẫu cấu hình tiêu chuẩn");

        try
        {
            var newTpl = _eventTemplateRepository.SaveCustomTemplate(conf, newName.Trim(), newDesc?.Trim() ?? "");
            // Reloading puts the new template into both the templates list and the create-event
            // options.
            LoadEventTemplates();
            MessageBox.Show($"Đã tạo thành công sự kiện mẫu '{newTpl.CleanName}'!", "LandaLor", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Lỗi khi tạo sự kiện mẫu: {ex.Message}", "LandaLor", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void RenameTemplate_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.DataContext is not EventTemplateDefinition template) return;

        string? newName = PromptForText("Đổi tên sự kiện mẫu", "Nhập tên mới cho sự kiện mẫu:", template.CleanName);
        // Only the new name is trimmed before comparing, and an unchanged or blank name skips the
        // repository call.
        if (string.IsNullOrWhiteSpace(newName) || newName.Trim() == template.CleanName) return;

        try
        {
            _eventTemplateRepository.RenameTemplate(template.Id, newName.Trim());
            LoadEventTemplates();
            MessageBox.Show($"Đã đổi tên sự kiện mẫu thành '{newName.Trim()}' thành công!", "LandaLor", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Lỗi khi đổi tên: {ex.Message}", "LandaLor", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void DeleteTemplate_Click(object sender, RoutedEventArgs e)
    {
        // Each template card binds its template as DataContext, which these handlers read from the
        // clicked element.
        if (sender is not FrameworkElement fe || fe.DataContext is not EventTemplateDefinition template) return;

        var result = MessageBox.Show($"Bạn có chắc chắn muốn xóa sự kiện mẫu '{template.CleanName}'?", "Xác nhận xóa", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (result != MessageBoxResult.Yes) return;

        try
        {
            _eventTemplateRepository.DeleteTemplate(template.Id);
            LoadEventTemplates();
            // The message uses the removed template object, which the handler still holds after
            // the reload.
            MessageBox.Show($"Đã xóa sự kiện mẫu '{template.CleanName}'.", "LandaLor", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Lỗi khi xóa: {ex.Message}", "LandaLor", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void UseTemplateForNewEvent_Click(object sender, RoutedEventArgs e)
    {
        // If the clicked element carries a template it is preselected, and setting the property
        // refreshes the description. Otherwise the modal opens with whatever selection already
        // exists.
        if (sender is FrameworkElement fe && fe.DataContext is EventTemplateDefinition template)
        {
            SelectedEventTemplate = template;
        }
        OpenCreateEventModal_Click(sender, e);
    }
}
