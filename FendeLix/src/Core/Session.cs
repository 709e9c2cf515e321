using System.Diagnostics;
using Avalonia.Input.Platform;
using Avalonia.Threading;

namespace FendeLix.Core;

/// <summary>
/// One dictation after another: Ready, Listening on the chord, Finalizing on the stop
/// (recognition, then the text mode), Pasting into the window that had focus, Ready again.
/// Every phrase, whatever its outcome, goes to Journal.Dictation.
/// </summary>
public sealed class Session
{
    private readonly Dictation _host;
    private readonly object _gate = new();
    private State _state = State.Off;
    private Snapshot _now = new(State.Off, "", "", 0, "");
    private readonly List<float> _heard = new();
    private DictationRecord _record = new();
    private long _chordTick, _listeningSince;
    private nint _target;
    private Timer? _lagWatch;
    private long _worstLag;
    private CancellationTokenSource? _rest;

    public Session(Dictation host) => _host = host;

    /// <summary>Raised on any thread with every change of state.</summary>
    public event Action<Snapshot>? Changed;
    public event Action<float>? Level;

    public Snapshot Now => _now;

    private string Engine => _host.Config.EngineInUse;
    private string EngineTitle => Engine == "local" ? _host.LocalTitle : DictationConfig.TitleOf(Engine);

    private void Post(State state, string text = "", string error = "", string mode = "")
    {
        _state = state;
        _now = new Snapshot(state, text, EngineTitle, state == State.Listening ? _listeningSince : 0, error, Engine != "local", mode);
        // The hotkey thread reports Escape only while a phrase can be cancelled.
        _host.EscapeWanted(state == State.Listening);
        Changed?.Invoke(_now);
    }

    /// <summary>Checks the engine and its model: Ready when it can run, Off with the reason when not.</summary>
    public void Arm()
    {
        lock (_gate)
        {
            if (_state is State.Listening or State.Finalizing or State.Pasting) return;
            var problem = Recognition.Problem(Engine, _host.Config);
            if (problem.Length > 0) Journal.Log("[DICTATION] off: " + problem);
            Post(problem.Length == 0 ? State.Ready : State.Off, problem);
        }
    }

    /// <summary>The chord starts listening when ready and stops it while listening.</summary>
    public void Chord(long tick, nint window)
    {
        lock (_gate)
        {
            if (_state == State.Listening) { Stop(tick); return; }
            if (_state != State.Ready) return;
            _rest?.Cancel();
            _target = window;
            _chordTick = tick;
            _record = new DictationRecord
            {
                Id = DateTime.Now.ToString("yyyyMMdd-HHmmss-fff"),
                Created = DateTime.Now,
                Engine = EngineTitle,
                Mode = _host.Config.Mode,
                TargetTitle = Native.TitleOf(window),
            };
            _heard.Clear();
            _worstLag = 0;
            _lagWatch = new Timer(_ => WatchLag(), null, 100, 100);
            _host.Listen(true);
            _record.Device = _host.Microphone.Device;
            _listeningSince = Stopwatch.GetTimestamp();
            Post(State.Listening);
        }
    }

    public void StopClicked() => Stop(Stopwatch.GetTimestamp());

    /// <summary>Drops what was heard: nothing is recognised or pasted, the phrase is logged as cancelled.</summary>
    public void Cancel()
    {
        lock (_gate)
        {
            if (_state != State.Listening) return;
            var pcm = TakeHeard();
            _record.Outcome = "cancelled";
            Journal.Dictation(_record, pcm);
            Post(State.Ready);
        }
    }

    /// <summary>Starts the phrase over, still listening.</summary>
    public void Again()
    {
        lock (_gate)
        {
            if (_state != State.Listening) return;
            _heard.Clear();
            _host.Microphone.Begin();
            _listeningSince = Stopwatch.GetTimestamp();
            Post(State.Listening);
        }
    }

    /// <summary>The capsule's first frame as listening.</summary>
    public void Shown(long tick)
    {
        if (_record.ListeningShownMs == 0) _record.ListeningShownMs = Ms(_chordTick, tick);
    }

    /// <summary>Samples from the microphone; kept only while listening.</summary>
    internal void Heard(float[] samples)
    {
        lock (_gate)
        {
            if (_state != State.Listening) return;
            if (_record.MicOpenMs == 0 && samples.Length > 0) _record.MicOpenMs = Ms(_chordTick, Stopwatch.GetTimestamp());
            _heard.AddRange(samples);
        }
        Level?.Invoke(samples.Length == 0 ? 0 : samples.Max(Math.Abs));
    }

    private float[] TakeHeard()
    {
        _lagWatch?.Dispose();
        _host.Listen(false);
        var pcm = _heard.ToArray();
        _heard.Clear();
        _record.AudioSeconds = Math.Round(pcm.Length / (double)Microphone.Rate, 2);
        _record.UiWorstLagMs = Interlocked.Read(ref _worstLag);
        return pcm;
    }

