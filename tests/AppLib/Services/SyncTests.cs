using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.Content;
using Android.Content.PM;
using Android.Net;
using AppLib;
using DortaZaTests;
using SQLite;
using Xunit;
using Host = Android.App.Host;
using Service = Android.App.Service;

namespace AppLibTests.Services
{
    // A12: the message database.
    public class DbTests : MsgAppTest
    {
        /// <summary>
        /// GetTableInfo lists columns, so a table that does not exist gives an empty list.
        /// </summary>
        static bool Has(InstituteDal dal, string table) { return dal.Database.GetTableInfo(table).Count > 0; }

        [Fact]
        public void DbFileLiesInTheAppsOwnFolder()
        {
            string path = InstituteDal.GetDbFilePath();

            Assert.Equal(Path.Combine(Host.FilesDir, Hidden(370), Hidden(392)), path);
            // Asking for the path also leaves its folder in place.
            Assert.True(Directory.Exists(Path.GetDirectoryName(path)));
        }

        // A fresh install makes the queue table, then stops at the first index, whose table name is hidden-428.
        [Fact]
        public void FreshSchemaStopsAtTheFirstHiddenIndexName()
        {
            var dal = new InstituteDal();

            var e = Assert.Throws<SQLiteException>(() => dal.InitializeDb());

            Assert.Contains(Hidden(428), e.Message);
            // Only the queue table exists when the exception stops the schema.
            Assert.Equal((true, false, false), (Has(dal, "DownloadQueue"), Has(dal, "Post"), Has(dal, "DbInfo")));
            dal.Database.Close();
        }

        [Theory]
        [InlineData(1, true)]
        [InlineData(2, false)]
        [InlineData(3, false)]
        public void UpgradeRunsTheStepsAfterTheSavedVersion(int version, bool postMade)
        {
            var dal = new InstituteDal();
            dal.Database.CreateTable<DbInfo>();
            // An existing DbInfo row makes InitializeDb upgrade instead of creating, and return
            // false.
            dal.SaveItem(new DbInfo { Key = Hidden(416), Version = version });

            Assert.False(dal.InitializeDb());

            // Version 1 runs every step up to 3, including the one that makes Post. Version 2 only
            // adds the update tables, and version 3 runs nothing.
            Assert.Equal(3, dal.GetItem<DbInfo>(Hidden(416)).Version);
            Assert.Equal(postMade, Has(dal, "Post"));
            Assert.Equal(version < 3, Has(dal, "SyncUpdate") && Has(dal, "SynchronizedUpdates"));
            dal.Database.Close();
        }
    }

    // A13: the message sync and the receiver that restarts it when the network returns.
    public class SyncTests : MsgAppTest
    {
        const string ConnectivityChange = "android.net.conn.CONNECTIVITY_CHANGE";
        readonly List<string> paths = new List<string>();
        readonly TestServer server;
        readonly ComponentName receiver;
        /// <summary>
        /// The server reads this on every request, so a test can change it before syncing.
        /// </summary>
        int metaStatus = 200;

        public SyncTests()
        {
            server = new TestServer(c =>
            {
                // Requests are handled off the test thread, hence the lock.
                lock (paths) paths.Add(c.Request.Url.AbsolutePath);
                switch (c.Request.Url.AbsolutePath)
                {
                    // The reply points the private and public update lists at this same server.
                    case "/api/GetUpdatesUrl": TestServer.Send(c, metaStatus, "{\"url\":\"" + server.Url + "priv/\",\"publicurl\":\"" + server.Url + "pub/\"}"); break;
                    case "/api/GetBaseIndex": TestServer.Send(c, 200, "{\"bi\":\"202601011000\"}"); break;
                    default: TestServer.Send(c, 404, ""); break;
                }
            });
            State.ApiUrl = server.Url + "api";
            receiver = new ComponentName(App, typeof(InternetChangeBCReceiver));
            Listen(Hidden(4844), Hidden(5130), Hidden(4888));
        }

        void Sync()
        {
            // Only a sync started with this extra waits for the network when offline.
            App.StartService(new Intent(App, typeof(InstMsgSyncService)).PutExtra(Hidden(346), Hidden(356)));
            RunToEnd();
        }

        void RunToEnd() { Assert.True(Host.RunUntil(() => !Service.IsRunning(typeof(InstMsgSyncService)))); }

