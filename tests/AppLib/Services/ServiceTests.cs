using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Android.Content;
using Android.Support.V4.Content;
using AppLib;
using DortaZa;
using Org.Apache.Cordova.Engine;
using Xunit;
using Host = Android.App.Host;

namespace AppLibTests.Services
{
    public class ServiceTests : MsgAppTest
    {
        // A7: progress of the pages the web view loads, at most once a second plus start and end.
        [Fact]
        public void PageProgressIsReportedAtStartEndAndOncePerSecond()
        {
            var reported = new List<int>();
            var view = new SystemWebView(App);
            var chrome = new AppWebChromeClient(new SystemWebViewEngine(view), p => reported.Add(p));
            view.SetWebChromeClient(chrome);

            // Each load of about:blank reports 10 and then 100, so the once-a-second limit never
            // drops the start or the end of a load.
            view.LoadUrl("about:blank");
            view.LoadUrl("about:blank");
            Assert.Equal(new[] { 10, 100, 10, 100 }, reported);

            reported.Clear();
            // From 20, 30, 30, 100, 40, 50 only 20 (the first), 100 (the end) and 40 (the first
            // after an end) get through. 30 and 50 fall within the same second.
            foreach (int p in new[] { 20, 30, 30, 100, 40, 50 }) chrome.OnProgressChanged(view, p);
            Assert.Equal(new[] { 20, 100, 40 }, reported);
            // The pause is just over one second, so 60 passes the limit and 70, right after it, is
            // dropped.
            Thread.Sleep(1050);
            chrome.OnProgressChanged(view, 60);
            chrome.OnProgressChanged(view, 70);
            Assert.Equal(new[] { 20, 100, 40, 60 }, reported);
        }

        // A8: a service's result reaches the screen's callback on the UI thread; the callback decides on the toast.
        [Theory]
        [InlineData(true, "Saved", "Saved")]
        [InlineData(false, "Saved", null)]
        [InlineData(true, null, null)]
        public void ServiceResultReachesCallbackOnUiThread(bool showToast, string message, string toast)
        {
            var screen = Host.Launch<Android.App.Activity>();
            var got = new List<(string action, int code, bool onUi)>();
            // The callback records whether it runs on the UI thread. Its return value decides
            // whether a toast is shown.
            var receiver = new AppServiceBroadcastReceiver(screen, (action, code, intent) => { got.Add((action, code, Host.IsUiThread)); return showToast; });
            LocalBroadcastManager.GetInstance(App).RegisterReceiver(receiver, new IntentFilter("Done"));

            var service = new InstAppMsgService();
            var result = new Intent("Done").PutExtra("code", 200);
            // Without a message no toast appears, even when the callback returns true.
            if (message != null) result.PutExtra(Hidden(7724), message);
            // The completion is sent from a worker thread. The callback must wait for the UI
            // queue, so nothing has arrived after Join.
            var worker = new Thread(() => service.BroadcastCompletion(result, 1));
            worker.Start();
            worker.Join();
            Assert.Empty(got);

            // Draining the UI queue is what delivers the callback.
            Host.RunPending();
            // The code is read under hidden-334, so the "code" extra the services put is not found.
            Assert.Equal(new[] { ("Done", 0, true) }, got);
            // The intent passed to BroadcastCompletion carries an added extra afterwards.
            Assert.Equal(Hidden(324), result.GetStringExtra(Hidden(306)));
            Assert.Equal(toast, Host.LastToast?.Text);
        }

