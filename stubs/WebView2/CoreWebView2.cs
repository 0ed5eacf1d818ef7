// Stand-in for the Microsoft.Web.WebView2 package's core (WebView2, the Edge renderer, doesn't
// run off Windows): only the members MainForm uses. A navigation GETs the page with the user
// agent and cookies, follows 3xx as new navigations, reads <title> and loads each src="..."
// through the WebResourceRequested filters or from the origin. No script runs; there is no
// browser process, so NewWindowRequested and ProcessFailed are never raised.
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;

namespace Microsoft.Web.WebView2.Core;

public enum CoreWebView2WebResourceContext { All }

public enum CoreWebView2ProcessFailedKind { BrowserProcessExited, RenderProcessExited }

/// <summary>The engine's environment: its user data folder and response factory.</summary>
public sealed class CoreWebView2Environment
{
    public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null)
    {
        if (userDataFolder != null) Directory.CreateDirectory(userDataFolder);
        return Task.FromResult(new CoreWebView2Environment());
    }

    public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers) =>
        new(content, statusCode);
}

/// <summary>The engine behind a WebView2 control; every event is raised on the UI thread.</summary>
public sealed class CoreWebView2
{
    static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false });

    private readonly WinForms.WebView2 _control;
    private readonly List<Regex> _filters = new();
    private readonly List<string> _scripts = new();
    private int _navigation;

    internal CoreWebView2(WinForms.WebView2 control, CoreWebView2Environment environment)
    {
        _control = control;
        Environment = environment;
    }

    public CoreWebView2Settings Settings { get; } = new();
    public CoreWebView2Environment Environment { get; }
    public CoreWebView2CookieManager CookieManager { get; } = new();
    public string DocumentTitle { get; private set; } = "";
    internal Uri? Current { get; private set; }

    public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
    public event EventHandler<CoreWebView2WebResourceRequestedEventArgs>? WebResourceRequested;
    public event EventHandler<object?>? DocumentTitleChanged;
#pragma warning disable CS0067 // no browser process and no script: never raised
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
    public event EventHandler<CoreWebView2ProcessFailedEventArgs>? ProcessFailed;
#pragma warning restore CS0067

    public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext context) =>
        _filters.Add(new Regex("^" + Regex.Escape(uri).Replace(@"\*", ".*") + "$", RegexOptions.IgnoreCase));

    public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
    {
        _scripts.Add(javaScript);
        return Task.FromResult("script" + _scripts.Count);
    }

    public void Reload()
    {
        if (Current != null) Navigate(Current);
    }

    internal async void Navigate(Uri url)
    {
        var starting = new CoreWebView2NavigationStartingEventArgs(url.ToString());
        NavigationStarting?.Invoke(this, starting);
        if (starting.Cancel) return;
        Current = url;
        int navigation = ++_navigation;
        HttpResponseMessage response;
        string html;
        try
        {
            response = await GetAsync(url);
            html = await response.Content.ReadAsStringAsync();
        }
        catch (Exception)   // no connection, or no answer in time
        {
            if (navigation == _navigation) Complete(false);
            return;
        }
        if (navigation != _navigation) return;   // a newer navigation took over
        if ((int)response.StatusCode is >= 300 and < 400 && response.Headers.Location != null)
        {
            Navigate(new Uri(url, response.Headers.Location));
            return;
        }

        DocumentTitle = WebUtility.HtmlDecode(Regex.Match(html, "<title>(.*?)</title>", RegexOptions.Singleline).Groups[1].Value);
        DocumentTitleChanged?.Invoke(this, null);
        var shown = new List<string> { DocumentTitle, url.ToString(), "" };
        foreach (Match src in Regex.Matches(html, "src=\"([^\"]*)\""))
            shown.Add(await LoadResourceAsync(new Uri(url, WebUtility.HtmlDecode(src.Groups[1].Value))));
        if (navigation != _navigation) return;
        _control.Text = string.Join("\n", shown);
        Complete(response.IsSuccessStatusCode);
    }

    void Complete(bool isSuccess)
    {
        var e = new CoreWebView2NavigationCompletedEventArgs(isSuccess);
        NavigationCompleted?.Invoke(this, e);
        _control.OnNavigationCompleted(e);
    }

    async Task<string> LoadResourceAsync(Uri url)
    {
        if (_filters.Any(f => f.IsMatch(url.ToString())))
        {
            var e = new CoreWebView2WebResourceRequestedEventArgs(new CoreWebView2WebResourceRequest(url.ToString(), "GET"));
            WebResourceRequested?.Invoke(this, e);
            await e.Deferred;
            if (e.Response != null) return url + "  ← handler " + e.Response.StatusCode;
        }
        try
        {
            using var response = await GetAsync(url);
            return url + "  ← origin " + (int)response.StatusCode;
        }
        catch (Exception ex) { return url + "  ← origin failed: " + ex.Message; }
    }

    async Task<HttpResponseMessage> GetAsync(Uri url)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.TryAddWithoutValidation("User-Agent", Settings.UserAgent);
        string cookies = string.Join("; ", CookieManager.For(url).Select(c => c.Name + "=" + c.Value));
        if (cookies.Length > 0) request.Headers.TryAddWithoutValidation("Cookie", cookies);
        var response = await Http.SendAsync(request);
        if (response.Headers.TryGetValues("Set-Cookie", out var setCookies))
            foreach (var header in setCookies) CookieManager.AddFromHeader(url, header);
        return response;
    }
}

