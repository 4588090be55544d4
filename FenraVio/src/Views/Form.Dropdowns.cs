using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Path = Avalonia.Controls.Shapes.Path;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using FenraVio.Core;
using System;
using System.Collections.Generic;
using System.Linq;

namespace FenraVio.Views;

/// <summary>
/// Экранные элементы выбора: выпадающие списки и кнопки установки.
/// </summary>
public sealed partial class Form
{
    /// <summary>
    /// Выпадающий список: поле ввода и кнопка, а в раскрытом списке — поиск.
    /// </summary>
    /// <param name="node">Узел, для которого строятся варианты.</param>
    /// <param name="field">Поле с вариантами.</param>
    /// <returns>Кнопка выбора или единственный элемент.</returns>
    private Control Dropdown(Node node, Field field)
    {
        (List<Option> options, Control note) = OptionsOf(node, field);
        // A note in place of the rows needs no flyout; it is returned in a horizontal panel
        // instead of a button.
        if (note is not null)
        {
            WrapPanel single = new() { Orientation = Orientation.Horizontal };
            single.Children.Add(note);
            return single;
        }
        TextBlock face = new() { TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
        Path arrow = Icons.Sign("chevron-down");
        arrow.Margin = new Thickness(8, 0, 0, 0);
        Grid.SetColumn(arrow, 1);
        Button button = new()
        {
            Classes = { "dropdown" },
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(0, 0, 0, 4),
            Content = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Children = { face, arrow } }
        };
        AutomationProperties.SetAutomationId(button, "field_" + field.Id);
        if (field.Tip.Length > 0)
        {
            ToolTip.SetTip(button, field.Tip);
        }
        TextBox search = new() { Classes = { "masks" }, PlaceholderText = Lang.T("поиск по списку"), MinHeight = 24, Height = 24, Padding = new Thickness(8, 0), VerticalContentAlignment = VerticalAlignment.Center };
        PixelGrid.Field(search);
        AutomationProperties.SetAutomationId(search, "find_" + field.Id);
        Button refresh = Refresh(node, field);
        refresh.Margin = new Thickness(10, 0, 2, 0);
        // Only a list the console program gives can be asked again.
        refresh.IsVisible = field.Dynamic;
        Grid.SetColumn(refresh, 1);
        TextBlock said = new() { Classes = { "note", "warn" }, TextWrapping = TextWrapping.Wrap, IsVisible = false, Margin = new Thickness(1, 6, 0, 0) };
        StackPanel lines = new();
        StackPanel panel = new()
        {
            Children =
            {
                new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Children = { search, refresh } },
                said,
                new ScrollViewer { Content = lines, MaxHeight = 380, Margin = new Thickness(0, 6, 0, 0), HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled }
            }
        };
        Flyout flyout = new() { Content = panel, Placement = PlacementMode.BottomEdgeAlignedLeft };
        flyout.FlyoutPresenterClasses.Add("dropdown");
        button.Flyout = flyout;
        // Keys starting with "__" are marker rows; their names, one per line, are shown above the
        // list (said) instead of as rows.
        string trouble = string.Join("\n", options.Where(option => !option.Header && option.Key.StartsWith("__", StringComparison.Ordinal)).Select(option => option.Name));
        // What the user picks lives in the page's values; the face follows them (the watch below).
        void Choose(string key) => _values.Choose(field, key);
        void Fill(string search)
        {
            lines.Children.Clear();
            string query = search.Trim();
            int matches = 0;
            // Keyless first, then pinned, then the rest; marker rows stay out of the list.
            foreach (Option option in DropdownOrder(options))
            {
                if (option.Header)
                {
                    continue;
                }
                // An empty or blank query keeps every non-header option.
                if (query.Length > 0 && !option.Name.Contains(query, StringComparison.CurrentCultureIgnoreCase))
                {
                    continue;
                }
                matches++;
                // At most 250 rows are built, but matches keeps counting so the note can give the
                // full total.
                if (matches <= 250)
                {
                    lines.Children.Add(Estimation.Choice(option, field, Choose, () => flyout.Hide()));
                }
            }
            if (matches > 250)
            {
                lines.Children.Add(new TextBlock { Text = string.Format(Lang.T("показаны первые {0} из {1}, уточните поиск"), 250, matches), Classes = { "note" }, TextWrapping = TextWrapping.Wrap });
            }
        }
        // Marker and empty keys are left out, so the watermark counts only real choices.
        int choices = options.Count(option => !option.Header && option.Key.Length > 0 && !option.Key.StartsWith("__", StringComparison.Ordinal));
        bool emptyChoice = options.Any(option => !option.Header && option.Key.Length == 0);
        void Open()
        {
            search.Text = "";
            Fill("");
            // Over 250 choices the watermark shows the count, since a scroll can't reach past the
            // first 250.
            search.Watermark = choices > 250 ? Lang.T("поиск среди") + " " + choices : Lang.T("поиск по списку");
            lines.Children.Add(new TextBlock { Text = Lang.T("найти") + "  (Ctrl+F)", Classes = { "count" }, Foreground = Tones.Muted.Ink, Margin = new Thickness(2, 0, 0, 2) });
            lines.Children.Add(new Grid { Children = { new TextBlock { Text = Lang.T("Выберите новый драйвер"), Classes = { "note" } }, new TextBlock { Text = ". . .", Classes = { "note" }, Margin = new Thickness(14, 0), Padding = new Thickness(0, 2, 16, 2), Opacity = 0.35 } }, [ToolTip.TipProperty] = Lang.T("Выберите новый драйвер") + "\n" + Lang.T("Ctrl+F — поиск по списку") });
            if (lines.Children.FirstOrDefault() is ListBoxItem first)
            {
                first.IsSelected = true;
            }
            search.Focus();
            search.SelectAll();
        }
        search.TextChanged += (_, _) => Fill(search.Text);
        flyout.Opening += (_, _) =>
        {
            // An empty list means this is the first opening, or no row has ever matched; then the
            // full Open adds the hints.
            if (lines.Children.Count == 0)
            {
                Open();
                return;
            }
            // Clearing the text also fires TextChanged and refills the list; Fill clears first, so
            // filling twice leaves one copy.
            search.Text = "";
            Fill("");
            if (lines.Children.FirstOrDefault() is ListBoxItem first)
            {
                first.IsSelected = true;
            }
            search.Focus();
        };
        // Opening runs before the popup is shown, so focus is set again once it is open.
        flyout.Opened += (_, _) => search.Focus();
        Watch(field, () => Estimation.Face(field, _values.Get(field), options, face, said, trouble));
        return button;
    }

    /// <summary>
    /// Холст со строками: они добавляются порциями в фоне, чтобы огромный список
    /// устройств открывался без задержки.
    /// </summary>
    private Control Groups(Node node, List<Field> fields)
    {
        StackPanel host = new();
        // Названия делятся пополам, чтобы на строку влезли два столбца.
        List<(Field field, (List<Option> options, Control note) parts)> known = fields.Select(field => (field, parts: OptionsOf(node, field))).ToList();
        List<(int start, int columns)> rows = [];
        // at advances by the width of the row just added. Five plain fields give rows (0,2),
        // (2,2), (4,1).
        for (int at = 0; at < known.Count; at += rows.Last().columns)
        {
            // The bounds test must come before the known[at + 1] lookup; short-circuiting keeps
            // the last field from reading past the list. A row is single-column when squeezed,
            // when it holds the last field, or when either of the pair is an EQUIPMENT$ field.
            bool narrow = node.Squeeze || at + 1 >= known.Count || known[at].field.Id.Contains("EQUIPMENT$", StringComparison.Ordinal) || known[at + 1].field.Id.Contains("EQUIPMENT$", StringComparison.Ordinal);
            rows.Add((at, narrow ? 1 : 2));
        }
        int build = _build;
        int next = 0;
        void Load()
        {
            int shown = 0;
            // The 40 limit is checked before each row, so every call adds at least one row, and a
            // batch can go past 40. With rows of 30 and 25 options, one batch builds both (55) and
            // stops. Without Lazy every row is built at once.
            while (next < rows.Count && (!Lazy || shown < 40))
            {
                host.Children.Add(Line(rows[next]));
                for (int column = 0; column < rows[next].columns; column++)
                {
                    // Only non-header options count toward the batch size.
                    shown += Real(known[rows[next].start + column].parts.options).Count;
                }
                next++;
            }
            if (next < rows.Count)
            {
                // Background priority lets input and rendering run before the next batch, so the
                // host shows up before all rows exist.
                Dispatcher.UIThread.Post(Load, DispatcherPriority.Background);
            }
        }
        Load();
        return host;

        // One row of fields: one cell, or two side by side.
        Control Line((int start, int columns) row)
        {
            Grid line = new() { Margin = new Thickness(0, 0, 0, 6) };
            for (int column = 0; column < row.columns; column++)
            {
                line.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
                Control cell = Cell(node, known[row.start + column].field);
                Grid.SetColumn(cell, column);
                line.Children.Add(cell);
            }
            return line;
        }
    }

    /// <summary>
    /// Нажатие на кнопку действия под выбранным вариантом: имя поля и выбранный вариант.
    /// </summary>
    public Action<string, Option>? CardPressed { get; set; }

    /// <summary>
    /// Кнопки под описанием выбранного места на экране установки: одна под каждое действие, которое есть:
    /// установщик, zip или страница загрузки.
    /// </summary>
    private Control? CardButtons(Field field, Option option)
    {
        // Null means the card shows no button row at all.
        if (!option.Installer && !option.Archive && !option.Page)
        {
            return null;
        }
        StackPanel row = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        Add(option.Installer, "installer", "file-down", Tones.Installer, "Скачать установщик в папку загрузок, ничего не устанавливая.");
        Add(option.Archive, "archive", "archive", Tones.Archive, "Скачать zip-архив или портативную сборку в папку загрузок; установка не выполняется.");
        Add(option.Page, "page", "external-link", Tones.PageLink, "Открыть страницу загрузки программы.");
        return row;

        void Add(bool present, string action, string icon, IBrush tone, string said)
        {
            if (!present)
            {
                return;
            }
            // The button reports the field of its own card.
            Control face = Buttons.Named(icon, tone, 17, said, () => CardPressed?.Invoke(field.Id, option));
            // Only the first button has no left margin, so the gaps fall between buttons.
            Button button = new() { Classes = { "tone" }, [ToolTip.TipProperty] = Lang.T(said), MinWidth = 0, Width = 36, Height = 32, Padding = new Thickness(0), Margin = row.Children.Count == 0 ? new Thickness(0) : new Thickness(4, 0, 0, 0), Content = face };
            Tinting.Size(face, 16, 1.5);
            // Action plus option key keeps automation ids unique across the three buttons and
            // across options.
            AutomationProperties.SetAutomationId(button, action + "_" + option.Key);
            row.Children.Add(button);
        }
    }

    /// <summary>
    /// Нажатие на одну из кнопок на карточке версии: имя поля, действие, версия и само поле.
    /// </summary>
    public Action<string, string, Option, Field>? VersionPressed { get; set; }

    /// <summary>
    /// Кнопки карточки выбранной версии: установщик, архив и ссылка.
    /// Сборка только одна: отметки списка не меняются.
    /// </summary>
    private Control? VersionButtons(Field field, Option option, bool namesFiles)
    {
        (string installerFile, string archiveFile) = VersionCard.Files(option, namesFiles);
        // Unlike CardButtons, all three buttons are always added, so this never returns null.
        StackPanel row = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        Add("installer", installerFile, "file-down", Tones.Installer, "Скачать установщик этой версии в папку загрузок: одна сборка, отметки списка не меняются.");
        Add("portable", archiveFile, "archive", Tones.Archive, "Скачать портативную сборку или zip этой версии в папку загрузок: одна сборка, отметки списка не меняются.");
        Add("link", option.Key, "external-link", Tones.PageLink, "Только ссылка на файл этой версии: в терминал и в report\\links.txt, ничего не скачивается.");
        return row;

        void Add(string action, string label, string icon, IBrush tone, string said)
        {
            Control face = Buttons.Named(icon, tone, 17, said, () => VersionPressed?.Invoke(field.Id, action, option, field));
            Button button = new()
            {
                Classes = { "tone" },
                MinWidth = 0,
                Width = 36,
                Height = 32,
                Padding = new Thickness(0),
                Margin = row.Children.Count == 0 ? new Thickness(0) : new Thickness(6, 0, 0, 0),
                Content = face,
                [ToolTip.TipProperty] = Lang.T(said)
            };
            Tinting.Size(face, 16, 1.5);
            AutomationProperties.SetAutomationId(button, action + "_" + option.Key);
            row.Children.Add(button);
        }
    }

    /// <summary>
    /// Под выбранным местом на экране установки: какой драйвер на этом ПК работает сейчас
    /// и есть ли новее.
    /// </summary>
    private static Control? Standing(Option option)
    {
        List<(string text, string kind, string tone)> words = StandingWords(option);
        if (words.Count == 0)
        {
            return null;
        }
        StackPanel chips = new() { Orientation = Orientation.Horizontal, Spacing = 5, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(8, 1, 8, 7) };
        foreach ((string text, string kind, string tone) in words)
        {
            // Only "word" entries are translated; version numbers and the dot are shown as they
            // are.
            TextBlock chip = new() { Text = kind == "word" ? Lang.T(text) : text, Classes = { kind == "word" ? "badge" : (kind == "number" ? "badgenumber" : "count") } };
            // An empty tone keeps the colour from the style class.
            if (tone.Length > 0)
            {
                chip.Foreground = Tones.Of(tone).Ink;
            }
            chips.Children.Add(chip);
        }
        ToolTip.SetTip(chips, Lang.T("Драйвер, на котором устройство этого ПК работает сейчас, и новейший выпуск в списке."));
        AutomationProperties.SetAutomationId(chips, "standing");
        return chips;
    }

    /// <summary>
    /// Слова о выбранной строке: «УСТАНОВЛЕНА ПОСЛЕДНЯЯ» или «УСТАНОВЛЕНА» и, когда устройство
    /// не на новейшем, «ПОСЛЕДНЯЯ …».
    /// </summary>
    public static List<(string text, string kind, string tone)> StandingWords(Option option)
    {
        List<(string text, string kind, string tone)> words = [];
        // No running version means no chips: Standing then returns null.
        if (option.Running.Length == 0)
        {
            return words;
        }
        // Not behind shows two chips, both in the latest tone.
        if (!option.Behind)
        {
            words.Add(("УСТАНОВЛЕНА ПОСЛЕДНЯЯ", "word", "latest"));
            words.Add((option.Running, "number", "latest"));
            return words;
        }
        words.Add(("УСТАНОВЛЕНА", "word", "beta"));
        words.Add((option.Running, "number", "beta"));
        // Behind with a known newest adds three more chips: "1.2" running and "1.5" newest give
        // five entries.
        if (option.Newest.Length == 0)
        {
            return words;
        }
        words.Add(("·", "dot", ""));
        words.Add(("ПОСЛЕДНЯЯ", "word", ""));
        words.Add((option.Newest, "number", ""));
        return words;
    }

    /// <summary>
    /// Строки без заголовков.
    /// </summary>
    private static List<Option> Real(List<Option> options)
    {
        return options.Where(option => !option.Header).ToList();
    }

    /// <summary>
    /// Длина самого длинного названия среди строк без заголовков.
    /// </summary>
    private static int Longest(List<Option> options)
    {
        // DefaultIfEmpty gives 0 when only headers or nothing remain; Max on an empty sequence
        // would throw.
        return Real(options).Select(option => option.Name.Length).DefaultIfEmpty().Max();
    }
}
