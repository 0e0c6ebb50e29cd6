// Stand-in for Android.Views (+InputMethods) and Android.Util: a view tree in memory, the window and the screen.
using System;
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Util;

namespace Android.Util
{
    public interface IAttributeSet { }
}

namespace Android.Views
{
    public enum ViewStates { Visible = 0, Invisible = 4, Gone = 8 }

    [Flags]
    public enum GravityFlags { NoGravity = 0, CenterHorizontal = 1, Left = 3, Right = 5, CenterVertical = 16, Center = 17, Top = 48, Bottom = 80, Start = 8388611, End = 8388613 }

    public enum SurfaceOrientation { Rotation0 = 0, Rotation90 = 1, Rotation180 = 2, Rotation270 = 3 }

    [Flags]
    public enum WindowManagerFlags { KeepScreenOn = 128, Fullscreen = 1024, Secure = 8192 }

    public interface IMenuItem { int ItemId { get; } }

    public enum FocusSearchDirection { Backward = 1, Forward = 2, Left = 17, Up = 33, Right = 66, Down = 130 }
    public enum Keycode { Back = 4, Enter = 66 }
    public enum KeyEventActions { Down = 0, Up = 1 }

    public partial class KeyEvent : Java.Lang.Object
    {
        public KeyEvent(KeyEventActions action, Keycode code) { Action = action; KeyCode = code; }
        public KeyEventActions Action { get; }
        public Keycode KeyCode { get; }
    }

    public partial class View : Java.Lang.Object
    {
        static readonly IBinder windowToken = new Binder();
        static View focused;

        public View(Context context) { Context = context; }
        public View(Context context, IAttributeSet attrs) : this(context) { }

        public Context Context { get; }
        public int Id { get; set; } = -1;
        public ViewGroup Parent { get; internal set; }
        public ViewStates Visibility { get; set; }
        public virtual bool Enabled { get; set; } = true;
        public bool Clickable { get; set; }
        /// <summary>
        /// True by default here; a plain Android view is not focusable unless made so.
        /// </summary>
        public bool Focusable { get; set; } = true;
        public bool IsFocused => focused == this;
        public ViewGroup.LayoutParams LayoutParameters { get; set; }
        /// <summary>
        /// One token shared by all views here; on Android it is null until the view is attached to
        /// a window.
        /// </summary>
        public IBinder WindowToken => windowToken;

        public event EventHandler Click;

        /// <summary>A tap: calls the click listener; true if there is one.</summary>
        public virtual bool PerformClick()
        {
            var h = Click;
            h?.Invoke(this, EventArgs.Empty);
            return h != null;
        }

        /// <summary>Moves the focus here (an editor brings up the soft keypad); both views hear of it.</summary>
        public bool RequestFocus()
        {
            // A disabled view still takes focus here; Android refuses it.
            if (!Focusable || Visibility != ViewStates.Visible) return false;
            if (focused == this) return true;
            var old = focused;
            focused = this;
            old?.OnFocusChanged(false, FocusSearchDirection.Forward, null);
            if (this is Android.Widget.EditText) Android.Views.InputMethods.InputMethodManager.Instance.ShowSoftInput(this, 0);
            OnFocusChanged(true, FocusSearchDirection.Forward, null);
            return true;
        }

        protected virtual void OnFocusChanged(bool gainFocus, FocusSearchDirection direction, Android.Graphics.Rect previouslyFocusedRect) { }

        /// <summary>A key event before the soft keypad handles it (Back while it is up).</summary>
        public bool DispatchKeyEventPreIme(KeyEvent e) { return OnKeyPreIme(e.KeyCode, e); }
        public virtual bool OnKeyPreIme(Keycode keyCode, KeyEvent e)
        {
            if (keyCode == Keycode.Back && e.Action == KeyEventActions.Up) Android.Views.InputMethods.InputMethodManager.Instance.HideSoftInputFromWindow(WindowToken, 0);
            return false;
        }
        public void BringToFront() { }

