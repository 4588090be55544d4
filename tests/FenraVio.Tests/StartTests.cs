/*
 * Checks start-up pieces: every named control exists once the window is built, folders of windows
 * whose process has exited are dropped from Paths.Runtime, and OneWindow refuses a second claim.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Xunit;

namespace FenraVio.Tests;

public class StartTests
{
    [AvaloniaFact]
    public void The_window_builds_with_every_named_control()
    {
        var window = new MainWindow();
        // Each name is tried both as a control and in the name scope, so names on elements that
        // aren't controls count too.
        foreach (var name in new[] { "VersionText", "ServiceRow", "LangRu", "LangEn", "ThemeButton", "SheetSettings", "SheetAbout",
                     "SectionRow", "PageRow", "BandHost", "PageHost", "CardsNote", "ActionBar", "ActionTitle", "ActionButtons", "ActionReset",
                     "SourceBox", "TargetBox", "FolderTools", "LogPages", "CommandBox", "StatusText", "ProgressBar", "StopButton", "SheetHost" })
            Assert.NotNull(window.FindControl<Avalonia.Controls.Control>(name) ?? window.FindNameScope()?.Find(name));
    }

    [Fact]
    public void The_folder_of_a_window_that_is_gone_is_dropped_and_this_windows_stays()
    {
        // Running true to its end gives a process id that no longer runs, and a folder is made
        // under that id as if it were an exited window's.
        using var gone = System.Diagnostics.Process.Start("true");
        gone.WaitForExit();
        var dead = Path.Combine(Core.Paths.Runtime, "window-" + gone.Id);
        Directory.CreateDirectory(dead);
        // Paths.Session is read before the sweep, and the check below requires this window's own
        // folder to survive it.
        var own = Core.Paths.Session;
        Core.Paths.DropDeadSessions();
        Assert.False(Directory.Exists(dead));
        Assert.True(Directory.Exists(own));
    }

    [Fact]
    public void A_second_claim_for_the_same_installation_is_refused()
    {
        Assert.True(Core.OneWindow.Claim("FenraVio.Tests"));
        // The second claim runs on another thread and is expected to fail while the first is held;
        // Release comes before the assert so a failing assert cannot leave the claim held.
        var second = Task.Run(() => Core.OneWindow.Claim("FenraVio.Tests")).Result;
        Core.OneWindow.Release();
        Assert.False(second);
    }
}
