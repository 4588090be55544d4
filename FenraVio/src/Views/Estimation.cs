using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using FenraVio.Core;

namespace FenraVio.Views;

/// <summary>The searchable dropdown's rows and its face (Form.Dropdown).</summary>
public static class Estimation
{
    /// <summary>A row of the open list: releasing the pointer on it chooses the option and closes the list.</summary>
    public static ListBoxItem Choice(Option option, Field field, Action<string> choose, Action hide)
    {
        var row = new ListBoxItem { Content = new TextBlock { Text = option.Name, TextWrapping = TextWrapping.Wrap } };
        AutomationProperties.SetAutomationId(row, "field_" + field.Id + "_" + option.Key);
        if (option.Tip.Length > 0)
        {
            ToolTip.SetTip(row, option.Tip);
        }

        // A row outside a ListBox takes no selection of its own; the release is heard even when
        // the item has marked the press handled.
        row.AddHandler(InputElement.PointerReleasedEvent, (_, _) =>
        {
            choose(option.Key);
            hide();
        }, RoutingStrategies.Bubble, true);
        return row;
    }

    /// <summary>The face: the chosen option's name, the value itself when the list lacks it, or
    /// the field's placeholder while nothing is chosen; <paramref name="said"/> shows the list's
    /// trouble when it has some.</summary>
    public static void Face(Field field, string current, List<Option> options, TextBlock face, TextBlock said, string trouble)
    {
        var name = options.FirstOrDefault(option => !option.Header && option.Key == current)?.Name ?? current;
        face.Text = name.Length > 0 ? name : field.Prompt.Length > 0 ? field.Prompt : Lang.T("не выбрано");
        said.Text = trouble;
        said.IsVisible = trouble.Length > 0;
    }
}
