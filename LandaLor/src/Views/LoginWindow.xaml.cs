/*
 * Runs the sign-in window. On load it asks LicenseService to restore a saved session and, if that
 * succeeds, goes straight to the studio. Otherwise it shows the email and password form, whose
 * submit can branch into a modal admin code dialog. Every successful path ends in
 * CompleteSignInAsync, which awaits the caller's OpenStudioAsync. The _busy and _closed flags are
 * shared by all handlers: _busy swaps the loading panel for the form, and _closed stops code that
 * resumes after an await from touching a window that has already closed.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using LandaLor.Services;

namespace LandaLor.Views;

public partial class LoginWindow : Window
{
    /// <summary>
    /// Starts true to match the XAML, where the loading panel is visible at first, so the Activated
    /// handler won't focus the hidden form until RestoreLogin calls SetBusy(false).
    /// </summary>
    private bool _busy = true;
    /// <summary>
    /// Set only by the Closed handler. The user can close the window while a server call is
    /// pending, so every await continuation checks this flag before using controls.
    /// </summary>
    private bool _closed;

    public LoginWindow()
    {
        InitializeComponent();
        var path = AppPaths.ResolveAssetPath("account/pastel-photobooth.png");
        if (File.Exists(path)) Backdrop.Source = new BitmapImage(new Uri(path));
        SupportPhone.Text = "Hotline: " + AccountSettings.Current.SupportPhone;
        ServerUrlInput.Text = AccountSettings.Current.ServerUrl;
        // The restore runs on Loaded, when the named controls can be shown and focused.
        Loaded += RestoreLogin;
        Activated += (_, _) =>
        {
            if (!_closed && !_busy && SignInPanel.Visibility == Visibility.Visible)
                FocusEmailInput();
        };
        Closed += (_, _) =>
        {
            _closed = true;
            // Clearing on close keeps the typed password from staying in the control.
            PasswordInput.Clear();
        };
    }

    public bool IsClosed => _closed;
    /// <summary>
    /// Awaited by CompleteSignInAsync after sign-in succeeds. Nothing in this class closes the
    /// window after it returns.
    /// </summary>
    public Func<Task>? OpenStudioAsync { get; set; }

    private void SetBusy(bool busy, string title = "Đang đăng nhập…", string detail = "Đang xác thực tài khoản của bạn")
    {
        _busy = busy;
        LoadingTitle.Text = title;
        LoadingDetail.Text = detail;
        LoadingPanel.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        SignInPanel.Visibility = busy ? Visibility.Collapsed : Visibility.Visible;
        // Disabling the button also disables its Enter shortcut (IsDefault), so a second login
        // can't start while one is running.
        Credentials.IsEnabled = SignInButton.IsEnabled = !busy;
        if (!busy) FocusEmailInput();
    }

    public void FocusEmailInput()
    {
        // Queued at Input priority so it runs after pending visibility changes. The guard is
        // repeated inside because the state can change before the callback runs.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, () =>
        {
            if (_closed || _busy || SignInPanel.Visibility != Visibility.Visible) return;
            // Any failure while focusing is swallowed, so focus problems never surface to the
            // user.
            try
            {
                Activate();
                Focus();
                EmailInput.Focus();
                Keyboard.Focus(EmailInput);
                EmailInput.CaretIndex = EmailInput.Text.Length;
                if (!string.IsNullOrEmpty(EmailInput.Text)) EmailInput.SelectAll();
            }
            catch
            {
            }
        });
    }

    private async Task CompleteSignInAsync()
    {
        if (_closed) return;
        SetBusy(true, "Đang mở LandaLor…", "Đang chuẩn bị sự kiện và không gian làm việc");
        // Yielding at Render priority lets the new loading text paint before OpenStudioAsync
        // starts its work on the UI thread.
        await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Render);
        if (!_closed && OpenStudioAsync is not null) await OpenStudioAsync();
    }

    private void Status(string message)
    {
        LoginStatus.Text = message;
        LoginStatus.Visibility = string.IsNullOrWhiteSpace(message) ? Visibility.Collapsed : Visibility.Visible;
    }

    private async void RestoreLogin(object sender, RoutedEventArgs e)
    {
        SignInButton.IsEnabled = Credentials.IsEnabled = false;
        try
        {
            // Only decides whether a stored session is authenticated; no credentials are read from
            // the form here.
            await LicenseService.Current.RestoreAsync();
            if (_closed) return;
            if (LicenseService.Current.IsAuthenticated)
            {
                await CompleteSignInAsync();
                return;
            }
            FocusEmailInput();
        }
        catch (Exception ex)
        {
            if (!_closed) Status("Không mở được phần mềm: " + ex.Message);
        }
        finally
        {
            // The finally also runs after a successful restore, so once OpenStudioAsync returns
            // the form reappears unless the window was closed by then.
            if (!_closed)
            {
                SetBusy(false);
                FocusEmailInput();
            }
        }
    }

    private async void Login_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || _closed) return;
        // Only checks that an '@' is present, so "x@" passes this check.
        if (!EmailInput.Text.Contains('@') || string.IsNullOrWhiteSpace(PasswordInput.Password))
        {
            Status("Vui lòng nhập email và mật khẩu của bạn.");
            return;
        }
        SetBusy(true);
        Status("");
        try
        {
            // An address typed in the server panel is used even if it was never saved. The box is
            // pre-filled from settings, so normally the two match.
            var serverToUse = !string.IsNullOrWhiteSpace(ServerUrlInput.Text) ? ServerUrlInput.Text.Trim() : AccountSettings.Current.ServerUrl;
            await LicenseService.Current.LoginAsync(serverToUse, EmailInput.Text.Trim(), PasswordInput.Password, RememberLogin.IsChecked == true);
            if (_closed) return;
            // LoginAsync can return without throwing and still leave no authenticated session.
            if (!LicenseService.Current.IsAuthenticated)
            {
                Status("Phiên đăng nhập chưa được xác nhận. Vui lòng thử lại.");
                return;
            }
            PasswordInput.Clear();
            await CompleteSignInAsync();
        }
        catch (AdminOtpRequiredException challenge)
        {
            if (!_closed)
            {
                PasswordInput.Clear();
                // The remember choice is passed on so the dialog completes the login with the same
                // setting. The loading panel stays behind the modal dialog, and only its title
                // changes.
                var otpWindow = new AdminOtpWindow(challenge.Challenge, challenge.EmailHint, RememberLogin.IsChecked == true) { Owner = this };
                LoadingTitle.Text = "Đang xác minh email…";
                try
                {
                    // ShowDialog blocks until the dialog closes. Both a true result and an
                    // authenticated session are needed to proceed.
                    if (otpWindow.ShowDialog() == true && LicenseService.Current.IsAuthenticated)
                        await CompleteSignInAsync();
                }
                catch (Exception ex)
                {
                    if (!_closed) Status("Không mở được phần mềm: " + ex.Message);
                }
            }
        }
        catch (Exception ex)
        {
            if (!_closed)
            {
                var msg = ex.Message ?? "";
                // A failure counts as a connection problem either by exception type or by message
                // text. The text checks include a JSON parse error, which appears when the server
                // answers with something that is not JSON.
                bool isNetworkIssue = ex is HttpRequestException || ex is TaskCanceledException || ex is SocketException;
                if (isNetworkIssue || msg.Contains("invalid start of a value", StringComparison.OrdinalIgnoreCase) ||
                    msg.Contains("actively refused", StringComparison.OrdinalIgnoreCase) ||
                    msg.Contains("Không có kết nối", StringComparison.OrdinalIgnoreCase) ||
                    msg.Contains("Chưa kết nối được máy chủ", StringComparison.OrdinalIgnoreCase) ||
                    msg.Contains("Không thể kết nối", StringComparison.OrdinalIgnoreCase))
                {
                    // Shows the saved address from settings and opens the server panel so staff
                    // can correct it.
                    Status($"Không thể kết nối đến máy chủ ({AccountSettings.Current.ServerUrl}). Vui lòng kiểm tra lại mạng hoặc bấm '⚙️ Cài đặt máy chủ kết nối' bên dưới.");
                    ServerConfigPanel.Visibility = Visibility.Visible;
                }
                else
                {
                    Status(msg);
                }
            }
        }
        finally
        {
            // Restores the form on every path, including the early returns and after
            // OpenStudioAsync completes.
            if (!_closed) SetBusy(false);
        }
    }

    private void ToggleServerConfig_Click(object sender, RoutedEventArgs e)
    {
        // Opening the panel reloads the saved address, which discards any unsaved edit in the box.
        ServerConfigPanel.Visibility = ServerConfigPanel.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
        if (ServerConfigPanel.Visibility == Visibility.Visible)
        {
            ServerUrlInput.Text = AccountSettings.Current.ServerUrl;
            ServerStatusText.Visibility = Visibility.Collapsed;
        }
    }

    private async void TestServer_Click(object sender, RoutedEventArgs e)
    {
        var url = ServerUrlInput.Text?.Trim();
        if (string.IsNullOrWhiteSpace(url))
        {
            ServerStatusText.Text = "Vui lòng nhập địa chỉ máy chủ.";
            ServerStatusText.Foreground = System.Windows.Media.Brushes.Red;
            ServerStatusText.Visibility = Visibility.Visible;
            return;
        }

        BtnTestServer.IsEnabled = false;
        ServerStatusText.Text = "Đang kiểm tra kết nối...";
        ServerStatusText.Foreground = System.Windows.Media.Brushes.DarkGray;
        ServerStatusText.Visibility = Visibility.Visible;

        // The returned message is shown as is, and its colour follows the success flag.
        var (success, message, latency) = await LicenseService.Current.PingServerAsync(url);

        BtnTestServer.IsEnabled = true;
        ServerStatusText.Text = message;
        ServerStatusText.Foreground = success ? System.Windows.Media.Brushes.Green : System.Windows.Media.Brushes.Red;
    }

    private void SaveServer_Click(object sender, RoutedEventArgs e)
    {
        var url = ServerUrlInput.Text?.Trim();
        if (string.IsNullOrWhiteSpace(url))
        {
            ServerStatusText.Text = "Địa chỉ máy chủ không được để trống.";
            ServerStatusText.Foreground = System.Windows.Media.Brushes.Red;
            ServerStatusText.Visibility = Visibility.Visible;
            return;
        }

        AccountSettings.Current.UpdateServerUrl(url);
        // The box is refilled from settings so it shows exactly what was stored.
        ServerUrlInput.Text = AccountSettings.Current.ServerUrl;
        ServerStatusText.Text = "✓ Đã lưu máy chủ: " + AccountSettings.Current.ServerUrl;
        ServerStatusText.Foreground = System.Windows.Media.Brushes.Green;
        ServerStatusText.Visibility = Visibility.Visible;
    }

    private void Email_Changed(object sender, TextChangedEventArgs e)
    {
        // The hint acts as a placeholder and is visible only while the email box is empty.
        if (EmailHint != null)
            EmailHint.Visibility = EmailInput.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Support_Click(object sender, RoutedEventArgs e)
    {
        // Both the forgot-password and support buttons open the support chat link. A failure is
        // reported in the status line.
        try { AccountSettings.OpenLink(AccountSettings.Current.ZaloUrl); }
        catch (Exception ex) { Status(ex.Message); }
    }

    private void Exit_Click(object sender, RoutedEventArgs e) => Close();
    /// <summary>
    /// The window has no system title bar, so the top strip drags it, but only while the left
    /// button is held.
    /// </summary>
    private void Title_MouseDown(object sender, MouseButtonEventArgs e) { if (e.LeftButton == MouseButtonState.Pressed) DragMove(); }
}
