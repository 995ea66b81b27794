/*
 * Immutable records that carry the results of scanning windows: automation nodes, timer regions,
 * scored window candidates with their lookup diagnostics, and the host window's position, DPI and
 * focus.
 */
using System.Windows;

namespace CountdownPresenter.GeometryInspector;

internal sealed record UiaNode(
    int Depth,
    string ControlType,
    string AutomationId,
    Rect Bounds,
    bool IsOffscreen,
    string? Role,
    bool InvalidBounds,
    string Name)
{
    /// <summary>
    /// This needs a control type ending in "Image", ignoring case, and usable bounds larger than
    /// 200x100, so a 300x90 image fails on height.
    /// </summary>
    public bool IsLikelySlideSurface =>
        ControlType.EndsWith("Image", StringComparison.OrdinalIgnoreCase) && Bounds.IsUsable() && (Bounds.Width > 200 && Bounds.Height > 100);
}

internal sealed record TimerBand(Rect Bounds, string Source, string Reason);

internal sealed record Candidate(
    NativeWindow Window,
    IReadOnlyList<UiaNode> Nodes,
    int Score,
    IReadOnlyList<string> Evidence,
    string UiaRootStatus,
    string ActivePaneLookup,
    string PreviewPaneLookup,
    int RawNodeCount,
    int ControlNodeCount,
    int ChildWindowCount,
    string DesktopPaneLookup,
    string PointProbeStatus)
{
    /// <summary>
    /// This is the only settable member, so this status can be filled in after construction and
    /// reads "not-run" until then.
    /// </summary>
    public string VisualGeometryLookup { get; set; } = "not-run";
}

public sealed record PresenterHostState(
    long Handle,
    uint ProcessId,
    double Left,
    double Top,
    double Width,
    double Height,
    uint Dpi,
    bool IsForeground);
