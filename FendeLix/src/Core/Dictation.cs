using FendeLix.Views;

namespace FendeLix.Core;

/// <summary>
/// Owns what a dictation needs: the settings, the session, the recorder, the microphone
/// they share, the capsule and the hotkeys.
/// </summary>
public sealed class Dictation : IDisposable
{
    public DictationConfig Config { get; } = DictationConfig.Load();
    public Session Session { get; }
    public Recorder Recorder { get; }
    public Microphone Microphone { get; }
    public Capsule? Capsule { get; }
    private readonly Hotkeys? _hotkeys;
    private int _listeners;

    /// <summary>Raised when a choice changed, so the window redraws its choices.</summary>
    public event Action? Changed;

    /// <summary>Without a capsule (self-test, bench) there are no hotkeys either.</summary>
    public Dictation(bool capsule)
    {
        Session = new Session(this);
        Recorder = new Recorder(this);
        Microphone = new Microphone(Program.Run.FakeMic);
        Microphone.Samples += Session.Heard;
        Microphone.Samples += Recorder.Heard;
        if (capsule)
        {
            Capsule = new Capsule(Program.Run.Scale, Program.Run.Stand) { Session = Session, Host = this };
            Session.Changed += Capsule.Post;
            Session.Level += Capsule.Level;
            Recorder.Changed += Capsule.PostRecording;
            Recorder.Level += Capsule.RecordLevel;
            Capsule.Show();
            try
            {
                _hotkeys = new Hotkeys(Settings.Load().AcceptInjected);
                _hotkeys.Pressed += Pressed;
            }
            catch (Exception ex) { Journal.Log("[ERR] hotkeys: " + ex.Message); }
        }
        Session.Arm();
    }

    private void Pressed(Hotkeys.Key key, long tick, nint window)
    {
        if (key == Hotkeys.Key.Chord) Session.Chord(tick, window);
        else if (key == Hotkeys.Key.Escape) Session.Cancel();
        else ToggleRecording();
    }

    internal void EscapeWanted(bool wanted)
    {
        if (_hotkeys is not null) _hotkeys.EscapeWanted = wanted;
    }

    /// <summary>
    /// Counts who listens. The microphone stays open with --mic open (the default); with
    /// --mic press it is open only while a phrase or a recording takes it.
    /// </summary>
    internal void Listen(bool on)
    {
        int listeners = on ? Interlocked.Increment(ref _listeners) : Interlocked.Decrement(ref _listeners);
        try
        {
            if (on)
            {
                Microphone.Open();
                if (listeners == 1) Microphone.Begin();
            }
            else if (listeners == 0 && !Program.Run.KeepMicOpen) Microphone.Close();
        }
        catch (Exception ex) { Journal.Log("[ERR] microphone: " + ex.Message); }
    }

    public string LocalTitle => DictationModels.Of(Config.LocalModel).Title;

    private void Chosen(bool arm = false)
    {
        Config.Save();
        if (arm) Session.Arm();
        Capsule?.Refresh();
        Changed?.Invoke();
    }

    public void SetLocalModel(string id) { Config.LocalModel = id; Chosen(true); }
    public void SetMode(string mode) { Config.Mode = mode; Chosen(); }
    public void SetEngine(string engine) { Config.Engine = engine; Chosen(true); }
    public void SetPanel(string panel) { Config.Panel = panel; Chosen(); }
    public void SetShowPanel(bool show) { Config.ShowPanel = show; Chosen(); }

    public void ToggleRecording()
    {
        if (Recorder.State == RecState.Idle) Recorder.Start();
        else Recorder.Stop(keep: true);
    }

    public void PauseRecording() => Recorder.Pause();
    public void StopRecording(bool keep) => Recorder.Stop(keep);

    public void Dispose()
    {
        _hotkeys?.Dispose();
        Microphone.Dispose();
    }
}
