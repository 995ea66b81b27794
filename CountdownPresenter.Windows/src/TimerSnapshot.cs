/*
 * Decodes one JSON preview message into an immutable timer snapshot, or null if the message is
 * rejected. Decode first checks the header fields and the nested timer object, then fills optional
 * settings with defaults. Small helpers read each property kind and treat a wrong JSON kind the
 * same as a missing property.
 */
using System.Globalization;
using System.Text.Json;

namespace CountdownPresenter.Windows;

internal sealed record TimerSnapshot(
    string SessionId,
    ulong Revision,
    ulong SampleSequence,
    string Mode,
    string RunState,
    double ValueAtSampleMs,
    double SampledAtUtcMs,
    bool Enabled,
    bool ClockDisplay,
    bool CountPastZero,
    bool Flash,
    bool FlashAtZero,
    string TimeZone,
    double ClockOffsetMs,
    double? AmberAtMs,
    double? RedAtMs,
    DigitTone? ForcedColour,
    DigitTone? DigitColour,
    TimerTextColours TextColours,
    string Message)
{
    /// <summary>
    /// Returns null unless schemaVersion is exactly "preview-1", sessionId matches the expected id
    /// ignoring case, and revision, sampleSequence, both sample numbers, timer, mode and runState
    /// are all valid. The || chain stops at the first failure.
    /// </summary>
    public static TimerSnapshot? Decode(JsonElement value, string expectedSessionId)
    {
        if (!String(value, "schemaVersion", out var schema) || schema != "preview-1" ||
            !String(value, "sessionId", out var sessionId) ||
            !string.Equals(sessionId, expectedSessionId, StringComparison.OrdinalIgnoreCase) ||
            !Unsigned(value, "revision", out var revision) ||
            !Unsigned(value, "sampleSequence", out var sequence) ||
            !Number(value, "valueAtSampleMs", out var sampleValue) ||
            !Number(value, "sampledAtUtcMs", out var sampledAt) ||
            !value.TryGetProperty("timer", out var timer) || timer.ValueKind != JsonValueKind.Object ||
            !String(timer, "mode", out var mode) ||
            !String(timer, "runState", out var runState))
        {
            return null;
        }

        // Optional settings fall back to defaults: enabled is true, the other flags are false, the
        // time zone is "UTC", the offset is 0, and the message is empty. digitColour is read from
        // the top-level object, while forcedColour comes from the timer object.
        return new TimerSnapshot(
            sessionId,
            revision,
            sequence,
            mode,
            runState,
            sampleValue,
            sampledAt,
            Boolean(timer, "enabled", true),
            Boolean(timer, "clockDisplay", false),
            Boolean(timer, "countPastZero", false),
            Boolean(timer, "flash", false),
            Boolean(timer, "flashAtZero", false),
            Text(timer, "timeZone") ?? "UTC",
            Number(timer, "clockOffsetMs", out var offset) ? offset : 0,
            Number(timer, "amberAtMs", out var amber) ? amber : null,
            Number(timer, "redAtMs", out var red) ? red : null,
            Tone(Text(timer, "forcedColour")),
            Tone(Text(value, "digitColour")),
            TimerTextColours.Decode(timer),
            Text(timer, "message") ?? "");
    }

    private static string? Text(JsonElement value, string property)
    {
        return value.TryGetProperty(property, out var element) &&
            element.ValueKind == JsonValueKind.String
            ? element.GetString()
            : null;
    }

    private static bool String(JsonElement value, string property, out string result)
    {
        // A missing, non-string or empty value all give "" and false, so an empty required string
        // counts as absent.
        result = Text(value, property) ?? "";
        return result.Length > 0;
    }

    private static bool Unsigned(JsonElement value, string property, out ulong result)
    {
        result = 0;
        if (!value.TryGetProperty(property, out var element)) return false;
        // Accepts a JSON integer or a string of plain digits. NumberStyles.None means "42" parses,
        // but " 42", "+42" and "4.2" fail.
        return element.ValueKind == JsonValueKind.String
            ? ulong.TryParse(
                element.GetString(),
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out result)
            : element.ValueKind == JsonValueKind.Number && element.TryGetUInt64(out result);
    }

    private static bool Number(JsonElement value, string property, out double result)
    {
        result = 0;
        // The value must be a JSON number and must also pass double.IsFinite before it is
        // accepted.
        return value.TryGetProperty(property, out var element) &&
            element.ValueKind == JsonValueKind.Number &&
            element.TryGetDouble(out result) &&
            double.IsFinite(result);
    }

    private static bool Boolean(JsonElement value, string property, bool fallback)
    {
        // A property that is missing or not true/false, such as "yes" or 1, yields the fallback.
        if (!value.TryGetProperty(property, out var element)) return fallback;
        return element.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? element.GetBoolean()
            : fallback;
    }

    private static DigitTone? Tone(string? value)
    {
        // Matching ignores case, so "RED" maps to Red. A null or unknown name gives null.
        return value?.ToLowerInvariant() switch
        {
            "green" => DigitTone.Green,
            "amber" => DigitTone.Amber,
            "red" => DigitTone.Red,
            _ => null,
        };
    }
}
