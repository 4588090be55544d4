namespace FenraVio.Core;

/// <summary>Which part of a log line gets its own colour: plain and muted text are the body
/// (surface color), the rest are the status lines the eye has to catch.</summary>
public enum LogTone { Plain, Muted, Head, Good, Warn, Bad }

public static class LogTones
{
    // The console's own status words, at the start of the line: a headline's bar, a warning, a
    // success line, an error - everything else stays in the body colour.
    static readonly System.Text.RegularExpressions.Regex Bad = new(@"^\[ERROR\]|^\[ERR\] |^\[GUI ERROR\]|^\[[A-Z0-9 ]+ ERROR\]|^FAILED\b|^STOPPED: |^ERROR[: ]|^\[[^\]]+\] missing selector|^Log audit: issue candidates|^GitHub API report failed|^GPU\s+: NO NVIDIA CARD|^\[LOG CLEAN\] Partial", System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    static readonly System.Text.RegularExpressions.Regex Warn = new(@"^\[WARN|^WARNING\b|^\[SKIP|^\[API WAIT\]|^PARTIAL FAILURE|^GitHub: anonymous|^\[DRY|^Build finished with log issue|^\[GUI\] Process killed", System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    static readonly System.Text.RegularExpressions.Regex Good = new(@"^\[OK\]|^OK\b|^\[API GREEN\]|^Log audit: no error|^GitHub: authenticated|^\[DONE\]", System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    static readonly System.Text.RegularExpressions.Regex Head = new(@"^={10,}$|^-{10,}$|^\[\d+/\d+\] |^BRITEREL [A-Z0-9 -]+$", System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    static readonly System.Text.RegularExpressions.Regex Muted = new(@"^\[GUI\]|^\[окно\]|^\[window\]|^\[API (START|COUNT)\]|^(Map|Projects|Root|On error|API mode|Logs|API report|GPU|Scan root|Steps|API plan|GitHub API report)\s*:|^""[^""]+\\BriterelPs\.exe"" |^Press Enter", System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    public static LogTone Of(string line)
    {
        // Only the end is trimmed, so leading spaces keep a line out of every ^-anchored status
        // pattern.
        var t = line.TrimEnd();
        if (t.Trim().Length == 0) return LogTone.Plain;
        // A "===== " line is a run's banner: OK / FAILED / PARTIAL FAILURE / STOPPED pick the
        // tone, any other banner is a headline.
        if (t.StartsWith("===== ", System.StringComparison.Ordinal))
            return t.StartsWith("===== OK:", System.StringComparison.Ordinal) ? LogTone.Good
                 : t.StartsWith("===== FAILED:", System.StringComparison.Ordinal) ? LogTone.Bad
                 : t.StartsWith("===== PARTIAL FAILURE:", System.StringComparison.Ordinal) || t.StartsWith("===== STOPPED:", System.StringComparison.Ordinal) ? LogTone.Warn
                 : LogTone.Head;
        // Order matters: Bad before Warn before Good before Head before Muted, so "[GUI ERROR]" is
        // Bad although "[GUI]" alone is Muted, and "[GUI] Process killed" is Warn.
        if (Bad.IsMatch(t))
            return LogTone.Bad;
        if (Warn.IsMatch(t))
            return LogTone.Warn;
        if (Good.IsMatch(t))
            return LogTone.Good;
        // A line of ten or more "=" or "-" is a headline bar, but "===== " followed by text was
        // already handled above.
        if (Head.IsMatch(t))
            return LogTone.Head;
        if (Muted.IsMatch(t))
            return LogTone.Muted;
        return LogTone.Plain;
    }

    /// <summary>The style key for a tone.</summary>
    public static string Key(LogTone tone) => tone switch
    {
        LogTone.Muted => "LogMuted",
        LogTone.Head => "LogHead",
        LogTone.Good => "LogGood",
        LogTone.Warn => "LogWarn",
        LogTone.Bad => "LogBad",
        _ => "LogPlain",
    };
}
