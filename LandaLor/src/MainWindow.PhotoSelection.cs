/*
 * Runs the photo-selection stage that follows a shoot. It builds one slot model for each frame
 * slot and one thumbnail model for each captured photo. The guest then pairs them by tapping a
 * thumbnail and then a slot, or by dragging with a mouse. _selectedThumbnailForPlacement holds the
 * thumbnail waiting to be placed, and every pairing goes through AssignThumbnailToSlot so that a photo
 * sits in at most one slot. Confirming passes the slot paths, in slot order, to
 * ComposeCurrentSession, then either prints automatically or moves on to filter choice or review.
 */
using Microsoft.Win32;
using QRCoder;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Printing;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;
using System.Threading;
using System.Threading.Tasks;
using LandaLor.Models;
using LandaLor.Services;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using TextBox = System.Windows.Controls.TextBox;
using CheckBox = System.Windows.Controls.CheckBox;
using Border = System.Windows.Controls.Border;
using Control = System.Windows.Controls.Control;
using Brush = System.Windows.Media.Brush;
using ListBox = System.Windows.Controls.ListBox;
using SelectionChangedEventArgs = System.Windows.Controls.SelectionChangedEventArgs;
using Binding = System.Windows.Data.Binding;
using MediaTimer = System.Timers.Timer;
using ElapsedEventHandler = System.Timers.ElapsedEventHandler;
using Size = System.Windows.Size;

namespace LandaLor;

public partial class MainWindow
{
    /// <summary>
    /// True from InitPhotoSelectionModeAsync until the chosen photos are composed.
    /// </summary>
    private bool _isPhotoSelecting;
    /// <summary>
    /// The thumbnail the next tap on a slot places; null when none waits.
    /// </summary>
    private PhotoThumbnailSelectionModel? _selectedThumbnailForPlacement;
    /// <summary>
    /// Where the mouse went down on a thumbnail, for the drag distance check.
    /// </summary>
    private Point _dragStartPoint;
    /// <summary>
    /// 1 while ConfirmPhotoSelection_Click composes; switched with Interlocked.
    /// </summary>
    private int _isConfirmingPhotoSelection;
    private DispatcherTimer? _selectionTimeoutTimer;

