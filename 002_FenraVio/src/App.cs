// TEMP PLACEHOLDER (H-app)
using Avalonia;
using Avalonia.Themes.Fluent;

namespace FenraVio;

public class App : Application
{
    public override void Initialize() => Styles.Add(new FluentTheme());
    public static double SizeOf(string key, double fallback) => fallback;
}
