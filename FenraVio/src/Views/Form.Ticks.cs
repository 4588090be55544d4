/*
 * Builds two kinds of field UI: a block of tickable option cards, and a row of preset buttons.
 * Ticks builds a bordered block with a header and, unless a note, an empty list or an all-note
 * list ends it early, one toggle card per non-header option. The cards are laid out in grids;
 * header options open groups that are spread into one wide stack or two side-by-side stacks. Its
 * local functions share the closure state. The SizeChanged handler picks a column count and calls
 * Arrange, Sift hides cards that fail the page or field query and then re-arranges, and Changed,
 * Write, Load and Count keep the ticks in step with the value store through Watch. Sets builds one
 * button per preset that does something and is in sight; presets with state become toggles that
 * follow their watched fields.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using FenraVio.Core;
using System;
using System.Collections.Generic;
using System.Linq;

namespace FenraVio.Views;

public sealed partial class Form
{
    /// <summary>
    /// Stops early in three cases. A supplied note replaces the list. A list with no real options
    /// shows a placeholder. A list whose real options all have empty keys becomes plain note text
    /// with no cards.
    /// </summary>
    private Control Ticks(Node node, Field field, List<Option> options, Control note, int perRow)
    {
        var block = new Border { Classes = { "block", "ticks" } };
        // The chats display changes the layout: the list sits in a scroll viewer capped at 420,
        // the rows split one per column, the groups can pair at widths of 1500 and up, the search
        // row moves below the header, and the select buttons always appear.
        var chats = field.Display == "ai_chats";
        var body = new StackPanel();
        var caption = new TextBlock { Classes = { "blockname" }, Text = field.Name, TextWrapping = TextWrapping.Wrap };
        if (field.Tip.Length > 0) ToolTip.SetTip(caption, field.Tip);
        var header = new WrapPanel
        {
            Orientation = Orientation.Horizontal,
            ItemSpacing = 8,
            LineSpacing = 2,
            Margin = new Thickness(0, 0, 0, 6),
            MinHeight = 20
        };
        if (field.Name.Length > 0) header.Children.Add(caption);
        body.Children.Add(header);
        block.Child = body;
        // The refresh button goes right after the caption. Count, the all/none buttons and the
        // non-chats search box are appended later, so they follow it in that order.
        if (field.Dynamic) header.Children.Add(Refresh(node, field));
        if (note != null)
        {
            body.Children.Add(note);
            return block;
        }
        // Emptiness and the bare-note test look only at Real(options). The width fit, the Longest
        // check and grouping use the full options list.
        var real = Real(options);
        if (real.Count == 0)
        {
            body.Children.Add(new TextBlock { Classes = { "note" }, Text = Lang.T("список пуст") });
            return block;
        }
        // A list of bare notes: no cards
        if (real.All(option => option.Key.Length == 0))
        {
            foreach (var option in real)
                body.Children.Add(new TextBlock { Classes = { "note" }, Text = option.Name, TextWrapping = TextWrapping.Wrap });
            return block;
        }
        var versions = field.CardActions == "vendor";
        var names = versions && VersionCard.NamesFiles(real);
        // Vendor cards count 3 signs when NamesFiles holds and 2 otherwise. Other cards take the
        // highest number of Installer, Archive and Page flags on any one real option; an option
        // with Installer and Page gives 2.
        var signs = versions ? (names ? 3 : 2) : real.Max(option => (option.Installer ? 1 : 0) + (option.Archive ? 1 : 0) + (option.Page ? 1 : 0));
        int longest = Longest(options);
        var lines = longest > 30;
        var grouped = options.Any(option => option.Header && !option.Note);
        var usual = App.SizeOf("FontCard", 11.5);
        var sheets = new List<(Panel Body, Grid Inner, Border Sheet)>();
        var cards = new List<(Border Card, ToggleButton Tick, TextBlock Title)>();
        var groups = new List<Border>();
        var faces = new List<(Border Card, Option Option, Border Group)>();
        var leftStack = new StackPanel();
        var rightStack = new StackPanel();
        Grid.SetColumn(rightStack, 2);
        var wideStack = new StackPanel();
        Grid.SetRow(wideStack, 1);
        Grid.SetColumnSpan(wideStack, 3);
        // The grid has columns "*,4,*". The left stack sits in column 0 and the right stack in
        // column 2, both in row 0. The wide stack fills row 1 across all three columns.
        var stacks = new Grid { ColumnDefinitions = new ColumnDefinitions("*,4,*"), RowDefinitions = new RowDefinitions("Auto,Auto") };
        stacks.Children.Add(leftStack);
        stacks.Children.Add(rightStack);
        stacks.Children.Add(wideStack);
        var sheetOf = new Dictionary<Border, Grid>();
        var columns = 1;
        var smaller = false;
        var wraps = false;
        var pair = false;
        // These start as null or zero, so the first SizeChanged always differs from them and
        // arranges the cards.
        bool? arrangedPair = null;
        var arrangedColumns = 0;
        double? arrangedWidth = null;
        block.SizeChanged += (_, _) =>
        {
            // The width is counted in 78-pixel units. At width 500, wholes is 6, which gives fit
            // 3; with only 2 options it is clamped to 2. With 7 options and fit 3, split is
            // ceil(7/3) = 3, so an ungrouped list has fits false and wraps true.
            var wholes = (int)(block.Bounds.Width / 78);
            var fit = wholes <= 2 ? 1 : wholes < 6 ? 2 : wholes < 10 ? 3 : wholes < 18 ? 4 : wholes < 24 ? 5 : 6;
            fit = Math.Max(1, Math.Min(fit, options.Count));
            var split = chats ? 1 : (int)Math.Ceiling(options.Count / (double)fit);
            var fits = grouped ? fit > 1 : options.Count <= split;
            smaller = fits && signs <= 2 && (usual == CardSmallLimit || lines);
            wraps = !fits;
            pair = chats && block.Bounds.Width >= 1500;
            // The width is compared as well, so every change in width re-runs Arrange, not only a
            // change in columns or pairing.
            if (pair != arrangedPair || fit != arrangedColumns || arrangedWidth != block.Bounds.Width)
            {
                // Arrange reads columns, so columns must be set before the call.
                columns = fit;
                arrangedPair = pair;
                arrangedColumns = fit;
                arrangedWidth = block.Bounds.Width;
                Arrange();
            }
        };
        var ticks = new List<(ToggleButton Tick, string Key)>();
        // Chats cards go into an inner panel inside a scroll viewer; other cards go straight into
        // body, after the header.
        var list = chats ? new StackPanel() : body;
        if (chats)
            body.Children.Add(new ScrollViewer
            {
                Content = list,
                MaxHeight = 420,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            });
        // target is the panel that receives the next sheet. A null sheetGrid forces a new sheet.
        // group is the border of the current header, or null before any header.
        Panel target = list;
        Grid sheetGrid = null;
        Border group = null;
        foreach (var child in options)
        {
            // Headers marked as notes never start a group. They go straight into list as text,
            // with the Standing marks in an Auto column beside them when these exist.
            if (child.Header && child.Note)
            {
                var remark = new TextBlock { Classes = { "note" }, Text = child.Name, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(1, 0, 8, 7) };
                var marks = Standing(child);
                if (marks == null)
                    list.Children.Add(remark);
                else
                {
                    var line = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
                    Grid.SetColumn(marks, 1);
                    line.Children.Add(remark);
                    line.Children.Add(marks);
                    list.Children.Add(line);
                }
                continue;
            }
            // The first real header adds the stacks grid to list once. Group borders are not
            // placed here; Arrange puts them into the stacks. sheetGrid is reset so that the cards
            // under this header start their own sheet.
            if (child.Header)
            {
                var stack = new StackPanel();
                stack.Children.Add(new TextBlock { Classes = { "grp" }, Text = Upper(child.Name) });
                if (groups.Count == 0) list.Children.Add(stacks);
                groups.Add(group = new Border { Classes = { "grp", "inner" }, Child = stack });
                target = stack;
                sheetGrid = null;
                continue;
            }
            // Each run of cards between headers gets one sheet. The sheet is a Panel that overlays
            // the card grid and a hidden, centered, 1-pixel separator border.
            if (sheetGrid == null)
            {
                sheetGrid = new Grid();
                var sheet = new Border
                {
                    Width = 1,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 1, RuledGap, 9),
                    IsVisible = false
                }.Ink(Border.BackgroundProperty, "SepInk");
                var sheetBody = new Panel();
                sheetBody.Children.Add(sheetGrid);
                sheetBody.Children.Add(sheet);
                target.Children.Add(sheetBody);
                sheets.Add((sheetBody, sheetGrid, sheet));
                if (group != null) sheetOf[group] = sheetGrid;
            }
            // An option with an empty Tone uses the "plain" look.
            var look = Tones.Of(child.Tone.Length > 0 ? child.Tone : "plain");
            var box = TickBox();
            box.BorderBrush = look.BoxRim;
            box.Background = look.Box;
            // Starred gives the star flag and the title. The star icon takes column 1, between the
            // box in column 0 and the text in column 2.
            var (star, title) = Starred(child.Name);
            var text = new TextBlock { Text = title, Foreground = look.Ink, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(7, 0, 0, 0) };
            Grid.SetColumn(text, 2);
            var face = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*") };
            face.Children.Add(box);
            face.Children.Add(text);
            if (star)
            {
                var icon = Star(look.Ink);
                icon.Margin = new Thickness(7, 0, 0, 0);
                Grid.SetColumn(icon, 1);
                face.Children.Add(icon);
            }
            var tick = new ToggleButton { Classes = { "ptick" }, Content = face };
            AutomationProperties.SetAutomationId(tick, "field_" + field.Id + "_" + child.Key);
            // The tooltip comes from the option tip, then from the key for installer options, then
            // from the field tip. An empty result sets no tooltip.
            var hint = child.Tip.Length > 0 ? child.Tip : child.Installer ? child.Key : field.Tip;
            if (hint.Length > 0) ToolTip.SetTip(tick, hint);
            ticks.Add((tick, child.Key));
            var tile = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            tile.Children.Add(tick);
            var tools = versions ? VersionButtons(field, child, names) : CardButtons(field, child);
            if (tools != null)
            {
                Grid.SetColumn(tools, 1);
                tile.Children.Add(tools);
            }
            var card = new Border { Classes = { "ptile" }, Child = tile, BorderBrush = look.Rim, Background = look.Wash };
            // Checking and pointer exit both restore Rim and Wash, and pointer enter applies Ink
            // and WashOver. The tick state itself never changes the card colors here.
            tick.IsCheckedChanged += (_, _) =>
            {
                card.BorderBrush = look.Rim;
                card.Background = look.Wash;
            };
            card.PointerEntered += (_, _) =>
            {
                card.BorderBrush = look.Ink;
                card.Background = look.WashOver;
            };
            card.PointerExited += (_, _) =>
            {
                card.BorderBrush = look.Rim;
                card.Background = look.Wash;
            };
            cards.Add((card, tick, text));
            // faces holds the owning group for Sift and All. Cards placed before any header carry
            // a null group.
            faces.Add((card, child, group));
            sheetGrid.Children.Add(card);
        }
        // The first layout uses one column and no pairing, until the first size event.
        Arrange();
        var noMatches = new TextBlock
        {
            Classes = { "note" },
            Text = Lang.T("По запросу ничего не найдено. Измените или сбросьте поиск."),
            TextWrapping = TextWrapping.Wrap,
            IsVisible = false
        };
        // Only the chats layout places the no-match note in the list.
        if (chats)
        {
            AutomationProperties.SetAutomationId(noMatches, "empty_" + field.Id);
            list.Children.Add(noMatches);
        }
        // Sift joins the form-wide _sifters, so typing in any search box re-filters every list.
        // The first Sift runs only when a page query or a stored query for this field is already
        // set.
        _sifters.Add(Sift);
        if (_pageQuery.Length > 0 || _queries.GetValueOrDefault(field.Id, "").Length > 0) Sift();
        // The code listens to Click, not to IsCheckedChanged, because setting IsChecked in Load
        // does not raise Click. Loading values therefore never writes them back.
        foreach (var (tick, _) in ticks) tick.Click += Changed;
        Watch(field, () => Load());
        var count = new TextBlock { Classes = { "count" } };
        Watch(field, () => count.Text = Count());
        header.Children.Add(count);
        // The select-all and clear-all buttons appear for more than 3 cards, or always for chats.
        if (ticks.Count > 3 || chats)
        {
            header.Children.Add(All("ВСЕ", "Отметить все, что в списке на виду.", true));
            header.Children.Add(All("СНЯТЬ", "Снять отметки со всего, что в списке на виду.", false));
        }
        // A search box appears when the field asks for a filter, is a multiselect, or has more
        // than 24 real options.
        if (field.Filter || field.Kind == "multiselect" || real.Count > 24)
        {
            var search = new TextBox
            {
                Classes = { "masks" },
                Width = 190,
                Height = 22,
                MinHeight = 22,
                Padding = new Thickness(7, 0),
                VerticalContentAlignment = VerticalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                PlaceholderText = Lang.T("поиск по списку"),
                Text = _queries.GetValueOrDefault(field.Id, "")
            };
            if (chats)
            {
                // A NaN width lets the stretched box fill the row next to the clear button.
                search.Width = double.NaN;
                search.Height = search.MinHeight = 30;
                search.HorizontalAlignment = HorizontalAlignment.Stretch;
                search.PlaceholderText = Lang.T("Поиск чатов: название, проект или ID");
            }
            PixelGrid.Field(search);
            AutomationProperties.SetAutomationId(search, "search_" + field.Id);
            ToolTip.SetTip(search, Lang.T("Показать карточки, в названии которых есть каждое набранное слово. Отметки спрятанных карточек остаются."));
            search.TextChanged += (_, _) =>
            {
                // The trimmed query is stored per field id before all sifters run, because each
                // Sift reads it back from _queries.
                _queries[field.Id] = search.Text.Trim();
                foreach (var run in _sifters) run();
            };
            if (chats)
            {
                var clear = new Button { Classes = { "small" }, Content = Lang.T("СБРОСИТЬ ПОИСК"), Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
                AutomationProperties.SetAutomationId(clear, "clear_search_" + field.Id);
                clear.Click += (_, _) =>
                {
                    // An empty box does nothing. Otherwise, clearing the text raises TextChanged,
                    // which re-runs the sifters.
                    if (search.Text.Length == 0) return;
                    search.Text = "";
                    search.Focus();
                };
                var searching = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(0, 0, 0, 8) };
                searching.Children.Add(search);
                searching.Children.Add(clear);
                Grid.SetColumn(clear, 1);
                // Index 1 places the search row directly under the header and above the scroll
                // viewer.
                body.Children.Insert(1, searching);
            }
            else header.Children.Add(search);
        }
        return block;

        // Each sheet grid is rebuilt with RuledGap pixel columns between the star columns and
        // 10-pixel spacer rows between the Auto rows, so a card's cell index is twice its
        // position. With 3 columns, the fifth visible card (place 4) lands in column 2, row 2.
        // Hidden tiles stay as children but take no place.
        void Arrange()
        {
            foreach (var (_, inner, _) in sheets)
            {
                var tiles = inner.Children.ToList();
                inner.Children.Clear();
                inner.ColumnDefinitions.Clear();
                inner.RowDefinitions.Clear();
                for (var column = 0; column < columns; column++)
                {
                    if (column > 0) inner.ColumnDefinitions.Add(new ColumnDefinition(RuledGap, GridUnitType.Pixel));
                    inner.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
                }
                var place = 0;
                foreach (var tile in tiles)
                {
                    if (tile.IsVisible)
                    {
                        if (place % columns == 0)
                        {
                            // The spacer row goes only between rows, never before the first one.
                            if (place > 0) inner.RowDefinitions.Add(new RowDefinition(new GridLength(10)));
                            inner.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
                        }
                        Grid.SetColumn(tile, place % columns * 2);
                        Grid.SetRow(tile, place / columns * 2);
                        place++;
                    }
                    inner.Children.Add(tile);
                }
            }
            leftStack.Children.Clear();
            rightStack.Children.Clear();
            wideStack.Children.Clear();
            // When paired, the groups alternate by index: 0, 2 and 4 go left, 1 and 3 go right.
            // Otherwise all groups go into the wide row, and the right stack is hidden.
            for (var at = 0; at < groups.Count; at++)
                (pair ? at % 2 == 0 ? leftStack : rightStack : wideStack).Children.Add(groups[at]);
            rightStack.IsVisible = pair;
        }

        void Sift()
        {
            // A card stays visible only if its option matches both the page query and this field's
            // query.
            var search = _queries.GetValueOrDefault(field.Id, "");
            foreach (var face in faces)
                face.Card.IsVisible = face.Option.Matches(_pageQuery) && face.Option.Matches(search);
            // The note shows only when no card at all is visible.
            noMatches.IsVisible = !faces.Any(face => face.Card.IsVisible);
            // A group border is hidden when none of its cards are visible. Cards placed before any
            // header have a null group and never affect a group.
            foreach (var part in groups)
                part.IsVisible = faces.Any(face => face.Group == part && face.Card.IsVisible);
            Arrange();
        }

        // The ticked keys go to the store in the order of the cards.
        void Write(ICollection<string> keys) =>
            _values.Set(field, string.Join(Values.ListSeparator, ticks.Select(pair => pair.Key).Where(keys.Contains)));

        // The checked keys are gathered in card order. The sender and the event arguments are not
        // read.
        void Changed(object? sender, Avalonia.Interactivity.RoutedEventArgs e) =>
            Write(ticks.Where(pair => pair.Tick.IsChecked == true).Select(pair => pair.Key).ToList());

        // Each toggle follows the stored pick. Stored keys that have no card are ignored.
        void Load()
        {
            var picked = _values.Picked(field);
            foreach (var (tick, key) in ticks) tick.IsChecked = picked.Contains(key);
        }

        // The result reads like "2 / 5" and counts only picked keys that have a card.
        string Count()
        {
            var picked = _values.Picked(field);
            return $"{ticks.Count(pair => picked.Contains(pair.Key))} / {ticks.Count}";
        }

        // Ticks or unticks only the cards in sight; hidden cards keep their ticks.
        Control All(string label, string tip, bool on)
        {
            var button = new Button { Classes = { "small" }, Content = Lang.T(label), VerticalAlignment = VerticalAlignment.Center };
            ToolTip.SetTip(button, Lang.T(tip));
            AutomationProperties.SetAutomationId(button, (on ? "all_" : "none_") + field.Id);
            button.Click += (_, _) =>
            {
                // The edit starts from the stored pick, so hidden cards keep their state. Write
                // then keeps only keys that have cards, in card order.
                var picked = _values.Picked(field);
                foreach (var face in faces.Where(face => face.Card.IsVisible))
                {
                    if (on) picked.Add(face.Option.Key);
                    else picked.Remove(face.Option.Key);
                }
                Write(picked);
            };
            return button;
        }
    }

    private Control Sets(Node node, Field field)
    {
        // The buttons wrap onto new lines when the row runs out of width.
        var row = new WrapPanel { Orientation = Orientation.Horizontal };
        // A preset with visible_when shows only while the form meets it (Build rebuilds on its keys).
        foreach (var preset in field.Presets.Where(preset => FenraVio.Core.Presets.DoesSomething(preset) && InSight(preset.VisibleWhen)))
        {
            var (star, title) = Starred(preset.Name);
            // The label is either a horizontal panel with a star icon and the upper-cased title,
            // or just the upper-cased title string.
            object label = star
                ? new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6,
                    Children =
                    {
                        Icons.Sign("star").Ink(Shape.StrokeProperty, "AmberInk").Ink(Shape.FillProperty, "AmberInk"),
                        new TextBlock { Text = Upper(title) }
                    }
                }
                : Upper(title);
            Button button;
            // Presets with state become switches. A click applies the preset through Pick, and
            // Track sets the checked look from the catalog.
            if (FenraVio.Core.Presets.HasState(preset))
            {
                var toggle = new ToggleButton
                {
                    Classes = { "switch" },
                    Content = label,
                    Margin = new Thickness(0, 0, 4, 4),
                    FontWeight = FontWeight.SemiBold
                };
                button = toggle;
                toggle.Click += (_, _) => FenraVio.Core.Presets.Pick(node, preset);
                void Track()
                {
                    var names = FenraVio.Core.Presets.Watched(preset);
                    // The switch is checked when the number of catalog nodes that match a watched
                    // name (ignoring case) and agree with the preset equals the number of watched
                    // names. With 3 watched names and all 3 agreeing it is checked; a name with no
                    // node leaves it unchecked.
                    toggle.IsChecked = _catalog.Nodes(include: node => names.Contains(node.Id, StringComparer.OrdinalIgnoreCase)).Count(node =>
                        FenraVio.Core.Presets.Agrees(node, preset)) == names.Count;
                    toggle.FontWeight = toggle.IsChecked == true ? FontWeight.SemiBold : FontWeight.Normal;
                }
                // Only watched names that _values.Find resolves get a Watch. Track then runs once
                // to set the starting state.
                foreach (var name in FenraVio.Core.Presets.Watched(preset))
                {
                    var watch = _values.Find(name);
                    if (watch != null) Watch(watch, Track);
                }
                Track();
            }
            else
            {
                button = new Button
                {
                    Classes = { "small" },
                    Content = label,
                    Margin = new Thickness(0, 0, 4, 4)
                };
                button.Click += (_, _) => FenraVio.Core.Presets.Pick(node, preset);
            }
            // The automation id joins the field id and the preset id.
            AutomationProperties.SetAutomationId(button, "set_" + field.Id + "_" + preset.Id);
            if (preset.Tip.Length > 0) ToolTip.SetTip(button, preset.Tip);
            row.Children.Add(button);
        }
        return row;
    }
}
