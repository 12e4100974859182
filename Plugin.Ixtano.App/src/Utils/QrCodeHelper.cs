/*
 * Renders text as a QR code PNG with QRCoder, using error correction level M and 20 pixels per
 * module, and decodes it into a frozen WPF image.
 */
using System.IO;
using System.Windows.Media.Imaging;
using QRCoder;

namespace Plugin.Ixtano.App.Utils
{
    /// <summary>
    /// Изображение QR-кода для окон
    /// </summary>
    public static class QrCodeHelper
    {
        public static BitmapSource GetImage(string value)
        {
            using (var generator = new QRCodeGenerator())
            using (var data = generator.CreateQrCode(value, QRCodeGenerator.ECCLevel.M))
            using (var stream = new MemoryStream(new PngByteQRCode(data).GetGraphic(20)))
            {
                var image = new BitmapImage();
                image.BeginInit();
                // OnLoad reads the whole stream during EndInit, so the image stays valid after the
                // using blocks dispose the stream.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = stream;
                image.EndInit();
                // Freezing makes the bitmap read-only and usable from threads other than the one
                // that created it.
                image.Freeze();
                return image;
            }
        }
    }
}
