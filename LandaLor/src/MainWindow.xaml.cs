/*
 * Keeps account-bound UI presets in step with the window: four welcome themes and two custom
 * sharing-screen slots are loaded, saved, reset and labelled with status text through
 * AccountUiPresetSyncService. Every computed flag, visibility or hint here reaches bound controls
 * only when a Notify method raises its change events. Edits to the observed sharing layout flow
 * from button and collection events into a hint asking the user to save, and suppress flags keep
 * programmatic edits from raising that hint. Beauty presets are matched by exact intensities,
 * filter cards mirror SelectedPhotoEffect, and camera frames pass through one pending slot so the
 * preview worker only sees the newest.
 */
using LandaLor.Services;
using Microsoft.Win32;
using QRCoder;
using System;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Printing;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shell;

namespace LandaLor
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Each flag asks the sync service about one fixed welcome theme key on every read; nothing
        /// is cached, so the UI only sees a change after NotifyAccountUiPresetCloudStates raises
        /// it.
        /// </summary>
        public bool HasWelcomeWeddingCloud => Services.AccountUiPresetSyncService.HasLocalWelcomePreset("gn-wedding-soft");
        public bool HasWelcomeBirthdayCloud => Services.AccountUiPresetSyncService.HasLocalWelcomePreset("gn-birthday-pop");
        public bool HasWelcomeCorporateCloud => Services.AccountUiPresetSyncService.HasLocalWelcomePreset("gn-formal-clean");
        public bool HasWelcomeModernCloud => Services.AccountUiPresetSyncService.HasLocalWelcomePreset("gn-modern-dark");

        /// <summary>
        /// Badge visibilities follow the flags above, Collapsed rather than Hidden so a missing
        /// badge takes no layout space.
        /// </summary>
        public Visibility WelcomeWeddingCloudBadgeVisibility => HasWelcomeWeddingCloud ? Visibility.Visible : Visibility.Collapsed;
        public Visibility WelcomeBirthdayCloudBadgeVisibility => HasWelcomeBirthdayCloud ? Visibility.Visible : Visibility.Collapsed;
        public Visibility WelcomeCorporateCloudBadgeVisibility => HasWelcomeCorporateCloud ? Visibility.Visible : Visibility.Collapsed;
        public Visibility WelcomeModernCloudBadgeVisibility => HasWelcomeModernCloud ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// Same pattern for the two sharing slots; the keys must match what
        /// NormalizeSharingCustomKey returns elsewhere in this class.
        /// </summary>
        public bool HasSharingCustom1Cloud => Services.AccountUiPresetSyncService.HasLocalSharingPreset("Custom1");
        public bool HasSharingCustom2Cloud => Services.AccountUiPresetSyncService.HasLocalSharingPreset("Custom2");

        public Visibility SharingCustom1CloudBadgeVisibility => HasSharingCustom1Cloud ? Visibility.Visible : Visibility.Collapsed;
        public Visibility SharingCustom2CloudBadgeVisibility => HasSharingCustom2Cloud ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// Slot selection compares _activeSharingPresetKey case-insensitively, so "custom1" also
        /// selects the first slot; any other key, such as "Default", leaves both false.
        /// </summary>
        public bool IsSharingPresetCustom1Selected => string.Equals(_activeSharingPresetKey, "Custom1", StringComparison.OrdinalIgnoreCase);
        public bool IsSharingPresetCustom2Selected => string.Equals(_activeSharingPresetKey, "Custom2", StringComparison.OrdinalIgnoreCase);
        public bool IsSharingCustomPresetActive => IsSharingPresetCustom1Selected || IsSharingPresetCustom2Selected;

        public Visibility SharingCustomPresetBannerVisibility => IsSharingCustomPresetActive ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// Any pending sync or change message wins over the default sentence; the slot label falls
        /// back to slot 1 whenever slot 2 is not selected.
        /// </summary>
        public string SharingCustomPresetBannerText
        {
            get
            {
                // Computed before the early return although only the default sentence uses it.
                var slotLabel = IsSharingPresetCustom2Selected ? "Tùy chỉnh 2" : "Tùy chỉnh 1";
                if (!string.IsNullOrWhiteSpace(_sharingCustomCloudSyncBadgeText))
                {
                    return _sharingCustomCloudSyncBadgeText;
                }

                return "Đang dùng " + slotLabel + " · Bấm Lưu Cloud để sao lưu lên tài khoản";
            }
        }

        /// <summary>
        /// Returns the last welcome save/reset/change message, or a fixed hint when none has been
        /// set yet.
        /// </summary>
        public string WelcomeCloudSyncHintText
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(_welcomeCloudSyncBadgeText))
                {
                    return _welcomeCloudSyncBadgeText;
                }

                return "Lưu 4 mẫu theo tài khoản · Bấm Lưu Cloud khi cần sao lưu";
            }
        }

        /// <summary>
        /// All the properties above are computed, so this is the one place that pushes them to
        /// bindings; call it after any change to presets, the active slot or the badge texts,
        /// otherwise the UI keeps stale badges.
        /// </summary>
        public void NotifyAccountUiPresetCloudStates()
        {
            OnPropertyChanged(nameof(HasWelcomeWeddingCloud));
            OnPropertyChanged(nameof(HasWelcomeBirthdayCloud));
            OnPropertyChanged(nameof(HasWelcomeCorporateCloud));
            OnPropertyChanged(nameof(HasWelcomeModernCloud));
            OnPropertyChanged(nameof(WelcomeWeddingCloudBadgeVisibility));
            OnPropertyChanged(nameof(WelcomeBirthdayCloudBadgeVisibility));
            OnPropertyChanged(nameof(WelcomeCorporateCloudBadgeVisibility));
            OnPropertyChanged(nameof(WelcomeModernCloudBadgeVisibility));
            OnPropertyChanged(nameof(WelcomeCloudSyncHintText));

            OnPropertyChanged(nameof(HasSharingCustom1Cloud));
            OnPropertyChanged(nameof(HasSharingCustom2Cloud));
            OnPropertyChanged(nameof(SharingCustom1CloudBadgeVisibility));
            OnPropertyChanged(nameof(SharingCustom2CloudBadgeVisibility));
            OnPropertyChanged(nameof(IsSharingPresetCustom1Selected));
            OnPropertyChanged(nameof(IsSharingPresetCustom2Selected));
            OnPropertyChanged(nameof(IsSharingCustomPresetActive));
            OnPropertyChanged(nameof(SharingCustomPresetBannerVisibility));
            OnPropertyChanged(nameof(SharingCustomPresetBannerText));
        }

        /// <summary>
        /// Pulls welcome, sharing and print-colour presets plus custom fonts for the signed-in
        /// account; skipped entirely when not authenticated.
        /// </summary>
        private async Task SyncAccountUiPresetsFromCloudAsync()
        {
            if (!LicenseService.Current.IsAuthenticated)
            {
                return;
            }

            try
            {
                // Local account fonts are activated before the network sync, so fonts already on
                // disk are usable even if the cloud calls fail.
                AccountCustomFontSyncService.ActivateLocalAccountFonts();

                // DownloadSharingDefaultAssetAsync is passed as a callback so the service can
                // fetch image assets referenced by sharing layouts.
                var (wCount, sCount, pcCount) = await AccountUiPresetSyncService.SyncAllFromCloudAsync(DownloadSharingDefaultAssetAsync);
                var fontCount = await AccountCustomFontSyncService.SyncFromCloudAsync();

                // The awaits may resume off the UI thread and after the window began closing, so
                // UI updates are marshalled through the Dispatcher only while it is still alive.
                if (!Dispatcher.HasShutdownStarted && !Dispatcher.HasShutdownFinished)
                {
                    await Dispatcher.InvokeAsync(() =>
                    {
                        NotifyAccountUiPresetCloudStates();
                        NotifyPrintColorPresetStates();
                        InitializeAvailableFonts();

                        // The status line is only replaced when something was actually synced;
                        // e.g. counts 0,0,0,0 leave StatusText as it was.
                        if (wCount > 0 || sCount > 0 || pcCount > 0 || fontCount > 0)
                        {
                            StatusText = $"Đã đồng bộ {wCount} mẫu Màn hình chờ, {sCount} bố cục Màn chia sẻ, {pcCount} mẫu màu in & {fontCount} font chữ từ Cloud tài khoản.";
                        }
                    });
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Set while a theme, a slot or a reset is applied by code, so those edits raise no "has
        /// changes" hint.
        /// </summary>
        private bool _suppressWelcomePresetAutoSave;
        private bool _suppressSharingCustomPresetAutoSave;

        /// <summary>
        /// Despite the name this never saves; it only replaces the welcome hint with a "has
        /// changes, press Save Cloud" message for the current theme.
        /// </summary>
        public void ScheduleWelcomePresetCloudSave()
        {
            // Skipped while a reset or history restore is editing the event, so programmatic
            // changes do not look like user edits.
            if (_suppressWelcomePresetAutoSave || _welcomeRestoringHistory || SelectedEvent == null)
            {
                return;
            }

            var themeKey = Services.AccountUiPresetSyncService.NormalizeWelcomeThemeKey(SelectedEvent.WelcomeThemeKey);
            var themeLabel = GetWelcomeThemeFriendlyName(themeKey);
            var cloudHint = $"Mẫu \"{themeLabel}\" có thay đổi · Bấm Lưu Cloud để sao lưu";

            // Ordinal comparison avoids raising PropertyChanged on every keystroke when the hint
            // text is already the same.
            if (!string.Equals(_welcomeCloudSyncBadgeText, cloudHint, StringComparison.Ordinal))
            {
                _welcomeCloudSyncBadgeText = cloudHint;
                OnPropertyChanged(nameof(WelcomeCloudSyncHintText));
            }
        }

        /// <summary>
        /// async void is limited to this event handler; the awaited Task method carries the real
        /// work so other callers can await it.
        /// </summary>
        private async void SaveActiveWelcomePresetToCloud_Click(object sender, RoutedEventArgs e)
        {
            await SaveActiveWelcomePresetToCloudInternalAsync(true);
        }

        /// <summary>
        /// When showToast is true the status bar also gets the result; with false only the badge
        /// changes.
        /// </summary>
        private async Task SaveActiveWelcomePresetToCloudInternalAsync(bool showToast)
        {
            // SelectedEvent is copied once so the capture and save refer to the same event even if
            // selection changes during the await.
            var ev = SelectedEvent;
            if (ev == null)
            {
                return;
            }

            var themeKey = AccountUiPresetSyncService.NormalizeWelcomeThemeKey(ev.WelcomeThemeKey);
            // The payload is captured before any await, so edits made while the upload runs are
            // not part of this save.
            var payload = WelcomePresetPayload.CaptureFromEvent(ev, themeKey);

            // The in-progress text is shown first, then replaced by the outcome once
            // SaveWelcomePresetAsync returns.
            _welcomeCloudSyncBadgeText = "Đang lưu mẫu lên Cloud...";
            NotifyAccountUiPresetCloudStates();

            var (ok, message) = await AccountUiPresetSyncService.SaveWelcomePresetAsync(themeKey, payload);

            var themeLabel = GetWelcomeThemeFriendlyName(themeKey);
            // On failure the badge shows the local-save text and the status bar, if shown, gets
            // the service's own message.
            _welcomeCloudSyncBadgeText = ok
                ? $"Đã lưu mẫu \"{themeLabel}\" lên Cloud"
                : $"Đã lưu cục bộ mẫu \"{themeLabel}\"";
            NotifyAccountUiPresetCloudStates();

            if (showToast)
            {
                StatusText = ok
                    ? $"Đã lưu bố cục mẫu \"{themeLabel}\" lên Cloud tài khoản (tự động tải xuống khi đăng nhập)."
                    : message;
            }
        }

        /// <summary>
        /// Resets only the currently selected welcome theme; the other three stored themes stay
        /// untouched.
        /// </summary>
        private async void ResetActiveWelcomeThemeToDefault_Click(object sender, RoutedEventArgs e)
        {
            var ev = SelectedEvent;
            if (ev == null)
            {
                return;
            }

            var themeKey = AccountUiPresetSyncService.NormalizeWelcomeThemeKey(ev.WelcomeThemeKey);
            var themeLabel = GetWelcomeThemeFriendlyName(themeKey);

            // An undo snapshot is taken before the reset so the previous layout of this theme can
            // be restored.
            PushWelcomeUndoSnapshot($"Đưa mẫu {themeLabel} về mặc định", coalesce: false);

            // The suppress flag keeps the reset edits from triggering
            // ScheduleWelcomePresetCloudSave; finally clears it even if a step throws.
            _suppressWelcomePresetAutoSave = true;
            try
            {
                // Order matters: apply defaults, refresh editor bindings, persist events, then
                // reposition the gizmo and queue a second pass after layout.
                ApplyWelcomeFactoryDefaultForTheme(ev, themeKey);
                RefreshAllWelcomeEditorBindings();
                SaveEvents();
                UpdateWelcomeGizmo();
                QueueWelcomeGizmoPostLayoutRefresh();
            }
            finally
            {
                _suppressWelcomePresetAutoSave = false;
            }

            // The cloud copy is deleted after the local reset and outside the suppressed block, so
            // a later sync cannot bring the old preset back.
            await AccountUiPresetSyncService.DeleteWelcomePresetAsync(themeKey);

            _welcomeCloudSyncBadgeText = $"Đã đưa mẫu \"{themeLabel}\" về mặc định";
            NotifyAccountUiPresetCloudStates();
            StatusText = $"Đã đưa riêng mẫu \"{themeLabel}\" về mặc định của phần mềm (3 mẫu còn lại được giữ nguyên).";
        }

        /// <summary>
        /// Keys are normalized again here; the three listed keys get their own label and every
        /// other key, including "gn-modern-dark", gets the fourth label.
        /// </summary>
        private static string GetWelcomeThemeFriendlyName(string themeKey)
        {
            return AccountUiPresetSyncService.NormalizeWelcomeThemeKey(themeKey) switch
            {
                "gn-wedding-soft" => "Đám cưới",
                "gn-birthday-pop" => "Sinh nhật",
                "gn-formal-clean" => "Doanh nghiệp",
                _ => "Tối giản"
            };
        }

        /// <summary>
        /// Both slot buttons share ApplySharingCustomPresetSlot and differ only by slot key.
        /// </summary>
        private void SharingPresetCustom1_Click(object sender, RoutedEventArgs e)
        {
            ApplySharingCustomPresetSlot("Custom1");
        }

        private void SharingPresetCustom2_Click(object sender, RoutedEventArgs e)
        {
            ApplySharingCustomPresetSlot("Custom2");
        }

        /// <summary>
        /// Loads a custom sharing slot into the selected event's layout, preferring the locally
        /// stored account copy and falling back to factory defaults.
        /// </summary>
        private void ApplySharingCustomPresetSlot(string slotKey)
        {
            if (SelectedEvent?.SharingLayout == null)
            {
                return;
            }

            // After normalization the label test is a plain equality: "Custom2" gets the slot 2
            // label, everything else the slot 1 label.
            var slot = AccountUiPresetSyncService.NormalizeSharingCustomKey(slotKey);
            var slotLabel = slot == "Custom2" ? "Tùy chỉnh 2" : "Tùy chỉnh 1";

            // All layout edits below run with auto-save suppressed, so copying or resetting the
            // layout does not mark the slot as changed.
            _suppressSharingCustomPresetAutoSave = true;
            try
            {
                // A non-null result means a saved copy exists locally; its values are copied into
                // the existing layout object, keeping current listeners and bindings on that
                // instance.
                var cloudLayout = AccountUiPresetSyncService.TryLoadLocalSharingPreset(slot);
                if (cloudLayout != null)
                {
                    SelectedEvent.SharingLayout.CopyFrom(cloudLayout);
                    // Setting the badge text here makes SharingCustomPresetBannerText show this
                    // message instead of its default sentence.
                    _sharingCustomCloudSyncBadgeText = $"Đang dùng {slotLabel} (đã tải từ Cloud) · Bấm Lưu Cloud khi cần lưu";
                    StatusText = $"Đã áp dụng bố cục {slotLabel} đã lưu trên tài khoản Cloud.";
                }
                else
                {
                    SelectedEvent.SharingLayout.ApplyPresetDefault();
                    _sharingCustomCloudSyncBadgeText = $"Đang dùng {slotLabel} (mặc định) · Bấm Lưu Cloud để sao lưu";
                    StatusText = $"Đã chọn {slotLabel} (dùng sẵn bố cục mặc định) — bấm Lưu Cloud sau khi chỉnh xong.";
                }

                // The slot is stored on the layout itself so
                // SyncActiveSharingPresetFromSelectedEvent can restore the selection later.
                SelectedEvent.SharingLayout.ActivePresetSlot = slot;
                SetActiveSharingPresetKey(slot);
                SharingPreviewMode = "Sharing";
                // Re-attaching is a no-op when the same layout is already observed; it matters
                // after SelectedEvent changed.
                AttachSharingLayoutChangeListeners(SelectedEvent.SharingLayout);
                NotifyLiveSharingVisibilities();
                UpdateSharingMoveHandlePosition();
                // Saving events inside the suppressed block persists the chosen slot without
                // raising the changed hint.
                SaveEvents();
            }
            finally
            {
                _suppressSharingCustomPresetAutoSave = false;
            }

            // Notified after the flag is cleared so badges, banner and selection flags all reflect
            // the new slot.
            NotifyAccountUiPresetCloudStates();
        }

        /// <summary>
        /// Only acts while a custom slot is active; with "Default" or no layout the click does
        /// nothing.
        /// </summary>
        private async void SaveActiveSharingCustomPresetToCloud_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedEvent?.SharingLayout == null || !IsSharingCustomPresetActive)
            {
                return;
            }

            var slotKey = Services.AccountUiPresetSyncService.NormalizeSharingCustomKey(_activeSharingPresetKey);
            await SaveActiveSharingCustomPresetToCloudInternalAsync(slotKey, true);
        }

        /// <summary>
        /// Resets the active custom slot to factory defaults locally, then deletes its cloud copy.
        /// </summary>
        private async void ResetActiveSharingCustomPreset_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedEvent?.SharingLayout == null || !IsSharingCustomPresetActive)
            {
                return;
            }

            var slotKey = Services.AccountUiPresetSyncService.NormalizeSharingCustomKey(_activeSharingPresetKey);
            var slotLabel = slotKey == "Custom2" ? "Tùy chỉnh 2" : "Tùy chỉnh 1";

            _suppressSharingCustomPresetAutoSave = true;
            try
            {
                // ActivePresetSlot is set again after ApplyPresetDefault so the layout keeps
                // pointing at this custom slot.
                SelectedEvent.SharingLayout.ApplyPresetDefault();
                SelectedEvent.SharingLayout.ActivePresetSlot = slotKey;
                NotifyLiveSharingVisibilities();
                UpdateSharingMoveHandlePosition();
                SaveEvents();
            }
            finally
            {
                _suppressSharingCustomPresetAutoSave = false;
            }

            await Services.AccountUiPresetSyncService.DeleteSharingPresetAsync(slotKey);
            _sharingCustomCloudSyncBadgeText = $"Đã đưa {slotLabel} về mặc định gốc";
            NotifyAccountUiPresetCloudStates();
            StatusText = $"Đã đưa riêng bố cục {slotLabel} về mặc định gốc của phần mềm.";
        }

        /// <summary>
        /// Called when the selected event changes, to re-observe its layout and restore which
        /// sharing slot was active.
        /// </summary>
        public void SyncActiveSharingPresetFromSelectedEvent()
        {
            var layout = SelectedEvent?.SharingLayout;
            // Called before the null check so a previous layout is unhooked even when the new
            // event has no layout.
            AttachSharingLayoutChangeListeners(layout);
            if (layout == null)
            {
                return;
            }

            // An empty or whitespace slot becomes "Default", which matches neither custom slot and
            // so hides the custom banner.
            var slot = string.IsNullOrWhiteSpace(layout.ActivePresetSlot) ? "Default" : layout.ActivePresetSlot;
            _suppressSharingCustomPresetAutoSave = true;
            try
            {
                SetActiveSharingPresetKey(slot);
            }
            finally
            {
                _suppressSharingCustomPresetAutoSave = false;
            }

            NotifyAccountUiPresetCloudStates();
        }

        private Models.SharingScreenLayout? _observedSharingLayout;

        /// <summary>
        /// Keeps exactly one layout observed at a time: the same instance is ignored, otherwise the
        /// old one is unhooked before the new one is hooked.
        /// </summary>
        private void AttachSharingLayoutChangeListeners(Models.SharingScreenLayout? layout)
        {
            if (ReferenceEquals(_observedSharingLayout, layout))
            {
                return;
            }

            if (_observedSharingLayout != null)
            {
                UnhookSharingButtons(_observedSharingLayout);
            }

            _observedSharingLayout = layout;
            if (layout != null)
            {
                HookSharingButtons(layout);
            }
        }

        /// <summary>
        /// Each handler is removed before being added so calling this twice never subscribes a
        /// button twice.
        /// </summary>
        private void HookSharingButtons(Models.SharingScreenLayout layout)
        {
            foreach (var b in EnumerateStandardSharingButtons(layout))
            {
                b.PropertyChanged -= OnObservedSharingButtonPropertyChanged;
                b.PropertyChanged += OnObservedSharingButtonPropertyChanged;
            }

            // Collection changes are observed as well, so buttons added later are hooked and
            // additions or removals count as edits.
            layout.CustomButtons.CollectionChanged -= OnObservedSharingCustomButtonsChanged;
            layout.CustomButtons.CollectionChanged += OnObservedSharingCustomButtonsChanged;

            foreach (var b in layout.CustomButtons)
            {
                b.PropertyChanged -= OnObservedSharingButtonPropertyChanged;
                b.PropertyChanged += OnObservedSharingButtonPropertyChanged;
            }
        }

        /// <summary>
        /// Mirrors HookSharingButtons so an unobserved layout can no longer raise the changed hint.
        /// </summary>
        private void UnhookSharingButtons(Models.SharingScreenLayout layout)
        {
            foreach (var b in EnumerateStandardSharingButtons(layout))
            {
                b.PropertyChanged -= OnObservedSharingButtonPropertyChanged;
            }

            layout.CustomButtons.CollectionChanged -= OnObservedSharingCustomButtonsChanged;
            foreach (var b in layout.CustomButtons)
            {
                b.PropertyChanged -= OnObservedSharingButtonPropertyChanged;
            }
        }

        /// <summary>
        /// The eight fixed buttons of a layout; null entries are filtered out so callers can
        /// subscribe without checks.
        /// </summary>
        private static Models.SharingButtonConfig[] EnumerateStandardSharingButtons(Models.SharingScreenLayout l) =>
            new[]
            {
                l.PhotoBox,
                l.DoneButton,
                l.RetakeButton,
                l.FlipButton,
                l.QuantityStepper,
                l.PrintButton,
                l.QrButton,
                l.FiltersStrip
            }.Where(b => b != null).ToArray();

        /// <summary>
        /// Keeps subscriptions in step with the collection: removed items are unhooked, added ones
        /// hooked once, then the slot is marked changed.
        /// </summary>
        private void OnObservedSharingCustomButtonsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems != null)
            {
                foreach (var x in e.OldItems.OfType<Models.SharingButtonConfig>())
                {
                    x.PropertyChanged -= OnObservedSharingButtonPropertyChanged;
                }
            }

            if (e.NewItems != null)
            {
                foreach (var x in e.NewItems.OfType<Models.SharingButtonConfig>())
                {
                    x.PropertyChanged -= OnObservedSharingButtonPropertyChanged;
                    x.PropertyChanged += OnObservedSharingButtonPropertyChanged;
                }
            }

            ScheduleSharingCustomPresetCloudSave();
        }

        /// <summary>
        /// Ignores changes made while auto-save is suppressed and changes to selection and
        /// display-only properties, which do not alter the saved layout.
        /// </summary>
        private void OnObservedSharingButtonPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (_suppressSharingCustomPresetAutoSave)
            {
                return;
            }

            // A null property name becomes an empty string, which is not in the ignore list and so
            // counts as an edit.
            var name = e.PropertyName ?? "";
            if (name == nameof(Models.SharingButtonConfig.IsSelected) ||
                name == nameof(Models.SharingButtonConfig.SelectionBorderBrush) ||
                name == nameof(Models.SharingButtonConfig.SelectionBorderThickness) ||
                name == nameof(Models.SharingButtonConfig.TextColorBrush) ||
                name == nameof(Models.SharingButtonConfig.HasCustomImage))
            {
                return;
            }

            ScheduleSharingCustomPresetCloudSave();
        }

        /// <summary>
        /// Only updates the banner hint; nothing is uploaded until the user presses Save Cloud.
        /// </summary>
        public void ScheduleSharingCustomPresetCloudSave()
        {
            if (_suppressSharingCustomPresetAutoSave || SelectedEvent?.SharingLayout == null)
            {
                return;
            }

            // Edits to the "Default" layout never raise a cloud hint because only the two custom
            // slots are stored per account.
            if (!IsSharingCustomPresetActive)
            {
                return;
            }

            var slotKey = Services.AccountUiPresetSyncService.NormalizeSharingCustomKey(_activeSharingPresetKey);
            var slotLabel = slotKey == "Custom2" ? "Tùy chỉnh 2" : "Tùy chỉnh 1";
            var cloudHint = $"{slotLabel} có thay đổi · Bấm Lưu Cloud để sao lưu";

            // Raising only SharingCustomPresetBannerText is enough, since the banner visibility
            // does not change here.
            if (!string.Equals(_sharingCustomCloudSyncBadgeText, cloudHint, StringComparison.Ordinal))
            {
                _sharingCustomCloudSyncBadgeText = cloudHint;
                OnPropertyChanged(nameof(SharingCustomPresetBannerText));
            }
        }

        /// <summary>
        /// Uploads the current layout to the given slot; UploadSharingDefaultAssetAsync lets the
        /// service upload image assets the layout refers to.
        /// </summary>
        private async Task SaveActiveSharingCustomPresetToCloudInternalAsync(string slotKey, bool showToast = false)
        {
            var layout = SelectedEvent?.SharingLayout;
            if (layout == null)
            {
                return;
            }

            var slotLabel = slotKey == "Custom2" ? "Tùy chỉnh 2" : "Tùy chỉnh 1";
            _sharingCustomCloudSyncBadgeText = $"Đang lưu {slotLabel} lên Cloud...";
            NotifyAccountUiPresetCloudStates();

            var (ok, message) = await AccountUiPresetSyncService.SaveSharingPresetAsync(
                slotKey,
                layout,
                UploadSharingDefaultAssetAsync);

            // A failed upload leaves the badge saying the slot is stored on this machine and
            // awaiting cloud sync.
            _sharingCustomCloudSyncBadgeText = ok
                ? $"Đã lưu {slotLabel} lên Cloud tài khoản"
                : $"Đã lưu {slotLabel} trên máy (chờ đồng bộ Cloud)";
            NotifyAccountUiPresetCloudStates();

            if (showToast)
            {
                StatusText = ok
                    ? $"Đã lưu bố cục {slotLabel} lên Cloud tài khoản (tự động tải xuống khi đăng nhập)."
                    : message;
            }
        }

        /// <summary>
        /// Sub-tab keys are compared case-insensitively against "Beauty" and "Filter".
        /// </summary>
        public bool IsBeautySubTabActive => string.Equals(_beautySubTab, "Beauty", StringComparison.OrdinalIgnoreCase);
        public bool IsFilterSubTabActive => string.Equals(_beautySubTab, "Filter", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// A preset counts as selected only when all four switches are on and all three intensities
        /// match exactly; e.g. smooth 35, brighten 20, blemish 45 is Natural, while smooth 36
        /// matches no preset.
        /// </summary>
        public bool IsBeautyPresetNaturalSelected
        {
            get
            {
                if (SelectedEvent == null) return false;
                return SelectedEvent.BeautyFilterEnabled &&
                       SelectedEvent.BeautySmoothEnabled &&
                       SelectedEvent.BeautyBrightenEnabled &&
                       SelectedEvent.BeautyBlemishEnabled &&
                       SelectedEvent.BeautySmoothIntensity == 35 &&
                       SelectedEvent.BeautyBrightenIntensity == 20 &&
                       SelectedEvent.BeautyBlemishIntensity == 45;
            }
        }

        /// <summary>
        /// Korean preset values: smooth 55, brighten 45, blemish 60, with the same four switches
        /// required.
        /// </summary>
        public bool IsBeautyPresetKoreanSelected
        {
            get
            {
                if (SelectedEvent == null) return false;
                return SelectedEvent.BeautyFilterEnabled &&
                       SelectedEvent.BeautySmoothEnabled &&
                       SelectedEvent.BeautyBrightenEnabled &&
                       SelectedEvent.BeautyBlemishEnabled &&
                       SelectedEvent.BeautySmoothIntensity == 55 &&
                       SelectedEvent.BeautyBrightenIntensity == 45 &&
                       SelectedEvent.BeautyBlemishIntensity == 60;
            }
        }

        /// <summary>
        /// Studio Pro preset values: smooth 45, brighten 30, blemish 75; no two presets share a
        /// value set, so at most one is highlighted.
        /// </summary>
        public bool IsBeautyPresetStudioProSelected
        {
            get
            {
                if (SelectedEvent == null) return false;
                return SelectedEvent.BeautyFilterEnabled &&
                       SelectedEvent.BeautySmoothEnabled &&
                       SelectedEvent.BeautyBrightenEnabled &&
                       SelectedEvent.BeautyBlemishEnabled &&
                       SelectedEvent.BeautySmoothIntensity == 45 &&
                       SelectedEvent.BeautyBrightenIntensity == 30 &&
                       SelectedEvent.BeautyBlemishIntensity == 75;
            }
        }

        /// <summary>
        /// Shown only once a sample source image has been loaded for the beauty preview.
        /// </summary>
        public Visibility BeautyHasSamplePhotoVisibility => _beautySourceImage != null ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// These properties are computed, so bindings only refresh when this is called after beauty
        /// settings or the sub-tab change.
        /// </summary>
        public void NotifyBeautyRedesignStates()
        {
            OnPropertyChanged(nameof(IsBeautySubTabActive));
            OnPropertyChanged(nameof(IsFilterSubTabActive));
            OnPropertyChanged(nameof(IsBeautyPresetNaturalSelected));
            OnPropertyChanged(nameof(IsBeautyPresetKoreanSelected));
            OnPropertyChanged(nameof(IsBeautyPresetStudioProSelected));
            OnPropertyChanged(nameof(BeautyHasSamplePhotoVisibility));
            OnPropertyChanged(nameof(BeautyStatusSummaryText));
        }

        /// <summary>
        /// Marks exactly the cards whose Id matches the selected effect; with no selection the
        /// "normal" card is marked.
        /// </summary>
        public void SyncSelectedFilterCardStates()
        {
            if (PhotoEffects == null)
            {
                return;
            }

            string currentId = SelectedPhotoEffect?.Id ?? "normal";
            foreach (var effect in PhotoEffects)
            {
                if (effect != null)
                {
                    // Case-insensitive Id comparison; if two effects share an Id, both are marked.
                    effect.IsSelectedInStudio = string.Equals(effect.Id, currentId, StringComparison.OrdinalIgnoreCase);
                }
            }
        }

        /// <summary>
        /// Clicks that start inside a button nested in the card are left to that button, so only
        /// clicks on the card body select the filter.
        /// </summary>
        private void SelectFilterCard_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (e.OriginalSource is DependencyObject depObj && IsInsideButtonElement(depObj))
            {
                return;
            }

            if (sender is FrameworkElement element && element.DataContext is Services.PhotoEffectDefinition effect)
            {
                SelectedPhotoEffect = effect;
                // Selecting a card resets the intensity to that effect's default rather than
                // keeping the previous slider value.
                SelectedFilterIntensity = effect.DefaultIntensity;
                SyncSelectedFilterCardStates();
                // The forced refresh makes the preview redraw at once with the new effect and
                // intensity.
                UpdateBeautyPreview(immediate: true);
                RequestAutoSaveEvents();
            }
        }

        /// <summary>
        /// Walks up the visual tree from the clicked element and reports true at the first
        /// ButtonBase ancestor, or false at the root.
        /// </summary>
        private static bool IsInsideButtonElement(DependencyObject? dep)
        {
            while (dep != null)
            {
                if (dep is System.Windows.Controls.Primitives.ButtonBase)
                {
                    return true;
                }
                dep = VisualTreeHelper.GetParent(dep);
            }

            return false;
        }

        /// <summary>
        /// Runs for every camera frame; it feeds the recorder and hands at most the newest frame to
        /// the preview worker.
        /// </summary>
        private void Camera_LiveViewFrameReady(object? sender, Services.LiveViewFrameEventArgs e)
        {
            // Recording takes frames before the display filters below, so it is not affected by
            // whether the preview needs the frame.
            if (Services.LiveViewRecorderService.Current.IsRecording && _activeScreen == BoothScreenKey && !_isPhotoSelecting)
            {
                Services.LiveViewRecorderService.Current.AddFrame(e.ImageBytes);
            }

            // The ticket is read once so the acceptance check and the queued frame carry the same
            // value.
            long frameTicket = _capturePresentation.Ticket;
            // Frames are dropped when the presentation does not accept the ticket or a still
            // preview image is being shown.
            if (!_capturePresentation.Accepts(frameTicket) || _isPreviewImageActive)
            {
                return;
            }

            // A display frame is wanted during beauty capture, on the live booth screen outside
            // photo and filter selection, on event-admin tabs 1 or 2, or while _firstBoothFrame is
            // set.
            bool needsDisplayFrame =
                _isBeautyCapturing ||
                (_activeScreen == BoothScreenKey && !_isPreviewImageActive && !_isPhotoSelecting && !_isFilterSelecting) ||
                (_activeScreen == EventAdminScreenKey && (_eventAdminSelectedTabIndex == 1 || _eventAdminSelectedTabIndex == 2)) ||
                _firstBoothFrame != null;

            // Frames from any camera other than the current _camera are ignored, so a previous
            // device cannot draw into the preview.
            if (!needsDisplayFrame || !ReferenceEquals(sender, _camera))
            {
                return;
            }

            // Exchange overwrites any frame not yet taken, so a slow worker always gets the newest
            // frame and older ones are dropped.
            Interlocked.Exchange(ref _pendingLiveViewFrameData, new PendingLiveFrame(e.ImageBytes, frameTicket, sender));
            // The worker is queued only when the flag goes from 0 to 1, so a new worker is not
            // queued while the flag shows one running.
            if (Interlocked.CompareExchange(ref _liveViewWorkerRunning, 1, 0) == 0)
            {
                System.Threading.ThreadPool.QueueUserWorkItem(_ => ProcessPendingLiveViewFrames());
            }
        }
    }
}
