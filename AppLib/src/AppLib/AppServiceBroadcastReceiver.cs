/*
 * Relays broadcasts to an ApiCallback on the given activity's UI thread, passing the action, an
 * integer code extra (0 when absent) and the intent itself. When the callback returns true and the
 * intent carries a non-empty message extra, that message is shown as a short toast.
 */
using Android.App;
using Android.Content;
using ALmgn1RMbc5Ifmal5f;

namespace AppLib
{
    /// <summary>
    /// Not exported, so only broadcasts from within the app reach it. It has no parameterless
    /// constructor, so it is registered in code rather than created by the system.
    /// </summary>
    [BroadcastReceiver(Exported = false, Enabled = true)]
    public class AppServiceBroadcastReceiver : BroadcastReceiver
    {
        readonly ApiCallback callback;
        readonly Activity activity;

        public AppServiceBroadcastReceiver(Activity activity, ApiCallback callback)
        {
            this.activity = activity;
            this.callback = callback;
        }

        public override void OnReceive(Context context, Intent intent)
        {
            try
            {

                // The extra is written into the intent before the callback runs, so the callback
                // receives the modified intent.
                intent.PutExtra(ResourceStringDecryptor.ReadDecryptedString(306), ResourceStringDecryptor.ReadDecryptedString(324));
                int code = intent.GetIntExtra(ResourceStringDecryptor.ReadDecryptedString(334), 0);

                // The try covers only the scheduling; exceptions thrown inside this lambda happen
                // later on the UI thread and are not caught here.
                activity.RunOnUiThread(() =>
                {
                    if (this.callback(intent.Action, code, intent))
                    {
                        string message = intent.GetStringExtra(ResourceStringDecryptor.ReadDecryptedString(7724));
                        if (!string.IsNullOrEmpty(message))
                            global::Android.Widget.Toast.MakeText(activity, message, global::Android.Widget.ToastLength.Short).Show();
                    }
                });
            }
            catch (System.Exception) { }
        }
    }
}
