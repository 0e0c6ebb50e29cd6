using Android.Content;

namespace DortaZa
{
    public class GlobalEventReceiver
    {
        /// <summary>
        /// This does nothing by default. Subclasses override it to handle events.
        /// </summary>
        public virtual void OnGlobalEventReceived(Context context, Intent intent)
        {
        }
    }
}
