using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.Content;
using Android.OS;
using Android.Views;
using DortaZa;
using Xunit;
using Host = Android.App.Host;
using Uri = Android.Net.Uri;

namespace DortaZaTests
{
    // D4: preferences and platform utilities.
    public class PlatformTests : AppTest
    {
        public PlatformTests() { Screen.Register(); }

        [Fact]
        public void PreferencesAreKeptAcrossReadsAndARestart()
        {
            // Spaces and line breaks must come back unchanged.
            Assert.True(PlatformUtils.SetStringPreference("p", "s", "  \r\n"));
            Assert.True(PlatformUtils.SetBoolPreference("p", "b", true));
            Assert.True(PlatformUtils.SetIntPreference("p", "i", 42));
            // Booting again on the same Dir stands for a restart, so the values must come from
            // disk.
            Host.Boot(new TestApp(), Dir);
            Assert.Equal(("  \r\n", true, 42), (PlatformUtils.GetStringPreference("p", "s", "d"), PlatformUtils.GetBoolPreference("p", "b", false), PlatformUtils.GetIntPreference("p", "i", 0)));
            // A missing key or file gives the default passed in.
            Assert.Equal(("d", false, -1), (PlatformUtils.GetStringPreference("p", "x", "d"), PlatformUtils.GetBoolPreference("q", "b", false), PlatformUtils.GetIntPreference("p", "y", -1)));
        }

        [Theory]
        [InlineData("doc.PDF", null, "application/pdf", null)]
        [InlineData("report", "JPG", "image/jpeg", null)]
        [InlineData("gone.pdf", null, null, "הקובץ לא נמצא")]
        [InlineData("data.xyz", null, null, "לא ניתן לשתף סוג קובץ זה")]
        public void OpenFileInOtherAppOffersAChooserWithTheFilesContentUriOrToasts(string name, string ext, string mime, string toast)
        {
            var a = Host.Launch<Screen>();
            var path = Path.Combine(Host.FilesDir, name);
            if (!name.StartsWith("gone")) File.WriteAllText(path, "x");
            // The extension is taken from the name, in any case, unless one is given; a missing
            // file or unknown type shows a toast and starts nothing.
            if (ext == null) PlatformUtils.OpenFileInOtherApp(a, path); else PlatformUtils.OpenFileInOtherApp(a, path, null, ext);
            Assert.Equal(toast, Host.LastToast?.Text);
            if (mime == null) { Assert.Empty(Host.StartedActivities); return; }
            var chooser = Assert.Single(Host.StartedActivities);
            // The chooser wraps the view intent; its target grants read access to a content URI of
            // the app's provider, which Host.Content maps back to the file.
            var target = (Intent)chooser.GetParcelableExtra(Intent.ExtraIntent);
            Assert.Equal((Intent.ActionChooser, Intent.ActionView, mime, ActivityFlags.GrantReadUriPermission), (chooser.Action, target.Action, target.Type, target.Flags));
            Assert.Equal("com.example.app.provider", target.Data.Authority);
            Assert.Equal(path, Host.Content[target.Data.ToString()]);
        }

        [Fact]
        public void OpenAppInPlayStoreViewsTheAppsStorePage()
        {
            PlatformUtils.OpenAppInPlayStore(Host.Launch<Screen>());
            var i = Assert.Single(Host.StartedActivities);
            Assert.Equal((Intent.ActionView, "market://details?id=com.example.app"), (i.Action, i.Data.ToString()));
        }
    }

    // D5: file utilities.
    public class FileUtilsTests : AppTest
    {
        string F(string name, string text = null)
        {
            var p = Path.Combine(Dir, name);
            if (text != null) { Directory.CreateDirectory(Path.GetDirectoryName(p)); File.WriteAllText(p, text); }
            return p;
        }

        [Fact]
        public void CopyFileIntoANewFolderHidesItFromTheGalleryAndCanMoveTheSource()
        {
            var src = F("a.txt", "hello");
            // Copying into a folder CopyFile has to create also writes .nomedia there.
            Assert.True(FileUtils.CopyFile(src, F("new/b.txt"), deleteSourceAfterCopy: true));
            Assert.Equal("hello", File.ReadAllText(F("new/b.txt")));
            Assert.True(File.Exists(F("new/.nomedia")));
            Assert.False(File.Exists(src));
        }

