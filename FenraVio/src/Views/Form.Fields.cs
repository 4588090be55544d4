using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using FenraVio.Core;

namespace FenraVio.Views;

/// <summary>
/// The controls of the plain field kinds: numbers, texts, secrets, paths, SMB logins, badges,
/// the buttons that tick groups, and the tools of the dynamic lists.
/// </summary>
public sealed partial class Form
{
    /// <summary>The card font size at which tick cards count as small.</summary>
    private const double CardSmallLimit = 11.5;

    private Described _catalog = new();

    /// <summary>The whole catalogue: a preset's switch looks up its operations here. The window sets it.</summary>
    public Described Catalog
    {
        get => _catalog;
        set => _catalog = value;
    }

    /// <summary>A radio, select or tabs field with a view of "dropdown" or more than 12 choices
    /// is drawn as the searchable dropdown; a dynamic field counts the list it was given.</summary>
    private bool AsDropdown(Node node, Field field)
    {
        var options = field.Dynamic && _lists.TryGet(ListKey(node, field), out var got) ? got.Rows : field.Options;
        return field.View == "dropdown" || Real(options).Count > 12;
    }

    private Control NumberBox(Field field)
    {
        var box = new NumericUpDown
        {
            Minimum = field.Min is { } min ? (decimal)min : decimal.MinValue,
            Maximum = field.Max is { } max ? (decimal)max : decimal.MaxValue,
            Increment = (decimal)(field.Step ?? 1),
            HorizontalAlignment = HorizontalAlignment.Left,
            MinWidth = 140,
            Margin = new Thickness(0, 0, 0, 4),
            PlaceholderText = field.Prompt,
        };
        AutomationProperties.SetAutomationId(box, "field_" + field.Id);
        if (field.Tip.Length > 0)
        {
            ToolTip.SetTip(box, field.Tip);
        }

        // Written the way the catalogue writes numbers, so a value equal to the default reads as
        // unchanged.
        box.ValueChanged += (_, args) => _values.Set(field, args.NewValue is { } number
            ? ((double)number).ToString("0.############", CultureInfo.InvariantCulture)
            : "");
        Watch(field, () => box.Value = decimal.TryParse(_values.Get(field), NumberStyles.Float, CultureInfo.InvariantCulture, out var number)
            ? number
            : null);
        return box;
    }

    /// <summary>A text box writing the field as it is typed; more than one row takes line breaks
    /// and wraps.</summary>
    private TextBox TextBox(Field field, int rows)
    {
        var box = new TextBox
        {
            Classes = { "masks" },
            PlaceholderText = field.Prompt,
            AcceptsReturn = rows > 1,
            TextWrapping = rows > 1 ? TextWrapping.Wrap : TextWrapping.NoWrap,
            MinLines = rows,
            MaxLines = rows > 1 ? rows : 1,
            Margin = new Thickness(0, 0, 0, 4),
        };
        if (rows == 1)
        {
            PixelGrid.Field(box);
        }

        AutomationProperties.SetAutomationId(box, "field_" + field.Id);
        if (field.Tip.Length > 0)
        {
            ToolTip.SetTip(box, field.Tip);
        }

        box.TextChanged += (_, _) => _values.Set(field, box.Text ?? "");
        // Only a value that differs is put back, so the caret stays where the user types.
        Watch(field, () =>
        {
            var value = _values.Get(field);
            if (box.Text != value)
            {
                box.Text = value;
            }
        });
        return box;
    }

    private Control Secret(Field field)
    {
        var box = TextBox(field, 1);
        box.PasswordChar = '•';
        return box;
    }

