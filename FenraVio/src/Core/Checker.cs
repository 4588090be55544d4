using System.Text.Json;

namespace FenraVio.Core;

/// <summary>The answer to checking an operation before it runs.</summary>
public sealed class Checked
{
    /// <summary>
    /// One result object carries both the pass/fail answer and what a confirmation needs; Ask means
    /// the user has to confirm first.
    /// </summary>
    public bool Ok { get; set; }
    public bool Ask { get; set; }
    public string Error { get; set; } = "";
    public string Title { get; set; } = "";
    public string Operation { get; set; } = "";
    public string Description { get; set; } = "";
    public string Risk { get; set; } = "";
    public string ImpactTitle { get; set; } = "";
    public List<string> Notes { get; set; } = [];
    public string Note { get; set; } = "";
    public string Run { get; set; } = "";
}

/// <summary>The state one switch is in.</summary>
public sealed class Standing
{
    /// <summary>
    /// The switch's state, as given by the state check.
    /// </summary>
    public string Is { get; set; } = "";
    public string Detail { get; set; } = "";
    public string Pending { get; set; } = "";
    public string Note { get; set; } = "";
}

/// <summary>The states of a screen's switches.</summary>
public sealed class PageState
{
    public string Page { get; set; } = "";
    /// <summary>
    /// Empty when the screen's states were read without trouble.
    /// </summary>
    public string Error { get; set; } = "";
    public Dictionary<string, Standing> Switches { get; set; } = [];
}

/// <summary>
/// Field kinds the form knows, and the rules for turning JSON into text and comparing it.
/// </summary>
public static class FieldKinds
{
    /// <summary>
    /// Note this list holds only "info_badges", while Field.Badges accepts other spellings too.
    /// </summary>
    public static readonly string[] Known =
    [
        "checkbox", "checkboxes", "multiselect", "radio", "tabs", "select", "number", "text", "textarea",
        "markdown_editor", "profile_buttons", "toggle_buttons", "password", "folder", "file", "path", "smb_login_cache", "info_badges"
    ];

    /// <summary>Gets a JSON value as text the way the catalog intends: strings plain, numbers bare.</summary>
    public static string Text(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.String => value.GetString() ?? "",
        JsonValueKind.Number => value.GetDouble().ToString("0.############", System.Globalization.CultureInfo.InvariantCulture),
        JsonValueKind.True => "true",
        JsonValueKind.False => "false",
        JsonValueKind.Null or JsonValueKind.Undefined => "",
        _ => value.GetRawText()
    };

    /// <summary>Whether a field's current values satisfy a visibility condition (keys read with the given function).</summary>
    /// <remarks>An empty or missing condition never matches; an array value matches any of its items.</remarks>
    public static bool Matches(Dictionary<string, JsonElement>? condition, Func<string, string> valueOf)
    {
        // Every condition pair has to match (AND); within an array any one item is enough (OR).
        if (condition is null || condition.Count == 0) return false;
        foreach (var (key, expected) in condition)
        {
            // Compared as text, so a condition value true matches a field that reports "true".
            string current = valueOf(key);
            bool same = expected.ValueKind == JsonValueKind.Array
                ? expected.EnumerateArray().Any(item => Text(item) == current)
                : Text(expected) == current;
            if (!same) return false;
        }
        return true;
    }
}
