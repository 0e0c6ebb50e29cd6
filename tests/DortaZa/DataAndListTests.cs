using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.Content;
using Android.Gms.Gcm;
using Android.Gms.Iid;
using Android.OS;
using Android.Views;
using Android.Widget;
using DortaZa;
using Xunit;
using Host = Android.App.Host;
using Service = Android.App.Service;

namespace DortaZaTests
{
    public class Note : SQLiteTableBase
    {
        public string Text { get; set; }
    }

    // D8: the local database.
    public class DataAccessTests : AppTest
    {
        DataAccessLayer Dal(bool table = true)
        {
            // A new database file under the test's Dir; leaving out the table makes saves fail.
            var dal = new DataAccessLayer(Path.Combine(Dir, "app.db"), false);
            if (table) dal.Database.CreateTable<Note>();
            return dal;
        }

        [Fact]
        public void SaveItemInsertsThenUpdatesAndGetItemFindsTheRowByIdAndByKey()
        {
            var dal = Dal();
            // The apostrophe checks that a lookup by key handles quoting.
            var n = new Note { Key = "k'1", Text = "a" };
            Assert.Equal(1, dal.SaveItem(n));
            Assert.NotEqual(0, n.ID);
            n.Text = "b";
            // Saving an item that already has an ID updates it and gives that ID, not a new row.
            Assert.Equal(n.ID, dal.SaveItem(n));
            Assert.Equal("b", dal.GetItem<Note>(n.ID).Text);
            Assert.Equal(n.ID, dal.GetItem<Note>("k'1").ID);
            Assert.Equal(1, dal.ExecuteScalerValue<int>("select count(*) from Note"));
        }

        [Fact]
        public void QueriesTakeParametersAndAMissingRowComesBackAsAnUnsavedItem()
        {
            var dal = Dal();
            foreach (var t in new[] { "x", "y", "z" }) dal.SaveItem(new Note { Key = t, Text = t });
            Assert.Equal(new[] { "y", "z" }, dal.QueryRecords<Note>("select * from Note where Text > ? order by Text", "x").Select(r => r.Text));
            Assert.Equal("z", dal.QueryRecord<Note>("select * from Note where Key = ?", "z").Text);
            // Execute gives the number of changed rows: two of the three keys differ from "x".
            Assert.Equal(2, dal.Execute("update Note set Text = ? where Key <> ?", "w", "x"));
            Assert.Equal("w", dal.ExecuteScalerValue<string>("select Text from Note where Key = ?", "y"));
            // A missing row comes back as a new item with ID 0, not null.
            Assert.Equal(0, dal.GetItem<Note>(99).ID);
            Assert.Equal(0, dal.QueryRecord<Note>("select * from Note where Key = ?", "none").ID);
        }

        [Fact]
        public void AFailedSaveGivesZero()
        {
            // With no Note table the save fails and gives 0 instead of throwing.
            Assert.Equal(0, Dal(false).SaveItem(new Note { Text = "a" }));
        }
    }

    // D9: list screens reload their adapter's data on resume.
    public class ListTests : AppTest
    {
        /// <summary>
        /// Static so the adapter reads the list the test changes; each test assigns a new one.
        /// </summary>
        public static List<string> Source = new List<string>();

        public class Rows : ListViewAdapter<string>
        {
            public Rows(Activity activity) : base(activity) { }
            /// <summary>
            /// A copy, so the shown rows change only when the adapter reloads.
            /// </summary>
            public override List<string> QueryAdapterData() { return new List<string>(Source); }
            public override View GetView(int position, View convertView, ViewGroup parent) { return new TextView(ActivityCtx) { Text = this[position] }; }
        }

        public class ListScreen : ListViewActivity
        {
            public int Refreshed;
            protected override void OnCreate(Bundle savedInstanceState) { base.OnCreate(savedInstanceState); InitializeListView(new ListView(this), new Rows(this)); }
            public override void OnListViewRefreshed() { Refreshed++; }
        }

