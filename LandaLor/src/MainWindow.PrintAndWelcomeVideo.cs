/*
 * Runs two staff actions for the kiosk window: sending a print job, and converting the selected
 * event's welcome video. The print flow takes either a pending gallery file or the session
 * composite and resolves a printer profile. It checks the per-session cap and the event and
 * per-printer quotas. It then renders and prints a raw photo, prints a stored frame (rotated first
 * when needed), or hands the job to PrintWithProfile. After a gallery print it raises the event
 * counters and requests an autosave. An interlocked flag lets only one print flow run at a time,
 * while the video flow runs a cancellable optimizer that reports progress through the dispatcher.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Printing;
using System.Printing.Interop;
using LandaLor.Models;
using LandaLor.Services;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using QRCoder;

namespace LandaLor;

public partial class MainWindow : Window, INotifyPropertyChanged
{
    /// <summary>
    /// The print dialog's confirm button. The source file is chosen in this order: a pending
    /// gallery path, then the last composite, then the current session's composite. Event counters
    /// are updated inside this method only for the two gallery branches.
    /// </summary>
    private async void PrintSelectedCamera(object sender, RoutedEventArgs e)
    {
        // The license check runs before the guard is taken, so a failed check never leaves the
        // flag set.
        if (!CheckLicense()) return;

        // Print reentrancy guard — prevents ReprintCamera_Click and session print
        // from running simultaneously. Only the first caller proceeds.
        if (Interlocked.CompareExchange(ref _isPrintingGuard, 1, 0) != 0) return;
        // Set only just before the handoff, so the finally block knows the flag was already
        // cleared and must not clear it again.
        bool printHandedOff = false;
        try { // guard ensures _isPrintingGuard is always released

        // Gán HÉT biến cục bộ bên trong khối try để bắt IndexOutOfRangeException hoặc NullReference nếu người dùng bấm in quá nhanh khi vừa mở Modal
        string path = string.IsNullOrWhiteSpace(_pendingGalleryPrintFilePath)
            ? (_lastCompositePath ?? _currentSession?.CompositePath)
            : _pendingGalleryPrintFilePath;

        // One of two branches fills these. Gallery prints resolve a profile from the file path
        // alone. Session prints resolve the template first and pick the profile from it. For
        // gallery prints printTemplate stays null until the frame branch tries to match one.
        PrinterProfile targetProfile = null;
        bool isSecondaryPrinter = false;
        TemplateDefinition printTemplate = null;
        if (!string.IsNullOrWhiteSpace(_pendingGalleryPrintFilePath))
        {
            // Ảnh gốc lẻ từ Gallery luôn in bằng Máy in 1 (DNP)
            if (_isPendingPrintRawPhoto)
            {
                // Raw gallery photos skip template and path matching and always go to the primary
                // profile.
                targetProfile = SelectedDnpProfile;
                isSecondaryPrinter = false;
            }
            else
            {
                targetProfile = GetTargetPrinterProfile(null, path);
                // A profile counts as secondary if it is the selected secondary profile itself or
                // any profile whose paper size is A4, compared case-insensitively.
                isSecondaryPrinter = (targetProfile == SelectedEpsonProfile) || string.Equals(targetProfile?.PaperSize, "A4", StringComparison.OrdinalIgnoreCase);
            }
        }
        else
        {
            // Resolve active template for this session to retrieve OutputKind layout rules
            printTemplate = SelectedTemplate ?? SelectedTemplateCard?.Template;
            // Used only when no template is selected in the UI. The session's TemplateId is looked
            // up case-insensitively, first among active template cards and then among all
            // templates.
            if (printTemplate == null && _currentSession != null && !string.IsNullOrWhiteSpace(_currentSession.TemplateId))
            {
                printTemplate = ActiveTemplateCards.FirstOrDefault(c => string.Equals(c.Template?.Id, _currentSession.TemplateId, StringComparison.OrdinalIgnoreCase))?.Template;
                if (printTemplate == null)
                {
                    printTemplate = Templates.FirstOrDefault(t => string.Equals(t.Id, _currentSession.TemplateId, StringComparison.OrdinalIgnoreCase));
                }
            }

            // Fetching corresponding printer profile based on selected template
            targetProfile = GetTargetPrinterProfile(printTemplate, path);
            isSecondaryPrinter = (targetProfile == SelectedEpsonProfile) || string.Equals(targetProfile?.PaperSize, "A4", StringComparison.OrdinalIgnoreCase);
        }

        // Đồng bộ hóa máy in Selection theo Role khi thay đổi thiết kế frame
        if (isSecondaryPrinter && targetProfile != SelectedEpsonProfile)
        {
            // An A4 profile that is not the selected secondary profile is swapped for it, so every
            // A4 job lands on the single configured secondary device.
            targetProfile = SelectedEpsonProfile;
        }

        // A null or unconfigured profile stops here with a warning that names which printer to set
        // up. Nothing has been counted yet, and the finally releases the guard.
        if (targetProfile == null || !targetProfile.IsConfigured)
        {
            if (isSecondaryPrinter || targetProfile == SelectedEpsonProfile)
            {
                ShowNonBlockingWarning("Khung ảnh này được cấu hình in bằng Máy in 2 (Epson L8050 / A4 / Báo) nhưng máy in chưa được kết nối!\nVui lòng vào Menu Quản trị -> Tab 'Máy in & In ấn' -> Chọn Máy in phụ để kết nối trước.", "Chưa kết nối Máy in 2");
            }
            else
            {
                ShowNonBlockingWarning("Khung ảnh này được cấu hình in bằng Máy in 1 (DNP / 4x6 / Strip) nhưng máy in chưa được kết nối!\nVui lòng vào Menu Quản trị -> Tab 'Máy in & In ấn' -> Chọn Máy in chính để kết nối trước.", "Chưa kết nối Máy in 1");
            }
            return;
        }

        // Check hard max limit per order/session
        var limit = SelectedEvent?.MaxPrintsPerSession ?? 5;
        // The per-session cap defaults to 5 when no event is selected. With a limit of 5, a
        // PrintQuantity of 6 stops here and 5 passes.
        if (PrintQuantity > limit)
        {
            ShowNonBlockingWarning($"Số lượng in tối đa trong 1 phiên là {limit} bản!", "Vượt quá giới hạn");
            return;
        }

        // Quotas are checked only when the event enables limits, and a limit of 0 means that
        // counter is unlimited. For example, EventPrintLimit 100 with 3 remaining refuses a
        // request for 4 copies but allows 3.
        if (SelectedEvent?.EnablePrintLimits == true)
        {
            if (SelectedEvent.EventPrintLimit > 0 && PrintQuantity > SelectedEvent.EventPrintRemaining)
            {
                ShowNonBlockingWarning($"Sự kiện không đủ hạn mức in!\nCòn lại: {SelectedEvent.EventPrintRemaining} bản, yêu cầu: {PrintQuantity} bản.", "Hết hạn mức in");
                return;
            }
            
            // The secondary quota applies to the selected secondary profile or to any profile with
            // Role "Secondary". Every other profile is checked against printer 1's quota.
            if (targetProfile == SelectedEpsonProfile || targetProfile?.Role == "Secondary")
            {
                if (SelectedEvent.Printer2Limit > 0 && PrintQuantity > SelectedEvent.Printer2Remaining)
                {
                    ShowNonBlockingWarning($"Máy in 2 đã vượt quá hạn mức in ấn!\nCòn lại: {SelectedEvent.Printer2Remaining} tấm, yêu cầu: {PrintQuantity} tấm.\nVui lòng đặt lại bộ đếm hoặc tăng hạn mức in cho Máy in 2.", "Hết hạn mức in Máy 2");
                    return;
                }
            }
            else if (SelectedEvent.Printer1Limit > 0 && PrintQuantity > SelectedEvent.Printer1Remaining)
            {
                ShowNonBlockingWarning($"Máy in 1 đã vượt quá hạn mức in ấn!\nCòn lại: {SelectedEvent.Printer1Remaining} tấm, yêu cầu: {PrintQuantity} tấm.\nVui lòng đặt lại bộ đếm hoặc tăng hạn mức in cho Máy in 1.", "Hết hạn mức in Máy 1");
                return;
            }
        }

        // Prevent accidental triple-clicks/spam while processing previous prints (reactive gate only — single-photo context)
        if (!CanConfirmPrintModal)
        {
            // When a confirm is not allowed right now, the modal's button state is refreshed and
            // nothing is printed.
            UpdatePrintModalState();
            return;
        }

        // Reactive 3-stage Button UI State: Transition out of pre-checks into active processing state
        PrintQuantityModalVisibility = Visibility.Collapsed;

        // If user clicked print for a specific gallery frame: Read EXACT file and dispatch print natively
        if (!string.IsNullOrWhiteSpace(_pendingGalleryPrintFilePath))
        {
            if (targetProfile == null || !targetProfile.IsConfigured)
            {
                var printerKind = (targetProfile == SelectedEpsonProfile || targetProfile?.PaperSize == "A4")
                    ? "Máy in 2 (Epson L8050 Khổ A4)"
                    : "Máy in 1 (DNP Khổ 4x6)";
                ShowNonBlockingWarning($"Chưa cấu hình {printerKind}.\nVui lòng vào Menu Quản trị -> Tab 'Máy in & In ấn' để chọn thiết bị máy in trước.", "LANDALOR - Chưa cấu hình máy in");
                return;
            }

            // The pending values are copied into locals and the fields are cleared before any
            // await. A later gallery selection then cannot change this job, and the next print
            // falls back to the session composite unless a new gallery file is set.
            var pathToPrint = _pendingGalleryPrintFilePath;
            var effectiveCopies = PrintQuantity;
            var isRawPhoto = _isPendingPrintRawPhoto;
            var manualRot = _pendingGalleryPrintManualRotation;
            _pendingGalleryPrintFilePath = null; // Xóa pending path sau khi giữ giá trị cục bộ
            _isPendingPrintRawPhoto = false;
            _pendingGalleryPrintManualRotation = 0;
            // Tells the modal preview binding that the pending file was cleared.
            OnPropertyChanged(nameof(PrintModalPreviewImage));

            // Xử lý in ảnh gốc (độ phân giải gốc, không khung, không viền trắng, hỗ trợ 4x6 inch @ 300/600 DPI)
            if (isRawPhoto)
            {
                // Printer DPI falls back to 600 when the profile reports 0 or less. It drives the
                // print call and the status text, while the render call below uses
                // TargetBroadsheetDpi.
                int targetDpi = targetProfile.Dpi > 0 ? targetProfile.Dpi : 600;
                // Each job gets a unique temp name so files never collide. The finally deletes it
                // whether printing succeeded or not.
                string tempPrintFile = Path.Combine(Path.GetTempPath(), $"gn_raw_print_{Guid.NewGuid():N}.jpg");
                try
                {
                    StatusText = $"Đang chuẩn bị in ảnh gốc khổ 4x6 @ {targetDpi} DPI ({effectiveCopies} bản)...";

                    // Xử lý Super Sample Gốc, nội suy Lanczos4 và giữ chất lượng tuyệt đối (extractRoi: false + forLossless: true)
                    bool wasRotated = false;
                    // Rendering runs off the UI thread. wasRotated is filled through the out
                    // parameter and read after the await to build the message.
                    await Task.Run(() =>
                    {
                        // The 1200x1800 target size is 4x6 inches at 300 units per inch, which
                        // matches the 4x6 paper requested.
                        CreateDriverSafeJpeg(pathToPrint, tempPrintFile, new System.Windows.Size(1200, 1800), TargetBroadsheetDpi, LosslessPrintJpegQuality, false, out wasRotated, "4x6", 0, 20, 0, false, 0, 0, 0, 0, null, true);
                    });

                    // Dispatch in ra máy in trên thread nền tách biệt hoàn toàn STA UI
                    await Task.Run(() =>
                    {
                        // Printing runs on its own worker task awaited after rendering, so a
                        // render failure skips printing and goes straight to the catch.
                        PrintFileOnGdi(targetProfile.WindowsPrinterName, tempPrintFile, effectiveCopies, targetDpi, "4x6", false);
                    });

                    // Cập nhật bộ đếm in ấn hạn mức sự kiện (nếu bật)
                    if (SelectedEvent != null)
                    {
                        // Tự động đồng bộ bộ đếm vận hành (Biên lai giao dịch Z)
                        SelectedEvent.PrintCount += effectiveCopies;
                        // Raw photos always go to printer 1, so only the printer 1 and photo
                        // counters rise here, never the A4 counter. Counters move only after
                        // PrintFileOnGdi returns without throwing.
                        SelectedEvent.Printer1PrintCount += effectiveCopies;
                        SelectedEvent.PrintPhotoCount += effectiveCopies;
                        // Copies count as overtime if the session was flagged overtime, or if
                        // booking limits are on and the event is past its booked time right now.
                        if (_isCurrentSessionOvertime || (SelectedEvent.IsBookingTimeLimitEnabled && SelectedEvent.IsOvertime(DateTime.Now)))
                        {
                            SelectedEvent.OvertimePrintCount += effectiveCopies;
                        }
                        // Autosave, the modal refresh and the activity entry sit inside the event
                        // check, so with no selected event none of them happen.
                        RequestAutoSaveEvents();
                        UpdatePrintModalState();
                        AddRealActivity($"In ảnh gốc ({effectiveCopies} bản 4x6)", "🖨", $"Máy in {targetProfile.WindowsPrinterName}", "#10B981");
                    }

                    // The rotation note appears only in the non-kiosk message box.
                    string xoayTxt = wasRotated ? "Ảnh dọc đã được tự động xoay ngang 90° vừa vặn toàn bộ ảnh khổ 4x6 (600 DPI) không bị cắt xén." : "Ảnh khổ ngang 4x6 (600 DPI) giữ trọn vẹn 100% kích thước ảnh.";
                    StatusText = $"Đã gửi lệnh in {effectiveCopies} bản ảnh tới máy in {targetProfile.WindowsPrinterName}.";
                    // In ảnh gốc là thao tác độc lập với phiên chụp hiện tại → luôn dùng popup cục bộ, không đụng phiên.
                    if (_isKioskMode || Topmost)
                        ShowCameraNotice($"Đã gửi lệnh in {effectiveCopies} bản ảnh tới {targetProfile.WindowsPrinterName}.", false);
                    else
                        MessageBox.Show($"Đã gửi lệnh in {effectiveCopies} bản ảnh thành công!\n• {xoayTxt}\n• Độ phân giải: {targetDpi} DPI siêu nét.", "In ảnh hoàn tất", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    ShowError(ex);
                }
                finally
                {
                    // Delete failures are swallowed so that cleanup never replaces the print
                    // result with an error.
                    try { if (File.Exists(tempPrintFile)) File.Delete(tempPrintFile); } catch { }
                }
            }
            else
            {
                // In lại khung ảnh đã có sẵn (giữ nguyên khung ghép)
                StatusText = $"Đang gửi lệnh in {effectiveCopies} bản khung ảnh tới {targetProfile.WindowsPrinterName}...";
                // The stored frame file is sent as is unless a manual rotation is pending, in
                // which case a rotated temp copy replaces it.
                var printTargetFile = pathToPrint;
                string? rotTempFile = null;
                try
                {
                    // Normalizes any integer angle into 0..359. For example, -90 becomes 270, 450
                    // becomes 90, and 360 becomes 0, which skips rotation.
                    var effectiveRot = ((manualRot % 360) + 360) % 360;
                    if (effectiveRot != 0)
                    {
                        rotTempFile = Path.Combine(Path.GetTempPath(), $"gn_frame_rot_{Guid.NewGuid():N}.jpg");
                        string rotOut = rotTempFile;
                        await Task.Run(() =>
                        {
                            // The rotated copy uses the app's manual-rotation save options. It
                            // gets the same size, quality, DPI, colour, white balance, denoise and
                            // sharpen settings as other manual rotations.
                            var rotSaveOpts = GetManualRotationSaveOptions();
                            CreateRotatedJpegCopy(pathToPrint, rotOut,
                                orientationDegrees: effectiveRot,
                                renderSize: rotSaveOpts.EffectiveSize,
                                quality: rotSaveOpts.Quality,
                                targetDpiOverride: rotSaveOpts.TargetDpi,
                                chromaBoost: rotSaveOpts.Chroma,
                                orientationSource: "manual-print",
                                wbStrength: rotSaveOpts.WbStrength,
                                wbTint: rotSaveOpts.WbTint,
                                nlmStrength: rotSaveOpts.NlmStrength,
                                sharpenStrength: rotSaveOpts.SharpenStrength,
                                autoWb: rotSaveOpts.AutoWb);
                        });
                        // From here on, the rotated copy is the file that gets sent. pathToPrint
                        // still holds the original, which the template matching, QR lookup and
                        // print log use.
                        printTargetFile = rotOut;
                    }

                    // Resolve matched template so driver-safe JPEG uses correct orientation/aspect policy
                    string? paperToRequest = null;
                    // Paper is requested in this order: A4 for the secondary printer, then the
                    // template's OutputKind, then the profile's paper size, then 6x4.
                    if (isSecondaryPrinter) paperToRequest = "A4";
                    else if (!string.IsNullOrWhiteSpace(printTemplate?.OutputKind)) paperToRequest = printTemplate.OutputKind;
                    else if (!string.IsNullOrWhiteSpace(targetProfile?.PaperSize)) paperToRequest = targetProfile.PaperSize;
                    else paperToRequest = "6x4";

                    // Frame color protection (Option A): resolve the matched gallery template so the
                    // border ring + QR/text overlay stay byte-exact through the lossy JPEG → CMYK chain.
                    string? galleryOverlayPath = null;
                    // Protection is on by default. It turns off only when the event sets the flag
                    // to false; a null event or a null flag leaves it on.
                    bool galleryProtectFrame = SelectedEvent?.ProtectFrameColorsOnPrint != false;
                    // Gallery prints arrive without a template, so one is matched from the file.
                    // The first choice is the selected gallery frame's TemplateId, when its path
                    // equals the file case-insensitively. Otherwise it is the TemplateId of the
                    // first stored session whose composite has the same file name.
                    if (printTemplate == null)
                    {
                        // SelectedFrame.TemplateId is often empty; match overlay/composite path to a gallery template.
                        try
                        {
                            string? matchedTid = SelectedGalleryFrame != null && string.Equals(SelectedGalleryFrame.FramePath, pathToPrint, StringComparison.OrdinalIgnoreCase)
                                ? SelectedGalleryFrame.TemplateId
                                : null;
                            if (string.IsNullOrWhiteSpace(matchedTid))
                            {
                                var fn = Path.GetFileName(pathToPrint);
                                matchedTid = _sessionStore?.GetSessions()?.FirstOrDefault(s =>
                                    !string.IsNullOrWhiteSpace(s.CompositePath) &&
                                    string.Equals(Path.GetFileName(s.CompositePath), fn, StringComparison.OrdinalIgnoreCase))?.TemplateId;
                            }
                            // A matched id is looked up among active cards before the full
                            // template list.
                            if (!string.IsNullOrWhiteSpace(matchedTid))
                            {
                                printTemplate = ActiveTemplateCards.FirstOrDefault(c => string.Equals(c.Template?.Id, matchedTid, StringComparison.OrdinalIgnoreCase))?.Template
                                    ?? Templates.FirstOrDefault(t => string.Equals(t.Id, matchedTid, StringComparison.OrdinalIgnoreCase));
                            }
                        }
                        catch
                        {
                            // Best-effort only; falls back to legacy behaviour (no protection).
                        }
                    }
                    // The overlay path, QR slots and template size come from the matched template.
                    // With no match they stay null and 0.
                    if (printTemplate != null)
                    {
                        galleryOverlayPath = printTemplate.OverlayPath;
                    }
                    var galleryQrSlots = printTemplate?.QrSlots?.ToList();
                    var galleryTmplW = printTemplate?.Width ?? 0;
                    var galleryTmplH = printTemplate?.Height ?? 0;
                    // The QR payload is resolved from the original path, not from the rotated temp
                    // copy.
                    var galleryPrintQrPayload = ResolvePrintOnlyQrPayload(pathToPrint, null);

                    // In khung ảnh trên Thread nền tách biệt
                    await Task.Run(() =>
                    {
                        // The check runs on the worker thread right before sending, so a missing
                        // file surfaces through the catch as an error shown by ShowError.
                        if (!File.Exists(printTargetFile)) throw new InvalidOperationException("Tệp ảnh khung in không tồn tại.");
                        // BỎ qua tuyệt đối Driver Safe JPEG/Pre-render cho Khung ảnh để tối ưu tốc độ xử lý tức thời: Gửi thẳng file chuẩn tới máy in native.
                        GnLog.Info("MainWindow.cs.Gallery", $"BỎ QUA xử lý Pre-render cho Khung ảnh {targetProfile.WindowsPrinterName} → Bắn thẳng native tức thì.");
                        PrintFileOnGdi(targetProfile.WindowsPrinterName, printTargetFile, effectiveCopies, targetProfile.Dpi, paperToRequest, true, galleryProtectFrame, galleryOverlayPath, galleryQrSlots, galleryTmplW, galleryTmplH, galleryPrintQrPayload);
                        // Ghi vết log string filePath for offline reprint support
                        try { AppUsageTracker.RecordPrintEvent(targetProfile.WindowsPrinterName, "Gallery_Print", effectiveCopies, pathToPrint); } catch { }
                        // (User request 5.307: Do NOT delete source image from outboxes/galleries after printing!)
                    });

                    // Cập nhật bộ đếm in ấn hạn mức sự kiện
                    if (SelectedEvent != null)
                    {
                        // Tự động đồng bộ bộ đếm vận hành (Biên lai giao dịch Z)
                        SelectedEvent.PrintCount += effectiveCopies;
                        // This uses the same secondary test as the quota check, so the counter
                        // charged is the one whose quota was checked. A4 jobs add to the A4
                        // counter, and a secondary printer without A4 paper adds to the photo
                        // counter.
                        if (targetProfile == SelectedEpsonProfile || targetProfile?.Role == "Secondary")
                        {
                            SelectedEvent.Printer2PrintCount += effectiveCopies;
                            if (isSecondaryPrinter) SelectedEvent.PrintA4Count += effectiveCopies;
                            else SelectedEvent.PrintPhotoCount += effectiveCopies;
                        }
                        else
                        {
                            SelectedEvent.Printer1PrintCount += effectiveCopies;
                            SelectedEvent.PrintPhotoCount += effectiveCopies;
                        }
                        if (_isCurrentSessionOvertime || (SelectedEvent.IsBookingTimeLimitEnabled && SelectedEvent.IsOvertime(DateTime.Now)))
                        {
                            SelectedEvent.OvertimePrintCount += effectiveCopies;
                        }
                        RequestAutoSaveEvents();
                        UpdatePrintModalState();
                        AddRealActivity($"In lại khung ảnh ({effectiveCopies} bản)", "🖨", $"Máy in {targetProfile.WindowsPrinterName}", "#8B5CF6");
                    }

                    StatusText = $"Đã gửi in {effectiveCopies} bản tới {targetProfile.WindowsPrinterName}.";
                }
                catch (Exception ex)
                {
                    ShowError(ex);
                }
                finally
                {
                    // Only the rotated temp copy is removed; the original gallery file is kept.
                    try { if (!string.IsNullOrEmpty(rotTempFile) && File.Exists(rotTempFile)) File.Delete(rotTempFile); } catch { }
                }
            }
            // Gallery jobs finish here. The finally then clears the guard, because printHandedOff
            // is still false.
            return;
        }

        // Release the guard before handing off to PrintWithProfile
        Interlocked.Exchange(ref _isPrintingGuard, 0);
        // The guard is cleared just before PrintWithProfile, so that call runs without this flag
        // held. printHandedOff stops the finally from clearing the flag a second time.
        printHandedOff = true;
        PrintWithProfile(targetProfile);
        }
        finally // ensure _isPrintingGuard is released on ALL exit paths except handoff
        {
            if (!printHandedOff) Interlocked.Exchange(ref _isPrintingGuard, 0);
        }
    }

    /// <summary>
    /// True while a welcome video is being optimised; the token source cancels that run (a later
    /// run, closing the window or signing out).
    /// </summary>
    private bool _isWelcomeVideoOptimizing;
    private CancellationTokenSource? _welcomeOptimizeCts;

    /// <summary>
    /// Only one run happens at a time: _isWelcomeVideoOptimizing is checked here and set before the
    /// first await, so a second call during a run returns at once.
    /// </summary>
    private async void OptimizeSelectedEventWelcomeVideoAsync()
    {
        // The event is captured once. If the selection changes mid-run, the result still updates
        // this event, but the UI reload is skipped.
        var evt = SelectedEvent;
        if (evt is null || _isWelcomeVideoOptimizing) return;

        string sourcePath = evt.WelcomeMediaPath;
        if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
        {
            // The method falls back to the currently loaded welcome video only when it is a local
            // file that exists. Otherwise there is nothing to convert and it returns silently.
            if (_welcomeVideoUri is not null && _welcomeVideoUri.IsFile && File.Exists(_welcomeVideoUri.LocalPath))
            {
                sourcePath = _welcomeVideoUri.LocalPath;
            }
            else
            {
                return;
            }
        }

        // Non-video files are refused with a status message, and the player and busy state are
        // left untouched.
        if (!WelcomeMediaOptimizerService.IsVideoExtension(sourcePath))
        {
            StatusText = "Chỉ cần tối ưu cho tệp Video nền.";
            return;
        }

        // The source size is read before conversion for the before-and-after message.
        long sizeBeforeBytes = new FileInfo(sourcePath).Length;

        // Stop playback to release file lock before ffmpeg processes it
        StopWelcomeEditorPreviewVideo();
        StopWelcomeMedia();

        // Start UI loading state
        _isWelcomeVideoOptimizing = true;
        WelcomeVideoOptimizeProgressText = "Đang tối ưu video sang 1080p H.264... 0%";
        // Refreshes the welcome media bindings so the UI shows the busy state and progress text.
        NotifyWelcomeMediaInfoChanged();

        // Cancel & Dispose old CTS
        try
        {
            // Any earlier token source is cancelled and disposed. Errors are ignored, since
            // calling Cancel on an already disposed source throws.
            _welcomeOptimizeCts?.Cancel();
            _welcomeOptimizeCts?.Dispose();
        }
        catch { }

        var cts = new CancellationTokenSource();
        // The source is stored in the field so other code can cancel this run. The finally clears
        // the field only if it still points at this source.
        _welcomeOptimizeCts = cts;

        try
        {
            // The converted file is written under the event's WelcomeMedia folder.
            string mediaDir = Path.Combine(evt.DataDirectory, "WelcomeMedia");
            // The Progress is created on the UI thread, so its callback already posts there. The
            // shutdown check drops callbacks that arrive while the window's dispatcher is shutting
            // down.
            var progress = new Progress<double>(pct =>
            {
                if (!Dispatcher.HasShutdownStarted && !Dispatcher.HasShutdownFinished)
                {
                    Dispatcher.BeginInvoke(() =>
                    {
                        // pct is formatted with no decimals, so 42.7 shows as 43%.
                        WelcomeVideoOptimizeProgressText = $"Đang tối ưu video sang 1080p H.264... {pct:0}%";
                    });
                }
            });

            string? optimizedPath = await WelcomeMediaOptimizerService.OptimizeVideoTo1080pAsync(sourcePath, mediaDir, progress, cts.Token);

            // Success needs a non-empty path that exists on disk. A null result leads to the
            // failure message and leaves the event unchanged.
            if (!string.IsNullOrWhiteSpace(optimizedPath) && File.Exists(optimizedPath))
            {
                long sizeAfterBytes = new FileInfo(optimizedPath).Length;
                // The event is repointed to the new file and saved before the reload, so the new
                // path is persisted before any player work starts.
                evt.WelcomeMediaPath = optimizedPath;
                SaveEvents();

                // The player reload and the label and inspection refresh happen only when this
                // event is still the selected one.
                if (SelectedEvent == evt)
                {
                    LoadWelcomeMedia();
                    OnPropertyChanged(nameof(SelectedEventWelcomeMediaLabel));
                    await RefreshWelcomeMediaInspectionAsync();
                }

                // Bytes are converted to MB by dividing by 1024 twice and shown with one decimal,
                // so 52,428,800 bytes shows as 50.0 MB.
                StatusText = $"Tối ưu mượt thành công: {sizeBeforeBytes / 1024.0 / 1024.0:0.1} MB → {sizeAfterBytes / 1024.0 / 1024.0:0.1} MB (1080p H.264 30fps).";
            }
            else
            {
                StatusText = "Không tạo được tệp video tối ưu. Vui lòng thử lại.";
            }
        }
        catch (OperationCanceledException)
        {
            // A cancelled run, for example one cancelled by a later run, only updates the status
            // text and shows no warning.
            StatusText = "Đã hủy tối ưu video.";
        }
        catch (Exception ex)
        {
            StatusText = "Tối ưu video thất bại: " + ex.Message;
            ShowNonBlockingWarning("Không thể tối ưu video này:\n" + ex.Message, "LANDALOR");
        }
        finally
        {
            // ReferenceEquals leaves the field alone if a newer run has already replaced this
            // source.
            if (ReferenceEquals(_welcomeOptimizeCts, cts))
                _welcomeOptimizeCts = null;
            try { cts.Dispose(); }
            catch { }

            // The busy flag and progress text reset on every outcome, so the optimize action
            // becomes usable again.
            _isWelcomeVideoOptimizing = false;
            WelcomeVideoOptimizeProgressText = "";
            NotifyWelcomeMediaInfoChanged();
        }
    }

}
