using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace TSLauncher;

/// <summary>
/// Loopback catcher for the Google sign-in return: listens on a free local
/// port, reads the playtoken and acc from the returning request, answers with
/// a status page and raises TicketReceived once a ticket has arrived.
/// </summary>
public sealed class GoogleLoginRelay : IDisposable
{
    public int Port { get; private set; }
    public event Action<PlayTicket>? TicketReceived;
    public bool IsRunning => _listener?.IsListening ?? false;

    HttpListener? _listener;
    CancellationTokenSource? _cts;

    public int Start()
    {
        Stop();
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        _listener = new HttpListener();
        _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
        _listener.Start();
        _cts = new CancellationTokenSource();
        _ = Task.Run(() => LoopAsync(_cts.Token));
        return Port;
    }

    async Task LoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested && _listener is { IsListening: true })
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch { break; }

            var token = ctx.Request.QueryString["playtoken"];
            var acc = ProtocolHandler.SafeAcc(ctx.Request.QueryString["acc"]);
            var ok = !string.IsNullOrWhiteSpace(token);
            await RespondAsync(ctx, ok);
            if (ok)
            {
                TicketReceived?.Invoke(new PlayTicket(token!, acc));
                break;
            }
        }
        Stop();
    }

    static async Task RespondAsync(HttpListenerContext ctx, bool ok)
    {
        var body = $@"<!doctype html><html lang=""th""><head><meta charset=""utf-8"">
<title>{(ok ? "เข้าสู่ระบบสำเร็จ" : "ไม่สำเร็จ")}</title>
<style>
  body{{margin:0;min-height:100vh;display:flex;align-items:center;justify-content:center;
       background:#0d0b07;color:#f4ead0;font-family:Tahoma,'Segoe UI',sans-serif}}
  .b{{max-width:420px;text-align:center;background:#1c160c;border:1px solid {(ok ? "#5bc98a" : "#e05b6b")};
     border-radius:16px;padding:32px 36px}}
  h1{{margin:0 0 12px;font-size:22px;color:{(ok ? "#7fe0a0" : "#ffb3bd")}}}
  p{{line-height:1.8;color:#e9dcbb;margin:0}}
</style></head><body><div class=""b"">
  <h1>{(ok ? "✅ เข้าสู่ระบบสำเร็จ" : "⚠️ ไม่ได้รับตั๋วเข้าเกม")}</h1>
  <p>{(ok
      ? "กลับไปที่หน้าต่างเกมได้เลย — ระบบกำลังพาเข้าเกมให้อัตโนมัติ<br>ปิดแท็บนี้ได้"
      : "ลองกดปุ่มเข้าสู่ระบบด้วย Google ในเกมอีกครั้ง")}</p>
</div>
<script>setTimeout(function(){{window.close();}},{(ok ? 2500 : 6000)});</script>
</body></html>";
        var bytes = Encoding.UTF8.GetBytes(body);
        ctx.Response.StatusCode = ok ? 200 : 400;
        ctx.Response.ContentType = "text/html; charset=utf-8";
        ctx.Response.ContentLength64 = bytes.Length;
        try
        {
            await ctx.Response.OutputStream.WriteAsync(bytes);
            ctx.Response.Close();
        }
        catch { }
    }

    public void Stop()
    {
        try { _cts?.Cancel(); } catch { }
        try { _listener?.Close(); } catch { }
        _listener = null;
        _cts = null;
    }

    public void Dispose() => Stop();
}
