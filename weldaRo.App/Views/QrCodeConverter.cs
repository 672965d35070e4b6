using System.Globalization;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using QRCoder;

namespace weldaRo.App.Views;

/// <summary>
/// Draws an activation link (a view model's QrPayload) as a QR code image. QRCoder's PNG writer is
/// used because it needs no System.Drawing; the PNG bytes are decoded into a frozen bitmap.
/// </summary>
public sealed class QrCodeConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Until the device identity has loaded there is no link, and so no code to draw.
        if (value is not string payload || string.IsNullOrWhiteSpace(payload))
        {
            return null;
        }

        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(payload, QRCodeGenerator.ECCLevel.Q);
        var png = new PngByteQRCode(data).GetGraphic(8);

        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad decodes the stream at once, so the bitmap no longer needs it after EndInit.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = new MemoryStream(png);
        image.EndInit();
        image.Freeze();
        return image;
    }

    /// <summary>An image cannot be read back into a link, so the source is left as it is.</summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => Binding.DoNothing;
}
