using System.IO;
using System.Threading.Tasks;
using Android.Graphics;

namespace AppLib
{
    public static class Imaging
    {
        // Decoded bitmaps (thumbnails, previews) keep at least this many pixels on each side.
        private const int DecodeMinSize = 320;
        // CompressImageEx brings an image's longer side down below twice this.
        private const int CompressMaxSize = 1280;

        /// <summary>
        /// Reads an image file scaled down by powers of two while both sides stay at least
        /// DecodeMinSize; null when the file is not a readable image.
        /// </summary>
        public static Bitmap DecodeBitmap(string filePath)
        {
            return Decode(filePath, DecodeMinSize, false);
        }

        public static Task<Bitmap> DecodeBitmapAsync(string filePath)
        {
            return Task.Run(() => DecodeBitmap(filePath));
        }

        /// <summary>
        /// Writes the bitmap to filePath in the given format; false when it cannot be written.
        /// </summary>
        public static bool CompressBitmapToFileEx(Bitmap bmp, string filePath, Bitmap.CompressFormat format, int quality)
        {
            try
            {
                using (FileStream fs = new FileStream(filePath, FileMode.Create))
                    return bmp.Compress(format, quality, fs);
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Rewrites an image file in place: scaled down by powers of two while its longer side
        /// exceeds CompressMaxSize, then saved as JPEG at quality 80 (PNG files stay PNG). A file
        /// that is not a readable image is left as it is.
        /// </summary>
        public static bool CompressImageEx(string filePath)
        {
            using (Bitmap bmp = Decode(filePath, CompressMaxSize, true))
            {
                if (bmp == null)
                    return false;
                Bitmap.CompressFormat format = Path.GetExtension(filePath).ToLower() == ".png" ? Bitmap.CompressFormat.Png : Bitmap.CompressFormat.Jpeg;
                return CompressBitmapToFileEx(bmp, filePath, format, 80);
            }
        }

        private static Bitmap Decode(string filePath, int size, bool shrinkLongerSide)
        {
            try
            {
                BitmapFactory.Options bounds = new BitmapFactory.Options() { InJustDecodeBounds = true };
                BitmapFactory.DecodeFile(filePath, bounds);
                if (bounds.OutWidth <= 0 || bounds.OutHeight <= 0)
                    return null;

                int sample = 1;
                if (shrinkLongerSide)
                {
                    while (System.Math.Max(bounds.OutWidth, bounds.OutHeight) / sample > size)
                        sample *= 2;
                }
                else
                {
                    while (bounds.OutWidth / (sample * 2) >= size && bounds.OutHeight / (sample * 2) >= size)
                        sample *= 2;
                }
                return BitmapFactory.DecodeFile(filePath, new BitmapFactory.Options() { InSampleSize = sample });
            }
            catch (System.Exception)
            {
                return null;
            }
        }
    }
}
