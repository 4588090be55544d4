using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace FenraVio.Core;

/// <summary>Holds what the user has entered, and only that.</summary>
public sealed class Values
{
    readonly Values _window;
    readonly HashSet<string> _shared;

    public Values()
    {
        _shared = [];
    }

    // A page's store: the shared fields live in the window's store, every
    // other field lives here.
    public Values(Values window, IEnumerable<string> shared)
    {
        _window = window;
        _shared = new HashSet<string>(shared);
        // Only shared ids reach this page's dependents; the window raises Changed for every id it
        // holds.
        window.Changed += id =>
        {
            if (_shared.Contains(id)) Told(id);
        };
    }

    /// <summary>
    /// Shared ids read and write in the window's store; a window store itself has no _window and
    /// always answers for itself.
    /// </summary>
    Values Home(string id) => _window != null && _shared.Contains(id) ? _window : this;

    // Only values that differ from the default are held; touched marks the
    // fields the user answered.
    readonly Dictionary<string, string> _held = new();
    readonly HashSet<string> _touched = new();

    readonly Dictionary<string, Field> _known = new();
    readonly Dictionary<string, List<Field>> _dependents = new();

    public static bool IsList(Field field) => field.Kind is "checkboxes" or "multiselect";
    public static bool HoldsNothing(Field field) => field.Kind is "profile_buttons" or "toggle_buttons" || field.Badges;

    public void Learn(IEnumerable<Field> fields)
    {
        foreach (var field in fields)
        {
            if (_known.ContainsKey(field.Id)) continue;
            _known[field.Id] = field;
            foreach (var parent in field.DependsOn)
            {
                if (!_dependents.TryGetValue(parent, out var list)) _dependents[parent] = list = [];
                list.Add(field);
            }
        }
    }

    public Field Find(string id) => _known.TryGetValue(id, out var field) ? field : null;
    public bool IsTouched(Field field) => Home(field.Id)._touched.Contains(field.Id);

    public event Action<string> Changed;

    public const char ListSeparator = '\n';

    public static string TextOf(JsonElement value) =>
        value.ValueKind == JsonValueKind.Array
            ? string.Join(ListSeparator, value.EnumerateArray().Select(FieldKinds.Text))
            : FieldKinds.Text(value);