        public class ListPart : ListViewFragment
        {
            public int Refreshed;
            public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
            {
                InitializeListView(new ListView(Context), new Rows((Activity)Activity));
                return ListViewControl;
            }
            public override void OnListViewRefreshed() { Refreshed++; }
        }

        static string[] Texts(ListView l) { return Enumerable.Range(0, l.ChildCount).Select(i => ((TextView)l.GetChildAt(i)).Text).ToArray(); }

        [Fact]
        public void ListViewActivityReloadsItsAdapterOnEveryResume()
        {
            Source = new List<string> { "a", "b" };
            var a = Host.Launch<ListScreen>();
            // Reloads run asynchronously; Refreshed counts finished reloads.
            Assert.True(Host.RunUntil(() => a.Refreshed == 1));
            Assert.Equal(new[] { "a", "b" }, Texts(a.ListViewControl));
            Source.Add("c");
            // A pause then a resume must reload again and pick up "c".
            a.PerformPause();
            a.PerformResume();
            Assert.True(Host.RunUntil(() => a.Refreshed == 2));
            Assert.Equal(new[] { "a", "b", "c" }, Texts(a.ListViewControl));
        }

        [Fact]
        public void ListViewFragmentReloadsItsAdapterOnResume()
        {
            Source = new List<string> { "f" };
            var f = new ListPart();
            f.PerformAttach(Host.Launch<ListScreen>());
            f.PerformCreate(null);
            f.PerformCreateView(LayoutInflater.From(f.Context), null, null);
            f.PerformStart();
            f.PerformResume();
            Assert.True(Host.RunUntil(() => f.Refreshed == 1));
            Assert.Equal(new[] { "f" }, Texts(f.ListViewControl));
        }
    }

    // D10: push registration.
    public class PushTests : AppTest
    {
        class PushState : ApplicationState
        {
            public int Registered, Checked;
            public override void InitRegisterGcmTokenToServer() { Registered++; }
            public override void CheckAndRegisterGcmTokenToServerIfRequired() { Checked++; }
        }

        /// <summary>
        /// GcmId1 is the sender id and GcmId2 the topic, subscribed as "/topics/news"; PNGeneral
        /// and PKGcmToken name the preference file and key for the token.
        /// </summary>
        readonly PushState st = new PushState { GcmId1 = "1234", GcmId2 = "news", PNGeneral = "general", PKGcmToken = "gcm_token" };

        public PushTests() { App.MainAppState = st; }

        void Register()
        {
            App.StartService(new Intent(App, typeof(EvtavikGcmRegistrationService)));
            // The service stops after its work, so waiting for that gives a settled state.
            Assert.True(Host.RunUntil(() => !Service.IsRunning(typeof(EvtavikGcmRegistrationService))));
        }

        [Fact]
        public void ANewTokenIsSubscribedStoredAndRegisteredAndAnUnchangedOneOnlyChecked()
        {
            Register();
            var token = InstanceID.GetInstance(App).GetToken("1234", GoogleCloudMessaging.InstanceIdScope);
            Assert.Equal(new[] { (token, "/topics/news") }, GcmPubSub.Subscriptions);
            Assert.Equal(token, PlatformUtils.GetStringPreference("general", "gcm_token", ""));
            Assert.Equal((1, 0), (st.Registered, st.Checked));
            // A second run with the same token subscribes nothing more and only calls the check.
            Register();
            Assert.Equal((1, 1, 1), (GcmPubSub.Subscriptions.Count, st.Registered, st.Checked));
        }

        [Fact]
        public void WithoutTheTopicIdNothingIsRegistered()
        {
            // An empty topic id stops registration before any subscription or stored token.
            st.GcmId2 = "";
            Register();
            Assert.Empty(GcmPubSub.Subscriptions);
            Assert.Equal((0, 0, ""), (st.Registered, st.Checked, PlatformUtils.GetStringPreference("general", "gcm_token", "")));
        }
    }
}
