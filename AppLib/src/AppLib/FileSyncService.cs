using System;
using System.Collections.Generic;
using System.Threading;
using Android.App;
using Android.Content;
using System.Net;
using System.IO;
using Android.Graphics;
using System.Security.Cryptography;
using Android.Media;
using System.Threading.Tasks;
using DortaZa;

namespace AppLib
{
    /// <summary>
    /// Not exported, so only this app can start it. Each start names a process type and a post id
    /// in its extras. Any other process type does nothing.
    /// </summary>
    [Service(Exported = false, Enabled = true)]
    public class FileSyncService : BaseStarterService
    {
        InstituteDal dalObj;
        ApplicationState shellState;

        /// <summary>
        /// Post ids waiting for download. Index 0 is the one the worker thread is on. Changed only
        /// while Locker is held.
        /// </summary>
        List<string> TaskIds;
        public Object Locker; // Just for safe locking

        public string TaskIdInProcess; //For the current task. It will use in case of request get cancelled.
        public bool IsCurrentPostInterrupted; //For the current task. It will use in case of interrupt a request.


        /// <summary>
        /// With WebReq cleared, the abort in CancelTask finds null and does nothing.
        /// </summary>
        public override void ExitService()
        {
            base.ExitService();
            shellState.WebRequestFileSync.WebReq = null;
        }

        /// <summary>
        /// A duplicate id only updates LatestStartId. A new id is saved as pending and queued in
        /// the DownloadQueue table before any thread starts, so the pending state is reported
        /// first.
        /// </summary>
        public void AddTask(string postId, int startId)
        {
            lock (Locker)
            {
                int existingTaskIndex = -1;
                for (int iPos = 0; iPos < TaskIds.Count; iPos++)
                {
                    if (TaskIds[iPos] == postId)
                    {
                        existingTaskIndex = iPos;
                        break;
                    }
                }

                if (existingTaskIndex == -1) //The postId can be already exist in the list.
                {
                    TaskIds.Add(postId);//Add the postId to list to download it after completing the current task.

                    //Adding status when a post gets under download queue.
                    Post tempPost = dalObj.GetItem<Post>(postId);
                    tempPost.State = (int)PostFileState.OnDevice_Downloading_Pending;
                    dalObj.SaveItem<Post>(tempPost);
                    DownloadProgressMessageHandler(tempPost.Key, (int)PostFileState.OnDevice_Downloading_Pending);

                    //Add the postId to the Queue table. It will be deleted from there when it is downloaded, but it is kept in case the app got closed.
                    DownloadQueue queue = new DownloadQueue();
                    queue.Key = postId;
                    dalObj.SaveItem<DownloadQueue>(queue);

                    // A thread starts only when ServiceThread is null. Otherwise the running
                    // thread reaches this id through RemoveTask.
                    if (ServiceThread == null)
                    {
                        AcquireWakeLock();
                        TaskIdInProcess = TaskIds[0];
                        IsCurrentPostInterrupted = false;

                        ServiceThread = new Thread(ThreadFunction); //To download the current task.
                        ServiceThread.Start();
                    }
                }

                LatestStartId = startId;
            }
        }

        /// <summary>
        /// Drops the finished head and its queue row, then moves TaskIdInProcess to the next id
        /// with the interrupt flag cleared.
        /// </summary>
        public bool RemoveTask() //return false only if the TaskIds list is empty.
        {
            lock (Locker)
            {
                bool blnFinish = true; //If it return false It mean Task list is empty.

                if (TaskIds.Count > 0)
                {
                    String removedPostId = TaskIds[0];
                    TaskIds.RemoveAt(0);

                    dalObj.ExecuteScalerValue<int>(DataLayerMessages.DeletePostQueueSql, removedPostId); //Remove the postId from the Queue table after downloading it.
                }

                if (TaskIds.Count == 0)
                {
                    ExitService();
                    blnFinish = false;
                }
                else
                {
                    TaskIdInProcess = TaskIds[0];
                    IsCurrentPostInterrupted = false;
                }

                return blnFinish;
            }
        }


