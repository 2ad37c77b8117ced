/*
 * Shows the licence holder's account in a borderless window and lets them act on it. The
 * constructor first draws whatever profile LicenseService already holds, then reloads it from the
 * server once the window is loaded. RenderProfile is the one place that turns that profile, plus
 * the update result cached by AppUpdateService, into text, colours and the remaining-days arc.
 * Button handlers call the licence or update service and report back through StatusText or the
 * update panel. Every handler that awaits checks _closed afterwards, because the window can close
 * while a request is still running.
 */
using System.Runtime.CompilerServices;
using LandaLor.Services;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace LandaLor.Views;

public partial class AccountWindow
{
    /// <summary>
    /// Shared licence service: profile data, refresh, password change, logout and raw API requests
    /// all go through this one instance.
    /// </summary>
    private readonly LicenseService _license = LicenseService.Current;
    /// <summary>
    /// _loading stops refreshes from overlapping; _closed is set by the Closed handler and checked
    /// after each await so late results leave the closed window alone.
    /// </summary>
    private bool _loading, _closed;

    public AccountWindow()
    {
        InitializeComponent();
        var asset = AppPaths.ResolveAssetPath("account/pastel-photobooth.png");
        // The backdrop image is optional; if the asset file is missing, the Image simply stays
        // empty.
        if (File.Exists(asset)) Backdrop.Source = new BitmapImage(new Uri(asset));
        // Draws the cached profile at once so the window is never blank, and the Loaded handler
        // then replaces it with server data.
        RenderProfile();
        Loaded += async (_, _) => await RefreshProfileAsync();
        // On close, the flag stops pending handlers from touching the UI, and the three password
        // inputs are wiped so typed passwords do not linger.
        Closed += (_, _) => { _closed = true; CurrentPassword.Clear(); NewPassword.Clear(); ConfirmPassword.Clear(); };
    }

