/*
 * Turns stored image bytes into a frozen WPF image, and returns null for null, empty or
 * undecodable data instead of throwing.
 */
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ClinicManager.App.Helpers;

public static class ImageHelpers
{
    public static ImageSource? BytesToImageSource(byte[]? data)
    {
        if (data == null || data.Length == 0)
        {
            return null;
        }

        try
        {
            var image = new BitmapImage();
            using var ms = new MemoryStream(data);
            image.BeginInit();
            // OnLoad decodes the whole stream in EndInit, so the image still works after the using
            // block disposes the memory stream.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.StreamSource = ms;
            image.EndInit();
            image.Freeze();
            return image;
        }
        catch
        {
            return null;
        }
    }
}
