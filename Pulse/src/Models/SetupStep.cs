/*
 * One numbered setup step; its state drives bindable flags and its title is re-read from
 * localization.
 */
using Pulse.Helpers;
using Pulse.Services;

namespace Pulse.Models;

public sealed class SetupStep : ViewModelBase
{
    private StepState _state;
    private string _detail = string.Empty;

    public SetupStep(int index, string titleKey)
    {
        Index = index;
        TitleKey = titleKey;
    }

    public int Index { get; }
    public string TitleKey { get; }
    public string Title => Localization.Get(TitleKey);
    /// <summary>
    /// Two-digit zero padding: index 3 shows as "03", 12 stays "12".
    /// </summary>
    public string Number => Index.ToString("00");

    public StepState State
    {
        get => _state;
        set
        {
            // Derived flags are re-announced only when SetProperty reports a change, so setting
            // the same state twice raises nothing extra.
            if (SetProperty(ref _state, value))
            {
                Raise(nameof(IsComplete));
                Raise(nameof(IsActive));
                Raise(nameof(IsError));
                Raise(nameof(IsNotFound));
            }
        }
    }

    public string Detail
    {
        get => _detail;
        set => SetProperty(ref _detail, value);
    }

    public bool IsComplete => State == StepState.Complete;
    public bool IsActive => State == StepState.Active;
    public bool IsError => State == StepState.Error;
    public bool IsNotFound => State == StepState.NotFound;

    /// <summary>
    /// Title is not cached, so raising it after a language switch makes bindings fetch the new
    /// text.
    /// </summary>
    public void RefreshLanguage() => Raise(nameof(Title));
}
