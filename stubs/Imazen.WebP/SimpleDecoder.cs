// Replacement for the outside library Imazen.WebP, written from the launcher's calls: the decoding is
// handed to the served package Sdcb.SimdCodecs.Webp.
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
        // RGBA to the BGRA order that WPF takes.
        for (var i = 0; i < pixels.Length; i += 4)
            (pixels[i], pixels[i + 2]) = (pixels[i + 2], pixels[i]);
        var bitmap = BitmapSource.Create(image.Width, image.Height, 96, 96, PixelFormats.Bgra32, null, pixels, image.Width * 4);
        bitmap.Freeze();
        return bitmap;
    }
}
