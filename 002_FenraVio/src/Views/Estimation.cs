// TEMP PLACEHOLDER (H-form)
using Avalonia.Controls;
using FenraVio.Core;

namespace FenraVio.Views;

public static class Estimation
{
    public static Control Choice(Option option, Field field, TextBlock face, TextBlock said, string trouble, Action hide, Action<string> fill) => throw new NotImplementedException();
    public static void Choice(Choice current, Field field, TextBlock face, TextBlock said, string trouble, Action hide) => throw new NotImplementedException();
}

public sealed class Choice(string value, List<string> names)
{
    public Action<string>? Choose { get; set; }
}

public static class Context
{
    public static string Withhold(string empty, string value) => throw new NotImplementedException();
}
