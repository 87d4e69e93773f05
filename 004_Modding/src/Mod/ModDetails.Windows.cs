/*
 * The Windows target's icon members of ModDetails: the icon is decoded through WPF, and mods read
 * in one ModReaderSession that carry the same icon hash share one image through ModIconCache.
 */
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Modding;

public sealed partial class ModDetails
{
    public ImageSource? IconImage { get; private set; }

    /// <summary>
    /// With a cache, mods that share an icon hash share one image.
    /// </summary>
    internal void SetIcon(byte[] icon, ulong hash, ModIconCache? cache)
    {
        Icon = icon;
        IconHash = hash;
        if (icon.Length > 0)
            IconImage = cache is not null && hash != 0 ? cache.GetOrAdd(hash, icon) : LoadImage(icon, 96);
    }

    /// <summary>
    /// Decodes the image at the given width; the result is frozen so any thread may use it.
    /// </summary>
    internal static ImageSource LoadImage(byte[] buffer, int decodePixelWidth)
    {
        var image = new BitmapImage();
        using var stream = new MemoryStream(buffer);
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.DecodePixelWidth = decodePixelWidth;
        image.StreamSource = stream;
        image.EndInit();
        image.Freeze();
        return image;
    }
}
