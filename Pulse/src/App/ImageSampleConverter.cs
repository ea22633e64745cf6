/*
 * Builds a small frozen bitmap from three bound values: base64 pixel data, a width and a height.
 * It returns UnsetValue whenever the input does not describe a valid image.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Pulse.App;

public sealed class ImageSampleConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        // The list pattern needs exactly three values, in this order and of these types. The
        // 90,000-character cap covers the largest allowed image: 128×128×4 = 65,536 bytes encode
        // to 87,384 base64 characters.
        if (values is not [string data, int width, int height] ||
            data.Length > 90_000 || width is < 1 or > 128 || height is < 1 or > 128)
        {
            return DependencyProperty.UnsetValue;
        }

        try
        {
            var bytes = System.Convert.FromBase64String(data);
            // Each pixel takes four bytes, so a 10×10 sample must decode to exactly 400 bytes.
            if (bytes.Length != width * height * 4)
            {
                return DependencyProperty.UnsetValue;
            }

            var result = BitmapSource.Create(width, height, 96, 96,
                PixelFormats.Bgr32, null, bytes, width * 4);
            // Freezing makes the bitmap immutable and usable from any thread.
            result.Freeze();
            return result;
        }
        catch (FormatException)
        {
            return DependencyProperty.UnsetValue;
        }
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
