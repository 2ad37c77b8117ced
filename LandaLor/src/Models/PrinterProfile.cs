/*
 * Keeps one printer's settings as a bindable object: the Windows printer chosen, its role, paper
 * options, print alignment and colour correction, each stored through SetProperty so bound views
 * update. Assigning the Windows printer name runs RefreshDriverPaperInfo, which reads the driver's
 * default page, picks A4, A5, 2x6 strip or 4x6, and writes a shared block of detected-paper fields
 * in one pass before raising change events for all of them. Those fields are [JsonIgnore] and are
 * rebuilt from the driver rather than saved; their getters run the refresh themselves while the
 * display text is still empty.
 */
using System;
using System.Drawing.Printing;
using System.Linq;
using System.Text.Json.Serialization;
using LandaLor.Services;

namespace LandaLor.Models;

public sealed class PrinterProfile : NotifyBase
{
    private string _id = "";
    private string _name = "";
    private string _windowsPrinterName = "";
    private string _role = "";
    /// <summary>
    /// Written by RefreshDriverPaperInfo as well as by PaperSize, so a driver read replaces
    /// whatever value was saved.
    /// </summary>
    private string _paperSize = "6x4";
    private int _dpi = 600;
    private bool _borderless = true;
    private bool _twoInchCut = true;
    private string _notes = "";

    /// <summary>
    /// AlignmentScale clamps this to 50 to 150 percent; 100 is the size the summary text calls
    /// standard.
    /// </summary>
    private double _alignmentScale = 100.0;         // In Kích cỡ (%)
    private double _alignmentOffsetX = 0.0;         // Hiệu chỉnh lệch bù ngang chi tiết (-100 đến 100)
    private double _alignmentOffsetY = 0.0;         // Hiệu chỉnh lệch bù dọc chi tiết (-100 đến 100)

    /// <summary>
    /// Each colour setter clamps to the range in its comment; these starting values are the ones
    /// ResetColorAdjustments restores.
    /// </summary>
    private double _colorTemperature = 0.0;        // Ấm / Lạnh (-50 đến 50)
    private double _colorBrightness = 0.0;          // Sáng tối (-50 đến 50)
    private double _colorContrast = 0.0;            // Tương phản (-50 đến 50)
    private double _colorSaturation = 0.0;          // Màu bão hòa (-50 đến 50)
    private double _colorTint = 0.0;                // Sắc tố xanh / đỏ (-50 đến 50)
    private double _colorGamma = 1.0;               // Gamma tổng thể (0.5 đến 2.0)

    /// <summary>
    /// Detected-paper block, filled only by RefreshDriverPaperInfo and never saved. An empty
    /// _detectedPaperDisplay marks it as not yet filled, which the getters below use to trigger a
    /// refresh. The starting diagram sizes equal the 4x6 landscape case.
    /// </summary>
    private string _detectedPaperName = "";
    private string _detectedPaperOrientation = "";
    private string _detectedPaperDisplay = "";
    private string _detectedPaperShortName = "";
    private bool _isPaperLandscape = true;
    private double _paperAspectWidth = 300.0;
    private double _paperAspectHeight = 200.0;
    private double _photoAspectWidth = 260.0;
    private double _photoAspectHeight = 173.0;
    /// <summary>
    /// In every branch below the centre is half the photo size, e.g. a 260 x 173 photo gives 130,
    /// 86.5.
    /// </summary>
    private double _photoCenterX = 130.0;
    private double _photoCenterY = 86.5;

    public bool IcmDisabled
    {
        get => _icmDisabled;
        set => SetProperty(ref _icmDisabled, value, nameof(IcmDisabled));
    }
    private bool _icmDisabled = false;

    public string Id
    {
        get => _id;
        set => SetProperty(ref _id, value ?? "");
    }

    public string Name
    {
        get => _name;
        set => SetProperty(ref _name, value ?? "");
    }

    public string WindowsPrinterName
    {
        get => _windowsPrinterName;
        set
        {
            // Only a real change re-reads the driver, since SetProperty's true result gates both
            // the dependent notifications and RefreshDriverPaperInfo. Null becomes empty, which
            // makes IsConfigured false and sends the refresh to its fallback. The refresh reads
            // Role and Id; a later Role change re-runs it, while Id should be assigned before this
            // property, and when loaded from JSON the order of properties in the data decides this.
            if (SetProperty(ref _windowsPrinterName, value ?? ""))
            {
                OnPropertyChanged(nameof(IsConfigured));
                OnPropertyChanged(nameof(DisplayName));
                OnPropertyChanged(nameof(StatusDisplay));
                RefreshDriverPaperInfo();
            }
        }
    }

