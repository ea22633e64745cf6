/*
 * Runs four setup steps in order: reload settings, probe the system, scan for an install, then
 * persist. Each step is shown as a SetupStep with a state and detail, plus an overall animated
 * progress value. RunAsync drives the loop, calling ExecuteStepAsync per index while easing the
 * bar toward 92% of that step's slice, and pads each step to at least three seconds. A failing
 * step is recorded by Fail so the next RunAsync resumes there. Finishing the last step hands
 * control to the shell's CompleteSetupAsync.
 */
using Pulse.Helpers;
using Pulse.Models;
using Pulse.Services;
using System.Collections.ObjectModel;
using System.Diagnostics;

namespace Pulse.ViewModels;

public sealed class SetupViewModel : ViewModelBase
{
    private const int StepDurationMilliseconds = 3000;

    private readonly ShellViewModel _shell;
    private bool _running;
    private bool _hasError;
    private double _progress;
    private string _progressLabel = "Waiting";
    /// <summary>
    /// -1 means no paused step; otherwise it is the index where the next RunAsync resumes.
    /// </summary>
    private int _failedIndex = -1;

    public SetupViewModel(ShellViewModel shell)
    {
        _shell = shell;
        Steps = new ObservableCollection<SetupStep>
        {
            new(1, "StepInterface"), new(2, "StepSystem"), new(3, "StepValorant"), new(4, "StepFinalize")
        };
    }

    public ObservableCollection<SetupStep> Steps { get; }

    public bool IsRunning
    {
        get => _running;
        private set => SetProperty(ref _running, value);
    }

    public bool HasError
    {
        get => _hasError;
        private set => SetProperty(ref _hasError, value);
    }

    public string ProgressLabel
    {
        get => _progressLabel;
        private set => SetProperty(ref _progressLabel, value);
    }

    public double Progress
    {
        get => _progress;
        private set => SetProperty(ref _progress, value);
    }

    public async Task RunAsync(CancellationToken cancellationToken, double? dpiScale = null)
    {
        if (IsRunning)
            return;
        IsRunning = true;
        HasError = false;
        _shell.Error = null;

        // Resumes at the failed step, so steps that already succeeded are not repeated.
        var index = _failedIndex >= 0 ? _failedIndex : 0;
        try
        {
            for (; index < Steps.Count; index++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var step = Steps[index];
                step.State = StepState.Active;
                step.Detail = Localization.Get("StepWorking");
                ProgressLabel = step.Title;
                Progress = (double)index / Steps.Count;
                var watch = Stopwatch.StartNew();
                // Started without awaiting so the loop below can animate progress while the work
                // runs.
                var operation = ExecuteStepAsync(index, dpiScale ?? 1, cancellationToken);
                try
                {
                    while (!operation.IsCompleted)
                    {
                        // Capped at 0.92 so the bar never fills a step's slice before it ends.
                        // Example: at 1500 ms, 1500/3000*0.92 = 0.46, and for index 1 of 4
                        // Progress = 1.46/4 = 0.365.
                        var simulated = Math.Min(0.92, watch.Elapsed.TotalMilliseconds / StepDurationMilliseconds * 0.92);
                        Progress = (index + simulated) / Steps.Count;
                        await Task.Delay(8, cancellationToken);
                    }
                    await operation;
                }
                catch (OperationCanceledException)
                {
                    // Rethrown so the outer handler shows the cancelled label instead of treating
                    // cancellation as a step failure.
                    throw;
                }
                catch (Exception ex)
                {
                    Fail(index, ex.Message);
                    return;
                }

                // Pads fast steps so each one lasts at least StepDurationMilliseconds.
                while (watch.ElapsedMilliseconds < StepDurationMilliseconds)
                {
                    var simulated = Math.Min(0.92, watch.Elapsed.TotalMilliseconds / StepDurationMilliseconds * 0.92);
                    Progress = (index + simulated) / Steps.Count;
                    var remainingMilliseconds = Math.Max(0, StepDurationMilliseconds - (int)watch.ElapsedMilliseconds);
                    // Clamping to the remaining time keeps the final delay from overshooting the
                    // padding window.
                    await Task.Delay(Math.Min(8, remainingMilliseconds), cancellationToken);
                }
                // Index 2 is the install scan. When no launchable install was found, the step ends
                // as a warning rather than done, and setup still continues.
                step.State = index == 2 && !_shell.Install.CanLaunch ? StepState.Warning : StepState.Done;
                Progress = (index + 1.0) / Steps.Count;
                // Clears the resume point once the previously failed step has succeeded.
                _failedIndex = -1;
            }

            // Reached only after every step has passed without failing or cancelling.
            await _shell.CompleteSetupAsync();
        }
        catch (OperationCanceledException)
        {
            ProgressLabel = Localization.Get("Cancelled");
        }
        finally
        {
            IsRunning = false;
        }
    }

    /// <summary>
    /// Maps a step index to its shell operation and writes that step's success detail. Any
    /// exception thrown here becomes a step failure in RunAsync.
    /// </summary>
    private async Task ExecuteStepAsync(int index, double dpiScale, CancellationToken cancellationToken)
    {
        var step = Steps[index];
        switch (index)
        {
            case 0:
                await _shell.ReloadSettingsAsync(cancellationToken);
                step.Detail = Localization.Get("StepReady");
                break;
            case 1:
                var snapshot = await _shell.ProbeSystemAsync(dpiScale, cancellationToken);
                step.Detail = string.Format(System.Globalization.CultureInfo.CurrentCulture, Localization.Get("SystemDetails"), snapshot.OperatingSystem, snapshot.Architecture, snapshot.ProcessorCount);
                break;
            case 2:
                var install = await _shell.ScanAsync(cancellationToken);
                // Only these two statuses stop setup; other scan results continue and are shown as
                // found or not found.
                if (install.Status is InstallStatus.Cancelled or InstallStatus.InvalidPath)
                    throw new InvalidOperationException(install.Message);
                step.Detail = install.CanLaunch ? install.ExecutablePath ?? Localization.Get("StepInstalled") : Localization.Get("StepValorantNotFoundDetail");
                break;
            case 3:
                await _shell.PersistAsync(cancellationToken);
                step.Detail = Localization.Get("StepSaved");
                break;
            default:
                throw new InvalidOperationException("Unknown setup step.");
        }
    }

    /// <summary>
    /// Marks the step as errored, publishes the message to the shell, and stores the index so the
    /// next run resumes there.
    /// </summary>
    private void Fail(int index, string message)
    {
        _failedIndex = index;
        HasError = true;
        _shell.Error = message;
        var step = Steps[index];
        step.State = StepState.Error;
        step.Detail = message;
        ProgressLabel = Localization.Get("SetupPaused");
        // Resets later steps so a resumed run shows them as pending rather than stale.
        for (var later = index + 1; later < Steps.Count; later++)
        {
            Steps[later].State = StepState.Pending;
            Steps[later].Detail = string.Empty;
        }
    }

    public void RefreshLanguage()
    {
        foreach (var step in Steps)
            step.RefreshLanguage();

        // The progress label is re-localized only during a run, from whichever step is active.
        if (_running)
        {
            var active = Steps.FirstOrDefault(step => step.IsActive);
            if (active is not null)
                ProgressLabel = active.Title;
        }
    }
}
