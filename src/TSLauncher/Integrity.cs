namespace TSLauncher;

/// <summary>
/// Integrity flags that ClientAttest carries in its token: WebView2 override
/// variables found at start, and a debugger attached while running.
/// </summary>
internal static class Integrity
{
    public const int BrowserArgs = 1;
    public const int BrowserFolder = 2;
    public const int UserDataFolder = 4;
    public const int ReleaseChannel = 8;
    public const int DebuggerAttached = 16;

    static readonly (string Name, int Bit)[] WebViewVars =
    {
        ("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS", BrowserArgs),
        ("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER", BrowserFolder),
        ("WEBVIEW2_USER_DATA_FOLDER", UserDataFolder),
        ("WEBVIEW2_RELEASE_CHANNEL_PREFERENCE", ReleaseChannel),
    };

    static int _flags;
    static System.Threading.Timer? _watch;

    public static int Flags => Volatile.Read(ref _flags);

    /// <summary>Remove the WebView2 override variables from this process before the engine starts.</summary>
    public static void ScrubEnvironment()
    {
        foreach (var (name, bit) in WebViewVars)
        {
            if (Environment.GetEnvironmentVariable(name) == null) continue;
            Environment.SetEnvironmentVariable(name, null);
            Set(bit);
        }
    }

    /// <summary>Once per process: flag a debugger attached while the game runs.</summary>
    public static void StartWatch() =>
        _watch ??= new System.Threading.Timer(_ => { if (System.Diagnostics.Debugger.IsAttached) Set(DebuggerAttached); }, null, 0, 5000);

    static void Set(int bit)
    {
        int old;
        do old = _flags; while (Interlocked.CompareExchange(ref _flags, old | bit, old) != old);
    }
}
