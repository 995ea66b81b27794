/*
 * Runs a small Windows Forms dialog that removes a per-user installation of the app. Main shows
 * the dialog as the application's main form. Pressing Remove reads the install folder from the
 * current user's uninstall registry entry and stops if any process named
 * CountdownPresenter.Windows is running. Otherwise it deletes that folder, the Start menu and
 * desktop shortcuts, and finally the registry entry. A failure during removal is reported in a
 * message box and leaves the dialog open.
 */
using System;
using System.Diagnostics;
using Microsoft.Win32;

internal static class SetupProgram
{
    private const string AppProductName = "Countdown Presenter";
    private const string AppProductVersion = "0.2.14";
    /// <summary>
    /// Relative to HKEY_CURRENT_USER. Its InstallLocation value decides which folder is deleted,
    /// and the key itself is removed only after the files are gone.
    /// </summary>
    private const string UninstallKey =
        @"Software\Microsoft\Windows\CurrentVersion\Uninstall\CountdownPresenter";
    private const string RuntimeMetadataUrl =
        "https://dotnetcli.blob.core.windows.net/dotnet/release-metadata/10.0/releases.json";

    /// <summary>
    /// Windows Forms dialogs and message boxes expect a single-threaded apartment on the UI thread.
    /// </summary>
    [STAThread]
    private static void Main()
    {
        System.Windows.Forms.Application.EnableVisualStyles();
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
        // Blocks until the form closes, so closing the dialog ends the program.
        System.Windows.Forms.Application.Run(new UninstallForm());
    }

    private sealed class UninstallForm : System.Windows.Forms.Form
    {
        public UninstallForm()
        {
            Text = "Countdown Presenter Uninstall";
            ClientSize = new System.Drawing.Size(470, 180);
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            Font = new System.Drawing.Font("Segoe UI", 9F);

            var title = new System.Windows.Forms.Label
            {
                Text =
                    "Remove Countdown Presenter from this computer? Your saved connection and preferences will be kept.",
                Location = new System.Drawing.Point(24, 24),
                Size = new System.Drawing.Size(420, 58)
            };
            var remove = new System.Windows.Forms.Button
            {
                Text = "Remove",
                Location = new System.Drawing.Point(256, 118),
                Size = new System.Drawing.Size(88, 30)
            };
            var cancel = new System.Windows.Forms.Button
            {
                Text = "Cancel",
                Location = new System.Drawing.Point(356, 118),
                Size = new System.Drawing.Size(88, 30),
                DialogResult = System.Windows.Forms.DialogResult.Cancel
            };

            remove.Click += RemoveClick;
            // DialogResult closes only a modal form, and this one runs as the main form.
            cancel.Click += (sender, e) => Close();
            Controls.AddRange(new System.Windows.Forms.Control[] { title, remove, cancel });
            // Enter triggers Remove and Escape triggers Cancel.
            AcceptButton = remove;
            CancelButton = cancel;
        }

        /// <summary>
        /// Checks run before anything is deleted, and each failed check returns early with the
        /// dialog still open.
        /// </summary>
        private void RemoveClick(object sender, System.EventArgs e)
        {
            string install;
            // A missing key gives null, and a non-string value also becomes null through the as
            // cast. Both cases are caught by the blank check below.
            using (var key = Registry.CurrentUser.OpenSubKey(UninstallKey))
                install = key == null ? null : key.GetValue("InstallLocation") as string;

            if (string.IsNullOrWhiteSpace(install))
            {
                System.Windows.Forms.MessageBox.Show(this,
                    "The installation folder could not be found.",
                    AppProductName, System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Error);
                return;
            }

            // Matches the process name without its extension, counting every running instance on
            // this computer.
            if (Process.GetProcessesByName("CountdownPresenter.Windows").Length > 0)
            {
                System.Windows.Forms.MessageBox.Show(this,
                    "Close Countdown Presenter before removing it.",
                    AppProductName, System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Information);
                return;
            }

            try
            {
                // Recursive delete. If a file is locked, the exception jumps to the catch, so the
                // folder may be partly removed while the registry entry stays for another attempt.
                if (System.IO.Directory.Exists(install))
                    System.IO.Directory.Delete(install, true);

                var startMenu = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu),
                    "Programs", AppProductName);
                var shortcut = System.IO.Path.Combine(startMenu, "Countdown Presenter.lnk");
                if (System.IO.File.Exists(shortcut))
                    System.IO.File.Delete(shortcut);
                // The Start menu folder is removed only when empty, so any other entries placed
                // there are kept.
                if (System.IO.Directory.Exists(startMenu) &&
                    System.IO.Directory.GetFileSystemEntries(startMenu).Length == 0)
                {
                    System.IO.Directory.Delete(startMenu);
                }

                var desktopShortcut = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                    "Countdown Presenter.lnk");
                if (System.IO.File.Exists(desktopShortcut))
                    System.IO.File.Delete(desktopShortcut);

                // Passing false means an already missing key raises no error. Because this runs
                // last, any earlier failure keeps the entry and its InstallLocation for a retry.
                Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
                System.Windows.Forms.MessageBox.Show(this,
                    "Countdown Presenter has been removed. Your saved connection and preferences were kept.",
                    AppProductName, System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Information);
                // Closing the main form ends Application.Run and the process.
                Close();
            }
            catch (Exception error)
            {
                // The dialog stays open after this message, so the user can press Remove again or
                // cancel.
                System.Windows.Forms.MessageBox.Show(this,
                    "Countdown Presenter could not be completely removed. " + error.Message,
                    AppProductName, System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Error);
            }
        }
    }
}
