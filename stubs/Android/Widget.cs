// Stand-in for Android.Widget: the widgets with their events (text changed, click, checked, item selected), adapters and toasts.
using System;
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Util;
using Android.Views;

namespace Android.Widget
{
    public enum ToastLength { Short = 0, Long = 1 }

    /// <summary>Shown toasts are recorded in Host.Toasts.</summary>
    public partial class Toast : Java.Lang.Object
    {
        Toast(Context context, string text, ToastLength duration) { Context = context; Text = text; Duration = duration; }
        public Context Context { get; }
        public string Text { get; }
        public ToastLength Duration { get; }
        public GravityFlags Gravity { get; private set; } = GravityFlags.Bottom;
        public static Toast MakeText(Context context, string text, ToastLength duration) { return new Toast(context, text, duration); }
        /// <summary>
        /// The offsets are ignored here; Android also shifts the toast by xOffset and yOffset.
        /// </summary>
        public void SetGravity(GravityFlags gravity, int xOffset, int yOffset) { Gravity = gravity; }
        public void Show() { Host.Record(Host.Toasts, this); }
        public override string ToString() { return Text; }
    }

    public partial class LinearLayout : ViewGroup
    {
        public LinearLayout(Context context) : base(context) { }
        public LinearLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }
    }

    public partial class FrameLayout : ViewGroup
    {
        public FrameLayout(Context context) : base(context) { }
        public FrameLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public new partial class LayoutParams : ViewGroup.LayoutParams { public LayoutParams(int width, int height) : base(width, height) { } }
    }

    public partial class TextView : View
    {
        string text = "";
        public TextView(Context context) : base(context) { }
        public TextView(Context context, IAttributeSet attrs) : base(context, attrs) { }

        public event EventHandler<Android.Text.TextChangedEventArgs> TextChanged;
        public int CurrentTextColor { get; private set; } = Color.Black.ToArgb();
        public void SetTextColor(Color color) { CurrentTextColor = color.ToArgb(); }

        /// <summary>Setting it (as typing does) raises TextChanged.</summary>
        public string Text
        {
            get { return text; }
            set
            {
                var before = text.Length;
                text = value ?? "";
                TextChanged?.Invoke(this, new Android.Text.TextChangedEventArgs(text, 0, before, text.Length));
            }
        }
    }

    public partial class EditText : TextView
    {
        public EditText(Context context) : base(context) { }
        public EditText(Context context, IAttributeSet attrs) : base(context, attrs) { }
    }

    public partial class Button : TextView
    {
        public Button(Context context) : base(context) { }
        public Button(Context context, IAttributeSet attrs) : base(context, attrs) { }
    }

    public partial class CompoundButton : Button
    {
        bool isChecked;
        public CompoundButton(Context context) : base(context) { }
        public CompoundButton(Context context, IAttributeSet attrs) : base(context, attrs) { }

        public event EventHandler<CheckedChangeEventArgs> CheckedChange;

        /// <summary>A change raises CheckedChange.</summary>
        public bool Checked
        {
            get { return isChecked; }
            set
            {
                if (isChecked == value) return;
                isChecked = value;
                CheckedChange?.Invoke(this, new CheckedChangeEventArgs(value));
            }
        }

        /// <summary>A tap toggles the box, then calls the click listener.</summary>
        public override bool PerformClick() { Checked = !Checked; return base.PerformClick(); }

        public partial class CheckedChangeEventArgs : EventArgs
        {
            public CheckedChangeEventArgs(bool isChecked) { IsChecked = isChecked; }
            public bool IsChecked { get; }
        }
    }

    public partial class CheckBox : CompoundButton
    {
        public CheckBox(Context context) : base(context) { }
        public CheckBox(Context context, IAttributeSet attrs) : base(context, attrs) { }
    }

    public partial class ImageView : View
    {
        public ImageView(Context context) : base(context) { }
        public ImageView(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public Drawable Drawable { get; private set; }
        public ColorFilter ColorFilter { get; private set; }
        public void SetImageBitmap(Bitmap bm) { Drawable = bm == null ? null : new BitmapDrawable(Context?.Resources, bm); }
        /// <summary>Tints the image with the colour (SrcAtop), as Android does.</summary>
        public void SetColorFilter(Color color) { ColorFilter = new PorterDuffColorFilter(color, PorterDuff.Mode.SrcAtop); }
        public void SetColorFilter(ColorFilter cf) { ColorFilter = cf; }
    }

    public partial class ImageButton : ImageView
    {
        public ImageButton(Context context) : base(context) { }
        public ImageButton(Context context, IAttributeSet attrs) : base(context, attrs) { }
    }

    public partial class ProgressBar : View
    {
        public ProgressBar(Context context) : base(context) { }
        public ProgressBar(Context context, IAttributeSet attrs) : base(context, attrs) { }
        /// <summary>
        /// Stored unclamped; Android's ProgressBar clamps it into range, which here only Slide
        /// does.
        /// </summary>
        public int Progress { get; set; }
        public int Max { get; set; } = 100;
    }

    public partial class SeekBar : ProgressBar
    {
        public SeekBar(Context context) : base(context) { }
        public SeekBar(Context context, IAttributeSet attrs) : base(context, attrs) { }

        public event EventHandler<StopTrackingTouchEventArgs> StopTrackingTouch;

        /// <summary>The host's part: the user drags the thumb to progress and lets go.</summary>
        public void Slide(int progress)
        {
            // Only StopTrackingTouch is raised; on Android a drag also raises StartTrackingTouch
            // and ProgressChanged.
            Progress = Math.Max(0, Math.Min(Max, progress));
            StopTrackingTouch?.Invoke(this, new StopTrackingTouchEventArgs(this));
        }

        public partial class StopTrackingTouchEventArgs : EventArgs
        {
            public StopTrackingTouchEventArgs(SeekBar seekBar) { SeekBar = seekBar; }
            public SeekBar SeekBar { get; }
        }
    }

    public interface IAdapter
    {
        int Count { get; }
        long GetItemId(int position);
        View GetView(int position, View convertView, ViewGroup parent);
    }

    public interface IListAdapter : IAdapter { }

    public interface ISpinnerAdapter : IAdapter { }

    public abstract partial class BaseAdapter : Java.Lang.Object, IListAdapter, ISpinnerAdapter
    {
        internal event Action Changed;
        public abstract int Count { get; }
        public abstract long GetItemId(int position);
        public abstract View GetView(int position, View convertView, ViewGroup parent);
        public void NotifyDataSetChanged() { Changed?.Invoke(); }
    }

    public abstract partial class BaseAdapter<T> : BaseAdapter
    {
        public abstract T this[int position] { get; }
    }

    public partial class ArrayAdapter : BaseAdapter
    {
        readonly Context context;
        readonly int resource;
        readonly IList<string> items;
        int dropDownResource;

        public ArrayAdapter(Context context, int textViewResourceId, IList<string> objects) { this.context = context; resource = textViewResourceId; items = objects; }

        /// <summary>Items from the string array the caller registered under textArrayResId.</summary>
        public static ArrayAdapter CreateFromResource(Context context, int textArrayResId, int textViewResId)
        {
            return new ArrayAdapter(context, textViewResId, context.Resources.GetStringArray(textArrayResId));
        }

        public void SetDropDownViewResource(int resource) { dropDownResource = resource; }
        public override int Count => items.Count;
        public override long GetItemId(int position) { return position; }

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            bool known;
            lock (Host.Layouts) known = Host.Layouts.ContainsKey(resource);
            // A layout not registered in Host.Layouts gives a plain TextView, where Android fails
            // to inflate an unknown resource.
            var v = convertView ?? (known ? LayoutInflater.From(context).Inflate(resource, null) : new TextView(context));
            // A view that is not a TextView is returned without its text; Android's ArrayAdapter
            // throws instead.
            if (v is TextView t) t.Text = items[position];
            return v;
        }
    }

    public abstract partial class AdapterView : ViewGroup
    {
        protected AdapterView(Context context) : base(context) { }

        public partial class ItemSelectedEventArgs : EventArgs
        {
            public ItemSelectedEventArgs(AdapterView parent, View view, int position, long id) { Parent = parent; View = view; Position = position; Id = id; }
            public AdapterView Parent { get; }
            public View View { get; }
            public int Position { get; }
            public long Id { get; }
        }
    }

    public partial class ListView : AdapterView
    {
        IListAdapter adapter;
        public ListView(Context context) : base(context) { }

        /// <summary>The list shows one child view per item, rebuilt when the adapter reports a change.</summary>
        public IListAdapter Adapter
        {
            get { return adapter; }
            set
            {
                if (adapter is BaseAdapter old) old.Changed -= Layout;
                adapter = value;
                if (adapter is BaseAdapter b) b.Changed += Layout;
                Layout();
            }
        }

        /// <summary>
        /// Builds every item's view at once with no reuse; Android's ListView makes only the
        /// visible rows and recycles them.
        /// </summary>
        void Layout()
        {
            while (ChildCount > 0) RemoveView(GetChildAt(0));
            if (adapter != null)
                for (int i = 0; i < adapter.Count; i++) AddView(adapter.GetView(i, null, this));
        }
    }

    public partial class Spinner : AdapterView
    {
        ISpinnerAdapter adapter;
        int notified = -1;

        public Spinner(Context context) : base(context) { }
        /// <summary>
        /// attrs is dropped, unlike Android, which applies them.
        /// </summary>
        public Spinner(Context context, IAttributeSet attrs) : base(context) { }

        public event EventHandler<ItemSelectedEventArgs> ItemSelected;

        public int SelectedItemPosition { get; private set; } = -1;

        public ISpinnerAdapter Adapter
        {
            get { return adapter; }
            set { adapter = value; SetSelection(adapter != null && adapter.Count > 0 ? 0 : -1); }
        }

        /// <summary>
        /// As on Android, ItemSelected follows at the next layout pass on the main thread, and only
        /// when the position differs from the one last reported (the first one included).
        /// </summary>
        public void SetSelection(int position)
        {
            SelectedItemPosition = position;
            Host.Post(() =>
            {
                if (SelectedItemPosition == notified || SelectedItemPosition < 0) return;
                notified = SelectedItemPosition;
                ItemSelected?.Invoke(this, new ItemSelectedEventArgs(this, null, notified, adapter.GetItemId(notified)));
            });
        }
    }
}
