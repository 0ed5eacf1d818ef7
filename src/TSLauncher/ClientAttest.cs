using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace TSLauncher;

/// <summary>
/// Client-attestation token: HMAC-SHA256 over a canonical string that encodes
/// (v, this exe's own hash, minute, integrity flags).
/// </summary>
internal static class ClientAttest
{
    const int Ver = 1;
    // Key shares: the AttestKey setting (hex, the game server's key) and a zero share.
    static readonly int[] _keyShareA = Array.ConvertAll(Convert.FromHexString(LauncherConfig.Load().AttestKey), b => (int)b);
    static readonly int[] _keyShareB = new int[_keyShareA.Length];

    static byte[] Key()
    {
        var k = new byte[_keyShareA.Length];
        for (int i = 0; i < k.Length; i++) k[i] = (byte)(_keyShareA[i] ^ _keyShareB[i]);
        return k;
    }

    // Hashed once: the image can't mutate under us.
    static readonly string _selfHash = SelfHashPrefix();

    static string SelfHashPrefix()
    {
        try
        {
            var path = Environment.ProcessPath;
            if (string.IsNullOrEmpty(path)) return "0000000000000000";
            using var fs = File.OpenRead(path);
            using var sha = SHA256.Create();
            return Convert.ToHexString(sha.ComputeHash(fs)).ToLowerInvariant()[..16];
        }
        catch { return "0000000000000000"; }
    }

    public static string SelfHash => _selfHash;

    /// <summary>One token for the current minute, carrying Integrity's flags.</summary>
    public static string Token() =>
        Build(DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 60, Integrity.Flags);

    static string Build(long minute, int flags)
    {
        var canon = $"{Ver}|{_selfHash}|{minute}|{flags}";
        var key = Key();
        try
        {
            using var hm = new HMACSHA256(key);
            var mac = Convert.ToHexString(hm.ComputeHash(Encoding.ASCII.GetBytes(canon))).ToLowerInvariant()[..32];
            return $"{Ver}.{_selfHash}.{minute}.{flags}.{mac}";
        }
        finally { Array.Clear(key, 0, key.Length); }
    }
}
