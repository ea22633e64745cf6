/*
 * Describes a license and the expiring session token issued together with it.
 */
namespace Pulse.Models;

public sealed record LicenseDetails(
    LicenseKind Kind,
    LicenseState State,
    DateTimeOffset? ExpiresAt,
    DateTimeOffset ServerTime);

public sealed record AuthenticatedLicense(
    string SessionToken,
    DateTimeOffset SessionExpiresAt,
    LicenseDetails License);