        // A9: where a service's completion goes, by backup strategy and form.
        [Theory]
        [InlineData(false, 1, null, true, false)]
        [InlineData(false, 2, null, true, true)]
        [InlineData(false, 3, null, true, true)]
        [InlineData(false, 4, null, true, true)]
        [InlineData(true, 1, null, true, false)]
        [InlineData(true, 2, null, true, true)]
        [InlineData(true, 3, "-0", true, false)]
        [InlineData(true, 3, "-1", true, true)]
        [InlineData(true, 4, null, false, true)]
        public void CompletionGoesWhereTheStrategySays(bool intentForm, int strategy, string errorCode, bool local, bool global)
        {
            // Expected routes: strategy 1 is local only and 2 is both. Strategy 3 is both, except
            // an intent with errorCode "-0", which is local only. Strategy 4 is both in the string
            // form and only system-wide in the intent form.
            Listen("Done");
            var service = new InstAppMsgService();
            if (intentForm)
            {
                var intent = new Intent("Done");
                if (errorCode != null) intent.PutExtra("errorCode", errorCode);
                service.BroadcastCompletion(intent, strategy);
            }
            else
                service.BroadcastCompletion("Done", strategy, 200, "K1");

            Assert.Equal(local, Local.Count == 1);
            Assert.Equal(global, Host.Broadcasts.Count == 1);
            // Every system-wide completion is limited to this app's package.
            Assert.All(Host.Broadcasts, b => Assert.Equal(Host.PackageName, b.Package));
            var sent = Local.Concat(Host.Broadcasts).First();
            // The string form puts the code and key on the intent it builds.
            if (!intentForm)
                Assert.Equal((200, "K1"), (sent.GetIntExtra("code", 0), sent.GetStringExtra("key")));
        }

        [Fact]
        public void StarterServiceCompletionGoesSystemWideToTheAppOnly()
        {
            // The starter service sends code 416 only system-wide, with nothing local.
            new FileSyncService().BroadcastCompletion("Done", 416);
            var sent = Assert.Single(Host.Broadcasts);
            Assert.Equal((416, Host.PackageName), (sent.GetIntExtra("code", 0), sent.Package));
        }

        Post AddPost(InstituteDal dal, string key, PostType type, int minute, bool withFiles)
        {
            // The minute orders the posts by PostedAt. The file name key + ".bin" is what Exists
            // looks for.
            var p = new Post { Key = key, Type = (int)type, Direction = 1, PostedAt = new DateTime(2026, 1, 1, 10, minute, 0), LocalImageFileName = key + ".bin" };
            dal.SaveItem(p);
            if (withFiles)
                foreach (var dir in new[] { State.MessageFilesPath, State.ThumbnailImagesPath })
                {
                    Directory.CreateDirectory(dir);
                    File.WriteAllText(Path.Combine(dir, p.LocalImageFileName), key);
                }
            return p;
        }

        void Run(string command, string postId = null)
        {
            var intent = new Intent(App, typeof(InstAppMsgService)).PutExtra("serviceCommand", command);
            if (postId != null) intent.PutExtra(DataLayerMessages.ExtraKeyClearPostId, postId);
            App.StartService(intent);
            // The command is done once the service stops. It must leave no crash and no held lock.
            Assert.True(Host.RunUntil(() => !Android.App.Service.IsRunning(typeof(InstAppMsgService))));
            Assert.Empty(Host.Crashes);
            Assert.True(LocksFree());
        }

        bool Exists(string dir, string key) { return File.Exists(Path.Combine(dir, key + ".bin")); }

        // A10: clearing up to a post deletes the older posts' files and thumbnails and marks them read.
        [Fact]
        public void ClearUpToPostDeletesOlderFilesAndMarksThemRead()
        {
            var dal = OpenDb();
            Listen(DataLayerMessages.IntentInstMsgsRefreshAction, DataLayerMessages.IntentInstMsgAttachmentDeletedAction);
            AddPost(dal, "P1", PostType.Image, 1, true);
            // A key with a quote in it must still be found and cleared.
            AddPost(dal, "P'2", PostType.Audio, 2, true);
            AddPost(dal, "P3", PostType.Image, 3, true);
            // One unread message, so the test can show that the clear brings the count to 0.
            Global.IncrementUnreadMessageCount();

            Run(DataLayerMessages.ProcessCommandAppPostClear, "P'2");

            // Clearing up to P'2 removes both files of P1 but only the message file of P'2. Its
            // thumbnail and both files of P3 stay.
            Assert.False(Exists(State.MessageFilesPath, "P1") || Exists(State.ThumbnailImagesPath, "P1") || Exists(State.MessageFilesPath, "P'2"));
            Assert.True(Exists(State.ThumbnailImagesPath, "P'2") && Exists(State.MessageFilesPath, "P3") && Exists(State.ThumbnailImagesPath, "P3"));
            // In PostedAt order P1 and P'2 are marked read and P3 is not.
            Assert.Equal(new[] { true, true, false }, dal.QueryRecords<Post>("SELECT * FROM Post ORDER BY PostedAt").Select(p => p.IsRead));
            Assert.Equal(0, Global.GetUnreadMesageCount());
            Assert.Equal(new[] { DataLayerMessages.IntentInstMsgsRefreshAction, DataLayerMessages.IntentInstMsgAttachmentDeletedAction }, LocalActions());
            // The attachment-deleted broadcast names the post that was cleared up to.
            Assert.Equal("P'2", Local[1].GetStringExtra("key"));
        }

