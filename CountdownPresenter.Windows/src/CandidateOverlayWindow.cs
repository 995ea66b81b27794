/*
 * Shows an orange two-pixel outline over the view model's current candidate band and hides it when
 * the overlay setting is off or there is no band.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CountdownPresenter.Windows;

/// <summary>
/// A click-through outline of the scanned timer band, shown while ShowCandidateOverlay is on.
/// </summary>
internal sealed class CandidateOverlayWindow : Window
{
    private readonly CompanionViewModel _viewModel;

    public CandidateOverlayWindow(CompanionViewModel viewModel)
    {
        _viewModel = viewModel;
        Content = new Border { BorderBrush = Brushes.Orange, BorderThickness = new Thickness(2) };
        OverlayWindowStyle.Prepare(this);
        // Update runs again on every property change, so the outline follows the band as it moves
        // and hides as soon as the setting or the band clears.
        viewModel.PropertyChanged += (_, _) => Update();
        Update();
    }

    private void Update()
    {
        if (!_viewModel.ShowCandidateOverlay || _viewModel.CurrentCandidateBand is not { } band)
        {
            Hide();
            return;
        }
        OverlayWindowStyle.Place(this, new Rect(band.Left, band.Top, band.Width, band.Height), band.Dpi);
        // Show is called only while the window is hidden, so repeated updates just move it.
        if (!IsVisible) Show();
    }
}
