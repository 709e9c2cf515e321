/*
 * Builds the app's look and starts its window. Initialize turns each colour string into a brush
 * dictionary for its theme variant and sets the default fonts and sizes as application resources,
 * which SetFonts and SetSizes can later replace. OnFrameworkInitializationCompleted runs only
 * under a classic desktop lifetime. It starts the journal, catches UI-thread exceptions, and
 * creates one Dictation that it hands to the main window. On exit it disposes that Dictation, and
 * with Program.Run.Stand it runs the stand once the window opens and quits with its result.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using FendeLix.Core;
using FendeLix.Views;

namespace FendeLix;

public partial class App : Application
{
    /// <summary>The main window, once the app has made it.</summary>
    public static MainWindow? Manager { get; private set; }

    /// <summary>
    /// Both custom variants inherit Dark, so a resource missing from their dictionary is looked up
    /// under Dark.
    /// </summary>
    private static readonly ThemeVariant CodeDark = new("CodeDark", ThemeVariant.Dark);
    private static readonly ThemeVariant Vault = new("Vault", ThemeVariant.Dark);

    /// <summary>
    /// Any unrecognised look, such as "" or "system", falls to CodeDark.
    /// </summary>
    public static ThemeVariant Variant(string look) => look switch
    {
        "light" => ThemeVariant.Light,
        "dark" => ThemeVariant.Dark,
        "vault" => Vault,
        _ => CodeDark,
    };

    // AppBg, TextMain, LogPlain, CardBg, FrameBg, SubBg, ListBg, LineBrush, QuietBrush, AccentBrush,
    // then the journal's hues Red, Green, Yellow, Blue, Magenta, Cyan, Dim.
    private static readonly string[] Names =
        ["AppBg", "TextMain", "LogPlain", "CardBg", "FrameBg", "SubBg", "ListBg", "LineBrush", "QuietBrush", "AccentBrush",
         "HueRed", "HueGreen", "HueYellow", "HueBlue", "HueMagenta", "HueCyan", "HueDim"];
    /// <summary>
    /// Each string holds seventeen colours split by single spaces, in the order of Names; Zip pairs
    /// them by position and stops at the shorter side, so a missing colour leaves its name unset.
    /// </summary>
    private static readonly (ThemeVariant Variant, string Colours)[] Looks =
    [
        (CodeDark, "#1E1E1E #D4D4D4 #CCCCCC #252526 #1E1E1E #2D2D30 #181818 #3C3C3C #8B949E #0E639C #F14C4C #23D18B #E5E510 #3B8EEA #D670D6 #29B8DB #6E7681"),
        (Vault, "#11161C #E6EDF3 #C9D1D9 #161D25 #131A21 #1C2530 #0D1217 #2A3440 #8B98A5 #7C5CFF #EF4444 #22C55E #F59E0B #60A5FA #C084FC #22D3EE #6B7785"),
        (ThemeVariant.Dark, "#202225 #E3E5E8 #D0D3D6 #2B2D31 #232428 #313338 #1E1F22 #3F4147 #949BA4 #5865F2 #ED4245 #3BA55C #FAA61A #5B8DEF #C27CE0 #45C2D6 #72767D"),
        (ThemeVariant.Light, "#F5F6F8 #1F2328 #24292F #FFFFFF #FBFBFC #F0F2F5 #FFFFFF #D0D7DE #656D76 #0969DA #CF222E #1A7F37 #9A6700 #0550AE #8250DF #1B7C83 #8C959F"),
    ];

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
        foreach (var (variant, colours) in Looks)
        {
            var dictionary = new ResourceDictionary();
            foreach (var (name, colour) in Names.Zip(colours.Split(' ')))
                dictionary[name] = new SolidColorBrush(Color.Parse(colour));
            // Keyed by variant, so a second entry for the same variant replaces the first.
            Resources.ThemeDictionaries[variant] = dictionary;
        }
        SetFonts("Inter", "JetBrains Mono");
        // Defaults give FontBase 13 and FontLog 12.
        SetSizes(0, 12);
        Icons.Watch();
    }

    /// <summary>The two bundled fonts by their names; any other name is a system font.</summary>
    private static FontFamily Font(string name) => name switch
    {
        "Inter" => new FontFamily("fonts:Inter#Inter"),
        "JetBrains Mono" => new FontFamily("fonts:JetBrainsMono#JetBrains Mono"),
        _ => new FontFamily(name),
    };

    public static void SetFonts(string ui, string log)
    {
        // Before an Application exists there are no resources to set, so the call does nothing.
        if (Current is not { } app) return;
        app.Resources["FontUi"] = Font(ui);
        app.Resources["FontGrid"] = Font(log);
    }

    /// <summary>shift moves every interface size by that many points; the journal has its own size.</summary>
    public static void SetSizes(double shift, double logSize)
    {
        if (Current is not { } app) return;
        // For example, shift -1 gives a 12-point interface and shift 2 gives 15.
        app.Resources["FontBase"] = 13 + shift;
        app.Resources["FontLog"] = logSize;
    }

    public static void ShowManager()
    {
        if (Manager is not { } window) return;
        window.Show();
        // Show alone leaves a minimized window minimized, so it is restored before Activate brings
        // it forward.
        if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
        window.Activate();
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // The journal starts before the first log line and before the handler below can write
            // to it.
            Journal.Start(Paths.Root);
            Journal.Log($"[START] FendeLix {Paths.Version} in {Paths.Root}");
            // A UI-thread exception is logged and told; the window stays up.
            Dispatcher.UIThread.UnhandledException += (_, e) =>
            {
                Journal.Log("[ERR] " + e.Exception);
                Guard.Told?.Invoke(e.Exception.Message);
                // Marking it handled keeps the dispatcher from rethrowing, which would end the
                // app.
                e.Handled = true;
            };
            var dictation = new Dictation(capsule: true);
            Manager = new MainWindow(dictation);
            desktop.MainWindow = Manager;
            // Closing the main window ends the app and raises Exit below.
            desktop.ShutdownMode = ShutdownMode.OnMainWindowClose;
            desktop.Exit += (_, _) =>
            {
                // Hotkeys and the microphone are released first, then pending journal lines are
                // written, then the session folder is dropped.
                dictation.Dispose();
                Journal.Flush();
                Paths.DropSession();
            };
            if (Program.Run.Stand)
                Manager.Opened += async (_, _) =>
                {
                    // The stand's result becomes the process exit code and is passed on to
                    // Shutdown.
                    Environment.ExitCode = await Stand.Run(dictation);
                    desktop.Shutdown(Environment.ExitCode);
                };
        }
        base.OnFrameworkInitializationCompleted();
    }
}
