/*
 * Builds the whole main window in code: window size, theme-bound colours and fonts, a headband
 * with brand and service controls, and a shell holding a resizable two-zone work area, an overlay
 * sheet and a status bar. BuildLayout creates one NameScope and passes it down through every
 * builder, and each builder registers the controls it names through the Named helper. Only after
 * the full tree exists is the scope attached to the window and completed. The small factories at
 * the end build the repeated controls (switch, icon and label buttons, folder boxes, fact cells)
 * so each one gets its name, classes and tooltip the same way.
 */
#nullable enable

using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Path = Avalonia.Controls.Shapes.Path;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using FenraVio.Views;

namespace FenraVio;

public partial class MainWindow : Window
{
    private void BuildLayout()
    {
        // One scope is shared by every builder below, so control names must be unique across the
        // whole window; Avalonia's NameScope rejects a second, different element under a name that
        // is already registered.
        var names = new NameScope();

        Title = "Briterel System Manager";
        Width = 1500;
        Height = 880;
        MinWidth = 1180;
        MinHeight = 700;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // Colours and fonts are bound to resource keys rather than assigned, so the window follows
        // any change to the resource stored under those keys.
        BindResource(this, BackgroundProperty, "AppBg");
        BindResource(this, ForegroundProperty, "TextMain");
        BindResource(this, FontFamilyProperty, "FontUi");
        // The avares URI points at an asset compiled into the FenraVio assembly. Opening it throws
        // if the asset is absent.
        Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://FenraVio/Assets/app.ico")));
        BindResource(this, FontSizeProperty, "FontBase");

        // The headband goes in the Auto row 0 by default; BuildShell puts the shell in row 1, so
        // the shell gets all remaining height.
        var root = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
        Content = root;
        root.Children.Add(BuildHeadband(names));
        root.Children.Add(BuildShell(names));

        // The scope is attached and completed only after both builders return, so every Named
        // registration has already happened; registering into a completed scope fails.
        NameScope.SetNameScope(this, names);
        names.Complete();
    }

    /// <summary>
    /// Returns a two-row block. The title row's middle star column is an empty spacer that pushes
    /// the service controls in column 2 to the right edge, while the brand stays in column 0.
    /// </summary>
    private static Border BuildHeadband(NameScope names)
    {
        var titleRow = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };

