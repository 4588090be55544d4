namespace FenraVio.Core;

/// <summary>What a profile button does to its form, and whether the form agrees with it.</summary>
public static class Presets
{
    /// <summary>The window's answers, page by page; the window sets it.</summary>
    public static ValueStore? Store { get; set; }

    /// <summary>A pick on a dynamic list: the form showing the list keeps it until the list has
    /// arrived (the store of the page, the list field, the wanted keys).</summary>
    public static event Action<Values, Node, Field, List<string>>? Carried;

    public static bool DoesSomething(Preset preset) => preset.Values.Count + preset.Pick.Count + preset.Toggle.Count > 0;

    public static bool HasState(Preset preset) => preset.Toggle.Count > 0;

    public static List<string> Watched(Preset preset) => preset.Toggle.Keys.ToList();

    /// <summary>Sets the values and toggles of the preset on the form of <paramref name="node"/>,
    /// then ticks its picks; the values go first, since a pick may hang on them.</summary>
    public static void Pick(Node node, Preset preset)
    {
        if (Store is null) return;
        var values = Store.Of(node.Page);
        foreach (var (id, value) in preset.Values.Concat(preset.Toggle))
        {
            if (values.Find(id) is { } field) values.Choose(field, Values.TextOf(value));
        }

        foreach (var (id, key) in preset.Pick)
        {
            if (values.Find(id) is not { } field) continue;
            if (field.Dynamic) Carried?.Invoke(values, node, field, [key]);
            else Land(values, field, [key], field.Options);
        }
    }

    /// <summary>Whether the checkbox named after the switch holds what the preset gives it.</summary>
    public static bool Agrees(Node node, Preset preset) =>
        Store is not null
        && preset.Toggle.TryGetValue(node.Id, out var wanted)
        && Store.Of(node.Page).Get(node.Id) == FieldKinds.Text(wanted);

    /// <summary>Chooses the wanted keys the options have: a list ticks them beside what it holds,
    /// a single choice takes the first.</summary>
    public static void Land(Values values, Field field, List<string> wanted, List<Option> options)
    {
        var keys = wanted.Where(key => options.Any(option => !option.Header && option.Key == key)).ToList();
        if (keys.Count == 0) return;
        values.Choose(field, Values.IsList(field)
            ? string.Join(Values.ListSeparator, values.Get(field).Split(Values.ListSeparator, StringSplitOptions.RemoveEmptyEntries).Concat(keys).Distinct())
            : keys[0]);
    }
}