    public void RenderProfile()
    {
        var profile = _license.Profile;
        EmailValue.Text = profile?.Email ?? "—";
        EmailValue.ToolTip = EmailValue.Text;
        // Shows the Basic plan only when all three Pro signals are missing: the licence cannot use
        // Pro capture, CapturePro is not true, and the plan name has no "Pro" in any letter case.
        PlanValue.Text = !_license.CanUseProCapture && profile?.CapturePro != true && profile?.PlanName?.Contains("Pro", StringComparison.OrdinalIgnoreCase) != true ? "Gói Basic" : "Gói Pro";
        RegisteredValue.Text = profile?.RegisteredAt == null ? "Chưa có dữ liệu" : profile.RegisteredAt.Value.ToLocalTime().ToString("dd/MM/yyyy");
        ExpiresValue.Text = profile?.ExpiresAt == null ? "—" : profile.ExpiresAt.Value.ToLocalTime().ToString("dd/MM/yyyy HH:mm");
        // Uses the server's RemainingDays when present; otherwise it counts whole days to expiry,
        // rounding up and never going below 0. For example, an expiry 2.3 days away gives 3, and
        // an expiry in the past gives 0. With no expiry either, days stays null and shows a dash.
        int? days = profile?.RemainingDays ?? (profile?.ExpiresAt == null ? null : Math.Max(0, (int)Math.Ceiling((profile.ExpiresAt.Value - DateTimeOffset.UtcNow).TotalDays)));
        RemainingValue.Text = days == null ? "—" : $"{days} ngày";
        DaysNumber.Text = days?.ToString() ?? "—";
        DevicesValue.Text = profile == null ? "—" : $"{profile.DeviceLimit} thiết bị" + (profile.DevicesUsed == null ? "" : " · đang dùng " + profile.DevicesUsed);

        // The title has three states: active when the licence can operate, otherwise blocked if
        // the profile says so, otherwise expired.
        var activeAccount = _license.CanOperate; StateTitle.Text = activeAccount ? "Tài khoản đang hoạt động" : (profile?.Blocked == true ? "Tài khoản đang bị khóa" : "Tài khoản đã hết hạn");
        // When the licence is inactive, exactly 0 remaining days suggests renewing; any other
        // value, including null, asks for the licence to be verified again.
        StateDetail.Text = !activeAccount ? (days == 0 ? "Gia hạn để tiếp tục sử dụng" : "Cần xác thực lại giấy phép") : "Giấy phép đã được xác thực";
        StateCard.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(activeAccount ? "#E0F5E9" : "#FFF0E6"));
        StateCircle.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(activeAccount ? "#68C79C" : "#E8AD80")); StateIcon.Text = activeAccount ? "✓" : "!";
        TermCaption.Text = profile?.ExpiresAt == null ? "Đang lấy thông tin thời hạn" : "Sử dụng đến " + profile.ExpiresAt.Value.ToLocalTime().ToString("dd/MM/yyyy");
        // The ring's full length is the span from registration to expiry, at least 1 day. If
        // either date is missing, the remaining days themselves are used, so the ring shows full.
        // For example, a 30-day term with 12 days left gives a fraction of 0.4, which is 144°.
        double totalDays = profile?.RegisteredAt == null || profile.ExpiresAt == null ? Math.Max(1, days ?? 1) : Math.Max(1, (profile.ExpiresAt.Value - profile.RegisteredAt.Value).TotalDays);
        // A fraction of 0, including when days is null, removes the arc entirely instead of
        // drawing a zero-length stroke.
        double fraction = Math.Clamp((days ?? 0) / totalDays, 0, 1); if (fraction <= 0) TermArc.Data = null; else {
            // The value is in radians despite the name. It is capped just under a full turn
            // because an ArcSegment whose end point equals its start point draws nothing.
            double degrees = Math.Min(359.9, fraction * 360) * Math.PI / 180;
            // The ring is centred at (77,77) in its 154-pixel grid with radius 65, so (77,12) is
            // the top of the circle, where the arc starts.
            var figure = new PathFigure { StartPoint = new Point(77, 12), IsClosed = false };
            // The end point is measured clockwise from the top (sin for x, minus cos for y). The
            // large-arc flag is set once the sweep passes half a turn, so 144° takes the short arc
            // and 250° the long one.
            figure.Segments.Add(new ArcSegment(new Point(77 + 65 * Math.Sin(degrees), 77 - 65 * Math.Cos(degrees)), new Size(65, 65), 0, degrees > Math.PI, SweepDirection.Clockwise, true));
            TermArc.Data = new PathGeometry(new[] { figure });
        }

        var currentVersion = typeof(AccountWindow).Assembly.GetName().Version;
        // Shows Major.Minor.Build from the assembly version and drops the revision part.
        TxtAppVersion.Text = currentVersion != null ? $"v{currentVersion.Major}.{currentVersion.Minor}.{currentVersion.Build}" : "v13.96.0";

        // Sync update info from global AppUpdateService
        if (AppUpdateService.Instance.AvailableUpdate != null && AppUpdateService.Instance.AvailableUpdate.HasUpdate)
        {
            var upInfo = AppUpdateService.Instance.AvailableUpdate;
            PnlNewUpdateInfo.Visibility = Visibility.Visible;
            TxtUpToDateNotice.Visibility = Visibility.Collapsed;
            TxtNewVersionBadge.Text = "Đã có bản mới: v" + upInfo.LatestVersion;
            // The release date is shown in local dd/MM/yyyy form if it parses; otherwise the raw
            // text is shown, or nothing if it is null.
            if (DateTime.TryParse(upInfo.ReleaseDate, out var rd)) TxtNewReleaseDate.Text = rd.ToLocalTime().ToString("dd/MM/yyyy");
            else TxtNewReleaseDate.Text = upInfo.ReleaseDate ?? "";
            if (upInfo.Changelog != null && upInfo.Changelog.Count > 0)
            {
                // Only the first two changelog entries are shown, joined by "; ". Three entries
                // "a", "b", "c" become "a; b...".
                TxtNewUpdateChangelogSummary.Text = "Tính năng mới: " + string.Join("; ", upInfo.Changelog.Take(2)) + (upInfo.Changelog.Count > 2 ? "..." : "");
            }
            else
            {
                TxtNewUpdateChangelogSummary.Text = "Bấm xem chi tiết để xem các nâng cấp mới và cài đặt.";
            }
        }
    }

    private async Task RefreshProfileAsync()
    {
        // The check and the set both run on the UI thread before the first await, so the Loaded
        // event and the refresh button cannot start two loads at once.
        if (_loading) return; _loading = true;
        // Loads the profile first, then refreshes the licence state, before redrawing. A missing
        // registration date leaves a hint in the status line, and any other result clears it.
        try { await _license.LoadProfileAsync(); await _license.RefreshAsync(); if (!_closed) { RenderProfile(); StatusText.Text = _license.Profile?.RegisteredAt == null ? "Cập nhật API v8 trên hosting để hiển thị đầy đủ thông tin tài khoản và đổi mật khẩu." : ""; } }
        catch (Exception) { if (!_closed) StatusText.Text = "Không tải được thông tin mới. Kiểm tra kết nối mạng và thử làm mới."; } finally { _loading = false; }
    }
    /// <summary>
    /// Re-enabling controls is not needed here because RefreshProfileAsync ignores clicks while a
    /// load is running.
    /// </summary>
    private async void Refresh_Click(object sender, RoutedEventArgs e) => await RefreshProfileAsync();
    private async void SavePassword_Click(object sender, RoutedEventArgs e)
    {
        // Checks run in order (current password present, new password at least 12 characters,
        // confirmation matches), and only the first failure is reported.
        if (string.IsNullOrWhiteSpace(CurrentPassword.Password)) { StatusText.Text = "Nhập mật khẩu hiện tại."; return; }
        if (NewPassword.Password.Length < 12) { StatusText.Text = "Mật khẩu mới cần ít nhất 12 ký tự."; return; }
        if (NewPassword.Password != ConfirmPassword.Password) { StatusText.Text = "Xác nhận mật khẩu chưa khớp."; return; }
        // The button is disabled during the request so the same change cannot be sent twice.
        SavePasswordButton.IsEnabled = false; StatusText.Text = "Đang lưu mật khẩu…";
        // All three values go to the service. The inputs are cleared only on success, so after a
        // failure the user can retry without retyping.
        try { await _license.ChangePasswordAsync(CurrentPassword.Password, NewPassword.Password, ConfirmPassword.Password); if (!_closed) { CurrentPassword.Clear(); NewPassword.Clear(); ConfirmPassword.Clear(); StatusText.Text = "Đã đổi mật khẩu. Các phiên đăng nhập khác đã được đăng xuất."; } }
        catch (Exception ex) { if (!_closed) StatusText.Text = ex is HttpRequestException or TaskCanceledException ? "Chưa kết nối được máy chủ. Vui lòng thử lại." : ex.Message; }
        finally { if (!_closed) SavePasswordButton.IsEnabled = true; }
    }
    /// <summary>
    /// Any failure while opening the renewal link is shown in the status line instead of being
    /// thrown.
    /// </summary>
    private void Renew_Click(object sender, RoutedEventArgs e)
    { try { AccountSettings.OpenLink(AccountSettings.Current.RenewalUrl); } catch (Exception ex) { StatusText.Text = ex.Message; } }
    /// <summary>
    /// Logout errors are ignored, and the window always closes, even if the server call fails.
    /// </summary>
    private async void Logout_Click(object sender, RoutedEventArgs e)
    { ((Button)sender).IsEnabled = false; try { await _license.LogoutAsync(); } catch { } finally { if (!_closed) Close(); } }
    private async void Devices_Click(object sender, RoutedEventArgs e)
    {
        var button = (Button)sender; button.IsEnabled = false;
        try
        {
            // The response is read as a JSON array of device objects.
            var devices = await _license.RequestAsync("/devices", System.Net.Http.HttpMethod.Get);
            if (_closed) return;
            var panel = new StackPanel { Margin = new Thickness(24) };
            var win = new Window { Owner = this, Title = "Thiết bị của bạn", Width = 490, Height = 400, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = new SolidColorBrush(Color.FromRgb(253, 247, 251)), Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto } };
            panel.Children.Add(new TextBlock { Text = "Thiết bị đã đăng nhập", FontSize = 23, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 15) });
            foreach (var device in devices.EnumerateArray())
            {
                // id, released and blocked are required: a missing one throws, the outer catch
                // shows the message, and no device window opens. The flags are integers, and any
                // non-zero value means true.
                var deviceId = device.GetProperty("id").GetString(); var released = device.GetProperty("released").GetInt32() != 0; var blocked = device.GetProperty("blocked").GetInt32() != 0;
                var row = new StackPanel { Margin = new Thickness(0, 0, 0, 14) };
                row.Children.Add(new TextBlock { Text = device.GetProperty("name").GetString(), FontSize = 16, FontWeight = FontWeights.SemiBold });
                // Blocked takes priority over released when a device has both flags.
                row.Children.Add(new TextBlock { Text = blocked ? "Bị khóa" : released ? "Đã đăng xuất" : "Đã kích hoạt", Foreground = Brushes.Gray, Margin = new Thickness(0, 3, 0, 6) });
                // last_login is read as Unix milliseconds only when it is a JSON number; a missing
                // or non-numeric value shows the placeholder.
                string lastLogin = device.TryGetProperty("last_login", out var lastProp) && lastProp.ValueKind == System.Text.Json.JsonValueKind.Number
                    ? DateTimeOffset.FromUnixTimeMilliseconds(lastProp.GetInt64()).ToLocalTime().ToString("dd/MM/yyyy HH:mm")
                    : "Chưa có dữ liệu";
                row.Children.Add(new TextBlock { Text = "Đăng nhập lần cuối: " + lastLogin, Foreground = Brushes.Gray, Margin = new Thickness(0, 0, 0, 6) });
                // Only devices that are not yet released get a release button.
                if (!released)
                {
                    var release = new Button { Content = "Đăng xuất thiết bị", Style = (Style)FindResource("AccountButton"), HorizontalAlignment = HorizontalAlignment.Left };
                    // Each release asks for confirmation in a Yes/No box owned by the device
                    // window, so it appears above that dialog.
                    release.Click += async (_, _) => {
                        if (MessageBox.Show(win, "Thiết bị được chọn sẽ phải đăng nhập lại. Tiếp tục?", "Đăng xuất thiết bị", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
                        release.IsEnabled = false;
                        // The id is escaped before it goes into the path, and the request is a
                        // POST with an empty object body. On success the button stays disabled
                        // with a done label; on failure it is enabled again so the user can retry.
                        try { await _license.RequestAsync("/devices/" + Uri.EscapeDataString(deviceId!) + "/release", System.Net.Http.HttpMethod.Post, new { }); release.Content = "Đã đăng xuất"; } catch (Exception ex) { MessageBox.Show(win, ex.Message); release.IsEnabled = true; }
                    }; row.Children.Add(release); }
                panel.Children.Add(row);
            }
            // ShowDialog blocks until the device list closes, and then the profile is reloaded so
            // device counts reflect any releases.
            win.ShowDialog(); await RefreshProfileAsync();
        }
        catch (Exception ex) { if (!_closed) StatusText.Text = ex.Message; }
        finally { if (!_closed) button.IsEnabled = true; }
    }
    /// <summary>
    /// Three outcomes: a result with an update fills the update panel, a result without one shows
    /// the green up-to-date notice, and a null result is shown as the update server being
    /// unreachable.
    /// </summary>
    private async void CheckUpdate_Click(object sender, RoutedEventArgs e)
    {
        BtnCheckUpdate.IsEnabled = false;
        if (TxtCheckUpdateLabel != null) TxtCheckUpdateLabel.Text = "Đang kiểm tra...";
        TxtUpToDateNotice.Visibility = Visibility.Collapsed;
        try
        {
            var result = await AppUpdateService.Instance.CheckForUpdatesAsync();
            // Returning here still runs the finally block, which repeats the _closed check before
            // touching controls.
            if (_closed) return;

            if (result != null && result.HasUpdate)
            {
                PnlNewUpdateInfo.Visibility = Visibility.Visible;
                TxtUpToDateNotice.Visibility = Visibility.Collapsed;
                
                TxtNewVersionBadge.Text = "Đã có bản mới: v" + result.LatestVersion;
                if (DateTime.TryParse(result.ReleaseDate, out var dt)) TxtNewReleaseDate.Text = dt.ToLocalTime().ToString("dd/MM/yyyy");
                else TxtNewReleaseDate.Text = result.ReleaseDate ?? "";
                
                if (result.Changelog != null && result.Changelog.Count > 0)
                {
                    TxtNewUpdateChangelogSummary.Text = "Tính năng mới: " + string.Join("; ", result.Changelog.Take(2)) +
                        (result.Changelog.Count > 2 ? "..." : "");
                }
                else
                {
                    TxtNewUpdateChangelogSummary.Text = "Bấm xem chi tiết để xem các nâng cấp mới và cài đặt.";
                }
            }
            else if (result != null)
            {
                PnlNewUpdateInfo.Visibility = Visibility.Collapsed;
                TxtUpToDateNotice.Visibility = Visibility.Visible;
                TxtUpToDateNotice.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#10B981"));
                var currentVer = typeof(AccountWindow).Assembly.GetName().Version;
                // The assembly version is preferred. If it is missing, the version from the server
                // result is used, then a fixed string.
                string displayVer = currentVer != null ? $"{currentVer.Major}.{currentVer.Minor}.{currentVer.Build}" : (result.LatestVersion ?? "13.91.0");
                TxtUpToDateNotice.Text = "✓ Bạn đang dùng bản mới nhất (v" + displayVer + ")";
            }
            else
            {
                PnlNewUpdateInfo.Visibility = Visibility.Collapsed;
                TxtUpToDateNotice.Visibility = Visibility.Visible;
                TxtUpToDateNotice.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#EF4444"));
                TxtUpToDateNotice.Text = "Không kết nối được máy chủ cập nhật.";
            }
        }
        catch (Exception ex)
        {
            if (!_closed)
            {
                TxtUpToDateNotice.Visibility = Visibility.Visible;
                TxtUpToDateNotice.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#EF4444"));
                TxtUpToDateNotice.Text = "Lỗi: " + ex.Message;
            }
        }
        finally
        {
            if (!_closed)
            {
                BtnCheckUpdate.IsEnabled = true;
                if (TxtCheckUpdateLabel != null) TxtCheckUpdateLabel.Text = "Kiểm tra cập nhật";
            }
        }
    }

    /// <summary>
    /// Opens the update details modally for the cached result. Afterwards, if the service no longer
    /// reports an update, the panel is swapped for the up-to-date notice.
    /// </summary>
    private void ViewUpdateDetails_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var win = new AppUpdateWindow(AppUpdateService.Instance.AvailableUpdate) { Owner = this };
            win.ShowDialog();
            if (AppUpdateService.Instance.AvailableUpdate?.HasUpdate != true)
            {
                PnlNewUpdateInfo.Visibility = Visibility.Collapsed;
                TxtUpToDateNotice.Visibility = Visibility.Visible;
                TxtUpToDateNotice.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#10B981"));
                TxtUpToDateNotice.Text = "✓ Bạn đang dùng bản mới nhất";
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Không thể mở thông tin cập nhật: " + ex.Message, "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
    /// <summary>
    /// The window has no system title bar, so dragging the header moves it. DragMove is called only
    /// while the left button is down, since it throws otherwise.
    /// </summary>
    private void Title_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e) { if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed) DragMove(); }
}
