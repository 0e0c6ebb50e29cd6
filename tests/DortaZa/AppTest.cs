using System;
using System.IO;
using System.Threading;
using DortaZa;
using Xunit;
using Host = Android.App.Host;

// The Android host is one static stand-in, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DortaZaTests
{
    /// <summary>The app as its caller joins the framework: a DortaZa.Application with its MainAppState.</summary>
    public class TestApp : Application { }

    /// <summary>Each test boots a fresh app on the stand-in host, with its data folder under a new temp folder.</summary>
    public abstract class AppTest : IDisposable
    {
        protected readonly TestApp App = new TestApp();
        protected readonly string Dir = Path.Combine(Path.GetTempPath(), "dz-" + Guid.NewGuid().ToString("N"));

        protected AppTest()
        {
            App.MainAppState = new ApplicationState();
            Host.Boot(App, Dir);
        }

        public void Dispose()
        {
            SynchronizationContext.SetSynchronizationContext(null);
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }
    }
}
