// Stand-in for the Apache Cordova Android engine's core (Org.Apache.Cordova): web view, plugin manager, plugins and their callbacks.
using System;
using System.Collections.Generic;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Tasks;
using Org.Json;

namespace Org.Apache.Cordova
{
    public interface ICordovaInterface
    {
        Android.App.Activity Activity { get; }
        Android.Content.Context Context { get; }
    }

    public interface ICordovaWebView
    {
        PluginManager PluginManager { get; }
        CordovaPreferences Preferences { get; }
        void HandleDestroy();
        void SendPluginResult(PluginResult cr, string callbackId);
        object PostMessage(string id, object data);
    }

    public interface ICordovaWebViewEngine
    {
        ICordovaWebView CordovaWebView { get; }
        void Init(ICordovaWebView parentWebView, ICordovaInterface cordova, PluginManager pluginManager);
        void LoadUrl(string url, bool clearNavigationStack);
        void ClearCache();
        void Destroy();
    }

    public class CordovaPreferences { }

    public class PluginEntry
    {
        public PluginEntry(string service, CordovaPlugin plugin) { Service = service; Plugin = plugin; }

        public string Service { get; private set; }
        public CordovaPlugin Plugin { get; private set; }
    }

    /// <summary>Reads the app's res/xml/config.xml; the libraries here ship none, so it leaves the lists empty for the caller to fill.</summary>
    public class ConfigXmlParser
    {
        public IList<PluginEntry> PluginEntries { get; } = new List<PluginEntry>();
        public CordovaPreferences Preferences { get; } = new CordovaPreferences();

        public void Parse(Android.Content.Context action) { }
    }

    public class CordovaWebViewImpl : ICordovaWebView
    {
        readonly ICordovaWebViewEngine engine;
        ICordovaInterface cordova;

        public CordovaWebViewImpl(ICordovaWebViewEngine cordovaWebViewEngine) { engine = cordovaWebViewEngine; }

        public PluginManager PluginManager { get; private set; }
        public CordovaPreferences Preferences { get; private set; }
        public bool IsInitialized { get { return cordova != null; } }

        public void Init(ICordovaInterface cordova, IList<PluginEntry> pluginEntries, CordovaPreferences preferences)
        {
            if (this.cordova != null) throw new InvalidOperationException();
            this.cordova = cordova;
            Preferences = preferences;
            PluginManager = new PluginManager(this, cordova, pluginEntries);
            engine.Init(this, cordova, PluginManager);
        }

        public void LoadUrl(string url) { LoadUrlIntoView(url, true); }

        public void LoadUrlIntoView(string url, bool recreatePlugins)
        {
            if (recreatePlugins) PluginManager.Init();
            engine.LoadUrl(url, recreatePlugins);
        }

        public void ClearCache() { engine.ClearCache(); }

        public void HandleDestroy()
        {
            if (!IsInitialized) return;
            PluginManager.OnDestroy();
            engine.Destroy();
        }

        /// <summary>The result goes to the page's callback; the CallbackContext that sent it keeps it for the host.</summary>
        public void SendPluginResult(PluginResult cr, string callbackId) { }

        public object PostMessage(string id, object data) { return PluginManager.PostMessage(id, data); }
    }

    public class PluginManager
    {
        readonly Dictionary<string, PluginEntry> entryMap = new Dictionary<string, PluginEntry>();
        readonly Dictionary<string, CordovaPlugin> pluginMap = new Dictionary<string, CordovaPlugin>();
        readonly ICordovaInterface ctx;
        readonly ICordovaWebView app;
        int callbackCount;

        public PluginManager(ICordovaWebView cordovaWebView, ICordovaInterface cordova, ICollection<PluginEntry> pluginEntries)
        {
            ctx = cordova;
            app = cordovaWebView;
            foreach (PluginEntry entry in pluginEntries) AddService(entry);
        }

        public void AddService(PluginEntry entry)
        {
            entryMap[entry.Service] = entry;
            if (entry.Plugin != null)
            {
                entry.Plugin.PrivateInitialize(entry.Service, ctx, app, app.Preferences);
                pluginMap[entry.Service] = entry.Plugin;
            }
        }

        /// <summary>Before each page load: the plugins are destroyed and made again (re-initialized) when first used.</summary>
        public void Init()
        {
            OnDestroy();
            pluginMap.Clear();
        }

        public CordovaPlugin GetPlugin(string service)
        {
            CordovaPlugin ret;
            if (pluginMap.TryGetValue(service, out ret)) return ret;
            PluginEntry pe;
            // An entry with no plugin object gives null in this stub. Cordova would create the
            // plugin from the entry's class name.
            if (!entryMap.TryGetValue(service, out pe) || pe.Plugin == null) return null;
            ret = pe.Plugin;
            ret.PrivateInitialize(service, ctx, app, app.Preferences);
            pluginMap[service] = ret;
            return ret;
        }

        /// <summary>What the page's cordova.exec reaches.</summary>
        public void Exec(string service, string action, string callbackId, string rawArgs)
        {
            Exec(service, action, new CallbackContext(callbackId, app), rawArgs);
        }

