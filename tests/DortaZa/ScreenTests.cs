using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Support.Design.Widget;
using Android.Support.V4.View;
using Android.Support.V4.Widget;
using Android.Views;
using Android.Widget;
using Xunit;
using Activity = DortaZa.Activity;
using AlertButton = DortaZa.AlertButton;
using Orientation = Android.Content.Res.Orientation;

namespace DortaZaTests
{
    /// <summary>A caller's screen: its state object, layout and alert callbacks.</summary>
    public class Screen : Activity
    {
        /// <summary>
        /// Resource ids the tests pass to SetContentView, InitializeToolBar and
        /// InitializeNavigationDrawer. Register maps Layout to a view tree that holds the other
        /// three ids.
        /// </summary>
        public const int Layout = 100, ToolbarId = 101, DrawerId = 102, MenuId = 103;

        public class State
        {
            public int Count { get; set; }
            public string Name { get; set; }
            public bool On { get; set; }
            public float F { get; set; }
            public double D { get; set; }
            public long L { get; set; }
        }

        public readonly List<string> Calls = new List<string>();

        protected override void OnCreate(Bundle savedInstanceState)
        {
            // The state object and the flag are both in place before base.OnCreate runs. On a
            // recreate the base has something to restore into, and knows whether to bring back an
            // unanswered alert.
            SessionState = new State();
            ResumeAlertOnActivityRecreate = true;
            base.OnCreate(savedInstanceState);
            SetContentView(Layout);
        }

        /// <summary>
        /// Each callback records "button:actionId", "dismissed:id" or "canceled:id". The tests then
        /// compare the exact order and count of calls, so a duplicate report fails them.
        /// </summary>
        protected override void OnAlertButtonTapped(AlertButton btn, int actionId) { Calls.Add(btn + ":" + actionId); }
        protected override void OnAlertDismissed(int actionId) { Calls.Add("dismissed:" + actionId); }
        protected override void OnProgressIndicatorCanceled(int actionId) { Calls.Add("canceled:" + actionId); }

        /// <summary>
        /// This must run before Host.Launch&lt;Screen&gt;, because SetContentView(Layout) looks the
        /// id up in Host.Layouts. Both test classes call it from their constructors.
        /// </summary>
        public static void Register()
        {
            Host.Layouts[Layout] = c =>
            {
                var root = new DrawerLayout(c) { Id = DrawerId };
                root.AddView(new Android.Support.V7.Widget.Toolbar(c) { Id = ToolbarId });
                root.AddView(new NavigationView(c) { Id = MenuId });
                return root;
            };
        }
    }

    // D3: activity state, alerts, progress, orientation, toast, toolbar and drawer.
    public class ScreenTests : AppTest
    {
        public ScreenTests() { Screen.Register(); }

        /// <summary>
        /// Takes a snapshot under the lock on Host.Dialogs, so the asserts see a fixed array.
        /// </summary>
        static Dialog[] Showing() { lock (Host.Dialogs) return Host.Dialogs.Where(d => d.IsShowing).ToArray(); }

        /// <summary>
        /// RunPending after the click lets callbacks posted to the main loop run before the
        /// asserts.
        /// </summary>
        static void Tap(DialogButtonType which) { Host.LastDialog.GetButton((int)which).PerformClick(); Host.RunPending(); }

