/*
 * Hosts a Cordova web view inside an Android fragment and gives the hosted page native services:
 * file storage in per-container folders under the app data directory, AES encryption of stored
 * data, downloading and opening stored files, clipboard access, a multi-window check, and
 * launching browser, share, doc viewer and message activities. The host sets the configuration
 * properties and FragmentView, attaches the fragment, calls Initialize, then PrepareResources and
 * LoadUrl. Every storage method checks its path with IsInsideStorage before touching disk, and the
 * encrypted variants all derive one key from GetPassphrase and GetSalt. Methods given a
 * CallbackContext answer with Status.Ok even when their work failed, so the page sees failure only
 * as empty content.
 */
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using System;
using Org.Apache.Cordova;
using Org.Apache.Cordova.Engine;
using System.Threading.Tasks;
using DortaZa;
using System.Text;
using System.Security.Cryptography;
using System.IO;
using Org.Json;
using ErpAppShell;

namespace AppLib
{
    public class ErpAppWebFragment : Fragment
    {
        /// <summary>
        /// Created in Initialize; LoadUrl dereferences it, so LoadUrl before Initialize throws.
        /// </summary>
        CordovaWebViewImpl mCordovaWebView = null;
        /// <summary>
        /// Null until Initialize looks it up in FragmentView; SetBrowserVisibility checks for null,
        /// while OnDestroy relies on its catch instead.
        /// </summary>
        SystemWebView mSystemWebView = null;

        /// <summary>
        /// Built in Initialize from the values of PackVersion and HomePageName at that moment;
        /// ResourcePrepared, PrepareResources and DownloadThemeAsync all go through it and throw if
        /// Initialize has not run.
        /// </summary>
        ErpWebViewClient mWebViewClient = null;
        private int _PackVersion = 0;
        private string _HomePageName;
        private string _WebSource;
        private string _ApiUrl;
        private string _InstTitle;
        private string _InstCode;
        private string _TrackingPageId;
        private int _AppInternalVersion = 0;
        private string _StorageUrl;
        private string _VolatileStorageId;
        private string _TempStoragePath;
        /// <summary>
        /// Created in the constructor with a reference back to this fragment, then handed to the
        /// Cordova web view in Initialize.
        /// </summary>
        ErpAppWebFragmentCordovaInterface mCordovaInterface = null;

        Activity _RootActivity = null;
        View _FragmentView = null;
        /// <summary>
        /// Holds the indicator only while OpenLocalResource waits for a download; it is reset to
        /// null afterwards.
        /// </summary>
        StrictProgressIndicator mProgressIndicator = null;

        public int PackVersion { get { return _PackVersion; } set { _PackVersion = value; } }
        /// <summary>
        /// Read in OnCreate to build WebSource and again in Initialize for the web view client, so
        /// it must be set before the fragment is created.
        /// </summary>
        public string HomePageName { get { return _HomePageName; } set { _HomePageName = value; } }

        /// <summary>
        /// OnCreate overwrites this, so a value set earlier is lost; assign it after OnCreate to
        /// load a different page.
        /// </summary>
        public string WebSource { get { return _WebSource; } set { _WebSource = value; } }

        public string ApiUrl { get { return _ApiUrl; } set { _ApiUrl = value; } }
        public string InstTitle { get { return _InstTitle; } set { _InstTitle = value; } }
        public string InstCode { get { return _InstCode; } set { _InstCode = value; } }
        public string TrackingPageId { get { return _TrackingPageId; } set { _TrackingPageId = value; } }
        public int AppInternalVersion { get { return _AppInternalVersion; } set { _AppInternalVersion = value; } }

        /// <summary>
        /// OpenLocalResource joins StorageUrl, VolatileStorageId, "/" and the file name with no
        /// separator after StorageUrl: "base/", "v1" and "a.pdf" give "base/v1/a.pdf", so
        /// StorageUrl must end with any separator it needs.
        /// </summary>
        public string StorageUrl { get { return _StorageUrl; } set { _StorageUrl = value; } }
        public string VolatileStorageId { get { return _VolatileStorageId; } set { _VolatileStorageId = value; } }
        /// <summary>
        /// Folder where OpenLocalResource names the copy it hands to another app for non-image
        /// files.
        /// </summary>
        public string TempStoragePath { get { return _TempStoragePath; } set { _TempStoragePath = value; } }

        /// <summary>
        /// Set by OnAttach; toasts, intent helpers, system services and asset reads all go through
        /// it.
        /// </summary>
        public Activity RootActivity { get { return _RootActivity; } set { _RootActivity = value; } }

        public View FragmentView { get { return _FragmentView; } set { _FragmentView = value; } }

        public ErpAppWebFragment()
        {
            mCordovaInterface = new ErpAppWebFragmentCordovaInterface(this);
        }

