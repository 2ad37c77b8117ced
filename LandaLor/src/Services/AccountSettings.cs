/*
 * Loads server, Drive upload and support contact settings from the first usable JSON file and keeps them in a
 * single shared instance. Load checks three paths in a fixed order, accepts the first file with a
 * non-empty ServerUrl, and moves a primary URL that points at the fallback host back to the
 * default primary. Save writes the same bytes to the application config folder and to the user
 * folder, and UpdateServerUrl normalizes a typed address, saves it and passes it to the license
 * service.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;

namespace LandaLor.Services
{
    public sealed class AccountSettings
    {
        public const string DefaultPrimaryServerUrl = "https://booth.example";
        public const string DefaultFallbackServerUrl = "http://fallback.example:25162";

        /// <summary>
        /// Built once on first use of the class; later file changes reach the app only through this
        /// instance.
        /// </summary>
        public static AccountSettings Current { get; } = Load();

        public string ServerUrl { get; set; } = "https://booth.example";
        public string FallbackServerUrl { get; set; } = "http://fallback.example:25162";
        public string SupportPhone { get; set; } = "0900 000 000";
        public string ZaloUrl { get; set; } = "https://zalo.me/0900000000";
        public string RenewalUrl { get; set; } = "https://zalo.me/0900000000";
        /// <summary>
        /// The Drive upload endpoint (DriveUploadEndpoint.Base); empty until set, and uploads refuse to start
        /// while it is.
        /// </summary>
        public string DriveUploadUrl { get; set; } = "";

        private static AccountSettings Load()
        {
            // Search order: the config folder under the application directory, then the
            // application directory itself, then the user config folder.
            var paths = new[]
            {
                Path.Combine(AppContext.BaseDirectory, "config", "account-settings.json"),
                Path.Combine(AppContext.BaseDirectory, "account-settings.json"),
                Path.Combine(AppPaths.UserRoot, "Config", "account-settings.json")
            };

            foreach (var path in paths)
            {
                try
                {
                    if (!File.Exists(path)) continue;
                    var loaded = JsonSerializer.Deserialize<AccountSettings>(File.ReadAllText(path),
                        new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                    // A file without a usable ServerUrl is skipped just like a missing or
                    // unreadable one, and the search moves on to the next path.
                    if (loaded is not null && !string.IsNullOrWhiteSpace(loaded.ServerUrl))
                    {
                        if (loaded.ServerUrl.Contains("fallback.example", StringComparison.OrdinalIgnoreCase))
                        {
                            loaded.ServerUrl = DefaultPrimaryServerUrl;
                        }
                        if (string.IsNullOrWhiteSpace(loaded.FallbackServerUrl))
                        {
                            loaded.FallbackServerUrl = DefaultFallbackServerUrl;
                        }
                        return loaded;
                    }
                }
                catch { }
            }

            // Used when no path yields valid settings, so the built-in defaults apply.
            return new AccountSettings();
        }

        public void Save()
        {
            try
            {
                string json = JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
                var bytes = Encoding.UTF8.GetBytes(json);
                // A failure of either write is ignored on its own, so the other copy is still
                // written.
                try
                {
                    JsonFile.WriteBytesCrashSafe(Path.Combine(Path.Combine(AppContext.BaseDirectory, "config"), "account-settings.json"), bytes);
                }
                catch { }
                try
                {
                    JsonFile.WriteBytesCrashSafe(Path.Combine(Path.Combine(AppPaths.UserRoot, "Config"), "account-settings.json"), bytes);
                }
                catch { }
            }
            catch (Exception)
            {
            }
        }

        public void UpdateServerUrl(string? url)
        {
            if (string.IsNullOrWhiteSpace(url)) return;
            url = url.Trim().TrimEnd('/');
            if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                url = "https://" + url;
            }
            ServerUrl = url;
            Save();
            // The new URL is already saved, so a failure inside SetServer does not undo the
            // change.
            try { LicenseService.Current.SetServer(url); } catch { }
        }

        public static void OpenLink(string? value)
        {
            // Only absolute http or https links are opened; anything else, null included, throws,
            // so callers must be ready to show the error message.
            if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) ||
                (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
            {
                throw new InvalidOperationException("Liên kết hỗ trợ chưa được cấu hình hợp lệ.");
            }

            // UseShellExecute hands the link to the system's default handler, usually the browser.
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }
    }
}
