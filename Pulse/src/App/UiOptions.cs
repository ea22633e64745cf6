/*
 * Static lists that the UI binds to: every value of each settings enum, the key choices and the
 * playback speed multipliers.
 */
using Pulse.Core;

namespace Pulse.App;

public static class UiOptions
{
    /// <summary>
    /// Unlike the other lists, this one is read from Keys.Choices on every access rather than
    /// captured once.
    /// </summary>
    public static IReadOnlyList<KeyChoice> Keys => Pulse.Core.Keys.Choices;
    public static Array PointOrders { get; } = Enum.GetValues<PointOrder>();
    public static Array TimeoutActions { get; } = Enum.GetValues<TimeoutAction>();
    public static Array MouseButtons { get; } = Enum.GetValues<MouseButton>();
    public static Array StepKinds { get; } = Enum.GetValues<StepKind>();
    public static Array StepActions { get; } = Enum.GetValues<StepAction>();
    public static Array Themes { get; } = Enum.GetValues<ThemePreference>();
    public static Array Accents { get; } = Enum.GetValues<AccentColor>();
    public static Array Modes { get; } = Enum.GetValues<ActionMode>();
    /// <summary>
    /// Only codes 0x70 to 0x87 are kept, minus 0x79 and 0x7B, and they are sorted by code. The
    /// result is a fixed list of at most 22 hotkey candidates.
    /// </summary>
    public static IReadOnlyList<KeyChoice> Hotkeys { get; } = Pulse.Core.Keys.Choices
        .Where(k => k.Code is >= 0x70 and <= 0x87 && k.Code is not 0x79 and not 0x7B)
        .OrderBy(k => k.Code).ToArray();
    public static double[] Speeds { get; } = [0.25, 0.5, 0.75, 1, 1.25, 1.5, 2, 3, 4];
}
