using System.Text.Json;
using System.Text.Json.Serialization;

namespace FenraVio.Core;

/// <summary>A screen of the catalogue, made up of cards.</summary>
public sealed class Page
{
    public bool Source { get; set; }
    public bool State { get; set; }

    /// <summary>
    /// Back-reference filled after loading; it is not read from the catalogue, so it stays null
    /// until then.
    /// </summary>
    [JsonIgnore] public Section? Section { get; set; }

    /// <summary>The name of the screen, in the language the user reads.</summary>
    [JsonIgnore] public string Name => Words.Pick(TitleRu, Title);
    /// <summary>What the screen is for, in one line.</summary>
    [JsonIgnore] public string Line => Words.Pick(AboutRu, About);

    /// <summary>Every operation on the screen's cards, each card's own operations before its guests.</summary>
    public IEnumerable<Node> Operations() => Cards.SelectMany(card => card.Operations.Concat(card.Guests));

    /// <summary>
    /// Serialized fields default to empty rather than null, so the name and line getters can read
    /// them without null checks when the catalogue leaves them out.
    /// </summary>
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string TitleRu { get; set; } = "";
    public string Icon { get; set; } = "";
    public string About { get; set; } = "";
    public string AboutRu { get; set; } = "";
    /// <summary>
    /// Empty unless the catalogue lists entries for it.
    /// </summary>
    public List<string> Away { get; set; } = [];
    public List<Card> Cards { get; set; } = [];
}

/// <summary>A card on a screen: one thing the screen is about, with the operations that do it.</summary>
public sealed class Card
{
    /// <summary>
    /// Set after loading, like the other back-references, and ignored by the serializer.
    /// </summary>
    [JsonIgnore] public Page? Page { get; set; }

    /// <summary>The block heading above this card, taken from the block's name.</summary>
    [JsonIgnore] public string BlockName => Words.Pick(BlockRu, Block);

    /// <summary>The name the card carries in the current language.</summary>
    [JsonIgnore] public string Name => Words.Pick(TitleRu, Title);

    /// <summary>The operation whose form the card shows: on a "pick" card the chosen one, otherwise the first.</summary>
    [JsonIgnore] public Node? FormOf =>
        Kind == "pick"
            ? Operations.FirstOrDefault(node => node.Id == Chosen) ?? Operations.FirstOrDefault()
            : Operations.FirstOrDefault();

    /// <summary>
    /// Defaults to "op"; only "pick" changes which operation FormOf returns.
    /// </summary>
    public string Kind { get; set; } = "op";
    public string Id { get; set; } = "";
    public string View { get; set; } = "";
    public string WhenPicked { get; set; } = "";
    public string State { get; set; } = "";
    public string Block { get; set; } = "";
    public string BlockRu { get; set; } = "";
    public string Icon { get; set; } = "";
    public string Tone { get; set; } = "";
    public string Title { get; set; } = "";
    public string TitleRu { get; set; } = "";
    public string About { get; set; } = "";
    public string AboutRu { get; set; } = "";

    /// <summary>
    /// A card with no operations gives a null FormOf, so callers must handle that.
    /// </summary>
    public List<Node> Operations { get; set; } = [];
    /// <summary>
    /// Guests are listed after the card's own operations by Page.Operations.
    /// </summary>
    public List<Node> Guests { get; set; } = [];

    /// <summary>The operation the user has picked here, if any.</summary>
    [JsonIgnore] public string Chosen { get; set; } = "";
}

/// <summary>Something the user can do: a button, with its form and what it is allowed to be.</summary>
public sealed class Node
{
    /// <summary>
    /// Read from the catalogue as is; nothing in these classes derives it.
    /// </summary>
    public bool Runs { get; set; }

    /// <summary>Whether this operation runs as it stands, with no form first.</summary>
    public bool Direct { get; set; }

