/*
 * Holds the outcome of one cloud preset sync: success and connection flags, per-action file
 * counts, an error message that defaults to empty, and an optional account default ID.
 */
namespace LandaLor.Services.Xmp;

public sealed class XmpCloudSyncResult
{
    public bool Success { get; set; }
    public int DownloadedCount { get; set; }
    public int UpdatedCount { get; set; }
    public int RemovedCount { get; set; }
    public int FailedCount { get; set; }
    public int TotalCloudCount { get; set; }
    public bool DriveConnected { get; set; }
    public string ErrorMessage { get; set; } = "";
    public string? AccountDefaultLocalId { get; set; }
}
