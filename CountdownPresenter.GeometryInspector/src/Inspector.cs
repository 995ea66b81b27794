/*
 * Finds the PowerPoint window showing Presenter View and works out a screen rectangle in its
 * active-slide column where a timer can sit between the presenter toolbar and the Previous/Next
 * controls, reading only UI Automation and Win32 window data. Capture lists visible windows of
 * POWERPNT processes, runs InspectWindow on each under a 4-second deadline to merge nodes from
 * several UIA views, child HWNDs, desktop queries and point probes, and then scores each window on
 * structural evidence. DeriveTimerBand works through a chain of fallbacks: named panes, geometric
 * panes, slide surface, then screen capture. Only a band built from named panes and controls
 * becomes the report's result, and every other band is reported as diagnostics. TrackPane
 * separately samples one pane over time, and the static gate lets only one desktop-wide pane query
 * run at a time across all callers.
 */
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Automation;
using WpfRect = System.Windows.Rect;
using WpfPoint = System.Windows.Point;

namespace CountdownPresenter.GeometryInspector;

/// <summary>
/// Holds no state between calls except DesktopLookupGate; each public method enumerates processes
/// and windows again, so every result describes the desktop at the moment of the call.
/// </summary>
public static class Inspector
{
    // Intentionally one desktop UI Automation query at a time.
    private static readonly SemaphoreSlim DesktopLookupGate = new(1, 1);

    /// <summary>
    /// Returns null when there is no POWERPNT process, when no visible, non-minimized,
    /// title-matched window exists, or when the choice is ambiguous. A candidate whose handle
    /// equals the foreground root wins; otherwise a lone candidate is taken. Two title-matched
    /// windows with neither in the foreground give null.
    /// </summary>
    public static PresenterHostState? GetPresenterHostState()
    {
        // Each Process object is disposed inside the projection right after its Id is read, and
        // the HashSet drops duplicate ids.
        var processIds = Process.GetProcessesByName("POWERPNT")
            .Select(process => { using (process) return (uint)process.Id; })
            .ToHashSet();
        if (processIds.Count == 0)
        {
            // Not a measurement result; there is no PowerPoint host yet.
            return null;
        }

        var candidates = NativeMethods.EnumerateWindows(processIds)
            .Where(window => window.Visible && !window.Minimized && window.TitleHint)
            .ToArray();
        if (candidates.Length == 0)
        {
            return null;
        }

        // The foreground handle passes through GetRootWindow before it is compared with the
        // top-level candidate handles.
        var foreground = NativeMethods.GetForegroundWindow();
        nint foregroundRoot = NativeMethods.GetRootWindow(foreground);
        NativeWindow? window =
            candidates.FirstOrDefault(window => window.Handle == foregroundRoot.ToInt64());
        // This runs only when no candidate matched the foreground root; with two or more
        // candidates and none in front, window stays null.
        window ??= candidates.Length == 1 ? candidates[0] : null;
        if (window is null)
        {
            return null;
        }

        // The final flag is true only when the chosen window is the non-zero foreground root. A
        // window chosen because it was the only candidate reports false.
        return new PresenterHostState(
            window.Handle,
            window.ProcessId,
            window.Bounds.Left,
            window.Bounds.Top,
            window.Bounds.Width,
            window.Bounds.Height,
            window.Dpi,
            foregroundRoot != IntPtr.Zero && window.Handle == foregroundRoot.ToInt64());
    }

    /// <summary>
    /// Blocks the calling thread until keepRunning returns false or durationMs has passed, sleeping
    /// intervalMs after every iteration, including ones that threw. Each sample looks up the pane
    /// again across the whole desktop and compares it with a pane reference kept from earlier
    /// samples.
    /// </summary>
    public static void TrackPane(
        int intervalMs,
        int durationMs,
        Action<string> emit,
        Action<string> reportStage,
        Func<bool> keepRunning)
    {
        // Deadline in Stopwatch ticks. For example, durationMs 5000 with a frequency of 10,000,000
        // gives a deadline 50,000,000 ticks after the start.
        var deadline = Stopwatch.GetTimestamp() + (long)((durationMs / 1000.0) * Stopwatch.Frequency);
        // Holds the last emitted line of any kind, so status messages such as "no host" are
        // written once until something else has been emitted.
        var lastRecord = string.Empty;
        // Kept across iterations and cleared only when the host is reacquired or an element
        // becomes unavailable.
        AutomationElement? paneElement = null;
        NativeWindow? trackedHost = null;
        long sample = 0;
        emit("Pane tracker: read-only; no focus changes, input, or overlay. Tracking PresenterViewSlidePane and direct Button children.");

        while (keepRunning() && Stopwatch.GetTimestamp() < deadline)
        {
            try
            {
                // Reacquires the host on the first pass or when the tracked handle no longer
                // passes IsWindow. Unlike GetPresenterHostState, it ignores the foreground and
                // takes the largest-area visible, title-matched window.
                if (trackedHost is null || !NativeMethods.IsWindow(new IntPtr(trackedHost.Handle)))
                {
                    var processIds = Process.GetProcessesByName("POWERPNT")
                        .Select(process => { using (process) return (uint)process.Id; })
                        .ToHashSet();
                    trackedHost = NativeMethods.EnumerateWindows(processIds)
                        .Where(window => window.Visible && !window.Minimized && window.TitleHint)
                        .OrderByDescending(window => window.Bounds.Area())
                        .FirstOrDefault();
                    // A pane found under the previous host must not be compared against the new
                    // one, so the retained reference is dropped.
                    paneElement = null;
                }
                if (trackedHost is null)
                {
                    var line = "Pane tracker: no visible title-matched Presenter View host.";
                    if (line != lastRecord)
                    {
                        emit(line);
                        lastRecord = line;
                    }
                }
                else
                {
                    // Called every sample without the change check used for emit.
                    reportStage($"Tracking Presenter View HWND 0x{trackedHost.Handle:X}");
                    var automationIdCondition = new PropertyCondition(
                        AutomationElement.AutomationIdProperty,
                        "PresenterViewSlidePane");
                    // A fresh desktop-wide search every sample. Its status string goes into the
                    // record even when a retained pane already exists.
                    var (freshPane, freshPaneStatus) =
                        FindPaneElement(AutomationElement.RootElement, automationIdCondition, trackedHost);
                    // Adopts the fresh pane only when nothing is retained, so later samples show
                    // whether the first reference and a new lookup still agree.
                    paneElement ??= freshPane;

                    // Null elements produce "unavailable" instead of throwing, so the record is
                    // always complete.
                    var retainedState = ReadLiveElement(paneElement);
                    var freshState = ReadLiveElement(freshPane);
                    var buttons = ReadDirectButtons(paneElement);
                    // Counts only samples taken with a host present, not loop iterations.
                    sample++;
                    // Subtracting the duration in ticks from the deadline recovers the start
                    // timestamp, so GetElapsedTime gives milliseconds since tracking began. With
                    // start T and deadline T plus D, deadline minus D is T.
                    var record =
                        $"Pane sample={sample} elapsedMs={Stopwatch.GetElapsedTime(deadline - (long)((durationMs / 1000.0) * Stopwatch.Frequency)).TotalMilliseconds:0} " +
                        $"host=0x{trackedHost.Handle:X}; freshLookup={freshPaneStatus}; retained={retainedState}; fresh={freshState}; buttons=[{buttons}]";
                    if (!StringComparer.Ordinal.Equals(record, lastRecord))
                    {
                        emit(record);
                        lastRecord = record;
                    }
                }
            }
            catch (ElementNotAvailableException)
            {
                // Clearing both forces the next iteration to enumerate windows and search for the
                // pane again.
                paneElement = null;
                trackedHost = null;
                var line = "Pane tracker: element unavailable; reacquiring host and pane.";
                if (line != lastRecord)
                {
                    emit(line);
                    lastRecord = line;
                }
            }
            catch (COMException exception)
            {
                // A COM error leaves the host and pane in place, so the next iteration retries
                // with the same references.
                var line = $"Pane tracker: UIA COM error 0x{exception.HResult:X8}; sampling will retry.";
                if (line != lastRecord)
                {
                    emit(line);
                    lastRecord = line;
                }
            }
            Thread.Sleep(intervalMs);
        }
        emit("Pane tracker: stopped.");
    }

