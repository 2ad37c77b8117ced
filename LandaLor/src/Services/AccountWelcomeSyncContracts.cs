/*
 * Turns the server's user JSON into an AccountProfile and carries two kinds of per-account
 * presets: a welcome-screen layout copied between an EventDefinition and WelcomePresetPayload, and
 * printer colour settings copied between a PrinterProfile and PrintColorPresetPayload. Each
 * payload has a static Capture method that reads the live object and an Apply method that writes
 * back into it, and both sides pass the theme or slot key through AccountUiPresetSyncService.
 * Apply mostly skips blank strings and non-positive sizes, so an incomplete payload keeps the
 * target's current values, and it clamps opacities, blur and colour values into fixed ranges.
 * AccountUiPresetEnvelope wraps any payload with its slot key and an update stamp.
 */
using LandaLor.Models;
using System.Text.Json;

namespace LandaLor.Services;

/// <summary>Tài khoản đăng nhập.</summary>
public sealed class AccountProfile
{
    public string Email { get; set; } = "";
    public string Role { get; set; } = "";
    /// <summary>
    /// Parse only ever sets one of two labels here, "Gói Pro" or "Gói Basic", and never copies the
    /// server's plan_name text.
    /// </summary>
    public string PlanName { get; set; } = "Gói Basic";
    public bool CapturePro { get; set; }
    /// <summary>
    /// Both dates are null when the key is missing, is not a JSON string, or fails
    /// DateTimeOffset.TryParse.
    /// </summary>
    public DateTimeOffset? RegisteredAt { get; set; }
    public DateTimeOffset? ExpiresAt { get; set; }
    /// <summary>
    /// Zero when device_limit is absent or not an Int32, unlike the two nullable counts below,
    /// which keep "missing" apart from zero.
    /// </summary>
    public int DeviceLimit { get; set; }
    public int? DevicesUsed { get; set; }
    public int? RemainingDays { get; set; }
    /// <summary>
    /// True only for a JSON true, so a numeric 1 or the string "true" reads as not blocked.
    /// </summary>
    public bool Blocked { get; set; }

    /// <summary>
    /// Reads one user object through three local readers that turn a missing or mistyped key into
    /// "" or null instead of an exception from a wrong-kind getter, then builds the profile in one
    /// initializer.
    /// </summary>
    public static AccountProfile Parse(JsonElement u)
    {
        // Returns "" for a missing key, a non-string value or a null string, so callers never see
        // null.
        string str(string key) => u.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? ""
            : "";
        DateTimeOffset? date(string key)
        {
            var t = str(key);
            // The date goes through str first, so a numeric timestamp gives "" and therefore null.
            return DateTimeOffset.TryParse(t, out var d) ? d : null;
        }
        int? num(string key) => u.TryGetProperty(key, out var v) && v.TryGetInt32(out var n) ? n : null;
        // Because && binds tighter than ||, this is (capture_pro is true or the number 1) OR
        // (plan_name contains "Pro", case-insensitive). For example capture_pro 0 with plan_name
        // "pro yearly" gives true; capture_pro false with plan_name "Basic" gives false.
        var capturePro = u.TryGetProperty("capture_pro", out var cp) &&
                         (cp.ValueKind == JsonValueKind.True || (cp.ValueKind == JsonValueKind.Number && cp.GetInt32() == 1))
                         || (u.TryGetProperty("plan_name", out var pn) && pn.GetString()?.Contains("Pro", StringComparison.OrdinalIgnoreCase) == true);
        // When capturePro is false, the plan_name test below can't match either, since the same
        // check already fed capturePro, so a false flag always ends in "Gói Basic".
        var planName = capturePro
            ? "Gói Pro"
            : (str("plan_name").Contains("Pro", StringComparison.OrdinalIgnoreCase) ? "Gói Pro" : "Gói Basic");
        // DeviceLimit falls back to 0 while DevicesUsed and RemainingDays stay null, so the UI can
        // tell "not sent" from zero for the two counts.
        return new AccountProfile
        {
            Email = str("email"),
            Role = str("role"),
            PlanName = planName,
            CapturePro = capturePro,
            RegisteredAt = date("registered_at"),
            ExpiresAt = date("subscription_end_date"),
            DeviceLimit = num("device_limit") ?? 0,
            DevicesUsed = num("devices_used"),
            RemainingDays = num("remaining_days"),
            Blocked = u.TryGetProperty("blocked", out var b) && b.ValueKind == JsonValueKind.True
        };
    }
}

