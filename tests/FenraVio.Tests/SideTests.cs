/*
 * Headless tests for the source folder history flyout and for the built-in terminal. They cover
 * pinning and choosing a long folder, running a command with Enter, Up and Down over the history,
 * and the log's copy, clear, config and widen buttons. Terminal checks go through Command. Command
 * puts the repository's stubs/bin folder first on PATH, picks the CMD shell, types, presses Enter
 * and polls the dispatcher until the expected text shows in Logged's flattened list of log runs.
 */
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using FenraVio.Core;
using Xunit;

namespace FenraVio.Tests;

/// <summary>The folders card and the terminal. The terminal's memory file is
/// shared with <see cref="TerminalMemoryTests"/>, so the two do not run at once.</summary>
[Collection("terminal_commands.json")]
public class SideTests
{
    /// <summary>
    /// Looks names up in the window's name scope; a missing name comes back as null despite the
    /// declared type.
    /// </summary>
    static T Named<T>(MainWindow window, string name) where T : class => window.FindNameScope()!.Find<T>(name)!;

    /// <summary>Every run of text the terminal log holds.</summary>
    static List<string> Logged(MainWindow window) =>
        Named<StackPanel>(window, "LogPages").Children.OfType<SelectableTextBlock>()
            .SelectMany(page => page.Inlines!.OfType<Run>()).Select(run => run.Text ?? "").ToList();

