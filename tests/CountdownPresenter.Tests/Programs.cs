/*
 * Locates the repository root by walking up from the test binaries to the folder holding
 * CountdownPresenter.slnx, builds paths to programs compiled in the same configuration, and starts
 * child processes with redirected output and any inherited DOTNET_ROOT variables removed. WaitFor
 * polls a probe every 100 ms until it returns non-null or the deadline passes, then throws
 * TimeoutException.
 */
using System.Diagnostics;

namespace CountdownPresenter.Tests;

/// <summary>
/// Finds the built programs and runs them, and the X tools that drive their windows, as child
/// processes with a deadline.
/// </summary>
internal static class Programs
{
    public static readonly string Root = FindRoot();

    // The test assembly sits in tests/X/bin/CONFIGURATION/TFM/, and the programs are built alike.
    private static readonly string Configuration =
        new DirectoryInfo(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory)).Parent!.Name;

    public static string Built(string part, string file, string framework = "net48") =>
        Path.Combine(Root, part, "bin", Configuration, framework, file);

    public static Process Start(string file, string arguments, string? home = null, string? workingDirectory = null)
    {
        var start = new ProcessStartInfo(file, arguments)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = workingDirectory ?? Root,
        };
        if (home is not null) start.Environment["HOME"] = home;
        // Removing these keeps the runner's own values out of every child, since the launcher
        // tests assert on them.
        start.Environment.Remove("DOTNET_ROOT");
        start.Environment.Remove("DOTNET_ROOT_X64");
        return Process.Start(start)!;
    }

    public static string Run(string file, string arguments)
    {
        using var process = Start(file, arguments);
        // Reading the output asynchronously before waiting keeps a full pipe from stalling the
        // child.
        var output = process.StandardOutput.ReadToEndAsync();
        Assert.True(process.WaitForExit(30000), $"{file} {arguments} did not finish");
        return output.Result;
    }

    public static T WaitFor<T>(Func<T?> probe, string what, int seconds = 20) where T : class
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < deadline)
        {
            if (probe() is { } value) return value;
            Thread.Sleep(100);
        }
        throw new TimeoutException("Timed out waiting for " + what);
    }

    public static string TempFolder()
    {
        var path = Path.Combine(Path.GetTempPath(), "cdp-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    private static string FindRoot()
    {
        var folder = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(folder.FullName, "CountdownPresenter.slnx"))) folder = folder.Parent!;
        return folder.FullName;
    }
}
