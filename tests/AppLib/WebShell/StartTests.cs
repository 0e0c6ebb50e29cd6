using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Views;
using Xunit;

namespace AppLibTests.WebShell
{
    // A4: web shell start: Initialize, bundle download, resource map, home page from the local bundle, links, SSL errors.
    public class StartTests : WebShellTest
    {
        /// <summary>
        /// These addresses are served by the shell from files of the installed bundle.
        /// </summary>
        const string Home = "https://school.app-host.example/index.html", Script = "https://school.app-host.example/app.js";

        public StartTests(ServerFixture fixture) : base(fixture) { }

        void StartWithBundle()
        {
            Start();
            // Download returns an empty string on success and a message on failure.
            Assert.Equal("", Download(Server.BundleUrl));
            Shell.PrepareResources();
            Shell.LoadUrl();
        }

        [Fact]
        public void TheShellDownloadsTheBundleAndServesTheHomePageFromIt()
        {
            Start();
            Assert.Equal(ViewStates.Invisible, Web.Visibility);
            var progress = new ConcurrentQueue<int>();
            Assert.Equal("", Download(Server.BundleUrl, (id, p) => progress.Enqueue(p)));
            Assert.Contains(100, progress);
            // A finished download is not used until PrepareResources runs.
            Assert.False(Shell.ResourcePrepared);
            Shell.PrepareResources();
            Assert.True(Shell.ResourcePrepared);

            Shell.LoadUrl();
            Assert.Equal(Home, Web.Url);
            Assert.Equal(File.ReadAllBytes(Content("index.html")), Web.PageContent);
            Assert.Equal(File.ReadAllText(Content("app.js")), Encoding.UTF8.GetString(Web.LoadedResources[Script]));
            Assert.Equal(1, Shell.HomeLoaded);
            // The downloaded archive is removed from the cache once it is installed.
            Assert.False(File.Exists(Path.Combine(AppData, "cache", "bundle.zip")));
        }

        [Fact]
        public void AnAppAssetIsReadAsItsBytes()
        {
            Start();
            byte[] png = { 0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A, 0, 0xFF };
            Directory.CreateDirectory(Host.AssetsDir);
            File.WriteAllBytes(Path.Combine(Host.AssetsDir, "logo.png"), png);
            Assert.Equal(png, Shell.GetLocalAssetFile("logo.png"));
        }

        [Fact]
        public void LinksOfTheBundleStayInTheViewAndOthersGoOutside()
        {
            StartWithBundle();
            Web.PerformLinkClick(Script);
            Assert.Equal(Script, Web.Url);
            Assert.Equal(File.ReadAllBytes(Content("app.js")), Web.PageContent);
            // A link inside the bundle loads in the view without counting as another home load.
            Assert.Equal(1, Shell.HomeLoaded);

            Web.PerformLinkClick("https://outside.example/news");
            // An outside link leaves the view where it was and goes to another app.
            Assert.Equal(Script, Web.Url);
            Intent i = Assert.Single(Host.StartedActivities);
            Assert.Equal((Intent.ActionView, "https://outside.example/news"), (i.Action, i.Data.ToString()));
        }

        [Fact]
        public void AFailedDownloadSaysSoAndKeepsTheInstalledBundle()
        {
            StartWithBundle();
            // A failed download leaves the earlier bundle installed and usable.
            Assert.Equal("Unable to download the content bundle.", Download(Server.BaseUrl + "/content/missing.zip"));
            Assert.False(File.Exists(Path.Combine(AppData, "cache", "bundle.zip")));
            Shell.PrepareResources();
            Assert.True(Shell.ResourcePrepared);
            Shell.LoadUrl();
            Assert.Equal(File.ReadAllText(Content("app.js")), Encoding.UTF8.GetString(Web.LoadedResources[Script]));
        }

        [Fact]
        public void ABundleOfAnotherPackVersionIsNotUsed()
        {
            StartWithBundle();
            // Restarting with another pack version makes the installed bundle unusable, so the
            // script loads empty.
            Start(packVersion: 4);
            Shell.PrepareResources();
            Assert.False(Shell.ResourcePrepared);
            Shell.LoadUrl();
            Assert.Empty(Web.LoadedResources[Script]);
        }

        [Fact]
        public void APageWithACertificateErrorIsCanceled()
        {
            Start();
            // The server task counts connections on another thread, hence Interlocked.
            int connections = 0;
            using (var rsa = RSA.Create(2048))
            using (var cert = new CertificateRequest("CN=untrusted", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1)))
            {
                // Port 0 picks a free port.
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                Task.Run(async () =>
                {
                    while (true)
                    {
                        using (TcpClient c = await listener.AcceptTcpClientAsync())
                        using (var ssl = new SslStream(c.GetStream()))
                        {
                            Interlocked.Increment(ref connections);
                            try
                            {
                                await ssl.AuthenticateAsServerAsync(cert);
                                await ssl.ReadAsync(new byte[4096]);
                                await ssl.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 2\r\nConnection: close\r\n\r\nok"));
                            }
                            catch (Exception) { }
                        }
                    }
                });
                Web.LoadUrl("https://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/");
                // Stopping the listener makes the pending accept fail, which ends the server loop.
                listener.Stop();
            }
            // One connection was made but no page was shown, so the load was canceled at the
            // certificate error.
            Assert.Null(Web.PageContent);
            Assert.Equal(1, connections);
        }
    }
}
