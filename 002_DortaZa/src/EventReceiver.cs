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
                // Every intent is tagged before the callback sees it.
                intent.PutExtra("event_data", "New event");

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
