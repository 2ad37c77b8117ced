/*
 * Defines the print tab's brush palette as static readonly fields on MainWindow: drop-zone
 * surfaces, blue, rose and emerald families in base, dark, soft and border shades, single amber
 * and danger accents, layout tab strip, hero card and badge brushes, online, offline and
 * unconfigured status-pill brushes, and a cloud icon colour. Each brush is built once through
 * CreateFrozenBrush at type initialisation and shared by every window, so view code swaps
 * references between these fields rather than creating brushes. This part also adds
 * INotifyPropertyChanged to the interface list, which the compiler applies to the whole partial
 * MainWindow type.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;

namespace LandaLor;

public partial class MainWindow : INotifyPropertyChanged
{
    // ───────────────────── Print-tab brushes ──────────────

    // Drop-zone idle (lavender)
    internal static readonly System.Windows.Media.SolidColorBrush EiViolet =
        CreateFrozenBrush(System.Windows.Media.Color.FromRgb(121, 77, 238));
    /// <summary>
    /// EiViolet above holds the same RGB as PrintGlassTabActiveBg, PrintHeroSelectedBorder,
    /// PrintBadgeSelectedBg, SnapGuideViolet, SnapCenterLabelBg and WelcomeActiveBgBrush; each is
    /// its own brush, so a palette change has to touch all of them.
    /// </summary>
    internal static readonly System.Windows.Media.SolidColorBrush EiVioletSoft =
        CreateFrozenBrush(System.Windows.Media.Color.FromRgb(243, 238, 255));
    internal static readonly System.Windows.Media.SolidColorBrush EiBorderDefault =
        CreateFrozenBrush(System.Windows.Media.Color.FromRgb(234, 226, 245));
    /// <summary>
    /// EiBorderDefault is close to, but not equal to, PrintHeroIdleBorder and DnpCardNeutralBorder.
    /// </summary>
    internal static readonly System.Windows.Media.SolidColorBrush EiSurfaceIdle =
        CreateFrozenBrush(System.Windows.Media.Color.FromRgb(250, 249, 254));
    /// <summary>
    /// EiWhite, PrintGlassTabActiveFg, PrintHeroIdleBg and DnpCardNeutralBg are four separate
    /// brushes built from Colors.White.
    /// </summary>
    internal static readonly System.Windows.Media.SolidColorBrush EiWhite =
        CreateFrozenBrush(System.Windows.Media.Colors.White);

    // Blue
    internal static readonly System.Windows.Media.SolidColorBrush EiBlue =
        CreateFrozenBrush(System.Windows.Media.Color.FromRgb(59, 130, 246));
    /// <summary>
    /// The blue base, dark and soft shades equal DnpPrintDot, DnpPrintFg and DnpPrintBg;
    /// EiBlueBorder is lighter than DnpPrintBorder.
    /// </summary>
    internal static readonly System.Windows.Media.SolidColorBrush EiBlueDark =
        CreateFrozenBrush(System.Windows.Media.Color.FromRgb(29, 78, 216));
    internal static readonly System.Windows.Media.SolidColorBrush EiBlueSoft =
        CreateFrozenBrush(System.Windows.Media.Color.FromRgb(239, 246, 255));
    internal static readonly System.Windows.Media.SolidColorBrush EiBlueBorder =
        CreateFrozenBrush(System.Windows.Media.Color.FromRgb(191, 219, 254));

    // Rose
    internal static readonly System.Windows.Media.SolidColorBrush EiRose =
        CreateFrozenBrush(System.Windows.Media.Color.FromRgb(236, 72, 153));
    /// <summary>
    /// EiRose above shares its RGB with SnapGuidePink, SnapLabelBg and WelcomeCrossGuideBrush.
    /// </summary>
    internal static readonly System.Windows.Media.SolidColorBrush EiRoseDark =
        CreateFrozenBrush(System.Windows.Media.Color.FromRgb(190, 24, 93));
    internal static readonly System.Windows.Media.SolidColorBrush EiRoseSoft =
        CreateFrozenBrush(System.Windows.Media.Color.FromRgb(253, 242, 248));
    internal static readonly System.Windows.Media.SolidColorBrush EiRoseBorder =
        CreateFrozenBrush(System.Windows.Media.Color.FromRgb(251, 207, 232));

    // Emerald
    internal static readonly System.Windows.Media.SolidColorBrush EiEmerald =
        CreateFrozenBrush(System.Windows.Media.Color.FromRgb(16, 185, 129));
    /// <summary>
    /// EiEmerald above matches DnpOkDot, PrintOnlineDot and SnapGapBg, but EiEmeraldDark differs
    /// from PrintOnlineFg, so emerald text and online-pill text are not the same shade.
    /// </summary>
    internal static readonly System.Windows.Media.SolidColorBrush EiEmeraldDark =
        CreateFrozenBrush(System.Windows.Media.Color.FromRgb(4, 120, 87));
    internal static readonly System.Windows.Media.SolidColorBrush EiEmeraldSoft =
        CreateFrozenBrush(System.Windows.Media.Color.FromRgb(236, 253, 245));
    internal static readonly System.Windows.Media.SolidColorBrush EiEmeraldBorder =
        CreateFrozenBrush(System.Windows.Media.Color.FromRgb(167, 243, 208));

    // Amber
    internal static readonly System.Windows.Media.SolidColorBrush EiAmber =
        CreateFrozenBrush(System.Windows.Media.Color.FromRgb(217, 119, 6));

    // Danger
    internal static readonly System.Windows.Media.SolidColorBrush EiDanger =
        CreateFrozenBrush(System.Windows.Media.Color.FromRgb(220, 38, 38));

    // Layout-tab strip + hero-card borders.
    internal static readonly System.Windows.Media.SolidColorBrush PrintGlassTabActiveBg =
        CreateFrozenBrush(System.Windows.Media.Color.FromRgb(121, 77, 238));   // soft violet pill
    /// <summary>
    /// The active tab border is a darker violet than the active fill above it.
    /// </summary>
    internal static readonly System.Windows.Media.SolidColorBrush PrintGlassTabActiveBorder =
        CreateFrozenBrush(System.Windows.Media.Color.FromRgb(99, 54, 212));
    internal static readonly System.Windows.Media.SolidColorBrush PrintGlassTabActiveFg =
        CreateFrozenBrush(System.Windows.Media.Colors.White);
    /// <summary>
    /// Only a foreground is defined for inactive tabs, unlike the active state's background, border
    /// and foreground.
    /// </summary>
    internal static readonly System.Windows.Media.SolidColorBrush PrintGlassTabInactiveFg =
        CreateFrozenBrush(System.Windows.Media.Color.FromRgb(104, 119, 155));  // soft slate-blue

    internal static readonly System.Windows.Media.SolidColorBrush PrintHeroSelectedBorder =
        CreateFrozenBrush(System.Windows.Media.Color.FromRgb(121, 77, 238));   // violet rim glow
    /// <summary>
    /// Hero card brushes pair a Selected and an Idle value for both border and background, so a
    /// selection change swaps two brushes.
    /// </summary>
    internal static readonly System.Windows.Media.SolidColorBrush PrintHeroIdleBorder =
        CreateFrozenBrush(System.Windows.Media.Color.FromRgb(230, 224, 240));
    internal static readonly System.Windows.Media.SolidColorBrush PrintHeroSelectedBg =
        CreateFrozenBrush(System.Windows.Media.Color.FromRgb(247, 244, 255));  // violet whisper
    internal static readonly System.Windows.Media.SolidColorBrush PrintHeroIdleBg =
        CreateFrozenBrush(System.Windows.Media.Colors.White);

    internal static readonly System.Windows.Media.SolidColorBrush PrintBadgeSelectedBg =
        CreateFrozenBrush(System.Windows.Media.Color.FromRgb(121, 77, 238));
    /// <summary>
    /// The idle badge brushes match PrintUnconfBg and PrintUnconfFg; no selected-badge foreground
    /// is defined in this palette.
    /// </summary>
    internal static readonly System.Windows.Media.SolidColorBrush PrintBadgeIdleBg =
        CreateFrozenBrush(System.Windows.Media.Color.FromRgb(241, 245, 249));
    internal static readonly System.Windows.Media.SolidColorBrush PrintBadgeIdleFg =
        CreateFrozenBrush(System.Windows.Media.Color.FromRgb(100, 116, 139));

    // Status pill — online / offline / unconfigured
    internal static readonly System.Windows.Media.SolidColorBrush PrintOnlineBg =
        CreateFrozenBrush(System.Windows.Media.Color.FromRgb(220, 252, 231));
    /// <summary>
    /// Each status-pill state has Bg, Fg and Dot brushes, so a state change sets three brushes
    /// together.
    /// </summary>
    internal static readonly System.Windows.Media.SolidColorBrush PrintOnlineFg =
        CreateFrozenBrush(System.Windows.Media.Color.FromRgb(15, 118, 110));
    internal static readonly System.Windows.Media.SolidColorBrush PrintOnlineDot =
        CreateFrozenBrush(System.Windows.Media.Color.FromRgb(16, 185, 129));
    /// <summary>
    /// The offline trio reuses the RGB of DnpErrTrack, DnpErrFg and DnpErrDot.
    /// </summary>
    internal static readonly System.Windows.Media.SolidColorBrush PrintOfflineBg =
        CreateFrozenBrush(System.Windows.Media.Color.FromRgb(254, 226, 226));
    internal static readonly System.Windows.Media.SolidColorBrush PrintOfflineFg =
        CreateFrozenBrush(System.Windows.Media.Color.FromRgb(185, 28, 28));
    internal static readonly System.Windows.Media.SolidColorBrush PrintOfflineDot =
        CreateFrozenBrush(System.Windows.Media.Color.FromRgb(239, 68, 68));
    /// <summary>
    /// The unconfigured trio is the same slate set as DnpNeutralPillBg, DnpNeutralPillFg and
    /// DnpNeutralDot.
    /// </summary>
    internal static readonly System.Windows.Media.SolidColorBrush PrintUnconfBg =
        CreateFrozenBrush(System.Windows.Media.Color.FromRgb(241, 245, 249));
    internal static readonly System.Windows.Media.SolidColorBrush PrintUnconfFg =
        CreateFrozenBrush(System.Windows.Media.Color.FromRgb(100, 116, 139));
    internal static readonly System.Windows.Media.SolidColorBrush PrintUnconfDot =
        CreateFrozenBrush(System.Windows.Media.Color.FromRgb(148, 163, 184));

    // Cloud-sync icon colour
    internal static readonly System.Windows.Media.SolidColorBrush PrintColorCloudIconGreen =
        CreateFrozenBrush(System.Windows.Media.Color.FromRgb(22, 163, 74));
}
