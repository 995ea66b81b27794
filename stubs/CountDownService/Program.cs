// Stand-in for the CountDown service, which can't be had here. It serves one session, given on
// its command line, to the companion app's two clients; it is not the real service.
//
// Wire contract (what the app's PairingCodeClient and TimerViewerClient follow):
//
// POST /api/viewer/pairing/redeem   body {"code": "…"}
//   200 {"sessionId", "apiKey", "socketPath", "clientType": "powerpoint", "role": "viewer",
//        "expiresAt": ISO 8601 time}
//   4xx {"code": "PAIRING_INVALID_OR_EXPIRED", "message": "…"} for an unknown, used or expired code
//
// GET {socketPath} (default /api/viewer/socket)?sessionId=…   header Authorization: Bearer {apiKey}
//   401 before the upgrade for a wrong session or key; else a WebSocket whose text frames are each
//   one timer message, sent on connect and then every second:
//   {"schemaVersion": "preview-1", "sessionId", "revision", "sampleSequence",
//    "valueAtSampleMs" (the timer's value at sampledAtUtcMs), "sampledAtUtcMs" (Unix ms),
//    "digitColour": "green" | "amber" | "red",
//    "timer": {"mode": "countdown" | "countup", "runState": "running" | "paused" | "stopped",
//              "enabled", "clockDisplay", "countPastZero", "flash", "flashAtZero" (booleans),
//              "timeZone" (IANA or Windows id), "clockOffsetMs", "amberAtMs", "redAtMs",
//              "forcedColour" (optional tone), "message",
//              "textColours": {"green", "amber", "red"} (#RRGGBB)}}
//
// Start: dotnet run --project stubs/CountDownService -- --urls http://127.0.0.1:5080
//   --SessionId demo-session --ApiKey demo-key --PairingCode 123456 --Seconds 300
//   --AmberSeconds 120 --RedSeconds 30 --Message "Wrap up"
// The countdown runs on this process's clock from its start; the pairing code is good once, for
// PairingMinutes after the start.
using System.Net.WebSockets;
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
var settings = app.Configuration;
var sessionId = settings["SessionId"] ?? "demo-session";
var apiKey = settings["ApiKey"] ?? "demo-key";
var pairingCode = settings["PairingCode"] ?? "123456";
var lengthMs = settings.GetValue("Seconds", 300) * 1000.0;
var amberAtMs = settings.GetValue("AmberSeconds", 120) * 1000.0;
var redAtMs = settings.GetValue("RedSeconds", 30) * 1000.0;
var message = settings["Message"] ?? "";
var startedAt = DateTimeOffset.UtcNow;
var pairingExpiresAt = startedAt.AddMinutes(settings.GetValue("PairingMinutes", 10));
const string SocketPath = "/api/viewer/socket";
var pairingUsed = 0;
long sequence = 0;

app.UseWebSockets();

app.MapPost("/api/viewer/pairing/redeem", (RedeemRequest request) =>
{
    var good = request.Code?.Trim() == pairingCode && DateTimeOffset.UtcNow < pairingExpiresAt &&
               Interlocked.Exchange(ref pairingUsed, 1) == 0;
    return good
        ? Results.Ok(new
        {
            sessionId,
            apiKey,
            socketPath = SocketPath,
            clientType = "powerpoint",
            role = "viewer",
            expiresAt = DateTimeOffset.UtcNow.AddHours(12),
        })
        : Results.Json(new { code = "PAIRING_INVALID_OR_EXPIRED", message = "This pairing code is invalid or has expired." },
            statusCode: StatusCodes.Status400BadRequest);
});

app.Map(SocketPath, async (HttpContext context) =>
{
    if (!string.Equals(context.Request.Query["sessionId"], sessionId, StringComparison.OrdinalIgnoreCase) ||
        context.Request.Headers.Authorization.ToString() != "Bearer " + apiKey)
    {
        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        return;
    }
    if (!context.WebSockets.IsWebSocketRequest)
    {
        context.Response.StatusCode = StatusCodes.Status400BadRequest;
        return;
    }
    using var socket = await context.WebSockets.AcceptWebSocketAsync();
    var closed = socket.ReceiveAsync(new byte[256], context.RequestAborted);
    while (socket.State == WebSocketState.Open && !closed.IsCompleted)
    {
        var now = DateTimeOffset.UtcNow;
        var value = lengthMs - (now - startedAt).TotalMilliseconds;
        var frame = JsonSerializer.SerializeToUtf8Bytes(new
        {
            schemaVersion = "preview-1",
            sessionId,
            revision = 1,
            sampleSequence = Interlocked.Increment(ref sequence),
            valueAtSampleMs = value,
            sampledAtUtcMs = now.ToUnixTimeMilliseconds(),
            digitColour = value <= redAtMs ? "red" : value <= amberAtMs ? "amber" : "green",
            timer = new
            {
                mode = "countdown",
                runState = "running",
                enabled = true,
                clockDisplay = false,
                countPastZero = true,
                flash = false,
                flashAtZero = true,
                timeZone = "UTC",
                clockOffsetMs = 0,
                amberAtMs,
                redAtMs,
                message,
                textColours = new { green = "#3DDC84", amber = "#FFB020", red = "#FF4D4F" },
            },
        });
        await socket.SendAsync(frame, WebSocketMessageType.Text, true, context.RequestAborted);
        await Task.WhenAny(closed, Task.Delay(1000, context.RequestAborted));
    }
});

app.Run();

internal sealed record RedeemRequest(string? Code);
