/*
 * Uploads a local file to Google Drive with the resumable protocol: the initMedia call returns a
 * session URL, then the file is sent in 4 MiB PUT chunks directly to that URL. Before each chunk
 * and after each failed attempt, the session is probed for how many bytes Drive already holds, so
 * sending resumes from the server's offset. The loop ends when Drive returns a file id, and
 * progress is reported as the absolute count of bytes stored, not as a delta.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace LandaLor.Services;

/// <summary>Tải file lên Google Drive qua GAS chỉ lấy sessionUrl; upload dữ liệu thẳng lên Drive.</summary>
public static class DirectDriveUploader
{
    private const int ChunkSize = 4 * 1024 * 1024;
    private const int MaxChunkRetries = 4;
    /// <summary>
    /// Redirects are not followed so that the 308 Drive sends for "chunk stored, more expected"
    /// reaches the code as a status.
    /// </summary>
    private static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = false })
    {
        Timeout = System.Threading.Timeout.InfiniteTimeSpan
    };

    private static bool IsTransientStatus(HttpStatusCode statusCode) => statusCode is
        HttpStatusCode.RequestTimeout or
        (HttpStatusCode)429 or
        HttpStatusCode.InternalServerError or
        HttpStatusCode.BadGateway or
        HttpStatusCode.ServiceUnavailable or
        HttpStatusCode.GatewayTimeout;

    private static long? TryParseRangeEnd(HttpResponseMessage response)
    {
        if (!response.Headers.TryGetValues("Range", out var values)) return null;
        foreach (var value in values)
        {
            // Takes the text after the first hyphen, so a header of bytes=0-4194303 gives 4194303,
            // the last byte index Drive stored.
            int sep = value.IndexOf('-');
            if (sep < 0) continue;
            var endText = value.AsSpan(sep + 1).Trim();
            if (long.TryParse(endText, out var end) && end >= 0) return end;
        }
        return null;
    }

    /// <summary>
    /// Returns ok with a byte count while the session is open, ok with the full length and an id
    /// once it is complete, and not ok for any other response or error; only an expired session
    /// (404 or 410) throws.
    /// </summary>
    private static async Task<(bool ok, long? uploadedBytes, string? fileId)> QueryUploadedOffsetAsync(
        Uri url,
        long totalLength)
    {
        try
        {
            // Content-Range bytes */length
            using var probeReq = new HttpRequestMessage(HttpMethod.Put, url);
            probeReq.Content = new ByteArrayContent(Array.Empty<byte>());
            probeReq.Content.Headers.ContentRange = new ContentRangeHeaderValue(totalLength);

            using var probeCts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            using var probeRes = await Http.SendAsync(probeReq, probeCts.Token);

            if (probeRes.StatusCode == HttpStatusCode.PermanentRedirect)
            {
                var end = TryParseRangeEnd(probeRes);
                // The Range end is inclusive, so an end of 4194303 means 4194304 bytes are stored;
                // a 308 without a Range header means nothing is stored yet.
                long uploaded = end.HasValue ? Math.Min(totalLength, end.Value + 1) : 0;
                return (true, uploaded, null);
            }

            if (probeRes.IsSuccessStatusCode)
            {
                var body = await probeRes.Content.ReadAsStringAsync(probeCts.Token);
                if (!string.IsNullOrWhiteSpace(body))
                {
                    using var doc = JsonDocument.Parse(body);
                    if (doc.RootElement.TryGetProperty("id", out var idEl) && idEl.ValueKind == JsonValueKind.String)
                        return (true, totalLength, idEl.GetString());
                }
            }

            if (probeRes.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.Gone)
                throw new IOException($"Phiên tải lên Google Drive đã hết hạn (HTTP {(int)probeRes.StatusCode}).");
        }
        catch (IOException)
        {
            // Rethrown so the upload stops on an expired session; every other error, including a
            // timeout or bad JSON, becomes a not-ok result.
            throw;
        }
        catch
        {
            // fallthrough
        }

        return (false, null, null);
    }

    public static async Task UploadAsync(
        string eventId,
        string sessionId,
        string tag,
        string file,
        Action<long>? onBytesUploaded = null)
    {
        var license = LicenseService.Current;
        if (!license.IsActive)
            throw new InvalidOperationException("Chỉ nhà phát triển / tài khoản Active mới dùng Drive upload từ máy.");
        if (string.IsNullOrWhiteSpace(DriveUploadEndpoint.Base))
            throw new InvalidOperationException("Chưa cấu hình địa chỉ tải lên Drive (DriveUploadUrl trong account-settings.json).");

        var fi = new FileInfo(file);
        var json = await license.PostAuthenticatedAsync(
            DriveUploadEndpoint.Base,
            new
            {
                action = "initMedia",
                eventId = eventId.Trim(),
                sessionId = sessionId.Trim(),
                tag = tag.Trim(),
                fileName = fi.Name,
                fileSize = fi.Length
            },
            CancellationToken.None);

        if (!json.TryGetProperty("sessionUrl", out var su) || su.ValueKind != JsonValueKind.String)
            throw new InvalidOperationException("GAS không trả sessionUrl.");

        // Surrounding whitespace and backticks are removed first; new Uri throws if what remains
        // is not an absolute URL.
        var urlStr = su.GetString()?.Trim().Trim('`');
        if (string.IsNullOrWhiteSpace(urlStr))
            throw new InvalidOperationException("sessionUrl rỗng.");

        var url = new Uri(urlStr!);
        // An empty file skips the loop entirely and returns without sending bytes or reporting
        // progress.
        long fileLength = fi.Length;
        var buf = new byte[ChunkSize];
        using var fs = File.OpenRead(file);
        long offset = 0;
        string? fileId = null;

        while (offset < fileLength)
        {
            // Syncing first lets a retried upload skip bytes Drive already has; the stream
            // position is only ever moved forward here.
            var synced = await QueryUploadedOffsetAsync(url, fileLength);
            if (synced.ok)
            {
                var syncedBytes = Math.Clamp(synced.uploadedBytes ?? 0, 0, fileLength);
                if (syncedBytes > offset)
                {
                    offset = syncedBytes;
                    fs.Position = offset;
                    onBytesUploaded?.Invoke(offset);
                }

                if (synced.fileId is not null)
                {
                    fileId = synced.fileId;
                    break;
                }
            }

            // Chunks are a full 4 MiB except the last: a 10 MiB file goes as 4, 4 and 2 MiB, the
            // last with Content-Range bytes 8388608-10485759/10485760.
            int read = await fs.ReadAsync(buf.AsMemory(0, (int)Math.Min(ChunkSize, fileLength - offset)));
            if (read <= 0) break;

            int attempt = 0;
            long rangeEnd = offset + read - 1;
            while (true)
            {
                try
                {
                    using var req = new HttpRequestMessage(HttpMethod.Put, url);
                    req.Content = new ByteArrayContent(buf, 0, read);
                    req.Content.Headers.ContentRange = new ContentRangeHeaderValue(offset, rangeEnd, fileLength);
                    req.Content.Headers.ContentLength = read;

                    // Drive last chunk có thể chậm; chunk 4MB vẫn cần timeout rộng hơn HttpClient default 100s.
                    using var chunkCts = new CancellationTokenSource(TimeSpan.FromSeconds(180));
                    using var chunkRes = await Http.SendAsync(req, chunkCts.Token);

                    if (chunkRes.StatusCode == HttpStatusCode.PermanentRedirect)
                    {
                        var end = TryParseRangeEnd(chunkRes);
                        // Without a Range header the whole chunk is assumed stored; an offset that
                        // did not advance would resend forever, so it throws instead.
                        long newOffset = end.HasValue ? Math.Min(fileLength, end.Value + 1) : offset + read;
                        if (newOffset <= offset)
                            throw new IOException($"Google Drive phản hồi tiến độ không hợp lệ (offset không tăng: {offset}).");
                        offset = newOffset;
                        // Đồng bộ stream nếu Drive yêu cầu lùi offset (hiếm khi xảy ra trên resumable).
                        if (fs.Position != offset) fs.Position = offset;
                        onBytesUploaded?.Invoke(offset);
                        break;
                    }

                    if (chunkRes.IsSuccessStatusCode)
                    {
                        // A 2xx answer ends the session, and its JSON body must carry the file id
                        // or the attempt fails.
                        var txt = await chunkRes.Content.ReadAsStringAsync(chunkCts.Token);
                        if (!string.IsNullOrWhiteSpace(txt))
                        {
                            using var doc = JsonDocument.Parse(txt);
                            if (doc.RootElement.TryGetProperty("id", out var idEl) && idEl.ValueKind == JsonValueKind.String)
                                fileId = idEl.GetString();
                        }

                        if (fileId != null) break;
                        throw new IOException("Google Drive đã nhận chunk cuối nhưng không trả file id.");
                    }

                    // After a timeout, 429 or 5xx, Drive may still have stored the chunk, so a
                    // probe decides: finished, advanced (the outer loop reads the next chunk from
                    // the new offset), or unchanged, which resends the same buffer.
                    if (IsTransientStatus(chunkRes.StatusCode))
                    {
                        var synced2 = await QueryUploadedOffsetAsync(url, fileLength);
                        if (synced2.ok && synced2.fileId is not null)
                        {
                            fileId = synced2.fileId;
                            onBytesUploaded?.Invoke(fileLength);
                            break;
                        }

                        if (synced2.ok)
                        {
                            var uploaded2 = Math.Clamp(synced2.uploadedBytes ?? 0, 0, fileLength);
                            if (uploaded2 > offset)
                            {
                                offset = uploaded2;
                                fs.Position = offset;
                                onBytesUploaded?.Invoke(offset);
                                break;
                            }
                        }

                        if (++attempt <= MaxChunkRetries)
                        {
                            // The delay doubles from 350 ms, giving 350, 700, 1400 and 2800 ms for
                            // attempts one to four; after the fourth retry control falls through
                            // to the throw below.
                            await Task.Delay(TimeSpan.FromMilliseconds(350 * Math.Pow(2, attempt - 1)));
                            continue;
                        }
                    }

                    // Non-transient statuses and exhausted transient retries throw here, with the
                    // response body in the message.
                    var msg = await chunkRes.Content.ReadAsStringAsync(chunkCts.Token);
                    throw new IOException($"Upload Drive thất bại HTTP {(int)chunkRes.StatusCode}: {msg}");
                }
                catch when (attempt < MaxChunkRetries)
                {
                    var synced2 = await QueryUploadedOffsetAsync(url, fileLength);
                    if (synced2.ok && synced2.fileId is not null)
                    {
                        fileId = synced2.fileId;
                        onBytesUploaded?.Invoke(fileLength);
                        break;
                    }

                    if (synced2.ok)
                    {
                        var uploaded2 = Math.Clamp(synced2.uploadedBytes ?? 0, 0, fileLength);
                        if (uploaded2 > offset)
                        {
                            offset = uploaded2;
                            fs.Position = offset;
                            onBytesUploaded?.Invoke(offset);
                            break;
                        }
                    }

                    attempt++;
                    await Task.Delay(TimeSpan.FromMilliseconds(350 * Math.Pow(2, attempt - 1)));
                }
            }

            if (fileId != null) break;
        }

        // An upload that stopped short, for example because the stream read returned nothing,
        // throws with the stored and total byte counts.
        if (fileId == null && offset < fileLength)
            throw new IOException($"Upload Drive chưa hoàn tất ({offset}/{fileLength} bytes).");

        if (fileId != null)
            onBytesUploaded?.Invoke(fileLength);
    }
}