    /// <summary>
    /// With the event's PhotoSelectionMinutes set, shot selection ends by itself when the time is
    /// up: the slots are filled as the auto-fill button does and the frame is composed, as the
    /// guest's own buttons would.
    /// </summary>
    private void StartSelectionTimeout()
    {
        StopSelectionTimeout();
        int minutes = SelectedEvent?.PhotoSelectionMinutes ?? 0;
        if (minutes <= 0)
        {
            return;
        }

        _selectionTimeoutTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(minutes) };
        _selectionTimeoutTimer.Tick += (_, _) =>
        {
            StopSelectionTimeout();
            if (!_isPhotoSelecting)
            {
                return;
            }

            AutoFillSlotPhotos_Click(this, new RoutedEventArgs());
            ConfirmPhotoSelection_Click(this, new RoutedEventArgs());
        };
        _selectionTimeoutTimer.Start();
    }

    private void StopSelectionTimeout()
    {
        _selectionTimeoutTimer?.Stop();
        _selectionTimeoutTimer = null;
    }

    /// <summary>
    /// Needs the template and the captured Photos to be set already; with no template it returns
    /// without touching either collection. Cancellation is checked before and after each bitmap
    /// load, so a cancelled call can leave the thumbnail list only partly filled.
    /// </summary>
    public async Task InitPhotoSelectionModeAsync(CancellationToken cancellationToken = default)
    {
        if (SelectedTemplate == null) return;

        PhotoSelectionSlots.Clear();
        // Slots are listed in PhotoNumber order, and ConfirmPhotoSelection_Click later reads them
        // back in that same order through SlotNumber.
        foreach (var slot in SelectedTemplate.PhotoSlots.OrderBy(s => s.PhotoNumber))
        {
            PhotoSelectionSlots.Add(new PhotoSlotSelectionModel
            {
                SlotNumber = slot.PhotoNumber,
                Slot = slot
            });
        }

        AvailablePhotoThumbnails.Clear();
        // The loop runs over a copy of Photos, so it does not depend on Photos staying unchanged
        // across the awaits below.
        var capturedPhotos = Photos.ToArray();
        for (int i = 0; i < capturedPhotos.Length; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var p = capturedPhotos[i];
            string effectivePath = p.FilePath;
            // With the beauty filter on, the thumbnail shows the processed image when
            // BeautyFilterService provides one. The model still keeps the original path, so slot
            // assignment and composition work on the original files.
            if (SelectedEvent?.BeautyFilterEnabled == true)
            {
                effectivePath = BeautyFilterService.GetProcessedOrOriginal(p.FilePath);
            }

            // Decoding runs on a pool thread so the UI stays responsive; ShotNumber is the 1-based
            // capture order.
            var thumb = await Task.Run(() => LoadBitmap(effectivePath, 1600), cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            AvailablePhotoThumbnails.Add(new PhotoThumbnailSelectionModel
            {
                ShotNumber = i + 1,
                FilePath = p.FilePath, // Keep original file path
                Thumbnail = thumb
            });
        }

        // The first thumbnail is preselected, so a guest can tap a slot straight away.
        _selectedThumbnailForPlacement = AvailablePhotoThumbnails.FirstOrDefault();
        if (_selectedThumbnailForPlacement != null)
        {
            _selectedThumbnailForPlacement.IsSelected = true;
        }

        OnPropertyChanged(nameof(SelectionFrameColumnWidth));
        OnPropertyChanged(nameof(SelectionPhotoHeight));
        SelectionPhotosScroll.ScrollToTop();

        // The stage flags are switched and the selection timeout is started only after both lists
        // are fully built.
        _isPhotoSelecting = true;
        SetCapturing(false);
        WorkflowStage = "Chọn ảnh vào khung";
        WorkflowStageDetail = $"Đã chụp {Photos.Count} tấm. Chạm vào ảnh và chạm vào ô khung để ghép.";
        StatusText = "Chọn ảnh yêu thích để ghép vào khung.";
        StartSelectionTimeout();
        NotifyPhotoSelectionState();
        NotifyLiveSharingVisibilities();
    }

    /// <summary>
    /// Places thumb into slotModel and keeps the pairing one-to-one, matching paths without regard
    /// to case. Example: thumbnail 2 sits in slot 1 and is dropped on slot 3, which holds thumbnail
    /// 5. Thumbnail 5 is released, slot 1 is emptied, and slot 3 takes thumbnail 2.
    /// </summary>
    private void AssignThumbnailToSlot(PhotoSlotSelectionModel slotModel, PhotoThumbnailSelectionModel thumb)
    {
        // If the slot already holds a photo, release that photo's thumbnail first
        if (!string.IsNullOrEmpty(slotModel.AssignedPhotoPath))
        {
            var oldThumb = AvailablePhotoThumbnails.FirstOrDefault(t => string.Equals(t.FilePath, slotModel.AssignedPhotoPath, StringComparison.OrdinalIgnoreCase));
            // Skipped when the same thumbnail is placed again on its own slot, because its slot
            // number is set again below anyway.
            if (oldThumb != null && oldThumb != thumb)
            {
                oldThumb.AssignedSlotNumber = null;
            }
        }

        // If this thumbnail is already assigned to another slot, clear that other slot
        var otherSlot = PhotoSelectionSlots.FirstOrDefault(s => s != slotModel && string.Equals(s.AssignedPhotoPath, thumb.FilePath, StringComparison.OrdinalIgnoreCase));
        if (otherSlot != null)
        {
            otherSlot.AssignedPhotoPath = null;
            otherSlot.CroppedPhoto = null;
            otherSlot.AssignedPhotoNumber = null;
        }

        slotModel.AssignedPhotoPath = thumb.FilePath;
        slotModel.AssignedPhotoNumber = thumb.ShotNumber;
        
        try
        {
            // The slot preview is the thumbnail cropped to the slot; if cropping throws, the
            // uncropped thumbnail is shown instead.
            slotModel.CroppedPhoto = thumb.Thumbnail == null ? null : TemplateComposer.CropToSlot(thumb.Thumbnail, slotModel.Slot);
        }
        catch
        {
            slotModel.CroppedPhoto = thumb.Thumbnail;
        }

        thumb.AssignedSlotNumber = slotModel.SlotNumber;

        // Auto select the next unassigned thumbnail to make continuous fill easier
        var nextThumb = AvailablePhotoThumbnails.FirstOrDefault(t => !t.IsAssigned);
        // Selection moves to the first thumbnail not yet placed; when every thumbnail is placed,
        // the current selection stays as it is.
        if (nextThumb != null)
        {
            foreach (var t in AvailablePhotoThumbnails)
            {
                t.IsSelected = false;
            }
            nextThumb.IsSelected = true;
            _selectedThumbnailForPlacement = nextThumb;
        }

        NotifyPhotoSelectionState();
    }

    private void NotifyPhotoSelectionState()
    {
        // Raises change notifications for the computed properties that depend on slot filling and
        // selection, so bindings re-read them.
        OnPropertyChanged(nameof(CanConfirmPhotoSelection));
        OnPropertyChanged(nameof(PhotoSelectionProgressText));
        OnPropertyChanged(nameof(PhotoSelectionBottomHint));
        OnPropertyChanged(nameof(ConfirmButtonBackground));
    }

    private void Thumbnail_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // Tapping a thumbnail makes it the only selected one and records the pointer position as
        // the start point of a possible mouse drag.
        if (sender is FrameworkElement fe && fe.DataContext is PhotoThumbnailSelectionModel thumb)
        {
            foreach (var t in AvailablePhotoThumbnails)
            {
                t.IsSelected = false;
            }
            thumb.IsSelected = true;
            _selectedThumbnailForPlacement = thumb;
            _dragStartPoint = e.GetPosition(null);
            NotifyPhotoSelectionState();
        }
    }

    private void Thumbnail_MouseMove(object sender, MouseEventArgs e)
    {
        // Only mouse input with the left button held can start a drag. Touch and stylus input,
        // which carries a StylusDevice, stays on the tap-to-place path.
        if (e.StylusDevice == null && e.LeftButton == MouseButtonState.Pressed)
        {
            if (sender is FrameworkElement fe && fe.DataContext is PhotoThumbnailSelectionModel thumb)
            {
                var currentPoint = e.GetPosition(null);
                var diff = _dragStartPoint - currentPoint;
                // The drag begins only once the pointer has moved past the system minimum drag
                // distance on either axis from the MouseDown point, so a plain click never starts
                // one.
                if (Math.Abs(diff.X) > SystemParameters.MinimumHorizontalDragDistance ||
                    Math.Abs(diff.Y) > SystemParameters.MinimumVerticalDragDistance)
                {
                    // Initiate drag operation
                    DragDrop.DoDragDrop(fe, thumb, DragDropEffects.Copy);
                }
            }
        }
    }

    private void Slot_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.DataContext is PhotoSlotSelectionModel slotModel)
        {
            // With a thumbnail waiting, the tap places it; otherwise the tap only highlights this
            // slot.
            if (_selectedThumbnailForPlacement != null)
            {
                AssignThumbnailToSlot(slotModel, _selectedThumbnailForPlacement);
            }
            else
            {
                foreach (var s in PhotoSelectionSlots)
                {
                    s.IsSelected = false;
                }
                slotModel.IsSelected = true;
            }
        }
    }

    private void Slot_DragOver(object sender, DragEventArgs e)
    {
        // Only drags that carry a thumbnail model show the copy effect, and the event is marked
        // handled so that the effect set here is the one used.
        if (e.Data.GetDataPresent(typeof(PhotoThumbnailSelectionModel)))
        {
            e.Effects = DragDropEffects.Copy;
        }
        else
        {
            e.Effects = DragDropEffects.None;
        }
        e.Handled = true;
    }

    private void Slot_Drop(object sender, DragEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.DataContext is PhotoSlotSelectionModel slotModel)
        {
            var thumb = e.Data.GetData(typeof(PhotoThumbnailSelectionModel)) as PhotoThumbnailSelectionModel;
            if (thumb != null)
            {
                AssignThumbnailToSlot(slotModel, thumb);
                e.Handled = true;
            }
        }
    }

    /// <summary>
    /// Empties one slot and frees its thumbnail for reuse, and does nothing for an empty slot; the
    /// selected thumbnail is left unchanged.
    /// </summary>
    private void UnassignSlot_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.DataContext is PhotoSlotSelectionModel slotModel)
        {
            if (!string.IsNullOrEmpty(slotModel.AssignedPhotoPath))
            {
                var assignedThumb = AvailablePhotoThumbnails.FirstOrDefault(t => string.Equals(t.FilePath, slotModel.AssignedPhotoPath, StringComparison.OrdinalIgnoreCase));
                if (assignedThumb != null)
                {
                    assignedThumb.AssignedSlotNumber = null;
                }
                slotModel.AssignedPhotoPath = null;
                slotModel.CroppedPhoto = null;
                slotModel.AssignedPhotoNumber = null;
                NotifyPhotoSelectionState();
            }
        }
    }

    private void AutoFillSlotPhotos_Click(object sender, RoutedEventArgs e)
    {
        // Pairs slot i with thumbnail i, with slots in PhotoNumber order and thumbnails in shot
        // order. When there are fewer photos than slots, the remaining slots keep whatever they
        // had. Example: with 4 slots and 3 photos, slots 1 to 3 get shots 1 to 3.
        int slotsCount = PhotoSelectionSlots.Count;
        int thumbsCount = AvailablePhotoThumbnails.Count;
        for (int i = 0; i < slotsCount; i++)
        {
            if (i < thumbsCount)
            {
                AssignThumbnailToSlot(PhotoSelectionSlots[i], AvailablePhotoThumbnails[i]);
            }
        }
        NotifyPhotoSelectionState();
    }

    private void ClearSlotPhotos_Click(object sender, RoutedEventArgs e)
    {
        // Resets every slot and every thumbnail, then preselects the first thumbnail just as at
        // the start of the stage.
        foreach (var slot in PhotoSelectionSlots)
        {
            slot.AssignedPhotoPath = null;
            slot.CroppedPhoto = null;
            slot.AssignedPhotoNumber = null;
        }

        foreach (var thumb in AvailablePhotoThumbnails)
        {
            thumb.AssignedSlotNumber = null;
            thumb.IsSelected = false;
        }

        _selectedThumbnailForPlacement = AvailablePhotoThumbnails.FirstOrDefault();
        if (_selectedThumbnailForPlacement != null)
        {
            _selectedThumbnailForPlacement.IsSelected = true;
        }

        NotifyPhotoSelectionState();
    }

    /// <summary>
    /// As an async void event handler, it catches its own exceptions and shows them through
    /// ShowError, since there is no caller to receive them.
    /// </summary>
    private async void ConfirmPhotoSelection_Click(object sender, RoutedEventArgs e)
    {
        if (!CanConfirmPhotoSelection)
        {
            ShowNonBlockingWarning("Vui lòng lấp đầy đủ các ô ảnh trong khung trước khi hoàn tất.", "LANDALOR");
            return;
        }

        // _isConfirmingPhotoSelection is switched atomically from 0 to 1, so repeated taps are
        // ignored while composition runs; the finally block resets it to 0.
        if (Interlocked.CompareExchange(ref _isConfirmingPhotoSelection, 1, 0) != 0)
        {
            return;
        }

        // The selection timeout is stopped before the long composition await begins.
        StopSelectionTimeout();

        try
        {
            // Paths are passed in SlotNumber order, which matches the frame's slot order.
            var selectedPaths = PhotoSelectionSlots
                .OrderBy(s => s.SlotNumber)
                .Select(s => s.AssignedPhotoPath)
                .ToList();

            await ComposeCurrentSession(selectedPaths!);

            _isPhotoSelecting = false;
            OnPropertyChanged(nameof(BoothPhotoSelectionVisibility));
            OnPropertyChanged(nameof(BoothReviewActionsVisibility));
            NotifyLiveSharingVisibilities();
            
            // Prints automatically here only when no filter choice is pending. Otherwise
            // FinishFilterSelectionAndShowReviewAsync does the automatic print once the filter has
            // been applied.
            if (SelectedEvent?.AutoPrintAfterCapture == true && !_isFilterSelecting)
            {
                WorkflowStageDetail = "Đã ghép khung từ ảnh bạn chọn. Đang gửi lệnh in tự động.";
                PrintWithProfile(GetTargetPrinterProfile(SelectedTemplate, _lastCompositePath));
            }
            else
            {
                WorkflowStage = _isFilterSelecting ? "Chọn bộ lọc màu" : "Xem lại";
                WorkflowStageDetail = _isFilterSelecting ? "Hãy chọn bộ lọc màu yêu thích cho ảnh của bạn." : "Đã ghép khung từ ảnh bạn chọn. Chọn In ảnh, QR / Chia sẻ, Chụp lại hoặc Xong.";
            }
            StatusText = "Đã hoàn tất chọn ảnh và ghép khung thành công.";
        }
        catch (Exception ex)
        {
            ShowError(ex);
        }
        finally
        {
            Interlocked.Exchange(ref _isConfirmingPhotoSelection, 0);
        }
    }
}