    /// <summary>
    /// Back-references to the owning screen and card, set after loading and never written back to
    /// JSON.
    /// </summary>
    [JsonIgnore] public Page? Page { get; set; }

    [JsonIgnore] public Card? Card { get; set; }

    /// <summary>The name the button carries in the current language: the borrowed place name when there is one,
    /// otherwise the operation's own name.</summary>
    [JsonIgnore] public string Name => Words.Pick(PlaceTitleRu, PlaceTitle) is { Length: > 0 } borrowed
        ? borrowed
        : Words.Pick(TitleRu, Title);

    /// <summary>The operation's own name, what it is called in the catalogue, whatever place it was borrowed for.</summary>
    [JsonIgnore] public string OwnName => Words.Pick(TitleRu, Title);

    /// <summary>One line on what the operation does.</summary>
    [JsonIgnore] public string About => Words.Pick(DescriptionRu, Description);
    /// <summary>
    /// Tooltip text in the current language, English when the Russian one is empty.
    /// </summary>
    [JsonIgnore] public string Tip => Words.Pick(TooltipRu, Tooltip);

    /// <summary>The icon the user sees: the one this card borrowed, when the operation belongs elsewhere.</summary>
    [JsonIgnore] public string Sign => PlaceIcon.Length > 0 ? PlaceIcon : Icon;
    /// <summary>
    /// Same rule as Sign: a borrowed tone wins whenever it is non-empty.
    /// </summary>
    [JsonIgnore] public string Look => PlaceTone.Length > 0 ? PlaceTone : Tone;

    /// <summary>Whether the operation is marked dangerous.</summary>
    [JsonIgnore] public bool Dangerous => Kind == "dangerous";
    /// <summary>
    /// True only for the exact risk level "secret_export"; any other spelling counts as not secret.
    /// </summary>
    [JsonIgnore] public bool Secret => RiskLevel == "secret_export";

    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string TitleRu { get; set; } = "";
    public string Description { get; set; } = "";
    public string DescriptionRu { get; set; } = "";
    public string Tooltip { get; set; } = "";
    public string TooltipRu { get; set; } = "";
    /// <summary>
    /// Kind "dangerous" is what makes Dangerous true.
    /// </summary>
    public string Kind { get; set; } = "";
    public string RiskLevel { get; set; } = "";
    public string ActionTone { get; set; } = "";
    public string Icon { get; set; } = "";
    public string Tone { get; set; } = "";

    /// <summary>The name this card gives an operation it borrows. Empty falls back to the operation's own name.</summary>
    public string PlaceTitle { get; set; } = "";
    /// <summary>
    /// Checked together with PlaceTitle through Words.Pick, so a Russian-only borrowed name still
    /// counts when the interface is in Russian.
    /// </summary>
    public string PlaceTitleRu { get; set; } = "";
    /// <summary>The icon and tone this card borrows for the same reason.</summary>
    public string PlaceIcon { get; set; } = "";
    public string PlaceTone { get; set; } = "";

    public string Is { get; set; } = "";

    /// <summary>
    /// Values stay as raw JsonElement, so their type is only known when they are read.
    /// </summary>
    public Dictionary<string, JsonElement> Parameters { get; set; } = [];
    public string Form { get; set; } = "";
    public List<Field> Fields { get; set; } = [];

    /// <summary>One field to a row, however wide the form is.</summary>
    public bool Squeeze { get; set; }
}

/// <summary>One control on an operation's form.</summary>
public sealed class Field
{
    /// <summary>
    /// An unset JsonElement has ValueKind Undefined, which FieldKinds.Text turns into "".
    /// </summary>
    public JsonElement Default { get; set; }
    public int GroupOrder { get; set; }
    public bool FullWidth { get; set; }
    public bool Advanced { get; set; }
    public bool GroupBlocks { get; set; }

    /// <summary>The placeholder shown in the control, in the current language.</summary>
    [JsonIgnore] public string Prompt => Words.Pick(PlaceholderRu, Placeholder);