        [Theory]
        [InlineData("old/b.txt", true, true, true)]
        [InlineData("fresh/b.txt", true, false, true)]
        [InlineData("old/taken.txt", false, true, false)]
        public void CopyFileMarksOnlyAFolderItMadeAndKeepsATakenTarget(string dst, bool overwrite, bool hide, bool copied)
        {
            F("old/taken.txt", "kept");
            Assert.Equal(copied, FileUtils.CopyFile(F("a.txt", "new"), F(dst), overwrite, false, hide));
            Assert.Equal(copied ? "new" : "kept", File.ReadAllText(F(dst)));
            // A folder that already existed gets no .nomedia, and none is written when hiding is
            // off; an existing target is kept without overwrite.
            Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(F(dst)), ".nomedia")));
        }

        [Theory]
        [InlineData(0, "a.txt", true)]
        [InlineData(1, "a(1).txt", true)]
        [InlineData(49, "a(49).txt", true)]
        [InlineData(50, "a(49).txt", false)]
        public void GetUniqueFilePathFindsTheFirstFreeNameWithin49Tries(int taken, string expected, bool found)
        {
            // Takes a.txt, then a(1) up to a(taken-1); with 50 taken, a(49) is taken too, so the
            // search fails with the path at a(49).
            for (int i = 0; i < taken; i++) F(i == 0 ? "u/a.txt" : "u/a(" + i + ").txt", "");
            var path = F("u/a.txt");
            Assert.Equal(found, FileUtils.GetUniqueFilePath(ref path));
            Assert.Equal(F("u/" + expected), path);
        }

        [Theory]
        [InlineData("photo.jpeg", "JPEG")]
        [InlineData("/x/a.html5", "HTML")]
        [InlineData("noext", "")]
        public void GetFileExtensionGivesUpToFourCapitals(string path, string expected)
        {
            // At most four letters, upper-cased: "html5" gives "HTML"; no extension gives "".
            Assert.Equal(expected, FileUtils.GetFileExtension(path));
        }

        [Theory]
        [InlineData("abc", "ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad")]
        [InlineData(null, "")]
        public void GetFileChecksumIsTheLowerHexSha256OrEmptyForAMissingFile(string text, string expected)
        {
            // With null text no file is written, so the checksum is "".
            Assert.Equal(expected, FileUtils.GetFileChecksum(F("c.bin", text)));
        }

        [Theory]
        [InlineData("file:///x/a%20b.pdf", null, "/x/a b.pdf")]
        [InlineData("content://com.android.externalstorage.documents/document/primary%3ADownload%2Fa.pdf", null, "{sd}/Download/a.pdf")]
        [InlineData("content://com.android.externalstorage.documents/document/1234-ABCD%3ADCIM%2Fa.jpg", null, "/storage/1234-ABCD/DCIM/a.jpg")]
        [InlineData("content://com.android.providers.media.documents/document/image%3A42", "content://media/external/images/media/42", "{f}")]
        [InlineData("content://com.android.providers.media.documents/document/document%3A42", null, "")]
        [InlineData("content://com.android.providers.downloads.documents/document/7", "content://downloads/public_downloads/7", "{f}")]
        [InlineData("content://com.android.providers.downloads.documents/document/msf%3A12", null, "")]
        [InlineData("content://com.example.files/f/1", "content://com.example.files/f/1", "{f}")]
        [InlineData("content://com.example.files/f/2", null, "")]
        [InlineData("http://example.org/a.pdf", null, "")]
        public void GetAbsoluteFilePathFromUriResolvesEachKindOfUri(string uri, string content, string expected)
        {
            Screen.Register();
            var f = F("files/picked.jpg", "x");
            if (content != null) Host.Content[content] = f;
            // File URIs are decoded; external storage documents map by volume; media, download and
            // other content URIs resolve only when the provider returns the file; the rest give
            // "".
            var path = FileUtils.GetAbsoluteFilePathFromUri(Uri.Parse(uri.Replace("{f}", System.Uri.EscapeDataString(f))), Host.Launch<Screen>());
            Assert.Equal(expected.Replace("{sd}", Host.ExternalStorageDir).Replace("{f}", f), path);
        }
    }

    // D11: the application state.
    public class AppStateTests : AppTest
    {
        [Fact]
        public void AppStateReadsTheRegisteredUserHoldsOneWakeLockSecuresTheWindowAndPassesProgressOn()
        {
            PlatformUtils.SetStringPreference(PlatformUtils.AppName, "MobileNo", "0501234567");
            PlatformUtils.SetStringPreference(PlatformUtils.AppName, "Key", "k1");
            var st = App.MainAppState;
            var u = st.GetRegisteredUserInfo();
            Assert.Equal(("0501234567", "k1", ""), (u.MobileNo, u.Key, u.Token));
            Screen.Register();
            var a = Host.Launch<Screen>();
            // Acquiring twice still holds a single lock.
            Assert.True(st.AcquireWakeLock(a) && st.AcquireWakeLock(a));
            var wl = Assert.Single(PowerManager.WakeLocks);
            Assert.Equal((WakeLockFlags.ScreenDim | WakeLockFlags.AcquireCausesWakeup, true), (wl.Flags, wl.IsHeld));
            st.ReleaseWakeLock();
            Assert.False(wl.IsHeld);
            st.AcquireActivitySecurity(a);
            Assert.Equal(WindowManagerFlags.Secure, a.Window.Attributes.Flags);
            st.ReleaseActivitySecurity(a);
            Assert.Equal(0, (int)a.Window.Attributes.Flags);
            var got = new List<(string, int)>();
            st.OnPostDownloadProgress = (id, p) => got.Add((id, p));
            st.UpdatePostProgress("p1", 40);
            Assert.Equal(new[] { ("p1", 40) }, got);
        }

        [Fact]
        public void AFailingProgressListenerDoesNotReachTheDownload()
        {
            App.MainAppState.OnPostDownloadProgress = (id, p) => throw new IOException();
            // Passes only if the listener's exception does not leave UpdatePostProgress.
            App.MainAppState.UpdatePostProgress("p1", 40);
        }

        [Theory]
        [InlineData("S1", "S1/CCX", "S1/CVR")]
        [InlineData(null, "", "")]
        public void StorageIdsDeriveFromTheStorageIdAndTheUrlFromTheSetting(string id, string message, string volatileId)
        {
            var st = App.MainAppState;
            st.StorageId = id;
            st.StorageUrlFormat = "http://127.0.0.1:1/{0}";
            // "S1" gives "S1/CCX" and "S1/CVR", null gives "" for both; StorageUrl fills {0} with
            // "Default".
            Assert.Equal((message, volatileId, "http://127.0.0.1:1/Default"), (st.MessageStorageId, st.VolatileStorageId, st.StorageUrl));
        }
    }
}