    /// <summary>
    /// Searches every descendant of the desktop root for the condition and keeps only matches that
    /// are on screen and whose usable bounds lie inside the host bounds with 8 px slack on each
    /// side. Exactly one such match is returned. Per-element UIA errors and invalid bounds just
    /// skip that element.
    /// </summary>
    private static (AutomationElement? Element, string Status) FindPaneElement(
        AutomationElement desktopRoot,
        Condition condition,
        NativeWindow host)
    {
        var matches = desktopRoot.FindAll(TreeScope.Descendants, condition);
        var geometricMatches = new List<AutomationElement>();
        foreach (AutomationElement element in matches)
        {
            try
            {
                var information = element.Current;
                var bounds = ToBounds(information.BoundingRectangle);
                // 8 px tolerance on each edge. With host left 100, a pane at left 94 passes and
                // one at left 90 fails.
                bool inHost = bounds.IsUsable() &&
                              bounds.Left >= host.Bounds.Left - 8 &&
                              bounds.Top >= host.Bounds.Top - 8 &&
                              bounds.Right <= host.Bounds.Right + 8 &&
                              bounds.Bottom <= host.Bounds.Bottom + 8;
                if (!information.IsOffscreen && inHost)
                {
                    geometricMatches.Add(element);
                }
            }
            catch (ElementNotAvailableException)
            {
            }
            catch (COMException)
            {
            }
            catch (ArgumentException)
            {
            }
        }
        // The status separates global absence from ambiguity. For example, three desktop matches
        // with two inside the host give "ambiguous-in-host=2", and zero inside give
        // "not-found-global=3".
        return geometricMatches.Count switch
        {
            1 => (geometricMatches[0], "unique-in-host"),
            0 => (null, $"not-found-global={matches.Count}"),
            var count => (null, $"ambiguous-in-host={count}")
        };
    }

    /// <summary>
    /// Turns one element into a one-line summary of its id, bounds, offscreen flag and process id.
    /// Unavailability, invalid bounds and COM errors become short status strings, so a sample never
    /// fails on a stale element.
    /// </summary>
    private static string ReadLiveElement(AutomationElement? element)
    {
        if (element is null) return "unavailable";
        try
        {
            var information = element.Current;
            // SafeIdentifier limits the id to a fixed character set and 80 characters, and the
            // boolean is lowercased so the format stays stable.
            return $"id={SafeIdentifier(information.AutomationId ?? string.Empty)},bounds={Format(ToBounds(information.BoundingRectangle))},offscreen={information.IsOffscreen.ToString().ToLowerInvariant()},pid={information.ProcessId}";
        }
        catch (ElementNotAvailableException)
        {
            return "element-unavailable";
        }
        catch (ArgumentException)
        {
            return "invalid-bounds";
        }
        catch (COMException exception)
        {
            return $"com-error-0x{exception.HResult:X8}";
        }
    }

    /// <summary>
    /// Lists only the immediate control-view children of the pane that are Buttons, as id:bounds
    /// joined by semicolons. It returns an empty string when there are none. Any exception discards
    /// the partial list and returns a status instead.
    /// </summary>
    private static string ReadDirectButtons(AutomationElement? pane)
    {
        if (pane is null) return "pane-unavailable";
        try
        {
            var values = new List<string>();
            var child = TreeWalker.ControlViewWalker.GetFirstChild(pane);
            // The cap of 40 counts collected buttons, not visited children, so non-button siblings
            // do not use it up.
            while (child is not null && values.Count < 40)
            {
                var information = child.Current;
                if (information.ControlType == ControlType.Button)
                {
                    values.Add($"{SafeIdentifier(information.AutomationId ?? "(none)")}:{Format(ToBounds(information.BoundingRectangle))}");
                }
                child = TreeWalker.ControlViewWalker.GetNextSibling(child);
            }
            return string.Join(";", values);
        }
        catch (ElementNotAvailableException)
        {
            return "element-unavailable";
        }
        catch (ArgumentException)
        {
            return "invalid-bounds";
        }
        catch (COMException exception)
        {
            return $"com-error-0x{exception.HResult:X8}";
        }
    }

