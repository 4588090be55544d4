#nullable enable

using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Threading;
using FenraVio.Core;
using FenraVio.Views;
using Page = FenraVio.Core.Page;

namespace FenraVio;

public partial class MainWindow
{
    /// <summary>The catalogue the console program described, or null until it has.</summary>
    Described? _described;

    /// <summary>One store for the window: every page keeps its own answers, shared ids live in
    /// the window's part.</summary>
    ValueStore _store = new();

    Section? _section;
    Page? _page;

    /// <summary>One form per page, kept while the window is open, so its lists and queries
    /// outlive a switch to another page.</summary>
    readonly Dictionary<string, Form> _forms = [];

    /// <summary>The last state read for each page that has one.</summary>
    readonly Dictionary<string, PageState> _states = [];

    bool _redrawQueued;

    partial void StartFolders(ProjectPaths paths);

    partial void WireCatalog()
    {
        Opened += async (_, _) => await Describe();
        Find<Button>("ActionReset").Click += (_, _) =>
        {
            if (_page is null) return;
            _store.Of(_page).Reset(_page.Operations().SelectMany(node => node.Fields));
            QueueRedraw();
        };
        // Lists kept for a while go stale on their own: the timer drops them and the page asks
        // again.
        var expiry = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        expiry.Tick += (_, _) =>
        {
            if (_forms.Values.Aggregate(false, (dropped, form) => form.DropExpiredLists() | dropped)) QueueRedraw();
        };
        expiry.Start();
        Closed += (_, _) =>
        {
            expiry.Stop();
            foreach (var form in _forms.Values) form.Detach();
        };
        // Lists are keyed by the folders, so a folder typed in asks them again.
        Find<TextBox>("SourceBox").LostFocus += (_, _) => QueueRedraw();
        Find<TextBox>("TargetBox").LostFocus += (_, _) => QueueRedraw();
        Lang.Follow(Find<TextBlock>("StatusText"));
        Lang.Follow(Find<TextBlock>("CardsNote"));
    }

    /// <summary>Asks the console program for its catalogue and shows it, or says why it can't.</summary>
    async Task Describe()
    {
        if (Door.Trouble is { Length: > 0 } trouble)
        {
            Note(trouble);
            return;
        }
        Say("Читаю каталог…");
        var (described, error) = await Door.Describe();
        if (described is null)
        {
            Note(Lang.F("Каталог не получен: {0}", error));
            Say("Каталог не получен.");
            return;
        }
        _described = described;
        _store = new ValueStore(described.Layout.Shared);
        Presets.Store = _store;
        foreach (var form in _forms.Values) form.Detach();
        _forms.Clear();
        StartFolders(described.Paths);
        _section = described.Layout.Sections.FirstOrDefault();
        _page = _section?.Pages.FirstOrDefault();
        Redraw();
        Say("Готово.");
        if (_page is not null) await ReadState(_page);
    }

    /// <summary>Shows the note in place of the pages.</summary>
    void Note(string text)
    {
        var note = Find<TextBlock>("CardsNote");
        note.Text = text;
        note.IsVisible = true;
        Find<Panel>("PageHost").Children.Clear();
    }

    /// <summary>Draws the catalogue again: sections, pages, the page and the service buttons,
    /// in the current language.</summary>
    void Redraw()
    {
        if (_described is not null)
        {
            ShowSections();
            ShowOperations(Find<StackPanel>("ServiceRow"), _described.Layout.Service, "small");
            ShowOperations(Find<StackPanel>("FolderTools"), _described.Layout.Folders, "tool");
            ShowPage();
        }
        Lang.Walk(this);
    }

    /// <summary>A rebuild asked for while a control is handling its own event waits for the
    /// event to finish, and several asks make one rebuild.</summary>
    void QueueRedraw()
    {
        if (_redrawQueued) return;
        _redrawQueued = true;
        Dispatcher.UIThread.Post(() =>
        {
            _redrawQueued = false;
            // A rebuild makes new controls: the field being typed in keeps the focus and its caret,
            // and the page keeps its scroll.
            var focused = FocusManager?.GetFocusedElement() as Control;
            var id = focused is null ? null : AutomationProperties.GetAutomationId(focused);
            var caret = (focused as TextBox)?.CaretIndex ?? 0;
            var host = Find<Panel>("PageHost");
            var offset = host.Children.OfType<ScrollViewer>().FirstOrDefault()?.Offset;
            ShowPage();
            Lang.Walk(host);
            Dispatcher.UIThread.Post(() =>
            {
                // The page's controls reach the visual tree through the scroll viewer's template
                // only in a layout pass; a control outside it takes no focus.
                UpdateLayout();
                if (offset is { } kept && host.Children.OfType<ScrollViewer>().FirstOrDefault() is { } scroll) scroll.Offset = kept;
                if (id is { Length: > 0 } && host.GetLogicalDescendants().OfType<Control>().FirstOrDefault(control => AutomationProperties.GetAutomationId(control) == id) is { } again)
                {
                    again.Focus();
                    if (again is TextBox box) box.CaretIndex = caret;
                }
            }, DispatcherPriority.Loaded);
        });
    }

