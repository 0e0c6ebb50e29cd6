/*
 * Base for intent services that read a command string from each incoming intent, can hold a
 * partial wake lock while working, and report results as broadcasts. Subclasses rely on
 * OnHandleIntent to set ServiceCommand and pair AcquireWakeLock with ReleaseWakeLock. To report,
 * they pick one of two BroadcastCompletion overloads, where the backupStrategy number decides
 * whether a synchronous in-process broadcast is followed by, or replaced with, an ordered
 * broadcast limited to this package.
 */
using System;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Support.V4.Content;

namespace AppLib
{
    public class BaseIntentService : IntentService
    {
        protected PowerManager.WakeLock WakeLock;
        protected string ServiceCommand;
        public BaseIntentService(string serviceIdentifier)
            : base(serviceIdentifier)
        {
        }

        protected override void OnHandleIntent(Intent intent)
        {
            // Null when the intent carries no serviceCommand extra.
            ServiceCommand = intent.GetStringExtra("serviceCommand");
        }

        protected bool AcquireWakeLock()
        {
            try
            {
                var pm = PowerManager.FromContext(Application);

                WakeLock = pm.NewWakeLock(WakeLockFlags.Partial, "load_data_task");

                WakeLock.Acquire();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        protected void ReleaseWakeLock()
        {
            // The body runs at most once because the lock is cleared inside it, and a null lock
            // makes the call a no-op.
            while (WakeLock != null)
            {
                WakeLock.Release();
                WakeLock = null; 
            }
        }

        public void BroadcastCompletion(string action, int backupStrategy, int code, string key = "")
        {
            try
            {
                var intent = new Intent(action);

                intent.PutExtra("code", code);
                intent.PutExtra("key", key);
                intent.SetPackage(PackageName);

                LocalBroadcastManager.GetInstance(Application).SendBroadcastSync(intent);

                if (backupStrategy == 4)
                {
                    SendOrderedBroadcast(intent, null);
                }
                else if (backupStrategy == 2)
                {
                    SendOrderedBroadcast(intent, null);
                }
                else if (backupStrategy == 3 && intent.GetStringExtra("errorCode") != "-0")
                {
                    SendOrderedBroadcast(intent, null);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Unlike the overload above, strategy 4 sends only the ordered broadcast. Strategy 3 skips
        /// the ordered send only when the caller's intent has errorCode "-0", and other values get
        /// the local send alone. Exceptions are swallowed, so a failed send goes unreported.
        /// </summary>
        public void BroadcastCompletion(Intent intent, int backupStrategy)
        {
            try
            {
                // System-wide sends reach only this app's receivers.
                intent.SetPackage(PackageName);

                if (backupStrategy == 4)
                {
                    SendOrderedBroadcast(intent, null);
                }
                else
                {
                    LocalBroadcastManager.GetInstance(Application).SendBroadcastSync(intent);

                    if (backupStrategy == 2)
                    {
                        SendOrderedBroadcast(intent, null);
                    }
                    else if (backupStrategy == 3 && intent.GetStringExtra("errorCode") != "-0")
                    {
                        SendOrderedBroadcast(intent, null);
                    }
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
