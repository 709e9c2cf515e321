/*
 * Drives the installer door against a release server started by the test: it lists components,
 * installs one with progress events, sees an update once a newer release is served, stops an
 * install midway, keeps a failed release source from being asked again, and resumes a files run
 * from pieces left on disk. Root gives each test a fresh folder and release URL, and Through runs
 * each door process and collects its parsed events until it finishes.
 */
using System.Text.Json;
using FendeLix.Core;
using Xunit;

namespace FendeLix.Tests;

/// <summary>SETUP through the door, the release stand-in, the files run, and the bench on what SETUP installed.</summary>
public class DoorTests
{
    /// <summary>
    /// DataRoot is set before the settings are saved, since Save takes no path; the returned root
    /// is used later for files and --data.
    /// </summary>
    private static string Root(string releases)
    {
        var root = Stands.Scratch();
        Program.Run.DataRoot = root;
        new Settings { Releases = releases }.Save();
        return root;
    }

    private static JsonElement Component(JsonElement told, string id) =>
        told.GetProperty("components").EnumerateArray().Single(c => c.GetProperty("id").GetString() == id);

    /// <summary>Runs the door as the window does; the progress lines and the exit code come back.</summary>
    private static (int Code, List<DoorEvent> Said) Through(System.Diagnostics.ProcessStartInfo start, Action<Runner, DoorEvent>? each = null)
    {
        var runner = new Runner();
        var said = new List<DoorEvent>();
        var ended = new TaskCompletionSource<int>();
        // Only lines that DoorEvent.Parse accepts are kept, added under a lock on the list; the
        // optional callback gets each event together with the runner, so a test can call Stop
        // mid-run.
        runner.Output += line => { if (DoorEvent.Parse(line) is { } e) { lock (said) said.Add(e); each?.Invoke(runner, e); } };
        runner.Finished += code => ended.TrySetResult(code);
        Assert.True(runner.Start(start));
        // Waits up to 120,000 ms, that is two minutes, for Finished; a run that takes longer fails
        // the test instead of hanging it.
        Assert.True(ended.Task.Wait(120_000));
        return (ended.Task.Result, said);
    }

    [Fact]
    public async Task SetupInstallsWithProgressAndANewerReleaseTurnsTheRowToUpdate()
    {
        string root;
        // The first server is disposed at the end of this block, before the 1.1.0 server starts
        // for the update check.
        using (var releases = Stands.Serve("releases", "--version", "1.0.0", "--rate-kb", "2048"))
        {
            root = Root(releases.Url);
            var (told, why) = await Door.Components(false);
            Assert.True(told.HasValue, why);
            Assert.Equal(["dictation", "ffmpeg", "files", "speakers", "gpu"],
                told.Value.GetProperty("components").EnumerateArray().Select(c => c.GetProperty("id").GetString()));
            Assert.Equal("missing", Component(told.Value, "dictation").GetProperty("state").GetString());
            Assert.Equal("recommended", Component(told.Value, "dictation").GetProperty("advice").GetString());
            Assert.Contains(told.Value.GetProperty("machine").EnumerateArray(), line => line.GetProperty("name").GetString() == "Память");

            var (code, said) = Through(Door.Install("dictation", false));
            Assert.Equal(0, code);
            // Progress must include a step-1 event for dictation with a known byte total, and the
            // last event must report done.
            Assert.Contains(said, e => e.Module == "dictation" && e.Step == 1 && e.BytesTotal > 0);
            Assert.Equal("done", said.Last().Outcome);
            Assert.True(File.Exists(Recognition.EnginePath("dictation")));
            told = (await Door.Components(false)).Told;
            Assert.Equal("installed", Component(told!.Value, "dictation").GetProperty("state").GetString());
            Assert.Equal("fresh", Component(told.Value, "dictation").GetProperty("fresh").GetString());
        }
        using (var newer = Stands.Serve("releases", "--version", "1.1.0"))
        {
            new Settings { Releases = newer.Url }.Save();
            // With the newer server saved in settings and true passed, dictation must read old,
            // name 1.1.0 as latest and be updatable.
            var told = (await Door.Components(true)).Told!.Value;
            Assert.Equal("old", Component(told, "dictation").GetProperty("fresh").GetString());
            Assert.Equal("1.1.0", Component(told, "dictation").GetProperty("latest").GetString());
            Assert.True(Component(told, "dictation").GetProperty("updatable").GetBoolean());
        }

        // The bench recognises a spoken phrase with the engine SETUP put in.
        var phrase = Stands.Phrase(root);
        // The bench runs after both servers are disposed, so it has only the engine installed
        // above; a missing input file must fail with a message naming it.
        var (benched, printed) = Stands.FendeLix("--bench", phrase, "--cycles", "2", "--data", root);
        Assert.True(benched == 0, printed);
        Assert.Contains("run 2:", printed);
        Assert.Contains("real-time factor", printed);
        var (missing, reason) = Stands.FendeLix("--bench", Path.Combine(root, "missing.wav"), "--data", root);
        Assert.NotEqual(0, missing);
        Assert.Contains("missing.wav did not read", reason);
    }

