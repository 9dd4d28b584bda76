/*
 * Loads pictures into a GDI+ Bitmap held in Pic and converts between that Bitmap and WPF image
 * types in both directions, always passing through in-memory PNG streams. An image can come from a
 * file (WebP included), a pack resource or a host lookup. LegacyBitmapHost supplies the resource
 * lookup, warning log and WebP preparation that the loading constructor needs. Clip and RotateFlip
 * build their results through the virtual Wrap, so a subclass that overrides Wrap gets its own
 * type back.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Media;
using System.Windows.Media.Imaging;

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
        /// <summary>
        /// Every constructor but the parameterless one sets Pic; the parameterless one leaves it
        /// null until a subclass assigns it.
        /// </summary>
        public Bitmap Pic { get; protected set; } = null!;

        public LegacyBitmap() { }

        /// <summary>An existing file is decoded (WebP included); anything else is looked up as a resource.</summary>
        internal LegacyBitmap(string FilePathOrResourceName, LegacyBitmapHost Host)
        {
            try
            {
                if (File.Exists(FilePathOrResourceName))
                {
                    var Bytes = File.ReadAllBytes(FilePathOrResourceName);
                    // WebP files are RIFF containers with the ASCII tag WEBP at byte offset 8.
                    // Files of 12 bytes or fewer never match and go to GDI+.
                    if (Bytes.Length > 12 && System.Text.Encoding.ASCII.GetString(Bytes, 8, 4) == "WEBP")
                    {
                        // Runs before every WebP decode and never for other formats.
                        Host.PrepareWebP();
                        // The decoded image goes through the Bitmap constructor, which keeps that
                        // instance as Pic without copying it.
                        Pic = new LegacyBitmap(new Imazen.WebP.SimpleDecoder().DecodeFromBytes(Bytes, Bytes.Length)).Pic;
                    }
                    // 流随图片留着：GDI+ 解码后仍会读它，而文件本身不被锁住
                    else Pic = new Bitmap(new MemoryStream(Bytes));
                }
                else if (FilePathOrResourceName.Contains(";component/", StringComparison.OrdinalIgnoreCase))
                    Pic = new Bitmap(System.Windows.Application.GetResourceStream(
                        new Uri(NormalizeResourceUri(FilePathOrResourceName, Host.AssemblyName), UriKind.RelativeOrAbsolute)).Stream);
                else Pic = Host.FindResource(FilePathOrResourceName) ?? throw new FileNotFoundException("找不到图片：" + FilePathOrResourceName);
            }
            catch (Exception ex)
            {
                Host.Warn(ex, "加载图片失败：" + FilePathOrResourceName);
                // Warn only logs, so rethrowing keeps the caller from getting an object whose Pic
                // is unset.
                throw;
            }
        }

        public LegacyBitmap(ImageSource Image)
        {
            var Encoder = new PngBitmapEncoder();
            // Only BitmapSource images can be encoded; any other ImageSource fails this cast.
            Encoder.Frames.Add(BitmapFrame.Create((BitmapSource)Image));
            var Stream = new MemoryStream();
            Encoder.Save(Stream);
            Pic = new Bitmap(Stream);
        }
        public LegacyBitmap(Image Image) => Pic = new Bitmap(Image);
        /// <summary>
        /// Wraps the given Bitmap as it is, so later changes to that Bitmap show through Pic.
        /// </summary>
        public LegacyBitmap(Bitmap Image) => Pic = Image;
        public LegacyBitmap(ImageBrush Image) : this(Image.ImageSource) { }

        public ImageSource ToImageSource()
        {
            var Stream = new MemoryStream();
            Pic.Save(Stream, ImageFormat.Png);
            Stream.Position = 0;
            // OnLoad reads the whole PNG now, and Freeze makes the result immutable so that WPF
            // can use it from other threads.
            var Result = BitmapFrame.Create(Stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            Result.Freeze();
            return Result;
        }
        public ImageBrush ToImageBrush() => new(ToImageSource());

        /// <summary>Points a resource address that names another build of the launcher at AssemblyName.</summary>
        internal static string NormalizeResourceUri(string Value, string? AssemblyName) =>
            AssemblyName is null || Value is null ? Value! : OtherBuild.Replace(Value, "${Root}/" + AssemblyName + ";component/");

        private static readonly Regex OtherBuild = new(@"\A(?<Root>(?:pack://application:,,,)?)/(?:Plain(?: |%20)Craft(?: |%20)Launcher(?: |%20)2|PCL_Max|LivingPCL);component/",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Clip and RotateFlip build their results here. Override it to return a derived type.
        /// </summary>
        protected virtual LegacyBitmap Wrap(Bitmap Image) => new(Image);

        public LegacyBitmap Clip(int X, int Y, int Width, int Height) =>
            Wrap(Pic.Clone(new Rectangle(X, Y, Width, Height), Pic.PixelFormat));

        public LegacyBitmap RotateFlip(RotateFlipType Type)
        {
            // Cloning first leaves Pic unchanged; only the copy is rotated.
            var Result = (Bitmap)Pic.Clone();
            Result.RotateFlip(Type);
            return Wrap(Result);
        }

        public void Save(string FilePath) => Pic.Save(FilePath);
    }
}
