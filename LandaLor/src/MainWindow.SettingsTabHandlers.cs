/*
 * Settings-screen handlers keep the two printer profiles, the selected event record and the
 * beauty/filter preview in step, and decide which printer profile each print goes to. Most printer
 * edits end with the same pair of saves: SavePrinterSettings for the profile list and SaveEvents
 * for the event record. Property notifications are raised afterwards so bound panels refresh.
 * GetTargetPrinterProfile walks a fixed chain (template, specific file, active template, session
 * record, image shape, then alternation) and uses IsA4Template, IsA4ImageFile and IsA4Dimensions
 * to classify large-format output. Beauty and filter controls share _beautyDebounceTimer and the
 * _beautySourceImage sample, and each change either restarts that timer or calls
 * UpdateBeautyPreview directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Printing;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using LandaLor.Models;
using LandaLor.Services;

namespace LandaLor;

public partial class MainWindow
{
    /// <summary>
    /// Resets the printer 1 counter only after a Yes on the warning dialog, and does nothing when
    /// no event is selected. The counter is cleared on the event and persisted before
    /// UpdatePrintModalState runs, so that refresh sees the cleared count.
    /// </summary>
    private void ResetPrinter1Counter_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedEvent == null) return;
        var result = MessageBox.Show(
            "Bạn có chắc chắn muốn đặt lại bộ đếm in của Máy 1 về 0 không?\nHành động này thường dùng khi thay cuộn giấy/mực mới cho Máy 1.",
            "Đặt lại bộ đếm Máy 1",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (result == MessageBoxResult.Yes)
        {
            SelectedEvent.ResetPrinter1Counter();
            SaveEvents();
            UpdatePrintModalState();
            StatusText = "Đã đặt lại bộ đếm in Máy 1 về 0.";
        }
    }

    /// <summary>
    /// Same confirm, reset, save and refresh sequence as the printer 1 handler, acting on the
    /// printer 2 counter.
    /// </summary>
    private void ResetPrinter2Counter_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedEvent == null) return;
        var result = MessageBox.Show(
            "Bạn có chắc chắn muốn đặt lại bộ đếm in của Máy 2 về 0 không?\nHành động này thường dùng khi thay cuộn giấy/mực mới cho Máy 2.",
            "Đặt lại bộ đếm Máy 2",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (result == MessageBoxResult.Yes)
        {
            SelectedEvent.ResetPrinter2Counter();
            SaveEvents();
            UpdatePrintModalState();
            StatusText = "Đã đặt lại bộ đếm in Máy 2 về 0.";
        }
    }

    /// <summary>
    /// Classifies a width/height pair by its long-to-short ratio, so orientation does not matter.
    /// The 4:6, strip and square ratios are rejected first, and only a ratio within 0.045 of
    /// 1.41421356 counts. Example: 2480x3508 gives about 1.4145, which is inside the band, so the
    /// result is true. 1200x1800 gives 1.5 and returns false at the first test. Zero or negative
    /// sides return false before the division can happen.
    /// </summary>
    private static bool IsA4Dimensions(double width, double height)
    {
        if (width <= 0 || height <= 0) return false;
        double ratio = Math.Max(width, height) / Math.Min(width, height);

        if (Math.Abs(ratio - 1.5) < 0.04) return false;
        if (Math.Abs(ratio - 3.0) < 0.1) return false;
        if (Math.Abs(ratio - 1.0) < 0.05) return false; // ratio 1:1 là film/vuông

        return Math.Abs(ratio - 1.41421356) < 0.045; // A4: 210x297 (1.414)
    }

    /// <summary>
    /// Decides whether a template belongs on printer 2, and the first rule that matches wins. An
    /// explicit PrinterIndex decides first (2 means yes, 1 means no). Next come A4 keywords in
    /// OutputKind, Name or Id, then small-format keywords, then the template's side ratio. Because
    /// the A4 keywords are tested first, a name containing both "A4" and "4x6" counts as A4. A null
    /// template, or one that no rule matches, returns false.
    /// </summary>
    private static bool IsA4Template(TemplateDefinition template)
    {
        if (template == null) return false;

        if (template.PrinterIndex == 2) return true;
        if (template.PrinterIndex == 1) return false;

        // Null text fields become empty strings, so the substring tests below need no null guards.
        string outputKind = template.OutputKind ?? "";
        string name = template.Name ?? "";
        string id = template.Id ?? "";

        // Matching is substring-based and case-insensitive, so any OutputKind, Name or Id
        // containing "a4" anywhere qualifies.
        if (string.Equals(outputKind, "A4", StringComparison.OrdinalIgnoreCase) ||
            outputKind.IndexOf("A4", StringComparison.OrdinalIgnoreCase) >= 0 ||
            name.IndexOf("A4", StringComparison.OrdinalIgnoreCase) >= 0 ||
            name.IndexOf("báo", StringComparison.OrdinalIgnoreCase) >= 0 ||
            name.IndexOf("newspaper", StringComparison.OrdinalIgnoreCase) >= 0 ||
            id.IndexOf("A4", StringComparison.OrdinalIgnoreCase) >= 0 ||
            id.IndexOf("newspaper", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return true;
        }

        if (outputKind.IndexOf("4x6", StringComparison.OrdinalIgnoreCase) >= 0 ||
            outputKind.IndexOf("6x4", StringComparison.OrdinalIgnoreCase) >= 0 ||
            outputKind.IndexOf("2x6", StringComparison.OrdinalIgnoreCase) >= 0 ||
            outputKind.IndexOf("4x4", StringComparison.OrdinalIgnoreCase) >= 0 ||
            outputKind.IndexOf("strip", StringComparison.OrdinalIgnoreCase) >= 0 ||
            name.IndexOf("4x6", StringComparison.OrdinalIgnoreCase) >= 0 ||
            name.IndexOf("6x4", StringComparison.OrdinalIgnoreCase) >= 0 ||
            name.IndexOf("2x6", StringComparison.OrdinalIgnoreCase) >= 0 ||
            name.IndexOf("4x4", StringComparison.OrdinalIgnoreCase) >= 0 ||
            name.IndexOf("strip", StringComparison.OrdinalIgnoreCase) >= 0 ||
            id.IndexOf("4x6", StringComparison.OrdinalIgnoreCase) >= 0 ||
            id.IndexOf("6x4", StringComparison.OrdinalIgnoreCase) >= 0 ||
            id.IndexOf("2x6", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return false;
        }

        // The shape test is reached only when no keyword decided. A ratio from 1.37 to 1.46 counts
        // as A4; for example, 2100x2970 gives about 1.414. A template with a zero or negative side
        // skips the shape test and ends at false.
        if (template.Width > 0 && template.Height > 0)
        {
            double ratio = (double)Math.Max(template.Width, template.Height) / Math.Min(template.Width, template.Height);
            if (ratio >= 1.37 && ratio <= 1.46) return true;
            if (IsA4Dimensions(template.Width, template.Height)) return true;

            if (Math.Abs(ratio - 1.5) < 0.04) return false;
            if (Math.Abs(ratio - 3.0) < 0.2) return false;
            if (Math.Abs(ratio - 1.0) < 0.05) return false;
        }

        return false;
    }

    /// <summary>
    /// Classifies an image on disk as A4 by its file name first, then by the pixel size of its
    /// first frame. A blank path, a missing file or a file that cannot be decoded returns false,
    /// because decode errors are swallowed below.
    /// </summary>
    private static bool IsA4ImageFile(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath) || !System.IO.File.Exists(filePath)) return false;

        // Check filename keywords
        string fileName = System.IO.Path.GetFileName(filePath);
        // Name keywords take precedence over pixel size, and the A4 keywords are tested before the
        // small-format ones.
        if (fileName.IndexOf("A4", StringComparison.OrdinalIgnoreCase) >= 0 ||
            fileName.IndexOf("báo", StringComparison.OrdinalIgnoreCase) >= 0 ||
            fileName.IndexOf("newspaper", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return true;
        }

        // Check if it's definitely 4x6 by filename
        if (fileName.IndexOf("4x6", StringComparison.OrdinalIgnoreCase) >= 0 ||
            fileName.IndexOf("6x4", StringComparison.OrdinalIgnoreCase) >= 0 ||
            fileName.IndexOf("2x6", StringComparison.OrdinalIgnoreCase) >= 0 ||
            fileName.IndexOf("strip", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return false;
        }

        // Check image size ratio
        try
        {
            // Only PixelWidth and PixelHeight of the first frame are read, with DelayCreation and
            // no caching. The stream is disposed when the try block ends.
            using var stream = System.IO.File.OpenRead(filePath);
            var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None);
            if (decoder.Frames.Count > 0)
            {
                var frame = decoder.Frames[0];
                double ratio = (double)Math.Max(frame.PixelWidth, frame.PixelHeight) / Math.Min(frame.PixelWidth, frame.PixelHeight);

                if (ratio >= 1.37 && ratio <= 1.46) return true;
                if (IsA4Dimensions(frame.PixelWidth, frame.PixelHeight)) return true;

                if (Math.Abs(ratio - 1.5) < 0.04) return false; // 4:6 ratio is 1.5
                if (Math.Abs(ratio - 3.0) < 0.2) return false; // Strips are 2:6 = 3.0
                if (Math.Abs(ratio - 1.0) < 0.05) return false; // Films are 1:1 = 1.0
            }
        }
        catch { }

        return false;
    }

    /// <summary>
    /// Returns the profile a print job should use by walking numbered priorities in order, where
    /// the first rule that yields a profile wins. This method can change state as well as read it:
    /// the template branches overwrite Dpi on the shared selected profile, and the alternation
    /// branch advances _alternatePrintTurn. Calling it just to inspect the route therefore still
    /// has these effects.
    /// </summary>
    private PrinterProfile GetTargetPrinterProfile(TemplateDefinition? template = null, string? filePath = null)
    {
        // Without an explicit path, falls back to the pending gallery file, then the last
        // composite, then the current session's composite. This value drives priorities 2 and 5.
        string? effectiveFilePath = !string.IsNullOrWhiteSpace(filePath)
            ? filePath
            : (_pendingGalleryPrintFilePath ?? _lastCompositePath ?? _currentSession?.CompositePath);

        // Priority 1: Explicit template printer index
        if (template != null)
        {
            // The template's own PrinterIndex is honoured first. When the selected profile exists,
            // its Dpi is overwritten in place with the template's Dpi, or with 600 (printer 1) or
            // 300 (printer 2) when the template's value is not positive. Later prints through the
            // same profile object keep that value. With no selected profile, a fresh unsaved
            // profile is built from the template instead.
            if (template.PrinterIndex == 1)
            {
                var p1 = SelectedDnpProfile;
                if (p1 != null)
                {
                    p1.Dpi = template.Dpi > 0 ? template.Dpi : 600;
                    return p1;
                }
                return new PrinterProfile { Id = "primary-photo-printer", Name = "Máy in chính 1", Role = "Primary", PaperSize = template.OutputKind ?? "6x4", Dpi = template.Dpi };
            }
            else if (template.PrinterIndex == 2)
            {
                var p2 = SelectedEpsonProfile;
                if (p2 != null)
                {
                    p2.Dpi = template.Dpi > 0 ? template.Dpi : 300;
                    return p2;
                }
                return new PrinterProfile { Id = "secondary-photo-printer", Name = "Máy in phụ 2", Role = "Secondary", PaperSize = template.OutputKind ?? "A4", Dpi = template.Dpi };
            }
            else if (IsA4Template(template))
            {
                var p2 = SelectedEpsonProfile;
                if (p2 != null)
                {
                    p2.Dpi = template.Dpi > 0 ? template.Dpi : 300;
                    return p2;
                }
                return new PrinterProfile { Id = "secondary-photo-printer", Name = "Máy in phụ 2", Role = "Secondary", PaperSize = template.OutputKind ?? "A4", Dpi = template.Dpi };
            }
        }

        // Priority 2: Explicit file path check (when printing a specific gallery photo)
        if (!string.IsNullOrWhiteSpace(_pendingGalleryPrintFilePath) ||
            (!string.IsNullOrWhiteSpace(effectiveFilePath) &&
             !string.Equals(effectiveFilePath, _lastCompositePath, StringComparison.OrdinalIgnoreCase) &&
             !string.Equals(effectiveFilePath, _currentSession?.CompositePath, StringComparison.OrdinalIgnoreCase)))
        {
            // A raw photo goes to printer 1 regardless of the file's shape.
            if (_isPendingPrintRawPhoto)
            {
                // Raw photos are always 4x6 inches, print directly on DNP
                return SelectedDnpProfile;
            }

            // The selected gallery frame's PrinterIndex counts only when the frame refers to this
            // file. A frame index other than 1 or 2 falls through to the session lookup.
            if (SelectedGalleryFrame != null)
            {
                if (string.IsNullOrEmpty(effectiveFilePath) || string.Equals(SelectedGalleryFrame.FramePath, effectiveFilePath, StringComparison.OrdinalIgnoreCase))
                {
                    if (SelectedGalleryFrame.PrinterIndex == 2)
                        return SelectedEpsonProfile;
                    if (SelectedGalleryFrame.PrinterIndex == 1)
                        return SelectedDnpProfile;
                }
            }

            // Every route into this block has a non-blank effectiveFilePath, so the block always
            // returns. Priorities 3 to 5 run only when the block is skipped.
            if (!string.IsNullOrWhiteSpace(effectiveFilePath))
            {
                try
                {
                    string effectiveFileName = System.IO.Path.GetFileName(effectiveFilePath);
                    // Finds the session that produced the file by full composite path, by matching
                    // file name, or by the file name containing the SessionId. The first match in
                    // store order wins.
                    var session = _sessionStore?.GetSessions()?.FirstOrDefault(x =>
                        string.Equals(x.CompositePath, effectiveFilePath, StringComparison.OrdinalIgnoreCase) ||
                        (!string.IsNullOrWhiteSpace(x.CompositePath) && string.Equals(System.IO.Path.GetFileName(x.CompositePath), effectiveFileName, StringComparison.OrdinalIgnoreCase)) ||
                        (!string.IsNullOrWhiteSpace(x.SessionId) && effectiveFileName.Contains(x.SessionId, StringComparison.OrdinalIgnoreCase)));
                    if (session != null)
                    {
                        // The session's own PrinterIndex takes precedence over its template. The
                        // template is looked up by Id among the active cards first, then in all
                        // Templates. Any exception during the lookup is swallowed and routing
                        // falls through to the shape test.
                        if (session.PrinterIndex == 1)
                            return SelectedDnpProfile;
                        if (session.PrinterIndex == 2)
                            return SelectedEpsonProfile;

                        if (!string.IsNullOrWhiteSpace(session.TemplateId))
                        {
                            var tmpl = ActiveTemplateCards.FirstOrDefault(c => string.Equals(c.Template?.Id, session.TemplateId, StringComparison.OrdinalIgnoreCase))?.Template
                                       ?? Templates.FirstOrDefault(tmpl => string.Equals(tmpl.Id, session.TemplateId, StringComparison.OrdinalIgnoreCase));
                            if (tmpl != null)
                            {
                                if (tmpl.PrinterIndex == 1)
                                    return SelectedDnpProfile;
                                if (tmpl.PrinterIndex == 2)
                                    return SelectedEpsonProfile;
                                if (IsA4Template(tmpl))
                                    return SelectedEpsonProfile;
                            }
                        }
                    }
                }
                catch { }

                // Determine paper size/printer dynamically based on physical image file aspect ratio
                if (!IsA4ImageFile(effectiveFilePath))
                {
                    // When no session rule decided, the image decides: an A4-named or A4-shaped
                    // file goes to printer 2. Anything else, including an unreadable or missing
                    // file, goes to printer 1.
                    return SelectedDnpProfile;
                }
                else
                {
                    return SelectedEpsonProfile;
                }
            }
        }

        // Priority 3: Currently selected template in list or active session type
        var activeTemplate = SelectedTemplate ?? SelectedTemplateCard?.Template;
        // Priority 3 uses the template selected in the UI. Failing that, it looks up the current
        // session's template by Id, first in the active cards and then in Templates.
        if (activeTemplate == null && _currentSession != null && !string.IsNullOrWhiteSpace(_currentSession.TemplateId))
        {
            activeTemplate = ActiveTemplateCards.FirstOrDefault(c => string.Equals(c.Template?.Id, _currentSession.TemplateId, StringComparison.OrdinalIgnoreCase))?.Template
                             ?? Templates.FirstOrDefault(tmpl => string.Equals(tmpl.Id, _currentSession.TemplateId, StringComparison.OrdinalIgnoreCase));
        }

        // A template that has no index and is not A4 falls through to the later checks rather than
        // returning printer 1 here.
        if (activeTemplate != null)
        {
            if (activeTemplate.PrinterIndex == 1)
                return SelectedDnpProfile;
            if (activeTemplate.PrinterIndex == 2)
                return SelectedEpsonProfile;
            if (IsA4Template(activeTemplate))
                return SelectedEpsonProfile;
        }

        // Priority 4: Session record PrinterIndex
        if (_currentSession != null && _currentSession.PrinterIndex == 2)
            return SelectedEpsonProfile;
        // Priority 4 uses the session record's PrinterIndex only when no template decided.
        if (_currentSession != null && _currentSession.PrinterIndex == 1)
            return SelectedDnpProfile;

        // Priority 5: Default checks on paper size / alternating printers
        if (!string.IsNullOrWhiteSpace(effectiveFilePath) && IsA4ImageFile(effectiveFilePath))
        {
            return SelectedEpsonProfile;
        }

        // Printers alternate only when the event prints to both printers, both profiles are
        // configured, and their PaperSize values match ignoring case. The turn counter advances
        // only on this path: turn 0 goes to printer 1, turn 1 to printer 2, and turn 2 back to
        // printer 1. Every other case defaults to printer 1.
        if (SelectedEvent?.PrintToBothPrinters == true)
        {
            bool dnpConfigured = SelectedDnpProfile?.IsConfigured == true;
            bool epsonConfigured = SelectedEpsonProfile?.IsConfigured == true;
            bool samePaper = string.Equals(SelectedDnpProfile?.PaperSize, SelectedEpsonProfile?.PaperSize, StringComparison.OrdinalIgnoreCase);

            if (dnpConfigured && epsonConfigured && samePaper)
            {
                // Alternate between the two printers to maximize print speed and avoid queueing bottlenecks
                if (_alternatePrintTurn++ % 2 == 0)
                {
                    return SelectedDnpProfile;
                }
                else
                {
                    return SelectedEpsonProfile;
                }
            }
        }

        return SelectedDnpProfile;

    }

    /// <summary>
    /// Switches the editing panel to printer 1 and re-reads that profile's driver paper info. It
    /// then raises ActiveEditingPrinterProfile so bindings read it again after the index change.
    /// RefreshLiveDevicesAsync is called without await.
    /// </summary>
    private void Printer1Tab_Click(object sender, RoutedEventArgs e)
    {
        SelectedPrinterTabIndex = 0;
        SelectedDnpProfile?.RefreshDriverPaperInfo();
        OnPropertyChanged(nameof(ActiveEditingPrinterProfile));
        RefreshLiveDevicesAsync();
    }

    /// <summary>
    /// Same steps as the printer 1 tab, using tab index 1 and the printer 2 profile.
    /// </summary>
    private void Printer2Tab_Click(object sender, RoutedEventArgs e)
    {
        SelectedPrinterTabIndex = 1;
        SelectedEpsonProfile?.RefreshDriverPaperInfo();
        OnPropertyChanged(nameof(ActiveEditingPrinterProfile));
        RefreshLiveDevicesAsync();
    }

    /// <summary>
    /// Lets the user pick a Windows print queue and binds it to the profile being edited.
    /// Cancelling the dialog, or a queue with a blank name, changes nothing. Any exception from the
    /// dialog or the saves goes to ShowError.
    /// </summary>
    private void ConfigurePrinter_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var dialog = new System.Windows.Controls.PrintDialog();
            if (dialog.ShowDialog() == true)
            {
                var queue = dialog.PrintQueue;
                if (queue != null && !string.IsNullOrWhiteSpace(queue.FullName))
                {
                    var profile = ActiveEditingPrinterProfile;
                    if (profile != null)
                    {
                        profile.WindowsPrinterName = queue.FullName;

                        // Sync with EventOption model for prominent UI bindings
                        if (SelectedPrinterTabIndex == 0)
                        {
                            profile.Role = "Primary";
                            if (string.IsNullOrWhiteSpace(profile.PaperSize))
                                profile.PaperSize = "6x4";

                            if (SelectedEvent != null)
                            {
                                SelectedEvent.Printer1Model = queue.FullName;
                                SelectedEvent.Printer1StatusText = "Sẵn sàng";
                            }
                        }
                        else if (SelectedPrinterTabIndex == 1)
                        {
                            profile.Role = "Secondary";
                            if (string.IsNullOrWhiteSpace(profile.PaperSize) || profile.PaperSize == "6x4")
                                profile.PaperSize = "A4";

                            if (SelectedEvent != null)
                            {
                                SelectedEvent.Printer2Model = queue.FullName;
                                SelectedEvent.Printer2StatusText = "Sẵn sàng";
                            }
                        }

                        // Automatically set paper size to A4 if an EPSON or 8050 printer is detected
                        if (queue.FullName.IndexOf("8050", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            queue.FullName.IndexOf("epson", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            profile.PaperSize = "A4";
                        }

                        // Refresh driver paper size info from selected Windows queue
                        profile.RefreshDriverPaperInfo();

                        // Both stores are written, because the event now carries the printer model
                        // and status text. The status notifications follow so the panel shows the
                        // new queue.
                        SavePrinterSettings();
                        SaveEvents(); // Save to event repository
                        OnPropertyChanged(nameof(ActiveEditingPrinterProfile));
                        OnPropertyChanged(nameof(ActiveEditingPrinterStatusText));
                        OnPropertyChanged(nameof(ActiveEditingPrinterStatusBg));
                        OnPropertyChanged(nameof(ActiveEditingPrinterStatusFg));
                        RefreshLiveDevicesAsync();
                        StatusText = $"Đã kết nối máy in: {profile.WindowsPrinterName}";
                        MessageBox.Show($"Đã kết nối thành công máy in:\n{profile.WindowsPrinterName}", "Cấu hình máy in", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            ShowError(ex);
        }
    }

    /// <summary>
    /// Disconnects the profile being edited. A profile with no queue name returns without asking.
    /// On Yes, it clears WindowsPrinterName and, for the active tab, the event's model and status
    /// text. It then saves both stores and refreshes the installed-printer list and the
    /// print-settings bindings.
    /// </summary>
    private void ClearPrinter_Click(object sender, RoutedEventArgs e)
    {
        var profile = ActiveEditingPrinterProfile;
        if (profile != null)
        {
            if (string.IsNullOrWhiteSpace(profile.WindowsPrinterName)) return;

            var result = MessageBox.Show($"Bạn có chắc chắn muốn ngắt kết nối máy in '{profile.DisplayName}'?", "Xóa máy in", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (result == MessageBoxResult.Yes)
            {
                profile.WindowsPrinterName = "";

                // Sync with EventOption model and multi-printer tiles
                if (SelectedPrinterTabIndex == 0 && SelectedEvent != null)
                {
                    SelectedEvent.Printer1Model = "Chưa kết nối";
                    SelectedEvent.Printer1StatusText = "Chưa cấu hình";
                }
                else if (SelectedPrinterTabIndex == 1 && SelectedEvent != null)
                {
                    SelectedEvent.Printer2Model = "Chưa kết nối";
                    SelectedEvent.Printer2StatusText = "Chưa cấu hình";
                }

                SavePrinterSettings();
                SaveEvents(); // Save to event repository
                RefreshInstalledWindowsPrintersList();
                NotifyPrintingRedesignProperties(false);
                RefreshLiveDevicesAsync();
                StatusText = "Đã ngắt kết nối máy in.";
                ShowPrintingToast("Đã ngắt kết nối máy in đang chọn", isSuccess: true);
            }
        }
    }

    /// <summary>
    /// Restores scale to 100 and both offsets to 0 on the edited profile only, then persists both
    /// stores.
    /// </summary>
    private void ResetAlignment_Click(object sender, RoutedEventArgs e)
    {
        var profile = ActiveEditingPrinterProfile;
        if (profile != null)
        {
            profile.AlignmentScale = 100;
            profile.AlignmentOffsetX = 0;
            profile.AlignmentOffsetY = 0;
            SavePrinterSettings();
            SaveEvents(); // Save to event repository
            StatusText = "Đã đặt lại Scale về 100% và toạ độ lệch về 0.";
            ShowPrintingToast("Đã đặt lại căn lề về chuẩn 0px · 100%", isSuccess: true);
        }
    }

    /// <summary>
    /// The preview refresh comes after ResetColorAdjustments and the saves, so it renders from the
    /// default values.
    /// </summary>
    private void ResetPrintColor_Click(object sender, RoutedEventArgs e)
    {
        var profile = ActiveEditingPrinterProfile;
        if (profile != null)
        {
            profile.ResetColorAdjustments();
            SavePrinterSettings();
            SaveEvents(); // Save to event repository
            RefreshPrintColorPreview();
            StatusText = "Đã đặt lại thông số màu in về mặc định.";
            ShowPrintingToast("Đã đặt lại 6 thông số màu in về chuẩn mặc định", isSuccess: true);
        }
    }

    /// <summary>
    /// Prints an alignment test page on the edited profile; a missing or unconfigured profile only
    /// gets a warning toast. The image is rendered to a temp PNG with a unique name on
    /// StaRenderWorker, then printed on a thread-pool task. The finally block deletes the file
    /// whether printing succeeded or threw.
    /// </summary>
    private async void PrintTestPage_Click(object sender, RoutedEventArgs e)
    {
        var profile = ActiveEditingPrinterProfile;
        if (profile == null || !profile.IsConfigured)
        {
            ShowPrintingToast("Vui lòng chọn máy in Windows trước khi in trang thử nghiệm", isSuccess: false);
            return;
        }

        try
        {
            string paperLabel = profile.DetectedPaperShortName;
            StatusText = $"Đang gửi trang in thử nghiệm ({paperLabel}) tới {profile.WindowsPrinterName}...";
            ShowPrintingToast($"Đang gửi trang in test ({paperLabel}) tới {profile.WindowsPrinterName}...", isSuccess: true);
            var tempTestFile = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"gn_printer_test_{Guid.NewGuid():N}.png");
            try
            {
                // The license check runs before any rendering. If it throws, the outer catch
                // reports the error and the finally block finds no file to delete.
                LicenseService.Current.RequireActive();
                await StaRenderWorker.RunAsync(() =>
                {
                    PrinterService.GenerateAlignmentTestImage(profile, tempTestFile);
                    return true;
                });

                await Task.Run(() => _printerService.PrintImage(tempTestFile, profile, copies: 1, isPrintTest: true));
            }
            finally
            {
                // Delete errors are swallowed, so a temp file that cannot be removed never
                // replaces the print result or the original exception.
                try { if (System.IO.File.Exists(tempTestFile)) System.IO.File.Delete(tempTestFile); } catch { }
            }

            StatusText = $"Đã in trang thử nghiệm ({paperLabel}) trên {profile.WindowsPrinterName}.";
            ShowPrintingToast($"Đã gửi xong trang test ({paperLabel}) tới {profile.WindowsPrinterName}", isSuccess: true);
        }
        catch (Exception ex)
        {
            ShowError(ex);
        }
    }

    private void SavePrinterSettings_Click(object sender, RoutedEventArgs e)
    {
        SavePrinterSettings();
        SaveEvents(); // Save to event repository
        NotifyPrintingRedesignProperties(false);
        StatusText = "Đã lưu cấu hình in thành công.";
        ShowPrintingToast("Đã lưu thành công cấu hình máy in & thiết lập in ấn", isSuccess: true);
    }

    /// <summary>
    /// Builds the list from whichever of the two profiles exist and stamps their Role on every
    /// save. A blank printer 2 paper size defaults to A4 before saving. With neither profile set,
    /// an empty list is saved.
    /// </summary>
    private void SavePrinterSettings()
    {
        var profiles = new List<PrinterProfile>();
        if (SelectedDnpProfile != null)
        {
            SelectedDnpProfile.Role = "Primary";
            profiles.Add(SelectedDnpProfile);
        }
        if (SelectedEpsonProfile != null)
        {
            SelectedEpsonProfile.Role = "Secondary";
            if (string.IsNullOrWhiteSpace(SelectedEpsonProfile.PaperSize))
                SelectedEpsonProfile.PaperSize = "A4";
            profiles.Add(SelectedEpsonProfile);
        }
        new PrinterProfileRepository().Save(profiles);
    }
    /// <summary>
    /// Requires a selected event, but writes the whole _allEvents collection through
    /// _eventRepository at once.
    /// </summary>
    private void SaveBeautySettings_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedEvent == null) return;
        
        // Explicitly save the configuration immediately
        _eventRepository.Save(_allEvents);
        
        System.Windows.MessageBox.Show("Đã lưu cài đặt làm đẹp da thành công!", "LANDALOR", MessageBoxButton.OK, MessageBoxImage.Information);
        StatusText = "Đã lưu cài đặt làm đẹp da.";
    }

    /// <summary>
    /// Stopping and then starting restarts _beautyDebounceTimer, so a burst of slider moves yields
    /// a single tick after the last move. The state notifications and the auto-save request still
    /// run on every change.
    /// </summary>
    private void BeautyParam_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        _beautyDebounceTimer.Stop();
        _beautyDebounceTimer.Start();

        NotifyBeautyRedesignStates();

        RequestAutoSaveEvents();
    }

    /// <summary>
    /// Same debounce and auto-save as the slider handler, and also refreshes the preview at once.
    /// </summary>
    private void BeautyParam_Click(object sender, RoutedEventArgs e)
    {
        _beautyDebounceTimer.Stop();
        _beautyDebounceTimer.Start();

        NotifyBeautyRedesignStates();

        RequestAutoSaveEvents();
        UpdateBeautyPreview(true);
    }

    /// <summary>
    /// The pending save of a look's intensity, cancelled by the next slider move.
    /// </summary>
    private System.Threading.CancellationTokenSource? _filterIntensitySaveCts;
    
    private void FilterIntensity_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // The slider's double is rounded to the stored integer (for example, 72.6 becomes 73).
        // This happens before the screen guard, so the value is kept even off the admin screen,
        // where the handler then returns without touching the effect, the timer or auto-save.
        SelectedFilterIntensity = (int)Math.Round(e.NewValue);

        if (_activeScreen != EventAdminScreenKey) return;

        var effect = SelectedPhotoEffect;
        if (effect != null)
        {
            effect.DefaultIntensity = SelectedFilterIntensity;

            // Debounce compile & disk writes until slider movement finishes (0.5s pause)
            var savedEffect = effect;
            // Each move cancels and disposes the previous pending save, so only the last move in a
            // run is written. Example: moves at 0, 200 and 400 ms leave one save, firing at about
            // 900 ms.
            var prevCts = System.Threading.Interlocked.Exchange(ref _filterIntensitySaveCts, null);
            if (prevCts != null)
            {
                try { prevCts.Cancel(); prevCts.Dispose(); } catch { }
            }

            var cts = new System.Threading.CancellationTokenSource();
            _filterIntensitySaveCts = cts;

            // The save runs on the thread pool, so UpsertFilter and the cloud metadata sync run
            // off the UI thread. savedEffect keeps the effect captured at this move. Cancellation
            // during the delay, and any failure of the save or sync, are swallowed silently.
            _ = System.Threading.Tasks.Task.Run(async () =>
            {
                try
                {
                    await System.Threading.Tasks.Task.Delay(500, cts.Token);
                    // Compile and save once after intensity slider is released and paused
                    LandaLor.Services.PhotoEffectCatalog.UpsertFilter(savedEffect);
                    
                    // Sync updated intensity metadata to Cloud automatically if logged in & synced
                    if (savedEffect.IsXmp && savedEffect.IsSyncedToCloud && LandaLor.Services.LicenseService.Current.IsAuthenticated)
                    {
                        await LandaLor.Services.Xmp.XmpCloudSyncService.SyncPresetMetadataAsync(savedEffect);
                    }
                }
                catch (System.Threading.Tasks.TaskCanceledException) { }
                catch { }
            });
        }

        _beautyDebounceTimer.Stop();
        _beautyDebounceTimer.Start();
        RequestAutoSaveEvents();
    }

    private void SwitchToBeautyTab_Click(object sender, RoutedEventArgs e)
    {
        BeautySubTab = "Beauty";
        UpdateBeautyPreview(true);
    }

    private void SwitchToFilterTab_Click(object sender, RoutedEventArgs e)
    {
        // The intensity is written to the field rather than the property, and the change
        // notification is raised by hand so the slider binding still updates to the effect's
        // stored DefaultIntensity.
        BeautySubTab = "Filter";
        if (SelectedPhotoEffect != null)
        {
            _selectedFilterIntensity = SelectedPhotoEffect.DefaultIntensity;
            OnPropertyChanged(nameof(SelectedFilterIntensity));
        }
        UpdateBeautyPreview(true);
    }

    /// <summary>
    /// The beauty tab's "Chụp thử": AutoCaptureRealLiveViewAsync takes the sample with the
    /// selected camera (webcam or USB camera) after a countdown over live view, makes it the
    /// preview sample and keeps its path on the event.
    /// </summary>
    private void CaptureBeautyTestSnapshot_Click(object sender, RoutedEventArgs e) => AutoCaptureRealLiveViewAsync();

    /// <summary>
    /// Loads a sample photo from disk through LoadBitmap, passing 1200. The path is stored on the
    /// selected event and saved, so the sample is kept with that event. A load failure throws
    /// before any field changes, leaving the previous sample and path untouched.
    /// </summary>
    private void ImportBeautySamplePhoto_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Chọn ảnh chụp thực tế để xem trước làm đẹp & bộ lọc",
            Filter = "Ảnh (*.jpg;*.jpeg;*.png;*.webp;*.bmp)|*.jpg;*.jpeg;*.png;*.webp;*.bmp|All files (*.*)|*.*",
            Multiselect = false
        };
        if (dialog.ShowDialog() == true)
        {
            try
            {
                _beautySourceImage = LoadBitmap(dialog.FileName, 1200);
                _beautySampleName = System.IO.Path.GetFileName(dialog.FileName);
                
                // Auto-save sample path to the selected event
                if (SelectedEvent != null)
                {
                    SelectedEvent.BeautySamplePhotoPath = dialog.FileName;
                    SaveEvents();
                }
                
                UpdateBeautyPreview();
                StatusText = $"Đã nạp ảnh mẫu thực tế: {_beautySampleName}";
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Không thể mở file ảnh: {ex.Message}", "Lỗi tải ảnh", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }

    /// <summary>
    /// Clears the in-memory sample and the event's stored path, and persists the change before the
    /// preview refresh.
    /// </summary>
    private void ClearBeautySample_Click(object sender, RoutedEventArgs e)
    {
        _beautySourceImage = null;
        _beautySampleName = "";
        
        // Clear saved sample path from event
        if (SelectedEvent != null)
        {
            SelectedEvent.BeautySamplePhotoPath = "";
            SaveEvents();
        }
        
        UpdateBeautyPreview();
        StatusText = "Đã xóa ảnh mẫu xem trước.";
    }

    private void PreviewCompare_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Holding the mouse shows the original; capturing the mouse ensures this element receives
        // the MouseUp even if the pointer leaves it.
        _isComparingOriginal = true;
        (sender as UIElement)?.CaptureMouse();
        UpdateBeautyPreview(true);
    }

    private void PreviewCompare_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // The flag is cleared before ReleaseMouseCapture. The release raises LostMouseCapture,
        // whose handler then sees false and skips a second refresh.
        _isComparingOriginal = false;
        (sender as UIElement)?.ReleaseMouseCapture();
        UpdateBeautyPreview(true);
    }

    private void PreviewCompare_LostMouseCapture(object sender, System.Windows.Input.MouseEventArgs e)
    {
        // Handles a capture lost without a MouseUp by resetting the flag and refreshing the
        // preview once.
        if (_isComparingOriginal)
        {
            _isComparingOriginal = false;
            UpdateBeautyPreview(true);
        }
    }
}
