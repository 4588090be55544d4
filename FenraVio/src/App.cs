/*
 * Builds the application's look from four fixed palettes and a set of class styles. Each palette
 * becomes its own theme variant, so one variant, and so one palette, is active at a time. The
 * variant inherits from Dark or Light, so Fluent draws its controls with matching built-in
 * colours. Initialize fills one resource dictionary of brushes per variant and adds the class
 * styles. Those styles refer to colours only by key, so switching the requested variant or calling
 * Paint recolours live controls. Variant maps a theme menu name to the variant that Paint,
 * Initialize and the requested theme all use.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using FenraVio.Views;
using Path = Avalonia.Controls.Shapes.Path;

namespace FenraVio;

/// <summary>The application: the Fluent theme, the four palettes of the theme menu, fonts and sizes
/// as resources, and the styles of the classes the window sets.</summary>
public class App : Application
{
    /// <summary>The colour keys every palette holds, in the order the settings sheet lists them.</summary>
    public static readonly string[] Colours =
    [
        "AppBg", "HeadBg", "PanelBg", "ListBg", "SepInk", "TextMain", "TextMuted", "Quasar", "AmberInk",
        "LogPlain", "LogMuted", "LogHead", "LogGood", "LogWarn", "LogBad"
    ];

    /// <summary>The palettes by the theme menu's item names: each its own variant, dark or light
    /// underneath so the Fluent controls draw on the right side.</summary>
    static readonly (string Name, ThemeVariant Base, string[] Hex)[] Palettes =
    [
        ("ThemeCode", ThemeVariant.Dark, ["#1e1e1e", "#181818", "#252526", "#1a1a1a", "#3c3c3c", "#d4d4d4", "#8c8c8c", "#3794ff", "#e2c08d",
            "#cccccc", "#7f848e", "#569cd6", "#89d185", "#cca700", "#f48771"]),
        ("ThemeVault", ThemeVariant.Dark, ["#0b0e11", "#080a0c", "#0e1114", "#090c0e", "#2a343a", "#edf2f4", "#8a979f", "#58a6ff", "#e6bf4f",
            "#d5dde2", "#7b8891", "#7fb6e6", "#6fcf8a", "#e0b45a", "#ff7b72"]),
        ("ThemeDark", ThemeVariant.Dark, ["#202124", "#1a1b1e", "#2a2b2f", "#1c1d20", "#3f4146", "#e8eaed", "#9aa0a6", "#8ab4f8", "#fdd663",
            "#dadce0", "#9aa0a6", "#8ab4f8", "#81c995", "#fdd663", "#f28b82"]),
        ("ThemeLight", ThemeVariant.Light, ["#f3f4f6", "#e8eaee", "#ffffff", "#f7f8fa", "#d0d7de", "#1f2328", "#59636e", "#0969da", "#9a6700",
            "#24292f", "#6e7781", "#0550ae", "#1a7f37", "#9a6700", "#cf222e"]),
    ];

    /// <summary>
    /// Static initializers run in textual order, so this must stay below Palettes: moved above it,
    /// Palettes would still be null and type initialization would fail. A repeated palette name
    /// makes ToDictionary throw. Each entry's variant key is the palette name, and its inherit
    /// variant is Dark or Light as listed.
    /// </summary>
    static readonly Dictionary<string, ThemeVariant> Variants = Palettes.ToDictionary(p => p.Name, p => new ThemeVariant(p.Name, p.Base));

    /// <summary>A theme menu item's variant; an unknown name gives Code Dark, the default.</summary>
    public static ThemeVariant Variant(string theme) => Variants.GetValueOrDefault(theme) ?? Variants["ThemeCode"];

    /// <summary>Sets one colour of a theme: whatever is bound to the key turns at once.</summary>
    public static void Paint(string theme, string key, Color colour)
    {
        ((IResourceDictionary)Current!.Resources.ThemeDictionaries[Variant(theme)])[key] = new SolidColorBrush(colour);
        // The tones are mixed from the theme's colours, so they are built afresh.
        Tones.Forget();
    }

    /// <summary>A size resource (FontBase, FontLog, FontCard), or the fallback without one.</summary>
    public static double SizeOf(string key, double fallback) =>
        Current?.TryGetResource(key, Current.ActualThemeVariant, out var size) == true && size is double d ? d : fallback;

    /// <summary>
    /// Sets up everything before any window exists; the main window is only created later, in
    /// OnFrameworkInitializationCompleted.
    /// </summary>
    public override void Initialize()
    {
        // ThemeCode here matches the Settings default and the fallback in Variant, so a first
        // start and an unknown saved name look the same.
        RequestedThemeVariant = Variant("ThemeCode");
        foreach (var (name, _, hex) in Palettes)
        {
            var colours = new ResourceDictionary();
            // The hex arrays are read by position against Colours. Every palette must list exactly
            // Colours.Length entries in the same order, or a short array throws here. For example,
            // index 7 is "Quasar", which ThemeLight gives "#0969da". A malformed hex string makes
            // Color.Parse throw during startup.
            for (var i = 0; i < Colours.Length; i++) colours[Colours[i]] = new SolidColorBrush(Color.Parse(hex[i]));
            // The key is the same instance that Variant returns, so the dictionary lookup in Paint
            // and the requested variant resolve to this dictionary.
            Resources.ThemeDictionaries[Variants[name]] = colours;
        }
        // The fallbacks after the first name are for machines without it.
        Resources["FontUi"] = new FontFamily("Segoe UI, Noto Sans, DejaVu Sans");
        Resources["FontGrid"] = new FontFamily("Cascadia Mono, Consolas, DejaVu Sans Mono, monospace");
        // The sizes are stored as doubles on purpose: SizeOf accepts a resource only if it is a
        // double. An int such as 13 would fail that check, and SizeOf would return the caller's
        // fallback. These sit in the top-level resources rather than in a theme dictionary, so
        // every variant finds the same value.
        Resources["FontBase"] = 13.0;
        Resources["FontLog"] = 12.0;
        Resources["FontCard"] = 11.5;
        // Looks is added after the Fluent theme. Where both set the same property at the same
        // priority, the later class styles take effect, and the palette accents replace Fluent's
        // defaults.
        Styles.Add(new FluentTheme());
        Styles.Add(Looks());
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Only the classic desktop lifetime gets a main window; under any other lifetime the
        // application starts without one.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.MainWindow = new MainWindow();
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>The look of every class the window sets. Colours are dynamic resources, so a theme
    /// switch or a colour changed in the settings recolours at once.</summary>
    static Styles Looks()
    {
        // Turns a list of property/value pairs into one style. A string value is never set as
        // text: it becomes a dynamic resource reference looked up in the active variant. So (fore,
        // "TextMain") follows the palette brush, and (TextBox.FontSizeProperty, "FontLog")
        // resolves to 12.0. A null value is not a string, so it is set as it stands; this is how
        // the icon style clears Fill.
        static Style Of(Func<Selector?, Selector> selector, params (AvaloniaProperty Property, object Value)[] setters)
        {
            var style = new Style(selector);
            foreach (var (property, value) in setters)
                // A string names a resource key; anything else is the value itself.
                style.Setters.Add(new Setter(property, value is string key ? new DynamicResourceExtension(key) : value));
            return style;
        }
        // Short aliases for the properties most setters use. The presenter alias targets a
        // ContentPresenter, which only selectors that step into a control's template reach.
        var fore = TextBlock.ForegroundProperty;
        var back = Border.BackgroundProperty;
        var rim = Border.BorderBrushProperty;
        var size = TextBlock.FontSizeProperty;
        var weight = TextBlock.FontWeightProperty;
        var family = TextBlock.FontFamilyProperty;
        var presenter = ContentPresenter.BackgroundProperty;
        // OfType matches the exact type only, while Is also matches derived types.
        // Is<Button>().Class("burn") therefore also reaches a ToggleButton carrying that class,
        // but OfType<Button>().Class("tool") does not. The ":checked" selectors react to the
        // toggle's pseudo-class, and Template() steps into the toggle's own template to recolour
        // its ContentPresenter. A tick is transparent by default and becomes opaque only under a
        // checked ToggleButton ancestor. A value set locally on a control outranks these styles;
        // for example, an icon path that sets its own Data keeps it over Icons.Blank.
        return new Styles
        {
            // Frames and cards: the panel colour with a hairline rim.
            Of(x => x.OfType<Border>().Class("headband"), (back, "HeadBg"), (rim, "SepInk"), (Border.BorderThicknessProperty, new Thickness(0, 0, 0, 1)), (Border.PaddingProperty, new Thickness(14, 10))),
            Of(x => x.OfType<Border>().Class("frame"), (back, "PanelBg"), (rim, "SepInk"), (Border.BorderThicknessProperty, new Thickness(1)), (Border.CornerRadiusProperty, new CornerRadius(6))),
            Of(x => x.OfType<Border>().Class("card"), (back, "PanelBg"), (rim, "SepInk"), (Border.BorderThicknessProperty, new Thickness(1)), (Border.CornerRadiusProperty, new CornerRadius(6))),
            Of(x => x.OfType<Border>().Class("hsep"), (rim, "SepInk")),
            Of(x => x.OfType<Border>().Class("listbg"), (back, "ListBg")),
            Of(x => x.OfType<Border>().Class("fact"), (back, "ListBg"), (Border.CornerRadiusProperty, new CornerRadius(4)), (Border.PaddingProperty, new Thickness(7, 3))),
            Of(x => x.OfType<Border>().Class("block"), (back, "ListBg"), (rim, "SepInk"), (Border.BorderThicknessProperty, new Thickness(1)), (Border.CornerRadiusProperty, new CornerRadius(5)), (Border.PaddingProperty, new Thickness(10, 8)), (Layoutable.MarginProperty, new Thickness(0, 0, 0, 8))),
            Of(x => x.OfType<Border>().Class("grp"), (rim, "SepInk"), (Border.BorderThicknessProperty, new Thickness(1)), (Border.CornerRadiusProperty, new CornerRadius(4)), (Border.PaddingProperty, new Thickness(8, 6)), (Layoutable.MarginProperty, new Thickness(0, 0, 0, 6))),
            Of(x => x.OfType<Border>().Class("inner"), (back, "PanelBg")),
            Of(x => x.OfType<Border>().Class("ptile"), (Border.BorderThicknessProperty, new Thickness(1)), (Border.CornerRadiusProperty, new CornerRadius(4)), (Layoutable.MarginProperty, new Thickness(0, 0, 4, 4))),
            Of(x => x.OfType<Border>().Class("tickbox"), (Layoutable.WidthProperty, 14.0), (Layoutable.HeightProperty, 14.0), (Border.BorderThicknessProperty, new Thickness(1)), (Border.CornerRadiusProperty, new CornerRadius(3)), (Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)),
            Of(x => x.OfType<Border>().Class("toast"), (back, "PanelBg"), (rim, "Quasar"), (Border.BorderThicknessProperty, new Thickness(1)), (Border.CornerRadiusProperty, new CornerRadius(6)), (Border.PaddingProperty, new Thickness(14, 10))),
            Of(x => x.OfType<Border>().Class("toast").Descendant().OfType<TextBlock>(), (fore, "TextMain")),

            // Texts.
            Of(x => x.Is<TextBlock>().Class("caption"), (fore, "TextMuted"), (size, 11.0), (Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)),
            Of(x => x.Is<TextBlock>().Class("cardtitle"), (fore, "TextMain"), (weight, FontWeight.Bold), (size, 12.0)),
            Of(x => x.Is<TextBlock>().Class("pagetitle"), (fore, "TextMain"), (weight, FontWeight.SemiBold), (size, 15.0), (Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)),
            Of(x => x.Is<TextBlock>().Class("note"), (fore, "TextMuted")),
            Of(x => x.Is<TextBlock>().Class("warn"), (fore, "LogWarn")),
            Of(x => x.Is<TextBlock>().Class("status"), (fore, "TextMuted")),
            Of(x => x.Is<TextBlock>().Class("factname"), (fore, "TextMuted"), (size, 11.5)),
            Of(x => x.Is<TextBlock>().Class("fact"), (fore, "TextMain")),
            Of(x => x.Is<TextBlock>().Class("num"), (family, "FontGrid")),
            Of(x => x.Is<TextBlock>().Class("idle"), (fore, "TextMuted")),
            Of(x => x.Is<TextBlock>().Class("grp"), (fore, "TextMuted"), (weight, FontWeight.SemiBold), (size, 11.0), (Layoutable.MarginProperty, new Thickness(0, 4, 0, 4))),
            Of(x => x.Is<TextBlock>().Class("fieldname"), (fore, "TextMain")),
            Of(x => x.Is<TextBlock>().Class("blockname"), (fore, "TextMain"), (weight, FontWeight.SemiBold)),
            Of(x => x.Is<TextBlock>().Class("count"), (fore, "TextMuted"), (family, "FontGrid"), (size, 11.0), (Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)),
            Of(x => x.Is<TextBlock>().Class("badge"), (size, 11.0), (weight, FontWeight.SemiBold), (Layoutable.MarginProperty, new Thickness(0, 0, 8, 4))),
            Of(x => x.Is<TextBlock>().Class("badgenumber"), (family, "FontGrid"), (size, 11.0), (Layoutable.MarginProperty, new Thickness(0, 0, 8, 4))),
            Of(x => x.Is<TextBlock>().Class("sectionname"), (weight, FontWeight.SemiBold), (size, 12.0)),

            // Icons: a stroke in the text colour, never filled, one small size.
            Of(x => x.OfType<Path>().Class("icon"), (Path.DataProperty, Icons.Blank), (Shape.StrokeProperty, "TextMain"), (Shape.StrokeThicknessProperty, 1.5), (Shape.FillProperty, null!),
                (Layoutable.WidthProperty, 14.0), (Layoutable.HeightProperty, 14.0), (Shape.StretchProperty, Stretch.Uniform), (Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)),
            // A tick shows only while its toggle is on.
            Of(x => x.OfType<Path>().Class("tick"), (Shape.StrokeProperty, "TextMain"), (Shape.StrokeThicknessProperty, 1.6), (Layoutable.MarginProperty, new Thickness(1.5)), (Visual.OpacityProperty, 0.0)),
            Of(x => x.Is<ToggleButton>().Class(":checked").Descendant().OfType<Path>().Class("tick"), (Visual.OpacityProperty, 1.0)),
            Of(x => x.OfType<Ellipse>().Class("livedot"), (Shape.FillProperty, "LogGood"), (Layoutable.WidthProperty, 8.0), (Layoutable.HeightProperty, 8.0)),

            // Inputs and buttons: Fluent draws them; these set their size and the palette's accents.
            Of(x => x.OfType<TextBox>().Class("masks"), (TextBox.FontFamilyProperty, "FontGrid"), (TextBox.FontSizeProperty, "FontLog")),
            Of(x => x.OfType<Button>().Class("tool"), (Button.PaddingProperty, new Thickness(6, 4)), (Layoutable.MinWidthProperty, 28.0), (Layoutable.HeightProperty, 24.0),
                (Button.HorizontalContentAlignmentProperty, HorizontalAlignment.Center), (Button.VerticalContentAlignmentProperty, VerticalAlignment.Center)),
            Of(x => x.OfType<Button>().Class("small"), (Button.PaddingProperty, new Thickness(8, 2)), (Layoutable.MinHeightProperty, 24.0), (Button.FontSizeProperty, 11.0), (Button.VerticalContentAlignmentProperty, VerticalAlignment.Center)),
            Of(x => x.Is<Button>().Class("burn"), (Button.ForegroundProperty, "LogBad")),
            Of(x => x.Is<Button>().Class("burn").Descendant().OfType<Path>().Class("icon"), (Shape.StrokeProperty, "LogBad")),
            Of(x => x.OfType<Button>().Class("tone"), (Button.HorizontalContentAlignmentProperty, HorizontalAlignment.Center), (Button.VerticalContentAlignmentProperty, VerticalAlignment.Center)),
            Of(x => x.OfType<Button>().Class("dropdown"), (Button.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch), (Button.PaddingProperty, new Thickness(8, 3)), (Layoutable.MinHeightProperty, 26.0)),
            Of(x => x.OfType<FlyoutPresenter>().Class("dropdown"), (FlyoutPresenter.BackgroundProperty, "PanelBg"), (FlyoutPresenter.BorderBrushProperty, "SepInk"), (Layoutable.MinWidthProperty, 380.0),
                // A long row is cut with an ellipsis instead of pushing its buttons out of sight.
                (ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Disabled)),
            Of(x => x.OfType<ToggleButton>().Class("switch"), (Button.PaddingProperty, new Thickness(10, 3)), (Layoutable.MinHeightProperty, 24.0), (Button.FontSizeProperty, 12.0), (Button.VerticalContentAlignmentProperty, VerticalAlignment.Center)),
            Of(x => x.OfType<ToggleButton>().Class("switch").Class(":checked").Template().OfType<ContentPresenter>(), (presenter, "Quasar"), (ContentPresenter.ForegroundProperty, "AppBg")),
            Of(x => x.OfType<ToggleButton>().Class("switch").Class(":checked").Descendant().OfType<Path>().Class("icon"), (Shape.StrokeProperty, "AppBg")),
            Of(x => x.OfType<ToggleButton>().Class("icon"), (Button.PaddingProperty, new Thickness(6, 4))),
            Of(x => x.OfType<ToggleButton>().Class("section"), (Button.HorizontalContentAlignmentProperty, HorizontalAlignment.Center), (Button.PaddingProperty, new Thickness(10, 5))),
            // A tick card draws its own tile; the toggle inside stays see-through in every state.
            Of(x => x.OfType<ToggleButton>().Class("ptick"), (Button.PaddingProperty, new Thickness(8, 5)), (Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                (Button.HorizontalContentAlignmentProperty, HorizontalAlignment.Left), (Button.BorderThicknessProperty, new Thickness(0))),
            Of(x => x.OfType<ToggleButton>().Class("ptick").Template().OfType<ContentPresenter>(), (presenter, Brushes.Transparent)),
        };
    }
}
