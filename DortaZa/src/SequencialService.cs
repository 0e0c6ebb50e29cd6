using System;

using Android.App;
using Android.Content;

namespace DortaZa
{
    /// <summary>
    /// IntentService queues intents and handles them one by one on a single worker thread.
    /// </summary>
    public class SequencialService : IntentService
    {
        public SequencialService(string identifier) : base(identifier) { }

        protected override void OnHandleIntent(Intent intent)
        {
            try
            {
                // Exceptions are swallowed so the completion call below always runs for every
                // intent.
                ExecuteBackgroundTask(intent);
            }
            catch (Exception)
            {
            }

            (Application as Application).ServiceTaskCompleted(DortaZa.Application.SequencialServicesId);
        }

        protected virtual void ExecuteBackgroundTask(Intent intent) { }
    }
}