    /// <summary>
    /// Null means the catalogue gave no bound or step.
    /// </summary>
    public double? Min { get; set; }
    public double? Max { get; set; }
    public double? Step { get; set; }
    public int MinSelected { get; set; }
    public int Rows { get; set; }
    public bool Hidden { get; set; }
    /// <summary>
    /// Compared with FieldKinds.Matches, where a null or empty condition never matches.
    /// </summary>
    public Dictionary<string, JsonElement>? VisibleWhen { get; set; }
    public Dictionary<string, JsonElement>? HiddenWhen { get; set; }
    public bool PreserveSelection { get; set; }
    public bool Searchable { get; set; }
    public bool Filter { get; set; }
    public double CacheSeconds { get; set; }

    public string Id { get; set; } = "";
    public string Kind { get; set; } = "";
    public string Display { get; set; } = "";
    public string Group { get; set; } = "";
    public string Route { get; set; } = "";
    public string Label { get; set; } = "";
    public string LabelRu { get; set; } = "";
    public string Hint { get; set; } = "";
    public string HintRu { get; set; } = "";
    public string Tooltip { get; set; } = "";
    public string TooltipRu { get; set; } = "";
    public string Placeholder { get; set; } = "";
    public string PlaceholderRu { get; set; } = "";

    /// <summary>The control's own name, in the language the user reads.</summary>
    [JsonIgnore] public string Name => Words.Pick(LabelRu, Label);

    /// <summary>The line the control says about itself — what to type in it, what it is for.</summary>
    [JsonIgnore] public string Note => Words.Pick(HintRu, Hint);

    public List<Option> Options { get; set; } = [];
    public string OptionsSource { get; set; } = "";
    public List<string> DependsOn { get; set; } = [];
    public string View { get; set; } = "";
    public List<Preset> Presets { get; set; } = [];
    /// <summary>
    /// A field whose options come from a source is dynamic; one with a route is not drawn on this
    /// form.
    /// </summary>
    [JsonIgnore] public bool Dynamic => OptionsSource.Length > 0;
    [JsonIgnore] public bool Routed => Route.Length > 0;
    /// <summary>
    /// Accepts both underscore and hyphen spellings, plus two other names, as badge fields.
    /// </summary>
    [JsonIgnore] public bool Badges => Kind is "info_badges" or "info-badges" or "static_badges" or "badges";
    [JsonIgnore] public bool Password => Kind == "password";

    /// <summary>Whether the control is drawn at all: hidden or routed elsewhere, it is not.</summary>
    [JsonIgnore] public bool Drawn => !Routed && !Hidden;

    public string Target { get; set; } = "";
    public List<string> Extensions { get; set; } = [];

    /// <summary>The control's hint, followed by its tooltip when it has both.</summary>
    [JsonIgnore] public string Tip
    {
        get
        {
            string more = Words.Pick(TooltipRu, Tooltip);
            // Hint and tooltip are joined by a blank line; with only one of them, that one is
            // returned on its own.
            if (Note.Length > 0 && more.Length > 0) return Note + "\n\n" + more;
            return Note.Length > 0 ? Note : more;
        }
    }

    /// <summary>What sits in the control when the window opens.</summary>
    [JsonIgnore] public JsonElement DefaultInUse => Default;

    public string Pins { get; set; } = "";
    public string CardActions { get; set; } = "";
}

/// <summary>One choice a select or radio field offers.</summary>
public sealed class Option
{
    /// <summary>
    /// Kept raw; Key turns it into text for comparing, so the number 1 and the string "1" give the
    /// same key.
    /// </summary>
    public JsonElement Value { get; set; }
    public bool Header { get; set; }
    public bool Note { get; set; }
    public bool Default { get; set; }
    public bool Beta { get; set; }
    public bool Installer { get; set; }
    public bool Archive { get; set; }
    public bool Page { get; set; }
    public bool Behind { get; set; }
    public bool Pinned { get; set; }

