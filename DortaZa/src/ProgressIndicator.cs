/*
 * Shows a modal indeterminate progress dialog while the screen orientation is locked and,
 * optionally, a dim-screen wake lock is held. Show acquires these and subscribes to the dialog's
 * dismiss and cancel events. Cancel and both event handlers free them through CleanUp. A user
 * dismiss or cancel passes the action id to the callback, while Cancel clears _reportCancel so
 * closings handled after it are not reported.
 */
using System;
using Android.App;
using Android.OS;

namespace DortaZa
{
	public class ProgressIndicator
	{
		readonly Activity _activity;
		readonly OnProgressIndicatorCanceled _uponCanceled;
		ProgressDialog _progressDialog;
		PowerManager.WakeLock _wakeLock;
		bool _isCancelable;
		bool _outsideCancelFlag;
		bool _screenOnFlag;
		bool _reportCancel;
		int _actionId;

		public ProgressIndicator(Activity activity, int actionId, bool isCancelable, bool cancelOnTouchOutside, bool keepScreenOn, OnProgressIndicatorCanceled uponCanceled)
		{
			_activity = activity;
			_actionId = actionId;
			_isCancelable = isCancelable;
			_outsideCancelFlag = cancelOnTouchOutside;
			_screenOnFlag = keepScreenOn;
			_uponCanceled = uponCanceled;
		}

		public void Show(string message)
		{
			_activity.LockScreenOrientation();

			if (_screenOnFlag)
			{
				using (var powerManager = PowerManager.FromContext(Application.Context))
				{
					_wakeLock = powerManager.NewWakeLock(WakeLockFlags.ScreenDim, "NoSleep");

					if (_wakeLock != null)
					{
						_wakeLock.Acquire();
					}
				}
			}

			// The flag is true while the dialog is up, so a dismiss or cancel from the user fires
			// the callback with _actionId.
			_reportCancel = true;
			// The true argument makes the dialog indeterminate, and _isCancelable decides whether
			// the back key can cancel it.
			_progressDialog = ProgressDialog.Show(_activity, string.Empty, message, true, _isCancelable);
			_progressDialog.SetCanceledOnTouchOutside(_outsideCancelFlag);
			_progressDialog.DismissEvent += OnDialogDismissEvent;
			_progressDialog.CancelEvent += OnDialogCancelEvent;
		}

		public void ResetMessage(string message)
		{
			if (_progressDialog != null)
			{
				_progressDialog.SetMessage(message);
			}
		}

		public void Cancel()
		{
			CleanUp();
			_reportCancel = false;
		}

		void CleanUp()
		{
			try
			{
				// Errors from releasing the wake lock are ignored, so the dialog is still closed
				// and the orientation lock still released.
				if (_wakeLock != null)
				{
					_wakeLock.Release();
					_wakeLock.Dispose();
					_wakeLock = null;
				}
			}
			catch (Exception){}

			if (_progressDialog != null)
			{
				_progressDialog.Cancel();
				_progressDialog.Dispose();
				_progressDialog = null;
			}
			_activity.ReleaseScreenOrientationLock();
		}

		void OnDialogDismissEvent(object sender, EventArgs e)
		{
			while (true)
			{
				// CleanUp runs before the callback check, so resources are freed whether or not
				// the callback fires, and the loop body runs once.
				CleanUp();
				if (!_reportCancel || _uponCanceled == null)
				{
					break;
				}
				_uponCanceled(_actionId);
				break;
			}

			_reportCancel = false;
		}

		void OnDialogCancelEvent(object sender, EventArgs e)
		{
			while (true)
			{
				CleanUp();
				if (!_reportCancel)
				{
					break;
				}
				while (true)
				{
					if (_uponCanceled != null)
					{
						_uponCanceled(_actionId);
					}
					// The flag is cleared before returning, so the dismiss that follows a cancel
					// does not fire the callback a second time.
					_reportCancel = false;
					return;
				}
			}
		}
	}
}
