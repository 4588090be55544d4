#nullable enable

using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using FenraVio.Core;
using Path = System.IO.Path;

namespace FenraVio;

/// <summary>The right zone: the folders card and the terminal's command line and tools.</summary>
public partial class MainWindow
{
    /// <summary>Folders a history list keeps besides its pinned ones.</summary>
    const int FolderLimit = 20;

    readonly TerminalMemory _terminal = TerminalMemory.Load();

    /// <summary>Where Up/Down stands in the recall list; -1 is the box as typed.</summary>
    int _recallAt = -1;

    /// <summary>The box as typed, kept while Up/Down walks the recall list.</summary>
    string _draft = "";

    bool _wide;

    partial void WireSide()
    {
        // ---- the folders card ----
        Find<TextBox>("SourceBox").Text = _settings.Source;
        Find<TextBox>("TargetBox").Text = _settings.Target;
        Find<Button>("PickSourceButton").Click += async (_, _) => await PickFolder(true);
        Find<Button>("PickTargetButton").Click += async (_, _) => await PickFolder(false);
        FolderHistory(true);
        FolderHistory(false);
        Find<Button>("OpenSourceButton").Click += (_, _) => Open(Source);
        Find<Button>("OpenTargetButton").Click += (_, _) => Open(Target);
        Find<Button>("AddFileButton").Click += async (_, _) => await AddFiles();
        Find<Button>("AddFolderButton").Click += async (_, _) => await AddFolder();

        // ---- the command line ----
        var pwsh = Find<ToggleButton>("ShellPwsh");
        var cmd = Find<ToggleButton>("ShellCmd");
        void Shell(string shell)
        {
            _terminal.Shell = shell;
            _terminal.Save();
            // A click toggles the button itself; both are set again so exactly one stays checked.
            pwsh.IsChecked = shell == "pwsh";
            cmd.IsChecked = shell == "cmd";
        }
        pwsh.IsChecked = _terminal.Shell == "pwsh";
        cmd.IsChecked = _terminal.Shell == "cmd";
        pwsh.Click += (_, _) => Shell("pwsh");
        cmd.Click += (_, _) => Shell("cmd");

        var folderButton = Find<Button>("CommandFolderButton");
        if (_terminal.Cwd.Length > 0) ToolTip.SetTip(folderButton, Lang.F("Рабочая папка команды: {0}", _terminal.Cwd));
        folderButton.Click += async (_, _) =>
        {
            if (await ChooseFolder(Lang.T("Рабочая папка команды"), CommandFolder) is not { } folder) return;
            _terminal.Cwd = folder;
            _terminal.Save();
            ToolTip.SetTip(folderButton, Lang.F("Рабочая папка команды: {0}", folder));
        };

        var box = Find<TextBox>("CommandBox");
        // Tunnelling sees the keys before the text box, which would use Up/Down for its caret.
        box.AddHandler(KeyDownEvent, async (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                await RunCommand();
            }
            else if (e.Key is Key.Up or Key.Down)
            {
                e.Handled = true;
                var recall = _terminal.Recall();
                if (_recallAt < 0) _draft = box.Text ?? "";
                _recallAt = Math.Clamp(_recallAt + (e.Key == Key.Up ? 1 : -1), -1, recall.Count - 1);
                box.Text = _recallAt >= 0 ? recall[_recallAt] : _draft;
                box.CaretIndex = box.Text?.Length ?? 0;
            }
        }, RoutingStrategies.Tunnel);
        Find<Button>("CommandRunButton").Click += async (_, _) => await RunCommand();

        Find<Button>("CommandHistoryButton").Flyout = Listed(
            () => _terminal.Lines(),
            command =>
            {
                box.Text = command;
                box.CaretIndex = command.Length;
                box.Focus();
            },
            (command, on) => { _terminal.Pin(command, on); _terminal.Save(); },
            command => { _terminal.Forget(command); _terminal.Save(); },
            Lang.T("Забыть команду"));
        // The command line is at the window's foot, so its list opens upwards.
        ((Flyout)Find<Button>("CommandHistoryButton").Flyout!).Placement = PlacementMode.TopEdgeAlignedRight;

