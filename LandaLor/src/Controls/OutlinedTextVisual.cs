/*
 * Draws a text item of the layout editor: the glyph outlines of Text, filled with FillBrush and
 * edged with a StrokeWidth outline in StrokeBrush, wrapped to the element's width, aligned by
 * TextAlignment and centred vertically in the box the editor sizes it to. The outline is drawn
 * first with a pen twice StrokeWidth wide and the fill over it, so only its outer half shows
 * around each glyph. Every property re-renders the element when it changes.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace LandaLor.Controls;

public class OutlinedTextVisual : FrameworkElement
{
    public static readonly DependencyProperty TextProperty = Register(nameof(Text), typeof(string), "");
    public static readonly DependencyProperty FontFamilyProperty = Register(nameof(FontFamily), typeof(FontFamily), new FontFamily("Segoe UI"));
    public static readonly DependencyProperty FontSizeProperty = Register(nameof(FontSize), typeof(double), 12.0);
    public static readonly DependencyProperty FillBrushProperty = Register(nameof(FillBrush), typeof(Brush), Brushes.Black);
    public static readonly DependencyProperty StrokeBrushProperty = Register(nameof(StrokeBrush), typeof(Brush), Brushes.White);
    public static readonly DependencyProperty StrokeWidthProperty = Register(nameof(StrokeWidth), typeof(double), 0.0);
    public static readonly DependencyProperty FontWeightProperty = Register(nameof(FontWeight), typeof(FontWeight), FontWeights.Normal);
    public static readonly DependencyProperty FontStyleProperty = Register(nameof(FontStyle), typeof(FontStyle), FontStyles.Normal);
    public static readonly DependencyProperty IsUnderlineProperty = Register(nameof(IsUnderline), typeof(bool), false);
    public static readonly DependencyProperty TextAlignmentProperty = Register(nameof(TextAlignment), typeof(TextAlignment), TextAlignment.Center);

    private static DependencyProperty Register(string name, Type type, object defaultValue) =>
        DependencyProperty.Register(name, type, typeof(OutlinedTextVisual),
            new FrameworkPropertyMetadata(defaultValue, FrameworkPropertyMetadataOptions.AffectsRender));

    public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }
    public FontFamily FontFamily { get => (FontFamily)GetValue(FontFamilyProperty); set => SetValue(FontFamilyProperty, value); }
    public double FontSize { get => (double)GetValue(FontSizeProperty); set => SetValue(FontSizeProperty, value); }
    public Brush FillBrush { get => (Brush)GetValue(FillBrushProperty); set => SetValue(FillBrushProperty, value); }
    public Brush StrokeBrush { get => (Brush)GetValue(StrokeBrushProperty); set => SetValue(StrokeBrushProperty, value); }
    public double StrokeWidth { get => (double)GetValue(StrokeWidthProperty); set => SetValue(StrokeWidthProperty, value); }
    public FontWeight FontWeight { get => (FontWeight)GetValue(FontWeightProperty); set => SetValue(FontWeightProperty, value); }
    public FontStyle FontStyle { get => (FontStyle)GetValue(FontStyleProperty); set => SetValue(FontStyleProperty, value); }
    public bool IsUnderline { get => (bool)GetValue(IsUnderlineProperty); set => SetValue(IsUnderlineProperty, value); }
    public TextAlignment TextAlignment { get => (TextAlignment)GetValue(TextAlignmentProperty); set => SetValue(TextAlignmentProperty, value); }

    protected override void OnRender(DrawingContext dc)
    {
        // A transparent fill over the whole box lets a click between the letters still reach the
        // element.
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
        if (string.IsNullOrEmpty(Text) || RenderSize.Width <= 0) return;

        var text = new FormattedText(
            Text,
            CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight,
            new Typeface(FontFamily, FontStyle, FontWeight, FontStretches.Normal),
            Math.Max(1.0, FontSize),
            FillBrush,
            VisualTreeHelper.GetDpi(this).PixelsPerDip)
        {
            MaxTextWidth = RenderSize.Width,
            TextAlignment = TextAlignment
        };
        if (IsUnderline) text.SetTextDecorations(TextDecorations.Underline);

        var glyphs = text.BuildGeometry(new Point(0, (RenderSize.Height - text.Height) / 2.0));
        if (StrokeWidth > 0 && StrokeBrush != null)
        {
            dc.DrawGeometry(null, new Pen(StrokeBrush, StrokeWidth * 2.0) { LineJoin = PenLineJoin.Round }, glyphs);
        }
        dc.DrawGeometry(FillBrush, null, glyphs);
    }
}
