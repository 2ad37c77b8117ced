/*
 * Builds the view state for a two-slot printer page as computed properties read from
 * SelectedDnpProfile (slot 1), SelectedEpsonProfile (slot 2), SelectedEvent and
 * SelectedPrinterTabIndex. None of these properties raise change on their own, so
 * NotifyPrintingRedesignProperties and NotifyPrintColorPresetStates must be called after the data
 * behind them changes. A dropdown choice flows through SelectedEditingWindowsPrinter into
 * ApplySelectedWindowsPrinter, which updates the profile and event, saves, and starts status
 * refreshes. RefreshInstalledWindowsPrintersList first re-points offline profiles to an online
 * queue of the same model and then rebuilds the bound list, with _isSyncingPrinterDropdown muting
 * the setter meanwhile. Colour previews are debounced, rendered from a cached base bitmap, and
 * toasts fade in and out under a cancellation token.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Threading.Tasks;
using LandaLor.Models;
using LandaLor.Services;
using Microsoft.Win32;

namespace LandaLor;

public partial class MainWindow
{
    // Printer page state: both printers' online flags, the dropdown rebuild and notification guards,
    // the colour preview's base bitmap (reference chart or picked photo) and image, its debounce
    // timers and the toast's token.
    private bool _isPrinter1Online;
    private bool _isPrinter2Online;
    private bool _isSyncingPrinterDropdown;
    private bool _isNotifyingPrintingRedesign;
    private System.Drawing.Bitmap? _printColorBaseBitmap;
    private string? _printColorCustomPhotoPath;
    private System.Windows.Media.ImageSource? _printColorPreviewImage;
    private System.Windows.Threading.DispatcherTimer? _printColorPreviewDebounceTimer;
    private System.Windows.Threading.DispatcherTimer? _printerSettingsSaveDebounceTimer;
    private System.Threading.CancellationTokenSource? _printToastCts;

    // ==========================================
    // BAN TÓM TẮT & ĐIỀU KHIỂN MÀU CỦA MÁY IN ĐANG CHỈNH SỬA
    // ==========================================
    public string Printer2HeroName => SelectedEpsonProfile?.IsConfigured ?? false ? SelectedEpsonProfile.DisplayName : "Chưa chọn máy in phụ";
    /// <summary>
    /// Three states per slot: no configured profile, configured but offline, and configured and
    /// online; the text and the three brushes below use the same test, so they always agree.
    /// </summary>
    public string Printer1HeroStatusText => SelectedDnpProfile?.IsConfigured == true ? (IsPrinter1Online ? "Sẵn sàng" : "Chưa cắm USB") : "Chưa cấu hình";
    public Brush Printer1HeroStatusBg => SelectedDnpProfile?.IsConfigured == true ? (IsPrinter1Online ? PrintOnlineBg : PrintOfflineBg) : PrintUnconfBg;
    public Brush Printer1HeroStatusFg => SelectedDnpProfile?.IsConfigured == true ? (IsPrinter1Online ? PrintOnlineFg : PrintOfflineFg) : PrintUnconfFg;
    public Brush Printer1HeroStatusDot => SelectedDnpProfile?.IsConfigured == true ? (IsPrinter1Online ? PrintOnlineDot : PrintOfflineDot) : PrintUnconfDot;

    public string Printer2HeroStatusText => SelectedEpsonProfile?.IsConfigured == true ? (IsPrinter2Online ? "Sẵn sàng" : "Chưa cắm USB") : "Chưa cấu hình";
    public Brush Printer2HeroStatusBg => SelectedEpsonProfile?.IsConfigured == true ? (IsPrinter2Online ? PrintOnlineBg : PrintOfflineBg) : PrintUnconfBg;
    public Brush Printer2HeroStatusFg => SelectedEpsonProfile?.IsConfigured == true ? (IsPrinter2Online ? PrintOnlineFg : PrintOfflineFg) : PrintUnconfFg;
    public Brush Printer2HeroStatusDot => SelectedEpsonProfile?.IsConfigured == true ? (IsPrinter2Online ? PrintOnlineDot : PrintOfflineDot) : PrintUnconfDot;

    /// <summary>
    /// Tests only that a profile exists, not IsConfigured, so an unconfigured profile still shows
    /// its detected paper name and cut setting; the fixed text appears only when SelectedDnpProfile
    /// is null.
    /// </summary>
    public string Printer1HeroPaperSummary => SelectedDnpProfile is { } p ? $"{p.DetectedPaperShortName} · Cắt 2x6: {(p.TwoInchCut ? "Bật" : "Tắt")}" : "Ảnh 4x6 ngang";
    public string Printer2HeroPaperSummary => SelectedEpsonProfile?.DetectedPaperShortName ?? "Giấy A4 dọc";

    /// <summary>
    /// A limit of zero or less counts as unlimited and shows the count with ∞; for example count 37
    /// and limit 100 give "37 / 100".
    /// </summary>
    public string Printer1HeroUsageText => SelectedEvent is null ? "Đã in: 0 bản" : (SelectedEvent.Printer1Limit <= 0 ? $"Đã in: {SelectedEvent.Printer1PrintCount} bản (∞)" : $"Đã in: {SelectedEvent.Printer1PrintCount} / {SelectedEvent.Printer1Limit} bản");
    public string Printer2HeroUsageText => SelectedEvent is null ? "Đã in: 0 bản" : (SelectedEvent.Printer2Limit <= 0 ? $"Đã in: {SelectedEvent.Printer2PrintCount} bản (∞)" : $"Đã in: {SelectedEvent.Printer2PrintCount} / {SelectedEvent.Printer2Limit} bản");
    
    /// <summary>
    /// The limit &gt; 0 pattern keeps division by zero out, giving 0 for unlimited slots; count 130
    /// with limit 100 gives 130, clamped to 100.
    /// </summary>
    public double Printer1UsagePercent => SelectedEvent is { Printer1Limit: > 0 } e ? Math.Clamp(100.0 * e.Printer1PrintCount / e.Printer1Limit, 0, 100) : 0;
    public double Printer2UsagePercent => SelectedEvent is { Printer2Limit: > 0 } e ? Math.Clamp(100.0 * e.Printer2PrintCount / e.Printer2Limit, 0, 100) : 0;
    
    /// <summary>
    /// Tab index 0 means slot 1; any other index is treated as slot 2.
    /// </summary>
    public string ActiveEditingHeaderTitle => SelectedPrinterTabIndex == 0 ? $"Đang chỉnh: Máy in 1 — {Printer1HeroName}" : $"Đang chỉnh: Máy in 2 — {Printer2HeroName}";
    
    public string QuickTestButtonText {
        get {
            // Falls back to a per-tab default when there is no active profile or its PaperSize is
            // null.
            var size = ActiveEditingPrinterProfile?.PaperSize ?? (SelectedPrinterTabIndex == 0 ? "4x6" : "A4");
            // "6x4" is shown as "4x6" in any letter case, so "6X4" on tab 0 gives "In test Máy 1
            // (4x6)"; other sizes pass through unchanged.
            var s = size.Equals("6x4", StringComparison.OrdinalIgnoreCase) ? "4x6" : size;
            return SelectedPrinterTabIndex == 0 ? $"In test Máy 1 ({s})" : $"In test Máy 2 ({s})";
        }
    }

    /// <summary>
    /// The 2x6 cut option is shown only on slot 1's tab.
    /// </summary>
    public Visibility ActiveTwoInchCutVisibility => SelectedPrinterTabIndex == 0 ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// Without an event, or with limits turned off, the section is dimmed to 0.44 and its usage bar
    /// is collapsed.
    /// </summary>
    public double PrintLimitsSectionOpacity => SelectedEvent?.EnablePrintLimits ?? false ? 1.0 : 0.44;
    public Visibility PrintLimitsUsageVisibility => SelectedEvent?.EnablePrintLimits ?? false ? Visibility.Visible : Visibility.Collapsed;
    
    // ==========================================
    // LIÊN KẾT MÁY IN WINDOWS LÊN TAB 1 & 2
    // ==========================================
    public string? SelectedEditingWindowsPrinter {
        // Reads the name straight from the active profile, so raising change on this property
        // re-syncs the dropdown to whatever the profile holds.
        get => ActiveEditingPrinterProfile?.WindowsPrinterName;
        set {
            // While the list is being rebuilt, selection values pushed by the ComboBox are ignored
            // rather than taken as a user choice.
            if (_isSyncingPrinterDropdown) return;
            var p = ActiveEditingPrinterProfile;
            // Empty values and the name already set (compared case-insensitively) are dropped, so
            // the save, refresh and toast in ApplySelectedWindowsPrinter run only on a real
            // change.
            if (p is null || string.IsNullOrWhiteSpace(value) || string.Equals(p.WindowsPrinterName, value, StringComparison.OrdinalIgnoreCase)) return;
            ApplySelectedWindowsPrinter(p, value);
        }
    }

    public System.Windows.Media.ImageSource? PrintColorPreviewImage {
        get => _printColorPreviewImage;
        // SetProperty stores the frozen image and raises change for the preview binding.
        set => SetProperty(ref _printColorPreviewImage, value);
    }

    /// <summary>
    /// The label follows _printColorCustomPhotoPath, which PickPrintColorSample_Click sets; without
    /// a path the reference chart is in use.
    /// </summary>
    public string PrintColorSampleModeLabel => string.IsNullOrEmpty(_printColorCustomPhotoPath)
        ? "Bảng màu chuẩn Lab"
        : "Ảnh mẫu: " + Path.GetFileName(_printColorCustomPhotoPath);

    // ==========================================
    // LẮP ĐỊNH DANH & AUTO REBIND GIỮ MÁY IN
    // ==========================================
    private bool TryAutoRebindProfileToOnlineSibling(PrinterProfile profile, PrinterProfile? otherSlotProfile, bool isPrimary)
    {
        // Returns true only when it re-pointed the profile; a blank name or a queue that is
        // already online leaves everything as is.
        if (profile is null || string.IsNullOrWhiteSpace(profile.WindowsPrinterName)) return false;
        string current = profile.WindowsPrinterName;
        string? otherName = otherSlotProfile?.WindowsPrinterName;
        if (PrinterService.IsExactQueueOnline(current)) return false;

        // The resolver is also given the other slot's printer name; a candidate is accepted only
        // if it differs from the current name, is the same model and is online.
        string? target = PrinterService.ResolveExactPrinterName(current, otherName);
        if (string.IsNullOrWhiteSpace(target) || string.Equals(target, current, StringComparison.OrdinalIgnoreCase) || !PrinterService.AreSamePrinterModel(current, target) || !PrinterService.IsExactQueueOnline(target)) return false;

        profile.WindowsPrinterName = target;
        if (SelectedEvent != null) {
            // The event's model field for the matching slot is kept equal to the profile's printer
            // name.
            if (isPrimary) SelectedEvent.Printer1Model = target;
            else SelectedEvent.Printer2Model = target;
        }
        // Clearing the online cache before refreshing makes later status checks query the new
        // queue instead of reusing the old result.
        PrinterService.ClearOnlineCache();
        profile.RefreshDriverPaperInfo();
        try { SavePrinterSettings(); } catch { }
        return true;
    }

    /// <summary>
    /// Rebuilds _installedWindowsPrinters in place so the dropdown keeps its bound collection.
    /// </summary>
    private void RefreshInstalledWindowsPrintersList()
    {
        // Set before any change so the dropdown setter ignores the selection churn caused by
        // clearing and refilling the list.
        _isSyncingPrinterDropdown = true;
        try
        {
            // Slot 1 is checked first, so slot 2's check already sees slot 1's possibly new name
            // as the other slot's printer.
            TryAutoRebindProfileToOnlineSibling(SelectedDnpProfile, SelectedEpsonProfile, true);
            TryAutoRebindProfileToOnlineSibling(SelectedEpsonProfile, SelectedDnpProfile, false);

            var list = PrinterService.GetDeduplicatedWindowsPrinters(SelectedDnpProfile?.WindowsPrinterName, SelectedEpsonProfile?.WindowsPrinterName);
            // Keeps each slot's current printer in the list even if the service list left it out,
            // so the dropdown can still show the selection.
            void AddIfMissing(string? raw)
            {
                // Uses the exact queue name when one resolves, otherwise the raw name, and skips
                // names the service calls unusable.
                string toAdd = PrinterService.ResolveExactPrinterName(raw) ?? raw ?? "";
                if (!PrinterService.IsUsablePrinterName(toAdd)) return;
                // A case-insensitive prefix either way counts as present: with "PrinterA (Copy 1)"
                // in the list, "PrinterA" is not added again.
                if (!list.Any(n => n.Equals(toAdd, StringComparison.OrdinalIgnoreCase) || n.StartsWith(toAdd, StringComparison.OrdinalIgnoreCase) || toAdd.StartsWith(n, StringComparison.OrdinalIgnoreCase)))
                    list.Add(toAdd);
            }

            AddIfMissing(SelectedDnpProfile?.WindowsPrinterName);
            AddIfMissing(SelectedEpsonProfile?.WindowsPrinterName);

            _installedWindowsPrinters.Clear();
            foreach (var n in list) _installedWindowsPrinters.Add(n);
        }
        catch { }
        finally
        {
            // Reset in finally so the setter is never left muted, then the selection is re-raised
            // so the dropdown shows the profile's current printer.
            _isSyncingPrinterDropdown = false;
            OnPropertyChanged(nameof(SelectedEditingWindowsPrinter));
        }
    }

    /// <summary>
    /// Slot role and paper defaults come from the selected tab, not from which profile is passed;
    /// slot 1 gets "6x4" only when empty, slot 2 gets "A4" when empty or "6x4".
    /// </summary>
    private void ApplySelectedWindowsPrinter(PrinterProfile profile, string printerName)
    {
        profile.WindowsPrinterName = printerName;
        if (SelectedPrinterTabIndex == 0)
        {
            profile.Role = "Primary";
            if (string.IsNullOrWhiteSpace(profile.PaperSize)) profile.PaperSize = "6x4";
            if (SelectedEvent != null) { SelectedEvent.Printer1Model = printerName; SelectedEvent.Printer1StatusText = "Sẵn sàng"; }
        }
        else
        {
            profile.Role = "Secondary";
            if (string.IsNullOrWhiteSpace(profile.PaperSize) || profile.PaperSize == "6x4") profile.PaperSize = "A4";
            if (SelectedEvent != null) { SelectedEvent.Printer2Model = printerName; SelectedEvent.Printer2StatusText = "Sẵn sàng"; }
        }

        // Names containing "8050" or "epson" force A4 on either tab, overriding the defaults set
        // just above.
        if (printerName.IndexOf("8050", StringComparison.OrdinalIgnoreCase) >= 0 || printerName.IndexOf("epson", StringComparison.OrdinalIgnoreCase) >= 0)
            profile.PaperSize = "A4";

        // Cache is cleared before RefreshDriverPaperInfo so the paper info and status reflect the
        // newly chosen queue.
        PrinterService.ClearOnlineCache();
        profile.RefreshDriverPaperInfo();
        SavePrinterSettings();
        SaveEvents();
        NotifyPrintingRedesignProperties();
        // Live device refresh runs without awaiting; the DNP status refresh is started only for
        // names PrinterService judges likely DNP.
        _ = RefreshLiveDevicesAsync();
        if (PrinterService.IsLikelyDnpPrinterName(printerName)) _ = RefreshDnpStatusSafeAsync(true, false);
        StatusText = $"Đã chọn máy in: {printerName}";
        ShowPrintingToast($"Đã kết nối máy in: {printerName}");
    }

    /// <summary>
    /// Re-raises change for every computed property of the page; _isNotifyingPrintingRedesign stops
    /// re-entry if a handler calls back in, and includeActiveProfile also re-raises the active
    /// profile itself.
    /// </summary>
    public void NotifyPrintingRedesignProperties(bool includeActiveProfile = false)
    {
        if (_isNotifyingPrintingRedesign) return;
        _isNotifyingPrintingRedesign = true;
        try
        {
            OnPropertyChanged(nameof(Printer1CardBg)); OnPropertyChanged(nameof(Printer2CardBg));
            OnPropertyChanged(nameof(Printer1CardBorder)); OnPropertyChanged(nameof(Printer2CardBorder));
            OnPropertyChanged(nameof(Printer1CardBorderThickness)); OnPropertyChanged(nameof(Printer2CardBorderThickness));
            OnPropertyChanged(nameof(Printer1NumBadgeBg)); OnPropertyChanged(nameof(Printer2NumBadgeBg));
            OnPropertyChanged(nameof(Printer1NumBadgeFg)); OnPropertyChanged(nameof(Printer2NumBadgeFg));
            OnPropertyChanged(nameof(Printer1HeroName)); OnPropertyChanged(nameof(Printer2HeroName));
            OnPropertyChanged(nameof(Printer1HeroStatusText)); OnPropertyChanged(nameof(Printer1HeroStatusBg));
            OnPropertyChanged(nameof(Printer1HeroStatusFg)); OnPropertyChanged(nameof(Printer1HeroStatusDot));
            OnPropertyChanged(nameof(Printer2HeroStatusText)); OnPropertyChanged(nameof(Printer2HeroStatusBg));
            OnPropertyChanged(nameof(Printer2HeroStatusFg)); OnPropertyChanged(nameof(Printer2HeroStatusDot));
            OnPropertyChanged(nameof(Printer1HeroPaperSummary)); OnPropertyChanged(nameof(Printer2HeroPaperSummary));
            OnPropertyChanged(nameof(Printer1HeroUsageText)); OnPropertyChanged(nameof(Printer2HeroUsageText));
            OnPropertyChanged(nameof(Printer1UsagePercent)); OnPropertyChanged(nameof(Printer2UsagePercent));
            OnPropertyChanged(nameof(ActiveEditingHeaderTitle));
            OnPropertyChanged(nameof(QuickTestButtonText)); OnPropertyChanged(nameof(ActiveTwoInchCutVisibility));
            OnPropertyChanged(nameof(PrintLimitsSectionOpacity)); OnPropertyChanged(nameof(PrintLimitsUsageVisibility));
            OnPropertyChanged(nameof(SelectedEditingWindowsPrinter));
            OnPropertyChanged(nameof(ActiveEditingPrinterStatusText)); OnPropertyChanged(nameof(ActiveEditingPrinterStatusBg)); OnPropertyChanged(nameof(ActiveEditingPrinterStatusFg));
            if (includeActiveProfile) OnPropertyChanged(nameof(ActiveEditingPrinterProfile));
            // DNP status properties are raised last, inside the same guard.
            NotifyDnpStatusProperties();
        }
        finally { _isNotifyingPrintingRedesign = false; }
    }

    // ==========================================
    // COLOR PREVIEW, DEBOUNCE & TOAST
    // ==========================================
    private void SchedulePrintColorPreviewRefresh()
    {
        // The timer is created on first use; each call stops and restarts it, so a burst of slider
        // moves gives one refresh 55 ms after the last move.
        if (_printColorPreviewDebounceTimer == null)
        {
            _printColorPreviewDebounceTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(55) };
            _printColorPreviewDebounceTimer.Tick += (_, _) =>
            {
                // Stopping inside Tick makes the timer fire once per burst; DispatcherTimer ticks
                // on the UI thread, where the preview image is set.
                _printColorPreviewDebounceTimer.Stop();
                RefreshPrintColorPreview();
            };
        }
        _printColorPreviewDebounceTimer.Stop();
        _printColorPreviewDebounceTimer.Start();
    }

    /// <summary>
    /// Same restart-on-call pattern as the preview timer, with 350 ms, so rapid edits are written
    /// to settings once.
    /// </summary>
    private void SchedulePrinterSettingsSave()
    {
        if (_printerSettingsSaveDebounceTimer == null)
        {
            _printerSettingsSaveDebounceTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
            _printerSettingsSaveDebounceTimer.Tick += (_, _) =>
            {
                _printerSettingsSaveDebounceTimer.Stop();
                try { SavePrinterSettings(); } catch { }
            };
        }
        _printerSettingsSaveDebounceTimer.Stop();
        _printerSettingsSaveDebounceTimer.Start();
    }

    /// <summary>
    /// Creates the 520 by 330 reference chart only when no base bitmap exists; a picked photo
    /// replaces it and is then kept instead.
    /// </summary>
    private void EnsurePrintColorBaseBitmap()
    {
        if (_printColorBaseBitmap != null) return;
        _printColorBaseBitmap = PrinterService.CreateColorCalibrationReferenceBitmap(520, 330);
    }

    /// <summary>
    /// Applies the active profile's colour settings to the base bitmap, or copies it when there is
    /// no profile, then encodes the result as PNG into a WPF image.
    /// </summary>
    private void RefreshPrintColorPreview()
    {
        try
        {
            EnsurePrintColorBaseBitmap();
            if (_printColorBaseBitmap == null) return;
            var profile = ActiveEditingPrinterProfile;
            // The adjusted bitmap is disposed after encoding, while _printColorBaseBitmap stays as
            // the source for the next refresh, so adjustments do not stack.
            using var preview = profile != null ? PrinterService.ApplyColorAdjustments(_printColorBaseBitmap, profile) : new System.Drawing.Bitmap(_printColorBaseBitmap);
            using var ms = new MemoryStream();
            preview.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
            // The stream must be rewound after Save or the decoder would start reading at its end.
            ms.Position = 0;
            var bi = new System.Windows.Media.Imaging.BitmapImage();
            // OnLoad decodes during EndInit, so the MemoryStream can be disposed when the method
            // returns; Freeze makes the image immutable for binding.
            bi.BeginInit(); bi.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad; bi.StreamSource = ms; bi.EndInit(); bi.Freeze();
            PrintColorPreviewImage = bi;
        }
        catch { }
    }

    /// <summary>
    /// Shows one toast at a time: a new call cancels the previous token so the older delay cannot
    /// fade out the newer message early.
    /// </summary>
    private void ShowPrintingToast(string message, bool isSuccess = true)
    {
        if (PrintToastBorder is null || PrintToastText is null) return;
        _printToastCts?.Cancel();
        _printToastCts?.Dispose();
        _printToastCts = new System.Threading.CancellationTokenSource();
        var token = _printToastCts.Token;

        // isSuccess picks one of two fixed background colours and the matching icon.
        PrintToastBorder.Background = CreateFrozenBrush(isSuccess ? System.Windows.Media.Color.FromRgb(16, 185, 129) : System.Windows.Media.Color.FromRgb(220, 38, 38));
        PrintToastIcon.Text = isSuccess ? "✓" : "⚠";
        PrintToastIcon.Foreground = System.Windows.Media.Brushes.White;
        PrintToastText.Text = message;

        // Fades in over 180 ms from fully transparent.
        PrintToastBorder.BeginAnimation(System.Windows.UIElement.OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180)));

        // After 2400 ms the continuation runs on the thread pool, so the fade-out is sent back
        // through Dispatcher.Invoke; a cancelled delay ends canceled and skips the fade.
        _ = System.Threading.Tasks.Task.Delay(2400, token).ContinueWith(t =>
        {
            if (!t.IsCanceled) Dispatcher.Invoke(() =>
            {
                PrintToastBorder.BeginAnimation(System.Windows.UIElement.OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(260)));
            });
        }, System.Threading.Tasks.TaskScheduler.Default);
    }

    // ==========================================
    // SỰ KIỆN NÚT BẤM TAB 1 & TAB 2
    // ==========================================
    private void PrinterSubTab_Click(object sender, RoutedEventArgs e)
    {
        // The button Tag must parse as an integer, otherwise the click is ignored; sub-tab 0 also
        // rebuilds the printer list.
        if (sender is Button btn && int.TryParse(btn.Tag?.ToString(), out int idx)) { SelectedPrinterSubTabIndex = idx; if (idx == 0) RefreshInstalledWindowsPrintersList(); }
    }

    /// <summary>
    /// Order matters: the cache is cleared first so the rebuild and auto-rebind see fresh online
    /// state, then paper info and both status refreshes complete before the page is re-raised and
    /// the toast shown.
    /// </summary>
    private async void RefreshUsbPrinters_Click(object sender, RoutedEventArgs e)
    {
        PrinterService.ClearOnlineCache(); RefreshInstalledWindowsPrintersList();
        SelectedDnpProfile?.RefreshDriverPaperInfo(); SelectedEpsonProfile?.RefreshDriverPaperInfo();
        await RefreshLiveDevicesAsync(); await RefreshDnpStatusSafeAsync(true, false);
        NotifyPrintingRedesignProperties(false); ShowPrintingToast("Đã quét lại danh sách máy in & trạng thái USB");
    }

    /// <summary>
    /// Needs a configured active profile; when the driver dialog cannot be opened, the click is
    /// passed on to ConfigurePrinter_Click.
    /// </summary>
    private void OpenPrinterDriver_Click(object sender, RoutedEventArgs e)
    {
        var p = ActiveEditingPrinterProfile;
        if (p is null || !p.IsConfigured) { ShowPrintingToast("Vui lòng chọn máy in từ danh sách trước khi mở Driver Windows", false); return; }
        if (PrinterService.OpenDriverPreferences(p.WindowsPrinterName)) ShowPrintingToast($"Đã mở Driver Windows của {p.DisplayName} — sau khi chỉnh xong bấm 'Quét lại USB'");
        else ConfigurePrinter_Click(sender, e);
    }

    /// <summary>
    /// Each click moves the active profile's offset by 2 units: "L" and "U" subtract, "R" and "D"
    /// add, so two "R" clicks from 0 give X = 4; other tags change nothing.
    /// </summary>
    private void NudgeAlignment_Click(object sender, RoutedEventArgs e)
    {
        var p = ActiveEditingPrinterProfile;
        if (p is null || sender is not Button btn) return;
        const double step = 2;
        switch (btn.Tag?.ToString()) { case "L": p.AlignmentOffsetX -= step; break; case "R": p.AlignmentOffsetX += step; break; case "U": p.AlignmentOffsetY -= step; break; case "D": p.AlignmentOffsetY += step; break; }
    }

    /// <summary>
    /// Loads a chosen photo as the new preview base, shrunk to fit 540 by 360 and never enlarged.
    /// </summary>
    private void PickPrintColorSample_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Title = "Chọn ảnh chụp thực tế để xem trước màu in", Filter = "Ảnh (*.jpg;*.jpeg;*.png)|*.jpg;*.jpeg;*.png" };
        if (dialog.ShowDialog() != true) return;
        try
        {
            using var source = new System.Drawing.Bitmap(dialog.FileName);
            const int maxW = 540, maxH = 360;
            // For a 4000 by 3000 photo the scale is min(0.135, 0.12) = 0.12, giving 480 by 360; a
            // 300 by 200 photo gives 1.8, capped to 1, so it keeps its size.
            double scale = Math.Min((double)maxW / source.Width, (double)maxH / source.Height);
            // Max(1, …) keeps very thin images from rounding a side down to zero pixels.
            int newW = Math.Max(1, (int)Math.Round(source.Width * Math.Min(1, scale)));
            int newH = Math.Max(1, (int)Math.Round(source.Height * Math.Min(1, scale)));
            var resized = new System.Drawing.Bitmap(newW, newH, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            using (var g = System.Drawing.Graphics.FromImage(resized)) { g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic; g.DrawImage(source, 0, 0, newW, newH); }
            // The old base is disposed only after the resize succeeds, so a failed load leaves the
            // current preview source in place.
            _printColorBaseBitmap?.Dispose(); _printColorBaseBitmap = resized; _printColorCustomPhotoPath = dialog.FileName;
            // Label is re-raised and the preview redrawn at once, without the debounce.
            OnPropertyChanged(nameof(PrintColorSampleModeLabel)); RefreshPrintColorPreview();
            ShowPrintingToast("Đã nạp ảnh mẫu chụp thật để xem trước màu in");
        }
        catch (Exception ex) { ShowPrintingToast($"Không thể mở ảnh mẫu: {ex.Message}", false); }
    }

    // ==========================================
    // BỘ THƯ VIỆN THIẾT KẾ THẺ CLOUD MÀU IN
    // ==========================================
    public bool IsPrintColorPresetStandardSelected => _activePrintColorPresetKey == "standard";
    /// <summary>
    /// Exact string match against _activePrintColorPresetKey with no normalizing, so a key in
    /// another form selects none of the six.
    /// </summary>
    public bool IsPrintColorPresetDnpSkinSelected => _activePrintColorPresetKey == "dnp-skin";
    public bool IsPrintColorPresetWeddingWarmSelected => _activePrintColorPresetKey == "wedding-warm";
    public bool IsPrintColorPresetCustom1Selected => _activePrintColorPresetKey == "custom-1";
    public bool IsPrintColorPresetCustom2Selected => _activePrintColorPresetKey == "custom-2";
    public bool IsPrintColorPresetCustom3Selected => _activePrintColorPresetKey == "custom-3";

    /// <summary>
    /// Each badge is shown when a local copy of that preset exists, as reported by
    /// AccountUiPresetSyncService.
    /// </summary>
    public Visibility PrintColorStandardCloudBadgeVisibility => AccountUiPresetSyncService.HasLocalPrintColorPreset("standard") ? Visibility.Visible : Visibility.Collapsed;
    public Visibility PrintColorDnpSkinCloudBadgeVisibility => AccountUiPresetSyncService.HasLocalPrintColorPreset("dnp-skin") ? Visibility.Visible : Visibility.Collapsed;
    public Visibility PrintColorWeddingWarmCloudBadgeVisibility => AccountUiPresetSyncService.HasLocalPrintColorPreset("wedding-warm") ? Visibility.Visible : Visibility.Collapsed;
    public Visibility PrintColorCustom1CloudBadgeVisibility => AccountUiPresetSyncService.HasLocalPrintColorPreset("custom-1") ? Visibility.Visible : Visibility.Collapsed;
    public Visibility PrintColorCustom2CloudBadgeVisibility => AccountUiPresetSyncService.HasLocalPrintColorPreset("custom-2") ? Visibility.Visible : Visibility.Collapsed;
    public Visibility PrintColorCustom3CloudBadgeVisibility => AccountUiPresetSyncService.HasLocalPrintColorPreset("custom-3") ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// The selected preset's icon is white; the others use PrintColorCloudIconGreen.
    /// </summary>
    public Brush PrintColorStandardCloudIconBrush => IsPrintColorPresetStandardSelected ? System.Windows.Media.Brushes.White : PrintColorCloudIconGreen;
    public Brush PrintColorDnpSkinCloudIconBrush => IsPrintColorPresetDnpSkinSelected ? System.Windows.Media.Brushes.White : PrintColorCloudIconGreen;
    public Brush PrintColorWeddingWarmCloudIconBrush => IsPrintColorPresetWeddingWarmSelected ? System.Windows.Media.Brushes.White : PrintColorCloudIconGreen;
    public Brush PrintColorCustom1CloudIconBrush => IsPrintColorPresetCustom1Selected ? System.Windows.Media.Brushes.White : PrintColorCloudIconGreen;
    public Brush PrintColorCustom2CloudIconBrush => IsPrintColorPresetCustom2Selected ? System.Windows.Media.Brushes.White : PrintColorCloudIconGreen;
    public Brush PrintColorCustom3CloudIconBrush => IsPrintColorPresetCustom3Selected ? System.Windows.Media.Brushes.White : PrintColorCloudIconGreen;

    /// <summary>
    /// A blank custom status falls back to naming the active preset.
    /// </summary>
    public string PrintColorPresetCloudStatusText => string.IsNullOrWhiteSpace(_printColorPresetCloudStatusText)
        ? "Đang dùng \"" + GetPrintColorPresetFriendlyName(_activePrintColorPresetKey) + "\" · Bấm Lưu Cloud để sao lưu"
        : _printColorPresetCloudStatusText;

    private static string GetPrintColorPresetFriendlyName(string key)
    {
        // The key is normalized first; "standard" and any unknown key both map to the default
        // name.
        return AccountUiPresetSyncService.NormalizePrintColorPresetKey(key) switch
        {
            "dnp-skin" => "Sáng da DNP",
            "wedding-warm" => "Tiệc cưới",
            "custom-1" => "Tùy chọn 1",
            "custom-2" => "Tùy chọn 2",
            "custom-3" => "Tùy chọn 3",
            _ => "Chuẩn"
        };
    }

    /// <summary>
    /// Raises change for every preset-derived property; call it after the active key, local preset
    /// storage or the cloud status text changes.
    /// </summary>
    public void NotifyPrintColorPresetStates()
    {
        OnPropertyChanged(nameof(IsPrintColorPresetStandardSelected));
        OnPropertyChanged(nameof(IsPrintColorPresetDnpSkinSelected));
        OnPropertyChanged(nameof(IsPrintColorPresetWeddingWarmSelected));
        OnPropertyChanged(nameof(IsPrintColorPresetCustom1Selected));
        OnPropertyChanged(nameof(IsPrintColorPresetCustom2Selected));
        OnPropertyChanged(nameof(IsPrintColorPresetCustom3Selected));
        OnPropertyChanged(nameof(PrintColorStandardCloudBadgeVisibility));
        OnPropertyChanged(nameof(PrintColorDnpSkinCloudBadgeVisibility));
        OnPropertyChanged(nameof(PrintColorWeddingWarmCloudBadgeVisibility));
        OnPropertyChanged(nameof(PrintColorCustom1CloudBadgeVisibility));
        OnPropertyChanged(nameof(PrintColorCustom2CloudBadgeVisibility));
        OnPropertyChanged(nameof(PrintColorCustom3CloudBadgeVisibility));
        OnPropertyChanged(nameof(PrintColorStandardCloudIconBrush));
        OnPropertyChanged(nameof(PrintColorDnpSkinCloudIconBrush));
        OnPropertyChanged(nameof(PrintColorWeddingWarmCloudIconBrush));
        OnPropertyChanged(nameof(PrintColorCustom1CloudIconBrush));
        OnPropertyChanged(nameof(PrintColorCustom2CloudIconBrush));
        OnPropertyChanged(nameof(PrintColorCustom3CloudIconBrush));
        OnPropertyChanged(nameof(PrintColorPresetCloudStatusText));
    }
}
