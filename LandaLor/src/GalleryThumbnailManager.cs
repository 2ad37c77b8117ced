/*
 * Small thumbnails for the gallery grid, decoded off the UI thread and kept per file path. Prewarm
 * starts the decode for the first cards before the grid asks for them; Get hands a card its
 * picture when it is ready, or starts the decode and calls the card back when it is done.
 * Invalidate forgets a file before it is deleted or replaced, so the next read decodes it again.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Media;

namespace LandaLor
{
    public static class GalleryThumbnailManager
    {
        private static readonly ConcurrentDictionary<string, Task<ImageSource?>> _thumbnails = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// One decode per path: a later request, whatever its width, shares the first one. A file
        /// that is missing or can't be decoded gives null.
        /// </summary>
        private static Task<ImageSource?> Load(string path, int decodePixelWidth) =>
            _thumbnails.GetOrAdd(path, p => Task.Run<ImageSource?>(() =>
            {
                try { return File.Exists(p) ? MainWindow.LoadExifOrientedBitmap(p, decodePixelWidth) : null; }
                catch { return null; }
            }));

        public static void Prewarm(IEnumerable<string?> paths, int decodePixelWidth)
        {
            foreach (var path in paths)
            {
                if (!string.IsNullOrWhiteSpace(path)) _ = Load(path, decodePixelWidth);
            }
        }

        public static ImageSource? Get(string? path, int decodePixelWidth, Action onLoaded)
        {
            if (string.IsNullOrWhiteSpace(path)) return null;
            var thumbnail = Load(path, decodePixelWidth);
            if (thumbnail.IsCompleted) return thumbnail.Result;
            thumbnail.ContinueWith(_ => onLoaded(), TaskScheduler.Default);
            return null;
        }

        public static void Invalidate(string path)
        {
            if (!string.IsNullOrWhiteSpace(path)) _thumbnails.TryRemove(path, out _);
        }
    }
}
