/*
 * Turns a Camera Raw settings XMP document into an XmpProfile and renders that profile onto WPF
 * bitmaps. ParseXmpFile checks the size and hands the text to ParseXmpXml. That method loads the
 * XML with DTDs prohibited, reads each crs setting from the first rdf:Description that carries it,
 * clamps it, and turns point curves into 256-entry tables. It ends by compiling a 33×33×33 RGB
 * lookup table onto the profile. Apply and GetGpuLutStrip both go through EnsureCompiledLut3D, so
 * the table is built once per profile and reused. Apply samples it per pixel, adds a vignette and
 * blends the result with the original by strength.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml;
using System.Xml.Linq;

namespace LandaLor.Services.Xmp
{
    /// <summary>
    /// Every member is static, and the only class-level state is the read-only tables below.
    /// Callers share nothing else except the profile they pass in, which carries the compiled table
    /// and the strip cache.
    /// </summary>
    public static class XmpPresetService
    {
        /// <summary>
        /// Byte cap for a preset file, 2 × 1024 × 1024. ParseXmpXml reuses the same number as a
        /// character cap on the text.
        /// </summary>
        public const long MaxXmpFileBytes = 2097152;
        /// <summary>
        /// Grid points per axis of the 3D table. The flat table holds 33 × 33 × 33 × 3 = 107811
        /// floats, ordered blue-major, then green, then red, with three channels per entry.
        /// </summary>
        public const int LutSize = 33;
        /// <summary>
        /// Highest grid index, LutSize − 1. Apply uses it to stop the upper interpolation corner
        /// from running past the last cell.
        /// </summary>
        private const int LutMaxIdx = 32;

        /// <summary>
        /// Keeps one core out of the row workers used by Apply. Math.Max still leaves one worker on
        /// a single-core machine.
        /// </summary>
        private static readonly ParallelOptions Workers = new ParallelOptions
        {
            MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount - 1)
        };

        /// <summary>
        /// Hue positions in degrees for the eight HSL channels, in the same order as colorNames in
        /// ParseXmpXml: index 0 is red at 0° and index 7 is magenta at 325°. Interpolate8Channel
        /// blends neighbouring anchors and wraps from 325° back to red at 360°.
        /// </summary>
        private static readonly float[] HslAnchors = { 0f, 30f, 60f, 120f, 180f, 225f, 275f, 325f };
        /// <summary>
        /// Linear-light value for each 8-bit sRGB code, computed once when the type loads.
        /// </summary>
        private static readonly float[] SrgbToLinear256 = BuildSrgbToLinear256();

        private static float[] BuildSrgbToLinear256()
        {
            float[] t = new float[256];
            for (int i = 0; i < 256; i++)
            {
                // Index i maps to code i/255. For example, 128 → 0.502 → about 0.216 linear.
                t[i] = SrgbToLinear(i / 255f);
            }
            return t;
        }

        /// <summary>
        /// sRGB decoding, with a linear segment up to 0.04045 and a 2.4 power above it. The clamp
        /// keeps the power from ever seeing a negative base.
        /// </summary>
        private static float SrgbToLinear(float c)
        {
            c = Math.Clamp(c, 0f, 1f);
            return c <= 0.04045f ? c / 12.92f : MathF.Pow((c + 0.055f) / 1.055f, 2.4f);
        }

        /// <summary>
        /// Inverse of SrgbToLinear. Values pushed past 1 by exposure or white balance are clamped
        /// here, so anything brighter than white encodes as 1.
        /// </summary>
        private static float LinearToSrgb(float c)
        {
            c = Math.Clamp(c, 0f, 1f);
            return c <= 0.0031308f ? c * 12.92f : 1.055f * MathF.Pow(c, 1f / 2.4f) - 0.055f;
        }

        /// <summary>
        /// Rejects an empty or oversized file from its length before reading it. The file name
        /// without extension becomes the fallback preset name passed to ParseXmpXml.
        /// </summary>
        public static XmpProfile ParseXmpFile(string filePath)
        {
            // A blank path and a path to a missing file raise the same exception.
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            {
                throw new FileNotFoundException("Không tìm thấy file preset .xmp", filePath);
            }

            var fi = new FileInfo(filePath);
            if (fi.Length == 0)
            {
                throw new InvalidDataException("File .xmp rỗng (0 byte).");
            }
            // Example: a 3 MB file is reported as 3072 KB and refused.
            if (fi.Length > MaxXmpFileBytes)
            {
                throw new InvalidDataException($"File .xmp quá lớn ({fi.Length / 1024} KB). Tối đa cho phép là 2 MB.");
            }

            return ParseXmpXml(File.ReadAllText(filePath), Path.GetFileNameWithoutExtension(filePath));
        }

        /// <summary>
        /// Builds a profile from raw XML text. With strictValidation false, a parse failure or a
        /// missing Description returns a profile holding only the name and format version, with no
        /// compiled table yet. With it true, those cases throw InvalidDataException. Each numeric
        /// setting falls back to a neutral default when absent or unparsable, and is then clamped
        /// to the range beside it.
        /// </summary>
        public static XmpProfile ParseXmpXml(string xmlContent, string defaultName = "Preset XMP", bool strictValidation = true)
        {
            if (string.IsNullOrWhiteSpace(xmlContent))
            {
                throw new InvalidDataException("Nội dung file .xmp bị trống.");
            }
            // Counts UTF-16 characters against the same number used as the file byte limit. The
            // reader settings below add their own two-million-character cap.
            if (xmlContent.Length > MaxXmpFileBytes)
            {
                throw new InvalidDataException("Nội dung XML vượt quá giới hạn an toàn 2 MB.");
            }

            // Name and version are set before parsing so the lenient early returns below still
            // hand back a named profile.
            var profile = new XmpProfile
            {
                Name = string.IsNullOrWhiteSpace(defaultName) ? "Preset XMP" : defaultName.Trim(),
                FormatVersion = 2
            };

            XDocument doc;
            try
            {
                // With DTDs prohibited and no resolver, a DOCTYPE makes the load fail and no
                // external entity is ever fetched. Entity expansion is capped at 1024 characters.
                // Comments and processing instructions are dropped because only elements and
                // attributes are read later.
                var readerSettings = new XmlReaderSettings
                {
                    DtdProcessing = DtdProcessing.Prohibit,
                    XmlResolver = null,
                    MaxCharactersInDocument = 2_000_000L,
                    MaxCharactersFromEntities = 1024L,
                    IgnoreComments = true,
                    IgnoreProcessingInstructions = true
                };
                // Both readers are disposed as soon as the tree is built; the XDocument keeps no
                // link to them.
                using (var stringReader = new StringReader(xmlContent))
                using (var xmlReader = XmlReader.Create(stringReader, readerSettings))
                {
                    doc = XDocument.Load(xmlReader, LoadOptions.None);
                }
            }
            catch (Exception ex)
            {
                // Every load failure ends up here, including a DOCTYPE refused by the settings
                // above.
                if (strictValidation)
                {
                    throw new InvalidDataException("File .xmp sai cú pháp XML hoặc bị hỏng: " + ex.Message, ex);
                }
                // Lenient mode returns defaults instead of a partly filled profile, because
                // parsing has not started yet.
                return profile;
            }

            XNamespace crs = "http://ns.adobe.com/camera-raw-settings/1.0/";
            XNamespace rdf = "http://www.w3.org/1999/02/22-rdf-syntax-ns#";

            // Descriptions keep document order. The lookups below take the first one holding a
            // setting, so earlier blocks win over later ones.
            var allDescriptions = doc.Descendants(rdf + "Description").ToList();
            if (allDescriptions.Count == 0)
            {
                // Second chance for documents whose Description element sits in another namespace:
                // match on the local name alone.
                allDescriptions = doc.Descendants().Where(e => e.Name.LocalName == "Description").ToList();
            }
            if (allDescriptions.Count == 0)
            {
                if (strictValidation)
                {
                    throw new InvalidDataException("Không tìm thấy cấu trúc Adobe Lightroom / Camera Raw (rdf:Description) trong file .xmp.");
                }
                return profile;
            }

            // Only the first Description is searched for a name, but its whole subtree is
            // searched.
            string? name = ExtractPresetName(allDescriptions[0], crs);
            if (!string.IsNullOrWhiteSpace(name))
            {
                profile.Name = name;
            }

            int matchedCrsCount = 0;

            // Lookup shared by every scalar setting. It tries the names in the order given, and
            // for each name it scans all Descriptions. So a modern name such as Exposure2012 found
            // in any block beats a legacy name such as Exposure in the first block. Each hit bumps
            // matchedCrsCount, which the strict check near the end uses to tell a preset from
            // unrelated XMP.
            string? Get(params string[] localNames)
            {
                foreach (var ln in localNames)
                {
                    foreach (var desc in allDescriptions)
                    {
                        string? val = GetAttrOrElement(desc, crs, ln);
                        if (val != null)
                        {
                            // Counts a hit even when the text later fails to parse, so a malformed
                            // value still marks the file as a preset.
                            matchedCrsCount++;
                            return val;
                        }
                    }
                }
                return null;
            }

            // Exposure is in stops, −5..5, and the other basic sliders use −100..100. An
            // unparsable value counts as matched but yields the fallback 0.
            profile.Exposure = Math.Clamp(ParseDouble(Get("Exposure2012", "Exposure"), 0), -5, 5);
            profile.Contrast = Math.Clamp(ParseDouble(Get("Contrast2012", "Contrast"), 0), -100, 100);
            profile.Highlights = Math.Clamp(ParseDouble(Get("Highlights2012", "Highlights"), 0), -100, 100);
            profile.Shadows = Math.Clamp(ParseDouble(Get("Shadows2012", "Shadows"), 0), -100, 100);
            profile.Whites = Math.Clamp(ParseDouble(Get("Whites2012", "Whites"), 0), -100, 100);
            profile.Blacks = Math.Clamp(ParseDouble(Get("Blacks2012", "Blacks"), 0), -100, 100);
            profile.Clarity = Math.Clamp(ParseDouble(Get("Clarity2012", "Clarity"), 0), -100, 100);
            // Texture is parsed and clamped but not read by CompileLut3D or by the feature
            // summary.
            profile.Texture = Math.Clamp(ParseDouble(Get("Texture"), 0), -100, 100);
            profile.Dehaze = Math.Clamp(ParseDouble(Get("Dehaze"), 0), -100, 100);
            profile.Vibrance = Math.Clamp(ParseDouble(Get("Vibrance"), 0), -100, 100);
            profile.Saturation = Math.Clamp(ParseDouble(Get("Saturation"), 0), -100, 100);

            // A missing WhiteBalance becomes an empty string, which does not equal "As Shot", so
            // absolute Temperature and Tint are still read below.
            profile.WhiteBalance = (Get("WhiteBalance") ?? "").Trim();
            string? incTempStr = Get("IncrementalTemperature");
            string? incTintStr = Get("IncrementalTint");
            // Incremental keys take priority. If either one exists, absolute Temperature and Tint
            // are never read.
            if (incTempStr != null || incTintStr != null)
            {
                profile.IsIncrementalWhiteBalance = true;
                profile.Temperature = Math.Clamp(ParseDouble(incTempStr, 0), -100, 100);
                profile.Tint = Math.Clamp(ParseDouble(incTintStr, 0), -100, 100);
            }
            else
            {
                // Only reached when neither incremental key exists anywhere.
                string? absTempStr = Get("Temperature");
                string? absTintStr = Get("Tint");
                // With "As Shot", the absolute values are ignored and Temperature, Tint and the
                // incremental flag are not assigned here.
                if (!string.Equals(profile.WhiteBalance, "As Shot", StringComparison.OrdinalIgnoreCase))
                {
                    if (absTempStr != null || absTintStr != null)
                    {
                        double t = ParseDouble(absTempStr, 0);
                        // A magnitude above 150 is treated as kelvin: for example, 5500 is kept
                        // after clamping to 2000..15000 in absolute mode. Smaller values are
                        // treated as a −100..100 offset. A missing Temperature with a present Tint
                        // parses as 0 and lands in the offset branch.
                        if (Math.Abs(t) > 150.0)
                        {
                            profile.IsIncrementalWhiteBalance = false;
                            profile.Temperature = Math.Clamp(t, 2000, 15000);
                        }
                        else
                        {
                            profile.IsIncrementalWhiteBalance = true;
                            profile.Temperature = Math.Clamp(t, -100, 100);
                        }
                        // Tint gets a wider −150..150 range here than in the incremental branch.
                        profile.Tint = Math.Clamp(ParseDouble(absTintStr, 0), -150, 150);
                    }
                }
            }

            profile.ShadowTint = Math.Clamp(ParseDouble(Get("ShadowTint"), 0), -100, 100);

            // Calibration primaries, later turned into a 3×3 matrix by BuildCalibrationMatrix.
            profile.RedHue = Math.Clamp(ParseDouble(Get("RedHue"), 0), -100, 100);
            profile.RedSaturation = Math.Clamp(ParseDouble(Get("RedSaturation"), 0), -100, 100);
            profile.GreenHue = Math.Clamp(ParseDouble(Get("GreenHue"), 0), -100, 100);
            profile.GreenSaturation = Math.Clamp(ParseDouble(Get("GreenSaturation"), 0), -100, 100);
            profile.BlueHue = Math.Clamp(ParseDouble(Get("BlueHue"), 0), -100, 100);
            profile.BlueSaturation = Math.Clamp(ParseDouble(Get("BlueSaturation"), 0), -100, 100);

            // Parametric region sliders; CompileLut3D skips the parametric step when all four are
            // within ±0.5.
            profile.ParametricShadows = Math.Clamp(ParseDouble(Get("ParametricShadows"), 0), -100, 100);
            profile.ParametricDarks = Math.Clamp(ParseDouble(Get("ParametricDarks"), 0), -100, 100);
            profile.ParametricLights = Math.Clamp(ParseDouble(Get("ParametricLights"), 0), -100, 100);
            profile.ParametricHighlights = Math.Clamp(ParseDouble(Get("ParametricHighlights"), 0), -100, 100);
            // Split points are percentages of the tone range, with defaults 25/50/75. Each is
            // clamped to its own range, and the ranges overlap. So a midtone split can sit below
            // the shadow split, and ApplyParametric floors its band widths for that case.
            profile.ParametricShadowSplit = Math.Clamp(ParseDouble(Get("ParametricShadowSplit"), 25), 5, 45);
            profile.ParametricMidtoneSplit = Math.Clamp(ParseDouble(Get("ParametricMidtoneSplit"), 50), 20, 80);
            profile.ParametricHighlightSplit = Math.Clamp(ParseDouble(Get("ParametricHighlightSplit"), 75), 55, 95);

            // Point curves are searched in every Description. A curve whose points all lie on the
            // diagonal counts as absent.
            profile.RgbCurveFloat = ParseCurveFloatFromAny(allDescriptions, crs, "ToneCurvePV2012", "ToneCurve");
            // Named built-in curves are used only when no explicit RGB curve exists. Any other
            // name leaves the RGB curve null.
            if (profile.RgbCurveFloat == null)
            {
                string? toneCurveName = Get("ToneCurveName2012", "ToneCurveName");
                if (string.Equals(toneCurveName, "Medium Contrast", StringComparison.OrdinalIgnoreCase))
                {
                    // Fixed control points in 0..255 coordinates, passed through the same spline
                    // as parsed curves.
                    profile.RgbCurveFloat = BuildCubicSplineCurve(new List<Point>
                    {
                        new Point(0, 0), new Point(32, 22), new Point(64, 56), new Point(128, 128), new Point(192, 196), new Point(255, 255)
                    });
                }
                else if (string.Equals(toneCurveName, "Strong Contrast", StringComparison.OrdinalIgnoreCase))
                {
                    profile.RgbCurveFloat = BuildCubicSplineCurve(new List<Point>
                    {
                        new Point(0, 0), new Point(32, 16), new Point(64, 50), new Point(128, 128), new Point(192, 202), new Point(255, 255)
                    });
                }
            }
            // Channel curves have no named fallback; they are either parsed or null.
            profile.RedCurveFloat = ParseCurveFloatFromAny(allDescriptions, crs, "ToneCurvePV2012Red", "ToneCurveRed");
            profile.GreenCurveFloat = ParseCurveFloatFromAny(allDescriptions, crs, "ToneCurvePV2012Green", "ToneCurveGreen");
            profile.BlueCurveFloat = ParseCurveFloatFromAny(allDescriptions, crs, "ToneCurvePV2012Blue", "ToneCurveBlue");

            // Curves bump matchedCrsCount directly because ParseCurveFloatFromAny bypasses Get.
            // Each float curve also gets a rounded byte copy.
            if (profile.RgbCurveFloat != null)
            {
                matchedCrsCount++;
                profile.RgbCurveLut = FloatCurveToByte(profile.RgbCurveFloat);
            }
            if (profile.RedCurveFloat != null)
            {
                matchedCrsCount++;
                profile.RedCurveLut = FloatCurveToByte(profile.RedCurveFloat);
            }
            if (profile.GreenCurveFloat != null)
            {
                matchedCrsCount++;
                profile.GreenCurveLut = FloatCurveToByte(profile.GreenCurveFloat);
            }
            if (profile.BlueCurveFloat != null)
            {
                matchedCrsCount++;
                profile.BlueCurveLut = FloatCurveToByte(profile.BlueCurveFloat);
            }

            // The order must match HslAnchors: name i here drives the hue anchor at HslAnchors[i].
            string[] colorNames = { "Red", "Orange", "Yellow", "Green", "Aqua", "Blue", "Purple", "Magenta" };
            for (int i = 0; i < 8; i++)
            {
                // Each of the three HSL keys and the gray-mixer key is looked up separately; a
                // missing one stays 0 for that colour.
                profile.HueShift[i] = Math.Clamp(ParseDouble(Get($"HueAdjustment{colorNames[i]}"), 0), -100, 100);
                profile.SatShift[i] = Math.Clamp(ParseDouble(Get($"SaturationAdjustment{colorNames[i]}"), 0), -100, 100);
                profile.LumShift[i] = Math.Clamp(ParseDouble(Get($"LuminanceAdjustment{colorNames[i]}"), 0), -100, 100);
                // Gray mixer values are always read but used only when ConvertToGrayscale is set.
                profile.GrayMixer[i] = Math.Clamp(ParseDouble(Get($"GrayMixer{colorNames[i]}"), 0), -100, 100);
            }

            // Colour-grade names are tried before split-toning names, so a preset carrying both
            // uses the colour-grade values. Hues are not clamped, because HueSatToTintOffset wraps
            // them into 0..360.
            profile.ShadowHue = ParseDouble(Get("ColorGradeShadowHue", "SplitToningShadowHue"), 0);
            profile.ShadowSat = Math.Clamp(ParseDouble(Get("ColorGradeShadowSat", "SplitToningShadowSaturation"), 0), 0, 100);
            profile.ShadowLum = Math.Clamp(ParseDouble(Get("ColorGradeShadowLum"), 0), -100, 100);

            profile.MidtoneHue = ParseDouble(Get("ColorGradeMidtoneHue"), 0);
            // Grade saturations are clamped to 0..100, so later checks can compare them without an
            // absolute value.
            profile.MidtoneSat = Math.Clamp(ParseDouble(Get("ColorGradeMidtoneSat"), 0), 0, 100);
            profile.MidtoneLum = Math.Clamp(ParseDouble(Get("ColorGradeMidtoneLum"), 0), -100, 100);

            profile.HighlightHue = ParseDouble(Get("ColorGradeHighlightHue", "SplitToningHighlightHue"), 0);
            profile.HighlightSat = Math.Clamp(ParseDouble(Get("ColorGradeHighlightSat", "SplitToningHighlightSaturation"), 0), 0, 100);
            profile.HighlightLum = Math.Clamp(ParseDouble(Get("ColorGradeHighlightLum"), 0), -100, 100);

            profile.GlobalHue = ParseDouble(Get("ColorGradeGlobalHue"), 0);
            profile.GlobalSat = Math.Clamp(ParseDouble(Get("ColorGradeGlobalSat"), 0), 0, 100);
            profile.GlobalLum = Math.Clamp(ParseDouble(Get("ColorGradeGlobalLum"), 0), -100, 100);
            // Blending defaults to 50 when absent; it widens or narrows the shadow and highlight
            // zones in CompileLut3D.
            profile.ColorGradeBlending = Math.Clamp(ParseDouble(Get("ColorGradeBlending"), 50), 0, 100);
            profile.SplitToningBalance = Math.Clamp(ParseDouble(Get("SplitToningBalance"), 0), -100, 100);

            string? convToGray = Get("ConvertToGrayscale");
            // Accepts "True" in any case, or "1". Anything else, including absence, keeps the
            // image in colour.
            profile.ConvertToGrayscale = string.Equals(convToGray?.Trim(), "True", StringComparison.OrdinalIgnoreCase) ||
                                         string.Equals(convToGray?.Trim(), "1", StringComparison.OrdinalIgnoreCase);

            // Midpoint and feather default to 50. Only the amount decides whether Apply draws a
            // vignette.
            profile.VignetteAmount = Math.Clamp(ParseDouble(Get("PostCropVignetteAmount"), 0), -100, 100);
            profile.VignetteMidpoint = Math.Clamp(ParseDouble(Get("PostCropVignetteMidpoint"), 50), 0, 100);
            profile.VignetteFeather = Math.Clamp(ParseDouble(Get("PostCropVignetteFeather"), 50), 0, 100);

            // Local-adjustment blocks are searched anywhere in the document, not only inside
            // Descriptions. They are never rendered, only flagged in the summary.
            profile.HasUnsupportedMasks = doc.Descendants()
                .Any(e => e.Name.LocalName == "MaskGroupBasedCorrections" ||
                          e.Name.LocalName == "CircularGradientBasedCorrections" ||
                          e.Name.LocalName == "GradientBasedCorrections" ||
                          e.Name.LocalName == "PaintBasedCorrections");

            // Any crs-namespaced attribute or child counts, even one this parser never reads.
            bool hasAnyCrsAttr = allDescriptions.Any(d =>
                d.Attributes().Any(a => a.Name.Namespace == crs) ||
                d.Elements().Any(e => e.Name.Namespace == crs));

            // Strict mode rejects a file only when nothing matched and no crs item exists at all.
            // Lenient mode keeps the all-default profile.
            if (strictValidation && matchedCrsCount == 0 && !hasAnyCrsAttr)
            {
                throw new InvalidDataException("File này không chứa thông số chỉnh màu Adobe Lightroom / Camera Raw (crs:*). Vui lòng chọn đúng file preset .xmp xuất từ Lightroom hoặc Photoshop ACR.");
            }

            // The summary is computed from the clamped values, so its thresholds see the same
            // numbers the renderer uses.
            profile.DetectedFeatureSummary = BuildFeatureSummary(profile);
            // The 3D table is compiled before returning, so the first Apply does not have to build
            // it.
            EnsureCompiledLut3D(profile);
            return profile;
        }

        /// <summary>
        /// Builds the short label of which panels the preset touches, joined by a middle dot.
        /// Thresholds of 0.5 (0.01 for exposure) ignore values that are effectively zero. With
        /// nothing detected, the generic label is returned.
        /// </summary>
        private static string BuildFeatureSummary(XmpProfile p)
        {
            var parts = new List<string>();
            if (Math.Abs(p.Exposure) > 0.01 || Math.Abs(p.Contrast) > 0.5 || Math.Abs(p.Highlights) > 0.5 ||
                Math.Abs(p.Shadows) > 0.5 || Math.Abs(p.Whites) > 0.5 || Math.Abs(p.Blacks) > 0.5 ||
                Math.Abs(p.Temperature) > 0.5 || Math.Abs(p.Tint) > 0.5)
            {
                parts.Add("Tone");
            }
            // Any parsed curve counts, even though identity curves were already dropped as absent.
            if (p.RgbCurveFloat != null || p.RedCurveFloat != null || p.GreenCurveFloat != null || p.BlueCurveFloat != null ||
                Math.Abs(p.ParametricShadows) > 0.5 || Math.Abs(p.ParametricDarks) > 0.5 ||
                Math.Abs(p.ParametricLights) > 0.5 || Math.Abs(p.ParametricHighlights) > 0.5)
            {
                parts.Add("Curve");
            }
            // Uses 0.5 here, while CompileLut3D applies HSL from 0.25, so a preset with only tiny
            // HSL values is graded but not labelled.
            if (p.HueShift.Any(v => Math.Abs(v) > 0.5) || p.SatShift.Any(v => Math.Abs(v) > 0.5) || p.LumShift.Any(v => Math.Abs(v) > 0.5))
            {
                parts.Add("HSL 8-ch");
            }
            if (Math.Abs(p.RedHue) > 0.5 || Math.Abs(p.RedSaturation) > 0.5 || Math.Abs(p.GreenHue) > 0.5 ||
                Math.Abs(p.GreenSaturation) > 0.5 || Math.Abs(p.BlueHue) > 0.5 || Math.Abs(p.BlueSaturation) > 0.5 ||
                Math.Abs(p.ShadowTint) > 0.5)
            {
                parts.Add("Calibration");
            }
            // Grade hues alone do not count, since a hue without saturation adds no tint.
            if (p.ShadowSat > 0.5 || p.MidtoneSat > 0.5 || p.HighlightSat > 0.5 || p.GlobalSat > 0.5 ||
                Math.Abs(p.ShadowLum) > 0.5 || Math.Abs(p.MidtoneLum) > 0.5 || Math.Abs(p.HighlightLum) > 0.5)
            {
                parts.Add("Color Grading");
            }
            if (p.ConvertToGrayscale)
            {
                parts.Add("B&W");
            }
            if (Math.Abs(p.VignetteAmount) > 0.5)
            {
                parts.Add("Vignette");
            }
            if (p.HasUnsupportedMasks)
            {
                parts.Add("Có Mask cục bộ");
            }
            // With an empty list, the generic label is returned instead of an empty string.
            return parts.Count > 0 ? string.Join(" · ", parts) : "Preset Lightroom .XMP";
        }

        /// <summary>
        /// Looks for a crs:Name element anywhere under the description. An li child, as in an
        /// rdf:Alt list, is preferred, then the element's own text, which joins all descendant
        /// text. Failing both, a Name or PresetName attribute in any namespace is used. Blank
        /// values are skipped at each step.
        /// </summary>
        private static string? ExtractPresetName(XElement desc, XNamespace crs)
        {
            var nameElem = desc.Descendants(crs + "Name").FirstOrDefault();
            if (nameElem != null)
            {
                // Takes the first li only, so a multi-language Alt list yields its first entry.
                var li = nameElem.Descendants().FirstOrDefault(e => e.Name.LocalName == "li");
                if (li != null && !string.IsNullOrWhiteSpace(li.Value))
                {
                    return li.Value.Trim();
                }
                if (!string.IsNullOrWhiteSpace(nameElem.Value))
                {
                    return nameElem.Value.Trim();
                }
            }
            // Attribute fallback ignores namespaces, so a Name attribute from any vocabulary is
            // accepted.
            var attr = desc.Attributes().FirstOrDefault(a => a.Name.LocalName == "Name" || a.Name.LocalName == "PresetName");
            if (attr != null && !string.IsNullOrWhiteSpace(attr.Value))
            {
                return attr.Value.Trim();
            }
            return null;
        }

        /// <summary>
        /// Returns the spline of the first Description whose curve has at least two points and is
        /// not identity. If one block has an identity curve and a later one a real curve, the later
        /// one wins.
        /// </summary>
        private static float[]? ParseCurveFloatFromAny(List<XElement> descriptions, XNamespace crs, string localName, string? legacyLocalName = null)
        {
            foreach (var desc in descriptions)
            {
                var points = ExtractCurvePoints(desc, crs, localName, legacyLocalName);
                if (points != null && points.Count >= 2)
                {
                    // Identity means every point is within 0.25 of the diagonal, e.g.
                    // (0,0),(255,255).
                    bool isUnchanged = points.All(p => Math.Abs(p.X - p.Y) < 0.25);
                    if (!isUnchanged)
                    {
                        return BuildCubicSplineCurve(points);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Search order: modern element, legacy element, modern attribute, legacy attribute. Within
        /// each, a crs-namespaced name beats any other item with the same local name. Returns null
        /// when nothing yields two points.
        /// </summary>
        private static List<Point>? ExtractCurvePoints(XElement desc, XNamespace crs, string localName, string? legacyLocalName)
        {
            var curveElem = desc.Element(crs + localName) ??
                            desc.Elements().FirstOrDefault(e => e.Name.LocalName == localName);
            if (curveElem == null && legacyLocalName != null)
            {
                curveElem = desc.Element(crs + legacyLocalName) ??
                            desc.Elements().FirstOrDefault(e => e.Name.LocalName == legacyLocalName);
            }

            if (curveElem != null)
            {
                // rdf:Seq form: each li holds one "x, y" pair. Malformed entries are skipped.
                var liNodes = curveElem.Descendants().Where(e => e.Name.LocalName == "li").ToList();
                if (liNodes.Count > 0)
                {
                    var pts = new List<Point>(liNodes.Count);
                    foreach (var li in liNodes)
                    {
                        // Splits on commas, spaces, semicolons and tabs, so "64, 56" and "64;56"
                        // both parse.
                        var parts = li.Value.Split(new[] { ',', ' ', ';', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                        if (parts.Length >= 2 &&
                            double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double x) &&
                            double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double y))
                        {
                            // Coordinates are clamped into the 0..255 curve space before the
                            // spline sees them.
                            pts.Add(new Point(Math.Clamp(x, 0, 255), Math.Clamp(y, 0, 255)));
                        }
                    }
                    if (pts.Count >= 2) return pts;
                }

                // An element whose li items give fewer than two points falls through to parsing
                // its whole text as a flat list.
                if (!string.IsNullOrWhiteSpace(curveElem.Value))
                {
                    var pts = ParseCurveStringPoints(curveElem.Value);
                    if (pts != null && pts.Count >= 2) return pts;
                }
            }

            // Attribute form is tried only when no element produced a usable curve.
            var curveAttr = desc.Attribute(crs + localName) ??
                            desc.Attributes().FirstOrDefault(a => a.Name.LocalName == localName);
            if (curveAttr == null && legacyLocalName != null)
            {
                curveAttr = desc.Attribute(crs + legacyLocalName) ??
                            desc.Attributes().FirstOrDefault(a => a.Name.LocalName == legacyLocalName);
            }
            if (curveAttr != null && !string.IsNullOrWhiteSpace(curveAttr.Value))
            {
                return ParseCurveStringPoints(curveAttr.Value);
            }

            return null;
        }

        private static List<Point>? ParseCurveStringPoints(string curveString)
        {
            // Flat form, where numbers alternate x, y. At least two pairs and an even count are
            // required, so "0,0,255" returns null. Pairs that fail to parse are dropped and the
            // rest are kept.
            var parts = curveString.Split(new[] { ',', ' ', ';', '\r', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 4 || parts.Length % 2 != 0) return null;

            var pts = new List<Point>(parts.Length / 2);
            for (int i = 0; i < parts.Length; i += 2)
            {
                if (double.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out double x) &&
                    double.TryParse(parts[i + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out double y))
                {
                    pts.Add(new Point(Math.Clamp(x, 0, 255), Math.Clamp(y, 0, 255)));
                }
            }
            // Parse failures can leave fewer than two points; the result is then null, like an
            // absent curve.
            return pts.Count >= 2 ? pts : null;
        }

        /// <summary>
        /// Builds a 256-entry table over inputs 0..255 from control points in 0..255 space. It uses
        /// monotone cubic Hermite interpolation, so the curve does not overshoot between points,
        /// and outputs are normalised to 0..1. Null or fewer than two points gives the identity
        /// table.
        /// </summary>
        public static float[] BuildCubicSplineCurve(List<Point> rawPoints)
        {
            float[] lut = new float[256];
            for (int i = 0; i < 256; i++)
            {
                lut[i] = i / 255f;
            }
            if (rawPoints == null || rawPoints.Count < 2) return lut;

            // Points are sorted by x, and points with the same x to three decimals collapse to the
            // last one listed. This keeps every segment width positive.
            var pts = rawPoints.OrderBy(p => p.X)
                .GroupBy(p => Math.Round(p.X, 3))
                .Select(g => g.Last())
                .ToList();
            int n = pts.Count;
            // Two points that collapse to one x leave a single point, so the identity table is
            // returned.
            if (n < 2) return lut;

            double[] xArr = new double[n];
            double[] yArr = new double[n];
            for (int i = 0; i < n; i++)
            {
                xArr[i] = pts[i].X;
                yArr[i] = pts[i].Y;
            }

            double[] h = new double[n - 1];
            double[] delta = new double[n - 1];
            for (int i = 0; i < n - 1; i++)
            {
                // The 1e-6 floor keeps slopes finite if two x values differ only by rounding.
                h[i] = Math.Max(1e-6, xArr[i + 1] - xArr[i]);
                delta[i] = (yArr[i + 1] - yArr[i]) / h[i];
            }

            double[] m = new double[n];
            // End tangents copy the outer segment slopes. Interior tangents use a weighted
            // harmonic mean of the neighbouring slopes, and are 0 at a peak, a trough or a flat
            // step.
            m[0] = delta[0];
            m[n - 1] = delta[n - 2];
            for (int i = 1; i < n - 1; i++)
            {
                if (delta[i - 1] * delta[i] <= 0)
                {
                    m[i] = 0;
                }
                else
                {
                    // Example: equal gaps h = 32 with slopes 0.5 and 1.5 give w1 = w2 = 96 and m =
                    // 192 / (192 + 64) = 0.75.
                    double w1 = 2 * h[i] + h[i - 1];
                    double w2 = h[i] + 2 * h[i - 1];
                    m[i] = (w1 + w2) / (w1 / delta[i - 1] + w2 / delta[i]);
                }
            }
            // Second pass limits tangents. A flat segment forces both ends to 0, and when (alpha,
            // beta) lies outside the circle of radius 3, both are scaled back onto it, which keeps
            // each segment monotone.
            for (int i = 0; i < n - 1; i++)
            {
                if (Math.Abs(delta[i]) < 1e-9)
                {
                    // A later segment can zero a tangent set by an earlier one, and the shared
                    // point keeps the last value.
                    m[i] = 0; m[i + 1] = 0;
                }
                else
                {
                    double alpha = m[i] / delta[i];
                    double beta = m[i + 1] / delta[i];
                    double s = alpha * alpha + beta * beta;
                    if (s > 9)
                    {
                        double t = 3.0 / Math.Sqrt(s);
                        m[i] = t * alpha * delta[i];
                        m[i + 1] = t * beta * delta[i];
                    }
                }
            }

            for (int x = 0; x < 256; x++)
            {
                double val;
                // Inputs before the first point or after the last hold the end values. For
                // example, a curve starting at (32, 20) maps inputs 0..32 to 20.
                if (x <= xArr[0])
                {
                    val = yArr[0];
                }
                else if (x >= xArr[n - 1])
                {
                    val = yArr[n - 1];
                }
                else
                {
                    // k starts at 0, but the two guards above ensure some segment contains x.
                    int k = 0;
                    for (int i = 0; i < n - 1; i++)
                    {
                        if (x >= xArr[i] && x <= xArr[i + 1]) { k = i; break; }
                    }
                    // t is the position inside segment k, from 0 at its left point to 1 at its
                    // right.
                    double t = (x - xArr[k]) / h[k];
                    double t2 = t * t;
                    double t3 = t2 * t;
                    // Cubic Hermite basis functions: h00 and h01 weight the end values, h10 and
                    // h11 weight the end tangents.
                    double h00 = 2 * t3 - 3 * t2 + 1;
                    double h10 = t3 - 2 * t2 + t;
                    double h01 = -2 * t3 + 3 * t2;
                    double h11 = t3 - t2;
                    val = h00 * yArr[k] + h10 * h[k] * m[k] + h01 * yArr[k + 1] + h11 * h[k] * m[k + 1];
                }
                // Divides by 255 and clamps, so every table entry stays in 0..1.
                lut[x] = (float)Math.Clamp(val / 255.0, 0.0, 1.0);
            }
            return lut;
        }

        /// <summary>
        /// Rounds each 0..1 entry to the nearest byte, e.g. 0.502 → 128.
        /// </summary>
        private static byte[] FloatCurveToByte(float[] curve)
        {
            var bytes = new byte[256];
            for (int i = 0; i < 256; i++)
            {
                bytes[i] = (byte)Math.Clamp((int)MathF.Round(curve[i] * 255f), 0, 255);
            }
            return bytes;
        }

        public static byte[] BuildCurveLutFromPoints(List<Point> points)
        {
            // Same spline as parsed curves, rounded to bytes; fewer than two points gives the
            // identity bytes.
            return FloatCurveToByte(BuildCubicSplineCurve(points));
        }

        /// <summary>
        /// Unparsable or too-short input returns the identity byte table rather than null.
        /// </summary>
        public static byte[] BuildCurveLut(string curveString)
        {
            var points = ParseCurveStringPoints(curveString);
            if (points == null) return Enumerable.Range(0, 256).Select(i => (byte)i).ToArray();
            return FloatCurveToByte(BuildCubicSplineCurve(points));
        }

        /// <summary>
        /// Attributes win over child elements, and namespaced names win over bare local-name
        /// matches. The raw text is returned untrimmed; ParseDouble does the trimming.
        /// </summary>
        private static string? GetAttrOrElement(XElement parent, XNamespace ns, string localName)
        {
            var attr = parent.Attribute(ns + localName) ??
                       parent.Attributes().FirstOrDefault(a => a.Name.LocalName == localName);
            if (attr != null) return attr.Value;

            var elem = parent.Element(ns + localName) ??
                       parent.Elements().FirstOrDefault(e => e.Name.LocalName == localName);
            return elem?.Value;
        }

        /// <summary>
        /// Accepts a leading '+', an invariant decimal point and exponent notation, e.g. "+0.35" →
        /// 0.35. Empty or unparsable text yields the fallback.
        /// </summary>
        private static double ParseDouble(string? val, double fallback)
        {
            if (string.IsNullOrWhiteSpace(val)) return fallback;
            val = val.Trim().TrimStart('+');
            if (double.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out double result))
                return result;
            return fallback;
        }

        /// <summary>
        /// Returns the cached table when it has exactly the expected length; otherwise it compiles
        /// the table and stores it on the profile. Settings changed after compilation take effect
        /// only once CompiledLut3D is cleared.
        /// </summary>
        public static float[] EnsureCompiledLut3D(XmpProfile profile)
        {
            var compiled = profile.CompiledLut3D;
            if (compiled != null && compiled.Length == LutSize * LutSize * LutSize * 3)
            {
                return compiled;
            }
            compiled = CompileLut3D(profile);
            profile.CompiledLut3D = compiled;
            return compiled;
        }

        /// <summary>
        /// Lays the 3D table out as a 1089 × 33 Bgra32 image. It has 33 tiles side by side, one per
        /// blue step, each 33 pixels wide in red and 33 tall in green. The result is frozen and
        /// cached on the profile, and later calls return the cache without rechecking the table.
        /// </summary>
        public static BitmapSource GetGpuLutStrip(XmpProfile profile)
        {
            if (profile.CachedGpuLutStrip != null)
            {
                return profile.CachedGpuLutStrip;
            }

            float[] lut = EnsureCompiledLut3D(profile);
            int w = LutSize * LutSize;
            int h = LutSize;
            // Tight stride of four bytes per pixel, matching Bgra32.
            int stride = w * 4;
            byte[] pixels = new byte[stride * h];

            for (int b = 0; b < LutSize; b++)
            {
                for (int g = 0; g < LutSize; g++)
                {
                    int rowOffset = g * stride;
                    for (int r = 0; r < LutSize; r++)
                    {
                        // The source index follows the compile order: blue, then green, then red.
                        int idx = ((b * LutSize + g) * LutSize + r) * 3;
                        int sx = b * LutSize + r;
                        int outIdx = rowOffset + sx * 4;
                        // The table stores R, G, B while the bitmap is BGRA, so channels are
                        // written reversed and rounded with +0.5.
                        pixels[outIdx] = (byte)Math.Clamp((int)(lut[idx + 2] * 255f + 0.5f), 0, 255);
                        pixels[outIdx + 1] = (byte)Math.Clamp((int)(lut[idx + 1] * 255f + 0.5f), 0, 255);
                        pixels[outIdx + 2] = (byte)Math.Clamp((int)(lut[idx] * 255f + 0.5f), 0, 255);
                        pixels[outIdx + 3] = 255;
                    }
                }
            }

            // The 96 DPI value is nominal; only the pixel layout matters for sampling.
            var bmp = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgra32, null, pixels, stride);
            bmp.Freeze();
            profile.CachedGpuLutStrip = bmp;
            return bmp;
        }

        /// <summary>
        /// Evaluates the whole adjustment chain at each of the 33³ grid colours and stores the
        /// result. Each colour first goes through white balance, exposure, highlight rolloff and
        /// calibration in linear light. It is then converted to sRGB for tone offsets, contrast,
        /// the parametric curve, point curves, HSL, saturation and vibrance, colour grading and
        /// grayscale. Reordering changes the look, because most steps read the luma left by the one
        /// before.
        /// </summary>
        private static float[] CompileLut3D(XmpProfile p)
        {
            float[] lut = new float[LutSize * LutSize * LutSize * 3];

            float tempNorm;
            if (p.IsIncrementalWhiteBalance)
            {
                // Incremental mode maps −100..100 straight to −1..1.
                tempNorm = (float)Math.Clamp(p.Temperature / 100.0, -1.0, 1.0);
            }
            else
            {
                // Absolute kelvin is compared with 5500 K in mireds. For example, 6500 K gives
                // 181.8 − 153.8 = 28.0, and 28.0 / 110 ≈ 0.25 warmer. 2000 K gives −318 / 110,
                // which clamps to −1.
                double invTemp = 1e6 / 5500.0;
                double SH = 1e6 / Math.Clamp(p.Temperature, 2000, 15000);
                tempNorm = (float)Math.Clamp((invTemp - SH) / 110.0, -1.0, 1.0);
            }
            // Tint is allowed up to ±1.5 here, matching the wider absolute tint range.
            float tintWbTint = (float)Math.Clamp(p.Tint / 100.0, -1.5, 1.5);
            // Exponential gains always stay positive. Positive temperature raises red and lowers
            // blue; positive tint lowers green.
            float tintWbR = MathF.Exp(tempNorm * 0.24f + tintWbTint * 0.1f);
            float tintWbG = MathF.Exp(-tintWbTint * 0.16f);
            float tintWbB = MathF.Exp(-tempNorm * 0.26f + tintWbTint * 0.08f);
            // Dividing by the gains' Rec. 709 luma keeps overall brightness near its old level, so
            // white balance shifts colour rather than exposure.
            float lumaG = 0.2126f * tintWbR + 0.7152f * tintWbG + 0.0722f * tintWbB;
            if (lumaG > 0.01f)
            {
                tintWbR /= lumaG; tintWbG /= lumaG; tintWbB /= lumaG;
            }

            // Exposure in stops: +1 doubles linear values and −1 halves them.
            float expMul = MathF.Pow(2.0f, (float)p.Exposure);

            // The matrix is always built, but it is applied only past this 0.2 threshold.
            bool hasCalibration = Math.Abs(p.RedHue) > 0.2 || Math.Abs(p.RedSaturation) > 0.2 ||
                                  Math.Abs(p.GreenHue) > 0.2 || Math.Abs(p.GreenSaturation) > 0.2 ||
                                  Math.Abs(p.BlueHue) > 0.2 || Math.Abs(p.BlueSaturation) > 0.2 ||
                                  Math.Abs(p.ShadowTint) > 0.2;
            BuildCalibrationMatrix(p, out var m00, out var m01, out var m02,
                                   out var m10, out var m11, out var m12,
                                   out var m20, out var m21, out var m22);
            // Shadow tint is scaled to at most ±0.06 in linear units and falls mainly on dark
            // pixels.
            float shadowTintShift = (float)(p.ShadowTint / 100.0) * 0.06f;

            // Basic sliders normalised to ±1 for the weight formulas inside the loop.
            float hlNorm = (float)(p.Highlights / 100.0);
            float shNorm = (float)(p.Shadows / 100.0);
            float whNorm = (float)(p.Whites / 100.0);
            float blNorm = (float)(p.Blacks / 100.0);
            float contNorm = (float)(p.Contrast / 100.0);
            float dehazeNorm = (float)(p.Dehaze / 100.0);

            float pShadows = (float)(p.ParametricShadows / 100.0);
            float pDarks = (float)(p.ParametricDarks / 100.0);
            float pLights = (float)(p.ParametricLights / 100.0);
            float pHighlights = (float)(p.ParametricHighlights / 100.0);
            // The parametric step is skipped unless one slider is above ±0.5 on its original
            // scale.
            bool hasParametric = MathF.Abs(pShadows) > 0.005f || MathF.Abs(pDarks) > 0.005f ||
                                 MathF.Abs(pLights) > 0.005f || MathF.Abs(pHighlights) > 0.005f;
            float pShadowSplit = (float)(p.ParametricShadowSplit / 100.0);
            float pMidtoneSplit = (float)(p.ParametricMidtoneSplit / 100.0);
            // Splits are turned into 0..1 tone positions, e.g. 25 → 0.25.
            float pHighSplit = (float)(p.ParametricHighlightSplit / 100.0);

            // Float curves are preferred and byte tables are only a fallback. ByteCurveToFloat
            // returns null when neither exists, which skips that curve below.
            float[] rgbLut = p.RgbCurveFloat ?? ByteCurveToFloat(p.RgbCurveLut);
            float[] redLut = p.RedCurveFloat ?? ByteCurveToFloat(p.RedCurveLut);
            float[] greenLut = p.GreenCurveFloat ?? ByteCurveToFloat(p.GreenCurveLut);
            float[] blueLut = p.BlueCurveFloat ?? ByteCurveToFloat(p.BlueCurveLut);

            bool hasHsl = p.HueShift.Any(v => Math.Abs(v) > 0.25) ||
                          p.SatShift.Any(v => Math.Abs(v) > 0.25) ||
                          p.LumShift.Any(v => Math.Abs(v) > 0.25);
            // Per-degree tables filled from the eight HSL channels, so the inner loop looks values
            // up by rounded hue. Scale: hue ±100 → ±30°, saturation ±100 → ±1 ratio, luminance
            // ±100 → ±0.48.
            float[] hueShifts = new float[360];
            float[] satRatios = new float[360];
            float[] lumShifts = new float[360];
            if (hasHsl)
            {
                for (int d = 0; d < 360; d++)
                {
                    Interpolate8Channel(d, p.HueShift, p.SatShift, p.LumShift, out float th, out float ts, out float tl);
                    hueShifts[d] = th * 0.3f;
                    satRatios[d] = ts * 0.01f;
                    lumShifts[d] = tl * 0.0048f;
                }
            }

            float[] grayMixerShifts = new float[360];
            // Without grayscale the table stays all zero and is never read.
            if (p.ConvertToGrayscale)
            {
                for (int d = 0; d < 360; d++)
                {
                    // Reuses the HSL interpolation by passing the gray mixer three times and
                    // keeping the first result. ±100 becomes ±0.5 lightness.
                    Interpolate8Channel(d, p.GrayMixer, p.GrayMixer, p.GrayMixer, out float tg, out _, out _);
                    grayMixerShifts[d] = tg * 0.005f;
                }
            }

            // Saturation ±100 maps to a chroma multiplier from 0 to 2; vibrance stays normalised
            // to ±1.
            float satMul = (float)(1.0 + p.Saturation / 100.0);
            float vibNorm = (float)(p.Vibrance / 100.0);

            // GlobalLum counts here even though the feature summary leaves it out.
            bool hasColorGrade = p.ShadowSat > 0.2 || p.MidtoneSat > 0.2 || p.HighlightSat > 0.2 || p.GlobalSat > 0.2 ||
                                 Math.Abs(p.ShadowLum) > 0.2 || Math.Abs(p.MidtoneLum) > 0.2 || Math.Abs(p.HighlightLum) > 0.2 || Math.Abs(p.GlobalLum) > 0.2;

            // Each tone region becomes a fixed RGB offset computed once. A saturation of 0.1 or
            // below gives no offset.
            HueSatToTintOffset((float)p.ShadowHue, (float)p.ShadowSat, out float sdR, out float sdG, out float sdB);
            HueSatToTintOffset((float)p.MidtoneHue, (float)p.MidtoneSat, out float mdR, out float mdG, out float mdB);
            HueSatToTintOffset((float)p.HighlightHue, (float)p.HighlightSat, out float htR, out float htG, out float htB);
            HueSatToTintOffset((float)p.GlobalHue, (float)p.GlobalSat, out float glR, out float glG, out float glB);

            // Luminance grades reach at most ±0.14 (±0.12 for midtones) before the mid-tone
            // weighting inside the loop.
            float shLum = (float)(p.ShadowLum / 100.0) * 0.14f;
            float mdLum = (float)(p.MidtoneLum / 100.0) * 0.12f;
            float htLum = (float)(p.HighlightLum / 100.0) * 0.14f;
            float glToneLum = (float)(p.GlobalLum / 100.0) * 0.14f;

            // Balance moves the shadow/highlight boundary: −100 → 0.8, 0 → 0.5 and +100 → 0.2
            // luma, clamped to 0.18..0.82.
            float balUnit = (float)(p.SplitToningBalance / 100.0);
            float cgCenter = Math.Clamp(0.5f - balUnit * 0.3f, 0.18f, 0.82f);
            // Blending 0..100 maps to 0.25..1, the share of each side of the boundary used as the
            // transition span.
            float cgBlend = 0.25f + (float)(p.ColorGradeBlending / 100.0) * 0.75f;

            // Blue is the outermost loop and red the innermost, so writes follow the flat index
            // used by Apply and GetGpuLutStrip.
            for (int b = 0; b < LutSize; b++)
            {
                // Grid index to a 0..1 code value, e.g. 16 → 0.5; the blue and green conversions
                // are hoisted out of the inner loops.
                float bn = b / (LutSize - 1f);
                float bL = SrgbToLinear(bn);

                for (int gr = 0; gr < LutSize; gr++)
                {
                    float gn = gr / (LutSize - 1f);
                    float gL = SrgbToLinear(gn);

                    for (int r = 0; r < LutSize; r++)
                    {
                        float rn = r / (LutSize - 1f);
                        float rL = SrgbToLinear(rn);

                        float rr = rL;
                        float gg = gL;
                        float bb = bL;

                        // Gains and exposure multiply in linear light, where scaling matches a
                        // change in light level.
                        rr = rr * tintWbR * expMul;
                        gg = gg * tintWbG * expMul;
                        bb = bb * tintWbB * expMul;

                        // Values above 0.85 are compressed towards 1 instead of clipping suddenly.
                        rr = SoftHighlightRolloff(rr);
                        gg = SoftHighlightRolloff(gg);
                        bb = SoftHighlightRolloff(bb);

                        if (hasCalibration)
                        {
                            float cr = m00 * rr + m01 * gg + m02 * bb;
                            float cg = m10 * rr + m11 * gg + m12 * bb;
                            float cb = m20 * rr + m21 * gg + m22 * bb;
                            // The mask is 1 at black, reaches 0 at luma 0.4 and is then squared.
                            // Positive values add to red and blue and take from green.
                            if (MathF.Abs(shadowTintShift) > 0.0001f)
                            {
                                float luma = 0.2126f * cr + 0.7152f * cg + 0.0722f * cb;
                                float shadowTintMask = 1f - Math.Clamp(luma * 2.5f, 0f, 1f);
                                shadowTintMask *= shadowTintMask;
                                cr += shadowTintShift * shadowTintMask * 0.6f;
                                cg -= shadowTintShift * shadowTintMask;
                                cb += shadowTintShift * shadowTintMask * 0.6f;
                            }
                            // Clamping keeps the sRGB conversion and the curve lookups in range.
                            rr = Math.Clamp(cr, 0f, 1f);
                            gg = Math.Clamp(cg, 0f, 1f);
                            bb = Math.Clamp(cb, 0f, 1f);
                        }

                        float curR = LinearToSrgb(rr);
                        float curG = LinearToSrgb(gg);
                        float curB = LinearToSrgb(bb);

                        // Rec. 709 weights on the sRGB-encoded values; this luma drives all tone
                        // weights below.
                        float toneLuma = 0.2126f * curR + 0.7152f * curG + 0.0722f * curB;
                        float offset = 0f;

                        // Each tone slider moves luma with a weight that peaks in its own region.
                        // Shadows favour the lower mids, blacks the near-black end, highlights the
                        // upper mids and whites the top end. The sine factors are 0 at black and
                        // white, so shadows and highlights leave those two points fixed.
                        float dotWeight = MathF.Pow(1f - toneLuma, 2.2f) * MathF.Sin(toneLuma * MathF.PI);
                        float midDotWeight = MathF.Pow(1f - toneLuma, 3.2f) * (1f - toneLuma * 0.5f);
                        float highNormDotWeight = MathF.Pow(toneLuma, 1.8f) * MathF.Sin(toneLuma * MathF.PI);
                        float whiteNormalized = MathF.Pow(toneLuma, 2.8f);

                        offset += shNorm * dotWeight * 0.42f;
                        offset += blNorm * midDotWeight * 0.24f;
                        offset += hlNorm * highNormDotWeight * 0.36f;
                        offset += whNorm * whiteNormalized * 0.22f;

                        if (MathF.Abs(dehazeNorm) > 0.005f)
                        {
                            // Positive dehaze darkens, most strongly at low luma.
                            offset -= dehazeNorm * (1f - toneLuma) * (1f - toneLuma) * 0.14f;
                        }

                        if (MathF.Abs(offset) > 0.0001f)
                        {
                            // The luma change is applied mostly as a scale, at three quarters of
                            // the ratio, plus a small added part. This moves brightness while
                            // roughly keeping hue. Example: luma 0.4 shifted to 0.5 gives scale
                            // 1.25, limitScale 1.1875 and linearOffset 0.025.
                            float shifted = Math.Clamp(toneLuma + offset, 0f, 1f);
                            // Near black the ratio would explode, so there the offset is simply
                            // added.
                            if (toneLuma > 0.002f)
                            {
                                float scale = shifted / toneLuma;
                                float limitScale = 1f + (scale - 1f) * 0.75f;
                                float linearOffset = (shifted - toneLuma) * 0.25f;
                                curR = Math.Clamp(curR * limitScale + linearOffset, 0f, 1f);
                                curG = Math.Clamp(curG * limitScale + linearOffset, 0f, 1f);
                                curB = Math.Clamp(curB * limitScale + linearOffset, 0f, 1f);
                            }
                            else
                            {
                                curR = Math.Clamp(curR + offset, 0f, 1f);
                                curG = Math.Clamp(curG + offset, 0f, 1f);
                                curB = Math.Clamp(curB + offset, 0f, 1f);
                            }
                        }

                        // Contrast runs after the tone offsets, so it shapes the already shifted
                        // values.
                        if (MathF.Abs(contNorm) > 0.005f)
                        {
                            curR = ApplySmoothContrast(curR, contNorm);
                            curG = ApplySmoothContrast(curG, contNorm);
                            curB = ApplySmoothContrast(curB, contNorm);
                        }

                        if (hasParametric)
                        {
                            curR = ApplyParametric(curR, pShadows, pDarks, pLights, pHighlights, pShadowSplit, pMidtoneSplit, pHighSplit);
                            curG = ApplyParametric(curG, pShadows, pDarks, pLights, pHighlights, pShadowSplit, pMidtoneSplit, pHighSplit);
                            curB = ApplyParametric(curB, pShadows, pDarks, pLights, pHighlights, pShadowSplit, pMidtoneSplit, pHighSplit);
                        }

                        // The master curve runs first, then each channel's own curve on top of its
                        // output.
                        if (rgbLut != null)
                        {
                            curR = SampleCurveFloat(rgbLut, curR);
                            curG = SampleCurveFloat(rgbLut, curG);
                            curB = SampleCurveFloat(rgbLut, curB);
                        }
                        if (redLut != null)
                        {
                            curR = SampleCurveFloat(redLut, curR);
                        }
                        if (greenLut != null)
                        {
                            curG = SampleCurveFloat(greenLut, curG);
                        }
                        if (blueLut != null)
                        {
                            curB = SampleCurveFloat(blueLut, curB);
                        }

                        if (hasHsl)
                        {
                            // HSL is rebuilt from the current sRGB values, after all curves.
                            float cMax = MathF.Max(curR, MathF.Max(curG, curB));
                            float cMin = MathF.Min(curR, MathF.Min(curG, curB));
                            float delta = cMax - cMin;
                            // Near-gray colours with chroma of 0.006 or less are skipped, since
                            // their hue is meaningless.
                            if (delta > 0.006f)
                            {
                                float lightness = 0.5f * (cMax + cMin);
                                // HSL saturation. Because delta is positive, the denominator is
                                // also positive.
                                float satOrig = delta / (1f - MathF.Abs(2f * lightness - 1f));
                                float hue = ComputeHueDeg(curR, curG, curB, cMax, delta);

                                // The rounded hue indexes the per-degree tables; % 360 folds 359.5
                                // back to 0.
                                int hueIdx = (int)(hue + 0.5f) % 360;
                                // Weakly saturated colours get a partial effect, reaching full
                                // strength from saturation 0.42 upwards.
                                float weight = Math.Clamp(satOrig * 2.4f, 0f, 1f);

                                float hShift = hueShifts[hueIdx];
                                float sRatio = satRatios[hueIdx];
                                float lShift = lumShifts[hueIdx];

                                // Skips the HSL round trip when this hue's table entries are
                                // negligible.
                                if (MathF.Abs(hShift) > 0.05f || MathF.Abs(sRatio) > 0.003f || MathF.Abs(lShift) > 0.002f)
                                {
                                    float newHue = (hue + hShift * weight + 360f) % 360f;
                                    float newSat = Math.Clamp(satOrig * (1f + sRatio * weight), 0f, 1f);
                                    // The weight 4L(1 − L) peaks at mid lightness and is 0 at
                                    // black and white.
                                    float newLum = 4f * lightness * (1f - lightness);
                                    float newLightness = Math.Clamp(lightness + lShift * newLum * weight, 0f, 1f);

                                    HslToRgb(newHue, newSat, newLightness, out curR, out curG, out curB);
                                }
                            }
                        }

                        // Vibrance and a share of dehaze both feed this extra-saturation term.
                        float grayMixerTextureLimit = vibNorm + dehazeNorm * 0.18f;
                        if (MathF.Abs(satMul - 1f) > 0.005f || MathF.Abs(grayMixerTextureLimit) > 0.005f)
                        {
                            float mx = MathF.Max(curR, MathF.Max(curG, curB));
                            float mn = MathF.Min(curR, MathF.Min(curG, curB));
                            float l = 0.2126f * curR + 0.7152f * curG + 0.0722f * curB;
                            // HSV-style saturation used to favour weakly coloured pixels; black
                            // gives 0.
                            float orig = mx > 0.001f ? (mx - mn) / mx : 0f;

                            float targetMask = 1f;
                            if (grayMixerTextureLimit > 0 && mx - mn > 0.01f)
                            {
                                float deg = ComputeHueDeg(curR, curG, curB, mx, mx - mn);
                                // Hues within 25° of 30° get less vibrance, down to 0.45 of full
                                // at exactly 30°.
                                if (deg >= 10 && deg <= 55)
                                {
                                    float d = MathF.Abs(deg - 30f) / 25f;
                                    targetMask = 0.45f + 0.55f * Math.Clamp(d, 0f, 1f);
                                }
                            }

                            // Vibrance adds more to low-saturation colours through (1 − orig).
                            // Example: satMul 1, vibrance +50, orig 0.2 and mask 1 give 1 + 0.5 ×
                            // 0.8 × 0.65 = 1.26.
                            float vibratedSat = satMul + grayMixerTextureLimit * (1f - orig) * targetMask * 0.65f;

                            // Scaling each channel around Rec. 709 luma changes chroma while
                            // keeping that luma.
                            curR = Math.Clamp(l + (curR - l) * vibratedSat, 0f, 1f);
                            curG = Math.Clamp(l + (curG - l) * vibratedSat, 0f, 1f);
                            curB = Math.Clamp(l + (curB - l) * vibratedSat, 0f, 1f);
                        }

                        if (hasColorGrade)
                        {
                            float postLuma = 0.2126f * curR + 0.7152f * curG + 0.0722f * curB;
                            // Shadow and highlight masks rise from 0 at cgCenter to 1 over a span
                            // set by blending, at least 0.15, and are raised to the 1.6 power.
                            // Midtones get whatever weight is left.
                            float shadowMask = MathF.Pow(Math.Clamp((cgCenter - postLuma) / Math.Max(0.15f, cgCenter * cgBlend), 0f, 1f), 1.6f);
                            float highlightMask = MathF.Pow(Math.Clamp((postLuma - cgCenter) / Math.Max(0.15f, (1f - cgCenter) * cgBlend), 0f, 1f), 1.6f);
                            float midtoneMask = MathF.Max(0f, 1f - shadowMask - highlightMask);

                            // Tint fades out only above luma 0.9375, so near-white pixels stay
                            // neutral.
                            float chromaMask = Math.Clamp((1f - postLuma) * 16f, 0f, 1f);

                            // Global tint is added everywhere at 0.75 strength. Luminance terms
                            // are weighted by 4L(1 − L), so black and white do not move.
                            curR = Math.Clamp(curR + (sdR * shadowMask + mdR * midtoneMask + htR * highlightMask + glR * 0.75f) * chromaMask +
                                                       (shLum * shadowMask + mdLum * midtoneMask + htLum * highlightMask + glToneLum) * (4f * postLuma * (1f - postLuma)), 0f, 1f);
                            curG = Math.Clamp(curG + (sdG * shadowMask + mdG * midtoneMask + htG * highlightMask + glG * 0.75f) * chromaMask +
                                                       (shLum * shadowMask + mdLum * midtoneMask + htLum * highlightMask + glToneLum) * (4f * postLuma * (1f - postLuma)), 0f, 1f);
                            curB = Math.Clamp(curB + (sdB * shadowMask + mdB * midtoneMask + htB * highlightMask + glB * 0.75f) * chromaMask +
                                                       (shLum * shadowMask + mdLum * midtoneMask + htLum * highlightMask + glToneLum) * (4f * postLuma * (1f - postLuma)), 0f, 1f);
                        }

                        // Grayscale runs last, so every earlier step shapes the gray level it
                        // reads.
                        if (p.ConvertToGrayscale)
                        {
                            float mx = MathF.Max(curR, MathF.Max(curG, curB));
                            float mn = MathF.Min(curR, MathF.Min(curG, curB));
                            float l = 0.2126f * curR + 0.7152f * curG + 0.0722f * curB;
                            float dl = mx - mn;
                            if (dl > 0.005f)
                            {
                                // The gray mixer brightens or darkens by source hue, weighted by
                                // HSV saturation and by mid lightness.
                                int hIdx = (int)(ComputeHueDeg(curR, curG, curB, mx, dl) + 0.5f) % 360;
                                float wMask = dl / Math.Max(0.001f, mx);
                                l = Math.Clamp(l + grayMixerShifts[hIdx] * wMask * (4f * l * (1f - l)), 0f, 1f);
                            }
                            // Near-gray pixels skip the mixer and take plain Rec. 709 luma.
                            float gray = l;
                            curB = gray;
                            curG = gray;
                            curR = gray;
                        }

                        // Same flat index as Apply: ((b × 33 + g) × 33 + r) × 3.
                        int outIdx = ((b * LutSize + gr) * LutSize + r) * 3;
                        lut[outIdx] = Math.Clamp(curR, 0f, 1f);
                        lut[outIdx + 1] = Math.Clamp(curG, 0f, 1f);
                        lut[outIdx + 2] = Math.Clamp(curB, 0f, 1f);
                    }
                }
            }
            return lut;
        }

        /// <summary>
        /// Identity up to 0.85. Above that, 0.85 + 0.15 × e / (e + 0.15) approaches 1 but never
        /// reaches it. Example: 1.0 → 0.85 + 0.15 × 0.5 = 0.925.
        /// </summary>
        private static float SoftHighlightRolloff(float x)
        {
            if (x <= 0f) return 0f;
            if (x <= 0.85f) return x;
            float extra = x - 0.85f;
            return 0.85f + 0.15f * (extra / (extra + 0.15f));
        }

        /// <summary>
        /// Adds together the deviations of a sine S-curve and of a cubic centred on 0.5. Both
        /// deviations are zero at 0, 0.5 and 1, so those three points never move. The slider is
        /// scaled by 0.45 first.
        /// </summary>
        private static float ApplySmoothContrast(float x, float contrast)
        {
            float cp = contrast * 0.45f;
            float sCurve = x + cp * MathF.Sin(MathF.PI * 2f * (x - 0.5f)) * 0.25f;
            float cLin = x - 0.5f;
            float linC = x + cp * cLin * (1f - 4f * cLin * cLin);
            return Math.Clamp(sCurve + linC - x, 0f, 1f);
        }

        /// <summary>
        /// Each slider acts through a Gaussian bump centred in its band. Shadows centre at half the
        /// shadow split, darks between the shadow and midtone splits, lights between midtone and
        /// highlight, highlights between the highlight split and 1. Widths are floored at 0.08 or
        /// 0.1, which also covers inverted splits. Shadows are damped by (1 − x) and highlights by
        /// x.
        /// </summary>
        private static float ApplyParametric(float x, float sh, float dk, float lt, float hi, float sSplit, float mSplit, float hSplit)
        {
            float cShadows = MathF.Exp(-MathF.Pow((x - (sSplit * 0.5f)) / Math.Max(0.08f, sSplit * 0.65f), 2f)) * (1f - x);
            float cDarks = MathF.Exp(-MathF.Pow((x - (sSplit + mSplit) * 0.5f) / Math.Max(0.1f, (mSplit - sSplit) * 0.85f), 2f));
            float cLights = MathF.Exp(-MathF.Pow((x - (mSplit + hSplit) * 0.5f) / Math.Max(0.1f, (hSplit - mSplit) * 0.85f), 2f));
            float cHighs = MathF.Exp(-MathF.Pow((x - (hSplit + 1f) * 0.5f) / Math.Max(0.08f, (1f - hSplit) * 0.65f), 2f)) * x;

            // The 0.22 × sin(πx) factor keeps 0 and 1 fixed and caps the shift.
            float chBlend = (sh * cShadows + dk * cDarks + lt * cLights + hi * cHighs) * 0.22f * MathF.Sin(x * MathF.PI);
            return Math.Clamp(x + chBlend, 0f, 1f);
        }

        /// <summary>
        /// Builds a 3×3 matrix for the column vector (r, g, b). Hue sliders move part of each
        /// primary into a neighbouring channel, and saturation sliders stretch each column around
        /// its mean. Each row is then normalised to sum 1, so neutral gray stays gray; rows whose
        /// sum is within 0.01 of zero are left as they are.
        /// </summary>
        private static void BuildCalibrationMatrix(XmpProfile p, out float m00, out float m01, out float m02,
                                                   out float m10, out float m11, out float m12,
                                                   out float m20, out float m21, out float m22)
        {
            m00 = 1f; m01 = 0f; m02 = 0f;
            m10 = 0f; m11 = 1f; m12 = 0f;
            m20 = 0f; m21 = 0f; m22 = 1f;

            float rh = (float)(p.RedHue / 100.0);
            float rs = (float)(p.RedSaturation / 100.0);
            float gh = (float)(p.GreenHue / 100.0);
            float gs = (float)(p.GreenSaturation / 100.0);
            float bh = (float)(p.BlueHue / 100.0);
            float bs = (float)(p.BlueSaturation / 100.0);

            // Hue shifts are asymmetric: positive and negative slider values use different
            // strengths.
            float tiltR = rh > 0f ? rh * 0.24f : rh * 0.08f;
            float yellowTiltOut = rh < 0f ? (-rh) * 0.2f : (-rh) * 0.06f;
            float yellowTiltIn = gh > 0f ? gh * 0.24f : gh * 0.08f;
            float greenTiltOut = gh < 0f ? (-gh) * 0.22f : (-gh) * 0.08f;
            float bTiltOut = bh < 0f ? (-bh) * 0.28f : (-bh) * 0.08f;
            float bTiltOut2 = bh > 0f ? bh * 0.22f : (-bh) * 0.06f;

            // Each column starts summing to 1, so the hue step alone moves colour without changing
            // a primary's total.
            m00 = 1f - tiltR - yellowTiltOut;
            m10 = tiltR;
            m20 = yellowTiltOut;

            m01 = greenTiltOut;
            m11 = 1f - greenTiltOut - yellowTiltIn;
            m21 = yellowTiltIn;

            m02 = bTiltOut2;
            m12 = bTiltOut;
            m22 = 1f - bTiltOut2 - bTiltOut;

            // Each call adjusts one column, which is where that input primary ends up.
            ApplyPrimarySaturation(ref m00, ref m10, ref m20, rs * 0.35f, 0);
            ApplyPrimarySaturation(ref m01, ref m11, ref m21, gs * 0.35f, 1);
            ApplyPrimarySaturation(ref m02, ref m12, ref m22, bs * 0.35f, 2);

            // Normalising rows after the saturation step restores the gray-stays-gray rule.
            float rowSum0 = m00 + m01 + m02;
            if (MathF.Abs(rowSum0) > 0.01f)
            {
                m00 /= rowSum0; m01 /= rowSum0; m02 /= rowSum0;
            }
            float rowSum1 = m10 + m11 + m12;
            if (MathF.Abs(rowSum1) > 0.01f)
            {
                m10 /= rowSum1; m11 /= rowSum1; m12 /= rowSum1;
            }
            float rowSum2 = m20 + m21 + m22;
            if (MathF.Abs(rowSum2) > 0.01f)
            {
                m20 /= rowSum2; m21 /= rowSum2; m22 /= rowSum2;
            }
        }

        private static void ApplyPrimarySaturation(ref float r, ref float g, ref float b, float satDelta, int primaryIdx)
        {
            if (MathF.Abs(satDelta) < 0.001f) return;
            // Pushes the three entries away from their average by 1 + satDelta, or pulls them in
            // when it is negative.
            float luma = (r + g + b) / 3f;
            float sMul = 1f + satDelta;
            r = luma + (r - luma) * sMul;
            g = luma + (g - luma) * sMul;
            b = luma + (b - luma) * sMul;
        }

        /// <summary>
        /// Turns a grade hue and saturation into an RGB offset around zero: the fully saturated
        /// colour at that hue minus its mean, times 0.28 at 100% saturation. Example: hue 0 and
        /// saturation 100 give pure red (1, 0, 0), mean 1/3, offsets (0.187, −0.093, −0.093).
        /// </summary>
        private static void HueSatToTintOffset(float hueDeg, float satPct, out float dr, out float dg, out float db)
        {
            if (satPct <= 0.1f)
            {
                dr = dg = db = 0f;
                return;
            }
            // The double modulo wraps negative hues, e.g. −30 → 330.
            HslToRgb((hueDeg % 360f + 360f) % 360f, 1f, 0.5f, out float hr, out float hg, out float hb);
            float lumH = (hr + hg + hb) / 3f;
            float intensity = (satPct / 100f) * 0.28f;
            dr = (hr - lumH) * intensity;
            dg = (hg - lumH) * intensity;
            db = (hb - lumH) * intensity;
        }

        private static float[] ByteCurveToFloat(byte[] bCurve)
        {
            // Returns null for a missing or wrongly sized table, which CompileLut3D treats as no
            // curve.
            if (bCurve == null || bCurve.Length != 256) return null;
            float[] f = new float[256];
            for (int i = 0; i < 256; i++)
            {
                f[i] = bCurve[i] / 255f;
            }
            return f;
        }

        /// <summary>
        /// Linear interpolation between the two nearest of 256 entries. x = 1 lands on index 255,
        /// where both neighbours are the same entry.
        /// </summary>
        private static float SampleCurveFloat(float[] curve, float x)
        {
            float fVal = Math.Clamp(x, 0f, 1f) * 255f;
            int idx0 = (int)fVal;
            int idx1 = idx0 < 255 ? idx0 + 1 : 255;
            float frac = fVal - idx0;
            return curve[idx0] + (curve[idx1] - curve[idx0]) * frac;
        }

        /// <summary>
        /// Finds the anchor pair around deg and blends their values with smoothstep, so each slider
        /// eases in and out between anchors. From 325° up, magenta (index 7) blends towards red
        /// (index 0) at 360°. Example: 45° lies halfway between 30° and 60°, so d = 0.5 and weight
        /// = 0.5.
        /// </summary>
        private static void Interpolate8Channel(int deg, double[] arr0, double[] arr1, double[] arr2, out float v0, out float v1, out float v2)
        {
            // These defaults cover the wrap segment in case no anchor pair matches.
            int i0 = 7, i1 = 0;
            float a0 = HslAnchors[7], a1 = 360f;
            for (int k = 0; k < 8; k++)
            {
                float anchor = HslAnchors[k];
                float nextAnchor = k < 7 ? HslAnchors[k + 1] : 360f;
                if (deg >= anchor && deg < nextAnchor)
                {
                    i0 = k;
                    i1 = (k + 1) % 8;
                    a0 = anchor;
                    a1 = nextAnchor;
                    break;
                }
            }
            float d = a1 > a0 ? (deg - a0) / (a1 - a0) : 0f;
            // Smoothstep gives zero slope at both anchors, so the blend does not kink there.
            float weight = d * d * (3f - 2f * d);

            v0 = (float)(arr0[i0] * (1f - weight) + arr0[i1] * weight);
            v1 = (float)(arr1[i0] * (1f - weight) + arr1[i1] * weight);
            v2 = (float)(arr2[i0] * (1f - weight) + arr2[i1] * weight);
        }

        /// <summary>
        /// Hue in degrees from 0 to 360; delta must be positive. When channels tie for the maximum,
        /// red wins, then green.
        /// </summary>
        private static float ComputeHueDeg(float r, float g, float b, float cMax, float delta)
        {
            float hue;
            if (cMax == r)
            {
                // C# % keeps the sign, so a negative ratio gives a negative hue, which the return
                // line moves into range.
                hue = 60f * ((g - b) / delta % 6f);
            }
            else if (cMax == g)
            {
                hue = 60f * ((b - r) / delta + 2f);
            }
            else
            {
                hue = 60f * ((r - g) / delta + 4f);
            }
            return hue < 0f ? hue + 360f : hue;
        }

        /// <summary>
        /// Returns the source unchanged for a null profile or an intensity of 0 or less; anything
        /// above 100 acts as 100. Otherwise it converts to Bgra32 if needed and maps each pixel
        /// through the 3D table. It then applies the vignette and blends with the original by
        /// intensity / 100, copying alpha unchanged.
        /// </summary>
        public static BitmapSource Apply(BitmapSource source, XmpProfile profile, int intensity = 100)
        {
            if (profile == null || intensity <= 0) return source;

            float alpha = (float)Math.Clamp(intensity / 100.0, 0.0, 1.0);
            float invAlpha = 1f - alpha;
            float[] lut = EnsureCompiledLut3D(profile);

            // null! only marks that a conversion is needed below.
            BitmapSource bgraSrc = source.Format == PixelFormats.Bgra32 ? source : null!;
            if (bgraSrc == null)
            {
                var conv = new FormatConvertedBitmap();
                conv.BeginInit();
                conv.Source = source;
                conv.DestinationFormat = PixelFormats.Bgra32;
                conv.EndInit();
                // Frozen so the converted bitmap can be read from the worker threads.
                conv.Freeze();
                bgraSrc = conv;
            }

            int w = bgraSrc.PixelWidth;
            int h = bgraSrc.PixelHeight;
            // Tight stride of four bytes per pixel, matching Bgra32.
            int stride = w * 4;
            int size = stride * h;

            // Pooled buffers can be longer than size, and only the first size bytes are used. Both
            // buffers go back to the pool in finally, even on failure.
            byte[] srcPixels = ArrayPool<byte>.Shared.Rent(size);
            byte[] dstPixels = ArrayPool<byte>.Shared.Rent(size);

            bool hasVignette = Math.Abs(profile.VignetteAmount) > 0.5;
            // Amount ±100 scales to ±0.65, so negative values darken the edges and positive values
            // brighten them.
            float vigStrength = (float)(profile.VignetteAmount / 100.0) * 0.65f;
            float vigMid = (float)(profile.VignetteMidpoint / 100.0);
            // Feather is floored at 0.15, which also keeps the divide in the ramp away from zero.
            float vigFeather = Math.Max(0.15f, (float)(profile.VignetteFeather / 100.0));
            float halfW = w * 0.5f;
            float halfH = h * 0.5f;
            // Guards a zero-size image from dividing by zero.
            float invHalfW = halfW > 0f ? 1f / halfW : 1f;
            float invHalfH = halfH > 0f ? 1f / halfH : 1f;

            try
            {
                bgraSrc.CopyPixels(srcPixels, stride, 0);

                // Rows are independent: each iteration reads srcPixels and writes only its own row
                // of dstPixels, so no locking is needed.
                Parallel.For(0, h, Workers, y =>
                {
                    int rowOffset = y * stride;
                    // Vertical distance scaled so the top and bottom edges sit at ±1.
                    float dy = hasVignette ? (y - halfH) * invHalfH : 0f;
                    float dySq = dy * dy;

                    int p = rowOffset;
                    for (int x = 0; x < w; x++)
                    {
                        byte sB = srcPixels[p];
                        byte sG = srcPixels[p + 1];
                        byte sR = srcPixels[p + 2];
                        byte sA = srcPixels[p + 3];

                        // 0.1254902 is 32/255, mapping a byte 0..255 onto grid coordinate 0..32.
                        // For example, 128 → 16.06, which is cell 16 with fraction 0.06.
                        float inR = sR * 0.1254902f;
                        float inG = sG * 0.1254902f;
                        float inB = sB * 0.1254902f;

                        int floorR = (int)inR;
                        int floorG = (int)inG;
                        int floorB = (int)inB;

                        // A byte of 255 lands exactly on 32, so the upper corner is clamped to the
                        // last index and its weight is 0.
                        int ceilR = floorR < LutMaxIdx ? floorR + 1 : LutMaxIdx;
                        int ceilG = floorG < LutMaxIdx ? floorG + 1 : LutMaxIdx;
                        int ceilB = floorB < LutMaxIdx ? floorB + 1 : LutMaxIdx;

                        float fracR = inR - floorR;
                        float fracG = inG - floorG;
                        float fracB = inB - floorB;

                        // Strides in the flat table: red 3, green 33 × 3 = 99, blue 33 × 33 × 3 =
                        // 3267.
                        int base000 = floorB * 3267 + floorG * 99 + floorR * 3;
                        int gridR = (ceilR - floorR) * 3;
                        int gridG = (ceilG - floorG) * 99;
                        int gridB = (ceilB - floorB) * 3267;

                        int o000 = base000;
                        int o111 = base000 + gridR + gridG + gridB;

                        float outR, outG, outB;

                        // Tetrahedral interpolation splits the cube into six tetrahedra by
                        // ordering the three fractions. Each branch blends the four corners on the
                        // path from 000 to 111, with weights that sum to 1. Example: fractions R
                        // 0.6, G 0.3, B 0.1 use this first branch with weights 0.4, 0.3, 0.2 and
                        // 0.1.
                        if (fracR >= fracG)
                        {
                            if (fracG >= fracB)
                            {
                                int o100 = base000 + gridR;
                                int o110 = base000 + gridR + gridG;
                                float w00 = 1f - fracR;
                                float w10 = fracR - fracG;
                                float w11 = fracG - fracB;
                                float w01 = fracB;
                                outR = w00 * lut[o000] + w10 * lut[o100] + w11 * lut[o110] + w01 * lut[o111];
                                outG = w00 * lut[o000 + 1] + w10 * lut[o100 + 1] + w11 * lut[o110 + 1] + w01 * lut[o111 + 1];
                                outB = w00 * lut[o000 + 2] + w10 * lut[o100 + 2] + w11 * lut[o110 + 2] + w01 * lut[o111 + 2];
                            }
                            else if (fracR >= fracB)
                            {
                                int o100 = base000 + gridR;
                                int o101 = base000 + gridR + gridB;
                                float w00 = 1f - fracR;
                                float w10 = fracR - fracB;
                                float w11 = fracB - fracG;
                                float w01 = fracG;
                                outR = w00 * lut[o000] + w10 * lut[o100] + w11 * lut[o101] + w01 * lut[o111];
                                outG = w00 * lut[o000 + 1] + w10 * lut[o100 + 1] + w11 * lut[o101 + 1] + w01 * lut[o111 + 1];
                                outB = w00 * lut[o000 + 2] + w10 * lut[o100 + 2] + w11 * lut[o101 + 2] + w01 * lut[o111 + 2];
                            }
                            else
                            {
                                int o001 = base000 + gridB;
                                int o101 = base000 + gridR + gridB;
                                float w00 = 1f - fracB;
                                float w10 = fracB - fracR;
                                float w11 = fracR - fracG;
                                float w01 = fracG;
                                outR = w00 * lut[o000] + w10 * lut[o001] + w11 * lut[o101] + w01 * lut[o111];
                                outG = w00 * lut[o000 + 1] + w10 * lut[o001 + 1] + w11 * lut[o101 + 1] + w01 * lut[o111 + 1];
                                outB = w00 * lut[o000 + 2] + w10 * lut[o001 + 2] + w11 * lut[o101 + 2] + w01 * lut[o111 + 2];
                            }
                        }
                        else
                        {
                            if (fracB >= fracG)
                            {
                                int o001 = base000 + gridB;
                                int o011 = base000 + gridG + gridB;
                                float w00 = 1f - fracB;
                                float w10 = fracB - fracG;
                                float w11 = fracG - fracR;
                                float w01 = fracR;
                                outR = w00 * lut[o000] + w10 * lut[o001] + w11 * lut[o011] + w01 * lut[o111];
                                outG = w00 * lut[o000 + 1] + w10 * lut[o001 + 1] + w11 * lut[o011 + 1] + w01 * lut[o111 + 1];
                                outB = w00 * lut[o000 + 2] + w10 * lut[o001 + 2] + w11 * lut[o011 + 2] + w01 * lut[o111 + 2];
                            }
                            else if (fracB >= fracR)
                            {
                                int o010 = base000 + gridG;
                                int o011 = base000 + gridG + gridB;
                                float w00 = 1f - fracG;
                                float w10 = fracG - fracB;
                                float w11 = fracB - fracR;
                                float w01 = fracR;
                                outR = w00 * lut[o000] + w10 * lut[o010] + w11 * lut[o011] + w01 * lut[o111];
                                outG = w00 * lut[o000 + 1] + w10 * lut[o010 + 1] + w11 * lut[o011 + 1] + w01 * lut[o111 + 1];
                                outB = w00 * lut[o000 + 2] + w10 * lut[o010 + 2] + w11 * lut[o011 + 2] + w01 * lut[o111 + 2];
                            }
                            else
                            {
                                int o010 = base000 + gridG;
                                int o110 = base000 + gridR + gridG;
                                float w00 = 1f - fracG;
                                float w10 = fracG - fracR;
                                float w11 = fracR - fracB;
                                float w01 = fracB;
                                outR = w00 * lut[o000] + w10 * lut[o010] + w11 * lut[o110] + w01 * lut[o111];
                                outG = w00 * lut[o000 + 1] + w10 * lut[o010 + 1] + w11 * lut[o110 + 1] + w01 * lut[o111 + 1];
                                outB = w00 * lut[o000 + 2] + w10 * lut[o010 + 2] + w11 * lut[o110 + 2] + w01 * lut[o111 + 2];
                            }
                        }

                        if (hasVignette)
                        {
                            float dx = (x - halfW) * invHalfW;
                            float distSq = dx * dx + dySq;
                            float distance = MathF.Sqrt(distSq);
                            // The ramp starts at 0.85 × midpoint from the centre and runs over the
                            // feather width with smoothstep. Corners sit at a distance of √2.
                            float t = Math.Clamp((distance - vigMid * 0.85f) / vigFeather, 0f, 1f);
                            float smoothStep = t * t * (3f - 2f * t);
                            // The multiplier stays within 0.25..1.35, so even the strongest
                            // vignette never turns the edge fully black.
                            float multiplier = Math.Clamp(1f + vigStrength * smoothStep, 0.25f, 1.35f);
                            outR = Math.Clamp(outR * multiplier, 0f, 1f);
                            outG = Math.Clamp(outG * multiplier, 0f, 1f);
                            outB = Math.Clamp(outB * multiplier, 0f, 1f);
                        }

                        float fR = outR * 255f;
                        float fG = outG * 255f;
                        float fB = outB * 255f;

                        // Blends the original and graded values, rounding the result. Intensity 50
                        // averages them.
                        dstPixels[p] = (byte)Math.Clamp((int)(sB * invAlpha + fB * alpha + 0.5f), 0, 255);
                        dstPixels[p + 1] = (byte)Math.Clamp((int)(sG * invAlpha + fG * alpha + 0.5f), 0, 255);
                        dstPixels[p + 2] = (byte)Math.Clamp((int)(sR * invAlpha + fR * alpha + 0.5f), 0, 255);
                        // Alpha is passed through so transparent areas stay as they were.
                        dstPixels[p + 3] = sA;

                        p += 4;
                    }
                });

                // The output keeps the source DPI and is frozen so it can be handed across
                // threads.
                var dst = BitmapSource.Create(w, h, source.DpiX, source.DpiY, PixelFormats.Bgra32, null, dstPixels, stride);
                dst.Freeze();
                return dst;
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(srcPixels);
                ArrayPool<byte>.Shared.Return(dstPixels);
            }
        }

        /// <summary>
        /// HSL to RGB with hue in degrees, expected in 0..360; anything from 300 up falls into the
        /// last sector. Saturation 1 and lightness 0.5 give the pure hue, e.g. 120 → (0, 1, 0).
        /// </summary>
        private static void HslToRgb(float hDeg, float s, float l, out float r, out float g, out float b)
        {
            // c is the chroma, x the second-largest component and m the amount added to all three
            // channels to reach the lightness.
            float c = (1f - MathF.Abs(2f * l - 1f)) * s;
            float hPrime = hDeg * (1f / 60f);
            float x = c * (1f - MathF.Abs((hPrime % 2f) - 1f));
            float m = l - c * 0.5f;

            float r1, g1, b1;
            if (hPrime < 1f)
            {
                r1 = c; g1 = x; b1 = 0f;
            }
            else if (hPrime < 2f)
            {
                r1 = x; g1 = c; b1 = 0f;
            }
            else if (hPrime < 3f)
            {
                r1 = 0f; g1 = c; b1 = x;
            }
            else if (hPrime < 4f)
            {
                r1 = 0f; g1 = x; b1 = c;
            }
            else if (hPrime < 5f)
            {
                r1 = x; g1 = 0f; b1 = c;
            }
            else
            {
                r1 = c; g1 = 0f; b1 = x;
            }

            r = r1 + m;
            g = g1 + m;
            b = b1 + m;
        }
    }
}
