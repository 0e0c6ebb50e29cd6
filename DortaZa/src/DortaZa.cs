/*
 * Holds application state for an Android client: configuration strings, storage and app URLs
 * derived from stored ids, two lazily created web request holders, a download-progress callback,
 * and helpers for the screen wake lock and the window's secure flag. The derived URL and id
 * properties are computed again on every read, so changing InstCode, StorageId or StorageUrlFormat
 * changes later results. AcquireWakeLock and ReleaseWakeLock share the WakeLock property:
 * acquiring does nothing while a lock is held, and releasing clears it so the next acquire builds
 * a new lock.
 */
using System.Net;
using Android.OS;
using Android.Views;

namespace DortaZa
{
    public class ApplicationState
    {
        private string packageName;
        private string mainActivityName;
        private string installationId;
        private int lastOpenedPostCount;

        // GCM Environment related state object values.
        public string PackageName
        {
            set => packageName = value;
        }
        public int AppInternalVersion
        {
            get;
            set;
        }
        public string GcmId1
        {
            get;
            set;
        }
        public string GcmId2
        {
            get;
            set;
        }
        public string MainActivityName
        {
            set => mainActivityName = value;
        }
        public int NotiticationIconResId
        {
            get;
            set;
        }

        public string PNGeneral
        {
            set;
            get;
        }
        public string PKGcmToken
        {
            get;
            set;
        }
        public string PKInstallationId
        {
            set => installationId = value;
        }

        /// <summary>
        /// The base body does nothing, so a derived class can override this and the method below to
        /// give them behavior.
        /// </summary>
        public virtual void InitRegisterGcmTokenToServer()
        {
        }

        public virtual void CheckAndRegisterGcmTokenToServerIfRequired()
        {
        }

        public string InstCode
        {
            get;
            set;
        }

        /// <summary>
        /// Starts as an empty string rather than null.
        /// </summary>
        private string apiUrl = "";


        public string ApiUrl
        {
            get => apiUrl;
            set => apiUrl = value;
        }

        private string StoredCloudStorageId { get; }

        public string CloudStorageId
        {
            get
            {
                // Falls back to "Default" when the stored id is null or empty.
                return (string.IsNullOrEmpty(StoredCloudStorageId)) ? "Default" : StoredCloudStorageId;
            }
        }
        public string StorageUrl
        {
            get
            {
                return string.Format(StorageUrlFormat, CloudStorageId);
            }
        }
        /// <summary>
        /// {0} is the cloud storage id.
        /// </summary>
        public string StorageUrlFormat { get; set; } = "https://{0}.storage.example";

        public string applicationUrl
        {
            get;
        }
        public string AppUrl
        {
            get
            {
                return (!string.IsNullOrEmpty(applicationUrl)) ? applicationUrl : string.Format("https://{0}.app.example", InstCode);
            }
        }

        public string StorageId
        {
            get;
            set;
        }
        public string MessageStorageId
        {
            get
            {
                // StorageId "s1" gives "s1/CCX"; a null or empty StorageId gives "" instead of a
                // bare "/CCX".
                return (string.IsNullOrEmpty(StorageId)) ? "" : StorageId + "/CCX";
            }
        }
        public string VolatileStorageId
        {
            get
            {
                return (string.IsNullOrEmpty(StorageId)) ? "" : StorageId + "/CVR";
            }
        }

        public object InstDal
        { 
            get;
            set; 
        }

        public bool IsMsgSyncCallInProgress
        { 
            get;
            set;
        }


        protected ControlledWebRequest wrSyncService;
        protected ControlledWebRequest wrFileSync;

        public ControlledWebRequest WebRequestSyncService
        {
            get
            {
                // The instance is created on first access and the same one is returned afterwards;
                // the file-sync property below keeps a separate instance.
                while (wrSyncService == null)
                    wrSyncService = new ControlledWebRequest();
                return wrSyncService;
            }
        }
        public ControlledWebRequest WebRequestFileSync
        {
            get
            {
                while (wrFileSync == null)
                    wrFileSync = new ControlledWebRequest();
                return wrFileSync;
            }
        }

