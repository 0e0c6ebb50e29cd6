using ProgressDialog = Android.App.ProgressDialog;

namespace DortaZa
{
    /// <summary>
    /// Shows a progress dialog while the screen orientation is locked, so a rotation cannot
    /// recreate the activity mid-task.
    /// </summary>
    public class StrictProgressIndicator
    {
        readonly Activity activity;
        ProgressDialog progressDialog;

        public StrictProgressIndicator(Activity activity)
        {
            this.activity = activity;
        }

        //Locks the screen orientation and shows the progress indicator
        public void Show(string message)
        {
            PlatformUtils.LockScreenOrientation(activity);

            // Indeterminate and not cancelable, so only Cancel closes it.
            progressDialog = ProgressDialog.Show(activity, string.Empty, message, true, false);
        }

        //Hides progress indicator and releases the screen orientation lock
        public void Cancel()
        {
            // Must follow Show, or progressDialog is still null.
            progressDialog.Cancel();

            //This part have to be in the same order to ensure no new orientation state comes before
            //previous one is not disposed yet
            progressDialog.Dispose();
            PlatformUtils.ReleaseScreenOrientationLock(activity);
        }
    }
}
