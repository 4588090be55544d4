#nullable enable

using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using FenraVio.Core;
using FenraVio.Views;

namespace FenraVio;

public partial class MainWindow
{
    /// <summary>How long after the first stop request a second press ends the process at once.</summary>
    static readonly TimeSpan StopGrace = TimeSpan.FromSeconds(3);

    DateTime? _stopAsked;
    bool _killed;
    DoorEvent? _finished;
    /// <summary>The last operation run, whose name the run's facts row (RunNameText) shows in the current language.</summary>
    Node? _ran;
    readonly Stopwatch _clock = new();
    readonly DispatcherTimer _ticker = new() { Interval = TimeSpan.FromSeconds(1) };

    partial void Remember();

    partial void WireRun()
    {
        _ticker.Tick += (_, _) => ShowClock();
        Find<Button>("StopButton").Click += (_, _) => Stop();
        Lang.Follow(Find<TextBlock>("OutcomeText"));
    }

    void ShowClock() => Find<TextBlock>("ClockText").Text = _clock.Elapsed.ToString(_clock.Elapsed.TotalHours >= 1 ? @"h\:mm\:ss" : @"mm\:ss");

    /// <summary>The first press asks the operation to stop at its next safe point; a press a
    /// few seconds later ends the process at once.</summary>
    void Stop()
    {
        if (_stopAsked is { } asked && DateTime.Now - asked >= StopGrace && _process is { } process)
        {
            _killed = true;
            try { process.Kill(true); } catch { }
            Log("[GUI] Process killed");
            return;
        }
        _stopAsked ??= DateTime.Now;
        var trouble = Door.AskToStop();
        Say(trouble.Length > 0 ? string.Format("Остановить не удалось: {0}", trouble) : "Операция остановится в ближайшей безопасной точке.");
    }

    /// <summary>A version card's button: a download of that one file into the Downloads folder,
    /// or its link only.</summary>
    async Task Fetch(string action, Option option, Field field)
    {
        var (installer, portable) = VersionCard.Files(option, VersionCard.NamesFiles(field.Options));
        var file = action switch { "installer" => installer, "portable" => portable, _ => option.Key };
        var id = action == "link" ? VersionCard.Link : VersionCard.Download;
        if (file.Length == 0 || _described?.CardOperations.FirstOrDefault(node => node.Id == id) is not { } node)
        {
            Say("У этой версии нет такого файла.");
            return;
        }
        await RunNode(node, node.Fields.FirstOrDefault(Values.IsList)?.Id ?? "", file, action == "link" ? null : Paths.SystemDownloads);
    }

    /// <summary>Runs one operation as its button does: the list minimum, the check, the
    /// confirmation when it asks, then the console program with the values and folders.</summary>
    async Task RunNode(Node node, string list = "", string only = "", string? target = null)
    {
        if (_busy)
        {
            Say("Операция уже идёт: дождитесь её конца или остановите.");
            return;
        }
        // Busy from the first click, so a second click during the check does not start it twice.
        _busy = true;
        var started = false;
        try
        {
            var values = _store.Of(node.Page);
            values.Learn(node.Fields);
            var form = node.Page is null ? null : FormOf(node.Page);
            // Only the list a card button runs for carries its one option, so the minimum is not asked there.
            if (list.Length == 0 && values.TooFew(node, field => form?.InSight(field) ?? true) is { } few)
            {
                var why = string.Format("Отметьте хотя бы {0}: {1}", few.MinSelected, Form.NameOf(few));
                Say(why);
                Toast.Show(this, why);
                return;
            }
            var json = values.ForDoor(node, list, only);
            var source = Source;
            target ??= Target;
            Say(string.Format("Проверяю: {0}", node.Name));
            var check = await Door.Check(node.Id, json, source, target);
            if (!check.Ok)
            {
                var error = check.Error.Length > 0 ? check.Error : "проверка не пропустила операцию";
                Say(string.Format("Не запущено: {0}", error));
                Log("[ERROR] " + Lang.T(error));
                return;
            }
            var secrets = node.Fields.Where(field => field.Password).Select(field => field.Id).ToHashSet();
            var line = Door.RunLine(node.Id, source, target, values.ChangedOf(node, list, only), secrets);
            if (check.Ask && !await Confirm(check, line))
            {
                Say("Отменено.");
                return;
            }
            Remember();
            if (Door.Prepare(json) is { Length: > 0 } trouble)
            {
                Say(string.Format("Не запущено: {0}", trouble));
                return;
            }
            started = true;
            await Run(node, values, line, Door.Run(node.Id, source, target));
        }
        finally
        {
            // Run lets go of the flag itself when it ends; an operation that never started does here.
            if (!started) _busy = false;
        }
    }

