// The example: does the host's and the app's part against a running stub server.
// Start the server first: dotnet run --project stubs/Server -- --urls http://127.0.0.1:5080
// Then: dotnet run --project example -- http://127.0.0.1:5080
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using Android.App;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Views;
using Android.Widget;
using AppLib;
using Org.Apache.Cordova.Engine;

// Trailing slashes are trimmed so joins such as server + "/api" never give a double slash.
string server = args.Length > 0 ? args[0].TrimEnd('/') : "http://127.0.0.1:5080";
// A fresh folder for each run keeps runs apart; it is removed at the end.
string dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "example-" + Guid.NewGuid().ToString("N"));
var app = new DortaZa.Application { MainAppState = new DortaZa.ApplicationState() };
Host.Boot(app, dir);
var state = app.MainAppState;
(state.ApiUrl, state.StorageUrlFormat, state.InstCode, state.AppInternalVersion, state.TempStoragePath) =
    (server + "/api", server + "/storage/", "DEMO", 1, Host.CacheDir);
// Register fills the layouts and values stored under the note screen's ids, so it runs before the
// first launch.
NoteScreen.Register();

// The note screen, opened with the message token the web shell hands on.
var intent = new Android.Content.Intent(app, typeof(NoteScreen));
intent.PutExtra(StrLib.SESSION_TOKEN, Utils.EncryptSessionString(JsonSerializer.Serialize(new { InstCode = "DEMO", InstKey = "K1", MsgGrpId = 7, MsgGrpTitle = "Class 3" })));
void Send(bool asImage)
{
    // Each send launches a fresh screen from the same intent.
    var note = Host.Launch<NoteScreen>(intent);
    note.EtMessage.Text = asImage ? "Sports day moves to Friday." : "Homework: page 12.";
    Console.WriteLine($"note for '{note.TvFor.Text}': {note.TvChar.Text} characters");
    (asImage ? note.BtnSendAsImage : note.BtnSendAsText).PerformClick();
    // The preview is drawn asynchronously, so the dialog is confirmed only once its image is set.
    if (asImage) Host.RunUntil(() => Host.LastDialog.View?.FindViewById<ImageView>(NoteScreen.Preview).Drawable != null);
    Console.WriteLine($"dialog: {Host.LastDialog.Message}" + (asImage ? " (with the rendered preview)" : ""));
    Host.LastDialog.GetButton((int)DialogButtonType.Positive).PerformClick();
    // The toast is read only after the screen has started finishing.
    Host.RunUntil(() => note.IsFinishing);
    Console.WriteLine($"toast: {Host.LastToast?.Text}");
}
Send(false);
Send(true);

// The web shell: bundle download, home page from the local bundle, one local data call through the plugin.
var home = Host.Launch<ShellScreen>();
var shell = new ShellFragment { HomePageName = "school", PackVersion = 1, ApiUrl = state.ApiUrl, InstCode = state.InstCode, TempStoragePath = Host.CacheDir };
// These calls follow the Android fragment order: attach, create, create view, start, resume.
shell.PerformAttach(home);
shell.PerformCreate(null);
shell.PerformCreateView(home.LayoutInflater, null, null);
shell.PerformStart();
shell.PerformResume();
var download = shell.DownloadThemeAsync(server + "/content/bundle.zip", server + "/content/index.html", null);
// The bundle must be fully downloaded before PrepareResources runs.
Host.RunUntil(() => download.IsCompleted);
// An empty result means success; any other text is shown as the error.
Console.WriteLine($"bundle download: {(download.Result == "" ? "done" : download.Result)}");
shell.PrepareResources();
shell.LoadUrl();
// HomeLoaded is set by the callback passed to Initialize.
Host.RunUntil(() => shell.HomeLoaded);
var web = (SystemWebView)shell.FragmentView.FindViewById(ShellScreen.WebId);
Console.WriteLine($"home page {web.Url}:\n{System.Text.Encoding.UTF8.GetString(web.PageContent ?? new byte[0])}");
var pm = web.CordovaWebView.PluginManager;
// The arguments are a JSON array whose third item is itself JSON, hence the doubled escaping.
var set = pm.Exec("ErpFragmentPG", "SetLocalData", "[\"profile\",\"user\",\"{\\\"name\\\":\\\"Dana\\\"}\"]");
Host.RunUntil(() => set.Result != null);
var get = pm.Exec("ErpFragmentPG", "GetLocalData", "[\"profile\",\"user\"]");
Host.RunUntil(() => get.Result != null);
Console.WriteLine($"local data stored and read back: {get.Result.StrMessage}");

// What the server stored.
using (var http = new HttpClient())
    foreach (var m in JsonDocument.Parse(http.GetStringAsync(server + "/messages").Result).RootElement.EnumerateArray())
        Console.WriteLine($"stored message: {m}");
Directory.Delete(dir, true);

