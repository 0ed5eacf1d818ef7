using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;

namespace TSLauncher;

/// <summary>
/// Encrypted asset cache for the game's artwork and thumbnail feeds.
/// Cache HIT: local decrypt; static entries are revalidated once per run.
/// Cache MISS: fetch upstream with the configured UA and asset tier cookie,
/// then store encrypted. On-disk entries are AES-256-GCM sealed.
/// If decryption fails (file tampered / key changed) → treated as miss and
/// re-fetched, so a corrupt cache can never serve poisoned asset bytes.
/// </summary>
internal sealed class AssetVault
{
    readonly HttpClient _http;
    readonly Uri _game;

    public long Hits;
    public long Fetched;
    public long Misses;

    public string Dir { get; }
    public string UserAgent { get; set; } = "";
    public string Tier { get; set; } = "hd";

    public AssetVault(string dir, string gameUrl)
    {
        Dir = dir;
        Directory.CreateDirectory(dir);
        _game = new Uri(gameUrl);
        var handler = new HttpClientHandler
        {
            MaxConnectionsPerServer = 12,
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
            UseCookies = false
        };
        _http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(40) };
    }

    static readonly byte[] Magic = Encoding.ASCII.GetBytes("TSV1");

    // Cache-busting query parameters, left out of feed keys.
    static readonly HashSet<string> DropParams = new(StringComparer.OrdinalIgnoreCase)
        { "v", "_", "t", "ts", "rand", "r" };

    static readonly string[] ImgExt = { ".png", ".jpg", ".jpeg", ".gif", ".webp" };
    // "S:" = static image (path plus query); feeds = path?filtered-query.
    // Null = not cached: other hosts and all other game endpoints go live.
    public string? KeyOf(Uri u)
    {
        if (!u.Host.Equals(_game.Host, StringComparison.OrdinalIgnoreCase) || u.Port != _game.Port)
            return null;
        var path = u.AbsolutePath.TrimStart('/');
        if (IsStaticImage(path))
            return "S:" + path + (u.Query.Length > 1 ? u.Query : "");
        if (!(path.Equals("get_jma.php", StringComparison.OrdinalIgnoreCase) ||
              (path.StartsWith("get_pic_", StringComparison.OrdinalIgnoreCase) &&
               path.EndsWith(".php", StringComparison.OrdinalIgnoreCase))))
            return null;
        var q = u.Query.TrimStart('?');
        if (q.Length == 0) return null;
        var kept = q.Split('&', StringSplitOptions.RemoveEmptyEntries)
                    .Where(p => !DropParams.Contains(p.Split('=')[0]));
        return path + "?" + string.Join("&", kept);
    }

    static bool IsStaticImage(string path)
    {
        foreach (var ext in ImgExt)
            if (path.EndsWith(ext, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    public static bool IsStaticKey(string key) => key.StartsWith("S:", StringComparison.Ordinal);

    public string PathOf(string key)
    {
        var h = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key))).ToLowerInvariant();
        return Path.Combine(Dir, h[..2], h.Substring(2, 38) + ".v");
    }

    public bool Has(string key) => File.Exists(PathOf(key));

    // On-disk layout: MAGIC(4) nonce(12) tag(16) ciphertext.
    // plaintext = ctLen(1) + ascii(contentType, clamped to 200) + body.
    // GCM tag binds the cache key as AAD: a file copied to a different key
    // name fails authentication and is discarded.
    public static byte[] Seal(string key, string contentType, byte[] body)
    {
        var ctBytes = Encoding.ASCII.GetBytes(contentType.Length > 200 ? contentType[..200] : contentType);
        var pt = new byte[1 + ctBytes.Length + body.Length];
        pt[0] = (byte)ctBytes.Length;
        Buffer.BlockCopy(ctBytes, 0, pt, 1, ctBytes.Length);
        Buffer.BlockCopy(body, 0, pt, 1 + ctBytes.Length, body.Length);

        var nonce = RandomNumberGenerator.GetBytes(12);
        var tag = new byte[16];
        var ct = new byte[pt.Length];
        var key32 = Key();
        try
        {
            using var aes = new AesGcm(key32, 16);
            aes.Encrypt(nonce, pt, ct, tag, Encoding.UTF8.GetBytes(key));
        }
        finally { Array.Clear(key32, 0, key32.Length); }

        var file = new byte[32 + ct.Length];
        Buffer.BlockCopy(Magic, 0, file, 0, 4);
        Buffer.BlockCopy(nonce, 0, file, 4, 12);
        Buffer.BlockCopy(tag, 0, file, 16, 16);
        Buffer.BlockCopy(ct, 0, file, 32, ct.Length);
        return file;
    }

    public static Entry? Open(string key, byte[] blob)
    {
        if (blob.Length < 33 || blob[0] != Magic[0] || blob[1] != Magic[1] ||
            blob[2] != Magic[2] || blob[3] != Magic[3]) return null;

        var pt = new byte[blob.Length - 32];
        var key32 = Key();
        try
        {
            using var aes = new AesGcm(key32, 16);
            aes.Decrypt(blob.AsSpan(4, 12), blob.AsSpan(32), blob.AsSpan(16, 16),
                        pt, Encoding.UTF8.GetBytes(key));
        }
        catch { return null; }   // tampered / wrong key / wrong AAD → miss
        finally { Array.Clear(key32, 0, key32.Length); }

        var ctLen = pt[0];
        if (1 + ctLen > pt.Length) return null;
        var ctype = Encoding.ASCII.GetString(pt, 1, ctLen);
        return new Entry(ctype, pt.AsSpan(1 + ctLen).ToArray());
    }

    public Entry? Read(string key)
    {
        var p = PathOf(key);
        try { if (!File.Exists(p)) return null; } catch { return null; }
        try
        {
            var e = Open(key, File.ReadAllBytes(p));
            if (e == null) { try { File.Delete(p); } catch { } }
            return e;
        }
        catch { return null; }
    }

    public void WriteBlob(string key, byte[] blob)
    {
        var p = PathOf(key);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(p)!);
            string tmp = p + "." + Environment.ProcessId + "." +
                         Environment.CurrentManagedThreadId + ".tmp";
            // Write the temp then rename, so a concurrent Read never sees a torn file.
            File.WriteAllBytes(tmp, blob);
            File.Move(tmp, p, overwrite: true);
        }
        catch { }
    }

    public void Delete(string key)
    {
        try { File.Delete(PathOf(key)); } catch { }
    }

    public sealed record Entry(string ContentType, byte[] Body);

    // Collapse simultaneous misses for the same key into ONE upstream fetch.
    readonly ConcurrentDictionary<string, Task<Entry?>> _inflight = new();

    // Keys already revalidated (or freshly fetched) during this run.
    readonly ConcurrentDictionary<string, byte> _checked = new();

    public async Task<Entry?> GetAsync(Uri url, string key)
    {
        var hit = Read(key);
        if (hit != null)
        {
            Interlocked.Increment(ref Hits);
            if (IsStaticKey(key) && _checked.TryAdd(key, 0))
                _ = RevalidateAsync(url, key, hit);
            return hit;
        }
        // A failed fetch yields null for every waiter; the key leaves the
        // in-flight map once the shared fetch ends.
        return await _inflight.GetOrAdd(key, k =>
            FetchAsync(url, k).ContinueWith(t =>
            {
                _inflight.TryRemove(k, out _);
                return t.Status == TaskStatus.RanToCompletion ? t.Result : null;
            }));
    }

    async Task RevalidateAsync(Uri url, string key, Entry old)
    {
        try
        {
            var (ctype, etag) = SplitMeta(old.ContentType);
            if (etag.Length == 0) return;
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            if (UserAgent.Length > 0) req.Headers.TryAddWithoutValidation("User-Agent", UserAgent);
            req.Headers.TryAddWithoutValidation("If-None-Match", etag);
            using var resp = await _http.SendAsync(req).ConfigureAwait(false);
            if (resp.StatusCode != HttpStatusCode.OK) return; // 304: verified current
            var body = await resp.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
            var newCtype = resp.Content.Headers.ContentType?.ToString() ?? ctype;
            var newEtag = resp.Headers.ETag?.ToString() ?? "";
            if (body.Length != 0) WriteBlob(key, Seal(key, JoinMeta(newCtype, newEtag), body));
        }
        catch { }
    }

    // Content type and ETag share the stored content-type field, separated by a newline.
    public static (string CType, string ETag) SplitMeta(string meta)
    {
        int nl = meta.IndexOf('\n');
        return nl < 0 ? (meta, "") : (meta[..nl], meta[(nl + 1)..]);
    }
    static string JoinMeta(string ctype, string etag) =>
        etag.Length > 0 ? ctype + "\n" + etag : ctype;

    async Task<Entry?> FetchAsync(Uri url, string key)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        if (UserAgent.Length > 0) req.Headers.TryAddWithoutValidation("User-Agent", UserAgent);
        req.Headers.TryAddWithoutValidation("Referer", _game.ToString());
        req.Headers.TryAddWithoutValidation("Cookie", "asset_tier=" + Tier);
        using var resp = await _http.SendAsync(req).ConfigureAwait(false);
        if (resp.StatusCode != HttpStatusCode.OK)
        {
            Interlocked.Increment(ref Misses);
            return null;
        }
        var body = await resp.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
        var ctype = resp.Content.Headers.ContentType?.ToString() ?? "application/octet-stream";
        var entry = new Entry(ctype, body);
        // Feeds are kept only with a max-age of a day or more; static images
        // are kept unless the server forbids storing them.
        var cc = resp.Headers.CacheControl;
        bool store = body.Length != 0 && cc is { NoStore: false, MaxAge.TotalDays: >= 1 };
        if (IsStaticKey(key))
            store = body.Length != 0 && cc is not { NoStore: true };
        if (store)
        {
            var etag = IsStaticKey(key) ? resp.Headers.ETag?.ToString() ?? "" : "";
            _checked.TryAdd(key, 0);
            WriteBlob(key, Seal(key, JoinMeta(ctype, etag), body));
            Interlocked.Increment(ref Fetched);
        }
        return entry;
    }

    // Placeholder key shares.
    static readonly int[] _keyShareA = new int[32];
    static readonly int[] _keyShareB = new int[32];
    static byte[] Key()
    {
        var k = new byte[32];
        for (int i = 0; i < 32; i++) k[i] = (byte)(_keyShareA[i] ^ _keyShareB[i]);
        return k;
    }

}
