using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace FenraVio.Core;

/// <summary>One window per installation: a second launch brings the open one forward instead of opening another.</summary>
/// <remarks>
/// A named mutex held for the life of the process is the whole mechanism — Windows drops the name when the
/// program exits for any reason. The name is drawn from the installation's path: another copy under a
/// different folder is a different installation and claims its own window.
/// </remarks>
public static class OneWindow
{
    private static Mutex? _held;

    /// <summary>Claims the installation's window, returning false when one is already open — after bringing it forward.</summary>
    public static bool Claim(string program)
    {
        // Kept so Retake can build the same name again later.
        _program = program;
        string name = Name(program);
        try
        {
            // initiallyOwned true: when the mutex is created here, this thread owns it at once.
            _held = new Mutex(true, name, out bool claimed);
            if (claimed) return true;
            // Another process owns the name; drop the handle so the next launch is not stopped by
            // this one.
            _held.Dispose();
            _held = null;
        }
        catch (UnauthorizedAccessException)
        {
            // The name is held where this process may not open it: treat it as a window already open.
        }
        catch
        {
            // Any other failure must not keep the program from opening.
            return true;
        }
        BringForward();
        return false;
    }

    /// <summary>Gives the claim back.</summary>
    public static void Release()
    {
        // ReleaseMutex throws when called from a thread that does not own it; that is ignored, and
        // Dispose still runs.
        try { _held?.ReleaseMutex(); } catch { }
        try { _held?.Dispose(); } catch { }
        _held = null;
    }

    /// <summary>Takes the claim again after it was given back, when this window holds none.</summary>
    public static void Retake()
    {
        if (_program.Length == 0 || _held is not null) return;
        // The name is claimed again with the created flag ignored, so a handle is kept even when
        // another process got there first.
        try { _held = new Mutex(true, Name(_program), out _); } catch { }
    }

    private static string Name(string program)
    {
        // Case and trailing separators are normalized so the same folder always gives the same
        // name.
        string key = Paths.Root.TrimEnd('\\', '/').ToLowerInvariant();
        // "Local\" scopes the mutex to the user's session. 24 hex characters are the first 12
        // bytes of the hash.
        return @"Local\" + program + "-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key)))[..24];
    }

    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint window);
    [DllImport("user32.dll")] private static extern bool ShowWindow(nint window, int command);
    [DllImport("user32.dll")] private static extern bool IsIconic(nint window);

    private static string _program = "";

    /// <summary>Raises the window that already has it: the other process whose executable is this one's path and which has a window of its own to show.</summary>
    private static void BringForward()
    {
        try
        {
            using var me = Process.GetCurrentProcess();
            string place = me.MainModule?.FileName ?? "";
            foreach (var process in Process.GetProcessesByName(me.ProcessName).Where(process => process.Id != me.Id))
            {
                string path;
                // Reading another process's module can throw when access is denied; such processes
                // are skipped.
                try { path = process.MainModule?.FileName ?? ""; }
                catch { continue; }
                if (!string.Equals(path, place, StringComparison.OrdinalIgnoreCase)) continue;
                // A process with no main window has nothing to raise, so the search moves on.
                if (process.MainWindowHandle == nint.Zero) continue;
                // 9 is SW_RESTORE: a minimized window is restored before it is raised.
                if (IsIconic(process.MainWindowHandle)) ShowWindow(process.MainWindowHandle, 9);
                SetForegroundWindow(process.MainWindowHandle);
                return;
            }
        }
        catch { }
    }
}
