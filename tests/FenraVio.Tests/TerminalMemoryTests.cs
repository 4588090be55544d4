/*
 * Exercises the TerminalMemory rules on fresh in-memory stores, and for loading uses the shared
 * memory file, which is kept aside and put back afterwards.
 */
using FenraVio.Core;
using Xunit;

namespace FenraVio.Tests;

/// <summary>The rules of the terminal's remembered commands.</summary>
[Collection("terminal_commands.json")]
public class TerminalMemoryTests
{
    [Fact]
    public void Used_trims_moves_a_rerun_to_the_front_skips_blanks_and_keeps_the_newest_up_to_the_limit()
    {
        var memory = new TerminalMemory();
        // " dir " is trimmed, so the later "dir" counts as a rerun and moves to the front, and the
        // blank is skipped, which leaves [dir, ver].
        memory.Used(" dir ");
        memory.Used("ver");
        memory.Used("dir");
        memory.Used("   ");
        Assert.Equal(["dir", "ver"], memory.History);

        // Limit+1 new commands push every older entry out: the count stays at Limit and the
        // newest, "c" followed by Limit, is first.
        for (var i = 0; i <= TerminalMemory.Limit; i++) memory.Used("c" + i);
        Assert.Equal(TerminalMemory.Limit, memory.History.Count);
        Assert.Equal("c" + TerminalMemory.Limit, memory.History[0]);
        Assert.DoesNotContain("dir", memory.History);
    }

    [Fact]
    public void Pins_lead_the_list_unpinning_keeps_the_command_and_forget_drops_it_everywhere()
    {
        var memory = new TerminalMemory();
        memory.Used("a");
        memory.Used("b");
        memory.Pin("a", true);
        memory.Pin("p", true);
        // Lines lists the pins first, the latest pin first, then the unpinned history; Recall
        // returns the same entries in reverse order.
        Assert.Equal([("p", true), ("a", true), ("b", false)], memory.Lines());
        Assert.Equal(["b", "a", "p"], memory.Recall());

        // Unpinning a command that was never run puts it at the front of the history, while
        // unpinning one already in the history leaves the history as it is.
        memory.Pin("p", false);
        Assert.Equal(["p", "b", "a"], memory.History);
        memory.Pin("a", false);
        Assert.Equal(["p", "b", "a"], memory.History);
        Assert.Empty(memory.Pinned);

        memory.Pin("b", true);
        // Forget removes b from both the pins and the history.
        memory.Forget("b");
        Assert.Equal([("p", false), ("a", false)], memory.Lines());
    }

    [Fact]
    public void A_broken_file_loads_as_a_clean_store()
    {
        var kept = File.Exists(TerminalMemory.FilePath) ? File.ReadAllBytes(TerminalMemory.FilePath) : null;
        try
        {
            // Text that isn't valid JSON loads as an empty store whose shell is pwsh.
            File.WriteAllText(TerminalMemory.FilePath, "{ not json");
            var fresh = TerminalMemory.Load();
            Assert.Empty(fresh.History);
            Assert.Equal("pwsh", fresh.Shell);

            // Loading trims entries, drops nulls, blanks and duplicates, turns a null pinned list
            // and cwd into empty ones, and replaces bash with pwsh.
            File.WriteAllText(TerminalMemory.FilePath, """{"history": [" a ", null, "a", "", "b"], "pinned": null, "shell": "bash", "cwd": null}""");
            var mended = TerminalMemory.Load();
            Assert.Equal(["a", "b"], mended.History);
            Assert.Empty(mended.Pinned);
            Assert.Equal("pwsh", mended.Shell);
            Assert.Equal("", mended.Cwd);
        }
        finally
        {
            if (kept is null) File.Delete(TerminalMemory.FilePath);
            else File.WriteAllBytes(TerminalMemory.FilePath, kept);
        }
    }
}
