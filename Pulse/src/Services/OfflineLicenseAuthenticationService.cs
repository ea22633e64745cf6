using System.IO;
using System.Security.Cryptography;
using LicensingCore = Pulse.LicensingCore;
using Pulse.Models;

namespace Pulse.Services;

public sealed class OfflineLicenseAuthenticationService : ILicenseAuthenticationService
{
    private static readonly string PublicKeyPem = LoadPublicKey();
    private readonly string _deviceId = LicensingCore.DeviceIdentity.GetDeviceId();

    public string DeviceId => _deviceId;

    public Task<LicenseAuthResult> ActivateAsync(string licenseKey, CancellationToken cancellationToken)
        => ValidateLicenseAsync(licenseKey, cancellationToken);

    public Task<LicenseAuthResult> ValidateSessionAsync(string sessionToken, CancellationToken cancellationToken)
        => ValidateLicenseAsync(sessionToken, cancellationToken);

    public Task RevokeSessionAsync(string sessionToken, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.CompletedTask;
    }

    private Task<LicenseAuthResult> ValidateLicenseAsync(string licenseCode, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using var publicKey = ECDsa.Create();
        publicKey.ImportFromPem(PublicKeyPem);
        var now = DateTimeOffset.UtcNow;
        var failure = LicensingCore.OfflineLicenseCodec.Validate(publicKey, licenseCode, _deviceId, now, out var payload);
        if (failure != LicensingCore.OfflineLicenseFailure.None || payload is null)
        {
            var mapped = failure == LicensingCore.OfflineLicenseFailure.Expired ? LicenseAuthFailure.Expired : LicenseAuthFailure.AuthenticationFailed;
            return Task.FromResult(new LicenseAuthResult(null, mapped, null));
        }

        var kind = payload.Type == "permanent" ? LicenseKind.Permanent : LicenseKind.Timed;
        DateTimeOffset? expiresAt = kind == LicenseKind.Permanent ? null : DateTimeOffset.FromUnixTimeSeconds(payload.ExpiresAt);
        return Task.FromResult(new LicenseAuthResult(new AuthenticatedLicense(licenseCode, expiresAt ?? DateTimeOffset.MaxValue,
            new LicenseDetails(kind, LicenseState.Active, expiresAt, now)), LicenseAuthFailure.None, null));
    }

    private static string LoadPublicKey()
    {
        using var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("Pulse.LicensingCore.PublicKey.pem")
            ?? throw new InvalidOperationException("The offline license public key is missing from the application.");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}
