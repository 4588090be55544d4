/*
 * Keeps the Terminal's recall list and pinned commands, along with the last command, the shell
 * choice and the working directory, in an indented JSON file. Load builds an instance and then
 * normalizes it. Both lists are trimmed, deduplicated and capped at Limit, and the shell becomes
 * "pwsh" unless it is "cmd". Used, Pin and Forget change only the in-memory lists, so Save must be
 * called afterwards to persist them. Lines and Recall then merge the two lists into views without
 * duplicates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FenraVio.Core;

/// <summary>The Terminal's remembered commands: a recall list plus pins that never leave.</summary>
public sealed class TerminalMemory
{
    public const int Limit = 200;
    /// <summary>
    /// A released build keeps the file under the config folder; otherwise it sits beside the
    /// executable.
    /// </summary>
    public static string FilePath => Paths.Released ? Path.Combine(Paths.Config, "terminal_commands.json") : Path.Combine(AppContext.BaseDirectory, "terminal_commands.json");

    static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    [JsonPropertyName("history")] public List<string> History { get; set; } = [];
    [JsonPropertyName("pinned")] public List<string> Pinned { get; set; } = [];
    [JsonPropertyName("last")] public string Last { get; set; } = "";
    [JsonPropertyName("shell")] public string Shell { get; set; } = "pwsh";
    [JsonPropertyName("cwd")] public string Cwd { get; set; } = "";

    public static TerminalMemory Load()
    {
        TerminalMemory memory = null;
        try
        {
            if (File.Exists(FilePath)) memory = JsonSerializer.Deserialize<TerminalMemory>(File.ReadAllText(FilePath, Encoding.UTF8), Json);
        }
        catch { }
        // A missing file, unreadable text or bad JSON all leave memory null here, so the user
        // starts with empty defaults.
        memory ??= new TerminalMemory();
        memory.History = Clean(memory.History);
        memory.Pinned = Clean(memory.Pinned);
        memory.Last ??= "";
        memory.Cwd ??= "";
        // Any other value, including null, is replaced, so Shell ends up as either "cmd" or
        // "pwsh".
        if (memory.Shell != "cmd") memory.Shell = "pwsh";
        return memory;
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            // UTF8Encoding(false) writes the file without a byte-order mark.
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, Json), new UTF8Encoding(false));
        }
        catch { }
    }

    static List<string> Clean(IEnumerable<string> commands)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // Comparison is ordinal, so "Dir" and "dir" both survive, and the first copy of a repeat
        // keeps its place. Take runs after the filter, so Limit counts distinct non-empty
        // commands.
        return (commands ?? [])
            .Select(command => (command ?? "").Trim())
            .Where(command => command.Length > 0 && seen.Add(command))
            .Take(Limit)
            .ToList();
    }

    /// <summary>Record a run: it leads the recall list.</summary>
    public void Used(string command)
    {
        command = command.Trim();
        if (command.Length == 0) return;
        // Removing first moves a repeated command to the front instead of listing it twice. A new
        // command at 200 entries makes 201, and the last one is dropped.
        History.Remove(command);
        History.Insert(0, command);
        if (History.Count > Limit) History.RemoveRange(Limit, History.Count - Limit);
    }

    /// <summary>Pin moves a command to the pinned band; unpinning returns it to recall.</summary>
    public void Pin(string command, bool on)
    {
        command = command.Trim();
        if (command.Length == 0) return;
        Pinned.Remove(command);
        // Pinning leaves any History copy in place; Lines hides it while the command stays pinned.
        if (on) Pinned.Insert(0, command);
        else if (!History.Contains(command)) History.Insert(0, command);
    }

    public void Forget(string command)
    {
        command = command.Trim();
        History.Remove(command);
        Pinned.Remove(command);
    }

    /// <summary>The drop list's rows, pinned (kept) first.</summary>
    public List<(string Command, bool Pinned)> Lines() =>
        Pinned.Select(command => (command, true)).Concat(History.Where(command => !Pinned.Contains(command)).Select(command => (command, false))).ToList();

    /// <summary>Every command, history first and then the pins it lacks - what up/down arrow recall walks.</summary>
    public List<string> Recall() => History.Concat(Pinned.Where(command => !History.Contains(command))).ToList();
}
