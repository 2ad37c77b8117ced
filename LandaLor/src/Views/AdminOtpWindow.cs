/*
 * Runs the admin email-code check as a dialog whose controls are all built in code. Verify first
 * checks locally that the entry is exactly six ASCII digits. It then passes the current challenge
 * and code to LicenseService.Current.VerifyAdminOtpAsync and closes with DialogResult true on
 * success. Resend posts the challenge to the resend endpoint and swaps in the returned
 * challenge_id, so every later Verify uses the new challenge. A 60-second cooldown limits resends,
 * and the closed flag keeps both async handlers from touching the window once it has closed during
 * an await.
 */
using LandaLor.Services;
using System;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace LandaLor.Views;

public sealed class AdminOtpWindow : Window
{
    public AdminOtpWindow(string challenge, string email, bool remember)
    {
        Title = "Xác minh email quản trị"; Width = 480; Height = 360; ResizeMode = ResizeMode.NoResize; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var root = new StackPanel { Margin = new Thickness(28) }; Content = root;
        root.Children.Add(new TextBlock { Text = "Xác minh email quản trị", FontSize = 24, FontWeight = FontWeights.Bold });
        root.Children.Add(new TextBlock { Text = $"Nhập mã 6 chữ số đã gửi đến {email}. Mã có hiệu lực 5 phút.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 15, 0, 12) });
        var code = new TextBox { MaxLength = 6, FontSize = 24, Padding = new Thickness(8) }; root.Children.Add(code);
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 10) }; root.Children.Add(status);
        var verify = new Button { Content = "Xác nhận", Padding = new Thickness(10), IsDefault = true }; root.Children.Add(verify);
        var resend = new Button { Content = "Gửi lại mã", Padding = new Thickness(8), Margin = new Thickness(0, 8, 0, 0) }; root.Children.Add(resend);
        // The cooldown starts when the window is built, so Resend is refused for the first minute.
        // The closed flag is set only by the Closed handler.
        var nextSend = DateTime.UtcNow.AddSeconds(60); var closed = false;
        Closed += (_, _) => { closed = true; code.Clear(); };
        Loaded += (_, _) => code.Focus();
        verify.Click += async (_, _) =>
        {
            // The length test runs first, so "12a456" passes it and fails the digit test.
            // char.IsAsciiDigit also rejects non-ASCII digit characters.
            if (code.Text.Length != 6 || !code.Text.All(char.IsAsciiDigit)) { status.Text = "Nhập đủ 6 chữ số."; return; }
            // Both buttons stay disabled while a request is in flight, so a verify and a resend
            // never overlap. The finally block re-enables them.
            verify.IsEnabled = resend.IsEnabled = false;
            // On failure the exception message is shown and the dialog stays open for another
            // attempt.
            try { await LicenseService.Current.VerifyAdminOtpAsync(challenge, code.Text, remember); if (!closed) DialogResult = true; }
            catch (Exception ex) { if (!closed) status.Text = ex.Message; }
            finally { if (!closed) verify.IsEnabled = resend.IsEnabled = true; }
        };
        resend.Click += async (_, _) =>
        {
            // The wait is rounded up: 12.3 seconds left shows as 13.
            if (DateTime.UtcNow < nextSend) { status.Text = $"Vui lòng chờ {Math.Ceiling((nextSend - DateTime.UtcNow).TotalSeconds)} giây."; return; }
            verify.IsEnabled = resend.IsEnabled = false;
            // The captured challenge variable is reassigned here, and the cooldown restarts only
            // after the server answers. A failed resend leaves the old challenge and timer in
            // place.
            try { var response = await LicenseService.Current.RequestAsync("/login/otp/resend", HttpMethod.Post, new { challenge_id = challenge }); challenge = response.GetProperty("challenge_id").GetString()!; nextSend = DateTime.UtcNow.AddSeconds(60); if (!closed) { code.Clear(); status.Text = "Đã gửi mã mới. Kiểm tra email và thư mục Spam."; } }
            catch (Exception ex) { if (!closed) status.Text = ex.Message; }
            finally { if (!closed) verify.IsEnabled = resend.IsEnabled = true; }
        };
    }
}
