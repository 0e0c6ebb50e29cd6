// Stand-in for the Android host itself: boot, the main thread's queue, the record of what the user sees, the resource registry.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Android.Content;
using Android.Views;
using Android.Widget;

namespace Android.App
{
    /// <summary>
    /// The host's part, driven by tests, the example and runs. The thread that calls Boot is the
    /// app's main (UI) thread: work posted to it (RunOnUiThread from other threads, awaits in UI
    /// code, service starts, broadcasts) runs when that thread calls RunPending or RunUntil.
    /// </summary>
    public static partial class Host
    {
        static Thread uiThread;
        static readonly Queue<Action> queue = new Queue<Action>();
        static readonly AutoResetEvent posted = new AutoResetEvent(false);

        public static Application App { get; private set; }
        public static string PackageName { get; private set; }
        public static string DataDir { get; private set; }
        /// <summary>The app package's own assets (AssetManager.Open reads here).</summary>
        public static string AssetsDir { get; set; }
        public static string FilesDir => Path.Combine(DataDir, "files");
        public static string CacheDir => Path.Combine(DataDir, "cache");
        public static string ExternalStorageDir => Path.Combine(DataDir, "sdcard");

        /// <summary>Shown toasts, shown dialogs, activities asked for, system-wide broadcasts sent.</summary>
        public static readonly List<Toast> Toasts = new List<Toast>();
        public static readonly List<Dialog> Dialogs = new List<Dialog>();
        public static readonly List<Intent> StartedActivities = new List<Intent>();
        public static readonly List<Intent> Broadcasts = new List<Intent>();
        /// <summary>Exceptions that would have ended the app's process (an IntentService's OnHandleIntent).</summary>
        public static readonly List<System.Exception> Crashes = new List<System.Exception>();
        public static bool InMultiWindowMode { get; set; }

        /// <summary>Resource ids the caller's views, colours, drawables, strings and arrays stand for; a Func&lt;object&gt; value makes a new one per lookup (drawables).</summary>
        public static readonly Dictionary<int, Func<Context, View>> Layouts = new Dictionary<int, Func<Context, View>>();
        public static readonly Dictionary<int, object> Values = new Dictionary<int, object>();

        /// <summary>Permissions the user has granted; content URIs the device resolves to files.</summary>
        public static readonly HashSet<string> GrantedPermissions = new HashSet<string>();
        public static readonly Dictionary<string, string> Content = new Dictionary<string, string>();

        /// <summary>The device's screen.</summary>
        public static readonly Display Display = new Display();
        public static readonly Android.Content.Res.Configuration Configuration = new Android.Content.Res.Configuration();

        internal static readonly List<(Activity activity, int requestCode, Intent intent)> PendingResults = new List<(Activity, int, Intent)>();
        internal static readonly List<(Activity activity, int requestCode, string[] permissions)> PendingPermissions = new List<(Activity, int, string[])>();

        /// <summary>Starts the app: a data folder under dataDir, the calling thread as main thread, app.OnCreate.</summary>
        public static void Boot(Application app, string dataDir, string packageName = "com.example.app")
        {
            DataDir = Path.GetFullPath(dataDir);
            foreach (var d in new[] { FilesDir, CacheDir, ExternalStorageDir, Path.Combine(DataDir, "shared_prefs") })
                Directory.CreateDirectory(d);
            // On Android the Personal special folder is the app's files folder.
            System.Environment.SetEnvironmentVariable("XDG_DOCUMENTS_DIR", FilesDir);
            lock (queue) queue.Clear();
            foreach (System.Collections.IList l in new System.Collections.IList[] { Toasts, Dialogs, StartedActivities, Broadcasts, Crashes, PendingResults, PendingPermissions, Android.OS.PowerManager.WakeLocks, Android.Gms.Gcm.GcmPubSub.Subscriptions })
                lock (l) l.Clear();
            Android.Content.Context.ResetState();
            // The device as it comes: nothing granted or known, portrait, no split screen.
            lock (GrantedPermissions) GrantedPermissions.Clear();
            lock (Content) Content.Clear();
            InMultiWindowMode = false;
            Display.Rotation = SurfaceOrientation.Rotation0;
            Configuration.Orientation = Android.Content.Res.Orientation.Portrait;
            uiThread = Thread.CurrentThread;
            SynchronizationContext.SetSynchronizationContext(new MainContext());
            PackageName = packageName;
            AssetsDir = Path.Combine(DataDir, "apk_assets");
            App = app;
            app.OnCreate();
        }

