/*
 * Serves framed prints and original shots from the booth computer to guests' phones over plain
 * HTTP. Start tries a list of ports and binds each first as a wildcard, then as explicit localhost
 * and LAN-IP prefixes, and starts a background loop that hands every request to HandleRequest on
 * its own task. HandleRequest refuses everything while the license disallows operation, then
 * routes by path to the default page, the share page, or raw image bytes for viewing or
 * downloading. Pages and files look sessions up through the injected resolver on every request.
 * GetShareUrl builds the QR link from the current LAN IP and rebinds the listener when an
 * explicit-IP binding has gone stale.
 */
using System;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using LandaLor.Models;

namespace LandaLor.Services {
    /// <summary>
    /// Owns a single HttpListener at a time; Start and Stop may be called repeatedly, and Dispose
    /// only calls Stop.
    /// </summary>
    public sealed class LocalPhotoShareServer : IDisposable
    {
        /// <summary>
        /// Null whenever the server is stopped or no port could be bound; IsRunning and the request
        /// loop read it without taking the lifecycle lock.
        /// </summary>
        private HttpListener _listener;
        /// <summary>
        /// Created only after a successful bind and cancelled and disposed by Stop, which is what
        /// ends the request loop.
        /// </summary>
        private CancellationTokenSource _cts;
        private Task _listenerTask;
        /// <summary>
        /// Called on every share, photo and download request, so it must cope with concurrent calls
        /// from thread-pool threads; a null result is answered with 404.
        /// </summary>
        private readonly Func<string, SessionRecord> _sessionResolver;
        /// <summary>
        /// Optional; when null, or when it throws, branding is shown.
        /// </summary>
        private readonly Func<string, bool> _hideBrandResolver;

        /// <summary>
        /// Updated only when a bind succeeds, so if every candidate port fails it keeps its
        /// previous value.
        /// </summary>
        public int Port { get; private set; } = 8888;
        /// <summary>
        /// Advertised host for share URLs; it stays loopback when no LAN address is found.
        /// </summary>
        public string LocalIp { get; private set; } = "127.0.0.1";
        /// <summary>
        /// Reflects the listener's own state, so it turns false once Stop has run or if no port was
        /// bound.
        /// </summary>
        public bool IsRunning => _listener?.IsListening ?? false;

        // Serializes Start/Stop, including the rebind path in GetShareUrl.
        private readonly object _lifecycleLock = new object();
        // True when listening on http://*:<port>/ (accepts connections on every interface);
        // false when wildcard binding failed and we fell back to explicit-IP prefixes.
        private bool _boundWildcard;
        // Tracks which LAN/Hotspot IP we bound explicit-IP prefixes to (fallback mode only).
        private string _boundIp = "127.0.0.1";
        /// <summary>
        /// Raised from a thread-pool request task, after the session id has passed validation and
        /// before the page is written, so handlers must not assume the UI thread.
        /// </summary>
        public event Action<string> SharePageAccessed;

        /// <summary>
        /// Only the session resolver is required; a null value throws immediately rather than
        /// failing later on the first request.
        /// </summary>
        public LocalPhotoShareServer(
            Func<string, SessionRecord> sessionResolver,
            Func<string, bool> hideBrandResolver = null)
        {
            _sessionResolver = sessionResolver ?? throw new ArgumentNullException(nameof(sessionResolver));
            _hideBrandResolver = hideBrandResolver;
        }