        public virtual void OnSetAppCloseMode(int mode)
        {
        }

        //---if app context wake lock is granted
        public virtual bool OnWakeLockAcquired()
        {
            return false;
        }

        //---as and when wake lock is released
        public virtual void OnWakeLockReleased()
        {
        }

        //---if security verification is acquired
        public virtual void OnSecurityAcquired()
        {
        }

        //---as and when security verification is released
        public virtual void OnSecurityReleased()
        {
        }

        /// <summary>
        /// Casts the platform activity to the Activity type in scope, on which this class calls
        /// ShowToast and the intent getters; attaching to an activity of another type throws
        /// InvalidCastException.
        /// </summary>
        public override void OnAttach(Android.App.Activity activity)
        {
            base.OnAttach(activity);
            this.RootActivity = (Activity)activity;
        }

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            // The address is derived only from HomePageName, so an empty or null name still yields
            // a URL, just an unusable one.
            this.WebSource = string.Format("https://{0}.app-host.example/index.html", this.HomePageName);
        }

        public override void OnDestroy()
        {
            base.OnDestroy();

            try
            {
                // Any exception is swallowed here, including the NullReferenceException raised
                // when Initialize never ran.
                this.mSystemWebView.CordovaWebView.HandleDestroy();
            }
            catch (System.Exception cex)
            {
            }
        }

