// Stand-in for Android.Webkit's WebView (Xamarin.Android): loads a page through its WebViewClient (or fetches it), with the client and chrome-client callbacks.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Security;
using System.Text;
using System.Text.RegularExpressions;
using Android.Content;
using Android.Graphics;
using Android.Net.Http;

namespace Android.Webkit
{
    public class WebView : Android.Views.View
    {
        static readonly Regex Subresource = new Regex("<(?:script|img)\\b[^>]*\\bsrc\\s*=\\s*[\"']([^\"']+)[\"']|<link\\b[^>]*\\bhref\\s*=\\s*[\"']([^\"']+)[\"']", RegexOptions.IgnoreCase);

        public WebView(Context context) : base(context) { }

        public WebViewClient WebViewClient { get; private set; }
        public WebChromeClient WebChromeClient { get; private set; }
        public string Url { get; private set; }
        public int Progress { get; private set; }
        public bool IsDestroyed { get; private set; }

        /// <summary>Host side: the bytes of the last loaded page (null when nothing was served), and of every request it made, by URL.</summary>
        public byte[] PageContent { get; private set; }
        public string PageMimeType { get; private set; }
        public IDictionary<string, byte[]> LoadedResources { get; } = new Dictionary<string, byte[]>();

        public virtual void SetWebViewClient(WebViewClient client) { WebViewClient = client; }
        public virtual void SetWebChromeClient(WebChromeClient client) { WebChromeClient = client; }

        /// <summary>The view keeps no cache of its own between loads.</summary>
        public void ClearCache(bool includeDiskFiles) { }
        public void Destroy() { IsDestroyed = true; }

        /// <summary>Loads the page: start, the page and the resources it names (each asked of the client first), progress, finish.</summary>
        public void LoadUrl(string url)
        {
            if (IsDestroyed) return;
            WebViewClient client = WebViewClient ?? new WebViewClient();
            Url = url;
            PageContent = null;
            PageMimeType = null;
            LoadedResources.Clear();
            client.OnPageStarted(this, url, null);
            ReportProgress(10);
            string mime;
            PageContent = Request(client, url, true, out mime);
            PageMimeType = mime;
            Uri page;
            if (PageContent != null && (mime ?? "text/html").StartsWith("text/html") && Uri.TryCreate(url, UriKind.Absolute, out page))
            {
                // Only script, img and link references are fetched here; no script runs and
                // nothing else the page names is loaded.
                foreach (Match m in Subresource.Matches(Encoding.UTF8.GetString(PageContent)))
                {
                    Uri sub;
                    if (Uri.TryCreate(page, m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value, out sub))
                        Request(client, sub.ToString(), false, out mime);
                }
            }
            ReportProgress(100);
            client.OnPageFinished(this, url);
        }

        /// <summary>Host side: the user follows a link on the page; the client may take the URL over, else the view loads it.</summary>
        public void PerformLinkClick(string url)
        {
            // With no client set, Android hands a followed link to another app; this stub loads it
            // in the view.
            WebViewClient client = WebViewClient ?? new WebViewClient();
            if (!client.ShouldOverrideUrlLoading(this, new WebResourceRequest(url, true))) LoadUrl(url);
        }

        /// <summary>
        /// Only 10 and 100 are reported here; Android reports progress as the load goes.
        /// </summary>
        void ReportProgress(int progress)
        {
            Progress = progress;
            if (WebChromeClient != null) WebChromeClient.OnProgressChanged(this, progress);
        }

        byte[] Request(WebViewClient client, string url, bool mainFrame, out string mime)
        {
            var request = new WebResourceRequest(url, mainFrame);
            WebResourceResponse response = client.ShouldInterceptRequest(this, request);
            byte[] data = null;
            mime = null;
            if (response != null)
            {
                mime = response.MimeType;
                var ms = new MemoryStream();
                if (response.Data != null) response.Data.CopyTo(ms);
                data = ms.ToArray();
            }
            else
            {
                data = Fetch(client, request, out mime);
            }
            if (data != null) LoadedResources[url] = data;
            return data;
        }

