using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(FenraVio.Tests.TestApp))]

namespace FenraVio.Tests;

/// <summary>The real App, on the headless platform.</summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
