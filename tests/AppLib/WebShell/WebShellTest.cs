using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using AppLib;
using DortaZaTests;
using Org.Apache.Cordova;
using Org.Apache.Cordova.Engine;
using Stubs.Server;
using Xunit;

namespace AppLibTests.WebShell
{
    /// <summary>The app's home screen: holds the web view the fragment uses and names the screens the page opens.</summary>
    public class ShellActivity : DortaZa.Activity
    {
        /// <summary>
        /// Register maps Layout to a frame holding a SystemWebView with id WebId, which the
        /// fragment then finds by that id.
        /// </summary>
        public const int Layout = 300, WebId = 301;

        public class DocViewer : DortaZa.Activity { }
        public class TextScreen : TextMessageBase { }
        public class GalleryScreen : GalleryPhotoMessageBase { }
        public class FileScreen : FileMessageBase { }

        public override Intent GetDocViewerIntent() { return new Intent(this, typeof(DocViewer)); }
        public override Intent GetTextMessageIntent() { return new Intent(this, typeof(TextScreen)); }
        public override Intent GetGalleryPhotoMessageIntent() { return new Intent(this, typeof(GalleryScreen)); }
        public override Intent GetFileMessageIntent() { return new Intent(this, typeof(FileScreen)); }

        public static void Register()
        {
            // Host.Layouts is static, so each test's Register replaces the same entry.
            Host.Layouts[Layout] = c =>
            {
                var root = new FrameLayout(c);
                root.AddView(new SystemWebView(c) { Id = WebId });
                return root;
            };
        }
    }

    /// <summary>The app's web shell: its view, the web view's id, the home-page callback and the photo viewer hook.</summary>
    public class ShellFragment : ErpAppWebFragment
    {
        public int HomeLoaded;
        public readonly List<string> Photos = new List<string>();

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            FragmentView = inflater.Inflate(ShellActivity.Layout, container);
            // The view must be inflated before Initialize looks up the web view by WebId; the
            // callback counts home-page loads.
            Initialize(FragmentView, ShellActivity.WebId, () => HomeLoaded++);
            return FragmentView;
        }

        public override void OpenLocalPhotoInViewer(string container, string resFileName, string extension, string shareTitle,
            string title1, string title2, string title3, string title4, string title5)
        {
            // Joins a subset of the arguments with "|" so a test compares one string per call.
            Photos.Add(string.Join("|", container, resFileName, extension, shareTitle, title1, title5));
        }
    }

    /// <summary>One stub server for the web shell tests, on a free loopback port.</summary>
    public sealed class ServerFixture : IDisposable
    {
        /// <summary>
        /// A new folder per fixture keeps served files apart from other runs.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "srv-" + Guid.NewGuid().ToString("N"));
        public readonly StubServer Server;

        public ServerFixture() { Server = StubServer.Start(dir); }

        public void Dispose()
        {
            Server.Dispose();
            // Deletion is best effort; a failure here must not fail the run.
            try { Directory.Delete(dir, true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// Every test in the "WebShell" collection shares one ServerFixture, so the server starts once
    /// for all of them.
    /// </summary>
    [CollectionDefinition("WebShell")]
    public class WebShellCollection : ICollectionFixture<ServerFixture> { }

    /// <summary>A booted app whose state points at the stub server; Start attaches the shell as the host does.</summary>
    [Collection("WebShell")]
    public abstract class WebShellTest : AppTest
    {
        protected readonly StubServer Server;
        protected ShellActivity Screen;
        protected ShellFragment Shell;
        protected SystemWebView Web;

        protected static string AppData => DortaZa.FileUtils.GetAppDataDirectoryPath();
        protected static string Storage => Path.Combine(AppData, "AppDataStorage");
        protected static string Content(string name) => Path.Combine(AppContext.BaseDirectory, "content", name);

        protected WebShellTest(ServerFixture fixture)
        {
            Server = fixture.Server;
            // These must be set before Start, which copies them from the state into the fragment.
            App.MainAppState.ApiUrl = Server.ApiUrl;
            App.MainAppState.StorageUrlFormat = Server.StorageUrl;
            // A unique StorageId per test also gives a unique VolatileStorageId, since that is
            // derived from it.
            App.MainAppState.StorageId = "inst" + Guid.NewGuid().ToString("N");
            App.MainAppState.InstCode = "I1";
            ShellActivity.Register();
        }

        protected void Start(int packVersion = 3)
        {
            var s = App.MainAppState;
            Screen = Host.Launch<ShellActivity>();
            Shell = new ShellFragment
            {
                HomePageName = "school", PackVersion = packVersion, ApiUrl = s.ApiUrl, InstCode = s.InstCode,
                StorageUrl = s.StorageUrl, VolatileStorageId = s.VolatileStorageId, TempStoragePath = Host.CacheDir
            };
            // Drives the fragment through its lifecycle in the host's order; the web view exists
            // only after PerformCreateView, so Web is looked up last.
            Shell.PerformAttach(Screen);
            Shell.PerformCreate(null);
            Shell.PerformCreateView(Screen.LayoutInflater, null, null);
            Shell.PerformStart();
            Shell.PerformResume();
            Web = (SystemWebView)Shell.FragmentView.FindViewById(ShellActivity.WebId);
        }

        protected string Download(string bundleUrl, DortaZa.FileTransferProgressIndicator progress = null)
        {
            var t = Shell.DownloadThemeAsync(bundleUrl, Server.ThemeUrl, progress);
            // The download completes only while the host runs, and it must complete before Result
            // is read.
            Assert.True(Host.RunUntil(() => t.IsCompleted));
            return t.Result;
        }

        /// <summary>The page's cordova.exec("ErpFragmentPG", action, args).</summary>
        protected CallbackContext Exec(string action, params object[] args)
        {
            // Arguments go as one JSON array, as cordova passes them; Exec("GetLocalData",
            // "prefs", "user") sends ["prefs","user"].
            return Web.CordovaWebView.PluginManager.Exec("ErpFragmentPG", action, JsonSerializer.Serialize(args));
        }

        /// <summary>A file in the server's volatile storage, where OpenLocalResource downloads from.</summary>
        protected string Serve(string name, byte[] data)
        {
            // StorageDir/VolatileStorageId/name; the folder is made first because
            // File.WriteAllBytes does not create it.
            string path = Path.Combine(Server.StorageDir, App.MainAppState.VolatileStorageId, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, data);
            return path;
        }
    }
}
