// Stand-in for Google Play Services push (GCM, instance ID): tokens made from the instance id and the request, subscriptions recorded.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Android.App;
using Android.Content;
using Android.OS;

namespace Android.Gms.Iid
{
    public partial class InstanceIDListenerService : Service
    {
        public override IBinder OnBind(Intent intent) { return null; }
        public virtual void OnTokenRefresh() { }
    }

    /// <summary>The app instance's id, kept in the app's preferences; tokens derive from it and the request.</summary>
    public partial class InstanceID : Java.Lang.Object
    {
        const string PrefName = "com.google.android.gms.appid";
        readonly Context context;
        InstanceID(Context context) { this.context = context; }
        public static InstanceID GetInstance(Context context) { return new InstanceID(context.ApplicationContext ?? context); }

        public string Id
        {
            get
            {
                var prefs = context.GetSharedPreferences(PrefName, FileCreationMode.Private);
                var id = prefs.GetString("id", null);
                if (id == null)
                {
                    id = Encode(RandomNumberGenerator.GetBytes(8)).Substring(0, 11);
                    prefs.Edit().PutString("id", id).Commit();
                }
                return id;
            }
        }

        public string GetToken(string authorizedEntity, string scope)
        {
            var id = Id;
            // The token is made locally from a hash, so the same id, entity and scope always give
            // the same token. Play Services asks the server for it.
            return id + ":APA91b" + Encode(SHA256.HashData(Encoding.UTF8.GetBytes(id + "|" + authorizedEntity + "|" + scope)));
        }

        /// <summary>A new id follows, and with it new tokens.</summary>
        public void DeleteInstanceID() { context.GetSharedPreferences(PrefName, FileCreationMode.Private).Edit().Remove("id").Commit(); }

        static string Encode(byte[] b) { return Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_'); }
    }
}

namespace Android.Gms.Gcm
{
    public static partial class GoogleCloudMessaging
    {
        public const string InstanceIdScope = "GCM";
    }

    public partial class GcmListenerService : Service
    {
        public override IBinder OnBind(Intent intent) { return null; }
        public virtual void OnMessageReceived(string from, Bundle data) { }
        public virtual void OnDeletedMessages() { }
        public virtual void OnMessageSent(string msgId) { }
        public virtual void OnSendError(string msgId, string error) { }
    }

    /// <summary>Topic subscriptions, recorded in Subscriptions.</summary>
    public partial class GcmPubSub : Java.Lang.Object
    {
        public static readonly List<(string token, string topic)> Subscriptions = new List<(string, string)>();
        public static GcmPubSub GetInstance(Context context) { return new GcmPubSub(); }

        public void Subscribe(string registrationToken, string topic, Bundle extras)
        {
            if (string.IsNullOrEmpty(registrationToken)) throw new ArgumentException("Invalid appInstanceToken: " + registrationToken);
            if (topic == null || !Regex.IsMatch(topic, "^/topics/[a-zA-Z0-9-_.~%]{1,900}$")) throw new ArgumentException("Invalid topic name: " + topic);
            // The subscription is only recorded here, whereas Play Services sends it to the server
            // and blocks the caller.
            Host.Record(Subscriptions, (registrationToken, topic));
        }
    }
}
