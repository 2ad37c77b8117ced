/*
 * Describes one on-screen sharing button for bindable layout editing: position, size, visibility,
 * action kind, opacity, text colour and an optional custom image. Computed [JsonIgnore] properties
 * turn these into WPF brushes, thickness and visibility values, and whether a custom image file
 * exists decides most of them. NotifyAppearanceChanged re-announces that whole set when the image
 * or look changes.
 */
using System;
using System.Linq;
using System.IO;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Media;

namespace LandaLor.Models;

public sealed class SharingButtonConfig : NotifyBase
{
    private string _id = "";
    private string _label = "";
    private int _x;
    private int _y;
    private int _width = 160;
    private int _height = 58;
    private bool _isVisible = true;
    private bool _isCustom;
    private string _actionKind = "None";
    private double _opacity = 1.0;
    private string _customImagePath = "";
    private string _textColor = "#FFFFFF";
    private bool _isSelected;

    public string Id { get => _id; set => SetProperty(ref _id, value); }
    public string Label { get => _label; set => SetProperty(ref _label, value); }
    
    public string TextColor
    {
        // Blank input and a blank stored value both read as #FFFFFF, and input is trimmed; any
        // other string is kept even if it is not a colour, and TextColorBrush handles that case.
        get => string.IsNullOrWhiteSpace(_textColor) ? "#FFFFFF" : _textColor;
        set
        {
            if (SetProperty(ref _textColor, string.IsNullOrWhiteSpace(value) ? "#FFFFFF" : value.Trim()))
            {
                OnPropertyChanged(nameof(TextColorBrush));
            }
        }
    }

