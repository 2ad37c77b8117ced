/*
 * One event in the backup centre while its files are checked against, or uploaded to, the cloud.
 * CloudSyncService fills the counts and the verification texts as it works; UpdateMetrics derives
 * how many local files are still missing from the cloud. Every value raises a change notice, since
 * the service sets them while the row is shown.
 */
using System;

namespace LandaLor.Models;

public sealed class EventBackupItem : NotifyBase
{
    private string? _eventId;
    private string? _eventName;
    private string? _dataDirectory;
    private bool _isSyncing;
    private bool _isVerifying;
    private int _totalLocalFiles;
    private long _totalSizeBytes;
    private int _uploadedFilesCount;
    private int _missingFilesCount;
    private string _driveVerificationStatus = "";
    private string _driveVerificationDetail = "";
    private string _driveVerificationTimeText = "";
    private bool _isDriveVerifiedOk;

    public string? EventId { get => _eventId; set => SetProperty(ref _eventId, value); }
    public string? EventName { get => _eventName; set => SetProperty(ref _eventName, value); }
    public string? DataDirectory { get => _dataDirectory; set => SetProperty(ref _dataDirectory, value); }
    public bool IsSyncing { get => _isSyncing; set => SetProperty(ref _isSyncing, value); }
    public bool IsVerifying { get => _isVerifying; set => SetProperty(ref _isVerifying, value); }
    public int TotalLocalFiles { get => _totalLocalFiles; set => SetProperty(ref _totalLocalFiles, value); }
    public long TotalSizeBytes { get => _totalSizeBytes; set => SetProperty(ref _totalSizeBytes, value); }
    public int UploadedFilesCount { get => _uploadedFilesCount; set => SetProperty(ref _uploadedFilesCount, value); }
    public int MissingFilesCount { get => _missingFilesCount; private set => SetProperty(ref _missingFilesCount, value); }
    public string DriveVerificationStatus { get => _driveVerificationStatus; set => SetProperty(ref _driveVerificationStatus, value); }
    public string DriveVerificationDetail { get => _driveVerificationDetail; set => SetProperty(ref _driveVerificationDetail, value); }
    public string DriveVerificationTimeText { get => _driveVerificationTimeText; set => SetProperty(ref _driveVerificationTimeText, value); }
    public bool IsDriveVerifiedOk { get => _isDriveVerifiedOk; set => SetProperty(ref _isDriveVerifiedOk, value); }

    /// <summary>
    /// Local files not yet uploaded, never below zero.
    /// </summary>
    public void UpdateMetrics()
    {
        MissingFilesCount = Math.Max(0, TotalLocalFiles - UploadedFilesCount);
    }
}
