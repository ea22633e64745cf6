using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Pulse.Services;

public sealed class LicenseSessionStore
{
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("PULSE.LicenseSession.v1");
    private static string SessionFile => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Pulse", "license.session");

    public async Task<string?> LoadAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(SessionFile))
        {
            return null;
        }

        try
        {
            var protectedBytes = await File.ReadAllBytesAsync(SessionFile, cancellationToken);
            var bytes = ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.CurrentUser);
            try
            {
                return Encoding.UTF8.GetString(bytes);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(bytes);
            }
        }
        catch (CryptographicException)
        {
            await DeleteAsync(cancellationToken);
            return null;
        }
    }

    public async Task SaveAsync(string sessionToken, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionToken);
        Directory.CreateDirectory(Path.GetDirectoryName(SessionFile)
            ?? throw new InvalidOperationException("The session folder could not be resolved."));
        var tempFile = SessionFile + ".tmp";
        try
        {
            var clearToken = Encoding.UTF8.GetBytes(sessionToken);
            try
            {
                var protectedBytes = ProtectedData.Protect(clearToken, Entropy, DataProtectionScope.CurrentUser);
                await File.WriteAllBytesAsync(tempFile, protectedBytes, cancellationToken);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(clearToken);
            }

            File.Move(tempFile, SessionFile, overwrite: true);
        }
        finally
        {
            if (File.Exists(tempFile))
            {
                File.Delete(tempFile);
            }
        }
    }

    public Task DeleteAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (File.Exists(SessionFile))
        {
            File.Delete(SessionFile);
        }

        return Task.CompletedTask;
    }
}
