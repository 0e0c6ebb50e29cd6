using System;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using AppLib;
using DortaZa;
using SkiaSharp;
using Xunit;

namespace AppLibTests.Screens
{
    // A1: the note screen (TextMessageBase) against the stub server.
    public class NoteScreenTests : ServerTest
    {
        /// <summary>
        /// The preview is ready once the image is visible, the progress bar is hidden and the theme
        /// spinner is enabled again.
        /// </summary>
        static bool Rendered(NoteScreen a) =>
            a.Prompted<ImageView>(NoteScreen.Preview).Visibility == ViewStates.Visible && a.Prompted<ProgressBar>(NoteScreen.Progress).Visibility == ViewStates.Invisible
            && a.Prompted<Spinner>(NoteScreen.Themes).Enabled;

        /// <summary>
        /// Applies a change, then pumps the host until the preview is ready again. The assert fails
        /// if RunUntil gives up first.
        /// </summary>
        static void Render(NoteScreen a, Action change)
        {
            change();
            Assert.True(Host.RunUntil(() => Rendered(a)));
        }

        [Fact]
        public void A1_ANoteSentAsTextReachesTheServerWithTheTokensGroupInstituteAndPrefix()
        {
            var a = Host.Launch<NoteScreen>(With<NoteScreen>());
            // TvFor shows the token's group title, and the counter starts at 0.
            Assert.Equal(("Class 3", "0"), (a.TvFor.Text, a.TvChar.Text));
            a.EtMessage.Text = "héllo";
            a.BtnSendAsText.PerformClick();
            Assert.True(Prompt("Are you sure to send the note?"));
            Assert.Equal(NoteScreen.DlgTheme, Host.LastDialog.ThemeResId);
            Tap(DialogButtonType.Positive);
            Assert.True(Host.RunUntil(() => a.IsFinishing));
            var m = Assert.Single(Server.Messages);
            // The text goes out wrapped in the prefix: "P" + "(héllo)" gives "P(héllo)". The group
            // id is a long, and ResId stays empty for a text note.
            Assert.Equal(("TEXT", "P(héllo)", 7L, "IC", "KEY", 1), (m.Type, m.Text, m.MsgGrpId, m.InstCode, m.InstKey, m.AppPlatform));
            Assert.Equal(("INST", "42", ""), (m.ApiInstCode, m.AppVersion, m.ResId));
        }

        // Plain is filled with its border colour, Yellow Note is a nine-patch, Cork Board tiles its pattern inside a frame.
        [Theory]
        [InlineData(0, "Plain", -1, -1)]
        [InlineData(1, "Yellow Note", 0, 0)]
        [InlineData(7, "Cork Board", 2, 1)]
        public void A1_ANoteSentAsImageIsRenderedOnTheChosenThemeUploadedAndSentAsBlob(int theme, string title, int corner, int inside)
        {
            // With a null prefix, only the image is sent and Text stays empty.
            var a = Host.Launch<NoteScreen>(With<NoteScreen>(prefix: null));
            a.EtMessage.Text = "hello note";
            a.BtnSendAsImage.PerformClick();
            Assert.True(Prompt("Are you sure to send the note?"));
            Assert.True(Host.RunUntil(() => Rendered(a)));
            // Position 1 (Yellow Note) is the default while no theme is saved.
            Assert.Equal(1, a.Prompted<Spinner>(NoteScreen.Themes).SelectedItemPosition);
            // The watermark row stays hidden on this screen.
            Assert.Equal(ViewStates.Gone, a.Prompted<LinearLayout>(NoteScreen.WmRow).Visibility);
            Render(a, () => a.Prompted<Spinner>(NoteScreen.Themes).SetSelection(theme));
            Render(a, () => a.Prompted<ImageButton>(NoteScreen.Center).PerformClick());
            // The chosen alignment button is the one that carries a colour filter.
            Assert.NotNull(a.Prompted<ImageView>(NoteScreen.Center).ColorFilter);
            Assert.NotNull(a.Prompted<ImageView>(NoteScreen.Preview).Drawable);
            Tap(DialogButtonType.Positive);
            Assert.True(Host.RunUntil(() => a.IsFinishing));
            var m = Assert.Single(Server.Messages);
            Assert.Equal(("BLOB", "", "IC"), (m.Type, m.Text, m.InstCode));
            Assert.EndsWith("_ImgSrcTmp.png", m.ResName);
            // The upload is JPEG even though its name ends in .png.
            byte[] jpeg = Server.Resources[m.ResId];
            Assert.Equal(Utils.GetFileSizeInWord(jpeg.Length), m.ResSize);
            using (var img = SKBitmap.Decode(jpeg))
            {
                Assert.Equal(SKEncodedImageFormat.Jpeg, SKCodec.Create(new SKMemoryStream(jpeg)).EncodedFormat);
                Assert.Equal(400, img.Width);
                // corner and inside index this array, and -1 means white. For Cork Board (2, 1),
                // the frame colour is at (2,2) and the pattern colour at (20,20).
                var colours = new[] { NoteScreen.NoteColour, NoteScreen.PatternColour, NoteScreen.Frame, Color.White };
                Near(colours[corner < 0 ? 3 : corner], img.GetPixel(2, 2));
                Near(colours[inside < 0 ? 3 : inside], img.GetPixel(20, 20));
            }
            // The chosen theme is saved as its title, not its position.
            Assert.Equal(title, PlatformUtils.GetStringPreference(StrLib.DYN_INPUT_IMG, StrLib.BK_THEME, ""));
            // the next note opens on the saved theme
            var b = Host.Launch<NoteScreen>();
            b.EtMessage.Text = "again";
            b.BtnSendAsImage.PerformClick();
            // A screen launched with no intent still opens on the saved theme.
            Assert.Equal(theme, b.Prompted<Spinner>(NoteScreen.Themes).SelectedItemPosition);
        }

