/*
 * Connects the main window to the photo layout editor, and handles which layouts belong to an
 * event, the admin PIN pad and all keyboard routing. Opening the editor picks a starting layout
 * from the selected event, syncs the editor's event list, then re-subscribes the editor's events
 * so that saves, additions, toggles and deletions come back to the handlers here. Each handler
 * that changes an event's TemplateIds works in the same order: change the list, Touch the event,
 * SaveEvents, rebuild the card collections, then push to the cloud on a thread-pool task that is
 * not awaited. OnPreviewKeyDown is one gate for all key input, checked in priority order: editor
 * shortcuts, blocked system keys, Tab, PIN pad digits, Escape for overlays, focused text boxes,
 * then navigation for each screen.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Effects;
using System.Windows.Interop;
using System.Windows.Threading;
using LandaLor.Models;
using LandaLor.Services;
using LandaLor.Views;
using QRCoder;
using Microsoft.Win32;

namespace LandaLor;

public partial class MainWindow : Window, INotifyPropertyChanged
{
    /// <summary>
    /// Opens the layout editor on a layout from the selected event. It takes the selected card's
    /// template (or SelectedTemplate) if the event lists its Id, otherwise the first template in
    /// Templates that the event lists, otherwise a blank layout.
    /// </summary>
    private void OpenLumaLayoutEditor_Click(object sender, RoutedEventArgs e)
    {
        TemplateDefinition? initialTemplate = null;
        if (SelectedEvent != null)
        {
            // A null TemplateIds list is treated as empty, so an event with no layouts goes to the
            // blank-layout branch.
            var eventIds = SelectedEvent.TemplateIds ?? new List<string>();
            if (eventIds.Count > 0)
            {
                var selectedCandidate = SelectedTemplateCard?.Template ?? SelectedTemplate;
                if (selectedCandidate != null && eventIds.Contains(selectedCandidate.Id))
                {
                    initialTemplate = selectedCandidate;
                }
                else
                {
                    // The order comes from the Templates collection, not from TemplateIds. An Id
                    // the event lists but that is absent from Templates is skipped, and if nothing
                    // matches, initialTemplate stays null.
                    initialTemplate = Templates.FirstOrDefault(t => eventIds.Contains(t.Id));
                }
            }
        }

        if (initialTemplate != null)
        {
            // The template is loaded into the editor first, then the event list is synced with
            // that template's Id passed as the current one.
            PhotoLayoutEditorScreen.LoadFromTemplate(initialTemplate);
            PhotoLayoutEditorScreen.SyncEventLayouts(SelectedEvent, Templates, initialTemplate.Id);
        }
        else
        {
            // No template assigned to the event yet: start a fresh layout.
            PhotoLayoutEditorScreen.SyncEventLayouts(SelectedEvent, Templates, null);
            PhotoLayoutEditorScreen.StartBlankNewLayout();
        }

        // Each handler is removed before it is added, so opening the editor repeatedly leaves
        // exactly one subscription per event. Removing a handler that is not subscribed does
        // nothing in C#, and without the removal every open would add another copy, so one save
        // would run the handler several times.
        PhotoLayoutEditorScreen.FrameDeleted -= PhotoLayoutEditor_FrameDeleted;
        PhotoLayoutEditorScreen.FrameDeleted += PhotoLayoutEditor_FrameDeleted;

        PhotoLayoutEditorScreen.BackRequested -= PhotoLayoutEditor_BackRequested;
        PhotoLayoutEditorScreen.BackRequested += PhotoLayoutEditor_BackRequested;

        PhotoLayoutEditorScreen.LayoutSaved -= PhotoLayoutEditor_LayoutSaved;
        PhotoLayoutEditorScreen.LayoutSaved += PhotoLayoutEditor_LayoutSaved;

        PhotoLayoutEditorScreen.AddToEventRequested -= PhotoLayoutEditor_AddToEventRequested;
        PhotoLayoutEditorScreen.AddToEventRequested += PhotoLayoutEditor_AddToEventRequested;

        PhotoLayoutEditorScreen.PresetSaved -= PhotoLayoutEditor_PresetSaved;
        PhotoLayoutEditorScreen.PresetSaved += PhotoLayoutEditor_PresetSaved;

        PhotoLayoutEditorScreen.EventLayoutToggled -= PhotoLayoutEditor_EventLayoutToggled;
        PhotoLayoutEditorScreen.EventLayoutToggled += PhotoLayoutEditor_EventLayoutToggled;

        SetActiveScreen(PhotoLayoutEditorScreenKey, false);
        StatusText = "Đã mở trình biên tập Photo Layout.";
    }

    /// <summary>
    /// Copies the editor's check state for one layout into the selected event. IsUsedInEvent true
    /// adds the Id once, with no duplicates; false removes it, and Remove on an absent Id just
    /// returns false. With no selected event nothing happens.
    /// </summary>
    private void PhotoLayoutEditor_EventLayoutToggled(object? sender, EventLayoutItem item)
    {
        if (SelectedEvent == null) return;
        if (item.IsUsedInEvent)
        {
            if (!SelectedEvent.TemplateIds.Contains(item.Id))
            {
                SelectedEvent.TemplateIds.Add(item.Id);
            }
        }
        else
        {
            SelectedEvent.TemplateIds.Remove(item.Id);
        }

        // Touch, SaveEvents and the card rebuild run even when the list did not change, for
        // example when toggling on an Id that is already present.
        SelectedEvent.Touch();
        SaveEvents();
        RebuildActiveTemplateCards();
        StatusText = $"Đã {(item.IsUsedInEvent ? "kích hoạt" : "bỏ chọn")} layout '{item.Name}' trong sự kiện.";
        // The cloud push runs on a thread-pool task that is not awaited, so the UI thread returns
        // at once, and any exception from the push stays inside the discarded task.
        _ = Task.Run(async () => await ForcePushEventToCloudAsync(SelectedEvent, false));
    }

    /// <summary>
    /// Handles a deletion from the editor in two modes. With a selected event, the layout is only
    /// detached from that event and its files in the event's Layouts folder are removed; the copy
    /// in the library (_templateRepository and Templates) stays. Without an event, the layout is
    /// deleted from the library and its Id is stripped from every event in _allEvents.
    /// </summary>
    private void PhotoLayoutEditor_FrameDeleted(string id)
    {
        bool isEventContext = SelectedEvent != null;
        if (isEventContext)
        {
            SelectedEvent!.TemplateIds.Remove(id);
            SelectedEvent.Touch();
            try
            {
                // DataDirectory falls back to _sessionStore.EventDataRoot in the same way as in
                // SaveLayoutToEventDirectory, so this resolves to the folder where that method
                // writes <Id>.json and <Id>_overlay<ext>.
                var eventLayoutForFrameDelete = Path.Combine(SelectedEvent.DataDirectory ?? _sessionStore.EventDataRoot, "Layouts");
                if (Directory.Exists(eventLayoutForFrameDelete))
                {
                    var specificFile = Path.Combine(eventLayoutForFrameDelete, id + ".json");
                    if (File.Exists(specificFile)) File.Delete(specificFile);

                    // The pattern id + "_*.*" matches the overlay copy and any other file that
                    // starts with the Id and an underscore. Each delete has its own try, so one
                    // failing file does not stop the rest.
                    foreach (var f in Directory.EnumerateFiles(eventLayoutForFrameDelete, id + "_*.*"))
                    {
                        try { File.Delete(f); } catch { }
                    }
                }
            }
            catch { }
            
            SaveEvents();
            RebuildActiveTemplateCards();
            
            // Re-select the first assigned template or no template
            SelectedTemplate = Templates.FirstOrDefault(t => SelectedEvent.TemplateIds.Contains(t.Id));
            StatusText = $"Đã xóa layout khỏi sự kiện '{SelectedEvent.Name}'.";
            // SyncEventLayouts receives the Id of the newly chosen SelectedTemplate, or null when
            // the event has no layouts left.
            PhotoLayoutEditorScreen?.SyncEventLayouts(SelectedEvent, Templates, SelectedTemplate?.Id);
            _ = Task.Run(async () => await ForcePushEventToCloudAsync(SelectedEvent, false));
        }
        else
        {
            // Global mode: truly delete from library
            _templateRepository.DeleteCustom(id);
            // Every event that lists the Id loses it, and Touch runs only for the events where
            // Remove returned true.
            foreach (var ev in _allEvents)
            {
                if (ev.TemplateIds.Remove(id))
                {
                    ev.Touch();
                }
            }
            // The matches are copied with ToList first so that Templates is not changed while its
            // Where query is being enumerated. This also removes every duplicate entry with the
            // same Id.
            foreach (var t in Templates.Where(t => t.Id == id).ToList())
            {
                Templates.Remove(t);
            }
            SaveEvents();
            // Both card sets are rebuilt because either the library view or the active event view
            // may have shown the removed layout.
            RebuildTemplateCards();
            RebuildActiveTemplateCards();
            SelectedTemplate = null;
        }
    }

    /// <summary>
    /// Writes a copy of a layout into the event's folder: the template serialized as indented JSON
    /// to Layouts/&lt;Id&gt;.json, and its overlay image copied to
    /// Layouts/&lt;Id&gt;_overlay&lt;ext&gt;. Null arguments return with no effect, and any IO or
    /// serialization exception is swallowed, so the caller's flow goes on unchanged.
    /// </summary>
    private void SaveLayoutToEventDirectory(EventDefinition ev, TemplateDefinition template)
    {
        if (ev == null || template == null) return;
        try
        {
            var layoutsDir = Path.Combine(ev.DataDirectory ?? _sessionStore.EventDataRoot, "Layouts");
            // CreateDirectory does nothing when the folder already exists, so repeated saves reuse
            // it.
            Directory.CreateDirectory(layoutsDir);

            // 1. Save metadata .json
            var jsonPath = Path.Combine(layoutsDir, template.Id + ".json");
            var json = System.Text.Json.JsonSerializer.Serialize(template, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
            // WriteAllText overwrites, so saving a layout again replaces its earlier JSON.
            System.IO.File.WriteAllText(jsonPath, json);

            // 2. Copy source overlay image to event layouts folder
            if (!string.IsNullOrWhiteSpace(template.OverlayPath) && System.IO.File.Exists(template.OverlayPath))
            {
                var overlayExt = System.IO.Path.GetExtension(template.OverlayPath);
                // The source extension is kept: an overlay named frame.png for Id "abc" becomes
                // abc_overlay.png in layoutsDir.
                var targetOverlayPath = System.IO.Path.Combine(layoutsDir, template.Id + "_overlay" + overlayExt);
                // Skips the copy when the overlay already is the target file, comparing full paths
                // without regard to case, because copying a file onto itself would fail.
                if (!string.Equals(System.IO.Path.GetFullPath(template.OverlayPath), System.IO.Path.GetFullPath(targetOverlayPath), StringComparison.OrdinalIgnoreCase))
                {
                    System.IO.File.Copy(template.OverlayPath, targetOverlayPath, overwrite: true);
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Returns to the event admin screen. The editor's handlers stay subscribed, so reopening
    /// depends on the remove-then-add pattern above.
    /// </summary>
    private void PhotoLayoutEditor_BackRequested(object? sender, EventArgs e)
    {
        SetActiveScreen(EventAdminScreenKey, false);
    }

    /// <summary>
    /// Builds the definition from the editor itself, stores it with SaveCustom, and swaps it into
    /// Templates, so saving the same Id again leaves only one entry.
    /// </summary>
    private void PhotoLayoutEditor_LayoutSaved(object? sender, TemplateDesignModel design)
    {
        var newDef = PhotoLayoutEditorScreen!.ToTemplateDefinition();
        _templateRepository.SaveCustom(newDef);

        // Replace instead of Add: remove any entry with the same Id first.
        foreach (var existing in Templates.Where(t => t.Id == newDef.Id).ToList())
        {
            Templates.Remove(existing);
        }
        Templates.Add(newDef);

        // With an event selected, the Id is assigned once, the folder copy is written, and the
        // event is touched, saved and pushed. Without one, the layout goes only into the library.
        if (SelectedEvent != null)
        {
            // Ensure newly saved layout is assigned to this event
            if (!SelectedEvent.TemplateIds.Contains(newDef.Id))
            {
                SelectedEvent.TemplateIds.Add(newDef.Id);
            }

            // Save saved layout copy to the event data directory for stability
            SaveLayoutToEventDirectory(SelectedEvent, newDef);

            SelectedEvent.Touch();
            SaveEvents();
            _ = Task.Run(async () => await ForcePushEventToCloudAsync(SelectedEvent, false));
        }
        RebuildTemplateCards();
        RebuildActiveTemplateCards();
        // SelectedTemplate points at the new object; the older instance with the same Id was
        // removed from Templates above.
        SelectedTemplate = newDef;
        StatusText = $"Đã lưu layout '{newDef.Name}' ({newDef.OutputKind}) vào thư viện.";
        PhotoLayoutEditorScreen?.SyncEventLayouts(SelectedEvent, Templates, newDef.Id);
    }

    /// <summary>
    /// Does the same save-and-replace as the LayoutSaved handler, but in a different order and with
    /// different feedback. The library cards are rebuilt before the event is updated, the matching
    /// active card is selected, and a toast is shown in the editor.
    /// </summary>
    private void PhotoLayoutEditor_AddToEventRequested(object? sender, TemplateDesignModel design)
    {
        var newDef = PhotoLayoutEditorScreen!.ToTemplateDefinition();
        _templateRepository.SaveCustom(newDef);
        // Same replace semantics as PhotoLayoutEditor_LayoutSaved.
        foreach (var existing in Templates.Where(t => t.Id == newDef.Id).ToList())
        {
            Templates.Remove(existing);
        }
        Templates.Add(newDef);
        RebuildTemplateCards();

        if (SelectedEvent != null)
        {
            if (!SelectedEvent.TemplateIds.Contains(newDef.Id))
            {
                SelectedEvent.TemplateIds.Add(newDef.Id);
            }

            // Save saved layout copy to the event data directory for stability
            SaveLayoutToEventDirectory(SelectedEvent, newDef);

            SelectedEvent.Touch();
            SaveEvents();
            RebuildActiveTemplateCards();
            // Picks the card with the new Id, or the last card when none matches; it stays null
            // only when TemplateCards is empty.
            SelectedTemplateCard = TemplateCards.FirstOrDefault(c => c.Id == newDef.Id) ?? TemplateCards.LastOrDefault();
            _ = Task.Run(async () => await ForcePushEventToCloudAsync(SelectedEvent, false));
        }
        SelectedTemplate = newDef;
        PhotoLayoutEditorScreen?.SyncEventLayouts(SelectedEvent, Templates, newDef.Id);

        StatusText = $"Đã thêm layout '{newDef.Name}' vào sự kiện '{SelectedEvent?.Name}'!";
        PhotoLayoutEditorScreen?.ShowToastNotification($"Đã lưu layout '{newDef.Name}' vào sự kiện!", true);
    }

    /// <summary>
    /// Adds or replaces a preset. An existing entry that matches either Key or Name, ignoring case,
    /// is replaced; for example, saving Key "a" replaces a preset with Key "A". Only the first
    /// match is removed, so if one preset matches by Key and another by Name, the second one stays.
    /// </summary>
    private void PhotoLayoutEditor_PresetSaved(object? sender, TemplatePresetDefinition preset)
    {
        var existing = TemplatePresets.FirstOrDefault(p =>
            p.Key.Equals(preset.Key, StringComparison.OrdinalIgnoreCase) ||
            p.Name.Equals(preset.Name, StringComparison.OrdinalIgnoreCase));
        if (existing != null)
        {
            TemplatePresets.Remove(existing);
        }

        TemplatePresets.Add(preset);
        // The saved preset becomes the selection and now sits at the end of the list.
        SelectedTemplatePreset = preset;
    }

    /// <summary>
    /// Assigns the selected library card to the event. The folder copy is written only when the Id
    /// is new, so an already assigned layout is not rewritten, and that case only sets a status
    /// message.
    /// </summary>
    private void AddSelectedLayoutToEvent_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedEvent == null || SelectedTemplateCard == null)
        {
            MessageBox.Show("Vui lòng chọn event và layout trước.");
            return;
        }
        var templateId = SelectedTemplateCard.Template.Id;
        var templateName = SelectedTemplateCard.Name;
        if (!SelectedEvent.TemplateIds.Contains(templateId))
        {
            SelectedEvent.TemplateIds.Add(templateId);
            SaveLayoutToEventDirectory(SelectedEvent, SelectedTemplateCard.Template);
            SelectedEvent.Touch();
            SaveEvents();
            RebuildActiveTemplateCards();
            StatusText = $"Đã thêm layout '{templateName}' vào event.";
            _ = Task.Run(async () => await ForcePushEventToCloudAsync(SelectedEvent, false));
        }
        else
        {
            StatusText = "Layout này đã có trong event.";
        }
    }
    /// <summary>
    /// The counterpart of adding: Remove's return value decides between save-and-push and an
    /// already-absent message. Unlike a frame deletion, this leaves the JSON and overlay files in
    /// the event's Layouts folder in place.
    /// </summary>
    private void RemoveSelectedLayoutFromEvent_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedEvent == null || SelectedTemplateCard == null)
        {
            MessageBox.Show("Vui lòng chọn event và layout trước.");
            return;
        }
        var templateId = SelectedTemplateCard.Template.Id;
        var templateName = SelectedTemplateCard.Name;
        if (SelectedEvent.TemplateIds.Remove(templateId))
        {
            SelectedEvent.Touch();
            SaveEvents();
            RebuildActiveTemplateCards();
            StatusText = $"Đã gỡ layout '{templateName}' khỏi event.";
            _ = Task.Run(async () => await ForcePushEventToCloudAsync(SelectedEvent, false));
        }
        else
        {
            StatusText = "Layout này chưa nằm trong event.";
        }
    }

    /// <summary>
    /// The PIN pad is open; a full entry is being checked (digits are refused meanwhile).
    /// </summary>
    private bool _isSecurityPinModalOpen;
    private bool _isPinProcessing;

    private void OpenAdmin_Click(object sender, RoutedEventArgs e)
    {
        OpenSecurityPinPad();
    }

    /// <summary>
    /// Resets the entered digits and the error before the modal shows, so a partial entry or old
    /// error from a previous opening does not carry over; _isPinProcessing is cleared as well.
    /// </summary>
    public void OpenSecurityPinPad()
    {
        _isPinProcessing = false;
        _securityPinInput = "";
        SecurityPinErrorMessage = "";
        _isSecurityPinModalOpen = true;
        UpdatePinDots();
        // Assigning _isSecurityPinModalOpen directly raises no notification, so the change events
        // are raised here by hand for the bindings to update.
        OnPropertyChanged(nameof(SecurityPinModalVisibility));
        OnPropertyChanged(nameof(SecurityPinErrorMessage));
        OnPropertyChanged(nameof(SecurityPinErrorVisibility));
    }

    /// <summary>
    /// Clears the entered digits on close, so a partial PIN cannot be resumed the next time the pad
    /// opens.
    /// </summary>
    public void CloseSecurityPinPad()
    {
        _isPinProcessing = false;
        _isSecurityPinModalOpen = false;
        _securityPinInput = "";
        SecurityPinErrorMessage = "";
        UpdatePinDots();
        OnPropertyChanged(nameof(SecurityPinModalVisibility));
        OnPropertyChanged(nameof(SecurityPinErrorMessage));
        OnPropertyChanged(nameof(SecurityPinErrorVisibility));
    }

    /// <summary>
    /// True when any overlay is showing, including the create-event, print-quantity and filter-edit
    /// modals.
    /// </summary>
    private bool HasAnyModalOpen =>
        _isSecurityPinModalOpen ||
        _isPhotoLightboxOpen ||
        _isGalleryModalOpen ||
        _isSessionRawPhotosModalOpen ||
        _isQrModalOpen ||
        _isCreateEventModalOpen ||
        _printQuantityModalVisibility == Visibility.Visible ||
        _filterEditModalVisibility == Visibility.Visible;

    /// <summary>
    /// A smaller set used on the guest screens. It leaves out the create-event and filter-edit
    /// modals, so those two do not block the Welcome or Template Selection keys.
    /// </summary>
    private bool HasBlockingGuestModalOpen =>
        _isSecurityPinModalOpen ||
        _isPhotoLightboxOpen ||
        _isGalleryModalOpen ||
        _isSessionRawPhotosModalOpen ||
        _isQrModalOpen ||
        _printQuantityModalVisibility == Visibility.Visible;

    /// <summary>
    /// Moves keyboard focus to the window at once, then again at Input priority once pending input
    /// has been processed, activating the window first if it is inactive. The deferred step acts
    /// only if the active screen is still one of the three guest screens, and all exceptions are
    /// ignored.
    /// </summary>
    private void ClearFocusForKioskScreen()
    {
        try
        {
            System.Windows.Input.Keyboard.Focus(this);
            
            Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
            {
                try
                {
                    if (_activeScreen == WelcomeScreenKey || _activeScreen == TemplateSelectionScreenKey || _activeScreen == BoothScreenKey)
                    {
                        if (!this.IsActive)
                        {
                            this.Activate();
                        }
                        System.Windows.Input.Keyboard.Focus(this);
                    }
                }
                catch { }
            }));
        }
        catch { }
    }

    /// <summary>
    /// Routes one trigger press to whichever wait the capture is in, checked in order: a pending
    /// preview wait completes _previewTriggerTcs, a manual-mode wait completes _manualTriggerTcs,
    /// and otherwise in automatic mode it sets _instantCaptureRequested. When not capturing,
    /// nothing happens, and TrySetResult on an already completed source does not throw.
    /// </summary>
    private void TriggerBoothTabAction()
    {
        if (_isCapturing && _isWaitingForPreviewTrigger)
        {
            _previewTriggerTcs?.TrySetResult(true);
        }
        else if (_isCapturing && _isWaitingForManualTrigger && IsManualMode)
        {
            _manualTriggerTcs?.TrySetResult(true);
        }
        else if (_isCapturing && !_isWaitingForPreviewTrigger && !IsManualMode)
        {
            _instantCaptureRequested = true;
        }
    }

    /// <summary>
    /// Filters every key before the focused control sees it. The checks run in a fixed order and
    /// each handled branch returns, so an earlier branch wins: Escape with both the PIN pad and the
    /// lightbox open closes only the PIN pad.
    /// </summary>
    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        if (TryHandleWelcomeEditorShortcut(e))
        {
            e.Handled = true;
            return;
        }

        // Global raw keyboard filtering to keep system shortcuts from leaking in Kiosk mode
        bool isSensitiveScreen = _activeScreen == WelcomeScreenKey || _activeScreen == TemplateSelectionScreenKey || _activeScreen == BoothScreenKey;
        // The filtering applies on every screen in kiosk mode, and on the three guest screens even
        // outside kiosk mode.
        if (_isKioskMode | isSensitiveScreen)
        {
            // While Alt is held, WPF reports Key.System and puts the real key in SystemKey, so
            // Alt+F4 can only be seen through SystemKey.
            var effectiveKey = e.Key == Key.System ? e.SystemKey : e.Key;
            var modifiers = System.Windows.Input.Keyboard.Modifiers;

            // Block Alt+F4, Alt+Space and the Windows keys
            if ((effectiveKey == Key.F4 && modifiers.HasFlag(ModifierKeys.Alt)) ||
                (effectiveKey == Key.Space && modifiers.HasFlag(ModifierKeys.Alt)) ||
                (effectiveKey == Key.LWin || effectiveKey == Key.RWin))
            {
                e.Handled = true;
                return;
            }
        }

        // Tab key triggers the welcome start or the booth capture action
        if (isSensitiveScreen && e.Key == Key.Tab)
        {
            e.Handled = true;
            // Tab is consumed before the repeat and modifier check, so Shift+Tab or a held Tab
            // still never moves focus between controls here.
            System.Windows.Input.Keyboard.Focus(this);

            // Repeats and presses with modifiers are swallowed without any action, so holding Tab
            // fires a single action.
            if (e.IsRepeat || System.Windows.Input.Keyboard.Modifiers != ModifierKeys.None)
            {
                return;
            }
            if (_activeScreen == WelcomeScreenKey && !HasBlockingGuestModalOpen)
            {
                // When HandleWelcomeFullscreenPreviewExit reports that it handled the press, the
                // session does not start on that same press.
                if (HandleWelcomeFullscreenPreviewExit())
                {
                    return;
                }
                if (!CheckLicense())
                {
                    return;
                }
                SelectedMode = "Chụp ảnh";
                ShowTemplateSelection();
            }
            else if (_activeScreen == BoothScreenKey && !_isSecurityPinModalOpen && !_isPhotoLightboxOpen)
            {
                TriggerBoothTabAction();
            }
            return;
        }

        // Base handling runs only for keys that were not consumed above.
        base.OnPreviewKeyDown(e);

        // Physical Keypad (and Numpad or top-row digits) mapping for Security PIN Modal
        if (_isSecurityPinModalOpen)
        {
            // Top-row and numpad digits map to the same character; any other key gives null and
            // falls through.
            char? digit = e.Key switch
            {
                Key.D0 or Key.NumPad0 => '0',
                Key.D1 or Key.NumPad1 => '1',
                Key.D2 or Key.NumPad2 => '2',
                Key.D3 or Key.NumPad3 => '3',
                Key.D4 or Key.NumPad4 => '4',
                Key.D5 or Key.NumPad5 => '5',
                Key.D6 or Key.NumPad6 => '6',
                Key.D7 or Key.NumPad7 => '7',
                Key.D8 or Key.NumPad8 => '8',
                Key.D9 or Key.NumPad9 => '9',
                _ => null
            };
            if (digit != null)
            {
                e.Handled = true;
                // The returned task is not awaited; the key is marked handled and the method
                // returns.
                ProcessPinDigitAsync(digit.ToString()!);
                return;
            }
            
            if (e.Key == Key.Back || e.Key == Key.Delete)
            {
                e.Handled = true;
                // Backspace and Delete reuse the on-screen button handler, so keyboard and touch
                // go through the same code.
                PinPadBackspace_Click(this, new RoutedEventArgs());
                return;
            }
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                PinPadClose_Click(this, new RoutedEventArgs());
                return;
            }
        }

        // Global overlay modal escape closing
        if (_isPhotoLightboxOpen && e.Key == Key.Escape)
        {
            // The lightbox and the raw-photos and QR modals close by resetting their field and
            // notifying, while the gallery closes through its own handler.
            e.Handled = true;
            _isPhotoLightboxOpen = false;
            OnPropertyChanged(nameof(PhotoLightboxVisibility));
            return;
        }
        if (_isGalleryModalOpen && e.Key == Key.Escape)
        {
            e.Handled = true;
            CloseGalleryModal_Click(this, new RoutedEventArgs());
            return;
        }
        if (_isSessionRawPhotosModalOpen && e.Key == Key.Escape)
        {
            e.Handled = true;
            _isSessionRawPhotosModalOpen = false;
            OnPropertyChanged(nameof(SessionRawPhotosModalVisibility));
            return;
        }
        if (_isQrModalOpen && e.Key == Key.Escape)
        {
            e.Handled = true;
            _isQrModalOpen = false;
            OnPropertyChanged(nameof(QrModalVisibility));
            return;
        }

        // Let focused text inputs keep their keystrokes outside the guest screens
        var focusedElement = !isSensitiveScreen ? System.Windows.Input.Keyboard.FocusedElement as DependencyObject : null;
        // On guest screens focusedElement is kept null, so a focused box there never swallows the
        // navigation keys below. On other screens, any key that reaches a focused PasswordBox or
        // text box stops here.
        bool isTextInput = focusedElement != null && focusedElement is PasswordBox or TextBoxBase or TextBox;
        if (isTextInput)
        {
            return;
        }

        // Standard Welcome screen keyboard controls
        if (_activeScreen == WelcomeScreenKey && !HasBlockingGuestModalOpen)
        {
            // Escape opens the admin PIN pad unless it was used to leave a fullscreen preview.
            // Enter follows the same path as Tab.
            if (System.Windows.Input.Keyboard.Modifiers == ModifierKeys.None && e.Key == Key.Escape)
            {
                e.Handled = true;
                if (e.IsRepeat)
                {
                    return;
                }
                if (HandleWelcomeFullscreenPreviewExit())
                {
                    return;
                }
                OpenSecurityPinPad();
            }
            else if (System.Windows.Input.Keyboard.Modifiers == ModifierKeys.None && e.Key == Key.Enter)
            {
                e.Handled = true;
                if (e.IsRepeat)
                {
                    return;
                }
                if (HandleWelcomeFullscreenPreviewExit())
                {
                    return;
                }
                if (!CheckLicense())
                {
                    return;
                }
                SelectedMode = "Chụp ảnh";
                ShowTemplateSelection();
            }
        }

        // Standard Template Selection screen keyboard controls
        if (_activeScreen == TemplateSelectionScreenKey && !HasBlockingGuestModalOpen)
        {
            // PageUp works like Right and PageDown like Escape, so a remote with only those two
            // buttons can move forward and go back.
            if (System.Windows.Input.Keyboard.Modifiers == ModifierKeys.None && (e.Key == Key.Right || e.Key == Key.PageUp))
            {
                e.Handled = true;
                if (e.IsRepeat)
                {
                    return;
                }
                if (ActiveTemplateCards.Count > 0)
                {
                    // Wraps around at the end: with 4 cards at index 3, (3 + 1) % 4 = 0.
                    var nextIndex = (_currentCarouselIndex + 1) % ActiveTemplateCards.Count;
                    AnimateCarouselToIndex(nextIndex, false);
                }
            }
            else if (System.Windows.Input.Keyboard.Modifiers == ModifierKeys.None && e.Key == Key.Left)
            {
                e.Handled = true;
                if (e.IsRepeat)
                {
                    return;
                }
                if (ActiveTemplateCards.Count > 0)
                {
                    // Adding Count before the modulo keeps the result non-negative: at index 0
                    // with 4 cards, (0 - 1 + 4) % 4 = 3, where C# % alone would give -1.
                    var prevIndex = (_currentCarouselIndex - 1 + ActiveTemplateCards.Count) % ActiveTemplateCards.Count;
                    AnimateCarouselToIndex(prevIndex, false);
                }
            }
            else if (System.Windows.Input.Keyboard.Modifiers == ModifierKeys.None && e.Key == Key.Enter)
            {
                e.Handled = true;
                if (e.IsRepeat)
                {
                    return;
                }
                if (ActiveTemplateCards.Count > 0)
                {
                    // Clamp handles an index left from a longer card list: index 5 with 3 cards
                    // selects card 2. With no cards nothing is selected, but the continue handler
                    // still runs.
                    var targetIndex = Math.Clamp(_currentCarouselIndex, 0, ActiveTemplateCards.Count - 1);
                    SelectedTemplateCard = ActiveTemplateCards[targetIndex];
                }
                ContinueFromTemplateSelection_Click(this, new RoutedEventArgs());
            }
            else if (System.Windows.Input.Keyboard.Modifiers == ModifierKeys.None && (e.Key == Key.Escape || e.Key == Key.PageDown))
            {
                e.Handled = true;
                if (e.IsRepeat)
                {
                    return;
                }
                BackToWelcome_Click(this, new RoutedEventArgs());
            }
        }

        // Standard Booth capture screen keyboard controls
        if (_activeScreen == BoothScreenKey && !_isSecurityPinModalOpen && !_isPhotoLightboxOpen)
        {
            if (System.Windows.Input.Keyboard.Modifiers == ModifierKeys.None && e.Key == Key.PageUp)
            {
                e.Handled = true;
                if (e.IsRepeat)
                {
                    return;
                }
                // PageUp toggles live-view recording only while capturing, with the review actions
                // hidden, no photo selection in progress, and recording enabled on the event.
                // Otherwise the press is consumed and ignored.
                if (_isCapturing && BoothReviewActionsVisibility != Visibility.Visible && !_isPhotoSelecting)
                {
                    // Live View Record / Stop toggle binding
                    if (SelectedEvent?.LiveViewRecordingEnabled == true)
                    {
                        ToggleLiveViewRecord_Click(this, new RoutedEventArgs());
                    }
                }
            }
            else if (System.Windows.Input.Keyboard.Modifiers == ModifierKeys.None && e.Key == Key.PageDown)
            {
                e.Handled = true;
                if (e.IsRepeat)
                {
                    return;
                }
                // PageDown and Escape both go to HandleBoothEscapeKey. PageDown needs no
                // modifiers, while Escape is accepted with any.
                HandleBoothEscapeKey();
            }
            else if (e.Key == Key.Escape)
            {
                e.Handled = true;
                if (e.IsRepeat)
                {
                    return;
                }
                HandleBoothEscapeKey();
            }
        }
    }
}
