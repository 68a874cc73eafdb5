using System;
using System.Collections.Immutable;

namespace TalneTra.Platform.Licensing;

/// <summary>
/// The licence the server last confirmed about this seat.
/// </summary>
public sealed record LicenseToken(
    string          Product,
    string          Key,
    ImmutableArray<string> Machine,
    DateOnly        UpdatesUntil,
    DateTimeOffset  IssuedAt,
    DateTimeOffset  CheckedAt)
{
    /// <summary>Whether a version released at the given time is still covered by the licence's updates.</summary>
    public bool CoversRelease(DateTimeOffset releasedAt)
    {
        // The release time is taken in UTC and compared by day, so a release on the last day of
        // updates is still covered.
        return DateOnly.FromDateTime(releasedAt.UtcDateTime) <= UpdatesUntil;
    }
}
