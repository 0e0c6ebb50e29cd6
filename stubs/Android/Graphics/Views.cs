// Stand-in for the graphics members of Xamarin.Android's core classes: colours and drawables from the resource registry, text colour, image bitmap and colour filter.
using Android.App;
using Android.Graphics;
using Android.Graphics.Drawables;

namespace Android.Content.Res
{
    public partial class Resources
    {
        public Color GetColor(int id) { return (Color)Host.Value(id); }
        public Drawable GetDrawable(int id) { return (Drawable)Host.Value(id); }
    }
}

namespace Android.Widget
{
    public partial class TextView
    {
        public int CurrentTextColor { get; private set; } = Color.Black.ToArgb();
        public void SetTextColor(Color color) { CurrentTextColor = color.ToArgb(); }
    }

    public partial class ImageView
    {
        public Drawable Drawable { get; private set; }
        public ColorFilter ColorFilter { get; private set; }

        public void SetImageBitmap(Bitmap bm) { Drawable = bm == null ? null : new BitmapDrawable(Android.Content.Res.Resources.Shared, bm); }
        public void SetColorFilter(Color color) { ColorFilter = new PorterDuffColorFilter(color, PorterDuff.Mode.SrcAtop); }
        public void SetColorFilter(ColorFilter cf) { ColorFilter = cf; }
    }
}