/// <summary>The settings MainForm sets; only UserAgent changes what the stand-in does.</summary>
public sealed class CoreWebView2Settings
{
    public bool AreDevToolsEnabled { get; set; } = true;
    public bool AreDefaultContextMenusEnabled { get; set; } = true;
    public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
    public bool IsStatusBarEnabled { get; set; } = true;
    public bool IsSwipeNavigationEnabled { get; set; } = true;
    public bool IsGeneralAutofillEnabled { get; set; } = true;
    public bool IsPasswordAutosaveEnabled { get; set; }
    public string UserAgent { get; set; } = "Mozilla/5.0 (X11; Linux) WebView2Stand-in/1.0";
}

/// <summary>The engine's cookie jar, sent with each request to a matching host and path.</summary>
public sealed class CoreWebView2CookieManager
{
    private readonly List<CoreWebView2Cookie> _cookies = new();

    public CoreWebView2Cookie CreateCookie(string name, string value, string domain, string path) => new(name, value, domain, path);

    public void AddOrUpdateCookie(CoreWebView2Cookie cookie)
    {
        lock (_cookies)
        {
            _cookies.RemoveAll(c => c.Name == cookie.Name && c.Domain == cookie.Domain && c.Path == cookie.Path);
            _cookies.Add(cookie);
        }
    }

    public Task<List<CoreWebView2Cookie>> GetCookiesAsync(string uri) => Task.FromResult(For(new Uri(uri)));

    internal List<CoreWebView2Cookie> For(Uri url)
    {
        lock (_cookies)
            return _cookies.Where(c => c.Domain.TrimStart('.').Equals(url.Host, StringComparison.OrdinalIgnoreCase) &&
                                       url.AbsolutePath.StartsWith(c.Path) && c.Expires > DateTime.Now).ToList();
    }

    internal void AddFromHeader(Uri url, string header)
    {
        var parts = header.Split(';').Select(p => p.Trim().Split(new[] { '=' }, 2)).ToList();
        var path = parts.Skip(1).FirstOrDefault(p => p[0].Equals("Path", StringComparison.OrdinalIgnoreCase));
        if (parts[0].Length == 2)
            AddOrUpdateCookie(CreateCookie(parts[0][0], parts[0][1], url.Host, path?.Length == 2 ? path[1] : "/"));
    }
}

/// <summary>One cookie; a session cookie unless Expires is set.</summary>
public sealed class CoreWebView2Cookie
{
    internal CoreWebView2Cookie(string name, string value, string domain, string path)
    {
        Name = name; Value = value; Domain = domain; Path = path;
    }

    public string Name { get; }
    public string Value { get; set; }
    public string Domain { get; }
    public string Path { get; }
    public bool IsHttpOnly { get; set; }
    public bool IsSecure { get; set; }
    public DateTime Expires { get; set; } = DateTime.MaxValue;
}

/// <summary>A navigation about to start; Cancel stops it.</summary>
public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs
{
    internal CoreWebView2NavigationStartingEventArgs(string uri) => Uri = uri;
    public string Uri { get; }
    public bool Cancel { get; set; }
}

/// <summary>A navigation's end, successful for a 2xx answer.</summary>
public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs
{
    internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess) => IsSuccess = isSuccess;
    public bool IsSuccess { get; }
}

/// <summary>A page's request for a new window (never raised here).</summary>
public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
{
    public string Uri { get; } = "";
    public bool Handled { get; set; }
}

/// <summary>A browser process failure (never raised here).</summary>
public sealed class CoreWebView2ProcessFailedEventArgs : EventArgs
{
    public CoreWebView2ProcessFailedKind ProcessFailedKind { get; }
}

/// <summary>A sub-resource request that matched a filter; a Response set by the handler is used.</summary>
public sealed class CoreWebView2WebResourceRequestedEventArgs : EventArgs
{
    private CoreWebView2Deferral? _deferral;

    internal CoreWebView2WebResourceRequestedEventArgs(CoreWebView2WebResourceRequest request) => Request = request;

    public CoreWebView2WebResourceRequest Request { get; }
    public CoreWebView2WebResourceResponse? Response { get; set; }

    public CoreWebView2Deferral GetDeferral() => _deferral ??= new CoreWebView2Deferral();

    internal Task Deferred => _deferral?.Done.Task ?? Task.CompletedTask;
}

/// <summary>Holds a WebResourceRequested answer until Complete.</summary>
public sealed class CoreWebView2Deferral
{
    internal readonly TaskCompletionSource<bool> Done = new(TaskCreationOptions.RunContinuationsAsynchronously);
    public void Complete() => Done.TrySetResult(true);
}

/// <summary>The request of a WebResourceRequested event.</summary>
public sealed class CoreWebView2WebResourceRequest
{
    internal CoreWebView2WebResourceRequest(string uri, string method) { Uri = uri; Method = method; }
    public string Uri { get; }
    public string Method { get; }
}

/// <summary>A response made by the host for a sub-resource.</summary>
public sealed class CoreWebView2WebResourceResponse
{
    internal CoreWebView2WebResourceResponse(Stream content, int statusCode) { Content = content; StatusCode = statusCode; }
    public Stream Content { get; }
    public int StatusCode { get; }
}