    /// <summary>
    /// Builds a full inspection report: a human-readable text, a compact key string, a timeout
    /// flag, an optional CandidateBand, the reason code and a single-line diagnostics string.
    /// Windows are inspected one at a time, and inspection stops early on a timeout or on the first
    /// decisive title-matched host.
    /// </summary>
    public static InspectionReport Capture(
        Action<string> reportStage,
        long scanId = 0,
        bool includeElementNames = false)
    {
        reportStage("Collecting PowerPoint process identifiers");
        var processIds = Process.GetProcessesByName("POWERPNT")
            .Select(process => { using (process) return (uint)process.Id; })
            .ToHashSet();

        reportStage("Enumerating top-level windows for PowerPoint");
        // Keeps only windows whose reported process id is in the POWERPNT set.
        var windows = NativeMethods.EnumerateWindows(processIds)
            .Where(window => processIds.Contains(window.ProcessId))
            .ToArray();

        // Title-matched windows come first and larger ones before smaller, so the likely host is
        // inspected first and the decisive break below can skip the rest.
        var candidateWindows = windows
            .Where(window => window.Visible && !window.Minimized)
            .OrderByDescending(window => window.TitleHint)
            .ThenByDescending(window => window.Bounds.Area())
            .ToArray();

        var foreground = NativeMethods.GetForegroundWindow();
        var foregroundHandle = foreground.ToInt64();
        // Used only in the report header and diagnostics.
        var foregroundProcessId = NativeMethods.GetWindowProcessId(foreground);
        var candidates = new List<Candidate>();
        // A null value records that a window was inspected but yielded no band.
        var geometryByHandle = new Dictionary<long, TimerBand?>();
        var treeTimedOut = false;
        reportStage($"Reading UI Automation bounds from {candidateWindows.Length} visible window candidates");
        foreach (var window in candidateWindows)
        {
            reportStage($"Inspecting UI Automation tree for HWND 0x{window.Handle:X}");
            // LongRunning asks the default scheduler for a dedicated thread, so a UIA call that
            // hangs does not hold a thread-pool worker. CancellationToken.None means the task
            // cannot be cancelled and may outlive this call.
            var inspect = Task.Factory.StartNew(
                () => InspectWindow(window, reportStage),
                CancellationToken.None,
                TaskCreationOptions.LongRunning,
                TaskScheduler.Default);
            // On timeout the loop ends, so windows later in the order are never inspected.
            // Candidates finished before the timeout stay in the report.
            if (!inspect.Wait(TimeSpan.FromSeconds(4)))
            {
                // The task may still finish later; never let a hung UIA provider
                // block the whole Inspector call.
                treeTimedOut = true;
                break;
            }
            // Read only after Wait succeeded. InspectWindow catches only
            // ElementNotAvailableException and COMException itself, so any other failure would
            // surface here as an AggregateException.
            var candidate = inspect.Result;

            // Derived once and cached by handle. This may also capture the screen and set the
            // candidate's VisualGeometryLookup through DeriveCapturedSlideBand.
            var geometry = DeriveTimerBand(candidate);
            candidates.Add(candidate);
            geometryByHandle[candidate.Window.Handle] = geometry;
            // A title-matched host with fully named panes and controls is decisive
            // unless element names were requested.
            if (!includeElementNames && candidate.Window.TitleHint &&
                geometry?.Source == "named-uia-pane-ids-and-controls")
            {
                // With element names requested, the loop keeps inspecting the remaining windows
                // even after a decisive host.
                break;
            }
        }

        // Threshold 4: an active-slide pane id alone (4) qualifies, and so do title (1) plus the
        // geometric layout (3). A title alone (1) or preview id alone (3) does not. Equal scores
        // are broken by window area.
        var selected = candidates
            .OrderByDescending(candidate => candidate.Score)
            .ThenByDescending(candidate => candidate.Window.Bounds.Area())
            .FirstOrDefault(candidate => candidate.Score >= 4);

        // text is the readable report; key collects the same facts in a compact delimited form and
        // is returned with it.
        var text = new StringBuilder();
        var key = new StringBuilder();
        text.AppendLine($"Scan ID: {scanId}; foreground HWND=0x{foregroundHandle:X} PID={foregroundProcessId}; " +
                        $"Presenter View foreground={candidateWindows.Any(window => window.Handle == foregroundHandle && window.TitleHint)}");
        text.AppendLine($"PowerPoint processes: {processIds.Count}; top-level windows: {windows.Length}; " +
                        $"visible and not minimized: {candidateWindows.Length}");

        foreach (var candidate in candidates)
        {
            text.AppendLine();
            text.AppendLine($"Window HWND={candidate.Window.Handle} class={SafeIdentifier(candidate.Window.ClassName)} " +
                            $"visible={candidate.Window.Visible} bounds={Format(candidate.Window.Bounds)} " +
                            $"monitor={candidate.Window.Monitor} monitorBounds={Format(candidate.Window.MonitorBounds)} " +
                            $"dpi={candidate.Window.Dpi} ({candidate.Window.Dpi / 96.0:0.##}x)");
            text.AppendLine($"  Presenter View evidence score: {candidate.Score}; evidence: {string.Join(", ", candidate.Evidence)}");
            text.AppendLine($"  UIA lookup: root={candidate.UiaRootStatus}; active-pane={candidate.ActivePaneLookup}; " +
                            $"preview-pane={candidate.PreviewPaneLookup}; desktop={candidate.DesktopPaneLookup}; " +
                            $"point-probes={candidate.PointProbeStatus}; raw-nodes={candidate.RawNodeCount}; " +
                            $"control-nodes={candidate.ControlNodeCount}; child-HWNDs={candidate.ChildWindowCount}; " +
                            $"merged-nodes={candidate.Nodes.Count}");
            key.Append(candidate.Window.Handle).Append('|').Append(candidate.Window.Bounds)
                .Append('|').Append(candidate.Window.Dpi).Append('|').Append(candidate.Score).Append(';');

            // Without names, only nodes that have a role, look like a slide surface, or are pane,
            // button or image types are listed, at most 100 per window. With names, every merged
            // node is listed and its sanitized name is printed.
            var retainedNodes = includeElementNames
                ? candidate.Nodes
                : candidate.Nodes.Where(node =>
                    node.Role is not null ||
                    node.IsLikelySlideSurface ||
                    node.ControlType.EndsWith("Pane", StringComparison.OrdinalIgnoreCase) ||
                    node.ControlType.EndsWith("Button", StringComparison.OrdinalIgnoreCase) ||
                    node.ControlType.EndsWith("Image", StringComparison.OrdinalIgnoreCase))
                    .Take(100);
            foreach (var node in retainedNodes)
            {
                // Nodes without a classified role are labeled by the same tests that admitted them
                // to the list.
                var role = node.Role ?? (node.IsLikelySlideSurface ? "slide-surface candidate" :
                    (node.ControlType.EndsWith("Pane", StringComparison.OrdinalIgnoreCase) ? "pane candidate" : "unclassified target control"));
                // Indentation follows tree depth at two spaces per level, capped at depth 8, so at
                // most 16 spaces.
                text.AppendLine($"  {new string(' ', Math.Min(node.Depth, 8) * 2)}{role} " +
                                $"type={node.ControlType} id={SafeIdentifier(node.AutomationId)} bounds={Format(node.Bounds)} " +
                                $"invalidBounds={node.InvalidBounds} offscreen={node.IsOffscreen}" +
                                (includeElementNames ? $" name=\"{SafeElementName(node.Name)}\"" : string.Empty));
                // Every listed node adds its role, id and bounds to key, so any change in a
                // visible node changes the key.
                key.Append(node.Role).Append('|').Append(node.AutomationId).Append('|').Append(node.Bounds).Append(';');
            }

            var pane = FindSlidePane(candidate);
            // Reports when a slide pane exists but no slide-surface node lies within its
            // horizontal span.
            if (pane is not null && !candidate.Nodes.Any(node =>
                    node.IsLikelySlideSurface && node.Bounds.IsUsable() &&
                    node.Bounds.Left >= pane.Bounds.Left && node.Bounds.Right <= pane.Bounds.Right))
            {
                text.AppendLine("  Active-slide surface bounds: not exposed as a separate UIA element in this scan; the slide-pane segment is used for horizontal limits only.");
            }

            var geometry = geometryByHandle.TryGetValue(candidate.Window.Handle, out var retainedGeometry)
                ? retainedGeometry
                : DeriveTimerBand(candidate);
            geometryByHandle[candidate.Window.Handle] = geometry;
            if (geometry is null)
            {
                text.AppendLine($"  Timer band: not inferred; {ExplainMissingGeometry(candidate)} Visual fallback: {candidate.VisualGeometryLookup}.");
                key.Append("band:none;");
            }
            else
            {
                // A band from visual edge detection is labeled an estimate; every other source is
                // labeled a candidate.
                bool estimate = geometry.Source == "visual-edge-preview-only";
                text.AppendLine($"  Timer band {(estimate ? "estimate (diagnostic only)" : "candidate")}: {Format(geometry.Bounds)}; source={geometry.Source}; reason: {geometry.Reason}");
                key.Append("band:").Append(geometry.Bounds).Append(';');
            }
        }

        if (treeTimedOut)
        {
            text.AppendLine("UI Automation scan exceeded its 4-second per-window limit; inspection stopped without using partial geometry.");
            key.Append("uia-timeout;");
        }

        if (selected is null)
        {
            text.AppendLine();
            text.AppendLine("Selection: no unambiguous Presenter View candidate met the evidence threshold; no target region reported.");
        }
        else
        {
            text.AppendLine();
            text.AppendLine($"Selection: HWND={selected.Window.Handle}, score={selected.Score}; {string.Join(", ", selected.Evidence)}.");
            key.Append("selected:").Append(selected.Window.Handle);
        }

        // Only a named-pane band of the selected window becomes the result. Inferred,
        // slide-surface and visual bands appear in the text and diagnostics only.
        CandidateBand? result = null;
        if (selected is not null && geometryByHandle.TryGetValue(selected.Window.Handle, out var selectedGeometry) &&
            selectedGeometry?.Source == "named-uia-pane-ids-and-controls")
        {
            result = new CandidateBand(selectedGeometry.Bounds.Left, selectedGeometry.Bounds.Top,
                selectedGeometry.Bounds.Width, selectedGeometry.Bounds.Height, selected.Window.Dpi,
                selected.Window.Handle, selected.Window.ProcessId, selectedGeometry.Source);
        }
        var providerPresenterTitlePresent = candidates.Any(candidate => candidate.Window.TitleHint);
        // Checked in priority order, so the first failing stage names the reason. For example,
        // processes and windows found but all minimized give
        // "no-visible-nonminimized-powerpoint-windows"; a selected window without a named band
        // gets ExplainMissingGeometry's sentence.
        var reason = treeTimedOut ? "uia-scan-timeout" :
            processIds.Count == 0 ? "powerpoint-process-not-found" :
            windows.Length == 0 ? "no-powerpoint-top-level-windows" :
            candidateWindows.Length == 0 ? "no-visible-nonminimized-powerpoint-windows" :
            selected is null ? "no-presenter-view-candidate-met-evidence-threshold" :
            result is null ? ExplainMissingGeometry(selected) : "none";
        // One slash-separated record per inspected window, joined by semicolons, with its band
        // written as source:[left,top,widthxheight] or "none".
        var candidateSummary = string.Join(";", candidates.Select(candidate =>
        {
            var candidateGeometry = geometryByHandle.TryGetValue(candidate.Window.Handle, out var value) && value is not null
                ? $"{value.Source}:[{value.Bounds.Left:0},{value.Bounds.Top:0},{value.Bounds.Width:0}x{value.Bounds.Height:0}]"
                : "none";
            return $"0x{candidate.Window.Handle:X}/pid={candidate.Window.ProcessId}/titleHint={candidate.Window.TitleHint}/" +
                   $"score={candidate.Score}/active={candidate.ActivePaneLookup}/preview={candidate.PreviewPaneLookup}/" +
                   $"desktop={candidate.DesktopPaneLookup}/points={candidate.PointProbeStatus}/raw={candidate.RawNodeCount}/" +
                   $"control={candidate.ControlNodeCount}/childHwnds={candidate.ChildWindowCount}/visual={candidate.VisualGeometryLookup}/band={candidateGeometry}/nodes={candidate.Nodes.Count}";
        }));
        // SanitizeDiagnostic turns CR, LF and tab into spaces, so the diagnostics value stays one
        // line even when the reason or summary contains them.
        var diagnostics = $"scan={scanId}; reason={SanitizeDiagnostic(reason)}; processes={processIds.Count}; " +
                          $"topLevel={windows.Length}; eligible={candidateWindows.Length}; " +
                          $"foreground=0x{foregroundHandle:X}; foregroundPid={foregroundProcessId}; " +
                          $"presenterForeground={candidateWindows.Any(window => window.Handle == foregroundHandle && window.TitleHint)}; " +
                          $"candidates=[{SanitizeDiagnostic(candidateSummary)}]";
        text.AppendLine($"Scan result: {reason}");
        key.Append("reason:").Append(reason).Append(';');
        return new InspectionReport(text.ToString(), key.ToString(), treeTimedOut, result,
            providerPresenterTitlePresent, reason, diagnostics, scanId);
    }

