/*
 * Holds one preset's parsed color adjustments as plain settable properties, so System.Text.Json
 * can store and reload it. Two JsonIgnore properties cache derived lookup data that is never
 * serialized. InvalidateLutCache must be called after adjustments change, or the stale cached
 * tables stay attached to the profile.
 */
using System.Text.Json.Serialization;
using System.Windows.Media.Imaging;

namespace LandaLor.Services.Xmp;

public sealed class XmpProfile
{
    public string Name { get; set; } = "Preset XMP";
    public int FormatVersion { get; set; } = 2;

    public double Exposure { get; set; }
    public double Contrast { get; set; }
    public double Highlights { get; set; }
    public double Shadows { get; set; }
    public double Whites { get; set; }
    public double Blacks { get; set; }

    public double Clarity { get; set; }
    public double Texture { get; set; }
    public double Dehaze { get; set; }
    public double Vibrance { get; set; }
    public double Saturation { get; set; }

    public double Temperature { get; set; }
    public double Tint { get; set; }
    public string WhiteBalance { get; set; } = "";
    public bool IsIncrementalWhiteBalance { get; set; } = true;

    /// <summary>Parametric curve thresholds (0..100)
    /// </summary>
    public double ParametricShadowSplit { get; set; } = 25.0;
    public double ParametricMidtoneSplit { get; set; } = 50.0;
    public double ParametricHighlightSplit { get; set; } = 75.0;

    public double ParametricShadows { get; set; }
    public double ParametricDarks { get; set; }
    public double ParametricLights { get; set; }
    public double ParametricHighlights { get; set; }

    /// <summary>
    /// Null when the preset defines no such curve; both the byte and float forms are optional and
    /// independent.
    /// </summary>
    public byte[]? RgbCurveLut { get; set; }
    public byte[]? RedCurveLut { get; set; }
    public byte[]? GreenCurveLut { get; set; }
    public byte[]? BlueCurveLut { get; set; }

    public float[]? RgbCurveFloat { get; set; }
    public float[]? RedCurveFloat { get; set; }
    public float[]? GreenCurveFloat { get; set; }
    public float[]? BlueCurveFloat { get; set; }

    public double ShadowTint { get; set; }

    public double RedHue { get; set; }
    public double RedSaturation { get; set; }
    public double GreenHue { get; set; }
    public double GreenSaturation { get; set; }
    public double BlueHue { get; set; }
    public double BlueSaturation { get; set; }

    /// <summary>
    /// Eight slots each, indexed in the GrayMixer color order below, and zero-filled so a preset
    /// without HSL data shifts nothing.
    /// </summary>
    public double[] HueShift { get; set; } = new double[8];
    public double[] SatShift { get; set; } = new double[8];
    public double[] LumShift { get; set; } = new double[8];

    public double ShadowHue { get; set; }
    public double ShadowSat { get; set; }
    public double ShadowLum { get; set; }
    public double MidtoneHue { get; set; }
    public double MidtoneSat { get; set; }
    public double MidtoneLum { get; set; }
    public double HighlightHue { get; set; }
    public double HighlightSat { get; set; }
    public double HighlightLum { get; set; }
    public double GlobalHue { get; set; }
    public double GlobalSat { get; set; }
    public double GlobalLum { get; set; }
    public double SplitToningBalance { get; set; }
    public double ColorGradeBlending { get; set; } = 50.0;

    public bool ConvertToGrayscale { get; set; }

    /// <summary>8 values: Red, Orange, Yellow, Green, Aqua, Blue, Purple, Magenta
    /// </summary>
    public double[] GrayMixer { get; set; } = new double[8];

    public double VignetteAmount { get; set; }
    public double VignetteMidpoint { get; set; } = 50.0;
    public double VignetteFeather { get; set; } = 50.0;

    public string DetectedFeatureSummary { get; set; } = "";
    public bool HasUnsupportedMasks { get; set; }

    /// <summary>
    /// Excluded from JSON, so a reloaded profile always starts with no compiled table.
    /// </summary>
    [JsonIgnore]
    internal float[]? CompiledLut3D { get; set; }

    [JsonIgnore]
    internal BitmapSource? CachedGpuLutStrip { get; set; }

    /// <summary>
    /// Clears both caches together, so the table and the strip built from it are never left out of
    /// step.
    /// </summary>
    public void InvalidateLutCache()
    {
        CompiledLut3D = null;
        CachedGpuLutStrip = null;
    }

    /// <summary>
    /// The fixed label is the same one the upload path uses, so an empty detection result still
    /// produces a non-empty summary.
    /// </summary>
    public string BuildFeatureSummary()
    {
        if (!string.IsNullOrWhiteSpace(DetectedFeatureSummary))
            return DetectedFeatureSummary;
        return "Lightroom .XMP";
    }
}
