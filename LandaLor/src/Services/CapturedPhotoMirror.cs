/*
 * Writes a left-right flipped copy of a photo next to the source, with a _mirrored suffix, and
 * returns its path. The stored orientation is applied before the flip so the copy matches the
 * image as it is displayed. An existing mirror that is not older than the source is returned as
 * is, so repeated calls for the same shot skip decoding.
 */
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace LandaLor.Services;

public static class CapturedPhotoMirror
{
    /// <summary>
    /// Blank or missing paths are returned unchanged, with null turned into an empty string. PNG
    /// sources stay PNG; any other extension is written as JPEG at quality 98.
    /// </summary>
    public static string Create(string source)
    {
        if (string.IsNullOrWhiteSpace(source) || !File.Exists(source))
            return source ?? "";
        bool pngSource = Path.GetExtension(source).Equals(
            ".png", StringComparison.OrdinalIgnoreCase);
        string outputExtension = pngSource ? ".png" : ".jpg";
        string folder = Path.GetDirectoryName(source)!;
        string name = Path.GetFileNameWithoutExtension(source);
        DateTime sourceTime = File.GetLastWriteTimeUtc(source);
        string output = Path.Combine(folder, name + "_mirrored" + outputExtension);
        if (File.Exists(output) && File.GetLastWriteTimeUtc(output) >= sourceTime)
            return output;
        // A mirror in the other format also counts as current: photo.jpg with a fresh
        // photo_mirrored.png next to it returns that PNG.
        string alternateOutputExtension = pngSource ? ".jpg" : ".png";
        string alternateOutput = Path.Combine(
            folder, name + "_mirrored" + alternateOutputExtension);
        if (File.Exists(alternateOutput) &&
            File.GetLastWriteTimeUtc(alternateOutput) >= sourceTime)
        {
            return alternateOutput;
        }

        // FileShare.ReadWrite lets the source be read while another handle still has it open for
        // writing.
        using var stream = new FileStream(
            source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        ushort orientation = 1;
        // Any failure reading metadata leaves orientation at 1, which applies no rotation.
        try
        {
            var decoder = BitmapDecoder.Create(
                stream, BitmapCreateOptions.IgnoreColorProfile,
                BitmapCacheOption.None);
            if (decoder.Frames.Count > 0 &&
                decoder.Frames[0].Metadata is BitmapMetadata metadata &&
                metadata.ContainsQuery("System.Photo.Orientation"))
            {
                object? value = metadata.GetQuery("System.Photo.Orientation");
                if (value is not null)
                    orientation = Convert.ToUInt16(value);
            }
        }
        catch { }

        // The stream is rewound because the metadata decoder has already read from it; OnLoad
        // decodes the whole image before the using block closes the stream.
        stream.Position = 0;
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = stream;
        image.EndInit();
        image.Freeze();
        BitmapSource displayedOrientation = image;
        // Only orientation values 3, 6 and 8 rotate; every other value leaves the image unrotated.
        Transform? orientationTransform = orientation switch
        {
            3 => new RotateTransform(180),
            6 => new RotateTransform(90),
            8 => new RotateTransform(270),
            _ => null
        };
        if (orientationTransform is not null)
        {
            var rotated = new TransformedBitmap(image, orientationTransform);
            rotated.Freeze();
            displayedOrientation = rotated;
        }

        var transformed = new TransformedBitmap(
            displayedOrientation, new ScaleTransform(-1, 1));
        transformed.Freeze();
        BitmapEncoder encoder = outputExtension == ".png"
            ? new PngBitmapEncoder()
            : new JpegBitmapEncoder { QualityLevel = 98 };
        encoder.Frames.Add(BitmapFrame.Create(transformed));
        // Encoding goes to a uniquely named temporary file that is then moved over the output, so
        // the output path is replaced only after encoding finishes and concurrent calls do not
        // share a temporary name.
        string temporary = output + "." + Guid.NewGuid().ToString("N") + ".tmp";
        using (var file = File.Create(temporary))
        {
            encoder.Save(file);
        }
        File.Move(temporary, output, overwrite: true);
        return output;
    }
}