/// <summary>Preset welcome đồng bộ theo tài khoản.</summary>
public sealed class WelcomePresetPayload
{
    public string ThemeKey { get; set; } = "gn-modern-dark";
    public string EventKind { get; set; } = "Khác";
    public string Title { get; set; } = "LANDALOR";
    public string Subtitle { get; set; } = "";
    public string Bride { get; set; } = "";
    public string Amp { get; set; } = "&";
    public string Groom { get; set; } = "";
    public string DateText { get; set; } = "";
    public string Cta { get; set; } = "CHẠM ĐỂ CHỤP";

    /// <summary>
    /// Offsets for each text element. Capture and Apply copy them one-to-one, and zero or negative
    /// values are written too, so a payload always resets positions.
    /// </summary>
    public int TitleX { get; set; }
    public int TitleY { get; set; }
    public int SubX { get; set; }
    public int SubY { get; set; }
    public int BrideX { get; set; }
    public int BrideY { get; set; }
    public int AmpX { get; set; }
    public int AmpY { get; set; }
    public int GroomX { get; set; }
    public int GroomY { get; set; }
    public int DateX { get; set; }
    public int DateY { get; set; }
    public int CtaX { get; set; }
    public int CtaY { get; set; }

    /// <summary>
    /// Font sizes. ApplyToEvent ignores zero or negative values, so a size of 0 keeps the event's
    /// current size and does not hide the text.
    /// </summary>
    public int TitleSize { get; set; } = 68;
    public int SubSize { get; set; } = 26;
    public int BrideSize { get; set; } = 86;
    public int AmpSize { get; set; } = 46;
    public int GroomSize { get; set; } = 86;
    public int DateSize { get; set; } = 32;
    public int CtaSize { get; set; } = 26;

    /// <summary>
    /// An empty font name means "keep the event's font" when applied, and Capture stores a null
    /// event font as "".
    /// </summary>
    public string TitleFont { get; set; } = "";
    public string SubFont { get; set; } = "";
    public string BrideFont { get; set; } = "";
    public string AmpFont { get; set; } = "";
    public string GroomFont { get; set; } = "";
    public string DateFont { get; set; } = "";
    public string CtaFont { get; set; } = "";

    /// <summary>
    /// Weights are stored as plain text and are not parsed here. A blank weight on apply leaves the
    /// event unchanged.
    /// </summary>
    public string TitleWeight { get; set; } = "Bold";
    public string SubWeight { get; set; } = "SemiBold";
    public string BrideWeight { get; set; } = "Bold";
    public string AmpWeight { get; set; } = "Normal";
    public string GroomWeight { get; set; } = "Bold";
    public string DateWeight { get; set; } = "SemiBold";
    public string CtaWeight { get; set; } = "Bold";

    public bool TitleItalic { get; set; }
    public bool SubItalic { get; set; }
    public bool BrideItalic { get; set; }
    public bool AmpItalic { get; set; }
    public bool GroomItalic { get; set; }
    public bool DateItalic { get; set; }
    public bool CtaItalic { get; set; }

    public bool TitleUnderline { get; set; }
    public bool SubUnderline { get; set; }
    public bool BrideUnderline { get; set; }
    public bool AmpUnderline { get; set; }
    public bool GroomUnderline { get; set; }
    public bool DateUnderline { get; set; }
    public bool CtaUnderline { get; set; }

    /// <summary>
    /// Colours are kept as strings and are not checked for format here. A blank colour keeps the
    /// event's colour when applied.
    /// </summary>
    public string TitleColor { get; set; } = "#FFFFFF";
    public string SubColor { get; set; } = "#FFFFFF";
    public string BrideColor { get; set; } = "#FFFFFF";
    public string AmpColor { get; set; } = "#FFFFFF";
    public string GroomColor { get; set; } = "#FFFFFF";
    public string DateColor { get; set; } = "#FFFFFF";
    public string CtaColor { get; set; } = "#FFFFFF";