        /// <summary>
        /// Starts the local HTTP server on the designated port (defaults to 8888).
        /// </summary>
        public void Start(int preferredPort = 8888)
        {
            lock (_lifecycleLock)
            {
                // Makes a second Start a no-op while a listener is live; GetShareUrl depends on
                // this and always calls Stop first when it rebinds.
                if (IsRunning) return;

                // Read once here so that the fallback prefixes and the bound-IP record use the
                // same address.
                LocalIp = GetLocalIpAddress();
                // The first candidate that binds wins. If all six fail, _listener stays null and
                // no request loop starts.
                var portsToTry = new[] { preferredPort, 8889, 8890, 8080, 8088, 5000 };

                // Stage 1 — PRIMARY: bind http://*:<port>/ so the server accepts connections
                // arriving on any interface (LAN, Mobile Hotspot, USB tether, VPN).
                for (int i = 0; i < portsToTry.Length; i++)
                {
                    int port = portsToTry[i];
                    HttpListener wildcard = null;
                    try
                    {
                        // Each attempt uses a fresh listener, because a listener whose Start
                        // failed is closed and cannot be reused.
                        wildcard = new HttpListener();
                        string wildcardPrefix = $"http://*:{port}/";
                        bool boundWildcard = false;
                        try
                        {
                            wildcard.Prefixes.Add(wildcardPrefix);
                            wildcard.Start();
                            boundWildcard = true;
                            // Set before the loop breaks, so GetShareUrl later knows that no
                            // rebind is needed for IP changes.
                            _boundWildcard = true;
                        }
                        catch
                        {
                            // Wildcard not permitted — release the partially-configured listener
                            // and fall through to explicit-IP stage 2.
                            try { wildcard.Close(); } catch { }
                            // A new listener is needed because the failed one was just closed; the
                            // fallback prefixes are added to this replacement.
                            wildcard = new HttpListener();
                            _boundWildcard = false;
                        }

                        // Skipped entirely when the wildcard bind succeeded. Otherwise a failure
                        // in this stage jumps to the outer catch and the next port is tried.
                        if (!boundWildcard)
                        {
                            // ---- Stage 2 — FALLBACK: explicit localhost + LAN-IP prefixes ----
                            wildcard.Prefixes.Add($"http://localhost:{port}/");
                            wildcard.Prefixes.Add($"http://127.0.0.1:{port}/");
                            // The LAN prefix is added only for a real address; without one the
                            // server is reachable from this machine alone.
                            if (LocalIp != "127.0.0.1")
                            {
                                wildcard.Prefixes.Add($"http://{LocalIp}:{port}/");
                            }
                            wildcard.Start();
                        }

                        // Reached only after one of the two stages started successfully, so
                        // _listener always holds a listening instance here.
                        _listener = wildcard;
                        // Recorded in both modes but consulted only in fallback mode, where
                        // GetShareUrl compares it to the newly detected IP.
                        _boundIp = LocalIp;
                        Port = port;
                        break;
                    }
                    catch
                    {
                        // Discards this port's listener before the loop moves on to the next
                        // candidate.
                        try { wildcard?.Close(); } catch { }
                    }
                }

                // Guards against the case where no candidate bound, so a loop never starts on a
                // null listener.
                if (_listener != null && _listener.IsListening)
                {
                    _cts = new CancellationTokenSource();
                    var token = _cts.Token;
                    // The token is captured before the task runs, so the loop keeps the
                    // cancellation signal even after Stop sets _cts to null.
                    _listenerTask = Task.Run(() => ProcessRequestsAsync(token));
                }
            }
        }

        /// <summary>
        /// Stops the local HTTP server and terminates the background listener task.
        /// </summary>
        public void Stop()
        {
            lock (_lifecycleLock)
            {
                try
                {
                    // Cancelling first lets the request loop treat the HttpListenerException from
                    // the stopped listener as a normal exit instead of an error.
                    _cts?.Cancel();
                    _listener?.Stop();
                    _listener?.Close();
                }
                catch { }
                finally
                {
                    // Runs even if stopping throws, so IsRunning reads false afterwards and a
                    // later Start can bind again.
                    _listener = null;
                    _boundWildcard = false;
                    _cts?.Dispose();
                    _cts = null;
                }
            }
        }

        public void Dispose()
        {
            // Dispose only stops the listener, so the object may be started again afterwards.
            Stop();
        }
        /// <summary>
        /// Generates the complete share URL for the given session.
        /// </summary>
        public string GetShareUrl(string sessionId)
        {
            // Refresh the advertised IP only when a real (non-loopback) local IP was detected.
            var detected = GetLocalIpAddress();
            // A loopback result leaves the last known LAN address in place, so a brief network
            // drop does not turn QR codes into links that only work on the booth itself.
            if (!string.IsNullOrWhiteSpace(detected) && detected != "127.0.0.1")
            {
                LocalIp = detected;

                // If the server is bound to explicit per-IP prefixes (fallback mode) and the IP
                // just changed (e.g. Mobile Hotspot switched to LAN), rebind so the new IP is
                // reachable. A wildcard-bound server already accepts every interface.
                if (IsRunning && !_boundWildcard
                    && !string.Equals(_boundIp, detected, StringComparison.OrdinalIgnoreCase))
                {
                    // The port is saved because Start may otherwise choose the first candidate
                    // again; passing it back keeps existing QR links on the same port when it is
                    // still free.
                    int currentPort = Port;
                    Stop();
                    Start(currentPort);
                }
            }

            return $"http://{LocalIp}:{Port}/share/{Uri.EscapeDataString(sessionId ?? "")}";
        }

