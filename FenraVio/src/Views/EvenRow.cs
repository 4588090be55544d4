using Avalonia;
using Avalonia.Controls;

namespace FenraVio.Views;

/// <summary>One row of children of equal widths, `Spacing` apart: the page buttons.</summary>
public class EvenRow : Panel
{
    public static readonly StyledProperty<double> SpacingProperty =
        AvaloniaProperty.Register<EvenRow, double>(nameof(Spacing));

    static EvenRow() => AffectsMeasure<EvenRow>(SpacingProperty);

    public double Spacing
    {
        get => GetValue(SpacingProperty);
        set => SetValue(SpacingProperty, value);
    }

    IEnumerable<Control> Shown => Children.Where(child => child.IsVisible);

    protected override Size MeasureOverride(Size available)
    {
        var shown = Shown.ToList();
        if (shown.Count == 0) return default;
        var gaps = Spacing * (shown.Count - 1);
        // With no width to share (a row inside a horizontal stack), each child takes what it asks
        // and the widest sets the width of all.
        var each = double.IsInfinity(available.Width) ? double.PositiveInfinity : Math.Max(0, (available.Width - gaps) / shown.Count);
        double widest = 0, tallest = 0;
        foreach (var child in shown)
        {
            child.Measure(new Size(each, available.Height));
            widest = Math.Max(widest, child.DesiredSize.Width);
            tallest = Math.Max(tallest, child.DesiredSize.Height);
        }
        return new Size(double.IsInfinity(each) ? widest * shown.Count + gaps : available.Width, tallest);
    }

    protected override Size ArrangeOverride(Size final)
    {
        var shown = Shown.ToList();
        var each = shown.Count == 0 ? 0 : Math.Max(0, (final.Width - Spacing * (shown.Count - 1)) / shown.Count);
        var x = 0.0;
        foreach (var child in shown)
        {
            child.Arrange(new Rect(x, 0, each, final.Height));
            x += each + Spacing;
        }
        return final;
    }
}
