/*
 * Derives a per-device identifier from the Windows MachineGuid registry value by prefixing,
 * normalizing and SHA-256 hashing it, and declares the record for offline license data tied to
 * such an identifier.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace Pulse.LicensingCore;

public static class DeviceIdentity
{
    private const string RegistryPath = @"SOFTWARE\Microsoft\Cryptography";
    private const string RegistryValue = "MachineGuid";

    public static string GetDeviceId()
    {
        // The 64-bit view finds the key even when the process runs as 32-bit.
        using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var machineKey = baseKey.OpenSubKey(RegistryPath, writable: false);
        var machineGuid = machineKey?.GetValue(RegistryValue) as string;
        if (string.IsNullOrWhiteSpace(machineGuid))
        {
            throw new InvalidOperationException("This Windows device does not provide a machine identifier.");
        }

        var identity = "PULSE-OFFLINE-LICENSE-V1:" + machineGuid.Trim().ToUpperInvariant();
        var source = Encoding.UTF8.GetBytes(identity);
        var hash = SHA256.HashData(source);
        try
        {
            // Keeps 16 of the 32 hash bytes, so the ID is always 32 uppercase hex characters.
            return Convert.ToHexString(hash[..16]);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(source);
            CryptographicOperations.ZeroMemory(hash);
        }
    }
}

public sealed record OfflineLicensePayload(int Version, string DeviceId, string Type, long IssuedAt, long ExpiresAt);
