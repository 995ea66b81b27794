/*
 * Immutable records that carry inspection results: a report with an optional band, the band's
 * rectangle with its DPI and owning window, and the status and nodes from lookups.
 */
namespace CountdownPresenter.GeometryInspector;

/// <summary>
/// Only the first three values are required; the rest default to no band, reason "unknown" and scan
/// zero.
/// </summary>
public sealed record InspectionReport(
    string Text,
    string Signature,
    bool TimedOut,
    CandidateBand? CandidateBand = null,
    bool PresenterViewWindowDetected = false,
    string FailureReason = "unknown",
    string LogDetails = "",
    long ScanId = 0);

public sealed record CandidateBand(
    double Left,
    double Top,
    double Width,
    double Height,
    uint Dpi,
    long HostWindowHandle,
    uint ProcessId,
    string Source = "unknown");

internal sealed record DesktopPaneLookup(
    string Status,
    IReadOnlyList<UiaNode> Nodes);

internal sealed record WindowTreeSnapshot(
    string Status,
    IReadOnlyList<UiaNode> Nodes,
    bool ActiveFound,
    bool PreviewFound);
