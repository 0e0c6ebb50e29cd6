// Stand-in for Android.Graphics.Drawables (Xamarin.Android): bitmap and nine-patch drawables drawn through SkiaSharp.
using System;
using Android.Content.Res;
using SkiaSharp;

namespace Android.Graphics.Drawables
{
    public abstract class Drawable : IDisposable
    {
        public Rect Bounds { get; set; } = new Rect();

        public void SetBounds(int left, int top, int right, int bottom) { Bounds = new Rect(left, top, right, bottom); }
        public abstract void Draw(Canvas canvas);
        public void Dispose() { }
    }

    public class BitmapDrawable : Drawable
    {
        Shader.TileMode? tileX, tileY;

        public BitmapDrawable(Resources res, Bitmap bitmap) { Bitmap = bitmap; }

        public Bitmap Bitmap { get; private set; }

        public void SetTileModeXY(Shader.TileMode xmode, Shader.TileMode ymode) { tileX = xmode; tileY = ymode; }

        public override void Draw(Canvas canvas)
        {
            if (tileX == null)
            {
                canvas.DrawBitmap(Bitmap, null, Bounds, null);
                return;
            }
            // tiles start at the bounds' corner, as Android's BitmapDrawable shader does
            using (SKShader shader = SKShader.CreateBitmap(Bitmap.Sk, ToSk(tileX.Value), ToSk(tileY.Value), SKMatrix.CreateTranslation(Bounds.Left, Bounds.Top)))
            using (SKPaint paint = new SKPaint { Shader = shader })
                canvas.Sk.DrawRect(Bounds.ToSk(), paint);
        }

        static SKShaderTileMode ToSk(Shader.TileMode mode)
        {
            return mode == Shader.TileMode.Repeat ? SKShaderTileMode.Repeat : mode == Shader.TileMode.Mirror ? SKShaderTileMode.Mirror : SKShaderTileMode.Clamp;
        }
    }

    /// <summary>Stretches the bitmap's centre (inside the padding) and keeps its edges and corners.</summary>
    public class NinePatchDrawable : Drawable
    {
        readonly Bitmap bitmap;
        readonly Rect padding;

        /// <summary>
        /// The chunk is ignored, so the stretched centre comes from the padding; Android takes the
        /// stretchable areas from the chunk.
        /// </summary>
        public NinePatchDrawable(Resources res, Bitmap bitmap, byte[] chunk, Rect padding, string srcName)
        {
            this.bitmap = bitmap;
            this.padding = padding ?? new Rect();
        }

        public override void Draw(Canvas canvas)
        {
            var center = new SKRectI(padding.Left, padding.Top, Math.Max(padding.Left + 1, bitmap.Width - padding.Right), Math.Max(padding.Top + 1, bitmap.Height - padding.Bottom));
            using (SKImage image = SKImage.FromBitmap(bitmap.Sk))
                canvas.Sk.DrawImageNinePatch(image, center, Bounds.ToSk(), SKFilterMode.Linear);
        }
    }
}
