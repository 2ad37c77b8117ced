/*
 * Reads and writes JSON files with shared serializer options. A write goes through a temporary
 * file swapped into place, so the target holds either the old or the new content, and the previous
 * version is kept as ".bak". Read falls back to that backup when the main file cannot be read or
 * parsed, then copies it back over the main file. Writes to one full path are serialized by a
 * per-path lock, while reads take no lock.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace LandaLor.Services;

public static class JsonFile
{
    /// <summary>
    /// Property names match case-insensitively on read. Relaxed escaping leaves non-ASCII
    /// characters unescaped in written files.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    /// <summary>
    /// Keys are full paths compared ignoring case. Entries are never removed.
    /// </summary>
    private static readonly ConcurrentDictionary<string, object> PathLocks =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// If the backup also fails to parse, its exception propagates. If there is no backup, or it
    /// parses to null, the original error is rethrown. A main file that parses to null skips the
    /// backup and reaches the final throw.
    /// </summary>
    public static T? Read<T>(string path)
    {
        try
        {
            var value = JsonSerializer.Deserialize<T>(File.ReadAllText(path, Encoding.UTF8), Options);
            if (value is not null) return value;
        }
        catch
        {
            var backup = path + ".bak";
            if (File.Exists(backup))
            {
                var value = JsonSerializer.Deserialize<T>(File.ReadAllText(backup, Encoding.UTF8), Options);
                if (value is not null)
                {
                    try
                    {
                        File.Copy(backup, path, overwrite: true);
                    }
                    catch
                    {
                        // Keep recoverable in-memory copy even if restore fails.
                    }
                    return value;
                }
            }

            throw;
        }

        throw new InvalidOperationException("Could not read JSON file: " + path);
    }

    public static void Write<T>(string path, T value)
    {
        // Normalizing first makes relative and absolute spellings of one file share a lock.
        var full = Path.GetFullPath(path);
        var gate = PathLocks.GetOrAdd(full, _ => new object());
        lock (gate)
        {
            var dir = Path.GetDirectoryName(full);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value, Options));
            WriteBytesCrashSafe(full, bytes);
        }
    }

    /// <summary>
    /// Takes no lock itself. The GUID in the temp name keeps concurrent calls apart, and CreateNew
    /// fails rather than reuse an existing file. WriteThrough plus Flush(true) puts the bytes on
    /// disk before the swap.
    /// </summary>
    public static void WriteBytesCrashSafe(string fullPath, byte[] bytes)
    {
        var dir = Path.GetDirectoryName(fullPath);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        var tmp = fullPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // Recovery copy when swapping: https://learn.microsoft.com/en-us/dotnet/api/system.io.file.replace
        var bak = fullPath + ".bak";
        try
        {
            using (var fs = new FileStream(
                       tmp,
                       FileMode.CreateNew,
                       FileAccess.Write,
                       FileShare.None,
                       bufferSize: 64 * 1024,
                       FileOptions.WriteThrough))
            {
                fs.Write(bytes, 0, bytes.Length);
                fs.Flush(flushToDisk: true);
            }

            if (File.Exists(fullPath))
            {
                try
                {
                    // Replace moves the previous content to ".bak". If it fails, the plain move
                    // overwrites without a backup. A first write has no existing file, so no
                    // backup is made.
                    File.Replace(tmp, fullPath, bak, ignoreMetadataErrors: true);
                    return;
                }
                catch
                {
                    File.Move(tmp, fullPath, overwrite: true);
                    return;
                }
            }

            File.Move(tmp, fullPath, overwrite: true);
        }
        finally
        {
            // The temp file remains only after a failure, since a successful swap moves it away.
            try
            {
                if (File.Exists(tmp)) File.Delete(tmp);
            }
            catch
            {
                /* ignore */
            }
        }
    }
}