    public string Role
    {
        get => _role;
        set
        {
            if (SetProperty(ref _role, value ?? "") && !string.IsNullOrEmpty(_detectedPaperDisplay))
            {
                RefreshDriverPaperInfo();
            }
        }
    }

    public string PaperSize
    {
        // Reads and writes both fold 4x6 (any case) and null into 6x4, so this property never
        // reports 4x6 even after a portrait refresh stores it; the orientation is then carried
        // only by IsPaperLandscape.
        get => string.Equals(_paperSize, "4x6", StringComparison.OrdinalIgnoreCase) ? "6x4" : _paperSize;
        set
        {
            var size = string.Equals(value, "4x6", StringComparison.OrdinalIgnoreCase) ? "6x4" : (value ?? "6x4");
            SetProperty(ref _paperSize, size);
        }
    }

    public int Dpi
    {
        get => _dpi;
        set => SetProperty(ref _dpi, value);
    }

    public bool Borderless
    {
        get => _borderless;
        set => SetProperty(ref _borderless, value);
    }

    public bool TwoInchCut
    {
        get => _twoInchCut;
        set => SetProperty(ref _twoInchCut, value);
    }

    public string Notes
    {
        get => _notes;
        set => SetProperty(ref _notes, value ?? "");
    }

    public double AlignmentScale
    {
        get => _alignmentScale;
        set
        {
            // The value is clamped before storing, so 200 is stored as 150 and 20 as 50; the
            // integer, summary and preview mirrors are notified only when SetProperty returns
            // true.
            if (SetProperty(ref _alignmentScale, Math.Clamp(value, 50.0, 150.0)))
            {
                OnPropertyChanged(nameof(AlignmentScaleInt));
                OnPropertyChanged(nameof(AlignmentScaleSummary));
                OnPropertyChanged(nameof(PreviewScale));
            }
        }
    }

    public int AlignmentScaleInt
    {
        // Math.Round rounds halves to even, so 100.5 reads as 100 and the summary shows the
        // standard size; writing an int goes back through AlignmentScale and its clamp.
        get => (int)Math.Round(AlignmentScale);
        set => AlignmentScale = value;
    }

    public double AlignmentOffsetX
    {
        get => _alignmentOffsetX;
        set
        {
            // Same pattern as AlignmentScale: clamp, then notify the rounded value, the direction
            // text and the preview offset.
            if (SetProperty(ref _alignmentOffsetX, Math.Clamp(value, -100.0, 100.0)))
            {
                OnPropertyChanged(nameof(AlignmentOffsetXInt));
                OnPropertyChanged(nameof(AlignmentOffsetXDirection));
                OnPropertyChanged(nameof(PreviewOffsetX));
            }
        }
    }

    public int AlignmentOffsetXInt
    {
        get => (int)Math.Round(AlignmentOffsetX);
        set => AlignmentOffsetX = value;
    }

    public double AlignmentOffsetY
    {
        get => _alignmentOffsetY;
        set
        {
            if (SetProperty(ref _alignmentOffsetY, Math.Clamp(value, -100.0, 100.0)))
            {
                OnPropertyChanged(nameof(AlignmentOffsetYInt));
                OnPropertyChanged(nameof(AlignmentOffsetYDirection));
                OnPropertyChanged(nameof(PreviewOffsetY));
            }
        }
    }

    public int AlignmentOffsetYInt
    {
        get => (int)Math.Round(AlignmentOffsetY);
        set => AlignmentOffsetY = value;
    }

    // Hướng đẩy cực kỳ rõ rệt cho X
    public string AlignmentOffsetXDirection
    {
        get
        {
            // Uses the rounded value, so 0.4 reads as centred; a negative value carries its own
            // minus sign, so -12 prints as (-12 px), while +12 needs the explicit plus in the
            // format.
            int val = AlignmentOffsetXInt;
            if (val > 0) return $"Đang dịch sang PHẢI (+{val} px)";
            if (val < 0) return $"Đang dịch sang TRÁI ({val} px)";
            return "Chuẩn chính giữa (0 px)";
        }
    }

