using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.TextFormatting;

namespace FenraVio.Controls;

/// <summary>
/// A selectable text view for log output that takes exactly the size it is arranged to.
/// </summary>
public class LogPage : SelectableTextBlock
{
    protected override TextLayout CreateTextLayout(string text) => base.CreateTextLayout(text);

    /// <summary>
    /// The page takes the size it is given rather than the width of its widest line.
    /// </summary>
    protected override Size ArrangeOverride(Size finalSize) => finalSize;
}
