using System.Globalization;
using System.Text.Json;

namespace FendeLix.Core;

/// <summary>The window's settings, one JSON file in the config folder.</summary>
public sealed class Settings
{
    private static readonly JsonSerializerOptions Written = new() { WriteIndented = true };
    private static string FilePath => Path.Combine(Paths.Config, "settings.json");

    /// <summary>ru, en or de; empty follows the system.</summary>
    public string Lang { get; set; } = "";
    /// <summary>codedark, vault, dark or light.</summary>
    public string Look { get; set; } = "codedark";
    public double Width { get; set; }
    public double Height { get; set; }
    public double JournalWidth { get; set; }
    public string UiFont { get; set; } = "Inter";
    public string LogFont { get; set; } = "JetBrains Mono";
    /// <summary>Points added to every interface size; LogSize is the journal's own.</summary>
    public double UiShift { get; set; }
    public double LogSize { get; set; } = 12;
    /// <summary>Whether keystrokes other programs synthesize count as hotkeys.</summary>
    public bool AcceptInjected { get; set; }
    /// <summary>Where SETUP looks for releases; the door reads it from this file.</summary>
    public string Releases { get; set; } = "";

    public string LanguageInUse => Lang is "ru" or "en" or "de" ? Lang
        : CultureInfo.CurrentUICulture.TwoLetterISOLanguageName is "en" or "de" ? CultureInfo.CurrentUICulture.TwoLetterISOLanguageName : "ru";

    /// <summary>A missing or broken file gives the defaults.</summary>
    public static Settings Load()
    {
        if (!File.Exists(FilePath)) return new Settings();
        try { return JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath)) ?? new Settings(); }
        catch (JsonException)
        {
            // The window still opens; the broken file stays until the next save replaces it.
            Journal.Log("[ERR] config/settings.json is broken, the defaults are used");
            return new Settings();
        }
    }

    public void Save()
    {
        Directory.CreateDirectory(Paths.Config);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, Written));
    }
}
