/*
 * Tests timer message decoding, the timer viewer client's display and status text, and the
 * redemption of pairing codes. Message builds a JSON timer message from named defaults so that
 * each case changes one field. Decode parses a message against an expected Session ID, and Showing
 * feeds decoded messages into a TimerViewerClient pointed at NoService. The feed and pairing tests
 * run against a CountDownStandIn instance and poll with Programs.WaitFor, because its messages
 * arrive asynchronously.
 */
using System.Text.Json;
using CountdownPresenter.Windows;

namespace CountdownPresenter.Tests;

public sealed class CountDownClientTests
{
    // Nothing listens on the discard port, so a client given credentials here never gets a message.
    private static readonly Uri NoService = new("http://127.0.0.1:9/");

    /// <summary>
    /// digitColour is amber at the root and red inside the timer, so the decode test can tell which
    /// one is read. sampledAtUtcMs is now minus sampledAgoMs, which places the sample in the past.
    /// revision is serialized, so a string argument becomes a JSON string and true becomes a JSON
    /// boolean.
    /// </summary>
    private static string Message(
        string sessionId = "s1",
        string schema = "preview-1",
        object revision = null,
        ulong sequence = 1,
        string value = "65000",
        double sampledAgoMs = 0,
        string mode = "countdown",
        string runState = "running",
        bool enabled = true,
        bool countPastZero = false) =>
        $$"""
        {"schemaVersion": "{{schema}}", "sessionId": "{{sessionId}}", "revision": {{JsonSerializer.Serialize(revision ?? 1)}},
         "sampleSequence": {{sequence}}, "valueAtSampleMs": {{value}},
         "sampledAtUtcMs": {{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - sampledAgoMs}}, "digitColour": "amber",
         "timer": {"mode": "{{mode}}", "runState": "{{runState}}", "enabled": {{(enabled ? "true" : "false")}},
                   "countPastZero": {{(countPastZero ? "true" : "false")}}, "message": "Wrap up", "digitColour": "red" } }
        """;

    /// <summary>
    /// The default expected Session ID is S1 while messages carry s1, so a good message decoding at
    /// all shows that the Session ID match ignores case.
    /// </summary>
    private static TimerSnapshot Decode(string json, string expectedSessionId = "S1")
    {
        using var document = JsonDocument.Parse(json);
        return TimerSnapshot.Decode(document.RootElement, expectedSessionId);
    }

    [Fact]
    public void DecodeReadsAGoodMessageWithDigitColourFromTheRoot()
    {
        // Revision 42 arrives as a JSON string and still decodes to the number 42.
        var snapshot = Decode(Message(revision: "42"));
        Assert.NotNull(snapshot);
        Assert.Equal("s1", snapshot.SessionId);
        Assert.Equal(42UL, snapshot.Revision);
        Assert.Equal(65000, snapshot.ValueAtSampleMs);
        Assert.Equal(DigitTone.Amber, snapshot.DigitColour);
        Assert.Equal("Wrap up", snapshot.Message);
        // An optional number set to null falls back to its default.
        Assert.Null(Decode(Message().Replace("\"message\"", "\"amberAtMs\": null, \"message\"")).AmberAtMs);
    }

    [Fact]
    public void DecodeRefusesMalformedMessages()
    {
        // Each case breaks one field: an unknown schema, another session, an empty mode, a value
        // that overflows a double, a signed or boolean revision and a null value all decode to
        // null.
        Assert.Null(Decode(Message(schema: "preview-2")));
        Assert.Null(Decode(Message(sessionId: "other")));
        Assert.Null(Decode(Message(mode: "")));
        Assert.Null(Decode(Message(value: "1e400")));
        Assert.Null(Decode(Message(revision: "+42")));
        Assert.Null(Decode(Message(revision: true)));
        Assert.Null(Decode(Message(value: "null")));
    }

    private static TimerViewerClient Showing(params string[] messages)
    {
        var client = new TimerViewerClient(NoService, 1d);
        client.UpdateCredentials("s1", "k1", null);
        // Messages are accepted in the order given, which the late-sample case relies on.
        foreach (var message in messages) client.Accept(Decode(message), CancellationToken.None);
        client.RefreshDisplay(true);
        return client;
    }

