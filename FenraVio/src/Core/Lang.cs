using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.LogicalTree;

namespace FenraVio.Core;

/// <summary>
/// The interface's wording.
///
/// The interface is written in Russian, and translation happens where the text is put on the
/// screen: EN and DE are looked up by the Russian text. A phrase the dictionaries have not met
/// is left as it is.
/// </summary>
public static class Lang
{
    /// <summary>The language being shown: ru, en or de.</summary>
    public static string Code { get; private set; } = "ru";

    /// <summary>
    /// Plain Russian phrase to its (EN, DE) pair; a later duplicate key in the file overwrites an
    /// earlier one.
    /// </summary>
    static readonly Dictionary<string, (string, string)> Exact = new();
    static readonly List<Template> Templates = new();
    static bool _loaded;

    /// <summary>
    /// A file path; when set, lines left untranslated but still holding Cyrillic are appended to
    /// it. Read once at type load.
    /// </summary>
    static readonly string Misses = System.Environment.GetEnvironmentVariable("BRITEREL_I18N_MISSES");

    /// <summary>What each control's text properties held and how they were shown, by the
    /// control's identity, so the entries go with the controls. A text that no longer holds what
    /// was shown is taken as a new original and translated again.</summary>
    static readonly ConditionalWeakTable<AvaloniaObject, Dictionary<string, (string Original, string Shown)>> Seen = new();

    public static event System.Action? Changed;

    public static void Set(string code)
    {
        // Any code other than en or de falls back to Russian, so an unknown code never leaves a
        // half-translated state.
        Code = code is "en" or "de" ? code : "ru";
        Changed?.Invoke();
    }

    /// <summary>
    /// Reads config/i18n.json once: a plain phrase goes into the exact table, a phrase with
    /// "{n}" placeholders becomes a regex template. The parts between placeholders are escaped
    /// literally; the first placeholder is a greedy group, the rest are lazy.
    /// </summary>
    static void Load()
    {
        if (_loaded) return;
        // Set before reading, so a missing or broken file is not retried on every lookup.
        _loaded = true;
        try
        {
            var path = System.IO.Path.Combine(System.AppContext.BaseDirectory, "config", "i18n.json");
            if (!System.IO.File.Exists(path)) return;
            using var doc = JsonDocument.Parse(System.IO.File.ReadAllText(path));
            foreach (var prop in doc.RootElement.EnumerateObject())
            {
                // A missing or null "en" keeps the Russian key, and a missing "de" falls back to
                // the English, so a lookup always yields text.
                var en = prop.Value.TryGetProperty("en", out var e) ? e.GetString() ?? prop.Name : prop.Name;
                var de = prop.Value.TryGetProperty("de", out var d) ? d.GetString() ?? en : en;
                if (Regex.IsMatch(prop.Name, @"\{\d+\}"))
                {
                    // For "Копия {0} из {1}" this gives three escaped parts: "Копия ", " из " and
                    // an empty tail.
                    var parts = Regex.Split(prop.Name, @"\{\d+\}").Select(Regex.Escape).ToArray();
                    // That example becomes ^Копия (.+) из (.+?)$; the greedy first group lets an
                    // earlier placeholder absorb a separator that also appears inside its value.
                    var pattern = "^" + parts[0] + string.Concat(parts[1..].Select((p, n) =>
                        (n == 0 ? "(.+)" : "(.+?)") + p)) + "$";
                    Templates.Add(new(new Regex(pattern, RegexOptions.Singleline), en, de));
                }
                else Exact[prop.Name] = (en, de);
            }
            // the longest template first: a short one must not claim a line a longer one fits too
            Templates.Sort((a, b) => b.Pattern.ToString().Length.CompareTo(a.Pattern.ToString().Length));
        }
        catch { /* a missing or broken dictionary must not change what the user sees */ }
    }

    public static string T(string? text) => T(text, 0);

    /// <summary>
    /// `depth` limits the recursion into a template's placeholders and a block's lines. A line
    /// that came out untranslated while still holding Cyrillic is reported once, at depth 0,
    /// after the recursion.
    /// </summary>
    static string T(string? text, int depth)
    {
        // Russian is the source language, so nothing is looked up; null comes back as an empty
        // string.
        if (string.IsNullOrEmpty(text) || Code == "ru") return text ?? "";
        Load();
        if (Exact.TryGetValue(text, out var exact)) return Code == "en" ? exact.Item1 : exact.Item2;
        if (depth < 4)
        {
            foreach (var tpl in Templates)
            {
                var m = tpl.Pattern.Match(text);
                if (m.Success)
                {
                    // Each captured piece is itself translated one level deeper, so a Russian word
                    // inside a placeholder is translated too.
                    var args = m.Groups.Cast<Group>().Skip(1).Select(g => (object)T(g.Value, depth + 1)).ToArray();
                    // A dictionary format string whose {n} does not fit the captured count throws;
                    // the untranslated text is returned instead.
                    try { return string.Format(Code == "de" ? tpl.De : tpl.En, args); }
                    catch { return text; }
                }
            }
            // A whole block that no entry matches still translates: line by line, newlines kept.
            if (text.Contains('\n'))
                return string.Join("\n", text.Split('\n').Select(line => T(line, depth + 1)));
        }
        // Only when the whole line is left holding Cyrillic.
        if (depth == 0 && Misses is not null && text.Any(IsCyrillic))
        {
            // Newlines become ⏎ so that one miss stays on one line of the misses file.
            try { System.IO.File.AppendAllText(Misses, text.Replace("\n", "⏎") + System.Environment.NewLine); }
            catch { /* collecting misses must not break the app */ }
        }
        return text;
    }

