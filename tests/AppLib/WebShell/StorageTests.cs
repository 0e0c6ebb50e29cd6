using System.IO;
using System.Text;
using Android.App;
using Org.Apache.Cordova;
using Xunit;

namespace AppLibTests.WebShell
{
    // A5: web shell storage through the ErpFragmentPG plugin.
    public class StorageTests : WebShellTest
    {
        public StorageTests(ServerFixture fixture) : base(fixture) { }

        string Answer(CallbackContext cb)
        {
            Assert.Equal((int)PluginResult.Status.Ok, cb.Result.GetStatus());
            return cb.Result.StrMessage;
        }

        [Fact]
        public void ThePageKeepsDataEncryptedAndResourcesAsTheyAreAndClearsThem()
        {
            Start();
            const string data = "{\"name\":\"Dana\"}", page = "<p>Dana</p>";
            Assert.Equal("", Answer(Exec("SetLocalData", "prefs", "user", data)));
            // The stored file must not contain the plain text, yet GetLocalData returns it as set,
            // so data is encrypted on disk and decrypted on read.
            Assert.DoesNotContain("Dana", Encoding.UTF8.GetString(File.ReadAllBytes(Path.Combine(Storage, "prefs", "user"))));
            Assert.Equal(data, Answer(Exec("GetLocalData", "prefs", "user")));

            Assert.Equal("", Answer(Exec("SetLocalResource", "pages", "p.html", page)));
            // Resources, unlike data, are written as given and read back byte for byte.
            Assert.Equal(page, File.ReadAllText(Path.Combine(Storage, "pages", "p.html")));
            Assert.Equal(page, Answer(Exec("GetLocalResource", "pages", "p.html")));

            CallbackContext cb = Exec("InitDeleteCache");
            // InitDeleteCache answers asynchronously, so its result is read only after the
            // callback reports finished.
            Assert.True(Host.RunUntil(() => cb.IsFinished));
            Assert.Equal("[]", Answer(cb));
            Assert.Equal("All download deleted", Host.LastToast.Text);
            Assert.Empty(Directory.GetFileSystemEntries(Storage));
            // Once cleared, a missing entry still answers Ok, with an empty string.
            Assert.Equal("", Answer(Exec("GetLocalData", "prefs", "user")));
        }

        [Theory]
        [InlineData("SetLocalData", "..", "x")]
        [InlineData("SetLocalResource", "c", "../../x")]
        [InlineData("GetLocalData", "..", "x")]
        [InlineData("GetLocalResource", "c", "../x")]
        public void ANameOutsideTheStorageFolderIsRefused(string action, string container, string name)
        {
            Start();
            string outside = Path.Combine(AppData, "x");
            bool get = action.StartsWith("Get");
            if (get) File.WriteAllText(outside, "secret");
            // A refused name also answers Ok with "", so refusal shows only in the file outside: a
            // write must not create it and a read must not return its text.
            Assert.Equal("", Answer(Exec(action, container, name, "written")));
            Assert.Equal(get ? "secret" : null, File.Exists(outside) ? File.ReadAllText(outside) : null);
        }

        [Theory]
        [InlineData("GetLocalData")]
        [InlineData("GetLocalResource")]
        public void DataAtTheOldLocationMovesIntoItsContainer(string action)
        {
            Start();
            Directory.CreateDirectory(Storage);
            File.WriteAllText(Path.Combine(Storage, "user"), "old");
            // A file directly under the storage folder, with no container, is the old layout; the
            // first read moves it under prefs.
            Assert.Equal("old", Answer(Exec(action, "prefs", "user")));
            Assert.False(File.Exists(Path.Combine(Storage, "user")));
            // The moved data is stored again encrypted, so its bytes differ from "old", while a
            // moved resource keeps them as they were.
            Assert.Equal(action == "GetLocalData", File.ReadAllText(Path.Combine(Storage, "prefs", "user")) != "old");
            Assert.Equal("old", Answer(Exec(action, "prefs", "user")));
        }
    }
}