        [Fact]
        public void SessionStateAndAnUnansweredAlertSurviveRecreateAndTheTapReachesTheNewScreen()
        {
            var a = Host.Launch<Screen>();
            // 1L << 40 is 1099511627776, beyond int range, so a long that narrows on save and
            // restore would fail. 1.5f and 2.25 are exact in binary, so Equivalent can compare
            // them exactly.
            var s = (Screen.State)a.SessionState;
            (s.Count, s.Name, s.On, s.F, s.D, s.L) = (3, "n", true, 1.5f, 2.25, 1L << 40);
            a.AlertDialogThemeResourceId = 9;
            a.ShowAlert("msg", "Yes", actionId: 5, title: "T", negativeBtnText: "No");
            var b = Host.Recreate(a);
            Assert.Equivalent(s, b.SessionState);
            var d = Assert.Single(Showing());
            // Theme id 9 was set before ShowAlert and must carry over to the dialog shown by the
            // recreated screen.
            Assert.Equal(("T", "msg", 9), (d.Title, d.Message, d.ThemeResId));
            Tap(DialogButtonType.Negative);
            Assert.Equal(new[] { "Negative:5" }, b.Calls);
            // The alert was answered, so a second recreate must not bring it back.
            var c = Host.Recreate(b);
            Assert.Empty(Showing());
            c.ShowToast("saved", ToastLength.Long, GravityFlags.Top);
            Assert.Equal(("saved", ToastLength.Long, GravityFlags.Top), (Host.LastToast.Text, Host.LastToast.Duration, Host.LastToast.Gravity));
        }

        [Theory]
        [InlineData(DialogButtonType.Positive, AlertButton.Positive)]
        [InlineData(DialogButtonType.Negative, AlertButton.Negative)]
        [InlineData(DialogButtonType.Neutral, AlertButton.Neutral)]
        public void EachButtonReachesOnAlertButtonTappedAndReleasesTheViewsOrientationLock(DialogButtonType which, AlertButton expected)
        {
            // The rotation is set before launch, so the lock taken by ShowAlert follows it. With
            // Rotation90 the expected lock is ReversePortrait.
            Host.Display.Rotation = SurfaceOrientation.Rotation90;
            var a = Host.Launch<Screen>();
            a.ShowAlert("m", "Y", actionId: 4, negativeBtnText: "N", neutralBtnText: "L", msgView: new TextView(a));
            Assert.Equal(ScreenOrientation.ReversePortrait, a.RequestedOrientation);
            Tap(which);
            Assert.Equal(new[] { expected + ":4" }, a.Calls);
            Assert.Equal(ScreenOrientation.Unspecified, a.RequestedOrientation);
        }

        [Fact]
        public void AnUnansweredAlertShowsOnceAfterAPauseAgainAfterAStopAndNotAfterRecreateWithoutTheFlag()
        {
            var a = Host.Launch<Screen>();
            a.ShowAlert("m", actionId: 2);
            a.PerformPause();
            a.PerformResume();
            // Pause and resume keep exactly one dialog, not a second copy.
            Assert.Single(Showing());
            a.PerformPause();
            a.PerformStop();
            Assert.Empty(Showing());
            a.PerformStart();
            a.PerformResume();
            Assert.Single(Showing());
            // The new Screen sets this back to true in its own OnCreate, yet no alert appears. The
            // old screen's value at recreate time decides.
            a.ResumeAlertOnActivityRecreate = false;
            Host.Recreate(a);
            Assert.Empty(Showing());
        }

        /// <summary>
        /// Touch outside cancels only when both flags are true. Back cancels whenever the alert is
        /// cancelable and is reported as a dismiss, never as a button.
        /// </summary>
        [Theory]
        [InlineData(false, false, false)]
        [InlineData(true, false, false)]
        [InlineData(true, true, true)]
        [InlineData(false, true, false)]
        public void AnAlertIsCancelledByBackOrOutsideTouchOnlyAsAllowed(bool cancelable, bool outside, bool touchCancels)
        {
            var a = Host.Launch<Screen>();
            a.ShowAlert("m", isCancelable: cancelable, cancelOnTouchOutside: outside, actionId: 6);
            var d = Host.LastDialog;
            Assert.Equal(touchCancels, d.PerformTouchOutside());
            d.OnBackPressed();
            Host.RunPending();
            // Even in the row where touch outside already cancelled, only one "dismissed:6"
            // appears, so the later back press adds nothing.
            Assert.Equal(cancelable ? new[] { "dismissed:6" } : new string[0], a.Calls);
            Assert.Equal(!cancelable, d.IsShowing);
        }

