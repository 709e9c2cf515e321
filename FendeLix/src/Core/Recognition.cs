/*
 * Turns a phrase of 16 kHz samples into text. Problem checks beforehand whether the chosen engine
 * can run. Run writes the samples to a uniquely named WAV in the session folder. It then hands the
 * WAV to Local, which starts the installed engine executable and takes its standard output, or to
 * Cloud, which posts the file as a multipart form. Any engine name other than "local" goes the
 * cloud way.
 */
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Text.Json.Nodes;

namespace FendeLix.Core;

/// <summary>
/// Speech to text. "local" runs the engine SETUP installed for the chosen model;
/// "openai_batch" posts the phrase to an OpenAI-style transcription service after the stop.
/// </summary>
public static class Recognition
{
    /// <summary>
    /// The executable has a .exe suffix only on Windows.
    /// </summary>
    public static string EnginePath(string module) =>
        Path.Combine(Paths.Root, "engines", module, OperatingSystem.IsWindows() ? "transcribe.exe" : "transcribe");

    /// <summary>--model wins over the chosen model.</summary>
    public static string ModelPath(DictationConfig config) =>
        Program.Run.ModelGiven ? Program.Run.Model : Path.Combine(Paths.Root, DictationModels.Of(config.LocalModel).File);

    /// <summary>"" when the engine can run, else why not.</summary>
    public static string Problem(string engine, DictationConfig config)
    {
        if (engine == "local")
        {
            if (!File.Exists(EnginePath(DictationModels.Of(config.LocalModel).Module)))
                return Lang.T("движок диктовки не установлен: SETUP");
            return File.Exists(ModelPath(config)) ? "" : Lang.F("нет модели: {0}", Path.GetFileName(ModelPath(config)));
        }
        return Program.Run.CloudStand.Length > 0 || CloudKeys.Has(Paths.Root, DictationConfig.ProviderOf(engine))
            ? "" : Lang.T("нет ключа OpenAI");
    }

    public static async Task<string> Run(string engine, float[] pcm, DictationConfig config, CancellationToken cancel)
    {
        // A GUID in the name keeps phrases finishing at the same time from overwriting each
        // other's file.
        var wav = Path.Combine(Paths.Session, $"phrase-{Guid.NewGuid():N}.wav");
        Journal.WriteWav(wav, pcm, Microphone.Rate);
        // The finally deletes the WAV even when recognition throws or is cancelled.
        try { return engine == "local" ? await Local(wav, config, cancel) : await Cloud(wav, config, cancel); }
        finally { File.Delete(wav); }
    }

    private static async Task<string> Local(string wav, DictationConfig config, CancellationToken cancel)
    {
        var start = new ProcessStartInfo(EnginePath(DictationModels.Of(config.LocalModel).Module))
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        // ArgumentList quotes each item, so paths with spaces reach the engine intact.
        foreach (var arg in new[] { "--model", ModelPath(config), "--backend", Program.Run.Backend, "--file", wav })
            start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        // Standard error is drained while standard output is read, so neither pipe can fill up and
        // stall the engine.
        var error = process.StandardError.ReadToEndAsync(cancel);
        var text = await process.StandardOutput.ReadToEndAsync(cancel);
        await process.WaitForExitAsync(cancel);
        if (process.ExitCode != 0) throw new InvalidOperationException($"engine exit {process.ExitCode}: {(await error).Trim()}");
        return text.Trim();
    }

    private static async Task<string> Cloud(string wav, DictationConfig config, CancellationToken cancel)
    {
        // --cloud-wait bounds the whole request; without it the service gets two minutes.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(Program.Run.CloudWait > 0 ? Program.Run.CloudWait : 120) };
        using var form = new MultipartFormDataContent();
        var file = new ByteArrayContent(await File.ReadAllBytesAsync(wav, cancel));
        file.Headers.ContentType = new MediaTypeHeaderValue("audio/wav");
        form.Add(file, "file", "phrase.wav");
        form.Add(new StringContent(config.CloudModel), "model");
        using var ask = new HttpRequestMessage(HttpMethod.Post, config.Address + "/v1/audio/transcriptions") { Content = form };
        var key = CloudKeys.Get(Paths.Root, "openai");
        if (key.Length > 0) ask.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
        using var answer = await http.SendAsync(ask, cancel);
        var json = await answer.Content.ReadAsStringAsync(cancel);
        // A failed status throws with the service's body, so its reason reaches the caller's
        // error.
        if (!answer.IsSuccessStatusCode) throw new InvalidOperationException($"{(int)answer.StatusCode}: {json}");
        // A reply without a "text" string yields "", which callers treat as nothing recognised.
        return JsonNode.Parse(json)?["text"]?.GetValue<string>()?.Trim() ?? "";
    }
}
