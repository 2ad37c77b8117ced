/*
 * Stand-in for the LandaLor account server (the maker's, which can't be had): a small HTTP server
 * on this machine's loopback, on the port given with --port (25162 when none is given). It answers
 * the health check (GET /api/health) and refuses everything else, every sign-in, admin code and
 * authenticated API call, with 401 and {"error": "<reason>"}, which the app shows as the refusal.
 * It holds no account and issues no session and no offline ticket, so nothing passes the app's
 * licence checks. Point the app at it through AccountSettings' ServerUrl (config/account-settings.json
 * beside the app, or the server box of the sign-in window).
 *
 *     dotnet run --project stubs/AccountServer -- --port 25162
 */
using System.Net;
using System.Text;
using System.Text.Json;

namespace AccountServer;

public sealed class StandInAccountServer : IDisposable
{
    public const string RefusalMessage = "Máy chủ tài khoản thay thế: không có tài khoản nào được cấp phép, yêu cầu bị từ chối.";

    private readonly HttpListener _listener = new();

    public StandInAccountServer(int port)
    {
        Url = $"http://localhost:{port}";
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        _ = ServeAsync();
    }

    public string Url { get; }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) when (!_listener.IsListening) { return; }
            var healthCheck = context.Request.HttpMethod == "GET" && context.Request.Url?.AbsolutePath == "/api/health";
            var body = Encoding.UTF8.GetBytes(healthCheck
                ? JsonSerializer.Serialize(new { status = "ok" })
                : JsonSerializer.Serialize(new { error = RefusalMessage }));
            context.Response.StatusCode = healthCheck ? 200 : 401;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.ContentLength64 = body.Length;
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();

    public static void Main(string[] args)
    {
        var at = Array.IndexOf(args, "--port");
        var port = at >= 0 && at + 1 < args.Length ? int.Parse(args[at + 1]) : 25162;
        using var server = new StandInAccountServer(port);
        Console.WriteLine($"Stand-in account server on {server.Url} (refuses every sign-in). Ctrl+C to stop.");
        Thread.Sleep(Timeout.Infinite);
    }
}