        byte[] Fetch(WebViewClient client, WebResourceRequest request, out string mime)
        {
            mime = null;
            string url = request.Url.ToString();
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri))
                return Fail(client, request, ClientError.BadUrl, "net::ERR_INVALID_URL");
            if (uri.IsFile)
            {
                if (!File.Exists(uri.LocalPath)) return Fail(client, request, ClientError.FileNotFound, "net::ERR_FILE_NOT_FOUND");
                mime = MimeTypeMap.Singleton.GetMimeTypeFromExtension(System.IO.Path.GetExtension(uri.LocalPath).TrimStart('.'));
                return File.ReadAllBytes(uri.LocalPath);
            }
            if (uri.Scheme != "http" && uri.Scheme != "https")
                return Fail(client, request, ClientError.UnsupportedScheme, "net::ERR_UNKNOWN_URL_SCHEME");
            bool trust = false;
            while (true)
            {
                SslCertificate certificate = null;
                SslPolicyErrors sslErrors = SslPolicyErrors.None;
                var handler = new HttpClientHandler();
                handler.ServerCertificateCustomValidationCallback = (m, cert, chain, errors) =>
                {
                    sslErrors = errors;
                    if (cert != null) certificate = new SslCertificate(cert.Subject, cert.Issuer, cert.NotBefore.ToString("o"), cert.NotAfter.ToString("o"));
                    return errors == SslPolicyErrors.None || trust;
                };
                try
                {
                    // Redirects are followed inside HttpClient, so the client never sees them;
                    // Android offers a main-frame redirect to ShouldOverrideUrlLoading.
                    using (var http = new HttpClient(handler))
                    using (HttpResponseMessage reply = http.GetAsync(uri).GetAwaiter().GetResult())
                    {
                        mime = reply.Content.Headers.ContentType == null ? null : reply.Content.Headers.ContentType.MediaType;
                        return reply.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
                    }
                }
                catch (Exception ex)
                {
                    if (sslErrors == SslPolicyErrors.None || trust)
                        return Fail(client, request, ex.InnerException is System.Net.Sockets.SocketException se && se.SocketErrorCode == System.Net.Sockets.SocketError.HostNotFound ? ClientError.HostLookup : ClientError.Connect, ex.Message);
                    var sslHandler = new SslErrorHandler();
                    // Expired or not-yet-valid certificates count as Untrusted here; Android
                    // reports Expired or Notyetvalid.
                    SslErrorType type = (sslErrors & SslPolicyErrors.RemoteCertificateNameMismatch) != 0 ? SslErrorType.Idmismatch
                        : (sslErrors & SslPolicyErrors.RemoteCertificateNotAvailable) != 0 ? SslErrorType.Invalid : SslErrorType.Untrusted;
                    client.OnReceivedSslError(this, sslHandler, new SslError(type, certificate, url));
                    if (!sslHandler.Proceeded) return null;
                    trust = true;
                }
            }
        }

        byte[] Fail(WebViewClient client, WebResourceRequest request, ClientError code, string description)
        {
            client.OnReceivedError(this, request, new WebResourceError(code, description));
            return null;
        }
    }

    public class WebViewClient
    {
        public virtual bool ShouldOverrideUrlLoading(WebView view, string url) { return false; }
        public virtual bool ShouldOverrideUrlLoading(WebView view, IWebResourceRequest request) { return ShouldOverrideUrlLoading(view, request.Url.ToString()); }
        public virtual void OnPageStarted(WebView view, string url, Bitmap favicon) { }
        public virtual void OnPageFinished(WebView view, string url) { }
        public virtual WebResourceResponse ShouldInterceptRequest(WebView view, string url) { return null; }
        public virtual WebResourceResponse ShouldInterceptRequest(WebView view, IWebResourceRequest request) { return ShouldInterceptRequest(view, request.Url.ToString()); }
        public virtual void OnReceivedError(WebView view, ClientError errorCode, string description, string failingUrl) { }

        public virtual void OnReceivedError(WebView view, IWebResourceRequest request, WebResourceError error)
        {
            if (request.IsForMainFrame) OnReceivedError(view, error.ErrorCode, error.Description, request.Url.ToString());
        }

        public virtual void OnReceivedSslError(WebView view, SslErrorHandler handler, SslError error) { handler.Cancel(); }
    }

    public class WebChromeClient
    {
        public virtual void OnProgressChanged(WebView view, int newProgress) { }
    }

    public interface IWebResourceRequest
    {
        Android.Net.Uri Url { get; }
        bool IsForMainFrame { get; }
    }

    class WebResourceRequest : IWebResourceRequest
    {
        public WebResourceRequest(string url, bool mainFrame) { Url = Android.Net.Uri.Parse(url); IsForMainFrame = mainFrame; }

        public Android.Net.Uri Url { get; private set; }
        public bool IsForMainFrame { get; private set; }
    }

    public class WebResourceResponse
    {
        public WebResourceResponse(string mimeType, string encoding, Stream data) { MimeType = mimeType; Encoding = encoding; Data = data; }

        public string MimeType { get; set; }
        public string Encoding { get; set; }
        public Stream Data { get; set; }
    }

    public enum ClientError
    {
        Unknown = -1, HostLookup = -2, UnsupportedAuthScheme = -3, Authentication = -4, ProxyAuthentication = -5, Connect = -6, Io = -7,
        Timeout = -8, RedirectLoop = -9, UnsupportedScheme = -10, FailedSslHandshake = -11, BadUrl = -12, File = -13, FileNotFound = -14, TooManyRequests = -15
    }

    public class WebResourceError
    {
        public WebResourceError(ClientError errorCode, string description) { ErrorCode = errorCode; Description = description; }

        public ClientError ErrorCode { get; private set; }
        public string Description { get; private set; }
    }

    public class SslErrorHandler
    {
        /// <summary>Host side: what the client decided.</summary>
        public bool Proceeded { get; private set; }
        public bool Canceled { get; private set; }

        public void Proceed() { Proceeded = true; }
        public void Cancel() { Canceled = true; }
    }

    public class MimeTypeMap
    {
        static readonly Dictionary<string, string> Types = new Dictionary<string, string>
        {
            { "txt", "text/plain" }, { "html", "text/html" }, { "htm", "text/html" }, { "css", "text/css" }, { "js", "application/javascript" },
            { "json", "application/json" }, { "xml", "text/xml" }, { "csv", "text/comma-separated-values" }, { "rtf", "text/rtf" },
            { "pdf", "application/pdf" }, { "doc", "application/msword" }, { "docx", "application/vnd.openxmlformats-officedocument.wordprocessingml.document" },
            { "xls", "application/vnd.ms-excel" }, { "xlsx", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet" },
            { "ppt", "application/vnd.ms-powerpoint" }, { "pptx", "application/vnd.openxmlformats-officedocument.presentationml.presentation" },
            { "zip", "application/zip" }, { "apk", "application/vnd.android.package-archive" },
            { "jpg", "image/jpeg" }, { "jpeg", "image/jpeg" }, { "png", "image/png" }, { "gif", "image/gif" }, { "bmp", "image/x-ms-bmp" }, { "webp", "image/webp" },
            { "mp3", "audio/mpeg" }, { "m4a", "audio/mpeg" }, { "aac", "audio/aac" }, { "amr", "audio/amr" }, { "wav", "audio/x-wav" }, { "ogg", "audio/ogg" },
            { "mp4", "video/mp4" }, { "3gp", "video/3gpp" }, { "mkv", "video/x-matroska" }
        };

        public static MimeTypeMap Singleton { get; } = new MimeTypeMap();

        /// <summary>The extension without its dot, as on Android; an unknown one gives null.</summary>
        public string GetMimeTypeFromExtension(string extension)
        {
            string type;
            return extension != null && Types.TryGetValue(extension, out type) ? type : null;
        }
    }
}

namespace Android.Net.Http
{
    public enum SslErrorType { Notyetvalid = 0, Expired = 1, Idmismatch = 2, Untrusted = 3, DateInvalid = 4, Invalid = 5 }

    public class SslCertificate
    {
        public SslCertificate(string issuedTo, string issuedBy, string validNotBefore, string validNotAfter)
        {
            IssuedTo = issuedTo; IssuedBy = issuedBy; ValidNotBefore = validNotBefore; ValidNotAfter = validNotAfter;
        }

        public string IssuedTo { get; private set; }
        public string IssuedBy { get; private set; }
        public string ValidNotBefore { get; private set; }
        public string ValidNotAfter { get; private set; }
    }

    public class SslError
    {
        public SslError(SslErrorType error, SslCertificate certificate, string url) { PrimaryError = error; Certificate = certificate; Url = url; }

        public SslErrorType PrimaryError { get; private set; }
        public SslCertificate Certificate { get; private set; }
        public string Url { get; private set; }
    }
}
