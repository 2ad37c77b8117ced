/*
 * Keeps an inspector for the selected welcome-screen text item in step with the fields of
 * SelectedEvent, where each item has its own size, weight, italic, underline, colour and offset
 * fields, chosen by the tag string in ActiveWelcomeTextTag or the selected gizmo tag. Every edit
 * follows the same order: push an undo snapshot while the old values still stand, write the field
 * for that tag, raise change notifications so bindings reread, refresh the gizmo, then request an
 * autosave. The "Bride" and "Wedding" tags always share the bride fields. Nudge, centring and drag
 * move items through GetWelcomeItemOffset and SetWelcomeItemOffset, which only read and write the
 * stored offsets.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shell;
using System.Windows.Threading;
using System.IO.Compression;
using System.Collections.Generic;
using Microsoft.Win32;
using LandaLor.Models;
using LandaLor.Services;
using QRCoder;
using System.Windows.Media.Media3D;

namespace LandaLor;

public partial class MainWindow : Window, INotifyPropertyChanged
{
    /// <summary>
    /// Flipped only by WelcomeToggleSnap_Click; it starts false, so snapping is off until the
    /// operator turns it on.
    /// </summary>
    private bool _welcomeSnapEnabled;
    /// <summary>
    /// Hand mode hides the corner handles so a drag only moves; precision mode scales pointer
    /// movement by a quarter. Both start off and are flipped by their toolbar buttons.
    /// </summary>
    private bool _welcomeHandMode;
    private bool _welcomePrecisionMode;

    public double ActiveWelcomeTextFontSize
    {
        get
        {
            // With no event loaded, or with a tag that matches no case, the size reads as 48.
            if (SelectedEvent == null) return 48;
            return ActiveWelcomeTextTag switch
            {
                "Title" => SelectedEvent.WelcomeTitleFontSize,
                "Subtitle" => SelectedEvent.WelcomeSubtitleFontSize,
                "Bride" or "Wedding" => SelectedEvent.WelcomeBrideFontSize,
                "Amp" => SelectedEvent.WelcomeAmpFontSize,
                "Groom" => SelectedEvent.WelcomeGroomFontSize,
                "Date" => SelectedEvent.WelcomeDateFontSize,
                "Cta" => SelectedEvent.WelcomeCtaFontSize,
                _ => 48,
            };
        }
        set
        {
            if (SelectedEvent == null) return;
            // Rounds and then clamps to 10..320 before comparing, so 47.6 becomes 48 and 400
            // becomes 320; if the stored size already rounds to the same value, nothing is pushed
            // to undo or saved.
            var v = (int)Math.Clamp(Math.Round(value), 10, 320);
            if ((int)Math.Round(ActiveWelcomeTextFontSize) == v) return;
            // The snapshot is taken before the switch so that it holds the old size.
            PushWelcomeUndoSnapshot("Đổi cỡ chữ", true);
            switch (ActiveWelcomeTextTag)
            {
                case "Title": SelectedEvent.WelcomeTitleFontSize = v; break;
                case "Subtitle": SelectedEvent.WelcomeSubtitleFontSize = v; break;
                case "Bride" or "Wedding": SelectedEvent.WelcomeBrideFontSize = v; break;
                case "Amp": SelectedEvent.WelcomeAmpFontSize = v; break;
                case "Groom": SelectedEvent.WelcomeGroomFontSize = v; break;
                case "Date": SelectedEvent.WelcomeDateFontSize = v; break;
                case "Cta": SelectedEvent.WelcomeCtaFontSize = v; break;
            }
            OnPropertyChanged(nameof(ActiveWelcomeTextFontSize));
            // The gizmo box is sized from the text, so it is rebuilt now and queued to refresh
            // again after layout has measured the new size.
            UpdateWelcomeGizmo();
            QueueWelcomeGizmoPostLayoutRefresh();
            RequestAutoSaveEvents();
        }
    }

    public bool ActiveWelcomeTextIsBold
    {
        get
        {
            if (SelectedEvent == null) return false;
            var weight = ActiveWelcomeTextTag switch
            {
                "Title" => SelectedEvent.WelcomeTitleFontWeight,
                "Subtitle" => SelectedEvent.WelcomeSubtitleFontWeight,
                "Bride" or "Wedding" => SelectedEvent.WelcomeBrideFontWeight,
                "Amp" => SelectedEvent.WelcomeAmpFontWeight,
                "Groom" => SelectedEvent.WelcomeGroomFontWeight,
                "Date" => SelectedEvent.WelcomeDateFontWeight,
                "Cta" => SelectedEvent.WelcomeCtaFontWeight,
                _ => "Normal",
            };
            // Any weight at or above SemiBold counts as bold, so a stored "SemiBold" lights the
            // bold button and the next toggle writes "Normal".
            return ResolveFontWeight(weight) >= FontWeights.SemiBold;
        }
    }

    /// <summary>
    /// The &amp;&amp; stops the switch from running when no event is loaded; an unknown tag reads
    /// as not italic.
    /// </summary>
    public bool ActiveWelcomeTextIsItalic =>
        SelectedEvent != null && ActiveWelcomeTextTag switch
        {
            "Title" => SelectedEvent.WelcomeTitleFontItalic,
            "Subtitle" => SelectedEvent.WelcomeSubtitleFontItalic,
            "Bride" or "Wedding" => SelectedEvent.WelcomeBrideFontItalic,
            "Amp" => SelectedEvent.WelcomeAmpFontItalic,
            "Groom" => SelectedEvent.WelcomeGroomFontItalic,
            "Date" => SelectedEvent.WelcomeDateFontItalic,
            "Cta" => SelectedEvent.WelcomeCtaFontItalic,
            _ => false,
        };

    public bool ActiveWelcomeTextIsUnderline =>
        SelectedEvent != null && ActiveWelcomeTextTag switch
        {
            "Title" => SelectedEvent.WelcomeTitleFontUnderline,
            "Subtitle" => SelectedEvent.WelcomeSubtitleFontUnderline,
            "Bride" or "Wedding" => SelectedEvent.WelcomeBrideFontUnderline,
            "Amp" => SelectedEvent.WelcomeAmpFontUnderline,
            "Groom" => SelectedEvent.WelcomeGroomFontUnderline,
            "Date" => SelectedEvent.WelcomeDateFontUnderline,
            "Cta" => SelectedEvent.WelcomeCtaFontUnderline,
            _ => false,
        };

    /// <summary>
    /// These brushes are computed from the style flags and raise no change event of their own;
    /// NotifyActiveWelcomeInspectorProperties raises one for each so the buttons repaint.
    /// </summary>
    public Brush WelcomeBoldBtnBg => ActiveWelcomeTextIsBold ? WelcomeActiveBgBrush : WelcomeToggleIdleBgBrush;
    public Brush WelcomeBoldBtnFg => ActiveWelcomeTextIsBold ? WelcomeActiveFgBrush : WelcomeIdleFgBrush;
    public Brush WelcomeBoldBtnBorder => ActiveWelcomeTextIsBold ? WelcomeActiveBgBrush : WelcomeToggleIdleBorderBrush;

    public Brush WelcomeItalicBtnBg => ActiveWelcomeTextIsItalic ? WelcomeActiveBgBrush : WelcomeToggleIdleBgBrush;
    public Brush WelcomeItalicBtnFg => ActiveWelcomeTextIsItalic ? WelcomeActiveFgBrush : WelcomeIdleFgBrush;
    public Brush WelcomeItalicBtnBorder => ActiveWelcomeTextIsItalic ? WelcomeActiveBgBrush : WelcomeToggleIdleBorderBrush;

    public Brush WelcomeUnderlineBtnBg => ActiveWelcomeTextIsUnderline ? WelcomeActiveBgBrush : WelcomeToggleIdleBgBrush;
    public Brush WelcomeUnderlineBtnFg => ActiveWelcomeTextIsUnderline ? WelcomeActiveFgBrush : WelcomeIdleFgBrush;
    public Brush WelcomeUnderlineBtnBorder => ActiveWelcomeTextIsUnderline ? WelcomeActiveBgBrush : WelcomeToggleIdleBorderBrush;

    public string ActiveWelcomeTextColorHex
    {
        // Returns the stored string as it is, with white as the fallback when there is no event or
        // the tag is unknown.
        get => SelectedEvent == null ? "#FFFFFF" : ActiveWelcomeTextTag switch
        {
            "Title" => SelectedEvent.WelcomeTitleColor,
            "Subtitle" => SelectedEvent.WelcomeSubtitleColor,
            "Bride" or "Wedding" => SelectedEvent.WelcomeBrideColor,
            "Amp" => SelectedEvent.WelcomeAmpColor,
            "Groom" => SelectedEvent.WelcomeGroomColor,
            "Date" => SelectedEvent.WelcomeDateColor,
            "Cta" => SelectedEvent.WelcomeCtaColor,
            _ => "#FFFFFF",
        };
        set
        {
            // Blank input is ignored, and the value is trimmed but not parsed here, so the string
            // is stored in the form it was given.
            if (SelectedEvent == null || string.IsNullOrWhiteSpace(value)) return;
            var next = value.Trim();
            // The comparison ignores case, so setting "#ffffff" over a stored "#FFFFFF" is a no-op
            // with no undo entry.
            if (string.Equals(ActiveWelcomeTextColorHex, next, StringComparison.OrdinalIgnoreCase)) return;
            PushWelcomeUndoSnapshot("Đổi màu chữ", false);
            switch (ActiveWelcomeTextTag)
            {
                case "Title": SelectedEvent.WelcomeTitleColor = next; break;
                case "Subtitle": SelectedEvent.WelcomeSubtitleColor = next; break;
                case "Bride" or "Wedding": SelectedEvent.WelcomeBrideColor = next; break;
                case "Amp": SelectedEvent.WelcomeAmpColor = next; break;
                case "Groom": SelectedEvent.WelcomeGroomColor = next; break;
                case "Date": SelectedEvent.WelcomeDateColor = next; break;
                case "Cta": SelectedEvent.WelcomeCtaColor = next; break;
            }
            NotifyWelcomeTextProperties();
            NotifyActiveWelcomeInspectorProperties();
            RequestAutoSaveEvents();
        }
    }

    /// <summary>
    /// Unlike the hex property, this does not check SelectedEvent; it reads the per-item brush
    /// properties, and anything other than a known tag gets white.
    /// </summary>
    public Brush ActiveWelcomeTextColorBrush => ActiveWelcomeTextTag switch
    {
        "Title" => WelcomeTitleBrush,
        "Subtitle" => WelcomeSubtitleBrush,
        "Bride" or "Wedding" => WelcomeBrideBrush,
        "Amp" => WelcomeAmpBrush,
        "Groom" => WelcomeGroomBrush,
        "Date" => WelcomeDateBrush,
        "Cta" => WelcomeCtaBrush,
        _ => Brushes.White,
    };

    /// <summary>
    /// Raises a change event for every binding in the inspector, including the derived button
    /// brushes; a new inspector property needs a line here, or it shows stale values after
    /// selection or style changes.
    /// </summary>
    public void NotifyActiveWelcomeInspectorProperties()
    {
        OnPropertyChanged(nameof(IsWelcomeTextItemSelected));
        OnPropertyChanged(nameof(ActiveWelcomeTextTitle));
        OnPropertyChanged(nameof(ActiveWelcomeTextInputLabel));
        OnPropertyChanged(nameof(ActiveWelcomeTextVisible));
        OnPropertyChanged(nameof(ActiveWelcomeTextContent));
        OnPropertyChanged(nameof(ActiveWelcomeTextFontFamily));
        OnPropertyChanged(nameof(ActiveWelcomeTextFontSize));
        OnPropertyChanged(nameof(ActiveWelcomeTextIsBold));
        OnPropertyChanged(nameof(ActiveWelcomeTextIsItalic));
        OnPropertyChanged(nameof(ActiveWelcomeTextIsUnderline));
        OnPropertyChanged(nameof(WelcomeBoldBtnBg));
        OnPropertyChanged(nameof(WelcomeBoldBtnFg));
        OnPropertyChanged(nameof(WelcomeBoldBtnBorder));
        OnPropertyChanged(nameof(WelcomeItalicBtnBg));
        OnPropertyChanged(nameof(WelcomeItalicBtnFg));
        OnPropertyChanged(nameof(WelcomeItalicBtnBorder));
        OnPropertyChanged(nameof(WelcomeUnderlineBtnBg));
        OnPropertyChanged(nameof(WelcomeUnderlineBtnFg));
        OnPropertyChanged(nameof(WelcomeUnderlineBtnBorder));
        OnPropertyChanged(nameof(ActiveWelcomeTextColorHex));
        OnPropertyChanged(nameof(ActiveWelcomeTextColorBrush));
    }

    private void RefreshWelcomeSystemFonts_Click(object sender, RoutedEventArgs e)
    {
        // The cache is cleared first so that InitializeAvailableFonts rebuilds from a fresh scan,
        // and the filtered list is rebuilt after it; the count in the status text is read last,
        // once the list is refilled.
        AppFontCatalog.InvalidateCache(alsoTextMeasurementFallback: true);
        InitializeAvailableFonts();
        RebuildWelcomeFilteredFonts();
        StatusText = $"Đã quét lại danh sách font ({_welcomeAvailableFonts.Count} phông Studio & Windows).";
    }

    private void WelcomeToggleBold_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedEvent == null) return;
        // Pushed before the current weight is read, so undo restores the weight as it was before
        // the toggle.
        PushWelcomeUndoSnapshot("Đổi chữ đậm", false);
        // The toggle writes only the two strings "Normal" and "Bold", so any other stored weight
        // is replaced by one of them.
        var nextWeight = ActiveWelcomeTextIsBold ? "Normal" : "Bold";
        switch (ActiveWelcomeTextTag)
        {
            case "Title": SelectedEvent.WelcomeTitleFontWeight = nextWeight; break;
            case "Subtitle": SelectedEvent.WelcomeSubtitleFontWeight = nextWeight; break;
            case "Bride" or "Wedding": SelectedEvent.WelcomeBrideFontWeight = nextWeight; break;
            case "Amp": SelectedEvent.WelcomeAmpFontWeight = nextWeight; break;
            case "Groom": SelectedEvent.WelcomeGroomFontWeight = nextWeight; break;
            case "Date": SelectedEvent.WelcomeDateFontWeight = nextWeight; break;
            case "Cta": SelectedEvent.WelcomeCtaFontWeight = nextWeight; break;
        }
        // A weight change can alter the text width, so the gizmo is rebuilt and queued for a
        // refresh after layout, like a size change.
        NotifyWelcomeTextProperties();
        NotifyActiveWelcomeInspectorProperties();
        UpdateWelcomeGizmo();
        QueueWelcomeGizmoPostLayoutRefresh();
        RequestAutoSaveEvents();
    }

    private void WelcomeToggleItalic_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedEvent == null) return;
        PushWelcomeUndoSnapshot("Đổi chữ nghiêng", false);
        var nextItalic = !ActiveWelcomeTextIsItalic;
        switch (ActiveWelcomeTextTag)
        {
            case "Title": SelectedEvent.WelcomeTitleFontItalic = nextItalic; break;
            case "Subtitle": SelectedEvent.WelcomeSubtitleFontItalic = nextItalic; break;
            case "Bride" or "Wedding": SelectedEvent.WelcomeBrideFontItalic = nextItalic; break;
            case "Amp": SelectedEvent.WelcomeAmpFontItalic = nextItalic; break;
            case "Groom": SelectedEvent.WelcomeGroomFontItalic = nextItalic; break;
            case "Date": SelectedEvent.WelcomeDateFontItalic = nextItalic; break;
            case "Cta": SelectedEvent.WelcomeCtaFontItalic = nextItalic; break;
        }
        // Italic raises the font style notifications where bold raises the general text ones; both
        // then raise the inspector set.
        NotifyWelcomeFontStyleProperties();
        NotifyActiveWelcomeInspectorProperties();
        UpdateWelcomeGizmo();
        QueueWelcomeGizmoPostLayoutRefresh();
        RequestAutoSaveEvents();
    }

    private void WelcomeToggleUnderline_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedEvent == null) return;
        PushWelcomeUndoSnapshot("Đổi gạch chân", false);
        var nextUnderline = !ActiveWelcomeTextIsUnderline;
        switch (ActiveWelcomeTextTag)
        {
            case "Title": SelectedEvent.WelcomeTitleFontUnderline = nextUnderline; break;
            case "Subtitle": SelectedEvent.WelcomeSubtitleFontUnderline = nextUnderline; break;
            case "Bride" or "Wedding": SelectedEvent.WelcomeBrideFontUnderline = nextUnderline; break;
            case "Amp": SelectedEvent.WelcomeAmpFontUnderline = nextUnderline; break;
            case "Groom": SelectedEvent.WelcomeGroomFontUnderline = nextUnderline; break;
            case "Date": SelectedEvent.WelcomeDateFontUnderline = nextUnderline; break;
            case "Cta": SelectedEvent.WelcomeCtaFontUnderline = nextUnderline; break;
        }
        // Underline raises only the inspector set before the gizmo refresh and autosave.
        NotifyActiveWelcomeInspectorProperties();
        UpdateWelcomeGizmo();
        QueueWelcomeGizmoPostLayoutRefresh();
        RequestAutoSaveEvents();
    }

    private void SetActiveWelcomeTextColor_Click(object sender, RoutedEventArgs e)
    {
        // The colour swatch carries its hex string in Tag; going through the property setter gives
        // the blank check, the no-op check, the undo entry and the autosave.
        if (sender is FrameworkElement fe && fe.Tag is string hex)
            ActiveWelcomeTextColorHex = hex;
    }

    private void PickActiveWelcomeTextColor_Click(object sender, RoutedEventArgs e)
    {
        // Hands off to the picker for the item's tag; an unknown tag opens no picker.
        switch (ActiveWelcomeTextTag)
        {
            case "Title": PickWelcomeTitleColor_Click(sender, e); break;
            case "Subtitle": PickWelcomeSubtitleColor_Click(sender, e); break;
            case "Bride" or "Wedding": PickWelcomeBrideColor_Click(sender, e); break;
            case "Amp": PickWelcomeAmpColor_Click(sender, e); break;
            case "Groom": PickWelcomeGroomColor_Click(sender, e); break;
            case "Date": PickWelcomeDateColor_Click(sender, e); break;
            case "Cta": PickWelcomeCtaColor_Click(sender, e); break;
        }
        // Raised afterwards so the inspector's hex and swatch reread whatever the picker stored.
        NotifyActiveWelcomeInspectorProperties();
    }

    private void ResetActiveWelcomeText_Click(object sender, RoutedEventArgs e)
    {
        // Resetting only centres the item horizontally; size, style, colour and Y offset are kept.
        WelcomeCenterSelectedH_Click(sender, e);
    }

    private void WelcomeFontSize_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Does nothing unless a text item is selected, and then the event is left unhandled so the
        // wheel still scrolls.
        if (SelectedEvent == null || !IsWelcomeTextItemSelected) return;
        // Each wheel event changes the size by 2 points whatever the size of Delta. Example: 318
        // up gives 320; 320 up clamps to 320 and the setter treats it as a no-op.
        var delta = e.Delta > 0 ? 2 : -2;
        ActiveWelcomeTextFontSize = Math.Clamp(ActiveWelcomeTextFontSize + delta, 10, 320);
        // Marking the event handled stops the enclosing scroll viewer from also scrolling.
        e.Handled = true;
    }

    private void WelcomeToggleHandMode_Click(object sender, RoutedEventArgs e)
    {
        // Only the flag changes here; the toolbar notification and the gizmo rebuild pick it up.
        _welcomeHandMode = !_welcomeHandMode;
        NotifyWelcomeToolbarProperties();
        UpdateWelcomeGizmo(); // Rebuild visuals (e.g. hide tiny resize handles if in hand mode)
        StatusText = _welcomeHandMode
            ? "Bật chế độ Bàn tay: chỉ kéo di chuyển mượt mà (tạm ẩn chấm góc tránh đổi cỡ nhầm)."
            : "Tắt chế độ Bàn tay: hiện lại 4 chấm góc để kéo thay đổi kích thước.";
    }

    private void WelcomeToggleSnap_Click(object sender, RoutedEventArgs e)
    {
        _welcomeSnapEnabled = !_welcomeSnapEnabled;
        // Guides left on screen after snapping is turned off would be stale, so they are cleared
        // at once.
        if (!_welcomeSnapEnabled)
            ClearWelcomeSnapLines();
        NotifyWelcomeToolbarProperties();
        StatusText = _welcomeSnapEnabled
            ? "Đã bật nam châm căn lề thông minh cho Màn hình chờ."
            : "Đã tắt nam châm căn lề — di chuyển tự do từng pixel.";
    }

    private void WelcomeTogglePrecision_Click(object sender, RoutedEventArgs e)
    {
        // This handler only flips the flag and refreshes the toolbar and status text.
        _welcomePrecisionMode = !_welcomePrecisionMode;
        NotifyWelcomeToolbarProperties();
        StatusText = _welcomePrecisionMode
            ? "Bật chế độ Chỉnh mịn 0.25x: kéo siêu chậm chuẩn từng pixel."
            : "Trở về tốc độ kéo bình thường 1x.";
    }

    private void WelcomeNudge_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag gives the direction: "L", "R", "U" or "D".
        if (SelectedEvent == null || sender is not FrameworkElement fe || fe.Tag is not string dir)
            return;
        // The field is used when set, and the SelectedWelcomeGizmoTag property is the fallback;
        // with neither, there is nothing to move.
        var tag = string.IsNullOrEmpty(_selectedWelcomeGizmoTag) ? SelectedWelcomeGizmoTag : _selectedWelcomeGizmoTag;
        if (string.IsNullOrEmpty(tag)) return;

        // Keep Editor focus synced
        if (_selectedWelcomeGizmoTag != tag)
            SelectedWelcomeGizmoTag = tag;

        // Shift moves 10 units and a plain click moves 1. Example: offset (5, -3) with Shift and
        // "L" gives (-5, -3).
        var step = (Keyboard.Modifiers & ModifierKeys.Shift) != 0 ? 10 : 1;
        // A Tag outside the four letters gives dx = dy = 0, so the offset stays the same but an
        // undo entry and an autosave still happen.
        int dx = dir == "L" ? -step : dir == "R" ? step : 0;
        int dy = dir == "U" ? -step : dir == "D" ? step : 0;

        PushWelcomeUndoSnapshot("Nhích vị trí", true);

        // Nudges add to the stored offsets and do no clamping, so an item can be pushed past the
        // canvas edge.
        GetWelcomeItemOffset(tag, out var oldX, out var oldY);
        int nx = oldX + dx, ny = oldY + dy;
        SetWelcomeItemOffset(tag, nx, ny);
        UpdateWelcomeGizmo();
        // The HUD shows the new stored offsets, not screen pixels.
        ShowWelcomeGizmoHudForBox($"X: {nx} · Y: {ny}", true);
        RequestAutoSaveEvents();
    }

    private void WelcomeCenterSelectedH_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedEvent == null) return;
        // The tag is resolved the same way as in WelcomeNudge_Click.
        var tag = string.IsNullOrEmpty(_selectedWelcomeGizmoTag) ? SelectedWelcomeGizmoTag : _selectedWelcomeGizmoTag;
        if (string.IsNullOrEmpty(tag)) return;

        // Keep Editor focus synced
        if (_selectedWelcomeGizmoTag != tag)
            SelectedWelcomeGizmoTag = tag;

        PushWelcomeUndoSnapshot("Căn giữa ngang", false);

        GetWelcomeItemOffset(tag, out var ox, out var oy);
        // Album and Lock are measured on screen; the text items are centred by setting the X
        // offset to zero.
        if (tag is "Album" or "Lock")
        {
            var element = GetWelcomeElementByTag(tag);
            // Needs the element and a canvas with a set width; otherwise Album or Lock is left in
            // place, though the HUD, the autosave and the status message still follow.
            if (element != null && WelcomeGizmoCanvas != null && WelcomeGizmoCanvas.Width > 0)
            {
                // Layout is forced so that ActualWidth and TranslatePoint reflect the current
                // offsets and not the values from before the last change.
                WelcomeEditorGrid?.UpdateLayout();
                var currentCenter = element.TranslatePoint(new Point(element.ActualWidth / 2, element.ActualHeight / 2), WelcomeGizmoCanvas);
                // Distance from the element's centre to the canvas mid-line, in canvas units.
                // Example: canvas width 1080 with the centre at 600 gives diffX = -60, so the
                // offset moves 60 left.
                var diffX = (int)Math.Round((WelcomeGizmoCanvas.Width / 2) - currentCenter.X);
                // The offset is read again after the forced layout, and the Y read at the start is
                // kept.
                GetWelcomeItemOffset(tag, out var curOffX, out var curOffY);
                SetWelcomeItemOffset(tag, curOffX + diffX, oy);
            }
        }
        else
        {
            SetWelcomeItemOffset(tag, 0, oy);
        }
        UpdateWelcomeGizmo();
        ShowWelcomeGizmoHudForBox("Căn giữa · X: 0", true);
        RequestAutoSaveEvents();
        StatusText = "Đã căn giữa ngang đúng tâm màn hình chờ.";
    }

    private void WelcomeGizmoBody_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // Mouse events raised for a stylus, and any mouse event while a touch drag owns the gizmo,
        // are ignored so that two inputs cannot drive one drag.
        if (e.StylusDevice != null || _welcomeTouchId != null) return;
        // A drag starts only when an item is already selected; a press on an empty body does
        // nothing.
        if (string.IsNullOrEmpty(_selectedWelcomeGizmoTag) || SelectedEvent == null) return;

        _gizmoDragMode = GizmoDragMode.Move;
        // The start point is taken relative to WelcomeEditorGrid, the same element that captures
        // the mouse below.
        _dragStartMousePos = e.GetPosition(WelcomeEditorGrid);

        // --- Ghi lại điểm bắt đầu + phân vùng DEAD ZONE cho trạng thái Màn hình chờ ---
        _welcomeMouseDownScreenPos = e.GetPosition(this);
        // These flags are reset on every press so that each drag starts inside the dead zone with
        // no undo entry pushed yet.
        _welcomeMouseExceededDeadZone = false;
        _welcomeDragPushedUndo = false;

        // Ghi nhận vị trí ban đầu để so sánh
        CaptureWelcomeMoveStart(_selectedWelcomeGizmoTag!);

        // Khởi tạo Snap context
        BeginWelcomeSnapDrag();

        // Capture keeps move and release events arriving while the pointer leaves the grid;
        // e.Handled stops parent elements from also handling the press.
        WelcomeEditorGrid.CaptureMouse();
        e.Handled = true;
    }

    private FrameworkElement? GetWelcomeElementByTag(string tag)
    {
        // Also covers "Lock" and "Album", which the style properties do not; an unknown tag gives
        // null.
        return tag switch
        {
            "Title" => WelcomeEditorTitleItem,
            "Subtitle" => WelcomeEditorSubtitleItem,
            "Bride" or "Wedding" => WelcomeEditorBrideItem,
            "Amp" => WelcomeEditorAmpItem,
            "Groom" => WelcomeEditorGroomItem,
            "Date" => WelcomeEditorDateItem,
            "Cta" => WelcomeEditorCtaItem,
            "Lock" => WelcomeEditorLockItem,
            "Album" => WelcomeEditorAlbumItem,
            _ => null
        };
    }

    // ---------------------------------------------------------------
    // Liệt kê các phần tử đang hiển thị trên Màn hình chờ kèm thẻ của chúng.
    // ---------------------------------------------------------------
    private IEnumerable<(string Tag, FrameworkElement Element)> EnumerateVisibleWelcomeElements()
    {
        // Order here is the order of enumeration; "Wedding" is not listed because it maps to the
        // same element as "Bride".
        var candidates = new (string Tag, FrameworkElement? El)[]
        {
            ("Title", WelcomeEditorTitleItem),
            ("Subtitle", WelcomeEditorSubtitleItem),
            ("Bride", WelcomeEditorBrideItem),
            ("Amp", WelcomeEditorAmpItem),
            ("Groom", WelcomeEditorGroomItem),
            ("Date", WelcomeEditorDateItem),
            ("Cta", WelcomeEditorCtaItem),
            ("Album", WelcomeEditorAlbumItem),
            ("Lock", WelcomeEditorLockItem),
        };
        // The iterator is lazy, so visibility and size are read when the caller enumerates and not
        // when the method is called.
        foreach (var c in candidates)
        {
            if (c.El == null) continue;
            if (c.El.Visibility != Visibility.Visible) continue;
            // Bỏ qua khối chưa có kích thước
            if (c.El.ActualWidth <= 1 || c.El.ActualHeight <= 1) continue;
            yield return (c.Tag, c.El);
        }
    }

    // ---------------------------------------------------------------
    // Đọc/ghi offset của từng phần tử trên Màn hình chờ.
    // ---------------------------------------------------------------
    private void GetWelcomeItemOffset(string tag, out int x, out int y)
    {
        // Both outputs are zeroed first, so no event or an unknown tag reads as offset (0, 0).
        x = 0; y = 0;
        if (SelectedEvent == null) return;
        switch (tag)
        {
            case "Title": x = SelectedEvent.WelcomeTitleOffsetX; y = SelectedEvent.WelcomeTitleOffsetY; break;
            case "Subtitle": x = SelectedEvent.WelcomeSubtitleOffsetX; y = SelectedEvent.WelcomeSubtitleOffsetY; break;
            case "Bride" or "Wedding": x = SelectedEvent.WelcomeBrideOffsetX; y = SelectedEvent.WelcomeBrideOffsetY; break;
            case "Amp": x = SelectedEvent.WelcomeAmpOffsetX; y = SelectedEvent.WelcomeAmpOffsetY; break;
            case "Groom": x = SelectedEvent.WelcomeGroomOffsetX; y = SelectedEvent.WelcomeGroomOffsetY; break;
            case "Date": x = SelectedEvent.WelcomeDateOffsetX; y = SelectedEvent.WelcomeDateOffsetY; break;
            case "Cta": x = SelectedEvent.WelcomeCtaOffsetX; y = SelectedEvent.WelcomeCtaOffsetY; break;
            // "Lock" maps to the AdminLock fields instead of a Welcome-prefixed pair.
            case "Lock": x = SelectedEvent.AdminLockOffsetX; y = SelectedEvent.AdminLockOffsetY; break;
            case "Album": x = SelectedEvent.WelcomeRecentAlbumOffsetX; y = SelectedEvent.WelcomeRecentAlbumOffsetY; break;
        }
    }

    /// <summary>
    /// Writes both axes together with no clamping, notification, undo entry or save; callers push
    /// undo first and then refresh the gizmo and autosave themselves.
    /// </summary>
    private void SetWelcomeItemOffset(string tag, int x, int y)
    {
        // With no event loaded, or with an unknown tag, nothing is written.
        if (SelectedEvent == null) return;
        switch (tag)
        {
            case "Title": SelectedEvent.WelcomeTitleOffsetX = x; SelectedEvent.WelcomeTitleOffsetY = y; break;
            case "Subtitle": SelectedEvent.WelcomeSubtitleOffsetX = x; SelectedEvent.WelcomeSubtitleOffsetY = y; break;
            case "Bride" or "Wedding": SelectedEvent.WelcomeBrideOffsetX = x; SelectedEvent.WelcomeBrideOffsetY = y; break;
            case "Amp": SelectedEvent.WelcomeAmpOffsetX = x; SelectedEvent.WelcomeAmpOffsetY = y; break;
            case "Groom": SelectedEvent.WelcomeGroomOffsetX = x; SelectedEvent.WelcomeGroomOffsetY = y; break;
            case "Date": SelectedEvent.WelcomeDateOffsetX = x; SelectedEvent.WelcomeDateOffsetY = y; break;
            case "Cta": SelectedEvent.WelcomeCtaOffsetX = x; SelectedEvent.WelcomeCtaOffsetY = y; break;
            case "Lock": SelectedEvent.AdminLockOffsetX = x; SelectedEvent.AdminLockOffsetY = y; break;
            case "Album": SelectedEvent.WelcomeRecentAlbumOffsetX = x; SelectedEvent.WelcomeRecentAlbumOffsetY = y; break;
        }
    }
}
