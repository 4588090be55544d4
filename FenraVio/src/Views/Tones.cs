#pragma warning disable IDE0005
using System.Collections.Generic;
using Avalonia;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;

namespace FenraVio.Views;

// The accent tones: one tone per role (driver, engine), never per genre.
public static class Tones
{
    // A colour mixed over the panel, and a layer settling onto one.
    static Color Mix(Color a, double share, Color b) => Color.FromRgb(
        (byte)(a.R * share + b.R * (1 - share)),
        (byte)(a.G * share + b.G * (1 - share)),
        (byte)(a.B * share + b.B * (1 - share)));

    /// <summary>
    /// The veil's alpha becomes the share. A veil with A = 128 counts for about 0.50 over the
    /// ground.
    /// </summary>
    static Color Over(Color veil, Color ground) =>
        Mix(Color.FromRgb(veil.R, veil.G, veil.B), veil.A / 255d, ground);

    // One theme colour as the theme will draw it, whatever palette is loaded.
    static Color Theme(string key, string fallback) =>
        Application.Current?.TryGetResource(key, Application.Current.ActualThemeVariant, out var got) == true &&
        got is ISolidColorBrush brush
            ? brush.Color
            : Color.Parse(fallback);

    /// <summary>
    /// These three brushes are fixed colours: they don't follow the theme and aren't held in the
    /// per-theme cache.
    /// </summary>
    public static readonly IBrush Installer = new SolidColorBrush(Color.Parse("#7cba75"));
    public static readonly IBrush Archive = new SolidColorBrush(Color.Parse("#c25a72"));
    public static readonly IBrush PageLink = new SolidColorBrush(Color.Parse("#5fa8d8"));
    // The brushes built so far, per tone, for the current theme.
    static readonly Dictionary<string, Dictionary<string, IBrush>> Made = new();

    // The accent per tone; a tone not listed draws as "default". "plain"
    // draws like the button it replaces — panel-coloured fill, theme ink.
    // Rims only go full weight in "gold" and "latest".
    static readonly Dictionary<string, string> Accents = new()
    {
        ["runtime"] = "#8ca2ba",
        ["archive"] = "#a58bd4",
        ["browser"] = "#47b3df",
        ["vpn"] = "#788df0",
        ["messenger"] = "#62a5dc",
        ["security"] = "#7d9cc7",
        ["cloud"] = "#6ebdcc",
        ["ai"] = "#b681d5",
        ["pkms"] = "#a7b96a",
        ["office"] = "#7fa6d8",
        ["creator"] = "#d28a66",
        ["audio"] = "#c7a45e",
        ["video"] = "#c87891",
        ["dev"] = "#39a88e",
        ["terminal"] = "#50a2b8",
        ["disk"] = "#88a966",
        ["benchmark"] = "#c28d55",
        ["hardware"] = "#92aa66",
        ["utility"] = "#9fa36e",
        ["network"] = "#6fa9c6",
        ["default"] = "#7f91a5",
        ["plain"] = "#7f91a5",
        ["gold"] = "#e6bf4f",
        ["latest"] = "#4fb36a",
        // Test build lineages: amber, the colour of "not for everyone".
        ["beta"] = "#c98a3e"
    };

    // A tone's brushes are built on first use and kept; the cache follows
    // the theme, so switching between dark and light builds them fresh once.
    static ThemeVariant _madeFor;

    /// <summary>Drops the tones built so far, so a theme colour changed in place reaches them.</summary>
    public static void Forget() => Made.Clear();

    public static Tones.Look Of(string tone)
    {
        var theme = Application.Current?.ActualThemeVariant;
        // Theme variants are compared by reference. Any change of variant empties the cache, so
        // every tone is rebuilt once for the new theme.
        if (!ReferenceEquals(theme, _madeFor)) { Made.Clear(); _madeFor = theme; }

        // An unlisted tone is cached under its own name but built from the "default" accent.
        if (!Made.TryGetValue(tone, out var made))
            Made[tone] = made = Make(tone);

        // These keys must match the ones Make writes, or the lookup throws KeyNotFoundException.
        return new Tones.Look(made["ToneRim"], made["ToneRimOver"], made["ToneRimOn"],
            made["ToneWash"], made["ToneWashOver"], made["ToneWashOn"], made["ToneBoxRim"],
            made["ToneBox"], made["ToneFill"], made["ToneFillRim"], made["ToneInk"]);
    }

