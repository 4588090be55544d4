/*
 * Headless UI tests for the window's top band: the language buttons, the theme menu, the settings
 * sheet with its font size and colours, the about sheet, and the error guard. Each test runs
 * inside Kept, which keeps the settings file's bytes and starts from freshly saved default
 * Settings. Afterwards Kept restores the file and resets the language, the theme variant and the
 * base font, because these belong to the whole program and not to one window. Controls are found
 * by name in the window's name scope and driven by raised Click routed events instead of real
 * input.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Threading;
using FenraVio.Core;
using FenraVio.Views;
using Xunit;

namespace FenraVio.Tests;

/// <summary>The headband's jobs: language, themes, the settings and about sheets
/// and errors shown. Each test puts window.json back as it found it.</summary>
public class SheetsTests
{
    static T Named<T>(MainWindow window, string name) where T : class => window.FindNameScope()!.Find<T>(name)!;

    /// <summary>
    /// MenuItem has its own ClickEvent, separate from Button.ClickEvent, so the event is picked by
    /// the control's type.
    /// </summary>
    static void Click(Control control) =>
        control.RaiseEvent(new RoutedEventArgs(control is MenuItem ? MenuItem.ClickEvent : Button.ClickEvent));

    /// <summary>
    /// The cast assumes a solid brush; any other brush type throws here.
    /// </summary>
    static Color Colour(IBrush? brush) => ((ISolidColorBrush)brush!).Color;

    /// <summary>Runs `test` with the settings file kept aside and put back after, with the
    /// window's language, theme and the App's resources as they were.</summary>
    static void Kept(Action test)
    {
        // A null here records that no file existed, so the finally block deletes the file instead
        // of rewriting it.
        var kept = File.Exists(Settings.FilePath) ? File.ReadAllBytes(Settings.FilePath) : null;
        try
        {
            // Saving a new Settings puts default settings on disk, whatever earlier tests left
            // there.
            new Settings().Save();
            test();
        }
        finally
        {
            if (kept is null) File.Delete(Settings.FilePath);
            else File.WriteAllBytes(Settings.FilePath, kept);
            // Restores Russian, the ThemeCode variant and a base font of 13 on the running App,
            // whatever the test switched to.
            Lang.Set("ru");
            var app = Application.Current!;
            app.RequestedThemeVariant = App.Variant("ThemeCode");
            app.Resources["FontBase"] = 13.0;
        }
    }

    [AvaloniaFact]
    public void English_translates_the_headband_and_russian_brings_the_originals_back() => Kept(() =>
    {
        var window = new MainWindow();
        var en = Named<ToggleButton>(window, "LangEn");
        Click(en);
        // The tooltip and the TERMINAL heading show that the already built window was retranslated
        // in place, and the settings file holds the new language at once.
        Assert.Equal("Window language: English.", ToolTip.GetTip(en));
        Assert.Contains(window.GetLogicalDescendants().OfType<TextBlock>(), text => text.Text == "TERMINAL");
        Assert.True(en.IsChecked);
        Assert.Equal("en", Settings.Load().Language);

        Click(Named<ToggleButton>(window, "LangRu"));
        // Going back to Russian retranslates the same tooltip and unchecks the EN toggle, so the
        // two buttons act as a pair.
        Assert.Equal("Язык окна: английский.", ToolTip.GetTip(en));
        Assert.Contains(window.GetLogicalDescendants().OfType<TextBlock>(), text => text.Text == "ТЕРМИНАЛ");
        Assert.False(en.IsChecked);
    });

    [AvaloniaFact]
    public void A_theme_switch_recolours_the_window_and_the_tones_at_once() => Kept(() =>
    {
        var window = new MainWindow();
        window.Show();
        Assert.Equal(Color.Parse("#1e1e1e"), Colour(window.Background));
        Assert.True(Named<MenuItem>(window, "ThemeCode").IsChecked);

        // Choosing ThemeLight changes the background and the plain tone's ink together, moves the
        // check mark and saves the theme name.
        Click(Named<MenuItem>(window, "ThemeLight"));
        Assert.Equal(Color.Parse("#f3f4f6"), Colour(window.Background));
        Assert.Equal(Color.Parse("#1f2328"), Colour(Tones.Of("plain").Ink));
        Assert.True(Named<MenuItem>(window, "ThemeLight").IsChecked);
        Assert.False(Named<MenuItem>(window, "ThemeCode").IsChecked);
        Assert.Equal("ThemeLight", Settings.Load().Theme);
        window.Close();
    });

    [AvaloniaFact]
    public void A_size_set_in_the_sheet_shows_at_once_and_comes_back_at_the_next_start() => Kept(() =>
    {
        var window = new MainWindow();
        window.Show();
        Click(Named<ToggleButton>(window, "SheetSettings"));
        Assert.True(Named<Control>(window, "SheetHost").IsVisible);
        var body = Named<StackPanel>(window, "SheetBody");
        // The font-size box is found by its Tag, which names the resource key it edits; setting
        // its Value is enough to change the window's FontSize.
        body.GetLogicalDescendants().OfType<NumericUpDown>().Single(number => (string)number.Tag! == "FontBase").Value = 16;
        Assert.Equal(16, window.FontSize);

        // Escape pressed on the window closes the open sheet.
        window.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Escape });
        Assert.False(Named<Control>(window, "SheetHost").IsVisible);
        window.Close();

        // The resource is reset before a new window is built, so the 16 seen there must come from
        // the saved settings.
        Application.Current!.Resources["FontBase"] = 13.0;
        Assert.Equal(16, new MainWindow().FontSize);
    });

    [AvaloniaFact]
    public void A_colour_lands_only_when_whole_and_is_kept_for_its_theme() => Kept(() =>
    {
        var window = new MainWindow();
        window.Show();
        Click(Named<ToggleButton>(window, "SheetSettings"));
        var box = Named<StackPanel>(window, "SheetBody").GetLogicalDescendants().OfType<TextBox>().Single(text => (string?)text.Tag == "AppBg");
        try
        {
            // The test expects #1234 not to be applied; RunJobs lets queued handlers run before
            // the check.
            box.Text = "#1234";
            Dispatcher.UIThread.RunJobs();
            Assert.Equal(Color.Parse("#1e1e1e"), Colour(window.Background));

            box.Text = "#123456";
            Dispatcher.UIThread.RunJobs();
            Assert.Equal(Color.Parse("#123456"), Colour(window.Background));
            // The colour is stored under its theme and its key, and only edited keys are stored,
            // so PanelBg is absent.
            Assert.Equal("#123456", Settings.Load().Colours["ThemeCode"]["AppBg"]);
            Assert.False(Settings.Load().Colours["ThemeCode"].ContainsKey("PanelBg"));

            // The tones are mixed over the panel, so a panel colour reaches them at once too.
            Assert.NotEqual(Color.Parse("#223344"), Colour(Tones.Of("plain").Wash));
            // The PanelBg box is looked up afresh by its Tag and edited like AppBg.
            Named<StackPanel>(window, "SheetBody").GetLogicalDescendants().OfType<TextBox>().Single(text => (string?)text.Tag == "PanelBg").Text = "#223344";
            Dispatcher.UIThread.RunJobs();
            Assert.Equal(Color.Parse("#223344"), Colour(Tones.Of("plain").Wash));
        }
        finally
        {
            // App.Paint puts the ThemeCode colours back on the running App, which Kept's file
            // restore does not do.
            App.Paint("ThemeCode", "AppBg", Color.Parse("#1e1e1e"));
            App.Paint("ThemeCode", "PanelBg", Color.Parse("#252526"));
            window.Close();
        }
    });

    [AvaloniaFact]
    public void The_about_sheet_shows_the_version() => Kept(() =>
    {
        var window = new MainWindow();
        // The version label is filled as soon as the window is built, before any sheet opens.
        Assert.Equal("v" + Paths.Version, Named<TextBlock>(window, "VersionText").Text);
        Click(Named<ToggleButton>(window, "SheetAbout"));
        var texts = Named<StackPanel>(window, "SheetBody").GetLogicalDescendants().OfType<TextBlock>().Select(text => text.Text).ToList();
        // The about sheet shows the version with Russian wording, and the installation root path
        // as its own text.
        Assert.Contains("Версия: " + Paths.Version, texts);
        Assert.Contains(Paths.Root, texts);

        // The same button closes it.
        Click(Named<ToggleButton>(window, "SheetAbout"));
        Assert.False(Named<Control>(window, "SheetHost").IsVisible);
    });

    /// <summary>
    /// Lazy makes Guard.Install run once per test process, however many tests touch it.
    /// </summary>
    static readonly Lazy<bool> Installed = new(() =>
    {
        Guard.Install();
        return true;
    });

    [AvaloniaFact]
    public void An_error_on_the_ui_thread_is_told_and_logged_and_the_window_stays() => Kept(() =>
    {
        _ = Installed.Value;
        var window = new MainWindow();
        window.Show();
        var told = new List<string>();
        // The current Told callback is wrapped rather than replaced, so the real toast still
        // appears while the messages are recorded.
        var toast = Guard.Told!;
        Guard.Told = message =>
        {
            told.Add(message);
            toast(message);
        };
        // A unique mark lets the log-file check find this test's error among earlier entries.
        var mark = "проба " + Guid.NewGuid().ToString("N");
        // The posted work throws when RunJobs drains the queue, and the guard takes the error
        // instead of the test failing.
        Dispatcher.UIThread.Post(() => throw new InvalidOperationException(mark));
        Dispatcher.UIThread.RunJobs();

        Assert.Contains(mark, told);
        Assert.Contains(mark, File.ReadAllText(Path.Combine(Paths.Logs, "gui-event-errors.log")));
        // A Toast owned by the window, together with the window still being visible, shows that
        // the error was reported without closing anything.
        Assert.Contains(window.OwnedWindows, owned => owned is Toast);
        Assert.True(window.IsVisible);
        window.Close();
    });
}
