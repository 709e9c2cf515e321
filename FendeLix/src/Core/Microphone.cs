using System.Diagnostics;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace FendeLix.Core;

/// <summary>
/// The microphone as 16 kHz mono samples. With --fake-mic a WAV file plays in real time
/// instead, from its start at every phrase and silent after its end.
/// </summary>
public sealed class Microphone : IDisposable
{
    public const int Rate = 16000;

    /// <summary>Raised on the capture thread, about every 50 ms.</summary>
    public event Action<float[]>? Samples;

    public string Device { get; private set; } = "";
    public bool IsOpen { get; private set; }

    private readonly string? _fakeFile;
    private float[]? _fake;
    private volatile int _at;
    private Thread? _player;
    private WasapiCapture? _capture;

    public Microphone(string? fakeFile) => _fakeFile = string.IsNullOrEmpty(fakeFile) ? null : fakeFile;

    public void Open()
    {
        if (IsOpen) return;
        if (_fakeFile is not null)
        {
            _fake ??= ReadFile(_fakeFile);
            Device = "fake: " + Path.GetFileName(_fakeFile);
            IsOpen = true;
            _player = new Thread(Play) { IsBackground = true, Name = "fake-mic" };
            _player.Start();
            return;
        }
        var capture = new WasapiCapture();
        var format = capture.WaveFormat;
        capture.DataAvailable += (_, e) => Samples?.Invoke(ToRate(format, e.Buffer, e.BytesRecorded));
        capture.StartRecording();
        _capture = capture;
        Device = "WASAPI: " + format;
        IsOpen = true;
    }

    /// <summary>A phrase starts: the fake file plays again from its start; a real microphone goes on.</summary>
    public void Begin() => _at = 0;

    public void Close()
    {
        IsOpen = false;
        _player?.Join();
        _player = null;
        _capture?.StopRecording();
        _capture?.Dispose();
        _capture = null;
    }

    public void Dispose() => Close();

    private void Play()
    {
        // Paced by the clock rather than by sleeps, so the file plays at its own speed.
        var clock = Stopwatch.StartNew();
        long sent = 0;
        while (IsOpen)
        {
            Thread.Sleep(50);
            long due = (long)(clock.Elapsed.TotalSeconds * Rate);
            var chunk = new float[due - sent];
            for (int i = 0; i < chunk.Length; i++)
            {
                int at = _at;
                chunk[i] = at < _fake!.Length ? _fake[at] : 0;
                _at = at + 1;
            }
            sent = due;
            Samples?.Invoke(chunk);
        }
    }

    private static float[] ToRate(WaveFormat format, byte[] buffer, int bytes)
    {
        var provider = new RawSourceWaveStream(buffer, 0, bytes, format).ToSampleProvider();
        return Read(provider);
    }

    /// <summary>A WAV file as 16 kHz mono samples.</summary>
    public static float[] ReadFile(string path)
    {
        using var reader = new WaveFileReader(path);
        return Read(reader.ToSampleProvider());
    }

    private static float[] Read(ISampleProvider provider)
    {
        if (provider.WaveFormat.Channels > 1) provider = new MultiplexingSampleProvider([provider], 1);
        if (provider.WaveFormat.SampleRate != Rate) provider = new WdlResamplingSampleProvider(provider, Rate);
        var all = new List<float>();
        var buffer = new float[Rate];
        int read;
        while ((read = provider.Read(buffer.AsSpan())) > 0) all.AddRange(buffer.AsSpan(0, read));
        return all.ToArray();
    }
}
