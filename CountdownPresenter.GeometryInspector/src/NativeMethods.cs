/*
 * Lists the top-level windows that belong to a given set of processes and reads, for each, its
 * title match, class name, bounds, DPI and monitor; it also looks up the foreground window, its
 * root window, its owning process and its child windows. EnumerateWindows drives EnumWindows and
 * passes each matching handle to Describe, which makes all the per-window queries in one pass. The
 * other methods are single calls, some with a zero-handle guard. No state is kept between calls.
 * The enumeration callbacks run synchronously inside the native call, so the lists are complete
 * when the methods return.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;

namespace CountdownPresenter.GeometryInspector;

/// <summary>
/// Read-only user32 window queries. Nothing here changes focus, sends input or moves a window.
/// </summary>
internal static class NativeMethods
{
    private const uint GaRoot = 2;
    private const uint MonitorDefaultToNearest = 2;

    /// <summary>
    /// EnumWindows and EnumChildWindows both use this callback: returning true continues the
    /// enumeration and false stops it.
    /// </summary>
    private delegate bool EnumWindowsProc(IntPtr hwnd, IntPtr lParam);

    [StructLayout(LayoutKind.Sequential)]
    private struct NativeRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;

        /// <summary>
        /// Turns edge coordinates into a position and a size, and clamps an inverted edge pair to
        /// zero, so Left 100 with Right 50 gives width 0 rather than -50.
        /// </summary>
        public Rect ToRect() => new(Left, Top, Math.Max(0, Right - Left), Math.Max(0, Bottom - Top));
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MonitorInfo
    {
        /// <summary>
        /// Must hold the struct's own size before GetMonitorInfo is called, which is why Describe
        /// sets it when it creates the value.
        /// </summary>
        public int Size;
        public NativeRect Monitor;
        public NativeRect Work;
        public uint Flags;
    }

    public static IReadOnlyList<NativeWindow> EnumerateWindows(IReadOnlySet<uint> processIds)
    {
        var windows = new List<NativeWindow>();
        // An empty set can match nothing, so the native enumeration is skipped entirely.
        if (processIds.Count == 0) return windows;
        EnumWindows((hwnd, _) =>
        {
            // The returned thread id is ignored; only the out process id is compared.
            GetWindowThreadProcessId(hwnd, out var processId);
            if (processIds.Contains(processId)) windows.Add(Describe(hwnd, processId));
            // Always true, so every top-level window is visited.
            return true;
        }, IntPtr.Zero);
        return windows;
    }

    public static nint GetForegroundWindow() => GetForegroundWindowNative();

    /// <summary>
    /// A zero handle returns zero at once instead of calling GetAncestor; GaRoot asks for the root
    /// window at the top of the parent chain.
    /// </summary>
    public static nint GetRootWindow(nint hwnd) => hwnd == IntPtr.Zero ? IntPtr.Zero : GetAncestor(hwnd, GaRoot);

    public static bool IsWindow(IntPtr hwnd) => IsWindowNative(hwnd);

    public static uint GetWindowProcessId(IntPtr hwnd)
    {
        if (hwnd == IntPtr.Zero) return 0;
        GetWindowThreadProcessId(hwnd, out var processId);
        return processId;
    }

    public static IReadOnlyList<IntPtr> EnumerateChildWindows(IntPtr parent, int max)
    {
        var children = new List<IntPtr>();
        EnumChildWindows(parent, (hwnd, _) =>
        {
            children.Add(hwnd);
            // Stops once max handles are collected. Because the check follows the Add, a max of
            // zero or less still keeps the first child, while max 3 returns at most 3.
            return children.Count < max;
        }, IntPtr.Zero);
        return children;
    }

    private static NativeWindow Describe(IntPtr hwnd, uint processId)
    {
        var title = new StringBuilder(512);
        // GetWindowText cuts a title to 511 characters plus the terminator, which matters only for
        // the Presenter View match below.
        GetWindowText(hwnd, title, title.Capacity);
        var className = new StringBuilder(256);
        GetClassName(hwnd, className, className.Capacity);
        GetWindowRect(hwnd, out var bounds);
        // MonitorDefaultToNearest gives a monitor even for a window that lies off every screen; a
        // zero handle or a failed GetMonitorInfo gives Rect.Empty.
        var monitor = MonitorFromWindow(hwnd, MonitorDefaultToNearest);
        var monitorInfo = new MonitorInfo { Size = Marshal.SizeOf<MonitorInfo>() };
        var monitorBounds = monitor != IntPtr.Zero && GetMonitorInfo(monitor, ref monitorInfo)
            ? monitorInfo.Monitor.ToRect()
            : Rect.Empty;
        // The Presenter View flag is a case-insensitive substring test on the title, so a title
        // such as presenter view - Deck also matches.
        return new NativeWindow(
            hwnd.ToInt64(),
            processId,
            IsWindowVisible(hwnd),
            IsIconic(hwnd),
            title.ToString().Contains("Presenter View", StringComparison.OrdinalIgnoreCase),
            bounds.ToRect(),
            GetDpiForWindow(hwnd),
            className.ToString(),
            monitor.ToInt64(),
            monitorBounds);
    }

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc callback, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern bool EnumChildWindows(IntPtr parent, EnumWindowsProc callback, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint processId);

    [DllImport("user32.dll", EntryPoint = "GetForegroundWindow")]
    private static extern IntPtr GetForegroundWindowNative();

    [DllImport("user32.dll")]
    private static extern IntPtr GetAncestor(IntPtr hwnd, uint flags);

    [DllImport("user32.dll", EntryPoint = "IsWindow")]
    private static extern bool IsWindowNative(IntPtr hwnd);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(IntPtr hwnd);

    [DllImport("user32.dll")]
    private static extern bool IsIconic(IntPtr hwnd);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(IntPtr hwnd, StringBuilder text, int maxCount);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(IntPtr hwnd, StringBuilder className, int maxCount);

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(IntPtr hwnd, out NativeRect rect);

    [DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(IntPtr hwnd);

    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint flags);

    [DllImport("user32.dll")]
    private static extern bool GetMonitorInfo(IntPtr monitor, ref MonitorInfo info);
}