    // Hướng đẩy cực kỳ rõ rệt cho Y
    public string AlignmentOffsetYDirection
    {
        get
        {
            int val = AlignmentOffsetYInt;
            if (val > 0) return $"Đang dịch XUỐNG DƯỚI (+{val} px)";
            if (val < 0) return $"Đang dịch LÊN TRÊN ({val} px)";
            return "Chuẩn chính giữa (0 px)";
        }
    }

    // Hiển thị công cụ kích cỡ
    public string AlignmentScaleSummary
    {
        get
        {
            // Shows the difference from 100 percent: 120 gives +20, and 85 gives -15 with the sign
            // coming from the subtraction.
            int val = AlignmentScaleInt;
            if (val > 100) return $"Phóng to tràn viền (+{val - 100}%)";
            if (val < 100) return $"Thu nhỏ lọt lòng ({val - 100}%)";
            return "Kích thước chuẩn (100%)";
        }
    }

    /// <summary>
    /// The offsets are scaled down for the on-screen preview: an offset of 40 moves a landscape
    /// preview 14 units and a portrait one 10. Reading IsPaperLandscape can trigger the paper
    /// refresh, and NotifyPaperProps re-raises both offsets because the factor changes with
    /// orientation.
    /// </summary>
    public double PreviewOffsetX => AlignmentOffsetX * (IsPaperLandscape ? 0.35 : 0.25);
    public double PreviewOffsetY => AlignmentOffsetY * (IsPaperLandscape ? 0.35 : 0.25);
    /// <summary>
    /// Turns the percentage into a factor, so 120 gives 1.2, bounded to the same 0.5 to 1.5 as the
    /// setter's clamp.
    /// </summary>
    public double PreviewScale => Math.Max(0.5, Math.Min(1.5, AlignmentScale / 100.0));

