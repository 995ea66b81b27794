using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Threading;

namespace CountdownPresenter.Windows;

/// <summary>
/// Out-of-context Win32 window-event hooks: foreground changes anywhere, and PowerPoint windows
/// moving, sizing, showing, hiding and minimizing. Each event reaches the callback on the
/// dispatcher. Out-of-context hooks deliver on the thread that set them, which must pump messages,
/// so this is created on the UI thread.
/// </summary>
internal sealed class PresenterWindowEventMonitor : IDisposable
{
    private const uint SystemForeground = 0x0003;
    private const uint SystemMoveSizeStart = 0x000A;
    private const uint SystemMoveSizeEnd = 0x000B;
    private const uint SystemMinimizeStart = 0x0016;
    private const uint SystemMinimizeEnd = 0x0017;
    private const uint ObjectShow = 0x8002;
    private const uint ObjectHide = 0x8003;
    private const uint ObjectLocationChange = 0x800B;
    private const uint OutOfContext = 0x0000;
    private const int WindowObject = 0;

    private delegate void WinEventProc(IntPtr hook, uint eventType, IntPtr hwnd, int objectId, int childId, uint thread, uint time);

    private readonly Dispatcher _dispatcher;
    private readonly Action<long, uint> _callback;
    // Kept in a field so the delegate lives as long as the hooks that call it.
    private readonly WinEventProc _proc;
    private readonly IntPtr _foregroundHook;
    private readonly Dictionary<uint, IntPtr[]> _processHooks = new();
    private bool _disposed;

    public PresenterWindowEventMonitor(Dispatcher dispatcher, Action<long, uint> callback)
    {
        _dispatcher = dispatcher;
        _callback = callback;
        _proc = Received;
        _foregroundHook = SetWinEventHook(SystemForeground, SystemForeground, IntPtr.Zero, _proc, 0, 0, OutOfContext);
    }

    public bool IsAvailable => _foregroundHook != IntPtr.Zero;

    /// <summary>
    /// Hooks PowerPoint processes that started since the last call and drops those that ended.
    /// </summary>
    public void RefreshPowerPointProcesses()
    {
        if (_disposed) return;
        var current = Process.GetProcessesByName("POWERPNT")
            .Select(process => { using (process) return (uint)process.Id; })
            .ToHashSet();
        foreach (var ended in _processHooks.Keys.Where(id => !current.Contains(id)).ToArray())
        {
            foreach (var hook in _processHooks[ended]) UnhookWinEvent(hook);
            _processHooks.Remove(ended);
        }
        foreach (var started in current.Where(id => !_processHooks.ContainsKey(id)))
        {
            _processHooks[started] = new[]
                {
                    SetWinEventHook(SystemMoveSizeStart, SystemMoveSizeEnd, IntPtr.Zero, _proc, started, 0, OutOfContext),
                    SetWinEventHook(SystemMinimizeStart, SystemMinimizeEnd, IntPtr.Zero, _proc, started, 0, OutOfContext),
                    SetWinEventHook(ObjectShow, ObjectHide, IntPtr.Zero, _proc, started, 0, OutOfContext),
                    SetWinEventHook(ObjectLocationChange, ObjectLocationChange, IntPtr.Zero, _proc, started, 0, OutOfContext),
                }
                .Where(hook => hook != IntPtr.Zero)
                .ToArray();
        }
    }

    private void Received(IntPtr hook, uint eventType, IntPtr hwnd, int objectId, int childId, uint thread, uint time)
    {
        // Object events also fire for carets, cursors and controls; only whole windows count.
        if (_disposed || hwnd == IntPtr.Zero || objectId != WindowObject || childId != 0) return;
        var handle = hwnd.ToInt64();
        _dispatcher.BeginInvoke(() => _callback(handle, eventType));
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        if (_foregroundHook != IntPtr.Zero) UnhookWinEvent(_foregroundHook);
        foreach (var hook in _processHooks.Values.SelectMany(hooks => hooks)) UnhookWinEvent(hook);
        _processHooks.Clear();
    }

    [DllImport("user32.dll")]
    private static extern IntPtr SetWinEventHook(uint eventMin, uint eventMax, IntPtr module, WinEventProc proc, uint processId, uint threadId, uint flags);

    [DllImport("user32.dll")]
    private static extern bool UnhookWinEvent(IntPtr hook);
}
