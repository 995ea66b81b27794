/*
 * Sets up Windows Forms rendering, then starts CountdownPresenter.Windows.exe from this program's
 * own directory and returns without waiting for it. When a host/fxr folder sits beside the
 * executable, the child process gets DOTNET_ROOT variables pointing at that directory.
 */
using System;
using System.Diagnostics;
using System.IO;

internal static class SetupProgram
{
    private const string AppProductName = "Countdown Presenter";
    private const string AppProductVersion = "0.2.14";
    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\CountdownPresenter";
    private const string RuntimeMetadataUrl = "https://dotnetcli.blob.core.windows.net/dotnet/release-metadata/10.0/releases.json";

    [STAThread]
    private static void Main()
    {
        System.Windows.Forms.Application.EnableVisualStyles();
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
        LaunchApp();
    }

    private static void LaunchApp()
    {
        var baseDir = AppDomain.CurrentDomain.BaseDirectory;
        var appExe = Path.Combine(baseDir, "CountdownPresenter.Windows.exe");
        // If the executable is absent, the method ends silently with no message.
        if (!File.Exists(appExe))
        {
            return;
        }

        // UseShellExecute must be false, because custom environment variables are only applied to
        // processes started without the shell.
        var startInfo = new ProcessStartInfo(appExe)
        {
            WorkingDirectory = baseDir,
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Normal,
        };
        if (Directory.Exists(Path.Combine(baseDir, "host", "fxr")))
        {
            // Both variables point at the application directory so the child resolves the runtime
            // from there.
            startInfo.EnvironmentVariables["DOTNET_ROOT"] = baseDir;
            startInfo.EnvironmentVariables["DOTNET_ROOT_X64"] = baseDir;
        }

        Process.Start(startInfo);
    }
}
