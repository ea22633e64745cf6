using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Pulse.Models;

namespace Pulse.Services;

public sealed class ValorantPathService
{
    private static readonly string[] AcceptedFileNames =
    [
        "VALORANT.exe",
        "VALORANT-Win64-Shipping.exe",
        "RiotClientServices.exe"
    ];

    private static readonly string[] GameProcessNames =
    [
        "VALORANT-Win64-Shipping",
        "VALORANT"
    ];

    public const string OfficialDownloadUrl = "https://playvalorant.com/ko-kr/";

    public Task<InstallScanResult> ScanAsync(string? savedPath, CancellationToken cancellationToken)
    {
        return Task.Run(() => Scan(savedPath, cancellationToken), cancellationToken);
    }

    public Task<InstallScanResult> ValidatePathAsync(string path, CancellationToken cancellationToken)
    {
        return Task.Run(() => ValidatePath(path), cancellationToken);
    }

    public Task<bool> IsValorantRunningAsync(CancellationToken cancellationToken)
    {
        return Task.Run(IsValorantRunning, cancellationToken);
    }

    public InstallScanResult ValidatePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return InstallScanResult.Invalid("Path is empty. Browse to VALORANT.exe or VALORANT-Win64-Shipping.exe.");
        }

        string candidate;
        try
        {
            candidate = Path.GetFullPath(path.Trim().Trim('"'));
        }
        catch
        {
            return InstallScanResult.Invalid("The path format is not valid.");
        }

        if (!Path.IsPathRooted(candidate))
        {
            return InstallScanResult.Invalid("An absolute path is required.");
        }

        if (Directory.Exists(candidate))
        {
            var executableInDirectory = FindExecutableUnder(candidate);
            if (executableInDirectory is null)
            {
                return InstallScanResult.Invalid("No VALORANT executable was found in that folder.");
            }
            candidate = executableInDirectory;
        }

        if (!File.Exists(candidate))
        {
            return InstallScanResult.Invalid("The file does not exist.");
        }

        var isRiotClient = IsRiotClient(candidate);
        var isGameExecutable = IsGameExecutable(candidate);
        if (!isRiotClient && !isGameExecutable)
        {
            return InstallScanResult.Invalid("That file is not a VALORANT or Riot Client executable.");
        }

        if (!CanAccessFile(candidate))
        {
            return InstallScanResult.Inaccessible(candidate);
        }

        var gameExecutable = isGameExecutable ? candidate : RelatedValorantPaths(candidate).FirstOrDefault(candidate =>
            IsGameExecutable(candidate) && File.Exists(candidate) && CanAccessFile(candidate));
        if (string.IsNullOrWhiteSpace(gameExecutable))
        {
            return InstallScanResult.NotFound("Riot Client was found, but VALORANT game files are missing. Install VALORANT, then retry scan.");
        }
        if (!CanAccessFile(gameExecutable))
        {
            return InstallScanResult.Inaccessible(gameExecutable);
        }

        var riotClientPath = isRiotClient ? candidate : ResolveRiotClientPath(gameExecutable);
        return InstallScanResult.Found(gameExecutable, riotClientPath, IsValorantRunning());
    }

    public void OpenOfficialDownloadPage()
    {
        Process.Start(new ProcessStartInfo
        {
            FileName = OfficialDownloadUrl,
            UseShellExecute = true
        });
    }

    public InstallScanResult Launch(InstallScanResult current)
    {
        if (!current.CanLaunch || string.IsNullOrWhiteSpace(current.ExecutablePath))
        {
            return InstallScanResult.Invalid("A verified VALORANT executable is required before launch.");
        }

        var validated = ValidatePath(current.ExecutablePath);
        if (!validated.CanLaunch)
        {
            return validated;
        }

        var launchPath = validated.RiotClientPath;
        var arguments = string.Empty;
        if (!string.IsNullOrWhiteSpace(launchPath) && File.Exists(launchPath) && CanAccessFile(launchPath))
        {
            arguments = "--launch-product=valorant --launch-patchline=live";
        }
        else
        {
            launchPath = validated.ExecutablePath;
        }

        if (!CanAccessFile(launchPath))
        {
            return InstallScanResult.Inaccessible(launchPath);
        }

        try
        {
            using var process = Process.Start(new ProcessStartInfo
            {
                FileName = launchPath,
                Arguments = arguments,
                UseShellExecute = true,
                WorkingDirectory = Path.GetDirectoryName(launchPath) ?? string.Empty
            });
            if (process is null)
            {
                return InstallScanResult.Invalid("The process could not be started.");
            }
        }
        catch (Exception ex)
        {
            return InstallScanResult.Invalid($"Launch failed: {ex.Message}");
        }

        return validated with { Status = InstallStatus.Found, Message = "Launch requested." };
    }

    private InstallScanResult Scan(string? savedPath, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!string.IsNullOrWhiteSpace(savedPath))
        {
            var validatedSavedPath = ValidatePath(savedPath);
            if (validatedSavedPath.CanLaunch)
            {
                return validatedSavedPath;
            }
        }

        foreach (var candidate in EnumerateCandidates())
        {
            cancellationToken.ThrowIfCancellationRequested();
            var result = ValidatePath(candidate);
            if (result.CanLaunch)
            {
                return result;
            }
        }

        return InstallScanResult.NotFound();
    }

    private static IEnumerable<string> EnumerateCandidates()
    {
        foreach (var candidate in ReadRiotClientInstalls())
        {
            yield return candidate;
        }
        foreach (var candidate in ReadProductMetadata())
        {
            yield return candidate;
        }
        foreach (var candidate in ReadUninstallRegistry())
        {
            yield return candidate;
        }

        foreach (var drive in SafeGetDrives())
        {
            yield return Path.Combine(drive, "Riot Games", "VALORANT", "live", "VALORANT.exe");
            yield return Path.Combine(drive, "Riot Games", "VALORANT", "live", "ShooterGame", "Binaries", "Win64", "VALORANT-Win64-Shipping.exe");
            yield return Path.Combine(drive, "Riot Games", "Riot Client", "RiotClientServices.exe");
            yield return Path.Combine(drive, "Program Files", "Riot Games", "VALORANT", "live", "VALORANT.exe");
            yield return Path.Combine(drive, "Program Files (x86)", "Riot Games", "VALORANT", "live", "VALORANT.exe");
        }
    }

    private static IEnumerable<string> ReadRiotClientInstalls()
    {
        var path = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Riot Games", "RiotClientInstalls.json");
        if (!File.Exists(path))
        {
            yield break;
        }

        if (!CanAccessFile(path))
        {
            yield break;
        }

        string json;
        try { json = File.ReadAllText(path); }
        catch { yield break; }

        JsonDocument document;
        try { document = JsonDocument.Parse(json); }
        catch { yield break; }

        using (document)
        {
            var root = document.RootElement;
            foreach (var property in new[] { "rc_default", "rc_live", "rc_beta" })
            {
                if (root.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.String)
                {
                    var riotClientPath = value.GetString();
                    if (!string.IsNullOrWhiteSpace(riotClientPath))
                    {
                        yield return riotClientPath;
                        foreach (var candidate in RelatedValorantPaths(riotClientPath))
                        {
                            yield return candidate;
                        }
                    }
                }
            }

            if (root.TryGetProperty("associated_client", out var associated) && associated.ValueKind == JsonValueKind.Object)
            {
                foreach (var entry in associated.EnumerateObject())
                {
                    yield return entry.Name;
                    foreach (var candidate in RelatedValorantPaths(entry.Name))
                    {
                        yield return candidate;
                    }
                }
            }
        }
    }

    private static IEnumerable<string> ReadProductMetadata()
    {
        var metadataDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Riot Games", "Metadata", "valorant.live");
        if (!Directory.Exists(metadataDirectory))
        {
            yield break;
        }

        string[] metadataFiles;
        try
        {
            metadataFiles = Directory.GetFiles(metadataDirectory, "*.yaml");
        }
        catch
        {
            yield break;
        }

        var pathRegex = new Regex(@"product_install(?:_full)?_path\s*:\s*[""']?([^""'\r\n]+)[""']?",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        foreach (var file in metadataFiles)
        {
            string text;
            try { text = File.ReadAllText(file); }
            catch { continue; }

            var match = pathRegex.Match(text);
            if (match.Success)
            {
                var installPath = match.Groups[1].Value.Trim().Replace('/', Path.DirectorySeparatorChar);
                yield return Path.Combine(installPath, "VALORANT.exe");
                yield return Path.Combine(installPath, "ShooterGame", "Binaries", "Win64", "VALORANT-Win64-Shipping.exe");
                yield return installPath;
            }
        }
    }

    private static IEnumerable<string> ReadUninstallRegistry()
    {
        var roots = new[]
        {
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
            @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
        };
        foreach (var hive in new[] { Registry.CurrentUser, Registry.LocalMachine })
        {
            foreach (var root in roots)
            {
                RegistryKey? key;
                try { key = hive.OpenSubKey(root); }
                catch { continue; }
                if (key is null)
                {
                    continue;
                }

                using (key)
                {
                    string[] entries;
                    try { entries = key.GetSubKeyNames(); }
                    catch { continue; }
                    foreach (var entryName in entries)
                    {
                        if (!entryName.Contains("valorant", StringComparison.OrdinalIgnoreCase) &&
                            !entryName.Contains("riot", StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        using var subKey = key.OpenSubKey(entryName);
                        var candidate = subKey?.GetValue("InstallLocation") as string
                            ?? subKey?.GetValue("DisplayIcon") as string;
                        if (!string.IsNullOrWhiteSpace(candidate))
                        {
                            yield return candidate.Trim('"');
                        }
                    }
                }
            }
        }
    }

    private static IEnumerable<string> RelatedValorantPaths(string riotClientPath)
    {
        var directory = Path.GetDirectoryName(riotClientPath);
        var riotGamesRoot = directory is null ? null : Directory.GetParent(directory)?.FullName;
        if (string.IsNullOrWhiteSpace(riotGamesRoot))
        {
            yield break;
        }
        yield return Path.Combine(riotGamesRoot, "VALORANT", "live", "VALORANT.exe");
        yield return Path.Combine(riotGamesRoot, "VALORANT", "live", "ShooterGame", "Binaries", "Win64", "VALORANT-Win64-Shipping.exe");
    }

    private static string? FindExecutableUnder(string directory)
    {
        foreach (var relative in new[]
        {
            Path.Combine(directory, "VALORANT.exe"),
            Path.Combine(directory, "live", "VALORANT.exe"),
            Path.Combine(directory, "ShooterGame", "Binaries", "Win64", "VALORANT-Win64-Shipping.exe"),
            Path.Combine(directory, "RiotClientServices.exe")
        })
        {
            if (File.Exists(relative))
            {
                return relative;
            }
        }

        try
        {
            return Directory.EnumerateFiles(directory, "*.exe", SearchOption.TopDirectoryOnly)
                .FirstOrDefault(IsAcceptedExecutable);
        }
        catch
        {
            return null;
        }
    }

    private static string? ResolveRiotClientPath(string executablePath)
    {
        foreach (var candidate in ReadRiotClientInstalls())
        {
            if (IsRiotClient(candidate) && File.Exists(candidate) && CanAccessFile(candidate))
            {
                return candidate;
            }
        }

        var directory = Directory.GetParent(Path.GetDirectoryName(executablePath) ?? string.Empty);
        while (directory is not null)
        {
            var candidate = Path.Combine(directory.FullName, "Riot Client", "RiotClientServices.exe");
            if (File.Exists(candidate) && CanAccessFile(candidate))
            {
                return candidate;
            }
            directory = directory.Parent;
        }

        return null;
    }

    private static bool IsAcceptedExecutable(string path)
    {
        var name = Path.GetFileName(path);
        return AcceptedFileNames.Any(accepted => accepted.Equals(name, StringComparison.OrdinalIgnoreCase));
    }

    private static bool IsGameExecutable(string path)
    {
        var name = Path.GetFileName(path);
        return name.Equals("VALORANT.exe", StringComparison.OrdinalIgnoreCase) ||
               name.Equals("VALORANT-Win64-Shipping.exe", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsRiotClient(string path) =>
        Path.GetFileName(path).Equals("RiotClientServices.exe", StringComparison.OrdinalIgnoreCase);

    private static bool CanAccessFile(string path)
    {
        try
        {
            using var stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            return stream.CanRead;
        }
        catch
        {
            return false;
        }
    }

    private static bool IsValorantRunning()
    {
        foreach (var name in GameProcessNames)
        {
            Process[] processes;
            try { processes = Process.GetProcessesByName(name); }
            catch (System.ComponentModel.Win32Exception) { continue; }
            if (processes.Length > 0)
            {
                foreach (var process in processes)
                {
                    process.Dispose();
                }
                return true;
            }
        }

        return false;
    }

    private static IEnumerable<string> SafeGetDrives()
    {
        List<string> roots = [];
        try
        {
            foreach (var drive in DriveInfo.GetDrives())
            {
                try
                {
                    if (drive.IsReady && drive.DriveType is DriveType.Fixed or DriveType.Removable)
                    {
                        roots.Add(drive.RootDirectory.FullName);
                    }
                }
                catch
                {
                    // Exclude this drive and continue scanning accessible drives.
                }
            }
        }
        catch
        {
            return [Path.GetPathRoot(Environment.SystemDirectory) ?? @"C:\"];
        }

        return roots;
    }
}
