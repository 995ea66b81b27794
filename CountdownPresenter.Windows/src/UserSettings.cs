namespace CountdownPresenter.Windows;

/// <summary>
/// The user's preferences and the saved viewer tuple (the key itself lives in Windows Credential
/// Manager). Overlay bounds are fractions of the Presenter View host; the default box sits lower
/// left, under the active slide, where Presenter View leaves room for a timer.
/// </summary>
internal sealed class UserSettings
{
    public string SessionId { get; set; } = "";
    public string SocketPath { get; set; } = "";
    public string ClientType { get; set; } = "powerpoint";
    public string Role { get; set; } = "viewer";
    public DateTimeOffset? ExpiresAt { get; set; }
    public bool ScaleTimer { get; set; }
    public bool ShowMessages { get; set; }
    public bool ManualOverlayEnabled { get; set; }
    public int TimerFontSize { get; set; } = 96;
    public double OverlayLeft { get; set; } = 0.02;
    public double OverlayTop { get; set; } = 0.66;
    public double OverlayWidth { get; set; } = 0.36;
    public double OverlayHeight { get; set; } = 0.18;
}
