/*
 * Builds the list of start-screen themes: four fixed ones, followed by one per JSON file found
 * anywhere under the resolved themes asset folder. Each file is read into LumaThemeDto, and its
 * images are found by naming convention in the same folder, falling back to any matching PNG
 * there. Files that fail to parse, lack a name or throw on I/O are skipped silently, so one bad
 * theme never stops the rest from loading. Built-in themes always come first in the result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using LandaLor.Models;

namespace LandaLor.Services;

public sealed class BoothThemeCatalog
{
    public static IReadOnlyList<BoothThemeDefinition> LoadAll()
    {
        // Built-in themes with fixed texts and colors; file themes get keys starting with luma-
        // instead.
        var result = new List<BoothThemeDefinition>
        {
            new()
            {
                Key = "gn-modern-dark",
                Name = "Modern Dark",
                Category = "Hiện đại",
                Description = "Nền tối, chữ lớn, hợp màn cảm ứng và tiệc tối.",
                Title = "PHOTO STUDIO",
                Subtitle = "Chụp ảnh - in ngay - nhận ảnh bằng QR",
                CtaText = "CHẠM ĐỂ BẮT ĐẦU",
                BackgroundHex = "#0F1117",
                AccentHex = "#E83E72",
                SecondaryHex = "#8FE6DC"
            },
            new()
            {
                Key = "gn-wedding-soft",
                Name = "Wedding Soft",
                Category = "Đám cưới",
                Description = "Hồng kem nhẹ, hợp event cưới và lễ gia đình.",
                Title = "An & Bình",
                Subtitle = "Cùng lưu lại khoảnh khắc hôm nay",
                CtaText = "CHẠM ĐỂ CHỤP ẢNH",
                BackgroundHex = "#241821",
                AccentHex = "#F4B7CC",
                SecondaryHex = "#FFE08A"
            },
            new()
            {
                Key = "gn-birthday-pop",
                Name = "Birthday Pop",
                Category = "Sinh nhật",
                Description = "Tươi, sáng, nổi bật cho trẻ em và tiệc vui.",
                Title = "HAPPY BIRTHDAY",
                Subtitle = "Chọn khung yêu thích và tạo dáng thật xinh",
                CtaText = "BẮT ĐẦU NGAY",
                BackgroundHex = "#10203A",
                AccentHex = "#FF6CA8",
                SecondaryHex = "#8FE6DC"
            },
            new()
            {
                Key = "gn-formal-clean",
                Name = "Formal Clean",
                Category = "Doanh nghiệp",
                Description = "Sạch, ít màu, hợp hội nghị và brand activation.",
                Title = "PHOTO EXPERIENCE",
                Subtitle = "Chụp ảnh, nhận ảnh và chia sẻ trong vài giây",
                CtaText = "CHẠM ĐỂ BẮT ĐẦU",
                BackgroundHex = "#12151A",
                AccentHex = "#FFFFFF",
                SecondaryHex = "#8FE6DC"
            }
        };

        // If the folder is missing, only the built-in themes are returned.
        string externalThemesDir = AppPaths.ResolveAssetPath("themes");
        if (Directory.Exists(externalThemesDir))
        {
            // Recursive search. Two files with the same base name in different folders produce the
            // same Key.
            var files = Directory.GetFiles(externalThemesDir, "*.json", SearchOption.AllDirectories);
            foreach (var file in files)
            {
                try
                {
                    var json = File.ReadAllText(file);
                    var luma = JsonSerializer.Deserialize<LumaThemeDto>(json);
                    // Only name is required; width, height and layers fall back to defaults below.
                    if (luma == null || string.IsNullOrWhiteSpace(luma.name)) continue;

                    string dir = Path.GetDirectoryName(file)!;
                    string baseName = Path.GetFileNameWithoutExtension(file);
                    
                    // Image assets sit next to the JSON file.
                    string bgPath = Path.Combine(dir, baseName + ".png");
                    // The fallback takes the first PNG in the folder that is not a thumbnail, text
                    // or camera asset, else an empty string, which later turns into a null
                    // BackgroundImagePath. These Contains checks are case-sensitive.
                    if (!File.Exists(bgPath))
                        bgPath = Directory.GetFiles(dir, "*.png").FirstOrDefault(p => !p.Contains("_thumb") && !p.Contains("_text") && !p.Contains("_camera")) ?? "";

                    string thumbPath = Path.Combine(dir, baseName + "_thumb.png");
                    // Without a thumbnail the background image doubles as one.
                    if (!File.Exists(thumbPath))
                        thumbPath = Directory.GetFiles(dir, "*_thumb.png").FirstOrDefault() ?? bgPath;

                    string textPath = Path.Combine(dir, baseName + "_text.png");
                    if (!File.Exists(textPath)) textPath = null;
                    
                    // Width and height arrive as strings; missing or non-numeric values default to
                    // 768 by 1024.
                    int cw = int.TryParse(luma.width, out int w) ? w : 768;
                    int ch = int.TryParse(luma.height, out int h) ? h : 1024;
                    
                    var titleLayer = luma.layers?.FirstOrDefault(l => l.Name.Equals("title", StringComparison.OrdinalIgnoreCase));
                    var subLayer = luma.layers?.FirstOrDefault(l => l.Name.Equals("subtitle", StringComparison.OrdinalIgnoreCase));
                    
                    // Category comes from the first keyword found in the name, checked in the
                    // order shown, so a name with both Modern and Wedding is filed as a wedding
                    // theme. No match keeps the default.
                    string cat = "Chủ đề khác";
                    if (luma.name.Contains("Wedding", StringComparison.OrdinalIgnoreCase)) cat = "Đám cưới";
                    else if (luma.name.Contains("Birthday", StringComparison.OrdinalIgnoreCase)) cat = "Sinh nhật";
                    else if (luma.name.Contains("Formal", StringComparison.OrdinalIgnoreCase)) cat = "Trang trọng";
                    else if (luma.name.Contains("Modern", StringComparison.OrdinalIgnoreCase)) cat = "Hiện đại";

                    // File themes reuse the first built-in theme's colors and keep image paths
                    // only if those files exist. When layers give no text, the title is the
                    // upper-cased name and the subtitle is a default. Key example: base name "Gold
                    // Party" becomes luma-gold-party.
                    result.Add(new BoothThemeDefinition
                    {
                        Key = "luma-" + baseName.ToLowerInvariant().Replace(' ', '-'),
                        Name = luma.name,
                        Category = cat,
                        Description = "Màn hình chủ đề " + luma.name + ".",
                        Title = string.IsNullOrWhiteSpace(titleLayer?.Text) ? luma.name.ToUpperInvariant() : titleLayer!.Text!,
                        Subtitle = string.IsNullOrWhiteSpace(subLayer?.Text) ? "Chạm để bắt đầu trải nghiệm photobooth" : subLayer!.Text!,
                        CtaText = "CHẠM ĐỂ BẮT ĐẦU",
                        BackgroundHex = "#0F1117",
                        AccentHex = "#E83E72",
                        SecondaryHex = "#8FE6DC",
                        ThumbnailPath = File.Exists(thumbPath) ? thumbPath : null,
                        BackgroundImagePath = File.Exists(bgPath) ? bgPath : null,
                        TextOverlayImagePath = textPath != null && File.Exists(textPath) ? textPath : null,
                        JsonPath = file,
                        CanvasWidth = cw,
                        CanvasHeight = ch,
                        Layers = luma.layers ?? new List<ThemeLayer>()
                    });
                }
                catch { }
            }
        }

        return result;
    }

    /// <summary>
    /// Property names are lower case to match the JSON keys, since System.Text.Json matches names
    /// case-sensitively by default.
    /// </summary>
    private class LumaThemeDto
    {
        public string? name { get; set; }
        public string? width { get; set; }
        public string? height { get; set; }
        public List<ThemeLayer>? layers { get; set; }
    }
}
