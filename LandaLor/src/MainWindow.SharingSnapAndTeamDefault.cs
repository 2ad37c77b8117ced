/*
 * Drives the sharing-screen editor's drag snapping and the sync of the team-wide default. During a
 * drag, ApplySharingCanvaMagneticSnap finds the nearest X and Y alignment against the 1920×1080
 * screen centre and every other element, and optionally an equal vertical gap. It writes the
 * clamped position back onto the dragged config and hands the chosen guides to
 * RenderSharingSnapGuides, which redraws the overlay canvas from scratch. Pushing serialises the
 * layout, turns each background path into an asset id through UploadSharingDefaultAssetAsync and
 * PUTs one JSON payload. Syncing GETs that payload, turns ids back into cached local files through
 * DownloadSharingDefaultAssetAsync and saves the bundle to disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Path = System.IO.Path;

namespace LandaLor;

public partial class MainWindow
{
    /// <summary>
    /// Candidates on each axis compete by distance, and one wins only when it is strictly closer
    /// than the current best, which starts at the 9px threshold, so the first of several equally
    /// close candidates wins. X is settled first, and the Y candidates are tested against the
    /// snapped X. A candidate whose start point hits the click-drag radius around
    /// avoidStartX/avoidStartY is skipped; if either of those is null, nothing is excluded.
    /// </summary>
    private void ApplySharingCanvaMagneticSnap(
        Models.SharingButtonConfig dragged,
        int rawX,
        int rawY,
        int maxX,
        int maxY,
        int? avoidStartX = null,
        int? avoidStartY = null)
    {
        // Width and height are floored at 1, so a zero or negative size still gives a usable box
        // for the centre maths and the radius test.
        int w = Math.Max(1, dragged.Width);
        int h = Math.Max(1, dragged.Height);

        bool IsForbiddenStart(int x, int y) =>
            avoidStartX.HasValue
            && avoidStartY.HasValue
            && IsClickDragRadiusIntersection(x, y, w, h, avoidStartX.Value, avoidStartY.Value);

        const double threshold = 9.0;
        var others = EnumerateOtherSharingElements(dragged).ToList();

        // ── Căn cạnh X ────────────────────────────────────────────────────────
        int snappedX = rawX;
        // Because the best distance starts at the threshold, nothing farther than 9px ever snaps;
        // guideX then stays -1, which the renderer treats as no vertical guide.
        double bestDxDistance = threshold;
        double guideX = -1, xGuideMinY = 0, xGuideMaxY = 1080;
        string xGuideLabel = "";
        bool xIsCenter = false;

        // Screen-centre snapping works on the element's centre. With w = 200 and rawX = 855 the
        // centre is 955, which is 5px from 960, so snappedX becomes round(960 - 100) = 860.
        double rawCenterX = rawX + w / 2.0;
        const double screenCenterX = 1920 / 2.0;
        double centerScreenDistX = Math.Abs(rawCenterX - screenCenterX);
        int screenCenterSnapX = (int)Math.Round(screenCenterX - w / 2.0);
        if (centerScreenDistX < bestDxDistance && !IsForbiddenStart(screenCenterSnapX, rawY))
        {
            bestDxDistance = centerScreenDistX;
            snappedX = screenCenterSnapX;
            guideX = screenCenterX;
            xGuideMinY = 0; xGuideMaxY = 1080;
            xGuideLabel = "Giữa màn hình";
            xIsCenter = true;
        }

        // Each other element offers three targets: its left edge, its centre and its right edge,
        // each matched against the same edge of the dragged element.
        foreach (var o in others)
        {
            double oLeft = o.X;
            double oCenterX = o.X + o.Width / 2.0;
            double oRight = o.X + o.Width;

            // The guide spans both elements vertically plus 24px at each end, so it visibly
            // connects them.
            double ghostMinY = Math.Min(rawY, o.Y) - 24;
            double ghostMaxY = Math.Max(rawY + h, o.Y + o.Height) + 24;

            double d = Math.Abs(rawX - oLeft);
            int newX = (int)Math.Round(oLeft);
            if (d < bestDxDistance && !IsForbiddenStart(newX, rawY))
            {
                bestDxDistance = d; snappedX = newX;
                guideX = oLeft; xGuideMinY = ghostMinY; xGuideMaxY = ghostMaxY;
                xGuideLabel = "Căn trái"; xIsCenter = false;
            }

            d = Math.Abs(rawCenterX - oCenterX);
            newX = (int)Math.Round(oCenterX - w / 2.0);
            if (d < bestDxDistance && !IsForbiddenStart(newX, rawY))
            {
                bestDxDistance = d; snappedX = newX;
                guideX = oCenterX; xGuideMinY = ghostMinY; xGuideMaxY = ghostMaxY;
                xGuideLabel = "Căn giữa"; xIsCenter = false;
            }

            // rawX + w is the dragged element's right edge, and the snap moves that edge onto
            // oRight.
            d = Math.Abs(rawX + w - oRight);
            newX = (int)Math.Round(oRight - w);
            if (d < bestDxDistance && !IsForbiddenStart(newX, rawY))
            {
                bestDxDistance = d; snappedX = newX;
                guideX = oRight; xGuideMinY = ghostMinY; xGuideMaxY = ghostMaxY;
                xGuideLabel = "Căn phải"; xIsCenter = false;
            }
        }

        // ── Căn cạnh Y ────────────────────────────────────────────────────────
        const double screenCenterY = 1080 / 2.0;
        double bestDyDistance = threshold;
        int snappedY = rawY;
        double guideY = -1, yGuideMinX = 0, yGuideMaxX = 1920;
        string yGuideLabel = "";
        bool yIsCenter = false;

        // Vertical centring mirrors the X pass but tests the forbidden start with the already
        // snapped X, so the combined position is what gets checked.
        double rawCenterY = rawY + h / 2.0;
        double centerDistY = Math.Abs(rawCenterY - screenCenterY);
        int screenCenterSnapY = (int)Math.Round(screenCenterY - h / 2.0);
        if (centerDistY < bestDyDistance && !IsForbiddenStart(snappedX, screenCenterSnapY))
        {
            bestDyDistance = centerDistY;
            snappedY = screenCenterSnapY;
            guideY = screenCenterY;
            yGuideMinX = 0; yGuideMaxX = 1920;
            yGuideLabel = "Giữa dọc";
            yIsCenter = true;
        }

        foreach (var o in others)
        {
            double oTop = o.Y;
            double oCenterY = o.Y + o.Height / 2.0;
            double oBottom = o.Y + o.Height;

            // The horizontal guide span uses snappedX rather than rawX, so it is drawn around
            // where the element will actually sit.
            double ghostMinX = Math.Min(snappedX, o.X) - 24;
            double ghostMaxX = Math.Max(snappedX + w, o.X + o.Width) + 24;

            double d = Math.Abs(rawY - oTop);
            int newY = (int)Math.Round(oTop);
            if (d < bestDyDistance && !IsForbiddenStart(snappedX, newY))
            {
                bestDyDistance = d; snappedY = newY;
                guideY = oTop; yGuideMinX = ghostMinX; yGuideMaxX = ghostMaxX;
                yGuideLabel = "Căn trên"; yIsCenter = false;
            }

            d = Math.Abs(rawCenterY - oCenterY);
            newY = (int)Math.Round(oCenterY - h / 2.0);
            if (d < bestDyDistance && !IsForbiddenStart(snappedX, newY))
            {
                bestDyDistance = d; snappedY = newY;
                guideY = oCenterY; yGuideMinX = ghostMinX; yGuideMaxX = ghostMaxX;
                yGuideLabel = "Căn giữa ngang"; yIsCenter = false;
            }

            d = Math.Abs(rawY + h - oBottom);
            newY = (int)Math.Round(oBottom - h);
            if (d < bestDyDistance && !IsForbiddenStart(snappedX, newY))
            {
                bestDyDistance = d; snappedY = newY;
                guideY = oBottom; yGuideMinX = ghostMinX; yGuideMaxX = ghostMaxX;
                yGuideLabel = "Căn dưới"; yIsCenter = false;
            }
        }

        // ── Căn khoảng cách đều ─────────────────────────────────────────────
        (double gx, double yTop, double yBot, int gap)? equalGap = null;

        // Case Y: vertical gap (column alignment)
        if (guideY < 0)
        {
            // Equal spacing is tried only when no Y guide was found. Column mates are the other
            // elements whose left edge is within 60px of the snapped X, sorted from top to bottom.
            var columnMates = others
                .Where(o => Math.Abs(o.X - snappedX) < 60)
                .OrderBy(o => o.Y)
                .ToList();

            // At least two mates are needed to measure a gap between neighbours.
            if (columnMates.Count >= 2)
            {
                var observedGaps = new List<int>();

                for (int i = 0; i < columnMates.Count - 1; i++)
                {
                    // Each gap is measured between consecutive mates. Negative gaps from
                    // overlapping mates, and any gap outside 4..260px, are ignored; duplicate
                    // values are kept and simply tested again.
                    int gap = columnMates[i + 1].Y - (columnMates[i].Y + columnMates[i].Height);
                    if (gap >= 4 && gap <= 260)
                        observedGaps.Add(gap);
                }

                // The gap snap keeps its own best distance, which again starts at the threshold.
                double bestDyGapDist = threshold;
                foreach (var el in columnMates)
                {
                    foreach (int gap in observedGaps)
                    {
                        // Example: a mate at Y 220 with height 80 and a measured gap of 40 gives
                        // afterY = 340. A rawY of 345 is 5px away, so the element snaps to 340 and
                        // the gap marker runs from 300 to 340.
                        int afterY = el.Y + el.Height + gap;
                        double d = Math.Abs(rawY - afterY);
                        if (d < bestDyGapDist && !IsForbiddenStart(snappedX, afterY))
                        {
                            bestDyGapDist = d; snappedY = afterY;
                            equalGap = (snappedX + w / 2.0, el.Y + el.Height, afterY, gap);
                        }

                        // The mirror case places the dragged element above the mate, so that its
                        // bottom sits gap pixels above el.Y.
                        int beforeY = el.Y - gap - h;
                        d = Math.Abs(rawY - beforeY);
                        if (d < bestDyGapDist && !IsForbiddenStart(snappedX, beforeY))
                        {
                            bestDyGapDist = d; snappedY = beforeY;
                            equalGap = (snappedX + w / 2.0, beforeY + h, el.Y, gap);
                        }
                    }
                }
            }
        }

        // Clamping happens after all snapping, so a snap target outside 0..maxX or 0..maxY is
        // pulled back to the limit, while the guide coordinates still come from the unclamped
        // snap.
        dragged.X = Math.Clamp(snappedX, 0, maxX);
        dragged.Y = Math.Clamp(snappedY, 0, maxY);

        // Guide extents are clamped to the 1920×1080 screen before drawing.
        RenderSharingSnapGuides(
            guideX, Math.Clamp(xGuideMinY, 0, 1080), Math.Clamp(xGuideMaxY, 0, 1080), xGuideLabel, xIsCenter,
            guideY, Math.Clamp(yGuideMinX, 0, 1920), Math.Clamp(yGuideMaxX, 0, 1920), yGuideLabel, yIsCenter,
            equalGap);
    }

    /// <summary>
    /// Until a touch drag has carried the button 14 design pixels away from where it started
    /// (ApplySharingTouchPosition's latch), the drag is still close enough to a click that snapping
    /// must not put the button back there. A candidate at (x, y) falls inside that radius when its
    /// distance from the start position (startX, startY) is at most 14; both positions are of the
    /// same w × h box, so this is also the distance between their centres.
    /// </summary>
    private static bool IsClickDragRadiusIntersection(int x, int y, int w, int h, int startX, int startY)
    {
        const double clickDragRadius = 14.0;
        double dx = x - startX;
        double dy = y - startY;
        return dx * dx + dy * dy <= clickDragRadius * clickDragRadius;
    }

    /// <summary>
    /// Draws at most one vertical guide, one horizontal guide and one equal-gap marker, each with a
    /// label pill. A negative guideX or guideY, or a null equalGap, suppresses that element.
    /// </summary>
    private void RenderSharingSnapGuides(
        double guideX,
        double xMinY,
        double xMaxY,
        string xLabel,
        bool xIsCenter,
        double guideY,
        double yMinX,
        double yMaxX,
        string yLabel,
        bool yIsCenter,
        (double gx, double yTop, double yBot, int gap)? equalGap)
    {
        // If the named overlay canvas is not found, nothing is drawn.
        if (FindName("SharingSnapGuideCanvas") is not Canvas c)
        {
            return;
        }

        // Clearing first means every call replaces the previous guides, and a call with no guides
        // leaves the overlay empty.
        c.Children.Clear();

        if (guideX >= 0)
        {
            // Screen-centre guides use the violet brush and the centre label background;
            // element-to-element guides use the pink ones.
            var col = xIsCenter ? SnapGuideViolet : SnapGuidePink;
            var gv = new Line
            {
                X1 = guideX,
                Y1 = xMinY,
                X2 = guideX,
                Y2 = xMaxY,
                Stroke = col,
                StrokeThickness = 3,
                StrokeDashArray = SnapDashArray
            };
            c.Children.Add(gv);

            var xPill = BuildSnapPill(xLabel, xIsCenter ? SnapCenterLabelBg : SnapLabelBg);
            // Pill positions are clamped so the label stays inside the screen area even when the
            // guide sits at an edge.
            Canvas.SetLeft(xPill, Math.Clamp(guideX + 10, 8, 1740));
            Canvas.SetTop(xPill, Math.Clamp(xMinY + 10, 12, 1020));
            c.Children.Add(xPill);
        }

        if (guideY >= 0)
        {
            var col = yIsCenter ? SnapGuideViolet : SnapGuidePink;
            var gh = new Line
            {
                X1 = yMinX,
                Y1 = guideY,
                X2 = yMaxX,
                Y2 = guideY,
                Stroke = col,
                StrokeThickness = 3,
                StrokeDashArray = SnapDashArray
            };
            c.Children.Add(gh);

            var yPill = BuildSnapPill(yLabel, yIsCenter ? SnapCenterLabelBg : SnapLabelBg);
            Canvas.SetLeft(yPill, Math.Clamp(yMinX + 12, 8, 1740));
            // The horizontal guide's pill is placed 42px above the line.
            Canvas.SetTop(yPill, Math.Clamp(guideY - 42, 12, 1020));
            c.Children.Add(yPill);
        }

        if (equalGap.HasValue)
        {
            var (gx, yTop, yBot, gap) = equalGap.Value;
            // The gap marker is drawn only for a positive span, and its pill is centred vertically
            // on that span.
            if (yBot > yTop)
            {
                var gl = new Line
                {
                    X1 = gx,
                    Y1 = yTop,
                    X2 = gx,
                    Y2 = yBot,
                    Stroke = SnapGapBg,
                    StrokeThickness = 3.5
                };
                c.Children.Add(gl);

                var gapPill = BuildSnapPill($"↕ Đều {gap}px", SnapGapBg);
                Canvas.SetLeft(gapPill, Math.Clamp(gx + 12, 8, 1740));
                Canvas.SetTop(gapPill, Math.Clamp((yTop + yBot) / 2 - 18, 12, 1020));
                c.Children.Add(gapPill);
            }
        }
    }

    /// <summary>
    /// Builds the rounded label used for every guide: white, bold 20px text on the given
    /// background.
    /// </summary>
    private static Border BuildSnapPill(string text, Brush bg)
    {
        var pill = new Border
        {
            Background = bg,
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(12, 5, 12, 5)
        };
        pill.Child = new TextBlock
        {
            Text = text,
            Foreground = System.Windows.Media.Brushes.White,
            FontSize = 20,
            FontWeight = FontWeights.Bold
        };
        return pill;
    }

    /// <summary>
    /// Upload a local sharing preset (button image OR background) to the account
    /// cloud asset store. Returns the asset id, or "" when nothing to upload.
    ///
    /// Built-in local button names and asset ids that are already in the cloud are
    /// returned as they are, without being resolved through AppPaths.
    /// </summary>
    private static async Task<string> UploadSharingDefaultAssetAsync(string rawPath)
    {
        // The checks run in this order: empty or none, built-in name, cloud id, local file. The
        // first one that matches decides the return value.
        if (string.IsNullOrWhiteSpace(rawPath) || rawPath == "none") return "";

        string fileName = Path.GetFileName(rawPath);
        // A built-in name counts only when the path is relative; an absolute path with the same
        // file name falls through to the upload.
        if (!string.IsNullOrWhiteSpace(fileName)
            && BuiltInButtonAssetNames.Contains(fileName)
            && !Path.IsPathRooted(rawPath))
        {
            // Built-in factory button — no upload, the bare name is kept.
            return fileName;
        }

        // Cloud asset id (bare guid) already in the account — return as-is, no re-upload.
        var idMatch = Regex.Match(rawPath, @"^([a-fA-F0-9]{8}-[a-fA-F0-9]{4}-[a-fA-F0-9]{4}-[a-fA-F0-9]{4}-[a-fA-F0-9]{12})$");
        // The pattern is anchored, so a value passes through unchanged only when it is exactly one
        // GUID-shaped id.
        if (idMatch.Success)
        {
            return idMatch.Groups[1].Value;
        }

        // When the resolved path does not exist, the bare file name is looked up in the user
        // buttons folder as a second chance.
        var resolved = Services.AppPaths.ResolveAssetPath(rawPath);
        if (!File.Exists(resolved) && !string.IsNullOrWhiteSpace(fileName))
        {
            var inUserFolder = Path.Combine(Services.AppPaths.UserButtonsFolder, fileName);
            if (File.Exists(inUserFolder))
            {
                resolved = inUserFolder;
            }
        }

        if (!File.Exists(resolved))
        {
            // A missing file still maps to its built-in name when it has one, so an absolute path
            // to a built-in button keeps working; otherwise nothing is uploaded.
            return BuiltInButtonAssetNames.Contains(fileName) ? fileName : "";
        }

        // Any exception from the upload propagates to the caller.
        return await Services.LicenseService.Current.UploadEventAssetAsync(resolved);
    }

    /// <summary>
    /// Resolve a cloud asset id in the saved sharing layout into a local cache
    /// path so the rest of the app can load it like any locally-chosen asset.
    /// </summary>
    private static async Task<string> DownloadSharingDefaultAssetAsync(string rawVal, string cacheFolder)
    {
        if (string.IsNullOrWhiteSpace(rawVal) || rawVal == "none") return "";

        // Built-in names, and paths that already exist on disk, need no download.
        if (BuiltInButtonAssetNames.Contains(Path.GetFileName(rawVal))) return Path.GetFileName(rawVal);
        if (File.Exists(rawVal)) return rawVal;

        // Unlike the upload check, this search is not anchored, so an id embedded in a longer
        // value, such as a URL or a file name, is also found.
        var idMatch = Regex.Match(rawVal, @"([a-fA-F0-9]{8}-[a-fA-F0-9]{4}-[a-fA-F0-9]{4}-[a-fA-F0-9]{4}-[a-fA-F0-9]{12})");
        if (!idMatch.Success) return rawVal;  // value not recognisable — keep as-is for downstream validation

        string assetId = idMatch.Groups[1].Value;
        Directory.CreateDirectory(cacheFolder);
        // Cached files are named by asset id with any extension, and a non-empty one is reused, so
        // each asset is fetched at most once per cache folder.
        var existing = Directory.GetFiles(cacheFolder, assetId + ".*").FirstOrDefault();
        if (existing != null && new FileInfo(existing).Length > 0) return existing;

        try
        {
            // The download is capped at 80 MiB.
            var bytes = await Services.LicenseService.Current.DownloadAssetAsync(
                $"/api/v1/assets/{assetId}", 80 * 1024 * 1024);
            if (bytes == null || bytes.Length == 0) return "";

            // The extension comes from the content: bytes starting FF D8 FF give .jpg, the letters
            // WEBP at offsets 8 to 11 give .webp, and anything else is saved as .png.
            string ext = ".png";
            if (bytes.Length >= 3 && bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF) ext = ".jpg";
            else if (bytes.Length >= 12 && bytes[8] == (byte)'W' && bytes[9] == (byte)'E'
                     && bytes[10] == (byte)'B' && bytes[11] == (byte)'P') ext = ".webp";

            var dest = Path.Combine(cacheFolder, assetId + ext);
            // The bytes are written under a .part name and then moved over the final name, so the
            // id-named file appears only once writing has finished.
            File.WriteAllBytes(dest + ".part", bytes);
            File.Move(dest + ".part", dest, overwrite: true);
            return dest;
        }
        catch (Exception)
        {
            // Any failure, including network or disk errors, yields an empty path instead of an
            // exception.
            return "";
        }
    }

    /// <summary>
    /// Mirror of UploadCustomImagePathsAsync for a layout read back from the cloud: every
    /// non-blank string CustomImagePath, at any depth, goes through DownloadSharingDefaultAssetAsync
    /// into the cache folder the backgrounds use. Built-in button names stay bare names, asset ids
    /// become cached files, and a failed download leaves the path empty.
    /// </summary>
    private static async Task RehydrateBuiltInAssetsToButtonsArrayAsync(System.Text.Json.Nodes.JsonNode? layoutNode)
    {
        string cacheFolder = Path.Combine(Services.AppPaths.UserRoot, "CloudAssets", "SharingDefault");

        async Task Walk(System.Text.Json.Nodes.JsonNode? node)
        {
            if (node is System.Text.Json.Nodes.JsonObject obj)
            {
                if (obj.TryGetPropertyValue("CustomImagePath", out var value)
                    && value is System.Text.Json.Nodes.JsonValue text
                    && text.TryGetValue<string>(out var rawPath)
                    && !string.IsNullOrWhiteSpace(rawPath))
                {
                    obj["CustomImagePath"] = await DownloadSharingDefaultAssetAsync(rawPath, cacheFolder);
                }

                foreach (var child in obj.ToList())
                {
                    await Walk(child.Value);
                }
            }
            else if (node is System.Text.Json.Nodes.JsonArray array)
            {
                foreach (var child in array)
                {
                    await Walk(child);
                }
            }
        }

        await Walk(layoutNode);
    }

    /// <summary>
    /// Syncs the button layout / button background / template background
    /// custom preset to the account cloud so the whole team can use it on next login.
    /// Returns (success, message describing any partial failure for the user).
    /// </summary>
    private async Task<(bool success, string msg)> PushAccountSharingDefaultToCloudAsync(Models.SharingDefaultBundle bundle)
    {
        if (!Services.LicenseService.Current.IsAuthenticated)
        {
            return (false, "Đã lưu mặc định trên máy này (chưa đăng nhập Cloud).");
        }

        try
        {
            // The layout goes through a JSON node so that each button image can be turned into a
            // built-in name or an asset id before upload.
            var layoutNode = System.Text.Json.JsonSerializer.SerializeToNode(bundle.SharingLayout) as System.Text.Json.Nodes.JsonObject;
            if (layoutNode != null)
            {
                await UploadCustomImagePathsAsync(layoutNode);
            }

            // Each background becomes an asset id or an empty string through the upload chain, and
            // the two uploads run one after the other.
            string sharingBgAsset = await UploadSharingDefaultAssetAsync(bundle.SharingBackgroundPath);
            string templateBgAsset = await UploadSharingDefaultAssetAsync(bundle.TemplateSelectionBackgroundPath);

            // updatedAt carries the bundle's own timestamp, which the sync side compares against
            // the local bundle.
            var payload = new System.Text.Json.Nodes.JsonObject
            {
                ["sharingLayout"] = layoutNode,
                ["sharingBackgroundAssetId"] = sharingBgAsset,
                ["sharingBackgroundBlur"] = bundle.SharingBackgroundBlur,
                ["sharingBackgroundOpacity"] = bundle.SharingBackgroundOpacity,
                ["templateSelectionBackgroundAssetId"] = templateBgAsset,
                ["templateSelectionBackgroundBlur"] = bundle.TemplateSelectionBackgroundBlur,
                ["templateSelectionBackgroundOpacity"] = bundle.TemplateSelectionBackgroundOpacity,
                ["updatedAt"] = bundle.UpdatedAtUtc
            };

            await Services.LicenseService.Current.RequestAsync("/account/sharing-default",
                System.Net.Http.HttpMethod.Put,
                payload);
            return (true, "Đã lưu mẫu mặc định Màn chia sẻ & Màn chọn khung lên Cloud tài khoản!");
        }
        catch (Exception ex)
        {
            // Any failure while serialising, uploading or sending the PUT ends here, and the
            // exception message is shown to the user.
            return (false, $"Đã lưu trên máy này (lỗi đồng bộ Cloud: {ex.Message})");
        }
    }

    /// <summary>
    /// Fetches the team's cloud-stored Preset bundle and, unless the local one is
    /// at least as new (or <paramref name="forceApplyLocal"/> is set), persists it to disk.
    /// </summary>
    private async Task<bool> SyncAccountSharingDefaultFromCloudAsync(bool forceApplyLocal = false)
    {
        if (!Services.LicenseService.Current.IsAuthenticated) return false;
        try
        {
            var response = await Services.LicenseService.Current.RequestAsync("/account/sharing-default",
                System.Net.Http.HttpMethod.Get);
            // The response must be an object with hasDefault exactly true and a data object;
            // anything else means there is no cloud default, and nothing is written.
            if (response.ValueKind != System.Text.Json.JsonValueKind.Object) return false;
            if (!response.TryGetProperty("hasDefault", out var hasDefaultProp)) return false;
            if (hasDefaultProp.ValueKind != System.Text.Json.JsonValueKind.True) return false;
            if (!response.TryGetProperty("data", out var data) || data.ValueKind != System.Text.Json.JsonValueKind.Object) return false;

            // A missing or non-numeric updatedAt falls back to the current time in Unix
            // milliseconds, which makes the cloud copy count as the newest.
            long cloudUpdatedAt = data.TryGetProperty("updatedAt", out var upProp) && upProp.ValueKind == System.Text.Json.JsonValueKind.Number
                ? upProp.GetInt64()
                : System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

            var localBundle = Models.SharingScreenLayout.LoadDefaultBundle();
            // The local copy wins only when it exists, its timestamp is at least the cloud's, and
            // the cloud timestamp is positive. Passing forceApplyLocal as true skips this check,
            // so the cloud bundle is always saved.
            bool localNewer = localBundle != null && localBundle.UpdatedAtUtc >= cloudUpdatedAt && cloudUpdatedAt > 0;
            if (!forceApplyLocal && localNewer) return false;

            string cacheFolder = Path.Combine(Services.AppPaths.UserRoot, "CloudAssets", "SharingDefault");
            Directory.CreateDirectory(cacheFolder);

            Models.SharingScreenLayout? cloudLayout = null;
            if (data.TryGetProperty("sharingLayout", out var layoutProp) && layoutProp.ValueKind == System.Text.Json.JsonValueKind.Object)
            {
                // The raw layout JSON is parsed into a mutable node so that built-in button assets
                // can be restored before it is deserialised.
                var layoutNode = System.Text.Json.Nodes.JsonNode.Parse(layoutProp.GetRawText());
                await RehydrateBuiltInAssetsToButtonsArrayAsync(layoutNode);
                cloudLayout = System.Text.Json.JsonSerializer.Deserialize<Models.SharingScreenLayout>(layoutNode);
            }

            string sharingBgAsset = data.TryGetProperty("sharingBackgroundAssetId", out var shBgProp) && shBgProp.ValueKind == System.Text.Json.JsonValueKind.String
                ? shBgProp.GetString() ?? "" : "";
            string templateBgAsset = data.TryGetProperty("templateSelectionBackgroundAssetId", out var tpBgProp) && tpBgProp.ValueKind == System.Text.Json.JsonValueKind.String
                ? tpBgProp.GetString() ?? "" : "";

            // Missing fields default to blur 0 and opacity 100, and a missing layout falls back to
            // the default layout and then to an empty one. Both backgrounds are downloaded one
            // after the other, and a failed download leaves that path empty.
            var cloudBundle = new Models.SharingDefaultBundle
            {
                SharingLayout = cloudLayout ?? Models.SharingScreenLayout.LoadDefaultLayout() ?? new Models.SharingScreenLayout(),
                SharingBackgroundPath = await DownloadSharingDefaultAssetAsync(sharingBgAsset, cacheFolder),
                SharingBackgroundBlur = data.TryGetProperty("sharingBackgroundBlur", out var shBlur) && shBlur.ValueKind == System.Text.Json.JsonValueKind.Number ? shBlur.GetDouble() : 0,
                SharingBackgroundOpacity = data.TryGetProperty("sharingBackgroundOpacity", out var shOp) && shOp.ValueKind == System.Text.Json.JsonValueKind.Number ? shOp.GetDouble() : 100,
                TemplateSelectionBackgroundPath = await DownloadSharingDefaultAssetAsync(templateBgAsset, cacheFolder),
                TemplateSelectionBackgroundBlur = data.TryGetProperty("templateSelectionBackgroundBlur", out var tpBlur) && tpBlur.ValueKind == System.Text.Json.JsonValueKind.Number ? tpBlur.GetDouble() : 0,
                TemplateSelectionBackgroundOpacity = data.TryGetProperty("templateSelectionBackgroundOpacity", out var tpOp) && tpOp.ValueKind == System.Text.Json.JsonValueKind.Number ? tpOp.GetDouble() : 100,
                UpdatedAtUtc = cloudUpdatedAt
            };

            if ((!string.IsNullOrWhiteSpace(sharingBgAsset) && sharingBgAsset != "none" && string.IsNullOrEmpty(cloudBundle.SharingBackgroundPath))
                || (!string.IsNullOrWhiteSpace(templateBgAsset) && templateBgAsset != "none" && string.IsNullOrEmpty(cloudBundle.TemplateSelectionBackgroundPath)))
            {
                cloudBundle.UpdatedAtUtc = 0;
            }

            // The saved bundle keeps the cloud timestamp, or 0 after a failed background download.
            // When the cloud reports a positive updatedAt, the next sync therefore finds the local
            // copy equal and skips, or older and fetches again.
            Models.SharingScreenLayout.SaveDefaultBundle(cloudBundle);
            return true;
        }
        catch (Exception)
        {
            // Best-effort — cloud unavailability is not reported as an error.
            return false;
        }
    }
}