    /// <summary>A switch button like the section buttons: its text in capitals, checked while
    /// it is the chosen one.</summary>
    static ToggleButton Plate(string text, string tip, bool on, Action chosen)
    {
        var plate = new ToggleButton
        {
            Classes = { "switch", "section" },
            HorizontalAlignment = HorizontalAlignment.Stretch,
            IsChecked = on,
            Content = new TextBlock { Text = Form.Upper(text), Classes = { "sectionname" }, HorizontalAlignment = HorizontalAlignment.Center }
        };
        if (tip.Length > 0) ToolTip.SetTip(plate, tip);
        // The chosen state comes from the catalogue, not from the toggle's own flip.
        plate.Click += (_, _) => { plate.IsChecked = true; chosen(); };
        return plate;
    }

    void ShowSections()
    {
        var row = new EvenRow { Spacing = 6 };
        foreach (var section in _described!.Layout.Sections)
            row.Children.Add(Plate(section.Name, section.Line, section == _section, async () =>
            {
                _section = section;
                _page = section.Pages.FirstOrDefault();
                ShowSections();
                ShowPage();
                Lang.Walk(this);
                if (_page is not null) await ReadState(_page);
            }));
        var host = Find<Grid>("SectionRow");
        host.Children.Clear();
        host.Children.Add(row);
    }

