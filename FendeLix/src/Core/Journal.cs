using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;

namespace FendeLix.Core;

/// <summary>
/// Journal and library. Both OFF the UI thread.
///
/// Every finished dictation is one row in the library. When the library cannot take it,
/// the record goes to library\dictations.jsonl instead.
/// </summary>
public static class Journal
{
    /// <summary>
    /// One writer: every job runs in the order it was posted.
    /// </summary>
    private static readonly BlockingCollection<Action> Jobs = new();

    /// <summary>
    /// UTF-8 without the three EF BB BF bytes in front.
    /// </summary>
    private static readonly UTF8Encoding NoMark = new(false);

    /// <summary>
    /// Empty until Start; Post and Log test its length to know whether the disk thread exists.
    /// </summary>
    private static string _root = "";
    public static string Library => Path.Combine(_root, "library");

    /// <summary>
    /// Creates the folders, starts the disk thread and opens the library on it.
    /// </summary>
    public static void Start(string root)
    {
        _root = root;
        Directory.CreateDirectory(Path.Combine(root, "logs"));
        Directory.CreateDirectory(Library);
        // The only consumer of Jobs, so jobs run one at a time in posting order; a job that throws
        // is told on stderr, not logged (the log's own job may be what fails), and the next one runs.
        new Thread(() =>
        {
            foreach (var job in Jobs.GetConsumingEnumerable())
                try { job(); }
                catch (Exception ex) { Console.Error.WriteLine($"{DateTime.Now:HH:mm:ss.fff} [ERR] disk job: {ex.Message}"); }
        })
        {
            IsBackground = true,
            Name = "disk",
        }.Start();
        // Queued as the first job, so the library opens on the disk thread before any posted work
        // touches it.
        Jobs.Add(() => FendeLix.Core.Library.Start(root));
        // Once a day the library sweeps out what has expired.
        _sweep = new Timer(_ => Post(() => FendeLix.Core.Library.Current?.Sweep()), null, TimeSpan.FromDays(1), TimeSpan.FromDays(1));
    }

    private static Timer? _sweep;

    /// <summary>A disk job for the writer. Never on the caller's thread.</summary>
    public static void Post(Action job)
    {
        // Before Start() there is no reader.
        if (_root.Length > 0) Jobs.Add(job);
    }

    /// <summary>Every log line as it is written.</summary>
    public static event Action<string>? Line;

    public static void Log(string text)
    {
        var line = $"{DateTime.Now:HH:mm:ss.fff} {text}";
        Line?.Invoke(line);
        if (_root.Length == 0) return;  // before Start(), no disk
        // The file name is taken when the job runs, so a line logged just before midnight can land
        // in the next day's file.
        Jobs.Add(() =>
        {
            File.AppendAllText(Path.Combine(_root, "logs", $"voicetools-{DateTime.Now:yyyy-MM-dd}.log"),
                line + Environment.NewLine, NoMark);
        });
    }