    /// <summary>
    /// Merges nodes from the window snapshot, raw and control walks, child HWND roots, direct
    /// AutomationId queries, the desktop-wide query and point probes, then scores the window. Each
    /// status starts as "not-run" or "not-created" and changes only when its step runs, so an
    /// exception part-way through shows which steps never ran. The score uses only what was
    /// collected, whatever stage failed.
    /// </summary>
    private static Candidate InspectWindow(NativeWindow window, Action<string> reportStage)
    {
        var nodes = new List<UiaNode>();
        var evidence = new List<string>();
        var score = 0;
        var rootStatus = "not-created";
        string activePaneStatus = "not-run";
        string previewPaneStatus = "not-run";
        int rawNodeCount = 0;
        int controlNodeCount = 0;
        int childWindowCount = 0;
        string desktopPaneStatus = "not-run";
        string pointProbeStatus = "not-run";
        string windowSnapshotStatus = "not-run";

        try
        {
            // FromHandle can block on a slow/unresponsive provider; Capture runs
            // this method as one isolated task with a deadline.
            reportStage($"Creating UIA root for HWND 0x{window.Handle:X}");
            // On COM failure or disappearance, control jumps to the catch blocks below and the
            // remaining statuses stay "not-run".
            var root = AutomationElement.FromHandle(new IntPtr(window.Handle));
            if (root is not null)
            {
                rootStatus = "created";
                // Take the whole-window snapshot only for a title-matched host.
                if (window.TitleHint)
                {
                    // Snapshot nodes are added first and without a duplicate check, so they take
                    // the first slots of the merged list.
                    var snapshot = ReadWindowTreeSnapshot(root);
                    windowSnapshotStatus = snapshot.Status;
                    nodes.AddRange(snapshot.Nodes);
                    rootStatus += ";window-snapshot=" + windowSnapshotStatus;
                    if (snapshot.ActiveFound) activePaneStatus = "found-in-window-snapshot";
                    if (snapshot.PreviewFound) previewPaneStatus = "found-in-window-snapshot";
                }

                // Some Presenter View children remain ControlView-invisible while
                // RawView exposes the custom pane tree. Walk both views and merge
                // by AutomationId, control type and bounds.
                reportStage($"Walking bounded UIA raw tree for HWND 0x{window.Handle:X}");
                var rawNodes = new List<UiaNode>();
                // Raw nodes are appended as they are; control nodes are then each compared against
                // the whole merged list and added only if SameElement finds no match.
                Walk(root, TreeWalker.RawViewWalker, 0, rawNodes);
                rawNodeCount = rawNodes.Count;
                reportStage($"Walking bounded UIA control tree for HWND 0x{window.Handle:X}");
                var controlNodes = new List<UiaNode>();
                Walk(root, TreeWalker.ControlViewWalker, 0, controlNodes);
                controlNodeCount = controlNodes.Count;
                nodes.AddRange(rawNodes);
                foreach (var node in controlNodes)
                {
                    if (nodes.Any(existing => SameElement(existing, node))) continue;
                    nodes.Add(node);
                }

                // PowerPoint/WPF may place its custom content in a child HWND, so a
                // root-only scan sees only ordinary window chrome. Enumerate child
                // HWNDs too and diagnose presence without fabricating geometry.
                var childHandles = NativeMethods.EnumerateChildWindows(new IntPtr(window.Handle), Program.MaximumChildWindowsPerHost);
                // The count is capped by Program.MaximumChildWindowsPerHost, and ChildWindowCount
                // reports that capped number.
                childWindowCount = childHandles.Count;
                foreach (var childHandle in childHandles)
                {
                    try
                    {
                        var child = AutomationElement.FromHandle(childHandle);
                        if (child is null) continue;
                        var childNodes = new List<UiaNode>();
                        Walk(child, TreeWalker.RawViewWalker, 0, childNodes);
                        foreach (var node in childNodes)
                        {
                            // Each child's nodes are added until the per-window node cap is
                            // reached; the check at the end of the loop body then stops visiting
                            // further children.
                            if (nodes.Count >= Program.MaximumNodesPerWindow) break;
                            if (nodes.Any(existing => SameElement(existing, node))) continue;
                            nodes.Add(node);
                        }
                        // AddKnownPane reports "found-in-tree" when a node with that id is already
                        // in the merged list from any source, which also sets the child-root
                        // status here.
                        var childActiveStatus = AddKnownPane(child, nodes,
                            "PresenterViewSlidePane", "active-slide pane");
                        var childPreviewStatus = AddKnownPane(child, nodes,
                            "PresenterViewPreviewPane", "next-slide preview pane");
                        if (childActiveStatus.StartsWith("found", StringComparison.Ordinal))
                            activePaneStatus = "found-in-child-root";
                        if (childPreviewStatus.StartsWith("found", StringComparison.Ordinal))
                            previewPaneStatus = "found-in-child-root";
                        if (nodes.Count >= Program.MaximumNodesPerWindow) break;
                    }
                    catch (Exception exception) when (
                        exception is ElementNotAvailableException or COMException)
                    {
                        // One slow/disconnected child must not lose the parent tree.
                    }
                }

                // The timer's drawn axis has both neighboring slide panes. Query the
                // full provider tree by exact AutomationId instead of relying on
                // localized names or a limited tree walk.
                if (!activePaneStatus.StartsWith("found", StringComparison.Ordinal))
                    activePaneStatus = AddKnownPane(root, nodes, "PresenterViewSlidePane", "active-slide pane");
                // This and the active-pane check before it query the host root only when no
                // earlier step left a status starting with "found".
                if (!previewPaneStatus.StartsWith("found", StringComparison.Ordinal))
                    previewPaneStatus = AddKnownPane(root, nodes, "PresenterViewPreviewPane", "next-slide preview pane");

                // The desktop-root query is useful when PowerPoint exposes the
                // panes as top-level providers owned by the host. It can enumerate
                // many unrelated UI Automation objects, so only run it for a
                // title-matched host.
                if (window.TitleHint)
                {
                    // The desktop query status contains "active=found" or "preview=found" only
                    // when FindUniquePaneInWindow picked exactly one on-screen match inside the
                    // host, and "+desktop" is then appended to the existing status.
                    var desktop = QueryDesktopPanes(window);
                    desktopPaneStatus = desktop.Status;
                    nodes.AddRange(desktop.Nodes);
                    if (desktop.Status.Contains("active=found", StringComparison.Ordinal))
                        activePaneStatus += "+desktop";
                    if (desktop.Status.Contains("preview=found", StringComparison.Ordinal))
                        previewPaneStatus += "+desktop";
                }

                // Probe fixed relative display points directly. FromHandle/Raw
                // and Control walkers are deliberately bounded and can miss a named
                // pane that remains available through FromPoint. The host's
                // foreground state is only reported. No SendInput, focus steal,
                // input, menu use, or overlay.
                bool presenterForeground = NativeMethods.GetForegroundWindow().ToInt64() == window.Handle;
                pointProbeStatus = ProbePresenterPoints(window, nodes, presenterForeground);

                reportStage($"Finished UIA trees for HWND 0x{window.Handle:X}; snapshot={windowSnapshotStatus}, raw={rawNodes.Count}, control={controlNodes.Count}, merged={nodes.Count}");
            }
            else
            {
                // A null root leaves every later status at "not-run" and no nodes, so the score
                // can only come from the title.
                rootStatus = "null";
            }
        }
        catch (ElementNotAvailableException)
        {
            // The window or its provider may disappear between EnumWindows and
            // UIA query. Keep enough context but do not invent timer geometry.
            rootStatus = "element-unavailable";
            evidence.Add("UIA root became unavailable during scan");
        }
        catch (COMException exception)
        {
            rootStatus = $"com-error-0x{exception.HResult:X8}";
            evidence.Add("UIA provider did not respond");
        }

        // Presenter View structural evidence weights more than the title. The
        // title is possible attacker/user spoofing; panes under the candidate HWND
        // are progressively stronger provenance for a PowerPoint custom surface.
        if (nodes.Any(node => node.AutomationId.Contains("PresenterViewSlidePane", StringComparison.OrdinalIgnoreCase)))
        {
            // Weights: active-slide pane id 4, preview id 3, elapsed-time control 2, title 1,
            // geometric layout 3, for a maximum of 13. The id tests are case-insensitive substring
            // matches across all merged nodes, whatever their source.
            score += 4;
            evidence.Add("active-slide pane AutomationId found");
        }
        if (nodes.Any(node => node.AutomationId.Contains("PresenterViewPreviewPane", StringComparison.OrdinalIgnoreCase)))
        {
            score += 3;
            evidence.Add("next-slide preview AutomationId found");
        }
        if (nodes.Any(node => node.Role == "elapsed-time control"))
        {
            score += 2;
            evidence.Add("elapsed-time control found");
        }
        // The title adds the least of any evidence, so a title alone cannot reach Capture's
        // threshold of 4.
        if (window.TitleHint)
        {
            score++;
            evidence.Add("top-level title contains Presenter View (supporting evidence only)");
        }
        // && binds tighter than ||, so this reads as (title and slide pane and preview pane) or
        // (title and slide surface). Both branches need the title, and the 3 points are added once
        // even when both hold.
        if (window.TitleHint && FindGeometricSlidePane(window, nodes) is not null &&
            FindGeometricPreviewPane(window, nodes) is not null ||
            window.TitleHint && FindGeometricSlideSurface(window, nodes) is not null)
        {
            score += 3;
            evidence.Add("Presenter View pane or slide-surface layout recognized by geometry");
        }

        // VisualGeometryLookup is not passed here; DeriveCapturedSlideBand fills it in later.
        return new Candidate(window, nodes, score, evidence, rootStatus, activePaneStatus, previewPaneStatus,
            rawNodeCount, controlNodeCount, childWindowCount, desktopPaneStatus, pointProbeStatus);
    }

