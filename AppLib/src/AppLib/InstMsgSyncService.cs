using Android.App;
using Android.Content;
using Android.Content.PM;
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using DortaZa;
using ALmgn1RMbc5Ifmal5f;
using Uri = System.Uri;

namespace AppLib
{
    [Service(Enabled = true, Exported = false)]
    public class InstMsgSyncService : BaseIntentService
    {
        private InstituteDal DataAccessLayer;
        private ApplicationState AppState;
        private RegUserInfo RegUser;
        private int RecordReceivedFromInetCount;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public InstMsgSyncService() : base(ResourceStringDecryptor.ReadDecryptedString(4804))
        {
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        protected override void OnHandleIntent(Intent intent)
        {
            base.OnHandleIntent(intent);

            DortaZa.Application application = (DortaZa.Application)Application;
            AppState = application.MainAppState;
            DataAccessLayer = (InstituteDal)AppState.InstDal;
            RegUser = AppState.GetRegisteredUserInfo();

            AppState.IsMsgSyncCallInProgress = true;
            BroadcastCompletion(ResourceStringDecryptor.ReadDecryptedString(4844), 1, TuneConstants.HTTP_CODE_200, "");

            if (DataAccessLayer == null)
            {
                AppState.IsMsgSyncCallInProgress = false;
                BroadcastCompletion(ResourceStringDecryptor.ReadDecryptedString(4888), 1, TuneConstants.HTTP_CODE_200, "");
                return;
            }

            if (!string.IsNullOrEmpty(ServiceCommand))
            {
                AcquireWakeLock();

                try
                {
                    if (ServiceCommand == ResourceStringDecryptor.ReadDecryptedString(4948))
                    {
                        if (Global.GetInternetConnectionType() == enmInternetConnectionType.icNone)
                        {
                            ComponentName receiver = new ComponentName(global::Android.App.Application.Context,
                                Java.Lang.Class.FromType(typeof(InternetChangeBCReceiver)));

                            PackageManager.SetComponentEnabledSetting(receiver,
                                ComponentEnabledState.Enabled, ComponentEnableOption.DontKillApp);
                        }
                        else
                        {
                            SyncSvcOnHandleIntentInternal(
                                intent.GetStringExtra(ResourceStringDecryptor.ReadDecryptedString(346)) ==
                                ResourceStringDecryptor.ReadDecryptedString(4936));
                        }
                    }
                    else if (ServiceCommand == ResourceStringDecryptor.ReadDecryptedString(4974))
                    {
                        string[] recordIds = intent
                            .GetStringExtra(ResourceStringDecryptor.ReadDecryptedString(4316)).Split(',');

                        for (int index = 0; index < recordIds.Length; index++)
                        {
                            SyncUpdate syncUpdate = new SyncUpdate();
                            syncUpdate.Key = recordIds[index] + ResourceStringDecryptor.ReadDecryptedString(5004);
                            DataAccessLayer.SaveItem(syncUpdate);
                        }

                        int processedCount = 0;

                        for (int index = 0; index < recordIds.Length; index++)
                        {
                            int status = GetPostCountByStatus(RegUser.MobileNo +
                                ResourceStringDecryptor.ReadDecryptedString(5014) + recordIds[index] +
                                ResourceStringDecryptor.ReadDecryptedString(5004));

                            if (status != 0 && status != 2)
                                continue;

                            processedCount++;

                            DataAccessLayer.ExecuteScalerValue<int>(
                                ResourceStringDecryptor.ReadDecryptedString(5020) + EscapeSqlValue(recordIds[index]) +
                                ResourceStringDecryptor.ReadDecryptedString(5096));
                        }

                        if (processedCount > 0)
                            BroadcastCompletion(ResourceStringDecryptor.ReadDecryptedString(4600), 1, TuneConstants.HTTP_CODE_200, "");
                    }
                }
                catch (System.Exception)
                {
                }

                ReleaseWakeLock();
            }
            else if (Global.GetInternetConnectionType() == enmInternetConnectionType.icNone)
            {
                //if network connection was lost, do not continued and just exit. Sync will happen when Inet returns
                if (intent.GetStringExtra(ResourceStringDecryptor.ReadDecryptedString(346)) ==
                    ResourceStringDecryptor.ReadDecryptedString(356))
                {
                    ComponentName receiver = new ComponentName(global::Android.App.Application.Context,
                        Java.Lang.Class.FromType(typeof(InternetChangeBCReceiver)));

                    PackageManager.SetComponentEnabledSetting(receiver,
                        ComponentEnabledState.Enabled, ComponentEnableOption.DontKillApp);
                }

                AppState.IsMsgSyncCallInProgress = false;
                BroadcastCompletion(ResourceStringDecryptor.ReadDecryptedString(4888), 1, TuneConstants.HTTP_CODE_200, "");

                return;
            }
            else
            {
                AcquireWakeLock();

                try
                {
                    SyncSvcOnHandleIntentInternal(
                        intent.GetStringExtra(ResourceStringDecryptor.ReadDecryptedString(346)) ==
                        ResourceStringDecryptor.ReadDecryptedString(4936));
                }
                catch (System.Exception)
                {
                }

                ReleaseWakeLock();
            }

            AppState.WebRequestSyncService.WebReq = null;

            AppState.IsMsgSyncCallInProgress = false;
            BroadcastCompletion(ResourceStringDecryptor.ReadDecryptedString(4888), 1, TuneConstants.HTTP_CODE_200, "");
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void GetMeta(out string url, out string publicUrl)
        {
            url = "";
            publicUrl = "";

            GetUpdatesUrl gup = new GetUpdatesUrl(AppState.ApiUrl,
                AppState.AppInternalVersion,
                AppState.InstCode);
            gup.In.mobileNo = RegUser.MobileNo;
            gup.In.key = RegUser.Key;

            gup.Execute(AppState.WebRequestSyncService.WebReq, true, 45);

            if (gup.ResultCode != TuneConstants.HTTP_CODE_200)
                return;

            if (AppState.InstDal != null)
            {
                SyncState ss = ((InstituteDal)AppState.InstDal).GetItem<SyncState>
                    (ResourceStringDecryptor.ReadDecryptedString(5102));
                ss.Key = ResourceStringDecryptor.ReadDecryptedString(5102);
                ss.Source = gup.Out.url;
                ss.PublicSource = gup.Out.publicurl;
                ((InstituteDal)AppState.InstDal).SaveItem(ss);
            }

            url = gup.Out.url;
            publicUrl = gup.Out.publicurl;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private bool SyncSvcOnHandleIntentInternal(bool isPushNotification = false)
        {
            int result = UpdatePosts(isPushNotification);

            if (result == 1)
            {
                GetMeta(out _, out _);

                result = UpdatePosts(isPushNotification);
            }

            if (result == 2)
                BroadcastCompletion(ResourceStringDecryptor.ReadDecryptedString(5130), 1, TuneConstants.HTTP_CODE_200, "");

            return result == 0;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private int UpdatePosts(bool isPushNotification)
        {
            bool resyncFlag = false;

            RecordReceivedFromInetCount = 0;
            bool updatesMerged = false;
            string baseIndex = string.Empty;
            string publicBaseIndex = string.Empty;

            SyncState syncState = DataAccessLayer.GetItem<SyncState>(ResourceStringDecryptor.ReadDecryptedString(5102));
            syncState.Key = ResourceStringDecryptor.ReadDecryptedString(5102);

            string source = syncState.Source;
            string publicSource = syncState.PublicSource;

            if (string.IsNullOrEmpty(publicSource) ||
                (!string.IsNullOrEmpty(RegUser.MobileNo) && string.IsNullOrEmpty(source)))
            {
                GetMeta(out source, out publicSource);
                if (string.IsNullOrEmpty(source) && string.IsNullOrEmpty(publicSource))
                    return 2;
                syncState = DataAccessLayer.GetItem<SyncState>(syncState.Key);
            }

            source += ResourceStringDecryptor.ReadDecryptedString(5172);
            publicSource += ResourceStringDecryptor.ReadDecryptedString(5172);

            string indexToken = syncState.IndexToken;

            if (string.IsNullOrEmpty(indexToken) && !string.IsNullOrEmpty(RegUser.MobileNo))
            {
                GetBaseIndex bi = new GetBaseIndex(AppState.ApiUrl,
                    AppState.AppInternalVersion, AppState.InstCode);
                bi.Execute(AppState.WebRequestSyncService.WebReq, true, 45);

                if (bi.ResultCode != TuneConstants.HTTP_CODE_200)
                    return 2;

                baseIndex = bi.Out.bi;

                if (!string.IsNullOrEmpty(baseIndex))
                {
                    indexToken = baseIndex;
                    syncState.IndexToken = indexToken;
                    DataAccessLayer.SaveItem(syncState);
                }
            }

            string publicIndexToken = syncState.PublicIndexToken;

            if (string.IsNullOrEmpty(publicIndexToken))
            {
                GetBaseIndex publicBi = new GetBaseIndex(AppState.ApiUrl,
                    AppState.AppInternalVersion, AppState.InstCode);
                publicBi.Execute(AppState.WebRequestSyncService.WebReq, true, 45);

                if (publicBi.ResultCode == TuneConstants.HTTP_CODE_200)
                {
                    publicBaseIndex = publicBi.Out.bi;

                    if (string.IsNullOrEmpty(publicBaseIndex))
                        return 2;

                    publicIndexToken = publicBaseIndex;
                    syncState.PublicIndexToken = publicIndexToken;
                    DataAccessLayer.SaveItem(syncState);
                }
            }

            if (!string.IsNullOrEmpty(RegUser.MobileNo) && !string.IsNullOrEmpty(indexToken))
            {
                string privateUrl = source + ResourceStringDecryptor.ReadDecryptedString(5206) + RegUser.MobileNo +
                                    ResourceStringDecryptor.ReadDecryptedString(5014) + indexToken +
                                    ResourceStringDecryptor.ReadDecryptedString(5096);

                string serverUpdates = GetUpdates(privateUrl, AppState.WebRequestSyncService, false);

                if (string.IsNullOrEmpty(serverUpdates))
                    return 2;

                if (serverUpdates == ResourceStringDecryptor.ReadDecryptedString(5258))
                    return 1;

                try
                {
                    JsonArray updates = JsonExtensions.AsArray(JsonExtensions.Get(JsonValue.Parse(serverUpdates),
                        ResourceStringDecryptor.ReadDecryptedString(5268)));
                    int updateCount = updates.Count;
                    resyncFlag = true;

                    for (int index = 0; index < updateCount; index++)
                    {
                        string updateKey = JsonExtensions.AsString(JsonExtensions.Get(updates[index],
                            ResourceStringDecryptor.ReadDecryptedString(5282)));

                        int separatorIndex = updateKey.IndexOf(ResourceStringDecryptor.ReadDecryptedString(5014));

                        if (separatorIndex == -1 || updateKey.Length <= separatorIndex)
                            continue;

                        updateKey = updateKey.Substring(separatorIndex + 1);

                        if (updateKey == syncState.LastSyncToken)
                            continue;

                        SynchronizedUpdates synchronizedUpdate =
                            DataAccessLayer.GetItem<SynchronizedUpdates>(updateKey);

                        if (synchronizedUpdate.ID == 0)
                        {
                            SyncUpdate syncUpdate = new SyncUpdate();

                            syncUpdate.Key = updateKey;
                            DataAccessLayer.SaveItem(syncUpdate);

                            synchronizedUpdate.Key = updateKey;
                            DataAccessLayer.SaveItem(synchronizedUpdate);
                        }

                        if (index != updateCount - 1)
                            continue;

                        syncState.LastSyncToken = updateKey;

                        if (indexToken != baseIndex)
                        {
                            string[] tokenParts = updateKey.Split(';');
                            if (tokenParts.Length > 1 && tokenParts[0].Length >= 12)
                            {
                                if (DateTime.TryParseExact(tokenParts[0].Substring(0, 12),
                                        ResourceStringDecryptor.ReadDecryptedString(5298),
                                        null, DateTimeStyles.None, out DateTime lastSyncDate))
                                {
                                    lastSyncDate = lastSyncDate.Subtract(TimeSpan.FromDays(1));

                                    syncState.IndexToken =
                                        lastSyncDate.ToString(ResourceStringDecryptor.ReadDecryptedString(5298));
                                }
                            }
                        }

                        DataAccessLayer.SaveItem(syncState);
                        DataAccessLayer.Execute(ResourceStringDecryptor.ReadDecryptedString(5326), syncState.IndexToken);
                    }

                    updatesMerged = true;
                }
                catch (System.Exception)
                {
                }
            }

            if (!string.IsNullOrEmpty(publicIndexToken))
            {
                string publicUrl = publicSource + ResourceStringDecryptor.ReadDecryptedString(5206) +
                                   publicIndexToken + ResourceStringDecryptor.ReadDecryptedString(5096);

                string serverUpdates = GetUpdates(publicUrl, AppState.WebRequestSyncService, false);

                if (string.IsNullOrEmpty(serverUpdates))
                    return 2;

                if (serverUpdates == ResourceStringDecryptor.ReadDecryptedString(5258))
                    return 1;

                try
                {
                    JsonArray updates = JsonExtensions.AsArray(JsonExtensions.Get(JsonValue.Parse(serverUpdates),
                        ResourceStringDecryptor.ReadDecryptedString(5268)));
                    int updateCount = updates.Count;
                    resyncFlag = true;

                    for (int index = 0; index < updateCount; index++)
                    {
                        string updateKey = JsonExtensions.AsString(JsonExtensions.Get(updates[index],
                            ResourceStringDecryptor.ReadDecryptedString(5282)));

                        if (updateKey == syncState.PublicLastSyncToken)
                            continue;

                        SynchronizedUpdates synchronizedUpdate =
                            DataAccessLayer.GetItem<SynchronizedUpdates>(updateKey);

                        if (synchronizedUpdate.ID == 0)
                        {
                            SyncUpdate syncUpdate = new SyncUpdate();

                            syncUpdate.Key = updateKey;
                            syncUpdate.IsPublic = true;
                            DataAccessLayer.SaveItem(syncUpdate);

                            synchronizedUpdate.Key = updateKey;
                            synchronizedUpdate.IsPublic = true;
                            DataAccessLayer.SaveItem(synchronizedUpdate);
                        }

                        if (index != updateCount - 1)
                            continue;

                        syncState.PublicLastSyncToken = updateKey;

                        if (publicIndexToken != publicBaseIndex)
                        {
                            string[] tokenParts = updateKey.Split(';');
                            if (tokenParts.Length > 1 && tokenParts[0].Length >= 12)
                            {
                                if (DateTime.TryParseExact(tokenParts[0].Substring(0, 12),
                                        ResourceStringDecryptor.ReadDecryptedString(5298), null,
                                        DateTimeStyles.None, out DateTime lastSyncDate))
                                {
                                    lastSyncDate = lastSyncDate.Subtract(TimeSpan.FromDays(1));

                                    syncState.PublicIndexToken =
                                        lastSyncDate.ToString(ResourceStringDecryptor.ReadDecryptedString(5298));
                                }
                            }
                        }

                        DataAccessLayer.SaveItem(syncState);
                        DataAccessLayer.Execute(ResourceStringDecryptor.ReadDecryptedString(5326),
                            syncState.PublicIndexToken);
                    }

                    updatesMerged = true;
                }
                catch (System.Exception)
                {
                }
            }

            foreach (SyncUpdate record in
                DataAccessLayer.QueryRecords<SyncUpdate>(ResourceStringDecryptor.ReadDecryptedString(5420)))
            {
                int status = GetPostCountByStatus(record.Key);

                if (status == 0)
                {
                    DataAccessLayer.ExecuteScalerValue<int>(
                        ResourceStringDecryptor.ReadDecryptedString(5020) + EscapeSqlValue(record.Key) +
                        ResourceStringDecryptor.ReadDecryptedString(5096));

                    continue;
                }

                if (status != 2)
                    return 2;

                UpdateSyncUpdateRecordIfPostNotFound(record.Key);
            }

            if (RecordReceivedFromInetCount > 0)
            {
                HandleMsgReceivedFromNet();
                RecordReceivedFromInetCount = 0;
            }
            else if (isPushNotification && resyncFlag)
            {
                Intent resyncIntent = new Intent(ResourceStringDecryptor.ReadDecryptedString(5498));
                resyncIntent.PutExtra(ResourceStringDecryptor.ReadDecryptedString(334), TuneConstants.HTTP_CODE_200);
                BroadcastCompletion(resyncIntent, 1);
            }

            if (updatesMerged)
            {
                DataAccessLayer.ExecuteScalerValue<int>(ResourceStringDecryptor.ReadDecryptedString(5536));
                DataAccessLayer.ExecuteScalerValue<int>(ResourceStringDecryptor.ReadDecryptedString(5692));
            }

            Global.ResetSyncPending();

            return 0;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void HandleMsgReceivedFromNet()
        {
            int unreadCount = Global.GetUnreadMesageCount();

            if (unreadCount <= 0)
                return;

            Intent unreadIntent = new Intent(ResourceStringDecryptor.ReadDecryptedString(5768));
            unreadIntent.PutExtra(ResourceStringDecryptor.ReadDecryptedString(5802),
                ResourceStringDecryptor.ReadDecryptedString(5814) + unreadCount.ToString() +
                ResourceStringDecryptor.ReadDecryptedString(5836));
            unreadIntent.PutExtra(ResourceStringDecryptor.ReadDecryptedString(5874),
                ResourceStringDecryptor.ReadDecryptedString(5888));

            BroadcastCompletion(unreadIntent, 3);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private int GetPostCountByStatus(string uniqueRecordIdWithMobileNoPrefix)
        {
            if (string.IsNullOrEmpty(uniqueRecordIdWithMobileNoPrefix))
                return 0;

            string[] recordParts = uniqueRecordIdWithMobileNoPrefix.Split(';');
            if (recordParts.Length < 2)
                return 0;

            string recordType = recordParts[1];

            if (recordType == ResourceStringDecryptor.ReadDecryptedString(5918))
            {
                if (recordParts.Length < 2)
                    return 0;

                if (DataAccessLayer.GetItem<Post>(recordParts[0]).ID == 0)
                    return 0;

                DataAccessLayer.ExecuteScalerValue<int>(
                    ResourceStringDecryptor.ReadDecryptedString(5942) + EscapeSqlValue(recordParts[0]) +
                    ResourceStringDecryptor.ReadDecryptedString(5096));

                string countQuery = ResourceStringDecryptor.ReadDecryptedString(6018) +
                                    EscapeSqlValue(recordParts[0]) + ResourceStringDecryptor.ReadDecryptedString(5096);
                if (DataAccessLayer.ExecuteScalerValue<int>(countQuery) >= 1)
                    return 0;

                return 2;
            }

            if (recordType == ResourceStringDecryptor.ReadDecryptedString(5926))
            {
                if (recordParts.Length < 2)
                    return 0;

                if (DataAccessLayer.GetItem<Post>(recordParts[0]).ID != 0)
                    return 0;

                string postUrl = AppState.StorageUrl + AppState.MessageStorageId +
                                 ResourceStringDecryptor.ReadDecryptedString(4136) + recordParts[0];

                if (string.IsNullOrEmpty(postUrl))
                    return 0;

                string content = string.Empty;
                HttpStatusCode statusCode = DownloadString(postUrl, ref content, AppState.WebRequestSyncService, false);

                if (statusCode == HttpStatusCode.NotFound)
                    return 0;

                if (statusCode != HttpStatusCode.OK)
                    return 1;

                if (string.IsNullOrEmpty(content))
                    return 0;

                JsonValue postJson = JsonValue.Parse(content);
                string postType = JsonExtensions.AsString(JsonExtensions.Get(postJson,
                    ResourceStringDecryptor.ReadDecryptedString(6108)));

                if (postType == ResourceStringDecryptor.ReadDecryptedString(6114))
                {
                    Post textPost = new Post();

                    textPost.Type = (int)PostType.Text;
                    textPost.Direction = (int)PostFileDirection.In;
                    textPost.Version = JsonExtensions.AsString(JsonExtensions.Get(postJson,
                        ResourceStringDecryptor.ReadDecryptedString(6124)));
                    textPost.Key = JsonExtensions.AsString(JsonExtensions.Get(postJson,
                        ResourceStringDecryptor.ReadDecryptedString(6130)));
                    textPost.PostedAt = DateTime.Parse(JsonExtensions.AsString(JsonExtensions.Get(postJson,
                        ResourceStringDecryptor.ReadDecryptedString(6138)))).ToUniversalTime();
                    textPost.ReceivedAt = DateTime.UtcNow;
                    textPost.IsRatingEnabled = false;
                    textPost.TxtEncoding = JsonExtensions.AsString(JsonExtensions.Get(postJson,
                        ResourceStringDecryptor.ReadDecryptedString(6146)));

                    if (textPost.TxtEncoding == ResourceStringDecryptor.ReadDecryptedString(6172))
                    {
                        textPost.Txt = Encoding.UTF8.GetString(Convert.FromBase64String(JsonExtensions.AsString(
                            JsonExtensions.Get(postJson, ResourceStringDecryptor.ReadDecryptedString(6182)))));
                    }
                    else if (string.IsNullOrEmpty(textPost.TxtEncoding))
                    {
                        textPost.Txt = JsonExtensions.AsString(JsonExtensions.Get(postJson,
                            ResourceStringDecryptor.ReadDecryptedString(6182)));
                    }

                    textPost.State = (int)PostFileState.OnDevice_Downloading_Completed;
                    textPost.PostedByUser = JsonExtensions.AsString(JsonExtensions.Get(postJson,
                        ResourceStringDecryptor.ReadDecryptedString(6192)));
                    textPost.PostedBy = JsonExtensions.AsString(JsonExtensions.Get(postJson,
                        ResourceStringDecryptor.ReadDecryptedString(6204)));

                    int? visibility = JsonExtensions.AsInteger(JsonExtensions.Get(postJson,
                        ResourceStringDecryptor.ReadDecryptedString(6212)));
                    textPost.Visibility = visibility.HasValue ? visibility.Value : 1;

                    if (!AddPost(textPost, DataAccessLayer))
                        return 2;

                    RecordReceivedFromInetCount++;
                    BroadcastCompletion(ResourceStringDecryptor.ReadDecryptedString(4600), 1, TuneConstants.HTTP_CODE_200, "");

                    return 0;
                }

                if (postType == ResourceStringDecryptor.ReadDecryptedString(6222))
                {
                    Post documentPost = new Post();

                    documentPost.Type = (int)PostType.Image;
                    documentPost.Direction = (int)PostFileDirection.In;
                    documentPost.State = -6;
                    documentPost.Version = JsonExtensions.AsString(JsonExtensions.Get(postJson,
                        ResourceStringDecryptor.ReadDecryptedString(6124)));
                    documentPost.Key = JsonExtensions.AsString(JsonExtensions.Get(postJson,
                        ResourceStringDecryptor.ReadDecryptedString(6130)));
                    documentPost.PostedAt = DateTime.Parse(JsonExtensions.AsString(JsonExtensions.Get(postJson,
                        ResourceStringDecryptor.ReadDecryptedString(6138)))).ToUniversalTime();
                    documentPost.ReceivedAt = DateTime.UtcNow;
                    documentPost.IsRatingEnabled = false;
                    documentPost.TxtEncoding = JsonExtensions.AsString(JsonExtensions.Get(postJson,
                        ResourceStringDecryptor.ReadDecryptedString(6146)));

                    if (documentPost.TxtEncoding == ResourceStringDecryptor.ReadDecryptedString(6172))
                    {
                        documentPost.Txt = Encoding.UTF8.GetString(Convert.FromBase64String(JsonExtensions.AsString(
                            JsonExtensions.Get(postJson, ResourceStringDecryptor.ReadDecryptedString(6182)))));
                    }
                    else if (string.IsNullOrEmpty(documentPost.TxtEncoding))
                    {
                        documentPost.Txt = JsonExtensions.AsString(JsonExtensions.Get(postJson,
                            ResourceStringDecryptor.ReadDecryptedString(6182)));
                    }

                    documentPost.ResId = JsonExtensions.AsString(JsonExtensions.Get(postJson,
                        ResourceStringDecryptor.ReadDecryptedString(6232)));
                    documentPost.ResName = JsonExtensions.AsString(JsonExtensions.Get(postJson,
                        ResourceStringDecryptor.ReadDecryptedString(6246)));
                    documentPost.FileSizeText = JsonExtensions.AsString(JsonExtensions.Get(postJson,
                        ResourceStringDecryptor.ReadDecryptedString(6264)));

                    int? visibility = JsonExtensions.AsInteger(JsonExtensions.Get(postJson,
                        ResourceStringDecryptor.ReadDecryptedString(6212)));
                    documentPost.Visibility = visibility.HasValue ? visibility.Value : 1;

                    if (string.IsNullOrEmpty(documentPost.ResName))
                        return 0;

                    string localFilePath = Path.Combine(AppState.MessageFilesPath, documentPost.ResName);
                    if (!FileUtils.GetUniqueFilePath(ref localFilePath))
                        return 0;

                    documentPost.LocalImageFileName = Path.GetFileName(localFilePath);
                    documentPost.FileExtension = FileUtils.GetFileExtension(localFilePath);
                    documentPost.PostedByUser = JsonExtensions.AsString(JsonExtensions.Get(postJson,
                        ResourceStringDecryptor.ReadDecryptedString(6192)));
                    documentPost.PostedBy = JsonExtensions.AsString(JsonExtensions.Get(postJson,
                        ResourceStringDecryptor.ReadDecryptedString(6204)));

                    if (!AddPost(documentPost, DataAccessLayer))
                        return 2;

                    RecordReceivedFromInetCount++;

                    int saveDocSetting = PlatformUtils.GetIntPreference(
                        ResourceStringDecryptor.ReadDecryptedString(3128),
                        ResourceStringDecryptor.ReadDecryptedString(6282), 1);

                    if (saveDocSetting != 4)
                    {
                        int connectionType = Global.GetInternetConnectionType();

                        if (connectionType != enmInternetConnectionType.icNone &&
                            (saveDocSetting == 1 ||
                             (saveDocSetting == 2 && connectionType == enmInternetConnectionType.icWiFi) ||
                             (saveDocSetting == 3 && connectionType == enmInternetConnectionType.icMobile)))
                        {
                            Intent fileSyncIntent = new Intent(this, typeof(FileSyncService));

                            fileSyncIntent.PutExtra(ResourceStringDecryptor.ReadDecryptedString(3956),
                                ResourceStringDecryptor.ReadDecryptedString(4110));
                            fileSyncIntent.PutExtra(ResourceStringDecryptor.ReadDecryptedString(4094), documentPost.Key);

                            StartService(fileSyncIntent);
                        }
                    }

                    BroadcastCompletion(ResourceStringDecryptor.ReadDecryptedString(4600), 1, TuneConstants.HTTP_CODE_200, "");

                    return 0;
                }

                if (postType == ResourceStringDecryptor.ReadDecryptedString(6306))
                {
                    Post mediaPost = new Post();

                    mediaPost.Type = (int)PostType.Audio;
                    mediaPost.Direction = (int)PostFileDirection.In;
                    mediaPost.State = -6;
                    mediaPost.Version = JsonExtensions.AsString(JsonExtensions.Get(postJson,
                        ResourceStringDecryptor.ReadDecryptedString(6124)));
                    mediaPost.Key = JsonExtensions.AsString(JsonExtensions.Get(postJson,
                        ResourceStringDecryptor.ReadDecryptedString(6130)));
                    mediaPost.PostedAt = DateTime.Parse(JsonExtensions.AsString(JsonExtensions.Get(postJson,
                        ResourceStringDecryptor.ReadDecryptedString(6138)))).ToUniversalTime();
                    mediaPost.ReceivedAt = DateTime.UtcNow;
                    mediaPost.IsRatingEnabled = true;
                    mediaPost.TxtEncoding = JsonExtensions.AsString(JsonExtensions.Get(postJson,
                        ResourceStringDecryptor.ReadDecryptedString(6146)));

                    if (mediaPost.TxtEncoding == ResourceStringDecryptor.ReadDecryptedString(6172))
                    {
                        mediaPost.Txt = Encoding.UTF8.GetString(Convert.FromBase64String(JsonExtensions.AsString(
                            JsonExtensions.Get(postJson, ResourceStringDecryptor.ReadDecryptedString(6182)))));
                    }
                    else if (string.IsNullOrEmpty(mediaPost.TxtEncoding))
                    {
                        mediaPost.Txt = JsonExtensions.AsString(JsonExtensions.Get(postJson,
                            ResourceStringDecryptor.ReadDecryptedString(6182)));
                    }

                    mediaPost.ResId = JsonExtensions.AsString(JsonExtensions.Get(postJson,
                        ResourceStringDecryptor.ReadDecryptedString(6232)));
                    mediaPost.ResName = JsonExtensions.AsString(JsonExtensions.Get(postJson,
                        ResourceStringDecryptor.ReadDecryptedString(6246)));
                    mediaPost.FileSizeText = JsonExtensions.AsString(JsonExtensions.Get(postJson,
                        ResourceStringDecryptor.ReadDecryptedString(6264)));

                    int? visibility = JsonExtensions.AsInteger(JsonExtensions.Get(postJson,
                        ResourceStringDecryptor.ReadDecryptedString(6212)));
                    mediaPost.Visibility = visibility.HasValue ? visibility.Value : 1;

                    if (string.IsNullOrEmpty(mediaPost.ResName))
                        return 0;

                    string localFilePath = Path.Combine(AppState.MessageFilesPath, mediaPost.ResName);
                    if (!FileUtils.GetUniqueFilePath(ref localFilePath))
                        return 0;

                    mediaPost.LocalImageFileName = Path.GetFileName(localFilePath);
                    mediaPost.FileExtension = FileUtils.GetFileExtension(localFilePath);
                    mediaPost.PostedByUser = JsonExtensions.AsString(JsonExtensions.Get(postJson,
                        ResourceStringDecryptor.ReadDecryptedString(6192)));
                    mediaPost.PostedBy = JsonExtensions.AsString(JsonExtensions.Get(postJson,
                        ResourceStringDecryptor.ReadDecryptedString(6204)));

                    if (mediaPost.FileExtension.ToLower() == ResourceStringDecryptor.ReadDecryptedString(4142))
                        mediaPost.AudioDurationInMs = -1;

                    if (!AddPost(mediaPost, DataAccessLayer))
                        return 2;

                    RecordReceivedFromInetCount++;

                    int saveDocSetting = PlatformUtils.GetIntPreference(
                        ResourceStringDecryptor.ReadDecryptedString(3128),
                        ResourceStringDecryptor.ReadDecryptedString(6282), 1);

                    if (saveDocSetting != 4)
                    {
                        int connectionType = Global.GetInternetConnectionType();

                        if (connectionType != enmInternetConnectionType.icNone &&
                            (saveDocSetting == 1 ||
                             (saveDocSetting == 2 && connectionType == enmInternetConnectionType.icWiFi) ||
                             (saveDocSetting == 3 && connectionType == enmInternetConnectionType.icMobile)))
                        {
                            Intent fileSyncIntent = new Intent(this, typeof(FileSyncService));

                            fileSyncIntent.PutExtra(ResourceStringDecryptor.ReadDecryptedString(3956),
                                ResourceStringDecryptor.ReadDecryptedString(4110));
                            fileSyncIntent.PutExtra(ResourceStringDecryptor.ReadDecryptedString(4094), mediaPost.Key);

                            StartService(fileSyncIntent);
                        }
                    }

                    BroadcastCompletion(ResourceStringDecryptor.ReadDecryptedString(4600), 1, TuneConstants.HTTP_CODE_200, "");

                    return 0;
                }

                return 0;
            }

            if (recordType == ResourceStringDecryptor.ReadDecryptedString(5934))
            {
                if (recordParts.Length < 3)
                    return 0;

                Intent notificationIntent = new Intent(ResourceStringDecryptor.ReadDecryptedString(6316));

                notificationIntent.PutExtra(ResourceStringDecryptor.ReadDecryptedString(5802), recordParts[2]);

                if (recordParts.Length >= 4)
                    notificationIntent.PutExtra(ResourceStringDecryptor.ReadDecryptedString(5874), recordParts[3]);

                BroadcastCompletion(notificationIntent, 4);

                return 2;
            }

            return 0;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void DownloadProgressMessageHandler(string postId, int percentageCompleted)
        {
            if (percentageCompleted > 99)
                percentageCompleted = 99;

            Post post = DataAccessLayer.GetItem<Post>(postId);

            post.State = percentageCompleted;
            DataAccessLayer.SaveItem(post);

            AppState.UpdatePostProgress(postId, percentageCompleted);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void UpdateSyncUpdateRecordIfPostNotFound(string recordKey)
        {
            SyncUpdate syncUpdate = DataAccessLayer.GetItem<SyncUpdate>(recordKey);

            if (syncUpdate.ID == 0)
                return;

            if (syncUpdate.RetryCount >= 25)
            {
                DataAccessLayer.ExecuteScalerValue<int>(ResourceStringDecryptor.ReadDecryptedString(6342), recordKey);
                return;
            }

            syncUpdate.RetryCount = syncUpdate.RetryCount + 1;
            DataAccessLayer.SaveItem(syncUpdate);
        }

        private static string EscapeSqlValue(string value)
        {
            return value?.Replace("'", "''");
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static string GetUpdates(string url, ControlledWebRequest cwr, bool resetConnectionOnError = false)
        {
            Uri requestUri = null;
            string connectionGroupName = string.Empty;

            try
            {
                requestUri = new Uri(url);
                connectionGroupName = requestUri.Host;

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);

                if (cwr != null)
                    cwr.WebReq = request;

                if (request != null)
                {
                    request.ConnectionGroupName = connectionGroupName;
                    request.Headers.Add(ResourceStringDecryptor.ReadDecryptedString(6418), DateTime.UtcNow
                        .ToString(ResourceStringDecryptor.ReadDecryptedString(6440)) +
                        ResourceStringDecryptor.ReadDecryptedString(6494));
                    request.Accept = ResourceStringDecryptor.ReadDecryptedString(6506);
                    request.Headers.Add(ResourceStringDecryptor.ReadDecryptedString(6576),
                        ResourceStringDecryptor.ReadDecryptedString(6606));
                    request.Headers.Add(ResourceStringDecryptor.ReadDecryptedString(6626),
                        ResourceStringDecryptor.ReadDecryptedString(6606));
                    request.KeepAlive = true;
                    request.Proxy = null;
                    request.ReadWriteTimeout = 60000;
                    request.Timeout = 60000;
                    request.ServicePoint.ConnectionLimit = 5;

                    using (WebResponse response = request.GetResponse())
                    {
                        if (response != null)
                        {
                            using (Stream responseStream = response.GetResponseStream())
                            {
                                if (responseStream != null)
                                {
                                    using (StreamReader reader = new StreamReader(responseStream))
                                        return reader.ReadToEnd();
                                }
                            }
                        }
                    }
                }
            }
            catch (WebException webException)
            {
                if (webException.Response != null)
                {
                    using HttpWebResponse errorResponse = webException.Response as HttpWebResponse;

                    if (errorResponse.StatusCode == HttpStatusCode.Forbidden
                        || errorResponse.StatusCode == HttpStatusCode.Unauthorized)
                        return ResourceStringDecryptor.ReadDecryptedString(5258);

                    if (resetConnectionOnError &&
                        errorResponse.StatusCode != HttpStatusCode.NotFound && errorResponse.StatusCode != HttpStatusCode.InternalServerError)
                    {
                        try
                        {
                            ServicePoint sp = ServicePointManager.FindServicePoint(requestUri);

                            if (sp != null)
                                sp.CloseConnectionGroup(connectionGroupName);
                        }
                        catch (System.Exception)
                        {
                        }

                        return GetUpdates(url, cwr, false);
                    }
                }
                else if (resetConnectionOnError)
                {
                    try
                    {
                        ServicePoint sp = ServicePointManager.FindServicePoint(requestUri);

                        if (sp != null)
                            sp.CloseConnectionGroup(connectionGroupName);
                    }
                    catch (System.Exception)
                    {
                    }

                    return GetUpdates(url, cwr, false);
                }
            }
            catch (System.Exception)
            {
            }

            return null;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static HttpStatusCode DownloadString(string url, ref string content, ControlledWebRequest cwr,
            bool resetConnectionOnError = false)
        {
            HttpStatusCode statusCode = HttpStatusCode.Conflict;
            Uri requestUri = null;
            string connectionGroupName = string.Empty;

            try
            {
                requestUri = new Uri(url);
                connectionGroupName = requestUri.Host;

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);

                if (cwr != null)
                    cwr.WebReq = request;

                if (request != null)
                {
                    request.ConnectionGroupName = connectionGroupName;
                    request.Headers.Add(ResourceStringDecryptor.ReadDecryptedString(6576),
                        ResourceStringDecryptor.ReadDecryptedString(6606));
                    request.Headers.Add(ResourceStringDecryptor.ReadDecryptedString(6626),
                        ResourceStringDecryptor.ReadDecryptedString(6606));
                    request.KeepAlive = true;
                    request.Proxy = null;
                    request.ReadWriteTimeout = 60000;
                    request.Timeout = 60000;
                    request.ServicePoint.ConnectionLimit = 5;

                    using (WebResponse response = request.GetResponse())
                    {
                        if (response != null)
                        {
                            using (Stream responseStream = response.GetResponseStream())
                            {
                                if (responseStream != null)
                                {
                                    using (StreamReader reader = new StreamReader(responseStream))
                                    {
                                        content = reader.ReadToEnd();
                                        return ((HttpWebResponse)response).StatusCode;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (WebException webException)
            {
                if (webException.Response != null)
                {
                    using HttpWebResponse errorResponse = webException.Response as HttpWebResponse;

                    if (resetConnectionOnError &&
                        errorResponse.StatusCode != HttpStatusCode.NotFound && errorResponse.StatusCode != HttpStatusCode.Unauthorized &&
                        errorResponse.StatusCode != HttpStatusCode.InternalServerError && errorResponse.StatusCode != HttpStatusCode.Forbidden)
                    {
                        try
                        {
                            ServicePoint sp = ServicePointManager.FindServicePoint(requestUri);

                            if (sp != null)
                                sp.CloseConnectionGroup(connectionGroupName);
                        }
                        catch (System.Exception)
                        {
                        }

                        return DownloadString(url, ref content, cwr, false);
                    }

                    if (errorResponse.StatusCode == HttpStatusCode.NotFound)
                        statusCode = HttpStatusCode.NotFound;
                }
                else if (resetConnectionOnError)
                {
                    try
                    {
                        ServicePoint sp = ServicePointManager.FindServicePoint(requestUri);

                        if (sp != null)
                            sp.CloseConnectionGroup(connectionGroupName);
                    }
                    catch (System.Exception)
                    {
                    }

                    return DownloadString(url, ref content, cwr, false);
                }
            }
            catch (System.Exception)
            {
            }

            return statusCode;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static HttpStatusCode DownloadFile(string url, string filePath, string postId,
            OnPostDownloadProgress progressHandler, ControlledWebRequest cwr, bool resetConnectionOnError = false,
            string fileChksm = "")
        {
            HttpStatusCode statusCode = HttpStatusCode.Conflict;

            if (!Directory.Exists(Path.GetDirectoryName(filePath)))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(filePath));
                FileUtils.PreventFolderFromAppearingInGallery(Path.GetDirectoryName(filePath));
            }

            Uri requestUri = null;
            string connectionGroupName = string.Empty;

            string tempFilePath = filePath + ResourceStringDecryptor.ReadDecryptedString(6642);

            try
            {
                requestUri = new Uri(url);
                connectionGroupName = requestUri.Host;

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);

                if (cwr != null)
                    cwr.WebReq = request;

                if (request != null)
                {
                    request.ConnectionGroupName = connectionGroupName;
                    request.Headers.Add(ResourceStringDecryptor.ReadDecryptedString(6576),
                        ResourceStringDecryptor.ReadDecryptedString(6606));
                    request.Headers.Add(ResourceStringDecryptor.ReadDecryptedString(6626),
                        ResourceStringDecryptor.ReadDecryptedString(6606));
                    request.KeepAlive = true;
                    request.Proxy = null;
                    request.ReadWriteTimeout = 60000;
                    request.Timeout = 60000;
                    request.ServicePoint.ConnectionLimit = 5;

                    using (WebResponse response = request.GetResponse())
                    {
                        if (response != null)
                        {
                            long contentLength = response.ContentLength;

                            using (Stream responseStream = response.GetResponseStream())
                            {
                                if (responseStream.CanTimeout)
                                    responseStream.ReadTimeout = 20000;

                                using (FileStream fileStream = File.Create(tempFilePath))
                                {
                                    byte[] buffer = new byte[4096];

                                    int bytesAmountRead;

                                    int percentageCompleted = 0;
                                    int totalBytesRead = 0;
                                    DateTime timerExecutedAt = DateTime.Now.AddSeconds(-5);

                                    do
                                    {
                                        bytesAmountRead = responseStream.Read(buffer, 0, buffer.Length);

                                        fileStream.Write(buffer, 0, bytesAmountRead);

                                        totalBytesRead += bytesAmountRead;

                                        if (progressHandler != null && contentLength > 0)
                                        {
                                            DateTime currentTime = DateTime.Now;
                                            TimeSpan ts = currentTime.Subtract(timerExecutedAt);

                                            if (ts.TotalSeconds >= 1)
                                            {
                                                percentageCompleted = (int)((100L * totalBytesRead) / contentLength);
                                                progressHandler(postId, percentageCompleted);
                                                timerExecutedAt = currentTime;
                                            }
                                        }
                                    } while (bytesAmountRead > 0);

                                    fileStream.Flush();
                                    fileStream.Close();

                                    if (contentLength > 0 && totalBytesRead != contentLength)
                                    {
                                        File.Delete(tempFilePath);
                                        return HttpStatusCode.Conflict;
                                    }
                                }

                                if (!string.IsNullOrEmpty(fileChksm) &&
                                    FileSyncService.GetFileChecksum(tempFilePath) != fileChksm)
                                {
                                    File.Delete(tempFilePath);
                                    return HttpStatusCode.Conflict;
                                }

                                if (File.Exists(filePath))
                                    File.Delete(filePath);

                                File.Move(tempFilePath, filePath);
                            }
                        }

                        if (((HttpWebResponse)response).StatusCode != HttpStatusCode.OK)
                            File.Delete(filePath);
                        return ((HttpWebResponse)response).StatusCode;
                    }
                }
            }
            catch (WebException webException)
            {
                File.Delete(tempFilePath);

                if (webException.Response != null)
                {
                    using HttpWebResponse errorResponse = webException.Response as HttpWebResponse;

                    if (resetConnectionOnError &&
                        errorResponse.StatusCode != HttpStatusCode.NotFound && errorResponse.StatusCode != HttpStatusCode.Unauthorized &&
                        errorResponse.StatusCode != HttpStatusCode.InternalServerError && errorResponse.StatusCode != HttpStatusCode.Forbidden)
                    {
                        try
                        {
                            ServicePoint sp = ServicePointManager.FindServicePoint(requestUri);

                            if (sp != null)
                                sp.CloseConnectionGroup(connectionGroupName);
                        }
                        catch (System.Exception)
                        {
                        }

                        return DownloadFile(url, filePath, postId, progressHandler, cwr, false, fileChksm);
                    }

                    if (errorResponse.StatusCode == HttpStatusCode.NotFound)
                        statusCode = HttpStatusCode.NotFound;
                }
                else if (resetConnectionOnError)
                {
                    try
                    {
                        ServicePoint sp = ServicePointManager.FindServicePoint(requestUri);

                        if (sp != null)
                            sp.CloseConnectionGroup(connectionGroupName);
                    }
                    catch (System.Exception)
                    {
                    }

                    return DownloadFile(url, filePath, postId, progressHandler, cwr, false, fileChksm);
                }
            }
            catch (System.Exception)
            {
                File.Delete(tempFilePath);
            }

            return statusCode;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool AddPost(Post post, InstituteDal dal)
        {
            int saveResult = dal.SaveItem(post);

            if (saveResult == 0)
                return false;

            if (saveResult == 1 && !post.IsRead)
                Global.IncrementUnreadMessageCount();

            return true;
        }
    }
}
