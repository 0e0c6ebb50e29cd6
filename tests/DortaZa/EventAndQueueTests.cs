using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Android.Content;
using Android.OS;
using DortaZa;
using Xunit;
using Host = Android.App.Host;
using Service = Android.App.Service;

namespace DortaZaTests
{
    // D1: app-wide events.
    public class EventTests : AppTest
    {
        public class EventScreen : Activity
        {
            public readonly List<(string action, bool onUi)> Received = new List<(string, bool)>();
            protected override IntentFilter GetEventFilter() { return new IntentFilter("evt"); }
            /// <summary>
            /// Records whether delivery ran on the UI thread.
            /// </summary>
            protected override void OnEventReceived(Intent e) { Received.Add((e.Action, Host.IsUiThread)); }
        }

        class Global : GlobalEventReceiver
        {
            int count;
            /// <summary>
            /// The count is read and written under one lock, since delivery can come from a thread
            /// other than the test's.
            /// </summary>
            public int Count { get { lock (this) return count; } }
            public override void OnGlobalEventReceived(Context context, Intent intent) { lock (this) count++; }
        }

        [Fact]
        public void SendEventReachesTheForegroundScreenOnTheUiThreadAndTheGlobalReceiver()
        {
            var global = new Global();
            App.GlobalEventReceiver = global;
            var a = Host.Launch<EventScreen>();
            App.SendEvent(new Intent("evt"), EventFlowStrategy.Both);
            Assert.True(Host.RunUntil(() => a.Received.Count == 1 && global.Count == 1));
            Assert.Equal(("evt", true), a.Received[0]);
        }

        [Theory]
        [InlineData(EventFlowStrategy.LocalOnly, true, 1, 0)]
        [InlineData(EventFlowStrategy.GlobalOnly, true, 0, 1)]
        [InlineData(EventFlowStrategy.GlobalIfNoLocalHandlerExit, true, 1, 0)]
        [InlineData(EventFlowStrategy.GlobalIfNoLocalHandlerExit, false, 0, 1)]
        public void EachStrategyPicksItsReceivers(EventFlowStrategy strategy, bool foreground, int local, int global)
        {
            var g = new Global();
            App.GlobalEventReceiver = g;
            var a = Host.Launch<EventScreen>();
            // A paused screen is no longer in the foreground, so GlobalIfNoLocalHandlerExit sends
            // the event to the global receiver instead.
            if (!foreground) a.PerformPause();
            App.SendEvent(new Intent("evt"), strategy);
            Assert.True(Host.RunUntil(() => a.Received.Count == local && g.Count == global));
            // The condition never holds, so the host runs on for the whole wait and a late extra
            // delivery would show in the counts.
            Host.RunUntil(() => false, 200);
            Assert.Equal((local, global), (a.Received.Count, g.Count));
        }
    }

    // D2: the background queue.
    public class QueueTests : AppTest
    {
        /// <summary>
        /// Static because the host, not the test, creates the services; the constructor clears both
        /// per test.
        /// </summary>
        static readonly List<string> Done = new List<string>();
        static readonly ManualResetEventSlim Gate = new ManualResetEventSlim();

        static List<PowerManager.WakeLock> Locks(string tag) { lock (PowerManager.WakeLocks) return PowerManager.WakeLocks.Where(l => l.Tag == tag).ToList(); }

        static void Run(Intent i, string tag)
        {
            // Records the action and whether the tag's wake lock was held while it ran: "+" held,
            // "-" not.
            lock (Done) Done.Add(i.Action + (Locks(tag).Any(l => l.IsHeld) ? "+" : "-"));
            if (i.Action == "fail") throw new InvalidOperationException();
        }

        public class Seq : SequencialService
        {
            public Seq() : base("seq") { }
            protected override void ExecuteBackgroundTask(Intent intent) { Run(intent, "SequencialServicesWakeLock"); }
        }

        public class Conc : ConcurrentService
        {
            /// <summary>
            /// Each task blocks on Gate, up to 5000, so both are running when the lock is checked.
            /// </summary>
            protected override void ExecuteBackgroundTask(Intent intent) { Gate.Wait(5000); Run(intent, "ConcurrentServicesWakeLock"); }
        }

        public QueueTests() { lock (Done) Done.Clear(); Gate.Reset(); }

        [Fact]
        public void QueuedTasksRunInOrderUnderOnePartialWakeLockReleasedAfterTheLast()
        {
            App.QueueServiceTask(new Intent("a"), typeof(Seq));
            App.QueueServiceTask(new Intent("b"), typeof(Seq));
            Assert.True(Host.RunUntil(() => !Service.IsRunning(typeof(Seq))));
            Assert.Equal(new[] { "a+", "b+" }, Done);
            var l = Assert.Single(Locks("SequencialServicesWakeLock"));
            Assert.Equal(WakeLockFlags.Partial, l.Flags);
            Assert.False(l.IsHeld);
        }

        [Fact]
        public void ConcurrentTasksHoldTheLockUntilTheLastEndsEvenWhenOneFailsThenTheServiceStops()
        {
            App.QueueServiceTask(new Intent("fail"), typeof(Conc));
            App.QueueServiceTask(new Intent("b"), typeof(Conc));
            Host.RunPending();
            var l = Assert.Single(Locks("ConcurrentServicesWakeLock"));
            Assert.True(l.IsHeld);
            Gate.Set();
            Assert.True(Host.RunUntil(() => !Service.IsRunning(typeof(Conc))));
            Assert.False(l.IsHeld);
            // Concurrent tasks finish in any order, so the results are sorted first.
            Assert.Equal(new[] { "b+", "fail+" }, Done.OrderBy(d => d));
        }

        [Fact]
        public void AFailedTaskStillReleasesTheLockAndTheNextBatchTakesANewOne()
        {
            App.QueueServiceTask(new Intent("fail"), typeof(Seq));
            Assert.True(Host.RunUntil(() => !Service.IsRunning(typeof(Seq))));
            App.QueueServiceTask(new Intent("b"), typeof(Seq));
            Assert.True(Host.RunUntil(() => !Service.IsRunning(typeof(Seq))));
            Assert.Equal(new[] { "fail+", "b+" }, Done);
            // Each batch takes its own lock: two locks, both released.
            Assert.Equal(2, Locks("SequencialServicesWakeLock").Count(l => !l.IsHeld));
            Assert.Empty(Host.Crashes);
        }

        [Fact]
        public void NeitherKindOfServiceTakesNoLockAndAnUnknownKindCompletesAtOnce()
        {
            // A type that is neither kind takes no wake lock, and completion of any id reports
            // true.
            App.QueueServiceTask(new Intent("x"), typeof(EventTests.EventScreen));
            Assert.Empty(PowerManager.WakeLocks);
            Assert.True(App.ServiceTaskCompleted(7));
        }
    }
}
