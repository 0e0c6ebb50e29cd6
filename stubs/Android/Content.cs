// Stand-in for Android.Content (Context, Intent, broadcasts, shared preferences kept in files, clipboard) and Android.Content.PM/Res.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Android.App;
using Android.OS;
using Uri = Android.Net.Uri;

namespace Android.Content
{
    public enum FileCreationMode { Private = 0, WorldReadable = 1, WorldWriteable = 2, Append = 32768 }

    [Flags]
    public enum ActivityFlags { GrantReadUriPermission = 1, GrantWriteUriPermission = 2, ClearTop = 67108864, NewTask = 268435456 }

    /// <summary>The app's context; one app per boot, so the state below is the app's.</summary>
    public partial class Context : Java.Lang.Object
    {
        public const string InputMethodService = "input_method";
        public const string ClipboardService = "clipboard";
        public const string PowerService = "power";
        public const string WindowService = "window";
        public const string LayoutInflaterService = "layout_inflater";
        public const string ConnectivityService = "connectivity";

        internal static readonly Dictionary<string, SharedPreferences> Prefs = new Dictionary<string, SharedPreferences>();
        static ClipboardManager clipboard;

        internal static void ResetState()
        {
            lock (Prefs) Prefs.Clear();
            clipboard = null;
            Android.Content.PM.PackageManager.States.Clear();
            Service.Running.Clear();
            Android.Support.V4.Content.LocalBroadcastManager.Reset();
        }

        public Context() { }
        public Context(IntPtr handle, Android.Runtime.JniHandleOwnership transfer) : base(handle, transfer) { }

        public virtual Context ApplicationContext => Host.App;
        public virtual string PackageName => Host.PackageName;
        public virtual Android.Content.Res.Resources Resources => Android.Content.Res.Resources.Shared;
        public virtual Android.Content.Res.AssetManager Assets => new Android.Content.Res.AssetManager();
        public virtual Android.Content.PM.PackageManager PackageManager => new Android.Content.PM.PackageManager();
        public virtual Java.IO.File FilesDir => new Java.IO.File(Host.FilesDir);
        public virtual Java.IO.File CacheDir => new Java.IO.File(Host.CacheDir);

        public string GetString(int resId) { return Resources.GetString(resId); }

        /// <summary>Preferences of this name, kept in shared_prefs/NAME.xml under the data folder.</summary>
        public virtual ISharedPreferences GetSharedPreferences(string name, FileCreationMode mode)
        {
            lock (Prefs)
            {
                name = name ?? "null";
                if (!Prefs.TryGetValue(name, out var p))
                    Prefs[name] = p = new SharedPreferences(Path.Combine(Host.DataDir, "shared_prefs", name + ".xml"));
                return p;
            }
        }

        public virtual Java.Lang.Object GetSystemService(string name)
        {
            switch (name)
            {
                case InputMethodService: return Android.Views.InputMethods.InputMethodManager.Instance;
                case ClipboardService: return clipboard ?? (clipboard = new ClipboardManager());
                case PowerService: return new PowerManager();
                case WindowService: return new Android.Views.WindowManager();
                case LayoutInflaterService: return Android.Views.LayoutInflater.From(this);
                case ConnectivityService: return new Android.Net.ConnectivityManager();
                default: return null;
            }
        }

        public virtual Android.Content.PM.Permission CheckSelfPermission(string permission)
        {
            lock (Host.GrantedPermissions)
                return Host.GrantedPermissions.Contains(permission) ? Android.Content.PM.Permission.Granted : Android.Content.PM.Permission.Denied;
        }

        /// <summary>Recorded in Host.StartedActivities; Host.Launch starts one.</summary>
        public virtual void StartActivity(Intent intent) { Host.Record(Host.StartedActivities, intent); }

        public virtual ComponentName StartService(Intent service) { return Service.Start(service); }

        public virtual void SendBroadcast(Intent intent) { Broadcast(intent); }

        /// <summary>
        /// receiverPermission is ignored and receivers get the intent just as from SendBroadcast.
        /// Android only delivers to receivers that hold that permission.
        /// </summary>
        public virtual void SendOrderedBroadcast(Intent intent, string receiverPermission) { Broadcast(intent); }

