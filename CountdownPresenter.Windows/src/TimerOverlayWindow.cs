using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;

namespace CountdownPresenter.Windows;

/// <summary>
/// The timer over Presenter View: topmost, borderless, transparent, never focused and
/// click-through except while its placement is edited, when it can be dragged and resized.
/// </summary>
internal sealed class TimerOverlayWindow : Window
{
    private const int EnterSizeMove = 0x0231;
    private const int ExitSizeMove = 0x0232;
    private static readonly Brush EditingBackground = new SolidColorBrush(Color.FromArgb(0x55, 0, 0, 0));
    private readonly CompanionViewModel _viewModel;
    private readonly TextBlock _timer = new()
    {
        FontFamily = new FontFamily("Cascadia Mono"),
        FontWeight = FontWeights.SemiBold,
        HorizontalAlignment = HorizontalAlignment.Center,
    };
    private readonly TextBlock _message = new()
    {
        FontFamily = new FontFamily("Segoe UI"),
        Foreground = Brushes.White,
        TextWrapping = TextWrapping.Wrap,
        TextAlignment = TextAlignment.Center,
        HorizontalAlignment = HorizontalAlignment.Center,
    };
    private readonly Border _frame;
    private bool _placing;
    private bool _moving;

    public TimerOverlayWindow(CompanionViewModel viewModel)
    {
        _viewModel = viewModel;
        OverlayWindowStyle.Prepare(this);
        _frame = new Border
        {
            BorderThickness = new Thickness(2),
            Padding = new Thickness(8),
            Child = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Children = { _timer, _message } },
        };
        Content = _frame;
        HwndSource.FromHwnd(new WindowInteropHelper(this).Handle).AddHook(WindowMessage);
        _frame.MouseLeftButtonDown += (_, args) =>
        {
            if (_viewModel.IsEditingOverlayPlacement && args.ButtonState == MouseButtonState.Pressed) DragMove();
        };
        LocationChanged += (_, _) => Placed(persist: false);
        SizeChanged += (_, _) => Placed(persist: false);
        viewModel.PropertyChanged += (_, _) => Update();
        Update();
    }

    /// <summary>
    /// Shows the manual box while it is enabled or being edited, else the timer over the scanned
    /// band; either only while Presenter View has the focus.
    /// </summary>
    private void Update()
    {
        var host = _viewModel.CurrentPresenterHost;
        var editing = _viewModel.IsEditingOverlayPlacement;
        Rect bounds;
        uint dpi;
        string text;
        if (!_viewModel.PresenterViewFocused || host is null)
        {
            Hide();
            return;
        }
        if (_viewModel.ManualOverlayEnabled || editing)
        {
            bounds = _viewModel.GetManualOverlayBounds(host);
            dpi = host.Dpi;
            text = _viewModel.ManualOverlayDisplayText;
        }
        else if (_viewModel.CurrentCandidateBand is { } band)
        {
            bounds = new Rect(band.Left, band.Top, band.Width, band.Height);
            dpi = band.Dpi;
            text = _viewModel.OverlayTimerText;
        }
        else
        {
            Hide();
            return;
        }

        _timer.Text = text;
        _timer.FontSize = _viewModel.OverlayTimerFontSize;
        _timer.Foreground = _viewModel.DigitColourBrush;
        _timer.Opacity = _viewModel.TimerFlashDimmed ? 0.35 : 1;
        _message.Text = _viewModel.OverlayMessage;
        _message.FontSize = _viewModel.OverlayMessageFontSize;
        _message.Visibility = _message.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        _frame.BorderBrush = editing ? Brushes.Orange : Brushes.Transparent;
        // Fully transparent pixels let the mouse through, so the box is shaded while it is edited.
        _frame.Background = editing ? EditingBackground : Brushes.Transparent;
        _frame.Cursor = editing ? Cursors.SizeAll : null;
        ResizeMode = editing ? ResizeMode.CanResizeWithGrip : ResizeMode.NoResize;
        OverlayWindowStyle.Apply(this, clickThrough: !editing);
        // The user's own drag or resize is left alone until it ends.
        if (!_moving)
        {
            _placing = true;
            OverlayWindowStyle.Place(this, bounds, dpi);
            _placing = false;
        }
        if (!IsVisible) Show();
    }

    /// <summary>
    /// Hands the box the user moved or resized to the view model in physical pixels; persist is
    /// true once the move ends.
    /// </summary>
    private void Placed(bool persist)
    {
        if (_placing || !_viewModel.IsEditingOverlayPlacement || _viewModel.CurrentPresenterHost is not { } host) return;
        var scale = OverlayWindowStyle.PixelsPerUnit(host.Dpi);
        _viewModel.UpdateManualOverlayBounds(host, new Rect(Left * scale, Top * scale, ActualWidth * scale, ActualHeight * scale), persist);
    }

    private IntPtr WindowMessage(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (message == EnterSizeMove) _moving = true;
        if (message == ExitSizeMove)
        {
            _moving = false;
            Placed(persist: true);
            Update();
        }
        return IntPtr.Zero;
    }
}
