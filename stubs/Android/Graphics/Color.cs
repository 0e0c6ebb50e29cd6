// Stand-in for Android.Graphics.Color (Xamarin.Android): an ARGB colour value.
using SkiaSharp;

namespace Android.Graphics
{
    public struct Color
    {
        public Color(int argb) { A = (byte)(argb >> 24); R = (byte)(argb >> 16); G = (byte)(argb >> 8); B = (byte)argb; }
        public Color(int r, int g, int b) : this(r, g, b, 255) { }
        public Color(int r, int g, int b, int a) { A = (byte)a; R = (byte)r; G = (byte)g; B = (byte)b; }

        public byte A { get; set; }
        public byte R { get; set; }
        public byte G { get; set; }
        public byte B { get; set; }

        public int ToArgb() { return (A << 24) | (R << 16) | (G << 8) | B; }
        public override string ToString() { return string.Format("#{0:X8}", ToArgb()); }
        public override bool Equals(object obj) { return obj is Color c && c.ToArgb() == ToArgb(); }
        public override int GetHashCode() { return ToArgb(); }
        public static bool operator ==(Color a, Color b) { return a.ToArgb() == b.ToArgb(); }
        public static bool operator !=(Color a, Color b) { return a.ToArgb() != b.ToArgb(); }

        internal SKColor ToSk() { return new SKColor(R, G, B, A); }

        public static Color Black { get { return new Color(0, 0, 0); } }
        public static Color White { get { return new Color(255, 255, 255); } }
        public static Color Gray { get { return new Color(0x88, 0x88, 0x88); } }
        public static Color Red { get { return new Color(255, 0, 0); } }
    }
}
