// Example: the host's and the caller's part. Start the stub server first (README), then: dotnet run --project example -- [server URL]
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

string server = args.Length > 0 ? args[0].TrimEnd('/') : "http://127.0.0.1:5080";
string dir = Path.Combine(Path.GetTempPath(), "example-app");
var app = new ExampleApp();
app.MainAppState = new DortaZa.ApplicationState
{
    ApiUrl = server + "/api", StorageUrlFormat = server + "/storage/", StorageId = "school", InstCode = "SCHOOL", AppInternalVersion = 1,
    TempStoragePath = Path.Combine(dir, "tmp")
};
Directory.CreateDirectory(app.MainAppState.TempStoragePath);
Host.Boot(app, dir);
Note.Register();

void Tap() { Host.LastDialog.GetButton((int)DialogButtonType.Positive).PerformClick(); Host.RunPending(); }
void Shown(string what) => Console.WriteLine($"{what}: dialog \"{Host.LastDialog?.Message}\", toast \"{Host.LastToast?.Text}\"");

// A note as text, then as an image.
var text = Host.Launch<Note>();
text.EtMessage.Text = "Sports day moves to Friday.";
Console.WriteLine($"note typed, counter {text.TvChar.Text}");
text.BtnSendAsText.PerformClick();
Shown("send as text");
Tap();
Host.RunUntil(() => text.IsFinishing);
Shown("text sent");
var image = Host.Launch<Note>();
image.EtMessage.Text = "Bring your sports kit!";
image.BtnSendAsImage.PerformClick();
var preview = image.Prompt.FindViewById<ImageView>(Note.Preview);
Host.RunUntil(() => preview.Drawable != null);
Shown("send as image (preview rendered)");
Tap();
Host.RunUntil(() => image.IsFinishing);
Shown("image sent");

// The web shell: bundle, home page, one local data call through the plugin.
var home = Host.Launch<Home>();
var shell = new Shell { HomePageName = "school", PackVersion = 1, ApiUrl = app.MainAppState.ApiUrl, InstCode = "SCHOOL",
    StorageUrl = app.MainAppState.StorageUrl, VolatileStorageId = app.MainAppState.VolatileStorageId, TempStoragePath = Host.CacheDir };
shell.PerformAttach(home);
shell.PerformCreate(null);
shell.PerformCreateView(home.LayoutInflater, null, null);
shell.PerformStart();
shell.PerformResume();
var download = shell.DownloadThemeAsync(server + "/content/bundle.zip", server + "/content/index.html", null);
Host.RunUntil(() => download.IsCompleted, 30000);
Console.WriteLine($"bundle download: \"{download.Result}\" (empty = done)");
shell.PrepareResources();
shell.LoadUrl();
var web = (SystemWebView)shell.FragmentView.FindViewById(Home.WebId);
string page = System.Text.Encoding.UTF8.GetString(web.PageContent);
Console.WriteLine($"home page {web.Url} loaded {shell.HomeLoaded}x, {page.Length} bytes, title \"{page.Split("<title>").Last().Split("</title>")[0]}\"");
var plugins = web.CordovaWebView.PluginManager;
var set = plugins.Exec("ErpFragmentPG", "SetLocalData", JsonSerializer.Serialize(new[] { "prefs", "user", "{\"name\":\"Kim\"}" }));
Host.RunUntil(() => set.IsFinished);
var get = plugins.Exec("ErpFragmentPG", "GetLocalData", JsonSerializer.Serialize(new[] { "prefs", "user" }));
Host.RunUntil(() => get.IsFinished);
Console.WriteLine($"local data stored and read back: {get.Result.StrMessage}");

// What the server stored.
using (var http = new HttpClient())
    foreach (var m in JsonDocument.Parse(http.GetStringAsync(server + "/messages").Result).RootElement.EnumerateArray())
        Console.WriteLine($"server message {m.GetProperty("id")}: {m.GetProperty("type")} \"{m.GetProperty("text")}\" resource {m.GetProperty("resId")} {m.GetProperty("resName")} {m.GetProperty("resSize")}");

