/*
 * Holds a license login outcome; success needs a session, no failure code and an active license.
 */
namespace Pulse.Models;

public sealed record LicenseAuthResult(
    AuthenticatedLicense? Session,
    LicenseAuthFailure Failure,
    string? Message = null)
{
    public bool IsSuccess => Session is not null && Failure == LicenseAuthFailure.None && Session.License.State == LicenseState.Active;
}
