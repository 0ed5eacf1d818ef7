/*
 * Hosts a game page in a WebView2 control, with a status label in front of it for progress and
 * error messages, and turns incoming play tickets into a game entry. The constructor wires up the
 * ticket sources: the login relay, plus either one fixed hand-off file or a ticket file for this
 * window's account. Engine startup waits for the Load event. InitAsync picks a profile folder per
 * account or slot, falls back to a per-process folder, applies settings, then starts the
 * attestation cookie and the asset vault interception. Navigations that leave the game host are
 * cancelled and opened in the system browser. Tickets may rebind the window to an account lock, or
 * defer to a window that already holds that account, before the page navigates with the token.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace TSLauncher;

/// <summary>
/// หน้าต่างเกม: WebView2 control ไม่มีเมนูเบราว์เซอร์
/// เก็บ WebView2 profile ไว้ใน %LocalAppData%\TSAmOnline เพื่อให้ Cookie/Token คงอยู่
/// </summary>
public sealed class MainForm : Form
{
    private readonly LauncherConfig _cfg;
    private readonly WebView2 _web = new WebView2();
    private readonly GoogleLoginRelay _relay = new GoogleLoginRelay();
    private readonly Label _status = new Label();
    /// <summary>
    /// Window state saved when entering fullscreen and restored when leaving it.
    /// </summary>
    private FormWindowState _prevState;
    private bool _fullscreen;
    /// <summary>
    /// Ticket given at launch; if it carries a token, InitAsync enters the game directly instead of
    /// loading GameUrl.
    /// </summary>
    private readonly PlayTicket? _boot;
    /// <summary>
    /// The one active ticket watcher; WatchOwnTicket replaces it whenever the window binds to an
    /// account.
    /// </summary>
    private FileSystemWatcher? _handoff;
    private readonly int _slot;
    /// <summary>
    /// Account lock currently owned by this window; disposed on close or when BindAccount swaps in
    /// another lock.
    /// </summary>
    private AccountLock? _lock;
    /// <summary>
    /// Account fixed at construction and never updated by BindAccount. It chooses the profile
    /// folder, and when it is set, tickets for other accounts spawn new windows instead of
    /// rebinding this one.
    /// </summary>
    private readonly int _bootAcc;
    /// <summary>
    /// Set by the first successful navigation; FlashStatus uses it to choose between showing the
    /// game and showing the login hint.
    /// </summary>
    private bool _webOk;
    private string? _initError;
    private const int InitTimeoutMs = 25000;
    /// <summary>
    /// Static, so every MainForm in the process shares one vault, created by the first SetupVault
    /// call.
    /// </summary>
    private static AssetVault? _vaultShared;
    /// <summary>
    /// Stays null until SetupVault runs; until then OnArtRequested lets every request go to the
    /// network.
    /// </summary>
    private CoreWebView2Environment? _env;

    public MainForm(LauncherConfig cfg, PlayTicket? boot = null, int slot = 1, AccountLock? accLock = null)
    {
        _cfg = cfg;
        _boot = boot;
        _lock = accLock;
        // With no lock this is 0, which selects the slot-based profile folder in InitAsync.
        _bootAcc = accLock?.Acc ?? 0;
        Text = cfg.Title;
        ClientSize = new Size(cfg.Width, cfg.Height);
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size(900, 560);
        BackColor = Color.FromArgb(0x0D, 0x0B, 0x07);

        try { Icon = new Icon(Path.Combine(AppContext.BaseDirectory, "app.ico")); }
        catch { /* ใช้ไอคอนจาก exe */ }

        // status label ก่อน WebView (Dock=Fill ใส่หลัง = อยู่ล่างสุดของ z-order ก็ยังเห็นได้ เพราะ web โดน Hide)
        _status.Dock = DockStyle.Fill;
        _status.TextAlign = ContentAlignment.MiddleCenter;
        _status.ForeColor = Color.FromArgb(0xF3, 0xD2, 0x7A);
        _status.BackColor = BackColor;
        _status.Font = new Font("Tahoma", 11f);
        _status.Text = "กำลังเปิดเกม...";
        Controls.Add(_status);

        _web.Dock = DockStyle.Fill;
        // Hidden until a navigation completes successfully, so the label's startup text is what
        // shows first.
        _web.Visible = false;
        _web.DefaultBackgroundColor = BackColor;
        Controls.Add(_web);

        _relay.TicketReceived += OnTicketReceived;
        // เกมเดี่ยวเท่านั้นที่รับ handoff ผ่านไฟล์คงที่ (หลายหน้าต่าง: ใช้ไฟล์ติ๊กเก็ตของ id ตัวเอง)
        if (!cfg.MultiInstance)
            _handoff = ProtocolHandler.WatchHandOff(t => OnTicketReceived(new PlayTicket(t, 0)));
        else
            WatchOwnTicket();

        KeyPreview = true;
        KeyDown += OnKeyDown;
        // Closing releases the relay, the watcher, the retry and flash timers and the account
        // lock, which frees the account for other windows.
        FormClosed += (_, _) =>
        {
            _relay.Dispose();
            _handoff?.Dispose();
            _retryTimer?.Dispose();
            _flash?.Dispose();
            _lock?.Dispose();
        };

        _slot = slot;
        // Recomputed here because the title set above did not yet include the account or slot
        // suffix.
        Text = WindowTitle();

        // The engine is created only once the form loads; the constructor only wires up controls
        // and events.
        Load += async (_, _) => await InitAsync();
    }

    private string WindowTitle()
    {
        // The lock takes priority over the slot: IdPrefix "ID" with account 7 gives "  —  ID7";
        // with no lock, slot 3 gives "  #3"; slot 1 adds nothing.
        string suffix = _lock != null ? "  —  " + _cfg.IdPrefix + _lock.Acc :
                        _slot > 1 ? "  #" + _slot : "";
        string t = _cfg.Title + suffix;
        // The note comes from PackSync through ShowTitleNote and is appended after a separator
        // only when it is non-empty.
        return _titleNote.Length > 0 ? t + "   ·   " + _titleNote : t;
    }

    private string _titleNote = "";

    /// <summary>Bind หน้าต่างนี้เข้า id ใหม่ (ตอนเจอประตูล็อก — ไม่ต้องเปิดหน้าต่างใหม่)</summary>
    private void BindAccount(AccountLock l)
    {
        // Disposing the previous lock releases its account. The same instance is skipped so a lock
        // is never disposed while it is still held.
        if (!ReferenceEquals(_lock, l)) _lock?.Dispose();
        _lock = l;
        Text = WindowTitle();
        // If the handle does not exist yet, OnHandleCreated publishes it later.
        if (IsHandleCreated) l.PublishWindow(Handle);
        WatchOwnTicket();  // ติ๊กเก็ตส่งตรงให้ id นี้
    }

    private void WatchOwnTicket()
    {
        // The old watcher is dropped first, so at most one ticket file is watched. With no lock,
        // the window keeps only the relay as a ticket source.
        _handoff?.Dispose();
        _handoff = null;
        var l = _lock;
        if (l == null) return;
        // The account is captured in l, so tickets from this file keep that account even if _lock
        // changes later.
        _handoff = ProtocolHandler.WatchTicketFile(AccountLock.TicketFile(l.Acc),
            t => OnTicketReceived(new PlayTicket(t, l.Acc)));
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // Covers a lock passed to the constructor, whose handle did not exist until now.
        _lock?.PublishWindow(Handle);
    }

    /// <summary>พยายามเปิด WebView2 ในโฟลเดอร์ที่กำหนด; คืน false ถ้าไม่สำเร็จ/หมดเวลา</summary>
    private async Task<bool> TryInitWebViewAsync(string dataDir)
    {
        try
        {
            Directory.CreateDirectory(dataDir);

            // ล้างแคชอาร์ตเก่าที่เคยเซฟแบบ "ไม่เข้ารหัส" (Cache/Service Worker) — ตอนนี้อาร์ตมาจาก vault ดู AssetVault
            WipePlainCacheOnce(dataDir);

            Integrity.ScrubEnvironment();

            var init = InitCoreAsync(dataDir);
            // Races the engine startup against a 25000 ms delay. On timeout the startup task keeps
            // running but is abandoned.
            if (await Task.WhenAny(init, Task.Delay(InitTimeoutMs)) != init)
            {
                _initError = $"WebView2 เปิดไม่ทันใน {InitTimeoutMs / 1000} วินาที (โฟลเดอร์ {dataDir})";
                // Reads the abandoned task's exception so a late failure is observed rather than
                // left unhandled.
                _ = init.ContinueWith(t => { _ = t.Exception; },
                    TaskContinuationOptions.OnlyOnFaulted);
                return false;
            }
            // Rethrows any startup fault, which the catch below turns into _initError.
            await init;
            return true;
        }
        catch (Exception ex) { _initError = ex.Message; return false; }
    }

    private async Task InitCoreAsync(string dataDir)
    {
        // A null browser folder uses the installed WebView2 runtime; dataDir becomes the user data
        // folder.
        var env = await CoreWebView2Environment.CreateAsync(null, dataDir);
        await _web.EnsureCoreWebView2Async(env);
    }

    private async Task InitAsync()
    {
        // แยก profile ตาม id / slot ใต้ %LocalAppData%\TSAmOnline
        string baseDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TSAmOnline");
        // For example, account 12 gives baseDir\acc12; no account with slot 1 gives baseDir; slot
        // 3 gives baseDir\profile3.
        string dataDir = _bootAcc > 0 ? Path.Combine(baseDir, "acc" + _bootAcc)     // <ACC> ทำงานพร้อมกันหลาย id ในเครื่องเดียว
                       : _slot <= 1 ? baseDir
                       : Path.Combine(baseDir, "profile" + _slot);
        bool done = await TryInitWebViewAsync(dataDir);
        if (!done)
        {
            // fallback ท้ายสุด: โฟลเดอร์ของ process นี้
            string temp = Path.Combine(baseDir, "session" + Environment.ProcessId);
            // The process id makes this a fresh folder that no other running window shares.
            done = await TryInitWebViewAsync(temp);
        }
        if (!done)
        {
            // _initError holds the message from the last failed attempt, that is, the fallback
            // folder.
            ShowFatal("เปิดเอนจินเว็บไม่ได้\n\n" + _initError +
                      "\n\nเครื่องนี้อาจยังไม่มี WebView2 Runtime\n" +
                      "โหลดได้ที่ go.microsoft.com/fwlink/p/?LinkId=2124703");
            return;
        }

        var core = _web.CoreWebView2;
        var s = core.Settings;
        // Dev tools and the default context menu are both controlled by the AllowDevTools flag.
        s.AreDevToolsEnabled = _cfg.AllowDevTools;
        s.AreDefaultContextMenusEnabled = _cfg.AllowDevTools;
        s.AreBrowserAcceleratorKeysEnabled = false;
        s.IsStatusBarEnabled = false;
        s.IsSwipeNavigationEnabled = false;
        s.IsGeneralAutofillEnabled = false;
        s.IsPasswordAutosaveEnabled = false;
        // Set before SetupVault, which copies this user agent into the vault's own requests.
        s.UserAgent = s.UserAgent + " TSAmLauncher/1.0";

        // ป้องกัน: ตรวจ integrity ระหว่างรัน
        Integrity.StartWatch();
        // Started before any navigation so the first page request already carries the cookie.
        StartAttestCookie(core);
        SetupVault(core);

        core.NavigationStarting += OnNavigationStarting;
        core.NewWindowRequested += OnNewWindowRequested;
        // A browser process failure only shows a message; nothing restarts the engine.
        core.ProcessFailed += (_, e) =>
            ShowFatal("หน้าต่างเกมหยุดทำงาน (" + e.ProcessFailedKind + ")\nกรุณาเปิดโปรแกรมใหม่");
        core.DocumentTitleChanged += (_, _) => Text = WindowTitle();

        _web.NavigationCompleted += (_, e) =>
        {
            // Only a failed load while the game is still hidden counts toward retries. Once the
            // game is visible, even a failed navigation takes the success branch and keeps it
            // shown.
            if (!e.IsSuccess && !_web.Visible)
            {
                RetryOrGiveUp();
                return;
            }
            // Resetting the counter gives a later outage the full six attempts again.
            _retry = 0;
            _webOk = true;
            _status.Visible = false;
            _web.Visible = true;
        };

        if (_cfg.StartFullscreen) ToggleFullscreen();

        // Without a usable boot token the plain game URL loads, and login starts from there.
        if (_boot != null && !string.IsNullOrEmpty(_boot.Token))
            EnterGame(_boot.Token);   // เปิดเกมได้เลยโดยไม่ต้อง login เมล
        else
            _web.Source = new Uri(_cfg.GameUrl);
    }

    /// <summary>
    /// ชั้นอาร์ต: ดักคำขอของเกมแล้วเสิร์ฟอาร์ตจาก vault; ซิงก์ pack เบื้องหลัง
    /// </summary>
    private void SetupVault(CoreWebView2 core)
    {
        try
        {
            string baseDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TSAmOnline");
            // The first window's GameUrl fixes the vault; later windows reuse it unchanged.
            _vaultShared ??= new AssetVault(Path.Combine(baseDir, "vault"), _cfg.GameUrl);
            AssetVault v = _vaultShared;
            v.UserAgent = core.Settings.UserAgent;

            _env = core.Environment;

            string g = _cfg.GameUrl.EndsWith('/') ? _cfg.GameUrl : _cfg.GameUrl + "/";
            core.AddWebResourceRequestedFilter(g + "get_jma.php*", CoreWebView2WebResourceContext.All);
            core.AddWebResourceRequestedFilter(g + "get_pic_*", CoreWebView2WebResourceContext.All);
            // This pattern already matches everything under g, including what the two filters
            // above match; OnArtRequested decides per URL through KeyOf.
            core.AddWebResourceRequestedFilter(g + "*", CoreWebView2WebResourceContext.All);
            core.WebResourceRequested += OnArtRequested;

            // ปิด Service Worker ถาวร และล้าง Cache Storage — กันการแคชอาร์ตคู่ขนาน
            core.AddScriptToExecuteOnDocumentCreatedAsync(
                "try{if(navigator.serviceWorker){navigator.serviceWorker.getRegistrations().then(function(r){r.forEach(function(x){x.unregister();});});" +
                "Object.defineProperty(navigator.serviceWorker,'register',{value:function(){return Promise.reject(new Error('sw off'));}});" +
                "if(window.caches&&caches.keys)caches.keys().then(function(k){k.forEach(function(n){caches.delete(n);});});}}catch(e){}");

            // After each navigation the asset_tier cookie is read; only "hd" or "native" change
            // the shared vault's Tier, and any other value leaves it unchanged.
            core.NavigationCompleted += async (_, e) =>
            {
                try
                {
                    var cookies = await core.CookieManager.GetCookiesAsync(g);
                    string? tier = cookies.FirstOrDefault(c => c.Name == "asset_tier")?.Value;
                    if (tier == "hd" || tier == "native") v.Tier = tier;
                }
                catch { }
            };
            // Each window starts its own PackSync on the shared vault, on the thread pool and
            // without cancellation; its messages reach the title through ShowTitleNote.
            _ = Task.Run(async () =>
            {
                await new PackSync(v, _cfg.WebUrl, ShowTitleNote)
                    .RunAsync(CancellationToken.None);
            });
        }
        catch { }
    }

    private void ShowTitleNote(string msg)
    {
        // BeginInvoke can still throw once the handle is gone, so that case is caught below.
        if (IsDisposed) return;
        try
        {
            BeginInvoke(new Action(() =>
            {
                // A null message clears the note.
                _titleNote = msg ?? "";
                Text = WindowTitle();
            }));
        }
        catch { }
    }

    /// <summary>รูป/JSON อาร์ต → จาก vault (ถอดรหัส in-memory); ไม่มีใน vault → ปล่อยไป origin</summary>
    private void OnArtRequested(object? sender, CoreWebView2WebResourceRequestedEventArgs e)
    {
        var v = _vaultShared;
        var env = _env;
        // Returning without setting a Response lets the request go to the network unchanged.
        if (v == null || env == null || e.Request.Method != "GET") return;
        if (!Uri.TryCreate(e.Request.Uri, UriKind.Absolute, out var uri)) return;
        // A null key means the URL is not a vault asset.
        string? key = v.KeyOf(uri);
        if (key == null) return;

        // The deferral holds the request open while the vault lookup runs off the UI thread.
        var deferral = e.GetDeferral();
        _ = Task.Run(async () =>
        {
            AssetVault.Entry? ent = null;
            // Any lookup failure is treated as a miss.
            try { ent = await v.GetAsync(uri, key); } catch { }
            try
            {
                // The response is built on the UI thread, where WebView2 objects must be used.
                BeginInvoke(new Action(() =>
                {
                    try
                    {
                        if (ent != null)
                        {
                            var (mime, _) = AssetVault.SplitMeta(ent.ContentType);
                            // no-store keeps decoded art out of the browser's HTTP cache; the
                            // wildcard origin header lets cross-origin fetches read the response.
                            e.Response = env.CreateWebResourceResponse(
                                new MemoryStream(ent.Body, writable: false), 200, "OK",
                                "Content-Type: " + mime + "\r\nCache-Control: no-store\r\nAccess-Control-Allow-Origin: *");
                        }
                        // ent==null → ปล่อย request ไป origin
                    }
                    catch { }
                    finally { deferral.Complete(); }
                }));
            }
            catch
            {
                // form ถูก dispose แล้ว — complete เองเพื่อไม่ให้ request ค้าง
                try { deferral.Complete(); } catch { }
            }
        });
    }

    private static void WipePlainCacheOnce(string dataDir)
    {
        try
        {
            // v2: ล้าง service worker เก่าด้วย
            var stamp = Path.Combine(dataDir, "vault_v2.done");
            // The stamp file makes the wipe run once per profile folder; only its existence
            // matters, not the timestamp inside it.
            if (File.Exists(stamp)) return;
            foreach (var d in new[] { "Cache", "Service Worker" })
            {
                // These are folders of WebView2's default profile inside the user data folder.
                var p = Path.Combine(dataDir, "EBWebView", "Default", d);
                if (Directory.Exists(p)) Directory.Delete(p, true);
            }
            Directory.CreateDirectory(dataDir);
            File.WriteAllText(stamp, DateTime.Now.ToString("s"));
        }
        catch { }
    }

    private void OnNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        // A URI that cannot be parsed is allowed to navigate.
        if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri)) return;
        if (IsGameUrl(uri)) return;

        // ทุกอย่างนอกตัวเกม → เปิดใน browser จริง (login เมล ฯลฯ)
        e.Cancel = true;
        OpenLoginInBrowser(uri);
    }

    private void OnNewWindowRequested(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
    {
        // Marking the event handled without supplying a window means no popup opens; the target
        // goes to the external browser instead.
        e.Handled = true;
        if (Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri))
            OpenLoginInBrowser(uri);
    }

    private bool IsGameUrl(Uri uri)
    {
        if (!Uri.TryCreate(_cfg.GameUrl, UriKind.Absolute, out var g)) return true; // ยังไม่ตั้งค่า -> อยู่ใน app ไว้ก่อน
        return uri.Host.Equals(g.Host, StringComparison.OrdinalIgnoreCase) && uri.Port == g.Port;
    }

    private void OpenLoginInBrowser(Uri uri)
    {
        // เปิดใน browser จริงได้เฉพาะหน้าเว็บ http/https
        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) return;

        string url = uri.ToString();

        // หน้า play.php ของเว็บ: แนบพอร์ต relay ให้ส่ง ticket กลับมาที่ launcher
        if (uri.Host.Equals(_cfg.WebHost, StringComparison.OrdinalIgnoreCase) &&
            uri.AbsolutePath.EndsWith("play.php", StringComparison.OrdinalIgnoreCase))
        {
            // The relay starts on the first play page and its port is reused afterwards.
            int port = _relay.IsRunning ? _relay.Port : _relay.Start();
            string sep = string.IsNullOrEmpty(uri.Query) ? "?" : "&";
            // For example, "play.php?x=1" becomes "play.php?x=1&ret=5000", and "play.php" becomes
            // "play.php?ret=5000".
            url = uri + sep + "ret=" + port;
            SetStatus("กำลังรอยืนยัน Gmail ในเบราว์เซอร์...\n\n" +
                      "ถ้าเบราว์เซอร์ไม่เปิดขึ้นมา ให้เปิดเองที่\n" + url);
        }

        // Shell execute opens the URL with the system's default handler.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception ex) { MessageBox.Show(this, "เปิดเบราว์เซอร์ไม่ได้: " + ex.Message, _cfg.Title); }
    }

    private int _retry;
    private const int MaxRetry = 6;
    private System.Windows.Forms.Timer? _retryTimer;

    private void RetryOrGiveUp()
    {
        // The counter is reset only by a successful load, so six failed retries in a row end in
        // the fatal message.
        if (_retry >= MaxRetry)
        {
            ShowFatal("เชื่อมต่อเซิร์ฟเวอร์ไม่ได้\n\n" +
                      "เซิร์ฟเวอร์อาจกำลังปิดปรับปรุงหรืออินเทอร์เน็ตมีปัญหา\n" +
                      "รอสักครู่แล้วกด F5 เพื่อลองใหม่\n\n" +
                      "ถ้ายังไม่ได้ ลองเข้าเล่นผ่านเว็ป " + _cfg.WebUrl);
            return;
        }
        _retry++;
        _web.Visible = false;
        _status.Visible = true;
        _status.Text = $"กำลังเชื่อมต่อเซิร์ฟเวอร์…  (ครั้งที่ {_retry}/{MaxRetry})";
        // The previous timer is disposed so only one reload is ever pending.
        _retryTimer?.Dispose();
        _retryTimer = new System.Windows.Forms.Timer { Interval = 5000 };
        // Stopping inside Tick makes the timer one-shot: one reload of the current page, five
        // seconds after the failure.
        _retryTimer.Tick += (_, _) => { _retryTimer.Stop(); try { _web.CoreWebView2?.Reload(); } catch { } };
        _retryTimer.Start();
    }

    /// <summary>รับติ๊กเก็ตจาก relay/ไฟล์ handoff แล้วเข้าเกม</summary>
    private void OnTicketReceived(PlayTicket t)
    {
        // Tickets arrive on relay or watcher threads, so the work is marshalled to the UI thread.
        if (IsDisposed) return;
        BeginInvoke(new Action(() =>
        {
            // Account 0 tickets, from the fixed hand-off file, skip the account checks and enter
            // in this window.
            if (t.Acc > 0)
            {
                if (_lock == null || _lock.Acc != t.Acc)
                {
                    // หน้าต่างที่ผูก id ตั้งแต่เปิด: id อื่นเปิดเป็นหน้าต่างใหม่ ของเดิมเล่นต่อ
                    if (_bootAcc > 0 && LaunchWindowFor(t))
                    {
                        FlashStatus("เปิดไอดี " + _cfg.IdPrefix + t.Acc +
                            " ในหน้าต่างใหม่แล้ว\n\nหน้าต่างนี้ยังเป็นของไอดี " + _cfg.IdPrefix + _lock!.Acc + " ตามเดิม");
                        return;
                    }
                    // Reached when the window was not bound at launch, or when spawning a new
                    // window failed; a null result means another window holds this account.
                    var newLock = AccountLock.TryClaim(t.Acc);
                    if (newLock == null)
                    {
                        // id นี้เปิดอยู่ในหน้าต่างอื่น = โฟกัสไปที่นั่นทันที (ไม่ set บัญชีหน้าต่างนี้)
                        AccountLock.Focus(t.Acc);
                        FlashStatus("ไอดี " + _cfg.IdPrefix + t.Acc +
                            " กำลังเปิดอยู่ในอีกหน้าต่างหนึ่งแล้ว\n\nสลับไปที่หน้าต่างนั้นได้เลย — " +
                            "หรือเลือกไอดีอื่นถ้าจะเล่นเพิ่มอีกจอ");
                        return;
                    }
                    // Rebinding changes the title and the watched ticket file; the profile folder
                    // stays the one chosen at launch.
                    BindAccount(newLock);
                }
            }
            EnterGame(t.Token);
            BringUp();
        }));
    }

    /// <summary>tsam://play ใหม่ด้วย acc ที่จะเล่น (หน้าต่าง <ACC> ใหม่ — มี lock ของตัวเอง)</summary>
    private bool LaunchWindowFor(PlayTicket t)
    {
        try
        {
            string? exe = Environment.ProcessPath;
            if (string.IsNullOrEmpty(exe) || !File.Exists(exe)) return false;
            // Shell execute is off, so the executable runs directly with the play URI as a single
            // argument.
            Process.Start(new ProcessStartInfo(exe) { UseShellExecute = false,
                ArgumentList = { "tsam://play?token=" + t.Token + "&acc=" + t.Acc } });
            // True only means the process started, not that the new window claimed the account.
            return true;
        }
        catch { return false; }
    }

    private void EnterGame(string token)
    {
        string sep = _cfg.GameUrl.Contains('?') ? "&" : "?";
        _status.ForeColor = Color.FromArgb(0xF3, 0xD2, 0x7A);
        _status.Text = "กำลังเข้าเกม...";
        _status.Visible = true;
        _web.Visible = false;
        // Stops a pending flash so its tick cannot swap the label or the view during entry.
        _flash?.Stop();
        // The game is revealed by the NavigationCompleted handler, not here.
        _web.Source = new Uri(_cfg.GameUrl + sep + "playtoken=" + Uri.EscapeDataString(token));
    }

    private void BringUp()
    {
        try
        {
            // A fullscreen window is restored to maximized so it keeps covering the screen.
            if (WindowState == FormWindowState.Minimized)
                WindowState = _fullscreen ? FormWindowState.Maximized : FormWindowState.Normal;
            Activate();
            BringToFront();
        }
        catch { }
    }

    private System.Windows.Forms.Timer? _flash;

    /// <summary>แจ้งข้อความสั้นๆ แล้วกลับมาแสดงเกมเดิมโดยอัตโนมัติ</summary>
    private void FlashStatus(string text)
    {
        // A brighter colour marks a temporary notice; the tick restores the normal colour.
        _status.ForeColor = Color.FromArgb(0xFF, 0xE9, 0xA8);
        _status.Text = text;
        _status.Visible = true;
        _web.Visible = false;
        _flash?.Dispose();
        // ครบเวลาแล้วกลับไปแสดงเกม หรือคำแนะนำ login ถ้ายังไม่เข้าเกม
        _flash = new System.Windows.Forms.Timer { Interval = 4500 };
        _flash.Tick += (_, _) =>
        {
            _flash.Stop();
            _status.ForeColor = Color.FromArgb(0xF3, 0xD2, 0x7A);
            // Before any successful load, the label stays up with the login hint instead of an
            // empty page.
            if (_webOk) { _status.Visible = false; _web.Visible = true; }
            else _status.Text = "เลือก \"เข้าสู่ระบบด้วย Google\" เพื่อเข้าเกม";
        };
        _flash.Start();
        BringUp();
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        switch (e.KeyCode)
        {
            case Keys.F5:
                _web.CoreWebView2?.Reload(); e.Handled = true; break;
            case Keys.F11:
                ToggleFullscreen(); e.Handled = true; break;
            // Escape only leaves fullscreen; outside fullscreen it is not handled here.
            case Keys.Escape when _fullscreen:
                ToggleFullscreen(); e.Handled = true; break;
        }
    }

    private void ToggleFullscreen()
    {
        _fullscreen = !_fullscreen;
        if (_fullscreen)
        {
            // สลับเป็น Normal ก่อนแล้วค่อย Maximize ใหม่ ให้หน้าต่างไร้ขอบคลุมทั้งจอ
            _prevState = WindowState;
            FormBorderStyle = FormBorderStyle.None;
            WindowState = FormWindowState.Normal;
            WindowState = FormWindowState.Maximized;
        }
        else
        {
            FormBorderStyle = FormBorderStyle.Sizable;
            // Restores the saved state, so a window that was maximized before fullscreen comes
            // back maximized with its border.
            WindowState = _prevState;
        }
    }

    /// <summary>แปะคุกกี้ยืนยันตัว launcher ให้ฝั่งเว็บ และต่ออายุทุก 30 วินาที</summary>
    private void StartAttestCookie(CoreWebView2 core)
    {
        void Set()
        {
            try
            {
                if (!Uri.TryCreate(_cfg.GameUrl, UriKind.Absolute, out var gu)) return;
                var cm = core.CookieManager;
                // Each refresh writes a new value from ClientAttest, scoped to the game host and
                // path "/".
                var c = cm.CreateCookie("tsattest", ClientAttest.Token(), gu.Host, "/");
                // HttpOnly hides the cookie from page script; Secure is set only when the game URL
                // uses https.
                c.IsHttpOnly = true; c.IsSecure = gu.Scheme == "https";
                // With a refresh every 30 seconds, the cookie expires only if refreshes stop for
                // 10 minutes after the last one.
                c.Expires = DateTime.Now.AddMinutes(10);
                cm.AddOrUpdateCookie(c);
            }
            catch { }
        }
        Set();
        // The timer is never stopped, so refreshes continue for the whole life of the form.
        _attestTimer = new System.Windows.Forms.Timer { Interval = 30_000 };
        _attestTimer.Tick += (_, _) => Set();
        _attestTimer.Start();
    }
    private System.Windows.Forms.Timer? _attestTimer;

    /// <summary>แสดงข้อความแทนหน้าเกม (เช่น ระหว่างรอยืนยันในเบราว์เซอร์)</summary>
    private void SetStatus(string text)
    {
        // Keeps the current label colour, unlike ShowFatal and FlashStatus.
        _status.Text = text;
        _status.Visible = true;
        _web.Visible = false;
    }

    private void ShowFatal(string text)
    {
        _web.Visible = false;
        _status.Visible = true;
        // The error colour and text stay until another method, such as EnterGame or a successful
        // load, replaces them.
        _status.ForeColor = Color.FromArgb(0xFF, 0xB3, 0xBD);
        _status.Text = text;
    }
}