        /// <summary>Host side: the page's call, returning its CallbackContext to read (or await) the result.</summary>
        public CallbackContext Exec(string service, string action, string rawArgs)
        {
            var callbackContext = new CallbackContext(service + (++callbackCount), app);
            Exec(service, action, callbackContext, rawArgs);
            return callbackContext;
        }

        void Exec(string service, string action, CallbackContext callbackContext, string rawArgs)
        {
            CordovaPlugin plugin = GetPlugin(service);
            if (plugin == null)
            {
                callbackContext.SendPluginResult(new PluginResult(PluginResult.Status.ClassNotFoundException));
                return;
            }
            try
            {
                if (!plugin.Execute(action, rawArgs, callbackContext))
                    callbackContext.SendPluginResult(new PluginResult(PluginResult.Status.InvalidAction));
            }
            catch (JSONException)
            {
                callbackContext.SendPluginResult(new PluginResult(PluginResult.Status.JsonException));
            }
            catch (Exception e)
            {
                callbackContext.Error(e.Message);
            }
        }

        public object PostMessage(string id, object data)
        {
            foreach (CordovaPlugin plugin in new List<CordovaPlugin>(pluginMap.Values))
            {
                object obj = plugin.OnMessage(id, data);
                if (obj != null) return obj;
            }
            // When no plugin answers, the stub returns null. Cordova asks the CordovaInterface's
            // OnMessage last.
            return null;
        }

        public void OnDestroy()
        {
            foreach (CordovaPlugin plugin in pluginMap.Values) plugin.OnDestroy();
        }
    }

    public class CordovaPlugin
    {
        public ICordovaWebView WebView { get; private set; }
        public ICordovaInterface Cordova { get; private set; }

        /// <summary>
        /// This stub drops serviceName and preferences, while Cordova keeps both on the plugin.
        /// </summary>
        public void PrivateInitialize(string serviceName, ICordovaInterface cordova, ICordovaWebView webView, CordovaPreferences preferences)
        {
            Cordova = cordova;
            WebView = webView;
            Initialize(cordova, webView);
            PluginInitialize();
        }

        public virtual void Initialize(ICordovaInterface cordova, ICordovaWebView webView) { }
        protected virtual void PluginInitialize() { }
        public virtual bool Execute(string action, string rawArgs, CallbackContext callbackContext) { return Execute(action, new JSONArray(rawArgs), callbackContext); }
        public virtual bool Execute(string action, JSONArray args, CallbackContext callbackContext) { return false; }
        public virtual object OnMessage(string id, object data) { return null; }
        public virtual void OnDestroy() { }
    }

    public class CallbackContext
    {
        readonly ICordovaWebView webView;
        readonly TaskCompletionSource<PluginResult> completion = new TaskCompletionSource<PluginResult>(TaskCreationOptions.RunContinuationsAsynchronously);

        public CallbackContext(string callbackId, ICordovaWebView webView) { CallbackId = callbackId; this.webView = webView; }

        public string CallbackId { get; private set; }
        public bool IsFinished { get; private set; }

        /// <summary>Host side: the last result sent, and the first one as a task.</summary>
        public PluginResult Result { get; private set; }
        public Task<PluginResult> Completion { get { return completion.Task; } }

        public void SendPluginResult(PluginResult pluginResult)
        {
            lock (this)
            {
                if (IsFinished) return;
                IsFinished = !pluginResult.KeepCallback;
                Result = pluginResult;
            }
            webView.SendPluginResult(pluginResult, CallbackId);
            completion.TrySetResult(pluginResult);
        }

        public void Error(string message) { SendPluginResult(new PluginResult(PluginResult.Status.Error, message)); }
    }

    public class PluginResult
    {
        public enum Status { NoResult, Ok, ClassNotFoundException, IllegalAccessException, InstantiationException, MalformedUrlException, IoException, InvalidAction, JsonException, Error }

        public const int MessageTypeString = 1, MessageTypeJson = 2;

        static readonly string[] StatusMessages = { "No result", "OK", "Class not found", "Illegal access", "Instantiation error", "Malformed url", "IO error", "Invalid action", "JSON error", "Error" };

        readonly int status;

        public PluginResult(Status status) : this(status, StatusMessages[(int)status]) { }
        public PluginResult(Status status, string message) : this(status, MessageTypeString, message) { }
        public PluginResult(Status status, JSONArray message) : this(status, MessageTypeJson, message.ToString()) { }

        PluginResult(Status status, int messageType, string message) { this.status = (int)status; MessageType = messageType; StrMessage = message; }

        public bool KeepCallback { get; set; }
        public int MessageType { get; private set; }
        public string StrMessage { get; private set; }
        public int GetStatus() { return status; }

        /// <summary>The message as the page receives it: strings JSON-quoted, the rest as they are.</summary>
        public string Message
        {
            get { return MessageType == MessageTypeString ? JsonSerializer.Serialize(StrMessage, new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }) : StrMessage; }
        }
    }
}
