using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace TSLauncher.Tests;

public class LauncherTests
{
    // Whichever test here first builds a token, ClientAttest reads this key.
    public LauncherTests() => File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "launcher.json"),
        "{\"AttestKey\":\"" + string.Concat(Enumerable.Repeat("07", 32)) + "\"}");

    [Fact]
    public void LoadReadsLauncherJsonBesideTheExe()
    {
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "launcher.json"),
            "{\"Title\":\"T\",\"Width\":1000,\"GameUrl\":\"http://g:1/\",\"WebUrl\":\"http://web.example:2/x\",\"MultiInstance\":true}");
        var cfg = LauncherConfig.Load();
        Assert.Equal(("T", 1000, 800, "http://g:1/", "web.example", true),
            (cfg.Title, cfg.Width, cfg.Height, cfg.GameUrl, cfg.WebHost, cfg.MultiInstance));
    }

    [Fact]
    public void AttestTokenCarriesTheScrubbedVariable()
    {
        Environment.SetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS", "--remote-debugging-port=9222");
        Integrity.ScrubEnvironment();
        Assert.Null(Environment.GetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS"));
        var token = ClientAttest.Token();
        Assert.Matches(@"^1\.[0-9a-f]{16}\.\d+\.\d+\.[0-9a-f]{32}$", token);
        var p = token.Split('.');
        Assert.NotEqual(0, int.Parse(p[3]) & Integrity.BrowserArgs);
        using var hm = new HMACSHA256(Enumerable.Repeat((byte)7, 32).ToArray());
        var mac = BitConverter.ToString(hm.ComputeHash(Encoding.ASCII.GetBytes($"1|{p[1]}|{p[2]}|{p[3]}")));
        Assert.Equal(mac.Replace("-", "").ToLowerInvariant().Substring(0, 32), p[4]);
    }

    [Fact]
    public void BootTicketLoadsTheGameAndItsArtThroughTheVault()
    {
        using var server = new LocalServer();
        string art = "/img/" + Guid.NewGuid().ToString("N") + ".png";
        server.Pages["/?playtoken=tok"] = ("text/html", $"<html><title>game</title><img src=\"{art}\"></html>");
        server.Pages[art] = ("image/png", "png");
        var vault = new AssetVault(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "TSAmOnline", "vault"), server.Url);

        var form = new MainForm(new LauncherConfig { GameUrl = server.Url, WebUrl = server.Url }, new PlayTicket("tok", 0));
        form.Show();
        for (int i = 0; i < 300 && !vault.Has("S:" + art.TrimStart('/')); i++)
        {
            Application.DoEvents();
            Thread.Sleep(50);
        }
        form.Close();
        Assert.True(server.Saw("/?playtoken=tok"));
        Assert.True(vault.Has("S:" + art.TrimStart('/')));
    }
}