    /// <summary>
    /// Visibility flags are always copied both ways with no fallback, so a false here hides that
    /// element on the event.
    /// </summary>
    public bool ShowTitle { get; set; } = true;
    public bool ShowSub { get; set; } = true;
    public bool ShowBride { get; set; }
    public bool ShowAmp { get; set; }
    public bool ShowGroom { get; set; }
    public bool ShowDate { get; set; }
    public bool ShowCta { get; set; } = true;

    /// <summary>
    /// DimOpacity is clamped to 0..100 and BackgroundBlur to 0..50 only when applied. Capture
    /// copies the event's values unclamped.
    /// </summary>
    public int DimOpacity { get; set; } = 25;
    public double BackgroundBlur { get; set; }

    /// <summary>
    /// Album corner and lock corner are free strings, applied only when non-blank. Width and height
    /// apply only when positive, while offsets and rotation always apply.
    /// </summary>
    public bool ShowAlbum { get; set; } = true;
    public string AlbumCorner { get; set; } = "TopLeft";
    public int AlbumW { get; set; } = 150;
    public int AlbumH { get; set; } = 180;
    public int AlbumX { get; set; }
    public int AlbumY { get; set; }
    public int AlbumRot { get; set; }

    public string LockCorner { get; set; } = "TopRight";
    public int LockSize { get; set; } = 72;
    public int LockX { get; set; }
    public int LockY { get; set; }
    public int LockRot { get; set; }
    /// <summary>
    /// Clamped to 0..100 on apply, so 140 becomes 100 and -5 becomes 0.
    /// </summary>
    public int LockOpacity { get; set; } = 60;

