/*
 * A TextBlock whose underline skips the glyphs' ink. With IsUnderline set, the text is laid out
 * once more as FormattedText with the block's font, size, wrapping, alignment and padding, and
 * SkipInkUnderlineRenderer draws the segments under each visual line in the block's Foreground.
 * TextBlock seals its own rendering, so the underline lives in an extra child visual drawn on top
 * of the text. It is redrawn whenever one of those inputs or the block's size changes. The welcome
 * screen's text items use it, and the welcome editor reads IsUnderline to fit the selection box.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace LandaLor.Controls;

public class SkipInkTextBlock : TextBlock
{
    public static readonly DependencyProperty IsUnderlineProperty = DependencyProperty.Register(
        nameof(IsUnderline), typeof(bool), typeof(SkipInkTextBlock),
        new FrameworkPropertyMetadata(false, OnUnderlineInputChanged));

    /// <summary>
    /// Every input of the text's layout or colour also redraws the underline; the callbacks run
    /// after TextBlock's own.
    /// </summary>
    static SkipInkTextBlock()
    {
        foreach (var property in new[] { TextProperty, FontFamilyProperty, FontSizeProperty, FontStyleProperty, FontWeightProperty, FontStretchProperty, ForegroundProperty, PaddingProperty, TextAlignmentProperty, TextWrappingProperty, FlowDirectionProperty })
        {
            property.OverrideMetadata(typeof(SkipInkTextBlock), new FrameworkPropertyMetadata(OnUnderlineInputChanged));
        }
    }

    private readonly DrawingVisual _underline = new();

    public SkipInkTextBlock()
    {
        AddVisualChild(_underline);
    }

    public bool IsUnderline { get => (bool)GetValue(IsUnderlineProperty); set => SetValue(IsUnderlineProperty, value); }

    /// <summary>
    /// The underline visual comes after TextBlock's own children, so it is drawn over the text.
    /// </summary>
    protected override int VisualChildrenCount => base.VisualChildrenCount + 1;

    protected override Visual GetVisualChild(int index) =>
        index == base.VisualChildrenCount ? _underline : base.GetVisualChild(index);

    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
    {
        base.OnRenderSizeChanged(sizeInfo);
        RedrawUnderline();
    }

    private static void OnUnderlineInputChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) =>
        ((SkipInkTextBlock)d).RedrawUnderline();

    /// <summary>
    /// Opening the visual clears what it held, so turning the underline off, emptying the text or
    /// an element not laid out yet leaves nothing drawn. Wrapped text is laid out in the content
    /// width with the block's alignment; a single line is laid out on its own and moved across
    /// the content width by the alignment, as TextBlock places it.
    /// </summary>
    private void RedrawUnderline()
    {
        using DrawingContext dc = _underline.RenderOpen();
        if (!IsUnderline || string.IsNullOrWhiteSpace(Text) || ActualWidth <= 0) return;

        double boxWidth = Math.Max(1.0, ActualWidth - Padding.Left - Padding.Right);
        var formatted = new FormattedText(
            Text,
            CultureInfo.CurrentUICulture,
            FlowDirection,
            new Typeface(FontFamily, FontStyle, FontWeight, FontStretch),
            FontSize,
            Foreground,
            VisualTreeHelper.GetDpi(this).PixelsPerDip);

        double lineLeft = 0;
        if (TextWrapping != TextWrapping.NoWrap)
        {
            formatted.MaxTextWidth = boxWidth;
            formatted.TextAlignment = TextAlignment;
        }
        else
        {
            lineLeft = TextAlignment switch
            {
                TextAlignment.Right => boxWidth - formatted.WidthIncludingTrailingWhitespace,
                TextAlignment.Center => (boxWidth - formatted.WidthIncludingTrailingWhitespace) / 2.0,
                _ => 0.0,
            };
        }

        bool isBold = FontWeight.ToOpenTypeWeight() >= FontWeights.SemiBold.ToOpenTypeWeight();
        SkipInkUnderlineRenderer.DrawSkipInkUnderlines(
            dc, formatted, new Point(Padding.Left + lineLeft, Padding.Top), Text, FontSize, isBold, Foreground);
    }
}
