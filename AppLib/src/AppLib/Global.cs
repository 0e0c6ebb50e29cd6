using Android.Content;
using Android.Net;
using DortaZa;

namespace AppLib
{
    public static class Global
    {
        private const string PrefKeyUnreadMessageCount = "UnreadMessageCount";
        private const string PrefKeySyncPending = "SyncPending";

        /// <summary>
        /// One of the enmInternetConnectionType values, from the active network.
        /// </summary>
        public static int GetInternetConnectionType()
        {
            ConnectivityManager cm = (ConnectivityManager)Android.App.Application.Context.GetSystemService(Context.ConnectivityService);
            NetworkInfo ni = cm.ActiveNetworkInfo;
            if (ni == null || !ni.IsConnected)
                return enmInternetConnectionType.icNone;
            return ni.Type == ConnectivityType.Wifi ? enmInternetConnectionType.icWiFi : enmInternetConnectionType.icMobile;
        }

        public static int GetUnreadMesageCount()
        {
            return PlatformUtils.GetIntPreference(DataLayerMessages.PrefFileIntitute, PrefKeyUnreadMessageCount, 0);
        }

        public static void IncrementUnreadMessageCount()
        {
            PlatformUtils.SetIntPreference(DataLayerMessages.PrefFileIntitute, PrefKeyUnreadMessageCount, GetUnreadMesageCount() + 1);
        }

        public static void ResetUnreadMessageCount()
        {
            PlatformUtils.SetIntPreference(DataLayerMessages.PrefFileIntitute, PrefKeyUnreadMessageCount, 0);
        }

        /// <summary>
        /// Marks that no sync is waiting any more.
        /// </summary>
        public static void ResetSyncPending()
        {
            PlatformUtils.SetBoolPreference(DataLayerMessages.PrefFileIntitute, PrefKeySyncPending, false);
        }
    }
}