    /// <summary>
    /// Reads every welcome field from the event. A null string falls back to the same text as the
    /// property default, except Title and Cta, which become "" rather than the class defaults.
    /// Numbers and flags are copied as they are.
    /// </summary>
    public static WelcomePresetPayload CaptureFromEvent(EventDefinition ev, string themeKey) =>
        new()
        {
            ThemeKey = AccountUiPresetSyncService.NormalizeWelcomeThemeKey(themeKey),
            EventKind = ev.EventKind ?? "Khác",
            Title = ev.WelcomeTitle ?? "",
            Subtitle = ev.WelcomeSubtitle ?? "",
            Bride = ev.WelcomeBrideName ?? "",
            Amp = ev.WelcomeAmpText ?? "&",
            Groom = ev.WelcomeGroomName ?? "",
            DateText = ev.WelcomeDateText ?? "",
            Cta = ev.WelcomeCtaText ?? "",
            TitleX = ev.WelcomeTitleOffsetX,
            TitleY = ev.WelcomeTitleOffsetY,
            SubX = ev.WelcomeSubtitleOffsetX,
            SubY = ev.WelcomeSubtitleOffsetY,
            BrideX = ev.WelcomeBrideOffsetX,
            BrideY = ev.WelcomeBrideOffsetY,
            AmpX = ev.WelcomeAmpOffsetX,
            AmpY = ev.WelcomeAmpOffsetY,
            GroomX = ev.WelcomeGroomOffsetX,
            GroomY = ev.WelcomeGroomOffsetY,
            DateX = ev.WelcomeDateOffsetX,
            DateY = ev.WelcomeDateOffsetY,
            CtaX = ev.WelcomeCtaOffsetX,
            CtaY = ev.WelcomeCtaOffsetY,
            TitleSize = ev.WelcomeTitleFontSize,
            SubSize = ev.WelcomeSubtitleFontSize,
            BrideSize = ev.WelcomeBrideFontSize,
            AmpSize = ev.WelcomeAmpFontSize,
            GroomSize = ev.WelcomeGroomFontSize,
            DateSize = ev.WelcomeDateFontSize,
            CtaSize = ev.WelcomeCtaFontSize,
            TitleFont = ev.WelcomeTitleFontFamily ?? "",
            SubFont = ev.WelcomeSubtitleFontFamily ?? "",
            BrideFont = ev.WelcomeBrideFontFamily ?? "",
            AmpFont = ev.WelcomeAmpFontFamily ?? "",
            GroomFont = ev.WelcomeGroomFontFamily ?? "",
            DateFont = ev.WelcomeDateFontFamily ?? "",
            CtaFont = ev.WelcomeCtaFontFamily ?? "",
            TitleWeight = ev.WelcomeTitleFontWeight ?? "Bold",
            SubWeight = ev.WelcomeSubtitleFontWeight ?? "SemiBold",
            BrideWeight = ev.WelcomeBrideFontWeight ?? "Bold",
            AmpWeight = ev.WelcomeAmpFontWeight ?? "Normal",
            GroomWeight = ev.WelcomeGroomFontWeight ?? "Bold",
            DateWeight = ev.WelcomeDateFontWeight ?? "SemiBold",
            CtaWeight = ev.WelcomeCtaFontWeight ?? "Bold",
            TitleItalic = ev.WelcomeTitleFontItalic,
            SubItalic = ev.WelcomeSubtitleFontItalic,
            BrideItalic = ev.WelcomeBrideFontItalic,
            AmpItalic = ev.WelcomeAmpFontItalic,
            GroomItalic = ev.WelcomeGroomFontItalic,
            DateItalic = ev.WelcomeDateFontItalic,
            CtaItalic = ev.WelcomeCtaFontItalic,
            TitleUnderline = ev.WelcomeTitleFontUnderline,
            SubUnderline = ev.WelcomeSubtitleFontUnderline,
            BrideUnderline = ev.WelcomeBrideFontUnderline,
            AmpUnderline = ev.WelcomeAmpFontUnderline,
            GroomUnderline = ev.WelcomeGroomFontUnderline,
            DateUnderline = ev.WelcomeDateFontUnderline,
            CtaUnderline = ev.WelcomeCtaFontUnderline,
            TitleColor = ev.WelcomeTitleColor ?? "#FFFFFF",
            SubColor = ev.WelcomeSubtitleColor ?? "#FFFFFF",
            BrideColor = ev.WelcomeBrideColor ?? "#FFFFFF",
            AmpColor = ev.WelcomeAmpColor ?? "#FFFFFF",
            GroomColor = ev.WelcomeGroomColor ?? "#FFFFFF",
            DateColor = ev.WelcomeDateColor ?? "#FFFFFF",
            CtaColor = ev.WelcomeCtaColor ?? "#FFFFFF",
            ShowTitle = ev.WelcomeShowTitle,
            ShowSub = ev.WelcomeShowSubtitle,
            ShowBride = ev.WelcomeShowBride,
            ShowAmp = ev.WelcomeShowAmp,
            ShowGroom = ev.WelcomeShowGroom,
            ShowDate = ev.WelcomeShowDate,
            ShowCta = ev.WelcomeShowCta,
            DimOpacity = ev.WelcomeDimOpacity,
            BackgroundBlur = ev.WelcomeBackgroundBlur,
            ShowAlbum = ev.WelcomeShowRecentAlbum,
            AlbumCorner = ev.WelcomeRecentAlbumCorner ?? "TopLeft",
            AlbumW = ev.WelcomeRecentAlbumWidth,
            AlbumH = ev.WelcomeRecentAlbumHeight,
            AlbumX = ev.WelcomeRecentAlbumOffsetX,
            AlbumY = ev.WelcomeRecentAlbumOffsetY,
            AlbumRot = ev.WelcomeRecentAlbumRotation,
            LockCorner = ev.AdminLockCorner ?? "TopRight",
            LockSize = ev.AdminLockSize,
            LockX = ev.AdminLockOffsetX,
            LockY = ev.AdminLockOffsetY,
            LockRot = ev.AdminLockRotation,
            LockOpacity = ev.AdminLockOpacity
        };