    private void Stop(long tick)
    {
        lock (_gate)
        {
            if (_state != State.Listening) return;
            var pcm = TakeHeard();
            _record.AudioReadyMs = Ms(tick, Stopwatch.GetTimestamp());
            Post(State.Finalizing);
            var record = _record;
            _ = Task.Run(() => Finish(record, pcm, tick));
        }
    }

    private async Task Finish(DictationRecord record, float[] pcm, long stopTick)
    {
        var config = _host.Config;
        try
        {
            // Below this peak nothing was said: the engines would only invent words.
            if (pcm.Length < Microphone.Rate / 4 || pcm.Max(Math.Abs) < 0.01f)
            {
                End(record, pcm, "no_audio", State.Ready, Lang.T("Тишина: нечего распознавать."));
                return;
            }
            long at = Stopwatch.GetTimestamp();
            record.Text = await Recognition.Run(Engine, pcm, config, CancellationToken.None);
            record.RecognizeMs = Ms(at, Stopwatch.GetTimestamp());
            if (record.Text.Length == 0)
            {
                End(record, pcm, "no_text", State.Ready, Lang.T("Ничего не распознано."));
                return;
            }
            if (record.Mode != "raw" && TextModes.Problem(Paths.Root, config).Length == 0)
            {
                Post(State.Finalizing, record.Text, "", Lang.T(TextModes.TitleOf(record.Mode)));
                at = Stopwatch.GetTimestamp();
                try { record.CleanText = await TextModes.Rework(Paths.Root, config, record.Mode, record.Text, CancellationToken.None); }
                // The phrase is pasted as heard; why the mode failed is kept with it.
                catch (Exception ex) { record.Error = "mode: " + ex.Message; }
                record.ModeMs = Ms(at, Stopwatch.GetTimestamp());
            }
            Post(State.Pasting, record.Pasted);
            at = Stopwatch.GetTimestamp();
            bool pasted = await Paste.Into(_target, record.Pasted);
            record.PasteMs = Ms(at, Stopwatch.GetTimestamp());
            record.StopToPasteMs = Ms(stopTick, Stopwatch.GetTimestamp());
            End(record, pcm, pasted ? "pasted" : "focus_lost", State.Ready,
                pasted ? record.Pasted : Lang.T("Окно сменилось: текст в буфере обмена."));
        }
        catch (Exception ex)
        {
            record.Error = ex.Message;
            End(record, pcm, "no_text", State.Error, "", ex.Message);
        }
    }

    private void End(DictationRecord record, float[] pcm, string outcome, State state, string text, string error = "")
    {
        record.Outcome = outcome;
        Journal.Log($"[DICTATION] {outcome}: {record.Pasted}{(record.Error.Length > 0 ? " (" + record.Error + ")" : "")}");
        Journal.Dictation(record, pcm);
        lock (_gate)
        {
            Post(state, text, error);
            // The result stays in sight for a moment; then the capsule folds back to the pill.
            var rest = _rest = new CancellationTokenSource();
            Task.Delay(state == State.Error ? 5000 : 2500, rest.Token)
                .ContinueWith(_ => Arm(), TaskContinuationOptions.OnlyOnRanToCompletion);
        }
    }

    private void WatchLag()
    {
        long posted = Stopwatch.GetTimestamp();
        Dispatcher.UIThread.Post(() =>
        {
            long lag = Ms(posted, Stopwatch.GetTimestamp());
            if (lag > Interlocked.Read(ref _worstLag)) Interlocked.Exchange(ref _worstLag, lag);
        });
    }

    private static long Ms(long from, long to) => (long)Stopwatch.GetElapsedTime(from, to).TotalMilliseconds;
}

/// <summary>The clipboard and Ctrl+V into the window that had focus at the chord.</summary>
public static class Paste
{
    private const ushort VK_CONTROL = 0x11, VK_V = 0x56;

    /// <summary>False when the focus moved to another window: the text is then left on the clipboard.</summary>
    public static async Task<bool> Into(nint window, string text)
    {
        await Dispatcher.UIThread.InvokeAsync(async () =>
        {
            if (FendeLix.App.Manager?.Clipboard is { } clipboard) await clipboard.SetTextAsync(text);
        });
        if (Native.GetForegroundWindow() != window) return false;
        Native.INPUT Key(ushort vk, bool up) => new() { type = Native.INPUT_KEYBOARD, ki = new Native.KEYBDINPUT { wVk = vk, dwFlags = up ? Native.KEYEVENTF_KEYUP : 0 } };
        var keys = new[] { Key(VK_CONTROL, false), Key(VK_V, false), Key(VK_V, true), Key(VK_CONTROL, true) };
        return Native.SendInput((uint)keys.Length, keys, System.Runtime.InteropServices.Marshal.SizeOf<Native.INPUT>()) == keys.Length;
    }
}