        public string BeingDownloadedPostId { get; set; }

        public int BeingDownloadedState { get; set; }

        public OnPostDownloadProgress OnPostDownloadProgress {get;set;}

        /// <summary>
        /// Forwards download progress to the registered callback, if one is set, with the same post
        /// id and percentage.
        /// </summary>
        public void UpdatePostProgress(string postId, int percentageCompleted)
        {
            try
            {
                if (OnPostDownloadProgress != null)
                {
                    try
                    {

                        OnPostDownloadProgress(postId, percentageCompleted);
                    }
                    catch (global::System.Exception)
                    {
                    }
                }
            }
            catch (global::System.Exception)
            {
            }
        }
        public string TempStoragePath { get; set; }
        public string MessageFilesPath { get; set; }
        public string ThumbnailImagesPath { get; set; }

        public int LastOpenedPostCount { set => lastOpenedPostCount = value; }
        public RegUserInfo GetRegisteredUserInfo()
        {
            // Each field is read from the preference store under PlatformUtils.AppName, passing ""
            // as the fallback for a missing value.
            return new RegUserInfo { 
                MobileNo = PlatformUtils.GetStringPreference(PlatformUtils.AppName, "MobileNo", ""),
                Key = PlatformUtils.GetStringPreference(PlatformUtils.AppName, "Key", ""),
                Token = PlatformUtils.GetStringPreference(PlatformUtils.AppName, "Token", "")
            };
        }

        public bool FinishOnPause { get; set; }


        public PowerManager.WakeLock WakeLock { get; set; }


        public bool AcquireWakeLock(Activity act)
        {
            // Returns true at once while a lock is already held, so repeated calls never stack
            // locks.
            if (WakeLock != null) return true;

            bool acquired = true;
            try
            {

                PowerManager pm = PowerManager.FromContext(act);
                // The lock dims the screen rather than keeping it at full brightness, and it turns
                // the screen on when it is acquired.
                WakeLock = pm.NewWakeLock(WakeLockFlags.ScreenDim | WakeLockFlags.AcquireCausesWakeup,
                                                        "PChatMobile: WakeLock tag");

                WakeLock.Acquire();

            }
            catch (global::System.Exception)
            {
                // A lock created but not acquired is dropped, so a later call tries again.
                WakeLock = null;
                acquired = false;
            }

            return acquired;
        }


        public void ReleaseWakeLock()
        {
            // The finally block always sets WakeLock to null, so this loop runs at most once, and
            // a failed Release still leaves the property cleared for the next AcquireWakeLock.
            while (WakeLock != null)
            {
                try
                {
                    WakeLock.Release();
                }
                catch (global::System.Exception)
                {
                }
                finally
                {
                    WakeLock = null;
                }
            }
        }

        public void AcquireActivitySecurity(Activity act)
        {
            try
            {
                // Android's secure window flag keeps the window's content out of screenshots and
                // non-secure displays; failures here are swallowed.
                act.Window.AddFlags(WindowManagerFlags.Secure);
            }
            catch (global::System.Exception)
            {
            }
        }
        public void ReleaseActivitySecurity(Activity act)
        {
            try
            {
                // Clearing the flag undoes AcquireActivitySecurity for the same activity.
                act.Window.ClearFlags(WindowManagerFlags.Secure);
            }
            catch (global::System.Exception)
            {
            }
        }
    }
    /// <summary>
    /// Wraps an HttpWebRequest in a public field that stays null until a caller assigns it.
    /// </summary>
    public class ControlledWebRequest
    {
        public HttpWebRequest WebReq;

    }
    /// <summary>
    /// Carries the three stored registration values returned by GetRegisteredUserInfo.
    /// </summary>
    public class RegUserInfo
    {
        public string MobileNo { get; set; }
        public string Key { get; set; }
        public string Token { get; set; }
    }
}