        private async Task ProcessRequestsAsync(CancellationToken token)
        {
            // Stops when cancellation is requested or when Stop has nulled or closed the listener.
            while (!token.IsCancellationRequested && (_listener?.IsListening ?? false))
            {
                try
                {
                    // Each context is handed off without awaiting, so a slow image transfer does
                    // not hold up accepting the next connection.
                    var context = await _listener.GetContextAsync();
                    _ = Task.Run(() => HandleRequest(context));
                }
                catch (HttpListenerException) when (token.IsCancellationRequested)
                {
                    // Stopping the listener interrupts the pending GetContextAsync; the filter
                    // treats that as a shutdown only when Stop actually cancelled.
                    break;
                }
                catch (ObjectDisposedException)
                {
                    // Occurs when Close disposes the listener while a wait is pending; any other
                    // failure is swallowed below and the loop keeps accepting.
                    break;
                }
                catch { }
            }
        }

        private void HandleRequest(HttpListenerContext context)
        {
            // The id is only letters, digits, underscores and hyphens, at most 128 characters. It
            // is therefore inserted into URLs, HTML attributes and the Content-Disposition
            // filename without further encoding.
            bool IsValidSessionId(string sid)
            {
                if (string.IsNullOrEmpty(sid) || sid.Length > 128)
                    return false;
                return System.Text.RegularExpressions.Regex.IsMatch(sid, @"^[a-zA-Z0-9_-]+$");
            }

            // Checked on every request before routing, so a license change takes effect
            // immediately without restarting the listener.
            if (!LicenseService.Current.CanOperate)
            {
                context.Response.StatusCode = 403;
                context.Response.Close();
                return;
            }

            try
            {
                var req = context.Request;
                var res = context.Response;

                // CORS for mobile devices
                res.Headers.Add("Access-Control-Allow-Origin", "*");
                res.Headers.Add("Access-Control-Allow-Methods", "GET");

                // Trailing and doubled slashes are dropped, so "/share/abc/" and "//share//abc"
                // both split into ["share", "abc"].
                var path = req.Url?.AbsolutePath.Trim('/') ?? "";
                var parts = path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);

                if (parts.Length == 0)
                {
                    // Default standard page when site is typed
                    ServeDefaultPage(res);
                    return;
                }

                // Only the route keyword is matched without case; the session id keeps its case
                // when it reaches the resolver.
                var first = parts[0].ToLowerInvariant();

                // /share/{sessionId}
                if (first == "share" && parts.Length >= 2)
                {
                    var sessionId = parts[1];
                    // An invalid id is answered with 400 before the resolver or the event sees it.
                    if (!IsValidSessionId(sessionId)) { res.StatusCode = 400; res.Close(); return; }
                    // Fires even when the resolver will later report the session as unknown.
                    SharePageAccessed?.Invoke(sessionId);
                    ServeSharePage(res, sessionId);
                    return;
                }

                // /photo/{sessionId}/composite 
                // /photo/{sessionId}/orig/{index}
                if (first == "photo" && parts.Length >= 3)
                {
                    var sessionId = parts[1];
                    if (!IsValidSessionId(sessionId)) { res.StatusCode = 400; res.Close(); return; }
                    var type = parts[2].ToLowerInvariant();
                    // Missing or non-numeric index becomes 0. For "orig" that fails the 1-based
                    // range check in ServePhotoFile and gives 404, while "composite" ignores the
                    // index.
                    var origIndex = parts.Length >= 4 && int.TryParse(parts[3], out int idxOut) ? idxOut : 0;

                    // Serves inline, with no Content-Disposition header, so img tags on the share
                    // page can display it.
                    ServePhotoFile(res, sessionId, type, origIndex, download: false);
                    return;
                }

                // /download/{sessionId}/composite 
                // /download/{sessionId}/orig/{index}
                if (first == "download" && parts.Length >= 3)
                {
                    var sessionId = parts[1];
                    if (!IsValidSessionId(sessionId)) { res.StatusCode = 400; res.Close(); return; }
                    var type = parts[2].ToLowerInvariant();
                    var origIndex = parts.Length >= 4 && int.TryParse(parts[3], out int idxOut) ? idxOut : 0;

                    // Same lookup as the photo route, with an attachment header added so the
                    // browser saves the file.
                    ServePhotoFile(res, sessionId, type, origIndex, download: true);
                    return;
                }

                // Also covers known keywords with too few segments, such as "/share" or
                // "/photo/abc".
                res.StatusCode = 404;
                var bytes = Encoding.UTF8.GetBytes("404 - Not Found");
                res.OutputStream.Write(bytes, 0, bytes.Length);
                res.Close();
            }
            catch
            {
                // Any failure while routing or writing still closes the response, so the client is
                // not left waiting.
                try { context.Response.Close(); } catch { }
            }
        }

