using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Windows.Media;

namespace CountdownPresenter.Windows;

/// <summary>
/// Follows the CountDown viewer feed (the wire contract is at the top of
/// stubs/CountDownService/Program.cs) in the background and works out what the timer shows.
/// The feed thread only stores the last message and the connection state; RefreshDisplay, on the
/// UI thread, computes the shown values from them and raises Changed there.
/// </summary>
internal sealed class TimerViewerClient
{
    private const string DefaultSocketPath = "/api/viewer/socket";
    private readonly Uri _service;
    private readonly double _flashPeriodSeconds;
    private readonly object _gate = new();
    private CancellationTokenSource _connection;
    private bool _hasCredentials;
    private TimerSnapshot _snapshot;
    private string _connectionState = "Not connected";
    private DigitTone _tone = DigitTone.Green;
    private TimerTextColours _colours = TimerTextColours.Default;

    public TimerViewerClient(Uri serviceUri, double flashPeriodSeconds)
    {
        _service = ServiceAddress.Resolve(serviceUri);
        _flashPeriodSeconds = flashPeriodSeconds;
    }

    public event EventHandler Changed;

    public string DisplayText { get; private set; } = "";
    public bool ShouldDisplayTimer { get; private set; }
    public string DisplayMessage { get; private set; } = "";
    public string ConnectionStatus { get; private set; } = "Not connected";
    public bool FlashDimmed { get; private set; }

