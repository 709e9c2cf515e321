/*
 * Checks the dictation library in two ways: through Program.Main's migrate command, and through
 * Library and Journal directly. Each test uses its own scratch data folder. Record builds a
 * DictationRecord whose outcome is pasted unless told otherwise. The tests cover one-time
 * migration of the line-per-record file, the failure report for an unreadable database, search
 * order and case, no replacement unless asked, audio expiry with pins, and the background journal
 * carrying on after failures.
 */
using System.Text;
using System.Text.Json;
using FendeLix.Core;
using Xunit;

namespace FendeLix.Tests;

public class LibraryTests
{
    private static DictationRecord Record(string id, DateTime created, string text, string outcome = "pasted") =>
        new() { Id = id, Created = created, Text = text, Outcome = outcome };

    [Fact]
    public void MigrateCarriesTheFallbackFileOnce()
    {
        var root = Stands.Scratch();
        Directory.CreateDirectory(Path.Combine(root, "library"));
        File.WriteAllLines(Path.Combine(root, "library", "dictations.jsonl"),
            new[] { Record("a", DateTime.Now.AddMinutes(-1), "первая"), Record("b", DateTime.Now, "вторая") }.Select(r => JsonSerializer.Serialize(r)));
        var report = Path.Combine(root, "report.txt");

        Assert.Equal(0, Program.Main(["--migrate", "--data", root, "--to", report]));
        var bytes = File.ReadAllBytes(report);
        // 0xEF would open a UTF-8 byte order mark, so the report must begin directly with its
        // text.
        Assert.NotEqual(0xEF, bytes[0]);
        var first = Encoding.UTF8.GetString(bytes);
        Assert.StartsWith("carried 2 dictations", first);
        Assert.Contains("in the library: 2 dictations, 0 recordings, 0 files (" + Path.Combine(root, "library", "library.db") + ")", first);

        // A second run over the same file must carry nothing and still count both dictations.
        Assert.Equal(0, Program.Main(["--migrate", "--data", root, "--to", report]));
        Assert.StartsWith("nothing new; in the library: 2 dictations", File.ReadAllText(report));
    }

    [Fact]
    public void MigrateSaysWhenTheLibraryIsNotADatabase()
    {
        var root = Stands.Scratch();
        Directory.CreateDirectory(Path.Combine(root, "library"));
        File.WriteAllText(Path.Combine(root, "library", "library.db"), "this is no database, only text long enough to be read as a header");
        var report = Path.Combine(root, "report.txt");
        Assert.Equal(1, Program.Main(["--migrate", "--data", root, "--to", report]));
        Assert.StartsWith("the library did not open: ", File.ReadAllText(report));
    }

    [Fact]
    public void DictationsComeNewestFirstFoundRegardlessOfCaseAndAreNotReplacedUnasked()
    {
        using var library = new Library(Stands.Scratch());
        library.Put(Record("old", DateTime.Now.AddHours(-1), "Привет, мир"), "3.0", true);
        library.Put(Record("new", DateTime.Now, "привет снова"), "3.0", true);
        library.Put(Record("other", DateTime.Now.AddHours(-2), "hello"), "3.0", true);
        // With the replace flag false, an existing id is left alone and Put reports false. The
        // later search for снова still finds the first text.
        Assert.False(library.Put(Record("new", DateTime.Now, "replaced"), "3.0", false));

        Assert.Equal(["new", "old", "other"], library.Dictations("", 10).Select(r => r.Id));
        Assert.Equal(["new", "old"], library.Dictations("ПРИВЕТ", 10).Select(r => r.Id));
        Assert.Equal("привет снова", library.Dictations("снова", 1).Single().Text);
        Assert.Single(library.Dictations("", 1));
    }

