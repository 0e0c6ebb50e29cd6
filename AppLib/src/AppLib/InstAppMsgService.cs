using System;
using System.Collections.Generic;
using Android.App;
using Android.Content;
using System.IO;
using DortaZa;

namespace AppLib
{
    [Service(Exported = false, Enabled = true)]
    public class InstAppMsgService : BaseIntentService
    {
        public InstAppMsgService() : base("InstAppMsgService")
        {
        }

        ApplicationState shellState;
        protected override void OnHandleIntent(Intent intent)
        {
            base.OnHandleIntent(intent);

            DortaZa.Application appObj = (DortaZa.Application)Application;
            shellState = appObj.MainAppState;

            AcquireWakeLock();

            try
            {
                switch (ServiceCommand)
                {
                    case DataLayerMessages.ProcessCommandAppPostClear:
                        {
                            string PostId = intent.GetStringExtra(DataLayerMessages.ExtraKeyClearPostId) ?? "";
                            string Sql;
                            if (string.IsNullOrEmpty(PostId))
                            {
                                Sql = DataLayerMessages.SqlSelectInstMsgsClearAllSql;
                            }
                            else
                            {
                                Sql = DataLayerMessages.SqlSelectInstMsgsTillPostSql + PostId.Replace("'", "''") + DataLayerMessages.SqlTillPostEndSql;
                            }

                            List<Post> postList = ((InstituteDal)shellState.InstDal).QueryRecords<Post>(Sql);
                            string FilePath = Path.Combine(new string[] { shellState.MessageFilesPath }); //we know the complete path of file that we want to delete :) .. no need to iterate thru everything
                            string ThumbnailFilePath = Path.Combine(new string[] { shellState.ThumbnailImagesPath });
                            string fileDelPath;
                            foreach (Post p in postList)
                            {
                                // lets now delete the file
                                if (p.Type == (int)PostType.Image || p.Type == (int)PostType.Audio)
                                {
                                    fileDelPath = Path.Combine(FilePath, p.LocalImageFileName);
                                    if (File.Exists(fileDelPath))
                                        File.Delete(fileDelPath);
                                }

                                if (p.Type == (int)PostType.Image)
                                {
                                    fileDelPath = Path.Combine(ThumbnailFilePath, p.LocalImageFileName);
                                    if (File.Exists(fileDelPath))
                                        File.Delete(fileDelPath);
                                }
                            }


                            if (string.IsNullOrEmpty(PostId))
                            {
                                Sql = DataLayerMessages.SqlUpdateUnreadInstMsgsClearSql;
                            }
                            else
                            {
                                Sql = DataLayerMessages.SqlUpdateUnreadInstMsgsTillPostSql + PostId.Replace("'", "''") + DataLayerMessages.SqlTillPostEndSql;
                            }

                            //update unread count
                            ((InstituteDal)shellState.InstDal).ExecuteScalerValue<int>(Sql);

                            Global.ResetUnreadMessageCount();

                            BroadcastCompletion(DataLayerMessages.IntentInstMsgsRefreshAction, 1, TuneConstants.HTTP_CODE_200, "");
                            //Inform forum that thread can be rebuilt for all thread which has at least one message.
                            if (PostId.IndexOf(DataLayerMessages.MsgSqlResThread, StringComparison.OrdinalIgnoreCase) == -1)
                                BroadcastCompletion(DataLayerMessages.IntentInstMsgAttachmentDeletedAction, 1, TuneConstants.HTTP_CODE_200, PostId);
                            break;
                        }
                    case DataLayerMessages.ProcessCommandAppClearAll://this is only happening if te user deletes all the in Inst Msgs
                        {
                            string Sql = DataLayerMessages.SqlSelectInstMsgsClearAllSql;
                            List<Post> postList = ((InstituteDal)shellState.InstDal).QueryRecords<Post>(Sql);
                            string FilePath = Path.Combine(new string[] { shellState.MessageFilesPath }); //we know the complete path of file that we want to delete :) .. no need to iterate thru everything
                            string ThumbnailFilePath = Path.Combine(new string[] { shellState.ThumbnailImagesPath });
                            string fileDelPath;
                            foreach (Post p in postList)
                            {
                                // we need to delete the downloaded file
                                if (p.Type == (int)PostType.Image || p.Type == (int)PostType.Audio)
                                {
                                    fileDelPath = Path.Combine(FilePath, p.LocalImageFileName);
                                    if (File.Exists(fileDelPath))
                                        File.Delete(fileDelPath);
                                }

                                // we need to delete the thumbnail
                                if (p.Type == (int)PostType.Image)
                                {
                                    fileDelPath = Path.Combine(ThumbnailFilePath, p.LocalImageFileName);
                                    if (File.Exists(fileDelPath))
                                        File.Delete(fileDelPath);
                                }
                            }

                            Sql = DataLayerMessages.SqlUpdateUnreadInstMsgsClearSql;

                            //update unread count
                            ((InstituteDal)shellState.InstDal).ExecuteScalerValue<int>(Sql);

                            ((InstituteDal)shellState.InstDal).ExecuteScalerValue<int>(DataLayerMessages.SqlDeleteMessagesAndResponseSql);
                            ((InstituteDal)shellState.InstDal).ExecuteScalerValue<int>(DataLayerMessages.SqlDeleteUnprocMessagesSql);
                            Global.ResetUnreadMessageCount();

                            PlatformUtils.SetStringPreference(DataLayerMessages.PrefFileIntitute, DataLayerMessages.PrefKeyResetMessageIdFromServer, DataLayerMessages.DefaultResetMessageId);
                            BroadcastCompletion(DataLayerMessages.IntentInstMsgsRefreshAction, 1, TuneConstants.HTTP_CODE_200, "");
                            break;
                        }
                    case DataLayerMessages.ProcessCommandAppCleanupTmpDir:
                        //Delete temp directory files
                        string[] fileArray = Directory.GetFiles(Path.Combine(shellState.TempStoragePath, "Audio"));

                        try
                        {
                            for (int i= 0; i< fileArray.Length; i++)
                            {
                                File.Delete(fileArray[i]);
                            }
                        }
                        catch (Exception) { }
                        break;
                }
            }
            catch (Exception) { }

            ReleaseWakeLock();
        }
    }
}
