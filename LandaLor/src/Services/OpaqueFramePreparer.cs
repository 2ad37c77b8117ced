/*
 * Turns a frame picture that has no transparent areas into an overlay. It finds large, evenly
 * coloured enclosed regions and clears them to transparent. Prepare first searches a downsampled
 * grid for candidate regions and keeps the outermost ones. It then refills each one at full
 * resolution, clears every matching pixel inside its bounding box, and rebuilds soft edges by
 * unmixing the key colour from nearby foreground colours. Both fills share one queue, and the
 * pixel buffer is edited in place, so the steps must run in this order. In every rejecting case
 * the input path comes back unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Media.Imaging;

namespace LandaLor.Services;

public static class OpaqueFramePreparer
{
    public static string Prepare(string path, string outputDirectory)
    {
        // A blank or missing path is returned as given, with null turned into an empty string, so
        // callers always get a string back.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return path ?? "";
        }

        // If the detector returns any entries, the file is returned untouched and no output is
        // written.
        var cutouts = new TemplateSlotDetector().DetectTransparentSlots(path, 12);
        if (cutouts.Count > 0)
        {
            return path;
        }
        var source = new BitmapImage();
        source.BeginInit();
        // OnLoad decodes the whole file during EndInit, so the file is not held open afterwards.
        // Freeze makes the bitmap read-only for the conversion below.
        source.CacheOption = BitmapCacheOption.OnLoad;
        source.UriSource = new Uri(Path.GetFullPath(path));
        source.EndInit();
        source.Freeze();

        var w = source.PixelWidth;
        var h = source.PixelHeight;
        // The limit also keeps w * h * 4 within int range for the pixel array: 60,000,000 pixels
        // need 240,000,000 bytes.
        if ((long)w * h > 60000000)
        {
            throw new IOException("Frame quá lớn; vui lòng dùng ảnh dưới 60 megapixel.");
        }

        // Bgra32 fixes the byte order to blue, green, red, alpha with a stride of w * 4, and all
        // index arithmetic below relies on that.
        var bmp = new FormatConvertedBitmap(source, System.Windows.Media.PixelFormats.Bgra32, null, 0);
        var pixels = new byte[w * h * 4];
        bmp.CopyPixels(pixels, w * 4, 0);
        // The search runs on a grid of about 1000 samples per side at most. A 4000 x 3000 image
        // gives step 4 and a 1000 x 750 grid, while images up to 1000 pixels on the long side use
        // every pixel.
        var step = Math.Max(1, (int)Math.Ceiling(Math.Max(w, h) / 1000d));
        var sw = (w + step - 1) / step; var sh = (h + step - 1) / step;
        // Maps a grid sample index to the byte offset of the pixel it stands for, clamped to the
        // last row and column.
        int Index(int i) => (Math.Min(h - 1, i / sw * step) * w + Math.Min(w - 1, i % sw * step)) * 4;
        var seen = new bool[sw * sh]; var queue = new Queue<int>();
        // Adds a neighbouring sample to the current region when it is inside the grid and
        // unvisited. It must also be nearly opaque (alpha at least 250) and within 12 on each
        // channel of the region's first pixel, whose byte offset arrives as color.
        void Visit(int x, int y, ref int color)
        {
            if (x < 0 || y < 0 || x >= sw || y >= sh) { return; }
            var index = y * sw + x; if (seen[index]) { return; }
            var p = Index(index);
            if (pixels[p + 3] < 250 || Math.Abs(pixels[p] - pixels[color]) > 12 || Math.Abs(pixels[p + 1] - pixels[color + 1]) > 12 || Math.Abs(pixels[p + 2] - pixels[color + 2]) > 12) { return; }
            seen[index] = true; queue.Enqueue(index);
        }
        var seeds = new List<(int Color, int MinX, int MinY, int MaxX, int MaxY)>();
        for (var start = 0; start < seen.Length; start++)
        {
            if (seen[start]) { continue; }
            // A region's first sample is claimed without the opacity or colour test, so every
            // sample ends up in exactly one region.
            var color = Index(start); seen[start] = true; queue.Enqueue(start);
            int minX = sw, minY = sh, maxX = 0, maxY = 0, count = 0;
            while (queue.Count > 0)
            {
                var i = queue.Dequeue(); var x = i % sw; var y = i / sw;
                minX = Math.Min(minX, x); maxX = Math.Max(maxX, x); minY = Math.Min(minY, y); maxY = Math.Max(maxY, y); count++;
                Visit(x - 1, y, ref color); Visit(x + 1, y, ref color); Visit(x, y - 1, ref color); Visit(x, y + 1, ref color);
            }
            var regionW = maxX - minX + 1; var regionH = maxY - minY + 1;
            // A region is a candidate only if it meets all of these: it stays two samples clear of
            // every edge, spans at least 10% of the grid width and 8% of its height, covers 1.8%
            // to 85% of all samples, and fills at least 15% of its bounding box. On a 1000 x 750
            // grid that means at least 100 by 60 samples and 13,500 to 637,500 samples in all. The
            // stored Color is the starting sample index.
            if (minX >= 2 && minY >= 2 && maxX < sw - 2 && maxY < sh - 2 && regionW >= sw * .10 && regionH >= sh * .08 && count >= seen.Length * .018 && count <= seen.Length * .85 && (double)count / (regionW * regionH) >= .15)
            { seeds.Add((start, minX, minY, maxX, maxY)); }
        }
        // Drops any candidate whose box lies inside a strictly larger box of another candidate, so
        // only outermost regions remain.
        seeds = seeds.Where(inner => !seeds.Any(outer => outer.Color != inner.Color && outer.MinX <= inner.MinX && outer.MinY <= inner.MinY && outer.MaxX >= inner.MaxX && outer.MaxY >= inner.MaxY && (outer.MaxX - outer.MinX) * (outer.MaxY - outer.MinY) > (inner.MaxX - inner.MinX) * (inner.MaxY - inner.MinY))).ToList();
        // No candidates, or more than 12, leaves the frame as it was.
        if (seeds.Count == 0 || seeds.Count > 12) { return path; }
        // Shared by all seeds, so a seed whose start pixel an earlier fill already reached is
        // skipped.
        var removed = new bool[w * h];

        void Remove(int x, int y, ref (byte blue, byte green, byte red) color)
        {
            if (x < 0 || y < 0 || x >= w || y >= h) { return; }
            var index = y * w + x; var p = index * 4;
            if (removed[index] || pixels[p + 3] < 250 || Math.Abs(pixels[p] - color.blue) > 12 || Math.Abs(pixels[p + 1] - color.green) > 12 || Math.Abs(pixels[p + 2] - color.red) > 12) { return; }
            removed[index] = true; queue.Enqueue(index);
        }
        foreach (var seed in seeds)
        {
            var seedStart = Index(seed.Color) / 4; if (removed[seedStart]) { continue; }
            var start = seedStart * 4;
            (byte blue, byte green, byte red) color = (pixels[start], pixels[start + 1], pixels[start + 2]);
            var region = new List<int>(); var borderConnected = false;
            queue.Clear(); queue.Enqueue(seedStart); removed[seedStart] = true;
            while (queue.Count > 0)
            {
                var i = queue.Dequeue(); var x = i % w; var y = i / w; region.Add(i);
                // A region reaching the image edge stays marked in removed but is not cleared;
                // only enclosed areas become transparent.
                borderConnected |= x == 0 || y == 0 || x == w - 1 || y == h - 1;
                Remove(x - 1, y, ref color); Remove(x + 1, y, ref color); Remove(x, y - 1, ref color); Remove(x, y + 1, ref color);
            }
            if (borderConnected) { continue; }
            var left = region.Min(i => i % w); var right = region.Max(i => i % w); var top = region.Min(i => i / w); var bottom = region.Max(i => i / w);
            var mask = new bool[w * h];
            // Every pixel in the region's bounding box that matches the key colour is cleared,
            // whether or not it is connected to the fill and whatever its alpha. The mask records
            // these pixels for the edge pass.
            for (var y = top; y <= bottom; y++)
            {
                for (var x = left; x <= right; x++)
                {
                    var index = y * w + x; var p = index * 4;
                    if (Math.Abs(pixels[p] - color.blue) <= 12 && Math.Abs(pixels[p + 1] - color.green) <= 12 && Math.Abs(pixels[p + 2] - color.red) <= 12)
                    { mask[index] = true; pixels[p + 3] = 0; }
                }
            }
            // The snapshot is taken after clearing, so edge pixels read unchanged neighbours while
            // pixels is rewritten in place.
            var original = (byte[])pixels.Clone();
            // The edge pass covers the bounding box plus three pixels and changes only unmasked
            // pixels that have a masked pixel within six in each direction.
            for (var y = Math.Max(0, top - 3); y <= Math.Min(h - 1, bottom + 3); y++)
            {
                for (var x = Math.Max(0, left - 3); x <= Math.Min(w - 1, right + 3); x++)
                {
                    var index = y * w + x; var p = index * 4;
                    if (mask[index]) { continue; }
                    var neighbor = false;
                    for (var oy = -6; oy <= 6 && !neighbor; oy++) for (var ox = -6; ox <= 6; ox++)
                        { if (x + ox >= 0 && x + ox < w && y + oy >= 0 && y + oy < h && mask[(y + oy) * w + x + ox]) { neighbor = true; break; } }
                    if (!neighbor) { continue; }
                    var distance = double.MaxValue; var alpha = 1d; var bestStrength = 0d; var colorSource = -1;
                    // Treats the edge pixel as a blend of the key colour and an opaque neighbour,
                    // using the projection of (observed - key) onto (neighbour - key) as alpha. It
                    // rejects neighbours closer than 40 to the key (squared 1600), projections
                    // outside (0, 0.995), and residuals of 225 or more. Of the rest, the neighbour
                    // farthest from the key wins, with ties going to the smaller residual.
                    for (var oy = -6; oy <= 6; oy++) for (var ox = -6; ox <= 6; ox++)
                    {
                        var sx = x + ox; var sy = y + oy;
                        if (sx < 0 || sy < 0 || sx >= w || sy >= h) { continue; }
                        var sourceIndex = (sy * w + sx) * 4; if (original[sourceIndex + 3] != 255) { continue; }
                        // With a strongly green key, greenish neighbours are never used as the
                        // foreground colour.
                        var blueGreenOnly = color.green > color.red + 60 && color.green > color.blue + 60;
                        if (blueGreenOnly && original[sourceIndex + 1] > Math.Max(original[sourceIndex], original[sourceIndex + 2]) + 20) { continue; }
                        double db = original[sourceIndex] - color.blue; double dg = original[sourceIndex + 1] - color.green; double dr = original[sourceIndex + 2] - color.red;
                        var strength = db * db + dg * dg + dr * dr; if (strength < 1600) { continue; }
                        double observedDb = original[p] - color.blue; double observedDg = original[p + 1] - color.green; double observedDr = original[p + 2] - color.red;
                        var projection = (observedDb * db + observedDg * dg + observedDr * dr) / strength;
                        if (projection is <= 0 or >= .995) { continue; }
                        var error = Math.Pow(observedDb - projection * db, 2) + Math.Pow(observedDg - projection * dg, 2) + Math.Pow(observedDr - projection * dr, 2);
                        if (error >= 225) { continue; }
                        if (strength > bestStrength || (strength == bestStrength && error < distance))
                        { distance = error; bestStrength = strength; alpha = projection; colorSource = sourceIndex; }
                    }
                    // For a strongly green key and a greenish edge pixel, alpha comes instead from
                    // green excess (green minus the larger of red and blue). It is measured
                    // against the nearest opaque neighbour with excess at most 10. For example,
                    // key excess 200, pixel excess 100 and neighbour excess 0 give alpha (200 -
                    // 100) / 200 = 0.5.
                    if (color.green > Math.Max(color.red, color.blue) + 60 && original[p + 1] > Math.Max(original[p], original[p + 2]) + 20)
                    {
                        double sourceMaximum = color.green - Math.Max(color.red, color.blue);
                        int? best = null; var bestDistance = int.MaxValue;
                        for (var oy = -6; oy <= 6; oy++) for (var ox = -6; ox <= 6; ox++)
                        {
                            var sx = x + ox; var sy = y + oy; if (sx < 0 || sy < 0 || sx >= w || sy >= h) { continue; }
                            var si = (sy * w + sx) * 4; var value = ox * ox + oy * oy;
                            if (original[si + 3] == 255 && original[si + 1] <= Math.Max(original[si], original[si + 2]) + 10 && value < bestDistance)
                            { best = si; bestDistance = value; }
                        }
                        if (best is not null)
                        {
                            double observedExcess = original[p + 1] - Math.Max(original[p], original[p + 2]);
                            double bestExcess = original[best.Value + 1] - Math.Max(original[best.Value], original[best.Value + 2]);
                            alpha = Math.Clamp((sourceMaximum - observedExcess) / (sourceMaximum - bestExcess), 0, 1);
                            colorSource = best.Value; distance = 0;
                        }
                    }
                    // A pixel with no acceptable source keeps its colour and full alpha.
                    if (colorSource < 0 || distance >= 225) { continue; }
                    // Taking the neighbour's colour removes the key tint, and alpha alone carries
                    // the blend.
                    pixels[p] = original[colorSource]; pixels[p + 1] = original[colorSource + 1]; pixels[p + 2] = original[colorSource + 2];
                    pixels[p + 3] = (byte)Math.Round(255 * alpha);
                }
            }
        }

        // Fully transparent pixels get black colour channels, so no key colour stays stored under
        // zero alpha.
        for (var i = 0; i < w * h; i++)
        {
            if (pixels[i * 4 + 3] != 0) { continue; }
            pixels[i * 4] = 0; pixels[i * 4 + 1] = 0; pixels[i * 4 + 2] = 0;
        }
        Directory.CreateDirectory(outputDirectory);
        // The random GUID in the name means each call writes a new file and never overwrites an
        // earlier result.
        var output = Path.Combine(outputDirectory, Path.GetFileNameWithoutExtension(path) + "-cut-" + Guid.NewGuid().ToString("N") + ".png");
        var result = BitmapSource.Create(w, h, 600, 600, System.Windows.Media.PixelFormats.Bgra32, null, pixels, w * 4);
        var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(result));
        using var stream = File.Create(output); encoder.Save(stream);
        return output;
    }
}
