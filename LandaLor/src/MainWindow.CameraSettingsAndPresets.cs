/*
 * Handles the operator window's welcome-screen gizmo, camera setting steppers, and layout preset
 * actions. Each stepper click moves one event setting to the next or previous entry in a fixed
 * list. It then schedules a debounced save of all events and queues the matching camera property
 * for a short throttled push to the connected camera. Showing the capture settings panel reads the
 * camera's current values back into the selected event. Preset actions render a transparent PNG
 * overlay from the preset's slot geometry and register the result as a library template,
 * optionally linked to the selected event. Library layouts can also be saved back as presets or
 * deleted from the library and every event.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Threading;
using System.Threading.Tasks;
using LandaLor.Models;
using LandaLor.Services;
using QRCoder;

namespace LandaLor;

public partial class MainWindow : Window, INotifyPropertyChanged
{
    /// <summary>
    /// Rebuilds the selection box around the welcome element named by _selectedWelcomeGizmoTag, or
    /// hides it. It runs after every selection or layout change, so it must leave the canvas
    /// collapsed whenever there is nothing valid to frame.
    /// </summary>
    private void UpdateWelcomeGizmo()
    {
        // Any missing editor part, event or selection collapses the gizmo, and this is the only
        // path that also clears snap lines.
        if (WelcomeGizmoCanvas is null ||
            WelcomeGizmoBox is null ||
            SelectedEvent is null ||
            string.IsNullOrEmpty(_selectedWelcomeGizmoTag))
        {
            if (WelcomeGizmoCanvas is not null) WelcomeGizmoCanvas.Visibility = Visibility.Collapsed;
            ClearWelcomeSnapLines();
            HideWelcomeGizmoHud();
            return;
        }

        // An element that is missing or not currently visible is treated like no selection, so a
        // hidden element never keeps a stale box.
        FrameworkElement element = GetWelcomeElementByTag(_selectedWelcomeGizmoTag);
        if (element is null || element.Visibility != Visibility.Visible)
        {
            WelcomeGizmoCanvas.Visibility = Visibility.Collapsed;
            HideWelcomeGizmoHud();
            return;
        }

        // Forcing layout first makes the bounds below reflect the latest property edits rather
        // than the previous layout pass.
        WelcomeEditorGrid?.UpdateLayout();
        element.UpdateLayout();

        Rect tight = GetWelcomeElementTightBoundsOnCanvas(element, WelcomeGizmoCanvas);
        // The minimum sizes keep the box grabbable for tiny or empty elements. For example, bounds
        // of 10×5 give a 32×22 box at the element's top-left.
        double boxWidth = Math.Max(32d, tight.Width);
        double boxHeight = Math.Max(22d, tight.Height);
        // An unset canvas Width is NaN and fails the > 0 test, so handle placement falls back to a
        // 1920×1080 area.
        double cw = WelcomeGizmoCanvas.Width > 0 ? WelcomeGizmoCanvas.Width : 1920;
        double ch = WelcomeGizmoCanvas.Height > 0 ? WelcomeGizmoCanvas.Height : 1080;
        WelcomeGizmoBox.Width = boxWidth;
        WelcomeGizmoBox.Height = boxHeight;

        Canvas.SetLeft(WelcomeGizmoBox, tight.X);
        Canvas.SetTop(WelcomeGizmoBox, tight.Y);

        // Only the album and lock elements get the top-style handle placement and a stored
        // rotation; every other tag draws an unrotated box.
        bool isTopGizmo = _selectedWelcomeGizmoTag == "Album" || _selectedWelcomeGizmoTag == "Lock";
        PositionWelcomeHandlesHost(tight.X, tight.Y, boxWidth, boxHeight, cw, ch, isTopGizmo);

        double angle = _selectedWelcomeGizmoTag switch
        {
            "Lock" => SelectedEvent.AdminLockRotation,
            "Album" => SelectedEvent.WelcomeRecentAlbumRotation,
            _ => 0
        };
        // The rotation pivots on the box centre, matching an element rotated about its own middle.
        WelcomeGizmoBox.RenderTransform = new RotateTransform(angle, boxWidth / 2, boxHeight / 2);
        WelcomeGizmoCanvas.Visibility = Visibility.Visible;
    }

    private DispatcherTimer? _debounceSaveEventsTimer;
    
    /// <summary>
    /// Coalesces bursts of edits into one write. Every call restarts a 400 ms timer, so ten clicks
    /// 100 ms apart produce a single save 400 ms after the last click.
    /// </summary>
    private void DebounceSaveEvents()
    {
        if (_debounceSaveEventsTimer == null)
        {
            _debounceSaveEventsTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(400)
            };
            // The timer and its handler are created once and reused; later calls only restart it.
            _debounceSaveEventsTimer.Tick += (s, e) =>
            {
                _debounceSaveEventsTimer!.Stop();
                // The list is copied on the UI thread so the background save never enumerates
                // _allEvents while the UI changes it.
                var snapshot = _allEvents.ToList();
                Task.Run(() =>
                {
                    // The lock keeps two background saves from writing the repository at the same
                    // time when ticks fire close together.
                    lock (_eventsSaveLock)
                    {
                        _eventRepository.Save(snapshot);
                    }
                });
            };
        }
        _debounceSaveEventsTimer.Stop();
        _debounceSaveEventsTimer.Start();
    }

    /// <summary>
    /// Batches camera writes per property code: only the latest value for each code is kept, and
    /// they are sent together 150 ms after the last call.
    /// </summary>
    private void SyncCameraPropertyToHardwareThrottled(uint propertyCode, ulong value)
    {
        // With no camera connected nothing is queued, so values changed while disconnected are not
        // sent later on connect.
        if (!_sonyCamera.IsConnected) return;

        // A later value for the same code replaces the earlier one, so stepping ISO three times
        // sends only the final ISO.
        _pendingCameraProperties[propertyCode] = value;

        if (_cameraPropertySyncTimer == null)
        {
            _cameraPropertySyncTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(150)
            };
            // The handler is async, so each property write is awaited in turn and writes go to the
            // camera one at a time in the copied order.
            _cameraPropertySyncTimer.Tick += async (s, e) =>
            {
                _cameraPropertySyncTimer!.Stop();
                // The copy is taken and the queue cleared before the awaits, so values queued
                // during the sends go into the next batch instead of being lost.
                var pending = _pendingCameraProperties.ToArray();
                _pendingCameraProperties.Clear();

                foreach (var kvp in pending)
                {
                    await _sonyCamera.SetPropertyAsync(kvp.Key, kvp.Value, default(CancellationToken));
                }
            };
        }

        // Restarting on every call delays the push until 150 ms after the last change.
        _cameraPropertySyncTimer.Stop();
        _cameraPropertySyncTimer.Start();
    }

    /// <summary>
    /// Reads the six capture properties from the camera and writes them into the selected event,
    /// mapping each device value back to a display label. It is async void, so callers do not wait
    /// for it.
    /// </summary>
    private async void SyncAllCameraSettingsToHardware()
    {
        // _readingCameraSettings blocks a second read from starting while one is still awaiting
        // device calls.
        if (!_sonyCamera.IsConnected || SelectedEvent is null || _readingCameraSettings) return;

        var ev = SelectedEvent;
        _readingCameraSettings = true;
        try
        {
            // Each entry pairs a device property code with its label list, the parser that turns a
            // label into a device value, and the event property to update.
            var fields = new (uint prop, string[] values, Func<string, ulong> parser, Action<string> setter)[]
            {
                (259u, StandardShutterSpeeds, NativeSonyCameraBridge.ParseShutterSpeedToSony, v => ev.CameraShutterSpeed = v),
                (256u, StandardApertures, NativeSonyCameraBridge.ParseApertureToSony, v => ev.CameraAperture = v),
                (260u, StandardIsos, NativeSonyCameraBridge.ParseIsoToSony, v => ev.CameraIso = v),
                (263u, StandardWhiteBalances, NativeSonyCameraBridge.ParseWhiteBalanceToSony, v => ev.CameraWhiteBalance = v),
                (264u, StandardFocusModes, NativeSonyCameraBridge.ParseFocusModeToSony, v => ev.CameraFocusMode = v),
                (257u, StandardExposureComps, NativeSonyCameraBridge.ParseExposureCompToSony, v => ev.CameraExposureComp = v),
            };

            foreach (var field in fields)
            {
                // The native property read runs on the thread pool so the UI stays responsive;
                // fields are read one after another, not in parallel.
                var read = await Task.Run(() =>
                {
                    int rc = NativeSonyCameraBridge.GetDeviceProperty(field.prop, out ulong devVal, out string? _);
                    return (rc, devVal);
                });

                // If the operator switches events during a read, the remaining fields are dropped
                // so values from one event never land on another.
                if (SelectedEvent != ev) return;

                // A non-zero return code leaves that field unchanged and moves on to the next.
                if (read.rc == 0)
                {
                    // The label is found by parsing every candidate and comparing it with the
                    // device value. A value with no matching entry is stored as a label containing
                    // the raw value in hex, which CycleNext later treats as not found.
                    field.setter(field.values.FirstOrDefault(v => field.parser(v) == read.devVal) ?? $"Máy ảnh (0x{read.devVal:X})");
                }
            }
        }
        finally
        {
            _readingCameraSettings = false;
        }
    }

    /// <summary>
    /// Each time the capture settings panel becomes visible, the event is refreshed from the camera
    /// and the live-view thumbnails are redrawn.
    /// </summary>
    private void CaptureSettings_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.NewValue is true)
        {
            SyncAllCameraSettingsToHardware();
            RefreshLiveViewEditorThumbnails();
        }
    }

    /// <summary>
    /// Returns the entry step positions away from current, wrapping at both ends. Matching ignores
    /// case.
    /// </summary>
    private static string CycleNext(string[] list, string? current, int step)
    {
        int idx = Array.FindIndex(list, s => string.Equals(s, current, StringComparison.OrdinalIgnoreCase));
        // An unknown or null current value counts as the first entry, so the first step goes from
        // index 0.
        if (idx < 0) idx = 0;
        int next = (idx + step) % list.Length;
        // C# % keeps the sign, so a negative result is wrapped. For example, with 5 entries and
        // index 0, a step of -1 gives -1, then 4, the last entry.
        if (next < 0) next += list.Length;
        return list[next];
    }

    /// <summary>
    /// All twelve stepper handlers follow the same order: update the event label, schedule the
    /// debounced save, then queue the parsed device value under that setting's property code.
    /// </summary>
    private void ShutterSpeedPrev_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedEvent is null) return;
        SelectedEvent.CameraShutterSpeed = CycleNext(StandardShutterSpeeds, SelectedEvent.CameraShutterSpeed, -1);
        DebounceSaveEvents();
        // The value is parsed from the newly stored label, so the camera receives exactly what the
        // event now shows.
        SyncCameraPropertyToHardwareThrottled(259u, NativeSonyCameraBridge.ParseShutterSpeedToSony(SelectedEvent.CameraShutterSpeed));
    }

    private void ShutterSpeedNext_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedEvent is null) return;
        SelectedEvent.CameraShutterSpeed = CycleNext(StandardShutterSpeeds, SelectedEvent.CameraShutterSpeed, 1);
        DebounceSaveEvents();
        SyncCameraPropertyToHardwareThrottled(259u, NativeSonyCameraBridge.ParseShutterSpeedToSony(SelectedEvent.CameraShutterSpeed));
    }

    private void AperturePrev_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedEvent is null) return;
        SelectedEvent.CameraAperture = CycleNext(StandardApertures, SelectedEvent.CameraAperture, -1);
        DebounceSaveEvents();
        // Aperture uses its own code and parser; a mismatched pair here would send the value to
        // the wrong camera setting.
        SyncCameraPropertyToHardwareThrottled(256u, NativeSonyCameraBridge.ParseApertureToSony(SelectedEvent.CameraAperture));
    }

    private void ApertureNext_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedEvent is null) return;
        SelectedEvent.CameraAperture = CycleNext(StandardApertures, SelectedEvent.CameraAperture, 1);
        DebounceSaveEvents();
        SyncCameraPropertyToHardwareThrottled(256u, NativeSonyCameraBridge.ParseApertureToSony(SelectedEvent.CameraAperture));
    }

    private void IsoPrev_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedEvent is null) return;
        SelectedEvent.CameraIso = CycleNext(StandardIsos, SelectedEvent.CameraIso, -1);
        DebounceSaveEvents();
        SyncCameraPropertyToHardwareThrottled(260u, NativeSonyCameraBridge.ParseIsoToSony(SelectedEvent.CameraIso));
    }

    private void IsoNext_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedEvent is null) return;
        SelectedEvent.CameraIso = CycleNext(StandardIsos, SelectedEvent.CameraIso, 1);
        DebounceSaveEvents();
        SyncCameraPropertyToHardwareThrottled(260u, NativeSonyCameraBridge.ParseIsoToSony(SelectedEvent.CameraIso));
    }

    private void WhiteBalancePrev_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedEvent is null) return;
        SelectedEvent.CameraWhiteBalance = CycleNext(StandardWhiteBalances, SelectedEvent.CameraWhiteBalance, -1);
        DebounceSaveEvents();
        // White balance labels go through their own parser before being queued, like the other
        // settings.
        SyncCameraPropertyToHardwareThrottled(263u, NativeSonyCameraBridge.ParseWhiteBalanceToSony(SelectedEvent.CameraWhiteBalance));
    }

    private void WhiteBalanceNext_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedEvent is null) return;
        SelectedEvent.CameraWhiteBalance = CycleNext(StandardWhiteBalances, SelectedEvent.CameraWhiteBalance, 1);
        DebounceSaveEvents();
        SyncCameraPropertyToHardwareThrottled(263u, NativeSonyCameraBridge.ParseWhiteBalanceToSony(SelectedEvent.CameraWhiteBalance));
    }

    private void FocusModePrev_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedEvent is null) return;
        SelectedEvent.CameraFocusMode = CycleNext(StandardFocusModes, SelectedEvent.CameraFocusMode, -1);
        DebounceSaveEvents();
        SyncCameraPropertyToHardwareThrottled(264u, NativeSonyCameraBridge.ParseFocusModeToSony(SelectedEvent.CameraFocusMode));
    }

    private void FocusModeNext_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedEvent is null) return;
        SelectedEvent.CameraFocusMode = CycleNext(StandardFocusModes, SelectedEvent.CameraFocusMode, 1);
        DebounceSaveEvents();
        SyncCameraPropertyToHardwareThrottled(264u, NativeSonyCameraBridge.ParseFocusModeToSony(SelectedEvent.CameraFocusMode));
    }

    private void ExposureCompPrev_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedEvent is null) return;
        SelectedEvent.CameraExposureComp = CycleNext(StandardExposureComps, SelectedEvent.CameraExposureComp, -1);
        DebounceSaveEvents();
        // Exposure compensation follows the same save-then-queue order as the other steppers.
        SyncCameraPropertyToHardwareThrottled(257u, NativeSonyCameraBridge.ParseExposureCompToSony(SelectedEvent.CameraExposureComp));
    }

    private void ExposureCompNext_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedEvent is null) return;
        SelectedEvent.CameraExposureComp = CycleNext(StandardExposureComps, SelectedEvent.CameraExposureComp, 1);
        DebounceSaveEvents();
        SyncCameraPropertyToHardwareThrottled(257u, NativeSonyCameraBridge.ParseExposureCompToSony(SelectedEvent.CameraExposureComp));
    }

    /// <summary>
    /// Turns the selected preset into a library template without attaching it to any event, and
    /// makes it the selected card.
    /// </summary>
    private void AddPresetToLibrary_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (SelectedTemplatePreset is null)
            {
                MessageBox.Show("Vui lòng chọn một preset layout.", "Thông báo");
                return;
            }

            string defaultName = SelectedTemplatePreset.Name;
            string? layoutName = PromptForText("Thêm Preset vào Thư viện", "Tên layout trong thư viện:", defaultName, false);
            // A cancelled or blank prompt stops before any file or template is created.
            if (string.IsNullOrWhiteSpace(layoutName)) return;

            Directory.CreateDirectory(AppPaths.UserFramesRoot);
            // The overlay file name joins a timestamp to the second with the sanitized preset key,
            // under the user frames folder.
            var overlayPath = Path.Combine(AppPaths.UserFramesRoot, $"{DateTime.Now:yyyyMMdd_HHmmss}_{SanitizeFileName(SelectedTemplatePreset.Key)}.png");
            GeneratePresetOverlay(SelectedTemplatePreset, overlayPath);

            // The overlay must be written before the template is built, because the template
            // stores its path.
            var template = SelectedTemplatePreset.ToTemplateDefinition(overlayPath, layoutName.Trim());
            _templateRepository.SaveCustom(template);
            Templates.Add(template);
            var card = CreateTemplateCard(template);
            TemplateCards.Add(card);
            SelectedTemplateCard = card;

            StatusText = $"Đã thêm layout '{template.Name}' vào thư viện layout thành công!";
            // Both the status line and a dialog confirm the result; any failure in these steps is
            // shown by ShowError instead of propagating.
            MessageBox.Show($"Đã thêm layout '{template.Name}' ({template.OutputKind}) vào thư viện mẫu thành công!", "Thêm Layout Thành Công", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            ShowError(ex);
        }
    }

    /// <summary>
    /// Does the same as the library add, then links the new template to the selected event. It
    /// saves the events directly, stores the layout in the event's folder, and starts a cloud push.
    /// </summary>
    private void ApplyPresetToEvent_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (SelectedEvent is null)
            {
                MessageBox.Show("Vui lòng chọn hoặc tạo sự kiện trước.", "Thông báo");
                return;
            }
            if (SelectedTemplatePreset is null)
            {
                MessageBox.Show("Vui lòng chọn một preset layout.", "Thông báo");
                return;
            }

            // Prompt for layout name
            string defaultName = SelectedTemplatePreset.Name + " - " + SelectedEvent.Name;
            string? layoutName = PromptForText("Tạo layout từ preset cho sự kiện", "Tên layout mới:", defaultName, false);
            if (string.IsNullOrWhiteSpace(layoutName)) return;

            // Generate PNG overlay frame
            Directory.CreateDirectory(AppPaths.UserFramesRoot);
            var overlayPath = Path.Combine(AppPaths.UserFramesRoot, $"{DateTime.Now:yyyyMMdd_HHmmss}_{SanitizeFileName(SelectedTemplatePreset.Key)}.png");
            GeneratePresetOverlay(SelectedTemplatePreset, overlayPath);

            var template = SelectedTemplatePreset.ToTemplateDefinition(overlayPath, layoutName.Trim());
            _templateRepository.SaveCustom(template);
            Templates.Add(template);
            var card = CreateTemplateCard(template);
            TemplateCards.Add(card);

            // Add to event
            if (!SelectedEvent.TemplateIds.Contains(template.Id))
            {
                SelectedEvent.TemplateIds.Add(template.Id);
            }

            SaveLayoutToEventDirectory(SelectedEvent, template);
            // Touch runs before SaveEvents so the saved event carries the change.
            SelectedEvent.Touch();
            SaveEvents();
            // Active cards are rebuilt after the event's template list changes, and the selection
            // is then set to the new card.
            RebuildActiveTemplateCards();
            SelectedTemplateCard = card;

            // The push runs on the thread pool and is not awaited, so the dialog below appears
            // without waiting for it to finish.
            _ = Task.Run(() => ForcePushEventToCloudAsync(SelectedEvent, false));
            StatusText = $"Đã thêm layout '{template.Name}' vào sự kiện '{SelectedEvent.Name}'.";
            MessageBox.Show($"Đã thêm layout '{template.Name}' vào sự kiện '{SelectedEvent.Name}' thành công!", "Thêm Layout Vào Sự Kiện", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            ShowError(ex);
        }
    }

    private void CreateTemplateFromPreset_Click(object sender, RoutedEventArgs e)
    {
        // Shares the event-linking path, so both buttons behave identically.
        ApplyPresetToEvent_Click(sender, e);
    }

    /// <summary>
    /// Copies a library layout's size, output kind, extra shot count and slot geometry into a new
    /// user preset in the "Custom" category. Its overlay image is not copied.
    /// </summary>
    private void SaveSelectedLayoutAsPreset_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (SelectedTemplateCard is null)
            {
                MessageBox.Show("Vui lòng chọn một layout trong thư viện.", "Thông báo");
                return;
            }

            var template = SelectedTemplateCard.Template;
            var presetName = PromptForText("Lưu layout thành Preset", "Tên Preset mới:", template.Name, false);
            if (string.IsNullOrWhiteSpace(presetName)) return;

            // The preset key comes from the current time to the second. Each slot is copied into a
            // new PhotoSlot, so later edits to the preset do not change the template's slots.
            var preset = new TemplatePresetDefinition
            {
                Key = $"preset-{DateTime.Now:yyyyMMdd-HHmmss}",
                Name = presetName.Trim(),
                Category = "Custom",
                OutputKind = template.OutputKind,
                Description = $"Preset {template.OutputKind} gồm {template.PhotoSlots.Count} ô ảnh lưu từ thư viện.",
                Width = template.Width,
                Height = template.Height,
                ExtraShots = template.ExtraShots,
                PhotoSlots = template.PhotoSlots.Select(s => new PhotoSlot
                {
                    PhotoNumber = s.PhotoNumber,
                    Left = s.Left,
                    Top = s.Top,
                    Width = s.Width,
                    Height = s.Height,
                    Rotation = s.Rotation,
                    CropMode = s.CropMode
                }).ToList()
            };

            TemplatePresetCatalog.SaveUserPreset(preset);
            TemplatePresets.Add(preset);
            SelectedTemplatePreset = preset;
            StatusText = $"Đã lưu layout '{template.Name}' thành Preset mới.";
            MessageBox.Show($"Đã lưu layout thành preset '{preset.Name}' thành công!", "Lưu Preset", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            ShowError(ex);
        }
    }

    /// <summary>
    /// After a Yes confirmation, removes the selected layout from custom storage, the in-memory
    /// collections and every event that references it.
    /// </summary>
    private void DeleteSelectedLayoutFromLibrary_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (SelectedTemplateCard is null)
            {
                MessageBox.Show("Vui lòng chọn một layout trong thư viện để xóa.", "Thông báo");
                return;
            }

            var card = SelectedTemplateCard;
            if (MessageBox.Show(
                    $"Bạn có chắc chắn muốn xóa layout '{card.Name}' khỏi thư viện mẫu không?",
                    "Xác nhận xóa layout",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }

            // Delete from storage
            _templateRepository.DeleteCustom(card.Template.Id);

            // Remove from collections
            Templates.Remove(card.Template);
            TemplateCards.Remove(card);

            // Remove from all events
            foreach (var ev in _allEvents)
            {
                // Only events that actually held the id are touched, and all changes are written
                // by the one SaveEvents call after the loop.
                if (ev.TemplateIds.Remove(card.Template.Id))
                {
                    ev.Touch();
                }
            }

            SaveEvents();
            RebuildActiveTemplateCards();
            // Selection moves to the first remaining card, or to null when the library is empty.
            SelectedTemplateCard = TemplateCards.FirstOrDefault();

            StatusText = $"Đã xóa layout '{card.Name}' khỏi thư viện.";
        }
        catch (Exception ex)
        {
            ShowError(ex);
        }
    }

    /// <summary>
    /// Draws the overlay pixel by pixel into a BGRA buffer and writes it as a PNG. It paints an
    /// opaque themed background and an inset accent border, cuts a transparent opening with a frame
    /// for each photo slot, and adds a translucent footer band.
    /// </summary>
    private void GeneratePresetOverlay(TemplatePresetDefinition preset, string outputPath)
    {
        // Sizes below 1 are raised to 1 so the buffer and bitmap are never empty.
        int width = Math.Max(1, preset.Width);
        int height = Math.Max(1, preset.Height);
        var pixels = new byte[width * height * 4];

        // Without a selected theme the first theme is used, and any missing or unparseable color
        // uses the fixed default.
        var theme = SelectedBoothTheme ?? BoothThemes.FirstOrDefault();
        var bgColor = ParseColor(theme?.BackgroundHex, Color.FromRgb(255, 247, 251));
        var accentColor = ParseColor(theme?.AccentHex, Color.FromRgb(255, 224, 138));
        var panelColor = ParseColor(theme?.SecondaryHex, Color.FromRgb(143, 230, 220));

        // Background
        FillRect(pixels, width, height, 0, 0, width, height, bgColor, 255);

        // Outer border
        int border = Math.Max(28, width / 60);
        DrawRectStroke(pixels, width, height, border, border, width - border * 2, height - border * 2, accentColor, Math.Max(10, width / 180));

        // Photo opening frames (cut through alpha to show camera background)
        foreach (var s in preset.PhotoSlots)
        {
            // Slot coordinates are rounded to whole pixels in overlay space. Slots that extend
            // past the image are clipped by the drawing helpers.
            int sl = (int)Math.Round(s.Left);
            int st = (int)Math.Round(s.Top);
            int sw = (int)Math.Round(s.Width);
            int sh = (int)Math.Round(s.Height);

            // Clearing alpha makes the slot show the camera image beneath. The stroke then paints
            // an opaque frame inside the opening's edge; at 1800 px wide it is max(8, 8) = 8 px.
            ClearRect(pixels, width, height, sl, st, sw, sh);
            DrawRectStroke(pixels, width, height, sl, st, sw, sh, panelColor, Math.Max(8, width / 220));
        }

        // Bottom footer
        int footer = Math.Max(120, height / 12);
        // The alpha of the passed Color is ignored by FillRect; the band's opacity comes only from
        // the 170 argument.
        FillRect(pixels, width, height, 0, height - footer, width, footer, Color.FromArgb(160, accentColor.R, accentColor.G, accentColor.B), 170);

        // Encode as transparent PNG
        var source = BitmapSource.Create(width, height, 300, 300, PixelFormats.Bgra32, null, pixels, width * 4);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(source));
        Directory.CreateDirectory(Path.GetDirectoryName(outputPath)!);
        using var stream = File.Create(outputPath);
        encoder.Save(stream);
    }

    /// <summary>
    /// Returns fallback for blank input or any string ColorConverter rejects, such as a malformed
    /// hex code, so a bad theme value never throws.
    /// </summary>
    private static Color ParseColor(string? value, Color fallback)
    {
        if (string.IsNullOrWhiteSpace(value)) return fallback;
        try
        {
            if (ColorConverter.ConvertFromString(value) is Color color) return color;
        }
        catch { }
        return fallback;
    }

    /// <summary>
    /// Writes a solid rectangle clipped to the image. Parts outside the image are skipped, and a
    /// zero or negative size draws nothing because the end is not past the start.
    /// </summary>
    private static void FillRect(byte[] pixels, int imageWidth, int imageHeight, int left, int top, int width, int height, Color color, byte alpha)
    {
        // Clamping both corners lets a rectangle starting at -10 with width 30 draw columns 0 to
        // 19 only.
        int startX = Math.Clamp(left, 0, imageWidth);
        int startY = Math.Clamp(top, 0, imageHeight);
        int endX = Math.Clamp(left + width, 0, imageWidth);
        int endY = Math.Clamp(top + height, 0, imageHeight);

        for (int y = startY; y < endY; y++)
        {
            for (int x = startX; x < endX; x++)
            {
                // Row-major index with four bytes per pixel, written in B, G, R, A order to match
                // the Bgra32 format used when encoding.
                int index = (y * imageWidth + x) * 4;
                pixels[index] = color.B;
                pixels[index + 1] = color.G;
                pixels[index + 2] = color.R;
                pixels[index + 3] = alpha;
            }
        }
    }

    /// <summary>
    /// Makes a clipped rectangle fully transparent, using the same clamping as FillRect.
    /// </summary>
    private static void ClearRect(byte[] pixels, int imageWidth, int imageHeight, int left, int top, int width, int height)
    {
        int startX = Math.Clamp(left, 0, imageWidth);
        int startY = Math.Clamp(top, 0, imageHeight);
        int endX = Math.Clamp(left + width, 0, imageWidth);
        int endY = Math.Clamp(top + height, 0, imageHeight);

        for (int y = startY; y < endY; y++)
        {
            for (int x = startX; x < endX; x++)
            {
                int index = (y * imageWidth + x) * 4;
                // Only alpha is changed; the color bytes underneath are left in place.
                pixels[index + 3] = 0; // alpha clear
            }
        }
    }

    /// <summary>
    /// Draws a frame of the given thickness inside the rectangle as top, bottom, left and right
    /// bands. The corners are painted twice, and a thickness of half the size or more fills the
    /// whole rectangle.
    /// </summary>
    private static void DrawRectStroke(byte[] pixels, int imageWidth, int imageHeight, int left, int top, int width, int height, Color color, int thickness)
    {
        FillRect(pixels, imageWidth, imageHeight, left, top, width, thickness, color, 255);
        FillRect(pixels, imageWidth, imageHeight, left, top + height - thickness, width, thickness, color, 255);
        FillRect(pixels, imageWidth, imageHeight, left, top, thickness, height, color, 255);
        FillRect(pixels, imageWidth, imageHeight, left + width - thickness, top, thickness, height, color, 255);
    }
}
