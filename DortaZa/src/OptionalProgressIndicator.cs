/*
 * Wraps a ProgressDialog that the user can close with back but not by touching outside, and can
 * lock screen orientation while it shows. Show creates the dialog and hooks its dismiss event.
 * Cancel marks the close as code-driven before cancelling. OnDismiss uses that mark to tell a user
 * cancel apart, and only then runs the callback, shows a toast and unlocks orientation.
 */
using Android.App;
using Android.Widget;
using System;

namespace DortaZa
{
    public class OptionalProgressIndicator
    {
        private readonly Activity activity;
        private readonly OnProgressKilled onProgressKilled;

        private ProgressDialog progressDialog;
        /// <summary>
        /// Cancel sets this to true before closing, so the dismiss event it causes is ignored; Show
        /// resets it to false for each new dialog.
        /// </summary>
        private bool cancelledByCode;
        private bool lockOrientation;

        public OptionalProgressIndicator(Activity activity, bool lockOrientation = false, OnProgressKilled onProgressKilled = null)
        {
            this.activity = activity;
            this.lockOrientation = lockOrientation;
            this.onProgressKilled = onProgressKilled;
        }

        public void Show(string message)
        {
            void showProgressOnly()
            {
                cancelledByCode = false;
                progressDialog = ProgressDialog.Show(activity, string.Empty, message, true, true);
                progressDialog.SetCanceledOnTouchOutside(false);
                progressDialog.DismissEvent += OnDismiss;
            }
            if (!lockOrientation)
            {
                showProgressOnly();
            }
            else
            {
                PlatformUtils.LockScreenOrientation(activity);
                showProgressOnly();
            }
        }

        public void Cancel()
        {
            cancelledByCode = true;
            // Exceptions are swallowed, for example a null dialog when Show was never called, so
            // the orientation lock below is still released.
            try
            {
                progressDialog.Cancel();
                progressDialog.Dispose();
                progressDialog = null;
            }
            catch (Exception)
            { }
            if (lockOrientation)
            {
                PlatformUtils.ReleaseScreenOrientationLock(activity);
            }
        }

        private void OnDismiss(object sender, EventArgs e)
        {
            if (!cancelledByCode)
            {
                if (onProgressKilled != null)
                {
                    onProgressKilled();
                }
                Toast.MakeText(activity, "progress cancelled", ToastLength.Short).Show();
                if (lockOrientation)
                {
                    PlatformUtils.ReleaseScreenOrientationLock(activity);
                }
            }
        }
    }
}
