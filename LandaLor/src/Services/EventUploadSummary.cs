/*
 * Holds one event's backup counts and dates, and derives from them the remaining count, a
 * percentage, a status string and display labels. Only Summary raises PropertyChanged; every other
 * derived value is recomputed on each read from the plain settable properties.
 */
using System;
using System.Linq;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Printing;
using System.Printing.IndexedProperties;

namespace LandaLor.Services;

public sealed class EventUploadSummary : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    public string EventId { get; set; } = "";
    public string Name { get; set; } = "";
    public int Total { get; set; }
    public int Uploaded { get; set; }
    public int WaitingSessions { get; set; }

    private string _summaryOverride = "";
    /// <summary>
    /// Clamped at zero, so 7 uploaded of a total of 5 gives 0 rather than -2.
    /// </summary>
    public int Remaining => Math.Max(0, Total - Uploaded);
    public string Summary
    {
        // An empty override, which is the default, shows the computed remaining, total and
        // uploaded text; assigning an empty string brings that text back.
        get => string.IsNullOrEmpty(_summaryOverride) ? $"Còn {Remaining} / {Total} tệp · Đã sao lưu {Uploaded}" : _summaryOverride;
        set
        {
            _summaryOverride = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Summary)));
        }
    }

    /// <summary>
    /// Checked in order: any waiting session wins even when everything is uploaded, then a finished
    /// non-empty event, then any non-zero total, and only a zero total reaches the last text.
    /// </summary>
    public string Status => WaitingSessions > 0 ? "Đang tự động sao lưu" : Total > 0 && Remaining == 0 ? "Đã hoàn tất" : Total != 0 ? "Còn ảnh chưa sao lưu" : "Chưa có ảnh";

    /// <summary>
    /// Three uploaded of eight gives 37.5; a zero total reports 100 if anything was uploaded and 0
    /// otherwise.
    /// </summary>
    public double Percent => Total != 0 ? Math.Clamp(100.0 * Uploaded / Total, 0, 100) : (Uploaded > 0 ? 100 : 0);

    public long StorageBytes { get; set; }
    public string StorageFormatted { get; set; } = "0 MB";
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public DateTime EventDate { get; set; } = DateTime.Today;
    public string EventTime { get; set; } = "14:30";
    public string CreatedDateLabel => CreatedAt.ToString("dd/MM/yyyy HH:mm");

    public bool IsCloudSynced => Total > 0 && Remaining == 0;

    public DateTime EffectiveEventDateTime
    {
        get
        {
            if (EventDate == default)
                return CreatedAt != default ? CreatedAt : DateTime.Today;

            // An unparsable EventTime falls back to midnight, so "9:05" gives 09:05 on EventDate
            // while "abc" gives 00:00.
            var timePart = TimeSpan.TryParse(EventTime, out var parsed) ? parsed : TimeSpan.Zero;
            return EventDate.Date + timePart;
        }
    }

    public string EventDateLabel => EventDate != default ? $"{EventDate:dd/MM/yyyy} {EventTime}".Trim() : CreatedDateLabel;

    public EventUploadSummary() { }

    public EventUploadSummary(string name, int total, int uploaded, int waitingSessions, string eventId = "", long storageBytes = 0, string storageFormatted = "0 MB", DateTime? createdAt = null, DateTime? eventDate = null, string eventTime = "14:30")
    {
        Name = name;
        Total = total;
        Uploaded = uploaded;
        WaitingSessions = waitingSessions;
        EventId = eventId;
        StorageBytes = storageBytes;
        StorageFormatted = storageFormatted;
        CreatedAt = createdAt ?? DateTime.Now;
        EventDate = eventDate ?? DateTime.Today;
        EventTime = string.IsNullOrWhiteSpace(eventTime) ? "14:30" : eventTime.Trim();
    }
}