    [Fact]
    public void SweepDropsExpiredAudioButNeverAPinnedRows()
    {
        var root = Stands.Scratch();
        using var library = new Library(root);
        // With seven days kept, the 8-day-old audio is past the limit and the 1-day-old one is
        // not. The 30-day-old one survives only because it is pinned, so Sweep's count of 1 is the
        // single cleared row.
        library.AudioDays = 7;
        // Writes a four-byte placeholder under library/audio and returns its path relative to the
        // data root, which is the form Audio holds.
        string Wav(string id)
        {
            var relative = Path.Combine("library", "audio", id + ".wav");
            Directory.CreateDirectory(Path.Combine(root, "library", "audio"));
            File.WriteAllText(Path.Combine(root, relative), "RIFF");
            return relative;
        }
        var expired = Record("expired", DateTime.Now.AddDays(-8), "x");
        expired.Audio = Wav("expired");
        var pinned = Record("pinned", DateTime.Now.AddDays(-30), "y");
        pinned.Audio = Wav("pinned");
        pinned.Pinned = true;
        var fresh = Record("fresh", DateTime.Now.AddDays(-1), "z");
        fresh.Audio = Wav("fresh");
        foreach (var record in new[] { expired, pinned, fresh }) library.Put(record, "3.0", true);

        Assert.Equal(1, library.Sweep());
        var rows = library.Dictations("", 10).ToDictionary(r => r.Id);
        Assert.Equal("", rows["expired"].Audio);
        Assert.False(File.Exists(Path.Combine(root, expired.Audio)));
        Assert.True(File.Exists(Path.Combine(root, pinned.Audio)));
        Assert.True(rows["pinned"].Pinned);
        Assert.Equal(fresh.Audio, rows["fresh"].Audio);
    }

    [Fact]
    public void JournalWritesEachPhraseAndItsAudioAsTheLibraryKeepsIt()
    {
        var root = Stands.Scratch();
        Program.Run.DataRoot = root;
        Journal.Start(root);
        // Runs on the journal's queue ahead of the dictations below and sets audio retention to
        // zero days. After that, the assertions expect the pasted phrase to have no audio while
        // the cancelled one keeps a file.
        Journal.Post(() => Library.Current!.AudioDays = 0);
        // A job that throws and a phrase whose audio cannot be written leave the writer going.
        var blocked = DateTime.Now.AddYears(-1);
        Directory.CreateDirectory(Path.Combine(root, "library", "audio"));
        // A plain file takes the name of the month folder from a year back, so that phrase's audio
        // cannot be written under it.
        File.WriteAllText(Path.Combine(root, "library", "audio", blocked.ToString("yyyy-MM")), "not a folder");
        Journal.Post(() => throw new IOException("disk full"));
        Journal.Dictation(Record("blocked", blocked, "без звука", "cancelled"), new float[8000]);
        Journal.Dictation(Record("pasted", DateTime.Now, "вставлено"), new float[16000]);
        Journal.Dictation(Record("cancelled", DateTime.Now.AddSeconds(1), "", "cancelled"), new float[8000]);
        // The reads below rely on the queued jobs having finished here.
        Journal.Flush();

        var rows = Library.Current!.Dictations("", 10).ToDictionary(r => r.Id);
        // The blocked phrase is missing from the library, yet its text still reaches
        // dictations.jsonl, and the phrases after it are still written.
        Assert.False(rows.ContainsKey("blocked"));
        Assert.Contains("без звука", File.ReadAllText(Path.Combine(root, "library", "dictations.jsonl")));
        Assert.Equal("", rows["pasted"].Audio);
        var wav = File.ReadAllBytes(Path.Combine(root, rows["cancelled"].Audio));
        // 8000 samples at two bytes each make 16000 data bytes after the 44-byte header. The RIFF
        // size at offset 4 counts everything past the first 8 bytes, 36 + 16000. Offset 28 holds
        // the byte rate: 16000 Hz × 2 bytes = 32000.
        Assert.Equal(44 + 16000, wav.Length);
        Assert.Equal(36 + 16000, BitConverter.ToInt32(wav, 4));
        Assert.Equal(32000, BitConverter.ToInt32(wav, 28));
    }
}
