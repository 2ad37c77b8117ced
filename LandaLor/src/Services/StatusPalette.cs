/*
 * Supplies frozen, shared brushes for four status states: success, error, warning and neutral.
 * Each state has a background, border, foreground and a lighter dot shade. DotForForeground maps a
 * foreground brush to its matching dot.
 */
using System.Windows.Media;

namespace LandaLor.Services;

/// <summary>
/// App-wide status color tokens. Indicator dots are lighter than text/border.
/// </summary>
public static class StatusPalette
{
    public static Brush DotForForeground(Brush foreground)
    {
        // Brushes are compared by reference, so only the exact instances exposed here match. A new
        // brush of the same color does not.
        if (foreground == SuccessForeground) return SuccessDot;
        if (foreground == WarningForeground) return WarningDot;
        if (foreground == NeutralForeground) return NeutralDot;
        if (foreground == ErrorForeground) return ErrorDot;
        // An unrecognised foreground is returned unchanged as its own dot, and null falls back to
        // the error dot.
        return foreground ?? ErrorDot;
    }

    private static Brush Create(string hex)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        // Freezing makes the brush read-only so one static instance can be shared across threads.
        brush.Freeze();
        return brush;
    }

    public static Brush SuccessBackground { get; } = Create("#ECFDF5");
    public static Brush SuccessBorder { get; } = Create("#86EFAC");
    public static Brush SuccessForeground { get; } = Create("#15803D");
    public static Brush SuccessDot { get; } = Create("#22C55E");

    public static Brush ErrorBackground { get; } = Create("#FEF2F2");
    public static Brush ErrorBorder { get; } = Create("#FCA5A5");
    public static Brush ErrorForeground { get; } = Create("#DC2626");
    public static Brush ErrorDot { get; } = Create("#EF4444");

    public static Brush WarningBackground { get; } = Create("#FFFBEB");
    public static Brush WarningBorder { get; } = Create("#FCD34D");
    public static Brush WarningForeground { get; } = Create("#B45309");
    public static Brush WarningDot { get; } = Create("#F59E0B");

    public static Brush NeutralBackground { get; } = Create("#F8FAFC");
    public static Brush NeutralBorder { get; } = Create("#CBD5E1");
    public static Brush NeutralForeground { get; } = Create("#475569");
    public static Brush NeutralDot { get; } = Create("#94A3B8");
}
