using Android.Content;
using Org.Apache.Cordova;

namespace AppLib
{
    /// <summary>
    /// What the Cordova web view and its plugins reach of the host: the activity the fragment is
    /// attached to, read at each call since the fragment makes this before it is attached.
    /// </summary>
    public class ErpAppWebFragmentCordovaInterface : Java.Lang.Object, ICordovaInterface
    {
        readonly ErpAppWebFragment fragment;

        public ErpAppWebFragmentCordovaInterface(ErpAppWebFragment fragment)
        {
            this.fragment = fragment;
        }

        public Android.App.Activity Activity
        {
            get { return fragment.RootActivity; }
        }

        public Context Context
        {
            get { return fragment.RootActivity; }
        }
    }
}
