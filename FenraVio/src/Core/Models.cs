using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FenraVio.Core;

/// <summary>The description the console command produces by `describe` - the one shape
/// everything in the GUI is drawn from.</summary>
public sealed class Described
{
    public string Version { get; set; } = "";
    public ProjectPaths Paths { get; set; } = new();
    public Layout Layout { get; set; } = new();
    public List<Node> CardOperations { get; set; } = new();
    public Dictionary<string, List<Field>> Forms { get; set; } = new();

    static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true,
        // A number may arrive as a string - read it as the number it is.
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
    };

    public static Described Parse(string json)
    {
        // The literal "null" deserializes to null, and is turned into an error rather than an
        // empty description.
        var d = JsonSerializer.Deserialize<Described>(json, Json) ?? throw new JsonException("the console command gave no description");

        // The tree points back up, so set the links after reading; a form's fields are shared by
        // every operation that names it.
        foreach (var section in d.Layout.Sections)
            foreach (var page in section.Pages)
            {
                page.Section = section;
                foreach (var card in page.Cards)
                {
                    card.Page = page;
                    // A pick card with no operations keeps Chosen unset.
                    if (card.Kind == "pick" && card.Operations.Count > 0)
                        card.Chosen = card.Operations[0].Id;  // what shows before the menu is read or opened
                    foreach (var node in card.Operations.Concat(card.Guests))
                    { node.Page = page; node.Card = card; }
                }
            }
        // Runs after the tree links are set; the card operations are included because they may
        // name forms too.
        foreach (var node in d.Operations().Concat(d.CardOperations))
        {
            // Fields given inline win over the named form, and an operation naming no form keeps
            // an empty field list.
            if (node.Fields.Count > 0 || node.Form.Length == 0) continue;
            if (!d.Forms.TryGetValue(node.Form, out var fields))
                throw new JsonException($"the operation {node.Id} names a form the description does not have: {node.Form}");
            // Each operation gets its own list, but the Field objects inside are shared across
            // every operation naming that form.
            node.Fields = fields.ToList();
        }
        return d;
    }

    /// <summary>Reads a list of options with the description's JSON settings.</summary>
    public static List<Option> ParseOptions(JsonElement list)
        => JsonSerializer.Deserialize<List<Option>>(list.GetRawText(), Json) ?? new();

    public static T? Read<T>(string json) => JsonSerializer.Deserialize<T>(json, Json);

    /// <summary>Every operation in the description - pages, the service, and the folder tools.</summary>
    public IEnumerable<Node> Operations()
        => Layout.Sections.SelectMany(section => section.Pages).SelectMany(page => page.Operations())
            .Concat(Layout.Service).Concat(Layout.Folders);

    /// <summary>The operations of the description, the card operations too, that `include` picks.</summary>
    public IEnumerable<Node> Nodes(System.Func<Node, bool> include) => Operations().Concat(CardOperations).Where(include);
}

public sealed class ProjectPaths
{
    public string Root { get; set; } = "";
    public string Input { get; set; } = "";
    public string Output { get; set; } = "";
    public string Backup { get; set; } = "";
    public string Logs { get; set; } = "";
    public string Report { get; set; } = "";
    public string Config { get; set; } = "";
    public string Workspace { get; set; } = "";
}

public sealed class Layout
{
    public List<Section> Sections { get; set; } = new();
    public List<Node> Service { get; set; } = new();
    public List<Node> Folders { get; set; } = new();
    public List<string> Shared { get; set; } = new();
}

public sealed class Section
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string TitleRu { get; set; } = "";
    public string Icon { get; set; } = "";
    public string About { get; set; } = "";
    public string AboutRu { get; set; } = "";
    public List<Page> Pages { get; set; } = new();

    /// <summary>
    /// Words.Pick chooses between the Russian and English strings.
    /// </summary>
    [JsonIgnore] public string Name => Words.Pick(TitleRu, Title);
    [JsonIgnore] public string Line => Words.Pick(AboutRu, About);
}
