using Android.OS;

namespace DortaZa
{
    /// <summary>
    /// Holds a reference count and a wake lock for services that run jobs in parallel.
    /// </summary>
    public class ConcurrentServicesState
    {
        public int RefCount { get; set; }

        public PowerManager.WakeLock WakeLock { get; set; }
    }
}
