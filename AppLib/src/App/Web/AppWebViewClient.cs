/*
 * Decides, for a Cordova WebView, which navigations stay inside it and which go to the host
 * fragment, and passes page-start, page-finish and load-error events to optional callbacks. Both
 * URL-loading overloads apply the same rules. A URL stays in the WebView only if it is recognized
 * as internal and does not end with one of seven listed suffixes. Every other URL is blocked and
 * handed to HostFragment.OpenExternalUrl. SSL errors cancel the load, and the string overload of
 * ShouldInterceptRequest returns null without calling the base class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Webkit;
using Org.Apache.Cordova.Engine;
using ALmgn1RMbc5Ifmal5f;

namespace App.Web
{
    /// <summary>
    /// The callbacks and URL settings are plain fields and setters, so they can be assigned any
    /// time after construction; each handler reads them at the moment it is called.
    /// </summary>
    public class AppWebViewClient : SystemWebViewClient
    {
        /// <summary>
        /// Called from OnReceivedError with the failing request's URL; null means no notification
        /// is sent.
        /// </summary>
        public AppLib.OnInternetError InternetErrorCallback;

        /// <summary>
        /// Both receive the URL after the base class has handled the page event; either may be
        /// null.
        /// </summary>
        public AppLib.OnPageStart PageStartCallback;
        public AppLib.OnPageFinish PageFinishCallback;
        /// <summary>
        /// Target for URLs that leave the WebView; when it is null such URLs are still blocked but
        /// opened nowhere.
        /// </summary>
        public AppLib.ErpAppWebFragment HostFragment;

        #region Properties

        string baseUrl;
        public string GetBaseUrl() { return baseUrl; }
        public void SetBaseUrl(string value) { baseUrl = value; }

        string homeUrl;
        public string GetHomeUrl() { return homeUrl; }
        public void SetHomeUrl(string value) { homeUrl = value; }

        string loginUrl;
        public string GetLoginUrl() { return loginUrl; }
        public void SetLoginUrl(string value) { loginUrl = value; }

        string logoutUrl;
        public string GetLogoutUrl() { return logoutUrl; }
        public void SetLogoutUrl(string value) { logoutUrl = value; }

        /// <summary>
        /// A null list skips the prefix check; each entry must match the start of the full URL,
        /// ignoring case.
        /// </summary>
        List<string> externalUrlPrefixes;
        public List<string> GetExternalUrlPrefixes() { return externalUrlPrefixes; }
        public void SetExternalUrlPrefixes(List<string> value) { externalUrlPrefixes = value; }


        #endregion


        #region Constructor

        public AppWebViewClient(SystemWebViewEngine engine, AppLib.ErpAppWebFragment hostFragment)
            : base(engine)
        {
            HostFragment = hostFragment;
        }

        #endregion


        #region Url Load

        /// <summary>
        /// Returning true stops the WebView from loading the URL, while false lets it load. A URL
        /// that does not parse as absolute can still count as internal through a prefix match. An
        /// internal URL ending in any of the seven suffixes below is reclassified as external,
        /// passed to the fragment and blocked.
        /// </summary>
        public override bool ShouldOverrideUrlLoading(Android.Webkit.WebView view, string url)
        {
            // A URL counts as internal if its scheme and host contain the built-in marker or it
            // starts with one of the external prefixes, compared without case.
            bool isInternal = Uri.TryCreate(url, UriKind.Absolute, out Uri uri) && uri.GetComponents(UriComponents.SchemeAndServer, UriFormat.Unescaped).Contains(ResourceStringDecryptor.ReadDecryptedString(184));

            if (!isInternal && GetExternalUrlPrefixes() != null)
                isInternal = GetExternalUrlPrefixes().Any(prefix => url.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));

            // The suffix test runs only on internal URLs; a match overrides both the marker and
            // the prefix result, and each comparison ignores case.
            if (isInternal &&
                (url.EndsWith(ResourceStringDecryptor.ReadDecryptedString(216), StringComparison.OrdinalIgnoreCase) ||
                 url.EndsWith(ResourceStringDecryptor.ReadDecryptedString(228), StringComparison.OrdinalIgnoreCase) ||
                 url.EndsWith(ResourceStringDecryptor.ReadDecryptedString(240), StringComparison.OrdinalIgnoreCase) ||
                 url.EndsWith(ResourceStringDecryptor.ReadDecryptedString(254), StringComparison.OrdinalIgnoreCase) ||
                 url.EndsWith(ResourceStringDecryptor.ReadDecryptedString(266), StringComparison.OrdinalIgnoreCase) ||
                 url.EndsWith(ResourceStringDecryptor.ReadDecryptedString(280), StringComparison.OrdinalIgnoreCase) ||
                 url.EndsWith(ResourceStringDecryptor.ReadDecryptedString(292), StringComparison.OrdinalIgnoreCase)))
                isInternal = false;

            // The URL is blocked even without a fragment, so an external link never opens inside
            // this WebView.
            if (!isInternal)
            {
                if (HostFragment != null)
                    HostFragment.OpenExternalUrl(url);
                return true;
            }

            return false;
        }


        /// <summary>
        /// Repeats the string overload's rules on the request's URL. Any change to the marker,
        /// prefixes or suffixes has to be made in both overloads to keep them consistent.
        /// </summary>
        public override bool ShouldOverrideUrlLoading(Android.Webkit.WebView view, IWebResourceRequest request)
        {
            string url = request.Url.ToString();
            bool isInternal = Uri.TryCreate(url, UriKind.Absolute, out Uri uri) && uri.GetComponents(UriComponents.SchemeAndServer, UriFormat.Unescaped).Contains(ResourceStringDecryptor.ReadDecryptedString(184));

            if (!isInternal && GetExternalUrlPrefixes() != null)
                isInternal = GetExternalUrlPrefixes().Any(prefix => url.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));

            if (isInternal)
            {
                if (url.EndsWith(ResourceStringDecryptor.ReadDecryptedString(216), StringComparison.OrdinalIgnoreCase) ||
                    url.EndsWith(ResourceStringDecryptor.ReadDecryptedString(228), StringComparison.OrdinalIgnoreCase) ||
                    url.EndsWith(ResourceStringDecryptor.ReadDecryptedString(240), StringComparison.OrdinalIgnoreCase) ||
                    url.EndsWith(ResourceStringDecryptor.ReadDecryptedString(254), StringComparison.OrdinalIgnoreCase) ||
                    url.EndsWith(ResourceStringDecryptor.ReadDecryptedString(266), StringComparison.OrdinalIgnoreCase) ||
                    url.EndsWith(ResourceStringDecryptor.ReadDecryptedString(280), StringComparison.OrdinalIgnoreCase) ||
                    url.EndsWith(ResourceStringDecryptor.ReadDecryptedString(292), StringComparison.OrdinalIgnoreCase))
                    isInternal = false;
            }
            if (!isInternal)
            {
                if (HostFragment != null)
                    HostFragment.OpenExternalUrl(url);
                return true;
            }
            return false;
        }

        /// <summary>
        /// The callback gets the request URL before the base class's own error handling runs, and
        /// that URL may belong to a subresource rather than the page itself.
        /// </summary>
        public override void OnReceivedError(Android.Webkit.WebView view, Android.Webkit.IWebResourceRequest request, Android.Webkit.WebResourceError error)
        {
            if (InternetErrorCallback != null)
                InternetErrorCallback(request.Url.ToString());
            base.OnReceivedError(view, request, error);
        }

        /// <summary>
        /// Cancels the load on every SSL error without calling the base handler, and no callback
        /// here is told about it.
        /// </summary>
        public override void OnReceivedSslError(WebView view, SslErrorHandler handler, Android.Net.Http.SslError error)
        {
            handler.Cancel();
        }

        /// <summary>
        /// Returns null without calling the base, so for this overload the WebView fetches each URL
        /// itself.
        /// </summary>
        public override WebResourceResponse ShouldInterceptRequest(WebView view, string url) { return null; }

        #endregion

        /// <summary>
        /// Called when the WebView page has started to load.
        /// </summary>
        /// <param name="view">
        /// View that initiated the callback.
        /// </param>
        /// <param name="url">
        /// The URL of the page being loaded.
        /// </param>
        /// <param name="favicon">A Bitmap containing the favicon for the given URL, will be null if no favicon is available. Note that this may be non-null and yet the size of this Bitmap will be 0.</param>
        public override void OnPageStarted(WebView view, string url, Android.Graphics.Bitmap favicon)
        {
            base.OnPageStarted(view, url, favicon);
            if (PageStartCallback != null)
                PageStartCallback(url);
        }

        /// <summary>
        /// Same order as OnPageStarted: base handling runs first, then PageFinishCallback receives
        /// the finished URL.
        /// </summary>
        public override void OnPageFinished(WebView view, string url)
        {
            base.OnPageFinished(view, url);
            if (PageFinishCallback != null)
                PageFinishCallback(url);
        }
    }
}