    [Fact]
    public void TimerClientShowsWhatTheMessagesSay()
    {
        // A running countdown goes down and a count-up goes up from their sample.
        Assert.Equal("00:55", Showing(Message(sampledAgoMs: 10000)).DisplayText);
        // The sample is 65000 ms taken 10000 ms ago, so the countdown shows 55 s and the count-up
        // shows 75 s.
        Assert.Equal("01:15", Showing(Message(mode: "countup", sampledAgoMs: 10000)).DisplayText);
        // -61000 ms shows as -01:01 only when countPastZero is set; otherwise the display stops at
        // 00:00.
        Assert.Equal("-01:01", Showing(Message(value: "-61000", countPastZero: true)).DisplayText);
        Assert.Equal("00:00", Showing(Message(value: "-61000")).DisplayText);
        // Paused holds its value however long ago it was sampled; from an hour it shows hours.
        Assert.Equal("1:02:05", Showing(Message(value: "3725000", runState: "paused", sampledAgoMs: 10000)).DisplayText);
        var hidden = Showing(Message(enabled: false));
        Assert.Equal("", hidden.DisplayText);
        Assert.False(hidden.ShouldDisplayTimer);
        // An older sample arriving late is ignored.
        Assert.Equal("01:05", Showing(Message(sequence: 5), Message(sequence: 4, value: "10000")).DisplayText);
    }

    [Fact]
    public void TimerClientWaitsForAMessageAndShowsNothingWithoutCredentials()
    {
        // With credentials but no message, the client shows a WAITING text and keeps the timer
        // hidden.
        var client = Showing();
        Assert.StartsWith("WAITING", client.DisplayText);
        Assert.False(client.ShouldDisplayTimer);
        // Clearing all credentials drops the waiting text and sets the status to Not connected.
        client.UpdateCredentials(null, null, null);
        client.RefreshDisplay(false);
        Assert.Equal("", client.DisplayText);
        Assert.Equal("Not connected", client.ConnectionStatus);
    }

    [Fact]
    public void TimerClientFollowsTheStandInFeed()
    {
        using var service = new CountDownStandIn();
        var client = new TimerViewerClient(service.Address, 1d);
        var changes = 0;
        client.Changed += (_, _) => changes++;
        client.UpdateCredentials(CountDownStandIn.SessionId, CountDownStandIn.ApiKey, "/api/viewer/socket");
        // Polls until a message makes the timer visible. The pattern accepts any 04 or 05 minute
        // with valid seconds, so the check does not depend on exact timing.
        Programs.WaitFor(() => { client.RefreshDisplay(false); return client.ShouldDisplayTimer ? client.DisplayText : null; }, "a timer message");
        Assert.Equal("Connected", client.ConnectionStatus);
        Assert.Matches("^0[45]:[0-5][0-9]$", client.DisplayText);
        Assert.True(changes > 0);

        // A wrong key on the same session must end in Key refused and bring the display back to
        // waiting.
        client.UpdateCredentials(CountDownStandIn.SessionId, "wrong-key", null);
        Programs.WaitFor(() => { client.RefreshDisplay(false); return client.ConnectionStatus == "Key refused" ? "" : null; }, "the refusal");
        Assert.StartsWith("WAITING", client.DisplayText);
    }

    [Fact]
    public async Task PairingRedeemsOnceThenIsRefused()
    {
        using var service = new CountDownStandIn();
        var client = new PairingCodeClient(service.Address);
        // RedeemAsync trims the spaces around the code before posting it.
        var credential = await client.RedeemAsync(" " + CountDownStandIn.PairingCode + " ", CancellationToken.None);
        Assert.Equal((CountDownStandIn.SessionId, CountDownStandIn.ApiKey, "/api/viewer/socket", "powerpoint", "viewer"),
            (credential.SessionId, credential.ApiKey, credential.SocketPath, credential.ClientType, credential.Role));
        Assert.True(credential.ExpiresAt > DateTimeOffset.UtcNow);

        // Redeeming the same code again is refused, so a code works only once.
        var refusal = await Assert.ThrowsAsync<PairingRequestException>(() => client.RedeemAsync(CountDownStandIn.PairingCode, CancellationToken.None));
        Assert.Equal("PAIRING_INVALID_OR_EXPIRED", refusal.Code);
        // NoService has no listener, so the failed connection surfaces as HttpRequestException.
        await Assert.ThrowsAsync<HttpRequestException>(() => new PairingCodeClient(NoService).RedeemAsync("1", CancellationToken.None));
    }
}