    /// <summary>The option's own name, in the language the user reads.</summary>
    [JsonIgnore] public string Name => Words.Pick(LabelRu, Label);

    /// <summary>The option's tooltip, or its hint when it has no tooltip.</summary>
    [JsonIgnore] public string Tip => Words.Pick(TooltipRu, Tooltip) is { Length: > 0 } tip ? tip : Words.Pick(HintRu, Hint);

    /// <summary>The option's summary line, in the language the user reads.</summary>
    [JsonIgnore] public string Said => Words.Pick(SummaryRu, Summary);

    /// <summary>The option's value as text.</summary>
    [JsonIgnore] public string Key => FieldKinds.Text(Value);

    /// <summary>
    /// Group heading in the current language, with the same English fallback.
    /// </summary>
    [JsonIgnore] public string GroupName => Words.Pick(GroupRu, Group);

    public string Label { get; set; } = "";
    public string LabelRu { get; set; } = "";

    public string Hint { get; set; } = "";
    public string HintRu { get; set; } = "";
    public string Tooltip { get; set; } = "";
    public string TooltipRu { get; set; } = "";

    /// <summary>A short line on the option's current state, or empty where nothing is worth saying.</summary>
    public string Summary { get; set; } = "";
    public string SummaryRu { get; set; } = "";
    public string Group { get; set; } = "";
    public string GroupRu { get; set; } = "";
    public string Tone { get; set; } = "";
    public string Accent { get; set; } = "";

    public List<string> Apps { get; set; } = [];
    public string InstallerId { get; set; } = "";
    public string PortableId { get; set; } = "";
    /// <summary>The process names that show this application is running right now.</summary>
    public string Running { get; set; } = "";
    /// <summary>The newest version of this tool the catalogue knows.</summary>
    public string Newest { get; set; } = "";

    /// <summary>Whether every word typed is in the option's name, its group (a chat's project)
    /// or its key (a chat's id), whatever the case; nothing typed matches everything.</summary>
    public bool Matches(string query) =>
        query.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).All(word =>
            Name.Contains(word, StringComparison.CurrentCultureIgnoreCase)
            || GroupName.Contains(word, StringComparison.CurrentCultureIgnoreCase)
            || Key.Contains(word, StringComparison.CurrentCultureIgnoreCase));
}

/// <summary>A named combination of field values an operation offers.</summary>
public sealed class Preset
{
    /// <summary>
    /// A condition on current field values, in the same form as Field.VisibleWhen.
    /// </summary>
    public Dictionary<string, JsonElement>? VisibleWhen { get; set; }

    public string Id { get; set; } = "";
    public string Label { get; set; } = "";
    public string LabelRu { get; set; } = "";
    public string Tooltip { get; set; } = "";
    public string TooltipRu { get; set; } = "";
    public string Hint { get; set; } = "";
    public string HintRu { get; set; } = "";

    /// <summary>The preset's own name, in the language the user reads.</summary>
    [JsonIgnore] public string Name => Words.Pick(LabelRu, Label);

    /// <summary>The preset's tooltip, or its hint when it has no tooltip.</summary>
    [JsonIgnore] public string Tip => Words.Pick(TooltipRu, Tooltip) is { Length: > 0 } tip ? tip : Words.Pick(HintRu, Hint);

    /// <summary>
    /// Values, choices and toggles the preset applies, keyed by field id.
    /// </summary>
    public Dictionary<string, JsonElement> Values { get; set; } = [];
    public Dictionary<string, string> Pick { get; set; } = [];
    public Dictionary<string, JsonElement> Toggle { get; set; } = [];
}

/// <summary>Chooses between the Russian and the English text of the catalogue.</summary>
public static class Words
{
    /// <summary>The Russian text when the interface is in Russian and there is one, otherwise the English.</summary>
    public static string Pick(string ru, string en) => Lang.Code == "ru" && ru.Length > 0 ? ru : en;
}
