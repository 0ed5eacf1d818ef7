using System.Net;
using System.Net.Sockets;
using System.Text;

namespace TSLauncher.Tests;

/// <summary>A loopback HTTP server for the tests: answers each path from Pages and keeps the paths asked for.</summary>
internal sealed class LocalServer : IDisposable
{
    private readonly HttpListener _listener = new();

    public Dictionary<string, (string Type, string Body)> Pages { get; } = new();
    public List<string> Requests { get; } = new();
    public string Url { get; }

    public LocalServer()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = Task.Run(LoopAsync);
    }

    async Task LoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch { return; }
            var path = ctx.Request.Url!.PathAndQuery;
            lock (Requests) Requests.Add(path);
            if (Pages.TryGetValue(path, out var page))
            {
                var body = Encoding.UTF8.GetBytes(page.Body);
                ctx.Response.ContentType = page.Type;
                await ctx.Response.OutputStream.WriteAsync(body, 0, body.Length);
            }
            else ctx.Response.StatusCode = 404;
            ctx.Response.Close();
        }
    }

    public bool Saw(string path) { lock (Requests) return Requests.Contains(path); }

    public void Dispose() => _listener.Close();
}
