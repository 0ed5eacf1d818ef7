using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TSLauncher.Tests;

public class VaultTests
{
    [Fact]
    public void SealedEntryOpensOnlyUntouchedUnderItsKey()
    {
        var blob = AssetVault.Seal("S:img/a.png", "image/png", new byte[] { 1, 2, 3 });
        var entry = AssetVault.Open("S:img/a.png", blob);
        Assert.Equal("image/png", entry!.ContentType);
        Assert.Equal(new byte[] { 1, 2, 3 }, entry.Body);

        Assert.Null(AssetVault.Open("S:img/b.png", blob));
        blob[blob.Length - 1] ^= 1;
        Assert.Null(AssetVault.Open("S:img/a.png", blob));
    }

    [Fact]
    public void KeyOfKeepsImageQueriesAndDropsFeedCacheBusters()
    {
        var vault = new AssetVault(Path.Combine(Path.GetTempPath(), "tsv-" + Guid.NewGuid()), "http://127.0.0.1:8801/");
        Assert.Equal("S:img/a.png?v=2", vault.KeyOf(new Uri("http://127.0.0.1:8801/img/a.png?v=2")));
        Assert.Equal("get_pic_face.php?id=7&size=2",
            vault.KeyOf(new Uri("http://127.0.0.1:8801/get_pic_face.php?v=1&id=7&_=2&t=3&ts=4&rand=5&r=6&size=2")));
        Assert.Null(vault.KeyOf(new Uri("http://localhost:8801/img/a.png")));
        Assert.Null(vault.KeyOf(new Uri("http://127.0.0.1:8802/img/a.png")));
        Assert.Null(vault.KeyOf(new Uri("http://127.0.0.1:8801/login.php?id=1")));
        Assert.Null(vault.KeyOf(new Uri("http://127.0.0.1:8801/get_jma.php")));
    }

    [Fact]
    public async Task PackSyncFillsTheVaultOnce()
    {
        using var server = new LocalServer();
        server.Pages["/pack.txt"] = ("text/plain", $"{server.Url}img/p1.png\n\n{server.Url}img/p2.png\n");
        server.Pages["/img/p1.png"] = server.Pages["/img/p2.png"] = ("image/png", "png");
        var vault = new AssetVault(Path.Combine(Path.GetTempPath(), "tsv-" + Guid.NewGuid()), server.Url);
        var notes = new List<string>();
        var sync = new PackSync(vault, server.Url, notes.Add);
        await sync.RunAsync(CancellationToken.None);
        Assert.True(vault.Has("S:img/p1.png") && vault.Has("S:img/p2.png"));
        Assert.Equal("", notes.Last());

        int seen = server.Requests.Count;
        await sync.RunAsync(CancellationToken.None);
        Assert.Equal(seen + 1, server.Requests.Count);   // pack.txt only
    }
}
