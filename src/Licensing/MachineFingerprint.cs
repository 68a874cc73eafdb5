namespace TalneTra.Platform.Licensing;

/// <summary>
/// A computer as the strings that name its parts, the same strings that LicenseToken.Machine and
/// ActivationRequest.Machine hold.
/// </summary>
public sealed class MachineFingerprint(IEnumerable<string> parts)
{
    /// <summary>
    /// Sorted once, so that the same parts listed in another order still name the same computer.
    /// </summary>
    private readonly string[] parts = [.. parts.Order(StringComparer.Ordinal)];

    /// <summary>
    /// Whether both name the same computer: the same parts, whatever their order. A part more,
    /// less or changed is another computer.
    /// </summary>
    public bool Matches(MachineFingerprint other) => parts.SequenceEqual(other.parts, StringComparer.Ordinal);
}
