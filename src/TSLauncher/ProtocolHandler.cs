using System.IO;
using System.Threading;

namespace TSLauncher;

/// <summary>
/// Carries play tickets into the launcher: parses `tsam://play?token=T&acc=N`
/// links, and hands tokens between launcher processes through watched files
/// (the fixed hand-off file with one window, AccountLock's ticket file per account).
/// </summary>
internal static class ProtocolHandler
{
    static readonly object Gate = new();

    static string HandOffFile => Path.Combine(AccountLock.Dir, "handoff.token");

    /// <summary>The account number from a query value; anything but a positive int is 0.</summary>
    public static int SafeAcc(string? s) => int.TryParse(s, out int acc) && acc > 0 ? acc : 0;

    /// <summary>The ticket of the first `tsam://play?...` argument; null without one or without a token.</summary>
    public static PlayTicket? Parse(string[] args)
    {
        string? link = args.FirstOrDefault(a => a.StartsWith("tsam://play", StringComparison.OrdinalIgnoreCase));
        if (link == null) return null;
        string? token = null, acc = null;
        foreach (var pair in link.Substring(link.IndexOf('?') + 1).Split('&'))
        {
            var kv = pair.Split(new[] { '=' }, 2);
            string value = kv.Length > 1 ? Uri.UnescapeDataString(kv[1]) : "";
            if (kv[0] == "token") token = value;
            else if (kv[0] == "acc") acc = value;
        }
        return string.IsNullOrEmpty(token) ? null : new PlayTicket(token!, SafeAcc(acc));
    }

    /// <summary>Hand a token to the running single-window launcher.</summary>
    public static void HandOff(string token)
    {
        try
        {
            Directory.CreateDirectory(AccountLock.Dir);
            File.WriteAllText(HandOffFile, token);
        }
        catch { }
    }

    public static FileSystemWatcher? WatchHandOff(Action<string> onToken) => WatchTicketFile(HandOffFile, onToken);

    /// <summary>
    /// Watch one ticket file: each token written there is read, the file
    /// deleted, and onToken called with it. Null if the watch can't be set up.
    /// </summary>
    public static FileSystemWatcher? WatchTicketFile(string path, Action<string> onToken)
    {
        try
        {
            string dir = Path.GetDirectoryName(path)!;
            Directory.CreateDirectory(dir);
            var w = new FileSystemWatcher(dir, Path.GetFileName(path));
            w.Created += (_, _) => Take(path, onToken);
            w.Changed += (_, _) => Take(path, onToken);
            w.EnableRaisingEvents = true;
            return w;
        }
        catch { return null; }
    }

    static void Take(string path, Action<string> onToken)
    {
        for (int attempt = 0; attempt < 10; attempt++)
        {
            string token;
            try
            {
                lock (Gate)
                {
                    if (!File.Exists(path)) return;
                    token = File.ReadAllText(path).Trim();
                    if (token.Length == 0) return;   // created, not written yet
                    File.Delete(path);
                }
            }
            catch (IOException) { Thread.Sleep(100); continue; }   // still being written
            onToken(token);
            return;
        }
    }
}
