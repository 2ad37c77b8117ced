/*
 * Computes and draws underlines that skip glyph ink. Each visual line of a FormattedText is found
 * from per-character highlight bounds. A thin band under that line's baseline is intersected with
 * the text's outline geometry, and the x-ranges where glyphs cross the band are padded, merged and
 * cut out of the line. ComputeUnderlineSegments returns the remaining pieces as positioned
 * segments, and DrawSkipInkUnderlines turns each one into a rounded bar, optionally with a stroke
 * beneath the fill. Both take the origin the text is drawn at, so the segments line up with the
 * glyphs, and nothing is cached between calls.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace LandaLor.Controls;

/// <summary>
/// Принцип Word: линия строится под ТЕКСТОМ, затем из неё вычитаются участки,
/// где глифы пересекают полосу подчёркивания. Ни одна длинная линия
/// не может пересекать буквы.
/// </summary>
public static class SkipInkUnderlineRenderer
{
    /// <summary>
    /// One horizontal piece of underline in the same coordinates as origin; Y is the centre of the
    /// bar and Thickness its full height, so the bar spans Y ± Thickness/2.
    /// </summary>
    public readonly record struct UnderlineSegment(
        double StartX, double EndX, double Y, double Thickness);

    /// <summary>
    /// Horizontal extent of one visual line of text, wrapped or hard-broken, with Top as the
    /// smallest highlight top seen among its characters.
    /// </summary>
    private readonly record struct VisualLineSpan(
        double Left, double Right, double Top);

    /// <summary>
    /// Returns an empty list, not null, for null geometry, whitespace-only text or font sizes below
    /// 4, so callers can always iterate the result.
    /// </summary>
    public static IReadOnlyList<UnderlineSegment> ComputeUnderlineSegments(
        FormattedText? ft,
        Point origin,
        string? text,
        double fontSize,
        bool isBold)
    {
        var result = new List<UnderlineSegment>();
        if (ft == null || string.IsNullOrWhiteSpace(text) || fontSize < 4.0)
            return result;

        var lines = ExtractVisualLines(ft, origin, text, fontSize);
        if (lines.Count == 0) return result;

        // If the outline cannot be built, fillGeom stays null and every line gets one unbroken
        // underline.
        Geometry? fillGeom = null;
        try
        {
            fillGeom = ft.BuildGeometry(origin);
        }
        catch
        {
            fillGeom = null;
        }

        // Sizes scale with font size but have floors; at fontSize 40, not bold: thickness = 2.32,
        // offset = 5.8 below the baseline, bridgePad = 2.08, minSeg = max(6, max(5.568, 5.6)) = 6.
        double thickness = Math.Max(1.4, fontSize * (isBold ? 0.072 : 0.058));
        double offset = Math.Max(2.2, fontSize * 0.145);
        double bridgePad = Math.Max(2.0, fontSize * 0.052);

        // Pieces shorter than minSeg that are left between two glyph cuts are dropped rather than
        // drawn as tiny specks.
        double minSeg = Math.Max(6.0, Math.Max(thickness * 2.4, fontSize * 0.14));

        foreach (var ln in lines)
        {
            // Lines narrower than the bar thickness, or than 2 px, get no underline.
            if (ln.Right - ln.Left < Math.Max(2.0, thickness))
                continue;

            // ft.Baseline is the distance from a line's top to its baseline, so adding it to the
            // line's Top gives that line's baseline y; the bar centre sits offset below it.
            double baseline = ln.Top + ft.Baseline;
            double ySeg = baseline + offset;
            double verticalTop = ySeg - thickness * 0.5;
            double verticalBottom = ySeg + thickness * 0.5;

            // Запас по вертикали для полосы, в которой ищутся пересечения с глифами.
            double clipPad = Math.Max(0.8, thickness * 0.25);
            double clipTop = verticalTop - clipPad;
            double clipBottom = verticalBottom + clipPad;
            if (clipBottom <= clipTop) clipBottom = clipTop + thickness + 1.0;

            var rawClips = new List<(double X1, double X2)>();
            if (fillGeom != null && !fillGeom.IsEmpty())
            {
                try
                {
                    // The band is widened by 24 px on each side so glyph parts hanging past the
                    // line's highlight bounds are still caught.
                    var bandRect = new RectangleGeometry(new Rect(
                        ln.Left - 24, clipTop,
                        ln.Right - ln.Left + 48, clipBottom - clipTop));
                    var clipped = Geometry.Combine(
                        fillGeom, bandRect, GeometryCombineMode.Intersect, null);

                    if (clipped != null && !clipped.IsEmpty())
                    {
                        // After flattening with 0.4 px tolerance, figures consist of line and
                        // polyline segments, so the x-extent of each ink piece can be read from
                        // its points alone.
                        var flat = clipped.GetFlattenedPathGeometry(0.4, ToleranceType.Absolute);
                        foreach (var fig in flat.Figures)
                        {
                            double fMin = fig.StartPoint.X;
                            double fMax = fig.StartPoint.X;
                            foreach (var seg in fig.Segments)
                            {
                                if (seg is LineSegment ls)
                                {
                                    if (ls.Point.X < fMin) fMin = ls.Point.X;
                                    if (ls.Point.X > fMax) fMax = ls.Point.X;
                                }
                                else if (seg is PolyLineSegment pls)
                                {
                                    foreach (var p in pls.Points)
                                    {
                                        if (p.X < fMin) fMin = p.X;
                                        if (p.X > fMax) fMax = p.X;
                                    }
                                }
                            }
                            if (fMax >= fMin)
                            {
                                // Расширяем субтрактор на глифе горизонтально,
                                // чтобы между буквой и линией осталось видимое пространство.
                                rawClips.Add((fMin - bridgePad, fMax + bridgePad));
                            }
                        }
                    }
                }
                catch { }
            }

            // No glyph touches the band, or the intersection failed, so the whole line gets a
            // single segment.
            if (rawClips.Count == 0)
            {
                result.Add(new UnderlineSegment(ln.Left, ln.Right, ySeg, thickness));
                continue;
            }

            // Merge субтракторов (склеиваем пересекающиеся).
            rawClips.Sort((a, b) => a.X1.CompareTo(b.X1));
            // Because the clips are sorted by start, one pass can merge them: a clip starting
            // within 0.5 px of the current end extends it, so (10,20) and (20.3,25) become
            // (10,25), while (10,20) and (21,25) stay separate.
            var merged = new List<(double X1, double X2)>(rawClips.Count);
            var cur = rawClips[0];
            for (int i = 1; i < rawClips.Count; i++)
            {
                var nx = rawClips[i];
                if (nx.X1 <= cur.X2 + 0.5)
                {
                    if (nx.X2 > cur.X2) cur = (cur.X1, nx.X2);
                }
                else
                {
                    merged.Add(cur);
                    cur = nx;
                }
            }
            merged.Add(cur);

            // The cursor walks left to right: each clip ends the gap before it and moves the
            // cursor past its end; clips wholly left of the line are ignored, and the walk stops
            // at the first clip starting beyond the right edge.
            double cursor = ln.Left;
            foreach (var clip in merged)
            {
                if (clip.X2 <= ln.Left) continue;
                if (clip.X1 >= ln.Right) break;
                double segEnd = Math.Min(ln.Right, clip.X1);
                if (segEnd - cursor >= minSeg)
                    result.Add(new UnderlineSegment(cursor, segEnd, ySeg, thickness));
                // Math.Max keeps the cursor at or after ln.Left when a clip begins left of the
                // line.
                cursor = Math.Max(cursor, clip.X2);
            }
            // The tail after the last clip follows the same minSeg rule.
            if (ln.Right - cursor >= minSeg)
                result.Add(new UnderlineSegment(cursor, ln.Right, ySeg, thickness));
        }
        return result;
    }

    /// <summary>
    /// Рисует подчёркивания сегментами, каждый со своей капсулой.
    /// Буквы не закрыты, потому что сегменты не перекрывают глифы по x-координатам.
    /// Опциональная обводка рисуется под заливкой,
    /// чтобы линия читалась на любом фоне.
    /// </summary>
    public static void DrawSkipInkUnderlines(
        DrawingContext dc,
        FormattedText? ft,
        Point origin,
        string? text,
        double fontSize,
        bool isBold,
        Brush fillBrush,
        Brush? strokeBrush = null,
        double strokeWidth = 0)
    {
        var segs = ComputeUnderlineSegments(ft, origin, text, fontSize, isBold);
        if (segs.Count == 0) return;

        Pen? strokePen = null;
        // A stroke is drawn only with a brush and a width above 0.05. The pen is twice strokeWidth
        // because the fill drawn afterwards covers its inner half, leaving strokeWidth visible
        // outside the bar.
        if (strokeBrush != null && strokeWidth > 0.05)
        {
            strokePen = new Pen(strokeBrush, strokeWidth * 2.0)
            {
                LineJoin = PenLineJoin.Round,
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round
            };
            // Freezing makes the pen unmodifiable, so the same instance serves every segment.
            strokePen.Freeze();
        }

        foreach (var s in segs)
        {
            double w = s.EndX - s.StartX;
            if (w <= 0.5) continue;
            double capY = s.Y - s.Thickness * 0.5;
            var capRect = new Rect(s.StartX, capY, w, s.Thickness);
            // The corner radius is 45% of the thickness, capped at half the width; thickness 2.32
            // and width 3 give rr = min(1.044, 1.5) = 1.044.
            double rr = Math.Min(s.Thickness * 0.45, w * 0.5);
            if (strokePen != null)
            {
                // The stroke goes first so the fill paints over its inner half.
                dc.DrawRoundedRectangle(null, strokePen, capRect, rr, rr);
            }
            dc.DrawRoundedRectangle(fillBrush, null, capRect, rr, rr);
        }
    }

    /// <summary>
    /// Извлекает визуальные строки через FormattedText.BuildHighlightGeometry —
    /// символы группируются по верхней границе, так что учитывается перенос по ширине.
    /// </summary>
    private static List<VisualLineSpan> ExtractVisualLines(
        FormattedText ft, Point origin, string text, double fontSize)
    {
        var result = new List<VisualLineSpan>();
        // Characters whose highlight tops lie within this distance of the current line's top
        // belong to the same line; at fontSize 20 the threshold is max(4, 9) = 9 px.
        double lineMergeThreshold = Math.Max(4.0, fontSize * 0.45);

        bool lineOpen = false;
        double lineLeft = 0, lineRight = 0, lineTop = 0;

        for (int i = 0; i < text.Length; i++)
        {
            var ch = text[i];
            // A hard line break always closes the current line, even if the next character lands
            // at a similar top.
            if (ch == '\r' || ch == '\n')
            {
                if (lineOpen)
                {
                    result.Add(new VisualLineSpan(lineLeft, lineRight, lineTop));
                    lineOpen = false;
                }
                continue;
            }
            // Whitespace is skipped so leading or trailing spaces do not stretch the underline.
            if (char.IsWhiteSpace(ch)) continue;

            // A surrogate pair is measured as one two-char unit, so characters outside the basic
            // plane get a single highlight box.
            int cnt = (char.IsHighSurrogate(ch)
                       && i + 1 < text.Length
                       && char.IsLowSurrogate(text[i + 1]))
                ? 2 : 1;

            Geometry? hl = null;
            try { hl = ft.BuildHighlightGeometry(origin, i, cnt); }
            catch { }

            // The low surrogate is stepped over before any continue below, so it is never measured
            // on its own.
            if (cnt == 2) i++;  // пропустим low surrogate при прыжке

            if (hl == null || hl.IsEmpty()) continue;

            var r = hl.Bounds;
            if (r.IsEmpty || r.Width <= 0.01) continue;

            if (!lineOpen)
            {
                lineLeft = r.Left;
                lineRight = r.Right;
                lineTop = r.Top;
                lineOpen = true;
            }
            else if (Math.Abs(r.Top - lineTop) <= lineMergeThreshold)
            {
                if (r.Left < lineLeft) lineLeft = r.Left;
                if (r.Right > lineRight) lineRight = r.Right;
                // Top only moves upward, so the baseline is placed from the highest character top
                // in the line.
                if (r.Top < lineTop) lineTop = r.Top;
            }
            else
            {
                // A top beyond the threshold means wrapping started a new visual line: the current
                // span is emitted and a new one begins at this character.
                result.Add(new VisualLineSpan(lineLeft, lineRight, lineTop));
                lineLeft = r.Left;
                lineRight = r.Right;
                lineTop = r.Top;
            }
        }

        if (lineOpen)
            result.Add(new VisualLineSpan(lineLeft, lineRight, lineTop));

        return result;
    }

}
