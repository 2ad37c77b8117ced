/*
 * Holds facts about the chosen welcome-screen background file and turns them into short text
 * labels for display.
 */
namespace LandaLor.Services;

public sealed class WelcomeMediaInspectionResult
{
    public string FilePath { get; set; } = "";
    public string FileName { get; set; } = "";
    public bool Exists { get; set; }
    public bool IsVideo { get; set; }
    public long FileSizeBytes { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public double DurationSeconds { get; set; }
    public bool NeedsOptimization { get; set; }
    public string OptimizationReason { get; set; } = "";

    public string FileSizeLabel
    {
        get
        {
            // Zero or negative sizes show "0 KB".
            if (FileSizeBytes <= 0)
            {
                return "0 KB";
            }

            // Sizes from 1 MB upward use MB with one decimal, smaller ones whole KB. For example,
            // 1,572,864 bytes gives "1.5 MB" and 512,000 bytes gives "500 KB".
            double mb = FileSizeBytes / 1024.0 / 1024.0;
            if (mb >= 1)
            {
                return $"{mb:0.0} MB";
            }

            return $"{FileSizeBytes / 1024.0:0} KB";
        }
    }

    public string ResolutionLabel
    {
        get
        {
            // Empty when either dimension is unknown, so SummaryBadge leaves out the resolution
            // part.
            if (Width <= 0 || Height <= 0)
            {
                return "";
            }

            return $"{Width}×{Height}";
        }
    }

    public string SummaryBadge
    {
        get
        {
            if (!Exists)
            {
                return "Chưa chọn ảnh hoặc video nền";
            }

            // Images show the file size and resolution. Videos show OptimizationReason when
            // NeedsOptimization is set, and a fixed already-optimised label otherwise.
            string res = string.IsNullOrEmpty(ResolutionLabel) ? "" : " · " + ResolutionLabel;
            if (!IsVideo)
            {
                return "Ảnh tĩnh · " + FileSizeLabel + res;
            }

            if (NeedsOptimization)
            {
                return FileSizeLabel + res + " · " + OptimizationReason;
            }

            return FileSizeLabel + res + " · H.264 · Đã tối ưu mượt";
        }
    }
}
