/*
 * Base for started, unbound services that keep a worker thread reference and a partial wake lock.
 * They shut down through ExitService, which drops the thread reference, releases the lock and
 * stops the service for the latest recorded start id.
 */
using System;
using System.Threading;
using Android.App;
using Android.Content;
using Android.OS;

namespace AppLib
{
    public class BaseStarterService : Service
    {
        /// <summary>
        /// Passed to StopSelf, which stops the service only if this value matches the newest start
        /// id, so it has to be updated on each start for the stop to take effect.
        /// </summary>
        public int LatestStartId;
        public PowerManager.WakeLock WakeLock;
        public Thread ServiceThread;

        public override IBinder OnBind(Intent intent)
        {
            return null;
        }

        public bool AcquireWakeLock()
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

        public void ReleaseWakeLock()
        {
            while (WakeLock != null)
            {
                WakeLock.Release();
                WakeLock = null;
            }
        }

        public virtual void ExitService()
        {
            // Only clears the reference; the thread itself is not stopped here.
            ServiceThread = null;

            ReleaseWakeLock();

            StopSelf(LatestStartId);
        }

        /// <summary>
        /// Sends only an ordered broadcast carrying the code extra, with no local broadcast. Any
        /// exception is swallowed.
        /// </summary>
        public void BroadcastCompletion(string action, int code)
        {
            try
            {
                Intent intent = new Intent(action);

                intent.PutExtra("code", code);
                intent.SetPackage(PackageName);

                // Sent system-wide, but only to this app's receivers.
                SendOrderedBroadcast(intent, null);
            }
            catch (Exception)
            {
            }
        }
    }
}