        var brand = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            VerticalAlignment = VerticalAlignment.Center
        };
        brand.Children.Add(new TextBlock
        {
            Text = "BRITEREL SYSTEM MANAGER",
            FontSize = 15,
            FontWeight = FontWeight.Bold,
            VerticalAlignment = VerticalAlignment.Center
        });
        // The version caption is created without text; only its name and caption class are set
        // here.
        brand.Children.Add(Named(names, new TextBlock { Classes = { "caption" } }, "VersionText"));
        titleRow.Children.Add(brand);

        var services = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(services, 2);
        // ServiceRow starts as an empty horizontal panel, placed before the language switches and
        // separated from them by its 8-pixel right margin.
        services.Children.Add(Named(names, new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0)
        }, "ServiceRow"));
        services.Children.Add(SwitchButton(names, "LangRu", "RU", new Thickness(0, 0, 4, 0), "Язык окна: русский."));
        services.Children.Add(SwitchButton(names, "LangEn", "EN", new Thickness(0, 0, 8, 0), "Язык окна: английский."));

        // BottomEdgeAlignedRight opens the menu below the theme button with the right edges
        // aligned, which keeps it inside the window because the button sits at the far right.
        var themeMenu = new MenuFlyout { Placement = PlacementMode.BottomEdgeAlignedRight };
        // Each theme entry is a radio-type menu item with its own registered name, so the checked
        // state of each one can be reached through the window's scope.
        themeMenu.Items.Add(ThemeItem(names, "ThemeCode", "Briterel Code Dark"));
        themeMenu.Items.Add(ThemeItem(names, "ThemeVault", "Briterel Vault Dark"));
        themeMenu.Items.Add(ThemeItem(names, "ThemeDark", "Briterel Dark"));
        themeMenu.Items.Add(ThemeItem(names, "ThemeLight", "Briterel Light"));

        // This switch shows an icon Path instead of text. The extra icon class and the attached
        // flyout make clicking it open the theme menu.
        var themeButton = SwitchButton(names, "ThemeButton", IconPath("sun"), new Thickness(0),
            "Тема: Briterel Code Dark (по умолчанию), Briterel Vault Dark, Briterel Dark или Briterel Light.");
        themeButton.Classes.Add("icon");
        themeButton.Flyout = themeMenu;
        services.Children.Add(themeButton);

        services.Children.Add(SwitchButton(names, "SheetSettings", "SETTINGS", new Thickness(8, 0, 4, 0),
            "Настройки окна: рабочие папки по умолчанию, цвета, шрифты и размеры."));
        services.Children.Add(SwitchButton(names, "SheetAbout", "ABOUT", new Thickness(0),
            "О программе: версия, папки, автор."));
        titleRow.Children.Add(services);

        // MachineRow is an empty wrap panel in row 1 of the headband; whatever it holds wraps onto
        // further lines when the window is narrow, instead of being clipped.
        var machineRow = Named(names, new WrapPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 8, 0, 0)
        }, "MachineRow");
        Grid.SetRow(machineRow, 1);

        var rows = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto") };
        rows.Children.Add(titleRow);
        rows.Children.Add(machineRow);

        return new Border { Classes = { "headband" }, Child = rows };
    }

    /// <summary>
    /// Shell rows map as follows: SectionRow in 1, Zones in 3 (the star row), the status bar in 4,
    /// and SheetHost spanning 1 to 3. Setting Focusable lets the grid itself take keyboard focus.
    /// </summary>
    private static Grid BuildShell(NameScope names)
    {
        var shell = Named(names, new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,*,Auto"),
            Margin = new Thickness(10, 8, 10, 10),
            Focusable = true
        }, "Shell");
        Grid.SetRow(shell, 1);

        var sectionRow = Named(names, new Grid { Margin = new Thickness(0, 0, 0, 6) }, "SectionRow");
        Grid.SetRow(sectionRow, 1);
        shell.Children.Add(sectionRow);

        // SheetHost is added after Zones and SectionRow, so when it becomes visible it renders
        // above both in the rows it spans.
        shell.Children.Add(BuildZones(names));
        shell.Children.Add(BuildSheetHost(names));
        shell.Children.Add(BuildStatusBar(names));
        return shell;
    }

    private static Grid BuildZones(NameScope names)
    {
        // Columns are the left zone (star), a 9-pixel splitter and a 560-pixel right zone. At the
        // default 1500-pixel width, minus the shell's 20 pixels of side margin, the left zone gets
        // 1480 - 9 - 560 = 911 pixels. At the 1180 minimum it still gets 591, above its 560
        // MinWidth.
        var zones = Named(names, new Grid { ColumnDefinitions = new ColumnDefinitions("*,9,560") }, "Zones");
        Grid.SetRow(zones, 3);

        zones.Children.Add(BuildLeftZone(names));

        // The splitter in column 1 lets the user drag the boundary between the left zone and the
        // 560-pixel column. The zones' MinWidth values (560 left, 420 right) limit how far it can
        // go.
        var splitter = new GridSplitter { ResizeDirection = GridResizeDirection.Columns };
        Grid.SetColumn(splitter, 1);
        zones.Children.Add(splitter);

        zones.Children.Add(BuildRightZone(names));
        return zones;
    }

    /// <summary>
    /// The left frame stacks an action bar (row 0), a page bar (row 1) and the page area (row 2).
    /// PageHost and CardsNote share row 2, so the note, when shown, is centred over the same space.
    /// </summary>
    private static Border BuildLeftZone(NameScope names)
    {
        var actionGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        actionGrid.Children.Add(Named(names, new TextBlock { Classes = { "pagetitle" } }, "ActionTitle"));

        // The action buttons fill the star column right-aligned. With ItemsAlignment End, wrapped
        // lines also hug the right edge, next to the reset button.
        var actionButtons = Named(names, new WrapPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            LineSpacing = 6,
            ItemsAlignment = WrapPanelItemsAlignment.End
        }, "ActionButtons");
        Grid.SetColumn(actionButtons, 1);
        actionGrid.Children.Add(actionButtons);

        // The reset button sits in the last Auto column, so it stays at the far right whatever the
        // wrap panel holds.
        var actionReset = IconButton(names, "ActionReset", "tool", new Thickness(6, 0, 0, 0),
            "К умолчаниям: вернуть поля этой страницы к значениям программы.", "undo-2");
        actionReset.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(actionReset, 2);
        actionGrid.Children.Add(actionReset);

        // The action bar starts hidden. Because it sits in an Auto row, it takes no height until
        // it is made visible.
        var actionBar = Named(names, new Border
        {
            Classes = { "hsep" },
            BorderThickness = new Thickness(0, 0, 0, 1),
            Margin = new Thickness(0),
            Padding = new Thickness(12, 8, 10, 8),
            IsVisible = false,
            Child = actionGrid
        }, "ActionBar");

        var pageStack = new StackPanel { Spacing = 6 };
        // PageRow and the hidden BandHost share one vertical stack with 6-pixel spacing, so
        // showing BandHost pushes the bar's lower border down.
        pageStack.Children.Add(Named(names, new EvenRow { Spacing = 6 }, "PageRow"));
        pageStack.Children.Add(Named(names, new ContentControl { IsVisible = false }, "BandHost"));

        var pageBar = Named(names, new Border
        {
            Classes = { "hsep" },
            BorderThickness = new Thickness(0, 0, 0, 1),
            Margin = new Thickness(0),
            Padding = new Thickness(10, 8, 10, 8),
            Child = pageStack
        }, "PageBar");
        Grid.SetRow(pageBar, 1);

        var pageHost = Named(names, new Panel(), "PageHost");
        Grid.SetRow(pageHost, 2);

        // The note is limited to 560 pixels of width and wraps, so long text breaks into centred
        // lines rather than stretching across a wide zone.
        var cardsNote = Named(names, new TextBlock
        {
            Classes = { "note" },
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 560,
            IsVisible = false
        }, "CardsNote");
        Grid.SetRow(cardsNote, 2);

        var leftGrid = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*") };
        leftGrid.Children.Add(actionBar);
        leftGrid.Children.Add(pageBar);
        leftGrid.Children.Add(pageHost);
        leftGrid.Children.Add(cardsNote);

        return Named(names, new Border
        {
            Classes = { "frame" },
            MinWidth = 560,
            Child = leftGrid
        }, "LeftZone");
    }

    /// <summary>
    /// The folders card takes its natural height in row 0 and the terminal card fills the rest in
    /// row 1. The 420 MinWidth stops the splitter from squeezing this zone further.
    /// </summary>
    private static Grid BuildRightZone(NameScope names)
    {
        var right = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*"),
            MinWidth = 420
        };
        Grid.SetColumn(right, 2);
        right.Children.Add(BuildFoldersCard(names));
        right.Children.Add(BuildTerminalCard(names));
        return right;
    }

    private static Border BuildFoldersCard(NameScope names)
    {
        // Source controls go in grid row 0 and target controls in row 2, with a fixed 6-pixel gap
        // row between them. Each row has a title, a stretching path box and a tool strip.
        var folders = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,6,Auto"),
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto")
        };

        folders.Children.Add(Cell(CardTitle("ИСТОЧНИК",
            "Откуда читают импорты: ключи, сертификаты, профили Wi-Fi, копии. Пока не выбрана другая - папка input программы."), 0, 0));
        // The source box gets both a control name and a separate automation id, so UI automation
        // can find it by the id.
        folders.Children.Add(Cell(FolderBox(names, "SourceBox", "source_box",
            "Папка-источник импортов. Можно вписать сетевую папку: \\\\СЕРВЕР\\Общая\\Папка. Путь внутри программы показан от её корня."), 0, 1));

        var sourceTools = Cell(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(6, 0, 0, 0)
        }, 0, 2);
        sourceTools.Children.Add(IconButton(names, "PickSourceButton", "tool", new Thickness(0, 0, 4, 0),
            "Выбрать папку-источник.", "folder"));
        sourceTools.Children.Add(IconButton(names, "SourceHistoryButton", "tool", new Thickness(0, 0, 4, 0),
            "Прежние и закреплённые папки: выбрать, закрепить, убрать из списка.", "history"));
        sourceTools.Children.Add(IconButton(names, "OpenSourceButton", "tool", new Thickness(0, 0, 4, 0),
            "Открыть папку-источник в Проводнике.", "folder-open"));
        sourceTools.Children.Add(IconButton(names, "AddFileButton", "tool", new Thickness(0, 0, 4, 0),
            "Скопировать выбранные файлы в input программы.", "file-plus"));
        sourceTools.Children.Add(IconButton(names, "AddFolderButton", "tool", new Thickness(0),
            "Скопировать выбранную папку в input программы.", "folder-plus"));
        folders.Children.Add(sourceTools);

        folders.Children.Add(Cell(CardTitle("НАЗНАЧЕНИЕ",
            "Куда ложатся экспорты, резервные копии и отчёты операций. Пока не выбрана другая - папка output программы."), 2, 0));
        folders.Children.Add(Cell(FolderBox(names, "TargetBox", "target_box",
            "Папка назначения экспортов. Экспорт ключей и паролей - секрет: храните его как ключ. Путь внутри программы показан от её корня."), 2, 1));

        var targetTools = Cell(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(6, 0, 0, 0)
        }, 2, 2);
        targetTools.Children.Add(IconButton(names, "PickTargetButton", "tool", new Thickness(0, 0, 4, 0),
            "Выбрать папку назначения.", "folder"));
        targetTools.Children.Add(IconButton(names, "TargetHistoryButton", "tool", new Thickness(0, 0, 4, 0),
            "Прежние и закреплённые папки: выбрать, закрепить, убрать из списка.", "history"));
        targetTools.Children.Add(IconButton(names, "OpenTargetButton", "tool", new Thickness(0),
            "Открыть папку назначения в Проводнике.", "folder-open"));
        // FolderTools is an empty named panel placed after the open-target button, at the end of
        // the target tool strip.
        targetTools.Children.Add(Named(names, new StackPanel { Orientation = Orientation.Horizontal }, "FolderTools"));
        folders.Children.Add(targetTools);

        return new Border
        {
            Classes = { "card" },
            Padding = new Thickness(9, 7, 8, 7),
            Margin = new Thickness(0, 0, 0, 8),
            Child = folders
        };
    }

    private static Border BuildTerminalCard(NameScope names)
    {
        // The terminal grid has five rows: header, facts, log (star), activity line and command
        // row. Only the log row grows when the card gets taller.
        var terminal = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto,Auto") };

        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Margin = new Thickness(0, 0, 0, 6)
        };
        header.Children.Add(new TextBlock
        {
            Classes = { "cardtitle" },
            Text = "ТЕРМИНАЛ",
            VerticalAlignment = VerticalAlignment.Center
        });

        var headerTools = new StackPanel { Orientation = Orientation.Horizontal };
        Grid.SetColumn(headerTools, 2);
        headerTools.Children.Add(LabelButton(names, "LogsButton",
            "Открыть папку logs: журнал каждой операции и журнал окна.", "file-text", "ЛОГИ"));
        headerTools.Children.Add(LabelButton(names, "ReportsButton",
            "Открыть папку report: отчёты операций.", "clipboard-list", "ОТЧЁТЫ"));
        headerTools.Children.Add(LabelButton(names, "ConfigButton",
            "Открыть папку config: манифест, раскладка окна, настройки.", "settings-2", "КОНФИГ"));
        headerTools.Children.Add(LabelButton(names, "FoldersButton",
            "Папки программы: корень, input, output, backup, workspace.", "folders", "ПАПКИ"));
        headerTools.Children.Add(IconButton(names, "CopyLogButton", "tool", new Thickness(0, 0, 4, 0),
            "Весь текст терминала - в буфер обмена.", "copy"));
        headerTools.Children.Add(IconButton(names, "ClearLogButton", "tool", new Thickness(0, 0, 4, 0),
            "Очистить терминал. Файлы журналов в logs остаются.", "eraser"));
        headerTools.Children.Add(IconButton(names, "WideLogButton", "tool", new Thickness(0),
            "Развернуть терминал на всё окно и вернуть обратно.", "maximize-2"));
        header.Children.Add(headerTools);
        terminal.Children.Add(header);

        // The operation-name fact takes the star column and trims with an ellipsis. Time and
        // outcome are sized to their content in columns 2 and 4, separated by 6-pixel gap columns.
        var facts = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,6,Auto,6,Auto"),
            Margin = new Thickness(0, 0, 0, 6)
        };
        Grid.SetRow(facts, 1);

        var runGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        runGrid.Children.Add(new TextBlock
        {
            Classes = { "factname" },
            Text = "Операция:",
            Margin = new Thickness(0, 0, 7, 0)
        });
        var runName = FactValue(names, "RunNameText");
        runName.TextTrimming = TextTrimming.CharacterEllipsis;
        Grid.SetColumn(runName, 1);
        runGrid.Children.Add(runName);
        facts.Children.Add(Fact(runGrid, 0, "Операция, которая идёт сейчас или шла последней."));

        var clockStack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7 };
        clockStack.Children.Add(new TextBlock { Classes = { "factname" }, Text = "Время:" });
        clockStack.Children.Add(FactValue(names, "ClockText"));
        facts.Children.Add(Fact(clockStack, 2, "Сколько идёт или шла операция."));

        var outcomeStack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7 };
        outcomeStack.Children.Add(new TextBlock { Classes = { "factname" }, Text = "Итог:" });
        outcomeStack.Children.Add(FactValue(names, "OutcomeText"));
        facts.Children.Add(Fact(outcomeStack, 4, "Чем закончилась последняя операция."));
        terminal.Children.Add(facts);

        // The background spans rows 2 and 3, so the log and the activity line sit on one rounded
        // panel. It is added before the scroll viewer, so it draws beneath it.
        var listBackground = new Border
        {
            Classes = { "listbg" },
            CornerRadius = new CornerRadius(5, 5, 5, 5)
        };
        Grid.SetRow(listBackground, 2);
        Grid.SetRowSpan(listBackground, 2);
        terminal.Children.Add(listBackground);

        var logPages = Named(names, new StackPanel { Margin = new Thickness(8, 6, 8, 6) }, "LogPages");
        // Binding the TextElement attached properties on the panel lets text inside LogPages
        // inherit the log font and colour without setting them on each element.
        BindResource(logPages, TextElement.FontFamilyProperty, "FontGrid");
        BindResource(logPages, TextElement.FontSizeProperty, "FontLog");
        BindResource(logPages, TextElement.ForegroundProperty, "LogPlain");

        // With horizontal scrolling disabled, the log content is measured to the viewer's width,
        // so lines cannot push past the card.
        var logScroll = Named(names, new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = logPages
        }, "LogScroll");
        Grid.SetRow(logScroll, 2);
        terminal.Children.Add(logScroll);

        // The activity row starts hidden in an Auto row, so the log fills its space until the row
        // is shown.
        var activityRow = Named(names, new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            Margin = new Thickness(9, 0, 8, 7),
            IsVisible = false
        }, "ActivityRow");
        Grid.SetRow(activityRow, 3);
        activityRow.Children.Add(Named(names, new Ellipse
        {
            Classes = { "livedot" },
            Margin = new Thickness(0, 1, 8, 0)
        }, "ActivityDot"));

        var activityText = Named(names, new TextBlock(), "ActivityText");
        Grid.SetColumn(activityText, 1);
        // The activity text is not inside LogPages, so it binds the same three resources itself to
        // match the log's look.
        BindResource(activityText, TextBlock.FontFamilyProperty, "FontGrid");
        BindResource(activityText, TextBlock.FontSizeProperty, "FontLog");
        BindResource(activityText, TextBlock.ForegroundProperty, "LogPlain");
        activityText.TextTrimming = TextTrimming.CharacterEllipsis;
        activityText.VerticalAlignment = VerticalAlignment.Center;
        activityRow.Children.Add(activityText);
        terminal.Children.Add(activityRow);

        // Column order is: PS switch, CMD switch, folder button, command box (star), history
        // button, run button. Only the box stretches.
        var commandRow = Named(names, new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,Auto,*,Auto,Auto"),
            Margin = new Thickness(0, 6, 0, 0)
        }, "CommandRow");
        Grid.SetRow(commandRow, 4);

        commandRow.Children.Add(Cell(SwitchButton(names, "ShellPwsh", "PS", new Thickness(0, 0, 4, 0),
            "Оболочка команды: PowerShell программы (App\\BriterelPs.exe)."), 0, 0));
        commandRow.Children.Add(Cell(SwitchButton(names, "ShellCmd", "CMD", new Thickness(0, 0, 6, 0),
            "Оболочка команды: cmd."), 0, 1));
        commandRow.Children.Add(Cell(IconButton(names, "CommandFolderButton", "tool", new Thickness(0, 0, 6, 0),
            "Рабочая папка команды: по умолчанию папка программы.", "folder"), 0, 2));

        var commandBox = Named(names, new TextBox
        {
            Classes = { "masks" },
            PlaceholderText = "команда",
            MinHeight = 24,
            Height = 24,
            Padding = new Thickness(8, 0, 8, 0),
            VerticalContentAlignment = VerticalAlignment.Center
        }, "CommandBox");
        ToolTip.SetTip(commandBox, "Команда для выбранной оболочки. Enter - запустить; стрелки вверх и вниз - прежние команды.");
        commandRow.Children.Add(Cell(commandBox, 0, 3));

        commandRow.Children.Add(Cell(IconButton(names, "CommandHistoryButton", "tool", new Thickness(4, 0, 4, 0),
            "Прежние и закреплённые команды: выбрать, закрепить, убрать.", "list"), 0, 4));
        commandRow.Children.Add(Cell(IconButton(names, "CommandRunButton", "tool", new Thickness(0),
            "Запустить команду. Во время операции команда встаёт в очередь и идёт после неё.", "play"), 0, 5));
        terminal.Children.Add(commandRow);

        var card = new Border
        {
            Classes = { "card" },
            Padding = new Thickness(9, 7, 8, 8),
            Child = terminal
        };
        Grid.SetRow(card, 1);
        return card;
    }

    /// <summary>
    /// The sheet is a hidden frame spanning shell rows 1 to 3, covering the section row and the
    /// zones when visible. Inside, the close button is layered over the scroll viewer at the top
    /// right, and the body is capped at 1120 pixels and centred.
    /// </summary>
    private static Border BuildSheetHost(NameScope names)
    {
        var sheetBody = Named(names, new StackPanel
        {
            Spacing = 6,
            MaxWidth = 1120,
            HorizontalAlignment = HorizontalAlignment.Center
        }, "SheetBody");

        var sheetScroll = Named(names, new ScrollViewer
        {
            Margin = new Thickness(22, 18, 22, 18),
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = sheetBody
        }, "SheetScroll");

        var sheetClose = IconButton(names, "SheetClose", "tool", new Thickness(0, 10, 12, 0),
            "Закрыть и вернуться к разделам (Esc).", "x");
        sheetClose.HorizontalAlignment = HorizontalAlignment.Right;
        sheetClose.VerticalAlignment = VerticalAlignment.Top;

        // A plain Panel stacks both children in the same space, and the close button, added last,
        // stays on top of scrolled content.
        var layers = new Panel();
        layers.Children.Add(sheetScroll);
        layers.Children.Add(sheetClose);

        var sheetHost = Named(names, new Border
        {
            Classes = { "frame" },
            IsVisible = false,
            Child = layers
        }, "SheetHost");
        Grid.SetRow(sheetHost, 1);
        Grid.SetRowSpan(sheetHost, 3);
        return sheetHost;
    }

    /// <summary>
    /// The status bar occupies shell row 4. The status text takes the star column and trims, while
    /// the progress bar and stop button start hidden in Auto columns and so take no width until
    /// shown.
    /// </summary>
    private static Grid BuildStatusBar(NameScope names)
    {
        var statusBar = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
            Margin = new Thickness(2, 7, 0, 0),
            MinHeight = 26
        };
        Grid.SetRow(statusBar, 4);

        statusBar.Children.Add(Named(names, new TextBlock
        {
            Classes = { "status" },
            Text = "Готово.",
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 18, 0)
        }, "StatusText"));

        // The range is 0 to 100, so a value reads as a percentage: 37 fills 37% of the 240-pixel track.
        var progressBar = Named(names, new ProgressBar
        {
            Minimum = 0,
            Maximum = 100,
            Width = 240,
            Height = 6,
            Margin = new Thickness(0, 0, 10, 0),
            VerticalAlignment = VerticalAlignment.Center,
            IsVisible = false
        }, "ProgressBar");
        Grid.SetColumn(progressBar, 1);
        statusBar.Children.Add(progressBar);

        var stopContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        stopContent.Children.Add(IconPath("square"));
        stopContent.Children.Add(new TextBlock { Text = "СТОП" });

        // The stop button combines two classes, small and burn, and starts hidden until something
        // makes it visible by name.
        var stopButton = Named(names, new Button
        {
            Classes = { "small", "burn" },
            IsVisible = false,
            Content = stopContent
        }, "StopButton");
        ToolTip.SetTip(stopButton, "Остановить идущую операцию. Она останавливается сама в ближайшей безопасной точке. Повторное нажатие через несколько секунд завершает операцию сразу.");
        Grid.SetColumn(stopButton, 2);
        statusBar.Children.Add(stopButton);

        return statusBar;
    }

    /// <summary>
    /// Sets Name and registers the element under the same string, then returns it so calls can wrap
    /// a constructor inline. Every named control in the window passes through here.
    /// </summary>
    private static T Named<T>(NameScope names, T element, string name) where T : StyledElement
    {
        element.Name = name;
        names.Register(name, element);
        return element;
    }

    /// <summary>
    /// Sets both attached grid positions and returns the same control, so it can be used inside an
    /// Add call. Passing row 0 merely restates the default.
    /// </summary>
    private static T Cell<T>(T control, int row, int column) where T : Control
    {
        Grid.SetRow(control, row);
        Grid.SetColumn(control, column);
        return control;
    }

    /// <summary>
    /// GetResourceObservable yields the value stored under the key and pushes updates when that
    /// resource changes, so the property follows it.
    /// </summary>
    private static void BindResource(Control target, AvaloniaProperty property, string key)
    {
        target.Bind(property, target.GetResourceObservable(key));
    }

    /// <summary>
    /// The Path carries no geometry here; only its icon class and the icon name stored in Tag set
    /// it apart.
    /// </summary>
    private static Path IconPath(string icon)
    {
        return new Path { Classes = { "icon" }, Tag = icon };
    }

    /// <summary>
    /// The content is typed as object, so callers pass either a text label or an icon Path. Each
    /// button is registered and given a tooltip.
    /// </summary>
    private static ToggleButton SwitchButton(NameScope names, string name, object content, Thickness margin, string tip)
    {
        var button = Named(names, new ToggleButton
        {
            Classes = { "switch" },
            Content = content,
            Margin = margin
        }, name);
        ToolTip.SetTip(button, tip);
        return button;
    }

    /// <summary>
    /// The radio toggle type gives each theme entry a checkable state; the header text is the only
    /// label.
    /// </summary>
    private static MenuItem ThemeItem(NameScope names, string name, string header)
    {
        return Named(names, new MenuItem
        {
            Header = header,
            ToggleType = MenuItemToggleType.Radio
        }, name);
    }

    /// <summary>
    /// Every call shown passes "tool" as the class. The content is always a single icon Path, so
    /// the tooltip is the button's only text.
    /// </summary>
    private static Button IconButton(NameScope names, string name, string cssClass, Thickness margin, string tip, string icon)
    {
        var button = Named(names, new Button
        {
            Classes = { cssClass },
            Margin = margin,
            Content = IconPath(icon)
        }, name);
        ToolTip.SetTip(button, tip);
        return button;
    }

    /// <summary>
    /// Builds an icon followed by a text label, with the small class and a fixed 4-pixel right
    /// margin, so consecutive label buttons are evenly spaced.
    /// </summary>
    private static Button LabelButton(NameScope names, string name, string tip, string icon, string label)
    {
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        content.Children.Add(IconPath(icon));
        content.Children.Add(new TextBlock { Text = label });

        var button = Named(names, new Button
        {
            Classes = { "small" },
            Margin = new Thickness(0, 0, 4, 0),
            Content = content
        }, name);
        ToolTip.SetTip(button, tip);
        return button;
    }

    /// <summary>
    /// Card titles are not registered in the name scope, so they are not reachable by name; each
    /// carries only its text and tooltip.
    /// </summary>
    private static TextBlock CardTitle(string text, string tip)
    {
        var title = new TextBlock
        {
            Classes = { "cardtitle" },
            Text = text,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0)
        };
        ToolTip.SetTip(title, tip);
        return title;
    }

    /// <summary>
    /// The box has a fixed height of 24, set the same as MinHeight, so it does not grow with its
    /// content. The automation id is set apart from the control name.
    /// </summary>
    private static TextBox FolderBox(NameScope names, string name, string automationId, string tip)
    {
        var box = Named(names, new TextBox
        {
            Classes = { "masks" },
            Height = 24,
            MinHeight = 24,
            Padding = new Thickness(8, 0, 8, 0),
            VerticalContentAlignment = VerticalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        }, name);
        AutomationProperties.SetAutomationId(box, automationId);
        ToolTip.SetTip(box, tip);
        return box;
    }

    /// <summary>
    /// Only the column is set; the row stays at its default 0, which is the facts grid's only row.
    /// </summary>
    private static Border Fact(Control child, int column, string tip)
    {
        var fact = new Border { Classes = { "fact" }, Child = child };
        Grid.SetColumn(fact, column);
        ToolTip.SetTip(fact, tip);
        return fact;
    }

    /// <summary>
    /// Each value starts as a dash with the idle class, next to num and fact, until its text and
    /// classes are changed through its registered name.
    /// </summary>
    private static TextBlock FactValue(NameScope names, string name)
    {
        return Named(names, new TextBlock
        {
            Classes = { "num", "fact", "idle" },
            Text = "—"
        }, name);
    }
}
