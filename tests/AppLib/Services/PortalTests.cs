using System.Collections.Generic;
using System.Linq;
using Android.Content;
using App.Web;
using AppLib;
using DortaZaTests;
using Org.Apache.Cordova.Engine;
using Xunit;
using Host = Android.App.Host;

namespace AppLibTests.Services
{
    // A14: which portal links stay in the web view and which open outside.
    public class PortalTests : MsgAppTest
    {
        readonly TestServer server = new TestServer(c => TestServer.Send(c, 200, "<html>portal</html>"));
        readonly List<string> calls = new List<string>();
        readonly SystemWebView view;
        readonly AppWebViewClient client;

        public PortalTests()
        {
            var fragment = new ErpAppWebFragment();
            fragment.PerformAttach(Host.Launch<DortaZa.Activity>());
            view = new SystemWebView(App);
            client = new AppWebViewClient(new SystemWebViewEngine(view), fragment)
            {
                PageStartCallback = u => calls.Add("start " + u),
                PageFinishCallback = u => calls.Add("finish " + u),
                InternetErrorCallback = u => calls.Add("error " + u),
            };
            view.SetWebViewClient(client);
        }

        string[] Opened() { return Host.StartedActivities.Select(i => i.Action + " " + i.Data).ToArray(); }

        [Fact]
        public void PortalLinksStayAndOthersOpenOutside()
        {
            // The prefix is lower case and the clicked link is "PORTAL/home", yet it stays in the
            // view, so prefix matching ignores case. Links that match a prefix are loaded in the
            // view.
            client.SetExternalUrlPrefixes(new List<string> { server.Url + "portal/" });

            view.PerformLinkClick(server.Url + "PORTAL/home");
            // Port 1 on loopback has no listener, so this link must be opened outside rather than
            // loaded; a load attempt would put an error in calls.
            view.PerformLinkClick("http://127.0.0.1:1/other");

            Assert.Equal(new[] { "start " + server.Url + "PORTAL/home", "finish " + server.Url + "PORTAL/home" }, calls);
            Assert.Equal("<html>portal</html>", System.Text.Encoding.UTF8.GetString(view.PageContent));
            Assert.Equal(new[] { Intent.ActionView + " http://127.0.0.1:1/other" }, Opened());
        }

        // The portal's own marker is hidden-184: with no prefixes given, every link goes outside, in both forms,
        // also one whose path or query names the marker.
        [Theory]
        [InlineData(true, "portal/home")]
        [InlineData(false, "portal/home")]
        [InlineData(true, "search?q=hidden-184")]
        [InlineData(false, "hidden-184/home")]
        public void WithoutPrefixesEveryLinkGoesOutside(bool requestForm, string path)
        {
            string url = server.Url + path;
            // The request form goes through a real link click; the other form asks
            // ShouldOverrideUrlLoading directly. Both must hand the link to another app.
            bool taken = requestForm ? TakeAsRequest(url) : client.ShouldOverrideUrlLoading(view, url);

            Assert.True(taken);
            Assert.Equal(new[] { Intent.ActionView + " " + url }, Opened());
        }

        bool TakeAsRequest(string url)
        {
            view.PerformLinkClick(url);
            // A link that is taken outside never loads, so the view has no URL.
            return view.Url == null;
        }

        [Fact]
        public void UnreachablePortalPageReportsTheError()
        {
            client.SetExternalUrlPrefixes(new List<string> { "http://127.0.0.1:1/" });

            view.PerformLinkClick("http://127.0.0.1:1/portal");

            // The error callback comes between start and finish, and a failed page is not handed
            // to another app.
            Assert.Equal(new[] { "start http://127.0.0.1:1/portal", "error http://127.0.0.1:1/portal", "finish http://127.0.0.1:1/portal" }, calls);
            Assert.Empty(Opened());
        }

        /// <summary>
        /// The server is closed before the base teardown runs.
        /// </summary>
        public new void Dispose()
        {
            server.Dispose();
            base.Dispose();
        }
    }
}