    static Dictionary<string, IBrush> Make(string tone)
    {
        var brushes = new Dictionary<string, IBrush>();

        var accent = Color.Parse(Accents.TryGetValue(tone, out var hex)
            ? hex
            : Accents["default"]);
        // The hex fallback applies when the key is missing or the resource isn't a solid-colour
        // brush.
        var panel = Theme("PanelBg", "#0e1114");
        // The separator colour is first settled onto the panel, then only 20% of it is kept. This
        // gives a rim barely off the panel colour.
        var hairline = Mix(Over(Theme("SepInk", "#2a343a"), panel), 0.2, panel);
        // "Plain" draws as a button: the panel below, the theme's own ink,
        // and the theme accent on its rim when hovered or held.
        var plain = tone == "plain";
        // This is the theme's own accent, used where "plain" needs a highlight.
        var themeAccent = Theme("Quasar", "#58a6ff");
        var bright = tone == "gold" || tone == "latest";

        // Rim: a hairline at rest, stronger under the pointer, strongest
        // when held. "Latest"/"gold" always draw it at full weight.
        brushes["ToneRim"] = new SolidColorBrush(plain ? hairline : Mix(accent, tone == "gold" ? 0.45 : (bright ? 0.30 : 0.07), hairline));
        // Hover gives the accent more weight than rest: 0.32 against 0.07, or 0.70 for "gold" and
        // "latest".
        brushes["ToneRimOver"] = new SolidColorBrush(plain ? Mix(themeAccent, 0.30, hairline) : Mix(accent, bright ? 0.70 : 0.32, hairline));
        var rimOn = Mix(themeAccent, 0.30, panel);
        // A held "plain" tone shares its colour with its held wash, so rim and fill merge.
        brushes["ToneRimOn"] = new SolidColorBrush(plain ? rimOn : Mix(accent, bright ? 0.95 : 0.70, hairline));

        // The under layer: "plain" reads as a solid button — the panel.
        // The hover wash is a touch stronger than the idle ground so the
        // cursor's presence lands; the held wash is stronger still.
        brushes["ToneWash"] = new SolidColorBrush(plain ? panel : Mix(accent, tone == "gold" ? 0.22 : tone == "latest" ? 0.14 : 0.07, panel));
        // "Latest" idles stronger than the rest (0.14), so its hover and held washes rise from there.
        brushes["ToneWashOver"] = new SolidColorBrush(plain ? panel : Mix(accent, tone == "gold" ? 0.26 : tone == "latest" ? 0.18 : 0.1, panel));
        brushes["ToneWashOn"] = new SolidColorBrush(plain ? rimOn : Mix(accent, tone == "gold" ? 0.30 : tone == "latest" ? 0.22 : 0.13, panel));

        // The small box and the lit fill: "plain" takes the theme accent.
        var stand = plain ? themeAccent : accent;
        brushes["ToneBoxRim"] = new SolidColorBrush(Mix(stand, 0.80, hairline));
        brushes["ToneBox"] = new SolidColorBrush(Mix(stand, 0.12, panel));
        brushes["ToneFill"] = new SolidColorBrush(Mix(stand, 0.74, panel));
        // Mixing with white lifts the lit rim above the fill. For example, a channel of 100
        // becomes 100·0.88 + 255·0.12 ≈ 118.
        brushes["ToneFillRim"] = new SolidColorBrush(Mix(stand, 0.88, Colors.White));
        brushes["ToneInk"] = new SolidColorBrush(tone switch
        {
            // Fixed colours for the gold and latest tones, not
            // theme-dependent.
            "gold" => Color.Parse("#f2d98a"),
            "latest" => Color.Parse("#b9e8c4"),
            _ => Theme("TextMain", "#edf2f4")
        });

        return brushes;
    }

    // A tone as the view takes it: one record with every brush named.
    public sealed record Look(
        IBrush Rim, IBrush RimOver, IBrush RimOn,
        IBrush Wash, IBrush WashOver, IBrush WashOn,
        IBrush BoxRim, IBrush Box, IBrush Fill, IBrush FillRim, IBrush Ink);

    /// <summary>The default tone with the theme's muted text colour for its ink.</summary>
    public static Look Muted => Of("default") with { Ink = new SolidColorBrush(Theme("TextMuted", "#8a979f")) };
}
