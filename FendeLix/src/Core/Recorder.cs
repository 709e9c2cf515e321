namespace FendeLix.Core;

public enum RecState { Idle, Recording, Paused, Saving }

/// <summary>What the capsule and the record bar show of a recording.</summary>
public sealed record RecSnapshot(RecState State, string Name, TimeSpan Elapsed, string Error);

/// <summary>
/// Recording to the library: the microphone's samples while recording, none while paused;
/// a kept recording is a WAV under library\recordings and a "recording" item.
/// </summary>
public sealed class Recorder
{
    private readonly Dictation _host;
    private readonly List<float> _taken = new();
    private readonly object _gate = new();
    private string _name = "";

    public Recorder(Dictation host) => _host = host;

    public event Action<RecSnapshot>? Changed;
    public event Action<float>? Level;

    public RecState State { get; private set; }

    /// <summary>The length of what was taken, so it stands still while paused.</summary>
    public TimeSpan Elapsed { get { lock (_gate) return TimeSpan.FromSeconds(_taken.Count / (double)Microphone.Rate); } }

    private void Post(RecState state, string error = "")
    {
        State = state;
        Changed?.Invoke(new RecSnapshot(state, _name, Elapsed, error));
    }

    public void Start()
    {
        if (State != RecState.Idle) return;
        lock (_gate) _taken.Clear();
        _name = "rec-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
        _host.Listen(true);
        Post(RecState.Recording);
    }

    /// <summary>Pauses a recording, or takes a paused one up again.</summary>
    public void Pause()
    {
        if (State == RecState.Recording) Post(RecState.Paused);
        else if (State == RecState.Paused) Post(RecState.Recording);
    }

    internal void Heard(float[] samples)
    {
        if (State != RecState.Recording) return;
        lock (_gate) _taken.AddRange(samples);
        Level?.Invoke(samples.Length == 0 ? 0 : samples.Max(Math.Abs));
    }

    /// <summary>keep writes the recording to the library; otherwise nothing is left of it.</summary>
    public void Stop(bool keep)
    {
        if (State is RecState.Idle or RecState.Saving) return;
        Post(RecState.Saving);
        _host.Listen(false);
        float[] pcm;
        lock (_gate) pcm = _taken.ToArray();
        if (!keep)
        {
            Post(RecState.Idle);
            return;
        }
        var name = _name;
        Journal.Post(() =>
        {
            string error = "";
            try
            {
                var dir = Path.Combine(Journal.Library, "recordings", DateTime.Now.ToString("yyyy-MM"));
                Directory.CreateDirectory(dir);
                var wav = Path.Combine(dir, name + ".wav");
                Journal.WriteWav(wav, pcm, Microphone.Rate);
                (Library.Current ?? throw new InvalidOperationException("the library is not open")).Put(new Library.Item(name, "recording",
                    DateTime.Now, name, Path.GetRelativePath(Paths.Root, wav), "", Math.Round(pcm.Length / (double)Microphone.Rate, 2)));
                Journal.Log($"[RECORDING] kept {name}: {pcm.Length / (double)Microphone.Rate:0.0} s");
            }
            catch (Exception ex)
            {
                error = ex.Message;
                Journal.Log("[ERR] the recording was not kept: " + ex.Message);
            }
            Post(RecState.Idle, error);
        });
    }
}
