/*
 * Handles the settings screens of the main window: print colour presets, quick per-printer print
 * limits, and the editor for the sharing screen and the frame-selection screen. Preset handlers
 * apply a stored or factory payload to the active printer profile, keep a status line in step, and
 * call the shared printer-settings save. The sharing editor keeps three pieces of state that
 * change together: the selected tab, the preview mode, and the selected button config. Each change
 * raises the matching bound properties, and NotifySharingRedesignStates refreshes all of them at
 * once. Layout coordinates live in a fixed 1920 × 1080 design space, and the move handle is
 * positioned inside that space.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Printing;
using System.Text.Json;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using LandaLor.Models;
using LandaLor.Services;

namespace LandaLor;

public partial class MainWindow : Window, System.ComponentModel.INotifyPropertyChanged
{
    // Set while a preset is being applied, so its writes don't mark the preset as changed.
    private bool _suppressPrintColorPresetAutoSave;

    /// <summary>
    /// The preset key comes from the button Tag and is normalized first, so a missing or odd tag
    /// still maps to a known preset. A locally stored copy takes priority; without one, the factory
    /// default for that key is used.
    /// </summary>
    private void ApplyColorPreset_Click(object sender, RoutedEventArgs e)
    {
        var profile = ActiveEditingPrinterProfile;
        if (profile is null || sender is not Button button) return;
        string presetKey = AccountUiPresetSyncService.NormalizePrintColorPresetKey(button.Tag?.ToString());
        string friendly = GetPrintColorPresetFriendlyName(presetKey);

        _activePrintColorPresetKey = presetKey;
        // While this flag is set, ScheduleActivePrintColorPresetCloudSave returns early, so
        // applying the payload never marks the preset as changed. The finally block clears the
        // flag even if the apply throws.
        _suppressPrintColorPresetAutoSave = true;
        bool loadedFromCloud = false;
        try
        {
            var saved = AccountUiPresetSyncService.TryLoadLocalPrintColorPreset(presetKey);
            if (saved is not null)
            {
                saved.ApplyToProfile(profile);
                // This flag is true whenever TryLoadLocalPrintColorPreset returned a payload, and
                // it picks both the status line and the toast text below.
                loadedFromCloud = true;
            }
            else
            {
                PrintColorPresetPayload.CreateFactoryDefault(presetKey).ApplyToProfile(profile);
            }
        }
        finally
        {
            _suppressPrintColorPresetAutoSave = false;
        }

        _printColorPresetCloudStatusText = loadedFromCloud
            ? $"Đã nạp \"{friendly}\" từ bản lưu Cloud · Bấm Lưu Cloud khi cần lưu"
            : $"Đang dùng \"{friendly}\" (mặc định) · Bấm Lưu Cloud để sao lưu";
        NotifyPrintColorPresetStates();
        RefreshPrintColorPreview();
        // The status line and preview are refreshed before the settings save is queued, so the UI
        // shows the new preset right away.
        SchedulePrinterSettingsSave();
        ShowPrintingToast(loadedFromCloud
            ? $"Đã áp dụng mẫu màu đã lưu Cloud: {friendly}"
            : $"Đã áp dụng mẫu màu: {friendly}");
    }

    /// <summary>
    /// Despite its name, this method uploads nothing. It only swaps the status line to a "changed"
    /// message so the user knows to press the cloud save button.
    /// </summary>
    public void ScheduleActivePrintColorPresetCloudSave()
    {
        if (_suppressPrintColorPresetAutoSave) return;
        if (ActiveEditingPrinterProfile is null) return;

        string friendly = GetPrintColorPresetFriendlyName(AccountUiPresetSyncService.NormalizePrintColorPresetKey(_activePrintColorPresetKey));
        string dirtyLine = $"Mẫu \"{friendly}\" có thay đổi · Bấm Lưu Cloud để sao lưu";
        // The ordinal comparison stops the same text from raising PropertyChanged again on every
        // edit of a profile value.
        if (!string.Equals(_printColorPresetCloudStatusText, dirtyLine, StringComparison.Ordinal))
        {
            _printColorPresetCloudStatusText = dirtyLine;
            OnPropertyChanged(nameof(PrintColorPresetCloudStatusText));
        }
    }

    private async void SaveActivePrintColorPreset_Click(object sender, RoutedEventArgs e)
    {
        await SaveActivePrintColorPresetInternalAsync(showToast: true);
    }

    /// <summary>
    /// The payload is captured from the profile before the await, so edits made while the upload
    /// runs are not part of this save.
    /// </summary>
    private async Task SaveActivePrintColorPresetInternalAsync(bool showToast)
    {
        var profile = ActiveEditingPrinterProfile;
        if (profile is null) return;

        string presetKey = AccountUiPresetSyncService.NormalizePrintColorPresetKey(_activePrintColorPresetKey);
        string friendly = GetPrintColorPresetFriendlyName(presetKey);
        var payload = PrintColorPresetPayload.CaptureFromProfile(profile, presetKey);

        _printColorPresetCloudStatusText = $"Đang lưu mẫu \"{friendly}\" lên Cloud...";
        OnPropertyChanged(nameof(PrintColorPresetCloudStatusText));

        // The service returns a success flag and a message. On failure the status line reports a
        // local-only save, and the toast shows the service's message with ok passed as false.
        var (ok, message) = await AccountUiPresetSyncService.SavePrintColorPresetAsync(presetKey, payload);

        _printColorPresetCloudStatusText = ok
            ? $"Đã sao lưu mẫu \"{friendly}\" lên Cloud tài khoản"
            : $"Đã lưu cục bộ mẫu \"{friendly}\" (chờ đồng bộ Cloud)";
        NotifyPrintColorPresetStates();

        if (showToast)
        {
            ShowPrintingToast(ok
                ? $"Đã lưu mẫu màu \"{friendly}\" lên Cloud tài khoản!"
                : message, ok);
        }
    }

    /// <summary>
    /// Only the active preset key is reset. The factory payload is applied under the same
    /// suppression flag as in ApplyColorPreset_Click, and then that key's stored copy is deleted.
    /// </summary>
    private async void ResetActivePrintColorPreset_Click(object sender, RoutedEventArgs e)
    {
        var profile = ActiveEditingPrinterProfile;
        if (profile is null) return;

        string presetKey = AccountUiPresetSyncService.NormalizePrintColorPresetKey(_activePrintColorPresetKey);
        string friendly = GetPrintColorPresetFriendlyName(presetKey);

        _suppressPrintColorPresetAutoSave = true;
        try
        {
            PrintColorPresetPayload.CreateFactoryDefault(presetKey).ApplyToProfile(profile);
        }
        finally
        {
            _suppressPrintColorPresetAutoSave = false;
        }

        // Deleting after the apply means a failed delete still leaves the profile on factory
        // values; a later apply of this key would load any copy that is still stored.
        await AccountUiPresetSyncService.DeletePrintColorPresetAsync(presetKey);

        _printColorPresetCloudStatusText = $"Đã đưa riêng mẫu \"{friendly}\" về mặc định gốc";
        NotifyPrintColorPresetStates();
        RefreshPrintColorPreview();
        SchedulePrinterSettingsSave();
        ShowPrintingToast($"Đã đưa riêng mẫu \"{friendly}\" về mặc định gốc (5 mẫu còn lại giữ nguyên)");
    }

    /// <summary>
    /// The limit comes from the button Tag. Tags that are not integers are ignored, and 0 is
    /// reported as unlimited, e.g. Tag "0" shows the no-limit toast and Tag "200" shows 200 copies.
    /// </summary>
    private void SetPrinter1LimitQuick_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedEvent is null || sender is not Button btn) return;
        if (int.TryParse(btn.Tag?.ToString(), out int val))
        {
            SelectedEvent.Printer1Limit = val;
            // The event re-raises its own quota texts; here only the page's printing properties
            // are re-raised, not the active profile itself (false).
            NotifyPrintingRedesignProperties(false);
            ShowPrintingToast(val == 0 ? "Máy in 1: Không giới hạn bản in" : $"Đã đặt hạn mức Máy in 1: {val} bản");
        }
    }

    /// <summary>
    /// Works the same way as SetPrinter1LimitQuick_Click, but writes Printer2Limit.
    /// </summary>
    private void SetPrinter2LimitQuick_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedEvent is null || sender is not Button btn) return;
        if (int.TryParse(btn.Tag?.ToString(), out int val))
        {
            SelectedEvent.Printer2Limit = val;
            NotifyPrintingRedesignProperties(false);
            ShowPrintingToast(val == 0 ? "Máy in 2: Không giới hạn bản in" : $"Đã đặt hạn mức Máy in 2: {val} bản");
        }
    }

    private int _selectedSharingSettingsTab;

    /// <summary>
    /// The index is clamped to the three tabs 0 to 2, e.g. 5 becomes 2 and -1 becomes 0.
    /// PropertyChanged fires only when the clamped value actually changes.
    /// </summary>
    public int SelectedSharingSettingsTab
    {
        get => _selectedSharingSettingsTab;
        set
        {
            int cl = Math.Clamp(value, 0, 2);
            if (_selectedSharingSettingsTab != cl)
            {
                _selectedSharingSettingsTab = cl;
                // Every selection flag and visibility below is derived from the index, so each one
                // must be raised here or its binding keeps the old tab.
                OnPropertyChanged(nameof(SelectedSharingSettingsTab));
                OnPropertyChanged(nameof(IsSharingTab0Selected));
                OnPropertyChanged(nameof(IsSharingTab1Selected));
                OnPropertyChanged(nameof(IsSharingTab2Selected));
                OnPropertyChanged(nameof(SharingTab0Visibility));
                OnPropertyChanged(nameof(SharingTab1Visibility));
                OnPropertyChanged(nameof(SharingTab2Visibility));
            }
        }
    }

    public bool IsSharingTab0Selected => _selectedSharingSettingsTab == 0;
    public bool IsSharingTab1Selected => _selectedSharingSettingsTab == 1;
    public bool IsSharingTab2Selected => _selectedSharingSettingsTab == 2;

    public Visibility SharingTab0Visibility => _selectedSharingSettingsTab == 0 ? Visibility.Visible : Visibility.Collapsed;
    public Visibility SharingTab1Visibility => _selectedSharingSettingsTab == 1 ? Visibility.Visible : Visibility.Collapsed;
    public Visibility SharingTab2Visibility => _selectedSharingSettingsTab == 2 ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// The tab index comes from the sender's Tag string. A tag that does not parse leaves the tab
    /// unchanged and skips the refresh.
    /// </summary>
    private void SelectSharingSettingsTab_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.Tag is string tag && int.TryParse(tag, out int idx))
        {
            SelectedSharingSettingsTab = idx;
            NotifySharingRedesignStates();
        }
    }

    /// <summary>
    /// The mode is always one of two strings. "Template" in any casing becomes "Template", and
    /// anything else, null included, becomes "Sharing", e.g. "template" gives "Template" and "QR"
    /// gives "Sharing".
    /// </summary>
    public string SharingPreviewMode
    {
        get => _sharingPreviewMode;
        set
        {
            string val = string.Equals(value, "Template", StringComparison.OrdinalIgnoreCase) ? "Template" : "Sharing";
            if (_sharingPreviewMode != val)
            {
                _sharingPreviewMode = val;
                OnPropertyChanged(nameof(SharingPreviewMode));
                OnPropertyChanged(nameof(IsSharingPreviewModeSharing));
                OnPropertyChanged(nameof(IsSharingPreviewModeTemplate));
                OnPropertyChanged(nameof(SharingPreviewCanvasVisibility));
                OnPropertyChanged(nameof(TemplateSelectionPreviewCanvasVisibility));
                // The hint text depends on the mode, so it is raised with the canvas visibilities.
                OnPropertyChanged(nameof(SharingPreviewHintText));
            }
        }
    }

    public bool IsSharingPreviewModeSharing => _sharingPreviewMode == "Sharing";
    public bool IsSharingPreviewModeTemplate => _sharingPreviewMode == "Template";

    public Visibility SharingPreviewCanvasVisibility => _sharingPreviewMode == "Sharing" ? Visibility.Visible : Visibility.Collapsed;
    public Visibility TemplateSelectionPreviewCanvasVisibility => _sharingPreviewMode == "Template" ? Visibility.Visible : Visibility.Collapsed;

    public string SharingPreviewHintText => _sharingPreviewMode == "Template"
        ? "Xem trước màn hình chọn khung ảnh (1920 × 1080) · Kéo thanh Blur / Opacity để chỉnh nền trực tiếp"
        : "Kéo thả nút trên khung màn hình — Tự động hít nam châm căn Trái / Giữa / Phải kiểu Canva (Giữ Alt để kéo tự do)";

    private void SwitchSharingPreviewMode_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.Tag is string mode)
        {
            SharingPreviewMode = mode;
        }
    }

    public bool IsSharingPresetDefaultSelected => _activeSharingPresetKey == "Default";
    public bool IsSharingPresetBottomSelected => _activeSharingPresetKey == "Bottom";
    public bool IsSharingPresetRightSelected => _activeSharingPresetKey == "Right";
    public bool IsSharingPresetSplitSelected => _activeSharingPresetKey == "Split";

    /// <summary>
    /// The key is stored as given, without a check against the known preset names. All selection
    /// flags and the custom-preset banner properties are then raised, so exactly the chips matching
    /// the new key update.
    /// </summary>
    private void SetActiveSharingPresetKey(string key)
    {
        _activeSharingPresetKey = key;
        OnPropertyChanged(nameof(IsSharingPresetDefaultSelected));
        OnPropertyChanged(nameof(IsSharingPresetBottomSelected));
        OnPropertyChanged(nameof(IsSharingPresetRightSelected));
        OnPropertyChanged(nameof(IsSharingPresetSplitSelected));
        OnPropertyChanged(nameof(IsSharingPresetCustom1Selected));
        OnPropertyChanged(nameof(IsSharingPresetCustom2Selected));
        OnPropertyChanged(nameof(IsSharingCustomPresetActive));
        OnPropertyChanged(nameof(SharingCustomPresetBannerVisibility));
        OnPropertyChanged(nameof(SharingCustomPresetBannerText));
    }

    /// <summary>
    /// The chip flags compare object identity with the layout's own config objects. A different
    /// object with equal values counts as not selected.
    /// </summary>
    public bool IsSharingChipPhotoBoxSelected => ReferenceEquals(SelectedSharingButton, SelectedEvent?.SharingLayout?.PhotoBox);
    public bool IsSharingChipPrintSelected => ReferenceEquals(SelectedSharingButton, SelectedEvent?.SharingLayout?.PrintButton);
    public bool IsSharingChipQrSelected => ReferenceEquals(SelectedSharingButton, SelectedEvent?.SharingLayout?.QrButton);
    public bool IsSharingChipRetakeSelected => ReferenceEquals(SelectedSharingButton, SelectedEvent?.SharingLayout?.RetakeButton);
    public bool IsSharingChipFlipSelected => ReferenceEquals(SelectedSharingButton, SelectedEvent?.SharingLayout?.FlipButton);
    public bool IsSharingChipFiltersSelected => ReferenceEquals(SelectedSharingButton, SelectedEvent?.SharingLayout?.FiltersStrip);
    public bool IsSharingChipDoneSelected => ReferenceEquals(SelectedSharingButton, SelectedEvent?.SharingLayout?.DoneButton);

    /// <summary>
    /// Picking a chip first switches the preview to Sharing, because the move handle is only shown
    /// in that mode. An unknown tag falls back to the print button.
    /// </summary>
    private void SelectSharingElementChip_Click(object sender, RoutedEventArgs e)
    {
        var layout = SelectedEvent?.SharingLayout;
        if (layout is null || sender is not FrameworkElement fe || fe.Tag is not string tag)
        {
            return;
        }

        SharingPreviewMode = "Sharing";
        SelectedSharingButton = tag switch
        {
            "PhotoBox" => layout.PhotoBox,
            "PrintButton" => layout.PrintButton,
            "QrButton" => layout.QrButton,
            "RetakeButton" => layout.RetakeButton,
            "FlipButton" => layout.FlipButton,
            "FiltersStrip" => layout.FiltersStrip,
            "DoneButton" => layout.DoneButton,
            _ => layout.PrintButton
        };
        NotifySharingRedesignStates();
    }

    /// <summary>
    /// Size presets use larger values for the photo box than for ordinary buttons. "Center" only
    /// changes X: e.g. width 240 gives X = (1920 - 240) / 2 = 840, and a width over 1920 gives a
    /// negative value that is clamped to 0.
    /// </summary>
    private void ApplySharingQuickSize_Click(object sender, RoutedEventArgs e)
    {
        var btn = SelectedSharingButton;
        if (btn is null || sender is not FrameworkElement fe || fe.Tag is not string sizeTag)
        {
            return;
        }

        bool isPhotoBox = ReferenceEquals(btn, SelectedEvent?.SharingLayout?.PhotoBox);
        switch (sizeTag)
        {
            case "Small":
                btn.Width = isPhotoBox ? 760 : 170;
                btn.Height = isPhotoBox ? 640 : 56;
                break;
            case "Normal":
                btn.Width = isPhotoBox ? 960 : 240;
                btn.Height = isPhotoBox ? 780 : 72;
                break;
            case "Large":
                btn.Width = isPhotoBox ? 1160 : 310;
                btn.Height = isPhotoBox ? 900 : 88;
                break;
            case "Center":
                // The upper bound uses Math.Max with 0, so the clamp range stays valid even when
                // the element is wider than the design width.
                btn.X = Math.Clamp((1920 - btn.Width) / 2, 0, Math.Max(0, 1920 - btn.Width));
                break;
        }

        // An unknown size tag changes nothing but still requests an auto-save and moves the
        // handle. Resizing does not re-center, so the handle is repositioned for the new bounds.
        RequestAutoSaveEvents();
        UpdateSharingMoveHandlePosition();
    }

    /// <summary>
    /// A null, empty or whitespace path shows placeholder text; otherwise only the file name is
    /// shown, without the folder.
    /// </summary>
    public string SharingBackgroundFileName
    {
        get
        {
            string? p = SelectedEvent?.SharingBackgroundPath;
            return string.IsNullOrWhiteSpace(p) ? "Chưa chọn ảnh nền" : System.IO.Path.GetFileName(p);
        }
    }

    public string TemplateSelectionBackgroundFileName
    {
        get
        {
            string? p = SelectedEvent?.TemplateSelectionBackgroundPath;
            return string.IsNullOrWhiteSpace(p) ? "Chưa chọn ảnh nền" : System.IO.Path.GetFileName(p);
        }
    }

    /// <summary>
    /// These visibilities are the inverse of the custom-background visibilities, so exactly one of
    /// the placeholder and the custom image is shown.
    /// </summary>
    public Visibility SharingEmptyBackgroundVisibility => SharingCustomBackgroundVisibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
    public Visibility TemplateSelectionEmptyBackgroundVisibility => TemplateSelectionCustomBackgroundVisibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// Reacts only while the slider has mouse capture or keyboard focus. Value changes that come
    /// from bindings or code, e.g. when switching events, then neither flip the preview mode nor
    /// trigger a save.
    /// </summary>
    private void SharingBgSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (SelectedEvent is null) return;
        if (sender is Slider s && (s.IsMouseCaptureWithin || s.IsKeyboardFocusWithin))
        {
            SharingPreviewMode = "Sharing";
            RequestAutoSaveEvents();
        }
    }

    private void TemplateBgSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (SelectedEvent is null) return;
        if (sender is Slider s && (s.IsMouseCaptureWithin || s.IsKeyboardFocusWithin))
        {
            SharingPreviewMode = "Template";
            RequestAutoSaveEvents();
        }
    }

    /// <summary>
    /// The copy cursor appears only for file drops; other data shows the no-drop cursor.
    /// </summary>
    private void SharingBgDropzone_DragOver(object sender, System.Windows.DragEventArgs e)
    {
        e.Effects = e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop)
            ? System.Windows.DragDropEffects.Copy
            : System.Windows.DragDropEffects.None;
        e.Handled = true;
    }

    /// <summary>
    /// Only the first dropped file is used, and only if it exists on disk. Further files in the
    /// same drop are ignored.
    /// </summary>
    private void SharingBgDropzone_Drop(object sender, System.Windows.DragEventArgs e)
    {
        if (SelectedEvent is null || !e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop)) return;
        var files = e.Data.GetData(System.Windows.DataFormats.FileDrop) as string[];
        string? file = files is null || files.Length == 0 ? null : files[0];
        if (string.IsNullOrWhiteSpace(file) || !System.IO.File.Exists(file)) return;

        ApplySharingBackgroundFromFile(file, false);
    }

    /// <summary>
    /// Same checks as the sharing drop, but the file becomes the frame-selection background.
    /// </summary>
    private void TemplateBgDropzone_Drop(object sender, System.Windows.DragEventArgs e)
    {
        if (SelectedEvent is null || !e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop)) return;
        var files = e.Data.GetData(System.Windows.DataFormats.FileDrop) as string[];
        string? file = files is null || files.Length == 0 ? null : files[0];
        if (string.IsNullOrWhiteSpace(file) || !System.IO.File.Exists(file)) return;

        ApplySharingBackgroundFromFile(file, true);
    }

    /// <summary>
    /// Accepts jpg, jpeg, png, webp and bmp by extension, in any case. The image is copied into the
    /// app's Backgrounds folder under a name built from a prefix, the event Id and the original
    /// name, e.g. Id 7 and "hall.png" become "sharing_bg_7_hall.png".
    /// </summary>
    private void ApplySharingBackgroundFromFile(string sourceFile, bool isTemplateSelection)
    {
        if (SelectedEvent is null) return;

        string ext = System.IO.Path.GetExtension(sourceFile)?.ToLowerInvariant() ?? "";
        if (ext != ".jpg" && ext != ".jpeg" && ext != ".png" && ext != ".webp" && ext != ".bmp")
        {
            System.Windows.MessageBox.Show("Vui lòng chọn file ảnh (JPG, PNG, WebP hoặc BMP).", "LANDALOR", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            string assetDir = System.IO.Path.Combine(AppPaths.UserRoot, "Assets", "Backgrounds");
            System.IO.Directory.CreateDirectory(assetDir);

            string prefix = isTemplateSelection ? "template_bg" : "sharing_bg";
            string destFile = System.IO.Path.Combine(assetDir, $"{prefix}_{SelectedEvent.Id}_{System.IO.Path.GetFileName(sourceFile)}");
            // Overwrite is on, so dropping a file with the same name for the same event replaces
            // the earlier copy. The event path is only set after the copy succeeds.
            System.IO.File.Copy(sourceFile, destFile, true);

            if (isTemplateSelection)
            {
                SelectedEvent.TemplateSelectionBackgroundPath = destFile;
                SharingPreviewMode = "Template";

                OnPropertyChanged(nameof(TemplateSelectionBackgroundImage));
                OnPropertyChanged(nameof(TemplateSelectionCustomBackgroundVisibility));
                OnPropertyChanged(nameof(TemplateSelectionDefaultBackgroundVisibility));

                StatusText = "Đã cài đặt ảnh nền cho màn chọn khung ảnh.";
            }
            else
            {
                SelectedEvent.SharingBackgroundPath = destFile;
                SharingPreviewMode = "Sharing";

                OnPropertyChanged(nameof(SharingBackgroundImage));
                OnPropertyChanged(nameof(SharingCustomBackgroundVisibility));
                OnPropertyChanged(nameof(SharingLiveBackgroundVisibility));

                StatusText = "Đã cài đặt ảnh nền cho màn chia sẻ & QR.";
            }

            // The events are saved right away here, not through RequestAutoSaveEvents. Any copy or
            // save exception is shown in a message box.
            SaveEvents();
            NotifySharingRedesignStates();
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show("Không thể nạp ảnh: " + ex.Message, "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Raises every derived chip, file-name, visibility and mode property, then moves the handle.
    /// Call it after any change to the selected button, the backgrounds or the mode.
    /// </summary>
    public void NotifySharingRedesignStates()
    {
        OnPropertyChanged(nameof(IsSharingChipPhotoBoxSelected));
        OnPropertyChanged(nameof(IsSharingChipPrintSelected));
        OnPropertyChanged(nameof(IsSharingChipQrSelected));
        OnPropertyChanged(nameof(IsSharingChipRetakeSelected));
        OnPropertyChanged(nameof(IsSharingChipFlipSelected));
        OnPropertyChanged(nameof(IsSharingChipFiltersSelected));
        OnPropertyChanged(nameof(IsSharingChipDoneSelected));
        OnPropertyChanged(nameof(SharingBackgroundFileName));
        OnPropertyChanged(nameof(TemplateSelectionBackgroundFileName));
        OnPropertyChanged(nameof(SharingEmptyBackgroundVisibility));
        OnPropertyChanged(nameof(TemplateSelectionEmptyBackgroundVisibility));
        OnPropertyChanged(nameof(IsSharingPreviewModeSharing));
        OnPropertyChanged(nameof(IsSharingPreviewModeTemplate));
        OnPropertyChanged(nameof(SharingPreviewCanvasVisibility));
        OnPropertyChanged(nameof(TemplateSelectionPreviewCanvasVisibility));
        OnPropertyChanged(nameof(SharingPreviewHintText));
        UpdateSharingMoveHandlePosition();
    }

    /// <summary>
    /// Places the move handle and its stem centred on the selected element, in 1920 × 1080 design
    /// coordinates. Both are hidden when nothing is selected, the element is invisible, or the
    /// Template preview is showing.
    /// </summary>
    public void UpdateSharingMoveHandlePosition()
    {
        if (SharingMoveHandle is null || SharingMoveStem is null) return;
        var btn = SelectedSharingButton;
        if (btn is null || !btn.IsVisible || SharingPreviewMode != "Sharing")
        {
            SharingMoveHandle.Visibility = Visibility.Collapsed;
            SharingMoveStem.Visibility = Visibility.Collapsed;
            return;
        }

        // An unset WPF Width is NaN, and NaN > 0 is false, so the 96-pixel default also covers an
        // unset size.
        double handleW = SharingMoveHandle.Width > 0 ? SharingMoveHandle.Width : 96;
        double handleH = SharingMoveHandle.Height > 0 ? SharingMoveHandle.Height : 96;
        const double gap = 26.0;
        double cx = btn.X + btn.Width / 2.0;
        // The handle flips above the element when placing it below would pass the 12-pixel bottom
        // margin. E.g. Y 900, height 72: 900 + 72 + 26 + 96 = 1094 > 1068, so it goes above.
        bool placeAbove = btn.Y + btn.Height + gap + handleH > 1080 - 12;

        double newLeft = Math.Clamp(cx - handleW / 2.0, 4, 1920 - handleW - 4);
        // The ±10 pulls the handle 10 pixels toward the element. For the example above, top =
        // max(4, 900 - 26 - 96 + 10) = 788; for Y 500 below, top = min(980, 500 + 72 + 26 - 10) =
        // 588.
        double newTop = placeAbove
            ? Math.Max(4, btn.Y - gap - handleH + 10)
            : Math.Min(1080 - handleH - 4, btn.Y + btn.Height + gap - 10);

        double stemX = Math.Clamp(cx - 2, 4, 1916);
        // The stem covers the gap: it starts one gap above the element when the handle is above,
        // or at the element's bottom edge when it is below. Its top is clamped so the gap-tall
        // stem stays within the canvas.
        double stemTop = placeAbove ? btn.Y - gap : btn.Y + btn.Height;

        Canvas.SetLeft(SharingMoveStem, stemX);
        Canvas.SetTop(SharingMoveStem, Math.Clamp(stemTop, 0, 1080 - gap));

        Canvas.SetLeft(SharingMoveHandle, newLeft);
        Canvas.SetTop(SharingMoveHandle, newTop);

        SharingMoveStem.Visibility = Visibility.Visible;
        SharingMoveHandle.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Yields snap candidates lazily: the built-in elements first in a fixed order, then the custom
    /// buttons. Nulls, invisible elements and the dragged element (matched by identity) are
    /// skipped; a null dragged element leaves every visible element in.
    /// </summary>
    private IEnumerable<SharingButtonConfig> EnumerateOtherSharingElements(SharingButtonConfig? dragged)
    {
        var layout = SelectedEvent?.SharingLayout;
        if (layout is null) yield break;

        var candidates = new[] { layout.PhotoBox, layout.DoneButton, layout.RetakeButton, layout.FlipButton, layout.PrintButton, layout.QrButton, layout.FiltersStrip };
        foreach (var c in candidates)
        {
            if (c is null || ReferenceEquals(c, dragged) || !c.IsVisible) continue;
            yield return c;
        }
        if (layout.CustomButtons is not null)
        {
            foreach (var cb in layout.CustomButtons)
            {
                if (cb is null || ReferenceEquals(cb, dragged) || !cb.IsVisible) continue;
                yield return cb;
            }
        }
    }

    /// <summary>
    /// The guide canvas is looked up by name at call time. Nothing happens if no element has that
    /// name or if it is not a Canvas.
    /// </summary>
    private void ClearSharingSnapGuides()
    {
        if (FindName("SharingSnapGuideCanvas") is Canvas guides)
        {
            guides.Children.Clear();
        }
    }
}
