/*
 * Lets operators drag two live-view overlays by touch, keeps the per-event backup list sorted, and
 * runs the delete, cloud-cleanup and push actions for each backup row. Both overlays share one set
 * of touch fields: a drag starts in BeginLiveOverlayTouch, each move passes through
 * AdvanceLiveOverlayTouch (a dead zone, then the smoother), and EndLiveOverlayTouch clears the
 * fields and saves only if the finger really moved. RefreshUploadSummaryAsync reads the summaries
 * off the UI thread into _rawUploadSummaries, and ApplyBackupSort copies them in order into the
 * bound UploadSummaries. The row actions find the local event by id and ask for a typed OK before
 * any deletion.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using LandaLor.Controls;
using LandaLor.Models;
using LandaLor.Services;
using Microsoft.Win32;
using Point = System.Windows.Point;
using IOPath = System.IO.Path;
using MediaColor = System.Windows.Media.Color;

namespace LandaLor;

public partial class MainWindow : Window, INotifyPropertyChanged
{
    private void LiveViewRecBadge_PreviewTouchMove(object sender, TouchEventArgs e)
    {
        // Only the touch device that owns the current drag, with target "Rec", may move the badge;
        // other fingers fall through unhandled.
        if (_liveOverlayTouchId != e.TouchDevice.Id || _liveOverlayTouchTarget != "Rec" || SelectedEvent == null) return;
        // The touch point is taken relative to the preview grid, or to the window if the grid is
        // missing.
        UIElement logicalRef = LiveViewPreviewGrid ?? (UIElement)this;
        // A false result means the finger is still inside the dead zone; the event is still marked
        // handled, so the move goes no further.
        if (!AdvanceLiveOverlayTouch(e.GetTouchPoint(logicalRef).Position, out var cur)) { e.Handled = true; return; }

        ApplyLiveOverlayRecPosition(cur);
        e.Handled = true;
    }

    private void LiveViewRecBadge_PreviewTouchUp(object sender, TouchEventArgs e)
    {
        if (_liveOverlayTouchId != e.TouchDevice.Id || _liveOverlayTouchTarget != "Rec") return;
        // A drag that left the dead zone is settled at the smoother's lift-off point instead of
        // the last filtered sample; a plain tap never moves the badge.
        if (_liveOverlayTouchExceededDeadZone) ApplyLiveOverlayRecPosition(_liveOverlayTouchSmoother.GetStableLiftOffPoint());
        if (sender is UIElement el)
        {
            // Errors from releasing capture are ignored, so the drag state below is always
            // cleared.
            try { el.ReleaseTouchCapture(e.TouchDevice); } catch { }
        }
        // Events are saved only when the badge actually moved.
        EndLiveOverlayTouch(_liveOverlayTouchExceededDeadZone);
        e.Handled = true;
    }

    private void ApplyLiveOverlayRecPosition(Point cur)
    {
        if (SelectedEvent == null) return;
        // Deltas are measured from the drag's start point rather than from the previous move, so
        // each move sets the absolute position and errors do not add up.
        double rawDx = cur.X - _liveViewRecDragStartMouse.X;
        double rawDy = cur.Y - _liveViewRecDragStartMouse.Y;

        // The factor is 2.4, so a 100-unit finger move shifts the stored offset by 240.
        double scale = 3840.0 / 1600.0;
        double dx = rawDx * scale;
        double dy = rawDy * scale;

        // The bounds use half the button width on both axes: a 200-wide button gives X within ±860
        // and Y within ±440. The int cast truncates toward zero.
        double halfW = BoothLiveViewRecButtonWidth / 2.0;
        SelectedEvent.LiveViewRecOffsetX = (int)Math.Clamp(_liveViewRecDragStartOffsetX + dx, -(960 - halfW), 960 - halfW);
        SelectedEvent.LiveViewRecOffsetY = (int)Math.Clamp(_liveViewRecDragStartOffsetY + dy, -(540 - halfW), 540 - halfW);

        // Both the editor-preview and the scaled booth offsets derive from the stored offsets, so
        // all four bindings are notified.
        OnPropertyChanged(nameof(LiveViewRecPreviewOffsetX));
        OnPropertyChanged(nameof(LiveViewRecPreviewOffsetY));
        OnPropertyChanged(nameof(BoothRecScaledOffsetX));
        OnPropertyChanged(nameof(BoothRecScaledOffsetY));
    }

    private void LiveViewThumbnailBox_PreviewTouchDown(object sender, TouchEventArgs e)
    {
        // A second finger cannot start a drag while another touch owns one.
        if (SelectedEvent == null || _liveOverlayTouchId.HasValue) return;
        if (!(sender is UIElement el)) return;
        // The move handler uses the same fallback chain (canvas, then grid, then window), so start
        // and move points share one coordinate frame.
        UIElement logicalRef = LiveViewOverlayCanvas ?? LiveViewPreviewGrid ?? (UIElement)this;
        Point pt = e.GetTouchPoint(logicalRef).Position;
        _liveViewDragStartPoint = pt;
        // The start offsets are captured so ApplyLiveOverlayThumbPosition can add the total delta
        // to them.
        _liveViewStartOffsetX = SelectedEvent.LayoutPreviewOffsetX;
        _liveViewStartOffsetY = SelectedEvent.LayoutPreviewOffsetY;

        BeginLiveOverlayTouch(el, "Thumb", e.TouchDevice, pt);
        e.Handled = true;
    }

    private void LiveViewThumbnailBox_PreviewTouchMove(object sender, TouchEventArgs e)
    {
        if (_liveOverlayTouchId != e.TouchDevice.Id || _liveOverlayTouchTarget != "Thumb" || SelectedEvent == null) return;
        UIElement logicalRef = LiveViewOverlayCanvas ?? LiveViewPreviewGrid ?? (UIElement)this;
        if (!AdvanceLiveOverlayTouch(e.GetTouchPoint(logicalRef).Position, out var cur)) { e.Handled = true; return; }

        ApplyLiveOverlayThumbPosition(cur);
        e.Handled = true;
    }

    private void LiveViewThumbnailBox_PreviewTouchUp(object sender, TouchEventArgs e)
    {
        if (_liveOverlayTouchId != e.TouchDevice.Id || _liveOverlayTouchTarget != "Thumb") return;
        if (_liveOverlayTouchExceededDeadZone) ApplyLiveOverlayThumbPosition(_liveOverlayTouchSmoother.GetStableLiftOffPoint());
        if (sender is UIElement el)
        {
            try { el.ReleaseTouchCapture(e.TouchDevice); } catch { }
        }
        EndLiveOverlayTouch(_liveOverlayTouchExceededDeadZone);
        e.Handled = true;
    }

    private void ApplyLiveOverlayThumbPosition(Point cur)
    {
        if (SelectedEvent == null) return;
        double rawDx = cur.X - _liveViewDragStartPoint.X;
        double rawDy = cur.Y - _liveViewDragStartPoint.Y;

        double scale = 3840.0 / 1600.0;
        double dx = rawDx * scale;
        double dy = rawDy * scale;

        // Offsets are rounded to whole units and, unlike the badge, are not clamped.
        SelectedEvent.LayoutPreviewOffsetX = Math.Round(_liveViewStartOffsetX + dx);
        SelectedEvent.LayoutPreviewOffsetY = Math.Round(_liveViewStartOffsetY + dy);

        // The thumbnails are redrawn at the new offset while the finger is still down.
        RefreshLiveViewEditorThumbnails();
    }

    /// <summary>
    /// The one touch that drags a live-view overlay item: its device id and target ("Close",
    /// "Rec" or "Thumb"), null while no finger holds one; where it went down, whether it has left
    /// the dead zone, and the scroll lock held while it moves.
    /// </summary>
    private int? _liveOverlayTouchId;
    private string? _liveOverlayTouchTarget;
    private Point _liveOverlayTouchDownPos;
    private bool _liveOverlayTouchExceededDeadZone;
    private TouchScrollLockScope? _liveOverlayScrollLock;

    private void BeginLiveOverlayTouch(UIElement el, string target, TouchDevice device, Point pt)
    {
        // Recording the device id and target here is what gates every later move and up handler.
        _liveOverlayTouchId = device.Id;
        _liveOverlayTouchTarget = target;
        _liveOverlayTouchExceededDeadZone = false;
        _liveOverlayTouchDownPos = pt;
        _liveOverlayTouchSmoother.Reset(pt);
        // Any earlier scroll lock is disposed first, so at most one lock is held at a time.
        _liveOverlayScrollLock?.Dispose();
        _liveOverlayScrollLock = new TouchScrollLockScope(el);
        // Capturing the device keeps its move and up events coming to this element even after the
        // finger slides off it; capture failures are ignored.
        try { el.CaptureTouch(device); } catch { }
    }

    private bool AdvanceLiveOverlayTouch(Point raw, out Point smooth)
    {
        // Once past the dead zone, the flag stays set for the rest of the drag, so later small
        // moves are not held back.
        if (!_liveOverlayTouchExceededDeadZone)
        {
            // The dead zone is 2.5 units: a move of (2, 1) has length about 2.24 and is held back,
            // while (2, 2) has length about 2.83 and starts the drag.
            if ((raw - _liveOverlayTouchDownPos).Length < 2.5)
            {
                smooth = raw; return false;
            }
            _liveOverlayTouchExceededDeadZone = true;
        }
        smooth = _liveOverlayTouchSmoother.Filter(raw);
        return true;
    }

    private void LiveViewOverlay_LostTouchCapture(object sender, TouchEventArgs e)
    {
        // Losing capture ends the drag, saving if it had moved; a touch id that does not own the
        // drag is ignored.
        if (_liveOverlayTouchId == e.TouchDevice.Id) EndLiveOverlayTouch(_liveOverlayTouchExceededDeadZone);
    }

    private void EndLiveOverlayTouch(bool save)
    {
        // Clearing the id is what lets the next touch-down start a new drag.
        _liveOverlayTouchId = null;
        _liveOverlayTouchTarget = null;
        _liveOverlayTouchExceededDeadZone = false;
        _liveOverlayScrollLock?.Dispose();
        _liveOverlayScrollLock = null;
        if (save)
        {
            // A failed save is swallowed so the end of a drag never throws.
            try { SaveEvents(); } catch { }
        }
    }

    public string SelectedBackupSort
    {
        get => _selectedBackupSort;
        set
        {
            // A re-sort happens only when the chosen label actually changes.
            if (SetProperty(ref _selectedBackupSort, value))
            {
                ApplyBackupSort();
            }
        }
    }

    private void ApplyBackupSort()
    {
        // With no raw summaries, the bound collection is emptied.
        if (_rawUploadSummaries.Count == 0) { UploadSummaries.Clear(); return; }

        IEnumerable<EventUploadSummary> sorted = _rawUploadSummaries;
        IOrderedEnumerable<EventUploadSummary> ordered;

        // Cases match the exact display labels; two labels map to each created-at order, and any
        // unknown label gets the default, newest event date first.
        switch (_selectedBackupSort)
        {
            case "Theo ngày tổ chức (Mới nhất)":
                ordered = sorted.OrderByDescending(x => x.EffectiveEventDateTime).ThenByDescending(x => x.CreatedAt);
                break;
            case "Theo ngày tổ chức (Cũ nhất)":
                ordered = sorted.OrderBy(x => x.EffectiveEventDateTime).ThenBy(x => x.CreatedAt);
                break;
            case "Từ mới đến cũ (Ngày tạo)":
            case "Từ mới đến cũ":
                ordered = sorted.OrderByDescending(x => x.CreatedAt);
                break;
            case "Từ cũ đến mới (Ngày tạo)":
            case "Từ cũ đến mới":
                ordered = sorted.OrderBy(x => x.CreatedAt);
                break;
            case "Dung lượng lớn nhất":
                ordered = sorted.OrderByDescending(x => x.StorageBytes);
                break;
            case "Tên sự kiện (A → Z)":
                ordered = sorted.OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase);
                break;
            case "Tiến độ sao lưu":
                // The least-complete events come first, with ties broken by name.
                ordered = sorted.OrderBy(x => x.Percent).ThenBy(x => x.Name);
                break;
            default:
                ordered = sorted.OrderByDescending(x => x.EffectiveEventDateTime).ThenByDescending(x => x.CreatedAt);
                break;
        }

        sorted = ordered;
        // The same collection instance is cleared and refilled, so bindings to UploadSummaries
        // stay attached.
        UploadSummaries.Clear();
        foreach (var item in sorted)
        {
            UploadSummaries.Add(item);
        }
    }

    /// <summary>
    /// Copies only the id, cloud and date fields into new objects, so the background read works on
    /// copies and not on events the UI thread may be editing.
    /// </summary>
    private EventDefinition[] UploadEventSnapshot()
    {
        return _allEvents.Select(e => new EventDefinition
        {
            Id = e.Id,
            Name = e.Name,
            DataDirectory = e.DataDirectory,
            CloudOwnerId = e.CloudOwnerId,
            CloudRevision = e.CloudRevision,
            CreatedAt = e.CreatedAt,
            UpdatedAt = e.UpdatedAt,
            EventDate = e.EventDate,
            EventTime = e.EventTime,
            IsCloudOnly = e.IsCloudOnly
        }).ToArray();
    }

    private bool _readingUploads;

    private async Task RefreshUploadSummaryAsync()
    {
        // Re-entry guard: a call during a running read returns at once and does not wait for that
        // read.
        if (_readingUploads)
        {
            return;
        }

        _readingUploads = true;
        try
        {
            var events = UploadEventSnapshot();
            // The read runs on the thread pool; after the await, the code is back on the UI
            // thread, which updates the collections.
            var entries = await Task.Run(() => _cloudSyncService.ReadUploadSummaries(events));
            _rawUploadSummaries.Clear();
            _rawUploadSummaries.AddRange(entries);
            ApplyBackupSort();
            // Example: two events with 3 of 10 and 0 of 5 files left show "Còn 3 / 15 tệp".
            UploadSummaryStatus = entries.Count == 0
                ? "Chưa có ảnh đã chụp trên máy này."
                : $"Tổng cộng {entries.Count} sự kiện · Còn {entries.Sum(r => r.Remaining)} / {entries.Sum(r => r.Total)} tệp · Cập nhật {DateTime.Now:HH:mm:ss}";
            OnPropertyChanged(nameof(UploadSummaryStatus));
        }
        catch
        {
            UploadSummaryStatus = "Chưa đọc được trạng thái sao lưu. Bấm làm mới để thử lại.";
            OnPropertyChanged(nameof(UploadSummaryStatus));
        }
        finally
        {
            _readingUploads = false;
        }
    }

    private async void RefreshUploadSummary_Click(object sender, RoutedEventArgs e)
    {
        // The summary refresh finishes before the configuration sync starts.
        await RefreshUploadSummaryAsync();
        await SyncConfigurationsAsync();
    }

    private async void DeleteBackupEvent_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: EventUploadSummary item })
        {
            return;
        }

        // Deletion is refused while a capture, configuration job or download is running.
        if (_isCapturing || _configurationBusy || _downloadingEvent)
        {
            StatusText = "Vui lòng đợi chụp hoặc đồng bộ hoàn tất trước khi xóa.";
            return;
        }

        var result = PromptForText("Xác nhận xóa sự kiện", $"Bạn đang yêu cầu XÓA TOÀN BỘ sự kiện '{item.Name}' khỏi máy tính và Cloud Web.\n\nNhập chính xác chữ 'OK' vào ô bên dưới để xác nhận xóa:", "");
        // A cancelled prompt gives null, which fails the check; any casing of "ok" with
        // surrounding spaces passes.
        if (!string.Equals(result?.Trim(), "OK", StringComparison.OrdinalIgnoreCase))
        {
            StatusText = "Đã hủy xóa: Chưa nhập OK.";
            return;
        }

        if (!string.IsNullOrWhiteSpace(item.EventId))
        {
            // The id stays in _deletingEventIds for the whole operation; the finally block removes
            // it even if deletion throws.
            _deletingEventIds.Add(item.EventId);
        }

        try
        {
            bool cloudDeleted = false;
            bool cloudFailed = false;
            string cloudFailMsg = string.Empty;

            // The cloud delete is tried only when signed in. A not-found reply counts as deleted,
            // and other errors are kept so the local deletion still goes ahead.
            if (LicenseService.Current.IsAuthenticated)
            {
                try
                {
                    await LicenseService.Current.RequestAsync($"/events/{item.EventId}", HttpMethod.Delete, new { confirmation = "OK" });
                    cloudDeleted = true;
                }
                catch (Exception ex)
                {
                    if (IsCloudNotFoundError(ex))
                    {
                        cloudDeleted = true;
                    }
                    else
                    {
                        cloudFailed = true;
                        cloudFailMsg = ex.Message;
                        StatusText = "Cảnh báo cloud: " + ex.Message;
                    }
                }
            }

            // The lookup is by id. A name match is used only when the summary has no id, so an id
            // with no local event is never matched by name.
            var localEv = _allEvents.FirstOrDefault(x => string.Equals(x.Id, item.EventId, StringComparison.OrdinalIgnoreCase))
                       ?? (string.IsNullOrWhiteSpace(item.EventId) ? _allEvents.FirstOrDefault(x => x.Name.Equals(item.Name, StringComparison.OrdinalIgnoreCase)) : null);

            if (localEv != null)
            {
                // If the event is selected, both welcome videos are stopped and their sources
                // cleared, then the selection is dropped, before its folder is deleted.
                if (string.Equals(SelectedEvent?.Id, localEv.Id, StringComparison.OrdinalIgnoreCase))
                {
                    try { if (WelcomeVideo != null) { WelcomeVideo.Stop(); WelcomeVideo.Source = null; } } catch { }
                    try { if (WelcomeEditorVideo != null) { WelcomeEditorVideo.Stop(); WelcomeEditorVideo.Source = null; } } catch { }
                    SelectedEvent = null;
                }

                // The service removes the event and runs the directory delete as a callback; if it
                // reports false, the directory is deleted here instead.
                bool removed = await _cloudSyncService.RemoveEventLocallyAsync(localEv.Id, () =>
                {
                    DeleteEventDataDirectory(localEv);
                });

                if (!removed)
                {
                    DeleteEventDataDirectory(localEv);
                }

                // The event is dropped from the list, the cloud catalog and the retry table, then
                // saved, so it does not come back on the next load or rebuild.
                _allEvents.RemoveAll(ev => string.Equals(ev.Id, localEv.Id, StringComparison.OrdinalIgnoreCase));
                _cloudCatalog.RemoveAll(c => string.Equals(c.Id, localEv.Id, StringComparison.OrdinalIgnoreCase));
                _eventRetries.Remove(localEv.Id);
                SaveEvents();
                RebuildEventList();
            }
            else if (!string.IsNullOrWhiteSpace(item.EventId))
            {
                _cloudCatalog.RemoveAll(c => string.Equals(c.Id, item.EventId, StringComparison.OrdinalIgnoreCase));
                RebuildEventList();
            }

            // The refresh runs before the status is set, so the final message is not replaced by
            // the refresh status.
            await RefreshUploadSummaryAsync();
            if (cloudFailed)
            {
                StatusText = $"Đã xóa sự kiện '{item.Name}' trên máy (Lưu ý Cloud lỗi: {cloudFailMsg}).";
            }
            else
            {
                StatusText = cloudDeleted ? $"Đã xóa sự kiện '{item.Name}' trên máy và Cloud." : $"Đã xóa sự kiện '{item.Name}' trên máy.";
            }
        }
        catch (Exception ex)
        {
            StatusText = "Không thể xóa sự kiện: " + ex.Message;
            System.Windows.MessageBox.Show(this, "Không thể xóa sự kiện: " + ex.Message, "LanviNor", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            if (!string.IsNullOrWhiteSpace(item.EventId))
            {
                _deletingEventIds.Remove(item.EventId);
            }
        }
    }

    /// <summary>
    /// Frees cloud storage through the same delete request but keeps the local event; on success
    /// only CloudOwnerId is cleared. Here a not-found error is treated as a failure.
    /// </summary>
    private async void CleanupCloudEvent_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: EventUploadSummary item })
        {
            return;
        }

        if (!LicenseService.Current.IsAuthenticated)
        {
            System.Windows.MessageBox.Show(this, "Bạn cần đăng nhập tài khoản để dọn dữ liệu trên Cloud.", "LanviNor", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var result = PromptForText("Xác nhận dọn Cloud", $"Bạn đang yêu cầu DỌN SẠCH toàn bộ ảnh và dữ liệu của sự kiện '{item.Name}' trên Cloud để giải phóng dung lượng.\n\nNhập chính xác chữ 'OK' vào ô bên dưới để xác nhận dọn cloud:", "");
        if (!string.Equals(result?.Trim(), "OK", StringComparison.OrdinalIgnoreCase))
        {
            StatusText = "Đã hủy dọn cloud: Chưa nhập OK.";
            return;
        }

        try
        {
            await LicenseService.Current.RequestAsync($"/events/{item.EventId}", HttpMethod.Delete, new { confirmation = "OK" });
            // This lookup compares ids exactly, with no name fallback and no case folding.
            var localEv = _allEvents.FirstOrDefault(x => x.Id == item.EventId);
            if (localEv != null) { localEv.CloudOwnerId = ""; SaveEvents(); }
            _cloudCatalog.RemoveAll(c => c.Id == item.EventId);
            StatusText = $"Đã gửi yêu cầu dọn sạch dữ liệu Cloud cho sự kiện '{item.Name}'.";
            await RefreshUploadSummaryAsync();
            await SyncConfigurationsAsync();
            // The message box appears only after the refresh and the configuration sync have
            // finished.
            System.Windows.MessageBox.Show(this, $"Đã gửi yêu cầu dọn cloud cho '{item.Name}'. Hệ thống đang tiến hành giải phóng dung lượng Cloud.", "LanviNor", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            StatusText = "Không thể dọn cloud: " + ex.Message;
            System.Windows.MessageBox.Show(this, "Không thể dọn cloud: " + ex.Message, "LanviNor", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async void UploadEventConfigAndFrames_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: EventUploadSummary item })
            return;

        if (!LicenseService.Current.IsAuthenticated)
        {
            System.Windows.MessageBox.Show(this, "Bạn cần đăng nhập tài khoản trước khi tải cấu hình lên máy chủ.", "LanviNor", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Same lookup rule as deletion: name matching only when the summary has no id.
        EventDefinition? localEv = _allEvents.FirstOrDefault(x => x.Id == item.EventId)
                               ?? (string.IsNullOrWhiteSpace(item.EventId)
                                   ? _allEvents.FirstOrDefault(x => string.Equals(x.Name, item.Name, StringComparison.OrdinalIgnoreCase))
                                   : null);

        if (localEv == null)
        {
            System.Windows.MessageBox.Show(this, $"Không tìm thấy dữ liệu cục bộ của sự kiện '{item.Name}'.", "LanviNor", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // A finished event is refused unless it is the currently selected one.
        if (localEv != SelectedEvent && localEv.IsFinished)
        {
            System.Windows.MessageBox.Show(this, $"Sự kiện '{localEv.Name}' đã kết thúc / hoàn thành nên không đồng bộ lên máy chủ.", "LanviNor", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        await ForcePushEventToCloudAsync(localEv, true);
    }
}
