using System.Windows;

namespace CountdownPresenter.GeometryInspector;

/// <summary>
/// One top-level window as Win32 reports it. Bounds are physical screen pixels (the process is
/// per-monitor DPI aware). The title is never kept: TitleHint only says whether it contains
/// "Presenter View", so reports cannot carry window titles.
/// </summary>
internal sealed record NativeWindow(
    long Handle,
    uint ProcessId,
    bool Visible,
    bool Minimized,
    bool TitleHint,
    Rect Bounds,
    uint Dpi,
    string ClassName,
    long Monitor,
    Rect MonitorBounds);