        public virtual View FindViewById(int id) { return id == Id ? this : null; }
        public T FindViewById<T>(int id) where T : View { return (T)FindViewById(id); }
    }

    public partial class ViewGroup : View
    {
        readonly List<View> children = new List<View>();

        public ViewGroup(Context context) : base(context) { }
        public ViewGroup(Context context, IAttributeSet attrs) : base(context, attrs) { }

        public int ChildCount => children.Count;
        public View GetChildAt(int index) { return children[index]; }
        /// <summary>
        /// A child that already has a parent is moved here; Android throws IllegalStateException.
        /// </summary>
        public void AddView(View child) { children.Add(child); child.Parent = this; }
        public void AddView(View child, LayoutParams @params) { child.LayoutParameters = @params; AddView(child); }
        public void RemoveView(View view) { if (children.Remove(view)) view.Parent = null; }

        /// <summary>Depth first, as Android looks views up.</summary>
        public override View FindViewById(int id)
        {
            if (id == Id) return this;
            foreach (var c in children)
            {
                var v = c.FindViewById(id);
                if (v != null) return v;
            }
            return null;
        }

        public partial class LayoutParams : Java.Lang.Object
        {
            public const int MatchParent = -1;
            public const int WrapContent = -2;
            public LayoutParams(int width, int height) { Width = width; Height = height; }
            public int Width { get; set; }
            public int Height { get; set; }
        }
    }

    /// <summary>Builds the view tree the caller registered for a layout id (Host.Layouts).</summary>
    public partial class LayoutInflater : Java.Lang.Object
    {
        readonly Context context;
        LayoutInflater(Context context) { this.context = context; }
        public static LayoutInflater From(Context context) { return new LayoutInflater(context); }

        public View Inflate(int resource, ViewGroup root)
        {
            Func<Context, View> make;
            lock (Host.Layouts)
                if (!Host.Layouts.TryGetValue(resource, out make))
                    throw new Android.Content.Res.Resources.NotFoundException("Resource ID #0x" + resource.ToString("x"));
            var v = make(context);
            if (root == null) return v;
            root.AddView(v);
            return root;
        }
    }

    public partial class WindowManagerLayoutParams : ViewGroup.LayoutParams
    {
        public WindowManagerLayoutParams() : base(-1, -1) { }
        public WindowManagerFlags Flags { get; set; }
    }

    public partial class Window : Java.Lang.Object
    {
        public WindowManagerLayoutParams Attributes { get; } = new WindowManagerLayoutParams();
        public void AddFlags(WindowManagerFlags flags) { Attributes.Flags |= flags; }
        public void ClearFlags(WindowManagerFlags flags) { Attributes.Flags &= ~flags; }
    }

    public interface IWindowManager { Display DefaultDisplay { get; } }

    internal sealed class WindowManager : Java.Lang.Object, IWindowManager
    {
        public Display DefaultDisplay => Host.Display;
    }

    /// <summary>The device's screen; a run sets its size and rotation.</summary>
    public partial class Display : Java.Lang.Object
    {
        public SurfaceOrientation Rotation { get; set; }
        public int Width { get; set; } = 1080;
        public int Height { get; set; } = 1920;
    }
}

namespace Android.Views.InputMethods
{
    public enum HideSoftInputFlags { None = 0, ImplicitOnly = 1, NotAlways = 2 }
    public enum ShowFlags { Implicit = 1, Forced = 2 }

    /// <summary>The soft keypad: shown or hidden.</summary>
    public partial class InputMethodManager : Java.Lang.Object
    {
        internal static readonly InputMethodManager Instance = new InputMethodManager();
        public bool IsAcceptingText { get; private set; }
        /// <summary>
        /// Always true here; Android returns false when the view is not the one the keypad serves.
        /// </summary>
        public bool ShowSoftInput(View view, ShowFlags flags) { IsAcceptingText = true; return true; }
        public bool HideSoftInputFromWindow(IBinder windowToken, HideSoftInputFlags flags)
        {
            bool was = IsAcceptingText;
            IsAcceptingText = false;
            return was;
        }
    }
}
