/*
 * The editor's state and the members its host and its other parts share: the design being
 * edited, the display scale and zoom, the undo and redo history, the font list, the layouts of
 * the open event and the events the host listens to. The constructor loads the view, fills the
 * paper and font pickers and marks the view initialized once it is loaded, after which the canvas
 * follows every resize of the viewport. Undo keeps whole copies of the item list; restoring one
 * swaps the design's items and rebuilds the canvas. The frame copy buffer is static, so a frame
 * copied in one layout can be pasted into any other.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LandaLor.Models;

namespace LandaLor.Views
{
    public partial class PhotoLayoutEditorView : UserControl
    {
        public event EventHandler<TemplateDesignModel>? LayoutSaved;
        public event EventHandler<TemplateDesignModel>? AddToEventRequested;
        public event EventHandler<TemplatePresetDefinition>? PresetSaved;
        public event EventHandler<EventLayoutItem>? EventLayoutToggled;
        public event EventHandler? BackRequested;
        public event Action<string>? FrameDeleted;

        /// <summary>
        /// The layouts of the open event (every library layout when no event is open), shown in
        /// LstEventLayouts.
        /// </summary>
        public ObservableCollection<EventLayoutItem> EventLayouts { get; } = new();

        private TemplateDesignModel _design = new();
        private string? _baseLayoutName;
        private double _canvasDisplayScale = 1.0;
        private double _zoomMultiplier = 1.0;
        private bool _snapGuidesEnabled = true;
        private Stack<List<TemplateItemModel>> _undoStack = new();
        private readonly Stack<List<TemplateItemModel>> _redoStack = new();
        private List<string> _allAvailableTextFonts = new();

        public PhotoLayoutEditorView()
        {
            InitializeComponent();
            LstEventLayouts.ItemsSource = EventLayouts;
            InitializePaperSizes();
            InitializeTextFontList();
            UpdateTitleDisplay();
            UpdateSnapToggleVisual();
            UpdateUndoRedoButtons();
            UpdatePasteOverlayButtonVisual();
            Loaded += (_, _) =>
            {
                _isViewInitialized = true;
                UpdateCanvasMetrics(rebuild: true);
            };
            CenterViewport.SizeChanged += (_, _) => UpdateCanvasMetrics();
        }

        /// <summary>
        /// Lists the event's layouts in the event's own order (every layout when ev is null) and
        /// highlights currentTemplateId. The list is filled under _isUpdatingUi, so the selection
        /// does not open a layout.
        /// </summary>
        public void SyncEventLayouts(EventDefinition? ev, ObservableCollection<TemplateDefinition> templates, string? currentTemplateId)
        {
            _currentEvent = ev;
            var layouts = ev == null
                ? templates.ToList()
                : ev.TemplateIds.Select(id => templates.FirstOrDefault(t => string.Equals(t.Id, id, StringComparison.OrdinalIgnoreCase)))
                    .Where(t => t != null).Select(t => t!).ToList();

            _isUpdatingUi = true;
            try
            {
                EventLayouts.Clear();
                foreach (var template in layouts)
                {
                    EventLayouts.Add(new EventLayoutItem
                    {
                        Id = template.Id ?? "", Name = template.Name ?? "Layout mới",
                        Template = template, OutputKind = template.OutputKind ?? "4x6",
                        DimensionInfo = $"{template.Width}x{template.Height} px • {template.PhotoSlots.Count} ô ảnh",
                        IsUsedInEvent = ev != null
                    });
                }
                if (LstEventLayouts != null)
                    LstEventLayouts.SelectedItem = EventLayouts.FirstOrDefault(l => string.Equals(l.Id, currentTemplateId, StringComparison.OrdinalIgnoreCase));
            }
            finally { _isUpdatingUi = false; }
            UpdateEventFramesCountBadge();
        }

        /// <summary>
        /// Opens an empty layout with no template id on the current paper; history, base name and
        /// frame of the previous layout are dropped.
        /// </summary>
        public void StartBlankNewLayout()
        {
            _undoStack.Clear();
            _redoStack.Clear();
            UpdateUndoRedoButtons();
            _baseLayoutName = null;
            _originalFramePath = null;
            _zoomMultiplier = 1.0;
            LoadDefaultA4Layout();
            if (LstEventLayouts != null)
            {
                _isUpdatingUi = true;
                LstEventLayouts.SelectedItem = null;
                _isUpdatingUi = false;
            }
            UpdateTitleDisplay();
            UpdateCanvasMetrics(rebuild: true);
        }

        private void Back_Click(object sender, RoutedEventArgs e) => BackRequested?.Invoke(this, EventArgs.Empty);

        /// <summary>
        /// Opens the layout picked in the event list, unless it is the one already open.
        /// </summary>
        private void LstEventLayouts_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isUpdatingUi || LstEventLayouts.SelectedItem is not EventLayoutItem { Template: not null } item || IsSelectedTemplate(item)) return;
            LoadFromTemplate(item.Template);
        }

        /// <summary>
        /// The check box is bound to IsUsedInEvent, so the item already holds the new state when
        /// the host hears of it.
        /// </summary>
        private void EventLayoutUsed_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement { DataContext: EventLayoutItem item }) EventLayoutToggled?.Invoke(this, item);
        }

        private void LstLayers_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isUpdatingUi || LstLayers.SelectedItem is not TemplateItemModel item || ReferenceEquals(item, _selectedItem)) return;
            SelectItem(item);
        }

        private static SolidColorBrush FreezeBrush(Color color)
        {
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Finds the standard paper whose size at 300 or 600 DPI matches width × height within 3%,
        /// either way round. The output kind (or 2x6 for two-per-page printing) picks among several
        /// matches, and A4 wins the A4-or-A6 tie when the name says A4 or báo or the layout prints
        /// on printer 2. Without a size match, a standard paper named by the output kind is taken
        /// when its shape matches within 3%. Null means no standard paper fits.
        /// </summary>
        private PaperSizeDefinition? MatchStandardPaperSize(int width, int height, string? outputKind = null, bool print2PerPage = false, string? templateName = null, int printerIndex = 0)
        {
            if (width <= 0 || height <= 0) return null;
            double shortSide = Math.Min(width, height), longSide = Math.Max(width, height);
            static string Key(string? name) => (name ?? "").Replace(" ", "").ToLowerInvariant();
            var hint = Key(outputKind);
            if (hint.Length == 0 && print2PerPage) hint = "2x6";
            bool preferA4 = printerIndex == 2
                || (templateName?.Contains("A4", StringComparison.OrdinalIgnoreCase) ?? false)
                || (templateName?.Contains("báo", StringComparison.OrdinalIgnoreCase) ?? false);
            static bool Near(double a, double b) => Math.Abs(a - b) <= b * 0.03;

            var sized = PaperSizeDefinition.AllSizes.Where(p => new[] { 1, 2 }.Any(f =>
                Near(shortSide, Math.Min(p.BaseWidth, p.BaseHeight) * f) && Near(longSide, Math.Max(p.BaseWidth, p.BaseHeight) * f))).ToList();
            if (sized.Count > 0)
            {
                return sized.FirstOrDefault(p => Key(p.Name) == hint)
                    ?? (preferA4 ? sized.FirstOrDefault(p => Key(p.Name) == "a4") : null)
                    ?? sized.FirstOrDefault(p => Key(p.Name) != "a4")
                    ?? sized[0];
            }
            return PaperSizeDefinition.AllSizes.FirstOrDefault(p => Key(p.Name) == hint
                && Near(longSide / shortSide, (double)Math.Max(p.BaseWidth, p.BaseHeight) / Math.Min(p.BaseWidth, p.BaseHeight)));
        }

        /// <summary>
        /// Keeps a copy of every item as it is before an edit; past MaxUndoSteps the oldest copy
        /// goes. A new edit empties the redo history.
        /// </summary>
        private void SaveUndoState(string actionName)
        {
            _undoStack.Push(_design.Items.Select(i => i.Clone()).ToList());
            if (_undoStack.Count > MaxUndoSteps)
                _undoStack = new Stack<List<TemplateItemModel>>(_undoStack.Take(MaxUndoSteps).Reverse());
            _redoStack.Clear();
            UpdateUndoRedoButtons();
            if (BtnUndo != null) BtnUndo.ToolTip = "Hoàn tác: " + actionName;
        }

        private void Undo_Click(object sender, RoutedEventArgs e)
        {
            if (_undoStack.Count == 0) return;
            _redoStack.Push(_design.Items.Select(i => i.Clone()).ToList());
            RestoreItems(_undoStack.Pop());
        }

        private void Redo_Click(object sender, RoutedEventArgs e)
        {
            if (_redoStack.Count == 0) return;
            _undoStack.Push(_design.Items.Select(i => i.Clone()).ToList());
            RestoreItems(_redoStack.Pop());
        }

        private void RestoreItems(List<TemplateItemModel> items)
        {
            DeselectCurrent();
            _design.Items.Clear();
            foreach (var item in items) _design.Items.Add(item);
            RebuildCanvas(false);
            UpdateTitleDisplay();
            UpdateUndoRedoButtons();
        }

        private void UpdateUndoRedoButtons()
        {
            if (BtnUndo != null) BtnUndo.IsEnabled = _undoStack.Count > 0;
            if (BtnRedo != null) BtnRedo.IsEnabled = _redoStack.Count > 0;
        }

        /// <summary>
        /// Copies the frame layers (images that are not stickers) with their place and size as
        /// fractions of the canvas, so they fit a layout of another size when pasted.
        /// </summary>
        private void CopyOverlay_Click(object sender, RoutedEventArgs e)
        {
            var frames = _design.Items.Where(i => i.Type == TemplateElementType.Image && !i.IsSticker && !string.IsNullOrEmpty(i.ImagePath)).ToList();
            if (frames.Count == 0)
            {
                ShowToastNotification("Layout này chưa có khung viền để sao chép.", false);
                return;
            }
            double cw = Math.Max(1, _design.CanvasWidth), ch = Math.Max(1, _design.CanvasHeight);
            _copiedBackgroundClipboard = new CopiedBackgroundClipboard
            {
                OriginalFramePath = _originalFramePath,
                SourceFrameName = _design.Name,
                BackgroundColor = _design.BackgroundColor,
                Layers = frames.Select(f => new CopiedBackgroundLayer
                {
                    Name = f.Name, ImagePath = f.ImagePath,
                    RelX = f.X / cw, RelY = f.Y / ch, RelW = f.Width / cw, RelH = f.Height / ch,
                    IsFullCanvas = Math.Abs(f.X) <= 4 && Math.Abs(f.Y) <= 4 && Math.Abs(f.Width - cw) <= 8 && Math.Abs(f.Height - ch) <= 8,
                    Rotation = f.Rotation, KeepAspectRatio = f.KeepAspectRatio, Opacity = f.Opacity, IsLocked = f.IsLocked
                }).ToList()
            };
            UpdatePasteOverlayButtonVisual();
            ShowToastNotification($"Đã sao chép khung viền của '{_design.Name}'.");
        }

        /// <summary>
        /// Replaces this layout's frame layers and background colour with the copied ones; a
        /// full-canvas layer covers the whole canvas exactly.
        /// </summary>
        private void PasteOverlay_Click(object sender, RoutedEventArgs e)
        {
            var copied = _copiedBackgroundClipboard;
            if (copied == null) return;
            SaveUndoState("Dán khung viền");
            foreach (var old in _design.Items.Where(i => i.Type == TemplateElementType.Image && !i.IsSticker).ToList())
                _design.Items.Remove(old);
            int cw = _design.CanvasWidth, ch = _design.CanvasHeight;
            foreach (var layer in copied.Layers)
            {
                _design.Items.Add(new TemplateItemModel
                {
                    Name = layer.Name, Type = TemplateElementType.Image, ImagePath = layer.ImagePath,
                    X = layer.IsFullCanvas ? 0 : layer.RelX * cw, Y = layer.IsFullCanvas ? 0 : layer.RelY * ch,
                    Width = layer.IsFullCanvas ? cw : layer.RelW * cw, Height = layer.IsFullCanvas ? ch : layer.RelH * ch,
                    Rotation = layer.Rotation, KeepAspectRatio = layer.KeepAspectRatio, Opacity = layer.Opacity, IsLocked = layer.IsLocked
                });
            }
            _design.BackgroundColor = copied.BackgroundColor;
            _originalFramePath = copied.OriginalFramePath;
            RebuildCanvas(false);
            ShowToastNotification($"Đã dán khung viền từ '{copied.SourceFrameName}'.");
        }

        private void UpdatePasteOverlayButtonVisual()
        {
            if (BtnPasteOverlay == null) return;
            BtnPasteOverlay.IsEnabled = _copiedBackgroundClipboard != null;
            BtnPasteOverlay.ToolTip = _copiedBackgroundClipboard != null ? $"Dán khung viền từ '{_copiedBackgroundClipboard.SourceFrameName}'" : null;
        }
    }
}
