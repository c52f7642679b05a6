/*
 * Runs a small HTTP server on a free loopback port that answers GET requests from an in-memory map
 * of paths to bytes. Tests register bodies with Add and use the returned URL. A background loop
 * serves one request at a time until Dispose closes the listener.
 */
using System.Net;
using System.Net.Sockets;

namespace OTLauncher.Tests;

/// <summary>
/// Serves fixed bodies by path on 127.0.0.1, standing in for the game server's web host; other paths get 404.
/// </summary>
public sealed class TestServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Dictionary<string, byte[]> _files = new();

    public TestServer()
    {
        BaseUrl = $"http://127.0.0.1:{FreePort()}/";
        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        // Serving is not awaited; the loop ends when Dispose closes the listener.
        _ = ServeAsync();
    }

    public string BaseUrl { get; }

    public string Add(string path, byte[] body)
    {
        // Request paths arrive with a leading slash, so "launcher/client.zip" is stored as
        // "/launcher/client.zip" to match AbsolutePath.
        _files["/" + path] = body;
        return BaseUrl + path;
    }

    public string Add(string path, string body) => Add(path, System.Text.Encoding.UTF8.GetBytes(body));

    public static int FreePort()
    {
        // Binding to port 0 makes the OS choose a free port, which is read back and released.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch
            {
                // Closing the listener makes the pending wait throw, which ends the loop.
                return;
            }

            if (_files.TryGetValue(context.Request.Url!.AbsolutePath, out var body))
            {
                // The length is set before writing so the response goes out with a Content-Length
                // header instead of chunked.
                context.Response.ContentLength64 = body.Length;
                await context.Response.OutputStream.WriteAsync(body);
            }
            else
            {
                // Unknown paths get 404 with an empty body.
                context.Response.StatusCode = 404;
            }

            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
