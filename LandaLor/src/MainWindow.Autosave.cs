/*
 * Partial window logic for the guest welcome screen and its settings editor. A static routine
 * stamps an event with a theme's default fonts, colours, texts and positions. Background media
 * comes in by drag-and-drop and is copied under the event's data folder. It then goes through
 * inspection and optional video optimisation, and the result is kept in _welcomeMediaInfo.
 * Computed binding properties expose that result, and each step that changes it announces them
 * again. The same window plays the background video in the editor, opens a full-screen welcome
 * preview that a separate exit handler undoes, stores the aspect and idle-timeout choices, and
 * runs a one-second idle timer that guest input resets.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using LandaLor.Models;
using LandaLor.Services;

namespace LandaLor;

public partial class MainWindow
{
    /// <summary>
    /// Overwrites every welcome-layout field of ev. Fields that are the same for every theme are
    /// set first, then the switch applies only what differs: visibility, texts, sizes, offsets and
    /// dim level. A key that normalises to none of the three named cases gets the generic layout.
    /// The method only changes ev. It neither saves nor raises change notifications, so callers
    /// have to persist the event and refresh bindings (for example RefreshAllWelcomeEditorBindings)
    /// themselves.
    /// </summary>
    public static void ApplyWelcomeFactoryDefaultForTheme(LandaLor.Models.EventDefinition ev, string themeKey)
    {
        // The normalised key is both stored on the event and used by the switch, so the saved key
        // always matches the layout that was applied.
        string normTheme = LandaLor.Services.AccountUiPresetSyncService.NormalizeWelcomeThemeKey(themeKey);
        ev.WelcomeThemeKey = normTheme;

        // Font family, weight and italic flag for each text element. These are identical for every
        // theme, so the switch below never sets them.
        ev.WelcomeTitleFontFamily = "Poppins";
        ev.WelcomeTitleFontWeight = "Bold";
        ev.WelcomeTitleFontItalic = false;

        ev.WelcomeSubtitleFontFamily = "Poppins";
        ev.WelcomeSubtitleFontWeight = "Medium";
        ev.WelcomeSubtitleFontItalic = false;

        ev.WelcomeBrideFontFamily = "Noto Serif Display";
        ev.WelcomeBrideFontWeight = "Normal";
        ev.WelcomeBrideFontItalic = false;

        ev.WelcomeAmpFontFamily = "Noto Serif Display";
        ev.WelcomeAmpFontWeight = "Normal";
        ev.WelcomeAmpFontItalic = false;

        ev.WelcomeGroomFontFamily = "Noto Serif Display";
        ev.WelcomeGroomFontWeight = "Normal";
        ev.WelcomeGroomFontItalic = false;

        ev.WelcomeDateFontFamily = "Poppins";
        ev.WelcomeDateFontWeight = "Normal";
        ev.WelcomeDateFontItalic = false;

        ev.WelcomeCtaFontFamily = "iCiel Panton";
        ev.WelcomeCtaFontWeight = "Bold";
        ev.WelcomeCtaFontItalic = false;

        // Underline is cleared on all seven text elements, so no earlier theme or manual edit can
        // leave it on.
        ev.WelcomeTitleFontUnderline = false;
        ev.WelcomeSubtitleFontUnderline = false;
        ev.WelcomeBrideFontUnderline = false;
        ev.WelcomeAmpFontUnderline = false;
        ev.WelcomeGroomFontUnderline = false;
        ev.WelcomeDateFontUnderline = false;
        ev.WelcomeCtaFontUnderline = false;

        // The recent-album thumbnail and the admin lock get the same corner, size, rotation and
        // zero offsets in every theme.
        ev.WelcomeShowRecentAlbum = true;
        ev.WelcomeRecentAlbumCorner = "TopLeft";
        ev.WelcomeRecentAlbumWidth = 140;
        ev.WelcomeRecentAlbumHeight = 165;
        ev.WelcomeRecentAlbumOffsetX = 0;
        ev.WelcomeRecentAlbumOffsetY = 0;
        ev.WelcomeRecentAlbumRotation = -3;

        ev.AdminLockCorner = "TopRight";
        ev.AdminLockSize = 52;
        ev.AdminLockOpacity = 40;
        ev.AdminLockOffsetX = 0;
        ev.AdminLockOffsetY = 0;
        ev.AdminLockRotation = 0;

        // Every text element starts white, written as a #RRGGBB hex string.
        ev.WelcomeBrideColor = "#FFFFFF";
        ev.WelcomeAmpColor = "#FFFFFF";
        ev.WelcomeGroomColor = "#FFFFFF";
        ev.WelcomeDateColor = "#FFFFFF";
        ev.WelcomeTitleColor = "#FFFFFF";
        ev.WelcomeSubtitleColor = "#FFFFFF";
        ev.WelcomeCtaColor = "#FFFFFF";

        // Theme-specific part: which elements show, their texts, font sizes, X/Y offsets and the
        // background dim level.
        switch (normTheme)
        {
            // The wedding case is the only one that shows bride, ampersand and groom. All its X
            // offsets are 0, and its Y offsets run title -435, subtitle -210, bride -75, ampersand
            // 38, groom 155, date 280, CTA 435. Bride and groom texts are not assigned here, so
            // names already on the event are kept.
            case "gn-wedding-soft":
                ev.EventKind = "Sự kiện cưới";
                ev.WelcomeShowTitle = true;
                ev.WelcomeShowSubtitle = true;
                ev.WelcomeShowBride = true;
                ev.WelcomeShowAmp = true;
                ev.WelcomeShowGroom = true;
                ev.WelcomeShowDate = true;
                ev.WelcomeShowCta = true;

                ev.WelcomeTitle = "LANDALOR";
                ev.WelcomeTitleFontSize = 32;
                ev.WelcomeTitleOffsetX = 0;
                ev.WelcomeTitleOffsetY = -435;

                ev.WelcomeSubtitle = "HAPPY WEDDING";
                ev.WelcomeSubtitleFontSize = 26;
                ev.WelcomeSubtitleOffsetX = 0;
                ev.WelcomeSubtitleOffsetY = -210;

                ev.WelcomeBrideFontSize = 86;
                ev.WelcomeBrideOffsetX = 0;
                ev.WelcomeBrideOffsetY = -75;

                ev.WelcomeAmpFontSize = 46;
                ev.WelcomeAmpOffsetX = 0;
                ev.WelcomeAmpOffsetY = 38;

                ev.WelcomeGroomFontSize = 86;
                ev.WelcomeGroomOffsetX = 0;
                ev.WelcomeGroomOffsetY = 155;

                ev.WelcomeDateFontSize = 32;
                ev.WelcomeDateOffsetX = 0;
                ev.WelcomeDateOffsetY = 280;

                ev.WelcomeCtaText = "CHẠM ĐỂ CHỤP ẢNH";
                ev.WelcomeCtaFontSize = 26;
                ev.WelcomeCtaOffsetX = 0;
                ev.WelcomeCtaOffsetY = 435;

                // The dim level differs by theme: 20 for wedding, 25 for birthday and generic, 30
                // for corporate.
                ev.WelcomeDimOpacity = 20;
                break;

            case "gn-birthday-pop":
                ev.EventKind = "Sinh nhật";
                ev.WelcomeShowTitle = true;
                ev.WelcomeShowSubtitle = true;
                // The birthday case hides the three name elements but still shows the date.
                ev.WelcomeShowBride = false;
                ev.WelcomeShowAmp = false;
                ev.WelcomeShowGroom = false;
                ev.WelcomeShowDate = true;
                ev.WelcomeShowCta = true;

                ev.WelcomeTitle = "HAPPY BIRTHDAY";
                ev.WelcomeTitleFontSize = 72;
                ev.WelcomeTitleOffsetX = 0;
                ev.WelcomeTitleOffsetY = -120;

                ev.WelcomeSubtitle = "Chọn khung yêu thích & tạo dáng thật xinh";
                ev.WelcomeSubtitleFontSize = 28;
                ev.WelcomeSubtitleOffsetX = 0;
                ev.WelcomeSubtitleOffsetY = 10;

                ev.WelcomeDateFontSize = 32;
                ev.WelcomeDateOffsetX = 0;
                ev.WelcomeDateOffsetY = 120;

                ev.WelcomeCtaText = "CHẠM ĐỂ BẮT ĐẦU NGAY";
                ev.WelcomeCtaFontSize = 26;
                ev.WelcomeCtaOffsetX = 0;
                ev.WelcomeCtaOffsetY = 420;

                ev.WelcomeDimOpacity = 25;
                break;

            case "gn-formal-clean":
                ev.EventKind = "Doanh nghiệp";
                ev.WelcomeShowTitle = true;
                ev.WelcomeShowSubtitle = true;
                ev.WelcomeShowBride = false;
                ev.WelcomeShowAmp = false;
                ev.WelcomeShowGroom = false;
                ev.WelcomeShowDate = true;
                ev.WelcomeShowCta = true;

                // The corporate title is the event name, upper-cased with the invariant culture so
                // the result does not depend on the machine's locale. For example, "year end gala"
                // becomes "YEAR END GALA". A null, empty or whitespace name falls back to a fixed
                // title.
                ev.WelcomeTitle = string.IsNullOrWhiteSpace(ev.Name) ? "PHOTO EXPERIENCE" : ev.Name.ToUpperInvariant();
                ev.WelcomeTitleFontSize = 62;
                ev.WelcomeTitleOffsetX = 0;
                ev.WelcomeTitleOffsetY = -100;

                ev.WelcomeSubtitle = "Chụp ảnh · In ngay · Nhận ảnh qua mã QR";
                ev.WelcomeSubtitleFontSize = 26;
                ev.WelcomeSubtitleOffsetX = 0;
                ev.WelcomeSubtitleOffsetY = 20;

                ev.WelcomeDateFontSize = 30;
                ev.WelcomeDateOffsetX = 0;
                ev.WelcomeDateOffsetY = 115;

                ev.WelcomeCtaText = "CHẠM MÀN HÌNH ĐỂ BẮT ĐẦU";
                ev.WelcomeCtaFontSize = 26;
                ev.WelcomeCtaOffsetX = 0;
                ev.WelcomeCtaOffsetY = 420;

                ev.WelcomeDimOpacity = 30;
                break;

            // Any other normalised key lands here, including unknown ones. This layout also hides
            // the date, so only title, subtitle and CTA show.
            default:
                ev.EventKind = "Khác";
                ev.WelcomeShowTitle = true;
                ev.WelcomeShowSubtitle = true;
                ev.WelcomeShowBride = false;
                ev.WelcomeShowAmp = false;
                ev.WelcomeShowGroom = false;
                ev.WelcomeShowDate = false;
                ev.WelcomeShowCta = true;

                ev.WelcomeTitle = "LANDALOR";
                ev.WelcomeTitleFontSize = 68;
                ev.WelcomeTitleOffsetX = 0;
                ev.WelcomeTitleOffsetY = -80;

                ev.WelcomeSubtitle = "Chụp ảnh - In ngay - Nhận ảnh bằng QR";
                ev.WelcomeSubtitleFontSize = 26;
                ev.WelcomeSubtitleOffsetX = 0;
                ev.WelcomeSubtitleOffsetY = 30;

                ev.WelcomeCtaText = "CHẠM ĐỂ CHỤP";
                ev.WelcomeCtaFontSize = 26;
                ev.WelcomeCtaOffsetX = 0;
                ev.WelcomeCtaOffsetY = 420;

                ev.WelcomeDimOpacity = 25;
                break;
        }
    }

    /// <summary>
    /// Announces every welcome-editor binding again after a bulk change, such as applying theme
    /// defaults. It calls the grouped notify helpers, then names the text, brush, visibility and
    /// opacity properties one by one. Without this call, bound controls keep values read before the
    /// change.
    /// </summary>
    private void RefreshAllWelcomeEditorBindings()
    {
        NotifyWelcomeQuickThemeStates();
        NotifyWelcomeModeVisibilities();
        NotifyWelcomeTextProperties();
        NotifyWelcomeFontStyleProperties();
        NotifyActiveWelcomeInspectorProperties();

        OnPropertyChanged(nameof(WelcomeTitleText));
        OnPropertyChanged(nameof(WelcomeSubtitleText));
        OnPropertyChanged(nameof(WelcomeCtaText));
        
        OnPropertyChanged(nameof(WelcomeTitleBrush));
        OnPropertyChanged(nameof(WelcomeSubtitleBrush));
        OnPropertyChanged(nameof(WelcomeBrideBrush));
        OnPropertyChanged(nameof(WelcomeAmpBrush));
        OnPropertyChanged(nameof(WelcomeGroomBrush));
        OnPropertyChanged(nameof(WelcomeDateBrush));
        OnPropertyChanged(nameof(WelcomeCtaBrush));

        OnPropertyChanged(nameof(WelcomeBrideVisibility));
        OnPropertyChanged(nameof(WelcomeAmpVisibility));
        OnPropertyChanged(nameof(WelcomeGroomVisibility));
        OnPropertyChanged(nameof(WelcomeDateVisibility));

        OnPropertyChanged(nameof(WelcomeDimOpacityRatio));
        OnPropertyChanged(nameof(RuntimeAdminLockOpacityRatio));
        OnPropertyChanged(nameof(EditorAdminLockOpacityRatio));
    }

    /// <summary>
    /// Shows a fixed placeholder label whenever inspection found no file.
    /// </summary>
    public string WelcomeMediaFileName => _welcomeMediaInfo.Exists
        ? _welcomeMediaInfo.FileName
        : "Chưa chọn tệp nền";

    public string WelcomeMediaStatusBadge => _welcomeMediaInfo.SummaryBadge;

    public bool WelcomeHasMedia => _welcomeMediaInfo.Exists;

    public Visibility WelcomeHasMediaVisibility => _welcomeMediaInfo.Exists ? Visibility.Visible : Visibility.Collapsed;

    public Visibility WelcomeNoMediaVisibility => _welcomeMediaInfo.Exists ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// The optimise prompt needs an existing video that inspection flagged. It is also hidden while
    /// an optimisation runs.
    /// </summary>
    public Visibility WelcomeMediaNeedsOptimizeVisibility => _welcomeMediaInfo.Exists
        && _welcomeMediaInfo.IsVideo
        && _welcomeMediaInfo.NeedsOptimization
        && !_isWelcomeVideoOptimizing
        ? Visibility.Visible
        : Visibility.Collapsed;

    /// <summary>
    /// This badge does not check IsVideo, so an existing image shows as healthy whenever
    /// NeedsOptimization is false.
    /// </summary>
    public Visibility WelcomeMediaHealthyBadgeVisibility => _welcomeMediaInfo.Exists
        && !_welcomeMediaInfo.NeedsOptimization
        && !_isWelcomeVideoOptimizing
        ? Visibility.Visible
        : Visibility.Collapsed;

    /// <summary>
    /// Unlike the prompt above, the optimise button shows for any existing video, flagged or not,
    /// except while a run is in progress.
    /// </summary>
    public Visibility WelcomeMediaOptimizeButtonVisibility => _welcomeMediaInfo.Exists
        && _welcomeMediaInfo.IsVideo
        && !_isWelcomeVideoOptimizing
        ? Visibility.Visible
        : Visibility.Collapsed;

    public Visibility WelcomeVideoOptimizingVisibility => _isWelcomeVideoOptimizing ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// The setter goes through SetProperty, so the optimiser's progress reaches the bound text.
    /// </summary>
    public string WelcomeVideoOptimizeProgressText
    {
        get => _welcomeVideoOptimizeProgressText;
        set => SetProperty(ref _welcomeVideoOptimizeProgressText, value);
    }

    /// <summary>
    /// Any value other than "Uniform" (compared case-insensitively) counts as fill, including a
    /// null event or a null value. So exactly one of these two flags is true at any time.
    /// </summary>
    public bool IsWelcomeStretchFill => !string.Equals(SelectedEvent?.WelcomeMediaStretch, "Uniform", StringComparison.OrdinalIgnoreCase);
    public bool IsWelcomeStretchFit => string.Equals(SelectedEvent?.WelcomeMediaStretch, "Uniform", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The stretch mode is the clicked element's Tag string, stored as it is. The three dependent
    /// bindings are then raised and events saved. A missing event, a sender that is not a
    /// FrameworkElement, or a non-string Tag leaves everything unchanged.
    /// </summary>
    private void SetWelcomeMediaStretch_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedEvent == null || sender is not FrameworkElement el || el.Tag is not string mode) return;
        SelectedEvent.WelcomeMediaStretch = mode;
        OnPropertyChanged(nameof(WelcomeMediaStretchMode));
        OnPropertyChanged(nameof(IsWelcomeStretchFill));
        OnPropertyChanged(nameof(IsWelcomeStretchFit));
        SaveEvents();
    }

    /// <summary>
    /// Announces every property derived from _welcomeMediaInfo or from the optimising flag. Call it
    /// after either one changes.
    /// </summary>
    private void NotifyWelcomeMediaInfoChanged()
    {
        OnPropertyChanged(nameof(WelcomeMediaFileName));
        OnPropertyChanged(nameof(WelcomeMediaStatusBadge));
        OnPropertyChanged(nameof(WelcomeHasMedia));
        OnPropertyChanged(nameof(WelcomeHasMediaVisibility));
        OnPropertyChanged(nameof(WelcomeNoMediaVisibility));
        OnPropertyChanged(nameof(WelcomeMediaNeedsOptimizeVisibility));
        OnPropertyChanged(nameof(WelcomeMediaHealthyBadgeVisibility));
        OnPropertyChanged(nameof(WelcomeMediaOptimizeButtonVisibility));
        OnPropertyChanged(nameof(WelcomeVideoOptimizingVisibility));
        OnPropertyChanged(nameof(WelcomeEditorPlayButtonVisibility));
        OnPropertyChanged(nameof(IsWelcomeStretchFill));
        OnPropertyChanged(nameof(IsWelcomeStretchFit));
    }

    /// <summary>
    /// Chooses a path, awaits the service's inspection and stores the result in _welcomeMediaInfo.
    /// It then posts the binding refresh to the dispatcher. Callers discard the returned task, so
    /// labels and badges update only after inspection finishes.
    /// </summary>
    private async Task RefreshWelcomeMediaInspectionAsync()
    {
        var displayPath = SelectedEvent?.WelcomeMediaPath;
        // With no stored path, or the literal "none", it falls back to the loaded video URI, but
        // only if that is a local file that still exists. Otherwise the blank or "none" value
        // itself is passed to inspection.
        if (string.IsNullOrWhiteSpace(displayPath) || displayPath.Equals("none", StringComparison.OrdinalIgnoreCase))
        {
            if (_welcomeVideoUri != null && _welcomeVideoUri.IsFile && File.Exists(_welcomeVideoUri.LocalPath))
            {
                displayPath = _welcomeVideoUri.LocalPath;
            }
        }

        _welcomeMediaInfo = await LandaLor.Services.WelcomeMediaOptimizerService.InspectAsync(displayPath);
        // Once the dispatcher has begun shutting down, nothing is posted, so an inspection that
        // finishes during app close queues no UI work.
        if (!Dispatcher.HasShutdownStarted && !Dispatcher.HasShutdownFinished)
        {
            Dispatcher.BeginInvoke(new Action(NotifyWelcomeMediaInfoChanged));
        }
    }

    // --- Drag and Drop (Kéo thả) ---
    private void WelcomeMediaDropZone_DragOver(object sender, DragEventArgs e)
    {
        // Only the first dropped file is judged. Copy signals that the drop is accepted, and None
        // rejects it. Handled is set on both paths so the effect chosen here is the one shown.
        if (e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            var files = e.Data.GetData(DataFormats.FileDrop) as string[];
            var filePath = files?.FirstOrDefault();
            if (!string.IsNullOrWhiteSpace(filePath) && IsSupportedWelcomeMediaFile(filePath))
            {
                e.Effects = DragDropEffects.Copy;
                e.Handled = true;
                return;
            }
        }
        e.Effects = DragDropEffects.None;
        e.Handled = true;
    }

    /// <summary>
    /// Imports the first dropped file only if it exists on disk and has a supported extension. An
    /// unsupported type gets a status message; the other rejections return without feedback.
    /// </summary>
    private void WelcomeMediaDropZone_Drop(object sender, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            return;
        }

        var files = e.Data.GetData(DataFormats.FileDrop) as string[];
        var filePath = files?.FirstOrDefault();
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            return;
        }

        if (!IsSupportedWelcomeMediaFile(filePath))
        {
            StatusText = "Định dạng không hỗ trợ. Vui lòng thả ảnh (PNG/JPG/WebP) hoặc video (MP4/MOV/WebM).";
            return;
        }

        ImportWelcomeMediaFile(filePath);
    }

    /// <summary>
    /// Judges by extension only, case-insensitively. Image extensions are listed here, and video
    /// extensions come from the optimiser service.
    /// </summary>
    private static bool IsSupportedWelcomeMediaFile(string path)
    {
        var ext = Path.GetExtension(path);
        return ext.Equals(".png", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".jpg", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".jpeg", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".webp", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".bmp", StringComparison.OrdinalIgnoreCase)
            || LandaLor.Services.WelcomeMediaOptimizerService.IsVideoExtension(path);
    }

    /// <summary>
    /// Copies the chosen file into the event's WelcomeMedia folder, points the event at the copy
    /// and saves. It then reloads the media and starts an inspection in the background. The source
    /// file is only read.
    /// </summary>
    private void ImportWelcomeMediaFile(string sourceFilePath)
    {
        if (SelectedEvent == null)
        {
            MessageBox.Show("Vui lòng chọn hoặc tạo sự kiện trước.");
            return;
        }

        // Dừng phát thử nếu video đang chạy
        StopWelcomeEditorPreviewVideo();

        var welcomeMediaDir = Path.Combine(SelectedEvent.DataDirectory, "WelcomeMedia");
        // CreateDirectory does nothing when the folder already exists, so calling it on every
        // import is harmless.
        Directory.CreateDirectory(welcomeMediaDir);

        // The copy's name is the local time as yyyyMMdd_HHmmss, an underscore, the sanitised base
        // name, then the original extension. For example, "Party Loop.mp4" imported at 14:05:09
        // becomes "<yyyyMMdd>_140509_" plus the sanitised base plus ".mp4".
        var fileName = $"{DateTime.Now:yyyyMMdd_HHmmss}_{SanitizeFileName(Path.GetFileNameWithoutExtension(sourceFilePath))}{Path.GetExtension(sourceFilePath)}";
        var destPath = Path.Combine(welcomeMediaDir, fileName);

        // Overwriting is allowed, so a second import with the same base name in the same second
        // replaces the first copy.
        File.Copy(sourceFilePath, destPath, true);

        // The event is pointed at the copy and saved before the reload and relabel, so those steps
        // run against the new path.
        SelectedEvent.WelcomeMediaPath = destPath;
        SaveEvents();
        LoadWelcomeMedia();
        OnPropertyChanged(nameof(SelectedEventWelcomeMediaLabel));

        // The task is discarded on purpose: the import returns at once, and the media bindings
        // update when inspection completes.
        _ = RefreshWelcomeMediaInspectionAsync();

        StatusText = "Đã nạp nền màn hình chờ: " + Path.GetFileName(destPath);
    }

    /// <summary>
    /// The optimise button runs OptimizeSelectedEventWelcomeVideoAsync, which converts the current
    /// background video to 1080p H.264 and, on success, switches the event to the produced file.
    /// </summary>
    private void OptimizeWelcomeVideo_Click(object sender, RoutedEventArgs e) => OptimizeSelectedEventWelcomeVideoAsync();

    // --- Screen Aspect & Video Preview Logic ---
    public bool IsAspectAutoSelected => string.Equals(_customScreenAspect, "Auto", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Each flag compares _customScreenAspect case-insensitively against one label, so at most one
    /// is true. Any other value leaves all four false.
    /// </summary>
    public bool IsAspect169Selected => string.Equals(_customScreenAspect, "16:9", StringComparison.OrdinalIgnoreCase);
    public bool IsAspect916Selected => string.Equals(_customScreenAspect, "9:16", StringComparison.OrdinalIgnoreCase);
    public bool IsAspect1610Selected => string.Equals(_customScreenAspect, "16:10", StringComparison.OrdinalIgnoreCase);

    public string AutoMonitorAspectLabel
    {
        get
        {
            // Guesses the monitor shape from the preview width/height ratio, with a 0.08
            // tolerance, checked in this order. For example, 1920×1080 gives 1.778 (16:9),
            // 1920×1200 gives 1.6 (16:10) and 1080×1920 gives 0.5625 (9:16). The 16:9 and 16:10
            // targets are 0.178 apart, so their bands never overlap. A 4:3 ratio (1.333) gets the
            // plain label. A zero height is treated as 16:9, which avoids dividing by zero.
            double ratio = WelcomeCanvasPreviewHeight > 0 ? WelcomeCanvasPreviewWidth / WelcomeCanvasPreviewHeight : 16.0 / 9.0;
            if (Math.Abs(ratio - 16.0 / 9.0) < 0.08) return "Tự động (16:9)";
            if (Math.Abs(ratio - 9.0 / 16.0) < 0.08) return "Tự động (9:16)";
            if (Math.Abs(ratio - 16.0 / 10.0) < 0.08) return "Tự động (16:10)";
            return "Tự động";
        }
    }

    /// <summary>
    /// Whether the editor's preview player is playing the welcome video, and whether the welcome
    /// screen is showing as the editor's full-screen preview rather than to guests.
    /// </summary>
    private bool _isWelcomeEditorVideoPlaying;
    private bool _isWelcomeFullscreenPreviewMode;

    /// <summary>
    /// The play button depends only on a loaded video URI, not on _welcomeMediaInfo.
    /// </summary>
    public Visibility WelcomeEditorPlayButtonVisibility => _welcomeVideoUri != null ? Visibility.Visible : Visibility.Collapsed;

    public string WelcomeEditorVideoPlayButtonLabel => _isWelcomeEditorVideoPlaying ? "Tạm dừng video" : "Phát thử video";

    public bool IsWelcomeEditorVideoPlaying => _isWelcomeEditorVideoPlaying;

    /// <summary>
    /// Raises the aspect toggles, the auto label and the resolution badge again. Call it after the
    /// chosen aspect or the preview size changes.
    /// </summary>
    public void NotifyAspectButtonStates()
    {
        OnPropertyChanged(nameof(IsAspectAutoSelected));
        OnPropertyChanged(nameof(IsAspect169Selected));
        OnPropertyChanged(nameof(IsAspect916Selected));
        OnPropertyChanged(nameof(IsAspect1610Selected));
        OnPropertyChanged(nameof(AutoMonitorAspectLabel));
        OnPropertyChanged(nameof(ScreenResolutionBadgeText));
    }

    /// <summary>
    /// Toggles the editor preview. When playing, it stops; otherwise it binds the loaded URI,
    /// rewinds to zero and plays. It does nothing when no video is loaded or the player element is
    /// absent.
    /// </summary>
    private void ToggleWelcomeEditorVideo_Click(object sender, RoutedEventArgs e)
    {
        if (_welcomeVideoUri == null || WelcomeEditorVideo == null)
        {
            return;
        }

        if (_isWelcomeEditorVideoPlaying)
        {
            StopWelcomeEditorPreviewVideo();
        }
        else
        {
            // Any exception from binding or starting playback tears the player back down through
            // StopWelcomeEditorPreviewVideo, so the flag and the player agree again.
            try
            {
                WelcomeEditorVideo.Source = _welcomeVideoUri;
                WelcomeEditorVideo.Visibility = Visibility.Visible;
                WelcomeEditorVideo.Position = TimeSpan.Zero;
                WelcomeEditorVideo.Play();
                // The playing flag is set only after Play returns without throwing.
                _isWelcomeEditorVideoPlaying = true;

                OnPropertyChanged(nameof(IsWelcomeEditorVideoPlaying));
                OnPropertyChanged(nameof(WelcomeEditorVideoPlayButtonLabel));
                OnPropertyChanged(nameof(WelcomeEditorVideoPlayButtonLabelShort));
                OnPropertyChanged(nameof(WelcomeEditorVideoBadgeVisibility));

                StatusText = "Đang phát thử video nền trong khung xem trước.";
            }
            catch (Exception ex)
            {
                StopWelcomeEditorPreviewVideo();
                StatusText = "Không phát được video xem trước: " + ex.Message;
            }
        }
    }

    /// <summary>
    /// Can be called any number of times. It clears the flag first, then stops, closes and unbinds
    /// the player and hides it. Import, optimisation and full-screen preview call it first, so the
    /// editor player is not left holding the old media.
    /// </summary>
    public void StopWelcomeEditorPreviewVideo()
    {
        _isWelcomeEditorVideoPlaying = false;
        try
        {
            if (WelcomeEditorVideo != null)
            {
                WelcomeEditorVideo.Stop();
                WelcomeEditorVideo.Close();
                WelcomeEditorVideo.Source = null;
                WelcomeEditorVideo.Visibility = Visibility.Collapsed;
            }
        }
        catch { }

        // Player errors are swallowed above, so these notifications always run.
        OnPropertyChanged(nameof(IsWelcomeEditorVideoPlaying));
        OnPropertyChanged(nameof(WelcomeEditorVideoPlayButtonLabel));
        OnPropertyChanged(nameof(WelcomeEditorVideoPlayButtonLabelShort));
        OnPropertyChanged(nameof(WelcomeEditorVideoBadgeVisibility));
    }

    // --- Fullscreen Preview ---
    private void PreviewWelcomeFullscreen_Click(object sender, RoutedEventArgs e)
    {
        // Order matters here. The editor video is stopped, events saved and media reloaded before
        // the preview flag is set. The flag is then set before the window mode and screen switch,
        // so HandleWelcomeFullscreenPreviewExit can recognise the mode.
        if (SelectedEvent == null)
        {
            return;
        }

        StopWelcomeEditorPreviewVideo();
        SaveEvents();
        LoadWelcomeMedia();

        _isWelcomeFullscreenPreviewMode = true;
        SetWindowMode(true);
        SetActiveScreen(WelcomeScreenKey, false);
        StatusText = "Đang xem thử toàn màn hình chờ (chạm màn hình hoặc nhấn ESC để quay lại cài đặt).";
    }

    /// <summary>
    /// Returns false and changes nothing unless the full-screen preview is active. Otherwise it
    /// clears the flag, restores the window mode, returns to the event admin screen on its first
    /// tab, and returns true to tell the caller the exit was handled.
    /// </summary>
    private bool HandleWelcomeFullscreenPreviewExit()
    {
        if (!_isWelcomeFullscreenPreviewMode)
        {
            return false;
        }

        _isWelcomeFullscreenPreviewMode = false;
        SetWindowMode(false);
        SetActiveScreen(EventAdminScreenKey, false);
        if (EventAdminTabs is not null)
        {
            EventAdminTabs.SelectedIndex = 0;
        }
        StatusText = "Đã thoát chế độ xem thử toàn màn hình.";
        return true;
    }
    // --- Element Editing Resets ---
    private void ResetSelectedWelcomeElement_Click(object sender, RoutedEventArgs e)
    {
        // Sends the shared reset button to the per-element reset for whichever element tag is
        // selected in the preview. With no selection or an unknown tag, it only shows a hint.
        switch (SelectedWelcomeGizmoTag)
        {
            case "Bride":
                ResetWelcomeBride_Click(sender, e);
                break;
            case "Amp":
                ResetWelcomeAmp_Click(sender, e);
                break;
            case "Groom":
                ResetWelcomeGroom_Click(sender, e);
                break;
            case "Date":
                ResetWelcomeDate_Click(sender, e);
                break;
            case "Title":
                ResetWelcomeTitle_Click(sender, e);
                break;
            case "Subtitle":
                ResetWelcomeSubtitle_Click(sender, e);
                break;
            case "Cta":
                ResetWelcomeCta_Click(sender, e);
                break;
            case "Album":
                ResetAlbumPosition_Click(sender, e);
                break;
            case "Lock":
                ResetLockPosition_Click(sender, e);
                break;
            default:
                StatusText = "Hãy chạm vào một thành phần trên khung xem trước để căn giữa.";
                break;
        }
    }

    /// <summary>
    /// When the admin bar is hidden, the lock's opacity is 0.01 on the guest screen, which is
    /// nearly invisible, and 0.16 in the editor so it can still be found there. Otherwise both use
    /// AdminLockOpacityRatio.
    /// </summary>
    public double RuntimeAdminLockOpacityRatio => SelectedEvent?.HideAdminBarOnGuestScreen == true ? 0.01 : AdminLockOpacityRatio;
    public double EditorAdminLockOpacityRatio => SelectedEvent?.HideAdminBarOnGuestScreen == true ? 0.16 : AdminLockOpacityRatio;
    
    public string WelcomeEditorVideoPlayButtonLabelShort => _isWelcomeEditorVideoPlaying ? "Tạm dừng" : "Phát video";

    // --- Idle Return Monitor (Dynamic UI Overlay) ---
    public Visibility IdleCountdownWarningVisibility => (_idleRemainingWarningSeconds > 0 && (_activeScreen == TemplateSelectionScreenKey || _activeScreen == BoothScreenKey)) 
        ? Visibility.Visible
        : Visibility.Collapsed;

    /// <summary>
    /// A non-positive _idleRemainingWarningSeconds means no warning, and the text is then empty.
    /// The warning's visibility also requires the template selection or booth screen.
    /// </summary>
    public string IdleCountdownWarningText => _idleRemainingWarningSeconds > 0 
        ? $"Trở về màn hình chờ sau {_idleRemainingWarningSeconds} giây" 
        : "";

    /// <summary>
    /// A null event counts as 60 seconds, matching the 60 toggle; 0 means off. Any value other than
    /// 0, 30, 60, 90 or 120 leaves every toggle unchecked.
    /// </summary>
    public bool IsIdleTimeoutOff => (SelectedEvent?.IdleReturnSeconds ?? 60) == 0;
    public bool IsIdleTimeout30 => (SelectedEvent?.IdleReturnSeconds ?? 60) == 30;
    public bool IsIdleTimeout60 => (SelectedEvent?.IdleReturnSeconds ?? 60) == 60;
    public bool IsIdleTimeout90 => (SelectedEvent?.IdleReturnSeconds ?? 60) == 90;
    public bool IsIdleTimeout120 => (SelectedEvent?.IdleReturnSeconds ?? 60) == 120;

    public string IdleTimeoutSummaryText
    {
        get
        {
            // Uses the same 60-second fallback as the toggles above.
            int sec = SelectedEvent?.IdleReturnSeconds ?? 60;
            return sec > 0 ? $"Tự động quay về màn chờ sau {sec} giây không chạm" : "Đang tắt tự động quay về màn chờ";
        }
    }

    public void NotifyIdleTimeoutProperties()
    {
        OnPropertyChanged(nameof(IsIdleTimeoutOff));
        OnPropertyChanged(nameof(IsIdleTimeout30));
        OnPropertyChanged(nameof(IsIdleTimeout60));
        OnPropertyChanged(nameof(IsIdleTimeout90));
        OnPropertyChanged(nameof(IsIdleTimeout120));
        OnPropertyChanged(nameof(IdleTimeoutSummaryText));
    }

    /// <summary>
    /// The seconds come from the clicked element's Tag. A missing event, a non-string Tag or a
    /// non-numeric tag is ignored, and nothing is saved.
    /// </summary>
    private void SetIdleReturnSeconds_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedEvent is null || sender is not FrameworkElement element || element.Tag is not string tag)
        {
            return;
        }

        if (int.TryParse(tag, out var seconds))
        {
            SelectedEvent.IdleReturnSeconds = seconds;
            NotifyIdleTimeoutProperties();
            SaveEvents();
            StatusText = seconds == 0 ? "Đã tắt tự động quay về màn hình chờ." : $"Đã đặt tự động quay về màn hình chờ sau {seconds} giây không thao tác.";
        }
    }

    private System.Windows.Threading.DispatcherTimer? _idleReturnTimer;
    
    private void InitIdleReturnMonitor()
    {
        // Runs once. The timer field doubles as the guard, so repeat calls attach no second set of
        // handlers.
        if (_idleReturnTimer != null)
        {
            return;
        }

        // Preview events tunnel from the window before any child control handles the input, so a
        // tap on any control still counts as activity.
        PreviewMouseDown += (_, _) => ResetGuestIdleTimer();
        PreviewTouchDown += (_, _) => ResetGuestIdleTimer();
        PreviewKeyDown += (_, _) => ResetGuestIdleTimer();
        // Mouse moves reset the timer at most every 500 ms. For example, moves at 0, 200 and 600
        // ms reset it only at 0 and 600.
        PreviewMouseMove += (_, _) =>
        {
            var now = DateTime.UtcNow;
            if ((now - _lastMouseMoveResetUtc).TotalMilliseconds >= 500)
            {
                _lastMouseMoveResetUtc = now;
                ResetGuestIdleTimer();
            }
        };

        // Ticks once a second on the UI thread, and each tick is handled by IdleReturnTimer_Tick.
        _idleReturnTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        _idleReturnTimer.Tick += IdleReturnTimer_Tick;
        _idleReturnTimer.Start();
    }

    private void ResetGuestIdleTimer()
    {
        // Records activity as a UTC time. The warning is cleared only when one is showing (-1
        // meaning none), so most calls raise no notifications.
        _lastGuestInteractionUtc = DateTime.UtcNow;
        if (_idleRemainingWarningSeconds != -1)
        {
            _idleRemainingWarningSeconds = -1;
            OnPropertyChanged(nameof(IdleCountdownWarningVisibility));
            OnPropertyChanged(nameof(IdleCountdownWarningText));
        }
    }
}
