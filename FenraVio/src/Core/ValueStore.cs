using System.Collections.Generic;

namespace FenraVio.Core;

/// <summary>Every page keeps its own answers while the window is open.</summary>
public sealed class ValueStore
{
    // Every page builds its view while the window is up, and each remembers
    // its own answers: one shared store would judge a field by the page that
    // happens to be built last.
    readonly Dictionary<string, Values> _pages = [];
    /// <summary>
    /// The same shared ids go to every page store so they all route those fields to Window.
    /// </summary>
    readonly HashSet<string> _shared;

    public Values Window { get; } = new();

    public ValueStore(IEnumerable<string> shared = null)
    {
        _shared = new HashSet<string>(shared ?? []);
    }

    /// <summary>
    /// A page without a section keys as "/id", so ids only clash within one section.
    /// </summary>
    public static string KeyOf(Page page) => page.Section?.Id + "/" + page.Id;

    /// <summary>
    /// A null page reads the window store; a page store is created once and reused for the window's
    /// lifetime.
    /// </summary>
    public Values Of(Page page) => page == null
        ? Window
        : (_pages.TryGetValue(KeyOf(page), out var found) ? found : _pages[KeyOf(page)] = new Values(Window, _shared));

    public Values Open(Page page)
    {
        var store = Of(page);
        // Both directions are declared: the operation a button runs knows about
        // the fields it reads, but the fields of a tab know nothing about the
        // buttons below them - so the store is told what is actually on the page.
        foreach (var operation in page.Operations())
            store.Learn(operation.Fields);
        return store;
    }
}
