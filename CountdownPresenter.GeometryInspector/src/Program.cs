/*
 * Parses command-line options, then either hands control to Inspector.TrackPane for live pane
 * tracking or runs a polling loop that calls Inspector.Capture on a long-running task. In the
 * polling loop, a capture is printed and appended to the report file only when its signature
 * differs from the previous one, so unchanged snapshots are not repeated. A separate status file
 * is overwritten with each stage, so a stalled run shows the last step it began. Ctrl+C clears a
 * shared volatile flag that both the loop and the tracker poll, while a timeout or an exception
 * ends the loop after one report line.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace CountdownPresenter.GeometryInspector;

internal static class Program
{
    internal const int MaximumDepth = 9;

    internal const int MaximumNodesPerWindow = 900;

    internal const int MaximumChildWindowsPerHost = 64;

    [STAThread]
    private static int Main(string[] args)
    {
        // Flags match case-insensitively at any position in the arguments.
        bool once = args.Contains("--once", StringComparer.OrdinalIgnoreCase);
        bool trackPane = args.Contains("--track-pane", StringComparer.OrdinalIgnoreCase);

        // When tracking, the interval defaults to 200 ms rather than the
        // 500 ms used for scans.
        int intervalMilliseconds = ReadInterval(args, trackPane);
        // Defaults to 120000 ms and is clamped to 5000..600000, so "--duration 1000000" becomes
        // 600000.
        int durationMilliseconds = ReadIntOption(args, "--duration", 120000, 5000, 600000);
        // After the fallback this is never null; by default the report sits beside the executable.
        string? reportPath = ReadStringOption(args, "--report") ?? Path.Combine(AppContext.BaseDirectory, "GeometryInspector-report.txt");

        // The status file goes in the report's directory, so "--report out/r.txt" gives
        // out/GeometryInspector-status.txt, resolved against the current directory.
        string stagePath = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(reportPath))!, "GeometryInspector-status.txt");

        Console.CancelKeyPress += (_, eventArgs) =>
        {
            // Cancelling the default termination keeps the process alive, so the loop can finish
            // its current pass and return normally.
            eventArgs.Cancel = true;
            _keepRunning = false;
        };

        string header = "Countdown Presenter geometry inspector" + Environment.NewLine +
                        "Read-only UIA/Win32 discovery. Names, slide text, messages, and file titles are omitted." + Environment.NewLine +
                        (trackPane
                            ? $"Mode: live pane bounds tracking every {intervalMilliseconds} ms for at most {durationMilliseconds / 1000} seconds" + Environment.NewLine
                            : once
                                ? "Mode: one snapshot" + Environment.NewLine
                                : $"Mode: live polling every {intervalMilliseconds} ms for at most {durationMilliseconds / 1000} seconds" + Environment.NewLine);
        Console.WriteLine(header);
        // Truncates any earlier report so each run starts with its own header.
        WriteReport(reportPath, header, append: false);

        if (trackPane)
        {
            // The tracker gets callbacks for output, stage updates and whether to continue, and
            // Main returns 0 once it returns.
            Inspector.TrackPane(intervalMilliseconds, durationMilliseconds,
                line =>
                {
                    Console.WriteLine(line);
                    WriteReport(reportPath, Environment.NewLine + $"--- {DateTimeOffset.Now:O} ---" + Environment.NewLine + line, append: true);
                },
                stage => WriteStage(stagePath, stage),
                () => _keepRunning);
            return 0;
        }

        // Starting at null makes the first capture always differ and always be printed.
        string? lastSignature = null;
        // The deadline is in Stopwatch ticks; 120000 ms gives 120.0 × Frequency ticks after the
        // start.
        long stopAt = Stopwatch.GetTimestamp() + (long)(durationMilliseconds / 1000.0 * Stopwatch.Frequency);
        do
        {
            try
            {
                WriteStage(stagePath, "Starting bounded desktop scan");

                // LongRunning requests a dedicated thread, and the bounded Wait below keeps a
                // blocked enumeration from holding Main.
                Task<InspectionReport> captureTask = Task.Factory.StartNew(
                    () => Inspector.Capture(stage => WriteStage(stagePath, stage)),
                    CancellationToken.None,
                    TaskCreationOptions.LongRunning,
                    TaskScheduler.Default);

                // On timeout the task is not cancelled; Main stops waiting, logs once and leaves
                // the loop.
                if (!captureTask.Wait(TimeSpan.FromSeconds(10)))
                {
                    var stalled = new InspectionReport(
                        "Desktop enumeration exceeded its 10-second overall limit; no geometry was inferred.",
                        "capture-timeout", true);
                    Console.WriteLine(stalled.Text);
                    WriteReport(reportPath, Environment.NewLine + $"--- {DateTimeOffset.Now:O} ---" + Environment.NewLine + stalled.Text, append: true);
                    break;
                }

                // A faulted capture surfaces as an AggregateException from Wait, which the catch
                // below unwraps.
                var report = captureTask.Result;

                // Ordinal comparison, so any change in the signature text counts as a new
                // snapshot.
                if (!StringComparer.Ordinal.Equals(lastSignature, report.Signature))
                {
                    Console.WriteLine();
                    Console.WriteLine($"--- {DateTimeOffset.Now:O} ---");
                    Console.WriteLine(report.Text);
                    WriteReport(reportPath, Environment.NewLine + $"--- {DateTimeOffset.Now:O} ---" + Environment.NewLine + report.Text, append: true);
                    lastSignature = report.Signature;
                }

                // Once the capture reports a timeout, further attempts would
                // produce the identical timeout every interval.
                if (report.TimedOut)
                {
                    break;
                }
            }
            catch (Exception error)
            {
                // Unwrap the rethrown inspection exception so the report names
                // the failing call, and log the failure class so it is visible
                // without the console, then stop rather than repeating it.
                Exception cause = error.GetBaseException();
                // Joins up to six frames innermost first as "Type.Method <- Type.Method", or
                // nothing if no frames are available.
                string origin = string.Join(" <- ",
                    new StackTrace(cause, false).GetFrames()?.Take(6)
                        .Select(frame => frame.GetMethod()?.DeclaringType?.Name + "." + frame.GetMethod()?.Name)
                    ?? Array.Empty<string>());
                // HResult is printed as eight hex digits, so -2147467259 appears as 0x80004005.
                string line = $"Inspection failed in the desktop session: {cause.GetType().Name}, HRESULT=0x{cause.HResult:X8}, at={origin}. No geometry inferred.";
                Console.WriteLine(line);
                WriteReport(reportPath, Environment.NewLine + $"--- {DateTimeOffset.Now:O} ---" + Environment.NewLine + line, append: true);
                break;
            }

            // The sleep is skipped on the final pass so the loop exits without an extra interval.
            if (!once && _keepRunning && Stopwatch.GetTimestamp() < stopAt)
            {
                Thread.Sleep(intervalMilliseconds);
            }
        }
        while (!once && _keepRunning && Stopwatch.GetTimestamp() < stopAt);

        return 0;
    }

    /// <summary>
    /// Volatile so the write from the Ctrl+C handler thread is seen by the main loop and the
    /// tracker's predicate.
    /// </summary>
    private static volatile bool _keepRunning = true;

    /// <summary>
    /// Tracking uses a 200 ms default with a 100 ms floor, and scanning uses 500 ms with a 250 ms
    /// floor, both capped at 5000; "--interval 50" becomes 100 or 250.
    /// </summary>
    private static int ReadInterval(string[] args, bool trackPane) => ReadIntOption(args, "--interval", trackPane ? 200 : 500, trackPane ? 100 : 250, 5000);

    private static int ReadIntOption(string[] args, string name, int fallback, int minimum, int maximum)
    {
        int index = Array.FindIndex(args, arg => arg.Equals(name, StringComparison.OrdinalIgnoreCase));
        // Only the first occurrence counts; a missing or non-integer value returns the fallback
        // unclamped, so "--interval abc" yields the default.
        return index < 0 || index + 1 >= args.Length || !int.TryParse(args[index + 1], out int value)
            ? fallback
            : Math.Clamp(value, minimum, maximum);
    }

    private static string? ReadStringOption(string[] args, string name)
    {
        int index = Array.FindIndex(args, arg => arg.Equals(name, StringComparison.OrdinalIgnoreCase));
        // The next argument is returned verbatim, so "--report --once" yields "--once" as the
        // path.
        return index < 0 || index + 1 >= args.Length ? null : args[index + 1];
    }

    /// <summary>
    /// Creates the directory first; unlike WriteStage, I/O exceptions propagate to the caller.
    /// </summary>
    private static void WriteReport(string path, string contents, bool append) { string fullPath = Path.GetFullPath(path); Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!); if (append) File.AppendAllText(fullPath, contents, System.Text.Encoding.UTF8); else File.WriteAllText(fullPath, contents, System.Text.Encoding.UTF8); }

    /// <summary>
    /// Records the step just begun, so a daemon that has given up waiting can
    /// say which wall it never passed rather than that it waited.
    /// </summary>
    private static void WriteStage(string path, string stage) { try { File.WriteAllText(path, $"{DateTimeOffset.Now:O} {stage}", System.Text.Encoding.UTF8); } catch (IOException) { } catch (UnauthorizedAccessException) { } }

    /// <summary>
    /// Collapses each run of CR, LF and tab characters into one space, so "a\r\n\tb" becomes "a b".
    /// </summary>
    private static string Sanitize(string value) => Regex.Replace(value, "[\\r\\n\\t]+", " ");
}