    /// <summary>
    /// Runs the desktop-wide search for both pane ids on a background task and waits at most 800
    /// ms. When the gate is taken, it returns "busy" without searching, so at most one such query
    /// is ever in flight.
    /// </summary>
    private static DesktopPaneLookup QueryDesktopPanes(NativeWindow window)
    {
        // Never queue more than one abandoned desktop query behind a slow provider.
        if (!DesktopLookupGate.Wait(0))
        {
            // The gate can still be held by a query that an earlier call abandoned at its
            // deadline.
            return new DesktopPaneLookup("busy", Array.Empty<UiaNode>());
        }
        var task = Task.Factory.StartNew(
            () =>
            {
                try
                {
                    var activeCondition = new PropertyCondition(
                        AutomationElement.AutomationIdProperty, "PresenterViewSlidePane");
                    var previewCondition = new PropertyCondition(
                        AutomationElement.AutomationIdProperty, "PresenterViewPreviewPane");
                    var desktopRoot = AutomationElement.RootElement;
                    var nodes = new List<UiaNode>();
                    var activeResult = FindUniquePaneInWindow(
                        desktopRoot, activeCondition, window, "active-slide pane");
                    var previewResult = FindUniquePaneInWindow(
                        desktopRoot, previewCondition, window, "next-slide preview pane");
                    // Only panes found uniquely inside the window are returned as nodes; statuses
                    // still describe the failures.
                    if (activeResult.Node is not null) nodes.Add(activeResult.Node);
                    if (previewResult.Node is not null) nodes.Add(previewResult.Node);
                    return new DesktopPaneLookup(
                        $"active={activeResult.Status},preview={previewResult.Status}", nodes);
                }
                catch (ElementNotAvailableException)
                {
                    return new DesktopPaneLookup("element-unavailable", Array.Empty<UiaNode>());
                }
                catch (COMException exception)
                {
                    return new DesktopPaneLookup($"com-error-0x{exception.HResult:X8}", Array.Empty<UiaNode>());
                }
                finally
                {
                    // Released by the task rather than the caller, so a caller that timed out does
                    // not free the gate while the slow query is still running.
                    DesktopLookupGate.Release();
                }
            },
            CancellationToken.None,
            TaskCreationOptions.LongRunning,
            TaskScheduler.Default);

        // The timed-out task is left running, and its eventual result is discarded.
        if (!task.Wait(TimeSpan.FromMilliseconds(800)))
        {
            return new DesktopPaneLookup("deadline-800ms", Array.Empty<UiaNode>());
        }
        try
        {
            return task.Result;
        }
        catch (AggregateException exception)
        {
            // Reached when the task faulted with an exception other than the two caught inside it;
            // the status names the innermost exception type.
            return new DesktopPaneLookup($"task-error-{exception.GetBaseException().GetType().Name}", Array.Empty<UiaNode>());
        }
    }

    /// <summary>
    /// Reads every descendant of the root in one FindAll call and converts each into a node. It
    /// flags whether either pane id was seen by exact, case-insensitive match. UIA failures on the
    /// whole query return whatever was read so far.
    /// </summary>
    private static WindowTreeSnapshot ReadWindowTreeSnapshot(AutomationElement root)
    {
        var nodes = new List<UiaNode>();
        var activeFound = false;
        var previewFound = false;
        var read = 0;
        var errors = 0;
        try
        {
            // A bounded whole-window snapshot in one COM call. This catches
            // PowerPoint surfaces hidden from both RawView and ControlView while
            // still remaining synchronous, no-input, and capped at 900 nodes.
            var descendants = root.FindAll(TreeScope.Descendants, Condition.TrueCondition);
            int count = descendants.Count;
            // Only successful reads count toward the cap; failed elements are counted in errors
            // and do not use it up.
            for (int index = 0; index < count && read < Program.MaximumNodesPerWindow; index++)
            {
                try
                {
                    var information = descendants[index].Current;
                    var automationId = information.AutomationId ?? string.Empty;
                    var name = information.Name ?? string.Empty;
                    var controlType = information.ControlType?.ProgrammaticName ?? "unknown";
                    var bounds = ToBounds(information.BoundingRectangle);
                    var role = Classify(automationId, name, controlType);
                    if (automationId.Equals("PresenterViewSlidePane", StringComparison.OrdinalIgnoreCase)) activeFound = true;
                    if (automationId.Equals("PresenterViewPreviewPane", StringComparison.OrdinalIgnoreCase)) previewFound = true;
                    // The flat result carries no tree shape, so every node gets depth 1. The
                    // invalid-bounds flag is set when the rectangle is empty.
                    nodes.Add(new UiaNode(1, controlType, automationId, bounds,
                        information.IsOffscreen, role, bounds.IsEmpty, name));
                    read++;
                }
                catch (ElementNotAvailableException)
                {
                    errors++;
                }
                catch (COMException)
                {
                    errors++;
                }
                catch (ArgumentException)
                {
                    // Invalid bounds while PowerPoint resizes.
                    errors++;
                }
            }
            return new WindowTreeSnapshot(
                $"completed;descendants={count};read={read};errors={errors};active={activeFound};preview={previewFound}",
                nodes, activeFound, previewFound);
        }
        catch (ElementNotAvailableException)
        {
            return new WindowTreeSnapshot($"element-unavailable;read={read};errors={errors}", nodes, activeFound, previewFound);
        }
        catch (COMException exception)
        {
            return new WindowTreeSnapshot($"com-error-0x{exception.HResult:X8};read={read};errors={errors}", nodes, activeFound, previewFound);
        }
    }

    /// <summary>
    /// Same containment rule as FindPaneElement, with the offscreen test folded into the predicate.
    /// Up to four elements outside the window are described in the status. A unique match is read
    /// into a node and labeled with whether its process id equals the host's.
    /// </summary>
    private static (UiaNode? Node, string Status) FindUniquePaneInWindow(
        AutomationElement desktopRoot,
        Condition automationIdCondition,
        NativeWindow window,
        string role)
    {
        var matches = desktopRoot.FindAll(TreeScope.Descendants, automationIdCondition);
        var geometricMatches = new List<(AutomationElement Element, WpfRect Bounds, int ProcessId)>();
        var nonmatches = new List<string>();
        foreach (AutomationElement element in matches)
        {
            try
            {
                var information = element.Current;
                var bounds = ToBounds(information.BoundingRectangle);
                var host = window.Bounds;
                bool inProcessHost = bounds.IsUsable() && !information.IsOffscreen &&
                    bounds.Left >= host.Left - 8 && bounds.Top >= host.Top - 8 &&
                    bounds.Right <= host.Right + 8 && bounds.Bottom <= host.Bottom + 8;
                if (inProcessHost) geometricMatches.Add((element, bounds, information.ProcessId));
                else if (nonmatches.Count < 4)
                    nonmatches.Add($"pid={information.ProcessId},bounds={Format(bounds)},offscreen={information.IsOffscreen.ToString().ToLowerInvariant()}");
            }
            catch (ElementNotAvailableException)
            {
                nonmatches.Add("element-unavailable");
            }
            catch (COMException exception)
            {
                nonmatches.Add($"com-error-0x{exception.HResult:X8}");
            }
        }
        if (geometricMatches.Count != 1)
        {
            var detail = nonmatches.Count == 0 ? "" : "-other=[" + string.Join("|", nonmatches) + "]";
            // Counts matches neither accepted nor described. For example, 10 matches, none in the
            // window and 4 described give "-more=6".
            var more = matches.Count > nonmatches.Count + geometricMatches.Count ? $"-more={matches.Count - nonmatches.Count - geometricMatches.Count}" : "";
            return (null, geometricMatches.Count == 0
                ? $"not-found-global-matches-{matches.Count}{detail}{more}"
                : $"ambiguous-{geometricMatches.Count}-in-window{detail}{more}");
        }
        var found = geometricMatches[0];
        // ReadUiaNode does not catch; in QueryDesktopPanes, unavailable-element and COM errors
        // from it reach the task's catch blocks.
        var node = ReadUiaNode(found.Element, role);
        // A match inside the host bounds is accepted even when its UIA process id differs; the
        // status then carries that process id instead of "owner-pid".
        var owner = found.ProcessId == (int)window.ProcessId ? "owner-pid" : $"uia-pid-{found.ProcessId}";
        return (node, "found-in-window-" + owner + "-at-" + Format(found.Bounds));
    }

    /// <summary>
    /// Builds a depth-1 node with the caller's role instead of classifying the element. A null
    /// AutomationId or Name becomes an empty string, and a null control type becomes "unknown".
    /// </summary>
    private static UiaNode ReadUiaNode(AutomationElement element, string role)
    {
        var information = element.Current;
        var bounds = ToBounds(information.BoundingRectangle);
        return new UiaNode(
            1,
            information.ControlType?.ProgrammaticName ?? "unknown",
            information.AutomationId ?? string.Empty,
            bounds,
            information.IsOffscreen,
            role,
            bounds.IsEmpty,
            information.Name ?? string.Empty);
    }