    /// <summary>A command typed into the box and run with Enter through CMD (the stand-in in
    /// stubs/bin), waited for until `expected` shows in the log.</summary>
    static void Command(MainWindow window, string command, string expected)
    {
        // Climbs the parent folders of the test output until one of them holds stubs/bin.
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(root.FullName, "stubs", "bin"))) root = root.Parent!;
        var bin = Path.Combine(root.FullName, "stubs", "bin");
        // PATH is prefixed only when it doesn't already start with bin, so repeated calls don't
        // stack copies.
        if (!Environment.GetEnvironmentVariable("PATH")!.StartsWith(bin))
            Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        Named<ToggleButton>(window, "ShellCmd").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        var box = Named<TextBox>(window, "CommandBox");
        box.Focus();
        box.Text = command;
        // KeyPress goes through the headless input path, so the box's own Enter handling runs as
        // it would for a real key.
        window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
        var clock = Stopwatch.StartNew();
        // The wait gives up after 20 seconds without failing, and the caller's asserts then report
        // what is missing; the sleep between RunJobs calls gives the command's output time to
        // arrive.
        while (!Logged(window).Contains(expected) && clock.Elapsed < TimeSpan.FromSeconds(20))
        {
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(20);
        }
    }

    [AvaloniaFact]
    public void A_long_folder_pinned_and_chosen_in_the_history_lands_in_the_box_and_stays_across_starts()
    {
        var kept = File.Exists(Settings.FilePath) ? File.ReadAllBytes(Settings.FilePath) : null;
        try
        {
            // Twelve repeats of the prefix make a path long enough to test row overflow, and the
            // GUID keeps it unique.
            var folder = Path.Combine(Path.GetTempPath(), string.Concat(Enumerable.Repeat("fenravio-side-", 12)) + Guid.NewGuid().ToString("N"));
            // The history is saved before the window is built, so the window loads it.
            new Settings { SourceHistory = ["elsewhere", folder] }.Save();
            var window = new MainWindow();
            window.Show();
            var button = Named<Button>(window, "SourceHistoryButton");
            var flyout = (Flyout)button.Flyout!;
            flyout.ShowAt(button);
            // The folder's row is found by the tooltip on its first child, which holds the full
            // path; it is looked up afresh on each use instead of being kept.
            Grid Row() => ((StackPanel)((ScrollViewer)flyout.Content!).Content!).Children.OfType<Grid>()
                .Single(row => ToolTip.GetTip(row.Children[0]) as string == folder);
            // However long the folder, its row's buttons stay inside the list.
            var list = ((Control)flyout.Content!).FindAncestorOfType<FlyoutPresenter>()!;
            list.UpdateLayout();
            // The right edge of the row's third child, mapped into the presenter's coordinates,
            // must not pass the presenter's width.
            Assert.True(Row().Children[2].TranslatePoint(new Point(Row().Children[2].Bounds.Width, 0), list)!.Value.X <= list.Bounds.Width);
            // Clicking child 1 and then child 0 leaves the folder pinned and in SourceBox, as the
            // checks below require.
            Row().Children[1].RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Row().Children[0].RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

            Assert.Equal(folder, Named<TextBox>(window, "SourceBox").Text);
            var settings = Settings.Load();
            // The pinned list holds just this folder, while elsewhere stays in the plain history.
            Assert.Equal([folder], settings.SourcePinned);
            Assert.Contains("elsewhere", settings.SourceHistory);
            window.Close();
        }
        finally
        {
            if (kept is null) File.Delete(Settings.FilePath);
            else File.WriteAllBytes(Settings.FilePath, kept);
        }
    }

    [AvaloniaFact]
    public void A_command_run_with_enter_prints_into_the_log_and_up_recalls_it_and_down_gives_the_draft_back()
    {
        var window = new MainWindow();
        window.Show();
        Command(window, "echo hi", "hi");

        Assert.Contains("> echo hi", Logged(window));
        Assert.Contains("hi", Logged(window));
        // The run command is saved to the terminal memory at once, at the front of the history.
        Assert.Equal("echo hi", TerminalMemory.Load().History[0]);
        // Text typed after the run is the draft that Up sets aside and Down brings back.
        Named<TextBox>(window, "CommandBox").Text = "echo draft";
        window.KeyPress(Key.Up, RawInputModifiers.None, PhysicalKey.ArrowUp, null);
        Assert.Equal("echo hi", Named<TextBox>(window, "CommandBox").Text);
        window.KeyPress(Key.Down, RawInputModifiers.None, PhysicalKey.ArrowDown, null);
        Assert.Equal("echo draft", Named<TextBox>(window, "CommandBox").Text);
        window.Close();
    }

    [AvaloniaFact]
    public async Task The_log_is_copied_cleared_and_widened_over_the_window_and_back()
    {
        var window = new MainWindow();
        window.Show();
        Command(window, "echo copied", "copied");
        var scroll = Named<ScrollViewer>(window, "LogScroll");
        // The width before widening, compared with the width after each toggle.
        var narrow = scroll.Bounds.Width;

        Named<Button>(window, "CopyLogButton").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
        // The clipboard is checked only when the headless top level offers one.
        if (TopLevel.GetTopLevel(window)!.Clipboard is { } clipboard)
            Assert.Contains("copied", await clipboard.TryGetTextAsync());

        Named<Button>(window, "ClearLogButton").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.Empty(Logged(window));

        // КОНФИГ opens the config folder in the file manager (the stand-in opener notes it).
        var opened = Path.Combine(Paths.Root, "logs", "opened.txt");
        // Deleting the note first means the polling below only sees what this click writes.
        File.Delete(opened);
        Named<Button>(window, "ConfigButton").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        var clock = Stopwatch.StartNew();
        while (!(File.Exists(opened) && File.ReadAllText(opened).Contains(Paths.Config)) && clock.Elapsed < TimeSpan.FromSeconds(10)) Thread.Sleep(50);
        Assert.Contains(Paths.Config, File.ReadAllText(opened));

        var wide = Named<Button>(window, "WideLogButton");
        wide.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        window.UpdateLayout();
        Assert.False(Named<Control>(window, "LeftZone").IsVisible);
        // With LeftZone hidden the log more than doubles its width, and a second click restores
        // exactly the narrow width.
        Assert.True(scroll.Bounds.Width > narrow * 2);
        wide.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        window.UpdateLayout();
        Assert.True(Named<Control>(window, "LeftZone").IsVisible);
        Assert.Equal(narrow, scroll.Bounds.Width);
        window.Close();
    }
}
