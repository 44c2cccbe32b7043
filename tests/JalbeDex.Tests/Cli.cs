/*
 * Runs a program assembly's own Main in-process and returns its exit code with everything it wrote
 * to standard output and standard error, and hands out fresh temporary folders. Console
 * redirection is process-wide, so the assembly attribute turns off parallel test runs to keep one
 * test's capture from picking up another's output.
 */
using System.Reflection;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace JalbeDex.Tests;

/// <summary>Runs a program's own Main with the given arguments and captures what it prints.</summary>
internal static class Cli
{
    internal static readonly Assembly Bridge = typeof(JalbeDex.DwgBridge.StagingWriter).Assembly;
    internal static readonly Assembly AcisReader = Assembly.Load("JalbeDex.AcisBridge");

    internal static (int Exit, string Out, string Error) Run(Assembly program, params string[] args)
    {
        var (output, error) = (new StringWriter(), new StringWriter());
        var (oldOut, oldError) = (Console.Out, Console.Error);
        Console.SetOut(output); Console.SetError(error);
        // The writers are read only after Invoke returns, so they hold the whole run, and the
        // finally puts the real console back even when Main throws.
        try { return ((int)program.EntryPoint!.Invoke(null, new object[] { args })!, output.ToString(), error.ToString()); }
        finally { Console.SetOut(oldOut); Console.SetError(oldError); }
    }

    internal static string TempDir()
    {
        var path = Path.Combine(Path.GetTempPath(), "jalbedex-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }
}
