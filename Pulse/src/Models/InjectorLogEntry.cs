using Pulse.Helpers;
using Pulse.Services;

namespace Pulse.Models;

public sealed class InjectorLogEntry(
    DateTimeOffset timestamp,
    InjectorLogLevel level,
    string messageKey,
    string? message = null) : ViewModelBase
{
    private readonly string _messageKey = messageKey;
    private string? MessageOverride => message;
    public DateTimeOffset Timestamp { get; } = timestamp;
    public string TimestampText => Timestamp.ToString("HH:mm:ss");
    public InjectorLogLevel Level { get; } = level;
    public string LevelLabel => Level.ToString().ToUpperInvariant();
    public string Message => MessageOverride ?? Localization.Get(_messageKey);

    public void RefreshLanguage() => Raise(nameof(Message));
}
