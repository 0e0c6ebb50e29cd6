/*
 * Static helpers that wrap Android services for the rest of the app: typed reads and writes to
 * private SharedPreferences files, and opening the app's store page with a web fallback. It also
 * locks and releases the activity's screen orientation, and hands a local file to another app
 * through a FileProvider content URI. Each preference call opens the named file afresh and holds
 * no state between calls. LockScreenOrientation and ReleaseScreenOrientationLock are meant to be
 * paired around work that must not be interrupted by rotation.
 */
using System.IO;

using Android.Content;
using Android.Content.PM;
using Android.Views;
using Android.Webkit;
using Android.Widget;

using Environment = System.Environment;
using Orientation = Android.Content.Res.Orientation;
using Uri = Android.Net.Uri;

namespace DortaZa
{
    public static class PlatformUtils
    {
        /// <summary>
        /// The app's own preferences file name: its package name.
        /// </summary>
        public static string AppName => Application.Context.PackageName;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static string GetStringPreference (string prefName, string prefKey, string defValue)
        {
            // Opens the named preferences file in private mode on each call; a missing key yields
            // defValue, and a key stored with another type makes GetString throw, which is not
            // caught here.
            using (var pref = Application.Context.GetSharedPreferences (prefName, FileCreationMode.Private))
            {
                return pref.GetString (prefKey, defValue);
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool SetStringPreference (string prefName, string prefKey, string value)
        {
            try
            {
                // Commit writes synchronously; its own result is ignored, so true only means no
                // exception was thrown while opening, editing or committing.
                using (var pref = Application.Context.GetSharedPreferences (prefName, FileCreationMode.Private))
                using (var editor = pref.Edit ())
                {
                    editor.PutString (prefKey, value);
                    editor.Commit ();
                    return true;
                }
            }
            catch (System.Exception) { return false; }
        }
        
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool GetBoolPreference (string prefName, string prefKey, bool defValue)
        {
            using (var pref = Application.Context.GetSharedPreferences (prefName, FileCreationMode.Private))
            {
                // Like the string getter, a value stored under prefKey with a non-boolean type
                // throws rather than falling back to defValue.
                return pref.GetBoolean (prefKey, defValue);
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool SetBoolPreference (string prefName, string prefKey, bool value)
        {
            try
            {
                // Same pattern as SetStringPreference: any exception becomes false, and a failed
                // Commit still reports true.
                using (var pref = Application.Context.GetSharedPreferences (prefName, FileCreationMode.Private))
                using (var editor = pref.Edit ())
                {
                    editor.PutBoolean (prefKey, value);
                    editor.Commit ();
                    return true;
                }
            }
            catch (System.Exception) { return false; }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static int GetIntPreference (string prefName, string prefKey, int defValue)
        {
            using (var pref = Application.Context.GetSharedPreferences (prefName, FileCreationMode.Private))
            {
                // Reads an int; there is no conversion from values saved as strings or other
                // types.
                return pref.GetInt (prefKey, defValue);
            }
        }
        
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool SetIntPreference (string prefName, string prefKey, int value)
        {
            try
            {
                using (var pref = Application.Context.GetSharedPreferences (prefName, FileCreationMode.Private))
                using (var editor = pref.Edit ())
                {
                    // Stored as an int, so it must be read back with GetIntPreference, not the
                    // string or bool getters.
                    editor.PutInt (prefKey, value);
                    editor.Commit ();
                    return true;
                }
            }
            catch (System.Exception) { return false; }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static void OpenAppInPlayStore(Activity ctx)
        {
            try
            {
                // Tries the market: scheme first; if no installed app handles it, StartActivity
                // throws and control moves to the catch.
                ctx.StartActivity(new Intent(Intent.ActionView, Uri.Parse("market://details?id=" + ctx.ApplicationContext.PackageName)));
            }
            catch (System.Exception)
            {
                // The web URL fallback has no handler of its own, so if it also fails the
                // exception reaches the caller.
                ctx.StartActivity(new Intent(Intent.ActionView, Uri.Parse("https://play.google.com/store/apps/details?id=" + ctx.ApplicationContext.PackageName)));
            }
        }
        
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static string GetAppDataDirectoryPath()
        {
            // Uses the .NET Personal special folder, which resolves to the home folder of the
            // process.
            return Environment.GetFolderPath(Environment.SpecialFolder.Personal);
        }
        
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static void LockScreenOrientation (Activity act) 
        {
            // Reads the current configuration orientation and rotation and requests the matching
            // fixed orientation, so later device turns do not rotate the activity.
            if (act.Resources.Configuration.Orientation == Orientation.Portrait)
            {
                var currentOrientation = act.WindowManager.DefaultDisplay.Rotation;
                switch (currentOrientation)
                {
                    case SurfaceOrientation.Rotation0:
                        act.RequestedOrientation = ScreenOrientation.Portrait;
                        break;
                    case SurfaceOrientation.Rotation90:
                        // In portrait configuration, Rotation90 is mapped to ReversePortrait, as
                        // is Rotation180.
                        act.RequestedOrientation = ScreenOrientation.ReversePortrait;
                        break;
                    case SurfaceOrientation.Rotation180:
                        act.RequestedOrientation = ScreenOrientation.ReversePortrait;
                        break;
                    case SurfaceOrientation.Rotation270:
                        act.RequestedOrientation = ScreenOrientation.Portrait;
                        break;
                }
            }
            else if (act.Resources.Configuration.Orientation == Orientation.Landscape)
            {
                switch (act.WindowManager.DefaultDisplay.Rotation)
                {
                    // Landscape pairs rotations: 0 and 90 lock to Landscape, 180 and 270 to
                    // ReverseLandscape; for example a display at Rotation270 locks to
                    // ReverseLandscape.
                    case SurfaceOrientation.Rotation0:
                    case SurfaceOrientation.Rotation90:
                        act.RequestedOrientation = ScreenOrientation.Landscape;
                        break;
                    case SurfaceOrientation.Rotation180:
                    case SurfaceOrientation.Rotation270:
                        act.RequestedOrientation = ScreenOrientation.ReverseLandscape;
                        break;
                }
            }
            else if (act.Resources.Configuration.Orientation == Orientation.Square)
            {
                // A square configuration maps each rotation step to a different fixed orientation
                // in turn.
                switch (act.WindowManager.DefaultDisplay.Rotation)
                {
                    case SurfaceOrientation.Rotation0:
                        act.RequestedOrientation = ScreenOrientation.Portrait;
                        break;
                    case SurfaceOrientation.Rotation90:
                        act.RequestedOrientation = ScreenOrientation.Landscape;
                        break;
                    case SurfaceOrientation.Rotation180:
                        act.RequestedOrientation = ScreenOrientation.ReversePortrait;
                        break;
                    case SurfaceOrientation.Rotation270:
                        act.RequestedOrientation = ScreenOrientation.ReverseLandscape;
                        break;
                }
            }
        }
        
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static void ReleaseScreenOrientationLock (Activity act) 
        {
            // Unspecified hands the orientation choice back to the system, undoing any lock set
            // above.
            act.RequestedOrientation = ScreenOrientation.Unspecified;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static void OpenFileInOtherApp (Activity act, string filePath, string tempFilePath, string extension)
        {
            // http://developer.xamarin.com/guides/android/application_fundamentals/part_3_-_working_with_user_interface/open_file_in_other_app/
            Java.IO.File file = null;
            try
            {
                // When no extension is passed it is taken from filePath without the dot; for
                // example "photo.JPG" gives "JPG", which is then lower-cased to "jpg" for the MIME
                // lookup.
                if (string.IsNullOrEmpty(extension))
                {
                    extension = Path.GetExtension(filePath);
                    if (!string.IsNullOrEmpty(extension)) extension = extension.Substring(1);
                }
                // A file with no extension cannot be typed, so the method returns silently without
                // a message.
                if (string.IsNullOrEmpty(extension)) return;
                
                string mimeType = MimeTypeMap.Singleton.GetMimeTypeFromExtension(extension.ToLower());
                if (!string.IsNullOrEmpty(mimeType))
                {
                    // This overload has no catch, so a missing file or a FileProvider error
                    // propagates to the caller; the finally below only disposes the Java file
                    // wrapper.
                    file = new Java.IO.File (filePath);
                    Intent intent = new Intent (Intent.ActionView);
                    // The authority is the package name plus ".provider", which must match a
                    // FileProvider declared for the app, and the file must lie under one of its
                    // configured paths or GetUriForFile throws.
                    Uri tempUri = Android.Support.V4.Content.FileProvider.GetUriForFile(act, act.ApplicationContext.PackageName + ".provider", file);
                    intent.SetDataAndType (tempUri, mimeType);
                    // Grants the chosen app temporary read access to the content URI; without it
                    // the receiver cannot open the file.
                    intent.AddFlags (ActivityFlags.GrantReadUriPermission);
                    // A chooser is shown so the user picks the target app each time.
                    act.StartActivity(Intent.CreateChooser(intent, "שתף עם"));
                }
                else
                {
                    // Shown when the platform's MIME map has no type for the extension.
                    Toast.MakeText(act, "לא ניתן לשתף סוג קובץ זה", ToastLength.Long).Show ();
                }
            }
            finally
            {
                // Released here, so the Java file handle is freed on every path, including early
                // return and exceptions.
                if (file != null) file.Dispose ();
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static void OpenFileInOtherApp (Activity act, string filePath)
        {
            try
            {
                // Unlike the other overload, a missing file is reported with a toast instead of
                // failing inside GetUriForFile.
                if (!File.Exists(filePath))
                {
                    Toast.MakeText(act, "הקובץ לא נמצא", ToastLength.Long).Show();
                    return;
                }
                
                string extension = Path.GetExtension(filePath);
                if (!string.IsNullOrEmpty(extension)) extension = extension.Substring(1);
                if (string.IsNullOrEmpty(extension)) return;
                
                string mimeType = MimeTypeMap.Singleton.GetMimeTypeFromExtension(extension.ToLower());
                if (!string.IsNullOrEmpty(mimeType))
                {
                    // The using block disposes the Java file after the chooser has been started,
                    // since the intent holds only the content URI.
                    using (Java.IO.File file = new Java.IO.File (filePath))
                    {
                        Intent intent = new Intent (Intent.ActionView);
                        Uri tempUri = Android.Support.V4.Content.FileProvider.GetUriForFile(act, act.ApplicationContext.PackageName + ".provider", file);
                        intent.SetDataAndType (tempUri, mimeType);
                        intent.AddFlags (ActivityFlags.GrantReadUriPermission);
                        act.StartActivity(Intent.CreateChooser(intent, "שתף עם"));
                    }
                }
                else
                {
                    Toast.MakeText(act, "לא ניתן לשתף סוג קובץ זה", ToastLength.Long).Show ();
                }
            }
            catch (System.Exception)
            {
                // Any failure, including a path outside the provider's configured roots or no app
                // to open the intent, becomes a generic toast instead of an exception.
                Toast.MakeText(act, "לא ניתן לשתף קובץ זה", ToastLength.Long).Show ();
            }
        }
    }
}
