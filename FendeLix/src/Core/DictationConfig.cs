using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace FendeLix.Core;

/// <summary>What the dictation uses: engine, local model, text mode, panel; kept in config\dictation.json.</summary>
public sealed class DictationConfig
{
    public static readonly string[] Engines = ["local", "openai_batch"];

    /// <summary>The provider whose key an engine needs; the local engine needs none.</summary>
    public static string ProviderOf(string engine) => engine == "local" ? "" : "openai";

    public static string TitleOf(string engine) => engine == "openai_batch" ? "OpenAI Whisper" : "Local";

    public string Mode { get; set; } = "raw";
    public string Engine { get; set; } = "local";
    public string LocalModel { get; set; } = "gigaam-v3";
    /// <summary>top or bottom of the screen.</summary>
    public string Panel { get; set; } = "top";
    public bool ShowPanel { get; set; } = true;
    /// <summary>The OpenAI-style service both the cloud engine and the text modes ask.</summary>
    public string CloudUrl { get; set; } = "https://api.openai.com";
    public string CloudModel { get; set; } = "whisper-1";
    public string TextModel { get; set; } = "gpt-4o-mini";

    /// <summary>--cloud-stand points every cloud call at the stand instead of the configured address.</summary>
    [JsonIgnore]
    public string Address => (Program.Run.CloudStand.Length > 0 ? Program.Run.CloudStand : CloudUrl).TrimEnd('/');

    /// <summary>--cloud-stand also makes the cloud engine the one in use.</summary>
    [JsonIgnore]
    public string EngineInUse => Program.Run.CloudStand.Length > 0 ? "openai_batch" : Engine;

    private static string FilePath => Path.Combine(Paths.Config, "dictation.json");

    public static DictationConfig Load()
    {
        try { return File.Exists(FilePath) ? JsonSerializer.Deserialize<DictationConfig>(File.ReadAllText(FilePath)) ?? new() : new(); }
        catch (JsonException) { return new(); }
    }

    public void Save()
    {
        Directory.CreateDirectory(Paths.Config);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }
}

/// <summary>Keys of the cloud services, in config\keys.json; shown back only masked.</summary>
public static class CloudKeys
{
    public static readonly string[] Providers = ["openai", "huggingface"];

    private static string FilePath(string root) => Path.Combine(root, "config", "keys.json");

    private static JsonObject Read(string root)
    {
        try { return JsonNode.Parse(File.ReadAllText(FilePath(root))) as JsonObject ?? new(); }
        catch (Exception ex) when (ex is IOException or JsonException) { return new(); }
    }

    public static string Get(string root, string provider) => Read(root)[provider]?.GetValue<string>() ?? "";

    public static bool Has(string root, string provider) => Get(root, provider).Length > 0;

    /// <summary>An empty key removes the provider's.</summary>
    public static void Set(string root, string provider, string key)
    {
        var keys = Read(root);
        if (key.Length > 0) keys[provider] = key; else keys.Remove(provider);
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath(root))!);
        File.WriteAllText(FilePath(root), keys.ToJsonString());
    }

    /// <summary>Every key masked to its first and last four characters.</summary>
    public static JsonElement Shown(string root)
    {
        var shown = new JsonObject();
        foreach (var (provider, key) in Read(root))
            if (key?.GetValue<string>() is { Length: > 0 } k)
                shown[provider] = k.Length > 12 ? k[..4] + "…" + k[^4..] : "…";
        return JsonDocument.Parse(shown.ToJsonString()).RootElement;
    }

    /// <summary>Asks the service whether it takes the key; "" when it does, else why not.</summary>
    public static async Task<string> Check(string address, string key)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        using var ask = new HttpRequestMessage(HttpMethod.Get, address + "/v1/models");
        ask.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
        try
        {
            using var answer = await http.SendAsync(ask);
            return answer.IsSuccessStatusCode ? "" : $"{(int)answer.StatusCode} {answer.ReasonPhrase}";
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { return ex.Message; }
    }
}

/// <summary>Text modes: "raw" pastes what was heard; the others rework it with a language model.</summary>
public static class TextModes
{
    public static readonly string[] Modes = ["raw", "clean", "formal", "short"];

    public static string TitleOf(string mode) => mode switch
    {
        "clean" => "Без мусора",
        "formal" => "Деловой стиль",
        "short" => "Короче",
        _ => "Как сказано",
    };

    private static string Ask(string mode) => mode switch
    {
        "clean" => "Rewrite the dictated text: drop filler words and repetitions, fix punctuation and capitals. Keep the language and the meaning. Answer with the text only.",
        "formal" => "Rewrite the dictated text in a polite business style. Keep the language and the meaning. Answer with the text only.",
        _ => "Shorten the dictated text to its essentials. Keep the language. Answer with the text only.",
    };

    /// <summary>"" when a language model can be asked, else why not.</summary>
    public static string Problem(string root, DictationConfig config) =>
        CloudKeys.Has(root, "openai") ? "" : Lang.T("нет ключа OpenAI");

    /// <summary>The text reworked by the mode, through an OpenAI-style chat completion.</summary>
    public static async Task<string> Rework(string root, DictationConfig config, string mode, string text, CancellationToken cancel)
    {
        var body = new JsonObject
        {
            ["model"] = config.TextModel,
            ["messages"] = new JsonArray(
                new JsonObject { ["role"] = "system", ["content"] = Ask(mode) },
                new JsonObject { ["role"] = "user", ["content"] = text }),
        };
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        using var ask = new HttpRequestMessage(HttpMethod.Post, config.Address + "/v1/chat/completions")
        {
            Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"),
        };
        ask.Headers.Authorization = new AuthenticationHeaderValue("Bearer", CloudKeys.Get(root, "openai"));
        using var answer = await http.SendAsync(ask, cancel);
        var json = await answer.Content.ReadAsStringAsync(cancel);
        if (!answer.IsSuccessStatusCode) throw new InvalidOperationException($"{(int)answer.StatusCode}: {json}");
        return JsonNode.Parse(json)?["choices"]?[0]?["message"]?["content"]?.GetValue<string>()?.Trim() ?? "";
    }
}

/// <summary>The local models: which SETUP component installs each, and its file under the root.</summary>
public static class DictationModels
{
    public sealed record Model(string Id, string Title, string Module, string File);

    public static readonly Model[] All =
    [
        new("gigaam-v3", "GigaAM v3 · русский", "dictation", Path.Combine("models", "transcribe", "gigaam-v3-e2e-rnnt-Q8_0.gguf")),
        new("whisper-turbo", "Whisper large-v3-turbo · 99 языков", "files", Path.Combine("models", "files", "ggml-large-v3-turbo-q5_0.bin")),
    ];

    /// <summary>An unknown id is the first model, so a stale setting still names one.</summary>
    public static Model Of(string id) => All.FirstOrDefault(model => model.Id == id) ?? All[0];
}
