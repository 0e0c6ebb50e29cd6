// Stand-in for the Apache Cordova Android system web view engine (Org.Apache.Cordova.Engine).
using System;
using Android.Content;
using Android.Graphics;
using Android.Webkit;

namespace Org.Apache.Cordova.Engine
{
    public class SystemWebView : WebView
    {
        SystemWebViewEngine parentEngine;
        SystemWebViewClient viewClient;
        SystemWebChromeClient chromeClient;

        public SystemWebView(Context context) : base(context) { }

        public ICordovaWebView CordovaWebView { get { return parentEngine == null ? null : parentEngine.CordovaWebView; } }

        internal void Init(SystemWebViewEngine parentEngine)
        {
            this.parentEngine = parentEngine;
            if (viewClient == null) SetWebViewClient(new SystemWebViewClient(parentEngine));
            if (chromeClient == null) SetWebChromeClient(new SystemWebChromeClient(parentEngine));
        }

        public override void SetWebViewClient(WebViewClient client)
        {
            viewClient = (SystemWebViewClient)client;
            base.SetWebViewClient(client);
        }

        public override void SetWebChromeClient(WebChromeClient client)
        {
            chromeClient = (SystemWebChromeClient)client;
            base.SetWebChromeClient(client);
        }
    }

    public class SystemWebViewEngine : ICordovaWebViewEngine
    {
        protected readonly SystemWebView webView;
        protected ICordovaWebView parentWebView;
        protected ICordovaInterface cordova;
        protected PluginManager pluginManager;

        public SystemWebViewEngine(SystemWebView webView) { this.webView = webView; }

        public ICordovaWebView CordovaWebView { get { return parentWebView; } }

        public void Init(ICordovaWebView parentWebView, ICordovaInterface cordova, PluginManager pluginManager)
        {
            if (this.cordova != null) throw new InvalidOperationException();
            this.parentWebView = parentWebView;
            this.cordova = cordova;
            this.pluginManager = pluginManager;
            webView.Init(this);
        }

        public void LoadUrl(string url, bool clearNavigationStack) { webView.LoadUrl(url); }
        public void ClearCache() { webView.ClearCache(true); }
        public void Destroy() { webView.Destroy(); }
    }

    /// <summary>Tells the Cordova web view (and so its plugins) of page start and finish.</summary>
    public class SystemWebViewClient : WebViewClient
    {
        protected readonly SystemWebViewEngine parentEngine;
        bool isCurrentlyLoading;

        public SystemWebViewClient(SystemWebViewEngine parentEngine) { this.parentEngine = parentEngine; }

        public override void OnPageStarted(WebView view, string url, Bitmap favicon)
        {
            base.OnPageStarted(view, url, favicon);
            isCurrentlyLoading = true;
            Post("onPageStarted", url);
        }

        public override void OnPageFinished(WebView view, string url)
        {
            base.OnPageFinished(view, url);
            if (!isCurrentlyLoading && !url.StartsWith("about:")) return;
            isCurrentlyLoading = false;
            Post("onPageFinished", url);
        }

        void Post(string id, object data)
        {
            if (parentEngine != null && parentEngine.CordovaWebView != null) parentEngine.CordovaWebView.PostMessage(id, data);
        }
    }

    /// <summary>
    /// This stub adds nothing to WebChromeClient. Cordova's client handles JavaScript dialogs and
    /// console messages.
    /// </summary>
    public class SystemWebChromeClient : WebChromeClient
    {
        protected readonly SystemWebViewEngine parentEngine;

        public SystemWebChromeClient(SystemWebViewEngine parentEngine) { this.parentEngine = parentEngine; }
    }
}