    /// <summary>
    /// Asks UIA for the element under six points placed at fixed fractions of the host bounds, and
    /// keeps only elements whose process id equals the host's. For a 1920x1080 host at the origin,
    /// the first probe is at (384, 216). Per-point failures are skipped.
    /// </summary>
    private static string ProbePresenterPoints(
        NativeWindow window,
        List<UiaNode> nodes,
        bool presenterForeground)
    {
        var host = window.Bounds;
        int before = nodes.Count;
        var probes = new[]
        {
            new WpfPoint(host.Left + host.Width * 0.20, host.Top + host.Height * 0.20),
            new WpfPoint(host.Left + host.Width * 0.33, host.Top + host.Height * 0.38),
            new WpfPoint(host.Left + host.Width * 0.33, host.Top + host.Height * 0.58),
            new WpfPoint(host.Left + host.Width * 0.33, host.Top + host.Height * 0.82),
            new WpfPoint(host.Left + host.Width * 0.75, host.Top + host.Height * 0.22),
            new WpfPoint(host.Left + host.Width * 0.75, host.Top + host.Height * 0.36)
        };
        var powerPointHits = 0;

        foreach (var point in probes)
        {
            try
            {
                var element = AutomationElement.FromPoint(point);
                // Elements from other processes, such as overlapping windows, are skipped before
                // any node is built.
                if (element is null || element.Current.ProcessId != (int)window.ProcessId) continue;
                var information = element.Current;
                var bounds = ToBounds(information.BoundingRectangle);
                var automationId = information.AutomationId ?? string.Empty;
                var controlType = information.ControlType?.ProgrammaticName ?? "unknown";
                var role = Classify(automationId, information.Name ?? string.Empty, controlType);
                var node = new UiaNode(1, controlType, automationId, bounds,
                    information.IsOffscreen, role, bounds.IsEmpty, information.Name ?? string.Empty);
                if (!nodes.Any(existing => SameElement(existing, node))) nodes.Add(node);
                // Counted even when the node was already present, so powerpoint-elements can
                // exceed new-nodes.
                powerPointHits++;
            }
            catch (ElementNotAvailableException)
            {
            }
            catch (COMException)
            {
            }
            catch (ArgumentException)
            {
            }
        }
        return $"queried={probes.Length},powerpoint-elements={powerPointHits},new-nodes={nodes.Count - before},host-foreground={presenterForeground.ToString().ToLowerInvariant()}";
    }

    /// <summary>
    /// Two nodes are one element when id and control type match case-insensitively and the bounds
    /// are exactly equal; a pane that moved by one pixel counts as a new element.
    /// </summary>
    private static bool SameElement(UiaNode first, UiaNode second) =>
        first.AutomationId.Equals(second.AutomationId, StringComparison.OrdinalIgnoreCase) &&
        first.ControlType.Equals(second.ControlType, StringComparison.OrdinalIgnoreCase) &&
        first.Bounds == second.Bounds;

    /// <summary>
    /// Returns "found-in-tree" without querying when any merged node already has the exact id.
    /// Otherwise it searches the root's descendants for the first match and appends it with the
    /// given role, returning a status for each outcome.
    /// </summary>
    private static string AddKnownPane(AutomationElement root, List<UiaNode> nodes, string automationId, string role)
    {
        if (nodes.Any(node => node.AutomationId.Equals(automationId, StringComparison.OrdinalIgnoreCase)))
        {
            return "found-in-tree";
        }
        try
        {
            var condition = new PropertyCondition(AutomationElement.AutomationIdProperty, automationId);
            var element = root.FindFirst(TreeScope.Descendants, condition);
            if (element is null) return "not-found";
            var information = element.Current;
            var bounds = ToBounds(information.BoundingRectangle);
            var controlType = information.ControlType?.ProgrammaticName ?? "unknown";
            nodes.Add(new UiaNode(1, controlType,
                information.AutomationId ?? automationId, bounds,
                information.IsOffscreen, role, bounds.IsEmpty, information.Name ?? string.Empty));
            return "found-by-query";
        }
        catch (ElementNotAvailableException)
        {
            return "element-unavailable";
        }
        catch (ArgumentException)
        {
            return "invalid-bounds";
        }
        catch (COMException exception)
        {
            return $"com-error-0x{exception.HResult:X8}";
        }
    }

    /// <summary>
    /// Depth-first, pre-order walk with the given TreeWalker. A node is added before its children.
    /// Recursion stops past Program.MaximumDepth or at the per-window node cap, so the output is a
    /// prefix of the full traversal.
    /// </summary>
    private static void Walk(
        AutomationElement element,
        TreeWalker walker,
        int depth,
        List<UiaNode> nodes)
    {
        // The test is greater-than, so nodes at exactly MaximumDepth are still recorded.
        if (depth > Program.MaximumDepth || nodes.Count >= Program.MaximumNodesPerWindow) return;

        AutomationElement? child;
        try
        {
            var information = element.Current;
            WpfRect bounds;
            bool invalidBounds = false;
            try
            {
                bounds = ToBounds(information.BoundingRectangle);
            }
            catch (ArgumentException)
            {
                // Transient children can report invalid bounds while PowerPoint
                // resizes. That is diagnostic evidence only; never publish such geometry.
                bounds = WpfRect.Empty;
                // The node is still recorded with empty bounds and the flag set, so it appears in
                // diagnostics but fails any IsUsable test.
                invalidBounds = true;
            }
            var name = information.Name ?? string.Empty;
            var automationId = information.AutomationId ?? string.Empty;
            var controlType = information.ControlType?.ProgrammaticName ?? "unknown";
            var role = Classify(automationId, name, controlType);

            nodes.Add(new UiaNode(depth, controlType, automationId, bounds, information.IsOffscreen, role, invalidBounds, name));
        }
        catch (ElementNotAvailableException)
        {
            return;
        }
        catch (COMException)
        {
            return;
        }

        // If navigation fails, the node already added is kept and only its subtree is lost.
        try { child = walker.GetFirstChild(element); }
        catch (Exception exception) when (exception is ElementNotAvailableException or COMException)
        {
            // Some custom WPF surfaces expose a COM-failing navigation
            // provider even though the node's own geometry was useful.
            return;
        }
        while (child is not null && nodes.Count < Program.MaximumNodesPerWindow)
        {
            Walk(child, walker, depth + 1, nodes);
            // A failed sibling step ends this level; siblings already walked keep their nodes.
            try { child = walker.GetNextSibling(child); }
            catch (Exception exception) when (exception is ElementNotAvailableException or COMException)
            {
                break;
            }
        }
    }

    /// <summary>
    /// The first matching rule wins, in this order: active pane, preview, notes, elapsed time,
    /// navigation, toolbar. Ids match as case-insensitive substrings, names as case-insensitive
    /// exact English strings. For example, "Slide 3 of 12" becomes a navigation control. Null means
    /// no role.
    /// </summary>
    private static string? Classify(string id, string name, string controlType)
    {
        if (id.Contains("PresenterViewSlidePane", StringComparison.OrdinalIgnoreCase) ||
            name.Equals("Presenter View Slide", StringComparison.OrdinalIgnoreCase))
        {
            return "active-slide pane";
        }

        if (id.Contains("PresenterViewPreviewPane", StringComparison.OrdinalIgnoreCase) ||
            name.Equals("Presenter View Next Step Preview", StringComparison.OrdinalIgnoreCase))
        {
            return "next-slide preview pane";
        }

        if (id.Contains("SlideNotesPane", StringComparison.OrdinalIgnoreCase) ||
            id.Contains("PresenterViewNotesPane", StringComparison.OrdinalIgnoreCase) ||
            name.Equals("Slide Notes", StringComparison.OrdinalIgnoreCase))
        {
            return "notes pane";
        }

        if (name.Equals("Elapsed Time", StringComparison.OrdinalIgnoreCase))
        {
            return "elapsed-time control";
        }

        if (name.Equals("Go to Previous", StringComparison.OrdinalIgnoreCase) ||
            name.Equals("Go to Next", StringComparison.OrdinalIgnoreCase) ||
            Regex.IsMatch(name, @"^Slide \d+ of \d+$", RegexOptions.IgnoreCase))
        {
            return "navigation control";
        }

        // Keep the broad name fallback scoped to Button controls only.
        if (controlType.EndsWith("Button", StringComparison.OrdinalIgnoreCase) &&
            Regex.IsMatch(name, "Pen|Laser|slides|Zoom|Black Screen|Subtitles|Camera|Options", RegexOptions.IgnoreCase))
        {
            // This pattern is unanchored, so a Button named "Zoom into slide" matches on "Zoom".
            return "presenter toolbar control";
        }

        return null;
    }