        static void Near(Color want, SKColor got)
        {
            // A tolerance of 24 per channel absorbs JPEG colour shifts.
            Assert.True(Math.Abs(want.R - got.Red) < 24 && Math.Abs(want.G - got.Green) < 24 && Math.Abs(want.B - got.Blue) < 24, want + " != " + got);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void A1_AFailedStepShowsItsToastAndKeepsTheNote(bool asImage)
        {
            // Requests under /gone get a 404, which the toast reports as err:404.
            App.MainAppState.ApiUrl = Server.BaseUrl + "/gone";
            var a = Host.Launch<NoteScreen>();
            a.EtMessage.Text = "kept";
            if (asImage) Render(a, () => a.BtnSendAsImage.PerformClick()); else a.BtnSendAsText.PerformClick();
            Tap(DialogButtonType.Positive);
            Assert.True(Host.RunUntil(() => LastToast != null && LastToast.StartsWith("Sending failed!")));
            Assert.Equal("Sending failed! err:404", LastToast);
            // An extra pump shows that nothing finishes the screen after the toast.
            Host.RunPending();
            Assert.False(a.IsFinishing);
            Assert.Equal("kept", a.EtMessage.Text);
            Assert.Empty(Server.Messages);
            Assert.DoesNotContain(Host.Dialogs, d => d.IsShowing);
        }

        [Fact]
        public void TheCounterFollowsTheTextAndOver5000CharactersBothSendButtonsAreOffAndRed()
        {
            var a = Host.Launch<NoteScreen>();
            Assert.Equal(ViewStates.Gone, a.TvFor.Visibility);
            // Exactly 5000 characters is still allowed, and one more turns both buttons off.
            a.EtMessage.Text = new string('x', 5000);
            Assert.Equal(("5000", true, true), (a.TvChar.Text, a.BtnSendAsText.Enabled, a.BtnSendAsImage.Enabled));
            a.EtMessage.Text += "y";
            int red = Color.Red.ToArgb(), gray = Color.Gray.ToArgb();
            Assert.Equal(("5001", false, false, red, red), (a.TvChar.Text, a.BtnSendAsText.Enabled, a.BtnSendAsImage.Enabled, a.TvChar.CurrentTextColor, a.TvTotal.CurrentTextColor));
            a.EtMessage.Text = "ok";
            Assert.Equal(("2", true, true, gray, gray), (a.TvChar.Text, a.BtnSendAsText.Enabled, a.BtnSendAsImage.Enabled, a.TvChar.CurrentTextColor, a.TvTotal.CurrentTextColor));
        }

        [Fact]
        public void ABlankNoteAsksNothingAndCancelInEitherPromptSendsNothing()
        {
            var a = Host.Launch<NoteScreen>();
            // Whitespace-only text counts as blank, so no prompt is shown.
            a.EtMessage.Text = " \n ";
            a.BtnSendAsText.PerformClick();
            a.BtnSendAsImage.PerformClick();
            Assert.Empty(Host.Dialogs);
            a.EtMessage.Text = "note";
            a.BtnSendAsText.PerformClick();
            Tap(DialogButtonType.Negative);
            Render(a, () => a.BtnSendAsImage.PerformClick());
            Tap(DialogButtonType.Negative);
            // There is one dialog per confirmed attempt, and the blank attempts added none.
            Assert.Equal(2, Host.Dialogs.Count);
            Assert.DoesNotContain(Host.Dialogs, d => d.IsShowing);
            Assert.False(a.IsFinishing);
            Assert.Empty(Server.Messages);
        }

        [Fact]
        public void BackWithTextAsksBeforeDiscardingAndWithoutTextCloses()
        {
            var a = Host.Launch<NoteScreen>();
            a.EtMessage.Text = "draft";
            a.OnBackPressed();
            Assert.True(Prompt("Are you sure to discard the note?"));
            // Back on the discard prompt leaves it showing; only its buttons close it.
            Host.LastDialog.OnBackPressed();
            Assert.True(Host.LastDialog.IsShowing);
            Tap(DialogButtonType.Negative);
            Assert.False(a.IsFinishing);
            a.OnBackPressed();
            Tap(DialogButtonType.Positive);
            Assert.True(a.IsFinishing);
            var b = Host.Launch<NoteScreen>();
            b.EtMessage.Text = "   ";
            b.OnBackPressed();
            Assert.True(b.IsFinishing);
            // Blank text closes the screen without a prompt, so only the first screen's two
            // dialogs exist.
            Assert.Equal(2, Host.Dialogs.Count);
        }

        [Fact]
        public void TheKeypadBringsUpDoneAndDoneOrBackPutsBothAway()
        {
            var a = Host.Launch<NoteScreen>();
            var keypad = (InputMethodManager)a.GetSystemService(Context.InputMethodService);
            Assert.Equal(ViewStates.Gone, a.BtnDone.Visibility);
            a.EtMessage.RequestFocus();
            Assert.Equal((true, ViewStates.Visible), (keypad.IsAcceptingText, a.BtnDone.Visibility));
            a.BtnDone.PerformClick();
            Assert.Equal((false, ViewStates.Gone, true), (keypad.IsAcceptingText, a.BtnDone.Visibility, a.OuterLayout.IsFocused));
            a.EtMessage.RequestFocus();
            // A back key before the IME handles it hides the keypad and Done, and moves focus to
            // the outer layout, just as Done does.
            a.EtMessage.DispatchKeyEventPreIme(new KeyEvent(KeyEventActions.Up, Keycode.Back));
            Assert.Equal((false, ViewStates.Gone, true), (keypad.IsAcceptingText, a.BtnDone.Visibility, a.OuterLayout.IsFocused));
        }

        [Theory]
        [InlineData(typeof(NoteScreen), "Invalid Token!")]
        [InlineData(typeof(PhotoScreen), "Invalid ServerMsgToken.")]
        [InlineData(typeof(FileScreen), "hidden-2690")]
        public void AnInvalidTokenClosesTheScreenWithItsToast(Type screen, string toast)
        {
            // The generic Launch is called by reflection because the screen type comes from the
            // test data.
            var launch = typeof(Host).GetMethod("Launch").MakeGenericMethod(screen);
            // The token string is not a valid encrypted token, and each screen type closes with
            // its own toast.
            var a = (Android.App.Activity)launch.Invoke(null, new object[] { With<Android.App.Activity>("bm90IGEgdG9rZW4=") });
            Assert.True(a.IsFinishing);
            Assert.Equal(toast, LastToast);
        }
    }
}
