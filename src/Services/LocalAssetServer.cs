using System.Net;
using System.Net.Sockets;

namespace SmpEssentials.Services;

/// <summary>
/// Serves the app's web files (Resources/Raw, built into the assembly) over http on 127.0.0.1,
/// so the dashboard's WebView loads them like any page. Paths that name no such file give 404.
/// </summary>
public static class LocalAssetServer
{
    private static readonly object Gate = new();
    private static Task<string>? started;

    /// <summary>
    /// Starts the server on the first call; later calls reuse it. Returns its base URL, ending in "/".
    /// </summary>
    public static Task<string> StartAsync()
    {
        lock (Gate)
            return started ??= Task.Run(Start);
    }

    private static string Start()
    {
        // Asks the OS for a free port, then hands it to the HttpListener.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        string baseUrl = $"http://127.0.0.1:{port}/";
        var listener = new HttpListener();
        listener.Prefixes.Add(baseUrl);
        listener.Start();
        _ = ServeAsync(listener);
        return baseUrl;
    }

    private static async Task ServeAsync(HttpListener listener)
    {
        while (true)
        {
            var context = await listener.GetContextAsync();
            using var response = context.Response;
            try
            {
                using var file = context.Request.HttpMethod == "GET"
                    ? typeof(LocalAssetServer).Assembly.GetManifestResourceStream(
                        "Resources/Raw" + context.Request.Url!.AbsolutePath)
                    : null;
                if (file == null)
                {
                    response.StatusCode = 404;
                    continue;
                }
                response.ContentType = "text/html; charset=utf-8";
                await file.CopyToAsync(response.OutputStream);
            }
            catch { } // the WebView went away mid-reply; keep serving
        }
    }
}
