// Stand-in for the Android support and design libraries: fragments, AppCompat activity and dialog, drawer, local broadcasts, file provider.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using Uri = Android.Net.Uri;

namespace Android.Support.V4.Content
{
    /// <summary>Broadcasts inside the app to the receivers registered here whose filter names the action.</summary>
    public partial class LocalBroadcastManager : Java.Lang.Object
    {
        static LocalBroadcastManager instance;
        readonly List<(BroadcastReceiver receiver, IntentFilter filter)> receivers = new List<(BroadcastReceiver, IntentFilter)>();

        internal static void Reset() { instance = null; }

        public static LocalBroadcastManager GetInstance(Context context)
        {
            lock (typeof(LocalBroadcastManager)) return instance ?? (instance = new LocalBroadcastManager());
        }

        public void RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter) { lock (receivers) receivers.Add((receiver, filter)); }
        public void UnregisterReceiver(BroadcastReceiver receiver) { lock (receivers) receivers.RemoveAll(r => r.receiver == receiver); }

        List<BroadcastReceiver> Matching(Intent intent)
        {
            lock (receivers) return receivers.Where(r => r.filter.HasAction(intent.Action)).Select(r => r.receiver).ToList();
        }

        /// <summary>Delivered later on the main thread; false when no receiver matches.</summary>
        public bool SendBroadcast(Intent intent)
        {
            var found = Matching(intent);
            if (found.Count == 0) return false;
            Host.Post(() => { foreach (var r in found) r.OnReceive(Host.App, intent); });
            return true;
        }

        /// <summary>Delivered now, on the calling thread.</summary>
        public void SendBroadcastSync(Intent intent)
        {
            foreach (var r in Matching(intent)) r.OnReceive(Host.App, intent);
        }
    }

    /// <summary>content://AUTHORITY/root/PATH for a file; the host's content table resolves it back.</summary>
    public partial class FileProvider : Java.Lang.Object
    {
        public static Uri GetUriForFile(Context context, string authority, Java.IO.File file)
        {
            var path = file.AbsolutePath;
            var uri = Uri.Parse("content://" + authority + "/root" + string.Join("/", path.Split('/').Select(System.Uri.EscapeDataString)));
            lock (Host.Content) Host.Content[uri.ToString()] = path;
            return uri;
        }
    }
}

namespace Android.Support.V4.View
{
    public static partial class GravityCompat
    {
        public const int Start = 8388611;
        public const int End = 8388613;
    }
}

namespace Android.Support.V4.Widget
{
    public partial class DrawerLayout : ViewGroup
    {
        readonly HashSet<int> open = new HashSet<int>();
        public DrawerLayout(Context context) : base(context) { }
        public void OpenDrawer(int gravity) { open.Add(gravity); }
        public void CloseDrawer(int gravity) { open.Remove(gravity); }
        public bool IsDrawerOpen(int drawerGravity) { return open.Contains(drawerGravity); }
    }
}

namespace Android.Support.V4.App
{
    public partial class FragmentActivity : Android.App.Activity { }

    /// <summary>A screen part; the host drives it with the Perform... calls, as the fragment manager would.</summary>
    public partial class Fragment : Java.Lang.Object
    {
        public FragmentActivity Activity { get; private set; }
        public Context Context => Activity;
        public Android.Views.View View { get; private set; }
        public Bundle Arguments { get; set; }
        public bool IsAdded => Activity != null;
        public bool IsResumed { get; private set; }
        public Android.Content.Res.Resources Resources => Activity.Resources;

        public virtual void OnAttach(Context context) { if (context is Android.App.Activity a) OnAttach(a); }
        public virtual void OnAttach(Android.App.Activity activity) { }
        public virtual void OnCreate(Bundle savedInstanceState) { }
        public virtual Android.Views.View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState) { return null; }
        public virtual void OnViewCreated(Android.Views.View view, Bundle savedInstanceState) { }
        public virtual void OnStart() { }
        public virtual void OnResume() { }
        public virtual void OnPause() { }
        public virtual void OnSaveInstanceState(Bundle outState) { }
        public virtual void OnStop() { }
        public virtual void OnDestroyView() { }
        public virtual void OnDestroy() { }
        public virtual void OnDetach() { }

        public void StartActivity(Intent intent) { Activity.StartActivity(intent); }

