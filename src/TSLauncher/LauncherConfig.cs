using System.IO;
using System.Text.Json;

namespace TSLauncher;

/// <summary>
/// The launcher's settings, read from launcher.json beside the exe.
/// No file gives the defaults.
/// </summary>
public sealed class LauncherConfig
{
    public string Title { get; set; } = "TSAm Online";
    public int Width { get; set; } = 1280;
    public int Height { get; set; } = 800;
    public string GameUrl { get; set; } = "";
    public string WebUrl { get; set; } = "";
    public string IdPrefix { get; set; } = "";
    public bool MultiInstance { get; set; }
    public bool AllowDevTools { get; set; }
    public bool StartFullscreen { get; set; }
    public string AttestKey { get; set; } = "";

    /// <summary>Host of WebUrl, where the web site's play.php signs players in.</summary>
    public string WebHost => Uri.TryCreate(WebUrl, UriKind.Absolute, out var u) ? u.Host : "";

    public static LauncherConfig Load()
    {
        string path = Path.Combine(AppContext.BaseDirectory, "launcher.json");
        if (!File.Exists(path)) return new LauncherConfig();
        return JsonSerializer.Deserialize<LauncherConfig>(File.ReadAllText(path)) ?? new LauncherConfig();
    }
}
