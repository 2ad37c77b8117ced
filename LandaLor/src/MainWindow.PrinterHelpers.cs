/*
 * Sends one image file to a Windows printer, either as a single-copy reprint of a gallery photo or
 * as several copies of the latest session composite. Both methods take the shared _isPrintingGuard
 * flag so that only one print job runs at a time. Each then picks a printer profile and checks the
 * event's print quotas before running NativePrintService.PrintImageFiles on a background thread.
 * After a successful print, each updates the event counters, requests an autosave, refreshes the
 * print modal and logs an activity entry. Any failure leaves the counters untouched. The file also
 * holds the print flows' helpers: the spooler call for one file, the driver-safe and rotated JPEG
 * writers, and the event's cloud printer settings carried onto the booth's two profiles.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Printing;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using LandaLor.Models;
using LandaLor.Services;
using QRCoder;

namespace LandaLor;

public partial class MainWindow : Window, INotifyPropertyChanged
{
    /// <summary>
    /// JPEG quality of the files the print flows write for the driver: the encoder's best, so
    /// nothing more is lost before printing.
    /// </summary>
    private const int LosslessPrintJpegQuality = 100;

    /// <summary>
    /// DPI of the driver-safe print files: the 600 DPI the booth's photo printers print at. Render
    /// sizes are given at 300 units per inch and scaled up to it.
    /// </summary>
    private const int TargetBroadsheetDpi = 600;

    // 1 while a print flow holds the printer; taken and released with Interlocked.
    private int _isPrintingGuard;
    // Turn of the next print when the event alternates between both printers.
    private int _alternatePrintTurn;

    /// <summary>
    /// How a manually rotated photo is saved (see GetManualRotationSaveOptions).
    /// </summary>
    private sealed record ManualRotationSaveOptions(System.Windows.Size? EffectiveSize, int Quality, int TargetDpi, int Chroma,
        int WbStrength, int WbTint, int NlmStrength, int SharpenStrength, bool AutoWb);

    /// <summary>
    /// A manual rotation only turns the photo: the copy keeps the photo's own size (no
    /// EffectiveSize), is written at the lossless print quality and DPI, and gets no colour,
    /// white-balance, denoise or sharpen work, so a rotated frame prints like the stored one.
    /// </summary>
    private static ManualRotationSaveOptions GetManualRotationSaveOptions()
        => new(null, LosslessPrintJpegQuality, TargetBroadsheetDpi, 0, 0, 0, 0, 0, false);

    /// <summary>
    /// Prints one file on the named printer through the spooler (PrinterService), copies pages of
    /// it, at the DPI and paper given. fillPage covers the sheet edge to edge (a frame); otherwise
    /// the whole picture fits in the printable area (a raw photo). The printer's saved profile
    /// gives the alignment. Throws when Windows refuses the job, so callers count prints only after
    /// it returns.
    /// </summary>
    private static void PrintFileOnGdi(string printerName, string filePath, int copies, int dpi, string paperSize, bool fillPage,
        bool protectFrame = false, string? overlayPath = null, List<PhotoSlot>? qrSlots = null, int templateWidth = 0, int templateHeight = 0,
        string? qrPayload = null)
        => PrinterService.SendToPrinter(new[] { filePath }, printerName, copies, paperSize, fillPage, dpi, null, 0, protectFrame, overlayPath,
            qrSlots, templateWidth, templateHeight, qrPayload, "LandaLor - " + Path.GetFileName(filePath));

    /// <summary>
    /// Writes a JPEG the driver prints as it is: the photo upright (EXIF, then orientationDegrees),
    /// turned a quarter when its orientation is not the paper's (photo paper 4x6/6x4 prints
    /// landscape, sheet and strip paper portrait; wasRotated), on a white canvas of renderSize (300
    /// units per inch, turned with the photo) scaled to targetDpi, cropped to fill it (extractRoi)
    /// or whole inside it, safeMarginPx in from the edges. forLossless resamples with the
    /// high-quality filter. The tuning values go to PrinterService.ApplyPhotoTuning.
    /// </summary>
    private static void CreateDriverSafeJpeg(string sourcePath, string outputPath, System.Windows.Size renderSize, int targetDpi, int quality,
        bool extractRoi, out bool wasRotated, string paperKind, int orientationDegrees, int chromaBoost, int wbStrength, bool autoWb,
        int wbTint, int nlmStrength, int sharpenStrength, int safeMarginPx, string? orientationSource, bool forLossless)
    {
        using var photo = PrinterService.LoadOrientedBitmap(sourcePath, orientationDegrees);
        bool landscapePaper = paperKind is "4x6" or "6x4";
        wasRotated = photo.Width != photo.Height && (photo.Width > photo.Height) != landscapePaper;
        if (wasRotated) photo.RotateFlip(System.Drawing.RotateFlipType.Rotate90FlipNone);

        double scale = targetDpi > 0 ? targetDpi / 300.0 : 1.0;
        int longSide = (int)Math.Round(Math.Max(renderSize.Width, renderSize.Height) * scale);
        int shortSide = (int)Math.Round(Math.Min(renderSize.Width, renderSize.Height) * scale);
        bool landscape = photo.Width >= photo.Height;
        using var canvas = PrinterService.RenderOnCanvas(photo, landscape ? longSide : shortSide, landscape ? shortSide : longSide, extractRoi, safeMarginPx, forLossless);
        PrinterService.ApplyPhotoTuning(canvas, chromaBoost, wbStrength, wbTint, autoWb, nlmStrength, sharpenStrength);
        if (targetDpi > 0) canvas.SetResolution(targetDpi, targetDpi);
        PrinterService.SaveHighQualityJpeg(canvas, outputPath, quality);
        if (orientationDegrees != 0 || wasRotated)
            GnLog.Info(nameof(CreateDriverSafeJpeg), $"{Path.GetFileName(sourcePath)}: xoay {orientationDegrees}° ({orientationSource ?? "tự động"}), xoay theo khổ {paperKind}: {wasRotated}");
    }

    /// <summary>
    /// Writes a copy of the photo turned by orientationDegrees (after its EXIF orientation): at its
    /// own size, or scaled to fit renderSize (turned with the photo), with the tuning values of
    /// PrinterService.ApplyPhotoTuning, at the DPI and JPEG quality given. orientationSource names
    /// who asked for the turn in the app log.
    /// </summary>
    private static void CreateRotatedJpegCopy(string sourcePath, string outputPath, int orientationDegrees, System.Windows.Size? renderSize,
        int quality, int targetDpiOverride, int chromaBoost, string? orientationSource, int wbStrength, int wbTint, int nlmStrength,
        int sharpenStrength, bool autoWb)
    {
        using var photo = PrinterService.LoadOrientedBitmap(sourcePath, orientationDegrees);
        var output = photo;
        if (renderSize is { Width: > 0, Height: > 0 } box)
        {
            bool landscape = photo.Width >= photo.Height;
            double boxW = landscape ? Math.Max(box.Width, box.Height) : Math.Min(box.Width, box.Height);
            double boxH = landscape ? Math.Min(box.Width, box.Height) : Math.Max(box.Width, box.Height);
            double scale = Math.Min(boxW / photo.Width, boxH / photo.Height);
            output = PrinterService.RenderOnCanvas(photo, (int)Math.Round(photo.Width * scale), (int)Math.Round(photo.Height * scale), false);
        }
        try
        {
            PrinterService.ApplyPhotoTuning(output, chromaBoost, wbStrength, wbTint, autoWb, nlmStrength, sharpenStrength);
            if (targetDpiOverride > 0) output.SetResolution(targetDpiOverride, targetDpiOverride);
            PrinterService.SaveHighQualityJpeg(output, outputPath, quality);
        }
        finally
        {
            if (!ReferenceEquals(output, photo)) output.Dispose();
        }
        GnLog.Info(nameof(CreateRotatedJpegCopy), $"{Path.GetFileName(sourcePath)}: xoay {orientationDegrees}° ({orientationSource})");
    }

    /// <summary>
    /// The event's cloud printer slots (0 the main printer, 1 the second, as CapturePortablePrinters
    /// writes them) carry their paper, DPI, cut, alignment and colour settings onto the booth's two
    /// profiles. The booth's own Windows printer wins: a slot's printer name fills in only a blank
    /// one. An event without cloud printers changes nothing.
    /// </summary>
    private void ApplyCloudPrinterProfiles(EventDefinition ev)
    {
        if (ev?.CloudPrinters is not { Count: > 0 } cloudPrinters) return;
        var boothProfiles = new[] { SelectedDnpProfile, SelectedEpsonProfile };
        for (int i = 0; i < Math.Min(boothProfiles.Length, cloudPrinters.Count); i++)
        {
            var target = boothProfiles[i];
            var cloud = cloudPrinters[i];
            if (target == null || cloud == null) continue;
            target.PaperSize = cloud.PaperSize;
            target.Dpi = cloud.Dpi;
            target.Borderless = cloud.Borderless;
            target.TwoInchCut = cloud.TwoInchCut;
            target.IcmDisabled = cloud.IcmDisabled;
            target.AlignmentScale = cloud.AlignmentScale;
            target.AlignmentOffsetX = cloud.AlignmentOffsetX;
            target.AlignmentOffsetY = cloud.AlignmentOffsetY;
            target.ColorTemperature = cloud.ColorTemperature;
            target.ColorTint = cloud.ColorTint;
            target.ColorBrightness = cloud.ColorBrightness;
            target.ColorContrast = cloud.ColorContrast;
            target.ColorSaturation = cloud.ColorSaturation;
            target.ColorGamma = cloud.ColorGamma;
            if (string.IsNullOrWhiteSpace(target.WindowsPrinterName)) target.WindowsPrinterName = cloud.WindowsPrinterName;
        }
        SavePrinterSettings();
        NotifyPrintingRedesignProperties(true);
    }

    // Small helpers for printer UI / print flow to reduce repeated code and improve readability
    private async void QuickPrintGalleryImage(string filePath)
    {
        // The licence check runs before the guard is taken, so a failed check can never leave the
        // guard stuck at 1.
        if (!CheckLicense()) return;
        // CompareExchange atomically sets the guard from 0 to 1. If another print already holds
        // it, the click is silently ignored. Every later return passes through the finally block,
        // which releases the guard.
        if (Interlocked.CompareExchange(ref _isPrintingGuard, 1, 0) != 0) return;
        try
        {
            // An empty path or a missing file stops here with a warning, before any printer or
            // counter is touched.
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            {
                ShowNonBlockingWarning("Không tìm thấy tệp ảnh cần in.", "Lỗi in ấn");
                return;
            }

            // The template is passed as null, so the printer is chosen from the file alone. The
            // template found further down never changes which printer is used.
            PrinterProfile? targetProfile = GetTargetPrinterProfile(null, filePath);

            if (targetProfile == null || !targetProfile.IsConfigured)
            {
                // The message names the second printer when the profile is the selected secondary
                // one or its paper is "A4". Otherwise it names the first printer.
                string printerDesc = targetProfile == SelectedEpsonProfile ? "Máy in 2 (Epson L8050 Khổ A4)" : (targetProfile?.PaperSize == "A4" ? "Máy in 2 (Epson L8050 Khổ A4)" : "Máy in 1 (DNP Khổ 4x6)");
                ShowNonBlockingWarning(
                    $"Chưa cấu hình thiết bị cho {printerDesc}.\nVui lòng vào Menu Quản trị -> Tab 'Máy in & In ấn' để chọn thiết bị máy in trước.",
                    "Chưa cấu hình máy in");
                return;
            }

            // This flag decides both which per-printer quota is checked and which per-printer
            // counter is incremented. The Role comparison here is an exact, case-sensitive match.
            bool isSecondary = targetProfile == SelectedEpsonProfile || targetProfile?.Role == "Secondary";

            // Auto-check and disable print if over quotas
            if (SelectedEvent?.EnablePrintLimits ?? false)
            {
                // A limit of 0 or less means that quota is not enforced. A reprint needs at least
                // one sheet remaining. Example: with EventPrintLimit 50 and EventPrintRemaining 0
                // the reprint is refused, while with EventPrintLimit 0 the check is skipped
                // whatever the remaining value.
                if (SelectedEvent.EventPrintLimit > 0 && SelectedEvent.EventPrintRemaining < 1)
                {
                    ShowNonBlockingWarning($"Sự kiện không đủ hạn mức in!\nCòn lại: {SelectedEvent.EventPrintRemaining} bản.", "Hết hạn mức in");
                    return;
                }

                if (isSecondary)
                {
                    if (SelectedEvent.Printer2Limit > 0 && SelectedEvent.Printer2Remaining < 1)
                    {
                        ShowNonBlockingWarning($"Máy in 2 đã vượt quá hạn mức in ấn!\nCòn lại: {SelectedEvent.Printer2Remaining} tấm.", "Hết hạn mức in Máy 2");
                        return;
                    }
                }
                else
                {
                    if (SelectedEvent.Printer1Limit > 0 && SelectedEvent.Printer1Remaining < 1)
                    {
                        ShowNonBlockingWarning($"Máy in 1 đã vượt quá hạn mức in ấn!\nCòn lại: {SelectedEvent.Printer1Remaining} tấm.", "Hết hạn mức in Máy 1");
                        return;
                    }
                }
            }

            // Try to resolve the source session to get the original template context
            TemplateDefinition? printTemplate = null;
            // The template lookup is best-effort. Any exception leaves printTemplate null, and
            // printing continues using only the file and the profile.
            try
            {
                var effectiveFileName = Path.GetFileName(filePath);
                // Sessions are matched by file name only, case-insensitively and ignoring folders,
                // so the first session whose CompositePath has the same name wins.
                var sourceSession = _sessionStore?.GetSessions()?.FirstOrDefault(s =>
                    string.Equals(Path.GetFileName(s.CompositePath ?? string.Empty), effectiveFileName, StringComparison.OrdinalIgnoreCase));
                if (sourceSession != null && !string.IsNullOrWhiteSpace(sourceSession.TemplateId))
                {
                    // Active template cards are searched first, then the full Templates list.
                    printTemplate = ActiveTemplateCards.FirstOrDefault(c => string.Equals(c.Template?.Id, sourceSession.TemplateId, StringComparison.OrdinalIgnoreCase))?.Template
                                ?? Templates.FirstOrDefault(t => string.Equals(t.Id, sourceSession.TemplateId, StringComparison.OrdinalIgnoreCase));
                }
            }
            catch
            {
            }

            // The job counts as A4 if the template, the image file or the profile says so.
            // Otherwise the paper is the template's OutputKind, then the profile's PaperSize, then
            // "6x4". Example: a template with OutputKind "2x6" on a non-A4 profile with PaperSize
            // "6x4" requests "2x6".
            bool isA4Job = IsA4Template(printTemplate) || IsA4ImageFile(filePath) || string.Equals(targetProfile.PaperSize, "A4", StringComparison.OrdinalIgnoreCase);
            string paperSizeToRequest = isA4Job
                ? "A4"
                : (string.IsNullOrWhiteSpace(printTemplate?.OutputKind) ? (targetProfile.PaperSize ?? "6x4") : printTemplate.OutputKind);

            StatusText = "Đang gửi lệnh in ảnh: " + Path.GetFileName(filePath) + "...";

            // Template and event values are copied into locals on the UI thread, so the background
            // lambda only reads these locals and the profile. When no event is selected, frame
            // protection defaults to on.
            bool protectFrame = SelectedEvent?.ProtectFrameColorsOnPrint ?? true;
            string? overlayPath = printTemplate?.OverlayPath;
            List<PhotoSlot>? qrSlots = printTemplate?.QrSlots?.ToList();
            int tmplW = printTemplate?.Width ?? 0;
            int tmplH = printTemplate?.Height ?? 0;
            // The QR payload is resolved without a session, because a reprint is tied only to the
            // file.
            string printQrPayload = ResolvePrintOnlyQrPayload(filePath, null);

            // Printing runs on the thread pool so the window stays responsive. A false result is
            // turned into an exception, which skips the counter updates and reaches the catch
            // block.
            await Task.Run(() =>
            {
                bool success = NativePrintService.PrintImageFiles(new[] { filePath }, targetProfile.WindowsPrinterName, 1, paperSizeToRequest, protectFrame, overlayPath, qrSlots, tmplW, tmplH, printQrPayload);
                if (!success)
                {
                    throw new Exception("Hệ thống in của Windows từ chối in tệp ảnh đã chọn. Vui lòng kiểm tra trạng thái máy in và cài đặt in.");
                }
            });

            // A reprint always counts as one sheet. On the secondary printer it is split into A4
            // or photo, while the primary printer always counts it as a photo.
            if (SelectedEvent != null)
            {
                SelectedEvent.PrintCount += 1;
                if (isSecondary)
                {
                    SelectedEvent.Printer2PrintCount += 1;
                    if (isA4Job)
                    {
                        SelectedEvent.PrintA4Count += 1;
                    }
                    else
                    {
                        SelectedEvent.PrintPhotoCount += 1;
                    }
                }
                else
                {
                    SelectedEvent.Printer1PrintCount += 1;
                    SelectedEvent.PrintPhotoCount += 1;
                }

                // Track overtime printings if current session is an overtime session
                if (_isCurrentSessionOvertime || (SelectedEvent.IsBookingTimeLimitEnabled && SelectedEvent.IsOvertime(DateTime.Now)))
                {
                    SelectedEvent.OvertimePrintCount += 1;
                }

                // Autosave, modal refresh and the activity entry run only when an event is
                // selected.
                RequestAutoSaveEvents();
                UpdatePrintModalState();
                AddRealActivity("In lại ảnh (1 bản)", "🖨", "Máy in " + targetProfile.WindowsPrinterName, "#8B5CF6");
            }

            StatusText = $"Đã gửi lệnh in ảnh: {Path.GetFileName(filePath)} tới {targetProfile.WindowsPrinterName}.";
        }
        catch (Exception ex)
        {
            ShowNonBlockingWarning("Không thể in ảnh: " + ex.Message, "Lỗi in ấn");
        }
        finally
        {
            // Releasing the guard in finally allows the next print after success, an early return
            // or an error.
            Interlocked.Exchange(ref _isPrintingGuard, 0);
        }
    }

    /// <summary>
    /// Prints PrintQuantity copies of the latest composite. The passed profile is only a hint:
    /// template and file checks can redirect the job to the primary or secondary profile.
    /// </summary>
    private async void PrintWithProfile(PrinterProfile? profile)
    {
        if (!CheckLicense()) return;

        if (Interlocked.CompareExchange(ref _isPrintingGuard, 1, 0) != 0) return;
        try
        {
            // If no composite exists on disk, the current session is composed once and the path is
            // checked again. If the file is still missing, the user is warned.
            if (string.IsNullOrWhiteSpace(_lastCompositePath) || !File.Exists(_lastCompositePath))
            {
                // Auto-regenerate composite from current session if path is null or invalid
                await ComposeCurrentSession(null, null, false);
            }

            if (string.IsNullOrWhiteSpace(_lastCompositePath) || !File.Exists(_lastCompositePath))
            {
                ShowNonBlockingWarning("Chưa có ảnh ghép hợp lệ để in. Vui lòng thử lại.", "LANDALOR");
                return;
            }

            var compositePath = _lastCompositePath;
            // The copy count is taken once here and used for printing and counters. The quota
            // checks below read PrintQuantity directly.
            int copies = PrintQuantity;
            var pathToPrint = compositePath;

            // Determine template and target printer (supports Secondary Printer routing)
            PrinterProfile? targetProfile = profile;
            TemplateDefinition? printTemplate = SelectedTemplate;
            string paperSizeToRequest = "6x4";
            bool protectFrame = true;
            string? overlayPath = null;
            List<PhotoSlot>? qrSlots = null;
            int tmplW = 0;
            int tmplH = 0;
            string printQrPayload = string.Empty;

            bool isA4Job = false;
            // Routing is decided in order: secondary request or A4 preference, then a template
            // pinned to printer 1, then the fallback.
            bool isSecondaryProfile = profile != null && (profile == SelectedEpsonProfile || string.Equals(profile.Role, "Secondary", StringComparison.OrdinalIgnoreCase));
            // A4 is preferred when the template is pinned to printer 2, when an A4 template is not
            // pinned to printer 1, or when the file itself is A4-sized. Example: a PrinterIndex 1
            // template with an A4-sized file still goes to the secondary branch, because the file
            // check is true.
            bool prefersA4 = printTemplate?.PrinterIndex == 2 || (printTemplate != null && printTemplate.PrinterIndex != 1 && IsA4Template(printTemplate)) || IsA4ImageFile(pathToPrint);

            if (isSecondaryProfile || prefersA4)
            {
                // Secondary printer (Epson L8050)
                targetProfile = SelectedEpsonProfile;
                // In the secondary branch the passed profile is always replaced by
                // SelectedEpsonProfile. If none of the four checks is true, the job prints on
                // non-A4 paper there.
                isA4Job = string.Equals(targetProfile?.PaperSize, "A4", StringComparison.OrdinalIgnoreCase)
                          || string.Equals(printTemplate?.OutputKind, "A4", StringComparison.OrdinalIgnoreCase)
                          || IsA4ImageFile(pathToPrint)
                          || (printTemplate != null && IsA4Template(printTemplate));
            }
            else if (printTemplate?.PrinterIndex == 1) // Main printer (DNP)
            {
                // A template pinned to printer 1 always uses the primary profile and is never
                // treated as A4.
                targetProfile = SelectedDnpProfile;
                isA4Job = false;
            }
            else
            {
                // In the fallback, a passed profile is kept; only a null one is resolved from the
                // template and file.
                if (targetProfile == null) targetProfile = GetTargetPrinterProfile(printTemplate, pathToPrint);
                isA4Job = string.Equals(targetProfile?.PaperSize, "A4", StringComparison.OrdinalIgnoreCase) || string.Equals(printTemplate?.OutputKind, "A4", StringComparison.OrdinalIgnoreCase) || IsA4ImageFile(pathToPrint);

                // A4 jobs always go to the secondary printer.
                if (isA4Job)
                {
                    targetProfile = SelectedEpsonProfile;
                }
            }

            // The warning names both the printer and the configuration tab, using the same paper
            // and profile test as the description.
            if (targetProfile == null || !targetProfile.IsConfigured)
            {
                string printerDesc66 = targetProfile == SelectedEpsonProfile ? "Máy in 2 (Epson L8050 Khổ A4)" : (targetProfile?.PaperSize == "A4" ? "Máy in 2 (Epson L8050 Khổ A4)" : "Máy in 1 (DNP Khổ 4x6)");
                string configTab66 = targetProfile == SelectedEpsonProfile || targetProfile?.PaperSize == "A4" ? "Máy in phụ (Secondary)" : "Máy in chính (Main)";
                ShowNonBlockingWarning(
                    $"Chưa cấu hình thiết bị cho {printerDesc66}.\nVui lòng vào Menu Quản trị -> Tab 'Máy in & In ấn' -> Chọn '{configTab66}' -> Bấm 'Cấu hình máy in' để kết nối trước khi in.",
                    "LANDALOR - Chưa cấu hình máy in");
                return;
            }

            // Auto-check and disable print if over quotas
            if (SelectedEvent != null && SelectedEvent.EnablePrintLimits)
            {
                // Quotas are compared against the whole requested count, so nothing prints
                // partially. Example: with 3 sheets remaining and PrintQuantity 4, the job is
                // refused.
                if (SelectedEvent.EventPrintLimit > 0 && PrintQuantity > SelectedEvent.EventPrintRemaining)
                {
                    ShowNonBlockingWarning($"Sự kiện đã vượt quá hạn mức in ấn!\nCòn lại: {SelectedEvent.EventPrintRemaining} tấm, yêu cầu: {PrintQuantity} tấm.\nVui lòng đặt lại bộ đếm hoặc tăng hạn mức in của sự kiện.", "Hết hạn mức in sự kiện");
                    return;
                }
                
                // The same secondary test used for counting decides which per-printer quota
                // applies.
                if (targetProfile == SelectedEpsonProfile || targetProfile?.Role == "Secondary")
                {
                    if (SelectedEvent.Printer2Limit > 0 && PrintQuantity > SelectedEvent.Printer2Remaining)
                    {
                        ShowNonBlockingWarning($"Máy in 2 đã vượt quá hạn mức in ấn!\nCòn lại: {SelectedEvent.Printer2Remaining} tấm, yêu cầu: {PrintQuantity} tấm.\nVui lòng đặt lại bộ đếm hoặc tăng hạn mức in cho Máy in 2.", "Hết hạn mức in Máy in 2");
                        return;
                    }
                }
                else
                {
                    if (SelectedEvent.Printer1Limit > 0 && PrintQuantity > SelectedEvent.Printer1Remaining)
                    {
                        ShowNonBlockingWarning($"Máy in 1 đã vượt quá hạn mức in ấn!\nCòn lại: {SelectedEvent.Printer1Remaining} tấm, yêu cầu: {PrintQuantity} tấm.\nVui lòng đặt lại bộ đếm hoặc tăng hạn mức in cho Máy in 1.", "Hết hạn mức in Máy in 1");
                        return;
                    }
                }
            }

            // Paper is chosen in priority order: "A4" for A4 jobs, then the template OutputKind,
            // then the profile PaperSize, then "6x4".
            if (isA4Job) paperSizeToRequest = "A4";
            else if (!string.IsNullOrWhiteSpace(printTemplate?.OutputKind)) paperSizeToRequest = printTemplate.OutputKind;
            else if (!string.IsNullOrWhiteSpace(targetProfile.PaperSize)) paperSizeToRequest = targetProfile.PaperSize;
            else paperSizeToRequest = "6x4";

            protectFrame = SelectedEvent?.ProtectFrameColorsOnPrint ?? true;
            overlayPath = printTemplate?.OverlayPath;
            qrSlots = printTemplate?.QrSlots?.ToList();
            tmplW = printTemplate?.Width ?? 0;
            tmplH = printTemplate?.Height ?? 0;
            // The current session is passed so the QR payload can be resolved for it.
            printQrPayload = ResolvePrintOnlyQrPayload(pathToPrint, _currentSession);

            WorkflowStage = "In ảnh";
            WorkflowStageDetail = $"Đang gửi lệnh in {copies} bản tới {targetProfile.WindowsPrinterName}...";

            // As in the reprint path, a false result from the print service becomes an exception,
            // so counters change only after the job is accepted.
            await Task.Run(() =>
            {
                bool success = NativePrintService.PrintImageFiles(new[] { pathToPrint }, targetProfile.WindowsPrinterName, copies, paperSizeToRequest, protectFrame, overlayPath, qrSlots, tmplW, tmplH, printQrPayload);
                if (!success)
                {
                    throw new Exception("Hệ thống in của Windows từ chối in tệp ảnh đã chọn. Vui lòng kiểm tra trạng thái máy in và cài đặt in.");
                }
            });

            if (SelectedEvent != null)
            {
                // Every counter grows by the full copy count, using the same primary and secondary
                // split as the reprint path.
                SelectedEvent.PrintCount += copies;
                
                if (targetProfile == SelectedEpsonProfile || targetProfile?.Role == "Secondary")
                {
                    SelectedEvent.Printer2PrintCount += copies;
                    if (isA4Job)
                    {
                        SelectedEvent.PrintA4Count += copies;
                    }
                    else
                    {
                        SelectedEvent.PrintPhotoCount += copies;
                    }
                }
                else
                {
                    SelectedEvent.Printer1PrintCount += copies;
                    SelectedEvent.PrintPhotoCount += copies;
                }
                
                // Track overtime printings if current session is an overtime session
                if (_isCurrentSessionOvertime || (SelectedEvent.IsBookingTimeLimitEnabled && SelectedEvent.IsOvertime(DateTime.Now)))
                {
                    SelectedEvent.OvertimePrintCount += copies;
                }

                RequestAutoSaveEvents();
                UpdatePrintModalState();
                AddRealActivity($"Đã in {copies} bản ảnh", "🖨", $"Máy in {targetProfile.WindowsPrinterName} hoàn thành", "#8B5CF6");
            }

            WorkflowStage = "In ảnh";
            WorkflowStageDetail = $"Đã gửi lệnh in {copies} bản tới {targetProfile.WindowsPrinterName}.";
            StatusText = $"Đã gửi in {copies} bản tới {targetProfile.WindowsPrinterName}.";
        }
        catch (Exception ex)
        {
            // Errors here go through ShowError, whereas the reprint path shows a non-blocking
            // warning.
            ShowError(ex);
        }
        finally
        {
            // The guard is released on every exit path, including the early configuration and
            // quota returns.
            Interlocked.Exchange(ref _isPrintingGuard, 0);
        }
    }
}
