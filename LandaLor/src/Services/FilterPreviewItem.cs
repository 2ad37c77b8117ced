/*
 * Wraps a photo effect definition as a bindable preview tile that exposes the effect's id and
 * name, a settable thumbnail and a selection flag. The border brush and thickness are computed
 * from the flag each time they are read, so changing IsSelected also raises change notices for
 * both.
 */
using System.Windows;
using System.Windows.Media;
using LandaLor.Models;

namespace LandaLor.Services;

public sealed class FilterPreviewItem : NotifyBase
{
    private PhotoEffectDefinition _effect;
    private ImageSource? _thumbnail;
    private bool _isSelected;

    public FilterPreviewItem(PhotoEffectDefinition effect)
    {
        _effect = effect;
    }

    public PhotoEffectDefinition Effect => _effect;
    public string Id => _effect.Id;
    public string Name => _effect.Name;
    
    public ImageSource? Thumbnail
    {
        get => _thumbnail;
        set => SetProperty(ref _thumbnail, value);
    }

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // The border notices are raised only when SetProperty reports that the flag actually
            // changed.
            if (SetProperty(ref _isSelected, value))
            {
                OnPropertyChanged(nameof(SelectionBorderBrush));
                OnPropertyChanged(nameof(SelectionBorderThickness));
            }
        }
    }

    /// <summary>
    /// Each read builds a new brush: opaque sky blue when selected, otherwise white with alpha 51
    /// of 255.
    /// </summary>
    public Brush SelectionBorderBrush => IsSelected 
        ? new SolidColorBrush(Color.FromRgb(56, 189, 248))
        : new SolidColorBrush(Color.FromArgb(51, 255, 255, 255)); // 20% opacity white

    public Thickness SelectionBorderThickness => IsSelected 
        ? new Thickness(3) 
        : new Thickness(1);
}
