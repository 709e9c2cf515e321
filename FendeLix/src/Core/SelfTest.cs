using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace FendeLix.Core;

/// <summary>
/// --self-test: the program's own parts checked against a scratch folder of this session,
/// one line per check. Run is false when any check failed.
/// </summary>
public static class SelfTest
{
    /// <summary>--to: the report goes to this file instead of standard output.</summary>
    public static string ReportFile = "";
    /// <summary>--just-built: only the build output is there, so the door is not asked.</summary>
    public static bool JustBuilt;

    public static bool Run()
    {
        var lines = new List<string>();
        bool passed = true;
        void Check(string name, Func<string> check)
        {
            string problem;
            try { problem = check(); } catch (Exception ex) { problem = ex.Message; }
            passed &= problem.Length == 0;
            lines.Add((problem.Length == 0 ? "passed " : "FAILED ") + name + (problem.Length == 0 ? "" : ": " + problem));
        }
        var scratch = Path.Combine(Paths.Session, "self-test");
        Directory.CreateDirectory(scratch);

        Check("i18n catalogue", Catalogue);
        Check("library round-trip", () =>
        {
            using var library = new Library(scratch);
            var record = new DictationRecord { Id = "self-test", Created = DateTime.Now, Outcome = "pasted", Text = "проверка" };
            library.Put(record, "self-test", true);
            var back = library.Dictations("провер", 10);
            return back.Count == 1 && back[0].Text == record.Text ? "" : $"{back.Count} rows came back";
        });
        Check("WAV header", () =>
        {
            var wav = Path.Combine(scratch, "check.wav");
            Journal.WriteWav(wav, new float[Microphone.Rate], Microphone.Rate);
            var bytes = File.ReadAllBytes(wav);
            return bytes.Length == 44 + 32000 && BitConverter.ToInt32(bytes, 4) == 36 + 32000 && BitConverter.ToInt32(bytes, 24) == 16000
                   && Microphone.ReadFile(wav).Length == Microphone.Rate ? "" : "the header does not fit the data";
        });
        if (!JustBuilt)
            Check("door describe", () =>
            {
                if (!Door.Ready) return Door.Trouble;
                // Off the UI thread: its context would wait on the very thread that blocks here.
                var (told, why) = Task.Run(Door.Describe).GetAwaiter().GetResult();
                return told.HasValue ? "" : why;
            });

        var report = string.Join(Environment.NewLine, lines) + Environment.NewLine;
        if (ReportFile.Length > 0) File.WriteAllText(ReportFile, report, new UTF8Encoding(false));
        else Console.Out.Write(report);
        return passed;
    }

    /// <summary>Every entry has its English, and a template's placeholders fit its key's.</summary>
    private static string Catalogue()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "config", "i18n.json");
        using var document = JsonDocument.Parse(File.ReadAllText(path));
        int count = 0;
        foreach (var entry in document.RootElement.EnumerateObject())
        {
            count++;
            var wanted = Holes(entry.Name);
            foreach (var spelling in entry.Value.EnumerateObject())
                if (!wanted.SetEquals(Holes(spelling.Value.GetString() ?? "")))
                    return $"\"{entry.Name}\" ({spelling.Name}) has other placeholders";
            if (!entry.Value.TryGetProperty("en", out _)) return $"\"{entry.Name}\" has no en";
        }
        return count > 0 ? "" : "the catalogue is empty";
    }

    private static HashSet<string> Holes(string text) => Regex.Matches(text, @"\{\d+\}").Select(m => m.Value).ToHashSet();
}