    [JsonIgnore]
    public System.Windows.Media.Brush TextColorBrush
    {
        get
        {
            try
            {
                // A string ColorConverter cannot parse falls back to white instead of failing the
                // binding; a new brush is built on every read.
                return new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(TextColor));
            }
            catch { return System.Windows.Media.Brushes.White; }
        }
    }

    [JsonIgnore]
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (SetProperty(ref _isSelected, value))
            {
                OnPropertyChanged(nameof(SelectionBorderBrush));
                OnPropertyChanged(nameof(SelectionBorderThickness));
            }
        }
    }

    [JsonIgnore]
    public System.Windows.Media.Brush SelectionBorderBrush
    {
        get
        {
            // Selection outranks the custom image, which outranks the per-Id colour; an unselected
            // qr button without an image gets green, and an unknown Id gets the purple default.
            if (IsSelected) return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(56, 189, 248)); // Sky blue if selected
            if (HasCustomImage) return System.Windows.Media.Brushes.Transparent; // Completely transparent border for custom image

            return Id switch
            {
                "photobox" => new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(56, 189, 248)),    // #38BDF8
                "filters" => new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(232, 62, 114)),     // #E83E72
                "retake" => new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(59, 130, 246)),      // #3B82F6
                "quantity" => new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(143, 230, 220)),   // #8FE6DC
                "print" => new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(232, 62, 114)),       // #E83E72
                "qr" => new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(16, 185, 129)),          // #10B981
                "done" => new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(245, 158, 11)),        // #F59E0B
                "flip" => new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(6, 182, 212)),         // #06B6D4
                _ => new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(168, 85, 247))              // #A855F7 Default
            };
        }
    }

    [JsonIgnore]
    public double SelectionBorderThickness => IsSelected ? 3.5 : (HasCustomImage ? 0.0 : 2.0);

    public int X { get => _x; set => SetProperty(ref _x, value); }
    public int Y { get => _y; set => SetProperty(ref _y, value); }
    public int Width { get => _width; set => SetProperty(ref _width, value); }
    public int Height { get => _height; set => SetProperty(ref _height, value); }
    public double Opacity
    {
        get => _opacity;
        set
        {
            // With the 0.05 lower bound, opacity alone never reaches zero; changes also refresh
            // OpacityPercent.
            if (SetProperty(ref _opacity, Math.Clamp(value, 0.05, 1.0)))
            {
                OnPropertyChanged(nameof(OpacityPercent));
            }
        }
    }
    [JsonIgnore]
    public int OpacityPercent
    {
        get => (int)Math.Round(Opacity * 100.0);
        // The setter clamps to 5 to 100 first, so 0 becomes 0.05 and 150 becomes 1.0; the getter
        // rounds, so 0.333 reads as 33.
        set => Opacity = Math.Clamp(value, 5, 100) / 100.0;
    }
    public string CustomImagePath
    {
        get
        {
            // When the stored path names a missing file, its file name is looked up in turn in the
            // user buttons folder, the Buttons assets folder and, recursively, CloudAssets, and
            // the first existing hit is returned. The field is never rewritten, so each read
            // repeats the search, and serializing writes the resolved path.
            if (!string.IsNullOrWhiteSpace(_customImagePath) && !File.Exists(_customImagePath))
            {
                var fileName = Path.GetFileName(_customImagePath);
                if (!string.IsNullOrWhiteSpace(fileName))
                {
                    var potentialUserAsset = Path.Combine(Services.AppPaths.UserButtonsFolder, fileName);
                    if (File.Exists(potentialUserAsset)) return potentialUserAsset;

                    var potentialAssetsAsset = Path.Combine(Services.AppPaths.AssetsRoot, "Buttons", fileName);
                    if (File.Exists(potentialAssetsAsset)) return potentialAssetsAsset;

                    // THUẬT TOÁN THÔNG MINH VÉT CẠN THƯ MỤC GUID TẢI VỀ TỪ CLOUD (Self-Healing)
                    try
                    {
                        var cloudAssetsDir = Path.Combine(Services.AppPaths.UserRoot, "CloudAssets");
                        if (Directory.Exists(cloudAssetsDir))
                        {
                            var match = Directory.GetFiles(cloudAssetsDir, fileName, SearchOption.AllDirectories).FirstOrDefault();
                            if (match != null && File.Exists(match)) return match;

                            // Tìm file có chứa GUID nếu tên bị đổi định dạng RemoteFileName (buttons-GUID-timestamp.png)
                            var guidMatch = System.Text.RegularExpressions.Regex.Match(fileName, @"([a-fA-F0-9]{8}-[a-fA-F0-9]{4}-[a-fA-F0-9]{4}-[a-fA-F0-9]{4}-[a-fA-F0-9]{12})");
                            // A name holding a GUID in 8-4-4-4-12 hex form also matches any file
                            // whose name starts with that GUID; the first one GetFiles returns is
                            // used.
                            if (guidMatch.Success)
                            {
                                var guid = guidMatch.Groups[1].Value;
                                var match2 = Directory.GetFiles(cloudAssetsDir, guid + "*", SearchOption.AllDirectories).FirstOrDefault();
                                if (match2 != null && File.Exists(match2)) return match2;
                            }
                        }
                    }
                    catch { }
                }
            }
            // Errors in the folder search are swallowed, so the stored path is returned even if it
            // does not exist, and HasCustomImage then reports false.
            return _customImagePath;
        }
        set
        {
            // The value is trimmed and null is stored as empty; a change re-announces every
            // appearance property, since most of them depend on whether the image exists.
            if (SetProperty(ref _customImagePath, value?.Trim() ?? ""))
            {
                NotifyAppearanceChanged();
            }
        }
    }

    [JsonIgnore]
    public bool HasCustomImage => !string.IsNullOrWhiteSpace(CustomImagePath) && File.Exists(CustomImagePath);

    [JsonIgnore]
    public Visibility CustomImageVisibility => HasCustomImage ? Visibility.Visible : Visibility.Collapsed;

    [JsonIgnore]
    public Visibility DefaultContentVisibility => HasCustomImage ? Visibility.Collapsed : Visibility.Visible;

    [JsonIgnore]
    public Brush BorderBackground => HasCustomImage ? Brushes.Transparent : new SolidColorBrush(Color.FromArgb(238, 31, 36, 44));
    
    [JsonIgnore]
    public Brush ButtonBorderBrush => HasCustomImage ? Brushes.Transparent : new SolidColorBrush(Color.FromArgb(68, 255, 255, 255));

    /// <summary>
    /// Includes CustomImagePath because what its getter returns depends on files on disk, not only
    /// on the stored field; the method is public and also runs from the CustomImagePath setter.
    /// </summary>
    public void NotifyAppearanceChanged()
    {
        OnPropertyChanged(nameof(HasCustomImage));
        OnPropertyChanged(nameof(CustomImageVisibility));
        OnPropertyChanged(nameof(DefaultContentVisibility));
        OnPropertyChanged(nameof(BorderBackground));
        OnPropertyChanged(nameof(ButtonBorderBrush));
        OnPropertyChanged(nameof(TextColor));
        OnPropertyChanged(nameof(TextColorBrush));
        OnPropertyChanged(nameof(SelectionBorderBrush));
        OnPropertyChanged(nameof(SelectionBorderThickness));
        OnPropertyChanged(nameof(CustomImagePath));
    }

    public bool IsVisible { get => _isVisible; set => SetProperty(ref _isVisible, value); }
    public bool IsCustom { get => _isCustom; set => SetProperty(ref _isCustom, value); }
    /// <summary>
    /// Null becomes None and other values are trimmed, so " Print " is stored as "Print".
    /// </summary>
    public string ActionKind { get => _actionKind; set => SetProperty(ref _actionKind, value?.Trim() ?? "None"); }
}
