/*
 * Alert wraps the support AlertDialog builder: its setters fill in title, message and icon, and
 * Display builds the dialog, applies the cancel settings, lets a callback adjust it and shows it.
 * A cancel reports the alert's id through the dismissed callback, while Dismiss only closes the
 * shown dialog. AlertParams carries the values for building one.
 */
using Android.Content;

namespace DortaZa
{
	using AlertDialog = Android.Support.V7.App.AlertDialog;

	/// <summary>
	/// An AlertDialog class that abstracts AlertDialog.Buider from AlertDialog.
	/// </summary>
	public class Alert : AlertDialog.Builder, IDialogInterfaceOnCancelListener
	{
		readonly int _id;
		readonly OnAlertDismissed _onDismissedCallback;
		AlertDialog _dialog;

		public Alert(Context context, OnAlertDismissed onDismissedCallback, int id) : base(context)
		{
			_onDismissedCallback = onDismissedCallback;
			_id = id;
		}

		public Alert(Context context, int themeResId, OnAlertDismissed onDismissedCallback, int id) : base(context, themeResId)
		{
			_onDismissedCallback = onDismissedCallback;
			_id = id;
		}

		/// <summary>
		/// Read only in Display, so this and IsCancelable must be set before Display is called.
		/// </summary>
		public bool CancelOnTouchOutside { get; set; }

		public bool IsCancelable { get; set; }

		public string Title { set => this.SetTitle(value); }

		public int TitleResource { set => this.SetTitle(value); }

		public string Message { set => SetMessage(value); }

		public int MessageResource { set => SetMessage(value); }

		public int IconResource
		{
			set
			{
				// A value of -1 leaves the dialog without an icon.
				if (value != -1)
					SetIcon(value);
			}
		}

		public void Display(OnAlertPrepared onPreparedCallback = null, int actionId = 0)
		{
			_dialog = Create();

			// Registering this alert makes OnCancel run when the user cancels the dialog.
			_dialog.SetOnCancelListener(this);
			_dialog.SetCanceledOnTouchOutside(CancelOnTouchOutside);
			_dialog.SetCancelable(IsCancelable);

			// The callback gets the dialog before Show.
			onPreparedCallback?.Invoke(_dialog, actionId);
			_dialog.Show();
		}

		public void OnCancel(IDialogInterface dialog)
		{
			if (_onDismissedCallback != null)
				_onDismissedCallback(_id);
		}

		public void Dismiss()
		{
			if (_dialog != null)
			{
				_dialog.Dismiss();
				// Cleared so a repeated Dismiss does nothing.
				_dialog = null;
			}
		}
	}

	/// <summary>
	/// An AlertParams class that holds the settings used to build an alert dialog.
	/// </summary>
	public class AlertParams
	{
		public int AlertActionId { get; set; }

		public bool AlertIsCancelable { get; set; }

		public bool AlertCancelOnTouchOutside { get; set; }

		public int AlertIconResourceId { get; set; }

		public string AlertTitle { get; set; } = null;

		public string AlertMessage { get; set; } = null;

		public string AlertPositiveBtnText { get; set; } = null;

		public string AlertNegativeBtnText { get; set; } = null;

		public string AlertNeutralBtnText { get; set; } = null;
	}
}