class ExampleApp : DortaZa.Application { }

/// <summary>The app's note screen: views made in code, the image prompt and theme resources in the host's registry.</summary>
class Note : TextMessageBase
{
    public const int PromptId = 1, Progress = 2, Preview = 3, Chk = 4, Seek = 5, Row = 6, Themes = 7, Titles = 8, Item = 9, L = 10, C = 11, R = 12, Bg = 13, Ink = 14;
    public View Prompt => Host.Dialogs.Last(d => d.View != null).View;

    protected override void OnCreate(Bundle savedInstanceState)
    {
        base.OnCreate(savedInstanceState);
        (OuterLayout, EtMessage) = (new LinearLayout(this), new TextMessageEditText(this));
        (BtnDone, BtnSendAsText, BtnSendAsImage, BtnCancel) = (new Button(this), new Button(this), new Button(this), new Button(this));
        (TvChar, TvTotal, TvFor) = (new TextView(this), new TextView(this), new TextView(this));
        foreach (View v in new View[] { EtMessage, TvChar, TvTotal, TvFor, BtnDone, BtnSendAsText, BtnSendAsImage, BtnCancel }) OuterLayout.AddView(v);
        SetContentView(OuterLayout);
        (PromptViewResId, PbProgressResId, PreviewImageResId, ChkWatermarkResId, SbWatermarkResId, LlWatermarkResId) = (PromptId, Progress, Preview, Chk, Seek, Row);
        (SpinnerResId, AdapterDataResId, AdapterViewResId, LeftBtnResId, CenterBtnResId, RightBtnResId) = (Themes, Titles, Item, L, C, R);
        foreach (var p in typeof(TextMessageBase).GetProperties().Where(p => p.Name.StartsWith("Theme")))
            p.SetValue(this, p.Name.EndsWith("TxtClrId") ? Ink : Bg);
        (BtnColor, TipTileBorderColor) = (new Color(255, 0, 0), new Color(120, 60, 20));
        TempStoragePath = ((DortaZa.Application)Application).MainAppState.TempStoragePath;
        Init();
    }

    public static void Register()
    {
        Host.Layouts[PromptId] = c =>
        {
            var root = new FrameLayout(c);
            var row = new LinearLayout(c) { Id = Row };
            row.AddView(new CheckBox(c) { Id = Chk });
            row.AddView(new SeekBar(c) { Id = Seek });
            foreach (View v in new View[] { new ProgressBar(c) { Id = Progress }, new ImageView(c) { Id = Preview }, row, new Spinner(c) { Id = Themes },
                new ImageButton(c) { Id = L }, new ImageButton(c) { Id = C }, new ImageButton(c) { Id = R } }) root.AddView(v);
            return root;
        };
        Host.Values[Titles] = new[] { "Plain", "Yellow Note", "Blue Note", "Green Note", "Classic Board", "Black Board", "Green Board", "Cork Board",
            "Calm Ivory", "Bright Blue", "Vintage", "Angel Pink", "Elegant Strips", "Vibrant", "Vivid", "Brick Wall", "Red Leather" };
        Host.Values[Ink] = new Color(20, 20, 80);
        Host.Values[Bg] = (Func<object>)(() =>
        {
            var b = Bitmap.CreateBitmap(24, 24, Bitmap.Config.Argb8888);
            using (var canvas = new Canvas(b)) canvas.DrawColor(new Color(250, 220, 40));
            return new NinePatchDrawable(null, b, null, new Rect(8, 8, 8, 8), null);
        });
    }
}

/// <summary>The app's home screen holding the web view.</summary>
class Home : DortaZa.Activity
{
    public const int Layout = 20, WebId = 21;
    static Home() { Host.Layouts[Layout] = c => { var f = new FrameLayout(c); f.AddView(new SystemWebView(c) { Id = WebId }); return f; }; }
}

class Shell : ErpAppWebFragment
{
    public int HomeLoaded;

    public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
    {
        FragmentView = inflater.Inflate(Home.Layout, container);
        Initialize(FragmentView, Home.WebId, () => HomeLoaded++);
        return FragmentView;
    }
}