    async Task Run(Node node, Values values, string line, Launch launch)
    {
        _killed = false;
        _stopAsked = null;
        _finished = null;
        var progress = Find<ProgressBar>("ProgressBar");
        var outcome = Find<TextBlock>("OutcomeText");
        progress.Value = 0;
        progress.IsVisible = true;
        Find<Button>("StopButton").IsVisible = true;
        foreach (var name in new[] { "RunNameText", "ClockText", "OutcomeText" })
            Find<TextBlock>(name).Classes.Remove("idle");
        Find<TextBlock>("RunNameText").Text = (_ran = node).Name;
        outcome.Text = "идёт";
        _clock.Restart();
        ShowClock();
        _ticker.Start();
        Say(string.Format("Идёт: {0}", node.Name));
        Log(Lang.T("[окно]") + " " + line);

        var info = new ProcessStartInfo(launch.Exe) { WorkingDirectory = Paths.Root };
        foreach (var word in launch.Args) info.ArgumentList.Add(word);
        var code = await Stream(info, Heard);

        _ticker.Stop();
        _clock.Stop();
        ShowClock();
        progress.IsVisible = false;
        Find<Button>("StopButton").IsVisible = false;
        Find<Grid>("ActivityRow").IsVisible = false;
        if (_killed) code = Door.ExitStopped;
        // Russian originals: the followed block translates them, and again at a language switch.
        var ended = outcome.Text = code switch
        {
            Door.ExitDone => "готово",
            Door.ExitFailed => "ошибка",
            Door.ExitUsage => "неверный вызов",
            Door.ExitStopped => "остановлено",
            _ => string.Format("код {0}", code),
        };
        Say(_finished is { Message.Length: > 0 } said ? said.Message : string.Format("{0}: {1}", node.Name, ended));
        foreach (var (id, value) in Door.FieldUpdates())
            values.Fix(id, Values.TextOf(value));
        Door.ForgetParams();
        foreach (var form in _forms.Values) form.DropListsAfterRun();
        _busy = false;
        QueueRedraw();
        if (node.Page is { } page) await ReadState(page);
        // What waited for the run goes now, one after another.
        while (!_busy && _afterRun.Count > 0)
        {
            var next = _afterRun[0];
            _afterRun.RemoveAt(0);
            await next();
        }
    }

    /// <summary>One line of the run: an event of the console program, or a line for the log.</summary>
    void Heard(string line)
    {
        var said = Door.Read(line);
        switch (said?.Kind)
        {
            case null or "":
                Log(line);
                break;
            case "progress":
                Find<ProgressBar>("ProgressBar").Value = said.Progress;
                break;
            case "activity":
                Find<Grid>("ActivityRow").IsVisible = said.Activity.Length > 0;
                Find<TextBlock>("ActivityText").Text = said.Activity;
                break;
            case "finished":
                _finished = said;
                break;
        }
    }

    /// <summary>The confirmation an operation asks for: what it is, its risk and what it touches,
    /// and the command line it runs.</summary>
    async Task<bool> Confirm(Checked check, string line)
    {
        var body = new StackPanel { Spacing = 8, Margin = new Thickness(18, 16, 18, 16), MaxWidth = 620 };
        void Add(string text, string css)
        {
            if (text.Length > 0) body.Children.Add(new TextBlock { Classes = { css }, Text = text, TextWrapping = TextWrapping.Wrap });
        }
        Add(check.Title, "pagetitle");
        Add(check.Operation, "caption");
        Add(check.Description, "fieldname");
        Add(check.Risk, "warn");
        Add(check.ImpactTitle, "grp");
        foreach (var note in check.Notes) Add("• " + note, "note");
        Add(check.Note, "note");
        Add(line, "num");
        var go = new Button { Classes = { "small", "burn" }, Content = Lang.T("ЗАПУСТИТЬ") };
        var cancel = new Button { Classes = { "small" }, Content = Lang.T("ОТМЕНА"), IsCancel = true };
        body.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Children = { cancel, go } });
        var dialog = new Window
        {
            Title = check.Title,
            SizeToContent = SizeToContent.WidthAndHeight,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = body,
        };
        BindResource(dialog, BackgroundProperty, "AppBg");
        BindResource(dialog, ForegroundProperty, "TextMain");
        BindResource(dialog, FontFamilyProperty, "FontUi");
        go.Click += (_, _) => dialog.Close(true);
        cancel.Click += (_, _) => dialog.Close(false);
        Lang.Walk(dialog);
        return await dialog.ShowDialog<bool>(this);
    }
}
