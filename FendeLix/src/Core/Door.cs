using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace FendeLix.Core;

/// <summary>
/// The program's console command: door\door.ps1 run by the bundled PowerShell host,
/// FendeLixPs, beside the program. It answers in JSON, one line per event.
/// </summary>
public static class Door
{
    private static string Script => Path.Combine(AppContext.BaseDirectory, "door", "door.ps1");
    private static string Host => Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "FendeLixPs.exe" : "FendeLixPs");

    public static bool Ready => Trouble.Length == 0;

    /// <summary>Why the door cannot run, or "".</summary>
    public static string Trouble =>
        !File.Exists(Host) ? Lang.F("нет консольной оболочки: {0}", Host)
        : !File.Exists(Script) ? Lang.F("нет консольной команды: {0}", Script) : "";

    public static ProcessStartInfo Start(IEnumerable<string> args)
    {
        var start = new ProcessStartInfo(Host)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardOutputEncoding = Encoding.UTF8,
        };
        foreach (var arg in new[] { "-NoProfile", "-NonInteractive", "-File", Script }.Concat(args).Concat(["-Root", Paths.Root]))
            start.ArgumentList.Add(arg);
        return start;
    }

    /// <summary>The command as the journal shows it.</summary>
    public static string Line(IEnumerable<string> args) => "door " + string.Join(" ", args.Select(arg => arg.Contains(' ') ? $"\"{arg}\"" : arg));

    /// <summary>Runs a command that answers with one JSON document; null with the reason when it did not.</summary>
    public static async Task<(JsonElement? Told, string Why)> Ask(params string[] args)
    {
        try
        {
            using var process = Process.Start(Start(args))!;
            var error = process.StandardError.ReadToEndAsync();
            var output = await process.StandardOutput.ReadToEndAsync();
            await process.WaitForExitAsync();
            if (process.ExitCode != 0) return (null, $"exit {process.ExitCode}: {(await error).Trim()}");
            using var document = JsonDocument.Parse(output);
            return (document.RootElement.Clone(), "");
        }
        catch (Exception ex) { return (null, ex.Message); }
    }

    /// <summary>What the file engine offers: version, input formats, options.</summary>
    public static Task<(JsonElement? Told, string Why)> Describe() => Ask("describe");

    public static Task<(JsonElement? Told, string Why)> Components(bool refresh) => refresh ? Ask("components", "-Refresh") : Ask("components");

    private static string[] InstallArgs(string module, bool update) => update ? ["install", module, "-Update"] : ["install", module];
    public static string InstallLine(string module, bool update) => Line(InstallArgs(module, update));
    public static ProcessStartInfo Install(string module, bool update) => Start(InstallArgs(module, update));

    private static string[] RunArgs(IEnumerable<string> files, IReadOnlyDictionary<string, string> options) =>
        ["run", .. options.SelectMany(option => new[] { "-" + option.Key, option.Value }), .. files];
    public static string RunLine(IEnumerable<string> files, IReadOnlyDictionary<string, string> options) => Line(RunArgs(files, options));
    public static ProcessStartInfo Run(IEnumerable<string> files, IReadOnlyDictionary<string, string> options) => Start(RunArgs(files, options));
}

/// <summary>One line of the door's progress, or its last word (Outcome).</summary>
public sealed record DoorEvent(string Module, double Share, int Step, int Steps, string Label, string Item,
    long BytesDone, long BytesTotal, long Speed, double Eta, string Outcome, string File, string State, double Score, string Text, double Seconds)
{
    /// <summary>Null for a line that is not a JSON object.</summary>
    public static DoorEvent? Parse(string line)
    {
        if (!line.TrimStart().StartsWith('{')) return null;
        try
        {
            using var document = JsonDocument.Parse(line);
            var e = document.RootElement;
            string S(string name) => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";
            double D(string name, double none) => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : none;
            return new DoorEvent(S("module"), D("share", -1), (int)D("step", 0), (int)D("steps", 0), S("label"), S("item"),
                (long)D("bytes_done", 0), (long)D("bytes_total", 0), (long)D("speed", 0), D("eta", -1),
                S("outcome"), S("file"), S("state"), D("score", -1), S("text"), D("seconds", 0));
        }
        catch (JsonException) { return null; }
    }
}

/// <summary>
/// One child process at a time, its output line by line. Stop asks through a file the
/// door watches; Kill ends it at once.
/// </summary>
public sealed class Runner
{
    private Process? _process;
    private string _stopFile = "";

    public bool Running { get; private set; }

    /// <summary>Raised off the UI thread, for stdout and stderr alike.</summary>
    public event Action<string>? Output;
    public event Action<int>? Finished;

    public bool Start(ProcessStartInfo start)
    {
        if (Running) return false;
        _stopFile = Path.Combine(Paths.Session, $"stop-{Guid.NewGuid():N}");
        start.Environment["FENDELIX_STOP"] = _stopFile;
        var process = new Process { StartInfo = start, EnableRaisingEvents = true };
        process.OutputDataReceived += (_, e) => { if (e.Data is not null) Output?.Invoke(e.Data); };
        process.ErrorDataReceived += (_, e) => { if (e.Data is not null) Output?.Invoke(e.Data); };
        process.Exited += (_, _) =>
        {
            // Exited can come before the last lines: wait for the streams to drain.
            process.WaitForExit();
            Running = false;
            Finished?.Invoke(process.ExitCode);
        };
        try { process.Start(); }
        catch (Exception ex)
        {
            Output?.Invoke("[ERR] " + ex.Message);
            return false;
        }
        Running = true;
        _process = process;
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return true;
    }

    public void Stop()
    {
        if (Running) File.WriteAllText(_stopFile, "stop");
    }

    public void Kill()
    {
        try { if (Running) _process?.Kill(true); } catch (InvalidOperationException) { }
    }
}

public enum Hue { Plain, Red, Green, Yellow, Blue, Magenta, Cyan, Dim }

/// <summary>
/// ANSI colour codes in a console line turned into coloured pieces. The colour carries over
/// to the next line, as on a terminal.
/// </summary>
public sealed class Ansi
{
    private Hue _hue = Hue.Plain;

    public List<(string Text, Hue Hue)> Split(string line)
    {
        var pieces = new List<(string, Hue)>();
        int at = 0;
        while (at < line.Length)
        {
            int escape = line.IndexOf("\u001b[", at, StringComparison.Ordinal);
            int end = escape < 0 ? -1 : line.IndexOf('m', escape);
            if (escape < 0 || end < 0)
            {
                pieces.Add((line[at..], _hue));
                break;
            }
            if (escape > at) pieces.Add((line[at..escape], _hue));
            foreach (var code in line[(escape + 2)..end].Split(';'))
                _hue = code switch
                {
                    "" or "0" or "39" => Hue.Plain,
                    "31" or "91" => Hue.Red,
                    "32" or "92" => Hue.Green,
                    "33" or "93" => Hue.Yellow,
                    "34" or "94" => Hue.Blue,
                    "35" or "95" => Hue.Magenta,
                    "36" or "96" => Hue.Cyan,
                    "90" or "2" => Hue.Dim,
                    _ => _hue,
                };
            at = end + 1;
        }
        return pieces;
    }
}
