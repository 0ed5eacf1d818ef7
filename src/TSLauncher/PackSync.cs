using System.Net.Http;
using System.Threading;

namespace TSLauncher;

/// <summary>
/// Background art pack sync: fetches the web site's pack.txt (one art URL a
/// line) and brings each entry the vault lacks into it, one at a time.
/// </summary>
internal sealed class PackSync
{
    private readonly AssetVault _vault;
    private readonly string _webUrl;
    private readonly Action<string> _note;

    public PackSync(AssetVault vault, string webUrl, Action<string> note)
    {
        _vault = vault;
        _webUrl = webUrl;
        _note = note;
    }

    public async Task RunAsync(CancellationToken ct)
    {
        string list;
        try
        {
            using var http = new HttpClient();
            list = await http.GetStringAsync(_webUrl.TrimEnd('/') + "/pack.txt").ConfigureAwait(false);
        }
        catch { return; }

        var todo = new List<(Uri Url, string Key)>();
        foreach (var line in list.Split('\n'))
        {
            if (!Uri.TryCreate(line.Trim(), UriKind.Absolute, out var url)) continue;
            string? key = _vault.KeyOf(url);
            if (key != null && !_vault.Has(key)) todo.Add((url, key));
        }
        for (int i = 0; i < todo.Count && !ct.IsCancellationRequested; i++)
        {
            _note($"อาร์ต {i + 1}/{todo.Count}");
            try { await _vault.GetAsync(todo[i].Url, todo[i].Key).ConfigureAwait(false); } catch { }
        }
        _note("");
    }
}
