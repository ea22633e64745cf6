/*
 * Turns step kinds, step actions and point orders into readable labels for display in one-way
 * bindings.
 */
using Pulse.Core;
using System.Globalization;
using System.Windows.Data;

namespace Pulse.App;

public sealed class EnumLabelConverter : IValueConverter
{
    /// <summary>
    /// The switch matches on the boxed value's type and constant, so each enum needs its own arms.
    /// For example, StepAction.Hold becomes "Hold". A value from any other enum falls back to its
    /// ToString name, and null becomes an empty string.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value switch
        {
            StepKind.Click => "Mouse click",
            StepKind.Key => "Key press",
            StepKind.Delay => "Delay",
            StepKind.MouseMove => "Move pointer",
            StepKind.Scroll => "Scroll vertically",
            StepKind.Hscroll => "Scroll horizontally",
            StepKind.Text => "Type text",
            StepKind.WaitColor => "Wait for color",
            StepKind.WaitImage => "Wait for image",
            StepKind.WaitWindow => "Wait for window",
            StepKind.IfColor => "If color matches",
            StepKind.IfWindow => "If window is open",
            StepKind.Else => "Otherwise",
            StepKind.EndIf => "End condition",
            StepKind.Repeat => "Start repeat",
            StepKind.EndRepeat => "End repeat",
            StepAction.Down => "Press down",
            StepAction.Up => "Release",
            StepAction.Once => "Single press",
            StepAction.Double => "Double press",
            StepAction.Hold => "Hold",
            PointOrder.InOrder => "In order",
            PointOrder.Random => "Random",
            PointOrder.PingPong => "Back and forth",
            _ => value?.ToString() ?? ""
        };

    /// <summary>
    /// Labels are display-only, so nothing is written back to the source.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        Binding.DoNothing;
}
