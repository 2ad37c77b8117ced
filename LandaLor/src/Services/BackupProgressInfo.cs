/*
 * Carries backup progress: files processed out of the total, the current file name, bytes
 * transferred, and transfer speed as a number and as display text.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace LandaLor.Services;

public sealed class BackupProgressInfo
{
    public int Processed { get; set; }
    public int Total { get; set; }
    public string CurrentFile { get; set; } = "";
    public double SpeedMBps { get; set; }
    public string SpeedText { get; set; } = "";
    public long BytesTransferred { get; set; }
}
