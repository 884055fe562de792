using System.Globalization;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace ImageTwinPro.App;

/// <summary>
/// Turns an image path into a bitmap decoded at a reduced width (the converter parameter, 320 by
/// default) and read whole at once, so a thumbnail neither holds a full-size photo in memory nor
/// keeps the file locked against a later move or Recycle Bin send.
/// </summary>
public sealed class ThumbnailConverter : IValueConverter
{
    public object? Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is not string path || string.IsNullOrWhiteSpace(path))
            return null;

        try
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.UriSource = new Uri(path, UriKind.Absolute);
            bitmap.DecodePixelWidth = int.TryParse(parameter as string, out var width) ? width : 320;
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
            bitmap.EndInit();
            bitmap.Freeze();
            return bitmap;
        }
        catch (Exception)
        {
            // Un formato sin códec (RAW, HEIC sin extensión) se muestra sin miniatura.
            return null;
        }
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
