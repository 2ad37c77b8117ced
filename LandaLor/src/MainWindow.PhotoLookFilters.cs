/*
 * Operator-side handlers for the photo-look list: they create, edit, delete, reorder, hide and
 * import looks, and choose the account's default look. Every change is written through
 * PhotoEffectCatalog first and then shown again through ReloadPhotoEffects, which rebuilds
 * PhotoEffects, restores the selection and refreshes the preview and card thumbnails. Looks
 * imported from .xmp files are also kept in step with the logged-in account through
 * XmpCloudSyncService, and always only after the local change is saved. IsXmpCloudSyncing is
 * shared by the cloud operations and drives CanClickXmpCloudSync. The _editingFilter and
 * _editingFilterIsXmp fields carry create-or-edit state from the modal-opening handlers to
 * SaveFilterModal_Click.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using LandaLor.Models;
using LandaLor.Services;
using LandaLor.Services.Xmp;

namespace LandaLor;

/// <summary>
/// Photo-look filter library and the beauty preview pipeline.
/// </summary>
public partial class MainWindow : INotifyPropertyChanged
{
    /// CLICK A SWATCH CARD IN THE LIVE LIST TO APPLY ITS EFFECT IMMEDIATELY.
    /// The card's own (temperature-tinted, radial) thumbnail is the look preview.
    private void PreviewFilterFromList_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag carries the look; clicks from any other sender, or with a different
        // Tag, do nothing.
        if (sender is Button btn && btn.Tag is PhotoEffectDefinition effect)
        {
            SelectedPhotoEffect = effect;
            // Selecting a look resets the slider to that look's own default intensity, so any
            // intensity tuned for the previous look is dropped.
            SelectedFilterIntensity = effect.DefaultIntensity;
            UpdateBeautyPreview();
        }
    }

    /// Imports Adobe Lightroom / Camera Raw .XMP preset files.
    /// The picker allows many presets at once — each becomes its own selectable
    /// filter card.
    private void ImportXmp_Click(object sender, RoutedEventArgs e)
    {
        var openDialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Chọn file Adobe Lightroom / Camera Raw Preset (.xmp)",
            Filter = "XMP Preset (*.xmp)|*.xmp|All files (*.*)|*.*",
            Multiselect = true
        };
        // ShowDialog returns a nullable bool, so comparing with true treats both cancel (false)
        // and null as "no files chosen".
        if (openDialog.ShowDialog() != true)
            return;
        var selected = openDialog.FileNames;
        // The property pattern rejects both a null array and an empty one before the batch import
        // runs.
        if (selected is not { Length: > 0 })
            return;

        ImportXmpFilesBatch(selected);
    }

    /// The look the filter modal edits, null when it adds a new one, and whether that look is an
    /// imported .XMP preset.
    private PhotoEffectDefinition? _editingFilter;
    private bool _editingFilterIsXmp;

    /// Opens modal to add a new custom photo color filter
    private void AddNewFilter_Click(object sender, RoutedEventArgs e)
    {
        // A null _editingFilter is how SaveFilterModal_Click knows to create a new look instead of
        // updating one.
        _editingFilter = null;
        _editingFilterIsXmp = false;
        // EditingFilterCustomSlidersVisibility is computed from _editingFilterIsXmp and has no
        // setter, so the change must be announced by hand after the field is written.
        OnPropertyChanged(nameof(EditingFilterCustomSlidersVisibility));
        FilterEditModalTitle = "Thêm bộ lọc màu mới";
        EditingFilterName = "Bộ lọc mới";
        EditingFilterDescription = "Bộ lọc tùy chỉnh cá nhân";
        EditingFilterIntensity = 100;
        EditingFilterShowOnKiosk = true;
        EditingFilterBaseAlgo = "normal";
        EditingFilterBrightness = 0;
        EditingFilterContrast = 0;
        EditingFilterTemperature = 0;
        FilterEditModalVisibility = Visibility.Visible;
    }

    /// Opens modal to edit an existing filter
    private void EditFilterFromList_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is PhotoEffectDefinition effect)
        {
            _editingFilter = effect;
            _editingFilterIsXmp = effect.IsXmp;
            OnPropertyChanged(nameof(EditingFilterCustomSlidersVisibility));
            FilterEditModalTitle = $"Chỉnh sửa: {effect.Name}";
            EditingFilterName = effect.Name;
            EditingFilterDescription = effect.Description;
            EditingFilterIntensity = effect.DefaultIntensity;
            EditingFilterShowOnKiosk = effect.ShowOnKiosk;
            // An empty BaseAlgorithm is shown as "normal" in the modal, so saving an unchanged
            // custom look stores "normal" rather than the empty value.
            EditingFilterBaseAlgo = string.IsNullOrEmpty(effect.BaseAlgorithm) ? "normal" : effect.BaseAlgorithm;
            EditingFilterBrightness = effect.Brightness;
            EditingFilterContrast = effect.Contrast;
            EditingFilterTemperature = effect.Temperature;
            FilterEditModalVisibility = Visibility.Visible;
        }
    }

    /// Deletes user filter (and removes its preset from the account's Cloud)
    private async void DeleteFilterFromList_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is PhotoEffectDefinition effect)
        {
            // Computed before deletion because the catalog entry and its cloud link are gone
            // afterwards; only an imported look that is already synced and has a non-blank cloud
            // id counts.
            bool hasCloudPreset = effect.IsXmp && effect.IsSyncedToCloud && !string.IsNullOrWhiteSpace(effect.CloudPresetId);
            var confirm = MessageBox.Show($"Bạn có chắc chắn muốn xóa bộ lọc '{effect.Name}'?"
                + (hasCloudPreset ? "\n(Thao tác này cũng sẽ gỡ preset khỏi Cloud của tài khoản)" : ""),
                "Xác nhận xóa bộ lọc", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (confirm == MessageBoxResult.Yes)
            {
                // The cloud id is copied to a local before the catalog delete and reload, so the
                // later cloud call still has it.
                var cloudId = effect.CloudPresetId;
                // The local delete and reload happen first, so the look disappears from the list
                // even when the account is logged out or the cloud call later fails.
                PhotoEffectCatalog.DeleteFilter(effect.Id);
                ReloadPhotoEffects();
                StatusText = $"Đã xóa bộ lọc '{effect.Name}'.";

                // The cloud removal is awaited last and only when logged in; its result is not
                // checked here.
                if (hasCloudPreset && LicenseService.Current.IsAuthenticated)
                    await XmpCloudSyncService.DeleteCloudPresetAsync(cloudId);
            }
        }
    }

    /// Saves filter creation/edits from Modal.
    /// Edits to an imported .XMP preset that is already on the Cloud push their
    /// metadata to the logged-in account.
    private async void SaveFilterModal_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(EditingFilterName))
        {
            MessageBox.Show("Vui lòng nhập tên cho bộ lọc.", "Thiếu thông tin", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Stays null unless an already-synced .xmp look is being edited; it marks that look for a
        // metadata push after the local save.
        PhotoEffectDefinition? xmpForCloud = null;
        if (_editingFilter != null)
        {
            _editingFilter.Name = EditingFilterName.Trim();
            _editingFilter.Description = EditingFilterDescription?.Trim() ?? "";
            _editingFilter.DefaultIntensity = EditingFilterIntensity;
            // Looks that cannot be hidden keep their existing ShowOnKiosk value whatever the
            // checkbox says.
            if (_editingFilter.CanHideOnKiosk)
                _editingFilter.ShowOnKiosk = EditingFilterShowOnKiosk;
            // Only non-imported looks take the algorithm and colour slider values; an imported
            // look keeps its stored colour fields untouched.
            if (!_editingFilter.IsXmp)
            {
                _editingFilter.BaseAlgorithm = EditingFilterBaseAlgo;
                _editingFilter.Brightness = EditingFilterBrightness;
                _editingFilter.Contrast = EditingFilterContrast;
                _editingFilter.Temperature = EditingFilterTemperature;
            }
            else
            {
                // An imported XMP look is identified by its file, not an algorithm.
                _editingFilter.BaseAlgorithm = "xmp";

                // Stamp a fresh local modified time for this rename/intensity change.
                _editingFilter.UpdatedAtUtc = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

                if (_editingFilter.IsSyncedToCloud)
                    xmpForCloud = _editingFilter;
            }
            // Saving by the same Id replaces the stored entry, and the reload selects the edited
            // look again.
            PhotoEffectCatalog.UpsertFilter(_editingFilter);
            ReloadPhotoEffects(_editingFilter.Id);
        }
        else
        {
            // The new Id is "custom-" plus the first eight hex digits of a GUID in "N" format (32
            // digits, no hyphens), for example "custom-3f2a9c1b".
            var custom = new PhotoEffectDefinition
            {
                Id = $"custom-{Guid.NewGuid().ToString("N")[..8]}",
                Name = EditingFilterName.Trim(),
                Description = EditingFilterDescription?.Trim() ?? "",
                Kind = "Custom",
                DefaultIntensity = EditingFilterIntensity,
                ShowOnKiosk = EditingFilterShowOnKiosk,
                BaseAlgorithm = EditingFilterBaseAlgo,
                Brightness = EditingFilterBrightness,
                Contrast = EditingFilterContrast,
                Temperature = EditingFilterTemperature
            };
            PhotoEffectCatalog.UpsertFilter(custom);
            ReloadPhotoEffects(custom.Id);
        }
        
        // The modal closes and the status is set before any cloud push, so the operator is not
        // kept waiting on the network.
        FilterEditModalVisibility = Visibility.Collapsed;
        StatusText = $"Đã lưu bộ lọc '{EditingFilterName}'.";

        // The push runs only when an edit marked a synced .xmp look and the account is logged in;
        // new looks are never pushed from here.
        if (xmpForCloud != null && LicenseService.Current.IsAuthenticated)
            await XmpCloudSyncService.SyncPresetMetadataAsync(xmpForCloud);
    }

    /// Closes filter edit modal
    private void CancelFilterModal_Click(object sender, RoutedEventArgs e)
    {
        FilterEditModalVisibility = Visibility.Collapsed;
    }

    /// Reset all color filters to original factory defaults
    private void ResetDefaultFilters_Click(object sender, RoutedEventArgs e)
    {
        var confirm = MessageBox.Show("Khôi phục danh sách bộ lọc màu về mặc định ban đầu?\n(Các file .XMP đã nhập vẫn được giữ nguyên)",
            "Khôi phục mặc định", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (confirm == MessageBoxResult.Yes)
        {
            // After the reset the reload is called without an id, so the current look stays
            // selected if it still exists and otherwise falls back to the account default or
            // "normal".
            PhotoEffectCatalog.ResetToDefaults();
            ReloadPhotoEffects();
            MessageBox.Show("Đã khôi phục danh sách bộ lọc mặc định!", "LUMO BOOTH", MessageBoxButton.OK, MessageBoxImage.Information);
            StatusText = "Đã khôi phục bộ lọc mặc định.";
        }
    }

    /// Reloads the ObservableCollection from disk and restores the selection
    /// (falling back to the account default or the "normal" look).
    private void ReloadPhotoEffects(string? selectId = null)
    {
        // The collection is rebuilt in place rather than replaced, so bindings to PhotoEffects
        // keep working and see the catalog's current order.
        PhotoEffects.Clear();
        foreach (var fx in PhotoEffectCatalog.LoadAll())
            PhotoEffects.Add(fx);

        // An explicit id wins; if it is no longer present, the fallback chain is used. Without an
        // id, the current selection is kept only if a look with the same Id survives the reload;
        // the match is by Id because the objects are new instances from LoadAll.
        if (!string.IsNullOrEmpty(selectId))
            SelectedPhotoEffect = PhotoEffects.FirstOrDefault(f => f.Id == selectId) ?? GetAccountDefaultOrNormalEffect();
        else if (SelectedPhotoEffect == null || !PhotoEffects.Any(f => f.Id == SelectedPhotoEffect.Id))
            SelectedPhotoEffect = GetAccountDefaultOrNormalEffect();

        SyncFilterPreviewItems();
        if (SelectedPhotoEffect != null)
        {
            // The backing field is written directly and both notifications are raised here, rather
            // than going through the SelectedFilterIntensity setter.
            _selectedFilterIntensity = SelectedPhotoEffect.DefaultIntensity;
            OnPropertyChanged(nameof(SelectedFilterIntensity));
            OnPropertyChanged(nameof(SelectedFilterIntensityText));
        }
        UpdateLiveViewLutEffect();
        UpdateBeautyPreview();
        // Thumbnails are built in the background and not awaited, so the reload returns before
        // they are done.
        _ = RefreshFilterSwatchThumbnailsAsync();
    }

    /// Refreshes the beauty preview, either right away or after the debounce delay.
    private void UpdateBeautyPreview(bool immediate = false)
    {
        // Card highlight and redesign state are updated at once on every call, even when the image
        // work itself is delayed.
        NotifyBeautyRedesignStates();
        SyncSelectedFilterCardStates();
        if (immediate)
        {
            // An immediate refresh also cancels any pending delayed run, so the preview is not
            // computed twice.
            _beautyDebounceTimer.Stop();
            UpdateBeautyPreviewAsync();
            return;
        }
        // Stopping before starting restarts the delay, so a rapid series of calls leads to one
        // preview run after the last.
        _beautyDebounceTimer.Stop();
        _beautyDebounceTimer.Start();
    }

    /// Writes the image as a JPEG (quality 92).
    private static void SaveBitmapSourceToFile(BitmapSource source, string filePath)
    {
        // Encodes a single frame at quality 92 of 100; File.Create overwrites any existing file at
        // the path.
        var encoder = new JpegBitmapEncoder { QualityLevel = 92 };
        encoder.Frames.Add(BitmapFrame.Create(source));
        using (var stream = File.Create(filePath))
        {
            encoder.Save(stream);
        }
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    private bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // Returns false and raises no notification when the value is equal by the type's default
        // comparer; callers use the result to raise dependent notifications only on real change.
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    /// True while the preset is being pushed to / pulled from the cloud.
    private bool _isXmpCloudSyncing;

    /// Status text below the imported-XMP buttons ("Sẵn sàng lưu…", "Đã đồng bộ…").
    private string _xmpCloudStatusText = "Sẵn sàng lưu preset .XMP lên Cloud của tài khoản";

    private Effect? _liveViewLutEffect;
    /// Effect applied to the live view (currently always none).
    public Effect? LiveViewLutEffect
    {
        get => _liveViewLutEffect;
        private set => SetProperty(ref _liveViewLutEffect, value);
    }

    /// True while the cloud push/pull is running — guards against double-clicks.
    public bool IsXmpCloudSyncing
    {
        get => _isXmpCloudSyncing;
        private set
        {
            // CanClickXmpCloudSync depends on this flag, so it is re-announced only when the flag
            // actually changed.
            if (SetProperty(ref _isXmpCloudSyncing, value))
                OnPropertyChanged(nameof(CanClickXmpCloudSync));
        }
    }

    /// <summary>
    /// Bound to the cloud buttons; false while any push or pull is running.
    /// </summary>
    public bool CanClickXmpCloudSync => !IsXmpCloudSyncing;

    /// Status line next to the .XMP management buttons.
    public string XmpCloudStatusText
    {
        get => _xmpCloudStatusText;
        private set => SetProperty(ref _xmpCloudStatusText, value);
    }

    /// Add/Edit modal: whether the look is offered on the kiosk color screen.
    public bool EditingFilterShowOnKiosk
    {
        get => _editingFilterShowOnKiosk;
        set => SetProperty(ref _editingFilterShowOnKiosk, value);
    }

    /// The color sliders don't apply to an imported .XMP preset.
    public Visibility EditingFilterCustomSlidersVisibility => _editingFilterIsXmp ? Visibility.Collapsed : Visibility.Visible;

    /// Returns the account's default look, else the "normal" look, else the first look.
    public PhotoEffectDefinition? GetAccountDefaultOrNormalEffect()
    {
        // With an empty list all three lookups miss and the result is null; callers check for null
        // before using the selection.
        return PhotoEffects.FirstOrDefault(f => f.IsAccountDefault)
               ?? PhotoEffects.FirstOrDefault(f => f.Id == "normal")
               ?? PhotoEffects.FirstOrDefault();
    }

    /// LUT preview is disabled in the operator window for performance.
    /// The Photo Look preview will be completed later as a background-processed image,
    /// not as a realtime Kiosk Layout/Countdown overlay.
    private void UpdateLiveViewLutEffect()
    {
        LiveViewLutEffect = null;
    }

    /// Pre-renders each look's thumbnail onto its Photo Look card, off the UI
    /// thread, from the current sample image.
    private async Task RefreshFilterSwatchThumbnailsAsync()
    {
        try
        {
            // Snapshots the list on the UI thread so a later reload cannot change the collection
            // while the background loop walks it.
            var items = PhotoEffects.ToList();
            BitmapSource? sample = _beautySourceImage;
            // A frozen WPF bitmap can be read from other threads, so the sample is frozen before
            // the background task uses it; a null sample is passed on as is.
            if (sample != null && !sample.IsFrozen)
                sample.Freeze();
            await Task.Run(() =>
            {
                foreach (var fx in items)
                {
                    try
                    {
                        var thumb = PhotoEffectCatalog.BuildSwatchThumbnail(fx, sample);
                        // The thumbnail is assigned through the dispatcher because the look
                        // objects are bound to the UI; each card updates as soon as its own
                        // thumbnail is ready.
                        Dispatcher.BeginInvoke(new Action(() => fx.SwatchThumbnail = thumb));
                    }
                    catch
                    {
                        /* leave the built-in placeholder swatch */
                    }
                }
            });
        }
        catch
        {
            /* swatches are cosmetic — never fail the preview pipeline over them */
        }
    }

    /// AUTOMATIC XMP CLOUD SYNC ON PHOTOBOOTH STARTUP/LOGIN: pulls the account's .XMP
    /// presets from the Cloud and reloads the look list. applyDefaultIfUnset picks up
    /// the account's default filter for operators that haven't chosen one locally yet.
    private async Task SyncXmpPresetsFromCloudAsync(bool applyDefaultIfUnset = false, bool showToast = false)
    {
        // Logged-out sessions skip syncing entirely and leave the busy flag untouched.
        if (!LicenseService.Current.IsAuthenticated) return;
        try
        {
            IsXmpCloudSyncing = true;
            var res = await XmpCloudSyncService.SyncFromCloudAsync();
            // On failure the status line changes only when a toast was asked for and a message
            // exists; the finally block still clears the busy flag.
            if (!res.Success)
            {
                if (showToast && !string.IsNullOrWhiteSpace(res.ErrorMessage))
                    StatusText = $"Đồng bộ preset .XMP: {res.ErrorMessage}";
                return;
            }

            XmpCloudStatusText = res.TotalCloudCount > 0
                ? $"Đã đồng bộ {res.TotalCloudCount} preset .XMP từ Cloud"
                : "Sẵn sàng lưu preset .XMP lên Cloud của tài khoản";

            // The list is reloaded only when the cloud changed something locally, or when a
            // default look may need applying.
            if (res.DownloadedCount > 0 || res.UpdatedCount > 0 || res.RemovedCount > 0 || applyDefaultIfUnset)
            {
                string? selectId = null;
                // Only auto-select the account's default when this operator has no locally-chosen
                // filter yet — never switch color away from the operator's own choice on re-login.
                if (applyDefaultIfUnset && !string.IsNullOrWhiteSpace(res.AccountDefaultLocalId))
                {
                    // Example: with applyDefaultIfUnset and a default id of "xmp-a", a current
                    // selection of "normal" or none switches to "xmp-a"; any other current look
                    // leaves selectId null, and the reload keeps that look if it still exists.
                    if (SelectedPhotoEffect == null || SelectedPhotoEffect.Id == "normal")
                        selectId = res.AccountDefaultLocalId;
                }
                else if (SelectedPhotoEffect != null)
                    selectId = SelectedPhotoEffect.Id;

                // The reload is run through the dispatcher because it touches the bound collection
                // and the preview.
                await Dispatcher.InvokeAsync(() =>
                {
                    ReloadPhotoEffects(selectId);
                });
            }

            // A download count takes priority in the status; otherwise the summary is shown only
            // when a toast was asked for.
            if (res.DownloadedCount > 0)
                StatusText = $"Đã tự động tải về {res.DownloadedCount} bộ lọc màu .XMP từ Cloud của tài khoản!";
            else if (showToast)
                StatusText = XmpCloudStatusText;
        }
        catch (Exception ex)
        {
            // Startup and login sync errors go only to debug output, so the operator sees no
            // dialog from this path.
            Debug.WriteLine($"[XmpSync] Lỗi đồng bộ Cloud .XMP: {ex.Message}");
        }
        finally { IsXmpCloudSyncing = false; }
    }

    /// ON-CLICK CLOUD XMP SYNC HANDLER: Admin button that uploads every local preset
    /// not yet on the Cloud, then pulls the account's presets and reports the result.
    private async void SyncAllXmpCloud_Click(object sender, RoutedEventArgs e)
    {
        if (!LicenseService.Current.IsAuthenticated)
        {
            MessageBox.Show("Vui lòng đăng nhập tài khoản Lumo Cloud để đồng bộ file .XMP.", "Lumo Studio", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Re-entry guard: a second click while any cloud operation is running does nothing.
        if (IsXmpCloudSyncing) return;

        try
        {
            IsXmpCloudSyncing = true;
            XmpCloudStatusText = "Đang đồng bộ bộ lọc .XMP với Cloud…";

            // Admin action: push every local preset that isn't on Cloud yet, then mirror.
            int pushed = 0;
            // Uploads run one at a time; only successes are counted, and a failed upload does not
            // stop the rest.
            var pending = PhotoEffects.Where(f => f.IsXmp && !f.IsSyncedToCloud).ToList();
            foreach (var fx in pending)
            {
                var (ok, _, _) = await XmpCloudSyncService.UploadPresetAsync(fx);
                if (ok) pushed++;
            }

            var res = await XmpCloudSyncService.SyncFromCloudAsync();
            // Keeps the operator's current look when there is one; otherwise it selects the
            // account default id returned by the pull, which the reload's fallback chain handles
            // if it is null or missing.
            ReloadPhotoEffects(SelectedPhotoEffect?.Id ?? res.AccountDefaultLocalId);

            var statusStr = $"Đã đồng bộ {res.TotalCloudCount} preset .XMP với Cloud";
            XmpCloudStatusText = statusStr;
            StatusText = $"Đồng bộ .XMP hoàn tất: tải lên {pushed}, tải về {res.DownloadedCount} (Cloud).";

            // The failure line is added only when some downloads failed, and the dialog icon
            // switches to a warning in that case.
            string failedStr =
                res.FailedCount > 0 ? $"\n• Lỗi tải về: {res.FailedCount} preset ({res.ErrorMessage})" : "";
            MessageBox.Show(
                $"Đồng bộ bộ lọc .XMP hoàn tất!\n" +
                $"• Đưa lên Cloud: {pushed} preset\n" +
                $"• Tải về máy này: {res.DownloadedCount} preset\n" +
                $"• Tổng số preset trên Cloud: {res.TotalCloudCount}{failedStr}\n\n" +
                $"Khi đăng nhập tài khoản này ở bất kỳ máy tính nào khác, toàn bộ màu .XMP sẽ tự động tải về ngay!",
                "Đồng bộ màu .XMP Cloud", MessageBoxButton.OK, res.FailedCount > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            // Any exception from the upload or pull is shown to the operator; the finally block
            // still clears the busy flag.
            MessageBox.Show($"Lỗi đồng bộ Cloud .XMP: {ex.Message}", "Lỗi đồng bộ", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally { IsXmpCloudSyncing = false; }
    }

    /// Admin: (re)upload one imported .XMP preset to the Cloud so every operator and
    /// every other computer logged into the same account receives it automatically.
    private async void UploadXmpToCloud_Click(object sender, RoutedEventArgs e)
    {
        // Only imported .xmp looks can be uploaded; any other Tag or a built-in look ends the
        // handler silently.
        if (sender is not Button { Tag: PhotoEffectDefinition effect } || !effect.IsXmp)
            return;

        if (!LicenseService.Current.IsAuthenticated)
        {
            MessageBox.Show("Vui lòng đăng nhập tài khoản Lumo Cloud để đưa file .XMP lên Cloud.",
                "Lumo Studio", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        try
        {
            IsXmpCloudSyncing = true;
            StatusText = $"Đang đưa '{effect.Name}' lên Cloud…";
            // The service's message is shown both on success and on failure; the second tuple item
            // is not used here.
            var (ok, _, message) = await XmpCloudSyncService.UploadPresetAsync(effect);
            if (ok)
            {
                XmpCloudStatusText = message;
                StatusText = message;
                MessageBox.Show($"{message}\n\nKhi đăng nhập tài khoản này trên máy khác, preset '{effect.Name}' sẽ tự động được tải về.",
                    "Đã lưu lên Cloud", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                MessageBox.Show($"Không thể tải '{effect.Name}' lên Cloud:\n{message}",
                    "Lỗi tải lên Cloud", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        finally { IsXmpCloudSyncing = false; }
    }

    /// Admin: mark a look as the ACCOUNT DEFAULT that is applied automatically right
    /// after every guest finishes beauty processing. One look per account; re-clicking
    /// the active default clears it. The choice is pushed to Cloud metadata and pulled
    /// by every other computer that logs into the same account.
    private async void ToggleAccountDefaultFilter_Click(object sender, RoutedEventArgs e)
    {
        // The default can only be set on imported .xmp looks, because only those carry account
        // metadata on the cloud.
        if (sender is not Button { Tag: PhotoEffectDefinition effect } || !effect.IsXmp)
            return;

        // Clicking the current default clears it; clicking any other .xmp look makes it the
        // default.
        var makeDefault = !effect.IsAccountDefault;
        // Persist the intensity currently shown in the slider with the new default flag.
        if (makeDefault && ReferenceEquals(SelectedPhotoEffect, effect))
            effect.DefaultIntensity = Math.Clamp(SelectedFilterIntensity, 0, 100);

        // Passing null clears the stored default, and the upsert then persists the look itself
        // with its possibly updated intensity.
        PhotoEffectCatalog.SetAccountDefault(makeDefault ? effect.Id : null);
        PhotoEffectCatalog.UpsertFilter(effect);
        // Flags on the loaded objects are updated in place, so at most one look shows as default
        // without a reload.
        foreach (var item in PhotoEffects)
            item.IsAccountDefault = makeDefault && item.Id == effect.Id;

        if (makeDefault)
        {
            SelectedPhotoEffect = effect;
            SelectedFilterIntensity = effect.DefaultIntensity;
            // Selecting the new default refreshes the preview at once instead of waiting for the
            // debounce.
            UpdateBeautyPreview(immediate: true);
            StatusText = $"★ Đã bật TỰ ĐỘNG áp dụng '{effect.Name}' ({effect.DefaultIntensity}%) ngay sau khi làm đẹp xong.";
        }
        else
        {
            StatusText = $"Đã tắt tự động áp dụng bộ lọc cho '{effect.Name}'.";
        }

        // All local changes above are already saved, so a logged-out operator still gets a working
        // local default; only the cloud step is skipped.
        if (!LicenseService.Current.IsAuthenticated) return;
        try
        {
            IsXmpCloudSyncing = true;
            if (makeDefault)
            {
                // Setting a default is pushed as this look's metadata, while clearing it uses a
                // separate account-level call.
                var (ok, _) = await XmpCloudSyncService.SyncPresetMetadataAsync(effect);
                if (ok)
                {
                    XmpCloudStatusText = $"★ Tự động áp dụng '{effect.Name}' ({effect.DefaultIntensity}%) sau làm đẹp (đã đồng bộ Cloud)";
                    StatusText = XmpCloudStatusText;
                }
            }
            else
            {
                await XmpCloudSyncService.ClearAccountDefaultOnCloudAsync();
                XmpCloudStatusText = "Đã tắt tự động áp dụng bộ lọc sau làm đẹp trên tài khoản";
            }
        }
        finally { IsXmpCloudSyncing = false; }
    }

    /// Moves a filter one step up/down in the preset order.
    private void MoveFilterUp_Click(object sender, RoutedEventArgs e)
    {
        // The list is reloaded only when MoveFilter reports a move; -1 moves the look one place
        // earlier in the order.
        if (sender is Button { Tag: PhotoEffectDefinition effect }
            && PhotoEffectCatalog.MoveFilter(effect.Id, -1))
        {
            ReloadPhotoEffects(SelectedPhotoEffect?.Id);
        }
    }

    private void MoveFilterDown_Click(object sender, RoutedEventArgs e)
    {
        // +1 moves the look one place later; a false result leaves the list as it is.
        if (sender is Button { Tag: PhotoEffectDefinition effect }
            && PhotoEffectCatalog.MoveFilter(effect.Id, 1))
        {
            ReloadPhotoEffects(SelectedPhotoEffect?.Id);
        }
    }

    /// Quick per-card show/hide toggle (Photo Look card or camera-color chip) that
    /// does NOT open the edit modal. Every look (built-in and user-imported XMP)
    /// carries a ShowOnKiosk flag, so operators can cherry-pick which looks guests
    /// see on the kiosk color screen from the shared preset list (eye toggle).
    private async void ToggleFilterKioskVisibility_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: PhotoEffectDefinition effect })
            return;
        // Looks that cannot be hidden ignore the toggle entirely.
        if (!effect.CanHideOnKiosk)
            return;

        // The catalog flips and saves the flag and returns the new state, which is copied onto the
        // loaded object so the card updates without a reload.
        var nowVisible = PhotoEffectCatalog.ToggleShowOnKiosk(effect.Id);
        effect.ShowOnKiosk = nowVisible;
        // Only the preview items are rebuilt; the full look list is not reloaded for a visibility
        // change.
        SyncFilterPreviewItems();
        StatusText = nowVisible
            ? $"Đã bật hiển thị '{effect.Name}' trên màn hình chọn màu của khách."
            : $"Đã ẩn '{effect.Name}' khỏi màn hình chọn màu của khách.";

        // Kiosk visibility follows the account: push the flag to Cloud.
        if (effect.IsXmp && effect.IsSyncedToCloud && LicenseService.Current.IsAuthenticated)
            _ = XmpCloudSyncService.SyncPresetMetadataAsync(effect);
    }
}