        private void ServeDefaultPage(HttpListenerResponse res)
        {
            // Chế độ ẩn logo: trên trang share mặc định cũng không hiện tên phần mềm
            bool hide = false;
            // The resolver is given an empty event id here because this page has no session; an
            // exception falls back to showing the brand.
            try { hide = _hideBrandResolver?.Invoke("") ?? false; } catch { }
            // The same text serves as title and heading when hidden, so the branded name appears
            // nowhere on the page.
            string pageTitle = hide ? "Chia sẻ ảnh sự kiện" : "LandaLor Share";
            string heading = hide ? "Chia sẻ ảnh sự kiện" : "LandaLor";
            res.ContentType = "text/html; charset=utf-8";
            string html = $@"<!DOCTYPE html>
<html>
<head>
    <meta charset='utf-8'/>
    <meta name='viewport' content='width=device-width, initial-scale=1'/>
    <title>{pageTitle}</title>
    <style>
        body {{ font-family: -apple-system, BlinkMacSystemFont, 'Segoe UI', Roboto, sans-serif; background: #0F1117; color: #fff; display: flex; align-items: center; justify-content: center; min-height: 100vh; margin: 0; }}
        .card {{ text-align: center; padding: 40px; background: #181B22; border-radius: 16px; border: 1px solid #282E39; max-width: 420px; }}
        h1 {{ font-size: 24px; color: #F05B95; margin-bottom: 12px; }}
        p {{ color: #8C95A6; line-height: 1.5; font-size: 15px; }}
    </style>
</head>
<body>
    <div class='card'>
        <h1>{heading}</h1>
        <p>Hệ thống chia sẻ ảnh sự kiện trực tuyến.<br/>Vui lòng quét mã QR trên màn hình để xem và tải ảnh của bạn.</p>
    </div>
</body>
</html>";
            var bytes = Encoding.UTF8.GetBytes(html);
            res.OutputStream.Write(bytes, 0, bytes.Length);
            res.Close();
        }

        private void ServeSharePage(HttpListenerResponse res, string sessionId)
        {
            // Looked up fresh on every page load, so the waiting page's auto-reload picks up a
            // composite as soon as the resolver reports it.
            var record = _sessionResolver(sessionId);
            if (record == null)
            {
                res.StatusCode = 404;
                res.ContentType = "text/html; charset=utf-8";
                var errBytes = Encoding.UTF8.GetBytes("<html><body style='background:#111;color:#fff;text-align:center;padding:50px;'><h2>Không tìm thấy lượt chụp</h2><p>Lượt chụp này có thể đã được lưu trữ hoặc mã QR không hợp lệ.</p></body></html>");
                res.OutputStream.Write(errBytes, 0, errBytes.Length);
                res.Close();
                return;
            }

            res.ContentType = "text/html; charset=utf-8";

            var photosHtml = new StringBuilder();
            // Null or empty photo lists produce no grid at all, because the section is emitted
            // only when this builder has content.
            if (record.PhotoPaths != null && record.PhotoPaths.Count > 0)
            {
                for (int i = 0; i < record.PhotoPaths.Count; i++)
                {
                    // Numbering is 1-based to match ServePhotoFile, which reads PhotoPaths[index -
                    // 1]; the second shot links to "/photo/{id}/orig/2".
                    int shotNum = i + 1;
                    string origSrc = $"/photo/{sessionId}/orig/{shotNum}";
                    string origDown = $"/download/{sessionId}/orig/{shotNum}";

                    photosHtml.Append($@"
                    <div class='photo-card'>
                        <img src='{origSrc}' alt='Ảnh gốc {shotNum}' loading='lazy' />
                        <div class='photo-actions'>
                            <span class='photo-label'>Tấm {shotNum}</span>
                            <a href='{origDown}' class='btn-download-sm' download>📥 Tải về</a>
                        </div>
                    </div>");
                }
            }

            // Chế độ ẩn logo: chỉ hiện tên sự kiện, không hiện tên phần mềm.
            bool hideBrand = false;
            // Keyed by the record's event id so that hiding can differ per event; a null id is
            // passed as empty.
            try { hideBrand = _hideBrandResolver?.Invoke(record.EventId ?? "") ?? false; } catch { }
            // The event name is HTML-encoded because it is placed into both the title and the
            // body, unlike the session id, which the validator has already constrained.
            string safeEvent = WebUtility.HtmlEncode(
                string.IsNullOrWhiteSpace(record.EventName) ? "Sự kiện Photobooth" : record.EventName);
            string pageTitle = hideBrand ? safeEvent : $"{safeEvent} • LandaLor";
            string brandBadge = hideBrand ? "" : "<div class='brand-badge'>LandaLor • PhotoShare</div>";
            string footerHtml = hideBrand
                ? "<div class='footer'><p>Ảnh của bạn đã sẵn sàng để lưu vào máy và chia sẻ!</p></div>"
                : "<div class='footer'><p>LandaLor • Hệ thống chụp & in ảnh lấy liền</p><p style='margin-top:4px;'>Ảnh của bạn đã sẵn sàng để lưu vào máy và chia sẻ lên mạng xã hội!</p></div>";

            // Nếu chưa có ảnh ghép (đang tải lên), trả về màn hình chờ tự động reload
            string compDownPath = $"/download/{sessionId}/composite";
            string compViewPath = $"/photo/{sessionId}/composite";

            // A composite that is unset or not yet on disk gives the waiting card, whose script
            // reloads the page every 2500 ms until the file exists.
            string mainCardHtml = string.IsNullOrWhiteSpace(record.CompositePath) || !File.Exists(record.CompositePath)
                ? $@"
        <div class='main-card' style='padding: 36px 20px; text-align: center;'>
            <div style='font-size: 40px; margin-bottom: 12px;'>⏳</div>
            <h3 style='color: #00D2C4; font-size: 18px; margin-bottom: 8px;'>Ảnh đang được xử lý</h3>
            <p style='color: #A0AEC0; font-size: 14px; line-height: 1.6;'>Ảnh đang được tải lên, do đường truyền mạng nên quý khách vui lòng đợi một chút.<br/>Trang web sẽ tự động làm mới khi ảnh sẵn sàng.</p>
        </div>
        <script>setTimeout(function() {{ location.reload(); }}, 2500);</script>"
                : $@"
        <div class='main-card'>
            <div class='main-image-wrap'>
                <img src='{compViewPath}' alt='Ảnh in đã ghép khung' class='main-image' />
            </div>
            <div class='main-actions'>
                <a href='{compDownPath}' class='btn-primary' download='Photobooth_{sessionId}.jpg'>
                    <span>📥 TẢI ẢNH ĐÃ GHÉP KHUNG</span>
                </a>
            </div>
        </div>";

            // The timestamp falls back to the current time when CreatedAt holds its default value;
            // otherwise it is shown in local time.
            string html = $@"<!DOCTYPE html>
<html lang='vi'>
<head>
    <meta charset='utf-8'/>
    <meta name='viewport' content='width=device-width, initial-scale=1, maximum-scale=1, user-scalable=no'/>
    <title>{pageTitle}</title>
    <style>
        * {{ box-sizing: border-box; margin: 0; padding: 0; }}
        body {{
            font-family: -apple-system, BlinkMacSystemFont, 'Segoe UI', Roboto, Helvetica, Arial, sans-serif;
            background-color: #0A0C10;
            color: #E6EDF3;
            min-height: 100vh;
            padding: 16px;
            display: flex;
            flex-direction: column;
            align-items: center;
        }}
        .container {{
            width: 100%;
            max-width: 540px;
            display: flex;
            flex-direction: column;
            gap: 20px;
        }}
        .header {{
            text-align: center;
            padding: 12px 0;
        }}
        .brand-badge {{
            display: inline-block;
            background: linear-gradient(135deg, #E13A78, #8FE6DC);
            -webkit-background-clip: text;
            -webkit-text-fill-color: transparent;
            font-weight: 900;
            font-size: 14px;
            letter-spacing: 1.5px;
            text-transform: uppercase;
            margin-bottom: 6px;
        }}
        .event-title {{
            font-size: 22px;
            font-weight: 800;
            color: #FFFFFF;
            line-height: 1.3;
        }}
        .timestamp {{
            font-size: 12px;
            color: #7D8590;
            margin-top: 4px;
        }}
        .main-card {{
            background: #161B22;
            border: 1px solid #30363D;
            border-radius: 18px;
            overflow: hidden;
            box-shadow: 0 12px 32px rgba(0,0,0,0.5);
            display: flex;
            flex-direction: column;
        }}
        .main-image-wrap {{
            position: relative;
            background: #0D1117;
            text-align: center;
            padding: 8px;
        }}
        .main-image {{
            max-width: 100%;
            height: auto;
            border-radius: 10px;
            display: block;
            margin: 0 auto;
            box-shadow: 0 4px 16px rgba(0,0,0,0.4);
        }}
        .main-actions {{
            padding: 16px;
            display: flex;
            flex-direction: column;
            gap: 10px;
        }}
        .btn-primary {{
            display: flex;
            align-items: center;
            justify-content: center;
            gap: 8px;
            background: linear-gradient(135deg, #E13A78, #F05B95);
            color: #FFFFFF;
            font-weight: 800;
            font-size: 17px;
            padding: 15px;
            border-radius: 12px;
            text-decoration: none;
            box-shadow: 0 4px 14px rgba(225, 58, 120, 0.4);
            transition: transform 0.1s, opacity 0.1s;
        }}
        .btn-primary:active {{
            transform: scale(0.98);
            opacity: 0.9;
        }}
        .section-title {{
            font-size: 16px;
            font-weight: 700;
            color: #E6EDF3;
            margin: 12px 4px 8px 4px;
            display: flex;
            align-items: center;
            gap: 8px;
        }}
        .orig-grid {{
            display: grid;
            grid-template-columns: repeat(2, 1fr);
            gap: 12px;
        }}
        .photo-card {{
            background: #161B22;
            border: 1px solid #30363D;
            border-radius: 14px;
            overflow: hidden;
            display: flex;
            flex-direction: column;
        }}
        .photo-card img {{
            width: 100%;
            height: 140px;
            object-fit: cover;
            background: #0D1117;
        }}
        .photo-actions {{
            padding: 8px 10px;
            display: flex;
            align-items: center;
            justify-content: space-between;
        }}
        .photo-label {{
            font-size: 12px;
            font-weight: 600;
            color: #8B949E;
        }}
        .btn-download-sm {{
            display: inline-block;
            background: #21262D;
            color: #58A6FF;
            font-size: 12px;
            font-weight: 700;
            padding: 6px 10px;
            border-radius: 6px;
            text-decoration: none;
            border: 1px solid #30363D;
        }}
        .footer {{
            text-align: center;
            padding: 24px 0 12px 0;
            color: #6E7681;
            font-size: 12px;
        }}
    </style>
</head>
<body>
    <div class='container'>
        <div class='header'>
            {brandBadge}
            <div class='event-title'>{safeEvent}</div>
            <div class='timestamp'>Lượt chụp lúc {(record.CreatedAt == default ? DateTimeOffset.Now : record.CreatedAt.ToLocalTime()):HH:mm - dd/MM/yyyy}</div>
        </div>

        {mainCardHtml}

        {(photosHtml.Length > 0 ? $@"
        <div>
            <div class='section-title'>📷 Ảnh gốc từng tấm chụp</div>
            <div class='orig-grid'>
                {photosHtml}
            </div>
        </div>" : "")}

        {footerHtml}
    </div>
</body>
</html>";

            // The page is written in one buffer and the response closed, which ends the connection
            // for this request.
            var htmlBytes = Encoding.UTF8.GetBytes(html);
            res.OutputStream.Write(htmlBytes, 0, htmlBytes.Length);
            res.Close();
        }

        private void ServePhotoFile(HttpListenerResponse res, string sessionId, string photoType, int origIndex, bool download)
        {
            // Re-resolved on each image request rather than cached, so a file path added after the
            // page loaded is still found.
            var record = _sessionResolver(sessionId);
            if (record == null)
            {
                res.StatusCode = 404;
                res.Close();
                return;
            }

            string filePath = null;
            // Only the lower-cased types "composite" and "orig" map to a file; anything else
            // leaves the path null and ends in 404.
            if (photoType == "composite")
            {
                filePath = record.CompositePath;
            }
            else if (photoType == "orig")
            {
                // Valid indexes run from 1 to Count; 0, negatives or values past the end fall
                // through to 404.
                if (record.PhotoPaths != null && origIndex >= 1 && origIndex <= record.PhotoPaths.Count)
                {
                    filePath = record.PhotoPaths[origIndex - 1];
                }
            }

            // Also covers a path that is recorded but whose file was moved or deleted.
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
            {
                res.StatusCode = 404;
                res.Close();
                return;
            }

            string ext = Path.GetExtension(filePath).ToLowerInvariant();
            
            // Chống nhúng code HTML/JS (XSS) nếu tệp bị lạm dụng
            res.Headers.Add("X-Content-Type-Options", "nosniff");
            
            // Any extension other than .png or .webp, including an empty one, is labelled JPEG.
            res.ContentType = ext switch
            {
                ".png" => "image/png",
                ".webp" => "image/webp",
                _ => "image/jpeg"
            };

            if (download)
            {
                // The extension comes from the stored file, so a PNG composite downloads as
                // "Photobooth_Print_<id>.png".
                var downFileName = photoType == "composite" ? "Photobooth_Print_" + sessionId + ext : $"Photobooth_Original_{sessionId}_Shot{origIndex}{ext}";
                res.Headers.Add("Content-Disposition", $"attachment; filename=\"{downFileName}\"");
            }

            try
            {
                // FileShare.ReadWrite lets the file be read while another process still holds it
                // open for writing.
                using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // Content length is set from the file's size before copying, so the response
                    // is sent with a fixed length rather than chunked.
                    res.ContentLength64 = fs.Length;
                    fs.CopyTo(res.OutputStream);
                }
            }
            catch { }
            finally
            {
                // Closes the response whether or not the copy succeeded.
                res.Close();
            }
        }

        private static string GetLocalIpAddress()
        {
            try
            {
                // Stage A — OUTBOUND PREFERENCE: learn the interface the OS would use to reach the
                // internet via a connected UDP socket (no packets are sent).
                using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.IP))
                {
                    // Connecting a UDP socket only selects a route and sets LocalEndPoint; the
                    // port number is arbitrary because nothing is sent.
                    socket.Connect("8.8.8.8", 65530);
                    if (socket.LocalEndPoint is IPEndPoint endPoint)
                    {
                        string ip = endPoint.Address.ToString();
                        // An unspecified address means no route was chosen, so the interface scan
                        // below is tried instead.
                        if (!string.IsNullOrEmpty(ip) && ip != "0.0.0.0")
                            return ip;
                    }
                }
            }
            catch { }

            try
            {
                // Stage B — FALLBACK: first operational (non-loopback) network interface with an IPv4
                // address.
                var ip = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.OperationalStatus == OperationalStatus.Up
                             && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                    .FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork
                                      && !IPAddress.IsLoopback(a.Address))?.Address.ToString();
                // The scan picks the first matching address in the order the OS lists interfaces,
                // which may not be the guest-facing network.
                if (!string.IsNullOrEmpty(ip))
                    return ip;
            }
            catch { }

            // Returned when neither stage finds an address; Start and GetShareUrl both treat this
            // value as meaning no LAN address.
            return "127.0.0.1";
        }
    }
}
