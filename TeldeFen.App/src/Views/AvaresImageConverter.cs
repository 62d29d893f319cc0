using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace TeldeFen.App.Views;

/// <summary>
/// Turns an <c>avares://</c> address into a bitmap for an Image. The landing pictures' addresses
/// carry no file extension, so the markup's own string-to-image conversion cannot be used; a
/// missing asset gives no picture rather than an error.
/// </summary>
public sealed class AvaresImageConverter : IValueConverter
{
    /// <summary>The one instance the markup reaches through x:Static.</summary>
    public static readonly AvaresImageConverter Instance = new();

    /// <inheritdoc />
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not string uri || uri.Length == 0)
        {
            return null;
        }

        var address = new Uri(uri);
        if (!AssetLoader.Exists(address))
        {
            return null;
        }

        using var stream = AssetLoader.Open(address);
        return new Bitmap(stream);
    }

    /// <inheritdoc />
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
