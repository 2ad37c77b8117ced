/*
 * Code-behind for the layout editor view, one part of a larger partial class that also holds the
 * state fields and the shared members used here (_design, EventLayouts and the two layout events).
 * Two tab setters each show one panel of a pair and restyle both header buttons with the static
 * brushes. Fonts flow through InitializeTextFontList into ApplyTextFontFilter. That path is
 * re-entered by the search box, the font manager's callback and the refresh button, and each time
 * the selected text item's font is kept visible. Renaming runs from BtnRenameLayout_Click through
 * CommitLayoutRename, which writes the name into _design and the matching event entry, raises one
 * save event and always ends in CancelLayoutRename to restore the title pill.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using System.Printing;
using System.Windows.Shapes;
using LandaLor.Models;
using LandaLor.Services;
using LandaLor.Controls;
using LandaLor.Views;
using System.Security.Cryptography;
using System.Windows.Threading;
using LandaLor.Components;

namespace LandaLor.Views
{
    public partial class PhotoLayoutEditorView : System.Windows.Controls.UserControl
    {
        // --- TOAST NOTIFICATION STATE ---
        private System.Threading.CancellationTokenSource _toastCts;

        // --- MAGNETIC SNAP & CORNER-SNAP CONSTANTS ---
        private const double CornerSnapMargin = 20.0;

        // --- PRECISION MODE & MOUSE FORCE-LOCK STATE ---
        private bool _isPrecisionDragMode = false;
        private bool _touchForceLockAspect = false;

        // --- TOUCH CONTROLS STATE ---
        private int? _touchDragId = null;
        private bool _isTouchDraggingItem = false;
        private bool _isTouchPanningViewport = false;
        private bool _touchDragExceededDeadZone = false;
        private System.Windows.Point _touchDragDownCanvasPos;
        private System.Windows.Point _touchDragDownViewportPos;
        private System.Windows.Point _touchPanStartViewportPos;
        private double _touchPanStartHOffset;
        private double _touchPanStartVOffset;
        private TouchScrollLockScope _canvasTouchScrollLock;

        // Two-finger pinch-to-zoom
        private bool _isPinchZooming = false;
        private double _pinchStartDistance = 0;
        private double _pinchStartZoom = 1.0;
        private System.Windows.Point _pinchStartCenterViewport;
        private double _pinchStartHOffset = 0;
        private double _pinchStartVOffset = 0;

        // --- KHỞI TẠO (INITIALIZATION ENHANCEMENTS) ---
        private int _framePrinterIndex = 1;

        // --- STATE VARIABLES ---
        private LandaLor.Models.TemplateItemModel _selectedItem;
        private System.Windows.FrameworkElement _selectedVisual;
        private LumaResizingAdorner _currentAdorner;

        // Dragging state
        private System.Windows.Point _dragStartMousePos;
        private double _dragStartItemX;
        private double _dragStartItemY;
        private bool _isDraggingElement = false;
        private bool _hasMovedDuringDrag = false;

        // Công cụ Kéo Khung Nền (Pan Tool)
        private bool _isPanMode = false;
        private bool _isSpacePanHeld = false;
        private bool _isPanningViewport = false;
        private System.Windows.Point _panStartPoint;
        private double _panStartHOffset;
        private double _panStartVOffset;

        // --- I/O INTERCEPTION GUARDS ---
        private bool _isUpdatingUi = false;
        // --- UNDO / REDO & EYEDROPPER PUNCH TOOL ---
        private bool _isEyedropperPunchMode = false;
        private System.Collections.Generic.List<TemplateItemModel> _slotsBackupBeforePunch;
        private string _originalFramePath;
        private const int MaxUndoSteps = 50;
        private bool _isViewInitialized = false;
        private EventDefinition _currentEvent;
        private string _currentTemplateId;

        // Active Tab Glassmorphism brushes
        static readonly SolidColorBrush ActiveTabBg = new SolidColorBrush(Color.FromArgb(40, 255, 215, 0));
        /// <summary>
        /// The foreground and border use the same RGB as ActiveTabBg but at full alpha; the
        /// background's alpha of 40 out of 255 leaves it only about 16% opaque, a faint tint under
        /// the bright label.
        /// </summary>
        static readonly SolidColorBrush ActiveTabFg = new SolidColorBrush(Color.FromRgb(255, 215, 0));
        static readonly SolidColorBrush ActiveTabBorder = new SolidColorBrush(Color.FromRgb(255, 215, 0));
        // Active segmented toggle background — warm glow over obsidian
        static readonly SolidColorBrush ActiveObsidianBg = new SolidColorBrush(Color.FromArgb(255, 45, 40, 55));
        // Dimmed foreground for INACTIVE segmented-toggle labels
        static readonly SolidColorBrush InactiveTabFg = new SolidColorBrush(Color.FromRgb(161, 161, 170));
        // Magnetic snap guide colors
        static readonly SolidColorBrush SnapGuideBrush = new SolidColorBrush(Color.FromRgb(255, 215, 0));
        /// <summary>
        /// An alpha of 220 out of 255 makes this brush and the badge text about 86% opaque, a
        /// little softer than the fully opaque SnapGuideBrush of the same hue.
        /// </summary>
        static readonly SolidColorBrush CanvasBorderSnapBrush = new SolidColorBrush(Color.FromArgb(220, 255, 215, 0));
        static readonly SolidColorBrush SnapBadgeTextBrush = new SolidColorBrush(Color.FromArgb(220, 255, 215, 0));
        static readonly System.Windows.Media.DoubleCollection SnapGuideDash = new System.Windows.Media.DoubleCollection { 4, 4 };

        /// <summary>
        /// Static, so one value is shared by every instance of this view for the life of the
        /// process rather than held per editor.
        /// </summary>
        static CopiedBackgroundClipboard _copiedBackgroundClipboard;
        private double? _snapDragOriginX;
        private double? _snapDragOriginY;
        private bool _snapLeftOriginX;
        private bool _snapLeftOriginY;

        /// <summary>
        /// Both tab handlers go through one setter with a flag, so the panel and both buttons are
        /// always restyled together and can never disagree.
        /// </summary>
        private void LeftTabElements_Click(object sender, RoutedEventArgs e) => SetLeftTab(false);
        private void LeftTabPage_Click(object sender, RoutedEventArgs e) => SetLeftTab(true);

        /// <summary>
        /// Exactly one of the two left panels ends visible. For example, isPageTab true shows
        /// PanelLeftPage, collapses PanelLeftElements, gives BtnLeftTabPage the gold background,
        /// border and text, and turns the elements button transparent with the dimmed InactiveTabFg
        /// label.
        /// </summary>
        private void SetLeftTab(bool isPageTab)
        {
            if (PanelLeftElements != null) PanelLeftElements.Visibility = isPageTab ? Visibility.Collapsed : Visibility.Visible;
            if (PanelLeftPage != null) PanelLeftPage.Visibility = isPageTab ? Visibility.Visible : Visibility.Collapsed;

            if (BtnLeftTabElements != null)
            {
                BtnLeftTabElements.Background = isPageTab ? System.Windows.Media.Brushes.Transparent : ActiveTabBg;
                BtnLeftTabElements.BorderBrush = isPageTab ? System.Windows.Media.Brushes.Transparent : ActiveTabBorder;
                BtnLeftTabElements.Foreground = isPageTab ? InactiveTabFg : ActiveTabFg;
            }
            if (BtnLeftTabPage != null)
            {
                BtnLeftTabPage.Background = isPageTab ? ActiveTabBg : System.Windows.Media.Brushes.Transparent;
                BtnLeftTabPage.BorderBrush = isPageTab ? ActiveTabBorder : System.Windows.Media.Brushes.Transparent;
                BtnLeftTabPage.Foreground = isPageTab ? ActiveTabFg : InactiveTabFg;
            }
        }

        private void RightTabProps_Click(object sender, RoutedEventArgs e) => SetRightTab(false);
        private void RightTabLayers_Click(object sender, RoutedEventArgs e) => SetRightTab(true);

        /// <summary>
        /// Mirrors SetLeftTab for the right column: false shows the properties panel and highlights
        /// its button, true shows the layers grid instead.
        /// </summary>
        private void SetRightTab(bool isLayersTab)
        {
            if (PanelRightProps != null) PanelRightProps.Visibility = isLayersTab ? Visibility.Collapsed : Visibility.Visible;
            if (PanelRightLayers != null) PanelRightLayers.Visibility = isLayersTab ? Visibility.Visible : Visibility.Collapsed;

            if (BtnRightTabProps != null)
            {
                BtnRightTabProps.Background = isLayersTab ? System.Windows.Media.Brushes.Transparent : ActiveTabBg;
                BtnRightTabProps.BorderBrush = isLayersTab ? System.Windows.Media.Brushes.Transparent : ActiveTabBorder;
                BtnRightTabProps.Foreground = isLayersTab ? InactiveTabFg : ActiveTabFg;
            }
            if (BtnRightTabLayers != null)
            {
                BtnRightTabLayers.Background = isLayersTab ? ActiveTabBg : System.Windows.Media.Brushes.Transparent;
                BtnRightTabLayers.BorderBrush = isLayersTab ? ActiveTabBorder : System.Windows.Media.Brushes.Transparent;
                BtnRightTabLayers.Foreground = isLayersTab ? ActiveTabFg : InactiveTabFg;
            }
        }

        /// <summary>
        /// Seeds both the combo box and _design.PaperSize with the same entry, so the picker and
        /// the design agree from the start. Without the combo box, neither is touched.
        /// </summary>
        private void InitializePaperSizes()
        {
            if (CmbPaperSize == null) return;
            CmbPaperSize.ItemsSource = PaperSizeDefinition.AllSizes;

            // 4x6 is the realistic default for most studios
            var matchKo = PaperSizeDefinition.AllSizes.FirstOrDefault(p => p.Name == "4 x 6");
            // The name match is exact and case-sensitive, spaces included. If nothing is called "4
            // x 6", the first defined size is used, and First throws if AllSizes is empty.
            var def = matchKo ?? PaperSizeDefinition.AllSizes.First();
            CmbPaperSize.SelectedItem = def;
            _design.PaperSize = def;
        }

        /// <summary>
        /// Chooses the font to keep selected before reloading: the selected item's font when a text
        /// item is selected, otherwise whatever the combo box currently shows. It then reloads the
        /// full list and reapplies the current search text, so an active filter survives the
        /// reload.
        /// </summary>
        private void InitializeTextFontList(bool forceRefresh = false)
        {
            if (CmbTextFont == null) return;

            string currentFontFamily = _selectedItem?.Type == TemplateElementType.Text
                ? _selectedItem.FontFamily
                : CmbTextFont.SelectedItem as string;

            // The full, unfiltered list is kept in _allAvailableTextFonts; forceRefresh is passed
            // straight through to the catalog.
            _allAvailableTextFonts = AppFontCatalog.GetAllFontNames(true, forceRefresh).ToList();

            ApplyTextFontFilter(TxtTextFontSearch?.Text, currentFontFamily);
        }

        /// <summary>
        /// An explicit preferredSelection wins. Otherwise the target follows the same rule as
        /// InitializeTextFontList: the selected text item's font, else the combo's current
        /// selection.
        /// </summary>
        private void ApplyTextFontFilter(string query, string preferredSelection = null)
        {
            if (CmbTextFont == null) return;

            var filtered = AppFontCatalog.FilterFontNames(_allAvailableTextFonts, query);
            var target = preferredSelection
                ?? (_selectedItem?.Type == TemplateElementType.Text ? _selectedItem.FontFamily : CmbTextFont.SelectedItem as string);

            // With no search text, a target font absent from the catalog is put first, so a text
            // item whose font is not listed still shows it. For example, target "Foo" against [A,
            // B] gives [Foo, A, B]. The check ignores case, so "arial" does not duplicate "Arial".
            if (string.IsNullOrWhiteSpace(query) && !string.IsNullOrWhiteSpace(target)
                && !filtered.Contains(target, StringComparer.OrdinalIgnoreCase))
            {
                filtered.Insert(0, target);
            }

            // The flag brackets the programmatic ItemsSource and selection changes, and the
            // finally block clears it even if one of them throws.
            _isUpdatingUi = true;
            try
            {
                CmbTextFont.ItemsSource = filtered;
                if (!string.IsNullOrWhiteSpace(target))
                {
                    // Selects the list's own spelling of the name, so a target of "arial" selects
                    // the entry "Arial".
                    var match = filtered.FirstOrDefault(f => string.Equals(f, target, StringComparison.OrdinalIgnoreCase));
                    if (match != null) CmbTextFont.SelectedItem = match;
                }

                // The fallback to the first font applies only when not searching. While a query is
                // active, a selection the filter removed stays empty rather than jumping to the
                // first hit.
                if (CmbTextFont.SelectedItem == null && filtered.Count > 0 && string.IsNullOrWhiteSpace(query))
                    CmbTextFont.SelectedIndex = 0;
            }
            finally { _isUpdatingUi = false; }
        }

        /// <summary>
        /// The hint shows only for a truly empty box. Typing only spaces hides the hint, yet the
        /// filter still treats that text as no query because it checks IsNullOrWhiteSpace.
        /// </summary>
        private void TextFontSearch_Changed(object sender, TextChangedEventArgs e)
        {
            var query = TxtTextFontSearch?.Text ?? "";
            if (TxtTextFontSearchHint != null)
                TxtTextFontSearchHint.Visibility = string.IsNullOrEmpty(query) ? Visibility.Visible : Visibility.Collapsed;

            ApplyTextFontFilter(query);
            // The dropdown opens only for non-blank text that left at least one result, so
            // clearing the box or a search with no matches does not pop it open.
            if (!string.IsNullOrWhiteSpace(query) && CmbTextFont != null && (CmbTextFont.Items?.Count ?? 0) > 0)
                CmbTextFont.IsDropDownOpen = true;
        }

        /// <summary>
        /// Builds the dialog with a callback that first invalidates the font catalog cache, then
        /// reloads the main window's fonts and this view's list, and finally redraws the selected
        /// text item. Any exception while creating or showing the dialog becomes a warning toast
        /// instead of escaping the click handler.
        /// </summary>
        private void OpenLayoutFontManager_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var dialog = new FontManagerWindow(() =>
                {
                    AppFontCatalog.InvalidateCache(updateGdiCollection: false);
                    if (Window.GetWindow(this) is MainWindow mw) mw.InitializeAvailableFonts();

                    InitializeTextFontList(false);
                    if (_selectedItem?.Type == TemplateElementType.Text)
                        ApplyLiveTextVisualUpdate(autoFitBox: true);
                });

                // The owner is set only when the view is hosted in a window; ShowDialog then
                // blocks here until the dialog closes.
                var owner = Window.GetWindow(this);
                if (owner != null) dialog.Owner = owner;
                dialog.ShowDialog();
            }
            catch (Exception ex) { ShowToastNotification("Không thể mở Quản lý Font: " + ex.Message, isSuccess: false); }
        }

        /// <summary>
        /// Forces a catalog reload for this list, then refreshes the main window's fonts and
        /// redraws a selected text item. The toast reports the count of the full list, not of the
        /// filtered combo contents.
        /// </summary>
        private void RefreshSystemFonts_Click(object sender, RoutedEventArgs e)
        {
            InitializeTextFontList(forceRefresh: true);
            if (Window.GetWindow(this) is MainWindow mw) mw.InitializeAvailableFonts();

            if (_selectedItem?.Type == TemplateElementType.Text)
                ApplyLiveTextVisualUpdate(autoFitBox: true);

            ShowToastNotification($"Đã cập nhật {_allAvailableTextFonts.Count} phông chữ (Studio + Windows)!", true);
        }

        /// <summary>
        /// A null size gives "4x6". Otherwise spaces are removed and the name is lowercased only
        /// for matching. Known sizes come back in a fixed form, so "4 X 6" becomes "4x6" and "a4"
        /// becomes "A4". Unknown names keep their own case with spaces removed, so "Custom Size"
        /// becomes "CustomSize".
        /// </summary>
        public static string GetPaperSizeShortName(PaperSizeDefinition size)
        {
            if (size == null) return "4x6";
            string n = size.Name.Replace(" ", "").ToLowerInvariant();
            return n switch
            {
                "2x6" => "2x6",
                "4x6" => "4x6",
                "4x8" => "4x8",
                "5x7" => "5x7",
                "6x8" => "6x8",
                "6x9" => "6x9",
                "8x10" => "8x10",
                "8.5x11" => "8.5x11",
                "a4" => "A4",
                "a5" => "A5",
                "a6" => "A6",
                "a7" => "A7",
                _ => size.Name.Replace(" ", "")
            };
        }

        /// <summary>
        /// A blank design name falls back to a fixed title. The subtitle joins the paper name, the
        /// canvas pixel size and the number of photo-slot items only. For example, a 1200 by 1800
        /// canvas with four photo slots and two text items reports 1200x1800 and 4.
        /// </summary>
        public void UpdateTitleDisplay()
        {
            if (TxtLayoutTitle != null) TxtLayoutTitle.Text = string.IsNullOrWhiteSpace(_design.Name) ? "Photo Layout Editor" : _design.Name;
            if (TxtSubtitle != null) TxtSubtitle.Text = $"{_design.PaperSize?.Name} • {_design.CanvasWidth}x{_design.CanvasHeight} px • {_design.Items.Count(i => i.Type == TemplateElementType.PhotoSlot)} ô ảnh";
        }

        /// <summary>
        /// Shows the raw count of EventLayouts and has to be called again whenever that list
        /// changes.
        /// </summary>
        private void UpdateEventFramesCountBadge()
        {
            if (TxtEventFramesCount != null) TxtEventFramesCount.Text = EventLayouts.Count.ToString();
        }

        /// <summary>
        /// All four rename controls must exist, or nothing happens. The title pill is swapped for
        /// the text box, which is prefilled with the current name and fully selected, so typing
        /// replaces it at once.
        /// </summary>
        private void BtnRenameLayout_Click(object sender, RoutedEventArgs e)
        {
            if (TxtEditLayoutName == null || BtnRenameLayout == null || BtnSaveRename == null || BtnCancelRename == null) return;
            TxtEditLayoutName.Text = _design.Name;
            if (BorderLayoutTitlePill != null) BorderLayoutTitlePill.Visibility = Visibility.Collapsed;
            TxtEditLayoutName.Visibility = Visibility.Visible;
            BtnSaveRename.Visibility = Visibility.Visible;
            BtnCancelRename.Visibility = Visibility.Visible;
            TxtEditLayoutName.Focus();
            TxtEditLayoutName.SelectAll();
        }

        /// <summary>
        /// Enter commits and Escape cancels. Marking the key handled stops it from routing further
        /// up the tree.
        /// </summary>
        private void TxtEditLayoutName_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                CommitLayoutRename();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                CancelLayoutRename();
                e.Handled = true;
            }
        }

        private void BtnSaveRename_Click(object sender, RoutedEventArgs e) => CommitLayoutRename();
        private void BtnCancelRename_Click(object sender, RoutedEventArgs e) => CancelLayoutRename();

        /// <summary>
        /// The text is trimmed, so "  Wedding  " is saved as "Wedding". A blank entry changes
        /// nothing, but the editor still closes because CancelLayoutRename runs either way.
        /// </summary>
        private void CommitLayoutRename()
        {
            if (TxtEditLayoutName == null) return;
            string newName = TxtEditLayoutName.Text.Trim();
            if (!string.IsNullOrWhiteSpace(newName))
            {
                _design.Name = newName;
                // _baseLayoutName is kept in step with _design.Name here.
                _baseLayoutName = newName;
                UpdateTitleDisplay();

                if (!string.IsNullOrWhiteSpace(_currentTemplateId))
                {
                    // The event entry is found by id, ignoring case. Its template's name is
                    // updated too when it has one. If no entry matches, only the design is
                    // renamed.
                    var li = EventLayouts.FirstOrDefault(l => l.Id.Equals(_currentTemplateId, StringComparison.OrdinalIgnoreCase));
                    if (li != null)
                    {
                        li.Name = newName;
                        if (li.Template != null) li.Template.Name = newName;
                    }
                }

                // Exactly one event is raised: AddToEventRequested when it has subscribers,
                // otherwise LayoutSaved. Either way the design travels with the event.
                if (AddToEventRequested != null) AddToEventRequested(this, _design);
                else LayoutSaved?.Invoke(this, _design);

                ShowToastNotification($"Đã đổi tên layout thành '{newName}'!", true);
            }
            CancelLayoutRename();
        }

        /// <summary>
        /// Restores the title pill and hides the editor controls. The text box keeps its content,
        /// which is harmless because BtnRenameLayout_Click refills it on the next open.
        /// </summary>
        private void CancelLayoutRename()
        {
            if (TxtEditLayoutName == null || BtnRenameLayout == null || BtnSaveRename == null || BtnCancelRename == null) return;
            if (BorderLayoutTitlePill != null) BorderLayoutTitlePill.Visibility = Visibility.Visible;
            TxtEditLayoutName.Visibility = Visibility.Collapsed;
            BtnSaveRename.Visibility = Visibility.Collapsed;
            BtnCancelRename.Visibility = Visibility.Collapsed;
        }
    }
}
