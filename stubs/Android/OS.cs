// Stand-in for Android.OS: Bundle, wake locks, build version, storage folders.
using System;
using System.Collections.Generic;
using Android.App;
using Android.Content;

namespace Android.OS
{
    public interface IParcelable { }

    public interface IBinder { }

    public partial class Binder : Java.Lang.Object, IBinder { }

    public sealed partial class Bundle : Java.Lang.Object, IParcelable
    {
        readonly Dictionary<string, object> map = new Dictionary<string, object>();


        internal void Put(string key, object value) { lock (map) map[key] = value; }
        /// <summary>A missing key or a value of another type reads as the default, as on Android.</summary>
        T Get<T>(string key, T def) { lock (map) return map.TryGetValue(key, out var v) && v is T t ? t : def; }

        public object Get(string key) { lock (map) return map.TryGetValue(key, out var v) ? v : null; }

        public void PutInt(string key, int value) { Put(key, value); }
        public void PutString(string key, string value) { Put(key, value); }
        public void PutBoolean(string key, bool value) { Put(key, value); }
        public void PutFloat(string key, float value) { Put(key, value); }
        public void PutDouble(string key, double value) { Put(key, value); }
        public void PutLong(string key, long value) { Put(key, value); }

        public int GetInt(string key) { return Get(key, 0); }
        public int GetInt(string key, int defaultValue) { return Get(key, defaultValue); }
        public string GetString(string key) { return Get<string>(key, null); }
        public string GetString(string key, string defaultValue) { return Get(key, defaultValue); }
        public bool GetBoolean(string key) { return Get(key, false); }
        public bool GetBoolean(string key, bool defaultValue) { return Get(key, defaultValue); }
        public float GetFloat(string key) { return Get(key, 0f); }
        public double GetDouble(string key) { return Get(key, 0d); }
        public long GetLong(string key) { return Get(key, 0L); }
        public long GetLong(string key, long defaultValue) { return Get(key, defaultValue); }
    }

    [Flags]
    public enum WakeLockFlags { Partial = 1, ScreenDim = 6, ScreenBright = 10, Full = 26, AcquireCausesWakeup = 268435456, OnAfterRelease = 536870912 }

    public partial class PowerManager : Java.Lang.Object
    {
        /// <summary>Every wake lock the app made, held or not.</summary>
        public static readonly List<WakeLock> WakeLocks = new List<WakeLock>();

        public static PowerManager FromContext(Context context) { return (PowerManager)context.GetSystemService(Context.PowerService); }

        public WakeLock NewWakeLock(WakeLockFlags levelAndFlags, string tag)
        {
            var w = new WakeLock(levelAndFlags, tag);
            Host.Record(WakeLocks, w);
            return w;
        }

        /// <summary>Reference counted as on Android: held until released as often as acquired.</summary>
        public sealed partial class WakeLock : Java.Lang.Object
        {
            int count;
            internal WakeLock(WakeLockFlags flags, string tag) { Flags = flags; Tag = tag; }
            public WakeLockFlags Flags { get; }
            public string Tag { get; }
            public bool IsHeld { get { lock (this) return count > 0; } }
            public void Acquire() { lock (this) count++; }
            public void Release()
            {
                lock (this)
                {
                    if (count == 0) throw new Java.Lang.RuntimeException("WakeLock under-locked " + Tag);
                    count--;
                }
            }
        }
    }

    public enum BuildVersionCodes { Honeycomb = 11, Kitkat = 19, Lollipop = 21, M = 23, N = 24, O = 26, P = 28 }

    public static partial class Build
    {
        /// <summary>The device's Android version; a run may set it.</summary>
        public static partial class VERSION
        {
            /// <summary>
            /// Settable here and O by default; on Android it is read-only and reports the device's
            /// own version.
            /// </summary>
            public static BuildVersionCodes SdkInt { get; set; } = BuildVersionCodes.O;
            public static string Sdk => ((int)SdkInt).ToString();
        }
    }

    public static partial class Environment
    {
        public static Java.IO.File ExternalStorageDirectory => new Java.IO.File(Host.ExternalStorageDir);
    }
}
