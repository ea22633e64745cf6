/*
 * Describes the outcome of locating a VALORANT install: factory methods pair each status with its
 * default message and paths, and computed flags tell callers whether a launch is possible.
 */
namespace Pulse.Models;

public sealed record InstallScanResult
{
    public InstallStatus Status { get; init; }
    public string? ExecutablePath { get; init; }
    public string? RiotClientPath { get; init; }
    public string Message { get; init; } = string.Empty;
    /// <summary>
    /// The pattern binds before &amp;&amp;, so this is true only for Found or Running with a
    /// non-blank executable path; Inaccessible keeps a path yet stays false.
    /// </summary>
    public bool CanLaunch => Status is InstallStatus.Found or InstallStatus.Running
                             && !string.IsNullOrWhiteSpace(ExecutablePath);

    public bool IsInstalled => CanLaunch;

    public static InstallScanResult Scanning()
        => new() { Status = InstallStatus.Scanning, Message = "Scanning VALORANT installation…" };

    public static InstallScanResult NotFound(string? message = null)
        => new() { Status = InstallStatus.NotFound, Message = message ?? "VALORANT was not found. Install it, then retry scan or browse to the executable." };

    public static InstallScanResult Invalid(string message)
        => new() { Status = InstallStatus.Invalid, Message = message };

    public static InstallScanResult Inaccessible(string path)
        => new() { Status = InstallStatus.Inaccessible, ExecutablePath = path, Message = "The selected path exists but cannot be accessed." };

    /// <summary>
    /// The running flag only picks Running over Found and the message; both statuses allow
    /// launching.
    /// </summary>
    public static InstallScanResult Found(string executablePath, string riotClientPath, bool running)
        => new()
        {
            Status = running ? InstallStatus.Running : InstallStatus.Found,
            ExecutablePath = executablePath,
            RiotClientPath = riotClientPath,
            Message = running ? "VALORANT process is running." : "VALORANT installation verified."
        };
}
