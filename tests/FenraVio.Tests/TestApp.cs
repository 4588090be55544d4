using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(FenraVio.Tests.TestApp))]
// One window at a time: the language, the theme and the settings file are the whole program's.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace FenraVio.Tests;

/// <summary>The real App, on the headless platform.</summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
