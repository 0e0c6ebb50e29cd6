// Stand-in for Android.App: Application, Activity (with the host's Perform... lifecycle calls), services, dialogs, manifest attributes.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Views;
using Android.Widget;
using Uri = Android.Net.Uri;

namespace Android.App
{
    public enum Result { Canceled = 0, FirstUser = 1, Ok = -1 }
    public enum StartCommandResult { StickyCompatibility = 0, Sticky = 1, NotSticky = 2, RedeliverIntent = 3 }
    [Flags] public enum StartCommandFlags { Redelivery = 1, Retry = 2 }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServiceAttribute : Attribute { public bool Enabled { get; set; } = true; public bool Exported { get; set; } public string Name { get; set; } }


    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions) { Actions = actions; }
        public string[] Actions { get; }
        public int Priority { get; set; }
        public string[] Categories { get; set; }
    }

    public partial class Application : ContextWrapper
    {
        public Application() { }
        public Application(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer) : base(javaReference, transfer) { }
        /// <summary>The running app, set by Host.Boot.</summary>
        public static Context Context => Host.App;
        public virtual void OnCreate() { }
    }

    public partial class Activity : ContextWrapper
    {
        View content;
        bool started;

        public Intent Intent { get; set; }
        public Application Application => Host.App;
        public bool IsFinishing { get; private set; }
        public bool IsDestroyed { get; private set; }
        /// <summary>Between PerformResume and PerformPause.</summary>
        public bool IsResumed { get; private set; }
        public bool IsInMultiWindowMode => Host.InMultiWindowMode;
        public ScreenOrientation RequestedOrientation { get; set; } = ScreenOrientation.Unspecified;
        public Window Window { get; } = new Window();
        public IWindowManager WindowManager => new Android.Views.WindowManager();
        public LayoutInflater LayoutInflater => LayoutInflater.From(this);

        public View FindViewById(int id) { return content?.FindViewById(id); }
        public T FindViewById<T>(int id) where T : View { return content?.FindViewById<T>(id); }
        public virtual void SetContentView(int layoutResID) { content = LayoutInflater.Inflate(layoutResID, null); }
        public virtual void SetContentView(View view) { content = view; }
        /// <summary>
        /// This does nothing in this stub. On Android, a touch outside the activity's window then
        /// finishes the activity.
        /// </summary>
        public void SetFinishOnTouchOutside(bool finish) { }

        /// <summary>Runs at once on the main thread, else queued for it.</summary>
        public void RunOnUiThread(Action action) { Host.RunOnUi(action); }

        /// <summary>As on Android, the activity then leaves: pause, stop and destroy follow on the main thread.</summary>
        public virtual void Finish()
        {
            if (IsFinishing) return;
            IsFinishing = true;
            Host.Post(() =>
            {
                if (IsResumed) PerformPause();
                if (started) PerformStop();
                if (!IsDestroyed) PerformDestroy();
            });
        }

        public virtual void OnBackPressed() { Finish(); }

        /// <summary>The started activity covers this one (pause, stop) until Host.AnswerActivityResult.</summary>
        public void StartActivityForResult(Intent intent, int requestCode)
        {
            Host.Record(Host.StartedActivities, intent);
            Host.Record(Host.PendingResults, (this, requestCode, intent));
            Host.Post(() => { if (IsResumed) PerformPause(); if (started) PerformStop(); });
        }

        /// <summary>The permission prompt covers this one (pause) until Host.AnswerPermissions.</summary>
        public void RequestPermissions(string[] permissions, int requestCode)
        {
            Host.Record(Host.PendingPermissions, (this, requestCode, permissions));
            Host.Post(() => { if (IsResumed) PerformPause(); });
        }

        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults) { }

        /// <summary>Rows of the content the host knows (Host.Content: URI to file), with the file path as "_data".</summary>
        public Android.Database.ICursor ManagedQuery(Uri uri, string[] projection, string selection, string[] selectionArgs, string sortOrder)
        {
            if (uri == null) throw new Java.Lang.NullPointerException("uri");
            string key = uri.ToString();
            if (selection == "_id=?" && selectionArgs != null && selectionArgs.Length == 1) key = key.TrimEnd('/') + "/" + selectionArgs[0];
            var cursor = new Android.Database.MatrixCursor(projection);
            string path;
            lock (Host.Content)
                if (Host.Content.TryGetValue(key, out path))
                    cursor.AddRow(Array.ConvertAll<string, object>(projection, c => c == "_data" ? path : null));
            return cursor;
        }

        protected virtual void OnCreate(Bundle savedInstanceState) { }
        protected virtual void OnStart() { }
        protected virtual void OnResume() { }
        protected virtual void OnPause() { }
        protected virtual void OnStop() { }
        protected virtual void OnDestroy() { }
        protected virtual void OnSaveInstanceState(Bundle outState) { }
        protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent data) { }
        public virtual bool OnOptionsItemSelected(IMenuItem item) { return false; }

        // The host's lifecycle calls, as Android's performCreate etc.
        public void PerformCreate(Bundle savedInstanceState) { OnCreate(savedInstanceState); }
        public void PerformStart() { started = true; OnStart(); }
        public void PerformResume() { OnResume(); IsResumed = true; }
        public void PerformPause() { IsResumed = false; OnPause(); }
        public void PerformSaveInstanceState(Bundle outState) { OnSaveInstanceState(outState); }
        public void PerformStop() { started = false; OnStop(); }
        public void PerformDestroy() { IsDestroyed = true; OnDestroy(); }
        public void PerformActivityResult(int requestCode, Result resultCode, Intent data) { OnActivityResult(requestCode, resultCode, data); }

        /// <summary>Back in front after an answer: start if stopped, the answer, resume.</summary>
        internal void Return(Action answer)
        {
            Host.RunPending();
            if (!started && !IsFinishing) PerformStart();
            answer();
            if (!IsResumed && !IsFinishing) PerformResume();
        }
    }

    /// <summary>A started service; StartService runs its lifecycle on the main thread.</summary>
    public abstract partial class Service : ContextWrapper
    {
        internal sealed class State { public Service Instance; public int LastStartId; }
        internal static readonly Dictionary<System.Type, State> Running = new Dictionary<System.Type, State>();
        State state;

        public Application Application => Host.App;
        public virtual void OnCreate() { }
        public virtual StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId) { return StartCommandResult.Sticky; }
        public abstract IBinder OnBind(Intent intent);
        public virtual void OnDestroy() { }

        public void StopSelf() { StopSelfResult(-1); }
        public void StopSelf(int startId) { StopSelfResult(startId); }

        /// <summary>Stops only when startId is the latest start (or -1); OnDestroy follows on the main thread.</summary>
        public bool StopSelfResult(int startId)
        {
            lock (Running)
            {
                if (state == null || (startId >= 0 && startId != state.LastStartId)) return false;
                Running.Remove(GetType());
                state = null;
            }
            Host.Post(OnDestroy);
            return true;
        }

        /// <summary>Services started and not stopped, by class.</summary>
        public static bool IsRunning(System.Type type) { lock (Running) return Running.ContainsKey(type); }

        internal static ComponentName Start(Intent intent)
        {
            // An implicit intent throws Java.Lang.Exception here. Android throws
            // IllegalArgumentException with this message, so a catch for that type misses the
            // stub's exception.
            var type = intent.Component?.Type ?? throw new Java.Lang.Exception("Service Intent must be explicit: " + intent);
            State s;
            int id;
            lock (Running)
            {
                if (!Running.TryGetValue(type, out s)) Running[type] = s = new State();
                id = ++s.LastStartId;
            }
            Host.Post(() =>
            {
                if (s.Instance == null)
                {
                    s.Instance = (Service)Activator.CreateInstance(type);
                    s.Instance.state = s;
                    s.Instance.OnCreate();
                }
                s.Instance.OnStartCommand(intent, 0, id);
            });
            return intent.Component;
        }
    }

    /// <summary>Handles its intents one by one, in order, on one worker thread; stops after the last.</summary>
    public abstract partial class IntentService : Service
    {
        readonly string name;
        BlockingCollection<(Intent intent, int startId)> work;

        protected IntentService() { }
        protected IntentService(string name) { this.name = name; }

        public override IBinder OnBind(Intent intent) { return null; }

        public override void OnCreate()
        {
            base.OnCreate();
            work = new BlockingCollection<(Intent, int)>();
            var worker = new Thread(() =>
            {
                foreach (var w in work.GetConsumingEnumerable())
                {
                    // A throwing handler is recorded in Host.Crashes and the next intent still
                    // runs. On Android, the uncaught exception on the worker thread ends the app's
                    // process.
                    try { OnHandleIntent(w.intent); }
                    catch (System.Exception e) { Host.Record(Host.Crashes, e); }
                    StopSelf(w.startId);
                }
            }) { IsBackground = true, Name = "IntentService[" + name + "]" };
            worker.Start();
        }

        public override StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
        {
            work.Add((intent, startId));
            return StartCommandResult.NotSticky;
        }

        public override void OnDestroy() { work.CompleteAdding(); }

        protected abstract void OnHandleIntent(Intent intent);
    }

    /// <summary>A window shown over the activity; shown ones are recorded in Host.Dialogs. Cancel and dismiss listeners run on the main thread afterwards, as on Android.</summary>
    public partial class Dialog : Java.Lang.Object, IDialogInterface
    {
        bool cancelable = true, canceledOnTouchOutside, canceled;
        IDialogInterfaceOnCancelListener cancelListener;
        internal readonly Dictionary<int, Button> buttons = new Dictionary<int, Button>();

        public Dialog(Context context) : this(context, 0) { }
        public Dialog(Context context, int themeResId) { Context = context; ThemeResId = themeResId; }

        public Context Context { get; }
        public int ThemeResId { get; }
        public bool IsShowing { get; private set; }
        public string Title { get; private set; }
        public string Message { get; private set; }
        public int IconId { get; internal set; }
        public View View { get; private set; }
        public event EventHandler CancelEvent;
        public event EventHandler DismissEvent;

        public void SetTitle(string title) { Title = title; }
        public virtual void SetMessage(string message) { Message = message; }
        public void SetView(View view) { View = view; }
        public void SetCancelable(bool flag) { cancelable = flag; }
        public void SetCanceledOnTouchOutside(bool cancel) { if (cancel) cancelable = true; canceledOnTouchOutside = cancel; }
        public void SetOnCancelListener(IDialogInterfaceOnCancelListener listener) { cancelListener = listener; }

        /// <summary>The button of DialogButtonType (as int), or null when it has none.</summary>
        public Button GetButton(int whichButton) { return buttons.TryGetValue(whichButton, out var b) ? b : null; }

        internal void AddButton(int which, string text, EventHandler<DialogClickEventArgs> handler)
        {
            var b = new Button(Context) { Text = text };
            b.Click += (s, e) => { handler?.Invoke(this, new DialogClickEventArgs(which)); Dismiss(); };
            buttons[which] = b;
        }

        public virtual void Show()
        {
            if (IsShowing) return;
            IsShowing = true;
            canceled = false;
            Host.Record(Host.Dialogs, this);
        }

        public void Dismiss()
        {
            if (!IsShowing) return;
            IsShowing = false;
            Host.Post(() => DismissEvent?.Invoke(this, EventArgs.Empty));
        }

        public void Cancel()
        {
            if (!canceled)
            {
                canceled = true;
                Host.Post(() => { CancelEvent?.Invoke(this, EventArgs.Empty); cancelListener?.OnCancel(this); });
            }
            Dismiss();
        }

        /// <summary>The back key while shown.</summary>
        public virtual void OnBackPressed() { if (cancelable) Cancel(); }

        /// <summary>The host's part: a touch outside the dialog cancels it when it is cancelable and set to; true when it did.</summary>
        public bool PerformTouchOutside()
        {
            if (!IsShowing || !cancelable || !canceledOnTouchOutside) return false;
            Cancel();
            return true;
        }
    }

    public enum DialogButtonType { Positive = -1, Negative = -2, Neutral = -3 }

    public partial class AlertDialog : Dialog
    {
        protected AlertDialog(Context context) : base(context) { }
        protected AlertDialog(Context context, int themeResId) : base(context, themeResId) { }
    }

    public partial class ProgressDialog : AlertDialog
    {
        public ProgressDialog(Context context) : base(context) { }
        public bool Indeterminate { get; set; }

        public static ProgressDialog Show(Context context, string title, string message, bool indeterminate, bool cancelable)
        {
            var d = new ProgressDialog(context);
            d.SetTitle(title);
            d.SetMessage(message);
            d.Indeterminate = indeterminate;
            d.SetCancelable(cancelable);
            d.Show();
            return d;
        }
    }
}
