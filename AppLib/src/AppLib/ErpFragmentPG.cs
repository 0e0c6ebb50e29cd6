using System;
using Org.Apache.Cordova;
using Org.Json;

namespace AppLib
{
    /// <summary>
    /// The Cordova plugin "ErpFragmentPG": the page's exec(service "ErpFragmentPG", action, args)
    /// calls the fragment's public action or hook of the same name, on the UI thread. Actions with
    /// an answer send it through the callback; an unknown action returns false.
    /// </summary>
    public class ErpFragmentPG : CordovaPlugin
    {
        readonly ErpAppWebFragment fragment;

        public ErpFragmentPG(ErpAppWebFragment fragment)
        {
            this.fragment = fragment;
        }

        public override bool Execute(string action, JSONArray args, CallbackContext callbackContext)
        {
            // Only the lookup runs here; the arguments are read from the array inside the returned
            // closure, when it runs on the UI thread.
            Action call = GetCall(action, args, callbackContext);
            // Returning false tells Cordova the action is not handled, and nothing is posted to
            // the UI thread.
            if (call == null)
                return false;
            fragment.RootActivity.RunOnUiThread(call);
            // True means the call was queued, not that it finished; results reach the page later
            // through the callback.
            return true;
        }

        private Action GetCall(string action, JSONArray a, CallbackContext cb)
        {
            ErpAppWebFragment f = fragment;
            switch (action)
            {
                // OptString and OptInt return an empty string or zero for a missing index rather
                // than throwing, so short argument lists still reach the fragment.
                case "SetLocalData": return () => f.SetLocalData(a.OptString(0), a.OptString(1), a.OptString(2), cb);
                case "GetLocalData": return () => f.GetLocalData(a.OptString(0), a.OptString(1), cb);
                case "SetLocalResource": return () => f.SetLocalResource(a.OptString(0), a.OptString(1), a.OptString(2), cb);
                case "GetLocalResource": return () => f.GetLocalResource(a.OptString(0), a.OptString(1), cb);
                case "InitDeleteCache": return () => f.InitDeleteCache(cb);
                case "OpenLocalResource":
                    // Nine positional arguments, indexes zero to eight, in the order the fragment
                    // method takes them.
                    return () => f.OpenLocalResource(a.OptString(0), a.OptString(1), a.OptString(2), a.OptString(3),
                        a.OptString(4), a.OptString(5), a.OptString(6), a.OptString(7), a.OptString(8));
                case "OpenExternalUrl": return () => f.OpenExternalUrl(a.OptString(0));
                case "OpenExternalB64EncodedUrl": return () => f.OpenExternalB64EncodedUrl(a.OptString(0));
                case "OpenUrlInDocViewer": return () => f.OpenUrlInDocViewer(a.OptString(0));
                case "ShareText": return () => f.ShareText(a.OptString(0));
                case "InitTextMessage": return () => f.InitTextMessage(a.OptString(0));
                case "InitTextMessageV2": return () => f.InitTextMessageV2(a.OptString(0));
                case "InitMessageUsingGallery": return () => f.InitMessageUsingGallery(a.OptString(0));
                case "InitMessageUsingGalleryV2": return () => f.InitMessageUsingGalleryV2(a.OptString(0));
                case "InitMessageUsingFile": return () => f.InitMessageUsingFile(a.OptString(0));
                case "InitMessageUsingFileV2": return () => f.InitMessageUsingFileV2(a.OptString(0));
                case "SetClipboardText": return () => f.SetClipboardText(a.OptString(0), cb);
                case "GetClipboardText": return () => f.GetClipboardText(cb);
                case "CheckAndReturnMultiWindowMode": return () => f.CheckAndReturnMultiWindowMode(cb);
                case "OpenAppInPlayStore": return () => f.OpenAppInPlayStore();
                // These fragment methods return their result, so the plugin sends it; methods
                // taking the callback answer for themselves.
                case "EncryptData": return () => Answer(cb, f.EncryptData(a.OptString(0)));
                case "DecryptData": return () => Answer(cb, f.DecryptData(a.OptString(0)));
                case "OnSetAppCloseMode": return () => f.OnSetAppCloseMode(a.OptInt(0));
                // The flag goes to the page as the string "1" or "0", since Answer only sends
                // strings.
                case "OnWakeLockAcquired": return () => Answer(cb, f.OnWakeLockAcquired() ? "1" : "0");
                case "OnWakeLockReleased": return () => f.OnWakeLockReleased();
                case "OnSecurityAcquired": return () => f.OnSecurityAcquired();
                case "OnSecurityReleased": return () => f.OnSecurityReleased();
                case "InitExit": return () => f.InitExit();
                case "OnLogoutInitiated": return () => f.OnLogoutInitiated();
                case "OnCaptureCameraImage": return () => f.OnCaptureCameraImage(a.OptInt(0), a.OptInt(1), cb);
                case "OnGetExistingImage": return () => f.OnGetExistingImage(a.OptInt(0), a.OptInt(1), cb);
            }
            return null;
        }

        /// <summary>
        /// Always reports Ok; no error result is sent from here.
        /// </summary>
        private static void Answer(CallbackContext cb, string result)
        {
            cb.SendPluginResult(new PluginResult(PluginResult.Status.Ok, result));
        }
    }
}
