namespace Pulse.Models;

public sealed class AppSettings
{
    public string Language { get; set; } = "en";
    public bool AnimationsEnabled { get; set; } = true;
    public string? LastExecutablePath { get; set; }
    public string? LastRiotClientPath { get; set; }
}
