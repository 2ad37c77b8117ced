/*
 * Drives the editor for the post-capture sharing screen. Mouse handlers let a button be dragged
 * either directly or by the separate move handle. Positions are clamped to the canvas and pass
 * through magnetic snapping unless Alt is held. Shared drag fields tie the down, move, up and
 * lost-capture handlers together, and EndSharingButtonDrag is the single exit that resets them and
 * triggers an autosave. Every mouse handler ignores stylus-promoted events and any active touch
 * drag, so mouse and touch dragging never mix. Click handlers apply layout presets, save or load
 * the account-wide default bundle (locally, then to the cloud), copy chosen background and button
 * images into the user folder, add, delete and dispatch custom buttons, and run the print-quantity
 * modal's counters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using LandaLor.Models;
using LandaLor.Services;
using System.IO;
using System.Windows.Threading;

namespace LandaLor;

public partial class MainWindow
{
    // ==========================================
    // SHARING EDITOR DRAG/DROP HANDLING
    // ==========================================
    private int? _sharingTouchId;
    /// <summary>
    /// State of the sharing touch drag: dead zone passed, down point on the canvas and in the
    /// window, the button's position at touch-down, whether each axis has moved far enough to
    /// stop avoiding that start position, and the scroll lock held meanwhile.
    /// </summary>
    private bool _sharingTouchExceededDeadZone;
    private Point _sharingTouchDownCanvasPos;
    private Point _sharingTouchDownScreenPos;
    private int _sharingTouchStartX;
    private int _sharingTouchStartY;
    private bool _sharingLeftStartSnapX;
    private bool _sharingLeftStartSnapY;
    private LandaLor.Controls.TouchScrollLockScope? _sharingScrollLock;
    /// <summary>
    /// State for printing from the gallery. Opening the print modal from the sharing screen resets
    /// these fields, so that print is not tied to an earlier gallery selection.
    /// </summary>
    private string? _pendingGalleryPrintFilePath;
    private bool _isPendingPrintRawPhoto;
    private int _pendingGalleryPrintManualRotation;

    /// <summary>
    /// A non-null _draggedSharingConfig marks a mouse drag in progress; the element is the one
    /// holding mouse capture and must be released when the drag ends.
    /// </summary>
    private FrameworkElement? _draggedSharingElement = null;
    private SharingButtonConfig? _draggedSharingConfig = null;
    /// <summary>
    /// The pointer's position inside the grabbed button. It is subtracted from the canvas position
    /// on each move, so the grab point stays fixed relative to the button.
    /// </summary>
    private Point _dragOffsetInElement;

    /// <summary>Kéo từ tay cầm di chuyển — tọa độ tính delta so với điểm down.</summary>
    private bool _sharingMouseDraggingFromHandle;
    private Point _sharingMouseHandleDownPos;
    private int _sharingMouseHandleStartX;
    private int _sharingMouseHandleStartY;

    /// <summary>
    /// Handle drags store the button's starting X/Y and the canvas down point, and each move adds
    /// the pointer delta. Example: start X 600, down at 700, pointer at 730 gives X 630, whatever
    /// the handle's offset from the button.
    /// </summary>
    private void SharingMoveHandle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Mouse events promoted from touch or stylus carry a StylusDevice; the touch path handles
        // those, and an active touch id blocks mouse input during a touch drag.
        if (e.StylusDevice != null || _sharingTouchId.HasValue)
        {
            return;
        }

        var cfg = SelectedSharingButton;
        if (cfg == null || SharingEditorCanvas == null)
        {
            return;
        }

        _sharingMouseDraggingFromHandle = true;
        _draggedSharingElement = SharingMoveHandle;
        _draggedSharingConfig = cfg;
        _sharingMouseHandleDownPos = e.GetPosition(SharingEditorCanvas);
        _sharingMouseHandleStartX = cfg.X;
        _sharingMouseHandleStartY = cfg.Y;
        SharingMoveHandle?.CaptureMouse();
        e.Handled = true;
    }

    private void SharingButton_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.StylusDevice != null || _sharingTouchId.HasValue)
        {
            return;
        }

        if (sender is FrameworkElement element && element.Tag is SharingButtonConfig config)
        {
            _sharingMouseDraggingFromHandle = false;
            // Selecting the button before capturing lets the move handle reposition onto it right
            // away.
            SelectedSharingButton = config;
            _draggedSharingElement = element;
            _draggedSharingConfig = config;
            _dragOffsetInElement = e.GetPosition(element);
            element.CaptureMouse();
            UpdateSharingMoveHandlePosition();
            e.Handled = true;
        }
    }

    private void SharingButton_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (e.StylusDevice != null || _sharingTouchId.HasValue)
        {
            return;
        }
        EndSharingButtonDrag();
        e.Handled = true;
    }

    private void SharingEditorCanvas_MouseMove(object sender, MouseEventArgs e)
    {
        if (e.StylusDevice != null || _sharingTouchId.HasValue)
        {
            return;
        }

        // Left-button state is checked on every move, because a release outside the captured
        // element may never deliver a button-up.
        if (_draggedSharingConfig != null && e.LeftButton == MouseButtonState.Pressed)
        {
            var currentMousePos = e.GetPosition(SharingEditorCanvas);

            int newX;
            int newY;
            if (_sharingMouseDraggingFromHandle)
            {
                newX = (int)Math.Round(_sharingMouseHandleStartX + (currentMousePos.X - _sharingMouseHandleDownPos.X));
                newY = (int)Math.Round(_sharingMouseHandleStartY + (currentMousePos.Y - _sharingMouseHandleDownPos.Y));
            }
            else
            {
                newX = (int)Math.Round(currentMousePos.X - _dragOffsetInElement.X);
                newY = (int)Math.Round(currentMousePos.Y - _dragOffsetInElement.Y);
            }

            // Limits keep the whole button inside the canvas, floored at 0 when the button is
            // wider or taller than the canvas. Example: canvas 1080 wide and button 160 wide give
            // maxX 920, so a computed X of 1000 becomes 920.
            int maxX = Math.Max(0, (int)SharingEditorCanvas.Width - _draggedSharingConfig.Width);
            int maxY = Math.Max(0, (int)SharingEditorCanvas.Height - _draggedSharingConfig.Height);
            newX = Math.Clamp(newX, 0, maxX);
            newY = Math.Clamp(newY, 0, maxY);

            // Holding Alt places the button at the exact clamped position with no snapping, and
            // clears guides left from earlier snapped moves.
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Alt))
            {
                ClearSharingSnapGuides();
                _draggedSharingConfig.X = newX;
                _draggedSharingConfig.Y = newY;
            }
            else
            {
                // Snapping receives the already-clamped position plus the limits, and writes the
                // final X/Y to the config itself.
                ApplySharingCanvaMagneticSnap(_draggedSharingConfig, newX, newY, maxX, maxY);
            }

            UpdateSharingMoveHandlePosition();
        }
        else if (e.LeftButton != MouseButtonState.Pressed && _draggedSharingConfig != null)
        {
            EndSharingButtonDrag();
        }
    }

    private void SharingEditorCanvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (e.StylusDevice != null || _sharingTouchId.HasValue)
        {
            return;
        }
        EndSharingButtonDrag();
    }

    private void SharingEditorCanvas_LostMouseCapture(object sender, MouseEventArgs e)
    {
        if (_sharingTouchId.HasValue)
        {
            return;
        }
        EndSharingButtonDrag();
    }

    /// <summary>
    /// Works whether or not a drag is active. Without a drag it only clears guides and refreshes
    /// the handle, and skips the autosave.
    /// </summary>
    private void EndSharingButtonDrag()
    {
        // Read before the fields are cleared, because it decides whether a move actually needs
        // persisting.
        bool wasDragging = _draggedSharingConfig != null;
        _sharingMouseDraggingFromHandle = false;

        if (_draggedSharingElement != null)
        {
            _draggedSharingElement.ReleaseMouseCapture();
            _draggedSharingElement = null;
        }
        _draggedSharingConfig = null;
        ClearSharingSnapGuides();
        // Clears any mouse capture still held elsewhere, in addition to releasing the dragged
        // element's own capture.
        Mouse.Capture(null);
        UpdateSharingMoveHandlePosition();

        if (wasDragging)
        {
            RequestAutoSaveEvents();
        }
    }

    private void SelectButtonTextColor_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag supplies the colour string, which is stored on the selected button
        // as-is.
        if (sender is Button btn && btn.Tag is string hex && SelectedSharingButton != null)
        {
            SelectedSharingButton.TextColor = hex;
            RequestAutoSaveEvents();
        }
    }

    private void SharingPresetDefault_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedEvent == null) return;
        // Default and Bottom also record ActivePresetSlot and refresh the move handle; Right and
        // Split below only set the preset key.
        SelectedEvent.SharingLayout.ApplyPresetDefault();
        SelectedEvent.SharingLayout.ActivePresetSlot = "Default";
        SetActiveSharingPresetKey("Default");
        SharingPreviewMode = "Sharing";
        NotifyLiveSharingVisibilities();
        UpdateSharingMoveHandlePosition();
        SaveEvents();
        StatusText = "Đã áp dụng bố cục: Cột phải chuẩn (Mặc định).";
    }

    private void SharingPresetBottom_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedEvent == null) return;
        SelectedEvent.SharingLayout.ApplyPresetBottom();
        SelectedEvent.SharingLayout.ActivePresetSlot = "Bottom";
        SetActiveSharingPresetKey("Bottom");
        SharingPreviewMode = "Sharing";
        NotifyLiveSharingVisibilities();
        UpdateSharingMoveHandlePosition();
        SaveEvents();
        StatusText = "Đã áp dụng bố cục: Bên dưới (6 nút dàn ngang).";
    }

    private void SharingPresetRight_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedEvent == null) return;
        SelectedEvent.SharingLayout.ApplyPresetRight();
        SetActiveSharingPresetKey("Right");
        SharingPreviewMode = "Sharing";
        NotifyLiveSharingVisibilities();
        SaveEvents();
        StatusText = "Đã áp dụng bố cục: Cột bên phải.";
    }

    private void SharingPresetSplit_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedEvent == null) return;
        SelectedEvent.SharingLayout.ApplyPresetSplit();
        SetActiveSharingPresetKey("Split");
        SharingPreviewMode = "Sharing";
        NotifyLiveSharingVisibilities();
        SaveEvents();
        StatusText = "Đã áp dụng bố cục: Hai bên & Dưới.";
    }

    private void SaveSharingLayout_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedEvent == null) return;
        // Writes every event through the repository directly, then pushes configuration to sync
        // after the confirmation dialog closes.
        _eventRepository.Save(_allEvents);
        NotifyLiveSharingVisibilities();
        MessageBox.Show("Đã lưu bố cục màn hình chia sẻ và QR thành công!\nMàn hình sau khi chụp sẽ hiển thị chính xác các nút theo vị trí này.", "LANDALOR", MessageBoxButton.OK, MessageBoxImage.Information);
        StatusText = "Đã lưu bố cục màn hình chia sẻ.";
        TriggerConfigurationSync();
    }

    /// <summary>
    /// Saves the current event's layout and backgrounds as the default bundle, first locally and
    /// then to the account cloud. Exceptions are caught and shown, so none escape this async void
    /// handler.
    /// </summary>
    private async void SaveSharingLayoutAsDefault_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedEvent?.SharingLayout == null) return;
        try
        {
            // The layout is copied into a new instance, so later edits to the event do not alter
            // the saved bundle.
            var layoutToSave = new SharingScreenLayout();
            layoutToSave.CopyFrom(SelectedEvent.SharingLayout);

            // Opacities of zero or below are stored as 100. Example: a sharing opacity of 0 is
            // saved as 100, while 40 is kept as 40.
            var bundle = new SharingDefaultBundle
            {
                SharingLayout = layoutToSave,
                SharingBackgroundPath = SelectedEvent.SharingBackgroundPath ?? "",
                SharingBackgroundBlur = SelectedEvent.SharingBackgroundBlur,
                SharingBackgroundOpacity = SelectedEvent.SharingBackgroundOpacity > 0.0 ? SelectedEvent.SharingBackgroundOpacity : 100.0,
                TemplateSelectionBackgroundPath = SelectedEvent.TemplateSelectionBackgroundPath ?? "",
                TemplateSelectionBackgroundBlur = SelectedEvent.TemplateSelectionBackgroundBlur,
                TemplateSelectionBackgroundOpacity = SelectedEvent.TemplateSelectionBackgroundOpacity > 0.0 ? SelectedEvent.TemplateSelectionBackgroundOpacity : 100.0,
                UpdatedAtUtc = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            };
            SharingScreenLayout.SaveDefaultBundle(bundle);
            _eventRepository.Save(_allEvents);

            NotifyLiveSharingVisibilities();
            StatusText = "Đang đồng bộ mẫu mặc định Màn chia sẻ & Màn chọn khung lên Cloud tài khoản…";
            // The local save already happened, so a failed push only changes the dialog text; msg
            // reaches the status bar either way.
            var (synced, msg) = await PushAccountSharingDefaultToCloudAsync(bundle);

            MessageBox.Show(
                synced
                    ? "Đã lưu mẫu mặc định (Màn chia sẻ QR + Màn chọn khung + hình nền & icon nút) thành công cả trên máy này và lên Cloud tài khoản!\n\nKhi đăng nhập tài khoản này trên bất kỳ máy tính nào khác, phần mềm sẽ tự động tải về và áp dụng mẫu mặc định này."
                    : "Đã lưu mẫu mặc định Màn chia sẻ & Màn chọn khung trên máy này!\n(" + msg + ")",
                "LANDALOR",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            StatusText = msg;
            TriggerConfigurationSync();
        }
        catch (Exception ex)
        {
            ShowError(ex);
        }
    }

    private async void LoadDefaultSharingLayout_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedEvent == null) return;
        try
        {
            // Signed-in users pull the cloud default before the stored bundle is applied; when
            // signed out, the local bundle is used as is.
            if (LicenseService.Current.IsAuthenticated)
            {
                StatusText = "Đang kiểm tra mẫu mặc định từ Cloud tài khoản…";
                await SyncAccountSharingDefaultFromCloudAsync();
            }

            SharingScreenLayout.ApplyDefaultBundleToEvent(SelectedEvent);
            _eventRepository.Save(_allEvents);

            // These notifications refresh bindings that read the event's background settings,
            // which applying the bundle may have replaced.
            OnPropertyChanged(nameof(SharingBackgroundImage));
            OnPropertyChanged(nameof(SharingCustomBackgroundVisibility));
            OnPropertyChanged(nameof(SharingLiveBackgroundVisibility));
            OnPropertyChanged(nameof(TemplateSelectionBackgroundImage));
            OnPropertyChanged(nameof(TemplateSelectionCustomBackgroundVisibility));
            OnPropertyChanged(nameof(TemplateSelectionDefaultBackgroundVisibility));
            NotifyLiveSharingVisibilities();
            NotifySharingRedesignStates();

            MessageBox.Show("Đã nạp thành công mẫu mặc định (Màn chia sẻ QR + Màn chọn khung & hình nền) vào sự kiện hiện tại!", "LANDALOR", MessageBoxButton.OK, MessageBoxImage.Information);
            StatusText = "Đã khôi phục mẫu mặc định (Màn chia sẻ & Màn chọn khung) cho sự kiện.";
        }
        catch (Exception ex)
        {
            ShowError(ex);
        }
    }

    private void ChooseTemplateSelectionBackground_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedEvent == null) return;
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Chọn ảnh nền cho màn hình Chọn khung ảnh",
            Filter = "Ảnh (*.jpg;*.jpeg;*.png;*.webp;*.bmp)|*.jpg;*.jpeg;*.png;*.webp;*.bmp|All files (*.*)|*.*",
            Multiselect = false
        };
        if (dialog.ShowDialog() == true)
        {
            try
            {
                // CreateDirectory does nothing if the folder exists. The copy's name combines a
                // prefix, the event id and the original file name, and overwrite is allowed, so
                // choosing the same file again replaces the earlier copy.
                string folder = Path.Combine(AppPaths.UserRoot, "Assets", "Backgrounds");
                Directory.CreateDirectory(folder);
                string target = Path.Combine(folder, "template_bg_" + SelectedEvent.Id + "_" + Path.GetFileName(dialog.FileName));
                File.Copy(dialog.FileName, target, true);
                // The path is assigned only after a successful copy, so a failed copy leaves the
                // previous background in place.
                SelectedEvent.TemplateSelectionBackgroundPath = target;
                SaveEvents();
                OnPropertyChanged(nameof(TemplateSelectionBackgroundImage));
                OnPropertyChanged(nameof(TemplateSelectionCustomBackgroundVisibility));
                OnPropertyChanged(nameof(TemplateSelectionDefaultBackgroundVisibility));
                SharingPreviewMode = "Template";
                NotifySharingRedesignStates();
                StatusText = "Đã cài đặt ảnh nền cho màn chọn khung ảnh.";
            }
            catch (Exception ex)
            {
                MessageBox.Show("Không thể nạp ảnh: " + ex.Message, "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }

    private void RemoveTemplateSelectionBackground_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedEvent == null) return;
        // An empty path makes the screen use its default background.
        SelectedEvent.TemplateSelectionBackgroundPath = "";
        SaveEvents();
        OnPropertyChanged(nameof(TemplateSelectionBackgroundImage));
        OnPropertyChanged(nameof(TemplateSelectionCustomBackgroundVisibility));
        OnPropertyChanged(nameof(TemplateSelectionDefaultBackgroundVisibility));
        NotifySharingRedesignStates();
        StatusText = "Đã xóa ảnh nền tùy chỉnh, chuyển về nền mặc định.";
    }

    private void ChooseSharingBackground_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedEvent == null) return;
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Chọn ảnh nền cho màn hình Chia sẻ & QR",
            Filter = "Ảnh (*.jpg;*.jpeg;*.png;*.webp;*.bmp)|*.jpg;*.jpeg;*.png;*.webp;*.bmp|All files (*.*)|*.*",
            Multiselect = false
        };
        if (dialog.ShowDialog() == true)
        {
            try
            {
                string folder = Path.Combine(AppPaths.UserRoot, "Assets", "Backgrounds");
                Directory.CreateDirectory(folder);
                // Same copy scheme as the template background, with a different prefix, so the two
                // screens' files don't overwrite each other.
                string target = Path.Combine(folder, "sharing_bg_" + SelectedEvent.Id + "_" + Path.GetFileName(dialog.FileName));
                File.Copy(dialog.FileName, target, true);
                SelectedEvent.SharingBackgroundPath = target;
                SaveEvents();
                OnPropertyChanged(nameof(SharingBackgroundImage));
                OnPropertyChanged(nameof(SharingCustomBackgroundVisibility));
                OnPropertyChanged(nameof(SharingLiveBackgroundVisibility));
                SharingPreviewMode = "Sharing";
                // Also resyncs the active preset and the account cloud preset states, which the
                // template-background path does not do.
                SyncActiveSharingPresetFromSelectedEvent();
                NotifySharingRedesignStates();
                NotifyAccountUiPresetCloudStates();
                StatusText = "Đã cài đặt ảnh nền cho màn hình chia sẻ & QR.";
            }
            catch (Exception ex)
            {
                MessageBox.Show("Không thể nạp ảnh: " + ex.Message, "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }

    private void RemoveSharingBackground_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedEvent == null) return;
        SelectedEvent.SharingBackgroundPath = "";
        SaveEvents();
        OnPropertyChanged(nameof(SharingBackgroundImage));
        OnPropertyChanged(nameof(SharingCustomBackgroundVisibility));
        OnPropertyChanged(nameof(SharingLiveBackgroundVisibility));
        NotifySharingRedesignStates();
        StatusText = "Đã xóa ảnh nền chia sẻ, chuyển về nền mặc định.";
    }

    private void UploadButtonPng_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (SelectedSharingButton == null)
            {
                MessageBox.Show("Vui lòng chọn nút cần đổi ảnh trước.", "LANDALOR", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Chọn ảnh PNG đại diện cho nút",
                Filter = "PNG Image (*.png)|*.png|Tất cả tệp ảnh (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg"
            };

            if (dialog.ShowDialog() == true)
            {
                Directory.CreateDirectory(AppPaths.UserButtonsFolder);
                
                // Generate unique filename per button to prevent override confusion
                string btnId = string.IsNullOrWhiteSpace(SelectedSharingButton.Id) ? "btn" : SelectedSharingButton.Id;
                string ext = Path.GetExtension(dialog.FileName);
                string targetName = $"{btnId}_{DateTime.Now:yyyyMMdd_HHmmss}{ext}";
                string targetPath = Path.Combine(AppPaths.UserButtonsFolder, targetName);

                File.Copy(dialog.FileName, targetPath, true);
                SelectedSharingButton.CustomImagePath = targetPath;
                SelectedSharingButton.NotifyAppearanceChanged();
                SaveEvents();
                TriggerConfigurationSync();

                MessageBox.Show($"Đã tải ảnh PNG đại diện thành công cho nút '{SelectedSharingButton.Label}'!", "LANDALOR", MessageBoxButton.OK, MessageBoxImage.Information);
                StatusText = $"Đã tải ảnh PNG cho nút {SelectedSharingButton.Label}.";
            }
        }
        catch (Exception ex)
        {
            ShowError(ex);
        }
    }

    private void RemoveButtonPng_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedSharingButton == null) return;
        // Reverts to the default image for this button's id; an empty result leaves the button
        // without an image, and the status text reports which case happened.
        string defaultPre = SharingScreenLayout.GetDefaultPngForId(SelectedSharingButton.Id);
        SelectedSharingButton.CustomImagePath = defaultPre;
        SelectedSharingButton.NotifyAppearanceChanged();
        SaveEvents();
        TriggerConfigurationSync();
        StatusText = string.IsNullOrEmpty(defaultPre) ? "Đã xóa ảnh PNG của nút." : "Đã khôi phục ảnh PNG mặc định cho nút.";
    }

    private void AddCustomSharingButton_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedEvent == null) return;
        // Numbering follows the current count of custom buttons, and each new button starts 20
        // pixels further right. Example: with two existing custom buttons, index 3 gives label
        // "Nút 3" at X 660.
        int index = SelectedEvent.SharingLayout.CustomButtons.Count + 1;
        var newBtn = new SharingButtonConfig
        {
            Id = $"custom_{Guid.NewGuid():N}".Substring(0, 12),
            Label = $"Nút {index}",
            X = 600 + (index * 20),
            Y = 960,
            Width = 160,
            Height = 58,
            Opacity = 1.0,
            IsVisible = true,
            IsCustom = true,
            ActionKind = "None"
        };
        SelectedEvent.SharingLayout.CustomButtons.Add(newBtn);
        SelectedSharingButton = newBtn;
        SaveEvents();
        StatusText = "Đã thêm nút tùy chỉnh mới: " + newBtn.Label + ".";
    }

    private void DeleteCustomSharingButton_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedEvent == null || SelectedSharingButton == null) return;
        // Only buttons flagged IsCustom can be removed; built-in buttons stay in the layout.
        if (!SelectedSharingButton.IsCustom)
        {
            MessageBox.Show("Chỉ có thể xóa các nút tùy chỉnh thêm mới. Các nút mặc định hệ thống chỉ có thể ẩn.", "LANDALOR", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var removing = SelectedSharingButton;
        SelectedEvent.SharingLayout.CustomButtons.Remove(removing);
        // Selection falls back to the print button, so the editor never points at the removed
        // button.
        SelectedSharingButton = SelectedEvent.SharingLayout.PrintButton;
        SaveEvents();
        StatusText = "Đã xóa nút tùy chỉnh: " + removing.Label + ".";
    }

    private void CustomSharingButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement element && element.Tag is SharingButtonConfig cfg)
        {
            // Matching ignores case, and a null or unknown ActionKind only shows the label in the
            // status bar. Known actions pass sender and args through to the existing handlers.
            switch (cfg.ActionKind?.ToLowerInvariant())
            {
                case "retake":
                    RestartBoothCapture_Click(sender, e);
                    break;
                case "print":
                    OpenPrintQuantityModal_Click(sender, e);
                    break;
                case "qr":
                    ApproveShare_Click(sender, e);
                    break;
                case "done":
                    DoneSession_Click(sender, e);
                    break;
                default:
                    StatusText = "Nút tùy chỉnh: " + cfg.Label;
                    break;
            }
        }
    }

    // Modal interactions
    private void OpenPrintQuantityModal_Click(object sender, RoutedEventArgs e)
    {
        _pendingGalleryPrintFilePath = null;
        _isPendingPrintRawPhoto = false;
        _pendingGalleryPrintManualRotation = 0;
        // Every opening starts at a quantity of 1, and the printer lookup runs in the background
        // without being awaited.
        PrintQuantity = 1;
        OnPropertyChanged(nameof(PrintModalPreviewImage));
        UpdatePrintModalState();
        PrintQuantityModalVisibility = Visibility.Visible;
        _ = RefreshPrintModalTargetPrinterAsync();
    }

    private void PrintModalDec_Click(object sender, RoutedEventArgs e)
    {
        // The quantity never goes below 1.
        if (PrintQuantity > 1) PrintQuantity--;
    }

    private void PrintModalInc_Click(object sender, RoutedEventArgs e)
    {
        // Without an event, the per-session cap is 5.
        int max = SelectedEvent?.MaxPrintsPerSession ?? 5;
        if (PrintQuantity < max)
        {
            // Check event total limit
            if (SelectedEvent?.EnablePrintLimits == true && SelectedEvent.EventPrintLimit > 0 && PrintQuantity >= SelectedEvent.EventPrintRemaining)
            {
                UpdatePrintModalState();
                return;
            }
            // Reached only when the event-wide limit doesn't block. Example: with limits on and 2
            // prints remaining, a quantity of 2 stays at 2.
            PrintQuantity++;
        }
    }

    private void EventPrintLimitDec_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedEvent == null) return;
        int dec = 1;
        // A numeric button Tag sets the step, and anything else steps by 1. The result is floored
        // at 0. Example: limit 3 with Tag "5" becomes 0.
        if (sender is Button btn && int.TryParse(btn.Tag?.ToString(), out int val)) dec = val;
        SelectedEvent.EventPrintLimit = Math.Max(0, SelectedEvent.EventPrintLimit - dec);
    }

    private void EventPrintLimitInc_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedEvent == null) return;
        int inc = 1;
        // Uses the same Tag step rule as the decrement, with no upper bound.
        if (sender is Button btn && int.TryParse(btn.Tag?.ToString(), out int val)) inc = val;
        SelectedEvent.EventPrintLimit += inc;
    }
}
