/*
 * Represents one captured shot. Setting FilePath loads a small frozen thumbnail from disk, and
 * FilePath with Index forms DisplayName, which is re-announced whenever either one changes.
 */
using System;
using System.IO;
using System.Windows.Media.Imaging;

namespace LandaLor.Models;

public sealed class PhotoCapture : NotifyBase
{
    private string _filePath = "";
    private int _index;
    private BitmapImage? _thumbnail;

    public int Index
    {
        get => _index;
        set
        {
            if (SetProperty(ref _index, value))
            {
                OnPropertyChanged(nameof(DisplayName));
            }
        }
    }

    public string FilePath
    {
        get => _filePath;
        set
        {
            if (SetProperty(ref _filePath, value))
            {
                // Runs only when the path actually changes; if the file at the same path is
                // rewritten, RefreshThumbnail reloads it.
                Thumbnail = LoadThumbnail(value);
                OnPropertyChanged(nameof(DisplayName));
            }
        }
    }

    public BitmapImage? Thumbnail
    {
        get => _thumbnail;
        private set => SetProperty(ref _thumbnail, value);
    }

    public string DisplayName => $"Tấm {Index}: {Path.GetFileName(FilePath)}";

    public void RefreshThumbnail()
    {
        Thumbnail = LoadThumbnail(FilePath);
    }

    private static BitmapImage? LoadThumbnail(string path)
    {
        // A missing file, an empty path or null gives a null thumbnail instead of an exception; an
        // existing path must be absolute for the Uri below.
        if (!File.Exists(path))
        {
            return null;
        }

        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        // OnLoad reads the whole image at EndInit, so the file is not held open. DecodePixelWidth
        // 220 decodes at that width with the height scaled to match, and Freeze lets the bitmap be
        // used from other threads.
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
        bitmap.DecodePixelWidth = 220;
        bitmap.UriSource = new Uri(path, UriKind.Absolute);
        bitmap.EndInit();
        bitmap.Freeze();
        return bitmap;
    }
}
