// Stand-in for Android.Net's ConnectivityManager and NetworkInfo (Xamarin.Android): the run sets the connection the device reports.
namespace Android.Net
{
    public enum ConnectivityType { Mobile = 0, Wifi = 1, MobileMms = 2, MobileSupl = 3, MobileDun = 4, MobileHipri = 5, Wimax = 6, Bluetooth = 7, Dummy = 8, Ethernet = 9, Vpn = 17 }

    public class NetworkInfo
    {
        internal NetworkInfo(ConnectivityType type, bool connected) { Type = type; IsConnected = connected; }

        public ConnectivityType Type { get; private set; }
        public bool IsConnected { get; private set; }
    }

    public class ConnectivityManager : Java.Lang.Object
    {
        /// <summary>Host side: the connection the device has; null when it has none.</summary>
        public static ConnectivityType? DeviceConnection { get; set; } = ConnectivityType.Wifi;

        public NetworkInfo ActiveNetworkInfo
        {
            get { return DeviceConnection == null ? null : new NetworkInfo(DeviceConnection.Value, true); }
        }
    }
}
