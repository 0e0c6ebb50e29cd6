/*
 * Instance ID listener that adds only a parameterless constructor to the base.
 */
using Android.Gms.Iid;

namespace DortaZa
{
    public class EvtavikInstanceIDListenerService : InstanceIDListenerService
    {
        public EvtavikInstanceIDListenerService() { }
    }
}
