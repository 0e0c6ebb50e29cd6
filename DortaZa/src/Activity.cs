using System;
using System.Runtime.CompilerServices;
using System.Reflection;
using Android.OS;
using Android.Content;
using Android.Support.V4.Content;
using Android.Support.V7.App;
using Android.Views;
using Android.Widget;
using Android.Support.V4.Widget;
using Android.Support.Design.Widget;
using Android.Content.PM;

namespace DortaZa {
	/// <summary>
	/// Base activity component that provides helper methods which can be used with a mobile feature.
	/// </summary>
	public class Activity : AppCompatActivity {
        private const string KEY_ALERT_MODE = "AlertMode";
        private const string KEY_ALERT_DIALOG_THEME_RESID = "AlertDialogThemeResId";
        private const string KEY_ALERT_ACTION_ID = "AlertActionId";
        private const string KEY_ALERT_CANCEL_ON_TOUCH_OUTSIDE = "AlertCancelOnTouchOutside";
        private const string KEY_ALERT_ICON_RES_ID = "AlertIconResourceId";
        private const string KEY_ALERT_IS_CANCELABLE = "AlertIsCancelable";
        private const string KEY_ALERT_MESSAGE = "AlertMessage";
        private const string KEY_ALERT_NEGATIVE_BTN_TXT = "AlertNegativeBtnText";
        private const string KEY_ALERT_NEUTRAL_BTN_TXT = "AlertNeutralBtnText";
        private const string KEY_ALERT_POSITIVE_BTN_TXT = "AlertPositiveBtnText";
        private const string KEY_ALERT_TITLE_TXT = "AlertTitle";
        private bool _alertProcessing;

        /// <summary>
        /// Used to contain some of the state of this activity that can be hibernated. Called in
        /// 'OnSaveInstanceState', and reinflated in 'OnCreate'.
        /// </summary>
        public object SessionState { get; set; }

        /// <summary>
        /// Indicates if the activity (view) is loaded and is not hidden.
        /// </summary>
		public bool IsUIActive => _isUIActive;
        private bool _isUIActive;

        /// <summary>
        /// This is the alert dialog theme, inflated from the 'OnCreate' call.
        /// </summary>
        public int AlertDialogThemeResourceId { get; set; }
        
        /// <summary>
        /// Used to reopen the alert dialog when an activity is re-created.
        /// </summary>
        public bool ResumeAlertOnActivityRecreate { get; set; }
        
        /// <summary>
        /// Set when the base OnSaveInstanceState() should not be called, such as when the activity
        /// isn't important to be hibernated.
        /// </summary>
        public bool DoNotCallCoreOnSaveInstanceState { get; set; }

        #region overrides

