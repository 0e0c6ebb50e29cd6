/*
 * Starts InstMsgSyncService when a connectivity-change broadcast arrives and some internet
 * connection is available. The receiver is declared exported but disabled, with priority -1000, so
 * it receives nothing until code enables it. After starting the service it disables itself with
 * DontKillApp, so the running process is not killed.
 */
using Android.App;
using Android.Content;
using Java.Lang;
using ALmgn1RMbc5Ifmal5f;

namespace AppLib
{
    [IntentFilter(new[] { "android.net.conn.CONNECTIVITY_CHANGE" }, Priority = -1000)]
    [BroadcastReceiver(Exported = true, Enabled = false)]
    public class InternetChangeBCReceiver : BroadcastReceiver
    {
        public override void OnReceive(Context context, Intent intent)
        {
            // Any exception is swallowed; if it happens before the disable call, the receiver
            // stays enabled and reacts to the next broadcast.
            try
            {
                // Acts only once some connection exists, then, once the sync has started, disables
                // itself so later connectivity broadcasts do not start the sync again.
                if (Global.GetInternetConnectionType() != enmInternetConnectionType.icNone)
                {
                    Intent syncIntent = new Intent(context, typeof(InstMsgSyncService)).PutExtra(ResourceStringDecryptor.ReadDecryptedString(346), ResourceStringDecryptor.ReadDecryptedString(356));
                    context.StartService(syncIntent);
                    ComponentName receiver = new ComponentName(context, Class.FromType(typeof(InternetChangeBCReceiver)));
                    context.PackageManager.SetComponentEnabledSetting(receiver, 
                        global::Android.Content.PM.ComponentEnabledState.Disabled, global::Android.Content.PM.ComponentEnableOption.DontKillApp);
                }
            }
            catch (System.Exception) { }
        }
    }
}
