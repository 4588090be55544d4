/*
 * Checks several run rules on their own: how LogTones.Of gives each log line a tone, how Door.Read
 * parses ::devops:: event lines, how Door.RunLine builds the shown command line, and how
 * MainWindow.Hues splits ANSI-coloured text into styled runs.
 */
using Avalonia.Media;
using FenraVio.Core;
using Xunit;

namespace FenraVio.Tests;

/// <summary>The rules a run's log and command line rest on.</summary>
public class RunRulesTests
{
    /// <summary>
    /// The cases fix the order: a line that starts with whitespace stays Plain even with an [ERROR]
    /// mark, and a ===== line is toned by the word after the prefix, falling back to Head.
    /// </summary>
    [Theory]
    [InlineData("[GUI ERROR] broke", LogTone.Bad)]
    [InlineData("[GUI] Process killed", LogTone.Warn)]
    [InlineData("[GUI] started", LogTone.Muted)]
    [InlineData("===== OK: done", LogTone.Good)]
    [InlineData("===== FAILED: no", LogTone.Bad)]
    [InlineData("===== STOPPED: asked", LogTone.Warn)]
    [InlineData("===== Copy", LogTone.Head)]
    [InlineData("[1/3] step", LogTone.Head)]
    [InlineData("  [ERROR] indented", LogTone.Plain)]
    [InlineData("[OK] copied", LogTone.Good)]
    public void Log_tones_follow_their_order(string line, LogTone tone) => Assert.Equal(tone, LogTones.Of(line));

    [Fact]
    public void Door_read_tells_plain_talk_events_and_broken_marks_apart()
    {
        Assert.Null(Door.Read("plain line"));
        // A marked line with unparseable JSON, or with a progress given as a string, still gives
        // an event with an empty Kind, while a plain line gives null.
        Assert.Equal("", Door.Read("::devops::{broken")!.Kind);
        Assert.Equal("", Door.Read("::devops::{\"progress\":\"40\"}")!.Kind);
        // Kind is started even though a progress key is present in the same object.
        Assert.Equal("started", Door.Read("::devops::{\"started\":{},\"progress\":5}")!.Kind);
        Assert.Equal(40, Door.Read("::devops::{\"progress\":40}")!.Progress);
        Assert.Equal("reading", Door.Read("::devops::{\"activity\":\"reading\"}")!.Activity);
        var finished = Door.Read("::devops::{\"finished\":{\"outcome\":\"stopped\",\"message\":\"asked\"}}")!;
        Assert.Equal(("finished", "stopped", "asked"), (finished.Kind, finished.Outcome, finished.Message));
    }

    [Fact]
    public void The_run_line_quotes_what_needs_it_and_hides_typed_secrets()
    {
        var line = Door.RunLine("export", "", "", new Dictionary<string, string>
        {
            ["name"] = "two words", ["password"] = "hunter2", ["pin"] = "", ["dir"] = @"C:\a b\",
        }, new HashSet<string> { "password", "pin" });
        // Values with spaces are quoted, secret keys show *** only when non-empty, and a trailing
        // backslash is doubled so it cannot escape the closing quote.
        Assert.Equal(@"devops_cli.cmd run --operation export --set ""name=two words"" --set ""password=***"" --set ""pin="" --set ""dir=C:\a b\\""", line);
    }

    [Fact]
    public void Ansi_codes_colour_their_runs_and_a_reset_gives_the_line_its_tone_back()
    {
        // ESC[1;31m maps to LogBad in bold, ESC[0m returns to the line's tone LogPlain, a 38;2
        // code sets an own 24-bit colour, and ESC[39m drops back to the tone.
        var parts = MainWindow.Hues("\x1b[1;31m[ERR]\x1b[0m copied \x1b[38;2;1;2;3mown\x1b[39m end", "LogPlain");
        Assert.Equal(["[ERR]", " copied ", "own", " end"], parts.Select(part => part.Text));
        Assert.Equal(new Hue("LogBad", null, Bold: true), parts[0].Hue);
        Assert.Equal(new Hue("LogPlain", null), parts[1].Hue);
        Assert.Equal(Color.FromRgb(1, 2, 3), parts[2].Hue.Own);
        Assert.Equal(new Hue("LogPlain", null), parts[3].Hue);
    }
}