        /// <summary>
        /// If the head is being downloaded, it is only flagged and its request aborted. Any other
        /// queued id is removed and marked cancelled now. An id not in the queue is still marked
        /// cancelled.
        /// </summary>
        public void CancelTask(string postId, int startId)
        {
            lock (Locker)
            {
                int existingTaskIndex = -1;
                for (int iPos = 0; iPos < TaskIds.Count; iPos++)
                {
                    if (TaskIds[iPos] == postId)
                    {
                        existingTaskIndex = iPos;
                        break;
                    }
                }

                // Cannot remove the first element. But it check for the element (Post) which is downloading in the current thread and interrupt it but dosent remove it from the list. The list will be removed after returning from sync of the class.
                if (existingTaskIndex > -1)
                {
                    // Index 0 with no thread running goes to the else branch and is removed like
                    // any other queued id.
                    if (existingTaskIndex == 0 && ServiceThread != null)
                    {
                        if (!IsCurrentPostInterrupted)
                        {
                            // The abort runs on a pool task, so Abort never runs while Locker is
                            // held. Errors from it are swallowed.
                            Task.Run(() => { try { if (shellState.WebRequestFileSync.WebReq != null) shellState.WebRequestFileSync.WebReq.Abort(); } catch (Exception) { } }); //this will abort the current request for post.
                            // A second cancel of the same head does not abort again.
                            // taskOnFileDownload reads this flag after DownloadFile returns.
                            IsCurrentPostInterrupted = true;
                        }
                    }
                    else
                    {
                        TaskIds.RemoveAt(existingTaskIndex);
                        Post tempPost = dalObj.GetItem<Post>(postId);
                        tempPost.State = (int)PostFileState.OnDevice_Downloading_Cancelled;
                        dalObj.SaveItem<Post>(tempPost);
                        DownloadProgressMessageHandler(tempPost.Key, (int)PostFileState.OnDevice_Downloading_Cancelled);
                        dalObj.ExecuteScalerValue<int>(DataLayerMessages.DeletePostQueueSql, postId); //Remove the postId from the Queue table.
                    }
                }
                else//mark the post as cancelled in case when it's actually not exist in the downloading list.
                {
                    Post tempPost = dalObj.GetItem<Post>(postId);
                    tempPost.State = (int)PostFileState.OnDevice_Downloading_Cancelled;
                    dalObj.SaveItem<Post>(tempPost);
                    DownloadProgressMessageHandler(tempPost.Key, (int)PostFileState.OnDevice_Downloading_Cancelled);
                }

                LatestStartId = startId;
                if(TaskIds.Count == 0)
                {
                    ExitService();
                }
            }
        }

        public void ThreadFunction() //Keeps going until RemoveTask reports an empty list, because the download queue can be incresed meanwhile.
        {
            while (true)
            {
                // Read without Locker. RemoveTask sets it under the lock before the next pass.
                if (!string.IsNullOrEmpty(TaskIdInProcess))
                {
                    Post post = dalObj.GetItem<Post>(TaskIdInProcess);
                    // A missing post (ID 0) or an outgoing one is skipped but still removed by
                    // RemoveTask.
                    if (post.ID != 0 && post.Direction == (int)PostFileDirection.In)
                    {
                        taskOnFileDownload(post);
                    }
                }

                if(RemoveTask() == false)
                {
                    break;
                }
            }
        }


        public override void OnCreate()
        {
            base.OnCreate();
            Locker = new Object();
            TaskIds = new List<string>();
        }

        /// <summary>
        /// NotSticky: the system does not restart the service after the process is killed. Queued
        /// ids stay in the DownloadQueue table.
        /// </summary>
        public override StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
        {
            DortaZa.Application appObj = (DortaZa.Application)Application;
            shellState = appObj.MainAppState;
            dalObj = (InstituteDal)shellState.InstDal;

            String ServiceProcessType = intent.GetStringExtra(DataLayerMessages.ExtraKeyProcessType);
            String PostId = intent.GetStringExtra(DataLayerMessages.ExtraKeyPostId);

            if (ServiceProcessType == DataLayerMessages.ProcessTypeAdd)
            {
                AddTask(PostId, startId);
            }
            else if (ServiceProcessType == DataLayerMessages.ProcessTypeCancel)
            {
                CancelTask(PostId, startId);
            }

            return StartCommandResult.NotSticky;
        }



        /// <summary>
        /// PostFileState values are passed here as well as percentages, and any of them above 99 is
        /// also reported as 99.
        /// </summary>
        public void DownloadProgressMessageHandler(string postId, int percentageCompleted)
        {
            if (percentageCompleted > 99)//100% is reported only through the completed state.
            {
                percentageCompleted = 99;
            }

            if (shellState.BeingDownloadedPostId == postId)
            {
                shellState.BeingDownloadedState = percentageCompleted;
            }

            shellState.UpdatePostProgress(postId, percentageCompleted);
        }



