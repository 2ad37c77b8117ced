/*
 * Holds the shared brush palette for the printer status card: Ok, Warn, Err and Print state sets,
 * each with background, border, foreground and dot brushes, plus neutral card and pill brushes.
 * Every field is a static readonly brush built once through CreateFrozenBrush when the MainWindow
 * type initialises, so all windows reuse the same instances instead of allocating per status
 * update. Nullable annotations are switched off for this file.
 */
#nullable disable

using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;

namespace LandaLor;

public partial class MainWindow
{
    // ─── DNP status colors (static brushes — alloc minimized) ───
    internal static readonly System.Windows.Media.SolidColorBrush DnpOkBg =
        CreateFrozenBrush(System.Windows.Media.Color.FromRgb(236, 253, 245));
    /// <summary>
    /// DnpOkBg, DnpOkBorder and DnpOkDot repeat the RGB values of EiEmeraldSoft, EiEmeraldBorder
    /// and EiEmerald in the print-tab palette; they are separate instances, so recolouring one set
    /// leaves the other unchanged.
    /// </summary>
    internal static readonly System.Windows.Media.SolidColorBrush DnpOkBorder =
        CreateFrozenBrush(System.Windows.Media.Color.FromRgb(167, 243, 208));
    internal static readonly System.Windows.Media.SolidColorBrush DnpOkFg =
        CreateFrozenBrush(System.Windows.Media.Color.FromRgb(6, 95, 70));
    internal static readonly System.Windows.Media.SolidColorBrush DnpOkDot =
        CreateFrozenBrush(System.Windows.Media.Color.FromRgb(16, 185, 129));
    internal static readonly System.Windows.Media.SolidColorBrush DnpOkTrack =
        CreateFrozenBrush(System.Windows.Media.Color.FromRgb(209, 250, 229));

    /// <summary>
    /// The Warn set has no counterpart in the print-tab palette, and its dot colour differs from
    /// EiAmber, so the two ambers are not interchangeable.
    /// </summary>
    internal static readonly System.Windows.Media.SolidColorBrush DnpWarnBg =
        CreateFrozenBrush(System.Windows.Media.Color.FromRgb(255, 251, 235));
    internal static readonly System.Windows.Media.SolidColorBrush DnpWarnBorder =
        CreateFrozenBrush(System.Windows.Media.Color.FromRgb(252, 211, 77));
    internal static readonly System.Windows.Media.SolidColorBrush DnpWarnFg =
        CreateFrozenBrush(System.Windows.Media.Color.FromRgb(146, 64, 14));
    internal static readonly System.Windows.Media.SolidColorBrush DnpWarnDot =
        CreateFrozenBrush(System.Windows.Media.Color.FromRgb(245, 158, 11));
    internal static readonly System.Windows.Media.SolidColorBrush DnpWarnTrack =
        CreateFrozenBrush(System.Windows.Media.Color.FromRgb(254, 243, 199));

    /// <summary>
    /// DnpErrFg, DnpErrDot and DnpErrTrack share their RGB values with PrintOfflineFg,
    /// PrintOfflineDot and PrintOfflineBg.
    /// </summary>
    internal static readonly System.Windows.Media.SolidColorBrush DnpErrBg =
        CreateFrozenBrush(System.Windows.Media.Color.FromRgb(254, 242, 242));
    internal static readonly System.Windows.Media.SolidColorBrush DnpErrBorder =
        CreateFrozenBrush(System.Windows.Media.Color.FromRgb(252, 165, 165));
    internal static readonly System.Windows.Media.SolidColorBrush DnpErrFg =
        CreateFrozenBrush(System.Windows.Media.Color.FromRgb(185, 28, 28));
    internal static readonly System.Windows.Media.SolidColorBrush DnpErrDot =
        CreateFrozenBrush(System.Windows.Media.Color.FromRgb(239, 68, 68));
    internal static readonly System.Windows.Media.SolidColorBrush DnpErrTrack =
        CreateFrozenBrush(System.Windows.Media.Color.FromRgb(254, 226, 226));

    /// <summary>
    /// Unlike Ok, Warn and Err, the Print set defines no track brush; its Bg, Fg and Dot equal
    /// EiBlueSoft, EiBlueDark and EiBlue, while DnpPrintBorder differs from EiBlueBorder.
    /// </summary>
    internal static readonly System.Windows.Media.SolidColorBrush DnpPrintBg =
        CreateFrozenBrush(System.Windows.Media.Color.FromRgb(239, 246, 255));
    internal static readonly System.Windows.Media.SolidColorBrush DnpPrintBorder =
        CreateFrozenBrush(System.Windows.Media.Color.FromRgb(147, 197, 253));
    internal static readonly System.Windows.Media.SolidColorBrush DnpPrintFg =
        CreateFrozenBrush(System.Windows.Media.Color.FromRgb(29, 78, 216));
    internal static readonly System.Windows.Media.SolidColorBrush DnpPrintDot =
        CreateFrozenBrush(System.Windows.Media.Color.FromRgb(59, 130, 246));

    /// <summary>
    /// DnpCardNeutralBorder uses the same RGB as PrintHeroIdleBorder.
    /// </summary>
    internal static readonly System.Windows.Media.SolidColorBrush DnpCardNeutralBg =
        CreateFrozenBrush(System.Windows.Media.Colors.White);
    internal static readonly System.Windows.Media.SolidColorBrush DnpCardNeutralBorder =
        CreateFrozenBrush(System.Windows.Media.Color.FromRgb(230, 224, 240));

    // Media pill neutral — slate
    internal static readonly System.Windows.Media.SolidColorBrush DnpNeutralPillBg =
        CreateFrozenBrush(System.Windows.Media.Color.FromRgb(241, 245, 249));
    /// <summary>
    /// Together with DnpNeutralPillBg above, DnpNeutralPillFg and DnpNeutralDot duplicate the
    /// PrintUnconfBg, PrintUnconfFg and PrintUnconfDot trio.
    /// </summary>
    internal static readonly System.Windows.Media.SolidColorBrush DnpNeutralPillFg =
        CreateFrozenBrush(System.Windows.Media.Color.FromRgb(100, 116, 139));
    internal static readonly System.Windows.Media.SolidColorBrush DnpNeutralDot =
        CreateFrozenBrush(System.Windows.Media.Color.FromRgb(148, 163, 184));
}
