/*
 * Holds the three digit colours a timer can show and decodes them from a timer JSON object,
 * checking each colour on its own so that one bad entry doesn't discard the others.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace CountdownPresenter.Windows;

internal enum DigitTone
{
    Green,
    Amber,
    Red,
}

/// <summary>
/// The timer's digit colour for each tone as #RRGGBB, from the timer's "textColours" object; an
/// absent or malformed colour keeps its default.
/// </summary>
internal sealed record TimerTextColours(string Green, string Amber, string Red)
{
    public static readonly TimerTextColours Default = new("#3DDC84", "#FFB020", "#FF4D4F");

    public static TimerTextColours Decode(JsonElement timer)
    {
        if (!timer.TryGetProperty("textColours", out var colours) || colours.ValueKind != JsonValueKind.Object)
            return Default;
        return new TimerTextColours(
            Colour(colours, "green") ?? Default.Green,
            Colour(colours, "amber") ?? Default.Amber,
            Colour(colours, "red") ?? Default.Red);
    }

    /// <summary>
    /// Any tone not listed, including an out-of-range cast value, maps to Green.
    /// </summary>
    public string For(DigitTone tone) => tone switch
    {
        DigitTone.Amber => Amber,
        DigitTone.Red => Red,
        _ => Green,
    };

    /// <summary>
    /// Only # followed by exactly six hex digits passes. The case is kept as sent, so #3ddc84 comes
    /// back in lower case, while #FFF falls back to the default.
    /// </summary>
    private static string? Colour(JsonElement colours, string property) =>
        colours.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.String &&
        Regex.IsMatch(value.GetString()!, "^#[0-9A-Fa-f]{6}$")
            ? value.GetString()
            : null;
}