		/// <summary>
		/// Restores any previously hibernated activity state, for use with 'SessionState', and the state of an alert dialog, if any.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnCreate(Bundle savedInstanceState) {
            // Restoring reads into an existing SessionState object, so a subclass must assign
            // SessionState before this base call runs; if it is still null here, saved values are
            // ignored.
            base.OnCreate(savedInstanceState);
            if (savedInstanceState != null) {
                if (SessionState != null) {
                    // The property walk and type list must match OnSaveInstanceState exactly,
                    // because each value is stored under its property name. Properties of other
                    // types are skipped in both directions, and every property must have a public
                    // setter or SetValue throws.
                    Type type = SessionState.GetType();
                    var properties = type.GetProperties();
                    foreach (PropertyInfo p in properties) {
                        if (p.PropertyType == typeof(int) || p.PropertyType == typeof(Int32)) {
                            // A key missing from the bundle yields the Bundle default: 0, null,
                            // false, 0f or 0L. For example, a property added after the state was
                            // saved restores as 0, not as its initializer value.
                            p.SetValue(SessionState, savedInstanceState.GetInt(p.Name));
                        } else if (p.PropertyType == typeof(string)) {
                            p.SetValue(SessionState, savedInstanceState.GetString(p.Name));
                        } else if (p.PropertyType == typeof(bool) || p.PropertyType == typeof(Boolean)) {
                            p.SetValue(SessionState, savedInstanceState.GetBoolean(p.Name));
                        } else if (p.PropertyType == typeof(float) || p.PropertyType == typeof(Single)) {
                            p.SetValue(SessionState, savedInstanceState.GetFloat(p.Name));
                        } else if (p.PropertyType == typeof(double)) {
                            p.SetValue(SessionState, savedInstanceState.GetDouble(p.Name));
                        } else if (p.PropertyType == typeof(Int64)) {
                            p.SetValue(SessionState, savedInstanceState.GetLong(p.Name));
                        }
                    }
                }
                // The flag is only written when ResumeAlertOnActivityRecreate was set at save
                // time. Otherwise the key is absent and reads false, so no alert comes back.
                _alertProcessing = savedInstanceState.GetBoolean(KEY_ALERT_MODE);

                if (_alertProcessing) {
                    // Only fields are restored here. The dialog itself is rebuilt in OnResume,
                    // once the window can show it.
                    _alertParams = new AlertParams();
                    // The theme is restored with the alert so the re-shown dialog keeps its look.
                    // A value of 0 means the default dialog theme is used.
                    AlertDialogThemeResourceId = savedInstanceState.GetInt(KEY_ALERT_DIALOG_THEME_RESID);
                    _alertParams.AlertActionId = savedInstanceState.GetInt(KEY_ALERT_ACTION_ID);
                    _alertParams.AlertCancelOnTouchOutside = savedInstanceState.GetBoolean(KEY_ALERT_CANCEL_ON_TOUCH_OUTSIDE);
                    _alertParams.AlertIconResourceId = savedInstanceState.GetInt(KEY_ALERT_ICON_RES_ID);
                    _alertParams.AlertIsCancelable = savedInstanceState.GetBoolean(KEY_ALERT_IS_CANCELABLE);
                    _alertParams.AlertMessage = savedInstanceState.GetString(KEY_ALERT_MESSAGE);
                    _alertParams.AlertNegativeBtnText = savedInstanceState.GetString(KEY_ALERT_NEGATIVE_BTN_TXT);
                    _alertParams.AlertNeutralBtnText = savedInstanceState.GetString(KEY_ALERT_NEUTRAL_BTN_TXT);
                    _alertParams.AlertPositiveBtnText = savedInstanceState.GetString(KEY_ALERT_POSITIVE_BTN_TXT);
                    _alertParams.AlertTitle = savedInstanceState.GetString(KEY_ALERT_TITLE_TXT);
                }
            }
        }

