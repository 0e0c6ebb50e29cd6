using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DortaZa;
using Xunit;
using Host = Android.App.Host;

namespace DortaZaTests
{
    /// <summary>The test's web server on a free loopback port: records each request and answers it with reply.</summary>
    sealed class TestServer : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        /// <summary>
        /// The port comes from binding port 0 and releasing it. The listener claims it afterwards.
        /// </summary>
        public readonly string Url = "http://127.0.0.1:" + FreePort() + "/";
        public readonly List<(string method, string body, WebHeaderCollection headers)> Requests = new List<(string, string, WebHeaderCollection)>();

        public TestServer(Action<HttpListenerContext> reply)
        {
            listener.Prefixes.Add(Url);
            listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    HttpListenerContext c;
                    // Close in Dispose makes GetContextAsync throw, which ends the loop.
                    try { c = await listener.GetContextAsync(); } catch (Exception) { return; }
                    var headers = new WebHeaderCollection();
                    headers.Add(c.Request.Headers);
                    // The request is recorded before reply runs, so it is kept even if reply
                    // throws.
                    lock (Requests) Requests.Add((c.Request.HttpMethod, new StreamReader(c.Request.InputStream).ReadToEnd(), headers));
                    // Errors from reply, e.g. a client that hung up, are swallowed so the loop
                    // keeps serving.
                    try { reply(c); c.Response.Close(); } catch (Exception) { }
                }
            });
        }

        public int Count { get { lock (Requests) return Requests.Count; } }

        public static int FreePort()
        {
            var t = new TcpListener(IPAddress.Loopback, 0);
            t.Start();
            int port = ((IPEndPoint)t.LocalEndpoint).Port;
            t.Stop();
            return port;
        }

        public static void Send(HttpListenerContext c, int status, byte[] body)
        {
            c.Response.StatusCode = status;
            // The length is set before any body bytes are written, as HttpListener needs it first.
            c.Response.ContentLength64 = body.Length;
            c.Response.OutputStream.Write(body, 0, body.Length);
        }

        public static void Send(HttpListenerContext c, int status, string body) { Send(c, status, Encoding.UTF8.GetBytes(body)); }

        public void Dispose() { listener.Close(); }
    }

    /// <summary>A caller's web API: its request and reply classes, URL, header and retry hooks.</summary>
    class ThingsApi : WebApiBase<ThingsApi.Req, ThingsApi.Res>
    {
        public class Req
        {
            public string Name { get; set; }
            public int Count { get; set; }
            public bool Flag { get; set; }
            public double Ratio { get; set; }
            public long Big { get; set; }
        }

        public class Res
        {
            int id;
            /// <summary>
            /// Negative ids are rejected, so a reply of "id":-1 fails while filling the reply
            /// object (code 10004 in the tests).
            /// </summary>
            public int Id { get => id; set => id = value >= 0 ? value : throw new ArgumentOutOfRangeException(nameof(value)); }
            public string Title { get; set; }
            public bool Ok { get; set; }
            public float Score { get; set; }
            public long Big { get; set; }
        }

        readonly string url;
        public bool Retry;
        public string Token = "old";
        public int Completed;

        public ThingsApi(string url) : base(url, "things", url) { this.url = url; Input = new Req(); Output = new Res(); }

        public override string GetApiUrl() { return url; }
        public override void OnPreparingRequestHeader(WebHeaderCollection headers) { headers.Add("Token", Token); }
        /// <summary>
        /// The first auth failure switches Token to "new". A retry then carries the new header, and
        /// Retry decides whether one happens.
        /// </summary>
        public override bool ShouldRetryOnAuthFailure() { Token = "new"; return Retry; }
        public override void OnCallCompleted() { Completed++; }
    }

    // D7: the web API client.
    public class WebApiTests : AppTest
    {
        [Fact]
        public void ExecuteAsyncPostsInAsJsonAndFillsOutFromTheReply()
        {
            // 1099511627776 is 1L << 40, checking that a long goes through JSON unchanged both
            // ways.
            using (var s = new TestServer(c => TestServer.Send(c, 200, "{\"id\":7,\"title\":\"t\",\"ok\":true,\"score\":0.5,\"big\":1099511627776}")))
            {
                var api = new ThingsApi(s.Url + "things");
                (api.In.Name, api.In.Count, api.In.Flag, api.In.Ratio, api.In.Big) = ("n", 3, true, 0.25, 1L << 40);
                var t = api.ExecuteAsync();
                Assert.True(Host.RunUntil(() => t.IsCompleted));
                Assert.Equal(200, t.Result);
                var r = Assert.Single(s.Requests);
                // Release "qa" and Content-Type are added by the client itself. Only Token comes
                // from ThingsApi.
                Assert.Equal(("POST", "application/json", "qa", "old"), (r.method, r.headers["Content-Type"], r.headers["Release"], r.headers["Token"]));
                Assert.Equal("{\"name\":\"n\",\"count\":3,\"flag\":true,\"ratio\":0.25,\"big\":1099511627776}", r.body);
                Assert.Equivalent(new ThingsApi.Res { Id = 7, Title = "t", Ok = true, Score = 0.5f, Big = 1L << 40 }, api.Out);
                Assert.Equal(1, api.Completed);
            }
        }

        [Theory]
        [InlineData(404, 1)]
        [InlineData(403, 1)]
        [InlineData(500, 2)]
        public void AnErrorStatusIsTheResultCodeAndOnlyOthersThan403And404AreRetried(int status, int requests)
        {
            using (var s = new TestServer(c => TestServer.Send(c, status, "{}")))
            {
                var api = new ThingsApi(s.Url);
                Assert.Equal(status, api.Execute());
                Assert.Equal((requests, 1), (s.Count, api.Completed));
            }
        }

        [Theory]
        [InlineData("{\"title\":\"t\"}", 200, "t")]
        [InlineData("null", 200, null)]
        [InlineData("{\"id\":-1}", 10004, null)]
        [InlineData("<html>", 10001, null)]
        public void TheReplyFillsOutOrGivesItsCode(string reply, int code, string title)
        {
            using (var s = new TestServer(c => TestServer.Send(c, 200, reply)))
            {
                var api = new ThingsApi(s.Url);
                Assert.Equal(code, api.Execute());
                Assert.Equal(title, api.Out.Title);
            }
        }

        [Theory]
        [InlineData("", 10001, 0)]
        [InlineData("refused", 10061, 0)]
        [InlineData("dropped", 10002, 2)]
        public void WithoutAReplyTheCodeNamesWhy(string kind, int code, int requests)
        {
            var t = new TcpListener(IPAddress.Loopback, 0);
            t.Start();
            int port = ((IPEndPoint)t.LocalEndpoint).Port, count = 0;
            if (kind == "refused") t.Stop();
            else Task.Run(() => { while (true) try { using (var so = t.AcceptSocket()) { Interlocked.Increment(ref count); so.Receive(new byte[65536]); } } catch (Exception) { return; } });
            // An empty URL fails with 10001 before any connection.
            var api = new ThingsApi(kind == "" ? "" : "http://127.0.0.1:" + port + "/");
            Assert.Equal(code, api.Execute());
            // Stop makes AcceptSocket throw, which ends the accept loop before count is read.
            t.Stop();
            Assert.Equal((requests, 1), (Volatile.Read(ref count), api.Completed));
        }

        [Theory]
        [InlineData(false, "new", 1, 401)]
        [InlineData(true, "new", 2, 200)]
        [InlineData(true, "never", 2, 401)]
        public void A401IsRetriedOnceWithNewHeadersWhenTheApiAsks(bool retry, string accepted, int requests, int code)
        {
            using (var s = new TestServer(c => TestServer.Send(c, c.Request.Headers["Token"] == accepted ? 200 : 401, "{\"id\":1}")))
            {
                var api = new ThingsApi(s.Url) { Retry = retry };
                Assert.Equal(code, api.Execute());
                Assert.Equal((requests, 1, code == 200 ? 1 : 0), (s.Count, api.Completed, api.Out.Id));
            }
        }

        /// <summary>
        /// 50000 bytes of the repeating pattern 0..255.
        /// </summary>
        static readonly byte[] Data = Enumerable.Range(0, 50000).Select(i => (byte)i).ToArray();

        string Target(string text = null)
        {
            // Without text this only returns the path. With text it writes a prior file that a
            // failed download must leave intact.
            var p = Path.Combine(Dir, "dl", "f.bin");
            if (text != null) { Directory.CreateDirectory(Path.GetDirectoryName(p)); File.WriteAllText(p, text); }
            return p;
        }

        [Fact]
        public void DownloadFileAsyncSavesTheFileInAHiddenFolderAndReportsProgress()
        {
            using (var s = new TestServer(c => TestServer.Send(c, 200, Data)))
            {
                var progress = new List<(string id, int p)>();
                var t = new ThingsApi(s.Url).DownloadFileAsync(s.Url + "f.bin", Target(), "t1", (id, p) => { lock (progress) progress.Add((id, p)); });
                Assert.True(Host.RunUntil(() => t.IsCompleted));
                Assert.Equal(200, t.Result);
                Assert.Equal(Data, File.ReadAllBytes(Target()));
                Assert.True(File.Exists(Path.Combine(Dir, "dl", ".nomedia")));
                Assert.NotEmpty(progress);
                Assert.All(progress, x => Assert.True(x.id == "t1" && x.p > 0 && x.p <= 100));
                // Ordinal sort fixes the expected order, and only these two files may remain.
                Assert.Equal(new[] { ".nomedia", "f.bin" }, Directory.GetFiles(Path.Combine(Dir, "dl")).Select(Path.GetFileName).OrderBy(x => x, StringComparer.Ordinal));
            }
        }

        [Theory]
        [InlineData("right", 200)]
        [InlineData("wrong", 10005)]
        [InlineData("short", 10001)]
        [InlineData("missing", 404)]
        [InlineData("wrong after a retry", 10005)]
        public void ADownloadReplacesTheOldFileOnlyWhenCompleteAndVerifiedAndLeavesNoPartFile(string kind, int code)
        {
            int n = 0;
            using (var s = new TestServer(c =>
            {
                if (kind == "missing") { TestServer.Send(c, 404, "no"); return; }
                // With resetConnectionOnError the first attempt gets 502 and the second gets the
                // full data.
                if (kind.EndsWith("retry") && Interlocked.Increment(ref n) == 1) { TestServer.Send(c, 502, "no"); return; }
                if (kind != "short") { TestServer.Send(c, 200, Data); return; }
                // Announces the full length, sends 1000 bytes and aborts, so the body ends short.
                c.Response.ContentLength64 = Data.Length;
                c.Response.OutputStream.Write(Data, 0, 1000);
                c.Response.OutputStream.Flush();
                c.Response.Abort();
            }))
            {
                // Sixty-four zeros has the length of a hex SHA-256 but never matches Data.
                var sum = kind.StartsWith("wrong") ? new string('0', 64) : Convert.ToHexStringLower(SHA256.HashData(Data));
                Assert.Equal(code, new ThingsApi(s.Url).DownloadFile(s.Url + "f.bin", Target("old"), resetConnectionOnError: kind.EndsWith("retry"), fileChksm: sum));
                Assert.Equal(code == 200 ? Data : Encoding.UTF8.GetBytes("old"), File.ReadAllBytes(Target()));
                // The .dwnld part file must be gone whether the download succeeded or failed.
                Assert.False(File.Exists(Target() + ".dwnld"));
            }
        }
    }
}