        [Fact]
        public void ClearUpToThreadTellsNoAttachmentDeleted()
        {
            var dal = OpenDb();
            Listen(DataLayerMessages.IntentInstMsgsRefreshAction, DataLayerMessages.IntentInstMsgAttachmentDeletedAction);
            AddPost(dal, "Thread1", PostType.Text, 1, false);

            Run(DataLayerMessages.ProcessCommandAppPostClear, "Thread1");

            Assert.True(dal.GetItem<Post>("Thread1").IsRead);
            // A text post has no files, so only the refresh is sent.
            Assert.Equal(new[] { DataLayerMessages.IntentInstMsgsRefreshAction }, LocalActions());
        }

        [Fact]
        public void ClearAllDeletesPostsFilesAndPendingUpdates()
        {
            var dal = OpenDb();
            Listen(DataLayerMessages.IntentInstMsgsRefreshAction);
            AddPost(dal, "P1", PostType.Image, 1, true);
            AddPost(dal, "P2", PostType.Text, 2, true);
            dal.SaveItem(new SyncUpdate { Key = "U1" });
            // This value must be reset to "0" by clear all.
            PlatformUtils.SetStringPreference(DataLayerMessages.PrefFileIntitute, DataLayerMessages.PrefKeyResetMessageIdFromServer, "77");

            Run(DataLayerMessages.ProcessCommandAppClearAll);

            Assert.False(Exists(State.MessageFilesPath, "P1") || Exists(State.ThumbnailImagesPath, "P1"));
            // P2 is a text post, and its file in the message folder is left in place.
            Assert.True(Exists(State.MessageFilesPath, "P2"));
            Assert.Equal((0, 0), (Count("Post"), Count("SyncUpdate")));
            Assert.Equal("0", PlatformUtils.GetStringPreference(DataLayerMessages.PrefFileIntitute, DataLayerMessages.PrefKeyResetMessageIdFromServer, ""));
            Assert.Equal(new[] { DataLayerMessages.IntentInstMsgsRefreshAction }, LocalActions());
        }

        // Where InitializeDb stopped at hidden-428 there is no Post table: the service stops quietly.
        [Fact]
        public void ClearingWithoutMessageTablesStopsQuietly()
        {
            var dal = new InstituteDal();
            // InitializeDb throws partway, leaving the database without the Post table.
            Assert.ThrowsAny<Exception>(() => dal.InitializeDb());
            State.InstDal = dal;
            Listen(DataLayerMessages.IntentInstMsgsRefreshAction);

            Run(DataLayerMessages.ProcessCommandAppClearAll);

            // No refresh is sent when the tables are missing.
            Assert.Empty(Local);
            dal.Database.Close();
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void CleanupEmptiesTheTempAudioFolder(bool folderThere)
        {
            string audio = Path.Combine(State.TempStoragePath, "Audio");
            if (folderThere)
            {
                Directory.CreateDirectory(audio);
                File.WriteAllText(Path.Combine(audio, "a.m4a"), "a");
                File.WriteAllText(Path.Combine(audio, "b.m4a"), "b");
            }

            Run(DataLayerMessages.ProcessCommandAppCleanupTmpDir);

            // The folder is emptied but kept. When it was absent, cleanup does not create it.
            Assert.Equal(folderThere, Directory.Exists(audio));
            if (folderThere) Assert.Empty(Directory.GetFiles(audio));
        }
    }
}
