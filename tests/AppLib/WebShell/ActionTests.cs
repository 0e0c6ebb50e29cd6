using System;
using System.IO;
using System.Linq;
using System.Text;
using Android.App;
using Android.Content;
using Org.Apache.Cordova;
using Xunit;

namespace AppLibTests.WebShell
{
    // A6: web shell actions through the ErpFragmentPG plugin.
    public class ActionTests : WebShellTest
    {
        public ActionTests(ServerFixture fixture) : base(fixture) { }

        static string B64(string s) { return Convert.ToBase64String(Encoding.UTF8.GetBytes(s)); }

        /// <summary>
        /// Dialogs can be added from other threads, hence the lock.
        /// </summary>
        static Dialog[] Progress() { lock (Host.Dialogs) return Host.Dialogs.OfType<ProgressDialog>().ToArray(); }

        void Open(string container, string name, string extension, Func<bool> done)
        {
            // The arguments are container, name, extension, the action, then the extra fields in
            // order. The empty fields do not appear in the recorded photo.
            Exec("OpenLocalResource", container, name, extension, "Share", "T1", "", "", "", "T5");
            Assert.True(Host.RunUntil(done));
        }

        [Fact]
        public void APhotoIsDownloadedFromTheVolatileStorageOnceAndShownInTheViewer()
        {
            Start();
            byte[] photo = { 0xFF, 0xD8, 1, 2, 3 };
            string served = Serve("p1.jpg", photo);
            // " .JPG" is recorded as ".jpg", so the extension is trimmed and lower-cased.
            Open("album", "p1.jpg", " .JPG", () => Shell.Photos.Count == 1);
            Assert.Equal("album|p1.jpg|.jpg|Share|T1|T5", Shell.Photos[0]);
            Assert.Equal(photo, File.ReadAllBytes(Path.Combine(Storage, "album", "p1.jpg")));
            Dialog d = Assert.Single(Progress());
            Assert.Equal("Retrieving file", d.Message);
            // The progress dialog is hidden once the photo has been retrieved.
            Assert.False(d.IsShowing);

            // With the served file gone, the second open succeeds from the local copy without a
            // new download or dialog.
            File.Delete(served);
            Open("album", "p1.jpg", ".jpg", () => Shell.Photos.Count == 2);
            Assert.Single(Progress());
        }

        [Fact]
        public void ADocumentOpensInAnotherApp()
        {
            Start();
            Serve("r.pdf", Encoding.ASCII.GetBytes("%PDF-1.4"));
            Open("docs", "r.pdf", ".pdf", () => Host.StartedActivities.Count + Host.Toasts.Count > 0);
            Assert.Empty(Host.Toasts);
            Intent chooser = Assert.Single(Host.StartedActivities);
            var view = (Intent)chooser.GetParcelableExtra(Intent.ExtraIntent);
            Assert.Equal((Intent.ActionChooser, Intent.ActionView, "application/pdf"), (chooser.Action, view.Action, view.Type));
            // The content address handed to the other app resolves to the stored file.
            Assert.Equal(Path.Combine(Storage, "docs", "r.pdf"), Host.Content[view.Data.ToString()]);
        }

        [Fact]
        public void AFileTheServerLacksIsNotOpened()
        {
            Start();
            Open("docs", "none.pdf", ".pdf", () => Host.Toasts.Count > 0);
            Assert.Equal(new[] { "Failed to download file" }, Host.Toasts.Select(t => t.Text));
            // A failed download leaves no file behind and starts no other app.
            Assert.False(File.Exists(Path.Combine(Storage, "docs", "none.pdf")));
            Assert.False(Assert.Single(Progress()).IsShowing);
            Assert.Empty(Host.StartedActivities);
        }

