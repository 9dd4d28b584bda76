using System;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using QRCoder;

namespace PCL.Music;

/// <summary>把一段文本渲染成二维码位图（黑码白底）。</summary>
internal static class QrCodeRenderer
{
    internal static BitmapSource Render(string text, int size)
    {
        var image = BitmapSource.Create(size, size, 96, 96, PixelFormats.Bgra32, null, Pixels(text, size), size * 4);
        // Frozen so other threads can use it.
        image.Freeze();
        return image;
    }

    /// <summary>The Bgra32 pixels of the code, one int per pixel, row by row.</summary>
    internal static int[] Pixels(string text, int size)
    {
        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(text, QRCodeGenerator.ECCLevel.M, forceUtf8: true);
        var matrix = data.ModuleMatrix;
        var modules = matrix.Count;
        // 四周 4 模块的静区（二维码被扫到的最小留白要求）已经含在矩阵里。
        var cell = Math.Max(1, size / modules);
        // Example: size 256 with 33 modules (25 plus the quiet zone) gives cell 7 (256 / 33),
        // pixelSize 231 and offset 12, which centres the code.
        var pixelSize = modules * cell;
        var offset = (size - pixelSize) / 2;
        var pixels = new int[size * size];
        for (var i = 0; i < pixels.Length; i += 1)
            pixels[i] = -1; // 白底，0xFFFFFFFF
        const int Dark = unchecked((int)0xFF000000);
        for (var r = 0; r < modules; r += 1)
        {
            for (var c = 0; c < modules; c += 1)
            {
                if (!matrix[r][c]) continue;
                var x0 = offset + c * cell;
                var y0 = offset + r * cell;
                for (var dy = 0; dy < cell; dy += 1)
                {
                    var row = (y0 + dy) * size;
                    for (var dx = 0; dx < cell; dx += 1)
                    {
                        var index = row + x0 + dx;
                        // When size is below modules, cell stays 1 and the code outgrows the
                        // bitmap; this check keeps writes inside the array.
                        if (index >= 0 && index < pixels.Length) pixels[index] = Dark;
                    }
                }
            }
        }
        return pixels;
    }
}