        /// <summary>
        /// A system-wide broadcast: recorded, then handed on the main thread to each enabled
        /// manifest receiver ([BroadcastReceiver] with an [IntentFilter] naming the action), by priority.
        /// </summary>
        static void Broadcast(Intent intent)
        {
            Host.Record(Host.Broadcasts, intent);
            var found = new List<(int priority, System.Type type)>();
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                System.Type[] types;
                try { types = asm.GetTypes(); } catch (System.Reflection.ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (var t in types)
                {
                    if (t.IsAbstract || !t.IsSubclassOf(typeof(BroadcastReceiver))) continue;
                    var ra = (BroadcastReceiverAttribute)Attribute.GetCustomAttribute(t, typeof(BroadcastReceiverAttribute));
                    if (ra == null || !Android.Content.PM.PackageManager.IsEnabled(t, ra.Enabled)) continue;
                    foreach (IntentFilterAttribute f in Attribute.GetCustomAttributes(t, typeof(IntentFilterAttribute)))
                        if (f.Actions.Contains(intent.Action)) { found.Add((f.Priority, t)); break; }
                }
            }
            foreach (var r in found.OrderByDescending(r => r.priority))
                Host.Post(() => ((BroadcastReceiver)Activator.CreateInstance(r.type)).OnReceive(Host.App, intent));
        }
    }

    public partial class ContextWrapper : Context
    {
        public ContextWrapper() { }
        /// <summary>
        /// baseContext is dropped, so every member reads the host's state instead. On Android, the
        /// wrapper hands its calls on to the base context.
        /// </summary>
        public ContextWrapper(Context baseContext) { }
        public ContextWrapper(IntPtr handle, Android.Runtime.JniHandleOwnership transfer) : base(handle, transfer) { }
    }

    public sealed partial class ComponentName : Java.Lang.Object
    {
        internal readonly System.Type Type;
        public ComponentName(Context context, System.Type type) { Type = type; ClassName = type.FullName; }
        public ComponentName(Context context, Java.Lang.Class cls) : this(context, cls.Type) { }
        public string ClassName { get; }
        public string PackageName => Host.PackageName;
    }

    public partial class Intent : Java.Lang.Object, IParcelable
    {
        public const string ActionView = "android.intent.action.VIEW";
        public const string ActionSend = "android.intent.action.SEND";
        public const string ActionGetContent = "android.intent.action.GET_CONTENT";
        public const string ActionChooser = "android.intent.action.CHOOSER";
        public const string ExtraText = "android.intent.extra.TEXT";
        public const string ExtraIntent = "android.intent.extra.INTENT";
        public const string ExtraTitle = "android.intent.extra.TITLE";

        Bundle extras;

        public Intent() { }
        public Intent(string action) { Action = action; }
        public Intent(string action, Uri uri) { Action = action; Data = uri; }
        public Intent(Context packageContext, System.Type type) { SetClass(packageContext, type); }

        public string Action { get; set; }
        public Uri Data { get; set; }
        public string Type { get; set; }
        public ActivityFlags Flags { get; set; }
        public ComponentName Component { get; set; }
        /// <summary>The only app a broadcast is delivered to; the stand-in's receivers are all the app's own.</summary>
        public string Package { get; private set; }

        public Intent SetAction(string action) { Action = action; return this; }
        /// <summary>As on Android, setting the type alone clears the data.</summary>
        public Intent SetType(string type) { Type = type; Data = null; return this; }
        public Intent SetDataAndType(Uri data, string type) { Data = data; Type = type; return this; }
        public Intent AddFlags(ActivityFlags flags) { Flags |= flags; return this; }
        public Intent SetClass(Context packageContext, System.Type type) { Component = new ComponentName(packageContext, type); return this; }
        public Intent SetPackage(string packageName) { Package = packageName; return this; }

        Intent Put(string name, object value) { (extras ?? (extras = new Bundle())).Put(name, value); return this; }
        public Intent PutExtra(string name, string value) { return Put(name, value); }
        public Intent PutExtra(string name, int value) { return Put(name, value); }
        public Intent PutExtra(string name, bool value) { return Put(name, value); }
        public Intent PutExtra(string name, long value) { return Put(name, value); }
        public Intent PutExtra(string name, double value) { return Put(name, value); }
        public Intent PutExtra(string name, IParcelable value) { return Put(name, value); }

        public string GetStringExtra(string name) { return extras?.GetString(name); }
        public int GetIntExtra(string name, int defaultValue) { return extras == null ? defaultValue : extras.GetInt(name, defaultValue); }
        public Java.Lang.Object GetParcelableExtra(string name) { return extras?.Get(name) as Java.Lang.Object; }

        public static Intent CreateChooser(Intent target, string title)
        {
            return new Intent(ActionChooser).PutExtra(ExtraIntent, target).PutExtra(ExtraTitle, title);
        }

