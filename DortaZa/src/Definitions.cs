using Android.Content;
using AlertDialog = Android.Support.V7.App.AlertDialog;

namespace DortaZa
{
    /// <summary>
    /// How Application.SendEvent hands an event on: to the local receivers, to the
    /// GlobalEventReceiver, to both, or to the global one only when no local receiver marked it
    /// handled.
    /// </summary>
    public enum EventFlowStrategy { LocalOnly, GlobalOnly, Both, GlobalIfNoLocalHandlerExit }

    /// <summary>
    /// Post, the first value, is the method a new web API call has.
    /// </summary>
    public enum WebApiRequestMethod { Post, Get }

    public enum AlertButton { Positive, Negative, Neutral }

    public delegate void OnAlertDismissed(int actionId);

    public delegate void OnAlertPrepared(AlertDialog alert, int actionId);

    public delegate void OnDialogDismissed();

    public delegate void OnProgressIndicatorCanceled(int actionId);

    public delegate void OnProgressKilled();

    public delegate void EventCallback(Intent eventIntent);

    public delegate void OnPostDownloadProgress(string postId, int percentageCompleted);

    public delegate void FileTransferProgressIndicator(string transferId, int percentage);

    public static class Constants
    {
        /// <summary>
        /// Push topics are named under this prefix.
        /// </summary>
        public const string BroadcastTopic = "/topics/";
    }
}
