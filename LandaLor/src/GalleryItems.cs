/*
 * The cards of the booth's gallery. GallerySessionItem is one printed frame of a session, with
 * what the print, reprint and share actions need (its video, printer, template and paper size);
 * its original shots are GalleryPhotoItem cards, loaded on demand into RawShots. Thumbnails come
 * from GalleryThumbnailManager: a card asks for its picture when the grid first reads it and
 * announces it once the background decode is done. The rows group up to three cards for the
 * three-column grid.
 */
using System.Collections.Generic;
using System.IO;
using System.Windows.Media;
using LandaLor.Models;

namespace LandaLor
{
    public class GallerySessionItem : NotifyBase
    {
        public string SessionId { get; set; } = "";
        public string? FramePath { get; set; }
        public string DisplayTime { get; set; } = "";
        public bool IsPortrait { get; set; }
        /// <summary>
        /// Originals counted by the gallery's folder scan, shown until RawShots is loaded.
        /// </summary>
        public int InitialRawCount { get; set; }
        public string? VideoPath { get; set; }
        public int PrinterIndex { get; set; }
        public string? TemplateId { get; set; }
        public string? PaperSize { get; set; }

        private List<GalleryPhotoItem>? _rawShots;
        public List<GalleryPhotoItem>? RawShots
        {
            get => _rawShots;
            set
            {
                if (SetProperty(ref _rawShots, value)) OnPropertyChanged(nameof(RawShotsCountText));
            }
        }

        public string RawShotsCountText => $"{(_rawShots != null && _rawShots.Count > 0 ? _rawShots.Count : InitialRawCount)} ảnh gốc";

        private bool _isSelected;
        public bool IsSelected { get => _isSelected; set => SetProperty(ref _isSelected, value); }

        public ImageSource? Thumbnail => GalleryThumbnailManager.Get(FramePath, 240, () => OnPropertyChanged(nameof(Thumbnail)));
    }

    public class GalleryPhotoItem : NotifyBase
    {
        public string? FilePath { get; set; }
        public string OriginalPhotoPath { get; set; } = "";
        public string? CompositePath { get; set; }
        public string DisplayTime { get; set; } = "";
        public string Title { get; set; } = "";
        public bool IsOriginalPhoto { get; set; }
        public bool IsPortrait { get; set; }
        public string SessionId { get; set; } = "";
        public int ShotIndex { get; set; }

        /// <summary>
        /// The shot as the gallery shows it while that file exists, otherwise the original.
        /// </summary>
        public string? EffectivePrintPath => !string.IsNullOrWhiteSpace(FilePath) && File.Exists(FilePath) ? FilePath : OriginalPhotoPath;

        public string OrientationLabel => IsPortrait ? "Dọc" : "Ngang";

        private bool _isSelected;
        public bool IsSelected { get => _isSelected; set => SetProperty(ref _isSelected, value); }

        public ImageSource? Thumbnail => GalleryThumbnailManager.Get(EffectivePrintPath, 260, () => OnPropertyChanged(nameof(Thumbnail)));
    }

    public sealed record GallerySessionRow(GallerySessionItem Item1, GallerySessionItem? Item2, GallerySessionItem? Item3);

    public sealed record GalleryPhotoRow(GalleryPhotoItem Item1, GalleryPhotoItem? Item2, GalleryPhotoItem? Item3);
}