        // The host's lifecycle calls.
        public void PerformAttach(FragmentActivity activity) { Activity = activity; OnAttach((Context)activity); }
        public void PerformCreate(Bundle savedInstanceState) { OnCreate(savedInstanceState); }
        public Android.Views.View PerformCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            View = OnCreateView(inflater, container, savedInstanceState);
            if (View != null) OnViewCreated(View, savedInstanceState);
            return View;
        }
        public void PerformStart() { OnStart(); }
        public void PerformResume() { OnResume(); IsResumed = true; }
        public void PerformPause() { IsResumed = false; OnPause(); }
        public void PerformSaveInstanceState(Bundle outState) { OnSaveInstanceState(outState); }
        public void PerformStop() { OnStop(); }
        public void PerformDestroy() { if (View != null) OnDestroyView(); View = null; OnDestroy(); OnDetach(); Activity = null; }
    }
}

namespace Android.Support.V7.Widget
{
    public partial class Toolbar : ViewGroup
    {
        public Toolbar(Context context) : base(context) { }
    }
}

namespace Android.Support.Design.Widget
{
    public partial class NavigationView : FrameLayout
    {
        public NavigationView(Context context) : base(context) { }
    }
}

namespace Android.Support.V7.App
{
    public partial class AppCompatActivity : Android.Support.V4.App.FragmentActivity
    {
        public ActionBar SupportActionBar { get; private set; }
        public void SetSupportActionBar(Android.Support.V7.Widget.Toolbar toolbar) { SupportActionBar = toolbar == null ? null : new ActionBar(toolbar); }
    }

    public partial class ActionBar : Java.Lang.Object
    {
        public const int DisplayHomeAsUp = 4;
        internal ActionBar(Android.Support.V7.Widget.Toolbar toolbar) { Toolbar = toolbar; }
        public Android.Support.V7.Widget.Toolbar Toolbar { get; }
        public int DisplayOptions { get; set; }
        public int HomeAsUpIndicator { get; private set; }
        public void SetHomeAsUpIndicator(int resId) { HomeAsUpIndicator = resId; }
        public void SetDisplayHomeAsUpEnabled(bool showHomeAsUp) { DisplayOptions = showHomeAsUp ? DisplayOptions | DisplayHomeAsUp : DisplayOptions & ~DisplayHomeAsUp; }
    }

    public partial class AlertDialog : Dialog
    {
        protected internal AlertDialog(Context context, int themeResId) : base(context, themeResId) { }

        public partial class Builder : Java.Lang.Object
        {
            readonly int theme;
            string title, message;
            int icon;
            Android.Views.View view;
            bool cancelable = true;
            readonly List<(int which, string text, EventHandler<DialogClickEventArgs> handler)> buttons = new List<(int, string, EventHandler<DialogClickEventArgs>)>();

            public Builder(Context context) : this(context, 0) { }
            public Builder(Context context, int themeResId) { Context = context; theme = themeResId; }

            public Context Context { get; }
            public Builder SetTitle(string title) { this.title = title; return this; }
            public Builder SetTitle(int titleId) { return SetTitle(Context.GetString(titleId)); }
            public Builder SetMessage(string message) { this.message = message; return this; }
            public Builder SetMessage(int messageId) { return SetMessage(Context.GetString(messageId)); }
            public Builder SetIcon(int iconId) { icon = iconId; return this; }
            public Builder SetView(Android.Views.View view) { this.view = view; return this; }
            public Builder SetCancelable(bool cancelable) { this.cancelable = cancelable; return this; }
            public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler) { return Button(-1, text, handler); }
            public Builder SetNegativeButton(string text, EventHandler<DialogClickEventArgs> handler) { return Button(-2, text, handler); }
            public Builder SetNeutralButton(string text, EventHandler<DialogClickEventArgs> handler) { return Button(-3, text, handler); }
            Builder Button(int which, string text, EventHandler<DialogClickEventArgs> handler) { buttons.RemoveAll(b => b.which == which); buttons.Add((which, text, handler)); return this; }

            public AlertDialog Create()
            {
                var d = new AlertDialog(Context, theme);
                d.SetTitle(title);
                d.SetMessage(message);
                d.IconId = icon;
                if (view != null) d.SetView(view);
                d.SetCancelable(cancelable);
                foreach (var b in buttons) d.AddButton(b.which, b.text, b.handler);
                return d;
            }

            public AlertDialog Show() { var d = Create(); d.Show(); return d; }
        }
    }
}
