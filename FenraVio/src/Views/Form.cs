/*
 * Builds the Avalonia controls for a node's fields and keeps them in step with the shared `Values`
 * store. `Build` filters fields by their visibility conditions and draws tab fields into a
 * separate strip. It arranges the remaining fields by group into checkbox rows, full-width cells
 * and a two-column block that stacks when narrow. Each control registers a repaint callback per
 * field id, which the `Values.Changed` handler runs. An id that appears in a visibility or
 * dependency condition triggers the whole-form `rebuild` action instead, so `Forget` should clear
 * old callbacks before each new `Build`, and `Detach` unhooks the events.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using System.Globalization;
using FenraVio.Core;
using System.Text.Json;

namespace FenraVio.Views;

public sealed partial class Form
{
    private readonly Values _values;
    private readonly Action _rebuild;
    private readonly Action<string> _onChanged;
    /// <summary>
    /// Incremented by each `Forget`, so it counts how many times registered callbacks have been
    /// discarded.
    /// </summary>
    private int _build;

    /// <summary>
    /// Width in layout units below which the two-column block stacks its right column under the
    /// left one.
    /// </summary>
    private const double TwoColumnsFrom = 760;
    private const double RuledGap = 17;

    /// <summary>
    /// Repaint callbacks keyed by field id; several controls may watch the same id, and all of them
    /// run when it changes.
    /// </summary>
    private readonly Dictionary<string, List<Action>> _repaints = [];
    /// <summary>
    /// Ids whose change can alter which fields are shown, so a change to one rebuilds the form
    /// instead of repainting it.
    /// </summary>
    private readonly HashSet<string> _shaping = [];
    private readonly ListMemory _lists = new();
    private readonly HashSet<string> _asking = [];
    private readonly HashSet<string> _freshLists = [];
    /// <summary>
    /// Admits at most two holders at once.
    /// </summary>
    private readonly SemaphoreSlim _lane = new(2);
    private readonly Dictionary<string, List<string>> _carried = [];
    /// <summary>
    /// Collects "id: kind" entries for fields whose kind is not in `FieldKinds.Known`; such fields
    /// are skipped, not drawn.
    /// </summary>
    public HashSet<string> Unknown { get; } = [];
    private readonly Dictionary<string, string> _queries = [];
    private readonly Dictionary<string, string> _aiSources = [];
    private readonly List<Action> _sifters = [];
    private string _pageQuery = "";

    public bool Lazy { get; set; } = true;

    public Form(Values values, Action rebuild)
    {
        _values = values;
        _rebuild = rebuild;
        Presets.Carried += Carry;
        // The handler is kept in `_onChanged` so `Detach` can remove the exact same delegate.
        _values.Changed += _onChanged = id =>
        {
            // Checked before the repaints: a rebuild replaces every control, so repainting the old
            // ones would be wasted.
            if (_shaping.Contains(id))
            {
                _rebuild();
                return;
            }

            if (!_repaints.TryGetValue(id, out var repaints))
            {
                return;
            }

            // Iterates a snapshot so a repaint that registers or clears callbacks cannot break the
            // enumeration.
            foreach (var repaint in repaints.ToArray())
            {
                repaint();
            }
        };
    }

    /// <summary>
    /// Both events hold a reference to this form; without this call, a discarded form keeps
    /// reacting to value and preset changes.
    /// </summary>
    public void Detach()
    {
        _values.Changed -= _onChanged;
        Presets.Carried -= Carry;
    }

    /// <summary>
    /// Drops everything registered by the previous `Build`; otherwise controls that are gone would
    /// keep repainting, and stale shaping ids would keep forcing rebuilds.
    /// </summary>
    public void Forget()
    {
        _repaints.Clear();
        _shaping.Clear();
        _sifters.Clear();
        _build++;
    }

    public string PageQuery
    {
        get => _pageQuery;
        set
        {
            // Skips re-running every sifter when the query text is unchanged.
            if (_pageQuery == value)
            {
                return;
            }

            _pageQuery = value;
            foreach (var sift in _sifters.ToArray())
            {
                sift();
            }
        }
    }

    public Action? Grown { get; set; }
    public Func<(string Source, string Target)>? Folders { get; set; }
    public bool Asking => _asking.Count > 0;
    public int Asked { get; private set; }

    public void DropLists() => _lists.Clear();

    public bool DropExpiredLists() => _lists.DropExpired();

    public bool DropListsAfterRun() => _lists.DropAfterRun();

    /// <summary>
    /// Runs the repaint once right away so a new control shows the current value before any change
    /// arrives.
    /// </summary>
    private void Watch(Field field, Action repaint)
    {
        if (!_repaints.TryGetValue(field.Id, out var repaints))
        {
            _repaints[field.Id] = repaints = [];
        }

        repaints.Add(repaint);
        repaint();
    }

    internal static string Upper(string text) => text.ToUpper(CultureInfo.CurrentCulture);

    /// <summary>
    /// A field is shown only if it is not hidden, its `HiddenWhen` does not match, and its
    /// `VisibleWhen` is empty or matches.
    /// </summary>
    public bool InSight(Field field) =>
        !field.Hidden
        && !FieldKinds.Matches(field.HiddenWhen, _values.Get)
        && (field.VisibleWhen is not { Count: > 0 } || FieldKinds.Matches(field.VisibleWhen, _values.Get));

    /// <summary>
    /// A null or empty condition counts as visible.
    /// </summary>
    public bool InSight(Dictionary<string, JsonElement>? condition) =>
        condition is not { Count: > 0 } || FieldKinds.Matches(condition, _values.Get);

    public void Shapes(IEnumerable<string> ids)
    {
        foreach (var id in ids)
        {
            _shaping.Add(id);
        }
    }

    public Control Build(Node node, out Control? bands) => Build(node, node.Fields.Where(field => field.Drawn).ToList(), out bands);

    public Control Build(Node node, IReadOnlyList<Field> drawn, out Control? bands)
    {
        // Each condition key, each dependency of a dynamic field and each preset condition key is
        // marked as shaping, so changing it rebuilds the form.
        _values.Learn(node.Fields);
        foreach (var field in node.Fields)
        {
            if (field.VisibleWhen is not null)
            {
                Shapes(field.VisibleWhen.Keys);
            }

            if (field.HiddenWhen is not null)
            {
                Shapes(field.HiddenWhen.Keys);
            }

            if (field.Dynamic)
            {
                Shapes(field.DependsOn);
            }

            foreach (var preset in field.Presets)
            {
                if (preset.VisibleWhen is not null)
                {
                    Shapes(preset.VisibleWhen.Keys);
                }
            }
        }

        var panel = new StackPanel { Spacing = 8 };
        Grid.SetIsSharedSizeScope(panel, true);

        var visible = drawn
            .Where(InSight)
            .ToList();

        var tabs = visible.Where(field => field.Kind == "tabs").ToList();
        var strip = tabs.Count > 0
            ? new StackPanel { Spacing = 6 }
            : null;
        // `bands` is null when no visible tab field exists, so callers can tell there is no strip
        // to place.
        bands = strip;
        foreach (var band in tabs)
        {
            strip!.Children.Add(Band(node, band));
        }

        // `GroupBy` keeps groups in the order their first field appears, so groups follow
        // `GroupOrder` and then `Rank`.
        var groups = visible
            .Where(field => field.Kind != "tabs")
            .OrderBy(field => field.GroupOrder)
            .ThenBy(Rank)
            .GroupBy(GroupOf);

        foreach (var group in groups)
        {
            var stack = new StackPanel();
            if (group.All(field => field.FullWidth))
            {
                Grid.SetIsSharedSizeScope(stack, true);
            }
            var name = GroupName(group.Key);
            // A one-field group named like its only field loses the group heading, which would
            // otherwise repeat the field's name.
            if (group.Count() == 1
                && string.Equals(NameOf(group.First()), name, StringComparison.OrdinalIgnoreCase))
            {
                name = "";
            }

            var headed = false;
            WrapPanel? rows = null;
            var lists = new List<Field>();
            var lines = new List<Field>();

            // Emits the pending list fields as cells; each list field is flushed before the next
            // one is queued.
            void Flush()
            {
                foreach (var list in lists)
                {
                    stack.Children.Add(Cell(node, list));
                }

                lists = [];
            }

            // `heads` is offered only while nothing in the group is headed yet and the stack is
            // empty; `took` reports that column headings replaced the group heading.
            void Paragraph()
            {
                if (lines.Count == 0)
                {
                    return;
                }

                stack.Children.Add(TwoColumns(node, lines, !headed && stack.Children.Count == 0, out var took));
                headed |= took;
                lines = [];
            }

            foreach (var field in group)
            {
                if (!FieldKinds.Known.Contains(field.Kind))
                {
                    Unknown.Add($"{field.Id}: {field.Kind}");
                    continue;
                }

                if (Values.IsList(field))
                {
                    rows = null;
                    Flush();
                    lists.Add(field);
                    continue;
                }

                Paragraph();

                // Consecutive checkboxes share one horizontal wrap panel; any other field resets
                // `rows`, so later checkboxes start a new panel.
                if (field.Kind == "checkbox")
                {
                    Flush();
                    if (rows is null)
                    {
                        rows = new WrapPanel { Orientation = Orientation.Horizontal };
                        stack.Children.Add(rows);
                    }

                    rows.Children.Add(Flag(field));
                    continue;
                }

                rows = null;
                Flush();
                // Wide kinds, badge fields and full-width fields each get their own row and also
                // end the current two-column run.
                if (field.FullWidth
                    || field.Kind is "textarea" or "markdown_editor"
                        or "smb_login_cache" or "file" or "folder" or "path"
                    || field.Badges)
                {
                    stack.Children.Add(Cell(node, field));
                    continue;
                }

                lines.Add(field);
            }

            Paragraph();
            Flush();
            // A group whose every field had an unknown kind leaves an empty stack and is skipped.
            if (stack.Children.Count == 0)
            {
                continue;
            }

            // The advanced group always gets its own translated heading and a rule, with no
            // border, whatever its name or `headed`.
            if (group.Key == "advanced")
            {
                var rule = new Border { Height = 1, Margin = new(0, 2, 0, 6) };
                rule.Ink(Border.BackgroundProperty, "SepInk");
                var advanced = new StackPanel();
                advanced.Children.Add(new TextBlock { Text = Upper(Lang.T("Дополнительно")), Classes = { "grp" } });
                advanced.Children.Add(rule);
                advanced.Children.Add(stack);
                panel.Children.Add(advanced);
                continue;
            }

            if (name.Length > 0 && !headed)
            {
                stack.Children.Insert(0, new TextBlock { Text = Upper(name), Classes = { "grp" } });
            }

            // A group made only of list fields and without a name is added bare, without the
            // bordered `grp` frame.
            var onlyLists = group.All(Values.IsList);
            panel.Children.Add(
                (!onlyLists || name.Length > 0)
                    ? new Border { Classes = { "grp" }, Child = stack }
                    : stack);
        }

        return panel;
    }

    private static string GroupOf(Field field) => field.Advanced ? "advanced" : field.Group;

    /// <summary>
    /// The left column takes the first half, rounded up: 5 fields give split 3, so fields 0–2 go
    /// left and 3–4 go right. A single field gives split 1 and no right column.
    /// </summary>
    private Control TwoColumns(Node node, List<Field> fields, bool heads, out bool took)
    {
        bool Heads(Field field) =>
            field.Kind is "radio" or "select"
            && !AsDropdown(node, field)
            && field.Name.Length > 0;

        var split = fields.Count < 2 ? fields.Count : (fields.Count + 1) / 2;
        var paired = split < fields.Count;
        // Headings are taken only when the lead field of each column is a named radio or select
        // not shown as a dropdown; their names then become column headings.
        took = heads && Heads(fields[0]) && (!paired || Heads(fields[split]));

        var cells = new List<Control>();
        for (var i = 0; i < fields.Count; i++)
        {
            var field = fields[i];
            if (!took || (i != 0 && i != split))
            {
                cells.Add(Cell(node, field));
                continue;
            }

            var heading = new TextBlock { Text = Upper(field.Name), Classes = { "grp" } };
            if (field.Tip.Length > 0)
            {
                ToolTip.SetTip(heading, field.Tip);
            }

            var body = Choice(node, field);
            if (body.Classes.Contains("columned"))
            {
                heading.HorizontalAlignment = HorizontalAlignment.Center;
                heading.Margin = new(0, 0, 0, 6);
            }

            // Fields after the lead in the same column; if any has a name, the body moves into
            // column 1 of a grid whose Auto column joins the "FieldName" shared-size group, lining
            // it up with the labels below.
            var inside = i == 0
                ? fields.Skip(1).Take(split - 1)
                : fields.Skip(split + 1);
            if (inside.Any(other => other.Name.Length > 0))
            {
                var aside = new Grid { ColumnDefinitions = new("Auto,*") };
                aside.ColumnDefinitions[0].SharedSizeGroup = "FieldName";
                Grid.SetColumn(body, 1);
                aside.Children.Add(body);
                body = aside;
            }

            body.Margin = new(0, 0, 0, 2);
            cells.Add(new StackPanel { Children = { heading, body } });
        }

        StackPanel left = new()
        {
            Children = { }
        };

        // `cells` holds one entry per field, so this case is the single-field paragraph, drawn
        // without a divider.
        if (cells.Count < 2)
        {
            foreach (var row in cells)
            {
                left.Children.Add(row);
            }

            return left;
        }

        StackPanel right = new()
        {
            Children = { }
        };

        for (var i = 0; i < cells.Count; i++)
        {
            (i < split ? left : right).Children.Add(cells[i]);
        }

        var divider = new Border
        {
            Width = 1,
            Margin = new(0, 1, 0, 5),
            HorizontalAlignment = HorizontalAlignment.Center
        }.Ink(Border.BackgroundProperty, "SepInk");

        var page = new Grid { ColumnDefinitions = new("*,21,*"), RowDefinitions = new("Auto,Auto") };
        Grid.SetColumn(divider, 1);
        page.Children.Add(left);
        page.Children.Add(divider);
        page.Children.Add(right);
        bool? wasStacked = null;
        // A width of 0 is treated as wide. `wasStacked` skips re-placing children when a resize
        // does not cross the threshold.
        void Lay(double width)
        {
            var stacked = width > 0 && width < TwoColumnsFrom;
            if (stacked == wasStacked)
            {
                return;
            }

            wasStacked = stacked;
            divider.IsVisible = !stacked;
            Grid.SetColumn(right, stacked ? 0 : 2);
            Grid.SetRow(left, 0);
            Grid.SetRow(right, stacked ? 1 : 0);
        }
        // Called with the threshold itself, which is not below it, so the block starts as two
        // columns.
        Lay(TwoColumnsFrom);
        page.SizeChanged += (_, args) => Lay(args.NewSize.Width);
        return page;
    }

    /// <summary>
    /// Places visible cards row by row: 5 cards in 2 columns need 3 rows, and card 3 lands at
    /// column 1, row 1. Hidden cards are parked at 0,0, and definitions are rebuilt only when their
    /// counts change.
    /// </summary>
    private static void Lay(Grid grid, int columns)
    {
        columns = Math.Max(1, columns);
        var cards = grid.Children.Where(card => card.IsVisible).ToList();
        var rows = Math.Max(1, (cards.Count + columns - 1) / columns);
        foreach (var card in grid.Children)
        {
            if (!card.IsVisible)
            {
                Grid.SetColumn(card, 0);
                Grid.SetRow(card, 0);
            }
        }

        if (grid.ColumnDefinitions.Count != columns)
        {
            grid.ColumnDefinitions.Clear();
            for (var i = 0; i < columns; i++)
            {
                grid.ColumnDefinitions.Add(new(GridLength.Star));
            }
        }

        if (grid.RowDefinitions.Count != rows)
        {
            grid.RowDefinitions.Clear();
            for (var i = 0; i < rows; i++)
            {
                grid.RowDefinitions.Add(new(GridLength.Auto));
            }
        }

        for (var i = 0; i < cards.Count; i++)
        {
            Grid.SetColumn(cards[i], i % columns);
            Grid.SetRow(cards[i], i / columns);
        }
    }

    /// <summary>
    /// One toggle per non-header option, each in a star column with 6-unit gap columns only between
    /// buttons.
    /// </summary>
    private Control Band(Node node, Field field)
    {
        var grid = new Grid();
        var options = OptionsOf(node, field).Rows;
        var buttons = new List<(ToggleButton Plate, string Value)>();
        foreach (var option in options.Where(option => !option.Header))
        {
            var button = new ToggleButton
            {
                Classes = { "switch", "section" },
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Content = new TextBlock
                {
                    Text = Upper(option.Name),
                    Classes = { "sectionname" },
                    HorizontalAlignment = HorizontalAlignment.Center
                }
            };

            AutomationProperties.SetAutomationId(button, $"field_{field.Id}_{option.Key}");
            // An option's own tip is shown under its name; otherwise the field's tip is used.
            var tip = option.Tip.Length > 0 ? option.Name + "\n" + option.Tip : field.Tip;
            if (tip.Length > 0)
            {
                ToolTip.SetTip(button, tip);
            }

            var value = option.Key;
            button.Click += (_, _) =>
            {
                _values.Set(field, value);
                // Re-reads the stored value instead of assuming the click took effect.
                button.IsChecked = _values.Get(field) == value;
            };
            if (grid.ColumnDefinitions.Count > 0)
            {
                grid.ColumnDefinitions.Add(new(new GridLength(6)));
            }

            grid.ColumnDefinitions.Add(new(GridLength.Star));
            Grid.SetColumn(button, grid.ColumnDefinitions.Count - 1);
            grid.Children.Add(button);
            buttons.Add((button, value));
        }

        // On each change, only the button whose key equals the current value stays checked; none
        // is checked if nothing matches.
        Watch(field, () =>
        {
            var value = _values.Get(field);
            foreach (var (plate, key) in buttons)
            {
                plate.IsChecked = key == value;
            }
        });

        return grid;
    }

    /// <summary>
    /// A field without a name falls back to its group's display name.
    /// </summary>
    public static string NameOf(Field field) => field.Name.Length > 0 ? field.Name : GroupName(field.Group);
}
