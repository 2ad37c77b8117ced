/*
 * Represents one shot in the strip of thumbnails below the slot layout. ShotNumber, FilePath and
 * Thumbnail are plain values that raise no events. IsSelected and AssignedSlotNumber drive the
 * badge, border and highlight, which are recomputed on each read and announced when either one
 * changes.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace LandaLor.Models;

/// <summary>
/// Model biểu diễn một thumbnail ảnh trên dải ảnh ngang dưới cùng của màn hình chọn vị trí ảnh.
/// </summary>
public sealed class PhotoThumbnailSelectionModel : INotifyPropertyChanged
{
    private bool _isSelected;
    private int? _assignedSlotNumber;

    public event PropertyChangedEventHandler? PropertyChanged;

    public int ShotNumber { get; set; }
    public string FilePath { get; set; } = "";
    public BitmapImage? Thumbnail { get; set; }

    /// <summary>Nhãn bo góc gọn gàng "Ảnh 1"</summary>
    public string ShotBadgeText => $"Ảnh {ShotNumber}";

    /// <summary>Trạng thái thumbnail đang được chọn</summary>
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (_isSelected != value)
            {
                _isSelected = value;
                OnPropertyChanged(nameof(IsSelected));
                OnPropertyChanged(nameof(BorderBrush));
                OnPropertyChanged(nameof(SelectionHighlightBrush));
            }
        }
    }

    /// <summary>Số thứ tự ô khung (Ô 1, Ô 2...) mà ảnh này đã được gán vào (null nếu chưa dùng)</summary>
    public int? AssignedSlotNumber
    {
        get => _assignedSlotNumber;
        set
        {
            // Null means the shot is in no slot. For example, setting 2 makes IsAssigned true,
            // shows the badge and sets StatusBadgeText to "✓ Đã vào Ô 2".
            if (_assignedSlotNumber != value)
            {
                _assignedSlotNumber = value;
                OnPropertyChanged(nameof(AssignedSlotNumber));
                OnPropertyChanged(nameof(IsAssigned));
                OnPropertyChanged(nameof(StatusBadgeVisibility));
                OnPropertyChanged(nameof(StatusBadgeText));
                OnPropertyChanged(nameof(BorderBrush));
            }
        }
    }

    /// <summary>Đã được gán vào một ô slot nào đó hay chưa</summary>
    public bool IsAssigned => AssignedSlotNumber.HasValue;

    /// <summary>Hiển thị huy hiệu trạng thái khi ảnh đã được gán vào ô</summary>
    public Visibility StatusBadgeVisibility => IsAssigned ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>Nội dung chữ hiển thị trên huy hiệu trạng thái (ví dụ "✓ Đã vào Ô 1")</summary>
    public string StatusBadgeText => IsAssigned ? $"✓ Đã vào Ô {AssignedSlotNumber}" : "";

    /// <summary>Màu viền của thumbnail</summary>
    public Brush BorderBrush
    {
        get
        {
            // Priority is selected, then assigned, then default. A shot that is both selected and
            // placed shows pink until it is deselected, and then the green border appears.
            if (IsSelected)
            {
                return new SolidColorBrush(Color.FromRgb(0xD9, 0x36, 0x72)); // Hồng Photobooth Đậm nét khi đang nhấn chọn
            }
            if (IsAssigned)
            {
                return new SolidColorBrush(Color.FromArgb(0xC8, 0x2E, 0xA0, 0x43)); // Viền xanh lục mờ khi đã có trong khung
            }
            return new SolidColorBrush(Color.FromArgb(0x3C, 0xFF, 0xFF, 0xFF)); // Viền trắng mờ mặc định
        }
    }

    /// <summary>Màu hồng đánh dấu khi thumbnail đang được nhấn chọn</summary>
    public Brush SelectionHighlightBrush
    {
        get
        {
            // Transparent unless selected, so only thumbnails whose IsSelected is true get the
            // pink highlight.
            return !IsSelected
                ? Brushes.Transparent
                : new SolidColorBrush(Color.FromRgb(0xD9, 0x36, 0x72)); // Màu hồng đặc trưng
        }
    }

    /// <summary>
    /// Names are passed explicitly, so each string must match a property for bindings to refresh;
    /// nameof keeps them in step with renames.
    /// </summary>
    private void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