        // ---- the terminal's tools ----
        Find<Button>("LogsButton").Click += (_, _) => Open(Place(_described?.Paths.Logs, "logs"));
        Find<Button>("ReportsButton").Click += (_, _) => Open(Place(_described?.Paths.Report, "report"));
        Find<Button>("ConfigButton").Click += (_, _) => Open(Paths.Config);
        var folders = new MenuFlyout { Placement = PlacementMode.BottomEdgeAlignedRight };
        (string Label, Func<string> Folder)[] places =
        [
            ("Корень программы", () => Paths.Root),
            ("input", () => Place(_described?.Paths.Input, "input")),
            ("output", () => Place(_described?.Paths.Output, "output")),
            ("backup", () => Place(_described?.Paths.Backup, "backup")),
            ("workspace", () => Place(_described?.Paths.Workspace, "workspace")),
        ];
        foreach (var (_, folder) in places)
        {
            var item = new MenuItem();
            item.Click += (_, _) => Open(folder());
            folders.Items.Add(item);
        }
        // Named on opening, so the menu shows the catalogue's folders once describe has named them,
        // in the language of the moment.
        folders.Opening += (_, _) =>
        {
            foreach (var (item, (label, folder)) in folders.Items.OfType<MenuItem>().Zip(places))
                item.Header = Lang.T(label) + "  —  " + folder();
        };
        Find<Button>("FoldersButton").Flyout = folders;
        Find<Button>("CopyLogButton").Click += async (_, _) =>
        {
            if (TopLevel.GetTopLevel(this)?.Clipboard is not { } clipboard) return;
            await clipboard.SetTextAsync(LogText);
            Say("Текст терминала - в буфере обмена.");
        };
        Find<Button>("ClearLogButton").Click += (_, _) => ClearLog();
        Find<Button>("WideLogButton").Click += (_, _) => WideLog();
    }

    // ---- the folders ---------------------------------------------------------

    /// <summary>Fills the folder boxes still empty with the catalogue's input and output folders.</summary>
    partial void StartFolders(ProjectPaths paths)
    {
        var source = Find<TextBox>("SourceBox");
        var target = Find<TextBox>("TargetBox");
        if (string.IsNullOrWhiteSpace(source.Text) && paths.Input.Length > 0) source.Text = Paths.Short(paths.Input);
        if (string.IsNullOrWhiteSpace(target.Text) && paths.Output.Length > 0) target.Text = Paths.Short(paths.Output);
    }

    /// <summary>Records both folders in their histories, before a run.</summary>
    partial void Remember()
    {
        Record(true, Source);
        Record(false, Target);
        _settings.Save();
    }

    (List<string> History, List<string> Pinned) Kept(bool source) => source
        ? (_settings.SourceHistory, _settings.SourcePinned)
        : (_settings.TargetHistory, _settings.TargetPinned);

    /// <summary>A folder leads its history; a pinned one stays where it is.</summary>
    void Record(bool source, string folder)
    {
        var (history, pinned) = Kept(source);
        if (folder.Length == 0 || pinned.Contains(folder)) return;
        history.Remove(folder);
        history.Insert(0, folder);
        if (history.Count > FolderLimit) history.RemoveRange(FolderLimit, history.Count - FolderLimit);
    }

    /// <summary>A folder put into its box, and remembered.</summary>
    void Choose(bool source, string folder)
    {
        Find<TextBox>(source ? "SourceBox" : "TargetBox").Text = folder;
        Record(source, folder);
        _settings.Save();
        QueueRedraw();
    }

    async Task PickFolder(bool source)
    {
        var title = Lang.T(source ? "Папка-источник" : "Папка назначения");
        if (await ChooseFolder(title, source ? Source : Target) is { } folder) Choose(source, Paths.Short(folder));
    }

    void FolderHistory(bool source)
    {
        Find<Button>(source ? "SourceHistoryButton" : "TargetHistoryButton").Flyout = Listed(
            () =>
            {
                var (history, pinned) = Kept(source);
                return pinned.Select(folder => (folder, true)).Concat(history.Where(folder => !pinned.Contains(folder)).Select(folder => (folder, false))).ToList();
            },
            folder => Choose(source, folder),
            (folder, on) =>
            {
                var pinned = Kept(source).Pinned;
                pinned.Remove(folder);
                if (on) pinned.Insert(0, folder);
                // An unpinned folder goes back to the top of the history, so it is not lost.
                else Record(source, folder);
                _settings.Save();
            },
            folder =>
            {
                var (history, pinned) = Kept(source);
                history.Remove(folder);
                pinned.Remove(folder);
                _settings.Save();
            },
            Lang.T("Убрать из списка"));
    }

    /// <summary>A typed folder is read from the program's root, as the console program reads it.</summary>
    static string Full(string folder) => Path.GetFullPath(folder, Paths.Root);

    /// <summary>The catalogue's folder when it names one, else the root's folder of that name.</summary>
    static string Place(string? known, string name) => known is { Length: > 0 } ? known : Path.Combine(Paths.Root, name);

    /// <summary>Where files added to the program go.</summary>
    string InputFolder => Place(_described?.Paths.Input, "input");

    /// <summary>Opens a folder in the file manager, making it first when it is missing.</summary>
    void Open(string folder)
    {
        if (folder.Length == 0)
        {
            Say("Папка не выбрана.");
            return;
        }
        try
        {
            var full = Full(folder);
            Directory.CreateDirectory(full);
            // With shell execute a folder opens in Explorer on Windows and through xdg-open elsewhere.
            Process.Start(new ProcessStartInfo(full) { UseShellExecute = true })?.Dispose();
            Say(string.Format("Открыта папка: {0}", full));
        }
        catch (Exception error)
        {
            Log(Lang.F("[ERROR] папка не открылась: {0}: {1}", folder, error.Message));
        }
    }

    /// <summary>The folder picker, starting at `start` when it exists; null when nothing was chosen.</summary>
    async Task<string?> ChooseFolder(string title, string start)
    {
        if (!StorageProvider.CanPickFolder)
        {
            Log(Lang.T("[ERROR] выбор папки здесь недоступен"));
            return null;
        }
        var options = new FolderPickerOpenOptions { Title = title };
        if (start.Length > 0 && Directory.Exists(Full(start)))
            options.SuggestedStartLocation = await StorageProvider.TryGetFolderFromPathAsync(Full(start));
        var chosen = await StorageProvider.OpenFolderPickerAsync(options);
        // The picker may give a folder with a separator at its end; the box and history keep none.
        return chosen.Count > 0 && chosen[0].TryGetLocalPath() is { } folder ? Path.TrimEndingDirectorySeparator(folder) : null;
    }

    async Task AddFiles()
    {
        if (!StorageProvider.CanOpen)
        {
            Log(Lang.T("[ERROR] выбор файлов здесь недоступен"));
            return;
        }
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions { Title = Lang.T("Файлы в input программы"), AllowMultiple = true });
        var input = InputFolder;
        foreach (var file in files)
        {
            if (file.TryGetLocalPath() is not { } from) continue;
            var name = Path.GetFileName(from);
            try
            {
                await Task.Run(() =>
                {
                    Directory.CreateDirectory(input);
                    File.Copy(from, Path.Combine(input, name), overwrite: true);
                });
                Log(Lang.F("[OK] скопировано в input: {0}", name));
            }
            catch (Exception error)
            {
                Log(Lang.F("[ERROR] не скопировано: {0}: {1}", from, error.Message));
            }
        }
    }

    async Task AddFolder()
    {
        if (await ChooseFolder(Lang.T("Папка в input программы"), "") is not { } from) return;
        var to = Path.Combine(InputFolder, Path.GetFileName(from));
        // A folder holding input would copy into itself without end.
        var holder = Full(from);
        if (!Path.EndsInDirectorySeparator(holder)) holder += Path.DirectorySeparatorChar;
        if ((Full(to) + Path.DirectorySeparatorChar).StartsWith(holder, StringComparison.OrdinalIgnoreCase))
        {
            Log(Lang.F("[ERROR] папка {0} содержит input и в него не копируется", from));
            return;
        }
        try
        {
            var count = await Task.Run(() => CopyFolder(from, to));
            Log(Lang.F("[OK] скопировано в input: {0} (файлов: {1})", Path.GetFileName(to), count));
        }
        catch (Exception error)
        {
            Log(Lang.F("[ERROR] не скопировано: {0}: {1}", from, error.Message));
        }
    }

    /// <summary>Copies a folder with everything under it, replacing files of the same name; gives
    /// the number of files copied.</summary>
    static int CopyFolder(string from, string to)
    {
        Directory.CreateDirectory(to);
        var count = 0;
        foreach (var file in Directory.GetFiles(from))
        {
            File.Copy(file, Path.Combine(to, Path.GetFileName(file)), overwrite: true);
            count++;
        }
        foreach (var folder in Directory.GetDirectories(from))
            count += CopyFolder(folder, Path.Combine(to, Path.GetFileName(folder)));
        return count;
    }

    /// <summary>A history drop: pinned rows first, each with choose, pin/unpin and remove; filled
    /// again each time it opens and after each change.</summary>
    Flyout Listed(Func<List<(string Text, bool Pinned)>> rows, Action<string> choose, Action<string, bool> pin, Action<string> remove, string removeTip)
    {
        var list = new StackPanel { Spacing = 2, MinWidth = 320, MaxWidth = 620 };
        var flyout = new Flyout
        {
            Placement = PlacementMode.BottomEdgeAlignedRight,
            Content = new ScrollViewer { Content = list, MaxHeight = 380, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled }
        };
        flyout.FlyoutPresenterClasses.Add("dropdown");
        void Fill()
        {
            list.Children.Clear();
            var all = rows();
            if (all.Count == 0) list.Children.Add(new TextBlock { Classes = { "note" }, Text = Lang.T("Список пуст.") });
            foreach (var (text, pinned) in all)
            {
                var pick = new Button
                {
                    Classes = { "small" },
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                    Content = new TextBlock { Text = text, TextTrimming = TextTrimming.CharacterEllipsis }
                };
                ToolTip.SetTip(pick, text);
                pick.Click += (_, _) =>
                {
                    flyout.Hide();
                    choose(text);
                };
                var pinButton = new ToggleButton
                {
                    Classes = { "switch" },
                    IsChecked = pinned,
                    Margin = new Thickness(4, 0, 0, 0),
                    Content = IconPath("pin")
                };
                ToolTip.SetTip(pinButton, Lang.T(pinned ? "Открепить" : "Закрепить"));
                pinButton.Click += (_, _) =>
                {
                    pin(text, !pinned);
                    Fill();
                };
                var removeButton = new Button { Classes = { "tool" }, Margin = new Thickness(4, 0, 0, 0), Content = IconPath("x") };
                ToolTip.SetTip(removeButton, removeTip);
                removeButton.Click += (_, _) =>
                {
                    remove(text);
                    Fill();
                };
                var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto") };
                row.Children.Add(pick);
                row.Children.Add(Cell(pinButton, 0, 1));
                row.Children.Add(Cell(removeButton, 0, 2));
                list.Children.Add(row);
            }
        }
        flyout.Opening += (_, _) => Fill();
        return flyout;
    }

    // ---- the command line ----------------------------------------------------

    /// <summary>The command's working folder: the one chosen while it exists, else the program's.</summary>
    string CommandFolder => _terminal.Cwd.Length > 0 && Directory.Exists(_terminal.Cwd) ? _terminal.Cwd : Paths.Root;

    /// <summary>Runs the box's command, or queues it behind the running operation.</summary>
    async Task RunCommand()
    {
        var box = Find<TextBox>("CommandBox");
        var command = box.Text?.Trim() ?? "";
        if (command.Length == 0) return;
        box.Text = "";
        _recallAt = -1;
        _terminal.Used(command);
        _terminal.Last = command;
        _terminal.Save();
        if (_busy)
        {
            _afterRun.Add(() => Command(command));
            Log(Lang.F("[окно] команда ждёт конца операции: {0}", command));
            Say("Команда встала в очередь и пойдёт после операции.");
            return;
        }
        await Command(command);
    }

    /// <summary>One command through the chosen shell, its output into the log.</summary>
    async Task Command(string command)
    {
        ProcessStartInfo info;
        if (_terminal.Shell == "cmd")
            // cmd reads the rest of its line as the command, quotes and all, so it is passed as typed.
            info = new ProcessStartInfo("cmd", "/c " + command);
        else
        {
            info = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "BriterelPs.exe" : "BriterelPs"));
            info.ArgumentList.Add("-NoProfile");
            info.ArgumentList.Add("-Command");
            info.ArgumentList.Add(command);
        }
        info.WorkingDirectory = CommandFolder;
        Log("> " + command);
        Say(string.Format("Идёт команда: {0}", command));
        var code = await Stream(info, Log);
        if (code != 0) Log(Lang.F("[WARN] код выхода: {0}", code));
        Say("Готово.");
    }

    // ---- the terminal's width ------------------------------------------------

    /// <summary>The terminal over the whole zones grid with the left zone hidden, or back.</summary>
    void WideLog()
    {
        _wide = !_wide;
        var zones = Find<Grid>("Zones");
        var right = zones.Children.OfType<Grid>().Single();
        Find<Border>("LeftZone").IsVisible = !_wide;
        zones.Children.OfType<GridSplitter>().Single().IsVisible = !_wide;
        Grid.SetColumn(right, _wide ? 0 : 2);
        Grid.SetColumnSpan(right, _wide ? 3 : 1);
    }
}
