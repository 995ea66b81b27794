using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace CountdownPresenter.Windows;

/// <summary>
/// Overlays never take the focus (Presenter View must keep it) and stay out of Alt+Tab; a
/// click-through overlay also lets the mouse reach the window under it.
/// </summary>
internal static class OverlayWindowStyle
{
    private const int ExtendedStyle = -20;
    private const long Transparent = 0x00000020;
    private const long ToolWindow = 0x00000080;
    private const long NoActivate = 0x08000000;

    /// <summary>
    /// Makes a new window a topmost, borderless, transparent, click-through overlay.
    /// </summary>
    public static void Prepare(Window window)
    {
        window.WindowStyle = WindowStyle.None;
        window.AllowsTransparency = true;
        window.Background = Brushes.Transparent;
        window.Topmost = true;
        window.ShowInTaskbar = false;
        window.ShowActivated = false;
        window.ResizeMode = ResizeMode.NoResize;
        Apply(window, clickThrough: true);
    }

    public static void Apply(Window window, bool clickThrough)
    {
        var handle = new WindowInteropHelper(window).EnsureHandle();
        var style = GetWindowLongPtr(handle, ExtendedStyle).ToInt64() | ToolWindow | NoActivate;
        SetWindowLongPtr(handle, ExtendedStyle, new IntPtr(clickThrough ? style | Transparent : style & ~Transparent));
    }

    /// <summary>
    /// Host and band bounds are physical pixels; WPF places windows in units of 96 per inch.
    /// </summary>
    public static void Place(Window window, Rect physical, uint dpi)
    {
        var scale = 1 / PixelsPerUnit(dpi);
        window.Left = physical.Left * scale;
        window.Top = physical.Top * scale;
        window.Width = Math.Max(1, physical.Width * scale);
        window.Height = Math.Max(1, physical.Height * scale);
    }

    /// <summary>
    /// Physical pixels per WPF unit; a DPI outside 48–768 counts as 96.
    /// </summary>
    public static double PixelsPerUnit(uint dpi) => (dpi is >= 48 and <= 768 ? dpi : 96) / 96.0;

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern IntPtr GetWindowLongPtr(IntPtr hwnd, int index);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern IntPtr SetWindowLongPtr(IntPtr hwnd, int index, IntPtr value);
}
