/*
 * Models one element of a print layout and the layout as a whole, and both raise property-change
 * notifications so WPF bindings refresh. TemplateItemModel normalizes geometry in its setters
 * through rounding, minimum sizes and clamps. It also exposes computed display values, such as
 * badge text, brushes and visibilities, for a layer list, and the setters those values read from
 * raise extra notifications for them. TemplateDesignModel holds the item collection and paper
 * settings, and derives the canvas pixel size from paper size, orientation and resolution. Both
 * classes route every change through the same SetField pattern, which notifies only when a value
 * actually differs.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;

namespace LandaLor.Models
{
    /// <summary>
    /// One layer of a layout. The dependent display properties have no backing fields and are
    /// recomputed on every read, so each setter whose value they read must raise their names
    /// explicitly, as Type, IsLocked, IsVisible, SlotIndex and IsSticker do.
    /// </summary>
    public class TemplateItemModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Freezing makes a brush immutable, so one static instance can be shared by every item and
        /// read from any thread without WPF cloning it.
        /// </summary>
        private static SolidColorBrush FreezeBrush(Color c)
        {
            var b = new SolidColorBrush(c);
            b.Freeze();
            return b;
        }

        private static readonly SolidColorBrush ActiveVioletBrush = FreezeBrush(Color.FromRgb(121, 77, 238));
        private static readonly SolidColorBrush MutedSlateBrush = FreezeBrush(Color.FromRgb(148, 163, 184));
        private static readonly SolidColorBrush ImageBadgeBrush = FreezeBrush(Color.FromRgb(121, 77, 238));
        private static readonly SolidColorBrush TextBadgeBrush = FreezeBrush(Color.FromRgb(217, 119, 6));
        private static readonly SolidColorBrush QrBadgeBrush = FreezeBrush(Color.FromRgb(5, 150, 105));
        private static readonly SolidColorBrush ShapeBadgeBrush = FreezeBrush(Color.FromRgb(236, 72, 153));

        /// <summary>
        /// Each instance gets a fresh GUID written as 32 hex digits with no dashes. Clone replaces
        /// it, so a copy never shares an Id with its source.
        /// </summary>
        private string _id = Guid.NewGuid().ToString("N");
        public string Id { get => _id; set => SetField(ref _id, value); }

        private string _name = "Phần tử";
        public string Name { get => _name; set => SetField(ref _name, value); }

        private TemplateElementType _type;
        public TemplateElementType Type {
            get => _type;
            set {
                // The dependent names are raised only when SetField reports a real change, so
                // assigning the same type twice fires nothing.
                if (SetField(ref _type, value)) {
                    OnPropertyChanged(nameof(TypeIcon));
                    OnPropertyChanged(nameof(TypeShortLabel));
                    OnPropertyChanged(nameof(DisplayBadge));
                    OnPropertyChanged(nameof(BadgeBackground));
                    OnPropertyChanged(nameof(IsPhotoSlot));
                }
            }
        }

        private double _x = 100;
        /// <summary>
        /// Math.Round rounds halves to even by default, so 100.5 becomes 100 and 101.5 becomes 102.
        /// </summary>
        public double X { get => _x; set => SetField(ref _x, Math.Round(value)); }

        private double _y = 100;
        public double Y { get => _y; set => SetField(ref _y, Math.Round(value)); }

        private double _width = 800;
        /// <summary>
        /// The floor is 40 for QR codes and 20 otherwise, applied after rounding, so setting 12.7
        /// on a shape stores 20. The check reads Type at the moment Width is assigned, so a size
        /// set before Type becomes QrCode keeps its smaller value.
        /// </summary>
        public double Width { get => _width; set => SetField(ref _width, Math.Max(Type == TemplateElementType.QrCode ? 40 : 20, Math.Round(value))); }

        private double _height = 600;
        public double Height { get => _height; set => SetField(ref _height, Math.Max(Type == TemplateElementType.QrCode ? 40 : 20, Math.Round(value))); }

        private double _rotation;
        /// <summary>
        /// The C# remainder keeps the sign of the left operand, so 370 becomes 10, -370 becomes -10
        /// and -30 stays -30. The stored range is therefore -359 to 359.
        /// </summary>
        public double Rotation { get => _rotation; set => SetField(ref _rotation, Math.Round(value) % 360); }

        private bool _keepAspectRatio;
        public bool KeepAspectRatio { get => _keepAspectRatio; set => SetField(ref _keepAspectRatio, value); }

        private bool _isLocked;
        public bool IsLocked {
            get => _isLocked;
            set {
                if (SetField(ref _isLocked, value)) {
                    OnPropertyChanged(nameof(LockIcon));
                    OnPropertyChanged(nameof(LockBrush));
                    OnPropertyChanged(nameof(LockedIconVisibility));
                    OnPropertyChanged(nameof(UnlockedIconVisibility));
                }
            }
        }

        private bool _isVisible = true;
        public bool IsVisible {
            get => _isVisible;
            set {
                if (SetField(ref _isVisible, value)) {
                    OnPropertyChanged(nameof(VisibilityIcon));
                    OnPropertyChanged(nameof(RowOpacity));
                    OnPropertyChanged(nameof(VisibilityBrush));
                    OnPropertyChanged(nameof(EyeVisibleVisibility));
                    OnPropertyChanged(nameof(EyeHiddenVisibility));
                }
            }
        }

        private double _opacity = 1.0;
        /// <summary>
        /// Clamping happens before the equality test, so setting 1.5 when Opacity is already 1
        /// raises no change.
        /// </summary>
        public double Opacity { get => _opacity; set => SetField(ref _opacity, Math.Clamp(value, 0, 1)); }

        /// <summary>
        /// Image items show one code for stickers and another for frames depending on IsSticker,
        /// which is why IsSticker's setter also re-raises this property.
        /// </summary>
        public string TypeIcon => Type switch {
            TemplateElementType.PhotoSlot => "P",
            TemplateElementType.Image => IsSticker ? "IMG" : "F",
            TemplateElementType.Text => "T",
            TemplateElementType.Shape => "S",
            TemplateElementType.QrCode => "QR",
            _ => "•"
        };

        public string TypeShortLabel => Type switch {
            TemplateElementType.PhotoSlot => "Ô ảnh",
            TemplateElementType.Image => IsSticker ? "Ảnh / Sticker" : "Khung PNG",
            TemplateElementType.Text => "Văn bản",
            TemplateElementType.Shape => "Hình khối",
            TemplateElementType.QrCode => "Mã QR",
            _ => "Phần tử"
        };

        public string VisibilityIcon => IsVisible ? "Hiện" : "Ẩn";
        public string LockIcon => IsLocked ? "Khóa" : "Mở";

        /// <summary>
        /// Hidden rows stay in the list but are drawn at 0.42 opacity.
        /// </summary>
        public double RowOpacity => IsVisible ? 1.0 : 0.42;
        
        public Brush VisibilityBrush => IsVisible ? ActiveVioletBrush : MutedSlateBrush;
        public Brush LockBrush => IsLocked ? ActiveVioletBrush : MutedSlateBrush;

        /// <summary>
        /// These paired visibilities let a view hold two icons and show exactly one of them. Each
        /// pair is always opposite.
        /// </summary>
        public Visibility EyeVisibleVisibility => IsVisible ? Visibility.Visible : Visibility.Collapsed;
        public Visibility EyeHiddenVisibility => IsVisible ? Visibility.Collapsed : Visibility.Visible;
        public Visibility LockedIconVisibility => IsLocked ? Visibility.Visible : Visibility.Collapsed;
        public Visibility UnlockedIconVisibility => IsLocked ? Visibility.Collapsed : Visibility.Visible;

        // Photo Slot Properties
        private int _slotIndex = 1;
        public int SlotIndex {
            get => _slotIndex;
            set {
                if (SetField(ref _slotIndex, value)) {
                    OnPropertyChanged(nameof(SlotColor));
                    OnPropertyChanged(nameof(SlotBrush));
                    OnPropertyChanged(nameof(DisplayBadge));
                    OnPropertyChanged(nameof(BadgeBackground));
                }
            }
        }

        public bool IsPhotoSlot => Type == TemplateElementType.PhotoSlot;

        /// <summary>
        /// Photo slots show their number, so slot 3 shows "3", and every other type falls back to
        /// TypeIcon. DisplayBadge must therefore be re-raised whenever Type, SlotIndex or IsSticker
        /// changes.
        /// </summary>
        public string DisplayBadge => IsPhotoSlot ? SlotIndex.ToString() : TypeIcon;

        /// <summary>
        /// Only the photo-slot case varies per item. Every other case returns one of the shared
        /// frozen brushes.
        /// </summary>
        public Brush BadgeBackground => Type switch {
            TemplateElementType.PhotoSlot => SlotBrush,
            TemplateElementType.Image => ImageBadgeBrush,
            TemplateElementType.Text => TextBadgeBrush,
            TemplateElementType.QrCode => QrBadgeBrush,
            TemplateElementType.Shape => ShapeBadgeBrush,
            _ => MutedSlateBrush
        };

        public Color SlotColor => GetSlotColor(SlotIndex);
        /// <summary>
        /// A new, unfrozen brush is built on every read, so each binding refresh gets a separate
        /// instance.
        /// </summary>
        public SolidColorBrush SlotBrush => new SolidColorBrush(SlotColor);

        /// <summary>
        /// Slots 1 to 8 each get a distinct color. Zero, negative numbers and anything above 8 all
        /// share the fallback color, so slot 9 and slot 12 look alike.
        /// </summary>
        public static Color GetSlotColor(int slotIndex)
        {
            return slotIndex switch {
                1 => Color.FromRgb(16, 185, 129), // Emerald
                2 => Color.FromRgb(37, 99, 235),  // Blue
                3 => Color.FromRgb(139, 92, 246), // Violet
                4 => Color.FromRgb(249, 115, 22), // Orange
                5 => Color.FromRgb(236, 72, 153), // Pink
                6 => Color.FromRgb(234, 179, 8),  // Yellow
                7 => Color.FromRgb(6, 182, 212),  // Cyan
                8 => Color.FromRgb(99, 102, 241), // Indigo
                _ => Color.FromRgb(20, 184, 166)  // Teal
            };
        }

        // Shapes & Style
        private Color _strokeColor = Colors.White;
        public Color StrokeColor { get => _strokeColor; set => SetField(ref _strokeColor, value); }

        private double _strokeWidth = 0;
        /// <summary>
        /// Unlike the geometry setters, this one applies no clamp, so the stored value is exactly
        /// what was assigned.
        /// </summary>
        public double StrokeWidth { get => _strokeWidth; set => SetField(ref _strokeWidth, value); }

        private bool _hasShadow;
        public bool HasShadow { get => _hasShadow; set => SetField(ref _hasShadow, value); }

        private Color _shadowColor = Colors.Black;
        public Color ShadowColor { get => _shadowColor; set => SetField(ref _shadowColor, value); }

        private double _shadowAngle = -45;
        public double ShadowAngle { get => _shadowAngle; set => SetField(ref _shadowAngle, value); }

        private double _shadowDistance = 10;
        public double ShadowDistance { get => _shadowDistance; set => SetField(ref _shadowDistance, value); }

        private double _shadowSpread = 20;
        public double ShadowSpread { get => _shadowSpread; set => SetField(ref _shadowSpread, value); }

        private string _imagePath = "";
        public string ImagePath { get => _imagePath; set => SetField(ref _imagePath, value); }

        private bool _isSticker;
        /// <summary>
        /// Raises the same dependent names as Type except BadgeBackground, which does not read
        /// IsSticker.
        /// </summary>
        public bool IsSticker { get => _isSticker; set { if (SetField(ref _isSticker, value)) { OnPropertyChanged(nameof(TypeIcon)); OnPropertyChanged(nameof(TypeShortLabel)); OnPropertyChanged(nameof(DisplayBadge)); } } }

        private bool _flipHorizontal;
        public bool FlipHorizontal { get => _flipHorizontal; set => SetField(ref _flipHorizontal, value); }

        private bool _flipVertical;
        public bool FlipVertical { get => _flipVertical; set => SetField(ref _flipVertical, value); }

        private double _cornerRadiusPercent;
        /// <summary>
        /// Limited to 0 through 50, so a value of 80 is stored as 50.
        /// </summary>
        public double CornerRadiusPercent { get => _cornerRadiusPercent; set => SetField(ref _cornerRadiusPercent, Math.Clamp(value, 0, 50)); }

        // Text / Font
        private string _textContent = "TIÊU ĐỀ SỰ KIỆN";
        public string TextContent { get => _textContent; set => SetField(ref _textContent, value); }

        private string _fontFamily = "Playfair Display";
        public string FontFamily { get => _fontFamily; set => SetField(ref _fontFamily, value); }

        private double _fontSize = 72;
        /// <summary>
        /// Values outside 8 through 600 are pulled to the nearest bound, so 4 becomes 8.
        /// </summary>
        public double FontSize { get => _fontSize; set => SetField(ref _fontSize, Math.Clamp(value, 8, 600)); }

        private Color _textColor = Color.FromRgb(30, 41, 59);
        public Color TextColor { get => _textColor; set => SetField(ref _textColor, value); }

        private bool _isBold = true;
        public bool IsBold { get => _isBold; set => SetField(ref _isBold, value); }

        private bool _isItalic;
        public bool IsItalic { get => _isItalic; set => SetField(ref _isItalic, value); }

        private bool _isUnderline;
        public bool IsUnderline { get => _isUnderline; set => SetField(ref _isUnderline, value); }

        private TextAlignment _textAlignment = TextAlignment.Center;
        public TextAlignment TextAlignment { get => _textAlignment; set => SetField(ref _textAlignment, value); }

        /// <summary>
        /// Copies every settable property into a new item with a new Id. The initializer runs in
        /// the listed order, so Type is assigned before Width and Height and the QR minimum applies
        /// to the copy. The setters re-run their rounding and clamps, which leave
        /// already-normalized values unchanged, and computed properties are not copied because they
        /// follow from these.
        /// </summary>
        public TemplateItemModel Clone()
        {
            return new TemplateItemModel {
                Id = Guid.NewGuid().ToString("N"),
                Name = this.Name,
                Type = this.Type,
                X = this.X,
                Y = this.Y,
                Width = this.Width,
                Height = this.Height,
                Rotation = this.Rotation,
                KeepAspectRatio = this.KeepAspectRatio,
                IsLocked = this.IsLocked,
                IsVisible = this.IsVisible,
                Opacity = this.Opacity,
                SlotIndex = this.SlotIndex,
                StrokeColor = this.StrokeColor,
                StrokeWidth = this.StrokeWidth,
                HasShadow = this.HasShadow,
                ShadowColor = this.ShadowColor,
                ShadowAngle = this.ShadowAngle,
                ShadowDistance = this.ShadowDistance,
                ShadowSpread = this.ShadowSpread,
                ImagePath = this.ImagePath,
                IsSticker = this.IsSticker,
                FlipHorizontal = this.FlipHorizontal,
                FlipVertical = this.FlipVertical,
                CornerRadiusPercent = this.CornerRadiusPercent,
                TextContent = this.TextContent,
                FontFamily = this.FontFamily,
                FontSize = this.FontSize,
                TextColor = this.TextColor,
                IsBold = this.IsBold,
                IsItalic = this.IsItalic,
                IsUnderline = this.IsUnderline,
                TextAlignment = this.TextAlignment
            };
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        /// <summary>
        /// Compares with the default equality comparer for T and returns true only when the value
        /// differed; callers use that result to decide whether to raise dependent notifications.
        /// CallerMemberName fills in the calling property's name.
        /// </summary>
        protected bool SetField<T>(ref T field, T value, [CallerMemberName] string? name = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(name);
            return true;
        }
    }

    /// <summary>
    /// Represents the whole layout: the item list, the paper and print settings, and the canvas
    /// size derived from them.
    /// </summary>
    public class TemplateDesignModel : INotifyPropertyChanged
    {
        private string _name = "Bố cục mới";
        public string Name { get => _name; set => SetField(ref _name, value); }

        /// <summary>
        /// The property is get-only, so the collection instance never changes. Views observe adds
        /// and removes through the collection's own change events, not through PropertyChanged.
        /// </summary>
        public ObservableCollection<TemplateItemModel> Items { get; } = new();

        /// <summary>
        /// Defaults to the second entry of PaperSizeDefinition.AllSizes, so that list must hold at
        /// least two sizes before this class is constructed.
        /// </summary>
        private PaperSizeDefinition _paperSize = PaperSizeDefinition.AllSizes[1];
        public PaperSizeDefinition PaperSize {
            get => _paperSize;
            set {
                // Canvas dimensions depend on paper, orientation and resolution, so each of those
                // three setters re-raises both CanvasWidth and CanvasHeight.
                if (SetField(ref _paperSize, value)) {
                    OnPropertyChanged(nameof(CanvasWidth));
                    OnPropertyChanged(nameof(CanvasHeight));
                }
            }
        }

        /// <summary>
        /// Compared as a plain string: only the exact value "Horizontal" swaps the sides. Any other
        /// text, including a different casing, is treated as vertical.
        /// </summary>
        private string _orientation = "Vertical";
        public string Orientation {
            get => _orientation;
            set {
                if (SetField(ref _orientation, value)) {
                    OnPropertyChanged(nameof(CanvasWidth));
                    OnPropertyChanged(nameof(CanvasHeight));
                }
            }
        }

        /// <summary>
        /// Only 600 changes the canvas size. Any other value, such as 300 or 1200, leaves the base
        /// dimensions as they are.
        /// </summary>
        private int _resolutionDpi = 600;
        public int ResolutionDpi {
            get => _resolutionDpi;
            set {
                if (SetField(ref _resolutionDpi, value)) {
                    OnPropertyChanged(nameof(CanvasWidth));
                    OnPropertyChanged(nameof(CanvasHeight));
                }
            }
        }

        private bool _print2PerPage;
        public bool Print2PerPage { get => _print2PerPage; set => SetField(ref _print2PerPage, value); }

        private bool _printToSecondaryPrinter;
        public bool PrintToSecondaryPrinter { get => _printToSecondaryPrinter; set => SetField(ref _printToSecondaryPrinter, value); }

        private Color _backgroundColor = Colors.White;
        public Color BackgroundColor { get => _backgroundColor; set => SetField(ref _backgroundColor, value); }

        /// <summary>
        /// Uses BaseHeight as the width when horizontal, then doubles the result at 600 dpi and
        /// rounds. For example, a base of 600 wide by 900 high gives a width of 1800 when
        /// horizontal at 600 dpi, and 600 when vertical at 300 dpi.
        /// </summary>
        public int CanvasWidth => (int)Math.Round((Orientation == "Horizontal" ? PaperSize.BaseHeight : PaperSize.BaseWidth) * (ResolutionDpi == 600 ? 2.0 : 1.0));
        public int CanvasHeight => (int)Math.Round((Orientation == "Horizontal" ? PaperSize.BaseWidth : PaperSize.BaseHeight) * (ResolutionDpi == 600 ? 2.0 : 1.0));

        public event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        protected bool SetField<T>(ref T field, T value, [CallerMemberName] string? name = null)
        {
            // Follows the same compare, assign and notify steps as the item class, returning true
            // only on a real change.
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(name);
            return true;
        }
    }
}
