/*
 * Moves a photo-booth event's configuration between this machine and a cloud account. PushAsync
 * gathers the event's layouts through CollectEventTemplates, uploads each referenced image or
 * video once, and PUTs one schema-2 bundle tagged with the revision just read from the server.
 * PullAsync fetches the payload and hands schema 2 to PullBundleAsync, which downloads and
 * verifies assets into a per-account cache, rebuilds TemplateDefinition objects and writes them
 * where CollectEventTemplates later finds them. Fingerprint and a per-account state file tell
 * whether a local event changed since the last recorded sync. Every server call goes through
 * LicenseService.Current, and most entry points first require an active license or a matching
 * cloud owner.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using LandaLor.Models;

namespace LandaLor.Services;

/// <summary>
/// Đồng bộ cấu hình sự kiện (settings + layout + tài nguyên) tới kiosk qua Cloud.
/// </summary>
public static class EventCloudService
{
    /// <summary>
    /// Read once, on first use, from the event-settings.json asset, which is a JSON array whose
    /// items each carry a "key" string. An item without "key" makes the first access throw, and the
    /// default Lazy mode rethrows that same exception on every later access.
    /// </summary>
    private static readonly Lazy<string[]> SettingsContract = new(() =>
    {
        using var doc = JsonDocument.Parse(File.ReadAllText(AppPaths.ResolveAssetPath("event-settings.json")));
        return doc.RootElement.EnumerateArray().Select(x => x.GetProperty("key").GetString()!).ToArray();
    });

    /// <summary>
    /// Each key names a property of EventDefinition. PushAsync and Fingerprint look them up by
    /// reflection and skip any name with no matching property.
    /// </summary>
    private static string[] SettingKeys => SettingsContract.Value;

    /// <summary>Lấy danh sách layout THỰC SỰ dùng để sao lưu/publish (đồng bộ với phần Kết quả cho khách)</summary>
    public static List<TemplateDefinition> CollectEventTemplates(EventDefinition ev, IReadOnlyList<TemplateDefinition>? catalog = null)
    {
        // Builds a case-insensitive Id lookup from the given catalog, or from the template
        // repository when none is passed. Templates without an Id are left out, and a later
        // duplicate Id replaces an earlier one.
        var allTemplates = (catalog ?? new TemplateRepository().Load()).ToList();
        var dict = new Dictionary<string, TemplateDefinition>(StringComparer.OrdinalIgnoreCase);
        foreach(var t in allTemplates) if(!string.IsNullOrWhiteSpace(t.Id)) dict[t.Id] = t;

        // Scan local event layouts folder as primary source of truth, repairing missing overlay paths
        var localEventDir = !string.IsNullOrWhiteSpace(ev.DataDirectory) ? ev.DataDirectory : AppPaths.GetEventDataRoot(ev.Id, ev.Name);
        var localLayoutsDir = Path.Combine(localEventDir, "Layouts");
        // Layout JSON files in the event's own Layouts folder replace catalog entries that have
        // the same Id, so the event's local copy wins. The empty catch skips unreadable files.
        if (Directory.Exists(localLayoutsDir))
        {
            foreach (var file in Directory.GetFiles(localLayoutsDir, "*.json"))
            {
                try
                {
                    var t = JsonFile.Read<TemplateDefinition>(file);
                    if (t != null && !string.IsNullOrWhiteSpace(t.Id))
                    {
                        // When the stored overlay path is empty or missing, the first sibling file
                        // named {Id}_overlay, with any extension, is adopted.
                        if (string.IsNullOrWhiteSpace(t.OverlayPath) || !File.Exists(t.OverlayPath))
                        {
                            var possiblePng = Directory.GetFiles(localLayoutsDir, $"{t.Id}_overlay.*").FirstOrDefault();
                            if (possiblePng != null && File.Exists(possiblePng))
                            {
                                t.OverlayPath = possiblePng;
                            }
                        }
                        dict[t.Id] = t;
                    }
                }
                catch { }
            }
        }

        var resolvedTemplates = new List<TemplateDefinition>();
        // With nothing selected, there is nothing to resolve, and ev.TemplateIds is left
        // untouched.
        if (ev.TemplateIds == null || ev.TemplateIds.Count == 0) return resolvedTemplates;

        var validIds = new List<string>();
        
        // The first pass keeps the event's order and matches ids exactly, ignoring case. Duplicate
        // ids in the selection are added twice.
        foreach(var id in ev.TemplateIds)
        {
            if (dict.TryGetValue(id, out var t))
            {
                EnsureTemplateOverlayUsable(t, localEventDir);
                resolvedTemplates.Add(t);
                validIds.Add(id);
            }
        }

        // Fallback resolve by name if id mismatch
        foreach(var id in ev.TemplateIds.Where(id => !validIds.Contains(id)))
        {
            // The second pass treats an unmatched entry as a template name. For example, the entry
            // "Wedding" finds the template whose Name is Wedding and whose Id is "t7", and "t7" is
            // recorded. A template already added is not added again.
            var t = dict.Values.FirstOrDefault(t => string.Equals(t.Name, id, StringComparison.OrdinalIgnoreCase));
            if (t != null && !resolvedTemplates.Contains(t))
            {
                EnsureTemplateOverlayUsable(t, localEventDir);
                resolvedTemplates.Add(t);
                validIds.Add(t.Id);
            }
        }

        // If ids were selected but none matched by id or name, the first template in the lookup is
        // used so the result still has one layout. This only happens when any template exists at
        // all.
        if (ev.TemplateIds.Count > 0 && resolvedTemplates.Count == 0 && dict.Count > 0)
        {
            var firstT = dict.Values.First();
            EnsureTemplateOverlayUsable(firstT, localEventDir);
            resolvedTemplates.Add(firstT);
            validIds.Add(firstT.Id);
        }

        // Rewrites the event's selection in place when the resolved ids differ from the stored
        // list. For example, ["a","Wedding"] becomes ["a","t7"]. Nothing is rewritten when nothing
        // resolved.
        if (validIds.Count > 0 && 
            (validIds.Count != ev.TemplateIds.Count || !validIds.SequenceEqual(ev.TemplateIds)))
        {
            ev.TemplateIds = validIds;
        }

        return resolvedTemplates;
    }

    /// <summary>Đảm bảo overlay của layout hiện hữu và an toàn. Chữa tự động đường dẫn cũ nếu Windows đổi tên người dùng.</summary>
    private static void EnsureTemplateOverlayUsable(TemplateDefinition t, string eventDir)
    {
        // Tries these in order: the stored path as resolved by AppPaths, a {Id}_overlay file in
        // Layouts, a same-named file in Layouts, the user frames folder, a recursive search of the
        // cloud resource cache, and finally a generated transparent PNG. The first hit sets
        // OverlayPath and returns.
        if (!string.IsNullOrWhiteSpace(t.OverlayPath))
        {
            var resolved = AppPaths.ResolveAssetPath(t.OverlayPath);
            if (File.Exists(resolved))
            {
                t.OverlayPath = resolved;
                return;
            }
        }

        var layoutsDir = Path.Combine(eventDir, "Layouts");
        if (Directory.Exists(layoutsDir))
        {
            var possibleCanonical = Directory.GetFiles(layoutsDir, $"{t.Id}_overlay.*").FirstOrDefault();
            if (possibleCanonical != null && File.Exists(possibleCanonical))
            {
                t.OverlayPath = possibleCanonical;
                return;
            }

            // Try generic local resolution inside Layouts
            if (!string.IsNullOrWhiteSpace(t.OverlayPath))
            {
                // Only the file name of the old path is kept, so an absolute path from another
                // profile can still match a copy inside Layouts.
                var fallbackName = Path.GetFileName(t.OverlayPath);
                var localFallback = Path.Combine(layoutsDir, fallbackName);
                if (File.Exists(localFallback))
                {
                    t.OverlayPath = localFallback;
                    return;
                }
            }
        }

        // Lastly, try matching basename inside UserFramesRoot or CloudAssets globally
        if (!string.IsNullOrWhiteSpace(t.OverlayPath))
        {
            // Windows path migration: lấy "Frames\xxx.png" thay vì "C:\\Users\\...\\Frames\\xxx.png"
            if (Directory.Exists(AppPaths.UserFramesRoot))
            {
                var globalMatch = Path.Combine(AppPaths.UserFramesRoot, Path.GetFileName(t.OverlayPath));
                if (File.Exists(globalMatch))
                {
                    t.OverlayPath = globalMatch;
                    return;
                }
            }

            // Scan recursive search in Local UserRoot Assets/Cache folder fallback
            try
            {
                // The recursive search can throw on unreadable folders. The catch lets the method
                // fall through to the generated placeholder.
                var recursiveSearchRoot = Path.Combine(AppPaths.UserRoot, "CloudAssets", "Resources");
                if (Directory.Exists(recursiveSearchRoot))
                {
                    var deepFile = Directory.GetFiles(recursiveSearchRoot, Path.GetFileName(t.OverlayPath), SearchOption.AllDirectories)
                                            .FirstOrDefault();
                    if (deepFile != null && File.Exists(deepFile))
                    {
                        t.OverlayPath = deepFile;
                        return;
                    }
                }
            }
            catch { }
        }

        // Tạo ảnh nền trong suốt theo kích thước của TemplateDefinition
        try
        {
            // The placeholder is named by template Id and created only once. Later calls for the
            // same Id reuse the existing file.
            var fallbackRoot = Path.Combine(AppPaths.UserRoot, "CloudAssets", "fallback");
            Directory.CreateDirectory(fallbackRoot);
            var fallbackPath = Path.Combine(fallbackRoot, t.Id + ".png");
            if (!File.Exists(fallbackPath))
            {
                // Each side defaults to 1200×1800 when the dimension is not positive, and is never
                // below 300. For example, Width 0 and Height 200 give a 1200×300 image.
                int w = Math.Max(300, t.Width > 0 ? t.Width : 1200);
                int h = Math.Max(300, t.Height > 0 ? t.Height : 1800);

                // Nothing is drawn into this visual, so the Pbgra32 bitmap renders fully
                // transparent and the frame covers no part of the photos.
                var visual = new System.Windows.Media.DrawingVisual();

                var rtb = new System.Windows.Media.Imaging.RenderTargetBitmap(w, h, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                rtb.Render(visual);
                var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
                encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(rtb));
                using (var stream = File.Create(fallbackPath))
                {
                    encoder.Save(stream);
                }
            }
            // This line runs only after the file exists. Any exception above skips it and leaves
            // OverlayPath as it was.
            t.OverlayPath = fallbackPath;
        }
        catch { }
    }

    /// <summary>Publish sự kiện đang chọn lên môi trường Cloud Provider</summary>
    public static async Task<int> PushAsync(EventDefinition ev, IProgress<string>? progress = null, bool force = false)
    {
        // Stops before any upload when the license is inactive or another account owns the event.
        // An event with no owner yet may be pushed.
        var license = LicenseService.Current;
        license.RequireActive();
        if (!string.IsNullOrEmpty(ev.CloudOwnerId) && ev.CloudOwnerId != license.UserId) throw new InvalidOperationException("Sự kiện thuộc tài khoản khác");
        // Besides returning the layouts, this call can rewrite ev.TemplateIds and the templates'
        // overlay paths.
        var selected = CollectEventTemplates(ev);
        if (selected.Count == 0) throw new IOException("Thêm ít nhất một layout trước khi sao lưu cấu hình");
        // The event is registered before its metadata is read. The revision read back is sent in
        // the PUT body and is also the base of the return value.
        await RegisterLocalAsync(ev.Id, ev.Name);
        var meta = await license.RequestAsync($"/events/{ev.Id}", HttpMethod.Get);
        var revision = meta.GetProperty("revision").GetInt32();
        // Maps a resolved local source file to its uploaded asset id, so a file used by several
        // buttons or layouts is uploaded only once per push.
        var cache = new Dictionary<string, string>();
        
        var settings = new JsonObject();
        foreach (var key in SettingKeys)
        {
            var p = typeof(EventDefinition).GetProperty(key);
            // Serializes with the property's declared type, so the node matches the property's
            // declared shape and not the runtime type of its value.
            if (p != null) settings[key] = JsonSerializer.SerializeToNode(p.GetValue(ev), p.PropertyType);
        }
        
        var sharing = JsonSerializer.SerializeToNode(ev.SharingLayout);
        async Task<string> Upload(string? raw)
        {
            // Upload turns a path or an id into the value stored in the bundle: a freshly uploaded
            // asset id, an id passed through, or "" for nothing. Both empty input and "none" give
            // "".
            if (string.IsNullOrWhiteSpace(raw) || raw == "none") return "";

            // A token of 32 or 36 characters with no separator and no extension is treated as an
            // asset id the server already holds.
            bool isLikelyId = (raw.Length == 32 || raw.Length == 36) && 
                              !raw.Contains(Path.DirectorySeparatorChar) && 
                              !raw.Contains('/') && 
                              !Path.HasExtension(raw);

            var file = AppPaths.ResolveAssetPath(raw);

            // When the path does not resolve, the file name is searched in a fixed order: the user
            // buttons folder, the event's Layouts folder and then its root, the cloud asset cache,
            // the assets tree, and the home tree. Each step runs only if the earlier steps found
            // nothing.
            if (!File.Exists(file))
            {
                // Cố gắng tìm theo tên tệp trên toàn hệ thống (cross-PC compat)
                string? fileName = Path.GetFileName(raw);
                if (!string.IsNullOrWhiteSpace(fileName))
                {
                    // 1. Nút tùy chỉnh UserButtonsFolder
                    if (Directory.Exists(AppPaths.UserButtonsFolder))
                    {
                        var userButtonPath = Path.Combine(AppPaths.UserButtonsFolder, fileName);
                        if (File.Exists(userButtonPath)) file = userButtonPath;
                    }

                    // 2. Tìm trong thư mục layout của sự kiện sao lưu
                    if (!File.Exists(file) && !string.IsNullOrWhiteSpace(ev.DataDirectory))
                    {
                        var localEventLayout = Path.Combine(ev.DataDirectory, "Layouts", fileName);
                        if (File.Exists(localEventLayout))
                        {
                            file = localEventLayout;
                        }
                        else
                        {
                            var localEventRoot = Path.Combine(ev.DataDirectory, fileName);
                            if (File.Exists(localEventRoot))
                            {
                                file = localEventRoot;
                            }
                        }
                    }

                    // 3. Recursive search trong CloudAssets local
                    if (!File.Exists(file) && Directory.Exists(Path.Combine(AppPaths.UserRoot, "CloudAssets")))
                    {
                        var cloudMatch = Directory.GetFiles(Path.Combine(AppPaths.UserRoot, "CloudAssets"), fileName, SearchOption.AllDirectories)
                                                  .FirstOrDefault();
                        if (cloudMatch != null && File.Exists(cloudMatch)) file = cloudMatch;
                    }

                    // 4. Recursive search toàn thư mục Frames/Templates
                    if (!File.Exists(file) && Directory.Exists(AppPaths.AssetsRoot))
                    {
                        var assetMatch = Directory.GetFiles(AppPaths.AssetsRoot, fileName, SearchOption.AllDirectories)
                                                  .FirstOrDefault();
                        if (assetMatch != null && File.Exists(assetMatch)) file = assetMatch;
                    }

                    // 5. Tìm trong thư mục cha của UserRoot (C:\Users\...\AppData)
                    if (!File.Exists(file))
                    {
                        try
                        {
                            // This is two levels above UserRoot. The recursive scan of that whole
                            // tree can throw on protected folders, and the catch ignores that.
                            var userHome = Directory.GetParent(AppPaths.UserRoot)?.Parent?.FullName; // C:\Users\xxx
                            if (userHome != null && Directory.Exists(userHome))
                            {
                                var homeMatch = Directory.GetFiles(userHome, fileName, SearchOption.AllDirectories)
                                                         .FirstOrDefault();
                                if (homeMatch != null && File.Exists(homeMatch)) file = homeMatch;
                            }
                        }
                        catch { }
                    }
                }
            }

            if (!File.Exists(file))
            {
                if (isLikelyId) return raw; // Nếu là ID hợp lệ thì trả lại ID trực tiếp. Nếu là đường dẫn absolute mà ko tìm thấy -> trả về "" (để Kiosk bỏ qua, ko báo warning)
                
                // Thử rút ID ra khỏi đường dẫn nếu đường dẫn có chứa ID
                var match = Regex.Match(raw, @"([a-fA-F0-9]{8}\-[a-fA-F0-9]{4}\-[a-fA-F0-9]{4}\-[a-fA-F0-9]{4}\-[a-fA-F0-9]{12})");
                // A GUID inside the string is returned only when the string has no directory
                // separator. A missing absolute path yields "" instead.
                if (match.Success && !raw.Contains(Path.DirectorySeparatorChar) && !raw.Contains('/')) return match.Groups[1].Value;
                return ""; // File gốc không còn trên máy — không gửi đường dẫn hỏng
            }
            // The cache is keyed by the resolved source file before any conversion, so the same
            // JPEG is converted and uploaded only once.
            if (cache.TryGetValue(file, out var cached)) return cached;
            var original = file;
            // JPEG and BMP sources are re-encoded to a randomly named PNG under
            // CloudAssets/Export, and that copy is what gets uploaded.
            if (new[] { ".jpg", ".jpeg", ".bmp" }.Contains(Path.GetExtension(file).ToLowerInvariant()))
            {
                var converted = Path.Combine(AppPaths.UserRoot, "CloudAssets", "Export", Guid.NewGuid().ToString("N")+".png");
                Directory.CreateDirectory(Path.GetDirectoryName(converted)!);
                var bmp = new System.Windows.Media.Imaging.BitmapImage(); bmp.BeginInit(); bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad; bmp.UriSource=new Uri(file); bmp.EndInit();
                var enc = new System.Windows.Media.Imaging.PngBitmapEncoder(); enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmp)); using var fs=File.Create(converted); enc.Save(fs); file=converted;
            }
            try
            {
                progress?.Report($"Đang sao lưu {Path.GetFileName(file)}");
                // Stores the returned id under the original path and returns it in the same step.
                return cache[original] = await license.UploadEventAssetAsync(file);
            }
            finally
            {
                // Deletes only the temporary PNG, whether or not the upload succeeded. The user's
                // source file is never deleted here.
                if (file != original && File.Exists(file)) File.Delete(file);
            }
        }
        
        async Task LocalizeAssets(JsonNode? node)
        {
            // Walks the sharing layout tree and replaces every CustomImagePath with Upload's
            // result. The value may be a string, an object with a string "id", or anything else
            // taken as text. Children are visited afterwards over a snapshot of the properties.
            if (node is JsonObject obj)
            {
                if (obj.TryGetPropertyValue("CustomImagePath", out var val) && val != null)
                {
                    string rawPath = "";
                    if (val is JsonValue jv && jv.TryGetValue<string>(out var str))
                    {
                        rawPath = str;
                    }
                    else if (val is JsonObject jo && jo.TryGetPropertyValue("id", out var idNode) && idNode is JsonValue jv2 && jv2.TryGetValue<string>(out var idStr))
                    {
                        rawPath = idStr;
                    }
                    else
                    {
                        rawPath = val.ToString();
                    }

                    obj["CustomImagePath"] = await Upload(rawPath);
                }
                
                // Đệ quy duyệt qua tất cả con
                foreach (var prop in obj.ToList()) await LocalizeAssets(prop.Value);
            }
            else if (node is JsonArray arr)
            {
                foreach (var item in arr) await LocalizeAssets(item);
            }
        }
        // After this walk, the sharing layout in the bundle holds asset ids or "" instead of local
        // paths.
        await LocalizeAssets(sharing);

        var layouts = new JsonArray();
        foreach (var t in selected)
        {
            // Each layout's overlay file is sent as "frame", while "overlay" is always "".
            // PullBundleAsync therefore finds no second image to combine for bundles made here.
            var overlay = await Upload(t.OverlayPath);
            // When PrinterIndex is 0 and the output kind is A4, or the name contains "A4", the
            // printer index is sent as 2. PullBundleAsync applies the same rule.
            layouts.Add(new JsonObject{
                ["name"]=t.Name,
                ["width"]=t.Width,
                ["height"]=t.Height,
                ["frame"]=overlay,
                ["overlay"]="",
                ["slots"]=JsonSerializer.SerializeToNode(t.PhotoSlots.Select(s=>new{left=s.Left,top=s.Top,width=s.Width,height=s.Height,photoNumber=s.PhotoNumber,rotation=s.Rotation,cropMode=s.CropMode})),
                ["qrSlots"]=JsonSerializer.SerializeToNode(t.QrSlots.Select(s=>{
                    // Clamps each QR slot into the page. A size that is not finite or not positive
                    // defaults to 160 and is kept between 40 and the page size, and the position
                    // is pulled back so the square stays inside. On a 1200×1800 page, left 1100
                    // with width 160 becomes left 1040.
                    double w = t.Width > 0 ? t.Width : 1200;
                    double h = t.Height > 0 ? t.Height : 1800;
                    double qw = double.IsFinite(s.Width) && s.Width > 0 ? s.Width : 160;
                    double qh = double.IsFinite(s.Height) && s.Height > 0 ? s.Height : 160;
                    double safeQW = Math.Min(w, Math.Max(40.0, qw));
                    double safeQH = Math.Min(h, Math.Max(40.0, qh));
                    double safeQL = Math.Max(0, Math.Min(s.Left, Math.Max(0, w - safeQW)));
                    double safeQT = Math.Max(0, Math.Min(s.Top, Math.Max(0, h - safeQH)));
                    return new { left = safeQL, top = safeQT, width = safeQW, height = safeQH, rotation = s.Rotation };
                })),
                ["outputKind"]=t.OutputKind,
                ["extraShots"]=t.ExtraShots,
                ["dpi"]=t.Dpi,
                ["print2PerPage"]=t.Print2PerPage,
                ["printerIndex"] = (t.PrinterIndex == 0 && (string.Equals(t.OutputKind, "A4", StringComparison.OrdinalIgnoreCase) || (t.Name != null && t.Name.IndexOf("A4", StringComparison.OrdinalIgnoreCase) >= 0))) ? 2 : t.PrinterIndex
            });
        }

        // With no welcome media chosen, the first video or image in assets/welcome is used. No
        // match becomes "none", which Upload turns into "", so the welcome key is then omitted.
        var welcomeFile = ev.WelcomeMediaPath;
        if (string.IsNullOrWhiteSpace(welcomeFile))
        {
            var welcomeFolder = Path.Combine(AppPaths.AssetsRoot, "welcome");
            if (Directory.Exists(welcomeFolder))
            {
                welcomeFile = Directory.GetFiles(welcomeFolder)
                    .FirstOrDefault(f => new[]{".mp4", ".webm", ".mov", ".m4v", ".avi", ".wmv", ".png", ".jpg", ".jpeg", ".webp"}.Contains(Path.GetExtension(f).ToLowerInvariant()))
                    ?? "none";
            }
        }

        var assets = new JsonObject();
        var assetPairs = new (string Key, string? Path)[]
        {
            ("welcome", welcomeFile),
            ("logo", ev.WelcomeCustomLogoPath),
            ("countdown", ev.CloudCountdownPath),
            ("templateSelectionBg", ev.TemplateSelectionBackgroundPath),
            ("sharingBg", ev.SharingBackgroundPath)
        };

        // Only assets that produced a non-empty id are added, so a missing file drops its key
        // instead of sending a broken path.
        foreach (var pair in assetPairs)
        {
            var uploaded = await Upload(pair.Path);
            if (uploaded.Length > 0)
                assets[pair.Key] = uploaded;
        }

        // The status is derived in order: a running event is active, otherwise upcoming, otherwise
        // finished. schemaVersion 2 is what PullAsync routes to PullBundleAsync.
        var body = new JsonObject{
            ["revision"]=revision,
            ["name"]=ev.Name,
            ["date"]=ev.EventDate.ToString("yyyy-MM-dd"),
            ["time"]=ev.EventTime ?? "",
            ["location"]=ev.Location,
            ["status"]=ev.IsRunning ? "active" : (ev.IsUpcoming ? "upcoming" : "finished"),
            ["emailBody"]=ev.CloudEmailBody,
            ["printers"]=JsonSerializer.SerializeToNode(ev.CloudPrinters),
            ["settings"]=settings,
            ["force"]=force,
            ["sharingLayout"]=sharing,
            ["schemaVersion"]=2,
            ["layouts"]=layouts,
            ["assets"]=assets
        };
        progress?.Report("Đang lưu gói sự kiện…");
        // The revision read at the start is sent back in the body.
        await license.RequestAsync($"/events/{ev.Id}", HttpMethod.Put, body);
        // The result is computed locally as the revision read before the PUT plus one. It is not
        // taken from the PUT's response.
        return revision + 1;
    }

    /// <summary>
    /// Builds a local event from a schema-2 payload p. Assets are fetched into a cache, and
    /// sharing-layout images are made local. Each cloud layout becomes a TemplateDefinition saved
    /// to the user template file and to the event's Layouts folder, and TemplateIds point at those
    /// templates. The event itself is returned, not saved.
    /// </summary>
    public static async Task<EventDefinition> PullBundleAsync(CloudEventItem item, JsonElement p)
    {
        var license = LicenseService.Current;
        // All events of one server and account share this cache. The folder name is the hex
        // SHA-256 of ServerUrl and UserId joined by "|".
        var cacheKey = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(license.ServerUrl + "|" + license.UserId)));
        var cacheFolder = Path.Combine(AppPaths.UserRoot, "CloudAssets", "Resources", cacheKey);
        Directory.CreateDirectory(cacheFolder);

        async Task<string> StoreAsset(string? raw)
        {
            // StoreAsset maps a string reference to a local file. Existing paths pass through, and
            // button file names resolve to the button folders. A GUID or 32-hex id is served from
            // the cache or downloaded. Any other string is resolved as an asset path or returned
            // unchanged.
            if (string.IsNullOrWhiteSpace(raw) || raw == "none") return "";

            if (File.Exists(raw)) return raw; // Already absolute and local

            var fileName = Path.GetFileName(raw);
            if (!string.IsNullOrWhiteSpace(fileName))
            {
                // If this file is a global button, check Buttons folder first
                var userButtonPath = Path.Combine(AppPaths.UserButtonsFolder, fileName);
                if (File.Exists(userButtonPath)) return userButtonPath;
                var assetButtonPath = Path.Combine(AppPaths.AssetsRoot, "Buttons", fileName);
                if (File.Exists(assetButtonPath)) return assetButtonPath;
            }

            // Rút ID tài nguyên ra khỏi đường dẫn (kể cả đường dẫn từ máy khác)
            var match = Regex.Match(raw, @"([a-fA-F0-9]{8}\-[a-fA-F0-9]{4}\-[a-fA-F0-9]{4}\-[a-fA-F0-9]{4}\-[a-fA-F0-9]{12})");
            string assetId = "";
            if (match.Success)
            {
                assetId = match.Groups[1].Value;
            }
            else if (raw.Length == 32 && Regex.IsMatch(raw, @"^[a-fA-F0-9]{32}$"))
            {
                assetId = raw;
            }
            else
            {
                // Neither a GUID nor a bare 32-hex id was found, so no download is attempted for
                // this reference.
                var resolved = AppPaths.ResolveAssetPath(raw);
                if (File.Exists(resolved)) return resolved;
                return raw;
            }
            // Files still ending in .part are unfinished writes and never count as cached.
            var cached = Directory.GetFiles(cacheFolder, assetId + ".*")
                                 .Where(f => !f.EndsWith(".part", StringComparison.OrdinalIgnoreCase))
                                 .ToList();
            if (cached.Count > 0)
            {
                var cachedFile = cached[0];
                if (new FileInfo(cachedFile).Length > 0)
                {
                    // A cached .png whose first 64 bytes sniff as another type is renamed to that
                    // extension, unless a file with that name already exists. The corrected path
                    // is returned either way, and any error keeps the original file.
                    if (cachedFile.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
                    {
                        try
                        {
                            byte[] header = new byte[64];
                            using (var fsRead = File.OpenRead(cachedFile))
                            {
                                int readLen = fsRead.Read(header, 0, header.Length);
                                Array.Resize(ref header, readLen);
                            }
                            string sniffExt = SniffExtension(header);
                            if (sniffExt != ".png")
                            {
                                string correctedPath = Path.Combine(cacheFolder, assetId + sniffExt);
                                if (!File.Exists(correctedPath))
                                {
                                    File.Move(cachedFile, correctedPath);
                                }
                                return correctedPath;
                            }
                        }
                        catch { }
                    }
                    return cachedFile;
                }
            }
            // A download is written to a .part file and then moved over the final name, so the
            // real name never holds a partial file. Failures and empty bodies return "".
            try
            {
                var bytes = await license.DownloadAssetAsync($"/api/v1/assets/{assetId}");
                if (bytes != null && bytes.Length > 0)
                {
                    // The extension comes only from the bytes, since this path has no mime type to
                    // go by.
                    var ext = SniffExtension(bytes);
                    var localPath = Path.Combine(cacheFolder, assetId + ext);
                    File.WriteAllBytes(localPath + ".part", bytes);
                    File.Move(localPath + ".part", localPath, overwrite: true);
                    return localPath;
                }
            }
            catch { }
            return "";
        }

        // Accepts null, a string (handed to StoreAsset), or an asset object with id, mime, name,
        // sha256, size and url. Any other kind gives "".
        async Task<string> StoreAssetFromJson(JsonElement e)
        {
            if (e.ValueKind == JsonValueKind.Null || e.ValueKind == JsonValueKind.Undefined) return "";

            if (e.ValueKind == JsonValueKind.String)
            {
                var strVal = e.GetString();
                if (string.IsNullOrWhiteSpace(strVal)) return "";
                return await StoreAsset(strVal);
            }

            if (e.ValueKind != JsonValueKind.Object) return "";

            if (!e.TryGetProperty("id", out var idElem) || idElem.ValueKind != JsonValueKind.String) return "";
            var id = idElem.GetString();
            if (string.IsNullOrWhiteSpace(id)) return "";
            // A non-GUID id is accepted only if it contains a GUID. Otherwise the IOException is
            // not caught anywhere in this method, so it ends the whole pull.
            if (!Guid.TryParse(id, out _))
            {
                var m2 = Regex.Match(id, @"([a-fA-F0-9]{8}\-[a-fA-F0-9]{4}\-[a-fA-F0-9]{4}\-[a-fA-F0-9]{4}\-[a-fA-F0-9]{12})");
                if (m2.Success)
                {
                    id = m2.Groups[1].Value;
                }
                else
                {
                    throw new IOException("ID tài nguyên không hợp lệ: " + id);
                }
            }

            var mime = e.TryGetProperty("mime", out var mimeElem) ? mimeElem.GetString()?.ToLowerInvariant() ?? "" : "";
            // The extension comes from the mime type first, then the asset's name, then an already
            // cached file with this id, and finally ".png".
            var ext = mime switch
            {
                "image/png" => ".png",
                "image/jpg" or "image/jpeg" => ".jpg",
                "image/webp" => ".webp",
                "video/mp4" or "video/quicktime" or "video/x-m4v" => ".mp4",
                "video/webm" => ".webm",
                "video/x-msvideo" => ".avi",
                "video/x-ms-wmv" => ".wmv",
                _ => e.TryGetProperty("name", out var nameElem) && !string.IsNullOrWhiteSpace(nameElem.GetString()) ? Path.GetExtension(nameElem.GetString()!).ToLowerInvariant() : ""
            };

            // Ưu tiên kiểm tra xem có file nào đã được tải về với ID này chưa (bất kể đuôi)
            var existingFiles = Directory.GetFiles(cacheFolder, id + ".*")
                                         .Where(f => !f.EndsWith(".part", StringComparison.OrdinalIgnoreCase))
                                         .ToList();
            
            if (string.IsNullOrWhiteSpace(ext))
            {
                if (existingFiles.Count > 0)
                {
                    ext = Path.GetExtension(existingFiles[0]);
                }
            }
            if (string.IsNullOrWhiteSpace(ext)) ext = ".png"; // Fallback cuối cùng

            var file = Path.Combine(cacheFolder, id + ext);
            var hash = e.TryGetProperty("sha256", out var hashElem) ? (hashElem.GetString() ?? "").ToLowerInvariant() : "";
            var expectedSize = e.TryGetProperty("size", out var sizeElem) ? sizeElem.GetInt64() : 0;
            
            // Only a 64-character hash is used for checks. Without one, any non-empty cached file
            // is accepted as valid.
            var hasValidHash = !string.IsNullOrEmpty(hash) && hash.Length == 64;

            // Kiểm tra cache local trước khi tải từ Cloud về để tiết kiệm tài nguyên mạng
            var valid = false;
            if (File.Exists(file) && new FileInfo(file).Length > 0)
            {
                if (!hasValidHash)
                {
                    valid = true; // Mặc định coi là hợp lệ nếu file có kích thước > 0 và không có hash
                }
                else
                {
                    // The hash is recomputed over the whole cached file every time the asset is
                    // requested.
                    using (var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        valid = Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant() == hash;
                    }
                }
            }

            if (!valid)
            {
                // The payload's url is used when it is a non-empty string, otherwise the asset
                // endpoint built from the id.
                var url = e.TryGetProperty("url", out var urlElem) && urlElem.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(urlElem.GetString())
                          ? urlElem.GetString()!
                          : $"/api/v1/assets/{id}";

                try
                {
                    var bytes = await license.DownloadAssetAsync(url!);
                    if (bytes != null && bytes.Length > 0)
                    {
                        // A download that fails the hash or size check returns "" and leaves any
                        // existing cache file in place.
                        if (hasValidHash && Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant() != hash) 
                            return ""; // Hash mismatch
                        if (expectedSize > 0 && bytes.Length != expectedSize)
                            return ""; // Size mismatch
                        
                        // Xác định lại extension chính xác thông qua Magic-Byte Content Sniffing
                        string properExt = SniffExtension(bytes);
                        // Only a sniffed video type overrides the extension. An asset labelled
                        // image/png whose bytes sniff as .mp4 is stored as {id}.mp4, while sniffed
                        // image types keep the extension chosen above.
                        if (properExt == ".mp4" || properExt == ".webm" || properExt == ".avi")
                        {
                            ext = properExt;
                            file = Path.Combine(cacheFolder, id + ext);
                        }

                        File.WriteAllBytes(file + ".part", bytes);
                        File.Move(file + ".part", file, overwrite: true);
                        return file;
                    }
                }
                catch (Exception) { }
                return ""; // Tải về thất bại
            }

            return file; // Cache local hợp lệ
        }

        // Materialize walks the sharing layout tree. An object value goes through
        // StoreAssetFromJson. A string that points at a button, either a /assets/buttons/ path or
        // a btn_ file name, is cut to its bare file name. Other strings go through StoreAsset.
        async Task Materialize(JsonNode? node)
        {
            if (node is JsonObject obj)
            {
                if (obj.TryGetPropertyValue("CustomImagePath", out var val) && val != null)
                {
                    if (val is JsonObject assetObj)
                    {
                        // The node is converted to a JsonElement so it can take the same
                        // asset-object path as layouts and assets.
                        var path = await StoreAssetFromJson(JsonSerializer.SerializeToElement(assetObj, new JsonSerializerOptions())); obj["CustomImagePath"] = path;
                    }
                    else if (val is JsonValue tempJsonVal && tempJsonVal.TryGetValue(out string? strPath) && !string.IsNullOrWhiteSpace(strPath))
                    {
                        var cleanStrPath = strPath.Trim().Replace('\\', '/');
                        var fileName = Path.GetFileName(cleanStrPath);
                        if (cleanStrPath.Contains("/assets/buttons/", StringComparison.OrdinalIgnoreCase) ||
                            fileName.StartsWith("btn_", StringComparison.OrdinalIgnoreCase))
                        {
                            obj["CustomImagePath"] = fileName;
                        }
                        else
                        {
                            var path = await StoreAsset(strPath); obj["CustomImagePath"] = path;
                        }
                    }
                }
                
                // Đệ quy duyệt qua tất cả con
                foreach (var prop in obj.ToList()) await Materialize(prop.Value);
            }
            else if (node is JsonArray arr)
            {
                foreach (var item in arr) await Materialize(item);
            }
        }

        // The id becomes a folder name below, so only letters, digits, "_" and "-" are allowed.
        if (string.IsNullOrWhiteSpace(item.Id) || !Regex.IsMatch(item.Id, "^[a-zA-Z0-9_-]+$")) throw new IOException("ID sự kiện không hợp lệ");

        var revision = p.GetProperty("revision").GetInt32();
        // This per-revision folder receives the combined and auto-detected frames for this pull.
        var folder = Path.Combine(AppPaths.UserRoot, "CloudAssets", item.Id, revision.ToString());
        Directory.CreateDirectory(folder);

        JsonNode? sharingNode = null;
        if (p.TryGetProperty("sharingLayout", out var sharingElem) && sharingElem.ValueKind == JsonValueKind.Object)
        {
            var jsonStr = sharingElem.GetRawText();
            var nodeString = JsonNode.Parse(jsonStr, default(JsonNodeOptions), default);
            await Materialize(nodeString);
            sharingNode = nodeString;
        }

        // Nối cấu hình sự kiện lên EventDefinition
        JsonElement settingsElem;
        // A missing or non-object settings value becomes a default element, whose kind fails the
        // Object checks below, so it is simply skipped.
        if (!p.TryGetProperty("settings", out var tempSettings) || tempSettings.ValueKind != JsonValueKind.Object)
        {
            JsonElement em = default;
            settingsElem = em;
        }
        else
        {
            settingsElem = tempSettings;
        }
        
        // Settings are copied into a JsonObject and deserialized straight into EventDefinition.
        // Properties absent from settings keep their defaults, and the fields below override the
        // rest.
        var settingsObj = new JsonObject();
        if (settingsElem.ValueKind == JsonValueKind.Object)
        {
            foreach (var sProp in settingsElem.EnumerateObject())
            {
                settingsObj[sProp.Name] = JsonNode.Parse(sProp.Value.GetRawText());
            }
        }

        var evDef = JsonSerializer.Deserialize<EventDefinition>(settingsObj) ?? new EventDefinition();
        if (sharingNode != null)
        {
            evDef.SharingLayout = JsonSerializer.Deserialize<SharingScreenLayout>(sharingNode);
        }
        // Printers are replaced only when the payload holds an array. Otherwise the value from
        // settings or the default stays.
        if (p.TryGetProperty("printers", out var printersElem) && printersElem.ValueKind == JsonValueKind.Array)
        {
            evDef.CloudPrinters = JsonSerializer.Deserialize<List<PrinterProfile>>(printersElem) ?? new List<PrinterProfile>();
        }

        evDef.Id = item.Id;
        // The payload name wins over the list item's name, and it also decides the data folder
        // below.
        evDef.Name = p.TryGetProperty("name", out var nElem) && nElem.ValueKind == JsonValueKind.String ? nElem.GetString()! : item.Name;
        evDef.DataDirectory = AppPaths.GetEventDataRoot(item.Id, evDef.Name);

        try
        {
            // Creates the event's working folders and ignores failures. The later Layouts write
            // has its own catch.
            Directory.CreateDirectory(evDef.DataDirectory);
            Directory.CreateDirectory(Path.Combine(evDef.DataDirectory, "Layouts"));
            Directory.CreateDirectory(Path.Combine(evDef.DataDirectory, "Originals"));
            Directory.CreateDirectory(Path.Combine(evDef.DataDirectory, "Prints"));
            Directory.CreateDirectory(Path.Combine(evDef.DataDirectory, "Sessions"));
        }
        catch { }

        evDef.CloudOwnerId = license.UserId;
        // The revision is read again from the same payload, so both reads agree.
        evDef.CloudRevision = p.TryGetProperty("revision", out var revElem) ? revElem.GetInt32() : revision;
        evDef.CloudEmailBody = p.TryGetProperty("emailBody", out var emailElem) && emailElem.ValueKind == JsonValueKind.String ? emailElem.GetString() ?? "" : "";

        // The date is replaced only when it parses. Otherwise the value from settings stays.
        if (p.TryGetProperty("date", out var dateElem) && dateElem.ValueKind == JsonValueKind.String && DateTime.TryParse(dateElem.GetString(), out var parsedDate))
        {
            evDef.EventDate = parsedDate;
        }

        if (p.TryGetProperty("location", out var locElem) && locElem.ValueKind == JsonValueKind.String)
        {
            evDef.Location = locElem.GetString() ?? "";
        }

        if (p.TryGetProperty("time", out var timeElem) && timeElem.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(timeElem.GetString()))
        {
            evDef.EventTime = timeElem.GetString();
        }
        else if (settingsElem.ValueKind == JsonValueKind.Object && settingsElem.TryGetProperty("EventTime", out var setTimeElem) && setTimeElem.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(setTimeElem.GetString()))
        {
            evDef.EventTime = setTimeElem.GetString();
        }

        // An unknown or missing status counts as active. Both "finished" and "completed" map to
        // the completed label, which also sets IsCompleted.
        var backendStatus = p.TryGetProperty("status", out var stElem) && stElem.ValueKind == JsonValueKind.String ? stElem.GetString()?.Trim().ToLowerInvariant() ?? "active" : "active";
        evDef.Status = backendStatus switch
        {
            "finished" or "completed" => "Đã hoàn thành",
            "upcoming" => "Sắp diễn ra",
            _ => "Đang chạy"
        };
        evDef.IsCompleted = evDef.Status == "Đã hoàn thành";

        var createdTemplates = new List<TemplateDefinition>();
        var tIdx = 0;
        // Layouts are numbered by tIdx in payload order. The index appears in both the combined
        // file name and the template Id.
        foreach (var lay in p.GetProperty("layouts").EnumerateArray())
        {
            var w = lay.GetProperty("width").GetInt32(); var h = lay.GetProperty("height").GetInt32();

            var frame = await StoreAssetFromJson(lay.GetProperty("frame"));
            var overlay = await StoreAssetFromJson(lay.GetProperty("overlay"));
            // Frame and overlay are combined only when both resolved to existing files. Each is
            // stretched to w×h, frame first and overlay on top, into combined-{index}.png.
            if (!string.IsNullOrEmpty(overlay) && File.Exists(overlay) && !string.IsNullOrEmpty(frame) && File.Exists(frame))
            {
                var combinedVisual = new System.Windows.Media.DrawingVisual();
                using (var dc = combinedVisual.RenderOpen())
                {
                    foreach (var path in new[] { frame, overlay }.Where(File.Exists))
                    {
                        var bmp = new System.Windows.Media.Imaging.BitmapImage();
                        bmp.BeginInit();
                        bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                        bmp.UriSource = new Uri(path);
                        bmp.EndInit();
                        dc.DrawImage(bmp, new System.Windows.Rect(0, 0, w, h));
                    }
                }
                var rtbCombined = new System.Windows.Media.Imaging.RenderTargetBitmap(w, h, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                rtbCombined.Render(combinedVisual);
                var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
                enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(rtbCombined));
                frame = Path.Combine(folder, $"combined-{tIdx}.png");
                using (var fs = File.Create(frame)) enc.Save(fs);
            }
            // A missing kind defaults to "4x6" and a missing name to "Layout".
            var outputKind = lay.TryGetProperty("outputKind", out var okProp) && okProp.ValueKind == JsonValueKind.String
                             ? okProp.GetString()!
                             : "4x6";
            
            var layName = lay.TryGetProperty("name", out var layNameElem) && layNameElem.ValueKind == JsonValueKind.String
                          ? layNameElem.GetString()!
                          : "Layout";

            // A printer index of 0 means unset. It is first taken from a local template with the
            // same name or the same overlay file name when that template's index is positive;
            // otherwise A4 layouts get 2 below.
            var savedPrinterIndex = lay.TryGetProperty("printerIndex", out var pIdxElem) ? pIdxElem.GetInt32() : 0;
            if (savedPrinterIndex == 0)
            {
                var localMatch = new TemplateRepository().Load().FirstOrDefault(t => t.Name == layName || (!string.IsNullOrEmpty(t.OverlayPath) && System.IO.Path.GetFileName(t.OverlayPath) == System.IO.Path.GetFileName(frame)));
                if (localMatch != null && localMatch.PrinterIndex > 0)
                {
                    savedPrinterIndex = localMatch.PrinterIndex;
                }
            }

            if (savedPrinterIndex == 0)
            {
                if (string.Equals(outputKind, "A4", StringComparison.OrdinalIgnoreCase) || (layName != null && layName.IndexOf("A4", StringComparison.OrdinalIgnoreCase) >= 0))
                {
                    savedPrinterIndex = 2; // Engine 2 for A4
                }
            }

            // The Id cloud-{event}-{revision}-{index} repeats exactly, so pulling the same
            // revision again replaces the same templates.
            var tdLayout = new TemplateDefinition
            {
                Id = $"cloud-{item.Id}-{revision}-{tIdx++}",
                Name = layName,
                Width = w,
                Height = h,
                OverlayPath = frame,
                OriginalOverlayPath = frame,
                OutputKind = outputKind,
                Print2PerPage = lay.TryGetProperty("print2PerPage", out var p2pProp) && p2pProp.GetBoolean(),
                Dpi = lay.TryGetProperty("dpi", out var dpiProp) ? dpiProp.GetInt32() : 300,
                PrinterIndex = savedPrinterIndex,
                ExtraShots = lay.TryGetProperty("extraShots", out var esProp) ? esProp.GetInt32() : 0
            };

            // Every photo slot field is read with GetProperty, so a missing field throws and ends
            // the pull.
            foreach (var s in lay.GetProperty("slots").EnumerateArray()) tdLayout.PhotoSlots.Add(new PhotoSlot{
                PhotoNumber = s.GetProperty("photoNumber").GetInt32(),
                Left = s.GetProperty("left").GetDouble(),
                Top = s.GetProperty("top").GetDouble(),
                Width = s.GetProperty("width").GetDouble(),
                Height = s.GetProperty("height").GetDouble(),
                Rotation = s.GetProperty("rotation").GetDouble(),
                CropMode = s.GetProperty("cropMode").GetString()
            });

            if (lay.TryGetProperty("qrSlots", out var qps))
            {
                // A4 2-photo layouts include synthetic full-width QR slots for the editor preview.
                // The Kiosk prints without the QR, so skip those malformed/whole-page slots.
                var ignoreMalformedA4Slots = tdLayout.Print2PerPage ||
                    string.Equals(outputKind, "2x6", StringComparison.OrdinalIgnoreCase) ||
                    ((w > 0 && h > 0) && Math.Abs((double)Math.Min(w, h) / (double)Math.Max(w, h) - (1.0/3.0)) < 0.05);

                // The skip rule applies to print-two-per-page, 2x6, or pages whose short side is
                // within 0.05 of one third of the long side (600×1800 is exactly a third). A slot
                // is skipped when its bottom-right corner is within 2 of the page's, e.g. left
                // 1000 with width 200 on a 1200-wide page.
                foreach (var s in qps.EnumerateArray())
                {
                    var left = s.GetProperty("left").GetDouble();
                    var top = s.GetProperty("top").GetDouble();
                    var width = s.GetProperty("width").GetDouble();
                    var height = s.GetProperty("height").GetDouble();
                    var rotation = s.GetProperty("rotation").GetDouble();

                    if (ignoreMalformedA4Slots && Math.Abs(left - (w - width)) < 2 && Math.Abs(top - (h - height)) < 2)
                    {
                        continue;
                    }

                    tdLayout.QrSlots.Add(new PhotoSlot { Left = left, Top = top, Width = width, Height = height, Rotation = rotation });
                }
            }

            // Tự động dò và khoét vùng ảnh trên khung nếu layout yêu cầu
            if (lay.TryGetProperty("autoDetectSlots", out var autoDetectProp) && autoDetectProp.GetBoolean() && !string.IsNullOrEmpty(frame) && File.Exists(frame))
            {
                // The unmodified frame is kept in OriginalOverlayPath before detection replaces
                // OverlayPath.
                var originalFramePath = frame;
                tdLayout.OriginalOverlayPath = originalFramePath;

                // The detector runs off the calling thread and writes its output into the
                // per-revision folder. Its returned frame is used only if that file exists.
                var detectResult = await Task.Run(() => new TemplateSlotDetector().DetectAndPunchSlotsAuto(originalFramePath, folder, 12));
                var detectedNewPath = detectResult.Item1;
                var newSlots = detectResult.Item2;

                frame = !string.IsNullOrEmpty(detectedNewPath) && File.Exists(detectedNewPath) ? detectedNewPath : originalFramePath;
                tdLayout.OverlayPath = frame;

                var finalSlots = newSlots.ToList();
                // With no detected slots, one default slot is used with 5% margins and 90% size.
                // On a 1200×1800 page that is left 60, top 90, width 1080 and height 1620.
                if (finalSlots.Count == 0)
                {
                    finalSlots = new List<PhotoSlot> { new PhotoSlot { PhotoNumber = 1, Left = Math.Round(w * 0.05), Top = Math.Round(h * 0.05), Width = Math.Round(w * 0.9), Height = Math.Round(h * 0.9), CropMode = "Fill" } };
                }
                else
                {
                    // Scale slot percentages back to exact pixels if physical dimensions differ
                    using (var fsPhys = File.OpenRead(frame))
                    {
                        // Detected slots are multiplied by layout size over the frame's pixel
                        // size. A 2400-pixel-wide frame for a 1200-wide layout gives sx 0.5 and
                        // halves every horizontal value.
                        var decPhys = System.Windows.Media.Imaging.BitmapDecoder.Create(fsPhys, System.Windows.Media.Imaging.BitmapCreateOptions.DelayCreation, System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
                        var frmPhys = decPhys.Frames[0];
                        double sx = (double)w / frmPhys.PixelWidth;
                        double sy = (double)h / frmPhys.PixelHeight;
                        foreach (var s in finalSlots)
                        {
                            s.Left *= sx;
                            s.Top *= sy;
                            s.Width *= sx;
                            s.Height *= sy;
                        }
                    }
                }

                // Detected or default slots replace the slots read from the payload.
                tdLayout.PhotoSlots = finalSlots;
            }

            // Guarantees at least one photo slot, using the same 5% and 90% default.
            if (tdLayout.PhotoSlots.Count == 0) tdLayout.PhotoSlots.Add(new PhotoSlot { PhotoNumber = 1, Left = Math.Round(w * 0.05), Top = Math.Round(h * 0.05), Width = Math.Round(w * 0.9), Height = Math.Round(h * 0.9), CropMode = "Fill" });
            createdTemplates.Add(tdLayout);
        }

        JsonElement assetsElem;
        if (!p.TryGetProperty("assets", out var tempAssets) || tempAssets.ValueKind != JsonValueKind.Object)
        {
            JsonElement em = default;
            assetsElem = em;
        }
        else
        {
            assetsElem = tempAssets;
        }
        
        if (assetsElem.ValueKind == JsonValueKind.Object)
        {
            // Welcome, logo and countdown are cleared when absent from assets. The two backgrounds
            // keep their value from settings when absent, and the beauty sample is always cleared.
            evDef.WelcomeMediaPath = assetsElem.TryGetProperty("welcome", out var wAsset) ? await StoreAssetFromJson(wAsset) : "";
            evDef.WelcomeCustomLogoPath = assetsElem.TryGetProperty("logo", out var wLogo) ? await StoreAssetFromJson(wLogo) : "";
            evDef.CloudCountdownPath = assetsElem.TryGetProperty("countdown", out var wCd) ? await StoreAssetFromJson(wCd) : "";
            evDef.BeautySamplePhotoPath = "";
            if (assetsElem.TryGetProperty("templateSelectionBg", out var pBg)) evDef.TemplateSelectionBackgroundPath = await StoreAssetFromJson(pBg);
            if (assetsElem.TryGetProperty("sharingBg", out var sBg)) evDef.SharingBackgroundPath = await StoreAssetFromJson(sBg);
        }

        // The license is checked again after the downloads, before anything is written to the
        // template file.
        license.RequireActive();
        // Upserts by Id. Templates from an earlier pull of the same revision are replaced, and all
        // other templates are kept.
        var allLocalTemplates = System.IO.File.Exists(AppPaths.UserTemplatesPath) ? JsonFile.Read<List<TemplateDefinition>>(AppPaths.UserTemplatesPath) : new List<TemplateDefinition>();
        foreach (var ct in createdTemplates)
        {
            allLocalTemplates.RemoveAll(x => x.Id == ct.Id);
            allLocalTemplates.Add(ct);
        }
        // This write happens even if the per-event copies below fail.
        JsonFile.Write(AppPaths.UserTemplatesPath, allLocalTemplates);

        try
        {
            var layoutsDir = Path.Combine(evDef.DataDirectory, "Layouts");
            Directory.CreateDirectory(layoutsDir);
            // CollectEventTemplates reads these per-event copies first on this machine.
            foreach (var ct in createdTemplates)
            {
                File.WriteAllText(Path.Combine(layoutsDir, $"{ct.Id}.json"), JsonSerializer.Serialize(ct, new JsonSerializerOptions { WriteIndented = true }));
            }
        }
        catch { }

        // The event now refers only to the layouts from this payload.
        evDef.TemplateIds = createdTemplates.Select(t => t.Id).ToList();

        return evDef;
    }

    /// <summary>
    /// Picks an extension from leading bytes in a fixed order, and the first match wins. It checks
    /// three signatures at the start, then scans for two four-byte markers near the start, then the
    /// RIFF subtype in bytes 8–11. Fewer than 4 bytes or no match gives ".png".
    /// </summary>
    internal static string SniffExtension(byte[] bytes)
    {
        if (bytes == null || bytes.Length < 4) return ".png";
        
        // Magic bytes sniffing
        if (bytes.Length >= 8 && bytes[0] == 0x89 && bytes[1] == 0x50 && bytes[2] == 0x4E && bytes[3] == 0x47) return ".png";
        if (bytes.Length >= 3 && bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF) return ".jpg";
        if (bytes.Length >= 4 && bytes[0] == 0x1A && bytes[1] == 0x45 && bytes[2] == 0xDF && bytes[3] == 0xA3) return ".webm";
        
        // Video files contain ftyp or moov near the start
        if (bytes.Length >= 12)
        {
            // The scan starts at positions 0 up to 63, never past Length-4, so i+3 stays in range.
            // A 12-byte input scans positions 0 to 7.
            int searchLen = Math.Min(64, bytes.Length - 4);
            for (int i = 0; i < searchLen; i++)
            {
                if (bytes[i] == 0x66 && bytes[i+1] == 0x74 && bytes[i+2] == 0x79 && bytes[i+3] == 0x70) return ".mp4";
                if (bytes[i] == 0x6D && bytes[i+1] == 0x6F && bytes[i+2] == 0x6F && bytes[i+3] == 0x76) return ".mp4";
            }
        }
        
        // AVI (RIFF....AVI )
        if (bytes.Length >= 12 && bytes[0] == 0x52 && bytes[1] == 0x49 && bytes[2] == 0x46 && bytes[3] == 0x46)
        {
            if (bytes[8] == 0x41 && bytes[9] == 0x56 && bytes[10] == 0x49 && bytes[11] == 0x20) return ".avi";
            if (bytes[8] == 0x57 && bytes[9] == 0x45 && bytes[10] == 0x42 && bytes[11] == 0x50) return ".webp";
        }

        return ".png"; // Safe default if the format is not recognised
    }

    /// <summary>
    /// There is one sync-state file per server and account, named by the hex SHA-256 of ServerUrl
    /// directly followed by UserId. It maps event id to the last recorded fingerprint.
    /// </summary>
    private static string StatePath => Path.Combine(AppPaths.UserRoot, "CloudAssets", $"sync-{Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(LicenseService.Current.ServerUrl + LicenseService.Current.UserId)))}.json");
    /// <summary>
    /// Hashes what a push would send: basic fields, contract settings, the sharing layout, the
    /// resolved templates, and each referenced file's size and last write time (−1 and 0 when
    /// missing). Replacing a file changes the hash even at the same path. Because it calls
    /// CollectEventTemplates, it can also rewrite ev.TemplateIds and overlay paths.
    /// </summary>
    public static string Fingerprint(EventDefinition ev, IReadOnlyList<TemplateDefinition>? catalog = null)
    {
        var settings = new JsonObject();
        foreach (var key in SettingKeys)
        {
            var p = typeof(EventDefinition).GetProperty(key);
            if (p != null) settings[key] = JsonSerializer.SerializeToNode(p.GetValue(ev), p.PropertyType);
        }
        var layouts = CollectEventTemplates(ev, catalog);
        // Collects the sharing layout's button image paths, fixed buttons first and then custom
        // ones, skipping null buttons.
        var sb = ev.SharingLayout is { } sl ? new[] { sl.PhotoBox, sl.FlipButton, sl.RetakeButton, sl.QuantityStepper, sl.PrintButton, sl.QrButton, sl.DoneButton, sl.FiltersStrip }.Where(b => b != null).Concat(sl.CustomButtons ?? Enumerable.Empty<SharingButtonConfig>()).Select(b => b!.CustomImagePath) : Enumerable.Empty<string>();
        var files = layouts.Select(t => t.OverlayPath).Concat(sb).Concat(new[] { ev.WelcomeMediaPath, ev.WelcomeCustomLogoPath, ev.CloudCountdownPath, ev.TemplateSelectionBackgroundPath, ev.SharingBackgroundPath }).Where(p => !string.IsNullOrWhiteSpace(p) && p != "none").Select(p => { var fi=new FileInfo(AppPaths.ResolveAssetPath(p!)); return new { path=p, size=fi.Exists?fi.Length:-1L, time=fi.Exists?fi.LastWriteTimeUtc.Ticks:0L}; });
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { ev.Name, ev.EventDate, ev.Location, ev.Status, ev.CloudEmailBody, ev.CloudPrinters, settings, ev.SharingLayout, templates = layouts, stamps = files }))));
    }
    /// <summary>
    /// Returns true when there is no state file, no entry for the event, or a stored fingerprint
    /// that differs from the current one.
    /// </summary>
    public static bool NeedsSync(EventDefinition ev, IReadOnlyList<TemplateDefinition>? catalog = null) => !File.Exists(StatePath) || !JsonFile.Read<Dictionary<string, string>>(StatePath).TryGetValue(ev.Id, out var v) || v != Fingerprint(ev, catalog);

    /// <summary>
    /// Passing the fingerprint computed before a push records exactly what was sent. Without one, a
    /// fresh fingerprint is computed from the repository catalog.
    /// </summary>
    public static void RememberSynced(EventDefinition ev, string? fingerprint = null)
    {
        var map = File.Exists(StatePath) ? JsonFile.Read<Dictionary<string, string>>(StatePath) : new Dictionary<string, string>();
        map[ev.Id] = fingerprint ?? Fingerprint(ev);
        JsonFile.Write(StatePath, map);
    }

    /// <summary>Đăng ký sự kiện local với tài khoản Cloud hiện tại</summary>
    public static async Task RegisterLocalAsync(string eventId, string? eventName = null, bool? hideBrandInfo = null)
    {
        var license = LicenseService.Current;
        license.RequireActive();
        // The saved local copy, when present, supplies name, kind, status, date, place and time.
        // Otherwise the given name or the id is used, the date is null, and the event is reported
        // active.
        var local = (File.Exists(AppPaths.UserEventsPath) ? JsonFile.Read<List<EventDefinition>>(AppPaths.UserEventsPath) : new List<EventDefinition>())
            .FirstOrDefault(x => x.Id == eventId);
        if (local != null && !string.IsNullOrEmpty(local.CloudOwnerId) && local.CloudOwnerId != license.UserId) throw new InvalidOperationException("Sự kiện thuộc tài khoản khác.");
        // The hide flag comes from the argument first, then the local copy, then false.
        var hide = hideBrandInfo ?? local?.HideBrandInfo ?? false;
        await license.RequestAsync("/events/local", HttpMethod.Post, new
        {
            id = eventId,
            name = local?.Name ?? eventName ?? eventId,
            kind = local?.EventKind ?? "",
            status = local == null || !local.IsCompleted ? "active" : "finished",
            date = local != null ? local.EventDate.ToString("yyyy-MM-dd") : null,
            location = local?.Location ?? "",
            time = local?.EventTime ?? "",
            hideBrandInfo = hide
        });
    }

    /// <summary>Cập nhật chế độ đối tác (ẩn thông tin thương hiệu) của sự kiện trên Cloud</summary>
    public static async Task UpdatePartnerModeAsync(EventDefinition ev)
    {
        // Returns silently when the event has no id, the account cannot operate, or another
        // account owns the event.
        if (ev == null || string.IsNullOrWhiteSpace(ev.Id)) return;
        var license = LicenseService.Current;
        if (!license.CanOperate) return;
        if (!string.IsNullOrEmpty(ev.CloudOwnerId) && ev.CloudOwnerId != license.UserId) return;
        try
        {
            await license.RequestAsync($"/events/{Uri.EscapeDataString(ev.Id)}/partner-mode", HttpMethod.Patch, new
            {
                hideBrandInfo = ev.HideBrandInfo,
                name = ev.Name,
                kind = ev.EventKind ?? "",
                date = ev.EventDate.ToString("yyyy-MM-dd"),
                location = ev.Location ?? "",
                time = ev.EventTime ?? ""
            });
        }
        catch
        {
            // If the PATCH fails for any reason, registering with the same flag is tried instead.
            // Errors there are swallowed too, so the caller never sees a failure.
            try
            {
                await RegisterLocalAsync(ev.Id, ev.Name, ev.HideBrandInfo);
            }
            catch { }
        }
    }

    /// <summary>Xóa toàn bộ ảnh của sự kiện trên Cloud</summary>
    public static async Task<(bool Success, bool Skipped, int DeletedCount, string? Error)> ClearEventPhotosOnCloudAsync(EventDefinition ev)
    {
        // Skipped is true only when a check stops the call before any request. Error carries the
        // reason for both skips and failures.
        if (ev == null || string.IsNullOrWhiteSpace(ev.Id)) return (false, true, 0, "Sự kiện không hợp lệ.");
        var license = LicenseService.Current;
        if (!license.CanOperate) return (false, true, 0, "Chưa đăng nhập tài khoản Cloud hoặc đang ngoại tuyến.");
        if (!string.IsNullOrEmpty(ev.CloudOwnerId) && ev.CloudOwnerId != license.UserId) return (false, true, 0, "Sự kiện thuộc tài khoản khác.");
        try
        {
            var result = await license.RequestAsync($"/events/{Uri.EscapeDataString(ev.Id)}/clear-photos", HttpMethod.Post, new { });
            var deleted = 0;
            // deletedCount is read only when it is present and an integer. Otherwise 0 is reported
            // together with success.
            if (result.ValueKind == JsonValueKind.Object && result.TryGetProperty("deletedCount", out var countElem) && countElem.TryGetInt32(out var count))
            {
                deleted = count;
            }
            return (true, false, deleted, null);
        }
        catch (Exception ex)
        {
            // An error message mentioning 404 or the server's not-found text counts as success
            // with nothing deleted.
            if (ex.Message.Contains("404", StringComparison.OrdinalIgnoreCase) || ex.Message.Contains("Không tìm thấy sự kiện", StringComparison.OrdinalIgnoreCase))
            {
                return (true, false, 0, null);
            }
            return (false, false, 0, ex.Message);
        }
    }

    /// <summary>Kéo danh sách sự kiện cloud mà tài khoản hiện tại có quyền</summary>
    public static async Task<List<CloudEventItem>> ListAsync()
    {
        // Entries whose status is "deleting" are dropped, and entries without a status are kept.
        // The id, name and revision fields are required.
        var doc = await LicenseService.Current.RequestAsync("/events", HttpMethod.Get);
        return doc.EnumerateArray()
            .Where(x => !x.TryGetProperty("status", out var s) || s.GetString() != "deleting")
            .Select(x => new CloudEventItem(x.GetProperty("id").GetString()!, x.GetProperty("name").GetString()!, x.GetProperty("revision").GetInt32(), 
                x.TryGetProperty("location", out var loc) && loc.ValueKind == JsonValueKind.String ? loc.GetString() : null,
                x.TryGetProperty("date", out var dt) && dt.ValueKind == JsonValueKind.String ? dt.GetString() : null,
                x.TryGetProperty("time", out var tm) && tm.ValueKind == JsonValueKind.String ? tm.GetString() : null)).ToList();
    }
    
    /// <summary>Tải về/ghi gói cấu hình sự kiện (settings + layout + tài nguyên) xuống local</summary>
    public static async Task<EventDefinition> PullAsync(CloudEventItem item)
    {
        var license = LicenseService.Current;
        license.RequireActive();
        var p = await license.RequestAsync($"/events/{Uri.EscapeDataString(item.Id)}/payload", HttpMethod.Get);
        // Schema 2 goes to PullBundleAsync. Only schema 1 continues on the legacy path below,
        // which also needs an id that is safe as a folder name.
        if (p.GetProperty("schemaVersion").GetInt32() == 2) return await PullBundleAsync(item, p);
        if (p.GetProperty("schemaVersion").GetInt32() != 1 || string.IsNullOrWhiteSpace(item.Id) || !Regex.IsMatch(item.Id, "^[a-zA-Z0-9_-]+$")) throw new InvalidOperationException("Cấu hình Cloud không tương thích");
        // A payload flagged localOnly is refused with a message asking the user to wait for the
        // source machine to finish its backup.
        if (p.TryGetProperty("localOnly", out var lo) && lo.GetBoolean()) throw new InvalidOperationException("Máy gốc chưa sao lưu xong layout và cấu hình. Mở máy gốc, chờ sao lưu hoàn tất rồi bấm tải lại.");
        var revision = p.GetProperty("revision").GetInt32();
        var folder = Path.Combine(AppPaths.UserRoot, "CloudAssets", item.Id, revision.ToString()); Directory.CreateDirectory(folder);
        var files = new Dictionary<string, string>();
        // Legacy assets are strict: a non-GUID id or an unsupported mime type throws. Files are
        // cached per event revision and downloaded again unless their SHA-256 matches.
        foreach (var a in p.GetProperty("assets").EnumerateObject())
        {
            var d = a.Value;
            var id = d.GetProperty("id").GetString()!;
            if (!Guid.TryParse(id, out _)) throw new IOException("ID tài nguyên không hợp lệ");
            var ext = d.GetProperty("mime").GetString() switch { "image/png"=>".png", "image/jpg" or "image/jpeg"=>".jpg", "image/webp"=>".webp", 
                                                                "video/mp4" or "video/quicktime" or "video/x-m4v"=>".mp4", "video/webm"=>".webm", _ => throw new IOException("Định dạng không hỗ trợ") };
            
            // Check for physical file existence and strict SHA256 hash
            var target = Path.Combine(folder, id + ext);
            string hash = d.GetProperty("sha256").GetString()!;
            bool valid = false;
            if (File.Exists(target))
            {
                try
                {
                    using var fs = File.OpenRead(target);
                    valid = Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant() == hash;
                }
                catch { valid = false; }
            }

            if (!valid)
            {
                var bytes = await license.DownloadAssetAsync(d.GetProperty("url").GetString()!);
                // Empty, wrong-size or wrong-hash downloads are skipped without error, so that key
                // is simply missing from files.
                if (bytes == null || bytes.Length == 0) continue;
                if (bytes.Length != d.GetProperty("size").GetInt64() || Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant() != hash) continue;
                // Crash-safe write: temp rồi atomic move
                JsonFile.WriteBytesCrashSafe(target, bytes);
            }
            files[a.Name] = target;
        }
        license.RequireActive();
        var w = p.GetProperty("width").GetInt32(); var h = p.GetProperty("height").GetInt32();
        var frame = files.GetValueOrDefault("frame", "");
        // With an overlay present, combined.png is redrawn on every pull, frame then overlay, both
        // stretched to w×h. Without one, the frame file is used as is, or "" if it was not
        // downloaded.
        if (files.TryGetValue("overlay", out var ov))
        {
            // Luôn vẽ lại và ghi đè combined.png bằng kích thước chuẩn w * h mới nhất.
            var visual = new System.Windows.Media.DrawingVisual();
            using (var dc = visual.RenderOpen())
            {
                foreach (var path in new[] { frame, ov }.Where(File.Exists))
                {
                    var bmp = new System.Windows.Media.Imaging.BitmapImage(); bmp.BeginInit(); bmp.CacheOption=System.Windows.Media.Imaging.BitmapCacheOption.OnLoad; bmp.UriSource=new Uri(path); bmp.EndInit();
                    dc.DrawImage(bmp, new System.Windows.Rect(0, 0, w, h));
                }
            }
            var rtb = new System.Windows.Media.Imaging.RenderTargetBitmap(w, h, 96, 96, System.Windows.Media.PixelFormats.Pbgra32); rtb.Render(visual);
            var enc = new System.Windows.Media.Imaging.PngBitmapEncoder(); enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(rtb));
            frame = Path.Combine(folder,"combined.png"); using var fs = File.Create(frame); enc.Save(fs);
        }
        // The legacy payload holds a single layout, so one template is made per revision and named
        // after the list item.
        var template = new TemplateDefinition{
            Id = $"cloud-{item.Id}-{revision}", Name=item.Name, Width=w, Height=h,
            OverlayPath=frame,
            ExtraShots=0 // Event level, not layout level — clear ExtraShots
        };
        // Legacy slots are numbered 1, 2, 3 in payload order, since no photo number is read from
        // the payload.
        int i = 1;
        foreach (var s in p.GetProperty("slots").EnumerateArray()) template.PhotoSlots.Add(new PhotoSlot{PhotoNumber=i++, Left=s.GetProperty("left").GetDouble(), Top=s.GetProperty("top").GetDouble(), Width=s.GetProperty("width").GetDouble(), Height=s.GetProperty("height").GetDouble()});
        
        // One delay value drives both the first and the later shots, defaulting to 3. autoPrint
        // turns on automatic printing and turns off the confirm step at the same time.
        var pulled = new EventDefinition
        {
            Id = item.Id,
            Name = p.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String ? n.GetString()! : item.Name,
            DataDirectory = AppPaths.GetEventDataRoot(item.Id, p.TryGetProperty("name", out var nn) && nn.ValueKind == JsonValueKind.String ? nn.GetString()! : item.Name),
            TemplateIds = new List<string> { template.Id },
            FirstShotDelaySeconds = p.TryGetProperty("delay", out var delay) ? delay.GetInt32() : 3,
            NextShotDelaySeconds = p.TryGetProperty("delay", out var delay2) ? delay2.GetInt32() : 3,
            AutoPrintAfterCapture = p.TryGetProperty("autoPrint", out var ap) && ap.GetBoolean(),
            ConfirmBeforePrint = !(p.TryGetProperty("autoPrint", out var ap2) && ap2.GetBoolean()),
            CaptureModeKind = "Exact",
            ExtraShotsCount = 0,
            CloudOwnerId=license.UserId,
            CloudRevision=revision,
            CloudCountdownPath=files.GetValueOrDefault("countdown",""),
            CloudEmailBody=p.TryGetProperty("emailBody", out var e)&&e.ValueKind==JsonValueKind.String?e.GetString()??"":""
        };
        // Only the template is saved here. The event is returned for the caller to store.
        new TemplateRepository().SaveCustom(template);
        return pulled;
    }
}