        [Fact]
        public void AFileOutsideTheStorageFolderIsNotOpened()
        {
            Start();
            Serve("x.jpg", new byte[] { 1 });
            // ".." would reach outside the storage folder. It is refused before any download
            // starts, so no progress dialog appears.
            Open("..", "x.jpg", ".jpg", () => Host.Toasts.Count > 0);
            Assert.Equal("File not available", Host.LastToast.Text);
            Assert.Empty(Progress());
            Assert.False(File.Exists(Path.Combine(AppData, "x.jpg")));
            Assert.Empty(Shell.Photos);
        }

        [Theory]
        [InlineData("OpenExternalUrl", "https://outside.example/a", "android.intent.action.VIEW|https://outside.example/a||")]
        [InlineData("OpenExternalB64EncodedUrl", "b64:https://outside.example/a", "android.intent.action.VIEW|https://outside.example/a||")]
        [InlineData("OpenUrlInDocViewer", "b64:https://outside.example/d.pdf", "||DocViewer|DocSource=https://outside.example/d.pdf")]
        [InlineData("ShareText", "b64:hello", "android.intent.action.SEND|text/plain||android.intent.extra.TEXT=hello")]
        [InlineData("InitTextMessage", "aGk=", "||TextScreen|Source=aGk=")]
        [InlineData("InitTextMessageV2", "tok", "||TextScreen|MessageToken=tok")]
        [InlineData("InitMessageUsingGallery", "aGk=", "||GalleryScreen|Source=aGk=")]
        [InlineData("InitMessageUsingGalleryV2", "tok", "||GalleryScreen|MessageToken=tok")]
        [InlineData("InitMessageUsingFile", "aGk=", "||FileScreen|Source=aGk=")]
        [InlineData("InitMessageUsingFileV2", "tok", "||FileScreen|MessageToken=tok")]
        [InlineData("OpenAppInPlayStore", "", "android.intent.action.VIEW|market://details?id=com.example.app||")]
        [InlineData("OpenExternalB64EncodedUrl", "not base64", null)]
        public void ThePageOpensScreensAndOtherApps(string action, string arg, string expected)
        {
            Start();
            // A "b64:" argument is base64-encoded by the test; other arguments, such as "aGk=", go
            // as they are.
            Exec(action, arg.StartsWith("b64:") ? B64(arg.Substring(4)) : arg);
            Assert.Equal(expected, Host.StartedActivities.Select(i =>
            {
                string key = new[] { "DocSource", Intent.ExtraText, "Source", "MessageToken" }.FirstOrDefault(k => i.GetStringExtra(k) != null);
                // Each started screen is shown as action, data or type, the class name after the
                // last '+', and the first of the known extras it carries.
                return string.Join("|", i.Action, (object)i.Data ?? i.Type, i.Component?.ClassName.Split('+').Last(), key == null ? "" : key + "=" + i.GetStringExtra(key));
            }).SingleOrDefault());
        }

        [Fact]
        public void ThePageGetsAnswersFromTheClipboardWindowAndCipher()
        {
            Start();
            Exec("SetClipboardText", "copied text");
            Assert.Equal("Copied", Host.LastToast.Text);
            Assert.Equal("copied text", Exec("GetClipboardText").Result.StrMessage);

            Assert.Equal("0", Exec("CheckAndReturnMultiWindowMode").Result.StrMessage);
            Host.InMultiWindowMode = true;
            Assert.Equal("1", Exec("CheckAndReturnMultiWindowMode").Result.StrMessage);

            string sealedText = Exec("EncryptData", "secret ✓").Result.StrMessage;
            Assert.NotEqual("", sealedText);
            // The sealed text, decoded from base64, must not contain the plain text.
            Assert.DoesNotContain("secret", Encoding.UTF8.GetString(Convert.FromBase64String(sealedText)));
            Assert.Equal("secret ✓", Exec("DecryptData", sealedText).Result.StrMessage);
            Assert.Equal("", Exec("DecryptData", "not base64").Result.StrMessage);
            // Input that is valid base64 but does not decrypt also gives an empty string.
            Assert.Equal("", Exec("DecryptData", Convert.ToBase64String(new byte[16])).Result.StrMessage);
        }
    }
}
