/*
 * Shows one update result, either passed in or read from
 * AppUpdateService.Instance.AvailableUpdate. It handles three paths: install, rollback and
 * cancel/close. Install downloads the package with progress reports, prepares it on a worker
 * thread, shows a done state for 1.2 seconds, then hands the prepared stage to
 * LaunchPreparedUpdateAndExit. Rollback asks for confirmation, then runs RollbackToPreviousVersion
 * off the UI thread. _isUpdating and _cts are shared by all handlers: they block a second start
 * and let Later, Close or Escape cancel the download. Any failure returns to the info view through
 * ResetToInfoView.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using LandaLor.Services;

namespace LandaLor.Views;

public partial class AppUpdateWindow : Window
{
    /// <summary>
    /// This can be null when neither the argument nor the service supplies an update, so both
    /// PopulateUpdateInfo and UpdateNow_Click check it.
    /// </summary>
    private readonly UpdateCheckResult _update;
    /// <summary>
    /// The window has one token source for its whole lifetime. Later and Close cancel it only while
    /// _isUpdating is true, and it is passed to the download.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Set at the start of an install or rollback and cleared only by ResetToInfoView. It blocks a
    /// second Update click and makes Close ask before cancelling.
    /// </summary>
    private bool _isUpdating;

    public AppUpdateWindow(UpdateCheckResult? update = null)
    {
        InitializeComponent();
        // AvailableUpdate is read once, and the window keeps that result for its whole lifetime.
        _update = update ?? AppUpdateService.Instance.AvailableUpdate;

        Loaded += AppUpdateWindow_Loaded;
    }

    private void AppUpdateWindow_Loaded(object sender, RoutedEventArgs e)
    {
        PopulateUpdateInfo();
    }

    /// <summary>
    /// ResetToInfoView calls this again, so every branch sets its texts and the rollback button's
    /// visibility rather than leaving earlier values.
    /// </summary>
    private void PopulateUpdateInfo()
    {
        var currentAppVersion = GetCurrentAppVersion();
        TxtCurrentVersion.Text = $"Hiện tại: v{currentAppVersion}";

        if (_update != null && _update.HasUpdate)
        {
            TxtNewVersion.Text = $"Bản mới: v{_update.LatestVersion}";

            if (_update.FileSize > 0)
            {
                // For example, 52,428,800 bytes divided by 1,048,576 shows as "50.0 MB".
                double mb = _update.FileSize / (1024.0 * 1024.0);
                TxtFileSize.Text = $"{mb:F1} MB";
            }
            else
            {
                TxtFileSize.Text = "Cập nhật tiêu chuẩn";
            }

            if (_update.Changelog != null && _update.Changelog.Count > 0)
            {
                // Join puts the separator only between entries, so ["A","B"] becomes "A\n• B" and
                // the check below adds the leading bullet.
                TxtChangelog.Text = string.Join("\n• ", _update.Changelog);
                if (!TxtChangelog.Text.StartsWith("• "))
                {
                    TxtChangelog.Text = "• " + TxtChangelog.Text;
                }
            }
            else
            {
                TxtChangelog.Text = "• Tối ưu hóa hiệu năng và độ ổn định hệ thống.\n• Nâng cấp giao diện và bổ sung các tính năng mới nhất.\n• Tự động sao lưu phiên bản cũ để đảm bảo an toàn 100%.";
            }
        }
        else
        {
            // With no update, the "new" line repeats the current version and the update button is
            // disabled and dimmed.
            TxtNewVersion.Text = $"Bản mới: v{currentAppVersion}";
            TxtFileSize.Text = "Đã cập nhật";
            TxtChangelog.Text = "Bạn đang sử dụng phiên bản mới nhất của phần mềm LandaLor.";
            BtnUpdateNow.IsEnabled = false;
            BtnUpdateNow.Opacity = 0.5;
        }

        // Check if rollback is available
        if (AppUpdateService.Instance.HasBackupVersion)
        {
            BtnRollback.Visibility = Visibility.Visible;
            var backupMeta = AppUpdateService.Instance.GetBackupMetadata();
            // The tooltip is set only when the metadata has a version. Otherwise the button shows
            // without one.
            if (backupMeta != null && !string.IsNullOrWhiteSpace(backupMeta.Version))
            {
                BtnRollback.ToolTip = $"Khôi phục lại phiên bản v{backupMeta.Version} đã sao lưu lúc {backupMeta.BackupDate}";
            }
        }
        else
        {
            BtnRollback.Visibility = Visibility.Collapsed;
        }
    }

    private string GetCurrentAppVersion()
    {
        var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        if (version != null)
        {
            return $"{version.Major}.{version.Minor}.{version.Build}";
        }
        return "14.121.0";
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonDown(e);
        // The window has no title bar, so pressing the left button anywhere drags it. Any
        // exception from DragMove is swallowed.
        if (e.ButtonState == MouseButtonState.Pressed)
        {
            try { DragMove(); } catch { }
        }
    }

    private async void UpdateNow_Click(object sender, RoutedEventArgs e)
    {
        // Guards against starting a second install or rollback while one is running.
        if (_isUpdating) return;

        if (_update == null || !_update.HasUpdate || string.IsNullOrWhiteSpace(_update.DownloadUrl))
        {
            MessageBox.Show(this, "Không tìm thấy đường dẫn tải bản cập nhật.", "Thông báo", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        _isUpdating = true;

        // Switch visual state to Progress View
        ViewInfo.Visibility = Visibility.Collapsed;
        ViewProgress.Visibility = Visibility.Visible;
        FooterActions.Visibility = Visibility.Collapsed;
        // Escape still reaches Close_Click, which asks before cancelling.
        BtnClose.IsEnabled = false; // prevent closing while downloading
        BtnClose.Opacity = 0.3;

        // Initial progress visual state
        TxtProgressPercent.Text = "0%";
        // The colour is reset because a previous successful pass turned it green.
        TxtProgressPercent.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#8752F3"));
        TxtProgressStatus.Text = "Đang kết nối máy chủ tải file...";
        BarFill.Width = 0;
        TxtProgressSpeed.Text = "0.0 MB/s";
        TxtProgressBytes.Text = "0 MB / 0 MB";
        RestartNoticeBanner.Visibility = Visibility.Collapsed;

        try
        {
            // Progress<T> created on the UI thread posts its callbacks back to that thread, so the
            // handler can update controls directly.
            var progress = new Progress<(int Percent, long BytesRead, long TotalBytes, double SpeedMBps)>(p =>
            {
                TxtProgressPercent.Text = $"{p.Percent}%";
                // At 25% the bar is 480 × 0.25 = 120 wide. At 0% the minimum of 18 still shows a
                // pill as wide as the bar is tall.
                BarFill.Width = Math.Max(18, 480 * (p.Percent / 100.0));
                
                TxtProgressSpeed.Text = $"{p.SpeedMBps:F1} MB/s";
                
                double currentMb = p.BytesRead / (1024.0 * 1024.0);
                double totalMb = p.TotalBytes / (1024.0 * 1024.0);
                TxtProgressBytes.Text = $"{currentMb:F1} MB / {totalMb:F1} MB";

                TxtProgressStatus.Text = p.Percent < 100 
                    ? "Đang tải dữ liệu gói cập nhật..." 
                    : "Đang kiểm tra tính toàn vẹn (SHA-256)...";
            });

            // Step 1: Download update from network
            var downloadedZip = await AppUpdateService.Instance.DownloadUpdateAsync(_update, progress, _cts.Token);

            // The bar is forced to full once the download returns, whatever the last reported
            // percent was.
            TxtProgressStatus.Text = "Đang giải nén & chuẩn bị cài đặt bản mới...";
            TxtProgressPercent.Text = "100%";
            BarFill.Width = 480;

            // The version is read on the UI thread and passed into the worker lambda.
            var currentVer = GetCurrentAppVersion();

            // Step 2: Extract the update on a background thread to keep UI awake
            var preparedStage = await System.Threading.Tasks.Task.Run(() =>
            {
                return AppUpdateService.Instance.PrepareUpdate(downloadedZip, currentVer);
            });

            var version = !string.IsNullOrWhiteSpace(_update.LatestVersion) ? $"v{_update.LatestVersion}" : "phiên bản mới";
            TxtProgressPercent.Text = "✓";
            TxtProgressPercent.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#10B981"));
            TxtProgressStatus.Text = $"Đã tải về hoàn tất bản {version}!";
            TxtProgressSpeed.Text = "Sẵn sàng cài đặt";

            RestartNoticeBanner.Visibility = Visibility.Visible;
            TxtRestartNoticeDetail.Text = "Phần mềm sẽ tự động đóng và khởi động lại.";

            // The pause gives the user time to read the restart banner before control passes to
            // the prepared update.
            await System.Threading.Tasks.Task.Delay(1200);

            // Step 3: Hand over to the prepared update and exit
            _cts.Token.ThrowIfCancellationRequested();
            AppUpdateService.Instance.LaunchPreparedUpdateAndExit(preparedStage);
        }
        catch (OperationCanceledException)
        {
            // Reached when _cts is cancelled by Later or Close before the update is launched.
            MessageBox.Show(this, "Quá trình tải bản cập nhật đã bị hủy bỏ.", "Thông báo", MessageBoxButton.OK, MessageBoxImage.Information);
            ResetToInfoView();
        }
        catch (Exception ex)
        {
            // Any other failure, including one from PrepareUpdate, returns to the info view so the
            // user can try again.
            MessageBox.Show(this, $"Quá trình cập nhật gặp sự cố:\n{ex.Message}\n\nToàn bộ dữ liệu của bạn vẫn an toàn tuyệt đối.", "Cập nhật thất bại", MessageBoxButton.OK, MessageBoxImage.Warning);
            ResetToInfoView();
        }
    }

    /// <summary>
    /// Undoes the progress-view switch and re-enables closing. PopulateUpdateInfo then also
    /// restores the update button and the rollback button's state.
    /// </summary>
    private void ResetToInfoView()
    {
        _isUpdating = false;
        RestartNoticeBanner.Visibility = Visibility.Collapsed;
        ViewProgress.Visibility = Visibility.Collapsed;
        ViewInfo.Visibility = Visibility.Visible;
        FooterActions.Visibility = Visibility.Visible;
        BtnClose.IsEnabled = true;
        BtnClose.Opacity = 1.0;
        PopulateUpdateInfo();
    }

    private async void Rollback_Click(object sender, RoutedEventArgs e)
    {
        // The metadata is read again at click time. A missing version or date falls back to
        // generic wording or an empty date line.
        var backupMeta = AppUpdateService.Instance.GetBackupMetadata();
        var meta = backupMeta != null && !string.IsNullOrWhiteSpace(backupMeta.Version) ? $"v{backupMeta.Version}" : "trước đó";
        var date = backupMeta != null && !string.IsNullOrWhiteSpace(backupMeta.BackupDate) ? $"\n(Thời điểm sao lưu: {backupMeta.BackupDate})" : "";

        var result = MessageBox.Show(this, 
            $"Bạn có chắc chắn muốn khôi phục lại phần mềm về phiên bản {meta}?{date}\n\n" +
            "Toàn bộ dữ liệu sự kiện, ảnh chụp và cấu hình của bạn sẽ được giữ nguyên 100%.", 
            "Xác nhận khôi phục phiên bản cũ (Rollback)", 
            MessageBoxButton.YesNo, 
            MessageBoxImage.Question);

        if (result != MessageBoxResult.Yes)
            return;

        try
        {
            // _isUpdating is set before the view switch, so Close and Escape ask for confirmation
            // during the rollback.
            _isUpdating = true;

            // Visual feedback while rolling back
            ViewInfo.Visibility = Visibility.Collapsed;
            ViewProgress.Visibility = Visibility.Visible;
            FooterActions.Visibility = Visibility.Collapsed;
            BtnClose.IsEnabled = false;

            TxtProgressPercent.Text = "↺";
            TxtProgressStatus.Text = "Đang khôi phục lại các tệp tin của phiên bản cũ...";
            BarFill.Width = 480;
            TxtProgressSpeed.Text = "";
            TxtProgressBytes.Text = "Đang phục hồi...";

            // On success the window stays in the rollback view. Only a failure returns it to the
            // info view.
            await System.Threading.Tasks.Task.Run(() =>
            {
                AppUpdateService.Instance.RollbackToPreviousVersion();
            });
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, $"Lỗi khi khôi phục phiên bản cũ:\n{ex.Message}", "Khôi phục thất bại", MessageBoxButton.OK, MessageBoxImage.Error);
            ResetToInfoView();
        }
    }

    private void Later_Click(object sender, RoutedEventArgs e)
    {
        // Cancels any running install, then closes without asking.
        if (_isUpdating)
        {
            _cts.Cancel();
        }
        Close();
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        // Asks for confirmation only while an update or rollback is running. Answering No leaves
        // everything running.
        if (_isUpdating)
        {
            var result = MessageBox.Show(this, "Quá trình cập nhật đang diễn ra. Bạn có muốn hủy bỏ không?", "Hủy cập nhật", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (result == MessageBoxResult.Yes)
            {
                _cts.Cancel();
                Close();
            }
        }
        else
        {
            Close();
        }
    }

    protected override void OnKeyDown(System.Windows.Input.KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.Key == System.Windows.Input.Key.Escape)
        {
            // Escape goes through Close_Click, so it gets the same confirmation as the close
            // button.
            Close_Click(this, new RoutedEventArgs());
        }
    }
}
