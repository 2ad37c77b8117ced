/*
 * Holds the items a capture screen binds to. RawSessionPhotoItem describes one finished session
 * photo and derives its label, badge colour, title and print note from IsPortrait and Index.
 * CaptureSlotProgressItem drives one live slot tile whose size, canvas position, thumbnail and
 * state flags can change at run time. Each slot-tile setter raises PropertyChanged for its own
 * name and for every computed property that reads it, so bound brushes, visibilities and font size
 * refresh on their own. Brushes are frozen, so they cannot be altered after creation and can be
 * shared.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace LandaLor
{
    /// <summary>
    /// One captured photo. Its auto-properties raise no PropertyChanged, so bindings see the values
    /// present when they read them.
    /// </summary>
    public class RawSessionPhotoItem : System.ComponentModel.INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string name = null) =>
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));

        public int Index { get; set; }
        public string OriginalPath { get; set; } = "";
        public string BeautifiedPath { get; set; } = "";
        /// <summary>
        /// Prefers the beautified file only while its path is non-empty and the file exists at the
        /// moment of reading. Otherwise it returns the original path, so a deleted beautified file
        /// falls back silently.
        /// </summary>
        public string EffectivePath => (!string.IsNullOrEmpty(BeautifiedPath) && System.IO.File.Exists(BeautifiedPath)) ? BeautifiedPath : OriginalPath;
        public System.Windows.Media.ImageSource? Thumbnail { get; set; }
        public bool IsPortrait { get; set; }
        public int UserRotationAngle { get; set; }

        public string OrientationLabel => IsPortrait ? "Dọc" : "Ngang";
        /// <summary>
        /// Builds and freezes a new brush on every read rather than caching one.
        /// </summary>
        public System.Windows.Media.Brush OrientationBadgeBg => IsPortrait ? CreateFrozenBrush("#10B981") : CreateFrozenBrush("#6366F1");
        public string ShotTitle => "Ảnh #" + Index;
        public string AutoRotatePrintNote => IsPortrait ? "Khổ dọc: Tự xoay ngang in chuẩn 4x6 (600 DPI) tràn viền" : "Khổ ngang: In chuẩn 4x6 (600 DPI) tràn viền";

        private static System.Windows.Media.Brush CreateFrozenBrush(string hex)
        {
            var brush = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));
            brush.Freeze();
            return brush;
        }
    }

    public class CaptureSlotProgressItem : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// These brushes are shared by all tiles. The eight-digit hex values carry the alpha byte
        /// first, so those brushes are partly see-through.
        /// </summary>
        private static readonly System.Windows.Media.Brush _pinkBrush = CreateFrozenBrush("#FF0055");
        private static readonly System.Windows.Media.Brush _activeBgBrush = CreateFrozenBrush("#40FF0055");
        private static readonly System.Windows.Media.Brush _defaultBorderBrush = CreateFrozenBrush("#80FFFFFF");
        private static readonly System.Windows.Media.Brush _defaultBgBrush = CreateFrozenBrush("#25FFFFFF");
        private static readonly System.Windows.Media.Brush _completedBorderBrush = CreateFrozenBrush("#60FFFFFF");

        private static System.Windows.Media.Brush CreateFrozenBrush(string hex)
        {
            var brush = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));
            brush.Freeze();
            return brush;
        }

        private int _slotIndex;
        public int SlotIndex { get => _slotIndex; set { _slotIndex = value; OnPropertyChanged("SlotIndex"); } }

        private bool _isActive;
        /// <summary>
        /// Notifications fire only on a real change. BorderBrush and BackgroundBrush are
        /// re-announced because they are computed from this flag.
        /// </summary>
        public bool IsActive
        {
            get => _isActive;
            set
            {
                if (_isActive != value)
                {
                    _isActive = value;
                    OnPropertyChanged("IsActive");
                    OnPropertyChanged("BorderBrush");
                    OnPropertyChanged("BackgroundBrush");
                }
            }
        }

        private bool _isCompleted;
        /// <summary>
        /// Completion switches the tile from its number to the badge and thumbnail, so all three
        /// visibilities and both brushes are re-announced.
        /// </summary>
        public bool IsCompleted
        {
            get => _isCompleted;
            set
            {
                if (_isCompleted != value)
                {
                    _isCompleted = value;
                    OnPropertyChanged("IsCompleted");
                    OnPropertyChanged("CompletedBadgeVisibility");
                    OnPropertyChanged("NumberVisibility");
                    OnPropertyChanged("ThumbnailVisibility");
                    OnPropertyChanged("BorderBrush");
                    OnPropertyChanged("BackgroundBrush");
                }
            }
        }

        public Visibility CompletedBadgeVisibility => IsCompleted ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

        private System.Windows.Media.ImageSource? _thumbnail;
        public System.Windows.Media.ImageSource? Thumbnail { get => _thumbnail; set { _thumbnail = value; OnPropertyChanged("Thumbnail"); } }

        private double _width = 145;
        public double Width { get => _width; set { _width = value; OnPropertyChanged("Width"); OnPropertyChanged("NumberFontSize"); } }
        private double _height = 110;
        public double Height { get => _height; set { _height = value; OnPropertyChanged("Height"); OnPropertyChanged("NumberFontSize"); } }
        private double _canvasLeft;
        public double CanvasLeft { get => _canvasLeft; set { _canvasLeft = value; OnPropertyChanged("CanvasLeft"); } }
        private double _canvasTop;
        public double CanvasTop { get => _canvasTop; set { _canvasTop = value; OnPropertyChanged("CanvasTop"); } }
        /// <summary>
        /// Scales the slot number with tile height, rounded and held between 16 and 56. The default
        /// height of 110 gives 46.2, rounded to 46. A height of 200 gives 84, capped at 56. A
        /// height of 30 gives 13, raised to 16.
        /// </summary>
        public double NumberFontSize => Math.Clamp(Math.Round(Height * 0.42), 16, 56);

        public Visibility NumberVisibility => IsCompleted ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        public Visibility ThumbnailVisibility => IsCompleted ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

        /// <summary>
        /// Active state wins over completed, so a tile that is both keeps the pink border and the
        /// tinted background.
        /// </summary>
        public Brush BorderBrush => IsActive ? _pinkBrush : (IsCompleted ? _completedBorderBrush : _defaultBorderBrush);
        /// <summary>
        /// A completed, inactive tile has a fully transparent background behind its thumbnail.
        /// </summary>
        public Brush BackgroundBrush => IsActive ? _activeBgBrush : (IsCompleted ? Brushes.Transparent : _defaultBgBrush);

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
    }
}
