#nullable enable

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using FenraVio.Core;

namespace FenraVio;

/// <summary>The headband's own jobs: language, theme, the settings and about sheets.</summary>
public partial class MainWindow
{
    static readonly string[] Themes = ["ThemeCode", "ThemeVault", "ThemeDark", "ThemeLight"];

    /// <summary>What each colour, font and size of the settings sheet is for.</summary>
    static readonly Dictionary<string, string> Meant = new()
    {
        ["AppBg"] = "Фон окна", ["HeadBg"] = "Фон шапки", ["PanelBg"] = "Фон панелей и карточек",
        ["ListBg"] = "Фон терминала и списков", ["SepInk"] = "Линии и рамки", ["TextMain"] = "Основной текст",
        ["TextMuted"] = "Приглушённый текст", ["Quasar"] = "Акцент", ["AmberInk"] = "Звёзды",
        ["LogPlain"] = "Терминал: текст", ["LogMuted"] = "Терминал: служебные строки", ["LogHead"] = "Терминал: заголовки",
        ["LogGood"] = "Терминал: успех", ["LogWarn"] = "Терминал: предупреждения", ["LogBad"] = "Терминал: ошибки",
        ["FontUi"] = "Шрифт окна", ["FontGrid"] = "Шрифт терминала, путей и чисел",
        ["FontBase"] = "Размер текста окна", ["FontLog"] = "Размер текста терминала", ["FontCard"] = "Размер текста карточек",
    };

    /// <summary>The open sheet's button name, or null with none open.</summary>
    string? _sheet;

    partial void WireSheets()
    {
        // The saved look first, so the window opens as it was left.
        var app = Application.Current!;
        foreach (var (theme, colours) in _settings.Colours)
            foreach (var (key, hex) in colours)
                if (Color.TryParse(hex, out var colour)) App.Paint(theme, key, colour);
        foreach (var (key, family) in _settings.Fonts.Where(font => font.Value.Trim().Length > 0))
            app.Resources[key] = new FontFamily(family);
        foreach (var (key, size) in _settings.Sizes) app.Resources[key] = size;
        Palette(_settings.Theme);
        Lang.Set(_settings.Language);
        Find<ToggleButton>("LangRu").IsChecked = Lang.Code == "ru";
        Find<ToggleButton>("LangEn").IsChecked = Lang.Code == "en";
        Find<TextBlock>("VersionText").Text = Paths.Version is { } version ? "v" + version : "";

        // ---- language ----
        Find<ToggleButton>("LangRu").Click += async (_, _) => await Language("ru");
        Find<ToggleButton>("LangEn").Click += async (_, _) => await Language("en");

        // ---- themes ----
        // The theme button stays lit only while its menu is open.
        var themeButton = Find<ToggleButton>("ThemeButton");
        themeButton.Flyout!.Closed += (_, _) => themeButton.IsChecked = false;
        foreach (var name in Themes)
            Find<MenuItem>(name).Click += (_, _) =>
            {
                Palette(name);
                // The cards take their tones when drawn, so the page is drawn again in the new ones.
                Redraw();
            };

        // ---- the sheets ----
        Find<ToggleButton>("SheetSettings").Click += (_, _) => Sheet("SheetSettings");
        Find<ToggleButton>("SheetAbout").Click += (_, _) => Sheet("SheetAbout");
        Find<Button>("SheetClose").Click += (_, _) => CloseSheet();
        // Tunnelled, so Esc closes the sheet even while one of its boxes has the focus.
        AddHandler(KeyDownEvent, (_, e) =>
        {
            if (e.Key != Key.Escape || _sheet is null) return;
            CloseSheet();
            e.Handled = true;
        }, RoutingStrategies.Tunnel);
    }

    async Task Language(string code)
    {
        Lang.Set(code);
        _settings.Language = Lang.Code;
        _settings.Save();
        // A click toggles the button itself; both are set again so exactly one stays checked.
        Find<ToggleButton>("LangRu").IsChecked = Lang.Code == "ru";
        Find<ToggleButton>("LangEn").IsChecked = Lang.Code == "en";
        if (_ran is not null) Find<TextBlock>("RunNameText").Text = _ran.Name;
        Redraw();
        // The console program answers in the window's language, so the page state is asked again.
        if (_page is not null) await ReadState(_page);
    }

    void Palette(string name)
    {
        if (!Themes.Contains(name)) name = "ThemeCode";
        Application.Current!.RequestedThemeVariant = App.Variant(name);
        foreach (var item in Themes) Find<MenuItem>(item).IsChecked = item == name;
        if (_settings.Theme != name)
        {
            _settings.Theme = name;
            _settings.Save();
        }
        // The colours listed are the theme's own, so an open settings sheet lists the new one's.
        if (_sheet == "SheetSettings") Fill(_sheet);
    }

    /// <summary>Opens the sheet of that button, or closes it when it is the one open.</summary>
    void Sheet(string name)
    {
        if (_sheet == name)
        {
            CloseSheet();
            return;
        }
        Fill(name);
        Find<Control>("SheetHost").IsVisible = true;
        Find<ToggleButton>("SheetSettings").IsChecked = name == "SheetSettings";
        Find<ToggleButton>("SheetAbout").IsChecked = name == "SheetAbout";
    }

    void CloseSheet()
    {
        _sheet = null;
        Find<Control>("SheetHost").IsVisible = false;
        Find<ToggleButton>("SheetSettings").IsChecked = false;
        Find<ToggleButton>("SheetAbout").IsChecked = false;
        Find<StackPanel>("SheetBody").Children.Clear();
    }