    /// <summary>
    /// Writes the payload back into the event with three rules: some fields always overwrite
    /// (Title, Subtitle, Cta, offsets, italic, underline, show flags), some overwrite only when
    /// non-blank or positive (names, fonts, weights, colours, corners, sizes), and some are clamped
    /// (dim, blur, lock opacity). A null event is a no-op.
    /// </summary>
    public void ApplyToEvent(EventDefinition ev)
    {
        if (ev is null) return;
        // The theme key always overwrites, after the same normalization Capture uses, so a round
        // trip stores the key in one form.
        ev.WelcomeThemeKey = AccountUiPresetSyncService.NormalizeWelcomeThemeKey(ThemeKey);
        if (!string.IsNullOrWhiteSpace(EventKind))
            ev.EventKind = EventKind;
        // Title, Subtitle and Cta overwrite even when empty, so clearing them in a preset clears
        // them on the event, unlike the name and date fields below.
        ev.WelcomeTitle = Title ?? "";
        ev.WelcomeSubtitle = Subtitle ?? "";
        // Bride, Amp, Groom and DateText keep the event's own text when the payload value is
        // blank, so a shared preset does not erase one event's couple names or date.
        if (!string.IsNullOrWhiteSpace(Bride)) ev.WelcomeBrideName = Bride;
        if (!string.IsNullOrWhiteSpace(Amp)) ev.WelcomeAmpText = Amp;
        if (!string.IsNullOrWhiteSpace(Groom)) ev.WelcomeGroomName = Groom;
        if (!string.IsNullOrWhiteSpace(DateText)) ev.WelcomeDateText = DateText;
        ev.WelcomeCtaText = Cta ?? "";

        ev.WelcomeTitleOffsetX = TitleX;
        ev.WelcomeTitleOffsetY = TitleY;
        ev.WelcomeSubtitleOffsetX = SubX;
        ev.WelcomeSubtitleOffsetY = SubY;
        ev.WelcomeBrideOffsetX = BrideX;
        ev.WelcomeBrideOffsetY = BrideY;
        ev.WelcomeAmpOffsetX = AmpX;
        ev.WelcomeAmpOffsetY = AmpY;
        ev.WelcomeGroomOffsetX = GroomX;
        ev.WelcomeGroomOffsetY = GroomY;
        ev.WelcomeDateOffsetX = DateX;
        ev.WelcomeDateOffsetY = DateY;
        ev.WelcomeCtaOffsetX = CtaX;
        ev.WelcomeCtaOffsetY = CtaY;

        // The > 0 guard keeps a zero or negative size from reaching the event. For example,
        // TitleSize 0 leaves the event's current title size in place.
        if (TitleSize > 0) ev.WelcomeTitleFontSize = TitleSize;
        if (SubSize > 0) ev.WelcomeSubtitleFontSize = SubSize;
        if (BrideSize > 0) ev.WelcomeBrideFontSize = BrideSize;
        if (AmpSize > 0) ev.WelcomeAmpFontSize = AmpSize;
        if (GroomSize > 0) ev.WelcomeGroomFontSize = GroomSize;
        if (DateSize > 0) ev.WelcomeDateFontSize = DateSize;
        if (CtaSize > 0) ev.WelcomeCtaFontSize = CtaSize;

        if (!string.IsNullOrWhiteSpace(TitleFont)) ev.WelcomeTitleFontFamily = TitleFont;
        if (!string.IsNullOrWhiteSpace(SubFont)) ev.WelcomeSubtitleFontFamily = SubFont;
        if (!string.IsNullOrWhiteSpace(BrideFont)) ev.WelcomeBrideFontFamily = BrideFont;
        if (!string.IsNullOrWhiteSpace(AmpFont)) ev.WelcomeAmpFontFamily = AmpFont;
        if (!string.IsNullOrWhiteSpace(GroomFont)) ev.WelcomeGroomFontFamily = GroomFont;
        if (!string.IsNullOrWhiteSpace(DateFont)) ev.WelcomeDateFontFamily = DateFont;
        if (!string.IsNullOrWhiteSpace(CtaFont)) ev.WelcomeCtaFontFamily = CtaFont;

        if (!string.IsNullOrWhiteSpace(TitleWeight)) ev.WelcomeTitleFontWeight = TitleWeight;
        if (!string.IsNullOrWhiteSpace(SubWeight)) ev.WelcomeSubtitleFontWeight = SubWeight;
        if (!string.IsNullOrWhiteSpace(BrideWeight)) ev.WelcomeBrideFontWeight = BrideWeight;
        if (!string.IsNullOrWhiteSpace(AmpWeight)) ev.WelcomeAmpFontWeight = AmpWeight;
        if (!string.IsNullOrWhiteSpace(GroomWeight)) ev.WelcomeGroomFontWeight = GroomWeight;
        if (!string.IsNullOrWhiteSpace(DateWeight)) ev.WelcomeDateFontWeight = DateWeight;
        if (!string.IsNullOrWhiteSpace(CtaWeight)) ev.WelcomeCtaFontWeight = CtaWeight;

        ev.WelcomeTitleFontItalic = TitleItalic;
        ev.WelcomeSubtitleFontItalic = SubItalic;
        ev.WelcomeBrideFontItalic = BrideItalic;
        ev.WelcomeAmpFontItalic = AmpItalic;
        ev.WelcomeGroomFontItalic = GroomItalic;
        ev.WelcomeDateFontItalic = DateItalic;
        ev.WelcomeCtaFontItalic = CtaItalic;

        ev.WelcomeTitleFontUnderline = TitleUnderline;
        ev.WelcomeSubtitleFontUnderline = SubUnderline;
        ev.WelcomeBrideFontUnderline = BrideUnderline;
        ev.WelcomeAmpFontUnderline = AmpUnderline;
        ev.WelcomeGroomFontUnderline = GroomUnderline;
        ev.WelcomeDateFontUnderline = DateUnderline;
        ev.WelcomeCtaFontUnderline = CtaUnderline;

        if (!string.IsNullOrWhiteSpace(TitleColor)) ev.WelcomeTitleColor = TitleColor;
        if (!string.IsNullOrWhiteSpace(SubColor)) ev.WelcomeSubtitleColor = SubColor;
        if (!string.IsNullOrWhiteSpace(BrideColor)) ev.WelcomeBrideColor = BrideColor;
        if (!string.IsNullOrWhiteSpace(AmpColor)) ev.WelcomeAmpColor = AmpColor;
        if (!string.IsNullOrWhiteSpace(GroomColor)) ev.WelcomeGroomColor = GroomColor;
        if (!string.IsNullOrWhiteSpace(DateColor)) ev.WelcomeDateColor = DateColor;
        if (!string.IsNullOrWhiteSpace(CtaColor)) ev.WelcomeCtaColor = CtaColor;

        ev.WelcomeShowTitle = ShowTitle;
        ev.WelcomeShowSubtitle = ShowSub;
        ev.WelcomeShowBride = ShowBride;
        ev.WelcomeShowAmp = ShowAmp;
        ev.WelcomeShowGroom = ShowGroom;
        ev.WelcomeShowDate = ShowDate;
        ev.WelcomeShowCta = ShowCta;
        // Example: DimOpacity 140 is stored as 100, and BackgroundBlur 75.5 is stored as 50.0.
        ev.WelcomeDimOpacity = Math.Clamp(DimOpacity, 0, 100);
        ev.WelcomeBackgroundBlur = Math.Clamp(BackgroundBlur, 0, 50.0);

        ev.WelcomeShowRecentAlbum = ShowAlbum;
        if (!string.IsNullOrWhiteSpace(AlbumCorner)) ev.WelcomeRecentAlbumCorner = AlbumCorner;
        if (AlbumW > 0) ev.WelcomeRecentAlbumWidth = AlbumW;
        if (AlbumH > 0) ev.WelcomeRecentAlbumHeight = AlbumH;
        ev.WelcomeRecentAlbumOffsetX = AlbumX;
        ev.WelcomeRecentAlbumOffsetY = AlbumY;
        ev.WelcomeRecentAlbumRotation = AlbumRot;

        if (!string.IsNullOrWhiteSpace(LockCorner)) ev.AdminLockCorner = LockCorner;
        if (LockSize > 0) ev.AdminLockSize = LockSize;
        ev.AdminLockOffsetX = LockX;
        ev.AdminLockOffsetY = LockY;
        ev.AdminLockRotation = LockRot;
        ev.AdminLockOpacity = Math.Clamp(LockOpacity, 0, 100);
    }
}

