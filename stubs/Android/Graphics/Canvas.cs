// Stand-in for Android.Graphics Canvas, Paint, Rect, Shader and colour filters (Xamarin.Android), handed on to SkiaSharp.
using System;
using SkiaSharp;

namespace Android.Graphics
{
    public class Canvas : IDisposable
    {
        internal SKCanvas Sk;

        public Canvas(Bitmap bitmap) { Sk = new SKCanvas(bitmap.Sk); }

        /// <summary>
        /// Density is only stored and drawing here ignores it, whereas Android scales drawn bitmaps
        /// by their density against the canvas's.
        /// </summary>
        public int Density { get; set; }

        public void DrawColor(Color color) { Sk.DrawColor(color.ToSk(), SKBlendMode.SrcOver); }
        public void Translate(float dx, float dy) { Sk.Translate(dx, dy); }

        public void DrawBitmap(Bitmap bitmap, Rect src, Rect dst, Paint paint)
        {
            using (SKPaint p = paint == null ? new SKPaint() : paint.ToSk())
            using (SKImage image = SKImage.FromBitmap(bitmap.Sk))
                Sk.DrawImage(image, src == null ? new SKRect(0, 0, bitmap.Width, bitmap.Height) : src.ToSk(), dst.ToSk(), new SKSamplingOptions(SKFilterMode.Linear), p);
        }

        public void DrawText(string text, float x, float y, Paint paint)
        {
            SKTextAlign align = paint.TextAlign == Paint.Align.Center ? SKTextAlign.Center : paint.TextAlign == Paint.Align.Right ? SKTextAlign.Right : SKTextAlign.Left;
            using (SKPaint p = paint.ToSk())
            using (SKFont f = paint.ToSkFont())
                Sk.DrawText(text, x, y, align, f, p);
        }

        public void Dispose() { if (Sk != null) { Sk.Flush(); Sk.Dispose(); Sk = null; } }
    }

    public class Paint : IDisposable
    {
        public enum Align { Left, Center, Right }

        public Color Color { get; set; } = Color.Black;
        public float TextSize { get; set; } = 12;
        public Align TextAlign { get; set; }
        public bool AntiAlias { get; set; }

        public float MeasureText(string text) { using (SKFont f = ToSkFont()) return f.MeasureText(text); }

        internal SKPaint ToSk() { return new SKPaint { Color = Color.ToSk(), IsAntialias = AntiAlias }; }
        internal SKFont ToSkFont() { return new SKFont(SKTypeface.Default, TextSize) { Edging = AntiAlias ? SKFontEdging.Antialias : SKFontEdging.Alias }; }

        public void Dispose() { }
    }

    public class Rect
    {
        public Rect() { }
        public Rect(int left, int top, int right, int bottom) { Left = left; Top = top; Right = right; Bottom = bottom; }

        public int Left { get; set; }
        public int Top { get; set; }
        public int Right { get; set; }
        public int Bottom { get; set; }

        internal SKRect ToSk() { return new SKRect(Left, Top, Right, Bottom); }
    }

    public class Shader
    {
        public enum TileMode { Clamp, Repeat, Mirror }
    }

    public class PorterDuff
    {
        public enum Mode { Clear, Src, Dst, SrcOver, DstOver, SrcIn, DstIn, SrcOut, DstOut, SrcAtop, DstAtop, Xor, Darken, Lighten, Multiply, Screen, Add, Overlay }
    }

    public class ColorFilter { }

    public class PorterDuffColorFilter : ColorFilter
    {
        public PorterDuffColorFilter(Color color, PorterDuff.Mode mode) { Color = color; Mode = mode; }

        public Color Color { get; private set; }
        public PorterDuff.Mode Mode { get; private set; }
    }
}
