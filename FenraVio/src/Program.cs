using Avalonia;
using FenraVio.Core;

namespace FenraVio;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        Guard.Install();
        // A second start for the same installation only brings the open window forward.
        if (!OneWindow.Claim("FenraVio")) return;
        // A window that was killed left its session folder behind.
        Paths.DropDeadSessions();
        try { BuildAvaloniaApp().StartWithClassicDesktopLifetime(args); }
        catch (Exception error) { Guard.StartFailed(error); }
        finally
        {
            OneWindow.Release();
            Paths.DropSession();
        }
    }

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UsePlatformDetect();
}
