using Android.Content;
using Android.Graphics;
using Android.Views;
using Android.Widget;

namespace AppLib
{
    /// <summary>
    /// The note editor. The soft keypad comes up when it takes focus and goes down on Back, and
    /// it tells its Screen both.
    /// </summary>
    public class TextMessageEditText : EditText
    {
        public TextMessageBase Screen { get; set; }

        public TextMessageEditText(Context context) : base(context)
        {
        }

        protected override void OnFocusChanged(bool gainFocus, FocusSearchDirection direction, Rect previouslyFocusedRect)
        {
            base.OnFocusChanged(gainFocus, direction, previouslyFocusedRect);
            if (gainFocus && Screen != null)
                Screen.OnKeypadUp();
        }

        public override bool OnKeyPreIme(Keycode keyCode, KeyEvent e)
        {
            if (keyCode == Keycode.Back && e.Action == KeyEventActions.Up && Screen != null)
                Screen.OnKeypadDown();
            return base.OnKeyPreIme(keyCode, e);
        }
    }
}
