/*
 * Turns event names into identifiers: Vietnamese accented letters become plain ASCII, each run of
 * other non-alphanumeric characters becomes one underscore, and GenerateEventId appends the date
 * and four random hex digits.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;

namespace LandaLor.Services;

public static class SlugHelper
{
    private static readonly string[] VietnameseSigns = new string[] {
        "aAeEoOuUiIdDyY",
        "áàạảãâấầậẩẫăắằặẳẵ",
        "ÁÀẠẢÃÂẤẦẬẨẪĂẮẰẶẲẴ",
        "éèẹẻẽêếềệểễ",
        "ÉÈẸẺẼÊẾỀỆỂỄ",
        "óòọỏõôốồộổỗơớờợởỡ",
        "ÓÒỌỎÕÔỐỒỘỔỖƠỚỜỢỞỠ",
        "úùụủũưứừựửữ",
        "ÚÙỤỦŨƯỨỪỰỬỮ",
        "íìịỉĩ",
        "ÍÌỊỈĨ",
        "đ",
        "Đ",
        "ýỳỵỷỹ",
        "ÝỲỴỶỸ"
    };

    public static string RemoveVietnameseSigns(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return "";
        var sb = new StringBuilder(text);
        // Every character in row i is replaced by VietnameseSigns[0][i − 1]: 'ễ' in row 3 becomes
        // 'e', 'Đ' in row 12 becomes 'D', so ToSlug turns "Lễ Hội!" into "Le_Hoi".
        for (int i = 1; i < VietnameseSigns.Length; i++)
        {
            for (int j = 0; j < VietnameseSigns[i].Length; j++)
            {
                sb.Replace(VietnameseSigns[i][j], VietnameseSigns[0][i - 1]);
            }
        }
        return sb.ToString();
    }

    public static string ToSlug(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return "Event";
        string unsigned = RemoveVietnameseSigns(text.Trim());
        // Replace non-alphanumeric characters (including spaces) with underscores
        string slug = Regex.Replace(unsigned, @"[^a-zA-Z0-9]+", "_");
        // Collapse multiple underscores
        slug = Regex.Replace(slug, @"_+", "_");
        // Trim underscores from both ends
        slug = slug.Trim('_');
        return string.IsNullOrEmpty(slug) ? "Event" : slug;
    }

    public static string GenerateEventId(string name, DateTime? date = null)
    {
        string slug = ToSlug(name);
        string dateStr = (date ?? DateTime.Today).ToString("yyyyMMdd");
        // The "N" form of a GUID is 32 hex digits; four of them make clashes between same-name
        // events on the same day unlikely, not impossible.
        string uniqueId = Guid.NewGuid().ToString("N").Substring(0, 4);
        return $"{slug}_{dateStr}_{uniqueId}";
    }
}
