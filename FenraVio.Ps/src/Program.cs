namespace FenraVio.Ps;

/// <summary>
/// Delegates to the PowerShell console host.
/// </summary>
internal static class Program
{
    /// <summary>
    /// Arguments and exit code pass through unchanged; length is passed alongside.
    /// </summary>
    private static int Main(string[] args) =>
        Microsoft.PowerShell.UnmanagedPSEntry.Start(args, args.Length);
}
