/*
 * Renders a window into an off-screen bitmap no wider than 800 pixels and returns it as JPEG bytes
 * at quality 82. It returns null for a null window or empty output, and on any exception, which is
 * logged.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;

namespace AlreLix.Client.Services;

/// <summary>
/// 窗口画面回执：将窗口渲染为缩小的 JPEG 快照。
/// </summary>
public static class SimpleVisualReceipt
{
    /// <summary>
    /// Captures a downscaled JPEG snapshot of the provided visual.
    /// </summary>
    public static byte[]? Capture(Window window)
    {
        try
        {
            if (window == null) return null;

            double actualW = window.ActualWidth;
            double actualH = window.ActualHeight;
            // Before the first layout, ActualWidth and ActualHeight are 0, so the set Width and
            // Height are used instead. An unset (NaN) or zero value falls back to 960x600.
            if (actualW <= 0 || actualH <= 0)
            {
                actualW = window.Width > 0 ? window.Width : 960;
                actualH = window.Height > 0 ? window.Height : 600;
            }

            double scale = actualW > 800 ? (800.0 / actualW) : 1.0;
            int pixW = (int)Math.Max(1, Math.Round(actualW * scale));
            int pixH = (int)Math.Max(1, Math.Round(actualH * scale));

            // Lowering the DPI by the same scale shrinks the rendering to fit the smaller bitmap.
            // For example, a 1600x900 window gets scale 0.5, giving an 800x450 bitmap at 48 DPI.
            var rtb = new RenderTargetBitmap(pixW, pixH, 96 * scale, 96 * scale, System.Windows.Media.PixelFormats.Pbgra32);
            rtb.Render(window);

            using var stream = new MemoryStream();
            var encoder = new JpegBitmapEncoder { QualityLevel = 82 };
            encoder.Frames.Add(BitmapFrame.Create(rtb));
            encoder.Save(stream);
            var data = stream.ToArray();
            return data.Length > 0 ? data : null;
        }
        catch (Exception ex)
        {
            ClientFileLogger.Log("VisualReceipt.Capture", $"Exception: {ex.Message}");
            return null;
        }
    }
}