/// <summary>Preset màu máy in đồng bộ theo tài khoản.</summary>
public sealed class PrintColorPresetPayload
{
    /// <summary>
    /// Unless changed, the slot is "standard", the same slot CreateFactoryDefault falls back to for
    /// unmatched keys.
    /// </summary>
    public string SlotKey { get; set; } = "standard";
    /// <summary>
    /// Colour adjustments are held in -50..50. Capture and Apply both clamp to that range, and 0 is
    /// the neutral default.
    /// </summary>
    public double Tint { get; set; }
    public double Temperature { get; set; }
    public double Brightness { get; set; }
    public double Contrast { get; set; }
    public double Saturation { get; set; }
    /// <summary>
    /// Gamma is held in 0.5..2.0, and 1.0 is the neutral value.
    /// </summary>
    public double Gamma { get; set; } = 1.0;

    /// <summary>
    /// Builds the built-in preset for a slot after normalizing the key. Two slots carry tuned
    /// values; the three custom slots and any unmatched key get all-zero adjustments with gamma
    /// 1.0. For example "custom-2" gives zeros with SlotKey "custom-2", and an unmatched key gives
    /// SlotKey "standard".
    /// </summary>
    public static PrintColorPresetPayload CreateFactoryDefault(string slotKey)
    {
        return AccountUiPresetSyncService.NormalizePrintColorPresetKey(slotKey) switch
        {
            "dnp-skin" => new PrintColorPresetPayload
            {
                SlotKey = "dnp-skin",
                Tint = 3, Temperature = 2, Brightness = 6, Contrast = 3, Saturation = 5, Gamma = 1.15
            },
            "wedding-warm" => new PrintColorPresetPayload
            {
                SlotKey = "wedding-warm",
                Tint = 5, Temperature = -1, Brightness = 6, Contrast = 2, Saturation = 4, Gamma = 1.12
            },
            "custom-1" => new PrintColorPresetPayload { SlotKey = "custom-1", Gamma = 1.0 },
            "custom-2" => new PrintColorPresetPayload { SlotKey = "custom-2", Gamma = 1.0 },
            "custom-3" => new PrintColorPresetPayload { SlotKey = "custom-3", Gamma = 1.0 },
            _ => new PrintColorPresetPayload { SlotKey = "standard", Gamma = 1.0 }
        };
    }