    /// <summary>A path typed or chosen with the browse button: a folder picker for folders, a
    /// file picker (filtered by the field's extensions) for files, and for a path a file picker
    /// when it names extensions, else a folder picker.</summary>
    private Control PathBox(Field field)
    {
        var box = TextBox(field, 1);
        var folders = field.Kind == "folder" || (field.Kind == "path" && field.Extensions.Count == 0);
        var browse = new Button { Classes = { "tool" }, Content = Icons.Sign(folders ? "folder-open" : "file"), Margin = new Thickness(6, 0, 0, 4), VerticalAlignment = VerticalAlignment.Top };
        ToolTip.SetTip(browse, Lang.T(folders ? "Выбрать папку" : "Выбрать файл"));
        AutomationProperties.SetAutomationId(browse, "browse_" + field.Id);
        browse.Click += async (_, _) =>
        {
            if (TopLevel.GetTopLevel(box)?.StorageProvider is not { } storage)
            {
                return;
            }

            IStorageItem? chosen;
            if (folders)
            {
                chosen = (await storage.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = NameOf(field) })).FirstOrDefault();
            }
            else
            {
                var patterns = field.Extensions.Select(extension => "*." + extension.TrimStart('*', '.')).ToList();
                chosen = (await storage.OpenFilePickerAsync(new FilePickerOpenOptions
                {
                    Title = NameOf(field),
                    FileTypeFilter = patterns.Count > 0 ? [new FilePickerFileType(string.Join(", ", patterns)) { Patterns = patterns }] : null,
                })).FirstOrDefault();
            }

