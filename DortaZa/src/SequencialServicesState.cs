using Android.OS;

namespace DortaZa
{
    /// <summary>
    /// Holds a reference count and a wake lock for services that run jobs one at a time.
    /// </summary>
    public class SequencialServicesState
    {
        public int RefCount { get; set; }

        public PowerManager.WakeLock WakeLock { get; set; }
    }
}