		/// <summary>
		/// Re-shows any previously canceled alert dialog.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		protected override void OnResume() {
            base.OnResume();
            _isUIActive = true;
            // Registered while in the foreground; OnPause and OnStop unregister it.
            _eventReceiver = new EventReceiver(this, OnEventReceived);
            LocalBroadcastManager.GetInstance(this).RegisterReceiver(_eventReceiver, GetEventFilter());
            // OnStop dismisses the dialog but leaves _alertProcessing and _alertParams set, so an
            // alert still unanswered when the activity stops is shown again on the next resume until
            // a button clears it. A custom msgView is not kept in _alertParams, so a re-shown
            // alert has only the text message.
            if (_alertProcessing && _alertParams != null && _alert == null) {
                ShowAlert(
                    _alertParams.AlertMessage,
                    _alertParams.AlertPositiveBtnText,
                    _alertParams.AlertIsCancelable,
                    _alertParams.AlertCancelOnTouchOutside,
                    _alertParams.AlertActionId,
                    _alertParams.AlertTitle,
                    _alertParams.AlertNegativeBtnText,
                    _alertParams.AlertNeutralBtnText,
                    iconResourceId: _alertParams.AlertIconResourceId
                );
            }
        }

		/// <summary>
		/// Unregisters any event receiver.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		protected override void OnPause() {
            base.OnPause();
            // Unregistering here keeps events from arriving while the activity is not in the
            // foreground. The field is nulled so the same check in OnStop does not unregister
            // twice.
            if (_eventReceiver != null) {
                LocalBroadcastManager.GetInstance(this).UnregisterReceiver(_eventReceiver);
                _eventReceiver = null;
            }
        }

		/// <summary>
		/// Dismisses any showing alert dialogs and progress indicators.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		protected override void OnStop() {
            base.OnStop();
            _isUIActive = false;

            if (_alert != null) {
                _alert.Dismiss();
                _alert = null;
            }
            if (_progressIndicator != null) {
                _progressIndicator.Cancel();
                _progressIndicator = null;
            }

            if (_eventReceiver != null) {
                LocalBroadcastManager.GetInstance(this).UnregisterReceiver(_eventReceiver);
                _eventReceiver = null;
            }
        }

		/// <summary>
		/// Saves the session state, along with the alert state when in alert mode and the alert is to be resumed.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		protected override void OnSaveInstanceState(Bundle outState) {
            // Skipping the base call also drops the framework's own saved view and fragment state,
            // not just this class's data.
            if (!DoNotCallCoreOnSaveInstanceState) {
                base.OnSaveInstanceState(outState);
            }
            // SessionState keys share the bundle with the Alert* keys and with base state. A
            // property named like one of the KEY_ALERT_* values would be overwritten by the alert
            // state.
            if (SessionState != null) {
                Type type = SessionState.GetType();
                var properties = type.GetProperties();
                foreach (var p in properties) {
                    if (p.PropertyType == typeof(int) || p.PropertyType == typeof(Int32)) {
                        // GetValue returns a boxed object, and the cast unboxes it. The property's
                        // declared type was checked above, so the cast matches.
                        outState.PutInt(p.Name, (int)p.GetValue(SessionState)); //returns a boxed object
                    } else if (p.PropertyType == typeof(string)) {
                        outState.PutString(p.Name, (string)p.GetValue(SessionState));
                    } else if (p.PropertyType == typeof(bool) || p.PropertyType == typeof(Boolean)) {
                        outState.PutBoolean(p.Name, (bool)p.GetValue(SessionState));
                    } else if (p.PropertyType == typeof(float) || p.PropertyType == typeof(Single)) {
                        outState.PutFloat(p.Name, (float)p.GetValue(SessionState));
                    } else if (p.PropertyType == typeof(double)) {
                        outState.PutDouble(p.Name, (double)p.GetValue(SessionState));
                    } else if (p.PropertyType == typeof(Int64)) {
                        outState.PutLong(p.Name, (Int64)p.GetValue(SessionState));
                    }
                }
            }

            // Alert state is saved only when the caller opted in with
            // ResumeAlertOnActivityRecreate. With the flag off, a recreated activity starts with
            // no pending alert.
            if (_alertProcessing && _alertParams != null && ResumeAlertOnActivityRecreate) {
                outState.PutBoolean(KEY_ALERT_MODE, _alertProcessing);
                outState.PutInt(KEY_ALERT_DIALOG_THEME_RESID, AlertDialogThemeResourceId);
                outState.PutInt(KEY_ALERT_ACTION_ID, _alertParams.AlertActionId);
                outState.PutBoolean(KEY_ALERT_CANCEL_ON_TOUCH_OUTSIDE, _alertParams.AlertCancelOnTouchOutside);
                outState.PutInt(KEY_ALERT_ICON_RES_ID, _alertParams.AlertIconResourceId);
                outState.PutBoolean(KEY_ALERT_IS_CANCELABLE, _alertParams.AlertIsCancelable);
                outState.PutString(KEY_ALERT_MESSAGE, _alertParams.AlertMessage);
                outState.PutString(KEY_ALERT_NEGATIVE_BTN_TXT, _alertParams.AlertNegativeBtnText);
                outState.PutString(KEY_ALERT_NEUTRAL_BTN_TXT, _alertParams.AlertNeutralBtnText);
                outState.PutString(KEY_ALERT_POSITIVE_BTN_TXT, _alertParams.AlertPositiveBtnText);
                outState.PutString(KEY_ALERT_TITLE_TXT, _alertParams.AlertTitle);
            }
        }

        #endregion

		/// <summary>
		/// Subclasses can override to provide the activity's view.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public virtual View GetActivityView() {
            return null;
        }

        #region intent helpers

		/// <summary>
		/// Gets the intent for a document viewer app; call StartActivity with the returned intent.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public virtual Intent GetDocViewerIntent() {
            return null;
        }

		/// <summary>
		/// Gets the intent for a text message app; call StartActivity with the returned intent.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public virtual Intent GetTextMessageIntent() {
            return null;
        }

		/// <summary>
		/// Gets the intent for a gallery photo message app; call StartActivity with the returned intent.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public virtual Intent GetGalleryPhotoMessageIntent() {
            return null;
        }

		/// <summary>
		/// Gets the intent for a file with content-type matching a file message app; call StartActivity with the returned intent.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public virtual Intent GetFileMessageIntent() {
            return null;
        }

        #endregion


        #region event receiver

        private EventReceiver _eventReceiver;

		/// <summary>
		/// Subclasses override to name the event actions the activity receives; none by default.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		protected virtual IntentFilter GetEventFilter() {
            return new IntentFilter();
        }

		/// <summary>
		/// Override to handle a received event; does nothing by default.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		protected virtual void OnEventReceived(Intent eventIntent) {

        }
        #endregion

        #region misc blackbox


        private Alert _alert;
        private AlertParams _alertParams;


		/// <summary>
		/// Shows an alert dialog. A button whose text is null or empty is not shown.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void ShowAlert(
            string message, string positiveBtnText = "Ok", bool isCancelable = false,
            bool cancelOnTouchOutside = false, int actionId = 0, string title = "", string negativeBtnText = "",
            string neutralBtnText = "", View msgView = null, int iconResourceId = -1
        ) {
            // A theme id of 0 selects the constructor that uses the default alert theme.
            _alert = AlertDialogThemeResourceId == 0 ? new Alert(this, HandleAlertDismissed, actionId) : new Alert(this, AlertDialogThemeResourceId, HandleAlertDismissed, actionId);
            // Set before Display so that a stop or save while the dialog is up already sees the
            // alert as pending.
            _alertProcessing = true;
            // Each call replaces the params, so only the most recent alert is remembered for
            // restore.
            _alertParams = new AlertParams();
            _alertParams.AlertActionId = actionId;
            _alert.CancelOnTouchOutside = _alertParams.AlertCancelOnTouchOutside = cancelOnTouchOutside;
            _alert.IsCancelable = _alertParams.AlertIsCancelable = isCancelable;
            _alert.Message = _alertParams.AlertMessage = message;
            // An empty title is not stored. The saved AlertTitle stays null and the restored alert
            // also has no title.
            if (!string.IsNullOrEmpty(title)) {
                _alert.Title = _alertParams.AlertTitle = title;
            }
            // -1 means no icon. Only an explicit id is stored in the params and set on the dialog.
            if (iconResourceId != -1) {
                _alertParams.AlertIconResourceId = _alert.IconResource = iconResourceId;
            }
            if (!string.IsNullOrEmpty(positiveBtnText)) {
                _alertParams.AlertPositiveBtnText = positiveBtnText;
                // The lambda reads _alertParams at tap time, not when it is created. The handler
                // receives the action id before ClearAlertProcessingState nulls the params.
                _alert.SetPositiveButton(positiveBtnText, (v, e) => OnAlertPositiveBtnSelected(_alertParams.AlertActionId));
            }
            if (!string.IsNullOrEmpty(negativeBtnText)) {
                _alertParams.AlertNegativeBtnText = negativeBtnText;
                _alert.SetNegativeButton(negativeBtnText, (v, e) => OnAlertNegativeBtnSelected(_alertParams.AlertActionId));
            }
            if (!string.IsNullOrEmpty(neutralBtnText)) {
                _alertParams.AlertNeutralBtnText = neutralBtnText;
                _alert.SetNeutralButton(neutralBtnText, (v, e) => OnAlertNeutralBtnSelected(_alertParams.AlertActionId));
            }
            // A custom view is not saved across recreation, so the orientation is locked to keep a
            // rotation from recreating the activity while it is shown. The lock is released by the
            // button handlers and by HandleAlertDismissed.
            if (msgView != null) {
                LockScreenOrientation();
                _alert.SetView(msgView);
            }

            // OnAlertPrepared is handed the built dialog and the action id, so a subclass can
            // adjust it before it is shown.
            _alert.Display(this.OnAlertPrepared, _alertParams.AlertActionId);
        }

		/// <summary>
		/// Override to handle the alert being prepared; does nothing by default.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		protected virtual void OnAlertPrepared(Android.Support.V7.App.AlertDialog alert, int actionId) {

        }

		/// <summary>
		/// Override to handle an alert button tap; does nothing by default.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		protected virtual void OnAlertButtonTapped(AlertButton btn, int actionId) {

        }

		/// <summary>
		/// Override to handle the alert being dismissed; does nothing by default.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		protected virtual void OnAlertDismissed(int actionId) {

        }


		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnAlertPositiveBtnSelected(int actionId) {
            // The pending state is cleared first, so the alert counts as answered and is not
            // re-shown on the next resume or saved on the next save. This holds even if the
            // override below throws.
            ClearAlertProcessingState();
            OnAlertButtonTapped(AlertButton.Positive, actionId);
            // The reference is dropped after the callback, so OnStop does not try to dismiss a
            // dialog that is already closing.
            _alert = null;
            // Releasing sets the orientation to Unspecified even when no lock was taken. This also
            // discards any fixed orientation the activity had requested.
            ReleaseScreenOrientationLock();
        }

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnAlertNegativeBtnSelected(int actionId) {
            ClearAlertProcessingState();
            OnAlertButtonTapped(AlertButton.Negative, actionId);
            _alert = null;
            ReleaseScreenOrientationLock();
        }

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnAlertNeutralBtnSelected(int actionId) {
            ClearAlertProcessingState();
            OnAlertButtonTapped(AlertButton.Neutral, actionId);
            _alert = null;
            ReleaseScreenOrientationLock();
        }

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void ClearAlertProcessingState() {
            _alertProcessing = false;
            _alertParams = null;
        }

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void HandleAlertDismissed(int actionId) {
            OnAlertDismissed(actionId);
            ReleaseScreenOrientationLock();
        }



		/// <summary>
		/// Shows progress indicator message. Generally useful when a remote method is being called, along with
		/// kicking off a state in the activity where no other indicator exists.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void ShowProgressIndicator(
            int actionId,
            string message,
            bool isCancelable = false, 
            bool cancelOnTouchOutside = false, 
            bool enableDimScreenWakeLock = false
        ) {
            // One still showing is finished first, with its wake lock, as only the new one stays
            // within reach of FinishProgressIndicator and OnStop.
            FinishProgressIndicator();
            // The cancel callback carries actionId, so the override can tell which operation was
            // abandoned.
            _progressIndicator = new ProgressIndicator(this, actionId, isCancelable, cancelOnTouchOutside, enableDimScreenWakeLock, HandleProgressIndicatorCanceled);
            _progressIndicator.Show(message);
        }

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void HandleProgressIndicatorCanceled(int actionId) {
            this.OnProgressIndicatorCanceled(actionId);
            // The reference is cleared after the override runs, so FinishProgressIndicator and
            // OnStop then do nothing for this indicator.
            _progressIndicator = null;
        }

		/// <summary>
		/// Override to handle the progress indicator being canceled; does nothing by default.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		protected virtual void OnProgressIndicatorCanceled(int actionId) {
            
        }

		/// <summary>
		/// Used to update a progress indicator with a message if it is actively ongoing.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void ResetProgressIndicatorMessage(string message) {
            // Calls made after the indicator has finished or been canceled are ignored.
            if (_progressIndicator != null) {
                _progressIndicator.ResetMessage(message);
            }
        }

		/// <summary>
		/// Used to dismiss the progress indicator, typically called on a event handler receipt of the
		/// event expectant of the action the associated progress indicator was attached to.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
        public void FinishProgressIndicator() {
            // Safe to call when no indicator is showing. Repeated calls do nothing.
            if (_progressIndicator != null) {
                _progressIndicator.Cancel();
                _progressIndicator = null;
            }
        }


        private ProgressIndicator _progressIndicator;

		/// <summary>
		/// Locks the screen orientation to the current one; call ReleaseScreenOrientationLock to release it.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void LockScreenOrientation() {
            // Configuration.Orientation gives the current shape of the screen, while Rotation
            // gives which way the device is turned. Both are needed to pick the normal or reverse
            // variant of the current orientation.
            if (this.Resources.Configuration.Orientation == Android.Content.Res.Orientation.Portrait) {
                // A Rotation value not handled in this switch leaves RequestedOrientation
                // unchanged.
                switch (this.WindowManager.DefaultDisplay.Rotation) {
                    case SurfaceOrientation.Rotation0:
                    case SurfaceOrientation.Rotation270:
                        this.RequestedOrientation = ScreenOrientation.Portrait;
                        break;
                    case SurfaceOrientation.Rotation90:
                    case SurfaceOrientation.Rotation180:
                        this.RequestedOrientation = ScreenOrientation.ReversePortrait;
                        break;
                }
            } else if (this.Resources.Configuration.Orientation == Android.Content.Res.Orientation.Landscape) {
                // Rotations 0 and 90 map to Landscape, and 180 and 270 map to ReverseLandscape.
                var rotation = this.WindowManager.DefaultDisplay.Rotation;
                if (rotation == SurfaceOrientation.Rotation0 || rotation == SurfaceOrientation.Rotation90) {
                    this.RequestedOrientation = ScreenOrientation.Landscape;
                } else if (rotation == SurfaceOrientation.Rotation180 || rotation == SurfaceOrientation.Rotation270) {
                    this.RequestedOrientation = ScreenOrientation.ReverseLandscape;
                }
            } else if (this.Resources.Configuration.Orientation == Android.Content.Res.Orientation.Square) {
                // A square screen has no natural shape, so each of the four rotations maps to its
                // own fixed orientation.
                switch (this.WindowManager.DefaultDisplay.Rotation) {
                    case SurfaceOrientation.Rotation0:
                        this.RequestedOrientation = ScreenOrientation.Portrait;
                        break;
                    case SurfaceOrientation.Rotation90:
                        this.RequestedOrientation = ScreenOrientation.Landscape;
                        break;
                    case SurfaceOrientation.Rotation180:
                        this.RequestedOrientation = ScreenOrientation.ReversePortrait;
                        break;
                    case SurfaceOrientation.Rotation270:
                        this.RequestedOrientation = ScreenOrientation.ReverseLandscape;
                        break;
                }
            }
        }

		/// <summary>
		/// Releases the screen orientation lock.
		/// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
		public void ReleaseScreenOrientationLock() {
            // Unspecified returns orientation control to the system and the manifest. The lock is
            // not counted, so one release undoes any number of locks.
            this.RequestedOrientation = ScreenOrientation.Unspecified;
        }

		/// <summary>
		/// Shows an android toast.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void ShowToast(string message, ToastLength duration = ToastLength.Short, GravityFlags gravity = GravityFlags.Bottom) {
            Toast toast = Toast.MakeText(this, message, duration);
            // The offsets are 0, so the toast sits at the edge given by gravity with no margin.
            toast.SetGravity(gravity, 0, 0);
            toast.Show();
        }

		/// <summary>
		/// Initializes the toolbar as the support action bar, with an optional up indicator.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void InitializeToolBar(int toolbarResId, bool displayHomeAsUp = true, int upIndicatorResId = 0) {
            // FindViewById only finds the toolbar after SetContentView has inflated the layout, so
            // call this after the layout is set. SupportActionBar is used below without a null
            // check.
            Android.Support.V7.Widget.Toolbar toolbar = FindViewById<Android.Support.V7.Widget.Toolbar>(toolbarResId);
            SetSupportActionBar(toolbar);
            // 0 means no custom indicator is set, and the theme's default up arrow stays.
            if (upIndicatorResId != 0) {
                SupportActionBar.SetHomeAsUpIndicator(upIndicatorResId);
            }
            SupportActionBar.SetDisplayHomeAsUpEnabled(displayHomeAsUp);
        }

		/// <summary>
		/// Initializes the navigation drawer and menu.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void InitializeNavigationDrawer(int navDrawerResId, int navMenuViewResId) {
            // Either id may be missing from the layout, leaving the field null.
            // OnOptionsItemSelected then finishes the activity on Home instead of opening a
            // drawer.
            NavigationDrawer = FindViewById<DrawerLayout>(navDrawerResId);
            NavigationMenuView = FindViewById<NavigationView>(navMenuViewResId);
        }

		/// <summary>
		/// Handles the home item: opens the navigation drawer if there is one, otherwise finishes the activity.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public override bool OnOptionsItemSelected(IMenuItem item) {
            switch (item.ItemId) {
				// Home opens the drawer from the start edge, which is left in left-to-right
				// layouts and right in right-to-left layouts.
				case Android.Resource.Id.Home:
                    if (NavigationDrawer != null) {
                        NavigationDrawer.OpenDrawer(Android.Support.V4.View.GravityCompat.Start);
                    } else {
                        this.Finish();
                    }
                    break;
            }
            // The result comes from base even for Home, so the item is not reported as consumed by
            // this class.
            return base.OnOptionsItemSelected(item);
        }

        public DrawerLayout NavigationDrawer;

        public NavigationView NavigationMenuView;


        #endregion

	}
}
