/*
 * Handles the editor's toolbar and window commands. Frames are imported and exported through
 * FrameArchive, and the current design is saved or deleted by raising the LayoutSaved,
 * AddToEventRequested, PresetSaved and FrameDeleted events. Every action reports its outcome
 * through ShowToastNotification, which shows one notice at a time and cancels the pending fade of
 * an earlier one. Toggle handlers flip a shared flag and then repaint their button, and zoom
 * handlers change _zoomMultiplier and leave UpdateCanvasMetrics to apply it. Nudging edits the
 * selected item's model coordinates first, then places its visual using _canvasDisplayScale and
 * refreshes the position fields and adorner.
 */
using LandaLor.Models;
using LandaLor.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace LandaLor.Views;

public partial class PhotoLayoutEditorView
{
    /// <summary>
    /// Chooses the import path by file extension: a package goes through FrameArchive.Import and
    /// replaces the design, and any other file goes to LoadFrameOrImage. An exception from either
    /// path becomes a failure toast instead of escaping the click handler.
    /// </summary>
    private void ImportLayout_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "Frame (*.zip;*.png;*.jpg;*.jpeg)|*.zip;*.png;*.jpg;*.jpeg",
            Title = "Nhập Frame"
        };
        if (dialog.ShowDialog() != true) return;
        try
        {
            // The comparison ignores case, so a file ending in .ZIP also takes the archive path.
            if (System.IO.Path.GetExtension(dialog.FileName).Equals(".zip", StringComparison.OrdinalIgnoreCase))
            {
                var loaded = FrameArchive.Import(dialog.FileName);
                // The undo snapshot is taken only after the archive has loaded, and before
                // LoadFromTemplate replaces the items. An import that throws therefore leaves no
                // undo entry, while a successful one can be undone.
                SaveUndoState("Nhập Frame");
                LoadFromTemplate(loaded);
                ShowToastNotification("Đã nhập frame, ô ảnh và QR. Bấm 'Lưu vào Sự kiện' để áp dụng.");
            }
            else LoadFrameOrImage(dialog.FileName);
        }
        catch (Exception ex) { ShowToastNotification("Không thể nhập frame: " + ex.Message, false); }
    }

    private void ExportLayout_Click(object sender, RoutedEventArgs e)
    {
        // The suggested file name is the design name with spaces turned into underscores, so
        // "Summer Party" becomes Summer_Party.zip. A null name gives frame.zip.
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "Gói Frame (*.zip)|*.zip",
            FileName = (_design.Name ?? "frame").Replace(" ", "_") + ".zip",
            Title = "Xuất Frame",
            AddExtension = true,
            DefaultExt = ".zip"
        };
        if (dialog.ShowDialog() != true) return;
        try
        {
            // The package is written from ToTemplateDefinition, a snapshot of the design taken at
            // the moment of export.
            FrameArchive.Export(ToTemplateDefinition(), dialog.FileName);
            ShowToastNotification("Đã xuất gói frame (.zip) gồm ảnh, ô chụp và QR.");
        }
        catch (Exception ex) { ShowToastNotification("Không thể xuất frame: " + ex.Message, false); }
    }

    private void SaveAsNew_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Saving only raises LayoutSaved with the live _design object. Handlers run
            // synchronously inside this try, so an exception from a handler is reported here as a
            // failure. With no subscriber, the success toast is still shown.
            LayoutSaved?.Invoke(this, _design);
            ShowToastNotification("Đã lưu layout '" + _design.Name + "' vào thư viện!");
        }
        catch (Exception ex) { ShowToastNotification("Không thể lưu frame: " + ex.Message, false); }
    }

    private void AddToEvent_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Works the same way as saving: the event handler does the work, and its exceptions
            // surface here as a failure toast.
            AddToEventRequested?.Invoke(this, _design);
            ShowToastNotification("Đã lưu '" + _design.Name + "' vào sự kiện!");
        }
        catch (Exception ex) { ShowToastNotification("Không thể lưu frame vào sự kiện: " + ex.Message, false); }
    }

    private void DeleteLayout_Click(object sender, RoutedEventArgs e)
    {
        // The confirmation text names the open event when there is one, and the library otherwise.
        var where = _currentEvent != null ? $"khỏi sự kiện '{_currentEvent.Name}'" : "khỏi thư viện";
        var choice = MessageBox.Show($"Xóa frame '{_design.Name}' {where}? Ảnh đã chụp được giữ lại.",
            "Xóa Frame", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (choice != MessageBoxResult.Yes) return;
        try
        {
            // When the design has no template id yet, no FrameDeleted is raised and only the
            // canvas reset below runs.
            var id = _currentTemplateId;
            if (!string.IsNullOrEmpty(id))
            {
                FrameDeleted?.Invoke(id);
                // Remove matched layout from sidebar list immediately in UI
                foreach (var l in EventLayouts.Where(l => l.Id == id).ToList())
                {
                    // Matches were copied with ToList before the loop, so removing them from
                    // EventLayouts does not disturb the enumeration. Every entry sharing the id is
                    // removed.
                    EventLayouts.Remove(l);
                }
            }

            // Start a new framing session with a unique ID generated in memory
            _currentTemplateId = Guid.NewGuid().ToString("N");

            // Both history stacks are cleared together with the items, so undo cannot bring the
            // deleted frame's items back under the new id. The undo and redo buttons are refreshed
            // only after the stacks are empty.
            _design.Items.Clear();
            _undoStack.Clear();
            _redoStack.Clear();
            UpdateUndoRedoButtons();
            _design.Name = "Frame mới";
            RebuildCanvas();
            UpdateTitleDisplay();

            ShowToastNotification("Đã xóa frame khỏi sự kiện. Ảnh đã chụp được giữ lại.");
        }
        catch (Exception ex) { ShowToastNotification("Không thể xóa frame: " + ex.Message, false); }
    }

    private void SaveAsPreset_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Cancelling returns null and a blank entry is whitespace, so either one leaves
            // without creating a preset.
            var presetName = PromptForText("Lưu thành Mẫu nhanh (Preset)", "Nhập tên mẫu bố cục mới:", _design.Name);
            if (string.IsNullOrWhiteSpace(presetName)) return;

            // The key carries the local time down to the second. The description counts only photo
            // slots, and ExtraShots is fixed at 1.
            var preset = new TemplatePresetDefinition
            {
                Key = "preset-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"),
                Name = presetName.Trim(),
                Category = "Custom",
                OutputKind = _design.PaperSize.Name,
                Description = $"Mẫu {_design.PaperSize.Name} gồm {_design.Items.Count(i => i.IsPhotoSlot)} ô ảnh tạo từ Trình thiết kế.",
                Width = _design.CanvasWidth,
                Height = _design.CanvasHeight,
                ExtraShots = 1
            };

            // Only photo slots are copied, so other items such as QR codes are not part of the
            // preset. Ordering by SlotIndex makes PhotoSlots follow slot numbering, and every slot
            // is given the Fill crop mode.
            foreach (var item in _design.Items.Where(i => i.IsPhotoSlot).OrderBy(i => i.SlotIndex))
            {
                preset.PhotoSlots.Add(new PhotoSlot
                {
                    PhotoNumber = item.SlotIndex,
                    Left = item.X,
                    Top = item.Y,
                    Width = item.Width,
                    Height = item.Height,
                    Rotation = item.Rotation,
                    CropMode = "Fill"
                });
            }

            // The preset is stored before PresetSaved is raised, so listeners only hear about a
            // stored preset. If SaveUserPreset throws, the event is skipped.
            TemplatePresetCatalog.SaveUserPreset(preset);
            PresetSaved?.Invoke(this, preset);
            ShowToastNotification($"Đã lưu mẫu nhanh '{preset.Name}' thành công!");
        }
        catch (Exception ex)
        {
            ShowToastNotification($"Lỗi khi lưu mẫu nhanh: {ex.Message}", false);
        }
    }

    /// <summary>
    /// Builds a modal dialog in code and returns the typed text only when Save closed it. Cancel,
    /// Esc (through IsCancel) or closing the window all return null. The owner falls back to the
    /// main window, and if there is none the dialog centers on the screen.
    /// </summary>
    private string? PromptForText(string title, string message, string initialValue)
    {
        string? result = null;
        var owner = Window.GetWindow(this) ?? Application.Current.MainWindow;
        var dialog = new Window
        {
            Owner = owner,
            Title = title,
            Width = 420,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
            ResizeMode = ResizeMode.NoResize,
            WindowStyle = WindowStyle.ToolWindow,
            Background = Brushes.White
        };

        var stack = new StackPanel { Margin = new Thickness(20) };
        stack.Children.Add(new TextBlock
        {
            Text = message,
            Foreground = FreezeBrush(Color.FromRgb(30, 41, 59)),
            FontWeight = FontWeights.SemiBold,
            FontSize = 13,
            Margin = new Thickness(0, 0, 0, 10),
            TextWrapping = TextWrapping.Wrap
        });

        var input = new TextBox
        {
            Text = initialValue,
            FontSize = 13,
            Padding = new Thickness(10, 7, 10, 7),
            Background = FreezeBrush(Color.FromRgb(248, 250, 252)),
            Foreground = FreezeBrush(Color.FromRgb(30, 41, 59)),
            BorderBrush = FreezeBrush(Color.FromRgb(203, 213, 225)),
            Margin = new Thickness(0, 0, 0, 16)
        };
        stack.Children.Add(input);

        var btnPanel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        var btnCancel = new Button
        {
            Content = "Hủy",
            Width = 84,
            Height = 34,
            IsCancel = true,
            Background = FreezeBrush(Color.FromRgb(241, 245, 249)),
            Foreground = FreezeBrush(Color.FromRgb(71, 85, 105)),
            BorderThickness = new Thickness(0),
            Margin = new Thickness(0, 0, 8, 0),
            Cursor = Cursors.Hand
        };
        // Closing without setting DialogResult makes ShowDialog return false, which leads to null.
        btnCancel.Click += (_, _) => dialog.Close();

        var btnSave = new Button
        {
            Content = "Lưu mẫu",
            Width = 96,
            Height = 34,
            IsDefault = true,
            Background = ActiveObsidianBg,
            Foreground = Brushes.White,
            FontWeight = FontWeights.Bold,
            BorderThickness = new Thickness(0),
            Cursor = Cursors.Hand
        };
        // The text is captured before DialogResult is set, because setting DialogResult on a modal
        // window closes it. Enter also triggers this handler through IsDefault.
        btnSave.Click += (_, _) =>
        {
            result = input.Text;
            dialog.DialogResult = true;
            dialog.Close();
        };

        btnPanel.Children.Add(btnCancel);
        btnPanel.Children.Add(btnSave);
        stack.Children.Add(btnPanel);
        dialog.Content = stack;

        // Focus and selection are set before ShowDialog, so typing replaces the preselected name.
        input.Focus();
        input.SelectAll();

        var res = dialog.ShowDialog();
        return res == true ? result : null;
    }

    // --- Toast Alert & Event Handlers ---
    public void ShowToastNotification(string message, bool isSuccess = true)
    {
        // Returns quietly when the toast elements are not available, for example before the
        // template is loaded.
        if (ToastNotificationBorder == null) return;

        // Cancelling the previous token stops an older pending fade-out from hiding this new
        // message early. The old source is disposed before it is replaced.
        _toastCts?.Cancel();
        _toastCts?.Dispose();
        _toastCts = new CancellationTokenSource();
        var token = _toastCts.Token;

        ToastNotificationBorder.Background = FreezeBrush(isSuccess ? Color.FromRgb(16, 185, 129) : Color.FromRgb(239, 68, 68));
        ToastNotificationBorder.BorderBrush = FreezeBrush(isSuccess ? Color.FromRgb(5, 150, 105) : Color.FromRgb(220, 38, 38));
        ToastIconText.Text = isSuccess ? "✓" : "⚠";
        ToastMessageText.Text = message;

        // Bright visual fade-in
        ToastNotificationBorder.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180)));

        // The message fades in over 180 ms, stays for 2.6 s and then fades out over 280 ms. A
        // cancelled delay shows up as IsCanceled and skips the fade. The continuation runs on the
        // thread pool, so the animation is sent back through Dispatcher.Invoke.
        Task.Delay(2600, token).ContinueWith(t =>
        {
            if (!t.IsCanceled)
            {
                Dispatcher.Invoke(() =>
                {
                    ToastNotificationBorder.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(280)));
                });
            }
        }, TaskScheduler.Default);
    }

    private void Pan_Click(object sender, RoutedEventArgs e)
    {
        // Turning pan mode on switches eyedropper punch mode off, so only one pointer mode is
        // active at a time. Turning pan mode off leaves the eyedropper alone.
        _isPanMode = !_isPanMode;
        if (_isPanMode && _isEyedropperPunchMode)
        {
            SetEyedropperMode(false);
        }
        UpdatePanToggleVisual();
        UpdateViewportCursor();
        ShowToastNotification(_isPanMode ? "Đã bật chế độ Bàn tay kéo trượt vùng nhìn" : "Đã tắt chế độ Bàn tay — trở về con trỏ chọn");
    }

    private void UpdatePanToggleVisual()
    {
        if (BtnPanMode != null) BtnPanMode.Background = _isPanMode ? ActiveObsidianBg : Brushes.Transparent;
        var panFill = _isPanMode ? Brushes.White : FreezeBrush(Color.FromRgb(39, 39, 42));
        if (IconPanPath != null) IconPanPath.Fill = panFill;
    }

    private void ToggleSnapGuides_Click(object sender, RoutedEventArgs e)
    {
        _snapGuidesEnabled = !_snapGuidesEnabled;
        // Turning guides off also removes any guides currently on screen.
        if (!_snapGuidesEnabled) ClearSnapGuides();
        UpdateSnapToggleVisual();
        ShowToastNotification(_snapGuidesEnabled ? "Đã bật đường gióng nam châm căn thẳng hàng" : "Đã tắt đường gióng nam châm");
    }

    private void UpdateSnapToggleVisual()
    {
        if (BtnSnapToggle != null) BtnSnapToggle.Background = _snapGuidesEnabled ? ActiveObsidianBg : Brushes.Transparent;
        var snapFill = _snapGuidesEnabled ? Brushes.White : FreezeBrush(Color.FromRgb(39, 39, 42));
        if (IconSnapPath != null) IconSnapPath.Fill = snapFill;
        if (IconSnapTipsPath != null) IconSnapTipsPath.Fill = snapFill;
    }

    /// <summary>
    /// Zoom moves in steps of 0.15, rounded to two decimals to stop floating-point drift, and stays
    /// within 0.25 to 4.0. For example, 1.0 becomes 1.15 and then 1.3. Zooming in from 3.95 gives
    /// min(4.0, 4.1) = 4.0, and zooming out from 0.3 gives 0.15, which clamps to 0.25.
    /// </summary>
    private void ZoomIn_Click(object sender, RoutedEventArgs e) { _zoomMultiplier = Math.Min(4.0, Math.Round((_zoomMultiplier + 0.15) * 100) / 100); UpdateCanvasMetrics(); }
    private void ZoomOut_Click(object sender, RoutedEventArgs e) { _zoomMultiplier = Math.Max(0.25, Math.Round((_zoomMultiplier - 0.15) * 100) / 100); UpdateCanvasMetrics(); }
    private void ZoomReset_Click(object sender, RoutedEventArgs e) { _zoomMultiplier = 1.0; UpdateCanvasMetrics(); }
    private void ZoomFit_Click(object sender, RoutedEventArgs e)
    {
        _zoomMultiplier = 1.0;
        UpdateCanvasMetrics();
        CenterCanvasInViewport();
    }

    private void CenterCanvasInViewport()
    {
        if (CenterScrollViewer != null)
        {
            // Each offset is half of (extent minus viewport): an extent of 2000 and a viewport of
            // 1200 give 400. When the content is smaller than the viewport, the value clamps to 0.
            CenterScrollViewer.ScrollToHorizontalOffset(Math.Max(0, (CenterScrollViewer.ExtentWidth - CenterScrollViewer.ViewportWidth) / 2));
            CenterScrollViewer.ScrollToVerticalOffset(Math.Max(0, (CenterScrollViewer.ExtentHeight - CenterScrollViewer.ViewportHeight) / 2));
        }
    }

    private void MinWindow_Click(object sender, RoutedEventArgs e)
    {
        var win = Window.GetWindow(this);
        if (win != null) win.WindowState = WindowState.Minimized;
    }

    /// <summary>
    /// The app's MainWindow leaves fullscreen through SetWindowMode(false). Any other window drops
    /// Topmost, becomes resizable and returns to the normal state.
    /// </summary>
    private void RestoreWindow_Click(object sender, RoutedEventArgs e)
    {
        // In the fullscreen main window, the restore button exits fullscreen
        if (Window.GetWindow(this) is MainWindow mw) mw.SetWindowMode(false);
        else
        {
            var win = Window.GetWindow(this);
            if (win != null)
            {
                win.Topmost = false;
                win.ResizeMode = ResizeMode.CanResizeWithGrip;
                win.WindowState = WindowState.Normal;
            }
        }
    }

    private void MaxWindow_Click(object sender, RoutedEventArgs e)
    {
        var win = Window.GetWindow(this);
        if (win != null)
        {
            win.Topmost = false;
            win.ResizeMode = ResizeMode.CanResizeWithGrip;
            win.WindowState = WindowState.Maximized;
        }
    }

    /// <summary>
    /// A double-click toggles between maximized and restored. A single left press drags the window,
    /// and when the window is maximized it is first restored under the cursor.
    /// </summary>
    private void WindowHeader_MouseDown(object sender, MouseButtonEventArgs e)
    {
        var win = Window.GetWindow(this);
        if (win == null || e.ChangedButton != MouseButton.Left) return;
        if (e.ClickCount == 2)
        {
            if (win.WindowState == WindowState.Maximized) RestoreWindow_Click(sender, e);
            else MaxWindow_Click(sender, e);
            return;
        }
        if (win.WindowState == WindowState.Maximized)
        {
            var cursorInWin = e.GetPosition(win);
            // The cursor's horizontal fraction is kept across the restore. A cursor at 480 in a
            // 1920-wide window gives 0.25, and if the restored width is 1000, Left becomes cursorX
            // - 250. Top keeps the cursor 22 units below the top edge, never above 0.
            var ratio = win.ActualWidth > 0 ? cursorInWin.X / win.ActualWidth : 0.5;
            var cursorInScreen = win.PointToScreen(cursorInWin);
            // PointToScreen gives device pixels, while Left and Top are in device-independent
            // units, so the point is divided by the DPI scale.
            var dpi = VisualTreeHelper.GetDpi(win);
            var cursorXDip = cursorInScreen.X / dpi.DpiScaleX;
            var cursorYDip = cursorInScreen.Y / dpi.DpiScaleY;
            RestoreWindow_Click(sender, e);
            win.Left = cursorXDip - win.Width * ratio;
            win.Top = Math.Max(0, cursorYDip - 22);
        }
        // DragMove throws when the left button is no longer pressed, and that exception is ignored
        // here.
        try { win.DragMove(); } catch { }
    }

    /// <summary>
    /// Null or whitespace text hides the pill, and any other text is shown in it.
    /// </summary>
    private void UpdateTouchDragHud(string? text)
    {
        if (TouchDragHudPill == null || TxtTouchDragHud == null)
            return;
        if (string.IsNullOrWhiteSpace(text))
        {
            TouchDragHudPill.Visibility = Visibility.Collapsed;
            return;
        }
        TxtTouchDragHud.Text = text;
        TouchDragHudPill.Visibility = Visibility.Visible;
    }

    private void TogglePrecisionMode_Click(object sender, RoutedEventArgs e)
    {
        _isPrecisionDragMode = !_isPrecisionDragMode;
        if (BtnPrecisionMode != null)
        {
            BtnPrecisionMode.Background = _isPrecisionDragMode ? ActiveObsidianBg : Brushes.Transparent;
        }
        if (TxtPrecisionMode != null)
        {
            // The label shows the current drag speed factor, 0.25x in precision mode and 1x
            // otherwise.
            TxtPrecisionMode.Text = _isPrecisionDragMode ? "0.25x" : "1x";
            TxtPrecisionMode.Foreground = _isPrecisionDragMode ? Brushes.White : FreezeBrush(Color.FromRgb(39, 39, 42));
        }
        ShowToastNotification(_isPrecisionDragMode
            ? "Chế độ Chỉnh mịn 0.25x: kéo/resize chậm siêu chính xác!"
            : "Đã về tốc độ kéo chuẩn 1x.");
    }

    private void ToggleTouchAspectLock_Click(object sender, RoutedEventArgs e)
    {
        // Unlike the other toggles, this one only repaints its button and shows no toast.
        _touchForceLockAspect = !_touchForceLockAspect;
        if (BtnTouchLockRatio != null)
        {
            BtnTouchLockRatio.Background = _touchForceLockAspect ? ActiveObsidianBg : Brushes.Transparent;
        }
        if (TxtTouchLockRatio != null)
        {
            TxtTouchLockRatio.Text = _touchForceLockAspect ? "Tỷ lệ: Khóa" : "Tỷ lệ: Tự do";
            TxtTouchLockRatio.Foreground = _touchForceLockAspect ? Brushes.White : FreezeBrush(Color.FromRgb(71, 85, 105));
        }
    }

    private void TouchNudge_Click(object sender, RoutedEventArgs e)
    {
        // Nothing happens when there is no selected item, no visual for it, or the item is locked.
        if (_selectedItem == null || _selectedVisual == null || _selectedItem.IsLocked) return;

        if (sender is not FrameworkElement fe || fe.Tag is not string dir) return;

        // The button Tag gives the direction: L and R change X by 1, U and D change Y by 1. Any
        // other tag gives zero movement and returns before an undo entry is recorded.
        double deltaX = dir == "L" ? -1 : (dir == "R" ? 1 : 0);
        double deltaY = dir == "U" ? -1 : (dir == "D" ? 1 : 0);

        if (deltaX == 0 && deltaY == 0) return;

        SaveUndoState("Nhích vị trí 1px");

        // Rounding snaps the result to a whole pixel. X = 10.4 nudged right becomes round(11.4) =
        // 11, while 10.6 nudged left becomes round(9.6) = 10 and does not move.
        _selectedItem.X = Math.Round(_selectedItem.X + deltaX);
        _selectedItem.Y = Math.Round(_selectedItem.Y + deltaY);

        // Model units are multiplied by the display scale, so X = 120 at a scale of 0.5 is placed
        // at 60.
        Canvas.SetLeft(_selectedVisual, _selectedItem.X * _canvasDisplayScale);
        Canvas.SetTop(_selectedVisual, _selectedItem.Y * _canvasDisplayScale);

        // _isUpdatingUi is raised while the position boxes are written, so handlers that check it
        // can tell these writes from user typing.
        _isUpdatingUi = true;
        if (TxtPosX != null) TxtPosX.Text = FormatDimension(_selectedItem.X);
        if (TxtPosY != null) TxtPosY.Text = FormatDimension(_selectedItem.Y);
        _isUpdatingUi = false;

        UpdateAdorner();
    }
}
