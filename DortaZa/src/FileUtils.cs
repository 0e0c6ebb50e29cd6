using System;
using System.IO;
using System.Security.Cryptography;

using Android.Content;
using Android.OS;
using Android.Provider;

using Uri = Android.Net.Uri;

namespace DortaZa
{
    public static class FileUtils
    {
        /// <summary>
        /// Returns false only on IOException; other exceptions, such as access denied, still
        /// propagate.
        /// </summary>
        public static bool CopyFile(string srcFilePath, string dstFilePath, bool overwrite = true, bool deleteSourceAfterCopy = false, bool preventGalleryAppearence = true)
        {
            try
            {
                string fileDir = Path.GetDirectoryName(dstFilePath);
                if (!Directory.Exists(fileDir))
                {
                    Directory.CreateDirectory(fileDir);
                    // The .nomedia file is written only when this call creates the folder.
                    if (preventGalleryAppearence)
                        PreventFolderFromAppearingInGallery(fileDir);
                }

                File.Copy(srcFilePath, dstFilePath, overwrite);

                if (deleteSourceAfterCopy)
                    File.Delete(srcFilePath);

                return true;
            }
            catch (IOException e)
            {
                return false;
            }
        }

        /// <summary>
        /// Replaces filePath with the first free name and returns false when 49 tries find none. For
        /// example, a.txt becomes a(1).txt, then a(2).txt.
        /// </summary>
        public static bool GetUniqueFilePath(ref string filePath)
        {
            int counter = 1;
            string path = Path.GetDirectoryName(filePath);
            string fileName = Path.GetFileNameWithoutExtension(filePath);
            string fileExtension = Path.GetExtension(filePath);
            // If the original path is free, it is returned unchanged and the result is true.
            while (counter < 50 && File.Exists(filePath))
            {
                filePath = Path.Combine(path, fileName + "(" + counter + ")" + fileExtension);
                counter++;
            }

            return !File.Exists(filePath);
        }

        /// <summary>
        /// Returns an empty string for unsupported authorities or schemes.
        /// </summary>
        public static string GetAbsoluteFilePathFromUri(Uri uri, Activity activity)
        {
            string filePath;
            // Document URIs exist only from KitKat on, so the check is skipped on older versions.
            if (int.Parse(Build.VERSION.Sdk) >= (int)BuildVersionCodes.Kitkat &&
                DocumentsContract.IsDocumentUri(activity, uri))
            {
                if (IsExternalStorageDocument(uri))
                {
                    string docId = DocumentsContract.GetDocumentId(uri);
                    // Document ids have the form "type:path", so split[1] is the path relative to
                    // the storage root.
                    string[] split = docId.Split(':');
                    string type = split[0];

                    // Any other volume, such as an SD card, is mounted under /storage by its id.
                    if ("primary".Equals(type, StringComparison.OrdinalIgnoreCase))
                        filePath = Android.OS.Environment.ExternalStorageDirectory + "/" + split[1];
                    else
                        filePath = "/storage/" + type + "/" + split[1];
                }
                else if (IsDownloadsDocument(uri))
                {
                    string id = DocumentsContract.GetDocumentId(uri);
                    long downloadId;
                    // Only a numeric download id has a row in public_downloads; any other id, such
                    // as "msf:12", gives an empty path.
                    if (!long.TryParse(id, out downloadId))
                        filePath = string.Empty;
                    else
                    {
                        Uri contentUri = ContentUris.WithAppendedId(Uri.Parse("content://downloads/public_downloads"), downloadId);

                        filePath = GetDataColumn(activity, contentUri, null, null);
                    }
                }
                else if (IsMediaDocument(uri))
                {
                    string docId = DocumentsContract.GetDocumentId(uri);
                    string[] split = docId.Split(':');
                    string type = split[0];

                    // Stays null for any type other than image, video or audio, which then gives an
                    // empty path.
                    Uri contentUri = null;
                    if ("image".Equals(type, StringComparison.OrdinalIgnoreCase))
                        contentUri = MediaStore.Images.Media.ExternalContentUri;
                    else if ("video".Equals(type, StringComparison.OrdinalIgnoreCase))
                        contentUri = MediaStore.Video.Media.ExternalContentUri;
                    else if ("audio".Equals(type, StringComparison.OrdinalIgnoreCase))
                        contentUri = MediaStore.Audio.Media.ExternalContentUri;

                    string selection = "_id=?";
                    string[] selectionArgs = new string[]{split[1]};

                    filePath = contentUri == null ? string.Empty : GetDataColumn(activity, contentUri, selection, selectionArgs);
                }
                else
                    filePath = string.Empty;
            }
            else if ("content".Equals(uri.Scheme, StringComparison.OrdinalIgnoreCase))
                filePath = GetDataColumn(activity, uri, null, null);
            else if ("file".Equals(uri.Scheme, StringComparison.OrdinalIgnoreCase))
                filePath = uri.Path;
            else
                filePath = string.Empty;

            return filePath;
        }

