namespace AppLib
{
    /// <summary>
    /// What Global.GetInternetConnectionType returns. Plain int constants, because callers both
    /// compare the result with these names and keep it in an int.
    /// </summary>
    public static class enmInternetConnectionType
    {
        public const int icNone = 0;
        public const int icMobile = 1;
        public const int icWiFi = 2;
    }
}
