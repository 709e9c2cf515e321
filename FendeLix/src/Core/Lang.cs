using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.LogicalTree;

namespace FendeLix.Core;

/// <summary>
/// Interface language. The Russian text in the code is the key; English and German come
/// from config/i18n.json, where every key holds an "en" and a "de" spelling. A key with
/// {0}, {1}... is a template: the pieces it matches are translated on their own.
/// </summary>
public static class Lang
{
    private static readonly Dictionary<string, (string En, string De)> Exact = new();
    private static readonly List<Template> Templates = new();
    // When set, Russian strings that found no translation are appended to this file.
    private static readonly string? Misses = Environment.GetEnvironmentVariable("BRITEREL_I18N_MISSES");
    /// <summary>
    /// Keyed weakly by control, so remembered sources vanish with the control.
    /// </summary>
    private static readonly ConditionalWeakTable<AvaloniaObject, Dictionary<string, (string Source, string Shown)>> Seen = new();
    private static bool _loaded;

    private sealed record Template(Regex Pattern, string En, string De);

    public static event Action? Changed;

    public static string Code { get; private set; } = "ru";

    /// <summary>Anything but en or de is Russian.</summary>
    public static void Set(string code)
    {
        Code = code is "en" or "de" ? code : "ru";
        Changed?.Invoke();
    }

    /// <summary>Reads the catalogue once, on first use.</summary>
    private static void Load()
    {
        if (_loaded) return;
        // Set before reading, so a missing or broken file is never retried and the catalogue stays
        // empty.
        _loaded = true;
        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, "config", "i18n.json");
            if (!File.Exists(path)) return;
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            foreach (var p in doc.RootElement.EnumerateObject())
            {
                var en = p.Value.TryGetProperty("en", out var e) ? e.GetString() ?? p.Name : p.Name;
                // A missing German spelling falls back to English, a missing English one to the
                // Russian key.
                var de = p.Value.TryGetProperty("de", out var d) ? d.GetString() ?? en : en;
                if (Regex.IsMatch(p.Name, @"\{\d+\}"))
                {
                    // Literal parts are escaped; the placeholders become capture groups. "Файл {0}
                    // из {1}" gives ^Файл\ (.+)\ из\ (.+?)$.
                    var parts = Regex.Split(p.Name, @"\{\d+\}").Select(Regex.Escape).ToArray();
                    var pattern = "^" + parts[0];
                    for (int i = 1; i < parts.Length; i++)
                        pattern += (i == 1 ? "(.+)" : "(.+?)") + parts[i];
                    pattern += "$";
                    Templates.Add(new Template(new Regex(pattern, RegexOptions.Singleline), en, de));
                }
                else
                {
                    Exact[p.Name] = (en, de);
                }
            }
            // Longest pattern first, so the most specific template wins.
            Templates.Sort((a, b) => b.Pattern.ToString().Length.CompareTo(a.Pattern.ToString().Length));
        }
        catch
        {
            // A broken catalogue leaves the interface in Russian.
        }
    }

    /// <summary>
    /// Exact key first, templates second, then line by line. What finds nothing passes
    /// through as it is.
    /// </summary>
    public static string T(string text) => T(text, 0);

    private static string T(string text, int depth)
    {
        // Russian needs no lookup and never loads the catalogue.
        if (string.IsNullOrEmpty(text) || Code == "ru") return text ?? "";
        Load();
        if (Exact.TryGetValue(text, out var exact)) return Code == "de" ? exact.De : exact.En;
        // Depth caps recursion through template arguments and line splitting at four levels.
        if (depth < 4)
        {
            foreach (var template in Templates)
            {
                var match = template.Pattern.Match(text);
                if (!match.Success) continue;
                // Captured pieces are translated on their own before being put into the translated
                // template.
                var args = match.Groups.Cast<Group>().Skip(1).Select(g => (object)T(g.Value, depth + 1)).ToArray();
                // A translation whose placeholders do not fit the captured count throws, and the
                // original text is shown instead.
                try { return string.Format(Code == "de" ? template.De : template.En, args); }
                catch { return text; }
            }
            if (text.Contains('\n'))
                return string.Join("\n", text.Split('\n').Select(line => T(line, depth + 1)));
        }
        // Only whole misses at the top level are logged, not the fragments tried during recursion.
        if (depth == 0 && Misses is not null && text.Any(IsCyrillic))
        {
            try { File.AppendAllText(Misses, text.Replace("\n", "⏎") + Environment.NewLine); }
            catch { }
        }
        return text;
    }

    /// <summary>The same string with {0}/{1} in the translated order.</summary>
    public static string F(string format, params object?[] args) => string.Format(T(format), args);

    /// <summary>
    /// Remembers per control and property the Russian source and what was shown, so every
    /// switch starts again from the source. A property first seen without Cyrillic is
    /// left alone (null).
    /// </summary>
    private static string? Translate(AvaloniaObject owner, string property, string current)
    {
        var seen = Seen.GetOrCreateValue(owner);
        // If the control still shows what was last set, the remembered Russian source is reused;
        // if the app changed the text since, the new text becomes the source.
        var source = seen.TryGetValue(property, out var last) && last.Shown == current ? last.Source : current;
        // Once a property is tracked it keeps being translated, even after its source loses
        // Cyrillic.
        if (!seen.ContainsKey(property) && !source.Any(IsCyrillic)) return null;
        var shown = T(source);
        seen[property] = (source, shown);
        return shown;
    }

    /// <summary>
    /// Covers А through я plus Ё and ё, which sit outside that range.
    /// </summary>
    private static bool IsCyrillic(char ch) => ch is >= '\u0410' and <= '\u044F' or '\u0451' or '\u0401';

    /// <summary>Translates the visible strings of a tree. ComboBox items are left alone.</summary>
    public static void Walk(ILogical root)
    {
        foreach (var node in root.GetSelfAndLogicalDescendants())
        {
            if (node is not Control c) continue;
            // Items inside a ComboBox keep their text, which may be used as values.
            if (c.FindLogicalAncestorOfType<ComboBoxItem>() is not null || c is ComboBoxItem) continue;
            if (c is TextBlock tb)
            {
                if (tb.Text is { } text && Translate(tb, "Text", text) is { } w && w != text) tb.Text = w;
            }
            else if (c is MenuItem mi)
            {
                if (mi.Header is string header && Translate(mi, "Header", header) is { } w && w != header) mi.Header = w;
            }
            else if (c is ContentControl cc)
            {
                if (cc.Content is string content && Translate(cc, "Content", content) is { } w && w != content) cc.Content = w;
            }
            // Placeholder and tooltip are checked independently of the Text/Header/Content branch,
            // so one control can have several properties translated.
            if (c is TextBox box && box.PlaceholderText is { } boxText && Translate(box, "Placeholder", boxText) is { } boxShown)
                box.PlaceholderText = boxShown;
            if (c is ComboBox cb && cb.PlaceholderText is { } cbText && Translate(cb, "Placeholder", cbText) is { } cbShown)
                cb.PlaceholderText = cbShown;
            if (ToolTip.GetTip(c) is string tip && Translate(c, "Tip", tip) is { } tipShown)
                ToolTip.SetTip(c, tipShown);
        }
    }
}
