/*
 * Loads image files and byte arrays into frozen WPF bitmaps, and holds two small helpers for error
 * dialogs and capture-mode display names. LoadExifOrientedBitmap is the main entry point. It reads
 * an orientation value from the file's metadata, decodes the image by URI, and wraps it in a
 * rotation when needed. If anything in that path throws, it hands off to the stream-based
 * LoadBitmap, which retries on IO errors. Every returned bitmap is fully decoded on load and
 * frozen, so the file is not kept open.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Media3D;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Text.Json;
using System.Threading;
using LandaLor.Models;
using LandaLor.Services;
using QRCoder;

namespace LandaLor;

public partial class MainWindow : Window, INotifyPropertyChanged
{
    /// <summary>
    /// Returns the decoded image rotated by 90, 180 or 270 degrees for orientation values 6, 3 and
    /// 8. Any other value, or metadata that can't be read, leaves the image unrotated.
    /// decodePixelWidth applies to the stored, unrotated pixels, so for values 6 and 8 it ends up
    /// as the displayed height. Example: a value of 6 with width 800 gives an image 800 pixels
    /// tall.
    /// </summary>
    internal static BitmapSource LoadExifOrientedBitmap(string path, int decodePixelWidth = 0)
    {
        try
        {
            // Starts at 1, which the switch below maps to no transform, so a metadata failure or a
            // missing tag keeps the image upright.
            int rotation = 1;
            try
            {
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                // DelayCreation with no caching reads only what is needed to inspect frame
                // metadata; the pixels are decoded separately below.
                var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None);
                if (decoder.Frames.Count > 0 && decoder.Frames[0].Metadata is BitmapMetadata metadata)
                {
                    if (metadata.ContainsQuery("/app1/ifd/{ushort=274}"))
                    {
                        var value = metadata.GetQuery("/app1/ifd/{ushort=274}");
                        // The query can return the value boxed as either ushort or int, so both
                        // are accepted; any other type leaves rotation at 1.
                        if (value is ushort u) rotation = u;
                        else if (value is int i) rotation = i;
                    }
                }
            }
            catch
            {
                // Fallback read error.
            }

            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad decodes everything during EndInit, which is what lets the frozen result
            // outlive any file handle.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            if (decodePixelWidth > 0)
            {
                bitmap.DecodePixelWidth = decodePixelWidth;
            }
            // An absolute URI is required here; a relative path throws, and the outer catch then
            // falls back to the stream loader.
            bitmap.UriSource = new Uri(path, UriKind.Absolute);
            bitmap.EndInit();
            // Freezing makes the bitmap read-only and usable from threads other than the one that
            // created it.
            bitmap.Freeze();

            Transform? transform = rotation switch
            {
                6 => new RotateTransform(90),
                8 => new RotateTransform(270),
                3 => new RotateTransform(180),
                _ => null
            };

            if (transform != null)
            {
                var transformed = new TransformedBitmap(bitmap, transform);
                transformed.Freeze();
                return transformed;
            }

            return bitmap;
        }
        catch
        {
            // Any failure on the URI path, such as a bad path or a decode error, is retried
            // through the stream loader without rotation.
            return LoadBitmap(path, decodePixelWidth);
        }
    }

    /// <summary>
    /// Opens the file with FileShare.ReadWrite so it can still be read while another process has it
    /// open for writing. Up to five attempts are made, 100 ms apart, but only IOException is
    /// retried. Any other exception, or an IOException on the fifth attempt, propagates to the
    /// caller.
    /// </summary>
    private static BitmapImage LoadBitmap(string path, int decodePixelWidth = 0)
    {
        for (int attempt = 0; attempt < 5; attempt++)
        {
            try
            {
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                if (decodePixelWidth > 0)
                {
                    bitmap.DecodePixelWidth = decodePixelWidth;
                }
                bitmap.StreamSource = stream;
                // The stream is disposed when the method returns; OnLoad has already copied all
                // pixels by this point.
                bitmap.EndInit();
                bitmap.Freeze();
                return bitmap;
            }
            catch (IOException) when (attempt < 4)
            {
                Thread.Sleep(100);
            }
        }

        using var fallbackStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        var fallbackBitmap = new BitmapImage();
        fallbackBitmap.BeginInit();
        fallbackBitmap.CacheOption = BitmapCacheOption.OnLoad;
        if (decodePixelWidth > 0)
        {
            fallbackBitmap.DecodePixelWidth = decodePixelWidth;
        }
        fallbackBitmap.StreamSource = fallbackStream;
        fallbackBitmap.EndInit();
        fallbackBitmap.Freeze();
        return fallbackBitmap;
    }

    /// <summary>
    /// DecodePixelWidth is always assigned; a value of 0 leaves the image at its native width.
    /// </summary>
    private static BitmapImage LoadBitmap(byte[] imageBytes, int decodePixelWidth)
    {
        var bitmap = new BitmapImage();
        using var stream = new MemoryStream(imageBytes);
        bitmap.BeginInit();
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.DecodePixelWidth = decodePixelWidth;
        bitmap.StreamSource = stream;
        bitmap.EndInit();
        bitmap.Freeze();
        return bitmap;
    }

    private static void ShowError(Exception ex)
    {
        MessageBox.Show(ex.Message, "LANDALOR", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    /// <summary>
    /// Matching ignores case, and unknown modes are returned unchanged. Example: "GIF" and "gif"
    /// both map to "GIF", while "timelapse" comes back as "timelapse".
    /// </summary>
    private static string GetModeDisplayName(string mode) => mode.ToLowerInvariant() switch
    {
        "photo" => "Chụp ảnh",
        "gif" => "GIF",
        "boomerang" => "Boomerang",
        "video" => "Video",
        _ => mode
    };
}
