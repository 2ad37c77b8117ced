/*
 * Gathers MainWindow's static shared data: snap-guide and welcome-screen brushes and dash
 * patterns, the names of built-in button images, two image caches keyed case-insensitively, and
 * the fixed choice lists for camera shutter, aperture, ISO, white balance, focus and exposure
 * compensation. All fields are static, so they are created once per process and every window reads
 * the same instances and cache contents.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace LandaLor;

public partial class MainWindow
{
    // ───────────────────── Snap guides ──────────────
    internal static readonly SolidColorBrush SnapGuidePink =
        CreateFrozenBrush(Color.FromRgb(236, 72, 153));
    internal static readonly SolidColorBrush SnapGuideViolet =
        CreateFrozenBrush(Color.FromRgb(121, 77, 238));
    internal static readonly SolidColorBrush SnapLabelBg =
        CreateFrozenBrush(Color.FromRgb(236, 72, 153));
    internal static readonly SolidColorBrush SnapCenterLabelBg =
        CreateFrozenBrush(Color.FromRgb(121, 77, 238));
    internal static readonly SolidColorBrush SnapGapBg =
        CreateFrozenBrush(Color.FromRgb(16, 185, 129));
    /// <summary>
    /// Dash pattern of 6 units drawn then 4 skipped, measured in multiples of the stroke thickness.
    /// </summary>
    internal static readonly DoubleCollection SnapDashArray =
        new DoubleCollection(new double[] { 6d, 4d });

    // ───────────────────── Built-in button assets ──────────────
    private static readonly HashSet<string> BuiltInButtonAssetNames =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "btn_done.png", "btn_retake.png", "btn_flip.png", "btn_print.png", "btn_qr.png", "btn_filters.png"
        };

    // ───────────────────── Welcome screen ──────────────
    private static readonly Brush WelcomeActiveBgBrush = FreezeBrush(Color.FromRgb(121, 77, 238));
    /// <summary>
    /// The idle pill is transparent, so it shows whatever lies behind it, while the idle toggle
    /// uses an opaque white fill with its own border brush.
    /// </summary>
    private static readonly Brush WelcomeIdlePillBgBrush = FreezeBrush(Colors.Transparent);
    private static readonly Brush WelcomeToggleIdleBgBrush = FreezeBrush(Colors.White);
    private static readonly Brush WelcomeActiveFgBrush = FreezeBrush(Colors.White);
    private static readonly Brush WelcomeIdleFgBrush = FreezeBrush(Color.FromRgb(39, 39, 42));
    private static readonly Brush WelcomeToggleIdleBorderBrush = FreezeBrush(Color.FromRgb(226, 232, 240));
    private static readonly Brush WelcomeCenterGuideBrush = FreezeBrush(Color.FromRgb(121, 77, 238));
    private static readonly Brush WelcomeCrossGuideBrush = FreezeBrush(Color.FromRgb(236, 72, 153));
    /// <summary>
    /// Welcome guides dash 10 units on and 6 off, longer than the snap guides' 6 and 4.
    /// </summary>
    private static readonly DoubleCollection WelcomeGuideDash = FreezeDash(new DoubleCollection { 10d, 6d });

    // ───────────────────── Image caches ──────────────
    private static readonly Dictionary<string, ImageSource> _galleryPreviewCache =
        new Dictionary<string, ImageSource>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The template thumbnail cache is concurrent so it can be read and filled from several
    /// threads, whereas _galleryPreviewCache above is a plain Dictionary and needs all access kept
    /// on one thread; both ignore key case, so keys differing only in case share one entry.
    /// </summary>
    private static readonly ConcurrentDictionary<string, BitmapSource> _templateThumbnailCache =
        new ConcurrentDictionary<string, BitmapSource>(StringComparer.OrdinalIgnoreCase);

    // ───────────────────── Camera setting choices ──────────────
    private static readonly string[] StandardShutterSpeeds =
    {
        "1/30s", "1/40s", "1/50s", "1/60s", "1/80s", "1/100s", "1/125s", "1/160s",
        "1/200s", "1/250s", "1/320s", "1/400s", "1/500s", "1/800s", "1/1000s"
    };

    private static readonly string[] StandardApertures =
    {
        "f/1.4", "f/1.8", "f/2.0", "f/2.8", "f/3.5", "f/4.0", "f/4.5", "f/5.6", "f/6.3",
        "f/7.1", "f/8.0", "f/9.0", "f/10", "f/11", "f/13", "f/16", "f/22"
    };

    /// <summary>
    /// Index 0 is "Auto", not a number, so code parsing an ISO choice must handle it apart.
    /// </summary>
    private static readonly string[] StandardIsos =
    {
        "Auto", "50", "100", "125", "160", "200", "250", "320", "400", "500", "640",
        "800", "1000", "1250", "1600", "2000", "2500", "3200", "6400"
    };

    /// <summary>
    /// Choices start with Flash rather than Auto, and "Custom" carries no Kelvin value in
    /// parentheses, unlike the others.
    /// </summary>
    private static readonly string[] StandardWhiteBalances =
    {
        "Flash (5500K)", "Auto (AWB)", "Daylight (5200K)", "Shade (7000K)", "Cloudy (6000K)",
        "Tungsten (3200K)", "Fluorescent (4000K)", "Custom"
    };

    private static readonly string[] StandardFocusModes =
    {
        "MF (Lấy nét tay)", "AF-S (Lấy nét đơn)", "AF-C (Lấy nét liên tục)", "DMF (Lấy nét hỗ trợ)"
    };

    /// <summary>
    /// Steps run symmetrically from -3.0 to +3.0 in 15 entries, so "0.0" sits at index 7; positive
    /// values keep an explicit plus sign.
    /// </summary>
    private static readonly string[] StandardExposureComps =
    {
        "-3.0", "-2.0", "-1.7", "-1.3", "-1.0", "-0.7", "-0.3", "0.0",
        "+0.3", "+0.7", "+1.0", "+1.3", "+1.7", "+2.0", "+3.0"
    };
}