    /// <summary>
    /// Needs both an active-slide pane and a preview pane; without either it tries the
    /// slide-surface band, then the screen-capture band. The band spans from the active pane's left
    /// edge to the preview's left edge, and vertically from the lowest toolbar control to the
    /// highest navigation control, minus insets.
    /// </summary>
    private static TimerBand? DeriveTimerBand(Candidate candidate)
    {
        var pane = FindSlidePane(candidate);
        var preview = candidate.Nodes.FirstOrDefault(node =>
                          node.Role == "next-slide preview pane" && node.Bounds.IsUsable()) ??
                      FindGeometricPreviewPane(candidate.Window, candidate.Nodes);
        if (pane is null || preview is null) return DeriveSlideSurfaceBand(candidate) ?? DeriveCapturedSlideBand(candidate);

        var host = candidate.Window.Bounds;
        var paneBounds = pane.Bounds;
        var dividerLeft = preview.Bounds.Left;
        // Rejects layouts where the pane sticks out of the host by more than 4 px, the preview's
        // left edge is within 120 px of the pane's left edge or past the host's right edge, or the
        // preview leaves the host vertically.
        if (paneBounds.Left < host.Left - 4 || paneBounds.Top < host.Top - 4 ||
            paneBounds.Bottom > host.Bottom + 4 || dividerLeft <= paneBounds.Left + 120 ||
            dividerLeft > host.Right + 4 ||
            preview.Bounds.Top < host.Top - 4 || preview.Bounds.Bottom > host.Bottom + 4)
        {
            return null;
        }

        // Named toolbar and navigation controls must lie horizontally within the pane, with 4 px
        // slack.
        var controls = candidate.Nodes.Where(node =>
            node.Role == "presenter toolbar control" &&
            node.Bounds.IsUsable() &&
            node.Bounds.Left >= paneBounds.Left - 4 &&
            node.Bounds.Right <= paneBounds.Right + 4).ToArray();
        var navigation = candidate.Nodes.Where(node =>
            node.Role == "navigation control" &&
            node.Bounds.IsUsable() &&
            node.Bounds.Left >= paneBounds.Left - 4 &&
            node.Bounds.Right <= paneBounds.Right + 4).ToArray();
        bool usedButtonFallback = false;
        // The provider can expose lower speaker-notes buttons but omit the
        // upper presenter toolbar. The two groups are vertically separated
        // inside the active pane: toolbar buttons start at roughly 35–82% of
        // pane height, while Previous/Next start below roughly 78%. Use this
        // only after the named controls fail; non-button children and buttons
        // outside the pane remain excluded.
        if (controls.Length < 2 || navigation.Length < 2)
        {
            // Fallback thresholds for a pane with top 100 and height 1000: toolbar tops from 450
            // up to but not including 920, navigation tops from 880. Because the ranges overlap, a
            // button with its top between 880 and 919 counts in both groups.
            var lowerButtons = candidate.Nodes.Where(node =>
                node.ControlType.EndsWith("Button", StringComparison.OrdinalIgnoreCase) &&
                node.Bounds.IsUsable() &&
                node.Bounds.Left >= paneBounds.Left - 4 &&
                node.Bounds.Right <= paneBounds.Right + 4).ToArray();
            var toolbarBounds = lowerButtons.Where(node =>
                node.Bounds.Top >= paneBounds.Top + paneBounds.Height * 0.35 &&
                node.Bounds.Top < paneBounds.Top + paneBounds.Height * 0.82).ToArray();
            var navigationBounds = lowerButtons.Where(node =>
                node.Bounds.Top >= paneBounds.Top + paneBounds.Height * 0.78).ToArray();
            if (toolbarBounds.Length < 2 || navigationBounds.Length < 2)
            {
                return null;
            }
            controls = toolbarBounds;
            navigation = navigationBounds;
            // Any fallback use takes the band out of the named source, so Capture will not return
            // it as its result.
            usedButtonFallback = true;
        }

        // Example: pane left 0, preview left 960, pane height 1000, toolbar bottom 600, navigation
        // top 850. Horizontal inset max(8, 19.2) is 19.2 and vertical inset max(8, 10) is 10,
        // giving the rectangle (19.2, 610, 921.6 wide, 230 high).
        var bottom = controls.Max(node => node.Bounds.Bottom);
        var top = navigation.Min(node => node.Bounds.Top);
        // Width is measured to the preview's left edge, not the pane's right edge.
        double paneWidth = dividerLeft - paneBounds.Left;
        var horizontalInset = Math.Max(8, paneWidth * 0.02);
        var verticalInset = Math.Max(8, paneBounds.Height * 0.01);
        var width = paneWidth - horizontalInset * 2;
        var height = top - bottom - verticalInset * 2;
        // Bands narrower than 120 or shorter than 50 are dropped, including negative heights when
        // navigation sits above the toolbar.
        if (width < 120 || height < 50) return null;
        var result = new WpfRect(
            paneBounds.Left + horizontalInset,
            bottom + verticalInset,
            width,
            height);
        // Only changes the reason text. The tolerance is max(12, 2% of host width), for example
        // 38.4 px on a 1920 px host.
        var paneRightDivider = Math.Abs(dividerLeft - paneBounds.Right);
        var authority = paneRightDivider > Math.Max(12, host.Width * 0.02)
            ? $"; active-slide pane right edge disagrees with the moving next-preview boundary by {dividerLeft - paneBounds.Right:0.##} px, " +
              "so the next-preview pane's live left edge is used as the divider boundary"
            : "; next-preview pane's left edge confirms the active-column divider";
        // The named source needs exact, case-insensitive matches on both pane ids and no button
        // fallback; a geometric pane or preview gives the inferred source.
        var source = pane.AutomationId.Equals("PresenterViewSlidePane", StringComparison.OrdinalIgnoreCase) &&
                     preview.AutomationId.Equals("PresenterViewPreviewPane", StringComparison.OrdinalIgnoreCase) &&
                     !usedButtonFallback
            ? "named-uia-pane-ids-and-controls"
            : "inferred-uia-layout-preview-only";
        return new TimerBand(result, source, source +
            " define the column and timer gap; 2% horizontal and 1% vertical insets" + authority);
    }

    /// <summary>
    /// Uses the first classified active-slide pane with usable bounds; the layout-based search runs
    /// only for a title-matched host.
    /// </summary>
    private static UiaNode? FindSlidePane(Candidate candidate)
    {
        // Prefer the classified active-slide pane; fall back to layout only for
        // a title-matched host.
        var pane = candidate.Nodes.FirstOrDefault(node =>
            node.Role == "active-slide pane" && node.Bounds.IsUsable());
        if (pane is not null) return pane;
        return candidate.Window.TitleHint ? FindGeometricSlidePane(candidate.Window, candidate.Nodes) : null;
    }

    private static UiaNode? FindGeometricSlideSurface(NativeWindow window, IReadOnlyList<UiaNode> nodes)
    {
        // A slide surface must start within 8% of the host's left edge, have its center in the
        // left half, measure 12% to 78% of host width and height, and have an aspect ratio of 1.55
        // to 2.05. A 16:9 surface (1.78) passes and a 4:3 one (1.33) does not. The largest by area
        // wins.
        var host = window.Bounds;
        // Accept wide slide surfaces in the left column. Keep modest
        // position/size windows to ignore host chrome.
        return nodes
            .Where(node => node.IsLikelySlideSurface)
            .Where(node => node.Bounds.Left <= host.Left + host.Width * 0.08 &&
                           node.Bounds.Left + node.Bounds.Width / 2 < host.Left + host.Width * 0.50 &&
                           node.Bounds.Width >= host.Width * 0.12 && node.Bounds.Height >= host.Height * 0.12 &&
                           node.Bounds.Width <= host.Width * 0.78 && node.Bounds.Height <= host.Height * 0.78 &&
                           node.Bounds.Width / node.Bounds.Height is >= 1.55 and <= 2.05)
            .OrderByDescending(node => node.Bounds.Area())
            .FirstOrDefault();
    }

    /// <summary>
    /// Runs only for a title-matched host where no slide pane, classified or geometric, was found.
    /// </summary>
    private static TimerBand? DeriveSlideSurfaceBand(Candidate candidate)
    {
        if (!candidate.Window.TitleHint || FindSlidePane(candidate) is not null) return null;
        var surface = FindGeometricSlideSurface(candidate.Window, candidate.Nodes);
        if (surface is null) return null;

        var host = candidate.Window.Bounds;
        // Presenter View shows the slide surface above the current slide's
        // controls, with the timer in the remaining lower-left space. These are
        // relative layout fractions, not fixed heights or hard-coded coordinates.
        var gap = Math.Max(48, surface.Bounds.Height * 0.12);
        // Example: surface bottom 560 and height 500 give a gap of max(48, 60) = 60 and a top of
        // 620. A host spanning 0 to 1080 reserves 151.2 at the bottom, ending at 928.8, so the
        // height is 308.8.
        var top = surface.Bounds.Bottom + gap;
        var bottomReserve = host.Bottom - host.Height * 0.14;
        double height = bottomReserve - top;
        if (height <= 10) return null;
        return new TimerBand(new WpfRect(surface.Bounds.Left, top, surface.Bounds.Width, height),
            "uia-slide-surface-preview-only",
            "Mac-equivalent Presenter View heuristic: largest left-column slide surface sets horizontal bounds; " +
            "a 12% slide-height control gap and 14% host-bottom reserve set vertical bounds");
    }

