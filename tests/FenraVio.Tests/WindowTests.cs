/*
 * Headless end-to-end tests of the main window running the bundled console program. They cover
 * choosing sections and pages, running and stopping operations, the state page, SMB logins,
 * language switching, and focus kept across a page rebuild. Until is the shared wait: it pumps the
 * dispatcher and yields until a condition holds, or throws after a timeout. Opened builds and
 * shows a window, then waits for the catalogue to fill PageRow. Controls are found by name, by
 * automation id, or, for action buttons, by the caption text inside them, and are clicked with
 * raised routed events.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using FenraVio.Core;
using Xunit;

namespace FenraVio.Tests;

/// <summary>The window as the program joins it, over the stand-in console program.</summary>
public class WindowTests
{
    /// <summary>Waits on the UI thread until the window has done what `done` looks for.</summary>
    internal static async Task Until(Func<bool> done, double seconds = 30)
    {
        // The deadline is wall-clock time; the condition is checked before each pump, so a
        // condition that already holds returns at once without running any jobs.
        var end = DateTime.Now.AddSeconds(seconds);
        while (!done())
        {
            if (DateTime.Now > end) throw new TimeoutException("the window did not get there in time");
            // RunJobs runs the queued UI work, and the 50 ms delay lets other work go on between
            // checks.
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(50);
        }
    }

    /// <summary>The window, shown and with its catalogue drawn.</summary>
    internal static async Task<MainWindow> Opened()
    {
        var window = new MainWindow();
        window.Show();
        // PageRow gets children only once the catalogue has been drawn, so the window is returned
        // only after that.
        await Until(() => Named<Panel>(window, "PageRow").Children.Count > 0);
        return window;
    }

    internal static T Named<T>(MainWindow window, string name) where T : Control => window.FindControl<T>(name)!;

    /// <summary>
    /// First throws if no logical descendant carries the id.
    /// </summary>
    internal static T ById<T>(Control root, string id) where T : Control =>
        root.GetLogicalDescendants().OfType<T>().First(control => AutomationProperties.GetAutomationId(control) == id);

    internal static void Click(Control button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    static TextBlock Text(MainWindow window, string name) => Named<TextBlock>(window, name);

    /// <summary>
    /// Action buttons are matched by a TextBlock inside them whose text equals the caption, so the
    /// caption has to be in the current language.
    /// </summary>
    static Button Action(MainWindow window, string name) =>
        Named<WrapPanel>(window, "ActionButtons").Children.OfType<Button>()
            .First(button => button.GetLogicalDescendants().OfType<TextBlock>().Any(text => text.Text == name));

    /// <summary>
    /// Picks the ToggleButton at index among all ToggleButtons under the row, in logical-tree
    /// order.
    /// </summary>
    static void Choose(MainWindow window, string row, int index) => Click(Named<Panel>(window, row).GetLogicalDescendants().OfType<ToggleButton>().ElementAt(index));

    [AvaloniaFact]
    public async Task Sections_and_pages_show_their_cards_and_operations()
    {
        var window = await Opened();
        Choose(window, "SectionRow", 1);
        // The second section has three pages, and its first page's title shows at once.
        Assert.Equal(3, Named<Panel>(window, "PageRow").Children.Count);
        Assert.Equal("Переключатели", Text(window, "ActionTitle").Text);
        Choose(window, "SectionRow", 0);
        Choose(window, "PageRow", 1);
        // The title of the chosen page is waited for, not checked at once.
        await Until(() => Text(window, "ActionTitle").Text == "Проверка");
        // The pick card shows the form of the operation chosen on it.
        var page = Named<Panel>(window, "PageHost");
        Assert.DoesNotContain(page.GetLogicalDescendants().OfType<Control>(), control => AutomationProperties.GetAutomationId(control) == "field_upper");
        // The SHA-256 choice is found by its toggle's content, and clicking it must make
        // field_upper appear on the rebuilt page.
        Click(page.GetLogicalDescendants().OfType<ToggleButton>().First(button => button.Content as string == "SHA-256"));
        await Until(() => page.GetLogicalDescendants().OfType<Control>().Any(control => AutomationProperties.GetAutomationId(control) == "field_upper"));
        window.Close();
    }

    [AvaloniaFact]
    public async Task A_run_copies_logs_its_lines_and_its_outcome_and_applies_field_updates()
    {
        // Fresh temp folders are used; the source holds one file whose content is checked after
        // the copy.
        var source = Directory.CreateTempSubdirectory().FullName;
        var target = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(source, "a.txt"), "alpha");
        var window = await Opened();
        Named<TextBox>(window, "SourceBox").Text = source;
        Named<TextBox>(window, "TargetBox").Text = target;
        // A second click while the first is being checked starts nothing.
        Click(Action(window, "Копировать"));
        Click(Action(window, "Копировать"));
        await Until(() => Text(window, "OutcomeText").Text == "готово");
        Assert.Equal("alpha", File.ReadAllText(Path.Combine(target, "a.txt")));
        // Joins the inline text of every TextBlock in the log pages into one string.
        var log = window.FindControl<StackPanel>("LogPages")!.GetLogicalDescendants().OfType<TextBlock>().Select(block => block.Inlines!.Text).Aggregate("", string.Concat);
        Assert.Contains("a.txt", log);
        // Splitting on the operation flag and skipping the text before the first match leaves one
        // piece, so the run line appears exactly once.
        Assert.Single(log.Split("--operation copy_files").Skip(1));

        Choose(window, "PageRow", 1);
        // The stamp action's run must end done and leave non-empty text in field_stamp on the
        // page.
        Click(Action(window, "Сделать метку"));
        await Until(() => Text(window, "OutcomeText").Text == "готово" && ById<TextBox>(Named<Panel>(window, "PageHost"), "field_stamp").Text is { Length: > 0 });
        window.Close();
    }

    [AvaloniaFact]
    public async Task A_tool_card_button_writes_its_one_tool_into_the_downloads_folder()
    {
        var home = Environment.GetEnvironmentVariable("HOME");
        // HOME points at a new temp folder during the test and is put back afterwards; when HOME
        // was unset, setting null removes it again.
        Environment.SetEnvironmentVariable("HOME", Directory.CreateTempSubdirectory().FullName);
        try
        {
            var window = await Opened();
            Choose(window, "SectionRow", 1);
            Choose(window, "PageRow", 1);
            await Until(() => Named<Panel>(window, "PageHost").GetLogicalDescendants().OfType<Button>().Any(button => AutomationProperties.GetAutomationId(button) == "installer_zip"));
            Click(ById<Button>(Named<Panel>(window, "PageHost"), "installer_zip"));
            await Until(() => Text(window, "OutcomeText").Text == "готово");
            // The zip installer's file must appear in Paths.SystemDownloads.
            Assert.True(File.Exists(Path.Combine(Paths.SystemDownloads, "zip-setup.txt")));
            window.Close();
        }
        finally { Environment.SetEnvironmentVariable("HOME", home); }
    }

    [AvaloniaFact]
    public async Task Stop_ends_the_run_as_stopped()
    {
        var window = await Opened();
        Choose(window, "PageRow", 2);
        Click(Action(window, "Долгий запуск"));
        // Progress above zero shows that the run has started before Stop is pressed.
        await Until(() => Named<ProgressBar>(window, "ProgressBar").Value > 0);
        Click(Named<Button>(window, "StopButton"));
        await Until(() => Text(window, "OutcomeText").Text == "остановлено");
        // Once the run has stopped, the Stop button is hidden.
        Assert.False(Named<Button>(window, "StopButton").IsVisible);
        window.Close();
    }

    [AvaloniaFact]
    public async Task The_state_page_shows_the_switch_standing_and_reads_it_again_after_a_run_and_a_language_switch()
    {
        var window = await Opened();
        Choose(window, "SectionRow", 1);
        var page = Named<Panel>(window, "PageHost");
        // The standing is the text of the first TextBlock with the badge class, or empty until the
        // page has read it.
        string Standing() => page.GetLogicalDescendants().OfType<TextBlock>().FirstOrDefault(text => text.Classes.Contains("badge"))?.Text ?? "";
        await Until(() => Standing().Length > 0);
        var before = Standing();
        Click(Named<ToggleButton>(window, "LangEn"));
        try
        {
            // The action clicked is the opposite of the current standing, found by its English
            // caption.
            Click(Action(window, before == "ON" ? "Switch off" : "Switch on"));
            await Until(() => Standing() is { Length: > 0 } now && now != before);
            await Until(() => Text(window, "OutcomeText").Text == "done");
        }
        finally { Click(Named<ToggleButton>(window, "LangRu")); }

        // The console program answers in the window's language, and so do the last run's name and outcome.
        await Until(() => page.GetLogicalDescendants().OfType<TextBlock>().Any(text => text.Text?.StartsWith("с ") == true));
        // After the switch back, the last run's name is the Russian caption of the action that was
        // run.
        Assert.Equal(before == "ON" ? "Выключить" : "Включить", Text(window, "RunNameText").Text);
        Assert.Equal("готово", Text(window, "OutcomeText").Text);
        window.Close();
    }

    [AvaloniaFact]
    public async Task An_smb_login_is_saved_listed_and_forgotten()
    {
        var window = await Opened();
        Choose(window, "SectionRow", 1);
        Choose(window, "PageRow", 2);
        var page = Named<Panel>(window, "PageHost");
        // The login fields appear only once the page has loaded, so the test waits for the
        // computer field.
        await Until(() => page.GetLogicalDescendants().OfType<Control>().Any(control => AutomationProperties.GetAutomationId(control) == "smb_computer_login"));
        ById<TextBox>(page, "smb_computer_login").Text = "PC7";
        ById<TextBox>(page, "smb_user_login").Text = "tester";
        Click(ById<Button>(page, "smb_save_login"));
        // A saved login shows as a ToggleButton whose id starts with smb_login_ and whose content
        // mentions PC7; it is looked up afresh on every call.
        ToggleButton? Record() => page.GetLogicalDescendants().OfType<ToggleButton>()
            .FirstOrDefault(button => AutomationProperties.GetAutomationId(button)?.StartsWith("smb_login_") == true && (button.Content as string)?.Contains("PC7") == true);
        bool Listed() => Record() is not null;
        await Until(Listed);
        Click(Record()!);
        Click(ById<Button>(page, "smb_forget_login"));
        // Forgetting the selected record removes it from the list.
        await Until(() => !Listed());
        window.Close();
    }

    [AvaloniaFact]
    public async Task English_names_the_catalogue_from_its_own_english_texts()
    {
        var window = await Opened();
        Click(Named<ToggleButton>(window, "LangEn"));
        // ActionTitle follows each language toggle at once, without any wait.
        Assert.Equal("Copy", Text(window, "ActionTitle").Text);
        Click(Named<ToggleButton>(window, "LangRu"));
        Assert.Equal("Копирование", Text(window, "ActionTitle").Text);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Typing_in_a_field_that_reshapes_the_page_keeps_its_focus_and_caret()
    {
        var window = await Opened();
        var page = Named<Panel>(window, "PageHost");
        var pattern = ById<TextBox>(page, "field_pattern");
        // A box takes the focus only once it is laid out, as it is before anyone can click it.
        window.UpdateLayout();
        // Focus returns true only if the box actually took the focus.
        Assert.True(pattern.Focus());
        pattern.Text = "*.txt";
        // A caret at 3 sits after "*.t", and the rebuilt box must keep both the text and the
        // caret.
        pattern.CaretIndex = 3;
        // The lists depend on the pattern, so the page is built anew with new controls.
        await Until(() => ById<TextBox>(page, "field_pattern") != pattern);
        // The focus must move to the new box carrying the same text, not stay on the old one it
        // replaced.
        await Until(() => window.FocusManager!.GetFocusedElement() is TextBox { Text: "*.txt" } now && now != pattern);
        Assert.Equal(3, ((TextBox)window.FocusManager!.GetFocusedElement()!).CaretIndex);
        window.Close();
    }
}
