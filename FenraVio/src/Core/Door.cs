using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace FenraVio.Core
{
    /// <summary>
    /// Everything the interface knows about the console program, and every way
    /// of finding that out - console events on its standard output, the session
    /// files, the questions it answers - lives only in this one file.
    /// </summary>
    public static class Door
    {
        /// <summary>The mark every console event is sent with, and every
        /// console routine reports progress through.</summary>
        public const string Control = "::devops::";

        /// <summary>The exit codes an operation has agreed to report.</summary>
        public const int ExitDone = 0;
        /// <summary>
        /// Exit code 1 reports an operation that ran and failed, as distinct from 2, which reports
        /// it was called wrongly.
        /// </summary>
        public const int ExitFailed = 1;
        public const int ExitUsage = 2;
        /// <summary>
        /// 130 is kept for an operation that ended because it was asked to stop through the stop
        /// file.
        /// </summary>
        public const int ExitStopped = 130;

        /// <summary>
        /// Counter for the values files asked about fields; it is raised with Interlocked so
        /// questions asked at the same time never share a file name.
        /// </summary>
        static int _asked;

        /// <summary>
        /// Why the console program cannot be run, written precisely enough for
        /// someone building this program to act on - or "" when this program is
        /// where it belongs.
        /// </summary>
        public static string Trouble
        {
            get
            {
                // The script is checked before Python, so a missing script is reported even when
                // Python is also absent.
                if (!File.Exists(Paths.DoorScript)) return Lang.F("нет файла: {0}", Paths.DoorScript);
                if (Paths.Python.Length == 0)
                    return Lang.F("нет Python программы ({0}): сначала соберите окружение - builder_main.cmd",
                        Path.Combine(Paths.Root, "runtime\\python.exe"));
                return "";
            }
        }

        /// <summary>
        /// Computed on every read, so a file that appears or vanishes while the program runs is
        /// noticed on the next check.
        /// </summary>
        public static bool Ready => Trouble.Length == 0;

        /// <summary>
        /// -X utf8 and -u make the child write UTF-8 and not buffer its output, so events reach the
        /// reader line by line as they happen. Any language other than Russian is passed as
        /// English.
        /// </summary>
        static IEnumerable<string> Head =>
            new[] { "-X", "utf8", "-u", Paths.DoorScript, "--language", Lang.Code == "ru" ? "ru" : "en" };

        public static string ParamsFile => Path.Combine(Paths.Session, "params.json");
        public static string ResultFile => Path.Combine(Paths.Session, "result.json");
        public static string StopFile => Path.Combine(Paths.Session, "stop.flag");

        /// <summary>One argument in the form Windows reads it back in. Only an
        /// argument that needs it is touched, so a working value stays what the
        /// person typed.</summary>
        static string Quote(string value)
        {
            // An empty value must be quoted, or it would vanish from the line; a value without
            // spaces or shell characters is left exactly as typed.
            if (value.Length > 0 && value.IndexOfAny(new[] { ' ', '\t', '"', '&', '(', ')', '^', '=', ';', ',', '%', '!', '<', '>', '|' }) < 0)
                return value;
            var quoted = new StringBuilder("\"");
            var slashes = 0;
            foreach (var c in value)
            {
                // Backslashes are only counted here, because how many are written depends on what
                // follows them.
                if (c == '\\') { slashes++; continue; }
                // Backslashes before a quote are doubled and one more escapes the quote: a\"
                // becomes a\\\".
                if (c == '"') quoted.Append('\\', slashes * 2 + 1).Append('"');
                else quoted.Append('\\', slashes).Append(c);
                slashes = 0;
            }
            // Trailing backslashes are doubled so the closing quote is not escaped: C:\dir\
            // becomes "C:\dir\\".
            return quoted.Append('\\', slashes * 2).Append('"').ToString();
        }

        /// <summary>The operation as it would be typed at a console - what the
        /// dialog shows before it is run. Secret values that were typed are
        /// shown as "***".</summary>
        public static string RunLine(string operation, string source, string target,
            IReadOnlyDictionary<string, string> changed, ISet<string>? secrets = null)
        {
            var words = new List<string> { Paths.DoorName, "run", "--operation", operation };
            if (source.Length > 0) { words.Add("--source"); words.Add(Paths.Short(source)); }
            if (target.Length > 0) { words.Add("--target"); words.Add(Paths.Short(target)); }
            foreach (var (name, value) in changed)
            {
                words.Add("--set");
                // An empty secret is shown as it is, so the line shows it was left blank instead
                // of hiding nothing behind "***".
                words.Add(name + "=" + (secrets != null && secrets.Contains(name) && value.Length > 0 ? "***" : value));
            }
            return string.Join(" ", words.Select(Quote));
        }

        /// <summary>
        /// The one place an operation is run: the console program's command
        /// line, with the values, the result and the stop request handed over
        /// as session files.
        /// </summary>
        public static Launch Run(string operation, string source, string target)
        {
            var words = Head.Concat(new[] { "run", "--operation", operation })
                .Concat(Folders(source, target)).ToList();
            // Every run gets the same three session file paths, so Prepare must clear them before
            // each new run.
            words.AddRange(new[] { "--params", ParamsFile, "--result", ResultFile, "--cancel-file", StopFile, "--colours" });
            return new Launch { Exe = Paths.Python, Args = words };
        }

        /// <summary>
        /// Writes the values for the next run to the session folder, after
        /// removing any result or stop request left from an earlier run.
        /// Returns the error message, or "" when it worked.
        /// </summary>
        public static string Prepare(string valuesJson)
        {
            try
            {
                // A result or stop request left by an earlier run would otherwise be read as if it
                // belonged to this one.
                foreach (var leftOver in new[] { ResultFile, StopFile })
                    if (File.Exists(leftOver)) File.Delete(leftOver);
                // Written without a byte order mark, so the console program's JSON reader sees '{'
                // as the first character.
                File.WriteAllText(ParamsFile, valuesJson, new UTF8Encoding(false));
                return "";
            }
            catch (Exception error) { return error.Message; }
        }

        public static void ForgetParams()
        {
            try { if (File.Exists(ParamsFile)) File.Delete(ParamsFile); } catch { }
        }

        /// <summary>
        /// Changes a routine said to make while it ran, after the console
        /// program has exited and let go of the file. Empty when it said
        /// nothing or what it left cannot be read - the nonsense must fail
        /// where it is reported, not here.
        /// </summary>
        public static Dictionary<string, JsonElement> FieldUpdates()
        {
            try
            {
                if (!File.Exists(ResultFile)) return new Dictionary<string, JsonElement>();
                using var document = JsonDocument.Parse(File.ReadAllText(ResultFile));
                // Each level is checked for kind, so a result of another shape gives an empty set
                // instead of throwing.
                if (document.RootElement.TryGetProperty("data", out var data)
                    && data.ValueKind == JsonValueKind.Object
                    && data.TryGetProperty("field_updates", out var updates)
                    && updates.ValueKind == JsonValueKind.Object)
                    return updates.EnumerateObject().ToDictionary(item => item.Name, item => item.Value.Clone());
            }
            catch { }
            return new Dictionary<string, JsonElement>();
        }

        /// <summary>Asks a running operation to stop at the next point it can
        /// and reports why it could not - the whole meaning of a stop that does
        /// not happen.</summary>
        public static string AskToStop()
        {
            try
            {
                // Only the file's existence matters as a request; the time is written so it is not
                // empty.
                File.WriteAllText(StopFile, DateTime.Now.ToString("O"));
                return "";
            }
            catch (Exception error) { return error.Message.Length > 0 ? error.Message : error.GetType().Name; }
        }

        // ---- reading events -------------------------------------------------

        static string Text(JsonElement owner, string name) =>
            owner.TryGetProperty(name, out var element) && element.ValueKind == JsonValueKind.String
                ? element.GetString() ?? "" : "";

        /// <summary>One line the children printed: an event of theirs, or plain
        /// talk. Both travel on standard output, so neither can be told apart by
        /// which pipe it arrived on.</summary>
        public static DoorEvent? Read(string line)
        {
            // Lines without the mark are plain talk and give null, while a marked line that cannot
            // be read gives an event with empty Kind, so the caller can tell them apart.
            if (!line.StartsWith(Control, StringComparison.Ordinal)) return null;
            try
            {
                // Everything after the mark must be one JSON object; the first known key found
                // decides the kind, with started checked first.
                using var document = JsonDocument.Parse(line[Control.Length..]);
                var root = document.RootElement;
                if (root.TryGetProperty("started", out _)) return new DoorEvent { Kind = "started" };
                if (root.TryGetProperty("finished", out var finished))
                    return new DoorEvent { Kind = "finished", Outcome = Text(finished, "outcome"), Message = Text(finished, "message") };
                if (root.TryGetProperty("progress", out var progress) && progress.ValueKind == JsonValueKind.Number)
                    return new DoorEvent { Kind = "progress", Progress = progress.GetDouble() };
                if (root.TryGetProperty("activity", out var activity) && activity.ValueKind == JsonValueKind.String)
                    return new DoorEvent { Kind = "activity", Activity = activity.GetString() ?? "" };
            }
            catch { }
            return new DoorEvent { Kind = "" };
        }

        // ---- talking to the console program ---------------------------------

        /// <summary>Only the folders a program is about to work with; the rest
        /// of it is the console program's to read.</summary>
        static IEnumerable<string> Folders(string source, string target)
        {
            if (source.Length > 0) { yield return "--source"; yield return source; }
            if (target.Length > 0) { yield return "--target"; yield return target; }
        }

        /// <summary>Every question the console program answers: runs it with the
        /// given words and collects what it printed, giving up after the
        /// timeout.</summary>
        public static async Task<Reply> Call(IEnumerable<string> words, int timeoutMs = 180000)
        {
            if (!Ready) return new Reply(-1, "", Trouble);
            var info = new ProcessStartInfo(Paths.Python)
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true,
                StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8,
                WorkingDirectory = Paths.Root,
            };
            foreach (var word in Head.Concat(words)) info.ArgumentList.Add(word);
            try
            {
                using var process = Process.Start(info) ?? throw new InvalidOperationException("the process was not created");
                // Input is closed at once, so a child waiting on a prompt gets end of input
                // instead of hanging until the timeout.
                try { process.StandardInput.Close(); } catch { }
                // Both pipes are read at the same time as the exit is awaited; reading them one
                // after the other can deadlock when the unread pipe fills.
                var output = process.StandardOutput.ReadToEndAsync();
                var errors = process.StandardError.ReadToEndAsync();
                var exited = process.WaitForExitAsync();
                if (await Task.WhenAny(exited, Task.Delay(timeoutMs)) != exited)
                {
                    // Kill(true) also ends the child's own children, which could otherwise keep
                    // the pipes open.
                    try { process.Kill(true); } catch { }
                    return new Reply(-1, "", Lang.F("консольная команда не ответила за {0} с", timeoutMs / 1000));
                }
                var said = Task.WhenAll(output, errors);
                // The pipes can stay open after exit if a grandchild holds them, so at most 5 s
                // more is waited and only the parts already read are kept.
                if (await Task.WhenAny(said, Task.Delay(5000)) != said)
                    return new Reply(process.ExitCode, output.IsCompletedSuccessfully ? output.Result : "",
                        errors.IsCompletedSuccessfully ? errors.Result : "");
                return new Reply(process.ExitCode, await output, await errors);
            }
            catch (Exception error) { return new Reply(-1, "", error.Message); }
        }

        /// <summary>
        /// Whatever came out, as one message: the non-empty lines joined by
        /// spaces. Nothing is translated; the console program has already done
        /// that.
        /// </summary>
        static string Lines(string text) => string.Join(" ",
            text.Split('\n').Select(line => line.Trim()).Where(line => line.Length > 0));

        /// <summary>
        /// Only the last line starting with '{' counts as the answer, so anything printed before it
        /// is ignored.
        /// </summary>
        static string LastJson(string output) =>
            output.Split('\n').Select(line => line.Trim()).LastOrDefault(line => line.StartsWith('{')) ?? "";

        public static async Task<(Described? Described, string Error)> Describe()
        {
            var reply = await Call(new[] { "describe" });
            // Standard error is preferred as the message; standard output is used only when error
            // is empty.
            if (!reply.Ok) return (null, Lines(reply.Err.Length > 0 ? reply.Err : reply.Out));
            try { return (Described.Parse(LastJson(reply.Out)), ""); }
            catch (Exception error) { return (null, error.Message); }
        }

        /// <summary>The values a question about a field needs never travel inside
        /// a command line; they are written to a file in the session folder.</summary>
        static string ValuesFile(string kind, string valuesJson)
        {
            // Names like options-3.json are unique within this process only; the file is removed
            // in the finally of the caller.
            var file = Path.Combine(Paths.Session, $"{kind}-{Interlocked.Increment(ref _asked)}.json");
            File.WriteAllText(file, valuesJson, new UTF8Encoding(false));
            return file;
        }

        public static async Task<(List<Option> Options, string Warning)> Options(
            string node, string field, string valuesJson, string source = "", string target = "", bool refresh = false)
        {
            var file = "";
            try
            {
                if (refresh)
                {
                    if (JsonNode.Parse(valuesJson) is JsonObject values)
                    {
                        // The flag travels inside the values file, so the command line stays the
                        // same for a refresh.
                        values["_refresh_options"] = true;
                        valuesJson = values.ToJsonString();
                    }
                }
                file = ValuesFile("options", valuesJson);
                var reply = await Call(new[] { "options", "--operation", node, "--field", field }
                    .Concat(Folders(source, target)).Concat(new[] { "--params", file }));
                var text = LastJson(reply.Out);
                if (text.Length == 0)
                    return (new List<Option>(), Lines(reply.Err.Length > 0 ? reply.Err : Lang.T("консольная команда не ответила")));
                using var answer = JsonDocument.Parse(text);
                var root = answer.RootElement;
                // A non-string "error" value makes GetString throw, and the catch below then
                // reports it as the warning.
                var why = root.TryGetProperty("error", out var note) ? note.GetString() ?? "" : "";
                var options = root.TryGetProperty("options", out var found) ? Described.ParseOptions(found) : new List<Option>();
                return (options, why);
            }
            catch (Exception error) { return (new List<Option>(), error.Message); }
            finally { try { if (file.Length > 0) File.Delete(file); } catch { } }
        }

        public static async Task<Checked> Check(string node, string valuesJson, string source, string target)
        {
            var file = "";
            try
            {
                file = ValuesFile("check", valuesJson);
                var reply = await Call(new[] { "check", "--operation", node }.Concat(Folders(source, target))
                    .Concat(new[] { "--params", file }), 60000);
                var text = LastJson(reply.Out);
                return text.Length == 0
                    ? new Checked { Ok = false, Error = Lines(reply.Err.Length > 0 ? reply.Err : Lang.T("консольная команда не ответила")) }
                    : Described.Read<Checked>(text) ?? new Checked { Ok = false, Error = Lang.T("консольная команда не ответила") };
            }
            catch (Exception error) { return new Checked { Ok = false, Error = error.Message }; }
            finally { try { if (file.Length > 0) File.Delete(file); } catch { } }
        }

        public static async Task<PageState> State(string page)
        {
            var reply = await Call(new[] { "state", "--page", page }, 60000);
            try
            {
                var text = LastJson(reply.Out);
                return text.Length == 0
                    ? new PageState { Page = page, Error = Lines(reply.Err.Length > 0 ? reply.Err : Lang.T("консольная команда не ответила")) }
                    : Described.Read<PageState>(text) ?? new PageState { Page = page };
            }
            catch (Exception error) { return new PageState { Page = page, Error = error.Message }; }
        }

        // Pinning is not supported: every call reports so.
        public static Task<string> Pin(string node, string field, string value, bool on) =>
            Task.FromResult(Lang.T("закрепление не поддерживается"));

        /// <summary>Lists, saves, forgets or clears the SMB connections the
        /// console program keeps.</summary>
        public static async Task<(List<Option> Records, string Error)> Smb(string verb, string value = "")
        {
            var words = new List<string> { "smb" };
            // Any other verb, including "list", sends only "smb", which lists the records.
            if (verb == "save") { words.Add("--save"); words.Add(value); }
            else if (verb == "forget") { words.Add("--forget"); words.Add(value); }
            else if (verb == "clear") words.Add("--clear");
            var reply = await Call(words, 30000);
            try
            {
                // An empty or unreadable reply makes Parse throw, and standard error is reported
                // instead.
                using var answer = JsonDocument.Parse(LastJson(reply.Out));
                var records = answer.RootElement.TryGetProperty("records", out var found) ? Described.ParseOptions(found) : new List<Option>();
                var ok = answer.RootElement.TryGetProperty("ok", out var flag) && flag.ValueKind == JsonValueKind.True;
                // An answer without ok set to true is reported as a record not found, even when
                // records came back.
                return (records, ok ? "" : Lang.T("запись не найдена"));
            }
            catch { return (new List<Option>(), reply.Err.Trim().Length > 0 ? reply.Err.Trim() : Lang.T("консольная команда не ответила")); }
        }
    }
    /// <summary>A process to start: the program and its words, one argument each.</summary>
    public sealed class Launch
    {
        public string Exe { get; init; } = "";
        public List<string> Args { get; init; } = [];
    }

    /// <summary>One event a running operation printed after the control mark.</summary>
    public sealed class DoorEvent
    {
        public string Kind { get; init; } = "";
        public string Outcome { get; init; } = "";
        public string Message { get; init; } = "";
        public double Progress { get; init; }
        public string Activity { get; init; } = "";
    }

    /// <summary>What a question to the console program brought back.</summary>
    public sealed record Reply(int Code, string Out, string Err)
    {
        public bool Ok => Code == 0;
    }
}
