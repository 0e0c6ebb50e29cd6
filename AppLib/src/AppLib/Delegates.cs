using Android.Content;

namespace AppLib
{
    public delegate void OnInternetError(string url);
    public delegate void OnPageStart(string url);
    public delegate void OnPageFinish(string url);
    public delegate void OnHomePageLoaded();
    public delegate void OnProgressChanged(int progress);

    /// <summary>
    /// Gets a service's result; returning true shows the result's message as a toast.
    /// </summary>
    public delegate bool ApiCallback(string action, int code, Intent intent);
}