    /// <summary>Formats a template: the Russian format string is translated first.</summary>
    public static string F(string format, params object[] args) => string.Format(T(format), args);

    /// <summary>
    /// The control property's original text translated, remembered with what was shown, so a
    /// property that still shows the translation is translated from its original again.
    ///
    /// A text that is neither seen before nor Cyrillic is left alone and not remembered.
    /// </summary>
    static string? Translate(AvaloniaObject owner, string property, string current)
    {
        var memory = Seen.GetOrCreateValue(owner);
        // If the property still shows what was last written, translation restarts from the
        // remembered original, so a language switch never translates a translation.
        var original = memory.TryGetValue(property, out var known) && known.Shown == current ? known.Original : current;
        // Text first seen with no Cyrillic is taken as not ours (paths, numbers) and not
        // remembered, which keeps the table small.
        if (!memory.ContainsKey(property) && !original.Any(IsCyrillic)) return null;
        var shown = T(original);
        memory[property] = (original, shown);
        return shown;
    }

    /// <summary>
    /// The А..я range covers the basic Russian alphabet; Ё and ё lie outside it and are named
    /// separately.
    /// </summary>
    static bool IsCyrillic(char ch) => ch is (>= 'А' and <= 'я') or 'Ё' or 'ё';

    /// <summary>
    /// Keeps a text block translated: every time its text is set again, the new text is
    /// translated.
    /// </summary>
    public static void Follow(TextBlock block)
    {
        block.PropertyChanged += (_, e) =>
        {
            if (e.Property != TextBlock.TextProperty || block.Text is not { } programmed) return;
            // Writing block.Text raises this handler again; Translate then sees the shown text,
            // maps it back to the same original, and the shown != programmed check stops the loop.
            if (Translate(block, nameof(TextBlock.Text), programmed) is { } shown && shown != programmed) block.Text = shown;
        };
    }

    /// <summary>
    /// Translates every text-bearing control in the tree rooted at `root` in place.
    /// The logical tree changes when the interface rebuilds (a new page), so this has to
    /// run again after that and on a language switch.
    /// </summary>
    public static void Walk(ILogical root)
    {
        foreach (var control in root.GetSelfAndLogicalDescendants().OfType<Control>())
        {
            // Combo box items and everything inside them are left alone.
            if (control.FindLogicalAncestorOfType<ComboBoxItem>() is not null || control is ComboBoxItem)
                continue;
            switch (control)
            {
                // A TextBlock matches here before the ContentControl case, and only the first
                // matching case runs.
                case TextBlock tb when tb.Text is { } t:
                {
                    if (Translate(tb, nameof(TextBlock.Text), t) is { } shown && shown != t) tb.Text = shown;
                    break;
                }
                case MenuItem mi when mi.Header is string head:
                {
                    if (Translate(mi, nameof(MenuItem.Header), head) is { } shown && shown != head) mi.Header = shown;
                    break;
                }
                case ContentControl cc when cc.Content is string s:
                {
                    if (Translate(cc, nameof(ContentControl.Content), s) is { } shown && shown != s) cc.Content = shown;
                    break;
                }
            }
            // Placeholders and tooltips are checked separately from the switch, because a control
            // can carry both a text and a hint.
            if (control is TextBox box && box.PlaceholderText is { } ph)
                if (Translate(box, "Placeholder", ph) is { } shown) box.PlaceholderText = shown;
            // The combo box's empty-state prompt is a hint in the field itself, so it translates
            // like the rest of the hints.
            if (control is ComboBox combo && combo.PlaceholderText is { } prompt)
                if (Translate(combo, "Placeholder", prompt) is { } shown) combo.PlaceholderText = shown;
            if (ToolTip.GetTip(control) is string tip)
                if (Translate(control, "Tip", tip) is { } shown) ToolTip.SetTip(control, shown);
        }
    }

    sealed record Template(Regex Pattern, string En, string De);
}