    [Fact]
    public void StopEndsAnInstallAndLeavesNothingInstalled()
    {
        using var releases = Stands.Serve("releases", "--pad-mb", "4", "--rate-kb", "256");
        Root(releases.Url);
        Assert.True(Door.Components(false).Result.Told.HasValue);
        // The callback stops the runner at the first event with downloaded bytes; the door must
        // then exit with 3, end on stopped and leave no engine file behind.
        var (code, said) = Through(Door.Install("files", false), (runner, e) => { if (e.BytesDone > 0) runner.Stop(); });
        Assert.Equal(3, code);
        Assert.Equal("stopped", said.Last().Outcome);
        Assert.False(File.Exists(Recognition.EnginePath("files")));
    }

    [Fact]
    public async Task AFailedReleaseSourceIsNotAskedAgainWithinTheHour()
    {
        using var releases = Stands.Serve("releases");
        Root("http://127.0.0.1:9");
        // The first source fails, so release_error is filled; after the switch to the live server
        // it stays filled and latest stays empty, which shows the source was not asked again.
        var told = (await Door.Components(true)).Told!.Value;
        Assert.NotEqual("", told.GetProperty("release_error").GetString());

        new Settings { Releases = releases.Url }.Save();
        told = (await Door.Components(true)).Told!.Value;
        Assert.NotEqual("", told.GetProperty("release_error").GetString());
        Assert.Equal("", Component(told, "dictation").GetProperty("latest").GetString());
    }

    [Fact]
    public void AFilesRunGoesOnFromItsFinishedPieces()
    {
        using var releases = Stands.Serve("releases");
        var root = Root(releases.Url);
        Assert.True(Door.Components(false).Result.Told.HasValue);
        Assert.Equal(0, Through(Door.Install("files", false)).Code);
        var phrase = Stands.Phrase(root);
        var longer = Path.Combine(root, "longer.wav");
        // sox appends 14 seconds of silence to the phrase, giving a file longer than the 15 set as
        // the chunk option below.
        Stands.Run("sox", phrase, longer, "pad", "0", "14");

        var options = new Dictionary<string, string> { ["chunk"] = "15" };
        var (code, said) = Through(Door.Run([longer], options));
        Assert.Equal(0, code);
        var done = said.Single(e => e.State == "done");
        Assert.Equal(longer, done.File);
        Assert.NotEqual("", done.Text);
        Assert.Equal(0.5, done.Score);

        // A piece already done is not recognised again: its text stands as it was left.
        var pieces = Directory.GetFiles(Path.Combine(root, "runs"), "chunk-001.txt", SearchOption.AllDirectories).Single();
        // Overwriting chunk-001.txt changes the next run: its text must end with the written piece
        // and its score rise from 0.5 to 1.0.
        File.WriteAllText(pieces, "kept piece");
        done = Through(Door.Run([longer], options)).Said.Single(e => e.State == "done");
        Assert.EndsWith("kept piece", done.Text);
        Assert.Equal(1.0, done.Score);
    }
}
