/*
 * Manages the kiosk's filter catalogue and renders filters onto bitmaps. The catalogue is a JSON
 * list on disk with an in-memory copy. LoadAll reads the list, repairs it and rewrites it when
 * needed, and every edit method follows the same pattern: load, change the list, then pass it to
 * SaveAll, which renumbers, refreshes the cache and writes the file. XMP presets are copied into
 * the preset store folder, identified by their SHA-256 hash, and drawn by the XMP service or a GPU
 * shader. Built-in looks run through a per-pixel loop whose result is blended with the original by
 * intensity.
 */
using System.Buffers;
using System.IO;
using System.Runtime;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;

namespace LandaLor.Services;

/// <summary>
/// Aplica filter preset theo intensity 0-100 (blend với ảnh gốc).
/// </summary>
public static class PhotoEffectCatalog
{
    /// <summary>
    /// Used both to write the catalogue and to read it back, so saved files are indented JSON.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };
    /// <summary>
    /// Guards only the swaps and reads of _cachedEffects; the file reads and writes outside it are
    /// not serialised by this lock.
    /// </summary>
    private static readonly object CacheLock = new();
    /// <summary>
    /// Leaves one core free for the UI where possible, e.g. 8 logical processors give 7 workers,
    /// and a single-core machine still gets 1.
    /// </summary>
    private static readonly ParallelOptions Workers = new()
    {
        MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount - 1),
    };

    /// <summary>
    /// Null until the first successful load or save. It holds its own list, and callers get a copy
    /// of that list, but both lists point to the same PhotoEffectDefinition objects.
    /// </summary>
    private static List<PhotoEffectDefinition>? _cachedEffects;

    /// <summary>
    /// Tables indexed by an 8-bit value so the pixel loop avoids Math.Pow. For example,
    /// BwGlamLut[128] is about 0.502^0.85 × 265 ≈ 147.5, and BwGlamLut[255] would be 265 but is
    /// capped at 255.
    /// </summary>
    private static readonly float[] BwGlamLut = BuildPowLut(0.85, 265.0);
    private static readonly float[] XProRLut = BuildPowLut(1.20, 280.0);
    private static readonly float[] XProGLut = BuildPowLut(1.10, 260.0);
    private static readonly float[] XProBLut = BuildPowLut(1.30, 240.0);

    /// <summary>
    /// Maps each byte value i to min(255, (i/255)^gamma × scale), so entries stay in 0..255 and
    /// need no clamping later.
    /// </summary>
    private static float[] BuildPowLut(double gamma, double scale)
    {
        var lut = new float[256];
        for (int i = 0; i < 256; i++)
        {
            lut[i] = (float)Math.Min(255.0, Math.Pow(i / 255.0, gamma) * scale);
        }
        return lut;
    }



    /// <summary>
    /// Bộ preset mặc định (cố định); dùng khi chưa có file cấu hình.
    /// </summary>
    public static List<PhotoEffectDefinition> GetDefaultEffects() =>
    [
        new()
        {
            // Each call builds new objects, so callers such as ResetToDefaults and LoadAll can
            // change or save the result without touching lists they received earlier.
            Id = "normal",
            Name = "Gốc (Không lọc)",
            Description = "Màu sắc trung thực từ máy ảnh",
            Kind = "BuiltIn",
            BaseAlgorithm = "normal",
            DefaultIntensity = 100,
            ShowOnKiosk = true,
        },
        new()
        {
            Id = "bw",
            Name = "Đen trắng cổ điển",
            Description = "B&W chuẩn studio, độ tương phản mượt mà",
            Kind = "BuiltIn",
            BaseAlgorithm = "bw",
            DefaultIntensity = 100,
            ShowOnKiosk = true,
        },
        new()
        {
            Id = "bw-glam",
            Name = "Đen trắng Glamour",
            Description = "Đen trắng Glamour - làm mịn và sáng da cho ảnh tiệc cưới",
            Kind = "BuiltIn",
            BaseAlgorithm = "bw-glam",
            DefaultIntensity = 100,
            ShowOnKiosk = true,
        },
        new()
        {
            Id = "vintage-1977",
            Name = "Vintage 1977",
            Description = "Hiệu ứng hoài niệm thập niên 70 với tông hồng ấm",
            Kind = "BuiltIn",
            BaseAlgorithm = "vintage-1977",
            DefaultIntensity = 85,
            ShowOnKiosk = true,
        },
        new()
        {
            Id = "nashville",
            Name = "Nashville",
            Description = "Tone màu ấm áp pastel nhẹ nhàng",
            Kind = "BuiltIn",
            BaseAlgorithm = "nashville",
            DefaultIntensity = 85,
            ShowOnKiosk = true,
        },
        new()
        {
            Id = "hefe",
            Name = "Hefe",
            Description = "Đậm đà, màu sắc rực rỡ và góc viền tối nhẹ",
            Kind = "BuiltIn",
            BaseAlgorithm = "hefe",
            DefaultIntensity = 90,
            ShowOnKiosk = true,
        },
        new()
        {
            Id = "gotham",
            Name = "Gotham",
            Description = "Tông phim điện ảnh, tương phản cao, xanh lạnh",
            Kind = "BuiltIn",
            BaseAlgorithm = "gotham",
            DefaultIntensity = 80,
            ShowOnKiosk = true,
        },
        new()
        {
            Id = "x-pro",
            Name = "X-Pro II",
            Description = "Mô phỏng tráng chéo phim chụp máy ảnh cổ điển",
            Kind = "BuiltIn",
            BaseAlgorithm = "x-pro",
            DefaultIntensity = 80,
            ShowOnKiosk = true,
        },
        new()
        {
            Id = "sepia",
            Name = "Sepia vàng ấm",
            Description = "Tông nâu cổ điển ấm cúng",
            Kind = "BuiltIn",
            BaseAlgorithm = "sepia",
            DefaultIntensity = 85,
            ShowOnKiosk = true,
        },
    ];

    /// <summary>
    /// Returns a copy of the cached list when there is one. Otherwise it reads the user file,
    /// normalises it, caches it, and rewrites the file only if something changed. A missing file
    /// or an empty list falls through to the built-in defaults, which are then written out and
    /// replace whatever file was there; after an exception the defaults are returned unsaved.
    /// </summary>
    public static List<PhotoEffectDefinition> LoadAll()
    {
        lock (CacheLock)
        {
            if (_cachedEffects is not null)
            {
                return new List<PhotoEffectDefinition>(_cachedEffects);
            }
        }

        var loadFailed = false;
        try
        {
            var path = AppPaths.UserFiltersPath;
            if (File.Exists(path))
            {
                var json = File.ReadAllText(path);
                // The file must hold a JSON array of definitions, and a null result or an empty
                // array is treated the same as a missing file.
                var list = JsonSerializer.Deserialize<List<PhotoEffectDefinition>>(json, JsonOpts);
                if (list is { Count: > 0 })
                {
                    var hasBaseline = false;
                    // Guarantees the "normal" entry exists by putting it at index 0 when absent.
                    // An existing "normal" is left where it is.
                    if (!list.Any(f => string.Equals(f.Id, "normal", StringComparison.Ordinal)))
                    {
                        list.Insert(0, new PhotoEffectDefinition
                        {
                            Id = "normal",
                            Name = "Gốc (Không lọc)",
                            Description = "Màu sắc trung thực từ máy ảnh",
                            Kind = "BuiltIn",
                            BaseAlgorithm = "normal",
                            DefaultIntensity = 100,
                            ShowOnKiosk = true,
                        });
                        hasBaseline = true;
                    }

                    var needsSave = hasBaseline;
                    foreach (var item in list)
                    {
                        // "normal" can never stay hidden on the kiosk; a saved false is flipped
                        // back and persisted.
                        if (string.Equals(item.Id, "normal", StringComparison.Ordinal) && item.ShowOnKiosk is false)
                        {
                            item.ShowOnKiosk = true;
                            needsSave = true;
                        }

                        // Either marker counts as an XMP preset, and both are then forced to the
                        // canonical pair, e.g. Kind "Xmp" with BaseAlgorithm "bw" becomes
                        // BaseAlgorithm "xmp".
                        if (string.Equals(item.Kind, "Xmp", StringComparison.Ordinal) ||
                            string.Equals(item.BaseAlgorithm, "xmp", StringComparison.Ordinal))
                        {
                            item.Kind = "Xmp";
                            item.BaseAlgorithm = "xmp";
                            // A preset whose file cannot be found in either location keeps its
                            // stored values unchanged; only presets with a file on disk get their
                            // path, hash and profile refreshed.
                            var xmpPath = ResolveXmpPath(item);
                            if (!string.IsNullOrEmpty(xmpPath) && File.Exists(xmpPath))
                            {
                                if (!string.Equals(item.EffectFilePath, xmpPath, StringComparison.Ordinal))
                                {
                                    item.EffectFilePath = xmpPath;
                                    needsSave = true;
                                }
                                // A hash is computed only when missing, so an existing value is
                                // kept even if the file's contents later differ.
                                if (string.IsNullOrWhiteSpace(item.Sha256))
                                {
                                    item.Sha256 = ComputeFileSha256(xmpPath);
                                    needsSave = true;
                                }
                                // Profiles below FormatVersion 2 are re-parsed from the file. A
                                // parse failure is swallowed, leaving the old profile and summary
                                // in place for this entry.
                                if (item.XmpProfile is null || item.XmpProfile.FormatVersion < 2)
                                {
                                    try
                                    {
                                        item.XmpProfile = Xmp.XmpPresetService.ParseXmpFile(xmpPath);
                                        item.FeatureSummary = item.XmpProfile.BuildFeatureSummary();
                                        needsSave = true;
                                    }
                                    catch { }
                                }
                                else if (string.IsNullOrWhiteSpace(item.FeatureSummary))
                                {
                                    item.FeatureSummary = item.XmpProfile.BuildFeatureSummary();
                                    needsSave = true;
                                }
                            }
                        }
                    }

                    // The cache is filled before the optional save; SaveAll then replaces it again
                    // with the renumbered list.
                    lock (CacheLock)
                    {
                        _cachedEffects = new List<PhotoEffectDefinition>(list);
                    }

                    // When needsSave is set, SaveAll also rewrites SortOrder on the same objects
                    // that are returned, so the caller's list matches the file.
                    if (needsSave)
                    {
                        SaveAll(list);
                    }

                    return list;
                }
            }
        }
        catch { loadFailed = true; }

        // Reached when the file is absent, empty or unreadable.
        var defaults = GetDefaultEffects();
        if (!loadFailed)
        {
            SaveAll(defaults);
        }
        return defaults;
    }

    /// <summary>
    /// Sets SortOrder to each item's list position (0, 1, 2 …), so order on disk always follows
    /// list order. It then updates the cache first and writes the file second. A failed write
    /// leaves the cache updated and the old file in place, with no error reported.
    /// </summary>
    public static void SaveAll(IEnumerable<PhotoEffectDefinition> effects)
    {
        var list = effects.ToList();
        for (var i = 0; i < list.Count; i++)
        {
            // Changes the passed-in objects themselves, which are also the objects held in the
            // cache.
            list[i].SortOrder = i;
        }

        lock (CacheLock)
        {
            _cachedEffects = new List<PhotoEffectDefinition>(list);
        }

        try
        {
            var path = AppPaths.UserFiltersPath;
            var folder = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(folder))
            {
                Directory.CreateDirectory(folder);
            }

            var json = JsonSerializer.Serialize(list, JsonOpts);
            // Serialises to UTF-8 bytes and writes them through JsonFile.WriteBytesCrashSafe.
            JsonFile.WriteBytesCrashSafe(path, System.Text.Encoding.UTF8.GetBytes(json));
        }
        catch { }
    }

    // ── XMP / Lightroom preset import ──

    public static string ComputeFileSha256(string filePath)
    {
        // Streams the file through SHA-256 and returns 64 lowercase hex characters; this is the
        // value duplicate detection compares against.
        using var stream = File.OpenRead(filePath);
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream)).ToLowerInvariant();
    }

    public static string ComputeBytesSha256(byte[] data) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(data)).ToLowerInvariant();

    public static string ResolveXmpPath(PhotoEffectDefinition effect)
    {
        // First tries the stored path as-is. Failing that, it looks for a file with the same name
        // inside the preset store folder, which covers catalogues moved from another folder. It
        // returns "" when neither exists or no path is stored.
        if (!string.IsNullOrWhiteSpace(effect.EffectFilePath) && File.Exists(effect.EffectFilePath))
        {
            return effect.EffectFilePath;
        }

        if (!string.IsNullOrWhiteSpace(effect.EffectFilePath))
        {
            var inStore = Path.Combine(AppPaths.UserXmpPresetsFolder, Path.GetFileName(effect.EffectFilePath));
            if (File.Exists(inStore))
            {
                return inStore;
            }
        }

        return "";
    }

    public static PhotoEffectDefinition ImportXmp(string xmpFilePath)
    {
        // Parsing comes first, so if parsing throws, nothing is copied or saved. Hashing the
        // source file lets the same preset imported from a different path be recognised as a
        // duplicate.
        var profile = Xmp.XmpPresetService.ParseXmpFile(xmpFilePath);
        var sha256 = ComputeFileSha256(xmpFilePath);
        var list = LoadAll();

        // Duplicates are matched by hash, ignoring case. A match keeps its Id, name, intensity and
        // kiosk settings, and only its profile, summary and timestamp are refreshed.
        var existing = list.FirstOrDefault(f => f.IsXmp && string.Equals(f.Sha256, sha256, StringComparison.OrdinalIgnoreCase));
        if (existing is not null)
        {
            // A new copy is made only when the existing entry's file cannot be found; otherwise
            // the stored copy is reused.
            if (string.IsNullOrEmpty(ResolveXmpPath(existing)))
            {
                existing.EffectFilePath = CopyXmpIntoStore(xmpFilePath, profile.Name);
            }

            existing.XmpProfile = profile;
            existing.FeatureSummary = profile.BuildFeatureSummary();
            existing.UpdatedAtUtc = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            SaveAll(list);
            return existing;
        }

        // A new preset gets a random Id and is appended last, so it appears at the end of the
        // kiosk order.
        var destPath = CopyXmpIntoStore(xmpFilePath, profile.Name);
        var definition = new PhotoEffectDefinition
        {
            Id = $"xmp_{Guid.NewGuid():N}",
            Name = profile.Name,
            Description = "Preset Lightroom / Camera Raw (.xmp)",
            EffectFilePath = destPath,
            Kind = "Xmp",
            BaseAlgorithm = "xmp",
            DefaultIntensity = 100,
            ShowOnKiosk = true,
            Sha256 = sha256,
            FeatureSummary = profile.BuildFeatureSummary(),
            UpdatedAtUtc = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            XmpProfile = profile,
        };

        list.Add(definition);
        SaveAll(list);
        return definition;
    }


    /// <summary>
    /// Tải 1 preset .xmp từ cloud về máy. Bytes được lưu giữ trong AppPaths.UserXmpPresetsFolder.
    /// Sẽ ghi đè tới file gốc nếu cloudPresetId trùng.
    /// </summary>
    public static PhotoEffectDefinition ImportXmpFromCloudBytes(
        string cloudPresetId,
        string name,
        string description,
        string fileName,
        byte[] xmpBytes,
        string sha256,
        string driveFileId,
        int defaultIntensity,
        bool isAccountDefault,
        bool showOnKiosk,
        string featureSummary,
        long updatedAtUtc)
    {
        // Builds the definition but does not add it to the catalogue or call SaveAll. Its Id is
        // "xmp_" plus the cloud id, so passing it to UpsertFilter replaces any earlier entry for
        // the same cloud preset.
        var folder = AppPaths.UserXmpPresetsFolder;
        Directory.CreateDirectory(folder);

        // Uses fileName, or name when fileName is blank, drops the extension, and replaces every
        // invalid file-name character with "_"; the result falls back to "CloudPreset" when empty
        // and is cut to 60 characters.
        var safeFileName = string.Join("_", Path.GetFileNameWithoutExtension(string.IsNullOrWhiteSpace(fileName) ? name : fileName).Split(Path.GetInvalidFileNameChars())).Trim();
        if (string.IsNullOrEmpty(safeFileName))
        {
            safeFileName = "CloudPreset";
        }
        if (safeFileName.Length > 60)
        {
            safeFileName = safeFileName[..60];
        }

        // The name is fixed for a given preset, e.g. fileName "Warm Tone.xmp" with id
        // "abc123def456" gives "Warm Tone_abc123def4.xmp", so a later download of the same cloud
        // id overwrites the same file.
        var localPath = Path.Combine(folder, $"{safeFileName}_{cloudPresetId[..Math.Min(10, cloudPresetId.Length)]}.xmp");
        // The bytes are written before parsing, so a file that fails to parse is still left on
        // disk.
        File.WriteAllBytes(localPath, xmpBytes);

        var profile = Xmp.XmpPresetService.ParseXmpFile(localPath);
        // A hash supplied by the caller is trusted as given; the local bytes are hashed only when
        // none is supplied.
        var effectiveSha = string.IsNullOrWhiteSpace(sha256) ? ComputeBytesSha256(xmpBytes) : sha256;
        var effectiveSummary = string.IsNullOrWhiteSpace(featureSummary) ? profile.BuildFeatureSummary() : featureSummary;

        return new PhotoEffectDefinition
        {
            Id = $"xmp_{cloudPresetId}",
            Name = string.IsNullOrWhiteSpace(name) ? profile.Name : name.Trim(),
            Description = string.IsNullOrWhiteSpace(description) ? "Preset Lightroom / Camera Raw (.xmp)" : description.Trim(),
            EffectFilePath = localPath,
            Kind = "Xmp",
            BaseAlgorithm = "xmp",
            DefaultIntensity = Math.Clamp(defaultIntensity, 0, 100),
            CloudPresetId = cloudPresetId,
            Sha256 = effectiveSha,
            DriveFileId = driveFileId ?? "",
            IsSyncedToCloud = true,
            IsAccountDefault = isAccountDefault,
            ShowOnKiosk = showOnKiosk,
            FeatureSummary = effectiveSummary,
            UpdatedAtUtc = updatedAtUtc > 0 ? updatedAtUtc : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            XmpProfile = profile,
        };
    }

    /// <summary>
    /// Copies a preset into the store under a sanitised name of at most 60 characters plus a short
    /// random suffix, so two presets with the same name do not collide, e.g. "Warm
    /// Tone_3f9a1c.xmp".
    /// </summary>
    private static string CopyXmpIntoStore(string sourcePath, string presetName)
    {
        var folder = AppPaths.UserXmpPresetsFolder;
        Directory.CreateDirectory(folder);
        var safeName = string.Join("_", presetName.Split(Path.GetInvalidFileNameChars())).Trim();
        if (string.IsNullOrEmpty(safeName))
        {
            safeName = "Preset";
        }

        if (safeName.Length > 60)
        {
            safeName = safeName[..60];
        }

        // Six hex characters taken from a new GUID; overwrite is true, so the rare case of a
        // repeated suffix replaces the older copy.
        var fileName = $"{safeName}_{Guid.NewGuid().ToString("N")[..6]}.xmp";
        var dest = Path.Combine(folder, fileName);
        File.Copy(sourcePath, dest, overwrite: true);
        return dest;
    }

    public static void ResetToDefaults()
    {
        // Every "BuiltIn" entry, including any intensity or visibility changes made to it, is
        // replaced by a fresh default, while imported presets keep their relative order after the
        // defaults.
        var list = LoadAll().Where(f => f.Kind != "BuiltIn").ToList();
        var defaults = GetDefaultEffects();
        defaults.AddRange(list);
        SaveAll(defaults);
    }

    public static void DeleteFilter(string effectId)
    {
        // "normal" cannot be deleted; the call just returns.
        if (string.Equals(effectId, "normal", StringComparison.Ordinal))
        {
            return;
        }

        var list = LoadAll();
        var item = list.FirstOrDefault(f => string.Equals(f.Id, effectId, StringComparison.Ordinal));
        if (item is not null)
        {
            list.Remove(item);
            // Also removes the file at EffectFilePath when it exists, and an error while deleting
            // is ignored so the catalogue update still happens. An unknown id changes nothing and
            // saves nothing.
            if (!string.IsNullOrEmpty(item.EffectFilePath) && File.Exists(item.EffectFilePath))
            {
                try { File.Delete(item.EffectFilePath); } catch { }
            }

            SaveAll(list);
        }
    }

    public static void UpsertFilter(PhotoEffectDefinition effect)
    {
        var list = LoadAll();
        // Matching is by exact Id. A match is replaced by the whole given object at the same
        // position, so fields not set on it are not carried over from the old entry; otherwise it
        // is appended at the end.
        var idx = list.FindIndex(f => string.Equals(f.Id, effect.Id, StringComparison.Ordinal));
        if (idx >= 0)
        {
            list[idx] = effect;
        }
        else
        {
            list.Add(effect);
        }

        SaveAll(list);
    }

    /// <summary>
    /// Đặt filter mặc định của tài khoản: chỉ một filter duy nhất mang cờ này.
    /// </summary>
    public static PhotoEffectDefinition? SetAccountDefault(string? effectId)
    {
        var list = LoadAll();
        PhotoEffectDefinition? updated = null;
        foreach (var f in list)
        {
            // Exactly one entry ends up flagged when the id is found, and none when the id is
            // null, blank or unknown. Either way the list is saved, and the result is null when
            // nothing matched.
            var match = !string.IsNullOrWhiteSpace(effectId)
                && string.Equals(f.Id, effectId, StringComparison.Ordinal);
            f.IsAccountDefault = match;
            if (match)
            {
                updated = f;
            }
        }

        SaveAll(list);
        return updated;
    }

    /// <summary>
    /// Returns the first flagged entry in list order, or null when none is flagged.
    /// </summary>
    public static PhotoEffectDefinition? GetAccountDefault() =>
        LoadAll().FirstOrDefault(f => f.IsAccountDefault);

    public static bool MoveFilter(string effectId, int delta)
    {
        // Moving "normal" or moving by zero is refused without loading the catalogue.
        if (string.Equals(effectId, "normal", StringComparison.Ordinal) || delta == 0)
        {
            return false;
        }

        var list = LoadAll();
        var idx = list.FindIndex(f => string.Equals(f.Id, effectId, StringComparison.Ordinal));
        if (idx < 0)
        {
            return false;
        }

        // Index 0 is never a target, so no filter can be moved into the first slot. For example,
        // with 5 entries, index 2 and delta -5 give Clamp(-3, 1, 4) = 1, and index 3 with delta +9
        // gives 4.
        var target = Math.Clamp(idx + delta, 1, list.Count - 1);
        if (target == idx)
        {
            return false;
        }

        var item = list[idx];
        list.RemoveAt(idx);
        list.Insert(target, item);
        SaveAll(list);
        return true;
    }

    public static bool ToggleShowOnKiosk(string effectId)
    {
        // Returns the visibility after the call; "normal" and unknown ids report true without any
        // change or save.
        if (string.Equals(effectId, "normal", StringComparison.Ordinal))
        {
            return true;
        }

        var list = LoadAll();
        var item = list.FirstOrDefault(f => string.Equals(f.Id, effectId, StringComparison.Ordinal));
        if (item is null)
        {
            return true;
        }

        item.ShowOnKiosk = !item.ShowOnKiosk;
        SaveAll(list);
        return item.ShowOnKiosk;
    }

    /// <summary>
    /// Effect shader GPU dùng trong live view.
    /// Trả về null nếu preset không hỗ trợ / shader không load được.
    /// </summary>
    public static Effect? CreateLiveViewShaderEffect(PhotoEffectDefinition? effect, int intensity)
    {
        // Only XMP presets get a GPU effect; built-in looks and a zero intensity both return null,
        // which callers receive as "no effect".
        if (effect is null || string.Equals(effect.Id, "normal", StringComparison.Ordinal) || intensity <= 0)
        {
            return null;
        }
        if (!string.Equals(effect.Kind, "Xmp", StringComparison.Ordinal)
            && !string.Equals(effect.BaseAlgorithm, "xmp", StringComparison.Ordinal))
        {
            return null;
        }
        if (!Services.Xmp.Lut3DShaderEffect.IsSupported)
        {
            return null;
        }

        // Đảm bảo profile đã load (preview/live view có thể được gọi sớm).
        EnsureXmpProfileLoaded(effect);
        // Null here means the preset file could not be found.
        if (effect.XmpProfile is null)
        {
            return null;
        }

        try
        {
            var strip = Services.Xmp.XmpPresetService.GetGpuLutStrip(effect.XmpProfile);
            // Intensity is passed to the shader as a 0..1 fraction, e.g. 75 becomes 0.75, with no
            // clamping here.
            return Services.Xmp.Lut3DShaderEffect.CreateFromLutStrip(strip, intensity / 100.0);
        }
        catch
        {
            return null;
        }
    }

    private static void EnsureXmpProfileLoaded(PhotoEffectDefinition effect)
    {
        // Returns early for profiles at FormatVersion 2 or higher. Otherwise it re-parses from the
        // resolved file and writes the path, profile and possibly summary back onto the same
        // object, which may be the one held in the cache. Nothing is saved to disk here.
        if (effect.XmpProfile is not null && effect.XmpProfile.FormatVersion >= 2)
        {
            return;
        }

        var xmpPath = ResolveXmpPath(effect);
        if (!string.IsNullOrEmpty(xmpPath) && File.Exists(xmpPath))
        {
            effect.EffectFilePath = xmpPath;
            // Any exception from parsing reaches the caller.
            effect.XmpProfile = Services.Xmp.XmpPresetService.ParseXmpFile(xmpPath);
            if (string.IsNullOrWhiteSpace(effect.FeatureSummary))
            {
                effect.FeatureSummary = effect.XmpProfile.BuildFeatureSummary();
            }
        }
    }

    /// <summary>
    /// Built once on first use and frozen; the field is not locked, so two threads that arrive
    /// together may each build one.
    /// </summary>
    private static BitmapSource? _studioSwatchBase;

    /// <summary>
    /// Tạo thumbnail swatch 48×48 có filter effect đã áp dụng.
    /// Nếu có customSample thì resize từ sample thực tế; nếu không thì dùng nền studio mẫu.
    /// </summary>
    public static BitmapSource BuildSwatchThumbnail(PhotoEffectDefinition? effect, BitmapSource? customSample = null)
    {
        // A real sample is scaled and cropped to 48×48; otherwise the shared generated swatch is
        // used, and "normal" or a null effect returns it unfiltered.
        var src = customSample is not null
            ? ResizeToSwatch(customSample)
            : GetStudioSwatchBase();

        if (effect is null || string.Equals(effect.Id, "normal", StringComparison.Ordinal))
        {
            return src;
        }
        try
        {
            // A default intensity of 0 or below previews at 100, so a preset set to zero still
            // shows a visible swatch. Any rendering error falls back to the unfiltered image.
            var intensity = effect.DefaultIntensity <= 0 ? 100 : effect.DefaultIntensity;
            return ApplyFilter(src, effect, Math.Clamp(intensity, 1, 100));
        }
        catch
        {
            return src;
        }
    }

    private static BitmapSource ResizeToSwatch(BitmapSource src)
    {
        const int sz = 48;
        // Scales so the shorter side reaches 48 and then crops the centre. For example, 96×64
        // gives scale max(0.5, 0.75) = 0.75, which yields 72×48 and a crop at (12, 0) of size
        // 48×48. Sources smaller than 48 are scaled up.
        var scale = Math.Max((double)sz / Math.Max(1, src.PixelWidth), (double)sz / Math.Max(1, src.PixelHeight));
        var scaled = new TransformedBitmap(src, new ScaleTransform(scale, scale));
        var cropX = Math.Max(0, (scaled.PixelWidth  - sz) / 2);
        var cropY = Math.Max(0, (scaled.PixelHeight - sz) / 2);
        // Math.Min keeps the crop inside the scaled bitmap when rounding makes one side just under
        // 48 pixels.
        var cropped = new CroppedBitmap(scaled, new Int32Rect(cropX, cropY,
            Math.Min(sz, scaled.PixelWidth  - cropX),
            Math.Min(sz, scaled.PixelHeight - cropY)));
        cropped.Freeze();
        return cropped;
    }

    private static BitmapSource GetStudioSwatchBase()
    {
        if (_studioSwatchBase is not null) return _studioSwatchBase;

        // Tạo ảnh mẫu studio 48x48 với màu da người, sáng tự nhiên
        // Nền xám xanh nhạt + spotlight trắng ở góc trên phải → giống ảnh studio
        const int sz = 48;
        // Four bytes per pixel in Bgra32 order (blue, green, red, alpha), 48 × 48 × 4 = 9216
        // bytes.
        var pixels = new byte[sz * sz * 4];
        for (int y = 0; y < sz; y++)
        for (int x = 0; x < sz; x++)
        {
            float fy = y / (float)(sz - 1);
            float fx = x / (float)(sz - 1);

            // Gradient nền: sáng bên phải trên, tối bên trái dưới (giả lập studio)
            float bgR, bgG, bgB;
            // Three horizontal bands split at 35% and 72% of the height, each with its own
            // vertical blend t running from 0 to 1 and a horizontal bias from fx.
            if (fy < 0.35f)
            {
                // Phần trên: xanh studio nhạt
                float t = fy / 0.35f;
                bgR = 85f + t * 155f + fx * 20f;
                bgG = 150f + t * 65f;
                bgB = 225f - t * 50f - fx * 25f;
            }
            else if (fy < 0.72f)
            {
                // Phần giữa: kem/beige (da người)
                float t = (fy - 0.35f) / 0.37f;
                bgR = 242f - t * 35f - (1 - fx) * 20f;
                bgG = 198f - t * 48f - (1 - fx) * 18f;
                bgB = 166f - t * 52f - (1 - fx) * 12f;
            }
            else
            {
                // Phần dưới: tối xám ấm
                float t = (fy - 0.72f) / 0.28f;
                bgR = 65f * (1f - t * 0.55f) + fx * 45f;
                bgG = 115f * (1f - t * 0.45f) + fx * 20f;
                bgB = 75f * (1f - t * 0.50f) + (1 - fx) * 25f;
            }

            // Hint studio spotlight: sáng ở góc trên-phải
            float spotX = fx - 0.72f, spotY = fy - 0.28f;
            // A Gaussian bump centred at (0.72, 0.28). At the centre it adds the full 85/78/65,
            // and at a distance of 0.3 it adds e^-2 ≈ 13.5% of that. The clamps keep values in
            // byte range before the casts.
            float spot  = MathF.Exp(-(spotX * spotX + spotY * spotY) / 0.045f);
            bgR = Math.Clamp(bgR + spot * 85f, 0f, 255f);
            bgG = Math.Clamp(bgG + spot * 78f, 0f, 255f);
            bgB = Math.Clamp(bgB + spot * 65f, 0f, 255f);

            // Row-major offset; with width 48, pixel (x=2, y=1) starts at byte (48 + 2) × 4 = 200.
            int o = (y * sz + x) * 4;
            pixels[o]   = (byte)bgB;
            pixels[o+1] = (byte)bgG;
            pixels[o+2] = (byte)bgR;
            pixels[o+3] = 255;
        }
        var bmp = BitmapSource.Create(sz, sz, 96, 96, System.Windows.Media.PixelFormats.Bgra32,
            null, pixels, sz * 4);
        bmp.Freeze();
        _studioSwatchBase = bmp;
        return bmp;
    }

    public static BitmapSource ApplyFilter(BitmapSource source, string effectId, int intensity = 100)
    {
        // Looks the id up in the catalogue, which loads it if needed. An id that is not there
        // becomes a temporary definition whose algorithm is the id itself, so built-in names still
        // work and unknown names pass through the switch unchanged.
        if (string.IsNullOrEmpty(effectId) || string.Equals(effectId, "normal", StringComparison.Ordinal) || intensity <= 0)
        {
            return source;
        }

        // Tìm preset trong catalog để có đầy đủ slider, nếu không có thì dùng base algorithm để suy luận
        var effect = LoadAll().FirstOrDefault(f => string.Equals(f.Id, effectId, StringComparison.Ordinal));
        if (effect is null)
        {
            effect = new PhotoEffectDefinition
            {
                Id = effectId,
                BaseAlgorithm = effectId,
            };
        }

        return ApplyFilter(source, effect, intensity);
    }

    public static BitmapSource ApplyFilter(BitmapSource source, PhotoEffectDefinition? effect, int intensity = 100)
    {
        if (effect is null || string.Equals(effect.Id, "normal", StringComparison.Ordinal) || intensity <= 0)
        {
            return source;
        }

        // Values above 100 are treated as 100; zero and below have already returned the source
        // unchanged.
        intensity = Math.Clamp(intensity, 0, 100);

        // XMP presets are drawn by the XMP service. If no profile can be loaded they fall through
        // to the pixel loop, where "xmp" matches no case and only the slider adjustments and blend
        // apply.
        if (string.Equals(effect.Kind, "Xmp", StringComparison.Ordinal) || string.Equals(effect.BaseAlgorithm, "xmp", StringComparison.Ordinal))
        {
            EnsureXmpProfileLoaded(effect);
            if (effect.XmpProfile is not null)
            {
                return Xmp.XmpPresetService.Apply(source, effect.XmpProfile, intensity);
            }
        }

        // Final pixel = original × (1 − alpha) + filtered × alpha, with alpha = intensity / 100.
        var alpha = intensity / 100.0f;
        var invAlpha = 1.0f - alpha;

        // Converts any input format to Bgra32 so the loop can rely on four bytes per pixel in B,
        // G, R, A order.
        var fcb = new FormatConvertedBitmap();
        fcb.BeginInit();
        fcb.Source = source;
        fcb.DestinationFormat = System.Windows.Media.PixelFormats.Bgra32;
        fcb.EndInit();
        fcb.Freeze();

        var width = fcb.PixelWidth;
        var height = fcb.PixelHeight;
        // Bgra32 rows have no padding here, so stride is width × 4 and the buffer size is stride ×
        // height.
        var stride = width * 4;
        var totalSize = stride * height;

        // Bắt byte[] từ pool thay vì new mỗi lần → đỡ GC alloc ms/frame.
        var srcPixels = ArrayPool<byte>.Shared.Rent(totalSize);
        // Rent may return a larger array than requested; only the first totalSize bytes are read
        // or written, and the bitmap is built from stride and height.
        var dstPixels = ArrayPool<byte>.Shared.Rent(totalSize);

        // Pre-hoist custom slider values
        var briShift = (float)(effect.Brightness * 1.2);
        // Slider values are turned into per-pixel terms once, e.g. Brightness 10 adds 12 to each
        // channel and Contrast 20 gives a factor of 1.2 around 128. When all five terms are
        // neutral, the whole slider block is skipped.
        var conFactor = (float)(1.0 + effect.Contrast / 100.0);
        var tempShift = (float)(effect.Temperature * 0.4);
        var tintShift = (float)(effect.Tint * 0.3);
        var satFactor = (float)(1.0 + effect.Saturation / 100.0);
        // When every slider is neutral, the per-pixel slider block is skipped entirely.
        var hasCustomSliders = briShift != 0f || conFactor != 1f || tempShift != 0f || tintShift != 0f || satFactor != 1f;

        // A null algorithm becomes "normal", which matches no case and leaves colours untouched
        // before the sliders and blend.
        var algo = effect.BaseAlgorithm ?? "normal";

        try
        {
            // Fills the rented source buffer with this bitmap's pixels; each row of the loop below
            // reads only this buffer and writes only its own row of the destination, so rows can
            // run in parallel.
            fcb.CopyPixels(srcPixels, stride, 0);

            // Main color processing loop - parallelized per scanline
            Parallel.For(0, height, Workers, y =>
            {
                var rowStart = y * stride;
                var rowEnd = rowStart + stride;

                for (var j = rowStart; j < rowEnd; j += 4)
                {
                    var oB = srcPixels[j];
                    var oG = srcPixels[j + 1];
                    var oR = srcPixels[j + 2];
                    var oA = srcPixels[j + 3];

                    float r = oR;
                    float g = oG;
                    float b = oB;

                    // Each case turns the original channels into filtered values that may go below
                    // 0 or above 255; clamping happens once after the sliders.
                    switch (algo)
                    {
                        case "bw":
                            // Rec. 601 luma weights; the same grey goes to all three channels.
                            var bwVal = 0.299f * r + 0.587f * g + 0.114f * b;
                            b = bwVal; g = bwVal; r = bwVal;
                            break;
                        case "bw-glam":
                            // Optimization: Tránh tính toán lũy thừa và clamp trực tiếp trên RAM 1MB mỗi frame
                            int lumIdx = (int)(0.299f * r + 0.587f * g + 0.114f * b + 0.5f);
                            float mapped = BwGlamLut[lumIdx < 0 ? 0 : (lumIdx > 255 ? 255 : lumIdx)];
                            b = mapped; g = mapped; r = mapped;
                            break;
                        case "sepia":
                            // Sepia matrix rows sum to more than 1 (the red row sums to 1.351), so
                            // bright pixels go above 255 and are cut by the clamp below.
                            var tr = 0.393f * r + 0.769f * g + 0.189f * b;
                            var tg = 0.349f * r + 0.686f * g + 0.168f * b;
                            var tb = 0.272f * r + 0.534f * g + 0.131f * b;
                            r = tr; g = tg; b = tb;
                            break;
                        case "vintage-1977":
                            r = r * 1.10f + 20f;
                            g = g * 0.95f + 10f;
                            b = b * 0.85f + 15f;
                            break;
                        case "nashville":
                            r = r * 1.05f + 15f;
                            g = g * 0.98f + 10f;
                            b = b * 1.15f + 25f;
                            break;
                        case "gotham":
                            var lum = 0.299f * r + 0.587f * g + 0.114f * b;
                            // Stretches luma away from 128 by 1.3. For example, luma 200 becomes
                            // 221.6, then R 188.4, G 199.4 and B 254.8, which gives a cool tint.
                            var highContrast = ((lum - 128f) * 1.3f + 128f);
                            r = highContrast * 0.85f;
                            g = highContrast * 0.90f;
                            b = highContrast * 1.15f;
                            break;
                        case "hefe":
                            r *= 1.20f;
                            g *= 1.10f;
                            b *= 0.85f;
                            break;
                        // Indexes with the original bytes, so indices are always 0..255 and need
                        // no bounds check.
                        case "x-pro":
                            // Optimization: Tránh tính toán Math.Pow trực tiếp không được vectorize
                            // Đã chuyển vào bảng tra XProRLut, XProGLut, XProBLut
                            r = XProRLut[(int)oR];
                            g = XProGLut[(int)oG];
                            b = XProBLut[(int)oB];
                            break;
                    }

                    // Apply custom sliders scaling directly inside the pass loop if configured
                    if (hasCustomSliders)
                    {
                        // Slider order matters: brightness, then contrast around 128, then
                        // temperature (red up, blue down), then tint (green against red and blue),
                        // then saturation around the current grey.
                        if (briShift != 0f)
                        {
                            r += briShift; g += briShift; b += briShift;
                        }
                        if (conFactor != 1.0f)
                        {
                            r = (r - 128f) * conFactor + 128f;
                            g = (g - 128f) * conFactor + 128f;
                            b = (b - 128f) * conFactor + 128f;
                        }
                        if (tempShift != 0f)
                        {
                            r += tempShift; b -= tempShift;
                        }
                        if (tintShift != 0f)
                        {
                            r += tintShift * 0.5f; g -= tintShift; b += tintShift * 0.5f;
                        }
                        if (satFactor != 1.0f)
                        {
                            // Saturation uses the grey of the already adjusted colour, so it
                            // scales the colour left after the earlier sliders rather than the
                            // original.
                            var gray = 0.299f * r + 0.587f * g + 0.114f * b;
                            r = gray + (r - gray) * satFactor;
                            g = gray + (g - gray) * satFactor;
                            b = gray + (b - gray) * satFactor;
                        }
                    }

                    // Clamp scaled components with explicit comparison (Backports compatible)
                    var rFinal = r < 0 ? 0 : (r > 255 ? 255 : r);
                    // Clamping before the blend keeps the mix of two 0..255 values inside byte
                    // range, so the casts below cannot wrap.
                    var gFinal = g < 0 ? 0 : (g > 255 ? 255 : g);
                    var bFinal = b < 0 ? 0 : (b > 255 ? 255 : b);

                    // Blend intensity back
                    dstPixels[j] = (byte)(oB * invAlpha + bFinal * alpha + 0.5f);
                    // Adding 0.5 rounds to the nearest value. For example, at intensity 60 an
                    // original 100 and a filtered 200 give 100 × 0.4 + 200 × 0.6 + 0.5 = 160.5,
                    // which becomes 160. Alpha is copied through unchanged.
                    dstPixels[j + 1] = (byte)(oG * invAlpha + gFinal * alpha + 0.5f);
                    dstPixels[j + 2] = (byte)(oR * invAlpha + rFinal * alpha + 0.5f);
                    dstPixels[j + 3] = oA;
                }
            });

            // The result keeps the source DPI, but it is always Bgra32 whatever the input format
            // was.
            var filteredLow = BitmapSource.Create(width, height, source.DpiX, source.DpiY,
                System.Windows.Media.PixelFormats.Bgra32, null, dstPixels, stride);
            filteredLow.Freeze();
            return filteredLow;
        }
        finally
        {
            // Trả buffer về pool — không cho GC ôm 2 byte[1MB] sau mỗi frame.
            ArrayPool<byte>.Shared.Return(srcPixels, clearArray: false);
            // Both buffers are returned even when conversion or the loop throws, and returned
            // without clearing, so later renters may see old pixel data beyond what they write.
            ArrayPool<byte>.Shared.Return(dstPixels, clearArray: false);
        }
    }
}
