/*
 * Backs the companion window. It loads saved settings and a stored viewer key, passes them to a
 * timer client, and exposes the timer text, colours, overlay font sizes and status strings as
 * bindable properties. Two 200 ms dispatcher timers run on the UI thread: one polls for a running
 * PowerPoint process and starts background UI Automation scans, and the other asks the timer
 * client to refresh its display. Window events from the monitor feed the same host-state update
 * and scan path, and both paths share one semaphore, so at most one background scan runs at a
 * time. A connection comes either from a typed Session ID and key or from a redeemed pairing code,
 * and both paths write the credential store and settings before handing the result to the timer
 * client.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using CountdownPresenter.GeometryInspector;

namespace CountdownPresenter.Windows;

internal sealed class CompanionViewModel : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// Name of the single Credential Manager entry that holds the viewer key. The constructor,
    /// SaveConnection, RedeemPairingCodeAsync and ForgetConnection all read or write this one
    /// entry, so only one viewer key is stored at a time.
    /// </summary>
    private const string ViewerCredentialTarget = "CountdownPresenter.PowerPointViewer.ApiKey";

    /// <summary>
    /// Drives PollPowerPoint every 200 ms at background priority on the UI dispatcher.
    /// </summary>
    private readonly DispatcherTimer _pollTimer;
    /// <summary>
    /// Calls RefreshDisplay(false) on the timer client every 200 ms, separately from the PowerPoint
    /// poll.
    /// </summary>
    private readonly DispatcherTimer _displayTimer;
    private readonly PresenterWindowEventMonitor _windowEventMonitor;
    private readonly TimerViewerClient _timer = new TimerViewerClient(null, 1d);
    private readonly UserSettings _settings;
    private readonly PairingCodeClient _pairingClient = new(null);
    private bool _isPairing;
    /// <summary>
    /// Set only when the server rejects a code as invalid or expired. Any edit to PairingCode
    /// clears it, and ConnectionPreviewText checks it before anything else.
    /// </summary>
    private bool _pairingRejected;
    private string _accessKey = "";
    /// <summary>
    /// Holds the editable Session ID box value. It can differ from _settings.SessionId, the saved
    /// value, until SaveConnection or a pairing succeeds.
    /// </summary>
    private string _sessionId;
    private string _pairingCode = "";
    private string _pairingStatus = "";
    /// <summary>
    /// Latest candidate from a background scan. It is null after PowerPoint closes, after a failed
    /// scan, or when no candidate was found, and auto scaling reads it.
    /// </summary>
    private CandidateBand _candidateBand;
    /// <summary>
    /// Latest result of Inspector.GetPresenterHostState. While it is non-null and manual mode or
    /// editing is on, overlay sizing uses the manual box instead of the candidate band.
    /// </summary>
    private PresenterHostState _presenterHost;
    /// <summary>
    /// Loaded only when the stored Session ID matches the saved settings, or set after a successful
    /// save or redeem. HasSavedConnection depends on it.
    /// </summary>
    private string _savedApiKey;
    private string _saveError = "";
    private bool _powerPointOpen;
    private string _presenterStatus = "Checking PowerPoint…";
    private string _geometryStatus = "Waiting for a PowerPoint Presenter View scan.";
    private string _geometryReport = "No geometry report is available.";
    private string _diagnosticsFeedback = "";
    private bool _showCandidateOverlay;
    /// <summary>
    /// Single-slot gate for geometry scans. Background callers acquire it with Wait(0), and
    /// InspectGeometryAsync releases it in its finally block, so those callers must not release it
    /// themselves.
    /// </summary>
    private readonly SemaphoreSlim _inspectionGate = new(1, 1);
    /// <summary>
    /// Shared by both scan paths through Interlocked.Increment, so each capture gets a distinct,
    /// increasing id.
    /// </summary>
    private long _geometryScanSequence;
    private bool _scaleTimer;
    private bool _showMessages;
    private bool _manualOverlayEnabled;
    private bool _isEditingOverlayPlacement;
    private int _preferredFontSize;
    private string _lastDiagnosticRunId = "";
    private bool _disposed;

    /// <summary>
    /// Every preset falls inside ValidFontSize's 12–320 range.
    /// </summary>
    public IReadOnlyList<int> FontSizePresets { get; } = [48, 64, 80, 96, 112, 128, 144, 176, 208, 240, 280, 320];

    /// <summary>
    /// Reads settings and the credential before wiring the timer client, so the first
    /// UpdateCredentials call already carries the saved session. The direct PollPowerPoint call at
    /// the end fills the status at once instead of after the first 200 ms tick.
    /// </summary>
    public CompanionViewModel()
    {
        _settings = SettingsStore.Load();
        _sessionId = _settings.SessionId;
        _scaleTimer = _settings.ScaleTimer;
        _showMessages = _settings.ShowMessages;
        _manualOverlayEnabled = _settings.ManualOverlayEnabled;
        // A stored size outside 12–320, such as 0 or 400, falls back to 96 pt.
        _preferredFontSize = ValidFontSize(_settings.TimerFontSize) ? _settings.TimerFontSize : 96;
        _timer.Changed += TimerChanged;
        try
        {
            var saved = CredentialStore.Read(ViewerCredentialTarget);
            if (saved is not null)
            {
                // A key stored for a different session (compared case-insensitively) is not
                // loaded. The timer client then starts with no key rather than a mismatched pair.
                if (string.Equals(saved.SessionId, _sessionId, StringComparison.OrdinalIgnoreCase))
                    _savedApiKey = saved.ApiKey;
                else
                    _saveError = "The saved API key belongs to a different Session ID. Enter the matching key and save again.";
            }
        }
        catch (CredentialStore.CredentialException exception)
        {
            _saveError = $"Windows Credential Manager could not be read (error {exception.ErrorCode}). The key was not loaded.";
            AppLog.Write("credential.read.failed", "");
        }
        // The timer client receives null in place of blank session or socket values.
        _timer.UpdateCredentials(SavedSessionId(), _savedApiKey, SavedSocketPath());
        _windowEventMonitor = new PresenterWindowEventMonitor(Dispatcher.CurrentDispatcher, PresenterWindowEventReceived);
        _windowEventMonitor.RefreshPowerPointProcesses();
        _pollTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(200), DispatcherPriority.Background, PollPowerPoint, Dispatcher.CurrentDispatcher);
        _displayTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(200), DispatcherPriority.Background, (_, _) => _timer.RefreshDisplay(false), Dispatcher.CurrentDispatcher);
        _pollTimer.Start();
        _displayTimer.Start();
        PollPowerPoint(this, EventArgs.Empty);
    }

    public event PropertyChangedEventHandler PropertyChanged;

    public string BuildLabel => "Version " + (typeof(CompanionViewModel).Assembly.GetName().Version?.ToString(3) ?? "unknown") + " · Windows development preview";
    public string SessionId { get => _sessionId; set { if (Set(ref _sessionId, value)) OnChanged(nameof(SessionId)); } }
    public string AccessKey { get => _accessKey; set => Set(ref _accessKey, value); }
    /// <summary>
    /// Any edit clears the rejection flag and the status line, so an old "invalid" message
    /// disappears as soon as the user types.
    /// </summary>
    public string PairingCode
    {
        get => _pairingCode;
        set
        {
            if (!Set(ref _pairingCode, value))
                return;
            _pairingRejected = false;
            PairingStatus = "";
            OnChanged(nameof(ConnectionPreviewText));
            OnChanged(nameof(CanPair));
        }
    }
    public string PairingStatus { get => _pairingStatus; private set { if (Set(ref _pairingStatus, value)) OnChanged(nameof(PairingStatusBrush)); } }
    /// <summary>
    /// Only the exact text "Session connected", set after a successful redeem, draws green. Every
    /// other status text uses the error brush.
    /// </summary>
    public Brush PairingStatusBrush => (Brush)Application.Current.FindResource(PairingStatus == "Session connected" ? "TimerGreenBrush" : "ErrorTextBrush");
    public bool IsPairing { get => _isPairing; private set { if (Set(ref _isPairing, value)) { OnChanged(nameof(CanPair)); OnChanged(nameof(CanEditPairingCode)); } } }
    public bool CanPair => !IsPairing && !string.IsNullOrWhiteSpace(PairingCode);
    public bool CanEditPairingCode => !IsPairing;
    public string SaveError { get => _saveError; private set => Set(ref _saveError, value); }
    public string DiagnosticsFeedback { get => _diagnosticsFeedback; private set => Set(ref _diagnosticsFeedback, value); }
    /// <summary>
    /// Each preference setter writes to the shared settings object and saves at once. A failed save
    /// only sets SaveError and keeps the new value in memory.
    /// </summary>
    public bool ScaleTimer { get => _scaleTimer; set { if (Set(ref _scaleTimer, value)) { _settings.ScaleTimer = value; SavePreferences(); OnChanged(nameof(SizingReadout)); OnChanged(nameof(OverlayTimerFontSize)); } } }
    public bool ShowMessages { get => _showMessages; set { if (Set(ref _showMessages, value)) { _settings.ShowMessages = value; SavePreferences(); OnChanged(nameof(OverlayMessage)); OnChanged(nameof(OverlayTimerFontSize)); } } }

    /// <summary>
    /// The sizing getters test this flag together with IsEditingOverlayPlacement, so while editing
    /// they use the manual box even if this flag is off.
    /// </summary>
    public bool ManualOverlayEnabled
    {
        get => _manualOverlayEnabled;
        set
        {
            if (!Set(ref _manualOverlayEnabled, value))
                return;
            _settings.ManualOverlayEnabled = value;
            SavePreferences();
            OnChanged(nameof(OverlayTimerFontSize));
            OnChanged(nameof(OverlayMessageFontSize));
        }
    }

    /// <summary>
    /// True between BeginManualPlacementEdit and EndManualPlacementEdit. While true, the manual box
    /// shows live or sample text even when the timer client would hide the timer.
    /// </summary>
    public bool IsEditingOverlayPlacement
    {
        get => _isEditingOverlayPlacement;
        private set
        {
            if (!Set(ref _isEditingOverlayPlacement, value))
                return;
            OnChanged(nameof(ManualOverlayDisplayText));
            OnChanged(nameof(OverlayTimerFontSize));
            OnChanged(nameof(OverlayMessageFontSize));
        }
    }

    public PresenterHostState CurrentPresenterHost => _presenterHost;
    public bool PresenterViewFocused => _presenterHost?.IsForeground == true;
    /// <summary>
    /// An out-of-range value is replaced rather than rejected; for example, setting 500 stores 96.
    /// </summary>
    public int PreferredFontSize
    {
        get => _preferredFontSize;
        set
        {
            var nextValue = ValidFontSize(value) ? value : 96;
            if (!Set(ref _preferredFontSize, nextValue))
                return;
            _settings.TimerFontSize = nextValue;
            SavePreferences();
            OnChanged(nameof(FontSizeText));
            OnChanged(nameof(SizingReadout));
            OnChanged(nameof(OverlayTimerFontSize));
        }
    }

    /// <summary>
    /// Accepts text such as "96", "96 pt" or "96PT". Text that does not parse, or parses outside
    /// 12–320, leaves the size unchanged.
    /// </summary>
    public string FontSizeText { get => $"{PreferredFontSize} pt"; set { if (TryFontSize(value, out var size)) PreferredFontSize = size; } }
    public string DisplayText => _timer.DisplayText;
    public string ConnectionPreviewText => ResolveConnectionPreviewText(
        HasSavedConnection,
        IsPairing,
        _pairingRejected,
        PairingCode,
        _timer.DisplayText
    );
    /// <summary>
    /// Without saved credentials the overlay shows the sample "12:34", unless the timer already has
    /// non-blank text that does not start with "WAITING". This lets placement be previewed before
    /// pairing.
    /// </summary>
    public string OverlayTimerText => HasSavedConnection
        ? _timer.DisplayText
        : (!string.IsNullOrWhiteSpace(_timer.DisplayText) && !_timer.DisplayText.StartsWith("WAITING", StringComparison.Ordinal)
            ? _timer.DisplayText
            : "12:34");

    /// <summary>
    /// While editing, real timer text appears only with a saved connection, and otherwise the
    /// sample. Outside editing the box is empty whenever the timer client says the timer should not
    /// be displayed.
    /// </summary>
    public string ManualOverlayDisplayText => IsEditingOverlayPlacement
        ? (HasSavedConnection ? _timer.DisplayText : "12:34")
        : (ShouldDisplayTimer ? _timer.DisplayText : "");
    public string ConnectionStatus => _timer.ConnectionStatus;
    /// <summary>
    /// Requires both a loaded key and a saved Session ID; a Session ID that is only typed into the
    /// box does not count.
    /// </summary>
    public bool HasSavedConnection => !string.IsNullOrWhiteSpace(_savedApiKey) && !string.IsNullOrWhiteSpace(_settings.SessionId);
    public string SavedConnectionStatus => string.IsNullOrEmpty(_settings.SocketPath)
        ? "PowerPoint viewer connection saved"
        : "Viewer connection saved";
    public Brush DigitColourBrush => _timer.DigitColourBrush;
    public bool TimerFlashDimmed => _timer.FlashDimmed;
    public bool ShouldDisplayTimer => _timer.ShouldDisplayTimer;
    public string OverlayMessage => ResolveOverlayMessage(ShowMessages, _timer.DisplayMessage);
    public string PresenterStatus { get => _presenterStatus; private set => Set(ref _presenterStatus, value); }
    public string GeometryStatus { get => _geometryStatus; private set => Set(ref _geometryStatus, value); }
    /// <summary>
    /// Returns WPF device-independent units. Sizes are chosen in points, so they are multiplied by
    /// 96/72; for example, 96 pt gives 128 units.
    /// </summary>
    public double OverlayTimerFontSize
    {
        get
        {
            var requested = PreferredFontSize * 96d / 72d;
            var host = _presenterHost;
            if (host is not null && (ManualOverlayEnabled || IsEditingOverlayPlacement))
                return GetManualTextSize(host).Timer;
            // Auto scaling needs a candidate band with a positive DPI. Without one, the requested
            // size is returned unscaled.
            if (!ScaleTimer || _candidateBand is not { Dpi: > 0 } band) return requested;
            // Converts physical band pixels to 96-DPI units. For example, a 600×200 px band at 144
            // DPI becomes 400×133.3.
            var scale = 96.0 / band.Dpi;
            var width = band.Width * scale;
            var height = band.Height * scale;
            // Budgets 84% of the width at about 0.62 em per character. For "12:34" that is 400 ×
            // 0.84 / (5 × 0.62) ≈ 108.4.
            var widthLimit = width * 0.84 / (Math.Max(1, OverlayTimerText.Length) * 0.62);
            // The timer gets 72% of the height when shown alone, or 48% when a message shares the
            // band, divided by a 1.15 line height. For the example, 133.3 × 0.72 / 1.15 ≈ 83.5, so
            // the result is min(128, 108.4, 83.5) = 83.5, and it is never below 16.
            var heightLimit = height * (OverlayMessage.Length == 0 ? 0.72 : 0.48) / 1.15;
            return Math.Max(16, Math.Min(requested, Math.Min(widthLimit, heightLimit)));
        }
    }

    public double OverlayMessageFontSize
    {
        get
        {
            // Outside manual mode the message is 28% of the timer size, clamped to 16–34 pt. For
            // example, 96 pt gives 26.88 pt (about 35.8 units), and 320 pt caps at 34 pt.
            if (_presenterHost is not { } host || (!ManualOverlayEnabled && !IsEditingOverlayPlacement))
                return Math.Clamp(PreferredFontSize * 0.28, 16, 34) * 96d / 72d;
            return GetManualTextSize(host).Message;
        }
    }

    public string SizingReadout
    {
        get
        {
            // Reports which sizing branch OverlayTimerFontSize takes. The 0.75 factor converts its
            // units back to points.
            if (_presenterHost is not { } host || (!ManualOverlayEnabled && !IsEditingOverlayPlacement))
            {
                if (_candidateBand is not { } calibratedBand)
                    return $"Sizing debug · selected {PreferredFontSize} pt · applied not positioned · scaling {(ScaleTimer ? "on" : "off")}";
                return $"Sizing debug · selected {PreferredFontSize} pt · applied {OverlayTimerFontSize * 0.75:0.#} pt · {(ScaleTimer ? "scaling on" : "scaling off")} · candidate at {calibratedBand.Dpi} DPI";
            }
            // The box size is in physical pixels, calculated as the host size times the stored
            // fractions.
            return $"Manual box · {host.Width * _settings.OverlayWidth:0} × {host.Height * _settings.OverlayHeight:0} px · text up to {PreferredFontSize} pt";
        }
    }

    /// <summary>
    /// When this is on, every poll re-raises CurrentCandidateBand, so bound views re-read the
    /// latest band.
    /// </summary>
    public bool ShowCandidateOverlay
    {
        get => _showCandidateOverlay;
        set
        {
            if (Set(ref _showCandidateOverlay, value))
                OnChanged(nameof(ShowCandidateOverlay));
        }
    }

    public CandidateBand CurrentCandidateBand => _candidateBand;
    public bool PowerPointOpen => _powerPointOpen;
    /// <summary>
    /// Each read generates a new random run ID and timestamp, so every Diagnostics notification
    /// produces fresh text.
    /// </summary>
    public string Diagnostics => BuildDiagnostics(Guid.NewGuid().ToString("N"), DateTimeOffset.UtcNow);

    /// <summary>
    /// The checks run in a fixed order: a rejection beats a pairing in progress, and that beats any
    /// saved-connection text. Only when there are neither credentials nor activity does the entered
    /// code choose the prompt.
    /// </summary>
    internal static string ResolveConnectionPreviewText(
        bool hasCredentials,
        bool isPairing,
        bool pairingRejected,
        string pairingCode,
        string displayText)
    {
        if (pairingRejected) return "Invalid pairing code";
        if (isPairing) return "PAIRING…";
        // Timer settings deliberately control the full-screen timer and overlay.
        // They must never look like a connection failure in the main window.
        if (hasCredentials)
            return string.IsNullOrWhiteSpace(displayText) ? "Hidden by timer settings" : displayText;
        return string.IsNullOrWhiteSpace(pairingCode) ? "Please enter pairing code" : "PAIRING CODE ENTERED";
    }

    /// <summary>
    /// A null message becomes empty, so OverlayTimerFontSize can test its Length.
    /// </summary>
    internal static string ResolveOverlayMessage(bool showMessages, string activeMessage)
        => showMessages ? activeMessage ?? "" : "";

    /// <summary>
    /// Turns manual mode on first. Its setter saves preferences, so the enabled flag is written as
    /// soon as editing starts.
    /// </summary>
    public void BeginManualPlacementEdit()
    {
        ManualOverlayEnabled = true;
        IsEditingOverlayPlacement = true;
    }

    public void EndManualPlacementEdit() => IsEditingOverlayPlacement = false;

    /// <summary>
    /// Settings store the box as fractions of the host window, so the box follows Presenter View
    /// when it moves or resizes. For example, a host at Left 100 and Width 1000 with OverlayLeft
    /// 0.8 gives x = 900.
    /// </summary>
    public Rect GetManualOverlayBounds(PresenterHostState host)
        => new(
            host.Left + host.Width * _settings.OverlayLeft,
            host.Top + host.Height * _settings.OverlayTop,
            host.Width * _settings.OverlayWidth,
            host.Height * _settings.OverlayHeight);

    /// <summary>
    /// Converts screen bounds back into fractions of the host. A zero-size host returns with no
    /// change, which avoids dividing by zero.
    /// </summary>
    public void UpdateManualOverlayBounds(PresenterHostState host, Rect bounds, bool persist)
    {
        if (host.Width <= 0 || host.Height <= 0)
            return;
        // The box is at least 7% of the host wide and 5% tall, and the left and top clamps keep it
        // inside the host. For example, host Left 100 and Width 1000 with bounds Left 950 and
        // Width 200 gives width 0.2, and left 0.85 is clamped to 0.8.
        var width = Math.Clamp(bounds.Width / host.Width, 0.07, 1);
        var height = Math.Clamp(bounds.Height / host.Height, 0.05, 1);
        var left = Math.Clamp((bounds.Left - host.Left) / host.Width, 0, 1 - width);
        var top = Math.Clamp((bounds.Top - host.Top) / host.Height, 0, 1 - height);
        _settings.OverlayLeft = left;
        _settings.OverlayTop = top;
        _settings.OverlayWidth = width;
        _settings.OverlayHeight = height;
        // With persist false the fractions change only in memory, and the next SavePreferences
        // call from any preference setter writes them.
        if (persist)
            SavePreferences();
    }

    /// <summary>
    /// Fits the timer and the optional message into the manual box. It measures both at full size
    /// and shrinks them by one shared factor, so their proportions stay the same.
    /// </summary>
    private (double Timer, double Message) GetManualTextSize(PresenterHostState host)
    {
        // This scale converts the pixel box into layout units and also serves as pixelsPerDip when
        // the text is measured.
        var scale = OverlayWindowStyle.PixelsPerUnit(host.Dpi);
        // Leaves 20 units of padding and never goes below 1, so the ratios in the shrink
        // calculation stay positive.
        var layoutWidth = Math.Max(1, host.Width * _settings.OverlayWidth / scale - 20);
        var layoutHeight = Math.Max(1, host.Height * _settings.OverlayHeight / scale - 20);
        // Measures "00:00" when nothing is displayed, so the size stays stable while the timer is
        // hidden.
        var timerText = ManualOverlayDisplayText is { Length: > 0 } display ? display : "00:00";
        var timerFontSize = PreferredFontSize * 96d / 72d;
        var messageFontSize = Math.Clamp(PreferredFontSize * 0.28, 16, 34) * 96d / 72d;
        var mono = new Typeface(new FontFamily("Cascadia Mono"), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);
        var sans = new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
        var timer = new FormattedText(timerText, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, mono, timerFontSize, Brushes.White, scale);
        var message = OverlayMessage;
        var messageHeight = 0d;
        // The message wraps to the box width, up to four lines with an ellipsis, plus 8 units of
        // spacing below the timer.
        if (!string.IsNullOrEmpty(message))
        {
            var formattedMessage = new FormattedText(message, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, sans, messageFontSize, Brushes.White, scale)
            {
                MaxTextWidth = layoutWidth,
                MaxLineCount = 4,
                Trimming = TextTrimming.CharacterEllipsis,
            };
            messageHeight = formattedMessage.Height + 8;
        }
        var requestedHeight = timer.Height + messageHeight;
        // The factor never enlarges text. For example, a 300-unit-wide box with a 400-unit timer
        // gives 0.75, and 160 units of height against 200 required gives 0.8, so both fonts are
        // scaled by 0.75.
        var shrink = Math.Min(1, Math.Min(layoutWidth / Math.Max(1, timer.WidthIncludingTrailingWhitespace), layoutHeight / Math.Max(1, requestedHeight)));
        return (Math.Max(1, timerFontSize * shrink), Math.Max(1, messageFontSize * shrink));
    }

    public void SaveConnection()
    {
        try
        {
            // True when the key box is blank, the Session ID is unchanged, and a socket path from
            // an earlier pairing exists. In that case the pairing metadata is kept and passed on
            // to the timer client.
            var useSavedCredential = string.IsNullOrWhiteSpace(AccessKey)
                && string.Equals(SessionId.Trim(), _settings.SessionId, StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(_settings.SocketPath);
            // A typed key wins. A changed Session ID also uses the typed field, even if it is
            // blank, so the old key is never paired with a new session. Otherwise the saved key is
            // reused.
            var candidateKey = !string.IsNullOrWhiteSpace(AccessKey) || !string.Equals(SessionId.Trim(), _settings.SessionId, StringComparison.OrdinalIgnoreCase)
                ? AccessKey
                : _savedApiKey ?? "";
            var (id, key) = ViewerConfiguration.Validate(SessionId, candidateKey);
            // The credential is written before the settings, so if the write throws, the settings
            // and in-memory state stay untouched.
            CredentialStore.Write(id, key, ViewerCredentialTarget);
            _settings.SessionId = id;
            // A manually entered pair drops any pairing socket path and expiry and resets the
            // client type and role to the powerpoint viewer defaults.
            if (!useSavedCredential) { _settings.SocketPath = ""; _settings.ClientType = "powerpoint"; _settings.Role = "viewer"; _settings.ExpiresAt = null; }
            SettingsStore.Save(_settings);
            SessionId = id;
            AccessKey = "";
            _savedApiKey = key;
            SaveError = "";
            OnChanged(nameof(HasSavedConnection));
            OnChanged(nameof(SavedConnectionStatus));
            AppLog.Write("credential.saved", "");
            _timer.UpdateCredentials(id, key, useSavedCredential ? SavedSocketPath() : null);
        }
        catch (Exception exception) when (exception is InputValidationException or CredentialStore.CredentialException or IOException or UnauthorizedAccessException)
        {
            // Validation messages are shown as they are, storage failures get a generic message,
            // and the log records only the exception type.
            SaveError = exception is InputValidationException
                ? exception.Message
                : "Could not save the connection securely. Check that Windows Credential Manager is available and try again.";
            AppLog.Write("credential.save.failed", exception.GetType().Name);
        }
    }

    public async Task RedeemPairingCodeAsync()
    {
        // Re-entry is ignored while a redemption is in flight.
        if (IsPairing) return;
        var submittedCode = PairingCode;
        // The code is cleared first because the PairingCode setter wipes PairingStatus, so the
        // status set on the next lines survives.
        PairingCode = "";
        IsPairing = true;
        PairingStatus = "Redeeming Viewer pairing code…";
        OnChanged(nameof(ConnectionPreviewText));
        try
        {
            var credential = await _pairingClient.RedeemAsync(submittedCode, default);
            // Preserve the complete viewer tuple. If saving fails after the key
            // has been redeemed, either restore the prior valid pair or, if there
            // is no prior pair, remove the key.
            var previousCredential = CredentialStore.Read(ViewerCredentialTarget);
            // A snapshot of the five settings fields that the catch block restores if storing the
            // new credential fails.
            var previousSettings = (_settings.SessionId, _settings.SocketPath, _settings.ClientType, _settings.Role, _settings.ExpiresAt);
            try
            {
                CredentialStore.Write(credential.SessionId, credential.ApiKey, ViewerCredentialTarget);
                _settings.SessionId = credential.SessionId;
                _settings.SocketPath = credential.SocketPath;
                _settings.ClientType = credential.ClientType;
                _settings.Role = credential.Role;
                _settings.ExpiresAt = credential.ExpiresAt;
                SettingsStore.Save(_settings);
            }
            catch
            {
                if (previousCredential is not null)
                    CredentialStore.Write(previousCredential.SessionId, previousCredential.ApiKey, ViewerCredentialTarget);
                else
                    CredentialStore.Delete(ViewerCredentialTarget);
                (_settings.SessionId, _settings.SocketPath, _settings.ClientType, _settings.Role, _settings.ExpiresAt) = previousSettings;
                // Rethrowing lets the outer catch blocks set the status and log. SessionId,
                // _savedApiKey and the timer credentials are still unchanged, because they are
                // assigned only after this block.
                throw;
            }
            SessionId = credential.SessionId;
            AccessKey = "";
            PairingCode = "";
            _savedApiKey = credential.ApiKey;
            PairingStatus = "Session connected";
            _pairingRejected = false;
            SaveError = "";
            AppLog.Write("pairing.redeemed", "clientType=powerpoint; role=viewer");
            _timer.UpdateCredentials(credential.SessionId, credential.ApiKey, credential.SocketPath);
        }
        catch (PairingRequestException exception)
        {
            PairingStatus = exception.Message;
            // Only this code marks the entry as rejected, which switches the preview to "Invalid
            // pairing code". Other server errors only show their message.
            _pairingRejected = exception.Code == "PAIRING_INVALID_OR_EXPIRED";
            AppLog.Write("pairing.failed", exception.Code);
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException or UnauthorizedAccessException or CredentialStore.CredentialException or JsonException or ArgumentOutOfRangeException)
        {
            PairingStatus = exception is HttpRequestException
                ? "Could not reach CountDown to redeem the code. Check your internet connection and try again."
                : "The viewer credential could not be saved securely. Your existing connection was kept.";
            AppLog.Write("pairing.failed", exception.GetType().Name);
        }
        finally
        {
            // Runs on every outcome, re-enabling pairing and refreshing the connection properties.
            IsPairing = false;
            OnChanged(nameof(ConnectionPreviewText));
            OnChanged(nameof(CanEditPairingCode));
            OnChanged(nameof(HasSavedConnection));
            OnChanged(nameof(SavedConnectionStatus));
        }
    }

    public void ForgetConnection()
    {
        try
        {
            // The credential is deleted first. If that throws, nothing else changes and SaveError
            // reports the failure.
            CredentialStore.Delete(ViewerCredentialTarget);
            _settings.SessionId = "";
            _settings.SocketPath = "";
            _settings.ClientType = "powerpoint";
            _settings.Role = "viewer";
            _settings.ExpiresAt = null;
            SettingsStore.Save(_settings);
            SessionId = "";
            AccessKey = "";
            PairingCode = "";
            _savedApiKey = null;
            PairingStatus = "";
            _pairingRejected = false;
            SaveError = "";
            // Hands the timer client empty credentials, just as Dispose does.
            _timer.UpdateCredentials(null, null, null);
            AppLog.Write("credential.forgotten", "");
            OnChanged(nameof(HasSavedConnection));
            OnChanged(nameof(SavedConnectionStatus));
            OnChanged(nameof(ConnectionPreviewText));
        }
        catch (Exception exception) when (exception is CredentialStore.CredentialException or IOException or UnauthorizedAccessException)
        {
            SaveError = "Could not remove the saved connection from Windows Credential Manager.";
            AppLog.Write("credential.forget.failed", exception.GetType().Name);
        }
    }

    public void CopyDiagnostics()
    {
        // Kept so ShowDiagnosticsCopied can show the first eight characters of the run that was
        // copied.
        _lastDiagnosticRunId = Guid.NewGuid().ToString("N");
        var text = BuildDiagnostics(_lastDiagnosticRunId, DateTimeOffset.UtcNow);
        Clipboard.SetText(text);
    }

    public void ShowDiagnosticsCopied()
        => DiagnosticsFeedback = "Diagnostics copied · run " + _lastDiagnosticRunId[..8];

    public async Task<string> CaptureAccessibilityInventoryAsync()
    {
        // Waits for the gate instead of skipping like the background scans, so it queues behind a
        // scan in progress. It releases the gate itself.
        await _inspectionGate.WaitAsync();
        try
        {
            var scanId = Interlocked.Increment(ref _geometryScanSequence);
            // Do not build this report from PollPowerPoint's cached inspection;
            // it is captured fresh for the current pass.
            var report = await Task.Run(() => Inspector.Capture(_ => { }, scanId, true));
            return report.Text;
        }
        finally
        {
            _inspectionGate.Release();
        }
    }

    public void ShowAccessibilityInventoryCopied()
        => DiagnosticsFeedback = "UI Automation inventory copied. Accessible names may include slide text.";

    // Preview-only evidence for Windows hardware calibration. Kept local and copyable, never uploaded.
    private string BuildDiagnostics(string runId, DateTimeOffset capturedAt)
        // Copied to a user's clipboard and shared for feedback. Do not add
        // credentials, local file paths, machine/user names or raw window titles.
        => $"""
        Countdown Presenter Windows preview
        Application version: {BuildLabel}
        Diagnostic run ID: {runId}
        Captured (UTC): {capturedAt:yyyy-MM-dd'T'HH:mm:ss.fff'Z'}
        Window events: {(_windowEventMonitor.IsAvailable ? "active" : "unavailable; polling fallback active")}
        PowerPoint: {PresenterStatus}
        Manual overlay: enabled={ManualOverlayEnabled}; editing={IsEditingOverlayPlacement}; presenter-focused={PresenterViewFocused}; host={(_presenterHost is { } host ? $"HWND=0x{host.Handle:X} bounds=[{host.Left:0},{host.Top:0},{host.Width:0}x{host.Height:0}] dpi={host.Dpi}" : "not-found")}
        Timer connection: {ConnectionStatus}
        Geometry: {GeometryStatus}
        {_geometryReport}
        """;

    private void PresenterWindowEventReceived(long windowHandle, uint eventType)
    {
        // Events that arrive after Dispose are ignored.
        if (_disposed)
            return;

        AppLog.Write("presenter.window.event", $"hwnd=0x{windowHandle:X}; event=0x{eventType:X}");
        UpdatePresenterHostState();
        // Wait(0) takes the gate only if no scan holds it, and InspectGeometryAsync releases it
        // later. The task is discarded because that method handles its own errors.
        if (_inspectionGate.Wait(0))
            _ = InspectGeometryAsync();
    }

    private void PollPowerPoint(object sender, EventArgs args)
    {
        bool open;
        try
        {
            // Only the count is needed, so each Process object is disposed at once. Any failure is
            // treated as PowerPoint being closed.
            var processes = Process.GetProcessesByName("POWERPNT");
            open = processes.Length > 0;
            foreach (var process in processes)
                process.Dispose();
        }
        catch
        {
            open = false;
        }
        // Status, log and notifications change only on open/closed transitions, not on every tick.
        if (_powerPointOpen != open)
        {
            _powerPointOpen = open;
            PresenterStatus = open ? "PowerPoint is open · checking Presenter View" : "PowerPoint is not open";
            AppLog.Write(open ? "powerpoint.detected" : "powerpoint.closed", "");
            OnChanged(nameof(PowerPointOpen));
            OnChanged(nameof(Diagnostics));
        }

        // Cheap polling still catches activation changes that user32 observation
        // can miss, especially while PowerPoint occupies a separate display.
        _windowEventMonitor.RefreshPowerPointProcesses();
        // Runs after _powerPointOpen is updated, so closing PowerPoint clears the host on the same
        // tick.
        UpdatePresenterHostState();

        // While PowerPoint is closed, the candidate, host and geometry report are reset on every
        // tick.
        if (!open)
        {
            _candidateBand = null;
            _presenterHost = null;
            GeometryStatus = "Waiting for PowerPoint.";
            _geometryReport = GeometryStatus;
            PresenterStatus = "PowerPoint is not open";
            OnChanged(nameof(CurrentCandidateBand));
            OnChanged(nameof(Diagnostics));
        }
        // Same non-blocking gate pattern as the window-event path; a tick that finds a scan
        // running skips scanning.
        if (open && _inspectionGate.Wait(0))
            _ = InspectGeometryAsync();
        if (ShowCandidateOverlay)
            OnChanged(nameof(CurrentCandidateBand));
    }

    /// <summary>
    /// Precondition: the caller already holds _inspectionGate, and the finally block releases it on
    /// every path.
    /// </summary>
    private async Task InspectGeometryAsync()
    {
        var scanId = Interlocked.Increment(ref _geometryScanSequence);
        try
        {
            // The capture runs on the thread pool, and the code after the await resumes on the
            // calling dispatcher context.
            var report = await Task.Run(() => Inspector.Capture(_ => { }, scanId, false));
            // After Dispose, the method returns without touching any state; the finally block
            // still releases the gate.
            if (_disposed)
                return;
            _candidateBand = report.CandidateBand;
            _geometryReport = report.Text;
            // Detects "no visible window" by searching for this exact phrase in the report text.
            var foundNoWindow = report.Text.Contains("visible and not minimized: 0", StringComparison.Ordinal);
            // Precedence runs in this order: timeout, found candidate, no visible window,
            // Presenter View detected but not measured, then closed or ambiguous.
            GeometryStatus = report.TimedOut
                ? "UI Automation scan timed out; no candidate is being shown."
                : report.CandidateBand is { } band
                    ? $"Timer-band candidate: [{band.Left:0}, {band.Top:0}, {band.Width:0}×{band.Height:0}] physical px · {band.Dpi} DPI · source {band.Source} · HWND 0x{band.HostWindowHandle:X}."
                    : foundNoWindow
                        ? "PowerPoint is running · no visible PowerPoint window was found. Open Presenter View to measure its panes."
                        : report.PresenterViewWindowDetected
                            ? "Presenter View is open · waiting for PowerPoint to expose pane measurements; retrying automatically."
                            : !_powerPointOpen ? "PowerPoint is no longer running." : "PowerPoint is open · no unambiguous Presenter View candidate found.";
            // Host focus state, when known, takes precedence over the scan result.
            PresenterStatus = !_powerPointOpen
                ? "PowerPoint is not open"
                : _presenterHost is { IsForeground: true }
                ? "Presenter View is in focus"
                : _presenterHost is not null
                ? "Presenter View found · waiting for it to be in focus"
                : report.CandidateBand is not null
                ? "Presenter View candidate found · tracking diagnostic bounds"
                : foundNoWindow
                    ? "PowerPoint is open · no visible PowerPoint window"
                    : report.PresenterViewWindowDetected
                        ? "Presenter View detected · waiting for pane measurements"
                        : "PowerPoint is open · waiting for Presenter View";
            AppLog.Write(report.CandidateBand is null ? "geometry.candidate.missing" : "geometry.candidate.found", report.LogDetails);
            OnChanged(nameof(CurrentCandidateBand));
            OnChanged(nameof(GeometryStatus));
            OnChanged(nameof(PresenterStatus));
            OnChanged(nameof(SizingReadout));
            OnChanged(nameof(OverlayTimerFontSize));
            OnChanged(nameof(OverlayMessageFontSize));
            OnChanged(nameof(ManualOverlayDisplayText));
            OnChanged(nameof(Diagnostics));
        }
        catch (Exception exception)
        {
            // Any failure drops the candidate, so auto scaling falls back to the requested size.
            // The log records only the scan id, the exception type and the HRESULT.
            GeometryStatus = "UI Automation inspection failed (" + exception.GetType().Name + "); no geometry will be used.";
            PresenterStatus = "PowerPoint is open · UI Automation inspection failed";
            _candidateBand = null;
            _geometryReport = GeometryStatus;
            AppLog.Write("geometry.inspection.failed", $"scan={scanId}; type={exception.GetType().Name}; HRESULT=0x{exception.HResult:X8}");
            OnChanged(nameof(CurrentCandidateBand));
            OnChanged(nameof(OverlayTimerFontSize));
            OnChanged(nameof(OverlayMessageFontSize));
            OnChanged(nameof(ManualOverlayDisplayText));
            OnChanged(nameof(GeometryStatus));
            OnChanged(nameof(PresenterStatus));
            OnChanged(nameof(Diagnostics));
        }
        finally
        {
            _inspectionGate.Release();
        }
    }
    /// <summary>
    /// Both helpers turn blank settings into null for the timer client.
    /// </summary>
    private string SavedSessionId() => string.IsNullOrWhiteSpace(_settings.SessionId) ? null : _settings.SessionId;
    private string SavedSocketPath() => string.IsNullOrWhiteSpace(_settings.SocketPath) ? null : _settings.SocketPath;

    private void UpdatePresenterHostState()
    {
        // Queries the host only while PowerPoint is open. Default equality lets an unchanged
        // result skip all notifications.
        var host = _powerPointOpen ? Inspector.GetPresenterHostState() : null;
        if (EqualityComparer<PresenterHostState>.Default.Equals(_presenterHost, host))
            return;

        _presenterHost = host;
        OnChanged(nameof(CurrentPresenterHost));
        OnChanged(nameof(PresenterViewFocused));
        OnChanged(nameof(OverlayTimerFontSize));
        OnChanged(nameof(OverlayMessageFontSize));
        OnChanged(nameof(SizingReadout));
        OnChanged(nameof(Diagnostics));

        // Sets the status only while PowerPoint is open and not disposed; PollPowerPoint sets the
        // closed status.
        if (!_disposed && _powerPointOpen)
        {
            PresenterStatus = host is null
                ? "PowerPoint is open · waiting for Presenter View"
                : host.IsForeground
                    ? "Presenter View is in focus"
                    : "Presenter View found · waiting for it to be in focus";
        }
    }
    /// <summary>
    /// One timer event refreshes every property derived from the timer output, including the font
    /// sizes, which depend on the text length and the message.
    /// </summary>
    private void TimerChanged(object sender, EventArgs args)
    {
        OnChanged(nameof(DisplayText));
        OnChanged(nameof(ConnectionPreviewText));
        OnChanged(nameof(OverlayTimerText));
        OnChanged(nameof(ManualOverlayDisplayText));
        OnChanged(nameof(ConnectionStatus));
        OnChanged(nameof(DigitColourBrush));
        OnChanged(nameof(TimerFlashDimmed));
        OnChanged(nameof(ShouldDisplayTimer));
        OnChanged(nameof(OverlayMessage));
        OnChanged(nameof(OverlayTimerFontSize));
        OnChanged(nameof(OverlayMessageFontSize));
        OnChanged(nameof(SizingReadout));
        OnChanged(nameof(Diagnostics));
    }
    private void SavePreferences()
    {
        // Only I/O and access failures are caught; other exceptions propagate to the caller of the
        // setter.
        try { SettingsStore.Save(_settings); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            SaveError = "Could not save preferences in your Windows profile.";
            AppLog.Write("settings.save.failed", exception.GetType().Name);
        }
    }
    private static bool ValidFontSize(int value) => value is >= 12 and <= 320;
    private static bool TryFontSize(string text, out int size)
        => int.TryParse(text.Replace("pt", "", StringComparison.OrdinalIgnoreCase).Trim(), out size) && ValidFontSize(size);
    /// <summary>
    /// Raises a notification for the calling property only on a real change. Callers use the
    /// returned bool to notify dependent properties.
    /// </summary>
    private bool Set<T>(ref T field, T value, [CallerMemberName] string property = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value; OnChanged(property); return true;
    }
    private void OnChanged(string property) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
    /// <summary>
    /// Repeated calls do nothing. Setting _disposed first stops later window events and finished
    /// scans from updating state.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        _pollTimer.Stop();
        _displayTimer.Stop();
        _windowEventMonitor.Dispose();
        _timer.Changed -= TimerChanged;
        _timer.UpdateCredentials(null, null, null);
    }
}
