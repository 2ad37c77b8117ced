/*
 * Represents one photo slot on the layout screen where shots are placed. Position and size come
 * from the PhotoSlot template. Slot and SlotNumber are plain auto-properties that raise no events,
 * so the SlotLeft, SlotTop, SlotWidth, SlotHeight and SlotNumberText values shown by a binding do
 * not follow a later reassignment. AssignedPhotoPath and IsSelected drive every brush, visibility
 * and thickness, which are rebuilt on each read. Unlike PhotoCapture, it implements
 * INotifyPropertyChanged itself, so property names are passed explicitly.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace LandaLor.Models;

/// <summary>
/// Model biểu diễn một slot ảnh trong màn hình "Chọn kiểu ảnh".
/// </summary>
public sealed class PhotoSlotSelectionModel : INotifyPropertyChanged
{
    private BitmapSource? _croppedPhoto;
    private string? _assignedPhotoPath;
    private int? _assignedPhotoNumber;
    private bool _isSelected;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Mẫu Slot từ cấu hình khung ảnh (Trang, Vị trí X, Y, Chiều rộng, Cao).</summary>
    public PhotoSlot Slot { get; set; } = new PhotoSlot();

    /// <summary>Số thứ tự của slot trong layout (bắt đầu từ 1).</summary>
    public int SlotNumber { get; set; }

    /// <summary>Tọa độ Left của khung ảnh trong layout.</summary>
    public double SlotLeft => Slot.Left;

    /// <summary>Tọa độ Top của khung ảnh trong layout.</summary>
    public double SlotTop => Slot.Top;

    /// <summary>Chiều rộng của khung ảnh trong layout.</summary>
    public double SlotWidth => Slot.Width;

    /// <summary>Chiều cao của khung ảnh trong layout.</summary>
    public double SlotHeight => Slot.Height;

    /// <summary>Văn bản nhãn ô số (Ô 1, Ô 2...).</summary>
    public string SlotNumberText => $"Ô {SlotNumber}";

    /// <summary>Văn bản chữ mờ gợi ý khi chưa có ảnh được chọn.</summary>
    public string PlaceholderText => "+ Chạm đặt ảnh";

    /// <summary>Đường dẫn file gốc của ảnh được gán vào ô này (nếu có).</summary>
    public string? AssignedPhotoPath
    {
        get => _assignedPhotoPath;
        set
        {
            // Every property that reads IsFilled is announced here, and an empty string counts as
            // no photo, the same as null. A new property derived from the path must be added to
            // this list, or the view will not refresh it.
            if (_assignedPhotoPath != value)
            {
                _assignedPhotoPath = value;
                OnPropertyChanged(nameof(AssignedPhotoPath));
                OnPropertyChanged(nameof(IsFilled));
                OnPropertyChanged(nameof(FilledVisibility));
                OnPropertyChanged(nameof(EmptyVisibility));
                OnPropertyChanged(nameof(BorderBrush));
                OnPropertyChanged(nameof(BorderThickness));
                OnPropertyChanged(nameof(BackgroundBrush));
            }
        }
    }

    /// <summary>Số thứ tự gốc của tấm ảnh được gán vào ô này (để liên kết lùi).</summary>
    public int? AssignedPhotoNumber
    {
        get => _assignedPhotoNumber;
        set
        {
            // Stored independently of the path: clearing AssignedPhotoPath leaves this number and
            // CroppedPhoto as they were, so callers clear each one.
            if (_assignedPhotoNumber != value)
            {
                _assignedPhotoNumber = value;
                OnPropertyChanged(nameof(AssignedPhotoNumber));
            }
        }
    }

    /// <summary>Ảnh bitmap đã được Cắt khung (Cropped) khớp vào layout để hiển thị bên trong ô trên màn hình chọn ảnh.</summary>
    public BitmapSource? CroppedPhoto
    {
        get => _croppedPhoto;
        set
        {
            // Compared by reference, so assigning a newly created bitmap always raises the event.
            if (_croppedPhoto != value)
            {
                _croppedPhoto = value;
                OnPropertyChanged(nameof(CroppedPhoto));
            }
        }
    }

    /// <summary>Đánh dấu ô đang được chọn hiện tại.</summary>
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (_isSelected != value)
            {
                _isSelected = value;
                OnPropertyChanged(nameof(IsSelected));
                // BackgroundBrush is not announced because it depends only on IsFilled.
                OnPropertyChanged(nameof(BorderBrush));
                OnPropertyChanged(nameof(BorderThickness));
            }
        }
    }

    /// <summary>Kiểm tra ô này đã chứa ảnh hay chưa.</summary>
    public bool IsFilled => !string.IsNullOrEmpty(AssignedPhotoPath);

    /// <summary>Hiển thị ảnh đã gán hay không.</summary>
    public Visibility FilledVisibility => IsFilled ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>Hiển thị viền và placeholder "+ Chạm đặt ảnh" khi ô trống.</summary>
    public Visibility EmptyVisibility => !IsFilled ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>Màu viền của ô theo trạng thái Selected / Filled / Empty.</summary>
    public Brush BorderBrush
    {
        get
        {
            // Selection is checked first, so a selected slot shows the pink border whether or not
            // it holds a photo; a new brush is created on every read. Selecting a filled slot also
            // widens its border from 2 to 4 units on every side.
            if (IsSelected)
            {
                return new SolidColorBrush(Color.FromRgb(0xD9, 0x36, 0x72)); // Accent / Hồng
            }
            return !IsFilled
                ? new SolidColorBrush(Color.FromArgb(0xB4, 0xFF, 0xFF, 0xFF)) // Viền trắng mờ nhạt để phân biệt ô trống
                : new SolidColorBrush(Color.FromArgb(0xA0, 0xFF, 0xFF, 0xFF)); // Viền trắng mảnh nhạt cho ô đã có ảnh
        }
    }

    /// <summary>Độ dày viền: khi Selected 4px, bình thường 2px.</summary>
    public Thickness BorderThickness => IsSelected ? new Thickness(4) : new Thickness(2);

    /// <summary>Nền của placeholder: khi trống là lớp mờ tối ấm, khi đã gán là trong suốt.</summary>
    public Brush BackgroundBrush
    {
        get
        {
            // Depends only on the path, so selection never changes the slot's background.
            return !IsFilled
                ? new SolidColorBrush(Color.FromArgb(0x5A, 0x14, 0x19, 0x23)) // Nền ấm tối 35% khi trống
                : Brushes.Transparent;
        }
    }

    /// <summary>
    /// Callers pass names by nameof, so each string matches a property and bindings refresh after
    /// renames.
    /// </summary>
    private void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