        ComponentEnabledState ReceiverState() { return new PackageManager().GetComponentEnabledSetting(receiver); }

        string[] Paths() { lock (paths) return paths.ToArray(); }

        // Offline, the sync waits for the network; when it returns, the sync reads where the update
        // lists are and the base index, and stops at the list's address (hidden-5172, hidden-5206, hidden-5096).
        [Fact]
        public void SyncWaitsForTheNetworkThenRunsUpToTheUpdateList()
        {
            var dal = OpenDb();
            // Null means no connection.
            ConnectivityManager.DeviceConnection = null;
            Sync();
            // The offline sync enables the receiver so that a returning network restarts it. No
            // request is made.
            Assert.Equal(ComponentEnabledState.Enabled, ReceiverState());
            Assert.Empty(Paths());

            ConnectivityManager.DeviceConnection = ConnectivityType.Wifi;
            // Delivering the broadcast starts the sync again, and RunToEnd waits for that second
            // run.
            App.SendBroadcast(new Intent(ConnectivityChange));
            Host.RunPending();
            RunToEnd();

            // The receiver turns itself off once it has started the sync.
            Assert.Equal(ComponentEnabledState.Disabled, ReceiverState());
            Assert.Equal(new[] { "/api/GetUpdatesUrl", "/api/GetBaseIndex", "/pub/" + Hidden(5172) + Hidden(5206) + "202601011000" + Hidden(5096) }, Paths());
            Assert.Equal(("7", "I1"), (server.Requests[0].headers["AppVersion"], server.Requests[0].headers["InstCode"]));
            var state = Assert.Single(dal.QueryRecords<SyncState>("SELECT * FROM SyncState"));
            Assert.Equal((server.Url + "priv/", server.Url + "pub/", "202601011000"), (state.Source, state.PublicSource, state.PublicIndexToken));
            // The offline run sent 4844 and 4888. The online run sent 4844, 5130 and 4888.
            Assert.Equal(new[] { Hidden(4844), Hidden(4888), Hidden(4844), Hidden(5130), Hidden(4888) }, LocalActions());
            Assert.False(State.IsMsgSyncCallInProgress);
            Assert.True(LocksFree());
        }

        [Fact]
        public void RefusedUpdateAddressEndsTheSync()
        {
            var dal = OpenDb();
            metaStatus = 500;

            Sync();

            // All allows repeated requests, but none past the refused address.
            Assert.All(Paths(), p => Assert.Equal("/api/GetUpdatesUrl", p));
            Assert.Equal(0, Count("SyncState"));
            Assert.Equal(new[] { Hidden(4844), Hidden(5130), Hidden(4888) }, LocalActions());
        }

        [Fact]
        public void OfflineSyncStartedOtherwiseDoesNotWaitForTheNetwork()
        {
            OpenDb();
            ConnectivityManager.DeviceConnection = null;

            App.StartService(new Intent(App, typeof(InstMsgSyncService)));
            RunToEnd();

            // Started without the extra, the offline sync leaves the receiver untouched.
            Assert.Equal(ComponentEnabledState.Default, ReceiverState());
            Assert.Equal(new[] { Hidden(4844), Hidden(4888) }, LocalActions());
            Assert.False(State.IsMsgSyncCallInProgress);
        }

        [Theory]
        [InlineData(false, null, ComponentEnabledState.Default)]
        [InlineData(true, null, ComponentEnabledState.Enabled)]
        [InlineData(true, ConnectivityType.Mobile, ComponentEnabledState.Disabled)]
        public void ReceiverStartsTheSyncOnlyWhenEnabledAndConnected(bool enabled, ConnectivityType? connection, ComponentEnabledState after)
        {
            OpenDb();
            // Rows: a disabled receiver starts nothing. An enabled one with no connection stays
            // enabled, and with a connection it starts the sync and disables itself.
            if (enabled) new PackageManager().SetComponentEnabledSetting(receiver, ComponentEnabledState.Enabled, ComponentEnableOption.DontKillApp);
            ConnectivityManager.DeviceConnection = connection;

            App.SendBroadcast(new Intent(ConnectivityChange));
            Host.RunPending();
            RunToEnd();

            Assert.Equal(after, ReceiverState());
            Assert.Equal(connection != null, LocalActions().Contains(Hidden(4844)));
        }

        public new void Dispose()
        {
            server.Dispose();
            base.Dispose();
        }
    }
}
