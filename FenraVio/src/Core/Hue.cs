#pragma warning disable IDE0005
using Avalonia.Media;

namespace FenraVio.Core;

// How a piece of text is coloured: a theme key or its own colour, and
// whether it is bold or underlined. Value equality lets callers compare
// fresh records.
public readonly record struct Hue(
    string Key, Color? Own, bool Bold = false, bool Underline = false);
