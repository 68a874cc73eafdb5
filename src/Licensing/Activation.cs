namespace TalneTra.Platform.Licensing;

/// <summary>
/// One activation attempt: the product, the key and the machine's parts.
/// </summary>
public sealed record ActivationRequest(
    string Product,
    string Key,
    IReadOnlyList<string> Machine);

/// <summary>
/// Why an activation was refused.
/// </summary>
public enum ActivationError
{
    /// <summary>
    /// The key exists but the product is another programme's.
    /// </summary>
    WrongProduct,

    /// <summary>
    /// The key is unknown or blocked.
    /// </summary>
    NotFound,

    /// <summary>
    /// The activation was refused.
    /// </summary>
    Refused,

    /// <summary>
    /// The server is beyond its grace period and does not activate.
    /// </summary>
    BeyondGrace,

    /// <summary>
    /// The answer could not be read.
    /// </summary>
    StatusUnreadable,
}

/// <summary>
/// The error of an activation attempt.
/// </summary>
public sealed class ActivationException(ActivationError error, string message, Exception? inner = null)
    : Exception(message, inner)
{
    /// <summary>
    /// This carries the reason as a value, so callers can branch on it without parsing the message.
    /// </summary>
    public ActivationError Error { get; } = error;
}
