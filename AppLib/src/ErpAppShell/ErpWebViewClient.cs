/*
 * Serves a locally stored web bundle to a Cordova web view and keeps navigation to other hosts out
 * of it. Requests under the bundle's host are answered from files in the app-data asset directory:
 * the home page comes from a plain index.html, and every other path is looked up in a resource map
 * and decrypted from disk. DownloadThemeAsync replaces that directory from a downloaded zip and
 * records the bundle version. LoadResourceMap then reads the map only if the recorded version
 * equals the constructor's version, and until it runs, mapped requests get empty responses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Android.Webkit;
using ExplorerLib;
using DortaZa;

namespace ErpAppShell
{
    /// <summary>
    /// WebViewClient for customizing rendering process
    /// Will be used with dotnet cordova hybrid apps
    /// </summary>
    class ErpWebViewClient : Org.Apache.Cordova.Engine.SystemWebViewClient
    {
        AppLib.ErpAppWebFragment fragment;
        /// <summary>
        /// Version this client expects the on-disk bundle to have: DownloadThemeAsync writes it to
        /// the version file, and ReadResourceMap accepts the map only when that file holds the same
        /// number.
        /// </summary>
        private readonly int BUNDLE_VERSION;
        /// <summary>
        /// Same directory that ReadResourceMap, ReadAssetFileSymbolsVersion and DownloadThemeAsync
        /// rebuild from the same two parts, so all of them read and write one place.
        /// </summary>
        private readonly string ASSET_DIRECTORY;
        private readonly string PROTOCOL_PREFIX;
        private readonly string LOADED_PAGE_URL;
        AppLib.OnHomePageLoaded onHomePageLoaded;
        /// <summary>
        /// Contains local-asset-path(in the apk) to actual location of file in cache directory.
        /// </summary>
        Dictionary<string, string> ASSET_FILE_LOOKUP;

        /// <summary>
        /// Set only by LoadResourceMap; it is true whenever a map object exists, even an empty one.
        /// </summary>
        public bool IsResourceMapLoaded;//checks that local content are loaded into cache or not

        public ErpWebViewClient(AppLib.ErpAppWebFragment fragment, Org.Apache.Cordova.Engine.SystemWebViewEngine engine,
            int packVersion, string homePageName, AppLib.OnHomePageLoaded onHomePageLoaded) : base(engine)
        {
            this.fragment = fragment;
            this.BUNDLE_VERSION = packVersion;
            this.ASSET_DIRECTORY = Path.Combine(PlatformUtils.GetAppDataDirectoryPath(), ApiRoutes.AssetDirectoryName);
            // The bundle's own host, as in the fragment's WebSource: its pages are served from the
            // bundle and stay in the web view, every other address goes outside.
            this.PROTOCOL_PREFIX = PxErp.Constants.LocalFileProtocol + homePageName + ".app-host.example/";
            // HomePageRelativePath loses its leading slash because the prefix already ends in '/',
            // so the result matches the full URL the web view reports in OnPageFinished.
            this.LOADED_PAGE_URL = this.PROTOCOL_PREFIX + PxErp.Constants.HomePageRelativePath.TrimStart('/');
            this.onHomePageLoaded = onHomePageLoaded;
        }

        private string BuildKeySalt()
        {
            return "KEY_SALT_PLACEHOLDER";
        }

        /// <summary>
        /// Returning false lets the web view load bundle pages itself; any other URL is handed to
        /// the fragment and true stops the web view from loading it, so with no fragment the
        /// navigation is simply dropped.
        /// </summary>
        public override bool ShouldOverrideUrlLoading(Android.Webkit.WebView view, string url)
        {
            if(url.StartsWith(PROTOCOL_PREFIX, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            if (fragment != null)
            {
                fragment.OpenExternalUrl(url);
            }

            return true;
        }

        /// <summary>
        /// Same decision as the string overload, for the request-based callback.
        /// </summary>
        public override bool ShouldOverrideUrlLoading(Android.Webkit.WebView view, IWebResourceRequest request)
        {
            string url = request.Url.ToString();
            if (url.StartsWith(PROTOCOL_PREFIX, StringComparison.OrdinalIgnoreCase)) return false;
            else if (fragment != null)
            {
                fragment.OpenExternalUrl(url);
            }

            return true;
        }

        public override void OnReceivedSslError(Android.Webkit.WebView view, SslErrorHandler handler, Android.Net.Http.SslError error)
        {
            // Any certificate error aborts that load instead of proceeding.
            handler.Cancel();
        }

        public override void OnPageFinished(Android.Webkit.WebView view, string url)
        {
            base.OnPageFinished(view, url);
            // Exact, case-sensitive comparison, unlike the case-insensitive prefix checks, so only
            // the home URL in exactly this form fires the callback.
            if (url == LOADED_PAGE_URL)
            {
                onHomePageLoaded();
            }
        }

        /// <summary>
        /// Returning null for other hosts leaves those requests to the web view's normal loading.
        /// </summary>
        public override WebResourceResponse ShouldInterceptRequest(Android.Webkit.WebView view, string url)
        {
            if (url.StartsWith(PROTOCOL_PREFIX, StringComparison.OrdinalIgnoreCase))
            {
                // AbsolutePath keeps the leading slash, e.g. prefix + "css/site.css" gives
                // "/css/site.css", which is the form both HomePageRelativePath and the
                // resource-map keys must have.
                string pathSegment = new Uri(url).AbsolutePath;
                byte[] pageContent = null;
                if (pathSegment == PxErp.Constants.HomePageRelativePath)
                {
                    try
                    {
                        // index.html is read as plain bytes, not decrypted, which is why
                        // DownloadThemeAsync can write it directly; a missing file falls through
                        // to the resource-map lookup.
                        pageContent = File.ReadAllBytes(Path.Combine(ASSET_DIRECTORY, "index.html"));
                    }
                    catch (Exception ex) { }
                }

                if (pageContent == null)
                {
                    string assetFileName = string.Empty;
                    if (ASSET_FILE_LOOKUP != null)
                    {
                        // Before LoadResourceMap has succeeded the map is null, so every non-home
                        // path gets the empty response below.
                        ASSET_FILE_LOOKUP.TryGetValue(pathSegment, out assetFileName);
                    }

                    if (string.IsNullOrEmpty(assetFileName))
                        return new WebResourceResponse("text/plain", "UTF-8", new MemoryStream(Encoding.UTF8.GetBytes("")));

                    // Mapped files are stored encrypted and go through the same key derivation as
                    // the map file itself.
                    pageContent = GetLocalFileBytes(Path.Combine(ASSET_DIRECTORY, assetFileName));
                }

                string mimeType;
                // Chosen from the requested path, not from the stored file name; unknown or
                // missing extensions are served as HTML.
                switch (Path.GetExtension(pathSegment))
                {
                    default:
                        mimeType = "text/html";
                        break;
                    case ".js":
                        mimeType = "text/javascript";
                        break;
                    case ".css":
                        mimeType = "text/css";
                        break;
                    case ".json":
                        mimeType = "text/json";
                        break;
                }

                return new WebResourceResponse(mimeType, "UTF-8", new MemoryStream(pageContent));
            }
            return null;
        }

        public void LoadResourceMap()
        {
            //Will renerate fileSymbolTable only new bundle_version given

            ASSET_FILE_LOOKUP = ReadResourceMap(BUNDLE_VERSION);

            //Update flag
            IsResourceMapLoaded = ASSET_FILE_LOOKUP != null;
        }

        /// <summary>
        /// Genereates filelookup to convert asset-path  to deecrypted disk location
        /// </summary>
        public Dictionary<string, string> ReadResourceMap(int version)
        {
            // A missing, empty or non-numeric version file reads as 0.
            var latestVersion = ReadAssetFileSymbolsVersion();

            if (latestVersion != version)
            {
                return null;
            }

            var appDataDirPath = Path.Combine(PlatformUtils.GetAppDataDirectoryPath(), ApiRoutes.AssetDirectoryName);
            if (!Directory.Exists(appDataDirPath))
            {
                return null;
            }
            // Only the first *.dat file found is used as the map.
            var files = Directory.GetFiles(appDataDirPath, "*.dat");
            if(files.Length != 0)
            {
                var keyValuePairs = new Dictionary<string, string>();
                var filepath = files[0];

                  
                // The map file is encrypted like the assets; if decryption fails the bytes are
                // null and an empty map is returned rather than null.
                var bytes= GetLocalFileBytes(filepath);
                if (bytes != null)
                {
                    
                    
                    var buffer = Encoding.UTF8.GetString(bytes).Split('\n');
                    foreach (var line in buffer)
                    {
                        // Each line must be "path|file", e.g. "/js/app.js|a1.dat" maps key
                        // "/js/app.js" to "a1.dat"; Trim also removes a trailing '\r', and lines
                        // without exactly one '|' are skipped.
                        var split = line.Split('|');
                        if (split.Length == 2)
                        {
                            // Dictionary.Add throws on a repeated path, so a map with duplicate
                            // keys makes the whole read fail.
                            keyValuePairs.Add(split[0].Trim(), split[1].Trim());
                        }
                    }
                }
                return keyValuePairs;
            }
            return null;
        }


        private int ReadAssetFileSymbolsVersion()
        {
            int version           = 0;
            try
            {
                var ver = File.ReadAllText(Path.Combine(PlatformUtils.GetAppDataDirectoryPath(), ApiRoutes.AssetDirectoryName, "version"));
                if (!string.IsNullOrEmpty(ver))
                {
                    version = int.Parse(ver);
                }
            }
            catch(Exception ex)
            {
                version = 0;
            }

            return version;
        }

        private void SaveAssetFileSymbolsVersion(int version)
        {
            try
            {
                // Write failures are ignored, so a later ReadResourceMap would see the old or
                // missing version and return null.
                File.WriteAllText(Path.Combine(PlatformUtils.GetAppDataDirectoryPath(),ApiRoutes.AssetDirectoryName,"version"), version.ToString());
            }
            catch (Exception ex)
            {
            }
        }

        private byte[] BuildInitializationVector()

        {
            // Both EncryptData and DecryptData take this array as the PBKDF2 salt, so they derive
            // identical key and IV bytes.
            byte[] initVector = new byte[8];
            initVector[0] = byte.Parse("0");
            initVector[1] = byte.Parse("0");
            initVector[2] = byte.Parse("0");
            initVector[3] = byte.Parse("0");
            initVector[4] = byte.Parse("0");
            initVector[5] = byte.Parse("0");
            initVector[6] = byte.Parse("0");
            initVector[7] = byte.Parse("0");
            return initVector;
        }

        private byte[] EncryptData(byte[] data, byte[] key)
        {
           byte[] encrypted = null;
            byte[] salt = BuildInitializationVector();
            using (MemoryStream msEncrypt = new MemoryStream())
            {
                using (var aesAlg = new RijndaelManaged())
                {
                    aesAlg.KeySize = 256;
                    aesAlg.BlockSize = 128;
                    // The password here is the SHA-256 hash from the callers, stretched with 1000
                    // iterations; the first 32 derived bytes become the key and the next 16 the
                    // IV.
                    var derivedKey = new Rfc2898DeriveBytes(key, salt, 1000);
                    aesAlg.Key = derivedKey.GetBytes(aesAlg.KeySize / 8);
                    aesAlg.IV = derivedKey.GetBytes(aesAlg.BlockSize / 8);
                    aesAlg.Mode = CipherMode.CBC;
                        
                    using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, aesAlg.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        csEncrypt.Write(data, 0, data.Length);
                        // Closing the CryptoStream writes the final padded block, so ToArray must
                        // come after it or the output is cut short.
                        csEncrypt.Close();
                    }
                    encrypted = msEncrypt.ToArray();
                }
            }
            return encrypted;
        }

        private byte[] DecryptData(byte[] data, byte[] key)
        {
            byte[] encrypted = null;
            byte[] salt = BuildInitializationVector();

            try
            {
                using (System.IO.MemoryStream output = new System.IO.MemoryStream())
                {
                    using (var aesAlg = new RijndaelManaged())
                    {
                        aesAlg.KeySize = 256;
                        aesAlg.BlockSize = 128;
                        // Derivation must match EncryptData step for step, including taking the
                        // key before the IV, or decryption gets different bytes.
                        var derivedKey = new Rfc2898DeriveBytes(key, salt, 1000);
                        aesAlg.Key = derivedKey.GetBytes(aesAlg.KeySize / 8);
                        aesAlg.IV = derivedKey.GetBytes(aesAlg.BlockSize / 8);
                        aesAlg.Mode = CipherMode.CBC;
                        using (CryptoStream cs = new CryptoStream(output, aesAlg.CreateDecryptor(), CryptoStreamMode.Write))
                        {
                            cs.Write(data, 0, data.Length);
                            cs.Close();
                        }
                        encrypted = output.ToArray();
                    }
                }
            }
            catch (Exception ex) { }

            return encrypted;
        }

        private void EncryptFile(string inputFile, string outputFile)
        {
            byte[] source = File.ReadAllBytes(inputFile);
            byte[] password = Encoding.UTF8.GetBytes(BuildKeySalt());
            // Every encrypt and decrypt path hashes the UTF-8 bytes of BuildKeySalt's string, so
            // all files share one key.
            byte[] sourceKey = SHA256.Create().ComputeHash(password);
            byte[] output = EncryptData(source, sourceKey);
            File.WriteAllBytes(outputFile, output);
        }

        private void DecryptFile(string inputFile, string outputFile)
        {
            byte[] source = File.ReadAllBytes(inputFile);
            byte[] password = Encoding.UTF8.GetBytes(BuildKeySalt());
            byte[] sourceKey = SHA256.Create().ComputeHash(password);

           byte[] output = DecryptData(source, sourceKey);
            File.WriteAllBytes(outputFile, output);
        }

        private void EncryptStringToFile(string data, string outputFile)
        {
            byte[] source, pass;
            source = Encoding.UTF8.GetBytes(data);
            pass = Encoding.UTF8.GetBytes(BuildKeySalt());
            pass = SHA256.Create().ComputeHash(pass);
            byte[] output = EncryptData(source, pass);
            File.WriteAllBytes(outputFile, output);
        }

        private byte[] ReadAssetAsBytes(string path)
        {
            if (fragment != null)
                return fragment.GetLocalAssetFile(path);
            return null;

        }

        private byte[] GetLocalFileBytes(string filePath)
        {
            byte[] bytes = File.ReadAllBytes(filePath);
            byte[] passwordHash = Encoding.UTF8.GetBytes(BuildKeySalt());
            passwordHash = SHA256.Create().ComputeHash(passwordHash);
            return DecryptData(bytes, passwordHash);
        }

        public async Task<string> DownloadThemeAsync(string serverEndPoint, string themeCssEndPoint, DortaZa.FileTransferProgressIndicator progressHandler)
        {
            string errorMessage= string.Empty;
            // The zip is kept under the cache directory, apart from the asset directory that gets
            // cleared below.
            var zippedFilePath = Path.Combine(PlatformUtils.GetAppDataDirectoryPath(), ApiRoutes.CacheDirectory);
            if (!Directory.Exists(zippedFilePath))
            {
                Directory.CreateDirectory(zippedFilePath);
            }
            zippedFilePath=Path.Combine(zippedFilePath, ApiRoutes.EncryptedZipFilename);

            try
            {
                // The POST download writes straight to the zip path; only a 200 result replaces
                // the bundle.
                var downloadResult = await new AppLib.GetUpdatesUrl("", 1, "").DownloadFileAsync(serverEndPoint, zippedFilePath,"POST",progressHandler, null);
                if(downloadResult == AppLib.TuneConstants.HTTP_CODE_200)
                {
                    var assetDirectory = Path.Combine(PlatformUtils.GetAppDataDirectoryPath(), ApiRoutes.AssetDirectoryName);
                    if(Directory.Exists(assetDirectory))
                    {
                        // Only top-level files are deleted; ExtractToDirectory throws when a
                        // target file already exists, so old files must go first.
                        var files =new DirectoryInfo(assetDirectory).GetFiles();
                        for (int i = 0; i < files.Length; i++)
                        {
                            files[i].Delete();
                        }

                    }
                    ZipFile.ExtractToDirectory(zippedFilePath, assetDirectory);

                    //Always get css file from the actual site directory not within encrypts

                    if(!string.IsNullOrEmpty(themeCssEndPoint))
                    {
                        // The downloaded stylesheet is written over the extracted index.html,
                        // which ShouldInterceptRequest serves unencrypted for the home page.
                        var assetpath = Path.Combine(assetDirectory, "index.html");

                        using WebClient wc = new WebClient();
                        
                        wc.DownloadFile(new Uri(themeCssEndPoint), assetpath);
                    }
                    // Recorded last, after extraction and the optional download succeed, so a
                    // failed step leaves the old version in place; the in-memory map is not
                    // reloaded here.
                    this.SaveAssetFileSymbolsVersion(BUNDLE_VERSION);
                }
                else
                {
                    // An empty return means success; any other text is the failure reason,
                    // including exception messages from the catch below.
                    errorMessage = "Unable to download the content bundle.";
                }
            }
            catch (Exception e) {errorMessage = e.Message; }

            if(File.Exists(zippedFilePath))
            {
                // The temporary zip is removed whatever the outcome, including after an exception.
                File.Delete(zippedFilePath);
            }
            return errorMessage;
        }
    }
}
