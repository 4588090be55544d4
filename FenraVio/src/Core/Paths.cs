using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace FenraVio.Core;

/// <summary>
/// Every place the program looks for its own files, in one place.
/// The root is the folder holding <c>system_core\cli.py</c>; everything else hangs off it.
/// </summary>
public static class Paths
{
    /// <summary>The version from <i>config/version.json</i>, or null when the file is absent or carries no plausible number.</summary>
    public static string? Version
    {
        get
        {
            try
            {
                string text = File.ReadAllText(Path.Combine(Config, "version.json"));
                // The JSON is matched by pattern instead of parsed, so only a plain "version":
                // "..." string is found.
                var found = Regex.Match(text, "\"version\"\\s*:\\s*\"([^\"]+)\"");
                string value = found.Success ? found.Groups[1].Value : "";
                // Accepts x.y.z with an optional -suffix or +suffix, for example "1.4.2-beta.1".
                return Regex.IsMatch(value, @"^\d+\.\d+\.\d+(?:[-+][0-9A-Za-z\.-]+)?$") ? value : null;
            }
            catch { return null; }
        }
    }

    /// <summary>
    /// Computed once at startup; the places below are derived from it on every read.
    /// </summary>
    public static string Root { get; } = FindRoot();

    /// <summary>Whether the program is the released copy under <c>App\</c>, rather than the build's own output.</summary>
    /// <remarks>
    /// Decides where the runtime state goes: the release keeps a <c>._runtime</c> folder at the product root,
    /// while a development build keeps to its own directory.
    /// </remarks>
    public static bool Released { get; } = string.Equals(
        Path.GetFullPath(AppContext.BaseDirectory).TrimEnd('\\', '/'),
        Path.Combine(Root, "App"),
        StringComparison.OrdinalIgnoreCase);

    public static string Config => Path.Combine(Root, "config");
    public static string DoorName => "devops_cli.cmd";
    public static string Door => Path.Combine(Root, DoorName);
    public static string DoorScript => Path.Combine(Root, "system_core", "cli.py");

    /// <summary>
    /// The Python that runs the catalogue's operations, taken from the root's <c>runtime</c> folder.
    /// Empty when neither place holds one.
    /// </summary>
    public static string Python
    {
        get
        {
            // Tried in this order; the first file that exists wins.
            foreach (string candidate in new[] { Path.Combine("runtime", "python.exe"), Path.Combine("runtime", "python", "python.exe") })
            {
                string path = Path.Combine(Root, candidate);
                if (File.Exists(path)) return path;
            }
            return "";
        }
    }

    /// <summary>Scratch space for the window's own runtime files. Where that goes depends on how the program is running.</summary>
    /// <remarks>
    /// The installed program keeps its state in a <c>._runtime</c> folder at the product root. A development
    /// build puts it beside itself instead.
    /// </remarks>
    public static string Runtime => Released
        ? Path.Combine(Root, "._runtime")
        : Path.Combine(AppContext.BaseDirectory, "._runtime");

    /// <summary>The logs folder: the product's own for an installed copy, beside the build otherwise.</summary>
    public static string Logs => Released
        ? Path.Combine(Root, "logs")
        : Path.Combine(AppContext.BaseDirectory, "logs");

    /// <summary>This window's own folder under <see cref="Runtime"/>, keyed by the process that owns it so windows sharing a runtime folder keep their runs apart.</summary>
    /// <remarks>The folder is created on every read, so one deleted from under it comes back at the same path.</remarks>
    public static string Session
    {
        get
        {
            // Keyed by process id, so two windows sharing Runtime keep separate folders.
            string folder = Path.Combine(Runtime, "window-" + Environment.ProcessId);
            Directory.CreateDirectory(folder);
            return folder;
        }
    }

    /// <summary>Drops this window's own session folder, at quit.</summary>
    /// <remarks>A failure here is ignored: there is nobody left to report it to.</remarks>
    public static void DropSession()
    {
        try { Directory.Delete(Path.Combine(Runtime, "window-" + Environment.ProcessId), recursive: true); }
        catch { /* best effort */ }
    }