    /// <summary>
    /// One dictated phrase: WAV 16k + a library row. Written once for every outcome
    /// (pasted, cancelled, no_audio, focus_lost, no_text) - so history has everything.
    /// If the library row or the audio cannot be written, the record goes to the JSONL instead.
    /// </summary>
    public static void Dictation(DictationRecord record, float[] pcm16k)
    {
        Jobs.Add(() =>
        {
            // May be null if the library failed to open; the record then falls through to the
            // JSONL.
            var lib = FendeLix.Core.Library.Current;
            // A failed audio write takes the same way as a failed row: the record, without audio,
            // goes to the JSONL.
            try
            {
                // A pasted phrase keeps its audio only when the library keeps audio.
                if (lib is null || lib.AudioDays != 0 || record.Outcome != "pasted")
                {
                    var dir = Path.Combine(Library, "audio", record.Created.ToString("yyyy-MM"));
                    Directory.CreateDirectory(dir);
                    var wav = Path.Combine(dir, record.Id + ".wav");
                    WriteWav(wav, pcm16k, Microphone.Rate);
                    // Stored relative to the root, for example audio\2024-05\<id>.wav under library,
                    // so records stay valid if the root folder moves.
                    record.Audio = Path.GetRelativePath(_root, wav);
                }

                if (lib is null) throw new InvalidOperationException("the library is not open");
                lib.Put(record, "3.0", true);
            }
            catch (Exception ex)
            {
                // Log queues a further job behind this one rather than writing immediately.
                Log("[ERR] the dictation went to library\\dictations.jsonl: " + ex.Message);
                // One line per phrase.
                var json = JsonSerializer.Serialize(record, new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
                File.AppendAllText(Path.Combine(Library, "dictations.jsonl"), json + "\n", NoMark);
            }
            // Raised on the disk thread after either the library row or the JSONL line is written;
            // handlers touching UI must marshal.
            Recorded?.Invoke(record);
        });
    }

    /// <summary>
    /// Fires the moment the dictation is written to disk.
    /// </summary>
    public static event Action<DictationRecord>? Recorded;

    /// <summary>
    /// Blocks until the writer has got through everything posted before this call,
    /// for at most 3 seconds.
    /// </summary>
    public static void Flush()
    {
        // The marker job runs only after everything queued before it, since there is a single
        // writer.
        using var done = new ManualResetEventSlim();
        Jobs.Add(done.Set);
        // Returns after 3 s even if the queue is still busy; before Start nothing drains the queue
        // and the full timeout is always spent.
        done.Wait(3000);
    }

    internal static void WriteWav(string path, float[] pcm, int rate)
    {
        using var fs = File.Create(path);
        using var bw = new BinaryWriter(fs);
        // Two bytes per 16-bit mono sample; 16000 samples of one second give size 32000.
        int size = pcm.Length * 2;
        // The RIFF size excludes the first 8 bytes: 36 header bytes plus the data.
        bw.Write("RIFF"u8); bw.Write(36 + size); bw.Write("WAVE"u8);
        bw.Write("fmt "u8); bw.Write(16); bw.Write((short)1); bw.Write((short)1);
        // Byte rate is rate * 2 for mono 16-bit, 32000 at 16 kHz; block align is 2.
        bw.Write(rate); bw.Write(rate * 2); bw.Write((short)2); bw.Write((short)16);
        bw.Write("data"u8); bw.Write(size);
        // Samples are expected in -1..1; values outside are clamped instead of wrapping around.
        foreach (var s in pcm) bw.Write((short)Math.Clamp((int)Math.Round(s * 32767f), short.MinValue, short.MaxValue));
    }
}

public sealed class DictationRecord
{
    public string Id { get; set; } = "";
    public DateTime Created { get; set; }
    public string Outcome { get; set; } = "";   // pasted | cancelled | no_audio | focus_lost | no_text
    public string Text { get; set; } = "";      // recognized raw
    public string CleanText { get; set; } = "";
    public string Mode { get; set; } = "";
    public string Error { get; set; } = "";
    [System.Text.Json.Serialization.JsonIgnore]
    public string Origin { get; set; } = "3.0";
    public string Engine { get; set; } = "";
    public string Device { get; set; } = "";    // device label
    public string TargetTitle { get; set; } = ""; // target window title
    public double AudioSeconds { get; set; }
    public long MicOpenMs { get; set; }
    public long ListeningShownMs { get; set; }
    public long AudioReadyMs { get; set; }
    public long RecognizeMs { get; set; }
    public long ModeMs { get; set; }
    public long PasteMs { get; set; }
    public long StopToPasteMs { get; set; }
    public long UiWorstLagMs { get; set; }
    public string Audio { get; set; } = "";     // relative WAV path (16k)
    [System.Text.Json.Serialization.JsonIgnore]
    public string Pasted => CleanText.Length > 0 ? CleanText : Text;

    [System.Text.Json.Serialization.JsonIgnore]
    public bool Pinned { get; set; }
}
