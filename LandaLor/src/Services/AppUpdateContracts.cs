/*
 * The data AppUpdateService hands around. UpdateCheckResult is the update server's answer: the
 * check-update endpoint's JSON binds to it directly (camelCase names, read with the web defaults of
 * GetFromJsonAsync), and the latest-version.json fallback is copied into it by hand. HasUpdate is
 * set by the service after comparing versions. BackupMetadata is the backup_info.json written
 * beside the backed-up version, and PreparedUpdateStage is an unpacked update waiting to be
 * installed by its script.
 */
using System.Collections.Generic;

namespace LandaLor.Services;

public sealed class UpdateCheckResult
{
    public bool HasUpdate { get; set; }
    public string CurrentVersion { get; set; } = "";
    public string? LatestVersion { get; set; }
    public string? DownloadUrl { get; set; }
    public string? FileName { get; set; }
    /// <summary>Package size in bytes; 0 when the server does not say.</summary>
    public long FileSize { get; set; }
    /// <summary>SHA-256 of the package as lowercase or uppercase hex.</summary>
    public string? Checksum { get; set; }
    /// <summary>Base64url RSA signature over "GN-UPD-V1|version|file|size|sha256".</summary>
    public string? UpdateSignature { get; set; }
    public string? ReleaseDate { get; set; }
    public List<string>? Changelog { get; set; }
}

public sealed class BackupMetadata
{
    public string? Version { get; set; }
    /// <summary>Local time as "yyyy-MM-dd HH:mm:ss".</summary>
    public string? BackupDate { get; set; }
}

public sealed class PreparedUpdateStage
{
    /// <summary>The PowerShell script that copies StagingDir over the app and restarts it.</summary>
    public string? ScriptPath { get; set; }
    public string StagingDir { get; set; } = "";
    /// <summary>File version of the staged LandaLor.dll, checked again by the script.</summary>
    public string ExpectedVersion { get; set; } = "";
}