    /// <summary>
    /// Re-derives the detected-paper block from the printer driver. A blank name, a printer name
    /// PrinterSettings does not accept (IsValid false) or any exception skips to the role-based
    /// default at the end. Each driver branch writes the whole block, notifies and returns, so
    /// exactly one layout is applied per call.
    /// </summary>
    public void RefreshDriverPaperInfo()
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(WindowsPrinterName))
            {
                var resolvedName = PrinterService.ResolveExactPrinterName(WindowsPrinterName) ?? WindowsPrinterName;
                var settings = new PrinterSettings { PrinterName = resolvedName };
                if (settings.IsValid)
                {
                    // PaperSize.Width and Height in System.Drawing.Printing are in hundredths of
                    // an inch.
                    var page = settings.DefaultPageSettings;
                    var size = page.PaperSize;
                    bool isLand = page.Landscape;

                    var paperName = size?.PaperName ?? "";
                    int width = size?.Width ?? 0;
                    int height = size?.Height ?? 0;

                    // Some drivers report a zero size, and a size is then guessed from the paper
                    // name; a name containing A4 gives 827 x 1169, i.e. 8.27 x 11.69 inches. These
                    // numbers only feed isPaperLand.
                    if (width <= 0 || height <= 0)
                    {
                        if (paperName.Contains("A4", StringComparison.OrdinalIgnoreCase))
                        {
                            width = 827; height = 1169; // inch scale
                        }
                        else if (paperName.Contains("A5", StringComparison.OrdinalIgnoreCase))
                        {
                            width = 583; height = 827;
                        }
                        else
                        {
                            width = 600; height = 400; // Default 6x4
                        }
                    }

                    // Orientation rule for the 4x6 case only: landscape if the driver says so or
                    // the page is wider than tall, so 600 x 400 counts as landscape even with
                    // Landscape false. The A4 and A5 branches use the driver flag alone.
                    bool isPaperLand = isLand || (width > height);
                    string lowerName = paperName.ToLowerInvariant();

                    // Checks run in a fixed order (A4, A5, strip, then 4x6), so a name matching
                    // several takes the first. Role must equal Secondary exactly, case-sensitive;
                    // such a printer is also treated as A4 when its paper name contains epson or
                    // its printer name contains 8050.
                    if (lowerName.Contains("a4") || 
                        (size != null && size.Kind == PaperKind.A4) ||
                        (Role == "Secondary" && (lowerName.Contains("epson") || WindowsPrinterName.Contains("8050", StringComparison.OrdinalIgnoreCase))))
                    {
                        // Fields are written directly, bypassing SetProperty, and announced
                        // together by NotifyPaperProps; a bare field write without that call would
                        // leave bound views showing old values.
                        _paperSize = "A4";
                        _isPaperLandscape = isLand;
                        _detectedPaperName = "Khổ A4 (21 x 29.7 cm)";
                        _detectedPaperOrientation = _isPaperLandscape ? "Ngang" : "Dọc";
                        _detectedPaperShortName = _isPaperLandscape ? "Giấy A4 ngang" : "Giấy A4 dọc";
                        _detectedPaperDisplay = _detectedPaperName + " · " + _detectedPaperOrientation;

                        if (_isPaperLandscape)
                        {
                            _paperAspectWidth = 297.0;
                            _paperAspectHeight = 210.0;
                            _photoAspectWidth = 257.0;
                            _photoAspectHeight = 180.0;
                            _photoCenterX = 128.5;
                            _photoCenterY = 90.0;
                        }
                        else
                        {
                            _paperAspectWidth = 210.0;
                            _paperAspectHeight = 297.0;
                            _photoAspectWidth = 180.0;
                            _photoAspectHeight = 257.0;
                            _photoCenterX = 90.0;
                            _photoCenterY = 128.5;
                        }

                        NotifyPaperProps();
                        return;
                    }
                    else if (lowerName.Contains("a5") || (size != null && size.Kind == PaperKind.A5))
                    {
                        _paperSize = "A5";
                        _isPaperLandscape = isLand;
                        _detectedPaperName = "Khổ A5 (14.8 x 21 cm)";
                        _detectedPaperOrientation = _isPaperLandscape ? "Ngang" : "Dọc";
                        _detectedPaperShortName = _isPaperLandscape ? "Giấy A5 ngang" : "Giấy A5 dọc";
                        _detectedPaperDisplay = _detectedPaperName + " · " + _detectedPaperOrientation;

                        if (_isPaperLandscape)
                        {
                            _paperAspectWidth = 290.0;
                            _paperAspectHeight = 205.0;
                            _photoAspectWidth = 250.0;
                            _photoAspectHeight = 175.0;
                            _photoCenterX = 125.0;
                            _photoCenterY = 87.5;
                        }
                        else
                        {
                            _paperAspectWidth = 205.0;
                            _paperAspectHeight = 290.0;
                            _photoAspectWidth = 175.0;
                            _photoAspectHeight = 250.0;
                            _photoCenterX = 87.5;
                            _photoCenterY = 125.0;
                        }

                        NotifyPaperProps();
                        return;
                    }
                    else if (lowerName.Contains("2x6") || lowerName.Contains("strip") || lowerName.Contains("2inch") || lowerName.Contains("x 2") || lowerName.Contains("x2"))
                    {
                        _paperSize = "2x6";
                        _isPaperLandscape = false;
                        _detectedPaperName = "Dải Strip 2x6 (5 x 15 cm)";
                        _detectedPaperOrientation = "Dọc";
                        _detectedPaperShortName = "Dải 2x6 strip";
                        _detectedPaperDisplay = _detectedPaperName + " · " + _detectedPaperOrientation + " (2 dải cắt đôi)";
                        _paperAspectWidth = 140.0;
                        _paperAspectHeight = 280.0;
                        _photoAspectWidth = 120.0;
                        _photoAspectHeight = 250.0;
                        _photoCenterX = 60.0;
                        _photoCenterY = 125.0;

                        NotifyPaperProps();
                        return;
                    }
                    else
                    {
                        // Any paper name not matched above is drawn as 4x6, with orientation taken
                        // from isPaperLand.
                        _isPaperLandscape = isPaperLand;
                        _paperSize = _isPaperLandscape ? "6x4" : "4x6";
                        _detectedPaperName = "Ảnh 4x6 inch (10 x 15 cm)";
                        _detectedPaperOrientation = _isPaperLandscape ? "Ngang" : "Dọc";
                        _detectedPaperShortName = _isPaperLandscape ? "Giấy 4x6 ngang" : "Giấy 4x6 dọc";
                        _detectedPaperDisplay = _detectedPaperName + " · " + _detectedPaperOrientation;

                        if (_isPaperLandscape)
                        {
                            _paperAspectWidth = 300.0;
                            _paperAspectHeight = 200.0;
                            _photoAspectWidth = 260.0;
                            _photoAspectHeight = 173.0;
                            _photoCenterX = 130.0;
                            _photoCenterY = 86.5;
                        }
                        else
                        {
                            _paperAspectWidth = 200.0;
                            _paperAspectHeight = 300.0;
                            _photoAspectWidth = 173.0;
                            _photoAspectHeight = 260.0;
                            _photoCenterX = 86.5;
                            _photoCenterY = 130.0;
                        }

                        NotifyPaperProps();
                        return;
                    }
                }
            }
        }
        catch
        {
            // Fallback below
        }

        // Nếu đang là máy in Phụ (Secondary) và không tìm thấy máy in Windows đã nối, mặc định là khổ giấy A4
        if (Role == "Secondary" || Id.Contains("secondary", StringComparison.OrdinalIgnoreCase))
        {
            // Reached when no printer is set, the name is not valid, or the driver read threw. The
            // Id check is a case-insensitive substring test, so an Id such as printer-Secondary-2
            // also selects A4 portrait.
            _paperSize = "A4";
            _isPaperLandscape = false;
            _detectedPaperName = "Khổ A4 (21 x 29.7 cm)";
            _detectedPaperOrientation = "Dọc";
            _detectedPaperShortName = "Giấy A4 dọc";
            _detectedPaperDisplay = "Khổ A4 (21 x 29.7 cm) · Dọc";
            _paperAspectWidth = 210.0;
            _paperAspectHeight = 297.0;
            _photoAspectWidth = 180.0;
            _photoAspectHeight = 257.0;
            _photoCenterX = 90.0;
            _photoCenterY = 128.5;
        }
        else
        {
            // Fallback hoàn toàn an toàn cho máy in chính: mặc định giấy 6x4 Ngang
            _paperSize = "6x4";
            // These values equal the field initialisers, so an unconfigured primary printer looks
            // the same before and after its first refresh.
            _isPaperLandscape = true;
            _detectedPaperName = "Ảnh 4x6 inch (10 x 15 cm)";
            _detectedPaperOrientation = "Ngang";
            _detectedPaperShortName = "Giấy 4x6 ngang";
            _detectedPaperDisplay = "Ảnh 4x6 inch (10 x 15 cm) · Ngang";
            _paperAspectWidth = 300.0;
            _paperAspectHeight = 200.0;
            _photoAspectWidth = 260.0;
            _photoAspectHeight = 173.0;
            _photoCenterX = 130.0;
            _photoCenterY = 86.5;
        }

        NotifyPaperProps();
    }

    /// <summary>
    /// Raises change events for every property that reads the detected-paper block, plus PaperSize
    /// and the preview offsets, which depend on orientation. Bindings that re-read these getters
    /// find the display text already filled, so no nested refresh follows.
    /// </summary>
    private void NotifyPaperProps()
    {
        OnPropertyChanged(nameof(DetectedPaperDisplay));
        OnPropertyChanged(nameof(DetectedPaperShortName));
        OnPropertyChanged(nameof(DetectedPaperDiagramTitle));
        OnPropertyChanged(nameof(IsPaperLandscape));
        OnPropertyChanged(nameof(PaperDiagramWidth));
        OnPropertyChanged(nameof(PaperDiagramHeight));
        OnPropertyChanged(nameof(PhotoAspectWidth));
        OnPropertyChanged(nameof(PhotoAspectHeight));
        OnPropertyChanged(nameof(PhotoCenterX));
        OnPropertyChanged(nameof(PhotoCenterY));
        OnPropertyChanged(nameof(PreviewOffsetX));
        OnPropertyChanged(nameof(PreviewOffsetY));
        OnPropertyChanged(nameof(PaperSize));
    }

    [JsonIgnore]
    public string DetectedPaperDisplay
    {
        get
        {
            // Lazy first fill: while the display text is empty, reading this property runs the
            // driver refresh, so the first binding pays for the printer query. Every refresh path
            // sets the text, so later refreshes come only from a printer-name change or an
            // explicit call.
            if (string.IsNullOrEmpty(_detectedPaperDisplay)) RefreshDriverPaperInfo();
            return _detectedPaperDisplay;
        }
    }

    [JsonIgnore]
    public string DetectedPaperShortName
    {
        get
        {
            // Checks the short name rather than the display text; both are always set together, so
            // the effect is the same.
            if (string.IsNullOrEmpty(_detectedPaperShortName)) RefreshDriverPaperInfo();
            return _detectedPaperShortName;
        }
    }

    [JsonIgnore]
    public string DetectedPaperDiagramTitle
    {
        get
        {
            if (string.IsNullOrEmpty(_detectedPaperDisplay)) RefreshDriverPaperInfo();
            return "Sơ đồ khổ giấy in " + _detectedPaperShortName + " (Driver)";
        }
    }

    [JsonIgnore]
    public bool IsPaperLandscape
    {
        get
        {
            if (string.IsNullOrEmpty(_detectedPaperDisplay)) RefreshDriverPaperInfo();
            return _isPaperLandscape;
        }
    }

    [JsonIgnore]
    public double PaperDiagramWidth
    {
        get
        {
            if (string.IsNullOrEmpty(_detectedPaperDisplay)) RefreshDriverPaperInfo();
            return _paperAspectWidth;
        }
    }

    [JsonIgnore]
    public double PaperDiagramHeight
    {
        get
        {
            if (string.IsNullOrEmpty(_detectedPaperDisplay)) RefreshDriverPaperInfo();
            return _paperAspectHeight;
        }
    }

    [JsonIgnore]
    public double PhotoAspectWidth
    {
        get
        {
            if (string.IsNullOrEmpty(_detectedPaperDisplay)) RefreshDriverPaperInfo();
            return _photoAspectWidth;
        }
    }

    [JsonIgnore]
    public double PhotoAspectHeight
    {
        get
        {
            if (string.IsNullOrEmpty(_detectedPaperDisplay)) RefreshDriverPaperInfo();
            return _photoAspectHeight;
        }
    }

    [JsonIgnore]
    public double PhotoCenterX
    {
        get
        {
            if (string.IsNullOrEmpty(_detectedPaperDisplay)) RefreshDriverPaperInfo();
            return _photoCenterX;
        }
    }

    [JsonIgnore]
    public double PhotoCenterY
    {
        get
        {
            if (string.IsNullOrEmpty(_detectedPaperDisplay)) RefreshDriverPaperInfo();
            return _photoCenterY;
        }
    }

    public double ColorTint
    {
        get => _colorTint;
        // The colour setters only clamp and store; no computed property here depends on them, so
        // they raise no extra events.
        set => SetProperty(ref _colorTint, Math.Clamp(value, -50.0, 50.0));
    }

    public double ColorTemperature
    {
        get => _colorTemperature;
        set => SetProperty(ref _colorTemperature, Math.Clamp(value, -50.0, 50.0));
    }

    public double ColorBrightness
    {
        get => _colorBrightness;
        set => SetProperty(ref _colorBrightness, Math.Clamp(value, -50.0, 50.0));
    }

    public double ColorContrast
    {
        get => _colorContrast;
        set => SetProperty(ref _colorContrast, Math.Clamp(value, -50.0, 50.0));
    }

    public double ColorSaturation
    {
        get => _colorSaturation;
        set => SetProperty(ref _colorSaturation, Math.Clamp(value, -50.0, 50.0));
    }

    public double ColorGamma
    {
        get => _colorGamma;
        set => SetProperty(ref _colorGamma, Math.Clamp(value, 0.5, 2.0));
    }

    public void ResetColorAdjustments()
    {
        // Goes through the setters, so each value is clamped like user input and raises its own
        // change event when it differs.
        ColorTint = 0.0;
        ColorTemperature = 0.0;
        ColorBrightness = 0.0;
        ColorContrast = 0.0;
        ColorSaturation = 0.0;
        ColorGamma = 1.0;
    }

    [JsonIgnore]
    public bool IsConfigured => !string.IsNullOrWhiteSpace(WindowsPrinterName);

    [JsonIgnore]
    public string DisplayName => IsConfigured ? WindowsPrinterName : "Chưa cấu hình máy in";

    [JsonIgnore]
    public string StatusDisplay => IsConfigured ? "Đã kết nối" : "Chưa chọn máy in";

    public override string ToString()
    {
        // Name Main with printer P gives Main (P); without a printer name only Name is shown.
        return !string.IsNullOrWhiteSpace(WindowsPrinterName) ? $"{Name} ({WindowsPrinterName})" : Name;
    }
}
