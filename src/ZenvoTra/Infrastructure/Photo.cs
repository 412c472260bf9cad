using System.IO;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace ZenvoTra.Infrastructure;

public static class Photo
{
    /// <summary>Shows the image at a URL or a file path; none when there is none or it cannot be read.</summary>
    public static void SetSource(Image image, string? source)
    {
        image.Source = null;
        if (string.IsNullOrWhiteSpace(source)) return;
        try
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.UriSource = new Uri(source, UriKind.Absolute);
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.EndInit();
            image.Source = bitmap;
        }
        catch (Exception e) when (e is UriFormatException or IOException or NotSupportedException) { }
    }
}
