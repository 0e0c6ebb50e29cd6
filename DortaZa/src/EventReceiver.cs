using Android.Content;
using System;

namespace DortaZa
{
    [BroadcastReceiver]
    public class EventReceiver : BroadcastReceiver
    {
        private readonly EventCallback _eventCallback;
        private readonly Activity _activity;

        public EventReceiver()
        {
        }

        public EventReceiver(Activity activity, EventCallback eventCallback)
        {
            _activity = activity;
            _eventCallback = eventCallback;
        }

        public override void OnReceive(Context context, Intent intent)
        {
            try
            {
                // Every intent is marked handled locally before the callback sees it, so
                // Application.SendEvent's GlobalIfNoLocalHandlerExit skips the global receiver.
                intent.PutExtra(Application.EventStatusExtraKey, Application.EventStatusHandledLocally);

                // Without both an activity and a callback, the event is tagged and then dropped.
                if (_activity != null && _eventCallback != null)
                {
                    // The callback runs on the UI thread so it can touch views.
                    _activity.RunOnUiThread(() => _eventCallback(intent));
                }
            }
            catch (Exception ex)
            {

            }
        }
    }
}
