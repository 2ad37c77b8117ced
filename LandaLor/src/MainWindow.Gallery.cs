/*
 * Handles the booth window's gallery and end-of-session actions: permanent deletion of a framed
 * composite or a single raw shot, the timed share QR modal, printing, opening the event folder,
 * creating and resetting sessions, and placing the live-view guide mask. Both delete paths run in
 * the same order. They release thumbnail handles, remove local files by known naming patterns,
 * record the removed names with the cloud sync service and prune the upload manifest, send a
 * best-effort server delete in the background, then update the bound collections and selection.
 * Every session path derives from _sessionStore.EventDataRoot, which ConfigureSessionRoot sets and
 * which EnsureSession and OpenFolder_Click refresh before use. The mask code caches its last
 * inputs, so repeated calls with unchanged sizes, shot and template do nothing unless forced.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using LandaLor.Models;
using LandaLor.Services;

namespace LandaLor;

public partial class MainWindow
{
    /// <summary>
    /// Permanently removes everything tied to the selected composite, after an admin check and a
    /// Yes confirmation. Each file delete has its own empty catch, so a locked or missing file
    /// never stops the remaining steps. The outer catch only reports failures from the unguarded
    /// work, such as collection updates.
    /// </summary>
    public void DeleteGalleryFrame_Click(object sender, RoutedEventArgs e)
    {
        // The kiosk check comes before the selection check, so a guest always gets the PIN prompt,
        // even with nothing selected.
        if (_isKioskMode)
        {
            ShowCameraNotice("Chỉ quản trị viên mới có quyền xóa ảnh sự kiện. Hãy nhập mã PIN quản trị.", true);
            OpenSecurityPinPad();
            return;
        }

        if (SelectedGalleryFrame == null || string.IsNullOrWhiteSpace(SelectedGalleryFrame.FramePath))
        {
            MessageBox.Show("Vui lòng chọn một khung ảnh để xóa.", "Thông báo", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var result = MessageBox.Show(
            $"Bạn có chắc chắn muốn xóa khung ảnh này khỏi album?\n" +
            $"• Tệp: {Path.GetFileName(SelectedGalleryFrame.FramePath)}",
            "Xác nhận xóa khung ảnh",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (result != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            // The frame's values are copied into locals because SelectedGalleryFrame is reassigned
            // at the end. Every later step, including the background cloud request, must keep
            // referring to the frame being deleted.
            var selectedFrame = SelectedGalleryFrame;
            var framePath = selectedFrame.FramePath;
            var sessionId = selectedFrame.SessionId;
            var videoPath = selectedFrame.VideoPath;

            // 1. Invalidate Thumbnail cache to release file locks
            GalleryThumbnailManager.Invalidate(framePath);

            // 2. Delete main framed composite photo and previews
            if (!string.IsNullOrWhiteSpace(framePath) && File.Exists(framePath))
            {
                try { File.Delete(framePath); } catch { }
            }

            if (!string.IsNullOrWhiteSpace(framePath))
            {
                // Print previews and thumbnails reuse the composite's file name in their own
                // folders. For example, a composite ending in abc.jpg maps to
                // PrintsPreviewDirectory/abc.jpg and PrintsThumbnailDirectory/abc.jpg.
                var compFileName = Path.GetFileName(framePath);
                var previewPath = Path.Combine(_sessionStore.PrintsPreviewDirectory, compFileName);
                var thumbPath = Path.Combine(_sessionStore.PrintsThumbnailDirectory, compFileName);

                if (File.Exists(previewPath)) { try { File.Delete(previewPath); } catch { } }
                if (File.Exists(thumbPath)) { try { File.Delete(thumbPath); } catch { } }
            }

            // 3. Delete recording/Boomerang video
            if (!string.IsNullOrWhiteSpace(videoPath) && File.Exists(videoPath))
            {
                try { File.Delete(videoPath); } catch { }
            }

            // Also check common recording patterns inside PrintsDirectory and EventDataRoot
            if (!string.IsNullOrWhiteSpace(sessionId))
            {
                // Four candidate names cover both prefix spellings in both PrintsDirectory and
                // EventDataRoot. For session 42 the first candidate is
                // PrintsDirectory/Video_42.mp4.
                var possibleVideoPath1 = Path.Combine(_sessionStore.PrintsDirectory, "Video_" + sessionId + ".mp4");
                var possibleVideoPath2 = Path.Combine(_sessionStore.PrintsDirectory, "video_" + sessionId + ".mp4");
                var possibleVideoPath3 = Path.Combine(_sessionStore.EventDataRoot, "Video_" + sessionId + ".mp4");
                var possibleVideoPath4 = Path.Combine(_sessionStore.EventDataRoot, "video_" + sessionId + ".mp4");

                if (File.Exists(possibleVideoPath1)) { try { File.Delete(possibleVideoPath1); } catch { } }
                if (File.Exists(possibleVideoPath2)) { try { File.Delete(possibleVideoPath2); } catch { } }
                if (File.Exists(possibleVideoPath3)) { try { File.Delete(possibleVideoPath3); } catch { } }
                if (File.Exists(possibleVideoPath4)) { try { File.Delete(possibleVideoPath4); } catch { } }
            }

            // 3.5. Delete matching raw original shots inside any subdirectory under Originals root!
            if (!string.IsNullOrWhiteSpace(sessionId) && Directory.Exists(_sessionStore.OriginalsDirectory))
            {
                try
                {
                    // Matches any file whose name starts with "orig_" followed by the session id
                    // and then a non-alphanumeric character, in every subfolder. ToList finishes
                    // the enumeration before any file is deleted.
                    var origPrefixLength = ("orig_" + sessionId).Length;
                    var origFiles = Directory.EnumerateFiles(_sessionStore.OriginalsDirectory, "orig_" + sessionId + "*.*", SearchOption.AllDirectories)
                        .Where(f => { var n = Path.GetFileName(f); return n.Length <= origPrefixLength || !char.IsLetterOrDigit(n[origPrefixLength]); })
                        .ToList();
                    foreach (var origFile in origFiles)
                    {
                        try { File.Delete(origFile); } catch { }
                    }
                }
                catch { }
            }

            // 3.6. Delete raw file paths for any shots already registered in session
            if (selectedFrame.RawShots != null && selectedFrame.RawShots.Count > 0)
            {
                // Registered raw shots carry their own paths, which may lie outside
                // OriginalsDirectory, so each recorded path is deleted directly.
                foreach (var rs in selectedFrame.RawShots)
                {
                    if (!string.IsNullOrWhiteSpace(rs.FilePath) && File.Exists(rs.FilePath))
                    {
                        try { File.Delete(rs.FilePath); } catch { }
                    }
                }
            }

            // 4. Delete session metadata JSON files
            if (!string.IsNullOrWhiteSpace(sessionId))
            {
                // Session metadata has two locations: a flat session_<id>.json in
                // SessionsDirectory and a per-session folder under EventDataRoot/Sessions. After
                // its session.json, that folder is deleted recursively, which also removes
                // anything else stored inside it.
                var sessionJson = Path.Combine(_sessionStore.SessionsDirectory, "session_" + sessionId + ".json");
                if (File.Exists(sessionJson)) { try { File.Delete(sessionJson); } catch { } }

                var eventSessionJson = Path.Combine(_sessionStore.EventDataRoot, "Sessions", sessionId, "session.json");
                if (File.Exists(eventSessionJson)) { try { File.Delete(eventSessionJson); } catch { } }

                var eventSessionDir = Path.Combine(_sessionStore.EventDataRoot, "Sessions", sessionId);
                if (Directory.Exists(eventSessionDir)) { try { Directory.Delete(eventSessionDir, true); } catch { } }
            }

            // 5. Update current booth active session
            if (_currentSession != null)
            {
                // The booth's active session matches either by id or by composite path. On a match
                // the booth drops its captured photos and recent thumbnail, so it no longer shows
                // photos that are gone.
                if (_currentSession.SessionId == sessionId || _currentSession.CompositePath == framePath)
                {
                    _currentSession = null;
                    Photos?.Clear();
                    _recentCapturedThumbnail = null;
                }
            }

            // 6. Record deletion in CloudSyncService & local manifest to prevent ghost resurrection
            try
            {
                // The deletion keys are the session id plus the composite and video file names.
                // Each is recorded as deleted and also used to prune the manifest below.
                var delList = new List<string>();
                if (!string.IsNullOrWhiteSpace(sessionId)) delList.Add(sessionId);
                if (!string.IsNullOrWhiteSpace(framePath)) delList.Add(Path.GetFileName(framePath));
                if (!string.IsNullOrWhiteSpace(videoPath)) delList.Add(Path.GetFileName(videoPath));

                foreach (var item in delList)
                {
                    LandaLor.Services.CloudSyncService.RecordDeletedItem(_sessionStore.EventDataRoot, item);
                }

                // Update local manifest
                var manifest = LandaLor.Services.CloudSyncService.LoadManifest(_sessionStore.EventDataRoot, SelectedEvent?.Id ?? "", SelectedEvent?.Name ?? "");
                if (manifest?.UploadedFiles != null)
                {
                    // Pruning is a case-insensitive substring match. An uploaded entry such as
                    // Sessions/42/photo.jpg is removed when any key, here the id 42, appears
                    // anywhere in it.
                    manifest.UploadedFiles.RemoveAll(f => delList.Any(d => f.Contains(d, StringComparison.OrdinalIgnoreCase)));
                    LandaLor.Services.CloudSyncService.SaveManifest(_sessionStore.EventDataRoot, manifest);
                }

                // Remove outbox entry
                _cloudSyncService.DeleteOutboxEntry(SelectedEvent?.Id, sessionId);

                // The outbox file name joins the event id and session id with an underscore. When
                // no event is selected, the name starts with the underscore.
                var outboxFile = Path.Combine(LandaLor.Services.AppPaths.UserRoot, "outbox", $"{SelectedEvent?.Id}_{sessionId}.json");
                if (File.Exists(outboxFile)) { try { File.Delete(outboxFile); } catch { } }
            }
            catch { }

            // 7. Delete from Cloud Server safely in background
            if (SelectedEvent != null && !string.IsNullOrWhiteSpace(SelectedEvent.Id))
            {
                // The event id and a separate key list are captured before Task.Run so the
                // background request never reads SelectedEvent after it changes. The request is
                // fire-and-forget, runs only when LicenseService reports an authenticated session,
                // and swallows every failure.
                var eventId = SelectedEvent.Id;
                var delListCloud = new List<string>();
                if (!string.IsNullOrWhiteSpace(sessionId)) delListCloud.Add(sessionId);
                if (!string.IsNullOrWhiteSpace(framePath)) delListCloud.Add(Path.GetFileName(framePath));
                if (!string.IsNullOrWhiteSpace(videoPath)) delListCloud.Add(Path.GetFileName(videoPath));

                _ = Task.Run(async () =>
                {
                    try
                    {
                        if (LandaLor.Services.LicenseService.Current.IsAuthenticated)
                        {
                            await LandaLor.Services.LicenseService.Current.RequestAsync(
                                $"/events/{Uri.EscapeDataString(eventId)}/photos/delete",
                                System.Net.Http.HttpMethod.Post,
                                new { ids = delListCloud });
                        }
                    }
                    catch { }
                });
            }

            // 8. Remove from collection and select next item
            var deletedIndex = RecentSessionFrames.IndexOf(selectedFrame);
            RecentSessionFrames.Remove(selectedFrame);
            RebuildRecentSessionRows();

            if (RecentSessionFrames.Count > 0)
            {
                var nextIndex = Math.Clamp(deletedIndex, 0, RecentSessionFrames.Count - 1);
                SelectedGalleryFrame = RecentSessionFrames[nextIndex];
            }
            else
            {
                SelectedGalleryFrame = null;
            }

            // Update sidebar recent album thumbnail
            RefreshRecentAlbumThumbnail();
            UpdateActiveGalleryPreview();
            StatusText = "Đã xóa khung ảnh vĩnh viễn trên máy và Cloud.";
        }
        catch (Exception ex)
        {
            ShowError(ex);
        }
    }

    /// <summary>
    /// Deletes the selected raw shot when the gallery is showing raw shots. Otherwise it hands off
    /// to DeleteGalleryFrame_Click, which makes its own kiosk and selection checks.
    /// </summary>
    public void DeleteGalleryPhoto_Click(object sender, RoutedEventArgs e)
    {
        if (_isKioskMode)
        {
            ShowCameraNotice("Chỉ quản trị viên mới có quyền xóa ảnh sự kiện. Hãy nhập mã PIN quản trị.", true);
            OpenSecurityPinPad();
            return;
        }

        if (_isGalleryViewingRawShots)
        {
            if (SelectedGalleryRawShot == null || string.IsNullOrWhiteSpace(SelectedGalleryRawShot.FilePath))
            {
                MessageBox.Show("Vui lòng chọn một ảnh để xóa.", "Thông báo", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var res = MessageBox.Show(
                "Bạn có chắc chắn muốn xóa ảnh gốc này khỏi danh sách và thư mục sự kiện?",
                "Xác nhận xóa ảnh gốc",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (res != MessageBoxResult.Yes)
            {
                return;
            }

            try
            {
                var rawShot = SelectedGalleryRawShot;
                var targetPath = rawShot.FilePath;
                var fileName = Path.GetFileName(targetPath);
                // The stem strips any run of trailing edit suffixes, so every variant of one shot
                // shares a stem. For example, IMG_0007_mirrored_retouched_3fa loses the hex-tagged
                // retouch suffix and then the mirrored suffix, leaving IMG_0007.
                static string StemOf(string path) => System.Text.RegularExpressions.Regex.Replace(
                    Path.GetFileNameWithoutExtension(path),
                    @"(_retouched_[0-9a-fA-F]+|_retouched|_mirrored|_smooth|_preview)+$",
                    "",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                var stem = StemOf(targetPath);

                // The thumbnail cache is invalidated before each delete so the cache holds no
                // handle on the file being removed.
                GalleryThumbnailManager.Invalidate(targetPath);
                if (!string.IsNullOrWhiteSpace(targetPath) && File.Exists(targetPath))
                {
                    try { File.Delete(targetPath); } catch { }
                }

                if (Directory.Exists(_sessionStore.OriginalsDirectory) && !string.IsNullOrWhiteSpace(stem))
                {
                    try
                    {
                        // The "*stem*.*" wildcard, searched through all subfolders, finds originals
                        // whose name contains the stem, and only those whose own stem equals it are
                        // deleted. Edited variants therefore go together with their source shot.
                        var matchingFiles = Directory.EnumerateFiles(_sessionStore.OriginalsDirectory, "*" + stem + "*.*", SearchOption.AllDirectories)
                            .Where(f => string.Equals(StemOf(f), stem, StringComparison.OrdinalIgnoreCase))
                            .ToList();
                        foreach (var f in matchingFiles)
                        {
                            GalleryThumbnailManager.Invalidate(f);
                            try { File.Delete(f); } catch { }
                        }
                    }
                    catch { }
                }

                // Record deletion in manifest and cloud
                try
                {
                    // Both the full file name and the bare stem are recorded as deleted and sent
                    // to the server. A later sync can then skip the exact file and its variants
                    // alike.
                    if (!string.IsNullOrWhiteSpace(fileName))
                    {
                        LandaLor.Services.CloudSyncService.RecordDeletedItem(_sessionStore.EventDataRoot, fileName);
                    }
                    if (!string.IsNullOrWhiteSpace(stem))
                    {
                        LandaLor.Services.CloudSyncService.RecordDeletedItem(_sessionStore.EventDataRoot, stem);
                    }

                    // Update manifest
                    var manifest = LandaLor.Services.CloudSyncService.LoadManifest(_sessionStore.EventDataRoot, SelectedEvent?.Id ?? "", SelectedEvent?.Name ?? "");
                    if (manifest?.UploadedFiles != null)
                    {
                        // Only the stem is used here, case-insensitively. Any uploaded entry
                        // containing it is dropped, including entries for the edited variants.
                        manifest.UploadedFiles.RemoveAll(f => f.Contains(stem, StringComparison.OrdinalIgnoreCase));
                        LandaLor.Services.CloudSyncService.SaveManifest(_sessionStore.EventDataRoot, manifest);
                    }
                }
                catch { }

                // Delete from Cloud Server
                if (SelectedEvent != null && !string.IsNullOrWhiteSpace(SelectedEvent.Id))
                {
                    var eventId = SelectedEvent.Id;
                    var delIds = new List<string>();
                    if (!string.IsNullOrWhiteSpace(fileName)) delIds.Add(fileName);
                    if (!string.IsNullOrWhiteSpace(stem)) delIds.Add(stem);

                    // Like the composite delete, this request runs in the background and only when
                    // authenticated. Errors are swallowed, so the status text below is set
                    // whatever the server does.
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            if (LandaLor.Services.LicenseService.Current.IsAuthenticated)
                            {
                                await LandaLor.Services.LicenseService.Current.RequestAsync(
                                    $"/events/{Uri.EscapeDataString(eventId)}/photos/delete",
                                    System.Net.Http.HttpMethod.Post,
                                    new { ids = delIds });
                            }
                        }
                        catch { }
                    });
                }

                // The shot is removed from the visible list and from the owning frame's RawShots,
                // so reselecting the frame does not bring it back. The next selection uses the
                // same index clamp as the composite delete.
                var deletedIndex = CurrentFrameRawShots.IndexOf(rawShot);
                CurrentFrameRawShots.Remove(rawShot);
                if (SelectedGalleryFrame?.RawShots != null)
                {
                    SelectedGalleryFrame.RawShots.Remove(rawShot);
                }
                RebuildCurrentFrameRawShotRows();

                if (CurrentFrameRawShots.Count > 0)
                {
                    var nextIndex = Math.Clamp(deletedIndex, 0, CurrentFrameRawShots.Count - 1);
                    SelectedGalleryRawShot = CurrentFrameRawShots[nextIndex];
                }
                else
                {
                    SelectedGalleryRawShot = null;
                }

                UpdateActiveGalleryPreview();
                StatusText = "Đã xóa ảnh gốc vĩnh viễn trên máy và Cloud.";
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }
        else
        {
            // Delete framed composite
            DeleteGalleryFrame_Click(sender, e);
        }
    }

    private int _isOpeningShare;
    /// <summary>
    /// The LAN share server the window starts on 8888; the QR modal falls back to it when the
    /// cloud is not available.
    /// </summary>
    private LocalPhotoShareServer? _photoShareServer;
    /// <summary>
    /// QR code of _pregeneratedShareUrl, made ahead for the booth's current session.
    /// </summary>
    private System.Windows.Media.Imaging.BitmapSource? _pregeneratedQrBitmap;

    /// <summary>
    /// _isOpeningShare is a reentrancy guard. CompareExchange sets it to 1 only when it is 0, so a
    /// second tap while the first call is still awaiting returns at once. The finally block always
    /// clears it. The QR modal opens before the composite is composed, so guests see the code while
    /// composition finishes.
    /// </summary>
    private async void ApproveShare_Click(object sender, RoutedEventArgs e)
    {
        if (Interlocked.CompareExchange(ref _isOpeningShare, 1, 0) != 0) return;

        try
        {
            if (_currentSession != null)
            {
                ShowQrModalForSession(_currentSession);
            }

            if (_lastCompositePath == null)
            {
                await ComposeCurrentSession();
            }

            WorkflowStage = "Chia sẻ";
            WorkflowStageDetail = "Quét mã QR để xem và tải toàn bộ ảnh lượt chụp về điện thoại.";
            StatusText = "Mã QR chia sẻ ảnh đã sẵn sàng.";
        }
        catch (Exception ex)
        {
            ShowError(ex);
        }
        finally
        {
            Interlocked.Exchange(ref _isOpeningShare, 0);
        }
    }

    /// <summary>
    /// Chooses how guests download photos. The cloud is preferred when the network is up and either
    /// the server is known to be reachable or LicenseService.CanOperate is true. The LAN share
    /// server is used only when the cloud is not available and the server is running. With neither,
    /// the modal shows a connection error and no image.
    /// </summary>
    private void ShowQrModalForSession(SessionRecord session)
    {
        if (session == null) return;

        var isOnline = NetworkInterface.GetIsNetworkAvailable();
        var isCloudAvailable = isOnline && (IsCloudServerAvailable || LicenseService.Current.CanOperate);
        var isLanAvailable = !isCloudAvailable && _photoShareServer != null && _photoShareServer.IsRunning;

        QrModalHasConnectionError = !isCloudAvailable && !isLanAvailable;

        // The health check runs in the background and can only switch IsCloudServerAvailable to
        // true. It affects the next time the modal opens, not the one being built now.
        if (isOnline && !IsCloudServerAvailable)
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    var ok = await _cloudSyncService.CheckServerHealthAsync();
                    if (ok) IsCloudServerAvailable = true;
                }
                catch { }
            });
        }

        string shareUrl;
        if (isLanAvailable)
        {
            shareUrl = _photoShareServer!.GetShareUrl(session.SessionId);
        }
        else
        {
            // The pregenerated URL is reused only when the modal is for the booth's current
            // session. Older sessions get a freshly built guest URL.
            shareUrl = (_currentSession?.SessionId == session.SessionId && !string.IsNullOrEmpty(_pregeneratedShareUrl))
                ? _pregeneratedShareUrl
                : _cloudSyncService.GetGuestShareUrl(session.EventId, session.SessionId);
        }

        QrModalShareUrl = shareUrl;
        QrModalSessionTitle = isLanAvailable
            ? $"Lượt chụp #{session.SessionId} • Tải qua Wi-Fi nội bộ (Offline)"
            : $"Lượt chụp #{session.SessionId} • {session.EventName}";

        if (isCloudAvailable)
        {
            // The cached QR bitmap has the same current-session condition as the cached URL, so a
            // reopened past session never shows the current session's code.
            if (_pregeneratedQrBitmap != null && _currentSession?.SessionId == session.SessionId)
            {
                QrModalImage = _pregeneratedQrBitmap;
            }
            else
            {
                QrModalImage = LandaLor.Services.QrCodeService.GenerateQrCode(shareUrl, 12);
            }
        }
        else if (isLanAvailable)
        {
            QrModalImage = LandaLor.Services.QrCodeService.GenerateQrCode(shareUrl, 12);
        }
        else
        {
            QrModalImage = null;
        }

        // The countdown starts at 45 and each one-second tick lowers it while it is above 1. After
        // 44 ticks it reads 1, and the 45th tick closes the modal, about 45 seconds after it
        // opened.
        QrModalCountdown = 45;

        if (SelectedEvent != null)
        {
            // ShareCount goes up each time the modal is shown, not when a guest actually scans.
            // The auto-save request then persists the new count.
            SelectedEvent.ShareCount++;
            RequestAutoSaveEvents();
            AddRealActivity("Khách quét mã QR", "📱", $"Mã QR lượt #{session.SessionId} hiển thị", "#10B981");
        }

        // The previous timer is stopped before being replaced, so only one countdown runs when the
        // modal reopens. DispatcherTimer ticks on the UI thread, which lets the handler change
        // bound properties directly.
        _qrCountdownTimer?.Stop();
        _qrCountdownTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _qrCountdownTimer.Tick += (s, ev) =>
        {
            if (QrModalCountdown > 1)
            {
                QrModalCountdown--;
            }
            else
            {
                _qrCountdownTimer?.Stop();
                _isQrModalOpen = false;
                OnPropertyChanged(nameof(QrModalVisibility));
            }
        };
        _qrCountdownTimer.Start();

        // The open flag is set after the timer starts, and change notifications go out for every
        // field the modal binds, so the view refreshes in one pass.
        _isQrModalOpen = true;
        OnPropertyChanged(nameof(QrModalVisibility));
        OnPropertyChanged(nameof(QrModalImage));
        OnPropertyChanged(nameof(QrModalShareUrl));
        OnPropertyChanged(nameof(QrModalSessionTitle));
        OnPropertyChanged(nameof(QrModalCountdownText));
    }

    /// <summary>
    /// Stopping the timer keeps a stale countdown from ticking after the modal is closed by hand.
    /// </summary>
    private void CloseQrModal_Click(object sender, RoutedEventArgs e)
    {
        _qrCountdownTimer?.Stop();
        _isQrModalOpen = false;
        OnPropertyChanged(nameof(QrModalVisibility));
    }

    private void CopyQrLink_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(QrModalShareUrl))
            {
                Clipboard.SetText(QrModalShareUrl);
                StatusText = "Đã sao chép liên kết tải ảnh vào Clipboard.";
            }
        }
        catch (Exception ex)
        {
            ShowError(ex);
        }
    }

    private void OpenQrInBrowser_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(QrModalShareUrl))
            {
                // On .NET 8, UseShellExecute defaults to false. It must be true for a URL to open
                // in the default browser.
                Process.Start(new ProcessStartInfo(QrModalShareUrl) { UseShellExecute = true });
            }
        }
        catch (Exception ex)
        {
            ShowError(ex);
        }
    }

    private void PrintDnp_Click(object sender, RoutedEventArgs e)
    {
        // Both print buttons share PrintWithProfile and differ only in which selected printer
        // profile they pass.
        PrintWithProfile(SelectedDnpProfile);
    }

    private void PrintEpson_Click(object sender, RoutedEventArgs e)
    {
        PrintWithProfile(SelectedEpsonProfile);
    }

    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The session root is refreshed first so the folder matches the currently selected
            // event. CreateDirectory ensures Explorer opens a folder that exists, even before any
            // photo is taken.
            ConfigureSessionRoot();
            var folder = _sessionStore.EventDataRoot;
            Directory.CreateDirectory(folder);
            Process.Start(new ProcessStartInfo("explorer.exe", folder) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            ShowError(ex);
        }
    }

    /// <summary>
    /// Ends the current session and returns the kiosk to template selection.
    /// </summary>
    private void DoneSession_Click(object sender, RoutedEventArgs e)
    {
        // Full reset the session state including Compose, QR modal, Share, and Gallery previews
        ResetBoothSessionState();
        // The album thumbnail is refreshed after the reset so the sidebar shows the session that
        // just finished.
        RefreshRecentAlbumThumbnail();
        
        SetActiveScreen(TemplateSelectionScreenKey);
        ClearFocusForKioskScreen();
        WorkflowStage = "Chọn khung ảnh";
        WorkflowStageDetail = "Lượt trước đã xong. Chọn layout để chụp lượt tiếp theo.";
        StatusText = "Đã kết thúc lượt chụp và quay về chọn layout.";
        NotifyLiveSharingVisibilities();
    }

    private void AddPhoto(string path)
    {
        // Indices are 1-based and taken from the count before the add, so the third photo gets
        // Index 3. The event's photo count is saved on every capture, not batched.
        Photos.Add(new PhotoCapture { Index = Photos.Count + 1, FilePath = path });
        if (SelectedEvent != null) { SelectedEvent.PhotoCount++; SaveEvents(); }
        OnPropertyChanged(nameof(CaptureProgress));
    }

    private void ReindexPhotos()
    {
        // Restores a gapless 1..n numbering after photos are removed or reordered.
        for (var i = 0; i < Photos.Count; i++) Photos[i].Index = i + 1;
    }

    /// <summary>
    /// Lazily creates the booth session on first need, and throws when no template is selected. The
    /// event id falls back to "default_event", and the printer index falls back to 0 when the
    /// template is null.
    /// </summary>
    private void EnsureSession()
    {
        if (_currentSession == null)
        {
            if (SelectedTemplate == null) throw new InvalidOperationException("Chọn khung ảnh trước khi bắt đầu.");
            ConfigureSessionRoot();
            var eventId = SelectedEvent?.Id ?? "default_event";
            _currentSession = _sessionStore.Create(CurrentEventName, SelectedTemplate, eventId);
            _currentSession.EventId = eventId;
            _currentSession.EventName = CurrentEventName;
            _currentSession.EventKind = SelectedEvent?.EventKind ?? "Sự kiện cưới";
            _currentSession.PrinterIndex = SelectedTemplate?.PrinterIndex ?? 0;
            _currentSession.PaperSize = SelectedTemplate?.OutputKind;
            OnPropertyChanged(nameof(SessionTitle));
            OnPropertyChanged(nameof(SessionUrl));
        }
    }

    /// <summary>
    /// Picks the event data root. An existing stored DataDirectory comes first. Otherwise a path is
    /// derived from the event's id and name and saved back onto the event. With no event, a Default
    /// folder under UserRoot is used.
    /// </summary>
    private void ConfigureSessionRoot()
    {
        try
        {
            string eventDir;
            if (SelectedEvent != null && !string.IsNullOrWhiteSpace(SelectedEvent.DataDirectory) && Directory.Exists(SelectedEvent.DataDirectory))
            {
                eventDir = SelectedEvent.DataDirectory;
            }
            else if (SelectedEvent != null)
            {
                eventDir = AppPaths.GetEventDataRoot(SelectedEvent.Id, SelectedEvent.Name);
                SelectedEvent.DataDirectory = eventDir;
                try { SaveEvents(); } catch { }
                OnPropertyChanged(nameof(SelectedEventDataDirectory));
            }
            else
            {
                eventDir = Path.Combine(AppPaths.UserRoot, "Events", "Default");
            }

            _sessionStore.EventDataRoot = eventDir;
        }
        catch (Exception)
        {
            // Silently fallback to AppPaths.UserRoot if a directory operation fails unexpectedly
            try
            {
                // If anything above throws, the store falls back to UserRoot, so EventDataRoot
                // always has some value.
                _sessionStore.EventDataRoot = AppPaths.UserRoot;
            }
            catch { }
        }
    }

    /// <summary>
    /// Replaces each character that is invalid in a file name with an underscore, then trims, so
    /// "A/B:C" becomes "A_B_C". A null, blank or all-whitespace result becomes "Event".
    /// </summary>
    private static string CleanDirectoryName(string name)
    {
        // Sanitize directory name: remove invalid path characters
        if (string.IsNullOrWhiteSpace(name))
        {
            return "Event";
        }

        var invalidChars = Path.GetInvalidFileNameChars();
        var clean = new string(name.Select(ch => invalidChars.Contains(ch) ? '_' : ch).ToArray()).Trim();
        return string.IsNullOrWhiteSpace(clean) ? "Event" : clean;
    }

    /// <summary>
    /// Computes the transparent cutout that shows guests where the current template slot falls
    /// within the live feed. Calls from other threads are sent synchronously to the UI thread
    /// through Dispatcher.Invoke. Outside the booth screen it does nothing, and any exception is
    /// swallowed so a bad layout never interrupts capture.
    /// </summary>
    public void UpdateLiveViewMask(int shotNumber = 1, bool force = false)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(() => UpdateLiveViewMask(shotNumber, force));
            return;
        }

        try
        {
            if (_activeScreen != BoothScreenKey) return;

            if (shotNumber < 1) shotNumber = 1;

            // 1. Determine current stage display bounds
            var screenW = (BoothLiveGrid != null && BoothLiveGrid.ActualWidth > 0) ? BoothLiveGrid.ActualWidth :
                          (this.ActualWidth > 0 ? this.ActualWidth : 1920.0);
            var screenH = (BoothLiveGrid != null && BoothLiveGrid.ActualHeight > 0) ? BoothLiveGrid.ActualHeight :
                          (this.ActualHeight > 0 ? this.ActualHeight : 1080.0);

            // Scaled-layout notifications are raised only when the stage size changes by at least
            // half a pixel.
            if (Math.Abs(_boothStageWidth - screenW) >= 0.5 || Math.Abs(_boothStageHeight - screenH) >= 0.5)
            {
                _boothStageWidth = screenW;
                _boothStageHeight = screenH;
                NotifyBoothScaledLayoutProperties();
            }

            // 2. Determine current camera feed dimensions
            var camW = (_liveViewImage != null && _liveViewImage.PixelWidth > 0) ? (double)_liveViewImage.PixelWidth : 3.0;
            var camH = (_liveViewImage != null && _liveViewImage.PixelHeight > 0) ? (double)_liveViewImage.PixelHeight : 2.0;

            // Skip if dimensions and state have not changed (unless forced)
            var currentTemplateId = SelectedTemplate?.Id ?? "";
            // All six cached inputs must match to skip. Sizes within half a pixel count as
            // unchanged, so sub-pixel layout noise does not trigger a rebuild.
            if (!force && Math.Abs(_lastMaskScreenW - screenW) < 0.5 && Math.Abs(_lastMaskScreenH - screenH) < 0.5 &&
                Math.Abs(_lastMaskCamW - camW) < 0.5 && Math.Abs(_lastMaskCamH - camH) < 0.5 &&
                _lastMaskShotIndex == shotNumber && _lastMaskTemplateId == currentTemplateId)
            {
                return;
            }

            _lastMaskScreenW = screenW;
            _lastMaskScreenH = screenH;
            _lastMaskCamW = camW;
            _lastMaskCamH = camH;
            _lastMaskShotIndex = shotNumber;
            _lastMaskTemplateId = currentTemplateId;

            // 3. Compute Final WPF viewport placement of the Uniform-fitted live feed
            var camAspect = camW / camH;
            var screenAspect = screenW / screenH;

            double computedW, computedH;
            if (camAspect > screenAspect)
            {
                computedW = screenW;
                computedH = screenW / camAspect;
            }
            else
            {
                computedH = screenH;
                computedW = screenH * camAspect;
            }

            // 4. Calculate bounding current template slot aspect ratio
            var totalReq = SelectedTemplate?.RequiredPhotos ?? 1;
            if (SelectedEvent?.CaptureModeKind == "Self") totalReq += SelectedEvent.SelfExtraShotsCount;
            if (SelectedEvent?.CaptureModeKind?.Equals("Extra", System.StringComparison.OrdinalIgnoreCase) == true)
            {
                totalReq += Math.Max(1, SelectedEvent?.ExtraShotsCount ?? 1);
            }

            // Shot numbers beyond the template's photo count are clamped to the last slot, so
            // extra shots reuse its shape. If no slot has that number, the first slot is used.
            // With no slot at all, the camera's size becomes the slot size and the cutout covers
            // the whole feed.
            var slotIdx = Math.Min(shotNumber, SelectedTemplate?.RequiredPhotos ?? 1);
            var activeSlot = SelectedTemplate?.PhotoSlots?.FirstOrDefault(s => s.PhotoNumber == slotIdx)
                          ?? SelectedTemplate?.PhotoSlots?.FirstOrDefault();

            var slotW = (activeSlot != null && activeSlot.Width > 0) ? activeSlot.Width : camW;
            var slotH = (activeSlot != null && activeSlot.Height > 0) ? activeSlot.Height : camH;
            var slotAspect = slotW / slotH;

            // 5. Compute exact transparent cutout bounding bounds
            var cutoutW = Math.Min(computedW, slotAspect * computedH);
            var cutoutH = Math.Min(computedH, computedW / slotAspect);

            var maskLeft = (computedW - cutoutW) / 2.0;
            var maskTop = (computedH - cutoutH) / 2.0;

            // Offset by letterbox black spaces
            var offsetX = (screenW - computedW) / 2.0;
            maskLeft += offsetX;

            var offsetY = (screenH - computedH) / 2.0;
            maskTop += offsetY;

            // Round to whole pixels to reduce jitter
            _liveViewMaskCutoutLeft = Math.Round(maskLeft);
            _liveViewMaskCutoutTop = Math.Round(maskTop);
            _liveViewMaskCutoutWidth = Math.Round(cutoutW);
            _liveViewMaskCutoutHeight = Math.Round(cutoutH);

            // Pre-build Rect objects to guarantee exact structural matches (No Snapping glitches)
            _liveViewMaskScreenRect = new Rect(0, 0, screenW, screenH);
            _liveViewMaskCutoutRect = new Rect(_liveViewMaskCutoutLeft, _liveViewMaskCutoutTop, _liveViewMaskCutoutWidth, _liveViewMaskCutoutHeight);
            _liveViewMaskBorderMargin = new Thickness(_liveViewMaskCutoutLeft, _liveViewMaskCutoutTop, 0, 0);

            // A 5% tolerance treats nearly square slots as square. A 1000x980 slot is labelled
            // square, while a 1100x1000 slot is labelled landscape.
            var orientation = (activeSlot != null && activeSlot.Width > activeSlot.Height * 1.05) ? "Ngang" :
                              (activeSlot != null && activeSlot.Height > activeSlot.Width * 1.05) ? "Dọc" : "Vuông";

            // Shots numbered above the template's required photos get an extra-shot label in the
            // badge.
            if (shotNumber > (SelectedTemplate?.RequiredPhotos ?? 1))
                _liveViewMaskBadgeText = $"📷 Tấm {shotNumber}/{totalReq} (Chụp thêm • {orientation})";
            else
                _liveViewMaskBadgeText = $"📷 Tấm {shotNumber}/{totalReq} ({orientation})";

            OnPropertyChanged(nameof(LiveViewMaskScreenRect));
            OnPropertyChanged(nameof(LiveViewMaskCutoutRect));
            OnPropertyChanged(nameof(LiveViewMaskBorderMargin));
            OnPropertyChanged(nameof(LiveViewMaskCutoutLeft));
            OnPropertyChanged(nameof(LiveViewMaskCutoutTop));
            OnPropertyChanged(nameof(LiveViewMaskCutoutWidth));
            OnPropertyChanged(nameof(LiveViewMaskCutoutHeight));
            OnPropertyChanged(nameof(LiveViewMaskBadgeText));
            OnPropertyChanged(nameof(LiveViewMaskVisibility));
        }
        catch { }
    }

    /// <summary>
    /// The mask is forced so it is rebuilt right after UpdateBoothStageDimensions runs, even when
    /// the cached inputs still match.
    /// </summary>
    private void BoothLiveGrid_SizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
    {
        UpdateBoothStageDimensions();
        UpdateLiveViewMask(_currentShotIndex, force: true);
    }
}
