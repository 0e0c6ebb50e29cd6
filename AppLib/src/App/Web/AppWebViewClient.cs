using System;
using System.Collections.Generic;
using System.Linq;
using Android.Webkit;
using Org.Apache.Cordova.Engine;
using ALmgn1RMbc5Ifmal5f;

namespace App.Web
{
    /// <summary>
    /// WebView client for the portal: keeps portal pages in the WebView and hands every other link
    /// to the host fragment to open outside the app.
    /// </summary>
    public class AppWebViewClient : SystemWebViewClient
    {
        public AppLib.OnInternetError InternetErrorCallback;

        public AppLib.OnPageStart PageStartCallback;
        public AppLib.OnPageFinish PageFinishCallback;
        public AppLib.ErpAppWebFragment HostFragment;

        #region Properties

        string baseUrl;
        public string GetBaseUrl() { return baseUrl; }
        public void SetBaseUrl(string e) { baseUrl = e; }

        string homeUrl;
        public string GetHomeUrl() { return homeUrl; }
        public void SetHomeUrl(string e) { homeUrl = e; }

        string loginUrl;
        public string GetLoginUrl() { return loginUrl; }
        public void SetLoginUrl(string e) { loginUrl = e; }

        string logoutUrl;
        public string GetLogoutUrl() { return logoutUrl; }
        public void SetLogoutUrl(string e) { logoutUrl = e; }

        /// <summary>
        /// May be null; then only the built-in host check decides whether a link stays inside.
        /// </summary>
        List<string> externalUrlPrefixes;
        public List<string> GetExternalUrlPrefixes() { return externalUrlPrefixes; }
        public void SetExternalUrlPrefixes(List<string> e) { externalUrlPrefixes = e; }


        #endregion


        #region Constructor

        public AppWebViewClient(SystemWebViewEngine e, AppLib.ErpAppWebFragment v)
            : base(e)
        {
            HostFragment = v;
        }

        #endregion


        #region Url Load

        /// <summary>
        /// Returning true stops the WebView from loading the URL; false lets it load in place.
        /// </summary>
        public override bool ShouldOverrideUrlLoading(Android.Webkit.WebView e, string v)
        {
            // A URL counts as internal if its scheme and host contain the built-in marker or it
            // starts with one of the external prefixes, compared without case.
            bool x = Uri.TryCreate(v, UriKind.Absolute, out Uri u) && u.GetComponents(UriComponents.SchemeAndServer, UriFormat.Unescaped).Contains(ResourceStringDecryptor.ReadDecryptedString(184));

            if (!x && GetExternalUrlPrefixes() != null)
                x = GetExternalUrlPrefixes().Any(f => v.StartsWith(f, StringComparison.OrdinalIgnoreCase));

            // Internal URLs that end in one of these suffixes are still sent outside, so those
            // links never load inside the WebView.
            if (x &&
                (v.EndsWith(ResourceStringDecryptor.ReadDecryptedString(216), StringComparison.OrdinalIgnoreCase) ||
                 v.EndsWith(ResourceStringDecryptor.ReadDecryptedString(228), StringComparison.OrdinalIgnoreCase) ||
                 v.EndsWith(ResourceStringDecryptor.ReadDecryptedString(240), StringComparison.OrdinalIgnoreCase) ||
                 v.EndsWith(ResourceStringDecryptor.ReadDecryptedString(254), StringComparison.OrdinalIgnoreCase) ||
                 v.EndsWith(ResourceStringDecryptor.ReadDecryptedString(266), StringComparison.OrdinalIgnoreCase) ||
                 v.EndsWith(ResourceStringDecryptor.ReadDecryptedString(280), StringComparison.OrdinalIgnoreCase) ||
                 v.EndsWith(ResourceStringDecryptor.ReadDecryptedString(292), StringComparison.OrdinalIgnoreCase)))
                x = false;

            if (!x)
            {
                // With no host fragment the URL is dropped, but true is still returned, so the
                // WebView never loads it itself.
                if (HostFragment != null)
                    HostFragment.OpenExternalUrl(v);
                return true;
            }

            return false;
        }


