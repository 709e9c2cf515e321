/*
 * Times speech recognition of one audio file from the command line. Flags are read into
 * Program.Run before the settings load, so --cloud-stand already switches the engine in use. The
 * file is read, the engine is checked, and then it is recognised cycle by cycle. The exit code is
 * 2 for an unreadable file, 3 for an engine that cannot run, 4 for a failed recognition and 0
 * otherwise.
 */
using System.Diagnostics;
using System.Globalization;

namespace FendeLix.Core;

/// <summary>
/// --bench WAV [--cycles N] [--model M] [--backend B] [--data DIR] [--cloud-stand URL]:
/// recognises the file with the chosen engine N times, printing each time and the real-time factor.
/// </summary>
public static class Bench
{
    public static int Run(string[] args)
    {
        string wav = "";
        int cycles = 3;
        var run = Program.Run;
        for (int i = 0; i < args.Length; i++)
        {
            // Next advances i past the value so it is not read again as a flag; a flag at the end
            // gets "".
            string Next() => i + 1 < args.Length ? args[++i] : "";
            switch (args[i].ToLowerInvariant())
            {
                case "--bench": wav = Next(); break;
                case "--cycles": cycles = int.Parse(Next(), CultureInfo.InvariantCulture); break;
                case "--model": run.Model = Next(); run.ModelGiven = true; break;
                case "--backend": run.Backend = Next(); break;
                case "--data": run.DataRoot = Next(); break;
                case "--cloud-stand": run.CloudStand = Next(); break;
            }
        }
        float[] pcm;
        try { pcm = Microphone.ReadFile(wav); }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"bench: {wav} did not read: {ex.Message}");
            return 2;
        }
        var config = DictationConfig.Load();
        var engine = config.EngineInUse;
        var problem = Recognition.Problem(engine, config);
        if (problem.Length > 0)
        {
            Console.Error.WriteLine($"bench: {engine} cannot run: {problem}");
            return 3;
        }
        // Audio length is samples divided by Microphone.Rate; were Rate 16000, 48000 samples would
        // give 3.00 s.
        double seconds = pcm.Length / (double)Microphone.Rate;
        Console.WriteLine($"bench: {Path.GetFileName(wav)}, {seconds:0.00} s, engine {engine}");
        var times = new List<double>();
        try
        {
            for (int cycle = 1; cycle <= cycles; cycle++)
            {
                var clock = Stopwatch.StartNew();
                // Each cycle blocks on the task with no cancellation, so the stopwatch covers the
                // whole recognition.
                var text = Recognition.Run(engine, pcm, config, CancellationToken.None).GetAwaiter().GetResult();
                times.Add(clock.Elapsed.TotalMilliseconds);
                // The real-time factor is elapsed time over audio length: 1500 ms on 3 s prints
                // 0.500, and below 1 means faster than the audio plays.
                Console.WriteLine($"run {cycle}: {clock.Elapsed.TotalMilliseconds:0} ms, real-time factor {clock.Elapsed.TotalSeconds / seconds:0.000}: {text}");
            }
        }
        catch (Exception ex)
        {
            // The session folder is still dropped by the finally block after this return.
            Console.Error.WriteLine("bench: recognition failed: " + ex.Message);
            return 4;
        }
        finally { Paths.DropSession(); }
        // The mean milliseconds are turned into seconds before dividing by the audio length.
        Console.WriteLine($"mean {times.Average():0} ms, real-time factor {times.Average() / 1000 / seconds:0.000}");
        return 0;
    }
}
