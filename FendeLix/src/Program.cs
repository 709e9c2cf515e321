/*
 * Entry point that either hands the whole command line to the benchmark, or parses flags into the
 * shared Program.Run options and then runs exactly one mode: self-test, library migration, or the
 * desktop app. Flags that take a value read the next argument, and defaults that depend on other
 * flags are filled in after parsing. A normal start exits quietly if another instance holds the
 * single-window claim, unless --stand is given.
 */
using Avalonia;
using FendeLix.Core;
using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace FendeLix
{
    public static class Program
    {
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SetCurrentProcessExplicitAppUserModelID(string appId);

        [STAThread]
        public static int Main(string[] args)
        {
            // Checked before parsing, so benchmark arguments are never interpreted by the loop
            // below.
            if (args.Any(arg => Is(arg, "--bench"))) return Bench.Run(args);
            bool test = false;
            bool migrate = false;
            // This is the static Run instance itself, so every value set below is what the rest of
            // the program reads through Program.Run.
            var options = Run;
            options.DataRoot = Paths.Root;
            // The default model path is built from Paths.Root, so a later --data does not move it;
            // only --model does.
            options.Model = System.IO.Path.Combine(Paths.Root, "models", "transcribe", "gigaam-v3-e2e-rnnt-Q8_0.gguf");
            for (int i = 0; i < args.Length; i++)
            {
                // Всё после ключа, который тянет за собою работу, – её аргумент; кончилось – ничего.
                string Next() => i + 1 < args.Length ? args[++i].Trim().Trim('"') : "";
                string arg = args[i];
                if (Is(arg, "--self-test")) test = true;
                else if (Is(arg, "--migrate")) migrate = true;
                else if (Is(arg, "--to")) Core.SelfTest.ReportFile = Next();
                else if (Is(arg, "--just-built")) Core.SelfTest.JustBuilt = true;
                else if (Is(arg, "--stand")) options.Stand = true;
                else if (Is(arg, "--fake-mic")) options.FakeMic = Next();
                else if (Is(arg, "--cycles")) options.Cycles = int.Parse(Next());
                else if (Is(arg, "--hold")) options.HoldSeconds = double.Parse(Next(), System.Globalization.CultureInfo.InvariantCulture);
                else if (Is(arg, "--data")) options.DataRoot = Next();
                else if (Is(arg, "--summary")) options.Summary = Next();
                else if (Is(arg, "--record")) options.Record = true;
                else if (Is(arg, "--cloud-stand")) options.CloudStand = Next();
                else if (Is(arg, "--cloud-wait")) options.CloudWait = double.Parse(Next(), System.Globalization.CultureInfo.InvariantCulture);
                else if (Is(arg, "--model")) { options.Model = Next(); options.ModelGiven = true; }
                else if (Is(arg, "--backend")) options.Backend = Next();
                else if (Is(arg, "--mic")) options.KeepMicOpen = Next() != "press";
                else if (Is(arg, "--scale")) options.Scale = double.Parse(Next(), System.Globalization.CultureInfo.InvariantCulture);
            }
            // Filled after the loop so the default follows --data regardless of flag order.
            if (options.Summary.Length == 0) options.Summary = System.IO.Path.Combine(options.DataRoot, "stand-summary.json");
            if (test) return SelfTest();
            if (migrate) return Migrate(options.DataRoot);
            // Stand runs skip the single-instance claim; a refused claim exits with 0.
            if (!options.Stand && !OneWindow.Claim("FendeLix")) return 0;
            Paths.DropDeadSessions();
            // A settings or language failure is swallowed and the default language stays.
            try { Lang.Set(Settings.Load().LanguageInUse); } catch { }
            try { SetCurrentProcessExplicitAppUserModelID("Briterel.VoiceTools"); } catch { }
            try { BuildAvaloniaApp().StartWithClassicDesktopLifetime(args, null); return Environment.ExitCode; }
            catch (Exception e) { Guard.StartFailed(e); return 1; }
        }

        static bool Is(string arg, string word) => string.Equals(arg, word, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Returns 0 when the checks pass and 2 on failure or any exception, building the app
        /// without starting it and creating a window with null first; the session is dropped in
        /// every case.
        /// </summary>
        static int SelfTest()
        {
            try
            {
                BuildAvaloniaApp().SetupWithoutStarting();
                new MainWindow(null);
                return Core.SelfTest.Run() ? 0 : 2;
            }
            catch (Exception ex) { try { Console.Error.WriteLine(ex); } catch { } return 2; }
            finally { Paths.DropSession(); }
        }

        static int Migrate(string root)
        {
            string message;
            int code = 0;
            try
            {
                // The 1000000 limits make the counts cover the whole library in practice; an open
                // or migrate failure gives code 1.
                using var library = new Library(root);
                string carried = library.Migrate();
                message = (carried.Length > 0 ? carried : "nothing new") +
                          $"; in the library: {library.Dictations("", 1000000).Count} dictations, " +
                          $"{library.Items("recording", 1000000).Count} recordings, {library.Items("file", 1000000).Count} files ({library.FilePath})";
            }
            catch (Exception ex) { message = "the library did not open: " + ex.Message; code = 1; }
            finally { Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools(); }
            try
            {
                // With --to the result goes to that file as UTF-8 without a BOM, otherwise to
                // standard output; write errors are ignored.
                if (Core.SelfTest.ReportFile.Length > 0)
                    System.IO.File.WriteAllText(Core.SelfTest.ReportFile, message + Environment.NewLine,
                        new System.Text.UTF8Encoding(false));
                else Console.Out.WriteLine(message);
            }
            catch { }
            return code;
        }

        public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .ConfigureFonts(fonts => fonts.AddFontCollection(new Avalonia.Media.Fonts.EmbeddedFontCollection(
                new Uri("fonts:JetBrainsMono"), new Uri("avares://FendeLix/Assets/Fonts/JetBrainsMono"))))
            .With(new Avalonia.Win32PlatformOptions { OverlayPopups = true })
            .LogToTrace();

        public static Options Run { get; } = new();
        /// <summary>
        /// True only when the variable is exactly "1".
        /// </summary>
        public static bool Walk { get; } = Environment.GetEnvironmentVariable("BRITEREL_WALK") == "1";

        /// <summary>
        /// Parsed launch settings; the field initializers are the defaults used when a flag is
        /// absent.
        /// </summary>
        public sealed class Options
        {
            public bool Stand;
            public string FakeMic;
            public bool Record;
            public double CloudWait;
            public bool ModelGiven;
            public int Cycles = 5;
            public double HoldSeconds = 6;
            public string DataRoot = "";
            public string Cloud = "";
            public string CloudEndpoint = "";
            public string CloudStand = "";
            public string Summary = "";
            public string Model = "";
            public string Backend = "vulkan";
            public double Scale = 0.7;
            public bool KeepMicOpen = true;
        }
    }
}
