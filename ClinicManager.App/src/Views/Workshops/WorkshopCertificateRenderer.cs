using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ClinicManager.App.Views.Workshops;

/// <summary>
/// Writes a certificate artboard (laid out off screen) to a PNG file at the given scale, so a
/// 1200x850 artboard at scale 3 gives a 3600x2550 image.
/// </summary>
internal static class WorkshopCertificateRenderer
{
    internal static void RenderToPng(FrameworkElement root, string path, double scale)
    {
        // The artboard is in no visual tree, so it is measured and arranged here before rendering.
        var width = root.Width;
        var height = root.Height;
        root.Measure(new Size(width, height));
        root.Arrange(new Rect(0, 0, width, height));
        root.UpdateLayout();

        var bitmap = new RenderTargetBitmap(
            (int)(width * scale), (int)(height * scale), 96 * scale, 96 * scale, PixelFormats.Pbgra32);
        bitmap.Render(root);

        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = File.Create(path);
        encoder.Save(stream);
    }
}
