namespace TalneTra.Platform.Updates;

/// <summary>
/// Why an update could not be checked, downloaded or installed.
/// </summary>
public enum UpdateError
{
    /// <summary>
    /// The update site could not be reached, or a download failed.
    /// </summary>
    Network,

    /// <summary>
    /// The release manifest is not signed by the seller.
    /// </summary>
    BadSignature,

    /// <summary>
    /// A download is not the one the manifest describes, or lacks the executable.
    /// </summary>
    BadArchive,

    /// <summary>
    /// The running executable could not be replaced or rolled back.
    /// </summary>
    CannotInstall,
}

/// <summary>
/// The error of an update.
/// </summary>
public sealed class UpdateException(UpdateError error, string message, Exception? inner = null)
    : Exception(message, inner)
{
    /// <summary>
    /// This carries the reason as a value, so callers can branch on it without parsing the message.
    /// </summary>
    public UpdateError Error { get; } = error;
}
