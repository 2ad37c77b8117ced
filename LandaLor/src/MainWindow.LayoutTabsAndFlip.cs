/*
 * Holds part of the kiosk main window: layout-settings tab states and search filtering of the
 * frame library, adding a library frame to the selected event, mirroring the photo under review or
 * every photo of the session and then recomposing the framed composite, resolving the guest share
 * link used for print QR codes, and the brushes and visibilities of the printer-settings tabs. The
 * computed properties here are not raised by themselves, so the setters and rebuild helpers must
 * raise them. The flip handlers share _currentSession, _sessionGeneration and _lastCompositePath
 * with the capture flow. They snapshot the session and generation first so that a session replaced
 * during an await is never overwritten by stale results.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Printing;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using Drawing = System.Drawing;
using Drawing2D = System.Drawing.Drawing2D;
using LandaLor.Models;
using LandaLor.Services;

namespace LandaLor;

public partial class MainWindow : Window, INotifyPropertyChanged
{
    #region Adult Layout View Models

    /// <summary>True khi tab Cài đặt layout đang mở "2. Thư viện khung".</summary>
    public bool IsLayoutTab1Selected => _selectedLayoutSettingsTab == 1;

    /// <summary>True khi tab Cài đặt layout đang mở "3. Khung đã chọn".</summary>
    public bool IsLayoutTab2Selected => _selectedLayoutSettingsTab == 2;

    /// <summary>Hiện tab đầu tiên (Tab 0).</summary>
    public Visibility LayoutTab0Visibility =>
        _selectedLayoutSettingsTab == 0 ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>Hiện tab bộ sưu tập khung (Tab 1).</summary>
    public Visibility LayoutTab1Visibility =>
        _selectedLayoutSettingsTab == 1 ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>Hiện tab khung đã chọn (Tab 2).</summary>
    public Visibility LayoutTab2Visibility =>
        _selectedLayoutSettingsTab == 2 ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Starts empty and never becomes null, because the setter turns null into "". This lets the
    /// filter trim it without a null check.
    /// </summary>
    private string _librarySearchText = "";
    /// <summary>Từ khóa tìm kiếm khung trong tab Thư viện khung (Tab 1).</summary>
    public string LibrarySearchText
    {
        get => _librarySearchText;
        set
        {
            // Re-filters only when SetProperty reports a change, so typing the same text again
            // does not rebuild the filtered list.
            if (SetProperty(ref _librarySearchText, value ?? ""))
            {
                RefreshFilteredLibraryTemplateCards();
            }
        }
    }

    /// <summary>Nhãn "N khung đang bật" ở tab Khung đã chọn (Tab 2).</summary>
    public string ActiveTemplateCountBadgeText => ActiveTemplateCards.Count > 0
        ? $"{ActiveTemplateCards.Count} khung đang bật"
        : "Chưa có khung nào";

    /// <summary>Hiện empty-state khi không có khung nào được chọn.</summary>
    public Visibility ActiveTemplatesEmptyVisibility => ActiveTemplateCards.Count == 0
        ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// The clicked element's Tag must be a numeric string, for example "2" to open tab 2. Any other
    /// Tag or a non-numeric string is ignored and the tab stays as it is.
    /// </summary>
    private void SelectLayoutSettingsTab_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: string tag } && int.TryParse(tag, out var index))
        {
            SelectedLayoutSettingsTab = index;
        }
    }

    /// <summary>
    /// Always opens tab 1, the frame library, whatever tab is currently shown.
    /// </summary>
    private void JumpToLayoutPresetsTab_Click(object sender, RoutedEventArgs e)
    {
        SelectedLayoutSettingsTab = 1;
    }

    #endregion

    #region Template Library Management

    /// <summary>Build danh sách lọc cho tab Thư viện khung theo từ khóa tìm kiếm.</summary>
    public void RefreshFilteredLibraryTemplateCards()
    {
        // Clears the list and rebuilds it from TemplateCards on every call, so repeated calls
        // never add a card twice.
        _filteredLibraryTemplateCards.Clear();
        // Trimming means a query of only spaces counts as empty and every non-null card is shown.
        var query = (_librarySearchText ?? "").Trim();
        foreach (var card in TemplateCards)
        {
            if (card == null) continue;
            // A card is kept when the query is empty or when its Name, OutputKind or DetailLabel
            // contains the query, ignoring case. A null field counts as no match. For example, the
            // query "strip" keeps a card whose OutputKind contains "Strip" even when its Name does
            // not.
            if (!string.IsNullOrEmpty(query)
                && !(card.Name?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false)
                && !(card.OutputKind?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false)
                && !(card.DetailLabel?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false))
            {
                continue;
            }

            _filteredLibraryTemplateCards.Add(card);
        }
    }

    /// <summary>Kích hoạt UI cập nhật cho các computed properties sau rebuild.</summary>
    public void NotifyLayoutRedesignStates()
    {
        // The badge text and empty-state visibility are computed from ActiveTemplateCards, so they
        // must be raised after that collection has been rebuilt or the UI shows the old count.
        OnPropertyChanged(nameof(ActiveTemplateCountBadgeText));
        OnPropertyChanged(nameof(ActiveTemplatesEmptyVisibility));
        // Also re-runs the library filter, so the library list follows the current TemplateCards
        // after a rebuild.
        RefreshFilteredLibraryTemplateCards();
    }

    private void AddLibraryCardToEvent_Click(object sender, RoutedEventArgs e)
    {
        // Without a selected event there is nowhere to add the frame, so the organiser is told to
        // choose an event first and nothing changes.
        if (SelectedEvent == null)
        {
            MessageBox.Show("Vui lòng chọn sự kiện trước.", "LANDALOR", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The button's Tag must carry the TemplateCard to add. Any other Tag makes the click do
        // nothing.
        if (sender is not FrameworkElement { Tag: TemplateCard card } || card == null) return;

        var layoutId = card.Template.Id;
        var displayName = card.Name;

        // The frame is only added once per event. Clicking a frame that is already in the event
        // just selects it again and reports that it is there, without saving or pushing.
        if (!SelectedEvent.TemplateIds.Contains(layoutId))
        {
            // Steps run in this order: record the id, save the layout into the event directory,
            // call Touch on the event, then persist all events with SaveEvents.
            SelectedEvent.TemplateIds.Add(layoutId);
            SaveLayoutToEventDirectory(SelectedEvent, card.Template);
            SelectedEvent.Touch();
            SaveEvents();

            // The active cards are rebuilt before selection so the new frame's card exists. The
            // card is matched by template id, ignoring case, and falls back to the library card if
            // no active card matches.
            RebuildActiveTemplateCards();
            SelectedTemplateCard = ActiveTemplateCards.FirstOrDefault(c =>
                string.Equals(c.Template.Id, layoutId, StringComparison.OrdinalIgnoreCase))
                ?? card;
            UpdateActiveTemplateCardSelections();
            StatusText = $"Đã thêm khung '{displayName}' vào sự kiện.";
            // The cloud push runs on a thread-pool task and is not awaited, so the handler returns
            // and updates the screen without waiting for the upload.
            _ = Task.Run(() => ForcePushEventToCloudAsync(SelectedEvent, false));
        }
        else
        {
            SelectedTemplateCard = ActiveTemplateCards.FirstOrDefault(c =>
                string.Equals(c.Template.Id, layoutId, StringComparison.OrdinalIgnoreCase))
                ?? card;
            UpdateActiveTemplateCardSelections();
            StatusText = $"Khung '{displayName}' đã có sẵn trong sự kiện.";
        }
    }

    #endregion

    #region Flip Photo Review

    /// <summary>
    /// Always collapsed, so any control bound to it stays hidden in every state.
    /// </summary>
    public Visibility CapturedPhotoFlipVisibility => Visibility.Collapsed;

    private async void FlipCapturedPhoto_Click(object sender, RoutedEventArgs e)
    {
        // Ignores the click when review is closed, when no photos exist, or while the previous
        // flip task is still running. This stops fast repeated taps from starting overlapping
        // flips.
        if (!_flipReviewOpen || !_flipReviewTask.IsCompleted || Photos.Count == 0)
            return;

        // The task is stored before awaiting so a click arriving during the flip sees it as not
        // completed and is dropped by the guard above.
        _flipReviewTask = FlipReviewAsync();
        await _flipReviewTask;
    }

    private async Task FlipReviewAsync()
    {
        try
        {
            // The last photo in Photos is the one currently under review.
            var photo = Photos[^1];
            // Flipping toggles. When the photo is already mirrored it goes back to
            // _flipOriginalPath instead of mirroring the mirror, so the image is never mirrored
            // twice over.
            var mirrored = !_reviewIsMirrored;
            var mirroredPath = mirrored
                ? await Task.Run(() => CapturedPhotoMirror.Create(_flipOriginalPath))
                : _flipOriginalPath;

            var reviewPath = mirroredPath;
            // When the event has the beauty filter on, the filter is run again on the newly chosen
            // mirrored or original file with the event's intensities and switches. Without this
            // step the mirrored image would lose its retouching.
            if (SelectedEvent?.BeautyFilterEnabled == true)
            {
                reviewPath = await BeautyFilterService.ProcessPhotoAsync(
                    mirroredPath, SelectedEvent.BeautySmoothIntensity, SelectedEvent.BeautyBrightenIntensity, SelectedEvent.BeautyBlemishIntensity,
                    SelectedEvent.BeautySmoothEnabled, SelectedEvent.BeautyBrightenEnabled, SelectedEvent.BeautyBlemishEnabled,
                    SelectedEvent.BeautyContourIntensity, SelectedEvent.BeautyContourEnabled,
                    SelectedEvent.BeautySmileEyesIntensity, SelectedEvent.BeautySmileEyesEnabled,
                    _sessionStore?.OriginalsFullDirectory);
            }

            // Race guard: nếu user đã ra khỏi review trong khi đang xử lý
            // thì không được overwrite state.
            if (!_flipReviewOpen || _isEscRetakeRequested)
                return;

            // Uses the processed file only if it exists on disk and otherwise keeps the plain
            // mirrored path. The preview and capture slot below still use reviewPath.
            photo.FilePath = File.Exists(reviewPath) ? reviewPath : mirroredPath;
            _reviewIsMirrored = mirrored;
            // The bitmap is decoded on a thread-pool task with 1600 passed as the size argument,
            // which keeps the UI thread free during decoding.
            PreviewImage = await Task.Run(() => LoadBitmap(reviewPath, 1600));
            UpdateCaptureSlotCompleted(_flipReviewShot, reviewPath);
        }
        catch (Exception ex)
        {
            // Any failure is only shown in the status bar. If it happens before the photo path is
            // set, the review keeps its previous image and mirror state.
            StatusText = $"Chưa lật được ảnh: {ex.Message}";
        }
    }

    /// <summary>
    /// Does nothing while a session flip or a capture is running, when there are no photos, or when
    /// no session is active.
    /// </summary>
    private async void FlipSessionPhotos_Click(object sender, RoutedEventArgs e)
    {
        if (_isFlippingSessionPhotos || _isCapturing || Photos.Count == 0 || _currentSession == null)
            return;

        // The session and generation are captured now so every check after an await can tell
        // whether a new session started in the meantime.
        _isFlippingSessionPhotos = true;
        var expectedSession = _currentSession;
        var expectedGen = Volatile.Read(ref _sessionGeneration);
        try
        {
            StatusText = "Đang lật toàn bộ ảnh và hoàn thiện lại khung…";

            // Lấy template đúng theo session để đảm bảo bản ghép luôn chuẩn 100%
            TemplateDefinition? sessionTemplate = null;
            // Resolves the session's own template by id, first from Templates and then from
            // TemplateCards. It falls back to SelectedTemplate, so the rebuilt composite uses the
            // layout the photos were taken with.
            if (!string.IsNullOrWhiteSpace(_currentSession.TemplateId))
            {
                sessionTemplate = Templates.FirstOrDefault(t => t.Id == _currentSession.TemplateId)
                               ?? TemplateCards.FirstOrDefault(c => c.Template.Id == _currentSession.TemplateId)?.Template;
            }
            sessionTemplate ??= SelectedTemplate;

            // Compares by reference, so SelectedTemplate is only switched when a different
            // template object was resolved.
            if (sessionTemplate != null && SelectedTemplate != sessionTemplate)
            {
                SelectedTemplate = sessionTemplate;
            }

            // Lật tất cả ảnh song song (1 task mỗi ảnh).
            // Sau đó update model trên MAIN THREAD một lần.
            var flipOps = Photos.Select(async photo =>
            {
                // Each photo is flipped on its own task. The tasks return paths only, and photo
                // models are changed later in one pass on the calling thread.
                var currentPath = photo.FilePath;
                // Lấy base path (tránh lật nhiều lần ghép tên gây lộn xộn)
                string originalPath = currentPath;
                // A file already marked as mirrored is flipped back by finding its unmirrored
                // source. For example, "IMG_01_mirrored_mirrored.png" is stripped to "IMG_01", and
                // then files named "IMG_01.*" without the suffix are looked up in the same folder.
                if (currentPath.EndsWith("_mirrored.png", StringComparison.OrdinalIgnoreCase) ||
                    currentPath.EndsWith("_mirrored.jpg", StringComparison.OrdinalIgnoreCase) ||
                    Path.GetFileNameWithoutExtension(currentPath).EndsWith("_mirrored", StringComparison.OrdinalIgnoreCase))
                {
                    string dir = Path.GetDirectoryName(currentPath) ?? "";
                    string baseName = Path.GetFileNameWithoutExtension(currentPath);
                    // The loop strips every trailing "_mirrored", so names that were mirrored
                    // several times still reduce to one base name.
                    while (baseName.EndsWith("_mirrored", StringComparison.OrdinalIgnoreCase))
                    {
                        baseName = baseName.Substring(0, baseName.Length - "_mirrored".Length);
                    }
                    
                    // Liệt kê tất cả các phiên bản gốc tương ứng
                    var originalCandidates = Directory.GetFiles(dir, baseName + ".*")
                        .Where(f => !Path.GetFileNameWithoutExtension(f).EndsWith("_mirrored", StringComparison.OrdinalIgnoreCase))
                        .ToList();
                        
                    // When several source files exist, a name containing "_retouched_" is taken
                    // first, because OrderByDescending puts true before false. After that a .jpg
                    // is taken before other extensions, so with "IMG_01.png" and "IMG_01.jpg" the
                    // .jpg is chosen.
                    if (originalCandidates.Count > 0)
                    {
                        // Ưu tiên file có _retouched_, sau đó file .jpg
                        originalPath = originalCandidates
                            .OrderByDescending(c => c.Contains("_retouched_", StringComparison.OrdinalIgnoreCase))
                            .ThenBy(c => c.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                            .First();
                    }
                    else
                    {
                        // Nếu không có bản gốc, lật lại chính nó (fallback cho ảnh đã lật 1 lần)
                        originalPath = await Task.Run(() => CapturedPhotoMirror.Create(currentPath));
                    }
                }
                else
                {
                    // Bản gốc: kiểm tra xem có tồn tại bản đã qua làm đẹp không
                    string beautifiedPath = BeautyFilterService.GetProcessedOrOriginal(currentPath);
                    // For an unmirrored photo, the beauty-processed version is mirrored when it
                    // exists and differs from the current file, so the retouching carries over to
                    // the flipped image.
                    string pathToMirror = File.Exists(beautifiedPath) && !string.Equals(beautifiedPath, currentPath, StringComparison.OrdinalIgnoreCase) 
                        ? beautifiedPath 
                        : currentPath;
                        
                    originalPath = await Task.Run(() => CapturedPhotoMirror.Create(pathToMirror));
                }

                // Returns the photo with its old and new paths so the old-to-new map can be built
                // after all tasks finish.
                return (photo: photo, currentPath, originalPath);
            }).ToList();

            // Waits for all flips together. If any flip throws, the exception goes to the catch
            // below before any model has been changed.
            var flipResults = await Task.WhenAll(flipOps);
            if (!ReferenceEquals(expectedSession, _currentSession)
                || Volatile.Read(ref _sessionGeneration) != expectedGen)
                return;

            // Cập nhật tất cả FilePath trên UI-thread (fast — chỉ set property)
            var flipMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Builds a map from old path to new path, ignoring case. The map is then used to remap
            // thumbnails, slot assignments and session paths. If the same old path appears twice,
            // the later result wins.
            foreach (var (photo, oldPath, newPath) in flipResults)
            {
                flipMap[oldPath] = newPath;
                photo.FilePath = newPath;
            }

            // Cập nhật danh sách ảnh trong Slot Assignment popup
            if (AvailablePhotoThumbnails.Count > 0)
            {
                foreach (var thumb in AvailablePhotoThumbnails)
                {
                    if (!string.IsNullOrEmpty(thumb.FilePath) &&
                        flipMap.TryGetValue(thumb.FilePath, out var newPath))
                    {
                        thumb.FilePath = newPath;
                        // A failed thumbnail reload is ignored. The path is still updated, so the
                        // old thumbnail stays on screen.
                        try { thumb.Thumbnail = LoadBitmap(newPath, 400); } catch { }
                    }
                }
            }

            // Re-crop các slot đang được gán trong Slot Assignment popup (nếu mở)
            if (PhotoSelectionSlots.Count > 0)
            {
                foreach (var slot in PhotoSelectionSlots)
                {
                    if (!string.IsNullOrEmpty(slot.AssignedPhotoPath) &&
                        flipMap.TryGetValue(slot.AssignedPhotoPath, out var newSlotPath))
                    {
                        slot.AssignedPhotoPath = newSlotPath;
                        try
                        {
                            var sourceBitmap = LoadBitmap(newSlotPath, 400);
                            // Re-crops the flipped image to the slot. If cropping fails the
                            // uncropped bitmap is shown, and if that also fails the slot keeps its
                            // previous picture.
                            slot.CroppedPhoto = TemplateComposer.CropToSlot(sourceBitmap, slot.Slot);
                        }
                        catch
                        {
                            try { slot.CroppedPhoto = LoadBitmap(newSlotPath, 400); } catch { }
                        }
                    }
                }
            }

            // Xóa _lastCompositePath để yêu cầu compose lại
            _lastCompositePath = null;

            // Cập nhật danh sách đường dẫn trong session record để lưu trữ chuẩn xác
            if (_currentSession != null)
            {
                // Both composite paths are cleared so the forced compose below cannot reuse the
                // composite made from unflipped photos.
                _currentSession.CompositePath = null; // Invalidate cache
                
                // Session paths are remapped in their saved order, and paths that are not in the
                // flip map are kept unchanged. A session without paths takes the current Photos
                // order instead.
                if (_currentSession.PhotoPaths != null && _currentSession.PhotoPaths.Count > 0)
                {
                    var updatedPaths = new List<string>();
                    foreach (var oldSessionPath in _currentSession.PhotoPaths)
                    {
                        if (flipMap.TryGetValue(oldSessionPath, out var newSessionPath))
                        {
                            updatedPaths.Add(newSessionPath);
                        }
                        else
                        {
                            updatedPaths.Add(oldSessionPath);
                        }
                    }
                    _currentSession.PhotoPaths = updatedPaths;
                }
                else
                {
                    _currentSession.PhotoPaths = Photos.Select(p => p.FilePath).ToList();
                }
                
                if (sessionTemplate != null)
                {
                    _currentSession.TemplateId = sessionTemplate.Id;
                }
            }

            // Tái ghép bản ghép (composite) với danh sách ảnh theo thứ tự 1..N — xếp đăng ký của popup
            List<string> orderedForCompose;
            // Chooses the compose order. When every popup slot is filled, slot-number order is
            // used, so slots 2 and 1 holding B and A give [A, B]. Otherwise the saved session
            // order is used, and if there is none, the Photos order.
            if (PhotoSelectionSlots.Count > 0 && PhotoSelectionSlots.All(s => s.IsFilled))
            {
                orderedForCompose = PhotoSelectionSlots
                    .OrderBy(s => s.SlotNumber)
                    .Select(s => s.AssignedPhotoPath)
                    .ToList();
            }
            else if (_currentSession?.PhotoPaths is { Count: > 0 } sessionPaths)
            {
                // Ưu tiên thứ tự chụp/phiên lưu (tránh lệch khi popup ghép chỉ có một phần slot)
                orderedForCompose = sessionPaths.ToList();
            }
            else
            {
                orderedForCompose = Photos.Select(p => p.FilePath).ToList();
            }
            // Composing finishes before the stale-session checks, so the rebuilt composite is
            // written even if the session has changed in the meantime.
            await ComposeCurrentSession(orderedForCompose, sessionTemplate, forceRebuild: true);

            // Đảm bảo vẫn còn cùng session + generation.
            if (!ReferenceEquals(expectedSession, _currentSession))
                return;
            // Together with the check above, this stops the method if the session object was
            // replaced or the generation moved on during the compose. That way a stale composite
            // never reaches the preview.
            if (Volatile.Read(ref _sessionGeneration) != expectedGen)
                return;

            _isFilterSelecting = false;

            if (!string.IsNullOrEmpty(_lastCompositePath) && File.Exists(_lastCompositePath))
            {
                // The path is copied because _lastCompositePath may change while the bitmap loads
                // on another thread.
                var compPathSnap = _lastCompositePath;
                var bitmap = await Task.Run(() => LoadBitmap(compPathSnap, 1600));
                // Checked again after the load, because a new session may have started while the
                // bitmap was decoding.
                if (!ReferenceEquals(expectedSession, _currentSession))
                    return;
                if (Volatile.Read(ref _sessionGeneration) != expectedGen)
                    return;
                PreviewImage = bitmap;
            }

            // Raises the review and sharing properties so the booth leaves filter selection and
            // shows the review actions for the flipped composite.
            ApplyCurrentPhotoEffect();
            OnPropertyChanged(nameof(PreviewImage));
            OnPropertyChanged(nameof(PrintModalPreviewImage));
            OnPropertyChanged(nameof(IsFilterSelecting));
            OnPropertyChanged(nameof(BoothFilterSelectionVisibility));
            OnPropertyChanged(nameof(BoothReviewActionsVisibility));
            NotifyLiveSharingVisibilities();

            StatusText = "Đã lật toàn bộ ảnh và cập nhật bản ghép thành công.";
        }
        catch (Exception ex)
        {
            StatusText = $"Chưa thể lật ảnh: {ex.Message}";
        }
        finally
        {
            // Always clears the busy flag, even after an exception, so later flip clicks are
            // accepted. The UI state is only restored when the same session and generation are
            // still current.
            _isFlippingSessionPhotos = false;
            if (ReferenceEquals(expectedSession, _currentSession)
                && Volatile.Read(ref _sessionGeneration) == expectedGen)
            {
                _isFilterSelecting = false;
                // If no preview was set, for example after an exception, it falls back to loading
                // the last composite. A load failure is ignored here.
                if (PreviewImage == null && !string.IsNullOrEmpty(_lastCompositePath) && File.Exists(_lastCompositePath))
                {
                    try { PreviewImage = LoadBitmap(_lastCompositePath, 1600); } catch { }
                }
                OnPropertyChanged(nameof(IsFilterSelecting));
                OnPropertyChanged(nameof(BoothFilterSelectionVisibility));
                OnPropertyChanged(nameof(BoothReviewActionsVisibility));
                NotifyLiveSharingVisibilities();
            }
        }
    }

    #endregion

    #region Printer Glass Redesign UI State

    private void ShowNonBlockingWarning(string message, string title)
    {
        // In kiosk mode or when the window is topmost, a modal message box would block the booth.
        // The warning is shown instead as a single-line status and camera notice, with its
        // newlines turned into spaces.
        if (_isKioskMode || Topmost)
        {
            StatusText = message.Replace("\n", " ");
            ShowCameraNotice(message.Replace("\n", " "), isWarning: true);
        }
        else
        {
            MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private string? ResolvePrintOnlyQrPayload(string? compositeFilePath, LandaLor.Models.SessionRecord? explicitSession = null)
    {
        // Returns null when the selected event turns PrintOnlyQrCode off. With no event selected
        // the lookup continues.
        if (!(SelectedEvent?.PrintOnlyQrCode ?? true)) return null;

        // Session lookup order is: the explicit session, then the current session if the file
        // matches its composite or the last composite, then the first stored session matching by
        // full path, by file name, or by a file name that contains its session id.
        var session = explicitSession;
        if (session == null && !string.IsNullOrWhiteSpace(compositeFilePath))
        {
            if (_currentSession != null &&
                (string.Equals(_currentSession.CompositePath, compositeFilePath, StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(_lastCompositePath, compositeFilePath, StringComparison.OrdinalIgnoreCase)))
            {
                session = _currentSession;
            }
            else
            {
                var fn = Path.GetFileName(compositeFilePath);
                session = _sessionStore?.GetSessions()?.FirstOrDefault(x =>
                    string.Equals(x.CompositePath, compositeFilePath, StringComparison.OrdinalIgnoreCase) ||
                    (!string.IsNullOrWhiteSpace(x.CompositePath) && string.Equals(Path.GetFileName(x.CompositePath), fn, StringComparison.OrdinalIgnoreCase)) ||
                    (!string.IsNullOrWhiteSpace(x.SessionId) && fn.Contains(x.SessionId, StringComparison.OrdinalIgnoreCase)));
            }
        }

        // The event id is taken from the session when it has one, else from the selected event.
        // Without both an event id and a session id no link is produced.
        var eventId = !string.IsNullOrWhiteSpace(session?.EventId) ? session!.EventId : SelectedEvent?.Id;
        var sessionIdForUrl = session?.SessionId;
        if (string.IsNullOrWhiteSpace(eventId) || string.IsNullOrWhiteSpace(sessionIdForUrl)) return null;

        // The guest link itself is built by the cloud sync service from the two ids.
        return _cloudSyncService.GetGuestShareUrl(eventId!, sessionIdForUrl!);
    }

    #endregion

    #region Print Printing and Quantity Helpers

    private void CancelPrintModal_Click(object sender, RoutedEventArgs e)
    {
        // Clears all pending print state so the next opening of the print modal does not reuse
        // this file, raw-photo flag or rotation. The preview is raised before the modal is hidden.
        _pendingGalleryPrintFilePath = null;
        _isPendingPrintRawPhoto = false;
        _pendingGalleryPrintManualRotation = 0;
        OnPropertyChanged(nameof(PrintModalPreviewImage));
        PrintQuantityModalVisibility = Visibility.Collapsed;
    }

    public ObservableCollection<string> InstalledWindowsPrinters => _installedWindowsPrinters;

    /// <summary>
    /// Index of the printer-settings sub-tab. Values 0, 1 and 2 each light up one tab, and any
    /// other value leaves all three hidden.
    /// </summary>
    private int _selectedPrinterSubTabIndex = 0;
    public int SelectedPrinterSubTabIndex
    {
        get => _selectedPrinterSubTabIndex;
        set
        {
            // Every visibility and brush below is computed from this index, so all twelve must be
            // raised when it changes. Opening tab 2 also refreshes the print color preview.
            if (SetProperty(ref _selectedPrinterSubTabIndex, value))
            {
                OnPropertyChanged(nameof(PrinterSubTab0Visibility));
                OnPropertyChanged(nameof(PrinterSubTab1Visibility));
                OnPropertyChanged(nameof(PrinterSubTab2Visibility));
                OnPropertyChanged(nameof(PrinterSubTab0Bg));
                OnPropertyChanged(nameof(PrinterSubTab1Bg));
                OnPropertyChanged(nameof(PrinterSubTab2Bg));
                OnPropertyChanged(nameof(PrinterSubTab0Border));
                OnPropertyChanged(nameof(PrinterSubTab1Border));
                OnPropertyChanged(nameof(PrinterSubTab2Border));
                OnPropertyChanged(nameof(PrinterSubTab0Fg));
                OnPropertyChanged(nameof(PrinterSubTab1Fg));
                OnPropertyChanged(nameof(PrinterSubTab2Fg));

                if (value == 2)
                {
                    RefreshPrintColorPreview();
                }
            }
        }
    }

    public Visibility PrinterSubTab0Visibility => SelectedPrinterSubTabIndex == 0 ? Visibility.Visible : Visibility.Collapsed;
    public Visibility PrinterSubTab1Visibility => SelectedPrinterSubTabIndex == 1 ? Visibility.Visible : Visibility.Collapsed;
    public Visibility PrinterSubTab2Visibility => SelectedPrinterSubTabIndex == 2 ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// A frozen brush cannot be changed afterwards and can be shared across threads and bindings.
    /// </summary>
    private static SolidColorBrush CreateFrozenBrush(System.Windows.Media.Color c)
    {
        var b = new SolidColorBrush(c);
        b.Freeze();
        return b;
    }

    /// <summary>
    /// The selected sub-tab gets the active glass background and the others stay transparent. The
    /// border and foreground sets below follow the same rule.
    /// </summary>
    public Brush PrinterSubTab0Bg => SelectedPrinterSubTabIndex == 0 ? PrintGlassTabActiveBg : Brushes.Transparent;
    public Brush PrinterSubTab1Bg => SelectedPrinterSubTabIndex == 1 ? PrintGlassTabActiveBg : Brushes.Transparent;
    public Brush PrinterSubTab2Bg => SelectedPrinterSubTabIndex == 2 ? PrintGlassTabActiveBg : Brushes.Transparent;

    public Brush PrinterSubTab0Border => SelectedPrinterSubTabIndex == 0 ? PrintGlassTabActiveBorder : Brushes.Transparent;
    public Brush PrinterSubTab1Border => SelectedPrinterSubTabIndex == 1 ? PrintGlassTabActiveBorder : Brushes.Transparent;
    public Brush PrinterSubTab2Border => SelectedPrinterSubTabIndex == 2 ? PrintGlassTabActiveBorder : Brushes.Transparent;

    public Brush PrinterSubTab0Fg => SelectedPrinterSubTabIndex == 0 ? PrintGlassTabActiveFg : PrintGlassTabInactiveFg;
    public Brush PrinterSubTab1Fg => SelectedPrinterSubTabIndex == 1 ? PrintGlassTabActiveFg : PrintGlassTabInactiveFg;
    public Brush PrinterSubTab2Fg => SelectedPrinterSubTabIndex == 2 ? PrintGlassTabActiveFg : PrintGlassTabInactiveFg;

    /// <summary>
    /// Printer card styling depends on SelectedPrinterTabIndex, where 0 is the first printer and 1
    /// the second. Any other value shows both cards as idle.
    /// </summary>
    public Brush Printer1CardBg => SelectedPrinterTabIndex == 0 ? PrintHeroSelectedBg : PrintHeroIdleBg;
    public Brush Printer2CardBg => SelectedPrinterTabIndex == 1 ? PrintHeroSelectedBg : PrintHeroIdleBg;

    public Brush Printer1CardBorder => SelectedPrinterTabIndex == 0 ? PrintHeroSelectedBorder : PrintHeroIdleBorder;
    public Brush Printer2CardBorder => SelectedPrinterTabIndex == 1 ? PrintHeroSelectedBorder : PrintHeroIdleBorder;

    /// <summary>
    /// The selected card's border is 2 thick and the idle card's border is 1.
    /// </summary>
    public Thickness Printer1CardBorderThickness => SelectedPrinterTabIndex == 0 ? new Thickness(2) : new Thickness(1);
    public Thickness Printer2CardBorderThickness => SelectedPrinterTabIndex == 1 ? new Thickness(2) : new Thickness(1);

    public Brush Printer1NumBadgeBg => SelectedPrinterTabIndex == 0 ? PrintBadgeSelectedBg : PrintBadgeIdleBg;
    public Brush Printer2NumBadgeBg => SelectedPrinterTabIndex == 1 ? PrintBadgeSelectedBg : PrintBadgeIdleBg;

    public Brush Printer1NumBadgeFg => SelectedPrinterTabIndex == 0 ? Brushes.White : PrintBadgeIdleFg;
    public Brush Printer2NumBadgeFg => SelectedPrinterTabIndex == 1 ? Brushes.White : PrintBadgeIdleFg;

    /// <summary>
    /// Shows the profile's display name only when the selected profile reports IsConfigured.
    /// Otherwise, including when no profile is selected, it shows the "not chosen" text.
    /// </summary>
    public string Printer1HeroName => SelectedDnpProfile?.IsConfigured == true 
        ? SelectedDnpProfile.DisplayName 
        : "Chưa chọn máy in chính";

    #endregion
}
