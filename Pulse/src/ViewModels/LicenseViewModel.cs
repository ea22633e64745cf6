/*
 * Collects a license key and a remember-me choice, checks the key's shape locally, then passes it
 * to the shell for authentication and login. ActivateCommand is enabled only when no attempt is
 * busy and the trimmed key passes the format check, so changes to the key or the busy flag
 * re-evaluate it. A generation counter lets a newer attempt take over from an older one's result
 * and busy reset.
 */
using Pulse.Helpers;
using Pulse.Models;
using System.Linq;
using Pulse.Services;

namespace Pulse.ViewModels;

public sealed class LicenseViewModel : ViewModelBase
{
    private readonly ShellViewModel _shell;
    private bool _rememberMe;
    private bool _isBusy;
    /// <summary>
    /// Incremented for each activation attempt. An attempt applies its result and clears IsBusy
    /// only if it is still the latest.
    /// </summary>
    private int _generation;
    private string _licenseKey = string.Empty;
    private string _error = string.Empty;

    public LicenseViewModel(ShellViewModel shell)
    {
        _shell = shell;
        ActivateCommand = new AsyncRelayCommand(
            ActivateAsync,
            _ => !IsBusy && IsValidLicenseKey(LicenseKey.Trim()));
    }

    public string DeviceId => _shell.DeviceId;

    public string LicenseKey
    {
        get => _licenseKey;
        set
        {
            if (SetProperty(ref _licenseKey, value))
                ActivateCommand.RaiseCanExecuteChanged();
        }
    }

    public string Error
    {
        get => _error;
        private set => SetProperty(ref _error, value);
    }

    public void SetError(string message) => Error = message;

    public bool RememberMe
    {
        get => _rememberMe;
        set => SetProperty(ref _rememberMe, value);
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (SetProperty(ref _isBusy, value))
                ActivateCommand.RaiseCanExecuteChanged();
        }
    }

    public AsyncRelayCommand ActivateCommand { get; }

    private async Task ActivateAsync(object? _, CancellationToken cancellationToken)
    {
        if (!IsValidLicenseKey(LicenseKey.Trim()))
        {
            Error = Localization.Get("InvalidKeyFormat");
            return;
        }

        IsBusy = true;
        Error = string.Empty;
        var generation = ++_generation;

        try
        {
            var result = await _shell.AuthenticateLicenseKeyAsync(LicenseKey.Trim(), cancellationToken);
            // A newer attempt started meanwhile owns the outcome, so this stale result is dropped.
            if (generation != _generation)
                return;

            if (result.IsSuccess)
            {
                await _shell.CompleteLicenseLoginAsync(result.Session!, RememberMe, cancellationToken);
                LicenseKey = string.Empty;
                return;
            }

            Error = _shell.LicenseFailureText(result);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Other failures, including ones from completing the login, are reported through the
            // shell rather than the local Error.
            _shell.SetLicenseError(Localization.Get("SessionStorageFailed") + ": " + ex.Message);
        }
        finally
        {
            if (generation == _generation)
                IsBusy = false;
        }
    }

    private static bool IsValidLicenseKey(string key)
    {
        // Example: "PULSE1.abc.def" has the prefix and two dots but only 14 characters, so it
        // fails the more-than-20 length rule.
        return key.Length > 20 &&
               key.Length <= 1024 &&
               key.StartsWith("PULSE1.", StringComparison.Ordinal) &&
               key.Count(character => character == '.') == 2;
    }
}