        /// <summary>
        /// Reads the data column from the first row. Returns an empty string when the query returns
        /// no cursor or no row.
        /// </summary>
        public static string GetDataColumn(Activity activity, Uri uri, string selection, string[] selectionArgs)
        {
            string dataPath;
            string[] projection = new string[]{ MediaStore.Files.FileColumns.Data };
            using (var cursor = activity.ManagedQuery(uri, projection, selection, selectionArgs, null))
            {
                if (cursor != null)
                {
                    int index = cursor.GetColumnIndexOrThrow(MediaStore.Images.ImageColumns.Data);
                    // A cursor with no row gives an empty path, as no cursor does.
                    if (cursor.MoveToFirst())
                        dataPath = cursor.GetString(index);
                    else
                        dataPath = string.Empty;
                }
                else
                    dataPath = string.Empty;
            }

            return dataPath;
        }

        public static bool IsExternalStorageDocument(Uri uri)
        {
            // Authorities are compared case-sensitively.
            return "com.android.externalstorage.documents".Equals(uri.Authority);
        }

        public static bool IsDownloadsDocument(Uri uri)
        {
            return "com.android.providers.downloads.documents".Equals(uri.Authority);
        }

        public static bool IsMediaDocument(Uri uri)
        {
            return "com.android.providers.media.documents".Equals(uri.Authority);
        }

        public static void PreventFolderFromAppearingInGallery(string folderPath)
        {
            // The stream is opened only to create an empty file and is disposed right away.
            using (var file =File.Create(Path.Combine(folderPath, ".nomedia"))) {}
        }

        /// <summary>
        /// Returns up to four uppercase letters without the dot. For example, "photo.jpeg" gives
        /// "JPEG" and "a.html5" gives "HTML".
        /// </summary>
        public static string GetFileExtension(string filePath)
        {
            string extension = Path.GetExtension(filePath);
            bool hasDot = !string.IsNullOrEmpty(extension);
            if (hasDot)
                extension = extension.Substring(1).ToUpper();
            if (extension.Length > 4)
                extension = extension.Substring(0, 4).ToUpper();

            return extension;
        }

        /// <summary>
        /// Returns the SHA-256 as 64 lowercase hex characters, or an empty string if the file
        /// cannot be read.
        /// </summary>
        public static string GetFileChecksum(string filePath)
        {
            var checksum = string.Empty;

            FileStream stream = null;

            try
            {
                stream = new FileStream(filePath, FileMode.Open, FileAccess.Read);
                stream.Position = 0;
                byte[] checksumValue = new SHA256Managed().ComputeHash(stream);
                for (var index = 0; index < checksumValue.Length; index++)
                {
                    checksum += string.Format("{0:x2}", checksumValue[index]);
                }
            }
            catch (Exception e)
            {
            }

            // The stream is closed outside the try block, so it is closed even when hashing fails.
            if (stream != null)
                stream.Close();

            return checksum;
        }

        /// <summary>
        /// On Android this maps to the app's private files directory.
        /// </summary>
        public static string GetAppDataDirectoryPath()
        {
            return System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
        }
    }
}
