/*
 * Tests the launcher under Mono by copying it into a temporary install folder beside a shell
 * script named as the app, which writes its working folder and environment to a record file; the
 * tests read that record to see where the app was started and which DOTNET_ROOT variables it got.
 */
namespace CountdownPresenter.Tests;

public sealed class LauncherTests
{
    /// <summary>
    /// Lays out an install folder with the launcher and, when asked, a stand-in app that records
    /// its working folder and environment.
    /// </summary>
    private static (string Folder, string Record) Install(bool withApp, bool bundledRuntime)
    {
        var folder = Programs.TempFolder();
        File.Copy(Programs.Built("CountdownPresenter", "CountdownPresenter.exe"), Path.Combine(folder, "CountdownPresenter.exe"));
        var record = Path.Combine(folder, "record.txt");
        if (withApp)
        {
            var app = Path.Combine(folder, "CountdownPresenter.Windows.exe");
            // Writing to a .part file and renaming it makes the record appear whole, so a poll
            // never reads it half written; the doubled braces are literal braces in the
            // interpolated string.
            File.WriteAllText(app, $"#!/bin/sh\n{{ pwd; env; }} > '{record}.part' && mv '{record}.part' '{record}'\n");
            File.SetUnixFileMode(app, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }
        if (bundledRuntime) Directory.CreateDirectory(Path.Combine(folder, "host", "fxr"));
        return (folder, record);
    }

    private static string[] Launch(string folder, string record)
    {
        // Running from the temp folder, not the install folder, means a first record line equal to
        // the folder shows that the launcher set the app's working folder.
        using var launcher = Programs.Start("mono", $"\"{Path.Combine(folder, "CountdownPresenter.exe")}\"", workingDirectory: Path.GetTempPath());
        Assert.True(launcher.WaitForExit(30000));
        Assert.Equal(0, launcher.ExitCode);
        // The launcher may exit before the app has written anything, so the record is polled for.
        return Programs.WaitFor(() => File.Exists(record) ? File.ReadAllLines(record) : null, "the app to start");
    }

    [Fact]
    public void BundledRuntimeStartsAppInItsFolderWithDotnetRootSet()
    {
        var (folder, record) = Install(withApp: true, bundledRuntime: true);
        var lines = Launch(folder, record);
        Assert.Equal(folder, lines[0]);
        Assert.Contains($"DOTNET_ROOT={folder}/", lines);
        Assert.Contains($"DOTNET_ROOT_X64={folder}/", lines);
    }

    [Fact]
    public void WithoutBundledRuntimeNeitherRootIsSet()
    {
        var (folder, record) = Install(withApp: true, bundledRuntime: false);
        var lines = Launch(folder, record);
        Assert.Equal(folder, lines[0]);
        Assert.DoesNotContain(lines, line => line.StartsWith("DOTNET_ROOT", StringComparison.Ordinal));
    }

    [Fact]
    public void MissingAppEndsQuietlyAndStartsNothing()
    {
        var (folder, record) = Install(withApp: false, bundledRuntime: true);
        using var launcher = Programs.Start("mono", $"\"{Path.Combine(folder, "CountdownPresenter.exe")}\"");
        Assert.True(launcher.WaitForExit(30000));
        Assert.Equal(0, launcher.ExitCode);
        // The pause leaves time for anything started late to write; the folder must then hold only
        // the launcher and host, so no record exists.
        Thread.Sleep(500);
        Assert.Equal(new[] { "CountdownPresenter.exe", "host" }, Directory.GetFileSystemEntries(folder).Select(Path.GetFileName).Order());
    }
}
