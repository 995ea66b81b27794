/*
 * Each test lays out an install under the temporary HOME, an app file in
 * Programs/CountdownPresenter and a desktop shortcut, optionally registers the install folder in
 * the uninstall key, then starts the uninstaller, clicks a button and checks which of folder,
 * shortcut and key are left. Every process a test starts is kept in a list so Dispose can kill the
 * ones still running.
 */
using System.Diagnostics;

namespace CountdownPresenter.Tests;

/// <summary>
/// Drives the uninstaller's window under the X display with xdotool and reads its message boxes
/// with OCR. Each run gets a temporary HOME, which holds Mono's registry and the desktop.
/// </summary>
public sealed class UninstallerTests : IDisposable
{
    private readonly string _home = Programs.TempFolder();
    private readonly string _install;
    private readonly string _shortcut;
    private readonly string _key;
    private readonly List<Process> _processes = new();

    public UninstallerTests()
    {
        _install = Path.Combine(_home, "Programs", "CountdownPresenter");
        Directory.CreateDirectory(_install);
        File.WriteAllText(Path.Combine(_install, "CountdownPresenter.Windows.exe"), "app");
        Directory.CreateDirectory(Path.Combine(_home, "Desktop"));
        _shortcut = Path.Combine(_home, "Desktop", "Countdown Presenter.lnk");
        File.WriteAllText(_shortcut, "shortcut");
        // The uninstall key as a folder of Mono's file-backed registry under HOME, with
        // lower-cased names.
        _key = Path.Combine(_home, ".mono", "registry", "CurrentUser", "software", "microsoft", "windows",
            "currentversion", "uninstall", "countdownpresenter");
    }

    public void Dispose()
    {
        foreach (var process in _processes)
        {
            if (!process.HasExited) process.Kill(true);
            process.Dispose();
        }
    }

    /// <summary>
    /// Writes the uninstall key's InstallLocation in the form Mono's registry keeps it.
    /// </summary>
    private void Register()
    {
        Directory.CreateDirectory(_key);
        File.WriteAllText(Path.Combine(_key, "values.xml"),
            $"<values>\n<value name=\"InstallLocation\"\ntype=\"string\">{_install}</value>\n</values>\n");
    }

    private Process StartUninstaller()
    {
        // Passing the temporary folder as HOME makes the uninstaller's registry and desktop
        // resolve inside it.
        var process = Programs.Start("mono", $"\"{Programs.Built("CountdownPresenter.Uninstall", "CountdownPresenter.Uninstall.exe")}\"", _home);
        _processes.Add(process);
        return process;
    }

    private static string? Window(string title)
    {
        // The ^ and $ anchors make the title match whole, so the message box search does not also
        // find the uninstall window; the last match is used, and null when none lets WaitFor keep
        // polling.
        var found = Programs.Run("xdotool", $"search --onlyvisible --name \"^{title}$\"").Split('\n', StringSplitOptions.RemoveEmptyEntries);
        return found.LastOrDefault();
    }

    /// <summary>
    /// Clicks at a point of the uninstall form's client area.
    /// </summary>
    private static void Click(int x, int y)
    {
        var form = Programs.WaitFor(() => Window("Countdown Presenter Uninstall"), "the uninstall window");
        // With --window the coordinates are relative to the form, not the screen.
        Programs.Run("xdotool", $"mousemove --window {form} {x} {y} click 1");
    }

    private static void ClickRemove() => Click(300, 133);

    /// <summary>
    /// Waits for the message box, reads its text and closes it with Enter.
    /// </summary>
    private static string ReadMessageAndClose()
    {
        var box = Programs.WaitFor(() => Window("Countdown Presenter"), "the message box");
        Thread.Sleep(300);
        // import captures the box as a PNG enlarged three times for tesseract, whose error output
        // is discarded.
        var text = Programs.Run("sh", $"-c \"import -window {box} -resize 300% png:- | tesseract stdin stdout 2>/dev/null\"");
        Programs.Run("xdotool", $"windowfocus --sync {box} key Return");
        // OCR splits text over lines, so all whitespace runs are collapsed to single spaces before
        // the Contains checks.
        return string.Join(' ', text.Split((char[])[' ', '\n'], StringSplitOptions.RemoveEmptyEntries));
    }

    private void AssertNothingDeleted()
    {
        Assert.True(Directory.Exists(_install));
        Assert.True(File.Exists(_shortcut));
    }

    [Fact]
    public void RemoveDeletesInstallShortcutAndKeyThenCloses()
    {
        Register();
        var uninstaller = StartUninstaller();
        ClickRemove();
        Assert.Contains("Countdown Presenter has been removed", ReadMessageAndClose());
        Assert.False(Directory.Exists(_install));
        Assert.False(File.Exists(_shortcut));
        Assert.False(Directory.Exists(_key));
        // Once its message box is closed, the uninstaller is expected to exit on its own.
        Assert.True(uninstaller.WaitForExit(20000));
    }

    [Fact]
    public void MissingKeyDeletesNothing()
    {
        StartUninstaller();
        ClickRemove();
        Assert.Contains("The installation folder could not be found.", ReadMessageAndClose());
        AssertNothingDeleted();
    }

    [Fact]
    public void RunningAppIsToldToCloseAndNothingIsDeleted()
    {
        Register();
        // A copy of sleep running under the app's file name for 60 seconds gives a live process by
        // that name when Remove is clicked; Dispose kills it.
        var app = Path.Combine(_home, "CountdownPresenter.Windows");
        File.Copy("/bin/sleep", app);
        _processes.Add(Programs.Start(app, "60"));
        StartUninstaller();
        ClickRemove();
        Assert.Contains("Close Countdown Presenter before removing it.", ReadMessageAndClose());
        AssertNothingDeleted();
        Assert.True(Directory.Exists(_key));
    }

    [Fact]
    public void CancelClosesWithNothingChanged()
    {
        Register();
        var uninstaller = StartUninstaller();
        // After Cancel the uninstaller must exit by itself and leave everything in place.
        Click(400, 133);
        Assert.True(uninstaller.WaitForExit(20000));
        AssertNothingDeleted();
        Assert.True(Directory.Exists(_key));
    }
}
