// Stand-in for the app's back end: the web API, file storage and content bundle the libraries call, on 127.0.0.1.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Stubs.Server
{
    /// <summary>A message SendPublicMsg stored: its body and the session header it carried.</summary>
    public class StoredMessage
    {
        public int Id { get; set; }
        public string AppVersion { get; set; }
        public string ApiInstCode { get; set; }
        public int AppPlatform { get; set; }
        public long MsgGrpId { get; set; }
        public string InstCode { get; set; }
        public string InstKey { get; set; }
        public string Type { get; set; }
        public string Text { get; set; }
        public string ResId { get; set; }
        public string ResName { get; set; }
        public string ResSize { get; set; }
    }

    /// <summary>The session header the app encrypts into msgHeader (MessageSession).</summary>
    class MessageHeader
    {
        public int AppPlatform { get; set; }
        public string SessionKey { get; set; }
        public long MsgGrpId { get; set; }
        public string InstKey { get; set; }
        public string InstCode { get; set; }
    }

    /// <summary>
    /// Routes: POST {ApiUrl}/CreateMsgResource, InitPublicMsg, SendPublicMsg; GET {StorageUrl}{path} (files under
    /// StorageDir); GET {BundleUrl} (the content bundle); GET {ThemeUrl} (index.html); GET /messages (stored messages).
    /// </summary>
    public class StubServer : IDisposable
    {
        static readonly JsonSerializerOptions CaseInsensitive = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

        readonly WebApplication app;
        readonly HashSet<string> sessionKeys = new HashSet<string>();
        readonly List<StoredMessage> messages = new List<StoredMessage>();
        int lastId;

        public string DataDir { get; }
        public string BaseUrl { get; }
        public string ApiUrl => BaseUrl + "/api";
        public string StorageUrl => BaseUrl + "/storage/";
        public string BundleUrl => BaseUrl + "/content/bundle.zip";
        public string ThemeUrl => BaseUrl + "/content/index.html";
        /// <summary>Files here are served under StorageUrl, e.g. StorageDir/{StorageId}/CVR/{name}.</summary>
        public string StorageDir => Path.Combine(DataDir, "storage");
        /// <summary>Resources CreateMsgResource stored, by the name it answered; also kept in DataDir/resources.</summary>
        public ConcurrentDictionary<string, byte[]> Resources { get; } = new ConcurrentDictionary<string, byte[]>();
        public StoredMessage[] Messages { get { lock (messages) return messages.ToArray(); } }

        /// <summary>Starts on a free loopback port, for tests.</summary>
        public static StubServer Start(string dataDir) => new StubServer(dataDir, new[] { "--urls", "http://127.0.0.1:0" });

        public StubServer(string dataDir, string[] args)
        {
            DataDir = Path.GetFullPath(dataDir);
            Directory.CreateDirectory(StorageDir);
            Directory.CreateDirectory(Path.Combine(DataDir, "resources"));
            Directory.CreateDirectory(Path.Combine(DataDir, "messages"));
            lastId = Directory.GetFiles(Path.Combine(DataDir, "messages"), "*.json").Length;

            string contentDir = Path.Combine(AppContext.BaseDirectory, "content");
            byte[] bundle = ContentBundle.Build(contentDir);
            byte[] home = File.ReadAllBytes(Path.Combine(contentDir, "index.html"));

            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            if (string.IsNullOrEmpty(builder.Configuration["urls"]))
                builder.WebHost.UseUrls("http://127.0.0.1:5080");
            app = builder.Build();
            app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(StorageDir), RequestPath = "/storage", ServeUnknownFileTypes = true });

            app.MapPost("/api/CreateMsgResource", async c => await CreateMsgResource(await ReadBody(c)).ExecuteAsync(c));
            app.MapPost("/api/InitPublicMsg", () =>
            {
                string key = Guid.NewGuid().ToString("N");
                lock (sessionKeys) sessionKeys.Add(key);
                return Results.Json(new { sessionkey = key });
            });
            app.MapPost("/api/SendPublicMsg", async c => await SendPublicMsg(c.Request, await ReadBody(c)).ExecuteAsync(c));
            app.MapGet("/content/bundle.zip", () => Results.Bytes(bundle, "application/zip"));
            app.MapGet("/content/index.html", () => Results.Bytes(home, "text/html"));
            app.MapGet("/messages", () => Results.Json(Messages));

            // Started and stopped off the caller's context: a booted Android stand-in's main thread
            // only runs queued work when its run pumps it.
            Task.Run(() => app.StartAsync()).GetAwaiter().GetResult();
            BaseUrl = app.Urls.First().TrimEnd('/');
        }

        IResult CreateMsgResource(JsonElement body)
        {
            byte[] data;
            try { data = Convert.FromBase64String(Str(body, "b64data")); }
            catch (FormatException) { return Results.BadRequest(); }
            if (data.Length == 0)
                return Results.BadRequest();

            string name = Guid.NewGuid().ToString("N");
            File.WriteAllBytes(Path.Combine(DataDir, "resources", name), data);
            Resources[name] = data;
            return Results.Json(new { postresname = name });
        }

        IResult SendPublicMsg(HttpRequest req, JsonElement body)
        {
            MessageHeader h;
            string text;
            try
            {
                h = JsonSerializer.Deserialize<MessageHeader>(AppLib.Utils.DecryptSessionString(Str(body, "msgheader")), CaseInsensitive);
                text = Encoding.UTF8.GetString(Convert.FromBase64String(Str(body, "msgtextb64")));
            }
            catch (Exception) { return Results.BadRequest(); }

            lock (sessionKeys)
                if (h == null || h.SessionKey == null || !sessionKeys.Contains(h.SessionKey))
                    return Results.StatusCode(403);
            string resId = Str(body, "msgresid");
            if (resId != "" && !Resources.ContainsKey(resId))
                return Results.NotFound();

            var m = new StoredMessage
            {
                AppVersion = req.Headers["AppVersion"].ToString(), ApiInstCode = req.Headers["InstCode"].ToString(),
                AppPlatform = h.AppPlatform, MsgGrpId = h.MsgGrpId, InstCode = h.InstCode, InstKey = h.InstKey,
                Type = Str(body, "msgtype"), Text = text, ResId = resId, ResName = Str(body, "msgresname"), ResSize = Str(body, "msgressize")
            };
            lock (messages)
            {
                m.Id = ++lastId;
                messages.Add(m);
            }
            File.WriteAllText(Path.Combine(DataDir, "messages", m.Id + ".json"), JsonSerializer.Serialize(m));
            Console.WriteLine($"stored message {m.Id}: {m.Type} \"{m.Text}\" {m.ResName}");
            return Results.Json(new { });
        }

        static async Task<JsonElement> ReadBody(HttpContext c)
        {
            using (JsonDocument doc = await JsonDocument.ParseAsync(c.Request.Body))
                return doc.RootElement.Clone();
        }

        static string Str(JsonElement o, string name) =>
            o.ValueKind == JsonValueKind.Object && o.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.String ? v.GetString() : "";

        public void WaitForShutdown() => app.WaitForShutdown();

        public void Dispose()
        {
            Task.Run(() => app.StopAsync()).GetAwaiter().GetResult();
            ((IDisposable)app).Dispose();
        }
    }
}
