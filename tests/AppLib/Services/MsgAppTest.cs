using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ALmgn1RMbc5Ifmal5f;
using Android.Content;
using Android.Support.V4.Content;
using AppLib;
using DortaZa;
using DortaZaTests;
using Host = Android.App.Host;

namespace AppLibTests.Services
{
    /// <summary>The messaging app as its caller sets it up: message folders, storage, the message database.</summary>
    public abstract class MsgAppTest : AppTest, IDisposable
    {
        protected readonly ApplicationState State;
        /// <summary>Broadcasts the app's own receivers got, in order.</summary>
        protected readonly List<Intent> Local = new List<Intent>();
        InstituteDal dal;

        protected MsgAppTest()
        {
            State = App.MainAppState;
            State.MessageFilesPath = Path.Combine(Dir, "msgs");
            State.ThumbnailImagesPath = Path.Combine(Dir, "thumbs");
            State.TempStoragePath = Path.Combine(Dir, "tmp");
            State.InstCode = "I1";
            State.StorageId = "S1";
            State.AppInternalVersion = 7;
            Directory.CreateDirectory(State.ThumbnailImagesPath);
        }

        protected static string Hidden(int n) { return ResourceStringDecryptor.ReadDecryptedString(n); }

        /// <summary>
        /// The message database of an install made at schema version 1 and upgraded by InitializeDb
        /// (a fresh install's InitializeDb stops at hidden-428, see DbTests).
        /// </summary>
        protected InstituteDal OpenDb()
        {
            dal = new InstituteDal();
            foreach (var t in new[] { typeof(DbInfo), typeof(DownloadQueue), typeof(PostFields), typeof(SyncState) })
                dal.Database.CreateTable(t);
            dal.SaveItem(new DbInfo { Key = Hidden(416), Version = 1 });
            dal.InitializeDb();
            State.InstDal = dal;
            return dal;
        }

        protected int Count(string table) { return dal.ExecuteScalerValue<int>("SELECT COUNT(*) FROM " + table); }

        /// <summary>Registers one of the app's receivers for these actions with the local broadcast manager.</summary>
        protected void Listen(params string[] actions)
        {
            var filter = new IntentFilter();
            foreach (var a in actions) filter.AddAction(a);
            LocalBroadcastManager.GetInstance(App).RegisterReceiver(new Recorder(Local), filter);
        }

        protected string[] LocalActions() { lock (Local) return Local.Select(i => i.Action).ToArray(); }

        protected static bool LocksFree() { lock (Android.OS.PowerManager.WakeLocks) return Android.OS.PowerManager.WakeLocks.All(w => !w.IsHeld); }

        sealed class Recorder : BroadcastReceiver
        {
            readonly List<Intent> got;
            public Recorder(List<Intent> got) { this.got = got; }
            public override void OnReceive(Context context, Intent intent) { lock (got) got.Add(intent); }
        }

        public new void Dispose()
        {
            Android.Net.ConnectivityManager.DeviceConnection = Android.Net.ConnectivityType.Wifi;
            dal?.Database.Close();
            base.Dispose();
        }
    }
}
