// Stand-in for the Microsoft.Web.WebView2 package's WinForms control (WebView2, the Edge
// renderer, doesn't run off Windows): a plain control that loads pages through CoreWebView2
// and shows, as text, the page title, its URL and where each sub-resource came from.
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

/// <summary>The game view: shows what its CoreWebView2 loaded, as plain text.</summary>
public class WebView2 : Label
{
    public WebView2()
    {
        ForeColor = Color.Gainsboro;
        UseMnemonic = false;
    }

    public Color DefaultBackgroundColor { get => BackColor; set => BackColor = value; }

    public CoreWebView2 CoreWebView2 { get; private set; } = null!;

    public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;

    public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
    {
        CoreWebView2 ??= new CoreWebView2(this, environment ?? new CoreWebView2Environment());
        return Task.CompletedTask;
    }

    public Uri? Source
    {
        get => CoreWebView2?.Current;
        set { if (value != null) CoreWebView2?.Navigate(value); }
    }

    internal void OnNavigationCompleted(CoreWebView2NavigationCompletedEventArgs e) => NavigationCompleted?.Invoke(this, e);
}
