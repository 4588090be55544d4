#nullable enable

using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using FenraVio.Controls;
using FenraVio.Core;
using FenraVio.Views;

namespace FenraVio;

public partial class MainWindow
{
    /// <summary>The window's settings, read once at start and saved by whoever changes them.</summary>
    readonly Settings _settings = Settings.Load();

    /// <summary>True while an operation runs; commands typed meanwhile wait in <see cref="_afterRun"/>.</summary>
    bool _busy;

    /// <summary>What waits for the running operation to end, in the order it was asked for.</summary>
    readonly List<Func<Task>> _afterRun = [];

    public MainWindow()
    {
        BuildLayout();
        Guard.Told = message => Toast.Show(this, message);
        WireSheets();
        WireSide();
        WireCatalog();
        WireRun();
        Lang.Walk(this);
    }

    partial void WireSheets();
    partial void WireSide();
    partial void WireCatalog();
    partial void WireRun();

    /// <summary>A named control of the layout.</summary>
    T Find<T>(string name) where T : class => NameScope.GetNameScope(this)!.Find<T>(name)!;

    /// <summary>The folder the operations read from, as typed or chosen.</summary>
    string Source => Find<TextBox>("SourceBox").Text?.Trim() ?? "";

    /// <summary>The folder the operations write to, as typed or chosen.</summary>
    string Target => Find<TextBox>("TargetBox").Text?.Trim() ?? "";

    /// <summary>Says in the status bar what happens now, in the window's language.</summary>
    void Say(string text) => Find<TextBlock>("StatusText").Text = text;

    // ---- the terminal log ------------------------------------------------

    /// <summary>Lines a log page holds before a new page starts, so a long log never re-lays
    /// one huge text.</summary>
    const int PageLines = 200;

    LogPage? _logPage;
    int _logLines;
    readonly StringBuilder _logText = new();

    static readonly Regex Ansi = new(@"\x1b\[([0-9;]*)m", RegexOptions.Compiled);

    /// <summary>One line into the terminal: coloured by its tone, or by the ANSI colours the
    /// line carries.</summary>
    void Log(string line)
    {
        var plain = Ansi.Replace(line, "");
        _logText.AppendLine(plain);
        var pages = Find<StackPanel>("LogPages");
        if (_logPage is null || _logLines >= PageLines)
        {
            _logPage = new LogPage { TextWrapping = TextWrapping.Wrap, Inlines = new InlineCollection() };
            pages.Children.Add(_logPage);
            _logLines = 0;
        }
        var inlines = _logPage.Inlines!;
        if (_logLines > 0) inlines.Add(new LineBreak());
        _logLines++;
        foreach (var (text, hue) in Hues(line, LogTones.Key(LogTones.Of(plain))))
        {
            var run = new Run(text) { FontWeight = hue.Bold ? FontWeight.Bold : FontWeight.Normal };
            if (hue.Underline) run.TextDecorations = TextDecorations.Underline;
            if (hue.Own is { } own) run.Foreground = new SolidColorBrush(own);
            else run.Bind(TextElement.ForegroundProperty, run.GetResourceObservable(hue.Key));
            inlines.Add(run);
        }
        Dispatcher.UIThread.Post(() => Find<ScrollViewer>("LogScroll").ScrollToEnd(), DispatcherPriority.Background);
    }

    /// <summary>The theme's log colours for the eight ANSI colours (30–37, and 90–97 alike), so a
    /// coloured line stays legible in every theme: black, red, green, yellow, blue, magenta, cyan,
    /// white.</summary>
    static readonly string[] AnsiKeys = ["LogMuted", "LogBad", "LogGood", "LogWarn", "LogHead", "LogHead", "LogHead", "LogPlain"];

    /// <summary>A line cut into runs by its ANSI codes; text with no code of its own keeps the
    /// line's tone.</summary>
    public static List<(string Text, Hue Hue)> Hues(string line, string key)
    {
        var parts = new List<(string, Hue)>();
        var hue = new Hue(key, null);
        var at = 0;
        foreach (Match code in Ansi.Matches(line))
        {
            if (code.Index > at) parts.Add((line[at..code.Index], hue));
            at = code.Index + code.Length;
            var numbers = code.Groups[1].Value.Split(';', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToList();
            if (numbers.Count == 0) numbers.Add(0);
            for (var i = 0; i < numbers.Count; i++)
            {
                var n = numbers[i];
                if (n == 0) hue = new Hue(key, null);
                else if (n == 1) hue = hue with { Bold = true };
                else if (n == 4) hue = hue with { Underline = true };
                else if (n == 22) hue = hue with { Bold = false };
                else if (n == 24) hue = hue with { Underline = false };
                else if (n == 39) hue = hue with { Key = key, Own = null };
                else if (n is >= 30 and <= 37) hue = hue with { Key = AnsiKeys[n - 30], Own = null };
                else if (n is >= 90 and <= 97) hue = hue with { Key = AnsiKeys[n - 90], Own = null };
                // 38;2;r;g;b is a colour of its own; 38;5;n reads its first sixteen as the eight above.
                else if (n == 38 && i + 4 < numbers.Count && numbers[i + 1] == 2)
                {
                    hue = hue with { Own = Color.FromRgb((byte)numbers[i + 2], (byte)numbers[i + 3], (byte)numbers[i + 4]) };
                    i += 4;
                }
                else if (n == 38 && i + 2 < numbers.Count && numbers[i + 1] == 5)
                {
                    if (numbers[i + 2] < 16) hue = hue with { Key = AnsiKeys[numbers[i + 2] % 8], Own = null };
                    i += 2;
                }
            }
        }
        if (at < line.Length) parts.Add((line[at..], hue));
        return parts;
    }

    /// <summary>Everything the terminal shows, as plain text.</summary>
    string LogText => _logText.ToString();

    /// <summary>Empties the terminal; the log files stay.</summary>
    void ClearLog()
    {
        Find<StackPanel>("LogPages").Children.Clear();
        _logPage = null;
        _logLines = 0;
        _logText.Clear();
    }

    // ---- processes -------------------------------------------------------

    /// <summary>The running process, so a stop can end it.</summary>
    Process? _process;

    /// <summary>Starts a process and hands each line it prints, on either pipe, to `heard` on the
    /// UI thread; gives its exit code, or -1 with the reason logged when it could not start.</summary>
    async Task<int> Stream(ProcessStartInfo info, Action<string> heard)
    {
        info.UseShellExecute = false;
        info.CreateNoWindow = true;
        info.RedirectStandardOutput = true;
        info.RedirectStandardError = true;
        info.RedirectStandardInput = true;
        info.StandardOutputEncoding = Encoding.UTF8;
        info.StandardErrorEncoding = Encoding.UTF8;
        Process process;
        try { process = Process.Start(info) ?? throw new InvalidOperationException(Lang.T("процесс не создан")); }
        catch (Exception error)
        {
            Log(Lang.F("[ERROR] не запустилось: {0}", error.Message));
            return -1;
        }
        _process = process;
        // Input is closed at once, so a prompt gets end of input instead of waiting forever.
        try { process.StandardInput.Close(); } catch { }
        async Task Pump(StreamReader reader)
        {
            while (await reader.ReadLineAsync() is { } line)
                await Dispatcher.UIThread.InvokeAsync(() => heard(line));
        }
        await Task.WhenAll(Pump(process.StandardOutput), Pump(process.StandardError), process.WaitForExitAsync());
        if (_process == process) _process = null;
        var code = process.ExitCode;
        process.Dispose();
        return code;
    }
}