        public static bool IsUiThread => Thread.CurrentThread == uiThread;

        /// <summary>Queues work for the main thread.</summary>
        public static void Post(Action action)
        {
            lock (queue) queue.Enqueue(action);
            posted.Set();
        }

        /// <summary>Runs now when on the main thread, else queues it.</summary>
        public static void RunOnUi(Action action)
        {
            if (IsUiThread) action(); else Post(action);
        }

        /// <summary>Runs what the main thread has queued (and what that queues) until nothing is left.</summary>
        public static int RunPending()
        {
            int n = 0;
            while (true)
            {
                Action a;
                lock (queue) { if (queue.Count == 0) return n; a = queue.Dequeue(); }
                a();
                n++;
            }
        }

        /// <summary>Runs the main thread's queue until done() holds; false on timeout.</summary>
        public static bool RunUntil(Func<bool> done, int timeoutMs = 10000)
        {
            var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (true)
            {
                RunPending();
                if (done()) return true;
                if (DateTime.UtcNow > end) return false;
                posted.WaitOne(10);
            }
        }

        /// <summary>Creates T with the intent (default: one naming T) and brings it to the front; one that finishes in OnCreate goes no further.</summary>
        public static T Launch<T>(Intent intent = null) where T : Activity, new()
        {
            var a = new T();
            a.Intent = intent ?? new Intent(App, typeof(T));
            a.PerformCreate(null);
            if (a.IsFinishing) return a;
            a.PerformStart();
            a.PerformResume();
            return a;
        }

        /// <summary>Re-creates the activity as a configuration change does: save, destroy, a new instance created from the saved Bundle.</summary>
        public static T Recreate<T>(T activity) where T : Activity
        {
            var state = new Android.OS.Bundle();
            if (activity.IsResumed) activity.PerformPause();
            activity.PerformSaveInstanceState(state);
            activity.PerformStop();
            activity.PerformDestroy();
            var a = (T)Activator.CreateInstance(activity.GetType());
            a.Intent = activity.Intent;
            a.PerformCreate(state);
            a.PerformStart();
            a.PerformResume();
            return a;
        }

        /// <summary>The user's answer to the last StartActivityForResult.</summary>
        public static void AnswerActivityResult(Result resultCode, Intent data)
        {
            (Activity activity, int requestCode, Intent intent) p;
            lock (PendingResults) { p = PendingResults[PendingResults.Count - 1]; PendingResults.RemoveAt(PendingResults.Count - 1); }
            p.activity.Return(() => p.activity.PerformActivityResult(p.requestCode, resultCode, data));
        }

        /// <summary>The user's answer to the last permission request.</summary>
        public static void AnswerPermissions(bool grant)
        {
            (Activity activity, int requestCode, string[] permissions) p;
            lock (PendingPermissions) { p = PendingPermissions[PendingPermissions.Count - 1]; PendingPermissions.RemoveAt(PendingPermissions.Count - 1); }
            var results = new Android.Content.PM.Permission[p.permissions.Length];
            for (int i = 0; i < results.Length; i++)
            {
                results[i] = grant ? Android.Content.PM.Permission.Granted : Android.Content.PM.Permission.Denied;
                if (grant) lock (GrantedPermissions) GrantedPermissions.Add(p.permissions[i]);
            }
            p.activity.Return(() => p.activity.OnRequestPermissionsResult(p.requestCode, p.permissions, results));
        }

        /// <summary>A menu item as the action bar hands it to OnOptionsItemSelected.</summary>
        public static IMenuItem MenuItem(int itemId) { return new MenuItemImpl { ItemId = itemId }; }

        class MenuItemImpl : Java.Lang.Object, IMenuItem { public int ItemId { get; set; } }

        public static Dialog LastDialog { get { lock (Dialogs) return Dialogs.Count == 0 ? null : Dialogs[Dialogs.Count - 1]; } }
        public static Toast LastToast { get { lock (Toasts) return Toasts.Count == 0 ? null : Toasts[Toasts.Count - 1]; } }

        internal static void Record<T>(List<T> list, T item) { lock (list) list.Add(item); }

        internal static object Value(int id)
        {
            lock (Values)
                if (Values.TryGetValue(id, out var v)) return v is Func<object> make ? make() : v;
            throw new Android.Content.Res.Resources.NotFoundException("Resource ID #0x" + id.ToString("x"));
        }

        sealed class MainContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state) { Host.Post(() => d(state)); }
            public override void Send(SendOrPostCallback d, object state) { RunOnUi(() => d(state)); }
        }
    }
}
