/*
 * Plain data for one guest session: its event, template, photo, composite, preview, thumbnail and
 * video file paths, QR payload and cloud sync state. It has no logic; CreatedAt takes the local
 * time when the object is built.
 */
using System;
using System.Collections.Generic;

namespace LandaLor.Models;

public sealed class SessionRecord
{
    public string SessionId { get; set; } = "";
    public string EventId { get; set; } = "";
    public string EventName { get; set; } = "";
    public string TemplateId { get; set; } = "";
    /// <summary>
    /// Unlike the ids above, these strings have no initialiser and start as null.
    /// </summary>
    public string EventKind { get; set; }
    public int PrinterIndex { get; set; }
    public string PaperSize { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public List<string> PhotoPaths { get; set; } = new();
    public string CompositePath { get; set; }
    public string QrPayload { get; set; }
    public string CompositePreviewPath { get; set; }
    public string CompositeThumbnailPath { get; set; }
    public List<string> PhotoPreviewPaths { get; set; } = new();
    public List<string> PhotoThumbnailPaths { get; set; } = new();
    public string VideoPath { get; set; }
    public string CloudVideoUrl { get; set; }
    public string LiveViewRecordingPath { get; set; }
    public string SyncStatus { get; set; } = "Ready";
    /// <summary>
    /// A second name for SyncStatus; both read and write the same value.
    /// </summary>
    public string CloudSyncStatus { get => SyncStatus; set => SyncStatus = value; }
    public string CloudGalleryUrl { get; set; }
    public string CloudFolderId { get; set; }
}