    /// <summary>Builds the sheet's body in Russian; the walk shows it in the window's language
    /// and brings it back on a switch.</summary>
    void Fill(string name)
    {
        _sheet = name;
        var body = Find<StackPanel>("SheetBody");
        body.Children.Clear();
        if (name == "SheetSettings") FillSettings(body);
        else FillAbout(body);
        Lang.Walk(body);
    }

    void FillSettings(StackPanel body)
    {
        body.Children.Add(Line("НАСТРОЙКИ ОКНА", "pagetitle"));
        body.Children.Add(Line("Изменение видно сразу и сохраняется в config/window.json.", "note"));

        body.Children.Add(Line("РАБОЧИЕ ПАПКИ ПО УМОЛЧАНИЮ", "cardtitle", 14));
        body.Children.Add(Row("Источник", Box(_settings.Source, 420, text => _settings.Source = text.Trim())));
        body.Children.Add(Row("Назначение", Box(_settings.Target, 420, text => _settings.Target = text.Trim())));
        body.Children.Add(Line("Пустое поле - папки input и output программы. Действует со следующего запуска.", "note"));

        var theme = _settings.Theme;
        body.Children.Add(Line(string.Format("ЦВЕТА ТЕМЫ {0}", Find<MenuItem>(theme).Header), "cardtitle", 14));
        foreach (var key in App.Colours)
        {
            var now = Application.Current!.TryGetResource(key, App.Variant(theme), out var got) && got is ISolidColorBrush brush ? brush.Color : Colors.Gray;
            var swatch = new Border { Width = 26, Height = 18, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(3), Margin = new Thickness(0, 0, 8, 0) }
                .Ink(Border.BackgroundProperty, key).Ink(Border.BorderBrushProperty, "SepInk");
            var box = Box($"#{now.R:x2}{now.G:x2}{now.B:x2}", 110, text =>
            {
                // Only a whole #rrggbb lands, so a colour half typed does not flash through.
                text = text.Trim();
                if (text.Length != 7 || !text.StartsWith('#') || !Color.TryParse(text, out var colour)) return;
                App.Paint(theme, key, colour);
                // The page's tones are mixed from the theme's colours, so it is drawn again in the new ones.
                QueueRedraw();
                if (!_settings.Colours.TryGetValue(theme, out var colours)) _settings.Colours[theme] = colours = [];
                colours[key] = text.ToLowerInvariant();
            });
            box.Tag = key;
            body.Children.Add(Row(Meant[key], new StackPanel { Orientation = Orientation.Horizontal, Children = { swatch, box, Line(key, "caption", 0, 8) } }));
        }

        body.Children.Add(Line("ШРИФТЫ", "cardtitle", 14));
        foreach (var key in new[] { "FontUi", "FontGrid" })
        {
            var family = Application.Current!.TryGetResource(key, null, out var got) && got is FontFamily font ? font.FamilyNames.ToString() : "";
            var box = Box(family, 420, text =>
            {
                if (text.Trim().Length == 0) return;
                Application.Current!.Resources[key] = new FontFamily(text.Trim());
                _settings.Fonts[key] = text.Trim();
            });
            box.Tag = key;
            body.Children.Add(Row(Meant[key], box));
        }

        body.Children.Add(Line("РАЗМЕРЫ", "cardtitle", 14));
        foreach (var key in new[] { "FontBase", "FontLog", "FontCard" })
        {
            var number = new NumericUpDown
            {
                Tag = key, Width = 140, Minimum = 8, Maximum = 32, Increment = 0.5m, FormatString = "0.#",
                Value = (decimal)App.SizeOf(key, 12)
            };
            number.ValueChanged += (_, e) =>
            {
                if (e.NewValue is not { } value) return;
                Application.Current!.Resources[key] = (double)value;
                _settings.Sizes[key] = (double)value;
                _settings.Save();
            };
            body.Children.Add(Row(Meant[key], number));
        }
    }

    void FillAbout(StackPanel body)
    {
        body.Children.Add(Line("О ПРОГРАММЕ", "pagetitle"));
        body.Children.Add(Line("Briterel System Manager", "cardtitle", 10));
        body.Children.Add(Line(string.Format("Версия: {0}", Paths.Version ?? "—"), "fact"));
        body.Children.Add(Line("ПАПКИ ПРОГРАММЫ", "cardtitle", 14));
        foreach (var (name, path) in new[]
                 {
                     ("Корень программы", Paths.Root), ("Настройки (config)", Paths.Config), ("Журналы окна", Paths.Logs),
                     ("Журналы операций", Paths.ProgramLogs), ("Рабочие файлы окна", Paths.Runtime),
                     ("Консольная программа", Paths.DoorScript), ("Python", Paths.Python),
                 })
            body.Children.Add(Row(name, new SelectableTextBlock { Classes = { "num" }, Text = path, TextWrapping = TextWrapping.Wrap }));
    }

    static TextBlock Line(string text, string look, double above = 0, double left = 0) => new()
    {
        Text = text, Classes = { look }, TextWrapping = TextWrapping.Wrap,
        VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(left, above, 0, 0)
    };

    static Grid Row(string name, Control editor)
    {
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("280,*") };
        row.Children.Add(Line(name, "fieldname"));
        editor.HorizontalAlignment = HorizontalAlignment.Left;
        editor.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(editor, 1);
        row.Children.Add(editor);
        return row;
    }

    /// <summary>A settings box: every change is kept at once.</summary>
    TextBox Box(string text, double width, Action<string> changed)
    {
        var box = new TextBox { Text = text, Width = width, MinHeight = 26 };
        box.TextChanged += (_, _) =>
        {
            // The box also tells of the text it was given; only what the user types is kept.
            if ((box.Text ?? "") == text) return;
            text = box.Text ?? "";
            changed(text);
            _settings.Save();
        };
        return box;
    }
}
