using System;
using System.IO;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Views;
using Android.Widget;
using AppLib;
using DortaZaTests;
using Newtonsoft.Json;
using Stubs.Server;

namespace AppLibTests.Screens
{
    /// <summary>The app's note screen: its views made in code, the prompt, theme drawables and colours from the host's registry.</summary>
    public class NoteScreen : TextMessageBase
    {
        /// <summary>
        /// Resource ids handed to the base screen in OnCreate. Register builds each layout and
        /// value under the same number, so an id must change in both places together.
        /// </summary>
        public const int Prompt = 200, Progress = 201, Preview = 202, Chk = 203, Seek = 204, WmRow = 205, Themes = 206, Titles = 207, Item = 208,
            Left = 209, Center = 210, Right = 211, NinePatch = 220, Pattern = 221, TextColour = 222, DlgTheme = 223;
        /// <summary>
        /// The drawables built in Register are filled with these colours, and the image tests
        /// compare decoded pixels against them.
        /// </summary>
        public static readonly Color NoteColour = new Color(250, 220, 40), PatternColour = new Color(30, 120, 30), Frame = new Color(120, 60, 20);

        protected override void OnCreate(Bundle savedInstanceState)
        {
            // Every view and id field is set before Init, which runs last.
            base.OnCreate(savedInstanceState);
            OuterLayout = new LinearLayout(this);
            EtMessage = new TextMessageEditText(this);
            (BtnDone, BtnSendAsText, BtnSendAsImage, BtnCancel) = (new Button(this), new Button(this), new Button(this), new Button(this));
            (TvChar, TvTotal, TvFor) = (new TextView(this), new TextView(this) { Text = "/5000" }, new TextView(this));
            foreach (View v in new View[] { TvFor, EtMessage, TvChar, TvTotal, BtnDone, BtnSendAsText, BtnSendAsImage, BtnCancel }) OuterLayout.AddView(v);
            SetContentView(OuterLayout);
            (PromptViewResId, PbProgressResId, PreviewImageResId, ChkWatermarkResId, SbWatermarkResId, LlWatermarkResId) = (Prompt, Progress, Preview, Chk, Seek, WmRow);
            (SpinnerResId, AdapterDataResId, AdapterViewResId, LeftBtnResId, CenterBtnResId, RightBtnResId) = (Themes, Titles, Item, Left, Center, Right);
            // Each Theme* property of the base gets an id chosen by its name. Names ending in
            // TxtClrId get TextColour, the CorkBoard, BrickWall and RedLeather ones get the tiled
            // Pattern, and every other one falls back to NinePatch.
            foreach (var p in typeof(TextMessageBase).GetProperties().Where(p => p.Name.StartsWith("Theme")))
                p.SetValue(this, p.Name.EndsWith("TxtClrId") ? TextColour : new[] { "CorkBoard", "BrickWall", "RedLeather" }.Any(p.Name.Contains) ? Pattern : NinePatch);
            (BtnColor, TipTileBorderColor, SimpleAlertDlgThemeId) = (Color.Red, Frame, DlgTheme);
            // The path is read from app state, which ServerTest sets before any screen is
            // launched.
            TempStoragePath = ((DortaZa.Application)Application).MainAppState.TempStoragePath;
            Init();
        }

        public static void Register()
        {
            // Each prompt view carries the id the screen was given in OnCreate. The check box and
            // seek bar sit inside the WmRow row, so hiding the row hides both.
            Host.Layouts[Prompt] = c =>
            {
                var root = new FrameLayout(c) { Id = Prompt };
                var row = new LinearLayout(c) { Id = WmRow };
                row.AddView(new CheckBox(c) { Id = Chk });
                row.AddView(new SeekBar(c) { Id = Seek });
                foreach (View v in new View[] { new ProgressBar(c) { Id = Progress }, new ImageView(c) { Id = Preview }, row, new Spinner(c) { Id = Themes },
                    new ImageButton(c) { Id = Left }, new ImageButton(c) { Id = Center }, new ImageButton(c) { Id = Right } })
                    root.AddView(v);
                return root;
            };
            // Titles are in spinner order, so a spinner position indexes this array: 0 is Plain, 1
            // is Yellow Note and 7 is Cork Board.
            Host.Values[Titles] = new[] { "Plain", "Yellow Note", "Blue Note", "Green Note", "Classic Board", "Black Board", "Green Board", "Cork Board", "Calm Ivory",
                "Bright Blue", "Vintage", "Angel Pink", "Elegant Strips", "Vibrant", "Vivid", "Brick Wall", "Red Leather" };
            Host.Values[TextColour] = new Color(20, 20, 80);
            // Both values are factories, so every call builds a new drawable on a new bitmap. The
            // nine-patch is 24 px square with 8 px padding on each side.
            Host.Values[NinePatch] = (Func<object>)(() => new NinePatchDrawable(null, Filled(24, NoteColour), null, new Rect(8, 8, 8, 8), null));
            Host.Values[Pattern] = (Func<object>)(() => new BitmapDrawable(null, Filled(16, PatternColour)));
        }

