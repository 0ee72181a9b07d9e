/*
 * Encodes a string as a QR code PNG with QRCoder at error-correction level Q and wraps it in a
 * frozen WPF BitmapImage. Blank input or any exception returns an empty BitmapImage that was never
 * initialised.
 */
using System.IO;
using System.Windows.Media.Imaging;
using QRCoder;

namespace AlreLix.Client.Services;

public static class QrCodeImageService
{
    public static BitmapImage GenerateQrBitmap(string content, int pixelsPerModule = 20)
    {
        if (string.IsNullOrWhiteSpace(content)) return new BitmapImage();

        try
        {
            using var qrGenerator = new QRCodeGenerator();
            using var qrData = qrGenerator.CreateQrCode(content, QRCodeGenerator.ECCLevel.Q);
            var pngQrCode = new PngByteQRCode(qrData);
            // pixelsPerModule sets the width in pixels of each QR module.
            var bytes = pngQrCode.GetGraphic(pixelsPerModule);

            var bitmap = new BitmapImage();
            using var stream = new MemoryStream(bytes);
            bitmap.BeginInit();
            // OnLoad decodes the whole stream during EndInit, so the MemoryStream can be disposed
            // on return. Freeze lets other threads use the image.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.StreamSource = stream;
            bitmap.EndInit();
            bitmap.Freeze();
            return bitmap;
        }
        catch
        {
            return new BitmapImage();
        }
    }
}