    /// <summary>
    /// Last fallback, only for a title-matched host. It asks ScreenGeometryFallback for a slide
    /// rectangle and records its capture status on the candidate as a side effect. The host's
    /// offset is added to the measured slide bounds, so those bounds are relative to the host. The
    /// same gap and reserve rule as the slide-surface band then applies.
    /// </summary>
    private static TimerBand? DeriveCapturedSlideBand(Candidate candidate)
    {
        if (!candidate.Window.TitleHint)
        {
            candidate.VisualGeometryLookup = "skipped-no-presenter-title";
            return null;
        }
        var hostIsForeground = NativeMethods.GetForegroundWindow().ToInt64() == candidate.Window.Handle;
        var measurement = ScreenGeometryFallback.TryMeasure(
            candidate.Window.Handle,
            candidate.Window.Bounds,
            hostIsForeground,
            out var capture);
        candidate.VisualGeometryLookup = capture;
        if (measurement is null) return null;

        var host = candidate.Window.Bounds;
        var slide = new WpfRect(
            candidate.Window.Bounds.Left + measurement.SlideBounds.Left,
            candidate.Window.Bounds.Top + measurement.SlideBounds.Top,
            measurement.SlideBounds.Width,
            measurement.SlideBounds.Height);
        // Same 48 px minimum, 12% slide-height gap and 14% host-bottom reserve as
        // DeriveSlideSurfaceBand; heights of 10 or less add ";band-too-short" to the status.
        var gap = Math.Max(48, slide.Height * 0.12);
        var top = slide.Bottom + gap;
        var reserve = host.Bottom - host.Height * 0.14;
        var height = reserve - top;
        if (height <= 10)
        {
            candidate.VisualGeometryLookup += ";band-too-short";
            return null;
        }
        return new TimerBand(new WpfRect(slide.Left, top, slide.Width, height),
            "visual-edge-preview-only",
            $"in-memory visual edge detection ({measurement.CaptureMode}, edge score={measurement.EdgeConfidence:0.0}, not a probability); " +
            "active-slide rectangle sets horizontal bounds; 12% slide-height gap and 14% host-bottom reserve set vertical bounds");
    }

    private static UiaNode? FindGeometricSlidePane(NativeWindow window, IReadOnlyList<UiaNode> nodes)
    {
        // A pane-type node qualifies when it starts within 8% of the left edge and top 20% of the
        // host, is at least 55% of host height, is 25% to 58% of host width, and ends before 62%
        // across. On a 1920x1080 host at the origin that means left ≤ 153.6, top ≤ 216, height ≥
        // 594, width 480 to 1113.6, right ≤ 1190.4. The largest qualifying pane wins.
        var host = window.Bounds;
        // PowerPoint can expose the active-slide column as a generic Pane even
        // when its AutomationId is absent. The column is tall, starts near the
        // left edge and occupies roughly the left half of the host.
        return nodes
            .Where(node => node.ControlType.EndsWith("Pane", StringComparison.OrdinalIgnoreCase) &&
                           node.Bounds.IsUsable() &&
                           node.Bounds.Left <= host.Left + host.Width * 0.08 &&
                           node.Bounds.Top <= host.Top + host.Height * 0.20 &&
                           node.Bounds.Height >= host.Height * 0.55 &&
                           node.Bounds.Width >= host.Width * 0.25 &&
                           node.Bounds.Width <= host.Width * 0.58 &&
                           node.Bounds.Right <= host.Left + host.Width * 0.62)
            .OrderByDescending(node => node.Bounds.Area())
            .FirstOrDefault();
    }

    private static UiaNode? FindGeometricPreviewPane(NativeWindow window, IReadOnlyList<UiaNode> nodes)
    {
        // A pane-type node qualifies when it starts at least 35% across, has its top in the upper
        // 20%, is at least 28% of host width, is 14% to 48% of host height, and reaches within 8%
        // of the right edge. The largest by area wins.
        var host = window.Bounds;
        // This fallback relies only on provider geometry of the right-hand,
        // top-aligned preview pane and avoids PowerPoint internals.
        return nodes
            .Where(node => node.ControlType.EndsWith("Pane", StringComparison.OrdinalIgnoreCase) &&
                           node.Bounds.IsUsable() &&
                           node.Bounds.Left >= host.Left + host.Width * 0.35 &&
                           node.Bounds.Top <= host.Top + host.Height * 0.20 &&
                           node.Bounds.Width >= host.Width * 0.28 &&
                           node.Bounds.Height >= host.Height * 0.14 &&
                           node.Bounds.Height <= host.Height * 0.48 &&
                           node.Bounds.Right >= host.Right - host.Width * 0.08)
            .OrderByDescending(node => node.Bounds.Area())
            .FirstOrDefault();
    }

    /// <summary>
    /// Repeats the pane and preview lookup used by DeriveTimerBand and builds a one-sentence
    /// reason. Toolbar and navigation counts use the same 35–82% and 78% splits as the button
    /// fallback, applied to every button inside the pane, not to the named controls.
    /// </summary>
    private static string ExplainMissingGeometry(Candidate candidate)
    {
        var pane = FindSlidePane(candidate);
        var preview = candidate.Nodes.FirstOrDefault(node =>
                          node.Role == "next-slide preview pane" && node.Bounds.IsUsable()) ??
                      FindGeometricPreviewPane(candidate.Window, candidate.Nodes);
        var controls = pane is null ? Array.Empty<UiaNode>() : candidate.Nodes.Where(node =>
            node.ControlType.EndsWith("Button", StringComparison.OrdinalIgnoreCase) &&
            node.Bounds.IsUsable() &&
            node.Bounds.Left >= pane.Bounds.Left - 4 &&
            node.Bounds.Right <= pane.Bounds.Right + 4).ToArray();
        var upperControlCount = pane is null ? 0 : controls.Count(node =>
            node.Bounds.Top >= pane.Bounds.Top + pane.Bounds.Height * 0.35 &&
            node.Bounds.Top < pane.Bounds.Top + pane.Bounds.Height * 0.82);
        var lowerControlCount = pane is null ? 0 : controls.Count(node =>
            node.Bounds.Top >= pane.Bounds.Top + pane.Bounds.Height * 0.78);
        if (pane is null || preview is null)
        {
            var paneElements = candidate.Nodes.Count(node =>
                node.ControlType.EndsWith("Pane", StringComparison.OrdinalIgnoreCase) && node.Bounds.IsUsable());
            var surface = FindGeometricSlideSurface(candidate.Window, candidate.Nodes);
            return $"active pane found={pane is not null}, next-preview pane found={preview is not null}; " +
                   $"usable pane elements={paneElements}; slide-surface candidate={surface is not null}; " +
                   $"child HWNDs={candidate.ChildWindowCount}; title hint={candidate.Window.TitleHint}.";
        }
        return $"active pane and preview exist; toolbar controls={upperControlCount}, navigation controls={lowerControlCount}, " +
               $"paneRight={pane.Bounds.Right:0.##}, livePreviewLeft={preview.Bounds.Left:0.##}, toolbar/nav bounds may not form a safe visible gap.";
    }

    /// <summary>
    /// Replaces each character outside letters, digits, underscore, dot and hyphen with an
    /// underscore and truncates to 80 characters. For example, "Pane 1/2" becomes "Pane_1_2". Null
    /// or whitespace gives "(none)".
    /// </summary>
    private static string SafeIdentifier(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "(none)";
        var sanitized = Regex.Replace(value, @"[^A-Za-z0-9_.-]", "_");
        return sanitized.Length <= 80 ? sanitized : sanitized[..80];
    }

    /// <summary>
    /// Collapses each run of CR, LF or tab into one space, turns double quotes into apostrophes so
    /// the quoted name in the report stays well formed, and trims. Anything beyond 240 characters
    /// is cut and marked with an ellipsis.
    /// </summary>
    private static string SafeElementName(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "(empty)";
        var sanitized = Regex.Replace(value, @"[\r\n\t]+", " ").Replace("\"", "'").Trim();
        return sanitized.Length <= 240 ? sanitized : sanitized[..240] + "…";
    }

    private static string SanitizeDiagnostic(string value) =>
        Regex.Replace(value, @"[\r\n\t]", " ");

    private static WpfRect ToBounds(WpfRect rect)
    {
        // An empty UIA rectangle represents an absent/unavailable BoundingRectangle.
        return rect.IsEmpty ? WpfRect.Empty : rect;
    }

    /// <summary>
    /// Writes left, top, right and bottom, then width x height, each with up to two decimals; an
    /// empty rectangle is written as "empty".
    /// </summary>
    private static string Format(WpfRect rect)
    {
        return rect.IsEmpty
            ? "empty"
            : $"[{rect.Left:0.##},{rect.Top:0.##},{rect.Right:0.##},{rect.Bottom:0.##}] {rect.Width:0.##}x{rect.Height:0.##} physical screen px";
    }

}