        bool taskOnFileDownload(Post p)
        {
            p.State = (int)PostFileState.OnDevice_Downloading_InProcess;
            dalObj.SaveItem<Post>(p);
            DownloadProgressMessageHandler(p.Key, (int)PostFileState.OnDevice_Downloading_InProcess);

            string filePath = System.IO.Path.Combine(new string[] { shellState.MessageFilesPath, p.LocalImageFileName });
            // Lets progress callbacks update BeingDownloadedState only for this post. It is
            // cleared as soon as DownloadFile returns.
            shellState.BeingDownloadedPostId = p.Key;
            shellState.BeingDownloadedState = (int)PostFileState.OnDevice_Downloading_InProcess;
            PostFields pfObj;
            string fileChecksum = string.Empty;
            // With no PostFields row the checksum stays empty.
            if ((pfObj = dalObj.GetItem<PostFields>(p.Key)).ID != 0)
            {
                fileChecksum = pfObj.FileChecksum;
            }

            HttpStatusCode httpStatus = InstMsgSyncService.DownloadFile(shellState.StorageUrl + shellState.MessageStorageId + DataLayerMessages.UploadDirMessageAttachments + p.ResId, filePath, p.Key, DownloadProgressMessageHandler, shellState.WebRequestFileSync, true, fileChecksum);
            shellState.BeingDownloadedPostId = string.Empty;

            if (IsCurrentPostInterrupted) //Cancelled while downloading: whatever the download gave is dropped.
            {
                File.Delete(filePath);
                p.State = (int)PostFileState.OnDevice_Downloading_Cancelled;
                dalObj.SaveItem<Post>(p);
                DownloadProgressMessageHandler(p.Key, (int)PostFileState.OnDevice_Downloading_Cancelled);
            }
            else if (httpStatus == HttpStatusCode.OK)
            {
                // Thumbnail and audio-duration failures are ignored, and the post is still marked
                // completed.
                try
                {
                    if (p.Type == (int)PostType.Image)
                    {
                        Bitmap bmp = Imaging.DecodeBitmap(filePath);
                        if (bmp != null)
                        {
                            // The thumbnail goes to ThumbnailImagesPath under the same file name,
                            // as JPEG at quality 80.
                            Imaging.CompressBitmapToFileEx(bmp, System.IO.Path.Combine(new string[] { shellState.ThumbnailImagesPath, p.LocalImageFileName }), Bitmap.CompressFormat.Jpeg, 80);
                            bmp.Dispose();
                        }
                    }
                    else if (p.Type == (int)PostType.Audio && p.FileExtension.ToLower() == DataLayerMessages.DefaultAudioFileExtension)
                    {
                        try
                        {
                            using (var player = new MediaPlayer())
                            {
                                player.SetDataSource(filePath);
                                player.Prepare();
                                // AudioDurationInMs is saved together with the completed state
                                // below.
                                p.AudioDurationInMs = player.Duration;
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                catch (Exception)
                {
                }

                p.State = (int)PostFileState.OnDevice_Downloading_Completed;
                dalObj.SaveItem<Post>(p); //Save the LocalImage path only after processing
                DownloadProgressMessageHandler(p.Key, (int)PostFileState.OnDevice_Downloading_Completed);
            }
            else if (httpStatus == (HttpStatusCode)TuneConstants.HTTP_CODE_416)//File is already downloaded completely.
            {
                p.State = (int)PostFileState.OnDevice_Downloading_Completed;
                dalObj.SaveItem<Post>(p);
                DownloadProgressMessageHandler(p.Key, (int)PostFileState.OnDevice_Downloading_Completed);
            }
            else
            {
                p.State = (int)PostFileState.OnDevice_Downloading_Error;
                dalObj.SaveItem<Post>(p);
                DownloadProgressMessageHandler(p.Key, (int)PostFileState.OnDevice_Downloading_Error);
            }
            // Always returns true. The outcome is recorded only in the post state.
            return true;
        }


        /// <summary>
        /// Returns SHA-256 as 64 lowercase hex characters, two per byte, so bytes 0x0a 0xff give
        /// "0aff". Any failure, such as a missing file, returns an empty string.
        /// </summary>
        public static string GetFileChecksum(string filePath)
        {
            string finalChecksum = string.Empty;
            FileStream fs = null;

            try
            {
                fs = new FileStream(filePath, FileMode.Open);
                fs.Position = 0;
                byte[] hashDigest = SHA256.Create().ComputeHash(fs);
                for (int i = 0; i < hashDigest.Length; i++)
                {
                    finalChecksum += string.Format("{0:x2}", hashDigest[i]);
                }
            }
            catch (Exception)
            {
            }

            if (fs != null)
            {
                fs.Close();
            }

            return finalChecksum;
        }
    }

}
