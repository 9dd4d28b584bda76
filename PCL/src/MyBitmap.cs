/*
 * Wraps a bitmap in the shared PCLCS.LegacyBitmap base and converts freely between GDI+ Image and
 * Bitmap and WPF ImageSource and ImageBrush. Every constructor passes its argument straight to the
 * base. Only the string constructor also passes the static BitmapHost, which supplies how
 * resources are found and how warnings are logged. The implicit operators turn null into null in
 * both directions. Wrap is overridden so that bitmaps created through it are MyBitmap instances,
 * which the casts in Clip and RotateFlip expect.
 */
using System;
using System.Drawing;
using System.Windows.Media;

namespace PCL
{
    public class MyBitmap : PCLCS.LegacyBitmap
    {
        public MyBitmap() { }
        /// <summary>
        /// Shared by every instance built from a path or resource name. Resource lookups go through
        /// the application's resource dictionary and are cast directly to Bitmap. Warnings are
        /// logged with trace behaviour.
        /// </summary>
        private static readonly PCLCS.LegacyBitmapHost BitmapHost = new PCLCS.LegacyBitmapHost(typeof(MyBitmap).Assembly.GetName().Name, Key => (Bitmap)PCL.My.MyWpfExtension.Application.TryFindResource(Key), (Error, Message) => MeloongCore.Logger.Warn(Error, Message, MeloongCore.LogBehavior.Trace), Application.PrepareWebP);
        public MyBitmap(string FilePathOrResourceName) : base(FilePathOrResourceName, BitmapHost) { }
        public MyBitmap(ImageSource Image) : base(Image) { }
        public MyBitmap(Image Image) : base(Image) { }
        public MyBitmap(Bitmap Image) : base(Image) { }
        public MyBitmap(ImageBrush Image) : base(Image) { }

        public static implicit operator MyBitmap(Image Image)
        {
            // A null source gives a null MyBitmap instead of a wrapper around null.
            if (Image is null) return null!;
            return new MyBitmap(Image);
        }

        public static implicit operator Image(MyBitmap Image)
        {
            if (Image is null) return null!;
            // Both the Image and Bitmap conversions hand back the same underlying Pic object.
            return Image.Pic;
        }

        public static implicit operator MyBitmap(ImageSource Image)
        {
            if (Image is null) return null!;
            return new MyBitmap(Image);
        }

        public static implicit operator ImageSource(MyBitmap Image)
        {
            if (Image is null) return null!;
            return Image.ToImageSource();
        }

        public static implicit operator MyBitmap(Bitmap Image)
        {
            if (Image is null) return null!;
            return new MyBitmap(Image);
        }

        public static implicit operator Bitmap(MyBitmap Image)
        {
            if (Image is null) return null!;
            return Image.Pic;
        }

        public static implicit operator MyBitmap(ImageBrush Image)
        {
            if (Image is null) return null!;
            return new MyBitmap(Image);
        }

        public static implicit operator ImageBrush(MyBitmap Image)
        {
            if (Image is null) return null!;
            return Image.ToImageBrush();
        }

        /// <summary>
        /// Uses this assembly's name, matching the name passed to BitmapHost.
        /// </summary>
        public static string NormalizeResourceUri(string Value) => NormalizeResourceUri(Value, typeof(MyBitmap).Assembly.GetName().Name);

        protected override PCLCS.LegacyBitmap Wrap(Bitmap Image) => new MyBitmap(Image);
        public MyBitmap Clip(int X, int Y, int Width, int Height) => (MyBitmap)base.Clip(X, Y, Width, Height);
        public MyBitmap RotateFlip(RotateFlipType Type) => (MyBitmap)base.RotateFlip(Type);
        public void Save(string FilePath) => base.Save(FilePath);
    }
}