        /// <summary>
        /// Same rules as the string overload; both must be kept in step, because the WebView calls
        /// only one of them depending on the platform level.
        /// </summary>
        public override bool ShouldOverrideUrlLoading(Android.Webkit.WebView e, IWebResourceRequest v)
        {
            string x = v.Url.ToString();
            bool y = Uri.TryCreate(x, UriKind.Absolute, out Uri u) && u.GetComponents(UriComponents.SchemeAndServer, UriFormat.Unescaped).Contains(ResourceStringDecryptor.ReadDecryptedString(184));

            if (!y && GetExternalUrlPrefixes() != null)
                y = GetExternalUrlPrefixes().Any(bi => x.StartsWith(bi, StringComparison.OrdinalIgnoreCase));

            if (y)
            {
                if (x.EndsWith(ResourceStringDecryptor.ReadDecryptedString(216), StringComparison.OrdinalIgnoreCase) ||
                    x.EndsWith(ResourceStringDecryptor.ReadDecryptedString(228), StringComparison.OrdinalIgnoreCase) ||
                    x.EndsWith(ResourceStringDecryptor.ReadDecryptedString(240), StringComparison.OrdinalIgnoreCase) ||
                    x.EndsWith(ResourceStringDecryptor.ReadDecryptedString(254), StringComparison.OrdinalIgnoreCase) ||
                    x.EndsWith(ResourceStringDecryptor.ReadDecryptedString(266), StringComparison.OrdinalIgnoreCase) ||
                    x.EndsWith(ResourceStringDecryptor.ReadDecryptedString(280), StringComparison.OrdinalIgnoreCase) ||
                    x.EndsWith(ResourceStringDecryptor.ReadDecryptedString(292), StringComparison.OrdinalIgnoreCase))
                    y = false;
            }
            if (!y)
            {
                if (HostFragment != null)
                    HostFragment.OpenExternalUrl(x);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Reports the failed request URL before the base handling runs; this fires for any failed
        /// resource, not only the main page.
        /// </summary>
        public override void OnReceivedError(Android.Webkit.WebView e, Android.Webkit.IWebResourceRequest v, Android.Webkit.WebResourceError x)
        {
            if (InternetErrorCallback != null)
                InternetErrorCallback(v.Url.ToString());
            base.OnReceivedError(e, v, x);
        }

        /// <summary>
        /// Every certificate error cancels the load; no page with an SSL error is ever shown.
        /// </summary>
        public override void OnReceivedSslError(WebView e, SslErrorHandler v, Android.Net.Http.SslError x)
        {
            v.Cancel();
        }

        /// <summary>
        /// Returning null lets the WebView fetch every request itself.
        /// </summary>
        public override WebResourceResponse ShouldInterceptRequest(WebView e, string v) { return null; }

        #endregion

        /// <summary>
        /// Called when the WebView page has started to load.
        /// </summary>
        /// <param name="e">
        /// View that initiated the callback.
        /// </param>
        /// <param name="v">
        /// The URL of the page being loaded.
        /// </param>
        /// <param name="x">A Bitmap containing the favicon for the given URL, will be null if no favicon is available. Note that this may be non-null and yet the size of this Bitmap will be 0.</param>
        public override void OnPageStarted(WebView e, string v, Android.Graphics.Bitmap x)
        {
            // The base handler runs first so the page-start callback sees state it has already
            // updated.
            base.OnPageStarted(e, v, x);
            if (PageStartCallback != null)
                PageStartCallback(v);
        }

        public override void OnPageFinished(WebView e, string v)
        {
            base.OnPageFinished(e, v);
            if (PageFinishCallback != null)
                PageFinishCallback(v);
        }
    }
}