    /// <summary>Drops the folders of windows that are no longer running, leaving every live window's one alone.</summary>
    /// <remarks>
    /// Each window keys its <see cref="Session"/> folder by its own process id and drops it at quit, but a
    /// window that crashed leaves one behind. A folder is kept while a process with that id is this program,
    /// or when the process cannot be asked; it is removed when no such process exists or it is another program.
    /// </remarks>
    public static void DropDeadSessions()
    {
        try
        {
            if (!Directory.Exists(Runtime)) return;
            using var me = System.Diagnostics.Process.GetCurrentProcess();
            const string prefix = "window-";
            foreach (string folder in Directory.GetDirectories(Runtime, prefix + "*"))
            {
                string name = Path.GetFileName(folder);
                // Folders whose suffix is not a number are left as they are.
                if (!int.TryParse(name.AsSpan(prefix.Length), out int pid)) continue;
                if (pid == Environment.ProcessId) continue;
                bool running;
                try
                {
                    // GetProcessById throws ArgumentException when no process has that id, and
                    // then the folder is removed.
                    using var owner = System.Diagnostics.Process.GetProcessById(pid);
                    // A reused id belonging to another program counts as dead. Any other failure
                    // keeps the folder.
                    running = string.Equals(owner.ProcessName, me.ProcessName, StringComparison.OrdinalIgnoreCase);
                }
                catch (ArgumentException) { running = false; }
                catch { running = true; }
                if (running) continue;
                try { Directory.Delete(folder, recursive: true); }
                catch { /* best effort */ }
            }
        }
        catch
        {
            /* best effort */
        }
    }

    /// <summary>The product's own logs folder at the root.</summary>
    public static string ProgramLogs => Path.Combine(Root, "logs");

    [DllImport("shell32.dll")]
    private static extern int SHGetKnownFolderPath(
        [MarshalAs(UnmanagedType.LPStruct)] Guid id, uint flags, IntPtr token, out IntPtr path);

    /// <summary>
    /// The known-folder id that SHGetKnownFolderPath is asked for.
    /// </summary>
    private static readonly Guid DownloadsFolder = new("374DE290-123F-4565-9164-39C4925E467B");

    /// <summary>The Downloads folder as Windows has it, wherever the profile has moved it — <c>%USERPROFILE%\Downloads</c>
    /// when Windows cannot say.</summary>
    public static string SystemDownloads
    {
        get
        {
            try
            {
                // A return of 0 is S_OK. The string belongs to the caller and is freed with
                // FreeCoTaskMem, even if reading it fails.
                if (SHGetKnownFolderPath(DownloadsFolder, 0, IntPtr.Zero, out IntPtr raw) == 0)
                {
                    try
                    {
                        string? path = System.Runtime.InteropServices.Marshal.PtrToStringUni(raw);
                        if (!string.IsNullOrEmpty(path)) return path;
                    }
                    finally { System.Runtime.InteropServices.Marshal.FreeCoTaskMem(raw); }
                }
            }
            catch { }
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        }
    }

    /// <summary>A path with the installation's own root trimmed off the front, so a screen reads
    /// <c>config/… factory/…</c> instead of a drive and folder the user never typed.</summary>
    public static string Short(string path)
    {
        try
        {
            string full = Path.GetFullPath(path);
            // The trailing separator stops a sibling such as "RootX" from matching as if it were
            // under Root.
            string root = Root.TrimEnd('\\') + "\\";
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase)
                ? full[root.Length..]
                : full;
        }
        catch { return path; }
    }

    private static string FindRoot()
    {
        // Walks up from the program's folder to the first one that holds system_core\cli.py.
        var start = new DirectoryInfo(AppContext.BaseDirectory);
        for (var at = start; at is not null; at = at.Parent)
        {
            if (File.Exists(Path.Combine(at.FullName, "system_core", "cli.py")))
                return at.FullName;
        }
        // The release keeps this program in App\ under the root; the root is then its parent.
        return start.Parent?.FullName ?? start.FullName;
    }
}