    /// <summary>
    /// Snapshots the profile's current colour values into a payload, clamping each into the same
    /// ranges ApplyToProfile uses, so a captured preset always passes back unchanged.
    /// </summary>
    public static PrintColorPresetPayload CaptureFromProfile(PrinterProfile profile, string slotKey) =>
        new()
        {
            SlotKey = AccountUiPresetSyncService.NormalizePrintColorPresetKey(slotKey),
            Tint = Math.Clamp(profile.ColorTint, -50.0, 50.0),
            Temperature = Math.Clamp(profile.ColorTemperature, -50.0, 50.0),
            Brightness = Math.Clamp(profile.ColorBrightness, -50.0, 50.0),
            Contrast = Math.Clamp(profile.ColorContrast, -50.0, 50.0),
            Saturation = Math.Clamp(profile.ColorSaturation, -50.0, 50.0),
            Gamma = Math.Clamp(profile.ColorGamma, 0.5, 2.0)
        };

    /// <summary>
    /// Writes the clamped values into the profile. A null profile is a no-op.
    /// </summary>
    public void ApplyToProfile(PrinterProfile profile)
    {
        if (profile is null) return;
        profile.ColorTint = Math.Clamp(Tint, -50, 50);
        profile.ColorTemperature = Math.Clamp(Temperature, -50, 50);
        profile.ColorBrightness = Math.Clamp(Brightness, -50, 50);
        profile.ColorContrast = Math.Clamp(Contrast, -50, 50);
        profile.ColorSaturation = Math.Clamp(Saturation, -50, 50);
        // A gamma of 0.1 or less is treated as unset and becomes 1.0 before clamping, instead of
        // being raised to 0.5. Examples: 0 gives 1.0, 0.3 gives 0.5, 3.0 gives 2.0.
        profile.ColorGamma = Math.Clamp(Gamma > 0.1 ? Gamma : 1.0, 0.5, 2.0);
    }
}

/// <summary>
/// Wraps one preset payload of any type with its slot key and an update stamp. Nothing here sets
/// the stamp or checks that SlotKey matches the payload's own key.
/// </summary>
public sealed class AccountUiPresetEnvelope<T>
{
    public string SlotKey { get; set; } = "";
    public long UpdatedAtUtc { get; set; }
    /// <summary>
    /// Nullable, so an envelope can carry a slot key and stamp with no payload.
    /// </summary>
    public T? Payload { get; set; }
}
