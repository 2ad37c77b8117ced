/*
 * Mutable record of an event's ID, name, local last-verified time and uploaded file names.
 */
namespace LandaLor.Services;

public sealed class EventDriveManifest
{
    public string EventId { get; set; } = "";
    public string EventName { get; set; } = "";
    public DateTime LastVerifiedAt { get; set; } = DateTime.Now;
    public List<string> UploadedFiles { get; set; } = [];
}