    public static string DefaultOf(Field field)
    {
        var value = field.DefaultInUse;
        if (IsList(field))
            return value.ValueKind == JsonValueKind.Array ? string.Join(ListSeparator, value.EnumerateArray().Select(FieldKinds.Text)) : "";
        if (value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
        {
            if (field.Kind == "checkbox") return "false";
            if (field.Kind is "radio" or "tabs" or "select" && field.Options.Count > 0) return field.Options[0].Key;
            return "";
        }
        return FieldKinds.Text(value);
    }

    public string Get(Field field) => Home(field.Id)._held.TryGetValue(field.Id, out var value) ? value : DefaultOf(field);
    public string Get(string id) => Home(id)._held.TryGetValue(id, out var value) ? value : (_known.TryGetValue(id, out var field) ? DefaultOf(field) : "");
    public bool IsOn(Field field) => Get(field) == "true";
    public HashSet<string> Picked(Field field) => Get(field).Split(ListSeparator, StringSplitOptions.RemoveEmptyEntries).ToHashSet();
    public bool IsChanged(Field field) => Get(field) != DefaultOf(field);

    // The user gave this answer: the fields that depend on it let go of theirs.
    public void Set(Field field, string value)
    {
        Learn([field]);
        Put(field.Id, value, DefaultOf(field), true);
    }

    // They picked this outright: the field counts as answered even when the value stays the same.
    public void Choose(Field field, string value)
    {
        Learn([field]);
        Home(field.Id)._touched.Add(field.Id);
        Put(field.Id, value, DefaultOf(field), true);
    }

    // A suggested value: it only lands where the user has not answered yet.
    public void Offer(Field field, string value)
    {
        Learn([field]);
        // An answered field keeps its answer, even when that answer equals the default.
        if (IsTouched(field)) return;
        Put(field.Id, value, DefaultOf(field), false);
    }

    // A value the program sets itself; it does not count as the user's answer.
    public void Fix(string id, string value) =>
        Put(id, value, _known.TryGetValue(id, out var field) ? DefaultOf(field) : null, false);

    void Put(string id, string value, string fallback, bool byPerson)
    {
        var store = Home(id);
        // Skips a no-op write, but an id neither held nor known is still written so Fix can seed
        // unknown ids.
        if (Get(id) == value && (store._held.ContainsKey(id) || _known.ContainsKey(id))) return;
        // Only user answers mark touched; Offer and Fix never do, so a later offer can still
        // replace them.
        if (byPerson) store._touched.Add(id);
        // A value equal to the default is dropped, not stored, so IsChanged and ChangedOf see it
        // as unchanged.
        if (value == fallback) store._held.Remove(id);
        else store._held[id] = value;
        store.Told(id);
    }

    void Told(string id)
    {
        // A changed value lets go of what the fields depending on it were holding.
        if (_dependents.TryGetValue(id, out var affected))
        {
            foreach (var field in affected)
            {
                // A field marked to keep its selection survives a change to its parent.
                if (field.PreserveSelection) continue;
                var store = Home(field.Id);
                var gave = store._held.Remove(field.Id);
                var gaveMark = store._touched.Remove(field.Id);
                if (gave || gaveMark)
                {
                    // A dependent held in the window is announced from the window's event so other
                    // pages sharing it hear too.
                    if (store == this) Changed?.Invoke(field.Id);
                    else store.Changed?.Invoke(field.Id);
                }
            }
        }
        // Raised after dependents are cleared, so listeners read the reset children.
        Changed?.Invoke(id);
    }

    public void Reset(IEnumerable<Field> fields)
    {
        foreach (var field in fields)
        {
            var store = Home(field.Id);
            var gave = store._held.Remove(field.Id);
            var gaveMark = store._touched.Remove(field.Id);
            // Only fields that actually held something or were answered raise Changed.
            if (gave || gaveMark) store.Told(field.Id);
        }
    }

    public Field TooFew(Node node, Func<Field, bool> inSight) =>
        node.Fields.FirstOrDefault(field => IsList(field) && field.MinSelected > 0 && inSight(field) && Picked(field).Count < field.MinSelected);

    // Every field of the operation as JSON input.
    public string ForDoor(Node node) => ForDoor(node, "", "");

    // The same, except that the field whose id is list becomes a one-item array holding only.
    public string ForDoor(Node node, string list, string only)
    {
        var inputs = new JsonObject();
        foreach (var field in node.Fields)
        {
            if (HoldsNothing(field) || field.Routed) continue;
            // The list field becomes a one-element array; an empty list id never matches, so
            // ForDoor(node) sends every field as is.
            inputs[field.Id] = field.Id == list && list.Length > 0 ? new JsonArray(JsonValue.Create(only)) : Json(field);
        }
        return inputs.ToJsonString(new JsonSerializerOptions { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
    }

    JsonNode Json(Field field)
    {
        // An unchanged field with a declared default sends that default's raw JSON, keeping its
        // original type.
        if (!IsChanged(field) && field.DefaultInUse is { ValueKind: not (JsonValueKind.Undefined or JsonValueKind.Null) } fallback) return JsonNode.Parse(fallback.GetRawText());
        var text = Get(field);
        return field.Kind switch
        {
            "checkbox" => JsonValue.Create(text == "true"),
            "number" => Number(text),
            "checkboxes" or "multiselect" => new JsonArray(text.Split(ListSeparator, StringSplitOptions.RemoveEmptyEntries).Select(item => (JsonNode)JsonValue.Create(item)).ToArray()),
            "smb_login_cache" => Parsed(text),
            _ => field.Kind is "select" or "radio" or "tabs" && field.Options.FirstOrDefault(option => option.Key == text) is { } chosen
                ? JsonNode.Parse(chosen.Value.GetRawText()) : JsonValue.Create(text),
        };
    }

    static JsonNode Parsed(string text)
    {
        // Empty or broken cache text becomes an empty object rather than failing the whole input.
        try { return JsonNode.Parse(text.Length > 0 ? text : "{}") ?? new JsonObject(); }
        catch { return new JsonObject(); }
    }

    static JsonNode Number(string text)
    {
        if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number)) return JsonValue.Create(text);
        // Whole numbers below 1e15 go out as integers, so "3" becomes 3 and "2.5" stays 2.5;
        // unparsable text goes out as a string.
        return number == Math.Floor(number) && Math.Abs(number) < 1e15 ? JsonValue.Create((long)number) : JsonValue.Create(number);
    }

    // The fields that differ from their defaults, as plain text.
    public Dictionary<string, string> ChangedOf(Node node) => ChangedOf(node, "", "");

    // The same, except that the field whose id is list always reads as only.
    public Dictionary<string, string> ChangedOf(Node node, string list, string only)
    {
        var inputs = new Dictionary<string, string>();
        foreach (var field in node.Fields)
        {
            if (HoldsNothing(field) || field.Routed) continue;
            if (field.Id == list && list.Length > 0) inputs[field.Id] = only;
            else if (field.Kind == "smb_login_cache") { var cache = Get(field); if (cache is { Length: > 2 }) inputs[field.Id] = SmbWords(cache); }
            else if (IsChanged(field)) inputs[field.Id] = Get(field).Replace(ListSeparator, ',');
        }
        return inputs;
    }

    // The cached login as computer|user, a manual entry winning over the stored one.
    static string SmbWords(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            static string Part(JsonDocument doc, string a, string b) => doc.RootElement.TryGetProperty(a, out var first) && first.GetString() is { Length: > 0 } x
                ? x : doc.RootElement.TryGetProperty(b, out var second) ? second.GetString() ?? "" : "";
            return Part(doc, "computer_manual", "computer") + "|" + Part(doc, "user_manual", "user");
        }
        catch { return json; }
    }
}
