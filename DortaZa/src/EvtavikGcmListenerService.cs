/*
 * Abstract GCM listener base whose deleted, sent and send-error callbacks only forward to the base
 * service; subclasses must supply an Intent through GetNotificationIntent.
 */
using Android.Content;
using Android.Gms.Gcm;

namespace DortaZa
{
    public abstract class EvtavikGcmListenerService : GcmListenerService
    {
        public override void OnDeletedMessages()
        {
            base.OnDeletedMessages();
        }

        public override void OnMessageSent(string msgId)
        {
            base.OnMessageSent(msgId);
        }

        public override void OnSendError(string msgId, string error)
        {
            base.OnSendError(msgId, error);
        }

        /// <summary>
        /// Abstract, so each concrete listener must return an Intent; nothing here calls it.
        /// </summary>
        public abstract Intent GetNotificationIntent();
    }
}
