/*
 * Handles the booth window's capture-session controls, manual photo management and frame-template
 * editing. The end, restart and cancel handlers stop or abort the camera, reset session state and
 * switch screens. A retake request from the camera thread is handed to the UI thread, which may
 * also discard the previous shot. Test capture, import, replace and remove operate on the Photos
 * collection and on session files named orig_{SessionId}_shot{N}. The template designer fills
 * CustomSlots from print-size and layout presets, and event packages are imported from a zip
 * archive under fresh template ids.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Printing;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Ink;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Drawing.Printing;
using LandaLor.Models;
using LandaLor.Services;
using Microsoft.Win32;
using WPFPoint = System.Windows.Point;
using WPFShapes = System.Windows.Shapes;

namespace LandaLor;

public partial class MainWindow : Window, INotifyPropertyChanged
{
    private void EndCaptureSession_Click(object sender, RoutedEventArgs e)
    {
        // Live-view recording and the bridge capture are stopped first, so no further frames or
        // shots arrive while the session is being torn down.
        StopLiveViewRecordingAndSaveAsync();
        NativeSonyCameraBridge.AbortCapture();
        // The prepared capture is cancelled on a background task only when no capture workflow is
        // running; errors are swallowed so the button always completes.
        if (!_captureWorkflowActive)
            _ = Task.Run(async () => { try { await _camera.CancelPreparedCaptureAsync(); } catch { } });
        LiveViewImage = null;
        // While a capture is running, teardown is left to that workflow: it is signalled through
        // the exit flag, the cancellation token and both trigger sources. Otherwise the booth
        // returns to the welcome screen at once.
        if (_isCapturing)
        {
            _exitCaptureRequested = true;
            _captureCancellation?.Cancel();
            _previewTriggerTcs?.TrySetCanceled();
            _manualTriggerTcs?.TrySetCanceled();
            StatusText = "Đang kết thúc phiên chụp…";
        }
        else
        {
            CancelBoothAndReturnToWelcome();
        }
    }

    private async void RestartBoothCapture_Click(object sender, RoutedEventArgs e)
    {
        if (!CheckLicense()) return;
        // Any in-progress capture, preparation, photo flip or filter finish blocks a restart,
        // which prevents two workflows from starting at the same time.
        if (_isCapturing || _captureWorkflowActive || _isPreparingBooth || _isFlippingSessionPhotos ||
            Volatile.Read(ref _isFinishingFilterSelection) != 0)
            return;

        // The template is resolved through a chain of fallbacks: first the session's TemplateId is
        // looked up in Templates, then in TemplateCards, ignoring case; after that the selected
        // card's template is tried.
        if (SelectedTemplate == null)
        {
            if (!string.IsNullOrWhiteSpace(_currentSession?.TemplateId))
            {
                SelectedTemplate = Templates.FirstOrDefault(t =>
                    string.Equals(t.Id, _currentSession.TemplateId, StringComparison.OrdinalIgnoreCase))
                    ?? TemplateCards.FirstOrDefault(c => string.Equals(c.Template?.Id, _currentSession.TemplateId,
                        StringComparison.OrdinalIgnoreCase))?.Template;
            }
        }

        if (SelectedTemplate == null)
        {
            if (SelectedTemplateCard?.Template != null)
                SelectedTemplate = SelectedTemplateCard.Template;
        }

        if (SelectedTemplate == null)
        {
            ShowCameraNotice("Không tìm thấy khung ảnh hiện tại để chụp lại.");
            return;
        }

        // The flag is set before the first await so repeated clicks hit the guard above; the
        // finally block always clears it, even on an early return.
        _isPreparingBooth = true;
        try
        {
            // The template card is kept: the restart captures again into SelectedTemplate, which
            // clearing the card would null.
            ResetBoothSessionState(clearTemplateCard: false);
            WorkflowStage = "";
            WorkflowStageDetail = "";
            _capturePresentation.ShowLive();
            if (_activeScreen != BoothScreenKey)
                SetActiveScreen(BoothScreenKey, true);
            NotifyLiveSharingVisibilities();
            // Live view is started only after the background live view has fully stopped, so the
            // two never run on the camera together.
            await _backgroundLiveViewStop!;

            bool cameraReady;
            // A connected camera gets a direct live-view start. If that start throws, or no camera
            // is connected, EnsureSonyLiveViewForBoothAsync decides whether the booth can
            // continue.
            if ((ReferenceEquals(_camera, _sonyCamera) && _sonyCamera.IsConnected)
                || (ReferenceEquals(_camera, _webcamCamera) && _webcamCamera.IsConnected))
            {
                try
                {
                    await _camera.StartLiveViewAsync();
                    cameraReady = true;
                }
                catch
                {
                    cameraReady = await EnsureSonyLiveViewForBoothAsync(false);
                }
            }
            else
            {
                cameraReady = await EnsureSonyLiveViewForBoothAsync(false);
            }

            if (!cameraReady)
            {
                ShowCameraNotice("Máy ảnh chưa sẵn sàng để chụp lại. Vui lòng kiểm tra kết nối camera.");
                return;
            }

            // Live view was started just above, so the workflow does not start it again.
            await RunSmartCaptureWorkflowAsync(liveViewPrepared: true);
        }
        catch (Exception ex)
        {
            ShowCameraNotice($"Không thể bắt đầu chụp lại: {ex.Message}");
        }
        finally
        {
            _isPreparingBooth = false;
        }
    }

    /// <summary>Hủy lượt chụp hiện tại nhưng vẫn giữ template để chụp lại.</summary>
    private void CancelBoothAndReturnToTemplates()
    {
        NativeSonyCameraBridge.AbortCapture();
        // As in EndCaptureSession_Click, the background cancel of the prepared capture runs only
        // when no workflow is active.
        if (!_captureWorkflowActive)
            _ = Task.Run(async () => { try { await _camera.CancelPreparedCaptureAsync(); } catch { } });
        // clearTemplateCard is false, so the guest keeps their mode and template and can choose
        // again on the template screen.
        ResetBoothSessionState(clearTemplateCard: false);
        SetActiveScreen(TemplateSelectionScreenKey, false);
        ClearFocusForKioskScreen();
        WorkflowStage = "Chọn khung ảnh";
        WorkflowStageDetail = "Đã hủy lượt chụp. Chọn layout để bắt đầu lại.";
        StatusText = "Đã hủy lượt chụp và quay về màn chọn khung.";
        NotifyLiveSharingVisibilities();
    }

    private void CancelBoothAndReturnToWelcome()
    {
        NativeSonyCameraBridge.AbortCapture();
        if (!_captureWorkflowActive)
            _ = Task.Run(async () => { try { await _camera.CancelPreparedCaptureAsync(); } catch { } });
        // This path resets everything, including the template card, for the next guest.
        ResetBoothSessionState(clearTemplateCard: true);
        SetActiveScreen(WelcomeScreenKey, false);
        WorkflowStage = "Chạm để bắt đầu";
        WorkflowStageDetail = "Màn chờ đã sẵn sàng cho khách tiếp theo.";
        NotifyLiveSharingVisibilities();
    }

    /// <summary>Truyền yêu cầu chụp lại từ thread camera sang UI thread.</summary>
    private int HandleEscRewind(int shotNumber, int totalShots)
    {
        // The camera thread calls in here. Dispatcher.Invoke runs the same method on the UI thread
        // and returns its shot number to the caller.
        if (!Dispatcher.CheckAccess())
            return Dispatcher.Invoke(() => HandleEscRewind(shotNumber, totalShots));

        // Invalidate any in-flight capture from the old shot attempt.
        Interlocked.Increment(ref _shotAttemptGeneration);
        // Pending retake, countdown and manual-trigger states are cleared before live view is
        // shown again, so the new attempt starts from a clean slate.
        _isEscRetakeRequested = false;
        CountdownText = "";
        _isWaitingForManualTrigger = false;
        SetCapturing(true);
        OnPropertyChanged(nameof(BoothManualCapturePromptVisibility));

        ClearLiveViewBuffers();
        _capturePresentation.ShowLive();

        PreviewImage = null;
        OnPropertyChanged(nameof(PreviewImage));
        OnPropertyChanged(nameof(LiveViewDisplayVisibility));
        OnPropertyChanged(nameof(IntermediateCapturePreviewVisibility));
        OnPropertyChanged(nameof(LiveViewMaskVisibility));

        // Nhảy về là trường hợp đặc biệt: đang chụp tấm 2 mà muốn quay về
        // chụp lại tấm 1, bỏ luôn tấm 1 cũ.
        if (_isRewindPreviousShot && shotNumber > 1)
        {
            _isRewindPreviousShot = false;

            int oldShotNumber = shotNumber - 1;
            // The Count check skips the removal when the earlier shot was never added. The slots
            // are still reset and the earlier number is returned.
            if (Photos.Count >= oldShotNumber)
            {
                PhotoCapture oldPhoto = Photos[oldShotNumber - 1];
                Photos.RemoveAt(oldShotNumber - 1);

                try
                {
                    if (File.Exists(oldPhoto.FilePath))
                        File.Delete(oldPhoto.FilePath);

                    // The processed copy is deleted only when it is a separate file from the
                    // original; otherwise the original would be deleted twice.
                    string processedPath = BeautyFilterService.GetProcessedOrOriginal(oldPhoto.FilePath);
                    if (!string.Equals(processedPath, oldPhoto.FilePath, StringComparison.OrdinalIgnoreCase) &&
                        File.Exists(processedPath))
                        File.Delete(processedPath);
                    DeleteMirroredRawSiblings(oldPhoto.FilePath, oldShotNumber);
                }
                catch
                {
                    // Không để lỗi xóa file làm dừng workflow chụp lại.
                }

                // The event's photo counter is lowered only when it is above zero, so it never
                // goes negative, and the event list is saved at once.
                if (SelectedEvent is not null && SelectedEvent.PhotoCount > 0)
                {
                    SelectedEvent.PhotoCount -= 1;
                    SaveEvents();
                }

                OnPropertyChanged(nameof(CaptureProgress));
            }

            ResetCaptureSlot(shotNumber);
            ResetCaptureSlot(oldShotNumber);
            UpdateLiveViewMask(oldShotNumber, force: true);
            UpdateCaptureSlotActive(oldShotNumber);
            RefreshCaptureSlotProperties();
            NotifyLiveSharingVisibilities();

            StatusText = $"Đã hủy tấm {oldShotNumber}. Đang chuẩn bị chụp lại tấm {oldShotNumber}/{totalShots}...";
            WorkflowStage = "Chụp lại";
            WorkflowStageDetail = StatusText;
            _currentShotIndex = oldShotNumber;
            return oldShotNumber;
        }

        // A plain retake repeats the same shot: only its slot and mask are cleared, and the number
        // passed in is returned unchanged.
        _isRewindPreviousShot = false;
        ResetCaptureSlot(shotNumber);
        UpdateLiveViewMask(shotNumber, force: true);
        UpdateCaptureSlotActive(shotNumber);
        RefreshCaptureSlotProperties();
        NotifyLiveSharingVisibilities();

        StatusText = $"Chuẩn bị chụp lại tấm {shotNumber}/{totalShots}.";
        WorkflowStage = "Chụp lại";
        WorkflowStageDetail = StatusText;
        _currentShotIndex = shotNumber;
        return shotNumber;
    }

    private async void MockCapture_Click(object sender, RoutedEventArgs e)
    {
        if (!CheckLicense()) return;
        try
        {
            EnsureSession();
            // The mock camera is refused, so a test shot always comes from a real connected
            // camera.
            if (ReferenceEquals(_camera, _mockCamera)) throw new InvalidOperationException("Chưa kết nối máy ảnh. Hãy bật Xem live view trước khi chụp.");
            AnnounceCaptureCameraMode();
            // The shot number is the next position after the photos already taken, skipping any
            // number whose file a remaining photo still uses. For example,
            // with two photos the next shot is 3.
            int shotNumber = GetFreeShotNumber();
            string rawDir = _sessionStore.OriginalsRawDirectory;
            string originalPath = await _camera.CaptureAsync(rawDir, shotNumber);

            // Đổi tên ảnh sang định dạng đã lưu session: orig_{sessionId}_shot{N}.png/jpg
            string ext = Path.GetExtension(originalPath);
            if (string.IsNullOrEmpty(ext)) ext = ".png";
            // The camera's file is renamed to orig_{SessionId}_shot{N} with its own extension,
            // falling back to .png. Any existing file with that name is replaced. If the move
            // fails, originalPath still points to the camera's file and the copy below uses it.
            string rawPath = Path.Combine(_sessionStore.OriginalsRawDirectory, $"orig_{_currentSession!.SessionId}_shot{shotNumber}{ext}");
            if (!string.Equals(originalPath, rawPath, StringComparison.OrdinalIgnoreCase))
            {
                try { if (File.Exists(rawPath)) File.Delete(rawPath); File.Move(originalPath, rawPath); originalPath = rawPath; }
                catch { }
            }
            // A second copy with the same name goes into the full-originals folder. That copy is
            // the one added to Photos and previewed.
            string fullPath = Path.Combine(_sessionStore.OriginalsFullDirectory, $"orig_{_currentSession.SessionId}_shot{shotNumber}{ext}");
            try { File.Copy(originalPath, fullPath, true); } catch { }

            AddPhoto(fullPath);
            PreviewImage = LoadBitmap(fullPath, decodePixelWidth: 1600);
            WorkflowStage = "Đã chụp";
            WorkflowStageDetail = "Xem lại tấm này hoặc chụp tiếp.";
            StatusText = $"Đã chụp thử tấm {shotNumber}.";
        }
        catch (Exception ex)
        {
            ShowError(ex);
        }
    }

    private void ImportPhotos_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            EnsureSession();
            var dialog = new OpenFileDialog
            {
                Title = "Chọn ảnh thử",
                Filter = "Ảnh|*.jpg;*.jpeg;*.png;*.bmp;*.tif;*.tiff",
                Multiselect = true
            };
            if (dialog.ShowDialog(this) != true) return;
            // Each file gets the next free shot number, recomputed on every pass, and is
            // copied under that name into both the raw and full folders. Copy failures are
            // ignored, and the full path is added either way.
            foreach (string file in dialog.FileNames)
            {
                int shotNumber = GetFreeShotNumber();
                string ext = Path.GetExtension(file);
                // A file without an extension is stored as .jpg.
                if (string.IsNullOrEmpty(ext)) ext = ".jpg";
                string rawPath = Path.Combine(_sessionStore.OriginalsRawDirectory, $"orig_{_currentSession!.SessionId}_shot{shotNumber}{ext}");
                string fullPath = Path.Combine(_sessionStore.OriginalsFullDirectory, $"orig_{_currentSession.SessionId}_shot{shotNumber}{ext}");
                try { File.Copy(file, rawPath, true); } catch { }
                try { File.Copy(file, fullPath, true); } catch { }
                AddPhoto(fullPath);
            }
            WorkflowStage = "Xem lại";
            WorkflowStageDetail = "Ảnh vừa nhập đã sẵn sàng để test chụp lại/ghép khung.";
            StatusText = $"Đã nhập {dialog.FileNames.Length} ảnh.";
        }
        catch (Exception ex)
        {
            ShowError(ex);
        }
    }

    private async void ComposePreview_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await ComposeCurrentSession();
            WorkflowStage = "Xem bản ghép";
            WorkflowStageDetail = "Khung cuối đã được ghép. Có thể in hoặc duyệt để chia sẻ.";
        }
        catch (Exception ex)
        {
            ShowError(ex);
        }
    }

    private void RetakeSelected_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (SelectedPhoto is null)
            {
                MessageBox.Show("Chọn một tấm ảnh để chụp/thay lại.");
                return;
            }
            var dialog = new OpenFileDialog
            {
                Title = "Chọn ảnh thay thế",
                Filter = "Ảnh|*.jpg;*.jpeg;*.png;*.bmp;*.tif;*.tiff"
            };
            if (dialog.ShowDialog(this) != true) return;
            // The replacement overwrites the photo's file in place, so the photo keeps its index
            // and path; only the thumbnail is reloaded.
            File.Copy(dialog.FileName, SelectedPhoto.FilePath, true);
            int shotNumber = SelectedPhoto.Index;
            SelectedPhoto.RefreshThumbnail();
            // The preview is cleared because it may show the replaced image; the frame composite
            // has to be rebuilt by the user.
            PreviewImage = null;
            WorkflowStage = "Xem lại";
            WorkflowStageDetail = "Đã thay ảnh. Ghép khung lại để xem bản mới.";
            StatusText = $"Đã thay tấm {shotNumber}. Hãy ghép khung lại.";
        }
        catch (Exception ex)
        {
            ShowError(ex);
        }
    }

    private void RemoveSelected_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedPhoto is null) return;
        // Only the list entry is removed; its files on disk are left untouched. ReindexPhotos then
        // renumbers the remaining photos.
        Photos.Remove(SelectedPhoto);
        ReindexPhotos();
        OnPropertyChanged(nameof(CaptureProgress));
        WorkflowStage = "Xem lại";
        WorkflowStageDetail = "Đã bỏ ảnh. Nếu khung còn thiếu, hãy chụp hoặc nhập thêm ảnh.";
        StatusText = "Đã bỏ ảnh.";
    }

    private void SelectPhotoEffect_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button button && button.Tag is PhotoEffectDefinition effect)
            SelectedPhotoEffect = effect;
    }

    private void ApplyTemplateSizePreset(string preset)
    {
        // A preset beginning with "Theo file" takes its size from the custom frame image and
        // guesses the output kind from its aspect ratio. If there is no such file, nothing
        // changes.
        if (preset.StartsWith("Theo file", StringComparison.OrdinalIgnoreCase))
        {
            if (!string.IsNullOrWhiteSpace(CustomFramePath) && File.Exists(CustomFramePath))
            {
                var size = ReadImageSize(CustomFramePath);
                CustomTemplateWidth = size.Width;
                CustomTemplateHeight = size.Height;
                CustomOutputKind = GuessOutputKind(size.Width, size.Height);
            }
            return;
        }

        // The other presets are matched by prefix, ignoring case. Each one sets a pixel size, an
        // output kind and a default slot count, then lays out the slots automatically. An unknown
        // preset changes nothing.
        if (preset.StartsWith("DNP 4x6 dọc", StringComparison.OrdinalIgnoreCase))
        {
            SetTemplateSize(2400, 3600, "4x6", 2);
        }
        else if (preset.StartsWith("DNP 4x6 ngang", StringComparison.OrdinalIgnoreCase))
        {
            SetTemplateSize(3600, 2400, "4x6", 1);
        }
        else if (preset.StartsWith("DNP vuông 4x4", StringComparison.OrdinalIgnoreCase))
        {
            SetTemplateSize(2400, 2400, "4x4", 1);
        }
        else if (preset.StartsWith("DNP strip 2x6", StringComparison.OrdinalIgnoreCase))
        {
            SetTemplateSize(1200, 3600, "2x6", 3);
        }
        else if (preset.StartsWith("Epson A4 dọc", StringComparison.OrdinalIgnoreCase))
        {
            SetTemplateSize(1414, 2000, "A4", 1);
        }
        else if (preset.StartsWith("Epson A4 ngang", StringComparison.OrdinalIgnoreCase))
        {
            SetTemplateSize(2000, 1414, "A4", 1);
        }
    }

    private void ApplyLayoutPreset()
    {
        // Presets are matched by prefix. Anything unrecognised falls back to an automatic layout
        // with the current slot count.
        if (SelectedLayoutPreset.StartsWith("2 ảnh dọc", StringComparison.OrdinalIgnoreCase))
        {
            CustomSlotCount = 2;
            AutoLayoutSlots();
        }
        else if (SelectedLayoutPreset.StartsWith("4 ảnh dọc", StringComparison.OrdinalIgnoreCase))
        {
            CustomSlotCount = 4;
            AutoLayoutSlots();
        }
        else if (SelectedLayoutPreset.StartsWith("1 ảnh lớn", StringComparison.OrdinalIgnoreCase))
        {
            ApplyOneLargeThreeSmallLayout();
        }
        else if (SelectedLayoutPreset.StartsWith("4 ảnh double strip", StringComparison.OrdinalIgnoreCase))
        {
            ApplyDoubleStripLayout();
        }
        else
        {
            AutoLayoutSlots();
        }
    }

    private void ApplyOneLargeThreeSmallLayout()
    {
        // Width and height are clamped to at least 1 so that the percentage maths never runs on
        // zero or negative sizes.
        int width = Math.Max(1, CustomTemplateWidth);
        int height = Math.Max(1, CustomTemplateHeight);
        double margin = Math.Round(width * 0.07);
        double top = Math.Round(height * 0.05);
        double gap = Math.Round(width * 0.025);
        double largeHeight = Math.Round(height * 0.56);
        double smallTop = Math.Round(height * 0.25);
        // Example at 2400x3600: margin 168, top 180, gap 60, large slot 2064x2016, and three small
        // slots 648 wide starting at top 180+2016+180=2376, each 900 tall.
        double smallWidth = Math.Max(1, (width - margin * 2 - gap * 2) / 3);

        CustomSlots.Clear();
        CustomSlots.Add(new TemplateSlotDraft
        {
            PhotoNumber = 1,
            Left = margin,
            Top = top,
            Width = width - margin * 2,
            Height = largeHeight
        });
        for (int i = 0; i < 3; i++)
        {
            // The small slots take photos 2, 3 and 4, left to right, each one offset by its width
            // plus the gap.
            CustomSlots.Add(new TemplateSlotDraft
            {
                PhotoNumber = i + 2,
                Left = margin + i * (smallWidth + gap),
                Top = top + largeHeight + Math.Round(height * 0.05),
                Width = smallWidth,
                Height = smallTop
            });
        }
        CustomSlotCount = 4;
        SelectedCustomSlot = CustomSlots.FirstOrDefault();
    }

    private void ApplyDoubleStripLayout()
    {
        int width = Math.Max(1, CustomTemplateWidth);
        int height = Math.Max(1, CustomTemplateHeight);
        // Example at 1200x3600: columns are 600 wide and rows 900 tall. Eight slots are created,
        // and photos 1 to 4 appear once in each column, so every shot is printed twice.
        double columnWidth = width / 2d;
        double rowHeight = height / 4d;
        CustomSlots.Clear();
        for (int column = 0; column < 2; column++)
        {
            for (int row = 0; row < 4; row++)
            {
                CustomSlots.Add(new TemplateSlotDraft
                {
                    PhotoNumber = row + 1,
                    Left = Math.Round(column * columnWidth),
                    Top = Math.Round(row * rowHeight),
                    Width = Math.Round(columnWidth),
                    Height = Math.Round(rowHeight)
                });
            }
        }
        // The slot count is 4, not 8, because there are four distinct photos even though eight
        // slots exist; the output kind is forced to 2x6.
        CustomSlotCount = 4;
        CustomOutputKind = "2x6";
        SelectedCustomSlot = CustomSlots.FirstOrDefault();
    }

    private void SetTemplateSize(int width, int height, string outputKind, int slotCount)
    {
        CustomTemplateWidth = width;
        CustomTemplateHeight = height;
        CustomOutputKind = outputKind;
        CustomSlotCount = slotCount;
        AutoLayoutSlots();
    }

    private void AutoLayoutSlots()
    {
        // All inputs are clamped to at least 1. A landscape canvas with more than one slot places
        // the slots side by side; everything else, including a single slot, stacks them
        // vertically.
        int slotCount = Math.Max(1, CustomSlotCount);
        int width = Math.Max(1, CustomTemplateWidth);
        int height = Math.Max(1, CustomTemplateHeight);
        CustomSlots.Clear();

        double margin = Math.Round(width * 0.07);
        double top = Math.Round(height * 0.07);
        if (width > height && slotCount > 1)
        {
            double gap = Math.Round(width * 0.025);
            // Each slot width is what remains after two margins and (count-1) gaps, split evenly.
            // With 3600x2400 and 2 slots: margin 252, gap 90, width (3600-504-90)/2=1503, height
            // 2400-336=2064.
            double slotWidth = Math.Max(1, (width - margin * 2 - gap * (slotCount - 1)) / slotCount);
            double slotHeight = Math.Max(1, height - top * 2);
            for (int i = 0; i < slotCount; i++)
            {
                CustomSlots.Add(new TemplateSlotDraft
                {
                    PhotoNumber = i + 1,
                    Left = margin + i * (slotWidth + gap),
                    Top = top,
                    Width = slotWidth,
                    Height = slotHeight,
                    Rotation = 0
                });
            }
        }
        else
        {
            double gap = Math.Round(height * 0.025);
            double slotWidth = Math.Max(1, width - margin * 2);
            // Example at 2400x3600 with 2 slots: margin 168, top 252, gap 90. Each slot is 2064
            // wide and (3600-504-90)/2=1503 tall, with tops at 252 and 1845.
            double slotHeight = Math.Max(1, (height - top * 2 - gap * (slotCount - 1)) / slotCount);
            for (int i = 0; i < slotCount; i++)
            {
                CustomSlots.Add(new TemplateSlotDraft
                {
                    PhotoNumber = i + 1,
                    Left = margin,
                    Top = top + i * (slotHeight + gap),
                    Width = slotWidth,
                    Height = slotHeight,
                    Rotation = 0
                });
            }
        }
        // The first slot is selected so the editor always has a current slot after a relayout. The
        // selection is null only when the list is empty.
        SelectedCustomSlot = CustomSlots.FirstOrDefault();
    }

    private void ApplyDetectedSlots(IReadOnlyList<PhotoSlot> slots)
    {
        CustomSlots.Clear();
        // Detected slots are sorted by PhotoNumber before conversion, so the editor list follows
        // the shot order.
        foreach (PhotoSlot slot in slots.OrderBy(s => s.PhotoNumber))
        {
            CustomSlots.Add(TemplateSlotDraft.FromPhotoSlot(slot));
        }
        // The count never drops below 1, even when detection returned no slots.
        CustomSlotCount = Math.Max(1, CustomSlots.Count);
        SelectedCustomSlot = CustomSlots.FirstOrDefault();
    }

    private TemplateSlotDraft CreateDefaultSlot(int photoNumber)
    {
        // A new slot covers 76% of the width and 34% of the height, inset 12% from the top-left.
        // At 2400x3600 that is left 288, top 432, size 1824x1224.
        return new TemplateSlotDraft
        {
            PhotoNumber = photoNumber,
            Left = Math.Round(CustomTemplateWidth * 0.12),
            Top = Math.Round(CustomTemplateHeight * 0.12),
            Width = Math.Round(CustomTemplateWidth * 0.76),
            Height = Math.Round(CustomTemplateHeight * 0.34),
            Rotation = 0
        };
    }

    private void ReindexCustomSlots()
    {
        // Photo numbers are reassigned 1..n in list order. For example, after slot 2 of 3 is
        // deleted, the old slot 3 becomes 2.
        for (int i = 0; i < CustomSlots.Count; i++)
            CustomSlots[i].PhotoNumber = i + 1;
    }

    /// <summary>
    /// Returns a map from each template's id in the package to the newly created id, ignoring case.
    /// Templates with a blank id or no findable overlay are skipped and left out of the map.
    /// </summary>
    private Dictionary<string, string> ImportEventTemplates(ZipArchive archive, IReadOnlyList<TemplateDefinition> importedTemplates)
    {
        var idMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (importedTemplates.Count == 0)
            return idMap;

        Directory.CreateDirectory(AppPaths.UserFramesRoot);
        foreach (TemplateDefinition template in importedTemplates)
        {
            if (string.IsNullOrWhiteSpace(template.Id)) continue;

            // Zip entry names use forward slashes, so backslashes in the stored overlay path are
            // converted before the lookup.
            string entryName = template.OverlayPath.Replace('\\', '/');
            ZipArchiveEntry? overlayEntry = archive.GetEntry(entryName);
            string extension = Path.GetExtension(entryName);
            if (string.IsNullOrWhiteSpace(extension))
                extension = ".png";

            string? overlayPath = null;
            if (overlayEntry != null)
            {
                string safeTemplateId = SanitizeFileName(template.Id);
                // The extracted overlay gets a millisecond timestamp prefix and a sanitised id, so
                // repeated imports of the same package do not overwrite earlier frames.
                overlayPath = Path.Combine(
                    AppPaths.UserFramesRoot,
                    $"{DateTime.Now:yyyyMMdd_HHmmssfff}_{safeTemplateId}{extension}");
                using Stream source = overlayEntry.Open();
                using FileStream target = File.Create(overlayPath);
                source.CopyTo(target);
            }
            else
            {
                // When the archive has no matching entry, the overlay path is resolved as a local
                // asset and copied into the user frames folder, if it exists.
                string packageOverlayPath = AppPaths.ResolveAssetPath(template.OverlayPath);
                if (File.Exists(packageOverlayPath))
                    overlayPath = CopyFrameToUserFolder(packageOverlayPath);

            }

            if (string.IsNullOrWhiteSpace(overlayPath))
                continue;

            // Template nhập vào luôn nhận id mới, id cũ chỉ dùng để ánh xạ.
            string exportedTemplateId = template.Id;
            TemplateDefinition cloned = CloneTemplate(template, overlayPath);
            // The cloned template gets a new timestamped id with a GUID, so it can never replace
            // an existing template. It is saved, added to both UI lists and recorded in the map.
            cloned.Id = $"imported-{DateTime.Now:yyyyMMdd-HHmmssfff}-{Guid.NewGuid():N}";
            _templateRepository.SaveCustom(cloned);
            Templates.Add(cloned);
            TemplateCards.Add(CreateTemplateCard(cloned));
            idMap[exportedTemplateId] = cloned.Id;

        }

        return idMap;
    }

    private static string GetTemplateExportOverlayEntryName(TemplateDefinition template)
    {
        // The extension comes from the resolved overlay file, defaulting to .png. The entry is
        // named frames/ plus the sanitised id, using a forward slash as zip entries require.
        string packagePath = AppPaths.ResolveAssetPath(template.OverlayPath);
        string extension = Path.GetExtension(packagePath);
        if (string.IsNullOrWhiteSpace(extension))
            extension = ".png";
        return "frames/" + SanitizeFileName(template.Id) + extension;
    }

    private static TemplateDefinition CloneTemplate(TemplateDefinition source, string overlayPath)
    {
        // The slots are copied into new PhotoSlot objects, so editing the clone leaves the source
        // template unchanged. The caller overwrites the copied Id.
        return new TemplateDefinition
        {
            Id = source.Id,
            Name = source.Name,
            OutputKind = source.OutputKind,
            Width = source.Width,
            Height = source.Height,
            OverlayPath = overlayPath,
            ExtraShots = source.ExtraShots,
            PhotoSlots = source.PhotoSlots.Select(slot => new PhotoSlot
            {
                PhotoNumber = slot.PhotoNumber,
                Left = slot.Left,
                Top = slot.Top,
                Width = slot.Width,
                Height = slot.Height,
                Rotation = slot.Rotation,
                CropMode = slot.CropMode
            }).ToList()
        };
    }

    private static string CopyFrameToUserFolder(string sourcePath)
    {
        string fullSourcePath = Path.GetFullPath(sourcePath);
        Directory.CreateDirectory(AppPaths.UserFramesRoot);
        // The root is normalised to end with exactly one separator. This stops a sibling folder
        // whose name starts with the same text from counting as inside the user frames folder.
        string fullUserRoot = Path.GetFullPath(AppPaths.UserFramesRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;

        // A frame already inside the user frames folder is returned as it is, without making a
        // copy.
        if (fullSourcePath.StartsWith(fullUserRoot, StringComparison.OrdinalIgnoreCase))
            return fullSourcePath;

        string safeName = SanitizeFileName(Path.GetFileNameWithoutExtension(sourcePath));
        // The copy gets a timestamp prefix and the sanitised source name, and always uses a .png
        // extension.
        string destination = Path.Combine(AppPaths.UserFramesRoot, $"{DateTime.Now:yyyyMMdd_HHmmssfff}_{safeName}.png");
        File.Copy(fullSourcePath, destination, true);
        return destination;
    }

    private static (int Width, int Height) ReadImageSize(string path)
    {
        // The image is opened only to read its pixel dimensions from the decoded frame.
        var frame = BitmapFrame.Create(new Uri(path, UriKind.Absolute), BitmapCreateOptions.DelayCreation, BitmapCacheOption.OnLoad);
        return (frame.PixelWidth, frame.PixelHeight);
    }

    private static string GuessOutputKind(int width, int height)
    {
        // The ratio is short side over long side, so orientation does not matter. The tests run in
        // order and the first one within 0.05 wins, with 4x6 and A4 split by whichever is nearer.
        // For example, 2400x3600 gives 0.667 and returns
        // 4x6, and 2400x2400 gives 1.0 and returns 4x4.
        double ratio = (double)Math.Min(width, height) / Math.Max(width, height);
        if (Math.Abs(ratio - 0.5) < 0.05) return "2x6";
        if (Math.Abs(ratio - 1.0) < 0.05) return "4x4";
        if (Math.Abs(ratio - 0.666) < 0.05 && Math.Abs(ratio - 0.666) <= Math.Abs(ratio - 0.707)) return "4x6";
        if (Math.Abs(ratio - 0.707) < 0.05) return "A4";
        return "Custom";
    }

    private static string CreateCustomTemplateId() => $"custom-{DateTime.Now:yyyyMMdd-HHmmssfff}";

    /// <summary>
    /// Shot N is taken while a photo's file name starts with orig_{SessionId}_shotN and no digit
    /// follows, so mirrored and retouched copies (orig_…_shot3_mirrored.jpg) count as well.
    /// </summary>
    private int GetFreeShotNumber()
    {
        int shotNumber = Photos.Count + 1;
        while (Photos.Any(p =>
               {
                   string prefix = $"orig_{_currentSession!.SessionId}_shot{shotNumber}";
                   string name = Path.GetFileName(p.FilePath ?? "");
                   return name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                       && (name.Length == prefix.Length || !char.IsDigit(name[prefix.Length]));
               }))
            shotNumber++;
        return shotNumber;
    }

    private static string SanitizeFileName(string value)
    {
        char[] invalid = Path.GetInvalidFileNameChars();
        // Every character that is invalid in a file name becomes '_', and the result is trimmed. A
        // name left blank falls back to "frame", so a file name is always produced.
        string clean = new string(value.Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim();
        return string.IsNullOrWhiteSpace(clean) ? "frame" : clean;
    }
}