        public override string ToString() { return "Intent { act=" + Action + " dat=" + Data + " typ=" + Type + " cmp=" + Component?.ClassName + " }"; }
    }

    public partial class IntentFilter : Java.Lang.Object
    {
        readonly List<string> actions = new List<string>();
        public IntentFilter() { }
        public IntentFilter(string action) { actions.Add(action); }
        public void AddAction(string action) { actions.Add(action); }
        public bool HasAction(string action) { return actions.Contains(action); }
        public int Priority { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BroadcastReceiverAttribute : Attribute { public bool Enabled { get; set; } = true; public bool Exported { get; set; } public string Name { get; set; } }

    public abstract partial class BroadcastReceiver : Java.Lang.Object
    {
        public abstract void OnReceive(Context context, Intent intent);
    }

    public interface ISharedPreferences : IDisposable
    {
        string GetString(string key, string defValue);
        bool GetBoolean(string key, bool defValue);
        int GetInt(string key, int defValue);
        long GetLong(string key, long defValue);
        bool Contains(string key);
        ISharedPreferencesEditor Edit();
    }

    public interface ISharedPreferencesEditor : IDisposable
    {
        ISharedPreferencesEditor PutString(string key, string value);
        ISharedPreferencesEditor PutBoolean(string key, bool value);
        ISharedPreferencesEditor PutInt(string key, int value);
        ISharedPreferencesEditor PutLong(string key, long value);
        ISharedPreferencesEditor Remove(string key);
        ISharedPreferencesEditor Clear();
        bool Commit();
        void Apply();
    }

    /// <summary>One preferences file, read once and written whole on every commit, in Android's XML form.</summary>
    internal sealed class SharedPreferences : Java.Lang.Object, ISharedPreferences
    {
        readonly string file;
        readonly Dictionary<string, object> map = new Dictionary<string, object>();

        public SharedPreferences(string file)
        {
            this.file = file;
            if (!File.Exists(file)) return;
            foreach (var e in XElement.Load(file, LoadOptions.PreserveWhitespace).Elements())
            {
                string k = (string)e.Attribute("name"), v = (string)e.Attribute("value");
                switch (e.Name.LocalName)
                {
                    case "string": map[k] = e.Value; break;
                    case "boolean": map[k] = bool.Parse(v); break;
                    case "int": map[k] = int.Parse(v); break;
                    case "long": map[k] = long.Parse(v); break;
                }
            }
        }

        T Get<T>(string key, T def) { lock (map) return map.TryGetValue(key, out var v) ? (T)v : def; }
        public string GetString(string key, string defValue) { return Get(key, defValue); }
        public bool GetBoolean(string key, bool defValue) { return Get(key, defValue); }
        public int GetInt(string key, int defValue) { return Get(key, defValue); }
        public long GetLong(string key, long defValue) { return Get(key, defValue); }
        public bool Contains(string key) { lock (map) return map.ContainsKey(key); }
        public ISharedPreferencesEditor Edit() { return new Editor(this); }

        bool Write(Dictionary<string, object> changes, bool clear)
        {
            lock (map)
            {
                var next = clear ? new Dictionary<string, object>() : new Dictionary<string, object>(map);
                foreach (var c in changes)
                    if (c.Value == null) next.Remove(c.Key); else next[c.Key] = c.Value;
                var root = new XElement("map");
                foreach (var p in next)
                {
                    var name = p.Value is string ? "string" : p.Value is bool ? "boolean" : p.Value is int ? "int" : "long";
                    var e = new XElement(name, new XAttribute("name", p.Key));
                    if (p.Value is string s) e.Value = s; else e.Add(new XAttribute("value", p.Value.ToString().ToLowerInvariant()));
                    root.Add(e);
                }
                // Written to memory first, so a value XML refuses leaves the file and the map as they were;
                // line breaks as entities, so a value reads back exactly.
                var xml = new MemoryStream();
                using (var w = XmlWriter.Create(xml, new XmlWriterSettings { Indent = true, NewLineHandling = NewLineHandling.Entitize })) root.Save(w);
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllBytes(file, xml.ToArray());
                map.Clear();
                foreach (var p in next) map[p.Key] = p.Value;
                return true;
            }
        }

        sealed class Editor : Java.Lang.Object, ISharedPreferencesEditor
        {
            readonly SharedPreferences prefs;
            readonly Dictionary<string, object> changes = new Dictionary<string, object>();
            bool clear;
            public Editor(SharedPreferences prefs) { this.prefs = prefs; }
            ISharedPreferencesEditor Put(string key, object value) { changes[key] = value; return this; }
            public ISharedPreferencesEditor PutString(string key, string value) { return Put(key, value); }
            public ISharedPreferencesEditor PutBoolean(string key, bool value) { return Put(key, value); }
            public ISharedPreferencesEditor PutInt(string key, int value) { return Put(key, value); }
            public ISharedPreferencesEditor PutLong(string key, long value) { return Put(key, value); }
            public ISharedPreferencesEditor Remove(string key) { return Put(key, null); }
            public ISharedPreferencesEditor Clear() { clear = true; return this; }
            /// <summary>
            /// The editor keeps its changes and its clear mark after a commit, so a second Commit
            /// or Apply on it writes them again. Android's editor empties them once they are
            /// committed.
            /// </summary>
            public bool Commit() { return prefs.Write(changes, clear); }
            /// <summary>
            /// The file is written before this returns. Android updates memory at once and writes
            /// the file in the background.
            /// </summary>
            public void Apply() { prefs.Write(changes, clear); }
        }
    }

    /// <summary>The device's clipboard (one per app run).</summary>
    public partial class ClipboardManager : Java.Lang.Object
    {
        public bool HasText => Text != null;
        public string Text { get; set; }
    }

    public partial class DialogClickEventArgs : EventArgs
    {
        public DialogClickEventArgs(int which) { Which = which; }
        public int Which { get; }
    }

    public interface IDialogInterface { void Cancel(); void Dismiss(); }

    public interface IDialogInterfaceOnCancelListener { void OnCancel(IDialogInterface dialog); }

    public static partial class ContentUris
    {
        public static Uri WithAppendedId(Uri contentUri, long id) { return Uri.Parse(contentUri.ToString().TrimEnd('/') + "/" + id); }
    }
}

namespace Android.Content.PM
{
    public enum Permission { Granted = 0, Denied = -1 }
    public enum ComponentEnabledState { Default = 0, Enabled = 1, Disabled = 2 }
    [Flags] public enum ComponentEnableOption { DontKillApp = 1 }
    public enum ScreenOrientation { Unspecified = -1, Landscape = 0, Portrait = 1, User = 2, Behind = 3, Sensor = 4, Nosensor = 5, ReverseLandscape = 8, ReversePortrait = 9 }

