namespace CountdownPresenter.Windows;

internal sealed class InputValidationException(string message) : Exception(message);

internal static class ViewerConfiguration
{
    /// <summary>
    /// Returns both values trimmed; the message of a refusal is shown to the user as it is.
    /// </summary>
    public static (string SessionId, string ApiKey) Validate(string sessionId, string apiKey)
    {
        var id = sessionId?.Trim() ?? "";
        var key = apiKey?.Trim() ?? "";
        if (id.Length == 0) throw new InputValidationException("Enter the Session ID.");
        if (key.Length == 0) throw new InputValidationException("Enter the API key.");
        return (id, key);
    }
}
