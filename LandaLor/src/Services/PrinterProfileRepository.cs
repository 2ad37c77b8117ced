/*
 * Loads printer profiles from the user settings file first, then from the bundled asset file, and
 * finally from two built-in profiles. Before returning, it fills in each profile's missing role
 * and paper size. A read error or an empty list at any stage moves on to the next source. Save
 * writes the list to the user path that Load tries first, and any save error is ignored.
 */
using System.IO;
using LandaLor.Models;

namespace LandaLor.Services;

public sealed class PrinterProfileRepository
{
    public IReadOnlyList<PrinterProfile> Load()
    {
        List<PrinterProfile>? profiles = null;
        if (File.Exists(AppPaths.UserPrinterProfilesPath))
        {
            try
            {
                profiles = JsonFile.Read<List<PrinterProfile>>(AppPaths.UserPrinterProfilesPath);
            }
            catch
            {
                // A failed read is treated like a missing file, so the bundled file is tried next.
                profiles = null;
            }
        }

        // An empty list also counts as missing, so saving an empty list makes later loads fall
        // back to the defaults.
        if (profiles == null || profiles.Count == 0)
        {
            var path = AppPaths.ResolveAssetPath("config/printer-profiles.json");
            try
            {
                profiles = JsonFile.Read<List<PrinterProfile>>(path);
            }
            catch
            {
                profiles = new List<PrinterProfile>();
            }
        }

        // Reached when the bundled file can't be read or holds no entries.
        if (profiles == null || profiles.Count == 0)
        {
            profiles = new List<PrinterProfile>
            {
                new PrinterProfile
                {
                    Id = "primary-photo-printer",
                    Name = "Máy in chính 1 (DNP / Ảnh 4x6 / Strip)",
                    Role = "Primary",
                    PaperSize = "6x4",
                    Dpi = 600,
                    Borderless = true,
                    AlignmentScale = 100d,
                    AlignmentOffsetX = 0d,
                    AlignmentOffsetY = 0d
                },
                new PrinterProfile
                {
                    Id = "secondary-photo-printer",
                    Name = "Máy in phụ 2 (Epson / Báo cáo / Dự phòng)",
                    Role = "Secondary",
                    PaperSize = "A4",
                    Dpi = 600,
                    Borderless = false,
                    AlignmentScale = 100d,
                    AlignmentOffsetX = 0d,
                    AlignmentOffsetY = 0d
                }
            };
        }

        for (int i = 0; i < profiles.Count; i++)
        {
            var p = profiles[i];
            if (string.IsNullOrWhiteSpace(p.Role))
            {
                // The first profile becomes Primary, as does any profile whose id contains
                // "primary". For example, blank-role ids [a, b-primary, c] become Primary,
                // Primary, Secondary.
                if (i == 0 || p.Id.Contains("primary", StringComparison.OrdinalIgnoreCase))
                {
                    p.Role = "Primary";
                }
                else
                {
                    p.Role = "Secondary";
                }
            }

            if (string.IsNullOrWhiteSpace(p.PaperSize))
            {
                // Secondary profiles get A4, and every other role, including unrecognised ones,
                // gets 6x4.
                p.PaperSize = p.Role.Equals("Secondary", StringComparison.OrdinalIgnoreCase) ? "A4" : "6x4";
            }
        }

        return profiles;
    }

    public void Save(IEnumerable<PrinterProfile> profiles)
    {
        try
        {
            var dir = Path.GetDirectoryName(AppPaths.UserPrinterProfilesPath);
            if (!string.IsNullOrWhiteSpace(dir))
            {
                // Creates the settings folder so the first save doesn't fail on a missing
                // directory.
                Directory.CreateDirectory(dir);
            }

            JsonFile.Write(AppPaths.UserPrinterProfilesPath, profiles.ToList());
        }
        catch
        {
            // Ignore save errors - settings will fall back to defaults
        }
    }
}
