/*
 * Holds the arrangement of the review-and-share screen's photo area and buttons on a 1920 by 1080
 * canvas, where each element is a SharingButtonConfig. The presets and CopyFrom change those
 * element objects in place rather than swapping references, so anything bound to PhotoBox or
 * DoneButton keeps the same instance. A default layout, and a fuller default bundle that adds
 * background paths, blur and opacity, are stored as indented JSON in a Config folder under the
 * roaming application-data folder. LoadDefaultLayout creates, reads and upgrades the saved layout.
 * ApplyDefaultBundleToEvent copies the bundle onto an event, or the layout alone if there is no
 * bundle.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LandaLor.Models;

/// <summary>
/// Lớp màn hình ảnh Review / Share — có thể import/export JSON và ghi đè trong Editor.
/// </summary>
public sealed class SharingScreenLayout : NotifyBase
{
    /// <summary>
    /// Design canvas size that every X, Y, Width and Height below is measured against; for example,
    /// the default photo box spans X 56 to 1436 of the 1920 width.
    /// </summary>
    public double CanvasWidth { get; set; } = 1920;
    public double CanvasHeight { get; set; } = 1080;

    /// <summary>Slot ưu tiên sau khi import/preset.</summary>
    public string ActivePresetSlot { get; set; } = "Default";

    /// <summary>
    /// These initializers hold the same geometry that ApplyPresetDefault writes, so a fresh
    /// instance already shows the default arrangement without calling a preset.
    /// </summary>
    private SharingButtonConfig _photoBox = new()
    {
        Id = "photobox",
        Label = "FINAL PHOTO / VIDEO",
        X = 56,
        Y = 80,
        Width = 1380,
        Height = 920,
        IsVisible = true,
        TextColor = "#6B7888"
    };

    /// <summary>
    /// Done is 408 wide from X 1468, so it overhangs the 388-wide button column at X 1478 by 10 on
    /// each side (1468 + 408 = 1876 = 1478 + 388 + 10).
    /// </summary>
    private SharingButtonConfig _doneButton = new()
    {
        Id = "done",
        Label = "✅ Xong",
        X = 1468,
        Y = 54,
        Width = 408,
        Height = 122,
        IsVisible = true,
        TextColor = "#FFFFFF",
        CustomImagePath = "btn_done.png"
    };

    private SharingButtonConfig _retakeButton = new()
    {
        Id = "retake",
        Label = "Chụp lại",
        X = 1478,
        Y = 236,
        Width = 388,
        Height = 116,
        IsVisible = true,
        TextColor = "#FFFFFF",
        CustomImagePath = "btn_retake.png"
    };

    private SharingButtonConfig _flipButton = new()
    {
        Id = "flip",
        Label = "🔄 Lật ảnh",
        X = 1478,
        Y = 386,
        Width = 388,
        Height = 116,
        IsVisible = true,
        TextColor = "#FFFFFF",
        CustomImagePath = "btn_flip.png"
    };

    /// <summary>
    /// The stepper has the same Y 536 and size as the print button but starts hidden, so only the
    /// print button shows in that slot.
    /// </summary>
    private SharingButtonConfig _quantityStepper = new()
    {
        Id = "quantity",
        Label = "− 1 bản +",
        X = 1478,
        Y = 536,
        Width = 388,
        Height = 116,
        IsVisible = false,
        TextColor = "#FFFFFF"
    };

    private SharingButtonConfig _printButton = new()
    {
        Id = "print",
        Label = "🖨️ In ảnh",
        X = 1478,
        Y = 536,
        Width = 388,
        Height = 116,
        IsVisible = true,
        TextColor = "#FFFFFF",
        CustomImagePath = "btn_print.png"
    };

    private SharingButtonConfig _qrButton = new()
    {
        Id = "qr",
        Label = "📱 QR / Chia sẻ",
        X = 1478,
        Y = 686,
        Width = 388,
        Height = 116,
        IsVisible = true,
        TextColor = "#FFFFFF",
        CustomImagePath = "btn_qr.png"
    };

    private SharingButtonConfig _filtersStrip = new()
    {
        Id = "filters",
        Label = "✨ BỘ LỌC:",
        X = 1478,
        Y = 836,
        Width = 388,
        Height = 128,
        IsVisible = true,
        TextColor = "#FFFFFF",
        CustomImagePath = "btn_filters.png"
    };

    /// <summary>
    /// SetProperty raises a change notification only when a whole element is replaced; the presets
    /// and CopyFrom change fields of the existing element instead, and CopyButton signals that
    /// change itself.
    /// </summary>
    public SharingButtonConfig PhotoBox { get => _photoBox; set => SetProperty(ref _photoBox, value); }
    public SharingButtonConfig RetakeButton { get => _retakeButton; set => SetProperty(ref _retakeButton, value); }
    public SharingButtonConfig QuantityStepper { get => _quantityStepper; set => SetProperty(ref _quantityStepper, value); }
    public SharingButtonConfig PrintButton { get => _printButton; set => SetProperty(ref _printButton, value); }
    public SharingButtonConfig QrButton { get => _qrButton; set => SetProperty(ref _qrButton, value); }
    public SharingButtonConfig DoneButton { get => _doneButton; set => SetProperty(ref _doneButton, value); }
    public SharingButtonConfig FlipButton { get => _flipButton; set => SetProperty(ref _flipButton, value); }
    public SharingButtonConfig FiltersStrip { get => _filtersStrip; set => SetProperty(ref _filtersStrip, value); }

    private ObservableCollection<SharingButtonConfig> _customButtons = new();
    public ObservableCollection<SharingButtonConfig> CustomButtons
    {
        get => _customButtons;
        // A null assignment, for example from JSON holding null, becomes an empty collection, so
        // this setter never leaves CustomButtons null.
        set => SetProperty(ref _customButtons, value ?? new ObservableCollection<SharingButtonConfig>());
    }

    /// <summary>
    /// Tên mặc định của PNG cho mỗi nút.
    /// Trả về rỗng nếu <paramref name="id"/> không phải là nút built-in.
    /// </summary>
    public static string GetDefaultPngForId(string id)
    {
        // Matching ignores case and surrounding spaces, so " Done " gives "btn_done.png", while
        // null, "quantity" or "photobox" give "".
        return (id ?? "").Trim().ToLowerInvariant() switch
        {
            "done"    => "btn_done.png",
            "retake"  => "btn_retake.png",
            "flip"    => "btn_flip.png",
            "print"   => "btn_print.png",
            "qr"      => "btn_qr.png",
            "filters" => "btn_filters.png",
            _         => ""
        };
    }

    /// <summary>
    /// Đảm bảo mọi nút built-in đều có CustomImagePath trỏ tới PNG bundle.
    /// Nếu người dùng đã đổi 1 nút sang custom upload (CustomImagePath non-empty
    /// trỏ tới file user) thì KHÔNG ghi đè.
    /// </summary>
    private void EnsureDefaultPngImages()
    {
        // Only blank paths are filled, so an image the user uploaded is kept.
        if (string.IsNullOrWhiteSpace(DoneButton.CustomImagePath))    DoneButton.CustomImagePath    = "btn_done.png";
        if (string.IsNullOrWhiteSpace(RetakeButton.CustomImagePath))   RetakeButton.CustomImagePath  = "btn_retake.png";
        if (string.IsNullOrWhiteSpace(FlipButton.CustomImagePath))     FlipButton.CustomImagePath     = "btn_flip.png";
        if (string.IsNullOrWhiteSpace(PrintButton.CustomImagePath))    PrintButton.CustomImagePath    = "btn_print.png";
        if (string.IsNullOrWhiteSpace(QrButton.CustomImagePath))       QrButton.CustomImagePath       = "btn_qr.png";
        if (string.IsNullOrWhiteSpace(FiltersStrip.CustomImagePath))   FiltersStrip.CustomImagePath   = "btn_filters.png";
    }

    /// <summary>
    /// Photo box on top, centred with a 160 margin on each side (160 + 1600 = 1760), and the six
    /// buttons in one row beneath it.
    /// </summary>
    public void ApplyPresetBottom()
    {
        // PhotoBox phía trên màn hình
        PhotoBox.X = 160; PhotoBox.Y = 46; PhotoBox.Width = 1600; PhotoBox.Height = 864;
        PhotoBox.IsVisible = true;
        // Thanh nút dưới
        RetakeButton.X    = 52;   RetakeButton.Y    = 944; RetakeButton.Width    = 286; RetakeButton.Height    = 86; RetakeButton.IsVisible    = true;
        FlipButton.X      = 358;  FlipButton.Y      = 944; FlipButton.Width      = 286; FlipButton.Height      = 86; FlipButton.IsVisible      = true;
        // The filters strip is taller (Y 940, height 94) but shares the row's centre line: 940 +
        // 47 = 987 = 944 + 43.
        FiltersStrip.X    = 664;  FiltersStrip.Y    = 940; FiltersStrip.Width    = 286; FiltersStrip.Height    = 94; FiltersStrip.IsVisible    = true;
        PrintButton.X     = 970;  PrintButton.Y     = 944; PrintButton.Width     = 286; PrintButton.Height     = 86; PrintButton.IsVisible     = true;
        QrButton.X        = 1276; QrButton.Y        = 944; QrButton.Width        = 286; QrButton.Height        = 86; QrButton.IsVisible        = true;
        DoneButton.X      = 1582; DoneButton.Y      = 944; DoneButton.Width      = 286; DoneButton.Height      = 86; DoneButton.IsVisible      = true;
        // Unlike ApplyPresetDefault, this preset hides the stepper without moving it and leaves
        // text colours and CustomButtons unchanged.
        QuantityStepper.IsVisible = false;

        // Runs after the geometry so that buttons with no image get the bundled PNG, while
        // uploaded images survive the preset.
        EnsureDefaultPngImages();
    }

    /// <summary>
    /// Rewrites every element, including image paths, so uploaded button images are replaced by the
    /// bundled PNGs and custom buttons are removed.
    /// </summary>
    public void ApplyPresetDefault()
    {
        PhotoBox.X = 56; PhotoBox.Y = 80; PhotoBox.Width = 1380; PhotoBox.Height = 920;
        PhotoBox.TextColor = "#6B7888";
        PhotoBox.IsVisible = true;

        DoneButton.X = 1468; DoneButton.Y = 54; DoneButton.Width = 408; DoneButton.Height = 122;
        DoneButton.TextColor = "#FFFFFF";
        DoneButton.IsVisible = true;
        DoneButton.CustomImagePath = "btn_done.png";

        // The buttons in the right column are stacked 150 apart: 236, 386, 536, 686, 836.
        RetakeButton.X = 1478; RetakeButton.Y = 236; RetakeButton.Width = 388; RetakeButton.Height = 116;
        RetakeButton.TextColor = "#FFFFFF";
        RetakeButton.IsVisible = true;
        RetakeButton.CustomImagePath = "btn_retake.png";

        FlipButton.X = 1478; FlipButton.Y = 386; FlipButton.Width = 388; FlipButton.Height = 116;
        FlipButton.TextColor = "#FFFFFF";
        FlipButton.IsVisible = true;
        FlipButton.CustomImagePath = "btn_flip.png";

        PrintButton.X = 1478; PrintButton.Y = 536; PrintButton.Width = 388; PrintButton.Height = 116;
        PrintButton.TextColor = "#FFFFFF";
        PrintButton.IsVisible = true;
        PrintButton.CustomImagePath = "btn_print.png";

        QrButton.X = 1478; QrButton.Y = 686; QrButton.Width = 388; QrButton.Height = 116;
        QrButton.TextColor = "#FFFFFF";
        QrButton.IsVisible = true;
        QrButton.CustomImagePath = "btn_qr.png";

        FiltersStrip.X = 1478; FiltersStrip.Y = 836; FiltersStrip.Width = 388; FiltersStrip.Height = 128;
        FiltersStrip.TextColor = "#FFFFFF";
        FiltersStrip.IsVisible = true;
        FiltersStrip.CustomImagePath = "btn_filters.png";

        // The stepper is placed on the print button's slot but kept hidden.
        QuantityStepper.X = 1478; QuantityStepper.Y = 536; QuantityStepper.Width = 388; QuantityStepper.Height = 116;
        QuantityStepper.TextColor = "#FFFFFF";
        QuantityStepper.IsVisible = false;

        CustomButtons.Clear();
    }

    /// <summary>
    /// Currently gives exactly the default arrangement.
    /// </summary>
    public void ApplyPresetRight()
    {
        ApplyPresetDefault();
    }

    /// <summary>
    /// Currently gives exactly the bottom-row arrangement.
    /// </summary>
    public void ApplyPresetSplit()
    {
        ApplyPresetBottom();
    }

    /// <summary>
    /// Copies values into this instance's existing element objects; a null source leaves everything
    /// unchanged.
    /// </summary>
    public void CopyFrom(SharingScreenLayout? other)
    {
        if (other == null) return;
        CanvasWidth = other.CanvasWidth;
        CanvasHeight = other.CanvasHeight;
        // A blank slot in the source does not erase the current slot.
        if (!string.IsNullOrWhiteSpace(other.ActivePresetSlot))
            ActivePresetSlot = other.ActivePresetSlot;
        CopyButton(other.PhotoBox,       PhotoBox);
        CopyButton(other.RetakeButton,   RetakeButton);
        CopyButton(other.QuantityStepper,QuantityStepper);
        CopyButton(other.PrintButton,    PrintButton);
        CopyButton(other.QrButton,       QrButton);
        CopyButton(other.DoneButton,     DoneButton);
        CopyButton(other.FlipButton,     FlipButton);
        CopyButton(other.FiltersStrip,   FiltersStrip);

        // Custom buttons are rebuilt as new copies, so later edits to the source's buttons do not
        // reach this layout.
        CustomButtons.Clear();
        if (other.CustomButtons != null)
        {
            foreach (SharingButtonConfig c in other.CustomButtons)
            {
                SharingButtonConfig b = new();
                CopyButton(c, b);
                CustomButtons.Add(b);
            }
        }
    }

    /// <summary>
    /// Copies every listed field, then signals the appearance change; if either side is null,
    /// nothing is copied.
    /// </summary>
    private static void CopyButton(SharingButtonConfig src, SharingButtonConfig dst)
    {
        if (src == null || dst == null) return;
        dst.Id = src.Id;
        dst.Label = src.Label;
        dst.X = src.X;
        dst.Y = src.Y;
        dst.Width = src.Width;
        dst.Height = src.Height;
        dst.Opacity = src.Opacity;
        dst.CustomImagePath = src.CustomImagePath;
        dst.IsVisible = src.IsVisible;
        dst.IsCustom = src.IsCustom;
        dst.ActionKind = src.ActionKind;
        dst.TextColor = src.TextColor;
        // Báo giao diện nút đã thay đổi
        dst.NotifyAppearanceChanged();
    }

    /// <summary>
    /// Trả về true nếu đường dẫn cũ (pre-2026-09-07) trỏ về PNG nút tròn legacy.
    /// Cho phép tự migrate user cũ lên bundle PNG vuông mà không cần thao tác gì thêm.
    /// </summary>
    public static bool IsLegacyCircularButton(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        // Only the file name is checked, in lower case, against fixed prefixes and fragments, so
        // the folder part of the path never affects the result.
        string name = Path.GetFileName(path).ToLowerInvariant();
        // Tên cũ chứa "20260907", bắt đầu bằng "circle_", chứa "round_"
        // hoặc chứa "<nút>_2026".
        return name.Contains("20260907")
            || name.StartsWith("circle_")
            || name.Contains("round_")
            || name.Contains("retake_2026")
            || name.Contains("print_2026")
            || name.Contains("qr_2026")
            || name.Contains("done_2026");
    }

    /// <summary>
    /// Creates the Config folder on every call, so even HasDefaultLayout creates the folder as a
    /// side effect.
    /// </summary>
    public static string GetDefaultLayoutFilePath()
    {
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LandaLor", "Config");
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, "default_sharing_layout.json");
    }

    public static bool HasDefaultLayout() => File.Exists(GetDefaultLayoutFilePath());

    /// <summary>
    /// Always returns a layout and may write the file on the way: it creates it when missing and
    /// rewrites it after an upgrade.
    /// </summary>
    public static SharingScreenLayout LoadDefaultLayout()
    {
        try
        {
            string filePath = GetDefaultLayoutFilePath();
            // First run: the default arrangement is saved, so every later call reads it from disk.
            if (!File.Exists(filePath))
            {
                SharingScreenLayout fresh = new();
                fresh.ApplyPresetDefault();
                SaveDefaultLayout(fresh);
                return fresh;
            }

            string json = File.ReadAllText(filePath);
            SharingScreenLayout? layout = JsonSerializer.Deserialize<SharingScreenLayout>(json);
            if (layout != null)
            {
                bool needsSave = false;

                // Migration path (pre-2026-09-07 PNG bundles):
                // 1) Nếu CustomImagePath hiện tại trỏ về PNG tròn legacy (DONE_2026...,
                //    RETAKE_2026...), reset về DefaultLayout vuông bundle. Người dùng có thể
                //    upload lại PNG tuỳ chỉnh bất cứ lúc nào qua editor — không ảnh hưởng.
                // 2) Nếu geometry là layout cũ (DoneButton thiếu hoặc rộng < 250,
                //    FiltersStrip rộng > 600 và X < 1000), ép lên preset.
                // 3) Ngược lại, nút nào chưa có CustomImagePath thì tự fill bundle PNG vuông.
                bool legacyGeometry = (layout.DoneButton    == null || layout.DoneButton.Width    < 250)
                                   || IsLegacyCircularButton(layout.DoneButton    ?.CustomImagePath)
                                   || IsLegacyCircularButton(layout.RetakeButton  ?.CustomImagePath)
                                   || IsLegacyCircularButton(layout.PrintButton   ?.CustomImagePath)
                                   || IsLegacyCircularButton(layout.QrButton      ?.CustomImagePath)
                                   || (layout.FiltersStrip  != null && (layout.FiltersStrip.Width > 600 && layout.FiltersStrip.X < 1000));

                // The saved geometry counts as old if any of these hold: Done is missing or
                // narrower than 250, Done, Retake, Print or QR uses an old image name, or the
                // filters strip is wider than 600 and has X below 1000. For example, a filters
                // strip 1600 wide at X 160 resets the whole layout; Flip's image is not checked.
                if (legacyGeometry)
                {
                    // Resetting discards the saved positions and uploaded images; the layout is
                    // saved so the next load goes through the other branch.
                    layout.ApplyPresetDefault();
                    needsSave = true;
                }
                else
                {
                    // Đảm bảo mọi nút built-in đều có CustomImagePath trỏ tới PNG bundle vuông mới.
                    if (string.IsNullOrWhiteSpace(layout.DoneButton.CustomImagePath))    { layout.DoneButton.CustomImagePath    = "btn_done.png";    needsSave = true; }
                    // needsSave becomes true only when a path was actually filled, so a layout
                    // that is already complete is not rewritten on every load.
                    if (layout.RetakeButton != null && string.IsNullOrWhiteSpace(layout.RetakeButton.CustomImagePath))   { layout.RetakeButton.CustomImagePath  = "btn_retake.png";  needsSave = true; }
                    if (layout.FlipButton != null && string.IsNullOrWhiteSpace(layout.FlipButton.CustomImagePath))     { layout.FlipButton.CustomImagePath     = "btn_flip.png";     needsSave = true; }
                    if (layout.PrintButton != null && string.IsNullOrWhiteSpace(layout.PrintButton.CustomImagePath))    { layout.PrintButton.CustomImagePath    = "btn_print.png";    needsSave = true; }
                    if (layout.QrButton != null && string.IsNullOrWhiteSpace(layout.QrButton.CustomImagePath))       { layout.QrButton.CustomImagePath       = "btn_qr.png";       needsSave = true; }
                    if (layout.FiltersStrip != null && string.IsNullOrWhiteSpace(layout.FiltersStrip.CustomImagePath))   { layout.FiltersStrip.CustomImagePath   = "btn_filters.png";  needsSave = true; }
                }

                if (needsSave) SaveDefaultLayout(layout);
                return layout;
            }
            // Reached when the file deserializes to null; the default returned here is not saved.
            SharingScreenLayout fallback = new();
            fallback.ApplyPresetDefault();
            return fallback;
        }
        catch
        {
            // Any read, parse or write failure lands here; the fresh instance already holds the
            // default geometry, and nothing is written.
            return new SharingScreenLayout();
        }
    }

    /// <summary>
    /// There is no catch here, so file-write exceptions reach the caller.
    /// </summary>
    public static void SaveDefaultLayout(SharingScreenLayout layout)
    {
        if (layout == null) return;
        string filePath = GetDefaultLayoutFilePath();
        JsonSerializerOptions options = new() { WriteIndented = true };
        string json = JsonSerializer.Serialize(layout, options);
        File.WriteAllText(filePath, json);
    }

    // ─────────────────────  Default Bundle (Layout + Bg + Blur)  ─────────
    // Một lần lưu là có hình dáng + hình nền + opacity + blur áp dụng cho
    // mọi event mới và cho event nào thiếu bản ghi.

    public static string GetDefaultBundleFilePath()
    {
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LandaLor", "Config");
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, "default_sharing_bundle.json");
    }

    /// <summary>
    /// Returns null both when the file is missing and when reading or parsing fails, and callers
    /// treat both the same way.
    /// </summary>
    public static SharingDefaultBundle? LoadDefaultBundle()
    {
        try
        {
            string filePath = GetDefaultBundleFilePath();
            if (!File.Exists(filePath)) return null;
            string json = File.ReadAllText(filePath);
            return JsonSerializer.Deserialize<SharingDefaultBundle>(json);
        }
        catch { return null; }
    }

    public static void SaveDefaultBundle(SharingDefaultBundle bundle)
    {
        if (bundle == null) return;
        // Đồng thời mirror layout vào default_sharing_layout.json cho backwards-compat.
        if (bundle.SharingLayout != null) SaveDefaultLayout(bundle.SharingLayout);
        // The layout copy is written before the bundle file, so if the bundle write fails, the
        // layout file still holds the new layout.
        string filePath = GetDefaultBundleFilePath();
        JsonSerializerOptions options = new() { WriteIndented = true };
        File.WriteAllText(filePath, JsonSerializer.Serialize(bundle, options));
    }

    /// <summary>
    /// The bundle wins when present; in that case the standalone layout file is not read, even if
    /// the bundle has no layout.
    /// </summary>
    public static void ApplyDefaultBundleToEvent(EventDefinition ev)
    {
        if (ev == null) return;
        SharingDefaultBundle? bundle = LoadDefaultBundle();
        if (bundle != null)
        {
            // With no layout in the bundle, the event's layout stays as it is, but the background
            // values below are still overwritten.
            if (bundle.SharingLayout != null)
            {
                ev.SharingLayout ??= new SharingScreenLayout();
                ev.SharingLayout.CopyFrom(bundle.SharingLayout);
            }
            // A null path is stored as an empty string on the event.
            ev.SharingBackgroundPath                = bundle.SharingBackgroundPath ?? "";
            ev.SharingBackgroundBlur                = bundle.SharingBackgroundBlur;
            // An opacity of zero or below falls back to 100, so 0 becomes 100 while 45 stays 45;
            // the template-selection opacity follows the same rule.
            ev.SharingBackgroundOpacity             = bundle.SharingBackgroundOpacity > 0 ? bundle.SharingBackgroundOpacity : 100;
            ev.TemplateSelectionBackgroundPath      = bundle.TemplateSelectionBackgroundPath ?? "";
            ev.TemplateSelectionBackgroundBlur      = bundle.TemplateSelectionBackgroundBlur;
            ev.TemplateSelectionBackgroundOpacity   = bundle.TemplateSelectionBackgroundOpacity > 0 ? bundle.TemplateSelectionBackgroundOpacity : 100;
            return;
        }
        // Fallback: chỉ có layout cũ, không có bundle.
        SharingScreenLayout? layoutOnly = LoadDefaultLayout();
        // LoadDefaultLayout always returns a layout, so in practice this copy always runs, and it
        // may create the layout file first.
        if (layoutOnly != null)
        {
            ev.SharingLayout ??= new SharingScreenLayout();
            ev.SharingLayout.CopyFrom(layoutOnly);
        }
    }
}

/// <summary>
/// Bản ghi mặc định gồm layout màn hình Share, hình nền, opacity và blur.
/// </summary>
public sealed class SharingDefaultBundle
{
    /// <summary>
    /// Null means applying the bundle leaves the event's layout untouched.
    /// </summary>
    public SharingScreenLayout? SharingLayout { get; set; }
    public double SharingBackgroundBlur { get; set; }
    public double TemplateSelectionBackgroundBlur { get; set; }
    public long UpdatedAtUtc { get; set; }
    public string SharingBackgroundPath { get; set; } = "";
    /// <summary>
    /// Starts at 100, the same value ApplyDefaultBundleToEvent uses when a stored opacity is not
    /// positive.
    /// </summary>
    public double SharingBackgroundOpacity { get; set; } = 100;
    public string TemplateSelectionBackgroundPath { get; set; } = "";
    public double TemplateSelectionBackgroundOpacity { get; set; } = 100;
}
