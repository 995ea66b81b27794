using System.ComponentModel;
using System.Windows;

namespace CountdownPresenter.Windows;

internal partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        DataContext = ViewModel = new CompanionViewModel();
        ViewModel.PropertyChanged += ViewModelChanged;
        // Each overlay follows the view model by itself; closing this window ends the app and them.
        new TimerOverlayWindow(ViewModel);
        new CandidateOverlayWindow(ViewModel);
    }

    public CompanionViewModel ViewModel { get; }

    private async void PairClick(object sender, RoutedEventArgs e) => await ViewModel.RedeemPairingCodeAsync();

    private void AccessKeyChanged(object sender, RoutedEventArgs e) => ViewModel.AccessKey = AccessKeyBox.Password;

    /// <summary>
    /// A PasswordBox can't be bound, so the box is cleared here when the view model clears the key.
    /// </summary>
    private void ViewModelChanged(object sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(CompanionViewModel.AccessKey) && ViewModel.AccessKey.Length == 0 && AccessKeyBox.Password.Length > 0)
            AccessKeyBox.Clear();
    }

    private void SaveClick(object sender, RoutedEventArgs e) => ViewModel.SaveConnection();

    private void ForgetClick(object sender, RoutedEventArgs e) => ViewModel.ForgetConnection();

    private void EditPlacementClick(object sender, RoutedEventArgs e) => ViewModel.BeginManualPlacementEdit();

    private void DonePlacementClick(object sender, RoutedEventArgs e) => ViewModel.EndManualPlacementEdit();

    private void CopyDiagnosticsClick(object sender, RoutedEventArgs e)
    {
        ViewModel.CopyDiagnostics();
        ViewModel.ShowDiagnosticsCopied();
    }

    private async void CopyInventoryClick(object sender, RoutedEventArgs e)
    {
        Clipboard.SetText(await ViewModel.CaptureAccessibilityInventoryAsync());
        ViewModel.ShowAccessibilityInventoryCopied();
    }
}