        [Theory]
        [InlineData("finish", false)]
        [InlineData("stop", false)]
        [InlineData("back", true)]
        [InlineData("another", false)]
        public void TheProgressIndicatorLocksUntilItEndsAndOnlyAUserCancelIsReported(string end, bool reported)
        {
            var a = Host.Launch<Screen>();
            a.ShowProgressIndicator(7, "wait", isCancelable: true, enableDimScreenWakeLock: true);
            var d = Host.LastDialog;
            var wl = Assert.Single(PowerManager.WakeLocks);
            Assert.True(wl.IsHeld);
            // Portrait here comes from the default configuration and rotation of the test host.
            Assert.Equal(ScreenOrientation.Portrait, a.RequestedOrientation);
            a.ResetProgressIndicatorMessage("still");
            Assert.Equal("still", d.Message);
            // "another" replaces indicator 7 with 8, and that must not report 7 as cancelled.
            if (end == "finish") a.FinishProgressIndicator();
            else if (end == "stop") { a.PerformPause(); a.PerformStop(); }
            else if (end == "another") a.ShowProgressIndicator(8, "next");
            else d.OnBackPressed();
            Host.RunPending();
            // Finish is called again after every ending. A second finish must leave no dialog, no
            // held wake lock and no orientation lock.
            a.FinishProgressIndicator();
            Host.RunPending();
            Assert.False(Showing().Any() || wl.IsHeld);
            Assert.Equal(ScreenOrientation.Unspecified, a.RequestedOrientation);
            Assert.Equal(reported ? new[] { "canceled:7" } : new string[0], a.Calls);
        }

        /// <summary>
        /// Portrait with Rotation270 still locks Portrait, and Square is treated as landscape.
        /// </summary>
        [Theory]
        [InlineData(Orientation.Portrait, SurfaceOrientation.Rotation270, ScreenOrientation.Portrait)]
        [InlineData(Orientation.Portrait, SurfaceOrientation.Rotation180, ScreenOrientation.ReversePortrait)]
        [InlineData(Orientation.Landscape, SurfaceOrientation.Rotation90, ScreenOrientation.Landscape)]
        [InlineData(Orientation.Landscape, SurfaceOrientation.Rotation270, ScreenOrientation.ReverseLandscape)]
        [InlineData(Orientation.Square, SurfaceOrientation.Rotation90, ScreenOrientation.Landscape)]
        public void TheScreenAndPlatformUtilsLockTheCurrentOrientation(Orientation shape, SurfaceOrientation rotation, ScreenOrientation expected)
        {
            Host.Configuration.Orientation = shape;
            Host.Display.Rotation = rotation;
            var a = Host.Launch<Screen>();
            a.LockScreenOrientation();
            Assert.Equal(expected, a.RequestedOrientation);
            a.ReleaseScreenOrientationLock();
            // After the release, the static helper must give the same lock as the instance method.
            DortaZa.PlatformUtils.LockScreenOrientation(a);
            Assert.Equal(expected, a.RequestedOrientation);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void HomeOpensTheNavigationDrawerOrElseFinishes(bool drawer)
        {
            var a = Host.Launch<Screen>();
            a.InitializeToolBar(Screen.ToolbarId, true, 77);
            Assert.Equal((77, Android.Support.V7.App.ActionBar.DisplayHomeAsUp), (a.SupportActionBar.HomeAsUpIndicator, a.SupportActionBar.DisplayOptions));
            if (drawer) a.InitializeNavigationDrawer(Screen.DrawerId, Screen.MenuId);
            a.OnOptionsItemSelected(Host.MenuItem(Android.Resource.Id.Home));
            Host.RunPending();
            // The expression is true only when a drawer was set up, opened at the start edge, and
            // holds the menu view. Without a drawer it is false, which equals drawer.
            Assert.Equal(drawer, drawer && a.NavigationDrawer.IsDrawerOpen(GravityCompat.Start) && a.NavigationMenuView.Id == Screen.MenuId);
            // Without a drawer, Home finishes the activity instead.
            Assert.Equal(!drawer, a.IsDestroyed);
        }
    }
}

namespace DortaZaTests
{
    using DortaZa;

    // D12: the dialog helpers as their callers use them.
    public class DialogTests : AppTest
    {
        readonly Screen a;

