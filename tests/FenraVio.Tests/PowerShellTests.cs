/*
 * Runs the built BriterelPs host with one -Command and checks both that its printed values come
 * out one per line and that the script's exit value becomes the process exit code.
 */
using System.Diagnostics;
using FenraVio.Core;
using Xunit;

namespace FenraVio.Tests;

public class PowerShellTests
{
    /// <summary>The built host prints what -Command gives and passes its exit code on.</summary>
    [Fact]
    public void A_command_prints_its_result_and_its_exit_code_passes_through()
    {
        var info = new ProcessStartInfo(Path.Combine(Paths.Root, "App", OperatingSystem.IsWindows() ? "BriterelPs.exe" : "BriterelPs"))
        {
            RedirectStandardOutput = true,
            ArgumentList = { "-NoProfile", "-Command", "\"ab\" * 2; 6*7; exit 4" },
        };
        using var process = Process.Start(info)!;
        var output = process.StandardOutput.ReadToEnd();
        // ReadToEnd runs before WaitForExit, so the child can keep writing until the whole output
        // has been read.
        process.WaitForExit();
        // Trimmed, non-empty split entries drop carriage returns and blank lines, so CRLF and LF
        // output compare alike.
        Assert.Equal(["abab", "42"], output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        Assert.Equal(4, process.ExitCode);
    }
}
