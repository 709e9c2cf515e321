using System.Diagnostics;
using System.Reflection;

namespace FendeLix.Core;

/// <summary>
/// Where the program keeps its data. The root is the program's own folder unless --data
/// names another; nothing is written elsewhere.
/// </summary>
public static class Paths
{
    /// <summary>Follows Program.Run.DataRoot, which --data sets after the default was taken.</summary>
    public static string Root => Program.Run.DataRoot.Length > 0
        ? Path.GetFullPath(Program.Run.DataRoot)
        : AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);

    public static string Config => Path.Combine(Root, "config");
    public static string ProgramLogs => Path.Combine(Root, "logs");

    /// <summary>The informational version without its build hash, or null when the build carries none.</summary>
    public static string? Version => typeof(Paths).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
        ?.InformationalVersion.Split('+')[0];

    private static string Sessions => Path.Combine(Root, "temp");

    /// <summary>This process's scratch folder, made on first use and removed at exit.</summary>
    public static string Session
    {
        get
        {
            var dir = Path.Combine(Sessions, "session-" + Environment.ProcessId);
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    /// <summary>A process that died left its folder behind; a live one keeps it.</summary>
    public static void DropDeadSessions()
    {
        if (!Directory.Exists(Sessions)) return;
        foreach (var dir in Directory.GetDirectories(Sessions, "session-*"))
        {
            if (!int.TryParse(Path.GetFileName(dir)["session-".Length..], out var pid) || pid == Environment.ProcessId) continue;
            try { Process.GetProcessById(pid).Dispose(); continue; } catch (ArgumentException) { }
            try { Directory.Delete(dir, true); } catch { }
        }
    }

    public static void DropSession()
    {
        var dir = Path.Combine(Sessions, "session-" + Environment.ProcessId);
        try { if (Directory.Exists(dir)) Directory.Delete(dir, true); } catch { }
    }
}

/// <summary>One window per user: a named mutex held for the life of the process.</summary>
public static class OneWindow
{
    private static Mutex? _held;

    public static bool Claim(string name)
    {
        _held = new Mutex(true, "Global\\" + name, out bool first);
        return first;
    }
}

/// <summary>Failures that reach no window: start-up crashes and UI-thread exceptions.</summary>
public static class Guard
{
    /// <summary>Set by the main window; told of every UI-thread exception the app caught.</summary>
    public static Action<string>? Told;

    public static void StartFailed(Exception e)
    {
        var text = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} start failed: {e}";
        try { Console.Error.WriteLine(text); } catch { }
        try
        {
            Directory.CreateDirectory(Paths.ProgramLogs);
            File.AppendAllText(Path.Combine(Paths.ProgramLogs, "start-failed.log"), text + Environment.NewLine);
        }
        catch { }
    }
}