        /// <summary>
        /// Returns a size×size ARGB bitmap of one colour. Only the canvas is disposed here; the
        /// bitmap belongs to the caller.
        /// </summary>
        static Bitmap Filled(int size, Color colour)
        {
            var b = Bitmap.CreateBitmap(size, size, Bitmap.Config.Argb8888);
            using (var c = new Canvas(b)) c.DrawColor(colour);
            return b;
        }

        /// <summary>
        /// This is the newest dialog that has a custom view, or null before any has been shown. In
        /// that case Prompted throws a NullReferenceException.
        /// </summary>
        public View PromptView => Host.Dialogs.LastOrDefault(d => d.View != null)?.View;
        public T Prompted<T>(int id) where T : View => PromptView.FindViewById<T>(id);
    }

    public class PhotoScreen : GalleryPhotoMessageBase
    {
        /// <summary>
        /// These ids are kept apart from NoteScreen's 200–223 because both screens register into
        /// the same Host.Layouts, and a clash would overwrite a layout.
        /// </summary>
        public const int PromptLayout = 300, Thumb = 301;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            (ImagePostPromptResId, ImgPromptResId) = (PromptLayout, Thumb);
            Init();
        }

        public static void Register()
        {
            Host.Layouts[PromptLayout] = c => { var l = new LinearLayout(c); l.AddView(new ImageView(c) { Id = Thumb }); return l; };
        }
    }

    public class FileScreen : FileMessageBase
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            Init();
        }
    }

    /// <summary>An app pointed at the stub server hosted in-process on a free loopback port.</summary>
    public abstract class ServerTest : AppTest, IDisposable
    {
        protected readonly StubServer Server;
        protected readonly string Temp;

        protected ServerTest()
        {
            // Each test gets its own stub server, rooted under that test's Dir.
            Server = StubServer.Start(System.IO.Path.Combine(Dir, "server"));
            Temp = Directory.CreateDirectory(System.IO.Path.Combine(Dir, "tmp")).FullName;
            var s = App.MainAppState;
            (s.ApiUrl, s.InstCode, s.AppInternalVersion, s.TempStoragePath) = (Server.ApiUrl, "INST", 42, Temp);
            // Layouts and values must be registered before a screen is launched, because its Init
            // looks them up.
            NoteScreen.Register();
            PhotoScreen.Register();
            // The picked path is static, so it is cleared here to stop one test's file from
            // reaching the next.
            Plugin.FilePicker.FilePickerImplementation.PickedFilePath = null;
        }

        /// <summary>
        /// ServerTest re-implements IDisposable, so this method, not the base one, is what xUnit
        /// calls. The server is stopped before the base teardown.
        /// </summary>
        public new void Dispose()
        {
            Server.Dispose();
            base.Dispose();
        }

        /// <summary>The message token as the web shell puts it in the intent.</summary>
        protected static Intent With<T>(string token = null, string prefix = "P", string key = "KEY")
        {
            var i = new Intent(Host.App, typeof(T));
            // With no token given, this builds an encrypted ServerMsgToken whose group 7, "Class
            // 3", key and prefix are what the tests assert. A null prefix leaves the note
            // unprefixed.
            i.PutExtra(StrLib.SESSION_TOKEN, token ?? Utils.EncryptSessionString(JsonConvert.SerializeObject(
                new ServerMsgToken { InstCode = "IC", InstKey = key, MsgGrpId = 7, MsgGrpTitle = "Class 3", MsgPrefix = prefix })));
            return i;
        }

        /// <summary>
        /// RunPending lets work posted by the click handler finish before the test goes on.
        /// </summary>
        protected static void Tap(DialogButtonType which) { Host.LastDialog.GetButton((int)which).PerformClick(); Host.RunPending(); }

        /// <summary>
        /// This is true only for a dialog that is still showing and has exactly this message.
        /// </summary>
        protected static bool Prompt(string text) => Host.LastDialog is Dialog d && d.IsShowing && d.Message == text;

        protected static string LastToast => Host.LastToast?.Text;

        protected string File(string name, byte[] data)
        {
            // The file is written into the host's external storage directory, replacing any file
            // of that name.
            string p = System.IO.Path.Combine(Host.ExternalStorageDir, name);
            System.IO.File.WriteAllBytes(p, data);
            return p;
        }
    }
}
