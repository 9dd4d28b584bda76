using System;
using System.Drawing;
using System.Windows.Media;

namespace PCLCS
{
    /// <summary>
    /// 图片加载所需的程序集回调：资源查找、警告日志与 WebP 解码准备。
    /// </summary>
    internal sealed class LegacyBitmapHost(string? AssemblyName, Func<string, Bitmap?> FindResource, Action<Exception?, string> Warn, Action PrepareWebP)
    {
        public string? AssemblyName { get; } = AssemblyName;
        public Func<string, Bitmap?> FindResource { get; } = FindResource;
        public Action<Exception?, string> Warn { get; } = Warn;
        public Action PrepareWebP { get; } = PrepareWebP;
    }

    /// <summary>
    /// GDI+ 图片与 WPF 图像之间的转换；结果一律经 Wrap 构造，好让子类拿回自己的类型。
    /// </summary>
    public class LegacyBitmap
    {
        public Bitmap Pic { get; protected set; } = null!;

        public LegacyBitmap() { }

        /// <summary>An existing file is decoded (WebP included); anything else is looked up as a resource.</summary>
        internal LegacyBitmap(string FilePathOrResourceName, LegacyBitmapHost Host) => throw new NotImplementedException();

        public LegacyBitmap(ImageSource Image) => throw new NotImplementedException();
        public LegacyBitmap(Image Image) => Pic = new Bitmap(Image);
        public LegacyBitmap(Bitmap Image) => Pic = Image;
        public LegacyBitmap(ImageBrush Image) : this(Image.ImageSource) { }

        public ImageSource ToImageSource() => throw new NotImplementedException();
        public ImageBrush ToImageBrush() => new(ToImageSource());

        /// <summary>Points a resource address that names another build of the launcher at AssemblyName.</summary>
        internal static string NormalizeResourceUri(string Value, string? AssemblyName) => throw new NotImplementedException();

        protected virtual LegacyBitmap Wrap(Bitmap Image) => new(Image);

        public LegacyBitmap Clip(int X, int Y, int Width, int Height) =>
            Wrap(Pic.Clone(new Rectangle(X, Y, Width, Height), Pic.PixelFormat));

        public LegacyBitmap RotateFlip(RotateFlipType Type)
        {
            var Result = (Bitmap)Pic.Clone();
            Result.RotateFlip(Type);
            return Wrap(Result);
        }

        public void Save(string FilePath) => Pic.Save(FilePath);
    }
}