/// <summary>The app's note screen: its views made in code, its dialog views, colours and drawables in the registry.</summary>
class NoteScreen : TextMessageBase
{
    public const int Prompt = 200, Progress = 201, Preview = 202, Chk = 203, Seek = 204, WmRow = 205, Themes = 206, Titles = 207,
        Left = 209, Center = 210, Right = 211, Paper = 220, Ink = 221, Tile = 222;

    protected override void OnCreate(Bundle savedInstanceState)
    {
        base.OnCreate(savedInstanceState);
        OuterLayout = new LinearLayout(this);
        EtMessage = new TextMessageEditText(this);
        (BtnDone, BtnSendAsText, BtnSendAsImage, BtnCancel) = (new Button(this), new Button(this), new Button(this), new Button(this));
        (TvChar, TvTotal, TvFor) = (new TextView(this), new TextView(this), new TextView(this));
        foreach (View v in new View[] { TvFor, EtMessage, TvChar, TvTotal, BtnDone, BtnSendAsText, BtnSendAsImage, BtnCancel }) OuterLayout.AddView(v);
        SetContentView(OuterLayout);
        (PromptViewResId, PbProgressResId, PreviewImageResId, ChkWatermarkResId, SbWatermarkResId, LlWatermarkResId) = (Prompt, Progress, Preview, Chk, Seek, WmRow);
        (SpinnerResId, AdapterDataResId, AdapterViewResId, LeftBtnResId, CenterBtnResId, RightBtnResId) = (Themes, Titles, Titles, Left, Center, Right);
        // Every Theme property is set by name: those ending in TxtClrId get Ink, the cork, brick
        // and leather ones get Tile, and the rest get Paper.
        foreach (var p in typeof(TextMessageBase).GetProperties().Where(p => p.Name.StartsWith("Theme")))
            p.SetValue(this, p.Name.EndsWith("TxtClrId") ? Ink : new[] { "CorkBoard", "BrickWall", "RedLeather" }.Any(p.Name.Contains) ? Tile : Paper);
        (BtnColor, TipTileBorderColor) = (Color.Red, Color.Gray);
        TempStoragePath = ((DortaZa.Application)Application).MainAppState.TempStoragePath;
        // Init runs last, after all views, ids and theme values are set.
        Init();
    }

    public static void Register()
    {
        Host.Layouts[Prompt] = c =>
        {
            var root = new FrameLayout(c);
            var row = new LinearLayout(c) { Id = WmRow };
            row.AddView(new CheckBox(c) { Id = Chk });
            row.AddView(new SeekBar(c) { Id = Seek });
            foreach (View v in new View[] { new ProgressBar(c) { Id = Progress }, new ImageView(c) { Id = Preview }, row, new Spinner(c) { Id = Themes },
                new ImageButton(c) { Id = Left }, new ImageButton(c) { Id = Center }, new ImageButton(c) { Id = Right } })
                root.AddView(v);
            return root;
        };
        Host.Values[Titles] = new[] { "Plain", "Yellow Note", "Blue Note", "Green Note", "Classic Board", "Black Board", "Green Board", "Cork Board", "Calm Ivory",
            "Bright Blue", "Vintage", "Angel Pink", "Elegant Strips", "Vibrant", "Vivid", "Brick Wall", "Red Leather" };
        Host.Values[Ink] = new Color(20, 20, 80);
        // The drawables are stored as functions, so a new one can be made on each use instead of
        // one being shared.
        Host.Values[Paper] = (Func<object>)(() => new NinePatchDrawable(null, Filled(new Color(250, 220, 40)), null, new Rect(4, 4, 4, 4), null));
        Host.Values[Tile] = (Func<object>)(() => new BitmapDrawable(null, Filled(new Color(150, 90, 40))));
    }

    static Bitmap Filled(Color colour)
    {
        var b = Bitmap.CreateBitmap(16, 16, Bitmap.Config.Argb8888);
        using (var c = new Canvas(b)) c.DrawColor(colour);
        return b;
    }
}

/// <summary>The app's home screen, holding the web view.</summary>
class ShellScreen : DortaZa.Activity
{
    public const int Layout = 300, WebId = 301;
    /// <summary>
    /// The static constructor runs before the first ShellScreen instance exists; reading the const
    /// Layout alone would not run it.
    /// </summary>
    static ShellScreen() { Host.Layouts[Layout] = c => { var f = new FrameLayout(c); f.AddView(new SystemWebView(c) { Id = WebId }); return f; }; }
}

/// <summary>The app's web shell fragment.</summary>
class ShellFragment : ErpAppWebFragment
{
    public bool HomeLoaded;
    public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
    {
        FragmentView = inflater.Inflate(ShellScreen.Layout, container);
        Initialize(FragmentView, ShellScreen.WebId, () => HomeLoaded = true);
        return FragmentView;
    }
}