        //---on attach of view to fragment
        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState) 
        {
            // Adds no view of its own; Initialize finds the web view through the FragmentView
            // property, which must be set first.
            return base.OnCreateView(inflater, container, savedInstanceState);
        }

        //---submit exit quest
        public virtual void InitExit()
        {
        }

        //---fragment view intialization
        public void Initialize(View view, int resId, OnHomePageLoaded delOnContentLoaded)
        {
            // Config is parsed from the application context and the plugin entry added before Init
            // receives the list, so the page can reach this fragment through the plugin named
            // ErpFragmentPG.
            ConfigXmlParser configXml = new ConfigXmlParser();
            configXml.Parse(Android.App.Application.Context);
            configXml.PluginEntries.Add(new PluginEntry("ErpFragmentPG", new ErpFragmentPG(this)));

            this.mSystemWebView = (SystemWebView)this.FragmentView.FindViewById(resId);
            // The browser starts hidden; the host reveals it through SetBrowserVisibility once
            // content is ready.
            this.mSystemWebView.Visibility = ViewStates.Invisible;
            SystemWebViewEngine engine = new SystemWebViewEngine(this.mSystemWebView);

            this.mCordovaWebView = new CordovaWebViewImpl(engine);

            mWebViewClient = new ErpWebViewClient(this, engine, this.PackVersion, this.HomePageName, delOnContentLoaded);
            // The client is attached before Init so that the first load is already routed through
            // it.
            this.mSystemWebView.SetWebViewClient(mWebViewClient);
            
            this.mCordovaWebView.Init(this.mCordovaInterface, configXml.PluginEntries, configXml.Preferences);

            //---clear cahce before login page initial load start
            this.mCordovaWebView.ClearCache();
        }

        public bool ResourcePrepared
        {
            get
            {
                // Throws NullReferenceException before Initialize, since the client is created
                // there.
                return this.mWebViewClient.IsResourceMapLoaded;
            }
        }

        public void PrepareResources()
        {
            this.mWebViewClient.LoadResourceMap();
        }

        public void LoadUrl()
        {
            // Loads whatever WebSource holds now, normally the address OnCreate built.
            this.mCordovaWebView.LoadUrl(this.WebSource);
        }

        public void SetBrowserVisibility(ViewStates state)
        {
            // Before Initialize this is a no-op; failures setting visibility are swallowed.
            if (this.mSystemWebView != null)
            {
                try
                {
                    this.mSystemWebView.Visibility = state;
                }
                catch (System.Exception cex)
                {
                }
            }
        }

        public async Task<string> DownloadThemeAsync(string serverEndPoint, string themeCssEndPoint, FileTransferProgressIndicator progressHandler)
        {
            // Pure delegation; the client owns the download and returns its string result.
            return await this.mWebViewClient.DownloadThemeAsync(serverEndPoint, themeCssEndPoint, progressHandler);
        }

        //---directly open locally stored resource file
        public async void OpenLocalResource(string container, string resFileName,
            string extension, string shareTitle = "", string title1 = "", string title2 = "",
            string title3 = "", string title4 = "", string title5 = "")
        {
            // Set inside the background task when the download fails, so the later "not available"
            // toast is not shown on top of the failure toast.
            bool errorDisplayed = false;

            if (string.IsNullOrEmpty(extension)) return;
            // Extensions are compared with a leading dot in lower case: " .JPG " becomes ".jpg"; a
            // whitespace-only value becomes empty and ends the call.
            extension = extension.Trim().ToLower();
            if (string.IsNullOrEmpty(extension)) return;

            string localFilePath = System.IO.Path.Combine(PlatformUtils.GetAppDataDirectoryPath(), "AppDataStorage");
            // The path check runs before any folder is created, so an escaping container or name
            // cannot create directories outside the storage root.
            if (this.IsInsideStorage(localFilePath, container, resFileName) == false)
            {
                this.RootActivity.ShowToast("File not available", ToastLength.Short, GravityFlags.Center);
                return;
            }

            if (System.IO.Directory.Exists(localFilePath) == false)
            {
                System.IO.Directory.CreateDirectory(localFilePath);
            }

            localFilePath = System.IO.Path.Combine(localFilePath, container);
            if (System.IO.Directory.Exists(localFilePath) == false)
            {
                System.IO.Directory.CreateDirectory(localFilePath);
            }

            localFilePath = System.IO.Path.Combine(localFilePath, resFileName);
            // A file already stored locally is reused; only a missing one is fetched.
            if (System.IO.File.Exists(localFilePath) == false)
            {
                this.mProgressIndicator = new StrictProgressIndicator(this.RootActivity);
                this.mProgressIndicator.Show("Retrieving file");

                string filePath = localFilePath;

                // The blocking WebClient call runs off the calling thread; its failure toast is
                // sent back with RunOnUiThread, and every exception is caught inside the task, so
                // the await below never throws.
                Task task = Task.Run(() =>
                {
                    try
                    {
                        string downloadURL = this.StorageUrl + this.VolatileStorageId + "/" + resFileName;

                        //---download file to local str path using web client
                        System.Net.WebClient webClient = new System.Net.WebClient();
                        webClient.DownloadFile(new System.Uri(downloadURL), filePath);
                    }
                    catch (System.Exception cex)
                    {
                        errorDisplayed = true;
                        this.RootActivity.RunOnUiThread(delegate()
                        {
                            this.RootActivity.ShowToast("Failed to download file", ToastLength.Short, GravityFlags.Center);
                        });
                    }
                });
                ////---close progress indicator only after download completes
                await task;

                // The indicator closes whether the download succeeded or not.
                if (this.mProgressIndicator != null)
                {
                    this.mProgressIndicator.Cancel();
                    this.mProgressIndicator = null;
                }
            }

            // Checks again because a failed download leaves no file, and in that case the failure
            // toast has already been shown.
            if (System.IO.File.Exists(localFilePath) == false)
            {
                if (errorDisplayed == false)
                {
                    this.RootActivity.ShowToast("File not available", ToastLength.Short, GravityFlags.Center);
                }
                return;
            }

            if (extension == ".jpg" || extension == ".jpeg" || extension == ".png")
            {
                // Image types go to a virtual method that does nothing here, so only a subclass
                // override shows them.
                this.OpenLocalPhotoInViewer(container, resFileName, extension, shareTitle,
                    title1, title2, title3, title4, title5);
            }
            else
            {
                //---create temp file
                string DownloadsFolder = this.TempStoragePath;
                // The temp name is the current time to the second with a 12-hour "hh" field and no
                // AM/PM marker, then "_doc" and the extension, such as ..._03_15_09_doc.pdf.
                string fileNameClean = System.DateTime.Now.ToString("yyyy_MM_dd_hh_mm_ss") + "_doc" + extension;
                string filePath = System.IO.Path.Combine(DownloadsFolder, fileNameClean);

                //---copies the stream of bytes to a disk file and opens it in doc view
                PlatformUtils.OpenFileInOtherApp(this.RootActivity, localFilePath, filePath, extension.TrimStart('.'));
            }
        }

        //---directly open locally stored photo resource file
        public virtual void OpenLocalPhotoInViewer(string container, string resFileName, string extension, string shareTitle, string title1, string title2, string title3, string title4, string title5)
        {
        }

        //---notify logout initiated
        public virtual void OnLogoutInitiated()
        {
        }

        /// <summary>
        /// The base ignores cb; an override must send any result the page waits for.
        /// </summary>
        public virtual void OnCaptureCameraImage(int imgWidth, int imgHeight, CallbackContext cb)
        {
        }

        public virtual void OnGetExistingImage(int imgWidth, int imgHeight, CallbackContext cb)
        {
        }

        /// <summary>
        /// Resolves both paths with GetFullPath and requires the container to be the root or under
        /// it and the file to be strictly under the root. With root R, container "docs" and name
        /// "a.txt", R/docs/a.txt passes; container "../x" resolves beside R and fails; an absolute
        /// name replaces the combined path and fails; container "" with name "" yields R itself,
        /// which lacks the trailing separator and fails. A null argument makes Path.Combine throw.
        /// </summary>
        private bool IsInsideStorage(string storagePath, string container, string dataName)
        {
            string root = System.IO.Path.GetFullPath(storagePath).TrimEnd(System.IO.Path.DirectorySeparatorChar);
            string prefix = root + System.IO.Path.DirectorySeparatorChar;
            string containerPath = System.IO.Path.GetFullPath(System.IO.Path.Combine(root, container));
            string filePath = System.IO.Path.GetFullPath(System.IO.Path.Combine(containerPath, dataName));
            return (containerPath == root || containerPath.StartsWith(prefix, StringComparison.Ordinal))
                && filePath.StartsWith(prefix, StringComparison.Ordinal);
        }

        private string GetPassphrase(){
        	// Every encrypting and decrypting method hashes this value with SHA-256 to get the key
        	// input, so changing it leaves all stored data undecryptable and those reads return
        	// empty content.
        	return "YOUR_ENCRYPTION_PASSPHRASE";
        }

        /// <summary>
        /// Fills an 8-byte array through the SetSaltByte chain; encryption and decryption both call
        /// this, so the bytes must stay unchanged for stored data to remain readable.
        /// </summary>
        private byte[] GetSalt() {
            // Salt - 8 bytes exactly 
            byte[] Salt = new byte[8];
            this.SetSaltByte0(ref Salt);

            return Salt;
        }

        /// <summary>
        /// Each link in the chain sets one index and calls the next, from 0 up to 7; the same array
        /// object is filled throughout.
        /// </summary>
        private void SetSaltByte0(ref byte[] Salt){
            Salt[0] = System.Byte.Parse("58");
            this.SetSaltByte1(ref Salt);
        }

        private void SetSaltByte1(ref byte[] Salt){
            Salt[1] = System.Byte.Parse("10");
            this.SetSaltByte2(ref Salt);
        }

        private void SetSaltByte2(ref byte[] Salt){
            Salt[2] = System.Byte.Parse("10");
            this.SetSaltByte3(ref Salt);
        }

        private void SetSaltByte3(ref byte[] Salt){
            Salt[3] = System.Byte.Parse("09");
            this.SetSaltByte4(ref Salt);
        }

        private void SetSaltByte4(ref byte[] Salt){
            Salt[4] = System.Byte.Parse("52");
            this.SetSaltByte5(ref Salt);
        }

        private void SetSaltByte5(ref byte[] Salt){
            Salt[5] = System.Byte.Parse("73");
            this.SetSaltByte6(ref Salt);
        }

        private void SetSaltByte6(ref byte[] Salt){
            Salt[6] = System.Byte.Parse("56");
            this.SetSaltByte7(ref Salt);
        }

        private void SetSaltByte7(ref byte[] Salt){
            // Last link of the chain; it calls nothing further, which ends the fill at index 7.
            Salt[7] = System.Byte.Parse("00");
        }

        /// <summary>
        /// Derives the AES key and IV from Key and the fixed salt with 1000 PBKDF2 iterations, so
        /// for a given passphrase the same clear bytes always encrypt to the same output. With the
        /// default PKCS7 padding the output is rounded up to the next 16-byte block: 5 bytes give
        /// 16, 16 bytes give 32.
        /// </summary>
        private byte[] EncryptBytes(byte[] clearData, byte[] Key) {
            byte[] Salt;
            byte[] encryptedData;

            Salt = this.GetSalt();

            MemoryStream ms = null;

            try
            {
                ms = new MemoryStream();

                using (RijndaelManaged AES = new RijndaelManaged())
                {
                    // KeySize is set before Key is assigned, and 32 bytes are then drawn for the
                    // 256-bit key.
                    AES.KeySize = 256;
                    AES.BlockSize = 128;

                    var key = new Rfc2898DeriveBytes(Key, Salt, 1000);
                    // The key is taken from the generator before the IV; DecryptBytes draws in the
                    // same order, and swapping either changes both values.
                    AES.Key = key.GetBytes(AES.KeySize / 8);
                    AES.IV = key.GetBytes(AES.BlockSize / 8);

                    AES.Mode = CipherMode.CBC;

                    using (var cs = new CryptoStream(ms, AES.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        cs.Write(clearData, 0, clearData.Length);
                        // Closing flushes the final padded block into ms before ToArray reads it;
                        // MemoryStream.ToArray still works after the stream is closed.
                        cs.Close();
                    }
                    
                    encryptedData = ms.ToArray();
                }
            }
            finally {
                if (ms != null)
                {
                    ms.Dispose();
                }
            }

            return encryptedData;
        }

        //---encrypt
        public string EncryptData(string data){
            try{
                var key = System.Text.Encoding.UTF8.GetBytes(this.GetPassphrase());
                key = SHA256.Create().ComputeHash(key);

                return Convert.ToBase64String(this.EncryptBytes(System.Text.Encoding.UTF8.GetBytes(data), key));
            }
            catch(System.Exception lex){
                return "";
            }
        }

        //---decrypt
        public string DecryptData(string data){
             try{
                var encrypted = Convert.FromBase64String(data);
                var key = System.Text.Encoding.UTF8.GetBytes(this.GetPassphrase());
                key = SHA256.Create().ComputeHash(key);

                var clearBytes = DecryptBytes(encrypted, key);
                return System.Text.Encoding.UTF8.GetString(clearBytes);
            }
            catch(System.Exception lex){
                return "";
            }
        }

        /// <summary>
        /// Mirrors EncryptBytes with the decryptor; a padding or key mismatch throws when the
        /// stream closes, is swallowed, and leaves the null result.
        /// </summary>
        private byte[] DecryptBytes(byte[] data, byte[] Key) {
            byte[] clearData = null;
            byte[] Salt;

            Salt = this.GetSalt();

            try
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    using (RijndaelManaged AES = new RijndaelManaged())
                    {
                        AES.KeySize = 256;
                        AES.BlockSize = 128;

                        var key = new Rfc2898DeriveBytes(Key, Salt, 1000);
                        AES.Key = key.GetBytes(AES.KeySize / 8);
                        AES.IV = key.GetBytes(AES.BlockSize / 8);

                        AES.Mode = CipherMode.CBC;

                        using (var cs = new CryptoStream(ms, AES.CreateDecryptor(), CryptoStreamMode.Write))
                        {
                            cs.Write(data, 0, data.Length);
                            cs.Close();
                        }
                        clearData = ms.ToArray();
                    }
                }
            }
            catch (System.Exception lex)
            {
            }

            return clearData;
        }

        //---store device local data
        public void SetLocalData(string container, string dataName, string content, CallbackContext cb = null)
        {
            try
            {
                string folderPath = System.IO.Path.Combine(FileUtils.GetAppDataDirectoryPath(), "AppDataStorage");
                if (this.IsInsideStorage(folderPath, container, dataName) == false)
                {
                    throw new System.UnauthorizedAccessException();
                }

                ////---if not exist create storage folder
                if (System.IO.Directory.Exists(folderPath) == false)
                {
                    System.IO.Directory.CreateDirectory(folderPath);
                }

                ////---append container folder
                folderPath = System.IO.Path.Combine(folderPath, container);
                if (System.IO.Directory.Exists(folderPath) == false)
                {
                    System.IO.Directory.CreateDirectory(folderPath);
                }

                var key = System.Text.Encoding.UTF8.GetBytes(this.GetPassphrase());
                key = SHA256.Create().ComputeHash(key);

                // Pairs with GetLocalData; GetLocalResource would return the raw ciphertext bytes
                // decoded as text.
                var encrypted = EncryptBytes(System.Text.Encoding.UTF8.GetBytes(content), key);

                folderPath = System.IO.Path.Combine(folderPath, dataName);
                System.IO.File.WriteAllBytes(folderPath, encrypted);
            }
            catch (System.Exception cex)
            {
            }

            if (cb != null)
            {
                try
                {
                    // The do-while(1 == 0) body runs exactly once; KeepCallback false makes this
                    // the final result for that Cordova callback.
                    PluginResult r = new PluginResult(PluginResult.Status.Ok, "");

                    do
                    {
                        r.KeepCallback = false;
                    } while (1 == 0);
                    cb.SendPluginResult(r);

                    cb = null;
                }
                catch (System.Exception cex)
                {
                }
            }
        }

        //---store device local data
        public void SetLocalResource(string container, string dataName, string content, CallbackContext cb = null)
        {
            try
            {
                string folderPath = System.IO.Path.Combine(FileUtils.GetAppDataDirectoryPath(), "AppDataStorage");
                if (this.IsInsideStorage(folderPath, container, dataName) == false)
                {
                    throw new System.UnauthorizedAccessException();
                }

                ////---if not exist create storage folder
                if (System.IO.Directory.Exists(folderPath) == false)
                {
                    System.IO.Directory.CreateDirectory(folderPath);
                }

                ////---append container folder
                folderPath = System.IO.Path.Combine(folderPath, container);
                if (System.IO.Directory.Exists(folderPath) == false)
                {
                    System.IO.Directory.CreateDirectory(folderPath);
                }

                ////---write all text
                folderPath = System.IO.Path.Combine(folderPath, dataName);
                System.IO.File.WriteAllText(folderPath, content, Encoding.UTF8);
            }
            catch (System.Exception cex)
            {
            }

            if (cb != null)
            {
                try
                {
                    PluginResult r = new PluginResult(PluginResult.Status.Ok, "");

                    do
                    {
                        r.KeepCallback = false;
                    } while (1 == 0);
                    cb.SendPluginResult(r);

                    cb = null;
                }
                catch (System.Exception cex)
                {
                }
            }
        }

        //---fetch data container
        public void GetLocalData(string container, string dataName, CallbackContext cb)
        {
            // The loop body runs once, and content stays "" when the file is missing, the path is
            // rejected or decryption fails; each of these still answers Ok.
            do
            {
                string content = "";
                try
                {
                    string storagePath = System.IO.Path.Combine(FileUtils.GetAppDataDirectoryPath(), "AppDataStorage");
                    // The second check also vets AppDataStorage/dataName, the older location the
                    // fallback below reads.
                    if (this.IsInsideStorage(storagePath, container, dataName) == false || this.IsInsideStorage(storagePath, "", dataName) == false)
                    {
                        throw new System.UnauthorizedAccessException();
                    }

                    string localFilePath = System.IO.Path.Combine(FileUtils.GetAppDataDirectoryPath(), "AppDataStorage", container, dataName);
                    if (System.IO.File.Exists(localFilePath) == true)
                    {
                        var encrypted = System.IO.File.ReadAllBytes(localFilePath);

                        var key = System.Text.Encoding.UTF8.GetBytes(this.GetPassphrase());
                        key = SHA256.Create().ComputeHash(key);

                        var clearBytes = DecryptBytes(encrypted, key);
                        content = System.Text.Encoding.UTF8.GetString(clearBytes);
                    }
                    else
                    {
                        //---patch - move data from old location
                        string oldFilePath = System.IO.Path.Combine(FileUtils.GetAppDataDirectoryPath(), "AppDataStorage", dataName);
                        // The while acts as an if. A file found at the older location is read as
                        // plain text, written encrypted to the new path, and deleted only after
                        // that write, so a failure midway keeps the original.
                        while (System.IO.File.Exists(oldFilePath) == true)
                        {
                            content = System.IO.File.ReadAllText(oldFilePath, Encoding.UTF8);

                            var key = System.Text.Encoding.UTF8.GetBytes(this.GetPassphrase());
                            key = SHA256.Create().ComputeHash(key);

                            //---encrypt for future
                            var encrypted = EncryptBytes(System.Text.Encoding.UTF8.GetBytes(content), key);
                            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(localFilePath));
                            System.IO.File.WriteAllBytes(localFilePath, encrypted);

                            System.IO.File.Delete(oldFilePath);
                            break;
                        }
                    }
                }
                catch (System.Exception cex)
                {
                }

                if (cb != null)
                {
                    try
                    {
                        PluginResult r = new PluginResult(PluginResult.Status.Ok, content);

                        do
                        {
                            r.KeepCallback = false;
                        } while (1 == 0);
                        cb.SendPluginResult(r);

                        cb = null;
                    }
                    catch (System.Exception cex)
                    {
                    }
                }
                break;
            } while (1 == 0);
        }

        //---fetch data container
        public void GetLocalResource(string container, string dataName, CallbackContext cb)
        {
            // Plain-text counterpart of GetLocalData; it returns file text unchanged and moves
            // files from the older location without encrypting them.
            do
            {
                string content = "";
                try
                {
                    string storagePath = System.IO.Path.Combine(FileUtils.GetAppDataDirectoryPath(), "AppDataStorage");
                    if (this.IsInsideStorage(storagePath, container, dataName) == false || this.IsInsideStorage(storagePath, "", dataName) == false)
                    {
                        throw new System.UnauthorizedAccessException();
                    }

                    string localFilePath = System.IO.Path.Combine(FileUtils.GetAppDataDirectoryPath(), "AppDataStorage", container, dataName);
                    if (System.IO.File.Exists(localFilePath) == true)
                    {
                        content = System.IO.File.ReadAllText(localFilePath, Encoding.UTF8);
                    }
                    else
                    {
                        //---patch - move file from old location
                        string oldFilePath = System.IO.Path.Combine(FileUtils.GetAppDataDirectoryPath(), "AppDataStorage", dataName);
                        while (System.IO.File.Exists(oldFilePath) == true)
                        {
                            content = System.IO.File.ReadAllText(oldFilePath, Encoding.UTF8);
                            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(localFilePath));
                            System.IO.File.WriteAllText(localFilePath, content, Encoding.UTF8);

                            System.IO.File.Delete(oldFilePath);
                            break;
                        }
                    }
                }
                catch (System.Exception cex)
                {
                }

                if (cb != null)
                {
                    try
                    {
                        PluginResult r = new PluginResult(PluginResult.Status.Ok, content);

                        do
                        {
                            r.KeepCallback = false;
                        } while (1 == 0);
                        cb.SendPluginResult(r);
                        cb = null;
                    }
                    catch (System.Exception cex)
                    {
                    }
                }
                break;
            } while (1 == 0);
        }

        //---opens an external url in browser
        public void OpenExternalUrl(string url)
        {
            // Any URI string is handed to ACTION_VIEW; a URI that no app handles raises an
            // exception that is swallowed, so the call then has no effect.
            try
            {
                var intent = new Intent(Android.Content.Intent.ActionView, Android.Net.Uri.Parse(url));
                StartActivity(intent);
            }
            catch (System.Exception dbex)
            {
            }
        }

        //---opens an external b64 encoded url in browser
        public void OpenExternalB64EncodedUrl(string base64Url)
        {
            // The outer loop runs once. Invalid base64 leaves url empty, and an empty result opens
            // nothing.
            string url = "";
            while (true)
            {
                try
                {
                    url = System.Text.Encoding.UTF8.GetString(System.Convert.FromBase64String(base64Url));
                }
                catch (System.Exception cex)
                {
                }

                while (string.IsNullOrEmpty(url) == false)
                {
                    this.OpenExternalUrl(url);
                    break;
                }
                break;
            }
        }

        //---opens an external url in doc viewer
        public void OpenUrlInDocViewer(string base64Url)
        {
            string url = "";
            while (true)
            {
                try
                {
                    url = System.Text.Encoding.UTF8.GetString(System.Convert.FromBase64String(base64Url));
                }
                catch (System.Exception cex)
                {
                }

                while (string.IsNullOrEmpty(url) == false)
                {
                    // The decoded address travels to the doc viewer activity as the "DocSource"
                    // extra.
                    Intent intent = this.RootActivity.GetDocViewerIntent();
                    intent.PutExtra("DocSource", url);
                    ////---open doc viewer window
                    StartActivity(intent);
                    break;
                }
                break;
            }
        }

        //---invokes system share app chooser
        public void ShareText(string base64Text)
        {
            // Sends the decoded text as a text/plain ACTION_SEND intent; invalid or empty input
            // starts nothing.
            string content = "";
            while (true)
            {
                try
                {
                    content = System.Text.Encoding.UTF8.GetString(System.Convert.FromBase64String(base64Text));
                }
                catch (System.Exception cex)
                {
                }

                while (string.IsNullOrEmpty(content) == false)
                {
                    Intent share_intent = new Intent();
                    share_intent.SetAction(Intent.ActionSend);
                    share_intent.PutExtra(Intent.ExtraText, content);
                    share_intent.SetType("text/plain");
                    StartActivity(share_intent);
                    break;
                }
                break;
            }
        }

        //---add text as a new message
        public void InitTextMessage(string base64Text)
        {
            // Unlike ShareText, the argument is passed on still base64-encoded under "Source"; the
            // loop runs once.
            while (true)
            {
                ////---open text message window
                Intent intent = this.RootActivity.GetTextMessageIntent();
                intent.PutExtra("Source", base64Text);
                StartActivity(intent);
                break;
            }
        }

        //---add text as a new message v2
        public void InitTextMessageV2(string serverMsgToken)
        {
            // Passes a server token under "MessageToken" in place of the "Source" text used by
            // InitTextMessage.
            while (true)
            {
                ////---open text message window
                var intent = this.RootActivity.GetTextMessageIntent();
                intent.PutExtra("MessageToken", serverMsgToken);
                StartActivity(intent);
                break;
            }
        }

        //---add text as a new message for gallery
        public void InitMessageUsingGallery(string base64Text)
        {
            // Same as InitTextMessage but opens the gallery photo message activity.
            while (true)
            {
                ////---open gallery photo message window
                Intent intent = this.RootActivity.GetGalleryPhotoMessageIntent();
                intent.PutExtra("Source", base64Text);
                StartActivity(intent);
                break;
            }
        }

        //---add text as a new message v2 for gallery
        public void InitMessageUsingGalleryV2(string serverMsgToken)
        {
            // Token variant of InitMessageUsingGallery, using the "MessageToken" extra.
            while (true)
            {
                ////---open gallery photo message window
                Intent intent = this.RootActivity.GetGalleryPhotoMessageIntent();
                intent.PutExtra("MessageToken", serverMsgToken);
                StartActivity(intent);
                break;
            }
        }

        //---add text as a new message for file
        public void InitMessageUsingFile(string base64Text)
        {
            // Same as InitTextMessage but opens the file message activity.
            while (true)
            {
                ////---open file message window
                Intent intent = this.RootActivity.GetFileMessageIntent();
                intent.PutExtra("Source", base64Text);
                StartActivity(intent);
                break;
            }
        }

        //---add text as a new message v2 for file
        public void InitMessageUsingFileV2(string serverMsgToken)
        {
            // Token variant of InitMessageUsingFile, using the "MessageToken" extra.
            while (true)
            {
                ////---open file message window
                Intent intent = this.RootActivity.GetFileMessageIntent();
                intent.PutExtra("MessageToken", serverMsgToken);
                StartActivity(intent);
                break;
            }
        }

        public void SetClipboardText(string text, CallbackContext cb = null)
        {
            try
            {
                // The "Copied" toast is in the same try, so it appears only when setting the text
                // succeeded; the callback still gets Ok with "" either way.
                var clipboard = (ClipboardManager)RootActivity.GetSystemService(Context.ClipboardService);
                clipboard.Text = text;
                Toast.MakeText(this.RootActivity, "Copied", ToastLength.Short).Show();
            }
            catch (System.Exception lex)
            {
            }

            if (cb != null)
            {
                try
                {
                    PluginResult r = new PluginResult(PluginResult.Status.Ok, "");

                    do
                    {
                        r.KeepCallback = false;
                    } while (1 == 0);
                    cb.SendPluginResult(r);

                    cb = null;
                }
                catch (System.Exception cex)
                {
                }
            }
        }

        public void GetClipboardText(CallbackContext cb)
        {
            while (true)
            {
                string content = "";
                try
                {
                    // Any failure reading the clipboard yields an empty string, which is still
                    // sent as an Ok result.
                    var clipboard = (ClipboardManager)RootActivity.GetSystemService(Context.ClipboardService);
                    content = clipboard.Text;
                }
                catch (System.Exception lex)
                {
                    content = "";
                }

                if (cb != null)
                {
                    try
                    {
                        PluginResult r = new PluginResult(PluginResult.Status.Ok, content);

                        do
                        {
                            r.KeepCallback = false;
                        } while (1 == 0);
                        cb.SendPluginResult(r);

                        cb = null;
                    }
                    catch (System.Exception cex)
                    {
                    }
                }
                break;
            }
        }

        public void CheckAndReturnMultiWindowMode(CallbackContext cb)
        {
            string result = "0";
            while(true)
            {
                try
                {
                    // Reports "1" only on API level N (24) or later while the activity is in
                    // multi-window mode; older devices and errors give "0". The inner while acts
                    // as an if.
                    if (Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.N) {
                        while (RootActivity.IsInMultiWindowMode)
                        {
                            result = "1";
                            break;
                        }
                    }
                }catch(System.Exception mwex){
                }
                break;
            }
            if (cb != null)
            {
                try
                {
                    PluginResult r = new PluginResult(PluginResult.Status.Ok, result);

                    do
                    {
                        r.KeepCallback = false;
                    } while (1 == 0);
                    cb.SendPluginResult(r);

                    cb = null;
                }
                catch (System.Exception cex)
                {
                }
            }
        }

        public async void InitDeleteCache(CallbackContext cb = null)
        {
            do
            {
                bool errorFlag = false;
                //---delete cache
                try
                {
                    // This root also holds SetLocalData and SetLocalResource files, so clearing it
                    // deletes stored data as well as downloads.
                    string dirPath = System.IO.Path.Combine(FileUtils.GetAppDataDirectoryPath(), "AppDataStorage");

                    //---if storage folder exist
                    while (System.IO.Directory.Exists(dirPath) == true)
                    {
                        // The recursive delete and the recreate run off the calling thread; an
                        // exception thrown there resurfaces at the await and sets errorFlag.
                        await Task.Run(() =>
                        {
                            System.IO.Directory.Delete(dirPath, true);
                            System.IO.Directory.CreateDirectory(dirPath);
                        });
                        break;
                    }
                }
                catch (System.Exception ex2)
                {
                    errorFlag = true;
                }

                if (errorFlag)
                {
                    Android.Widget.Toast.MakeText(this.RootActivity, "Unable to delete download storage", Android.Widget.ToastLength.Long).Show();
                }
                else
                {
                    // A missing storage folder deletes nothing yet still reports success.
                    Android.Widget.Toast.MakeText(this.RootActivity, "All download deleted", Android.Widget.ToastLength.Short).Show();
                }

                if (cb != null)
                {
                    try
                    {
                        // The callback receives an empty JSON array, not a string.
                        JSONArray arr = new JSONArray();
                        PluginResult r = new PluginResult(PluginResult.Status.Ok, arr);

                        do
                        {
                            r.KeepCallback = false;
                        } while (1 == 0);
                        cb.SendPluginResult(r);

                        cb = null;
                    }
                    catch (System.Exception cex)
                    {
                    }
                }
                break;
            } while (1 == 0);
        }

        public void OpenAppInPlayStore()
        {
            PlatformUtils.OpenAppInPlayStore(this.RootActivity);
        }

        /// <summary>
        /// Reads the whole asset into memory; a missing asset or any read error returns null, which
        /// callers must check.
        /// </summary>
        public byte[] GetLocalAssetFile(string assetFilePath)
        {
            try
            {
                using (Stream asset = this.RootActivity.Assets.Open(assetFilePath))
                using (MemoryStream content = new MemoryStream())
                {
                    asset.CopyTo(content);

                    return content.ToArray();
                }
            }
            catch (System.Exception ubex)
            {
                return null;
            }
        }
    }
}