    /// <summary>
    /// The only member that touches WPF: the shown tone in the timer's own colours.
    /// </summary>
    public Brush DigitColourBrush
    {
        get
        {
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(_colours.For(_tone)));
            brush.Freeze();
            return brush;
        }
    }

    /// <summary>
    /// Drops any connection. With a session and key, connects in the background and reconnects
    /// after a loss; with nulls, stays disconnected and forgets the last message.
    /// </summary>
    public void UpdateCredentials(string sessionId, string apiKey, string socketPath)
    {
        CancellationTokenSource connection;
        lock (_gate)
        {
            _connection?.Cancel();
            _connection = null;
            _snapshot = null;
            _hasCredentials = !string.IsNullOrWhiteSpace(sessionId) && !string.IsNullOrWhiteSpace(apiKey);
            _connectionState = _hasCredentials ? "Connecting" : "Not connected";
            if (!_hasCredentials) return;
            connection = _connection = new CancellationTokenSource();
        }
        var socketUri = new UriBuilder(new Uri(_service, string.IsNullOrWhiteSpace(socketPath) ? DefaultSocketPath : socketPath))
        {
            Scheme = _service.Scheme == Uri.UriSchemeHttps ? "wss" : "ws",
            Query = "sessionId=" + Uri.EscapeDataString(sessionId),
        }.Uri;
        _ = Task.Run(() => FollowAsync(socketUri, sessionId, apiKey, connection.Token));
    }

    /// <summary>
    /// Recomputes what is shown from the last message and the time since it was sampled. Changed
    /// is raised when anything shown changed, and always when force is true.
    /// </summary>
    public void RefreshDisplay(bool force)
    {
        TimerSnapshot snapshot;
        bool hasCredentials;
        string state;
        lock (_gate) (snapshot, hasCredentials, state) = (_snapshot, _hasCredentials, _connectionState);
        var before = (DisplayText, ShouldDisplayTimer, DisplayMessage, ConnectionStatus, FlashDimmed, _tone, _colours);

        var nowMs = (double)DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        ConnectionStatus = state;
        ShouldDisplayTimer = hasCredentials && snapshot is { Enabled: true };
        DisplayMessage = hasCredentials && snapshot is not null ? snapshot.Message : "";
        _colours = snapshot?.TextColours ?? TimerTextColours.Default;
        if (!hasCredentials || snapshot is null)
        {
            DisplayText = hasCredentials ? "WAITING FOR TIMER" : "";
            FlashDimmed = false;
            _tone = DigitTone.Green;
        }
        else
        {
            var value = LiveValue(snapshot, nowMs);
            DisplayText = !snapshot.Enabled ? "" : snapshot.ClockDisplay ? ClockText(snapshot) : TimerText(snapshot, value);
            _tone = Tone(snapshot, value);
            var flashing = snapshot.Flash || (snapshot.FlashAtZero && value <= 0);
            FlashDimmed = flashing && _flashPeriodSeconds > 0 &&
                          (long)Math.Floor(nowMs / (_flashPeriodSeconds * 500)) % 2 == 1;
        }

        if (force || before != (DisplayText, ShouldDisplayTimer, DisplayMessage, ConnectionStatus, FlashDimmed, _tone, _colours))
            Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// A running countdown goes down and a count-up goes up from the sampled value; a paused or
    /// stopped timer holds it.
    /// </summary>
    private static double LiveValue(TimerSnapshot snapshot, double nowMs)
    {
        if (!snapshot.RunState.Equals("running", StringComparison.OrdinalIgnoreCase)) return snapshot.ValueAtSampleMs;
        var elapsed = Math.Max(0, nowMs - snapshot.SampledAtUtcMs);
        return IsCountUp(snapshot) ? snapshot.ValueAtSampleMs + elapsed : snapshot.ValueAtSampleMs - elapsed;
    }

    private static bool IsCountUp(TimerSnapshot snapshot) => snapshot.Mode.Equals("countup", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Whole seconds as MM:SS, or H:MM:SS from an hour. A countdown rounds up, so it reads 00:00
    /// only at zero; below zero it shows "-MM:SS" with countPastZero and otherwise holds at 00:00.
    /// </summary>
    private static string TimerText(TimerSnapshot snapshot, double valueMs)
    {
        var seconds = (long)(IsCountUp(snapshot) ? Math.Floor(valueMs / 1000) : Math.Ceiling(valueMs / 1000));
        if (seconds >= 0) return Format(seconds);
        return snapshot.CountPastZero ? "-" + Format(-seconds) : "00:00";
    }

    private static string Format(long seconds) => seconds >= 3600
        ? $"{seconds / 3600}:{seconds / 60 % 60:00}:{seconds % 60:00}"
        : $"{seconds / 60:00}:{seconds % 60:00}";

    /// <summary>
    /// The time of day in the timer's time zone (UTC when it is unknown here), shifted by
    /// clockOffsetMs.
    /// </summary>
    private static string ClockText(TimerSnapshot snapshot)
    {
        TimeZoneInfo zone;
        try { zone = TimeZoneInfo.FindSystemTimeZoneById(snapshot.TimeZone); }
        catch (Exception exception) when (exception is TimeZoneNotFoundException or InvalidTimeZoneException) { zone = TimeZoneInfo.Utc; }
        return TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow.AddMilliseconds(snapshot.ClockOffsetMs), zone).ToString("HH:mm:ss");
    }

    /// <summary>
    /// forcedColour, else the red and amber thresholds on the live value (a countdown reaches them
    /// going down, a count-up going up), else digitColour, else green.
    /// </summary>
    private static DigitTone Tone(TimerSnapshot snapshot, double valueMs)
    {
        bool Reached(double? threshold) => threshold is { } at && (IsCountUp(snapshot) ? valueMs >= at : valueMs <= at);
        return snapshot.ForcedColour
               ?? (Reached(snapshot.RedAtMs) ? DigitTone.Red
                   : Reached(snapshot.AmberAtMs) ? DigitTone.Amber
                   : snapshot.DigitColour ?? DigitTone.Green);
    }

    private async Task FollowAsync(Uri socketUri, string sessionId, string apiKey, CancellationToken cancellation)
    {
        var failures = 0;
        while (!cancellation.IsCancellationRequested)
        {
            using var socket = new ClientWebSocket();
            socket.Options.SetRequestHeader("Authorization", "Bearer " + apiKey);
            socket.Options.CollectHttpResponseDetails = true;
            var refused = false;
            try
            {
                await socket.ConnectAsync(socketUri, cancellation);
                SetState("Connected", cancellation);
                failures = 0;
                await ReceiveAsync(socket, sessionId, cancellation);
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
            {
                return;
            }
            catch (Exception exception) when (exception is WebSocketException or HttpRequestException or IOException)
            {
                refused = socket.HttpStatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden;
            }
            failures++;
            SetState(refused ? "Key refused" : "Retrying", cancellation);
            // Waits 1, 2, 4 … up to 30 seconds between attempts, and 30 after a refused key.
            try { await Task.Delay(TimeSpan.FromSeconds(refused ? 30 : Math.Min(30, Math.Pow(2, failures - 1))), cancellation); }
            catch (OperationCanceledException) { return; }
        }
    }

    private async Task ReceiveAsync(ClientWebSocket socket, string sessionId, CancellationToken cancellation)
    {
        var buffer = new byte[8192];
        using var message = new MemoryStream();
        while (socket.State == WebSocketState.Open)
        {
            var result = await socket.ReceiveAsync(buffer, cancellation);
            if (result.MessageType == WebSocketMessageType.Close) return;
            message.Write(buffer, 0, result.Count);
            if (!result.EndOfMessage) continue;
            var text = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
            message.SetLength(0);
            if (result.MessageType != WebSocketMessageType.Text) continue;
            TimerSnapshot snapshot;
            try
            {
                using var document = JsonDocument.Parse(text);
                snapshot = TimerSnapshot.Decode(document.RootElement, sessionId);
            }
            catch (JsonException)
            {
                continue;
            }
            if (snapshot is not null) Accept(snapshot, cancellation);
        }
    }

    /// <summary>
    /// An older revision or sample sequence than the last accepted message is ignored.
    /// </summary>
    internal void Accept(TimerSnapshot snapshot, CancellationToken cancellation)
    {
        lock (_gate)
        {
            if (cancellation.IsCancellationRequested) return;
            if (_snapshot is { } last && (snapshot.Revision < last.Revision || snapshot.SampleSequence <= last.SampleSequence)) return;
            _snapshot = snapshot;
        }
    }

    private void SetState(string state, CancellationToken cancellation)
    {
        lock (_gate)
        {
            if (!cancellation.IsCancellationRequested) _connectionState = state;
        }
    }
}
