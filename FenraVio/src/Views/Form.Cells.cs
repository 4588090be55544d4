/*
 * Builds the editor control for each form field and places it beside or under its label. Cell
 * picks an editor from the field's Kind, then wraps it in a two-column grid whose label column
 * shares the "FieldName" size group, or, when the editor is a "columned" grid, puts an uppercase
 * heading above it. Choice turns a field's options into toggle buttons, split into separated
 * columns when the options name several groups; a click writes the option key to _values, and the
 * Watch callback re-syncs every button to the stored value. The static helpers order field blocks
 * and dropdown options.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Converters;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using FenraVio.Core;
using Shapes = Avalonia.Controls.Shapes;

namespace FenraVio.Views;

public sealed partial class Form
{
    /// <summary>
    /// Known group keys map to translated headings, and a few map to an empty heading. Any other
    /// key gets its first letter uppercased and underscores turned into spaces, so "disk_tools"
    /// becomes "Disk_tools" and then "Disk tools". The "" case comes before the fallback, so
    /// group[0] is never read on an empty key.
    /// </summary>
    private static string GroupName(string group) => group switch
    {
        "source" => Lang.T("Источник"),
        "distro" => Lang.T("Дистрибутив"),
        "device" => Lang.T("Устройство"),
        "action" => Lang.T("Что сделать"),
        "backup" => Lang.T("Резервные копии"),
        "apps" => Lang.T("Приложения"),
        "account" => Lang.T("Учётка"),
        "network" => Lang.T("Сеть"),
        "options" => Lang.T("Опции"),
        "encoding" => Lang.T("Кодирование"),
        "format" => Lang.T("Формат"),
        "output" => Lang.T("Результат"),
        "target" => Lang.T("Назначение"),
        "packages" => Lang.T("Пакеты"),
        "security" => Lang.T("Безопасность"),
        "browsers" => Lang.T("Браузеры"),
        "versions" => Lang.T("Версии"),
        "advanced" => Lang.T("Дополнительно"),
        "parameters" => "",
        "now" => "",
        "" => "",
        "profile" or "preset" => Lang.T("Профиль"),
        "run" => Lang.T("Запуск"),
        "ai_bundle" => Lang.T("Содержимое бэкапа"),
        "ai_sources" => Lang.T("Локальные источники"),
        "ai_data" => Lang.T("Остальные данные"),
        "ai_filters" => Lang.T("Фильтры чатов"),
        _ => char.ToUpperInvariant(group[0]) + group[1..].Replace('_', ' '),
    };

    private Control Cell(Node node, Field field)
    {
        // The checkboxes/multiselect arm always matches, because its "is var" pattern only binds
        // the tuple from OptionsOf. Any unlisted kind becomes a badge row when field.Badges is
        // set, otherwise a one-line text box.
        var content = field.Kind switch
        {
            "radio" or "tabs" or "select" => AsDropdown(node, field) ? Dropdown(node, field) : Choice(node, field),
            "checkboxes" or "multiselect" when OptionsOf(node, field) is var (rows, note) => Ticks(node, field, rows, note, 3),
            "number" => NumberBox(field),
            "textarea" or "markdown_editor" => TextBox(field, field.Rows > 0 ? field.Rows : 5),
            "profile_buttons" => Sets(node, field),
            "toggle_buttons" => GroupButtons(field),
            "password" => Secret(field),
            "path" or "file" or "folder" => PathBox(field),
            "smb_login_cache" => Smb(node, field),
            _ => field.Badges ? BadgeRow(node, field) : TextBox(field, 1),
        };
        // A field with no name gets no label, and the bare editor is returned.
        if (field.Name.Length == 0)
        {
            return content;
        }

        // Поле в колонках держит заголовок над собой, остальные — слева.
        if (content.Classes.Contains("columned"))
        {
            // A columned editor is wide, so its name sits centred above it instead of taking the
            // left column.
            var over = new TextBlock { Classes = { "grp" }, Text = Upper(field.Name), HorizontalAlignment = HorizontalAlignment.Center, Margin = new(0, 0, 0, 6) };
            if (field.Tip.Length > 0)
            {
                ToolTip.SetTip(over, field.Tip);
            }
            var stacked = new StackPanel { Margin = new(0, 0, 0, 2) };
            stacked.Children.Add(over);
            stacked.Children.Add(content);
            return stacked;
        }
        // With a shared size group, label columns in one shared-size scope take a common width, so
        // editors line up across rows. MaxWidth 210 makes long names wrap instead of widening that
        // column.
        var place = new Grid { ColumnDefinitions = new("Auto,*"), Margin = new(0, 0, 0, 2) };
        place.ColumnDefinitions[0].SharedSizeGroup = "FieldName";
        var name = new TextBlock { Classes = { "fieldname" }, Text = field.Name, Margin = new(1, 0, 14, 4), VerticalAlignment = VerticalAlignment.Center, MaxWidth = 210, TextWrapping = TextWrapping.Wrap };
        if (field.Tip.Length > 0)
        {
            ToolTip.SetTip(name, field.Tip);
        }
        place.Children.Add(name);
        // The label stays in column 0 by default. Only the editor needs an explicit column.
        Grid.SetColumn(content, 1);
        place.Children.Add(content);
        return place;
    }

    /// <summary>
    /// The star and the whitespace around it collapse to one space, then the result is trimmed.
    /// "Fast ★ mode" gives (true, "Fast mode"), and "Fast ★" gives (true, "Fast").
    /// </summary>
    private static (bool Star, string Text) Starred(string name)
    {
        return name.Contains('★')
            ? (true, Regex.Replace(name, @"\s*★\s*", " ").Trim())
            : (false, name);
    }

    /// <summary>
    /// The same brush is used for both outline and fill, so the icon is drawn solid in one colour.
    /// </summary>
    private static Shapes.Path Star(IBrush ink)
    {
        var star = Icons.Sign("star");
        star.Stroke = ink;
        star.Fill = ink;
        return star;
    }

    private static Border TickBox()
    {
        return new Border { Classes = { "tickbox" }, Child = new Shapes.Path { Classes = { "tick" }, Data = Tick } };
    }

    private static Control Faced(string text)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7 };
        panel.Children.Add(TickBox());
        panel.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
        return panel;
    }

    /// <summary>
    /// The value is stored as the string "true" or "false". The Watch callback sets IsChecked back
    /// from _values whenever the field changes elsewhere.
    /// </summary>
    private ToggleButton Flag(Field field)
    {
        var flag = new ToggleButton { Classes = { "switch" }, Content = Faced(field.Name), Margin = new(0, 0, 6, 6) };
        AutomationProperties.SetAutomationId(flag, "field_" + field.Id);
        if (field.Tip.Length > 0)
        {
            ToolTip.SetTip(flag, field.Tip);
        }
        // IsChecked is nullable, and an indeterminate state is stored as "false".
        flag.Click += (_, _) => _values.Set(field, flag.IsChecked == true ? "true" : "false");
        Watch(field, () => flag.IsChecked = _values.IsOn(field));
        return flag;
    }

    private Control Choice(Node node, Field field)
    {
        var row = new WrapPanel { Orientation = Orientation.Horizontal };
        var (options, note) = OptionsOf(node, field);
        // When OptionsOf returns a note instead of usable options, only that note is shown.
        if (note != null)
        {
            row.Children.Add(note);
            return row;
        }
        var shown = options.Where(option => !option.Header).ToList();
        // A dynamic field whose visible options all have empty keys has nothing to pick yet. The
        // last option's name is shown as a note next to a refresh control.
        if (field.Dynamic && shown.Count > 0 && shown.All(option => option.Key.Length == 0))
        {
            row.Children.Add(new TextBlock
            {
                Classes = { "note" }, Text = shown[^1].Name, TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center, Margin = new(0, 0, 10, 4)
            });
            row.Children.Add(Refresh(node, field));
            return row;
        }

        // Группы — в колонки с разделителем и подписью.
        var groups = shown.Select(option => option.GroupName).Distinct().ToList();
        // Columns are used only when there are at least two distinct groups and none of them is
        // unnamed. Groups {"A","B"} give columns, but {"A",""} keeps the flat wrap row.
        var columned = groups.Count > 1 && groups.All(group => group.Length > 0);
        var cells = new Dictionary<string, StackPanel>();
        Control host = row;
        if (columned)
        {
            var grid = new Grid { Classes = { "columned" } };
            for (var i = 0; i < groups.Count; i++)
            {
                if (i > 0)
                {
                    // Group i goes in column 2i and a 21-pixel separator column sits at 2i-1.
                    // Three groups give five columns, with groups at 0, 2 and 4 and separators at
                    // 1 and 3.
                    grid.ColumnDefinitions.Add(new ColumnDefinition(21, GridUnitType.Pixel));
                    var cut = new Border
                    {
                        Width = 1,
                        Margin = new(0, 1, 0, 5),
                        HorizontalAlignment = HorizontalAlignment.Center
                    }.Ink(Border.BackgroundProperty, "SepInk");
                    Grid.SetColumn(cut, i * 2 - 1);
                    grid.Children.Add(cut);
                }
                grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
                var cell = new StackPanel();
                cell.Children.Add(new TextBlock
                {
                    Classes = { "grp" }, Text = Upper(groups[i]), HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new(0, 0, 0, 5)
                });
                Grid.SetColumn(cell, i * 2);
                grid.Children.Add(cell);
                cells[groups[i]] = cell;
            }
            host = grid;
        }

        var buttons = new List<(ToggleButton, string)>();
        foreach (var option in shown)
        {
            // Каждый вариант — переключатель.
            var button = new ToggleButton
            {
                Classes = { "switch" }, Content = option.Name, Margin = new(0, 0, 4, 4)
            };
            // Inside a column, buttons stretch to its width, wrap their text and size their height
            // to the content.
            if (columned)
            {
                button.HorizontalAlignment = HorizontalAlignment.Stretch;
                button.HorizontalContentAlignment = HorizontalAlignment.Stretch;
                button.Margin = new(0, 0, 0, 4);
                button.Height = double.NaN;
                button.Padding = new(8, 3);
                button.Content = new TextBlock { Text = option.Name, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Stretch };
            }
            // The automation id joins the field id and the option key, so every option button can
            // be found on its own.
            AutomationProperties.SetAutomationId(button, "field_" + field.Id + "_" + option.Key);

            // Каждый вариант может нести свой оттенок — он идёт в Foreground кнопки.
            if (option.Accent.Length > 0 && Color.TryParse(option.Accent, out var ink))
            {
                button.Foreground = new SolidColorBrush(ink);
            }

            // Classes.Set also removes "burn" when the tone is not one of the listed values.
            button.Classes.Set("burn", option.Tone is "danger" or "destructive" or "strong" or "burn");
            var tip = option.Tip.Length > 0 ? option.Tip : field.Tip;
            if (tip.Length > 0)
            {
                ToolTip.SetTip(button, tip);
            }
            var key = option.Key;
            // After the value is stored, the button's state is reread from _values instead of
            // being left to the toggle. Clicking the option that is already selected therefore
            // leaves it checked.
            button.Click += (_, _) => { _values.Set(field, key); button.IsChecked = _values.Get(field) == key; };
            buttons.Add((button, key));
            // Every option's group is a key in cells, because the columns were built from the same
            // shown list.
            Panel parent = columned ? cells[option.GroupName] : row;
            parent.Children.Add(button);
        }

        // Every button is checked exactly when its key equals the stored value. If no key matches,
        // none is checked, and duplicate keys would all be checked.
        Watch(field, () =>
        {
            var current = _values.Get(field);
            foreach (var (button, key) in buttons)
            {
                button.IsChecked = key == current;
            }
        });
        return host;
    }

    // Блоки по заданному порядку; неизвестные — в конец.
    public static List<T> InOrder<T>(IEnumerable<T> blocks, IReadOnlyList<string> order) where T : IGrouping<string, Field>
    {
        // With an empty order list, the blocks keep their incoming order.
        var list = blocks.ToList();
        if (order.Count == 0)
        {
            return list;
        }
        // Each block sorts by the index of its key in order, and unknown keys get int.MaxValue.
        // OrderBy is stable, so with order ["b","a"] the blocks a, c, b become b, a, c.
        return list.OrderBy(block =>
        {
            for (var index = 0; index < order.Count; index++)
            {
                if (order[index] == block.Key)
                {
                    return index;
                }
            }
            return int.MaxValue;
        }).ToList();
    }

    // Сверху — вариант без ключа, за ним закреплённые, потом остальные;
    // заголовки и ключи с "__" в список не попадают.
    public static List<Option> DropdownOrder(IEnumerable<Option> options)
    {
        var all = options.Where(option => !option.Header && !option.Key.StartsWith("__", StringComparison.Ordinal)).ToList();
        // Each of the three passes keeps the original relative order. For input x(pinned), "", y
        // the result is "", x, y.
        return all.Where(option => option.Key.Length == 0).Concat(all.Where(option => option.Key.Length > 0 && option.Pinned)).Concat(all.Where(option => option.Key.Length > 0 && !option.Pinned)).ToList();
    }
}
