/*
 * Creates and shows the main window at startup and disposes its view model on exit; the null check
 * covers an exit that comes before the window exists.
 */
using System.Windows;

namespace CountdownPresenter.Windows;

public partial class App : Application
{
    private MainWindow _window;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        _window = new MainWindow();
        MainWindow = _window;
        _window.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _window?.ViewModel.Dispose();
        base.OnExit(e);
    }
}