    public partial class PackageManager : Java.Lang.Object
    {
        internal static readonly Dictionary<System.Type, ComponentEnabledState> States = new Dictionary<System.Type, ComponentEnabledState>();

        public void SetComponentEnabledSetting(ComponentName componentName, ComponentEnabledState newState, ComponentEnableOption flags)
        {
            // flags are ignored, so the app is never killed. Android stops the app after the
            // change unless DontKillApp is set.
            lock (States) States[componentName.Type] = newState;
        }

        public ComponentEnabledState GetComponentEnabledSetting(ComponentName componentName)
        {
            lock (States) return States.TryGetValue(componentName.Type, out var s) ? s : ComponentEnabledState.Default;
        }

        internal static bool IsEnabled(System.Type type, bool manifestEnabled)
        {
            lock (States)
                return States.TryGetValue(type, out var s) && s != ComponentEnabledState.Default ? s == ComponentEnabledState.Enabled : manifestEnabled;
        }
    }
}

namespace Android.Content.Res
{
    public enum Orientation { Undefined = 0, Portrait = 1, Landscape = 2, Square = 3 }

    public partial class Configuration : Java.Lang.Object
    {
        public Orientation Orientation { get; set; } = Orientation.Portrait;
    }

    /// <summary>Resolves ids through Host.Values, where the caller registered them.</summary>
    public partial class Resources : Java.Lang.Object
    {
        internal static readonly Resources Shared = new Resources();
        public Configuration Configuration => Host.Configuration;
        public string GetString(int id) { return (string)Host.Value(id); }
        public string[] GetStringArray(int id) { return (string[])Host.Value(id); }
        public Android.Graphics.Color GetColor(int id) { return (Android.Graphics.Color)Host.Value(id); }
        public Android.Graphics.Drawables.Drawable GetDrawable(int id) { return (Android.Graphics.Drawables.Drawable)Host.Value(id); }

        public partial class NotFoundException : Java.Lang.RuntimeException { public NotFoundException(string message) : base(message) { } }
    }

    public partial class AssetManager : Java.Lang.Object
    {
        public Stream Open(string fileName) { return File.OpenRead(Path.Combine(Host.AssetsDir, fileName)); }
    }
}
