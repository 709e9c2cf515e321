namespace FendeLix.Ps;

internal static class Program
{
    private static int Main(string[] args)
    {
        // Hands every argument and its count to PowerShell's host; its result becomes the process
        // exit code.
        return Microsoft.PowerShell.UnmanagedPSEntry.Start(args, args.Length);
    }
}
