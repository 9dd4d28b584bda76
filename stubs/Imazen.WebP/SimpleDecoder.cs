// Replacement for the outside library Imazen.WebP: Sdcb.SimdCodecs.Webp decodes.
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Sdcb.SimdCodecs.Webp;

namespace Imazen.WebP;

public class SimpleDecoder
{
    public BitmapSource DecodeFromBytes(byte[] data, long length)
    {
        var image = WebpDecoder.Decode(data.AsSpan(0, checked((int)length)));
        var pixels = image.Rgba.ToArray();
        for (var i = 0; i < pixels.Length; i += 4)
            (pixels[i], pixels[i + 2]) = (pixels[i + 2], pixels[i]);
        var bitmap = BitmapSource.Create(image.Width, image.Height, 96, 96, PixelFormats.Bgra32, null, pixels, image.Width * 4);
        bitmap.Freeze();
        return bitmap;
    }
}
