/*
 * Three WPF value converters for bindings. The first compares the string form of a bound value
 * with the converter parameter to get a checked state, and on the way back parses the parameter
 * into the target enum. The second negates a boolean, and the third turns true into a collapsed
 * visibility.
 */
using System.Globalization;
using System.Windows.Data;

namespace Pulse.App;

public sealed class EnumBooleanConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value?.ToString() == parameter?.ToString();

    /// <summary>
    /// Only a true value writes back. Unchecking returns Binding.DoNothing, so the source keeps
    /// whatever another choice has set.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is true ? Enum.Parse(targetType, parameter.ToString()!) : Binding.DoNothing;
}

public sealed class InverseBooleanConverter : IValueConverter
{
    /// <summary>
    /// Only an actual false gives true, so null or a non-boolean value converts to false.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is false;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is false;
}

public sealed class InverseVisibilityConverter : IValueConverter
{
    /// <summary>
    /// Anything other than true, including null, shows the element.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is true ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        Binding.DoNothing;
}
