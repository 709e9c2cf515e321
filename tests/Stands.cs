/*
 * Shared helpers for the tests: scratch folders under the temp directory, running a program and
 * collecting its output, starting a Python server from the repo's stubs folder on a free loopback
 * port, and making a 16 kHz mono speech clip. Parallel test runs are switched off for the whole
 * assembly. The tests set static state such as Program.Run.DataRoot, Library.Current and the
 * language, so concurrent tests would interfere.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace FendeLix.Tests;

/// <summary>The built program, the stand-ins of stubs/ and scratch folders, as the tests use them.</summary>
internal static class Stands
{
    public static readonly string Output = AppContext.BaseDirectory;
    /// <summary>
    /// Four parent steps up from the test build output.
    /// </summary>
    public static readonly string Repo = Path.GetFullPath(Path.Combine(Output, "..", "..", "..", ".."));

    public static string Scratch()
    {
        // Eight hex characters of a fresh GUID keep each call's folder apart; nothing here deletes
        // it afterwards.
        var dir = Path.Combine(Path.GetTempPath(), "fendelix-test-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>Runs a program to its end; the win32 stand-in is on the library path.</summary>
    public static (int Code, string Output) Run(string file, params string[] args)
    {
        var start = new ProcessStartInfo(file) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        foreach (var arg in args) start.ArgumentList.Add(arg);
        start.Environment["LD_LIBRARY_PATH"] = Output;
        using var process = Process.Start(start)!;
        // Standard error is drained asynchronously while standard output is read to its end. That
        // way a child filling either pipe cannot stall both sides.
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        // After 240 seconds the whole process tree is killed instead of being left running.
        if (!process.WaitForExit(240_000)) process.Kill(true);
        return (process.ExitCode, output + error.Result);
    }

    public static (int Code, string Output) FendeLix(params string[] args) => Run(Path.Combine(Output, "FendeLix"), args);

    private static int FreePort()
    {
        // Binding to port 0 lets the system pick a free port, which is released again before the
        // server claims it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>Starts a stand-in server of stubs/ on a free loopback port; disposing ends it.</summary>
    public static Server Serve(string stub, params string[] args)
    {
        int port = FreePort();
        var start = new ProcessStartInfo("python3") { UseShellExecute = false };
        foreach (var arg in new[] { Path.Combine(Repo, "stubs", stub, "serve.py"), "--port", port.ToString() }.Concat(args))
            start.ArgumentList.Add(arg);
        var process = Process.Start(start)!;
        var url = $"http://127.0.0.1:{port}";
        // Polls up to 100 times at 100 ms, about ten seconds in all, until a TCP connect succeeds.
        // It returns the server whether or not one did.
        for (int i = 0; i < 100; i++)
        {
            try { using var client = new TcpClient("127.0.0.1", port); break; }
            catch (SocketException) { Thread.Sleep(100); }
        }
        return new Server(process, url);
    }

    public sealed record Server(Process Process, string Url) : IDisposable
    {
        public void Dispose() { Process.Kill(); Process.Dispose(); }
    }

    /// <summary>An English phrase spoken by espeak-ng, as 16 kHz mono.</summary>
    public static string Phrase(string dir, string text = "hello world this is a test")
    {
        var said = Path.Combine(dir, "said.wav");
        var phrase = Path.Combine(dir, "phrase.wav");
        Run("espeak-ng", "-s", "120", "-w", said, text);
        // Resamples espeak-ng's output to 16 kHz, one channel, 16-bit samples.
        Run("sox", said, "-r", "16000", "-c", "1", "-b", "16", phrase);
        return phrase;
    }
}
