using Android.Content;
using Android.Support.V7.App;
using Android.Views;

namespace DortaZa
{
    /// <summary>
    /// Builder that also serves as the cancel listener for the dialog it creates.
    /// </summary>
    public class SimpleAlertDialog : AlertDialog.Builder, IDialogInterfaceOnCancelListener
    {
        private readonly OnDialogDismissed _onDismissed;
        private AlertDialog _alert;

        public SimpleAlertDialog(Context context, int themeResId, string title, string message, OnDialogDismissed onDismissed) : base(context, themeResId)
        {
            SetTitle(title);
            SetMessage(message);
            _onDismissed = onDismissed;
        }

        public SimpleAlertDialog(Context context, int themeResId, string message) : this(context, themeResId, string.Empty, message, null) { }

        public void SetPromptIcon(int resId)
        {
            SetIcon(resId);
        }

        /// <summary>
        /// Builds a new dialog on each call; the dialog only closes on an outside touch if
        /// isCancelable is false too.
        /// </summary>
        public void Display(bool isCancelable = true, View view = null)
        {
            _alert = Create();
            _alert.SetCanceledOnTouchOutside(false);
            _alert.SetOnCancelListener(this);
            if (!isCancelable)
                _alert.SetCancelable(false);
            if (view != null)
                _alert.SetView(view);
            _alert.Show();
        }

        /// <summary>
        /// Runs only on cancel, such as back press, not when Dismiss is called in code.
        /// </summary>
        public void OnCancel(IDialogInterface dialog)
        {
            if (_onDismissed == null)
                return;

            _onDismissed();
        }

        public void Dismiss()
        {
            // Clearing the field makes a second Dismiss call do nothing.
            while (_alert != null)
            {
                _alert.Dismiss();
                _alert = null;
            }
        }
    }
}
