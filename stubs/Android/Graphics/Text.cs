// Stand-in for Android.Text (Xamarin.Android): TextPaint, StaticLayout (word-wrapped text drawn through SkiaSharp) and the text-changed event data.
using System;
using System.Collections.Generic;
using Android.Graphics;
using SkiaSharp;

namespace Android.Text
{
    public class TextPaint : Paint { }

    public abstract class Layout : IDisposable
    {
        public enum Alignment { AlignNormal, AlignOpposite, AlignCenter }

        public abstract int Height { get; }
        public abstract void Draw(Canvas canvas);
        public void Dispose() { }
    }

    public class StaticLayout : Layout
    {
        readonly TextPaint paint;
        readonly int width;
        readonly Alignment align;
        readonly List<string> lines = new List<string>();
        readonly float lineHeight, ascent, topPad;
        readonly int height;

        public StaticLayout(string source, TextPaint paint, int width, Alignment align, float spacingmult, float spacingadd, bool includepad)
        {
            this.paint = paint;
            this.width = width;
            this.align = align;
            using (SKFont font = paint.ToSkFont())
            {
                SKFontMetrics m = font.Metrics;
                ascent = m.Ascent;
                topPad = includepad ? m.Ascent - m.Top : 0;
                lineHeight = (m.Descent - m.Ascent) * spacingmult + spacingadd;
                foreach (string paragraph in (source ?? "").Split('\n')) Wrap(font, paragraph);
                float bottomPad = includepad ? m.Bottom - m.Descent : 0;
                // as on Android, the last line carries no extra spacing
                height = (int)Math.Ceiling(topPad + lineHeight * lines.Count - (lineHeight - (m.Descent - m.Ascent)) + bottomPad);
            }
        }

        // breaks after the last space that fits, or inside a word longer than the width
        void Wrap(SKFont font, string text)
        {
            do
            {
                int end = Math.Min(text.Length, Math.Max(1, font.BreakText(text, width, out float measured)));
                if (end < text.Length)
                {
                    int space = text.LastIndexOf(' ', end - 1, end);
                    if (space > 0) end = space + 1;
                }
                lines.Add(text.Substring(0, end).TrimEnd(' '));
                text = text.Substring(end);
            } while (text.Length > 0);
        }

        public override int Height { get { return height; } }

        public override void Draw(Canvas canvas)
        {
            for (int i = 0; i < lines.Count; i++)
            {
                float lineWidth = paint.MeasureText(lines[i]);
                float x = align == Alignment.AlignCenter ? (width - lineWidth) / 2 : align == Alignment.AlignOpposite ? width - lineWidth : 0;
                canvas.DrawText(lines[i], x, topPad + i * lineHeight - ascent, paint);
            }
        }
    }

    public class TextChangedEventArgs : EventArgs
    {
        public TextChangedEventArgs(IEnumerable<char> text, int start, int before, int after)
        {
            Text = text; Start = start; BeforeCount = before; AfterCount = after;
        }

        public IEnumerable<char> Text { get; private set; }
        public int Start { get; private set; }
        public int BeforeCount { get; private set; }
        public int AfterCount { get; private set; }
    }
}
