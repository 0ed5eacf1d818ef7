using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace TSLauncher;

/// <summary>
/// Per-account single-instance claim (a named Mutex) plus the cross-process
/// activation channel (ticket file to hand off, window marker to focus).
/// Each running account process owns Mutex `ZalviVan.Acct.{acc}`, so:
///   • A fresh launch for the SAME account sees the mutex held → it doesn't
///     spawn a second client. Instead it hands its ticket to the running one
///     (a file the running process consumes instantly via FileSystemWatcher)
///     and focuses that account's window. Net effect: clicking the account's
///     desktop shortcut while it's already open just brings it to the front.
///   • A fresh launch for a DIFFERENT account owns a different mutex → both
///     run side by side, which is what the ACC button stacking relies on.
/// </summary>
public sealed class AccountLock : IDisposable
{
    private readonly Mutex _mutex;
    private bool _disposed;

    public int Acc { get; }
    private AccountLock(int acc, Mutex mutex) { Acc = acc; _mutex = mutex; }

    public static string Dir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalviVan");

    private static string MutexName(int acc) => "ZalviVan.Acct." + acc;
    public static string TicketFile(int acc) => Path.Combine(Dir, "handoff-" + acc + ".token");
    private static string WinFile(int acc) => Path.Combine(Dir, "win-" + acc + ".txt");

    /// <summary>
    /// Try to become the only process running this account.
    /// Returns the lock if we own it; null if an instance already runs (caller
    /// should HandOff + Focus instead of launching).
    /// </summary>
    public static AccountLock? TryClaim(int acc)
    {
        if (acc <= 0) return null;
        try
        {
            var m = new Mutex(initiallyOwned: true, MutexName(acc), out bool created);
            if (created) return new AccountLock(acc, m);
            m.Dispose();
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Publish this window so a later second launch can focus it.
    /// Stored as "pid hwnd" in a small marker file in Dir.
    /// </summary>
    public void PublishWindow(IntPtr hwnd)
    {
        try
        {
            Directory.CreateDirectory(Dir);
            File.WriteAllText(WinFile(Acc), $"{Environment.ProcessId} {hwnd.ToInt64()}");
        }
        catch { }
    }

    /// <summary>
    /// Hand a fresh ticket to the running instance of this account by writing
    /// it to the watched ticket file. Atomic enough for our purposes: the
    /// running process consumes immediately.
    /// </summary>
    public static void HandOff(int acc, string token)
    {
        try
        {
            Directory.CreateDirectory(Dir);
            File.WriteAllText(TicketFile(acc), token);
        }
        catch { }
    }

    /// <summary>
    /// Bring the running account window to the foreground.
    /// Reads the published window marker; validates the pid is alive and the
    /// hwnd is still a valid window before pulling. Returns false on any
    /// stale/invalid state (caller can then try to launch a fresh instance).
    /// </summary>
    public static bool Focus(int acc)
    {
        try
        {
            string marker = WinFile(acc);
            if (!File.Exists(marker)) return false;
            string[] parts = File.ReadAllText(marker)
                .Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2) return false;
            if (!int.TryParse(parts[0], out int pid) || !long.TryParse(parts[1], out long hwnd))
                return false;

            try
            {
                using var p = Process.GetProcessById(pid);
                if (p.HasExited) return false;
            }
            catch { return false; }

            var h = new IntPtr(hwnd);
            if (!IsWindow(h)) return false;
            if (IsIconic(h)) ShowWindow(h, SW_RESTORE);
            SwitchToThisWindow(h, true);
            SetForegroundWindow(h);
            return true;
        }
        catch { return false; }
    }

    const int SW_RESTORE = 9;

    [DllImport("user32.dll")] static extern bool IsWindow(IntPtr hWnd);
    [DllImport("user32.dll")] static extern bool IsIconic(IntPtr hWnd);
    [DllImport("user32.dll")] static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
    [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr hWnd);
    [DllImport("user32.dll")] static extern void SwitchToThisWindow(IntPtr hWnd, bool altTab);

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        try { File.Delete(WinFile(Acc)); } catch { }
        try { _mutex.ReleaseMutex(); } catch { }
        try { _mutex.Dispose(); } catch { }
    }
}
