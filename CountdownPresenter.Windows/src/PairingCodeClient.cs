/*
 * Turns a viewer pairing code into a ViewerCredential by posting the code to the CountDown service
 * and parsing the JSON answer. ServiceAddress picks the base URI, and PairingCodeClient posts to a
 * path relative to it through one shared HttpClient. Each kind of failure maps to its own
 * exception type, so callers can tell them apart. The Text helper treats a missing, non-string or
 * empty property alike, and that decides both which fields are required and when defaults apply.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace CountdownPresenter.Windows;

/// <summary>
/// The CountDown service's address: the COUNTDOWN_SERVICE_URL environment variable, else
/// http://localhost:5080/. A client given no address uses this one.
/// </summary>
internal static class ServiceAddress
{
    public static Uri Resolve(Uri serviceUri) =>
        serviceUri ?? new Uri(Environment.GetEnvironmentVariable("COUNTDOWN_SERVICE_URL") is { Length: > 0 } url
            ? url
            : "http://localhost:5080/");
}

internal sealed record ViewerCredential(
    string SessionId,
    string ApiKey,
    string SocketPath,
    string ClientType,
    string Role,
    DateTimeOffset? ExpiresAt);

/// <summary>
/// A refusal from the service: Code is the service's error code, Message is for the user.
/// </summary>
internal sealed class PairingRequestException(string code, string message) : Exception(message)
{
    public string Code { get; } = code;
}

/// <summary>
/// Redeems a viewer pairing code for a viewer credential (the wire contract is at the top of
/// stubs/CountDownService/Program.cs).
/// </summary>
internal sealed class PairingCodeClient(Uri serviceUri)
{
    /// <summary>
    /// Every instance shares this one client, so its 20-second timeout applies to every redemption.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private readonly Uri _service = ServiceAddress.Resolve(serviceUri);

    /// <summary>
    /// No connection gives HttpRequestException, a refusal PairingRequestException and a
    /// malformed answer JsonException.
    /// </summary>
    public async Task<ViewerCredential> RedeemAsync(string code, CancellationToken cancellationToken)
    {
        HttpResponseMessage response;
        try
        {
            response = await Http.PostAsJsonAsync(new Uri(_service, "api/viewer/pairing/redeem"), new { code = code.Trim() }, cancellationToken);
        }
        catch (TaskCanceledException exception) when (!cancellationToken.IsCancellationRequested)
        {
            // HttpClient reports its own timeout as TaskCanceledException. When the caller's token
            // was not cancelled, that means a timeout, so it is rethrown as HttpRequestException
            // and callers see it the same way as no connection. A real cancellation passes through
            // unchanged.
            throw new HttpRequestException("CountDown did not answer in time.", exception);
        }
        using (response)
        {
            // The body is read before the status check so that a refusal's JSON error code can be
            // parsed.
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                var errorCode = "";
                try
                {
                    using var error = JsonDocument.Parse(body);
                    errorCode = Text(error.RootElement, "code") ?? "";
                }
                catch (JsonException)
                {
                }
                // A non-JSON or code-less error body leaves errorCode empty, and the exception
                // code becomes the status, such as HTTP_503. Only PAIRING_INVALID_OR_EXPIRED gets
                // the invalid-code message for the user.
                throw new PairingRequestException(
                    errorCode.Length > 0 ? errorCode : $"HTTP_{(int)response.StatusCode}",
                    errorCode == "PAIRING_INVALID_OR_EXPIRED"
                        ? "That pairing code is invalid or has expired. Ask for a new code."
                        : $"CountDown refused the pairing code (HTTP {(int)response.StatusCode}).");
            }

            // A malformed body makes Parse throw JsonException, which is the exception documented
            // for a malformed answer.
            using var document = JsonDocument.Parse(body);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object) throw new JsonException("The pairing answer is not an object.");
            // sessionId and apiKey must be non-empty strings, while socketPath, clientType and
            // role fall back to empty, powerpoint and viewer. expiresAt may be absent or null,
            // which means no expiry; any other kind, such as a number, or an unparsable string
            // throws.
            return new ViewerCredential(
                Text(root, "sessionId") ?? throw new JsonException("The pairing answer has no sessionId."),
                Text(root, "apiKey") ?? throw new JsonException("The pairing answer has no apiKey."),
                Text(root, "socketPath") ?? "",
                Text(root, "clientType") ?? "powerpoint",
                Text(root, "role") ?? "viewer",
                !root.TryGetProperty("expiresAt", out var expires) || expires.ValueKind == JsonValueKind.Null
                    ? null
                    : expires.ValueKind == JsonValueKind.String && expires.TryGetDateTimeOffset(out var expiresAt)
                        ? expiresAt
                        : throw new JsonException("The pairing answer has a malformed expiresAt."));
        }
    }

    /// <summary>
    /// Returns null for a missing property, a non-string value and an empty string alike.
    /// </summary>
    private static string Text(JsonElement value, string property) =>
        value.TryGetProperty(property, out var element) && element.ValueKind == JsonValueKind.String &&
        element.GetString() is { Length: > 0 } text
            ? text
            : null;
}
