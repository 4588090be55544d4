using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml.MarkupExtensions;

namespace FenraVio.Core;

/// <summary>Small helpers for building pages out of live theme colors.</summary>
public static class Ui
{
    /// <summary>Tie a control's property to a theme brush, so it turns the moment the user picks a new colour there, not on the next restart or theme.</summary>
    public static T Ink<T>(this T control, AvaloniaProperty property, string key) where T : Control
    {
        // The binding follows the resource key, so later theme changes reach this control without
        // rebuilding it.
        control.Bind(property, control.GetResourceObservable(key));
        return control;
    }
}
