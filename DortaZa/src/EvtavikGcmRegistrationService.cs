/*
 * Intent service that fetches a GCM token scoped by the first id. When the token differs from the
 * stored one, it subscribes the token to the broadcast topic built from the second id, saves it in
 * preferences and starts server registration. An unchanged token only triggers a conditional
 * re-check with the server. Any exception is swallowed.
 */
using Android.App;
using Android.Content;
using Android.Gms.Gcm;
using Android.Gms.Iid;
using System;

namespace DortaZa
{
    public class EvtavikGcmRegistrationService : IntentService
    {
        protected override void OnHandleIntent(Intent intent)
        {
            try
            {
                var mainAppState = (Application as Application).MainAppState;
                var gcmId1 = mainAppState.GcmId1;
                // Both ids are required, because the first scopes the token request and the second
                // names the topic; if either is missing, the work ends silently.
                if (string.IsNullOrEmpty(gcmId1) || string.IsNullOrEmpty(mainAppState.GcmId2))
                {
                    return;
                }
                var instanceID = InstanceID.GetInstance(Android.App.Application.Context);
                string token = instanceID.GetToken(gcmId1, GoogleCloudMessaging.InstanceIdScope);
                var currToken = PlatformUtils.GetStringPreference(mainAppState.PNGeneral, mainAppState.PKGcmToken, string.Empty);
                // The stored value defaults to empty, so on a first run any non-empty token takes
                // the subscribe path.
                if (currToken != token)
                {
                    GcmPubSub pubsub = GcmPubSub.GetInstance(this);
                    pubsub.Subscribe(token, Constants.BroadcastTopic + mainAppState.GcmId2, null);
                    // Saved only after Subscribe, so a Subscribe that throws skips the save and
                    // the next run tries again.
                    PlatformUtils.SetStringPreference(mainAppState.PNGeneral, mainAppState.PKGcmToken, token);
                    mainAppState.InitRegisterGcmTokenToServer();
                }
                else
                {
                    mainAppState.CheckAndRegisterGcmTokenToServerIfRequired();
                }
            }
            catch (Exception)
            { }
        }

        public EvtavikGcmRegistrationService() { }
    }
}