            if (chosen?.TryGetLocalPath() is { } path)
            {
                _values.Set(field, path);
            }
        };
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        Grid.SetColumn(browse, 1);
        row.Children.Add(box);
        row.Children.Add(browse);
        return row;
    }

    /// <summary>Counts the asks for the SMB list, so only the latest one lands.</summary>
    private int _smbAsked;

    /// <summary>
    /// The SMB logins the console program keeps: choosing one stores its record; a computer and
    /// user typed in are stored as a manual entry, and can be saved. The chosen record can be
    /// forgotten and all of them cleared; the list is read again after each.
    /// </summary>
    private Control Smb(Node node, Field field)
    {
        const string listKey = "smb";
        var records = new WrapPanel { Orientation = Orientation.Horizontal };
        var note = new TextBlock { Classes = { "note", "warn" }, TextWrapping = TextWrapping.Wrap, IsVisible = false, Margin = new Thickness(0, 0, 0, 4) };
        var computer = new TextBox { Classes = { "masks" }, PlaceholderText = Lang.T("компьютер"), Margin = new Thickness(0, 0, 6, 0) };
        var user = new TextBox { Classes = { "masks" }, PlaceholderText = Lang.T("пользователь"), Margin = new Thickness(0, 0, 6, 0) };
        PixelGrid.Field(computer);
        PixelGrid.Field(user);
        AutomationProperties.SetAutomationId(computer, "smb_computer_" + field.Id);
        AutomationProperties.SetAutomationId(user, "smb_user_" + field.Id);
        var save = new Button { Classes = { "small" }, Content = Lang.T("СОХРАНИТЬ"), VerticalAlignment = VerticalAlignment.Center };
        var forget = new Button { Classes = { "small" }, Content = Lang.T("ЗАБЫТЬ"), Margin = new Thickness(4, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        var clear = new Button { Classes = { "small", "burn" }, Content = Lang.T("ОЧИСТИТЬ ВСЁ"), Margin = new Thickness(4, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        ToolTip.SetTip(save, Lang.T("Запомнить набранные компьютер и пользователя."));
        ToolTip.SetTip(forget, Lang.T("Забыть выбранное подключение."));
        ToolTip.SetTip(clear, Lang.T("Забыть все сохранённые подключения."));
        AutomationProperties.SetAutomationId(save, "smb_save_" + field.Id);
        AutomationProperties.SetAutomationId(forget, "smb_forget_" + field.Id);
        AutomationProperties.SetAutomationId(clear, "smb_clear_" + field.Id);

        // A part of the stored JSON: a record's id, or a manual entry's computer and user.
        string Part(string name)
        {
            try
            {
                return JsonNode.Parse(_values.Get(field)) is JsonObject stored && stored[name] is JsonValue value ? value.ToString() : "";
            }
            catch (JsonException)
            {
                return "";
            }
        }

        var buttons = new List<(ToggleButton Button, string Id)>();
        void Paint()
        {
            var chosen = Part("id");
            foreach (var (button, id) in buttons)
            {
                button.IsChecked = id.Length > 0 && id == chosen;
            }

            // The boxes show a manual entry only; a chosen record empties them.
            if (computer.Text != Part("computer_manual")) computer.Text = Part("computer_manual");
            if (user.Text != Part("user_manual")) user.Text = Part("user_manual");
            forget.IsEnabled = chosen.Length > 0;
        }

        void Show(List<Option> got, string trouble)
        {
            records.Children.Clear();
            buttons.Clear();
            foreach (var record in got)
            {
                var button = new ToggleButton { Classes = { "switch" }, Content = record.Name, Margin = new Thickness(0, 0, 4, 4) };
                AutomationProperties.SetAutomationId(button, "smb_" + field.Id + "_" + record.Key);
                var json = record.Key;
                button.Click += (_, _) => _values.Set(field, json);
                records.Children.Add(button);
                buttons.Add((button, record.Value.ValueKind == JsonValueKind.Object && record.Value.TryGetProperty("id", out var id) ? FieldKinds.Text(id) : ""));
            }

            if (got.Count == 0 && trouble.Length == 0)
            {
                records.Children.Add(new TextBlock { Classes = { "note" }, Text = Lang.T("сохранённых подключений нет"), Margin = new Thickness(0, 0, 0, 4) });
            }

            note.Text = trouble;
            note.IsVisible = trouble.Length > 0;
            Paint();
        }

        // The list is kept with the form's lists, so a rebuild shows it without asking again.
        async Task Ask(string verb, string value)
        {
            var mine = ++_smbAsked;
            var trouble = "";
            if (verb != "list")
            {
                (_, trouble) = await Door.Smb(verb, value);
            }

            var (got, error) = await Door.Smb("list");
            // An earlier ask, of this control or of one built before it, that ends after a later one
            // would bring back the list as it was.
            if (mine != _smbAsked) return;
            _lists.Put(listKey, got, trouble.Length > 0 ? trouble : error, 0);
            // A page built anew meanwhile shows the kept list only when it is built again.
            if (TopLevel.GetTopLevel(records) is null) _rebuild();
            else Show(got, trouble.Length > 0 ? trouble : error);
        }

        // The boxes report their text after the fact, so what Paint put in them reads as
        // nothing typed.
        void Typed()
        {
            if ((computer.Text ?? "") == Part("computer_manual") && (user.Text ?? "") == Part("user_manual")) return;
            var typed = new JsonObject { ["computer_manual"] = computer.Text?.Trim() ?? "", ["user_manual"] = user.Text?.Trim() ?? "" };
            _values.Set(field, computer.Text?.Trim().Length > 0 || user.Text?.Trim().Length > 0 ? typed.ToJsonString() : "");
        }

        computer.TextChanged += (_, _) => Typed();
        user.TextChanged += (_, _) => Typed();
        save.Click += async (_, _) =>
        {
            var typed = new JsonObject { ["computer"] = computer.Text?.Trim() ?? "", ["user"] = user.Text?.Trim() ?? "" };
            await Ask("save", typed.ToJsonString());
        };
        forget.Click += async (_, _) =>
        {
            var id = Part("id");
            _values.Set(field, "");
            await Ask("forget", id);
        };
        clear.Click += async (_, _) =>
        {
            if (Part("id").Length > 0) _values.Set(field, "");
            await Ask("clear", "");
        };

        Watch(field, Paint);
        if (_lists.TryGet(listKey, out var known))
        {
            Show(known.Rows, known.Message);
        }
        else
        {
            records.Children.Add(new TextBlock { Classes = { "note" }, Text = Lang.T("читаю список…"), Margin = new Thickness(0, 0, 0, 4) });
            _ = Ask("list", "");
        }

        var typing = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*,Auto,Auto,Auto"), Margin = new Thickness(0, 2, 0, 4) };
        Grid.SetColumn(user, 1);
        Grid.SetColumn(save, 2);
        Grid.SetColumn(forget, 3);
        Grid.SetColumn(clear, 4);
        typing.Children.Add(computer);
        typing.Children.Add(user);
        typing.Children.Add(save);
        typing.Children.Add(forget);
        typing.Children.Add(clear);
        return new StackPanel { Children = { records, typing, note } };
    }

    /// <summary>The options as small badges in their tones; nothing to edit.</summary>
    private Control BadgeRow(Node node, Field field)
    {
        var row = new WrapPanel { Orientation = Orientation.Horizontal };
        var (options, note) = OptionsOf(node, field);
        if (note is not null)
        {
            row.Children.Add(note);
            return row;
        }

        foreach (var option in Real(options))
        {
            var badge = new TextBlock { Classes = { "badge" }, Text = option.Name, Margin = new Thickness(0, 0, 6, 4) };
            if (option.Tone.Length > 0)
            {
                badge.Foreground = Tones.Of(option.Tone).Ink;
            }

            if (option.Tip.Length > 0)
            {
                ToolTip.SetTip(badge, option.Tip);
            }

            row.Children.Add(badge);
        }

        return row;
    }

    /// <summary>
    /// One button per option of a toggle_buttons field: it ticks the option's apps in the target
    /// list all at once, or unticks them when all are ticked already, and shows checked while
    /// they all are.
    /// </summary>
    private Control GroupButtons(Field field)
    {
        var row = new WrapPanel { Orientation = Orientation.Horizontal };
        if (_values.Find(field.Target) is not { } target)
        {
            return row;
        }

        var buttons = new List<(ToggleButton Button, List<string> Apps)>();
        foreach (var option in Real(field.Options))
        {
            var button = new ToggleButton { Classes = { "switch" }, Content = option.Name, Margin = new Thickness(0, 0, 4, 4) };
            AutomationProperties.SetAutomationId(button, "field_" + field.Id + "_" + option.Key);
            var tip = option.Tip.Length > 0 ? option.Tip : field.Tip;
            if (tip.Length > 0)
            {
                ToolTip.SetTip(button, tip);
            }

            var apps = option.Apps;
            button.Click += (_, _) =>
            {
                var picked = _values.Get(target).Split(Values.ListSeparator, StringSplitOptions.RemoveEmptyEntries).ToList();
                var all = apps.All(picked.Contains);
                picked = all ? picked.Except(apps).ToList() : picked.Union(apps).ToList();
                _values.Set(target, string.Join(Values.ListSeparator, picked));
            };
            buttons.Add((button, apps));
            row.Children.Add(button);
        }

        Watch(target, () =>
        {
            var picked = _values.Picked(target);
            foreach (var (button, apps) in buttons)
            {
                button.IsChecked = apps.Count > 0 && apps.All(picked.Contains);
            }
        });
        return row;
    }

    /// <summary>Asks the dynamic list again, past the console program's cache.</summary>
    private Button Refresh(Node node, Field field)
    {
        var button = new Button { Classes = { "tool" }, Content = Icons.Sign("refresh-cw"), VerticalAlignment = VerticalAlignment.Center };
        ToolTip.SetTip(button, Lang.T("Прочитать список заново"));
        AutomationProperties.SetAutomationId(button, "refresh_" + field.Id);
        button.Click += (_, _) =>
        {
            var key = ListKey(node, field);
            _freshLists.Add(key);
            _lists.Remove(key);
            _rebuild();
        };
        return button;
    }

    /// <summary>Puts a header row before each new group of options (group_blocks).</summary>
    private static List<Option> Headed(List<Option> options)
    {
        var headed = new List<Option>();
        var group = "";
        foreach (var option in options)
        {
            if (!option.Header && option.Group.Length > 0 && option.Group != group)
            {
                headed.Add(new Option { Header = true, Label = option.Group, LabelRu = option.GroupRu });
            }

            group = option.Header ? "" : option.Group;
            headed.Add(option);
        }

        return headed;
    }

    /// <summary>A dynamic list is kept per operation, field, the values it depends on and the folders.</summary>
    private string ListKey(Node node, Field field)
    {
        var (source, target) = Folders?.Invoke() ?? ("", "");
        return string.Join('\u001f', new[] { node.Id, field.Id }
            .Concat(field.DependsOn.Select(id => id + "=" + _values.Get(id)))
            .Append(source)
            .Append(target));
    }

    /// <summary>Takes a preset's pick on a dynamic list of this form's page: lands it on the list
    /// kept now, or keeps it until the list arrives (Offer).</summary>
    private void Carry(Values values, Node node, Field field, List<string> wanted)
    {
        if (values != _values)
        {
            return;
        }

        if (_lists.TryGet(ListKey(node, field), out var got) && got.Message.Length == 0)
        {
            Presets.Land(_values, field, wanted, got.Rows);
            return;
        }

        _carried[field.Id] = wanted;
    }
}