    /// <summary>Draws the chosen page: its page row, cards, band and action bar.</summary>
    void ShowPage()
    {
        var pageRow = Find<EvenRow>("PageRow");
        pageRow.Children.Clear();
        foreach (var page in _section?.Pages ?? [])
            pageRow.Children.Add(Plate(page.Name, page.Line, page == _page, async () =>
            {
                _page = page;
                ShowPage();
                Lang.Walk(this);
                await ReadState(page);
            }));

        var host = Find<Panel>("PageHost");
        var note = Find<TextBlock>("CardsNote");
        var bandHost = Find<ContentControl>("BandHost");
        host.Children.Clear();
        bandHost.Content = null;
        bandHost.IsVisible = false;
        Find<Border>("ActionBar").IsVisible = _page is not null;
        if (_page is null || _page.Cards.Count == 0)
        {
            note.Text = Lang.T("На этой странице нечего показать.");
            note.IsVisible = true;
            return;
        }
        note.IsVisible = false;

        var form = FormOf(_page);
        form.Forget();
        var body = new StackPanel { Spacing = 8, Margin = new Thickness(12, 10, 12, 12) };
        var bands = new StackPanel { Spacing = 6 };
        _states.TryGetValue(ValueStore.KeyOf(_page), out var state);
        if (state is { Error.Length: > 0 })
            body.Children.Add(new TextBlock { Classes = { "note", "warn" }, Text = Lang.F("Состояние не прочитано: {0}", state.Error), TextWrapping = TextWrapping.Wrap });
        var block = "";
        foreach (var card in _page.Cards)
        {
            if (card.BlockName.Length > 0 && card.BlockName != block)
                body.Children.Add(new TextBlock { Classes = { "grp" }, Text = Form.Upper(card.BlockName), Margin = new Thickness(2, 6, 0, 0) });
            block = card.BlockName;
            body.Children.Add(Card(card, form, state, bands));
        }
        if (form.Unknown.Count > 0)
            body.Children.Insert(0, new TextBlock { Classes = { "note", "warn" }, Text = Lang.F("Поля неизвестного вида не показаны: {0}", string.Join(", ", form.Unknown)), TextWrapping = TextWrapping.Wrap });
        host.Children.Add(new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, Content = body });
        if (bands.Children.Count > 0)
        {
            bandHost.Content = bands;
            bandHost.IsVisible = true;
        }
        ShowActions(_page);
    }

    /// <summary>The page's form, made once, with what it asks of the window.</summary>
    Form FormOf(Page page)
    {
        var key = ValueStore.KeyOf(page);
        if (_forms.TryGetValue(key, out var form)) return form;
        return _forms[key] = new Form(_store.Open(page), QueueRedraw)
        {
            Catalog = _described!,
            Folders = () => (Source, Target),
            // A card button runs the operation that owns the list for its one option, into the Downloads folder as its tips say.
            CardPressed = async (field, option) =>
            {
                if (page.Operations().FirstOrDefault(node => node.Fields.Any(each => each.Id == field)) is { } owner)
                    await RunNode(owner, field, option.Key, Paths.SystemDownloads);
            },
            VersionPressed = async (_, action, option, field) => await Fetch(action, option, field),
        };
    }

    /// <summary>One card: its title, About line, the pick menu, the switch's standing and the form.</summary>
    Control Card(Card card, Form form, PageState? state, StackPanel bands)
    {
        var stack = new StackPanel { Spacing = 6 };
        var head = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        if (card.Icon.Length > 0) head.Children.Add(Icons.Sign(card.Icon));
        head.Children.Add(new TextBlock { Classes = { "cardtitle" }, Text = Form.Upper(card.Name), VerticalAlignment = VerticalAlignment.Center });
        if (card.State.Length > 0 && state is not null && state.Switches.TryGetValue(card.State, out var standing))
            head.Children.Add(Standing(standing));
        stack.Children.Add(head);
        var about = Words.Pick(card.AboutRu, card.About);
        if (about.Length > 0) stack.Children.Add(new TextBlock { Classes = { "note" }, Text = about, TextWrapping = TextWrapping.Wrap });
        if (card.Kind == "pick" && card.Operations.Count > 1)
        {
            var menu = new WrapPanel { Orientation = Orientation.Horizontal };
            foreach (var node in card.Operations)
            {
                var choice = new ToggleButton { Classes = { "switch" }, Content = node.Name, IsChecked = card.FormOf == node, Margin = new Thickness(0, 0, 4, 4) };
                if (node.Tip.Length > 0) ToolTip.SetTip(choice, node.Tip);
                choice.Click += (_, _) =>
                {
                    card.Chosen = node.Id;
                    QueueRedraw();
                };
                menu.Children.Add(choice);
            }
            stack.Children.Add(menu);
        }
        if (card.FormOf is { } shown && shown.Fields.Count > 0)
        {
            stack.Children.Add(form.Build(shown, out var band));
            if (band is not null) bands.Children.Add(band);
        }
        return new Border { Classes = { "card" }, Padding = new Thickness(10, 8, 10, 10), Child = stack };
    }

    /// <summary>A switch's standing as the page state tells it: what it is, its detail, what is
    /// pending and a note.</summary>
    static Control Standing(Standing standing)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        row.Children.Add(new TextBlock { Classes = { "badge" }, Text = Form.Upper(standing.Is) });
        foreach (var (text, kind) in new[] { (standing.Detail, "note"), (standing.Pending, "warn"), (standing.Note, "note") })
            if (text.Length > 0) row.Children.Add(new TextBlock { Classes = { "note", kind }, Text = text, VerticalAlignment = VerticalAlignment.Center });
        return row;
    }

    /// <summary>The action bar: the page's name and a button per operation, own and guests.</summary>
    void ShowActions(Page page)
    {
        Find<TextBlock>("ActionTitle").Text = page.Name;
        ShowOperations(Find<WrapPanel>("ActionButtons"), page.Operations(), "tone");
    }

    /// <summary>A button per operation, in its icon and tone; a dangerous one burns.</summary>
    void ShowOperations(Panel host, IEnumerable<Node> nodes, string cssClass)
    {
        host.Children.Clear();
        foreach (var node in nodes)
        {
            var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            content.Children.Add(Icons.Sign(node.Sign));
            // A tool button beside the folder boxes is its icon alone, so the boxes keep their width;
            // its name goes into the tip.
            if (cssClass != "tool") content.Children.Add(new TextBlock { Text = node.Name, VerticalAlignment = VerticalAlignment.Center });
            var tip = cssClass == "tool" ? string.Join("\n", new[] { node.Name, node.Tip }.Where(text => text.Length > 0)) : node.Tip;
            var button = new Button { Classes = { cssClass }, Content = content, Margin = new Thickness(4, 0, 0, 0) };
            if (cssClass == "tone")
            {
                var look = Tones.Of(node.Look.Length > 0 ? node.Look : "plain");
                button.Background = look.Wash;
                button.BorderBrush = look.Rim;
                button.Foreground = look.Ink;
            }
            if (node.Dangerous) button.Classes.Add("burn");
            if (tip.Length > 0) ToolTip.SetTip(button, tip);
            // Async handlers hand a failure to the dispatcher, where Guard shows it.
            button.Click += async (_, _) => await RunNode(node);
            host.Children.Add(button);
        }
    }

    /// <summary>Reads a page's state when it has one; an error is kept and shown, not thrown.</summary>
    async Task ReadState(Page page)
    {
        if (!page.State) return;
        _states[ValueStore.KeyOf(page)] = await Door.State(page.Id);
        if (page == _page) QueueRedraw();
    }
}
