/*
 * Holds one reusable event preset: its Id, name, description, icon, kind, built-in flag and an
 * EventDefinition with the capture and print settings. Setters go through NotifyBase.SetProperty
 * and replace null or blank input with defaults, so Name, EventKind and EventConfig are never null
 * when read. The JsonIgnore properties are left out of serialization and recomputed on every read
 * for display. CleanName strips leading symbols from Name, and CategoryBadge picks a category from
 * EventKind and Name. The two colour properties map that badge to hex strings, and SummaryText
 * condenses EventConfig into one line.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace LandaLor.Models;

/// <summary>
/// Mẫu sự kiện cho lời chào ngoài màn hình chính để có thể đổi nhanh khi đi sự kiện khác.
/// Mỗi mẫu bao gồm cấu hình luồng (<see cref="EventConfig"/>) cùng tên, mô tả và biểu tượng hiển thị.
/// </summary>
public sealed class EventTemplateDefinition : NotifyBase
{
    private string _id = Guid.NewGuid().ToString("N");
    private string _name = "Sự kiện mẫu";
    private string _description = "";
    private string _icon = "✨";
    private string _eventKind = "Sự kiện";
    private bool _isBuiltIn;
    private EventDefinition _eventConfig = new EventDefinition();

    /// <summary>Định danh duy nhất của mẫu sự kiện.</summary>
    public string Id
    {
        get => _id;
        // A null or whitespace Id is not kept but replaced with a new GUID, so a blank value gets
        // a different Id every time it is assigned; any other value is trimmed.
        set => SetProperty(ref _id, string.IsNullOrWhiteSpace(value) ? Guid.NewGuid().ToString("N") : value.Trim());
    }

    /// <summary>Tên mẫu hiển thị (ví dụ "Wedding Entrance 📷").</summary>
    public string Name
    {
        get => _name;
        // Null becomes empty, but the text is not trimmed, so leading emoji stay in Name and are
        // removed only by CleanName.
        set => SetProperty(ref _name, value ?? "");
    }

    /// <summary>Mô tả ngắn gọn hiển thị trên thẻ sự kiện.</summary>
    public string Description
    {
        get => _description;
        set => SetProperty(ref _description, value ?? "");
    }

    /// <summary>Biểu tượng hiển thị ở góc trái (mặc định ✨).</summary>
    public string Icon
    {
        get => _icon;
        set => SetProperty(ref _icon, string.IsNullOrWhiteSpace(value) ? "✨" : value.Trim());
    }

    /// <summary>Loại sự kiện gợi ý để phân loại nhanh (Wedding, Birthday, Corporate...).</summary>
    public string EventKind
    {
        get => _eventKind;
        set => SetProperty(ref _eventKind, string.IsNullOrWhiteSpace(value) ? "Sự kiện" : value.Trim());
    }

    /// <summary>Đánh dấu mẫu đóng gói sẵn (không thể xóa).</summary>
    public bool IsBuiltIn
    {
        get => _isBuiltIn;
        set => SetProperty(ref _isBuiltIn, value);
    }

    /// <summary>Cấu hình chi tiết của sự kiện.</summary>
    public EventDefinition EventConfig
    {
        get => _eventConfig;
        set => SetProperty(ref _eventConfig, value ?? new EventDefinition());
    }

    /// <summary>Tiêu đề hiển thị sạch (đã bỏ các kí hiệu biểu tượng ở đầu).</summary>
    [JsonIgnore]
    public string DisplayTitle => CleanName;

    [JsonIgnore]
    public string CleanName
    {
        get
        {
            // The next step strips the leading run of symbols, surrogate halves, whitespace,
            // zero-width joiner and emoji variation selector, then trims. Only the start is
            // cleaned, so "✨ Wedding Entrance 📷" becomes "Wedding Entrance 📷".
            var clean = Name ?? "";
            // Remove any leading emojis and emoji components
            clean = Regex.Replace(clean, @"^[\p{Cs}\p{So}\p{Sk}\p{Sm}\p{Sc}\s\u200D\uFE0F]+", "").Trim();
            // A name made only of symbols or spaces falls back to the default title.
            return string.IsNullOrWhiteSpace(clean) ? "Sự kiện mẫu" : clean;
        }
    }

    /// <summary>Nhãn danh mục hiển thị trên thẻ sự kiện.</summary>
    [JsonIgnore]
    public string CategoryBadge
    {
        get
        {
            // Checks run in order and the first match wins, so a name holding both "Wedding" and
            // "Birthday" is badged as a wedding. For example, EventKind "Sự kiện" with Name
            // "Birthday Bash" gives "Sinh nhật".
            if (EventKind.Contains("cưới", StringComparison.OrdinalIgnoreCase) || Name.Contains("cưới", StringComparison.OrdinalIgnoreCase) || Name.Contains("Wedding", StringComparison.OrdinalIgnoreCase)) return "Đám cưới";
            if (EventKind.Contains("nhật", StringComparison.OrdinalIgnoreCase) || Name.Contains("nhật", StringComparison.OrdinalIgnoreCase) || Name.Contains("Birthday", StringComparison.OrdinalIgnoreCase)) return "Sinh nhật";
            if (EventKind.Contains("nghiệp", StringComparison.OrdinalIgnoreCase) || Name.Contains("Doanh nghiệp", StringComparison.OrdinalIgnoreCase) || Name.Contains("Corporate", StringComparison.OrdinalIgnoreCase)) return "Doanh nghiệp";
            return "Tùy chỉnh";
        }
    }

    /// <summary>Màu chữ nhãn tip-style dịu mắt.</summary>
    [JsonIgnore]
    public string CategoryColorHex
    {
        get
        {
            // Matches the exact strings returned by CategoryBadge; a badge text changed there but
            // not here falls through to the amber default.
            return CategoryBadge switch
            {
                "Đám cưới" => "#E11D48",    // Rose-600
                "Sinh nhật" => "#8B5CF6",    // Violet-500
                "Doanh nghiệp" => "#2563EB",    // Blue-600
                _ => "#D97706"     // Amber-600
            };
        }
    }

    [JsonIgnore]
    public string CategoryBgHex
    {
        get
        {
            // Uses the same badge keys as CategoryColorHex, so both switches must change together.
            return CategoryBadge switch
            {
                "Đám cưới" => "#FFE4E6",
                "Sinh nhật" => "#EDE9FE",
                "Doanh nghiệp" => "#DBEAFE",
                _ => "#FEF3C7"
            };
        }
    }

    /// <summary>Tóm tắt ngắn gọn về cấu hình timing / filter để hiển thị trên thẻ.</summary>
    [JsonIgnore]
    public string SummaryText
    {
        get
        {
            var cfg = EventConfig;
            if (cfg is null) return Description;
            var modes = new List<string>();
            if (cfg.PhotoModeEnabled) modes.Add("Ảnh");
            if (cfg.GifModeEnabled) modes.Add("GIF");
            if (cfg.BoomerangModeEnabled) modes.Add("Boomerang");
            // With no capture mode enabled the text falls back to "Chụp ảnh"; otherwise the modes
            // are joined with "+", so photo and GIF give "Ảnh+GIF".
            var modesText = modes.Count > 0 ? string.Join("+", modes) : "Chụp ảnh";
            var filterText = cfg.BeautyFilterEnabled ? "Làm đẹp: BẬT" : "Làm đẹp: TẮT";
            // ConfirmBeforePrint wins over AutoPrintAfterCapture. With photo and GIF on, delay 3,
            // beauty on, QR off and confirm on, the result reads "Chế độ: Ảnh+GIF • Đếm 3s • Làm
            // đẹp: BẬT • QR: TẮT • Xác nhận in".
            var flowText = cfg.ConfirmBeforePrint ? "Xác nhận in" : cfg.AutoPrintAfterCapture ? "Tự động in" : "In ảnh";
            var qrText = cfg.SharingShowQr ? "QR: BẬT" : "QR: TẮT";
            return $"Chế độ: {modesText} • Đếm {cfg.FirstShotDelaySeconds}s • {filterText} • {qrText} • {flowText}";
        }
    }
}
