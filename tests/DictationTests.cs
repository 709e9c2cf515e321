/*
 * Runs the built program end to end as a separate process and checks the JSON summary it writes:
 * two held cycles of a spoken phrase are pasted and recorded, two seconds of silence end as
 * no_audio with exit code 1, a saved clean mode with a stored key adds a reworked text, and the
 * self-test writes a four-line report. Each test uses its own scratch root, passed with --data.
 */
using System.Text.Json;
using FendeLix.Core;
using Xunit;

namespace FendeLix.Tests;

/// <summary>Stand runs of the whole program: the real session, fake microphone, the cloud stand-in.</summary>
public class DictationTests
{
    private static JsonElement Summary(string file) => JsonDocument.Parse(File.ReadAllText(file)).RootElement;

    [Fact]
    public void AStandRunPastesEveryPhraseAndKeepsTheRecording()
    {
        using var cloud = Stands.Serve("cloud");
        var root = Stands.Scratch();
        var phrase = Stands.Phrase(root);
        var summary = Path.Combine(root, "summary.json");
        // Two cycles, each holding the fake microphone for 3 seconds with --record on, so the
        // summary should list two cycles and one recording.
        var (code, output) = Stands.FendeLix("--stand", "--fake-mic", phrase, "--cycles", "2", "--hold", "3", "--record",
            "--cloud-stand", cloud.Url, "--data", root, "--summary", summary);
        Assert.True(code == 0, output);
        var cycles = Summary(summary).GetProperty("cycles").EnumerateArray().ToList();
        Assert.Equal(2, cycles.Count);
        foreach (var cycle in cycles)
        {
            Assert.Equal("pasted", cycle.GetProperty("Outcome").GetString());
            Assert.NotEqual("", cycle.GetProperty("Text").GetString());
            Assert.True(cycle.GetProperty("RecognizeMs").GetInt64() > 0);
            // With --hold 3 the captured audio must land between 2.5 and 3.6 seconds, which leaves
            // slack on both sides of the hold.
            Assert.InRange(cycle.GetProperty("AudioSeconds").GetDouble(), 2.5, 3.6);
            Assert.True(File.Exists(Path.Combine(root, cycle.GetProperty("Audio").GetString()!)));
        }
        Assert.InRange(Summary(summary).GetProperty("recording").GetProperty("seconds").GetDouble(), 2.5, 3.6);
        var (_, counted) = Stands.FendeLix("--migrate", "--data", root);
        // --migrate on the same root reports library counts: the two pasted cycles give 2
        // dictations and the single --record run gives 1 recording.
        Assert.Contains("in the library: 2 dictations, 1 recordings, 0 files", counted);
    }

    [Fact]
    public void SilenceIsNotPasted()
    {
        using var cloud = Stands.Serve("cloud");
        var root = Stands.Scratch();
        var silence = Path.Combine(root, "silence.wav");
        // sox writes two seconds of 16 kHz, mono, 16-bit silence, so the one cycle has nothing to
        // recognise.
        Stands.Run("sox", "-n", "-r", "16000", "-c", "1", "-b", "16", silence, "trim", "0", "2");
        var summary = Path.Combine(root, "summary.json");
        var (code, _) = Stands.FendeLix("--stand", "--fake-mic", silence, "--cycles", "1", "--hold", "1",
            "--cloud-stand", cloud.Url, "--data", root, "--summary", summary);
        Assert.Equal(1, code);
        Assert.Equal("no_audio", Summary(summary).GetProperty("cycles")[0].GetProperty("Outcome").GetString());
    }

    [Fact]
    public void WithAKeyTheChosenModeReworksThePhrase()
    {
        using var cloud = Stands.Serve("cloud");
        var root = Stands.Scratch();
        // Save takes no path, so DataRoot is pointed at the scratch root first; the later process
        // gets the same root through --data.
        Program.Run.DataRoot = root;
        new DictationConfig { Mode = "clean" }.Save();
        // Problem must give a non-empty reason while no key is stored for the clean mode, and an
        // empty string once the openai key is set.
        Assert.NotEqual("", TextModes.Problem(root, new DictationConfig()));
        CloudKeys.Set(root, "openai", "sk-stand-key-0123456789");
        Assert.Equal("", TextModes.Problem(root, new DictationConfig()));

        var summary = Path.Combine(root, "summary.json");
        var (code, output) = Stands.FendeLix("--stand", "--fake-mic", Stands.Phrase(root), "--cycles", "1", "--hold", "3",
            "--cloud-stand", cloud.Url, "--data", root, "--summary", summary);
        Assert.True(code == 0, output);
        var cycle = Summary(summary).GetProperty("cycles")[0];
        var text = cycle.GetProperty("Text").GetString()!;
        // The expected CleanText capitalises the first letter and adds a full stop: a Text of
        // "hello there" must come back as "Hello there.".
        Assert.Equal(char.ToUpper(text[0]) + text[1..] + ".", cycle.GetProperty("CleanText").GetString());
        Assert.True(cycle.GetProperty("ModeMs").GetInt64() > 0);
    }

    [Fact]
    public void SelfTestPassesOnTheBuiltProgram()
    {
        var report = Path.Combine(Stands.Scratch(), "report.txt");
        var (code, output) = Stands.FendeLix("--self-test", "--to", report);
        // On failure the message carries the process output and, if it was written, the report's
        // text.
        Assert.True(code == 0, output + (File.Exists(report) ? File.ReadAllText(report) : ""));
        var lines = File.ReadAllLines(report);
        Assert.Equal(4, lines.Length);
        Assert.All(lines, line => Assert.StartsWith("passed ", line));
    }
}
