// Stand-in for Android.Graphics.Bitmap and BitmapFactory (Xamarin.Android), handed on to SkiaSharp.
using System;
using System.IO;
using System.Threading.Tasks;
using SkiaSharp;

namespace Android.Graphics
{
    public class Bitmap : IDisposable
    {
        public enum CompressFormat { Jpeg, Png, Webp }
        public enum Config { Alpha8, Rgb565, Argb4444, Argb8888 }

        internal SKBitmap Sk;

        internal Bitmap(SKBitmap sk) { Sk = sk; }

        public int Width { get { return Sk.Width; } }
        public int Height { get { return Sk.Height; } }

        public static Bitmap CreateBitmap(int width, int height, Config config)
        {
            // Alpha8 becomes RGBA in this stub, unlike Android, which keeps an alpha-only bitmap.
            var sk = new SKBitmap(width, height, config == Config.Rgb565 ? SKColorType.Rgb565 : SKColorType.Rgba8888, SKAlphaType.Premul);
            sk.Erase(SKColors.Transparent);
            return new Bitmap(sk);
        }

        public int GetPixel(int x, int y) { return (int)(uint)Sk.GetPixel(x, y); }

        public bool Compress(CompressFormat format, int quality, Stream stream)
        {
            var f = format == CompressFormat.Png ? SKEncodedImageFormat.Png : format == CompressFormat.Webp ? SKEncodedImageFormat.Webp : SKEncodedImageFormat.Jpeg;
            using (SKData data = Sk.Encode(f, quality))
            {
                if (data == null) return false;
                data.SaveTo(stream);
                return true;
            }
        }

        public void Recycle() { if (Sk != null) { Sk.Dispose(); Sk = null; } }
        public void Dispose() { Recycle(); }
    }

    public class BitmapFactory
    {
        public class Options
        {
            public bool InJustDecodeBounds { get; set; }
            public int InSampleSize { get; set; }
            public int OutWidth { get; set; }
            public int OutHeight { get; set; }
        }

        public static Bitmap DecodeFile(string pathName) { return DecodeFile(pathName, null); }

        public static Bitmap DecodeFile(string pathName, Options opts)
        {
            byte[] data;
            try { data = File.ReadAllBytes(pathName); }
            catch (Exception) { return null; }
            return DecodeByteArray(data, 0, data.Length, opts);
        }

        public static Task<Bitmap> DecodeFileAsync(string pathName) { return Task.Run(() => DecodeFile(pathName, null)); }
        // As on Android: bounds only when asked, a power-of-two sample size, null for what is no image.
        public static Bitmap DecodeByteArray(byte[] data, int offset, int length, Options opts)
        {
            using (SKData skData = SKData.CreateCopy(new ReadOnlySpan<byte>(data, offset, length)))
            using (SKCodec codec = SKCodec.Create(skData))
            {
                if (codec == null) return null;
                int sample = 1;
                while (opts != null && sample * 2 <= opts.InSampleSize) sample *= 2;
                if (opts != null)
                {
                    opts.OutWidth = opts.InJustDecodeBounds ? codec.Info.Width : codec.Info.Width / sample;
                    opts.OutHeight = opts.InJustDecodeBounds ? codec.Info.Height : codec.Info.Height / sample;
                    if (opts.InJustDecodeBounds) return null;
                }
                SKBitmap sk = SKBitmap.Decode(codec);
                if (sk == null) return null;
                if (sample > 1)
                {
                    SKBitmap scaled = sk.Resize(new SKImageInfo(Math.Max(1, sk.Width / sample), Math.Max(1, sk.Height / sample)), new SKSamplingOptions(SKFilterMode.Linear));
                    sk.Dispose();
                    sk = scaled;
                }
                return new Bitmap(sk);
            }
        }
    }
}
