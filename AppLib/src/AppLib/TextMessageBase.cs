/*
 * Runs a note composer that sends the typed text either as plain text or as a rendered image card,
 * through a chain of server calls. OnCreate decodes an optional session token from the intent.
 * Init reads the views, resource ids and TempStoragePath, so those must be assigned before it
 * runs; it then wires the editor and builds the theme table. Sending as text confirms in a dialog
 * and then runs SendMsg. Sending as image opens a dialog with an inflated preview, where the
 * theme, alignment and watermark controls re-render the card through LoadPreviewImage and
 * ProduceMsgImageFile; confirming uploads the rendered file through SendMsgImg. The temporary
 * image paths are stamped in Init and deleted in OnStop.
 */
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Text;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using App.Ui.Styles;
using Newtonsoft.Json;
using DortaZa;
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace AppLib {
    public class TextMessageBase : DortaZa.Activity {
        #region Member
        /// <summary>
        /// Values stored with CardStyle.SetSize and read back through Size() in ProduceMsgImageFile
        /// to choose how the card background is drawn: a nine-patch drawable stretched to the
        /// bitmap, a flat fill, or a tiled pattern over a border color.
        /// </summary>
        private const int NOTE_BG_NINEPATCH = 1;
        private const int NOTE_BG_SOLIDCOLOR = 2;
        private const int NOTE_BG_PATTERN = 3;

        private TextMessageEditText mEtMessage;
        private Button mBtnDone;
        private LinearLayout mOuterLayout;
        private TextView mTvChar;
        private Button mBtnSendAsText;
        private Button mBtnSendAsImage;
        private Button mBtnCancel;
        private TextView mTvTotal;
        private TextView mTvFor;
        /// <summary>
        /// Root of the inflated image-dialog content. OnClickSendMsgAsImage sets it, and it is
        /// cleared when that dialog is confirmed or dismissed. Code that touches the dialog's
        /// controls checks it for null first.
        /// </summary>
        private View mThisView;
        private int mPromptViewResId;
        private ProgressBar mProgressBar;
        private int mProgressResId;
        private ImageView mIvPreviewImage;
        private int mIvMsgImageResId;
        private CheckBox mChkWatermark;
        private int mChkWatermarkResId;
        private SeekBar mSbWatermark;
        private int mSbWatermarkResId;
        private LinearLayout mLlWatermark;
        private int mLlWatermarkResId;
        private Spinner mSpinner;
        private int mSpinnerResId;
        private ArrayAdapter mAdapter;
        private int mAdapterDataResId;
        private int mAdapterViewResId;
        private ImageButton mIbLeft;
        private int mLeftBtnResId;
        private ImageButton mIbCenter;
        private int mCenterBtnResId;
        private ImageButton mIbRight;
        private int mRightBtnResId;
        private Color mBtnColor;
        private Color mTipTileBorderColor;
        private int mYellowNoteResId;
        private int mYellowNoteTxtClrId;
        private int mBlueNoteResId;
        private int mBlueNoteTxtClrId;
        private int mGreenNoteResId;
        private int mGreenNoteTxtClrId;
        private int mClassicBoardResId;
        private int mClassicBoardTxtClrId;
        private int mBlackBoardResId;
        private int mGreenBoardResId;
        private int mCorkBoardResId;
        private int mCorkBoardTxtClrId;
        private int mCalmIvoryResId;
        private int mCalmIvoryTxtClrId;
        private int mBrightBlueResId;
        private int mBrightBlueTxtClrId;
        private int mVintageResId;
        private int mVintageTxtClrId;
        private int mAngelPinkResId;
        private int mAngelPinkTxtClrId;
        private int mElegantStripsResId;
        private int mElegantStripsTxtClrId;
        private int mVibrantResId;
        private int mVibrantTxtClrId;
        private int mVividResId;
        private int mVividTxtClrId;
        private int mBrickWallResId;
        private int mBrickWallTxtClrId;
        private int mRedLeatherResId;
        private int mRedLeatherTxtClrId;
        private int mSimpleAlertDlgThemeId;
        private string mTempStoragePath;
        /// <summary>
        /// The confirmation dialog currently open, if any. Each dialog callback resets it to null,
        /// and the preview handlers call Dismiss on it when rendering fails.
        /// </summary>
        private SimpleAlertDialog mDlgSending;
        /// <summary>
        /// UTC stamp set once in Init. Both temp file names and the file name reported to the
        /// server share it, so they match within one activity instance.
        /// </summary>
        private string mTmStamp;
        /// <summary>
        /// Written by ProduceMsgImageFile with JPEG compression at quality 70; this is the file
        /// SendMsgImg uploads.
        /// </summary>
        private string mImgSrcFilePath;
        /// <summary>
        /// Copy recompressed at quality 80 by LoadPreviewImage, which the dialog preview decodes.
        /// </summary>
        private string mImgFilePath;
        /// <summary>
        /// Decides whether the watermark controls in the image dialog are live; when it is false
        /// the checkbox, seek bar and their row are disabled or hidden.
        /// </summary>
        private bool mUseWatermark = false;
        /// <summary>
        /// Checkbox state for the currently open image dialog. It is seeded from mUseWatermark on
        /// open and gates whether the seek bar is enabled.
        /// </summary>
        private bool mSetWatermark = false;
        /// <summary>
        /// Seek bar progress. It is shown when the dialog opens and stored as a preference when an
        /// image send is confirmed with the watermark checked.
        /// </summary>
        private int mWatermarkAlpha = 0;
        /// <summary>
        /// Serves both as the spinner position and as the index into mCustomThemes. It is set to 1
        /// or to the saved theme each time the image dialog opens.
        /// </summary>
        private int mThemeIndex = 0;
        private CardStyle[] mCustomThemes;
        /// <summary>
        /// Holds LEFT, CENTER or RIGHT as set by the alignment buttons; null or any other value
        /// renders with normal alignment.
        /// </summary>
        private string mAlign;
        /// <summary>
        /// Refreshed on each resume and used to size the square preview in the image dialog.
        /// </summary>
        private int mScreenHeight;
        /// <summary>
        /// Stays null unless OnCreate decoded a token whose InstCode and InstKey are both
        /// non-empty. It supplies the group title, the message prefix and the session header
        /// overrides.
        /// </summary>
        private ServerMsgToken mSessionMsgToken;
        #endregion

        #region Property
        /// <summary>
        /// Must be assigned before Init, which subscribes OnTextChanged to it and hands it this
        /// activity through Screen.
        /// </summary>
        public TextMessageEditText EtMessage {
            get {
                return mEtMessage;
            }
            set {
                mEtMessage = value;
            }
        }

        public Button BtnDone {
            get {
                return mBtnDone;
            }
            set {
                mBtnDone = value;
            }
        }

        public LinearLayout OuterLayout {
            get {
                return mOuterLayout;
            }
            set {
                mOuterLayout = value;
            }
        }

        public TextView TvChar {
            get {
                return mTvChar;
            }
            set {
                mTvChar = value;
            }
        }

        /// <summary>
        /// Its Enabled state doubles as the flag OnTextChanged uses to detect crossing the length
        /// limit, so it must change together with BtnSendAsImage.
        /// </summary>
        public Button BtnSendAsText {
            get {
                return mBtnSendAsText;
            }
            set {
                mBtnSendAsText = value;
            }
        }

        public Button BtnSendAsImage {
            get {
                return mBtnSendAsImage;
            }
            set {
                mBtnSendAsImage = value;
            }
        }

        public Button BtnCancel {
            get {
                return mBtnCancel;
            }
            set {
                mBtnCancel = value;
            }
        }

        public TextView TvTotal {
            get {
                return mTvTotal;
            }
            set {
                mTvTotal = value;
            }
        }

        public TextView TvFor {
            get {
                return mTvFor;
            }
            set {
                mTvFor = value;
            }
        }

        /// <summary>
        /// Private handle on the inflated dialog content; a null value means no image dialog is
        /// open.
        /// </summary>
        private View View {
            get {
                return mThisView;
            }
            set {
                mThisView = value;
            }
        }

        /// <summary>
        /// Layout inflated as the body of the send-as-image dialog; the ids below are looked up
        /// inside that inflated view.
        /// </summary>
        public int PromptViewResId {
            get {
                return mPromptViewResId;
            }
            set {
                mPromptViewResId = value;
            }
        }

        private ProgressBar PbProgress {
            get {
                return mProgressBar;
            }
            set {
                mProgressBar = value;
            }
        }

        /// <summary>
        /// Progress bar shown while a preview render is in progress.
        /// </summary>
        public int PbProgressResId {
            get {
                return mProgressResId;
            }
            set {
                mProgressResId = value;
            }
        }

        private ImageView IvPreviewImage {
            get {
                return mIvPreviewImage;
            }
            set {
                mIvPreviewImage = value;
            }
        }

        /// <summary>
        /// Image view that shows the rendered card. Its size is clamped between 100 and 400 pixels
        /// square.
        /// </summary>
        public int PreviewImageResId {
            get {
                return mIvMsgImageResId;
            }
            set {
                mIvMsgImageResId = value;
            }
        }

        private CheckBox ChkWatermark {
            get {
                return mChkWatermark;
            }
            set {
                mChkWatermark = value;
            }
        }

        /// <summary>
        /// The watermark ids are looked up only in the inflated prompt view, not in the activity
        /// layout.
        /// </summary>
        public int ChkWatermarkResId {
            get {
                return mChkWatermarkResId;
            }
            set {
                mChkWatermarkResId = value;
            }
        }

        private SeekBar SbWatermark {
            get {
                return mSbWatermark;
            }
            set {
                mSbWatermark = value;
            }
        }

        public int SbWatermarkResId {
            get {
                return mSbWatermarkResId;
            }
            set {
                mSbWatermarkResId = value;
            }
        }

        private LinearLayout LlWatermark {
            get {
                return mLlWatermark;
            }
            set {
                mLlWatermark = value;
            }
        }

        public int LlWatermarkResId {
            get {
                return mLlWatermarkResId;
            }
            set {
                mLlWatermarkResId = value;
            }
        }

        private Spinner Spinner {
            get {
                return mSpinner;
            }
            set {
                mSpinner = value;
            }
        }

        /// <summary>
        /// Spinner whose selection sets mThemeIndex and re-renders the preview.
        /// </summary>
        public int SpinnerResId {
            get {
                return mSpinnerResId;
            }
            set {
                mSpinnerResId = value;
            }
        }

        private ArrayAdapter Adapter {
            get {
                return mAdapter;
            }
            set {
                mAdapter = value;
            }
        }

        /// <summary>
        /// String array loaded with ArrayAdapter.CreateFromResource into the theme spinner.
        /// </summary>
        public int AdapterDataResId {
            get {
                return mAdapterDataResId;
            }
            set {
                mAdapterDataResId = value;
            }
        }

        /// <summary>
        /// Item layout passed to ArrayAdapter.CreateFromResource for the closed spinner.
        /// </summary>
        public int AdapterViewResId {
            get {
                return mAdapterViewResId;
            }
            set {
                mAdapterViewResId = value;
            }
        }

        private ImageButton IbLeft {
            get {
                return mIbLeft;
            }
            set {
                mIbLeft = value;
            }
        }

        /// <summary>
        /// The three alignment buttons; the selected one is tinted with BtnColor and the others
        /// have their filter cleared.
        /// </summary>
        public int LeftBtnResId {
            get {
                return mLeftBtnResId;
            }
            set {
                mLeftBtnResId = value;
            }
        }

        private ImageButton IbCenter {
            get {
                return mIbCenter;
            }
            set {
                mIbCenter = value;
            }
        }

        public int CenterBtnResId {
            get {
                return mCenterBtnResId;
            }
            set {
                mCenterBtnResId = value;
            }
        }

        private ImageButton IbRight {
            get {
                return mIbRight;
            }
            set {
                mIbRight = value;
            }
        }

        public int RightBtnResId {
            get {
                return mRightBtnResId;
            }
            set {
                mRightBtnResId = value;
            }
        }

        /// <summary>
        /// Tint applied to the alignment button that is currently selected.
        /// </summary>
        public Color BtnColor {
            get {
                return mBtnColor;
            }
            set {
                mBtnColor = value;
            }
        }

        /// <summary>
        /// Solid fill drawn under pattern themes. The tiled pattern is inset 7 pixels on each side,
        /// so this color shows as a frame.
        /// </summary>
        public Color TipTileBorderColor {
            get {
                return mTipTileBorderColor;
            }
            set {
                mTipTileBorderColor = value;
            }
        }

        /// <summary>
        /// Drawable id stored with SetWeight and later passed to Resources.GetDrawable. All theme
        /// ids must be set before Init, because InitThemes reads them there.
        /// </summary>
        public int ThemeYellowNoteResId {
            get {
                return mYellowNoteResId;
            }
            set {
                mYellowNoteResId = value;
            }
        }

        /// <summary>
        /// Passed to Resources.GetColor and stored as the theme's BackgroundColor, which
        /// ProduceMsgImageFile uses as the text paint color.
        /// </summary>
        public int ThemeYellowNoteTxtClrId {
            get {
                return mYellowNoteTxtClrId;
            }
            set {
                mYellowNoteTxtClrId = value;
            }
        }

        public int ThemeBlueNoteResId {
            get {
                return mBlueNoteResId;
            }
            set {
                mBlueNoteResId = value;
            }
        }

        public int ThemeBlueNoteTxtClrId {
            get {
                return mBlueNoteTxtClrId;
            }
            set {
                mBlueNoteTxtClrId = value;
            }
        }

        public int ThemeGreenNoteResId {
            get {
                return mGreenNoteResId;
            }
            set {
                mGreenNoteResId = value;
            }
        }

        public int ThemeGreenNoteTxtClrId {
            get {
                return mGreenNoteTxtClrId;
            }
            set {
                mGreenNoteTxtClrId = value;
            }
        }

        public int ThemeClassicBoardResId {
            get {
                return mClassicBoardResId;
            }
            set {
                mClassicBoardResId = value;
            }
        }

        public int ThemeClassicBoardTxtClrId {
            get {
                return mClassicBoardTxtClrId;
            }
            set {
                mClassicBoardTxtClrId = value;
            }
        }

        /// <summary>
        /// No text color id exists for the black and green boards; InitThemes gives both white
        /// text.
        /// </summary>
        public int ThemeBlackBoardResId {
            get {
                return mBlackBoardResId;
            }
            set {
                mBlackBoardResId = value;
            }
        }

        public int ThemeGreenBoardResId {
            get {
                return mGreenBoardResId;
            }
            set {
                mGreenBoardResId = value;
            }
        }

        public int ThemeCorkBoardResId {
            get {
                return mCorkBoardResId;
            }
            set {
                mCorkBoardResId = value;
            }
        }

        public int ThemeCorkBoardTxtClrId {
            get {
                return mCorkBoardTxtClrId;
            }
            set {
                mCorkBoardTxtClrId = value;
            }
        }

        public int ThemeCalmIvoryResId {
            get {
                return mCalmIvoryResId;
            }
            set {
                mCalmIvoryResId = value;
            }
        }

        public int ThemeCalmIvoryTxtClrId {
            get {
                return mCalmIvoryTxtClrId;
            }
            set {
                mCalmIvoryTxtClrId = value;
            }
        }

        public int ThemeBrightBlueResId {
            get {
                return mBrightBlueResId;
            }
            set {
                mBrightBlueResId = value;
            }
        }

        public int ThemeBrightBlueTxtClrId {
            get {
                return mBrightBlueTxtClrId;
            }
            set {
                mBrightBlueTxtClrId = value;
            }
        }

        public int ThemeVintageResId {
            get {
                return mVintageResId;
            }
            set {
                mVintageResId = value;
            }
        }

        public int ThemeVintageTxtClrId {
            get {
                return mVintageTxtClrId;
            }
            set {
                mVintageTxtClrId = value;
            }
        }

        public int ThemeAngelPinkResId {
            get {
                return mAngelPinkResId;
            }
            set {
                mAngelPinkResId = value;
            }
        }

        public int ThemeAngelPinkTxtClrId {
            get {
                return mAngelPinkTxtClrId;
            }
            set {
                mAngelPinkTxtClrId = value;
            }
        }

        public int ThemeElegantStripsResId {
            get {
                return mElegantStripsResId;
            }
            set {
                mElegantStripsResId = value;
            }
        }

        public int ThemeElegantStripsTxtClrId {
            get {
                return mElegantStripsTxtClrId;
            }
            set {
                mElegantStripsTxtClrId = value;
            }
        }

        public int ThemeVibrantResId {
            get {
                return mVibrantResId;
            }
            set {
                mVibrantResId = value;
            }
        }

        public int ThemeVibrantTxtClrId {
            get {
                return mVibrantTxtClrId;
            }
            set {
                mVibrantTxtClrId = value;
            }
        }

        public int ThemeVividResId {
            get {
                return mVividResId;
            }
            set {
                mVividResId = value;
            }
        }

        public int ThemeVividTxtClrId {
            get {
                return mVividTxtClrId;
            }
            set {
                mVividTxtClrId = value;
            }
        }

        public int ThemeBrickWallResId {
            get {
                return mBrickWallResId;
            }
            set {
                mBrickWallResId = value;
            }
        }

        public int ThemeBrickWallTxtClrId {
            get {
                return mBrickWallTxtClrId;
            }
            set {
                mBrickWallTxtClrId = value;
            }
        }

        public int ThemeRedLeatherResId {
            get {
                return mRedLeatherResId;
            }
            set {
                mRedLeatherResId = value;
            }
        }

        public int ThemeRedLeatherTxtClrId {
            get {
                return mRedLeatherTxtClrId;
            }
            set {
                mRedLeatherTxtClrId = value;
            }
        }

        /// <summary>
        /// Theme passed to every SimpleAlertDialog this activity opens.
        /// </summary>
        public int SimpleAlertDlgThemeId {
            get {
                return mSimpleAlertDlgThemeId;
            }
            set {
                mSimpleAlertDlgThemeId = value;
            }
        }


        /// <summary>
        /// Directory where Init places both temp image files; it must be set before Init runs.
        /// </summary>
        public string TempStoragePath {
            get {
                return mTempStoragePath;
            }
            set {
                mTempStoragePath = value;
            }
        }
        #endregion

        #region Overrode Methods
        /// <summary>
        /// Restores an optional session token from the intent before any UI setup.
        /// </summary>
        protected override void OnCreate(Bundle savedInstanceState) {
            base.OnCreate(savedInstanceState);

            string session_msg_token = Intent.GetStringExtra(StrLib.SESSION_TOKEN);
            // With no token extra, mSessionMsgToken stays null and sending uses the default
            // session header values.
            if (!string.IsNullOrEmpty(session_msg_token)) {
                try {
                    // The extra is decrypted and then parsed as JSON. The token is kept only if
                    // both InstCode and InstKey are present, otherwise it is silently ignored.
                    ServerMsgToken tok = JsonConvert.DeserializeObject<ServerMsgToken>(Utils.DecryptSessionString(session_msg_token));
                    if (!string.IsNullOrEmpty(tok.InstCode) && !string.IsNullOrEmpty(tok.InstKey)) {
                        mSessionMsgToken = tok;
                    }
                } catch (Exception) {
                    // Decryption or parse failure closes the activity after a short toast, instead
                    // of composing without a valid token.
                    ShowToast("Invalid Token!", ToastLength.Short, GravityFlags.Bottom);
                    Finish();
                }
            }
        }

        /// <summary>
        /// One-time wiring, called after the views and resource ids are assigned. Calling it twice
        /// would subscribe every handler twice.
        /// </summary>
        public void Init() {
            // SetFinishOnTouchOutside needs Honeycomb or later; on older devices the call is
            // skipped.
            if(Build.VERSION.SdkInt >= BuildVersionCodes.Honeycomb)
                SetFinishOnTouchOutside(false);

            // Must run before any image dialog opens, because OnClickSendMsgAsImage and
            // LoadPreviewImage index mCustomThemes.
            InitThemes();

            // The format gives 15 digits: two each for year through second and three for
            // milliseconds. It keeps the temp names of separate sessions apart.
            mTmStamp = DateTime.UtcNow.ToString("yyMMddHHmmssfff");
            mImgSrcFilePath = System.IO.Path.Combine(TempStoragePath, mTmStamp + "_ImgSrcTmp.png");
            mImgFilePath = System.IO.Path.Combine(TempStoragePath, mTmStamp + "_ImgTmp.jpg");

            // The counter starts at 0; OnTextChanged keeps it in step with the text length
            // afterwards.
            TvChar.Text = "0";
            // The group title is shown only when the token provides one; otherwise the label is
            // removed from the layout.
            if(mSessionMsgToken != null && !string.IsNullOrEmpty(mSessionMsgToken.MsgGrpTitle)) {
                TvFor.Text = mSessionMsgToken.MsgGrpTitle;
            } else {
                TvFor.Visibility = ViewStates.Gone;
            }

            // Gives the editor a reference back to this activity.
            EtMessage.Screen = this;
            EtMessage.TextChanged += OnTextChanged;
            // Done stays hidden until OnKeypadUp shows it.
            BtnDone.Visibility = ViewStates.Gone;
            BtnDone.Click += OnClickBtnDone;

            // Invisible rather than Gone, so the button keeps its space in the layout.
            BtnCancel.Visibility = ViewStates.Invisible;
            BtnSendAsText.Click += OnClickSendMsgAsText;
            BtnSendAsImage.Click += OnClickSendMsgAsImage;
        }

        /// <summary>
        /// The height is re-read on each resume, so the preview size follows the current display.
        /// </summary>
        protected override void OnResume() {
            base.OnResume();
            mScreenHeight = WindowManager.DefaultDisplay.Height;
        }

        /// <summary>
        /// Re-enables the dialog controls after a render. The seek bar follows mSetWatermark, so it
        /// stays off when the watermark box is unchecked. Nothing happens once the dialog view is
        /// cleared.
        /// </summary>
        private void EnableView() {
            if(View != null) {
                Spinner.Enabled = true;
                IbLeft.Enabled = true;
                IbCenter.Enabled = true;
                IbRight.Enabled = true;
                if(mUseWatermark) {
                    ChkWatermark.Enabled = true;
                    SbWatermark.Enabled = mSetWatermark;
                }
            }
        }

        /// <summary>
        /// Locks the dialog controls while a render runs, so a second theme or alignment change
        /// cannot start over it.
        /// </summary>
        private void DisableView() {
            if(View != null) {
                Spinner.Enabled = false;
                IbLeft.Enabled = false;
                IbCenter.Enabled = false;
                IbRight.Enabled = false;
                if(mUseWatermark) {
                    ChkWatermark.Enabled = false;
                    SbWatermark.Enabled = false;
                }
            }
        }

        /// <summary>
        /// Asks before discarding non-blank text; blank or whitespace-only text leaves at once.
        /// </summary>
        public override void OnBackPressed() {
            if(EtMessage.Text.Trim().Length > 0) {
                mDlgSending = new SimpleAlertDialog(this, SimpleAlertDlgThemeId,
                                                    string.Empty, "Are you sure to discard the note?", null);
                // The base back action runs only from the Discard button; Cancel leaves the
                // activity open with its text.
                mDlgSending.SetPositiveButton("Discard", (s, e) => { base.OnBackPressed(); });
                mDlgSending.SetNegativeButton("Cancel", (s, e) => { });
                mDlgSending.Display(false, null);
            } else {
                base.OnBackPressed();
            }
        }

        /// <summary>
        /// Public hooks that show or hide the Done button as the keyboard appears or goes away.
        /// </summary>
        public void OnKeypadUp() {
            BtnDone.Visibility = ViewStates.Visible;
        }

        public void OnKeypadDown() {
            // Moving focus to the outer layout takes it off the editor before Done is hidden.
            OuterLayout.RequestFocus();
            BtnDone.Visibility = ViewStates.Gone;
        }

        /// <summary>
        /// Removes both temp image files each time the activity stops, so a later preview or send
        /// must render them again.
        /// </summary>
        protected override void OnStop() {
            base.OnStop();

            if (!string.IsNullOrEmpty(mImgSrcFilePath) && File.Exists(mImgSrcFilePath)) {
                File.Delete(mImgSrcFilePath);
            }

            if (!string.IsNullOrEmpty(mImgFilePath) && File.Exists(mImgFilePath)) {
                File.Delete(mImgFilePath);
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Order matters. mThemeIndex is both the spinner position and the index into this array,
        /// so entries must stay in the same order as the spinner's data array (AdapterDataResId).
        /// Titles are also persisted as the saved theme preference, so renaming one drops users'
        /// saved choice.
        /// </summary>
        private void InitThemes() {
            // Seventeen entries, indexes 0 to 16; the spinner data array needs an item for each
            // one.
            mCustomThemes = new CardStyle[17];

            // Plain is the only solid-color theme: ProduceMsgImageFile fills the card with its
            // white BorderColor and draws gray text with a 15 pixel inset.
            mCustomThemes[0] = new CardStyle();
            mCustomThemes[0].SetSize(NOTE_BG_SOLIDCOLOR);
            mCustomThemes[0].SetTitle("Plain");
            mCustomThemes[0].SetBackgroundColor(Color.Gray);
            mCustomThemes[0].SetBorderColor(Color.White);
            mCustomThemes[0].SetLeft(15);
            mCustomThemes[0].SetTop(15);
            mCustomThemes[0].SetRight(15);
            mCustomThemes[0].SetBottom(15);

            mCustomThemes[1] = new CardStyle();
            mCustomThemes[1].SetTitle("Yellow Note");
            // No SetSize call here, so Size() keeps whatever CardStyle defaults to, and the
            // background choice in ProduceMsgImageFile follows that value.
            mCustomThemes[1].SetWeight(ThemeYellowNoteResId);
            mCustomThemes[1].SetBackgroundColor(Resources.GetColor(ThemeYellowNoteTxtClrId));
            mCustomThemes[1].SetLeft(40);
            mCustomThemes[1].SetTop(40);
            mCustomThemes[1].SetRight(40);
            mCustomThemes[1].SetBottom(40);

            mCustomThemes[2] = new CardStyle();
            mCustomThemes[2].SetTitle("Blue Note");
            mCustomThemes[2].SetWeight(ThemeBlueNoteResId);
            mCustomThemes[2].SetBackgroundColor(Resources.GetColor(ThemeBlueNoteTxtClrId));
            mCustomThemes[2].SetLeft(40);
            mCustomThemes[2].SetTop(40);
            mCustomThemes[2].SetRight(40);
            mCustomThemes[2].SetBottom(40);

            mCustomThemes[3] = new CardStyle();
            mCustomThemes[3].SetTitle("Green Note");
            mCustomThemes[3].SetWeight(ThemeGreenNoteResId);
            mCustomThemes[3].SetBackgroundColor(Resources.GetColor(ThemeGreenNoteTxtClrId));
            mCustomThemes[3].SetLeft(40);
            mCustomThemes[3].SetTop(40);
            mCustomThemes[3].SetRight(40);
            mCustomThemes[3].SetBottom(40);

            mCustomThemes[4] = new CardStyle();
            mCustomThemes[4].SetTitle("Classic Board");
            mCustomThemes[4].SetWeight(ThemeClassicBoardResId);
            mCustomThemes[4].SetBackgroundColor(Resources.GetColor(ThemeClassicBoardTxtClrId));
            mCustomThemes[4].SetLeft(40);
            mCustomThemes[4].SetTop(40);
            mCustomThemes[4].SetRight(40);
            mCustomThemes[4].SetBottom(40);

            mCustomThemes[5] = new CardStyle();
            mCustomThemes[5].SetTitle("Black Board");
            mCustomThemes[5].SetWeight(ThemeBlackBoardResId);
            // The text color for this theme is a literal white instead of a resource color.
            mCustomThemes[5].SetBackgroundColor(Color.White);
            mCustomThemes[5].SetLeft(40);
            mCustomThemes[5].SetTop(40);
            mCustomThemes[5].SetRight(40);
            mCustomThemes[5].SetBottom(40);

            mCustomThemes[6] = new CardStyle();
            mCustomThemes[6].SetTitle("Green Board");
            mCustomThemes[6].SetWeight(ThemeGreenBoardResId);
            mCustomThemes[6].SetBackgroundColor(Color.White);
            mCustomThemes[6].SetLeft(40);
            mCustomThemes[6].SetTop(40);
            mCustomThemes[6].SetRight(40);
            mCustomThemes[6].SetBottom(40);

            mCustomThemes[7] = new CardStyle();
            mCustomThemes[7].SetTitle("Cork Board");
            // Pattern themes tile this drawable over TipTileBorderColor instead of stretching it.
            mCustomThemes[7].SetSize(NOTE_BG_PATTERN);
            mCustomThemes[7].SetWeight(ThemeCorkBoardResId);
            mCustomThemes[7].SetBackgroundColor(Resources.GetColor(ThemeCorkBoardTxtClrId));
            mCustomThemes[7].SetLeft(40);
            mCustomThemes[7].SetTop(40);
            mCustomThemes[7].SetRight(40);
            mCustomThemes[7].SetBottom(40);

            mCustomThemes[8] = new CardStyle();
            mCustomThemes[8].SetTitle("Calm Ivory");
            mCustomThemes[8].SetWeight(ThemeCalmIvoryResId);
            mCustomThemes[8].SetBackgroundColor(Resources.GetColor(ThemeCalmIvoryTxtClrId));
            mCustomThemes[8].SetLeft(40);
            mCustomThemes[8].SetTop(40);
            mCustomThemes[8].SetRight(40);
            mCustomThemes[8].SetBottom(40);

            mCustomThemes[9] = new CardStyle();
            mCustomThemes[9].SetTitle("Bright Blue");
            mCustomThemes[9].SetWeight(ThemeBrightBlueResId);
            mCustomThemes[9].SetBackgroundColor(Resources.GetColor(ThemeBrightBlueTxtClrId));
            // Insets differ per theme: 45 here, 50 for Vintage, 35 for Elegant Strips and 40
            // elsewhere. They set where the text is drawn from the card's top-left corner.
            mCustomThemes[9].SetLeft(45);
            mCustomThemes[9].SetTop(45);
            mCustomThemes[9].SetRight(45);
            mCustomThemes[9].SetBottom(45);

            mCustomThemes[10] = new CardStyle();
            mCustomThemes[10].SetTitle("Vintage");
            mCustomThemes[10].SetWeight(ThemeVintageResId);
            mCustomThemes[10].SetBackgroundColor(Resources.GetColor(ThemeVintageTxtClrId));
            mCustomThemes[10].SetLeft(50);
            mCustomThemes[10].SetTop(50);
            mCustomThemes[10].SetRight(50);
            mCustomThemes[10].SetBottom(50);

            mCustomThemes[11] = new CardStyle();
            mCustomThemes[11].SetTitle("Angel Pink");
            mCustomThemes[11].SetWeight(ThemeAngelPinkResId);
            mCustomThemes[11].SetBackgroundColor(Resources.GetColor(ThemeAngelPinkTxtClrId));
            mCustomThemes[11].SetLeft(40);
            mCustomThemes[11].SetTop(40);
            mCustomThemes[11].SetRight(40);
            mCustomThemes[11].SetBottom(40);

            mCustomThemes[12] = new CardStyle();
            mCustomThemes[12].SetTitle("Elegant Strips");
            mCustomThemes[12].SetWeight(ThemeElegantStripsResId);
            mCustomThemes[12].SetBackgroundColor(Resources.GetColor(ThemeElegantStripsTxtClrId));
            mCustomThemes[12].SetLeft(35);
            mCustomThemes[12].SetTop(35);
            mCustomThemes[12].SetRight(35);
            mCustomThemes[12].SetBottom(35);

            mCustomThemes[13] = new CardStyle();
            mCustomThemes[13].SetTitle("Vibrant");
            mCustomThemes[13].SetWeight(ThemeVibrantResId);
            mCustomThemes[13].SetBackgroundColor(Resources.GetColor(ThemeVibrantTxtClrId));
            mCustomThemes[13].SetLeft(40);
            mCustomThemes[13].SetTop(40);
            mCustomThemes[13].SetRight(40);
            mCustomThemes[13].SetBottom(40);

            mCustomThemes[14] = new CardStyle();
            mCustomThemes[14].SetTitle("Vivid");
            mCustomThemes[14].SetWeight(ThemeVividResId);
            mCustomThemes[14].SetBackgroundColor(Resources.GetColor(ThemeVividTxtClrId));
            mCustomThemes[14].SetLeft(40);
            mCustomThemes[14].SetTop(40);
            mCustomThemes[14].SetRight(40);
            mCustomThemes[14].SetBottom(40);

            mCustomThemes[15] = new CardStyle();
            mCustomThemes[15].SetTitle("Brick Wall");
            mCustomThemes[15].SetSize(NOTE_BG_PATTERN);
            mCustomThemes[15].SetWeight(ThemeBrickWallResId);
            mCustomThemes[15].SetBackgroundColor(Resources.GetColor(ThemeBrickWallTxtClrId));
            mCustomThemes[15].SetLeft(40);
            mCustomThemes[15].SetTop(40);
            mCustomThemes[15].SetRight(40);
            mCustomThemes[15].SetBottom(40);

            mCustomThemes[16] = new CardStyle();
            mCustomThemes[16].SetTitle("Red Leather");
            mCustomThemes[16].SetSize(NOTE_BG_PATTERN);
            mCustomThemes[16].SetWeight(ThemeRedLeatherResId);
            mCustomThemes[16].SetBackgroundColor(Resources.GetColor(ThemeRedLeatherTxtClrId));
            mCustomThemes[16].SetLeft(40);
            mCustomThemes[16].SetTop(40);
            mCustomThemes[16].SetRight(40);
            mCustomThemes[16].SetBottom(40);
        }

        /// <summary>
        /// Dismiss callback of the image dialog and the handler of its Cancel button. Clearing View
        /// turns any render still running into a no-op for the dialog's controls.
        /// </summary>
        private void mDlg_OnDialogDismissed() {
            mDlgSending = null;
            View = null;
        }

        /// <summary>
        /// Renders the current text with the chosen theme into mImgSrcFilePath, recompresses it
        /// into mImgFilePath, and shows that copy in the dialog. It returns false only when the
        /// first render fails.
        /// </summary>
        private async Task<bool> LoadPreviewImage() {
            PbProgress.Visibility = ViewStates.Visible;
            PbProgress.BringToFront();
            DisableView();

            // The prefix wrapping matches SendMsg. For example, prefix "X" and text "hi" give
            // "X(hi)".
            string msg = EtMessage.Text;
            if((mSessionMsgToken != null) && !string.IsNullOrEmpty(mSessionMsgToken.MsgPrefix))
                msg = string.Concat(mSessionMsgToken.MsgPrefix, "(", msg, ")");

            // If mThemeIndex points outside mCustomThemes, this line throws; spinner positions
            // stay within the array only when the spinner data matches it.
            if(ProduceMsgImageFile(mImgSrcFilePath, msg, mSetWatermark, mCustomThemes[mThemeIndex])) {
                // A null decode skips the recompression, so mImgFilePath may keep an older render
                // or not exist.
                Bitmap outImage = await Imaging.DecodeBitmapAsync(mImgSrcFilePath);
                if(outImage != null) {
                    Imaging.CompressBitmapToFileEx(outImage, mImgFilePath, Bitmap.CompressFormat.Jpeg, 80);
                }
                // The source bitmap is released as soon as the recompressed copy is written.
                outImage?.Recycle();
                outImage?.Dispose();

                // The dialog may have closed during the awaits above; in that case its views are
                // left alone.
                if(View != null) {
                    Bitmap preview = await BitmapFactory.DecodeFileAsync(mImgFilePath);
                    IvPreviewImage.SetImageBitmap(preview);
                    IvPreviewImage.Visibility = ViewStates.Visible;
                    PbProgress.Visibility = ViewStates.Invisible;
                }

                // EnableView runs on both outcomes, so the controls never stay locked after a
                // render.
                EnableView();

                return true;
            } else {
                // On failure the caller dismisses the dialog, so the user has to open it again.
                Toast.MakeText(this, "Fail to produce send image. Please try again.", ToastLength.Short).Show();
                EnableView();

                return false;
            }
        }

        /// <summary>
        /// Sends the text in two calls: InitPublicMsg obtains a session key, then SendPublicMsg
        /// posts the encrypted header and the Base64 text. It returns true only when both calls
        /// answer HTTP 200.
        /// </summary>
        private async Task<bool> SendMsg() {
            ApplicationState appState;
            ProgressIndicator pi;
            InitPublicMsg initMsgService;
            SendPublicMsg sendMsgService;

            // Reads the shared API address, version and install code from the application object;
            // the activity must run under that application type.
            DortaZa.Application app = (DortaZa.Application)this.Application;
            appState = app.MainAppState;

            // A single progress indicator is used for both calls and cancelled on every exit path.
            pi = new ProgressIndicator(this, 1, false, false, true, null);

            pi.Show("Update session...");
            initMsgService = new InitPublicMsg(appState.ApiUrl,
                                               appState.AppInternalVersion,
                                               appState.InstCode);

            await initMsgService.ExecuteAsync(appState.WebRequestSyncService.WebReq, true, 45);
            if(initMsgService.ResultCode == TuneConstants.HTTP_CODE_200) {
                pi.ResetMessage("Sending...");
                sendMsgService = new SendPublicMsg(appState.ApiUrl,
                                                   appState.AppInternalVersion,
                                                   appState.InstCode);
                // Default header values; the token below overrides InstKey and InstCode when they
                // are non-empty, and MsgGrpId when it is not zero.
                MessageSession msgSession = new MessageSession() {
                    AppPlatform = 1,
                    SessionKey = initMsgService.Out.sessionkey,
                    MsgGrpId = 0,
                    InstKey = "",
                    InstCode = ""
                };
                if(mSessionMsgToken != null) {
                    if (!string.IsNullOrEmpty(mSessionMsgToken.InstKey)) {
                        msgSession.InstKey = mSessionMsgToken.InstKey;
                    }
                    if (!string.IsNullOrEmpty(mSessionMsgToken.InstCode)) {
                        msgSession.InstCode = mSessionMsgToken.InstCode;
                    }
                    if (mSessionMsgToken.MsgGrpId != 0) {
                        msgSession.MsgGrpId = mSessionMsgToken.MsgGrpId;
                    }
                }
                // The header is serialized to JSON and encrypted, the same pair of steps OnCreate
                // reverses for the incoming token.
                sendMsgService.In.msgHeader = Utils.EncryptSessionString(JsonConvert.SerializeObject(msgSession));
                sendMsgService.In.msgType = "TEXT";
                string msg = EtMessage.Text;
                if ((mSessionMsgToken != null) && !string.IsNullOrEmpty(mSessionMsgToken.MsgPrefix))
                    msg = string.Concat(mSessionMsgToken.MsgPrefix, "(", msg, ")");
                // The text is encoded as UTF-8 and then Base64, so any character survives the
                // request.
                sendMsgService.In.msgTextB64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(msg));

                await sendMsgService.ExecuteAsync(appState.WebRequestSyncService.WebReq, true, 45);
                // Cancelled before the result check, so neither branch below has to close it.
                pi.Cancel();
                if(sendMsgService.ResultCode == TuneConstants.HTTP_CODE_200) {
                    // On success the toast is raised on the application context, so it stays
                    // visible after Finish closes the activity.
                    Toast.MakeText(this.Application, "Message to a forum is not supported!", ToastLength.Short).Show();
                    this.Finish();
                    return true;
                } else {
                    // The failing HTTP result code is shown in a long toast, and the text stays
                    // for a retry.
                    Toast.MakeText(this, $"Sending failed! err:{sendMsgService.ResultCode}", ToastLength.Long).Show();
                    return false;
                }
            } else {
                // The session call failed, so the send call is never made.
                pi.Cancel();
                Toast.MakeText(this, $"Sending failed! err:{initMsgService.ResultCode}", ToastLength.Long).Show();
                return false;
            }
        }

        /// <summary>
        /// Uploads the rendered image in three calls: CreateMsgResource stores the Base64 bytes and
        /// returns a resource name, InitPublicMsg gets a session key, and SendPublicMsg posts a
        /// BLOB message that points at that resource. It returns true only if all three calls
        /// succeed.
        /// </summary>
        private async Task<bool> SendMsgImg(string imgFileName, string imgFilePath) {
            ApplicationState appState;
            ProgressIndicator pi;
            CreateMsgResource createRes;
            InitPublicMsg initMsgService;
            SendPublicMsg sendMsgService;

            // FileInfo.Length throws if the file is missing, for example after OnStop has deleted
            // it.
            FileInfo fi = new FileInfo(imgFilePath);
            // The limit is 5120 × 1024 = 5,242,880 bytes; larger files are refused before any
            // network call.
            if(fi.Length <= 5120L * 1024L) {
                DortaZa.Application app = (DortaZa.Application)this.Application;
                appState = app.MainAppState;
                pi = new ProgressIndicator(this, 1, false, false, true, null);
                pi.Show("Please wait...");
                createRes = new CreateMsgResource(appState.ApiUrl,
                                                  appState.AppInternalVersion,
                                                  appState.InstCode);
                // The whole file is read into memory and Base64-encoded, which grows the upload by
                // about a third.
                createRes.In.b64Data = Convert.ToBase64String(File.ReadAllBytes(imgFilePath));
                await createRes.ExecuteAsync(appState.WebRequestSyncService.WebReq, true, 45);
                if(createRes.ResultCode == TuneConstants.HTTP_CODE_200) {
                    // A 200 reply without a resource name counts as a failure and shows the same
                    // result code.
                    if (!string.IsNullOrEmpty(createRes.Out.postresname)) {
                        pi.ResetMessage("Update session...");
                        initMsgService = new InitPublicMsg(appState.ApiUrl,
                                                           appState.AppInternalVersion,
                                                           appState.InstCode);
                        await initMsgService.ExecuteAsync(appState.WebRequestSyncService.WebReq, true, 45);
                        if(initMsgService.ResultCode == TuneConstants.HTTP_CODE_200) {
                            pi.ResetMessage("Sending...");
                            sendMsgService = new SendPublicMsg(appState.ApiUrl,
                                                               appState.AppInternalVersion,
                                                               appState.InstCode);
                            MessageSession msgSession = new MessageSession(){
                               AppPlatform = 1,
                               SessionKey = initMsgService.Out.sessionkey,
                               MsgGrpId = 0,
                               InstKey = "",
                               InstCode = ""
                            };
                            if(mSessionMsgToken != null) {
                                if(!string.IsNullOrEmpty(mSessionMsgToken.InstKey)) {
                                    msgSession.InstKey = mSessionMsgToken.InstKey;
                                }
                                if(!string.IsNullOrEmpty(mSessionMsgToken.InstCode)) {
                                    msgSession.InstCode = mSessionMsgToken.InstCode;
                                }
                                if(mSessionMsgToken.MsgGrpId != 0) {
                                    msgSession.MsgGrpId = mSessionMsgToken.MsgGrpId;
                                }
                            }
                            sendMsgService.In.msgHeader = Utils.EncryptSessionString(JsonConvert.SerializeObject(msgSession));
                            sendMsgService.In.msgType = "BLOB";
                            // Links the message to the uploaded resource; the name and size below
                            // are what the server stores alongside it.
                            sendMsgService.In.msgResId = createRes.Out.postresname;
                            sendMsgService.In.msgResName = imgFileName;
                            // The size is sent as text produced by Utils.GetFileSizeInWord from
                            // the byte count.
                            sendMsgService.In.msgResSize = Utils.GetFileSizeInWord(fi.Length);
                            // Image messages carry an empty text field.
                            sendMsgService.In.msgTextB64 = "";

                            await sendMsgService.ExecuteAsync(appState.WebRequestSyncService.WebReq, true, 45);
                            pi.Cancel();
                            if(sendMsgService.ResultCode == TuneConstants.HTTP_CODE_200) {
                                // Both temp files are removed only after a successful send; on
                                // failure they stay for a retry until OnStop.
                                if (File.Exists(imgFilePath)) {
                                    File.Delete(imgFilePath);
                                }
                                if (File.Exists(mImgFilePath)) {
                                    File.Delete(mImgFilePath);
                                }
                                // The toast goes on the application context so it outlives Finish.
                                Toast.MakeText(this.Application, "Message to a forum is not supported!", ToastLength.Short).Show();
                                this.Finish();
                                return true;
                            } else {
                                // No return here; all failure branches fall through to the final
                                // return false, with the indicator already cancelled.
                                Toast.MakeText(this, $"Sending failed! err:{sendMsgService.ResultCode}", ToastLength.Long).Show();
                            }
                        } else {
                            pi.Cancel();
                            Toast.MakeText(this, $"Sending failed! err:{initMsgService.ResultCode}", ToastLength.Long).Show();
                        }
                    } else {
                        pi.Cancel();
                        Toast.MakeText(this, $"Sending failed! err:{createRes.ResultCode}", ToastLength.Long).Show();
                    }
                } else {
                    pi.Cancel();
                    Toast.MakeText(this, $"Sending failed! err:{createRes.ResultCode}", ToastLength.Long).Show();
                }
            } else {
                // The oversize check runs before the progress indicator is created, so there is
                // nothing to cancel.
                Toast.MakeText(this, "Image is too large.", ToastLength.Long).Show();
            }

            // Reached by every failure path above.
            return false;
        }

        /// <summary>
        /// Draws the caption onto a themed bitmap and writes it as JPEG at quality 70. The bitmap
        /// width and font size step with the text length and line count. It returns the result of
        /// the compression call, or false if the bitmap could not be created.
        /// </summary>
        private bool ProduceMsgImageFile(string imgFilePath, string caption, bool useWatermark, CardStyle pTheme) {
            int len = caption.Length;
            // Counts newlines by length difference. For example, "a\nb\nc" has length 5 and "abc"
            // has length 3, giving 2.
            int newlineCounter = caption.Length - caption.Replace("\n", string.Empty).Length;
            // Width starts at 400 pixels with a 40 pixel font. Each threshold that is crossed adds
            // 100 pixels and removes 4 from the font, up to 800 and 24.
            int imgW = 400;
            int fontSize = 40; // px font size
            // Each test passes on length or on line count. For example, 250 characters with 3
            // newlines pass the first two tests, giving a width of 600 and a font size of 32.
            if(len > 100 || newlineCounter > 5) {
                imgW += 100;
                fontSize -= 4;
            }
            if(len > 200 || newlineCounter > 10) {
                imgW += 100;
                fontSize -= 4;
            }
            if(len > 300 || newlineCounter > 15) {
                imgW += 100;
                fontSize -= 4;
            }
            if(len > 400 || newlineCounter > 20) {
                imgW += 100;
                fontSize -= 4;
            }

            bool result = false;
            using (var paint = new TextPaint()) {
                // The theme's BackgroundColor serves as the text color; InitThemes fills it from
                // the text color resources.
                paint.Color = pTheme.BackgroundColor();
                paint.TextSize = fontSize; //IN PIXELS
                paint.TextAlign = Paint.Align.Left;
                paint.AntiAlias = true;
                Android.Text.Layout.Alignment txtAlign;
                // CENTER centers the text and RIGHT uses the opposite edge; every other value,
                // null included, falls to normal alignment.
                if (mAlign == "CENTER") {
                    txtAlign = Android.Text.Layout.Alignment.AlignCenter;
                } else if (mAlign == "RIGHT") {
                    txtAlign = Android.Text.Layout.Alignment.AlignOpposite;
                } else {
                    txtAlign = Android.Text.Layout.Alignment.AlignNormal;
                }
                // Text wraps within the bitmap width minus the theme's horizontal inset, with line
                // spacing multiplier 1, 5 extra pixels per line, and font padding included.
                using (StaticLayout textLayout = new StaticLayout(caption, paint, imgW - pTheme.HorizontalInset(), txtAlign, 1, 5, true)) {

                    // calculate the height required
                    int imgH = textLayout.Height + pTheme.VerticalInset();

                    // create destination bitmap for prerender
                    using (Bitmap prerenderDst = Bitmap.CreateBitmap(imgW, imgH, Bitmap.Config.Argb8888)) {
                        // The background choice runs only when the bitmap exists; otherwise result
                        // stays false.
                        if (prerenderDst != null) {
                            using (Canvas canvas = new Canvas(prerenderDst)) {
                                // A fixed density of 160 keeps the drawables' scaling independent
                                // of the device screen.
                                canvas.Density = 160;

                                // A Size() value that matches none of the three constants draws no
                                // background; only the text is drawn.
                                if (pTheme.Size() == NOTE_BG_SOLIDCOLOR) {
                                    canvas.DrawColor(pTheme.BorderColor());

                                } else if (pTheme.Size() == NOTE_BG_NINEPATCH) {
                                    // draw nine-patched ImageView background as bitmap
                                    using (NinePatchDrawable bg = (NinePatchDrawable)Resources.GetDrawable(pTheme.Weight())) {
                                        // The nine-patch stretches over the whole bitmap, so its
                                        // content area follows the text height.
                                        bg.SetBounds(0, 0, imgW, imgH);
                                        bg.Draw(canvas);
                                    }
                                } else if (pTheme.Size() == NOTE_BG_PATTERN) {
                                    // color-base
                                    canvas.DrawColor(TipTileBorderColor);
                                    // pattern
                                    using (BitmapDrawable pattern = (BitmapDrawable)Resources.GetDrawable(pTheme.Weight())) {
                                        // The pattern stops 7 pixels short of every edge, which
                                        // leaves the TipTileBorderColor fill showing as a frame.
                                        pattern.SetBounds(7, 7, imgW - 7, imgH - 7);
                                        pattern.SetTileModeXY(Shader.TileMode.Repeat, Shader.TileMode.Repeat);
                                        pattern.Draw(canvas);
                                    }
                                }

                                // draw text layout to bitmap
                                canvas.Translate(pTheme.Left(), pTheme.Top());
                                textLayout.Draw(canvas);

                                // The canvas was shifted by the theme's left and top insets before
                                // the text was drawn, so the text starts inside the border.
                                result = Imaging.CompressBitmapToFileEx(prerenderDst, imgFilePath, Bitmap.CompressFormat.Jpeg, 70);
                            }
                        }
                    }
                }
            }

            return result;
        }

        #endregion

        #region Events
        /// <summary>
        /// Mirrors the text length into the counter and locks both send buttons while the text is
        /// longer than 5000 characters.
        /// </summary>
        private void OnTextChanged(object s, Android.Text.TextChangedEventArgs e) {
            TvChar.Text = EtMessage.Text.Length.ToString();
            if (EtMessage.Text.Length > 5000) {
                // Colors and buttons change only when the limit is crossed: a length of 5001 turns
                // them red and disabled once, and 5000 or less restores gray and enabled.
                if (BtnSendAsText.Enabled) {
                    TvChar.SetTextColor(Android.Graphics.Color.Red);
                    TvTotal.SetTextColor(Android.Graphics.Color.Red);
                    BtnSendAsText.Enabled = false;
                    BtnSendAsImage.Enabled = false;
                }
            } else {
                if (!BtnSendAsText.Enabled) {
                    TvChar.SetTextColor(Android.Graphics.Color.Gray);
                    TvTotal.SetTextColor(Android.Graphics.Color.Gray);
                    BtnSendAsText.Enabled = true;
                    BtnSendAsImage.Enabled = true;
                }
            }
        }

        /// <summary>
        /// Hides the soft keyboard and takes focus off the editor, the same end state that
        /// OnKeypadDown sets.
        /// </summary>
        private void OnClickBtnDone(object s, EventArgs e) {
            InputMethodManager imm = (InputMethodManager)GetSystemService(Context.InputMethodService);
            imm.HideSoftInputFromWindow(EtMessage.WindowToken, 0);
            OuterLayout.RequestFocus();
            BtnDone.Visibility = ViewStates.Gone;
        }

        /// <summary>
        /// Blank or whitespace-only text does nothing; otherwise the keyboard is hidden before the
        /// confirmation dialog opens.
        /// </summary>
        private void OnClickSendMsgAsText(object s, EventArgs e) {
            if (string.IsNullOrEmpty(EtMessage.Text.Trim())) {
                return;
            }
            else {
                InputMethodManager imm = (InputMethodManager)GetSystemService(Context.InputMethodService);
                imm.HideSoftInputFromWindow(EtMessage.WindowToken, 0);
            }

            // This dialog has no dismiss callback, since it holds no inflated view that needs
            // clearing.
            mDlgSending = new SimpleAlertDialog(this, SimpleAlertDlgThemeId,
                                                    string.Empty, "Are you sure to send the note?", null);
            mDlgSending.SetPositiveButton("Send", OnResultConfirmMsgToSend);
            mDlgSending.SetNegativeButton("Cancel", OnResultCancel);
            mDlgSending.Display(true, null);
        }

        /// <summary>
        /// Builds the image dialog: it inflates the prompt view, sizes the preview, sets up the
        /// watermark controls, loads the theme spinner with the saved choice, tints the left
        /// alignment button, and then displays the dialog with that view.
        /// </summary>
        private void OnClickSendMsgAsImage(object s, EventArgs e) {
            if (string.IsNullOrEmpty(EtMessage.Text.Trim())) {
                return;
            }
            else {
                InputMethodManager imm = (InputMethodManager)GetSystemService(Context.InputMethodService);
                imm.HideSoftInputFromWindow(EtMessage.WindowToken, 0);
            }

            // The dismiss callback clears mDlgSending and View, so renders that finish after the
            // dialog closes leave it alone.
            mDlgSending = new SimpleAlertDialog(this, SimpleAlertDlgThemeId,
                                                    string.Empty, "Are you sure to send the note?",
                                                    mDlg_OnDialogDismissed);
            mDlgSending.SetPositiveButton("Send", OnResultConfirmMsgWithImageToSend);
            mDlgSending.SetNegativeButton("Cancel", OnResultCancelImage);

            LayoutInflater inflater = LayoutInflater.From(this);
            // A fresh view is inflated each time the dialog opens, so handlers attached below
            // belong to that instance only.
            this.View = inflater.Inflate(PromptViewResId, null);
            this.PbProgress = View.FindViewById<ProgressBar>(PbProgressResId);
            PbProgress.Visibility = ViewStates.Visible;
            this.IvPreviewImage = View.FindViewById<ImageView>(PreviewImageResId);
            IvPreviewImage.Visibility = ViewStates.Invisible;
            // The preview is 30 percent of the screen height, clamped to 100–400 pixels. For
            // example, 800 gives 240, 300 gives 90 which becomes 100, and 2000 gives 600 which
            // becomes 400.
            int previewSize = 30 * mScreenHeight / 100;
            if (previewSize < 100) {
                previewSize = 100;
            }
            if (previewSize > 400) {
                previewSize = 400;
            }
            IvPreviewImage.LayoutParameters = new FrameLayout.LayoutParams(previewSize, previewSize);

            // The checkbox state for this dialog starts from mUseWatermark, and the saved seek bar
            // value is shown.
            this.ChkWatermark = View.FindViewById<CheckBox>(ChkWatermarkResId);
            ChkWatermark.Checked = mUseWatermark;
            mSetWatermark = mUseWatermark;
            ChkWatermark.Enabled = mUseWatermark;
            this.SbWatermark = View.FindViewById<SeekBar>(SbWatermarkResId);
            SbWatermark.Progress = mWatermarkAlpha;
            // Handlers are attached only when the watermark feature is live; otherwise the
            // controls are made inert and their row is hidden.
            if (ChkWatermark.Enabled) {
                ChkWatermark.CheckedChange += OnChangeWatermarkCbxChanged;
                SbWatermark.StopTrackingTouch += OnStopTrackingTouchWatermarkSb;
            }
            else {
                ChkWatermark.Clickable = false;
                SbWatermark.Enabled = false;
                SbWatermark.Clickable = false;

                // The hidden row still gets a click handler, which shows a Coming soon toast.
                this.LlWatermark = View.FindViewById<LinearLayout>(LlWatermarkResId);
                LlWatermark.Visibility = ViewStates.Gone;
                LlWatermark.Clickable = true;
                LlWatermark.Click += OnClickLlWatermarkClicked;
            }

            this.Spinner = View.FindViewById<Spinner>(SpinnerResId);
            // Spinner items come from the data array and must line up with mCustomThemes by index.
            this.Adapter = ArrayAdapter.CreateFromResource(this,
                                                           AdapterDataResId,
                                                           AdapterViewResId);
            Adapter.SetDropDownViewResource(Android.Resource.Layout.SimpleSpinnerDropDownItem);
            Spinner.Adapter = Adapter;
            // Index 1 is the default theme when no saved preference matches a title.
            mThemeIndex = 1;

            // The saved preference is a theme title, matched by exact string comparison against
            // each entry.
            string pref = PlatformUtils.GetStringPreference(StrLib.DYN_INPUT_IMG, StrLib.BK_THEME, string.Empty);
            if (!string.IsNullOrEmpty(pref)) {
                for (int j = 0; j < mCustomThemes.Length; ++j) {
                    if (mCustomThemes[j].Title() == pref) {
                        mThemeIndex = j;
                        break;
                    }
                }
            }
            // The selection is set before ItemSelected is subscribed, so this SetSelection call
            // does not trigger it directly.
            Spinner.SetSelection(mThemeIndex);
            Spinner.ItemSelected += OnSelectionConfirmTheme;

            // Left is tinted as the selected alignment when the dialog opens.
            this.IbLeft = View.FindViewById<ImageButton>(LeftBtnResId);
            IbLeft.SetColorFilter(BtnColor);
            IbLeft.Click += OnClickIbLeft;
            this.IbCenter = View.FindViewById<ImageButton>(CenterBtnResId);
            IbCenter.Click += OnClickIbCenter;
            this.IbRight = View.FindViewById<ImageButton>(RightBtnResId);
            IbRight.Click += OnClickIbRight;

            // Shows the dialog with the inflated view as its content; until a control handler
            // runs, only the progress bar is visible.
            mDlgSending.Display(true, View);
        }

        /// <summary>
        /// Clears the dialog state first, so the dialog's controls are no longer touched, then
        /// saves the chosen theme and uploads the rendered file.
        /// </summary>
        private async void OnResultConfirmMsgWithImageToSend(object s, DialogClickEventArgs e) {
            mDlgSending = null;
            View = null;

            // The stored title is what OnClickSendMsgAsImage matches on the next open.
            PlatformUtils.SetStringPreference(StrLib.DYN_INPUT_IMG, StrLib.BK_THEME, mCustomThemes[mThemeIndex].Title());
            if (mSetWatermark) {
                PlatformUtils.SetIntPreference(StrLib.DYN_INPUT_IMG, "WatermarkAlpha", mWatermarkAlpha);
            }

            // The reported file name is built from the same stamp as mImgSrcFilePath, so it equals
            // that path's file name.
            await SendMsgImg(string.Concat(mTmStamp, "_ImgSrcTmp.png"), mImgSrcFilePath);
        }

        /// <summary>
        /// Confirm handler for the text dialog. SendMsg does its own progress display and finishes
        /// the activity on success.
        /// </summary>
        private async void OnResultConfirmMsgToSend(object s, DialogClickEventArgs e) {
            mDlgSending = null;
            await SendMsg();
        }

        /// <summary>
        /// Cancel on the text dialog only forgets it; the text stays in the editor.
        /// </summary>
        private void OnResultCancel(object s, DialogClickEventArgs e) {
            mDlgSending = null;
        }

        /// <summary>
        /// Cancel on the image dialog clears the same state as the dismiss callback.
        /// </summary>
        private void OnResultCancelImage(object s, DialogClickEventArgs e) {
            mDlg_OnDialogDismissed();
        }

        /// <summary>
        /// Toggling the watermark re-renders the preview. A failed render closes the dialog.
        /// </summary>
        private async void OnChangeWatermarkCbxChanged(object s, CompoundButton.CheckedChangeEventArgs e) {
            mSetWatermark = e.IsChecked;
            SbWatermark.Enabled = mSetWatermark;
            if (!await LoadPreviewImage()) {
                mDlgSending.Dismiss();
            }
        }

        /// <summary>
        /// The alpha is taken when the drag ends rather than on every change, so each drag triggers
        /// a single render.
        /// </summary>
        private async void OnStopTrackingTouchWatermarkSb(object s, SeekBar.StopTrackingTouchEventArgs e) {
            mWatermarkAlpha = e.SeekBar.Progress;
            if (!await LoadPreviewImage()) {
                mDlgSending.Dismiss();
            }
        }

        /// <summary>
        /// Only reachable through the hidden watermark row when the feature is off.
        /// </summary>
        private void OnClickLlWatermarkClicked(object s, EventArgs e) {
            Toast toast = Toast.MakeText(this, "Coming soon...", ToastLength.Short);
            toast.SetGravity(GravityFlags.Center, 0, 0);
            toast.Show();
        }

        /// <summary>
        /// Each spinner selection stores the position as the theme index and re-renders the
        /// preview.
        /// </summary>
        private async void OnSelectionConfirmTheme(object s, AdapterView.ItemSelectedEventArgs e) {
            mThemeIndex = e.Position;
            if (!await LoadPreviewImage()) {
                mDlgSending.Dismiss();
            }
        }

        /// <summary>
        /// The alignment handlers tint the chosen button, clear the other two, and re-render; a
        /// failed render closes the dialog.
        /// </summary>
        private async void OnClickIbLeft(object s, EventArgs e) {
            mAlign = "LEFT";
            IbLeft.SetColorFilter(BtnColor);
            IbCenter.SetColorFilter(null);
            IbRight.SetColorFilter(null);

            if (!await LoadPreviewImage()) {
                mDlgSending.Dismiss();
            }
        }

        private async void OnClickIbCenter(object s, EventArgs e) {
            mAlign = "CENTER";
            IbCenter.SetColorFilter(BtnColor);
            IbLeft.SetColorFilter(null);
            IbRight.SetColorFilter(null);

            if (!await LoadPreviewImage()) {
                mDlgSending.Dismiss();
            }
        }

        private async void OnClickIbRight(object s, EventArgs e) {
            mAlign = "RIGHT";
            IbRight.SetColorFilter(BtnColor);
            IbLeft.SetColorFilter(null);
            IbCenter.SetColorFilter(null);

            if (!await LoadPreviewImage()) {
                mDlgSending.Dismiss();
            }
        }

        #endregion
    }
}
