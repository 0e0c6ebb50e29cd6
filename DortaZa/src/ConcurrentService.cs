using System;
using System.Threading.Tasks;

using Android.App;
using Android.Content;
using Android.OS;

namespace DortaZa
{
    /// <summary>
    /// Runs each start request on its own thread pool task, so several jobs can run at once.
    /// </summary>
    public class ConcurrentService : Service
    {
        private int startId;

        public override IBinder OnBind(Intent intent) { return null; }

        public override StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
        {
            // Only the latest start id is kept, so StopSelfResult stops the service only if no
            // newer request has arrived since.
            this.startId = startId;

            Task.Run(() =>
            {
                try
                {
                    ExecuteBackgroundTask(intent);
                }
                catch (Exception)
                {
                }

                // Exceptions are swallowed so completion is always reported; the service stops
                // only when the app says so.
                if ((Application as Application).ServiceTaskCompleted(DortaZa.Application.ConcurrentServicesId))
                    StopSelfResult(this.startId);
            });

            // NotSticky means a killed process does not restart the service with a null intent.
            return StartCommandResult.NotSticky;
        }

        protected virtual void ExecuteBackgroundTask(Intent intent) { }
    }
}