        /// <summary>
        /// xUnit builds a new instance per test, so each test gets a fresh Screen.
        /// </summary>
        public DialogTests() { Screen.Register(); a = Host.Launch<Screen>(); }

        [Fact]
        public void SimpleAlertDialogReportsABackCancelButNotADismissAndCanRefuseBack()
        {
            int cancels = 0;
            var s = new SimpleAlertDialog(a, 3, "T", "M", () => cancels++);
            s.Display();
            var d = Host.LastDialog;
            // False from PerformTouchOutside: this dialog ignores outside touches.
            Assert.Equal(("T", "M", 3, false), (d.Title, d.Message, d.ThemeResId, d.PerformTouchOutside()));
            d.OnBackPressed();
            s.Display();
            // Dismiss does not call the cancel callback, so only the earlier back press counts.
            s.Dismiss();
            Host.RunPending();
            Assert.Equal(1, cancels);
            Assert.DoesNotContain(Host.Dialogs, x => x.IsShowing);
            var only = new SimpleAlertDialog(a, 3, "only");
            only.SetPositiveButton("OK", (o, e) => cancels += 10);
            // Display(false, null) makes back a no-op. 11 is that 1 cancel plus 10 from the
            // positive button, whose click also closes the dialog.
            only.Display(false, null);
            Host.LastDialog.OnBackPressed();
            Assert.True(Host.LastDialog.IsShowing);
            Host.LastDialog.GetButton((int)DialogButtonType.Positive).PerformClick();
            Host.RunPending();
            Assert.Equal((11, false), (cancels, Host.LastDialog.IsShowing));
        }

        [Fact]
        public void AlertHandsTheDialogToOnPreparedBeforeShowingAndReportsCancelNotDismiss()
        {
            var calls = new List<string>();
            var alert = new Alert(a, id => calls.Add("dismissed:" + id), 8) { IsCancelable = true, Message = "m" };
            // "prepared:8False" shows the callback ran before the dialog was showing.
            alert.Display((dialog, actionId) => calls.Add("prepared:" + actionId + dialog.IsShowing), 8);
            Host.LastDialog.OnBackPressed();
            alert.Display();
            alert.Dismiss();
            Host.RunPending();
            Assert.Equal(new[] { "prepared:8False", "dismissed:8" }, calls);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void OptionalProgressIndicatorReportsOnlyTheUsersCancel(bool user)
        {
            int killed = 0;
            var p = new OptionalProgressIndicator(a, true, () => killed++);
            p.Show("wait");
            Assert.Equal(ScreenOrientation.Portrait, a.RequestedOrientation);
            if (user) Host.LastDialog.OnBackPressed(); else p.Cancel();
            Host.RunPending();
            Assert.False(Host.LastDialog.IsShowing);
            Assert.Equal(user ? 1 : 0, killed);
            Assert.Equal(user ? "progress cancelled" : null, Host.LastToast?.Text);
            Assert.Equal(ScreenOrientation.Unspecified, a.RequestedOrientation);
        }

        [Fact]
        public void StrictAndScreenOnIndicatorsIgnoreBackAndCancelReleasesTheirLocks()
        {
            var strict = new StrictProgressIndicator(a);
            strict.Show("one");
            var pi = new ProgressIndicator(a, 1, false, false, true, null);
            pi.Show("two");
            var wl = Assert.Single(PowerManager.WakeLocks);
            Assert.Equal((WakeLockFlags.ScreenDim, true), (wl.Flags, wl.IsHeld));
            // Back on every dialog leaves both showing.
            foreach (var d in Host.Dialogs) d.OnBackPressed();
            Host.RunPending();
            Assert.Equal(2, Host.Dialogs.Count(d => d.IsShowing));
            pi.Cancel();
            strict.Cancel();
            Host.RunPending();
            Assert.DoesNotContain(Host.Dialogs, d => d.IsShowing);
            Assert.False(wl.IsHeld);
            Assert.Equal(ScreenOrientation.Unspecified, a.RequestedOrientation);
        }
    }
}
