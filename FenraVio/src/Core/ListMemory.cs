using System.Collections.Generic;
using System.Linq;

namespace FenraVio.Core;

/// <summary>
/// Lists read before, by key, each with the trouble that came with it, when it was kept and for
/// how long.
/// </summary>
public sealed class ListMemory
{
    readonly Dictionary<string, Kept> _kept = new();
    /// <summary>
    /// Replaceable so expiry can be driven by a set clock; all times are UTC.
    /// </summary>
    public System.Func<System.DateTime> Now { get; set; } = () => System.DateTime.UtcNow;

    /// <summary>A list kept at least this long outlives a run.</summary>
    public const double LongLived = 3600;

    public int Count => _kept.Count;

    /// <summary>A key's list (and the trouble that came with it) if it was read before.</summary>
    public bool TryGet(string key, out (List<Option> Rows, string Message) known)
    {
        if (_kept.TryGetValue(key, out var kept))
        {
            known = (kept.Options, kept.Trouble);
            return true;
        }
        known = (new List<Option>(), "");
        return false;
    }

    /// <summary>Keeps a key's list with the trouble that came with it for `seconds`
    /// (0: until dropped otherwise).</summary>
    public void Put(string key, List<Option> options, string trouble, double seconds)
        => _kept[key] = new(options, trouble, Now(), System.Math.Max(0, seconds));

    public bool Remove(string key) => _kept.Remove(key);

    public void Clear() => _kept.Clear();

    /// <summary>Removes every list that `gone` picks; true if any went.</summary>
    bool Drop(System.Func<Kept, bool> gone)
    {
        // Keys are collected before removal, because a dictionary cannot be changed while it is
        // being enumerated.
        var names = _kept.Where(pair => gone(pair.Value)).Select(pair => pair.Key).ToList();
        foreach (var name in names) _kept.Remove(name);
        return names.Count > 0;
    }

    /// <summary>Drops what is older than its own `seconds`.</summary>
    public bool DropExpired()
    {
        var now = Now();
        // Seconds of 0 never expires by time; only DropAfterRun, Remove or Clear take such a list.
        return Drop(kept => kept.Seconds > 0 && (now - kept.At).TotalSeconds > kept.Seconds);
    }

    /// <summary>Drops every list kept for less than <see cref="LongLived"/>.</summary>
    public bool DropAfterRun() => Drop(kept => kept.Seconds < LongLived);

    /// <summary>
    /// A read's result: the list it brought and the trouble that came with it, kept together
    /// and dropped together.
    /// </summary>
    sealed record Kept(List<Option> Options, string Trouble, System.DateTime At, double Seconds);
}
