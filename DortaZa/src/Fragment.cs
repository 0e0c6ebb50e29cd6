/*
 * Support-library fragment subclass whose create and view callbacks only forward to the base, so
 * it behaves like the base fragment.
 */
using Android.OS;
using Android.Views;

namespace DortaZa
{
    public class Fragment : Android.Support.V4.App.Fragment
    {
        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            return base.OnCreateView(inflater, container, savedInstanceState);
        }
    }
}
